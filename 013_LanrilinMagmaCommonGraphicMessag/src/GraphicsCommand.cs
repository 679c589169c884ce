using System.Collections.Generic;

namespace Lanrilin.Magma.Common.GraphicMessage
{
    /// <summary>
    /// Command as sent in a message, carrying concrete parameter values rather than definitions.
    /// </summary>
    public class GraphicsCommand
    {
        // Summary:
        //     Command name
        public string Name { get; set; }

        // Summary:
        //     A set of parameters
        public List<GraphicsParameter> Parameters { get; set; }
    }
}
