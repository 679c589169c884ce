/*
 * Register turns service information into a registration, which Activate, Deactivate and
 * Deregister then take as their argument.
 */
using Lanrilin.Framework.ISC.Messaging.Runtime;

namespace Lanrilin.Framework.ISC.Messaging.Locator
{
	public interface IRegisterer
	{
		IRegistration Activate(IRegistration registration);
		
		IRegistration Deactivate(IRegistration registration);
		
		void Deregister(IRegistration registration);
		
		IRegistration Register(ServiceInformation service);
	}
}
