/*
 * Client side of a remote collection. Each collection operation is wrapped in a CollectionCommand
 * and sent through a single QueryClient, and no method returns the remote reply. Replies arrive as
 * events that all delegate to that client: streamed items through Item, the closing end message
 * through Response, and a parallel set of Synchronizer events used by
 * CollectionRemoteSynchronizer. Single-item operations route by the item's partition values, taken
 * under the definition's partition layout. Query, Clear and Do send no partition values. The
 * constructor registers the instance with monitoring, and Dispose unregisters it and disposes the
 * client.
 */
using System;
using System.Collections.Generic;
using Lanrilin.Framework.ISC.Core;
using Lanrilin.Framework.ISC.Core.Threading;
using Lanrilin.Framework.ISC.Data.Collections.Command;
using Lanrilin.Framework.ISC.Data.Collections.Structure;
using Lanrilin.Framework.ISC.Messaging.Locator;
using Lanrilin.Framework.ISC.Messaging.Runtime;
using Lanrilin.Framework.ISC.Messaging.Runtime.Connectables;
using Lanrilin.Framework.ISC.Storage;
using Lanrilin.Framework.ISC.Data.Structure;
using Lanrilin.Framework.Logging;
using Lanrilin.Framework.Monitoring.Exposers;
using Lanrilin.Framework.ISC.Messaging.Runtime.Connectables.Statistics;
using Lanrilin.Framework.Monitoring;
using Lanrilin.Framework.ISC.Messaging;
using Lanrilin.Framework.ISC.Messaging.Control;

namespace Lanrilin.Framework.ISC.Data.Collections.Remote
{
    [Monitorable("CollectionRemote", "The CollectionRemote class", MonitorLevelTypes.Framework, "Framework.CollectionRemote")]
    public class CollectionRemote<T> : IRemoteCollection<T>, ICollection<T>, IDisposable, IAlignableCollection<T> where T : class, IMessage, IStorable, new()
    {
        protected Logger _logger;
        private QueryClient<CollectionCommand<T>, CollectionCommandResponse<T>> _query;

        /// <summary>
        /// The partition layout from the collection definition, used to extract partition values
        /// from items. It is null when no definition is given.
        /// </summary>
        private PartitionDefinition _partition;

        /// <summary>
        /// These delegating members use ?. so they return null once Dispose has cleared the query
        /// client.
        /// </summary>
        internal ThreadingInformation Threading => _query?.Threading;

        [Monitorable("Name", "The remote service unique name", MonitorLevelTypes.Framework, "Framework.CollectionRemote.ServiceInformation")]
        internal string Name { get; private set; }

        [Monitorable("ServiceInformation", "The service information", MonitorLevelTypes.Framework, "Framework.CollectionRemote.ServiceInformation")]
        internal ServiceInformation Information => _query?.Information;

        /// <summary>
        /// Built once in the constructor from the query client's status data.
        /// </summary>
        [Monitorable("Status", "The remote's status", MonitorLevelTypes.Framework, "Framework.CollectionRemote.Status")]
        public Status<CollectionRemoteStatus> Status { get; private set; }

        public ControlledConnectable Control => _query?.Control;

        [Monitorable("Statistics", "The remote's statistics", MonitorLevelTypes.Framework, "Framework.CollectionRemote.Statistics")]
        public QueryClientStatistics Statistics => _query?.Statistics;

        /// <summary>
        /// The Synchronizer events are separate events on the same query client, so a synchronizer
        /// can listen without touching the handlers on the public events.
        /// </summary>
        internal event EventHandler<PartitionedEventArgs> SynchronizerConnected
        {
            add { _query.SynchronizerConnected += value; }
            remove { _query.SynchronizerConnected -= value; }
        }

        internal event EventHandler<PartitionedEventArgs<Exception>> SynchronizerConnectionFailed
        {
            add { _query.SynchronizerConnectionFailed += value; }
            remove { _query.SynchronizerConnectionFailed -= value; }
        }

        internal event EventHandler<PartitionedEventArgs<Exception>> SynchronizerDisconnected
        {
            add { _query.SynchronizerDisconnected += value; }
            remove { _query.SynchronizerDisconnected -= value; }
        }

        internal event EventHandler<PartitionedEventArgs<Exception>> SynchronizerError
        {
            add { _query.SynchronizerError += value; }
            remove { _query.SynchronizerError -= value; }
        }

        internal event EventHandler<PartitionedEventArgs<CollectionCommandResponse<T>>> SynchronizerItem
        {
            add { _query.SynchronizerItem += value; }
            remove { _query.SynchronizerItem -= value; }
        }

        /// <summary>
        /// SynchronizerResponse maps to the client's SynchronizerEnd, the signal that closes a
        /// reply.
        /// </summary>
        internal event EventHandler<PartitionedEventArgs<CollectionCommandResponse<T>>> SynchronizerResponse
        {
            add { _query.SynchronizerEnd += value; }
            remove { _query.SynchronizerEnd -= value; }
        }

        public event EventHandler<PartitionedEventArgs> Connected
        {
            add { _query.Connected += value; }
            remove { _query.Connected -= value; }
        }

        public event EventHandler<PartitionedEventArgs<Exception>> ConnectionFailed
        {
            add { _query.ConnectionFailed += value; }
            remove { _query.ConnectionFailed -= value; }
        }

        public event EventHandler<PartitionedEventArgs<Exception>> Disconnected
        {
            add { _query.Disconnected += value; }
            remove { _query.Disconnected -= value; }
        }

        public event EventHandler<PartitionedEventArgs<Exception>> Error
        {
            add { _query.Error += value; }
            remove { _query.Error -= value; }
        }

        /// <summary>
        /// Raised once per item streamed back, for example for each match of a Query.
        /// </summary>
        public event EventHandler<PartitionedEventArgs<CollectionCommandResponse<T>>> Item
        {
            add { _query.Item += value; }
            remove { _query.Item -= value; }
        }

        /// <summary>
        /// Response is the client's End event, raised for the end message whose Result gives the
        /// command's outcome.
        /// </summary>
        public event EventHandler<PartitionedEventArgs<CollectionCommandResponse<T>>> Response
        {
            add { _query.End += value; }
            remove { _query.End -= value; }
        }

        /// <summary>
        /// CommandSending is the client's Start event. Its cancellable arguments carry the command
        /// about to be sent.
        /// </summary>
        public event EventHandler<CancelPartitionedEventArgs<CollectionCommand<T>>> CommandSending
        {
            add { _query.Start += value; }
            remove { _query.Start -= value; }
        }

        public CollectionRemote(CollectionDefinition definition, string scope, string subject, string[] partitions, T prototype,
            string family = null, IDispatchingContext dispctx = null, ILocator locator = null)
        {
            // Partitions may be given only together with a definition, because the partition
            // layout used to route items comes from the definition.
            if (definition == null && partitions != null && partitions.Length > 0)
                throw new InvalidPartionException(_logger, definition.Partition, "No partition is defined in the collection. No partitions can be specified");


            // The definition may be null when no partitions are given.
            _partition = definition?.Partition;
            // Falls back to the context-wide service locator when none is passed.
            locator = locator == null ? ISCContext.ServiceLocator : locator;
            // The response prototype is derived from the item prototype, and the client uses the
            // remote service interface.
            _query = new QueryClient<CollectionCommand<T>, CollectionCommandResponse<T>>(scope, subject,
                partitions,
                CollectionCommandResponse<T>.GetPrototype(prototype), ServiceInterface.Remote, family, dispctx, locator);
            Status = new Status<CollectionRemoteStatus>(_query.Status.Data);

            _logger = Logger.Get(string.Format("Remote [{0}]", definition?.Identifier), this);
            // With scope "s", subject "x" and null partitions, the name is "Remote [s@x.*]_"
            // followed by the hash code.
            Name = string.Format("Remote [{0}@{1}.{2}]", scope, subject,
                partitions == null ? "*" : string.Join(".", partitions)) + "_" + GetHashCode();
            ISCContext.Monitoring.Add(new TaggedMembersExposer(this), "Remote");
        }

        /// <summary>
        /// Requests connection and waits for establishment
        /// Method can be called even if already connected, has no effect
        /// </summary>
        /// <exception cref="InvalidPartionException">Some partitions are missing in the command</exception>
        /// <returns>True if connection is established, else false</returns>
        public bool Connect()
        {
            return _query.Connect();
        }

        /// <summary>
        /// Disconnects from remote
        /// Method can be called even if not connected, has no effect
        /// </summary>
        public void Disconnect()
        {
            _query.Disconnect();
        }

        /// <summary>
        /// Aborts the current operation
        /// </summary>
        public void Abort()
        {
            _logger.WriteDebug("Aborting Current Command");

            _query.Abort();
        }

        public void Do(byte[] serializedCommand)
        {
            _logger.WriteDebug("Doing Custom Command");

            // The serialized bytes are wrapped unchanged in a command and sent without partition
            // values.
            _query.Query(new CollectionCommand<T>(serializedCommand));
        }

        public void Query(CollectionQuery query)
        {
            _logger.WriteDebug("Querying Remote Collection");

            // On the receiver, a successful query streams one Item event per matching item,
            // followed by Response.
            _query.Query(new CollectionCommand<T>(CollectionCommandOperations.Query, query));
        }

        /// <param name="searchItem">Item to remove</param>
        /// <param name="key">Unique property for removal</param>
        public bool SoftRemove(T searchItem, KeyDefinition key = null)
        {
            _logger.WriteDebug("SoftRemoving from Remote Collection");

            // Sends the same Destroy command as Remove, routed by the search item's partition
            // values.
            _query.Query(searchItem.GetPartitionValues(_partition), new CollectionCommand<T>(CollectionCommandOperations.Destroy, searchItem, key));
            // Returns true once the command has been handed to the client. The remote outcome is
            // the Result of the following Response.
            return true;
        }

        public void Add(T item)
        {
            _logger.WriteDebug("Adding to Remote Collection");

            // Partition values come from the item, so the command is routed to the partition that
            // holds it.
            _query.Query(item.GetPartitionValues(_partition), new CollectionCommand<T>(CollectionCommandOperations.Add, item));
        }

        public void Clear()
        {
            _logger.WriteDebug("Clearing Remote Collection");

            // Sent without partition values, like Query.
            _query.Query(new CollectionCommand<T>(CollectionCommandOperations.Clear));
        }

        public bool Remove(T searchItem, KeyDefinition key = null)
        {
            _logger.WriteDebug("Removing from Remote Collection");

            _query.Query(searchItem.GetPartitionValues(_partition), new CollectionCommand<T>(CollectionCommandOperations.Destroy, searchItem, key));
            // Like SoftRemove, returns true whatever the remote result.
            return true;
        }

        public void Set(T item, KeyDefinition key = null)
        {
            // Uses the item as its own search item, so the entry matching it by key is replaced.
            Set(item, item, key);
        }

        public void Set(T searchItem, T item, KeyDefinition key = null)
        {
            _logger.WriteDebug("Setting to Remote Collection");

            // Routing follows the new item's partition values, not those of the search item.
            _query.Query(item.GetPartitionValues(_partition), new CollectionCommand<T>(CollectionCommandOperations.Set, searchItem, item, key));
        }

        public bool Update(T searchItem, T newItem, KeyDefinition key = null)
        {
            _logger.WriteDebug("Updating Remote Collection");

            // An update can't move an item between partitions. Both items' partition values are
            // compared, and if they differ a CommandException is thrown before anything is sent.
            var oldPrtVal = searchItem.GetPartitionValues(_partition);
            var newPrtVal = newItem.GetPartitionValues(_partition);
            if (oldPrtVal != newPrtVal)
                throw new CommandException(CollectionCommandOperations.Update.ToString(),
                    "Old item and new item must have the same partition");

            _query.Query(newPrtVal, new CollectionCommand<T>(CollectionCommandOperations.Update,
                searchItem, newItem, key));

            return true;
        }





        /// <summary>
        /// Releases all resources used by this <see cref="CollectionRemote{T}" /> object.
        /// </summary>
        public virtual void Dispose(bool disposing)
        {
            // Only an explicit Dispose unregisters from monitoring and disposes the client. The
            // finalizer passes false, which does nothing.
            if (disposing)
            {
                ISCContext.Monitoring.Remove(this);

                if (_query != null)
                    _query.Dispose();

                // Nulling the client makes the ?. members return null and lets a second Dispose
                // skip the client.
                _query = null;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~CollectionRemote()
        {
            Dispose(false);
        }
    }
}
