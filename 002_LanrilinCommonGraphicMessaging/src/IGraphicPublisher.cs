/*
 * Disposable contract for publishing graphic messages, either from separate key parts or from a
 * domain routing key plus the message's own host and port.
 */
using System;
using Lanrilin.Common.Graphic.Messaging.Model;

namespace Lanrilin.Common.Graphic.Messaging
{
    public interface IGraphicPublisher : IDisposable
    {
        void Publish(GraphicMessage message, string routingKeyDomainInitial, string graphicEngineHost, string graphicEnginePort,
            string contentTag = "", string messagingContractVersion = "", bool isSimulationMessage = false);

        void Publish(GraphicMessage message, string routingKey, bool isPersistent, string queueTag = "graphic", string contentTag = "", string messagingContractVersion = "", bool isSimulationMessage = false);
    }
}
