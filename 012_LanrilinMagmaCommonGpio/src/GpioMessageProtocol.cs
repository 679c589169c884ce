/*
 * Defines the 8-byte UDP format for one GPIO channel status: a version byte, a size byte, the
 * status, the channel, and a CRC32 of those four bytes in the last four. Serialize builds it, and
 * Deserialize checks and decodes it.
 */
using System;
using Force.Crc32;

namespace Lanrilin.Magma.Common.Gpio
{
    /// <summary>
    /// Byte-sized so that Serialize can write it as one datagram byte; Invalid is the value an
    /// unset Status reads as.
    /// </summary>
    public enum GpioChannelStatus : byte
    {
        Invalid = 0,
        On = 1,
        Off = 2
    };

    public struct GpioMessage
    {
        public GpioChannelStatus status;
        public byte channel;
    };

    public static class GpioMessageProtocol
    {
        private const byte protocolVersion = 0x1;
        private const byte packetSize = 0x2;

        public static byte[] Serialize(GpioMessage message)
        {
            var dgram = new byte[]
            {
                protocolVersion,
                packetSize,
                (byte)message.status,
                message.channel,
                0, 0, 0, 0 // BEWARE: Crc32 placed at the very end
            };

            Crc32Algorithm.ComputeAndWriteToEnd(dgram); // Updates last 4 entries of dgram

            return dgram;
        }

        public static GpioMessage Deserialize(byte[] data)
        {
            // The CRC is checked before the length, and only bytes 0 to 3 are read, so a longer
            // datagram with a valid trailing CRC is accepted.
            if (!Crc32Algorithm.IsValidWithCrcAtEnd(data)) throw new Exception("Invalid message. Crc32 check failed.");

            var minDatagramSize = 8;
            if (data.Length < minDatagramSize) throw new Exception($"Invalid message. Datagram size of {data.Length} is less than {minDatagramSize}");

            if (data[0] != protocolVersion) throw new Exception($"Invalid message. Datagram protocol must be {protocolVersion} instead of {data[0]}");
            if (data[1] != packetSize) throw new Exception($"Invalid message. Datagram packet size must be {packetSize} instead of {data[1]}");

            return new GpioMessage
            {
                status = (GpioChannelStatus)data[2],
                channel = data[3],
            };
        }
    }
}
