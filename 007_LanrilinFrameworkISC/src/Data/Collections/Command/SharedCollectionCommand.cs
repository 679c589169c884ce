/*
 * Adds shared-command metadata to collection commands: status, relevance, a GUID identifier,
 * creation and update stamps, a change count and an incoming flag. It also decides whether two
 * commands conflict. ConflictsWith picks the item each command touches and compares the two under
 * this command's key. Serialize and Deserialize replace the base format with their own field
 * order, which does not include CustomSignal or Incoming. GetPrototype yields an instance with a
 * populated signal for the serializer to fill.
 */
using System;
using Lanrilin.Framework.ISC.Core;
using Lanrilin.Framework.ISC.Data.Command;
using Lanrilin.Framework.ISC.Storage;
using Lanrilin.Framework.ISC.Messaging;
using Lanrilin.Framework.ISC.Data.Collections.Structure;
using Lanrilin.Framework.ISC.Data.Types;
using System.Collections.Generic;
using Lanrilin.Framework.ISC.Data.Structure;

namespace Lanrilin.Framework.ISC.Data.Collections.Command
{
    public class SharedCollectionCommand<T> : CollectionCommand<T>, ISharedCommand
        where T : class, IStorable, new()
    {
        public SharedCommandStatus Status { get; set; }
        public string Relevance { get; set; }
        public string Identifier { get; private set; }
        internal int Changes { get; set; }
        internal DateTime Created { get; set; }
        internal string CreatedBy { get; set; }
        internal DateTime LastUpdated { get; set; }
        internal string LastUpdatedBy { get; set; }
        internal bool Incoming { get; set; }

        internal static SharedCollectionCommand<T> GetPrototype(IFieldsDefiner type)
        {
            // When a fields definer is given and T is a Message, the default instance is replaced
            // by a Message built from the definer cast to MessageType, so the signal carries items
            // of that type.
            var prototype = new T();
            if (type != null && prototype is Message) prototype = (T)(object)new Message((MessageType)type);

            return new SharedCollectionCommand<T>
            {
                Signal = CollectionSignal<T>.GetPrototype(prototype)
            };
        }

        /// <summary>
        /// Used only by GetPrototype. The GUID created here is overwritten when Deserialize reads
        /// the stored identifier.
        /// </summary>
        private SharedCollectionCommand()
        {
            // guid identifier used to compare commands between instances
            this.Identifier = Guid.NewGuid().ToString();
        }

        /// <summary>
        /// The base constructor throws unless the operation is Clear.
        /// </summary>
        public SharedCollectionCommand(CollectionCommandOperations c)
            : base(c)
        {
            // guid identifier used to compare commands between instances
            this.Identifier = Guid.NewGuid().ToString();
        }

        /// <summary>
        /// Accepts whatever the single-item base constructor accepts: Add, Destroy, Remove or Set.
        /// </summary>
        public SharedCollectionCommand(CollectionCommandOperations c, T item, KeyDefinition key)
            : base(c, item, key)
        {
            // guid identifier used to compare commands between instances
            this.Identifier = Guid.NewGuid().ToString();
        }

        /// <summary>
        /// Accepts only Update or Set, as enforced by the base constructor.
        /// </summary>
        public SharedCollectionCommand(CollectionCommandOperations c, T searchItem, T item, KeyDefinition key)
            : base(c, searchItem, item, key)
        {
            // guid identifier used to compare commands between instances
            this.Identifier = Guid.NewGuid().ToString();
        }

        public CollectionCommandOperations GetOperation()
        {
            return (CollectionCommandOperations)this.Operation;
        }

        /// <summary>
        /// Add touches its new Item. Update, Set and Remove touch the item found through
        /// SearchItem.
        /// </summary>
        public T GetConflictingItem()
        {
            var op = (CollectionCommandOperations)this.Operation;
            if (op == CollectionCommandOperations.Add) return this.Signal.Item;
            return this.Signal.SearchItem;
        }

        /// <summary>
        /// other must be a SharedCollectionCommand&lt;T&gt;, or the cast throws
        /// InvalidCastException. Clear or Destroy on either side means no conflict. Otherwise both
        /// touched items are compared as storables under this command's Key, not the other
        /// command's. Example: an Add of item A and a Remove whose SearchItem equals A under that
        /// key conflict.
        /// </summary>
        public bool ConflictsWith(ISharedCommand other)
        {
            var thisop = (CollectionCommandOperations)this.Operation;
            var sCommand = (SharedCollectionCommand<T>)other;

            if (thisop == CollectionCommandOperations.Clear || sCommand.Operation == (int)CollectionCommandOperations.Clear) return false; // operation CLEAR does not conflict with any other operation that add/update any element within the collection
            if (thisop == CollectionCommandOperations.Destroy || sCommand.Operation == (int)CollectionCommandOperations.Destroy) return false; // operation DESTROY does not conflict with any other operation that add/update any element within the collection

            var thisitem = this.GetConflictingItem();
            var sitem = sCommand.GetConflictingItem();

            return (thisitem.ToStorable().Equals(this.Signal.Key, sitem.ToStorable()));
        }

        public override void Deserialize(byte[] stream)
        {
            int offset = 0;
            // Fixed field order: Operation, Status, Relevance, Identifier, Signal, Created,
            // CreatedBy, LastUpdated, LastUpdatedBy, Changes. Serialize must write exactly this
            // sequence.
            Operation = ISCContext.Serializer.DeserializeInt(stream, ref offset);
            Status = (SharedCommandStatus)ISCContext.Serializer.DeserializeInt(stream, ref offset);
            Relevance = ISCContext.Serializer.DeserializeString(stream, ref offset);
            Identifier = ISCContext.Serializer.DeserializeString(stream, ref offset);

            Signal = ISCContext.Serializer.Deserialize(stream, Signal, ref offset);
            Created = ISCContext.Serializer.DeserializeDatetime(stream, ref offset);
            CreatedBy = ISCContext.Serializer.DeserializeString(stream, ref offset);
            LastUpdated = ISCContext.Serializer.DeserializeDatetime(stream, ref offset);
            LastUpdatedBy = ISCContext.Serializer.DeserializeString(stream, ref offset);
            Changes = ISCContext.Serializer.DeserializeInt(stream, ref offset);
        }

        public override byte[] Serialize()
        {
            var stream = new List<byte>();
            stream.AddRange(ISCContext.Serializer.Serialize(Operation));
            // Status is written as an int and cast back to SharedCommandStatus on read.
            stream.AddRange(ISCContext.Serializer.Serialize((int)Status));
            stream.AddRange(ISCContext.Serializer.Serialize(Relevance));
            stream.AddRange(ISCContext.Serializer.Serialize(Identifier));

            stream.AddRange(ISCContext.Serializer.Serialize(Signal));
            stream.AddRange(ISCContext.Serializer.Serialize(Created));
            stream.AddRange(ISCContext.Serializer.Serialize(CreatedBy));
            stream.AddRange(ISCContext.Serializer.Serialize(LastUpdated));
            stream.AddRange(ISCContext.Serializer.Serialize(LastUpdatedBy));
            stream.AddRange(ISCContext.Serializer.Serialize(Changes));

            return stream.ToArray();
        }

        public override object Clone()
        {
            // MemberwiseClone on the runtime type copies all metadata, including Identifier, so
            // the clone compares as the same command while getting its own deep-copied signal.
            var item = (SharedCollectionCommand<T>)MemberwiseClone();
            if (item.Signal != null) item.Signal = (CollectionSignal<T>)Signal.Clone();
            return item;
        }
    }
}
