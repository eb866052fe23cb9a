/*
 * Bundles a request with its completion and error callbacks and a Dispatcher, as four settable
 * properties with no validation or logic of their own.
 */
namespace Valvavel.WebApp.Framework.Greenglass
{
    using System;
    using System.Windows.Threading;

    public class RequestInfo
    {
        public GreenglassRequest Request
        {
            get; set;
        }

        public Action<GreenglassResponse> CompletionHandler
        {
            get; set;
        }

        public Action<FailureResponse> ErrorHandler
        {
            get; set;
        }

        public Dispatcher ResponseDispatcher
        {
            get; set;
        }


    }
}
