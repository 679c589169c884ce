/*
 * Settings for devices read by polling: the interval, whether polling continues in the background,
 * sharing, and the owning window handle.
 */
using System;

namespace Lanrilin.Magma.Playout.Devices.Interfaces
{
    public interface IPollDevice : IDevice
    {
        bool    AllowBackgroundAcquisition  { get; set; }
        bool    IsShared                    { get; set; }
        double  PollInterval                { get; set; }
        IntPtr  ParentWindowHandle          { get; set; }        
    }
}
