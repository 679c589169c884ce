/*
 * Adds query-specific counters and timings to the connection statistics, updated from a query
 * client's start, item, end and status events. HandleStart marks the beginning of a query and
 * HandleItem counts each item received. HandleEnd closes the query by updating the maximum item
 * count and the execution time. All updates take the inherited lock.
 */
using System;
using Lanrilin.Framework.Monitoring.Exposers;
using Lanrilin.Framework.Monitoring;

namespace Lanrilin.Framework.ISC.Messaging.Runtime.Connectables.Statistics
{
    public class QueryClientStatistics : ConnectableStatistics
    {
        [Monitorable("QueriesSent", "Total queries sent", MonitorLevelTypes.Management, "Framework.Statistics")]
        public Int32 QuerySentCount { get; internal set; }

        [Monitorable("ItemsReceived", "Total items received", MonitorLevelTypes.Management, "Framework.Statistics")]
        public Int32 ItemReceivedCount { get; internal set; }

        /// <summary>
        /// The largest item count of any completed query; only HandleEnd updates it.
        /// </summary>
        [Monitorable("MaxQueryItems", "Maximum queries's items", MonitorLevelTypes.Management, "Framework.Statistics")]
        public Int32 MaximumQueryItemCount { get; internal set; }

        [Monitorable("LastQueryItems", "Last queries's items", MonitorLevelTypes.Management, "Framework.Statistics")]
        public Int32 LastQueryItemCount { get; internal set; }

        [Monitorable("LastQueryTime", "Time of the last query sent", MonitorLevelTypes.Management, "Framework.Statistics")]
        public DateTime LastQuerySendTime { get; internal set; }

        [Monitorable("LastItemTime", "Time of the last item received", MonitorLevelTypes.Management, "Framework.Statistics")]
        public DateTime LastItemReceiveTime { get; internal set; }

        [Monitorable("MaxExecTime", "Maximum query's execution time", MonitorLevelTypes.Management, "Framework.Statistics")]
        public TimeSpan MaximumExecutionTime { get; internal set; }

        [Monitorable("LastExecTime", "Last query's execution time", MonitorLevelTypes.Management, "Framework.Statistics")]
        public TimeSpan LastExecutionTime { get; internal set; }

        internal void HandleStatusChanged(Object sender, StatusChangeEventArgs<QueryStatus> e)
        {
            lock (syncObj)
            {
                // The new and old query statuses are converted with ToInt and stored as a
                // ConnectableStatus change with the original time, so they join the same history
                // the base properties scan.
                Changes.Add(new Status<ConnectableStatus>.Change(Status<QueryStatus>.ToInt(e.Change.NewStatus), Status<QueryStatus>.ToInt(e.Change.OldStatus), e.Change.Time));
            }
        }

        internal virtual void HandleStart(Object sender, Object e)
        {
            lock (syncObj)
            {
                QuerySentCount++;
                LastQueryItemCount = 0;
                // This UTC send time is the point HandleEnd subtracts from to get the execution
                // time.
                LastQuerySendTime = DateTime.UtcNow;
            }
        }

        internal virtual void HandleItem<T>(Object sender, PartitionedEventArgs<T> e)
            where T : class, ISerializable
        {
            lock (syncObj)
            {
                // Each item event's Length is added to the inherited byte total.
                BytesReceived += e.Length;
                // Counts items since the last query was sent; it is reset when a query starts.
                LastQueryItemCount++;
                ItemReceivedCount++;
                LastItemReceiveTime = DateTime.UtcNow;
            }
        }

        internal virtual void HandleEnd<T>(Object sender, PartitionedEventArgs<T> e)
            where T : class, ISerializable
        {
            lock (syncObj)
            {
                BytesReceived += e.Length;

                // The maximum compares the item count of the query that just ended.
                if (LastQueryItemCount > MaximumQueryItemCount)
                    MaximumQueryItemCount = LastQueryItemCount;

                // Measured from the last HandleStart. Example: sent at 10:00:00.000 UTC and ended
                // at 10:00:00.250 UTC gives 250 ms.
                LastExecutionTime = DateTime.UtcNow - LastQuerySendTime;

                // The maximum starts at TimeSpan.Zero, so the first query with a positive duration
                // sets it.
                if (LastExecutionTime > MaximumExecutionTime)
                    MaximumExecutionTime = LastExecutionTime;
            }
        }
    }
}
