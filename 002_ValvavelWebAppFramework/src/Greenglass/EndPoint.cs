/*
 * Blocking forms of the async requests: each passes the async method's name and its arguments to
 * Synchronizer.Invoke, and LaunchProcess returns that call's long result.
 */
using System;

namespace Valvavel.WebApp.Framework.Greenglass
{
    public partial class EndPoint
    {
        public long LaunchProcess(string fileName, string[] arguments, bool showUI)
        {
            return Synchronizer.Invoke<long, Exception>(this, "LaunchProcessAsync", fileName, arguments, showUI);
        }

        public void SendCommand(Valvavel.Device.Greenglass.CommandID command, long arg)
        {
            Synchronizer.Invoke<Exception>(this, "SendCommandAsync", command, arg);
        }
    }
}
