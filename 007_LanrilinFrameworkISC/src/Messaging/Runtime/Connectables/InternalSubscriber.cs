/*
 * Subscriber used inside the stateful subscriber that creates no dispatcher of its own: the base
 * constructor's call to CreateDispatcher runs the empty override. A failed subscription or an
 * unsubscription is passed straight on, with none of the base class's delayed automatic reconnect.
 */
using System;
using Lanrilin.Framework.ISC.Core.Threading;
using Lanrilin.Framework.ISC.Messaging.Locator;
using Lanrilin.Framework.ISC.Core;

namespace Lanrilin.Framework.ISC.Messaging.Runtime.Connectables
{
    internal class InternalSubscriber<T> : Subscriber<T>
        where T : class, ISerializable {
        internal InternalSubscriber(string scope, string subject, string[] partitions, T prototype, ServiceInterface interfaces, string family, IDispatchingContext dispctx, ILocator locator)
            : base(scope, subject, partitions, prototype, interfaces, family, dispctx, locator) { }

        internal override void HandleSubscriptionFailed(object sender, PartitionedEventArgs<Exception> e) {
            OnSubscriptionFailed(sender, e);
        }
        internal override void HandleUnsubscribed(object sender, PartitionedEventArgs<Exception> e) {
            OnUnsubscribed(sender, e);
        }

        protected override void CreateDispatcher() {
        }
    }
}
