/*
 * Connects one EVSChannel's video device to clip operations and keeps the shared EVSManager clip
 * database in step. The constructor stores the channel and runs InitUI, which casts the channel's
 * Video object to player, recorder, container and time-offset interfaces; any interface the device
 * lacks stays null. Playout channels then look up each ID in the container's video list, while
 * other channels start recording. The handlers mark or preset cue frames, save clips under a free
 * ID from the container and reload the device list; Reset reconfigures the port and repeats
 * InitUI.
 */
using System;
using System.Linq;
using System.Xml;
using Lanrilin.Magma.Common.Timecode;
using Lanrilin.Magma.Playout.Core.VideoDevices;


namespace Lanrilin.Magma.VideoDevices.EVS
{
	public class EVSChannelControl
	{
		EVSChannel m_channel;

		/// <summary>
		/// Each field is the same device object seen through one interface, or null when it lacks
		/// that interface; most handlers use them without a check, so they need a device that
		/// implements it.
		/// </summary>
		private Playout.Core.VideoDevices.IVideoPlayer m_Video;
		private Playout.Core.VideoDevices.IVideoRecorder m_VideoRecorder;
		private Playout.Core.VideoDevices.IVideoContainer m_VideoContainer;
		private Playout.Core.VideoDevices.IVideoTimeOffset m_VideoTimeOffset;

		/// <summary>
		/// Last cue frames as ints, taken from the player's current timecode or from a parsed
		/// timecode; the recorder is told separately.
		/// </summary>
		private int m_clipCueIn;
		private int m_clipCueOut;

		public EVSChannelControl(EVSChannel pChannel)
		{

			m_channel = pChannel;

			// InitUI has to run first because it fills m_VideoContainer; without a container no
			// VideoAdded subscription is made.
			InitUI();

			if (m_VideoContainer != null)
				m_VideoContainer.VideoAdded += new Playout.Core.VideoDevices.VideoEventHandler<Playout.Core.VideoDevices.VideoAddedEventArgs>(m_sonyPlayer_OnLSMID);
		}

		public void Close()
		{

		}

		private void ReloadClipDB()
		{
			if (m_VideoContainer != null)
			{
				// Asks the device to rebuild its video list, passing the channel's LoadDBTimeout.
				m_VideoContainer.BuildVideoList(m_channel.LoadDBTimeout);
			}
		}

		private void FillClipComboBox()
		{
			// Needs m_VideoContainer set; each listed ID is looked up in the manager's database,
			// which trims it first.
			foreach (string id in from x in m_VideoContainer.GetVideoList() select x.VideoID)
			{
				EVSManager.Instance().GetClipByLSMID(id);
			}
		}

		void m_sonyPlayer_OnLSMID(object sender, Playout.Core.VideoDevices.VideoAddedEventArgs e)
		{
			EVSManager.Instance().GetClipByLSMID(e.VideoID);
		}

		private void AddPhaseTimeCodeToTSVideoManager(XmlDocument phaseXML, CRS_PhaseCode phaseCode, string phaseName)
		{
			// The XPath picks the frame element under root whose Phase attribute is the enum's
			// integer value, so a code whose value is 2 yields /root/frame[@Phase="2"].
			phaseXML.SelectSingleNode("/root/frame[@Phase=\"" + Convert.ToInt32(phaseCode).ToString() + "\"]");
		}

		private void InitMatchCodePhases()
		{
			XmlDocument phaseXML = new XmlDocument();

			AddPhaseTimeCodeToTSVideoManager(phaseXML, CRS_PhaseCode.FirstHalf, "First Half");
			AddPhaseTimeCodeToTSVideoManager(phaseXML, CRS_PhaseCode.SecondHalf, "Second Half");
			AddPhaseTimeCodeToTSVideoManager(phaseXML, CRS_PhaseCode.FirstExtraTime, "First Extra Time");
			AddPhaseTimeCodeToTSVideoManager(phaseXML, CRS_PhaseCode.SecondExtraTime, "Second Extra Time");
		}

		private void InitUI()
		{
			m_Video = m_channel.Video as Playout.Core.VideoDevices.IVideoPlayer;
			m_VideoRecorder = m_channel.Video as Playout.Core.VideoDevices.IVideoRecorder;
			m_VideoContainer = m_channel.Video as Playout.Core.VideoDevices.IVideoContainer;
			m_VideoTimeOffset = m_channel.Video as Playout.Core.VideoDevices.IVideoTimeOffset;

			if (m_channel.Type == EVSChannelType.EVSPlayoutChannel)
			{
				FillClipComboBox();
			}
			else
			{
				if (m_VideoRecorder != null)
					m_VideoRecorder.Record();
			}
		}

		private void m_toolStringVideoManager_OnVideoSynchPrepareSynchPoints(object sender, EventArgs e)
		{
			InitMatchCodePhases();
		}

		private void m_toolStringVideoManager_OnVideoSynchModalForm(object sender, EventArgs e)
		{
			// Needs m_VideoTimeOffset to be non-null.
			var frame = m_VideoTimeOffset.CurrentUnadaptedAbsoluteVideoFrame;
		}

		private void buttonOpenClip_Click(object sender, EventArgs e)
		{
			m_VideoContainer.LoadVideo("");
			m_Video.Play();
		}

		private void buttonRefreshClip_Click(object sender, EventArgs e)
		{
			FillClipComboBox();
		}

		private void btnMarkIn_Click(object sender, EventArgs e)
		{
			// Stores the player's current frame and lets the recorder set its own cue-in; mark-out
			// mirrors this.
			m_clipCueIn = (int)m_Video.PlayerTimecode.Frame;
			m_VideoRecorder.SetCueIn();
		}

		private void btnMarkOut_Click(object sender, EventArgs e)
		{
			m_clipCueOut = (int)m_Video.PlayerTimecode.Frame;
			m_VideoRecorder.SetCueOut();
		}

		private void btnSaveClip_Click(object sender, EventArgs e)
		{
			// Salvataggio e aggiunta database
			string lsmid = m_VideoContainer.GetAvailableVideoID();
			string clipname = string.Format("Clip {0} {1} [{2}]", DateTime.Now.ToShortDateString(), DateTime.Now.ToShortTimeString(), lsmid);

			// The ID is preset before saving; the entry is then added at the front of the database
			// and written to disk, and the device list is rebuilt and read again.
			m_VideoContainer.PresetVideoID(lsmid);
			m_VideoContainer.SaveVideo(lsmid);

			EVSManager.Instance().AddClipToDB(lsmid, clipname);
			ReloadClipDB();
			FillClipComboBox();
		}

		private void buttonDeleteClip_Click(object sender, EventArgs e)
		{

		}

		private void buttonSetMarkIn_Click(object sender, EventArgs e)
		{
			// Settiamo mark in indicato
			string textTc = "10:30:20:10";

			// For "10:30:20:10" the split gives hh 10, mm 30, ss 20, ff 10; the player's
			// TimecodeGenerator turns these into an absolute frame count, cast to int, which
			// becomes the preset cue-in.
			string[] splTc = textTc.Split(new char[] { ':' });

			int hh = int.Parse(splTc[0]);
			int mm = int.Parse(splTc[1]);
			int ss = int.Parse(splTc[2]);
			int ff = int.Parse(splTc[3]);

			TimecodeGenerator timecodeGenerator = m_Video.GetTimecodeGenerator();

			m_clipCueIn = (int)timecodeGenerator.Generate(hh, mm, ss, ff).Frame;

			m_VideoRecorder.PresetCueIn(m_clipCueIn);
		}

		private void buttonsetMarkOut_Click(object sender, EventArgs e)
		{
			// Settiamo mark out indicato
			string textTc = "10:30:20:10";

			string[] splTc = textTc.Split(new char[] { ':' });

			int hh = int.Parse(splTc[0]);
			int mm = int.Parse(splTc[1]);
			int ss = int.Parse(splTc[2]);
			int ff = int.Parse(splTc[3]);

			TimecodeGenerator timecodeGenerator = m_Video.GetTimecodeGenerator();

			// Same parsing as mark-in, but the result becomes the preset cue-out.
			m_clipCueOut = (int)timecodeGenerator.Generate(hh, mm, ss, ff).Frame;

			m_VideoRecorder.PresetCueOut(m_clipCueOut);
		}

		private void btnReset_Click(object sender, EventArgs e)
		{
			string port = "com1";

			// InitUI runs again so the interface fields match the channel's Video after the reset,
			// then the manager rewrites the whole configuration file.
			m_channel.Reset(port);
			InitUI();

			EVSManager.Instance().SaveConfiguration();
		}

		private void cmbSerialPort_SelectedIndexChanged(object sender, EventArgs e)
		{

		}

		private void timerLoadClipDB_Tick(object sender, EventArgs e)
		{

		}

		private void buttonRefreshClipDB_Click(object sender, EventArgs e)
		{
			// The device list is rebuilt before the lookup so the lookup reads the new list.
			ReloadClipDB();
			FillClipComboBox();
		}
	}
}
