using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using Lanrilin.Magma.Playout.Core;
using Lanrilin.Magma.Playout.Core.Messaging;
using Lanrilin.Magma.Playout.Core.Messaging.Listener;
using Lanrilin.Magma.Playout.Core.Messaging.Storage;
using MessageBucketService;
using Xunit;

namespace Lanrilin.Tests.PlayoutCore
{
    public class MessageBucketTests
    {
        public MessageBucketTests()
        {
            LoggingFixture.Ensure();
        }

        private static MessageItem Item(string name) => new MessageItem { MessageType = "Test", Data = name, Graphic = new Graphic { Name = name } };

        [Fact]
        public void BucketsInMemoryOnDiskAndRemote()
        {
            string dir = Path.Combine(Path.GetTempPath(), "lanrilin-tests-" + Guid.NewGuid().ToString("N"));
            string name = "bucket-" + Guid.NewGuid().ToString("N");
            var onDisk = new FileSystemMessageBucketStorage(dir);
            onDisk.Create(name);
            using (var service = new MessageBucketServiceStandIn(0))
                foreach (var queue in new IMessageBucketQueue[] { new MemoryMessageBucketStorage(), onDisk, new RemoteMessageBucketQueue(service.Url) })
                {
                    // The service keeps its buckets in the same process-wide memory store: a name of its own.
                    string bucket = queue is RemoteMessageBucketQueue ? name + "-remote" : name;
                    queue.Queue(bucket, Item("a"));
                    queue.Queue(bucket, Item("b"));
                    Assert.Equal("a", queue.Reserve(bucket, "desk").Data);
                    Assert.Equal("a", queue.Reserve(bucket, "desk").Data);
                    Assert.Equal(new[] { "desk", null }, queue.Read(bucket).Select(m => m.NamedRequestorId));
                    Assert.Equal("a", queue.Extract(bucket, requestorid: "desk").Data);
                    Assert.Equal(new[] { "b" }, queue.ReadAsBucket(bucket).Select(g => g.Name));
                    queue.Overwrite(bucket, new MessageBucket { Item("c") });
                    Assert.Equal("c", queue.Extract(bucket).Data);
                    Assert.Null(queue.Extract(bucket));
                }
            Directory.Delete(dir, true);
        }

        private class RecordingHandler : MessageHandlerBase
        {
            public readonly BlockingCollection<MessageItem> Handled = new BlockingCollection<MessageItem>();
            public override bool CanHandleMessage(MessageItem mi, MessageListener ml, object argument) => mi.MessageType == "Test";
            public override bool ParseMessage(MessageItem mi, MessageListener ml, object argument)
            {
                Handled.Add(mi);
                return true;
            }
        }

        [Fact]
        public void ListenerHandsQueuedItemsToTheHandler()
        {
            string bucket = "listen-" + Guid.NewGuid().ToString("N");
            var queue = new MemoryMessageBucketStorage();
            var handler = new RecordingHandler();
            var dispatcher = new MessageDispatcher(null);
            dispatcher.RegisterHandler(handler);
            queue.Queue(bucket, new MessageItem { MessageType = "Other" });
            queue.Queue(bucket, Item("a"));
            using (var cancel = new CancellationTokenSource())
            {
                new MessageListener(queue, bucket, "desk", dispatcher.ListenerCallback, cancel.Token) { PollingInterval = 50 }.Start();
                Assert.True(handler.Handled.TryTake(out MessageItem handled, 5000));
                Assert.Equal("a", handled.Data);
                // The unhandled item is extracted as a failure, the handled one after its handling.
                Assert.True(SpinWait.SpinUntil(() => queue.Read(bucket).Count == 0, 5000));
                cancel.Cancel();
            }
        }
    }
}
