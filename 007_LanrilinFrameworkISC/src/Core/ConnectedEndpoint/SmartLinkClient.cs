using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using Lanrilin.Framework.ISC.Core.ConnectedEndpoint.Direct;
using System.Net.Sockets;

using Lanrilin.Framework.ISC.Core.Threading;

namespace Lanrilin.Framework.ISC.Core.ConnectedEndpoint
{
	/// <summary>
	/// Client end of the link. All components share a single direct TCP connection to the server,
	/// and each one gets a logical session negotiated over it.
	/// </summary>
	public class SmartLinkClient : SmartLink<SmartConnectionManagerClient>
	{
		private TCPEndpointAddress serverPhysicalAddress;
		private DirectConnectionManagerClient client = null; 
		private TCPEndpointAddress[] physicalLocalEndpoints = null;

		private object locker = new object();
		private bool started = false;

		/// <summary>
		/// Costruttore della classe
		/// </summary>
		/// <param name="serverPhysicalAddress">Indirizzo fisico del server a cui collegarsi</param>
		/// <param name="dispctx">Contesto per l'invocazione delle callback</param>
		public SmartLinkClient(TCPEndpointAddress serverPhysicalAddress, IDispatchingContext dispctx) : base("SmartClient", dispctx)
		{
			// The address is cloned so later changes to the caller's instance cannot redirect this
			// client.
			this.serverPhysicalAddress = (TCPEndpointAddress)serverPhysicalAddress.Clone();
			client = new DirectConnectionManagerClient();
			client.Initialize(this.serverPhysicalAddress, dispctx, OnDirectEndpointConnected, OnDirectEndpointDisconnected, OnDirectEndpointRead);
		}

		/// <summary>
		/// Rilascio delle risorse.
		/// </summary>
		public override void Dispose()
		{
			// base Close
			CloseAndRemoveAllSessions(false, true);
			StopClient();

			// unregister client direct connection
			client = null;

			// base close
			base.Dispose();
		}

	    /// <summary>
	    /// By default a failed connect is retried.
	    /// </summary>
	    public override TCPEndpointAddress[] RegisterManager(SmartConnectionManagerClient scm)
	    {
		    return RegisterManager(scm, true);
	    }

		/// <summary>
		/// Aggancia un handler dello SmartConnectionManager per la gestione dei messaggi ad un percorso specifico.
		/// Al primo aggancio viene avviato il client diretto verso il server.
		/// </summary>
		/// <param name="scm">SmartConnectionManager dedicato alla gestione dei messaggi da parte del componente.</param>
		/// <param name="useConnectRetry">Indica se ritentare la connessione</param>
		/// <returns>Ritorna la lista di endpoint locali cui Ã¨ ascoltabile il messaggio.</returns>
		public TCPEndpointAddress[] RegisterManager(SmartConnectionManagerClient scm, bool useConnectRetry)
		{
			// The first registration starts the direct client synchronously while holding locker.
			// Later registrations reuse the local endpoints it returned.
			LogVerbose(string.Format("Registering CLIENT manager {0}", scm.ToString()));
			
			// apro e connetto il cilent in modo sincrono
			TCPEndpointAddress[] res;
			lock (locker)
			{
				// started is both read and written under locker here, so only one caller can run
				// client.Start.
				if (!this.started)
				{
					LogVerbose(string.Format("Starting CLIENT on physical address {0}", this.serverPhysicalAddress));

					// dati di connessione del server
					physicalLocalEndpoints = client.Start(useConnectRetry);
					started = true;
				}
				// Each local physical endpoint is returned qualified with this manager's client
				// path.
				res =
						(from ep in physicalLocalEndpoints.ToList() select ep.ToShared(scm.ClientPath)).ToArray();
			}

			// Creo una nuova seession in stato di pending
			SmartSession newSession = sessions.CreateNewEmptySession();
			newSession.RemotePath = scm.ServerPath;
			newSession.LocalPath = scm.ClientPath;
			newSession.ConnectionManager = scm;
			newSession.State = SmartSessionState.Pending;
			sessions.Add(newSession);
			LogVerbose(string.Format("Created and added new session {0}", newSession.ToString()));

			// se Ã¨ giÃ  connesso, provo subito a negoziare la sessione
			CheckPendingSessions();

			return res;
		}

		/// <summary>
		/// Scollega un ConnectionManager dal message broker, e distrugge la sessione eventualmente attiva.
		/// </summary>
		/// <param name="scm">ConnectionManager da scollegare</param>
		public override void UnregisterManager(SmartConnectionManagerClient scm)
		{
			LogVerbose(string.Format("Unregistering CLIENT manager {0}", scm.ToString()));
			bool unregisterClient = false;
			// The direct client is shut down only when the last registered manager has been
			// removed.
			lock (connectionManagers)
			{
				LogVerbose(string.Format("Removing a manager: Path={0}", scm.Path));
				connectionManagers.Remove(scm.Path);

				// disconnetto e unregistro client, se ultimo handler
				if (connectionManagers.Count == 0)
					unregisterClient = true;
			}

            // Rimuovi sessioni attive
			CloseAndRemoveSessions(scm, false, true);

			// disconneto endpoint e unregistro client
			if (unregisterClient)
				StopClient();
		}

		private void StopClient()
		{
			// dati di connessione del server
			IEnumerable<DirectConnectedEndpoint> eps = new List<DirectConnectedEndpoint>();

			// Double-checked: the check outside the lock skips locking when the client is
			// already stopped, and the check inside stops two callers from both closing it.
			if (started)
			{
				lock (locker)
				{
					if (started)
					{
						LogVerbose(string.Format("Stopping CLIENT on physical address {0}", this.serverPhysicalAddress));

						// cattura collezione connessioni
						eps = GetAndClearConnectedDirectEndpoints();

						physicalLocalEndpoints = null;
						client.Close();
						started = false;
					}
				}
			}

			// When the client was not running this closes an empty list.
			CloseDirectEndpoints(eps);
		}

		#region ### DIRECT CLIENT ###

		/// <summary>
		/// Restituisce un endpoint direct connesso (il client ne tiene solo uno)
		/// </summary>
		/// <returns></returns>
		private DirectConnectedEndpoint GetDirectClientEndpoint()
		{
			// se non ho una connessione disponibile ignoro la messaggistica
			DirectConnectedEndpoint epClient = null;
			// The client holds at most one direct connection, so the first entry is that
			// connection, or null when it is not connected.
			lock (directConnectedEndpoints)
			{
				epClient = directConnectedEndpoints.Values.FirstOrDefault();
			}
			return epClient;
		}

		/// <summary>
		/// Gestisce la connessione di un endpoints direct
		/// </summary>
		/// <param name="ep">Endpoint direct a cui Ã¨ arrivata la connessione, null se il client non si Ã¨ connesso come da configurazione</param>
		private void OnDirectEndpointConnected(IConnectedEndpoint ep)
		{
            // A null ep means the connection attempt failed. Every Pending session is then dropped
            // and started is cleared, so the next registration starts the client again.
            DirectConnectedEndpoint epDirect = ep as DirectConnectedEndpoint;

			// se non Ã¨ connesso perdo tutti i pending e chiudo la socket di comunicazione
            if (ep == null)
			{
				LogVerbose("Direct connection aborted, closing all pending sessions.");

				// disconnecto le sessioni pending
				DisconnectPendingSessions();

				// fermo socket
				lock (locker)
				{
					physicalLocalEndpoints = null;
					started = false;
				}
			}

            // se Ã¨ connesso aggancio l'evento, memorizzo l'endpoint e controllo la negoziazione delle sessioni
            else
            {
				Log(TraceEventType.Verbose, string.Format("OnDirectEndpointConnected ep={0}", epDirect.ToString()));

                lock (directConnectedEndpoints)
				{
					// Add throws if the same endpoint is reported connected twice.
					directConnectedEndpoints.Add(epDirect, epDirect);
				}

				// The handler is removed before it is added so it is attached exactly once even if
				// this callback repeats for the same endpoint.
				ep.MessageReceived -= new EventHandler<MessageReceivedEventArgs>(ep_MessageReceived);
				ep.MessageReceived += new EventHandler<MessageReceivedEventArgs>(ep_MessageReceived);

				CheckPendingSessions();
			}
		}

		/// <summary>
		/// Forza la disconnessione di tutte le sessioni in pending, usato ad esempio quando fallisce la connessione diretta
		/// </summary>
		private void DisconnectPendingSessions()
		{
			// recupero tutte le sessioni pending
			IEnumerable<SmartSession> pendingSessions = sessions.GetSessions(s => s.State == SmartSessionState.Pending);

			// rilascio risorse sessioni in pending
			foreach (SmartSession sessionPending in pendingSessions)
			{
				try
				{
					this.CloseAndRemoveSession(sessionPending, false, true, false);
				}
				catch (Exception ex)
				{
					LogError(string.Format("Exception in DisconnectPendingSessions: {0}", ex.ToIndentedString()));
				}
			}
		}

		/// <summary>
		/// Gestore dell'evento MessageReceived.
		/// </summary>
		/// <param name="sender">Chiamante</param>
		/// <param name="e">Argomenti dell'evento</param>
		private void ep_MessageReceived(object sender, MessageReceivedEventArgs e)
		{
			this.HandleMessageReceived(sender, e);
		}

		/// <summary>
		/// Gestisce l'evento di disconnessione di un endpoint
		/// </summary>
		/// <param name="ep">Endpoint a cui Ã¨ arrivata la connessione</param>
		private void OnDirectEndpointDisconnected(IConnectedEndpoint ep)
		{
			// elimino endpoint
			if (ep != null)
			{
				// The handler is detached and the endpoint removed under its lock before its
				// sessions are closed.
				ep.MessageReceived -= new EventHandler<MessageReceivedEventArgs>(ep_MessageReceived);
				lock (directConnectedEndpoints)
				{
					directConnectedEndpoints.Remove(ep);
				}
			}

			Log(TraceEventType.Verbose, string.Format("OnDirectEndpointDisconnected ep={0}", ep != null ? ep.ToString() : "null"));

            // chiudo tutte le sessione che utilizzavano direttamente quell'endpoint
			this.CloseAndRemoveSessions(ep, true, false);

			// fermo client
			if (started)
			{
				lock (locker)
				{
					if (started)
					{
						LogVerbose(string.Format("Stopping CLIENT on physical address {0}", serverPhysicalAddress));
						physicalLocalEndpoints = null;
						if (client != null)
							client.Close();
                        started = false;
					}
				}
			}
		}

		/// <summary>
		/// Gestisce il ricevimento dei dati da parte di un endpoints direct
		/// </summary>
		/// <param name="ep">Endpoint a cui Ã¨ arrivata la connessione</param>
        /// <param name="data">Dati ricevuti</param>
		private void OnDirectEndpointRead(IConnectedEndpoint ep, byte[] data)
		{
			// Data on this client arrives through the MessageReceived event, so this raw-read
			// callback only logs.
			LogVerbose(string.Format("Unexpected read OnDirectEndpointRead"));
		}

		#endregion

		/// <summary>
		/// Invia la richiesta di apertura di una sessione al client.
		/// </summary>
		private void CheckPendingSessions()
		{
			// With no direct connection, Pending sessions stay queued until
			// OnDirectEndpointConnected calls this again.
			DirectConnectedEndpoint epClient = GetDirectClientEndpoint();
			if (epClient != null)
			{
				IEnumerable<SmartSession> pendingSessions = sessions.GetSessions(s => s.State == SmartSessionState.Pending);
				foreach (SmartSession pendingSession in pendingSessions)
				{
					// cambio stato se ancora Ã¨ pending
					bool sessionToPerform = false;
					// The state is checked again under the session lock because another thread may
					// already have moved this session out of Pending.
					pendingSession.EnterUpgradeableReadLock();
					try
					{
						if (pendingSession.State == SmartSessionState.Pending)
						{
							pendingSession.EnterWriteLock();
							try
							{
								ChangeSessionState(pendingSession, SmartSessionState.Requesting);
								pendingSession.DirectEndPoint = epClient;
								sessionToPerform = true;
							}
							catch (Exception ex)
							{
								LogError(string.Format("Exception in CheckPendingSessions: {0}", ex.ToIndentedString()));
							}
							finally
							{
								pendingSession.ExitWriteLock();
							}
						}
					}
					finally
					{
						pendingSession.ExitUpgradeableReadLock();
					}

					// apro sessione
					if (sessionToPerform)
						SendOpenSessionRequest(epClient, pendingSession);
				}
			}
		}

		#region PROTOCOLLO CONTROLLO/DATI

		/// <summary>
		/// Handler richiesta apertura della sessione da parte di un client (non gestito dal Client).
		/// </summary>
		/// <param name="ep">Endpoint direct</param>
		/// <param name="block">Messaggio SMART di richiesta apertura del canale</param>
		protected override void HandleSessionOpenRequest(IConnectedEndpoint ep, SmartProtocolBlock block)
		{
			// Only servers receive open requests, so the client just logs this one.
			LogVerbose(string.Format("Unexpected call to HandleSessionOpenRequest"));
		}

		/// <summary>
		/// Handler della risposta all'apertura della sessione da parte di un server
		/// </summary>
		/// <param name="ep">Endpoint diretto cui arrivare il messaggio</param>
		/// <param name="block">Messaggio SMART di richiesta apertura del canale</param>
		protected override void HandleSessionOpenResponse(IConnectedEndpoint ep, SmartProtocolBlock block)
		{
			DirectConnectedEndpoint epDirect = ep as DirectConnectedEndpoint;

			LogVerbose(string.Format("HandleSessionOpenResponse ep={0} block[{1}]", epDirect.ToString(), block.ToString()));

			// cerco se esiste una scm registrata per il messageTypw comunicato
			SmartSession scommandSession = null;
			// If no manager or session matches, the server is asked to close its side so it keeps
			// no orphan session.
			SmartConnectionManager scm = GetMapping(block.LocalPath);
			if (scm == null)
			{
				// non c'Ã¨ nessun mapping per quel service message id
				LogVerbose(string.Format("Client not found in HandleSessionOpenResponse, now closing session, block[{0}]", block.ToString()));
				this.SendCloseSessionRequest(epDirect, block.LocalPath, block.RemotePath);

			}
			else
			{
				// cerco la relativa sessione
				bool connectionCompleted = false;
				// Lookup is by direct endpoint plus remote and local paths, taken from the block
				// in the reverse order from the sender's.
				scommandSession = sessions.GetSession(ep, block.RemotePath, block.LocalPath);
				if (scommandSession == null)
				{
					// l'operazione in corso andava cancellata, le precedenti routines dovrebbero averlo giÃ  fatto,
					// ma per sicurezza chiedo al proprietario la chiusura della offline sessione
                    SendCloseSessionRequest(epDirect, block.LocalPath, block.RemotePath);
				}

				// se la sessione non Ã¨ in richiesta di apertura chiedo la chiusura della l'offline sessione
				else
				{
                    // copiato pattern da SmartScpLink server

                    scommandSession.EnterUpgradeableReadLock();
					try
					{
						// A response is only valid while the session is Requesting. Late or
						// duplicate responses get a close request instead.
						if (scommandSession.State != SmartSessionState.Requesting)
						{
							LogVerbose(string.Format("Session state is not Requesting in HandleSessionOpenResponse, now closing session: {0}", scommandSession.ToString()));
							SendCloseSessionRequest(epDirect, block.LocalPath, block.RemotePath);
						}
						else
						{
                            // pattern: dichiaro che completo la connessione
                            connectionCompleted = true;
                            
                            scommandSession.EnterWriteLock();
							try
							{
								// attribuzione endpoint function a seconda dell'ack
								if (block.Ack)
								{
									// connessione accettata
                                    scommandSession.SessionEndPoint = new SmartConnectedEndpoint(scommandSession.ID, this, this.dispctx, HandleDisconnectSessionEndpoint, HandleSessionEndpointRead);
									this.ChangeSessionState(scommandSession, SmartSessionState.Established);
								}
								else
								{
									// connessione rifiutata
                                    scommandSession.SessionEndPoint = null;
									this.ChangeSessionState(scommandSession, SmartSessionState.Refused);
								}
							}
							finally
							{
                                scommandSession.ExitWriteLock();
							}
						}
					}
					finally
					{
                        scommandSession.ExitUpgradeableReadLock();
					}

                    // pattern: avviso nuovo endpoint
                    if (connectionCompleted)
                    {
                        // HandleConnect runs after every session lock is released, so the handler
                        // can call back into the link.
                        if (scm != null)
                            scm.HandleConnect(scommandSession.SessionEndPoint);
                    }
                }
			}
		}

		/// <summary>
		/// Gestiore della disconnessione dell'end point smart di sessione
		/// </summary>
		/// <param name="ep">Indirizzo endpoint</param>
		private void HandleDisconnectSessionEndpoint(IConnectedEndpoint ep)
		{
			SmartConnectedEndpoint epSmart = ep as SmartConnectedEndpoint;

            SmartSession scommandSession = GetSession(ep);
			if (scommandSession != null)
			{
				// This endpoint was itself disconnected, so the session is closed and removed with
				// this endpoint's flags.
				CloseAndRemoveSession(scommandSession, true, true, true);
			}
		}

		/// <summary>
		/// Gestore della lettura dei dati arrivati all'end point smart di sessione
		/// </summary>
        /// <param name="ep">Endpoint per cui sono arrivati i dati</param>
        /// <param name="data">Dati ricevuti</param>
		private void HandleSessionEndpointRead(IConnectedEndpoint ep, byte[] data)
		{
            // Data for a session that is no longer registered is silently dropped.
            SmartSession scommandSession = GetSession(ep);
			if (scommandSession != null)
			    scommandSession.ConnectionManager.HandleData(ep, data);
		}
        #endregion
	}
}
