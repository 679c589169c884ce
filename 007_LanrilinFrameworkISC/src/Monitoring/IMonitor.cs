using System.Collections.Generic;

namespace Lanrilin.Framework.Monitoring
{
	/// <summary>
	/// An object whose members can be read by monitors.
	/// </summary>
	public interface IMonitorable
	{
		/// <summary>
		/// The object exposed; Remove finds the monitorable by it.
		/// </summary>
		object Target { get; }

		/// <summary>
		/// The current values of the exposed members, by name.
		/// </summary>
		Dictionary<string, object> Read();
	}

	/// <summary>
	/// A monitor: it is given the monitorables to watch and is started and stopped with the others.
	/// </summary>
	public interface IMonitor
	{
		void Add(IMonitorable m, string name);
		void Remove(object m);
		void Start();
		void Stop();
	}
}
