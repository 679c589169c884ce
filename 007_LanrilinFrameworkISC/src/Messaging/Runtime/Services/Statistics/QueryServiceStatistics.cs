/*
 * Tracks queries received and items sent back by a query service, and groups item sends into
 * per-query totals. HandleQueryReceived counts a query and stamps its arrival. HandleItemSending
 * counts each item; when the item's tag marks an end, it closes the run by recording the item
 * count and the time since the last query arrival. All updates run under the inherited syncObj.
 */
using System;
using System.Collections.Generic;

using Lanrilin.Framework.ISC.Messaging.Locator;
using Lanrilin.Framework.Monitoring;
using Lanrilin.Framework.Monitoring.Exposers;

namespace Lanrilin.Framework.ISC.Messaging.Runtime.Services.Statistics
{
    public class QueryServiceStatistics : ServiceStatistics
    {
        [Monitorable("Queries", "Total queries received", MonitorLevelTypes.ExtendedDebugData, "Framework.Statistics")]
        public int QueryReceivedCount { get; internal set; }
        [Monitorable("Items", "Total items sent", MonitorLevelTypes.ExtendedDebugData, "Framework.Statistics")]
        public int ItemSentCount { get; internal set; }
        [Monitorable("LastQueryTime", "Time of the last query received", MonitorLevelTypes.ExtendedDebugData, "Framework.Statistics")]
        public DateTime LastQueryReceiveTime { get; internal set; }
        [Monitorable("LastItemTime", "Time of the last item sent", MonitorLevelTypes.ExtendedDebugData, "Framework.Statistics")]
        public DateTime LastItemSendTime { get; internal set; }

        [Monitorable("MaxQueryItems", "Maximum queries's items", MonitorLevelTypes.ExtendedDebugData, "Framework.Statistics")]
        public int MaximumQueryItemCount { get; internal set; }

        [Monitorable("LastQueryItems", "Last queries's items", MonitorLevelTypes.ExtendedDebugData, "Framework.Statistics")]
        public int LastQueryItemCount { get; internal set; }

        [Monitorable("MaxExecTime", "Maximum query's execution time", MonitorLevelTypes.ExtendedDebugData, "Framework.Statistics")]
        public TimeSpan MaximumExecutionTime { get; internal set; }
        [Monitorable("LastExecTime", "Last query's execution time", MonitorLevelTypes.ExtendedDebugData, "Framework.Statistics")]
        public TimeSpan LastExecutionTime { get; internal set; }

        /// <summary>
        /// Created empty in the constructor and never reassigned outside this class.
        /// </summary>
        [Monitorable("Clients", "QueryClients currently connected to the QueryService", MonitorLevelTypes.ExtendedDebugData, "Framework.Statistics")]
        public List<EndpointAddress> QueryClients { get; private set; }

        internal QueryServiceStatistics()
        {
            QueryClients = new List<EndpointAddress>();
        }

        /// <summary>
        /// Items sent since the last End or StatusEnd item. The count includes the terminating item
        /// itself, because the increment happens before the tag check.
        /// </summary>
        private int _items = 0;

        internal void HandleAcceptingConnection(object sender, CancelMessagingEventArgs<EndpointAddress> e)
        {                
        }

        internal virtual void HandleQueryClientDisconnected(object sender, PartitionedEventArgs<EndpointAddress> e)
        {
        }

        /// <summary>
        /// Adds the query's payload length to BytesReceived, counts the query and stamps the
        /// arrival time that starts the next execution-time span.
        /// </summary>
        internal virtual void HandleQueryReceived<TQuery, T>(object sender, PartitionedEventArgs<QueryService<TQuery, T>.Query> e)
            where TQuery : class, ISerializable, new()
            where T : class, ISerializable
        {
            lock (syncObj)
            {
                BytesReceived += e.Length;
                QueryReceivedCount++;
                LastQueryReceiveTime = DateTime.UtcNow;
            }
           
        }

        internal virtual void HandleItemSending<T>(object sender, PartitionedEventArgs<T> e)
            where T : class, ISerializable
        {
            lock (syncObj)
            {
                BytesSent += e.Length;
                ItemSentCount++;
                _items++;
                LastItemSendTime = DateTime.UtcNow;

                // Tags are compared as long against the two QueryCommands values. Example: three
                // data items followed by an End item give _items 4, so LastQueryItemCount becomes
                // 4 and _items resets to 0.
                if (e.Tag == (long)QueryCommands.StatusEnd || e.Tag == (long)QueryCommands.End)
                {
                    LastQueryItemCount = _items;
                    if (LastQueryItemCount > MaximumQueryItemCount)
                        MaximumQueryItemCount = LastQueryItemCount;
                    // Measured from the latest query arrival with a fresh UtcNow read. When
                    // queries overlap, both this span and _items mix the items and timing of the
                    // interleaved queries.
                    LastExecutionTime = DateTime.UtcNow - LastQueryReceiveTime;
                    if (LastExecutionTime > MaximumExecutionTime)
                        MaximumExecutionTime = LastExecutionTime;
                    _items = 0;
                }
            }
        }

        
    }
}
