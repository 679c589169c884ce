/*
 * Disposable contract for consuming graphic output messages, with the same two handler forms.
 */
using System;
using Lanrilin.Common.Messaging.Consumer;

namespace Lanrilin.Common.Graphic.Messaging
{
    public interface IGraphicOutputConsumer : IDisposable
    {
        void Consume(IMQConsumer consumer);
        void Consume<T>(IMQConsumer<T> consumer);
    }
}
