/*
 * Extends a message set so that remote clients can reach it. ActivateReceiver builds a
 * CollectionReceiver over this set and hooks its events to the statistics object and to virtual
 * handlers. Those handlers re-raise the set's public AcceptingConnection and Executing events
 * through EventForwarder. Incoming commands arrive at the Perform overloads, which map each
 * operation to the set's own Add, Clear, Remove, SoftRemove, Set, Update or Query.
 * DeactivateReceiver and Dispose release the receiver.
 */
using Lanrilin.Framework.ISC.Core;
using Lanrilin.Framework.ISC.Core.Threading;
using Lanrilin.Framework.ISC.Data.Command;
using Lanrilin.Framework.ISC.Data.Collections.Command;
using Lanrilin.Framework.ISC.Data.Collections.Remote;
using Lanrilin.Framework.ISC.Data.Collections.Statistics;
using Lanrilin.Framework.ISC.Data.Collections.Structure;
using Lanrilin.Framework.ISC.Messaging;
using Lanrilin.Framework.ISC.Messaging.Control;
using Lanrilin.Framework.ISC.Messaging.Runtime;
using Lanrilin.Framework.ISC.Storage;
using Lanrilin.Framework.Monitoring;
using Lanrilin.Framework.Monitoring.Exposers;
using System;
using System.Collections.Generic;
using Lanrilin.Framework.ISC.Data.Structure;
using Lanrilin.Framework.ISC.Data.Types;
using Lanrilin.Framework.Logging;

namespace Lanrilin.Framework.ISC.Data.Collections
{
	public class RemotableSet<T> : MessageSet<T>, IRemotableCollection<T>, IDevicableCollection<T>, IDevicable where T : class, IMessage, IStorable, new()
	{

		[Monitorable("Receiver", "The service receiver", MonitorLevelTypes.Framework, "Framework.Collection.Receiver")]
		internal CollectionReceiver<T> _receiver;

		internal virtual string[] Partitions { get; set; }

		/// <summary>
		/// Null while no receiver is active.
		/// </summary>
		public CollectionCommandOperations[] AllowedOperations { get { return _receiver != null ? _receiver.AllowedOperations : null; } }

		#region IRemotableCollection Implementation

		/// <summary>
		/// Only valid after ActivateReceiver; while _receiver is null, reading this throws
		/// NullReferenceException.
		/// </summary>
		public ControlledService ReceiverControl { get { return _receiver.Control; } }

		public event EventHandler<CancelPartitionedEventArgs<EndpointAddress>> AcceptingConnection;
		public event EventHandler<RemoteCollectionEventArgs<T>> Executing;

		/// <summary>
		/// Subscribed to the receiver in ActivateReceiver; being virtual, a subclass can intercept
		/// a connection before the public event sees it.
		/// </summary>
		internal virtual void HandleAcceptingConnection(object sender, CancelPartitionedEventArgs<EndpointAddress> e)
		{
			OnAcceptingConnection(sender, e);
		}
		internal virtual void HandleExecuting(object sender, RemoteCollectionEventArgs<T> e)
		{
			OnExecuting(sender, e);
		}

		internal void OnAcceptingConnection(object sender, CancelPartitionedEventArgs<EndpointAddress> e)
		{
			EventForwarder.Fire(AcceptingConnection, sender, e, _logger, "RemotableSet.AcceptingConnection");
		}

		internal void OnExecuting(object sender, RemoteCollectionEventArgs<T> e)
		{
			EventForwarder.Fire(Executing, sender, e, _logger, "RemotableSet.Executing");
		}

		#endregion

		/// <summary>
		/// Dot-joins the non-empty parts: scope "A", subject "B", partitions {"x","y"}, tag "t"
		/// gives "A.B.x.y.t". An empty scope gives "B.x.y.t", and a null partitions array is
		/// skipped. An empty array still appends a dot, so scope "A" and subject "B" give "A.B.".
		/// </summary>
		internal static string CreateCollectionIdentifier(string scope, string subject, string[] partitions, string tag)
		{
			string identifier = string.IsNullOrEmpty(scope) ? subject : string.Format("{0}.{1}", scope, subject);
			identifier = partitions == null ? identifier : string.Format("{0}.{1}", identifier, string.Join(".", partitions));
			identifier = string.IsNullOrEmpty(tag) ? identifier : string.Format("{0}.{1}", identifier, tag);
			return identifier;
		}

		public RemotableSet(MessageSet<T> master) : base(master) 
		{
			// A set built from a master starts with a single "*" partition, which ActivateReceiver
			// passes to the receiver.
			Partitions = new string[] { "*" };
		}

		public RemotableSet(CollectionDefinition definition, string storageType, string storageIdentifier, bool clearStorage, string family, IDispatchingContext context) : base(definition, storageType, storageIdentifier, clearStorage, family, context) 
		{
			// ActivateReceiver casts Statistics to RemotableSetStatistics<T> to subscribe its
			// connection handler, so the statistics object must be of that type.
			Statistics = new RemotableSetStatistics<T>(this);
		}

		public virtual void ActivateReceiver(string scope, string subject, EndpointAddress[] endpoints, CollectionCommandOperations[] allowedOperations = null)
		{
			// The receiver takes the item prototype for the definition's Definer fields and runs
			// on this set's threading family and context.
			_receiver = new CollectionReceiver<T>(this, scope, subject, Partitions, AlignableItem<T>.GetPrototype(Definition.Fields.Definer).Content, endpoints, Threading.Family, Threading.Context);
			// Multicast delegates run in subscription order, so statistics see each connection
			// before HandleAcceptingConnection forwards it.
			_receiver.AcceptingConnection += ((RemotableSetStatistics<T>)Statistics).HandleAcceptingRemoteConnection;
			_receiver.AcceptingConnection += HandleAcceptingConnection;
			_receiver.Executing += HandleExecuting;
			_receiver.Error += HandleError;
			// Assigned before Start so the restriction is already in place once the receiver is
			// running.
			_receiver.AllowedOperations = allowedOperations;
			_receiver.Start();
			_logger.WriteDebug("Receiver Activated");
		}

		public virtual void DeactivateReceiver()
		{
			// Returns early when no receiver is active, so calling this twice is harmless.
			if (_receiver == null) return;
			_receiver.Dispose();
			_receiver = null;
			_logger.WriteDebug("Receiver Deactivated");
		}

		public virtual IEnumerableByKey<T> Query(CollectionQuery query)
		{
			// Only wraps this set and the query; the query's work is done by the returned
			// enumerable.
			return new Enumerable(this, query);
		}

		/// <summary>
		/// Only Query is supported here, and it always reports ready as true. Any other operation
		/// throws UnknownCommandException and leaves results null.
		/// </summary>
		public virtual bool Perform(CollectionCommand<T> command, out IEnumerable<T> results)
		{
			bool ready = true;
			results = null;
			CollectionCommandOperations operation = (CollectionCommandOperations)command.Operation;
			switch (operation)
			{
				case CollectionCommandOperations.Query:
					results = Query(command.Signal.Query);
					break;
				default:
					throw new UnknownCommandException(_logger, operation.ToString());
			}
			return ready;
		}

		public virtual bool Perform(ICommand command)
		{
			_logger.WriteDebug("Performing command");
			bool ready = true;
			CollectionCommandOperations operation = (CollectionCommandOperations)command.Operation;
			// Throws InvalidCastException if the command is not a CollectionCommand<T>.
			CollectionCommand<T> collectionCommand = (CollectionCommand<T>)command;
			switch (operation)
			{
				// Add, Clear and Set always report ready. Destroy, Remove and Update report
				// whatever the underlying call returns.
				case CollectionCommandOperations.Add:
					Add(collectionCommand.Signal.Item);
					break;
				case CollectionCommandOperations.Clear:
					Clear();
					break;
				// Destroy maps to a hard Remove, while the Remove operation further down maps to
				// SoftRemove.
				case CollectionCommandOperations.Destroy:
					ready = (collectionCommand.Signal.Key == null) ? Remove(collectionCommand.Signal.SearchItem, null) : Remove(collectionCommand.Signal.SearchItem, collectionCommand.Signal.Key);
					break;
				case CollectionCommandOperations.Set:
					// The (KeyDefinition)null cast selects the key-definition overload of Set when
					// no key was sent.
					if (collectionCommand.Signal.Key == null)
						Set(collectionCommand.Signal.SearchItem, (KeyDefinition)null);
					else
						Set(collectionCommand.Signal.SearchItem, collectionCommand.Signal.Key);
					break;
				case CollectionCommandOperations.Remove:
					ready = (collectionCommand.Signal.Key == null) ? SoftRemove(collectionCommand.Signal.SearchItem, (KeyDefinition)null) : SoftRemove(collectionCommand.Signal.SearchItem, collectionCommand.Signal.Key);
					break;
				case CollectionCommandOperations.Update:
					ready = (collectionCommand.Signal.Key == null) ? Update(collectionCommand.Signal.SearchItem, collectionCommand.Signal.Item, null) : Update(collectionCommand.Signal.SearchItem, collectionCommand.Signal.Item, collectionCommand.Signal.Key);
					break;
				default:
					throw new UnknownCommandException(_logger, operation.ToString());
			}
			_logger.WriteDebug("Command {0} {1}", operation, ready ? "Performed" : "Not Performed");
			return ready;
		}

		public override void Dispose(bool disposing)
		{
			// The receiver is released only on explicit disposal; the base class then handles its
			// own cleanup.
			if (disposing)
			{
				if (_receiver != null) _receiver.Dispose();
				_receiver = null;
			}
			base.Dispose(disposing);
		}

	}
}
