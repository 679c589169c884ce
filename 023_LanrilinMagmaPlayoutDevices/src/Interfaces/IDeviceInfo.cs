/*
 * Read-only identity of a device, its driver and its product, by GUID and name.
 */
using System;

namespace Lanrilin.Magma.Playout.Devices.Interfaces
{
    public interface IDeviceInfo
    {
        Guid DriverGuid { get; }
        Guid Guid { get; }
        string Name { get; }
        Guid ProductGuid { get; }
        string ProductName { get; }
    }
}
