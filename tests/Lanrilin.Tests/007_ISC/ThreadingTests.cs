using System;
using System.Collections.Concurrent;
using System.Threading;
using Lanrilin.Framework.ISC.Core.Threading;
using Xunit;

namespace Lanrilin.Tests.Isc
{
    public class ThreadingTests
    {
        private class Item : ICloneable
        {
            public int N;
            public object Clone() { return new Item { N = N }; }
        }

        public ThreadingTests()
        {
            LoggingFixture.Ensure();
        }

        [Fact]
        public void DispatchersDeliverInOrderOnTheirThreads()
        {
            var calls = new ConcurrentQueue<Tuple<int, Thread>>();
            using (var context = new ImplicitDispatcher("Test", 2))
            {
                var dispatcher = new EventDispatcher<Item>(i => calls.Enqueue(Tuple.Create(i.N, Thread.CurrentThread)), null);
                context.AddDispatcher(dispatcher);
                for (var n = 0; n < 20; n++)
                    dispatcher.Post(new Item { N = n });
                // Shutdown waits until every posted event has been delivered.
                Assert.True(dispatcher.Shutdown(5000));
                Assert.Throws<ObjectDisposedException>(() => dispatcher.Post(new Item()));
            }
            Assert.Equal(20, calls.Count);
            var expected = 0;
            foreach (var call in calls)
            {
                Assert.Equal(expected++, call.Item1);
                Assert.StartsWith("DispatcherConsumer_Test_", call.Item2.Name);
            }

            // Without a dispatcher, the forwarder raises the event on the caller's thread.
            Thread raisedOn = null;
            EventForwarder.Forward<EventArgs>(null, (s, e) => raisedOn = Thread.CurrentThread, this, EventArgs.Empty);
            Assert.Same(Thread.CurrentThread, raisedOn);
        }
    }
}
