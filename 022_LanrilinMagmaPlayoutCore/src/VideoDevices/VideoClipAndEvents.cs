/*
 * Holds the event-argument types raised by video devices, the VideoClip description of a clip, and
 * extension methods that ask an IVideoDevice for the narrower interfaces it may implement. The Get
 * methods are plain as-casts, while the Is methods also ask the device whether it is the active
 * player or recorder.
 */
using System;
using Lanrilin.Magma.Common.Timecode;
using Lanrilin.Magma.Playout.Core.VideoDevices;

namespace Lanrilin.Magma.Playout.Core.VideoDevices
{
    public class VideoAddedEventArgs : EventArgs
    {
        public string VideoID { get; private set; }

        public VideoAddedEventArgs(string videoID)
        {
            VideoID = videoID;
        }
    }

    public class TimeCodeChangedEventArgs : EventArgs
    {
        public Timecode TimeCode { get; private set; }

        public TimeCodeChangedEventArgs(Timecode timeCode)
        {
            TimeCode = timeCode;
        }
    }

    public class VideoLoadedArgs : EventArgs
    {
        public string VideoID { get; private set; }

        public VideoLoadedArgs(string videoID)
        {
            VideoID = videoID;
        }
    }

    public class VideoClip
    {
        /// <summary>
        /// Optional arguments fall back to defaults: new VideoClip("clip01", "desc", false) gets
        /// VideoShortName "clip01" and VideoFolderID as an empty string, so neither is null unless
        /// set later.
        /// </summary>
        public VideoClip(string videoID, string videoDescription, bool isLive, string videoShortName = null, string videoFolderID = null)
        {
            if (videoShortName == null)
                videoShortName = videoID;

            if (videoFolderID == null)
                videoFolderID = String.Empty;

            VideoID = videoID;
            VideoDescription = videoDescription;
            IsLive = isLive;

            VideoShortName = videoShortName;
            VideoFolderID = videoFolderID;
        }

        public string VideoID { get; set; }
        public bool IsLive { get; set; }
        public string VideoShortName { get; set; }
        public string VideoDescription { get; set; }
        public string VideoFolderID { get; set; }


        public override string ToString()
        {
            // Returns only VideoID, so the description and folder do not appear.
            return VideoID;
        }

    }

    public static class VideoExtensionMethods
    {
        /// <summary>
        /// Builds a new generator from the player's current FrameRate and HasDropFrames on each
        /// call, so an earlier generator does not pick up later changes to them.
        /// </summary>
        public static TimecodeGenerator GetTimecodeGenerator(this IVideoPlayer me)
        {
            return new TimecodeGenerator(me.FrameRate, me.HasDropFrames);
        }

        /// <summary>
        /// Each Get method returns null when the device does not implement the interface, and also
        /// when me is null.
        /// </summary>
        public static IVideoPlayerBasic GetVideoPlayerBasic(this IVideoDevice me)
        {
            return me as IVideoPlayerBasic;
        }


        public static IVideoPlayer GetVideoPlayer(this IVideoDevice me)
        {
            return me as IVideoPlayer;
        }
        public static bool IsVideoPlayer(this IVideoDevice me)
        {
            // False when the device is not an IVideoPlayer; otherwise IsActivePlayer decides, so a
            // player that is not active also yields false.
            if (!(me is IVideoPlayer))
            {
                return false;
            }
            IVideoPlayer player = (IVideoPlayer)me;
            return player.IsActivePlayer();
        }

        public static IVideoRecorder GetVideoRecorder(this IVideoDevice me)
        {
            return me as IVideoRecorder;
        }
        /// <summary>
        /// Same rule for recorders, using IsActiveRecorder.
        /// </summary>
        public static bool IsVideoRecorder(this IVideoDevice me)
        {
            if (!(me is IVideoRecorder))
            {
                return false;
            }
            IVideoRecorder recorder = (IVideoRecorder)me;
            return recorder.IsActiveRecorder();
        }


        public static IVideoProxy GetVideoProxy(this IVideoDevice me)
        {
            return me as IVideoProxy;
        }

        public static IVideoTimeOffset GetVideoTimeOffset(this IVideoDevice me)
        {
            return me as IVideoTimeOffset;
        }

        public static IVideoContainer GetVideoContainer(this IVideoDevice me)
        {
            return me as IVideoContainer;
        }
    }
}
