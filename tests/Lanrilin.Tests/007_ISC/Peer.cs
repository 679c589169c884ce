using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Lanrilin.Tests.Isc
{
    /// <summary>
    /// A second ISC process (tests/IscPeer) on the test settings folder, with this run's locator
    /// port; its output lines are read as they come. Disposing kills it.
    /// </summary>
    internal sealed class Peer : IDisposable
    {
        private readonly Process _process;
        private readonly BlockingCollection<string> _lines = new BlockingCollection<string>();
        private readonly List<string> _seen = new List<string>();

        /// <summary>
        /// With a locator port of its own, the peer shares no registrations with this process.
        /// </summary>
        public Peer(string roles, string locatorPort = null)
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "IscPeer.exe");
            var start = new ProcessStartInfo("mono", string.Format("\"{0}\" {1} \"{2}\"", exe, roles, IscTest.Folder))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            start.EnvironmentVariables["ISC_LOCATOR_PORT"] = locatorPort ?? Environment.GetEnvironmentVariable("ISC_LOCATOR_PORT");
            _process = Process.Start(start);
            _process.OutputDataReceived += (s, e) => { if (e.Data != null) _lines.Add(e.Data); };
            _process.ErrorDataReceived += (s, e) => { if (e.Data != null) _lines.Add(e.Data); };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        /// <summary>
        /// Waits for the line (skipping others) for up to 20 s.
        /// </summary>
        public void Expect(string line)
        {
            var deadline = DateTime.UtcNow.AddSeconds(20);
            string next;
            while (_lines.TryTake(out next, Math.Max(0, (int)(deadline - DateTime.UtcNow).TotalMilliseconds)))
            {
                _seen.Add(next);
                if (next == line)
                    return;
            }
            Assert.True(false, string.Format("peer did not print \"{0}\"; it printed:\n{1}", line, string.Join("\n", _seen)));
        }

        public void Dispose()
        {
            try
            {
                _process.Kill();
                _process.WaitForExit(10000);
            }
            catch (InvalidOperationException)
            {
            }
        }
    }
}
