/*
 * Subscriber client that delivers each received T through its Message event.
 */
using System;

namespace Lanrilin.Framework.ISC.Messaging
{
	public interface ISubscriber<T> : IClient, IDisposable where T : class, ISerializable
	{
		event EventHandler<MessagingEventArgs<T>> Message;
	}
}
