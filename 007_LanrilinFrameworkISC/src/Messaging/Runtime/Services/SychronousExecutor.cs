/*
 * Executor variant whose CreateDispatcher override attaches no dispatcher, so Create sets no
 * dispatcher and no dispatcher error handler; otherwise it only passes the internal constructor's
 * arguments to the base.
 */
using Lanrilin.Framework.ISC.Core.Threading;
using Lanrilin.Framework.ISC.Messaging.Locator;
using Lanrilin.Framework.ISC.Messaging.Runtime.Services;

namespace Lanrilin.Framework.ISC.Messaging.Runtime.Services
{
  internal class SychronousExecutor<TRequest, TResponse> : Executor<TRequest, TResponse> where TRequest : class, ISerializable where TResponse : class, ISerializable
  {
     #region constructor
    internal SychronousExecutor(IRegisterer registerer, string scope, string subject, TRequest prototype, ServiceInterface interfaces, ServiceBehavior behavior, EndpointAddress[] endpoints, string family, IDispatchingContext dispctx)
      : base(registerer, scope, subject, prototype, interfaces, behavior, endpoints, family, dispctx)
    {
    }
    #endregion

    /// <summary>
    /// Empty override: no dispatcher is created and Threading.Dispatcher is not assigned here.
    /// </summary>
    protected override void CreateDispatcher()
    {
      
    }
  }
}
