using Lanrilin.Framework.ISC.Core;
using Lanrilin.Framework.ISC.Messaging.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lanrilin.Framework.ISC.Messaging.Locator
{
    /// <summary>
    /// defines a remote (decription for request) or local (description for response) endpoint
    /// </summary>
    public class ServiceEndpoint : ISerializable, ICloneable
    {
        #region Init

        public String Scope { get; private set; }

        /// <summary>
        /// Familys the client want action belong to
        /// </summary>
        public String[] Partitions { get; private set; }

        /// <summary>
        /// Service messages exchange pattern types (service or stream)
        /// </summary>
        public ServiceInterface Interfaces { get; private set; }

        /// <summary>
        /// Service endpoint address
        /// </summary>
        public EndpointAddress Endpoint { get; private set; }

        /// <summary>
        /// list of necessary hops prevously seen, used by gateways or local Locator that is tracking topology
        /// </summary>
        public List<String> Hops { get; private set; }

        /// <summary>
        /// Service behavior (master or slave)
        /// </summary>
        public ServiceBehavior Behavior { get; private set; }

        /// <summary>
        /// Instance a non initialized messaging endpoint
        /// </summary>
        public ServiceEndpoint()
        {
        }

        /// <summary>
        /// instances a new messaging endpoint
        /// </summary>
        /// <param name="partitions">endpoint family</param>
        /// <param name="interfaces">endpoint modes</param>
        /// <param name="endpoint">endpoint address</param>
        /// <param name="hops">hops previously seen</param>
        /// <param name="behavior">endpoint behavior, master or slave</param>
        internal ServiceEndpoint(String[] partitions, ServiceInterface interfaces, EndpointAddress endpoint, List<String> hops, ServiceBehavior behavior)
        {
            // Arrays and lists are copied so later changes by the caller do not alter this
            // endpoint; null arguments throw here.
            Partitions = (String[])partitions.Clone();
            Interfaces = interfaces;
            // The address is cloned, not shared, for the same reason.
            Endpoint = (EndpointAddress)endpoint.Clone();
            Hops = hops.ToList();
            Behavior = behavior;
        }

        #endregion Init

        /// <summary>
        /// creates the messaging endpoint descriptor string
        /// </summary>
        /// <returns>a string representing the endpoint</returns>
        public override string ToString()
        {
            // Null Endpoint or Partitions, as in an endpoint made by the empty constructor, makes
            // this throw.
            return "[" + Endpoint.ToString() + "," + Behavior.ToString() + ",[" + string.Join(" ", Partitions) + "]]";
        }

        #region ISerializable

        /// <summary>
        /// deserializes the endpoint
        /// </summary>
        /// <param name="stream">stream containinh the serialized endpoint</param>
        public void Deserialize(Byte[] stream)
        {
            // The offset advances through the buffer, so fields must be read in exactly the order
            // Serialize writes them.
            Int32 offset = 0;

            Partitions = ISCContext.Serializer.DeserializeArray<String>(stream, null, ref offset);
            // Interfaces and Behavior each travel as one byte, so their enum values must fit in a
            // byte.
            Interfaces = (ServiceInterface)ISCContext.Serializer.DeserializeByte(stream, ref offset);
            Endpoint = ISCContext.Serializer.Deserialize<EndpointAddress>(stream, new EndpointAddress(), ref offset);
            // Hops travels as an array and is turned back into a list.
            Hops = ISCContext.Serializer.DeserializeArray<String>(stream, null, ref offset).ToList();
            Behavior = (ServiceBehavior)ISCContext.Serializer.DeserializeByte(stream, ref offset);
        }

        /// <summary>
        /// serializes the endpoint
        /// </summary>
        /// <returns>the serialized request</returns>
        public Byte[] Serialize()
        {
            // Writing order: partitions, interfaces, address, hops, behavior; it must match
            // Deserialize.
            List<Byte> result = new List<Byte>();

            result.AddRange(ISCContext.Serializer.SerializeArray<String>(Partitions));
            result.AddRange(ISCContext.Serializer.Serialize((Byte)Interfaces));
            result.AddRange(ISCContext.Serializer.Serialize<EndpointAddress>(Endpoint));
            // Hops must not be null here, so an endpoint made by the empty constructor cannot be
            // serialized before it is filled.
            result.AddRange(ISCContext.Serializer.SerializeArray<String>(Hops.ToArray()));
            result.AddRange(ISCContext.Serializer.Serialize((Byte)Behavior));

            return result.ToArray();
        }

        #endregion ISerializable

        #region clone the object

        public object Clone()
        {
            // Reference members are copied only when set, so cloning an uninitialized endpoint
            // does not throw.
            ServiceEndpoint clone = new ServiceEndpoint();
            clone.Interfaces = Interfaces;
            clone.Behavior = Behavior;

            if (Endpoint != null)
                clone.Endpoint = (EndpointAddress)Endpoint.Clone();
            if (Partitions != null)
                clone.Partitions = (String[])Partitions.Clone();
            if (Hops != null)
                clone.Hops = Hops.ToList();

            return clone;
        }

        #endregion clone the object
    }
}
