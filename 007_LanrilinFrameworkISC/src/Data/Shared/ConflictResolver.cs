using System;
using System.Collections.Generic;
using System.Linq;
using Lanrilin.Framework.ISC.Core;
using Lanrilin.Framework.ISC.Core.Threading;
using Lanrilin.Framework.ISC.Data.Collections.Command;
using Lanrilin.Framework.ISC.Data.Command;
using Lanrilin.Framework.ISC.Messaging;
using Lanrilin.Framework.ISC.Messaging.Locator;
using Lanrilin.Framework.ISC.Messaging.Runtime;
using Lanrilin.Framework.ISC.Messaging.Runtime.Connectables;
using Lanrilin.Framework.ISC.Messaging.Runtime.Connectables.Statistics;
using Lanrilin.Framework.Logging;

namespace Lanrilin.Framework.ISC.Data.Shared
{
	/// <summary>
	/// This class is a receiver of conflicting shared commands. 
	/// Shared commands are cloned and forwared to all the subscriber,
	/// each with a different relevance. This class has a relevance too, 
	/// and this helps him determine wether a command is more relevant,
	/// less relevant or in conflict with another command.
	/// When the command doesn't doesn't have a relevance and it shipped
	/// across the endpoints the command is considered in conflict. 
	/// In that case depending on the settings a specific action
	/// is taken. 
	/// The pipeline is blocked until the command causes the conflict
	/// has been confirmed by the resolvers whose relevance is in the 
	/// need & creed field.
	/// Conflict resolver also has a timeout for the commands whose settings
	/// can be configured using the command active time parameter.
	/// </summary>
	internal class ConflictResolver<T> : IDisposable where T : class,ISharedCommand
	{
		#region members

		/// <summary>
		/// Class that holds commands, providing methods for locking, 
		/// enumerating and checking commands expiration
		/// </summary>
		private class WaitingCommandCache
		{
			/// <summary>
			/// Every access except RemoveExpiredCommand locks this list. RemoveExpiredCommand
			/// relies on its callers already holding the lock.
			/// </summary>
			private List<WaitingCommand<T>> _cache = new List<WaitingCommand<T>>();

			/// <summary>
			/// Removes expired items from cache
			/// </summary>
			private List<WaitingCommand<T>> RemoveExpiredCommand()
			{				
				// Retrieve commands that are older than expected

				TimeSpan expiration;

				DateTime now = DateTime.UtcNow;

				string time;
				// If the active time is not configured, commands never expire. A value that is not
				// an integer makes int.Parse throw, and that surfaces from Find or FindAll.
				ISCContext.Application.Parameters.TryGetValue(Core.Configuration.Settings.SharedCommandActiveTime, out time);

				if (time == null)
					return null;

				// The value is read as whole seconds. For example, "30" means a command that has
				// waited more than 30 s is dropped.
				expiration = TimeSpan.FromSeconds(int.Parse(time));

				

				// now is read once, so both passes use the same cutoff and return the same set
				// that they remove.
				var expired = _cache.FindAll(c => (now-c.Since) > expiration);

				// Remove them from cache
				_cache.RemoveAll(c => (now - c.Since) > expiration);

				// Returns null, not an empty list, when nothing expired or expiry is off. Callers
				// must check for null.
				return expired.Count == 0 ? null : expired;
			}

			/// <summary>
			/// Returns current number of items in cache
			/// </summary>
			public int Count
			{
				// Count takes the lock but does not purge expired commands, so it may include
				// stale entries.
				get { lock (_cache) { return _cache.Count; } }
			}

			/// <summary>
			/// Adds an item to the cache
			/// </summary>
			/// <param name="c"></param>
			public void Add(WaitingCommand<T> c)
			{
				lock (_cache)
					_cache.Add(c);
			}

			/// <summary>
			/// Removes an item from the cache
			/// </summary>
			/// <param name="c"></param>
			/// <returns></returns>
			public bool Remove(WaitingCommand<T> c)
			{
				lock (_cache)
					return _cache.Remove(c);
			}

			/// <summary>
			/// Clears the cache
			/// </summary>
			public void Clear()
			{
				lock (_cache)
					_cache.Clear();
			}

			/// <summary>
			/// Searches an item in cache
			/// </summary>
			/// <param name="p"></param>
			/// <param name="expired"></param>
			/// <returns></returns>
			public WaitingCommand<T> Find(Predicate<WaitingCommand<T>> p, out List<WaitingCommand<T>> expired)
			{
				lock (_cache)
				{
					// Expired commands are removed before the search, so a stale command is never
					// returned as a match.
					expired = RemoveExpiredCommand();

					return _cache.Find(p);
				}
			}

			/// <summary>
			/// Searches items in cache
			/// </summary>
			/// <param name="p"></param>
			/// <param name="expired"></param>
			/// <returns></returns>
			public List<WaitingCommand<T>> FindAll(Predicate<WaitingCommand<T>> p, out List<WaitingCommand<T>> expired)
			{
				lock (_cache)
				{
					expired = RemoveExpiredCommand();
				
					return _cache.FindAll(p);
				}
			}

			/// <summary>
			/// Executes a lambda function for each item in cache
			/// </summary>
			/// <param name="a"></param>
			public void ForEach(Action<WaitingCommand<T>> a)
			{
				// Neither Count nor ForEach purges expired commands.
				lock (_cache)
					_cache.ForEach(a);
			}
		}

		/// <summary>
		/// This is the command cache. It stores commands until they expire
		/// </summary>
		private WaitingCommandCache _cache = new WaitingCommandCache();
	

		/// <summary>
		/// This is a command subscriber that subscribes to the same scope/subject where
		/// commands are sent to all the endpoints. We need a list here since there might
		/// be multiple instances concurrently accessing the server - these must have different
		/// relevances because we must be able to tell them apart. However, we cannot allow
		/// them to connect to our subscriber so we may need more channels (subscribers).
		/// </summary>
		private InternalSubscriber<T> _receiver;

		/// <summary>
		/// "Major" relevances are those greater than our
		/// Example:
		///	(R1,R2,R3) are greater than R0 or any "minor" relevances
		/// (MAJOR RELEVANCES ALWAYS WIN)
		/// </summary>
		private List<string> _majorRelevances = new List<string>();

		/// <summary>
		/// Logger
		/// </summary>
		protected Logger _logger;

		/// <summary>
		/// This field is declared but not read by the code shown.
		/// </summary>
		private Dictionary<long, List<string>> _confirmCache = new Dictionary<long, List<string>>();

		private object syncObj = new object();
		
		#endregion

		#region Public Properties

		/// <summary>
		/// Relevance of this command dispatcher.
		/// </summary>
		public string Relevance { get; set; }

		/// <summary>
		/// Command resolution method
		/// </summary>
		internal ConflictResolutionOptions ResolutionMethod { get; set; }

		/// <summary>
		/// The relevance comparer can be customized to override the behavior of the resolver when handling 
		/// conflicts between commands. By default the .NET Compare method is in use.
		/// </summary>
		internal Comparison<string> RelevanceComparer { get; set; }
		#endregion

		#region Events

		internal event EventHandler<ConflictResolverEventArgs<T>> Apply;

		internal event EventHandler<ConflictResolverEventArgs<T>> Confirmed;

		internal event EventHandler<ConflictResolvedEventArgs<T>> ConflictResolved;

		internal event EventHandler<PartitionedEventArgs<Exception>> Error;

		internal event EventHandler<ConflictResolverEventArgs<T>> Perform;

		internal event EventHandler<ConflictResolverEventArgs> DispatcherAttached;

		internal event EventHandler<ConflictResolverEventArgs<Exception>> DispatcherAttachFailed;

		internal event EventHandler<ConflictResolverEventArgs<Exception>> DispatcherDetached;

		/// <summary>
		/// Called back when a subscription has succeeded
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		
		internal void HandleSubscribed(object sender, PartitionedEventArgs e)
		{
			// If the received relevance is greater than ours, we add it
			// to the list of major relevances and sort it
			int relevanceCompare = RelevanceComparer(Relevance, e.EventPartition);

			// Notify listeners of the attachment of a destination
			OnDispatcherAttached(this, e.EventPartition);

			// Peers with equal or lower relevance only raise the attach event. Only higher ones
			// must confirm our commands.
			if (relevanceCompare >= 0)
				return;

			// The relevance is major; the list is kept sorted with the same comparer used for
			// deciding conflicts.
			lock (_majorRelevances)
			{
				_majorRelevances.Add(e.EventPartition);
				_majorRelevances.Sort(RelevanceComparer);
			}
		}

		/// <summary>
		/// Called back when a subscription fails
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		internal void HandleSubscriptionFailed(object sender, PartitionedEventArgs<Exception> e)
		{
			// Notify listeners of the attachment of a destination
			OnDispatcherAttachFailed(this, e);
		}

		/// <summary>
		/// Called back when a node unsubscribes
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		internal void HandleUnsubscribed(object sender, PartitionedEventArgs<Exception> e)
		{
			// Notify listeners of the attachment of a destination
			OnDispatcherDetached(this, e);

			// If the received relevance (of a revoked subscription) is less than ours, we are done
			if (RelevanceComparer(e.EventPartition, Relevance) < 0)
				return;
		
			// The relevance is major: update the list
			lock (_majorRelevances)
				_majorRelevances.Remove(e.EventPartition);

			// Look for waiting commands in the new conditions
			List<WaitingCommand<T>> expired;
			// When a higher peer leaves, its pending confirmation is waived. Commands for which it
			// was the last missing confirmation are released.
			var list = _cache.FindAll(c => c.Signal(e.EventPartition), out expired);
			PerformExpired(expired);

			foreach (var command in list)
			{
				// Perform pessimistic commands whose condition has been dismissed
				if (ResolutionMethod == ConflictResolutionOptions.Pessimistic)
					OnPerform(command.Command);

				// Remove it mark it as progressed
				_cache.Remove(command);
			}
		}

		/// <summary>
		/// Called back when a message is received
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		internal virtual void HandleMessage(object sender, PartitionedEventArgs<T> e)
		{
			// The Status value carried by a message selects which step of the Notify, Confirmed,
			// Perform cycle it is.
			switch (e.Data.Status)
			{
					// The command is being
					// processed: this will call it
				case SharedCommandStatus.Notify:
					HandleCommandNotify(e.Data);
					break;

					// The command has been processed:
					// this will confirm it
				case SharedCommandStatus.Confirmed:
					HandleCommandConfirmed(e.Data);
					break;

					// The command has been confirmed: this
					// will finally alter the shared architecture
				case SharedCommandStatus.Perform:
					HandleCommandPerform(e.Data);
					break;

					// Unknow status?! Explode.
				default:
					// Any other status is thrown on the subscriber's message callback.
					throw new UnknownCommandException(e.Data.Operation.ToString(),"Unknown command status {0}", e.Data.Status.ToString());
			}
		}

		/// <summary>
		/// Called back when an error has occurred
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		internal virtual void HandleError(object sender, PartitionedEventArgs<Exception> e)
		{
			OnError(sender, e);
		}

		internal virtual void OnApply(T c)
		{
			EventForwarder.Fire(Apply, this, new ConflictResolverEventArgs<T>(Relevance, c));
		}

		internal virtual void OnConfirmed(T c)
		{
			EventForwarder.Fire(Confirmed, this, new ConflictResolverEventArgs<T>(Relevance, c));
		}

		internal virtual void OnConflictResolved(T winner, T loser)
		{
			// In NoDetect mode, conflicts are never reported to listeners.
			if(ResolutionMethod != ConflictResolutionOptions.NoDetect)
				EventForwarder.Fire(ConflictResolved, this, new ConflictResolvedEventArgs<T>(Relevance, winner, loser));
		}

		internal virtual void OnError(object sender,PartitionedEventArgs<Exception> e)
		{
			EventForwarder.Fire(Error, this, e);
		}

		internal virtual void OnPerform(T c)
		{
			EventForwarder.Fire(Perform, this, new ConflictResolverEventArgs<T>(Relevance, c));
		}

		internal void OnDispatcherAttached(object sender, string relevance)
		{
			EventForwarder.Fire(DispatcherAttached, sender, new ConflictResolverEventArgs(relevance));
		}

		internal void OnDispatcherAttachFailed(object sender, PartitionedEventArgs<Exception> e)
		{
			EventForwarder.Fire(DispatcherAttachFailed, sender, new ConflictResolverEventArgs<Exception>(e.EventPartition, e.Data));
		}

		internal void OnDispatcherDetached(object sender, PartitionedEventArgs<Exception> e)
		{
			EventForwarder.Fire(DispatcherDetached, sender, new ConflictResolverEventArgs<Exception>(e.EventPartition, e.Data));
		}
		#endregion

		#region Command Notify resultion

		/// <summary>
		/// Helper method to manage Notify messages when the communication is 
		/// sent from a relevance lower than ours: in this case we perform the command as a result of the
		/// coherence rules in place, i.e. PESSIMISTIC does not apply while OPTIMISTIC and NO APPLY do.
		/// </summary>
		/// <param name="incomingCommand"></param>
		private void HandleMinorCommandNotify(T incomingCommand)
		{
			// Find out wether we are holding a command that got into a conflict with this one
			// If so, we have won (since the incoming command comes from a lower relevance)
			// and we'll just flush away our command
			List<WaitingCommand<T>> expired;
			// An incoming command from a lower peer loses to any matching command we are waiting
			// on. In that case it is neither confirmed nor applied.
			var queued = _cache.Find(c => c.Command.ConflictsWith(incomingCommand), out expired);
			PerformExpired(expired);

			if (queued != null)
			{
				// The command in our pool will die, long live the command in the incomingCommand variable!
				_logger.WriteDebug("Found conflicting command {0} (that was waiting for [{1}] to confirm) while processing command {2} from {3}", queued.Command.Identifier, String.Join(" | ", queued.WaitingList.ToArray()), incomingCommand.Identifier, incomingCommand.Relevance);

				// Since there's a cenning for this command WE AS LOWER PRIORITY RESOLVER MUST DECIDE WHO HAS WON
				OnConflictResolved(queued.Command, incomingCommand);
			}
			else
			{
				// We don't have conflicts: take downstream actions
				// Skip this command confirmation if it's a query
				if ((CollectionCommandOperations)incomingCommand.Operation != CollectionCommandOperations.Query)
				{
					// Confirms back to the lower peer through the manager, which sends a Confirmed
					// status.
					OnConfirmed(incomingCommand);

					_logger.WriteDebug("Sent Confirmed on command {0} that has relevance {1}", incomingCommand.Identifier, incomingCommand.Relevance);
				}

				// In OPTIMISTIC and NOAPPLY cases, apply the changes immediately
				if (ResolutionMethod == ConflictResolutionOptions.Optimistic || ResolutionMethod == ConflictResolutionOptions.NoDetect)
					OnApply(incomingCommand);
			}
		}

		/// <summary>
		/// Helper method to manage Notify messages when the communication is 
		/// sent from our resolver instance, also we are sending out commands
		/// (sent by the device) back to our resolver - an action called "echoing"
		/// which is used for testing the conflict management features.
		/// In this case we wait until at least the minimum number of peers 
		/// (hereafter referred as "major relevances") have confirmed the
		/// incoming command; if that does not happen within a certain time
		/// the command status will be handled as SOLITARY.
		/// After the command has been handled in way or another the whole 
		/// object is sent downstream along with its relevance.
		/// </summary>
		/// <param name="incomingCommand"></param>
		private void HandleEqualCommandNotify(T incomingCommand)
		{
			// Create a waiting list if we are not performing the command and there is someone waiting for our opinion
			lock (_majorRelevances)
			{
				if (ResolutionMethod != ConflictResolutionOptions.NoDetect && ResolutionMethod != ConflictResolutionOptions.ConsistentWrites && _majorRelevances.Count > 0)
				{
					// Skip this wait process if it's a query
					if ((CollectionCommandOperations)incomingCommand.Operation != CollectionCommandOperations.Query)
					{
						// The waiting list will be filtered out as soon as all the conditions
						// that allow it to be flushed away are met.
						_cache.Add(new WaitingCommand<T>(incomingCommand, _majorRelevances));

						// The waiting command receives the list of higher relevances. Each of those
						// peers must confirm, or leave, before the command is released.
						_logger.WriteDebug("Added command {0} that will wait for {1} confirmations [{2}]", 
							incomingCommand.Identifier, 
							_majorRelevances.Count, 
							String.Join(" | ", _majorRelevances.ToArray()));
					}
				}
			}

			// In the OPTIMISTIC case, apply the changes immediately
			if (ResolutionMethod == ConflictResolutionOptions.Optimistic)
				OnApply(incomingCommand);

			// In the Solitary case, apply the changes immediately
			if (ResolutionMethod == ConflictResolutionOptions.Pessimistic && _majorRelevances.Count == 0)
				OnPerform(incomingCommand);

			// In the ConsistentWrites case, apply the changes immediately, without waiting any confirm
			if (ResolutionMethod == ConflictResolutionOptions.ConsistentWrites)
				OnApply(incomingCommand);
		}

		/// <summary>
		/// Helper method to manage Notify messages when the communication is 
		/// sent from a peer whose relevance is greater than the local dispatchers's relevance:
		/// in this case we check out our waiting list and ditch all commands that are
		/// in conflict with the incoming one, then perform it.
		/// </summary>
		/// <param name="incomingCommand"></param>
		private void HandleMajorCommandNotify(T incomingCommand)
		{
			// Apply commands immediately in out minor instance (ie checkout serverside)
			if (ResolutionMethod == ConflictResolutionOptions.Optimistic)
				OnApply(incomingCommand);

			// Concurrency resolution: 
			// find all waiting commands that are in conflict with any incoming Notify coming from a bigger Dispatcher
			List<WaitingCommand<T>> expired;
			// Every waiting command that conflicts with a higher peer's command loses, and is
			// dropped without being applied.
			var commands = _cache.FindAll(c => c.Command.ConflictsWith(incomingCommand), out expired);
			PerformExpired(expired);

			// We are the "minor" command here. Check either the timestamp or the relevance of commands and decide
			// not to process us.
			foreach (var command in commands)
			{
				// The winner passed to listeners is a clone, so a listener that changes it does
				// not alter the command that was already applied.
				OnConflictResolved((T)incomingCommand.Clone(), command.Command);

				// Remove the command from the cache
				_cache.Remove(command);

				_logger.WriteDebug("Command {0} discarded because of major command {1} from {2}", command.Command.Identifier, incomingCommand.Identifier, incomingCommand.Relevance);
			}

			// In the OPTIMISTIC case, we receive the rollback if a command has bee lost
			if (ResolutionMethod == ConflictResolutionOptions.Optimistic)
			{
				// In Optimistic mode, our own losing command was already applied. Broadcasting the
				// winner as Perform makes all peers apply it again over the top.
				if (commands.Count > 0)
					OnPerform(incomingCommand);
			}
		}

		/// <summary>
		/// Commands whose confirmations did not all come within the active time are handled as
		/// SOLITARY: a pessimistic one is performed now (an optimistic one was applied already).
		/// </summary>
		private void PerformExpired(List<WaitingCommand<T>> expired)
		{
			if (expired == null || ResolutionMethod != ConflictResolutionOptions.Pessimistic)
				return;
			foreach (var command in expired)
				OnPerform(command.Command);
		}

		/// <summary>
		/// Clears the command from one of the caches and determines what its status is
		/// </summary>
		/// <param name="incomingCommand"></param>
		private void HandleCommandNotify(T incomingCommand)
		{
			// Find waiting commands that are in conflict with the incomingCommand

			// Compare relevances
            int relevanceCompare = RelevanceComparer(incomingCommand.Relevance, Relevance);

			// _cache.Count is read before the lock, so the number logged here can be stale.
			_logger.WriteDebug("Processing in {0} the command {1} Notify from {2} that is {3} of me. Waiting on {4} commands", ResolutionMethod, incomingCommand.Identifier, incomingCommand.Relevance, relevanceCompare, _cache.Count);

			// Critical section: when there are conflicts it will play with the _cache
			lock (syncObj)
			{
				// The comparer must return exactly -1, 0 or 1. Any other value, such as a custom
				// comparer returning the difference between values, throws below.
				switch (relevanceCompare)
				{
						// If the incoming command comes from a peer whose relevance is smaller than mine,
						// then nothing will have any effect on it because command coming from less relevant resolvers
						// must wait for us
					case -1:
						HandleMinorCommandNotify(incomingCommand);
						break;

					// If the incoming command comes from a subscriber which relevance
					// is the same as mine --- which actually never happens --- we will receive
					// the entire .NET deserilization process
					case 0:
						// Our own echoed Notify is handled directly through Notify, so it is
						// ignored when it comes in from the wire.
						break;

						// The incoming command comes from a greater peer, meaning that anyone
						// else should wait for us:
					case 1:
						HandleMajorCommandNotify(incomingCommand);
						
						break;

					default:
						// Thrown inside the lock, on the subscriber's thread.
						throw new ConflictResolutionException("Results of relevance compare must range in -1 to 1 but {0} was returned!", relevanceCompare.ToString());
				}
			}
		}

		/// <summary>
		/// Clears the command from one of the caches and determines what its status is
		/// </summary>
		/// <param name="incomingCommand"></param>
		private void HandleCommandConfirmed(T incomingCommand)
		{
			// Compare relevances
			var relevanceCompare = RelevanceComparer(incomingCommand.Relevance, Relevance);
			_logger.WriteDebug("Processing in {0} the command {1} Confirm from {2} that is {3} of me. Waiting on {4} commands", ResolutionMethod, incomingCommand.Identifier, incomingCommand.Relevance, relevanceCompare, _cache.Count);

			// Only confirmations from higher peers count. Peers with lower or equal relevance were
			// never put on a waiting list.
			if (relevanceCompare != 1)
				return;

			// Critical section: when there are conflicts it will play with the _cache
			lock (syncObj)
			{
				// Signal affected commands
				List<WaitingCommand<T>> expired;

				// The match is by identifier, not by ConflictsWith, so a confirmation only
				// releases the command it names.
				var c = _cache.Find(i => i.Command.Identifier == incomingCommand.Identifier, out expired);
				PerformExpired(expired);

				if (c == null)
					return;
				
				_logger.WriteDebug("Signaling to command {0} the Confirmed from {1}. Waiting on {2} commands", c.Command.Identifier, incomingCommand.Relevance, _cache.Count);

				// Signal returns true once the last expected relevance has confirmed. Only then is
				// the command released.
				if (c.Signal(incomingCommand.Relevance))
				{
					// Perform pessimistic command
					if (ResolutionMethod == ConflictResolutionOptions.Pessimistic)
						OnPerform(incomingCommand);

					// Clear it from the expectation list
					_cache.Remove(c);

					_logger.WriteDebug("Command {0} awakened by {1} from {2}. Waiting on {3} commands", c.Command.Identifier, incomingCommand.Identifier, incomingCommand.Relevance, _cache.Count);
				}
			}
		}

		/// <summary>
		/// Clears the command from one of the caches and determines what its status is
		/// </summary>
		/// <param name="incomingCommand"></param>
		private void HandleCommandPerform(T incomingCommand)
		{
			if (ResolutionMethod == ConflictResolutionOptions.ConsistentWrites)
			{
				// Compare relevances
				var relevanceCompare = RelevanceComparer(incomingCommand.Relevance, Relevance);

				// In ConsistentWrites mode, our own Perform that comes back is skipped, because it
				// was already applied when it was notified locally.
				if (relevanceCompare != 0)
				{
					{
						_logger.WriteDebug("Processing in {0} the command {1} Perform from {2}. Waiting on {3} commands", ResolutionMethod, incomingCommand.Identifier, incomingCommand.Relevance, _cache.Count);
						OnApply(incomingCommand);
					}
				}
			}
			else
			{
				_logger.WriteDebug("Processing in {0} the command {1} Perform from {2}. Waiting on {3} commands", ResolutionMethod, incomingCommand.Identifier, incomingCommand.Relevance, _cache.Count);
				// In every other mode a Perform is applied no matter who sent it, including our
				// own.
				OnApply(incomingCommand);
			}
		}
		#endregion

		#region Command Coordinator Interface

		/// <summary>
		/// Change the resolver's relevance.
		/// Returns true if attachment succeeds, false otherwise.
		/// </summary>
		internal bool Reattach(string relevance)
		{
			// Reattach the receiver
			return _receiver.Connect(relevance);
		}
		#endregion

		#region Conflict resolver CMD IF

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="target"></param>
		/// <param name="scope"></param>
		/// <param name="subject"></param>
		public ConflictResolver(string owner, string scope, string subject, T prototype, string family, IDispatchingContext dispctx, ILocator locator)
		{
			Relevance = owner;
			ResolutionMethod = ConflictResolutionOptions.Optimistic;
			// This is the default ordinal comparison. It throws on a null relevance, so Relevance
			// must be set before any comparison is made.
			RelevanceComparer = ((s1, s2) => s1.CompareTo(s2));

			// The subscriber is created here but does not connect until Start or Reattach is
			// called.
			_receiver = new InternalSubscriber<T>(scope, subject, null, prototype, ServiceInterface.Publish, family, dispctx, locator);
			_receiver.Connected += HandleSubscribed;
			_receiver.ConnectionFailed += HandleSubscriptionFailed;
			_receiver.Disconnected += HandleUnsubscribed;
			// Messages, connects and disconnects arrive on the subscriber's threads. Only the
			// Notify and Confirmed handlers take syncObj; _majorRelevances is read and changed
			// under its own lock.
			_receiver.Message += HandleMessage;
			_receiver.Error += HandleError;

			_logger = Logger.Get(String.Format("Shared Resolver {0} [{1}]", owner, subject), this);
		}

		/// <summary>
		/// Setup and run a dispatcher that has just been installed onto a manager
		/// </summary>
		public void Start()
		{
			// Connect to the endpoints using the designated relevance
			_receiver.Connect();

			_logger.WriteDebug("Started with relevance {0} and {1} resolution method", Relevance, ResolutionMethod);
		}

		/// <summary>
		/// Pause the resolver method
		/// </summary>
		public void Stop()
		{
			// A null object can't do anything
			if (_receiver == null)
				return;

			// Stop VP
			_receiver.Disconnect();
		}

		/// <summary>
		/// Send the command to subscribers
		/// </summary>
		/// <param name="c"></param>
		public void Notify(T incomingCommand)
		{
			// Only commands that the manager has stamped as Notify enter the local waiting and
			// apply logic.
			if (incomingCommand.Status != SharedCommandStatus.Notify)
				return;

			// Unlike the network path, this path does not take syncObj.
			HandleEqualCommandNotify(incomingCommand);
		}

		/// <summary>
		/// Expose the resolver's statistics
		/// </summary>
		internal SubscriberStatistics Statistics
		{
			// Statistics return null after Dispose. Status, by contrast, throws after Dispose.
			get
			{
				// Null safety
				return _receiver == null ? null : _receiver.Statistics;
			}
		}

		/// <summary>
		/// Expose the resolver's status
		/// </summary>
		internal Status<ConnectableStatus> Status { get { return _receiver.Status; } }
		#endregion

		#region Manually instantiated Disposable

		/// <summary>
		/// overrideable Dispose
		/// </summary>
		/// <param name="disposing"></param>
		public virtual void Dispose(Boolean disposing)
		{
			if (disposing)
			{
				// Free unmanaged resources used by this instance, for safety's sake we 
				// suppose that the member objects could have (or could not have) been initialized.

				#region Clean receiver
				if (_receiver != null)
					_receiver.Dispose();

				// Nulling the receiver makes Stop, and a second Dispose, do nothing.
				_receiver = null;
				#endregion

				// Free managed resources here
				if(_cache != null)
					_cache.Clear();	

				if(_majorRelevances != null)
					_majorRelevances.Clear();
			}
		}

		/// <summary>
		/// Disposable implementation for this class
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Finalizer
		/// </summary>
		~ConflictResolver()
		{
			// The finalizer path frees nothing, because every member is managed.
			Dispose(false);
		}
		#endregion
	}
}
