/*
 * Keeps the framework's process-wide state in static members. The static constructor creates the
 * repository and configuration object, initialization sets the threading model, serializer and
 * monitoring system, and the service locator is built on demand.
 */
namespace Lanrilin.Framework.ISC.Core
{
	public static partial class ISCContext
	{
		static ISCContext()
		{
			lock(syncObj)
			{
				if (Application == null)
				{
					Repository = new Data.Types.Dictionary();
					Application = new Configuration.Application();
				}
			}
		}

		/// <summary>
		/// Indica se il framework e' stato correttamente inizializzato oppure no
		/// </summary>
		public static bool Initialized { get; set; }

		internal static Threading.ThreadingModel Threading { get; private set; }
		public static Messaging.Serialize.DefaultSerializer Serializer { get; private set; }

		private static Messaging.Locator.ILocator _serviceLocator;
		public static Messaging.Locator.ILocator ServiceLocator
		{
			get
			{
				lock(syncObj)
				{
					// Returns null while uninitialized; after Release clears it, the locator is
					// rebuilt on the first access once initialized again.
					if (!Initialized) return null;

					if (_serviceLocator == null)
						_serviceLocator = Messaging.Locator.LocatorFactory.CreateLocator();
				
					return _serviceLocator;
				}
			}
		}

		public static Data.Types.Dictionary Repository { get; private set; }
		public static Data.Monitoring.MonitoringSystem Monitoring { get; private set; }
		public static Configuration.Application Application;
	}
}
