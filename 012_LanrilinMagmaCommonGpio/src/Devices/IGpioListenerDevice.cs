namespace Lanrilin.Magma.Common.Gpio.Devices
{
    /// <summary>
    /// Marks a listening device by its own type T (the same pattern as BaseGpioReceiver), which is
    /// what GpioListenerUtils.Initialize takes; it asks nothing of the device.
    /// </summary>
    public interface IGpioListenerDevice<T> where T : IGpioListenerDevice<T>
    {
    }
}
