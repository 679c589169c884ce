/*
 * Wraps a MultiPublisher<T> and exposes it as a partitioned publish service. Inner Error, Sending
 * and AcceptingConnection events enter through the Handle methods and are re-raised by the On
 * methods, with Error forwarded through the dispatcher and the other two fired directly. The
 * public Send overloads reject null messages and stamp each message with a tag from a counter
 * shared by every publisher of the same T. Both constructors run Create first, which builds the
 * inner publisher, wires events and statistics, attaches the dispatcher and sets the logger;
 * Shutdown stops the inner publisher and then disposes this object.
 */
using Lanrilin.Framework.ISC.Core;
using Lanrilin.Framework.ISC.Core.Threading;
using Lanrilin.Framework.ISC.Data;
using Lanrilin.Framework.ISC.Messaging.Control;
using Lanrilin.Framework.ISC.Messaging.Locator;
using Lanrilin.Framework.ISC.Messaging.Runtime.Services.Statistics;
using Lanrilin.Framework.Logging;
using Lanrilin.Framework.Monitoring;
using Lanrilin.Framework.Monitoring.Exposers;
using System;
using System.Threading;


namespace Lanrilin.Framework.ISC.Messaging.Runtime.Services
{
  /// <summary>
  /// Partitioned publisher for class T
  /// </summary>
  /// <typeparam name="T">Type of sent class</typeparam>
  [Monitorable("Publisher", "The Publisher class", MonitorLevelTypes.Framework, "Framework.Publisher")]
  public class Publisher<T> : IService, IDisposable where T : class, ISerializable
  {
    #region Fields
    protected Logger _logger;

    /// <summary>
    /// Inner publisher; Threading, Information and Control return null after Dispose sets it to
    /// null.
    /// </summary>
    private MultiPublisher<T> _publisher;

    /// <summary>
    /// Static in a generic class, so one counter exists per closed type T and is shared by all its
    /// instances; Interlocked.Increment hands out tags 1, 2, 3 and so on even across threads.
    /// </summary>
    static long _progressive;
    #endregion

    #region Properties

    internal ThreadingInformation Threading
    {
      get { return _publisher == null ? null : _publisher.Threading; }
    }

    [Monitorable("Name", "The publisher's service unique name", MonitorLevelTypes.Framework, "Framework.Publisher.ServiceName")]
    public string Name
    {
      get;
      private set;
    }

    [Monitorable("ServiceInformation", "The publisher's information", MonitorLevelTypes.Framework, "Framework.Publisher.ServiceInformation")]
    public ServiceInformation Information
    {
      get { return _publisher == null ? null : _publisher.Information; }
    }

    [Monitorable("Status", "The publisher's status", MonitorLevelTypes.Framework, "Framework.Publisher.Status")]
    public Status<ServiceStatus> Status
    {
      get;
      private set;
    }

    public ControlledService Control
    {
      get { return _publisher == null ? null : _publisher.Control; }
    }

    [Monitorable("Statistics", "The publisher's statistics", MonitorLevelTypes.Framework, "Framework.Publisher.Statistics")]
    public PublisherStatistics Statistics
    {
      get;
      private set;
    }
    #endregion

    #region Events
    public event EventHandler<CancelPartitionedEventArgs<EndpointAddress>> AcceptingConnection;
    public event EventHandler<PartitionedEventArgs<Exception>> Error;
    public event EventHandler<CancelPartitionedEventArgs<T>> Sending;
    #endregion

    #region Event Handling

    internal virtual void HandleAcceptingConnection(object sender, CancelPartitionedEventArgs<EndpointAddress> e)
    {
      this.OnAcceptingConnection(sender, e);
    }

    internal virtual void HandleError(object sender, PartitionedEventArgs<Exception> e)
    {
      this.OnError(sender, e);
    }

    internal virtual void HandleSending(object sender, CancelPartitionedEventArgs<T> e)
    {
      this.OnSending(sender, e);
    }

    #endregion

    #region Event Calling

    protected virtual void OnAcceptingConnection(object sender, CancelPartitionedEventArgs<EndpointAddress> e)
    {
      EventForwarder.Fire(AcceptingConnection, sender, e, _logger, "Publisher.AcceptingConnection");
    }

    protected virtual void OnError(object sender, PartitionedEventArgs<Exception> e)
    {
      EventForwarder.Forward(Threading.Dispatcher, Error, sender, e, _logger, "Publisher.Error");
    }

    protected virtual void OnSending(object sender, CancelPartitionedEventArgs<T> e)
    {
      // Fired with the original CancelPartitionedEventArgs, so handlers, including the statistics
      // hooked in Create, see the message being sent.
      EventForwarder.Fire(Sending, sender, e, _logger, "Publisher.Sending");
    }
    #endregion

    /// <summary>
    /// Dispatcher is named "Publisher/" plus the subject; errors raised by the dispatcher itself go
    /// to Error with null partitions and tag 0. InternalPublisher overrides this to attach none.
    /// </summary>
    protected virtual void CreateDispatcher()
    {
      Threading.Dispatcher = EventForwarder.AttachDispatcher(Threading.Context, "Publisher/" + Information.Subject);
      Threading.Dispatcher.Error += (sender, e) => EventForwarder.Fire(Error, sender, new PartitionedEventArgs<Exception>(e.Error, null, null, null, 0));
    }

    /// <summary>
    /// Takes a caller-chosen tag and skips the null check, leaving the shared counter untouched.
    /// </summary>
    internal void Send(T message, long tag)
    {
      _publisher.Send(message, tag);
    }

    private void Create(IRegisterer registerer, string scope, string subject, string[] partitions, ServiceInterface interfaces, ServiceBehavior behavior, EndpointAddress[] endpoints, string family, IDispatchingContext dispctx)
    {
      _publisher = new MultiPublisher<T>(registerer, scope, subject, partitions, interfaces, behavior, endpoints, family, dispctx);

      _publisher.Error += HandleError;
      _publisher.Sending += HandleSending;
      _publisher.AcceptingConnection += HandleAcceptingConnection;
      Status = new Status<ServiceStatus>(_publisher.Status.Data);
      Statistics = new PublisherStatistics();
      // Statistics count sends through this class's Sending event and follow status through the
      // inner publisher's Status.Changed.
      Sending += Statistics.HandleSending;
      _publisher.Status.Changed += Statistics.HandleStatusChanged;
      CreateDispatcher();
      _logger = Logger.Get(String.Format(@"Publisher [{0}@{1}.{2}]", scope, subject, partitions == null ? "*" : String.Join(".", partitions)), this);
    }

    #region Constructors
    /// <summary>
    /// Used by InternalPublisher; it sets no Name and adds no monitoring entry.
    /// </summary>
    internal Publisher(IRegisterer registerer, string scope, string subject, string[] partitions, ServiceInterface interfaces, ServiceBehavior behavior, EndpointAddress[] endpoints, string family, IDispatchingContext dispctx)
    {
      Create(registerer, scope, subject, partitions, interfaces, behavior, endpoints, family, dispctx);
    }

    public Publisher(string scope, string subject, string[] partitions = null, ServiceBehavior behavior = ServiceBehavior.Exclusive, EndpointAddress[] endpoints = null, string family = null, IDispatchingContext dispctx = null, ILocator locator = null)
    {
      // Falls back to ISCContext.ServiceLocator when no locator is given and registers the Publish
      // interface.
      Create(locator == null ? ISCContext.ServiceLocator : locator, scope, subject, partitions, ServiceInterface.Publish, behavior, endpoints, family, dispctx);
      Name = String.Format(@"Publisher [{0}@{1}.{2}]", scope, subject, partitions == null ? "*" : String.Join(".", partitions)) + "_" + GetHashCode();
      ISCContext.Monitoring.Add(new TaggedMembersExposer(this), "Publisher");
    }
    #endregion
    #region Methods

    #region public Methods
    /// <summary>
    /// Sends to one named partition with the next shared tag.
    /// </summary>
    public virtual void Send(string partition, T message)
    {
      if (message == null) throw new ArgumentNullException("message");

      _publisher.Send(partition, message, Interlocked.Increment(ref _progressive));
    }

    /// <summary>
    /// Sends without naming a partition and returns the inner publisher's int result.
    /// </summary>
    public virtual int Send(T message)
    {
      if (message == null) throw new ArgumentNullException("message");

      return _publisher.Send(message, Interlocked.Increment(ref _progressive));
    }

    [Obsolete("This method will be removed in future versions. Use method Pause instead to disconnect all subscribers", false)]
    public virtual void Disconnect(string partition)
    {
      _publisher.Disconnect(partition);
    }

    [Obsolete("This method will be removed in future versions. Use method Pause instead to disconnect all subscribers", false)]
    public virtual void DisconnectAll()
    {
      _publisher.DisconnectAll();
    }

    public virtual void Pause()
    {
      _publisher.Pause();
    }

    public virtual void Start()
    {
      _publisher.Start();
    }

    public void Shutdown(int timeout, bool waitForCompletion=true)
    {
      // Dispose follows immediately, so after Shutdown the inner publisher is gone and Threading,
      // Information and Control return null.
      _publisher.Shutdown(timeout, waitForCompletion);
      Dispose();
    }
    #endregion
    #endregion

    #region IDisposable Members

    #region Dispose
    /// <summary>
    /// Nothing is released on the finalizer path; on the disposing path it removes the monitoring
    /// entry, disposes threading, then disposes and clears the inner publisher, and a repeated call
    /// finds both null.
    /// </summary>
    public virtual void Dispose(bool disposing)
    {
      if (disposing)
      {
        // Free other state (managed objects).
        ISCContext.Monitoring.Remove(this);
        if (Threading != null)
          Threading.Dispose();
        if (_publisher != null)
          _publisher.Dispose();
        _publisher = null;
      }
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    ~Publisher()
    {
      Dispose(false);
    }
    #endregion

    #endregion
  }
}
