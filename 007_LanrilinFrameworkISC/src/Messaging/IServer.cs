/*
 * Server lifecycle: Start returns endpoint addresses, Shutdown takes a timeout and returns a
 * success flag, and AcceptingConnection lets handlers cancel incoming connections.
 */
using System;

namespace Lanrilin.Framework.ISC.Messaging
{
	public interface IServer : IDisposable
	{
		event EventHandler<CancelMessagingEventArgs<EndpointAddress>> AcceptingConnection;

		event EventHandler<MessagingEventArgs<Exception>> Error;

		EndpointAddress[] Start();

		bool Shutdown(int timeout, bool waitForCompletion = true);

		void DisconnectAll();
	}
}
