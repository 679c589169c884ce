/*
 * Returns the on-air strings for a graphic on a given server. The extra parameters are optional
 * and default to null.
 */
namespace Lanrilin.Magma.Playout.Core.GraphicServers
{
    using System.Collections.Generic;

    public interface IOnAirProvider
    {
        string[] GetOnAir(Graphic graphic, GraphicServer server, Dictionary<string, object> additionalParameters = null);
    }
}
