/*
 * Publishes shared commands for one scope and subject through an InternalPublisher, partitioned by
 * the Relevance value, which starts as the owner. Start must run before Send or Pause, because
 * both call the publisher directly. Start replaces any previous publisher and forwards its Error
 * event. Stop shuts the publisher down and drops it, and Dispose releases it.
 */
using Lanrilin.Framework.ISC.Core.Threading;
using Lanrilin.Framework.ISC.Data.Command;
using Lanrilin.Framework.ISC.Data.Collections.Command;
using Lanrilin.Framework.ISC.Data.Collections.Structure;
using Lanrilin.Framework.ISC.Messaging;
using Lanrilin.Framework.ISC.Messaging.Locator;
using Lanrilin.Framework.ISC.Messaging.Runtime;
using Lanrilin.Framework.ISC.Messaging.Runtime.Services;
using Lanrilin.Framework.ISC.Messaging.Runtime.Services.Statistics;
using Lanrilin.Framework.ISC.Data.Types;
using System;
using Lanrilin.Framework.Logging;

namespace Lanrilin.Framework.ISC.Data.Shared
{
	internal class ConflictDispatcher<T> : IDisposable where T : class, ISharedCommand
	{
		private ILocator _locator;
		private string _scope;
		private string _subject;
		private EndpointAddress[] _endpoints;
		private string _family;
		private IDispatchingContext _dispctx;
		protected Logger _logger;

		internal string Relevance { get; set; }
		private InternalPublisher<T> _dispatcher;
		internal PublisherStatistics Statistics { get { return _dispatcher == null ? null : _dispatcher.Statistics; } }
		/// <summary>
		/// When no publisher exists, a fresh default Status is returned rather than null.
		/// </summary>
		internal Status<ServiceStatus> Status { get { return _dispatcher == null ? new Status<ServiceStatus>() : _dispatcher.Status; } }
		internal event EventHandler<PartitionedEventArgs<Exception>> Error;

		internal ConflictDispatcher(string owner, string scope, string subject, EndpointAddress[] endpoints, string family, IDispatchingContext dispctx, ILocator locator)
		{
			Relevance = owner;
			_scope = scope;
			_subject = subject;
			_endpoints = endpoints;
			_family = family;
			_dispctx = dispctx;
			_locator = locator;
			_logger = Logger.Get(string.Format("Shared Dispatcher {0} [{1}]", owner, subject), this);
		}

		/// <summary>
		/// Stamps the status, and the relevance when one is given, onto the command itself before
		/// publishing it.
		/// </summary>
		internal void Send(T c, SharedCommandStatus status, string relevance)
		{
			c.Status = status;
			if (relevance != null) c.Relevance = relevance;
			_logger.WriteDebug("Sending Command {0} Status={1} Relevance={2}", c.Identifier, status, relevance);
			_dispatcher.Send(c);
		}

		internal void Pause()
		{
			_dispatcher.Pause();
		}

		public void Start()
		{
			// A previous publisher is shut down with a 100 ms timeout and disposed, so calling
			// Start again restarts with fresh settings.
			if (_dispatcher != null)
			{
				_dispatcher.Shutdown(100, true);
				_dispatcher.Dispose();
			}
			// Relevance is read here, so a changed Relevance only takes effect on the next Start.
			_dispatcher = new InternalPublisher<T>(_locator, _scope, _subject, new string[] { Relevance }, ServiceInterface.Publish, ServiceBehavior.Exclusive, _endpoints, _family, _dispctx);
			_dispatcher.Error += (sender, e) => EventForwarder.Fire(Error, sender, e);
			_dispatcher.Start();
		}

		public void Stop()
		{
			if (_dispatcher != null) _dispatcher.Shutdown(100, true);
			_dispatcher = null;
		}

		public virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (_dispatcher != null) _dispatcher.Dispose();
				_dispatcher = null;
			}
		}

		public void Dispose()
		{
			// Called if using a manual call to IDisposed, It means that deterministic = true so we can dispose managed objects, but we have to avoid Dispose of finalized current object
			Dispose(true);
			System.GC.SuppressFinalize(this);
		}

		~ConflictDispatcher()
		{
			// This method will be invoked by GC, so managed objects have been disposed yet
			Dispose(false);
		}
	}
}
