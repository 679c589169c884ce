/*
 * Builds collection commands that pair an integer operation code with a CollectionSignal, or with
 * a raw byte payload for custom operations, plus the response type that answers them. The signal
 * carries a search item, a new item, a key and a query. Constructors check that the operation fits
 * the arguments supplied and throw WrongCommandArgumentsException when it does not. Serialize and
 * Deserialize write and read fields in a fixed order through ISCContext.Serializer, so the two
 * must change together. GetPrototype builds fully populated instances whose existing values
 * Deserialize then hands to the serializer. Clone deep-copies the signal and its items.
 */
using System;
using Lanrilin.Framework.ISC.Data.Command;
using Lanrilin.Framework.ISC.Data.Structure;
using Lanrilin.Framework.ISC.Messaging;
using Lanrilin.Framework.ISC.Core;
using Lanrilin.Framework.ISC.Data.Collections.Structure;
using System.Collections.Generic;

namespace Lanrilin.Framework.ISC.Data.Collections.Command
{
    public class CollectionCommand<T>: ICommand where T : class, ICloneable
    {
        /// <summary>
        /// Stored as an int so it serializes as a plain integer. Derived types cast it back to
        /// CollectionCommandOperations.
        /// </summary>
        public int Operation { get; set; }
        public CollectionSignal<T> Signal { get; set; }
        /// <summary>
        /// Set only by the byte-array constructor and by Deserialize, so it is null for every other
        /// constructor. Serialize still writes it.
        /// </summary>
        public byte[] CustomSignal { get; private set; }

        /// <summary>
        /// Operation is left at 0, and the signal is filled with clones of the prototype rather
        /// than the prototype itself.
        /// </summary>
        internal static CollectionCommand<T> GetPrototype(T prototype)
        {
            var command = new CollectionCommand<T>();
            command.Signal = CollectionSignal<T>.GetPrototype(prototype);
            return command;
        }

        public CollectionCommand() 
        {
        }

        public CollectionCommand(byte[] serializedCommand)
        {
            // No Signal is created on this path, so Signal stays null for custom commands.
            Operation = (int)CollectionCommandOperations.Custom;
            CustomSignal = serializedCommand;
        }

        public CollectionCommand(CollectionCommandOperations c)
        {
            Operation = (int)c;
            // Operation is assigned before the check, and any value other than Clear throws. For
            // Clear, Signal stays null.
            if (c != CollectionCommandOperations.Clear) throw new WrongCommandArgumentsException(c.ToString());
        }

        public CollectionCommand(CollectionCommandOperations c, T item)
        {
            Operation = (int)c;
            Signal = new CollectionSignal<T>();
            // Add fills only Item. Destroy and Remove fill only SearchItem. Set stores the same
            // object reference as both search and replacement item, with no clone made.
            switch (c)
            {
                case CollectionCommandOperations.Add:
                    Signal.Item = item;
                    break;
                case CollectionCommandOperations.Destroy:
                case CollectionCommandOperations.Remove:
                    Signal.SearchItem = item;
                    break;
                case CollectionCommandOperations.Set:
                    Signal.SearchItem = item;
                    Signal.Item = item;
                    break;
                default:
                    throw new WrongCommandArgumentsException(c.ToString());
            }
        }

        /// <summary>
        /// Chaining to this(c, item) validates the operation first, so an invalid operation throws
        /// before Key is touched.
        /// </summary>
        public CollectionCommand(CollectionCommandOperations c, T item, KeyDefinition key) 
            : this(c, item)
        {
            Signal.Key = key;
        }

        public CollectionCommand(CollectionCommandOperations c, T searchItem, T item)
        {
            Operation = (int)c;
            Signal = new CollectionSignal<T>();
            // Only Update and Set accept a separate search item and replacement item.
            if (c == CollectionCommandOperations.Update || c == CollectionCommandOperations.Set)
            {
                Signal.SearchItem = searchItem;
                Signal.Item = item;
            }
            else
                throw new WrongCommandArgumentsException(c.ToString());
        }

        public CollectionCommand(CollectionCommandOperations c, T searchItem, T item, KeyDefinition key)
            : this(c, searchItem, item)
        {
            Signal.Key = key;
        }

        /// <summary>
        /// Only Query accepts a CollectionQuery; Item, SearchItem and Key stay unset.
        /// </summary>
        public CollectionCommand(CollectionCommandOperations c, CollectionQuery query)
        {
            Operation = (int)c;
            Signal = new CollectionSignal<T>();
            if (c == CollectionCommandOperations.Query)
                Signal.Query = query;
            else
                throw new WrongCommandArgumentsException(c.ToString());
        }

        #region ISerializable Members

        public virtual void Deserialize(byte[] stream)
        {
		    int offset = 0;
		    // The field order here, Operation, Signal, CustomSignal, must match Serialize, because
		    // offset advances through the stream in sequence.
		    Operation = ISCContext.Serializer.DeserializeInt(stream, ref offset);
            // The current Signal is passed in as the existing value; on a prototype it is already
            // populated.
            Signal = ISCContext.Serializer.Deserialize(stream, Signal, ref offset);
            CustomSignal = ISCContext.Serializer.DeserializeArray<byte>(stream, 0, ref offset);
        }

        public virtual byte[] Serialize()
        {
            var stream = new List<byte>();
            // The write order must stay in step with Deserialize.
            stream.AddRange(ISCContext.Serializer.Serialize(Operation));
            stream.AddRange(ISCContext.Serializer.Serialize(Signal));
            stream.AddRange(ISCContext.Serializer.SerializeArray(CustomSignal));

            return stream.ToArray();
        }

        #endregion

        #region ICloneable Members

        public virtual object Clone()
        {
            // MemberwiseClone copies Operation and the CustomSignal array reference. Only Signal
            // is then deep-copied, so the original and the clone share the byte array.
            var item = (CollectionCommand<T>)MemberwiseClone();
            if (item.Signal != null) item.Signal = (CollectionSignal<T>)Signal.Clone();
            return item;
        }

        #endregion
    }

    public class CollectionSignal<T> : ISerializable, ICloneable
        where T : class, ICloneable
    {
        public T SearchItem { get; set; }
        public T Item { get; set; }
        public CollectionQuery Query { get; set; }
        public KeyDefinition Key { get; set; }

        /// <summary>
        /// Both items are separate clones, so changes to one do not affect the other or the
        /// prototype. Key has an empty name, false and no segments.
        /// </summary>
        internal static CollectionSignal<T> GetPrototype(T prototype)
        {
            var signal = new CollectionSignal<T>();
            signal.SearchItem = (T)prototype.Clone();
            signal.Item = (T)prototype.Clone();
            signal.Key = new KeyDefinition("", false, new KeyDefinition.Segment[0]);
            signal.Query = new CollectionQuery();
            return signal;
        }

        #region ISerializable Members

        public void Deserialize(byte[] stream)
        {
            int offset = 0;
            // Reads SearchItem, Item, Key and Query in that order, each seeded with its current
            // value, and Serialize writes in the same order.
            SearchItem = ISCContext.Serializer.Deserialize<T>(stream, SearchItem, ref offset);
            Item = ISCContext.Serializer.Deserialize<T>(stream, Item, ref offset);
            Key = ISCContext.Serializer.Deserialize<KeyDefinition>(stream, Key, ref offset);
            Query = ISCContext.Serializer.Deserialize<CollectionQuery>(stream, Query, ref offset);
        }

        public byte[] Serialize()
        {
            var stream = new List<byte>();
            stream.AddRange(ISCContext.Serializer.Serialize(SearchItem));
            stream.AddRange(ISCContext.Serializer.Serialize(Item));
            stream.AddRange(ISCContext.Serializer.Serialize(Key));
            stream.AddRange(ISCContext.Serializer.Serialize(Query));
            
            return stream.ToArray();
        }
        #endregion

        #region ICloneable Members

        public object Clone()
        {
            // SearchItem, Item and Key are cloned when not null. Query is left as the copied
            // reference, so the original and the clone share one CollectionQuery.
            var item = (CollectionSignal<T>) MemberwiseClone();
            if (item.SearchItem != null) item.SearchItem = (T) SearchItem.Clone();
            if (item.Item != null) item.Item = (T) Item.Clone();
            if (item.Key != null) item.Key = (KeyDefinition) Key.Clone();
            return item;
        }

        #endregion
    }

    public class CollectionCommandResponse<T> : ISerializable, ICloneable
        where T : class, ICloneable
    {
        public bool Result { get; set; }
        public T Item { get; set; }

        /// <summary>
        /// Result starts as true, and Item holds a clone of the prototype.
        /// </summary>
        internal static CollectionCommandResponse<T> GetPrototype(T prototype)
        {
            var response = new CollectionCommandResponse<T>();
            response.Result = true;
            response.Item = (T)prototype.Clone();
            return response;
        }

        #region ISerializable Members

        public void Deserialize(byte[] stream)
        {
		    int offset = 0;
		    // Reads Result before Item, matching the order Serialize writes them.
		    Result = ISCContext.Serializer.DeserializeBoolean(stream, ref offset);
            Item = ISCContext.Serializer.Deserialize(stream, Item, ref offset);
        }

        public byte[] Serialize()
        {
            var stream = new List<byte>();
            stream.AddRange(ISCContext.Serializer.Serialize(Result));
            stream.AddRange(ISCContext.Serializer.Serialize(Item));

            return stream.ToArray();
        }

        #endregion

        #region ICloneable Members

        public object Clone()
        {
            var item = (CollectionCommandResponse<T>) MemberwiseClone();
            // A null Item stays null, and any other Item is cloned so the response does not share
            // it.
            if (item.Item != null) item.Item = (T)Item.Clone();
            return item;
        }

        #endregion
    }
}
