using System;
using System.Collections.Generic;

namespace Lanrilin.Magma.Common.GraphicMessage
{
    /// <summary>
    /// Project description listing the scenes, layers, channels and commands that messages can
    /// name.
    /// </summary>
    public class GraphicsProject
    {
        // Summary:
        //     Project name
        public string Name { get; set; }

        // Summary:
        //     Scene List
        public List<GraphicsScene> Scenes { get; set; }

        // Summary:
        //     Layer List
        public List<GraphicsLayer> Layers { get; set; }

        // Summary:
        //     Channel List
        public List<GraphicsChannel> Channels { get; set; }

        // Summary:
        //     Commands List
        public List<GraphicsCommandDefinition> Commands { get; set; }

        // Summary:
        //     Project Version
        public string ProjectVersion { get; set; }

        // Summary:
        //     Tool Version
        public string ToolVersion { get; set; }

        // Summary:
        //     Graphic Package Version
        public string PackageVersion { get; set; }
    }
}
