/*
 * Base for the service statistics classes: keeps byte counters and a log of status changes, and
 * derives activation facts from that log each time a property is read. HandleStatusChanged appends
 * changes in the order they arrive, and every derived property scans the list under syncObj, so
 * "first" and "last" mean earliest and latest appended. Derived classes lock the same syncObj for
 * their own counters.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Lanrilin.Framework.Monitoring;
using Lanrilin.Framework.Monitoring.Exposers;

namespace Lanrilin.Framework.ISC.Messaging.Runtime.Services.Statistics
{
    [Monitorable("ServiceStatistics", "The ServiceStatistics class", MonitorLevelTypes.ExtendedDebugData, "Framework.Statistics")]
    public class ServiceStatistics
    {
        public List<Status<ServiceStatus>.Change> Changes { get; private set; }
        /// <summary>
        /// Protected so that derived statistics lock the same object; the status list and their
        /// counters share one lock.
        /// </summary>
        protected object syncObj = new object();

        public ServiceStatistics()
        {
            Changes = new List<Status<ServiceStatus>.Change>();
        }

        [Monitorable("BytesReceived", "Total bytes received", MonitorLevelTypes.ExtendedDebugData, "Framework.Statistics")]
        public int BytesReceived { get; internal set; }
        [Monitorable("BytesSent", "Total bytes sent", MonitorLevelTypes.ExtendedDebugData, "Framework.Statistics")]
        public int BytesSent { get; internal set; }
        
        [Monitorable("EverActivated", "Indicates if the service ever activated", MonitorLevelTypes.ExtendedDebugData, "Framework.Statistics")]
        public bool HasEverActivated
        {
            get
            {
                lock (syncObj)
                    return Changes.Exists(e => e.NewStatus == ServiceStatus.Active);
            }
        }

        [Monitorable("FirstActivationTime", "Time of the first activation", MonitorLevelTypes.ExtendedDebugData, "Framework.Statistics")]
        public DateTime? FirstActivationTime 
        { 
            get
            {
                // Exists guards First, which would throw on no match, so the result is null until
                // an Active change is logged. Example: Active at t1, Inactive at t2 and Active at
                // t3 give first activation t1, last activation t3 and ActivationCount 2.
                lock (syncObj)
                    return Changes.Exists(e => e.NewStatus == ServiceStatus.Active) ? Changes.First(e => e.NewStatus == ServiceStatus.Active).Time : (DateTime?)null;
            }
        }
        [Monitorable("LastActivationTime", "Time of the last activation", MonitorLevelTypes.ExtendedDebugData, "Framework.Statistics")]
        public DateTime? LastActivationTime
        {
            get
            {
                lock (syncObj)
                    return Changes.Exists(e => e.NewStatus == ServiceStatus.Active) ? Changes.Last(e => e.NewStatus == ServiceStatus.Active).Time : (DateTime?)null;
            }
        }

        [Monitorable("FirstDeactivationTime", "Time of the first deactivation", MonitorLevelTypes.ExtendedDebugData, "Framework.Statistics")]
        public DateTime? FirstDeactivation
        {
            get
            {
                // Same pattern for Inactive; the Exists check means FirstOrDefault always finds a
                // match here.
                lock (syncObj)
                    return Changes.Exists(e => e.NewStatus == ServiceStatus.Inactive) ? Changes.FirstOrDefault(e => e.NewStatus == ServiceStatus.Inactive).Time : (DateTime?)null;
            }
        }
        [Monitorable("LastDeactivationTime", "Time of the last deactivation", MonitorLevelTypes.ExtendedDebugData, "Framework.Statistics")]
        public DateTime? LastDeactivation
        {
            get
            {
                lock (syncObj)
                    return Changes.Exists(e => e.NewStatus == ServiceStatus.Inactive) ? Changes.LastOrDefault(e => e.NewStatus == ServiceStatus.Inactive).Time : (DateTime?)null;
            }
        }

        [Monitorable("Activations", "Total times the service has been activated", MonitorLevelTypes.ExtendedDebugData, "Framework.Statistics")]
        public int ActivationCount
        {
            // Counts every logged change whose new status is Active, so two Active changes in a
            // row count twice.
            get
            {
                lock (syncObj)
                    return Changes.Count(e => e.NewStatus == ServiceStatus.Active);
            }
        }

        /// <summary>
        /// Called for each status change. It appends under syncObj, so a getter holding the lock
        /// never scans the list mid-add.
        /// </summary>
        internal void HandleStatusChanged(object sender, StatusChangeEventArgs<ServiceStatus> e)
        {
            lock (syncObj)
                Changes.Add(e.Change);
        }
    }
}
