/*
 * Adapts a Socket to the Stream API, with each read and write issued as a SocketAsyncEventArgs
 * operation. Synchronous Read and Write start the operation and block on a shared AutoResetEvent
 * until it completes or that direction's timeout expires, throwing TimeoutException on expiry.
 * BeginRead and BeginWrite wrap the args in a nested SocketAsyncResult whose event is set on
 * completion and which then runs the caller's callback. EndRead and EndWrite wait on that event,
 * dispose the result and turn a socket error into a SocketException. Seeking, length and position
 * are not available.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace Valvavel.WebApp.Framework.Greenglass
{
    public class SocketStream : Stream
    {
        /// <summary>
        /// Timeouts are in milliseconds and go straight to WaitOne, so by default a synchronous
        /// Read or Write waits one second.
        /// </summary>
        public const int DefaultReadTimeout = 1000;
        public const int DefaultWriteTimeout = 1000;

        /// <summary>
        /// The stream uses the socket as given and never connects, shuts down or closes it.
        /// </summary>
        private Socket socket;

        /// <summary>
        /// These events are shared across calls, so only one synchronous read and one synchronous
        /// write can be pending at a time. A call that times out leaves its event to its pending
        /// operation and puts a new one here.
        /// </summary>
        private AutoResetEvent readEvent;
        private AutoResetEvent writeEvent;

        private int readTimeout;
        private int writeTimeout;

        public SocketStream(Socket socket)
        {
            this.socket = socket;

            readEvent = new AutoResetEvent(false);
            writeEvent = new AutoResetEvent(false);

            readTimeout = DefaultReadTimeout;
            writeTimeout = DefaultWriteTimeout;
        }

        public override bool CanRead
        {
            get { return true; }
        }

        public override bool CanSeek
        {
            get { return false; }
        }

        public override bool CanWrite
        {
            get { return true; }
        }

        public override bool CanTimeout
        {
            get { return true; }
        }

        /// <summary>
        /// A value of -1 (Timeout.Infinite) waits without limit, and 0 fails unless the operation
        /// has already completed, as a synchronous completion has.
        /// </summary>
        public override int ReadTimeout
        {
            get { return readTimeout; }
            set { readTimeout = value; }
        }

        public override int WriteTimeout
        {
            get { return writeTimeout; }
            set { writeTimeout = value; }
        }

        /// <summary>
        /// Writes go straight to the socket and nothing is buffered here, so there is nothing to
        /// flush.
        /// </summary>
        public override void Flush()
        {
            
        }

        #region Not Supported

        public override long Length
        {
            get { throw new NotImplementedException(); }
        }

        public override long Position
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        #endregion

        #region Read

        public override IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
        {
            var args = new SocketAsyncEventArgs();
            args.SetBuffer(buffer, offset, count);

            // The result hooks Completed in its constructor, before the receive starts, so an
            // asynchronous completion cannot be missed.
            var asyncResult = new SocketAsyncResult(args, callback, state);

            // A receive that finishes synchronously raises no Completed, so it is completed here.
            if (!socket.ReceiveAsync(args))
                asyncResult.socketEventCompleted(socket, args);

            return asyncResult;
        }

        /// <summary>
        /// Waits for the receive to complete and throws its socket error. Disposing closes the wait
        /// handle, so callers must not wait on it afterwards.
        /// </summary>
        public override int EndRead(IAsyncResult asyncResult)
        {
            var socketAsyncResult = (SocketAsyncResult)asyncResult;
            // The ManualResetEvent stays set once signalled, so this returns at once if the
            // receive has already finished.
            socketAsyncResult.AsyncWaitHandle.WaitOne();
            var socketError = socketAsyncResult.SocketArgs.SocketError;
            var bytesTransferred = socketAsyncResult.SocketArgs.BytesTransferred;
            
            // The error and byte count are copied out first because Dispose closes the handle and
            // unhooks the args.
            socketAsyncResult.Dispose();

            if (socketError != SocketError.Success)
                throw new SocketException((int)socketError);
            return bytesTransferred;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            var args = new SocketAsyncEventArgs();
            var completedEvent = readEvent;
            // Completed may run on another thread, so it only signals the event; all result checks
            // happen back on the calling thread.
            args.Completed += (sender, e) => completedEvent.Set();
            args.SetBuffer(buffer, offset, count);

            // A receive that finishes synchronously raises no Completed, so it signals here.
            if (!socket.ReceiveAsync(args))
                readEvent.Set();

            // Example: with the default of 1000, a receive still pending after one second falls to
            // the else branch and throws TimeoutException.
            if (readEvent.WaitOne(this.ReadTimeout))
            {
                // Success needs both a Receive as the last operation and SocketError.Success;
                // anything else becomes a SocketException carrying the error code.
                if (args.LastOperation == SocketAsyncOperation.Receive && args.SocketError == SocketError.Success)
                {
                    // Zero bytes with Success returns 0, the usual Stream signal that the peer has
                    // closed and no more data will come.
                    return args.BytesTransferred;
                }
                else
                {
                    throw new SocketException((int)args.SocketError);
                }
            }
            else
            {
                // On timeout the receive is still pending; its later completion sets the event left
                // behind here, not the next Read's.
                readEvent = new AutoResetEvent(false);
                throw new TimeoutException("The socket read timed out");
            }
        }

        /// <summary>
        /// Seek and SetLength throw, matching CanSeek being false.
        /// </summary>
        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotImplementedException();
        }

        public override void SetLength(long value)
        {
            throw new NotImplementedException();
        }

        #endregion

        #region Write

        public override IAsyncResult BeginWrite(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
        {
            var args = new SocketAsyncEventArgs();
            args.SetBuffer(buffer, offset, count);

            var asyncResult = new SocketAsyncResult(args, callback, state);

            // A send that completes synchronously raises no Completed, so the result is completed
            // here and its callback runs before BeginWrite returns.
            if (!socket.SendAsync(args))
                asyncResult.socketEventCompleted(socket, args);

            return asyncResult;
        }

        public override void EndWrite(IAsyncResult asyncResult)
        {
            var socketAsyncResult = (SocketAsyncResult)asyncResult;
            // Unlike EndRead, no byte count is reported; only the socket error matters.
            socketAsyncResult.AsyncWaitHandle.WaitOne();
            var socketError = socketAsyncResult.SocketArgs.SocketError;
            socketAsyncResult.Dispose();

            if (socketError != SocketError.Success)
                throw new SocketException((int)socketError);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            var args = new SocketAsyncEventArgs();
            var completedEvent = writeEvent;
            args.Completed += (sender, e) => completedEvent.Set();
            args.SetBuffer(buffer, offset, count);

            if (!socket.SendAsync(args))
                writeEvent.Set();

            // A timed-out send is not cancelled; it keeps running against the caller's buffer.
            if (writeEvent.WaitOne(this.WriteTimeout))
            {
                if (args.LastOperation == SocketAsyncOperation.Send && args.SocketError == SocketError.Success)
                {
                    return;
                }
                else
                {
                    throw new SocketException((int)args.SocketError);
                }
            }
            else
            {
                // The old event stays with the pending send, and later writes wait on this new
                // one.
                writeEvent = new AutoResetEvent(false);
                throw new TimeoutException("The socket write timed out");
            }
        }

        #endregion

        /// <summary>
        /// One instance serves exactly one socket operation, bridging its completion to the
        /// IAsyncResult pattern used by the Begin and End methods.
        /// </summary>
        private class SocketAsyncResult : IAsyncResult, IDisposable
        {
            private SocketAsyncEventArgs socketArgs;
            /// <summary>
            /// A ManualResetEvent, so every wait after completion returns at once until Dispose
            /// closes it.
            /// </summary>
            private ManualResetEvent socketEvent;
            private AsyncCallback callback;
            private object state;
            private bool completed;

            public SocketAsyncResult(SocketAsyncEventArgs socketArgs, AsyncCallback callback, object state)
            {
                socketArgs.Completed += socketEventCompleted;

                this.socketArgs = socketArgs;
                this.socketEvent = new ManualResetEvent(false);
                this.callback = callback;
                this.state = state;
            }

            #region IAsyncResult Members

            public object AsyncState
            {
                get { return state; }
            }

            public System.Threading.WaitHandle AsyncWaitHandle
            {
                get { return socketEvent; }
            }

            public bool CompletedSynchronously
            {
                get { return false; }
            }

            public bool IsCompleted
            {
                get { return completed; }
            }
            #endregion

            internal SocketAsyncEventArgs SocketArgs
            {
                get { return socketArgs; }
            }

            /// <summary>
            /// Reached either from Completed or directly from BeginRead or BeginWrite; it wakes End
            /// waiters, then runs the callback, which may call End at once.
            /// </summary>
            internal void socketEventCompleted(object sender, SocketAsyncEventArgs e)
            {
                socketEvent.Set();
                completed = true;

                if (callback != null)
                {
                    callback(this);
                }
            }

            /// <summary>
            /// Called by EndRead and EndWrite after they have read the result; unhooking Completed
            /// detaches it from the args.
            /// </summary>
            public void Dispose()
            {
                socketEvent.Close();
                socketArgs.Completed -= socketEventCompleted;
            }
        }
    }
}
