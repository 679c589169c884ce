using System;
using System.IO;
using System.Runtime.Caching;
using System.Threading;
using System.Xml.Linq;
using Lanrilin.Magma.Common.XmlLib;
using Xunit;

namespace Lanrilin.Tests.XmlLib
{
    public class XsltTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "lanrilin-xslt-" + Guid.NewGuid().ToString("N"));

        public XsltTests()
        {
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "feed.xml"), "<feed><team>home</team></feed>");
            LoggingFixture.Ensure();
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        private string WriteStylesheet(string prefix)
        {
            var path = Path.Combine(dir, "team.xsl");
            File.WriteAllText(path,
                "<xsl:stylesheet version='1.0' xmlns:xsl='http://www.w3.org/1999/XSL/Transform'>" +
                "<xsl:output method='text'/><xsl:template match='/'>" + prefix + "<xsl:value-of select='feed/team'/></xsl:template></xsl:stylesheet>");
            return path;
        }

        [Fact]
        public void TransformsAFileFromTheDictionaryCache()
        {
            var xslt = new Xslt();
            var path = WriteStylesheet("A:");
            xslt.Load("Team", path);
            Assert.Equal("A:home", xslt.Transform("team", Path.Combine(dir, "feed.xml")));
            Assert.Throws<System.Collections.Generic.KeyNotFoundException>(() => xslt.Transform("other", Path.Combine(dir, "feed.xml")));
        }

        [Fact]
        public void AStylesheetThatFailedToLoadIsLoadedOnceFixed()
        {
            var xslt = new Xslt();
            var path = Path.Combine(dir, "team.xsl");
            File.WriteAllText(path, "<xsl:stylesheet version='1.0' xmlns:xsl='http://www.w3.org/1999/XSL/Transform'>");
            xslt.Load("Team", path);
            WriteStylesheet("A:");
            xslt.Load("Team", path);
            Assert.Equal("A:home", xslt.Transform("team", Path.Combine(dir, "feed.xml")));
        }

        [Fact]
        public void TransformsAFileFromTheMemoryCacheAndReloadsAChangedStylesheet()
        {
            var xslt = new Xslt(new MemoryCache("xslt-test"));
            var path = WriteStylesheet("A:");
            xslt.Load("Team", path);
            Assert.Equal("A:home", xslt.Transform("Team", Path.Combine(dir, "feed.xml")));

            // A cached stylesheet is not read again while its file is unchanged.
            xslt.Load("Team", path);
            Assert.Equal("A:home", xslt.Transform("Team", Path.Combine(dir, "feed.xml")));

            Thread.Sleep(1100);
            WriteStylesheet("B:");
            var reloaded = false;
            for (var i = 0; i < 50 && !reloaded; i++)
            {
                Thread.Sleep(100);
                xslt.Load("Team", path);
                reloaded = xslt.Transform("Team", Path.Combine(dir, "feed.xml")) == "B:home";
            }
            Assert.True(reloaded);
        }
    }
}
