using System.Threading;

namespace Valvavel.WebApp.Framework
{
    using System;
    using System.Reflection;
    using System.Windows;

    /// <summary>
    /// Provides mechanism to call Asynchronous methods sequentially.
    /// This means that the methods are called in a sequential manner.
    /// </summary>
    public static class Synchronizer
    {
        /// <summary>
        /// An considered unsafe operation, because we cant prevent to internal method to open any Ui Element on the UI-Thread.
        /// In that case the UI-Thread will be blocked, until the internal operation becomes complete
        /// Sequentially invokes the public instance method identified by methodName on the supplied target object.
        /// </summary>
        /// <param name="target">The target object.</param>
        /// <param name="methodName">Name of the method.</param>
        /// <param name="inputArgs">Argument array to the method.</param>
        public static void Invoke<TException>(object target, String methodName, params object[] inputArgs)
            where TException : Exception
        {
            Type targetType = target.GetType();
            // The method is looked up by name only, so it must be public and must not be
            // overloaded.
            MethodInfo method = targetType.GetMethod(methodName);
            Invoke<TException>(target, method, inputArgs);
        }

        /// <summary>
        /// Don't use this member on a UI thread
        /// Sequentially invokes a static method located at Targettype that does NOT create or access any UiElements
        /// </summary>
        public static void Invoke<TException>(Type targetType, String methodName, params object[] inputArgs)
            where TException : Exception
        {

            // The call is queued to this same dispatcher, so waiting on the UI thread would block
            // it forever.
            if (Deployment.Current.Dispatcher.CheckAccess())
                throw new InvalidOperationException("Synchronous invocation of an asynchronous method is only available from a non-UI thread");
            MethodInfo method = targetType.GetMethod(methodName, BindingFlags.Static | BindingFlags.Public);
            Invoke<TException>((object)null, method, inputArgs);
        }

        /// <summary>
        /// An considered unsafe operation, because we cant prevent to internal method to open any Ui Element on the UI-Thread.
        /// In that case the UI-Thread will be blocked, until the internal operation becomes complete
        /// Sequentially invokes the asynchronous method on either its target if the target is not
        /// null or statically if the target is null.
        /// </summary>
        /// <param name="target">The target object or null for static method invocation.</param>
        /// <param name="method">MethodInfo object representing the method to invoke.</param>
        /// <param name="inputArgs">Argument array to the method.</param>
        public static void Invoke<TException>(object target, MethodInfo method, params object[] inputArgs)
            where TException : Exception
        {
            // The call is queued to this same dispatcher, so waiting on the UI thread would block
            // it forever.
            if (Deployment.Current.Dispatcher.CheckAccess())
                throw new InvalidOperationException("Synchronous invocation of an asynchronous method is only available from a non-UI thread");
            // The target method must take its own inputs followed by a success Action, a failure
            // Action<TException> and the Dispatcher. For example, two inputs give an array of
            // five: [a, b, success, failure, dispatcher].
            AutoResetEvent waitHandle = new AutoResetEvent(false);
            TException ex = null;
            Exception invokeException = null;
            Action successHandler = () =>
            {
                waitHandle.Set();
            };
            Action<TException> failureHandler = ex_ =>
            {
                ex = ex_;
                waitHandle.Set();
            };

            Object[] asyncArgs = new object[inputArgs.Length + 3];
            inputArgs.CopyTo(asyncArgs, 0);
            asyncArgs[inputArgs.Length] = successHandler;
            asyncArgs[inputArgs.Length + 1] = failureHandler;
            asyncArgs[inputArgs.Length + 2] = Deployment.Current.Dispatcher;

            // The method runs on the UI thread while this thread waits. From the UI thread the
            // queued call could never run, so callers must be off it. A method that is missing or
            // throws ends the wait with its exception.
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                try { method.Invoke(target, asyncArgs); }
                catch (Exception invokeException_) { invokeException = invokeException_; waitHandle.Set(); }
            });

            // This returns only when the method calls one of the two handlers or throws. If
            // neither is ever called, it waits indefinitely.
            waitHandle.WaitOne();
            if (invokeException != null)
                throw invokeException;
            if (ex != null)
                throw ex;
        }

        /// <summary>
        /// Sequentailly invoke an asyc method  with a return value
        /// </summary>
        public static TResult Invoke<TResult, TException>(object target, string methodName, params object[] inputArgs)
            where TException : Exception
        {
            // Uses the same argument layout as the void overload, except that success is an
            // Action<TResult> that delivers the result. Like it, it refuses the UI thread.
            if (Deployment.Current.Dispatcher.CheckAccess())
                throw new InvalidOperationException("Synchronous invocation of an asynchronous method is only available from a non-UI thread");
            ManualResetEvent waitHandle = new ManualResetEvent(false);
            TResult result = default(TResult);
            TException ex = null;
            Exception invokeException = null;
            var successHandler = new Action<TResult>(result_ =>
            {
                result = result_;
                waitHandle.Set();
            });
            Action<TException> failureHandler = ex_ =>
            {
                ex = ex_;
                waitHandle.Set();
            };
            var method = target.GetType().GetMethod(methodName);
            Object[] asyncArgs = new object[inputArgs.Length + 3];
            inputArgs.CopyTo(asyncArgs, 0);
            asyncArgs[inputArgs.Length] = successHandler;
            asyncArgs[inputArgs.Length + 1] = failureHandler;
            asyncArgs[inputArgs.Length + 2] = Deployment.Current.Dispatcher;
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                try { method.Invoke(target, asyncArgs); }
                catch (Exception invokeException_) { invokeException = invokeException_; waitHandle.Set(); }
            });

            waitHandle.WaitOne();
            if (invokeException != null)
                throw invokeException;
            if (ex != null)
                throw ex;
            return result;

        }

        /// <summary>
        /// Invokes, waits until the call is done and returns
        /// Safe to be used inside even from the main UI-Thread
        /// </summary>
        /// <param name="action">The action to be invoked</param>
        public static void Invoke(Action action)
        {
            // On the UI thread the action runs inline, because queuing it and then waiting would
            // never finish.
            if (Deployment.Current.Dispatcher.CheckAccess())
                action();
            else
            {
                ManualResetEvent waitHandle = new ManualResetEvent(false);
                Exception actionException = null;
                Deployment.Current.Dispatcher.BeginInvoke(
                    () =>
                    {
                        try { action(); }
                        catch (Exception actionException_) { actionException = actionException_; }
                        waitHandle.Set();
                    });
                waitHandle.WaitOne();
                // An exception of the action is thrown here, as it is when run inline.
                if (actionException != null)
                    throw actionException;
            }
        }

        /// <summary>
        /// Invokes the action on the UI dispatcher thread - if we already are on the UIThread this will be executed
        /// syncronously.
        /// </summary>
        /// <param name="action"></param>
        public static void InvokeAsync(Action action)
        {
            // On the UI thread the action completes before this returns. From any other thread,
            // this returns as soon as the action is queued.
            if (Deployment.Current.Dispatcher.CheckAccess())
                action();
            else
            {
                Deployment.Current.Dispatcher.BeginInvoke(action);
            }
        }
    }
}
