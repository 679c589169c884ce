/*
 * Tallies what a publisher sends. Each HandleSending call adds the message length to the inherited
 * BytesSent, counts one message and stamps the UTC send time, all under the inherited syncObj.
 */
using System;

using Lanrilin.Framework.ISC.Messaging.Locator;
using Lanrilin.Framework.Monitoring;
using Lanrilin.Framework.Monitoring.Exposers;

namespace Lanrilin.Framework.ISC.Messaging.Runtime.Services.Statistics
{
    public class PublisherStatistics : ServiceStatistics
    {
        [Monitorable("Sent", "Total messages sent", MonitorLevelTypes.ExtendedDebugData, "Framework.Statistics")]
        public int MessageSentCount { get; internal set; }
        [Monitorable("LastSentAt", "Time of the last message sent", MonitorLevelTypes.ExtendedDebugData, "Framework.Statistics")]
        public DateTime LastMessageSendTime { get; internal set; }

        /// <summary>
        /// e.Cancel is not read, so every call is counted as a sent message.
        /// </summary>
        internal virtual void HandleSending<T>(object sender, CancelPartitionedEventArgs<T> e)
            where T : class, ISerializable
        {
            lock (syncObj)
            {
                BytesSent += e.Length;
                MessageSentCount++;
                LastMessageSendTime = DateTime.UtcNow;
            }
        }
    }
}
