/*
 * Finds the shortest prefix of the buffer that ends in '>' and parses as a well-formed XML
 * document, returns it and removes it from the buffer. CRLF is its keep-alive text.
 */
using System.Text;
using System.Xml;

namespace Lanrilin.Magma.Common.SocketLib
{
    public class XmlPacketBuilder : IPacketBuilder
    {
        public string BuildPacket(StringBuilder stringBuilder)
        {
            string text = stringBuilder.ToString();
            string xmlPacket = null;

            // Each '>' triggers a full parse of the prefix up to it. Example: "<a><b/></a><c>"
            // fails at "<a>" and "<a><b/>", succeeds at "<a><b/></a>", and leaves "<c>".
            for (int i = 1; i <= stringBuilder.Length && xmlPacket == null; ++i)
            {
                if (stringBuilder[i - 1] != '>')
                {
                    continue;
                }

                string candidate = text.Substring(0, i);

                // With a null XmlResolver, external resources referenced by the text are not
                // resolved.
                XmlDocument xmlDocument = new XmlDocument { XmlResolver = null };
                try
                {
                    xmlDocument.LoadXml(candidate);
                }
                catch (XmlException)
                {
                    candidate = null;
                }

                if (candidate != null)
                {
                    xmlPacket = candidate;
                    stringBuilder.Remove(0, i);
                }
            }

            return xmlPacket;
        }

        public string GetKeepAliveString()
        {
            return "\r\n";
        }
    }
}
