/*
 * Controls a video device over a serial command link. Public commands become byte arrays queued
 * for one background loop, which sends them, polls timecode and status while idle, and can run a
 * synchronous scan of clip IDs. Device replies reach a packet handler that decodes BCD timecode
 * (optionally shifted by a frame offset and re-checksummed), status bits, loaded clip names and
 * durations. The handler updates the shared last-known state and raises events through the
 * optional synchronization context. An optional second serial port acts as a proxy: it answers
 * status and timecode requests from cached replies and forwards other commands to the device. Open
 * must run before StartOperations, and Close stops the loop, which then closes both ports.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.IO.Ports;
using System.IO;
using System.Reflection;
using System.Text;
using Lanrilin.Magma.Playout.Core.VideoDevices;
using Lanrilin.Magma.Playout.Core.ComponentModel;
using Lanrilin.Magma.Common.Timecode;
using Lanrilin.Framework.Logging;

namespace Lanrilin.Magma.VideoDevices.EVS;

[Component]
public class EVSVideoPlayer : IVideoPlayer, IVideoRecorder, IVideoProxy, IVideoTimeOffset, IVideoContainer
{
    #region Structures

    /// <summary>
    /// One row of the status table. The status byte at DataPosition, counted after the two command
    /// bytes, matches when its bits under BitMask equal BitValue; the handler takes the first row
    /// that matches.
    /// </summary>
    private struct StatusMapping
    {
        public int DataPosition { get; set; }
        public int BitMask { get; set; }
        public int BitValue { get; set; }
        public VideoDeviceStatus Status { get; set; }
    }

    /// <summary>
    /// Four BCD bytes in packet order, frames first at index 2 through hours at index 5.
    /// ConvertFrameToTimeBytes fills them, and senders append them in this order after the two
    /// command bytes.
    /// </summary>
    private struct TimeBytes
    {
        public byte ff { get; set; } // frame
        public byte ss { get; set; } // seconds
        public byte mm { get; set; } // minutes
        public byte hh { get; set; } // hours
    }

    #endregion

    #region Static members

    /// <summary>
    /// Milliseconds Close waits for the run loop thread to finish before aborting it.
    /// </summary>
    private const int TIMEOUT_MS = 5000;

    /// <summary>
    /// GetVideoList marks a clip as live when its name contains this text anywhere, using a
    /// case-sensitive match.
    /// </summary>
    private const string LIVE_CAMERA_PARTIAL_NAME = "Cam";
    /// <summary>
    /// Folder ID given to clips with no folder part after '/' in their name, and to every clip
    /// added through AddVideo.
    /// </summary>
    private const string EVS_LOCAL_MACHINE = "00";

    // NOTE:
    // responses in quotes are copied from EVS protocol 9pin commands for VT1 release 800 (LSM v. 8.00)_rev. XB
    private static StatusMapping[] statusMapping = new StatusMapping[]
    {
            // VISIBLE
            //	"." = 0 = BIT not defined
            new StatusMapping{DataPosition = 1, BitMask = 0x04, BitValue = 0x04, Status = VideoDeviceStatus.Stopped},
            new StatusMapping{DataPosition = 1, BitMask = 0x01, BitValue = 0x01, Status = VideoDeviceStatus.Playing},
            new StatusMapping{DataPosition = 1, BitMask = 0x02, BitValue = 0x02, Status = VideoDeviceStatus.Recording},
            new StatusMapping{DataPosition = 1, BitMask = 0x08, BitValue = 0x08, Status = VideoDeviceStatus.Eject},
            new StatusMapping{DataPosition = 1, BitMask = 0x14, BitValue = 0x10, Status = VideoDeviceStatus.FastForward},
            new StatusMapping{DataPosition = 0, BitMask = 0x14, BitValue = 0x14, Status = VideoDeviceStatus.Rewind},
            // FF mask  = 00010100 = 0x14
            // FF value = 00010000 = 0x10
            // R  mask  = 00010100 = 0x14
            // R  value = 00010100 = 0x14
    };

    #endregion

    #region Event

    /// <summary>
    /// StatusChanged, TimeCodeChanged, DurationChanged, VideoLoaded and VideoAdded are raised
    /// through CallEvent, so they run on the synchronization context when one was given.
    /// ConnectedChanged and TimeOffsetChanged are raised directly on the calling thread.
    /// </summary>
    public event VideoEventHandler ConnectedChanged;
    public event VideoEventHandler StatusChanged;
    public event VideoEventHandler<TimeCodeChangedEventArgs> TimeCodeChanged;
    public event VideoEventHandler<TimeCodeChangedEventArgs> DurationChanged;
    public event VideoEventHandler<VideoLoadedArgs> VideoLoaded;
    public event VideoEventHandler TimeOffsetChanged;
    public event VideoEventHandler<VideoAddedEventArgs> VideoAdded;

    #endregion

    #region IVideoPlayer Members

    /// <summary>
    /// Reports true at all times, whether or not Open has run or the port works.
    /// </summary>
    public bool Connected { get { return true; } }

    public string Name { get { return m_componentName; } }

    /// <summary>
    /// Set only from the device's loaded-name reply in the packet handler, not by LoadVideo, so it
    /// keeps the old value until the device reports the new name.
    /// </summary>
    private string m_LastVideoID = "";
    public string SerialPort { get { return m_SerialPort; } }
    public string TypeDevice { get { return m_TypeDevice; } }

    /// <summary>
    /// Last decoded device timecode; when offsetting is on and the offset is nonzero, it already
    /// includes the offset.
    /// </summary>
    public Timecode PlayerTimecode { get { return m_LastTimeCode; } }

    public Timecode Duration { get { return m_LastClipDurationTimeCode; } }

    public string GetLoadedVideo() =>
        m_LastVideoID;

    public VideoDeviceStatus Status
    {
        get
        {
            return m_videoStatus;
        }
        // Raises StatusChanged only when the value differs from the previous one, so repeated
        // status polls reporting the same state stay silent.
        private set
        {
            VideoDeviceStatus prevStatus = m_videoStatus;
            m_videoStatus = value;
            if (m_videoStatus != prevStatus)
                OnStatusChanged();
        }
    }
    public int FrameRate { get { return m_timecodeGenerator.FrameRate; } }

    public bool HasDropFrames { get { return m_timecodeGenerator.HasDropFrames; } }

    /// <summary>
    /// Offset in frames, added to incoming timecode and removed from outgoing positions when
    /// m_bUseTimeCodeOffset is set. The setter raises TimeOffsetChanged on every assignment, even
    /// of the same value.
    /// </summary>
    public long TimeOffset
    {
        get { return m_TimeOffset; }
        set
        {
            m_TimeOffset = value;
            if (TimeOffsetChanged != null)
                TimeOffsetChanged(this, EventArgs.Empty);
        }
    }

    public long CurrentUnadaptedAbsoluteVideoFrame
    {
        get
        {
            // The stored timecode already has the offset added when offsetting is on, so this
            // removes it.
            if (m_bUseTimeCodeOffset)
                return (m_LastTimeCode.AddFrames(-m_TimeOffset)).Frame;
            else
                return m_LastTimeCode.Frame;
        }
    }

    public bool ProxyEnabled
    {
        get { return m_ProxyEnabled; }
        set
        {
            // The flag stays false until SetProxyPort has created the proxy port, so enabling
            // earlier has no effect; the change event is raised either way.
            m_ProxyEnabled = value && (m_Proxy != null);
            if (ProxyEnabledChanged != null)
                ProxyEnabledChanged(this, EventArgs.Empty);
        }
    }

    #endregion

    #region Constructor and destructor

    // creator
    public EVSVideoPlayer(string port, int speed, Parity parity, int databits, StopBits stopbits, int framerate,
        bool hasDropFrames, SynchronizationContext synchCtx, bool useTimeCodeOffset,
        int waitTimeOut, int scanDBTimeout, int scanDBSendWait, string componentName, string typedevice,
        string descriptionsFile = null, int descriptionsPollingTime = 0)
    {
        // The constructor only stores settings and logs them. No port is opened until Open, and no
        // command is sent until StartOperations starts the loop.
        m_TypeDevice = typedevice;
        m_SerialPort = port;
        m_Speed = speed;
        m_Parity = parity;
        m_Databits = databits;
        m_Stopbits = stopbits;
        //
        m_timecodeGenerator = new TimecodeGenerator(framerate, hasDropFrames);
        m_LastTimeCode = m_timecodeGenerator.Zero();
        m_LastClipDurationTimeCode = m_timecodeGenerator.Zero();
        // save synchronization context
        m_SynchCtx = synchCtx;
        // timecode offset
        m_bUseTimeCodeOffset = useTimeCodeOffset;
        // save timeout
        m_waitTimeOut = waitTimeOut;
        m_scanDBTimeout = scanDBTimeout;
        m_scanDBSendWait = scanDBSendWait;
        // save component name
        m_componentName = componentName;
        // A null file name falls back to this default path. An empty string is kept as it is, and
        // Open then skips creating the description database.
        m_descriptionsFile = descriptionsFile ?? "./EVSClipsDb.xml";
        m_descriptionsPollingTime = descriptionsPollingTime;

        log = Logger.Get("EVSVideoPlayer - " + typedevice + " - " + port);

        log.WriteInfo("EVSVideoPlayer version {0} for device {1}, component {2}",
            Assembly.GetExecutingAssembly().GetName().Version, m_TypeDevice, m_componentName);

        log.WriteInfo("Serial port: {0} / {1} / {2} / {3} / {4}", m_SerialPort, m_Speed, m_Parity, m_Databits, m_Stopbits);
        log.WriteInfo("Video: {0} FPS, DropFrames={1}, TimeCodeOffset={2}", framerate, hasDropFrames, m_bUseTimeCodeOffset);
        log.WriteInfo("Timeouts: Wait={0}, ScanDB={1}, ScanDBSend={2}", m_waitTimeOut, m_scanDBTimeout, m_scanDBSendWait);
        log.WriteInfo("Clip descriptions: Filename={0}, Polling={1}", m_descriptionsFile, m_descriptionsPollingTime);
    }

    #endregion

    #region Public methods

    public void Open()
    {
        // A second call returns early, so the port object and its handler subscription are created
        // only once.
        if (m_Sony != null)
        {
            return;
        }

        log.WriteInfo("Creating Sony9PinProtocol object: Serial port {0} / {1} / {2} / {3} / {4}", m_SerialPort, m_Speed, m_Parity, m_Databits, m_Stopbits);

        m_Sony = new Sony9PinProtocol(log, m_SerialPort, true, m_Speed, m_Parity, m_Databits, m_Stopbits);
        // Copied once when the port object is created; nothing else in this class assigns it.
        ErrorString = m_Sony.ErrorString;
        m_Sony.DumpPacket = false;
        if (ConnectedChanged != null)
            ConnectedChanged(this, EventArgs.Empty);

        // Subscribed after creation. Replies from now on run m_Sony_OnPacketReceived on whatever
        // thread the protocol object raises them on.
        m_Sony.OnPacketReceived += m_Sony_OnPacketReceived;
        if (!string.IsNullOrEmpty(m_descriptionsFile))
        {
            log.WriteInfo("Creating ClipDescriptionDatabase object: Filename={0}, Polling={1}", 
                m_descriptionsFile, m_descriptionsPollingTime);

            // The database receives the same quit event that Close sets to stop the run loop.
            m_Descriptions = new ClipDescriptionDatabase(m_descriptionsFile, null, m_descriptionsPollingTime, m_runLoopQuitEvent);
        }
    }

    public void StartOperations()
    {
        // Starts the loop only once. The loop uses m_Sony without a null check, so Open must have
        // run first. The thread is a background thread, so it does not keep the process alive.
        if (operationsThread == null)
        {
            log.WriteInfo("Starting 'RunLoop' thread");
            operationsThread = new Thread(StartThread);
            operationsThread.Name = "EVSVideoPlayer";
            operationsThread.IsBackground = true;
            operationsThread.Start();
        }
    }

    public void Close()
    {
        log.WriteInfo("Stopping 'RunLoop' thread");
        // Wakes the loop through its second wait handle. The loop then closes the device port, the
        // proxy port and any timecode files.
        m_runLoopQuitEvent.Set();
        if (operationsThread != null)
        {
            // Waits up to TIMEOUT_MS (5000 ms). If the loop is still busy, for example inside an
            // exclusive clip scan, the thread is aborted instead.
            if (!operationsThread.Join(TIMEOUT_MS))
            {
                log.WriteInfo("Aborting 'RunLoop' thread");
                operationsThread.Abort();
            }
            operationsThread = null;
        }
    }

    /// <summary>
    /// Only queues the load command. The load completes later in three steps: a loaded-name reply,
    /// then a duration reply, then VideoLoaded on the next timecode packet.
    /// </summary>
    public void LoadVideo(string videoID)
    {
        log.WriteDebug("Loading video {0}", videoID);

        // load video with specified lsm name
        OpenLSMFile(videoID);
    }

    /// <summary>
    /// Like the other transport methods here, this only logs and queues a byte command for the run
    /// loop. Nothing waits for the device to answer, and Status changes only when a later status
    /// poll reports the new state.
    /// </summary>
    public void Play()
    {
        log.WriteDebug("Sending Play command");

        // play current video
        InternalSend(0x20, 0x01);
    }

    public void Record()
    {
        log.WriteDebug("Sending Record command");

        // rec current video
        InternalSend(0x20, 0x02);
    }

    public void Eject()
    {
        log.WriteDebug("Sending Eject command");

        // eject current video
        InternalSend(0x20, 0x0F);
    }

    public void Pause()
    {
        log.WriteDebug("Sending Pause command");

        // pause
        InternalSend(0x20, 0x00);
    }

    /// <summary>
    /// Example: with offsetting on and an offset of 100 frames, a caller frame of 1100 is sent as
    /// frame 1000. That is the position the device itself reports as 1000 before the handler adds
    /// the offset back.
    /// </summary>
    public void PauseAtFrame(long frame)
    {
        long lFrame = 0;
        // When offsetting is on, the caller's frame is in offset time, so the offset is removed
        // before it is sent to the device. This is the reverse of the offset that is added to
        // incoming timecode.
        lFrame = m_bUseTimeCodeOffset ? frame - m_TimeOffset : frame;

        log.WriteDebug("Sending PauseAtFrame command, Frame={0}, Original={1}, Offset={2}", lFrame, frame, m_TimeOffset);

        // reposition at specified frame and pause
        TimeBytes tb = ConvertFrameToTimeBytes(lFrame);
        // Two command bytes followed by frames, seconds, minutes and hours, the same order the
        // packet handler reads back.
        InternalSend(0x24, 0x31, tb.ff, tb.ss, tb.mm, tb.hh);
    }

    /// <summary>
    /// Queues the same bytes as Pause.
    /// </summary>
    public void Stop()
    {
        log.WriteDebug("Sending Stop command");
        // pause
        InternalSend(0x20, 0x00);
    }

    public void FastForward()
    {
        log.WriteDebug("Sending FastForward command");

        // shuttle speed 13 (maximum fast forward)
        InternalSend(0x20, 0x10);
    }

    /// <summary>
    /// Queues the same bytes as FastForward.
    /// </summary>
    public void Warp()
    {
        log.WriteDebug("Sending Warp command");

        InternalSend(0x20, 0x10);
    }

    public void Rewind()
    {
        log.WriteDebug("Sending Rewind command");

        // shuttle speed 13 (maximum rewind)
        InternalSend(0x20, 0x20);
    }

    /// <summary>
    /// Only the sign of speed is used: any positive value becomes 64 (0x40) and is sent forward,
    /// then a zero-speed command follows. Zero and negative values take the else branch; zero sends
    /// the reverse command with a 0 speed byte, followed by the same zero-speed command.
    /// </summary>
    public void Jog(int speed)
    {
        log.WriteDebug("Sending Jog command at speed {0}", speed);

        // compute speed for command
        speed = System.Math.Sign(speed) * 64;

        // send play command before Jog command
        if (speed > 0)
        {
            // forward
            InternalSend(0x21, 0x11, (byte)(speed & 0xFF));
            // stop
            InternalSend(0x21, 0x11, 0x00);
        }
        else
        {
            // negative
            speed = -speed;
            // rewind
            InternalSend(0x21, 0x21, (byte)(speed & 0xFF));
            // stop
            InternalSend(0x21, 0x11, 0x00);
        }
    }

    /// <summary>
    /// Each step is worth 16: speed 3 gives 48 (0x30) in the forward command, and -15 gives 240
    /// (0xF0) in the reverse command. Zero takes the else branch and sends the reverse command with
    /// a 0 byte. A value of 16 or more gives 256 or more, of which the mask keeps only the low
    /// byte.
    /// </summary>
    public void Shuttle(int speed)
    {
        log.WriteDebug("Sending Shuttle command at speed {0}", speed);

        // compute speed for command (speed may be from -15 to 15)
        speed = speed * 16;

        if (speed > 0)
        {
            // forward
            InternalSend(0x21, 0x13, (byte)(speed & 0xFF));
        }
        else
        {
            // negative
            speed = -speed;
            // rewind
            InternalSend(0x21, 0x23, (byte)(speed & 0xFF));
        }
    }

    /// <summary>
    /// Delegates to PauseAtFrame, so the same offset removal applies.
    /// </summary>
    public void Jump(long frame)
    {
        log.WriteDebug("Sending Jump command - Implemented as PauseAtFrame");

        // move to specified frame
        PauseAtFrame(frame);
    }

    /// <summary>
    /// Only logs; no command is queued.
    /// </summary>
    public void SetPlaySpeed(float speedfactor)
    {
        log.WriteDebug("Sending SetPlaySpeed command - NOT IMPLEMENTED");
    }

    // --------------------------------------
    // CLIP DATABASE
    // --------------------------------------

    public bool BuildVideoList(int millisecondsTimeout)
    {
        // if no timeout argument specified, use default
        if (millisecondsTimeout == 0)
            millisecondsTimeout = m_scanDBTimeout;

        // The scan runs through the packet handler. The get-first command goes through the queue;
        // each ID reply queues a get-next and is stored; the short end-of-list reply clears
        // m_isBuildClipDB and signals m_buildClipDBSyncEvent. A timeout of 0 selects the
        // configured scan timeout, which here bounds the whole scan.
        log.WriteDebug("Start building clip DB from EVS, Timeout={0}", millisecondsTimeout);
        
        // tick at start
        int tStart = Environment.TickCount;

        // This flag stops the run loop's timecode and status polling until the end-of-list reply
        // clears it in the packet handler or the wait below ends.
        m_isBuildClipDB = true;
        // Clearing first means the list holds only IDs from this scan; on timeout it keeps
        // whatever arrived so far.
        m_LSMIDDataBase.ClearAllLSMID();

        GetFirstLSMID();

        // Blocks the caller until the end reply or the timeout. The get-next commands are written
        // to the port by the run loop, so a call made on that thread would leave them unsent until
        // the wait ends.
        bool completed = m_buildClipDBSyncEvent.WaitOne(millisecondsTimeout);
        // Cleared here as well, so polling resumes after a timeout in which the end reply never
        // came.
        m_isBuildClipDB = false;

        // log information
        if (completed)
            log.WriteDebug(string.Format(
                "Building clip DB from EVS complete clip count: {0} time: {1} msec.", 
                m_LSMIDDataBase.LSMIDList.Count, Environment.TickCount - tStart));
        else
            log.WriteDebug(string.Format(
                "Building clip DB from EVS **TIMEOUT** clip count: {0} time: {1} msec.", 
                m_LSMIDDataBase.LSMIDList.Count, Environment.TickCount - tStart));

        return completed;
    }

    /// <summary>
    /// The 0xBE 0xEF pair is a marker that the run loop recognises, not a device command. On seeing
    /// it, the loop runs the whole scan itself with synchronous sends and reads, so no other queued
    /// command is sent until the scan ends. The timeout here bounds only this wait; the loop
    /// applies its own per-reply scan timeout.
    /// </summary>
    public bool BuildVideoListExclusive(int millisecondsTimeout)
    {
        // if no timeout argument specified, use default
        if (millisecondsTimeout == 0)
            millisecondsTimeout = m_scanDBTimeout;

        log.WriteDebug("Start building clip DB from EVS in exclusive mode, Timeout={0}", millisecondsTimeout);

        // tick at start
        int tStart = Environment.TickCount;

        // clear clip database
        m_LSMIDDataBase.ClearAllLSMID();

        // send request for building clip list
        InternalSend(0xBE, 0xEF);

        // wait for finish
        bool completed = m_buildClipDBSyncEvent.WaitOne(millisecondsTimeout);

        // The same message is logged whether or not the wait timed out; only the return value
        // tells the two cases apart.
        log.WriteDebug(string.Format(
            "Building clip DB from EVS in exclusive mode complete clip count: {0} time: {1} msec.",
            m_LSMIDDataBase.LSMIDList.Count, Environment.TickCount - tStart));

        return completed;
    }

    public string GetAvailableVideoID()
    {
        log.WriteDebug("Called GetAvailableVideoID");
        return m_LSMIDDataBase.GetAvailableLSMID();
    }

    /// <summary>
    /// Builds a new list on each call from the stored IDs, with descriptions from the description
    /// database, so Open must have created that database first.
    /// </summary>
    public IList<VideoClip> GetVideoList()
    {
        log.WriteDebug("Called GetVideoList");

        List<VideoClip> list = new List<VideoClip>();
        foreach (var clipName in m_LSMIDDataBase.LSMIDList)
        {
            string sAbsUrl = clipName;
            bool isLive = clipName.Contains(LIVE_CAMERA_PARTIAL_NAME);
            string sFolder = EVS_LOCAL_MACHINE;
            // The folder is the text after the first '/': "ABC/02" gives folder "02", while "ABC/"
            // or a name without '/' keeps "00". The URL is the full name unchanged.
            int separatorIndex = clipName.IndexOf('/');
            if (separatorIndex >= 0 && separatorIndex < clipName.Length - 1)
            {
                string clipFolder = clipName.Substring(separatorIndex + 1);
                if (!string.IsNullOrEmpty(clipFolder))
                    sFolder = clipFolder;
            }

            // load description (if any)
            string description = m_Descriptions[clipName];

            // add clip to the list
            VideoClip clip = new VideoClip(clipName, description,
                isLive, sAbsUrl, sFolder);
            list.Add(clip);
        }

        return list;
    }

    /// <summary>
    /// Records a clip locally only: the ID is added to the ID list once, and its description is
    /// stored or replaced; nothing is sent to the device. Sets VideoFolderID on the caller's
    /// object.
    /// </summary>
    public void AddVideo(VideoClip videoClip)
    {
        log.WriteDebug("Called AddVideo for video {0}", videoClip.VideoID);

        // set necessary information for newly added clip
        videoClip.VideoFolderID = EVS_LOCAL_MACHINE;

        if (!m_LSMIDDataBase.ExistsLSMID(videoClip.VideoID))
            m_LSMIDDataBase.AddLSMID(videoClip.VideoID);
        m_Descriptions[videoClip.VideoID] = videoClip.VideoDescription;
    }

    /// <summary>
    /// These cue and live commands are queued like the transport commands. Preset cue points take
    /// absolute frames and, unlike PauseAtFrame, have no offset removed.
    /// </summary>
    public void GoLive()
    {
        log.WriteDebug("Sending GoLive command");

        InternalSend(0x60, 0xA5);
    }

    public void SetCueIn()
    {
        log.WriteDebug("Sending SetCueIn command");

        InternalSend(0x60, 0xA0);
    }

    public void SetCueOut()
    {
        log.WriteDebug("Sending SetCueOut command");

        InternalSend(0x60, 0xA1);
    }

    public void PresetCueIn(long timeCodeCueIn)
    {
        log.WriteDebug("Sending PresetCueIn command, Frame={0}", timeCodeCueIn);

        TimeBytes tb = ConvertFrameToTimeBytes(timeCodeCueIn);
        InternalSend(0x64, 0xA0, tb.ff, tb.ss, tb.mm, tb.hh);
    }
    public void PresetCueOut(long timeCodeCueOut)
    {
        log.WriteDebug("Sending PresetCueIn command, Frame={0}", timeCodeCueOut);

        TimeBytes tb = ConvertFrameToTimeBytes(timeCodeCueOut);
        InternalSend(0x64, 0xA1, tb.ff, tb.ss, tb.mm, tb.hh);
    }

    /// <summary>
    /// Needs at least four characters, or the indexing throws. Only the first four are sent, each
    /// cast to one byte.
    /// </summary>
    public void PresetVideoID(string videoID)
    {
        log.WriteDebug("Sending PresetVideoID command, Video={0}", videoID);

        byte[] b = new byte[6];
        b[0] = 0x64;
        b[1] = 0xA3;
        char[] c = videoID.ToCharArray();
        for (int i = 0; i < 4; i++)
        {
            b[2 + i] = (byte)c[i];
        }

        InternalSend(b);
    }

    /// <summary>
    /// Same four-character layout as PresetVideoID, with a different second command byte.
    /// </summary>
    public void SaveVideo(string videoID)
    {
        log.WriteDebug("Sending SaveVideo command, Video={0}", videoID);

        byte[] b = new byte[6];
        b[0] = 0x64;
        b[1] = 0xA2;
        char[] c = videoID.ToCharArray();
        for (int i = 0; i < 4; i++)
        {
            b[2 + i] = (byte)c[i];
        }

        InternalSend(b);
    }

    /// <summary>
    /// Queues two commands in order, the ID preset first and then the name, so the name command
    /// follows the preset in the queue.
    /// </summary>
    public void SetVideoName(string videoID, string videoName)
    {
        log.WriteDebug("Sending SetVideoName command, Video={0}, Description={1}", videoID, videoName);

        // - video id sets file name 
        // - video name is an description associated to file
        //      - visible by EVS operator
        //      - settable by external applications
        PresetVideoID(videoID);

        // cut video name to 15 chars
        if (videoName.Length > 15)
            videoName = videoName.Substring(0, 15);

        byte[] b = new byte[2 + videoName.Length];
        // The low nibble of the first byte carries the data length, which is why the name is cut
        // to 15 characters: "Goal" gives 0x64 and a 15-character name gives 0x6F. An empty name
        // gives 0x60 and a two-byte command.
        b[0] = (byte)(0x60 | (videoName.Length & 0x0F));
        b[1] = 0xA4;
        char[] c = videoName.ToCharArray();
        for (int i = 0; i < c.Length; i++)
        {
            b[2 + i] = (byte)c[i];
        }

        InternalSend(b);
    }

    /// <summary>
    /// Case-insensitive; "rec_playout" counts as both recorder and player.
    /// </summary>
    public bool IsActiveRecorder() =>
        m_TypeDevice.ToLower() == "rec" || m_TypeDevice.ToLower() == "rec_playout";

    public bool IsActivePlayer() =>
        m_TypeDevice.ToLower() == "playout" || m_TypeDevice.ToLower() == "rec_playout";

    /// <summary>
    /// ProxyEnabled must be set after this call, since enabling it before leaves the flag false.
    /// </summary>
    public void SetProxyPort(string port)
    {
        log.WriteInfo("Creating Sony9PinProtocol object for Proxy: Serial port {0}", port);

        m_Proxy = new Sony9PinProtocol(log, port);
        m_Proxy.OnPacketReceived += m_Proxy_OnPacketReceived;
    }

    #endregion

    #region Private methods

    /// <summary>
    /// Goes through CallEvent, so with a context the handlers run some time after the status has
    /// changed.
    /// </summary>
    private void OnStatusChanged()
    {
        if (StatusChanged != null)
            CallEvent((op) => StatusChanged(this, EventArgs.Empty));
    }

    /// <summary>
    /// With a context, the callback is posted and runs later on that context; without one, it runs
    /// at once on the current thread.
    /// </summary>
    private void CallEvent(SendOrPostCallback d)
    {
        if (m_SynchCtx != null)
            m_SynchCtx.Post(d, null);
        else
            d(null);
    }

    private void StartThread()
    {
        RunLoop(m_waitTimeOut, m_scanDBTimeout, m_scanDBSendWait);
    }

    // queue where are enqueued byte arrays (commands to be sent)
    private WaitableQueue<byte[]> m_QueueToSend = new WaitableQueue<byte[]>();

    // Event received when module must exit
    private AutoResetEvent m_runLoopQuitEvent = new AutoResetEvent(false);

    /// <summary>
    /// Sole consumer of the send queue: every command from the public methods is written to the
    /// port here, in queue order. WaitAny returns 0 when the queue's wakeup event is set, 1 when
    /// the quit event is set, or WaitTimeout after pWaitTimeOut milliseconds with neither; the
    /// timeout case is when polling happens.
    /// </summary>
    private void RunLoop(int pWaitTimeOut, int pScanDBTimeout, int pScanDBSendWait)
    {
        WaitHandle[] handles = new WaitHandle[] { m_QueueToSend.WakeupEvent, m_runLoopQuitEvent };
        bool run = true;
        long count = 0;

        while (run)
        {
            // When both handles are signalled, WaitAny reports the lower index, so pending
            // commands are sent before the quit is handled on a later pass.
            int wait = WaitHandle.WaitAny(handles, pWaitTimeOut);

            switch (wait)
            {
                // queue has something in it, so wait returns at each item
                case 0:
                    // we have something, we are sure
                    while (m_QueueToSend.Count > 0)
                    {
                        // Drains everything queued, so several commands enqueued together go out
                        // back to back within one wakeup.
                        byte[] buffer = m_QueueToSend.Dequeue();

                        log.WriteDebug("Command get from queue: {0}", BitConverter.ToString(buffer));

                        // extract message from queue for finding how many sends
                        if (buffer[0] == 0xBE && buffer[1] == 0xEF)
                        {
                            // send BuildDatabase(n);
                            log.WriteDebug("Getting video list...");
                            // start listening
                            m_Sony.BeginRecv();
                            // send first command for database scanning
                            m_Sony.SyncSend(pScanDBSendWait, 0x60, 0x82); //getFirst: (0x60, 0x82)
                            // tick
                            int tLastProcessed = Environment.TickCount;
                            // flag for endless :-)
                            bool mustRead = true;
                            // flag for timeout
                            bool mustTimeout = false;
                            // loop for reading all video IDs
                            while (mustRead && !mustTimeout)
                            {
                                // Reads with a 10 ms wait; a null result only checks the timeout.
                                // The timeout runs from the last ID received, not from the start,
                                // so a long list can take longer than pScanDBTimeout in total.
                                byte[] loopBuffer = m_Sony.SyncRecv(10);
                                if (loopBuffer != null)
                                {
                                    int loopLen = loopBuffer.Length;
                                    if (loopLen > 1)
                                    {
                                        // A reply with 0x7 in the high nibble and 0x82 as second
                                        // byte carries one ID between the two command bytes and
                                        // the last (checksum) byte; any other packet read here is
                                        // dropped.
                                        if ((loopBuffer[0] & 0xF0) == 0x70 && loopBuffer[1] == 0x82)
                                        {
                                            string loopLSMID = "";
                                            for (int i = 2; i < loopLen - 1; i++)
                                                loopLSMID += Convert.ToChar(loopBuffer[i]).ToString();

                                            // A reply of three bytes or fewer has no ID characters
                                            // and marks the end of the list; a longer one is
                                            // stored and answered with get-next. Example: a
                                            // 10-byte reply yields bytes 2 to 8, seven characters,
                                            // before trimming.
                                            if (loopLen > 3)
                                            {
                                                // first and other packets
                                                loopLSMID = loopLSMID.Trim();

                                                log.WriteDebug("Received buffer for video: "
                                                    + BitConverter.ToString(loopBuffer) + " LSMID: " + loopLSMID);

                                                // add video to list
                                                m_LSMIDDataBase.AddLSMID(loopLSMID);

                                                // send getNext(0x60, 0x83)
                                                m_Sony.SyncSend(pScanDBSendWait, 0x60, 0x83);
                                                // tick
                                                tLastProcessed = Environment.TickCount;
                                            }
                                            else
                                            {
                                                // last packet
                                                log.WriteDebug("Finished receiving video list, last buffer: " + BitConverter.ToString(loopBuffer));
                                                // Ends the read loop. The timeout also ends it, and
                                                // either way the event below releases the waiter.
                                                mustRead = false;
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // check timeout
                                    mustTimeout = (Environment.TickCount - tLastProcessed) >= pScanDBTimeout;
                                }
                            }

                            if (mustTimeout)
                                log.WriteError("Timeout receiving video list. Timeout={0}", pScanDBTimeout);
                            else
                                log.WriteDebug("Time to receive all video list: {0}", Environment.TickCount - tLastProcessed);

                            // close listening thread
                            m_Sony.EndRecv();

                            // settiamo il fatto che il processo asincrono è finito
                            m_buildClipDBSyncEvent.Set();
                        }
                        else
                        {
                            log.WriteDebug("Sending command to Sony object...");

                            // standard command, send it
                            m_Sony.Send(buffer);
                        }
                    }
                    // fall to next loop without executing other commands
                    break;

                // exit loop
                case 1:
                    // The ports are closed on this thread, after its last send.
                    log.WriteDebug("Leaving ThreadLoop");
                    run = false;
                    m_Sony.Close();
                    if (m_Proxy != null)
                        m_Proxy.Close();
                    break;

                // timeout on message queue
                case WaitHandle.WaitTimeout:
                    if (FileTimeCodeRead != null)
                    {
                        // A replay file feeds its lines back through the packet handler as if they
                        // came from the device. At end of file ReadLine returns null and nothing
                        // is fed.
                        string sLine = FileTimeCodeRead.ReadLine();
                        if (sLine != null)
                        {
                            // The line's ASCII bytes become the packet, so the handler reads the
                            // text characters as packet bytes. Count uses the string length, which
                            // equals the byte count under ASCII encoding.
                            byte[] bArr = new ASCIIEncoding().GetBytes(sLine);
                            Sony9PinProtocol.SerialBufferEventArgs args = new Sony9PinProtocol.SerialBufferEventArgs();
                            args.Buffer = bArr;
                            args.Count = sLine.Length;
                            m_Sony_OnPacketReceived(this, args);
                        }
                    }
                    // Polling runs only on idle timeouts. Over counts 1 to 10, the five odd counts
                    // send the timecode request, the even counts 2 to 8 send the status request,
                    // and count 10 sends the LTC/VITC request before count resets. Queue activity
                    // does not reset count.
                    if (!m_isBuildClipDB)
                    {
                        // il meccanismo di build della lista è sincrono, non devo fare polling del timecode e dello stato
                        count++;
                        if (count == 10)
                        {
                            // request timecode LTC/VITC. This packet contains the timecode set prev.
                            m_Sony.Send(0x60, 0x81); // Request LTC/VITC 80 + 1
                            count = 0;
                        }
                        else if ((count & 1) == 1)
                        {
                            // notify start transmitting timecode. This packet is generated automatically
                            m_Sony.Send(0x61, 0x0C, 0x01); // Request LTC/VITC on port 00(? o 02?) 60 + 0C + 01
                        }
                        else
                        {
                            // request transport state (2 conscutive bytes). This packet contains the states.
                            m_Sony.Send(0x61, 0x20, 0x03); // Request the status for both the FIRST and the SECOND status byte 60 + 1 + 03
                        }
                    }
                    break;
                default:
                    // continue
                    break;
            }
        }

        // - close file timecode
        if (FileTimeCodeWrite != null)
            FileTimeCodeWrite.Close();
        if (FileTimeCodeRead != null)
            FileTimeCodeRead.Close();
    }

    // write timecode
    public TextWriter FileTimeCodeWrite { get; set; }
    // read timecode
    public TextReader FileTimeCodeRead { get; set; }

    /// <summary>
    /// Needs at least seven characters. Exactly the first seven are sent after the two command
    /// bytes, giving a nine-byte command.
    /// </summary>
    private void OpenLSMFile(string pLSMFileName)
    {
        log.WriteDebug("OpenLSMFile {0}", pLSMFileName);

        // outgoing buffer
        byte[] b = new byte[9];
        b[0] = 0x27;
        b[1] = 0x82;
        char[] c = pLSMFileName.ToCharArray();
        for (int i = 0; i < 7; i++)
        {
            b[2 + i] = (byte)c[i];
        }

        InternalSend(b);
    }

    /// <summary>
    /// The array is queued by reference, so a caller-built array must not be changed after the
    /// call. The run loop dequeues and sends it.
    /// </summary>
    private void InternalSend(params byte[] data)
    {
        log.WriteDebug("Enqueue (InternalSend) new command: {0}", BitConverter.ToString(data));

        m_QueueToSend.Enqueue(data);
    }

    /// <summary>
    /// Used by BuildVideoList; the replies it prompts are handled in m_Sony_OnPacketReceived.
    /// </summary>
    private void GetFirstLSMID()
    {
        log.WriteDebug("GetFirstLSMID");

        InternalSend(0x60, 0x82);
    }

    /// <summary>
    /// Queued from the packet handler once per ID reply, which keeps the non-exclusive scan moving
    /// one ID at a time.
    /// </summary>
    private void GetNextLSMID()
    {
        log.WriteDebug("GetNextLSMID");

        InternalSend(0x60, 0x83);
    }

    /// <summary>
    /// Called when the device reports a newly loaded name; the 0x91 reply it prompts sets Duration
    /// and arms VideoLoaded. The same seven-character rule as OpenLSMFile applies, here to the
    /// trimmed name from the device.
    /// </summary>
    private void GetLSMIDDuration(string videoId)
    {
        // external command outFrame = 0x67 for the last frame = duration

        byte[] b = new byte[9];
        b[0] = 0x67;
        b[1] = 0x91;
        char[] c = videoId.ToCharArray();
        for (int i = 0; i < 7; i++)
        {
            b[2 + i] = (byte)c[i];
        }

        InternalSend(b);
    }

    private void DumpBuffer(byte[] pBuffer)
    {
        log.WriteDebug("Buffer: " + BitConverter.ToString(pBuffer));
    }

    /// <summary>
    /// Decodes each packet from the device. The blocks below are separate ifs, so one packet can
    /// match several: ID-scan replies, timecode replies, status replies, loaded-name replies and
    /// duration replies. Byte 1 selects the reply kind and the last byte is treated as the
    /// checksum. The handler runs both for device packets and for lines fed from the replay file.
    /// </summary>
    private void m_Sony_OnPacketReceived(object sender, Sony9PinProtocol.SerialBufferEventArgs e)
    {
        int timecodeFF, timecodeSS, timecodeMM, timecodeHH;

        byte[] buffer = e.Buffer;
        int bufferCount = e.Count;

        // get name of the video
        if ((buffer[0] & 0xF0) == 0x70 && buffer[1] == 0x82) // responsio to previous buildDatabase getfirst(0x60, 0x82)
        {
            string LSMID = "";
            for (int i = 2; i < e.Count - 1; i++)
                LSMID += Convert.ToChar(e.Buffer[i]).ToString();

            // Three bytes or fewer means no ID characters, which ends a BuildVideoList scan. When
            // no scan is waiting, the end reply leaves the event untouched.
            if (bufferCount > 3)
            {
                // for scrolling all LSM ids when build database
                LSMID = LSMID.Trim();
                log.WriteDebug("Enumerating LSMID recv LSMID: {0}", LSMID);

                // bottom decisions: stop or sending getnext
                GetNextLSMID();

                // add video to list
                m_LSMIDDataBase.AddLSMID(LSMID);
            }
            else
            {
                // stop scrolling (LSMID doesn't exists) 
                log.WriteDebug("Stop enumerating LSMID");

                if (m_isBuildClipDB)
                {
                    m_isBuildClipDB = false;
                    m_buildClipDBSyncEvent.Set();
                }
            }
        }

        // get timecode
        if (bufferCount >= 7)
        {
            // Only these exact first-byte values are accepted, unlike the nibble checks elsewhere.
            // Seven bytes are needed: two command bytes, four time bytes and the checksum.
            if (buffer[0] == 0x74 && buffer[1] == 0x00 ||
                buffer[0] == 0x74 && buffer[1] == 0x04 ||
                buffer[0] == 0x74 && buffer[1] == 0x14 ||
                buffer[0] == 0x74 && buffer[1] == 0x06 ||
                buffer[0] == 0x74 && buffer[1] == 0x16 ||
                buffer[0] == 0x78 && buffer[1] == 0x04 ||
                buffer[0] == 0x78 && buffer[1] == 0x14 ||
                buffer[0] == 0x78 && buffer[1] == 0x16 ||
                buffer[0] == 0x78 && buffer[1] == 0x06)
            // each reply buffer[1] may be:
            // 0x00 = "entered Event"
            // 0x04 = request current playback time-code position
            // 0x14 = "on preset or set cue-in/out command"
            // 0x06 = "request LTC/VITC" - first packet
            // 0x16 = "request LTC/VITC" - second packet 
            {
                // Keeps the top bit of the hours byte so it can be put back after the offset
                // timecode is rewritten. Each byte is BCD: the high nibble is tens and the low
                // nibble is units, so 0x23 in the seconds byte reads as 2*10 + 3 = 23.
                byte timecodeSideBits = (byte)(buffer[5] & 128);   // 128 = 0x80 = 10000000
                timecodeHH = ((buffer[5] & 112) >> 4) * 10 + (buffer[5] & 15);
                timecodeMM = ((buffer[4] & 112) >> 4) * 10 + (buffer[4] & 15);
                timecodeSS = ((buffer[3] & 112) >> 4) * 10 + (buffer[3] & 15);
                // Frames are masked with 48 (0x30), so only two tens bits are used; the duration
                // and proxy decoders mask frames with 112 (0x70).
                timecodeFF = ((buffer[2] & 48) >> 4) * 10 + (buffer[2] & 15);

                // Generate receives the decoded hours, minutes, seconds and frames at the
                // configured rate.
                Timecode timecode = m_timecodeGenerator.Generate(timecodeHH, timecodeMM, timecodeSS, timecodeFF);

                // Example: the device reports frame 1000 and the offset is 100, so the timecode
                // becomes 1100. It is re-encoded as BCD and written into the packet, so the packet
                // cached for the proxy shows the same time as PlayerTimecode.
                if (m_bUseTimeCodeOffset && m_TimeOffset != 0)
                {
                    // offset clock
                    timecode = timecode.AddFrames(m_TimeOffset);

                    // convert frame in timebytes
                    TimeBytes tb = ConvertFrameToTimeBytes(timecode.Frame);

                    // insert new timecode in buffer
                    e.Buffer[5] = (byte)(tb.hh | timecodeSideBits);
                    e.Buffer[4] = tb.mm;
                    e.Buffer[3] = tb.ss;
                    e.Buffer[2] = tb.ff;

                    // compute new checksum
                    int checksum = 0;
                    // The checksum is the low byte of the sum of every byte before the last: bytes
                    // 0x74, 0x04, 0x00, 0x00, 0x00, 0x01 sum to 0x79, which becomes the last byte.
                    for (int i = 0; i < e.Count - 1; i++)
                    {
                        checksum += e.Buffer[i];
                    }
                    e.Buffer[e.Count - 1] = (byte)(checksum & 0xFF);
                }

                // save packet for proxy
                m_LastTimeCodePacket = e.Buffer;

                // change current time
                if (timecode != m_LastTimeCode)
                {
                    // Only a changed timecode is stored, written to the timecode file and
                    // announced, so repeated polls of a still frame raise nothing. The packet
                    // itself was cached for the proxy above on every match.
                    m_LastTimeCode = timecode;

                    // Each changed timecode is written as one line in its text form.
                    if (FileTimeCodeWrite != null)
                        FileTimeCodeWrite.WriteLine(timecode);

                    CallEvent((op) =>
                    {
                        if (TimeCodeChanged != null)
                            TimeCodeChanged(this, new TimeCodeChangedEventArgs(timecode));
                    });
                }

                // Set by the duration reply, so VideoLoaded fires on the first timecode packet
                // after a load's duration arrives, and only once per load.
                if (_doFireVideoLoaded)
                {
                    // video load has finished, fire event
                    _doFireVideoLoaded = false;

                    CallEvent((op) => {
                        VideoLoaded?.Invoke(this, new VideoLoadedArgs(m_LastVideoID));
                    });
                }
            }
        }

        // get extended status
        if (bufferCount >= 3 && (buffer[0] & 0xF0) == 0x70 && buffer[1] == 0x20)
        {
            // Starts at the enum's zero value, which stays the result when no table row matches.
            // Rows are tried in table order and the first match wins: a byte of 0x10 misses the
            // single-bit rows and matches FastForward, while 0x14 already matches Stopped through
            // bit 0x04.
            VideoDeviceStatus newStatus = 0;

            // eval status
            foreach (StatusMapping sm in statusMapping)
            {
                // DataPosition counts from the first data byte, so position 1 is packet index 3.
                // The length check keeps the last (checksum) byte out of the test, and a packet
                // too short for a row skips that row.
                int bufPos = sm.DataPosition + 2; // expected 0x61
                if (bufPos < buffer.Length - 1 && (buffer[bufPos] & sm.BitMask) == sm.BitValue)
                {
                    newStatus = sm.Status;
                    break;
                }
            }

            // Assigned through the setter, so StatusChanged fires only on a change.
            Status = newStatus;

            // save packet for proxy
            m_LastStatusPacket = e.Buffer;
        }

        // get video name
        if (bufferCount >= 3)
        {
            // Loaded-name reply: the characters between the command bytes and the checksum,
            // trimmed.
            if ((buffer[0] & 0xF0) == 0x70 && buffer[1] == 0x81) // 'Loaded LSM name'
            {
                string videoID = "";
                for (int i = 2; i < e.Count - 1; i++)
                    videoID += Convert.ToChar(e.Buffer[i]).ToString();

                videoID = videoID.Trim();
                // A repeated name does nothing, so the duration request and VideoAdded happen once
                // per change of loaded clip.
                if (videoID != m_LastVideoID)
                {
                    m_LastVideoID = videoID;

                    // Checked before adding, so VideoAdded fires only for IDs not yet in the list.
                    bool isNewClip = !m_LSMIDDataBase.ExistsLSMID(videoID);

                    // start task for reading video duration (for some reasons)
                    GetLSMIDDuration(videoID);

                    // update video list
                    if (isNewClip)
                        m_LSMIDDataBase.AddLSMID(videoID);

                    // alert new video incoming
                    if (isNewClip)
                        CallEvent((op) => { VideoAdded?.Invoke(this, new VideoAddedEventArgs(videoID)); });
                }
            }

            // Duration reply, prompted by GetLSMIDDuration.
            if ((buffer[0] & 0xF0) == 0x70 && buffer[1] == 0x91)
            {
                // Duration of LSM name - outFrame
                if ((buffer[0] & 0x0F) >= 4)
                {
                    // The low nibble of byte 0 is the data length, as in SetVideoName. Four or
                    // more data bytes carry a BCD time, decoded here with 0x70 masks on all four
                    // bytes; a shorter reply sets the duration to zero.
                    int durationHH = ((buffer[5] & 112) >> 4) * 10 + (buffer[5] & 15);
                    int durationMM = ((buffer[4] & 112) >> 4) * 10 + (buffer[4] & 15);
                    int durationSS = ((buffer[3] & 112) >> 4) * 10 + (buffer[3] & 15);
                    int durationFF = ((buffer[2] & 112) >> 4) * 10 + (buffer[2] & 15);

                    Timecode timecode = m_timecodeGenerator.Generate(durationHH, durationMM, durationSS, durationFF);

                    m_LastClipDurationTimeCode = timecode;
                    CallEvent((op) =>
                    {
                        if (DurationChanged != null)
                            DurationChanged(this, new TimeCodeChangedEventArgs(timecode));
                    });
                }
                else
                {
                    Timecode timecode = m_timecodeGenerator.Zero();

                    m_LastClipDurationTimeCode = timecode;
                    CallEvent((op) =>
                    {
                        if (DurationChanged != null)
                            DurationChanged(this, new TimeCodeChangedEventArgs(timecode));
                    });
                }

                // video load has finished
                _doFireVideoLoaded = true;
            }
        }
    }

    /// <summary>
    /// Handles packets from the controller on the proxy port, and only while the proxy is enabled.
    /// Pause-at-frame positions have the offset removed and are re-checksummed before forwarding.
    /// Status and timecode requests are answered from the last packets cached by the device handler
    /// and never reach the device. Any other packet goes to the device unchanged; when the proxy is
    /// disabled, nothing is forwarded or answered.
    /// </summary>
    private void m_Proxy_OnPacketReceived(object sender, Sony9PinProtocol.SerialBufferEventArgs e)
    {
        if (m_Sony != null && m_Proxy != null)
        {
            // tcheck proxy
            if (m_ProxyEnabled)
            {
                byte[] buffer = e.Buffer;

                // intercept packets 
                if (buffer[0] == 0x24 && buffer[1] == 0x31) // pause at frame
                {
                    // offset timecode (if enabled) only for specific packets
                    if (m_bUseTimeCodeOffset && m_TimeOffset != 0)
                    {
                        // Example: with an offset of 100, a request for frame 1100 in offset time
                        // becomes 1000 before it reaches the device, matching PauseAtFrame.
                        byte timecodeSideBits = (byte)(buffer[5] & 128);   // 128 = 0x80 = 10000000
                        int timecodeHH = ((buffer[5] & 112) >> 4) * 10 + (buffer[5] & 15);
                        int timecodeMM = ((buffer[4] & 112) >> 4) * 10 + (buffer[4] & 15);
                        int timecodeSS = ((buffer[3] & 112) >> 4) * 10 + (buffer[3] & 15);
                        int timecodeFF = ((buffer[2] & 112) >> 4) * 10 + (buffer[2] & 15);

                        Timecode timecode = m_timecodeGenerator.Generate(timecodeHH, timecodeMM, timecodeSS, timecodeFF);

                        // offset clock
                        timecode = timecode.AddFrames(-m_TimeOffset);

                        // convert frame in timebytes
                        TimeBytes tb = ConvertFrameToTimeBytes(timecode.Frame);

                        // insert new timecode in buffer
                        e.Buffer[5] = (byte)(tb.hh | timecodeSideBits);
                        e.Buffer[4] = tb.mm;
                        e.Buffer[3] = tb.ss;
                        e.Buffer[2] = tb.ff;

                        // compute new checksum
                        int checksum = 0;
                        for (int i = 0; i < e.Count - 1; i++)
                        {
                            checksum += e.Buffer[i];
                        }
                        e.Buffer[e.Count - 1] = (byte)(checksum & 0xFF);
                    }
                }
                else if (buffer[0] == 0x61 && buffer[1] == 0x20) // get status extended
                {
                    // If no status packet has arrived yet, the request gets no reply; either way
                    // it is not sent to the device.
                    if (m_LastStatusPacket != null)
                        m_Proxy.SendRaw(m_LastStatusPacket, m_LastStatusPacket.Length);
                    return;
                }
                else if (buffer[0] == 0x61 && buffer[1] == 0x0C ||
                    buffer[0] == 0x61 && buffer[1] == 0x0A) // timecode stuff
                {
                    // Used for both the 0x0C and 0x0A timecode requests; the cached packet already
                    // carries any offset.
                    if (m_LastTimeCodePacket != null)
                        m_Proxy.SendRaw(m_LastTimeCodePacket, m_LastTimeCodePacket.Length);
                    return;
                }

                // standard command, send to EVS
                m_Sony.SendRaw(e.Buffer, e.Count);
            }
        }
    }

    /// <summary>
    /// Builds a Timecode from an absolute frame count, using the configured rate and drop-frame
    /// setting, then encodes it.
    /// </summary>
    private TimeBytes ConvertFrameToTimeBytes(long frame)
    {
        Timecode timecode = new Timecode(m_timecodeGenerator.FrameRate, m_timecodeGenerator.HasDropFrames, frame);
        return ConvertFrameToTimeBytes(timecode);
    }

    /// <summary>
    /// Encodes each part as BCD with the tens in the high nibble: 23 seconds gives (2 &lt;&lt; 4) +
    /// 3 = 0x23, and 9 frames gives 0x09. This is the inverse of the decoding in the packet
    /// handler.
    /// </summary>
    private TimeBytes ConvertFrameToTimeBytes(Timecode timecode)
    {
        var (ts, fr) = timecode.ToTimeSpanWithFraction();

        return new TimeBytes()
        {
            ff = (byte)(((fr / 10) << 4) + (fr % 10)),
            ss = (byte)(((ts.Seconds / 10) << 4) + (ts.Seconds % 10)),
            mm = (byte)(((ts.Minutes / 10) << 4) + (ts.Minutes % 10)),
            hh = (byte)(((ts.Hours / 10) << 4) + (ts.Hours % 10))
        };
    }
    #endregion

    #region Private fields

    // serial port data
    private string m_SerialPort = null;
    /// <summary>
    /// Lower-cased and compared with "rec", "playout" and "rec_playout" to decide the recorder and
    /// player roles.
    /// </summary>
    private string m_TypeDevice = null;
    private int m_Speed = 0;
    private Parity m_Parity = Parity.None;
    private int m_Databits = 0;
    private StopBits m_Stopbits = StopBits.One;

    // --
    private Sony9PinProtocol m_Sony = null;

    /// <summary>
    /// Written by the packet handler and read through PlayerTimecode, RecorderTimecode and
    /// CurrentUnadaptedAbsoluteVideoFrame.
    /// </summary>
    private Timecode m_LastTimeCode;
    /// <summary>
    /// Set from each duration reply; zero when the reply carries no time.
    /// </summary>
    private Timecode m_LastClipDurationTimeCode;

    /// <summary>
    /// Null means events are raised synchronously on the thread that detects the change.
    /// </summary>
    private SynchronizationContext m_SynchCtx = null;

    // timecode offset in frames
    private long m_TimeOffset = 0;
    private VideoDeviceStatus m_videoStatus;

    /// <summary>
    /// Signalled when a clip scan ends: by the packet handler for BuildVideoList, or by the run
    /// loop in exclusive mode. It is auto-reset, so each Set releases a single wait.
    /// </summary>
    private AutoResetEvent m_buildClipDBSyncEvent = new AutoResetEvent(false);

    /// <summary>
    /// IDs collected by scans, by loaded-name replies and by AddVideo; GetVideoList reads them.
    /// </summary>
    private LSMIDDataBase m_LSMIDDataBase = new LSMIDDataBase();
    /// <summary>
    /// True only during a non-exclusive scan; while it is set, idle timeouts send no polling
    /// commands.
    /// </summary>
    private bool m_isBuildClipDB = false;
    /// <summary>
    /// When false, incoming timecode and outgoing pause positions are used as they are, whatever
    /// TimeOffset holds.
    /// </summary>
    private bool m_bUseTimeCodeOffset = true;

    private TimecodeGenerator m_timecodeGenerator = null;
    private int m_waitTimeOut = 0;
    private int m_scanDBTimeout = 0;
    private int m_scanDBSendWait = 0;
    private string m_componentName = "";
    private string m_descriptionsFile = "";
    private int m_descriptionsPollingTime = 0;
    /// <summary>
    /// Created in Open, and only when a file name is set.
    /// </summary>
    private ClipDescriptionDatabase m_Descriptions = null;

    private Thread operationsThread = null;
    private Logger log = null;
    public string ErrorString { get; set; }

    // proxy
    private Sony9PinProtocol m_Proxy = null;
    private bool m_ProxyEnabled = false;
    public event EventHandler ProxyEnabledChanged;
    /// <summary>
    /// Latest timecode and status replies from the device, kept as whole packets so the proxy can
    /// send them back unchanged.
    /// </summary>
    private byte[] m_LastTimeCodePacket = null;
    private byte[] m_LastStatusPacket = null;

    // Puts TRUE when a new load is sent to EVS VT and it will be done (receives timecode).
    // Then fire an event to alert it.
    private bool _doFireVideoLoaded;

    /// <summary>
    /// Same value as PlayerTimecode.
    /// </summary>
    public Timecode RecorderTimecode
    {
        get { return m_LastTimeCode; }
    }
    #endregion
}
