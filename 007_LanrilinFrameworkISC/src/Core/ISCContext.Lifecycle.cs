using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Lanrilin.Framework.ISC.Core.Configuration;
using Lanrilin.Framework.ISC.Data.Monitoring;
using Lanrilin.Framework.ISC.Messaging.Locator;
using Lanrilin.Framework.ISC.Messaging.Serialize;
using Lanrilin.Framework.Logging;

namespace Lanrilin.Framework.ISC.Core
{
    /// <summary>
    /// Contiene informazioni sull'istanza dell'applicativo e la logica di inizializzazione e rilascio del framework
    /// </summary>
	public static partial class ISCContext
	{
		/// <summary>
		/// Delegate called when the context releases all the object. Commonly used to release external objects (os, net, etc...)
		/// </summary>
		public delegate void DisposerDelegate();

		private static object syncObj = new object();
		private static List<DisposerDelegate> _disposables = new List<DisposerDelegate>();

		/// <summary>
		/// Delegate all'utilizzatore di un evento di errore o eccezione gestita dal framework
		/// </summary>
		public static event EventHandler<ExceptionEventArgs> Thrown;

		/// <summary>
        /// Inizializza il framework utilizzando il file di configurazione predefinito
        /// </summary>
		public static void Initialize()
		{
			__Initialize();
		}

		/// <summary>
		/// Inizializza il framework utilizzando il file di configurazione specificato
		/// </summary>
		/// <param name="libConfigXML">Lo stream per il file di configurazione del framework</param>
		/// <param name="appConfigXML">Lo stream per il file di configurazione dell'applicativo</param>
		public static void Initialize(string libConfigXML, string appConfigXML)
		{
			// Must be set before __Initialize, because Application.Initialize reads these.
			Application.libConfigXML = libConfigXML;
			Application.appConfigXML = appConfigXML;
			__Initialize();
		}

        private static void __Initialize()
        {
            try
            {
                _Initialize();
            }
            catch (Exception e)
            {
                try
                {
                    // The logger may not exist if _Initialize failed early, so it is created here
                    // in order to record the failure.
                    CreateLogger();
                    Logger logger = Logger.Get("ISCContext");

                    if (logger != null)
                        logger.WriteError("Error initializing ISC Framework: {0}\n{1}", e.Message, e.ToIndentedString());
                }
                catch
                { }

                // The original exception is rethrown, and Initialized stays false so a later call
                // can retry.
                throw;
            }
        }

		private static void _Initialize()
		{
            lock (syncObj)
			{
				if (Initialized)
					return;

				// Order matters: configuration must be loaded before the logger, the threading
				// model and monitoring that read it.
				Serializer = new DefaultSerializer();
				
				Application.Initialize();
				CreateLogger();
				Threading = new Threading.ThreadingModel(Application.ThreadingModel);
				Monitoring = new MonitoringSystem(Application.Monitors);

				Logger logger = Logger.Get("Configuration");

				logger.WriteInfo("Lanrilin.Framework set on assembly {0} of {1}",
					InitializerHelper.AssemblyName,
					File.GetCreationTime(InitializerHelper.AssemblyName)
					);

				foreach (var group in Application.Plugins)
				{
					foreach (var conf in group.Value.Values)
						logger.WriteInfo("Plug-in {0}.{1} set on assembly {2} of {3}", conf.Type, conf.Name, conf.AssemblyName, File.GetCreationTime(conf.AssemblyName));
				}

				foreach (System.IO.DriveInfo d in System.IO.DriveInfo.GetDrives())
				{
					if (d.IsReady)
						logger.WriteInfo("Lanrilin.Framework sanity check on drive [{0}] total size [{1}] total free space [{2}] ", d.Name, d.TotalSize, d.TotalFreeSpace);
				}


				// Releases this method's handle on the "Configuration" logger.
				logger.Release();

				// Set last, so a throw anywhere above leaves the context uninitialized.
				Initialized = true;
			}
		}

		private static bool loggerCreated = false;
		private static void CreateLogger()
		{
			if (!loggerCreated)
			{
				lock (syncObj)
				{
					if (!loggerCreated)
					{
						// A host that logs through the same Logger (the desk) may have created it
						// already; Create then refuses, and ISC logs through the host's logger.
						try { Logger.Create(Application.ApplicationConfiguration); }
						catch (LoggerException) { }
						loggerCreated = true;
					}
				}
			}

		}

		/// <summary>
		/// Boolean che identifica lo stato del framework in fase di rilascio
		/// </summary>
		public static bool Releasing { get; set; }

		/// <summary>
		/// Metodo che si occupa del rilascio di tutti i servizi del framework
		/// </summary>
		public static bool Release(double timeout)
		{
			// The release runs on a pool thread; on timeout it keeps running, and false is
			// returned.
			Task t = Task.Run(() => Release());
						
			return t.Wait(TimeSpan.FromSeconds(timeout));
		}

		public static void Release()
		{
			lock (syncObj)
			{
				if (!Initialized)
				{
					return;
				}

				// Cleared first, so ServiceLocator returns null and a second Release returns at
				// once.
				Initialized = false;

				try
				{
                    DisposerDelegate[] todo;
					lock (_disposables)
					{
						todo = _disposables.ToArray();
					}
					// Disposers run in reverse order of registration, so later objects go before
					// the ones they may depend on.
					for (int i = todo.Length-1; i >=0 ; i--)
					{
						todo[i]();
					}

					Application.Release();
					
					Repository.ClearAll();
					Threading.ReleaseAll();
					Monitoring.Stop();
					Serializer = null;
					// Logging is released near the end, so earlier release steps can still log.
					Logger.ReleaseAll();
					loggerCreated = false;

					if (_serviceLocator != null)
						_serviceLocator.Dispose();

					_serviceLocator = null;
				}
				catch
				{
				}

				Releasing = false;
			}
		}

		public static void AddDisposable(IDisposable disposable)
		{
			lock (_disposables)
			{
                // Only the Dispose method is kept, so the same object added twice is disposed
                // twice.
                _disposables.Add(new DisposerDelegate(disposable.Dispose));
			}
		}

		internal static void NotifyException(ISCException e)
		{
			if (Thrown != null)
			{
				try
				{
					// Handler exceptions are swallowed so that notification can never replace the
					// exception being built.
					Thrown.Invoke(e.Source, new ExceptionEventArgs(e));
				}
				catch
				{ }
			}
		}
	}
}
