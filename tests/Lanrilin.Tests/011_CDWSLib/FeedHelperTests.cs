using System;
using System.IO;
using System.Xml.Linq;
using System.Xml.Xsl;
using Lanrilin.Magma.Common.CDWSLib;
using Lanrilin.Magma.Common.XmlLib;
using Lanrilin.TELTARIA.DTO.Match.Mark;
using Xunit;

namespace Lanrilin.Tests.CDWSLib
{
    public class FeedHelperTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "lanrilin-feed-" + Guid.NewGuid().ToString("N"));

        public FeedHelperTests()
        {
            Directory.CreateDirectory(dir);
            LoggingFixture.Ensure();
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        [Fact]
        public void StylesheetCallsTheFeedFunctions()
        {
            // goal; shot off target on the bar; completed long pass; timeline over 4 hours from the start.
            File.WriteAllText(Path.Combine(dir, "feed.xml"),
                "<feed start='2024-05-01T20:00:00' player='22' names='a,b;c'>" +
                "<mark type='2' attr='0' ps='0' args='Performed,Counted' mode='main' time='5400000' injury='1200000' at='2024-05-01T21:30:00'/>" +
                "<mark type='262144' attr='16384' ps='0' args='' mode='all' time='600000' injury='' at='2024-05-02T01:00:00'/>" +
                "<mark type='1' attr='536870912' ps='33' args='' mode='all' time='0' injury='' at='2024-05-01T19:00:00'/>" +
                "<session date='2000-01-01'/><session date='2999-01-01'/><session date='2999-02-01'/></feed>");
            File.WriteAllText(Path.Combine(dir, "feed.xsl"),
                "<xsl:stylesheet version='1.0' xmlns:xsl='http://www.w3.org/1999/XSL/Transform' xmlns:f='urn:cdws-feed'>" +
                "<xsl:output method='text'/><xsl:template match='/feed'>" +
                "<xsl:for-each select='mark'><xsl:value-of select=\"concat(f:getMarkType(@type, @attr, @ps, @args, @mode), '|', " +
                "f:getMarkTime(@time, @injury), '|', f:getTimelinePosition(../@start, @at), ';')\"/></xsl:for-each>" +
                "<xsl:for-each select='f:getPlayerStatus(@player)'><xsl:value-of select=\"concat(., ',')\"/></xsl:for-each>" +
                "<xsl:for-each select=\"f:tokenize(@names, ',;')\"><xsl:value-of select=\"concat(., '.')\"/></xsl:for-each>" +
                "<xsl:for-each select='session'><xsl:value-of select=\"f:isFirstNextDate(@date, '2024-05-01')\"/></xsl:for-each>" +
                "<xsl:value-of select=\"concat(f:formatDate(@start, 'dd/MM HH:mm'), '|', f:getVenueDataByUTC(@start, '72000000', 'HH:mm'))\"/>" +
                "</xsl:template></xsl:stylesheet>");

            var xslt = new Xslt();
            xslt.Load("feed", Path.Combine(dir, "feed.xsl"));

            // each render, with its own helper, marks its own next session
            for (int render = 0; render < 2; render++)
            {
                var args = new XsltArgumentList();
                args.AddExtensionObject("urn:cdws-feed", new FeedHelper());
                Assert.Equal(
                    "goal|9&rsquo; + 2|37.5%;shotsOffTargetWoodworks|1&rsquo;|100%;passesCompletedLong|0&rsquo;|0%;" +
                    "Booked,Absent,Fielded,a.b.c.falsetruefalse01/05 20:00|22:00",
                    xslt.Transform("feed", Path.Combine(dir, "feed.xml"), args));
            }
        }

        [Fact]
        public void MainLabelsFollowTheirPriority()
        {
            var helper = new FeedHelper();
            Assert.Equal("owngoal", helper.getMarkType("2", "8", "0", "Performed,Counted", "main"));
            Assert.Equal("penaltyFail", helper.getMarkType("524288", "0", "0", "Performed", "main"));
            Assert.Equal("penalty", helper.getMarkType("524290", "0", "0", "Performed,Counted", "main"));
            Assert.Equal("subsIn", helper.getMarkType("16", "0", "0", "Replaced", "main"));
            Assert.Equal("doubleYellowcard", helper.getMarkType("12", "0", "0", "Committed", "main"));
            Assert.Equal("", helper.getMarkType("1", "0", "0", "", "main"));
            Assert.Equal("timing", helper.getMarkType("1024", "0", "0", "", "all"));
            // a cross or a goalkeeper kick counted as a pass keeps its own label
            Assert.Equal("crossCompleted", helper.getMarkType("1", "1", "33", "", "all"));
            Assert.Equal("goalKeeperKickNotCompleted", helper.getMarkType("1", "34359738368", "32", "", "all"));
            Assert.Equal("Resume", helper.timingToString(0x20000));
        }

        [Fact]
        public void DeserializesAFeedNode()
        {
            var node = XElement.Parse("<Mark xmlns='http://www.lanrilin.com/cdws/'><ID>m1</ID><TypeBW>4</TypeBW></Mark>");
            var mark = DTOUtils.Deserialize<MarkDTO>(node);
            Assert.Equal("m1", mark.ID);
            Assert.Equal(4L, mark.TypeBW);
        }
    }
}
