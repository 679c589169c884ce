/*
 * Opens one outgoing TCP connection to a fixed address and reports the result through callbacks
 * given at initialization. Start creates a non-blocking socket, registers this object with the
 * dispatcher's socket manager and asks for a connection. A connect that finishes or fails at once
 * is reported by posting connectedDefer to the dispatching context. Either way, OnConnected leads
 * to HandleConnectionTransition, which either hands the socket to a DirectConnectedEndpoint or
 * schedules a delayed retry. A retry counter and closeGeneration are shared between Start, Close
 * and the retry tasks, so a Close made while a retry waits stops that retry.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using static Lanrilin.Framework.ISC.Core.Configuration.Application;
using Lanrilin.Framework.ISC.Core.Threading;
using Lanrilin.Framework.Logging;
using System.Threading.Tasks;

namespace Lanrilin.Framework.ISC.Core.ConnectedEndpoint.Direct
{
    public class DirectConnectionManagerClient : DirectSocketManager.NotificationTarget, IClientConnectionManager
    {
        /// <summary>
        /// Static, so setting it silences the pending and not-successful debug messages for every
        /// client instance at once.
        /// </summary>
        public static bool connectionEventsTraceOff = false;
        Socket sock;
        TCPEndpointAddress address;

        protected Logger logger;

        IDispatchingContext disp;
        DirectSocketManager sockmgr;
        enum epState
        {
            uninitialized, closed, connecting, connected
        }
        epState state = epState.uninitialized;
        VoidEventDispatcher connectedDefer;
        private int retryConnectionCount = 10;
        /// <summary>
        /// Starts at 10 whatever the configuration says. It only takes the configured
        /// retryConnectionCount after a retry sequence runs out.
        /// </summary>
        private int remainingConnectionRetries = 10;
        private int retryConnectionInterval = 5000;
        /// <summary>
        /// Bumped by each Close. A retry task captures the value when it is scheduled and calls
        /// Start only if the value is unchanged when it wakes.
        /// </summary>
        private volatile int closeGeneration;
        Action<IConnectedEndpoint> onConnected;
        Action<IConnectedEndpoint> onDisconnected;
        Action<IConnectedEndpoint, byte[]> onRead;

        public DirectConnectionManagerClient()
        {
            this.logger = Logger.Get("ClientConnectionManager[Direct]");
            // If the setting is missing or not an integer, TryParse leaves 0 in the out variable,
            // so the default must be put back explicitly.
            if (!int.TryParse(FrameworkConfiguration.Get("TCP/Connection/RetryCount").Value, out retryConnectionCount))
                retryConnectionCount = 10;
            if (!int.TryParse(FrameworkConfiguration.Get("TCP/Connection/RetryInterval").Value, out retryConnectionInterval))
                retryConnectionInterval = 5000;
        }

        public override void OnConnected()
        {
            HandleConnectionTransition();
        }

        public override bool ConnectPending
        {
            get { return state == epState.connecting; }
        }

        public override bool Closed
        {
            // An endpoint that was never initialized also counts as closed.
            get { return state == epState.closed || state == epState.uninitialized; }
        }

        public override void Close()
        {
            // Before Initialize, sockmgr, disp and sock are unset, so there is nothing to release.
            if (state == epState.uninitialized)
                return;
            closeGeneration++;

            // Each release step is guarded on its own, so a failure in one still lets the socket
            // close and the state reach closed.
            try { sockmgr.DeregisterSocket(this); }
            catch { }
            try { disp.RemoveDispatcher<EmptyClass>(connectedDefer); }
            catch { }
            try { sock.Close(); }
            catch { }

            state = epState.closed;
        }
        public override System.Net.Sockets.Socket Sock
        {
            get { return sock; }
        }

        public virtual void Initialize(TCPEndpointAddress address,
            IDispatchingContext disp,
            Action<IConnectedEndpoint> onConnected,
            Action<IConnectedEndpoint> onDisconnected,
            Action<IConnectedEndpoint, byte[]> onRead)
        {
            // A wildcard IP or port cannot be the target of a connect, so it is rejected before
            // any state is stored.
            if (address.IsWildIpAddress())
                throw new ISCException("Specified IP address for target is not univocal:{0}", address);
            if (address.IsWildPortAddress())
                throw new ISCException("Specified Port for target is not univocal:{0}", address);

            this.address = (TCPEndpointAddress)address.Clone();
            this.disp = disp;
            this.sockmgr = DirectSocketManager.Get(disp);
            // Posting this dispatcher later runs OnConnected on the dispatching context, not on
            // the caller's thread.
            connectedDefer = new VoidEventDispatcher(OnConnected, "DirectCMClient/" + this.address.ToString());
            this.disp.AddDispatcher<EmptyClass>(connectedDefer);

            this.onConnected = onConnected;
            this.onDisconnected = onDisconnected;
            this.onRead = onRead;

            state = epState.closed;
        }

        public TCPEndpointAddress[] Start()
        {
           return Start(true);
        }
        
        public TCPEndpointAddress[] Start(bool useConnectRetry)
        {
            var eps  = new System.Collections.Generic.List<TCPEndpointAddress>();

            // Only allowed after Initialize or after a Close. A second Start while connecting or
            // connected throws.
            if (state != epState.closed)
            {
                throw new ISCException("Start():Invalid object state:{0}", state);
            }
            // Removes and re-adds the dispatcher so it is registered exactly once, even after
            // HandleConnectionTransition or Close has removed it.
            try { disp.RemoveDispatcher<EmptyClass>(connectedDefer); }
            catch { }
            disp.AddDispatcher<EmptyClass>(connectedDefer);

            // With retries disabled, the first failure goes straight to onConnected(null).
            if (!useConnectRetry)
                remainingConnectionRetries = 0;
            
            try
            {
                sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                // Because the socket is non-blocking, the synchronous Connect normally throws
                // WouldBlock, which the catch below treats as pending.
                sock.Blocking = false;
                sockmgr.RegisterSocket(this);
                state = epState.connecting;

                try
                {
                    var target_ip = new IPEndPoint(address.IPs[0], address.Port);
                    if (!SocketHelper.UseAsynchSockConnectCalls)
                    {
                        sock.Connect(target_ip);
                    }
                    else
                    {
                        var args = new SocketAsyncEventArgs();
                        args.RemoteEndPoint = target_ip;
                        // True means the connect is still in progress. False means it finished at
                        // once and the code falls through to read the local endpoint.
                        if (sock.ConnectAsync(args))
                        {
                            if(!connectionEventsTraceOff)
                                logger.WriteDebug("Client Connection to {0} requested and pending", address);
                            return eps.ToArray();
                        }
                    }

                    // Local endpoints are filled in only when the connect completed synchronously.
                    // In the pending case Start returns an empty array.
                    eps.AddRange(TCPEndpointAddress.GetFromIP((IPEndPoint)(sock.LocalEndPoint)));
                }
                catch (SocketException ex)
                {
                    if (ex.ErrorCode == (int)SocketError.WouldBlock) // pending
                    {
                        if(!connectionEventsTraceOff)
                            logger.WriteDebug("Client Connection to {0} requested and pending", address);
                        return eps.ToArray();
                    }
                    throw new ISCException("Exception in SocketManager:{0}", ex, ex.Message);
                }

            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown. The Post below still drives
                // HandleConnectionTransition, which sees an unconnected socket and retries or
                // reports failure.
                logger.WriteError("Exception in connect:{0}", ex);
            }

            // anyways dispatch completion so that notification will arrive in another thread
            connectedDefer.Post();
            return eps.ToArray();
        }

        public void Dispose()
        {
            Close();
        }

        void HandleConnectionTransition()
        {
            // Each attempt transitions only once. Any later notification finds the state is no
            // longer connecting and is ignored after an error log.
            if (state != epState.connecting)
            {
                logger.WriteError("HandleConnectionTransition:ASSERT state == connecting");
                return;
            }

            // Stops further notifications for this attempt before the socket is handed on or
            // closed.
            disp.RemoveDispatcher<EmptyClass>(connectedDefer);
            sockmgr.DeregisterSocket(this);
            if (sock.Connected)
            {
                logger.WriteDebug("Client connection to {0} successful", address);
                DirectConnectedEndpoint cep = null;
                try
                {
                    // Connection complete                
                    cep = new DirectConnectedEndpoint(sock, disp, onDisconnected, onRead);
                    state = epState.connected;
                    onConnected(cep);
                }
                catch (Exception ex)
                {
                    logger.WriteError("Connection to {0} failed, exception initializing connected socket:{1}", address, ex);
                    try
                    {
                        if (cep != null) 
                            cep.Dispose();
                    }
                    catch { }
                    cep = null;
                    Close();
                    // Callers see a null endpoint both for a failed connect and for a failure
                    // while setting up the connected endpoint.
                    onConnected(null);
                }

            }
            else
            {
                state = epState.closed;
                // closing either handles or destroys the socket, so it must be always called
                Close();
                // Post-decrement. With 1 left, the test passes, the count drops to 0 and one retry
                // is scheduled. On the next failure 0 > 0 fails, failure is reported and the count
                // is reset.
                if (remainingConnectionRetries-- > 0)
                {
                    logger.WriteDebug("Retry connection to {0} retry count last {1}", address, remainingConnectionRetries);
                    // Captured after the Close just above, so only a later Close makes the retry
                    // skip itself.
                    var generation = closeGeneration;
                    Task.Factory.StartNew(() =>
                    {
                        var random = new Random(Environment.TickCount);
                        // Random delay from 0 up to retryConnectionInterval minus 1 ms, e.g. 0 to
                        // 4999 ms by default. Start() keeps retries on without resetting the
                        // counter.
                        Thread.Sleep(random.Next(this.retryConnectionInterval));
                        if (generation == closeGeneration)
                            Start();
                    });
                    return;
                }
                if (!connectionEventsTraceOff)
                    logger.WriteDebug("Client connection to {0} not successful", address);
                onConnected(null);
                remainingConnectionRetries = retryConnectionCount;
            }
        }
    }
}
