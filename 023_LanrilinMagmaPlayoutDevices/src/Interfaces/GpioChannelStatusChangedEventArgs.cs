/*
 * Carries the details of a single GPIO channel change; the port is fixed at construction, and the
 * other fields are filled in afterwards.
 */
using System;

namespace Lanrilin.Magma.Playout.Devices.Interfaces
 
{
    public class GpioChannelStatusChangedEventArgs : EventArgs
    {
        public GpioChannelStatusChangedEventArgs(string portName)
        {
            this.Port = portName;
        }
        /// <summary>
        /// Defaults to an empty string rather than null until a sender assigns it.
        /// </summary>
        public string Owner = "";

        public string Port { get; }

        public GpioChannelDirection ChannelDirection { get; set; }

        public int Wire { get; set; }

        public GpioChannelStatus NewStatus { get; set; }

    }
}
