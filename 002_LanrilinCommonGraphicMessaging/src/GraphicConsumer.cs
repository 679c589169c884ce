/*
 * Starts consumption of graphic messages for a fixed set of routing keys given at construction.
 * Each Consume call wraps the handler in an internal logging consumer, passes it with the keys to
 * the inherited Consume, then logs the keys as one delimited string.
 */
using System.Collections.Generic;
using Lanrilin.Common.Graphic.Messaging.InternalConsumers;
using Lanrilin.Common.Logging;
using Lanrilin.Common.Messaging.Base;
using Lanrilin.Common.Messaging.Consumer;
using Lanrilin.Common.Utilities.Configurations;

namespace Lanrilin.Common.Graphic.Messaging
{
    public class GraphicConsumer : ConsumerBase, IGraphicConsumer
    {
        private readonly List<string> _routingKeys;
        /// <summary>
        /// Built once and used only for log text; a null key list fails here, at ToArray.
        /// </summary>
        private readonly string _routingKeysWithDelimiter;

        public GraphicConsumer(RabbitMQSettings rabbitMqSettings, List<string> routingKeys)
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
            Consume(new Consumer<T>(consumer), _routingKeys.ToArray());
            Log.Information("Consumer started! Routing Keys(s): {RoutingKey} ", _routingKeysWithDelimiter);
        }
    }
}
