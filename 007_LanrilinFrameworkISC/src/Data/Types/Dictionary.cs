/*
 * Holds the registered package, service, message and enum types, each kind in its own map keyed by
 * full name, and hands them back by name, by kind or all together. The plural Register overloads
 * feed one single-type method per kind, which takes the lock, checks the name and inserts. The
 * RegisterComplete methods first register the types a definition depends on and then the
 * definition itself. A package or service name accepts one registration, while a message or enum
 * name also accepts the same instance again. Lookups, HasRegistered and the Clear methods work on
 * the maps without taking the lock.
 */
namespace Lanrilin.Framework.ISC.Data.Types
{
	using Lanrilin.Framework.ISC.Core;

	using System;
	using System.Collections.Generic;
	using System.Linq;

	public class Dictionary
	{

		/// <summary>
		/// Keyed by the type's FullName as read at registration. The properties below hand out
		/// these maps directly, so callers can change them without the registration checks or the
		/// lock.
		/// </summary>
		private Dictionary<string, PackageType> _packageTypes = new Dictionary<string, PackageType>();
		private Dictionary<string, ServiceType> _serviceTypes = new Dictionary<string, ServiceType>();
		private Dictionary<string, MessageType> _messageTypes = new Dictionary<string, MessageType>();
		private Dictionary<string, EnumType> _enumTypes = new Dictionary<string, EnumType>();

		/// <summary>
		/// Guards the check-then-insert in the four single-type Register methods, so two threads
		/// cannot both find a name free and both insert.
		/// </summary>
		private object syncObj = new object();

		public Dictionary<string, PackageType> PackageTypes
		{
			get
			{
				return _packageTypes;
			}
		}

		public Dictionary<string, ServiceType> ServiceTypes
		{
			get
			{
				return _serviceTypes;
			}
		}

		public Dictionary<string, MessageType> MessageTypes
		{
			get
			{
				return _messageTypes;
			}
		}

		public Dictionary<string, EnumType> EnumTypes
		{
			get
			{
				return _enumTypes;
			}
		}

		/// <summary>
		/// Concatenates the four maps' values in the order enums, messages, services, packages.
		/// With 2 enums, 3 messages, 1 service and 1 package, the array has 7 slots: messages start
		/// at index 2, the service sits at 5 and the package at 6.
		/// </summary>
		public BaseType[] GetAllDefinedTypes()
		{
			var enumTypes = EnumTypes.Values.ToArray();
			var msgTypes = MessageTypes.Values.ToArray();
			var serviceTypes = ServiceTypes.Values.ToArray();
			var packageTypes = PackageTypes.Values.ToArray();
			var toRet = new BaseType[enumTypes.Length + msgTypes.Length + serviceTypes.Length + packageTypes.Length];

			enumTypes.CopyTo(toRet, 0);
			msgTypes.CopyTo(toRet, enumTypes.Length);
			serviceTypes.CopyTo(toRet, msgTypes.Length + enumTypes.Length);
			packageTypes.CopyTo(toRet, serviceTypes.Length + msgTypes.Length + enumTypes.Length);

			return toRet;
		}

		#region Type Registration

		/// <summary>
		/// Only the values are used, so each type goes in under its own FullName rather than the
		/// map's key. A duplicate throws partway through, and the types registered before it stay
		/// in place.
		/// </summary>
		public void RegisterPackageTypes(Dictionary<String, PackageType> packageTypes)
		{
			foreach (var t in packageTypes)
				RegisterPackageType(t.Value);
		}

		public void RegisterPackageTypes(params PackageType[] packageTypes)
		{
			foreach (var t in packageTypes)
				RegisterPackageType(t);
		}

		public void RegisterPackageType(PackageType packageType)
		{
			lock (syncObj)
			{
				var fullname = packageType.FullName;
				PackageType existing;
				// Any existing entry under this name makes the call throw, even if it holds the
				// same instance, so a package name can be registered only once until the map is
				// cleared.
				if (!_packageTypes.TryGetValue(fullname, out existing))
					_packageTypes[fullname] = packageType;
				else
					throw new ISCException("Attempt to register different package types with the name {0}", fullname);
			}
		}

		/// <summary>
		/// Registers the service types in Serves and Uses before the package. RegisterServiceType
		/// throws on a name already present, so this call throws before the package is added if a
		/// service appears in both lists or was registered earlier. Services added before the
		/// failure stay registered.
		/// </summary>
		public void RegisterCompletePackageType(PackageType packageType)
		{
			foreach (var st in packageType.Serves)
				RegisterServiceType(st);
			foreach (var st in packageType.Uses)
				RegisterServiceType(st);

			RegisterPackageType(packageType);
		}

		public void RegisterServiceTypes(Dictionary<String, ServiceType> serviceTypes)
		{
			foreach (var t in serviceTypes)
				RegisterServiceType(t.Value);
		}

		public void RegisterServiceTypes(params ServiceType[] serviceTypes)
		{
			foreach (var t in serviceTypes)
				RegisterServiceType(t);
		}

		public void RegisterServiceType(ServiceType serviceType)
		{
			lock (syncObj)
			{
				var fullname = serviceType.FullName;
				var existing = default(ServiceType);
				if (!_serviceTypes.TryGetValue(fullname, out existing))
					_serviceTypes[fullname] = serviceType;
				else
					throw new ISCException("Attempt to register different service types with the name {0}", fullname);
			}
		}

		/// <summary>
		/// Registers the message type of every item GetServiceItem returns, then the service.
		/// Message registration accepts the same instance twice, so items sharing one message
		/// object do not throw, but the service name must still be new.
		/// </summary>
		public void RegisterCompleteServiceType(ServiceType serviceType)
		{
			foreach (var msg in serviceType.GetServiceItem())
				RegisterMessageType(msg.MessageType);

			RegisterServiceType(serviceType);
		}

		public void RegisterMessageTypes(Dictionary<String, MessageType> messageTypes)
		{
			foreach (var t in messageTypes)
				RegisterMessageType(t.Value);
		}

		public void RegisterMessageTypes(params MessageType[] messageTypes)
		{
			foreach (var t in messageTypes)
				RegisterMessageType(t);
		}

		public void RegisterMessageType(MessageType messageType)
		{
			lock (syncObj)
			{
				MessageType existing = null;
				// Registering the identical instance again changes nothing; only a different
				// object under an existing FullName throws. FullName here is MessageType's own
				// namespace-qualified property.
				if (!_messageTypes.TryGetValue(messageType.FullName, out existing))
					_messageTypes[messageType.FullName] = messageType;
				else if (!ReferenceEquals(existing, messageType))
					throw new ISCException("Attempt to register different message types with the name {0}", messageType.FullName);
			}
		}

		/// <summary>
		/// Registers enum and nested message fields depth first, then the message itself. The same
		/// instance may be registered again, so two fields sharing one enum or message type succeed.
		/// </summary>
		public void RegisterCompleteMessageType(MessageType messageType)
		{
			foreach (var f in messageType.Fields)
			{
				// FieldType.Name comes from the field type's runtime class, so "enum" and
				// "message" pick out fields typed with MessageFieldEnum and MessageFieldMessage.
				// The casts rely on those fields being EnumField and MessageField.
				if (f.FieldType.Name == "enum")
					RegisterEnumType(((EnumField)f).EnumType);
				else
					if (f.FieldType.Name == "message")
					RegisterCompleteMessageType(((MessageField)f).MessageType);
			}

			RegisterMessageType(messageType);
		}

		public void RegisterEnumTypes(Dictionary<String, EnumType> enumTypes)
		{
			foreach (var t in enumTypes)
				RegisterEnumType(t.Value);
		}

		public void RegisterEnumTypes(params EnumType[] enumTypes)
		{
			foreach (var t in enumTypes)
				RegisterEnumType(t);
		}

		public void RegisterEnumType(EnumType enumType)
		{
			lock (syncObj)
			{
				EnumType existing = null;
				// As with messages, only a different instance under an existing name throws.
				if (!_enumTypes.TryGetValue(enumType.FullName, out existing))
					_enumTypes[enumType.FullName] = enumType;
				else if (!ReferenceEquals(existing, enumType))
					throw new ISCException("Attempt to register different enum types with the name {0}", enumType.FullName);
			}
		}

		#endregion Type Registration

		#region Get Type

		/// <summary>
		/// Throws ISCException instead of returning null when the name is missing; the other three
		/// Get methods follow the same pattern. HasRegistered tests for a name without throwing.
		/// </summary>
		public PackageType GetPackageType(String name)
		{
			PackageType def = null;
			if (_packageTypes.TryGetValue(name, out def))
				return def;
			throw new ISCException("Cannot find package type " + name + " in the current dictionary. Have you parsed it's definition in the Repository?");
		}

		public ServiceType GetServiceType(String name)
		{
			ServiceType def = null;
			if (_serviceTypes.TryGetValue(name, out def))
				return def;
			throw new ISCException("Cannot find service type " + name + " in the current dictionary. Have you parsed it's definition in the Repository?");
		}

		public MessageType GetMessageType(String name)
		{
			MessageType def = null;
			if (_messageTypes.TryGetValue(name, out def))
				return def;
			throw new ISCException("Cannot find message type " + name + " in the current dictionary. Have you parsed it's definition in the Repository?");
		}

		public EnumType GetEnumType(String name)
		{
			EnumType def = null;
			if (_enumTypes.TryGetValue(name, out def))
				return def;
			throw new ISCException("Cannot find enum type " + name + " in the current dictionary. Have you parsed it's definition in the Repository?");
		}

		#endregion Get Type

        public enum RegisterableTypes
        {
            Packages,
            Services,
            Messages,
            Enums
        }

        /// <summary>
        /// Matches the exact key, i.e. the full name. A value outside the four enum members falls
        /// through to false.
        /// </summary>
        public bool HasRegistered(RegisterableTypes type,string name)
        {
            switch (type)
            {
                case RegisterableTypes.Packages:
                    return _packageTypes.ContainsKey(name);
                case RegisterableTypes.Services:
                    return _serviceTypes.ContainsKey(name);
                case RegisterableTypes.Messages:
                    return _messageTypes.ContainsKey(name);             
                case RegisterableTypes.Enums:
                    return _enumTypes.ContainsKey(name);                
            }

            return false;
        }

        /// <summary>
        /// An unknown value changes nothing. Names cleared here can be registered again.
        /// </summary>
        public void Clear(RegisterableTypes type)
        {
            switch (type)
            {
                case RegisterableTypes.Packages:
                    _packageTypes.Clear();
                    break;
                case RegisterableTypes.Services:
                    _serviceTypes.Clear();
                    break;
                case RegisterableTypes.Messages:
                    _messageTypes.Clear();
                    break;
                case RegisterableTypes.Enums:
                    _enumTypes.Clear();
                    break;               
            }
        }

        public void ClearAll()
        {
            _packageTypes.Clear();
            _serviceTypes.Clear();
            _messageTypes.Clear();
            _enumTypes.Clear();
        }

        /// <summary>
        /// Copies another dictionary's entries through the normal registration rules, one kind at a
        /// time; a null argument is ignored. A package or service name already present here throws,
        /// as does a message or enum name held by a different instance. Kinds processed before the
        /// failure stay merged.
        /// </summary>
        public void Merge(Dictionary other)
        {
            if (other == null) return;

            RegisterPackageTypes(other.PackageTypes);
            RegisterServiceTypes(other.ServiceTypes);
            RegisterMessageTypes(other.MessageTypes);
            RegisterEnumTypes(other.EnumTypes);
        }
    }
}
