/*
 * Represents a video timecode as a running frame count tied to an integer frame rate and a
 * drop-frame flag, and converts it to and from hh:mm:ss.ff labels, TimeSpan values and ticks.
 * Going out, the stored count gets the skipped drop-frame labels added back before it is split
 * into hours, minutes, seconds and frames. Coming in, a label is flattened to frames at the
 * nominal rate and the skipped labels are subtracted. Comparisons use raw frames when both values
 * share rate and drop flag, and ticks otherwise. TimecodeGenerator fixes one rate and drop flag
 * and builds values in it.
 */
using System;

namespace Lanrilin.Magma.Common.Timecode
{
    public struct Timecode : IComparable<Timecode>, IEquatable<Timecode>
    {
        /// <summary>
        /// Count of frames actually played from zero, not the label number; under drop frame the
        /// label runs ahead of it.
        /// </summary>
        readonly long _frame;
        /// <summary>
        /// Must be nonzero: the default struct value holds 0, and every conversion divides by it.
        /// </summary>
        readonly int _frameRate;
        readonly bool _hasDropFrames;

        public int FrameRate => _frameRate;
        public bool HasDropFrames => _hasDropFrames;
        public long Frame => _frame;

        /// <summary>
        /// Each of these getters reruns the full conversion, including the drop-frame count.
        /// </summary>
        public int Hours => ToTimeSpanWithFraction().Item1.Hours;
        public int Minutes => ToTimeSpanWithFraction().Item1.Minutes;
        public int Seconds => ToTimeSpanWithFraction().Item1.Seconds;
        public long FrameFraction => ToTimeSpanWithFraction().Item2;

        public Timecode(int frameRate, bool hasDropFrames, long frame)
        {
            _frameRate = frameRate;
            _hasDropFrames = hasDropFrames;
            _frame = frame;
        }

        /// <summary>
        /// Takes a label, not an elapsed time: the TimeSpan's hours, minutes and seconds plus
        /// framefraction are turned into a frame count by GetFrameFromTimeWithFrameFraction.
        /// </summary>
        public Timecode(int frameRate, bool hasDropFrames, TimeSpan time, int framefraction)
            : this(frameRate,
                   hasDropFrames,
                   GetFrameFromTimeWithFrameFraction(time, framefraction, frameRate, hasDropFrames))
        {
        }

        public Tuple<TimeSpan, int> ToTimeSpanWithFraction()
        {
            var frames = _frame;
            if (_hasDropFrames)
            {
                // Adds back the labels skipped so far, so frames becomes the label number, which
                // then splits at the nominal rate. At 30 fps, frame 1800 gains 2 and becomes 1802,
                // shown as 00:01:00.02.
                frames += GetNumberOfDropFrames(frames, _frameRate);
            }

            var hours   = (int) (frames / (3600 * _frameRate));
            var minutes = (int) (frames % (3600 * _frameRate) / (60 * _frameRate));
            var seconds = (int) (frames % (60 * _frameRate) / _frameRate);

            var framesFraction = (int) (frames % _frameRate);

            return new Tuple<TimeSpan, int>(new TimeSpan(hours, minutes, seconds), framesFraction);
        }

        public TimeSpan ToTimeSpanWithMilliseconds()
        {
            var (time, framesFraction) = ToTimeSpanWithFraction();

            // The frame remainder is scaled to milliseconds and rounded; at 30 fps, 15 frames give
            // 500 ms and 1 frame gives 33 ms.
            var milliseconds = (int) Math.Round(framesFraction * 1000d / _frameRate, 0);
            time = new TimeSpan(0, time.Hours, time.Minutes, time.Seconds, milliseconds);

            return time;
        }

        public long ToTicks()
        {
            var (time, framesFraction) = ToTimeSpanWithFraction();

            // Same scaling in 100 ns ticks; the remainder is below the frame rate, so the result
            // stays under ten million and fits the int. One frame at 30 fps gives 333333.
            var ticks = (int) Math.Round(framesFraction * 10000000d / _frameRate, 0);

            return time.Ticks + ticks;
        }

        public TimeSpan ToTimespanWithTicks()
        {
            return new TimeSpan(ToTicks());
        }

        public override string ToString()
        {
            var (time, framesFraction) = ToTimeSpanWithFraction();
            // Frames are printed as two digits after a dot, for example 00:01:00.02.
            return time.ToString(@"hh\:mm\:ss") + "." + framesFraction.ToString("00");
        }

        public Timecode AddFrames(long frames)
        {
            return new Timecode(FrameRate,HasDropFrames, Frame + frames);
        }

        public static long GetNumberOfDropFrames(long frames, int frameRate)
        {
            // Maps a played frame count to how many labels drop-frame numbering has skipped: two
            // per minute except every tenth minute. At 30 fps a full minute has 1800 frames, a
            // dropping minute 1798, and ten minutes 17982.
            var   framesIn1Minute         = 60 * frameRate;
            var   numberOfFramesDropped   = framesIn1Minute - 2L;
            var   framesIn10Minutes       = framesIn1Minute + 9L * numberOfFramesDropped;
            var   modFrameCountBy10Minute = frames % framesIn10Minutes;
            // Frames past the first, non-dropping minute of the current ten-minute block.
            var   restFrameCount          = modFrameCountBy10Minute < framesIn1Minute ? 0 : modFrameCountBy10Minute - framesIn1Minute;
            var   dropFrameBlocks         = frames         / framesIn10Minutes;
            // Two per complete dropping minute in that rest, plus 18 per whole ten-minute block
            // below. For frames 17982 the block count is 1 and the mod is 0, giving 18, so the
            // label is 18000, or 00:10:00.00.
            var   dropFrames              = restFrameCount / numberOfFramesDropped * 2;

            if (modFrameCountBy10Minute >= framesIn1Minute) // The first Minutes never drop frames...
                                                            // ...so add 2 for the first 1-Minute boundary.
                dropFrames += 2;

            return dropFrames + dropFrameBlocks * 18;
        }

        /// <summary>
        /// Counts labels skipped before a given label: two for each minute not divisible by ten.
        /// For 00:02:00.02, minute 1 gives 2 and minute 2 gives 2 more, total 4, and 3602 − 4 =
        /// 3598 frames.
        /// </summary>
        public static long GetNumberOfDropFrames(int hours, int minutes, int seconds, int frames)
        {
            var   totalMinutes = hours * 60 + minutes;
            var   tenMinutes    = totalMinutes / 10;
            var   restMinutes   = totalMinutes % 10;
            var   totalDropped =
                (tenMinutes * 9 + Math.Max(0,
                                           restMinutes
                                           - 1)) * 2; // the first minute is not dropped, so remove 1 for all minutes but the first
            bool  isDroppingPartialMinute = restMinutes > 0; // the second  minute of the group is dropped on the first
            bool  isDroppingNextSecond =
                seconds == 0; // if we are dropping and the next second is 00 drop this but not next

            if (isDroppingPartialMinute)
            {
                if (isDroppingNextSecond)
                {
                    // Labels .00 and .01 of a dropping minute add only 0 or 1 here, so
                    // 00:01:00.00, 00:01:00.01 and 00:01:00.02 all resolve to frame 1800.
                    totalDropped += Math.Min(frames, 2); //so we drop min between 2 and the frameCount we have
                }
                else
                {
                    totalDropped += 2; //always drop
                }
            }

            return totalDropped;
        }

        public static long GetFrameFromTimeWithFrameFraction(TimeSpan time,
                                                             int      framefraction,
                                                             int      frameRate,
                                                             bool     hasDropFrames)
        {
            long frames = 0;
            frames += framefraction;
            // The long cast keeps the hour product in 64-bit arithmetic.
            frames += (long) time.Hours * (3600 * frameRate);
            frames += time.Minutes * (60   * frameRate);
            frames += time.Seconds * frameRate;

            if (hasDropFrames)
            {
                // The label-based overload is used here because the components are still label
                // values, not a played frame count.
                frames -= GetNumberOfDropFrames(time.Hours, time.Minutes, time.Seconds, framefraction);
            }

            return frames;
        }

        public static long GetFrameFromTimeWithMilliseconds(TimeSpan time, int frameRate, bool hasDropFrames)
        {
            // Milliseconds round to the nearest frame with Math.Round's default to-even rounding;
            // 500 ms at 30 fps gives 15. 990 ms gives 30, which carries into the next second
            // through the sum.
            var framefraction = (int) Math.Round((double) time.Milliseconds * frameRate / 1000d, 0);

            return GetFrameFromTimeWithFrameFraction(time, framefraction, frameRate, hasDropFrames);
        }

        public static bool AreUsingSameReferenceSystem(Timecode operand1, Timecode operand2)
        {
            return operand1.FrameRate == operand2.FrameRate && operand1.HasDropFrames == operand2.HasDropFrames;
        }

        public static long ConvertFromTicksToFrame(long ticks, int frameRate, bool hasDropFrames)
        {
            var timespan = new TimeSpan(ticks);
            // Only the sub-second ticks become a frame fraction; whole seconds come from the
            // TimeSpan components.
            var framefraction = (int) Math.Round((double) (timespan.Ticks % TimeSpan.TicksPerSecond) * frameRate / TimeSpan.TicksPerSecond, 0);

            return GetFrameFromTimeWithFrameFraction(timespan, framefraction, frameRate, hasDropFrames);
        }

        public static long ConvertFromFrameToTicks(long frame, int frameRate, bool hasDropFrames)
        {
            if (hasDropFrames)
            {
                frame += GetNumberOfDropFrames(frame, frameRate);
            }

            // Truncating division, unlike ToTicks, which rounds only the remainder. Both measure
            // the label at the nominal rate; frame 1 at 30 fps gives 333333 either way.
            return frame * 10000000L / frameRate;
        }

        #region IComparable

        public int CompareTo(Timecode other)
        {
            // Values with a different rate or drop flag compare by ticks, so equal label times
            // count as equal across systems.
            if (!AreUsingSameReferenceSystem(this, other))
            {
                return ToTicks().CompareTo(other.ToTicks());
            }

            return _frame.CompareTo(other._frame);
        }

        #endregion

        #region IEquatable

        public bool Equals(Timecode other)
        {
            // Equality follows CompareTo, so it can hold between values with different frame
            // rates.
            return CompareTo(other) == 0;
        }

        #endregion


        public static bool operator >(Timecode operand1, Timecode operand2)
        {
            return operand1.CompareTo(operand2) == 1;
        }

        public static bool operator <(Timecode operand1, Timecode operand2)
        {
            return operand1.CompareTo(operand2) == -1;
        }

        public static bool operator >=(Timecode operand1, Timecode operand2)
        {
            return operand1.CompareTo(operand2) >= 0;
        }

        public static bool operator <=(Timecode operand1, Timecode operand2)
        {
            return operand1.CompareTo(operand2) <= 0;
        }

        public static bool operator ==(Timecode operand1, Timecode operand2)
        {
            return operand1.CompareTo(operand2) == 0;
        }

        public static bool operator !=(Timecode operand1, Timecode operand2)
        {
            return operand1.CompareTo(operand2) != 0;
        }
    }

    public class TimecodeGenerator
    {
        public int FrameRate { get; }
        public bool HasDropFrames { get; }

        public TimecodeGenerator(int frameRate, bool hasDropFrames)
        {
            FrameRate     = frameRate;
            HasDropFrames = hasDropFrames;
        }

        public Timecode GenerateFromFrame(long frame)
        {
            return new Timecode(FrameRate, HasDropFrames, frame);
        }

        public Timecode Generate(TimeSpan timespan)
        {
            // The TimeSpan is read as a label: its milliseconds round to a frame fraction before
            // the drop-frame correction.
            long frame = Timecode.GetFrameFromTimeWithMilliseconds(timespan, FrameRate, HasDropFrames);

            return GenerateFromFrame(frame);
        }

        public Timecode Generate(int hours, int minutes, int seconds, int frameFraction)
        {
            return new Timecode(FrameRate, HasDropFrames, new TimeSpan(hours, minutes, seconds), frameFraction);
        }

        /// <summary>
        /// Frame 0 reads as 00:00:00.00 in either mode.
        /// </summary>
        public Timecode Zero()
        {
            return GenerateFromFrame(0);
        }
    }
}
