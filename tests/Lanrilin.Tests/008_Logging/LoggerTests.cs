using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Lanrilin.Framework.Configuration;
using Lanrilin.Framework.Logging;
using Xunit;

namespace Lanrilin.Tests.Logging
{
    public class LoggerTests
    {
        [Fact]
        public void WritesEntriesToTheConfiguredFileAndReleases()
        {
            var dir = Path.Combine(Path.GetTempPath(), "lanrilin-log-" + Path.GetRandomFileName());
            var config = new GenericConfiguration(XElement.Parse(
                "<application><logging><level>Warning</level><listeners><listener><name>D3XmlTraceListener</name>" +
                "<configuration><init><filespath>" + dir + "/</filespath></init><level>All</level></configuration>" +
                "</listener><listener><name>Plugin</name><assembly>" + typeof(Logger).Assembly.Location + "</assembly>" +
                "<classname>Lanrilin.Framework.Logging.Listeners.D3XmlTraceListener</classname><configuration><init><filespath>" + dir +
                "/plugin/</filespath></init><level>Error</level></configuration></listener></listeners><sources><source><name>Verbose</name><level>All</level></source></sources></logging></application>"));

            Logger.ReleaseAll();
            Logger.Create(config);
            try
            {
                Logger.Get("Quiet").WriteInfo("hidden {0}", 1);
                Logger.Get("Quiet").WriteError("shown {0}", 2);
                Logger.Get("Verbose.Part").WriteDebug("detail {0}", 3);
                // A listener loaded from its assembly and class takes its configured level, and the level can be changed.
                Assert.Equal(SourceLevels.Error, Logger.Controller.GetListeners()["Plugin"]);
                Logger.Controller.SetListenerLevel("Plugin", SourceLevels.Warning);
                Assert.Equal(SourceLevels.Warning, Logger.Controller.GetListeners()["Plugin"]);
                // Once a logger exists, a second Create is refused.
                Assert.Throws<LoggerException>(() => Logger.Create(config));
            }
            finally
            {
                Logger.ReleaseAll();
            }

            var text = string.Concat(Directory.GetFiles(Path.GetTempPath(), "*.svclog", SearchOption.AllDirectories)
                .Where(f => f.StartsWith(dir)).Select(File.ReadAllText));
            Assert.Contains("shown 2", text);
            Assert.Contains("detail 3", text);
            Assert.DoesNotContain("hidden 1", text);
        }
    }
}
