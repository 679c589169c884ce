/*
 * Holds the process-wide channel list and clip database, reached through Instance(), which creates
 * the object lazily without locking. LoadConfiguration must run first: it builds and starts a
 * channel for every child of the EVS root, builds the device clip list on default playout
 * channels, reads the clip-database file into memory and remembers both paths. SaveConfiguration
 * and AddClipToDB later rewrite those files by assembling XML text, parsing it with LoadXml and
 * saving it over the stored path.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Xml;
using System.IO.Ports;
using System.Security;

namespace Lanrilin.Magma.VideoDevices.EVS
{
	public class EVSManager
	{
		List<EVSChannel> m_EVSChannels = new List<EVSChannel>();
		public List<EVSChannel> Channels { get { return m_EVSChannels; } }

		List<EVSClip> m_EVSClipDB = new List<EVSClip>();

		string m_configXML;
		string m_clipDBXML;

		private static EVSManager m_instance;

		void SaveClipDB()
		{
			// Values pass through SecurityElement.Escape so quotes or angle brackets in IDs and
			// names keep the text well-formed; the whole file is rewritten on each call.
			String clipDBXML = "<EVSClipDB>";

			foreach (EVSClip clip in m_EVSClipDB)
			{
				clipDBXML += String.Format("<EVSClip LSMID=\"{0}\" Name=\"{1}\" />", SecurityElement.Escape(clip.LSMID), SecurityElement.Escape(clip.Name));
			}

			clipDBXML += "</EVSClipDB>";

			XmlDocument document = new XmlDocument();
			document.LoadXml(clipDBXML);
			document.Save(m_clipDBXML);
		}

		public static EVSManager Instance()
		{
			if (m_instance == null)
				m_instance = new EVSManager();
			return m_instance;
		}

		public void LoadConfiguration(string pConfigXML, string pClipDB, int pLoadEVSClipDBEx, int pLoadEVSClipDBSendWait)
		{
			XmlDocument document = new XmlDocument();

			LogInfo(String.Format("EVSManager: load configuration from [{0}] clip database [{1}]", pConfigXML, pClipDB));

			foreach (string port in SerialPort.GetPortNames())
				LogInfo(String.Format("EVSManager: found serial port [{0}]", port));

			// Load configuration
			m_configXML = pConfigXML;
			// One XmlDocument serves both files; the second Load replaces the first document's
			// contents.
			document.Load(pConfigXML);

			foreach (XmlElement evsChannelXML in document.SelectNodes("/EVS/*"))
			{
				// Any element name under EVS counts as a channel; it gets the caller's current
				// SynchronizationContext, which is null on a thread that has none.
				EVSChannel evsChannel = new EVSChannel(SynchronizationContext.Current, evsChannelXML);

				evsChannel.FileTimeCodeWrite = evsChannelXML.GetAttribute("FileTimeCodeWrite");
				evsChannel.FileTimeCodeRead = evsChannelXML.GetAttribute("FileTimeCodeRead");

				evsChannel.Start();

				// Zero selects BuildClipDB and any other value selects BuildClipDBEx; in both
				// branches only DefaultPlayout channels build a list.
				if (pLoadEVSClipDBEx == 0)
				{
					if (evsChannel.DefaultPlayout)
						evsChannel.BuildClipDB();
				}
				else
				{
					if (evsChannel.DefaultPlayout)
						evsChannel.BuildClipDBEx();
				}

				LogInfo(string.Format("EVSManager: adding channel [{0}]", evsChannel.Name));

				m_EVSChannels.Add(evsChannel);
			}

			// Load clip database
			m_clipDBXML = pClipDB;
			document.Load(pClipDB);

			foreach (XmlNode clip in document.SelectNodes("/EVSClipDB/*"))
			{
				// Entries missing either the LSMID or the Name attribute are skipped.
				string lsmid = clip.Attributes["LSMID"] != null ? clip.Attributes["LSMID"].Value : null;
				string name = clip.Attributes["Name"] != null ? clip.Attributes["Name"].Value : null;

				if (lsmid != null && name != null)
					m_EVSClipDB.Add(new EVSClip(lsmid, name));
			}
		}

		public void SaveConfiguration()
		{
			String evsChannelsXML = "<EVS>";

			foreach (EVSChannel channel in m_EVSChannels)
			{
				// Booleans are written with ToString, giving True or False.
				String type = channel.Type == EVSChannelType.EVSPlayoutChannel ? "OUT" : "REC";
				string name = channel.Name;
				string port = channel.COMPort;
				string proxyPort = channel.COMProxyPort;

				evsChannelsXML += String.Format("<Channel Type=\"{0}\" Name=\"{1}\" Port=\"{2}\" ProxyPort=\"{3}\" DefaultPlayout=\"{4}\" DefaultRecord=\"{5}\" SyncTimeOut=\"{6}\" LoadDBTimeout=\"{7}\" SyncSendTimeout=\"{8}\" UseTimeCodeOffset=\"{9}\" FileTimeCodeWrite=\"{10}\" FileTimeCodeRead=\"{11}\" />", type, name, port, proxyPort, channel.DefaultPlayout.ToString(), channel.DefaultRecord.ToString(), channel.SyncTimeout.ToString(), channel.LoadDBTimeout.ToString(), channel.SyncSendTimeout.ToString(), channel.UseTimeCodeOffset.ToString(), SecurityElement.Escape(channel.FileTimeCodeWrite), SecurityElement.Escape(channel.FileTimeCodeRead) );
			}

			evsChannelsXML += "</EVS>";

			XmlDocument document = new XmlDocument();
			document.LoadXml(evsChannelsXML);
			document.Save(m_configXML);
		}

		public EVSClip GetClipByLSMID(string pLSMID)
		{
			// Only the argument is trimmed; stored IDs must match exactly, case included, and the
			// first match or null is returned. A null argument throws NullReferenceException.
			string lsmIDToSearch = pLSMID.Trim();

			return m_EVSClipDB.Find(clip => clip.LSMID == lsmIDToSearch);
		}

		public void AddClipToDB(string pLSMID, string pName)
		{
			// Inserting at index 0 keeps the newest entry first; duplicates are not checked, so a
			// lookup then finds the newest.
			m_EVSClipDB.Insert(0, new EVSClip(pLSMID, pName));

			SaveClipDB();
		}

		public EVSChannel GetDefaultPlayoutChannel()
		{
			// Returns the first flagged channel in load order, or null.
			foreach (EVSChannel channel in m_EVSChannels)
			{
				if (channel.DefaultPlayout)
					return channel;
			}

			return null;
		}

		public EVSChannel GetDefaultRecordChannel()
		{
			foreach (EVSChannel channel in m_EVSChannels)
			{
				if (channel.DefaultRecord)
					return channel;
			}

			return null;
		}

		public void CloseChannels()
		{
			foreach (EVSChannel channel in m_EVSChannels)
			{
				channel.Close();
			}
		}

		void LogWarning(string line)
		{
		}

		void LogInfo(string line)
		{
		}
	}
}
