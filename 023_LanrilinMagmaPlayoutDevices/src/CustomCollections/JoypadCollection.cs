/*
 * Ordered, mutable list of joypads, using Collection<T>'s standard Add, Insert and Remove.
 */
using System.Collections.ObjectModel;
using Lanrilin.Magma.Playout.Devices.Interfaces;

namespace Lanrilin.Magma.Playout.Devices.CustomCollections
{
    public class JoypadCollection : Collection<IJoypad>
    {
        public JoypadCollection() : base()
        {

        }
    }
}
