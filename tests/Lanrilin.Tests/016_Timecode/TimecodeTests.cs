using System;
using Lanrilin.Magma.Common.Timecode;
using Xunit;

namespace Lanrilin.Tests.Timecode
{
    public class TimecodeTests
    {
        [Fact]
        public void ConvertsFramesTextAndTicks()
        {
            var generator = new TimecodeGenerator(25, false);
            var tc = generator.Generate(1, 2, 3, 4);
            Assert.Equal(((1 * 60 + 2) * 60 + 3) * 25 + 4, tc.Frame);
            Assert.Equal("01:02:03.04", tc.ToString());
            Assert.Equal(new TimeSpan(0, 1, 2, 3, 160), tc.ToTimeSpanWithMilliseconds());
            Assert.Equal(tc.Frame, generator.Generate(new TimeSpan(0, 1, 2, 3, 160)).Frame);
            var ticks = Lanrilin.Magma.Common.Timecode.Timecode.ConvertFromFrameToTicks(tc.Frame, 25, false);
            Assert.Equal(tc.ToTicks(), ticks);
            Assert.Equal(tc.Frame, Lanrilin.Magma.Common.Timecode.Timecode.ConvertFromTicksToFrame(ticks, 25, false));
            Assert.Equal("01:02:03.05", tc.AddFrames(1).ToString());
        }

        [Theory]
        // Two labels are skipped at each minute but every tenth.
        [InlineData(1800, "00:01:00.02")]
        [InlineData(1799, "00:00:59.29")]
        [InlineData(17982, "00:10:00.00")]
        [InlineData(19782, "00:11:00.02")]
        public void DropFrameSkipsLabels(long frame, string text)
        {
            var generator = new TimecodeGenerator(30, true);
            var tc = generator.GenerateFromFrame(frame);
            Assert.Equal(text, tc.ToString());
            Assert.Equal(frame, generator.Generate(tc.Hours, tc.Minutes, tc.Seconds, (int)tc.FrameFraction).Frame);
        }

        [Fact]
        public void ComparesAcrossRatesByTime()
        {
            var pal = new TimecodeGenerator(25, false).Generate(0, 0, 1, 0);
            var ntsc = new TimecodeGenerator(30, false).Generate(0, 0, 1, 0);
            Assert.True(pal == ntsc);
            Assert.True(pal < ntsc.AddFrames(1));
            Assert.True(pal.AddFrames(1) > pal);
        }
    }
}
