/*
 * Holds the dispatching setup of one object: a family name, the public and internal dispatching
 * contexts for that family, and an optional event dispatcher the owner attaches to Context.
 */
using System;
using Lanrilin.Framework.ISC.Core.Configuration;
using Lanrilin.Framework.Monitoring;
using Lanrilin.Framework.Monitoring.Exposers;


namespace Lanrilin.Framework.ISC.Core.Threading
{
	[Monitorable("Threading", "The Threading Information class", MonitorLevelTypes.Debug, "Framework.Threading")]
	public class ThreadingInformation : IDisposable
	{
		[Monitorable("Family", "The threading dispatcher", MonitorLevelTypes.Debug, "Framework.Threading.Family")]
		public string Family { get; internal set; }
		public IDispatchingContext Context { get; internal set; }
		internal IDispatchingContext InternalContext { get; set; }
		[Monitorable("Dispatcher", "The threading dispatcher", MonitorLevelTypes.Debug, "Framework.Threading.Dispatcher")]
		public EventDispatcher<EventForwarder.DispatchedEvent> Dispatcher { get; set; }

		public ThreadingInformation(string family, IDispatchingContext context, IDispatchingContext internalContext = null)
		{
			// A null or empty family falls back to the default family from Settings; each context
			// not passed in is then looked up under that name.
			Family = string.IsNullOrEmpty(family) ? Settings.ThreadingDefaltFamily : family;
			Context = context == null ? ISCContext.Threading.Get(Family) : context;
			InternalContext = internalContext == null ? ISCContext.Threading.GetInternal(Family) : internalContext;
		}

		public void Dispose()
		{
			if (Dispatcher == null) return;
			// Detaches from Context, so the dispatcher must have been attached there; a second
			// Dispose returns at once because Dispatcher is set to null.
			EventForwarder.DetachDispatcher(Context, Dispatcher);
			Dispatcher.Dispose();
			Dispatcher = null;
		}
	}
}
