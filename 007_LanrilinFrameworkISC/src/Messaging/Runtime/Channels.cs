using System.Collections.Generic;
using System.Linq;
using Lanrilin.Framework.ISC.Data.Structure;

namespace Lanrilin.Framework.ISC.Messaging.Runtime
{
	/// <summary>
	/// Key of a channel: the partition it serves and the endpoints it is bound to.
	/// </summary>
	public class ChannelKey
	{
		public string Partition { get; private set; }
		public EndpointAddress[] Endpoints { get; set; }
		public bool IsConnected { get; set; }

		public ChannelKey(string partition, EndpointAddress[] endpoints)
		{
			Partition = partition;
			Endpoints = endpoints;
		}
	}

	/// <summary>
	/// The channels (servers or clients) of a multi-partition service, by key.
	/// </summary>
	public class Channels<T> : Dictionary<ChannelKey, T> where T : class
	{
		public int ConnectedCount
		{
			get { return Keys.Count(k => k.IsConnected); }
		}

		/// <summary>
		/// The key of a channel; a key with no partition when the channel is not here.
		/// </summary>
		public ChannelKey GetKeyOf(T channel)
		{
			var key = Keys.FirstOrDefault(k => this[k] == channel);
			return key ?? new ChannelKey(null, null);
		}

		/// <summary>
		/// The channels whose partition includes the one given.
		/// </summary>
		public T[] GetChannelOf(string partition)
		{
			return this.Where(c => PartitionHelper.IsIncluded(partition, c.Key.Partition)).Select(c => c.Value).ToArray();
		}

		public EndpointAddress[] GetAllEndpoints()
		{
			return Keys.Where(k => k.Endpoints != null).SelectMany(k => k.Endpoints).ToArray();
		}

		public string[] GetAllPartitions()
		{
			return Keys.Select(k => k.Partition).Distinct().ToArray();
		}

		public void RemoveAll(IEnumerable<ChannelKey> keys)
		{
			foreach (var key in keys)
				Remove(key);
		}
	}
}
