/*
 * Polled keyboard that raises KeyboardKeysPressed, whose arguments hold the key names as a
 * non-null StringCollection with a timestamp.
 */
using Lanrilin.Magma.Playout.Devices.CustomEventArgs;

namespace Lanrilin.Magma.Playout.Devices.Interfaces
{
    public delegate void KeyboardKeysPressedHandler( object source, KeyboardKeysPressedEventArgs e );

    public interface IKeyboard : IPollDevice
    {
        event KeyboardKeysPressedHandler KeyboardKeysPressed;
    }
}
