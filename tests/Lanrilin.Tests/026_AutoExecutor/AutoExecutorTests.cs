using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Lanrilin.Magma.Playout.Core.Plugins;
using Lanrilin.Tests.PlayoutWindows;
using Xunit;

namespace Lanrilin.Tests.AutoExecutor
{
    public class AutoExecutorTests
    {
        public AutoExecutorTests()
        {
            LoggingFixture.Ensure();
        }

        /// <summary>
        /// The plug-in, built by the desk's factory, starts the configured program at start-up and ends it at the desk's
        /// exit (no close event is answered and the program has no window, so it is killed). The program is the shell
        /// from the configured folder: Mono looks for it in the current folder and on the PATH, not in that folder.
        /// </summary>
        [Fact]
        public void StartsTheConfiguredProgramAndClosesItAtExit()
        {
            var pidFile = Path.Combine(Path.GetTempPath(), "lanrilin-autoexec-" + Guid.NewGuid().ToString("N"));
            Desk.Start(XDocument.Parse($@"<application><AutoExecutor>
  <AutoExecFile path=""/bin"" param=""-c &quot;echo $$ &gt; {pidFile}; exec sleep 60&quot;"" delay=""0"" autoclose=""true"">sh</AutoExecFile>
</AutoExecutor></application>"));
            Desk.Factory.RegisterAssembly(Assembly.Load("Lanrilin.Magma.PlugIns.AutoExecutor"));
            var plugin = Desk.Factory.CreateComponent<IPlugin>("AutoExecutor");

            plugin.OnStartup();
            Assert.True(SpinWait.SpinUntil(() => File.Exists(pidFile) && File.ReadAllText(pidFile).EndsWith("\n"), 10000), "not started");
            var proc = "/proc/" + File.ReadAllText(pidFile).Trim();
            Assert.True(Directory.Exists(proc));
            ((IDisposable)plugin).Dispose();

            Assert.True(SpinWait.SpinUntil(() => !Directory.Exists(proc), 10000), "still running");
            File.Delete(pidFile);
        }
    }
}
