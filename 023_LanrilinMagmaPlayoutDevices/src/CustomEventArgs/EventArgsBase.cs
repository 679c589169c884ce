/*
 * Base for the device event argument types: it stamps each event with a positive tick count, taken
 * from DateTime.UtcNow when the caller supplies none.
 */
using System;
using Lanrilin.Magma.Playout.Devices.Resources;

namespace Lanrilin.Magma.Playout.Devices.CustomEventArgs
{
    public abstract class EventArgsBase : EventArgs
    {
        public long EventTimestamp
        {
            get;
            private set;
        }

        #region Constructors

        public EventArgsBase()
            : this(DateTime.UtcNow.Ticks)
        {

        }

        public EventArgsBase(long eventTimestamp)
        {
            // A zero or negative timestamp is rejected with an ArgumentException.
            if (eventTimestamp <= 0)
                throw new ArgumentException(ExceptionMessages.EventArgsBase_Ctor);

            EventTimestamp = eventTimestamp;
        }
        #endregion
    }
}
