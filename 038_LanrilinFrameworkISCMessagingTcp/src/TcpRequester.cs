using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Lanrilin.Framework.ISC.Core;
using Lanrilin.Framework.ISC.Core.Threading;
using Lanrilin.Framework.ISC.Messaging;
using Lanrilin.Framework.ISC.Messaging.Runtime;

namespace ISC.Messaging.Tcp
{
    /// <summary>
    /// Sends requests, each with its own id, and raises Response for every reply to a pending one;
    /// an exception reply comes out as Error with the RemoteException. Abort gives up every
    /// pending request (the executor raises Abort for each), and replies still arriving for them
    /// are dropped.
    /// </summary>
    internal class TcpRequester<TRequest, TResponse> : TcpClientEndpoint, IRequester<TRequest, TResponse>
        where TRequest : class, ISerializable
        where TResponse : class, ISerializable
    {
        private readonly TResponse _prototype;
        private readonly HashSet<long> _pending = new HashSet<long>();
        private long _ids;

        public event EventHandler<MessagingEventArgs<TResponse>> Response;

        internal TcpRequester(TResponse prototype, EndpointAddress endpoint, IDispatchingContext dispctx)
            : base(endpoint, dispctx)
        {
            _prototype = prototype;
        }

        public void Request(TRequest message)
        {
            var connection = Connection;
            if (connection == null)
                throw new InvalidStatusException("Disconnected", "Request");
            var id = Interlocked.Increment(ref _ids);
            lock (_sync)
                _pending.Add(id);
            if (!connection.Send(Envelope.Pack(EnvelopeKind.Request, id, message.Serialize())))
            {
                lock (_sync)
                    _pending.Remove(id);
                throw new TCPSendFailedException("Request to {0} failed", _endpoint);
            }
        }

        public void Abort()
        {
            long[] ids;
            lock (_sync)
            {
                ids = _pending.ToArray();
                _pending.Clear();
            }
            var connection = Connection;
            if (connection != null)
                foreach (var id in ids)
                    connection.Send(Envelope.Pack(EnvelopeKind.Abort, id, null));
        }

        protected override void OnDisconnected()
        {
            lock (_sync)
                _pending.Clear();
        }

        protected override void OnFrame(EnvelopeKind kind, long id, byte[] body)
        {
            lock (_sync)
            {
                if (kind != EnvelopeKind.Reply && kind != EnvelopeKind.LastReply && kind != EnvelopeKind.Exception)
                    throw new ISCException("Unexpected {0} frame on requester of {1}", kind, _endpoint);
                if (!(kind == EnvelopeKind.Reply ? _pending.Contains(id) : _pending.Remove(id)))
                    return;
            }
            if (kind == EnvelopeKind.Exception)
            {
                var exception = new RemoteException();
                exception.Deserialize(body);
                OnError(exception);
                return;
            }
            var response = Envelope.Read(_prototype, body);
            EventForwarder.Fire(Response, this, new MessagingEventArgs<TResponse>(response, body.Length));
        }
    }
}
