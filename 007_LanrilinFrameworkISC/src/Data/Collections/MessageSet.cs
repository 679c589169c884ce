using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Lanrilin.Framework.ISC.Data.Collections.Statistics;
using Lanrilin.Framework.ISC.Data.Collections.Structure;
using Lanrilin.Framework.ISC.Storage;
using Lanrilin.Framework.ISC.Core;
using Lanrilin.Framework.ISC.Data.Structure;
using Lanrilin.Framework.ISC.Core.Threading;
using Lanrilin.Framework.ISC.Data.Types;
using Lanrilin.Framework.ISC.Messaging.Runtime;
using Lanrilin.Framework.Monitoring;
using Lanrilin.Framework.Monitoring.Exposers;
using Lanrilin.Framework.Logging;

namespace Lanrilin.Framework.ISC.Data.Collections
{
	/// <summary>
	/// Message collections are sets that automatically aligns themselves to a MessageSupplier while maintaining
	/// their internal checkpoint information, that is the information about what's been already retrieved from
	/// the supplier to align.
	/// The collection offers standard manipulation methods (i.e. CRUD) and event notification mechanisms to be
	/// immediately aware about changes that occurred while aligning to a supplier or as a consequence of local
	/// operations.
	/// </summary>
	/// <remarks>
	/// For time being message collection opens a new storage connection for each instance creation.
	/// Later it might be more efficient to share the same storage connection among all message collections
	/// (and queues) or group them on a number of connections.
	/// </remarks>
	[Monitorable("MessageSet", "The MessageSet class", MonitorLevelTypes.Framework, "Framework.Collection")]
	public class MessageSet<T> : ILocalCollection<T>, IAlignableCollection<T>
		where T : class, IMessage, Storage.IStorable, new()
	{
		#region Debug only

		public static string DefaultStorageType = "memory";

		#endregion

		#region Static helpers

		/// <summary>
		/// Gets the number of items in the specified collection type and instance
		/// </summary>
		/// <param name="definition">The definition of the collection</param>
		/// <param name="storageType">The storage type of the collection</param>
		/// <param name="storageIdentifier">The storage instance of the collection</param>
		/// <returns></returns>
		public static int GetCount(CollectionDefinition definition, string storageType, string storageIdentifier)
		{
			// When an identifier is given it is written into the caller's definition object
			// itself, so the caller sees the change after this returns.
			if (!string.IsNullOrEmpty(storageIdentifier)) definition.Identifier = storageIdentifier;
			// A temporary storage is opened only to read the count and is disposed straight after.
			// Null storageType falls back to DefaultStorageType.
			var storage = StorageFactory.CreateStorage<AlignableItem<T>>(storageType ?? DefaultStorageType);
			var result = storage.GetCount(definition, storageIdentifier);
			storage.Dispose();
			return result;
		}

		#endregion

		#region Private or protected members

		/// <summary>
		/// The journalized number of removed items that must be deducted from actual number of items in the backing dictionary
		/// </summary>
		protected int _removed = -1;

		/// <summary>Keep a track of how may instances are linked to the same storage</summary>
		LinkCounter _linksToStorage = new LinkCounter();

		private class LinkCounter
		{
			/// <summary>
			/// Starts at 1 because the instance that creates the counter is itself the first link.
			/// Each secondary MessageSet adds one, and each Dispose subtracts one.
			/// </summary>
			private int _count = 1;

			public int Count { get { return _count; } }
			internal int Add()
			{
				// Interlocked keeps the count exact when sets sharing one storage are created or
				// disposed on different threads.
				return Interlocked.Increment(ref _count);
			}

			internal int Sub()
			{
				return Interlocked.Decrement(ref _count);
			}

			internal bool IsShared()
			{
				// True as soon as a second MessageSet uses the same storage. CopyFrom checks this
				// because clearing the storage would empty every linked set.
				return _count > 1;
			}
		}

		/// <summary>The collection's internal synchronization object</summary>
		protected ReaderWriterLockSlim syncObj = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

		protected Logger _logger;

		internal IStorage<AlignableItem<T>> Storage;

		internal Checkpoints<Checkpoint> Checkpoints { get; set; }

		protected static CollectionQuery.Predicate _nonRemovedItems = new CollectionQuery.Predicate(AlignmentFieldDefiner.InternalKeyField.Name, CollectionQuery.Operator.GreaterThanOrEqual, 0L);

		protected KeyDefinition _storagePrimarykey;

		/// <summary>The issuer of the next Clear() operation. Used during alignment to avoid a Clear() operation
		/// to be recognized as local.</summary>
		protected string _clearIssuedBy;

		/// <summary>Secondary constructor for MessageSets exposing the same underlying data source</summary>
		/// <param name="master"></param>
		public MessageSet(MessageSet<T> master)
		{
			// Copied by value, so from here on each set keeps its own removed count over the
			// shared storage.
			_removed = master._removed;
			_logger = master._logger;
			Collection = master.Collection;
			Threading = master.Threading;
			Definition = master.Definition;
			Statistics = master.Statistics;
			// Checkpoints are cloned, not shared. Each set then advances its own alignment state
			// even though the items come from one storage.
			Checkpoints = (Checkpoints<Checkpoint>)master.Checkpoints.Clone();

			// The counter object is shared by reference. The storage and threading are disposed
			// only when the last linked set is disposed.
			_linksToStorage = master._linksToStorage;
			_linksToStorage.Add();

			Storage = master.Storage;
			// Each linked set subscribes on its own, so one storage change runs the handlers of
			// every linked set against its own checkpoints.
			Storage.CollectionChanging += HandleStorageChanging;
			Storage.CollectionChanged += HandleStorageChanged;

			// just in case, was already initialized by origin message set
			if (Checkpoints.Count == 0)
				InitializeCheckpoint(null);

			// The hash code suffix keeps names apart when several sets share one collection
			// identifier.
			Name = Collection.Identifier + "_" + GetHashCode();
			ISCContext.Monitoring.Add(new TaggedMembersExposer(this), "MessageSet");
		}

		/// <summary>
		/// Creates a new message set targeted to the specified underlying storage type
		/// </summary>
		/// <param name="storageType">The storage type (one of named storage in Storage.config)</param>
		/// <param name="storageIdentifier">The storage instance (if storage is shared, like SqlServer)</param>
		/// <param name="definition">This collection definition details</param>
		/// <param name="discard">Whether data in storage has to be discarded</param>
		/// <param name="family">The threading context family</param>
		/// <param name="context">The threading context to use</param>
		public MessageSet(CollectionDefinition definition, string storageType, string storageIdentifier, bool discard, string family, IDispatchingContext context)
		{
			// The definition is cloned so that overriding Identifier below does not change the
			// caller's definition.
			Definition = (CollectionDefinition)definition.Clone();
			if (!string.IsNullOrEmpty(storageIdentifier)) Definition.Identifier = storageIdentifier;

			Collection = new CollectionInformation
			{
				Type = storageType,
				ClearStorage = discard,
				Identifier = Definition.Identifier,
				Owner = ISCContext.Application.Parameters["Owner"],
				NotificationMode = CollectionNotificationMode.Deferred
			};

			// definition needed to open underlying storage already aligned to alignable items
			var alignableDefinition = CollectionDefinition.ToAlignableCollectionDefinition(Definition);
			// This key comes from the alignable definition, not the user one. It is the key used
			// for hard removals inside RemovePartitionItems.
			_storagePrimarykey = alignableDefinition.PrimaryKey;

			Storage = StorageFactory.CreateStorage<AlignableItem<T>>(storageType ?? DefaultStorageType);
			// Create reports what happened to data already in storage. The prototype built from
			// the message type gives the storage the shape of the alignable items.
			FormerStorageFate = Storage.Create(alignableDefinition, AlignableItem<T>.GetPrototype((MessageType)Definition.Fields.Definer), discard);
			// When the caller asked for the discard, the result is recorded as DiscardedByRequest
			// so it can be told apart from a discard the storage chose itself.
			if (discard && FormerStorageFate == FormerStorageStatus.Discarded) FormerStorageFate = FormerStorageStatus.DiscardedByRequest;

			// Handlers are attached before counting removed items and building checkpoints, so any
			// storage change from here on updates the checkpoints.
			Storage.CollectionChanging += HandleStorageChanging;
			Storage.CollectionChanged += HandleStorageChanged;

			// Soft-deleted items stay in storage, so Count needs this number to subtract them.
			// Until this runs _removed holds -1.
			_removed = GetRemovedItemCount();

			// Null means a single wildcard "*" checkpoint covering the whole collection.
			InitializeCheckpoint(null);

			Statistics = new MessageSetStatistics<T>(this);

			Threading = new ThreadingInformation(family, context, null);

			// Needs Threading to be set first, because the dispatcher is stored on it.
			CreateDispatcher();

			_logger = Logger.Get(string.Format("Collection [{0}]", Definition.Identifier), this);
			Name = alignableDefinition.Identifier + "_" + GetHashCode();
			ISCContext.Monitoring.Add(new TaggedMembersExposer(this), "MessageSet");
		}

		protected int GetRemovedItemCount()
		{
			// Shortcut: an empty storage has no soft-deleted items, so the query is skipped.
			if (Storage.Count == 0)
				return 0;

			var query = new CollectionQuery();
			// Soft-deleted items are the ones with a negative internal key. Enumerable filters on
			// the opposite test, InternalKey >= 0.
			query.Predicates.Add(new CollectionQuery.Predicate(AlignmentFieldDefiner.InternalKeyField.Name, CollectionQuery.Operator.LesserThan, 0L));
			syncObj.EnterReadLock();
			try
			{
				return Storage.Query(query).CountItems;
			}
			finally
			{
				syncObj.ExitReadLock();
			}
		}

		/// <summary>
		/// Adjusts item's version according to item's and collection's current state
		/// </summary>
		/// <param name="e">The changing event carrying item and operation description</param>
		/// <param name="involvedPartitions">The partition(s) involved in change</param>
		/// <param name="checkpoints">The checkpoints indexed by partition id to be used to determine vesion</param>
		internal virtual void AdjustItemCheckpoint(LocalCollectionChangingEventArgs<AlignableItem<T>> e, string[] involvedPartitions, Checkpoints<Checkpoint> checkpoints)
		{
			// Add: the original version is kept so that collection's version catches up with supplier's version
			// Remove: to handle remote removals during alignment we must use supplier's version (i.e. alignable item's version)
			//				otherwise we will not be able to associate it to the right checkpoint
			// Reset: doesn't have story
			if (e.Operation == LocalCollectionOperations.Remove)
				e.OldItem.Version = checkpoints[involvedPartitions[0]].Version + 1;
			else if (e.Operation == LocalCollectionOperations.Reset) {}
			else
				e.NewItem.Version = checkpoints[involvedPartitions[0]].Version;
		}

		/// <summary>Calculates lastest version given a collection</summary>
		/// <param name="storage"></param>
		/// <returns></returns>
		/// <remarks>This is a real acrobatics beacuse storage doesn't support aggregations like Max(), Last() and the likes</remarks>
		internal virtual Checkpoint GetCheckpointFrom(IEnumerableByKey<AlignableItem<T>> items)
		{
			// on empty the checkpoint tends to avoid null reference; will get back later
			if (items == null || !items.Any())
				return new Checkpoint();

			//first find the last updated
			var maxLastUpdated = (DateTime)items.Max(AlignmentFieldDefiner.LastUpdatedField);

			//then sorts by last inserted
			//not efficient to fetch everything, especially if timestamps are the same on large sets of data (i.e. first snapshot)
			//moreover, seems that the rdbms favours internal identity against chronological order
			var query = new CollectionQuery();
			// The storage has no aggregate that returns a whole row, so the latest timestamp is
			// found first and its rows are then fetched by an equality query.
			query.Predicates.Add(new CollectionQuery.Predicate(AlignmentFieldDefiner.LastUpdatedField.Name, CollectionQuery.Operator.Equal, maxLastUpdated));

			var lastUpdates = Storage.Query(query);

			switch (lastUpdates.CountItems)
			{
				// Can happen when the item holding the maximum changes between the two storage
				// calls. The result is then an empty checkpoint, as for an empty input.
				case 0: return new Checkpoint();
				case 1:
					var lastItem = lastUpdates.ElementAt(0);
					return new Checkpoint(lastItem.Version, lastItem.LastUpdated);
				default:
					// On timestamp ties, the item created most recently wins, and the lowest
					// internal key breaks any remaining tie. For example, three items share
					// LastUpdated and two share the latest Created: the one with the smaller
					// InternalKey gives the checkpoint.
					var lastItems = lastUpdates.OrderByDescending(item => item.Created).ThenBy(item => item.InternalKey).ToList();
					return new Checkpoint(lastItems[0].Version, lastItems[0].LastUpdated);
			}
		}


		/// <summary>
		/// Removes all items for a given partition.
		/// </summary>
		/// <param name="partition">The partiton to delete. If null or "*" all items are removed.</param>
		protected virtual void RemovePartitionItems(string partition)
		{
			syncObj.EnterWriteLock();
			try
			{
				// Falls back to a full clear when the collection is not partitioned, for the
				// wildcard, or when the only checkpoint already covers the requested partition.
				if (Definition.Partition == null ||
					partition == null ||
					partition == "*" ||
					(Checkpoints.Count == 1 &&
					PartitionHelper.IsIncluded(Checkpoints.Keys.ElementAt(0), partition))) // For backward compatibility
				{
					Storage.Clear();
					// A full clear also drops soft-deleted items, so nothing is left to subtract.
					_removed = 0;
				}
				else
				{
					// A partition id is dot-separated, one value per partition field, in field
					// order. For example, "A.3" with fields (string, int) matches field0 == "A"
					// and field1 == 3.
					var values = partition.Split('.');
					var query = new CollectionQuery();
					query.Predicates = new List<CollectionQuery.Predicate>(values.Length);
					for (int i = 0, l = values.Length; i < l; i++)
						query.Predicates.Add(new CollectionQuery.Predicate(Definition.Partition.Fields[i].Name, CollectionQuery.Operator.Equal,
							TypeHelper.Parse(Definition.Partition.Fields[i].Type)(values[i])));
					// ToArray takes the results first, so the storage is not changed while its
					// query results are being enumerated.
					foreach (var item in Storage.Query(query).ToArray())
					{
						// A hard-removed item that had been soft-deleted no longer needs to be
						// subtracted from Count.
						if (item.IsDeleted)
							_removed--;
						Storage.Remove(item, _storagePrimarykey);
					}
					//Signal checkpoint reset
					Checkpoints[partition].Reset();
				}
			}
			finally
			{
				syncObj.ExitWriteLock();
			}
		}


		/// <summary>
		/// Returns an enumerable collection of all items belonging to the indentified partition
		/// </summary>
		/// <param name="partition">The partiton id. If null or "*" all the items are returned.</param>
		/// <returns>Items belonging to indentified partition</returns>
		internal virtual IEnumerableByKey<AlignableItem<T>> GetPartitionItems(string partition)
		{
			// The same wildcard rules as RemovePartitionItems: no partitioning, null or "*" return
			// everything in primary key order.
			if (Definition.Partition == null ||
				partition == "*" ||
				partition == null)
				return Storage.EnumerateBy(Storage.Definition.PrimaryKey);

			var values = partition.Split('.');
			// Fewer values than fields is allowed and selects every item whose leading fields
			// match. More values than fields cannot be mapped and throws.
			if (values.Length > Definition.Partition.Fields.Length)
				throw new InvalidPartionException(_logger, Definition.Partition, "Wrong number of values in {0}", partition);

			var query = new CollectionQuery();
			query.Predicates = new List<CollectionQuery.Predicate>(values.Length + 1);
			for (int i = 0, l = values.Length; i < l; i++)
				query.Predicates.Add(new CollectionQuery.Predicate(Definition.Partition.Fields[i].Name, CollectionQuery.Operator.Equal,
					TypeHelper.Parse(Definition.Partition.Fields[i].Type)(values[i])));

			return Storage.Query(query);
		}

		internal IEnumerable<AlignableItem<T>> GetMoreRecentItems(string partition = null, Checkpoint checkpoint = default(Checkpoint))
		{
			syncObj.EnterReadLock();
			try
			{
				var items = GetPartitionItems(partition);
				// A null checkpoint returns every item of the partition. Otherwise an item must
				// have at least the checkpoint version and a strictly later LastUpdated, so an
				// item stamped exactly at the checkpoint time is not returned again.
				return (checkpoint == null)
					? items
					:  items.Where(item => item.Version >= checkpoint.Version && item.LastUpdated > checkpoint.LastUpdated).OrderBy(item => item.LastUpdated);
			}
			finally
			{
				syncObj.ExitReadLock();
			}
		}


		/// <summary>
		/// Initializes the checkpoints, one for each provided partition.
		/// If none is provided, one checkpoint for the wildcard "*" is created, reflecting the state of the entire collection.
		/// </summary>
		/// <param name="partitions">The list of partitions to be added.</param>
		protected virtual void InitializeCheckpoint(string[] partitions)
		{
			syncObj.EnterWriteLock();
			try
			{
				// Reached with a null set only from the main constructor. The secondary
				// constructor always arrives with cloned checkpoints.
				if (Checkpoints == null)
					Checkpoints = new Checkpoints<Checkpoint>();

				if (partitions != null && partitions.Length > 0)
				{
					// Explicit partitions replace the wildcard, because "*" would overlap every
					// partition.
					Checkpoints.Remove("*");
					foreach (var p in partitions)
						if (!Checkpoints.ContainsKey(p))
							Checkpoints.Add(p, Storage.Count == 0
								? new Checkpoint(Checkpoint.NewVersion(), default(DateTime))
								: GetCheckpointFrom(GetPartitionItems(p)));
				}
				else
					if (!Checkpoints.ContainsKey("*"))
					{
						// Any per-partition checkpoints are dropped before the wildcard is added,
						// so the wildcard is never mixed with partition keys.
						Checkpoints.Clear();
						Checkpoints.Add("*", Storage.Count == 0
								? new Checkpoint(Checkpoint.NewVersion(), default(DateTime))
								: GetCheckpointFrom(Storage.EnumerateBy(Storage.Definition.PrimaryKey)));
					}
			}
			finally
			{
				syncObj.ExitWriteLock();
			}
		}

		/// <summary>
		/// Give back the storage primary or secondary key corresponding to the common definition
		/// received in argument.
		/// </summary>
		/// <param name="name">The common definition name</param>
		/// <returns>The storage definition</returns>
		protected KeyDefinition GetStorageKeyDefinition(string name)
		{
			// Maps a user key name to the matching key of the alignable storage definition. An
			// unknown name throws KeyUndefinedException.
			if (name == KeyDefinition.PrimaryKeyName)
				return Storage.Definition.PrimaryKey;
			
			KeyDefinition keydef;
			if (Storage.Definition.Indexes.TryGetValue(name, out keydef))
				return keydef;
			
			throw new KeyUndefinedException(name);
		}
		
		/// <summary>
		/// Creates the event dispatching engine
		/// </summary>
		protected virtual void CreateDispatcher()
		{
			Threading.Dispatcher = EventForwarder.AttachDispatcher(Threading.Context, Name);
			// Dispatcher failures are sent back through this set's own Error event.
			Threading.Dispatcher.Error += (sender, e) => OnError(sender, e.Error);
		}
		

		/// <summary>
		/// Clears the collection.
		/// Clear any local event that may occur during alignment is marked as generated by the indicated agent,
		/// without accepting just the owner which should be used for external clear events.
		/// </summary>
		/// <param name="issuedBy">The owner of the change</param>
		/// <remarks>
		/// This is used coherently with the general design for owner identification even if not all Clear() requests
		/// need owner identification because in a range of situation this leads to a more cohesive and coherent code.
		/// </remarks>
		protected void Clear(string issuedBy)
		{
			if (Storage == null)
				throw new ObjectDisposedException("MessageSet disposed");

			syncObj.EnterWriteLock();
			try
			{
				_logger.WriteDebug("Clearing collection of {0} items", Count);
				// Stored before Storage.Clear so that the Reset events raised during the clear
				// carry this issuer. HandleStorageChanged resets it to null afterwards. Null falls
				// back to the application Owner.
				_clearIssuedBy = issuedBy ?? ISCContext.Application.Parameters["Owner"];
				Storage.Clear();
				// Clearing storage removes soft-deleted items too, so the removed count starts
				// over.
				_removed = 0;
			}
			finally
			{
				syncObj.ExitWriteLock();
			}
		}

		#endregion

		#region Public members

		/// <summary>
		/// Gives back this instance as a message set
		/// </summary>
		/// <returns>This instance</returns>
		public virtual MessageSet<T> AsMessageSet()
		{
			return this;
		}

		#region Storage

		/// <summary>
		/// Triggers underlying storage's specific flush operation
		/// </summary>
		public void Flush()
		{
			if (Storage != null) 
				Storage.Flush();
		}

		/// <summary>
		/// Copies the content of another MessageSet in this one.
		/// </summary>
		/// <remarks>Events are disabled during the copy.</remarks>
		/// <param name="source">The MessageSet from which we'll copy</param>
		/// <exception cref="ISCException">Cannot proceed with the copy since the target's storage is shared</exception>
		public void CopyFrom(MessageSet<T> source)
		{
			if (source == null)
				throw new ArgumentNullException(@"target");
			// A shared storage is refused, because the Clear below would wipe the data of every
			// linked set.
			if (_linksToStorage.IsShared())
				throw new ISCException(@"Cannot proceed with the copy since the target's storage is shared among {0} MessageSet", _linksToStorage.Count);

			syncObj.EnterWriteLock();
			try
			{
				// The handlers are detached so the copy raises no change events and leaves the
				// checkpoints alone. They are attached again before the checkpoints are taken from
				// the source.
				Storage.CollectionChanging -= HandleStorageChanging;
				Storage.CollectionChanged -= HandleStorageChanged;

				Storage.Clear();

				foreach (var item in source.Storage)
					Storage.Add(item);

				_removed = GetRemovedItemCount();

				Storage.CollectionChanging += HandleStorageChanging;
				Storage.CollectionChanged += HandleStorageChanged;

				// Cloned so that later alignment of either set does not move the other's
				// checkpoints.
				Checkpoints = (Checkpoints<Checkpoint>)source.Checkpoints.Clone();
			}
			finally
			{
				syncObj.ExitWriteLock();
			}
		}

		#endregion

		#region Handling of events

		/// <summary>Handle events to be dispatched</summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		internal void HandleError(object sender, PartitionedEventArgs<Exception> e)
		{
			// Only the message of the inner exception is carried into the PartitionedException.
			OnError(sender, new PartitionedException(e.InvolvedPartitions, e.EventPartition, e.Data.Message));
		}

		/// <summary>
		/// Receives storage changing events and forward an external changing event.
		/// </summary>
		/// <param name="sender">The sender of the event (just storage or alignable item typed collections)</param>
		/// <param name="e">Event arguments with a collection of the affected objects and the operation</param>
		/// <remarks>
		/// It is pointless to optimize a single control lookup, since most of the time operation are executed in bulk.
		/// Moreover the most of the complexity of the function is due to the correctness of the alignment algorithm
		/// and not to its performances and so optimizing would just make messier code.
		/// </remarks>
		internal virtual void HandleStorageChanging(object sender, LocalCollectionChangingEventArgs<AlignableItem<T>> e)
		{
			string[] involvedPartitions = null;
			syncObj.EnterWriteLock();
			try
			{
				// A snapshot of the keys is taken under the lock, so partition matching below runs
				// on a consistent list while other threads may add partitions.
				involvedPartitions = Checkpoints.Keys.ToArray();
			}
			finally
			{
				syncObj.ExitWriteLock();
			}

			var partitions = PartitionHelper.GetInvolved(e.Partition, involvedPartitions);
			// A change for a partition with no checkpoint is cancelled and reported as an error
			// rather than applied.
			e.Cancel = partitions == null;
			if (e.Cancel)
			{
				OnError(this, new UnhandledPartitionException(_logger, Checkpoints.Keys.ToArray(), e.Partition));
				return;
			}

			// need to do it here because operation should be set accordingly to scenario
			if (e.Operation == LocalCollectionOperations.Reset)
				e.LastUpdatedBy = _clearIssuedBy;

			// Consumers may cancel. In that case the item version is left unstamped.
			OnCollectionChanging(sender, e);
			if (e.Cancel)
				return;

			// Stamping runs last, only for changes that are going ahead.
			AdjustItemCheckpoint(e, partitions, Checkpoints);
		}

		/// <summary>
		/// Receives storage changed events and forward an external changed event.
		/// </summary>
		/// <param name="sender">The sender of the event (just collection typed as alignable item)</param>
		/// <param name="e">Event arguments with a collection of the affected objects and the operation</param>
		internal virtual void HandleStorageChanged(object sender, LocalCollectionChangedEventArgs<AlignableItem<T>> e)
		{
			// We can not receive a changed event before the partition has been added
			var partitions = PartitionHelper.GetInvolved(e.Partition, Checkpoints.Keys.ToArray());

			// Logged before the lock is taken. partitions[0] relies on the changing handler having
			// already refused unknown partitions.
			_logger.WriteDebug("At item count {0} checkpoint is {1}>{2}", Count, Checkpoints[partitions[0]].Version, Checkpoints[partitions[0]].LastUpdated.Ticks);
			syncObj.EnterWriteLock();
			try
			{
				switch (e.Operation)
				{
					case LocalCollectionOperations.Add:
					case LocalCollectionOperations.Replace:
					case LocalCollectionOperations.Remove:
					{
						var item = e.Operation == LocalCollectionOperations.Remove ? e.OldItem : e.NewItem;
						// The checkpoint follows the item's stamped version. For example, with the
						// checkpoint at 7, an Add keeps 7 and a Remove, stamped 8 in
						// AdjustItemCheckpoint, moves the checkpoint to 8.
						Checkpoints[partitions[0]].Set(item.Version, item.LastUpdated);
						break;
					}
					case LocalCollectionOperations.Reset:
					{
						// apply a new fresh version
						var version = Checkpoint.NewVersion();
						var now = DateTime.UtcNow;
						foreach (var partition in partitions)
							Checkpoints[partition].Set(version, now);
						e.LastUpdatedBy = _clearIssuedBy;
						// Reset here so that a later Reset that does not come from Clear(string)
						// does not pick up a stale issuer.
						_clearIssuedBy = null;
						break;
					}
				}
			}
			finally
			{
				syncObj.ExitWriteLock();
			}

			// Took advantage of storage versioning: all new items will have the highest (last) version
			OnCollectionChanged(sender, e);
		}

		/// <summary>
		/// Raises a message collection Error event.
		/// </summary>
		/// <param name="sender">The event sender</param>
		/// <param name="ex">The raised exception</param>
		internal virtual void OnError(object sender, Exception ex)
		{
			EventForwarder.Forward(Threading.Dispatcher, Error, sender, new ErrorEventArgs(ex), _logger, "MessageSet.Error");
		}

		/// <summary>
		/// Raises a message collection Changing event
		/// </summary>
		/// <param name="sender">The event sender</param>
		/// <param name="e">Arguments including affected items and change operation</param>
		internal virtual void OnCollectionChanging(object sender, LocalCollectionChangingEventArgs<AlignableItem<T>> e)
		{
			if (CollectionChanging == null)
				return;

			// A null dispatcher is passed in Synchronous mode. Otherwise forwarding goes through
			// the threading dispatcher.
			var raiser = NotificationMode == CollectionNotificationMode.Synchronous ? null : Threading.Dispatcher;

			LocalCollectionChangingEventArgs<T> args = null;
			switch (e.Operation)
			{
				case LocalCollectionOperations.Add:
					// Soft-deleted items are hidden from consumers, so adding an item already
					// marked deleted raises nothing.
					if (!e.NewItem.IsDeleted)
						EventForwarder.Forward(raiser, CollectionChanging, sender, args = new LocalCollectionChangingEventArgs<T>(
																			e.Partition,
																			e.Operation,
																			e.NewItem.Content,
																			e.NewItem.Created, e.NewItem.CreatedBy,
																			e.NewItem.LastUpdated, e.NewItem.LastUpdatedBy,
																			e.NewItem.Changes), 
																			_logger, "MessageSet.CollectionChanging");
					break;
				case LocalCollectionOperations.Remove:
					if (!e.OldItem.IsDeleted)
						EventForwarder.Forward(raiser, CollectionChanging, sender, args = new LocalCollectionChangingEventArgs<T>(
																			e.Partition,
																			e.Operation,
																			e.OldItem.Content,
																			e.OldItem.Created, e.OldItem.CreatedBy,
																			e.OldItem.LastUpdated, e.OldItem.LastUpdatedBy,
																			e.OldItem.Changes), 
																			_logger, "MessageSet.CollectionChanging");
					break;
				case LocalCollectionOperations.Reset:
					EventForwarder.Forward(raiser, CollectionChanging, sender, args = new LocalCollectionChangingEventArgs<T>(
																		e.Partition,
																		e.Operation,
																		e.LastUpdatedBy), 
																		_logger, "MessageSet.CollectionChanging");
					break;
				case LocalCollectionOperations.Replace:
					// NOTE following semantic it would be possible to send a Remove event instead of replace in some special cases
					if (e.NewItem.IsDeleted  && !e.OldItem.IsDeleted)
						EventForwarder.Forward(raiser, CollectionChanging, sender, args = new LocalCollectionChangingEventArgs<T>(
																			e.Partition,
																			LocalCollectionOperations.Remove,
																			e.NewItem.Content,
																			e.NewItem.Created, e.NewItem.CreatedBy,
																			e.NewItem.LastUpdated, e.NewItem.LastUpdatedBy,
																			e.NewItem.Changes), 
																			_logger, "MessageSet.CollectionChanging");
					else if (!e.NewItem.IsDeleted)
						EventForwarder.Forward(raiser, CollectionChanging, sender, args = new LocalCollectionChangingEventArgs<T>(
																			e.Partition,
																			LocalCollectionOperations.Replace,
																			e.NewItem.Content, e.OldItem.Content,
																			e.NewItem.Created, e.NewItem.CreatedBy,
																			e.NewItem.LastUpdated, e.NewItem.LastUpdatedBy,
																			e.NewItem.Changes), 
																			_logger, "MessageSet.CollectionChanging");
					break;
			}
			// Cancellation is passed back only when an event was actually raised. Args stays null
			// for the hidden cases above.
			e.Cancel = args != null && args.Cancel;
		}


		/// <summary>
		/// Raises a message collection Changed event
		/// </summary>
		/// <param name="sender">The event sender</param>
		/// <param name="e">Arguments including affected items and change operation</param>
		internal virtual void OnCollectionChanged(object sender, LocalCollectionChangedEventArgs<AlignableItem<T>> e)
		{
			if (CollectionChanged == null)
				return;
			var raiser = NotificationMode == CollectionNotificationMode.Synchronous ? null : Threading.Dispatcher;
			switch (e.Operation)
			{
				case LocalCollectionOperations.Add:
					if (!e.NewItem.IsDeleted)
						EventForwarder.Forward(raiser, CollectionChanged, sender,
						                       new LocalCollectionChangedEventArgs<T>(e.Partition,
						                                                              e.Operation,
						                                                              e.NewItem.Content,
						                                                              e.NewItem.Created, e.NewItem.CreatedBy,
						                                                              e.NewItem.LastUpdated, e.NewItem.LastUpdatedBy,
						                                                              e.NewItem.Changes), 
																					  _logger, "MessageSet.CollectionChanged");
					break;
				case LocalCollectionOperations.Remove:
					if (!e.OldItem.IsDeleted)
						EventForwarder.Forward(raiser, CollectionChanged, sender,
						                       new LocalCollectionChangedEventArgs<T>(e.Partition,
						                                                              e.Operation,
						                                                              e.OldItem.Content,
						                                                              e.OldItem.Created, e.OldItem.CreatedBy,
						                                                              e.OldItem.LastUpdated, e.OldItem.LastUpdatedBy,
						                                                              e.OldItem.Changes), 
																					  _logger, "MessageSet.CollectionChanged");
					break;
				case LocalCollectionOperations.Reset:
					EventForwarder.Forward(raiser, CollectionChanged, sender,
					                       new LocalCollectionChangedEventArgs<T>(e.Partition, e.Operation, e.LastUpdatedBy), 
										   _logger, "MessageSet.CollectionChanged");
					break;
				case LocalCollectionOperations.Replace:
					// A Replace that changes the primary key is only logged. The event is still
					// raised.
					if (e.NewItem.Content.GetKeyValues(Definition.PrimaryKey).CompareTo(e.OldItem.Content.GetKeyValues(Definition.PrimaryKey)) != 0)
						_logger.WriteError("Different key in Replace: new {0} --> old {1}", e.NewItem.Content.GetKeyValues(Definition.PrimaryKey), e.OldItem.Content.GetKeyValues(Definition.PrimaryKey));
					if (e.NewItem.IsDeleted  && !e.OldItem.IsDeleted)
						EventForwarder.Forward(raiser, CollectionChanged, sender, 
											   new LocalCollectionChangedEventArgs<T>(e.Partition, LocalCollectionOperations.Remove, e.NewItem.Content, 
											                                          e.NewItem.Created, e.NewItem.CreatedBy, 
											                                          e.NewItem.LastUpdated, e.NewItem.LastUpdatedBy, 
											                                          e.NewItem.Changes), 
											   _logger, "MessageSet.CollectionChanged");
					else if (!e.NewItem.IsDeleted)
						EventForwarder.Forward(raiser, CollectionChanged, sender,
						                       new LocalCollectionChangedEventArgs<T>(e.Partition,
						                                                              e.Operation,
						                                                              e.NewItem.Content, e.OldItem.Content,
						                                                              e.NewItem.Created, e.NewItem.CreatedBy,
						                                                              e.NewItem.LastUpdated, e.NewItem.LastUpdatedBy,
						                                                              e.NewItem.Changes), 
																					  _logger, "MessageSet.CollectionChanged");
					break;
			}
		}

		#endregion

		#region Public properties

		/// <summary>
		/// The collection unique name.
		/// </summary>
		/// <value>Constructed string</value>
		[Monitorable("Name", "The collection's unique name", MonitorLevelTypes.Framework, "Framework.Collection.CollectionName")]
		internal string Name { get; private set; }
		
		/// <summary>
		/// The collection's static data.
		/// </summary>
		[Monitorable("CollectionInformation", "The collection's information", MonitorLevelTypes.Framework, "Framework.Collection.CollectionInformation")]
		internal CollectionInformation Collection { get; private set; }
		
		/// <summary>
		/// The collection's threading information.
		/// </summary>
		[Monitorable("CollectionThreading", "The collection's threading", MonitorLevelTypes.Framework, "Framework.Collection.Threading")]
		public virtual ThreadingInformation Threading { get; private set; }

		/// <summary>
		/// Statistics about the message set's status and activity.
		/// </summary>
		[Monitorable("Statistics", "The message set's statistics", MonitorLevelTypes.Framework, "Framework.Collection.Statistics")]
		public MessageSetStatistics<T> Statistics { get; protected set; }

		#endregion

		#region ICollection<AlignableItem<T>>

		/// <summary>
		/// The object defining the collection as specified by the user.
		/// </summary>
		public CollectionDefinition Definition { get; private set; }

		/// <summary>
		/// Whether collection notification is deferr.
		/// </summary>
		public virtual CollectionNotificationMode NotificationMode { get; set; }

		/// <summary>
		/// Number of items currently held by the collection
		/// </summary>
		[Monitorable("Count", "Number of items in the collection", MonitorLevelTypes.Framework, "Framework.Collection.Count")]
		public virtual int Count
		{
			get
			{
				if (Storage == null)
					throw new ObjectDisposedException(@"MessageSet disposed");
				// Soft-deleted items stay in storage, so they are subtracted. For example, 10
				// stored items with 3 soft-deleted gives a Count of 7.
				return Storage.Count - _removed;
			}
		}

		public FormerStorageStatus FormerStorageFate { get; private set; }

		/// <summary>
		/// Notifies errors occurred in the collection
		/// </summary>
		public event EventHandler<ErrorEventArgs> Error;

		/// <summary>
		/// Notifies local changes to consumer
		/// </summary>
		public event EventHandler<LocalCollectionChangingEventArgs<T>> CollectionChanging;

		public virtual event EventHandler<LocalCollectionChangedEventArgs<T>> CollectionChanged;

		public class Iterator : IEnumerator<T>
		{
			private IEnumerator<AlignableItem<T>> _enumerator;

			internal Iterator(MessageSet<T> collection, IEnumerableByKey<AlignableItem<T>> items)
			{
				// The collection argument is not used. Iteration only unwraps each alignable item
				// to its Content.
				_enumerator = items.GetEnumerator();
			}

			#region IEnumerator<AlignableItem<T>>

			T IEnumerator<T>.Current
			{
				get { return _enumerator.Current.Content; }
			}

			#endregion

			#region IEnumerator

			public bool MoveNext()
			{
				return _enumerator.MoveNext();
			}

			public void Reset()
			{
				_enumerator.Reset();
			}

			public object Current
			{
				get { return _enumerator.Current.Content; }
			}

			#endregion

			#region IDisposable

			public void Dispose()
			{
				_enumerator.Dispose();
			}

			#endregion
		}

		public class Enumerable : IEnumerableByKey<T>
		{
			private MessageSet<T> _collection;
			private IEnumerableByKey<AlignableItem<T>> _items;
			private KeyDefinition _key;

			public Enumerable(MessageSet<T> collection, KeyDefinition key)
			{
				_collection = collection;
				_key = key;

				var query = new CollectionQuery();
				// Soft-deleted items, which have a negative internal key, are filtered out.
				query.Predicates.Add(_nonRemovedItems);
				var segments = _key.Segments;
				var orders = new CollectionQuery.ResultOrder[segments.Count];
				// One sort order per key segment, kept in the key's own segment order and
				// direction.
				for (int i = 0, l = orders.Length; i < l; i++)
					orders[i] = new CollectionQuery.ResultOrder(segments[i].Field.Name, segments[i].Order);
				query.Orders = orders;

				_collection.syncObj.EnterReadLock();
				try
				{
					_items = _collection.Storage.Query(query);
				}
				finally
				{
					_collection.syncObj.ExitReadLock();
				}
			}

			public Enumerable(MessageSet<T> collection, CollectionQuery query)
			{
				_collection = collection;
				_key = collection.Definition.PrimaryKey;
				// The query is checked against the user definition unless it was already marked as
				// checked.
				if (!query.Checked) CollectionQuery.CheckQueryConsistency(collection.Definition, query);
				// The soft-delete filter is added to the caller's own query object.
				query.Predicates.Add(_nonRemovedItems);

				_collection.syncObj.EnterReadLock();
				try
				{
					_items = _collection.Storage.Query(query);
				}
				finally
				{
					_collection.syncObj.ExitReadLock();
				}
			}

			public T ElementAt(int index)
			{
				if (index < 0 || index > _items.CountItems)
					throw new ArgumentOutOfRangeException("index");
				_collection.syncObj.EnterReadLock();
				try
				{
					return _items.ElementAt(index).Content;
				}
				finally
				{
					_collection.syncObj.ExitReadLock();
				}
			}

			public KeyValues KeyAt(int index, KeyDefinition key)
			{
				if (index < 0 || index > _items.CountItems)
					throw new ArgumentOutOfRangeException("index");
				_collection.syncObj.EnterReadLock();
				try
				{
					// The user key is mapped to the storage key to locate the row, then values are
					// read back with the user key.
					return _items.KeyAt(index, _collection.GetStorageKeyDefinition(key.Name)).GetKeyValues(key);
				}
				finally
				{
					_collection.syncObj.ExitReadLock();
				}
			}

			public int CountItems
			{
				get { return _items.CountItems; }
			}

			public object Min(FieldDefinition field)
			{
				return _items.Min(field);
			}

			public object Max(FieldDefinition field)
			{
				return _items.Max(field);
			}

			#region IEnumerable<T>

			public IEnumerator<T> GetEnumerator()
			{
				return new Iterator(_collection, _items);
			}

			#endregion

			#region IEnumerable

			System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
			{
				return new Iterator(_collection, _items);
			}

			#endregion
		}

		/// <summary>
		/// Provides a default IEnumerator behaviour indexed on collection's primary key.
		/// Iteration is driven by internal key since AlignableItems may not be stored ordered by primary key.
		/// </summary>
		/// <returns>Collection indexer</returns>
		public virtual IEnumerator<T> GetEnumerator()
		{
			if (Storage == null)
				throw new ObjectDisposedException("MessageSet disposed");

			return new Enumerable(this, Definition.PrimaryKey).GetEnumerator();
		}

		/// <summary>
		/// Provides a default IEnumerable behaviour indexed on collection's primary key.
		/// Iteration is driven by internal key since AlignableItems may not be stored ordered by primary key.
		/// </summary>
		/// <returns>Collection indexer</returns>
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			if (Storage == null)
				throw new ObjectDisposedException("MessageSet disposed");

			return new Enumerable(this, Definition.PrimaryKey).GetEnumerator();
		}

		/// <summary>
		/// Iterates through this collection by a key custom sorting.
		/// </summary>
		/// <param name="key">A key definition with the custom sorting</param>
		/// <returns>A rewindable ordered enumerator</returns>
		public virtual IEnumerableByKey<T> EnumerateBy(KeyDefinition key)
		{
			return new Enumerable(this, key);
		}

		/// <summary>
		/// Searches the item to be set and if found updates it with the new one.
		/// If not found a new one is created into the collection. The behaviour is
		/// smiliar to an UPSERT in SQL.
		/// </summary>
		/// <param name="item">The item to be set. If found this is used to update
		/// otherwise is used to create a new one into the collection.</param>
		/// <param name="key">A key definition from this message set definition.
		/// The first time in which the collection contains two or more items
		/// with the same value indexed by this key, an exception is raised.</param>
		public virtual void Set(T item, KeyDefinition key = null)
		{
			// Searching by the item itself makes this an upsert on the chosen key.
			Set(item, item, 0, key);
		}

		/// <summary>
		/// Searches and updates item with the new one.
		/// If previous item is not found, a new one is added to the collection.
		/// </summary>
		/// <param name="searchItem">The item to be searched</param>
		/// <param name="item">The item to be set</param>
		/// <param name="key">A key definition from this message set definition.
		/// The first time in which the collection contains two or more items
		/// with the same value indexed by this key, an exception is raised.</param>
		public virtual void Set(T searchItem, T item, KeyDefinition key = null)
		{
			Set(searchItem, item, 0, key);
		}

		/// <summary>Set items exposing for testing workaround</summary>
		/// <param name="searchItem"></param>
		/// <param name="item"></param>
		/// <param name="changes"></param>
		/// <param name="key"></param>
		internal virtual void Set(T searchItem, T item, int changes, KeyDefinition key = null)
		{
			if (Storage == null)
				throw new ObjectDisposedException("MessageSet disposed");
			if (searchItem == null)
				throw new ArgumentNullException("searchItem");
			if (item == null)
				throw new ArgumentNullException("item");
			if (key == null)
				key = Definition.PrimaryKey;

			bool updated = false;
			syncObj.EnterWriteLock();
			try
			{
				_logger.WriteDebug("Setting Item");
				var candidate = AlignableItem<T>.GetSearcher(searchItem, key);
				var newItem = new AlignableItem<T>(item, AlignableItem<T>.SearcherAim.Update, DateTime.UtcNow, ISCContext.Application.Parameters["Owner"], changes, key);
				// Update is tried first. Only when no stored item matches is a new item added,
				// stamped with the current UTC time and the application Owner.
				updated = Storage.Update(candidate, newItem, GetStorageKeyDefinition(key.Name));
				if (!updated)
					Storage.Add(new AlignableItem<T>(item, DateTime.UtcNow, ISCContext.Application.Parameters["Owner"], changes));
			}
			finally
			{
				syncObj.ExitWriteLock();
			}
		}

		/// <summary>
		/// Remove from underlying storage the specified item, seraching it using the
		/// given key. Remove is performed as soft deletion, this is, any other
		/// deleted item at the end of Remove call can be recovered using Set().
		/// </summary>
		/// <param name="item">The item to remove, partially filled, since only the container class structure
		/// needs to be valorized (excluded any read only field of internal stuff); this allows
		/// to provide only the required information to search for and destroy an item.</param>
		/// <param name="key">The key selector to use in order to search for the required
		/// item given the item to remove. The chosen key must proper uniquely identify
		/// the item and with simple (to seek and to search) index. Indexes not found in
		/// collection definition throw an exception. If not specified the primary index
		/// is used for the removal operation.</param>
		/// <returns>True if item was found and removed, false otherwise</returns>
		internal virtual bool SoftRemove(T searchItem, int changes, KeyDefinition key = null)
		{
			if (Storage == null)
				throw new ObjectDisposedException("MessageSet disposed");
			if (searchItem == null)
				throw new ArgumentNullException("searchItem");
			if (key == null)
				key = Definition.PrimaryKey;

			var result = false;
			syncObj.EnterWriteLock();
			try
			{
				_logger.WriteDebug("Removing Item");
				var candidate = AlignableItem<T>.GetSearcher(searchItem, key);
				// Soft deletion is an update with the Remove aim, so the item stays in storage and
				// a later Set can bring it back.
				var newItem = new AlignableItem<T>(searchItem, AlignableItem<T>.SearcherAim.Remove, DateTime.UtcNow, ISCContext.Application.Parameters["Owner"], changes, key);
				result = Storage.Update(candidate, newItem, GetStorageKeyDefinition(key.Name));
				// Counted only when an item was found, so Count drops by one per item actually
				// marked.
				if (result)
					_removed++;
			}
			finally
			{
				syncObj.ExitWriteLock();
			}
			return result;
		}
		/// <summary>
		/// Remove from underlying storage the specified item, seraching it using the
		/// given key. Remove is performed as soft deletion, this is, any other
		/// deleted item at the end of Remove call can be recovered using Set().
		/// </summary>
		/// <param name="searchItem">The item to remove, partially filled, since only the container class structure
		/// needs to be valorised (excluded any read only field of internal stuff); this allows
		/// to provide only the required information to search for and destroy an item.</param>
		/// <param name="key">The key selector to use in order to search for the required
		/// item given the item to remove. The chosen key must proper uniquely identify
		/// the item and with simple (to seek and to search) index. Indexes not found in
		/// collection definition throw an exception. If not specified the primary index
		/// is used for the removal operation.</param>
		/// <returns>True if item was found and removed, false otherwise</returns>
		public virtual bool SoftRemove(T searchItem, KeyDefinition key = null)
		{
			return SoftRemove(searchItem, 0, key);
		}

		/// <summary>
		/// Adds a *new* item to a message set. If the set already contains a version of this item, event is generated
		/// with kind Add too and there isn't notification of replacement.
		/// </summary>
		/// <param name="item">The item to be added</param>
		/// <remarks>The item created will be marked with current date and time and no change mark</remarks>
		public virtual void Add(T item)
		{
			if (Storage == null)
				throw new ObjectDisposedException("MessageSet disposed");
			if (item == null)
				throw new ArgumentNullException("item");

			syncObj.EnterWriteLock();
			try
			{
				_logger.WriteDebug("Adding Item");
				// Add never looks for an existing item first. The storage decides what happens to
				// a duplicate key.
				Storage.Add(new AlignableItem<T>(item, DateTime.UtcNow, ISCContext.Application.Parameters["Owner"], 0));
			}
			finally
			{
				syncObj.ExitWriteLock();
			}
		}

		/// <summary>
		/// Clears the message set
		/// </summary>
			public virtual void Clear()
			{
				Clear(ISCContext.Application.Parameters["Owner"]);
			}

		/// <summary>
		/// Remove permanently from underlying storage the specified item, seraching it using the
		/// given key. Remove is performed as hard deletion, this is any other soft deleted 
		/// items at the end of Remove call cannot be recovered using Set().
		/// </summary>
		/// <param name="searchItem">The item to remove, partially filled, since only the container class structure
		/// needs to be valorized (excluded any read only field of internal stuff); this allows
		/// to provide only the required information to search for and destroy an item.</param>
		/// <param name="key">The key selector to use in order to search for the required
		/// item given the item to remove. The chosen key must proper uniquely identify
		/// the item and with simple (to seek and to search) index. Indexes not found in
		/// collection definition throw an exception. If not specified the primary index
		/// is used for the removal operation.</param>
		/// <returns>True if item was found and removed, false otherwise</returns>
		public virtual bool Remove(T searchItem, KeyDefinition key = null)
		{
			if (Storage == null)
				throw new ObjectDisposedException("MessageSet disposed");
			if (searchItem == null)
				throw new ArgumentNullException("searchItem");

			if (key == null)
				key = Definition.PrimaryKey;
			var result = false;
			syncObj.EnterWriteLock();
			try
			{
				_logger.WriteDebug("Destroying Item");
				// A hard delete: the searcher is built with the Searcher aim and the storage row
				// is removed.
				result = Storage.Remove(new AlignableItem<T>(searchItem, AlignableItem<T>.SearcherAim.Searcher, DateTime.UtcNow, ISCContext.Application.Parameters["Owner"], 0, key), GetStorageKeyDefinition(key.Name));
			}
			finally
			{
				syncObj.ExitWriteLock();
			}
			return result;
		}

		/// <summary>
		/// Checks if this collection matches for equality the specified item. 
		/// The key used to match must be a key of the collection items and must be
		/// a primary key in this collection as defined by the collection's definition.
		/// </summary>
		/// <param name="searchItem">The item to check</param>
		/// <param name="key">The key to check or null to specify 
		/// the default primary key in the collection definition</param>
		/// <returns>True is the item has equal content as apparently marked deleted (not returned in standard queries)</returns>
		public virtual bool Contains(T searchItem, KeyDefinition key = null)
		{
			if (Storage == null)
				throw new ObjectDisposedException("MessageSet disposed");
			if (searchItem == null)
				throw new ArgumentNullException("searchItem");

			if (key == null)
				key = Definition.PrimaryKey;

			syncObj.EnterReadLock();
			try
			{
				// The lookup goes straight to storage without the soft-delete filter.
				return Storage.Contains(AlignableItem<T>.GetSearcher(searchItem, key), GetStorageKeyDefinition(key.Name));
			}
			finally
			{
				syncObj.ExitReadLock();
			}
		}

		public IEnumerable<KeyValues> GetAllKeys(KeyDefinition key)
		{
			return Storage.EnumerateBy(key).Where(item => item.InternalKey == 0).Select(item => item.GetKeyValues(key));
		}

		/// <summary>
		/// Retrieve stored message from underlying storage given the unique key lookup specified
		/// </summary>
		/// <param name="searchItem">The item to be searched, partially filled, since only the container class structure
		/// needs to be valorized (excluded any read only field of internal stuff); this allows
		/// to provide only the required information to search for and destroy an item.</param>
		/// <param name="key">The key to check or null to specify the default primary key in the collection definition</param>
		/// <returns>The message found</returns>
		/// <exception cref="ItemNotFoundException"/>
		public virtual T GetItem(T searchItem, KeyDefinition key = null)
		{
			if (Storage == null)
				throw new ObjectDisposedException("MessageSet disposed");
			if (searchItem == null)
				throw new ArgumentNullException("searchItem");

			if (key == null)
				key = Definition.PrimaryKey;

			AlignableItem<T> found = null;
			syncObj.EnterReadLock();
			try
			{
				found = Storage.GetItem(AlignableItem<T>.GetSearcher(searchItem, key), GetStorageKeyDefinition(key.Name));
			}
			finally
			{
				syncObj.ExitReadLock();
			}

			// Dereferences the found item, so it relies on the storage throwing when nothing
			// matches.
			return found.Content;
		}

		/// <summary>
		/// Attempts to retrieve a stored message from the underlying storage given the unique key lookup specified.
		/// </summary>
		/// <param name="searchItem">The item to be searched, partially filled, since only the container class structure
		/// needs to be valorized (excluded any read only field of internal stuff); this allows
		/// to provide only the required information to search for and destroy an item.</param>
		/// <param name="key">The key to check or null to specify the default primary key in the collection definition</param>
		/// <param name="foundItem">Variable set tothe message found, if any, or null</param>
		/// <returns>True if the item was found, false otherwise</returns>
		/// <exception cref="ItemNotFoundException"/>
		public virtual bool TryGetItem(T searchItem, out T foundItem, KeyDefinition key = null)
		{
			if (Storage == null)
				throw new ObjectDisposedException("MessageSet disposed");
			if (searchItem == null)
				throw new ArgumentNullException("searchItem");

			if (key == null)
				key = Definition.PrimaryKey;

			AlignableItem<T> found = null;
			bool result = false;
			syncObj.EnterReadLock();
			try
			{
				result = Storage.TryGetItem(AlignableItem<T>.GetSearcher(searchItem, key), out found, GetStorageKeyDefinition(key.Name));
			}
			finally
			{
				syncObj.ExitReadLock();
			}

			// foundItem is null whenever the lookup fails.
			foundItem = !result ? null : found.Content;
			return result;
		}

		///<summary>
		///Attempts to retrieve a stored message from the underlying storage given the unique key lookup specified.
		///</summary>
		///<param name="searchItem">The item to be searched, partially filled, since only the container class structure
		///needs to be valorized (excluded any read only field of internal stuff); this allows
		///to provide only the required information to search for and destroy an item.</param>
		///<param name="key">The key to check or null to specify the default primary key in the collection definition</param>
		///<param name="foundItem">Variable set tothe message found, if any, or null</param>
		///<remarks>Use the version TryGetItem(T searchItem, out T foundItem, KeyDefinition key = null) </remarks>
		///<returns>True if the item was found, false otherwise</returns>
		///<exception cref="ItemNotFoundException"/>
		[Obsolete("Use TryGetItem(T searchItem, out T foundItem, KeyDefinition key = null) instead.")]
		public virtual bool TryGetItem(T searchItem, KeyDefinition key, out T foundItem)
		{
			if (Storage == null)
				throw new ObjectDisposedException("MessageSet disposed");
			if (searchItem == null)
				throw new ArgumentNullException("searchItem");
			return TryGetItem(searchItem, out foundItem, key);
		}

		/// <summary>
		/// Updates an element of the collection with a new value
		/// </summary>
		/// <param name="searchItem">The item to be searched</param>
		/// <param name="newItem">The item to be set</param>
		/// <param name="key">The key definition to be used to find the 
		/// item to be updated.</param>
		/// <returns>True if the element was updated, otherwise false</returns>
		public virtual bool Update(T searchItem, T newItem, KeyDefinition key = null)
		{
			if (Storage == null)
				throw new ObjectDisposedException("MessageSet disposed");
			if (searchItem == null)
				throw new ArgumentNullException("searchItem");
			if (newItem == null)
				throw new ArgumentNullException("newItem");
			if (key == null)
				key = Definition.PrimaryKey;

			var result = false;
			syncObj.EnterWriteLock();
			try
			{
				_logger.WriteDebug("Updating Item");
				var candidate = AlignableItem<T>.GetSearcher(searchItem, key);
				var item = new AlignableItem<T>(newItem, AlignableItem<T>.SearcherAim.Update, DateTime.UtcNow, ISCContext.Application.Parameters["Owner"], 0, key);
				result = Storage.Update(candidate, item, GetStorageKeyDefinition(key.Name));
			}
			finally
			{
				syncObj.ExitWriteLock();
			}
			return result;
		}

		#endregion

		#region Disposable

		/// <summary>
		/// IDisposable implementation
		/// </summary>
		/// <param name="disposing">True if Dispose is being invoked explicitly</param>
		public virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				ISCContext.Monitoring.Remove(this);

				if (Storage != null)
				{
					// Every instance unsubscribes its own handlers, even when the storage lives on
					// for other linked sets.
					Storage.CollectionChanging -= HandleStorageChanging;
					Storage.CollectionChanged -= HandleStorageChanged;
				}

				// Only the last linked set disposes the shared threading and storage. Others just
				// drop their link.
				if (_linksToStorage.Sub() == 0)
				{
					if (Threading != null) Threading.Dispose();

					if (Storage != null) Storage.Dispose();
					Storage = null;
				}

				// Checkpoints belong to this instance alone, since they were cloned, so they are
				// always cleared.
				if (Checkpoints != null)
					Checkpoints.Clear();

				Checkpoints = null;
			}
		}

		/// <summary>
		/// Disposes all resources uspersising message set instance and all dipendant ones
		/// </summary>
		public virtual void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Finalizer
		/// </summary>
		~MessageSet()
		{
			// Passing false does nothing. Managed resources are released only through an explicit
			// Dispose.
			Dispose(false);
		}

		#endregion
		#endregion
	}
}
