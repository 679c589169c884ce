/*
 * Server end of the smart link: it owns one DirectConnectionManagerServer listening on a physical
 * address and multiplexes named sessions over its direct connections to server connection
 * managers. The physical server starts on the first RegisterManager and stops when the last
 * manager is unregistered, or on Dispose. Direct endpoints are tracked on connect, and their
 * messages go to HandleMessageReceived. A session-open request creates a SmartSession bound to the
 * manager mapped to its path and announces the session endpoint through that manager's
 * HandleConnect. Session data is then looked up in the session table and handed to the owning
 * manager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lanrilin.Framework.ISC.Core.ConnectedEndpoint.Direct;
using Lanrilin.Framework.ISC.Core.ConnectedEndpoint;

namespace Lanrilin.Framework.ISC.Core.ConnectedEndpoint
{
    public class SmartLinkServer : SmartLink<SmartConnectionManagerServer>
    {
        /// <summary>
        /// Clone of the address given at construction, used to start the listener and in log
        /// messages.
        /// </summary>
        private TCPEndpointAddress serverPhysicalAddress;
        private DirectConnectionManagerServer server;
        /// <summary>
        /// Addresses reported by the physical server when it started; null while stopped.
        /// </summary>
        private TCPEndpointAddress[] physicalLocalEndpoints;

        /// <summary>
        /// Guards started and the start and stop of the physical server.
        /// </summary>
        private object locker = new object();
		private bool started = false;

        /// <summary>
        /// Direct endpoint reads are wired to OnDirectEndpointRead, but session traffic arrives
        /// through the MessageReceived event that OnDirectEndpointConnected subscribes on each
        /// endpoint.
        /// </summary>
        public SmartLinkServer(TCPEndpointAddress baseAddress, Threading.IDispatchingContext dispctx, int maxBacklog) :
            base("SmartServer", dispctx)
        {
            serverPhysicalAddress = (TCPEndpointAddress)baseAddress.Clone();
            server = new DirectConnectionManagerServer(maxBacklog);
            server.Initialize(serverPhysicalAddress, dispctx, OnDirectEndpointConnected, OnDirectEndpointDisconnected, OnDirectEndpointRead);
        }
        
        /// <summary>
        /// Sessions are removed before the physical server and its endpoints are shut down.
        /// </summary>
        public override void Dispose()
        {
            CloseAndRemoveAllSessions(false, true);
            StopServer();
            server = null;
            base.Dispose();
        }

        /// <summary>
        /// Starts only once: the first registration starts the physical server, and every caller
        /// gets the same physical endpoints, each mapped by ToShared to the caller's server path.
        /// Example: managers with paths A and B each receive the listening addresses, one set
        /// tagged A and the other tagged B.
        /// </summary>
        public override TCPEndpointAddress[] RegisterManager(SmartConnectionManagerServer scm)
        {
            LogVerbose(String.Format("Registering SERVER manager {0}", scm.ToString()));
			TCPEndpointAddress[] res;
            lock (locker)
            {
				if (!started)
				{
					LogVerbose(String.Format("Starting SERVER on physical address {0}", serverPhysicalAddress));
					physicalLocalEndpoints = server.Start();
					started = true;
				}
				res = physicalLocalEndpoints.ToList().Select(ep => ep.ToShared(scm.ServerPath)).ToArray();
			}
            return res;
        }

        /// <summary>
        /// The server stops only when no manager remains in connectionManagers. The departing
        /// manager's sessions are closed either way, after the manager lock is released.
        /// </summary>
        public override void UnregisterManager(SmartConnectionManagerServer scm)
        {
            LogVerbose(String.Format("Unregistering SERVER manager {0}", scm.ToString()));
			bool stopServer = false;
			lock (connectionManagers)
            {
				LogVerbose(String.Format("Removing a manager: Path={0}", scm.Path));
				connectionManagers.Remove(scm.Path);
				if (connectionManagers.Count == 0) stopServer = true;
            }
            CloseAndRemoveSessions(scm, false, true);

			if (stopServer)
				StopServer();
        }

        /// <summary>
        /// The first check skips the lock when the server is already stopped. The second, under the
        /// lock, keeps two callers from closing the server twice. Endpoints are collected under the
        /// lock but closed after it is released.
        /// </summary>
        private void StopServer()
        {
            IEnumerable<DirectConnectedEndpoint> eps = new List<DirectConnectedEndpoint>();
			if (started)
			{
				lock (locker) 
				{
					if (started)
					{
						LogVerbose(String.Format("Stopping SERVER on physical address {0}", serverPhysicalAddress));
						eps = GetAndClearConnectedDirectEndpoints();
						physicalLocalEndpoints = null;
						server.Close();
						started = false;
					}
				}
			}
			CloseDirectEndpoints(eps);
        }

        private void OnDirectEndpointConnected(IConnectedEndpoint ep)
        {
            DirectConnectedEndpoint directEp = ep as DirectConnectedEndpoint;
            if (ep == null)
                LogVerbose("Direct connection aborted.");
            else
            {
                Log(System.Diagnostics.TraceEventType.Verbose, String.Format("OnDirectEndpointConnected ep={0}", directEp.ToString()));
                lock (directConnectedEndpoints)
                {
                    directConnectedEndpoints.Add(directEp, directEp);
                }

				// Unsubscribing before subscribing keeps a single handler even if the same
				// endpoint is reported twice.
				ep.MessageReceived -= ep_MessageReceived;
				ep.MessageReceived += ep_MessageReceived;
            }
        }

		private void ep_MessageReceived(object sender, MessageReceivedEventArgs e)
		{
			HandleMessageReceived(sender, e);
		}

        /// <summary>
        /// Stops message delivery and tracking for the endpoint, then closes every session that ran
        /// over this physical connection.
        /// </summary>
        private void OnDirectEndpointDisconnected(IConnectedEndpoint ep)
        {
			if (ep!=null) 
			{
				ep.MessageReceived -= ep_MessageReceived;
				lock (directConnectedEndpoints)
				{
					directConnectedEndpoints.Remove(ep);
				}
			}

			Log(System.Diagnostics.TraceEventType.Verbose, String.Format("OnDirectEndpointDisconnected ep={0}",(ep!=null) ? ep.ToString() : "null"));
            CloseAndRemoveSessions(ep, true, false);
        }

        /// <summary>
        /// Only logs, because traffic on direct endpoints arrives as messages through
        /// MessageReceived.
        /// </summary>
        private void OnDirectEndpointRead(IConnectedEndpoint ep, byte[] data)
        {
            LogVerbose(String.Format("Unexpected call to OnDirectEndpointRead"));
        }

        /// <summary>
        /// block.LocalPath selects the manager on this side. With no mapping, a negative response
        /// goes back and nothing is stored.
        /// </summary>
        protected override void HandleSessionOpenRequest(IConnectedEndpoint ep, SmartProtocolBlock block)
        {
            DirectConnectedEndpoint directEp = ep as DirectConnectedEndpoint;
            LogVerbose(String.Format("HandleSessionOpenRequest ep={0} block[{1}]", directEp.ToString(), block.ToString()));

            // richiesta di apertura sessione intestata da ep
            SmartConnectionManager scManager = GetMapping(block.LocalPath); // local path è il path sul server

            if (scManager == null)
            {
                LogVerbose(String.Format("Server not found in HandleSessionOpenRequest, now sending negative response, block[{0}]", block.ToString()));
                SendOpenSessionResponse(directEp, block.LocalPath, block.RemotePath, false);
            }
            else
            {
                // crea nuova sessione
                // inizializza parametri
                var session = sessions.CreateNewEmptySession();
                session.LocalPath = block.LocalPath; // local path è il path sul server
                session.RemotePath = block.RemotePath;
                session.DirectEndPoint = directEp;
                session.ConnectionManager = scManager;
                session.SessionEndPoint = new SmartConnectedEndpoint(session.ID, this, dispctx, HandleDisconnectSessionEndpoint, HandleSessionEndpointRead);
                // The session is Established and in the table before the positive response is
                // sent, so it exists before the client learns of it. HandleConnect runs last, and
                // on the server manager it may accept, deny or defer the session endpoint.
                session.State = SmartSessionState.Established;

                // inserisci sessione
                sessions.Add(session);

                LogVerbose(String.Format("Created and added new session {0}", session.ToString()));

                // spedisci risposta
                SendOpenSessionResponse(directEp, block.LocalPath, block.RemotePath, true);

                // chiama manageraccept scm.HandleConnect
                scManager.HandleConnect(session.SessionEndPoint);
            }
        }

        /// <summary>
        /// The server only receives open requests, so a response here is logged and ignored.
        /// </summary>
        protected override void HandleSessionOpenResponse(IConnectedEndpoint ep, SmartProtocolBlock block)
        {
            LogVerbose(String.Format("Unexpected call to HandleSessionOpenResponse"));
        }

        /// <summary>
        /// Runs when a session endpoint reports disconnection. Endpoints with no session are
        /// ignored.
        /// </summary>
        private void HandleDisconnectSessionEndpoint(IConnectedEndpoint ep)
        {
            SmartSession s = GetSession(ep);
            if (s != null)
            {
                CloseAndRemoveSession(s, true, true, true);
            }
        }

        /// <summary>
        /// Passes session data to the owning manager, where SmartConnectionManagerServer.HandleData
        /// queues it while the session is deferred.
        /// </summary>
        private void HandleSessionEndpointRead(IConnectedEndpoint ep, byte[] data)
        {
            SmartSession s = GetSession(ep);
            if (s != null) s.ConnectionManager.HandleData(ep, data);
        }

    }
}
