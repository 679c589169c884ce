using System;
using System.Linq;
using System.Text;
using System.IO.Ports;
using System.Globalization;
using Lanrilin.Common.Utilities.Threading;
using Lanrilin.Magma.Playout.Devices.Interfaces;

namespace Lanrilin.Magma.Playout.Devices.Entities
{
	/// <summary>
	/// Serial communication device to manage Little-Red GPI-O interface
	/// </summary>
	internal class LittleRed : IGpio
	{
		private const int INPUT_CHANNELS_CNT = 2;
		private const int OUTPUT_CHANNELS_CNT = 4;
		private const int COM_BAUD_RATE = 9600;
		private const Parity COM_PARITY = Parity.None;
		/// <summary>
		/// Checked by the keep-alive timer every 2000 ms, so a silent link is reset about 2.5 to
		/// 4.5 seconds after the last received data.
		/// </summary>
		private const double MAXMILLISECONDSDEADBEFORERESET = 2500.0;

		private readonly SerialPort m_SerialPort;
		private readonly string m_PortName;
		private readonly Guid m_InstanceGuid = Guid.NewGuid();

		private ThreadedTimer m_KeepAliveTimer;
		/// <summary>
		/// Starts in Error so that the first valid status packet raises a change to On.
		/// </summary>
		private GpioDeviceStatus m_GpioDeviceStatus = GpioDeviceStatus.Error;

		public GpioDeviceStatus DeviceStatus { get { return m_GpioDeviceStatus; } }
		public event EventHandler<GpioChannelStatusChangedEventArgs> InputChannelStatusChanged;
		public event EventHandler<GpioChannelStatusChangedEventArgs> OutputChannelStatusChanged;
		public event EventHandler<GpioDeviceStatusChangedEventArgs> DeviceStatusChanged;
		public event EventHandler<OutputCommandCompletedEventArgs> OutputCommandCompleted;
		/// <summary>
		/// Polling is not used; state comes from packets the device sends by itself, so the setter
		/// ignores its value.
		/// </summary>
		public TimeSpan PollingInterval { get { return TimeSpan.Zero; } set { } }
		public Guid DriverGuid { get { return m_InstanceGuid; } }
		public Guid Guid { get { return m_InstanceGuid; } }
		public string Name { get { return m_PortName; } }
		public Guid ProductGuid { get { return m_InstanceGuid; } }
		public string ProductName { get { return "LittleRed"; } }

		private readonly GpioChannelStatus[] m_Inputs = new GpioChannelStatus[INPUT_CHANNELS_CNT];
		private readonly GpioChannelStatus[] m_Outputs = new GpioChannelStatus[OUTPUT_CHANNELS_CNT];
		private readonly StringBuilder m_RcvBuffer = new StringBuilder(32);
		private DateTime m_LastAliveTimeStamp = DateTime.UtcNow;

		public LittleRed(string portName)
		{
			m_PortName = portName;
			if (portName == null)
				throw new ArgumentNullException(nameof(portName));

			// Replies end with carriage return; DataReceived also splits on line feed.
			m_SerialPort = new SerialPort(m_PortName, COM_BAUD_RATE, COM_PARITY)
			{
				NewLine = "\r",
				DataBits = 8,
			};
		}

		public void Init(string parameters)
		{
			// Always throws, whatever the parameters are.
			throw new ArgumentException("LittleRed device does not support any initialization parameters");
		}

		public void ChannelOutputSet(int outputChannelIndex, GpioChannelStatus newValue)
		{
			// The status is sent as its numeric value, e.g. channel 2 set On becomes "O2>"
			// followed by the number of On.
			ChannelOutputSend(
				outputChannelIndex,
				(newValue == GpioChannelStatus.On) ? OutputCommands.On : OutputCommands.Off,
				"O{0}>{1}",
				outputChannelIndex,
				(byte)newValue);
		}

		public void ChannelOutputPulse(int outputChannelIndex)
		{
			ChannelOutputSend(
				outputChannelIndex,
				OutputCommands.Pulse,
				"O{0}>P",
				outputChannelIndex);
		}

		public GpioChannelStatus ChannelOutputGet(int outputChannelIndex)
		{
			return m_Outputs[outputChannelIndex];
		}

		public GpioChannelStatus ChannelInputGet(int inputChannelIndex)
		{
			return m_Inputs[inputChannelIndex];
		}

		public void StartAcquisition()
		{
			m_SerialPort.DataReceived += serialPort_DataReceived;
			m_SerialPort.ErrorReceived += serialPort_ErrorReceived;

			m_SerialPort.RtsEnable = true;
			m_SerialPort.DtrEnable = true;

			// The timer starts before the port is opened, so a failed open is retried by the
			// keep-alive check.
			m_KeepAliveTimer = new ThreadedTimer(2000, nameof(LittleRed));
			m_KeepAliveTimer.Elapsed += KeepAliveTimerElapsed;
			m_KeepAliveTimer.Start();

			try
			{
				m_SerialPort.Open();
				ResetConnection();
			}
			catch (System.IO.IOException)
			{
				// se si verifica questa eccezione possiamo finire di inizializzare
				// e dobbiamo riprovare successivamente, cosi' come accade nel caso in cui
				// il device viene scollegato dopo la chiamata a StartAcquisition
			}
		}

		public void StopAcquisition()
		{
			// Leaves remote mode, reports Off and releases the port and the keep-alive timer;
			// StartAcquisition sets them up again.
			m_KeepAliveTimer?.Stop();
			m_KeepAliveTimer?.Dispose();
			m_KeepAliveTimer = null;
			m_SerialPort.DataReceived -= serialPort_DataReceived;
			m_SerialPort.ErrorReceived -= serialPort_ErrorReceived;
			SendOnSerialPort("RM>0");
			m_SerialPort.Close();
			ChangeDeviceStatus(GpioDeviceStatus.Off);
		}

		public void Dispose()
		{
			m_KeepAliveTimer?.Stop();
			m_KeepAliveTimer?.Dispose();

			m_SerialPort.DataReceived -= serialPort_DataReceived;
			m_SerialPort.ErrorReceived -= serialPort_ErrorReceived;
			m_SerialPort.Close();
		}

		private void ResetConnection()
		{
			// Reports Error first; status goes back to On only when a valid status packet is
			// parsed.
			ChangeDeviceStatus(GpioDeviceStatus.Error);

			try
			{
				// assicuriamoci che il canale sia aperto e altrimenti apriamolo
				// in modo da ottenere l'eccezione di comunicazione se il device e' scollegato
				if (!m_SerialPort.IsOpen)
				{
					m_SerialPort.Open();
				}

				// resetting playback lamp
				SendOnSerialPort("RP>");

				// resetting first 4 states to none
				SendOnSerialPort("T1>00000000");
				SendOnSerialPort("T2>00000000");
				SendOnSerialPort("T3>00000000");
				SendOnSerialPort("T4>00000000");

				// esecuzione preset 0, reset e back
				SendOnSerialPort("RF>0");
				SendOnSerialPort("RT>0");
				SendOnSerialPort("RU>0");

				// switching to hardware mode
				SendOnSerialPort("RS>1");

				// switching to remote mode
				SendOnSerialPort("RM>1");

				// resetting all GPI 1-8 events distance
				SendOnSerialPort("T1>00000000");
				SendOnSerialPort("T2>00000000");
				SendOnSerialPort("T3>00000000");
				SendOnSerialPort("T4>00000000");

				// esecuzione preset 0, reset e back
				SendOnSerialPort("RF>0");
				SendOnSerialPort("RT>0");
				SendOnSerialPort("RU>0");

				SendOnSerialPort("RS>1");

				// Set only when every command was written, so a failed reset is tried again on the
				// next timer tick.
				m_LastAliveTimeStamp = DateTime.UtcNow;
			}
			catch (System.IO.IOException)
			{
				// niente da fare qui, dobbiamo aspettare l'evento keep alive
				// se il driver si trova ancora questo stato
			}
		}

		/// <summary>
		/// Generic output channel command.
		/// </summary>
		/// <param name="outputChannelIndex">Output channel id. Zero based</param>
		/// <param name="command">output command - Used to call delegate OutputCommandCompleted</param>
		/// <param name="commandFormat">format of the command to send - Used to create communication command</param>
		/// <param name="args">parameters of the format</param>
		private void ChannelOutputSend(int outputChannelIndex, OutputCommands command, string commandFormat, params object[] args)
		{
			SendOnSerialPort(string.Format(commandFormat, args));
			// Raised once the command is written to the port, without waiting for a reply from the
			// device.
			if (OutputCommandCompleted != null)
				OutputCommandCompleted(this, new OutputCommandCompletedEventArgs
				{
					CommandType = command,
					Id = 0, // little-red device is not addressable. Id is used to filter output which are device specific
					Wire = outputChannelIndex,
				});
		}

		private void SendOnSerialPort(string data)
		{
			m_SerialPort.Write(data + "\r");
		}

		private void serialPort_PinChanged(object sender, SerialPinChangedEventArgs e)
		{
			ResetConnection();
		}

		private void serialPort_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
		{
			ResetConnection();
		}

		private void serialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
		{
			// Any received bytes count as a sign of life, even if they do not form a valid packet.
			m_LastAliveTimeStamp = DateTime.UtcNow;

			var str = m_SerialPort.ReadExisting();
			for (int k = 0; k < str.Length; k++)
			{
				var c = str[k];
				if (c == '\n' || c == '\r')
				{
					// A CR LF pair also sends an empty packet, which OnDataReceived ignores
					// because of its length.
					OnDataReceived(m_RcvBuffer.ToString());
					m_RcvBuffer.Clear();
				}
				else
				{
					m_RcvBuffer.Append(c);
				}
			}
		}

		private void KeepAliveTimerElapsed(object sender, ThreadedTimerEventArgs e)
		{
			try
			{
				// Any exception is written to the console so the timer thread keeps running.
				if ((DateTime.UtcNow - m_LastAliveTimeStamp).TotalMilliseconds > MAXMILLISECONDSDEADBEFORERESET)
				{
					ResetConnection();
				}
			}
			catch (Exception err)
			{
				Console.WriteLine("Unexpected exception in keep-alive procedure: {0}", err.Message);
			}
		}

		private void OnDataReceived(string packet)
		{
			// Only five-character packets starting with one of +, X, H, B or D are parsed;
			// character 3 holds the input bits and character 4 the output bits.
			if (packet.Length == 5 && "+XHBD".Contains(packet[0]))
			{
				var newInputStatus = ParseChannelStatus(packet[3], m_Inputs.Length);
				var newOutputStatus = ParseChannelStatus(packet[4], m_Outputs.Length);

				if (newInputStatus == null || newOutputStatus == null)
				{
					//error readind packet, something has gone wrong. Need to reconnect
					ChangeDeviceStatus(GpioDeviceStatus.Error);
					ResetConnection();
					return;
				}
				ChangeDeviceStatus(GpioDeviceStatus.On);

				MergeAndRaiseEvents(newInputStatus, m_Inputs, InputChannelStatusChanged, GpioChannelDirection.Input);
				MergeAndRaiseEvents(newOutputStatus, m_Outputs, OutputChannelStatusChanged, GpioChannelDirection.Output);
			}
		}

		private GpioChannelStatus[] ParseChannelStatus(char statusValue, int arraySize)
		{
			var res = new GpioChannelStatus[arraySize];

			// A single hexadecimal digit is accepted, so every combination of the 4 bits can be
			// reported; any other character forces a reset.
			if (!int.TryParse(statusValue.ToString(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int value))
			{
				return null;
			}

			for (int k = 0; k < arraySize; k++)
			{
				// Bit k gives channel k, e.g. the digit 5 gives channels 0 and 2 On.
				var mask = 1 << k;
				res[k] = ((value & mask) == 0) ? GpioChannelStatus.Off : GpioChannelStatus.On;
			}

			return res;
		}

		private void MergeAndRaiseEvents(
			GpioChannelStatus[] newValues,
			GpioChannelStatus[] oldValues,
			EventHandler<GpioChannelStatusChangedEventArgs> eventToRaise,
			GpioChannelDirection direction)
		{
			for (int x = 0; x < newValues.Length; x++)
			{
				if (newValues[x] != oldValues[x])
				{
					// The stored state is updated before the handler runs, so ChannelInputGet and
					// ChannelOutputGet already show the new value inside it.
					oldValues[x] = newValues[x];
					var item = new GpioChannelStatusChangedEventArgs(m_PortName)
					{
						ChannelDirection = direction,
						NewStatus = newValues[x],
						Wire = x + 1, // zero-based to one-based
					};

					if (eventToRaise != null)
					{
						eventToRaise(this, item);
					}

					Console.WriteLine(
						"{0} : {1} channel {2} changed to status {3}",
						Name,
						direction,
						x + 1,
						newValues[x]);
				}
			}
		}

		private void ChangeDeviceStatus(GpioDeviceStatus gpioDeviceStatus, Exception error = null)
		{
			// Events are raised only when the status changes, so repeated resets while the device
			// is unplugged report Error once.
			if (m_GpioDeviceStatus != gpioDeviceStatus)
			{
				m_GpioDeviceStatus = gpioDeviceStatus;
				if (error == null && gpioDeviceStatus == GpioDeviceStatus.Error)
					error = new Exception("Serial protocol error");

				if (DeviceStatusChanged != null)
				{
					DeviceStatusChanged(this, new GpioDeviceStatusChangedEventArgs
					{
						NewStatus = gpioDeviceStatus,
						Port = m_PortName,
						Error = error,
					});
				}
			}
		}
	}
}
