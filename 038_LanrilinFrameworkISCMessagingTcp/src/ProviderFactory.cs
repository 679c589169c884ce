using System;
using System.Linq;
using Lanrilin.Framework.Configuration;
using Lanrilin.Framework.ISC.Core.ConnectedEndpoint;
using Lanrilin.Framework.ISC.Core.Host;
using Lanrilin.Framework.ISC.Core.Threading;
using Lanrilin.Framework.ISC.Messaging;

namespace ISC.Messaging.Tcp
{
    /// <summary>
    /// The "messaging"/"tcp" plug-in: publishers, subscribers, executors and requesters over the
    /// TCP transport of ConnectionFactory. Endpoint addresses are ip:port, ip:port/path (shared)
    /// or ip:port#path (SmartLink), as ConnectionFactory reads them.
    /// </summary>
    public class ProviderFactory : IMessagingProvider
    {
        private readonly string[] _defaults;
        private readonly ushort _metric;

        internal static int Backlog = 20;

        /// <summary>
        /// Called by the plug-in loader with the plug-in's configuration element (may be null).
        /// </summary>
        public static object GetFactoryObject(string type, string name, GenericConfiguration configuration)
        {
            return new ProviderFactory(configuration);
        }

        public ProviderFactory(GenericConfiguration configuration)
        {
            var endpoints = configuration == null ? null : configuration.GetList("endpoints/endpoint").Select(e => e.Value).Where(v => !string.IsNullOrEmpty(v)).ToArray();
            _defaults = endpoints == null || endpoints.Length == 0 ? new[] { "127.0.0.1:*" } : endpoints;
            _metric = ushort.Parse(configuration == null ? "100" : configuration.Get("metric", "100").Value);
            if (configuration != null)
                Backlog = int.Parse(configuration.Get("backlog", Backlog.ToString()).Value);
        }

        public IPublisher<T> CreatePublisher<T>(EndpointAddress endpoint, IDispatchingContext dispctx) where T : class, ISerializable
        {
            return new TcpPublisher<T>(endpoint, dispctx);
        }

        public ISubscriber<T> CreateSubscriber<T>(T prototype, EndpointAddress endpoint, IDispatchingContext dispctx) where T : class, ISerializable
        {
            return new TcpSubscriber<T>(prototype, endpoint, dispctx);
        }

        public IExecutor<TRequest, TResponse> CreateExecutor<TRequest, TResponse>(TRequest prototype, EndpointAddress endpoint, IDispatchingContext dispctx)
            where TRequest : class, ISerializable
            where TResponse : class, ISerializable
        {
            return new TcpExecutor<TRequest, TResponse>(prototype, endpoint, dispctx);
        }

        public IRequester<TRequest, TResponse> CreateRequester<TRequest, TResponse>(TResponse prototype, EndpointAddress endpoint, IDispatchingContext dispctx)
            where TRequest : class, ISerializable
            where TResponse : class, ISerializable
        {
            return new TcpRequester<TRequest, TResponse>(prototype, endpoint, dispctx);
        }

        public EndpointAddress[] GetDefaultEndpoints()
        {
            return _defaults.Select(a => new EndpointAddress("tcp", a)).ToArray();
        }

        /// <summary>
        /// A loopback address, or one registered by this host, reaches only this node; any other
        /// address is taken to be on the local network.
        /// </summary>
        public EndpointScope GetEndpointScope(EndpointAddress endpoint)
        {
            var address = Parse(endpoint);
            if (address == null)
                return EndpointScope.Unknown;
            return address.IsLoopback() || endpoint.NetworkNodeName == Hosting.NetworkNodeName ? EndpointScope.IntraNode : EndpointScope.IntraNetwork;
        }

        public ushort GetTransportMetric(EndpointAddress endpoint)
        {
            var address = Parse(endpoint);
            return address != null && address.IsLoopback() ? (ushort)0 : _metric;
        }

        public bool IsValid(EndpointAddress endpoint)
        {
            return Parse(endpoint) != null;
        }

        private static TCPEndpointAddress Parse(EndpointAddress endpoint)
        {
            try
            {
                return new TCPEndpointAddress(endpoint.Address);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
