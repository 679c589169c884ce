using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Lanrilin.Framework.ISC.Core;
using Lanrilin.Framework.ISC.Data;
using Lanrilin.Framework.ISC.Data.Types;
using Lanrilin.Framework.ISC.Messaging.Control;
using Lanrilin.Framework.ISC.Messaging.Locator;
using Lanrilin.Framework.ISC.Messaging.Runtime;
using Lanrilin.Framework.ISC.Messaging.Runtime.Connectables;
using Lanrilin.Framework.ISC.Messaging.Runtime.Services;
using Xunit;
using PointQuery = IscPeer.Program.PointQuery;

namespace Lanrilin.Tests.Isc
{
    /// <summary>
    /// The messaging jobs between this process and a peer process (tests/IscPeer) on 127.0.0.1,
    /// through the tcp messaging plug-in and the locator plug-in.
    /// </summary>
    public class MessagingTests : IscTest
    {
        private readonly MessageType _shape;
        private readonly MessageType _point;
        internal static readonly Synchronizer.Config _config = new Synchronizer.Config { TimeoutConnectionMilliseconds = 20000, TimeoutExecuteMilliseconds = 10000, TimeoutDisconnectionMilliseconds = 5000 };

        public MessagingTests()
        {
            _shape = ISCContext.Repository.GetMessageType("Lanrilin.Tests.Isc.Shape");
            _point = ISCContext.Repository.GetMessageType("Lanrilin.Tests.Isc.Point");
            // this process links first, so it relays for the peers it starts
            Assert.NotNull(ISCContext.ServiceLocator);
        }

        internal static T Take<T>(BlockingCollection<T> items, Func<T, bool> wanted)
        {
            T item;
            var deadline = DateTime.UtcNow.AddSeconds(20);
            while (items.TryTake(out item, Math.Max(0, (int)(deadline - DateTime.UtcNow).TotalMilliseconds)))
                if (wanted(item))
                    return item;
            throw new TimeoutException("nothing wanted came");
        }

        internal static void Until(Func<bool> condition)
        {
            var deadline = DateTime.UtcNow.AddSeconds(20);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < deadline, "condition not met in 20 s");
                Thread.Sleep(100);
            }
        }

        [Fact]
        public void SubscriberGetsThePeersMessagesAndReconnectsAfterThePublisherRestarts()
        {
            var names = new BlockingCollection<string>();
            using (var subscriber = new Subscriber<Message>("Tests", "ShapeNews", new[] { "red" }, new Message(_shape), null, null))
            {
                subscriber.Message += (s, e) => names.Add(e.DataPartition + " " + e.Data["name"].GetString());
                // nothing to connect to yet: it waits for the publisher's registration
                Assert.False(subscriber.Connect());
                using (new Peer("publish"))
                {
                    // the peer sends odd shapes on red, even ones on blue
                    Assert.Matches("^red shape [0-9]*[13579]$", Take(names, n => true));
                    Assert.Matches("^red shape [0-9]*[13579]$", Take(names, n => true));
                }
                Until(() => subscriber.Status.Current == ConnectableStatus.Waiting);
                while (names.TryTake(out _)) { }
                using (new Peer("publish"))
                    Take(names, n => n.StartsWith("red shape "));
                subscriber.Dispose(); // and again at the end of the using
            }
        }

        [Fact]
        public void RequesterGetsTheExecutorsReplyAndItsExceptionReply()
        {
            using (new Peer("execute"))
            using (var requester = new Requester<Message, Message>("Tests", "Resize", new Message(_point), null, null))
            using (var synchronizer = new RequesterSynchronizer<Message, Message>(requester, _config))
            {
                synchronizer.Connect(20000);
                var reply = synchronizer.Request(IscPeer.Program.Shape(_shape, "square"), 10000);
                Assert.Equal(new[] { 6, 12 }, new[] { reply["x"].GetInt(), reply["y"].GetInt() });
                var e = Assert.Throws<RemoteException>(() => synchronizer.Request(IscPeer.Program.Shape(_shape, "boom"), 10000));
                Assert.Equal("cannot resize boom", e.Message);
                Assert.Equal(RequesterStatus.Connected, requester.Status.Current);
            }
        }

        [Fact]
        public void AbortGivesUpAPendingRequestOnBothSides()
        {
            var held = new BlockingCollection<Executor<Message, Message>.Request>();
            var aborted = new BlockingCollection<Message>();
            var executor = new Executor<Message, Message>("Tests", "Hold", new Message(_shape));
            executor.RequestReceived += (s, e) => held.Add(e.Data);
            executor.Abort += (s, e) => aborted.Add(e.Data.RequestReceived);
            executor.Start();
            using (var requester = new Requester<Message, Message>("Tests", "Hold", new Message(_point), null, null))
            {
                requester.Connect();
                Until(() => requester.Status.Current == RequesterStatus.Connected);
                // a send cancelled by a RequestSending handler leaves the requester free for the next
                var cancel = true;
                requester.RequestSending += (s, e) => { e.Cancel = cancel; cancel = false; };
                requester.Request(IscPeer.Program.Shape(_shape, "cancelled"));
                Assert.Equal(RequesterStatus.Connected, requester.Status.Current);
                requester.Request(IscPeer.Program.Shape(_shape, "slow"));
                var request = Take(held, r => true);
                requester.Abort();
                Assert.Equal("slow", Take(aborted, m => true)["name"].GetString());
                Assert.False(request.Reply(IscPeer.Program.Point(_point, 1, 1)));
                Assert.Equal(RequesterStatus.Connected, requester.Status.Current);
                requester.Dispose(); // and again at the end of the using
            }
            executor.Shutdown(1000);
        }

        [Fact]
        public void QueryClientGetsItemsAndEachKindOfEnd()
        {
            var ends = new BlockingCollection<long>();
            using (new Peer("query"))
            using (var client = new QueryClient<PointQuery, Message>("Tests", "FindShape", null, new Message(_shape)))
            {
                client.End += (s, e) => ends.Add(e.Tag);
                client.Discard += (s, e) => ends.Add(e.Tag);
                Func<int, int, string[]> query = (count, ending) =>
                {
                    var q = new PointQuery();
                    q["x"].SetInt(count);
                    q["y"].SetInt(ending);
                    return QueryClientSynchronizer<PointQuery, Message>.Query(client, _config, q).Select(m => m["name"].GetString()).ToArray();
                };
                Assert.Equal(new[] { "shape 0", "shape 1", "shape 2" }, query(3, 0));
                Assert.Equal(new[] { "shape 0", "last" }, query(1, 1));
                Assert.Equal(new[] { "shape 0", "shape 1" }, query(2, 2));
                Assert.Equal(new string[0], query(0, 3));
                Assert.Equal(new long[] { -10, -20, -30, -10, -40 }, Enumerable.Range(0, 5).Select(i => Take(ends, t => true)));
                client.Dispose(); // and again at the end of the using
            }
        }

        [Fact]
        public void LocatorSharesRegistrationsFollowsActivationAndDropsADeadService()
        {
            var locator = ISCContext.ServiceLocator;
            var updates = new BlockingCollection<string>();
            locator.RegistrationUpdate += (s, e) => updates.Add(e.Registration.Subject + " " + e.Status);
            using (new Peer("execute,silent"))
            using (var requester = new Requester<Message, Message>("Tests", "Resize", new Message(_point), null, null))
            {
                var availability = new BlockingCollection<RegistrationStatus>();
                requester.Control.ServiceAvailabilityChanged += (s, e) => availability.Add(e.Data);
                Take(availability, a => a == RegistrationStatus.Registered);
                var service = locator.GetRegistrations().Single(r => r.Subject == "Resize");
                var endpoints = locator.Locate("Tests", "Resize", null, ServiceInterface.Executor);
                Assert.StartsWith("127.0.0.1:", endpoints.Single().Endpoint.Address);

                // the peer's service is told to step down and back through its control commands
                using (var controller = new Controller(locator, new Registration(locator, service), endpoints))
                {
                    controller.Connect();
                    Until(() => controller.Status.Current == ConnectableStatus.Connected);
                    controller.Deactivate();
                    Take(availability, a => a == RegistrationStatus.Deregistered);
                    Assert.Null(locator.Locate("Tests", "Resize", null, ServiceInterface.Executor));
                    controller.Activate();
                    Take(availability, a => a == RegistrationStatus.Registered);
                }

                // the peer's locator probes its services and drops the one that never answers
                Take(updates, u => u == "Silent Registered");
                Take(updates, u => u == "Silent Deregistered");
                Assert.NotNull(locator.Locate("Tests", "Resize", null, ServiceInterface.Executor));
            }
        }

        [Fact]
        public void ControlCommandsReachTheRunningService()
        {
            var locator = ISCContext.ServiceLocator;
            using (var peer = new Peer("execute"))
            {
                Until(() => locator.Locate("Tests", "Resize", null, ServiceInterface.Executor) != null);
                var registration = new Registration(locator, locator.GetRegistrations().Single(r => r.Subject == "Resize"));
                using (var controller = new Controller(locator, registration, locator.Locate("Tests", "Resize", null, ServiceInterface.Executor)))
                {
                    controller.Connect();
                    Until(() => controller.Status.Current == ConnectableStatus.Connected);
                    Assert.True(controller.Probe(0));
                    Until(() => registration.Service.Runtime != null && registration.Service.Runtime.Workload == 7);
                    controller.Deactivate();
                    peer.Expect("Resize deactivating");
                    peer.Expect("Resize deactivated");
                    controller.Activate();
                    peer.Expect("Resize activating");
                    peer.Expect("Resize activated");
                    controller.Shutdown();
                    peer.Expect("Resize shutdown");
                }
            }
        }
    }
}
