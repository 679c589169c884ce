using System;
using System.Collections.Generic;
using System.Linq;
using Lanrilin.Framework.Configuration;
using Lanrilin.Framework.ISC.Core;
using Lanrilin.Framework.ISC.Core.Configuration;
using Lanrilin.Framework.ISC.Core.Threading;
using Lanrilin.Framework.ISC.Messaging;
using Lanrilin.Framework.ISC.Messaging.Locator;
using Lanrilin.Framework.ISC.Messaging.Runtime;
using Lanrilin.Framework.ISC.Messaging.Runtime.Services;
using Lanrilin.Framework.ISC.Messaging.Runtime.Services.Statistics;
using Xunit;
using Monitors = Lanrilin.Framework.Monitoring.MonitoringSystem;

namespace Lanrilin.Tests.Isc
{
    public class MonitoringTests : IscTest
    {
        /// <summary>
        /// Messaging plug-in "loop" for the test: its publishers listen nowhere and count what is sent.
        /// </summary>
        public class LoopProvider : IMessagingProvider
        {
            public static object GetFactoryObject(string type, string name, GenericConfiguration configuration) { return new LoopProvider(); }
            public IPublisher<T> CreatePublisher<T>(EndpointAddress endpoint, IDispatchingContext dispctx) where T : class, ISerializable { return new LoopPublisher<T>(endpoint); }
            public ISubscriber<T> CreateSubscriber<T>(T prototype, EndpointAddress endpoint, IDispatchingContext dispctx) where T : class, ISerializable { throw new NotSupportedException(); }
            public IExecutor<TRequest, TResponse> CreateExecutor<TRequest, TResponse>(TRequest prototype, EndpointAddress endpoint, IDispatchingContext dispctx) where TRequest : class, ISerializable where TResponse : class, ISerializable { throw new NotSupportedException(); }
            public IRequester<TRequest, TResponse> CreateRequester<TRequest, TResponse>(TResponse prototype, EndpointAddress endpoint, IDispatchingContext dispctx) where TRequest : class, ISerializable where TResponse : class, ISerializable { throw new NotSupportedException(); }
            public EndpointAddress[] GetDefaultEndpoints() { return new EndpointAddress[0]; }
            public EndpointScope GetEndpointScope(EndpointAddress endpoint) { return EndpointScope.IntraProcess; }
            public ushort GetTransportMetric(EndpointAddress endpoint) { return 0; }
            public bool IsValid(EndpointAddress endpoint) { return true; }
        }

        private class LoopPublisher<T> : IPublisher<T> where T : ISerializable
        {
            private readonly EndpointAddress _endpoint;
            public LoopPublisher(EndpointAddress endpoint) { _endpoint = endpoint; }
            public event EventHandler<CancelMessagingEventArgs<EndpointAddress>> AcceptingConnection { add { } remove { } }
            public event EventHandler<MessagingEventArgs<Exception>> Error { add { } remove { } }
            public event EventHandler<CancelMessagingEventArgs<T>> Sending;
            public EndpointAddress[] Start() { return new[] { _endpoint }; }
            public int Send(T message) { Sending(this, new CancelMessagingEventArgs<T>(message, message.Serialize().Length)); return 1; }
            public bool Shutdown(int timeout, bool waitForCompletion = true) { return true; }
            public void DisconnectAll() { }
            public void Dispose() { }
        }

        /// <summary>
        /// A locator that registers nothing (a service then runs unregistered).
        /// </summary>
        private class NoLocator : ILocator
        {
            public string Node { get { return "test"; } }
            public List<string> AddressBlackList { get; set; }
            public event EventHandler<RegistrationChangedEventArgs<ServiceInformation>> RegistrationUpdate { add { } remove { } }
            public IEnumerable<ServiceInformation> GetRegistrations() { return new ServiceInformation[0]; }
            public IEnumerable<ServiceInformation> GetInternalRegistrations() { return new ServiceInformation[0]; }
            public ServiceEndpoint[] Locate(string scope, string subject, string[] partitions, ServiceInterface interfaces) { return new ServiceEndpoint[0]; }
            public ServiceEndpoint[] LocateAll(string scope, string subject, string[] partitions, ServiceInterface interfaces) { return new ServiceEndpoint[0]; }
            public IRegistration Activate(IRegistration registration) { return registration; }
            public IRegistration Deactivate(IRegistration registration) { return registration; }
            public void Deregister(IRegistration registration) { }
            public IRegistration Register(ServiceInformation service) { return null; }
            public void Dispose() { }
        }

        [Fact]
        public void MonitorableMembersOfAStartedPublisherAreExposed()
        {
            ISCContext.Application.Plugins["messaging"] = new Dictionary<string, Application.PluginConfiguration>
            {
                { "loop", Application.PluginConfiguration.Create("messaging", "loop", typeof(LoopProvider).Assembly.Location, typeof(LoopProvider).FullName, null) }
            };
            var publisher = new Publisher<ServiceRuntimeInformation>("Tests", "Load", endpoints: new[] { new EndpointAddress("loop", "nowhere") }, locator: new NoLocator());
            publisher.Start();
            Assert.Equal(1, publisher.Send(new ServiceRuntimeInformation { Workload = 5 }));

            var exposed = Monitors.Get("Publisher").Single(m => m.Target == publisher).Read();
            Assert.Equal(publisher.Name, exposed["Name"]);
            Assert.Equal(ServiceStatus.Active, ((Status<ServiceStatus>)exposed["Status"]).Current);
            Assert.Equal(1, ((PublisherStatistics)exposed["Statistics"]).MessageSentCount);

            publisher.Shutdown(1000);
            Assert.DoesNotContain(Monitors.Get("Publisher"), m => m.Target == publisher);
        }
    }
}
