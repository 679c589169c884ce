using Lanrilin.Framework.ISC.Messaging;

namespace Lanrilin.Framework.ISC.Data.Collections.Structure
{
    public partial class CollectionDefinitionRepository
    {
        /// <summary>
        /// The host part of an "ip:port[/path]" address written as a partition name, as tcpAddresses
        /// writes this host's: "192.168.1.5:4000" gives "192_168_1_5".
        /// </summary>
        private static string _ipAddr(EndpointAddress address)
        {
            var colon = address.Address.IndexOf(':');
            return (colon < 0 ? address.Address : address.Address.Substring(0, colon)).Replace('.', '_');
        }
    }
}
