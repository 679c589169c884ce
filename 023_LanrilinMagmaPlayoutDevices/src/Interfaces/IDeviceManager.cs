/*
 * Lookup over devices of type T held in collection type K: a GUID yields one device, while a name
 * yields a collection.
 */
using System;
using System.Collections.ObjectModel;

namespace Lanrilin.Magma.Playout.Devices.Interfaces
{
    public interface IDeviceManager<T, K> where T : IDevice where K : Collection<T>
    {
        K GetAvailableDevices();
        T Find(Guid guid);
        K Find(string name);
    }
}
