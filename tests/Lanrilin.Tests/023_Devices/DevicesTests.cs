using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Lanrilin.Common.Utilities.Threading;
using Lanrilin.Magma.Playout.Devices;
using Lanrilin.Magma.Playout.Devices.CustomEventArgs;
using Lanrilin.Magma.Playout.Devices.Interfaces;
using Lanrilin.Tests.Isc;
using LittleRed;
using MonoSerialPort;
using Xunit;

namespace Lanrilin.Tests.Devices
{
    public class DevicesTests
    {
        internal const string LittleRedSetUp = "RP> T1>00000000 T2>00000000 T3>00000000 T4>00000000 RF>0 RT>0 RU>0 RS>1 RM>1 " +
                                               "T1>00000000 T2>00000000 T3>00000000 T4>00000000 RF>0 RT>0 RU>0 RS>1";

        [Theory]
        [InlineData("littlered", LittleRedSetUp)]
        [InlineData("LittleRed_Old", "RP> R?>0 I?>0 RF>0 RT>0 RU>0 RS>1 SP> RM>1")]
        public void AGpioBoxIsSetUpGoesOnAndReportsAnInputChange(string type, string setUp)
        {
            MonoSerialPortShim.Apply();
            var port = Path.Combine(Path.GetTempPath(), "lanrilin-tests-littlered-" + Guid.NewGuid().ToString("N"));
            using (var box = new LittleRedBox(port))
            using (var manager = DevicesHelper.GetGpioDeviceManager())
            {
                var gpio = manager.AddDevice(type, port, null);
                var events = new BlockingCollection<string>();
                gpio.DeviceStatusChanged += (s, e) => events.Add(e.NewStatus.ToString());
                gpio.InputChannelStatusChanged += (s, e) => events.Add($"input {e.Wire} {e.NewStatus}");
                gpio.StartAcquisition();
                gpio.ChannelOutputSet(2, GpioChannelStatus.On);
                gpio.ChannelOutputPulse(3);

                var commands = new List<string>();
                while (!commands.Contains("O3>P") && box.Received.TryTake(out var command, 5000))
                    commands.Add(command);
                var expected = setUp.Split(' ');
                Assert.Equal(expected, commands.Take(expected.Length));
                Assert.Equal(new[] { "O2>1", "O3>P" }, commands.Where(c => c[0] == 'O'));

                MessagingTests.Take(events, e => e == "On");
                box.SetInput(1, true);
                MessagingTests.Take(events, e => e == "input 1 On");
                Assert.Equal(GpioDeviceStatus.On, gpio.DeviceStatus);
            }
        }

        [Fact]
        public void LittleRedReportsOutputsTwoAndFourOnTogether()
        {
            MonoSerialPortShim.Apply();
            var port = Path.Combine(Path.GetTempPath(), "lanrilin-tests-littlered-" + Guid.NewGuid().ToString("N"));
            using (var box = new LittleRedBox(port))
            using (var manager = DevicesHelper.GetGpioDeviceManager())
            {
                var gpio = manager.AddDevice("littlered", port, null);
                var events = new BlockingCollection<string>();
                gpio.OutputChannelStatusChanged += (s, e) => events.Add($"output {e.Wire} {e.NewStatus}");
                gpio.StartAcquisition();
                gpio.ChannelOutputSet(2, GpioChannelStatus.On);
                gpio.ChannelOutputSet(4, GpioChannelStatus.On); // the box reports outputs 2 and 4 as 'A'
                MessagingTests.Take(events, e => e == "output 4 On");
                Assert.Equal(GpioDeviceStatus.On, gpio.DeviceStatus);
            }
        }

        [Fact]
        public void WithoutTheVendorDllNoJogShuttleIsAvailable()
        {
            Assert.Empty(DevicesHelper.GetJogShuttleManager().GetAvailableDevices());
        }

        [Fact]
        public void ThreadedTimerTicksUntilStopped()
        {
            var ticks = 0;
            using (var timer = new ThreadedTimer(10, "test"))
            {
                timer.Elapsed += (s, e) => Interlocked.Increment(ref ticks);
                timer.Start();
                for (var i = 0; i < 100 && ticks < 3; i++)
                    Thread.Sleep(20);
                timer.Stop();
                Thread.Sleep(50);
                var stopped = ticks;
                Thread.Sleep(100);
                Assert.True(stopped >= 3);
                Assert.Equal(stopped, ticks);
            }
        }

        [Fact]
        public void DeviceEventArgsRefuseANonPositiveTimestampWithTheResourceText()
        {
            Assert.StartsWith("Your application is using", Assert.Throws<ArgumentException>(() => new JoystickEventArgs(0)).Message);
        }
    }
}
