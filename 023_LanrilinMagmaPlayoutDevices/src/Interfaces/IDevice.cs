/*
 * Common device contract: identity from IDeviceInfo, starting and stopping acquisition, and
 * disposal.
 */
using System;

namespace Lanrilin.Magma.Playout.Devices.Interfaces
{
    public interface IDevice : IDeviceInfo, IDisposable
    {
        void StartAcquisition();
        void StopAcquisition();
    }
}
