using System.Collections.Concurrent;
using System.Linq;
using Lanrilin.Framework.ISC.Core;
using Lanrilin.Framework.ISC.Data;
using Lanrilin.Framework.ISC.Data.Collections;
using Lanrilin.Framework.ISC.Data.Collections.Command;
using Lanrilin.Framework.ISC.Data.Collections.Remote;
using Lanrilin.Framework.ISC.Data.Shared;
using Lanrilin.Framework.ISC.Messaging;
using Lanrilin.Framework.ISC.Messaging.Runtime.Connectables;
using Lanrilin.Framework.ISC.Data.Collections.Structure;
using Lanrilin.Framework.ISC.Data.Types;
using Xunit;
using static Lanrilin.Tests.Isc.MessagingTests;

namespace Lanrilin.Tests.Isc
{
    /// <summary>
    /// The collection jobs on the "memory" storage plug-in: a local set, and between this process
    /// and a peer (tests/IscPeer) on 127.0.0.1.
    /// </summary>
    public class CollectionTests : IscTest
    {
        private readonly MessageType _shape;
        private readonly CollectionDefinition _definition;

        public CollectionTests()
        {
            _shape = ISCContext.Repository.GetMessageType("Lanrilin.Tests.Isc.Shape");
            _definition = new CollectionDefinition((ServiceMessagesetType)ISCContext.Repository.GetServiceType("Lanrilin.Tests.Isc.Shapes"));
        }

        private Message Shape(string name, int color, double? weight = null)
        {
            var shape = IscPeer.Program.Shape(_shape, name);
            shape["color"].SetInt(color);
            shape["weight"].SetNullableDouble(weight);
            return shape;
        }

        private static string Text(Message shape)
        {
            return shape["name"].GetString() + (shape["weight"].GetNullableDouble() == null ? "" : "=" + shape["weight"].GetNullableDouble());
        }

        [Fact]
        public void AMessageWithArrayFieldsPrints()
        {
            var shape = Shape("a", 1);
            shape["data"].Value = new byte[] { 1, 2 };
            var text = shape.ToString();
            Assert.Contains("data = ['1','2']", text);
            Assert.Contains("corners = null", text);
        }

        [Fact]
        public void LocalSetKeepsItemsByKeyRaisesChangesAndAnswersQueries()
        {
            using (var set = new RemotableSet<Message>(_definition, "memory", "Shapes.local", true, null, null))
            {
                var changes = new BlockingCollection<string>();
                set.CollectionChanged += (s, e) => changes.Add(string.Format("{0} {1} {2}", e.Operation, Text(e.NewItem ?? e.OldItem), e.Partition));
                set.Add(Shape("a", 1));
                set.Add(Shape("b", 4));
                set.Set(Shape("c", 4));
                Assert.True(set.Update(Shape("b", 4), Shape("b", 4, 2.5)));
                Assert.True(set.Remove(Shape("a", 1)));
                Assert.False(set.Remove(Shape("a", 1)));
                Assert.Equal(new[] { "Add a 1", "Add b 4", "Add c 4", "Replace b=2.5 4", "Remove a 1" }, Enumerable.Range(0, 5).Select(i => Take(changes, c => true)));
                Assert.Equal(2, set.Count);
                Assert.Equal("b=2.5", Text(set.GetItem(Shape("b", 0))));
                Assert.Equal(new[] { "c", "b=2.5" }, set.Query(new CollectionQuery("WHERE name > a ORDER BY name DESC LIMIT 0,9")).Select(Text));
                // a soft removal keeps the item stored, out of sight
                Assert.True(set.SoftRemove(Shape("c", 0)));
                Assert.Equal(new[] { "b=2.5" }, set.Select(Text));
                Assert.Equal(1, set.Count);
                // a change that a synchronous handler cancels is not made
                set.NotificationMode = CollectionNotificationMode.Synchronous;
                set.CollectionChanging += (s, e) => e.Cancel = true;
                set.Add(Shape("d", 1));
                Assert.False(set.Contains(Shape("d", 1)));
            }
        }

        [Fact]
        public void AlignedSetMirrorsThePeersObservedSetAndAlignsAgainAfterTheLinkReturns()
        {
            var events = new BlockingCollection<string>();
            using (var aligned = new AlignedSet<Message>(_definition, "Tests", "Shapes", null, "memory", null, true))
            {
                aligned.SynchronizationEnd += (s, e) => events.Add("aligned");
                aligned.Disconnected += (s, e) => events.Add("disconnected");
                aligned.CollectionChanged += (s, e) => events.Add(e.Operation + " " + Text(e.NewItem ?? e.OldItem));
                // nothing to align with yet: it waits for the peer's registration
                Assert.False(aligned.Connect());
                using (new Peer("observe"))
                {
                    Take(events, e => e == "aligned");
                    Take(events, e => e == "Add shape 9");
                    // the peer pauses its set at shape 10 and starts it again at shape 12
                    Take(events, e => e == "disconnected");
                    Assert.False(aligned.Contains(Shape("shape 10", 0)));
                    Take(events, e => e == "aligned");
                    Assert.True(aligned.Contains(Shape("shape 10", 0)) && aligned.Contains(Shape("shape 11", 0)));
                    Take(events, e => e == "Add shape 13");
                }
            }
        }

        [Fact]
        public void SharedSetsOfTwoWritersResolveAConflictingUpdateForTheMoreRelevant()
        {
            var resolved = new BlockingCollection<ConflictResolvedEventArgs<SharedCollectionCommand<Message>>>();
            var attached = new BlockingCollection<string>();
            var shared = new SharedObservedSet<Message>(_definition, "Tests", "SharedShapes", null, "memory", null, true, (EndpointAddress[])null);
            shared.ConflictResolved += (s, e) => resolved.Add(e);
            shared.SharedAttached += (s, e) => attached.Add(e.Relevance);
            var aligned = new BlockingCollection<string>();
            shared.AlignmentEnd += (s, e) => aligned.Add(e.EventPartition);
            shared.Start("a");
            using (new Peer("share"))
            {
                Take(attached, r => r == "b");
                // once aligned from the peer, so that no alignment conflict (decided by time) comes first
                Take(aligned, p => p == "b");
                // the peer ("b", more relevant) sets the contested shape every 10 ms: this
                // writer sets it too until an update of each meets
                ConflictResolvedEventArgs<SharedCollectionCommand<Message>> conflict;
                for (var w = -1; !resolved.TryTake(out conflict, 20); w--)
                {
                    Assert.True(w > -1000, "no conflict");
                    shared.Set(Shape("contested", 0, w));
                }
                Assert.Equal("b", conflict.Winner.Relevance);
                Assert.True(conflict.Winner.Signal.Item["weight"].GetNullableDouble() > 0);
                Assert.True(conflict.Loser.Signal.Item["weight"].GetNullableDouble() < 0);
            }
            shared.Shutdown(1000);
        }

        [Fact]
        public void RemoteCommandsAreExecutedByThePeersSet()
        {
            using (var peer = new Peer("receive"))
            using (var remote = new CollectionRemote<Message>(_definition, "Tests", "RemoteShapes", null, new Message(_shape)))
            using (var sync = new CollectionRemoteSynchronizer<Message>(remote, _config))
            {
                sync.Connect(20000);
                sync.Add(Shape("a", 1), 10000);
                sync.Add(Shape("b", 4), 10000);
                Assert.True(sync.Update(Shape("b", 4), Shape("b", 4, 2.5), 10000));
                Assert.True(sync.Remove(Shape("a", 1), 10000));
                Assert.False(sync.Remove(Shape("a", 1), 10000));
                peer.Expect("Add a");
                peer.Expect("Replace b");
                peer.Expect("Remove a");
                Assert.Equal(new[] { "b=2.5" }, sync.Query(new CollectionQuery("WHERE name > a ORDER BY name LIMIT 0,9"), 10000).Select(Text));
            }
        }

        [Fact]
        public void DefinitionRepositoryFindsADefinitionOnThePeer()
        {
            using (var peer = new Peer("observe"))
            {
                // the peer's observed set has started, with its definition registered
                peer.Expect("set shape 1");
                var repository = new CollectionDefinitionRepository();
                CollectionDefinition found = null;
                // until the peer's repository is known here, only this one answers (nothing)
                Until(() =>
                {
                    var answers = new BlockingCollection<CollectionDefinition>();
                    repository.RetrieveCollectionDefinition("Tests", "Shapes", null, d => answers.Add(d));
                    return (found = Take(answers, d => true)) != null;
                });
                Assert.True(_definition.Compatible(found));
            }
        }
    }
}
