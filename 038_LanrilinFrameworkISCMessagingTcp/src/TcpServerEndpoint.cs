using System;
using System.Collections.Generic;
using System.Linq;
using Lanrilin.Framework.ISC.Core;
using Lanrilin.Framework.ISC.Core.ConnectedEndpoint;
using Lanrilin.Framework.ISC.Core.Threading;
using Lanrilin.Framework.ISC.Messaging;
using Lanrilin.Framework.ISC.Messaging.Control;
using Lanrilin.Framework.Logging;

namespace ISC.Messaging.Tcp
{
    /// <summary>
    /// Server side of an endpoint: listens on the endpoint address (at its identifier's path),
    /// asks AcceptingConnection about every client and tells the ones it keeps (Accepted), and
    /// raises ControlCommand for the control commands any client sends (the event's Source is that
    /// client's connection, so a reply reaches it alone).
    /// </summary>
    internal abstract class TcpServerEndpoint : IServer, IControllable
    {
        protected readonly EndpointAddress _endpoint;
        protected readonly IDispatchingContext _dispctx;
        protected readonly Logger _logger;
        protected readonly object _sync = new object();
        protected readonly List<IConnectedEndpoint> _connections = new List<IConnectedEndpoint>();
        private IServerConnectionManager _manager;

        public event EventHandler<CancelMessagingEventArgs<EndpointAddress>> AcceptingConnection;
        public event EventHandler<MessagingEventArgs<Exception>> Error;
        public event EventHandler<ControllableEventArgs<ControlCommand>> ControlCommand;

        protected TcpServerEndpoint(EndpointAddress endpoint, IDispatchingContext dispctx)
        {
            _endpoint = endpoint;
            _dispctx = dispctx;
            _logger = Logger.Get(string.Format("Tcp server [{0}]", endpoint), this);
        }

        /// <summary>
        /// Returns the addresses bound (the port the services on this address share; a port *
        /// becomes the port taken), each as a "tcp" endpoint with this endpoint's identifier.
        /// </summary>
        public EndpointAddress[] Start()
        {
            IServerConnectionManager manager;
            lock (_sync)
            {
                if (_manager != null)
                    throw new InvalidStatusException("Started", "Start");
                _manager = manager = ConnectionFactory.CreateServer(Envelope.TransportAddress(_endpoint), ProviderFactory.Backlog, _dispctx, HandleConnected, HandleDisconnected, HandleRead, _endpoint.Identifier);
            }
            try
            {
                var path = new TCPEndpointAddress(_endpoint.Address).Path;
                var bound = manager.Start().SelectMany(a => a.IPs.Select(ip => new EndpointAddress("tcp", ip + ":" + a.Port + path) { Identifier = _endpoint.Identifier })).ToArray();
                _logger.WriteDebug("Listening on {0}", string.Join("|", bound.Select(ep => ep.Address)));
                return bound;
            }
            catch (Exception)
            {
                lock (_sync)
                    _manager = null;
                manager.Close();
                throw;
            }
        }

        public bool Shutdown(int timeout, bool waitForCompletion = true)
        {
            IServerConnectionManager manager;
            IConnectedEndpoint[] connections;
            lock (_sync)
            {
                manager = _manager;
                _manager = null;
                connections = _connections.ToArray();
                _connections.Clear();
            }
            if (manager != null)
                manager.Close();
            var completed = true;
            foreach (var connection in connections)
            {
                if (waitForCompletion)
                    completed &= connection.Shutdown(timeout);
                else
                    connection.Close();
                OnConnectionClosed(connection, false);
            }
            return completed;
        }

        public void DisconnectAll()
        {
            IConnectedEndpoint[] connections;
            lock (_sync)
            {
                connections = _connections.ToArray();
                _connections.Clear();
            }
            foreach (var connection in connections)
            {
                connection.Close();
                OnConnectionClosed(connection, false);
            }
        }

        public void Dispose()
        {
            Shutdown(0, false);
        }

        /// <summary>
        /// Sends the command to every connected client.
        /// </summary>
        public void SendCommand(ControlCommand command)
        {
            IConnectedEndpoint[] connections;
            lock (_sync)
                connections = _connections.ToArray();
            foreach (var connection in connections)
                connection.SendCommand(command);
        }

        internal static EndpointAddress AddressOf(IConnectedEndpoint connection)
        {
            var remote = connection.GetRemoteAddress();
            return remote == null ? null : remote.ToEndpointAddress().FirstOrDefault();
        }

        protected void OnError(Exception e)
        {
            EventForwarder.Fire(Error, this, new MessagingEventArgs<Exception>(e));
        }

        /// <summary>
        /// A kind of frame this endpoint serves, read from a client.
        /// </summary>
        protected abstract void OnFrame(IConnectedEndpoint connection, EnvelopeKind kind, long id, byte[] body);

        /// <summary>
        /// A client went away; lost is false when this server closed it.
        /// </summary>
        protected virtual void OnConnectionClosed(IConnectedEndpoint connection, bool lost)
        {
        }

        private void HandleConnected(IConnectedEndpoint connection)
        {
            var args = new CancelMessagingEventArgs<EndpointAddress>(AddressOf(connection));
            try
            {
                EventForwarder.Fire(AcceptingConnection, this, args);
            }
            catch (Exception e)
            {
                args.Cancel = true;
                OnError(e);
            }
            if (args.Cancel)
            {
                _logger.WriteDebug("Refused connection from {0}", args.Data);
                connection.Close();
                return;
            }
            connection.ControlCommand += (sender, e) => EventForwarder.Fire(ControlCommand, this, e);
            lock (_sync)
                _connections.Add(connection);
            connection.Send(Envelope.Pack(EnvelopeKind.Accepted, 0, null));
            _logger.WriteDebug("Accepted connection from {0}", args.Data);
        }

        private void HandleDisconnected(IConnectedEndpoint connection)
        {
            bool known;
            lock (_sync)
                known = _connections.Remove(connection);
            if (known)
                OnConnectionClosed(connection, true);
        }

        private void HandleRead(IConnectedEndpoint connection, byte[] frame)
        {
            try
            {
                long id;
                byte[] body;
                var kind = Envelope.Unpack(frame, out id, out body);
                OnFrame(connection, kind, id, body);
            }
            catch (Exception e)
            {
                OnError(e);
            }
        }
    }
}
