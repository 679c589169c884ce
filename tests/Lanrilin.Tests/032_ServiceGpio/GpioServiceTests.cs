using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Lanrilin.Tests.Devices;
using LittleRed;
using Xunit;

namespace Lanrilin.Tests.ServiceGpio
{
    public class GpioServiceTests
    {
        private const string Exe = "Lanrilin.Magma.Service.Gpio.exe";

        /// <summary>The service run as the README runs it: its console branch, through the MonoSerialPort launcher.</summary>
        [Fact]
        public void TheServiceSendsADatagramForEachChangeOfTheBoxInput()
        {
            var bin = AppDomain.CurrentDomain.BaseDirectory;
            var dir = Path.Combine(Path.GetTempPath(), "lanrilin-tests-gpio-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            foreach (var file in new[] { Exe, "Lanrilin.Magma.Common.Gpio.dll", "Crc32.NET.dll" })
                File.Copy(Path.Combine(bin, file), Path.Combine(dir, file));
            int port = GpioAdapterTests.FreePort();
            using (var box = new LittleRedBox(Path.Combine(dir, "port")))
            using (var listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, port)) { Client = { ReceiveTimeout = 10000 } })
            {
                File.WriteAllText(Path.Combine(dir, Exe + ".config"), $@"<configuration><appSettings>
  <add key=""LogsDirectory"" value=""{dir}"" /><add key=""ComPort"" value=""{box.Port}"" /><add key=""ChannelName"" value=""5"" />
  <add key=""UsePulseMode"" value=""false"" /><add key=""UpdBroadcastPort"" value=""{port}"" /><add key=""UdpBroadcastAddress"" value=""127.0.0.1"" />
</appSettings></configuration>");
                // In a terminal (script's pseudo-terminal): Mono's Console.ReadKey waits for a key only there.
                var start = new ProcessStartInfo("script", $"-qfec \"mono {Path.Combine(bin, "MonoSerialPort.exe")} {Path.Combine(dir, Exe)}\" /dev/null")
                    { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
                start.EnvironmentVariables["TERM"] = "xterm";
                start.EnvironmentVariables["LD_PRELOAD"] = Path.Combine(bin, "libmodemlines.so");
                using (var service = Process.Start(start))
                {
                    var commands = new List<string>();
                    while (commands.Count < 18 && box.Received.TryTake(out var command, 10000))
                        commands.Add(command);
                    Assert.Equal(DevicesTests.LittleRedSetUp.Split(' '), commands);

                    var from = new IPEndPoint(IPAddress.Any, 0);
                    string Next() => BitConverter.ToString(listener.Receive(ref from));
                    const string on = "01-02-01-05-D9-A9-0D-F3", off = "01-02-02-05-1A-FA-20-D8";
                    Assert.Equal(off, Next()); // the box's first report
                    box.SetInput(1, true);
                    Assert.Equal(on, Next());
                    box.SetInput(1, false);
                    Assert.Equal(off, Next());
                    box.SetInput(1, false);
                    listener.Client.ReceiveTimeout = 500;
                    Assert.Throws<SocketException>(() => Next());

                    service.StandardInput.WriteLine(); // "Press any key to stop it"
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
