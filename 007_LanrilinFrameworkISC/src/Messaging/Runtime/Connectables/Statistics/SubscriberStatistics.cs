/*
 * Adds message counts and the last arrival time to the connection statistics for a subscriber,
 * updated under the inherited lock.
 */
using System;
using Lanrilin.Framework.Monitoring.Exposers;
using Lanrilin.Framework.Monitoring;

namespace Lanrilin.Framework.ISC.Messaging.Runtime.Connectables.Statistics
{
    public class SubscriberStatistics : ConnectableStatistics
    {
        [Monitorable("Received", "Total messages arrived", MonitorLevelTypes.Management, "Framework.Statistics")]
        public Int32 MessageArrivedCount { get; internal set; }

        [Monitorable("LastReceivedAt", "Time of the last message received", MonitorLevelTypes.Management, "Framework.Statistics")]
        public DateTime LastMessageReceiveTime { get; internal set; }

        internal void HandleStatusChanged(Object sender, StatusChangeEventArgs<StatefulSubscriberEventStatus> e)
        {
            lock (syncObj)
            {
                // Subscriber statuses are converted with ToInt and recorded in the shared
                // ConnectableStatus history with their original time.
                Changes.Add(new Status<ConnectableStatus>.Change(Status<StatefulSubscriberEventStatus>.ToInt(e.Change.NewStatus), Status<StatefulSubscriberEventStatus>.ToInt(e.Change.OldStatus), e.Change.Time));
            }
        }

        internal virtual void HandleMessage<T>(Object sender, PartitionedEventArgs<T> e)
            where T : class, ISerializable
        {
            lock (syncObj)
            {
                // Each message adds its Length to the inherited byte total and one to the count,
                // and stamps the arrival time in UTC.
                BytesReceived += e.Length;
                MessageArrivedCount++;
                LastMessageReceiveTime = DateTime.UtcNow;
            }
        }
    }
}
