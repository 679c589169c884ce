/*
 * Serves a collection to remote callers. An InternalQueryService receives CollectionCommand
 * queries, and each one is raised as Executing, checked against AllowedOperations, performed on
 * the target collection, and answered with zero or more items and then an end message, or with an
 * exception. Service errors are forwarded to the Error event through the service's dispatcher. The
 * constructor wires the handlers and registers the receiver with monitoring. Start and Shutdown
 * delegate to the service, and Dispose unregisters the receiver and disposes the service.
 */
using System;
using System.Collections.Generic;
using Lanrilin.Framework.ISC.Core;
using Lanrilin.Framework.ISC.Core.Threading;
using Lanrilin.Framework.ISC.Data.Collections.Command;
using Lanrilin.Framework.ISC.Data.Command;
using Lanrilin.Framework.ISC.Messaging;
using Lanrilin.Framework.ISC.Messaging.Control;
using Lanrilin.Framework.ISC.Messaging.Locator;
using Lanrilin.Framework.ISC.Messaging.Runtime;
using Lanrilin.Framework.ISC.Messaging.Runtime.Services;
using Lanrilin.Framework.ISC.Storage;
using Lanrilin.Framework.Logging;
using Lanrilin.Framework.Monitoring.Exposers;
using System.Linq;
using Lanrilin.Framework.Monitoring;

namespace Lanrilin.Framework.ISC.Data.Collections.Remote
{
    [Monitorable("CollectionReceiver", "The CollectionReceiver class", MonitorLevelTypes.Framework, "Framework.CollectionReceiver")]
    internal class CollectionReceiver<T> : IDisposable where T : class, IMessage, IStorable, new()
    {
        Logger _logger;
        InternalQueryService<CollectionCommand<T>, CollectionCommandResponse<T>> _service;

        /// <summary>
        /// The dispatcher of the service's threading, which OnError uses to deliver Error events.
        /// </summary>
        internal EventDispatcher<EventForwarder.DispatchedEvent> Dispatcher => _service.Threading.Dispatcher;

        [Monitorable("Name", "The service unique name", MonitorLevelTypes.Framework, "Framework.CollectionReceiver.Name")]
        public string Name { get; private set; }

        [Monitorable("ServiceInformation", "The service information", MonitorLevelTypes.Framework,
            "Framework.CollectionReceiver.ServiceInformation")]
        public ServiceInformation Information => _service.Information;

        [Monitorable("Status", "The receiver status", MonitorLevelTypes.Framework, "Framework.CollectionReceiver.Status")]
        public Status<ServiceStatus> Status => _service.Status;

        /// <summary>
        /// When null, every operation is allowed. Otherwise any operation not listed, except
        /// Custom, is rejected with CommandNotAllowedException, which reaches the caller as a
        /// remote exception.
        /// </summary>
        public CollectionCommandOperations[] AllowedOperations { get; set; }
        public ControlledService Control => _service.Control;

        public event EventHandler<CancelPartitionedEventArgs<EndpointAddress>> AcceptingConnection
        {
            add { _service.AcceptingConnection += value; }
            remove { _service.AcceptingConnection -= value; }
        }

        /// <summary>
        /// Virtual so a subclass can intercept service errors before OnError forwards them.
        /// </summary>
        internal virtual void HandleError(object sender, PartitionedEventArgs<Exception> e)
        {
            OnError(sender, e);
        }

        internal virtual void HandleQueryReceived(object sender, PartitionedEventArgs<QueryService<CollectionCommand<T>,
            CollectionCommandResponse<T>>.Query> e)
        {
            _logger.WriteDebug("Command Received on {0}", e.EventPartition, e.Tag);
            try
            {
                // The command's Operation is cast to CollectionCommandOperations to choose the
                // branch below.
                var op = (CollectionCommandOperations)e.Data.RequestedQuery.Operation;
                var args = new RemoteCollectionEventArgs<T>(e.Data, e.Data.RequestedQuery);

                // Executing handlers run before any check, so they also see operations that
                // AllowedOperations would reject.
                OnQueryReceived(this, args);

                // Custom commands and commands cancelled by an Executing handler return here, and
                // this method sends no end or exception reply for them. Custom is tested before
                // the allow list, so it bypasses AllowedOperations.
                if ((op == CollectionCommandOperations.Custom) || args.Cancel)
                    return;

                if (AllowedOperations != null)
                    if (!AllowedOperations.Contains(op))
                        throw new CommandNotAllowedException(op.ToString());


                IEnumerable<T> res = null;
                var result = true;
                // Only Query uses the collection's enumerating Perform. Every other operation
                // casts the target to IDevicable and gets back only a success flag.
                if (op == CollectionCommandOperations.Query)
                    result = _target.Perform(e.Data.RequestedQuery, out res);

                else
                    result = ((IDevicable)_target).Perform(e.Data.RequestedQuery);


                // Items are streamed only for a successful Query, with one SendItem per item. A
                // failed operation still gets an end message, with Result false and no items.
                if (result)
                {
                    if (op == CollectionCommandOperations.Query)
                    {
                        foreach (var i in res)
                        {
                            e.Data.SendItem("*", new CollectionCommandResponse<T>
                            {
                                Result = result,
                                Item = i
                            });
                        }
                    }

                }

                // The end message carries the overall result and no item, which tells the caller
                // the reply is complete.
                e.Data.SendEnd(new CollectionCommandResponse<T>
                {
                    Result = result,
                    Item = null
                });
            }
            catch (Exception ex)
            {
                // Any exception, including CommandNotAllowedException, is wrapped in a
                // RemoteException and sent back in place of an end message.
                e.Data.SendException(new RemoteException(ex));
            }
        }


        /// <summary>
        /// Error goes through the service dispatcher, while OnQueryReceived fires Executing
        /// directly without it.
        /// </summary>
        protected virtual void OnError(object sender, PartitionedEventArgs<Exception> e)
        {
            EventForwarder.Forward(Dispatcher, Error, sender, e, _logger, "CollectionReceiver.Error");
        }

        public event EventHandler<PartitionedEventArgs<Exception>> Error;

        private void OnQueryReceived(object sender, RemoteCollectionEventArgs<T> e)
        {
            EventForwarder.Fire(Executing, sender, e, _logger, "CollectionReceiver.Executing");
        }

        public event EventHandler<RemoteCollectionEventArgs<T>> Executing;
        private IDevicableCollection<T> _target;

        public CollectionReceiver(IDevicableCollection<T> target, string scope, string subject, string[] partitions,
            T prototype, EndpointAddress[] endpoints = null, string family = null,
            IDispatchingContext dispctx = null, ILocator locator = null)
        {
            // The locator defaults to ISCContext.ServiceLocator. The service is created as a
            // remote, exclusive query service whose command prototype is derived from the item
            // prototype.
            _target = target;
            locator = locator == null ? ISCContext.ServiceLocator : locator;
            _service = new InternalQueryService<CollectionCommand<T>, CollectionCommandResponse<T>>(locator, scope,
                subject,
                partitions, CollectionCommand<T>.GetPrototype(prototype), ServiceInterface.Remote,
                ServiceBehavior.Exclusive,
                endpoints, family, dispctx);
            _service.QueryReceived += HandleQueryReceived;
            _service.Error += HandleError;

            // target.Definition must be set, because its Identifier names the logger.
            _logger = Logger.Get(string.Format("Receiver [{0}]", _target.Definition.Identifier), this);
            Name = string.Format("Receiver [{0}@{1}.{2}]", scope, subject,
                partitions == null ? "*" : string.Join(".", partitions)) + "_" + GetHashCode();
            ISCContext.Monitoring.Add(new TaggedMembersExposer(this), "Receiver");
        }

        public void Start()
        {
            _service.Start();
        }

        public void Shutdown(int timeout, bool waitForCompletion = true)
        {
            _service.Shutdown(timeout, waitForCompletion);
        }

        /// <summary>
        /// Releases all resources used by this <see cref="CollectionReceiver{T}" /> object.
        /// </summary>
        public virtual void Dispose(bool disposing)
        {
            // Only an explicit Dispose unregisters from monitoring and disposes the service. The
            // finalizer passes false, which does nothing.
            if (disposing)
            {
                ISCContext.Monitoring.Remove(this);

                if (_service != null)
                    _service.Dispose();

                // Clearing the field lets a repeated Dispose skip the service.
                _service = null;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~CollectionReceiver()
        {
            Dispose(false);
        }
    }
}
