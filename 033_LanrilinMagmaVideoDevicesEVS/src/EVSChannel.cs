/*
 * Builds one EVS channel from an XML configuration node and runs an EVSVideoPlayer for it on a
 * dedicated thread. The constructor only parses attributes into fields. Start launches
 * Sony9PinThread, which creates the player, exposes it through the player, recorder, container,
 * time-offset and proxy interfaces, subscribes logging handlers, opens the device and then runs
 * StartOperations. The m_syncDone event links the two sides: Start waits for the signal given
 * after the device opens, and Close waits for the one given when StartOperations returns. The
 * interface fields are assigned only on that thread, so BuildClipDB, BuildClipDBEx, StartRecord
 * and StopRecord depend on Start having run first.
 */
using System;
using System.Linq;
using System.Threading;
using System.Xml;


using System.Xml.Serialization;

using System.IO;
using System.IO.Ports;

using Lanrilin.Magma.Playout.Core.VideoDevices;

namespace Lanrilin.Magma.VideoDevices.EVS
{
    public class EVSChannel
    {
        /// <summary>
        /// Milliseconds that Close waits for the channel thread to report it has left
        /// StartOperations before aborting it.
        /// </summary>
        private const int CLOSE_TIMEOUT = 5000;
        private const int FRAME_RATE = 25;
        private const bool HAS_DROP_FRAMES = false; //drop-frame is not used on EVS

        private string m_channelName;
        private SynchronizationContext m_syncCtx;
        private string m_COMPort;
        private int m_COMPortSpeed;
        private Parity m_COMPortParity;
        private int m_COMPortDataBits;
        private StopBits m_COMPortBitsStop;

        private string m_COMProxyPort;
        /// <summary>
        /// Created on the channel thread and set back to null by Close; Close treats null as a
        /// channel that is not running.
        /// </summary>
        private EVSVideoPlayer m_sony9PinVideoPlayer_private = null;
        /// <summary>
        /// This and the next four fields all refer to the same EVSVideoPlayer object, seen through
        /// different interfaces; they stay null until the channel thread assigns them.
        /// </summary>
        private IVideoPlayer m_VideoPlayer;
        private IVideoRecorder m_VideoRecorder;
        private IVideoContainer m_VideoContainer;
        private IVideoTimeOffset m_VideoTimeOffset;
        private IVideoProxy m_VideoProxy;

        private EVSChannelType m_Type;
        private bool m_defaultPlayout;
        private bool m_defaultRecord;
        /// <summary>
        /// The field initialisers are the values used when the matching attribute is absent; the
        /// constructor applies separate fallbacks when the attribute is present but cannot be
        /// parsed.
        /// </summary>
        private int m_channelSyncTimeout = 10;
        private int m_channelLoadDBTimeout = 60000;
        /// <summary>
        /// Stays 0 when SyncSendTimeout is absent, since it has no initialiser.
        /// </summary>
        private int m_syncSendTimeout;
        private bool m_bUseTimeCodeOffset;

        private Thread m_sonyVideoThread;
        /// <summary>
        /// Auto-reset, so each Set releases one wait: normally the first is consumed by Start and
        /// the second by Close. If Start timed out before the first Set, that pending signal is
        /// taken by Close instead.
        /// </summary>
        private AutoResetEvent m_syncDone = new AutoResetEvent(false);

        /// <summary>
        /// Null until the channel thread has created the player.
        /// </summary>
        public IVideoDevice Video
        {
            get { return m_VideoPlayer; }
        }

        public EVSChannelType Type
        {
            get { return m_Type; }
        }

        public string Name
        {
            get { return m_channelName; }
        }

        public bool DefaultPlayout
        {
            get { return m_defaultPlayout; }
        }

        public bool DefaultRecord
        {
            get { return m_defaultRecord; }
        }

        public int LoadDBTimeout
        {
            get { return m_channelLoadDBTimeout; }
        }

        public string COMPort
        {
            get { return m_COMPort; }
        }

        public string COMProxyPort
        {
            get { return m_COMProxyPort; }
        }

        public int SyncTimeout
        {
            get { return m_channelSyncTimeout; }
        }

        public int SyncSendTimeout
        {
            get { return m_syncSendTimeout; }
        }

        public bool UseTimeCodeOffset
        {
            get { return m_bUseTimeCodeOffset; }
        }

        /// <summary>
        /// These paths are read by the channel thread when it creates the player, so they must be
        /// set before Start; a null or empty value means no file is opened.
        /// </summary>
        public string FileTimeCodeRead
        {
            get; set;
        }

        public string FileTimeCodeWrite
        {
            get; set;
        }

        #region Constructor

        /// <summary>
        /// Name, Port and Type are required: if one is missing, the attribute lookup returns null
        /// and reading Value throws NullReferenceException. Every other attribute is optional.
        /// </summary>
        public EVSChannel(SynchronizationContext pSyncCtx, XmlNode pChannelConfig)
        {
            m_sony9PinVideoPlayer_private = null;

            // memorizza il sync context della GUI che verrà utilizzato per la generazione dei messaggi
            m_syncCtx = pSyncCtx;

            // crea la struttura dati per i dati obligatori dei canali
            m_channelName = pChannelConfig.Attributes["Name"].Value;
            m_COMPort = pChannelConfig.Attributes["Port"].Value;
            if (pChannelConfig.Attributes["ProxyPort"] != null)
            {
                m_COMProxyPort = pChannelConfig.Attributes["ProxyPort"].Value;
            }

            // channel type
            if (pChannelConfig.Attributes["Type"].Value == "REC")
            {
                // Type is compared case-sensitively; any value other than "REC" makes a playout
                // channel.
                m_Type = EVSChannelType.EVSRecordChannel;
            }
            else
            {
                m_Type = EVSChannelType.EVSPlayoutChannel;
            }

            // default playout channel attributes
            if (pChannelConfig.Attributes["DefaultPlayout"] != null && !bool.TryParse(pChannelConfig.Attributes["DefaultPlayout"].Value, out m_defaultPlayout))
            {
                // A missing DefaultPlayout leaves the field at its default of false; an
                // unparseable value ends up false as well.
                m_defaultPlayout = false;
            }

            // default record channel attributes
            if (pChannelConfig.Attributes["DefaultRecord"] != null && !bool.TryParse(pChannelConfig.Attributes["DefaultRecord"].Value, out m_defaultRecord))
            {
                m_defaultRecord = false;
            }

            // sync TimeOut
            if (pChannelConfig.Attributes["SyncTimeOut"] != null && !Int32.TryParse(pChannelConfig.Attributes["SyncTimeOut"].Value, out m_channelSyncTimeout))
            {
                m_channelSyncTimeout = 10;
            }

            // loadDB TimeOut
            if (pChannelConfig.Attributes["LoadDBTimeout"] != null && !Int32.TryParse(pChannelConfig.Attributes["LoadDBTimeout"].Value, out m_channelLoadDBTimeout))
            {
                // This fallback differs from the field initialiser: an absent attribute gives
                // 60000, while one that is present but unparseable gives 10000.
                m_channelLoadDBTimeout = 10000;
            }

            // Channel send timeout for synchronous command
            if (pChannelConfig.Attributes["SyncSendTimeout"] != null && !Int32.TryParse(pChannelConfig.Attributes["SyncSendTimeout"].Value, out m_syncSendTimeout))
            {
                m_syncSendTimeout = 10;
            }

            // check if use time code offset or not
            if (pChannelConfig.Attributes["UseTimeCodeOffset"] != null && !bool.TryParse(pChannelConfig.Attributes["UseTimeCodeOffset"].Value, out m_bUseTimeCodeOffset))
            {
                // An absent attribute gives false from the field default, while an unparseable
                // value gives true.
                m_bUseTimeCodeOffset = true;
            }

            // serial port default value
            m_COMPortSpeed = 38400;

            // get ComSpeed
            if (pChannelConfig.Attributes["ComSpeed"] != null)
            {
                // A failed TryParse overwrites the 38400 default with 0, so only an absent
                // ComSpeed keeps 38400.
                Int32.TryParse(pChannelConfig.Attributes["ComSpeed"].Value, out m_COMPortSpeed);
            }

            // Initializes a new instance according to given parity property.
            m_COMPortParity = Parity.Odd;
            // ComParity maps 0 to None, 1 to Odd and 2 to Even; any other number, or text that
            // does not parse, leaves Odd. Example: "2" gives Parity.Even.
            int nParity = 1;
            if (pChannelConfig.Attributes["ComParity"] != null && Int32.TryParse(pChannelConfig.Attributes["ComParity"].Value, out nParity))
            {
                if (nParity == 0)
                {
                    m_COMPortParity = Parity.None;
                }
                else if (nParity == 1)
                {
                    m_COMPortParity = Parity.Odd;
                }
                else if (nParity == 2)
                {
                    m_COMPortParity = Parity.Even;
                }
            }

            // Initializes a new instance according to given data bits
            m_COMPortDataBits = 8;
            if (pChannelConfig.Attributes["ComDataBits"] != null)
            {
                // As with ComSpeed, an unparseable value overwrites the default of 8 with 0.
                Int32.TryParse(pChannelConfig.Attributes["ComDataBits"].Value, out m_COMPortDataBits);
            }

            // Imposta default per il bits stop
            int nStopBits = 1;
            m_COMPortBitsStop = StopBits.One;
            // Same scheme as parity: 0, 1 and 2 map to None, One and Two, and anything else keeps
            // One.
            if (pChannelConfig.Attributes["ComBitsStop"] != null && Int32.TryParse(pChannelConfig.Attributes["ComBitsStop"].Value, out nStopBits))
            {
                if (nStopBits == 0)
                {
                    m_COMPortBitsStop = StopBits.None;
                }
                else if (nStopBits == 1)
                {
                    m_COMPortBitsStop = StopBits.One;
                }
                else if (nStopBits == 2)
                {
                    m_COMPortBitsStop = StopBits.Two;
                }
            }

        }

        #endregion

        #region Avvio

        // file videoplayer channel
        public void Start()
        {
            // An empty port skips thread creation and leaves the channel unopened; a null port
            // passes this test.
            if (m_COMPort == "")
            {
                LogWarning(String.Format("EVSChannel: channel [{0}] cannot be started due to an empty COM port ", this.m_channelName));
                return;
            }

            LogInfo(String.Format("EVSChannel: channel [{0}] starting", this.m_channelName));

            //Start the Sony video thread associated to the selected COM port
            m_sonyVideoThread = new Thread(new ThreadStart(Sony9PinThread));
            m_sonyVideoThread.Name = m_channelName + " Thread";
            // IsBackground means this thread does not keep the process alive at exit.
            m_sonyVideoThread.IsBackground = true;
            m_sonyVideoThread.Priority = ThreadPriority.Highest;
            m_sonyVideoThread.Start();

            // Waits up to 15 seconds for the thread to report that the device opened; on timeout
            // Start still returns and logs "started", and the thread keeps running.
            m_syncDone.WaitOne(15000);

            LogInfo(String.Format("EVSChannel: channel [{0}] started", this.m_channelName));
        }

        /// <summary>
        /// Close returns at once when no player exists, so Reset also works on a channel that never
        /// started; an empty new port leaves it stopped.
        /// </summary>
        public void Reset(string pCOMPort)
        {
            LogInfo(String.Format("EVSChannel: channel [{0}] reset new port name [{1}]", this.m_channelName, pCOMPort));
            //close the old one
            Close();

            //set do default values everything which could have changed
            m_COMPort = pCOMPort;

            //and restart the channel
            Start();
        }

        /// <summary>
        /// Per the note below, closing the player ends the channel thread's run loop; Close then
        /// waits for the second m_syncDone signal.
        /// </summary>
        public void Close()
        {
            if (m_sony9PinVideoPlayer_private == null)
            {
                return;
            }

            LogInfo(String.Format("EVSChannel: closing channel [{0}]", this.m_channelName));

            //  clossing sony port cause to torminate the sony sony9PinVideoPlayer.Run thread
            m_sony9PinVideoPlayer_private.Close();

            if (!m_syncDone.WaitOne(CLOSE_TIMEOUT))
            {
                LogInfo(String.Format("EVSChannel: channel [{0}] doesn't respond to close commant try to abort thread", this.m_channelName));
                // Join after Abort waits until the thread has actually ended before the player
                // reference is dropped.
                m_sonyVideoThread.Abort();
                m_sonyVideoThread.Join();
                LogInfo(String.Format("EVSChannel: channel [{0}] thread execution aborted", this.m_channelName));
            }

            // Cleared so that a second Close returns early; the interface fields still refer to
            // the closed player.
            m_sony9PinVideoPlayer_private = null;
            LogInfo(String.Format("EVSChannel: channel [{0}] closed", this.m_channelName));
        }

        /// <summary>
        /// Uses m_VideoContainer, which the channel thread assigns, so this throws
        /// NullReferenceException if called before the player exists. The elapsed time is the
        /// TickCount difference in milliseconds and is passed to LogInfo whether or not loading
        /// succeeded.
        /// </summary>
        public void BuildClipDB()
        {
            int startTime = Environment.TickCount;
            if (!m_VideoContainer.BuildVideoList(m_channelLoadDBTimeout))
            {
                LogError("EVSChannel: BuildClipDB cannot load EVS clip DB on port " + m_COMPort);
            }
            LogInfo(String.Format("EVSChannel: channel [{0}] BuildClipDB time [{1}] msec.", this.m_channelName, Environment.TickCount - startTime));
        }

        /// <summary>
        /// Same as BuildClipDB, but loads through BuildVideoListExclusive.
        /// </summary>
        public void BuildClipDBEx()
        {
            int startTime = Environment.TickCount;
            if (!m_VideoContainer.BuildVideoListExclusive(m_channelLoadDBTimeout))
            {
                LogError("EVSChannel: BuildClipDBEx cannot load EVS clip DB on port " + m_COMPort);
            }
            LogInfo(String.Format("EVSChannel: channel [{0}] BuildClipDBEx time [{1}] msec.", this.m_channelName, Environment.TickCount - startTime));
        }

        public void StartRecord()
        {
            // Returns silently when the player has not been created.
            if (m_VideoRecorder == null)
            {
                return;
            }
            LogInfo(String.Format("EVSChannel: start record on channel [{0}]", this.m_channelName));
            m_VideoRecorder.SetCueIn();
        }

        /// <summary>
        /// Order matters: cue-out is sent first, the ID is preset and the video saved under that
        /// ID, and only after the save is the clip list reloaded. Unlike StartRecord, this method
        /// has no null check, so calling it before the player exists throws.
        /// </summary>
        public void StopRecord(string pLSMID)
        {
            //stop record, and create the video within the player EVS
            m_VideoRecorder.SetCueOut();

            //assign LSMID to new created video
            m_VideoContainer.PresetVideoID(pLSMID);

            //save video with preset LSMID
            m_VideoContainer.SaveVideo(pLSMID);

            LogInfo(String.Format("EVSChannel: stop record on channel [{0}] making clip lsmid [{1}]", this.m_channelName, pLSMID));

            // reload EVS clip list database
            int startTime = Environment.TickCount;
            if (!m_VideoContainer.BuildVideoList(m_channelLoadDBTimeout))
            {
                LogError("EVSChannel: cannot load EVS clip DB on port " + m_COMPort);
            }
            LogInfo(String.Format("EVSChannel: stop record on channel [{0}] BuildClipDB time [{1}] msec.", this.m_channelName, Environment.TickCount - startTime));
        }

        #endregion

        /// <summary>
        /// Only casts state; passing anything other than an EVSChannel throws InvalidCastException.
        /// </summary>
        private void WatchDogTimerCallback(object state)
        {
            EVSChannel watchDog = (EVSChannel)state;
        }

        // channel thread funcion 
        private void Sony9PinThread()
        {
            // Runs for the whole life of the channel. Any exception, including one from Open, ends
            // the thread after logging; in that case m_syncDone is not set and Start waits its
            // full 15 seconds.
            try
            {
                LogInfo(String.Format("EVSChannel: Sony9PinThread thread started SerialPort [{0}] ProxyPort [{1}]", m_COMPort, m_COMProxyPort));

                // create the EVS video player object
                m_sony9PinVideoPlayer_private = new EVSVideoPlayer(
                    m_COMPort, m_COMPortSpeed, m_COMPortParity, m_COMPortDataBits, m_COMPortBitsStop,
                    FRAME_RATE,
                    HAS_DROP_FRAMES,
                    m_syncCtx,
                    m_bUseTimeCodeOffset, m_channelSyncTimeout, m_channelLoadDBTimeout, m_syncSendTimeout,
                    "", "", null
                    );

                // The streams are opened here on the channel thread, from paths set before Start;
                // an invalid path throws into the catch below, and the channel does not open.
                if (!String.IsNullOrEmpty(FileTimeCodeRead))
                {
                    m_sony9PinVideoPlayer_private.FileTimeCodeRead = new StreamReader(FileTimeCodeRead);
                }
                if (!String.IsNullOrEmpty(FileTimeCodeWrite))
                {
                    m_sony9PinVideoPlayer_private.FileTimeCodeWrite = new StreamWriter(FileTimeCodeWrite);
                }

                // All five interfaces point to one object, so handlers subscribed through
                // different interfaces all belong to the same player.
                m_VideoPlayer = m_sony9PinVideoPlayer_private;
                m_VideoRecorder = m_sony9PinVideoPlayer_private;
                m_VideoTimeOffset = m_sony9PinVideoPlayer_private;
                m_VideoContainer = m_sony9PinVideoPlayer_private;
                m_VideoProxy = m_sony9PinVideoPlayer_private;

                m_VideoPlayer.ConnectedChanged += new VideoEventHandler(m_sony9PinVideoPlayer_OnConnectionStatusChanged);
                m_VideoContainer.VideoAdded += new VideoEventHandler<VideoAddedEventArgs>(m_sony9PinVideoPlayer_OnLSMID);
                m_VideoProxy.ProxyEnabledChanged += new EventHandler(m_sony9PinVideoPlayer_OnProxyStatusChanged);
                m_VideoTimeOffset.TimeOffsetChanged += new VideoEventHandler(m_sony9PinVideoPlayer_OnTimeOffsetChanged);
                m_VideoPlayer.StatusChanged += new VideoEventHandler(m_sony9PinVideoPlayer_OnVideoStatusChanged);

                // enable EVS proxy only on serial port selected
                if (m_COMProxyPort != null && m_COMProxyPort != "")
                {
                    // The proxy port is set before the proxy is enabled; with no ProxyPort, proxy
                    // settings are left untouched.
                    m_sony9PinVideoPlayer_private.SetProxyPort(m_COMProxyPort);
                    m_VideoProxy.ProxyEnabled = true;
                }

                LogInfo(String.Format("EVSChannel: Sony9PinThread try to open with speed={0}, parity={1}, databits={2}, bitsstop={3}", m_COMPortSpeed, m_COMPortParity.ToString(), m_COMPortDataBits, m_COMPortBitsStop));

                //try open the device and make other neccesarry initialization
                m_VideoPlayer.Open();

                //check for any errors
                if (!string.IsNullOrEmpty(m_sony9PinVideoPlayer_private.ErrorString))
                {
                    // A non-empty ErrorString after Open is only logged; the thread still signals
                    // Start and goes on to StartOperations.
                    LogError(m_sony9PinVideoPlayer_private.ErrorString);
                }

                // The Set below releases Start's wait, and StartOperations then runs on this
                // thread until it returns.
                LogInfo(String.Format("EVSChannel: Sony9PinThread sony player opened"));

                // device opened ok
                m_syncDone.Set();

                // start listening for remote commands
                m_VideoPlayer.StartOperations();

                // This second signal, given once StartOperations has returned, is the one Close
                // waits for.
                m_syncDone.Set();

                LogInfo(String.Format("EVSChannel: Sony9PinThread sony player exit from run loop"));
            }
            catch (Exception exc)
            {
                LogInfo(String.Format("EVSChannel: Sony9PinThread [{0}] exception [{1}]", this.m_channelName, exc.Message));
            }
        }

        #region Eventi IVideoDevice

        /// <summary>
        /// These handlers only log the channel name and the argument text, using an empty string
        /// for null arguments.
        /// </summary>
        private void m_sony9PinVideoPlayer_OnTimeOffsetChanged(object sender, EventArgs e)
        {
            LogInfo(String.Format("EVSChannel : m_sony9PinVideoPlayer_OnTimeOffsetChanged [{0}] [{1}]", this.m_channelName, e != null ? e.ToString() : string.Empty));
        }

        private void m_sony9PinVideoPlayer_OnProxyStatusChanged(object sender, EventArgs e)
        {
            LogInfo(String.Format("EVSChannel : m_sony9PinVideoPlayer_OnProxyStatusChanged [{0}] [{1}]", this.m_channelName, e != null ? e.ToString() : string.Empty));
        }

        private void m_sony9PinVideoPlayer_OnLSMID(object sender, VideoAddedEventArgs e)
        {
            LogInfo(String.Format("EVSChannel : m_sony9PinVideoPlayer_OnLSMID [{0}] [{1}]", this.m_channelName, e != null ? e.ToString() : string.Empty));
        }

        private void m_sony9PinVideoPlayer_OnVideoStatusChanged(IVideoDevice sender, EventArgs e)
        {
            LogInfo(String.Format("EVSChannel : m_sony9PinVideoPlayer_OnVideoStatusChanged [{0}] [{1}]", this.m_channelName, e != null ? e.ToString() : string.Empty));
        }

        private void m_sony9PinVideoPlayer_OnConnectionStatusChanged(IVideoDevice sender, EventArgs e)
        {
            LogInfo(String.Format("EVSChannel : m_sony9PinVideoPlayer_OnConnectionStatusChanged [{0}] [{1}]", this.m_channelName, e != null ? e.ToString() : string.Empty));
        }

        #endregion

        /// <summary>
        /// The logging methods have empty bodies, so every message built in this class is
        /// discarded.
        /// </summary>
        private void LogWarning(string line) { }
        private void LogInfo(string line) { }
        private void LogError(string line) { }
    }
}
