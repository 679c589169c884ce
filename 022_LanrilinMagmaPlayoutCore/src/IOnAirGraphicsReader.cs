/*
 * Read access to graphics layers and to channels looked up by a layer label string.
 */
namespace Lanrilin.Magma.Playout.Core
{
    using System.Collections.Generic;

    public interface IOnAirGraphicsReader
    {
        IEnumerable<GraphicsLayer> GetLayers();
        IEnumerable<GraphicsChannel> GetChannelsByLayerLabel(string layerName);
    }
}
