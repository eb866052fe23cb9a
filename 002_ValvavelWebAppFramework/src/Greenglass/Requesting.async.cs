/*
 * Sends requests to DesktopIntegrationManager and turns the replies into caller callbacks. Each
 * handler is queued on the given dispatcher with BeginInvoke, or called directly when the
 * dispatcher is null. A failure reply becomes an Exception carrying its ErrorMessage.
 * RequestSequentiallyAsync chains several requests so each is sent only after the one before it
 * succeeds.
 */
using System;
using System.Windows.Threading;

namespace Valvavel.WebApp.Framework.Greenglass
{
    public partial class EndPoint
    {
        public void LaunchProcessAsync(string fileName, string[] arguments, bool showUI, Action<long> successHandler, Action<Exception> errorHandler, Dispatcher dispatcher)
        {
            var launchRequest = new ProcessLaunchRequest
            {
                ExecutableFileName = fileName,
                Arguments = arguments,
                ShowUI = showUI
            };

            DesktopIntegrationManager.Instance.SendAsyncRequest(
                this, launchRequest,
                successResponse =>
                {
                    // The success reply is cast to ProcessLaunchResponse, and only its
                    // ProcessHandle reaches successHandler.
                    if (dispatcher != null) dispatcher.BeginInvoke(successHandler, ((ProcessLaunchResponse)successResponse).ProcessHandle);
                    else successHandler(((ProcessLaunchResponse)successResponse).ProcessHandle);
                },
                failureResponse =>
                {
                    var ex = new Exception(failureResponse.ErrorMessage);
                    if (dispatcher != null) dispatcher.BeginInvoke(errorHandler, ex);
                    else errorHandler(ex);
                });
        }

        public void SendCommandAsync(Valvavel.Device.Greenglass.CommandID command, long arg, Action successHandler, Action<Exception> failureHandler, Dispatcher dispatcher)
        {
            var request = new IssueCommandRequest
            {
                Command = command,
                Argument = arg
            };

            DesktopIntegrationManager.Instance.SendAsyncRequest(
                this, request,
                successResponse =>
                {
                    if (dispatcher != null) dispatcher.BeginInvoke(successHandler);
                    else successHandler();
                },
                failureResponse =>
                {
                    var ex = new Exception(failureResponse.ErrorMessage);
                    if (dispatcher != null) dispatcher.BeginInvoke(failureHandler, ex);
                    else failureHandler(ex);
                });
        }

        protected void RequestSequentiallyAsync(Action<GreenglassResponse> successHandler, Action<Exception> failureHandler, Dispatcher dispatcher, params GreenglassRequest[] requests)
        {
            // The closures capture the enumerator and lastResponse, which carry progress from one
            // reply to the next send.
            var requestEnum = requests.GetEnumerator();
            GreenglassResponse lastResponse = null;

            // It is declared as null first so the lambda can refer to itself and send the next
            // request from inside the success callback.
            Action requestAction = null;
            requestAction = () =>
            {
                if (requestEnum.MoveNext())
                {
                    var curRequest = (GreenglassRequest)requestEnum.Current;
                    DesktopIntegrationManager.Instance.SendAsyncRequest(
                        this, curRequest,
                        successResponse =>
                        {
                            // Only the latest reply is kept, since earlier responses are
                            // overwritten and never passed on. Intermediate successes are not
                            // marshalled to the dispatcher.
                            lastResponse = successResponse;
                            requestAction();
                        },
                        failureResponse =>
                        {
                            var ex = new Exception(failureResponse.ErrorMessage);
                            // A failure stops the chain: later requests are never sent and
                            // successHandler is not called.
                            if (dispatcher != null) dispatcher.BeginInvoke(failureHandler, ex);
                            else failureHandler(ex);
                        });
                }
                else
                {
                    // This runs after the last request succeeds, or at once with a null response
                    // when the array is empty.
                    if (dispatcher != null) dispatcher.BeginInvoke(successHandler, lastResponse);
                    else successHandler(lastResponse);
                }
            };
            requestAction();
        }
    }
}
