/*
 * Logical level of one GPIO channel, with Off as 0 and On as 1.
 */
namespace Lanrilin.Magma.Playout.Devices.Interfaces
{
    public enum GpioChannelStatus
    {
        On = 1,
        Off = 0,
    }
}
