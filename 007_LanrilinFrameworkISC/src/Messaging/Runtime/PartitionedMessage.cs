using System.Collections.Generic;
using Lanrilin.Framework.ISC.Core;

namespace Lanrilin.Framework.ISC.Messaging.Runtime
{
	/// <summary>
	/// A message as it travels on a channel: partition, tag, then the content. The content may be
	/// given already serialized, so a message sent on many channels is serialized once.
	/// </summary>
	public class PartitionedMessage<T> : ISerializable where T : class, ISerializable
	{
		private byte[] _data;

		public string Partition { get; private set; }
		public T Content { get; private set; }
		public long Tag { get; private set; }

		public PartitionedMessage()
		{
		}

		public PartitionedMessage(string partition, T content, long tag)
			: this(partition, content, null, tag)
		{
		}

		/// <param name="data">the content as ISCContext.Serializer.Serialize&lt;T&gt; writes it, or null</param>
		public PartitionedMessage(string partition, T content, byte[] data, long tag)
		{
			Partition = partition;
			Content = content;
			_data = data;
			Tag = tag;
		}

		/// <summary>
		/// The prototype a channel clones to read messages whose content is like the one given.
		/// </summary>
		public static PartitionedMessage<T> GetPrototype(T prototype)
		{
			return new PartitionedMessage<T>(null, prototype, 0);
		}

		public void Deserialize(byte[] stream)
		{
			var index = 0;
			Partition = ISCContext.Serializer.DeserializeString(stream, ref index);
			Tag = ISCContext.Serializer.DeserializeLong(stream, ref index);
			Content = ISCContext.Serializer.Deserialize<T>(stream, Content, ref index);
			_data = null;
		}

		public byte[] Serialize()
		{
			var buffer = new List<byte>();
			buffer.AddRange(ISCContext.Serializer.Serialize(Partition));
			buffer.AddRange(ISCContext.Serializer.Serialize(Tag));
			buffer.AddRange(_data ?? ISCContext.Serializer.Serialize<T>(Content));
			return buffer.ToArray();
		}

		public object Clone()
		{
			return new PartitionedMessage<T>(Partition, Content == null ? null : (T)Content.Clone(), _data, Tag);
		}
	}
}
