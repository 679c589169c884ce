/*
 * Requester client: Request sends a message, replies arrive through the Response event, and Abort
 * is offered to cancel.
 */
using System;

namespace Lanrilin.Framework.ISC.Messaging
{
	public interface IRequester<TRequest, TResponse> : IClient, IDisposable
		where TRequest : class, ISerializable
		where TResponse : class, ISerializable
	{
		event EventHandler<MessagingEventArgs<TResponse>> Response;
	
		void Request(TRequest message);

		void Abort();
	}
}
