/*
 * Named event dispatcher that processes queued events within a settable dispatching context.
 */
namespace Lanrilin.Framework.ISC.Core.Threading
{
	internal interface IInternalEventDispatcher
	{
		bool Dispatch(bool fetch);
		IDispatchingContext DispatchingContext{ set; }
		int EventCount{ get; }
		string Name{ get; }
	}
}
