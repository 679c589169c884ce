#region using directives

using System;
using System.Collections.Generic;
using System.Linq;
using Lanrilin.Framework.ISC.Core.Threading;
using Lanrilin.Framework.Logging;

#endregion

namespace Lanrilin.Framework.ISC.Core.ConnectedEndpoint.SharedEx
{
    /// <summary>
    /// Connection Manager to create "shared" TCPSocket to a server.
    /// Unlike the creation of regular TCPSocket for servers "shared" TCPSocket fully implements communication semantic at the application level. A single connection
    /// between a client (e.g. DCP-Proxy) and a server (e.g. SSS) can be used to transparently multiplex various services (e.g. SSSProxy). When a service registry
    /// with a server (e.g. SSSProxy with SSS), the system checks whether there is already a "shared" TCPSocket connection (i.e. SharedClient) for that address.
    /// If it exists the service writes to the already active connection and no new TCPSocket is created for that service. If the shared TCPSocket not yet existing
    /// the system will create it (i.e. SharedClient) and it will be shared by subsequent services.
    /// The system allows for symmetric communication (e.g. "shared" TCPSockets) for client and server manager without limiting it to classic slave/client or server/master model.
    /// All of system components interacts using this type of communication (e.g. Internal manager -> RIC, SSSProxy -> SSS, ISCProxyConnector  -> ISCProxy and so on). 
    /// Both ends (e.g. client, e.g. SSSProxy and server e.g. SSS) communicate using a common PDU defined in this module. A simple statemachine implements
    /// communication semantic between client and server.
    /// For the whole single application space only a single communication channel on single TCPSocket is established at a time for a given <client - server> pair.
    /// The optional ExtraData parameter is usedto diversify different service, for a given <client - server> pair.
    /// </summary>
    public class FullSharedConnectionManagerServer : IServerConnectionManager
    {
        private static string GetUniqueID()
        {
            return Guid.NewGuid().ToString();
        }
        /// <summary>
        /// Extra Data [clients may set this parameter using the Get/Set property] to specify a diversification to a service name or similar.
        /// </summary>
        public string ExtraData { get; set; }

        public string Path;



        /// <summary>
        /// Read and written under its own lock.
        /// </summary>
        private System.Collections.Generic.List<FullSharedConnectedEndpointServer> _bridgeEnpoints = new System.Collections.Generic.List<FullSharedConnectedEndpointServer>();
        private Logger _logger;
        private FullSharedServer _sharedServer;
        private int _maxBacklog;

        public System.Func<ConnectPendingAction> OnConnectRequest { get; set; }


        /// <summary>
        /// Endpoints whose accept decision is pending, in arrival order; FinishPendingConnection
        /// always takes the oldest one.
        /// </summary>
        private List<IConnectedEndpoint> _deferredConns = new List<IConnectedEndpoint>();
        /// <summary>
        /// Data received for a deferred endpoint is held here, one list per endpoint, until Flush
        /// delivers it.
        /// </summary>
        private System.Collections.Generic.Dictionary<IConnectedEndpoint, List<byte[]>> queuedData = new System.Collections.Generic.Dictionary<IConnectedEndpoint, List<byte[]>>();
        /// <summary>
        /// Lets Flush skip the lock when nothing is queued; it is set and cleared only under the
        /// queuedData lock.
        /// </summary>
        private bool hasPendingData = false;

        private bool isConnectionPendingFinish(IConnectedEndpoint ep)
        {
            lock (_deferredConns)
            {
                // Empty list is checked first so the common case returns false without a scan.
                if (_deferredConns.Count == 0)
                    return false;

                return _deferredConns.Contains(ep);
            }
        }

        public FullSharedConnectionManagerServer(int maxBacklog)
        {
            _maxBacklog = maxBacklog;

            _logger = Logger.Get("SharedEx.ServerConnectionManager");
        }

        internal void OnSessionOpen(FullSharedServer sharedServer, string clientPath, string serverPath)
        {
            _logger.WriteDebug("ServerConnectionManager.OnSessionOpen opening ServerBridgeEndPoint for ClientPath [{0}] ServerPath [{1}] service [{2}]", clientPath, serverPath, ExtraData);

            var newEp = new FullSharedConnectedEndpointServer(this, sharedServer, clientPath, serverPath, ExtraData);

            // With no decision callback every session is accepted at once.
            if (OnConnectRequest != null)
            {
                var result = OnConnectRequest.Invoke();
                switch (result)
                {
                    case ConnectPendingAction.Accept:
                        _onConnected(newEp);
                        break;
                    case ConnectPendingAction.Deny:
                        // A denied session is closed and returns before being added to the list,
                        // so no endpoint remains for it.
                        newEp.Close();
                        return;
                    default:
                        {
                            _logger.WriteDebug("ServerConnectionManager.OnSessionOpen deferring connection for ClientPath [{0}] ServerPath [{1}] service [{2}]", clientPath, serverPath, ExtraData);
                            lock (_deferredConns)
                            {
                                _deferredConns.Add(newEp);
                            }
                        }
                        break;
                }
            }
            else
                _onConnected(newEp);
            // Accepted and deferred endpoints are both recorded, so a deferred session still
            // receives data and close events.
            lock (_bridgeEnpoints)
            {
                _bridgeEnpoints.Add(newEp);
            }

            _logger.WriteDebug("ServerConnectionManager.OnSessionOpen opened new ServerBridgeEndPoint for ClientPath [{0}] ServerPath [{1}] service [{2}]", clientPath, serverPath, ExtraData);

        }

        internal void OnSessionData(string clientPath, string serverPath, byte[] data)
        {
            FullSharedConnectedEndpointServer ep;
            lock (_bridgeEnpoints)
                ep = _bridgeEnpoints.FirstOrDefault(b => b.ClientPath == clientPath && b.ServerPath == serverPath);
            if (ep != null)
            {
                lock (queuedData)
                {
                    if (isConnectionPendingFinish(ep) || queuedData.ContainsKey(ep))
                    {
                        _logger.WriteDebug("OnReadData: queuing data for a pending connection for ClientPath [{0}] ServerPath [{1}] service [{2}]", clientPath, serverPath, ExtraData);
                        List<byte[]> dq;
                        if (!queuedData.TryGetValue(ep, out dq))
                        {
                            dq = new List<byte[]>();
                            queuedData[ep] = dq;
                        }
                        // The data is copied before queuing so later reuse of the caller's buffer
                        // does not change what is delivered.
                        dq.Add(data.ToArray());

                        hasPendingData = true;
                        return;
                    }
                }
                _onRead(ep, data);

            }
            else
                _logger.WriteWarning("SharedEx.ServerConnectionManager: HandleData cannot find BridgeEndpoint for ClientPath [{0}] ServerPath [{1}] service [{2}]", clientPath, serverPath, ExtraData);
        }

        internal void OnSessionClose(FullSharedServer sharedServer, string clientPath, string serverPath)
        {
            _logger.WriteDebug("ServerConnectionManager.OnSessionClose closing and removing for ClientPath [{0}] ServerPath [{1}] service [{2}] since a Session has been Closed", clientPath, serverPath, ExtraData);

            FullSharedConnectedEndpointServer toClose = null;
            lock (_bridgeEnpoints)
            {
                toClose = _bridgeEnpoints.FirstOrDefault(be => be.ClientPath == clientPath && be.ServerPath == serverPath);
                if (toClose == null)
                    return;

                _bridgeEnpoints.Remove(toClose);
            }

            _onDisconnected(toClose);

            _logger.WriteDebug("ServerConnectionManager.OnSessionClose closed and removed for ClientPath [{0}] ServerPath [{1}] service [{2}] since a Session has been Closed", clientPath, serverPath, ExtraData);
        }

        private Action<IConnectedEndpoint> _onConnected;
        private Action<IConnectedEndpoint> _onDisconnected;
        private Action<IConnectedEndpoint, byte[]> _onRead;

        static Dictionary<string, FullSharedServer> _allSharedServerEx = new Dictionary<string, FullSharedServer>();

        public void Initialize(TCPEndpointAddress address, IDispatchingContext disp, Action<IConnectedEndpoint> onConnected, Action<IConnectedEndpoint> onDisconnected, Action<IConnectedEndpoint, byte[]> onRead)
        {
            if (address.IsDirect())
                throw new ISCException(_logger, "Attempt to start a TCP shared server with a direct address: {0}", address);
            // Each "*" in the path is replaced by a new GUID, giving a unique service path per
            // initialization.
            if (address.Path.Contains(@"*"))
                address = new TCPEndpointAddress(address.DirectBase() + address.Path.Replace(@"*", FullSharedConnectionManagerServer.GetUniqueID()));
			
            var addr = address.DirectBase();
            // The key is built the same way as on the client side, so server managers with the
            // same address, context and shared socket id share one FullSharedServer.
            var shareSocketKey = addr + @"<d:" + (disp == null ? "default" : disp.GetHashCode().ToString()) + ISCContext.Application.GetSharedSocketId(ExtraData) + @">";

            _logger.WriteDebug("SharedEx.ServerConnectionManager: Initializing server socket at address [{0}] with backlog [{1}] ExtraData [{2}] shareSocketKey [{3}]", address, _maxBacklog, ExtraData, shareSocketKey);

            _sharedServer = null;

            lock (_allSharedServerEx)
            {
                if (!_allSharedServerEx.TryGetValue(shareSocketKey, out _sharedServer))
                {
                    _sharedServer = new FullSharedServer(addr, disp, _maxBacklog);

                    _allSharedServerEx[shareSocketKey] = _sharedServer;
                }
            }

            Path = address.Path;

            _onConnected = onConnected;
            _onDisconnected = onDisconnected;
            _onRead = onRead;

            _logger.WriteDebug("SharedEx.ServerConnectionManager: mapping server socket at address [{0}] for service [{1}] to shared server with token [{2}]", address, ExtraData, _sharedServer.Token);
            // The mapping registers this manager's path with the shared server, which later routes
            // session opens, data and closes to it.
            _sharedServer.CreateMapping(this);
        }

        public TCPEndpointAddress[] Start()
        {
            _logger.WriteDebug("SharedEx.ServerConnectionManager: start instance service [{0}] on path [{2}] to shared server with token [{1}]", ExtraData, _sharedServer.Token, Path);
            return _sharedServer.StartInstance(this);
        }

        public void Close()
        {
            _logger.WriteDebug("SharedEx.ServerConnectionManager: close instance service [{0}] on path [{2}] to shared server with token [{1}]", ExtraData, _sharedServer.Token, Path);
            _sharedServer.CloseInstance(this);
        }

        public void Flush(IConnectedEndpoint ep)
        {
            // The caller should call Flush after accepting a deferred endpoint so its queued data
            // is delivered in arrival order.
            if (hasPendingData)
            {
                lock (queuedData)
                {
                    List<byte[]> dq;
                    if (queuedData.TryGetValue(ep, out dq))
                    {
                        dq.ForEach(d => _onRead(ep, d));
                        dq.Clear();

                        queuedData.Remove(ep);

                        if (queuedData.Keys.Count == 0)
                            hasPendingData = false;
                    }
                }
            }
        }

        public IConnectedEndpoint FinishPendingConnection(bool accept)
        {
            lock (_deferredConns)
            {
                if (_deferredConns.Count == 0)
                {
                    _logger.WriteWarning("SharedEx.ServerConnectionManager: No pending connection to finish");
                    return null;
                }
                // Only the oldest deferred endpoint is finished; on refusal it is closed, yet it
                // is still returned to the caller.
                var ep = _deferredConns.ElementAt(0);
                _deferredConns.RemoveAt(0);
                if (!accept)
                    ep.Close();
                return ep;
            }
        }

        /// <remarks/>
        public void Dispose()
        {
            Close();
        }
    }
}
