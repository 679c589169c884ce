/*
 * Contract for a GPIO input source that is started and stopped and reports one channel's status
 * through an event.
 */
using System;

namespace Lanrilin.Magma.Common.Gpio.Devices
{
    public interface IGpioDevice : IDisposable
    {
        void Start();
        void Stop();
        int Channel { get; set; }
        GpioChannelStatus Status { get; }
        event EventHandler<GpioChannelStatusChangedEventArgs> OnGpioChannelStatusChanged;
    }
}
