/*
 * Names three browser navigation operations: load, refresh and reload.
 */
namespace Lanrilin.Magma.Playout.Controls
{
    internal enum BrowserNavigationOperation
    {
        Load,
        Refresh,
        Reload
    }
}
