/*
 * Splits received text into packets marked by a stop delimiter and, optionally, a start delimiter.
 * It returns the text between them and removes everything through the stop delimiter from the
 * buffer. The stop delimiter also serves as the keep-alive text.
 */
using System.Text;

namespace Lanrilin.Magma.Common.SocketLib
{
    public class PlainTextPacketBuilder : IPacketBuilder
    {
        private string m_startDelimiter;
        private string m_stopDelimiter;

        public PlainTextPacketBuilder(string stopDelimiter, string startDelimiter = null)
        {
            m_startDelimiter = startDelimiter;
            m_stopDelimiter = stopDelimiter;
        }

        public string BuildPacket(StringBuilder stringBuilder)
        {
            string text = stringBuilder.ToString();
            string packet = null;

            if (m_startDelimiter != null)
            {
                int i = text.IndexOf(m_startDelimiter);
                if (i == -1)
                {
                    // When no start delimiter is in view, all but the last length-1 chars are
                    // discarded so that a delimiter split across reads can still match. Example:
                    // with start "<<", the buffer "xy<" keeps "<".
                    int keep = m_startDelimiter.Length - 1;
                    if (text.Length > keep)
                        stringBuilder.Remove(0, text.Length - keep);
                    return null;
                }
                else if (i > 0)
                {
                    stringBuilder.Remove(0, i);
                    text = stringBuilder.ToString();
                }
            }
            int startIndex = m_startDelimiter == null ? 0 : m_startDelimiter.Length;
            // The stop delimiter is searched for only after the start delimiter; with no stop
            // delimiter found, the buffer is kept and null is returned. Example with stop "\n" and
            // buffer "abc\nde": the result is "abc", and "de" stays.
            int stopIndex = text.IndexOf(m_stopDelimiter, startIndex);
            if (stopIndex != -1)
            {
                packet = text.Substring(startIndex, stopIndex - startIndex);
                stringBuilder.Remove(0, stopIndex + m_stopDelimiter.Length);
            }

            return packet;
        }

        public string GetKeepAliveString()
        {
            return m_stopDelimiter;
        }
    }
}
