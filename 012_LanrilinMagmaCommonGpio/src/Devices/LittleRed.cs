/*
 * Reads one GPIO trigger input from a serial device and turns its text lines into channel status
 * events. DoStart opens the port at 9600 baud, hooks DataReceived and ErrorReceived, and then
 * writes a fixed command sequence through ResetConnection. Incoming characters collect in
 * _packetBuilder until a CR or LF ends the line. OnPacketReceived parses each finished line, and
 * UpdateGpioChannelStatus routes the level to tally or impulse handling, which sets Status and
 * raises OnGpioChannelStatusChanged. Stop closes the port, and Dispose stops it and drops the
 * reference.
 */
using System;
using System.IO.Ports;
using System.Linq;
using System.Text;

namespace Lanrilin.Magma.Common.Gpio.Devices
{
    public class LittleRed : IGpioDevice
    {
        private const int K_DEFAULT_COM_BAUD_RATE = 9600;
        private const Parity K_DEFAULT_COM_PARITY = Parity.None;

        public event EventHandler<GpioChannelStatusChangedEventArgs> OnGpioChannelStatusChanged;

        private SerialPort _serialPort;

        public void Start()
        {
            DoStart();
        }

        public void Stop()
        {
            DoStop();
        }

        /// <summary>
        /// Used only to tag raised events; a value outside 0 to 255 makes the event args
        /// constructor throw inside the serial receive handler.
        /// </summary>
        public int Channel { get; set; }

        public GpioChannelStatus Status { get; private set; }

        /// <summary>
        /// Read at each received level change, so changing it while running affects the next edge.
        /// </summary>
        public bool IsImpulseMode { get; set; }

        /// <summary>
        /// Read only when DoStart builds a new port, so a change applies after Stop and Start.
        /// </summary>
        public string ComPortName { get; set; } = "COM1";

        /// <summary>
        /// Resets configuration COM port protocol.
        /// </summary>
        private void ResetConnection()
        {
            // Also run from the ErrorReceived handler, so the port is reopened if needed before
            // the commands are written; only IOException is caught, and other failures from Open
            // or Write reach the caller.
            try
            {
                if (!_serialPort.IsOpen)
                {
                    _serialPort.Open();
                }

                // Stops if started
                // Send "RP>"
                SendOnSerialPort("RP>");

                // Set trigger configuration
                // Send "T1,2,3,4>XXXXXXXX"
                SendOnSerialPort("T1>00000000");
                SendOnSerialPort("T2>00000000");
                SendOnSerialPort("T3>00000000");
                SendOnSerialPort("T4>00000000");

                // Set trigger global fill
                // Send "RF>0"
                SendOnSerialPort("RF>0");

                // Set trigger global translate
                // Send "RT>0"
                SendOnSerialPort("RT>0");

                // Set trigger global unit#
                // Send "RU>0"
                SendOnSerialPort("RU>0");

                // Set output colour
                // Send "RS>1" for red
                SendOnSerialPort("RS>1");

                // Set operating mode
                // Send "RM>1"
                SendOnSerialPort("RM>1");

                SendOnSerialPort("T1>00000000");
                SendOnSerialPort("T2>00000000");
                SendOnSerialPort("T3>00000000");
                SendOnSerialPort("T4>00000000");

                SendOnSerialPort("RF>0");
                SendOnSerialPort("RT>0");
                SendOnSerialPort("RU>0");
                SendOnSerialPort("RS>1");
            }
            catch (System.IO.IOException iOException)
            {
                Console.WriteLine(iOException);
            }
        }

        private void SendOnSerialPort(string data)
        {
            // Each command is terminated with a carriage return, matching the port's NewLine
            // setting.
            _serialPort.Write(data + "\r");
        }

        private void OnPacketReceived(string packet)
        {
            // The length test comes first, so empty lines are dropped before packet[0] is read;
            // the first-character test is LINQ Contains over the string's characters. Example:
            // "X1201" has length 5, starts with 'X', and index 3 is '0', so it gives Off.
            if (packet.Length == 5 && "+XHBD".Contains(packet[0]))
            {
                var newStatus = packet[3] == '0' ? GpioChannelStatus.Off : GpioChannelStatus.On; // TriggerState - 48:Inactive - 49:Active

                UpdateGpioChannelStatus(newStatus);
            }
        }

        /// <summary>
        /// Kept between DataReceived calls, so a line split across two reads is joined before
        /// parsing.
        /// </summary>
        private readonly StringBuilder _packetBuilder = new StringBuilder(32);

        /// <summary>
        /// Last raw level from the device, kept apart from Status; starting at Invalid lets the
        /// first On or Off through.
        /// </summary>
        private GpioChannelStatus _previousReceivedStatus = GpioChannelStatus.Invalid;
        
        private void UpdateGpioChannelStatus(GpioChannelStatus status)
        {
            // Repeated identical readings are ignored, so only level changes reach the mode
            // handlers.
            if(_previousReceivedStatus == status)
                return;
            
            if(IsImpulseMode)
                UpdateImpulseModeGpioStatus(status);
            else
                UpdateTallyModeGpioStatus(status);

            _previousReceivedStatus = status;
        }

        private void UpdateTallyModeGpioStatus(GpioChannelStatus status)
        {
            // Status mirrors the received level, and the event fires only when it differs.
            if (status != Status)
            {
                Status = status;
                OnGpioChannelStatusChanged?.Invoke(this, new GpioChannelStatusChangedEventArgs(Channel, Status));
            }
        }

        private void UpdateImpulseModeGpioStatus(GpioChannelStatus status)
        {
            // Each received On toggles Status, and from Invalid the first On gives On. Example:
            // for On, Off, On in that order, Status becomes On, the Off is ignored, and Status
            // then becomes Off, with two events.
            if (status == GpioChannelStatus.On)
            {
                Status = Status == GpioChannelStatus.On ? GpioChannelStatus.Off : GpioChannelStatus.On;
                OnGpioChannelStatusChanged?.Invoke(this, new GpioChannelStatusChangedEventArgs(Channel, Status));
                return;
            }

            // Off is published only as the first reading, so Status leaves Invalid even when the
            // input starts inactive.
            if (status == GpioChannelStatus.Off && Status == GpioChannelStatus.Invalid)
            {
                Status = status;
                OnGpioChannelStatusChanged?.Invoke(this, new GpioChannelStatusChangedEventArgs(Channel, Status));
            }
        }

        #region IDisposable Support

        private void DoDispose()
        {
            // Closes the port through Stop before the reference is dropped, so a later Start
            // builds a new port.
            Stop();

            _serialPort = null;
        }

        private void DoStart()
        {
            // An open port is reused; a closed or missing one is replaced by a new SerialPort with
            // new handlers.
            if (_serialPort != null && _serialPort.IsOpen) return;


            _serialPort = new SerialPort(ComPortName, K_DEFAULT_COM_BAUD_RATE, K_DEFAULT_COM_PARITY);
            _serialPort.NewLine = "\r";
            _serialPort.DataBits = 8;
            _serialPort.RtsEnable = true;
            _serialPort.DtrEnable = true;
            // Errors are logged and the configuration is sent again; ResetConnection reopens the
            // port if it closed.
            _serialPort.ErrorReceived += (sender, e) =>
            {
                Console.WriteLine($"Error - {e.EventType}");
                ResetConnection();
            };
            _serialPort.DataReceived += (sender, e) =>
            {
                // DataReceived runs on a thread supplied by SerialPort, so status events are
                // raised there; ReadExisting returns whatever is buffered, which may be a partial
                // line.
                var data = _serialPort.ReadExisting();

                for (var i = 0; i < data.Length; ++i)
                {
                    var c = data[i];
                    // Either CR or LF ends a packet, so CRLF also yields an empty packet, which
                    // OnPacketReceived rejects by length.
                    if (c == '\n' || c == '\r')
                    {
                        OnPacketReceived(_packetBuilder.ToString());
                        _packetBuilder.Clear();
                    }
                    else
                        _packetBuilder.Append(c);
                }
            };
            
            _serialPort.Open();

            // Handlers are attached before Open, so any replies to the configuration commands are
            // parsed as well.
            ResetConnection();
        }

        private void DoStop()
        {
            // Stops if started
            if (_serialPort == null || !_serialPort.IsOpen) return;

            // Only closes the port; the SerialPort object and any partial line in _packetBuilder
            // are kept.
            _serialPort.Close();
        }

        private bool disposedValue = false; // Per rilevare chiamate ridondanti

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                // Dispose(false) only marks the object disposed, without closing the port.
                if (disposing)
                {
                    DoDispose();
                }

                disposedValue = true;
            }
        }

        // Questo codice viene aggiunto per implementare in modo corretto il criterio Disponibile.
        public void Dispose()
        {
            // Non modificare questo codice. Inserire il codice di pulitura in Dispose(bool disposing) sopra.
            Dispose(true);
        }

        #endregion
    }
}
