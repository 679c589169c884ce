using Lanrilin.Magma.Playout.Core.Helpers;

namespace Lanrilin.Magma.Playout.Core.GraphicServers.Interpreter.Implementations
{
    /// <remarks>Questa implementazione di IEngineCommandInterperter è transitoria
    /// per cui è ridotta al minimo accenatabile da CracovieInterCommunication (vedi implementation)
    /// </remarks>
    class VizTrioCommandInterpreter : IEngineCommandInterperter<string>
    {
        /// <summary>
        /// Always reports the default layer and no scene, and Interpret ignores its command.
        /// </summary>
        public string GetLayerName()
        {
            return LayerChannelManager.DefaultLayer;
        }

        public string GetSceneName()
        {
            return null;
        }

        public void Interpret(string command)
        {
           
        }
    }
}
