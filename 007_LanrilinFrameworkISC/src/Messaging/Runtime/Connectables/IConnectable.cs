using System;

namespace Lanrilin.Framework.ISC.Messaging.Runtime.Connectables
{
	public interface IConnectable : IDisposable
	{
		/// <summary>
		/// Event to be subscribed to receive notification that the connection has been established and the connection process completed successfully.
		/// </summary>
		event EventHandler<PartitionedEventArgs> Connected;

		/// <summary>
		/// Event to be subscribed to receive notification that the connection has failed.
		/// </summary>
		event EventHandler<PartitionedEventArgs<Exception>> ConnectionFailed;

		/// <summary>
		/// Event to be subscribed to receive notification that the connection dropped.
		/// The use of this event requires care as the responsibility to remove expired connections from
		/// the pool is usually delegated to the pool, thus the notification may be raised on the finalizer
		/// thread or anyway not predictably managed by the application. A typical use for this notification is
		/// to detect connections that are not managed by a Connector but are instead tryed to connect
		/// by the application directly.
		/// </summary>
		event EventHandler<PartitionedEventArgs<Exception>> Disconnected;

		/// <summary>
		/// Attempts the connection asynchronously on all partitions
		/// </summary>
		/// <returns>Returns true if the connection operation was not already performed</returns>
		bool Connect();
	
		/// <summary>
		/// Attempts the connection asynchronously on a specified partition
		/// </summary>
		/// <param name="partition">The partition</param>
		/// <returns>Returns true if the connection operation was not already performed</returns>
		bool Connect(string partition);
		
		/// <summary>
		/// No timeout here. The timed form is in ISynchronousConnectable.
		/// </summary>
		void Disconnect();
	}
}
