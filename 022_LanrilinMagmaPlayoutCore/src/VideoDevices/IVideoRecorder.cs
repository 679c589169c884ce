using Lanrilin.Magma.Common.Timecode;

namespace Lanrilin.Magma.Playout.Core.VideoDevices
{
    /// <summary>
    /// Defines an object capable of recording into video clip.
    /// </summary>
    public interface IVideoRecorder : IVideoDevice
    {
        #region Properties
        /// <summary>
        /// Gets the recorder timecode.
        /// </summary>
        /// <value>The recorder timecode.</value>
        Timecode RecorderTimecode { get; }
        #endregion

        #region Methods
        /// <summary>
        /// Records this instance.
        /// </summary>
        void Record();

        /// <summary>
        /// Stops this instance.
        /// </summary>
        void Stop();

        /// <summary>
        /// Pauses this instance.
        /// </summary>
        void Pause();

        /// <summary>
        /// Sets the cue in this instance.
        /// </summary>
        void SetCueIn();

        /// <summary>
        /// Sets the cue out this instance.
        /// </summary>
        void SetCueOut();

        /// <summary>
        /// Presets the cue in this instance.
        /// </summary>
        /// <param name="timeCodeCueIn">The TimeCodeCueIn.</param>
        void PresetCueIn(long timeCodeCueIn);

        /// <summary>
        /// Presets the cue out this instance.
        /// </summary>
        /// <param name="timeCodeCueOut">The TimeCodeCueOut.</param>
        void PresetCueOut(long timeCodeCueOut);

        /// <summary>
        /// Determines whether this instance is active recorder.
        /// </summary>
        /// <returns><c>true</c> if this instance is active recorder; otherwise, <c>false</c></returns>
        bool IsActiveRecorder();
        #endregion
    }

}
