/*
 * Carries many logical sessions, each keyed by a client path and server path pair, over one
 * connection owned by a DirectConnectionManagerClient, and reports session events back to the
 * FullSharedConnectionManagerClient that created each one. StartInstance starts the underlying
 * client once. CreateSession registers a session as Pending and sends its open request at once if
 * the server endpoint is up; otherwise OnConnected sends it later. OnRead turns open responses,
 * data and close messages into callbacks on the owning manager. OnDisconnected drops every session
 * and resets the started flag, so a later StartInstance starts the client again.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Lanrilin.Framework.Logging;

using Lanrilin.Framework.ISC.Core.Threading;
using Lanrilin.Framework.ISC.Core.ConnectedEndpoint.Direct;

namespace Lanrilin.Framework.ISC.Core.ConnectedEndpoint.SharedEx {
	internal class FullSharedClient {
		/// <summary>
		/// A session is Pending until its open request is sent, Connecting after that, and
		/// Connected only after a positive open response. A denied session keeps the Connecting
		/// status and stays registered.
		/// </summary>
		enum SPPSessionStatus {
			Pending,
			Connecting,
			Connected
		}

		/// <summary>
		/// Lookups use FirstOrDefault on the path pair, so if two sessions share the same pair, the
		/// one registered first receives every response, data message and close.
		/// </summary>
		class SPPSession {
			public SPPSessionStatus Status;
			public string ClientPath;
			public string ServerPath;
			public FullSharedConnectionManagerClient ClientConnectionManager;
			/// <summary>
			/// Set only when a positive open response arrives, and SendData skips the session while
			/// this is null.
			/// </summary>
			public IConnectedEndpoint ServerEndpoint;
			public string ExtraData;
		}

		protected Logger		_logger;

		/// <summary>
		/// Guarded by _syncObj in StartInstance and OnDisconnected, but OnConnected clears it on a
		/// failed connect without taking that lock.
		/// </summary>
		bool _started = false;
		/// <summary>
		/// Null until OnConnected receives a live endpoint, and cleared again on disconnect.
		/// CreateSession and RemoveSession check it to decide whether to send a request now.
		/// </summary>
		IConnectedEndpoint _serverEndpoint = null;

		DirectConnectionManagerClient _client;
		List<SPPSession> _sppSessions = new List<SPPSession>();

		/// <summary>
		/// Kept so that a repeated StartInstance call returns the same array as the first one.
		/// </summary>
		TCPEndpointAddress[] _baseEPs;
		/// <summary>
		/// Serialises start, stop and remote close. The session list is locked on itself instead.
		/// </summary>
		object _syncObj = new object();

		public bool Closed {
			get {
				// The value is true once no session is registered, whatever the status of past ones.
				return _sppSessions.Count == 0;
			}
		}

		/// <summary>
		/// Only wires the connect, disconnect and read callbacks. No connection is attempted until
		/// StartInstance calls _client.Start.
		/// </summary>
		public FullSharedClient(TCPEndpointAddress address, IDispatchingContext dispctx) {
			_client = new DirectConnectionManagerClient();
			_logger = Logger.Get("SharedEx.SharedClientEx", this);
			_logger.WriteDebug("New SharedClientEx created for address [{0}] with a new Direct.ClientConnectionManager to serve it.", address);
			_client.Initialize(address, dispctx,
				new Action<IConnectedEndpoint>(OnConnected), // Connect received from a new or established ConnectedEndpoint
				new Action<IConnectedEndpoint>(OnDisconnected),// Disconnect received from established ConnectedEndpoint
				new Action<IConnectedEndpoint, byte[]>(OnRead)); // Read received from established ConnectedEndpoint
		}

		/// <summary>
		/// Start and try to connect to the SharedServerEx. 
		/// Retain statyus until the first connection occurs and then try to create a local SPPClientEndpoint.
		/// If useConnectRetry is true will retry to connect after a failed attempt using 3 endpoints as described by 
		/// "disaster recovery architecrture" rule.
		/// </summary>
		/// <param name="useConnectRetry"></param>
		/// <returns>The 3 endpoints</returns>
		public TCPEndpointAddress[] StartInstance(bool useConnectRetry) {
			lock (_syncObj) {
				// A second call while started does not restart the client. It only returns the
				// endpoints from the first start.
				if (!_started) {
					_logger.WriteDebug("SharedEx.SharedClientEx.StartInstance: starting shared client instance");
					_baseEPs = _client.Start(useConnectRetry);
					_started = true;
				}
				else
					_logger.WriteDebug("SharedEx.SharedClientEx.StartInstance: shared client instance already started will wait for the shared socket to connect");
			}
			return _baseEPs;
		}

		public IConnectedEndpoint GetServerEndpoint() {
			return _serverEndpoint;
		}

		/// <summary>
		/// Duplicate path pairs are not rejected. The new session is simply added to the list.
		/// </summary>
		public void CreateSession(FullSharedConnectionManagerClient ccm, string clientPath, string serverPath, string extraData) {
			_logger.WriteDebug("SharedEx.SharedClientEx.CreateSession: create SPPSession with ClientPath [{0}] ServerPath [{1}] service [{2}]. ServerEndpoint is null? {3}", clientPath, serverPath, extraData, _serverEndpoint == null);

			SPPSession s = new SPPSession {
				Status = SPPSessionStatus.Pending,
				ClientPath = clientPath,
				ServerPath = serverPath,
				ClientConnectionManager = ccm,
				ExtraData = extraData
			};
			lock (_sppSessions) {
				_sppSessions.Add(s);
			}
			
			// se il _serverEndpoint è già attivo andiamo a spedire subito le richieste in Pending
			// se è null verranno spedite in OnConnected quando il Direct.Client è andato in connessione
			if (_serverEndpoint != null)
				SendOpenSessionRequest(s);
		}

		/// <summary>
		/// Requires _serverEndpoint to be non-null. Both callers check this first.
		/// </summary>
		void SendOpenSessionRequest(SPPSession s) {
			_logger.WriteDebug("SendOpenSessionRequest: sending OpenSessionRequest for ClientPath [{0}] ServerPath [{1}] service [{2}]",
				s.ClientPath, s.ServerPath, s.ExtraData);
			// Status changes before Send, so a response arriving first still finds the
			// session, which is matched by paths and not by status.
			s.Status = SPPSessionStatus.Connecting;
			_serverEndpoint.Send(new FullSharedProtocol.SPPOpenSessionReq(Environment.MachineName, s.ClientPath, s.ServerPath).Serialize());
		}

		/// <summary>
		/// Removes the first matching session and tells the server only if the endpoint is up. The
		/// owning manager gets no OnSessionClose callback on this path.
		/// </summary>
		public void RemoveSession(string clientPath, string serverPath) {
			SPPSession s;
			lock (_sppSessions) {
				s = _sppSessions.FirstOrDefault(ss => ss.ClientPath == clientPath && ss.ServerPath == serverPath);
			}
			if (s != null) {
				lock (_sppSessions) {
					_sppSessions.Remove(s);
				}
				if (_serverEndpoint != null)
					SendCloseSessionRequest(s);
			}
			else
				_logger.WriteDebug("SharedEx.SharedClientEx.RemoveSession: session not found with ClientPath [{0}] ServerPath [{1}]", clientPath, serverPath);
		}

		void SendCloseSessionRequest(SPPSession s) {
			_logger.WriteDebug("SendCloseSessionRequest: sending CloseSessionRequest for ClientPath [{0}] ServerPath [{1}] service [{2}]",
				s.ClientPath, s.ServerPath, s.ExtraData);
			_serverEndpoint.Send(new FullSharedProtocol.SPPCloseSessionReq(Environment.MachineName, s.ClientPath, s.ServerPath).Serialize());
		}

		/// <summary>
		/// Uses SendPriority.normal.
		/// </summary>
		internal bool SendData(FullSharedConnectionManagerClient clientConnectionManager, string clientPath, string serverPath, byte[] data) {
			return SendData(clientConnectionManager, clientPath, serverPath, data, SendPriority.normal);
		}
		
		/// <summary>
		/// Matches on the manager as well as the paths, unlike the OnRead lookups. Sessions that
		/// are not yet acknowledged, or whose endpoint is disconnected, are skipped and count as
		/// success, so the result is also true when nothing matches. For example, with two matching
		/// Connected sessions where one Send fails, the result is false and one error is logged.
		/// </summary>
		internal bool SendData(FullSharedConnectionManagerClient clientConnectionManager, string clientPath, string serverPath, byte[] data, SendPriority priority) {
			// find the sessions that match the client and server path and the CM
			List<SPPSession> sessions;
			lock (_sppSessions) {
				sessions = _sppSessions.Where(s => s.ClientConnectionManager == clientConnectionManager && s.ClientPath == clientPath && s.ServerPath == serverPath).ToList();
			}
			
			bool allOk = true;
			sessions.ForEach(sppSession => {
				if (sppSession != null && sppSession.ServerEndpoint != null && sppSession.ServerEndpoint.Connected) {
					bool ok;
					FullSharedProtocol.SPPSessionData sppdata = new FullSharedProtocol.SPPSessionData(clientPath, serverPath, data);
					ok = sppSession.ServerEndpoint.Send(sppdata.Serialize(), priority);
					if (!ok)
						_logger.WriteError("SharedEx.SharedClientEx.SendData: send data failed for ClientPath [{0}] ServerPath [{1}]", clientPath, serverPath);
					allOk &= ok;
				}
			});

			return allOk;
		}

		/// <summary>
		/// A null endpoint means the connection attempt failed. Pending sessions are then told the
		/// open failed, but they stay registered as Pending, so a later successful connect will
		/// still send their open requests.
		/// </summary>
		private void OnConnected(IConnectedEndpoint ep) {
			if (ep != null)
				_logger.WriteDebug("Connected received from remote address [{0}]. All Pending sessions will sent it's paths to the server.", ep.GetRemoteAddress());
			else
				_logger.WriteDebug("ConnectionFailed received. All Pending sessions will be signaled with a connection failed.");
			
			// Assigned before the loop because SendOpenSessionRequest sends through this field.
			_serverEndpoint = ep;

			List<SPPSession> pendS;
			lock (_sppSessions) {
				// Only Pending sessions are selected, so sessions already Connecting or Connected
				// are not asked for again.
				pendS = _sppSessions.Where(s => s.Status == SPPSessionStatus.Pending).ToList();
			}
			if (_serverEndpoint != null)
				pendS.ForEach(s => SendOpenSessionRequest(s));
			else {
				pendS.ForEach(s => s.ClientConnectionManager.OnSessionOpenFailed(s.ClientPath, s.ServerPath, s.ExtraData));
				// Resetting _started lets the next StartInstance call start the client again
				// instead of only returning the old endpoints.
				_client.Close();
				_started = false;
			}
		}

		/// <summary>
		/// Works on a snapshot of the list, so it can remove sessions while iterating. Each session
		/// is removed before its manager is notified, so a callback that calls RemoveSession finds
		/// nothing and sends nothing.
		/// </summary>
		private void OnDisconnected(IConnectedEndpoint ep) {
			_logger.WriteDebug("Disconnected received from remote address [{0}]. All sessions should be closed.", ep?.GetRemoteAddress());
			List<SPPSession> sessions;
			lock (_sppSessions) {
				sessions = _sppSessions.ToList();
			}
			lock (_syncObj) {
				sessions.ForEach(s => {
					_logger.WriteDebug("SharedEx.SharedClientEx.CloseAllSessions: closing SPP sessions [{0}] clientPath [{1}] serverPath [{2}]", s.ExtraData, s.ClientPath, s.ServerPath);
					lock (_sppSessions) {
						_sppSessions.Remove(s);
					}
					s.ClientConnectionManager.OnSessionClose(s.ClientPath, s.ServerPath, s.ExtraData);
				});
				_client.Close();
				// Cleared after _client.Close, so any CreateSession that runs after this only
				// queues a Pending session until the next connect.
				_serverEndpoint = null;
				_started = false;
			}
			_logger.WriteDebug("Disconnected received. All sessions are now closed and SharedClientEx is stopped.");
		}

		/// <summary>
		/// Dispatches on the message id from the first bytes decoded by FullSharedProtocol. Ids
		/// with no case here are ignored without logging.
		/// </summary>
		private void OnRead(IConnectedEndpoint ep, byte[] data) {
			switch (FullSharedProtocol.GetMessageID(data)) {
				case FullSharedProtocol.SPPPDU.SPP_OPENSESSION_RSP: {
					// open session accepted
					FullSharedProtocol.SPPOpenSessionRsp sppOpenSessionRsp;
					sppOpenSessionRsp = new FullSharedProtocol.SPPOpenSessionRsp(data);
					SPPSession s;
					lock (_sppSessions) {
						// The response is matched by path pair only. Neither the endpoint it came
						// on nor the session status is checked.
						s = _sppSessions.FirstOrDefault(ss => ss.ClientPath == sppOpenSessionRsp.ClientPath && ss.ServerPath == sppOpenSessionRsp.ServerPath);
					}
					if (s != null) {
						if (sppOpenSessionRsp.Ack) {
							_logger.WriteDebug("SharedEx.SharedClientEx.OnRead: received OpenSession response for SPPSession with ClientPath [{0}] ServerPath [{1}] service [{2}] connection OK",
								sppOpenSessionRsp.ClientPath, sppOpenSessionRsp.ServerPath, s.ExtraData);

							s.Status = SPPSessionStatus.Connected;
							// Storing the endpoint here is what lets SendData start sending for
							// this session.
							s.ServerEndpoint = ep;
							s.ClientConnectionManager.OnSessionOpen(s.ClientPath, s.ServerPath, s.ExtraData);
						}
						else {
							_logger.WriteError("SharedEx.SharedClientEx.OnRead: Connection Denied! Received OpenSession KO response for SPPSession with ClientPath [{0}] ServerPath [{1}] service [{2}]",
								sppOpenSessionRsp.ClientPath, sppOpenSessionRsp.ServerPath, s.ExtraData);
							s.ClientConnectionManager.OnSessionOpenFailed(s.ClientPath, s.ServerPath, s.ExtraData);
						}
					}
					else
						_logger.WriteInfo("SharedEx.SharedClientEx.OnRead: received OpenSession response but cannot find a valid SPPSession with ClientPath [{0}] ServerPath [{1}]",
							sppOpenSessionRsp.ClientPath, sppOpenSessionRsp.ServerPath);
					break;

				}

				case FullSharedProtocol.SPPPDU.SPP_SESSIONDATA: {
					// data from Server to Client
					FullSharedProtocol.SPPSessionData sppSessionData;
					sppSessionData = new FullSharedProtocol.SPPSessionData(data);
					SPPSession s;
					lock (_sppSessions) {
						s = _sppSessions.FirstOrDefault(ss => ss.ClientPath == sppSessionData.ClientPath && ss.ServerPath == sppSessionData.ServerPath);
					}
					if (s != null) {
						// Data arriving before the positive open response is logged and dropped,
						// not buffered.
						if (s.Status == SPPSessionStatus.Connected)
							s.ClientConnectionManager.OnSessionData(s.ClientPath, s.ServerPath, s.ExtraData, sppSessionData.Data);
						else
							_logger.WriteDebug("SharedEx.SharedClientEx.OnRead: data received for SPPSession with ClientPath [{0}] ServerPath [{1}] in state [{2}] service [{3}]",
								sppSessionData.ClientPath, sppSessionData.ServerPath, s.Status, s.ExtraData);
					}
					else
						_logger.WriteInfo("SharedEx.SharedClientEx.OnRead: data received but cannot find a valid SSPSession with ClientPath [{0}] ServerPath [{1}]",
							sppSessionData.ClientPath, sppSessionData.ServerPath);
					break;
				}
				
				// Here the manager is notified before the session is removed, the reverse of the
				// order in OnDisconnected.
				case FullSharedProtocol.SPPPDU.SPP_CLOSESESSION: {
					// close session from server
					FullSharedProtocol.SPPCloseSessionReq sppCloseSessionReq;
					sppCloseSessionReq = new FullSharedProtocol.SPPCloseSessionReq(data);
					
					_logger.WriteDebug("SharedEx.SharedClientEx.OnRead: closing session from remote endpoint [{0}] ClientPath [{1}] ServerPath [{2}]", 
						ep.GetRemoteAddress(), sppCloseSessionReq.ClientPath, sppCloseSessionReq.ServerPath);

					lock (_syncObj) {
						SPPSession s;
						lock (_sppSessions) {
							s = _sppSessions.FirstOrDefault(ss => ss.ClientPath == sppCloseSessionReq.ClientPath && ss.ServerPath == sppCloseSessionReq.ServerPath);
						}
						// A close for an unknown pair, such as one already removed by
						// RemoveSession, is only logged.
						if (s != null) {
							s.ClientConnectionManager.OnSessionClose(s.ClientPath, s.ServerPath, s.ExtraData);
							lock (_sppSessions) {
								_sppSessions.Remove(s);
							}
							_logger.WriteDebug("SharedEx.SharedClientEx.OnRead: closed session from remote endpoint [{0}] ClientPath [{1}] ServerPath [{2}]",
								ep.GetRemoteAddress(), sppCloseSessionReq.ClientPath, sppCloseSessionReq.ServerPath);
						}
						else
							_logger.WriteInfo("SharedEx.SharedClientEx.OnRead: close received but cannot find a valid SSPSession with ClientPath [{0}] ServerPath [{1}]",
								sppCloseSessionReq.ClientPath, sppCloseSessionReq.ServerPath);
					}
					break;
				}
			}
		}
	}
}
