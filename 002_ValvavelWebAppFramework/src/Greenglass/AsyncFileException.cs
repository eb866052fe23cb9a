/*
 * Exception carrying only a message, passed to the asynchronous folder operations' error
 * callbacks.
 */
using System;

namespace Valvavel.WebApp.Framework.Greenglass
{
    public class AsyncFileException : Exception
    {
        public AsyncFileException(string message)
            : base(message)
        {
        }
    }
}
