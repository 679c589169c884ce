/*
 * Declares video transport, cue-mark, clip load/save and view-opening commands as static WPF
 * routed UI commands and exposes them together through List. As in Commands, the static
 * constructor assigns every property before it builds List. That way List is complete on first
 * read and holds the commands in the order they are written.
 */
using System.Collections.Generic;
using System.Windows.Input;

namespace Lanrilin.Magma.Playout.Controls
{
    public class CommandsVideo
    {
        /// <summary>
        /// Typed as IEnumerable&lt;RoutedCommand&gt; but filled with a List&lt;RoutedUICommand&gt;.
        /// The assignment compiles because IEnumerable&lt;T&gt; is covariant and RoutedUICommand
        /// derives from RoutedCommand. A caller must cast an item back to RoutedUICommand to read
        /// its Text.
        /// </summary>
        public static IEnumerable<RoutedCommand> List { get; private set; }

        public static RoutedUICommand VideoPlay { get; private set; }
        public static RoutedUICommand VideoStop { get; private set; }
        public static RoutedUICommand VideoPause { get; private set; }
        public static RoutedUICommand VideoFastForward { get; private set; }
        public static RoutedUICommand VideoRewind { get; private set; }
        public static RoutedUICommand VideoJog { get; private set; }
        public static RoutedUICommand VideoShuttle { get; private set; }
        public static RoutedUICommand VideoGoLive { get; private set; }
        public static RoutedUICommand VideoJump { get; private set; }
        public static RoutedUICommand VideoRecord { get; private set; }

        /// <summary>
        /// The Set and Preset cue variants are four separate command objects, shown as "Mark IN",
        /// "Mark OUT", "Preset Mark IN" and "Preset Mark OUT".
        /// </summary>
        public static RoutedUICommand VideoSetCueIn { get; private set; }
        public static RoutedUICommand VideoSetCueOut { get; private set; }
        public static RoutedUICommand VideoPresetCueIn { get; private set; }
        public static RoutedUICommand VideoPresetCueOut { get; private set; }

        public static RoutedUICommand VideoLoad { get; private set; }
        public static RoutedUICommand VideoSave { get; private set; }
        public static RoutedUICommand VideoSaveAndLoad { get; private set; }
        public static RoutedUICommand VideoGolive { get; private set; }

        public static RoutedUICommand OpenSaveClipView { get; private set; }
        public static RoutedUICommand OpenGoToView { get; private set; }

        static CommandsVideo()
        {
            VideoPlay = new RoutedUICommand("Play", "VideoPlay", typeof(Commands));
            VideoStop = new RoutedUICommand("Stop", "VideoStop", typeof(Commands));
            VideoPause = new RoutedUICommand("Pause", "VideoPause", typeof(Commands));
            // The fast-forward command has the abbreviated text "FFWD", while its name stays
            // "VideoFastForward".
            VideoFastForward = new RoutedUICommand("FFWD", "VideoFastForward", typeof(Commands));
            VideoRewind = new RoutedUICommand("Rewind", "VideoRewind", typeof(Commands));
            VideoJog = new RoutedUICommand("Jog", "VideoJog", typeof(Commands));
            VideoShuttle = new RoutedUICommand("Shuttle", "VideoShuttle", typeof(Commands));
            VideoGoLive = new RoutedUICommand("Go Live", "VideoGoLive", typeof(Commands));
            VideoJump = new RoutedUICommand("Jump", "VideoJump", typeof(Commands));
            VideoRecord = new RoutedUICommand("Record", "VideoRecord", typeof(Commands));

            VideoSetCueIn = new RoutedUICommand("Mark IN", "VideoSetCueIn", typeof(Commands));
            VideoSetCueOut = new RoutedUICommand("Mark OUT", "VideoSetCueOut", typeof(Commands));
            VideoPresetCueIn = new RoutedUICommand("Preset Mark IN", "VideoPresetCueIn", typeof(Commands));
            VideoPresetCueOut = new RoutedUICommand("Preset Mark OUT", "VideoPresetCueOut", typeof(Commands));

            VideoLoad = new RoutedUICommand("Load Video", "VideoLoad", typeof(Commands));
            VideoSave = new RoutedUICommand("Save Video", "VideoSave", typeof(Commands));
            VideoSaveAndLoad = new RoutedUICommand("Save & Load Video", "VideoSaveAndLoad", typeof(Commands));
            VideoGolive = new RoutedUICommand("Go live", "VideoGolive", typeof(Commands));

            OpenSaveClipView = new RoutedUICommand("Open Save Clip View", "OpenSaveClipView", typeof(Commands));
            OpenGoToView = new RoutedUICommand("Open GoTo View", "OpenGoToView", typeof(Commands));

            // Built only after every property above is assigned. The blank lines inside the
            // initializer just group the entries and do not affect their order.
            List = new List<RoutedUICommand>()
            {
                VideoPlay,
                VideoStop,
                VideoPause,
                VideoFastForward,
                VideoRewind,
                VideoJog,
                VideoShuttle,
                VideoGoLive,
                VideoJump,
                VideoRecord,
                VideoSetCueIn,
                VideoSetCueOut,
                VideoPresetCueIn,
                VideoPresetCueOut,

                VideoLoad,
                VideoSave,
                VideoSaveAndLoad,
				VideoGolive,

                OpenSaveClipView,
                OpenGoToView
            };
        }
    }
}
