/*
 * Extracts the shortest prefix of the buffer that parses as a complete XML document, testing only
 * prefixes that end in '>'. For "<a><b/></a><c/>", the prefixes "<a>" and "<a><b/>" fail, and
 * "<a><b/></a>" is returned, leaving "<c/>". If no prefix parses, it returns null and keeps the
 * buffer. Each call reparses the buffer from the start at every '>'.
 */
using System.Text;
using System.Xml;

namespace Lanrilin.Common.Messaging.Connection
{
    public class XmlPacketBuilder : IPacketBuilder
    {
        #region Life cycle
        public XmlPacketBuilder()
        {
        }
        #endregion

        #region Methods
        public string BuildPacket(StringBuilder stringBuilder)
        {
            string stringBuilt = stringBuilder.ToString();
            string ret = null;
            for (int i = 1; i <= stringBuilder.Length && ret == null; ++i)
            {
                if (stringBuilder[i - 1] == '>')
                {
                    string testString = stringBuilt.Substring(0, i);
                    try
                    {
                        new XmlDocument().LoadXml(testString);
                    }
                    catch (XmlException) { testString = null; }
                    if (testString != null)
                    {
                        ret = testString;
                        stringBuilder.Remove(0, i);
                    }
                }
            }
            return ret;
        }

        public string GetKeepAliveString()
        {
            return "\r\n";
        }
        #endregion
    }
}
