namespace Lanrilin.Framework.ISC.Messaging.Runtime.Connectables {

	using System;
	using System.Threading;
    using System.Threading.Tasks;
	using Core;
	using Core.Threading;
	using Locator;
	using Control;
	using Framework.Monitoring;
	using Monitoring.Exposers;
    using Statistics;
	using Framework.Logging;

	/// <summary>
	/// Request/reply client: one pending request at a time, status per partition, reconnects after
	/// an unexpected disconnect.
	/// </summary>
	[Monitorable("Requester", "The Requester class", MonitorLevelTypes.Framework, "Framework.Requester")]
	public class Requester<TRequest, TResponse> : IConnectable
		where TRequest : class, ISerializable where TResponse : class, ISerializable
	{

		/// <summary>
		/// Request ids start at 1 and are unique across threads through Interlocked.Increment.
		/// </summary>
		private long _requestIdProvider = (long)0;
		/// <summary>
		/// Set by an unexpected disconnect and cleared only by Disconnect(); while set, connection
		/// failures are retried every 3 seconds and are not reported.
		/// </summary>
		private bool _isAutomaticallyReconnecting = false;
		private MultiRequester<TRequest, TResponse> _requester;
	    /// <summary>
	    /// Serializes status changes coming from callbacks and from Abort.
	    /// </summary>
	    private object syncObj = new object();

        protected Logger _logger;

        #region ISyncInterface

		internal event EventHandler<PartitionedEventArgs> SynchronizerConnected;
		internal event EventHandler<PartitionedEventArgs<Exception>> SynchronizerConnectionFailed;
		internal event EventHandler<PartitionedEventArgs<Exception>> SynchronizerDisconnected;
		internal event EventHandler<PartitionedEventArgs<Exception>> SynchronizerError;
		internal event EventHandler<PartitionedEventArgs<TResponse>> SynchronizerResponse;
		internal event EventHandler<CancelPartitionedEventArgs<TRequest>> SynchronizerRequestSending;

		#endregion

		#region IConnectable

		internal ThreadingInformation Threading
		{
			get { return (_requester == null) ? null : _requester.Threading; }
		}

		[Monitorable("Name", "The service unique name", MonitorLevelTypes.Framework, "Framework.Requester.Name")]
		public string Name { get; private set; }

		[Monitorable("ServiceInformation", "The requester's service information", MonitorLevelTypes.Framework, "Framework.Requester.ServiceInformation")]
		public ServiceInformation Information { 
			get
			{
				return (_requester == null) ? null : _requester.Information;
			}
		}

		[Monitorable("Status", "The requester's status", MonitorLevelTypes.Framework, "Framework.Requester.Status")]
		public Status<RequesterStatus> Status { get; private set; }

		public ControlledConnectable Control {
			get { return (_requester == null) ? null : _requester.Control; }
		}

        [Monitorable("Statistics", "The requester's statistics", MonitorLevelTypes.Framework, "Framework.Requester.Statistics")]
        public RequesterStatistics Statistics { get; private set; }

        public event EventHandler<PartitionedEventArgs> Connected;
		public event EventHandler<PartitionedEventArgs<Exception>> ConnectionFailed;
		public event EventHandler<PartitionedEventArgs<Exception>> Disconnected;
		public event EventHandler<PartitionedEventArgs<Exception>> Error;

		#endregion

		#region IRequester

		public event EventHandler<PartitionedEventArgs<TResponse>> Response;
		public event EventHandler<CancelPartitionedEventArgs<TRequest>> RequestSending;

		#endregion

		#region Requester handlers

		internal virtual void HandleConnected(object sender, PartitionedEventArgs e) {

			OnConnected(sender, e);
		}

		internal virtual void HandleConnectionFailed(object sender, PartitionedEventArgs<Exception> e) {

            // During automatic reconnection a failure schedules the next attempt instead of
            // raising ConnectionFailed.
            if (!_isAutomaticallyReconnecting)
            {
                OnConnectionFailed(sender, e);
            }
            else
            {
                Task.Factory.StartNew(() =>
                {
                    _logger?.WriteDebug("Trying to reconnect automatically after connection failed");
                    Thread.Sleep(3000);
                    // Checked after the delay, so Disconnect() or Dispose() within those 3 seconds
                    // stops the retry.
                    if (_requester != null && _isAutomaticallyReconnecting)
                        _requester.Connect(e.EventPartition);
                });
            }
        }

		internal virtual void HandleDisconnected(object sender, PartitionedEventArgs<Exception> e) {

			OnDisconnected(sender, e);

            // Only a disconnect that carries an exception starts reconnection; a disconnect with
            // no exception is left as is.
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
                // Only a pending request is released on error, so a new Request becomes possible.
                if (Status.Current == RequesterStatus.RequestPending)
                {
                    Status.ChangeStatus(RequesterStatus.Connected, e.InvolvedPartitions, e.EventPartition);
                }
            }

            OnError(sender, e);
        }

        internal virtual void HandleResponse(object sender, PartitionedEventArgs<TResponse> e) {

            lock (syncObj)
            {
                // Status returns to Connected before Response is raised, so a handler can send the
                // next request at once.
                Status.ChangeStatus(RequesterStatus.Connected, e.InvolvedPartitions, e.EventPartition);
            }
			
			OnResponse(sender, e);
		}

		internal virtual void HandleRequestSending(object sender, CancelPartitionedEventArgs<TRequest> e) {

			OnRequestSending(sender, e);

            // As in QueryClient, status becomes RequestPending only if no handler cancelled the
            // send.
            if (!e.Cancel)
            {
                lock (syncObj)
                {
                    Status.ChangeStatus(RequesterStatus.RequestPending, e.InvolvedPartitions, e.EventPartition);
                }
            }
		}

		#endregion

		#region IConnectable methods

		public bool Connect() {

			return _requester.Connect();
		}

		public bool Connect(string partition) {

			return _requester.Connect(partition);
		}

		public void Abort()
		{
			if (Status.Current != RequesterStatus.RequestPending)
			{
				throw new InvalidStatusException(Status.Current.ToString(), "Abort");
			}

			_requester.Abort();
            lock (syncObj)
            {
                // Every partition is reset, using a null event partition.
                Status.ChangeStatus(RequesterStatus.Connected, Information.Partitions, null);
            }
        }

		public void Disconnect() {

			_isAutomaticallyReconnecting = false;
			_requester.Disconnect();
		}

		#endregion

		#region IRequester<TRequest, TResponse>

		public void Request(TRequest request) {

			// Only one request may be outstanding; a second call while RequestPending throws.
			if (Status.Current != RequesterStatus.Connected) {
				throw new InvalidStatusException(Status.Current.ToString(), "Request");
			}

			_requester.Request(request, Interlocked.Increment(ref _requestIdProvider));
		}

		#endregion

		#region protected

		internal void OnConnected(object sender, PartitionedEventArgs e) {

			EventForwarder.Fire(SynchronizerConnected, sender, e);
			EventForwarder.Forward(Threading.Dispatcher, Connected, sender, e, _logger, "Requester.Connected");
		}

		internal void OnConnectionFailed(object sender, PartitionedEventArgs<Exception> e) {

			EventForwarder.Fire(SynchronizerConnectionFailed, sender, e);
			EventForwarder.Forward(Threading.Dispatcher, ConnectionFailed, sender, e, _logger, "Requester.ConnectionFailed");
		}

		internal void OnDisconnected(object sender, PartitionedEventArgs<Exception> e) {

			EventForwarder.Fire(SynchronizerDisconnected, sender, e);
			EventForwarder.Forward(Threading.Dispatcher, Disconnected, sender, e, _logger, "Requester.Disconnected");
		}

		internal void OnError(object sender, PartitionedEventArgs<Exception> e) {

			EventForwarder.Fire(SynchronizerError, sender, e);
			EventForwarder.Forward(Threading.Dispatcher, Error, sender, e, _logger, "Requester.Error");
		}

		internal void OnResponse(object sender, PartitionedEventArgs<TResponse> e) {

			EventForwarder.Fire(SynchronizerResponse, sender, e);
			EventForwarder.Forward(Threading.Dispatcher, Response, sender, e, _logger, "Requester.Response");
		}

		internal void OnRequestSending(object sender, CancelPartitionedEventArgs<TRequest> e) {

			EventForwarder.Fire(SynchronizerRequestSending, sender, e);
			// Fired synchronously so handlers can set Cancel before sending.
			EventForwarder.Fire(RequestSending, sender, e, _logger, "Requester.RequestSending");
		}

		#endregion

		#region private methods

		internal Requester(string scope, string subject, TResponse prototype, ServiceInterface interfaces, string family, IDispatchingContext dispctx, ILocator locator) {

			Create(scope, subject, prototype, interfaces, family, dispctx, locator);
		}

        public Requester(string scope, string subject, TResponse prototype, string family, IDispatchingContext dispctx) {

			// Public instances use the Executor interface and the global locator, and they
			// register themselves with monitoring; Dispose removes them.
			Create(scope, subject, prototype, ServiceInterface.Executor, family, dispctx, ISCContext.ServiceLocator);
		    // The hash code is added so several requesters on the same subject get distinct
		    // monitoring names.
		    Name = $"Requester [{scope}@{subject}]_{GetHashCode()}";
            ISCContext.Monitoring.Add(new TaggedMembersExposer(this), "Requester");
		}

	    protected virtual void CreateDispatcher()
	    {
            // Must run after _requester is assigned, since Threading and Information come from it.
            Threading.Dispatcher = EventForwarder.AttachDispatcher(Threading.Context, $"Requester/{Information.Subject}");
            Threading.Dispatcher.Error += (sender, e) => EventForwarder.Fire(Error, sender, new PartitionedEventArgs<Exception>(e.Error));
        }

        private void Create(string scope, string subject, TResponse prototype, ServiceInterface interfaces, string family, IDispatchingContext dispctx, ILocator locator) {

			// Partitions are passed as null, so the requester always addresses the whole partition
			// set.
			_requester = new MultiRequester<TRequest, TResponse>(scope, subject, null, prototype, interfaces, family, dispctx, locator);

			_requester.Connected += HandleConnected;

			_requester.ConnectionFailed += HandleConnectionFailed;

			_requester.Disconnected += HandleDisconnected;

			_requester.Error += HandleError;

			_requester.Response += HandleResponse;

			_requester.RequestSending += HandleRequestSending;

			Status = new Status<RequesterStatus>(_requester.Status.Data);

			Statistics = new RequesterStatistics();

			// Statistics listen to the inner requester directly, so cancelled sends are still
			// counted.
			_requester.RequestSending += Statistics.HandleSending;
			_requester.Response += Statistics.HandleResponse;
			_requester.Status.Changed += Statistics.HandleStatusChanged;

			CreateDispatcher();
            
            // Assigned last, so _logger is null while Create runs.
            _logger = Logger.Get($"Requester [{scope}@{subject}]", this);
		}

		~Requester() {

			Dispose(false);
		}

		#endregion

		#region IDisposable members

		protected virtual void Dispose(bool disposing) {

			// The finalizer releases nothing; cleanup happens only through Dispose().
			if (disposing) {

                ISCContext.Monitoring.Remove(this);

				if (Threading?.Dispatcher != null) {
					EventForwarder.DetachDispatcher(Threading.Context, Threading.Dispatcher);
					Threading.Dispatcher.Dispose();
				}
				if (Threading != null) Threading.Dispatcher = null;

				if (_requester != null) {
					_requester.Dispose();
				}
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
	/// Internal variant: no dispatcher and no automatic reconnection, so every failure and
	/// disconnect is reported.
	/// </summary>
	internal class InternalRequester<TRequest, TResponse> : Requester<TRequest, TResponse>
		where TRequest : class, ISerializable where TResponse : class, ISerializable
	{

		# region constructors

		internal InternalRequester(string scope, string subject, TResponse prototype, ServiceInterface interfaces, string family, IDispatchingContext dispctx, ILocator locator)
			: base(scope, subject, prototype, interfaces, family, dispctx, locator) {

		}

		#endregion

		#region Requester handlers

		internal override void HandleConnectionFailed(object sender, PartitionedEventArgs<Exception> e) {

			OnConnectionFailed(sender, e);
		}

		internal override void HandleDisconnected(object sender, PartitionedEventArgs<Exception> e) {

			OnDisconnected(sender, e);
		}

        protected override void CreateDispatcher()
        {
            // do nothing, we are internal
        }

        #endregion
	}
}
