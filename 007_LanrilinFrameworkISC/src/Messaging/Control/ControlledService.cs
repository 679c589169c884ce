#region Using declarations

using System;

using Lanrilin.Framework.ISC.Messaging.Locator;
using Lanrilin.Framework.ISC.Core;
using Lanrilin.Framework.ISC.Core.Loaders;
using Lanrilin.Framework.ISC.Core.Threading;
using Lanrilin.Framework.ISC.Messaging.Runtime;

#endregion

namespace Lanrilin.Framework.ISC.Messaging.Control
{

  /// <summary>
  /// This class offer a semi-implementer for a deployable service. Through an
  /// Attach method it accepts an IControllable interface (usually, but not 
  /// necessarily, a Gateway) and applies a minimal set of behaviour to deal with
  /// a Control Fabric
  /// </summary>
  /// <remarks>
  /// A semi-implementer is a class that partially implements the behaviour of the type, 
  /// while all the abstract methods have to be implemented by an extender. The main difference
  /// between a semi-implementer and an extender is that the former has a clear and stable
  /// (i.e. version-independent) set of behaviour: should an extender want to differentiate from
  /// a semi-implementer, it is enough for him to copy the code of the semi-implementer and apply
  /// modifications rather than extending it.
  /// </remarks>
  public class ControlledService
  {
    public ServiceInformation Information { get; private set; }

    /// <summary>Manage incoming control commands</summary>
    internal void HandleControlCommand(object sender, ControllableEventArgs<ControlCommand> e)
    {
      // Operations with no case here are ignored without error.
      switch (e.Data.Operation)
      {
        case ControlCommandOperations.Activate:
          OnActivate(sender, e.Source);
          break;
        case ControlCommandOperations.Deactivate:
          OnDeactivate(sender, e.Source);
          break;
        case ControlCommandOperations.Shutdown:
          OnShutdown(sender, e.Source);
          break;
        case ControlCommandOperations.ProbeRequest:
          OnProbe(sender, e.Source, ProbeReq.FromControlCommand(e.Data));
          break;
      }
    }

    #region Protected methods

    /// <summary>
    /// Activating is raised while Role is still the old value, and Activated after it is Active.
    /// </summary>
    internal void OnActivate(object sender, IControllable source)
    {
      EventForwarder.Fire(Activating, sender, new ControllableEventArgs<ServiceInformation>(source, Information));
      Role = RegistrationRole.Active;
      EventForwarder.Fire(Activated, sender, new ControllableEventArgs<ServiceInformation>(source, Information));
    }

    /// <summary>
    /// Role turns Passive before either event, so Deactivating handlers already see Passive.
    /// </summary>
    internal void OnDeactivate(object sender, IControllable source)
    {
      Role = RegistrationRole.Passive;
      EventForwarder.Fire(Deactivating, sender, new ControllableEventArgs<ServiceInformation>(source, Information));
      EventForwarder.Fire(Deactivated, sender, new ControllableEventArgs<ServiceInformation>(source, Information));
    }

    internal void OnShutdown(object sender, IControllable source)
    {
      EventForwarder.Fire(Shutdown, sender, new ControllableEventArgs<ServiceInformation>(source, Information));
    }

    internal void OnProbe(object sender, IControllable source, ProbeReq e)
    {
      // Without a Probed handler the reply is sent here with a fixed workload of 10; with one, the
      // handler must send the reply.
      if( Probed == null )
      {
        var rsp = new ProbeRsp(e, new ServiceRuntimeInformation() { Workload = 10 });
        rsp.AddStamp("Received");
        source.SendCommand(rsp.ToControlMessage());
      }
      else
      {
        e.AddStamp("Received");
        EventForwarder.Fire(Probed, sender, new ControllableEventArgs<ProbeReq>(source, e));
      }
    }
    #endregion
    #region IControllable Members

    /// <summary>
    /// Starts Passive until an Activate command arrives.
    /// </summary>
    public ControlledService(ServiceInformation si)
    {
      Information = si;
      Role = RegistrationRole.Passive;
    }

    public virtual void Attach(IControllable c)
    {
      c.ControlCommand += HandleControlCommand;
    }

    public virtual event EventHandler<ControllableEventArgs<ProbeReq>> Probed;

    public virtual event EventHandler<ControllableEventArgs<ServiceInformation>> Activating;

    public virtual event EventHandler<ControllableEventArgs<ServiceInformation>> Activated;

    public virtual event EventHandler<ControllableEventArgs<ServiceInformation>> Deactivating;

    public virtual event EventHandler<ControllableEventArgs<ServiceInformation>> Deactivated;

    public virtual RegistrationRole Role { get; private set; }

    #endregion

    /// <summary>Called when the pocess will be closed</summary>
    public virtual event EventHandler<ControllableEventArgs<ServiceInformation>> Shutdown;
  }
}
