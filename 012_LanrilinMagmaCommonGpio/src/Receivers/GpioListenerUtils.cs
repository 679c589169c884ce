/*
 * Offers a static generic Initialize that takes an IGpioListenerDevice<T>, where T must implement
 * that same interface for itself.
 */
using Lanrilin.Magma.Common.Gpio.Devices;

namespace Lanrilin.Magma.Common.Gpio.Receivers
{
    public static class GpioListenerUtils
    {
        public static void Initialize<T>(IGpioListenerDevice<T> gpioListener) where T : IGpioListenerDevice<T>
        {
        }
    }
}
