/*
 * Trace listener that writes XML records to size-limited, timestamped .svclog files. Each event
 * takes a lock and calls CheckSize, which opens the first file on the first event. After that,
 * every 50th event rolls to a new file once the current one is over the size limit and deletes the
 * oldest files beyond the count limit. TraceForwarded re-traces forwarded text at its parsed level
 * or writes it raw.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.Eventing;
using System.IO;
using System.Xml.Linq;


namespace Lanrilin.Magma.Service.Gpio
{
	public class TraceWriter : XmlWriterTraceListener, IDisposable
	{
		private bool _initialSetupComplete = false;
		private object _lockObj = new object();
		private string _sBaseFileName = "C:/TraceWriterFolder/defaultName";
		private string _sCurrentFileName = "";
		private uint _nMaxSingleLogFileSize = 50 * 1024 * 1024; //50 MB
		private uint _nMaxNumberOfLogFiles = 30;
		/// <summary>
		/// Starting at 1 makes the first event open a log file before anything is written.
		/// </summary>
		private uint _nCheckCountdown = 1;

		public TraceWriter(string baseFileName = "C:/TraceWriterFolder/defaultName", uint maxSingleFileMBSize = 50, uint maxNumberOfFiles = 30) : base("")
		{
			Init(baseFileName, maxSingleFileMBSize, maxNumberOfFiles);
		}

		public TraceWriter(XElement xLog) : base("")
		{
			Init(xLog);
		}

		new public void Dispose()
		{
			Writer.Close();
			base.Dispose();
		}

		/// <summary>
		/// The lock stops a roll on one thread from racing a write on another.
		/// </summary>
		public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string message)
		{
			lock (_lockObj)
			{
				CheckSize();
				base.TraceEvent(eventCache, source, eventType, id, message);
			}
		}

		public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string format, params object[] args)
		{
			lock (_lockObj)
			{
				CheckSize();
				base.TraceEvent(eventCache, source, eventType, id, format, args);
			}
		}

		private void Init(XElement xLog)
		{
			string baseFileName = _sBaseFileName;
			// The default is turned back into MB because Init converts MB to bytes.
			uint maxSingleFileMBSize = _nMaxSingleLogFileSize / (1024 * 1024); //From bytes to MB
			uint maxNumberOfFiles = _nMaxNumberOfLogFiles;
			if (xLog != null)
			{
				if (xLog.Attribute("logFile") != null)
				{
					baseFileName = xLog.Attribute("logFile").Value;
				}
				if (xLog.Attribute("size") != null)
				{
					// A failed parse leaves 0 in the out variable.
					uint.TryParse(xLog.Attribute("size").Value, out maxSingleFileMBSize);
				}
				if (xLog.Attribute("numFiles") != null)
				{
					uint.TryParse(xLog.Attribute("numFiles").Value, out maxNumberOfFiles);
				}
			}
			Init(baseFileName, maxSingleFileMBSize, maxNumberOfFiles);
		}

		private void Init(string baseFileName = "C:/TraceWriterFolder/defaultName", uint maxSingleFileMBSize = 50, uint maxNumberOfFiles = 30)
		{
			if (!String.IsNullOrEmpty(baseFileName))
			{
				_sBaseFileName = baseFileName;
			}
			// A value of 0 or 1 keeps the existing limit; for example 200 becomes 209715200 bytes.
			if (maxSingleFileMBSize > 1)
			{
				_nMaxSingleLogFileSize = maxSingleFileMBSize * 1024 * 1024; //From MB to bytes
			}
			_nMaxNumberOfLogFiles = maxNumberOfFiles;
			Name = Path.GetFileNameWithoutExtension(_sCurrentFileName);
		}
		private string BuildFileName()
		{
			// The sortable "s" timestamp with colons replaced gives file names that sort oldest
			// first.
			_sCurrentFileName = _sBaseFileName + "_" + DateTime.Now.ToString("s").Replace(':', '-') + ".svclog";
			Directory.CreateDirectory(Path.GetDirectoryName(_sCurrentFileName));
			return _sCurrentFileName;
		}

		private void CheckSize()
		{
			if (--_nCheckCountdown == 0)
			{
				_nCheckCountdown = 50;
				Stream theFileStream = null;
				if (_initialSetupComplete)
				{
					// Writer is a StreamWriter here, because it was set at the first roll.
					theFileStream = ((StreamWriter)Writer).BaseStream as FileStream;
				}
				// Before setup the stream is null, but the first operand short-circuits so Length
				// is never read.
				if ((!_initialSetupComplete) || theFileStream.Length > _nMaxSingleLogFileSize)
				{
					if (_initialSetupComplete)
					{
						Writer.Close();
					}

					Writer = new StreamWriter(BuildFileName());

					string dir = Path.GetDirectoryName(_sBaseFileName);
					string baseFileName = Path.GetFileNameWithoutExtension(_sBaseFileName);
					string[] files = Directory.GetFiles(dir, baseFileName + "*" + ".svclog");
					if (files.Length > _nMaxNumberOfLogFiles)
					{
						Array.Sort(files);
						// For example, 32 files with a limit of 30 deletes the first two after
						// sorting.
						for (int i = 0; i < files.Length - _nMaxNumberOfLogFiles; i++)
						{
							try
							{
								File.Delete(files[i]);
							}
							catch
							{
								// This re-enters TraceEvent on the same thread, and the reentrant
								// lock allows it; the countdown was just reset to 50, so no nested
								// roll occurs.
								Trace.TraceError("Error deleting logifile " + files[i]);
							}
						}
					}
					if (!_initialSetupComplete)
					{
						_initialSetupComplete = true;
					}
				}
			}
		}

		public void TraceForwarded(string sForwarded)
		{
			bool bHandled;
			try
			{
				bHandled = TraceIncomingFromMono(sForwarded);
			}
			catch (ArgumentOutOfRangeException)
			{
				// Not in the expected layout; written raw below.
				bHandled = false;
			}
			if (bHandled)
			{
				return;
			}

			try
			{
				lock (_lockObj)
				{
					CheckSize();
					Writer.WriteLine(sForwarded);
					Writer.Flush();
				}
			}
			catch (Exception)
			{
				// Never mind if there's an error
			}

		}

		/// <summary>
		/// For a message like "C:\x\Foo.dll Error : Low : text", the level parses as "Error" and
		/// "text" is traced as an error.
		/// </summary>
		private bool TraceIncomingFromMono(string sMessage)
		{
			// Expects a ".dll <level> : <granularity> : <text>" layout; a message missing a marker
			// makes Substring throw, and the caller then writes the message raw.
			int nPosA = sMessage.IndexOf(".dll ") + 5;
			int nPosB = sMessage.LastIndexOf('\\', nPosA) + 1; ;
			string sClass = sMessage.Substring(nPosB, nPosA - nPosB);
			nPosB = nPosA;
			nPosA = sMessage.IndexOf(" : ");
			string sLevel = sMessage.Substring(nPosB, nPosA - nPosB);
			nPosB = nPosA + 3;
			nPosA = sMessage.IndexOf(" : ", nPosB);
			string sPermissionGranularity = sMessage.Substring(nPosB, nPosA - nPosB);
			nPosB = nPosA + 3;
			sMessage = sMessage.Substring(nPosB);

			bool bRet = false;
			// Every branch returns true, so the raw write in TraceForwarded runs only when parsing fails.
			switch (sLevel)
			{
				case "Error":
					Trace.TraceError(sMessage);
					bRet = true;
					break;
				case "Warning":
					Trace.TraceWarning(sMessage);
					bRet = true;
					break;
				case "Information":
					Trace.TraceInformation(sMessage);
					bRet = true;
					break;
				default:
					Trace.TraceInformation(sMessage);
					bRet = true;
					break;
			}
			return bRet;
		}
	}
}
