namespace Lanrilin.Framework.ISC.Messaging.Runtime.Connectables {

	using System;
	using System.Threading;
    using System.Threading.Tasks;
	using Core;
	using Core.Threading;
	using Data;
	using Framework.Logging;
	using Framework.Monitoring;
	using Locator;
	using Control;
	using Monitoring.Exposers;
	using Services;
    using Statistics;

	/// <summary>
	/// Client that sends TQuery queries and receives T items until an end marker, wrapping a
	/// MultiRequester and tracking QueryStatus per partition.
	/// </summary>
	[Monitorable("QueryClient", "The QueryClient class", MonitorLevelTypes.Framework, "Framework.QueryClient")]
	public class QueryClient<TQuery, T> : IConnectable
		where TQuery : class, ISerializable,  new()
		where T : class, ISerializable {

		/// <summary>
		/// Set only by a disconnect that carries an exception and cleared by Disconnect(); while
		/// set, connection failures are retried instead of being reported.
		/// </summary>
		private bool _isAutomaticallyReconnecting = false;
		/// <summary>
		/// Source of query ids; Interlocked.Increment makes the first id 1 and keeps ids unique
		/// across threads.
		/// </summary>
		private long _queryIdProvider = (long)0;
		private MultiRequester<TQuery, T> _requester;
	    /// <summary>
	    /// Guards every Status.ChangeStatus call, because requester callbacks and the public Abort
	    /// methods can change status on different threads.
	    /// </summary>
	    private object syncObj = new object();

        protected Logger _logger;

		#region ISyncInterface

			/// <summary>
			/// Raised synchronously before the dispatcher-forwarded public events, so internal
			/// listeners see each event first.
			/// </summary>
			internal event EventHandler<PartitionedEventArgs> SynchronizerConnected;
			internal event EventHandler<PartitionedEventArgs<Exception>> SynchronizerConnectionFailed;
			internal event EventHandler<PartitionedEventArgs<Exception>> SynchronizerDisconnected;
			internal event EventHandler<PartitionedEventArgs<Exception>> SynchronizerError;
			internal event EventHandler<PartitionedEventArgs<T>> SynchronizerEnd;
			internal event EventHandler<PartitionedEventArgs<T>> SynchronizerItem;

		#endregion

		#region IConnectable

		internal ThreadingInformation Threading
		{
			get { return (_requester == null) ? null : _requester.Threading; }
		}

		[Monitorable("Service Information", "The query client's service information", MonitorLevelTypes.Framework, "Framework.QueryClient.ServiceInformation")]
		public ServiceInformation Information {
			get { return (_requester == null) ? null : _requester.Information; }
		}

		[Monitorable("Status", "The query client's status", MonitorLevelTypes.Framework, "Framework.QueryClient.Status")]
		public Status<QueryStatus> Status { get; private set; }

		public ControlledConnectable Control {
			get { return (_requester == null) ? null : _requester.Control; }
		}

		public event EventHandler<PartitionedEventArgs> Connected;
		public event EventHandler<PartitionedEventArgs<Exception>> ConnectionFailed;
		public event EventHandler<PartitionedEventArgs<Exception>> Disconnected;
		public event EventHandler<PartitionedEventArgs<Exception>> Error;

		#endregion

		#region IQueryClient<TQuery, T>

		[Monitorable("Statistics", "The query client's statistics", MonitorLevelTypes.Framework, "Framework.QueryClient.Statistics")]
		public QueryClientStatistics Statistics { get; private set; }

		public event EventHandler<PartitionedEventArgs> Discard;
		public event EventHandler<PartitionedEventArgs<T>> End;
		public event EventHandler<PartitionedEventArgs<T>> Item;
		public event EventHandler<CancelPartitionedEventArgs<TQuery>> Start;

		#endregion

		#region IConnectable methods

		public bool Connect() {
			return _requester.Connect();
		}

		public bool Connect(string partition) {
			return _requester.Connect(partition);
		}

		public void Disconnect() {
			_isAutomaticallyReconnecting = false;
			_requester.Disconnect();
		}

		public void Abort(string partition) {

			// Every involved partition must be Querying before anything is aborted; a single
			// mismatch throws and leaves every partition unchanged.
			var involvedPartitions = Information.GetInvolvedPartitions(partition);

			foreach (var pp in involvedPartitions) {

				if (Status.Partitions[pp] != QueryStatus.Querying) {
					throw new InvalidStatusException(Status.Partitions[pp].ToString(), partition, "Abort");
				}
			}

			_requester.Abort(partition);
            lock (syncObj)
            {
                // The status is reset here and not by a requester event, so after an abort every
                // involved partition reads Connected even if no end marker arrives.
                Status.ChangeStatus(QueryStatus.Connected, involvedPartitions, partition);
            }
		}

		public void Abort() {

			if (Status.Current != QueryStatus.Querying) {
				throw new InvalidStatusException(Status.Current.ToString(), "Abort");
			}

            _requester.Abort();
            lock (syncObj)
            {
                Status.ChangeStatus(QueryStatus.Connected, Information.Partitions, null);
            }
		}

		public void Query(string partition, TQuery query) {

			var involvedPartitions = Information.GetInvolvedPartitions(partition);

			foreach (var pp in involvedPartitions) {

				// Only Disconnected is rejected here, while the Query(TQuery) overload below
				// requires Connected; a partition that is already Querying may receive another
				// query.
				if (Status.Partitions[pp] == QueryStatus.Disconnected) {
					throw new InvalidStatusException(Status.Partitions[pp].ToString(), partition, "Query");
				}
			}

			_requester.Request(partition, query, Interlocked.Increment(ref _queryIdProvider));
		}

		public void Query(TQuery query) {

			if (Status.Current != QueryStatus.Connected) {
				throw new InvalidStatusException(Status.Current.ToString(), "Query");
			}

			_requester.Request(query, Interlocked.Increment(ref _queryIdProvider));
		}

		#endregion

		#region Requester handlers

		internal virtual void HandleConnected(object sender, PartitionedEventArgs e) {

			OnConnected(sender, e);
		}

		internal virtual void HandleConnectionFailed(object sender, PartitionedEventArgs<Exception> e) {

            // A failure during automatic reconnection is not reported to subscribers; instead it
            // schedules another attempt, so retries repeat every 3 seconds until a connect
            // succeeds or Disconnect() clears the flag.
            if (!_isAutomaticallyReconnecting)
            {
                OnConnectionFailed(sender, e);
            }
            else
            {
                Task.Factory.StartNew(() =>
                {
                    _logger?.WriteDebug("Trying to reconnect automatically after connection failed");
                    // This blocks a thread-pool thread for 3 seconds before each attempt.
                    Thread.Sleep(3000);
                    // This is checked after the delay, so a Disconnect() or Dispose() during the
                    // wait cancels the attempt.
                    if (_requester!=null && _isAutomaticallyReconnecting)
                        _requester.Connect(e.EventPartition);
                });
            }
        }

		internal virtual void HandleDisconnected(object sender, PartitionedEventArgs<Exception> e) {

			OnDisconnected(sender, e);

		    // A disconnect that carries an exception counts as unexpected and starts automatic
		    // reconnection; a disconnect with no exception is treated as deliberate, and nothing
		    // is retried.
		    if (e.Data != null)
		    {
		        _isAutomaticallyReconnecting = true;
		        Task.Factory.StartNew(() =>
		        {
                    _logger?.WriteDebug("Trying to reconnect automatically after disconnected");
                    Thread.Sleep(3000);
                    if (_requester != null && _isAutomaticallyReconnecting)
                        _requester.Connect(e.EventPartition);
                });
		    }
		}

        internal virtual void HandleError(object sender, PartitionedEventArgs<Exception> e)
        {
            lock (syncObj)
            {
                // On error, only a client that is Querying is returned to Connected, so a later
                // Query call is not rejected.
                if (Status.Current == QueryStatus.Querying)
                {
                    Status.ChangeStatus(QueryStatus.Connected, e.InvolvedPartitions, e.EventPartition);
                }
            }
            OnError(sender, e);
        }

        internal virtual void HandleResponse(object sender, PartitionedEventArgs<T> e) {

			// The response tag carries the QueryCommands marker; any value other than Discard or
			// one of the three end markers is delivered as an item.
			var status = (QueryCommands)e.Tag;

			if (status == QueryCommands.Discard) {

				OnDiscard(sender, new PartitionedEventArgs(e.EventPartition, e.InvolvedPartitions, e.Tag));

			} else if (status == QueryCommands.StatusEnd || status == QueryCommands.End || status == QueryCommands.FailedEnd) {

                // Status goes back to Connected before End is raised, so an End handler can issue
                // the next Query without hitting InvalidStatusException.
                lock (syncObj) { 
				    Status.ChangeStatus(QueryStatus.Connected, e.InvolvedPartitions, e.EventPartition);
                }

				OnEnd(sender, e);

			} else {
				
				OnItem(sender, e);
			}
		}

		internal virtual void HandleRequestSending(object sender, CancelPartitionedEventArgs<TQuery> e) {

			// Start subscribers may set Cancel; status moves to Querying only if the send was not
			// cancelled.
			OnQueryStart(sender, e);

		    if (!e.Cancel)
            {
                lock (syncObj)
                {
                    Status.ChangeStatus(QueryStatus.Querying, e.InvolvedPartitions, e.EventPartition);
                }
            }
		}

		#endregion

		#region protected overridable methods

		protected virtual void OnConnected(object sender, PartitionedEventArgs e) {

			EventForwarder.Fire(SynchronizerConnected, sender, e);
			EventForwarder.Forward(Threading.Dispatcher, Connected, sender, e, _logger, "QueryClient.Connected");
		}

		protected virtual void OnConnectionFailed(object sender, PartitionedEventArgs<Exception> e) {

			EventForwarder.Fire(SynchronizerConnectionFailed, sender, e);
			EventForwarder.Forward(Threading.Dispatcher, ConnectionFailed, sender, e, _logger, "QueryClient.ConnectionFailed");
		}

		protected virtual void OnDisconnected(object sender, PartitionedEventArgs<Exception> e) {

			EventForwarder.Fire(SynchronizerDisconnected, sender, e);
			EventForwarder.Forward(Threading.Dispatcher, Disconnected, sender, e, _logger, "QueryClient.Disconnected");
		}

		protected virtual void OnError(object sender, PartitionedEventArgs<Exception> e) {

			EventForwarder.Fire(SynchronizerError, sender, e);
			EventForwarder.Forward(Threading.Dispatcher, Error, sender, e, _logger, "QueryClient.Error");
		}

		protected virtual void OnDiscard(object sender, PartitionedEventArgs e) {

			EventForwarder.Forward(Threading.Dispatcher, Discard, sender, e, _logger, "QueryClient.Discard");
		}

		protected virtual void OnEnd(object sender, PartitionedEventArgs<T> e) {

			EventForwarder.Fire(SynchronizerEnd, sender, e);
			EventForwarder.Forward(Threading.Dispatcher, End, sender, e, _logger, "QueryClient.End");
		}

		protected virtual void OnItem(object sender, PartitionedEventArgs<T> e) {

			EventForwarder.Fire(SynchronizerItem, sender, e);
			EventForwarder.Forward(Threading.Dispatcher, Item, sender, e, _logger, "QueryClient.Message");
		}

		protected virtual void OnQueryStart(object sender, CancelPartitionedEventArgs<TQuery> e) {

			// Fired directly rather than through the dispatcher, so the Cancel flag set by
			// handlers is visible when the handler returns.
			EventForwarder.Fire(Start, sender, e, _logger, "QueryClient.Start");
		}
		#endregion

		#region private methods

		internal QueryClient(
			string scope,
			string subject,
			string[] partitions,
			T prototype,
			ServiceInterface interfaces,
			string family,
			IDispatchingContext dispctx,
			ILocator locator) {

			Create(scope, subject, partitions, prototype, interfaces, family, dispctx, locator);
		}

		public QueryClient(
			string scope,
			string subject,
			string[] partitions,
			T prototype,
			string family = null,
			IDispatchingContext dispctx = null,
		    ILocator locator = null) {

		    // A null locator falls back to ISCContext.ServiceLocator.
		    Create(scope, subject, partitions, prototype, ServiceInterface.Query, family, dispctx, locator == null ? ISCContext.ServiceLocator : locator);
		}

	    protected virtual void CreateDispatcher()
	    {

            // Requires _requester to exist already, because Threading and Information read from
            // it.
            Threading.Dispatcher = EventForwarder.AttachDispatcher(Threading.Context, $"QueryClient/{Information.Subject}");
            // Dispatcher failures reach subscribers as Error events with no partition.
            Threading.Dispatcher.Error += (sender, e) => EventForwarder.Fire(Error, sender, new PartitionedEventArgs<Exception>(e.Error));
	    }

		private void Create(string scope, string subject, string[] partitions, T prototype, ServiceInterface interfaces, string family, IDispatchingContext dispctx,  ILocator locator) {

			_requester = new MultiRequester<TQuery, T>(scope, subject, partitions, prototype, interfaces, family, dispctx, locator);

			_requester.Connected += HandleConnected;

			_requester.ConnectionFailed += HandleConnectionFailed;

			_requester.Disconnected += HandleDisconnected;

			_requester.Error += HandleError;
			
			_requester.Response += HandleResponse;
			
			_requester.RequestSending += HandleRequestSending;

			// Built on the requester's status data, so both objects read the same per-partition
			// state.
			Status = new Status<QueryStatus>(_requester.Status.Data);

			Statistics = new QueryClientStatistics();

			// Statistics are attached to this class's own events, so counts follow the events that
			// subscribers see.
			Start += Statistics.HandleStart;
			Item += Statistics.HandleItem;
			End += Statistics.HandleEnd;

			_requester.Status.Changed += Statistics.HandleStatusChanged;

		    CreateDispatcher();
            
            _logger = Logger.Get($"QueryClient [{scope}@{subject}.{(partitions == null ? "*" : string.Join(".", partitions))}]" , this);
        }

	    internal void Disconnect(bool keepRegistered, string[] partitions = null, Exception ex = null)
	    {
		    _requester.Disconnect(keepRegistered, partitions, ex);
	    }

		~QueryClient() {

			Dispose(false);
		}

		#endregion

		#region IDisposable members

		protected virtual void Dispose(bool disposing) {

			// The finalizer path does nothing; only an explicit Dispose releases the dispatcher
			// and the requester.
			if (disposing) {

				// Detach comes before Dispose, so the context no longer holds a disposed
				// dispatcher.
				if (Threading?.Dispatcher != null) {
					EventForwarder.DetachDispatcher(Threading.Context, Threading.Dispatcher);
					Threading.Dispatcher.Dispose();
				}
				if (Threading != null) Threading.Dispatcher = null;

				if (_requester != null)
					_requester.Dispose();
				_requester = null;
			}
		}

		public void Dispose() {

			Dispose(true);
			GC.SuppressFinalize(this);
		}

		#endregion
	}

	/// <summary>
	/// Variant with no own dispatcher and no automatic reconnection: failures and disconnects are
	/// always reported directly.
	/// </summary>
	public class InternalQueryClient<TQuery, T> : QueryClient<TQuery, T>
		where TQuery : class, ISerializable, new()
	    where T : class, ISerializable
	{
		
		# region constructors

		internal InternalQueryClient(
			string scope,
			string subject,
			string[] partitions,
			T prototype,
			ServiceInterface interfaces,
			string family,
			IDispatchingContext dispctx,
			ILocator locator)
			: base(scope, subject, partitions, prototype, interfaces, family, dispctx, locator) {

		}

		#endregion

		#region Requester handlers

		internal override void HandleConnectionFailed(object sender, PartitionedEventArgs<Exception> e) {

			// Skips the reconnect logic of the base class.
			OnConnectionFailed(sender, e);
		}

		internal override void HandleDisconnected(object sender, PartitionedEventArgs<Exception> e) {

			// Never sets the reconnect flag, whatever the disconnect carries.
			OnDisconnected(sender, e);
		}

        protected override void CreateDispatcher()
        {
            // do nothing, we are internal
        }
        
        #endregion
	}
}
