using Lanrilin.Magma.Common.Timecode;

namespace Lanrilin.Magma.Playout.Core.VideoDevices
{
    /// <summary>
    /// Defines an object capable of acquiring the status of a playback video device.
    /// </summary>
    public interface IVideoPlayer : IVideoPlayerBasic
    {
        #region Properties
        /// <summary>
        /// Gets the player timecode.
        /// </summary>
        /// <value>The player timecode.</value>
        Timecode PlayerTimecode { get; }

        /// <summary>
        /// Gets the duration.
        /// </summary>
        /// <value>The duration.</value>
        Timecode Duration { get; }

        /// <summary>
        /// Gets the frame rate.
        /// </summary>
        /// <value>The frame rate.</value>
        int FrameRate { get; }

        /// <summary>
        /// Gets a value indicating whether has drop frames.
        /// </summary>
        /// <value><c>true</c> if has drop frames; otherwise, <c>false</c>.</value>
        bool HasDropFrames { get; }
        #endregion

        #region Events
        /// <summary>
        /// Occurs when timeCode object has changed.
        /// </summary>
        event VideoEventHandler<TimeCodeChangedEventArgs> TimeCodeChanged;
        /// <summary>
        /// Occurs when [duration changed].
        /// </summary>
        event VideoEventHandler<TimeCodeChangedEventArgs> DurationChanged;
        /// <summary>
        /// Occurs when [video loaded].
        /// </summary>
        event VideoEventHandler<VideoLoadedArgs> VideoLoaded;
        #endregion

        #region Methods
        /// <summary>
        /// Sets the speed of the video playing.
        /// </summary>
        /// <param name="speedfactor">The new speed factor.</param>
        void SetPlaySpeed(float speedfactor);
        /// <summary>
        /// Plays the video continuously and pauses it at defined frame.
        /// </summary>
        /// <param name="frame">The frame to pause at.</param>
        void PauseAtFrame(long frame);
        /// <summary>
        /// Warps into video at current speed shown.
        /// </summary>
        void Warp();
        /// <summary>
        /// Jogs into the video.
        /// </summary>
        /// <param name="speed">The speed.</param>
        void Jog(int speed);
        /// <summary>
        /// Shuttles into the video.
        /// </summary>
        /// <param name="speed">The speed.</param>
        void Shuttle(int speed);
        /// <summary>
        /// Jumps to a specific frame.
        /// </summary>
        /// <param name="frame">The frame to jump to.</param>
        void Jump(long frame);
        /// <summary>
        /// Puts the TimeCode object relative to PlayOut.
        /// </summary>
        void GoLive();
        /// <summary>
        /// Determines whether this instance is active player.
        /// </summary>
        /// <returns><c>true</c> if this instance is active player; otherwise, <c>false</c>.</returns>
        bool IsActivePlayer();
        #endregion
    }
}
