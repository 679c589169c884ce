/*
 * Disposable contract for publishing a GraphicOutput under a key built from a domain initial, an
 * engine host and a port; the other arguments are optional.
 */
using System;
using Lanrilin.Common.Graphic.Messaging.Model;

namespace Lanrilin.Common.Graphic.Messaging
{
    public interface IGraphicOutputPublisher : IDisposable
    {
        void Publish(GraphicOutput message, string routingKeyDomainInitial, string graphicEngineHost, string graphicEnginePort,
            string contentTag = "", string messagingContractVersion = "", bool isSimulationMessage = false);
    }
}
