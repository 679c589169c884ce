/*
 * Watches one directory, without subdirectories, and raises Change once per file after that file's
 * events have settled. Created and Changed notifications are stored per full path with a
 * timestamp, replacing earlier ones for the same file. A timer started by the first pending event
 * ticks every 100 ms, moves entries at least 75 ms old out of the pending set, raises them, and
 * stops itself when nothing is left. Start must be called after construction before any event
 * arrives, and a watcher error rebuilds the watcher and starts it again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading;
using Lanrilin.Common.Logging;

namespace Lanrilin.Common.Utilities.FileDirectoryWatcher
{
    public class DirectoryMonitor : IDirectoryMonitor, IDisposable
    {
        /// <summary>
        /// Shared by OnChange and OnTimeout. m_timerStarted records whether the timer is ticking
        /// and is changed only under the m_pendingEvents lock.
        /// </summary>
        private Timer m_timer;
        private bool m_timerStarted;
        FileSystemWatcher m_fileSystemWatcher = new FileSystemWatcher();
        /// <summary>
        /// Keyed by full path. It also serves as the lock object for both the pending entries and
        /// the timer state.
        /// </summary>
        private readonly Dictionary<string, FileSystemEventArgsEdxtended> m_pendingEvents = new Dictionary<string, FileSystemEventArgsEdxtended>();
        private readonly string _dirPath;
        public DirectoryMonitor(string dirPath)
        {
            _dirPath = dirPath;
            CreateDirectoryMonitor();
        }

        void CreateDirectoryMonitor()
        {
            m_fileSystemWatcher.Path = _dirPath;
            m_fileSystemWatcher.IncludeSubdirectories = false;
            m_fileSystemWatcher.Created += OnChange;
            m_fileSystemWatcher.Changed += OnChange;
            m_fileSystemWatcher.Error += OnError;
            // The timer is created only once and survives watcher rebuilds. With no due time given
            // it stays idle until OnChange sets its schedule.
            m_timer = m_timer ?? new Timer(OnTimeout);
        }

        /// <summary>
        /// Rebuilds the watcher after an error such as a buffer overflow; events the failing watcher
        /// dropped are lost, events already pending are still raised.
        /// </summary>
        private void OnError(object source, ErrorEventArgs e)
        {
            Log.Error(e.GetException(), $"File system watcher has an error!. Recovering...");
            System.Threading.Thread.Sleep(500);

            try
            {
                if (m_fileSystemWatcher != null)
                {
                    m_fileSystemWatcher.EnableRaisingEvents = false;
                    m_fileSystemWatcher.Dispose();
                    m_fileSystemWatcher = null;

                    m_fileSystemWatcher = new FileSystemWatcher();
                    ((System.ComponentModel.ISupportInitialize)(source)).BeginInit();
                    CreateDirectoryMonitor();
                    Start();
                    ((System.ComponentModel.ISupportInitialize)(source)).EndInit();
                    Log.Information("FileSystemWatcher is reinitialized!");
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.StackTrace, new object[] { "Error trying restart the FileSystemWatcher" });
                if (m_fileSystemWatcher != null)
                {
                    m_fileSystemWatcher.EnableRaisingEvents = false;
                }
                Thread.Sleep(500);
            }
        }

        public event FileSystemEvent Change;

        public void Start()
        {
            m_fileSystemWatcher.EnableRaisingEvents = true;
        }

        private Dictionary<string, FileSystemEventArgsEdxtended> FindReadyPaths(Dictionary<string, FileSystemEventArgsEdxtended> events)
        {
            var results = new Dictionary<string, FileSystemEventArgsEdxtended>();
            var now = DateTime.Now;
            foreach (var p in events)
            {
                // An entry stamped 30 ms before a tick is 30 ms old and waits for the next tick,
                // when it is 130 ms old. Repeated events on the same file keep renewing the stamp,
                // so it is held back until writes pause.
                if (now.Subtract(p.Value.DateTime).TotalMilliseconds >= 75)
                {
                    results.Add(p.Key, p.Value);
                }
            }

            return results;
        }

        private void FireEvent(FileSystemEventArgsEdxtended e)
        {
            if (Change != null)
                Change(e);
        }

        private void OnChange(object sender, FileSystemEventArgs e)
        {
            try
            {
                lock (m_pendingEvents)
                {
                    // A later event for the same file overwrites the earlier one, so a Created
                    // followed by a Changed is reported once, as Changed.
                    m_pendingEvents[e.FullPath] = new FileSystemEventArgsEdxtended(e.ChangeType, Path.GetDirectoryName(e.FullPath), e.Name)
                    { DateTime = DateTime.Now };

                    if (!m_timerStarted)
                    {
                        // Only the first pending event starts the timer; later events leave its
                        // schedule alone.
                        m_timer.Change(100, 100);
                        m_timerStarted = true;
                    }
                }
            }
            catch (Exception exp)
            {
                Log.Error("Error while onchange!", exp);
            }
        }

        private void OnTimeout(Object state)
        {
            try
            {
                Dictionary<string, FileSystemEventArgsEdxtended> events;

                lock (m_pendingEvents)
                {
                    events = FindReadyPaths(m_pendingEvents);
                    foreach (var p in events)
                    {
                        m_pendingEvents.Remove(p.Key);
                    }

                    if (m_pendingEvents.Count == 0)
                    {
                        // The timer stops ticking while idle, and the next OnChange restarts it.
                        m_timer.Change(Timeout.Infinite, Timeout.Infinite);
                        m_timerStarted = false;
                    }
                }


                // Handlers run outside the lock, so a slow handler does not stop OnChange from
                // recording new events.
                foreach (var p in events)
                {
                    FireEvent(p.Value);
                }
            }
            catch (Exception exp)
            {
                Log.Error("Error while ontimeout.", exp);
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool isDispose)
        {
            if (isDispose)
            {
                m_fileSystemWatcher.Dispose();
                GC.SuppressFinalize(this);
            }
        }
    }

    public class FileSystemEventArgsEdxtended : FileSystemEventArgs
    {
        public FileSystemEventArgsEdxtended(WatcherChangeTypes changeType, string directory, string name) : base(changeType, directory, name)
        {

        }
        /// <summary>
        /// Local time of the latest event for this path, compared against the current time in
        /// FindReadyPaths.
        /// </summary>
        public DateTime DateTime { get; set; }
    }
}
