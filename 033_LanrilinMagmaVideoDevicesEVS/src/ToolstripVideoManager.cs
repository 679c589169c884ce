/*
 * Toolbar logic for one video device. SetVideo casts the device to player, recorder, time-offset
 * and proxy interfaces and subscribes to their events, capturing the SynchronizationContext on its
 * first call so offset changes are posted back to it. Transport handlers call the player and then
 * raise OnUserAction with the matching control type. Sync, delay and go-to handlers raise events
 * whose IntegerModalDialogEventArgs carry a value in and out, and the returned Result sets the
 * time offset or a pause frame. FrameToString and StringToFrame convert between frame counts and
 * timecode text using the player's frame rate.
 */
using System;
using System.Collections.Generic;
using Lanrilin.Magma.Playout.Core.VideoDevices;
using System.Threading;

namespace Lanrilin.Magma.VideoDevices.EVS
{
	public class ToolstripVideoManagerEventArgs : EventArgs
	{
		public VideoControlType Action { get; private set; }

		public ToolstripVideoManagerEventArgs(VideoControlType pAction)
		{
			Action = pAction;
		}
	}

	public class ToolstripVideoManager
	{
		/// <summary>
		/// Named frame position; ToString returns only the name.
		/// </summary>
		public class SynchPoint
		{
			public string Name { get; set; }
			public int TimeCode { get; set; }

			public SynchPoint(string name, int timecode)
			{
				this.Name = name;
				this.TimeCode = timecode;
			}

			public override string ToString()
			{
				return this.Name;
			}
		}

		/// <summary>
		/// The handler writes Result and the raiser reads it once the event returns.
		/// </summary>
		public class IntegerModalDialogEventArgs : EventArgs
		{
			public int Result { get; set; }
		}

		public event EventHandler<ToolstripVideoManagerEventArgs> OnUserAction;
		public event EventHandler<IntegerModalDialogEventArgs> OnVideoSynchModalForm;
		public event EventHandler OnVideoSynchPrepareSynchPoints;
		public event EventHandler<IntegerModalDialogEventArgs> OnVideoDelayModalForm;
		public event EventHandler<IntegerModalDialogEventArgs> OnVideoGoToModalForm;

		private int m_LastTimeCode;
		private List<SynchPoint> m_SynchPoints = new List<SynchPoint>();
		public List<SynchPoint> SynchPoints
		{
			get { return m_SynchPoints; }
		}

		/// <summary>
		/// Starts true; the setter refreshes the display on every change.
		/// </summary>
		private bool m_UseHmsfTimecode = true;
		public bool UseHmsfTimecode
		{
			get
			{
				return m_UseHmsfTimecode;
			}
			set
			{
				m_UseHmsfTimecode = value;
				RefreshTimeCode();
			}
		}

		public void RefreshTimeCode()
		{
		}

		private void btnVideoSynch_Click(object sender, EventArgs e)
		{
			// Sync points are prepared before the dialog runs so its handlers can use them.
			if (OnVideoSynchPrepareSynchPoints != null)
				OnVideoSynchPrepareSynchPoints(this, EventArgs.Empty);

			if (OnVideoSynchModalForm != null)
			{
				IntegerModalDialogEventArgs args = new IntegerModalDialogEventArgs();
				this.OnVideoSynchModalForm(this, args);
				// The new offset is the chosen frame minus the current unadapted frame, so a
				// Result of 1500 while that frame is 1200 gives an offset of 300.
				m_VideoTimeWarper.TimeOffset = args.Result - m_VideoTimeWarper.CurrentUnadaptedAbsoluteVideoFrame;
			}
		}

		private void textTcDisplay_DoubleClick(object sender, EventArgs e)
		{
			UseHmsfTimecode = !UseHmsfTimecode;
		}

		/// <summary>
		/// Does nothing when no handler is attached.
		/// </summary>
		private void RaiseUserActionEvent(VideoControlType pVideoControlType)
		{
			if (OnUserAction != null)
			{
				OnUserAction(this, new ToolstripVideoManagerEventArgs(pVideoControlType));
			}
		}

		private void btnPlay_Click(object sender, EventArgs e)
		{
			m_Video.Play();
			this.RaiseUserActionEvent(VideoControlType.Play);
		}
		private void btnPause_Click(object sender, EventArgs e)
		{
			m_Video.Pause();
			this.RaiseUserActionEvent(VideoControlType.Pause);
		}
		private void btnStop_Click(object sender, EventArgs e)
		{
			m_Video.Stop();
			this.RaiseUserActionEvent(VideoControlType.Stop);
		}

		private void btnWarp_Click(object sender, EventArgs e)
		{
			m_Video.Warp();
			this.RaiseUserActionEvent(VideoControlType.Warp);
		}
		private void btnFast_Click(object sender, EventArgs e)
		{
			m_Video.FastForward();
			this.RaiseUserActionEvent(VideoControlType.Fastfwd);
		}
		private void btnRewind_Click(object sender, EventArgs e)
		{
			m_Video.Rewind();
			this.RaiseUserActionEvent(VideoControlType.Rewind);
		}

		private void btnJogBack_Click(object sender, EventArgs e)
		{
			// The sign picks direction: -1 goes back, 1 goes forward, for both jog and shuttle.
			this.m_Video.Jog(-1);
			this.RaiseUserActionEvent(VideoControlType.JogN);
		}
		private void btnJogForw_Click(object sender, EventArgs e)
		{
			this.m_Video.Jog(1);
			this.RaiseUserActionEvent(VideoControlType.JogP);
		}
		private void btnShuttleBack_Click(object sender, EventArgs e)
		{
			this.m_Video.Shuttle(-1);
			this.RaiseUserActionEvent(VideoControlType.ShuttleN);
		}
		private void btnShuttleFore_Click(object sender, EventArgs e)
		{
			this.m_Video.Shuttle(1);
			this.RaiseUserActionEvent(VideoControlType.ShuttleP);
		}

		private void btnVideoDelay_Click(object sender, EventArgs e)
		{
			// With no handler the delay resets to zero; otherwise the handler gets the current
			// offset, truncated to int, and its Result replaces it.
			if (OnVideoDelayModalForm == null)
			{
				m_VideoTimeWarper.TimeOffset = 0;
				return;
			}

			IntegerModalDialogEventArgs args = new IntegerModalDialogEventArgs();
			args.Result = (int)m_VideoTimeWarper.TimeOffset;
			OnVideoDelayModalForm(this, args);
			m_VideoTimeWarper.TimeOffset = args.Result;
		}

		private void toolVideoDeltaUp_Click(object sender, EventArgs e)
		{
			// Nudges the offset by one in either direction.
			m_VideoTimeWarper.TimeOffset += 1;
		}
		private void toolVideoDeltaDown_Click(object sender, EventArgs e)
		{
			m_VideoTimeWarper.TimeOffset -= 1;
		}

		public string FrameToString(int tc)
		{
			int ss, ff, mm, hh;

			// At 25 fps, frame 93760 gives hh 1, mm 62 % 60 = 2, ss 3750 % 60 = 30 and ff 10, so
			// "01:02:30.10". FrameRate must be non-zero.
			hh = tc / (m_Video.FrameRate * 3600);
			mm = (tc / (m_Video.FrameRate * 60)) % 60;
			ss = (tc / (m_Video.FrameRate)) % 60;
			ff = tc % m_Video.FrameRate;

			return String.Format("{0:D2}:{1:D2}:{2:D2}.{3:D2}", hh, mm, ss, ff);
		}

		/// <summary>
		/// Text with a colon has its spaces removed and is read by length at fixed positions: 11
		/// for hh:mm:ss.ff, 10 for h:mm:ss.ff, 8 for hh:mm:ss and 7 for h:mm:ss. Separators are not
		/// checked, and digits come from subtracting '0'. At 25 fps "01:02:30.10" gives (3600 + 120
		/// + 30) * 25 + 10 = 93760.
		/// </summary>
		public int StringToFrame(string val)
		{
			try
			{
				if (val.Contains(":"))
				{
					val = val.Replace(" ", "");
					int hh = 0;
					int mm = 0;
					int ss = 0;
					int ff = 0;

					if (val.Length == 11)
					{
						// hh:mm:ss.ff
						hh = (val[0] - '0') * 10 + (val[1] - '0');
						mm = (val[3] - '0') * 10 + (val[4] - '0');
						ss = (val[6] - '0') * 10 + (val[7] - '0');
						ff = (val[9] - '0') * 10 + (val[10] - '0');
					}
					else if (val.Length == 10)
					{
						// h:mm:ss.ff
						hh = (val[0] - '0');
						mm = (val[2] - '0') * 10 + (val[3] - '0');
						ss = (val[5] - '0') * 10 + (val[6] - '0');
						ff = (val[8] - '0') * 10 + (val[9] - '0');
					}
					else if (val.Length == 8)
					{
						hh = (val[0] - '0') * 10 + (val[1] - '0');
						mm = (val[3] - '0') * 10 + (val[4] - '0');
						ss = (val[6] - '0') * 10 + (val[7] - '0');
					}
					else if (val.Length == 7)
					{
						hh = (val[0] - '0');
						mm = (val[2] - '0') * 10 + (val[3] - '0');
						ss = (val[5] - '0') * 10 + (val[6] - '0');
					}
					// A frame is returned only when hh + mm + ss is above zero, so "00:00:00.05"
					// or any other length yields -1.
					if (hh + mm + ss > 0) return ((hh * 3600) + (mm * 60) + ss) * m_Video.FrameRate + ff;
				}
				else
				{
					try
					{
						// Text without a colon is a plain frame count; parse failures and any
						// other exception give -1.
						return Int32.Parse(val);
					}
					catch
					{
						return -1;
					}
				}
				return -1;
			}
			catch
			{
				return -1;
			}
		}

		private void btnGoTo_Click(object sender, EventArgs e)
		{
			// The dialog is seeded with the last seen frame; only a Result above zero pauses, so 0
			// and -1 are ignored.
			if (OnVideoGoToModalForm == null) return;
			IntegerModalDialogEventArgs args = new IntegerModalDialogEventArgs();
			args.Result = m_LastTimeCode;
			this.OnVideoGoToModalForm(this, args);
			if (args.Result > 0) m_Video.PauseAtFrame(args.Result);
		}

		private void btnRecord_Click(object sender, EventArgs e)
		{
			m_VideoRecorder.Record();
		}

		IVideoPlayer m_Video;
		IVideoRecorder m_VideoRecorder;
		IVideoProxy m_VideoProxy;
		IVideoTimeOffset m_VideoTimeWarper;
		SynchronizationContext m_SynchCtx;

		public ToolstripVideoManager()
		{
		}

		public void SetVideo(IVideoDevice video)
		{
			// The context is captured only on the first SetVideo call, so that call decides where
			// offset changes are posted.
			if (m_SynchCtx == null)
				m_SynchCtx = SynchronizationContext.Current;

			// Handlers on the previous device are removed before the fields are replaced.
			if (m_Video != null)
			{
				m_Video.StatusChanged -= new VideoEventHandler(m_Video_OnVideoStatusChanged);
				m_Video.TimeCodeChanged -= new VideoEventHandler<TimeCodeChangedEventArgs>(m_Video_OnTimeCode);
			}
			if (m_VideoTimeWarper != null)
			{
				m_VideoTimeWarper.TimeOffsetChanged -= new VideoEventHandler(m_VideoTimeWarper_OnTimeOffsetChanged);
			}

			m_Video = video as IVideoPlayer;
			m_VideoRecorder = video as IVideoRecorder;
			// Time offset and proxy are cast from the player, so a device that is not a player
			// leaves both null.
			m_VideoTimeWarper = m_Video as IVideoTimeOffset;
			m_VideoProxy = m_Video as IVideoProxy;

			if (m_Video != null)
			{
				// Seeds the last frame so the first timecode event refreshes only if the frame
				// differs.
				m_LastTimeCode = (int)m_Video.PlayerTimecode.Frame;
				RefreshTimeCode();
				m_Video.StatusChanged += new VideoEventHandler(m_Video_OnVideoStatusChanged);
				m_Video.TimeCodeChanged += new VideoEventHandler<TimeCodeChangedEventArgs>(m_Video_OnTimeCode);
			}

			if (m_VideoTimeWarper != null)
			{
				m_VideoTimeWarper.TimeOffsetChanged += new VideoEventHandler(m_VideoTimeWarper_OnTimeOffsetChanged);
			}

			if (m_VideoProxy != null)
			{
				m_VideoProxy.ProxyEnabledChanged += new EventHandler(m_VideoProxy_OnProxyStatusChanged);
			}
		}

		public void Close()
		{
			if (m_Video != null)
			{
				m_Video.StatusChanged -= new VideoEventHandler(m_Video_OnVideoStatusChanged);
				m_Video.TimeCodeChanged -= new VideoEventHandler<TimeCodeChangedEventArgs>(m_Video_OnTimeCode);
			}
			if (m_VideoTimeWarper != null)
			{
				m_VideoTimeWarper.TimeOffsetChanged -= new VideoEventHandler(m_VideoTimeWarper_OnTimeOffsetChanged);
			}
		}

		private void m_VideoTimeWarper_OnTimeOffsetChanged(object sender, EventArgs e)
		{
			// Posts back to the captured context.
			m_SynchCtx.Post(op =>
			{
				m_VideoTimeWarper.TimeOffset.ToString();
			}, e);
		}

		private void m_Video_OnTimeCode(IVideoDevice sender, TimeCodeChangedEventArgs e)
		{
			// Identical frames are ignored so the display refreshes only on change.
			if (m_LastTimeCode != e.TimeCode.Frame)
			{
				m_LastTimeCode = (int)e.TimeCode.Frame;
				RefreshTimeCode();
			}
		}

		private void m_Video_OnVideoStatusChanged(IVideoDevice d, EventArgs __)
		{
		}

		private void btnProxySwitch_Click(object sender, EventArgs e)
		{
			// Toggles the proxy only when the device supports it.
			if (m_VideoProxy != null) m_VideoProxy.ProxyEnabled = !m_VideoProxy.ProxyEnabled;
		}

		private void m_VideoProxy_OnProxyStatusChanged(object sender, EventArgs e)
		{
		}

	}
}
