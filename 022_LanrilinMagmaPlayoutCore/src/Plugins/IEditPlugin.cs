/*
 * Declares a plugin contract that receives edit requests as a command string.
 */
namespace Lanrilin.Magma.Playout.Core.Plugins
{
    public interface IEditPlugin
    {
        void Edit(string sCommand);
    }
}
