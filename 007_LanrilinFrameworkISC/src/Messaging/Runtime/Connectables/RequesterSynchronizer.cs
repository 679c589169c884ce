/*
 * Wraps a Requester so a caller can send a request and block until its response arrives, with
 * explicit timeouts. Unlike the query helper, connecting is left to the caller. Connect and
 * Disconnect delegate to the base class's DoConnect and DoDisconnect, while Request only sends and
 * waits, so it expects a prior Connect. HandleResponse stores the reply in the shared response
 * field and releases the base class's wait.
 */
using System;
using Lanrilin.Framework.ISC.Core;

namespace Lanrilin.Framework.ISC.Messaging.Runtime.Connectables
{
    public class RequesterSynchronizer<TRequest, TResponse> : Synchronizer, IDisposable
        where TRequest : class, ISerializable
        where TResponse : class, ISerializable
    {
        private Requester<TRequest, TResponse> client;

        /// <summary>
        /// Holds the reply between HandleResponse and Request; only one request can be outstanding
        /// at a time.
        /// </summary>
        private TResponse response;

        /// <summary>
        /// initializes the helper
        /// </summary>
        /// <param name="requester">client</param>
        /// <param name="config">timeouts</param>
        public RequesterSynchronizer(Requester<TRequest, TResponse> requester, Config config) : base(config)
        {
            this.client = requester;
        }

        /// <summary>
        /// Drops the stored response and detaches handlers, but does not call Disconnect on the
        /// requester.
        /// </summary>
        public void Dispose()
        {
            response = default(TResponse);

            if (client != null)
            {
                DetachHandlers();
                client = null;
            }
        }

        protected override bool IsClientDisconnected()
        {
            return (client.Status.Current == RequesterStatus.Disconnected);
        }

        protected override bool ConnectClient()
        {
            return client.Connect();
        }

        protected override void DisconnectClient()
        {
            client.Disconnect();
        }

        protected override string GetClientStatusDescription()
        {
            return client.Status.Current.ToString();
        }

        protected override void CleanupClient()
        {
            // A pending request is aborted before disconnecting. Exceptions are ignored so that
            // cleanup cannot replace an error that is already being raised.
            if (client.Status.Current == RequesterStatus.RequestPending)
            {
                try
                {
                    client.Abort();
                    client.Disconnect();
                }
                catch
                { }
            }
            if (client.Status.Current != RequesterStatus.Disconnected)
            {
                try
                {
                    client.Disconnect();
                }
                catch
                { }
            }
        }

        /// <summary>
        /// attach all method handlers to client's events
        /// </summary>
        /// <remarks>the client must be disconnected</remarks>
        protected override void AttachHandlers()
        {
            client.SynchronizerConnected += HandleConnected;
            client.SynchronizerConnectionFailed += HandleConnectionFailed;
            client.SynchronizerDisconnected += HandleDisconnected;
            client.SynchronizerError += HandleError;
            // Responses arrive at HandleResponse, which ends the wait in RunOperation.
            client.SynchronizerResponse += HandleResponse;
        }

        /// <summary>
        /// detach all method handlers from client's events
        /// </summary>
        protected override void DetachHandlers()
        {
            client.SynchronizerConnected -= HandleConnected;
            client.SynchronizerConnectionFailed -= HandleConnectionFailed;
            client.SynchronizerDisconnected -= HandleDisconnected;
            client.SynchronizerError -= HandleError;
            client.SynchronizerResponse -= HandleResponse;
        }

        /// <summary>
        /// receives the response coming from the client
        /// </summary>
        /// <param name="e">event args</param>
        private void HandleResponse(object sender, PartitionedEventArgs<TResponse> e)
        {
            response = e.Data;
            NofityEndClientOperation();
        }

        public void Connect(int timeoutMilliseconds)
        {
            DoConnect(timeoutMilliseconds);
        }

        public void Disconnect(int timeoutMilliseconds)
        {
            DoDisconnect(timeoutMilliseconds);
        }

        public TResponse Request(TRequest request, int timeoutMilliseconds)
        {
            // Cleared first, so a reply left over from an earlier call cannot be returned for this
            // one.
            this.response = null;

            // RunOperation throws OperationOutOfTimeException if no event arrives within the
            // timeout. If an error or disconnect event arrives instead, it rethrows the client's
            // exception.
            RunOperation(() => client.Request(request), timeoutMilliseconds);

            // A response event whose data is null also ends here as an error.
            if (response == null)
                throw new ResultNotReceivedException("RequesterSynchronizer/Request", "No response received");

            TResponse result = response;
            response = default(TResponse);

            return result;
        }
    }
}
