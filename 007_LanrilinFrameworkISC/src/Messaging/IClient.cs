/*
 * Client connection contract: Connect and Disconnect drive the link, and the events report success
 * or carry the exception on failure, drop or error.
 */
using System;

namespace Lanrilin.Framework.ISC.Messaging
{
	public interface IClient : IDisposable
	{
		event EventHandler<EventArgs> Connected;


		event EventHandler<MessagingEventArgs<Exception>> ConnectionFailed;


		event EventHandler<MessagingEventArgs<Exception>> Disconnected;


		event EventHandler<MessagingEventArgs<Exception>> Error;


		void Connect();

		void Disconnect();
	}
}
