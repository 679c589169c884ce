using System;

namespace Lanrilin.Magma.Common.GraphicMessage
{
    /// <summary>
    /// Describes a parameter a command, method or scene accepts, with type, size and default value.
    /// </summary>
    public class GraphicsParameterDefinition
    {
        // Summary:
        //     Parameter name
        public string Name { get; set; }

        // Summary:
        //     Parameter index
        public string Index { get; set; }

        // Summary:
        //     Parameter description
        public string Description { get; set; }

        // Summary:
        //     Parameter data type
        public string Type { get; set; }

        // Summary:
        //     Text length
        public int Size { get; set; }

        // Summary:
        //     Default/Original value
        public string Value { get; set; }
    }

}
