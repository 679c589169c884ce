using System;
using System.ComponentModel;

using Lanrilin.Framework.ISC.Core;

namespace Lanrilin.Framework.ISC.Data.Collections
{
    /// <summary>
    /// Type of operations on ISC collections described in CollectionChangingEventArgs.Operation parameter.
    /// </summary>
    public enum CollectionOperations
    {
        /// <summary>
        /// Indicates an addition to the collection.  In this case the OldItem property will be always null, and the NewItem one 
        /// will be valorized (whether for a newly added item or for an updated one).
        /// </summary>
        Add = 1,
        
        /// <summary>
        /// Indicates a removal from the collection. In this case the OldItem property will be valorized (the removed item)
        /// and the NewItem one will be always null.
        /// If occurring due to an update (for example in a MessageSet) OldItem will be valorized to the pre-update representation of the item.
        /// </summary>
        Remove,

        /// <summary>
        /// Indicates that an event occurred which affected a set of items in such a way its finer effect could not be well defined.  
        /// This is the case, for instance, of Clear, which inserts a single "Reset" into the event stream instead of representing the removal of all items in different events.  
        /// The client can still find the changed item in the target identified by the typed CollectionChangingEventArgs.
        /// </summary>
        Reset,
    }

    /// <summary>
    /// Contains all informations about ISC's collection changes.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class CollectionChangingEventArgs<T> : CancelEventArgs
    {
        #region Properties

        /// <summary>
        /// Type of operation performed on this Set: see Operation
        /// </summary>
        public CollectionOperations Operation { get; private set; }
        
        /// <summary>
        /// The item inserted in the collection (for an updated item this will be the new version of the item):
        /// null if Operation==Operation.Remove
        /// </summary>
        public T NewItem { get; private set; }

        /// <summary>
        /// The item originally in the collection (for an updated item this will be the version of the item previous to the update):
        /// null if Operation==Operation.Add
        /// </summary>
        public T OldItem { get; private set; }

        /// <summary>
        /// The overall set change creation time
        /// </summary>
        public DateTime Created { get; internal set; }

        /// <summary>
        /// The user that created the overall set
        /// </summary>
        public String CreatedBy { get; internal set; }

        /// <summary>
        /// The overall set change last update time
        /// </summary>
        public DateTime LastUpdated { get; internal set; }

        /// <summary>
        /// The user that made the last update
        /// </summary>
        public String LastUpdatedBy { get; internal set; }

        /// <summary>
        /// The last update changes counter
        /// </summary>
        public int Changes { get; internal set; }

        /// <summary>
        /// Only the part before the last '@' of a user name is kept. For example "jdoe@host@realm"
        /// becomes "jdoe@host". Null, empty and names without '@' pass through unchanged.
        /// </summary>
        private CollectionChangingEventArgs(DateTime created, string createdBy, DateTime lastUpdated, string lastUpdatedBy, int changes)
        {
            Created = created;
            CreatedBy = (string.IsNullOrEmpty(createdBy) || !createdBy.Contains("@") ? createdBy : createdBy.Remove(createdBy.LastIndexOf('@')));
            LastUpdated = lastUpdated;
            LastUpdatedBy = (string.IsNullOrEmpty(lastUpdatedBy) || !lastUpdatedBy.Contains("@") ? lastUpdatedBy : lastUpdatedBy.Remove(lastUpdatedBy.LastIndexOf('@')));
            Changes = changes;
        }

        /// <summary>
        /// The same user-name trimming as above, taken from the item. The argument is the item cast
        /// with "as", so an item that is not an IAuthoredItem arrives as null and throws here.
        /// </summary>
        private CollectionChangingEventArgs(IAuthoredItem changedItem)
        {
            Created = changedItem.Created;
            CreatedBy = (string.IsNullOrEmpty(changedItem.CreatedBy) || !changedItem.CreatedBy.Contains("@") ? changedItem.CreatedBy : changedItem.CreatedBy.Remove(changedItem.CreatedBy.LastIndexOf('@')));
            LastUpdated = changedItem.LastUpdated;
            LastUpdatedBy = (string.IsNullOrEmpty(changedItem.LastUpdatedBy) || !changedItem.LastUpdatedBy.Contains("@") ? changedItem.LastUpdatedBy : changedItem.LastUpdatedBy.Remove(changedItem.LastUpdatedBy.LastIndexOf('@')));
            Changes = changedItem.Changes;
        }

        public string Partition { get; internal set; }
        #endregion

        #region General methods

        /// <summary>
        /// This form carries no item and is accepted only for Reset.
        /// </summary>
        public CollectionChangingEventArgs(string partition, CollectionOperations operation)
        {
            Partition = partition;
            Operation = operation;

            if (operation != CollectionOperations.Reset)
                    throw new WrongCollectionArgumentsException(operation.ToString());
        }

        /// <summary>
        /// A single item is valid only for Add, which fills NewItem, or Remove, which fills
        /// OldItem.
        /// </summary>
        public CollectionChangingEventArgs(string partition, CollectionOperations operation, T changedItem)
            : this(changedItem as IAuthoredItem)
        {
            Operation = operation;
            Partition = partition;

            if (operation == CollectionOperations.Remove)
                OldItem = changedItem;
            else if (operation == CollectionOperations.Add)
                NewItem = changedItem;
            else
                throw new WrongCollectionArgumentsException(operation.ToString());
        }

        public CollectionChangingEventArgs(string partition, CollectionOperations operation, T changedItem, DateTime created, string createdBy, DateTime lastUpdated, string lastUpdatedBy, int changes)
            : this(created, createdBy, lastUpdated, lastUpdatedBy, changes)
        {
            Partition = partition;
            Operation = operation;

            if (operation == CollectionOperations.Remove)
                OldItem = changedItem;
            else if (operation == CollectionOperations.Add)
                NewItem = changedItem;
            else
                throw new WrongCollectionArgumentsException(operation.ToString());
        }

        /// <summary>
        /// Both items describe an update, which is reported as Add; Remove and Reset are rejected.
        /// Author data comes from the new item.
        /// </summary>
        public CollectionChangingEventArgs(string partition, CollectionOperations operation, T newItem, T oldItem)
            : this(newItem as IAuthoredItem)
        {
            Operation = operation;
            Partition = partition;

            if (operation != CollectionOperations.Remove && operation != CollectionOperations.Reset)
            {
                NewItem = newItem;
                OldItem = oldItem;
            }
            else
                throw new WrongCollectionArgumentsException(operation.ToString());
        }

        public CollectionChangingEventArgs(string partition, CollectionOperations operation, T newItem, T oldItem, DateTime created, string createdBy, DateTime lastUpdated, string lastUpdatedBy, int changes)
            : this(created, createdBy, lastUpdated, lastUpdatedBy, changes)
        {
            Partition = partition;
            Operation = operation;

            if (operation != CollectionOperations.Remove && operation != CollectionOperations.Reset)
            {
                NewItem = newItem;
                OldItem = oldItem;
            }
            else
                throw new WrongCollectionArgumentsException(operation.ToString());
        }

        #endregion
    }
}
