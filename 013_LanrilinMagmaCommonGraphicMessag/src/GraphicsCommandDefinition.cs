using System.Collections.Generic;

namespace Lanrilin.Magma.Common.GraphicMessage
{
    /// <summary>
    /// Command as a project declares it, with parameter definitions that describe accepted values.
    /// </summary>
    public class GraphicsCommandDefinition
    {
        // Summary:
        //     Command name
        public string Name { get; set; }

        // Summary:
        //     A set of parameters
        public List<GraphicsParameterDefinition> Parameters { get; set; }
    }
}
