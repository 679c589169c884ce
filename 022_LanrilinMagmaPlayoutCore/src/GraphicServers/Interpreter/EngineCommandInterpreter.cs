/*
 * Wraps one engine-specific interpreter behind a non-generic type. It dispatches Interpret calls
 * by command type and resolves the last interpreted layer name into a layer description from
 * LayerChannelManager.
 */
using Lanrilin.Magma.Common.GraphicMessage;
using System;
using Lanrilin.Magma.Playout.Core.Helpers;

namespace Lanrilin.Magma.Playout.Core.GraphicServers.Interpreter
{
	public class EngineCommandInterpreter
	{
		private readonly IEngineCommandInterperter _interpeterImpl;

		internal EngineCommandInterpreter(IEngineCommandInterperter implementation)
		{
			_interpeterImpl = implementation;
		}

		/// <summary>
		/// The cast succeeds only when the implementation handles T. A D3U interpreter accepts
		/// GraphicsMessage and a Viz Engine one accepts string, so Interpret&lt;string&gt; on a D3U
		/// wrapper, or any call on a null implementation, throws InvalidOperationException.
		/// </summary>
		public void Interpret<T>(T command)
		{
			var typedInterpreter = _interpeterImpl as IEngineCommandInterperter<T>;
			if (typedInterpreter == null)
				throw new InvalidOperationException("Invalid interpreter for command of type " + typeof(T).Name);

			typedInterpreter.Interpret(command);
		}

        public string GetLayerName()
        {
            if (_interpeterImpl is null)
                return null;
            return _interpeterImpl.GetLayerName();
        }

        public string GetSceneName()
        {
            if (_interpeterImpl is null)
                return null;
            return _interpeterImpl.GetSceneName();
        }

        public GraphicsLayerId GetLayerId()
        {
            return TryGetLayerDesc(out GraphicsLayerDesc layerDesc) ? layerDesc.id : GraphicsLayerId.invalid;
        }

        public string GetLayerLabel()
        {
            return TryGetLayerDesc(out GraphicsLayerDesc layerDesc) ? layerDesc.label : null;
        }

        /// <summary>
        /// Searches linearly, by exact case-sensitive name, over descriptions read on each call. An
        /// empty layer name or no match returns false with a default description, so GetLayerId
        /// returns invalid and GetLayerLabel returns null.
        /// </summary>
        private bool TryGetLayerDesc(out GraphicsLayerDesc layerDesc)
        {
            var layerName = GetLayerName();
            if (string.IsNullOrEmpty(layerName))
            {
                layerDesc = default;
                return false;
            }

            var layersDesc = LayerChannelManager.ReadLayersDescription();
            int count = layersDesc.Count;
            for (int i = 0; i < count; i++)
            {
                var desc = layersDesc[i];
                if (string.Equals(desc.name, layerName, StringComparison.InvariantCulture))
                {
                    layerDesc = desc;
                    return true;
                }
            }

            layerDesc = default;
            return false;
        }
    }
}
