/*
 * Listens for incoming TCP connections by opening one non-blocking IPv4 listener (ServerSock) for
 * each IP of the configured address and registering each with the DirectSocketManager obtained for
 * the dispatching context. Initialize must run before Start. When a listener becomes readable, the
 * manager calls OnAcceptPending, and the OnConnectRequest callback decides whether to accept, deny
 * or defer the connection. Deferred listeners are queued and later resolved in arrival order by
 * FinishPendingConnection. An accepted socket is wrapped in a DirectConnectedEndpoint, which
 * reports reads and disconnects through the callbacks handed to Initialize.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading;

using Lanrilin.Framework.ISC.Core.Threading;
using Lanrilin.Framework.Logging;

namespace Lanrilin.Framework.ISC.Core.ConnectedEndpoint.Direct
{
	public class DirectConnectionManagerServer : IServerConnectionManager
	{
		private ServerSock[] socks;
		private TCPEndpointAddress address;
		private Logger logger;
		private IDispatchingContext disp;
		private Action<IConnectedEndpoint> onConnected, onDisconnected;
		private Action<IConnectedEndpoint, byte[]> onRead;
		private int maxBacklog;

		public DirectConnectionManagerServer(int maxBacklog)
		{
			this.maxBacklog = maxBacklog;
			logger = Logger.Get("ServerConnectionManager[Direct]");
		}

		private bool initialized = false;
		public void Initialize(TCPEndpointAddress address, IDispatchingContext disp, Action<IConnectedEndpoint> onConnected, Action<IConnectedEndpoint> onDisconnected, Action<IConnectedEndpoint, byte[]> onRead)
		{
			logger.WriteDebug("Initializing server socket at address {0}", address);
			this.address = (TCPEndpointAddress)address.Clone();
			this.disp = disp;
			this.onConnected = onConnected;
			this.onDisconnected = onDisconnected;
			this.onRead = onRead;
			initialized = true;
		}
		private bool listening = false;
		public TCPEndpointAddress[] Start()
		{
			if (!initialized)
				throw new ISCException(logger, "initialize not called");
			if (listening)
				throw new ISCException(logger, "already started");
			var newSocks = new List<ServerSock>();
			var listeningAddresses = new List<TCPEndpointAddress>();
			for (int i = 0; i < address.IPs.Length; i++)
			{
				try
				{
					System.Net.IPEndPoint epoint = new System.Net.IPEndPoint(address.IPs[i], address.Port);
					var sock = new ServerSock(maxBacklog);
					sock.Initialize(epoint, disp, () => onConnectRequest(sock), onConnected, onDisconnected, onRead);
					// Each IP gets up to four bind attempts, one second apart: tries is
					// incremented only in the catch blocks, so failures with tries 0, 1 and 2 are
					// logged as warnings and the fourth failure is rethrown.
					for (var tries = 0;;  )
					{
						TCPEndpointAddress[] addrs = null;
						try
						{
							addrs = sock.Start();
							listeningAddresses.AddRange(addrs);
							newSocks.Add(sock);
							break;
						}
						catch (SocketException se) {
							if (tries++ < 3)
								logger.WriteWarning("exception in socket start (queueFull:{0}) {1}", (se.SocketErrorCode == System.Net.Sockets.SocketError.NoBufferSpaceAvailable).ToString(), se);
							else
								throw se;
						}
						catch (Exception e)
						{
							if (tries++ < 3)
								logger.WriteWarning("exception in socket start {0}", e);
							else
								throw e;
						}
						Thread.Sleep(1000);
					}
				}
				catch (Exception e)
				{
					// An IP that exhausts its retries aborts the whole Start, so any later IPs are
					// never tried.
					throw new ISCException("Exception {0} in Start() of {1}:{2}", e, e.Message, address.IPs[i], address.Port);
				}
			}
			// Every failure throws above, so the else branch is reached only when address.IPs is
			// empty.
			if (newSocks.Count > 0)
			{
				socks = newSocks.ToArray();
				listening = true;
			}
			else
				throw new ISCException("Could not bind socket to any of the specified addresses {0}", address);
			var ret = listeningAddresses.ToArray();
			return ret;
		}
		private List<ServerSock> pendingConnSocks = new List<ServerSock>();
		/// <summary>
		/// With no OnConnectRequest handler set, every connection is accepted. A Defer answer
		/// queues the listener, so each Defer needs one later FinishPendingConnection call.
		/// </summary>
		private ConnectPendingAction onConnectRequest(ServerSock ss)
		{
			if (OnConnectRequest != null)
			{
				var action = OnConnectRequest();
				if (action == ConnectPendingAction.Defer)
					pendingConnSocks.Add(ss);
				return action;
			}
			else
			{
				return ConnectPendingAction.Accept;
			}
		}
		public Func<ConnectPendingAction> OnConnectRequest { get; set; }
		public void Flush(IConnectedEndpoint ep)
		{
		}

		/// <summary>
		/// Resolves the oldest deferred listener first. It returns an endpoint only when the
		/// connection is accepted and the accept succeeds; a denial or a failed accept returns
		/// null.
		/// </summary>
		public IConnectedEndpoint FinishPendingConnection(bool accept)
		{
			if (pendingConnSocks.Count == 0)
			{
				logger.WriteWarning("No pending connection to finish");
				return null;
			}
			var ret = pendingConnSocks.ElementAt(0).HandlePendingConnection(accept ? ConnectPendingAction.Accept : ConnectPendingAction.Deny);
			pendingConnSocks.RemoveAt(0);
			return ret;
		}
		public void Close()
		{
			// Exceptions from individual listeners are swallowed so that one failure does not
			// leave the remaining listeners open.
			if (listening)
			{
				for (int i = 0; i < socks.Length; i++)
				{
					try
					{ socks[i].Close(); }
					catch { }
				}
				listening = false;
				socks = null;
			}
		}
		public void AcceptPendingConnection()
		{
			try
			{
			}
			catch (Exception e)
			{
				logger.WriteError("AcceptPending failed :{0}", e);
			}
		}

		#region IDisposable Members

		public void Dispose()
		{
			this.Close();
		}

		#endregion

		/// <summary>
		/// Wraps one listening socket. The manager reads Sock, Listening, IsServerSock and Closed
		/// from it and calls OnAcceptPending when the socket signals.
		/// </summary>
		private class ServerSock : DirectSocketManager.NotificationTarget
		{
			System.Net.IPEndPoint address;
			Socket sock;
			Logger logger;
			IDispatchingContext disp;
			Action<IConnectedEndpoint> onConnected;
			Action<IConnectedEndpoint> onDisconnected;
			Action<IConnectedEndpoint, byte[]> onRead;
			DirectSocketManager sockmgr;
			Func<ConnectPendingAction> onConnectRequest;
			int maxBacklog;
			bool closed = true;
			bool listening = false;
			public ServerSock(int maxBacklog)
			{
				this.maxBacklog = maxBacklog;
				logger = Logger.Get("ServerConnectionManager[Direct].ServerSock");
			}
			public void Initialize(System.Net.IPEndPoint address, IDispatchingContext disp, Func<ConnectPendingAction> onConnectRequest, Action<IConnectedEndpoint> onConnected, Action<IConnectedEndpoint> onDisconnected, Action<IConnectedEndpoint, byte[]> onRead)
			{
				this.address = address;
				this.disp = disp;
				sockmgr = DirectSocketManager.Get(disp);
				this.onConnected = onConnected;
				this.onDisconnected = onDisconnected;
				this.onRead = onRead;
				this.onConnectRequest = onConnectRequest;
			}

			bool acceptDeferred = false;
			public TCPEndpointAddress[] Start()
			{
				// The backlog is the smaller of the configured TCP/Backlog and the requested
				// value. For example, a configured 20 and a requested 100 give 20; a configured
				// value of 0 or less uses the requested value unchanged.
				var ret = SocketHelper.GetBacklog(maxBacklog);
				sock = new Socket(System.Net.Sockets.AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
				closed = false;
				sock.Bind(address);
				sock.Listen(ret);
				// With the socket non-blocking, Accept throws WouldBlock instead of waiting when
				// no connection is queued (see the handler below).
				sock.Blocking = false;
				listening = true;
				logger.WriteDebug("Server socket at address {0} now listening, backlog={1}", sock.LocalEndPoint.ToString(), ret);
				sockmgr.RegisterSocket(this);
				return TCPEndpointAddress.GetFromIP((System.Net.IPEndPoint)sock.LocalEndPoint);
			}
			/// <summary>
			/// While a decision is deferred, further signals are ignored. The zero-timeout Poll
			/// confirms the socket is actually readable before OnConnectRequest is consulted.
			/// </summary>
			public override void OnAcceptPending()
			{
				if (acceptDeferred)
				{
					return;
				}

				if (!sock.Poll(0, SelectMode.SelectRead))
				{
					return;
				}

				logger.WriteDebug("Socket at address {0} signalled for pending incoming connection", sock.LocalEndPoint);
				var action = onConnectRequest();
				if (action == ConnectPendingAction.Defer)
				{
					acceptDeferred = true;
				}
				else
					HandlePendingConnection(action);
			}

			public IConnectedEndpoint HandlePendingConnection(ConnectPendingAction action)
			{
				// sock is null after Close, so a pending connection finished after shutdown yields
				// null.
				if (sock == null)
				{
					return null;
				}
				if (action == ConnectPendingAction.Accept)
				{
					acceptDeferred = false;
					logger.WriteDebug("Accepting new incoming connection at address {0}", sock.LocalEndPoint.ToString());
					try
					{
						var msock = sock.Accept();
						logger.WriteDebug("Accepted new incoming connection at address {0} from address {1}", msock.LocalEndPoint, msock.RemoteEndPoint);
						SocketHelper.Configure(msock);
						var sockep = new DirectConnectedEndpoint(msock, disp, onDisconnected, onRead, false);
						// onConnected runs before Enable, so the receiver can set up its state for
						// this endpoint before any data is processed.
						onConnected(sockep);
						sockep.Enable();
						return (IConnectedEndpoint)sockep;
					}
					catch (SocketException e1)
					{
						// WouldBlock means no connection was actually queued, so it is not logged
						// as an error.
						if (e1.SocketErrorCode != SocketError.WouldBlock)
							logger.WriteError("Error accepting connection at {0}, {1}", address, e1);
					}
					catch (Exception e)
					{
						logger.WriteError("Error accepting connection at {0}, {1}", address, e);
					}
				}
				else if (action == ConnectPendingAction.Deny)
				{
					acceptDeferred = false;
					// A denied connection is still accepted and then closed immediately, which
					// removes it from the listen backlog.
					logger.WriteDebug("Blocking new incoming connection at address {0} (accept/close)", address);
					try
					{
						var msock = sock.Accept();
						msock.Close();
					}
					catch { }
				}
				else
				{
					logger.WriteDebug("Unexpected pendingConnectionAction: {0}", action);
				}
				return null;
			}

			public override bool Listening
			{
				get
				{
					// A listener reports that it is not listening while a decision is deferred, so
					// that the manager can tell it is waiting on a decision.
					return listening && !acceptDeferred;
				}
			}
			public override bool IsServerSock
			{
				get
				{
					return true;
				}
			}
			public override bool Closed
			{
				get
				{
					return closed;
				}
			}
			/// <summary>
			/// Each step is guarded separately so that the flags and sock are reset even if
			/// deregistering or closing throws.
			/// </summary>
			public override void Close()
			{
				try
				{
					sockmgr.DeregisterSocket(this);
				}
				catch { }
				try
				{
					sock.Close();
				}
				catch { }
				closed = true;
				listening = false;
				sock = null;
			}
			public override Socket Sock
			{
				get { return sock; }
			}
		}
	}
}
