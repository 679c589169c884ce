/*
 * Holds the scene and layer picked up while executing one Viz Engine command; LoadScene starts a
 * new scene with no layer.
 */
using System;

namespace Lanrilin.Magma.Playout.Core.GraphicServers.Interpreter.Implementations
{
    class VizEngineContext
    {
        public string Scene { get; private set; }
        public string Layer { get; private set; }

        public void LoadScene(string sceneName)
        {
            this.Layer = null;
            this.Scene = sceneName;
        }

        public void SetSceneIntoLayer(string layerName, string sceneName)
        {
            // A layer is recorded only for the loaded scene, compared case-sensitively. After
            // LoadScene("A"), assigning scene "B" leaves Layer null, and assigning "A" sets it.
            if (string.Equals(this.Scene, sceneName, StringComparison.InvariantCulture))
                this.Layer = layerName;
        }

        public void Reset()
        {
            this.Scene = null;
            this.Layer = null;
        }
    }
}
