using Lanrilin.Magma.Playout.Devices.Entities;

namespace Lanrilin.Magma.Playout.Devices.Interfaces
{
    /// <summary>
    /// Handler for jog-shuttle events, named after the device.
    /// </summary>
    public delegate void JogShuttleEventHandler(object source, JogShuttleEventArgs e);

    /// <summary>
    /// Interface for the JogShuttle device
    /// </summary>
    public interface IJogShuttle : IDevice
  {
        /// <summary>
        /// Event raised by the JogShuttle
        /// </summary>
        event JogShuttleEventHandler JogShuttleEvent;        
  }
}
