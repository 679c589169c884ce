/*
 * Holds joystick event data: an event kind and a joystick number on top of the base timestamp,
 * both settable after construction. The parameterless constructor stamps the event with the
 * current UTC ticks.
 */
using System;

namespace Lanrilin.Magma.Playout.Devices.CustomEventArgs
{
    public class JoystickEventArgs : EventArgsBase
    {
        #region Properties

        public JoystickEvent EventType { get; set; }

        public int JoystickID { get; set; }

        #endregion

        #region Constructors
        public JoystickEventArgs(long eventTimestamp)
            : base(eventTimestamp)
        {
        }

        public JoystickEventArgs()
            : this(DateTime.UtcNow.Ticks)
        {
        }
        #endregion

        #region Enums

        /// <summary>
        /// RemoteJoystick fills EventType by parsing the first field of the incoming message text
        /// with Enum.Parse, so renaming a member changes which incoming strings are accepted.
        /// </summary>
        public enum JoystickEvent
        {
            NoEvent = 0,
            JoyButton1Pressed = 1,
            JoyButton2Pressed = 2,
            JoyButton3Pressed = 3,
            JoyButton4Pressed = 4,
            JoyButton5Pressed = 5,
            JoyButton6Pressed = 6,
            JoyButton7Pressed = 7,
            JoyButton8Pressed = 8,
            JoyButton9Pressed = 9,
            JoyButton10Pressed = 10,
            JoyButton11Pressed = 11,
            JoyButton12Pressed = 12,
            JoyButton13Pressed = 13,
            JoyButton14Pressed = 14,
            JoyMove = 288,
            JoyZMove = 576,
        }

        #endregion
    }
}
