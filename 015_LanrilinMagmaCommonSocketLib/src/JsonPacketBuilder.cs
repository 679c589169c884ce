/*
 * Extracts one JSON object at a time from the front of the receive buffer by counting braces, and
 * uses CRLF as its keep-alive text.
 */
using System;
using System.Text;

namespace Lanrilin.Magma.Common.SocketLib
{
    public class JsonPacketBuilder : IPacketBuilder
    {
        private const string _keepAliveString = "\r\n";

        public string BuildPacket(StringBuilder stringBuilder)
        {
            var packet = stringBuilder.ToString();
            if (packet == _keepAliveString || packet == "")
            {
                stringBuilder.Length = 0;
                return null;  //nulla di nuovo
            }
            // With no opening brace anywhere, nothing in the buffer can become a packet, so all of
            // it is discarded; otherwise any text before the first brace is dropped.
            var start = packet.IndexOf('{');
            if (start < 0)
            {
                stringBuilder.Length = 0;
                return null; //errato
            }
            if (start > 0)
            {
                stringBuilder.Remove(0, start);
                packet = packet.Substring(start);
            }

            var nDif = 0;
            Console.WriteLine("[JsonPacketBuilder] Checking command: " + packet);
            // Depth becomes 1 on the leading brace; when it returns to 0 at index i, the first i+1
            // chars are the packet. Example: "{a{}}{" returns "{a{}}" and leaves "{" buffered,
            // while an unbalanced buffer returns null and waits for more data.
            for (var i = 0; i < packet.Length; i++)
            {
                if (packet[i] == '{') nDif++;
                else if (packet[i] == '}') nDif--;
                if (nDif == 0)
                {
                    stringBuilder.Remove(0, i + 1);
                    return packet.Substring(0, i + 1); //comant trovato
                }
            }

            return null; //non siamo sicuri che sia arrivato tutto il command ...
        }

        public string GetKeepAliveString()
        {
            return _keepAliveString;
        }
    }
}
