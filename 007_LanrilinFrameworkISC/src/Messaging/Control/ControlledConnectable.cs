/*
 * Watches one service through an ILocator and answers probe requests that arrive on attached
 * IControllable channels. The constructor keeps a clone of the service description and subscribes
 * to the locator's RegistrationUpdate, and Attach subscribes to a channel's ControlCommand. When
 * no Probed handler is registered, a probe is answered at once with a fixed workload reply;
 * otherwise it is stamped and handed to the handlers. A registration update that matches this
 * service leads to a fresh Locate query, whose result is reported through
 * ServiceAvailabilityChanged.
 */
using System;
using Lanrilin.Framework.ISC.Messaging.Runtime;
using Lanrilin.Framework.ISC.Messaging.Locator;
using Lanrilin.Framework.ISC.Core.Threading;
using Lanrilin.Framework.ISC.Data.Structure;

namespace Lanrilin.Framework.ISC.Messaging.Control
{
  /// <summary>
  /// Connectable object for (other than the original asking)
  /// Side of the ControlledService. Reacts to ProbeRequest without awkening the ControlledService 
  /// if a Probed event handle is not registered
  /// </summary>
  public class ControlledConnectable
  {
    private ILocator _locator;

    internal ControlledConnectable(ServiceInformation service, ILocator locator)
    {
      _locator = locator;
      // The matching test and the Locate query below both use this clone, not the caller's object.
      _service = (ServiceInformation)service.Clone();

      //  register to ILocator RegistrationUpdate
      _locator.RegistrationUpdate += new EventHandler<RegistrationChangedEventArgs<ServiceInformation>>(HandleServiceAvailabilityChanged);      
    }

    #region Hidden methods
    internal void HandleControlCommand(object sender, ControllableEventArgs<ControlCommand> e)
    {
      // Only ProbeRequest is acted on; every other operation is ignored here.
      switch (e.Data.Operation)
        {
        case ControlCommandOperations.ProbeRequest:
          // With no subscriber, the reply goes straight back on the source channel with Workload
          // 10 and a "Received" stamp, so the service itself is never involved.
          if (Probed == null)
          {
            var rsp = new ProbeRsp(ProbeReq.FromControlCommand(e.Data), new ServiceRuntimeInformation() {Workload = 10});
            rsp.AddStamp("Received");
            e.Source.SendCommand(rsp.ToControlMessage());
          }
          else
          {
            // With subscribers, the request is stamped and raised through Probed, and no reply is
            // sent from here.
            var req = ProbeReq.FromControlCommand(e.Data);
            req.AddStamp("Received");
            OnProbe(sender, e.Source, req);
          }
          break;
        }
    }
    internal virtual void HandleServiceAvailabilityChanged(object sender, RegistrationChangedEventArgs<ServiceInformation> e)
    {
      // An update matches when the subjects are equal, the local scope is null or equal to the
      // update's scope, and the update either carries no partitions or shares at least one with
      // this service.
      if (e.Registration.Subject == _service.Subject
        && (_service.Scope == null || _service.Scope == e.Registration.Scope)
        && (e.Registration.Partitions == null || PartitionHelper.Intersection(e.Registration.Partitions, _service.Partitions) != null)
        )
      {
        // The reported status comes from a new locator query, not from e.Status. So a Deregistered
        // update still yields Registered if another provider remains.
        var status = IsServiceAvailable ? RegistrationStatus.Registered : RegistrationStatus.Deregistered;
          OnServiceAvailabilityChanged(sender, status);
      }
    }
    
    #endregion
    #region Protected methods
    
    internal void OnProbe(object sender, IControllable source, ProbeReq e)
    {
      EventForwarder.Fire(Probed, sender, new ControllableEventArgs<ProbeReq>(source, e));
    }
    
    internal void OnServiceAvailabilityChanged(object sender, RegistrationStatus e)
    {
      EventForwarder.Fire(ServiceAvailabilityChanged, sender, new MessagingEventArgs<RegistrationStatus>(e, 0));
    }
    #endregion

    internal virtual void Attach(IControllable c)
    {
      c.ControlCommand += HandleControlCommand;
    }

    private ServiceInformation _service;
    public bool IsServiceAvailable
    {
      get
      {
        // Runs a Locate query on every read. The service counts as available when at least one
        // match is returned.
        var scalabilities = _locator.Locate(_service.Scope, _service.Subject, _service.Partitions, _service.Interfaces);
        return scalabilities != null && scalabilities.Length > 0;
      }
    }

    /// <summary>Called when the arrives a probe request</summary>
    public event EventHandler<ControllableEventArgs<ProbeReq>> Probed;
    /// <summary>Called when the availability has changed, Use IsServiceAvailable to know if it is available or not</summary>
    public event EventHandler<MessagingEventArgs<RegistrationStatus>> ServiceAvailabilityChanged;
  }
}
