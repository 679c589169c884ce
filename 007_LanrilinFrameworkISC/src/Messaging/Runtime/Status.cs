using System;
using System.Collections.Generic;
using System.Linq;

namespace Lanrilin.Framework.ISC.Messaging.Runtime
{
	/// <summary>
	/// The values behind a Status, kept as numbers so that statuses of different enum types can
	/// share them (a wrapper reads the inner object's status under its own names).
	/// </summary>
	public class StatusData
	{
		internal object SyncRoot = new object();
		internal int Current;
		internal Dictionary<string, int> Partitions = new Dictionary<string, int>();
		internal Dictionary<string, int> EventPartitions = new Dictionary<string, int>();
		internal event Action<int, int, DateTime> Changed;

		internal void OnChanged(int newStatus, int oldStatus, DateTime time)
		{
			var changed = Changed;
			if (changed != null)
				changed(newStatus, oldStatus, time);
		}
	}

	/// <summary>
	/// Status of a service or connectable: the overall value, the value of each partition and of
	/// each event partition. Changed is raised when the overall value changes.
	/// </summary>
	public class Status<T> where T : struct
	{
		/// <summary>
		/// One change of the overall value.
		/// </summary>
		public class Change
		{
			public T NewStatus { get; private set; }
			public T OldStatus { get; private set; }
			public DateTime Time { get; private set; }

			public Change(int newStatus, int oldStatus, DateTime time)
			{
				NewStatus = FromInt(newStatus);
				OldStatus = FromInt(oldStatus);
				Time = time;
			}
		}

		public StatusData Data { get; private set; }

		public event EventHandler<StatusChangeEventArgs<T>> Changed;

		public Status() : this(new StatusData())
		{
		}

		public Status(StatusData data)
		{
			Data = data;
			Data.Changed += (n, o, t) => { var changed = Changed; if (changed != null) changed(this, new StatusChangeEventArgs<T>(new Change(n, o, t))); };
		}

		public static int ToInt(T status)
		{
			return Convert.ToInt32(status);
		}

		public static T FromInt(int status)
		{
			return (T)Enum.ToObject(typeof(T), status);
		}

		/// <summary>
		/// Setting it changes the overall value only, as ChangeStatus with no partitions does.
		/// </summary>
		public T Current
		{
			get { return FromInt(Data.Current); }
			set { ChangeStatus(value, null); }
		}

		public Dictionary<string, T> Partitions
		{
			get { lock (Data.SyncRoot) return Data.Partitions.ToDictionary(p => p.Key, p => FromInt(p.Value)); }
		}

		public Dictionary<string, T> EventPartitions
		{
			get { lock (Data.SyncRoot) return Data.EventPartitions.ToDictionary(p => p.Key, p => FromInt(p.Value)); }
		}

		/// <summary>
		/// Sets the overall value, the given partitions and the event partition (when not null).
		/// </summary>
		public void ChangeStatus(T status, string[] partitions, string eventPartition = null)
		{
			int old;
			lock (Data.SyncRoot)
			{
				old = Data.Current;
				Data.Current = ToInt(status);
				SetPartitions(status, partitions, eventPartition);
			}
			if (old != ToInt(status))
				Data.OnChanged(ToInt(status), old, DateTime.UtcNow);
		}

		/// <summary>
		/// Sets the given partitions and the event partition, leaving the overall value as it is.
		/// </summary>
		public void ChangePartitionStatus(T status, string[] partitions, string eventPartition)
		{
			lock (Data.SyncRoot)
				SetPartitions(status, partitions, eventPartition);
		}

		private void SetPartitions(T status, string[] partitions, string eventPartition)
		{
			if (partitions != null)
				foreach (var p in partitions)
					Data.Partitions[p] = ToInt(status);
			if (eventPartition != null)
				Data.EventPartitions[eventPartition] = ToInt(status);
		}

		public override string ToString()
		{
			return Current.ToString();
		}
	}

	public class StatusChangeEventArgs<T> : EventArgs where T : struct
	{
		public Status<T>.Change Change { get; private set; }

		public StatusChangeEventArgs(Status<T>.Change change)
		{
			Change = change;
		}
	}
}
