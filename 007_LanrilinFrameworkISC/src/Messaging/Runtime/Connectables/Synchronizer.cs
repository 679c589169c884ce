using System;
using System.Threading;
using Lanrilin.Framework.ISC.Core;

namespace Lanrilin.Framework.ISC.Messaging.Runtime.Connectables
{
    /// <summary>
    /// Turns a client's asynchronous events into blocking calls with one shared event; only one
    /// operation may run at a time.
    /// </summary>
    public abstract class Synchronizer
    {
        /// <summary>
        /// Timeouts are in milliseconds and go to WaitHandle.WaitOne, so -1 waits forever and 0
        /// only checks the signal.
        /// </summary>
        public struct Config
        {
            public Int32 TimeoutConnectionMilliseconds;

            public Int32 TimeoutExecuteMilliseconds;

            public Int32 TimeoutDisconnectionMilliseconds;

            /// <summary>
            /// When true, a failed connect request throws at once instead of waiting for the
            /// connection timeout.
            /// </summary>
            public Boolean ExitIfServiceIsNotAvailable;
        }

        protected enum Status
        {
            Disconnected,
            Connected,
            Error
        }

        protected Config config;

        protected Status status;

        protected Exception exception;

        protected abstract Boolean IsClientDisconnected();

        /// <summary>
        /// connects the client to the service
        /// </summary>
        /// <returns>true if client's request for connection has been sent to service</returns>
        protected abstract Boolean ConnectClient();

        /// <summary>
        /// disconnects the client from the service
        /// </summary>
        protected abstract void DisconnectClient();

        protected abstract String GetClientStatusDescription();

        /// <summary>
        /// frees client resources uset from operations
        /// </summary>
        protected abstract void CleanupClient();

        /// <summary>
        /// attach all method handlers to client's events
        /// </summary>
        /// <remarks>the client must be disconnected</remarks>
        protected abstract void AttachHandlers();

        /// <summary>
        /// detach all method handlers from client's events
        /// </summary>
        protected abstract void DetachHandlers();

        /// <summary>
        /// semaphore to synchronize the operation execution (wait start for the client to connect or end on operation terminated)
        /// </summary>
        /// <remarks>it's shared even for the client connection/disconnection, so this class is not meant for more than one operation at a time</remarks>
        private AutoResetEvent semaphore = new AutoResetEvent(false);

        /// <summary>
        /// tell whether the client is connected
        /// </summary>
        public Boolean IsConnected
        {
            get
            {
                return (status == Status.Connected);
            }
        }

        /// <summary>
        /// Initializes the client runner
        /// </summary>
        /// <param name="config">timeouts for connection, sending, reciving and disconnection</param>
        protected Synchronizer(Config config)
        {
            this.config = config;
        }

        protected void HandleConnected(object sender, PartitionedEventArgs e)
        {
            SetConnected();
        }

        protected void HandleConnectionFailed(object sender, PartitionedEventArgs<Exception> e)
        {
            SetConnectionFailed(e?.Data);
        }

        protected void HandleDisconnected(object sender, PartitionedEventArgs<Exception> e)
        {
            SetDisconnected(e?.Data);
        }

        protected void HandleError(object sender, PartitionedEventArgs<Exception> e)
        {
            SetError(e?.Data);
        }

        /// <summary>
        /// runs the client operation and notifies it's end or error
        /// </summary>
        /// <param name="clientOperation">the body to be executed</param>
        /// <remarks>the client must have ended all its operations before</remarks>
        protected void ExecuteOperation(Action clientOperation)
        {
            // The full cycle attaches handlers and connects itself, so it starts only from a
            // disconnected client.
            if (!IsClientDisconnected())
                throw new InvalidStatusException(GetClientStatusDescription(), "ClientSynchronizer/ExecuteOperation requires Disconnected status to begin.");

            try
            {
                status = Status.Disconnected;
                exception = null;

                DoConnect(config.TimeoutConnectionMilliseconds);

                RunOperation(clientOperation, config.TimeoutExecuteMilliseconds);

                DoDisconnect(config.TimeoutDisconnectionMilliseconds);
            }
            finally
            {
                // Runs on success and failure alike so the client is left detached and
                // disconnected.
                DetachHandlers();
                CleanupClient();
            }

            exception = null;
        }


        protected void RunOperation(Action clientOperation, int timeoutMilliseconds)
        {
            // The operation is started before waiting; an event raised during the call sets the
            // AutoResetEvent, which stays signalled until the wait takes it.
            clientOperation();

            if (!semaphore.WaitOne(timeoutMilliseconds))
                throw new OperationOutOfTimeException("ClientSynchronizer/RunOperation", timeoutMilliseconds);

            // The event is set by end, error and disconnection alike, so the status tells whether
            // the signal meant success.
            if (status != Status.Connected)
            {
                // if an exception was received from the client
                if (exception != null)
                    throw exception;

                // Reached on a disconnection with no error, which ends the operation without a
                // result.
                throw new InvalidStatusException(status.ToString(), "ClientSynchronizer/RunOperation requires Connected status to run.");
            }
        }

        protected void DoConnect(int timeoutMilliseconds)
        {
            // 2. connect the client and wait for connection or error
            if (status == Status.Disconnected)
            {
                AttachHandlers();

                // A client already connected is used as is, with no connect request and no wait.
                if (!IsClientDisconnected())
                {
                    status = Status.Connected;
                    return;
                }

                // A false result with the flag unset still waits, so the connection may yet be
                // reported by an event.
                if (!ConnectClient() && config.ExitIfServiceIsNotAvailable)
                    throw new InvalidStatusException(GetClientStatusDescription(), "ClientSynchronizer/Connect: the service is not available.");

                if (!semaphore.WaitOne(timeoutMilliseconds))
                    throw new OperationOutOfTimeException("ClientSynchronizer/Connect", timeoutMilliseconds);

                if (status != Status.Connected)
                {
                    // if an exception was received from the client
                    if (exception != null)
                        throw exception;

                    throw new InvalidStatusException(status.ToString(), "ClientSynchronizer/Connect requires Connected status");
                }
            }
        }

        protected void DoDisconnect(int timeoutMilliseconds)
        {
            if (status == Status.Connected)
            {
                // 3. disconnect the client and wait for disconnection (ignore errors since we have all we need) -> do not detach handlers in order to receive also final messages
                try
                {
                    DisconnectClient();

                    // The wait result is ignored; a disconnection that never arrives only costs
                    // the timeout.
                    semaphore.WaitOne(timeoutMilliseconds);
                }
                catch
                { }
            }

            // Detached only after the wait so late events, such as the disconnection itself, are
            // still handled.
            DetachHandlers();

            status = Status.Disconnected;
            exception = null;

            // Clears a signal left by a late event so it cannot release the next wait early.
            semaphore.Reset();
        }

        protected void NofityEndClientOperation()
        {
            SetEnd();
        }

        /// <summary>
        /// notify the client as connected
        /// </summary>
        private void SetConnected()
        {
            status = Status.Connected;
            exception = null;

            semaphore.Set();
        }

        /// <summary>
        /// notify the client connection error
        /// </summary>
        /// <param name="exception">exception received on connection error</param>
        private void SetConnectionFailed(Exception exception)
        {
            status = Status.Error;
            this.exception = exception;

            semaphore.Set();
        }

        /// <summary>
        /// notify the client as disconnected
        /// </summary>
        /// <param name="exception">exception received on disconnected, or null if free during an active operation</param>
        private void SetDisconnected(Exception exception)
        {
            // A disconnection with no exception is an orderly close; with one it counts as an
            // error the waiter rethrows.
            if (exception == null)
            {
                status = Status.Disconnected;
                this.exception = null;
            }
            else
            {
                status = Status.Error;
                this.exception = exception;
            }

            semaphore.Set();
        }

        /// <summary>
        /// notify the client error
        /// </summary>
        /// <param name="exception">the exception</param>
        private void SetError(Exception exception)
        {
            status = Status.Error;
            this.exception = exception;

            semaphore.Set();
        }

        /// <summary>
        /// tell the client the last operation received an end
        /// </summary>
        private void SetEnd()
        {
            semaphore.Set();
        }
    }
}
