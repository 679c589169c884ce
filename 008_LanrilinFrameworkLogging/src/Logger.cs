/*
 * Routes application log writes through System.Diagnostics trace sources that all share one set of
 * listeners built from configuration. Create must run before Get: it stores the configuration,
 * reads the per-source and per-listener levels, builds the listeners and the Windows event log
 * writer, and starts a background worker that flushes every cached logger at a fixed interval. Get
 * hands out one cached Logger per name and object hash, and Write sends each entry to the event
 * log, the trace source, the ErrorLogging event and the statistics under a lock on the logger
 * cache. Controller changes levels at run time, and ReleaseAll clears the cache, stops the worker
 * and disposes the listeners.
 */
using System;
using System.Text;
using System.Diagnostics;
using System.Net;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Linq;
using Lanrilin.Framework.Configuration;
using Lanrilin.Framework.Logging.Listeners;
using Lanrilin.Framework.Logging.Statistics;

namespace Lanrilin.Framework.Logging
{
    /// <summary>
    /// Instances come only from Get; the constructor is private and throws unless a configuration
    /// has been stored by Create or SetConfiguration.
    /// </summary>
    public class Logger
    {
        /// <summary>
        /// Cache of live loggers keyed by UniqueId, also used as the lock object for writes,
        /// creation, level changes and flushing.
        /// </summary>
        private static Dictionary<string, Logger> _loggers = new Dictionary<string, Logger>();
        /// <summary>
        /// Single background flusher shared by every logger; its Status also tells Write whether
        /// logging has been shut down.
        /// </summary>
        private static LoggerWorker _worker = new LoggerWorker();
        /// <summary>
        /// Listeners keyed by their configured name; every Logger's TraceSource gets these same
        /// instances, so a filter change here affects all loggers at once.
        /// </summary>
        internal static Dictionary<string, TraceListener> Listeners = new Dictionary<string, TraceListener>();

        #region Configuration Nodes
        internal const string CONFIGURATION_INSTANCENAME = "logging/instanceName";
        internal const string CONFIGURATION_FLUSH = "logging/flush";
        /// <summary>
        /// Flush interval in milliseconds, passed straight to the worker's wait between flushes.
        /// </summary>
        internal const string CONFIGURATION_FLUSH_DEFAULT = "3000";
        internal const string CONFIGURATION_PUBLISH = "logging/publish";
        internal const string CONFIGURATION_PUBLISH_DEFAULT = "false";
        internal const string CONFIGURATION_LISTENERS = "logging/listeners";
        internal const string CONFIGURATION_SOURCES = "logging/sources";
        internal const string CONFIGURATION_LEVEL = "logging/level";
        internal const string CONFIGURATION_LEVEL_DEFAULT = "All";
        #endregion

        /// <summary>
        /// Source-name prefixes mapped to levels; a new logger takes the level of a matching prefix
        /// before the configured default.
        /// </summary>
        private static Dictionary<string, SourceLevels> _sourceLevels;
        /// <summary>
        /// Levels read from each configured listener, consulted only while Create builds the
        /// listener filters.
        /// </summary>
        private static Dictionary<string, SourceLevels> _listenerLevels;
        private static EventLog _eventLogger;

        private static GenericConfiguration _config;
        /// <summary>
        /// Cache key of this instance, kept so Release can remove exactly this entry.
        /// </summary>
        private string _uniqueId;
        private TraceSource _tracer;
        private static Lanrilin.Framework.Logging.Statistics.LoggerStatistics _statistics;
        private static string _instanceName;
        private string _name;
        /// <summary>
        /// Either null or "[hash] ", prepended to every format so entries from loggers bound to
        /// different objects can be told apart.
        /// </summary>
        private string _objectId;

        /// <summary>
        /// Singleton Statistics' Logger
        /// </summary>
        public static Lanrilin.Framework.Logging.Statistics.LoggerStatistics Statistics
        {
            get { return _statistics; }
            private set { _statistics = value; }
        }

        public static string InstanceName
        {
            get { return _instanceName; }
            private set { _instanceName = value; }
        }

        public string Name
        {
            get { return _name; }
            private set { _name = value; }
        }

        public string ObjectId
        {
            get { return _objectId; }
            private set { _objectId = value; }
        }

        public static event EventHandler<LogEventArgs> ErrorLogging;

        private void OnLogging(TraceEventType level, DateTime time, string source, string description, params object[] args)
        {
            // TraceEventType values grow as severity falls (Critical 1, Error 2, Warning 4), so
            // only Critical and Error reach ErrorLogging subscribers.
            if (level > TraceEventType.Error)
                return;
            // The description is formatted here with the same args, so a format that fails throws
            // into Write's catch and the event is not raised.
            if (ErrorLogging != null)
                ErrorLogging(this, new LogEventArgs { Id = "Logger", Level = level, Time = time, Source = source, Description = string.Format(description, args) });
        }

        [DebuggerStepThrough]
        private Logger(string name, string uniqueId, object obj)
        {
            // Guards against use before Create or after ReleaseAll, which sets the configuration
            // back to null.
            if (_config == null)
                throw new LoggerException("Invalid attempt to instantiate a Logger on {0}. Have you correctly initialized it?", name);
            this.Name = name;
            _uniqueId = uniqueId;
            if (obj != null)
                this.ObjectId = string.Format("[{0}] ", obj.GetHashCode());
            _tracer = new TraceSource(name);
            // Drops whatever listeners the TraceSource started with, so output goes only to the
            // shared listeners from configuration.
            _tracer.Listeners.Clear();
            foreach (TraceListener l in Listeners.Values)
                _tracer.Listeners.Add(l);
            // Takes the first source entry whose key is a prefix of the logger name, so a source
            // "Shop" also sets the level for "Shop.Orders"; if several prefixes match, dictionary
            // order decides.
            var source = _sourceLevels.FirstOrDefault(l => name.StartsWith(l.Key));
            // No matching prefix leaves the default KeyValuePair, whose null Key selects the
            // configured default level; Enum.Parse throws on a level name it does not know.
            _tracer.Switch.Level = source.Key == null ?
                (SourceLevels)Enum.Parse(typeof(SourceLevels), _config.Get(CONFIGURATION_LEVEL, CONFIGURATION_LEVEL_DEFAULT).Value) :
                source.Value;
        }

        /// <summary>
        /// The type's full name with generic arguments written out, e.g. "Ns.Box<System.Int32>", used
        /// as a default name by the loggers' users.
        /// </summary>
        public static string GetTypeFullname(Type type)
        {
            // Non-generic types return their full name, falling back to the short name when
            // FullName is null, as for generic parameters.
            if (!type.IsGenericType)
                return type.FullName ?? type.Name;
            var name = type.GetGenericTypeDefinition().FullName;
            // Recurses into each type argument, so Dictionary<string, List<int>> gives
            // "System.Collections.Generic.Dictionary<System.String,System.Collections.Generic.List<System.Int32>>".
            return name.Substring(0, name.IndexOf('`')) + "<" + string.Join(",", type.GetGenericArguments().Select(GetTypeFullname)) + ">";
        }

        private static string UniqueId(string name, object obj)
        {
            // A null object yields "name_", so every Get(name) without an object shares one
            // instance; an object whose hash is 42 gives "name_42".
            return string.Format("{0}_{1}", name, obj == null ? "" : obj.GetHashCode().ToString());
        }

        private static Tuple<EventLogEntryType, SourceLevels> TraceToEventLogEventType(TraceEventType level)
        {
            // Maps a trace severity to the event log entry type and to the lowest SourceLevels
            // value that must admit it; Verbose and every other value fall to Information.
            switch (level)
            {
                case TraceEventType.Critical:
                case TraceEventType.Error: return new Tuple<EventLogEntryType, SourceLevels>(EventLogEntryType.Error, SourceLevels.Error);
                case TraceEventType.Warning: return new Tuple<EventLogEntryType, SourceLevels>(EventLogEntryType.Warning, SourceLevels.Warning);
                default: return new Tuple<EventLogEntryType, SourceLevels>(EventLogEntryType.Information, SourceLevels.Information);
            }
        }

        /// <summary>
        /// Flips the call-stack output option on every shared listener, so the change is seen by
        /// all loggers until it is reverted.
        /// </summary>
        private static void EnableCallStack(bool enable)
        {
            foreach (var l in Listeners.Values)
            {
                if (enable)
                    l.TraceOutputOptions |= TraceOptions.Callstack;
                else
                    l.TraceOutputOptions &= ~TraceOptions.Callstack;
            }
        }

        [DebuggerStepThrough]
        private void WriteToEventLog(Tuple<EventLogEntryType, SourceLevels> level, string format, object[] args)
        {
            // Nothing is written when Create has not yet built the event log writer.
            if (_eventLogger == null)
                return;
            var builder = new StringBuilder();
            builder.AppendFormat(format, args);
            // Warnings and errors carry the current stack trace under the message; informational
            // entries stay short.
            if (level.Item1 != EventLogEntryType.Information)
            {
                builder.AppendLine();
                builder.AppendLine(Environment.StackTrace);
            }
            try
            {
                // SourceLevels values are cumulative (Error 3, Warning 7, Information 15, All -1
                // as a signed value, the highest unsigned). So "<=" unsigned means the switch
                // admits this severity.
                if ((uint)level.Item2 <= (uint)_tracer.Switch.Level)
                    _eventLogger.WriteEntry(builder.Length > 10000 ?
                        builder.Remove(9997, builder.Length - 9997 - 1).Append("...").ToString() :
                        builder.ToString(),
                        level.Item1);
            }
            catch { }
        }

        public void Dump(string message, byte[] bytes)
        {
            // Writes two uppercase hex digits per byte at Debug level, so { 0x0A, 0xFF } becomes
            // "0AFF".
            var builder = new StringBuilder(bytes.Length);
            for (int i = 0; i < bytes.Length; i++)
                builder.Append(bytes[i].ToString("X2"));
            WriteDebug(message + "Memory Hexadecimal Dump:\r\n{0}", builder.ToString());
        }

        public void Write(TraceEventType level, int id, string format, params object[] args)
        {
            // No listeners and a Stopped worker means ReleaseAll has run, so writes are dropped;
            // before the first Create the status is None and writes go on.
            if (Listeners.Count == 0 && _worker.Status == LoggerWorker.WorkerStatus.Stopped)
                return;
            // Verbose entries never reach the event log; the severity threshold is checked again
            // inside WriteToEventLog against this logger's switch.
            if (level <= TraceEventType.Information)
                WriteToEventLog(TraceToEventLogEventType(level), format, args);
            // Holding the cache lock keeps the call-stack option on the shared listeners from
            // leaking into another thread's entries, and keeps writes from overlapping the
            // worker's flush.
            lock (_loggers)
            {
                // Critical and Error entries get a call stack; it is switched off again right
                // after the trace call.
                if (level < TraceEventType.Warning)
                    EnableCallStack(true);
                try
                {
                    // TraceEvent and OnLogging both receive an empty array instead of null.
                    if (args == null)
                        args = new object[0];
                    // The object prefix goes into the format itself, ahead of the format
                    // placeholders.
                    string message = this.ObjectId == null ? format : this.ObjectId + format;
                    this._tracer.TraceEvent(level, id, message, args);
                    OnLogging(level, DateTime.Now, this.Name, message, args);
                }
                catch { }
                if (level < TraceEventType.Warning)
                    EnableCallStack(false);
                // Statistics see the formatted message without the object prefix; this call sits
                // outside the try, so its exceptions reach the caller.
                Statistics.HandleWrite(level, string.Format(format, args));
            }
        }

        /// <summary>
        /// Log a Fatal Error
        /// </summary>
        /// <param name="format">Format String</param>
        /// <param name="args">Format args</param>
        public void WriteFatal(string format, params object[] args)
        {
            Write(TraceEventType.Critical, 0, format, args);
        }

        /// <summary>
        /// Log an Error
        /// </summary>
        /// <param name="format">Format String</param>
        /// <param name="args">Format args</param>
        public void WriteError(string format, params object[] args)
        {
            Write(TraceEventType.Error, 0, format, args);
        }

        /// <summary>
        /// Log a Warning
        /// </summary>
        /// <param name="format">Format String</param>
        /// <param name="args">Format args</param>
        public void WriteWarning(string format, params object[] args)
        {
            Write(TraceEventType.Warning, 0, format, args);
        }

        /// <summary>
        /// Log an Info
        /// </summary>
        /// <param name="format">Format String</param>
        /// <param name="args">Format args</param>
        public void WriteInfo(string format, params object[] args)
        {
            Write(TraceEventType.Information, 0, format, args);
        }

        /// <summary>
        /// Log a Debug
        /// </summary>
        /// <param name="format">Format String</param>
        /// <param name="args">Format args</param>
        public void WriteDebug(string format, params object[] args)
        {
            Write(TraceEventType.Verbose, 0, format, args);
        }

        /// <summary>
        /// Creates Loggers and binds their Listeners to those specified in configuration
        /// </summary>
        /// <param name="applicationConfiguration">Specifies application's configurations node</param>
        public static void Create(GenericConfiguration applicationConfiguration)
        {
            lock (_loggers)
            {
                // Create may run only once until ReleaseAll clears the cache; a second call while
                // loggers exist throws.
                if (_loggers.Count > 0)
                    throw new LoggerException("Logger has already been created");
                // A configuration already stored by SetConfiguration wins over the argument; with
                // neither, an empty configuration is used and every lookup falls back to its
                // default.
                if (_config == null)
                {
                    if (applicationConfiguration != null)
                    {
                        _config = applicationConfiguration;
                    }
                    else
                    {
                        _config = new GenericConfiguration();
                    }
                }
                // The default instance name joins host name, main module name and process id, e.g.
                // "host1_app.exe_4120".
                InstanceName = _config.Get(CONFIGURATION_INSTANCENAME, Dns.GetHostName() + "_" + Process.GetCurrentProcess().MainModule.ModuleName + "_" + Process.GetCurrentProcess().Id.ToString()).Value;

                var listenerLevels = new Dictionary<string, SourceLevels>();
                // A listener entry without a configuration/level node gets "All"; duplicate
                // listener names throw from Dictionary.Add.
                foreach (GenericConfiguration l in _config.GetList("logging/listeners/listener"))
                    listenerLevels.Add(l.Get("name").Value, (SourceLevels)Enum.Parse(typeof(SourceLevels), l.Get("configuration/level", CONFIGURATION_LEVEL_DEFAULT).Value));
                _listenerLevels = listenerLevels == null ? new Dictionary<string, SourceLevels>() : listenerLevels;

                var sourceLevels = new Dictionary<string, SourceLevels>();
                // Source entries read their level from a plain "level" node, unlike listener
                // entries.
                foreach (GenericConfiguration l in _config.GetList("logging/sources/source"))
                    sourceLevels.Add(l.Get("name").Value, (SourceLevels)Enum.Parse(typeof(SourceLevels), l.Get("level", CONFIGURATION_LEVEL_DEFAULT).Value));
                _sourceLevels = sourceLevels == null ? new Dictionary<string, SourceLevels>() : sourceLevels;

                // Event log writer for the local machine's Application log; it is created here, so
                // WriteToEventLog does nothing until Create runs.
                _eventLogger = new EventLog("Application", Dns.GetHostName(), "Lanrilin.Framework Events");
                foreach (GenericConfiguration conf in _config.GetList("logging/listeners/listener"))
                {
                    // Two names select built-in listeners; any other name is loaded from the
                    // entry's assembly and classname nodes.
                    if (conf.Get("name").Value == "D3XmlTraceListener")
                    {
                        D3XmlTraceListener d3xmlListener = new D3XmlTraceListener(conf.Get("configuration"));
                        d3xmlListener.Name = conf.Get("name").Value;
                        d3xmlListener.Filter = new ChangeableLevelFilter(_listenerLevels.ContainsKey(d3xmlListener.Name) ? _listenerLevels[d3xmlListener.Name] : (SourceLevels)Enum.Parse(typeof(SourceLevels), _config.Get(CONFIGURATION_LEVEL, CONFIGURATION_LEVEL_DEFAULT).Value));
                        d3xmlListener.TraceOutputOptions = TraceOptions.LogicalOperationStack | TraceOptions.DateTime | TraceOptions.ProcessId | TraceOptions.ThreadId;
                        Listeners.Add(d3xmlListener.Name, d3xmlListener);
                    }
                    else if (conf.Get("name").Value == "ConsoleTraceListener")
                    {
                        ConsoleTraceListener consoleTraceListener = new ConsoleTraceListener();
                        consoleTraceListener.Name = "ConsoleTraceListener";
                        consoleTraceListener.TraceOutputOptions = TraceOptions.LogicalOperationStack | TraceOptions.DateTime;
                        consoleTraceListener.Filter = new ChangeableLevelFilter(_listenerLevels.ContainsKey(consoleTraceListener.Name) ? _listenerLevels[consoleTraceListener.Name] : SourceLevels.Information);
                        Listeners.Add(consoleTraceListener.Name, consoleTraceListener);
                    }
                    else
                    {
                        // The plugin type must have a public constructor taking the configuration
                        // node, since CreateInstance passes it as the only argument.
                        TraceListener pluginListener = LoadPlugin(conf.Get("assembly").Value, conf.Get("classname").Value, conf.Get("configuration"));
                        pluginListener.Name = conf.Get("name").Value;
                        pluginListener.Filter = new ChangeableLevelFilter(_listenerLevels[pluginListener.Name]);
                        Listeners.Add(pluginListener.Name, pluginListener);
                    }
                }
                // int.Parse throws on a flush value that is not an integer, after listeners have
                // already been registered.
                _worker.Interval = int.Parse(_config.Get(CONFIGURATION_FLUSH, CONFIGURATION_FLUSH_DEFAULT).Value);
                _worker.Start("LoggerWorker");
                
                // With no configured listeners, both built-in listeners are added with default
                // settings so that entries still have somewhere to go.
                if (Listeners.Count == 0)
                {
                    //default trace listener
                    D3XmlTraceListener d3xmlListener = new D3XmlTraceListener(new GenericConfiguration());
                    d3xmlListener.Name = "D3XmlTraceListener";
                    d3xmlListener.Filter = new ChangeableLevelFilter(_listenerLevels.ContainsKey("D3XmlTraceListener") ? _listenerLevels[d3xmlListener.Name] : (SourceLevels)Enum.Parse(typeof(SourceLevels), _config.Get(CONFIGURATION_LEVEL, CONFIGURATION_LEVEL_DEFAULT).Value));
                    d3xmlListener.TraceOutputOptions = TraceOptions.LogicalOperationStack | TraceOptions.DateTime | TraceOptions.ProcessId | TraceOptions.ThreadId;
                    Listeners.Add(d3xmlListener.Name, d3xmlListener);

                    ConsoleTraceListener consoleTraceListener = new ConsoleTraceListener();
                    consoleTraceListener.Name = "ConsoleTraceListener";
                    consoleTraceListener.TraceOutputOptions = TraceOptions.LogicalOperationStack | TraceOptions.DateTime;
                    consoleTraceListener.Filter = new ChangeableLevelFilter(_listenerLevels.ContainsKey(consoleTraceListener.Name) ? _listenerLevels[consoleTraceListener.Name] : SourceLevels.Information);
                    Listeners.Add(consoleTraceListener.Name, consoleTraceListener);
                }
            }
        }

        private static TraceListener LoadPlugin(string assembly, string type, GenericConfiguration config)
        {
            if (assembly != "." || assembly != "")
            {
                Assembly a = null;
                a = Assembly.LoadFrom(assembly);
                return (TraceListener)a.CreateInstance(type, false, BindingFlags.CreateInstance, null, new object[] { config }, null, null);
            }
            return null;
        }

        /// <summary>
        /// Sets the configuration of a Application. Can be called only when all loggers are disposed.
        /// </summary>
        /// <param name="configuration">Application's configuration node</param>
        public static void SetConfiguration(GenericConfiguration configuration)
        {
            // Refused only while the worker runs, i.e. between Create and ReleaseAll; before the
            // first Create or after ReleaseAll the stored configuration is replaced.
            if (_worker.Status == LoggerWorker.WorkerStatus.Started)
                throw new LoggerException("Configuration may be set only when no loggers have been created. Now are active {0} loggers", _loggers.Count.ToString());
            _config = configuration;
        }

        public static Logger Get(string name)
        {
            return Get(name, null);
        }

        public static Logger Get(string name, object obj)
        {
            // The key combines name and object hash, so two objects with equal hashes share a
            // logger.
            string uniqueId = UniqueId(name, obj);
            lock (_loggers)
            {
                Logger ret = null;
                // Repeated calls with the same name and object return the cached instance instead
                // of building a new TraceSource.
                if (_loggers.TryGetValue(uniqueId, out ret))
                    return ret;
                ret = new Logger(name, uniqueId, obj);
                _loggers[uniqueId] = ret;
                // Statistics are created lazily with the first logger and then kept for the life
                // of the process.
                if (Statistics == null)
                    Statistics = new Lanrilin.Framework.Logging.Statistics.LoggerStatistics();
                return ret;
            }
        }

        /// <summary>
        /// Allows a Logger to release itself
        /// </summary>
        public void Release()
        {
            // Only the cache entry is dropped; the instance still writes, but the worker no longer
            // flushes it and the next Get builds a new one.
            lock (_loggers)
                if (_loggers.ContainsKey(_uniqueId))
                    _loggers.Remove(_uniqueId);
        }

        /// <summary>
        /// Released all Loggers and forces pending entities to be written/dispatched.
        /// </summary>
        public static void ReleaseAll()
        {
            lock (_loggers)
            {
                if (_loggers != null)
                    _loggers.Clear();
                if (_worker != null)
                    _worker.Stop();
                // Clearing the configuration makes Get throw until Create runs again.
                _config = null;
            }

            lock (Listeners)
            {
                foreach (var l in Listeners)
                {
                    // Disposes the shared listeners after the worker was told to stop; loggers
                    // still held by callers keep references to them.
                    l.Value.Dispose();
                }
                if (Listeners != null)
                    Listeners.Clear();
            }
        }

        [DebuggerStepThrough]
        public static class Controller
        {
            public static Dictionary<string, SourceLevels> GetSources()
            {
                var ret = new Dictionary<string, SourceLevels>();
                lock (_loggers)
                {
                    // Keyed by TraceSource name, so loggers for one name bound to different
                    // objects collapse into one entry, the last one enumerated.
                    foreach (Logger l in _loggers.Values)
                        ret[l._tracer.Name] = l._tracer.Switch.Level;
                }
                return ret;
            }

            public static void SetSourceLevel(string source, SourceLevels level)
            {
                lock (_loggers)
                {
                    // Stored for loggers created later, and applied now to cached loggers whose
                    // key starts with the prefix; keys begin with the logger name, so prefix
                    // matching works on names.
                    _sourceLevels[source] = level;
                    foreach (var l in _loggers)
                        if (l.Key.StartsWith(source))
                            l.Value._tracer.Switch.Level = level;
                }
            }

            public static Dictionary<string, SourceLevels> GetListeners()
            {
                var ret = new Dictionary<string, SourceLevels>();
                lock (_loggers)
                {
                    foreach (var l in Listeners)
                    {
                        // The cast holds for listeners built by Create, which always assigns a
                        // ChangeableLevelFilter.
                        ret.Add(l.Key, ((ChangeableLevelFilter)l.Value.Filter).Level);
                    }
                }
                return ret;
            }

            public static void SetListenerLevel(string listener, SourceLevels level)
            {
                lock (_loggers)
                {
                    // Changes the filter in place on the shared listener, so every logger's output
                    // through it changes immediately.
                    foreach (var l in Listeners.Values)
                        if (l.Name == listener)
                            ((ChangeableLevelFilter)l.Filter).Level = level;
                }
            }

            public static void SetDefaultLevel(SourceLevels level)
            {
                // Writes the default level into configuration; it affects only loggers constructed
                // afterwards whose names match no source prefix.
                _config.Get(CONFIGURATION_LEVEL, true).Value = level.ToString();
            }
        }

        private class ChangeableLevelFilter : TraceFilter
        {
            internal SourceLevels Level = SourceLevels.Information;

            public ChangeableLevelFilter(SourceLevels level)
            {
                Level = level;
            }

            public override bool ShouldTrace(TraceEventCache cache, string source, TraceEventType eventType, int id, string formatOrMessage, object[] args, object data1, object[] data)
            {
                // SourceLevels values are bit masks of the event types they admit, e.g. Warning 7
                // admits a Warning event 4 (4 & 7 = 4) but drops an Information event 8 (8 & 7 =
                // 0).
                return ((eventType & (TraceEventType)Level) != 0);
            }
        }

        private class LoggerWorker
        {
            /// <summary>
            /// Signalled by Stop so the wait between flushes ends at once instead of running out
            /// the full interval.
            /// </summary>
            private ManualResetEvent outOfBusiness = new ManualResetEvent(false);
            protected object syncObj = new object();

            internal enum WorkerStatus
            {
                None,
                Started,
                Stopped
            }

            internal WorkerStatus Status
            {
                get;
                private set;
            }

            public int Interval
            {
                get;
                set;
            }

            /// <summary>
            /// Runs on the worker thread: flush, wait Interval milliseconds or until Stop signals,
            /// and repeat until the status leaves Started.
            /// </summary>
            private void Loop()
            {
                while (Status == WorkerStatus.Started)
                {
                    try
                    {
                        this.Action();
                    }
                    catch (Exception ex)
                    {
                        // Flush exceptions go to Error, which ignores them, so one failing
                        // listener does not end the loop.
                        this.Error(ex);
                    }
                    this.outOfBusiness.WaitOne(Interval);
                }
                // One last flush after the loop ends, so entries buffered since the previous pass
                // are written out.
                this.End();
            }

            public void Action()
            {
                lock (_loggers)
                    foreach (var l in _loggers.Values)
                        l._tracer.Flush();
            }

            public void Error(Exception error)
            {
            }

            public void End()
            {
                lock (_loggers)
                    foreach (var l in _loggers.Values)
                        l._tracer.Flush();
            }

            public void Start(string name)
            {
                lock (syncObj)
                {
                    // A worker started again after Stop must wait between flushes once more.
                    outOfBusiness.Reset();
                    // Set before the thread starts, so a Stop that comes before its first line is kept.
                    Status = WorkerStatus.Started;
                    var thread = new Thread(new ThreadStart(this.Loop));
                    thread.Name = string.Format("{0}_{1}", name, thread.ManagedThreadId);
                    thread.Start();
                }
            }

            public void Stop()
            {
                // Signalling before changing the status wakes a loop that is waiting, and the loop
                // then sees Stopped and exits.
                this.outOfBusiness.Set();
                lock (syncObj)
                    Status = WorkerStatus.Stopped;
            }

            public void Dispose()
            {
                this.Stop();
            }
        }
    }
}
