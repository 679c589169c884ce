/*
 * Adds request and response counters and round-trip timing to the connection statistics. They are
 * fed by a requester's sending, response and status events under the inherited lock.
 */
using System;
using Lanrilin.Framework.Monitoring.Exposers;
using Lanrilin.Framework.Monitoring;

namespace Lanrilin.Framework.ISC.Messaging.Runtime.Connectables.Statistics
{
    public class RequesterStatistics : ConnectableStatistics
    {
        [Monitorable("Requests", "Total requests sent", MonitorLevelTypes.Management, "Framework.Statistics")]
        public Int32 RequestSentCount { get; internal set; }

        [Monitorable("Responses", "Total responses received", MonitorLevelTypes.Management, "Framework.Statistics")]
        public Int32 ResponseReceivedCount { get; internal set; }

        [Monitorable("LastRequestTime", "Time of the last request sent", MonitorLevelTypes.Management, "Framework.Statistics")]
        public DateTime LastRequestSendTime { get; internal set; }

        [Monitorable("LastResponseTime", "Time of the last response received", MonitorLevelTypes.Management, "Framework.Statistics")]
        public DateTime LastResponseReceiveTime { get; internal set; }

        [Monitorable("MaximumExecutionTime", "Maximum request's execution time", MonitorLevelTypes.Management, "Framework.Statistics")]
        public TimeSpan MaximumExecutionTime { get; internal set; }

        [Monitorable("LastExecutionTime", "Last request's execution time", MonitorLevelTypes.Management, "Framework.Statistics")]
        public TimeSpan LastExecutionTime { get; internal set; }

        internal void HandleStatusChanged(Object sender, StatusChangeEventArgs<RequesterStatus> e)
        {
            lock (syncObj)
            {
                // Requester statuses are converted with ToInt and stored in the shared
                // ConnectableStatus history with their original time.
                Changes.Add(new Status<ConnectableStatus>.Change(Status<RequesterStatus>.ToInt(e.Change.NewStatus), Status<RequesterStatus>.ToInt(e.Change.OldStatus), e.Change.Time));
            }
        }

        internal virtual void HandleSending<T>(Object sender, CancelPartitionedEventArgs<T> e)
            where T : class, ISerializable
        {
            lock (syncObj)
            {
                // The length of the outgoing request is added to the inherited BytesSent total.
                BytesSent += e.Length;
                RequestSentCount++;
                // This stamp is the start point for the next response's execution time.
                LastRequestSendTime = DateTime.UtcNow;
            }
        }

        internal virtual void HandleResponse<T>(Object sender, PartitionedEventArgs<T> e)
            where T : class, ISerializable
        {
            lock (syncObj)
            {
                BytesReceived += e.Length;
                // Counted once per response event, separately from RequestSentCount.
                ResponseReceivedCount++;
                LastResponseReceiveTime = DateTime.UtcNow;
                // Measured from the most recent send. Example: sent at 12:00:01.000 and answered
                // at 12:00:01.040 gives 40 ms.
                LastExecutionTime = LastResponseReceiveTime - LastRequestSendTime;

                // MaximumExecutionTime keeps the longest round trip seen, starting from zero.
                if (LastExecutionTime > MaximumExecutionTime)
                    MaximumExecutionTime = LastExecutionTime;
            }
        }
    }
}
