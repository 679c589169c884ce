using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Lanrilin.Tests.Devices;
using LittleRed;
using Xunit;

namespace Lanrilin.Tests.ServiceGpio
{
    public class GpioServiceTests
    {
        private const string Exe = "Lanrilin.Magma.Service.Gpio.exe";

        [Fact]
        public void StartsUnderMonoServiceSetsUpTheConfiguredPortAndStops()
        {
            var bin = AppDomain.CurrentDomain.BaseDirectory;
            var dir = Path.Combine(Path.GetTempPath(), "lanrilin-tests-gpio-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            foreach (var file in new[] { Exe, "Lanrilin.Magma.Common.Gpio.dll", "Crc32.NET.dll" })
                File.Copy(Path.Combine(bin, file), Path.Combine(dir, file));
            using (var box = new LittleRedBox(Path.Combine(dir, "port")))
            {
                File.WriteAllText(Path.Combine(dir, Exe + ".config"), $@"<configuration><appSettings>
  <add key=""LogsDirectory"" value=""{dir}"" /><add key=""ComPort"" value=""{box.Port}"" /><add key=""ChannelName"" value=""5"" />
  <add key=""UsePulseMode"" value=""false"" /><add key=""UpdBroadcastPort"" value=""40060"" /><add key=""UdpBroadcastAddress"" value=""127.0.0.1"" />
</appSettings></configuration>");
                var start = new ProcessStartInfo("mono-service", $"--no-daemon -l:{dir}/lock -d:{dir} {Exe}") { UseShellExecute = false };
                start.EnvironmentVariables["LD_PRELOAD"] = Path.Combine(bin, "libmodemlines.so");
                using (var service = Process.Start(start))
                {
                    var commands = new List<string>();
                    while (commands.Count < 18 && box.Received.TryTake(out var command, 10000))
                        commands.Add(command);
                    Assert.Equal(DevicesTests.LittleRedSetUp.Split(' '), commands);

                    Process.Start("kill", "-TERM " + service.Id).WaitForExit();
                    Assert.True(service.WaitForExit(10000));
                    Assert.Equal(0, service.ExitCode);
                }
            }
            var log = File.ReadAllText(Directory.GetFiles(dir, "Magma-GpioService_*.svclog").Single());
            Assert.Contains("Started LittleRed device on port " + Path.Combine(dir, "port") + " as tally.", log);
            Assert.Contains("Stopping Magma.Gpio service.", log);
            Directory.Delete(dir, true);
        }
    }
}
