/*
 * Keeps a set of items replicated among peer services, each peer named by a relevance. While the
 * service is active, local writes are not applied directly: they are cached in `_cachedItems` and
 * sent as shared commands stamped "owner@relevance" through the conflict manager. Commands come
 * back, from this peer or others, into `Perform(ICommand)`, which checks change counters under
 * ConsistentWrites, writes the storage and drops the cached copy. When a peer attaches, a
 * per-relevance `Aligner.Receiver` sends that peer's `Aligner.Master` the checkpoints held here,
 * and the master streams back every item newer than them. While that runs, the peer's commands are
 * deferred and replayed when the alignment stops. Storage change events keep the per-owner,
 * per-partition checkpoints current, and the `syncObj` reader/writer lock orders alignment against
 * command execution.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lanrilin.Framework.ISC.Core;
using Lanrilin.Framework.ISC.Core.Threading;
using Lanrilin.Framework.ISC.Data.Collections.Command;
using Lanrilin.Framework.ISC.Data.Collections.Remote;
using Lanrilin.Framework.ISC.Data.Collections.Statistics;
using Lanrilin.Framework.ISC.Data.Command;
using Lanrilin.Framework.ISC.Data.Shared;
using Lanrilin.Framework.ISC.Messaging;
using Lanrilin.Framework.ISC.Messaging.Locator;
using Lanrilin.Framework.ISC.Messaging.Runtime;
using Lanrilin.Framework.ISC.Messaging.Runtime.Connectables;
using Lanrilin.Framework.ISC.Messaging.Runtime.Services;
using Lanrilin.Framework.Monitoring;
using Lanrilin.Framework.Monitoring.Exposers;
using Lanrilin.Framework.ISC.Data.Structure;
using Lanrilin.Framework.ISC.Data.Collections.Structure;
using Lanrilin.Framework.ISC.Storage;


#region Class Collections.SharedObservedSet

namespace Lanrilin.Framework.ISC.Data.Collections
{
	/// <summary>
	/// Items must be messages and storables with a parameterless constructor. Storage holds them
	/// wrapped in `AlignableItem&lt;T&gt;`, which carries version, timestamp, last updater, change
	/// counter and a deleted flag.
	/// </summary>
	public class SharedObservedSet<T> : ObservedSet<T>
		where T : class, IMessage, IStorable, new()
    {
		#region Properties
        private bool _isAutomaticallyReconnecting = false;
		private ILocator _locator;
		private bool _alignmentItem = false;

	    private Dictionary<KeyValues, T> _cachedItems = new Dictionary<KeyValues, T>();
		private AlignableItem<T> _alignedRemovedData;

		private int _isAligned = 0;
        public ConflictResolutionOptions ResolutionMethod
		{
			// Kept by the conflict manager. ConsistentWrites enables the change counters and the
			// checks in `IsPerformable`; NoDetect suppresses `ConflictResolved` events in
			// `OnConflictResolved`.
			get { return _conflictManager.ResolutionMethod; }
			set { _conflictManager.ResolutionMethod = value; }
		}
		public string Relevance
		{
			// This peer's relevance. It is the suffix of every "owner@relevance" stamp, the `Me`
			// sent in alignment queries, and the value `Perform` compares against to recognise
			// this peer's own commands.
			get { return _conflictManager.Relevance; }
			set { _conflictManager.Relevance = value; }
		}
		public bool IsAligned { get { return _isAligned == 0; } }

		private Dictionary<string, SharedPeerStatus> _peerStatus = new Dictionary<string, SharedPeerStatus>();
		public Dictionary<string, SharedPeerStatus> PeerStatus
		{
			get
			{
				// Returns a snapshot taken under the same lock the status handlers use, so callers
				// can enumerate it while peers attach, align or fail.
				Dictionary<string, SharedPeerStatus> copy = new Dictionary<string, SharedPeerStatus>();
				lock (_peerStatus)
				{
					foreach (var pair in _peerStatus) copy.Add(pair.Key, pair.Value);
				}
				return copy;
			}
		}

		private Dictionary<string, Checkpoints<Checkpoint>> _peerCheckpoints = new Dictionary<string, Checkpoints<Checkpoint>>();
		private string _waitingClearIdentifier;

		private Dictionary<string, Aligner.Receiver> _aligners = new Dictionary<string, Aligner.Receiver>();
		private Dictionary<string, Checkpoint> _minorCheckpoints = new Dictionary<string, Checkpoint>();

		[Monitorable("ConflictManager", "The collection's conflict manager", MonitorLevelTypes.Framework, "Framework.ConflictManager")]
		private ConflictManager<SharedCollectionCommand<T>> _conflictManager;
        private object syncObjConflictManager = new object();
		private Aligner.Master _aligner;
		private static TimeSpan _timeDiscrepancyTollerance = new TimeSpan(0, 0, 0, 0, 500);
		internal string InternalSubject;
		#endregion

		#region Structures

		internal class SharedQuery : ISerializable, ICloneable
		{
			/// <summary>
			/// For each owner, the latest version and timestamp per partition that the requester
			/// already holds. The master sends only items beyond these.
			/// </summary>
			internal Dictionary<string, Checkpoints<Checkpoint>> Checkpoints { get; set; }
			internal string Me { get; set; }

			/// <summary>
			/// Reads fields in exactly the order `Serialize` writes them: `Me`, the entry count,
			/// then key and checkpoints for each entry. `i` is the shared read position, advanced
			/// by each call through `ref`.
			/// </summary>
			public void Deserialize(byte[] stream)
			{
				int i = 0;
				Me = ISCContext.Serializer.DeserializeString(stream, ref i);
				Checkpoints = new Dictionary<string, Checkpoints<Checkpoint>>();
				int count = ISCContext.Serializer.DeserializeInt(stream, ref i);
				for (int j = 0; j < count; j++)
				{
					string key = ISCContext.Serializer.DeserializeString(stream, ref i);
					Checkpoints[key] = ISCContext.Serializer.Deserialize(stream, new Checkpoints<Checkpoint>(), ref i);
				}
			}
			/// <summary>
			/// Writes `Me`, the dictionary count and each key/value pair. With two owners in
			/// `Checkpoints`, the stream is `Me`, 2, key1, value1, key2, value2.
			/// </summary>
			public byte[] Serialize()
			{
				var stream = new System.Collections.Generic.List<byte>();

				stream.AddRange(ISCContext.Serializer.Serialize(Me));
				stream.AddRange(ISCContext.Serializer.Serialize(Checkpoints.Count));
				foreach (System.Collections.Generic.KeyValuePair<string, Checkpoints<Checkpoint>> pair in Checkpoints)
				{
					stream.AddRange(ISCContext.Serializer.Serialize(pair.Key));
					stream.AddRange(ISCContext.Serializer.Serialize(pair.Value));
				}

				return stream.ToArray();
			}

			/// <summary>
			/// A shallow copy, so the clone shares the same `Checkpoints` dictionary instance.
			/// </summary>
			public object Clone() { return this.MemberwiseClone(); }
		}
		internal class Aligner
		{
			/// <summary>
			/// The client side of alignment: one instance per attached peer relevance. It connects
			/// to that peer's master aligner and routes connection, item, start, end and failure
			/// events to the owning set's handlers. It also queues that peer's live commands while
			/// an alignment is in progress.
			/// </summary>
			internal class Receiver : IDisposable
			{
				private ILocator _locator;
				private SharedObservedSet<T> _source;
				private bool _aligning = false;
				private InternalQueryClient<SharedQuery, AlignableItem<T>> _client;
				private List<ICommand> _deferred = new List<ICommand>();
				private object syncObj = new object();
				internal Receiver(string scope, string subject, string relevance, AlignableItem<T> prototype, SharedObservedSet<T> source, ILocator locator)
				{
					_locator = locator;
					_source = source;
					// The scope "<InternalScope>_<scope>" and subject "<InternalSubject>/Aligner"
					// match the ones `Master` registers, which is how a receiver finds the peer's
					// service for the same collection.
					_client = new InternalQueryClient<SharedQuery, AlignableItem<T>>(
						string.Format("{0}_{1}", Messaging.Locator.Locator.InternalScope, scope),
						string.Format("{0}/{1}", source.InternalSubject, "Aligner"),
						new[] { relevance }, prototype, ServiceInterface.Query, null, null, _locator);
					_client.Error += source.HandleError;
					_client.Connected += source.HandleAlignerConnected;
					_client.ConnectionFailed += source.HandleAlignerFailed;
					_client.Disconnected += source.HandleAlignerDisconnected;
					_client.Item += source.HandleAlignerItem;
					_client.End += source.HandleAlignerEnd;
					_client.Start += source.HandleAlignerStart;
				}

				internal bool IsAligning()
				{
					lock (syncObj) { return _aligning; }
				}
				/// <summary>
				/// The flag is set under the lock before connecting, so repeated calls connect only
				/// once. From this point `TryDefer` starts queuing the peer's commands.
				/// </summary>
				internal void Start()
				{
					lock (syncObj)
					{
						if (_aligning) return;
						_aligning = true;
					}

					_client.Connect();
				}
				/// <summary>
				/// Clears the flag and takes the queued commands under the lock, then disconnects
				/// and replays them outside it. Because the flag is already false, `Perform`
				/// applies the replayed commands instead of deferring them again. A disconnect
				/// after this is seen by `HandleAlignerDisconnected` as not aligning.
				/// </summary>
				internal void Stop()
				{
					ICommand[] toRun;
					lock (syncObj)
					{
						_aligning = false;
						toRun = _deferred.ToArray();
						_deferred.Clear();
					}
					_client.Disconnect();
					foreach (ICommand item in toRun) _source.Perform(item);
				}
				internal void Query(string relevance, SharedQuery query)
				{
					_client.Query(relevance, query);
				}
				/// <summary>
				/// Returns false when no alignment is running, which tells `Perform` to apply the
				/// command immediately. Otherwise the command is kept for `Stop` to replay in
				/// arrival order.
				/// </summary>
				internal bool TryDefer(ICommand command)
				{
					lock (syncObj)
					{
						if (!_aligning) return false;
						_deferred.Add(command);
						return true;
					}
				}
				public void Dispose()
				{
					InternalQueryClient<SharedQuery, AlignableItem<T>> client;
					lock (syncObj)
					{
						client = _client;
						_client = null;
						if (_deferred != null) _deferred.Clear();
						_deferred = null;
					}
					// Disposed outside the lock, like Stop's Disconnect: the client's Disconnected
					// handler asks IsAligning, which takes it.
					if (client != null) client.Dispose();
				}
			}
			/// <summary>
			/// The service side of alignment: it answers peers' `SharedQuery` requests through
			/// `HandleAlignerQuery`. It is registered with exclusive behaviour on the publish
			/// endpoints given by `Start`.
			/// </summary>
			internal class Master : IDisposable
			{
				private InternalQueryService<SharedQuery, AlignableItem<T>> _service;

				internal Master(string scope, string subject, string relevance, EndpointAddress[] endpoints, SharedObservedSet<T> source, ILocator locator)
				{
					_service = new InternalQueryService<SharedQuery, AlignableItem<T>>(locator,
						string.Format("{0}_{1}", Messaging.Locator.Locator.InternalScope, scope),
						string.Format("{0}/{1}", source.InternalSubject, "Aligner"),
						new[] { relevance }, new SharedQuery(), ServiceInterface.Query, ServiceBehavior.Exclusive, endpoints, null, null);

					_service.Error += source.HandleError;
					_service.QueryReceived += source.HandleAlignerQuery;
				}
				internal void Start() { _service.Start(); }
				internal void Pause() { _service.Pause(); }
				internal void Shutdown(int timeout, bool waitForCompletion = true) { _service.Shutdown(timeout, waitForCompletion); }

				/// <summary>
				/// Locks on the instance and nulls the service, so a second call disposes nothing.
				/// </summary>
				public void Dispose()
				{
					lock (this)
					{
						if (_service != null) _service.Dispose();
						_service = null;
					}
				}
			}
		}
		#endregion

		#region Cosntructors
		public SharedObservedSet(MessageSet<T> master, string scope, string subject, string[] partitions = null, Dictionary<ServiceInterface, EndpointAddress[]> endpoints = null)
			: base(master, scope, subject, partitions, ServiceBehavior.ActiveActive, endpoints)
		{
			// This constructor always throws, so only the CollectionDefinition overloads can build
			// a shared set.
			throw new ISCException("SharedObservedSet cannot be created from other MessageSet");
		}

		#region These two ctors pass the locator to the ctor of the super class
		public SharedObservedSet(CollectionDefinition collectionDefinition, string scope, string subject, string[] partitions = null, string storageType = "memory", string storageIdentifier = null, bool clearStorage = false, Dictionary<ServiceInterface, EndpointAddress[]> endpoints = null, string family = null, IDispatchingContext context = null, ILocator locator = null)
			: base(collectionDefinition, locator == null ? ISCContext.ServiceLocator : locator, scope, subject, partitions, ServiceBehavior.ActiveActive, storageType, storageIdentifier, clearStorage, endpoints, family, context)
		{
			// The base constructor runs first. `Create` then receives the same locator, defaulted
			// to `ISCContext.ServiceLocator` when none is given.
			Create(scope, subject, partitions, endpoints, family, context, locator == null ? ISCContext.ServiceLocator : locator);
		}
		public SharedObservedSet(CollectionDefinition collectionDefinition, string scope, string subject, string[] partitions = null, string storageType = "memory", string storageIdentifier = null, bool clearStorage = false, EndpointAddress[] endpoints = null, string family = null, IDispatchingContext context = null, ILocator locator = null)
			: base(collectionDefinition, locator == null ? ISCContext.ServiceLocator : locator, scope, subject, partitions, ServiceBehavior.ActiveActive, storageType, storageIdentifier, clearStorage, AdjustEndpoints(endpoints), family, context)
		{
			// The endpoint array is adjusted once for the base call and again here, so `Create`
			// sees the same per-interface dictionary as the base.
			Create(scope, subject, partitions, AdjustEndpoints(endpoints), family, context, locator == null ? ISCContext.ServiceLocator : locator);
		}
		#endregion
		private void Create(string scope, string subject, string[] partitions, Dictionary<ServiceInterface, EndpointAddress[]> endpoints, string family, IDispatchingContext context, ILocator locator)
		{
			// Seeds the peer checkpoints from items already in storage, so a peer started on
			// persisted data asks others only for what is newer than it holds.
			_peerCheckpoints = GetCheckpointsPerOwner(partitions);
			_locator = locator;
			// With subject "orders" and partitions { "eu", "1" }, this gives "orders.eu.1".
			// Without partitions it is just "orders". Both aligner classes build their subject
			// from this value.
			InternalSubject = partitions == null ? subject : string.Format("{0}.{1}", subject, string.Join(".", partitions));
			// When endpoints are given, the dictionary must contain a Publish entry, because the
			// indexer throws for a missing key.
			EndpointAddress[] publishers = endpoints == null ? null : endpoints[ServiceInterface.Publish];
			// The conflict manager is owned by the "Owner" application parameter and uses the
			// internal subject. Its attach, detach, error and conflict events drive the peer
			// lifecycle handled below.
			_conflictManager = new ConflictManager<SharedCollectionCommand<T>>(this, ISCContext.Application.Parameters["Owner"], scope, InternalSubject, SharedCollectionCommand<T>.GetPrototype(Definition.Fields.Definer), publishers, family, context, _locator);
			_conflictManager.SharedAttached += HandleSharedAttached;
			_conflictManager.SharedAttachFailed += HandleSharedAttachFailed;
			_conflictManager.SharedDetached += HandleSharedDetached;
			_conflictManager.Error += HandleError;
			_conflictManager.ConflictResolved += HandleConflictResolved;

			// Statistics is created after the conflict manager because it is given that instance.
			// The alignment handlers cast `Statistics` back to this type.
			Statistics = new SharedObservedSetStatistics<T>(this, _publisher, _conflictManager);
		}
		#endregion

		#region Event Handlers
		internal override void HandleStorageChanged(object sender, LocalCollectionChangedEventArgs<AlignableItem<T>> e)
		{
			// `HandleAlignerItem` replaces a stale stored item as a Remove followed by a Set, both
			// with the flag raised. The Remove event is swallowed here: it touches no checkpoint
			// and is not forwarded. The flag is then cleared, and `HandleAlignerItem` raises it
			// again before the Set.
			if (_alignmentItem && e.Operation == LocalCollectionOperations.Remove)
			{
				_alignmentItem = false;
				return;
			}
			_alignmentItem = false;

			if (e.Operation == LocalCollectionOperations.Reset)
			{
				// A storage reset drops all peer and minor checkpoints, so the next alignment
				// query sends none and the master sends every item.
				_peerCheckpoints.Clear();
				_minorCheckpoints.Clear();
			}
			else
			{
				// Entries are created on demand and keyed by the item's full `LastUpdatedBy` and
				// its partition. A removed item's checkpoint is taken from the old item, since a
				// removal has no new one.
				if (!_peerCheckpoints.ContainsKey(e.LastUpdatedBy)) _peerCheckpoints[e.LastUpdatedBy] = new Checkpoints<Checkpoint>();
				if (!_peerCheckpoints[e.LastUpdatedBy].ContainsKey(e.Partition)) _peerCheckpoints[e.LastUpdatedBy][e.Partition] = new Checkpoint();

				AlignableItem<T> data = e.Operation == LocalCollectionOperations.Remove ? e.OldItem : e.NewItem;
				// The checkpoint is overwritten with this item's version and timestamp whether or
				// not they are higher than the stored ones.
				_peerCheckpoints[e.LastUpdatedBy][e.Partition].Set(data.Version, data.LastUpdated);
			}

			//added this logic to manage system's remove separately
			if (e.Operation == LocalCollectionOperations.Add && _alignedRemovedData != null)
			{
				//just transform it in a replace
				e = new LocalCollectionChangedEventArgs<AlignableItem<T>>(e.Partition, LocalCollectionOperations.Replace, e.NewItem, _alignedRemovedData);
				_alignedRemovedData = null;
			}

			if (_peerCheckpoints.Count > 0) _logger.WriteDebug("Shared CollectionChanged: operation {0}, partition {1}, owner {2}, checkpoint {3}>{4}, count {5}", e.Operation, e.Partition, e.LastUpdatedBy, _peerCheckpoints[e.LastUpdatedBy][e.Partition].Version, _peerCheckpoints[e.LastUpdatedBy][e.Partition].LastUpdated.Ticks, Count);
			else _logger.WriteDebug("Shared CollectionChanged: operation {0}, partition {1}, owner {2}, checkpoints cleared", e.Operation, e.Partition, e.LastUpdatedBy);
			// Subscribers of the base class receive the event after the Add-to-Replace conversion,
			// so an aligned replacement looks like one replace rather than a remove and an add.
			base.HandleStorageChanged(sender, e);
		}
		internal virtual void HandleConflictResolved(object sender, ConflictResolvedEventArgs<SharedCollectionCommand<T>> e)
		{
			OnConflictResolved(sender, e);
		}
		internal virtual void HandleSharedAttached(object sender, ConflictResolverEventArgs e)
		{
			// Any receiver already registered for this relevance is disposed and replaced, so
			// every attach starts a fresh alignment. `Start` runs after the lock is released.
			_logger.WriteDebug("Shared Attached {0}. Creating an aligner for it on the partition {0}", e.Relevance);
			OnSharedAttached(sender, e);
			lock (_aligners)
			{
				if (_aligners.TryGetValue(e.Relevance, out Aligner.Receiver client))
				{
					client.Dispose();
					_aligners.Remove(e.Relevance);
				}
				_aligners.Add(e.Relevance, new Aligner.Receiver(Information.Scope, Information.Subject, e.Relevance, AlignableItem<T>.GetPrototype(Definition.Fields.Definer), this, _locator));
			}
			_aligners[e.Relevance].Start();
		}
		internal virtual void HandleSharedAttachFailed(object sender, ConflictResolverEventArgs<Exception> e)
		{
			_logger.WriteDebug("Shared Attach Failed {0}", e.Relevance);
			// Without auto-reconnect the failure is raised to subscribers. With it, a reattach is
			// tried after 3 seconds, and the flag is checked again after the wait so a `Start` or
			// `Shutdown` in between cancels the attempt.
			if (_isAutomaticallyReconnecting == false) OnSharedAttachFailed(sender, e);

			// Prova a riconnettersi automaticamente
			else Task.Factory.StartNew(() =>
				{
					if (_logger != null) _logger.WriteDebug("Trying to reconnect automatically");
					Thread.Sleep(3000);
					if (_conflictManager != null && _isAutomaticallyReconnecting) _conflictManager.Reattach(e.Relevance);
				});
		}
		internal virtual void HandleSharedDetached(object sender, ConflictResolverEventArgs<Exception> e)
		{
			// The status becomes Disconnected and the peer's receiver is disposed, dropping any
			// commands it had queued. Reconnection is scheduled only while the service is active
			// and the detach event carries a command.
			_logger.WriteDebug("Shared Detached {0}", e.Relevance);

			OnSharedDetached(sender, e);
			lock (_aligners)
			{
				if (_aligners.ContainsKey(e.Relevance))
				{
					_aligners[e.Relevance].Dispose();
					_aligners.Remove(e.Relevance);
				}
			}

			// Prova a riconnettersi automaticamente
			if (Status.Current == ServiceStatus.Active && e.Command != null)
			{
				_isAutomaticallyReconnecting = true;
				Task.Factory.StartNew(() =>
				{
					if (_logger != null) _logger.WriteDebug("Trying to reconnect automatically to {0}", e.Relevance);
					Thread.Sleep(3000);
					if (_conflictManager != null && _isAutomaticallyReconnecting) _conflictManager.Reattach(e.Relevance);
				});
			}
		}
		internal virtual void HandleAlignerConnected(object sender, PartitionedEventArgs e)
		{
			_logger.WriteDebug("Aligner of {0} is now connected. Starting the alignment", e.EventPartition);
			// The query sends this peer's relevance and the live checkpoint dictionary itself, not
			// a copy. If sending throws, the receiver is stopped, which replays queued commands,
			// and the failure is reported.
			try { _aligners[e.EventPartition].Query(e.EventPartition, new SharedQuery { Me = Relevance, Checkpoints = _peerCheckpoints }); }
			catch (Exception ex)
			{
				_aligners[e.EventPartition].Stop();
				OnAlignmentFailed(sender, new PartitionedEventArgs<Exception>(ex, e.EventPartition, e.InvolvedPartitions, null, e.Tag));
			}
		}
		internal virtual void HandleAlignerItem(object sender, PartitionedEventArgs<AlignableItem<T>> e)
		{
			((SharedObservedSetStatistics<T>)Statistics).HandleAlignmentItemReceived(this, e.EventPartition);

			// Builds an equality predicate on every primary-key segment to find stored copies of
			// the incoming item, including deleted ones.
			CollectionQuery query = new CollectionQuery();
			KeyValues values = e.Data.GetKeyValues(Definition.PrimaryKey);
			foreach (KeyDefinition.Segment segment in Definition.PrimaryKey.Segments) query.Predicates.Add(new CollectionQuery.Predicate(segment.Field.Name, CollectionQuery.Operator.Equal, values[segment.Field.Name]));
			_logger.WriteDebug("Item arrived key: {0}", string.Join(";", values.Select(v=>v.Value.ToString())));


			bool itemUpdateRequested = true;
			// The write lock keeps `Perform` and other aligned items from running between the
			// comparison and the storage write.
			syncObj.EnterWriteLock();
			try
			{
				SharedCollectionCommand<T> incoming = GetCommandFromItem(e.Data);
				SharedCollectionCommand<T> conflict = null;

				foreach (var stored in Storage.Query(query))
				{
					// -1 means stored is newer, 0 means equal timestamps, 1 means incoming is
					// newer. For example, stored at 10:00:00.700 against incoming at 10:00:00.400
					// gives -1. The 300 ms gap is within the 500 ms tolerance, so if the stored
					// version is not higher a conflict is reported with the stored copy winning,
					// and the incoming item is dropped.
					int comparison = stored.LastUpdated == e.Data.LastUpdated ? 0 : stored.LastUpdated > e.Data.LastUpdated ? -1 : 1;
					switch (comparison)
					{
						//Stored is newer than incoming
						case -1:
							// The first newer stored item is kept, and a later non-deleted one
							// replaces it. The next line cancels the conflict when the stored
							// version is higher or the gap exceeds the tolerance, for example 600
							// ms.
							if (conflict == null || !stored.IsDeleted) conflict = GetCommandFromItem(stored);
							if (stored.Version > e.Data.Version || (stored.LastUpdated - e.Data.LastUpdated) > _timeDiscrepancyTollerance) conflict = null;
							itemUpdateRequested = false;
							break;

						//Incoming and stored are the same
						case 0:
							itemUpdateRequested = false;
							break;

						//Stored is older than incoming
						case 1:
							// `_removed` counts deleted items held in storage. Replacing a deleted
							// stored item lowers it here, and applying a deleted incoming item
							// raises it again below.
							if (stored.IsDeleted) _removed--;

							_alignmentItem = true;
							_alignedRemovedData = stored;
							Storage.Remove(stored, _storagePrimarykey);
							break;
					}
				}

				//FIRE a CONFLICT EVENT
				if (conflict != null) OnConflictResolved(this, new ConflictResolvedEventArgs<SharedCollectionCommand<T>>(Relevance, conflict, incoming));
				// Returning here still runs the `finally`, so the write lock is released when a
				// stored copy is equal or newer.
				if (!itemUpdateRequested) return;

				((SharedObservedSetStatistics<T>)Statistics).HandleAlignmentItemApplied(this, e.EventPartition);
				if (e.Data.IsDeleted) _removed++;

				_logger.WriteDebug("Item Applied key: {0}", string.Join(";", values.Select(v => v.Value.ToString())));

				// The flag marks the coming Set as alignment-driven, so `AdjustItemCheckpoint` and
				// `HandleStorageChanged` treat it that way.
				_alignmentItem = true;
				Storage.Set(e.Data, _storagePrimarykey);
			}
			finally { syncObj.ExitWriteLock(); }
		}
		internal virtual void HandleAlignerStart(object sender, CancelPartitionedEventArgs<SharedQuery> e)
		{
			// Translates the client's typed event into the public non-generic one and copies
			// `Cancel` back, so a subscriber can refuse the alignment.
			CancelPartitionedEventArgs args = new CancelPartitionedEventArgs(e.EventPartition, e.InvolvedPartitions, e.Tag);
			OnAlignmentStart(sender, args);
			e.Cancel = args.Cancel;
		}
		internal virtual void HandleAlignerFailed(object sender, PartitionedEventArgs<Exception> e)
		{
			OnAlignmentFailed(sender, e);
			_aligners[e.EventPartition].Stop();
		}
		internal virtual void HandleAlignerDisconnected(object sender, PartitionedEventArgs<Exception> e)
		{
			// A disconnect counts as a failure only while the receiver is still aligning. After
			// `End`, `Stop` clears the flag before disconnecting, so a normal shutdown of the link
			// is ignored.
			if (_aligners[e.EventPartition].IsAligning())
			{
				_logger.WriteDebug("[LOG TO REMOVE] The aligner has been disconnected while it was aligning");
				OnAlignmentFailed(sender, e);
				_aligners[e.EventPartition].Stop();
			}
		}
		internal virtual void HandleAlignerEnd(object sender, PartitionedEventArgs<AlignableItem<T>> e)
		{
			// Stopping first replays the peer's queued commands before `AlignmentEnd` is raised.
			_aligners[e.EventPartition].Stop();
			OnAlignmentEnd(sender, new PartitionedEventArgs(e.EventPartition, e.InvolvedPartitions, e.Tag));
		}
		internal virtual void HandleAlignerQuery(object sender, PartitionedEventArgs<QueryService<SharedQuery, AlignableItem<T>>.Query> e)
		{
			// Runs on the master for a peer's query. It marks that peer as Aligning and raises
			// `AlignmentStart`, then streams items under the read lock. That lock holds off
			// `Perform` and aligned writes until the end marker has been sent.
			lock (_peerStatus) { _peerStatus[e.EventPartition] = SharedPeerStatus.Aligning; }
			EventForwarder.Fire(AlignmentStart, sender, new CancelPartitionedEventArgs(e.EventPartition, e.InvolvedPartitions, e.Tag), _logger, "SharedObservedSet.AlignmentStart");
			Dictionary<string, Checkpoints<Checkpoint>> matrix = e.Data.RequestedQuery.Checkpoints;
			int sentItems = 0;
			syncObj.EnterReadLock();
			try
			{
				// Items are walked in checkpoint-index order. The requester's checkpoints are
				// looked up by the item's owner, with the "@relevance" suffix removed.
				foreach (AlignableItem<T> item in Storage.EnumerateBy(Storage.Definition.Indexes[AlignmentFieldDefiner.CheckpointKeyName]))
				{
					Checkpoints<Checkpoint> reference;
					matrix.TryGetValue(GetServiceOwner(item.LastUpdatedBy), out reference);

					_logger.WriteDebug("Considering item relative to {0} ({1}) checkpoint is {2}", item.LastUpdatedBy, GetServiceOwner(item.LastUpdatedBy), reference == null ? null : string.Join("\r\n", reference.Select(p => "[" + p.Key + ": " + p.Value.Version + ">" + p.Value.LastUpdated.Ticks + "]")));
					string owner = item.GetPartitionValues(Definition.Partition);
					// An item is sent when the requester has no checkpoint for that owner or
					// partition, has a lower version, or has the same version with an older
					// timestamp. For example, with a checkpoint at version 5 and time T, an item
					// at version 5 and T+1 is sent, but one at version 4 is not.
					if (reference == null || !reference.ContainsKey(owner) || (item.Version > reference[owner].Version || item.Version == reference[owner].Version && item.LastUpdated > reference[owner].LastUpdated))
					{
						sentItems++;
						string key = string.Join(";", item.ToStorable().GetKeyValues(Definition.PrimaryKey).Select(v => v.Value.ToString()));
						_logger.WriteDebug("Sending alignment item to {0} with key {1}", e.Data.RequestedQuery.Me, string.Join(";", key, item.LastUpdatedBy));
						// A failed send is only logged, and the loop continues with the remaining
						// items.
						if (!e.Data.SendItem(item)) _logger.WriteError("Sent alignment item to {0} failed. Possible misalignment ahead!", e.Data.RequestedQuery.Me);
					}
				}
				if (!e.Data.SendEnd()) _logger.WriteError("Sent alignment end to {0} failed. Possible misalignment ahead!", e.Data.RequestedQuery.Me);
				((SharedObservedSetStatistics<T>)Statistics).SetAlignmentSentItems(sentItems, e.EventPartition);
				_logger.WriteDebug("Sent {0} items to {1} (not sent are {2})", sentItems, e.Data.RequestedQuery.Me, Count - sentItems);
				// On success the peer is marked Connected and `AlignmentEnd` is posted through the
				// dispatcher.
				lock (_peerStatus) { _peerStatus[e.EventPartition] = SharedPeerStatus.Connected; }
				EventForwarder.Forward(Threading.Dispatcher, AlignmentEnd, sender, new PartitionedEventArgs(e.EventPartition, e.InvolvedPartitions, e.Tag), _logger, "SharedObservedSet.AlignmentEnd");
			}
			catch (Exception ex)
			{
				// If anything throws, a failed-end marker is sent. The requester sees it as an end
				// tagged FailedEnd, which `OnAlignmentEnd` turns into ConnectionFailed.
				if (!e.Data.SendFailedEnd()) _logger.WriteError("Sent alignment failed end to {0} failed. Possible misalignment ahead!", e.Data.RequestedQuery.Me);
				lock (_peerStatus) { _peerStatus[e.EventPartition] = SharedPeerStatus.ConnectionFailed; }
				EventForwarder.Forward(Threading.Dispatcher, AlignmentFailed, sender, new PartitionedEventArgs<Exception>(ex, e.EventPartition, e.InvolvedPartitions, null, e.Tag), _logger, "SharedObservedSet.AlignmentFailed");
				_logger.WriteError("Shared error in HandleAlignerQuery ({0}): {1}\r\nStack:\r\n{2}", e.Data.RequestedQuery.Me, ex.Message, ex.StackTrace);
			}
			finally { syncObj.ExitReadLock(); }
		}
		#endregion

		#region Event Helpers
		public event EventHandler<ConflictResolvedEventArgs<SharedCollectionCommand<T>>> ConflictResolved;
		public event EventHandler<ConflictResolverEventArgs> SharedAttached;
		public event EventHandler<ConflictResolverEventArgs<Exception>> SharedAttachFailed;
		public event EventHandler<ConflictResolverEventArgs<Exception>> SharedDetached;

		public event EventHandler<CancelPartitionedEventArgs> AlignmentStart;
		public event EventHandler<PartitionedEventArgs<Exception>> AlignmentFailed;
		public event EventHandler<PartitionedEventArgs> AlignmentEnd;

		internal void OnConflictResolved(object sender, ConflictResolvedEventArgs<SharedCollectionCommand<T>> e)
		{
			// With NoDetect, conflicts are resolved silently and no event is posted.
			if (ResolutionMethod != ConflictResolutionOptions.NoDetect) EventForwarder.Forward(Threading.Dispatcher, ConflictResolved, sender, e, _logger, "SharedObservedSet.ConflictResolved");
		}
		internal void OnSharedAttached(object sender, ConflictResolverEventArgs e)
		{
			// Each status helper updates the peer status under its lock before posting the public
			// event through the dispatcher.
			lock (_peerStatus) { _peerStatus[e.Relevance] = SharedPeerStatus.Connected; }
			EventForwarder.Forward(Threading.Dispatcher, SharedAttached, sender, e, _logger, "SharedObservedSet.SharedAttached");
		}
		internal void OnSharedAttachFailed(object sender, ConflictResolverEventArgs<Exception> e)
		{
			lock (_peerStatus) { _peerStatus[e.Relevance] = SharedPeerStatus.ConnectionFailed; }
			EventForwarder.Forward(Threading.Dispatcher, SharedAttachFailed, sender, e, _logger, "SharedObservedSet.SharedAttachFailed");
		}
		internal void OnSharedDetached(object sender, ConflictResolverEventArgs<Exception> e)
		{
			lock (_peerStatus) { _peerStatus[e.Relevance] = SharedPeerStatus.Disconnected; }
			EventForwarder.Forward(Threading.Dispatcher, SharedDetached, sender, e, _logger, "SharedObservedSet.SharedDetached");
		}

		internal void OnAlignmentStart(object sender, CancelPartitionedEventArgs e)
		{
			// The status is chosen from `Cancel` as it stands before subscribers run. The event is
			// raised with `Fire`, not posted to the dispatcher like the others.
			if (!e.Cancel) lock (_peerStatus) { _peerStatus[e.EventPartition] = SharedPeerStatus.Aligning; }
			EventForwarder.Fire(AlignmentStart, sender, e, _logger, "SharedObservedSet.AlignmentStart");
		}
		internal void OnAlignmentFailed(object sender, PartitionedEventArgs<Exception> e)
		{
			lock (_peerStatus) { _peerStatus[e.EventPartition] = SharedPeerStatus.ConnectionFailed; }
			EventForwarder.Forward(Threading.Dispatcher, AlignmentFailed, sender, e, _logger, "SharedObservedSet.AlignmentFailed");
		}
		internal void OnAlignmentEnd(object sender, PartitionedEventArgs e)
		{
			// The tag tells a failed end from a normal one; the event is raised either way.
			if (e.Tag == (long)QueryCommands.FailedEnd) lock (_peerStatus) { _peerStatus[e.EventPartition] = SharedPeerStatus.ConnectionFailed; }
			else lock (_peerStatus) { _peerStatus[e.EventPartition] = SharedPeerStatus.Connected; }
			EventForwarder.Forward(Threading.Dispatcher, AlignmentEnd, sender, e, _logger, "SharedObservedSet.AlignmentEnd");
		}
		#endregion

		#region Helpers

		private static string GetServiceOwner(string name) { return name.Contains("@") ? name.Remove(name.LastIndexOf('@')) : name; }
		private static string GetServiceRelevance(string name) { return name.Contains("@") ? name.Substring(name.LastIndexOf('@') + 1) : name; }
		private SharedCollectionCommand<T> GetCommandFromItem(AlignableItem<T> item) { return new SharedCollectionCommand<T>(item.IsDeleted ? CollectionCommandOperations.Destroy : CollectionCommandOperations.Set, item.Content, Definition.PrimaryKey) { Relevance = GetServiceRelevance(item.LastUpdatedBy) }; }
		private Dictionary<string, Checkpoints<Checkpoint>> GetCheckpointsPerOwner(string[] partitions)
		{
			// Builds owner → partition → highest checkpoint from the stored items. Owner names
			// have the suffix cut at the last '@', so "node1@R1" becomes "node1" and a name
			// without '@' is kept as is.
			Dictionary<string, Checkpoints<Checkpoint>> checkpoints = new Dictionary<string, Checkpoints<Checkpoint>>();

			foreach (AlignableItem<T> item in Storage)
			{
				string name = GetServiceOwner(item.LastUpdatedBy);
				if (!checkpoints.ContainsKey(name)) checkpoints.Add(name, new Checkpoints<Checkpoint>());
				Checkpoints<Checkpoint> partitionedCheckpoints = checkpoints[name];
				var pName = item.GetPartitionValues(Definition.Partition);
				if (!partitionedCheckpoints.ContainsKey(pName)) partitionedCheckpoints.Add(pName, new Checkpoint());
				// Keeps the maximum by version, then timestamp. Items at (3, T) and then (3, T+1)
				// leave (3, T+1); a later item at (2, T+5) changes nothing.
				if (item.Version > partitionedCheckpoints[pName].Version || (item.Version == partitionedCheckpoints[pName].Version && item.LastUpdated > partitionedCheckpoints[pName].LastUpdated)) partitionedCheckpoints[pName].Set(item.Version, item.LastUpdated);
			}

			return checkpoints;
		}
		private int GetNextChangesCount(T item, KeyDefinition key)
		{
			// Counters are kept only under ConsistentWrites. Otherwise every write carries 0.
			if (ResolutionMethod != ConflictResolutionOptions.ConsistentWrites) return 0;

			AlignableItem<T> stored;
			syncObj.EnterWriteLock();
			try
			{
				KeyDefinition storageKey = GetStorageKeyDefinition(key.Name);
				bool found = Storage.TryGetItem(AlignableItem<T>.GetSearcher(item, key), out stored, storageKey);
				// The next counter is the stored one plus one, for example 3 becomes 4. A key not
				// yet stored starts at 0.
				return found && stored != null ? stored.Changes + 1 : 0;
			}
			finally { syncObj.ExitWriteLock(); }
		}
		private bool IsPerformable(CollectionCommandOperations operation, SharedCollectionCommand<T> command, KeyDefinition key, out AlignableItem<T> stored)
		{
			stored = null;
			// Without ConsistentWrites every command is applied, and a Clear is always applied.
			if (ResolutionMethod != ConflictResolutionOptions.ConsistentWrites) return true;
			if (operation == CollectionCommandOperations.Clear) return true;

			// An Add is located by its new item; other operations are located by their search
			// item.
			T item = operation == CollectionCommandOperations.Add ? command.Signal.Item : command.Signal.SearchItem;
			KeyDefinition storageKey = GetStorageKeyDefinition(key.Name);
			bool found = Storage.TryGetItem(AlignableItem<T>.GetSearcher(item, key), out stored, storageKey);
			string keyText = string.Join(";", item.GetKeyValues(Definition.PrimaryKey).Select(v => v.Value.ToString()));
			if (!found || stored == null)
			{
				_logger.WriteDebug("Shared Command {0} Key={1} Op={2} Relevance={3} Changes={4} is a new item (not found in storage)", command.Identifier, keyText, operation, command.Relevance, command.Changes);
				return true;
			}

			// The stored item is turned back into a command to recover its relevance, the part
			// after the last '@' of its last updater, and its Destroy or Set kind.
			SharedCollectionCommand<T> storedCommand = GetCommandFromItem(stored);
			_logger.WriteDebug("Comparing Shared Command {0} Key={1} Op={2} Relevance={3} Changes={4} with Stored item Relevance={5} Changes={6}.", command.Identifier, keyText, operation, command.Relevance, command.Changes, storedCommand.Relevance, stored.Changes);
			// A higher counter always wins. With equal counters, the relevance that sorts higher
			// wins: stored "A" against incoming "B" accepts the command and reports it as the
			// winner. Equal relevance, or a losing one, rejects the command.
			if (stored.Changes < command.Changes)
			{
				_logger.WriteDebug("Shared Command {0} Key={1} is newer than stored item: {2}>{3}", command.Identifier, keyText, command.Changes, stored.Changes);
				return true;
			}
			if (stored.Changes == command.Changes)
			{
				_logger.WriteDebug("Shared Command {0} Key={1} conflicts with stored item: {2}={3}", command.Identifier, keyText, command.Changes, stored.Changes);
				switch (storedCommand.Relevance.CompareTo(command.Relevance))
				{
					case -1:
						_logger.WriteDebug("Shared Command {0} Key={1} wins over stored item by relevance: {2}>{3}", command.Identifier, keyText, command.Relevance, storedCommand.Relevance);
						OnConflictResolved(this, new ConflictResolvedEventArgs<SharedCollectionCommand<T>>(Relevance, command, storedCommand));
						return true;
					case 0:
						_logger.WriteDebug("Shared Command {0} Key={1} has equal reference of stored item {2}={3}", command.Identifier, keyText, command.Relevance, storedCommand.Relevance);
						break;
					case 1:
						_logger.WriteDebug("Shared Command {0} Key={1} lost over stored item by relevance: {2}<{3}", command.Identifier, keyText, command.Relevance, storedCommand.Relevance);
						OnConflictResolved(this, new ConflictResolvedEventArgs<SharedCollectionCommand<T>>(Relevance, storedCommand, command));
						break;
				}
				return false;
			}

			_logger.WriteDebug("Shared Command {0} Key={1} is older than stored item: {2}<{3}", command.Identifier, keyText, command.Changes, stored.Changes);
			return false;
		}

		internal override Checkpoint GetSynchronicationCheckpoint(string partition, out bool preventDiscard)
		{
			// A minor checkpoint recorded during alignment takes precedence and sets
			// `preventDiscard` to true. Otherwise the partition's standard checkpoint is returned
			// with false.
			if (preventDiscard = _minorCheckpoints.TryGetValue(partition, out Checkpoint minor)) return minor;
			else return Checkpoints[partition];
		}
		internal override void AdjustItemCheckpoint(LocalCollectionChangingEventArgs<AlignableItem<T>> e, string[] partitions, Checkpoints<Checkpoint> checkpoints)
		{
			// Live changes go to the base logic. An aligned item older than the partition's
			// standard checkpoint lowers the minor checkpoint to the oldest such item. For
			// example, with the standard at 10:05, an aligned item from 10:01 sets the minor
			// checkpoint, 10:03 leaves it, and 09:58 replaces it. Only the first partition is
			// considered.
			if (Count == 0) return;
			if (!_alignmentItem) base.AdjustItemCheckpoint(e, partitions, checkpoints);
			else
			{
				Checkpoint standard = Checkpoints[partitions[0]];
				AlignableItem<T> data = e.Operation == LocalCollectionOperations.Remove ? e.OldItem : e.NewItem;
				if (data == null || data.LastUpdated >= standard.LastUpdated) return;
				if (!_minorCheckpoints.TryGetValue(partitions[0], out Checkpoint minor) || data.LastUpdated < minor.LastUpdated)
				{
					_minorCheckpoints[partitions[0]] = new Checkpoint(data.Version, data.LastUpdated);
					_logger.WriteDebug("Minor checkpoint set at {0}>{1}", data.Version, data.LastUpdated.Ticks);
				}
			}
		}
		#endregion

		#region Methods
		#region Collections.MessageSet Overrides
		#region State Methods
		public override void Pause()
		{
			// Pauses the conflict manager, then the master aligner, then the base service.
			_logger.WriteDebug("Pausing service");
			_conflictManager.Pause();
			_aligner.Pause();
			base.Pause();
		}

		#region Set
		internal override void Set(T searchItem, T item, int changes, KeyDefinition key = null)
		{
			// While inactive, the item goes straight to the base storage. Otherwise it is cached
			// and sent as a Set command with creation and update stamps and the given counter;
			// `Perform` writes it when the command comes back.
			if (Storage == null) throw new ObjectDisposedException("MessageSet disposed");
			if (item == null) throw new ArgumentNullException("item");
			if (key == null) key = Definition.PrimaryKey;

			_logger.WriteDebug("Shared Setting Item");

			lock (syncObjConflictManager)
			{
				if (Status.Current == ServiceStatus.Inactive) base.Set(item, key);
				else
				{
					lock (_cachedItems) { _cachedItems[item.GetKeyValues(key)] = item; }
					var command = new SharedCollectionCommand<T>(CollectionCommandOperations.Set, item, key);
					command.Created = command.LastUpdated = DateTime.UtcNow;
					// With owner "node1" and relevance "R1", the stamp is "node1@R1".
					// `GetServiceOwner` and `GetServiceRelevance` later split it at the last '@'.
					command.CreatedBy = command.LastUpdatedBy = string.Format("{0}@{1}", ISCContext.Application.Parameters["Owner"], Relevance);
					command.Changes = changes;
					_conflictManager.Perform(command);
				}
			}
		}
		#endregion
		#region SoftRemove
		internal override bool SoftRemove(T searchItem, int changes, KeyDefinition key = null)
		{
			// A soft removal sends a Remove command, which `Perform` stores as a deleted item
			// rather than deleting the row. The cache entry is dropped using the primary key.
			if (Storage == null) throw new ObjectDisposedException("MessageSet disposed");
			if (searchItem == null) throw new ArgumentNullException("searchItem");
			if (key == null) key = Definition.PrimaryKey;

			_logger.WriteDebug("Shared SoftRemoving Item");

			lock (syncObjConflictManager)
			{
				if (Status.Current == ServiceStatus.Inactive) return base.SoftRemove(searchItem, key);
				lock (_cachedItems) { _cachedItems.Remove(searchItem.GetKeyValues(Definition.PrimaryKey)); }
				var command = new SharedCollectionCommand<T>(CollectionCommandOperations.Remove, searchItem, key);
				command.LastUpdated = DateTime.UtcNow;
				command.LastUpdatedBy = string.Format("{0}@{1}", ISCContext.Application.Parameters["Owner"], Relevance);
				command.Changes = changes;
				return _conflictManager.Perform(command);
			}
		}
		public override bool SoftRemove(T searchItem, KeyDefinition key = null)
		{
			// The counter is computed before taking `syncObjConflictManager`. It is read under the
			// write lock from the stored item.
			return SoftRemove(searchItem, GetNextChangesCount(searchItem, key ?? Definition.PrimaryKey), key);
		}
		#endregion
		#region Contains
		public override bool Contains(T searchItem, KeyDefinition key = null)
		{
			if (Storage == null) throw new ObjectDisposedException("MessageSet disposed");
			if (searchItem == null) throw new ArgumentNullException("searchItem");
			if (key == null) key = Definition.PrimaryKey;
			lock (syncObjConflictManager)
			{
				// While a Clear is pending, every lookup reports the set as empty. Cached local
				// writes are checked before the storage.
				if (_waitingClearIdentifier != null) return false;
				lock (_cachedItems) { if (_cachedItems.ContainsKey(searchItem.GetKeyValues(key))) return true; }
				return base.Contains(searchItem, key);
			}
		}
		[Monitorable("Count", "Number of items in the collection", MonitorLevelTypes.Framework, "Framework.Collection.Count")]
		public override int Count
		{
			get
			{
				if (Storage == null) throw new ObjectDisposedException("MessageSet disposed");
				// Reports zero while a Clear is pending. Otherwise it adds storage items and
				// cached pending writes.
				return _waitingClearIdentifier != null ? 0 : base.Count + _cachedItems.Count;
			}
		}
		#endregion
		#region EnumerateBy
		public override IEnumerableByKey<T> EnumerateBy(KeyDefinition key)
		{
			// Only stored items are enumerated; cached pending writes are not included.
			IEnumerableByKey<T> items = base.EnumerateBy(key);
			return items;
        }
		#endregion
		#region GetItem
		public override T GetItem(T searchItem, KeyDefinition key = null)
		{
			if (Storage == null) throw new ObjectDisposedException("MessageSet disposed");
			if (searchItem == null) throw new ArgumentNullException("searchItem");
			if (key == null) key = Definition.PrimaryKey;
			lock (syncObjConflictManager)
			{
				// Throws as if the key were missing while a Clear is pending. Otherwise a cached
				// pending write is returned ahead of the stored copy.
				if (_waitingClearIdentifier != null) throw new KeyNotFoundException("No items found with the specified key");
				lock (_cachedItems) { if (_cachedItems.TryGetValue(searchItem.GetKeyValues(key), out T cachedItem)) return cachedItem; }
				return base.GetItem(searchItem, key);
            }
		}
		#endregion
		#region TryGetItem
		[Obsolete("Use TryGetItem(T searchItem, out T foundItem, KeyDefinition key = null) instead.")]
		public override bool TryGetItem(T searchItem, KeyDefinition key, out T foundItem)
		{
			return TryGetItem(searchItem, out foundItem, key);
		}
		public override bool TryGetItem(T searchItem, out T foundItem, KeyDefinition key = null)
		{
			if (Storage == null) throw new ObjectDisposedException("MessageSet disposed");
			if (searchItem == null) throw new ArgumentNullException("searchItem");
			if (key == null) key = Definition.PrimaryKey;
			lock (syncObjConflictManager)
			{
				foundItem = null;
				if (_waitingClearIdentifier != null) return false;
				// `foundItem` is set to null first, so it stays null when a pending Clear returns
				// false.
				lock (_cachedItems) { if (_cachedItems.TryGetValue(searchItem.GetKeyValues(key), out foundItem)) return true; }
				return base.TryGetItem(searchItem, out foundItem, key);
			}
		}
		#endregion
		#region Add
		public override void Add(T item)
		{
			if (Storage == null) throw new ObjectDisposedException("MessageSet disposed");
			if (item == null) throw new ArgumentNullException("item");

			_logger.WriteDebug("Shared Adding Item");

			lock (syncObjConflictManager)
			{
				if (Status.Current == ServiceStatus.Inactive) base.Add(item);
				else
				{
					// The duplicate check includes cached writes, so a second Add of the same key
					// throws even before the first reaches storage. A new item starts with counter
					// 0.
					if (Contains(item, Definition.PrimaryKey)) throw new ISCException("Primary key constraint violation");
					lock (_cachedItems) { _cachedItems.Add(item.GetKeyValues(Definition.PrimaryKey), item); }
					var command = new SharedCollectionCommand<T>(CollectionCommandOperations.Add, item, Definition.PrimaryKey);
					command.Created = command.LastUpdated = DateTime.UtcNow;
					command.CreatedBy = command.LastUpdatedBy = string.Format("{0}@{1}", ISCContext.Application.Parameters["Owner"], Relevance);
					command.Changes = 0;
					_conflictManager.Perform(command);
				}
			}
		}
		#endregion
		#region Clear
		public override void Clear()
		{
			_logger.WriteDebug("Shared Clearing Collection");

			lock (syncObjConflictManager)
			{
				if (Status.Current == ServiceStatus.Inactive) base.Clear();

				else
				{
					// The command's identifier marks a pending Clear and empties the cache. Reads
					// report an empty set until `Perform` applies a Clear command and resets the
					// marker.
					var command = new SharedCollectionCommand<T>(CollectionCommandOperations.Clear);
					lock (_cachedItems) { _cachedItems.Clear(); _waitingClearIdentifier = command.Identifier; }
					command.LastUpdated = DateTime.UtcNow;
					command.LastUpdatedBy = string.Format("{0}@{1}", ISCContext.Application.Parameters["Owner"], Relevance);
					_conflictManager.Perform(command);
				}
			}
		}
		#endregion

		#region Remove
		public override bool Remove(T searchItem, KeyDefinition key = null)
		{
			if (Storage == null) throw new ObjectDisposedException("MessageSet disposed");
			if (searchItem == null) throw new ArgumentNullException("searchItem");
			if (key == null) key = Definition.PrimaryKey;

			_logger.WriteDebug("Shared Removing Item");

			lock (syncObjConflictManager)
			{
				if (Status.Current == ServiceStatus.Inactive) return base.Remove(searchItem, key);
				lock (_cachedItems) { _cachedItems.Remove(searchItem.GetKeyValues(Definition.PrimaryKey)); }

				var command = new SharedCollectionCommand<T>(CollectionCommandOperations.Destroy, searchItem, key);
				command.LastUpdated = DateTime.UtcNow;
				command.LastUpdatedBy = string.Format("{0}@{1}", ISCContext.Application.Parameters["Owner"], Relevance);
				// The counter is read under `syncObjConflictManager` and then the write lock, in
				// that order.
				command.Changes = GetNextChangesCount(searchItem, key);
				return _conflictManager.Perform(command);
			}
		}
		#endregion
		#region Set
		public override void Set(T item, KeyDefinition key = null)
		{
			Set(item, item, GetNextChangesCount(item, key ?? Definition.PrimaryKey), key);
		}
		#endregion
		#region Update
		public override bool Update(T searchItem, T newItem, KeyDefinition key = null)
		{
			if (Storage == null) throw new ObjectDisposedException("MessageSet disposed");
			if (searchItem == null) throw new ArgumentNullException("searchItem");
			if (newItem == null) throw new ArgumentNullException("newItem");
			if (key == null) key = Definition.PrimaryKey;

			_logger.WriteDebug("Shared Updating Item");

			lock (syncObjConflictManager)
			{
				if (Status.Current == ServiceStatus.Inactive) return base.Update(searchItem, newItem, key);
				// The new item is cached under the search item's key, so lookups by that key see
				// it before the update is applied.
				lock (_cachedItems) { _cachedItems[searchItem.GetKeyValues(key)] = newItem; }
				var command = new SharedCollectionCommand<T>(CollectionCommandOperations.Update, searchItem, newItem, key);
				command.LastUpdated = DateTime.UtcNow;
				command.LastUpdatedBy = string.Format("{0}@{1}", ISCContext.Application.Parameters["Owner"], Relevance);
				command.Changes = GetNextChangesCount(searchItem, key);
				return _conflictManager.Perform(command);
			}
		}
		#endregion
		#endregion

		#region Receiver
		public override void ActivateReceiver(string scope, string subject, EndpointAddress[] endpoints, CollectionCommandOperations[] allowedOperations = null)
		{
			// The inner receiver is bound to the conflict manager, so remote collection commands
			// reach this set through the conflict manager.
			var innerReceiver = new SharedCollectionReceiver<T>(this, _conflictManager);
			_receiver = new CollectionReceiver<T>(innerReceiver, scope, subject, Partitions, AlignableItem<T>.GetPrototype(Definition.Fields.Definer).Content, endpoints, Threading.Family, Threading.Context);
			_receiver.Error += HandleError;
			_receiver.AllowedOperations = allowedOperations;
			_receiver.Start();
			_logger.WriteDebug("Receiver Activated");
		}
		#endregion

		#region Query
		public override IEnumerableByKey<T> Query(CollectionQuery query)
		{
			lock (_cachedItems)
			{
				// Only stored items are queried; cached pending writes are not merged into the
				// results.
				IEnumerableByKey<T> items = base.Query(query);
				return items;
            }
		}
		#endregion

		#region Perform
		public override bool Perform(CollectionCommand<T> command, out IEnumerable<T> results)
		{
			var sharedCommand = (SharedCollectionCommand<T>)command;
			results = null;
			// A command from another relevance returns true with null results, so only this peer
			// answers its own queries. Query is the only operation handled.
			if (sharedCommand.Relevance != _conflictManager.Relevance) return true;

			switch ((CollectionCommandOperations)command.Operation)
			{
				case CollectionCommandOperations.Query:
					results = base.Query(command.Signal.Query);
					break;
				default:
					throw new UnknownCommandException(_logger, ((CollectionCommandOperations)command.Operation).ToString());
			}
			return true;
		}

		public override bool Perform(ICommand command)
		{
			var operation = (CollectionCommandOperations)command.Operation;
			var sharedCommand = (SharedCollectionCommand<T>)command;

			string key = "[none]";
			// Builds a key string for the log lines only. Commands without an item, such as Clear,
			// show "[none]".
			if (sharedCommand != null && sharedCommand.Signal != null && sharedCommand.Signal.Item != null) {
				var values = sharedCommand.Signal.Item.GetKeyValues(Definition.PrimaryKey);
				key = string.Join(";", values.Select(v => v.Value.ToString()));
			}
			bool result = true;
			// The write lock serialises commands against alignment writes, master streaming and
			// counter lookups.
			syncObj.EnterWriteLock();
			try
			{
				_logger.WriteDebug("Shared Arrived Command {0} Key={1} Op={2} with relevance {3}", sharedCommand.Identifier, key, operation, sharedCommand.Relevance);
				// While the aligner for the sender's relevance is running, its commands are queued
				// and replayed by Receiver.Stop after the alignment, so live updates cannot be
				// overwritten by older aligned items. Own commands, and those of a relevance with
				// no aligner (nothing is aligning for it), are never deferred.
				if (sharedCommand.Relevance != Relevance && _aligners.TryGetValue(sharedCommand.Relevance, out var aligner) && aligner.TryDefer(sharedCommand))
				{
					_logger.WriteDebug("Shared cannot perform the command {0} Key={1} Op={2}: command relevance is {3} and shared relevance is {4}. Aligner is aligning? {5}", sharedCommand.Identifier, key, operation, sharedCommand.Relevance, Relevance, aligner.IsAligning());
					return true;
				}
				// A Clear has no key, so the counter check and the searcher are skipped for it.
				KeyDefinition storageKey = operation == CollectionCommandOperations.Clear ? null : sharedCommand.Signal.Key;
				AlignableItem<T> stored;
				if (!IsPerformable(operation, sharedCommand, storageKey, out stored))
				{
					_logger.WriteDebug("Shared the command {0} Key={1} Op={2} is not performable", sharedCommand.Identifier, key, operation);
					// A command rejected by `IsPerformable` returns false without touching storage
					// or the cache.
					return false;
				}
				_logger.WriteDebug("Shared Performing Command {0} Key={1} Op={2}  with relevance {3}. Current items count is {4}", sharedCommand.Identifier, key, operation, sharedCommand.Relevance, Count);
				AlignableItem<T> searcher = operation == CollectionCommandOperations.Clear ? null : AlignableItem<T>.GetSearcher(sharedCommand.Signal.SearchItem, storageKey);
				switch (operation)
				{
					case CollectionCommandOperations.Add:
					case CollectionCommandOperations.Set:
						// Add and Set drop the cached copy and store the item wrapped with the
						// command's creation stamps and counter.
						lock (_cachedItems) { _cachedItems.Remove(sharedCommand.Signal.Item.GetKeyValues(storageKey)); }
						Storage.Set(new AlignableItem<T>(sharedCommand.Signal.Item, sharedCommand.Created, sharedCommand.CreatedBy, sharedCommand.Changes), _storagePrimarykey);
						break;

					case CollectionCommandOperations.Remove:
						lock (_cachedItems) { _cachedItems.Remove(sharedCommand.Signal.SearchItem.GetKeyValues(storageKey)); }
						// A soft removal keeps a deleted row built from the search item, created
						// now by "REMOVED", and raises the `_removed` count.
						var newRemovedItem = new AlignableItem<T>(sharedCommand.Signal.SearchItem, AlignableItem<T>.SearcherAim.UpdateForRemove, sharedCommand.LastUpdated, sharedCommand.LastUpdatedBy, sharedCommand.Changes, storageKey);
						newRemovedItem.Created = DateTime.UtcNow;
						newRemovedItem.CreatedBy = "REMOVED";
						Storage.Set(searcher, newRemovedItem, GetStorageKeyDefinition(storageKey.Name));
						_removed++;
						break;

					case CollectionCommandOperations.Update:
						lock (_cachedItems) { _cachedItems.Remove(sharedCommand.Signal.SearchItem.GetKeyValues(storageKey)); }
						KeyDefinition dbKey = GetStorageKeyDefinition(storageKey.Name);
						// An Update becomes an add when the searched item is not in storage.
						if (Storage.Contains(searcher, dbKey))
						{
							var updateItem = new AlignableItem<T>(sharedCommand.Signal.Item, AlignableItem<T>.SearcherAim.Update, sharedCommand.LastUpdated, sharedCommand.LastUpdatedBy, sharedCommand.Changes, storageKey);
							Storage.Update(searcher, updateItem, dbKey);
						}
						else
						{
							var addItem = new AlignableItem<T>(sharedCommand.Signal.Item, sharedCommand.LastUpdated, sharedCommand.LastUpdatedBy, sharedCommand.Changes);
							Storage.Add(addItem);
						}
						break;

					case CollectionCommandOperations.Destroy:
						lock (_cachedItems) { _cachedItems.Remove(sharedCommand.Signal.SearchItem.GetKeyValues(storageKey)); }
						// A Destroy removes the row, and the storage result becomes this method's
						// return value.
						result = Storage.Remove(searcher, GetStorageKeyDefinition(storageKey.Name));
						break;

					case CollectionCommandOperations.Clear:
						// Clearing the pending marker first lets reads see storage again once the
						// Clear below has emptied it.
						lock (_cachedItems) { _waitingClearIdentifier = null; }
						Clear(sharedCommand.LastUpdatedBy);
						break;

					default:
						throw new UnknownCommandException(_logger, operation.ToString());
				}
			}
			catch (Exception ex)
			{
				// Errors are logged and reported as false. The write lock is still released in
				// `finally`.
				_logger.WriteError("Shared error while performing Command {0} Key={1} Op={2} with relevance {3}: {4}\r\nStack:\r\n{5}", sharedCommand.Identifier, key, operation, sharedCommand.Relevance, ex.Message, ex.StackTrace);
				return false;
			}
			finally { syncObj.ExitWriteLock(); }

			return result;
		}
		#endregion
		#endregion

		#region CanBeStarted, Start, Shutdown, CleanUp, Dispose
		public override void Start()
		{
			// Resets reconnection and alignment state, then starts the conflict manager, creates
			// the master aligner if needed and starts it, and starts the base service last.
			_isAutomaticallyReconnecting = false;
			_isAligned = 0;
			_conflictManager.Start();
			if (_aligner == null) _aligner = new Aligner.Master(Information.Scope, Information.Subject, Relevance, Information.Endpoints[ServiceInterface.Publish], this, _locator);
			_aligner.Start();
			base.Start();
		}

		public override void Shutdown(int timeout, bool waitForCompletion = true)
		{
			_isAutomaticallyReconnecting = false;
			_isAligned = 0;
			// The conflict manager is disposed, not paused. All receivers are disposed and
			// `_aligners` is set to null.
			_conflictManager.Dispose();
			if (_aligner != null) _aligner.Shutdown(timeout, waitForCompletion);
			_aligner = null;
			if (_aligners != null)
			{
				foreach (Aligner.Receiver item in _aligners.Values) item.Dispose();
				_aligners.Clear();
			}
			_aligners = null;
			base.Shutdown(timeout, waitForCompletion);
		}
		public override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (_conflictManager != null) _conflictManager.Dispose();
				_conflictManager = null;
				if (_aligner != null) _aligner.Dispose();
				_aligner = null;
				// Receivers are disposed under the write lock, so no command or aligned item is
				// being processed while they go away.
				syncObj.EnterWriteLock();
				try
				{
					if (_aligners != null)
					{
						foreach (Aligner.Receiver item in _aligners.Values) item.Dispose();
						_aligners.Clear();
						_aligners = null;
					}
				}
				finally { syncObj.ExitWriteLock(); }
				_peerStatus.Clear();
			}
			base.Dispose(disposing);
		}
		#endregion
		#endregion
		/// <summary>
		/// Aligns services
		/// </summary>
		public void Realign(string other)
		{
			// Only a peer with a registered receiver can be realigned, and `Start` does nothing if
			// that receiver is already aligning.
			if (!_aligners.ContainsKey(other)) throw new SharedNotFoundException(_logger, other);
			_aligners[other].Start();
		}
		#region OverrideCanBeStarted
		public virtual void Start(string relevance) { Relevance = relevance; Start(); }
		#endregion
	}
}
#endregion
