using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Lanrilin.Common.Data;
using Lanrilin.Common.Messaging;
using Lanrilin.Common.Messaging.Consumer;
using Lanrilin.Common.Utilities;
using RabbitMQ.Client;
using Xunit;

namespace Lanrilin.Tests.Messaging
{
    /// <summary>
    /// The envelope service on a channel of the broker on 127.0.0.1, publishing through the default
    /// exchange to a fresh server-named queue.
    /// </summary>
    public class LanrilinMQServiceTests : IDisposable
    {
        public class Payload { public string Text { get; set; } }

        /// <summary>Collects what it is given; throws the first Failures times.</summary>
        internal class Inbox<T> : IMQConsumer<T>, IMQConsumer
        {
            public readonly BlockingCollection<object> Got = new BlockingCollection<object>();
            public int Failures;

            public void Consume(MQMessage<T> m) => Take(m);
            public void Consume(MQMessage m) => Take(m);

            private void Take(object m)
            {
                Got.Add(m);
                if (Failures-- > 0) throw new InvalidOperationException("consumer fails");
            }

            public M Next<M>(int ms = 10000) where M : class => Got.TryTake(out var m, ms) ? (M)m : null;
        }

        private class Factory : IMQConsumerFactory<Payload>
        {
            public readonly Dictionary<string, Inbox<Payload>> ByTag = new Dictionary<string, Inbox<Payload>>
            { { "a", new Inbox<Payload>() }, { "b", new Inbox<Payload>() } };

            public IMQConsumer<Payload> ResolveEvent(string contentTag, string version) => ByTag[contentTag];
        }

        private readonly IConnection _connection;
        private readonly IModel _channel;
        private readonly string _queue;
        private readonly LanrilinMQService _service;

        public LanrilinMQServiceTests()
        {
            var s = AppSettings.GetRabbitMqSettings("graphicConnection", "tests");
            _connection = new ConnectionFactory { Uri = new Uri(s.Host), UserName = s.UserName, Password = s.Password }.CreateConnection();
            _channel = _connection.CreateModel();
            _queue = _channel.QueueDeclare().QueueName;
            _service = new LanrilinMQService(_channel, "tests", new Uri(s.Host));
        }

        public void Dispose() => _connection.Close();

        private IBasicProperties Props() => _channel.CreateBasicProperties();

        [Fact]
        public void PublishedEnvelope_ReachesTheConsumerChosenByContentTag()
        {
            var factory = new Factory();
            _service.Consume(Props(), factory, _queue, "", _queue);
            _service.PublishAsync(Props(), "", _queue, "b", new Payload { Text = "hello" }, "Greeting", "2.0").Wait();

            var m = factory.ByTag["b"].Next<MQMessage<Payload>>();
            Assert.Equal(("hello", "Greeting", "b", "2.0", "tests", _queue), (m.Content.Text, m.ContentType, m.ContentTag, m.MessagingContractVersion, m.SourceAppKey, m.RoutingKey));
            Assert.NotEqual(Guid.Empty, m.UUID);
            Assert.NotEmpty(m.SourceHostInformations["HostName"]);
            Assert.Empty(factory.ByTag["a"].Got);
        }

        [Fact]
        public void ConsumerThatThrows_GetsTheMessageAgain()
        {
            var inbox = new Inbox<string> { Failures = 1 };
            _service.Consume(Props(), (IMQConsumer)inbox, _queue, "", _queue);
            _service.Publish(Props(), "", _queue, "", new Payload { Text = "again" }, "Greeting");

            var first = inbox.Next<MQMessage>();
            var second = inbox.Next<MQMessage>();
            Assert.Equal(first.UUID, second.UUID);
            Assert.Equal("{\"Text\":\"again\"}", second.Content);
        }

        [Fact]
        public void UnreadableMessage_IsDropped()
        {
            var inbox = new Inbox<Payload>();
            _service.Consume(Props(), (IMQConsumer<Payload>)inbox, _queue, "", _queue);
            _service.PublishRaw(Props(), "", _queue, "not an envelope");
            _service.Publish(Props(), "", _queue, "", new Payload { Text = "next" }, "Greeting");

            // Prefetch is 1: the next message arrives only once the unreadable one is acked.
            Assert.Equal("next", inbox.Next<MQMessage<Payload>>().Content.Text);
            Assert.Null(inbox.Next<MQMessage<Payload>>(500));
        }
    }
}
