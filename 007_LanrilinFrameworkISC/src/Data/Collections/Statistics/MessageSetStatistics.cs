/*
 * Counts the local operations performed on a message set by listening to the parent's
 * CollectionChanged event, keeping one total per operation kind and the UTC time of the latest
 * change. The constructor attaches the handler, and derived statistics classes build on these
 * counters. The nested Period type gives them a beginning, an ending and the span between the two.
 */
using System;

using Lanrilin.Framework.Monitoring;
using Lanrilin.Framework.Monitoring.Exposers;

using Lanrilin.Framework.ISC.Storage;
using Lanrilin.Framework.ISC.Messaging;
using Lanrilin.Framework.ISC.Data.Collections.Command;

namespace Lanrilin.Framework.ISC.Data.Collections.Statistics {
    /// <summary>
    /// The statistics of a collection.
    /// </summary>
    [Monitorable("MessageSetStatistics", "The MessageSetStatistics class", MonitorLevelTypes.Debug, "Framework.Statistics")]
    public class MessageSetStatistics<T> where T : class, IMessage, IStorable, new() {
        //{{ Properties

            [Monitorable("Adds", "Total Add operations", MonitorLevelTypes.Debug, "Framework.Statistics")]
            public int AddCount { get; internal set; }
            [Monitorable("Replaces", "Total Replace operations", MonitorLevelTypes.Debug, "Framework.Statistics")]
            public int ReplaceCount { get; internal set; }
            [Monitorable("Removes", "Total Remove operations", MonitorLevelTypes.Debug, "Framework.Statistics")]
            public int RemoveCount { get; internal set; }
            [Monitorable("Resets", "Total Reset operations", MonitorLevelTypes.Debug, "Framework.Statistics")]
            public int ResetCount { get; internal set; }
            /// <summary>
            /// Computed on each read rather than stored. For example, 3 adds, 1 replace, 2 removes
            /// and 0 resets give 6.
            /// </summary>
            [Monitorable("Operations", "Total operations", MonitorLevelTypes.Debug, "Framework.Statistics")]
            public int OperationCount { get { return AddCount + ReplaceCount + RemoveCount + ResetCount; } }
            /// <summary>
            /// Stays at DateTime's default value until the first change is handled.
            /// </summary>
            [Monitorable("LastChange", "Last change time", MonitorLevelTypes.Debug, "Framework.Statistics")]
            public DateTime LastChangeTime {get; internal set; }

        //}}
        //{{ Events' Handlers

            internal virtual void HandleCollectionChanged(object sender, LocalCollectionChangedEventArgs<T> e) {
                // Only the four listed operations are counted. Any other value leaves every
                // counter unchanged but still updates LastChangeTime below.
                switch (e.Operation) {
                    case LocalCollectionOperations.Add:
                        AddCount++;
                        break;
                    case LocalCollectionOperations.Replace:
                        ReplaceCount++;
                        break;
                    case LocalCollectionOperations.Remove:     
                        RemoveCount++;
                        break;
                    case LocalCollectionOperations.Reset:    
                        ResetCount++;
                        break;
                    
                }
                LastChangeTime = DateTime.UtcNow;
            }

        //}}

        //{{ Inner Stuff

            /// <summary>
            /// Describes an interval of time
            /// </summary>
            [Monitorable("Period", "The Statistic Period class", MonitorLevelTypes.Debug, "Framework.Statistics")]
            public class Period {
                [Monitorable("Beginning", "The beginning of the period", MonitorLevelTypes.Debug, "Framework.Statistics")]
                public DateTime Beginning {get; set;}
                [Monitorable("Ending", "The ending of the period", MonitorLevelTypes.Debug, "Framework.Statistics")]
                public DateTime Ending {get; set;}
                /// <summary>
                /// Ending minus Beginning: a beginning of 10:00:00 and an ending of 10:00:05 give 5
                /// seconds. While Ending is older than Beginning, the span is negative.
                /// </summary>
                [Monitorable("Span", "The span of the period", MonitorLevelTypes.Debug, "Framework.Statistics")]
                public TimeSpan Span { get { return Ending - Beginning; } }
            }
        //}}
        //{{ Ctor 

            internal MessageSetStatistics(MessageSet<T> parent) {
                
                // local collection changed                    
                parent.CollectionChanged += HandleCollectionChanged;

            }

        //}}
    }

}
