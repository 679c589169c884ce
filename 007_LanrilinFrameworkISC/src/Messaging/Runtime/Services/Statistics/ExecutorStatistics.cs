/*
 * Counts requests received and responses sent by an executor, and derives execution times from
 * them. Each handler updates its counters and timestamps under the inherited syncObj. Byte totals
 * go into the inherited BytesReceived and BytesSent.
 */
using System;
using System.Collections.Generic;

using Lanrilin.Framework.ISC.Messaging.Locator;
using Lanrilin.Framework.Monitoring;
using Lanrilin.Framework.Monitoring.Exposers;

namespace Lanrilin.Framework.ISC.Messaging.Runtime.Services.Statistics
{
    public class ExecutorStatistics : ServiceStatistics
    {
        [Monitorable("Requests", "Total requests received", MonitorLevelTypes.ExtendedDebugData, "Framework.Statistics")]
        public int RequestReceivedCount { get; internal set; }
        [Monitorable("Responses", "Total responses sent", MonitorLevelTypes.ExtendedDebugData, "Framework.Statistics")]
        public int ResponseSentCount { get; internal set; }
        [Monitorable("LastRequestime", "Time of the last request received", MonitorLevelTypes.ExtendedDebugData, "Framework.Statistics")]
        public DateTime LastRequestReceiveTime { get; internal set; }
        [Monitorable("LastResponseTime", "Time of the last response send", MonitorLevelTypes.ExtendedDebugData, "Framework.Statistics")]
        public DateTime LastResponseSendTime { get; internal set; }

        [Monitorable("MaxExecTime", "Maximum request's execution time", MonitorLevelTypes.ExtendedDebugData, "Framework.Statistics")]
        public TimeSpan MaximumExecutionTime { get; internal set; }
        [Monitorable("LastExecTime", "Last request's execution time", MonitorLevelTypes.ExtendedDebugData, "Framework.Statistics")]
        public TimeSpan LastExecutionTime { get; internal set; }

        /// <summary>
        /// Created empty in the constructor and never reassigned outside this class, so it is not
        /// null after construction.
        /// </summary>
        [Monitorable("Requesters", "Requesters currently connected to the Executor", MonitorLevelTypes.ExtendedDebugData, "Framework.Statistics")]
        public List<EndpointAddress> Requesters { get; private set; }

        internal ExecutorStatistics()
        {
            Requesters = new List<EndpointAddress>();
        }
        
        internal void HandleAcceptingConnection(object sender, CancelMessagingEventArgs<EndpointAddress> e)
        {                
        }

        internal virtual void HandleRequesterDisconnected(object sender, PartitionedEventArgs<EndpointAddress> e)
        {
        }


        /// <summary>
        /// Records one incoming request: adds its payload length, increments the count and stamps
        /// the UTC arrival time that HandleResponseSending later measures from.
        /// </summary>
        internal virtual void HandleRequestReceived<TRequest, TResponse>(object sender, PartitionedEventArgs<Executor<TRequest,TResponse>.Request> e)
            where TRequest : class, ISerializable
            where TResponse : class, ISerializable
        {
            lock (syncObj)
            {
                BytesReceived += e.Length;
                RequestReceivedCount++;
                LastRequestReceiveTime = DateTime.UtcNow;
            }

           
        }

        internal virtual void HandleResponseSending<T>(object sender, PartitionedEventArgs<T> e)
            where T : class, ISerializable
        {
            lock (syncObj)
            {
                BytesSent += e.Length;
                ResponseSentCount++;
                LastResponseSendTime = DateTime.UtcNow;
                // Execution time is the gap to the most recent request arrival, not to the request
                // this response answers. A request at t=0 ms answered at t=250 ms gives 250 ms,
                // but if a second request arrived at t=200 ms first, 50 ms is recorded. Before any
                // request, LastRequestReceiveTime is still DateTime.MinValue.
                LastExecutionTime = LastResponseSendTime - LastRequestReceiveTime;
                // MaximumExecutionTime starts at TimeSpan.Zero, so any positive first span becomes
                // the maximum.
                if (LastExecutionTime > MaximumExecutionTime)
                    MaximumExecutionTime = LastExecutionTime;
            }
            

        }
    }
}
