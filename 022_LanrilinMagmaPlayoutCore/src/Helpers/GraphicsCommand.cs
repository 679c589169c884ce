/*
 * Wraps one graphics message as the Content of a command object.
 */
using Lanrilin.Magma.Common.GraphicMessage;

namespace Lanrilin.Magma.Playout.Core.Helpers
{

    class GraphicsCommand
    {
        public GraphicsMessage Content { get; set; }
    }

}
