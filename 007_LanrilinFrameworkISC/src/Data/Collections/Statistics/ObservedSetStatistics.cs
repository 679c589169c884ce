/*
 * Extends the remotable set statistics with figures about aligned peers connecting to an observed
 * set's publisher: how many connections were accepted and which distinct addresses they came from.
 * The constructor creates the address list, hooks the publisher's AcceptingConnection event and
 * exposes the publisher's own statistics. The count and the list are updated together under one
 * lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Lanrilin.Framework.Monitoring;
using Lanrilin.Framework.Monitoring.Exposers;

using Lanrilin.Framework.ISC;
using Lanrilin.Framework.ISC.Storage;
using Lanrilin.Framework.ISC.Messaging;
using Lanrilin.Framework.ISC.Messaging.Runtime;
using Lanrilin.Framework.ISC.Messaging.Runtime.Services;
using Lanrilin.Framework.ISC.Messaging.Runtime.Services.Statistics;
using Lanrilin.Framework.ISC.Data.Collections.Command;

namespace Lanrilin.Framework.ISC.Data.Collections.Statistics {
    /// <summary>
    /// Describes a set containing items of type T that are subject to align. Items have to implement <see cref="IAlignable"/>
    /// The set can donwload items from another remotable set and can publish its items to subscribers.
    /// </summary>
    public class ObservedSetStatistics<T> : RemotableSetStatistics<T> 
            where T : class, IMessage, IStorable, new() {
        //{{ Members

            [Monitorable("AlignedConnections", "Total accepted aligned connection count", MonitorLevelTypes.Debug, "Framework.Statistics")]
            public int AcceptedAlignedConnectionCount { get; internal set; }
            /// <summary>
            /// Holds each address once. Entries are added here and never removed.
            /// </summary>
            [Monitorable("Addresses", "Connected aligned addresses", MonitorLevelTypes.Debug, "Framework.Statistics")]
            public List<EndpointAddress> ConnectedAlignedAddresses { get; internal set; }
            /// <summary>
            /// Derived from the list, so it counts distinct addresses rather than accepted
            /// connections.
            /// </summary>
            [Monitorable("Connected", "Total connected aligned count", MonitorLevelTypes.Debug, "Framework.Statistics")]
            public int ConnectedAlignedCount { get { return ConnectedAlignedAddresses.Count; } }
            [Monitorable("PublisherStats", "Publisher statistics", MonitorLevelTypes.Debug, "Framework.Statistics")]
            public PublisherStatistics PublisherStatistics { get; internal set; }

            /// <summary>
            /// Guards the increment and the check-then-add together, so concurrent accepts cannot
            /// add the same address twice.
            /// </summary>
            private object syncObj = new object();

        //}}

        //{{ Event Handlers

            internal virtual void HandleAcceptingAlignedConnection(object sender, CancelPartitionedEventArgs<EndpointAddress> e) {
                lock (syncObj) {
                    AcceptedAlignedConnectionCount++;
                    // An address accepted twice raises AcceptedAlignedConnectionCount to 2 but
                    // appears in the list only once.
                    if (!ConnectedAlignedAddresses.Contains(e.Data)) ConnectedAlignedAddresses.Add(e.Data);
                }
            }

        //}}
        
        //{{ Ctors

            internal ObservedSetStatistics(
                ObservedSet<T> parent, 
                StatefulPublisher<Checkpoint, AlignableItem<T>> publisher

            ) : base(parent) {
                // Must exist before the handler is attached, because the handler reads and extends
                // it.
                ConnectedAlignedAddresses = new List<EndpointAddress>();

                // accepting
                publisher.AcceptingConnection += HandleAcceptingAlignedConnection;

                // publisher statistics
                PublisherStatistics = publisher.Statistics;

            }

        //}}

    }
}
