/*
 * Launches external programs listed as AutoExecFile entries under AutoExecutor in the
 * application's XML config, then shuts down the ones marked autoclose when the plug-in is
 * disposed. OnStartup reads each entry's file name, folder, arguments, delay and autoclose flag,
 * skips entries whose file is missing, and starts the process either at once or on a delayed task.
 * Processes flagged autoclose go into _processes, which Dispose later walks to close them.
 * OnStartup has to run before Dispose for there to be anything to close.
 */
using System.Collections.Generic;
using Lanrilin.Magma.Playout.Core.ComponentModel;

namespace Lanrilin.Magma.PlugIns.AutoExecutor
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Threading.Tasks;
    using System.Xml.Linq;
    using System.Xml.XPath;

    using Lanrilin.Magma.Playout.Core;
    using Lanrilin.Magma.Playout.Core.Plugins;

    [Component]
    class AutoExecutor : IPlugin, IDisposable
    {
        private readonly IApplicationContext _appContext;
        /// <summary>
        /// Holds only the processes whose entry had autoclose="true"; Dispose reads it.
        /// </summary>
        private List<Process> _processes = new List<Process>();

        public AutoExecutor(IApplicationContext appContext)
        {
            this._appContext = appContext;
        }

        // ------------------------------------------------------------------------
        // IPlugin impl:
        // ------------------------------------------------------------------------
        public void OnStartup()
        {
            // esempio :
            // <AutoExecutor>
            // <AutoExecFile path = "C:\Tools\Viewer\dist" param = "edit" delay = "2000" autoclose = "true" >Viewer.exe</AutoExecFile>
            // </AutoExecutor>
            foreach (XElement x in _appContext.XmlConfig.Root.XPathSelectElements("AutoExecutor/AutoExecFile"))
            {
                // The element's text is the executable name; an empty or whitespace-only name
                // skips the entry.
                string nameFile = x.Value;
                if (string.IsNullOrWhiteSpace(nameFile))
                {
                    continue;
                }

                string path = "";
                if (x.Attribute("path") != null)
                {
                    path = x.Attribute("path").Value;
                }

                // Folder and name are joined with "/", so the example entry is checked as
                // "C:\Tools\Viewer\dist/Viewer.exe".
                if (!File.Exists(path + "/" + nameFile))
                {
                    Log.WriteWarning("Autoexecutor.OnStartup: '{0}/{1}' not found.", path, nameFile);
                    continue;
                }

                string param = "";
                if (x.Attribute("param") != null)
                {
                    param = x.Attribute("param").Value;
                }

                bool autoclose = false;
                try
                {
                    // The explicit XAttribute-to-bool cast throws when the attribute is absent or
                    // not a valid boolean; the empty catch keeps the default of false.
                    autoclose = (bool)x.Attribute("autoclose");
                }
                catch (Exception)
                {
                }

                // A missing or non-integer delay falls back to 1000 ms. A value of 0 selects the
                // synchronous start below.
                int delay = 1000;
                try
                {
                    delay = (int)x.Attribute("delay");
                }
                catch (Exception)
                {
                }


                try
                {
                    Process process = new Process();
                    if (autoclose)
                    {
                        // The process is registered before it is started, so Dispose sees it even
                        // when Start runs later on the delayed task.
                        _processes.Add(process);
                    }

                    process.StartInfo.FileName = nameFile;
                    process.StartInfo.WorkingDirectory = path;
                    process.StartInfo.Arguments = param;

                    if (delay != 0)
                    {
                        // After the delay the continuation runs with the process passed as state
                        // and starts it there. This outer try/catch only covers the synchronous
                        // branch, not a Start that fails inside the continuation.
                        Task.Delay(delay).ContinueWith(
                            (t, o) =>
                                {
                                    Process p = o as Process;
                                    Log.WriteInfo("Autoexecutor.OnStartup: async started process {0}\\{1} {2}", p.StartInfo.WorkingDirectory, p.StartInfo.FileName, p.StartInfo.Arguments);
                                    return p.Start();
                                }, 
                            process);
                    }
                    else
                    {
                        Log.WriteInfo("Autoexecutor.OnStartup: sync started process {0}\\{1} {2}", process.StartInfo.WorkingDirectory, process.StartInfo.FileName, process.StartInfo.Arguments);
                        process.Start();
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteError("Autoexecutor.OnStartup: unable to start process {0}\\{1} reason : {2}", path, nameFile, ex.Message);
                }
            }
        }

        public void Dispose()
        {
            Log.WriteInfo("Autoexecutor.Dispose: needs to close {0} process(es).", _processes.Count);
            foreach(Process process in _processes)
            {
                try
                {
                    if (process != null && !process.HasExited)
                    {
                        Log.WriteInfo("Autoexecutor.Dispose: try to close {0}", process.ProcessName);
                        // The event name is built from the process name and its arguments, with
                        // "\", "/" and ":" replaced by "_". For example, process "Viewer" with
                        // arguments "C:\data" gives "close_Viewer_C__data", lowercased on the next
                        // line to "close_viewer_c__data".
                        string eventName = "close_" + process.ProcessName + "_" + process.StartInfo.Arguments.Replace('\\', '_').Replace('/', '_').Replace(':', '_');
                        eventName = eventName.ToLower(); // gli event sono case sensitive
                        bool createdNew;
                        // This opens the named manual-reset event, or creates it if it does not
                        // exist. createdNew being false means some other process already created
                        // it, so setting it signals that holder; the method then waits 2 s for the
                        // program to exit.
                        var eventStop = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.ManualReset, eventName, out createdNew);
                        if (!createdNew)
                        {
                            Log.WriteInfo("Autoexecutor.Dispose: closing using event mutex {0}", eventName);
                            eventStop.Set();
                            System.Threading.Thread.Sleep(2000);
                        }

                        // As a second attempt, a process that is still running and has a main
                        // window is asked to close it, with 1 s allowed for it to exit.
                        if (process != null && !process.HasExited && process.MainWindowHandle != IntPtr.Zero)
                        {
                            Log.WriteInfo("Autoexecutor.Dispose: closing {0}", process.ProcessName);
                            process.CloseMainWindow();
                            System.Threading.Thread.Sleep(1000);
                        }

                        // Killing is the last resort for anything still running. An exception on
                        // one process is logged, and the loop moves on to the next.
                        if (process != null && !process.HasExited)
                        {
                            Log.WriteInfo("Autoexecutor.Dispose: killing {0}", process.ProcessName);
                            process.Kill();
                        }
                    }
                    else
                    {
                        Log.WriteWarning("Autoexecutor.Dispose: trying to close an already closed process");
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteWarning("Autoexecutor.Dispose: exception trying to close a process {0}", ex.Message);
                }
            }
        }

        /// <summary>
        /// The named logger is looked up again on every access rather than cached.
        /// </summary>
        private static Framework.Logging.Logger Log
        {
            get { return Framework.Logging.Logger.Get("AutoExecutor"); }
        }
    }
}
