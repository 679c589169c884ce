/*
 * A hook that may replace a server command. It returns true along with its own serialized text,
 * and the ref parameter lets it alter the command description.
 */
namespace Lanrilin.Magma.Playout.Core.GraphicServers
{
    public interface IGraphicServerOverride
    {
        bool OverrideGraphicCommand(GraphicServer server, ref GraphicCommandDesc graphicCommandDesc, out string serializedCommand);
    }
}
