/*
 * Cuts delimited text packets off the front of a receive buffer. With stop "\n" and no start
 * delimiter, the buffer "abc\ndef" yields "abc" and keeps "def". If a start delimiter is set and
 * the buffer does not begin with it, or no stop delimiter follows it, the method returns null and
 * the buffer is left unchanged.
 */
using System.Text;

namespace Lanrilin.Common.Messaging.Connection
{
    public class PlainTextPacketBuilder : IPacketBuilder
    {
        #region Fields
        private readonly string m_startDelimiter;
        private readonly string m_stopDelimiter;
        #endregion

        #region Life cycle
        public PlainTextPacketBuilder(string stopDelimiter, string startDelimiter = null)
        {
            m_startDelimiter = startDelimiter;
            m_stopDelimiter = stopDelimiter;
        }
        #endregion

        #region Methods
        public string BuildPacket(StringBuilder stringBuilder)
        {
            string stringBuilt = stringBuilder.ToString();
            string ret = null;
            if (m_startDelimiter == null || stringBuilt.StartsWith(m_startDelimiter))
            {
                int startDelimiterLength = m_startDelimiter == null ? 0 : m_startDelimiter.Length;
                // The search begins after the start delimiter, so that delimiter can never be
                // mistaken for the stop delimiter.
                int stopDelimiterPos = stringBuilt.IndexOf(m_stopDelimiter, startDelimiterLength);
                if (stopDelimiterPos != -1)
                {
                    ret = stringBuilt.Substring(startDelimiterLength, stopDelimiterPos - startDelimiterLength);
                    // Removes the packet together with both delimiters.
                    stringBuilder.Remove(0, stopDelimiterPos + m_stopDelimiter.Length);
                }
            }
            return ret;
        }

        public string GetKeepAliveString()
        {
            // The keep-alive is a bare stop delimiter, which the receiving side reads as an empty
            // packet.
            return m_stopDelimiter;
        }
        #endregion
    }
}
