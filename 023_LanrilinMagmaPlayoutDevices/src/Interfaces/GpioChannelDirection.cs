/*
 * Tells whether a GPIO channel reads a signal or drives one.
 */
namespace Lanrilin.Magma.Playout.Devices.Interfaces
{
    public enum GpioChannelDirection
    {
        Input = 0,
        Output = 1
    }
}
