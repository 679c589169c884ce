/*
 * Event data for one keyboard event: the key names reported together, plus a timestamp in ticks
 * that is handed to the base class.
 */
using Lanrilin.Magma.Playout.Devices.Resources;
using System;
using System.Collections.Specialized;

namespace Lanrilin.Magma.Playout.Devices.CustomEventArgs
{
    public class KeyboardKeysPressedEventArgs : EventArgsBase
    {
        public StringCollection Keys { get; private set; }

        /// <summary>
        /// Stamps the event with the current UTC time as DateTime ticks.
        /// </summary>
        public KeyboardKeysPressedEventArgs( StringCollection keys ) : this( DateTime.UtcNow.Ticks, keys )
        {
        }

        public KeyboardKeysPressedEventArgs( long eventTimestamp, StringCollection keys) : base (eventTimestamp)
        {
            // A null list is rejected, so handlers can read Keys without a null check; an empty
            // list is accepted.
            if (keys == null)
                throw new ArgumentException(ExceptionMessages.KeyboardKeysPressedEventArgs_Ctor);

            Keys = keys;
        }
    }
}
