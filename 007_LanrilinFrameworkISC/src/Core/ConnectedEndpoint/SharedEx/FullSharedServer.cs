/*
 * Multiplexes several logical servers, each a FullSharedConnectionManagerServer keyed by its path,
 * over one DirectConnectionManagerServer listening socket. Clients open, feed and close sessions
 * with FullSharedProtocol messages. OnRead decodes them and routes each one to the manager
 * registered for its server path. Sessions are kept as (client endpoint, client path, server path,
 * manager) records in _sessionMapper, which is locked on its own. Path-to-manager mappings sit in
 * a separately locked mapper. The shared listener starts on the first StartInstance and is closed
 * when CloseInstance finds no mappings left. A path must be added with CreateMapping before open
 * requests for it are accepted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lanrilin.Framework.ISC.Core.Threading;
using Lanrilin.Framework.Logging;
using Lanrilin.Framework.ISC.Core.ConnectedEndpoint.Direct;

namespace Lanrilin.Framework.ISC.Core.ConnectedEndpoint.SharedEx
{
	internal class FullSharedServer
	{
		private DirectConnectionManagerServer _server;
		private TCPEndpointAddress _baseAddress;
		private Logger _logger;
		private TCPEndpointAddress[] _baseEPs;
		/// <summary>
		/// A new GUID per instance. It appears in every log line so messages from different shared
		/// servers can be told apart.
		/// </summary>
		private Guid _tokenGUID;

		/// <summary>
		/// One logical session. Many sessions can share one ClientEndpoint when a client opens
		/// several paths over the same TCP connection.
		/// </summary>
		private class SPPSession
		{
			public IConnectedEndpoint ClientEndpoint;
			public string ClientPath;
			public string ServerPath;
			public FullSharedConnectionManagerServer ServerConnectionManager;
			public string ExtraData;
		}

		private FullSharedServer.ServerConnectionManagerMapper _serverMapper = new FullSharedServer.ServerConnectionManagerMapper();
		private List<FullSharedServer.SPPSession> _sessionMapper = new List<FullSharedServer.SPPSession>();

		public string Token
		{
			get
			{
				return this._tokenGUID.ToString();
			}
		}

		private class ServerConnectionManagerMapper
		{
			private object _syncObj = new object();
			/// <summary>
			/// Path keys are compared exactly and case-sensitively. Set overwrites an existing
			/// entry, and Get throws if the path is missing.
			/// </summary>
			private Dictionary<string, FullSharedConnectionManagerServer> _serverMapper = new Dictionary<string, FullSharedConnectionManagerServer>();

			public bool ContainsKey(string path)
			{
				lock (this._syncObj)
				{
					return this._serverMapper.ContainsKey(path);
				}
			}

			public void Set(string path, FullSharedConnectionManagerServer scm)
			{
				lock (this._syncObj)
				{
					this._serverMapper[path] = scm;
				}
			}

			public FullSharedConnectionManagerServer Get(string path)
			{
				lock (this._syncObj)
				{
					return this._serverMapper[path];
				}
			}

			public void Remove(string path)
			{
				lock (this._syncObj)
				{
					this._serverMapper.Remove(path);
				}
			}

			public int GetCount()
			{
				lock (this._syncObj)
				{
					return this._serverMapper.Count;
				}
			}
		}

		internal IConnectedEndpoint GetClientEndpoint(string clientPath, string serverPath)
		{
		    FullSharedServer.SPPSession sppSession;
		    lock (this._sessionMapper)
		    {
		        // Returns the endpoint of the first session matching both paths, or null if none
		        // matches. The manager is not part of the match.
		        sppSession = this._sessionMapper.FirstOrDefault((FullSharedServer.SPPSession s) => s.ClientPath == clientPath && s.ServerPath == serverPath);
		    }
		    IConnectedEndpoint result = (sppSession == null) ? null : sppSession.ClientEndpoint;
		    return result;
		}

		internal bool SendData(FullSharedConnectionManagerServer serverConnectionManager, string clientPath, string serverPath, byte[] data)
		{
		    return this.SendData(serverConnectionManager, clientPath, serverPath, data, SendPriority.normal);
		}

		internal bool SendData(FullSharedConnectionManagerServer serverConnectionManager, string clientPath, string serverPath, byte[] data, SendPriority priority)
		{
		    List<FullSharedServer.SPPSession> list;
		    lock (this._sessionMapper)
		    {
		        // Matching sessions are copied under the lock, so the sends below run without
		        // holding it.
		        list =
		            this._sessionMapper.Where(
		                (FullSharedServer.SPPSession s) =>
		                s.ServerConnectionManager == serverConnectionManager && s.ClientPath == clientPath &&
		                s.ServerPath == serverPath).ToList<FullSharedServer.SPPSession>();
		    }
		    // Stays true when nothing matches or every connected session sends. Sessions whose
		    // endpoint is disconnected are skipped and do not make it false. For example, two
		    // matches with one failed send give false.
		    bool result = true;
		    list.ForEach(delegate(FullSharedServer.SPPSession sppSession)
		    {
		        if (sppSession != null && sppSession.ClientEndpoint.Connected)
		        {
		            // Each payload is wrapped in a session-data message carrying both paths, so
		            // the client can demultiplex it.
		            bool sent = sppSession.ClientEndpoint.Send(new FullSharedProtocol.SPPSessionData(clientPath, serverPath, data).Serialize(), priority); 
		            if (!sent)
		            {
		                this._logger.WriteError("SharedEx.SharedServerEx.SendData: send data failed for ClientPath [{0}] ServerPath [{1}] token [{2}]", new object[]
		                {
		                    clientPath,
		                    serverPath,
		                    this._tokenGUID.ToString()
		                });
		            }
		            result &= sent;
		        }
		    });
		    return result;
		}

		public FullSharedServer(TCPEndpointAddress baseAddress, IDispatchingContext dispctx, int maxBacklog)
		{
			this._tokenGUID = Guid.NewGuid();
            this._baseAddress = (TCPEndpointAddress)baseAddress.Clone();
			this._logger = Logger.Get("SharedServer");
			this._server = new DirectConnectionManagerServer(maxBacklog);
			this._logger.WriteDebug("SharedEx.SharedServerEx.SharedServerEx: initialize shared server for address [{0}] backlog [{1}] token [{2}]", new object[]
			{
				baseAddress,
				maxBacklog,
				this._tokenGUID.ToString()
			});
			// Only wires the listener's callbacks here. Listening begins with the first
			// StartInstance.
			this._server.Initialize(this._baseAddress, dispctx, new Action<IConnectedEndpoint>(this.OnConnected), new Action<IConnectedEndpoint>(this.OnDisconnected), new Action<IConnectedEndpoint, byte[]>(this.OnRead));
		}

		private bool _started = false;
		private object _syncObj = new object();

		internal TCPEndpointAddress[] StartInstance(FullSharedConnectionManagerServer scm)
		{
			// Double-checked so concurrent first callers start the listener only once. Later
			// callers reuse the cached _baseEPs.
			if (!this._started)
			{
				lock (this._syncObj)
				{
					if (!this._started)
					{
						this._logger.WriteDebug("SharedEx.SharedServerEx.StartInstance: starting server for path [{2}] address [{0}] token [{1}]", new object[]
						{
							this._baseAddress,
							this._tokenGUID.ToString(),
							scm.Path
						});
						this._baseEPs = this._server.Start();
						this._started = true;
					}
				}
			}
			// Every caller gets the shared listener's endpoints rewritten with its own path
			// through ToShared, so managers on the same port get distinct addresses.
			return (
				from ep in this._baseEPs.ToList<TCPEndpointAddress>()
				select ep.ToShared(scm.Path)).ToArray<TCPEndpointAddress>();
		}

		internal void CloseInstance(FullSharedConnectionManagerServer scm)
		{
			this._logger.WriteDebug("SharedEx.SharedServerEx.CloseInstance: close server for path [{2}] at address [{0}] token [{1}]", new object[]
			{
				this._baseAddress,
				this._tokenGUID.ToString(),
				scm.Path
			});
			// The mapping is removed first, so new open or data messages for this path are refused
			// while its sessions are torn down.
			this.RemoveMapping(scm);
			// The last manager leaving stops the listener. Clearing _started lets a later
			// StartInstance start it again.
			if (this._serverMapper.GetCount() == 0)
			{
				this._baseEPs = null;
				this._started = false;
				this._server.Close();
			}
			List<FullSharedServer.SPPSession> list = new List<FullSharedServer.SPPSession>();
			lock (this._sessionMapper)
			{
				list = (
					from s in this._sessionMapper
					where s.ServerConnectionManager == scm && s.ServerPath == scm.Path
					select s).ToList<FullSharedServer.SPPSession>();
			}
			this._logger.WriteDebug("SharedEx.SharedServerEx.CloseInstance: {0} connections to remove", new object[]
			{
				list.Count
			});
			foreach (FullSharedServer.SPPSession current in list)
			{
				try
				{
					this.Close(current.ServerConnectionManager, current.ClientPath, current.ServerPath);
					int sessionsOnEndpoint = 0;
					lock (this._sessionMapper)
					{
						// Removes only the current session, so later iterations still find their
						// own sessions to close.
						int removed = this._sessionMapper.RemoveAll((FullSharedServer.SPPSession s) => s == current);
						this._logger.WriteDebug("This should be zero: {0}", new object[]
						{
							removed
						});
						// Counts the sessions that still use the same TCP connection for other
						// paths. The connection is closed only when none remain.
						sessionsOnEndpoint = this._sessionMapper.Count((FullSharedServer.SPPSession s) => s.ClientEndpoint == current.ClientEndpoint);
					}
					if (sessionsOnEndpoint == 0)
					{
						this._logger.WriteDebug("Now closing the whole endpoint because no sessions use it any longer {0}", new object[]
						{
							current.ClientEndpoint
						});
						current.ClientEndpoint.Close();
					}
				}
				catch (Exception ex)
				{
					this._logger.WriteDebug("SharedEx.SharedServerEx.CloseInstance: error closing session: {0}", new object[]
					{
						ex.Message
					});
				}
			}
		}

		public void CreateMapping(FullSharedConnectionManagerServer scm)
		{
			// A second manager for a path that is already mapped is rejected with an exception,
			// not replaced.
			if (this._serverMapper.ContainsKey(scm.Path))
			{
				throw new ISCException(this._logger, "Attempt to create a TCP shared port server which is already existing [{0}] token [{1}] ", new object[]
				{
					this._baseAddress.ToString() + scm.Path,
					this._tokenGUID.ToString()
				});
			}
			this._serverMapper.Set(scm.Path, scm);
		}

		public void RemoveMapping(FullSharedConnectionManagerServer scm)
		{
			this._serverMapper.Remove(scm.Path);
		}

		private void OnConnected(IConnectedEndpoint ep)
		{
			this._logger.WriteDebug("SharedEx.SharedServerEx.OnConnected: called for remote endpoint [{0}] token [{1}]", new object[]
			{
				ep.GetRemoteAddress(),
				this._tokenGUID.ToString()
			});
		}

		private void OnDisconnected(IConnectedEndpoint ep)
		{
			this._logger.WriteDebug("SharedEx.SharedServerEx.OnDisconnected: called for remote endpoint [{0}] token [{1}]", new object[]
			{
				ep.GetRemoteAddress(),
				this._tokenGUID.ToString()
			});
			// A dropped TCP connection ends every session carried on it. Each owning manager is
			// told through OnSessionClose, and the record is removed.
			List<FullSharedServer.SPPSession> list;
			lock (this._sessionMapper)
			{
				list = (
					from s in this._sessionMapper
					where s.ClientEndpoint == ep
					select s).ToList<FullSharedServer.SPPSession>();
			}
			list.ForEach(delegate(FullSharedServer.SPPSession s)
			{
				FullSharedConnectionManagerServer fullSharedConnectionManagerServer = this._serverMapper.Get(s.ServerPath);
				fullSharedConnectionManagerServer.OnSessionClose(this, s.ClientPath, s.ServerPath);
				lock (this._sessionMapper)
				{
					this._sessionMapper.Remove(s);
				}
			});
		}

		private void OnRead(IConnectedEndpoint ep, byte[] data)
		{
			FullSharedProtocol.SPPPDU messageID = FullSharedProtocol.GetMessageID(data);
			// Message types other than open, data and close fall through every branch and are
			// dropped without logging.
			if (messageID != FullSharedProtocol.SPPPDU.SPP_OPENSESSION_REQ)
			{
				if (messageID == FullSharedProtocol.SPPPDU.SPP_SESSIONDATA)
				{
					FullSharedProtocol.SPPSessionData sPPSessionData = new FullSharedProtocol.SPPSessionData(data);
					// Routing under _syncObj keeps it from interleaving with a start happening in
					// StartInstance.
					lock (this._syncObj)
					{
						// Data for a path with no registered manager is logged at info level and
						// dropped. Nothing is sent back.
						if (!this._serverMapper.ContainsKey(sPPSessionData.ServerPath))
						{
							this._logger.WriteInfo("SharedEx.SharedServerEx.OnRead[SPP_SESSIONDATA]: cannot find ServerConnectionManager for path [{0}] token [{1}]", new object[]
							{
								sPPSessionData.ServerPath,
								this._tokenGUID.ToString()
							});
						}
						else
						{
							FullSharedConnectionManagerServer fullSharedConnectionManagerServer = this._serverMapper.Get(sPPSessionData.ServerPath);
							fullSharedConnectionManagerServer.OnSessionData(sPPSessionData.ClientPath, sPPSessionData.ServerPath, sPPSessionData.Data);
						}
					}
				}
				else
				{
					if (messageID == FullSharedProtocol.SPPPDU.SPP_CLOSESESSION)
					{
						FullSharedProtocol.SPPCloseSessionReq sPPCloseSessionReq = new FullSharedProtocol.SPPCloseSessionReq(data);
						this._logger.WriteDebug("SharedEx.SharedServerEx.OnRead: close session from remote endpoint [{0}] ClientPath [{1}] ServerPath [{2}] token [{3}]", new object[]
						{
							ep.GetRemoteAddress(),
							sPPCloseSessionReq.ClientPath,
							sPPCloseSessionReq.ServerPath,
							this._tokenGUID.ToString()
						});
						lock (this._syncObj)
						{
							if (!this._serverMapper.ContainsKey(sPPCloseSessionReq.ServerPath))
							{
								this._logger.WriteInfo("SharedEx.SharedServerEx.OnRead[SPP_CLOSESESSION_REQ]: cannot find ServerConnectionManager for path [{0}] token [{1}]", new object[]
								{
									sPPCloseSessionReq.ServerPath,
									this._tokenGUID.ToString()
								});
							}
							else
							{
								FullSharedConnectionManagerServer serverConnectionManager = this._serverMapper.Get(sPPCloseSessionReq.ServerPath);
								// A remote close goes through the same Close as a local one, so
								// the client also gets a close message back.
								this.Close(serverConnectionManager, sPPCloseSessionReq.ClientPath, sPPCloseSessionReq.ServerPath);
							}
						}
					}
				}
			}
			else
			{
				FullSharedProtocol.SPPOpenSessionReq sPPOpenSessionReq = new FullSharedProtocol.SPPOpenSessionReq(data);
				this._logger.WriteDebug("SharedEx.SharedServerEx.OnRead: opening session from remote endpoint [{0}] ClientPath [{1}] ServerPath [{2}] token [{3}]", new object[]
				{
					ep.GetRemoteAddress(),
					sPPOpenSessionReq.ClientPath,
					sPPOpenSessionReq.ServerPath,
                    this._tokenGUID.ToString()
                });
                lock (this._syncObj)
                {
	                // An unknown server path gets a negative open response, and no session record
	                // is created.
	                if (!this._serverMapper.ContainsKey(sPPOpenSessionReq.ServerPath))
	                {
	                    this._logger.WriteDebug("SharedEx.SharedServerEx.OnRead[SPP_OPENSESSION_REQ]: Refusing Connection! Cannot find ServerConnectionManager for path [{0}] token [{1}]", new object[]
						{
							sPPOpenSessionReq.ServerPath,
	                        this._tokenGUID.ToString()
	                    });
	                    var openSessionRsp = new FullSharedProtocol.SPPOpenSessionRsp(
		                    sPPOpenSessionReq.ClientPath, 
		                    sPPOpenSessionReq.ServerPath, false);
	                    ep.Send(openSessionRsp.Serialize(), SendPriority.high);

	                }
	                else
                    {
                        FullSharedConnectionManagerServer scm = this._serverMapper.Get(sPPOpenSessionReq.ServerPath);
                        lock (this._sessionMapper)
                        {
                            // The session is recorded before OnSessionOpen, so the manager can
                            // already send on it from inside that callback.
                            this._sessionMapper.Add(new FullSharedServer.SPPSession
                            {
                                ClientEndpoint = ep,
                                ClientPath = sPPOpenSessionReq.ClientPath,
                                ServerPath = sPPOpenSessionReq.ServerPath,
                                ServerConnectionManager = scm,
                                ExtraData = scm.ExtraData
                            });
                        }
                        scm.OnSessionOpen(this, sPPOpenSessionReq.ClientPath, sPPOpenSessionReq.ServerPath);
						var openSessionRsp = new FullSharedProtocol.SPPOpenSessionRsp(
							sPPOpenSessionReq.ClientPath, 
							sPPOpenSessionReq.ServerPath, true);
						// The positive response is sent last, after the manager has been told
						// about the session, with high send priority.
						ep.Send(openSessionRsp.Serialize(), SendPriority.high);
					}
	            }
			}
		}

		internal void Close(FullSharedConnectionManagerServer serverConnectionManager, string clientPath, string serverPath)
		{
			this._logger.WriteDebug("SharedEx.SharedServerEx.Close: Closing session ClientPath [{0}] ServerPath [{1}] token [{2}]", new object[]
			{
				clientPath,
				serverPath,
				this._tokenGUID.ToString()
			});
			List<FullSharedServer.SPPSession> list;
			lock (this._sessionMapper)
			{
				list =
				(
					from s in this._sessionMapper
					where s.ServerConnectionManager == serverConnectionManager && s.ClientPath == clientPath && s.ServerPath == serverPath
					select s).ToList<FullSharedServer.SPPSession>();
			}
			this._logger.WriteDebug("SharedEx.SharedServerEx.Close: Sessions to close are {0}", new object[]
			{
				list.Count
			});
			list.ForEach(delegate(FullSharedServer.SPPSession sppSession)
			{
				// Only sessions on a connected endpoint are sent a close message, removed and
				// reported to their manager. Sessions on disconnected endpoints stay in the list
				// here.
				if (sppSession != null && sppSession.ClientEndpoint.Connected)
				{
					// The first field of the close request is sent as an empty string.
					sppSession.ClientEndpoint.Send(new FullSharedProtocol.SPPCloseSessionReq("", clientPath, serverPath).Serialize());
					lock (this._sessionMapper)
					{
						this._sessionMapper.Remove(sppSession);
					}
					sppSession.ServerConnectionManager.OnSessionClose(this, sppSession.ClientPath, sppSession.ServerPath);
				}
			});
			this._logger.WriteDebug("SharedEx.SharedServerEx.Close: Closed session ClientPath [{0}] ServerPath [{1}] token [{2}]", new object[]
			{
				clientPath,
				serverPath,
				this._tokenGUID.ToString()
			});
		}
	}
}
