/*
 * Server side of a request/response exchange: each incoming request is raised as an IRequest that
 * holds the message and lets the handler reply, with separate abort and disconnect events.
 */
using System;

namespace Lanrilin.Framework.ISC.Messaging
{
	public interface IExecutor<TRequest, TResponse> : IServer, IDisposable
		where TRequest : ISerializable
		where TResponse : ISerializable
	{
		event EventHandler<MessagingEventArgs<EndpointAddress>> RequesterDisconnected;
		
		
		event EventHandler<MessagingEventArgs<IRequest<TRequest, TResponse>>> Request;

		event EventHandler<MessagingEventArgs<IRequest<TRequest, TResponse>>> Abort;
	}

	public enum MessagingProviderServiceType { Executor, Publisher };
}
