/*
 * Holds the "animate" event name, which is visible only inside this assembly.
 */
namespace Lanrilin.Magma.Playout.Core.Extensions
{
    internal static class GraphicsMessageConstants
    {
        internal const string theAnimateEvent = "animate";
    }
}
