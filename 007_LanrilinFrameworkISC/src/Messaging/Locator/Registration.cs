/*
 * Registration pairs a cloned service description with a role and an integer identifier. Equality
 * and hashing rest on the identifier alone, which comes from a counter shared by all instances.
 * Activate and Deregister hand the work to the owning locator. Serialize writes identifier,
 * service and role byte in that order, and Deserialize reads them back in the same order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lanrilin.Framework.ISC.Core;
using Lanrilin.Framework.ISC.Messaging.Control;
using Lanrilin.Framework.ISC.Messaging.Runtime;

namespace Lanrilin.Framework.ISC.Messaging.Locator
{
	/// <summary>
	/// Represents a registration for a service on a specific node
	/// </summary>
	public class Registration : IRegistration, ISerializable, System.ICloneable
	{
        #region IRegistration Members

        public int Identifier { get; private set; }
        public ServiceInformation Service { get; private set; }
        public RegistrationRole	Role { get; set; }

        #endregion

		private ILocator		_locator = null;
        /// <summary>
        /// Starts at -1 so the first Interlocked.Increment gives 0. Being static, it keeps
        /// identifiers distinct across all instances until the int wraps.
        /// </summary>
        private static int      identifierProvider = -1;


        public Registration()
        { }

        public Registration(ILocator locator, ServiceInformation service)
        {
            _locator = locator;
            Service = (ServiceInformation)service.Clone();
            // An ActivePassive service starts Passive when Locate already finds an active
            // compatible endpoint, and Active when Locate returns null. Every other behavior
            // always starts Active.
            Role = (service.Behavior == ServiceBehavior.ActivePassive && locator.Locate(service.Scope, service.Subject, service.Partitions, service.Interfaces) != null ? RegistrationRole.Passive : RegistrationRole.Active);
            Identifier = System.Threading.Interlocked.Increment(ref identifierProvider);
        }

        public IRegistration Copy()
        {
            Registration item = (Registration)MemberwiseClone();
            if (Service != null)
                item.Service = (ServiceInformation)Service.Clone();
            // Copy draws a fresh identifier, so the copy is not Equal to its source, unlike Clone.
            item.Identifier = System.Threading.Interlocked.Increment(ref identifierProvider);
            return item;
        }
        
        #region Operators

        /// <summary>
        /// Only the identifier is compared, so instances with different Service contents but the
        /// same identifier are equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            Registration rhs = obj as Registration;
            return (rhs != null && Identifier == rhs.Identifier);
        }

        public override int GetHashCode()
        {
            return Identifier;
        }

        #endregion

        public void Activate()
        {
            // The base Locator returns this same instance, so the copy-back changes nothing there.
            // An overriding locator may return a different registration.
            IRegistration item = _locator.Activate(this);
            Identifier = item.Identifier;
            Service = item.Service;
            Role = item.Role;
        }

        public void Deregister()
        {
            _locator.Deregister(this);
        }

        #region ISerializable Members

        public void Deserialize(byte[] stream)
        {
            int ind = 0;
            Identifier = ISCContext.Serializer.DeserializeInt(stream, ref ind);
            Service = ISCContext.Serializer.Deserialize(stream, new ServiceInformation(), ref ind);
            Role = (RegistrationRole)ISCContext.Serializer.DeserializeByte(stream, ref ind);
        }

        public byte[] Serialize()
        {
            List<byte> buffer = new List<byte>();
            buffer.AddRange(ISCContext.Serializer.Serialize(Identifier));
            buffer.AddRange(ISCContext.Serializer.Serialize(Service));
            buffer.AddRange(ISCContext.Serializer.Serialize((byte)Role));
            return buffer.ToArray();
        }

        #endregion

        /// <summary>
        /// Keeps the identifier and locator reference and deep-copies only Service, so the clone
        /// stays Equal to the source.
        /// </summary>
        public object Clone()
        {
            Registration item = (Registration)MemberwiseClone();
            if (Service != null)
                item.Service = (ServiceInformation)Service.Clone();
            return item;
        }
    }
}
