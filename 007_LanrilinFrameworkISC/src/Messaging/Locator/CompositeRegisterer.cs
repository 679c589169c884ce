/*
 * Gathers separate registrations of the parts of one composite ServiceInterface. The merged
 * service is passed to the inner IRegisterer only once every composite flag is present; until then
 * Register returns null. Activate, Deactivate and Deregister send a clone whose Interfaces is the
 * full composite, and fall back to the last registration when given null. Every member locks the
 * same object.
 */
using Lanrilin.Framework.ISC.Core;
using Lanrilin.Framework.ISC.Messaging.Runtime;

namespace Lanrilin.Framework.ISC.Messaging.Locator
{
  internal class CompositeRegisterer : IRegisterer
  {
    private IRegisterer _registerer;

    private ServiceInterface _composite;

    /// <summary>
    /// Merged service still waiting to be registered. It is null when nothing is pending, that is,
    /// after a full registration or a Deregister.
    /// </summary>
    private ServiceInformation _actual = null;

    private IRegistration _actualRegistration = null;

    private object synchObj = new object();
      
    internal CompositeRegisterer(IRegisterer registerer, ServiceInterface composite)
    {
      _registerer = registerer;
      _composite = composite;
    }

    public IRegistration  Activate(IRegistration registration)
    {
      lock(synchObj){
        // A null argument falls back to the last registration; if none exists yet, null is
        // returned.
        if(registration == null) registration = _actualRegistration;
        if(registration == null) return null;
        var reg = (IRegistration)registration.Clone();
        // Only the clone is changed, so the inner registerer sees the full composite interface
        // set.
        reg.Service.Interfaces = _composite;

        _actualRegistration = _registerer.Activate(reg);
        return _actualRegistration;
      }
    }

    public IRegistration Deactivate(IRegistration registration)
    {
      lock (synchObj)
      {
        if (registration == null) registration = _actualRegistration;
        if (registration == null) return null;

        var reg = (IRegistration)registration.Clone();
        reg.Service.Interfaces = _composite;

        _actualRegistration = _registerer.Deactivate(reg);
        return _actualRegistration;
      }
    }
    
    public void Deregister(IRegistration registration)
    {
      lock(synchObj){
        _actual = null;
        if(registration == null) registration = _actualRegistration;
        if(registration == null) return;
        var reg = (IRegistration)registration.Clone();
        reg.Service.Interfaces = _composite;
        _registerer.Deregister(reg);
      }
    }

    public IRegistration  Register(ServiceInformation service)
    {
      lock(synchObj){
        // Registering an interface that is already pending throws DoubleRegistrationException.
        if(_actual != null && (_actual.Interfaces & service.Interfaces) != 0)
          throw new DoubleRegistrationException(service, service.Interfaces.ToString());
        if(_actual == null)
          _actual = (ServiceInformation)service.Clone();

        _actual.AddInterface(service.Interfaces, service.Endpoints);
        _actualRegistration = null;
        // For example, with composite A|B, registering A stores it and returns null. Registering B
        // then completes A|B and calls the inner Register.
        if((_actual.Interfaces & _composite) == _composite)
        {
          var doAll = _actual;
          try
          {
            _actualRegistration = _registerer.Register(doAll);
            // Clearing the pending service lets the next round start from empty.
            _actual = null;
          }
          catch(RegistrationException ex)
          {
            // On failure only the interfaces just added are removed, so the earlier parts stay
            // pending and a retry can complete the set.
            _actual.RemoveInterface(service.Interfaces, service.Endpoints);
            throw ex;
          }
        }
        return _actualRegistration;
      }
    }
  }

}
