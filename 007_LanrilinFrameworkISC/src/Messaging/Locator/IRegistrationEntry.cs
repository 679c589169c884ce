/*
 * Pairs a registration with the name of the node that holds it.
 */
namespace Lanrilin.Framework.ISC.Messaging.Locator
{
    public interface IRegistrationEntry
    {
        IRegistration Registration { get;}
        string Node { get;}
    }
}
