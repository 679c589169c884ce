/*
 * Keeps a history of a connectable's connection status changes and derives connection metrics from
 * it, exposed to monitoring through Monitorable attributes. HandleStatusChanged appends status
 * events to Changes, and each derived property scans the whole list on every read. The derived
 * statistics classes write the byte totals. All list access here takes the syncObj lock, which the
 * derived classes also use for their own counters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lanrilin.Framework.Monitoring;
using Lanrilin.Framework.Monitoring.Exposers;

namespace Lanrilin.Framework.ISC.Messaging.Runtime.Connectables.Statistics
{
    [Monitorable("ConnectableStatistics", "The ConnectableStatistics class", MonitorLevelTypes.Management, "Framework.Statistics")]
    public class ConnectableStatistics
    {
        /// <summary>
        /// Shared with derived classes, so their counters and the change list are updated under the
        /// same lock.
        /// </summary>
        protected Object syncObj = new Object();

        /// <summary>
        /// Entries are kept in arrival order and never removed here, so first and last follow the
        /// order in which events were handled.
        /// </summary>
        public List<Status<ConnectableStatus>.Change> Changes { get; private set; }

        public ConnectableStatistics()
        {
            Changes = new List<Status<ConnectableStatus>.Change>();
        }

        [Monitorable("BytesReceived", "Total bytes received", MonitorLevelTypes.Management, "Framework.Statistics")]
        public Int32 BytesReceived { get; internal set; }

        [Monitorable("BytesSent", "Total bytes sent", MonitorLevelTypes.Management, "Framework.Statistics")]
        public Int32 BytesSent { get; internal set; }

        [Monitorable("HasEverConnected", "Indicates if the connectable ever connected", MonitorLevelTypes.Management, "Framework.Statistics")]
        public Boolean HasEverConnected
        {
            get
            {
                lock (syncObj)
                {
                    return Changes.Exists(e => e.NewStatus == ConnectableStatus.Connected);
                }
            }
        }

        [Monitorable("FirstConnectionTime", "Time of the first connection", MonitorLevelTypes.Management, "Framework.Statistics")]
        public DateTime? FirstConnectionTime
        {
            get
            {
                lock (syncObj)
                {
                    // Checking first returns null for an empty or never-connected history instead
                    // of reading a default entry. Example: Connected at t1, Disconnected at t2 and
                    // Connected at t3 give a first time of t1, a last time of t3 and a count of 2.
                    if (!Changes.Exists(e => e.NewStatus == ConnectableStatus.Connected))
                        return null;

                    return Changes.FirstOrDefault(e => e.NewStatus == ConnectableStatus.Connected).Time;
                }
            }
        }

        [Monitorable("Last Connection Time", "Time of the last connection", MonitorLevelTypes.Management, "Framework.Statistics")]
        public DateTime? LastConnectionTime
        {
            get
            {
                lock (syncObj)
                {
                    if (!Changes.Exists(e => e.NewStatus == ConnectableStatus.Connected))
                        return null;

                    return Changes.LastOrDefault(e => e.NewStatus == ConnectableStatus.Connected).Time;
                }
            }
        }

        [Monitorable("FirstDisconnectionTime", "Time of the first disconnection", MonitorLevelTypes.Management, "Framework.Statistics")]
        public DateTime? FirstDisconnection
        {
            get
            {
                lock (syncObj)
                {
                    // Same lookup as the connection times, keyed on Disconnected.
                    if (!Changes.Exists(e => e.NewStatus == ConnectableStatus.Disconnected))
                        return null;

                    return Changes.FirstOrDefault(e => e.NewStatus == ConnectableStatus.Disconnected).Time;
                }
            }
        }

        [Monitorable("LastDisconnectionTime", "Time of the last disconnection", MonitorLevelTypes.Management, "Framework.Statistics")]
        public DateTime? LastDisconnection
        {
            get
            {
                lock (syncObj)
                {
                    if (!Changes.Exists(e => e.NewStatus == ConnectableStatus.Disconnected))
                        return null;

                    return Changes.LastOrDefault(e => e.NewStatus == ConnectableStatus.Disconnected).Time;
                }
            }
        }

        [Monitorable("ConnectionCounter", "Total times the service has been activated", MonitorLevelTypes.Management, "Framework.Statistics")]
        public Int32 ConnectionCount
        {
            get
            {
                lock (syncObj)
                {
                    // Counts every change into Connected, so each reconnection adds one.
                    return Changes.Count(e => e.NewStatus == ConnectableStatus.Connected);
                }
            }
        }

        /// <summary>
        /// Its signature matches the status-change event, so it can be subscribed directly; the
        /// event's Change is stored as it arrives.
        /// </summary>
        internal void HandleStatusChanged(Object sender, StatusChangeEventArgs<ConnectableStatus> e)
        {
            lock (syncObj)
            {
                Changes.Add(e.Change);
            }
        }
    }
}
