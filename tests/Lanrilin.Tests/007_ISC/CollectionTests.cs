using System.Collections.Concurrent;
using System.Linq;
using Lanrilin.Framework.ISC.Core;
using Lanrilin.Framework.ISC.Data;
using Lanrilin.Framework.ISC.Data.Collections;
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
            }
        }
    }
}
