using System.Collections.ObjectModel;

namespace Lanrilin.Magma.Playout.Devices.Interfaces
{
    /// <summary>
    /// Finds the jog-shuttles attached to this computer.
    /// </summary>
    public interface IJogShuttleManager : IDeviceManager<IJogShuttle, Collection<IJogShuttle>>
    {
    }
}
