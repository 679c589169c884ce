using System;

namespace Lanrilin.Framework.ISC.Messaging.Runtime
{
	/// <summary>
	/// An event on one partition of a service: the partition that raised it, the service's
	/// partitions involved with it, and the tag of the message (0 when none).
	/// </summary>
	public class PartitionedEventArgs : EventArgs
	{
		public string EventPartition { get; private set; }
		public string[] InvolvedPartitions { get; private set; }
		public long Tag { get; private set; }

		public PartitionedEventArgs(string eventPartition, string[] involvedPartitions, long tag = 0)
		{
			EventPartition = eventPartition;
			InvolvedPartitions = involvedPartitions;
			Tag = tag;
		}
	}

	/// <summary>
	/// A partitioned event carrying data: DataPartition is the partition the data was sent on,
	/// Length its size in bytes (0 when not known).
	/// </summary>
	public class PartitionedEventArgs<T> : PartitionedEventArgs
	{
		public T Data { get; private set; }
		public string DataPartition { get; private set; }
		public int Length { get; private set; }

		public PartitionedEventArgs(T data, string eventPartition = null, string[] involvedPartitions = null, string dataPartition = null, long tag = 0, int length = 0)
			: base(eventPartition, involvedPartitions, tag)
		{
			Data = data;
			DataPartition = dataPartition;
			Length = length;
		}
	}

	/// <summary>
	/// A partitioned event that handlers may cancel.
	/// </summary>
	public class CancelPartitionedEventArgs : PartitionedEventArgs
	{
		public bool Cancel { get; set; }

		public CancelPartitionedEventArgs(string eventPartition, string[] involvedPartitions, long tag = 0)
			: base(eventPartition, involvedPartitions, tag)
		{
		}
	}

	/// <summary>
	/// A partitioned event carrying data that handlers may cancel; handlers of the channel's
	/// CancelMessagingEventArgs take it too.
	/// </summary>
	public class CancelPartitionedEventArgs<T> : CancelMessagingEventArgs<T>
	{
		public string EventPartition { get; private set; }
		public string[] InvolvedPartitions { get; private set; }
		public string DataPartition { get; private set; }
		public long Tag { get; private set; }

		public CancelPartitionedEventArgs(T data, string eventPartition = null, string[] involvedPartitions = null, string dataPartition = null, long tag = 0, int length = 0)
			: base(data, length)
		{
			EventPartition = eventPartition;
			InvolvedPartitions = involvedPartitions;
			DataPartition = dataPartition;
			Tag = tag;
		}
	}
}
