/*
 * Disposable contract for starting consumption of graphic messages with an untyped or a typed
 * handler.
 */
using System;
using Lanrilin.Common.Messaging.Consumer;

namespace Lanrilin.Common.Graphic.Messaging
{
    public interface IGraphicConsumer : IDisposable
    {
        void Consume(IMQConsumer consumer);
        void Consume<T>(IMQConsumer<T> consumer);

    }
}
