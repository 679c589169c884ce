/*
 * One received request as the executor sees it: the message and the requester address. Reply sends
 * either a response, one of several marked by isLastOne, or a RemoteException.
 */
using System;
using Lanrilin.Framework.ISC.Messaging.Runtime;

namespace Lanrilin.Framework.ISC.Messaging
{
	public interface IRequest<TRequest, TResponse> : ICloneable
		where TRequest : ISerializable
		where TResponse : ISerializable
	{
		event EventHandler<MessagingEventArgs<TResponse>> Sending;
		
		EndpointAddress RequesterEndpointAddress { get; }

		bool Reply(RemoteException ex);

		bool Reply(TResponse message, bool isLastOne = true);

		TRequest Message { get; }
	}
}
