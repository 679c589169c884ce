/*
 * Presents several controlled services as one ControlledService, built with its own
 * ServiceInformation passed to the base class. Each subscription to or removal from an event is
 * passed on to every wrapped service, so a handler runs once for each wrapped service that raises
 * the event, and the composite never raises these events itself. Role is not stored: it is
 * computed from the wrapped services on each read.
 */
using System;
using System.Linq;
using Lanrilin.Framework.ISC.Messaging.Runtime;
using Lanrilin.Framework.ISC.Messaging.Locator;

namespace Lanrilin.Framework.ISC.Messaging.Control
{
    internal class CompositeControlledService : ControlledService
    {

        /// <summary>
        /// Set once by the constructor. A call with no services gives an empty array, so
        /// subscriptions go nowhere and Role reads Passive.
        /// </summary>
        private ControlledService[] _controlled;

        public override event EventHandler<ControllableEventArgs<ProbeReq>> Probed
        {
            add { foreach (var controlled in _controlled) controlled.Probed += value; }
            remove { foreach (var controlled in _controlled) controlled.Probed -= value; }
        }

        public override event EventHandler<ControllableEventArgs<ServiceInformation>> Activating
        {
            add { foreach (var controlled in _controlled) controlled.Activating += value; }
            remove { foreach (var controlled in _controlled) controlled.Activating -= value; }
        }

        public override event EventHandler<ControllableEventArgs<ServiceInformation>> Activated
        {
            add { foreach (var controlled in _controlled) controlled.Activated += value; }
            remove { foreach (var controlled in _controlled) controlled.Activated -= value; }
        }

        public override event EventHandler<ControllableEventArgs<ServiceInformation>> Deactivating
        {
            add { foreach (var controlled in _controlled) controlled.Deactivating += value; }
            remove { foreach (var controlled in _controlled) controlled.Deactivating -= value; }
        }

        public override event EventHandler<ControllableEventArgs<ServiceInformation>> Deactivated
        {
            add { foreach (var controlled in _controlled) controlled.Deactivated += value; }
            remove { foreach (var controlled in _controlled) controlled.Deactivated -= value; }
        }

        public override RegistrationRole Role
        {
            // Any single Active service makes the whole composite Active. For example, one Active
            // and two Passive gives Active, while all Passive gives Passive.
            get { return _controlled.Any(cs => cs.Role == RegistrationRole.Active) ? RegistrationRole.Active : RegistrationRole.Passive; }
        }

        public CompositeControlledService(ServiceInformation si, params ControlledService[] controlled): base(si)
        {
            // A params array passed in directly is kept by reference, so later changes to its
            // elements change which services the composite reads. Handlers already subscribed stay
            // on the old services.
            _controlled = controlled;
        }
    }
}
