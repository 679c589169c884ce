using System;
using System.Collections.Generic;

namespace Lanrilin.Magma.Common.GraphicMessage
{
    /// <summary>
    /// Explicit values keep the numbers stable if members are reordered or added.
    /// </summary>
    public enum ApiVersion
    {
        /// <summary>
        /// Messages that never set Version get v1, since GraphicsMessage initializes it so.
        /// </summary>
        v1 = 1,
        v2 = 2,
        v2022_4 = 3
    }

    /// <summary>
    /// Message addressing a project, layer, scene and channel by name, with the command and method
    /// to apply.
    /// </summary>
    public class GraphicsMessage
    {
        // Summary:
        //     Message identifier
        public Guid Id { get; set; }

        // Summary:
        //     Request time
        public DateTime RequestTime { get; set; }

        // Summary:
        //     Destination service name
        public string ServiceName { get; set; }

        // Summary:
        //     Project name
        public string ProjectName { get; set; }

        // Summary:
        //     Layer name
        public string LayerName { get; set; }

        // Summary:
        //     Scene name
        public string SceneName { get; set; }

        // Summary:
        //     Channel name
        public string ChannelName { get; set; }

        // Summary:
        //     Available command
        public GraphicsCommand Command { get; set; }

        // Summary:
        //     Execution method
        public GraphicsMethod Method { get; set; }

        // Summary:
        //     A set of properties
        public List<GraphicsParameter> Properties { get; set; }

        // Summary:
        //     Api version
        public ApiVersion Version { get; set; } = ApiVersion.v1;
    }
}
