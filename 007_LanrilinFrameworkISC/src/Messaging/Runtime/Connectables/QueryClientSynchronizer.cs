/*
 * Runs one query against a QueryClient as a blocking call and returns the items it produced as a
 * list. The static Query methods create a short-lived instance. The base Synchronizer's
 * ExecuteOperation then connects the client, issues the query, waits for the end event and
 * disconnects. The client's events reach HandleItem and HandleEnd, which fill the shared items
 * list and release the base class's wait when the query ends. An instance runs one query at a
 * time, because the list and the wait signal are shared.
 */
using System;
using System.Collections.Generic;
using Lanrilin.Framework.ISC.Core;

namespace Lanrilin.Framework.ISC.Messaging.Runtime.Connectables
{
    public class QueryClientSynchronizer<TQuery, T> : Synchronizer, IDisposable
        where TQuery : class, ISerializable, new()
        where T : class, ISerializable
    {
        /// <summary>
        /// Set in the constructor and cleared by Dispose; a null client marks the instance as
        /// disposed.
        /// </summary>
        private QueryClient<TQuery, T> client;

        /// <summary>
        /// Items gathered for the running query; null means no item or end event has arrived yet,
        /// and ExecuteQuery turns that into an error.
        /// </summary>
        private List<T> items;

        public static List<T> Query(QueryClient<TQuery, T> client, Config config, TQuery query)
        {
            List<T> result;

            // The using block disposes the helper even when the query throws, so its handlers are
            // detached from the client.
            using (var helper = new QueryClientSynchronizer<TQuery, T>(client, config))
                result = helper.Query(query);

            return result;
        }

        public static List<T> Query(QueryClient<TQuery, T> client, Config config, TQuery query, string partition)
        {
            List<T> result;

            using (var helper = new QueryClientSynchronizer<TQuery, T>(client, config))
                result = helper.Query(partition, query);

            return result;
        }

        /// <summary>
        /// initializes the helper
        /// </summary>
        /// <param name="client">client</param>
        /// <param name="config">timeouts</param>
        private QueryClientSynchronizer(QueryClient<TQuery, T> client, Config config) : base(config)
        {
            this.client = client;
        }

        public void Dispose()
        {
            if (items != null)
            {
                items.Clear();
                items = null;
            }

            // Handlers are detached only while the client reference is still set, so a second
            // Dispose does nothing.
            if (client != null)
            {
                DetachHandlers();
                client = null;
            }
        }

        protected override bool IsClientDisconnected()
        {
            return (client.Status.Current == QueryStatus.Disconnected);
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
            // A query still running is aborted before disconnecting. Errors are swallowed because
            // this runs in ExecuteOperation's finally block, where a throw would replace the
            // exception already in flight.
            if (client.Status.Current == QueryStatus.Querying)
            {
                try
                {
                    client.Abort();
                    client.Disconnect();
                }
                catch
                { }
            }
            // Covers every other state that is not Disconnected, including a disconnect above that
            // was skipped because Abort threw.
            if (client.Status.Current != QueryStatus.Disconnected)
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
            // The base class's DoConnect calls this before connecting, so events raised during the
            // connection attempt are already handled.
            client.SynchronizerConnected += HandleConnected;
            client.SynchronizerConnectionFailed += HandleConnectionFailed;
            client.SynchronizerDisconnected += HandleDisconnected;
            client.SynchronizerError += HandleError;
            client.SynchronizerItem += HandleItem;
            client.SynchronizerEnd += HandleEnd;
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
            client.SynchronizerItem -= HandleItem;
            client.SynchronizerEnd -= HandleEnd;
        }

        /// <summary>
        /// Handle a query item coming from the client
        /// </summary>
        /// <param name="e">query item arguments</param>
        private void HandleItem(object sender, PartitionedEventArgs<T> e)
        {
            if (items == null)
                items = new List<T>();

            items.Add(e.Data);
        }

        /// <summary>
        /// Handle the query end coming from the client
        /// </summary>
        /// <param name="e">query end arguments</param>
        private void HandleEnd(object sender, PartitionedEventArgs<T> e)
        {
            // The list is created even when the end brings no data, so a query with no results
            // yields an empty list rather than the no-data error.
            if (items == null)
                items = new List<T>();

            // The end event may carry one last item; null data means it carries none. Example: two
            // item events followed by an end with null data give a two-item list.
            if (e.Data != null)
                items.Add(e.Data);

            NofityEndClientOperation();
        }

        /// <summary>
        /// execute the query
        /// </summary>
        /// <param name="query">the query</param>
        /// <returns>the query's result</returns>
        private List<T> Query(TQuery query)
        {
            List<T> result = ExecuteQuery(() => client.Query(query));

            return result;
        }

        /// <summary>
        /// execute the query
        /// </summary>
        /// <param name="query">the query</param>
        /// <returns>the query's result</returns>
        private List<T> Query(string partition, TQuery query)
        {
            List<T> result = ExecuteQuery(() => client.Query(partition, query));

            return result;
        }

        /// <summary>
        /// execute the query
        /// </summary>
        /// <param name="queryAction">the query</param>
        /// <returns>the query's result</returns>
        private List<T> ExecuteQuery(Action queryAction)
        {
            List<T> result;

            // Clears anything left from an earlier query, so only this query's events count.
            items = null;

            ExecuteOperation(queryAction);

            // Null here means neither an item nor the end arrived before ExecuteOperation
            // returned.
            if (items == null)
                throw new ResultNotReceivedException("QueryClientSynchronizer/Query", "No data and no end of data received");

            result = items;
            // Resetting the field means a late event starts a new list instead of changing the one
            // being returned.
            items = null;

            return result;
        }
    }
}
