using System;
using Lanrilin.Magma.Common.Gpio;
using Xunit;

namespace Lanrilin.Tests.Gpio
{
    public class GpioMessageProtocolTests
    {
        [Fact]
        public void EncodesWithTheCrcAtTheEndDecodesAndRejectsABadCrc()
        {
            var datagram = GpioMessageProtocol.Serialize(new GpioMessage { status = GpioChannelStatus.On, channel = 5 });
            Assert.Equal("01-02-01-05-D9-A9-0D-F3", BitConverter.ToString(datagram));

            var message = GpioMessageProtocol.Deserialize(datagram);
            Assert.Equal(GpioChannelStatus.On, message.status);
            Assert.Equal(5, message.channel);

            datagram[2] = (byte)GpioChannelStatus.Off;
            Assert.Contains("Crc32", Assert.Throws<Exception>(() => GpioMessageProtocol.Deserialize(datagram)).Message);
        }
    }
}
