/*
 * Declares the internal contract the messaging service uses to reach a RabbitMQ channel. It covers
 * publishing either a raw object or a typed MQMessage to an exchange with a routing key. It also
 * covers registering a typed consumer, an untyped consumer or a consumer factory on a queue bound
 * to an exchange and routing key.
 */
using Lanrilin.Common.Data;
using Lanrilin.Common.Messaging.Consumer;
using RabbitMQ.Client;

namespace Lanrilin.Common.Messaging.Channel
{
    abstract class AbstractChannelManager
    {
        abstract internal void PublishRaw(IBasicProperties basicProperties, string exchange, string routingKey, object message);
        abstract internal void Publish<T>(IBasicProperties basicProperties, string exchange, string routingKey, MQMessage<T> message);

        abstract internal void RegisterChannel<T>(IBasicProperties basicProperties, IMQConsumer<T> consumer, string queue, string exchange, string routingKey);
        abstract internal void RegisterChannel(IBasicProperties basicProperties, IMQConsumer consumer, string queue, string exchange, string routingKey);
        abstract internal void RegisterChannel<T>(IBasicProperties basicProperties, IMQConsumerFactory<T> factory, string queue, string exchange, string routingKey);

    }
}
