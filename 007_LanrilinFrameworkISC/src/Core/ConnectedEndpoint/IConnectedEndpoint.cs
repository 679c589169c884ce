using Lanrilin.Framework.ISC.Messaging.Control;
using System;

namespace Lanrilin.Framework.ISC.Core.ConnectedEndpoint
{
    /// <summary>
    /// The answer to a pending connect request. Defer leaves the request open until
    /// FinishPendingConnection is called.
    /// </summary>
    public enum ConnectPendingAction
    { 
        Defer,
        Accept,
        Deny
    }

    /// <summary>
    /// onDisconnected fires only when the connection is lost through an error, never after
    /// Shutdown. onRead receives the incoming bytes.
    /// </summary>
    public interface IConnectedEndpoint : IControllable, IDisposable
    {
        bool Send(byte[] data);
        bool Send(byte[] data, SendPriority priority);
        void Close();

        #region Structure inizialization
        /*
         *  onDisconnected: evento generato quando la connessione è stata chiusa per errore.
         *                  non viene invocato nel caso venga richiamato Shutdown.
         * 
         *  onRead:         evento generato quando dall'endpoint si ricevono informazioni
         * 
         * */
        #endregion Structure inizialization

        Action<IConnectedEndpoint> onDisconnected { get; set; }
        Action<IConnectedEndpoint, byte[]> onRead { get; set; }

        event EventHandler<MessageReceivedEventArgs> MessageReceived;

        
        int WriteQueueLength { get; }
        long WriteQueueSize { get; }

        long BytesSent { get; }
        long BytesReceived { get; }

        bool Connected { get; }


        /// <summary>
        /// No data is received until Enable is called.
        /// </summary>
        void Enable(); // Inizia a ricevere dati

        /// <summary>
        /// The two-step shutdown is BeginShutdown, then polling CompletedShutdown, then
        /// FinishShutdown. FinishShutdown returns false if BeginShutdown was never called.
        /// </summary>
        void BeginShutdown();

        /// <summary>
        /// Controllo stato shutdown
        /// </summary>
        /// <returns>Se l'operazione e' completa</returns>
        bool CompletedShutdown();

        /// <summary>
        /// Termina l'endpoint, è necessario aver chiamato BeginShutdown
        /// </summary>
        /// <returns>false se non è stato "chiamato" BeginShutdown</returns>
        bool FinishShutdown();

        /// <summary>
        /// Inizia e termina il processo di chiusura dell'endpoint
        /// </summary>
        /// <param name="waitMilliseconds">Attesa in milisecondi</param>
        /// <returns>True se l'operazione e avvenuta con successo</returns>
        bool Shutdown(Int32 waitMilliseconds);

        TCPEndpointAddress GetRemoteAddress();
    }
}
