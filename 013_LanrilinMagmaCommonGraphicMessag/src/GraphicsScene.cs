using System.Collections.Generic;

namespace Lanrilin.Magma.Common.GraphicMessage
{
    /// <summary>
    /// Scene of a project, listing the methods and properties it accepts.
    /// </summary>
    public class GraphicsScene
    {
        // Summary:
        //     Scene name
        public string Name { get; set; }

        // Summary:
        //     Method List
        public List<GraphicsMethodDefinition> Methods { get; set; }

        // Summary:
        //     Property List
        public List<GraphicsParameterDefinition> Properties { get; set; }

    }
}
