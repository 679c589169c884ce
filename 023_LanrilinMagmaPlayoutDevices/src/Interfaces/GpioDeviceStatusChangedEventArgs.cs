/*
 * Event data for a GPIO device status change, giving the port, the new status and any exception
 * involved.
 */
using System;

namespace Lanrilin.Magma.Playout.Devices.Interfaces
{
    public class GpioDeviceStatusChangedEventArgs : EventArgs
    {
        public string Port { get; set; }

        public GpioDeviceStatus NewStatus { get; set; }

        public Exception Error { get; set; }
    }
}
