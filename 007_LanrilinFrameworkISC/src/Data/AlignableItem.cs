/*
 * Wraps a stored message of type T with alignment metadata and converts it between three forms:
 * raw bytes, a Storable field map and key values. The metadata is a deletion key, a version,
 * creation and update stamps with their authors, a change count and the last operation. The Aim
 * chosen at construction sets the item's role: searchers carry only content and a key for lookups
 * and are refused by Serialize, Deserialize and FromStorable, while the other aims decide how much
 * of the item ToStorable writes. Metadata travels under the field names of AlignmentFieldDefiner,
 * whose AlignmentFields list lets the key methods route each segment either to this item or to its
 * content. Marking an item deleted makes InternalKey negative, after which Content can no longer
 * be set.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Lanrilin.Framework.ISC.Core;
using Lanrilin.Framework.ISC.Data.Collections;
using Lanrilin.Framework.ISC.Data.Structure;
using Lanrilin.Framework.ISC.Data.Types;
using Lanrilin.Framework.ISC.Messaging;
using Lanrilin.Framework.ISC.Storage;

using ISCMessage = Lanrilin.Framework.ISC.Data.IMessage;

namespace Lanrilin.Framework.ISC.Data
{
    #region AlignableItem
    /// <summary>
    /// T must be a reference type that is itself a message and storable, with a parameterless
    /// constructor that GetPrototype relies on to build empty content.
    /// </summary>
    internal class AlignableItem<T> : IAuthoredItem, IAlignable, ISerializable, ICloneable, IStorable, IKeyable, IPartitionable where T : class, ISCMessage, IStorable, new()
    {
        private T _content = null;
        /// <summary>
        /// One generator per closed type AlignableItem&lt;T&gt;, shared by all its instances; it
        /// supplies the random high bits of deleted keys.
        /// </summary>
        private static Random _randomGenerator = new Random();

        /// <summary>
        /// Role of an item: Searcher items serve lookups only, Remove items write just their key
        /// segments in ToStorable, and Remove and UpdateForRemove items are marked deleted as soon
        /// as they are built.
        /// </summary>
        internal enum SearcherAim
        {
            Add,
            Searcher,
            Update,
            Remove,
            UpdateForRemove
        }
        /// <summary>
        /// Key whose segments ToStorable copies when Aim is Remove or Searcher; only the
        /// six-argument constructor sets it.
        /// </summary>
        private KeyDefinition _key;

        /// <summary>
        /// Rappresenta il contenuto del messaggio.
        /// </summary>
        internal T Content
        {
            get
            {
                return _content;
            }
            set
            {
                // A nonzero InternalKey means the item is deleted, so its content is frozen; a
                // successful set stamps LastUpdated with the current UTC time and records an
                // Update.
                if (InternalKey != 0) throw new ISCException("Cannot update a deleted message", Array.Empty<Object>());
                _content = value;
                LastUpdated = DateTime.UtcNow;
                LastOperation = AlignableCollectionOperations.Update;
            }
        }

        /// <summary>
        /// Zero while the item is live and negative once deleted; Deserialize, FromStorable and
        /// SetKeyValues restore it as stored.
        /// </summary>
        internal Int64 InternalKey { get; private set; }

        /// <summary>
        /// Checkpoint.
        /// </summary>
        internal Int64 Version { get; set; }

        /// <summary>
        /// Creazione.
        /// </summary>
        public DateTime Created { get; internal set; }

        /// <summary>
        /// Creato da ...
        /// </summary>
        public string CreatedBy { get; internal set; }

        /// <summary>
        /// Ultimo aggiornamento.
        /// </summary>
        public DateTime LastUpdated { get; internal set; }

        /// <summary>
        /// Ultimo aggiornamento da ...
        /// </summary>
        public string LastUpdatedBy { get; internal set; }

        /// <summary>
        /// Cambiamenti per questo messaggio.
        /// </summary>
        public Int32 Changes { get; private set; }

        /// <summary>
        /// Ultima operazione effettuata.
        /// </summary>
        internal AlignableCollectionOperations LastOperation { get; set; }

        /// <summary>
        /// Indica se il messaggio è cancellato
        /// </summary>
        internal Boolean IsDeleted
        {
            get
            {
                return InternalKey != 0;
            }
            set
            {
                if (value)
                {
                    // Takes 15 random bits (0 to 32767) and moves them into bits 48 to 62.
                    long rand = (((long)_randomGenerator.Next(0, 32768) & 32767) << 48);
                    // Keeps the low 48 bits of LastUpdated's ticks, so LastUpdated must already
                    // hold its final value before IsDeleted is set.
                    long ticks = LastUpdated.Ticks & 281474976710655L;
                    // Example: random 5 and masked ticks 1000 give 5 << 48 | 1000 =
                    // 1407374883554280, so InternalKey becomes -1407374883554280; bit 63 is never
                    // set before negation, so the result is never positive.
                    InternalKey = -(rand | ticks);
                }
                else
                    InternalKey = 0;
            }
        }
        /// <summary>
        /// Add is also the aim of items built by the private constructor, such as prototypes and
        /// checkpointers.
        /// </summary>
        internal SearcherAim Aim = SearcherAim.Add;

        private AlignableItem()
        {
        }

        /// <summary>
        /// Builds an item around a fresh new T(). When a type definer is given and the content is a
        /// Message, the content is replaced through the Content setter by a Message of that type,
        /// which also stamps LastUpdated and sets LastOperation to Update.
        /// </summary>
        internal static AlignableItem<T> GetPrototype(Lanrilin.Framework.ISC.Data.Structure.IFieldsDefiner type)
        {
            var a = new AlignableItem<T> { _content = new T() };
            if (type != null && a._content is Message) a.Content = (T)(object)new Message((Lanrilin.Framework.ISC.Data.Types.MessageType)type);

            return a;
        }

        /// <summary>
        /// Builds an item without content that carries only Version and LastUpdated, the two
        /// segments of AlignmentFieldDefiner.CheckpointKeyDefinition.
        /// </summary>
        internal static AlignableItem<T> GetCheckpointer(long version, DateTime lastUpdate)
        {
            var checkpoint = new AlignableItem<T>();
            checkpoint.Version = version;
            checkpoint.LastUpdated = lastUpdate;
            return checkpoint;
        }

        /// <summary>
        /// Builds a lookup item with a zero timestamp, no author and no changes; the constructor
        /// ignores these values for the Searcher aim.
        /// </summary>
        internal static AlignableItem<T> GetSearcher(T content, KeyDefinition key)
        {
            return new AlignableItem<T>(content, SearcherAim.Searcher, new DateTime(), null, 0, key);
        }

        internal AlignableItem(T content, SearcherAim aim, DateTime lastUpdate, String lastUpdateBy, Int32 changes, KeyDefinition key)
        {
            Aim = aim;
            InternalKey = 0;
            _content = content; // non creo una nuova istanza di content
            _key = key;
            // Searchers stop here, so their stamps, change count and last operation keep their
            // defaults.
            if (Aim == SearcherAim.Searcher) return;
            LastUpdated = lastUpdate;
            LastUpdatedBy = lastUpdateBy;
            Changes = changes;
            // Any aim other than Update, including Remove and UpdateForRemove, records Add as the
            // last operation.
            LastOperation = aim == SearcherAim.Update ? AlignableCollectionOperations.Update : AlignableCollectionOperations.Add;
            // Runs after LastUpdated is assigned, because the deleted key is built from its ticks.
            if (Aim == SearcherAim.Remove || Aim == SearcherAim.UpdateForRemove) IsDeleted = true;
        }

        /// <summary>
        /// Creation constructor: the same timestamp and author fill both the created pair and the
        /// last-updated pair.
        /// </summary>
        internal AlignableItem(T content, DateTime created, String createdBy, Int32 changes)
        {
            InternalKey = 0;
            Created = LastUpdated = created;
            CreatedBy = LastUpdatedBy = createdBy;
            Changes = changes;
            LastOperation = AlignableCollectionOperations.Add;
            Aim = SearcherAim.Add;
            _content = content; // istanza del contenuto
        }

        /// <summary>
        /// Ottiene le partition key da un messaggio sulla base di una key
        /// </summary>
        public string GetPartitionValues(PartitionDefinition partition)
        {
            // Partition values come from the content alone; metadata never takes part.
            return Content.GetPartitionValues(partition);
        }

        /// <summary>
        /// Dagli bytes tirati fuori dal database ricava un stato dell'oggetto
        /// </summary>
        public void Deserialize(Byte[] stream)
        {
            if (Aim == SearcherAim.Searcher) throw new ISCException("Invalid use of an AlignableMessage searcher", Array.Empty<Object>());
            // An empty array leaves the item unchanged.
            if (stream.Length == 0) return;
            // i is a shared read cursor advanced by each call, so the read order here must match
            // the write order in Serialize exactly.
            Int32 i = 0;
            InternalKey = ISCContext.Serializer.DeserializeLong(stream, ref i);
            Version = ISCContext.Serializer.DeserializeLong(stream, ref i);
            Created = ISCContext.Serializer.DeserializeDatetime(stream, ref i);
            CreatedBy = ISCContext.Serializer.DeserializeString(stream, ref i);
            LastUpdated = ISCContext.Serializer.DeserializeDatetime(stream, ref i);
            LastUpdatedBy = ISCContext.Serializer.DeserializeString(stream, ref i);
            Changes = ISCContext.Serializer.DeserializeInt(stream, ref i);
            LastOperation = (AlignableCollectionOperations)ISCContext.Serializer.DeserializeInt(stream, ref i);
            // Content is read last, with the existing _content instance passed to the serializer
            // along with the bytes.
            _content = ISCContext.Serializer.Deserialize<T>(stream, _content, ref i);
        }

        /// <summary>
        /// Serializza un messaggio per poterlo mettere nel database
        /// </summary>
        public Byte[] Serialize()
        {
            if (Aim == SearcherAim.Searcher) throw new ISCException("Invalid use of an AlignableMessage searcher", Array.Empty<Object>());
            // Byte layout: InternalKey, Version, Created, CreatedBy, LastUpdated, LastUpdatedBy,
            // Changes, LastOperation as Int32, then the content; Deserialize reads in this same
            // order.
            List<Byte> b = new List<Byte>();
            b.AddRange(ISCContext.Serializer.Serialize(InternalKey));
            b.AddRange(ISCContext.Serializer.Serialize(Version));
            b.AddRange(ISCContext.Serializer.Serialize(Created));
            b.AddRange(ISCContext.Serializer.Serialize(CreatedBy));
            b.AddRange(ISCContext.Serializer.Serialize(LastUpdated));
            b.AddRange(ISCContext.Serializer.Serialize(LastUpdatedBy));
            b.AddRange(ISCContext.Serializer.Serialize(Changes));
            b.AddRange(ISCContext.Serializer.Serialize((Int32)LastOperation));
            b.AddRange(ISCContext.Serializer.Serialize<T>(_content));
            return b.ToArray();
        }

        /// <summary>
        /// Dato uno storable ne ricava un messaggio vero e proprio
        /// </summary>
        public void FromStorable(Storable storable)
        {
            if (Aim == SearcherAim.Searcher) throw new ISCException("Invalid use of an AlignableMessage searcher", Array.Empty<Object>());
            // Works on a clone so that the removals below leave the caller's storable intact.
            var storable2 = (Storable)storable.Clone();
            Object val;
            // Each metadata field is optional; a missing one leaves the current value in place.
            if (storable2.TryGetValue(AlignmentFieldDefiner.InternalKeyField.Name, out val)) InternalKey = ((Int64)val);
            if (storable2.TryGetValue(AlignmentFieldDefiner.VersionField.Name, out val)) Version = (Int64)val;
            if (storable2.TryGetValue(AlignmentFieldDefiner.CreatedField.Name, out val)) Created = (DateTime)val;
            if (storable2.TryGetValue(AlignmentFieldDefiner.CreatedByField.Name, out val)) CreatedBy = (String)val;
            if (storable2.TryGetValue(AlignmentFieldDefiner.LastUpdatedField.Name, out val)) LastUpdated = (DateTime)val;
            if (storable2.TryGetValue(AlignmentFieldDefiner.LastUpdatedByField.Name, out val)) LastUpdatedBy = (String)val;
            if (storable2.TryGetValue(AlignmentFieldDefiner.ChangesField.Name, out val)) Changes = (Int32)val;
            // Read through its string form, so any stored value whose text parses as an integer is
            // accepted.
            if (storable2.TryGetValue(AlignmentFieldDefiner.LastOperationField.Name, out val)) LastOperation = (AlignableCollectionOperations)Int32.Parse(val.ToString());

            // Removing the metadata names leaves only content fields for the content's own
            // FromStorable.
            storable2.Remove(AlignmentFieldDefiner.InternalKeyField.Name);
            storable2.Remove(AlignmentFieldDefiner.VersionField.Name);
            storable2.Remove(AlignmentFieldDefiner.CreatedField.Name);
            storable2.Remove(AlignmentFieldDefiner.CreatedByField.Name);
            storable2.Remove(AlignmentFieldDefiner.LastUpdatedField.Name);
            storable2.Remove(AlignmentFieldDefiner.LastUpdatedByField.Name);
            storable2.Remove(AlignmentFieldDefiner.ChangesField.Name);
            storable2.Remove(AlignmentFieldDefiner.LastOperationField.Name);

            _content.FromStorable(storable2);
        }

        /// <summary>
        /// Dal messaggio vero e proprio fornisce uno storable
        /// </summary>
        public Storable ToStorable()
        {
            Storable storable;
            // Add, Update and UpdateForRemove write the full content; Remove and Searcher write
            // only the fields named by _key's segments, taken from the content's storable.
            if ((Aim == SearcherAim.Update || Aim == SearcherAim.Add) || Aim == SearcherAim.UpdateForRemove)
                storable = _content.ToStorable();
            else
            {
                storable = new Storable();
                Storable storableContent = _content.ToStorable();
                foreach (KeyDefinition.Segment s in (_key.Segments))
                    storable[s.Field.Name] = storableContent[s.Field.Name];
            }
            // Written for every aim, so a Remove record carries its negative key and a searcher
            // carries zero.
            storable[AlignmentFieldDefiner.InternalKeyField.Name] = InternalKey;
            // Version is left out for Remove and Searcher.
            if ((Aim == SearcherAim.Update || Aim == SearcherAim.Add) || Aim == SearcherAim.UpdateForRemove)
                storable[AlignmentFieldDefiner.VersionField.Name] = Version;

            // Every aim except Searcher writes the update stamps, the last operation and the
            // change count.
            if (Aim != SearcherAim.Searcher)
            {
                storable[AlignmentFieldDefiner.LastUpdatedField.Name] = LastUpdated;
                storable[AlignmentFieldDefiner.LastUpdatedByField.Name] = LastUpdatedBy;
                storable[AlignmentFieldDefiner.LastOperationField.Name] = (Int32)LastOperation;
                storable[AlignmentFieldDefiner.ChangesField.Name] = Changes;
            }
            // Creation stamps are written only for Add and UpdateForRemove; Update and Remove
            // leave the stored ones out.
            if ((Aim == SearcherAim.Add || Aim == SearcherAim.UpdateForRemove))
            {
                storable[AlignmentFieldDefiner.CreatedField.Name] = Created;
                storable[AlignmentFieldDefiner.CreatedByField.Name] = CreatedBy;
            }

            return storable;
        }

        /// <summary>
        /// Dagli segmenti di chiave presenti nella chiave passata come argomento fornisce i segmenti effettivamente contenuti nel messaggio
        /// In pratica i segmenti destinati agli storable fields non sono presenti nel messaggio.
        /// </summary>
        /// <param name="key">chiave con cui si costruiranno i bytes</param>
        public KeyValues GetKeyValues(KeyDefinition key)
        {
            if (_content == null) return null;
            // A key with no metadata segments is answered by the content alone.
            var hasAlignmentSegments = key.Segments.Exists(s => AlignmentFieldDefiner.AlignmentFields.Contains(s.Field));
            if (!hasAlignmentSegments) return _content.GetKeyValues(key);
            // Otherwise the content is asked for a copy of the key without metadata segments, and
            // the metadata values are appended from this item. Example: a key (Code, __Version)
            // yields Code from the content, then __Version from Version.
            var ckey1 = new KeyDefinition(key.Name, key.Unique, key.Segments.Where(s => !AlignmentFieldDefiner.AlignmentFields.Contains(s.Field)).ToArray());
            var tkey = new KeyValues(key);
            foreach (KeyValuePair<String, Object> kvp in _content.GetKeyValues(ckey1)) tkey.Add(kvp.Key, kvp.Value);
            foreach (KeyDefinition.Segment segment in key.Segments.Where(s => AlignmentFieldDefiner.AlignmentFields.Contains(s.Field)))
            {
                Object value = null;
                if (segment.Field.Name == AlignmentFieldDefiner.InternalKeyField.Name)
                    value = InternalKey;
                else if (segment.Field.Name == AlignmentFieldDefiner.VersionField.Name)
                    value = Version;
                else if (segment.Field.Name == AlignmentFieldDefiner.CreatedField.Name)
                    value = Created;
                else if (segment.Field.Name == AlignmentFieldDefiner.CreatedByField.Name)
                    value = CreatedBy;
                else if (segment.Field.Name == AlignmentFieldDefiner.LastUpdatedField.Name)
                    value = LastUpdated;
                else if (segment.Field.Name == AlignmentFieldDefiner.LastUpdatedByField.Name)
                    value = LastUpdatedBy;
                else if (segment.Field.Name == AlignmentFieldDefiner.ChangesField.Name)
                    value = Changes;
                else if (segment.Field.Name == AlignmentFieldDefiner.LastOperationField.Name)
                    value = LastOperation;

                // All eight alignment names are matched above, so each metadata segment is added
                // with its item value.
                tkey.Add(segment.Field.Name, value);
            }
            return tkey;
        }

        /// <summary>
        /// Dagli segmenti di chiave presenti nella chiave passata come argomento determina e copia i valori corretti all'interno del messaggio 
        /// In pratica i segmenti destinati agli storable fields non sono presenti nel messaggio.
        /// </summary>
        /// <param name="values">valori della chiave da copiare nel messaggio</param>
        public void SetKeyValues(KeyValues values)
        {
            if (_content == null) return;
            KeyDefinition key = values.Definition;
            // Keys with metadata segments are split: content segments go to the content, and
            // metadata segments go onto this item.
            var hasAlignmentSegments = key.Segments.Exists(s => AlignmentFieldDefiner.AlignmentFields.Contains(s.Field));
            if (!hasAlignmentSegments)
            {
                _content.SetKeyValues(values);
            }
            var ckey1 = new KeyDefinition(key.Name, key.Unique, key.Segments.Where(s => !AlignmentFieldDefiner.AlignmentFields.Contains(s.Field)).ToArray());

            var tkey = new KeyValues(ckey1);
            // Only the InternalKey entry is held back from the content; every other entry goes to
            // the content under the reduced key definition.
            foreach (KeyValuePair<String, Object> kvp in values) if (kvp.Key != AlignmentFieldDefiner.InternalKeyField.Name) tkey.Add(kvp.Key, kvp.Value);
            _content.SetKeyValues(tkey);
            // Each metadata value is cast directly to its property type, so a value of another
            // boxed type throws InvalidCastException.
            foreach (KeyDefinition.Segment segment in key.Segments.Where(s => AlignmentFieldDefiner.AlignmentFields.Contains(s.Field)))
            {
                if (segment.Field.Name == AlignmentFieldDefiner.InternalKeyField.Name)
                    InternalKey = (Int64)values[AlignmentFieldDefiner.InternalKeyField.Name];
                else if (segment.Field.Name == AlignmentFieldDefiner.VersionField.Name)
                    Version = (Int64)values[AlignmentFieldDefiner.VersionField.Name];
                else if (segment.Field.Name == AlignmentFieldDefiner.CreatedField.Name)
                    Created = (DateTime)values[AlignmentFieldDefiner.CreatedField.Name];
                else if (segment.Field.Name == AlignmentFieldDefiner.CreatedByField.Name)
                    CreatedBy = (String)values[AlignmentFieldDefiner.CreatedByField.Name];
                else if (segment.Field.Name == AlignmentFieldDefiner.LastUpdatedField.Name)
                    LastUpdated = (DateTime)values[AlignmentFieldDefiner.LastUpdatedField.Name];
                else if (segment.Field.Name == AlignmentFieldDefiner.LastUpdatedByField.Name)
                    LastUpdatedBy = (String)values[AlignmentFieldDefiner.LastUpdatedByField.Name];
                else if (segment.Field.Name == AlignmentFieldDefiner.ChangesField.Name)
                    Changes = (Int32)values[AlignmentFieldDefiner.ChangesField.Name];
                else if (segment.Field.Name == AlignmentFieldDefiner.LastOperationField.Name)
                    LastOperation = (AlignableCollectionOperations)values[AlignmentFieldDefiner.LastOperationField.Name];
            }
        }

        /// <summary>
        /// Clona un messaggio.
        /// </summary>
        public object Clone()
        {
            // MemberwiseClone copies fields shallowly, so the copy shares _key and Aim values. The
            // content is cloned separately so the two items can change independently, and null
            // content, as in checkpointers, stays null.
            var amessage = (AlignableItem<T>)MemberwiseClone();
            if (_content != null) amessage._content = (T)_content.Clone();
            return amessage;
        }
    }
        #endregion
    }
