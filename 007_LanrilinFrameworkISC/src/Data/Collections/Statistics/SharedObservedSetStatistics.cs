/*
 * Adds the figures of a set that peers can modify on top of the observed set statistics:
 * per-relevance counts and timings of the last alignment, conflicts resolved, and the apply,
 * confirm and perform messages seen by the conflict manager. Per-relevance data lives in
 * dictionaries keyed by the event partition string, and the totals and the overall alignment
 * period are computed from them on each read. An alignment start for a relevance creates or resets
 * its entries, and the item, failure and end handlers expect that start to have happened first.
 * Handlers that touch the dictionaries share one lock.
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
using Lanrilin.Framework.ISC.Messaging.Runtime.Connectables;
using Lanrilin.Framework.ISC.Data.Shared;
using Lanrilin.Framework.ISC.Data.Collections.Command;

namespace Lanrilin.Framework.ISC.Data.Collections.Statistics {
    /// <summary>
    /// Describes a set containing items of type T that are subject to align. Items have to implement <see cref="IAlignable"/>
    /// The set can donwload items from another remotable set and can publish its items to subscribers.
    /// This set can also be modified remotely with conflicts managed
    /// </summary>
    public class SharedObservedSetStatistics<T> : ObservedSetStatistics<T> 
            where T : class, IMessage, IStorable, new() {

        //{{ Members

            [Monitorable("Resolved", "Number of conflict resolved", MonitorLevelTypes.Debug, "Framework.Statistics")]
            public int ConflictResolvedCount { get; internal set; }
            /// <summary>
            /// Sum over all relevances, e.g. entries of 3 and 4 give 7. It is zero when no
            /// alignment has started.
            /// </summary>
            [Monitorable("LastAlignItems", "Total number of items received during last alignment", MonitorLevelTypes.Debug, "Framework.Statistics")]
            public int LastAlignmentReceivedItemCount { get { return LastAlignmentReceivedItemCountPerRelevance.Sum(e => e.Value); } }
            [Monitorable("LastAlignItemsRelevance", "Number of items received during last alignment per relevance", MonitorLevelTypes.Debug, "Framework.Statistics")]
            public Dictionary<string, int> LastAlignmentReceivedItemCountPerRelevance { get; internal set; }
            /// <summary>
            /// Counted separately from received items, and reset per relevance at alignment start
            /// just as received counts are.
            /// </summary>
            [Monitorable("LastAlignItemsApplied", "Total number of items applied during last alignment", MonitorLevelTypes.Debug, "Framework.Statistics")]
            public int LastAlignmentAppliedItemCount { get { return LastAlignmentAppliedItemCountPerRelevance.Sum(e => e.Value); } }
            [Monitorable("LastAlignItemsAppliedRel", "Number of items applied during last alignment per relevance", MonitorLevelTypes.Debug, "Framework.Statistics")]
            public Dictionary<string, int> LastAlignmentAppliedItemCountPerRelevance { get; internal set; }
            /// <summary>
            /// Sent counts are set wholesale by SetAlignmentSentItems rather than incremented, and
            /// the alignment start handler does not reset them.
            /// </summary>
            [Monitorable("LastAlignSent", "Total number of items received during last alignment", MonitorLevelTypes.Debug, "Framework.Statistics")]
            public int LastAlignmentSentItemCount { get { return LastAlignmentSentItemCountPerRelevance.Sum(e => e.Value); } }
            [Monitorable("LastAlignSentRel", "Number of items received during last alignment per relevance", MonitorLevelTypes.Debug, "Framework.Statistics")]
            public Dictionary<string, int> LastAlignmentSentItemCountPerRelevance { get; internal set; }
            [Monitorable("LastAlignTime", "Start end end time of last alignment", MonitorLevelTypes.Debug, "Framework.Statistics")]
            public Period LastAlignmentPeriod { get {
                // With no relevance aligned yet, this returns an empty Period with both times at
                // their default, so Span is zero. Otherwise it runs from the earliest beginning to
                // the latest ending: relevances spanning 10:00–10:02 and 10:01–10:05 give
                // 10:00–10:05, a span of five minutes.
                if ( LastAlignmentPeriodPerRelevence.Count == 0 ) return new Period();
                else return new Period() {
                    Beginning = LastAlignmentPeriodPerRelevence.Min(e => e.Value.Beginning),
                    Ending = LastAlignmentPeriodPerRelevence.Max(e => e.Value.Ending),
                };
            } }
            /// <summary>
            /// Each relevance keeps one Period instance that is reused across alignments, so its
            /// Ending holds the previous run's time until the current run ends or fails.
            /// </summary>
            [Monitorable("LastAlignmentTimeRel", "Start end end time of last alignment", MonitorLevelTypes.Debug, "Framework.Statistics")]
            public Dictionary<string, Period> LastAlignmentPeriodPerRelevence { get; internal set; }
            /// <summary>
            /// Per relevance: false at alignment start, true on failure.
            /// </summary>
            [Monitorable("LastSynchFail", "Whether the last synchronization failed or not", MonitorLevelTypes.Debug, "Framework.Statistics")]
            public Dictionary<string, bool> HasLastAlignmentFalied { get; internal set; }
            [Monitorable("TotalPeerMessages", "Total messages passed among peers", MonitorLevelTypes.Debug, "Framework.Statistics")]
            public int TotalPeerMessageCount { get; internal set; }
            [Monitorable("Applies", "Total apply messages passed among peers", MonitorLevelTypes.Debug, "Framework.Statistics")]
            public int ApplyCount { get; internal set; }
            [Monitorable("Confirms", "Total confirm messages passed among peers", MonitorLevelTypes.Debug, "Framework.Statistics")]
            public int ConfirmCount { get; internal set; }
            [Monitorable("Performs", "Total perform messages passed among peers", MonitorLevelTypes.Debug, "Framework.Statistics")]
            public int PerformCount { get; internal set; }
            /// <summary>
            /// Shared by the three peer message counters and records the latest apply, confirm or
            /// perform.
            /// </summary>
            [Monitorable("LastPeerMessageTime", "Time of the last message passed among peers", MonitorLevelTypes.Debug, "Framework.Statistics")]
            public DateTime PeerLastMessageTime { get; internal set; }

        //}}
        //{{ private members

            private object syncObj = new object();

        //}}

        //{{ Event handlers

            internal virtual void HandleAlignmentItemReceived(object sender, string relevance) {
                lock (syncObj) {
                    // The indexer read throws if the relevance has no entry, so
                    // HandleAlignmentStart must already have run for it.
                    LastAlignmentReceivedItemCountPerRelevance[relevance]++;
                }
            }

            internal virtual void HandleAlignmentItemApplied(object sender, string relevance) {
                // Same precondition as for received items: the entry exists only after the start
                // handler has run for this relevance.
                lock (syncObj) {
                    LastAlignmentAppliedItemCountPerRelevance[relevance]++;
                }
            }

            /// <summary>
            /// Incremented once per ConflictResolved event raised by the parent set.
            /// </summary>
            internal virtual void HandleConflictResolved(object sender, object e) {
                lock (syncObj) {
                    ConflictResolvedCount++;
                }
            }

            internal virtual void HandleAlignmentStart(object sender, CancelPartitionedEventArgs e) {
                lock (syncObj) {
                    // initializing statistics
                    LastAlignmentReceivedItemCountPerRelevance[e.EventPartition] = 0;
                    // Setting through the indexer creates the entry or overwrites the previous
                    // run's value. This resets only this relevance; other relevances keep their
                    // figures.
                    LastAlignmentAppliedItemCountPerRelevance[e.EventPartition] = 0;
                    HasLastAlignmentFalied[e.EventPartition] = false;
                    // The Period is created once per relevance and then reused, so only Beginning
                    // is reset here.
                    if (!LastAlignmentPeriodPerRelevence.ContainsKey(e.EventPartition)) LastAlignmentPeriodPerRelevence.Add(e.EventPartition, new Period());
                    LastAlignmentPeriodPerRelevence[e.EventPartition].Beginning =  DateTime.UtcNow;
                }
            }

            internal virtual void HandleAlignmentFailed(object sender, PartitionedEventArgs<Exception> e) {
                lock (syncObj) {
                    HasLastAlignmentFalied[e.EventPartition] = true; 
                    // Indexing the period dictionary requires the start handler to have created
                    // the entry. The failure flag above is set through the indexer and needs no
                    // prior entry.
                    LastAlignmentPeriodPerRelevence[e.EventPartition].Ending = DateTime.UtcNow;
                }
            }

            internal virtual void HandleAlignmentEnd(object sender, PartitionedEventArgs e) {
                lock (syncObj) {
                    // Whichever of failure or end is handled last determines Ending.
                    LastAlignmentPeriodPerRelevence[e.EventPartition].Ending = DateTime.UtcNow;
                }
            }

            internal void SetAlignmentSentItems(int counter, string relevance) {
                lock (syncObj) {
                    // Overwrites rather than adds: calling it with 5 and then 8 for the same
                    // relevance leaves 8.
                    LastAlignmentSentItemCountPerRelevance[relevance] = counter;
                }
            }

            /// <summary>
            /// Each peer message handler increments its own counter and stamps the shared
            /// last-message time.
            /// </summary>
            private void HandleApply(object sender, object e) { 
                ApplyCount++; 
        	    PeerLastMessageTime = DateTime.UtcNow;
            }
            private void HandleConfirmed(object sender, object e) { 
                ConfirmCount++; 
        	    PeerLastMessageTime = DateTime.UtcNow;
            }
            private void HandlePerform(object sender, object e) { 
                PerformCount++; 
	            PeerLastMessageTime = DateTime.UtcNow;
            }

        //}}

        //{{ Ctors

            internal SharedObservedSetStatistics(
                SharedObservedSet<T> parent, 
                StatefulPublisher<Checkpoint, AlignableItem<T>> publisher, 
                ConflictManager<SharedCollectionCommand<T>> conflictManager
            ) : base(parent, publisher) {
                // statistics
                LastAlignmentReceivedItemCountPerRelevance = new Dictionary<string, int>();
                // These dictionaries, like the one above, are created before any handler is
                // attached, because every handler indexes them.
                LastAlignmentAppliedItemCountPerRelevance = new Dictionary<string, int>();
                LastAlignmentSentItemCountPerRelevance = new Dictionary<string, int>();
                LastAlignmentPeriodPerRelevence = new Dictionary<string, Period>();
                HasLastAlignmentFalied = new Dictionary<string, bool>();

                // local collection changed                    
                parent.CollectionChanged -= HandleCollectionChanged;
                // The base constructor chain already attached this handler. Detaching it first
                // keeps a single subscription, so each change is counted once.
                parent.CollectionChanged += HandleCollectionChanged;

                // connecting
                parent.AlignmentStart += HandleAlignmentStart;
                // Failure and end both index the period created by the start handler, so they rely
                // on AlignmentStart having been raised first for each relevance.
                parent.AlignmentFailed += HandleAlignmentFailed;
                parent.AlignmentEnd += HandleAlignmentEnd;

                // conflict manager
                parent.ConflictResolved += HandleConflictResolved;

                // peer monitoring
                conflictManager.Apply += HandleApply;
                // Peer traffic is observed on the conflict manager rather than on the set. These
                // subscriptions are what feed ApplyCount, ConfirmCount and PerformCount.
                conflictManager.Confirmed += HandleConfirmed;
                conflictManager.Performed += HandlePerform;


            }

        //}}

    }
}
