/*
 * Wraps a MultiExecutor built with no partitions and exposes it as a request/response service.
 * Events from the inner executor arrive at the Handle methods, which re-raise them through the On
 * methods as this class's own events. Incoming requests are rewrapped as Executor.Request objects
 * that carry a cloned payload and reply through the inner request context. Both constructors run
 * Create first, which wires these handlers, the statistics and the dispatcher in one pass; the
 * dispatcher it attaches is the one the forwarding On methods use. After disposal the delegating
 * properties return null.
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


namespace Lanrilin.Framework.ISC.Messaging.Runtime.Services
{
  [Monitorable("Executor", "The Executor class", MonitorLevelTypes.Framework, "Framework.Executor")]
  public class Executor<TRequest, TResponse> : IService, IDisposable where TRequest : class, ISerializable where TResponse : class, ISerializable
  {
    #region Fields

    protected Logger _logger;
    /// <summary>
    /// Inner executor that does the actual work; Threading, Information and Control read through it
    /// and return null once Dispose has cleared it.
    /// </summary>
    private MultiExecutor<TRequest, TResponse> _executor;
    #endregion

    #region Properties

    internal ThreadingInformation Threading
    {
      get { return _executor == null ? null : _executor.Threading; }
    }

    [Monitorable("Name", "The service name", MonitorLevelTypes.Framework, "Framework.Executor.ServiceName")]
    public string Name
    {
      get;
      private set;
    }

    [Monitorable("ServiceInformation", "The service information", MonitorLevelTypes.Framework, "Framework.Executor.ServiceInformation")]
    public ServiceInformation Information
    {
      get { return _executor == null ? null : _executor.Information; }
    }


    [Monitorable("Status", "The executor's status", MonitorLevelTypes.Framework, "Framework.Executor.Status")]
    public Status<ServiceStatus> Status
    {
      get;
      private set;
    }

    public ControlledService Control
    {
      get { return _executor == null ? null : _executor.Control; }
    }

    [Monitorable("Statistics", "The executor's statistics", MonitorLevelTypes.Framework, "Framework.Executor.Statistics")]
    public ExecutorStatistics Statistics
    {
      get;
      private set;
    }
    #endregion

    #region Events
    public event EventHandler<CancelPartitionedEventArgs<EndpointAddress>> AcceptingConnection;
    public event EventHandler<PartitionedEventArgs<Exception>> Error;
    public event EventHandler<PartitionedEventArgs<Request>> Abort;
    public event EventHandler<PartitionedEventArgs<EndpointAddress>> RequesterDisconnected;
    public event EventHandler<PartitionedEventArgs<Request>> RequestReceived;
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

    /// <summary>
    /// Converts the inner request into an Executor.Request built from e.Data.RequestReceived,
    /// keeping the incoming partition fields and tag; that tag is the one Reply(TResponse) later
    /// passes back to the context.
    /// </summary>
    internal virtual void HandleAbort(object sender, PartitionedEventArgs<MultiExecutor<TRequest, TResponse>.Request> e)
    {
      this.OnAbort(sender, e.EventPartition, e.InvolvedPartitions, e.DataPartition, e.Tag, new Request(e.Data.RequestReceived, e.Tag, e.Data, this));
    }

    internal virtual void HandleRequesterDisconnected(object sender, PartitionedEventArgs<EndpointAddress> e)
    {
      this.OnRequesterDisconnected(sender, e);
    }

    internal virtual void HandleRequest(object sender, PartitionedEventArgs<MultiExecutor<TRequest, TResponse>.Request> e)
    {
      this.OnRequestReceived(sender, e.EventPartition, e.InvolvedPartitions, e.DataPartition, e.Tag, new Request(e.Data.RequestReceived, e.Tag, e.Data, this));
    }

    #endregion

    #region Event Calling

    /// <summary>
    /// Unlike the forwarding On methods, this raises the event with EventForwarder.Fire rather than
    /// through Threading.Dispatcher, and passes on the same CancelPartitionedEventArgs object the
    /// inner executor raised.
    /// </summary>
    protected virtual void OnAcceptingConnection(object sender, CancelPartitionedEventArgs<EndpointAddress> e)
    {
      EventForwarder.Fire(AcceptingConnection, sender, e, _logger, "Executor.AcceptingConnection");
    }

    internal void OnError(object sender, PartitionedEventArgs<Exception> e)
    {
      // Forwarded via Threading.Dispatcher, the dispatcher that CreateDispatcher assigns during
      // Create.
      EventForwarder.Forward(Threading.Dispatcher, Error, sender, e, _logger, "Executor.Error");
    }

    internal void OnRequesterDisconnected(object sender, PartitionedEventArgs<EndpointAddress> e)
    {
      EventForwarder.Forward(Threading.Dispatcher, RequesterDisconnected, sender, e, _logger, "Executor.ClientDisconnected");
    }

    internal void OnAbort(object sender, string eventPartition, string[] involvedPartitions, string dataPartition, long tag, Request request)
    {
      EventForwarder.Forward(Threading.Dispatcher, Abort, sender, new PartitionedEventArgs<Request>(request, eventPartition, involvedPartitions, dataPartition, tag), _logger, "Executor.Abort");
    }

    internal void OnRequestReceived(object sender, string eventPartition, string[] involvedPartitions, string dataPartition, long tag, Request request)
    {
      EventForwarder.Forward(Threading.Dispatcher, RequestReceived, sender, new PartitionedEventArgs<Request>(request, eventPartition, involvedPartitions, dataPartition, tag), _logger, "Executor.RequestReceived");
    }

    #endregion
                   
    #region Methods

    /// <summary>
    /// Attaches a dispatcher named after the subject, e.g. subject "Orders" gives
    /// "Executor/Orders", and routes the dispatcher's own errors to Error with null partition
    /// fields and tag 0; subclasses can override it to skip dispatcher creation.
    /// </summary>
    protected virtual void CreateDispatcher()
    {
      Threading.Dispatcher = EventForwarder.AttachDispatcher(Threading.Context, "Executor/" + Information.Subject);
      Threading.Dispatcher.Error += (sender, e) => EventForwarder.Fire(Error, sender, new PartitionedEventArgs<Exception>(e.Error, null, null, null, 0));
    }

    private void Create(IRegisterer registerer, string scope, string subject, TRequest prototype, ServiceInterface interfaces, ServiceBehavior behavior, EndpointAddress[] endpoints, string family, IDispatchingContext dispctx)
    {
      _executor = new MultiExecutor<TRequest, TResponse>(registerer, scope, subject, null, prototype, interfaces, behavior, endpoints, family, dispctx);

      _executor.AcceptingConnection += HandleAcceptingConnection;
      _executor.Error += HandleError;
      _executor.Abort += HandleAbort;
      _executor.RequesterDisconnected += HandleRequesterDisconnected;
      _executor.RequestReceived += HandleRequest;
      // Statistics hook onto this class's AcceptingConnection, RequesterDisconnected and
      // RequestReceived events, so they see what the wrapper re-raises, whereas response sending
      // and status changes are taken directly from the inner executor.
      Status = new Status<ServiceStatus>(_executor.Status.Data);
      Statistics = new ExecutorStatistics();
      AcceptingConnection += Statistics.HandleAcceptingConnection;
      RequesterDisconnected += Statistics.HandleRequesterDisconnected;
      RequestReceived += Statistics.HandleRequestReceived<TRequest, TResponse>;
      _executor.Sending += Statistics.HandleResponseSending<TResponse>;
      _executor.Status.Changed += Statistics.HandleStatusChanged;
      // Must follow the creation of _executor, because CreateDispatcher reads Threading and
      // Information.Subject, which both come from the inner executor.
      CreateDispatcher();
      // Logger name has the form "Executor [scope@subject]", e.g. scope "Risk" and subject
      // "Pricing" give "Executor [Risk@Pricing]".
      _logger = Logger.Get(String.Format("Executor [{0}@{1}]", scope, subject), this);
    }
    #endregion

    #region constructors
    /// <summary>
    /// Takes an explicit registerer and interface and, unlike the public constructor, sets no Name
    /// and adds no monitoring entry.
    /// </summary>
    internal Executor(IRegisterer registerer, string scope, string subject, TRequest prototype, ServiceInterface interfaces, ServiceBehavior behavior, EndpointAddress[] endpoints, string family, IDispatchingContext dispctx)
    {
      Create(registerer, scope, subject, prototype, interfaces, behavior, endpoints, family, dispctx);
    }

    /// <summary>
    /// Falls back to ISCContext.ServiceLocator when no locator is given and registers the Executor
    /// interface.
    /// </summary>
    public Executor(string scope, string subject, TRequest prototype, ServiceBehavior behavior = ServiceBehavior.Exclusive, EndpointAddress[] endpoints = null, string family = null, IDispatchingContext dispctx = null, ILocator locator = null)
    {
      Create(locator == null ? ISCContext.ServiceLocator : locator, scope, subject, prototype, ServiceInterface.Executor, behavior, endpoints, family, dispctx);
      // Appends the object's hash code to the logger-style label, e.g. "Executor
      // [Risk@Pricing]_12345".
      Name = String.Format("Executor [{0}@{1}]", scope, subject) + "_" + GetHashCode();
      // The monitoring entry added here is removed in Dispose(true).
      ISCContext.Monitoring.Add(new TaggedMembersExposer(this), "Executor");
    }
    #endregion

    #region public methods
    public void Pause()
    {
      _executor.Pause();
    }

    public void Start()
    {
      _executor.Start();
    }

    /// <summary>
    /// Only forwards to the inner executor; unlike Publisher.Shutdown it does not dispose this
    /// object.
    /// </summary>
    public void Shutdown(int timeout, bool waitForCompletion=true)
    {
      _executor.Shutdown(timeout, waitForCompletion);
    }

    /// <summary>
    /// Request handed to RequestReceived and Abort handlers; it holds its own clone of the payload
    /// and answers through the inner executor's request context.
    /// </summary>
    public class Request : ICloneable
    {
      private long _tag;
      private MultiExecutor<TRequest, TResponse>.Request _context;
      private Executor<TRequest, TResponse> _issuer;
      #region public properties

      public TRequest RequestReceived
      {
        get;
        private set;
      }

      public EndpointAddress RequesterEndpointAddress
      {
        get { return _context.RequesterEndpointAddress; }
      }

      #endregion
      #region constructor
      /// <summary>
      /// Clones the payload so each handler works on its own copy; a null payload leaves
      /// RequestReceived null.
      /// </summary>
      internal Request(TRequest request, long tag, MultiExecutor<TRequest, TResponse>.Request context, Executor<TRequest, TResponse> issuer)
      {
        _tag = tag;
        _context = context;
        _issuer = issuer;
        if (request != null)
          RequestReceived = (TRequest)request.Clone();
      }
      #endregion
      #region public methods

      /// <summary>
      /// Replies with the stored tag and a true flag; the bool result comes from the inner
      /// context's Reply.
      /// </summary>
      public bool Reply(TResponse response)
      {
        if (response == null) throw new ArgumentNullException("response");
        return _context.Reply(response, _tag, true);
      }

      /// <summary>
      /// Error reply; unlike the response overload it passes no tag to the context.
      /// </summary>
      public bool Reply(RemoteException ex)
      {
        if (ex == null) throw new ArgumentNullException("ex");
        return _context.Reply(ex);
      }

      /// <summary>
      /// MemberwiseClone shares the tag, context and issuer with the original while the payload is
      /// cloned again, so both copies reply through the same context.
      /// </summary>
      public object Clone()
      {
        var result = (Request)MemberwiseClone();
        result.RequestReceived = (TRequest) RequestReceived.Clone();
        return result;
      }
      #endregion
    }
    #endregion

    #region IDisposable Members

    /// <summary>
    /// With disposing false, as from the finalizer, nothing is released; with true it removes the
    /// monitoring entry, disposes threading before the inner executor and clears _executor, so a
    /// second call only repeats the monitoring removal.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
      if (disposing)
      {
        // Free other state (managed objects).
        ISCContext.Monitoring.Remove(this);
        if (Threading != null)
          Threading.Dispose();
        if (_executor != null)
          _executor.Dispose();
        _executor = null;
      }
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    ~Executor()
    {
      Dispose(false);
    }
    #endregion
  }
}
