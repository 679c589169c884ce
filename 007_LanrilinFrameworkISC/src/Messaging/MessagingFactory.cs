/*
 * Resolves messaging providers by name from the plugin loader's "messaging" category. It forwards
 * the creation of publishers, subscribers, executors and requesters to the provider named in the
 * endpoint. Each Create method checks its arguments and then looks the provider up again on every
 * call. The default endpoint list is gathered from all obtainable providers once, under a lock,
 * and reused afterwards.
 */
using System;
using Lanrilin.Framework.ISC.Core;
using Lanrilin.Framework.ISC.Core.Loaders;
using Lanrilin.Framework.ISC.Core.Threading;
using Lanrilin.Framework.ISC.Messaging;
using System.Collections.Generic;

namespace Lanrilin.Framework.ISC.Messaging
{
    public static class MessagingFactory
    {
        private static EndpointAddress[] _defaults = null;
        private static object syncObj = new object();

        private static void ValidateParameters(EndpointAddress endpoint, object prototype)
        {
            if (endpoint == null)
            {
                throw new ArgumentNullException("endpoint");
            }

            if (prototype == null)
            {
                throw new ArgumentNullException("prototype");
            }
        }

        /// <summary>
        /// The plugin's factory object must implement IMessagingProvider, or the cast throws
        /// InvalidCastException.
        /// </summary>
        public static IMessagingProvider GetProvider(string type)
        {
            return (IMessagingProvider)PluginLoader.GetFactory("messaging", type);
        }

        public static EndpointAddress[] DefaultEndpoints
        {
            get
            {
                lock (syncObj)
                {
                    // Built once under syncObj, so concurrent first readers don't each scan the
                    // plugins. Later calls return the same array instance, so a caller that
                    // changes its elements affects every caller. Providers whose factory can't be
                    // obtained are skipped, and with none of them the cached result is an empty
                    // array.
                    if (_defaults == null)
                    {
                        var defaultEndpoints = new List<EndpointAddress>();
                        foreach (var provider in PluginLoader.GetProvidersNames("messaging"))
                        {
                            object po;
                            if (PluginLoader.TryGetFactory("messaging", provider, out po))
                            {
                                defaultEndpoints.AddRange(((IMessagingProvider)po).GetDefaultEndpoints());
                            }
                        }

                        _defaults = defaultEndpoints.ToArray();
                    }

                    return _defaults;
                }
            }
        }

        public static IPublisher<T> CreatePublisher<T>(EndpointAddress endpoint, IDispatchingContext dispctx) 
            where T : class, ISerializable
        {
            // Publishers take no prototype, so a placeholder object passes the prototype check and
            // only the endpoint is validated.
            ValidateParameters(endpoint, new object());
            return GetProvider(endpoint.ProviderName).CreatePublisher<T>(endpoint, dispctx);
        }

        /// <summary>
        /// A null prototype is rejected before the provider is looked up; otherwise it is passed to
        /// the provider along with the endpoint.
        /// </summary>
        public static ISubscriber<T> CreateSubscriber<T>(T prototype, EndpointAddress endpoint, IDispatchingContext dispctx) 
            where T : class, ISerializable
        {
            ValidateParameters(endpoint, prototype);
            return GetProvider(endpoint.ProviderName).CreateSubscriber(prototype, endpoint, dispctx);
        }

        public static IExecutor<TRequest, TResponse> CreateExecutor<TRequest, TResponse>(TRequest prototype, EndpointAddress endpoint, IDispatchingContext dispctx) 
            where TRequest : class, ISerializable
            where TResponse : class, ISerializable
        {
            ValidateParameters(endpoint, prototype);
            return GetProvider(endpoint.ProviderName).CreateExecutor<TRequest, TResponse>(prototype, endpoint, dispctx);
        }

        public static IRequester<TRequest, TResponse> CreateRequester<TRequest, TResponse>(TResponse prototype, EndpointAddress endpoint, IDispatchingContext dispctx) 
            where TRequest : class, ISerializable
            where TResponse : class, ISerializable
        {
            ValidateParameters(endpoint, prototype);
            return GetProvider(endpoint.ProviderName).CreateRequester<TRequest, TResponse>(prototype, endpoint, dispctx);
        }

    }
}
