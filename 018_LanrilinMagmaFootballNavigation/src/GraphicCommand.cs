using Lanrilin.Magma.Playout.Core.GraphicServers;

namespace Lanrilin.Magma.Football.Navigation
{
    /// <summary>
    /// Exposes commands operations on <see cref="Graphic"/>
    /// </summary>
    public class GraphicCommand
    {
        /// <summary>
        /// Gets or sets the name of the server.
        /// </summary>
        /// <value>
        /// The name of the server.
        /// </value>
        public string ServerName { get; set; }
        /// <summary>
        /// Gets or sets the language of the layer.
        /// </summary>
        /// <value>
        /// The language.
        /// </value>
        public string Language { get; set; }
        /// <summary>
        /// Gets or sets the engine.
        /// </summary>
        /// <value>
        /// The engine.
        /// </value>
        public GraphicServer.EngineType Engine { get; set; }
        /// <summary>
        /// Gets or sets the command.
        /// </summary>
        /// <value>
        /// The command.
        /// </value>
        public string Command { get; set; }
    }
}
