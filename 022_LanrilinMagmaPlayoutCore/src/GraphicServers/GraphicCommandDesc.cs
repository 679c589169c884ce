
/*
 * Bundles a graphic server command with the layer and channel it targets and its extra arguments;
 * every field is readonly, so values are fixed once the constructor assigns them.
 */
namespace Lanrilin.Magma.Playout.Core.GraphicServers {
    public struct GraphicCommandDesc {
        public readonly GraphicServerCommand Command;
        public readonly string Layer;
        public readonly string Channel;
        public readonly object[] Parameters;
        public GraphicCommandDesc(GraphicServerCommand command, string layer, string channel, params object[] parameters) {
            Command = command;
            Layer = layer;
            Channel = channel;
            Parameters = parameters;
        }
    }
}
