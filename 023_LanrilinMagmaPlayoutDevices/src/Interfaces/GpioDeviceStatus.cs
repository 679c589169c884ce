/*
 * State of a whole GPIO device; here On is 0, unlike GpioChannelStatus.
 */
namespace Lanrilin.Magma.Playout.Devices.Interfaces
{
    public enum GpioDeviceStatus
    {
        On = 0,
        Off = 1,
        Error = 2
    }
}
