/*
 * Event data from the jog/shuttle adapter: which control changed and one integer whose meaning
 * depends on that control. The adapter sends -1 for a button press and 0 for a release. For the
 * shuttle it sends a position offset from center in the range -8 to 8, and for the jog -1 or +1
 * per step.
 */
using System;

namespace Lanrilin.Magma.Playout.Devices.Entities
{
    public class JogShuttleEventArgs : EventArgs
    {
        public JogShuttleEventArgs()
        {
        }

        public JogShuttleEventArgs(JogShuttleButton button, int value)
        {
            Button = button;
            Value = value;
        }

        #region Public properties

        public JogShuttleButton Button { get; set; }

        public int Value { get; set; }

        /// <summary>
        /// Only the sign is checked, so a left jog step (-1) or a left shuttle position also reads
        /// as true.
        /// </summary>
        public bool IsButtonDown
        {
            get
            {
                return Value < 0;
            }
        }

        /// <summary>
        /// Available only if Button == Shuttle
        /// </summary>
        public int ShuttleValue
        {
            get
            {
                return Value;
            }
        }

        /// <summary>
        /// Available only if Button == Jog
        /// </summary>
        public int JogValue
        {
            get
            {
                return Value;
            }
        }

        public int ButtonIndex
        {
            get
            {
                // Adds one to the enum's underlying value; for example, a button whose value is 3
                // yields 4.
                return (int)Button + 1;
            }
        }

        #endregion

    }
}
