using System.Collections.Generic;

// ReSharper disable once CheckNamespace
namespace Lanrilin.Magma.Playout.Core.VideoDevices
{
    /// <summary>
    /// Defines an object capable of handling video container.
    /// </summary>
    public interface IVideoContainer
    {
        /// <summary>
        /// Occurs when a video is added to video list.
        /// </summary>
        event VideoEventHandler<VideoAddedEventArgs> VideoAdded;

        /// <summary>
        /// Loads video.
        /// </summary>
        /// <param name="videoID">The VideoID to load in the Player.</param>
        void LoadVideo(string videoID);

        /// <summary>
        /// Gets the loaded video.
        /// </summary>
        /// <returns>The loaded VideoID in the Player.</returns>
        string GetLoadedVideo();

        /// <summary>
        /// Presets the video.
        /// </summary>
        /// <param name="videoID">The VideoID.</param>
        void PresetVideoID(string videoID);

        /// <summary>
        /// Saves the video.
        /// </summary>
        /// <param name="videoID">The VideoID.</param>
        void SaveVideo(string videoID);

        /// <summary>
        /// Sets the name of the video.
        /// </summary>
        /// <param name="videoID">The VideoID.</param>
        /// <param name="videoName">Name of the video.</param>
        void SetVideoName(string videoID, string videoName);

        /// <summary>
        /// Builds the video list.
        /// </summary>
        /// <param name="millisecondsTimeout">The milliseconds timeout.</param>
        /// <returns>Return true if the video list is correctly built &lt;Otherwise, returns false.</returns>
        bool BuildVideoList(int millisecondsTimeout);

        /// <summary>
        /// Builds the video list exclusive.
        /// </summary>
        /// <param name="millisecondsTimeout">The milliseconds timeout.</param>
        /// <returns>Return true if the video list exclusive is correctly built.&lt;Otherwise, returns false.</returns>
        bool BuildVideoListExclusive(int millisecondsTimeout);

        /// <summary>
        /// Calculates what is the first available VideoID starting from the last one.
        /// </summary>
        /// <returns>The first VideoID available.</returns>
        string GetAvailableVideoID();

        /// <summary>
        /// Gets the list of the video
        /// </summary>
        /// <returns>>Return the list of the videos.</returns>
        IList<VideoClip> GetVideoList();

        /// <summary>
        /// Add a new video to the recommended videos list
        /// </summary>
        /// <param name="videoClip">The VideoClip to add.</param>
        void AddVideo(VideoClip videoClip);
    }
}
