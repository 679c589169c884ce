/*
 * Turns the event-driven CollectionRemote into blocking calls with timeouts, built on the base
 * Synchronizer. Each operation clears a shared result field and runs the client call through
 * RunOperation. It relies on handlers attached to the client's Synchronizer events to fill that
 * field: HandleItem collects query items, and HandleResponse stores the end message and calls
 * NofityEndClientOperation to end the wait. After the wait, a missing result raises
 * ResultNotReceivedException, and the field is cleared again. The overridden hooks give the base
 * class connect, disconnect, status and cleanup access to the client.
 */
using System;
using System.Collections.Generic;
using Lanrilin.Framework.ISC.Core;
using Lanrilin.Framework.ISC.Data.Collections.Command;
using Lanrilin.Framework.ISC.Data.Collections.Structure;
using Lanrilin.Framework.ISC.Messaging.Runtime;
using Lanrilin.Framework.ISC.Messaging.Runtime.Connectables;
using Lanrilin.Framework.ISC.Storage;
using Lanrilin.Framework.ISC.Data.Structure;

namespace Lanrilin.Framework.ISC.Data.Collections.Remote
{
    public class CollectionRemoteSynchronizer<T> : Synchronizer, IDisposable
        where T : class, IMessage, IStorable, new()
    {
        /// <summary>
        /// The fields hold only one operation's result: items for Query and response for every
        /// other operation.
        /// </summary>
        CollectionRemote<T> client;
        CollectionCommandResponse<T> response;
        List<T> items;

        public CollectionRemoteSynchronizer(CollectionRemote<T> client, Synchronizer.Config config)
            : base(config)
        {
            this.client = client;
        }

        /// <summary>
        /// Detaches the handlers and drops the references, but doesn't dispose the client, which
        /// the caller supplied.
        /// </summary>
        public void Dispose()
        {
            response = null;

            if (items != null)
            {
                items.Clear();
                items = null;
            }

            if (client != null)
            {
                DetachHandlers();

                client = null;
            }
        }

        protected override bool IsClientDisconnected()
        {
            return client.Status.Current == CollectionRemoteStatus.Disconnected;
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

        /// <summary>
        /// Every exception is swallowed so cleanup always finishes. A client still performing is
        /// aborted and disconnected, and any client not reported as disconnected gets another
        /// Disconnect.
        /// </summary>
        protected override void CleanupClient()
        {
            if (client.Status.Current == CollectionRemoteStatus.Performing)
            {
                try
                {
                    client.Abort();
                    client.Disconnect();
                }
                catch
                {
                }
            }
            if (client.Status.Current != CollectionRemoteStatus.Disconnected)
            {
                try
                {
                    client.Disconnect();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Subscribes to the Synchronizer events, not the public ones, so the handlers stay
        /// separate from user subscriptions.
        /// </summary>
        protected override void AttachHandlers()
        {
            client.SynchronizerConnected += HandleConnected;
            client.SynchronizerConnectionFailed += HandleConnectionFailed;
            client.SynchronizerDisconnected += HandleDisconnected;
            client.SynchronizerError += HandleError;
            client.SynchronizerItem += HandleItem;
            client.SynchronizerResponse += HandleResponse;
        }

        protected override void DetachHandlers()
        {
            client.SynchronizerConnected -= HandleConnected;
            client.SynchronizerConnectionFailed -= HandleConnectionFailed;
            client.SynchronizerDisconnected -= HandleDisconnected;
            client.SynchronizerError -= HandleError;
            client.SynchronizerItem -= HandleItem;
            client.SynchronizerResponse -= HandleResponse;
        }

        internal void HandleItem(object sender, PartitionedEventArgs<CollectionCommandResponse<T>> e)
        {
            // The list is created lazily, so a null items field means nothing arrived for the
            // current query.
            if (items == null) items = new List<T>();

            items.Add(e.Data.Item);
        }

        internal void HandleResponse(object sender, PartitionedEventArgs<CollectionCommandResponse<T>> e)
        {
            // Creating the list here as well makes a query with no matches return an empty list
            // instead of throwing. For example, an end message with zero items yields a list with
            // Count 0.
            if (items == null) items = new List<T>();
            // A null end payload leaves response null, so a waiting non-query operation throws
            // ResultNotReceivedException.
            if (e.Data != null)
                response = e.Data;

            // Ends the wait in RunOperation for the operation in progress.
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

        public List<T> Query(CollectionQuery query, int timeoutMilliseconds)
        {
            // Reset so that a result left from an earlier query can't be returned.
            items = null;

            RunOperation(() => client.Query(query), timeoutMilliseconds);

            // Thrown only when neither an item nor an end message arrived.
            if (items == null) throw new ResultNotReceivedException("CollectionRemoteSynchronizer/Query", "No data and no end of data received");

            // The collected list is handed to the caller and the field is cleared, so the next
            // query starts empty.
            var ret = items;
            items = null;

            return ret;
        }

        public void Add(T item, int timeoutMilliseconds)
        {
            response = null;

            RunOperation(() => client.Add(item), timeoutMilliseconds);
            // Add and Clear only check that an end message arrived; they don't report its Result.
            if (response == null) throw new ResultNotReceivedException("CollectionRemoteSynchronizer/Add", "No response received");

            response = null;
        }

        public bool Remove(T searchItem, int timeoutMilliseconds, KeyDefinition key = null)
        {
            response = null;

            RunOperation(() => client.Remove(searchItem, key), timeoutMilliseconds);
            if (response == null) throw new ResultNotReceivedException("CollectionRemoteSynchronizer/Remove", "No response received");

            // Unlike CollectionRemote.Remove, which returns true as soon as the command is sent,
            // this returns the receiver's Result, which is false when the Destroy didn't succeed.
            var ret = response.Result;
            response = null;

            return ret;
        }

        public bool SoftRemove(T searchItem, int timeoutMilliseconds, KeyDefinition key = null)
        {
            response = null;

            // Sends the same Destroy command as Remove, so its Result has the same meaning.
            RunOperation(() => client.SoftRemove(searchItem, key), timeoutMilliseconds);
            if (response == null) throw new ResultNotReceivedException("CollectionRemoteSynchronizer/SoftRemove", "No response received");

            var ret = response.Result;
            response = null;

            return ret;
        }

        public bool Update(T searchItem, T newItem, int timeoutMilliseconds, KeyDefinition key = null)
        {
            response = null;

            // The client raises CommandException when the two items' partition values differ.
            RunOperation(() => client.Update(searchItem, newItem, key), timeoutMilliseconds);
            if (response == null) throw new ResultNotReceivedException("CollectionRemoteSynchronizer/Update", "No response received");

            var ret = response.Result;
            response = null;

            return ret;
        }

        public bool Set(T item, int timeoutMilliseconds, KeyDefinition key = null)
        {
            response = null;

            // Uses the item as its own search item, as CollectionRemote.Set does.
            RunOperation(() => client.Set(item, key), timeoutMilliseconds);
            if (response == null) throw new ResultNotReceivedException("CollectionRemoteSynchronizer/Set", "No response received");

            var ret = response.Result;
            response = null;

            return ret;
        }

        public bool Set(T searchItem, T item, int timeoutMilliseconds, KeyDefinition key = null)
        {
            response = null;

            RunOperation(() => client.Set(searchItem, item, key), timeoutMilliseconds);
            if (response == null) throw new ResultNotReceivedException("CollectionRemoteSynchronizer/Set", "No response received");

            var ret = response.Result;
            response = null;

            return ret;
        }

        public void Clear(int timeoutMilliseconds)
        {
            response = null;

            RunOperation(() => client.Clear(), timeoutMilliseconds);
            // Clear is sent without partition values, and only the arrival of an end message is
            // checked.
            if (response == null) throw new ResultNotReceivedException("CollectionRemoteSynchronizer/Clear", "No response received");

            response = null;
        }
    }
}
