/*
 * Exposes query handling over a MultiExecutor<TQuery, T>. The executor's request and abort events
 * are turned into Query objects, through which the application streams result items tagged with
 * the query id and then closes the stream with an end, discard, failed-end or exception reply.
 * Executor events go through the Handle* methods into the On* methods. Most of them are queued
 * onto Threading.Dispatcher, while AcceptingConnection is fired directly on the calling thread.
 * Create wires the executor, status, statistics and dispatcher in that order. Pause, Start and
 * Shutdown delegate to the executor, and Dispose releases threading, the executor and the
 * monitoring registration.
 */
using System;
using Lanrilin.Framework.ISC.Core;
using Lanrilin.Framework.ISC.Data;
using Lanrilin.Framework.ISC.Core.Threading;
using Lanrilin.Framework.ISC.Messaging.Control;
using Lanrilin.Framework.ISC.Messaging.Locator;
using Lanrilin.Framework.ISC.Messaging.Runtime.Services.Statistics;
using Lanrilin.Framework.Monitoring;
using Lanrilin.Framework.Monitoring.Exposers;
using Lanrilin.Framework.Configuration;
using Lanrilin.Framework.Logging;

namespace Lanrilin.Framework.ISC.Messaging.Runtime.Services
{
    [Monitorable("QueryService", "The QueryService class", MonitorLevelTypes.Framework, "Framework.QueryService")]
    public class QueryService<TQuery, T> : IService, IDisposable
        where T : class, ISerializable
        where TQuery : class, ISerializable, new()
    {
        /// <summary>
        /// Answer handle for one query. Item replies carry the query id as tag, while control
        /// replies use QueryCommands values as tags, so the tag tells items from control markers.
        /// </summary>
        public class Query : ICloneable
        {
            protected Logger _logger;

            long _queryId;

            MultiExecutor<TQuery, T>.Request _context;
            QueryService<TQuery, T> _issuer;

            public TQuery RequestedQuery { get; private set; }
            public EndpointAddress QueryClientId { get { return _context.RequesterEndpointAddress; } }

            /// <summary>
            /// queryId is the tag of the incoming request message. A null query leaves
            /// RequestedQuery null; otherwise the query is cloned, so the handler gets its own
            /// copy.
            /// </summary>
            internal Query(TQuery query, long queryId, MultiExecutor<TQuery, T>.Request reqctx, QueryService<TQuery, T> issuer)
            {
                _queryId = queryId;
                _context = reqctx;
                _issuer = issuer;
                if ((object)query != null) RequestedQuery = (TQuery)query.Clone();
            }

            public bool SendDiscard()
            {
                // Sent with isLastOne false, so the exchange stays open and the Sending echo stays
                // attached.
                return _context.Reply(default(T), (long)QueryCommands.Discard, false);
            }

            public bool SendDiscardOnBehalfOfPartition(string partition)
            {
                return _context.Reply(partition, default(T), (long)QueryCommands.Discard, false);
            }

            /// <summary>
            /// Sends on the partition the query arrived on; null items are rejected before anything
            /// is sent.
            /// </summary>
            public bool SendItem(T item)
            {
                if ((object)item == null) throw new ArgumentNullException("item");
                return _context.Reply(_context.EventPartition, item, _queryId, false);
            }

            /// <summary>
            /// Lets the caller tag the item with a different partition than the one the query
            /// arrived on.
            /// </summary>
            internal bool SendItem(string partition, T item)
            {
                if ((object)item == null) throw new ArgumentNullException("item");
                return _context.Reply(partition, item, _queryId, false);
            }

            public bool SendEnd()
            {
                // Final reply: isLastOne true closes the stream and detaches the Sending echo.
                return _context.Reply(default(T), (long)QueryCommands.End, true);
            }

            public bool SendEnd(T item)
            {
                // Closes the stream with a StatusEnd marker carrying the item; unlike SendItem it
                // does not reject a null item.
                return _context.Reply(item, (long)QueryCommands.StatusEnd, true);
            }

            public bool SendFailedEnd()
            {
                return _context.Reply(default(T), (long)QueryCommands.FailedEnd, true);
            }

            public bool SendException(RemoteException ex)
            {
                if (ex == null) throw new ArgumentNullException("ex");
                // Ends the exchange with an exception reply instead of an end marker.
                return _context.Reply(ex);
            }

            public object Clone()
            {
                // Shallow copy, so the clone replies on the same request context.
                var ret = (Query)MemberwiseClone();
                ret.RequestedQuery = (TQuery)RequestedQuery.Clone();
                return ret;
            }
        }

        protected Logger _logger;

        /// <summary>
        /// Set to null by Dispose, after which Threading, Information and Control all return null.
        /// </summary>
        MultiExecutor<TQuery, T> _executor;

        internal ThreadingInformation Threading { get { return _executor == null ? null : _executor.Threading; } }

        [Monitorable("Name", "The service unique name", MonitorLevelTypes.Framework, "Framework.QueryService.ServiceName")]
        public string Name { get; private set; }

        [Monitorable("ServiceInformation", "The service information", MonitorLevelTypes.Framework, "Framework.QueryService.ServiceInformation")]
        public ServiceInformation Information { get { return _executor == null ? null : _executor.Information; } }

        [Monitorable("Status", "The service status", MonitorLevelTypes.Framework, "Framework.QueryService.Status")]
        public Status<ServiceStatus> Status { get; private set; }

        public ControlledService Control { get { return _executor == null ? null : _executor.Control; } }

        [Monitorable("Statistics", "The query service's statistics", MonitorLevelTypes.Framework, "Framework.QueryService.Statistics")]
        public QueryServiceStatistics Statistics { get; private set; }

        public event EventHandler<CancelPartitionedEventArgs<EndpointAddress>> AcceptingConnection;

        public event EventHandler<PartitionedEventArgs<Exception>> Error;

        public event EventHandler<PartitionedEventArgs<Query>> Abort;
        public event EventHandler<PartitionedEventArgs<EndpointAddress>> QueryClientDisconnected;
        public event EventHandler<PartitionedEventArgs<Query>> QueryReceived;

        internal virtual void HandleAcceptingConnection(object sender, CancelPartitionedEventArgs<EndpointAddress> e)
        {
            OnAcceptingConnection(sender, e);
        }

        internal virtual void HandleError(object sender, PartitionedEventArgs<Exception> e)
        {
            OnError(sender, e);
        }

        internal virtual void HandleAbort(object sender, PartitionedEventArgs<MultiExecutor<TQuery, T>.Request> e)
        {
            // A new Query is built per event, with the event tag used as its query id.
            OnAbort(sender, e.EventPartition, e.InvolvedPartitions, e.DataPartition, e.Tag, new Query(e.Data.RequestReceived, e.Tag, e.Data, this));
        }

        internal virtual void HandleRequesterDisconnected(object sender, PartitionedEventArgs<EndpointAddress> e)
        {
            OnRequesterDisconnected(sender, e);
        }

        internal virtual void HandleRequest(object sender, PartitionedEventArgs<MultiExecutor<TQuery, T>.Request> e)
        {
            OnQueryRequest(sender, e.EventPartition, e.InvolvedPartitions, e.DataPartition, e.Tag, new Query(e.Data.RequestReceived, e.Tag, e.Data, this));
        }

        protected virtual void OnAcceptingConnection(object sender, CancelPartitionedEventArgs<EndpointAddress> e)
        {
            // Fired synchronously rather than queued on the dispatcher like the other events.
            EventForwarder.Fire(AcceptingConnection, sender, e, _logger, "QueryService.AcceptingConnection");
        }

        protected virtual void OnError(object sender, PartitionedEventArgs<Exception> e)
        {
            // Queued on Threading.Dispatcher, so it needs the dispatcher that CreateDispatcher
            // assigns.
            EventForwarder.Forward(Threading.Dispatcher, Error, sender, e, _logger, "QueryService.Error");
        }

        protected virtual void OnRequesterDisconnected(object sender, PartitionedEventArgs<EndpointAddress> e)
        {
            EventForwarder.Forward(Threading.Dispatcher, QueryClientDisconnected, sender, e, _logger, "QueryService.ClientDisconnected");
        }

        protected virtual void OnAbort(object sender, string eventPartition, string[] involvedPartitions, string dataPartition, long tag, Query request)
        {
            EventForwarder.Forward(Threading.Dispatcher, Abort, sender, new PartitionedEventArgs<Query>(request, eventPartition, involvedPartitions, dataPartition, tag, 0), _logger, "QueryService.Abort");
        }

        protected virtual void OnQueryRequest(object sender, string eventPartition, string[] involvedPartitions, string dataPartition, long tag, Query query)
        {
            EventForwarder.Forward(Threading.Dispatcher, QueryReceived, sender, new PartitionedEventArgs<Query>(query, eventPartition, involvedPartitions, dataPartition, tag, 0), _logger, "QueryService.QueryReceived");
        }

        protected virtual void CreateDispatcher()
        {
            // The dispatcher is named from the subject. Errors raised by the dispatcher itself go
            // straight to Error with no partitions, bypassing the queue.
            Threading.Dispatcher = EventForwarder.AttachDispatcher(Threading.Context, "QueryService/" + Information.Subject);
            Threading.Dispatcher.Error += (sender, e) => EventForwarder.Fire(Error, sender, new PartitionedEventArgs<Exception>(e.Error, null, null, null, 0, 0));
        }

        /// <summary>
        /// Order matters: CreateDispatcher reads Threading and Information from the executor, so
        /// the executor must exist first. Statistics listens to this service's own forwarded events
        /// and to the executor's Sending and status changes.
        /// </summary>
        private void Create(IRegisterer registerer, string scope, string subject, string[] partitions, TQuery prototype, ServiceInterface interfaces, ServiceBehavior behavior, EndpointAddress[] endpoints, string family, IDispatchingContext dispctx)
        {
            _executor = new MultiExecutor<TQuery, T>(registerer, scope, subject, partitions, prototype, interfaces, behavior, endpoints, family, dispctx);

            _executor.AcceptingConnection += HandleAcceptingConnection;
            _executor.Error += HandleError;
            _executor.Abort += HandleAbort;
            _executor.RequesterDisconnected += HandleRequesterDisconnected;
            _executor.RequestReceived += HandleRequest;

            // The status object is built from the executor's current status data.
            Status = new Status<ServiceStatus>(_executor.Status.Data);

            Statistics = new QueryServiceStatistics();

            this.AcceptingConnection += Statistics.HandleAcceptingConnection;
            this.QueryClientDisconnected += Statistics.HandleQueryClientDisconnected;
            // Statistics subscribes after the service's own handlers, so it sees queries only
            // after they have been forwarded by this service.
            this.QueryReceived += Statistics.HandleQueryReceived<TQuery, T>;
            _executor.Sending += Statistics.HandleItemSending<T>;
            _executor.Status.Changed += Statistics.HandleStatusChanged;

            CreateDispatcher();

            _logger = Logger.Get(string.Format("QueryService [{0}@{1}.{2}]", scope, subject, partitions == null ? "*" : string.Join(".", partitions)), this);
        }

        internal QueryService(IRegisterer registerer, string scope, string subject, string[] partitions, TQuery prototype, ServiceInterface interfaces, ServiceBehavior behavior, EndpointAddress[] endpoints, string family, IDispatchingContext dispctx)
        {
            Create(registerer, scope, subject, partitions, prototype, interfaces, behavior, endpoints, family, dispctx);
        }

        /// <summary>
        /// Uses the global service locator when none is given, a new TQuery as prototype and the
        /// Query interface. The hash code suffix distinguishes services with the same scope,
        /// subject and partitions, and the monitoring registration is removed in Dispose.
        /// </summary>
        public QueryService(string scope, string subject, string[] partitions = null, ServiceBehavior behavior = ServiceBehavior.Exclusive, EndpointAddress[] endpoints = null, string family = null, IDispatchingContext dispctx = null, ILocator locator = null)
        {
            Create(locator ?? ISCContext.ServiceLocator, scope, subject, partitions, new TQuery(), ServiceInterface.Query, behavior, endpoints, family, dispctx);

            Name = string.Format("QueryService [{0}@{1}.{2}]", scope, subject, partitions == null ? "*" : string.Join(".", partitions)) + "_" + GetHashCode();
            ISCContext.Monitoring.Add(new TaggedMembersExposer(this), "QueryService");
        }

        public void Pause()
        {
            _executor.Pause();
        }

        public void Start()
        {
            _executor.Start();
        }

        public void Shutdown(int timeout, bool waitForCompletion = true)
        {
            _executor.Shutdown(timeout, waitForCompletion);
            // Disposes right after shutdown, so the instance cannot be restarted.
            Dispose();
        }

        /// <summary>
        /// Only explicit disposal releases anything; the finalizer path does nothing. Threading is
        /// disposed before _executor because Threading is read through the executor.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                ISCContext.Monitoring.Remove(this);

                if (Threading != null) Threading.Dispose();

                if (_executor != null) _executor.Dispose();
                _executor = null;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Calls Dispose(false), which releases nothing.
        /// </summary>
        ~QueryService()
        {
            Dispose(false);
        }
    }
}
