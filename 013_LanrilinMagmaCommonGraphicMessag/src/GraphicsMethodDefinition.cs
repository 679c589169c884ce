using System.Collections.Generic;

namespace Lanrilin.Magma.Common.GraphicMessage
{
    /// <summary>
    /// Method as a scene declares it, with parameter definitions rather than values.
    /// </summary>
    public class GraphicsMethodDefinition
    {
        // Summary:
        //     Method name
        public string Name { get; set; }

        // Summary:
        //     A set of parameters
        public List<GraphicsParameterDefinition> Parameters { get; set; }
    }
}
