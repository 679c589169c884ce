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
            if (packet[0] != '{')
            {
                stringBuilder.Length = 0;
                return null; //errato
            }

            var nOpen = packet.Length - packet.Replace("{", "").Length;
            var nClose = packet.Length - packet.Replace("}", "").Length;

            var nDif = nOpen - nClose;
            Console.WriteLine("[JsonPacketBuilder] Checking command: " + packet);
            if (nDif == 0)
            {
                stringBuilder.Length = 0;
                return packet; //comant trovato
            }

            return null; //non siamo sicuri che sia arrivato tutto il command ...
        }

        public string GetKeepAliveString()
        {
            return _keepAliveString;
        }
    }
}
