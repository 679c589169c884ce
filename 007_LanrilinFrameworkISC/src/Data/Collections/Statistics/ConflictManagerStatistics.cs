/*
 * Bundles the statistics of a conflict manager's two messaging sides, the dispatcher's publisher
 * statistics and the resolver's subscriber statistics, into one object exposed to monitoring at
 * Debug level under Framework.Statistics. It holds no counters of its own, and both properties can
 * be assigned only from within the assembly.
 */
using Lanrilin.Framework.Monitoring;
using Lanrilin.Framework.Monitoring.Exposers;

using Lanrilin.Framework.ISC;
using Lanrilin.Framework.ISC.Storage;
using Lanrilin.Framework.ISC.Messaging;
using Lanrilin.Framework.ISC.Messaging.Runtime;
using Lanrilin.Framework.ISC.Messaging.Runtime.Services;
using Lanrilin.Framework.ISC.Messaging.Runtime.Services.Statistics;
using Lanrilin.Framework.ISC.Messaging.Runtime.Connectables;
using Lanrilin.Framework.ISC.Messaging.Runtime.Connectables.Statistics;

namespace Lanrilin.Framework.ISC.Data.Collections.Statistics {
    /// <summary>
    /// The statistics of a conflict manager
    /// </summary>
    [Monitorable("ConflictManagerStatistics", "The ConflictManagerStatistics class", MonitorLevelTypes.Debug, "Framework.Statistics")]
    public class ConflictManagerStatistics {
        //{{ Properties

            [Monitorable("DispatcherStats", "The dispatcher's statistics", MonitorLevelTypes.Debug, "Framework.Statistics")]
            public PublisherStatistics DispatcherStatistics { get; internal set; }
            /// <summary>
            /// Reports the resolver side, as a subscriber, alongside the dispatcher's publisher
            /// figures above.
            /// </summary>
            [Monitorable("ResolverStats", "The resolver's statistics", MonitorLevelTypes.Debug, "Framework.Statistics")]
            public SubscriberStatistics ResolverStatistics { get; internal set; }

        //}}
        
    }

}
