/*
 * Describes the shape of an ISC collection: its identifier, field set, optional primary key, named
 * secondary indexes and optional partition. ToAlignableCollectionDefinition builds an extended
 * copy that carries the alignment fields and keys. Equals compares every component, and Compatible
 * compares all of them except the identifier. Serialize and Deserialize share one fixed order:
 * identifier, fields, index count with name and key pairs, partition, primary key. Fields has to
 * be in place before PrimaryKey is assigned, because the PrimaryKey setter checks every key
 * segment against Fields.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Lanrilin.Framework.ISC.Core;
using Lanrilin.Framework.ISC.Data.Structure;
using Lanrilin.Framework.ISC.Data.Types;
using Lanrilin.Framework.ISC.Messaging;

namespace Lanrilin.Framework.ISC.Data.Collections.Structure
{
    // classe di base per la definizione di oggetti complessi del ISC, non fa altro che raggruppare le definizioni dei campi, della chiave primaria, degli indici secondari etc
    public class CollectionDefinition : ISerializable, ICloneable
    {
        /// <summary>
        /// Backing store for PrimaryKey; Clone writes it directly, so the copy's key skips the
        /// setter's field check.
        /// </summary>
        private KeyDefinition _primaryKey = null;

        /// <summary>
        /// Returns an extended copy of def. The alignment fields are added, InternalKeyField is
        /// appended as a descending segment to the primary key and to every unique index, and the
        /// checkpoint, internal-key and (when partitioned) partition indexes are added. The fields
        /// are inserted before any key is touched, so each new InternalKeyField segment names a
        /// field the copy's Fields already holds.
        /// </summary>
        internal static CollectionDefinition ToAlignableCollectionDefinition(CollectionDefinition def)
        {
            // Works on the Clone result, whose fields, keys, indexes and partition come from the
            // Clone methods of def's own components, so the additions below go into the copy's
            // collections.
            CollectionDefinition newDef = (CollectionDefinition)def.Clone();

            // Aggiornamento della definizione con i campi di allineamento
            newDef.Fields[AlignmentFieldDefiner.InternalKeyField.Name] = AlignmentFieldDefiner.InternalKeyField;
            // Assigning through the indexer replaces a same-named field instead of throwing, so
            // these writes succeed even when such a field already exists.
            newDef.Fields[AlignmentFieldDefiner.VersionField.Name] = AlignmentFieldDefiner.VersionField;
            newDef.Fields[AlignmentFieldDefiner.CreatedField.Name] = AlignmentFieldDefiner.CreatedField;
            newDef.Fields[AlignmentFieldDefiner.CreatedByField.Name] = AlignmentFieldDefiner.CreatedByField;
            newDef.Fields[AlignmentFieldDefiner.LastUpdatedField.Name] = AlignmentFieldDefiner.LastUpdatedField;
            newDef.Fields[AlignmentFieldDefiner.LastUpdatedByField.Name] = AlignmentFieldDefiner.LastUpdatedByField;
            newDef.Fields[AlignmentFieldDefiner.ChangesField.Name] = AlignmentFieldDefiner.ChangesField;
            newDef.Fields[AlignmentFieldDefiner.LastOperationField.Name] = AlignmentFieldDefiner.LastOperationField;

            // Aggiornamento della chiave primaria al fine di superare eventuali collisioni.
            if (newDef.PrimaryKey != null)
                newDef.PrimaryKey.Segments.Add(new KeyDefinition.Segment(AlignmentFieldDefiner.InternalKeyField, FieldOrder.Descending));

            // Aggiornamento delle chiavi uniche della definizione al fine di superare eventuali collisioni.
            foreach (KeyValuePair<string, KeyDefinition> kvp in newDef.Indexes)
                if (kvp.Value.Unique)
                    kvp.Value.Segments.Add(new KeyDefinition.Segment(AlignmentFieldDefiner.InternalKeyField, FieldOrder.Descending));

            // Creazione delle chiavi di allineamento
            newDef.Indexes.Add(AlignmentFieldDefiner.CheckpointKeyName, AlignmentFieldDefiner.CheckpointKeyDefinition);
            // Dictionary.Add throws ArgumentException when the name is already present, so a
            // definition that already holds one of these alignment index names stops here rather
            // than being overwritten.
            newDef.Indexes.Add(AlignmentFieldDefiner.InternalKeyKeyName, AlignmentFieldDefiner.InternalKeyKeyDefinition);

            // The partition index lists the partition fields in their own order with the segment's
            // default order, then InternalKeyField descending, and is not unique; for partition
            // fields A and B its segments are A, B, InternalKeyField descending.
            if (newDef.Partition != null)
            {
                KeyDefinition pKey = new KeyDefinition();
                pKey.Name = AlignmentFieldDefiner.PartitionKeyName;
                pKey.Unique = false;
                pKey.Segments = new List<KeyDefinition.Segment>();
                foreach (FieldDefinition field in newDef.Partition.Fields)
                    pKey.Segments.Add(new KeyDefinition.Segment(field));
                pKey.Segments.Add(new KeyDefinition.Segment(AlignmentFieldDefiner.InternalKeyField, FieldOrder.Descending));
                newDef.Indexes.Add(AlignmentFieldDefiner.PartitionKeyName, pKey);
            }
            return newDef;
        }
        public string Identifier { get; set; }
        public FieldsDefinition Fields { get; set; }
        public KeyDefinition PrimaryKey
        {
            get
            {
                return _primaryKey;
            }
            set
            {
                // Fields must be assigned before the primary key; a null key (keyless messageset) is kept.
                // Constructors and Deserialize set Fields first for this reason.
                for (int i = 0, len = value == null ? 0 : value.Segments.Count; i < len; i++)
                    if (!Fields.ContainsKey(value.Segments[i].Field.Name))
                        throw new InvalidKeyFieldException(value.Segments[i].Field.Name);
                _primaryKey = value;
            }
        }
        /// <summary>
        /// Secondary keys by index name; every constructor starts it as an empty dictionary, and
        /// Clone, Deserialize, Equals and Compatible read it without a null check.
        /// </summary>
        public Dictionary<string, KeyDefinition> Indexes { get; set; }
        /// <summary>
        /// Null means the collection has no partition; ToAlignableCollectionDefinition then adds no
        /// partition index.
        /// </summary>
        public PartitionDefinition Partition { get; set; }
        public int SerializedItemSize { get { return ISCContext.Serializer.SerializedSize(Fields); } }

        /// <summary>
        /// Leaves Identifier, Fields, PrimaryKey and Partition null; Clone and Deserialize fill
        /// them in afterwards.
        /// </summary>
        public CollectionDefinition()
        {
            Indexes = new Dictionary<string, KeyDefinition>();
        }

        /// <summary>
        /// Assigns Fields before PrimaryKey so the setter can check the key; a key naming a field
        /// absent from fields throws InvalidKeyFieldException. Indexes starts empty.
        /// </summary>
        public CollectionDefinition(string identifier, FieldsDefinition fields, KeyDefinition primarykey, PartitionDefinition partition)
        {
            Indexes = new Dictionary<string, KeyDefinition>();
            Identifier = identifier;
            Fields = fields;
            PrimaryKey = primarykey;
            Partition = partition;
        }

        public CollectionDefinition(string identifier, MessageType type, KeyDefinition primarykey, PartitionDefinition partition)
        {
            Indexes = new Dictionary<string, KeyDefinition>();
            Identifier = identifier;
            Fields = type.GetFieldsDefinition();
            PrimaryKey = primarykey;
            Partition = partition;
        }

        /// <summary>
        /// Takes identifier, fields, primary key and partition from the definition returned by
        /// type.Data, sharing those objects rather than cloning them; that definition's indexes are
        /// not copied, so Indexes here starts empty.
        /// </summary>
        public CollectionDefinition(ServiceMessagesetType type)
        {
            Indexes = new Dictionary<string, KeyDefinition>();
            CollectionDefinition cd = type.Data.GetCollectionDefinition();
            Identifier = cd.Identifier;
            Fields = cd.Fields;
            PrimaryKey = cd.PrimaryKey;
            Partition = cd.Partition;
        }

        /// <summary>
        /// Runs the same comparison as Equals but ignores Identifier, so two definitions that
        /// differ only in name are Compatible but not Equal. A null argument gives false, and index
        /// sets must map the same names to equal keys, whatever their enumeration order.
        /// </summary>
        public bool Compatible(CollectionDefinition other)
        {
            if (other == null)
                return false;

            // Controllo che le chiavi primaria e secondarie siano uguali
            if (PrimaryKey == null ? other.PrimaryKey != null : !PrimaryKey.Equals(other.PrimaryKey))
                return false;
            // Once the counts match, a name missing from the other dictionary makes the
            // definitions incompatible.
            if (Indexes.Count != other.Indexes.Count)
                return false;
            foreach (KeyValuePair<string, KeyDefinition> kvp in Indexes)
                if (!other.Indexes.ContainsKey(kvp.Key) || !kvp.Value.Equals(other.Indexes[kvp.Key]))
                    return false;
            // Controllo che le partizioni siano uguali
            if (Partition == null && other.Partition != null)
                return false;
            if (Partition != null && other.Partition == null)
                return false;
            if (Partition != null && other.Partition != null)
                if (!Partition.Equals(other.Partition))
                    return false;
            if (!Fields.Equals(other.Fields))
                return false;

            return true;
        }

        /// <summary>
        /// Value equality over Identifier, primary key, indexes (same count, same names, equal
        /// keys), partition and fields; primary key and partition may be null on both sides, and a
        /// null or non-CollectionDefinition argument gives false.
        /// </summary>
        public override bool Equals(object obj)
        {
            CollectionDefinition other = obj as CollectionDefinition;
            if (other == null)
                return false;
            // Controllo che il nome dell'oggetto sia uguale
            if (Identifier != other.Identifier)
                return false;
            // Controllo che la chiave primaria sia uguale
            if (PrimaryKey == null ? other.PrimaryKey != null : !PrimaryKey.Equals(other.PrimaryKey))
                return false;
            // Controllo che le chiavi secondarie siano uguali
            if (Indexes.Count != other.Indexes.Count)
                return false;
            foreach (KeyValuePair<string, KeyDefinition> kvp in Indexes)
                if (!other.Indexes.ContainsKey(kvp.Key) || !kvp.Value.Equals(other.Indexes[kvp.Key]))
                    return false;
            // Controllo che le partizioni siano uguali
            if (Partition == null && other.Partition != null)
                return false;
            if (Partition != null && other.Partition == null)
                return false;
            if (Partition != null && other.Partition != null)
                if (!Partition.Equals(other.Partition))
                    return false;
            // Controllo che i campi siano uguali
            if (!Fields.Equals(other.Fields))
                return false;

            return true;
        }

        /// <summary>
        /// Returns object's reference-based hash, which does not depend on any of the components
        /// Equals compares.
        /// </summary>
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Reads fields in the order Serialize writes them, with offset advanced by each call;
        /// Indexes must already exist, as every constructor provides. PrimaryKey is assigned after
        /// Fields, so the setter validates it against the fields just read.
        /// </summary>
        public void Deserialize(byte[] stream)
        {
            int offset = 0;

            // Deserializzazione del nome
            Identifier = ISCContext.Serializer.DeserializeString(stream, ref offset);

            // Deserializzazione delle definizioni dei campi
            Fields = ISCContext.Serializer.Deserialize<FieldsDefinition>(stream, new FieldsDefinition(), ref offset);

            // Deserializzazione delle chiavi primarie e secondarie
            Indexes.Clear();
            // Count of name and key pairs that follow; because the assignment below goes through
            // the indexer, a repeated name keeps the last key read.
            int len = ISCContext.Serializer.DeserializeInt(stream, ref offset);
            for (int i = 0; i < len; i++)
            {
                string name = ISCContext.Serializer.DeserializeString(stream, ref offset);
                Indexes[name] = ISCContext.Serializer.Deserialize<KeyDefinition>(stream, new KeyDefinition(), ref offset);
            }

            // Deserializzazione della partizione (eventuale)
            Partition = ISCContext.Serializer.Deserialize<PartitionDefinition>(stream, new PartitionDefinition(), ref offset);
            PrimaryKey = ISCContext.Serializer.Deserialize<KeyDefinition>(stream, new KeyDefinition(), ref offset);
        }

        /// <summary>
        /// Concatenates the serializer's bytes for the identifier, the fields, the index count,
        /// each index name followed by its key, the partition and the primary key; Deserialize
        /// depends on exactly this order, so both sides must change together.
        /// </summary>
        public byte[] Serialize()
        {
            List<Byte> buffer = new List<byte>();

            // Serializzazione del nome
            buffer.AddRange(ISCContext.Serializer.Serialize(Identifier));

            // Serializzazione delle definizioni dei campi
            buffer.AddRange(ISCContext.Serializer.Serialize(Fields));

            // Serializzazione delle chiavi primarie e secondarie
            buffer.AddRange(ISCContext.Serializer.Serialize(Indexes.Keys.Count));
            foreach (string name in Indexes.Keys)
            {
                buffer.AddRange(ISCContext.Serializer.Serialize(name));
                buffer.AddRange(ISCContext.Serializer.Serialize(Indexes[name]));
            }

            // Serializzazione della partizione (eventuale)
            buffer.AddRange(ISCContext.Serializer.Serialize(Partition));
            buffer.AddRange(ISCContext.Serializer.Serialize(PrimaryKey));
            return buffer.ToArray();
        }

        #region ICloneable Members

        /// <summary>
        /// Copies each component through its own Clone; the primary key goes into _primaryKey
        /// directly, and the indexes are added to the empty dictionary the default constructor
        /// creates.
        /// </summary>
        public object Clone()
        {
            CollectionDefinition cd = new CollectionDefinition();
            cd.Identifier = Identifier;
            if (Fields != null)
                cd.Fields = (FieldsDefinition)Fields.Clone();
            if (_primaryKey != null)
                cd._primaryKey = (KeyDefinition)_primaryKey.Clone();
            if (Indexes != null)
            {
                foreach (KeyValuePair<string, KeyDefinition> kvp in Indexes)
                    cd.Indexes.Add(kvp.Key, (KeyDefinition)kvp.Value.Clone());
            }
            if (Partition != null)
                cd.Partition = (PartitionDefinition)Partition.Clone();
            return cd;
        }

        #endregion

        /// <summary>
        /// Builds a comma-separated description in the order identifier, fields, indexes,
        /// partition, primary key, then a last entry labeled Identifier= that holds
        /// SerializedItemSize. With identifier X, no indexes, no partition and no key it reads
        /// Identifier:X,Fields=…,Indexes={},Partition=&lt;null&gt;,PrimaryKey=&lt;null&gt;,Identifier=
        /// followed by the size.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            // Serializzazione del nome
            if (Identifier != null)
            {
                sb.Append("Identifier:");
                sb.Append(Identifier);
            }
            else
                sb.Append("Identifier=<null>");
            sb.Append(",");

            // Serializzazione delle definizioni dei campi
            if (Fields != null)
            {
                sb.Append("Fields=");
                sb.Append(Fields.ToString());
            }
            else
                sb.Append("Fields=<null>");
            sb.Append(",");

            // Serializzazione delle chiavi primarie e secondarie
            if (Indexes != null)
            {
                sb.Append("Indexes={");
                int count = 0;
                foreach (string name in Indexes.Keys)
                {
                    // count++ > 0 is false only for the first entry, so commas go between entries
                    // and never before the first one.
                    if (count++ > 0)
                        sb.Append(",");
                    sb.Append(name);
                    sb.Append("=");
                    sb.Append(Indexes[name].ToString());
                }
                sb.Append("}");
            }
            else
                sb.Append("Indexes=<null>");
            sb.Append(",");

            // Serializzazione della partizione (eventuale)
            if (Partition != null)
            {
                sb.Append("Partition=");
                sb.Append(Partition.ToString());
            }
            else
                sb.Append("Partition=<null>");
            sb.Append(",");

            if (PrimaryKey != null)
            {
                sb.Append("PriamaryKey=");
                sb.Append(PrimaryKey.ToString());
            }
            else
                sb.Append("PrimaryKey=<null>");
            sb.Append(",");

            sb.Append("Identifier=");
            sb.Append(SerializedItemSize);
            return sb.ToString();
        }
    }
}
