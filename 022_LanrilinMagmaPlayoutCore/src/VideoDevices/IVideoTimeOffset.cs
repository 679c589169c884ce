// ReSharper disable once CheckNamespace

namespace Lanrilin.Magma.Playout.Core.VideoDevices
{
    /// <summary>
    /// Defines an object capable of synching video frame and offset time.
    /// </summary>
    public interface IVideoTimeOffset
    {
        /// <summary>
        /// Gets or sets the time offset.
        /// </summary>
        /// <value>The time offset.</value>
        long TimeOffset { get; set; }

        /// <summary>
        /// Occurs when [time offset changed].
        /// </summary>
        event VideoEventHandler TimeOffsetChanged;

        /// <summary>
        /// Gets the frame of the current unadapted absolute video.
        /// </summary>
        /// <value>The frame unadapted.</value>
        long CurrentUnadaptedAbsoluteVideoFrame { get; }

    }
}
