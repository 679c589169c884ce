/*
 * Publishes script output to a message broker through one static GraphicPublisher built from the
 * "graphicConnection" settings. Operator.Queue calls Publish with the routing key, the function
 * name, the engine and the adaptor as queue tag.
 */
using System;
using Lanrilin.Common.Utilities.Configurations;
using Lanrilin.Common.Utilities;
using Lanrilin.Common.Graphic.Messaging;
using Lanrilin.Common.Graphic.Messaging.Model;

namespace Lanrilin.Gfx.Anchor.Agent
{
    public class Publisher
    {
        // Anchor Graphic Publisher
        private static readonly GraphicPublisher GraphicPublisher =
            new GraphicPublisher(AppSettings.GetRabbitMqSettings("graphicConnection", "anchor"));

        /// <summary>
        /// Output that is empty or whitespace, or that contains the function name, is dropped; for
        /// example, function "clock" with output "clock is undefined" is not published.
        /// </summary>
        public static void Publish(String routingKey, String functionName, GraphicEngineElement graphicEngine, String graphicContent, String queueTag)
        {
            // ignore because it seems it is an empty message
            if (string.IsNullOrEmpty(graphicContent?.Trim()))
                return;

            // ignore because it seems it contains the function name and not the script result
            if (graphicContent.Contains(functionName))
                return;

            graphicContent = graphicContent ?? "";

            // The message takes host, port and preview path from the engine element, with an empty
            // target region and zero delay.
            var graphicMessage = new GraphicMessage
            {
                GraphicEngineHost = graphicEngine.Host,
                GraphicEnginePort = graphicEngine.Port,
                GraphicCommandName = functionName,
                GraphicCommandContent = graphicContent,
                GraphicTargetRegion = "",
                MessageProcessDelayMiliSeconds = 0,
                GraphicPreviewPath = graphicEngine.PreviewPath
            };

            // The routing key and queue tag come from the caller; the other arguments are passed
            // as constant false and empty values.
            GraphicPublisher.Publish(graphicMessage, routingKey, false, queueTag, "", "", false);
        }
    }
}
