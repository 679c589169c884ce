/*
 * Runs one request/response executor per channel of a MultiService and republishes their traffic
 * as partition-tagged events. Each incoming request is wrapped in a Request that records the
 * partition of the channel it arrived on and holds the transport reply context, and consumers
 * answer through that object. Inbound handlers map the sending server back to its channel key,
 * stop once Information is null, and fire only for partitions this service handles. While a
 * Request is open, every reply sent through it is echoed as a Sending event on this executor. All
 * channel events are serialized under syncObjEvents.
 */
using System;
using System.Linq;
using Lanrilin.Framework.ISC.Core;
using Lanrilin.Framework.ISC.Core.Threading;
using Lanrilin.Framework.Logging;

namespace Lanrilin.Framework.ISC.Messaging.Runtime.Services
{
    internal class MultiExecutor<TRequest, TResponse> : MultiService<TRequest>
        where TRequest : class, ISerializable
        where TResponse : class, ISerializable
    {
        /// <summary>
        /// Reply handle for one received request; it can stream several replies before a final one
        /// closes the exchange.
        /// </summary>
        internal class Request : ICloneable
        {
            Logger _logger;

            IRequest<PartitionedMessage<TRequest>, PartitionedMessage<TResponse>> _context;
            MultiExecutor<TRequest, TResponse> _issuer;

            internal string EventPartition { get; private set; }
            internal TRequest RequestReceived { get; private set; }
            public EndpointAddress RequesterEndpointAddress { get { return _context.RequesterEndpointAddress; } }

            internal Request(string eventPartition, TRequest req, IRequest<PartitionedMessage<TRequest>, PartitionedMessage<TResponse>> context, MultiExecutor<TRequest, TResponse> issuer, Logger logger)
            {
                _context = context;
                _issuer = issuer;
                _logger = logger;
                EventPartition = eventPartition;
                RequestReceived = req;
                // Hooks this context's outgoing replies to the executor's Sending event; each
                // Reply overload below detaches it when the exchange ends.
                _context.Sending += _issuer.HandleSending;
            }

            /// <summary>
            /// Replies on the partition the request arrived on, with the given tag as message tag.
            /// </summary>
            internal bool Reply(TResponse response, long tag, bool isLastOne = true)
            {
                _logger.WriteDebug("Replying: request {0}", tag);
                var ret = _context.Reply(new PartitionedMessage<TResponse>(EventPartition, response, tag), isLastOne);
                // The handler stays attached only while the stream continues: with isLastOne false
                // and a successful send it stays for further items, while a final reply or a
                // failed send detaches it.
                if (isLastOne || !ret)
                    _context.Sending -= _issuer.HandleSending;
                return ret;
            }

            /// <summary>
            /// Same as the overload above, but the caller picks the partition the reply is tagged
            /// with instead of EventPartition.
            /// </summary>
            internal bool Reply(string partition, TResponse response, long tag, bool isLastOne = true)
            {
                _logger.WriteDebug("Replying on {0}: request {1}", partition, tag);
                var ret = _context.Reply(new PartitionedMessage<TResponse>(partition, response, tag), isLastOne);
                if (isLastOne || !ret)
                    _context.Sending -= _issuer.HandleSending;
                return ret;
            }

            internal bool Reply(RemoteException ex)
            {
                _logger.WriteDebug("Replying Exception: {0}", ex.Message);
                var ret = _context.Reply(ex);
                // An exception always ends the exchange, so the handler is detached whatever the
                // reply returned.
                _context.Sending -= _issuer.HandleSending;
                return ret;
            }

            public object Clone()
            {
                // Shallow copy, so the clone shares the same reply context and issuer; only the
                // request content is cloned. The clone adds no further Sending subscription.
                var ret = (Request)MemberwiseClone();
                ret.RequestReceived = (TRequest)RequestReceived.Clone();
                return ret;
            }
        }

        public event EventHandler<PartitionedEventArgs<Request>> Abort;
        public event EventHandler<PartitionedEventArgs<EndpointAddress>> RequesterDisconnected;
        public event EventHandler<PartitionedEventArgs<Request>> RequestReceived;
        public event EventHandler<PartitionedEventArgs<TResponse>> Sending;

        internal void HandleAbort(object sender, MessagingEventArgs<IRequest<PartitionedMessage<TRequest>, PartitionedMessage<TResponse>>> e)
        {
            if (Information == null) return; // Disposed...

            // The sender is the server instance captured in CreateService, so GetKeyOf resolves
            // the channel's partition and endpoints.
            var key = _channels.GetKeyOf((IServer)sender);

            var req = new Request(key.Partition, e.Data.Message.Content, e.Data, this, _logger);

            _logger.WriteDebug("Received Abort on {0} endpoint {1}: request {2}", key.Partition, key.Endpoints, e.Data.Message.Tag);
            // key.Partition is the partition of the channel the message came in on (event
            // partition); Message.Partition is the partition the message itself names (data
            // partition).
            OnAbort(sender, key.Partition, e.Data.Message.Partition, e.Data.Message.Tag, req);
        }

        internal void HandleClientDisconnected(object sender, MessagingEventArgs<EndpointAddress> e)
        {
            if (Information == null) return; // Disposed...

            var key = _channels.GetKeyOf((IServer)sender);

            _logger.WriteDebug("Received Client Disconnected on {0} endpoint {1}", key.Partition, key.Endpoints);
            OnClientDisconnected(sender, key.Partition, e.Data);
        }

        internal void HandleRequest(object sender, MessagingEventArgs<IRequest<PartitionedMessage<TRequest>, PartitionedMessage<TResponse>>> e)
        {
            if (Information == null) return; // Disposed...

            if (_paused)
                // If paused, no message are handled
                e.Data.Reply(new RemoteException(new ServicePausedException()));
            else
            {
                var key = _channels.GetKeyOf((IServer)sender);

                var req = new Request(key.Partition, e.Data.Message.Content, e.Data, this, _logger);

                _logger.WriteDebug("Received Request on {0} endpoint {1}: request {2}", key.Partition, string.Join("|", key.Endpoints.Select(ep => ep.ToString())), e.Data.Message.Tag);
                OnRequest(sender, key.Partition, e.Data.Message.Partition, e.Data.Message.Tag, req);
            }
        }

        internal void HandleSending(object sender, MessagingEventArgs<PartitionedMessage<TResponse>> e)
        {
            // Both the event and data partition come from the outgoing message, and the involved
            // partitions are left null.
            OnSending(sender, new PartitionedEventArgs<TResponse>(e.Data.Content, e.Data.Partition, null, e.Data.Partition, e.Data.Tag, e.Length));
        }

        internal void OnAbort(object sender, string eventPartition, string dataPartition, long tag, Request e)
        {
            // Aborts for partitions this service does not handle are dropped without an event.
            if (!Information.IsHandled(dataPartition)) return;

            EventForwarder.Fire(Abort, sender, new PartitionedEventArgs<Request>(e, eventPartition, Information.GetInvolvedPartitions(dataPartition), dataPartition, tag, 0));
        }

        internal void OnClientDisconnected(object sender, string eventPartition, EndpointAddress e)
        {
            // Disconnections are not filtered by IsHandled; involved partitions are derived from
            // the channel's partition and no data partition is set.
            EventForwarder.Fire(RequesterDisconnected, sender, new PartitionedEventArgs<EndpointAddress>(e, eventPartition, Information.GetInvolvedPartitions(eventPartition), null, 0, 0));
        }

        internal void OnRequest(object sender, string eventPartition, string dataPartition, long tag, Request e)
        {
            if (!Information.IsHandled(dataPartition)) return;

            // Involved partitions are computed from the data partition, not the channel's
            // partition.
            EventForwarder.Fire(RequestReceived, sender, new PartitionedEventArgs<Request>(e, eventPartition, Information.GetInvolvedPartitions(dataPartition), dataPartition, tag, 0));
        }

        internal void OnSending(object sender, PartitionedEventArgs<TResponse> e)
        {
            EventForwarder.Fire(Sending, sender, e);
        }

        internal MultiExecutor(Locator.IRegisterer registerer, string scope, string subject, string[] partitions, TRequest prototype, ServiceInterface interfaces, ServiceBehavior behavior, EndpointAddress[] endpoints, string family, IDispatchingContext dispctx)
            : base(registerer, scope, subject, partitions, prototype, interfaces, behavior, endpoints, family, dispctx)
        {
        }

        /// <summary>
        /// Builds the executor for one endpoint. Each handler receives the created executor as
        /// sender, not the lambda's sender, so GetKeyOf can find its channel, and runs under
        /// syncObjEvents so events from different channels never interleave.
        /// </summary>
        protected override IServer CreateService(PartitionedMessage<TRequest> prototype, EndpointAddress endpoint, IDispatchingContext dispctx)
        {
            var ret = MessagingFactory.CreateExecutor<PartitionedMessage<TRequest>, PartitionedMessage<TResponse>>(prototype, endpoint, dispctx);

            ret.Error += (sender, args) => { lock (syncObjEvents) HandleError(ret, args); };
            ret.Abort += (sender, args) => { lock (syncObjEvents) HandleAbort(ret, args); };
            ret.RequesterDisconnected += (sender, args) => { lock (syncObjEvents) HandleClientDisconnected(ret, args); };
            ret.Request += (sender, args) => { lock (syncObjEvents) HandleRequest(ret, args); };

            return ret;
        }
    }
}
