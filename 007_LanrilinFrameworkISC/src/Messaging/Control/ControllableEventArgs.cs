#region Using declarations

using System;

#endregion

namespace Lanrilin.Framework.ISC.Messaging.Control
{

  /// <summary>
  /// Event arguments of control commands received by a controlled service
  /// </summary>
  /// <typeparam name="T">Type containing the command parameters</typeparam>
  public class ControllableEventArgs<T> : MessagingEventArgs<T>
  {
    /// <summary>
    /// Service from which the command originates
    /// </summary>
    public IControllable Source { get; set; }

    /// <summary>
    /// Creates a new instance of the event argument
    /// </summary>
    /// <param name="source">Service originating the command</param>
    /// <param name="data">Contains the data associated to the command</param>
    public ControllableEventArgs(IControllable source, T data)
      : base(data, 0)
    {
      // The base receives 0 as its second argument for every control command.
      Source = source;
    }
  }
}
