using System;

namespace Lanrilin.Magma.Playout.Devices.Entities
{
    /// <summary>
    /// Enum that indicates the type of device attached to the JogShuttle
    /// </summary>
    internal enum JogShuttleDeviceIndex
    {
        /// <summary>
        /// Primary device
        /// </summary>
        Primary = 1,
        /// <summary>
        /// Secondary device
        /// </summary>
        Secondary = 2
    }

    /// <summary>
    /// Outcome of starting a jog-shuttle; Ok is zero and every other value is an error.
    /// </summary>
    public enum JogShuttleStartResult
    {
        Ok = 0,
        InvalidParametersError = 1,
        DriverNotFoundError = 2,
        /// <summary>
        /// Returned when the device is already registered.
        /// </summary>
        AlreadyRegisteredError = 3,
        SDKNotFoundError = 4,
        UnknownError = 5

    }
}
