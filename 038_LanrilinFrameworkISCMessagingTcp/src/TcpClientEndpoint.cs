using System;
using Lanrilin.Framework.ISC.Core;
using Lanrilin.Framework.ISC.Core.ConnectedEndpoint;
using Lanrilin.Framework.ISC.Core.Threading;
using Lanrilin.Framework.ISC.Messaging;
using Lanrilin.Framework.ISC.Messaging.Control;
using Lanrilin.Framework.Logging;

namespace ISC.Messaging.Tcp
{
    /// <summary>
    /// Client side of an endpoint: one connection to the endpoint address, at the path of this
    /// client's identifier (the service and partition it wants). It is connected once the server
    /// accepts it; a connection closed before that failed (ConnectionFailedException), a lost
    /// connection raises Disconnected with a ConnectionDroppedException, Disconnect raises
    /// nothing. Control commands go both ways; a command received has this connection as its
    /// Source.
    /// </summary>
    internal abstract class TcpClientEndpoint : IClient, IControllable
    {
        protected readonly EndpointAddress _endpoint;
        protected readonly Logger _logger;
        protected readonly object _sync = new object();
        private readonly IDispatchingContext _dispctx;
        private IClientConnectionManager _manager;
        private IConnectedEndpoint _opening;
        private IConnectedEndpoint _accepted;
        private IConnectedEndpoint _connection;
        private bool _closed;

        public event EventHandler<EventArgs> Connected;
        public event EventHandler<MessagingEventArgs<Exception>> ConnectionFailed;
        public event EventHandler<MessagingEventArgs<Exception>> Disconnected;
        public event EventHandler<MessagingEventArgs<Exception>> Error;
        public event EventHandler<ControllableEventArgs<ControlCommand>> ControlCommand;

        protected TcpClientEndpoint(EndpointAddress endpoint, IDispatchingContext dispctx)
        {
            _endpoint = endpoint;
            _dispctx = dispctx;
            _logger = Logger.Get(string.Format("Tcp client [{0}]", endpoint), this);
        }

        protected IConnectedEndpoint Connection
        {
            get { lock (_sync) return _connection; }
        }

        public void Connect()
        {
            IClientConnectionManager manager;
            lock (_sync)
            {
                if (_manager != null)
                    throw new InvalidStatusException(_connection == null ? "Connecting" : "Connected", "Connect");
                _closed = false;
                _manager = manager = ConnectionFactory.CreateClient(Envelope.TransportAddress(_endpoint), _dispctx, HandleConnected, HandleDisconnected, HandleRead, _endpoint.Identifier);
            }
            manager.Start(false);
        }

        public void Disconnect()
        {
            IClientConnectionManager manager;
            IConnectedEndpoint connection;
            lock (_sync)
            {
                _closed = true;
                manager = _manager;
                connection = _connection ?? _opening;
                _manager = null;
                _connection = null;
                _opening = null;
            }
            if (connection != null)
                connection.Close();
            if (manager != null)
                manager.Close();
        }

        public void Dispose()
        {
            Disconnect();
        }

        /// <summary>
        /// Dropped while not connected.
        /// </summary>
        public void SendCommand(ControlCommand command)
        {
            var connection = Connection;
            if (connection != null)
                connection.SendCommand(command);
        }

        protected void OnError(Exception e)
        {
            EventForwarder.Fire(Error, this, new MessagingEventArgs<Exception>(e));
        }

        /// <summary>
        /// The connection is up, before Connected is raised.
        /// </summary>
        protected virtual void OnConnected(IConnectedEndpoint connection)
        {
        }

        protected virtual void OnDisconnected()
        {
        }

        protected abstract void OnFrame(EnvelopeKind kind, long id, byte[] body);

        private void HandleConnected(IConnectedEndpoint connection)
        {
            if (connection != null)
                connection.ControlCommand += (sender, e) => EventForwarder.Fire(ControlCommand, this, e);
            bool closed, accepted;
            lock (_sync)
            {
                closed = _closed;
                if (connection != null && !closed)
                    _opening = connection;
                accepted = _accepted == connection;
                _accepted = null;
            }
            if (connection == null)
                Failed(closed);
            else if (closed)
                // disconnected while connecting
                connection.Close();
            else if (accepted)
                HandleAccepted(connection);
        }

        private void HandleAccepted(IConnectedEndpoint connection)
        {
            lock (_sync)
            {
                if (_opening != connection)
                {
                    // the server was quicker than the transport's connected callback
                    if (_connection == null && !_closed)
                        _accepted = connection;
                    return;
                }
                _opening = null;
                _connection = connection;
            }
            _logger.WriteDebug("Connected to {0}", _endpoint.Address);
            OnConnected(connection);
            EventForwarder.Fire(Connected, this, EventArgs.Empty);
        }

        private void Failed(bool closed)
        {
            IClientConnectionManager manager;
            lock (_sync)
            {
                manager = _manager;
                _manager = null;
            }
            if (manager != null)
                manager.Close();
            _logger.WriteDebug("Connection to {0} failed", _endpoint.Address);
            if (!closed)
                EventForwarder.Fire(ConnectionFailed, this, new MessagingEventArgs<Exception>(new ConnectionFailedException()));
        }

        private void HandleDisconnected(IConnectedEndpoint connection)
        {
            IClientConnectionManager manager = null;
            bool accepted;
            lock (_sync)
            {
                accepted = _connection == connection;
                if (accepted)
                {
                    _connection = null;
                    manager = _manager;
                    _manager = null;
                }
                else if (_opening == connection)
                    _opening = null;
                else
                    return;
            }
            if (!accepted)
            {
                // closed by the server before it accepted
                Failed(false);
                return;
            }
            if (manager != null)
                manager.Close();
            _logger.WriteDebug("Connection to {0} lost", _endpoint.Address);
            OnDisconnected();
            EventForwarder.Fire(Disconnected, this, new MessagingEventArgs<Exception>(new ConnectionDroppedException()));
        }

        private void HandleRead(IConnectedEndpoint connection, byte[] frame)
        {
            try
            {
                long id;
                byte[] body;
                var kind = Envelope.Unpack(frame, out id, out body);
                if (kind == EnvelopeKind.Accepted)
                    HandleAccepted(connection);
                else
                    OnFrame(kind, id, body);
            }
            catch (Exception e)
            {
                OnError(e);
            }
        }
    }
}
