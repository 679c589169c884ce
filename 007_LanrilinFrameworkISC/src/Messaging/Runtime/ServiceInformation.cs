/*
 * Describes one service as the locator sees it: its scope, subject, partitions, interface flags,
 * behavior, endpoint addresses per interface, gateway hops and runtime details. Instances built by
 * the internal constructor carry the registerer that MultiService uses to register, activate and
 * deregister the service. AddInterface and RemoveInterface change the Interfaces flags and the
 * Endpoints dictionary together. Serialize and Deserialize write and read the fields in one fixed
 * order through ISCContext.Serializer, so a change to one must be matched in the other. Clone
 * gives a copy whose partition array, endpoint arrays, hop list and runtime can be replaced or
 * edited without touching the source.
 */
using Lanrilin.Framework.ISC.Core;
using Lanrilin.Framework.ISC.Messaging.Locator;
using Lanrilin.Framework.Monitoring;
using Lanrilin.Framework.Monitoring.Exposers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Lanrilin.Framework.ISC.Messaging.Runtime
{
    [Monitorable("ServiceInformation", "The ServiceInformation class", MonitorLevelTypes.Framework, "Framework.ServiceInformation")]
    public class ServiceInformation : ISerializable, ICloneable
    { 
        /// <summary>
        /// Not serialized, so an instance filled by Deserialize or built by the public constructor
        /// has a null registerer.
        /// </summary>
        internal IRegisterer Registerer
        {
            get;
            private set;
        }

        [Monitorable("Scope", "The service visibility scope", MonitorLevelTypes.Framework, "Framework.ServiceInformation.Scope")]
        public string Scope
        {
            get;
            set;
        }

        [Monitorable("Subject", "The service subject", MonitorLevelTypes.Framework, "Framework.ServiceInformation.Subject")]
        public string Subject
        {
            get;
            set;
        }

        /// <summary>
        /// The internal constructor turns a null or empty array into the single wildcard "*".
        /// </summary>
        [Monitorable("Partitions", "The service partitions", MonitorLevelTypes.Framework, "Framework.ServiceInformation.Partitions")]
        public string[] Partitions
        {
            get;
            set;
        }

        /// <summary>
        /// Used as a bit set: AddInterface ORs flags in and RemoveInterface masks them out, and
        /// Serialize writes it as one byte.
        /// </summary>
        public ServiceInterface Interfaces
        {
            get;
            set;
        }

        public ServiceBehavior Behavior
        {
            get;
            set;
        }

        /// <summary>
        /// Keyed by an interface value; the internal constructor and MultiService.Register key the
        /// full set of endpoints under the combined Interfaces value.
        /// </summary>
        public Dictionary<ServiceInterface, EndpointAddress[]> Endpoints
        {
            get;
            set;
        }

        /// <summary>
        /// A non-empty list marks the service as reached through a gateway.
        /// </summary>
        public List<string> Hops
        {
            get;
            set;
        }

        public ServiceRuntimeInformation Runtime { get; set; }

        /// <summary>
        /// Existing entries under the same key are overwritten with the new arrays. Example:
        /// Interfaces 0b01 plus si 0b10 gives 0b11.
        /// </summary>
        internal void AddInterface(ServiceInterface si, Dictionary<ServiceInterface, EndpointAddress[]> endpoints)
        {
            this.Interfaces |= si;
            foreach (ServiceInterface endpointIndex in endpoints.Keys)
                this.Endpoints[endpointIndex] = endpoints[endpointIndex];
        }

        /// <summary>
        /// Only the keys of the given dictionary are used; its arrays are ignored. Example:
        /// Interfaces 0b11 with si 0b01 leaves 0b10.
        /// </summary>
        internal void RemoveInterface(ServiceInterface si, Dictionary<ServiceInterface, EndpointAddress[]> endpoints)
        {
            this.Interfaces &= ~si;
            foreach (ServiceInterface endpointIndex in endpoints.Keys)
                this.Endpoints.Remove(endpointIndex);
        }

        /// <summary>
        /// Hops must be non-null here because Deserialize appends to it.
        /// </summary>
        public ServiceInformation()
        {
            Hops = new List<string>();
            Endpoints = new Dictionary<ServiceInterface, EndpointAddress[]>();
        }

        internal ServiceInformation(string scope, string subject, string[] partitions, ServiceInterface interfaces, ServiceBehavior behavior, EndpointAddress[] endpoints, IRegisterer registeter)
        {
            // An absent partition list means the service handles every partition.
            if (partitions == null || partitions.Length == 0)
                partitions = new [] { "*" };
            Scope = scope;
            Subject = subject;
            Partitions = partitions;
            Behavior = behavior;
            Interfaces = interfaces;
            Registerer = registeter;
            Hops = new List<string>();
            Endpoints = new Dictionary<ServiceInterface, EndpointAddress[]>();
            // The endpoints start out under one key equal to the whole interface set, not one key
            // per flag.
            Endpoints[interfaces] = endpoints;
        }

        public string[] GetInvolvedPartitions(string partition)
        {
            return Data.Structure.PartitionHelper.GetInvolved(partition, Partitions);
        }

        /// <summary>
        /// True when PartitionHelper.Intersection of the one partition with Partitions returns a
        /// non-empty array; a null result counts as not handled.
        /// </summary>
        public bool IsHandled(string partition)
        {
            string[] intersection = Data.Structure.PartitionHelper.Intersection(new[] { partition }, Partitions);
            return intersection != null && intersection.Length != 0;
        }

        public bool IsThroughGateway()
        {
            return Hops != null && Hops.Count > 0;
        }

        /// <summary>
        /// Hops, Endpoints, Runtime and Registerer are not compared, and partitions are compared
        /// with PartitionHelper.AreEquivalent rather than by element order.
        /// </summary>
        public override bool Equals(object other)
        {
            ServiceInformation o = other as ServiceInformation;

            return o != null
                && Scope == o.Scope
                && Subject == o.Subject
                && Data.Structure.PartitionHelper.AreEquivalent(Partitions, o.Partitions)
                && Interfaces == o.Interfaces
                && Behavior == o.Behavior;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Example: ["a", "b"] gives "a::b"; a null array gives "null" and an empty one gives "".
        /// </summary>
        public string PartionsToString()
        {
            StringBuilder sb = new StringBuilder();

            if (Partitions == null)
                sb.Append("null");
            else
            {
                for (int i = 0; i < Partitions.Length; i++)
                {
                    if (i > 0)
                        sb.Append("::");
                    sb.Append(Partitions[i]);
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Example: scope "s", subject "q", partitions ["a","b"] and hops ["g1","g2"] produce
        /// "scope=s:subject=q:partitions=[a::b]:behavior=...:hops=[g1,g2]:endpoints=[(key-&gt;ep1,ep2)]".
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            sb.Append("scope=");
            sb.Append(Scope);
            sb.Append(":subject=");
            sb.Append(Subject);
            sb.Append(":partitions=[");
            if (Partitions == null)
                sb.Append("null");
            else
            {
                for (int i = 0; i < Partitions.Length; i++)
                {
                    if (i > 0)
                        sb.Append("::");
                    sb.Append(Partitions[i]);
                }
            }
            sb.Append("]");
            sb.Append(":behavior=");
            // Interfaces and Runtime are not written, so two different services can print alike.
            sb.Append(Behavior.ToString());
            sb.Append(":hops=[");
            if (Hops != null)
            {
                for (int i = 0; i < Hops.Count; i++)
                {
                    if (i > 0)
                        sb.Append(',');
                    sb.Append(Hops[i]);
                }
            }
            sb.Append("]");
            sb.Append(":endpoints=[");
            if (Endpoints == null)
                sb.Append("null");
            else
            {
                foreach (ServiceInterface key in Endpoints.Keys)
                {
                    sb.Append("(");
                    sb.Append(key.ToString());
                    sb.Append("->");
                    if (Endpoints[key] != null)
                    {
                        for (int j = 0; j < Endpoints[key].Length; j++)
                        {
                            if (j > 0)
                                sb.Append(",");
                            sb.Append(Endpoints[key][j].ToString());
                        }
                    }
                    sb.Append(")");
                }
            }
            sb.Append("]");

            return sb.ToString();
        }

        /// <summary>
        /// The read order must match Serialize exactly: scope, subject, partitions, interfaces
        /// byte, behavior byte, runtime, hops, endpoint count, then key and array pairs.
        /// </summary>
        public void Deserialize(Byte[] stream)
        {
            int index = 0;

            Scope = ISCContext.Serializer.DeserializeString(stream, ref index);
            Subject = ISCContext.Serializer.DeserializeString(stream, ref index);
            Partitions = ISCContext.Serializer.DeserializeArray<string>(stream, "", ref index);
            Interfaces = (ServiceInterface)ISCContext.Serializer.DeserializeByte(stream, ref index);
            Behavior = (ServiceBehavior)ISCContext.Serializer.DeserializeByte(stream, ref index);

            Runtime = ISCContext.Serializer.Deserialize<ServiceRuntimeInformation>(stream, new ServiceRuntimeInformation(), ref index);

            // Hops are appended to the existing list, so calling Deserialize twice on one instance
            // adds the hops again.
            Hops.AddRange(ISCContext.Serializer.DeserializeArray<string>(stream, "", ref index));            

            Endpoints = new Dictionary<ServiceInterface, EndpointAddress[]>();
            int count = ISCContext.Serializer.DeserializeInt(stream, ref index);
            for (int i = 0; i < count; i++)
            {
                // Endpoint keys are read as an int, while Interfaces above is read as a byte.
                ServiceInterface si = (ServiceInterface)ISCContext.Serializer.DeserializeInt(stream, ref index);
                EndpointAddress[] ea = ISCContext.Serializer.DeserializeArray<EndpointAddress>(stream, new EndpointAddress(), ref index);
                // Add throws on a repeated key, so duplicate keys in the stream end the read.
                Endpoints.Add(si, ea);
            }
        }

        public Byte[] Serialize()
        {
            List<Byte> internalStream = new List<Byte>();

            internalStream.AddRange(ISCContext.Serializer.Serialize(Scope));
            internalStream.AddRange(ISCContext.Serializer.Serialize(Subject));
            internalStream.AddRange(ISCContext.Serializer.SerializeArray<string>(Partitions));
            // Casting to Byte keeps only the low eight bits of the interface flags.
            internalStream.AddRange(ISCContext.Serializer.Serialize((Byte)Interfaces));
            internalStream.AddRange(ISCContext.Serializer.Serialize((Byte)Behavior));

            internalStream.AddRange(ISCContext.Serializer.Serialize(this.Runtime));

            internalStream.AddRange(ISCContext.Serializer.Serialize(Hops.ToArray()));

            internalStream.AddRange(ISCContext.Serializer.Serialize(Endpoints.Count));
            foreach (ServiceInterface key in Endpoints.Keys)
            {
                internalStream.AddRange(ISCContext.Serializer.Serialize((int)key));
                internalStream.AddRange(ISCContext.Serializer.SerializeArray<EndpointAddress>(Endpoints[key]));
            }

            return internalStream.ToArray();
        }

        #region ICloneable Members

        /// <summary>
        /// MemberwiseClone shares the scalars and Registerer; the arrays are then copied shallowly,
        /// so the EndpointAddress objects inside them are still shared. Endpoints must be non-null
        /// here, since it is enumerated without a check.
        /// </summary>
        public object Clone()
        {
            ServiceInformation si = (ServiceInformation)this.MemberwiseClone();

            if (this.Runtime != null)
                si.Runtime = (ServiceRuntimeInformation)this.Runtime.Clone();

            if (Partitions != null)
                si.Partitions = (string[])Partitions.Clone();

            si.Endpoints = new Dictionary<ServiceInterface, EndpointAddress[]>();
            foreach (ServiceInterface key in Endpoints.Keys)
                si.Endpoints[key] = Endpoints[key] != null ? (EndpointAddress[])Endpoints[key].Clone() : null;

            if (Hops != null)
                si.Hops = Hops.ToList();

            return si;
        }

        #endregion
    }
}
