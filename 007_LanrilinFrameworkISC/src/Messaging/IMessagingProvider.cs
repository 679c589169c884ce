/*
 * Factory for messaging endpoints, each bound to an address and a dispatching context. Every
 * receiving side is given a prototype of the type it receives: the subscriber gets a T, the
 * executor a request and the requester a response. The publisher only sends, so it takes no
 * prototype. The remaining methods describe endpoints: the default set, the scope, a transport
 * metric and whether an address is valid.
 */
using Lanrilin.Framework.ISC.Core.Threading;
using Lanrilin.Framework.ISC.Messaging.Runtime.Services;

namespace Lanrilin.Framework.ISC.Messaging
{
	public interface IMessagingProvider
	{
		IPublisher<T> CreatePublisher<T>(EndpointAddress endpoint, IDispatchingContext dispctx) where T : class, ISerializable;

		ISubscriber<T> CreateSubscriber<T>(T prototype, EndpointAddress endpoint, IDispatchingContext dispctx) where T : class, ISerializable;

		IExecutor<TRequest, TResponse> CreateExecutor<TRequest, TResponse>(TRequest prototype, EndpointAddress endpoint, IDispatchingContext dispctx)
			where TRequest : class, ISerializable
			where TResponse : class, ISerializable;

		IRequester<TRequest, TResponse> CreateRequester<TRequest, TResponse>(TResponse prototype, EndpointAddress endpoint, IDispatchingContext dispctx)
			where TRequest : class, ISerializable
			where TResponse : class, ISerializable;

		EndpointAddress[] GetDefaultEndpoints();

		EndpointScope GetEndpointScope(EndpointAddress endpoint);

		ushort GetTransportMetric(EndpointAddress endpoint);

		bool IsValid(EndpointAddress endpoint);
	}
}
