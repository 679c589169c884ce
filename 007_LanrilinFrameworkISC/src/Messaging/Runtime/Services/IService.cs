using System;

namespace Lanrilin.Framework.ISC.Messaging.Runtime.Services
{
	/// <summary>
	/// Service interface
	/// </summary>
	public interface IService : IDisposable
	{
		/// <summary>
		/// Event thrown before a connection is accepted
		/// </summary>
		event EventHandler<CancelPartitionedEventArgs<EndpointAddress>> AcceptingConnection;

		/// <summary>
		/// Starts the service
		/// </summary>
		void Start();

		/// <summary>
		/// Shuts down the service
		/// </summary>
		void Shutdown(int timeout, bool waitForCompletion = true);
	}
}
