using System.IO;
using System.Xml.Linq;
using Lanrilin.Framework.Logging;
using Lanrilin.Magma.Football.Navigation;
using Lanrilin.Magma.Playout.Core.GraphicServers;
using Xunit;

namespace Lanrilin.Tests.FootballNavigation
{
    /// <summary>
    /// What of the plug-in runs under Mono: the forms repository the page's "gfx" request takes a rundown graphic's form
    /// from, and the engine names Anchor's scripts are given. The navigation itself cannot be loaded here (its static
    /// menu tables are typed with WPF's commands and key gestures), and every other path reads its statics.
    /// </summary>
    public class FootballNavigationTests
    {
        public FootballNavigationTests()
        {
            LoggingFixture.Ensure();
        }

        [Fact]
        public void FormsRepositoryKeepsEachFormUnderTheControlIdOfItsFileName()
        {
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "lanrilin-forms-" + Path.GetRandomFileName())).FullName;
            new XElement("form", new XAttribute("name", "lineup")).Save(Path.Combine(dir, "11.p120.xml"));
            new XElement("form").Save(Path.Combine(dir, "12.xml"));
            new XElement("form").Save(Path.Combine(dir, "-3.x.xml"));
            File.WriteAllText(Path.Combine(dir, "13.broken.xml"), "<form>");
            File.WriteAllText(Path.Combine(dir, "14.notes.txt"), "<form/>");

            var forms = new FormsRepository(dir, Logger.Get("Football"));
            Directory.Delete(dir, true);

            Assert.Equal("lineup", (string)forms.Get(11).Attribute("name"));
            Assert.All(new[] { 12, -3, 13, 14 }, id => Assert.Null(forms.Get(id)));
        }

        [Fact]
        public void AnchorScriptsAreGivenTheServersEngineByAnchorsName()
        {
            string Name(GraphicServer.EngineType engine) => GraphicServer.CreateNew("s", "20", engine, "tcp://127.0.0.1:1", false, GraphicServer.ServiceType.PROD).GetAnchorEngineType();

            Assert.Equal(new[] { "VIZRT", "TRIO", "EXODUS" }, new[] { Name(GraphicServer.EngineType.VIZ_ENGINE), Name(GraphicServer.EngineType.VIZ_TRIO), Name(GraphicServer.EngineType.D3U) });
        }
    }
}
