/*
 * Handler contracts invoked per delivery: untyped, typed, and a factory choosing a typed handler
 * by content tag and version.
 */
using Lanrilin.Common.Data;

namespace Lanrilin.Common.Messaging.Consumer
{
    public interface IMQConsumer
    {
        void Consume(MQMessage message);
    }

    public interface IMQConsumerFactory<T>
    {
        IMQConsumer<T> ResolveEvent(string contentTag, string messagingContractVersion);
    }

    public interface IMQConsumer<T>
    {
        void Consume(MQMessage<T> wrappedMessage);
    }
}
