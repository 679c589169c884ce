/*
 * Translates the host's graphic server engine type into the engine name string used by Anchor.
 */
using Lanrilin.Framework.Logging;
using Lanrilin.Gfx.Anchor.Agent;
using Lanrilin.Magma.Football.Navigation.Core;
using Lanrilin.Magma.Football.Navigation.Models;
using Lanrilin.Magma.Playout.Core;
using Lanrilin.Magma.Playout.Core.ComponentModel;
using Lanrilin.Magma.Playout.Core.GraphicServers;
using Lanrilin.Magma.Playout.Core.GraphicServers.Interpreter;
using Lanrilin.Magma.Playout.Core.Plugins;
using Lanrilin.Magma.Playout.Core.Scripting;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Lanrilin.Magma.Football.Navigation.Commands;
using Anchor = Lanrilin.Magma.Football.Navigation.Anchor;
using JsonSerializer = Newtonsoft.Json.JsonSerializer;

namespace Lanrilin.Magma.Football.Navigation
{
    static class GraphicServerExtensions
    {
        const string theAnchorExodusEngineType = "EXODUS";
        const string theAnchorVizrtEngineType = "VIZRT";
        const string theAnchorTrioEngineType = "TRIO";

        /// <summary>
        /// A null server gives null. Exodus maps to "EXODUS", VIZ_ENGINE to "VIZRT" and VIZ_TRIO to
        /// "TRIO".
        /// </summary>
        internal static string GetAnchorEngineType(this GraphicServer server)
        {
            if (server == null)
                return null;

            switch (server.Engine)
            {
                case GraphicServer.EngineType.Exodus:
                    return theAnchorExodusEngineType;
                case GraphicServer.EngineType.VIZ_ENGINE:
                    return theAnchorVizrtEngineType;
                case GraphicServer.EngineType.VIZ_TRIO:
                    return theAnchorTrioEngineType;
            }

            // Any other engine type falls back to the Exodus name.
            return theAnchorExodusEngineType;
        }
    }
}
