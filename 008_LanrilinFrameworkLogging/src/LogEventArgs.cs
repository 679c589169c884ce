using System;
using System.Diagnostics;

namespace Lanrilin.Framework.Logging
{
    /// <summary>
    /// Definizioni utilizzate per collegare la classe di logger
    /// ad un componente di gestione della writeline. Ad esempio
    /// un forwarder che operi la scrittura anche su un database
    /// e non solo sul TraceListener generalista del framework.
    /// </summary>
    public class LogEventArgs : EventArgs
    {
        /// <summary>
        /// Recupera o imposta l'identificativo che 
        /// identifica l'applicazione in corso di monitoratura
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Recupera o imposta il momento esatto in cui
        /// il logger è stato eseguito
        /// </summary>
        public DateTime Time { get; set; }

        /// <summary>
        /// Recupera o imposta il nome del metodo in corso di esecuzione
        /// </summary>
        public string Source { get; set; }

        /// <summary>
        /// Recupera o imposta il commento da associare al log
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Recupera o imposta l'effettivo livello sulla base
        /// dell'oggetto System.Diagnostics.TraceEventType che arriva determinato
        /// dalle componenti sovrastanti
        /// </summary>
        public TraceEventType Level { get; set; }
    }
}
