using System.Linq;

using Lanrilin.Framework.Monitoring;
using Lanrilin.Framework.Monitoring.Exposers;

using Lanrilin.Framework.ISC;
using Lanrilin.Framework.ISC.Storage;
using Lanrilin.Framework.ISC.Messaging;
using Lanrilin.Framework.ISC.Messaging.Runtime;
using Lanrilin.Framework.ISC.Messaging.Runtime.Services;
using Lanrilin.Framework.ISC.Messaging.Runtime.Connectables;
using Lanrilin.Framework.ISC.Data.Collections.Command;

namespace Lanrilin.Framework.ISC.Data.Collections.Statistics {
    /// <summary>
    /// Describes a set containing items of type T that are subject to align. Items have to implement <see cref="IAlignable"/>
    /// The set can donwload items from another remotable set and can publish its items to subscribers.
    /// </summary>
    public class RemotableSetStatistics<T> : MessageSetStatistics<T> 
            where T : class, IMessage, IStorable, new() {

        /// <summary>
        /// Incremented only by HandleAcceptingRemoteConnection, so it grows with each accepted
        /// connection and is never decremented.
        /// </summary>
        [Monitorable("ReceiverConnections", "Total remote connection count", MonitorLevelTypes.Debug, "Framework.Statistics")]
            public int AcceptedRemoteConnectionCount { get; internal set; }

        /// <summary>
        /// Counts every accepting event, including repeated connections from the same endpoint.
        /// </summary>
        internal virtual void HandleAcceptingRemoteConnection(object sender, CancelPartitionedEventArgs<EndpointAddress> e) {
            AcceptedRemoteConnectionCount++;
        }

        /// <summary>
        /// Change counting is wired in the base class; this constructor adds no subscriptions.
        /// </summary>
        internal RemotableSetStatistics(RemotableSet<T> parent) : base(parent) {}
    }
}
