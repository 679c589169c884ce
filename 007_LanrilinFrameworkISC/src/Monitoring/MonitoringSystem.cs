using System.Collections.Generic;
using System.Linq;

namespace Lanrilin.Framework.Monitoring
{
	/// <summary>
	/// The process-wide register of monitorables, by the name they were added with (many may share
	/// one name).
	/// </summary>
	public static class MonitoringSystem
	{
		private static readonly List<KeyValuePair<string, IMonitorable>> _items = new List<KeyValuePair<string, IMonitorable>>();

		public static void Add(IMonitorable m, string name)
		{
			lock (_items)
				_items.Add(new KeyValuePair<string, IMonitorable>(name, m));
		}

		/// <summary>
		/// Removes the monitorable given, or every one that exposes the object given.
		/// </summary>
		public static void Remove(object m)
		{
			lock (_items)
				_items.RemoveAll(i => i.Value == m || i.Value.Target == m);
		}

		public static IMonitorable[] Get(string name)
		{
			lock (_items)
				return _items.Where(i => i.Key == name).Select(i => i.Value).ToArray();
		}
	}
}
