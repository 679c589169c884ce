namespace Lanrilin.Magma.Playout.Core.VideoDevices
{
    /// <summary>
    /// Defines an object capable of playback into video clip.
    /// </summary>
    public interface IVideoPlayerBasic : IVideoDevice
    {
        /// <summary>
        /// Plays this instance.
        /// </summary>
        void Play();

        /// <summary>
        /// Stops this instance.
        /// </summary>
        void Stop();

        /// <summary>
        /// Pauses this instance.
        /// </summary>
        void Pause();

        /// <summary>
        /// Fasts forward this instance.
        /// </summary>
        void FastForward();

        /// <summary>
        /// Rewinds this instance.
        /// </summary>
        void Rewind();
    }
}
