/*
 * Wraps one IVideoDevice for a WPF player or recorder panel: the constructor hooks the device's
 * player and container events, then opens it and starts operations, and Dispose unhooks them and
 * closes it. RefreshClipList fills a master list of device videos on a background task, drops the
 * cached folder, input and clip collections and raises their notifications, so their getters
 * rebuild them lazily from the master list, filtered by SelectedFolder and IsLive. Mark-in and
 * mark-out strings are parsed to frames by GetVideoFrame, which feeds the clip length, the
 * recorder cue points and Jump. SetSyncTime and SetSyncOffset store a frame offset on the player's
 * time offset engine, and Jump adds that offset.
 */
using MvvmFoundation.Wpf;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Lanrilin.Magma.Playout.Core.VideoDevices;
using System.Windows.Input;
using Lanrilin.Magma.Common.Timecode;

namespace Lanrilin.Magma.Playout.Controls.Player
{
    /// <summary>
    /// Device events arrive through the handlers at the end of the class and are turned into
    /// property notifications, so bindings re-read values such as Time, Duration, Status and
    /// SelectedClip.
    /// </summary>
    public class PlayerComponentViewModel : ObservableObject, IDisposable, IPlayerComponentViewModel
    {
        /// <summary>
        /// Milliseconds AddClip waits on a background thread before it selects a newly added clip
        /// on the UI dispatcher.
        /// </summary>
        private const int DELAY_SAVE_AND_LOAD = 1000;

        private VideoDeviceStatus status;
        private string _selectedFolder;
        private VideoClip _selectedClip;
        private string _cliplength;
        public IVideoDevice _videoDevice;
        public string _markInTime;
        public string _markOutTime;
        /// <summary>
        /// Master list of every video the device reported, both live inputs and clips; it stays
        /// null until the first refresh, and the folder, input and clip collections are caches
        /// derived from it.
        /// </summary>
        private List<VideoClip> _inputAndClipList;
        private ObservableCollection<string> _folderList;
        private ObservableCollection<VideoClip> _inputList;
        private ObservableCollection<VideoClip> _clipList;
        private string _syncInfo;

        private const string DEFAULT_TIME = "00:00:00.00";
        /// <summary>
        /// Clips added while this view model is alive; ClipList sorts these after the other clips.
        /// </summary>
        private List<VideoClip> _recentlyAddedClipList = new List<VideoClip>();
        /// <summary>
        /// Starts true, so an Idle status changes nothing until the value has been set to false,
        /// which stops the recorder.
        /// </summary>
        private bool _recorderStatus = true;
        private bool isLoadingClips = false;

        public string Title
        {
            get { return "[" + this._videoDevice.SerialPort + "] - " + this._videoDevice.TypeDevice; }
        }

        public string TypeDevice
        {
            get { return this._videoDevice.TypeDevice.ToLower(); }
        }

        public bool IsVideoRecorder
        {
            get
            {
                return this._videoDevice.IsVideoRecorder();
            }
        }

        public bool IsVideoPlayout
        {
            get
            {
                return this._videoDevice.IsVideoPlayer();
            }
        }

        /// <summary>
        /// Null-safe form of IsVideoRecorder, used during initialisation.
        /// </summary>
        public bool IsRecorder
        {
            get
            {
                if (this._videoDevice == null)
                {
                    return false;
                }
                return this._videoDevice.IsVideoRecorder();
            }
        }

        public VideoDeviceStatus Status
        {
            get
            {
                return status;
            }
            set
            {
                if (status != value)
                {
                    status = value;
                    this.RaisePropertyChanged("Status");
                }
            }
        }

        /// <summary>
        /// A new folder discards the cached input and clip collections, and the notifications make
        /// bindings read them again, so they are rebuilt with the new folder as filter.
        /// </summary>
        public string SelectedFolder
        {
            get { return this._selectedFolder; }
            set
            {
                if (this._selectedFolder != value)
                {
                    this._selectedFolder = value;
                    this.RaisePropertyChanged("SelectedFolder");
                    this._inputList = null;
                    this._clipList = null;
                    this.RaisePropertyChanged("InputList");
                    this.RaisePropertyChanged("ClipList");
                }
            }
        }

        /// <summary>
        /// A non-null clip is loaded on the device at once, and LoadVideo also refreshes
        /// SelectedInput; setting null only clears the selection.
        /// </summary>
        public VideoClip SelectedClip
        {
            get { return this._selectedClip; }
            set
            {
                if (this._selectedClip != value)
                {
                    this._selectedClip = value;
                    if (this._selectedClip != null)
                    {
                        this.LoadVideo(this._selectedClip.VideoID);
                    }
                    this.RaisePropertyChanged("SelectedClip");
                }
            }
        }

        /// <summary>
        /// The setter drives the recorder: true calls Record and false calls Stop, through
        /// SetRecorderStatus after the field is updated.
        /// </summary>
        public bool RecorderStatus
        {
            get
            {
                return this._recorderStatus;
            }
            set
            {
                if (this._recorderStatus != value)
                {
                    this._recorderStatus = value;
                    this.SetRecorderStatus();
                    this.RaisePropertyChanged("RecorderStatus");
                }
            }
        }

        public string Cliplength
        {
            get { return this._cliplength; }
            set
            {
                if (_cliplength != value)
                {
                    _cliplength = value;
                    this.RaisePropertyChanged("Cliplength");
                }
            }
        }

        /// <summary>
        /// The clip length is recomputed before MarkInTime itself is announced, so Cliplength is
        /// already current when bindings react.
        /// </summary>
        public string MarkInTime
        {
            get { return this._markInTime; }
            set
            {
                if (_markInTime != value)
                {
                    _markInTime = value;
                    this.CalculateClipLength();
                    this.RaisePropertyChanged("MarkInTime");
                }
            }
        }

        public string MarkOutTime
        {
            get { return this._markOutTime; }
            set
            {
                if (_markOutTime != value)
                {
                    _markOutTime = value;
                    this.CalculateClipLength();
                    this.RaisePropertyChanged("MarkOutTime");
                }
            }
        }
        /// <summary>
        /// Looks the device's currently loaded video ID up in the master list; gives null when
        /// nothing is loaded, the list is not built yet, or the ID is not in it.
        /// </summary>
        public VideoClip SelectedInput
        {
            get
            {
                VideoClip vc = null;
                var videoID = this._videoDevice.GetVideoContainer().GetLoadedVideo();
                if (videoID != null && this._inputAndClipList != null)
                {
                    vc = this._inputAndClipList.FirstOrDefault(x => x.VideoID == videoID);
                }
                return vc;
            }
        }

        /// <summary>
        /// On the first read the master list is null, so this starts a background refresh and
        /// returns null; the refresh later raises FolderList and the next read builds the cache.
        /// </summary>
        public ObservableCollection<string> FolderList
        {
            get
            {
                if (this._folderList == null)
                {
                    if (this._inputAndClipList == null)
                    {
                        this.RefreshClipList();
                    }
                    else
                    {
                        // Distinct folder IDs in sorted order, for example "B", "A", "B" gives
                        // "A", "B".
                        this._folderList = new ObservableCollection<string>(this._inputAndClipList
                                                                            .Select(x => x.VideoFolderID)
                                                                            .Distinct()
                                                                            .OrderBy(x => x));

                        // With no folder chosen, the first one is selected, and through the
                        // SelectedFolder setter this also drops the input and clip caches.
                        if (string.IsNullOrEmpty(this.SelectedFolder) && this._folderList.Count > 0)
                        {
                            this.SelectedFolder = this._folderList[0];
                        }
                    }
                }
                return this._folderList;
            }
        }

        /// <summary>
        /// Live entries of the selected folder; like FolderList it returns null and starts a
        /// refresh while the master list is missing.
        /// </summary>
        public ObservableCollection<VideoClip> InputList
        {
            get
            {
                if (this._inputList == null)
                {
                    if (this._inputAndClipList == null)
                    {
                        this.RefreshClipList();
                    }
                    else
                    {
                        this._inputList = new ObservableCollection<VideoClip>(this._inputAndClipList
                                                                              .Where(x => x.VideoFolderID == this.SelectedFolder
                                                                                     && x.IsLive));
                    }
                }
                return this._inputList;
            }
        }

        public ObservableCollection<VideoClip> ClipList
        {
            get
            {
                if (this._clipList == null)
                {
                    if (this._inputAndClipList == null)
                    {
                        this.RefreshClipList();
                    }
                    else
                    {
                        // Non-live entries of the selected folder. OrderBy on a bool puts false
                        // first and keeps the order within each group, so recently added clips
                        // come after all the others.
                        this._clipList = new ObservableCollection<VideoClip>(this._inputAndClipList
                                                                             .Where(x => x.VideoFolderID == this.SelectedFolder
                                                                                    && !x.IsLive)
                         .OrderBy(x => this._recentlyAddedClipList.Exists(y => y.VideoID == x.VideoID)));
                    }
                }
                return this._clipList;
            }
        }

        public string Time
        {
            get
            {
                // An empty or blank timecode string is shown as DEFAULT_TIME.
                var time = this._videoDevice.GetVideoPlayer().PlayerTimecode.ToString();
                if (string.IsNullOrWhiteSpace(time))
                {
                    time = DEFAULT_TIME;
                }
                return time;
            }
        }

        public string Duration
        {
            get
            {
                var time = this._videoDevice.GetVideoPlayer().Duration.ToString();
                if (string.IsNullOrWhiteSpace(time))
                {
                    time = DEFAULT_TIME;
                }
                return time;
            }
        }
        /// <summary>
        /// Valid means GetVideoFrame yields a frame of zero or more; an empty string gives -1 and
        /// is invalid.
        /// </summary>
        public bool MarkOutTimeValidation
        {
            get { return this.IsValidStringTime(MarkOutTime); }
        }

        public bool MarkInTimeValidation
        {
            get { return this.IsValidStringTime(MarkInTime); }
        }

        public string SyncInfo
        {
            get { return this._syncInfo; }
            set
            {
                if (this._syncInfo != value)
                {
                    this._syncInfo = value;
                    this.RaisePropertyChanged("SyncInfo");
                }
            }
        }
        public bool IsLoadingClips
        {
            get { return this.isLoadingClips; }
            // IsNotLoadingClips is derived from this flag, so both are announced together.
            set
            {
                if (value != this.isLoadingClips)
                {
                    this.isLoadingClips = value;
                    this.RaisePropertyChanged("IsLoadingClips");
                    this.RaisePropertyChanged("IsNotLoadingClips");
                }
            }
        }

        public bool IsNotLoadingClips { get { return !this.IsLoadingClips; } }

        /// <summary>
        /// Each transport action is disabled while the device is already in the state that action
        /// would cause; Pause is also disabled in Unknown, Stopped and Paused. StatusChanged asks
        /// bindings to re-read these values through RaiseCanExecute.
        /// </summary>
        public bool PlayCanExecute { get { return !(this.Status == VideoDeviceStatus.Playing); } }
        public bool PauseCanExecute { get { return !(this.Status == VideoDeviceStatus.Unknown || this.Status == VideoDeviceStatus.Stopped || this.Status == VideoDeviceStatus.Paused); } }
        public bool FastForwardCanExecute { get { return !(this.Status == VideoDeviceStatus.FastForward); } }
        public bool RewindCanExecute { get { return !(this.Status == VideoDeviceStatus.Rewind); } }

        private void RaiseCanExecute()
        {
            this.RaisePropertyChanged("PauseCanExecute");
            this.RaisePropertyChanged("PlayCanExecute");
            this.RaisePropertyChanged("RewindCanExecute");
            this.RaisePropertyChanged("FastForwardCanExecute");
        }
        private void SetRecorderStatus()
        {
            if (this.RecorderStatus)
            {
                this.Rec();
            }
            else
            {
                this.Stop();
            }
        }

        /// <summary>
        /// The device events are hooked and the device is opened before Time is first announced.
        /// </summary>
        public PlayerComponentViewModel(IVideoDevice videoDevice)
        {
            this._videoDevice = videoDevice;
            this.InitializeDriver();
            RaisePropertyChanged("Time");
        }

        /// <summary>
        /// Handlers are attached before Open and StartOperations, so events raised while the device
        /// starts reach this view model. Nothing happens without a device.
        /// </summary>
        private void InitializeDriver()
        {
            if (this._videoDevice != null)
            {
                this._videoDevice.GetVideoPlayer().TimeCodeChanged += new VideoEventHandler<TimeCodeChangedEventArgs>(this.PlayerViewModel_TimeCodeChanged);
                this._videoDevice.GetVideoPlayer().DurationChanged += new VideoEventHandler<TimeCodeChangedEventArgs>(this.PlayerViewModel_DurationChanged);
                this._videoDevice.GetVideoPlayer().VideoLoaded += new VideoEventHandler<VideoLoadedArgs>(this.PlayerViewModel_VideoLoaded);
                this._videoDevice.GetVideoPlayer().StatusChanged += new VideoEventHandler(this.PlayerViewModel_StatusChanged);
                this._videoDevice.GetVideoContainer().VideoAdded += new VideoEventHandler<VideoAddedEventArgs>(this.PlayerViewModel_VideoAdded);
                this._videoDevice.Open();
                this._videoDevice.StartOperations();
                if (this.IsRecorder)
                {
                    var videoID = _videoDevice.GetVideoContainer().GetLoadedVideo();
                    // Without a loaded video or a built clip cache, the selection is cleared
                    // through the field, with no notification and no load.
                    if(videoID == null || this._clipList == null)
                    {
                        this._selectedClip = null;
                        return;
                    }

                     this.SelectedClip = this._clipList.FirstOrDefault(x => x.VideoID == videoID);
                }
            }
        }

        public void Dispose()
        {
            this.DisposeDriver();
        }

        /// <summary>
        /// Removing a new delegate instance works because delegates compare equal by target and
        /// method, so each handler added in InitializeDriver is detached. Only VideoAdded is
        /// detached from the container.
        /// </summary>
        private void DisposeDriver()
        {
            if (this._videoDevice != null)
            {
                this._videoDevice.GetVideoContainer().VideoAdded -= new VideoEventHandler<VideoAddedEventArgs>(this.PlayerViewModel_VideoAdded);
                this._videoDevice.GetVideoPlayer().TimeCodeChanged -= new VideoEventHandler<TimeCodeChangedEventArgs>(this.PlayerViewModel_TimeCodeChanged);
                this._videoDevice.GetVideoPlayer().DurationChanged -= new VideoEventHandler<TimeCodeChangedEventArgs>(this.PlayerViewModel_DurationChanged);
                this._videoDevice.GetVideoPlayer().VideoLoaded -= new VideoEventHandler<VideoLoadedArgs>(this.PlayerViewModel_VideoLoaded);
                this._videoDevice.GetVideoPlayer().StatusChanged -= new VideoEventHandler(this.PlayerViewModel_StatusChanged);
                this._videoDevice.Close();
            }
        }

        /// <summary>
        /// The master list is reset to an empty, non-null list first. A device that is not a
        /// player, or a failed BuildVideoList, therefore leaves an empty list, and the lazy getters
        /// build empty collections instead of starting another refresh.
        /// </summary>
        private void GetInputAndClipList()
        {
            this._inputAndClipList = new List<VideoClip>();
            if (this.IsVideoPlayout)
            {
                var vc = this._videoDevice.GetVideoContainer();
                if (this._videoDevice != null)
                {
                    // 0 leaves the timeout to the device's own default.
                    if (vc.BuildVideoList(0))
                    {
                        this._inputAndClipList = vc.GetVideoList().ToList();
                    }
                }
            }
        }

        /// <summary>
        /// Turns a timecode string into a device frame number, or -1 when the string is null or
        /// empty, there is no player, or it has fewer than three parts.
        /// </summary>
        private long GetVideoFrame(string stringTime)
        {
            long result = -1;
            if (!string.IsNullOrEmpty(stringTime))
            {
                var vp = this._videoDevice.GetVideoPlayer();
                if (vp != null)
                {
                    // Any of colon, dot, semicolon, comma or space separates the parts, so
                    // "01:02:03.10" and "01;02;03;10" both split into four parts.
                    var splitString = stringTime.Split(new char[] { ':', '.', ';', ',', ' ' });
                    if (splitString.Length >= 3)
                    {
                        int hours = 0;
                        int minutes = 0;
                        int seconds = 0;
                        int frames = 0;
                        // A part that fails to parse counts as 0, because TryParse sets its out
                        // value to 0 on failure.
                        int.TryParse(splitString[0], out hours);
                        int.TryParse(splitString[1], out minutes);
                        int.TryParse(splitString[2], out seconds);
                        // Frames are clamped to 0 through FrameRate - 1; with FrameRate 25,
                        // "01:02:03.30" is generated as 1 h 2 min 3 s and frame 24. Without a
                        // fourth part the frame is 0.
                        if (splitString.Length >= 4 && int.TryParse(splitString[3], out frames))
                        {
                            if (frames < 0) frames = 0;
                            else if (frames >= vp.FrameRate) frames = vp.FrameRate - 1;
                        }
                        result = vp.GetTimecodeGenerator().Generate(hours, minutes, seconds, frames).Frame;
                    }
                }
            }
            return result;
        }

        private bool IsValidStringTime(string stringTime)
        {
            return this.GetVideoFrame(stringTime) >= 0;
        }

        #region VideoDevice Commands
        /// <summary>
        /// Uses the player's current position as the recorder's cue-out point. MarkOutTime is then
        /// set to the same timecode, which also recomputes Cliplength.
        /// </summary>
        public void PresetCueOut()
        {
            var player = this._videoDevice.GetVideoPlayer();
            if (player != null)
            {
                var frame = player.PlayerTimecode.Frame;
                this._videoDevice.GetVideoRecorder().PresetCueOut(frame);
                this.MarkOutTime = player.PlayerTimecode.ToString();
            }
        }

        /// <summary>
        /// Sends the typed MarkOutTime to the recorder; a string that does not parse sends nothing.
        /// </summary>
        public void SetCueOut()
        {
            var recorder = this._videoDevice.GetVideoRecorder();
            if (recorder != null)
            {
                var frame = this.GetVideoFrame(this.MarkOutTime);
                if (frame >= 0)
                {
                    recorder.PresetCueOut(frame);
                }
            }
        }

        /// <summary>
        /// Same as PresetCueOut, for the cue-in point and MarkInTime.
        /// </summary>
        public void PresetCueIn()
        {
            var player = this._videoDevice.GetVideoPlayer();
            if (player != null)
            {
                var frame = player.PlayerTimecode.Frame;
                this._videoDevice.GetVideoRecorder().PresetCueIn(frame);
                this.MarkInTime = player.PlayerTimecode.ToString();
            }
        }

        /// <summary>
        /// Sends the typed MarkInTime to the recorder; a string that does not parse sends nothing.
        /// </summary>
        public void SetCueIn()
        {
            var recorder = this._videoDevice.GetVideoRecorder();
            if (recorder != null)
            {
                var frame = this.GetVideoFrame(this.MarkInTime);
                if (frame >= 0)
                {
                    recorder.PresetCueIn(frame);
                }
            }
        }

        public void Play()
        {
            this._videoDevice.GetVideoPlayer().Play();
            // Asks WPF to re-evaluate command CanExecute states straight away, rather than waiting
            // for the next input event.
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Pause is carried out with the player's Stop call.
        /// </summary>
        public void Pause()
        {
            this._videoDevice.GetVideoPlayer().Stop();
        }

        public void GoLive()
        {
            this._videoDevice.GetVideoPlayer().GoLive();
        }

        public void FastForward()
        {
            this._videoDevice.GetVideoPlayer().FastForward();
        }

        public void Rewind()
        {
            this._videoDevice.GetVideoPlayer().Rewind();
        }
        /// <summary>
        /// A null or blank ID loads nothing, but SelectedInput is still announced.
        /// </summary>
        public void LoadVideo(string videoId)
        {
            if (videoId != null && !String.IsNullOrWhiteSpace(videoId))
                this._videoDevice.GetVideoContainer().LoadVideo(videoId);
            this.RaisePropertyChanged("SelectedInput");
        }

        public void Shuttle(int speed)
        {
            this._videoDevice.GetVideoPlayer().Shuttle(speed);
        }

        public void Jog(int speed)
        {
            this._videoDevice.GetVideoPlayer().Jog(speed);
        }
        /// <summary>
        /// Parses the target timecode and adds the stored sync offset before jumping. SetSyncOffset
        /// stores the negated frame count, so with a sync offset of +50 frames a jump to frame 1000
        /// is sent as 950.
        /// </summary>
        public void Jump(string p)
        {
            var player = this._videoDevice.GetVideoPlayer();
            if (player != null)
            {
                var frame = this.GetVideoFrame(p);
                if (frame >= 0)
                {
                    var offset = player.GetVideoTimeOffset().TimeOffset;
                    player.Jump(frame + offset);
                }
            }
        }

        /// <summary>
        /// Recorder commands do nothing when the device has no recorder.
        /// </summary>
        public void Stop()
        {
            this._videoDevice.GetVideoRecorder()?.Stop();
        }

        public void Rec()
        {
            this._videoDevice.GetVideoRecorder()?.Record();
        }

        /// <summary>
        /// The bound collections are emptied on the calling thread first, so views clear at once
        /// while the device list loads in the background.
        /// </summary>
        public void RefreshClipList()
        {
            this._folderList?.Clear();
            this._inputList?.Clear();
            this._clipList?.Clear();
            this._recentlyAddedClipList?.Clear();
            Task.Factory.StartNew(() =>
            {
                try
                {
                    this.IsLoadingClips = true;
                    this.GetInputAndClipList();
                    // The old caches are dropped after the new master list is in place, so the
                    // getters rebuild them from it when the notifications make bindings read
                    // again.
                    this._folderList = null;
                    this._inputList = null;
                    this._clipList = null;

                    this.RaisePropertyChanged("FolderList");
                    this.RaisePropertyChanged("InputList");
                    this.RaisePropertyChanged("ClipList");
                    this.RaisePropertyChanged("SelectedInput");
                }
                finally
                {
                    // The loading flag is reset even when building the list throws.
                    this.IsLoadingClips = false;
                }
            });
        }

        /// <summary>
        /// Registers a new non-live clip with the device, adds it to the master list unless its ID
        /// is already there, and marks it as recently added so it sorts last in ClipList.
        /// </summary>
        public void AddClip(string videoID, string videoDescription, bool autoSelect)
        {
            var vc = this._videoDevice.GetVideoContainer();
            if (vc != null)
            {
                var video = new VideoClip(videoID, videoDescription, false, null, null);
                vc.AddVideo(video);
                if (this._inputAndClipList != null && !this._inputAndClipList.Exists(x => x.VideoID == videoID))
                {
                    this._inputAndClipList.Add(video);
                }
                if (!this._recentlyAddedClipList.Exists(x => x.VideoID == videoID)) this._recentlyAddedClipList.Add(video);

                this._folderList = null;
                this._inputList = null;
                this._clipList = null;
                // FolderList is announced before the folder is switched, so a new folder ID can be
                // chosen from a rebuilt folder list.
                this.RaisePropertyChanged("FolderList");
                if (autoSelect) this.SelectedFolder = video.VideoFolderID;

                this.RaisePropertyChanged("InputList");
                this.RaisePropertyChanged("ClipList");
                // The clip is selected after DELAY_SAVE_AND_LOAD ms; the wait runs through an
                // asynchronous delegate call, and the selection, which loads the video, runs on
                // the UI dispatcher. Passing EndInvoke as the callback completes the asynchronous
                // call.
                if (autoSelect)
                {
                    Action callAsync = delegate
                    {
                        Thread.Sleep(DELAY_SAVE_AND_LOAD);
                        Application.Current.Dispatcher.BeginInvoke((Action)delegate
                        {
                            this.SelectedClip = video;
                        });
                    };
                    callAsync.BeginInvoke(callAsync.EndInvoke, null);
                }
            }
        }

        /// <summary>
        /// Each status change updates the can-execute flags. Idle forces RecorderStatus back to
        /// true, which calls Record if it had been false.
        /// </summary>
        private void PlayerViewModel_StatusChanged(IVideoDevice sender, EventArgs e)
        {
            this.Status = sender.Status;
            this.RaiseCanExecute();
            if (this.Status == VideoDeviceStatus.Idle)
            {
                this.RecorderStatus = true;
            }
        }

        /// <summary>
        /// A video reported by the device is added without selecting it.
        /// </summary>
        private void PlayerViewModel_VideoAdded(IVideoDevice sender, VideoAddedEventArgs e)
        {
            AddClip(e.VideoID, string.Empty, false);
        }

        private void PlayerViewModel_TimeCodeChanged(IVideoDevice sender, TimeCodeChangedEventArgs e)
        {
            this.RaisePropertyChanged("Time");
        }
        private void PlayerViewModel_DurationChanged(IVideoDevice sender, TimeCodeChangedEventArgs e)
        {
            this.RaisePropertyChanged("Duration");
        }
        /// <summary>
        /// The backing field is written instead of the property, because the setter would call
        /// LoadVideo and send the load back to the device. Without a loaded ID or a master list,
        /// the previous selection stays and is still announced.
        /// </summary>
        private void PlayerViewModel_VideoLoaded(IVideoDevice sender, VideoLoadedArgs e)
        {
            var videoID = this._videoDevice.GetVideoContainer().GetLoadedVideo();
            if (videoID != null && this._inputAndClipList != null)
                _selectedClip = this._inputAndClipList.FirstOrDefault(x => x.VideoID == videoID);
            this.RaisePropertyChanged("SelectedClip");
            this.RaisePropertyChanged("SelectedInput");
        }
        /// <summary>
        /// Saves the video, renames it only when a non-blank description is given, and clears the
        /// marks. Clearing them sets Cliplength to DEFAULT_TIME, which is then replaced by
        /// "00:00:00".
        /// </summary>
        public void Save(string videoID, string description)
        {
            this._videoDevice.GetVideoContainer().SaveVideo(videoID);
            if (!string.IsNullOrWhiteSpace(description))
            {
                this._videoDevice.GetVideoContainer().SetVideoName(videoID, description);
            }
            this.MarkInTime = "";
            this.MarkOutTime = "";
            this.Cliplength = "00:00:00";
        }

        /// <summary>
        /// The length is mark-out minus mark-in in frames, turned back into a timecode; for example
        /// in at frame 100 and out at frame 350 gives GenerateFromFrame(250). When either mark is
        /// invalid or out comes before in, the length is DEFAULT_TIME.
        /// </summary>
        private void CalculateClipLength()
        {
            var result = DEFAULT_TIME;
            var vp = this._videoDevice.GetVideoPlayer();
            if (vp != null)
            {
                long markInFrame = this.GetVideoFrame(this.MarkInTime);
                long markOutFrame = this.GetVideoFrame(this.MarkOutTime);
                if (markInFrame >= 0 && markOutFrame >= markInFrame)
                {
                    result = vp.GetTimecodeGenerator().GenerateFromFrame(markOutFrame - markInFrame).ToString();
                }
            }
            this.Cliplength = result;
        }

        /// <summary>
        /// Computes the player's frame position minus the frame generated from the external UTC
        /// time of day, applies it and returns it. For example player frame 90000 against external
        /// frame 89950 gives +50. Without an external time, player, offset engine or generator the
        /// offset is 0, which clears the sync.
        /// </summary>
        public long SetSyncTime(DateTime? externalTimeUTC)
        {
            long offset = 0;

            var vp = this._videoDevice.GetVideoPlayer();
            var timeOffsetEngine = vp?.GetVideoTimeOffset();
            if (externalTimeUTC.HasValue && vp != null && timeOffsetEngine != null)
            {
                //compare the player's timecode frame with the timecode generated for the external instant
                var generator = vp.GetTimecodeGenerator();
                if (generator!=null)
                {
                    var externalTimecode = generator.Generate(externalTimeUTC.Value.TimeOfDay);

                    offset = vp.PlayerTimecode.Frame - externalTimecode.Frame;
                }
            }

            SetSyncOffset(offset);

            return offset;
        }

        /// <summary>
        /// Stores the negated frame count as the player's TimeOffset, which Jump adds, and builds
        /// SyncInfo from the same offset. A zero offset, or a missing timecode generator, leaves
        /// SyncInfo empty.
        /// </summary>
        public void SetSyncOffset(long frames)
        {
            TimeSpan? offsetTime = null;
            var vp = this._videoDevice.GetVideoPlayer();
            IVideoTimeOffset timeOffsetEngine = null;
            if (vp != null)
            {
                timeOffsetEngine = vp.GetVideoTimeOffset();
                var videoTc = vp.GetTimecodeGenerator();
                if (videoTc != null && frames != 0)
                {
                    offsetTime = videoTc.GenerateFromFrame(frames).ToTimeSpanWithMilliseconds();
                }
                if (timeOffsetEngine != null) timeOffsetEngine.TimeOffset = -frames;
            }
            if (offsetTime == null) this.SyncInfo = "";
            else
            {
                // The format starts at the largest non-zero unit and adds milliseconds only when
                // present, and the sign comes from the original ticks. For example -1.5 s gives
                // "-01.500", and +2 min 3 s gives "+02:03".
                var dur = offsetTime.Value.Duration();
                var ticks = offsetTime.Value.Ticks;
                var format = "";
                if (dur.Hours > 0) format += @"hh\:mm\:ss";
                else if (dur.Minutes > 0) format += @"mm\:ss";
                else format += @"ss";
                if (dur.Milliseconds > 0) format += @"\.fff";
                this.SyncInfo = (ticks > 0 ? "+" : ticks < 0 ? "-" : "") + dur.ToString(format);
            }
        }


        #endregion
    }
}
