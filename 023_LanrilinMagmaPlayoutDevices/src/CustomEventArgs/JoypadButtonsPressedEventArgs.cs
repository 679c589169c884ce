/*
 * Carries a collection of pressed button names together with the inherited timestamp; the
 * one-argument constructor stamps the event with the current UTC ticks.
 */
using System;
using System.Collections.Specialized;
using Lanrilin.Magma.Playout.Devices.Resources;

namespace Lanrilin.Magma.Playout.Devices.CustomEventArgs
{
    public class JoypadButtonsPressedEventArgs : EventArgsBase
    {
        public StringCollection Buttons { get; private set; }

        #region Constructors
        public JoypadButtonsPressedEventArgs(StringCollection buttons)
            : this(DateTime.UtcNow.Ticks, buttons)
        {

        }

        public JoypadButtonsPressedEventArgs(long eventTimestamp, StringCollection buttons)
            : base(eventTimestamp)
        {
            // A null collection throws ArgumentException, not ArgumentNullException. An empty
            // collection is accepted and stored as given.
            if (buttons == null)
                throw new ArgumentException(ExceptionMessages.JoypadButtonsPressedEventArgs_Ctor);

            Buttons = buttons;
        }
        #endregion
    }
}
