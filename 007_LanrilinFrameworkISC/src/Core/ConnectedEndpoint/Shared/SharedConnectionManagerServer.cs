/*
 * Runs several logical servers on one listening TCP socket and tells them apart by path. Each
 * SharedConnectionManagerServer registers its path with a SharedServer held in a static table
 * keyed by direct address and dispatching context, so instances on the same port share one
 * DirectConnectionManagerServer. A new connection waits in waitingConns until its first data
 * arrives. That data is read as the path, the endpoint is bound to the matching instance in
 * connectionMapper, and later reads go to that instance's HandleData. Initialize must run before
 * Start and Close. The socket starts on the first Start and closes once the last path mapping is
 * removed.
 */
namespace Lanrilin.Framework.ISC.Core.ConnectedEndpoint.Shared
{
    using Threading;
    using Lanrilin.Framework.ISC.Core.ConnectedEndpoint.Direct;
    using Lanrilin.Framework.Logging;
    using System.Collections.Generic;

    using System.Linq;
    using System;
    using System.Threading;

    /// <summary>
    /// Callers' onConnected, onDisconnected and onRead fire only for connections whose
    /// identification named this instance's path.
    /// </summary>
    public class SharedConnectionManagerServer : IServerConnectionManager
    {
        private class Connection
        {
            private enum e_state
            {
                waitIdentify,
                connected
            }
            private IConnectedEndpoint ep;
            private Connection(IConnectedEndpoint ep)
            {
                this.ep = ep;
            }
        }
        /// <summary>
        /// Owns one direct server socket and routes its connections. serverMapper maps a path to an
        /// instance, connectionMapper maps an identified endpoint to an instance, and waitingConns
        /// holds endpoints not yet identified. Each collection is locked on itself, and locker
        /// guards the started flag.
        /// </summary>
        private class SharedServer
        {
            private DirectConnectionManagerServer server;
            private TCPEndpointAddress baseAddress;
            private Logger logger;
            private TCPEndpointAddress[] baseEPs;
            private object locker = new object();
            private Dictionary<string, SharedConnectionManagerServer> serverMapper = new Dictionary<string, SharedConnectionManagerServer>();
            private Dictionary<IConnectedEndpoint, SharedConnectionManagerServer> connectionMapper = new Dictionary<IConnectedEndpoint, SharedConnectionManagerServer>();
            private bool started = false;
            private HashSet<IConnectedEndpoint> waitingConns = new HashSet<IConnectedEndpoint>();
            public SharedServer(TCPEndpointAddress baseAddress, IDispatchingContext dispctx, int maxBacklog)
            {
                // The address is cloned through Clone, which copies the IP array, so later changes
                // to the caller's object don't reach the socket's address.
                this.baseAddress = (TCPEndpointAddress)baseAddress.Clone();
                logger = Logger.Get("SharedServer");
                server = new DirectConnectionManagerServer(maxBacklog);
                // The direct server reports to this class's handlers, so every raw connection
                // passes through identification before any instance sees it.
                server.Initialize(this.baseAddress, dispctx, OnConnected, OnDisconnected, OnRead);
            }

            public void AddMapping(SharedConnectionManagerServer scm)
            {
                lock (serverMapper)
                {
                    if (serverMapper.ContainsKey(scm.path))
                        throw new ISCException(logger, "Attempt to create a TCP shared port server which is already existing:{0}", baseAddress.ToString() + scm.path);
                    else
                        serverMapper[scm.path] = scm;
                }
            }

            private void RemoveMapping(SharedConnectionManagerServer scm)
            {
                lock (serverMapper)
                {
                    if (serverMapper.ContainsKey(scm.path))
                        serverMapper.Remove(scm.path);
                }
            }


            public TCPEndpointAddress[] StartInstance(SharedConnectionManagerServer scm)
            {
                // Only the first Start on this socket starts the direct server; later calls reuse
                // the stored base endpoints.
                lock (locker)
                {
                    if (!started)
                    {
                        baseEPs = server.Start();
                        started = true;
                    }
                }

                // On success generate an internal address
                var addresses = baseEPs.ToList().Select(ep => (ep.ToShared(scm.path)));
                return addresses.ToArray();
            }

            public void CloseInstance(SharedConnectionManagerServer scm)
            {
                RemoveMapping(scm);

                // When no path is left registered, the direct socket is closed and started is
                // reset, so a later StartInstance reopens it.
                lock (serverMapper)
                    if (serverMapper.Count == 0)
                    {
                        baseEPs = null;
                        started = false;
                        server.Close();
                    }

                var iceps = new List<IConnectedEndpoint>();

                // Endpoints owned by this instance are collected under the lock and then closed
                // one by one. Errors while closing or removing an endpoint are ignored, so the
                // loop reaches every endpoint.
                lock (connectionMapper)
                    iceps = connectionMapper.Where(kvp => kvp.Value == scm).Select(kvp => kvp.Key).ToList();
                foreach (var ep in iceps)
                {
                    try
                    {
                        ep.Close();
                    }
                    catch
                    {
                        // we had been unable to close the endpoint....
                    }
                    lock (connectionMapper)
                        try
                        {
                            connectionMapper.Remove(ep);
                        }
                        catch
                        {
                            // we had been unable to remove the endpoint from the map
                        }
                }
            }

            private void OnConnected(IConnectedEndpoint ep)
            {
                // The owning instance is still unknown here; it is decided when the first data
                // names a path.
                lock (waitingConns)
                    waitingConns.Add(ep);
            }

            private void OnDisconnected(IConnectedEndpoint ep)
            {
                // if the connection has been disconnected before the preliminary data name exchange
                // we may have some value into the waitingConns collection, in that case we simply remove it and
                // then exit with no further processing
                lock (waitingConns)
                    if (waitingConns.Count > 0)
                        if (waitingConns.Contains(ep))
                        {
                            waitingConns.Remove(ep);
                            return;
                        }

                // Otherwise, we have a fully defined connection to close for the specified SCM,
                // so we locate it and the inkove the disconnection callback
                SharedConnectionManagerServer scm = null;
                lock (connectionMapper)
                    connectionMapper.TryGetValue(ep, out scm);
                if (scm == null)
                    logger.WriteWarning("Could not map to an SCM a disconnection notification");
                else
                {
                    scm.onDisconnected(ep);
                    lock (connectionMapper)
                        connectionMapper.Remove(ep);
                }
            }

            private void OnRead(IConnectedEndpoint ep, byte[] data)
            {
                // The first data on a parked connection is its identification and goes to
                // HandleIdentify, never to onRead.
                lock (waitingConns)
                    if (waitingConns.Count > 0)
                        if (waitingConns.Contains(ep))
                        {
                            HandleIdentify(ep, data);
                            return;
                        }

                SharedConnectionManagerServer scm = null;
                lock (connectionMapper)
                    connectionMapper.TryGetValue(ep, out scm);

                // An endpoint with no mapped instance can't be routed, so it is logged and closed.
                if (scm == null)
                {
                    string address = "";
                    if (ep != null)
                        address = string.Format("Remote endpoint address [{0}]", ep.GetRemoteAddress());
                    else
                        address = string.Format("endpoint is null");

                    logger.WriteWarning("Data received from " + address + " at " + baseAddress.ToString() + " for an unknown scm ...  dropping connection");

                    // Since we do not know who the connection belong to, or why this happened, we simply
                    // close it
                    ep.Close();
                }
                else
                    if (!scm.started)
                    {
                        // started is false before Start and after Close, and data routed to the
                        // instance at those times closes the connection.
                        logger.WriteError("Data received at " + baseAddress.ToString() + " for " + scm.path + " which was not yet started: ignoring data");
                        ep.Close();
                    }
                    else
                        scm.HandleData(ep, data);
            }

            /// <summary>
            /// Reads the whole first message as one serialized string path, the same form
            /// SharedConnectionManagerClient sends. The endpoint leaves waitingConns whether or not
            /// the path is known. An unknown path closes the endpoint, and a known one is mapped
            /// and passed to that instance's accept logic.
            /// </summary>
            private void HandleIdentify(IConnectedEndpoint ep, byte[] data)
            {
                int index = 0;
                var path = ISCContext.Serializer.DeserializeString(data, ref index);
                SharedConnectionManagerServer cm = null;
                lock (serverMapper)
                    serverMapper.TryGetValue(path, out cm);
                lock (waitingConns)
                    waitingConns.Remove(ep);

                if (cm == null)
                {
                    logger.WriteDebug("Attempt to connect to an unknown/removed path:" + path);
                    ep.Close();
                }
                else
                {
                    if (ep != null)
                        logger.WriteDebug(string.Format("Mapping endpoint [{0}] to service [{1}]", ep.GetRemoteAddress(), cm.ExtraData));
                    else
                        logger.WriteError(string.Format("Mapping null endpoint to service [{0}]", cm.ExtraData));
                    lock (connectionMapper)
                        connectionMapper[ep] = cm;
                    // The mapping is made before internalOnConnected, so data that arrives during
                    // a deferred accept already reaches HandleData and gets buffered.
                    cm.internalOnConnected(ep);
                }
            }
        }

        /// <summary>
        /// Optional. When set, it is asked for each identified connection whether to accept, deny
        /// or defer it.
        /// </summary>
        public Func<ConnectPendingAction> OnConnectRequest { get; set; }
        /// <summary>
        /// Shared by every instance in the process and keyed by direct address plus dispatching
        /// context.
        /// </summary>
        private static Dictionary<string, SharedServer> servers = new Dictionary<string, SharedServer>();
        /// <summary>
        /// Starts at 1, so the first generated id is "2".
        /// </summary>
        private static int uniqueId = 1;
        private SharedServer ss;
        private Logger logger;

        /// <summary>
        /// Deferred endpoints in arrival order; FinishPendingConnection takes from the front.
        /// </summary>
        private List<IConnectedEndpoint> deferredConns = new List<IConnectedEndpoint>();
        /// <summary>
        /// Chunks received for deferred endpoints, kept per endpoint until Flush replays them.
        /// </summary>
        private Dictionary<IConnectedEndpoint, List<byte[]>> queuedData = new Dictionary<IConnectedEndpoint, List<byte[]>>();
        /// <summary>
        /// Set when any chunk is queued, which lets Flush skip the lock when nothing is buffered.
        /// </summary>
        private bool hasPendingData = false;
        private int maxBacklog;
        private string path;
        private Action<IConnectedEndpoint> onConnected;
        private Action<IConnectedEndpoint> onDisconnected;
        private Action<IConnectedEndpoint, byte[]> onRead;

        public SharedConnectionManagerServer(int maxBacklog)
        {
            this.maxBacklog = maxBacklog;
            logger = Logger.Get("ServerConnectionManager[Shared]");
        }

        private bool started;

        private static string GetUniqueID()
        {
            // Interlocked.Increment returns the new value atomically, so concurrent calls get
            // distinct ids.
            return Interlocked.Increment(ref uniqueId).ToString();
        }

        public void Initialize(TCPEndpointAddress address, IDispatchingContext disp,
            Action<IConnectedEndpoint> onConnected, Action<IConnectedEndpoint> onDisconnected, Action<IConnectedEndpoint, byte[]> onRead)
        {
            if (address.IsDirect())
                throw new ISCException(logger, "Attempt to start a TCP shared server with a direct address:" + address);

            if (address.Path.Contains("*"))
                address = new TCPEndpointAddress(address.DirectBase() + address.Path.Replace("*", GetUniqueID()));

            var dAddress = address.DirectBase();

            var shareSocketKey = dAddress.ToString() + "<d:" + (disp == null ? "default" : disp.GetHashCode().ToString()) + ">";
            ss = null;
            // Locate the server responsible for this address, or create one
            lock (servers)
                if (!servers.TryGetValue(shareSocketKey, out ss))
                    servers[shareSocketKey] = ss = new SharedServer(dAddress, disp, maxBacklog);

            this.path = address.Path;
            this.onConnected = onConnected;
            this.onDisconnected = onDisconnected;
            this.onRead = onRead;
            started = false;
            logger.WriteDebug("Shared.ServerConnectionManager: mapping server socket at address [{0}] for service [{1}]", address, ExtraData);

            ss.AddMapping(this);
        }

        public TCPEndpointAddress[] Start()
        {
            // The flag is set before the socket starts, so data routed during StartInstance isn't
            // rejected as not started.
            started = true;
            return ss.StartInstance(this);
        }

        public void Close()
        {
            // Clearing started first makes any data still arriving close its connection instead of
            // reaching onRead.
            started = false;
            ss.CloseInstance(this);
        }

        public string ExtraData { get; set; }

        // if this SCM has some pending connection which is no yet definitely established,
        // we check to see if this is the case, and if so, we buffer the incoming data
        // and notify it as soon as a FinishConnection is invoked
        private bool isPendingFinish(IConnectedEndpoint ep)
        {
            lock (deferredConns)
            {
                if (deferredConns.Count == 0)
                    return false;
                return deferredConns.Contains(ep);
            }
        }

        private void HandleData(IConnectedEndpoint ep, byte[] data)
        {
            lock (queuedData)
            {
                // An endpoint keeps buffering while it has queued data, even after it leaves
                // deferredConns, so new data never gets ahead of data waiting for Flush.
                if (isPendingFinish(ep) || queuedData.ContainsKey(ep))
                {
                    List<byte[]> buffer;
                    if (!queuedData.TryGetValue(ep, out buffer))
                        queuedData[ep] = buffer = new List<byte[]>();
                    buffer.Add(data.ToArray());
                    hasPendingData = true;
                    return;
                }
            }
            // onRead runs outside the lock when nothing is queued for this endpoint.
            onRead(ep, data);
        }

        public void Flush(IConnectedEndpoint ep)
        {
            // Replays this endpoint's chunks to onRead in arrival order while holding the
            // queuedData lock, then drops its entry. hasPendingData clears only when no endpoint
            // has data left.
            if (hasPendingData)
                lock (queuedData)
                {
                    List<byte[]> buffers;
                    if (queuedData.TryGetValue(ep, out buffers))
                    {
                        buffers.ForEach(d => onRead(ep, d));
                        buffers.Clear();
                        queuedData.Remove(ep);
                        if (queuedData.Keys.Count == 0)
                            hasPendingData = false;
                    }
                }
        }

        private void internalOnConnected(IConnectedEndpoint ep)
        {
            // With no OnConnectRequest, every identified connection is accepted at once.
            if (OnConnectRequest != null)
            {
                var action = OnConnectRequest();
                // Any result other than Accept or Deny puts the endpoint on the deferred list.
                if (action == ConnectPendingAction.Accept)
                    onConnected(ep);
                else if (action == ConnectPendingAction.Deny)
                    ep.Close();
                else
                    lock (deferredConns) deferredConns.Add(ep);
            }
            else
                onConnected(ep);
        }

        /// <summary>
        /// Takes the oldest deferred endpoint. On reject it is closed; on accept it is returned
        /// without calling onConnected. When nothing is pending it logs a warning and returns null.
        /// </summary>
        public IConnectedEndpoint FinishPendingConnection(bool accept)
        {
            lock (deferredConns)
            {
                if (deferredConns.Count == 0)
                {
                    logger.WriteWarning("No pending connection to finish");
                    return null;
                }
                var ep = deferredConns.ElementAt(0);
                deferredConns.RemoveAt(0);
                if (!accept)
                    ep.Close();
                return ep;
            }
        }

        #region IDisposable Members

        /// <summary>
        /// Same as Close: it unregisters this path and may close the shared socket.
        /// </summary>
        public void Dispose()
        {
            Close();
        }

        #endregion
    }
}
