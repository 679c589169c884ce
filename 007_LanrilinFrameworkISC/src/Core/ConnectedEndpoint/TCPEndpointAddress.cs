/*
 * Parses and holds a TCP endpoint address of the form host:port with an optional path. A path
 * after '/' marks a shared address and one after '#' a shared-extended address. The host may be
 * "*" (any address), an IP literal or a name resolved by DNS to all its addresses. The port may be
 * "*" (stored as 0) or 1 to 65535. DirectBase and ToShared derive the address without or with a
 * path, and the class also clones, compares, converts to EndpointAddress values and serializes its
 * IP list, port and path.
 */
using Lanrilin.Framework.ISC.Messaging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Lanrilin.Framework.ISC.Core.ConnectedEndpoint
{
    public class TCPEndpointAddress : ICloneable, IEquatable<TCPEndpointAddress>, ISerializable
    {
        /// <summary>
        /// Shown in the error raised for a malformed address.
        /// </summary>
        private static string format = "ip:port[/path] | ip:port[#path]";
        private enum AddressType
        {
            Normal,
            Shared,
            SharedEx
        }
        private int port;
        /// <summary>
        /// Includes its leading '/' or '#' and is null for a direct address; IsDirect depends on
        /// that.
        /// </summary>
        private string path;
        /// <summary>
        /// Set only by the string constructor; DirectBase parses it again when it is present.
        /// </summary>
        private string address;
        private AddressType addressType;


        private void Parse(string address)
        {
            try
            {
                // Splitting on ':' means the text must contain exactly one colon. Anything else
                // raises a FormatException, which is reported as an ISCException.
                var parts = address.Split(':');
                if (parts == null || parts.Length != 2)
                    throw new FormatException();
                string hostPart = parts[0];
                if (hostPart == "*")
                    ipAddresses = new IPAddress[] { IPAddress.Any };
                else
                {
                    ipAddresses = new IPAddress[1];
                    if (IPAddress.TryParse(hostPart, out ipAddresses[0]) == false)
                    {
                        IPHostEntry host = null;
                        // A host name is resolved once here and all of its addresses are kept.
                        host = Dns.GetHostEntry(hostPart);
                        if (host != null)
                            ipAddresses = host.AddressList;
                        else
                            throw new FormatException("Invalid ip address [" + hostPart + "]");
                    }
                }
                addressType = AddressType.Normal;
                path = null;

                var portpath = parts[1];

                int index = parts[1].IndexOf('/');
                if (index > 0)
                {
                    path = parts[1].Substring(index);
                    portpath = parts[1].Substring(0, index);

                    if (path[path.Length - 1] == '/')
                        path = path.Substring(0, path.Length - 1);
                    addressType = AddressType.Shared;
                }
                else if (index == 0)
                    throw new FormatException();

                index = parts[1].IndexOf('#');
                if (index > 0)
                {
                    path = parts[1].Substring(index);
                    portpath = parts[1].Substring(0, index);
                    if (path[path.Length - 1] == '#')
                        path = path.Substring(0, path.Length - 1);
                    addressType = AddressType.SharedEx;
                }
                else if (index == 0)
                    throw new FormatException();

                // A wildcard port is stored as 0, which IsWildPortAddress reports as wild and
                // ToString prints as "*".
                if (portpath == "*")
                    port = 0;
                else
                {
                    // Port errors throw ISCException directly and aren't wrapped by the
                    // FormatException handler.
                    if (!int.TryParse(portpath, out port) || port < 1 || port > 65535)
                        throw new ISCException("Invalid port {0}. Must either * or a number in range 1..65535", portpath);


                }
            }
            catch (FormatException)
            {
                throw new ISCException("Invalid address format:[" + address + "], expecting: " + format);
            }
        }
        /// <summary>
        /// Starts empty, so an address from the parameterless constructor has no IPs. IsLoopback
        /// then returns true, and ToString prints nothing before the colon.
        /// </summary>
        private IPAddress[] ipAddresses = new IPAddress[0];

        public TCPEndpointAddress()
        {
        }

        public TCPEndpointAddress(string address)
        {
            Parse(address);
            this.address = address;
        }

        /// <summary>
        /// Without the original text, the clone simply drops the path. Otherwise the text before
        /// the first '/' or '#' is parsed again, which repeats any DNS lookup.
        /// </summary>
        public TCPEndpointAddress DirectBase()
        {
            if (address == null)
            {
                var direct = (TCPEndpointAddress)Clone();
                direct.path = null;
                direct.addressType = AddressType.Normal;
                return direct;
            }
            if (address.Contains('/'))
                return new TCPEndpointAddress(address.Substring(0, address.IndexOf('/')));
            else if (address.Contains('#'))
                return new TCPEndpointAddress(address.Substring(0, address.IndexOf('#')));
            else
                return (TCPEndpointAddress)Clone();
        }

        /// <summary>
        /// The result keeps type Normal, but its non-null path makes IsDirect false. ToString
        /// appends the path as given, so "/svc" yields host:port/svc.
        /// </summary>
        public TCPEndpointAddress ToShared(string path)
        {
            var msc = DirectBase();
            msc.path = path;
            return msc;
        }

        public bool IsShareEx()
        {
            return addressType == AddressType.SharedEx;
        }

        public bool IsDirect()
        {
            return path == null;
        }

        /// <summary>
        /// True only when every IP is a loopback address.
        /// </summary>
        public bool IsLoopback()
        {
            foreach (var ip in ipAddresses)
                if (!IPAddress.IsLoopback(ip))
                    return false;
            return true;
        }

        public bool IsWildIpAddress()
        {
            // Wild when the host resolved to several IPs or is the any-address.
            return ipAddresses.Length > 1 || (ipAddresses.Length == 1 && IPAddress.Any.Equals(ipAddresses[0]));
        }

        public bool IsWildPortAddress()
        {
            return port == 0;
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            if (ipAddresses.Length == 1 && ipAddresses[0] == IPAddress.Any)
                sb.Append('*');
            else
            {
                for (int i = 0; i < ipAddresses.Length; i++)
                {
                    if (i > 0)
                        sb.Append(',');
                    sb.Append(ipAddresses[i].ToString());
                }
            }
            sb.Append(':');
            if (port == 0)
                sb.Append('*');
            else
                sb.Append(port);
            if (path != null)
                sb.Append(path);
            return sb.ToString();
        }

        public string Path
        {
            get
            {
                return path;
            }
        }

        public IPAddress[] IPs
        {
            get
            {
                return ipAddresses;
            }
        }

        public int Port
        {
            get
            {
                return port;
            }
        }

        public EndpointAddress[] ToEndpointAddress()
        {
            var eals = new List<EndpointAddress>();
            for (int i = 0; IPs != null && i < IPs.Length; i++)
                eals.Add(new EndpointAddress("tcp", IPs[i].ToString() + ":" + Port + (IsDirect() ? "" : Path)));
            return eals.ToArray();
        }

        public static TCPEndpointAddress[] GetFromIP(IPEndPoint ep)
        {

            try
            {
                // An any-address endpoint expands to one address per host IP, and port 0 becomes
                // "*".
                if (ep.Address.Equals(IPAddress.Any))
                {
                    var ips = Core.Host.Hosting.GetHostIpAddresses();
                    var tcpAddresses = new List<TCPEndpointAddress>();

                    for (int i = 0; i < ips.Length; i++)
                    {
                        tcpAddresses.Add(new TCPEndpointAddress(ips[i].ToString() + ":" + (ep.Port == 0 ? "*" : ep.Port.ToString())));
                    }

                    return tcpAddresses.ToArray();
                }
                else
                    return new[] { new TCPEndpointAddress(ep.Address.ToString() + ":" + (ep.Port == 0 ? "*" : ep.Port.ToString())) };
            }
            catch (Exception)
            {

            }
            // Null when building an address throws, for example on a parse or DNS failure.
            return null;
        }


        public static TCPEndpointAddress[] GetFromHost()
        {
            // Lists each host IP with a wildcard port.
            return GetFromIP(new IPEndPoint(IPAddress.Any, 0));
        }

        public object Clone()
        {
            // MemberwiseClone would share the IP array, so a new array is made; the IPAddress
            // objects inside it are still shared.
            TCPEndpointAddress tcpa = (TCPEndpointAddress)MemberwiseClone();
            if (this.ipAddresses != null)
            {
                tcpa.ipAddresses = new IPAddress[this.ipAddresses.Length];
                for (int i = 0; i < ipAddresses.Length; i++)
                    tcpa.ipAddresses[i] = this.ipAddresses[i];
            }
            return tcpa;
        }

        /// <summary>
        /// Compares the IPs in order, then path and port. Address type and original text are not
        /// compared.
        /// </summary>
        public bool Equals(TCPEndpointAddress other)
        {
            if (other.ipAddresses.Length != this.ipAddresses.Length)
                return false;
            for (int i = 0; i < other.ipAddresses.Length; i++)
                if (!other.ipAddresses[i].Equals(this.ipAddresses[i]))
                    return false;
            return other.path == this.path && other.port == this.port;
        }

        /// <summary>
        /// Reads the layout that Serialize writes: IP count, each IP's bytes, port, then path.
        /// Address type and original text are not restored.
        /// </summary>
        public void Deserialize(byte[] stream)
        {
            int index = 0;
            ipAddresses = new IPAddress[ISCContext.Serializer.DeserializeInt(stream, ref index)];
            for (int i = 0; i < ipAddresses.Length; i++)
                ipAddresses[i] = new IPAddress(ISCContext.Serializer.DeserializeArray<byte>(stream, 0, ref index));
            port = ISCContext.Serializer.DeserializeInt(stream, ref index);
            path = ISCContext.Serializer.DeserializeString(stream, ref index);
        }

        public byte[] Serialize()
        {
            var bytes = new List<byte>();
            bytes.AddRange(ISCContext.Serializer.Serialize(ipAddresses.Length));
            for (int i = 0; i < ipAddresses.Length; i++)
                bytes.AddRange(ISCContext.Serializer.SerializeArray(ipAddresses[i].GetAddressBytes()));
            bytes.AddRange(ISCContext.Serializer.Serialize(port));
            bytes.AddRange(ISCContext.Serializer.Serialize(path));
            return bytes.ToArray();
        }
    }
}
