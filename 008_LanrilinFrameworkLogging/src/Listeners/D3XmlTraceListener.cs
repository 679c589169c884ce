using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Net;
using Lanrilin.Framework.Configuration;

namespace Lanrilin.Framework.Logging.Listeners
{
    /// <summary>
    /// Estensione del listener standard di .NET:
    /// XmlWriterTraceListener. Implementa:
    /// a) la rimozione automatica dei vecchi file di logger
    /// b) il rollover automatico del file di logger in base ad una dimensione
    /// </summary>
    public class D3XmlTraceListener : XmlWriterTraceListener
    {
        /// <summary>
        /// Configuration keys are read through GenericConfiguration.Get, with the string after each
        /// key used as the fallback. The "filespath" value is the folder that holds the .svclog
        /// files.
        /// </summary>
        internal const string CONFIGURATION_PATH = "init/filespath";
        internal const string CONFIGURATION_PATH_DEFAULT = ".\\trace\\";

        /// <summary>
        /// Retention is in minutes, as compared in RemoveOldLoggerFiles. The default of -1, or any
        /// value &lt;= 0, turns cleanup off.
        /// </summary>
        internal const string CONFIGURATION_RETENTION = "init/retention";
        internal const string CONFIGURATION_RETENTION_DEFAULT = "-1";

        /// <summary>
        /// Parsed with bool.Parse, so the value must be "true" or "false" (in any case). Anything
        /// else throws on the first rollover.
        /// </summary>
        internal const string CONFIGURATION_REMOVE = "init/remove";
        internal const string CONFIGURATION_REMOVE_DEFAULT = "true";

        /// <summary>
        /// Rollover size is in megabytes. The default 50 gives 50 * 1024 * 1024 = 52,428,800 bytes.
        /// </summary>
        internal const string CONFIGURATION_CHANGESIZE = "init/changesize";
        internal const string CONFIGURATION_CHANGESIZE_DEFAULT = "50";

        private GenericConfiguration _config = null;

        /// <summary>
        /// Restituisce un codice che rappresenta la codifica 
        /// nel nome del file di log del server e dell'applicazione che lo produce
        /// assieme al momento in cui il listener viene creato
        /// </summary>
        /// <returns>la stringa da usare in CheckPath</returns>
        private static string UniqueApplicationId()
        {
            // The file name is built from the host, the start time, the module name without its
            // last four characters, and the process id. For example "srv01", 2024-03-05 14:30:00,
            // "App.exe" and pid 1234 give "srv01_20240305T143000_App_1234". Because the time is
            // only to the second, a rollover within the same second reuses the same name.
            return Dns.GetHostName()
                    + "_" + DateTime.Now.ToString("yyyyMMddTHHmmss")
                    + "_" + Process.GetCurrentProcess().MainModule.ModuleName.Substring(0, Process.GetCurrentProcess().MainModule.ModuleName.Length - 4)
                    + "_" + Process.GetCurrentProcess().Id.ToString();
        }

        /// <summary>
        /// Costruttore principale. Utilizza come base la configurazione raw di 
        /// http://www.codeproject.com/KB/trace/XmlTraceListener.aspx
        /// </summary>
        /// <param name="config"></param>
        public D3XmlTraceListener(GenericConfiguration config)
            : base(CheckPath(config.Get(CONFIGURATION_PATH, CONFIGURATION_PATH_DEFAULT).Value.EndsWith("\\") ? config.Get(CONFIGURATION_PATH, CONFIGURATION_PATH_DEFAULT).Value : config.Get(CONFIGURATION_PATH, CONFIGURATION_PATH_DEFAULT).Value + "\\",
                                   (config.Get(CONFIGURATION_PATH, CONFIGURATION_PATH_DEFAULT).Value.EndsWith("//") ? config.Get(CONFIGURATION_PATH, CONFIGURATION_PATH_DEFAULT).Value : config.Get(CONFIGURATION_PATH, CONFIGURATION_PATH_DEFAULT).Value + "\\") + 
                                   UniqueApplicationId()+ ".svclog")
                )
        {
            // This must be set before RemoveOldLoggerFiles runs, because that method reads its
            // settings from _config. The folder already exists at this point, since CheckPath ran
            // while the base constructor's argument was being evaluated.
            _config = config;
            RemoveOldLoggerFiles();
        }

        /// <summary>
        /// This returns the file name unchanged. It exists only to create the folder as a side
        /// effect before the base constructor opens the file.
        /// </summary>
        private static string CheckPath(string path, string filename)
        {
            // Andiamo a controllare la struttura delle cartelle per il nuovo nome
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            return filename;
        }

        /// <summary>
        /// Costruttore dovuto alla necessità della classe base di avere un costruttore di quel tipo
        /// </summary>
        /// <param name="file">il nome del folder del file sul quale scrivere</param>
        public D3XmlTraceListener(string file)
            : base(file)
        {
            // With a null configuration, ChangeLoggerFiles returns at once, so this listener never
            // rolls over and never removes old files.
            _config = null;
        }

        /// <summary>
        /// Scansiona la cartella dei .svclog e se indicate quelli vecchi per elimarli
        /// </summary>
        private void RemoveOldLoggerFiles()
        {
            // Se il numero di minuti è <= a 0, ci possiamo fermare
            if (long.Parse(_config.Get(CONFIGURATION_RETENTION, CONFIGURATION_RETENTION_DEFAULT).Value) <= 0) return;

            // Se il processo di eliminazione deve fallire, non dobbiamo influenzare il chiamante
            try
            {
                // The time is taken once, so every file is aged against the same instant.
                DateTime now = DateTime.Now;
                // Any exception here, such as a missing folder or an invalid path, is swallowed by
                // the outer catch, so a failed cleanup never stops the listener from being built.
                foreach (string file in Directory.GetFiles(_config.Get(CONFIGURATION_PATH, CONFIGURATION_PATH_DEFAULT).Value, "*.svclog"))
                {
                    // Each file has its own try block, so a file that is locked or already gone
                    // does not stop the others from being checked.
                    try
                    {
                        // Age is measured from the creation time. With a retention of 1440, a file
                        // created 24 hours or more ago is deleted.
                        if (now.Subtract(File.GetCreationTime(file)).TotalMinutes >=
                            long.Parse(_config.Get(CONFIGURATION_RETENTION, CONFIGURATION_RETENTION_DEFAULT).Value))
                            File.Delete(file);
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Modifica i file di logger quando viene utilizzato in modalità non in the fly
        /// </summary>
        private void ChangeLoggerFiles()
        {
            // Only listeners built from a configuration roll over.
            if (_config == null) return;

            // These casts rely on the base listener having opened a StreamWriter over a
            // FileStream, which the file-name constructor does.
            StreamWriter streamWriter = (StreamWriter)Writer;
            FileStream stream = (FileStream)streamWriter.BaseStream;

            // Se il file ha raggiunto la dimensione specificata, ne creiamo uno nuovo
            if (stream.Length < long.Parse(_config.Get(CONFIGURATION_CHANGESIZE, CONFIGURATION_CHANGESIZE_DEFAULT).Value) * 1024 * 1024) return;

            // Andiamo a tagliare il file, quindi elaboriamo la sua chiusura
            // in un task indipendente
            Task.Factory.StartNew(() =>
                {
                    // The local streamWriter still refers to the old writer. Writer is replaced
                    // below without waiting, so the trace call does not block on closing or
                    // cleanup.
                    streamWriter.Close();

                    // Se il config prevede la cancellazione dei vecchi log
                    if (bool.Parse(_config.Get(CONFIGURATION_REMOVE, CONFIGURATION_REMOVE_DEFAULT).Value))
                        RemoveOldLoggerFiles();
                },
                TaskCreationOptions.LongRunning);

            // Nome file
            string newFile = (_config.Get(CONFIGURATION_PATH, CONFIGURATION_PATH_DEFAULT).Value.EndsWith("//") ? _config.Get(CONFIGURATION_PATH, CONFIGURATION_PATH_DEFAULT).Value : _config.Get(CONFIGURATION_PATH, CONFIGURATION_PATH_DEFAULT).Value + "\\") + UniqueApplicationId() + ".svclog";

            // E creiamo un nuovo oggetto per la scrittura
            Writer = new StreamWriter(new FileStream(newFile, FileMode.Create));
        }

        /// <summary>
        /// Nella versione originale in .NET il file di log veniva tagliato solo durante il processo.
        /// Se il processo non moriva, pur se il file superava la dimensione specificata, questo
        /// non veniva rollarizzato. Decidiamo per il rollover in modalità in the fly, contrariamente
        /// a quello che accadeva con TraceMate: scrittura sequenziale del log (rapidità di tempo) e
        /// lettura in arrivo di nuovi log durante il processo
        /// </summary>
        /// <param name="eventCache"></param>
        /// <param name="source"></param>
        /// <param name="eventType"></param>
        /// <param name="id"></param>
        /// <param name="data"></param>
        public override void TraceData(TraceEventCache eventCache, string source, TraceEventType eventType, int id, object data)
        {
            // Rollover
            ChangeLoggerFiles();

            // E continuiamo normalmente
            base.TraceData(eventCache, source, eventType, id, data);
        }

        /// <summary>
        /// Analogo a quello sulla signature precedente
        /// </summary>
        /// <param name="eventCache"></param>
        /// <param name="source"></param>
        /// <param name="eventType"></param>
        /// <param name="id"></param>
        /// <param name="data"></param>
        public override void TraceData(TraceEventCache eventCache, string source, TraceEventType eventType, int id, params object[] data)
        {
            // Rollover
            ChangeLoggerFiles();

            // E continuiamo normalmente
            base.TraceData(eventCache, source, eventType, id, data);
        }

        /// <summary>
        /// Analogo a quello sulla signature di 5 elementi precedente, con un metodo differente
        /// </summary>
        /// <param name="eventCache"></param>
        /// <param name="source"></param>
        /// <param name="eventType"></param>
        /// <param name="id"></param>
        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id)
        {
            // Rollover
            ChangeLoggerFiles();

            // E continuiamo normalmente
            base.TraceEvent(eventCache, source, eventType, id);
        }

        /// <summary>
        /// Analogo a quello sulla signature di 5 elementi precedente
        /// </summary>
        /// <param name="eventCache"></param>
        /// <param name="source"></param>
        /// <param name="eventType"></param>
        /// <param name="id"></param>
        /// <param name="message"></param>
        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string message)
        {
            // Rollover
            ChangeLoggerFiles();

            // E continuiamo normalmente
            base.TraceEvent(eventCache, source, eventType, id, message);
        }

        /// <summary>
        /// Analogo a quello sulla signature di 5 elementi precedente
        /// </summary>
        /// <param name="eventCache"></param>
        /// <param name="source"></param>
        /// <param name="eventType"></param>
        /// <param name="id"></param>
        /// <param name="format"></param>
        /// <param name="args"></param>
        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string format, params object[] args)
        {
            // Rollover
            ChangeLoggerFiles();

            // E continuiamo normalmente
            base.TraceEvent(eventCache, source, eventType, id, format, args);
        }
    }
}
