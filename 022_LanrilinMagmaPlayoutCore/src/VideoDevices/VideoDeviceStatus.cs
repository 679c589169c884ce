// ReSharper disable once CheckNamespace
namespace Lanrilin.Magma.Playout.Core.VideoDevices
{
    /// <summary>
    /// Gets the state of current video device.
    /// </summary>
    public enum VideoDeviceStatus
    {
        /// <summary>
        /// Video is paused.
        /// </summary>
        Paused,

        /// <summary>
        /// Video is playing.
        /// </summary>
        Playing,

        /// <summary>
        /// Video is shuttling forward.
        /// </summary>
        ShuttleFore,

        /// <summary>
        /// Video is shuttling backword.
        /// </summary>
        ShuttleBack,

        /// <summary>
        /// Video is fast forwarding.
        /// </summary>
        FastForward,

        /// <summary>
        /// Video is rewinding.
        /// </summary>
        Rewind,

        /// <summary>
        /// Video is warping.
        /// </summary>
        Warp,

        /// <summary>
        /// Recorder is recording into video.
        /// </summary>
        Recording,

        /// <summary>
        /// Video is stopped.
        /// </summary>
        Stopped,

        /// <summary>
        /// Media is ejected.
        /// </summary>
        Eject,

        /// <summary>
        /// Status not known yet.
        /// </summary>
        Unknown,

        /// <summary>
        /// Recorder is idle.
        /// </summary>
        Idle
    }
}
