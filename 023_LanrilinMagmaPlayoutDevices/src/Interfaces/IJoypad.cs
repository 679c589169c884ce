/*
 * Polled joypad that reports button presses through a delegate taking the source and
 * JoypadButtonsPressedEventArgs.
 */
using Lanrilin.Magma.Playout.Devices.CustomEventArgs;

namespace Lanrilin.Magma.Playout.Devices.Interfaces
{
    public delegate void JoypadButtonsPressedHandler( object source, JoypadButtonsPressedEventArgs e );

    public interface IJoypad : IPollDevice
    {
        event JoypadButtonsPressedHandler JoypadButtonsPressed;
    }
}
