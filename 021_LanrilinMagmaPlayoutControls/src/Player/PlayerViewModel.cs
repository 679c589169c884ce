using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using Lanrilin.Magma.Playout.Core.VideoDevices;
using MvvmFoundation.Wpf;

namespace Lanrilin.Magma.Playout.Controls.Player
{
    /// <summary>
    /// Screen model of the video player panel: one PlayerComponentViewModel per video device. The
    /// shell calls the Video...Executed/CanExecute methods by command name. A command acts on the
    /// component given as its parameter, else on the first player (transport, clips, sync) or the
    /// first recorder (recording, marks, saving clips).
    /// </summary>
    public class PlayerViewModel : ObservableObject
    {
        private StateChildWindowType m_saveClipViewState = StateChildWindowType.Closed;
        private StateChildWindowType m_goToViewState = StateChildWindowType.Closed;
        private string m_clipID;
        private string m_clipDescription;
        private string m_goToTime;

        public PlayerViewModel(List<IVideoDevice> videoDevices)
        {
            Components = new ObservableCollection<PlayerComponentViewModel>(
                (videoDevices ?? new List<IVideoDevice>()).Select(device => new PlayerComponentViewModel(device)));
        }

        public ObservableCollection<PlayerComponentViewModel> Components { get; private set; }

        private PlayerComponentViewModel Player => Components.FirstOrDefault(c => c.IsVideoPlayout);

        private PlayerComponentViewModel Recorder => Components.FirstOrDefault(c => c.IsVideoRecorder);

        public StateChildWindowType SaveClipViewState
        {
            get { return m_saveClipViewState; }
            set { m_saveClipViewState = value; RaisePropertyChanged("SaveClipViewState"); }
        }

        public StateChildWindowType GoToViewState
        {
            get { return m_goToViewState; }
            set { m_goToViewState = value; RaisePropertyChanged("GoToViewState"); }
        }

        /// <summary>
        /// Id and name under which the save clip view stores the marked clip.
        /// </summary>
        public string ClipID
        {
            get { return m_clipID; }
            set { m_clipID = value; RaisePropertyChanged("ClipID"); }
        }

        public string ClipDescription
        {
            get { return m_clipDescription; }
            set { m_clipDescription = value; RaisePropertyChanged("ClipDescription"); }
        }

        /// <summary>
        /// Time typed in the go-to view, in the form the player shows ("hh:mm:ss.ff").
        /// </summary>
        public string GoToTime
        {
            get { return m_goToTime; }
            set { m_goToTime = value; RaisePropertyChanged("GoToTime"); }
        }

        public void AddClip(string videoID, string videoDescription, bool autoSelect)
        {
            Player?.AddClip(videoID, videoDescription, autoSelect);
        }

        public long SetSyncTime(DateTime? externalTimeUTC)
        {
            return Player?.SetSyncTime(externalTimeUTC) ?? 0;
        }

        public void SetSyncOffset(long frames)
        {
            Player?.SetSyncOffset(frames);
        }

        private static PlayerComponentViewModel Target(object parameter, PlayerComponentViewModel fallback)
        {
            return parameter as PlayerComponentViewModel ?? fallback;
        }

        #region Transport
        public void VideoPlayExecuted(object sender, ExecutedRoutedEventArgs e) => Target(e.Parameter, Player)?.Play();
        public void VideoPlayCanExecute(object sender, CanExecuteRoutedEventArgs e) => e.CanExecute = Target(e.Parameter, Player)?.PlayCanExecute ?? false;

        public void VideoPauseExecuted(object sender, ExecutedRoutedEventArgs e) => Target(e.Parameter, Player)?.Pause();
        public void VideoPauseCanExecute(object sender, CanExecuteRoutedEventArgs e) => e.CanExecute = Target(e.Parameter, Player)?.PauseCanExecute ?? false;

        public void VideoFastForwardExecuted(object sender, ExecutedRoutedEventArgs e) => Target(e.Parameter, Player)?.FastForward();
        public void VideoFastForwardCanExecute(object sender, CanExecuteRoutedEventArgs e) => e.CanExecute = Target(e.Parameter, Player)?.FastForwardCanExecute ?? false;

        public void VideoRewindExecuted(object sender, ExecutedRoutedEventArgs e) => Target(e.Parameter, Player)?.Rewind();
        public void VideoRewindCanExecute(object sender, CanExecuteRoutedEventArgs e) => e.CanExecute = Target(e.Parameter, Player)?.RewindCanExecute ?? false;

        public void VideoGoLiveExecuted(object sender, ExecutedRoutedEventArgs e) => Target(e.Parameter, Player)?.GoLive();
        public void VideoGoliveExecuted(object sender, ExecutedRoutedEventArgs e) => Target(e.Parameter, Player)?.GoLive();

        // Jog and shuttle take their value (frames, speed) as the parameter, as the jog/shuttle
        // device sends it.
        public void VideoJogExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            if (e.Parameter is int frames)
                Player?.Jog(frames);
        }

        public void VideoShuttleExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            if (e.Parameter is int speed)
                Player?.Shuttle(speed);
        }

        public void VideoJumpExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            Player?.Jump(e.Parameter as string ?? GoToTime);
            GoToViewState = StateChildWindowType.Closed;
        }

        /// <summary>
        /// Loads the clip whose id is the parameter, else the clip selected in the player.
        /// </summary>
        public void VideoLoadExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            var player = Player;
            player?.LoadVideo(e.Parameter as string ?? player.SelectedClip?.VideoID);
        }
        #endregion

        #region Recording
        public void VideoRecordExecuted(object sender, ExecutedRoutedEventArgs e) => Target(e.Parameter, Recorder)?.Rec();
        public void VideoStopExecuted(object sender, ExecutedRoutedEventArgs e) => Target(e.Parameter, Recorder)?.Stop();

        public void VideoSetCueInExecuted(object sender, ExecutedRoutedEventArgs e) => Target(e.Parameter, Recorder)?.SetCueIn();
        public void VideoSetCueOutExecuted(object sender, ExecutedRoutedEventArgs e) => Target(e.Parameter, Recorder)?.SetCueOut();
        public void VideoPresetCueInExecuted(object sender, ExecutedRoutedEventArgs e) => Target(e.Parameter, Recorder)?.PresetCueIn();
        public void VideoPresetCueOutExecuted(object sender, ExecutedRoutedEventArgs e) => Target(e.Parameter, Recorder)?.PresetCueOut();

        public void VideoSaveExecuted(object sender, ExecutedRoutedEventArgs e) => SaveClip(false);
        public void VideoSaveAndLoadExecuted(object sender, ExecutedRoutedEventArgs e) => SaveClip(true);

        /// <summary>
        /// The recorder stores the marked clip under ClipID; the player lists it and, for Save and
        /// Load, loads it.
        /// </summary>
        private void SaveClip(bool load)
        {
            var recorder = Recorder;
            if (recorder == null || string.IsNullOrWhiteSpace(ClipID))
                return;

            recorder.Save(ClipID, ClipDescription);
            AddClip(ClipID, ClipDescription, load);
            SaveClipViewState = StateChildWindowType.Closed;
        }
        #endregion

        #region Child views
        /// <summary>
        /// Opens the save clip view with the recorder's first free clip id, or closes it.
        /// </summary>
        public void OpenSaveClipViewExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            if (SaveClipViewState == StateChildWindowType.Open)
            {
                SaveClipViewState = StateChildWindowType.Closed;
                return;
            }

            ClipID = Recorder?._videoDevice.GetVideoContainer()?.GetAvailableVideoID();
            ClipDescription = string.Empty;
            SaveClipViewState = StateChildWindowType.Open;
        }

        public void OpenGoToViewExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            if (GoToViewState == StateChildWindowType.Open)
            {
                GoToViewState = StateChildWindowType.Closed;
                return;
            }

            GoToTime = Player?.Time;
            GoToViewState = StateChildWindowType.Open;
        }
        #endregion
    }
}
