using System.Linq;
using Lanrilin.Common.Utilities;
using Lanrilin.Common.Utilities.Configurations;
using Xunit;

namespace Lanrilin.Tests.Utilities
{
    /// <summary>Reads the test assembly's App.config.</summary>
    public class ConfigurationTests
    {
        [Fact]
        public void TypedAppSettings()
        {
            Assert.Equal(3, AppSettings.Get<int>("RetryCount"));
            Assert.Equal(1.5, AppSettings.Get<double>("Ratio"));
            Assert.Equal("x", AppSettings.Get("Missing", "x"));
            Assert.Throws<AppSettingNotFoundException>(() => AppSettings.Get<string>("Missing"));
        }

        [Fact]
        public void GpioDeviceSection_ListsDevicesAndTheirChannels()
        {
            var device = GpioDeviceSection.Config.SettingsList.Single();
            Assert.Equal(("box1", "LittleRed", "COM3", 0, true), (device.Id, device.Type, device.Port, device.PollingInterval, device.DeviceState));
            Assert.Equal(new[] { "1:out:2:True", "2:in:0:False" },
                device.ChannelsList.Select(c => $"{c.ChannelId}:{c.Direction}:{c.Wire}:{c.ChannelState}"));
        }

        [Fact]
        public void RabbitMqSettings_ByKey()
        {
            var s = AppSettings.GetRabbitMqSettings("graphicConnection", "anchor");
            Assert.Equal(("amqp://127.0.0.1:5672/", "guest", "lanrilin-tests", "anchor", "test", "topic", true, false),
                (s.Host, s.UserName, s.AppKey, s.ConnectionInstanceTag, s.Environment, s.ExchangeType, s.IsQueueAutoDelete, s.IsQueueDurable));
            Assert.Null(AppSettings.GetRabbitMqSettings("nope", "anchor"));
        }
    }
}
