using System.Linq;
using Lanrilin.Framework.ISC.Messaging.Runtime;
using Lanrilin.Framework.ISC.Messaging.Runtime.Services;
using Lanrilin.Framework.ISC.Messaging.Runtime.Services.Statistics;
using Xunit;
using Monitors = Lanrilin.Framework.Monitoring.MonitoringSystem;

namespace Lanrilin.Tests.Isc
{
    public class MonitoringTests : IscTest
    {
        [Fact]
        public void MonitorableMembersOfAStartedPublisherAreExposed()
        {
            var publisher = new Publisher<ServiceRuntimeInformation>("Tests", "Load");
            publisher.Start();
            // no subscriber: counted as sent, handed to nobody
            Assert.Equal(0, publisher.Send(new ServiceRuntimeInformation { Workload = 5 }));

            var exposed = Monitors.Get("Publisher").Single(m => m.Target == publisher).Read();
            Assert.Equal(publisher.Name, exposed["Name"]);
            Assert.Equal(ServiceStatus.Active, ((Status<ServiceStatus>)exposed["Status"]).Current);
            Assert.Equal(1, ((PublisherStatistics)exposed["Statistics"]).MessageSentCount);

            publisher.Shutdown(1000);
            Assert.DoesNotContain(Monitors.Get("Publisher"), m => m.Target == publisher);
        }
    }
}
