using System;
using System.Collections.Generic;
using System.Linq;
using Lanrilin.Common.Data;
using Lanrilin.Common.Graphic.Messaging;
using Lanrilin.Common.Graphic.Messaging.Model;
using Lanrilin.Common.Messaging.Consumer;
using Lanrilin.Common.Utilities;
using Lanrilin.Common.Utilities.Configurations;
using Newtonsoft.Json;
using static Lanrilin.Tests.Messaging.LanrilinMQServiceTests;
using Xunit;

namespace Lanrilin.Tests.GraphicMessaging
{
    /// <summary>
    /// Publishers and consumers on the broker on 127.0.0.1, each test on an exchange of its own.
    /// </summary>
    public class GraphicMessagingTests
    {
        private static RabbitMQSettings Settings()
        {
            var s = AppSettings.GetRabbitMqSettings("graphicConnection", "tests");
            s.ExchangeName += "." + Guid.NewGuid().ToString("N");
            return s;
        }

        [Fact]
        public void GraphicCommands_ReachTheConsumerBoundToTheirKeys()
        {
            var s = Settings();
            var inbox = new Inbox<GraphicOutput>();
            // The first overload and PublishRaw keep the host's dots; the second (009's) removes them
            // and takes the adaptor name as its queue tag.
            using (var consumer = new GraphicConsumer(s, new List<string> { "anchor.127.0.0.1.6100.graphic.test", "anchor.127001.6100.vizrt.test" }))
            using (var publisher = new GraphicPublisher(s))
            {
                consumer.Consume((IMQConsumer)inbox);
                publisher.Publish(new GraphicMessage { GraphicCommandName = "one" }, "anchor", "127.0.0.1", "6100");
                publisher.Publish(new GraphicMessage { GraphicCommandName = "two", GraphicEngineHost = "127.0.0.1", GraphicEnginePort = "6100" }, "anchor", false, "vizrt");
                publisher.PublishRaw(new MQMessage<GraphicMessage> { ContentType = "Relayed", Content = new GraphicMessage { GraphicCommandName = "three" } },
                    "anchor", "127.0.0.1", "6100");

                var got = new[] { inbox.Next<MQMessage>(), inbox.Next<MQMessage>(), inbox.Next<MQMessage>() };
                Assert.Equal(new[] { "one:Graphic:Persistent", "two:Graphic:NonPersistent", "three:Relayed:Persistent" },
                    got.Select(m => $"{JsonConvert.DeserializeObject<GraphicMessage>(m.Content).GraphicCommandName}:{m.ContentType}:{m.MessageHeader["PersistencyStatus"]}"));
            }
        }

        [Fact]
        public void GraphicOutput_ReachesATypedConsumer()
        {
            var s = Settings();
            var inbox = new Inbox<GraphicOutput>();
            using (var consumer = new GraphicOutputConsumer(s, new List<string> { "anchor.*.6100.graphicoutput.test" }))
            using (var publisher = new GraphicOutputPublisher(s))
            {
                consumer.Consume<GraphicOutput>(inbox);
                publisher.Publish(new GraphicOutput { GraphicId = "g1", Output = new Output { Preview = new byte[] { 1, 2 } } }, "anchor", "engine", "6100");

                var m = inbox.Next<MQMessage<GraphicOutput>>();
                Assert.Equal(("GraphicOutput", "g1"), (m.ContentType, m.Content.GraphicId));
                Assert.Equal(new byte[] { 1, 2 }, m.Content.Output.Preview);
            }
        }
    }
}
