/*
 * Adds an event-name parameter to a graphics message's command, creating the parameter list if
 * needed; a null message or command is left untouched.
 */
using Lanrilin.Magma.Common.GraphicMessage;
using System.Collections.Generic;

namespace Lanrilin.Magma.Playout.Core.Extensions
{
    static class GraphicsMessageExtensions
    {
        const string theParameterEventKey = "eventname";

        internal static void SetEventParameter(this GraphicsMessage gfxMessage, string eventName)
        {
            if (gfxMessage is null) return;

            var command = gfxMessage.Command;

            if (command is null) return;

            if (command.Parameters is null)
                command.Parameters = new List<GraphicsParameter>(1);

            // Each call appends, so repeated calls add further eventname entries at index 0.
            command.Parameters.Add(new GraphicsParameter { Name = theParameterEventKey, Value = eventName, Index = 0 });
        }
    }
}
