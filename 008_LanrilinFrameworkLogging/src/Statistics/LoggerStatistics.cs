using System;

namespace Lanrilin.Framework.Logging.Statistics
{
    /// <summary>
    /// Classe di servizio aggiungente aggregazioni
    /// </summary>
    public class LoggerStatistics
    {
        /// <summary>
        /// Recupera il numero di log effettuati
        /// </summary>
        public long TotalLogs { get; internal set; }

        /// <summary>
        /// Recupera il numero di log fatal effettuati
        /// </summary>
        public long TotalFatals { get; internal set; }

        /// <summary>
        /// Recupera il numero di log error effettuati
        /// </summary>
        public long TotalErrors { get; internal set; }

        /// <summary>
        /// Recupera il numero di log warning effettuati
        /// </summary>
        public long TotalWarnings { get; internal set; }

        /// <summary>
        /// Recupera il numero di log information effettuati
        /// </summary>
        public long TotalInformation { get; internal set; }

        /// <summary>
        /// Elenco dei log entry desiderati
        /// </summary>
        public LogEntry[] LogEntries { get; internal set; }

        /// <summary>
        /// level is tested bit by bit. Critical=1, Error=2, Warning=4 and Information=8 each raise
        /// their own counter.
        /// </summary>
        internal void HandleWrite(System.Diagnostics.TraceEventType level, string message)
        {
            // Counters and LogEntries are updated under one lock, so concurrent writes cannot
            // interleave the array growth and shifting.
            lock (this)
            {
                // Tre azioni che per quantità di codice posso mettere tutte insieme
                TotalLogs += 1;

                // Se fatal
                if ((level & System.Diagnostics.TraceEventType.Critical) != 0) TotalFatals += 1;
                // Se error
                if ((level & System.Diagnostics.TraceEventType.Error) != 0) TotalErrors += 1;
                // Se warning
                if ((level & System.Diagnostics.TraceEventType.Warning) != 0) TotalWarnings += 1;
                // Se information
                if ((level & System.Diagnostics.TraceEventType.Information) != 0) TotalInformation += 1;

                // Se può rientrare nel gruppo logEntries fatal, error, warning
                if (((int)level & (1 + 2 + 4)) > 0)
                {
                    // The mask 1+2+4 selects Critical, Error and Warning. Up to 10 of them are
                    // kept, newest at index 0.
                    int MAX_ELEM = 10;

                    // Ottiene allocazione fisica
                    int allocated = LogEntries.Length;

                    // Se può allocare aggiuntivo
                    if (allocated < MAX_ELEM)
                    {
                        // While there are fewer than 10 entries, the array grows by one and the
                        // old entries move up one slot; for example, 3 entries become a 4-slot
                        // array with index 0 free. Once full, Array.Copy shifts within the same
                        // array and drops the entry at index 9. Array.Copy handles the overlap
                        // correctly.
                        LogEntry[] swap = new LogEntry[allocated + 1];

                        // Se ci sono oggetti fisicamente allocati, li copia e relativa memoria li rimuove
                        if (allocated > 0)
                            Array.Copy(this.LogEntries, 0, swap, 1, allocated);

                        // Effettiva sostituzione
                        this.LogEntries = swap;
                    }
                    else
                        Array.Copy(this.LogEntries, 0, this.LogEntries, 1, allocated - 1);

                    // Se il livello è fatal
                    string sLevel;
                    // When several bits are set, fatal wins over error, and error over warning.
                    if (((int)level & 1) > 0)
                        sLevel = "fatal";
                    else if (((int)level & 2) > 0)
                        sLevel = "error";
                    else
                        sLevel = "warning";

                    // Aggiunta
                    LogEntries[0] =
                        new LogEntry()
                        {
                            level = sLevel,
                            logMessage = message,
                            logTime = DateTime.Now
                        };
                }
            }
        }

        public LoggerStatistics()
        {
            // Starts empty rather than null, so reading LogEntries.Length on the first write is
            // valid.
            this.LogEntries = new LogEntry[0];
        }

        /// <summary>
        /// Log entry recuperato
        /// </summary>
        public class LogEntry
        {
            /// <summary>
            /// Tempo di logging
            /// </summary>
            public DateTime logTime { get; set; }

            /// <summary>
            /// Livello di log entry
            /// </summary>
            public string level { get; set; }

            /// <summary>
            /// Messaggio di log
            /// </summary>
            public string logMessage { get; set; }
        }
    }
}
