using System;

namespace Lanrilin.Magma.Common.GraphicMessage
{
    /// <summary>
    /// Concrete parameter value; Index is an integer here, unlike the string Index of the
    /// definition.
    /// </summary>
    public class GraphicsParameter
    {
        // Summary:
        //     Parameter name
        public string Name { get; set; }

        // Summary:
        //     Parameter index
        public int Index { get; set; }

        // Summary:
        //     Parameter value
        public string Value { get; set; }
    }
}
