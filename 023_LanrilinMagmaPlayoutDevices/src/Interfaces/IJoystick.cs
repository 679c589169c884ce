/*
 * Joystick contract with separate events for status changes, button down and button up, each
 * carrying JoystickEventArgs.
 */
using Lanrilin.Magma.Playout.Devices.CustomEventArgs;
using System;

namespace Lanrilin.Magma.Playout.Devices.Interfaces
{
    public interface IJoystick : IDevice
    {
        event EventHandler<JoystickEventArgs> JoystickStatusChanged;
        event EventHandler<JoystickEventArgs> JoystickButtonDown;
        event EventHandler<JoystickEventArgs> JoystickButtonUp;
        int MaxNumJoysticks {get;}
        /// <summary>
        /// Settable count of joysticks handled, alongside the read-only MaxNumJoysticks.
        /// </summary>
        int ManagedJoysticks { get; set; }        
    }
}
