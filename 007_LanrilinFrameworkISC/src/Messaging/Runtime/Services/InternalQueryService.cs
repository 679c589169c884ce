/*
 * Builds a QueryService over the same executor wiring as the public type, but overrides dispatcher
 * creation with an empty body, so constructing it attaches no event dispatcher of its own.
 */
using Lanrilin.Framework.ISC.Core.Threading;
using Lanrilin.Framework.ISC.Messaging.Locator;

namespace Lanrilin.Framework.ISC.Messaging.Runtime.Services
{
    /// <summary>
    /// Internal use only
    /// </summary>
    /// <typeparam name="TQuery">Protocol message tpye</typeparam>
    /// <typeparam name="T">Protocol message type</typeparam>
    internal class InternalQueryService<TQuery, T> : QueryService<TQuery, T> where TQuery : class, ISerializable, new() where T : class, ISerializable
    {
        /// <summary>
        /// Passes every argument unchanged to the internal base constructor, which, unlike the
        /// public one, sets no Name and adds nothing to monitoring.
        /// </summary>
        internal InternalQueryService(IRegisterer registerer, string scope, string subject, string[] partitions, TQuery prototype, ServiceInterface interfaces, ServiceBehavior behavior, EndpointAddress[] endpoints, string family, IDispatchingContext dispctx)
            : base(registerer, scope, subject, partitions, prototype, interfaces, behavior, endpoints, family, dispctx)
        {
        }

        /// <summary>
        /// Create calls this after wiring the executor, so leaving it empty means
        /// Threading.Dispatcher is not assigned here.
        /// </summary>
        protected override void CreateDispatcher()
        {
        }
    }
}
