/*
 * Creates joysticks, either bound to a local handle or reached remotely by scope, address and two
 * ports.
 */
using System;

namespace Lanrilin.Magma.Playout.Devices.Interfaces
{
    public interface IJoystickManager
    {
        IJoystick Create( IntPtr handle );
        IJoystick CreateRemote( string scope, string address, int port1, int port2 );
    }
}
