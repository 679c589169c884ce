using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;


using Lanrilin.Framework.ISC.Core;
using Lanrilin.Framework.ISC.Core.Threading;
using Lanrilin.Framework.ISC.Data.Types;
using Lanrilin.Framework.ISC.Data.Structure;
using Lanrilin.Framework.ISC.Data.Collections.Structure;
using Lanrilin.Framework.ISC.Data.Collections.Statistics;
using Lanrilin.Framework.ISC.Messaging.Runtime;
using Lanrilin.Framework.ISC.Messaging.Runtime.Connectables;
using Lanrilin.Framework.ISC.Messaging.Locator;
using Lanrilin.Framework.ISC.Messaging.Control;
using Lanrilin.Framework.ISC.Storage;
using Lanrilin.Framework.Monitoring;
using Lanrilin.Framework.Monitoring.Exposers;

namespace Lanrilin.Framework.ISC.Data.Collections
{
    /// <summary>
    /// Local mirror of a remote publisher's set, fed by a stateful subscriber that keeps one
    /// checkpoint per partition. Local edits are accepted only while the status is Open; every
    /// other change arrives through HandleMessage.
    /// </summary>
    public class AlignedSet<T> : RemotableSet<T>, IConnectable, IDisposable
        where T : class, IMessage, IStorable, new()
    {
        #region Properties

        [Monitorable("Subscriber", "The aligned set's subscriber", MonitorLevelTypes.Framework, "Framework.Collection.Subscriber")]
        internal StatefulSubscriber<Checkpoint, AlignableItem<T>> _subscriber = null;

        /// <summary>
        /// Null until Create has built the subscriber and again after Dispose, so callers must
        /// tolerate a null partition list.
        /// </summary>
        internal override string[] Partitions { get { return (_subscriber == null ? null : _subscriber.Information.Partitions); } }

        /// <summary>
        /// Service informations
        /// </summary>
        [Monitorable("ServiceInformation", "The aligned set's information", MonitorLevelTypes.Framework, "Framework.Collection.ServiceInformation")]
        public ServiceInformation Information { get { return ((_subscriber == null) ? null : _subscriber.Information); } }

        /// <summary>
        /// Set status
        /// </summary>
        [Monitorable("Status", "The aligned set's status", MonitorLevelTypes.Framework, "Framework.Collection.Status")]
        public Status<AlignedStatus> Status { get; private set; }

        /// <summary>
        /// Remote control of the underlying connection
        /// </summary>
        public ControlledConnectable Control { get { return ((_subscriber == null) ? null : _subscriber.Control); } }

        #endregion

        public event EventHandler<PartitionedEventArgs> Connected;
        public event EventHandler<PartitionedEventArgs<Exception>> ConnectionFailed;
        public event EventHandler<PartitionedEventArgs<Exception>> Disconnected;
        public event EventHandler<PartitionedEventArgs> Reset;
        public event EventHandler<CancelPartitionedEventArgs> SynchronizationStart;
        public event EventHandler<PartitionedEventArgs<Exception>> SynchronizationFailed;
        public event EventHandler<PartitionedEventArgs> SynchronizationEnd;

        /// <summary>
        /// Set only by HandleDisconnected when a drop carries an exception; Connect and Disconnect
        /// clear it, which stops the pending retry tasks from reconnecting.
        /// </summary>
        private bool _isAutomaticallyReconnecting = false;

        #region Subscriber event propagation

        // Used to store the connected partitions by the _subscriber (to evaluate if it is disconnected on all partitions)
        public List<string> ConnectedPartitions = new List<string>();

        /// <summary>
        /// Order matters here: the checkpoint for the partition must exist before it is read for
        /// the log line and handed to Synchronize, otherwise the indexer would throw for a
        /// partition first seen on connect.
        /// </summary>
        protected virtual void HandleConnected(object sender, PartitionedEventArgs e)
        {
            _logger.WriteDebug("Connected on {0}", e.EventPartition);

            // The list is locked because connection events for different partitions can arrive on
            // different threads.
            lock (ConnectedPartitions)
            {
                ConnectedPartitions.Add(e.EventPartition);
            }
          
            // possibly add the partition if missing
            AdjustCheckpoint(e.EventPartition);

            OnConnected(sender, e);

            _logger.WriteDebug("Aligned checkpoint to synchronize is: {0}>{1}", Checkpoints[e.EventPartition].Version, Checkpoints[e.EventPartition].LastUpdated.Ticks);

            _subscriber.Synchronize(e.EventPartition, Checkpoints[e.EventPartition]);
        }

        /// <summary>
        /// While an automatic reconnect cycle is running, a failed attempt is retried silently
        /// every 3 seconds and ConnectionFailed is not raised; it reaches listeners only outside
        /// that cycle.
        /// </summary>
        internal virtual void HandleConnectionFailed(object sender, PartitionedEventArgs<Exception> e)
        {
            _logger.WriteDebug("ConnectionFailed on {0}", e.EventPartition);

            if (_isAutomaticallyReconnecting)
            {
                // The retry runs on a pool task so the subscriber's event thread is not blocked
                // for the 3 second wait.
                Task.Factory.StartNew(() =>
                {
                    if (_logger != null)
                        _logger.WriteDebug("Trying to reconnect automatically after connection failed");

                    System.Threading.Thread.Sleep(3000);

                    // must check again to evaluate if the _subscriber was deleted in the mean time
                    if (_subscriber != null && _isAutomaticallyReconnecting)
                        _subscriber.Connect(e.EventPartition);
                });
            }
            else
                OnConnectionFailed(sender, e);
        }

        /// <summary>
        /// Only a drop that carries an exception starts automatic reconnection; a clean disconnect
        /// with null Data leaves the set disconnected.
        /// </summary>
        protected virtual void HandleDisconnected(object sender, PartitionedEventArgs<Exception> e)
        {
            _logger.WriteDebug("Disconnected on {0}", e.EventPartition);

            lock (ConnectedPartitions)
            {
                ConnectedPartitions.Remove(e.EventPartition);
            }

            OnDisconnected(sender, e);

            if (e.Data != null)
            {
                // The flag is set before the task starts, so a later ConnectionFailed on any
                // partition also enters the silent retry path.
                _isAutomaticallyReconnecting = true;

                Task.Factory.StartNew(() =>
                {
                    if (_logger != null)
                        _logger.WriteDebug("Trying to reconnect automatically after disconnected");

                    System.Threading.Thread.Sleep(3000);

                    // must check again to evaluate if the _subscriber was deleted in the mean time
                    if (_subscriber != null && _isAutomaticallyReconnecting)
                        _subscriber.Connect(e.EventPartition);
                });
            }
        }

        /// <summary>
        /// Local items of the partition are dropped before listeners see Reset, then
        /// synchronization restarts from the partition's current checkpoint, which is not cleared
        /// here.
        /// </summary>
        protected virtual void HandleReset(object sender, PartitionedEventArgs e)
        {
            _logger.WriteDebug("Reset on {0}", e.EventPartition);

            RemovePartitionItems(e.EventPartition);

            OnReset(sender, e);

            _subscriber.Synchronize(e.EventPartition, Checkpoints[e.EventPartition]);
        }

        /// <summary>
        /// Raised when synchronization decides the local items of the partition are stale; only
        /// items are removed, the checkpoint is left as it is.
        /// </summary>
        protected virtual void HandleSynchronizationDiscard(object sender, PartitionedEventArgs e)
        {
            _logger.WriteDebug("Synchronization Discards old items on {0}", e.EventPartition);

            RemovePartitionItems(e.EventPartition);
        }

        protected internal virtual void HandleSynchronizationStart(object sender, CancelPartitionedEventArgs e)
        {
            _logger.WriteDebug("Synchronization Started on {0}", e.EventPartition);

            OnSynchronizationStart(sender, e);
        }

        protected internal virtual void HandleSynchronizationFailed(object sender, PartitionedEventArgs<Exception> e)
        {
            _logger.WriteDebug("Synchronization Failed on {0}", e.EventPartition);

            OnSynchronizationFailed(sender, e);
        }

        /// <summary>
        /// e.Data carries the last version and update time reached by the synchronization; they
        /// become the partition's checkpoint, so the next connect resumes from there instead of
        /// from zero.
        /// </summary>
        internal virtual void HandleSynchronizationEnd(object sender, PartitionedEventArgs<AlignableItem<T>> e)
        {
            _logger.WriteDebug("Synchronization Ended on {0}", e.EventPartition);

            // Set does its best to update the collection checkpoint to the latest available version
            var newCheckpoint = Checkpoints[e.EventPartition].Set(e.Data.Version, e.Data.LastUpdated);

            _logger.WriteDebug("Aligned synchronized checkpoint is: {0}>{1}", newCheckpoint.Version, newCheckpoint.LastUpdated.Ticks);

            OnSynchronizationEnd(sender, new PartitionedEventArgs(e.EventPartition, e.InvolvedPartitions, e.Tag));
        }

        /// <summary>
        /// Applies one remote change under the write lock: Clear empties the partition, Destroy
        /// removes the stored item, any other operation inserts or updates by primary key.
        /// </summary>
        internal  virtual void HandleMessage(object sender, PartitionedEventArgs<AlignableItem<T>> e)
        {
            _logger.WriteDebug("Item Received on {0} for operation {1}: id {2}", e.EventPartition, e.Data.LastOperation, e.Tag);

            syncObj.EnterWriteLock();

            try
            {
                switch (e.Data.LastOperation)
                {
                    case AlignableCollectionOperations.Clear:
                        RemovePartitionItems(e.EventPartition);
                        break;
                    case AlignableCollectionOperations.Destroy:
                        Storage.Remove(e.Data, _storagePrimarykey);
                        break;
                    default:
                        // An unknown key is inserted even when it arrives already deleted, so a
                        // tombstone is kept locally and counted in _removed.
                        if (!Contains(e.Data.Content, Definition.PrimaryKey))
                        {
                            Storage.Add(e.Data);

                            if (e.Data.IsDeleted)
                                _removed += 1;
                        }
                        else
                        {
                            // A known key marked deleted becomes a soft removal instead of a
                            // physical one.
                            if (e.Data.IsDeleted)
                                base.SoftRemove(e.Data.Content, Definition.PrimaryKey);
                            else
                            {
                                // The aim must be Update before storing, so the storage matches
                                // the existing row rather than adding a duplicate.
                                e.Data.Aim = AlignableItem<T>.SearcherAim.Update;
                                Storage.Update(e.Data, e.Data, _storagePrimarykey);
                            }
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                // The lock is released before raising OnError so error handlers never run while
                // holding the write lock; the finally block checks IsWriteLockHeld to avoid a
                // second exit.
                syncObj.ExitWriteLock();

                _logger.WriteDebug("Item Raised an Error on {0}: id {1}. Message {2}", e.EventPartition, e.Tag, ex.Message);
                OnError(this, new MessageNotAcceptedException(Information.Scope, Information.Subject, e.EventPartition, string.Format("Couldn't accept the incoming message {0}", e.Tag), ex));
            }
            finally
            {
                if (syncObj.IsWriteLockHeld)
                    syncObj.ExitWriteLock();
            }

            _logger.WriteDebug("Item Received and applied on {0}: id {1}", e.EventPartition, e.Tag);
        }

        #endregion

        #region Event forwarding methods

        internal void OnConnected(object sender, PartitionedEventArgs e)
        {
            EventForwarder.Forward<PartitionedEventArgs>(Threading.Dispatcher, Connected, sender, e, _logger, "AlignedSet.Connected");
        }

        internal void OnConnectionFailed(object sender, PartitionedEventArgs<Exception> e)
        {
            EventForwarder.Forward<PartitionedEventArgs<Exception>>(Threading.Dispatcher, ConnectionFailed, sender, e, _logger, "AlignedSet.ConnectionFailed");
        }

        internal void OnDisconnected(object sender, PartitionedEventArgs<Exception> e)
        {
            EventForwarder.Forward<PartitionedEventArgs<Exception>>(Threading.Dispatcher, Disconnected, sender, e, _logger, "AlignedSet.Disconnected");
        }

        internal void OnReset(object sender, PartitionedEventArgs e)
        {
            EventForwarder.Forward<PartitionedEventArgs>(Threading.Dispatcher, Reset, sender, e, _logger, "AlignedSet.Reset");
        }

        internal void OnSynchronizationStart(object sender, CancelPartitionedEventArgs e)
        {
            EventForwarder.Forward<CancelPartitionedEventArgs>(Threading.Dispatcher, SynchronizationStart, sender, e, _logger, "AlignedSet.SynchronizationStart");
        }

        internal void OnSynchronizationFailed(object sender, PartitionedEventArgs<Exception> e)
        {
            EventForwarder.Forward<PartitionedEventArgs<Exception>>(Threading.Dispatcher, SynchronizationFailed, sender, e, _logger, "AlignedSet.SynchronizationFailed");
        }

        internal void OnSynchronizationEnd(object sender, PartitionedEventArgs e)
        {
            EventForwarder.Forward<PartitionedEventArgs>(Threading.Dispatcher, SynchronizationEnd, sender, e, _logger, "AlignedSet.SynchronizationEnd");
        }

        #endregion

        #region RemotableSet overrides

        /// <summary>
        /// Intentionally empty: this set takes no local checkpoint bookkeeping on its own changes.
        /// </summary>
        internal override void OnCollectionChanging(object sender, LocalCollectionChangingEventArgs<AlignableItem<T>> e)
        {
        }
        #endregion

        #region Helper methods

        //checkpoints can be adjusted later by detecting a synchronization needed event
        protected void AdjustCheckpoint(string partition, bool forcedRebuild = false)
        {
            syncObj.EnterWriteLock();

            try
            {
                if (Checkpoints.ContainsKey(partition) && !forcedRebuild)
                    return;

                _logger.WriteDebug("Adjusting Checkpoint on subject {0} partition {1}", Information.Subject, partition);

                // Compute the actual checkpoint for this partition (remove also "child" partitions if existing)
                foreach (var p in Checkpoints.Keys.ToArray())
                    if (PartitionHelper.IsIncluded(p, partition))
                        Checkpoints.Remove(p);

                // Add the checkpoint and adjust if the storage is not empty
                Checkpoints[partition] = (Storage.Count == 0 ? new Checkpoint() : GetCheckpointFrom(GetPartitionItems(partition)));

                foreach (var v in Checkpoints)
                    _logger.WriteDebug("Adjusted checkpoint {0}:{1} on partitions {2}", v.Value.Version, v.Value.LastUpdated.Ticks, v.Key);
            }
            catch (Exception ex)
            {
                // Any failure is wrapped as an initialization error; the finally block still
                // releases the lock.
                throw new CollectionInitializeException("Cannot create Checkpoint on subject {0} and partition {1}", ex, Information.Subject, partition);
            }
            finally
            {
                syncObj.ExitWriteLock();
            }
        }

        #endregion

        #region Create methods

        /// <summary>
        /// A collection whose definition has no partition field cannot take explicit partitions.
        /// Partitions are reduced first, and a null list is tracked under the single "*"
        /// checkpoint. Handlers are attached before the dispatcher is created, so no subscriber
        /// event is missed.
        /// </summary>
        protected virtual void Create(string scope, string subject, string[] partitions, string family, IDispatchingContext context, ILocator locator)
        {
            if (Definition.Partition == null && partitions != null && partitions.Length > 0)
                throw new InvalidPartionException(_logger, Definition.Partition, "No partition is defined in the collection. No partitions can be specified");

            partitions = PartitionHelper.Reduce(partitions);
            InitializeCheckpoint(partitions == null ? new[] { "*" } : partitions);

            // init the connectable subscriber
            _subscriber = new StatefulSubscriber<Checkpoint, AlignableItem<T>>(scope, subject,
                partitions, AlignableItem<T>.GetPrototype(Definition.Fields.Definer), family, context, locator);

            // forward events to collection ones
            _subscriber.Connected += HandleConnected;
            _subscriber.ConnectionFailed += HandleConnectionFailed;
            _subscriber.Disconnected += HandleDisconnected;

            _subscriber.Error += HandleError;

            _subscriber.SynchronizationDiscard += HandleSynchronizationDiscard;
            _subscriber.SynchronizationStart += HandleSynchronizationStart;
            _subscriber.SynchronizationFailed += HandleSynchronizationFailed;
            _subscriber.SynchronizationEnd += HandleSynchronizationEnd;
            _subscriber.Reset += HandleReset;

            _subscriber.Message += HandleMessage;

            // copy subscriber status
            Status = new Status<AlignedStatus>(_subscriber.Status.Data);

            // create statistic by creating the AlignedSetStatistics object
            Statistics = new AlignedSetStatistics<T>(this, _subscriber);

            CreateDispatcher();
        }
        #endregion

        #region General methods

        /// <summary>
        /// Mirrors the master set's threading family and context and always uses the global service
        /// locator.
        /// </summary>
        public AlignedSet(MessageSet<T> master, string scope, string subject, string[] partitions = null)
            : base(master)
        {
            Create(scope, subject, partitions, master.Threading.Family, master.Threading.Context, ISCContext.ServiceLocator);
        }

        /// <summary>
        /// When no storage identifier is given, one is derived from scope, subject and partitions,
        /// so two sets with the same arguments share the same storage.
        /// </summary>
        public AlignedSet(CollectionDefinition storageDefinition,
            string scope, string subject, string[] partitions = null,
            string storageType = "memory", string storageIdentifier = null, bool clearStorage = false,
            string family = null, IDispatchingContext context = null, ILocator locator = null)
            : base(storageDefinition, storageType, string.IsNullOrEmpty(storageIdentifier) ? CreateCollectionIdentifier(scope, subject, partitions, "Aligned") : storageIdentifier, clearStorage, family, context)
        {
            Create(scope, subject, partitions, family, context, (locator == null ? ISCContext.ServiceLocator : locator));
        }

        /// <summary>
        /// At connect time this local collection's items are synchronized with the remote provider: this call may be useful to explicitly update them.
        /// When invoked, the current checkpoints are set to 0, synchronization is triggered.
        /// This may impact performances as having zero checkpoints means the synchronization mechanism won't be able to exclude items that need no update.
        /// </summary>
        public void Resynchronize()
        {
            // Items are cleared first and every checkpoint is zeroed under the lock; the full
            // resynchronization requested afterwards then refills the set from scratch.
            _logger.WriteDebug("Calling Synchronize");

            // reset current checkpoint
            base.Clear();

            syncObj.EnterWriteLock();

            try
            {
                foreach (var checkpoint in Checkpoints)
                    checkpoint.Value.Reset();
            }
            finally
            {
                syncObj.ExitWriteLock();
            }

            // and triggers synchronization
            _subscriber.Synchronize(Checkpoints);
        }

        /// <summary>
        /// Creates a MessageSet containing all this AlignedSet's items and which replicates all of its methods.  It is useful to interact with the served stream from the client side, completely ignoring versioning.
        /// Also the typed MessageSet is cached: all AsMessageSet methods of this type of collection will return the same MessageSet.
        /// Operating the returned typed MessageSet local methods is always legal, although it makes no difference from operating the local items, for which also events are better readable.
        /// To interact with the remote collection while still replicating versioning it is advisable to use NexusSet, which works with AlignedSets on the server an with MessageSets on the client.
        /// </summary>
        /// <returns>A typed MessageSet associated with this AlignedSet's remote collection.</returns>
        public override MessageSet<T> AsMessageSet()
        {
            // Only an open set can expose its MessageSet view.
            if (Status.Current != AlignedStatus.Open)
                throw new InvalidStatusException(Status.Current.ToString(), "AsMessageSet");

            return base.AsMessageSet();
        }

        /// <summary>
        /// A null partition list adds no checkpoints at this level.
        /// </summary>
        protected override void InitializeCheckpoint(string[] partitions)
        {
            if (partitions == null)
                return;

            base.InitializeCheckpoint(partitions);
        }

        /// <summary>
        /// Without a subscriber there is no dispatcher to create.
        /// </summary>
        protected override void CreateDispatcher()
        {
            // Can be null (if we are replicating a localbinder hosted on client)
            if (_subscriber != null)
                base.CreateDispatcher();
        }

        /// <summary>
        /// Applies the changes received by the associated binder's subscriber to the current local collection (which is a different class on the server and on the client)
        /// </summary>
        /// <param name="e">Received event arguments: see AlignedSet.CollectionChanged</param>
        /// <param name="partitions">Current partitions specified by the associated partition locker</param>
        /// <param name="checkpoints">The current locker's checkpoints</param>
        internal override void AdjustItemCheckpoint(LocalCollectionChangingEventArgs<AlignableItem<T>> e, string[] partitions, Checkpoints<Checkpoint> checkpoints)
        {
            // A Reset zeroes the checkpoints of every given partition. Any other change moves only
            // the first partition's checkpoint to the item's version, taken from OldItem for a
            // removal and from NewItem otherwise.
            if (e.Operation == LocalCollectionOperations.Reset)
            {
                // Only adjust checkpoints if needed
                foreach (var p in partitions)
                    checkpoints[p].Reset();
            }
            else
            {
                // trust evidence and just set checkpoint to latest received value
                var item = (e.Operation == LocalCollectionOperations.Remove ? e.OldItem : e.NewItem);

                checkpoints[partitions[0]].Set(item.Version, item.LastUpdated);
            }
        }

        #endregion

        #region Collection changing methods

        /// <summary>
        /// Try to remove item matching key = searchItem from Set and fire a SoftRemove event indicating that it has been removed.
        /// It works on DefinedCollections only, and inserts a "Key not found" exception in the ErrorSet if no matches are found.  
        /// </summary>
        /// <param name="searchItem">An item or a compatible type containing the high level attributes to be used in identifying the item to be removed</param>
        /// <param name="key">Optional key definition: will use Primary Key if omitted</param>
        public override bool SoftRemove(T searchItem, KeyDefinition key = null)
        {
            // Every local mutator below refuses to run unless the status is Open, so the mirror
            // cannot change while it is not open.
            if (Status.Current != AlignedStatus.Open)
                throw new InvalidStatusException(Status.Current.ToString(), "SoftRemove");

            return base.SoftRemove(searchItem, key);
        }

        /// <summary>
        /// Performs synchronized addition / update of an item into the set.
        /// If AutoBroadcast is set to true an OnCollectionChanged event will be fired with Operation.Add or Operation.Update as e.Operation parameter value.
        /// </summary>
        /// <param name="item">The item to be added, i.e. the new item after an update.</param>
        public override void Add(T item)
        {
            if (Status.Current != AlignedStatus.Open)
                throw new InvalidStatusException(Status.Current.ToString(), "Add");

            base.Add(item);
        }

        /// <summary>
        /// Destroys the whole collection, removing all its contained items.
        /// If AutoBroadcast is set to true, a single OnCollectionChanged event will be fired with Operation.Clear as e.Operation parameter value, without invoking Remove on each item.
        /// </summary>
        public override void Clear()
        {
            if (Status.Current != AlignedStatus.Open)
                throw new InvalidStatusException(Status.Current.ToString(), "Clear");

            base.Clear();
        }

        /// <summary>
        /// Searches and removes an item from the collection.
        /// If AutoBroadcast is set to true an OnCollectionChanged event will be fired with Operation.Remove as e.Operation parameter value.
        /// The item is assumed removed even if not found, but no event will be raised in that case.
        /// </summary>
        /// <param name="searchItem">An item or a compatible type containing the high level attributes to be used in identifying the element to be removed</param>
        /// <returns>True if the remove operation was successfully executed (an item has been found and removed), false otherwise</returns>
        public override bool Remove(T searchItem, KeyDefinition key = null)
        {
            if (Status.Current != AlignedStatus.Open)
                throw new InvalidStatusException(Status.Current.ToString(), "Remove");

            return base.Remove(searchItem, key);
        }

        /// <summary>
        /// Searches and updates an item from the collection.
        /// If AutoBroadcast is set to true an OnCollectionChanged event will be fired with Operation.Update as e.Operation parameter value.
        /// </summary>
        /// <param name="searchItem">An item or a compatible type containing the high level attributes to be used in identifying the item to be updated</param>
        /// <param name="newItem">The new item with all properties</param>
        /// <returns>True if the item was found and successfully updated, false otherwise</returns>
        public override bool Update(T searchItem, T newItem, KeyDefinition key = null)
        {
            if (Status.Current != AlignedStatus.Open)
                throw new InvalidStatusException(Status.Current.ToString(), "Update");

            return base.Update(searchItem, newItem, key);
        }

        /// <summary>
        /// A method which will try to remove an item from the Set (using the primary key of the type T) and replace it with the current one.    
        /// </summary>
        /// <param name="item">The item to be added, i.e. the new item after an update.</param>
        public override void Set(T item, KeyDefinition key = null)
        {
            if (Status.Current != AlignedStatus.Open)
                throw new InvalidStatusException(Status.Current.ToString(), "Set");

            base.Set(item, key);
        }

        /// <summary>
        /// A method which will try to remove an item from the Set  and replace it with the current one.    
        /// </summary>
        /// <param name="searchItem">An item or a compatible type containing the high level attributes to be used in identifying the item to be removed</param>
        /// <param name="item">The item to be added, i.e. the new item after an update.</param>
        public override void Set(T searchItem, T item, KeyDefinition key = null)
        {
            if (Status.Current != AlignedStatus.Open)
                throw new InvalidStatusException(Status.Current.ToString(), "Set");

            base.Set(searchItem, item, key);
        }

        #endregion

        #region Connectable implementation

        public virtual bool Connect()
        {
            _logger.WriteDebug("Calling Connect");

            // An explicit connect cancels any pending automatic retry.
            _isAutomaticallyReconnecting = false;

            return _subscriber.Connect();
        }

        /// <summary>
        /// This overload leaves the automatic reconnect flag as it is, so it is the one the retry
        /// tasks can use without stopping their own cycle.
        /// </summary>
        public virtual bool Connect(string partition)
        {
            return (_subscriber.Connect(partition));
        }

        public virtual void Disconnect()
        {
            _logger.WriteDebug("Calling Disconnect");

            // The flag is cleared before disconnecting so the resulting Disconnected event cannot
            // start a reconnect on its own.
            _isAutomaticallyReconnecting = false;

            _subscriber.Disconnect();
        }

        #endregion

        #region IDisposable

        /// <summary>
        /// Set disposed
        /// </summary>
        public override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Dispose of Connector
                if (_subscriber != null)
                    _subscriber.Dispose();
                // A null subscriber lets pending retry tasks see the disposal and stop.
                _subscriber = null;
            }

            base.Dispose(disposing);
        }

        #endregion
    }
}
