using Lanrilin.Framework.ISC.Core;
using Lanrilin.Framework.ISC.Core.Threading;
using Lanrilin.Framework.ISC.Data.Collections.Command;
using Lanrilin.Framework.ISC.Data.Collections.Statistics;
using Lanrilin.Framework.ISC.Data.Command;
using Lanrilin.Framework.ISC.Messaging;
using Lanrilin.Framework.ISC.Messaging.Locator;
using Lanrilin.Framework.ISC.Messaging.Runtime;
using Lanrilin.Framework.ISC.Messaging.Runtime.Services;
using Lanrilin.Framework.Monitoring;
using Lanrilin.Framework.Monitoring.Exposers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lanrilin.Framework.ISC.Data.Shared
{
	/// <summary>
	/// Coordinates a shared device. Local commands go to the resolver and to the dispatcher, and
	/// resolved commands come back through the Apply event to the wrapped device.
	/// </summary>
	[Monitorable("ConflictManager","The ConflictManager class", MonitorLevelTypes.Framework, "Framework.ConflictManager")]
	internal class ConflictManager<T> : IDevicable, IDisposable where T : class, ISharedCommand
	{
		#region Properties

		private ConflictDispatcher<T> _dispatcher;
		private ConflictResolver<T> _resolver;
		private IDevicable _device;
		/// <summary>
		/// Holds commands issued while Status is Inactive. They are replayed once a peer with our
		/// own relevance attaches. Guarded by syncObj.
		/// </summary>
		private List<T> _deferred = new List<T>();
		private object syncObj = new object();

		/// <summary>
		/// Get or set the command's relevance
		/// </summary>
		internal string Relevance
		{
			get { return _resolver.Relevance; }
			set 
			{
				// Relevance is also the partition that the dispatcher sends under, so it can only
				// be changed before the manager turns Active.
				if (Status.Current == ServiceStatus.Active)
					throw new ConflictException("Cannot change relevance after the resolver has been started");

				_resolver.Relevance = value;
				// The resolver and the dispatcher must always share one relevance, or our own
				// echoed commands would be compared as a peer's.
				_dispatcher.Relevance = value;
			}
		}

		/// <summary>
		/// Get or set the conflicts resolution's method
		/// </summary>
		internal ConflictResolutionOptions ResolutionMethod 
		{
			get { return _resolver.ResolutionMethod; }
			set 
			{
				// Changing the mode while Active would leave commands already waiting in the cache
				// under the rules of the old mode.
				if (Status.Current == ServiceStatus.Active)
					throw new ConflictException("Cannot change resolution method after the resolver has been started");	
				
				_resolver.ResolutionMethod = value;
			} 
		}

		/// <summary>
		/// Get the object's statistics
		/// </summary>
		[Monitorable("Statistics", "The conflict manager's statistics", MonitorLevelTypes.Framework, "Framework.ConflictManager.Statistics")]
		public ConflictManagerStatistics Statistics { get; protected set; }

		/// <summary>
		/// Get the object's status
		/// </summary>
		[Monitorable("Status", "The conflict manager's status", MonitorLevelTypes.Framework, "Framework.ConflictManager.Status")]
		internal Status<ServiceStatus> Status { get; private set; }
		
		#endregion

		#region Events

		/// <summary>
		/// This and the following events only forward the subscription to the resolver or the
		/// dispatcher. Those are nulled on Dispose, so adding a handler after Dispose throws.
		/// </summary>
		internal event EventHandler<ConflictResolvedEventArgs<T>> ConflictResolved
		{
			add { _resolver.ConflictResolved += value; }
			remove { _resolver.ConflictResolved -= value; }
		}

		internal event EventHandler<PartitionedEventArgs<Exception>> Error
		{
			add 
			{ 
				// Both inner objects report their failures through one Error event.
				_dispatcher.Error += value;
				_resolver.Error += value;
			}

			remove
			{ 
				_dispatcher.Error -= value; 
				_resolver.Error -= value;
			}
		}

		/// <summary>
		/// This is the only event the manager raises itself. It fires only for peers whose
		/// relevance differs from ours.
		/// </summary>
		internal event EventHandler<ConflictResolverEventArgs> SharedAttached;

		internal event EventHandler<ConflictResolverEventArgs<Exception>> SharedAttachFailed
		{
			add	{ _resolver.DispatcherAttachFailed += value;	}
			remove { _resolver.DispatcherAttachFailed -= value;	}
		}

		internal event EventHandler<ConflictResolverEventArgs<Exception>> SharedDetached
		{
			add { _resolver.DispatcherDetached += value;	}
			remove { _resolver.DispatcherDetached -= value;	}
		}
	
		internal event EventHandler<ConflictResolverEventArgs<T>> Apply
		{
			add  { _resolver.Apply += value;	}
			remove { _resolver.Apply -= value;	}
		}

		internal event EventHandler<ConflictResolverEventArgs<T>> Confirmed
		{
			add { _resolver.Confirmed += value;	}
			remove { _resolver.Confirmed -= value;	}
		}

		internal event EventHandler<ConflictResolverEventArgs<T>> Performed
		{
			add { _resolver.Perform += value; }
			remove { _resolver.Perform -= value; }
		}
		#endregion

		#region Object life cycle

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="target"></param>
		/// <param name="scope"></param>
		/// <param name="subject"></param>
		/// <param name="prototype"></param>
		/// <param name="endpoints"></param>
		public ConflictManager(IDevicable target, string owner, string scope, string subject, T prototype, EndpointAddress[] endpoints = null, string family = null, IDispatchingContext dispctx = null, ILocator locator = null)
		{
			// The device that receives commands once the resolver has applied them.
			_device = target;

			// Create the resolver
			string resolverScope = String.Format("{0}_{1}", Messaging.Locator.Locator.InternalScope, scope);
			// Resolver and dispatcher share one scope and subject so that they meet on the same
			// channel. For example, subject "Orders" becomes "Orders/ConflictManager".
			string resolverSubject = String.Format("{0}/{1}", subject, "ConflictManager");
			locator = locator ?? ISCContext.ServiceLocator;
			_resolver = new ConflictResolver<T>(owner, resolverScope, resolverSubject, prototype, family, dispctx, locator);
			_resolver.Apply += HandleApply;
			_resolver.Confirmed += HandleConfirmed;
			_resolver.Perform += HandlePerform;
			// Attachment is handled here and not forwarded, because it drives the switch from
			// Inactive to Active.
			_resolver.DispatcherAttached += HandleDispatcherAttached;

			// Create the sender
			_dispatcher = new ConflictDispatcher<T>(owner, resolverScope, resolverSubject, endpoints, family, dispctx, locator);

			// Create the object's status
			Statistics = new ConflictManagerStatistics();
			Status = new Status<ServiceStatus>();
		}

		#endregion

		#region Command -> Device handling
		
		/// <summary>
		/// Called when the resolver
		/// is about to apply
		/// a command to the device
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		internal void HandleApply(object sender, ConflictResolverEventArgs<T> e)
		{
			// Cast the operation to a device command operation
			var operation = (CollectionCommandOperations)e.Command.Operation;

			// If the command is a query, explode!
			if (operation == CollectionCommandOperations.Query)
				throw new CommandException(operation.ToString(), "Queries are not allowed on shared devices");

			// Perform the command
			_device.Perform(e.Command);
		}

		/// <summary>
		/// Called from the resolver when a
		/// command is confirmed
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		internal void HandleConfirmed(object sender, ConflictResolverEventArgs<T> e)
		{
			// Echoes a Confirmed status, stamped with our relevance, back to the peers so the
			// issuer can count our confirmation.
			_dispatcher.Send(e.Command, SharedCommandStatus.Confirmed, Relevance);
		}

		/// <summary>
		/// Called from the resolver when a
		/// command is to be performed
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		internal void HandlePerform(object sender, ConflictResolverEventArgs<T> e)
		{
			// Broadcasts the command with Perform status so that every peer applies it.
			_dispatcher.Send(e.Command, SharedCommandStatus.Perform, Relevance);
		}

		#endregion

		#region Interfaces people's facilities

		internal virtual void HandleDispatcherAttached(object sender, ConflictResolverEventArgs e)
		{
			lock (syncObj)
			{
				// Activation is one-way. Once Active, the manager stays Active here, and it only
				// becomes Active when the attached partition equals our own relevance, meaning our
				// own subscriber has connected.
				Status.Current = (Status.Current == ServiceStatus.Active || e.Relevance == Relevance) ? ServiceStatus.Active : ServiceStatus.Inactive;

				// Remove the deferred commands from the list and perform them
				if (Status.Current == ServiceStatus.Active)
				{
					// Status is already Active at this point, so Perform does not put these
					// commands back into _deferred while the list is being enumerated.
					foreach (var command in _deferred)
						Perform(command);

					_deferred.Clear();
				}
			}

			// Notify listeners of the attachment of a destination
			if (e.Relevance != Relevance)
				OnSharedAttached(sender, e);
		}

		internal void OnSharedAttached(object sender, ConflictResolverEventArgs e)
		{
			EventForwarder.Fire(SharedAttached, sender, e);
		}

		/// <summary>
		/// Change the resolver's relevance.
		/// Returns true if attachment succeeds, false otherwise.
		/// </summary>
		internal bool Reattach(string relevance)
		{
			// Reattach the resolver
			return _resolver.Reattach(relevance);
		}

		/// <summary>
		/// Pause stops the resolver but only pauses the dispatcher, so the dispatcher can be
		/// resumed by Start.
		/// </summary>
		internal void Pause()
		{
			// Stop the resolver
			_resolver.Stop();

			// Pause the dispatcher
			_dispatcher.Pause();
		}
		#endregion

		#region Resolver and Dispatcher CMD IF

		public void Start()
		{
			// Do it
			_resolver.Start();
			// The resolver starts first so that its subscriber is listening before the dispatcher
			// sends anything.
			_dispatcher.Start();

			// The statistics are bound at Start, so they are unset before the first call.
			Statistics.DispatcherStatistics = _dispatcher.Statistics;
			Statistics.ResolverStatistics = _resolver.Statistics;
		}

		public void Stop()
		{
			// Stop it
			_resolver.Stop();
			_dispatcher.Stop();
		}

		/// <summary>
		/// Expose the comparer in use by the resolver
		/// </summary>
		/// <param name="relevance1"></param>
		/// <param name="relevance2"></param>
		/// <returns></returns>
		internal int Compare(string relevance1, string relevance2)
		{
			// Returns what the resolver's comparer returns, which is ordinal CompareTo unless it
			// has been replaced.
			return _resolver.RelevanceComparer(relevance1, relevance2);
		}

		#endregion

		#region Device CMD IF

		/// <summary>
		/// Manage requested command
		/// </summary>
		/// <param name="command"></param>
		/// <returns></returns>
		public bool Perform(ICommand command)
		{			
			// Check the command's type (and gain precompiled typecasting)
			var c = command as T;

			// If the command is not of the expected type
			// stop processing it as NOT PROCESSED and
			// notify the incident as an UnknownCommandException
			if (c == null)
				throw new UnknownCommandException(command.GetType().FullName, "Unknown command type. Expected {0} but found {1}", typeof(T).FullName, command.GetType().FullName);

			// Commands are deferred only while Inactive. The lock pairs with the replay in
			// HandleDispatcherAttached, so that a command is not added after the list has been
			// flushed.
			lock (syncObj)
			{
				// As soon as the connection is up and the shared object has been attached,
				// commands that are deferred until the shared object is ready to be processed
				// are put back in the pipeline and performed
				if (Status.Current == ServiceStatus.Inactive)
				{
					_deferred.Add(c);
					return true;
				}
			}

			// Create the correct status for the dispatcher
			SharedCommandStatus status = (ResolutionMethod == ConflictResolutionOptions.NoDetect || ResolutionMethod == ConflictResolutionOptions.ConsistentWrites) ? SharedCommandStatus.Perform : SharedCommandStatus.Notify;

			// Optimistic, Pessimistic and NoApply register the command locally as Notify and wait
			// for peers to confirm.
			if (status == SharedCommandStatus.Notify)
			{
				// Ship the command to the resolver
				c.Status = status;
				c.Relevance = Relevance;
				_resolver.Notify(c);
			}

			// In ConsistentWrites the command is sent to peers as Perform, but it is also
			// registered locally as Notify. That makes the resolver apply it here at once, because
			// a Perform that returns with our own relevance is ignored.
			if (status == SharedCommandStatus.Perform && ResolutionMethod == ConflictResolutionOptions.ConsistentWrites)
			{
				c.Status = SharedCommandStatus.Notify;
				c.Relevance = Relevance;
				_resolver.Notify(c);
			}

			// Ship the command to the dispatcher
			_dispatcher.Send(c, status, Relevance);

			// Exit signaling the command has been processed
			return true;
		}
		#endregion


		#region Dispose pattern

		/// <summary>
		/// overrideable Dispose
		/// </summary>
		/// <param name="disposing"></param>
		public virtual void Dispose(Boolean disposing)
		{
			// Fields are nulled after disposal, so a second Dispose call does nothing.
			if (disposing)
			{
				// Free unmanaged resources used by this instance, for safety's sake we 
				// suppose that the member objects could have (or could not have) been initialized.

				#region Clean dispatcher
				if (_dispatcher != null)
					_dispatcher.Dispose();

				// After this point the event accessors and Perform fail, because the dispatcher is
				// gone.
				_dispatcher = null;
				#endregion

				#region Clean resolver
				if (_resolver != null)
					_resolver.Dispose();
 
				_resolver = null;
				#endregion

				// Free managed resources here
				if(_deferred != null)
					_deferred.Clear();	

			}
		}

		/// <summary>
		/// Disposable implementation for this class
		/// </summary>
		public void Dispose()
		{
			// Dispose(false) does nothing, so suppressing the finalizer only skips a call that has
			// no effect.
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Finalizer
		/// </summary>
		~ConflictManager()
		{
			Dispose(false);
		}

		#endregion
	}
}
