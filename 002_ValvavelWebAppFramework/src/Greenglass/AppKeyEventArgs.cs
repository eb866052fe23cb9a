/*
 * Event data pairing a key with its KeyState.
 */
using System;
using System.Windows.Input;

namespace Valvavel.WebApp.Framework.Greenglass
{
    public class AppKeyEventArgs : EventArgs
    {
        public KeyState State { get; set; }
        public Key Key { get; set; }
    }
}
