/*
 * Identifies a messaging endpoint by provider name and provider-specific address, together with
 * the node, process and identifier it belongs to, and exposes these values for monitoring. The
 * first read of Metric or Scope looks the provider up through MessagingFactory and caches it.
 * Scope then decides how IsValid checks the endpoint against the current host. Equals and
 * GetHashCode use only provider and address, while Clash also compares node and identifier.
 * Serialize and Deserialize write and read the same five fields in one fixed order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Lanrilin.Framework.ISC.Core;
using Lanrilin.Framework.ISC.Core.Host;
using Lanrilin.Framework.Monitoring.Exposers;
using Lanrilin.Framework.Monitoring;
namespace Lanrilin.Framework.ISC.Messaging {
    [Monitorable("EndpointAddress", "The EndpointAddress class", MonitorLevelTypes.Framework, "Framework.EndpointAddress")]
    public class EndpointAddress : ISerializable, ICloneable {

        /// <summary>
        /// Cached provider, filled lazily from ProviderName, so it stays null after deserialization
        /// until Metric or Scope is read. Clone copies this reference, so a clone shares the cached
        /// provider.
        /// </summary>
        private IMessagingProvider _provider;
        private IMessagingProvider _messagingProvider {
            get {
                if (_provider == null) {
                    _provider = MessagingFactory.GetProvider(ProviderName);
                }

                return _provider;
            }
        }

        [Monitorable("ProviderName", "The endpoint's provider type", MonitorLevelTypes.Framework, "Framework.EndpointAddress.ProviderName")]
        public string ProviderName { get; private set; }

        [Monitorable("Address", "The endpoint's address expressed in the provider's syntax", MonitorLevelTypes.Framework, "Framework.EndpointAddress.Address")]
        public string Address { get; internal set; }

        public string NetworkNodeName { get; set; }

        public int ProcessID { get; private set; }

        /// <summary>
        /// Gets/Sets the endpoint's identifier used to identify the endpoint that insist on the same address (shared address)
        /// </summary>
        [Monitorable("Identifier", "The endpoint's identifier used to identify the endpoint that insist on the same address (shared address)", MonitorLevelTypes.Framework, "Framework.EndpointAddress.Identifier")]
        public string Identifier { get; set; }

        public ushort Metric {
            get {
                return _messagingProvider.GetTransportMetric(this);
            }
        }

        public EndpointScope Scope {
            get {
                return _messagingProvider.GetEndpointScope(this);
            }
        }

        /// <summary>
        /// An endpoint is usable here only if its scope fits the current host: an intra-process
        /// endpoint must carry this host's process ID and an intra-node one this host's node name.
        /// Both network scopes always pass, and any other scope value fails.
        /// </summary>
        public bool IsValid {
            get {
                switch (Scope) {
                    case EndpointScope.IntraProcess:
                        return ProcessID == Hosting.ProcessID;
                    case EndpointScope.IntraNode:
                        return NetworkNodeName == Hosting.NetworkNodeName;
                    case EndpointScope.IntraNetwork:
                        return true;
                    case EndpointScope.InterNetwork:
                        return true;
                    default:
                        return false;
                }
            }
        }

        /// <summary>
        /// Shared constructor body: provider and address are required. A process ID of -1 and a
        /// null node name mean "take them from the current host". Any failure while reading host
        /// data is wrapped in an EndpointException that carries this partly built endpoint.
        /// </summary>
        private void Create(string provider, string address, string networknode, int processID) {
            if (provider == null) throw new ArgumentNullException("provider");
            if (address == null) throw new ArgumentNullException("address");

            ProviderName = provider;
            Address = address;

            try {
                if (processID == -1)
                    ProcessID = Hosting.ProcessID;

                if (networknode == null)
                    NetworkNodeName = Hosting.NetworkNodeName;

            }

            catch (Exception e) {
                throw new Core.EndpointException(this, e);
            }


        }

        public EndpointAddress(string provider, string address) {
            Create(provider, address, null, -1);
        }

        //Needed for deserializing, dont remove
        internal EndpointAddress() {
        }

        /// <summary>
        /// Two endpoints clash when provider, address, node and identifier all match, so endpoints
        /// on the same address with different identifiers can coexist. other must not be null.
        /// </summary>
        public bool Clash(EndpointAddress other) {
            return ProviderName == other.ProviderName
                    && Address == other.Address
                    && NetworkNodeName == other.NetworkNodeName
                    && Identifier == other.Identifier;
        }

        /// <summary>
        /// Only provider and address count, so endpoints on different nodes or with different
        /// identifiers are still equal.
        /// </summary>
        public override bool Equals(object obj) {
            var ep = obj as EndpointAddress;
            return ep != null && ProviderName == ep.ProviderName && Address == ep.Address;
        }

        /// <summary>
        /// The hash is based on provider and address, matching the fields compared by Equals.
        /// </summary>
        public override int GetHashCode() {
            // unchecked lets the multiply wrap instead of throwing. Multiplying by 397 before the
            // XOR makes swapped provider and address values unlikely to give the same hash.
            unchecked {
                return ((ProviderName != null ? ProviderName.GetHashCode() : 0) * 397)
                    ^ (Address != null ? Address.GetHashCode() : 0);
            }
        }

        /// <summary>
        /// Example: identifier id, provider p and address a give "id@[p a]". A null identifier
        /// leaves the part before @ empty.
        /// </summary>
        public override string ToString() {
            return string.Format("{0}@[{1} {2}]", Identifier, ProviderName, Address);
        }

        #region ISerializable Members

        /// <summary>
        /// Reads the fields in the same order Serialize writes them, advancing one offset through
        /// the stream. It bypasses Create, so no null checks or host defaults apply.
        /// </summary>
        public void Deserialize(byte[] stream) {

            int offset = 0;

            Identifier = ISCContext.Serializer.DeserializeString(stream, ref offset);
            Address = ISCContext.Serializer.DeserializeString(stream, ref offset);

            NetworkNodeName = ISCContext.Serializer.DeserializeString(stream, ref offset);
            ProviderName = ISCContext.Serializer.DeserializeString(stream, ref offset);
            ProcessID = ISCContext.Serializer.DeserializeInt(stream, ref offset);
        }

        public byte[] Serialize() {
            var buffer = new List<byte>();

            buffer.AddRange(ISCContext.Serializer.Serialize(Identifier));

            buffer.AddRange(ISCContext.Serializer.Serialize(Address));

            buffer.AddRange(ISCContext.Serializer.Serialize(NetworkNodeName));
            buffer.AddRange(ISCContext.Serializer.Serialize(ProviderName));
            buffer.AddRange(ISCContext.Serializer.Serialize(ProcessID));
            return buffer.ToArray();
        }

        #endregion

        #region ICloneable Members

        public object Clone() {
            return this.MemberwiseClone();
        }

        #endregion
    }
}
