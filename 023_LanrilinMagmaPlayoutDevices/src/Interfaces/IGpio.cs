using System;

namespace Lanrilin.Magma.Playout.Devices.Interfaces
{
    public interface IGpio : IDevice
    {
        event EventHandler<GpioChannelStatusChangedEventArgs> InputChannelStatusChanged;
        event EventHandler<GpioChannelStatusChangedEventArgs> OutputChannelStatusChanged;
        event EventHandler<GpioDeviceStatusChangedEventArgs> DeviceStatusChanged;
        /// <summary>
        /// The parameters string is passed through as is; its format is left to each device.
        /// </summary>
        void Init(string parameters);
        GpioDeviceStatus DeviceStatus { get; }

        /// <summary>
        /// Set the output channel value to On or Off
        /// </summary>
        /// <param name="outputChannelIndex">Channel index</param>
        /// <param name="newValue">On or Off</param>
        void ChannelOutputSet(int outputChannelIndex, GpioChannelStatus newValue);

        /// <summary>
        /// Pulse an output channel
        /// </summary>
        /// <param name="outputChannelIndex">Channel index</param>
        void ChannelOutputPulse(int outputChannelIndex);        

        /// <summary>
        /// Raised when an output command has finished, kept apart from the call that issued it.
        /// </summary>
        event EventHandler<OutputCommandCompletedEventArgs> OutputCommandCompleted;
        
        GpioChannelStatus ChannelOutputGet(int outputChannelIndex);
        GpioChannelStatus ChannelInputGet(int inputChannelIndex);
        /// <summary>
        /// A TimeSpan here, whereas IPollDevice uses a double for its interval.
        /// </summary>
        TimeSpan PollingInterval { get; set; }        
    }
    

    /// <summary>
    /// On is zero here, unlike GpioChannelStatus where Off is zero; convert by name, not by number.
    /// </summary>
    public enum OutputCommands
    {
        On = 0,
        Off = 1,
        Pulse = 2,
    }

}
