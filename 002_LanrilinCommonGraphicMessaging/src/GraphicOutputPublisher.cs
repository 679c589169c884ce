/*
 * Publishes GraphicOutput messages under a routing key built from a domain initial, an engine
 * host, an engine port, the fixed tag graphicoutput and the configured environment.
 */
using System;
using Lanrilin.Common.Graphic.Messaging.Model;
using Lanrilin.Common.Logging;
using Lanrilin.Common.Messaging.Base;
using Lanrilin.Common.Utilities.Configurations;

namespace Lanrilin.Common.Graphic.Messaging
{
    public class GraphicOutputPublisher : PublisherBase, IGraphicOutputPublisher
    {
        public GraphicOutputPublisher(RabbitMQSettings rabbitMqSettings)
            : base(rabbitMqSettings, 5)
        {
        }

        public void Publish(GraphicOutput message, string routingKeyDomainInitial, string graphicEngineHost, string graphicEnginePort,
            string contentTag = "", string messagingContractVersion = "", bool isSimulationMessage = false)
        {
            // If any key part is null or empty, it logs an error and returns without publishing or
            // throwing.
            if (string.IsNullOrEmpty(routingKeyDomainInitial) || string.IsNullOrEmpty(graphicEngineHost) || string.IsNullOrEmpty(graphicEnginePort))
            {
                Log.Error("Message could not publish. Paramater is null or empty!");
                return;
            }

            var routingKey = RoutingKey(routingKeyDomainInitial, graphicEngineHost, graphicEnginePort);
            // Sends the label GraphicOutput, with false in the slot that GraphicPublisher fills
            // from isPersistent; the host is passed as given, dots included.
            base.Publish(message, "GraphicOutput", false, routingKey, contentTag, messagingContractVersion, isSimulationMessage);
        }

        private string RoutingKey(string routingKeyDomainInitial, string graphicEngineHost, string graphicEnginePort)
        {
            // The environment is read from the MQSettings held by the base.
            return MessagingBase.ResolveRoutingKey(routingKeyDomainInitial, graphicEngineHost, graphicEnginePort, "graphicoutput", MQSettings.Environment);
        }
    }
}
