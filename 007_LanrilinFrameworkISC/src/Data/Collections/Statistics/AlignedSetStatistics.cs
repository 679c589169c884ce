/*
 * Tracks monitoring figures for an aligned set's synchronization: items received, items that
 * arrived while synchronizing, the timing of the last synchronization, and whether it failed or
 * was discarded. The constructor attaches handlers to the parent's synchronization events and to
 * the subscriber's discard and message events, and re-registers the inherited collection-change
 * handler. Each synchronization start resets the per-run figures, and an end or a failure stamps
 * the period's ending. Subscriber statistics are read once from the subscriber's Statistics
 * property at construction.
 */
using System;
using System.Linq;

using Lanrilin.Framework.Monitoring;
using Lanrilin.Framework.Monitoring.Exposers;

using Lanrilin.Framework.ISC;
using Lanrilin.Framework.ISC.Storage;
using Lanrilin.Framework.ISC.Messaging;
using Lanrilin.Framework.ISC.Messaging.Runtime;
using Lanrilin.Framework.ISC.Messaging.Runtime.Connectables;
using Lanrilin.Framework.ISC.Messaging.Runtime.Connectables.Statistics;
using Lanrilin.Framework.ISC.Messaging.Runtime.Services;
using Lanrilin.Framework.ISC.Data.Collections.Command;

namespace Lanrilin.Framework.ISC.Data.Collections.Statistics {
    /// <summary>
    /// Describes a set containing items of type T that are subject to align. Items have to implement <see cref="IAlignable"/>
    /// The set can donwload items from another remotable set and can publish its items to subscribers.
    /// </summary>
    public class AlignedSetStatistics<T> : RemotableSetStatistics<T> 
            where T : class, IMessage, IStorable, new() {

        /// <summary>
        /// Counts every message from the subscriber, whatever the set's status, and is never reset
        /// here.
        /// </summary>
        [Monitorable("ItemsReceived", "Number of items received", MonitorLevelTypes.Debug, "Framework.Statistics")]
            public int ReceivedItemCount { get; internal set; }
        /// <summary>
        /// Reset to zero on each synchronization start, and incremented only for messages that
        /// arrive while the parent is Synchronizing.
        /// </summary>
        [Monitorable("LastSynchCount", "Number of items received during last synchronization", MonitorLevelTypes.Debug, "Framework.Statistics")]
            public int LastSynchronizationItemCount { get; internal set; }
        /// <summary>
        /// Created once in the constructor and updated in place. Beginning is stamped at start and
        /// Ending at end or failure, so until one of those arrives Ending still holds the previous
        /// run's time.
        /// </summary>
        [Monitorable("LastSynchTime", "Start end end time of last synchronization", MonitorLevelTypes.Debug, "Framework.Statistics")]
            public Period LastSynchronizationPeriod { get; internal set; }
        /// <summary>
        /// Cleared at synchronization start and set when the parent reports a failure.
        /// </summary>
        [Monitorable("LastSynchFail", "Whether the last synchronization failed or not", MonitorLevelTypes.Debug, "Framework.Statistics")]
            public bool HasLastSynchronizationFalied { get; internal set; }
        /// <summary>
        /// Cleared at start and set by the subscriber's discard event, not by the parent.
        /// </summary>
        [Monitorable("LastSynchDiscard", "Whether the last synchronization caused a discard or not", MonitorLevelTypes.Debug, "Framework.Statistics")]
            public bool HasLastSynchronizationDiscarted { get; internal set; }
        [Monitorable("SubscriberStats", "Subscriber statistics", MonitorLevelTypes.Debug, "Framework.Statistics")]
            public SubscriberStatistics SubscriberStatistics { get; internal set; }

            internal virtual void HandleAlignmentItem(object sender, object e) {
                LastSynchronizationItemCount++;
            }

            internal virtual void HandleReceivedItem(object sender, object e) {
                ReceivedItemCount++;
            } 

            internal virtual void HandleSynchronizationStart(object sender, CancelPartitionedEventArgs e) {
                HasLastSynchronizationDiscarted = false;
                HasLastSynchronizationFalied = false;
                LastSynchronizationItemCount = 0;
                // Writes into the existing Period instance, so this relies on the constructor
                // having created it before the parent's events were attached.
                LastSynchronizationPeriod.Beginning = DateTime.UtcNow;
            }

            internal virtual void HandleSynchronizationDiscard(object sender, PartitionedEventArgs e) {
                HasLastSynchronizationDiscarted = true;
            }

            internal virtual void HandleSynchronizationFailed(object sender, PartitionedEventArgs<Exception> e) {
                HasLastSynchronizationFalied = true;
                LastSynchronizationPeriod.Ending = DateTime.UtcNow;
            }

            /// <summary>
            /// Failure also stamps Ending, so whichever of failure or end is handled last sets the
            /// final value.
            /// </summary>
            internal virtual void HandleSynchronizationEnd(object sender, PartitionedEventArgs e) {
                LastSynchronizationPeriod.Ending = DateTime.UtcNow;
            }
        //}}
        
        //{{ Ctors

            internal AlignedSetStatistics(
                AlignedSet<T> parent, 
                StatefulSubscriber<Checkpoint, AlignableItem<T>> subscriber
            ) : base(parent) {
                // statistics
                LastSynchronizationPeriod = new Period();
                        
                // local collection changed                    
                parent.CollectionChanged -= HandleCollectionChanged;
                // The base constructor already attached this handler. Removing it first leaves a
                // single subscription, so each change is counted once instead of twice.
                parent.CollectionChanged += HandleCollectionChanged;

                // connecting
                parent.SynchronizationStart += HandleSynchronizationStart;
                parent.SynchronizationFailed += HandleSynchronizationFailed;
                parent.SynchronizationEnd += HandleSynchronizationEnd;

                // subscriber statistics
                SubscriberStatistics = subscriber.Statistics;

                // subscriber events
                subscriber.SynchronizationDiscard += HandleSynchronizationDiscard;
                // Every message counts as received, but only those arriving while the parent's
                // status is Synchronizing also count toward the current synchronization. For
                // example, three messages during synchronization and two after it give
                // LastSynchronizationItemCount 3 and ReceivedItemCount 5.
                subscriber.Message += (s, e) => { 
                    if ( parent.Status.Current == AlignedStatus.Synchronizing) HandleAlignmentItem(s, e);
                    HandleReceivedItem(s, e);
                };

            }

        //}}

    }
}
