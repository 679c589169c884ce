/*
 * Factory that builds a new joystick object on each call, either local from a handle or remote
 * from a scope, address and two ports.
 */
using System;
using Lanrilin.Magma.Playout.Devices.Entities;
using Lanrilin.Magma.Playout.Devices.Interfaces;

namespace Lanrilin.Magma.Playout.Devices.Managers
{
    internal class JoystickManager : IJoystickManager
    {
        public IJoystick Create(IntPtr handle)
        {
            // The handle is passed through unchanged to the Joystick constructor.
            return new Entities.Joystick(handle);
        }

        public IJoystick CreateRemote(string scope, string address, int port1, int port2)
        {
            return new RemoteJoystick(scope, address, port1, port2);
        }
    }
}
