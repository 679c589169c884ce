using System;
using Lanrilin.Framework.ISC.Core;
using Lanrilin.Framework.ISC.Core.ConnectedEndpoint;
using Lanrilin.Framework.ISC.Core.Threading;
using Lanrilin.Framework.ISC.Messaging;

namespace ISC.Messaging.Tcp
{
    /// <summary>
    /// Receives a publisher's messages, each read into a clone of the prototype. It asks for them
    /// (a Subscribe frame) only when something handles Message at connection time, so a client
    /// kept for control commands alone receives none.
    /// </summary>
    internal class TcpSubscriber<T> : TcpClientEndpoint, ISubscriber<T> where T : class, ISerializable
    {
        private readonly T _prototype;

        public event EventHandler<MessagingEventArgs<T>> Message;

        internal TcpSubscriber(T prototype, EndpointAddress endpoint, IDispatchingContext dispctx)
            : base(endpoint, dispctx)
        {
            _prototype = prototype;
        }

        protected override void OnConnected(IConnectedEndpoint connection)
        {
            if (Message != null)
                connection.Send(Envelope.Pack(EnvelopeKind.Subscribe, 0, null));
        }

        protected override void OnFrame(EnvelopeKind kind, long id, byte[] body)
        {
            if (kind != EnvelopeKind.Message)
                throw new ISCException("Unexpected {0} frame on subscriber of {1}", kind, _endpoint);
            var message = Envelope.Read(_prototype, body);
            EventForwarder.Fire(Message, this, new MessagingEventArgs<T>(message, body.Length));
        }
    }
}
