/*
 * Ordered, mutable list of keyboards, built on Collection<T> with no added behaviour.
 */
using Lanrilin.Magma.Playout.Devices.Interfaces;
using System.Collections.ObjectModel;

namespace Lanrilin.Magma.Playout.Devices.CustomCollections
{
    public class KeyboardCollection : Collection<IKeyboard>
    {
        public KeyboardCollection() : base()
        {

        }
    }
}
