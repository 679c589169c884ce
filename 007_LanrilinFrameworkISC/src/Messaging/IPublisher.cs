/*
 * Publishing server that sends messages of T and exposes a cancellable Sending event.
 */
using System;

namespace Lanrilin.Framework.ISC.Messaging
{
	public interface IPublisher<T> : IServer, IDisposable 
		where T : ISerializable
	{
		event EventHandler<CancelMessagingEventArgs<T>> Sending;
		
		int Send(T message);
	}
}
