/*
 * Internal wrappers that sit between the messaging base and the caller's handler. Each wrapper,
 * untyped or typed, logs the received message's UUID and timestamp and then passes the same
 * message object to the wrapped handler, adding no filtering or error handling of its own.
 */
using Lanrilin.Common.Data;
using Lanrilin.Common.Logging;
using Lanrilin.Common.Messaging.Consumer;

namespace Lanrilin.Common.Graphic.Messaging.InternalConsumers
{
    internal class Consumer : IMQConsumer
    {
        private readonly IMQConsumer _clientConsumer;

        public Consumer(IMQConsumer clientConsumer)
        {
            _clientConsumer = clientConsumer;
        }

        public void Consume(MQMessage message)
        {
            Log.Information("Message received by Graphic Messaging Package! Message id: {@UUID}. Created at: {@CreatedAt}", message.UUID, message.TimeStamp);
            _clientConsumer.Consume(message);
        }
    }

    internal class Consumer<T> : IMQConsumer<T>
    {
        private readonly IMQConsumer<T> _consumer;

        internal Consumer(IMQConsumer<T> consumer)
        {
            _consumer = consumer;
        }

        public void Consume(MQMessage<T> wrappedMessage)
        {
            // The typed message is forwarded as received, not unwrapped.
            Log.Information("Message received by Graphic Messaging Package! Message id: {@UUID}. Created at: {@CreatedAt}", wrappedMessage.UUID, wrappedMessage.TimeStamp);
            _consumer.Consume(wrappedMessage);
        }
    }
}
