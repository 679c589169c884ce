/*
 * Carries a channel number and its new status to OnGpioChannelStatusChanged handlers; the
 * constructor rejects channels outside 0 to 255, the range of GpioMessage's byte channel.
 */
using System;

namespace Lanrilin.Magma.Common.Gpio
{
    public class GpioChannelStatusChangedEventArgs : EventArgs
    {
        public int Channel { get; }
        public GpioChannelStatus ChannelStatus { get; }

        public GpioChannelStatusChangedEventArgs(int channel, GpioChannelStatus status)
        {
            if (channel < 0 || channel > 255) throw new ArgumentException($"channel {channel} value is invalid. Must be in range [0,255]");
            Channel = channel;
            ChannelStatus = status;
        }
    }
}
