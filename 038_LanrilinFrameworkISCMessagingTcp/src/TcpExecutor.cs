using System;
using System.Collections.Generic;
using System.Linq;
using Lanrilin.Framework.ISC.Core;
using Lanrilin.Framework.ISC.Core.ConnectedEndpoint;
using Lanrilin.Framework.ISC.Core.Threading;
using Lanrilin.Framework.ISC.Messaging;
using Lanrilin.Framework.ISC.Messaging.Runtime;

namespace ISC.Messaging.Tcp
{
    /// <summary>
    /// Serves requests: each Request frame becomes an IRequest, pending until its last reply, its
    /// exception reply, an Abort frame from the requester or the requester's disconnection.
    /// </summary>
    internal class TcpExecutor<TRequest, TResponse> : TcpServerEndpoint, IExecutor<TRequest, TResponse>
        where TRequest : class, ISerializable
        where TResponse : class, ISerializable
    {
        private readonly TRequest _prototype;
        private readonly Dictionary<IConnectedEndpoint, Dictionary<long, TcpRequest<TRequest, TResponse>>> _pending = new Dictionary<IConnectedEndpoint, Dictionary<long, TcpRequest<TRequest, TResponse>>>();

        public event EventHandler<MessagingEventArgs<EndpointAddress>> RequesterDisconnected;
        public event EventHandler<MessagingEventArgs<IRequest<TRequest, TResponse>>> Request;
        public event EventHandler<MessagingEventArgs<IRequest<TRequest, TResponse>>> Abort;

        internal TcpExecutor(TRequest prototype, EndpointAddress endpoint, IDispatchingContext dispctx)
            : base(endpoint, dispctx)
        {
            _prototype = prototype;
        }

        protected override void OnFrame(IConnectedEndpoint connection, EnvelopeKind kind, long id, byte[] body)
        {
            switch (kind)
            {
                case EnvelopeKind.Request:
                    TRequest message;
                    try
                    {
                        message = Envelope.Read(_prototype, body);
                    }
                    catch (MessageMismatchException mismatch)
                    {
                        connection.Send(Envelope.Pack(EnvelopeKind.Exception, id, new RemoteException(mismatch).Serialize()));
                        throw;
                    }
                    var request = new TcpRequest<TRequest, TResponse>(this, connection, id, message);
                    lock (_sync)
                    {
                        if (!_connections.Contains(connection))
                            return;
                        Dictionary<long, TcpRequest<TRequest, TResponse>> requests;
                        if (!_pending.TryGetValue(connection, out requests))
                            _pending[connection] = requests = new Dictionary<long, TcpRequest<TRequest, TResponse>>();
                        requests[id] = request;
                    }
                    EventForwarder.Fire(Request, this, new MessagingEventArgs<IRequest<TRequest, TResponse>>(request, body.Length));
                    break;
                case EnvelopeKind.Abort:
                    var aborted = Take(connection, id);
                    if (aborted != null)
                        EventForwarder.Fire(Abort, this, new MessagingEventArgs<IRequest<TRequest, TResponse>>(aborted));
                    break;
                default:
                    throw new ISCException("Unexpected {0} frame on executor {1}", kind, _endpoint);
            }
        }

        protected override void OnConnectionClosed(IConnectedEndpoint connection, bool lost)
        {
            lock (_sync)
                _pending.Remove(connection);
            if (lost)
                EventForwarder.Fire(RequesterDisconnected, this, new MessagingEventArgs<EndpointAddress>(AddressOf(connection)));
        }

        internal bool IsPending(TcpRequest<TRequest, TResponse> request)
        {
            lock (_sync)
            {
                Dictionary<long, TcpRequest<TRequest, TResponse>> requests;
                return _pending.TryGetValue(request.Connection, out requests) && requests.ContainsKey(request.Id);
            }
        }

        /// <summary>
        /// Sends a reply frame while the request is pending; a last reply or an exception ends it.
        /// </summary>
        internal bool Reply(TcpRequest<TRequest, TResponse> request, EnvelopeKind kind, byte[] body)
        {
            lock (_sync)
            {
                if (!IsPending(request))
                    return false;
                if (kind != EnvelopeKind.Reply)
                    _pending[request.Connection].Remove(request.Id);
            }
            if (request.Connection.Send(Envelope.Pack(kind, request.Id, body)))
                return true;
            OnError(new TCPSendFailedException("Reply to {0} on {1} failed", request.RequesterEndpointAddress, _endpoint));
            return false;
        }

        private TcpRequest<TRequest, TResponse> Take(IConnectedEndpoint connection, long id)
        {
            lock (_sync)
            {
                Dictionary<long, TcpRequest<TRequest, TResponse>> requests;
                TcpRequest<TRequest, TResponse> request;
                if (!_pending.TryGetValue(connection, out requests) || !requests.TryGetValue(id, out request))
                    return null;
                requests.Remove(id);
                return request;
            }
        }
    }

    /// <summary>
    /// A request received by an executor, answered through its Reply methods.
    /// </summary>
    internal class TcpRequest<TRequest, TResponse> : IRequest<TRequest, TResponse>
        where TRequest : class, ISerializable
        where TResponse : class, ISerializable
    {
        private readonly TcpExecutor<TRequest, TResponse> _executor;

        internal IConnectedEndpoint Connection { get; private set; }
        internal long Id { get; private set; }

        public event EventHandler<MessagingEventArgs<TResponse>> Sending;

        public TRequest Message { get; private set; }

        public EndpointAddress RequesterEndpointAddress { get; private set; }

        internal TcpRequest(TcpExecutor<TRequest, TResponse> executor, IConnectedEndpoint connection, long id, TRequest message)
        {
            _executor = executor;
            Connection = connection;
            Id = id;
            Message = message;
            RequesterEndpointAddress = TcpServerEndpoint.AddressOf(connection);
        }

        public bool Reply(TResponse message, bool isLastOne = true)
        {
            if (!_executor.IsPending(this))
                return false;
            var body = message.Serialize();
            EventForwarder.Fire(Sending, this, new MessagingEventArgs<TResponse>(message, body.Length));
            return _executor.Reply(this, isLastOne ? EnvelopeKind.LastReply : EnvelopeKind.Reply, body);
        }

        public bool Reply(RemoteException ex)
        {
            return _executor.Reply(this, EnvelopeKind.Exception, ex.Serialize());
        }

        public object Clone()
        {
            return MemberwiseClone();
        }
    }
}
