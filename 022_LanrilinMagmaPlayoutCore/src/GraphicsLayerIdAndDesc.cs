/*
 * Mirrors the channel identifier and descriptor for layers: New hands out increasing ids from a
 * counter shared across threads, invalid holds -1, and the descriptor bundles an id with its
 * texts.
 */
using System.Threading;

namespace Lanrilin.Magma.Playout.Core
{
    public struct GraphicsLayerId
    {
        static int _idCounter = 0;
        const int theInvalidValue = -1;

        public static readonly GraphicsLayerId invalid = new GraphicsLayerId(theInvalidValue);
        readonly int id;

        GraphicsLayerId(int id)
        {
            this.id = id;
        }

        public bool IsValid()
        {
            return id != theInvalidValue;
        }

        public static GraphicsLayerId New()
        {
            return new GraphicsLayerId(Interlocked.Increment(ref _idCounter));
        }
    }

    public struct GraphicsLayerDesc
    {
        public readonly GraphicsLayerId id;
        public readonly string label;
        public readonly string name;
        public readonly string description;

        /// <summary>
        /// Parameters come as name then label, in that order, even though the fields declare label
        /// first.
        /// </summary>
        public GraphicsLayerDesc(GraphicsLayerId id, string name, string label, string description)
        {
            this.id = id;
            this.label = label;
            this.name = name;
            this.description = description;
        }
    }
}
