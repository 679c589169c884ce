/*
 * Pairs a publisher with a query service under one scope and subject: InternalPublisher carries
 * the message stream, and InternalQueryService receives TCheckpoint queries that are answered with
 * alignment messages through StatefulSubscription. Both inner services register through one
 * CompositeRegisterer built with ServiceInterface.Observed, and the public events are routed to
 * whichever inner service raises them. Each received query becomes a NewSubscriber event carrying
 * a StatefulSubscription whose methods reply on that query. Start, Pause, Shutdown and Dispose act
 * on both inner services, and Control combines their controls.
 */
using Lanrilin.Framework.ISC.Core.Threading;
using Lanrilin.Framework.ISC.Data;
using Lanrilin.Framework.ISC.Messaging.Control;
using Lanrilin.Framework.ISC.Messaging.Locator;
using Lanrilin.Framework.ISC.Messaging.Runtime.Services.Statistics;
using Lanrilin.Framework.Monitoring;
using Lanrilin.Framework.Monitoring.Exposers;
using System;
using System.Collections.Generic;

namespace Lanrilin.Framework.ISC.Messaging.Runtime.Services
{
  /// <summary>
  /// Publisher used inside StatefulPublisher; built through the internal base constructor, so it
  /// has no Name or monitoring entry, and it attaches no dispatcher of its own.
  /// </summary>
  internal class InternalPublisher<T>: Publisher<T> where T : class, ISerializable
  {
    internal InternalPublisher(IRegisterer registerer, string scope, string subject, string[] partitions, ServiceInterface interfaces, ServiceBehavior behavior, EndpointAddress[] endpoints, string family, IDispatchingContext dispctx)
        : base(registerer, scope, subject, partitions, interfaces, behavior, endpoints, family, dispctx)
    {
    }

    protected override void  CreateDispatcher()
    {
      //do nothing
    }
  }

  #region Classe StatefulPublisher
  /// <summary>
  /// Partitioned publisher for class T
  /// </summary>
  /// <typeparam name="T">Type of sent class</typeparam>
  [Monitorable("StatefulPublisher", "The StatefulPublisher class", MonitorLevelTypes.Framework, "Framework.StatefulPublisher")]
  internal class StatefulPublisher<TCheckpoint, T> : IService, IDisposable where TCheckpoint : class, ISerializable, new() where T : class, ISerializable
  {
    #region Campi

    /// <summary>
    /// Carries the live stream; Threading and Information read through it.
    /// </summary>
    [Monitorable("Publisher", "The publisher that sends the messages", MonitorLevelTypes.Framework, "Framework.StatefulPublisher.Publisher")]
    private InternalPublisher<T> _publisher;

    /// <summary>
    /// Receives checkpoint queries from subscribers and sends their alignment replies.
    /// </summary>
    [Monitorable("QueryService", "The query service used to align", MonitorLevelTypes.Framework, "Framework.StatefulPublisher.QueryService")]
    private InternalQueryService<TCheckpoint, T> _queryService;
    #endregion

    #region Proprietà

    internal ThreadingInformation Threading
    {
      get { return _publisher == null ? null : _publisher.Threading; }
    }

    public ServiceInformation Information
    {
      get { return _publisher == null ? null : _publisher.Information; }
    }

    public Status<ServiceStatus> Status
    {
      get;
      private set;
    }

    public CompositeControlledService Control
    {
      get;
      private set;
    }

    public PublisherStatistics Statistics
    {
      get;
      private set;
    }
    #endregion

    #region Eventi

    public event EventHandler<CancelPartitionedEventArgs<EndpointAddress>> AcceptingConnection
    {
      add { _queryService.AcceptingConnection += value; }
      remove { _queryService.AcceptingConnection -= value; }
    }

    public event EventHandler<PartitionedEventArgs<Exception>> Error
    {
      // A handler added here is registered on both inner services, so it may be raised by either
      // one.
      add { _publisher.Error += value; _queryService.Error += value; }
      remove { _publisher.Error -= value; _queryService.Error -= value; }
    }

    public event EventHandler<CancelPartitionedEventArgs<T>> Sending
    {
      add { _publisher.Sending += value; }
      remove { _publisher.Sending -= value; }
    }

    /// <summary>
    /// Raised once for each query received by the query service.
    /// </summary>
    public event EventHandler<PartitionedEventArgs<StatefulSubscription>> NewSubscriber;
    #endregion

    #region Gestione degli Eventi

    internal virtual void HandleSubscribed(object sender, PartitionedEventArgs<QueryService<TCheckpoint, T>.Query> e)
    {
      var query = e.Data;
      OnNewSubscriber(sender, e, query);
    }

    protected virtual void OnNewSubscriber(object sender, PartitionedEventArgs<QueryService<TCheckpoint, T>.Query> e, QueryService<TCheckpoint, T>.Query query)
    {
      // Wraps the query in a StatefulSubscription and keeps the incoming event's partition fields
      // and tag.
      EventForwarder.Fire(NewSubscriber, sender, new PartitionedEventArgs<StatefulSubscription>(new StatefulSubscription(query), e.EventPartition, e.InvolvedPartitions, e.DataPartition, e.Tag));
    }
    #endregion

    #region Metodi
    private void Create(IRegisterer registerer, string scope, string subject, string[] partitions, ServiceBehavior behavior, Dictionary<ServiceInterface, EndpointAddress[]> endpoints, string family, IDispatchingContext dispctx)
    {
      CompositeRegisterer compreg = new CompositeRegisterer(registerer, ServiceInterface.Observed);
      
      // When endpoints is given it must contain both the Publish and Query keys, otherwise the
      // indexer throws KeyNotFoundException; a null dictionary leaves both endpoint arrays null.
      var endp = (endpoints == null ? null : endpoints[ServiceInterface.Publish]);

      var queryEndpoints = (endpoints == null ? null : endpoints[ServiceInterface.Query]);

      _publisher = new InternalPublisher<T>(compreg, scope, subject, partitions, ServiceInterface.Publish, behavior, endp, family, dispctx);

      // The query service gets a fresh TCheckpoint, which is what the new() constraint on
      // TCheckpoint allows.
      _queryService = new InternalQueryService<TCheckpoint, T>(compreg, scope, subject, partitions, new TCheckpoint(), ServiceInterface.Query, behavior, queryEndpoints, family, dispctx);
      _queryService.QueryReceived += HandleSubscribed;
      Status = new Status<ServiceStatus>(_publisher.Status.Data);
      Statistics = new PublisherStatistics();
      // Through the Sending accessor this handler lands on the inner publisher's Sending event.
      Sending += Statistics.HandleSending;
      _publisher.Status.Changed += Statistics.HandleStatusChanged;
      // Groups both inner controls under the publisher's information.
      Control = new CompositeControlledService(_publisher.Information, new ControlledService[] { _publisher.Control, _queryService.Control });
    }
    #endregion

    #region Costruttori
    internal StatefulPublisher(IRegisterer registerer, string scope, string subject, string[] partitions, ServiceBehavior behavior, Dictionary<ServiceInterface, EndpointAddress[]> endpoints, string family, IDispatchingContext dispctx)
    {
      Create(registerer, scope, subject, partitions, behavior, endpoints, family, dispctx);
    }
    #endregion

    #region Enumerazioni
    internal enum StatefulPublisherCommands
    {
      Reset = -10
    }
    #endregion

    #region Metodi pubblici
    public virtual void Reset()
    {
      // Reset travels as a default(T) message with tag -10, outside the positive tags the shared
      // counter hands out; the internal Send overload accepts that tag and skips the null check.
      _publisher.Send(default(T), (long) StatefulPublisherCommands.Reset);
    }

    public virtual void Send(string partition, T message)
    {
      // Null checks and tagging are done by Publisher.Send.
      _publisher.Send(partition, message);
    }

    public virtual void Send(T message)
    {
      _publisher.Send(message);
    }

    [Obsolete("This method will be removed in future versions. Use method Pause instead to disconnect all subscribers", false)]
    public virtual void Unsubscribe()
    {
      _publisher.DisconnectAll();
    }

    public virtual void Pause()
    {
      // The query service is paused before the publisher, and Start brings them up in the same
      // order.
      _queryService.Pause();
      _publisher.Pause();
    }

    public virtual void Start()
    {
      // Before starting, the publisher's hops are appended to the query service's information.
      _queryService.Information.Hops.AddRange(_publisher.Information.Hops);
      _queryService.Start();
      _publisher.Start();
    }

    public void Shutdown(int timeout, bool waitForCompletion=true)
    {
      // Publisher.Shutdown already disposes the inner publisher, and the later Dispose call copes
      // with that because Publisher.Dispose checks for null.
      _publisher.Shutdown(timeout, waitForCompletion);
      _queryService.Shutdown(timeout, waitForCompletion);
      Dispose();
    }

    /// <summary>
    /// Handle given to NewSubscriber handlers for one query: Checkpoint is the requested
    /// TCheckpoint and each Send method returns the query's bool result.
    /// </summary>
    internal class StatefulSubscription
    {
      private QueryService<TCheckpoint, T>.Query _query;

      internal StatefulSubscription(QueryService<TCheckpoint, T>.Query query)
      {
        _query = query;
      }

      public TCheckpoint Checkpoint
      {
        get { return _query.RequestedQuery; }
      }

      public bool SendAlignmentDiscard()
      {
        return _query.SendDiscard();
      }

      public bool SendAlignmentOnBehalfOfPartition(string partition)
      {
        return _query.SendDiscardOnBehalfOfPartition(partition);
      }

      public bool SendAlignmentMessage(string partition, T message)
      {
        return _query.SendItem(partition, message);
      }

      public bool SendAlignmentEnd(T checkpointMessage)
      {
        return _query.SendEnd(checkpointMessage);
      }
    }
    #endregion

    #region IDisposable Members

    #region Dispose
    /// <summary>
    /// Disposes and clears the publisher, then the query service; with disposing false nothing is
    /// released.
    /// </summary>
    public virtual void Dispose(bool disposing)
    {
      if (disposing)
      {
        // Free other state (managed objects).
        if (_publisher != null)
          _publisher.Dispose();
        _publisher = null;
        if (_queryService != null)
          _queryService.Dispose();
        _queryService = null;
     }
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    ~StatefulPublisher()
    {
      Dispose(false);
    }
    #endregion

    #endregion
  }
  #endregion
}
