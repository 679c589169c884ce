using System;
using System.Diagnostics;
using Lanrilin.Magma.Playout.Devices.Entities;
using Lanrilin.Magma.Playout.Devices.Interfaces;
using Lanrilin.Magma.Playout.Devices.Managers;

namespace Lanrilin.Magma.Playout.Devices
{
    /// <summary>
    /// Factory for the device managers, plus the library-wide log event the host subscribes to.
    /// </summary>
    public static class DevicesHelper
    {
        /// <summary>
        /// Each call returns a new manager; none is shared between callers.
        /// </summary>
        public static IJoystickManager GetJoystickManager()
        {
            return new JoystickManager();
        }

        public static IJogShuttleManager GetJogShuttleManager()
        {
            return new JogShuttleManager();
        }

        public static IGpioManager GetGpioDeviceManager()
        {
            return new GpioManager();
        }

        /// <summary>
        /// Static event: a subscriber stays referenced for the life of the process unless it
        /// unsubscribes.
        /// </summary>
        public static event EventHandler<DeviceLoggingEventArgs> MessageLogged;

        /// <summary>
        /// Nothing is formatted when no handler is attached; the sender is typeof(DevicesHelper)
        /// because there is no instance.
        /// </summary>
        internal static void Log(TraceEventType level, string source, string format, params object[] pars)
        {
            if (MessageLogged != null)
            {
                MessageLogged.Invoke(typeof(DevicesHelper), new DeviceLoggingEventArgs(level, source, format, pars));
            }
        }

        internal static void Log(string source, string format, params object[] pars)
        {
            Log(TraceEventType.Verbose, source, format, pars);
        }

        internal static void Log(string source, Exception ex)
        {
            // new[] { ex } is an Exception[] that becomes the params array itself, so {0} prints
            // ex.ToString() with its stack trace.
            Log(TraceEventType.Error, source, " An error occurred: {0}", new[] { ex });
        }

    }

    /// <summary>
    /// The logging system used by this library when any relevant actions occur.
    /// </summary>
    public class DeviceLoggingEventArgs : EventArgs
    {
        /// <summary>
        /// Gets the message that will be logged.
        /// </summary>
        /// <value>The message.</value>
        public string Message { get; private set; }

        /// <summary>
        /// Gets the severity level of the message.
        /// </summary>
        /// <value>The severity level of the message.</value>
        public TraceEventType Level { get; private set; }

        internal DeviceLoggingEventArgs(TraceEventType level, string source, string format, params object[] pars)
        {
            this.Level = level;
            // string.Format throws FormatException if format names a placeholder beyond pars.
            // Source "ThreadedTimer", format "Exception: {0}", pars {"boom"} give
            // "[ThreadedTimer]: Exception: boom".
            this.Message = "[" + source + "]: " + string.Format(format, pars);
        }
    }    
}
