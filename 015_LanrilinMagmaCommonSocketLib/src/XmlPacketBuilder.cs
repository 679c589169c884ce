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

            for (int i = 1; i <= stringBuilder.Length && xmlPacket == null; ++i)
            {
                if (stringBuilder[i - 1] != '>')
                {
                    continue;
                }

                string text1 = text.Substring(0, i);

                XmlDocument xmlDocument = new XmlDocument { XmlResolver = null };
                try
                {
                    xmlDocument.LoadXml(text1);
                }
                catch (XmlException)
                {
                    text1 = null;
                }

                if (text1 != null)
                {
                    xmlPacket = text1;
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
