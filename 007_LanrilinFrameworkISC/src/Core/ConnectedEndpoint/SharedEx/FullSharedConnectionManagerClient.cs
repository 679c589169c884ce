#region using directives

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using Lanrilin.Framework.ISC.Core.ConnectedEndpoint.Direct;
using Lanrilin.Framework.ISC.Core.Threading;
using Lanrilin.Framework.ISC.Messaging.Control;
using Lanrilin.Framework.Logging;

#endregion

namespace Lanrilin.Framework.ISC.Core.ConnectedEndpoint.SharedEx
{
    /// <summary>
    /// Connection Manager to create "shared" TCPSocket to a server.
    /// Unlike the creation of regular TCPSocket for servers "shared" TCPSocket fully implements communication semantic at the application level. A single connection
    /// between a client (e.g. DCP-Proxy) and a server (e.g. SSS) can be used to transparently multiplex various services (e.g. SSSProxy). 
    /// When a service registry with a server (e.g. SSSProxy with SSS), the system checks whether there is already a "shared" TCPSocket connection (i.e. SharedClient) for that address.
    /// If it exists the service writes to the already active connection and no new TCPSocket is created for that service. If the shared TCPSocket not yet existing
    /// the system will create it (i.e. SharedClient) and it will be shared by subsequent services.
    /// The system allows for symmetric communication (e.g. "shared" TCPSockets) for client and server manager without limiting it to classic slave/client or server/master model.
    /// All of system components interacts using this type of communication (e.g. Internal manager -> RIC, SSSProxy -> SSS, ISCProxyConnector  -> ISCProxy and so on). 
    /// Both ends (e.g. client, e.g. SSSProxy and server e.g. SSS) communicate using a common PDU defined in this module. A simple statemachine implements
    /// communication semantic between client and server.
    /// For the whole single application space only a single communication channel on single TCPSocket is established at a time for a given <client - server> pair.
    /// The optional ExtraData parameter is usedto diversify different service, for a given <client - server> pair.
    /// </summary>
    public class FullSharedConnectionManagerClient : DirectSocketManager.NotificationTarget, IClientConnectionManager
    {
        private static string GetUniqueID()
        {
            return Guid.NewGuid().ToString();
        }
        /// <summary>
        /// Client Path [read only].
        /// </summary>
        public string ClientPath { get; private set; }


        /// <summary>
        /// Server Path [read only].
        /// </summary>
        public string ServerPath { get; private set; }


        /// <summary>
        /// Token <use to guarantee the unicity of the connection>.
        /// </summary>
        public string Token { get; private set; }


        /// <summary>
        /// Extra Data [clients may set this parameter using the Get/Set property] to specify a diversification to a service name or similar.
        /// </summary>
        public string ExtraData { get; set; }


        private System.Collections.Generic.List<FullSharedConnectedEndpointClient> _bridgeEndpoints =
            new System.Collections.Generic.List<FullSharedConnectedEndpointClient>();
        private Logger _logger;
        private FullSharedClient _sharedClient;
        private string _clientToken;
        private Action<IConnectedEndpoint> _onConnected;
        private Action<IConnectedEndpoint> _onDisconnected;
        private Action<IConnectedEndpoint, byte[]> _onRead;

        public FullSharedConnectionManagerClient()
        {
            _clientToken = Guid.NewGuid().ToString();
            _logger = Logger.Get("SharedEx.ClientConnectionManager");
        }

        /// <summary>
        /// The manager counts as closed only when every shared client in the static table is
        /// closed, not just the one this instance uses; an empty table reports closed.
        /// </summary>
        public override bool Closed
        {
            get
            {
                lock (_allSharedClientEx)
                {
                    foreach (var item in _allSharedClientEx)
                    {
                        if (item.Value.Closed == false)
                            return false;
                    }
                }
                return true;
            }
        }

        public override Socket Sock
        {
            get
            {
                // Returning null leaves no single socket to inspect, because sessions of this
                // manager ride on a connection shared with other services.
                return null; // no check on active sessions, just close every socket.
            }
        }

        public void Initialize(TCPEndpointAddress address, IDispatchingContext disp, Action<IConnectedEndpoint> onConnected, Action<IConnectedEndpoint> onDisconnected, Action<IConnectedEndpoint, byte[]> onRead)
        {

            if (address.IsWildIpAddress())
                throw new ISCException("SharedEx.ClientConnectionManager: Specified IP address for target is not univocal:{0}", address);
            if (address.IsWildPortAddress())
                throw new ISCException("SharedEx.ClientConnectionManager: Specified Port for target is not univocal:{0}", address);
            if (!address.IsShareEx())
                throw new ISCException("SharedEx.ClientConnectionManager: Specify a valid SharedEx address [address:port#path]", address);

            var addr = address.DirectBase();
            // The key joins the direct address, the dispatching context identity and the shared
            // socket id for ExtraData, so two managers reuse one FullSharedClient only when all
            // three match; a null context maps to "default".
            var shareSocketKey = addr + @"<d:" + (disp == null ? "default" : disp.GetHashCode().ToString()) + ISCContext.Application.GetSharedSocketId(ExtraData) + @">";

            _logger.WriteDebug("SharedEx.ClientConnectionManager: Initializing client connection to address [{0}] token [{1}] ExtraData [{2}] shareSocketKey [{3}]", address, _clientToken, ExtraData, shareSocketKey);

            _sharedClient = null;

            _onConnected = onConnected;
            _onDisconnected = onDisconnected;
            _onRead = onRead;

            // per i SHARED devo astrarre il concetto di connessione/sessione
            lock (_allSharedClientEx)
            {
                // The lookup and the insert happen under one lock so two services initializing for
                // the same key cannot both create a FullSharedClient.
                if (!_allSharedClientEx.TryGetValue(shareSocketKey, out _sharedClient))
                // if some other service has already created a SharedEx the service reiees on this SharedEx
                // other the new created SharedEx will be available for other services
                // no times setted up for registration
                {
                    _logger.WriteDebug("SharedEx.ClientConnectionManager: new SharedClientEx created address [{0}] token [{1}] ExtraData [{2}] shareSocketKey [{3}]", address, _clientToken, ExtraData, shareSocketKey);
                    _sharedClient = new FullSharedClient(addr, disp);

                    _allSharedClientEx[shareSocketKey] = _sharedClient;
                }
            }
            // this is the "instance" of the active connection for this service
            ClientPath = "#" + GetUniqueID();
            ServerPath = address.Path;  // example "#BACO" --> server will create a new endpoind associated to a service named BACO using the SharedEx
            // If TCPEndPointAddress had only IP:Port no process could spcecify detail about the service to be created
        }

        public TCPEndpointAddress[] Start()
        {
            return Start(true);
        }

        public TCPEndpointAddress[] Start(bool useConnectRetry)
        {
            // The session must be registered with the shared client before the instance is
            // started, so the open response can find this manager.
            _sharedClient.CreateSession(this, ClientPath, ServerPath, ExtraData);

            return _sharedClient.StartInstance(useConnectRetry);
        }

        public override void Close()
        {
            _logger.WriteDebug("SharedEx.ClientConnectionManager.Close: close bridged endpoints for ClientPath [{0}] ServerPath [{1}] service [{2}]", ClientPath, ServerPath, ExtraData);
            FullSharedConnectedEndpointClient toClose = null;
            lock (_bridgeEndpoints)
            {
                // Only the endpoint matching this manager's own ClientPath and ServerPath is
                // closed; if the session never opened there is nothing to close and the method
                // returns early.
                toClose = _bridgeEndpoints.FirstOrDefault(ep => ep.ClientPath == ClientPath && ep.ServerPath == ServerPath);
            }
            if (toClose == null)
                return;

            // The endpoint is closed outside the lock so the close path can call back into this
            // manager without holding _bridgeEndpoints.
            toClose.Close();

            lock (_bridgeEndpoints)
            {
                _bridgeEndpoints.Remove(toClose);
            }
        }

        public void Dispose()
        {
            Close();
        }

        /// <summary>
        /// Static, so every client manager in the application shares one FullSharedClient per key;
        /// entries are never removed here.
        /// </summary>
        static Dictionary<string, FullSharedClient> _allSharedClientEx = new Dictionary<string, FullSharedClient>();


        #region Requests from Endpoint

        internal void OnSessionOpenFailed(string clientPath, string serverPath, string extraData)
        {
            // A refused session is reported to the owner as a connect callback with a null
            // endpoint, so onConnected must accept null.
            _onConnected(null);

            _logger.WriteDebug("Connection Failed for ClientPath [{0}] ServerPath [{1}] service [{2}] since the server denied it", clientPath, serverPath, extraData);
        }

        internal void OnSessionOpen(string clientPath, string serverPath, string extraData)
        {
            _logger.WriteDebug("ClientConnectionManager.OnSessionOpen opening ClientBridgeEndPoint for ClientPath [{0}] ServerPath [{1}] service [{2}] since a new Session has been Opened", clientPath, serverPath, extraData);

            var newEp = new FullSharedConnectedEndpointClient(this, clientPath, serverPath, _sharedClient,extraData);
            // The owner is told before the endpoint is added to the list, so data arriving in
            // between finds no endpoint and is dropped by OnSessionData.
            _onConnected(newEp);

            lock (_bridgeEndpoints)
            {
                _bridgeEndpoints.Add(newEp);
            }

            _logger.WriteDebug("ClientConnectionManager.OnSessionOpen opened new ClientBridgeEndPoint for ClientPath [{0}] ServerPath [{1}] service [{2}] since a new Session has been Opened", clientPath, serverPath, extraData);
        }

        internal void OnSessionData(string clientPath, string serverPath, string extraData, byte[] data)
        {
            FullSharedConnectedEndpointClient toNotify = null;
            lock (_bridgeEndpoints)
            {
                toNotify = _bridgeEndpoints.FirstOrDefault(ep => ep.ClientPath == clientPath && ep.ServerPath == serverPath);
            }

            // Data for a session with no matching endpoint, such as one already closed, is
            // silently discarded.
            if (toNotify == null)
                return;

            // Data goes first to the manager-level callback and then, if set, to the endpoint's
            // own callback; both see the same array.
            _onRead(toNotify, data);
            if (toNotify.onRead != null)
                toNotify.onRead(toNotify, data);
        }

        internal void OnSessionClose(string clientPath, string serverPath, string extraData)
        {
            _logger.WriteDebug("ClientConnectionManager.OnSessionClose closing and removing for ClientPath [{0}] ServerPath [{1}] service [{2}] since a Session has been Opened", clientPath, serverPath, extraData);

            FullSharedConnectedEndpointClient toClose = null;
            lock (_bridgeEndpoints)
            {
                toClose = _bridgeEndpoints.FirstOrDefault(ep => ep.ClientPath == clientPath && ep.ServerPath == serverPath);
                // A close for an unknown or already removed session is ignored, so duplicate
                // closes notify the owner at most once.
                if (toClose == null)
                    return;

                _bridgeEndpoints.Remove(toClose);
            }

            // The disconnect callback runs outside the lock to avoid holding _bridgeEndpoints
            // during owner code.
            _onDisconnected(toClose);

            _logger.WriteDebug("ClientConnectionManager.OnSessionClose closed and removed for ClientPath [{0}] ServerPath [{1}] service [{2}] since a Session has been Opened", clientPath, serverPath, extraData);
        }


        #endregion Requests from Endpoint

    }
}
