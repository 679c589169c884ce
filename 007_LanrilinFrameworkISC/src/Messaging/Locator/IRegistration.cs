/*
 * Serializable registration record with an integer identifier, the service it describes, a
 * settable role and a Copy method.
 */
using Lanrilin.Framework.ISC.Messaging.Runtime;

namespace Lanrilin.Framework.ISC.Messaging.Locator
{
	public interface IRegistration : ISerializable
	{
		int Identifier { get; }
		
		ServiceInformation Service { get; }
		
		RegistrationRole Role { get; set; }

		void Activate();

		void Deregister();

		IRegistration Copy();
	}
}
