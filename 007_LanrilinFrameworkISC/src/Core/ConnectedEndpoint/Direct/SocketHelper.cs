using System;
using System.Net.Sockets;

using static Lanrilin.Framework.ISC.Core.Configuration.Application;
using Lanrilin.Framework.Logging;

namespace Lanrilin.Framework.ISC.Core.ConnectedEndpoint.Direct
{
	public class SocketHelper
	{
		public static void Configure(Socket sock)
		{
			Init();
			// keepAliveInterval is in seconds and is used for both the idle time and the probe
			// interval. For example, 8 gives 8000 ms for each. A value of 0 or less leaves the
			// socket unchanged.
			if (keepAliveInterval > 0)
				SetKeepAlive(sock, (ulong)(keepAliveInterval) * 1000, (ulong)(keepAliveInterval) * 1000);
		}
		static int keepAliveInterval = 8;
		static int maxBacklog = 20; // default value

		public static int GetBacklog(int backlog)
		{
			Init();
			// A configured value of 0 or less means no cap. For example, a cap of 20 with 100
			// requested gives 20.
			return maxBacklog <= 0 ? backlog : Math.Min(maxBacklog, backlog);
		}

		public static int GetKeepAlive()
		{
			Init();
			return keepAliveInterval;
		}

		public static bool UseAsynchSockConnectCalls = false;

		static bool init = false;
		static object syncher = new object();
		/// <summary>
		/// Configuration is read once, guarded by a double check around the lock. int.Parse throws
		/// on a non-numeric setting.
		/// </summary>
		static void Init()
		{
			if (init) return;
			lock (syncher)
			{
				if (!init)
				{
					maxBacklog = int.Parse(FrameworkConfiguration.Get("TCP/Backlog", maxBacklog.ToString()).Value);
					keepAliveInterval = int.Parse(FrameworkConfiguration.Get("TCP/Keepalive", keepAliveInterval.ToString()).Value);
					init = true;
				}
			}
		}

		/// <summary>
		/// Sets keepalive values for the specified socket instance
		/// </summary>
		/// <param name="sock">A socket instance</param>
		/// <param name="time">Timeout since last data packet, before initiating keepalive probes</param>
		/// <param name="interval">Interval between keepalive probes</param>
		/// <returns>A boolean specifying whether this operation succeeded</returns>
		private static bool SetKeepAlive(Socket sock, ulong time, ulong interval)
		{
			// if either time or interval is 0, disable keepalive
			const uint ReturnByteCount = 12;
			try
			{
				//Array to hold input values
				var input = new byte[ReturnByteCount];

				//Pack input into byte struct
				ulong[] mdwInput = { (time == 0 || interval == 0) ? 0ul : 1ul, time, interval };
				// Packs three 32-bit little-endian fields (on/off, time, interval) into 12 bytes.
				// Only the low 32 bits of each ulong are kept.
				for (int i = 0; i < mdwInput.Length; i++)
				{
					input[(i * 4) + 3] = (byte)((mdwInput[i] >> 24) & 0xff);
					input[(i * 4) + 2] = (byte)((mdwInput[i] >> 16) & 0xff);
					input[(i * 4) + 1] = (byte)((mdwInput[i] >> 8) & 0xff);
					input[i * 4] = (byte)(mdwInput[i] & 0xff);
				}

				//Create bytestruct for result (bytes pending on server socket)
				var result = BitConverter.GetBytes((int)0);

				//Write SIO_VALS to Socket IOControl
				sock.IOControl(IOControlCode.KeepAliveValues, input, result);
			}
			catch (Exception)
			{
				// Failure is reported only through the return value, and Configure ignores it.
				return false;
			}
			return true;
		}

		/// <summary>
		/// Each part is guarded separately. "##" marks a part whose lookup threw, and "null" marks
		/// one that is absent.
		/// </summary>
		public static string GetSocketDescription(Socket s)
		{
			string handleString;
			try
			{
				handleString = s != null ? s.Handle.ToString() : "null";
			}
			catch (Exception)
			{
				handleString = "##";
			}
			var localEndpoint = string.Empty;
			try
			{
				localEndpoint = s != null && s.IsBound && s.LocalEndPoint != null ? s.LocalEndPoint.ToString() : "null";
			}
			catch (Exception)
			{
				localEndpoint = "##";
			}
			var remoteEndpoint = string.Empty;
			try
			{
				remoteEndpoint = s != null && s.Connected && s.RemoteEndPoint != null ? s.RemoteEndPoint.ToString() : "null";
			}
			catch (Exception)
			{
				remoteEndpoint = "##";
			}
			return string.Format("Handle {0} LocalEndPoint {1} RemoteEndPoint {2}", handleString, localEndpoint, remoteEndpoint);
		}
	}
}
