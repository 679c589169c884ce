/*
 * Records the scene and layer named by D3U scene-load graphics messages so the wrapper can report
 * them.
 */
using Lanrilin.Magma.Common.GraphicMessage;
using System;

namespace Lanrilin.Magma.Playout.Core.GraphicServers.Interpreter.Implementations
{
    class D3uCommandInterpreter : IEngineCommandInterperter<GraphicsMessage>
    {
        private string _sceneName;
        private string _layerName;

        public string GetLayerName()
        {
            return _layerName;
        }

        public string GetSceneName()
        {
            return _sceneName;
        }

        public void Interpret(GraphicsMessage gfxMessage)
        {
            if (gfxMessage is null)
                return;

            var command = gfxMessage.Command;
            if (command is null)
                return;

            // Only loadscene or sceneload, in any letter case, update the names; other commands
            // keep the values from the last load instead of clearing them.
            if (string.Equals(command.Name, "loadscene", StringComparison.CurrentCultureIgnoreCase) || string.Equals(command.Name, "sceneload", StringComparison.CurrentCultureIgnoreCase))
            {
                _sceneName = gfxMessage.SceneName;
                _layerName = gfxMessage.LayerName;
            }
        }
    }
}
