using System.Collections.Generic;
using Lanrilin.Framework.ISC.Core;
using Lanrilin.Framework.ISC.Data.Collections;
using Lanrilin.Framework.ISC.Messaging;
using Lanrilin.Framework.ISC.Messaging.Locator;
using Lanrilin.Framework.ISC.Messaging.Runtime;

namespace Lanrilin.JoyRemoter
{
    /// <summary>
    /// Local copy of the joystick messages a JoyRemoter serves as the observed set "Joy": items
    /// are published on address:port1, alignment queries answered on address:port2. Register
    /// tells the service locator where that JoyRemoter is; Connect then aligns and follows it.
    /// </summary>
    public class JoyAligned : AlignedSet<JoyMessage>
    {
        public const string Subject = "Joy";

        private readonly ServiceInformation m_Service;
        private IRegistration m_Registration;

        public JoyAligned(string scope, string address, int port1, int port2)
            : base(Joy.Definition, scope, Subject)
        {
            m_Service = new ServiceInformation
            {
                Scope = scope,
                Subject = Subject,
                Partitions = new[] { "*" },
                Interfaces = ServiceInterface.Observed,
                Behavior = ServiceBehavior.Exclusive,
                Endpoints = new Dictionary<ServiceInterface, EndpointAddress[]>
                {
                    { ServiceInterface.Publish, new[] { new EndpointAddress("tcp", address + ":" + port1) } },
                    { ServiceInterface.Query, new[] { new EndpointAddress("tcp", address + ":" + port2) } },
                },
            };
        }

        public void Register()
        {
            if (m_Registration == null)
                m_Registration = ISCContext.ServiceLocator.Register(m_Service);
        }

        public void Deregister()
        {
            m_Registration?.Deregister();
            m_Registration = null;
        }
    }
}
