using System;
using System.Collections.ObjectModel;
namespace Lanrilin.Magma.Playout.Devices.Interfaces
{
    /// <summary>
    /// Manages GPIO devices, also found by port name, and must be disposed.
    /// </summary>
    public interface IGpioManager : IDeviceManager<IGpio, Collection<IGpio>>, IDisposable
    {
        /// <summary>
        /// Stop all devices and start the discovery routine to find common devices.
        /// </summary>
        void Refresh();

        /// <summary>
        /// Provides the amount of devices included into collection
        /// </summary>
        int GetDevicesCount();

        /// <summary>
        /// Builds the device from a type name, port and parameters string and returns it.
        /// </summary>
        IGpio AddDevice( string deviceType, string portName, string parameters );
        /// <summary>
        /// Adds a device that already exists and returns it.
        /// </summary>
        IGpio AddDevice( IGpio gpioDevice );
        IGpio FindByPort( string portName );
    }
}
