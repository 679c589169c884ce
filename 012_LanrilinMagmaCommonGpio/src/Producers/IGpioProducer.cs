/*
 * Sends a GpioMessage to listeners and is disposed when no longer needed.
 */
using System;

namespace Lanrilin.Magma.Common.Gpio.Producers
{
    public interface IGpioProducer : IDisposable
    {
        void Send(GpioMessage message);
    }
}
