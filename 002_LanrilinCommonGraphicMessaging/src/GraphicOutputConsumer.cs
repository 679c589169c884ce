/*
 * Starts consumption of graphic output messages in the same way as the graphic consumer: the keys
 * are fixed at construction, the handler is wrapped for receipt logging, the inherited Consume is
 * started, and then the keys are logged.
 */
using System.Collections.Generic;
using Lanrilin.Common.Graphic.Messaging.InternalConsumers;
using Lanrilin.Common.Logging;
using Lanrilin.Common.Messaging.Base;
using Lanrilin.Common.Messaging.Consumer;
using Lanrilin.Common.Utilities.Configurations;

namespace Lanrilin.Common.Graphic.Messaging
{
    public class GraphicOutputConsumer : ConsumerBase, IGraphicOutputConsumer
    {
        /// <summary>
        /// Stored by reference, so later changes the caller makes to the list reach the keys each
        /// Consume call copies, but not the precomputed log string.
        /// </summary>
        private readonly List<string> _routingKeys;
        private readonly string _routingKeysWithDelimiter;

        public GraphicOutputConsumer(RabbitMQSettings rabbitMqSettings, List<string> routingKeys)
            : base(rabbitMqSettings, 5)
        {
            _routingKeys = routingKeys;
            _routingKeysWithDelimiter = MessagingBase.ResolveRoutingKeywithDelimiter(_routingKeys.ToArray());
        }

        public void Consume(IMQConsumer consumer)
        {
            Consume(new Consumer(consumer), _routingKeys.ToArray());
            Log.Information("Consumer started! Routing Key(s): {RoutingKey} ", _routingKeysWithDelimiter);
        }

        public void Consume<T>(IMQConsumer<T> consumer)
        {
            // In this typed variant the wrapper receives MQMessage<T> and forwards it unchanged.
            Consume(new Consumer<T>(consumer), _routingKeys.ToArray());
            Log.Information("Consumer started! Routing Keys(s): {RoutingKey} ", _routingKeysWithDelimiter);
        }
    }
}
