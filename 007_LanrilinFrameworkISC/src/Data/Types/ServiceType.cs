/*
 * Describes the services a package can declare: items that bind identifiers to message types, key
 * and partition descriptions, and ServiceDataItem. ServiceDataItem turns a message type with its
 * keys and partition into a CollectionDefinition. The abstract ServiceType adds a namespace and a
 * GetServiceItem method that lists the message-carrying items of a service. Each concrete kind
 * (execute, query, publish, messageset, remote) holds its own items. Every concrete kind compares
 * first by Name and then by its own item, and its object overload throws ArgumentException for
 * null or a different kind.
 */
using System;
using System.Collections.Generic;
using Lanrilin.Framework.ISC.Data.Structure;
using Lanrilin.Framework.ISC.Data.Collections.Structure;

namespace Lanrilin.Framework.ISC.Data.Types
{
    /// <summary>
    /// Binds an identifier to the message type a service exchanges;
    /// ServiceDataItem.GetFieldsDefinition reads its fields from this MessageType.
    /// </summary>
    public class ServiceItem : BaseType
    {
        public MessageType MessageType { get; private set; }

        public ServiceItem(string identifier, MessageType messageType, Metadata meta)
            : base(identifier, meta)
        {
            MessageType = messageType;
        }

        public ServiceItem(string identifier, MessageType messageType)
            : base(identifier)
        {
            MessageType = messageType;
        }

        public int CompareTo(ServiceItem item)
        {
            return base.CompareTo(item);
        }
    }

    /// <summary>
    /// Points at another service type instead of carrying a message type; ServiceRemoteType holds
    /// one of these.
    /// </summary>
    public class ServiceOnItem : BaseType
    {
        public ServiceType ServiceType { get; private set; }

        public ServiceOnItem(string identifier, ServiceType serviceType, Metadata meta)
            : base(identifier, meta)
        {
            ServiceType = serviceType;
        }

        public ServiceOnItem(string identifier, ServiceType serviceType)
            : base(identifier)
        {
            ServiceType = serviceType;
        }

        public int CompareTo(ServiceItem item)
        {
            return base.CompareTo(item);
        }
    }

    /// <summary>
    /// Input and output items differ only by type, which lets ServiceExecuteType require one of
    /// each in its constructors.
    /// </summary>
    public class ServiceInputItem : ServiceItem
    {
        public ServiceInputItem(string identifier, MessageType messageType, Metadata meta)
            : base(identifier, messageType, meta)
        { }

        public ServiceInputItem(string identifier, MessageType messageType)
            : base(identifier, messageType)
        { }
    }

    public class ServiceOutputItem : ServiceItem
    {
        public ServiceOutputItem(string identifier, MessageType messageType, Metadata meta)
            : base(identifier, messageType, meta)
        { }

        public ServiceOutputItem(string identifier, MessageType messageType)
            : base(identifier, messageType)
        { }
    }

    /// <summary>
    /// Fields and Orders are parallel arrays: GetPrimaryKey and GetIndexes pair Fields[j] with
    /// Orders[j]. Orders therefore needs at least as many entries as Fields, or building the key
    /// throws IndexOutOfRangeException.
    /// </summary>
    public class ServiceKeyItem : BaseType
    {
        public bool Unique { get; private set; }
        public SimpleField[] Fields { get; private set; }
        public FieldOrder[] Orders { get; private set; }

        public ServiceKeyItem(string name, bool unique, SimpleField[] fields, FieldOrder[] orders, Metadata meta)
            : base(name, meta)
        {
            Unique = unique;
            Fields = fields;
            Orders = orders;
        }

        public ServiceKeyItem(string name, bool unique, SimpleField[] fields, FieldOrder[] orders)
            : base(name)
        {
            Unique = unique;
            Fields = fields;
            Orders = orders;
        }

        /// <summary>
        /// Constructors without the unique argument leave Unique false, which GetIndexes passes on
        /// as a non-unique index.
        /// </summary>
        public ServiceKeyItem(string name, SimpleField[] fields, FieldOrder[] orders, Metadata meta)
            : base(name, meta)
        {
            Fields = fields;
            Orders = orders;
        }

        public ServiceKeyItem(string name, SimpleField[] fields, FieldOrder[] orders)
            : base(name)
        {
            Fields = fields;
            Orders = orders;
        }
    }

    /// <summary>
    /// Lists the fields a collection is split by; GetPartitionDefinition converts them in the same
    /// order.
    /// </summary>
    public class ServicePartitionItem : BaseType
    {
        public SimpleField[] Fields { get; private set; }

        public ServicePartitionItem(string name, SimpleField[] fields, Metadata meta)
            : base(name, meta)
        {
            Fields = fields;
        }

        public ServicePartitionItem(string name, SimpleField[] fields)
            : base(name)
        {
            Fields = fields;
        }
    }

    /// <summary>
    /// Joins a message-typed item with optional keys and an optional partition, and builds from
    /// them the collection, field, key and partition definitions the implemented interfaces ask
    /// for.
    /// </summary>
    public class ServiceDataItem : BaseType, ICollectionDefiner, IFieldsDefiner, IKeyDefiner, IPartitionDefiner
    {
        public ServiceItem Item { get; private set; }
        public ServiceKeyItem[] Keys { get; private set; }
        public ServicePartitionItem Partition { get; private set; }

        public ServiceDataItem(string name, ServiceItem data, ServiceKeyItem[] keys, ServicePartitionItem partition)
            : base(name)
        {
            Item = data;
            Keys = keys;
            Partition = partition;
        }

        /// <summary>
        /// Keys stay null in the constructors that do not take them, and then GetPrimaryKey returns
        /// null and GetIndexes returns no indexes.
        /// </summary>
        public ServiceDataItem(string name, ServiceItem data, ServiceKeyItem[] keys)
            : base(name)
        {
            Item = data;
            Keys = keys;
            Partition = null;
        }

        /// <summary>
        /// Keys and Partition stay null here, so the definition built from this item has no primary
        /// key, no indexes and no partition.
        /// </summary>
        public ServiceDataItem(string name, ServiceItem data, Metadata meta)
            : base(name, meta)
        {
            Item = data;
        }

        public ServiceDataItem(string name, ServiceItem data)
            : base(name)
        {
            Item = data;
        }
        
        /// <summary>
        /// Identifier comes from this item's Name rather than from the message type. Every part is
        /// rebuilt on each call, so Item and its MessageType must be non-null.
        /// </summary>
        public CollectionDefinition GetCollectionDefinition()
        {
            var collDef = new CollectionDefinition();
            collDef.Identifier = Name;
            collDef.Fields = GetFieldsDefinition();
            collDef.PrimaryKey = GetPrimaryKey();
            collDef.Indexes = GetIndexes();
            collDef.Partition = GetPartitionDefinition();
            return collDef;
        }

        public FieldsDefinition GetFieldsDefinition()
        {
            return Item.MessageType.GetFieldsDefinition();
        }

        public KeyDefinition GetPrimaryKey()
        {
            // Only the first key whose Name equals KeyDefinition.PrimaryKeyName is used; null
            // Keys, or a Keys array without such a key, yields null.
            for (int i = 0, iMax = Keys == null ? 0 : Keys.Length; i < iMax; i++)
            {
                if (Keys[i].Name == KeyDefinition.PrimaryKeyName)
                {
                    KeyDefinition.Segment[] segments = new KeyDefinition.Segment[Keys[i].Fields.Length];
                    var ks = Keys[i].Fields;
                    for (int j = 0, jMax = segments.Length; j < jMax; j++)
                    {
                        // Each key field's type is resolved through
                        // MessageFieldType.GetRealTypeByName, and the segment takes the order at
                        // the same position.
                        var field = new FieldDefinition(ks[j].Name, MessageFieldType.GetRealTypeByName(ks[j]));
                        segments[j] = new KeyDefinition.Segment(field, Keys[i].Orders[j]);
                    }
                    // The primary key is always built as unique, whatever its own Unique flag
                    // says.
                    return new KeyDefinition(Keys[i].Name, true, segments);
                }
            }            
            return null;
        }

        public Dictionary<string, KeyDefinition> GetIndexes()
        {
            Dictionary<string, KeyDefinition> result = new Dictionary<string, KeyDefinition>();
            // Every key becomes an entry under its name, the primary key included, and here each
            // keeps its own Unique flag. For example, a PrimaryKeyName key with Unique false and
            // an index k give two entries, both non-unique.
            for (int i = 0, iMax = Keys == null ? 0 : Keys.Length; i < iMax; i++)
            {
                KeyDefinition.Segment[] segments = new KeyDefinition.Segment[Keys[i].Fields.Length];
                var ks = Keys[i].Fields;
                for (int j = 0, jMax = segments.Length; j < jMax; j++)
                {
                    var field = new FieldDefinition(ks[j].Name, MessageFieldType.GetRealTypeByName(ks[j]));
                    segments[j] = new KeyDefinition.Segment(field, Keys[i].Orders[j]);
                }
                // Dictionary.Add throws ArgumentException when two keys share a name.
                result.Add(Keys[i].Name, new KeyDefinition(Keys[i].Name, Keys[i].Unique, segments));
            }
            return result;

        }

        public PartitionDefinition GetPartitionDefinition()
        {
            // No partition item means no partition definition, and GetCollectionDefinition then
            // stores null.
            if (Partition == null)
                return null;

            // Starts from an empty definition and replaces Fields with one FieldDefinition per
            // partition field, typed through MessageFieldType.GetRealTypeByName.
            PartitionDefinition result = new PartitionDefinition();
            result.Fields = new FieldDefinition[Partition.Fields.Length];
            for (int i = 0, iMax = Partition.Fields.Length; i < iMax; i++)
                result.Fields[i] = new FieldDefinition(Partition.Fields[i].Name, MessageFieldType.GetRealTypeByName(Partition.Fields[i]));

            return result;
        }
    }

    /// <summary>
    /// Base for all service kinds: a namespace plus the abstract GetServiceItem, which each
    /// subclass implements to list the ServiceItem objects it carries.
    /// </summary>
    public abstract class ServiceType : BaseType
    {
        public string Namespace { get; set; }

        /// <summary>
        /// Hides the inherited FullName, so callers need a ServiceType reference to get
        /// Namespace.Name; a null or empty namespace gives just the name.
        /// </summary>
        public new string FullName
        {
            get { return String.IsNullOrEmpty(Namespace) ? Name : Namespace + "." + Name; }
        }

        public ServiceType(string identifier, string ns, Metadata meta)
            : base(identifier, meta)
        {
            Namespace = ns;
        }

        public ServiceType(string identifier, string ns)
            : base(identifier)
        {
            Namespace = ns;
        }

        public abstract ServiceItem[] GetServiceItem();
    }

    /// <summary>
    /// Request-style service with exactly one input item and one output item.
    /// </summary>
    public class ServiceExecuteType : ServiceType, IComparable<ServiceExecuteType>
    {
        private ServiceInputItem _input = null;
        private ServiceOutputItem _output = null;

        public ServiceExecuteType(string name, string ns, ServiceInputItem input, ServiceOutputItem output, Metadata meta)
            : base(name, ns, meta)
        {
            _input = input;
            _output = output;
        }

        public ServiceExecuteType(string name, string ns, ServiceInputItem input, ServiceOutputItem output)
            : base(name, ns)
        {
            _input = input;
            _output = output;
        }

        public ServiceInputItem InputData { get { return _input; } }
        public ServiceOutputItem OutputData { get { return _output; } }

        /// <summary>
        /// Returns two slots, input first and output second.
        /// </summary>
        public override ServiceItem[] GetServiceItem()
        {
            return new ServiceItem[] { _input, _output };
        }

        /// <summary>
        /// Orders by Name, then by input item, then by output item; string.CompareTo on the names
        /// is culture-sensitive.
        /// </summary>
        public int CompareTo(ServiceExecuteType serviceType)
        {
            if (Name == serviceType.Name)
            {
                int cmp = _input.CompareTo(serviceType._input);
                if (cmp != 0)
                    return cmp;
                else
                    return _output.CompareTo(serviceType._output);
            }
            else
                return Name.CompareTo(serviceType.Name);
        }

        /// <summary>
        /// A null argument or another service kind throws ArgumentException with the parameter name
        /// "other".
        /// </summary>
        public override int CompareTo(object obj)
        {
            ServiceExecuteType serObj = obj as ServiceExecuteType;

            if (serObj == null)
                throw new ArgumentException("Incompatible types to compare", "other");

            return CompareTo(serObj);
        }
    }

    /// <summary>
    /// Holds two data items, but only Data takes part in comparison and in GetServiceItem; Input is
    /// reachable only through its property.
    /// </summary>
    public class ServiceQueryType : ServiceType, IComparable<ServiceQueryType>
    {
        public ServiceDataItem Input { get; private set; }
        public ServiceDataItem Data { get; private set; }

        public ServiceQueryType(string name, string ns, ServiceDataItem input, ServiceDataItem data, Metadata meta)
            : base(name, ns, meta)
        {
            Input = input;
            Data = data;
        }

        public ServiceQueryType(string name, string ns, ServiceDataItem input, ServiceDataItem data)
            : base(name, ns)
        {
            Input = input;
            Data = data;
        }

        /// <summary>
        /// Names decide the order; with equal names the result comes from Data.CompareTo.
        /// </summary>
        public int CompareTo(ServiceQueryType serviceType)
        {
            if (Name == serviceType.Name)
                return Data.CompareTo(serviceType.Data);
            else
                return Name.CompareTo(serviceType.Name);
        }

        /// <summary>
        /// Same argument check as the execute kind.
        /// </summary>
        public override int CompareTo(object obj)
        {
            ServiceQueryType serObj = obj as ServiceQueryType;

            if (serObj == null)
                throw new ArgumentException("Incompatible types to compare", "other");

            return CompareTo(serObj);
        }

        /// <summary>
        /// Returns the single item of Data, so Data must be non-null.
        /// </summary>
        public override ServiceItem[] GetServiceItem()
        {
            return new ServiceItem[] { Data.Item };
        }
    }

    /// <summary>
    /// Publishes one data item, exposed through the Data property.
    /// </summary>
    public class ServicePublishType : ServiceType, IComparable<ServicePublishType>
    {
        private ServiceDataItem _data = null;

        public ServicePublishType(string name, string ns, ServiceDataItem data, Metadata meta)
            : base(name, ns, meta)
        {
            _data = data;
        }

        public ServicePublishType(string name, string ns, ServiceDataItem data)
            : base(name, ns)
        {
            _data = data;
        }

        /// <summary>
        /// Orders by Name, then by the data item.
        /// </summary>
        public int CompareTo(ServicePublishType serviceType)
        {
            if (Name == serviceType.Name)
                return _data.CompareTo(serviceType._data);
            else
                return Name.CompareTo(serviceType.Name);
        }

        public override int CompareTo(object obj)
        {
            ServicePublishType serObj = obj as ServicePublishType;

            if (serObj == null)
                throw new ArgumentException("Incompatible types to compare", "other");

            return CompareTo(serObj);
        }

        public ServiceDataItem Data { get { return _data; } }

        public override ServiceItem[] GetServiceItem()
        {
            return new ServiceItem[] { _data.Item };
        }
    }

    /// <summary>
    /// Same shape as the publish kind, with Data as an auto-property.
    /// </summary>
    public class ServiceMessagesetType : ServiceType, IComparable<ServiceMessagesetType>
    {
        public ServiceDataItem Data { get; private set; }

        public ServiceMessagesetType(string name, string ns, ServiceDataItem data, Metadata meta)
            : base(name, ns, meta)
        {
            Data = data;
        }

        public ServiceMessagesetType(string name, string ns, ServiceDataItem data)
            : base(name, ns)
        {
            Data = data;
        }

        public override ServiceItem[] GetServiceItem()
        {
            return new ServiceItem[] { Data.Item };
        }

        /// <summary>
        /// Orders by Name, then by Data.
        /// </summary>
        public int CompareTo(ServiceMessagesetType serviceType)
        {
            if (Name == serviceType.Name)
                return Data.CompareTo(serviceType.Data);
            else
                return Name.CompareTo(serviceType.Name);
        }

        public override int CompareTo(object obj)
        {
            ServiceMessagesetType serObj = obj as ServiceMessagesetType;

            if (serObj == null)
                throw new ArgumentException("Incompatible types to compare", "other");

            return CompareTo(serObj);
        }
    }

    /// <summary>
    /// Refers to another service through a ServiceOnItem rather than carrying messages of its own.
    /// </summary>
    public class ServiceRemoteType : ServiceType, IComparable<ServiceRemoteType>
    {
        private ServiceOnItem _on = null;

        public ServiceRemoteType(string name, string ns, ServiceOnItem on, Metadata meta)
            : base(name, ns, meta)
        {
            _on = on;
        }

        public ServiceRemoteType(string name, string ns, ServiceOnItem on)
            : base(name, ns)
        {
            _on = on;
        }

        public ServiceOnItem OnService { get { return _on; } }

        /// <summary>
        /// Returns an empty array because a remote service carries no ServiceItem of its own.
        /// </summary>
        public override ServiceItem[] GetServiceItem()
        {
            return new ServiceItem[] { };
        }

        /// <summary>
        /// Orders by Name, then by the referenced ServiceOnItem.
        /// </summary>
        public int CompareTo(ServiceRemoteType serviceType)
        {
            if (Name == serviceType.Name)
                return _on.CompareTo(serviceType._on);
            else
                return Name.CompareTo(serviceType.Name);
        }

        /// <summary>
        /// Same argument check as the other service kinds.
        /// </summary>
        public override int CompareTo(object obj)
        {
            ServiceRemoteType serObj = obj as ServiceRemoteType;

            if (serObj == null)
                throw new ArgumentException("Incompatible types to compare", "other");

            return CompareTo(serObj);
        }
    }
}
