/*
 * Ordered list of joysticks; as a Collection<IJoystick> it fits IDeviceManager's collection type
 * parameter.
 */
using System.Collections.ObjectModel;
using Lanrilin.Magma.Playout.Devices.Interfaces;

namespace Lanrilin.Magma.Playout.Devices.CustomCollections
{
    public class JoystickCollection : Collection<IJoystick>
    {
        public JoystickCollection() : base()
        {

        }
    }
}
