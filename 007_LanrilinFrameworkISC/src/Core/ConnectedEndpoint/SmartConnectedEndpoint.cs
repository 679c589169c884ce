using System;
using System.Diagnostics;
using Lanrilin.Framework.ISC.Core.Threading;
using Lanrilin.Framework.Logging;
using Lanrilin.Framework.ISC.Messaging.Control;

namespace Lanrilin.Framework.ISC.Core.ConnectedEndpoint
{
	/// <summary>
	/// Endpoint connesso (normalmente Ã¨ un controller server).
	/// </summary>
	public class SmartConnectedEndpoint : IConnectedEndpoint, IControllable, IDisposable
	{
        /// <summary>
        /// Identificativo numerico della sessione cui Ã¨ legato l'endpoint
        /// </summary>
        public virtual int SessionID { get; private set; }

        /// <summary>
        /// Riferimento all'oggetto SmartLink.
        /// </summary>
        private SmartLink link;

		/// <summary>
		/// Dispatcher dove Ã¨ possibile scaricare i dati verso tutti i subscriber
		/// </summary>
		private IDispatchingContext disp;

	    

	    /// <summary>
        /// Ritorna il numero di elementi nella coda di output
        /// </summary>
        public int WriteQueueLength
        {
            // Traffic counters come from the session's shared direct endpoint, so they count all
            // sessions on that connection. With no session or no connection they read 0.
            get { var ep = GetDirectConnectEndpoint(); if (ep == null) return 0; return ep.WriteQueueLength; }
        }

        /// <summary>
        /// Ritorna la dimensione in Bytes degli elementi in coda per l'output
        /// </summary>
        public long WriteQueueSize
        {
            get { var ep = GetDirectConnectEndpoint(); if (ep == null) return 0; return ep.WriteQueueSize; }
        }

        /// <summary>
        /// Ritorna il numero di bytes inviati
        /// </summary>
        public long BytesSent
        {
            get { var ep = GetDirectConnectEndpoint(); if (ep == null) return 0; return ep.BytesSent; }
        }

        /// <summary>
        /// Ritorna il numero di bytes ricevuti
        /// </summary>
        public long BytesReceived
        {
            get { var ep = GetDirectConnectEndpoint(); if (ep == null) return 0; return ep.BytesReceived; }
        }

        /// <summary>
        /// Indica se l'endpoint Ã¨ connesso.
        /// </summary>
        public bool Connected 
        {
            get { var ep = GetDirectConnectEndpoint(); if (ep == null) return false; return ep.Connected; }
        }

        /// <summary>
        /// Logger di servizio
        /// </summary>
        private Logger logger;

		/// <summary>
		/// Evento da generare nell'handling dei messaggi
		/// </summary>
		public event EventHandler<ControllableEventArgs<ControlCommand>> ControlCommand;

		/// <summary>
		/// Evento da generare nel caso di ricezione di un messaggio valido
		/// </summary>
		public event EventHandler<MessageReceivedEventArgs> MessageReceived;

		/// <summary>
		/// Metodo da chiamare per segnalare la disconnessione dell'endpoint ad esempio per errore di comunicazione.
		/// </summary>
		public Action<IConnectedEndpoint> onDisconnected { get; set; }

		/// <summary>
		/// Azione da eseguire in caso di ricezione di dati
		/// </summary>
		public Action<IConnectedEndpoint, byte[]> onRead { get; set; }


        /// <summary>
        /// Oggetto per il dispatching dei dati
        /// </summary>
        private BlobEventDispatcher blobDispatcher;

        /// <summary>
        /// Costruttore
        /// </summary>
        /// <param name="sessionID">Identificativo della sessione.</param>
        /// <param name="disp">Context dove effettuare il dispatching degli eventi</param>
        public SmartConnectedEndpoint(int sessionID, SmartLink link, IDispatchingContext disp, Action<IConnectedEndpoint> onDisconnected, Action<IConnectedEndpoint, byte[]> onRead)
		{
			this.SessionID = sessionID;
            this.link = link;
            this.disp = disp;
			this.onDisconnected = onDisconnected;
			this.onRead = onRead;
			this.logger = Logger.Get("ConnectedEndPoint[Smart]");

            // Reads are posted to the dispatching context and passed to onRead from there, not on
            // the receiving thread. The name is tagged with the session ID.
            blobDispatcher = new BlobEventDispatcher((data) => this.onRead(this, data), "SmartConnectedEndpoint/" + SessionID);
            // This dispatcher stays registered until Close removes it.
            this.disp.AddDispatcher<BlobClass>(blobDispatcher);
        }

        #region public methods

        public void Dispose()
        {
            Close();
        }

        public override string ToString()
        {
            var txt = string.Format("SmartConnectedEndpoint/{0} - link[{1}] ", SessionID, link != null ? link.ToString() : "null");
            return txt;
        }
        #endregion

        #region protected methods
        protected string GetLogDescription(string x)
        {
            var descr = string.Format("SmartConnectedEndpoint/{0} - {1} - link[{2}] ", SessionID, x, link != null ? link.ToString() : "null");
            return descr;
        }

        protected void Log(TraceEventType level, string x)
        {
            if (logger != null)
            {
                logger.Write(level, 0, GetLogDescription(x));
            }
        }

        protected void LogVerbose(string x)
        {
            Log(TraceEventType.Verbose, x);
        }

        protected void LogError(string x)
        {
            Log(TraceEventType.Error, x);
        }

		#endregion


		/// <summary>
		/// Gestisce l'abilitazione della scrittura da parte della implementazione.
		/// </summary>
		public void Enable()
		{
		}

        /// <summary>
        /// Ritorna l'indirizzo remoto dell'endpoint.
        /// </summary>
        /// <returns>Indirizzo remoto, null se non disponibile.</returns>
        public TCPEndpointAddress GetRemoteAddress()
        {
            // Returns the direct peer's address qualified with the session's remote path, or null
            // if any step is missing or throws.
            TCPEndpointAddress epa = null;

            try
            {
                SmartSession session = GetSession();
                if (session != null)
                {
                    Direct.DirectConnectedEndpoint epd = session.DirectEndPoint;
                    if (epd != null)
                    {
                        epa = epd.GetRemoteAddress();
                        if (epa != null)
                            epa = epa.ToShared(session.RemotePath);
                    }
                }
            }
            catch (Exception ex)
            {
                LogError(string.Format("Exception in GetRemoteAddress: {0}", ex.ToIndentedString()));
            }
            return epa;
        }


        /// <summary>
        /// Invia un comando di controllo
        /// </summary>
        /// <param name="command">Comando da inviare</param>
        public void SendCommand(ControlCommand command)
        {
            try
            {
                SmartSession session = GetSession();
                if (session == null)
                {
                    LogVerbose(string.Format("Session not found in SendCommand (maybe already closed)"));
                    return;
                }

                bool isEstablished = false;

                session.EnterReadLock();
                try
                {
                    // The state is only read under the read lock. The send happens after the lock
                    // is released, so the session may close in between.
                    if (session.State == SmartSessionState.Established)
                        isEstablished = true;
                }
                finally
                {
                    session.ExitReadLock();
                }

                if (isEstablished)
                {
                    var block = SmartProtocolBlock.CreateControlCommand(session.LocalPath, session.RemotePath, command);
                    // Control commands always go out at high priority on the shared direct
                    // endpoint.
                    session.DirectEndPoint.Send(block.MessageType, block.Serialize(), SendPriority.high);
                
                }
                else
                {
                    // Sending on a session that is not Established tears that session down.
                    LogError(string.Format("Session not Established in SendCommand, now closing session: {0}", session.ToString()));
                    try
                    {
                        link.CloseAndRemoveSession(session, true, true, true);
                    }
                    catch (Exception ex)
                    {
                        LogError(string.Format("Exception in SendCommand: {0}", ex.ToIndentedString()));
                    }
                    return;
                }
            }
            catch (Exception ex)
            {
                LogError(string.Format("Exception in SendCommand: {0}", ex.ToIndentedString()));
            }
        }

        /// <summary>
        /// Invia dati
        /// </summary>
        /// <param name="data">Dati da inviare</param>
        /// <returns>ritorna vero se il dato Ã¨ stato accettato, falso se la coda Ã¨ piena.</returns>
        public bool Send(byte[] data)
        {
            return Send(data, SendPriority.normal);
        }

        /// <summary>
        /// Invia dati
        /// </summary>
        /// <param name="data">Dati da inviare</param>
        /// <param name="priority">PrioritÃ  del messaggio</param>
        /// <returns>ritorna vero se il dato Ã¨ stato accettato, falso se la coda Ã¨ piena.</returns>
        public bool Send(byte[] data, SendPriority priority)
        {
            bool res = false;
            try
            {
                SmartSession session = GetSession();
                if (session == null)
                {
                    LogVerbose(string.Format("Session not found in Send (maybe already closed)"));
                    return false;
                }

                bool isEstablished = false;

                session.EnterReadLock();
                try
                {
                    if (session.State == SmartSessionState.Established)
                        isEstablished = true;
                }
                finally
                {
                    session.ExitReadLock();
                }

                if (isEstablished)
                {
                    var block = SmartProtocolBlock.CreateDataBlock(session.LocalPath, session.RemotePath, data);
                    // False means the direct endpoint did not accept the block. An exception also
                    // leaves the result false.
                    res = session.DirectEndPoint.Send(block.MessageType, block.Serialize(), priority);

                }
                else
                {
                    LogError(string.Format("Session not Established in Send, now closing session: {0}", session.ToString()));
                    try
                    {
                        link.CloseAndRemoveSession(session, true, true, true);
                    }
                    catch (Exception ex)
                    {
                        LogError(string.Format("Exception in Send: {0}", ex.ToIndentedString()));
                    }
                    return false;
                }
            }
            catch (Exception ex)
            {
                LogError(string.Format("Exception in Send: {0}", ex.ToIndentedString()));
            }

            return res;
        }

        /// <summary>
        /// Chiude la connessione
        /// </summary>
        public void Close()
        {
            // The session is removed before the dispatcher is unregistered. Clearing link
            // afterwards makes later calls find no session.
            if (link != null)
            {
                // close and remove session
                SmartSession session = GetSession();
                if (session != null)
                {
                    try
                    {
                        link.CloseAndRemoveSession(session, false, false, true);
                    }
                    catch (Exception ex)
                    {
                        LogError(string.Format("Exception in Close: {0}", ex.ToIndentedString()));
                    }
                }
            }

            // can't call link, so remove event dispatchers
            if (disp != null)
            {
                try
                {
                    disp.RemoveDispatcher<BlobClass>(blobDispatcher);
                }
                catch (Exception ex)
                {
                    LogError(string.Format("Exception in Close: {0}", ex.ToIndentedString()));
                }
            }
            // Clearing both references makes a second Close do nothing.
            disp = null;
            link = null;
        }

        #region IControllable

        /// <summary>
        /// Iniziazlizza lo spegnimento dell'endpoint
        /// </summary>
        public void BeginShutdown()
        {
        }

        /// <summary>
        /// Metodo da chiamare per notificare la conclusione delle operazioni di spegnimento.
        /// </summary>
        /// <returns>Vero se lo spegnimento Ã¨ terminato, falso se Ã¨ ancora in corso</returns>
        public bool CompletedShutdown()
        {
            // There is no shutdown work, so every shutdown step reports success at once.
            return true;
        }

        /// <summary>
        /// Metodo da chiamare per concludere il processo di spegnimento ed eseguire attivitÃ  finali.
        /// </summary>
        /// <returns>vero se lo spegnimento Ã¨ andato a buon fine</returns>
        public bool FinishShutdown()
        {
            return true;
        }

        /// <summary>
        /// Forza una operazione di spegnimento.
        /// </summary>
        /// <param name="waitMilliseconds">Tempo massimo di attesa prima di eliminare le risorse</param>
        /// <returns>restituisce vero se lo spegnimento Ã¨ andato a buon fine</returns>
        public bool Shutdown(int waitMilliseconds)
        {
            return true;
        }

		/// <summary>
		/// Passa il comando all'evento del command handling
		/// </summary>
		/// <param name="command">Comando richiesto</param>
		public void HandleControl(ControlCommand command)
		{
            try
            {
                // The handler is copied to a local so a concurrent unsubscribe cannot null it
                // between the check and the call.
                var handler = ControlCommand;
                if (handler != null) handler(this, new ControllableEventArgs<ControlCommand>(this, command));
            }
            catch (Exception ex)
            {
                LogError(string.Format("Exception in HandleControl: {0}", ex.ToIndentedString()));
            }
		}

		#endregion

		#region IConnectedEndpoints

        /// <summary>
        /// Passa alcuni dati all'infrastruttura di dispatching
        /// </summary>
        /// <param name="data">Dati in arrivo</param>
        public void HandleData(byte[] data)
        {
            try
            {
                // The data is posted asynchronously. Post failures are logged and not passed back
                // to the caller.
                blobDispatcher.Post(data);
            }
            catch(Exception ex)
            {
                LogError(string.Format("Exception in HandleData: {0}", ex.ToIndentedString()));
            }
		}

		/// <summary>
		/// Segnala la disconnessione del componente remoto.
		/// </summary>
		public void HandleDisconnected()
		{
			var handler = onDisconnected;
			if (handler != null)
            {
                try
                {
                    handler(this);
                }
                catch (Exception ex)
                {
                    LogError(string.Format("Exception in HandleDisconnected: {0}", ex.ToIndentedString()));
                }
            }
		}

		#endregion

        /// <summary>
        /// Restituisce la sessione cui Ã¨ legato l'endpoint
        /// </summary>
        /// <returns>Ritorna la sessione cui Ã¨ legato l'endpoint.</returns>
        private SmartSession GetSession()
        {
            SmartSession res = null;
            try
            {
                if (link != null)
                {
                    // Sessions are looked up by ID each time, so a session removed elsewhere shows
                    // up here as null.
                    res = link.GetSession(SessionID);
                }
                else
                {
                    LogVerbose(string.Format("Link is null, calling an endpoint already closed"));
                }
            }
            catch (Exception ex)
            {
                LogError(string.Format("Exception in GetSession: {0}", ex.ToIndentedString()));
            }
            return res;
        }

        /// <summary>
        /// Restituisce l'endpoint diretto dell'endpoint smart
        /// </summary>
        /// <returns>Ritorna l'endpoint diretto</returns>
        private IConnectedEndpoint GetDirectConnectEndpoint()
        {
            IConnectedEndpoint res = null;
            try
            {
                SmartSession session = GetSession();
                if (session != null)
                    res = session.DirectEndPoint;
            }
            catch (Exception ex)
            {
                LogError(string.Format("Exception in GetDirectConnectEndpoint: {0}", ex.ToIndentedString()));
            }
            return res;
        }
	}
}
