/*
 * Publishes graphic messages and raw objects under routing keys resolved by MessagingBase, with
 * the tag graphic and the configured environment. The first Publish and PublishRaw take the key
 * parts as arguments. The second Publish takes the domain part as routingKey and reads the host
 * and port from the message itself.
 */
using System;
using Lanrilin.Common.Graphic.Messaging.Model;
using Lanrilin.Common.Logging;
using Lanrilin.Common.Messaging.Base;
using Lanrilin.Common.Utilities.Configurations;

namespace Lanrilin.Common.Graphic.Messaging
{
    public class GraphicPublisher : PublisherBase, IGraphicPublisher
    {
        public GraphicPublisher(RabbitMQSettings rabbitMqSettings)
            : base(rabbitMqSettings, 5)
        {
        }

        public void Publish(GraphicMessage message, string routingKeyDomainInitial, string graphicEngineHost, string graphicEnginePort,
            string contentTag = "", string messagingContractVersion = "", bool isSimulationMessage = false)
        {
            if (string.IsNullOrEmpty(routingKeyDomainInitial) || string.IsNullOrEmpty(graphicEngineHost) || string.IsNullOrEmpty(graphicEnginePort))
            {
                Log.Error("Message could not published. Paramater is null or empty!");
                return;
            }

            var routingKey = RoutingKey(routingKeyDomainInitial, graphicEngineHost, graphicEnginePort);
            // Sends the label Graphic, with true in the slot that the other overload fills from
            // isPersistent.
            base.Publish(message, "Graphic", true, routingKey, contentTag, messagingContractVersion, isSimulationMessage);
        }

        public void Publish(GraphicMessage message,
            string routingKey,
            bool isPersistent,
            string queueTag = "graphic",
            string contentTag = "",
            string messagingContractVersion = "",
            bool isSimulationMessage = false)
        {
            // Only routingKey is checked here; the message's host and port are not, and a null
            // message throws on the next line.
            if (string.IsNullOrEmpty(routingKey))
            {
                Log.Error("Message could not published. RoutingKey is null or empty!");
                return;
            }

            var graphicEngineHost = message.GraphicEngineHost?.Replace(".", string.Empty);
            // The passed routingKey acts as the domain initial and is replaced by the resolved
            // key.
            routingKey = MessagingBase.ResolveRoutingKey(routingKey, graphicEngineHost, message.GraphicEnginePort, queueTag, MQSettings.Environment);
            base.Publish(message, "Graphic", isPersistent, routingKey, contentTag, messagingContractVersion, isSimulationMessage);
        }

        public void PublishRaw(object message, string routingKeyDomainInitial, string graphicEngineHost, string graphicEnginePort,
            string contentTag = "", string messagingContractVersion = "")
        {
            if (string.IsNullOrEmpty(routingKeyDomainInitial) || string.IsNullOrEmpty(graphicEngineHost) || string.IsNullOrEmpty(graphicEnginePort))
            {
                Log.Error("Message could not published. Paramater is null or empty!");
                return;
            }

            var routingKey = RoutingKey(routingKeyDomainInitial, graphicEngineHost, graphicEnginePort);
            // No label or contentTag is forwarded; only the flag, the key and the contract version
            // go with the object.
            base.PublishRaw(message, true, routingKey, messagingContractVersion);
        }

        private string RoutingKey(string routingKeyDomainInitial, string graphicEngineHost, string graphicEnginePort)
        {
            return MessagingBase.ResolveRoutingKey(routingKeyDomainInitial, graphicEngineHost, graphicEnginePort, "graphic", MQSettings.Environment);
        }
    }
}
