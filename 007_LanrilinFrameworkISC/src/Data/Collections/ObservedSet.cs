/*
 * Publishes a set's changes to remote subscribers through a StatefulPublisher that tracks
 * per-partition checkpoints. Every constructor ends in Create, which validates partitions and
 * initializes checkpoints. Create then builds the publisher, wires its events, reads the
 * no-discard setting, and sets up statistics and the dispatcher. Storage changes reach
 * HandleStorageChanged, which forwards them through Send, and Send publishes only while the
 * publisher is active. A new subscriber is aligned by comparing checkpoints, optionally discarding
 * its state, and then sending newer items and an end marker under a read lock. Start registers the
 * definition and starts publishing, and Shutdown stops the publisher and disposes the set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lanrilin.Framework.ISC.Core;
using Lanrilin.Framework.ISC.Data.Collections.Command;
using Lanrilin.Framework.ISC.Data.Structure;
using Lanrilin.Framework.ISC.Messaging.Runtime.Services;
using Lanrilin.Framework.Monitoring.Exposers;
using Lanrilin.Framework.Monitoring;
using Lanrilin.Framework.ISC.Messaging;
using Lanrilin.Framework.ISC.Storage;
using Lanrilin.Framework.ISC.Messaging.Runtime;
using Lanrilin.Framework.ISC.Core.Threading;
using Lanrilin.Framework.ISC.Messaging.Control;
using Lanrilin.Framework.ISC.Messaging.Locator;
using Lanrilin.Framework.ISC.Data.Collections.Statistics;
using Lanrilin.Framework.ISC.Data.Collections.Structure;

namespace Lanrilin.Framework.ISC.Data.Collections
{
    public class ObservedSet<T> : RemotableSet<T>, IService
        where T : class, IMessage, IStorable, new()
    {
        [Monitorable("Publisher", "The observed set's publisher", MonitorLevelTypes.Framework, "Framework.Collection.Publisher")]
        internal StatefulPublisher<Checkpoint, AlignableItem<T>> _publisher;

        /// <summary>
        /// When true, a subscriber's state is never discarded during alignment, though newer items
        /// are still sent.
        /// </summary>
        protected bool _fullPreventDiscard = false;

        /// <summary>
        /// Uses the informed endpoints for every service interface
        /// </summary>
        /// <param name="endpoints">Informed endpoints to be used</param>
        /// <returns>Collection of endpoints by service interface</returns>
        protected internal static Dictionary<ServiceInterface, EndpointAddress[]> AdjustEndpoints(EndpointAddress[] endpoints)
        {
            // Maps all five service interfaces to the same array. A null array maps every
            // interface to null.
            var adjusted = new Dictionary<ServiceInterface, EndpointAddress[]>
            {
                { ServiceInterface.Executor, endpoints },
                { ServiceInterface.Observed, endpoints },
                { ServiceInterface.Publish, endpoints },
                { ServiceInterface.Query, endpoints },
                { ServiceInterface.Remote, endpoints }
            };

            return adjusted;
        }

        internal override string[] Partitions
        {
            // Null whenever there is no publisher. The Information, Status and Control properties
            // below follow the same rule.
            get { return _publisher == null ? null : _publisher.Information.Partitions; }
        }

        [Monitorable("ServiceInformation", "The observed set's information", MonitorLevelTypes.Framework, "Framework.Collection.ServiceInformation")]
        public ServiceInformation Information
        {
            get { return _publisher == null ? null : _publisher.Information; }
        }

        [Monitorable("Status", "The observed set's status", MonitorLevelTypes.Framework, "Framework.Collection.Status")]
        public Status<ServiceStatus> Status
        {
            get { return _publisher == null ? null : _publisher.Status; }
        }

        public ControlledService Control
        {
            get { return _publisher == null ? null : _publisher.Control; }
        }

        internal virtual void HandleNewSubscriber(object sender, PartitionedEventArgs<StatefulPublisher<Checkpoint, AlignableItem<T>>.StatefulSubscription> subscription)
        {
            _logger.WriteDebug("Synchronizing Aligned: id {0}", subscription.Tag);

            var preventDiscard = false;

            var aligned = subscription.Data.Checkpoint;
            // A virtual hook; this implementation always reports preventDiscard as false.
            var check = GetSynchronicationCheckpoint(subscription.EventPartition, out preventDiscard);

            _logger.WriteDebug("Aligned checkpoint is {0}>{1} while Observed checkpoint is {2}>{3}. Discard needed? {4}",
                    aligned.Version, aligned.LastUpdated.Ticks, check.Version, check.LastUpdated.Ticks, check.Version != aligned.Version || (!preventDiscard && check.Version == aligned.Version && check.LastUpdated < aligned.LastUpdated));

            _logger.WriteDebug("Default Prevent Discard is {0}. Discard needed? {1}", _fullPreventDiscard, check.Version != aligned.Version || (!preventDiscard && check.Version == aligned.Version && check.LastUpdated < aligned.LastUpdated));

            // sync if missing part
            if (check.Version != aligned.Version || (!preventDiscard && check.Version == aligned.Version && check.LastUpdated < aligned.LastUpdated))
            {
                // The subject-wide setting overrides the per-partition decision, so no discard or
                // reset happens here.
                if (!_fullPreventDiscard)
                {
                    subscription.Data.SendAlignmentDiscard();
                    aligned.Reset();
                }
            }

            // The read lock is held while newer items are gathered and sent and while the end
            // marker goes out.
            syncObj.EnterReadLock();

            try
            {
                // Any difference in version or timestamp resends items newer than the subscriber's
                // checkpoint. Equal checkpoints send only the end marker.
                if (check.Version != aligned.Version || check.LastUpdated != aligned.LastUpdated)
                {
                    var toSync = GetMoreRecentItems(subscription.EventPartition, aligned);
                    foreach (var itemToSync in toSync)
                        subscription.Data.SendAlignmentMessage(itemToSync.GetPartitionValues(Definition.Partition), itemToSync);
                }

                // The end marker carries the local checkpoint, not the subscriber's.
                subscription.Data.SendAlignmentEnd(AlignableItem<T>.GetCheckpointer(check.Version, check.LastUpdated));
            }
            finally
            {
                syncObj.ExitReadLock();
            }

            _logger.WriteDebug("Synchronized Aligned: id {0}", subscription.Tag);
        }

        internal override void HandleStorageChanged(object sender, LocalCollectionChangedEventArgs<AlignableItem<T>> e)
        {
            // The base handling runs first, and only then is the change forwarded to subscribers.
            base.HandleStorageChanged(sender, e);

            switch (e.Operation)
            {
                case LocalCollectionOperations.Add:
                case LocalCollectionOperations.Replace:
                    Send(e.Partition, e.NewItem);
                    break;
                case LocalCollectionOperations.Remove:
                    // A removal goes out as the old item marked Destroy, so subscribers know to
                    // delete it.
                    e.OldItem.LastOperation = AlignableCollectionOperations.Destroy;
                    Send(e.Partition, e.OldItem);
                    break;
                case LocalCollectionOperations.Reset:
                    // all partitions are reset by a reset event under "*" - use version and lastupdated from first partition
                    var lastcheck = AlignableItem<T>.GetPrototype(Definition.Fields.Definer);
                    // ElementAt(0) requires at least one checkpoint. A reset is broadcast once
                    // under "*" as a Clear carrying that first checkpoint's version and timestamp.
                    var cp = Checkpoints.Values.ElementAt(0);
                    lastcheck.LastOperation = AlignableCollectionOperations.Clear;
                    lastcheck.Version = cp.Version;
                    lastcheck.LastUpdated = cp.LastUpdated;

                    Send("*", lastcheck);
                    break;
            }
        }

        protected virtual void Create(IRegisterer registerer, string scope, string subject, string[] partitions, ServiceBehavior behavior, Dictionary<ServiceInterface, EndpointAddress[]> endpoints, string family, IDispatchingContext context)
        {
            // Partitions may be given only if the collection defines a partition.
            if (Definition.Partition == null && (partitions != null && partitions.Length > 0)) throw new InvalidPartionException(_logger, Definition.Partition, "No partition is defined in the collection. No partitions can be specified");
            partitions = PartitionHelper.Reduce(partitions);
            // Reduced partitions that come back null mean the whole set, so the checkpoint is
            // keyed by "*". The publisher still receives the null.
            InitializeCheckpoint(partitions == null ? new string[] { "*" } : partitions);

            _publisher = new StatefulPublisher<Checkpoint, AlignableItem<T>>(registerer, scope, subject, partitions, behavior, endpoints, family, context);
            _publisher.NewSubscriber += HandleNewSubscriber;
            _publisher.AcceptingConnection += HandleAcceptingConnection;
            _publisher.Error += HandleError;

            // A substring match: any NoDiscardServices entry contained in the subject turns
            // discarding off. This must run after the publisher exists, because Information comes
            // from it.
            _fullPreventDiscard = ISCContext.Application.NoDiscardServices.Exists(s => this.Information.Subject.Contains(s));
            _logger.WriteDebug("Prevent discard for {0} is {1}", this.Information.Subject, _fullPreventDiscard);

            this.Statistics = new ObservedSetStatistics<T>(this, _publisher);

            // The overridden CreateDispatcher does nothing without a publisher, so this call, made
            // after the publisher is built, is the one that creates the dispatcher.
            CreateDispatcher();
        }

        internal ObservedSet(CollectionDefinition collectionDefinition, IRegisterer registerer, string scope, string subject, string[] partitions, ServiceBehavior behavior,
            string storageType, string storageIdentifier, bool clearStorage, Dictionary<ServiceInterface, EndpointAddress[]> endpoints, string family, IDispatchingContext context)
            : base(collectionDefinition, storageType, String.IsNullOrEmpty(storageIdentifier) ? CreateCollectionIdentifier(scope, subject, partitions, "Observed") : storageIdentifier, clearStorage, family, context)
        {
            Create(registerer, scope, subject, partitions, behavior, endpoints, family, context);
        }

        /// <summary>
        /// Shares the master's threading family and context, and registers through the global
        /// service locator.
        /// </summary>
        public ObservedSet(MessageSet<T> master, string scope, string subject, string[] partitions = null, ServiceBehavior behavior = ServiceBehavior.Exclusive, Dictionary<ServiceInterface, EndpointAddress[]> endpoints = null) : base(master)
        {
            Create(ISCContext.ServiceLocator, scope, subject, partitions, behavior, endpoints, master.Threading.Family, master.Threading.Context);
        }

        public ObservedSet(CollectionDefinition collectionDefinition, string scope, string subject, string[] partitions = null,
            ServiceBehavior behavior = ServiceBehavior.Exclusive, string storageType = "memory", string storageIdentifier = null, bool clearStorage = false, Dictionary<ServiceInterface, EndpointAddress[]> endpoints = null, string family = null, IDispatchingContext context = null, ILocator locator = null)
            : base(collectionDefinition, storageType, storageIdentifier == null ? CreateCollectionIdentifier(scope, subject, partitions, "Observed") : storageIdentifier, clearStorage, family, context)
        {
            Create(locator == null ? ISCContext.ServiceLocator : locator, scope, subject, partitions, behavior, endpoints, family, context);
        }

        public ObservedSet(CollectionDefinition collectionDefinition, string scope, string subject, string[] partitions = null,
            ServiceBehavior behavior = ServiceBehavior.Exclusive, string storageType = "memory", string storageIdentifier = null, bool clearStorage = false, EndpointAddress[] endpoints = null, string family = null, IDispatchingContext context = null, ILocator locator = null)
            : base(collectionDefinition, storageType, storageIdentifier == null ? CreateCollectionIdentifier(scope, subject, partitions, "Observed") : storageIdentifier, clearStorage, family, context)
        {
            // The flat endpoint array is expanded to every service interface by AdjustEndpoints.
            Create(locator == null ? ISCContext.ServiceLocator : locator, scope, subject, partitions, behavior, AdjustEndpoints(endpoints), family, context);
        }

        internal virtual Checkpoint GetSynchronicationCheckpoint(string partition, out bool preventDiscard)
        {
            preventDiscard = false;
            return Checkpoints[partition];
        }

        internal virtual void Send(string partition, AlignableItem<T> message)
        {
            // Messages are dropped without error while there is no publisher or it is not active.
            if (_publisher != null && _publisher.Status.Current == ServiceStatus.Active) _publisher.Send(partition, message);
        }

        [Obsolete("This method will be removed in future versions. Use method Pause instead to disconnect all subscribers", false)]
        public virtual void DisconnectAll()
        {
            if (_publisher != null && _publisher.Status.Current == ServiceStatus.Active) _publisher.Unsubscribe();
        }

        [Obsolete("This method will be removed in future versions", false)]
        public virtual void Reset()
        {
            if (_publisher != null && _publisher.Status.Current == ServiceStatus.Active) _publisher.Reset();
        }

        public virtual void Pause()
        {
            if (_publisher != null && _publisher.Status.Current == ServiceStatus.Active) _publisher.Pause();
        }

        protected override void InitializeCheckpoint(string[] partitions)
        {
            // Null partitions skip checkpoint setup here; Create always passes a non-null array.
            if (partitions == null) return;
            base.InitializeCheckpoint(partitions);
        }

        protected override void CreateDispatcher()
        {
            if (_publisher != null) base.CreateDispatcher();
        }

        public virtual void Start()
        {
            // Does nothing if already active. Otherwise the definition is registered under scope
            // and subject before the publisher starts.
            if (_publisher != null && _publisher.Status.Current != ServiceStatus.Active)
            {
                CollectionDefinitionRepository.Instance.RegisterCollectionDefinitionEntry(Information.Scope, Information.Subject, Definition);
                _publisher.Start();
            }
        }

        public virtual void Shutdown(int timeout, bool waitForCompletion = true)
        {
            if (_publisher != null) _publisher.Shutdown(timeout, waitForCompletion);
            // Dispose runs even when there is no publisher to shut down.
            Dispose();
        }

        #region IDisposable Members
        public override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The publisher is disposed and cleared so that later calls see null and do
                // nothing.
                if (_publisher != null) _publisher.Dispose();
                _publisher = null;
                // DON'T RELEASE CONTEXT IS SHARED
            }

            base.Dispose(disposing);
        }
        #endregion
    }
}
