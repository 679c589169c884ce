using System;
using System.Collections.Generic;
using System.Linq;
using Lanrilin.Framework.ISC.Core;
using Lanrilin.Framework.ISC.Core.ConnectedEndpoint;
using Lanrilin.Framework.ISC.Core.Threading;
using Lanrilin.Framework.ISC.Messaging;

namespace ISC.Messaging.Tcp
{
    /// <summary>
    /// Sends each message to the clients that asked for the published messages (a Subscribe
    /// frame); clients that only exchange control commands, such as the locator's controllers,
    /// get none.
    /// </summary>
    internal class TcpPublisher<T> : TcpServerEndpoint, IPublisher<T> where T : class, ISerializable
    {
        private readonly HashSet<IConnectedEndpoint> _subscribers = new HashSet<IConnectedEndpoint>();

        public event EventHandler<CancelMessagingEventArgs<T>> Sending;

        internal TcpPublisher(EndpointAddress endpoint, IDispatchingContext dispctx)
            : base(endpoint, dispctx)
        {
        }

        /// <summary>
        /// Returns the number of subscribers the message was handed to; 0 when a Sending handler
        /// cancels it.
        /// </summary>
        public int Send(T message)
        {
            var body = message.Serialize();
            var args = new CancelMessagingEventArgs<T>(message, body.Length);
            EventForwarder.Fire(Sending, this, args);
            if (args.Cancel)
                return 0;

            IConnectedEndpoint[] subscribers;
            lock (_sync)
                subscribers = _subscribers.ToArray();
            var frame = Envelope.Pack(EnvelopeKind.Message, 0, body);
            var sent = 0;
            foreach (var subscriber in subscribers)
            {
                if (subscriber.Send(frame))
                    sent++;
                else
                    OnError(new TCPSendFailedException("Send of a message to {0} on {1} failed", AddressOf(subscriber), _endpoint));
            }
            return sent;
        }

        protected override void OnFrame(IConnectedEndpoint connection, EnvelopeKind kind, long id, byte[] body)
        {
            if (kind != EnvelopeKind.Subscribe)
                throw new ISCException("Unexpected {0} frame on publisher {1}", kind, _endpoint);
            lock (_sync)
            {
                if (_connections.Contains(connection))
                    _subscribers.Add(connection);
            }
        }

        protected override void OnConnectionClosed(IConnectedEndpoint connection, bool lost)
        {
            lock (_sync)
                _subscribers.Remove(connection);
        }
    }
}
