/*
 * A receiver names its channel, its source device, and the action run on status changes.
 */
using Lanrilin.Magma.Common.Gpio.Devices;

namespace Lanrilin.Magma.Common.Gpio.Receivers
{
    public interface IGpioReceiver
    {
        int Channel { get; }
        void Execute(GpioChannelStatus status);
        IGpioDevice GetDevice();
    }
}
