/*
 * Lets a subclass attach a message handler to one queue. Each Consume call opens a new consumer
 * channel, declares the queue and binds it to the exchange once per routing key. It then wraps
 * that channel in a LanrilinMQService and hands the service the handler along with the routing
 * keys joined by commas. The queue name is fixed at construction, so every Consume on one instance
 * targets the same queue.
 */
using System;
using Lanrilin.Common.Messaging.Consumer;
using Lanrilin.Common.Utilities.Configurations;
using RabbitMQ.Client;
using RabbitMQ.Client.Framing;

namespace Lanrilin.Common.Messaging.Base
{
    public abstract class ConsumerBase : MessagingBase
    {
        private readonly string _queueName;
        private readonly int _networkTimeoutSec;

        protected ConsumerBase(RabbitMQSettings rabbitMqSettings, int networkTimeoutSec = 5) : base(rabbitMqSettings)
        {
            // Resolved once per instance. With an auto-delete queue the name carries a UTC tick
            // suffix, so instances built at different ticks get different queue names.
            _queueName = ResolveQueueName();
            // Passed on as the connection's recovery interval, but only if this instance is the
            // first to create that shared connection.
            _networkTimeoutSec = networkTimeoutSec;
        }

        protected void Consume(IMQConsumer consumer, params string[] routingKeys)
        {
            Action<ILanrilinMQService, string> action = delegate(ILanrilinMQService service, string routingKeysWithDelimiter)
            {
                service.Consume(new BasicProperties(), consumer, _queueName, MQSettings.ExchangeName, routingKeysWithDelimiter);
            };
            Consume(action, routingKeys);
        }

        protected void Consume<T>(IMQConsumer<T> consumer, params string[] routingKeys)
        {
            Action<ILanrilinMQService, string> action = delegate(ILanrilinMQService service, string routingKeysWithDelimiter)
            {
                service.Consume(new BasicProperties(), consumer, _queueName, MQSettings.ExchangeName,
                    routingKeysWithDelimiter);
            };
            Consume(action, routingKeys);
        }

        protected void Consume<T>(IMQConsumerFactory<T> consumer, params string[] routingKeys)
        {
            Action<ILanrilinMQService, string> action = delegate(ILanrilinMQService service, string routingKeysWithDelimiter)
            {
                service.Consume(new BasicProperties(), consumer, _queueName, MQSettings.ExchangeName,
                    routingKeysWithDelimiter);
            };
            Consume(action, routingKeys);
        }

        /// <summary>
        /// The channel is created before the action runs, so the queue already exists and is bound
        /// to every key when consuming starts. Example: keys "a.b" and "c" give two bindings and
        /// the service receives "a.b,c".
        /// </summary>
        private void Consume(Action<ILanrilinMQService, string> action, params string[] routingKeys)
        {
            var lanrilinMQService = CreateConsumeService(routingKeys);
            action(lanrilinMQService, ResolveRoutingKeywithDelimiter(routingKeys));
        }

        private LanrilinMQService CreateConsumeService(params string[] routingKeys)
        {
            var channel = CreateConsumeChannel(_networkTimeoutSec, _queueName, routingKeys);
            return CreateService(channel);
        }
    }
}
