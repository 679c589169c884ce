/*
 * Service surface used to attach handlers and send messages. The three Consume overloads attach an
 * untyped consumer, a typed consumer or a consumer factory to a queue on an exchange. Publish and
 * PublishAsync send typed content with a content tag, content type, optional contract version and
 * simulation flag.
 */
using System.Threading.Tasks;
using Lanrilin.Common.Data;
using Lanrilin.Common.Logging;
using Lanrilin.Common.Messaging.Channel;
using Lanrilin.Common.Messaging.Consumer;
using Lanrilin.Common.Utilities.Serializer;
using RabbitMQ.Client;

namespace Lanrilin.Common.Messaging
{
    internal interface ILanrilinMQService
    {
        /// <summary>
        /// ConsumerBase passes several routing keys joined by commas here, after the queue has
        /// already been bound to each key.
        /// </summary>
        void Consume(IBasicProperties basicProperties, IMQConsumer consumer, string queue, string exchange,
            string routingKey);

        void Consume<T>(IBasicProperties basicProperties, IMQConsumer<T> consumer, string queue, string exchange,
            string routingKey);

        void Consume<T>(IBasicProperties basicProperties, IMQConsumerFactory<T> factory, string queue, string exchange,
            string routingKey);

        void Publish<T>(IBasicProperties basicProperties, string exchange, string routingKey, string contentTag,
            T content, string contentType, string messagingContractVersion = "", bool isSimulationMessage = false);

        Task PublishAsync<T>(IBasicProperties basicProperties, string exchange, string routingKey, string contentTag,
            T content, string contentType, string messagingContractVersion = "", bool isSimulationMessage = false);
    }
}
