/*
 * Interprets engine commands of type T and exposes layer and scene names. The non-generic base
 * lets callers read the names without knowing T.
 */
namespace Lanrilin.Magma.Playout.Core.GraphicServers.Interpreter
{
    public interface IEngineCommandInterperter
    {
        string GetLayerName();
        string GetSceneName();
    }

    public interface IEngineCommandInterperter<T> : IEngineCommandInterperter
    {
        void Interpret(T command);
    }
}
