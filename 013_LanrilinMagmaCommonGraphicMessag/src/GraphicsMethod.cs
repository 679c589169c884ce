using System.Collections.Generic;

namespace Lanrilin.Magma.Common.GraphicMessage
{
    /// <summary>
    /// Execution method as sent in a message, with concrete parameter values.
    /// </summary>
    public class GraphicsMethod
    {
        // Summary:
        //     Method name
        public string Name { get; set; }

        // Summary:
        //     A set of parameters
        public List<GraphicsParameter> Parameters { get; set; }
    }
}
