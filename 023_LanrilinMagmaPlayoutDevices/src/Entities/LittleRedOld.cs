/*
 * Serial communication with the LittleRed Gpio device.
 * The device is checked every polling interval (250 millisec by default).
 *
 * DATA REPORT
 *
 * A status report is 5 characters long; the last two characters are the hex value of the channels status.
 * Each bit of the value has the following meaning:
 *
 * bit 0 = output 1
 * bit 1 = output 2
 * bit 2 = output 3
 * bit 3 = output 4
 * bit 4 = input 1
 * bit 5 = input 2
 *
 * DEVICE INITIALITATION AFTER CONNECTED
 *
 * "RP>", "R?>0", "I?>0", "RF>0", "RT>0", "RU>0", "RS>1", "SP>"
 *
 * COMMANDS
 *
 * "RM>1" enables status reports; "RM>0" disables status reports.
 * "On>P" pulses the output n (1-4).
 * "On>b" sets the output n (1-4) to b (0 Off, 1 On).
 *
 * COMMAND RESPONSES
 *
 * "OK" when the command has been executed, "NV" when the command is not valid.
 */

using System;
using System.Collections.Generic;
using System.IO.Ports;
using Lanrilin.Common.Utilities.Threading;
using Lanrilin.Magma.Playout.Devices.Interfaces;
using System.Threading;
using System.Text;
using System.Globalization;

namespace Lanrilin.Magma.Playout.Devices.Entities
{
    /// <summary>
    /// One command written to the device and queued in inProgressCmds until its OK or NV answer
    /// arrives; answers are matched to commands strictly in the order they were sent, oldest first.
    /// </summary>
    struct CommandInfo
    {
        /// <summary>
        /// Shared by all instances; Interlocked.Increment gives every new CommandInfo a distinct id
        /// even when commands are built on different threads, and because Increment returns the new
        /// value the first id is 1.
        /// </summary>
        static int nextCmdID = 0;

        public DateTime Timestamp;
        public string Command;
        /// <summary>
        /// Filled from nextCmdID by the constructor and handed out as the Id of
        /// OutputCommandCompleted, so a caller can tie a completion to the command it issued.
        /// </summary>
        public readonly int CommandId;//auto
        /// <summary>
        /// 1-based output channel for pulse and set commands; -1 for device-level commands made
        /// through the one-argument constructor.
        /// </summary>
        public int ChannelIndex;
        /// <summary>
        /// Only the pulse and set paths turn this on; getCommandResponse uses it to decide whether
        /// an answer raises OutputCommandCompleted.
        /// </summary>
        public bool RaiseCommandCompleted;

        /// <summary>
        /// Device-level commands such as "RM&gt;1" have no channel, so the channel is -1.
        /// </summary>
        public CommandInfo(string cmd) : this(cmd, -1)
        {
        }

        public CommandInfo(string cmd, int channelIndex)
        {
            Command = cmd;
            CommandId = Interlocked.Increment( ref nextCmdID);
            // UTC time of creation, compared by Equals along with the id, channel and command
            // text.
            Timestamp = DateTime.UtcNow;
            RaiseCommandCompleted = false;
            ChannelIndex = channelIndex;
        }

        /// <summary>
        /// Uses only the id; instances that are equal under Equals share that id, so equal values
        /// always hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            return CommandId;
        }
        public override bool Equals(object obj)
        {
            var other = (CommandInfo)obj;
            return other.CommandId == this.CommandId &&
                other.ChannelIndex == this.ChannelIndex &&
                other.Command == this.Command &&
                other.Timestamp == this.Timestamp;
        }

    }

    /// <summary>
    /// Drives a serial GPIO box with four outputs and two inputs. Commands go out as text lines
    /// ending in CR. Incoming characters pile up in dataRecivedStringBuilder and are cut into
    /// frames in dataBuffer. A three-character frame is matched against the oldest queued command,
    /// and a five-character frame is a status report whose hex byte is compared with lastReport to
    /// raise channel events. A ThreadedTimer watches for silence and resends commands when reports
    /// stop.
    /// </summary>
    class LittleRedOld : IGpio, IDevice, IDeviceInfo, IDisposable
    {
        #region private vars

        /// <summary>
        /// Created on the first StartAcquisition; released by Dispose, or when the device
        /// acknowledges "RM&gt;0".
        /// </summary>
        private SerialPort serialPort = null;

        /// <summary>
        /// Last accepted status byte. -1 means no report has arrived yet, which makes the first
        /// report raise events for every channel.
        /// </summary>
        private int lastReport = -1;
        /// <summary>
        /// Refreshed whenever a frame is accepted; the timer callback compares its age with the
        /// polling interval to decide the device has gone silent.
        /// </summary>
        private DateTime lastReportTimestamp = DateTime.UtcNow;
        /// <summary>
        /// Queue of commands awaiting an answer, oldest at index 0; the list itself is also the
        /// lock that guards it.
        /// </summary>
        private List<CommandInfo> inProgressCmds = new List<CommandInfo>();

        private const int INPUT_CHANNELS_CNT = 2;
        private const int OUTPUT_CHANNELS_CNT = 4;

        /// <summary>
        /// Bit masks indexed by zero-based channel, filled in by the constructor.
        /// </summary>
        private int[] inputChannelsMasks;
        private int[] outputChannelsMasks;

        /// <summary>
        /// Raw characters read from the port and not yet parsed; locked whenever text is appended
        /// or taken out.
        /// </summary>
        private StringBuilder dataRecivedStringBuilder = new StringBuilder();
        private GpioDeviceStatus status = GpioDeviceStatus.Off;
        private ThreadedTimer deviceChecker = null;
        private TimeSpan devicePollingInterval = TimeSpan.FromMilliseconds(250);
        /// <summary>
        /// One instance is reused for every channel event, so a handler that keeps the argument
        /// sees its fields overwritten by the next event.
        /// </summary>
        private GpioChannelStatusChangedEventArgs channelStatusChangedArg;

        /// <summary>
        /// Holds the length of dataRecivedStringBuilder after each append or removal; zero means
        /// nothing is left to parse.
        /// </summary>
        private int charactersToRead ;
        private int baudRate = 9600;
        private Parity parity = System.IO.Ports.Parity.None;
        private int dataBits = 8;

        /// <summary>
        /// Frame being assembled: three characters for a command answer, five for a status report.
        /// It survives between reads, so a frame split across two DataReceived events is completed
        /// later.
        /// </summary>
        private List<char> dataBuffer = new List<char>(5);
        private bool disposed = false;

        private Guid driverGuid = Guid.NewGuid();
        private Guid guid = Guid.NewGuid();
        private string name = "";
        private Guid productGuid = Guid.NewGuid();

        #endregion

        #region events
        public event EventHandler<GpioDeviceStatusChangedEventArgs> DeviceStatusChanged;
        public event EventHandler<GpioChannelStatusChangedEventArgs> InputChannelStatusChanged;
        public event EventHandler<GpioChannelStatusChangedEventArgs> OutputChannelStatusChanged;
        public event EventHandler<OutputCommandCompletedEventArgs> OutputCommandCompleted;
        #endregion

        #region ctor & dtor

        /// <summary>
        /// portName is both the serial port opened later and the device Name. The output masks come
        /// out as 1, 2, 4, 8 for channels 1 to 4; the input masks come out as 16 and 32, i.e. bits
        /// 4 and 5.
        /// </summary>
        public LittleRedOld(string portName)
        {
            name = portName;

            outputChannelsMasks = new int[OUTPUT_CHANNELS_CNT];
            for ( int i =0 ; i < OUTPUT_CHANNELS_CNT; i++)
            {
                outputChannelsMasks[i] = 1 << i;
            }

            inputChannelsMasks = new int[INPUT_CHANNELS_CNT];
            for (int i = 0; i < INPUT_CHANNELS_CNT; i++)
            {
                // Input bits sit above the four output bits: input index 0 gives 1 << 4 = 16.
                inputChannelsMasks[i] = 1 << (OUTPUT_CHANNELS_CNT+i);
            }

            channelStatusChangedArg = new GpioChannelStatusChangedEventArgs(name);
        }

        #endregion

        #region properties

        public TimeSpan PollingInterval
        {
            get
            {
                return this.devicePollingInterval;
            }
            set
            {
                // Values under 200 ms are rejected. The timer period is fixed when
                // StartAcquisition creates the timer, while the silence threshold in
                // deviceCheckerCallback reads this field on every tick.
                if (value.TotalMilliseconds < 200) throw new ArgumentOutOfRangeException("DevicePollingInterval");
                this.devicePollingInterval = value;
            }
        }

        /// <summary>
        /// Baud rate, parity and data bits are read only when StartAcquisition first creates the
        /// SerialPort, so they must be set before then.
        /// </summary>
        public int BaudRate
        {
            get { return this.baudRate; }
            set { this.baudRate = value; }
        }

        public Parity Parity
        {
            get { return this.parity; }
            set { this.parity = value; }
        }

        public int DataBits
        {
            get { return this.dataBits; }
            set { this.dataBits = value; }
        }

        public GpioDeviceStatus DeviceStatus
        {
            get { return this.status; }
        }

        #endregion

        #region public methods

        /// <summary>
        /// init
        /// </summary>
        public void Init(string parameters)
        {
            // Exactly four comma-separated fields are required; the first three give baud rate,
            // data bits and parity. For example, "9600,8,n,1" yields 9600 baud, 8 data bits and
            // Parity.None. Any other parity text goes through a case-sensitive Enum.Parse, so
            // "Even" works and "even" throws. Non-numeric numbers make int.Parse throw.
            var parms = parameters.Split(',');
            if (parms.Length != 4) throw new ArgumentException(parameters);
            this.BaudRate = int.Parse(parms[0]);
            this.DataBits = int.Parse(parms[1]);
            this.Parity = parms[2].ToLower() == "n" ? Parity.None : (Parity)Enum.Parse(typeof(Parity), parms[2], false);
        }


        /// <summary>
        /// The first call creates the port and hooks its events. Whenever the port is closed, it
        /// opens the port, sends the initialisation sequence followed by "RM&gt;1", and starts the
        /// silence checker. If the port is already open, only the trace runs.
        /// </summary>
        public void StartAcquisition()
        {
            if (disposed) { throw new ObjectDisposedException("LittleRedOld"); }

            try
            {
                trace("Starting the acquisition. Polling Interval:" + this.devicePollingInterval.ToString());
                
                if (serialPort == null)
                {
                    serialPort = new SerialPort(this.name, this.baudRate, this.parity);
                    // With CR as NewLine, WriteLine ends every command with CR, the same character
                    // the parser treats as the end of a frame.
                    serialPort.NewLine = "\r";
                    serialPort.DataBits = this.dataBits;
                    attachToSerialPortEvents(true);
                }

                if (!serialPort.IsOpen)
                {
                    serialPort.Open();
                    // Initialisation commands are queued before "RM>1" so their answers are
                    // dequeued first and the OK to "RM>1" lands on the right entry.
                    sendInitializationCommands();
                    sendStartAcquisitionCommands();

                    // The period is taken from the polling interval once, here.
                    deviceChecker = new ThreadedTimer((int)this.devicePollingInterval.TotalMilliseconds, "LittleRedOld");
                    deviceChecker.Elapsed += new ThreadedTimerEventHandler(deviceCheckerCallback);
                    deviceChecker.Start();
                }
            }
            catch (Exception ex)
            {
                // Any failure sets status Error, raising DeviceStatusChanged and emptying the
                // queue, and the exception is then rethrown to the caller.
                changeDeviceStatus(GpioDeviceStatus.Error, ex);
                trace("StartAcquisition failed:" + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// stops monitoring 
        /// </summary>
        public void StopAcquisition()
        {
            // Only queues and sends "RM>0". Setting status Off, closing the port and disposing the
            // timer happen later in getCommandResponse, when the device answers OK. With no port,
            // nothing is sent.
            if (disposed) { throw new ObjectDisposedException("LittleRedOld"); }
            if (serialPort != null)
            {
                sendStopAcquisitionCommands();
            }
        }

        public void ChannelOutputPulse(int outputChannelIndex)
        {
            // Adding to the queue and writing happen inside the same lock that getCommandResponse
            // takes, so an answer cannot be dequeued before its entry exists.
            lock (inProgressCmds)
            {
                trace("ChannelOutputPulse on channel " + outputChannelIndex.ToString());
                
                if (outputChannelIndex < 1 || outputChannelIndex > OUTPUT_CHANNELS_CNT) throw new ArgumentOutOfRangeException("outputChannelIndex");

                //any output command already exists?
                foreach (var cmdInfo in inProgressCmds)
                {
                    // At most one pulse per channel may be pending; a second request for the same
                    // channel throws until the first is answered or the queue is cleared.
                    if (cmdInfo.ChannelIndex == outputChannelIndex && cmdInfo.Command.EndsWith(">P")) throw new Exception("It already exists a OutputPulse command in progress for the requested channel.");
                }


                // Channel 3, for example, gives "O3>P".
                var cmd = string.Format("O{0}>P", outputChannelIndex);

                //remember only output commands so we know what command event must be raised
                var cmdInfo2 = new CommandInfo(cmd, outputChannelIndex) { RaiseCommandCompleted = true };
                inProgressCmds.Add(cmdInfo2);

                writeStringLine(cmd);
            }
        }

        public void ChannelOutputSet(int outputChannelIndex, GpioChannelStatus newValue)
        {
            trace("ChannelOutputSet on channel " + outputChannelIndex.ToString() + " NewValue:" + newValue.ToString());
            if (outputChannelIndex < 1 || outputChannelIndex > OUTPUT_CHANNELS_CNT) throw new ArgumentOutOfRangeException("outputChannelIndex");
           
            
            // Unlike the pulse path, the channel range is checked before the lock is taken.
            lock (inProgressCmds)
            {
                //any output command already exists?
                foreach (var cmdInfo in inProgressCmds)
                {
                    // The loop rejects the request if a pulse command is still pending on this
                    // channel.
                    if (cmdInfo.ChannelIndex == outputChannelIndex && cmdInfo.Command.EndsWith(">P")) throw new Exception("It already exists a OutputSet command in progress for the requested channel.");
                }

                // The enum's numeric value is written, so channel 2 with a value of 1 gives
                // "O2>1".
                var cmd = string.Format("O{0}>{1}", outputChannelIndex, (byte)newValue);

                //remember only output commands so we know what command event must be raised
                var cmdInfo2 = new CommandInfo(cmd, outputChannelIndex) { RaiseCommandCompleted = true };
                inProgressCmds.Add(cmdInfo2);

                writeStringLine(cmd);
            }
        }

        /// <summary>
        /// Answers from the cached lastReport without talking to the device. Before any report,
        /// lastReport is -1, which has every bit set, so every channel reads On; after Dispose it
        /// is 0, so every channel reads Off.
        /// </summary>
        public GpioChannelStatus ChannelOutputGet(int outputChannelIndex)
        {
            trace("ChannelOutputGet on channel " + outputChannelIndex.ToString());
            if (disposed) { throw new ObjectDisposedException("LittleRedOld"); }
            if (outputChannelIndex < 1 || outputChannelIndex > OUTPUT_CHANNELS_CNT ) throw new ArgumentOutOfRangeException("outputChannelIndex");

            // Channel 1 maps to mask 1 and channel 4 to mask 8.
            var mask = outputChannelsMasks[outputChannelIndex - 1]; // -1 to have a zero based index

            if ((lastReport & mask) != 0)
            {
                return GpioChannelStatus.On;
            }
            return GpioChannelStatus.Off;
        }

        public GpioChannelStatus ChannelInputGet(int inputChannelIndex)
        {
            trace("ChannelInputGet on channel " + inputChannelIndex.ToString() );
            if (disposed) { throw new ObjectDisposedException("LittleRedOld"); }
            if (inputChannelIndex < 1 || inputChannelIndex > INPUT_CHANNELS_CNT ) throw new ArgumentOutOfRangeException("inputChannelIndex");

            // Input 1 maps to mask 16 and input 2 to mask 32.
            var mask = inputChannelsMasks[inputChannelIndex - 1]; 
            
            if ((lastReport & mask) != 0)
            {
                return GpioChannelStatus.On;
            }
            return GpioChannelStatus.Off;
        }

        /// <summary>
        /// disposed is set first so that writeStringLine and the parser swallow errors raised by
        /// teardown that races with port callbacks. Any exception inside is swallowed, and a
        /// repeated call finds the port and timer already null.
        /// </summary>
        public void Dispose()
        {
            try
            {
                disposed = true;
                trace("Dispose");
                
                if (serialPort != null)
                {
                    if (serialPort.IsOpen) serialPort.Close();

                    // Handlers are detached only after Close, then the port is disposed and
                    // dropped.
                    attachToSerialPortEvents(false);
                    serialPort.Dispose();
                    serialPort = null;
                }

                lastReport = 0;
                lastReportTimestamp = DateTime.MinValue;

                DeviceStatusChanged = null;
                InputChannelStatusChanged = null;
                OutputChannelStatusChanged = null;

                if (deviceChecker != null)
                {
                    deviceChecker.Dispose();
                }
                if ( inProgressCmds!= null)
                {
                    inProgressCmds.Clear();
                }
                deviceChecker = null;
            }
            catch
            {
            }
        }

        #endregion

        #region private methods

        /// <summary>
        /// every polling interval checks if any data has been arrived. If not the device is not able to send data and it is restarted.
        /// </summary>
        private void deviceCheckerCallback(object sender, ThreadedTimerEventArgs e)
        {
            // The callback does nothing while a frame arrived within the polling interval or
            // unparsed characters remain. For example, with 250 ms set, a last frame 300 ms ago
            // and an empty builder, it goes on to restart the device.
            var intervalFromLastReport = DateTime.UtcNow - this.lastReportTimestamp;

            //Is it time to restart polling data from device?
            if (intervalFromLastReport.TotalMilliseconds < this.devicePollingInterval.TotalMilliseconds || charactersToRead != 0) return;
            
            trace("Device CHECKER. Interval from last report:" + intervalFromLastReport.ToString() + " PollingInterval(from cfg)=" + devicePollingInterval.ToString() + " LastReportTimestamp:" + lastReportTimestamp.ToString("HH.mm.ss"));

            //Empty the CMDS queue waiting for the device when I have no answer for more than the polling interval
            lock (inProgressCmds)
            {
                if (inProgressCmds.Count > 0)
                {
                    string strCommands = ""; foreach ( var c in inProgressCmds) { strCommands = strCommands + " " + c.Command; }
                    new Exception("LittleRed device does not report data any longer.").Data["Commnds"] = strCommands;
                }
                inProgressCmds.Clear();
            }
            
            // After a serial error the full initialisation and "RM>1" are resent; otherwise only
            // "RM>1" is sent to re-enable reports. In both cases the OK to "RM>1" sets status On
            // and refreshes the timestamp.
            if (status == GpioDeviceStatus.Error )
            {
                trace("CheckerCallback: Trying to reconnect to LittleRed device ...");
             
                sendInitializationCommands();
                sendStartAcquisitionCommands();     
                
                return; //here the device must have send report data if ok or the serial port event ErrorReceived
            }
            else
            {
                trace("CheckerCallback: Trying to restart the LittleRed device ...");
                inProgressCmds.Add(new CommandInfo("RM>1"));
                writeStringLine("RM>1");
            }
        }

        /// <summary>
        /// Removal with a fresh delegate works because delegates compare equal when they share the
        /// same target and method.
        /// </summary>
        private void attachToSerialPortEvents(bool attach)
        {
            if (this.serialPort == null) return;

            if (attach)
            {
                this.serialPort.DataReceived += new SerialDataReceivedEventHandler(serialPort_DataReceived);
                this.serialPort.ErrorReceived += new SerialErrorReceivedEventHandler(serialPort_ErrorReceived);
            }
            else
            {
                this.serialPort.DataReceived -= new SerialDataReceivedEventHandler(serialPort_DataReceived);
                this.serialPort.ErrorReceived -= new SerialErrorReceivedEventHandler(serialPort_ErrorReceived);
            }
        }

        /// <summary>
        /// Any serial error sets status Error, which empties the queue and makes the next timer
        /// tick resend the whole initialisation.
        /// </summary>
        private void serialPort_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            trace("SerialPort signaled a device error.");
            changeDeviceStatus(GpioDeviceStatus.Error, new Exception("Gpio Device Internal Error"));
        }

        /// <summary>
        /// Runs on the port's event thread: everything available is buffered first, and parsing
        /// starts only if the builder holds something.
        /// </summary>
        private void serialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            SetDataRecivedStringBuilder();
            
            if ( charactersToRead != 0 )
            {
                ManageDataReceived();
            }
        }

        private void changeDeviceStatus(GpioDeviceStatus newValue, Exception ex)
        {
            // Calls with the current status return at once, so DeviceStatusChanged fires only on
            // transitions.
            if (newValue == this.status) return;

            this.status = newValue;

            trace("StatusChanged:" + this.status.ToString());


            //raise event
            if (this.DeviceStatusChanged != null)
            {
                var arg = new GpioDeviceStatusChangedEventArgs()
                {
                    NewStatus = newValue,
                    Port = this.name,
                    Error = ex
                };

                // Handlers run synchronously on the calling thread, which may be the port thread,
                // the timer thread or the caller of StartAcquisition.
                this.DeviceStatusChanged(this, arg);
            }

            // Leaving On drops every command still awaiting an answer, so none of them will raise
            // OutputCommandCompleted.
            if (newValue != GpioDeviceStatus.On)
            {
                lock (inProgressCmds)
                {
                    inProgressCmds.Clear();
                }
            }
        }
        

        private void sendInitializationCommands()
        {
            trace("sending initialition cmds");

            // All eight commands are queued and written under one lock, so no output command can
            // slip in between them; each is queued before it is written to keep the answers in
            // order.
            lock (inProgressCmds)
            {
                inProgressCmds.Add(new CommandInfo("RP>"));
                writeStringLine("RP>");

                inProgressCmds.Add(new CommandInfo("R?>0"));
                writeStringLine("R?>0");

                inProgressCmds.Add(new CommandInfo("I?>0"));
                writeStringLine("I?>0");

                inProgressCmds.Add(new CommandInfo("RF>0"));
                writeStringLine("RF>0");

                inProgressCmds.Add(new CommandInfo("RT>0"));
                writeStringLine("RT>0");

                inProgressCmds.Add(new CommandInfo("RU>0"));
                writeStringLine("RU>0");

                inProgressCmds.Add(new CommandInfo("RS>1"));
                writeStringLine("RS>1");

                inProgressCmds.Add(new CommandInfo("SP>"));
                writeStringLine("SP>");
            }
        }

        private void sendStartAcquisitionCommands()
        {
            lock ( inProgressCmds)
            {
                trace("sending StartAcquisition cmds");

                inProgressCmds.Add(new CommandInfo("RM>1"));
                writeStringLine("RM>1");
            }
        }

        private void sendStopAcquisitionCommands()
        {
            trace("sending StopAcquisition cmds");

            // The OK to this command is what closes the port and stops the checker.
            inProgressCmds.Add(new CommandInfo("RM>0"));
            writeStringLine("RM>0");
        }

        /// <summary>
        /// Takes the oldest queued command, whatever the answer turns out to be. An answer starting
        /// with OK acts on "RM&gt;1", "RM&gt;0" or an output command; one starting with NV raises
        /// OutputCommandCompleted with null arguments for output commands; anything else returns
        /// false, with the command already removed.
        /// </summary>
        private bool getCommandResponse()
        {
            //This method scans the dataBuffer of the device looking for the response of a command.
            //prerequisite: dataBuffer must have exactly 3 bytes

            if (this.dataBuffer.Count > 3) throw new Exception("Internal error 768965");

            // Only the first two characters decide the outcome.
            var response = dataBuffer[0].ToString() + dataBuffer[1].ToString() + dataBuffer[2].ToString();

            CommandInfo cmdInfo;

            lock ( inProgressCmds)
            {
                if (inProgressCmds.Count > 0)
                {
                    cmdInfo = inProgressCmds[0];
                    inProgressCmds.RemoveAt(0);
                }
                else
                {
                    //should not happen
                    lastReportTimestamp = DateTime.UtcNow;
                    trace("Arrived the response:" + response + " but there is no command in progress.");
                    return true;
                }
            }    
            
            //check for response error
            if (response.StartsWith("OK"))
            {
                trace(cmdInfo.Command + " --- >>  OK <<");

                // Initialisation commands are simply dequeued and traced; only "RM>1", "RM>0" and
                // output commands trigger further work.
                if (cmdInfo.RaiseCommandCompleted || cmdInfo.Command == "RM>1" || cmdInfo.Command == "RM>0")
                {

                    if (cmdInfo.Command == "RM>1")
                    {
                        //this is device answer
                        lastReportTimestamp = DateTime.UtcNow;
                        changeDeviceStatus(GpioDeviceStatus.On, null);
                    }
                    else if (cmdInfo.Command == "RM>0")
                    {
                        //this is device answer for switching it off...
                        changeDeviceStatus(GpioDeviceStatus.Off, null);
                        // This teardown runs on the port's own DataReceived thread, and it leaves
                        // serialPort null so a later StartAcquisition builds a new port.
                        if (this.deviceChecker != null)
                            this.deviceChecker.Dispose();

                        this.deviceChecker = null;

                        if (this.serialPort != null)
                        {
                            if (this.serialPort.IsOpen)
                                this.serialPort.Close();

                            this.attachToSerialPortEvents(false);
                            this.serialPort.Dispose();
                        }
                        this.serialPort = null;
                    }
                    else
                    {
                        if (this.OutputCommandCompleted != null)
                        {
                            var arg = new OutputCommandCompletedEventArgs();
                            arg.Wire = cmdInfo.ChannelIndex;
                            arg.Id = cmdInfo.CommandId;
                            // "O2>P" becomes Pulse, "O2>1" becomes On, and "O2>0" becomes Off.
                            if (cmdInfo.Command.EndsWith(">P"))
                                arg.CommandType = OutputCommands.Pulse;
                            else if (cmdInfo.Command.EndsWith(">1"))
                                arg.CommandType = OutputCommands.On;
                            else
                                arg.CommandType = OutputCommands.Off;

                            this.OutputCommandCompleted(this, arg);
                        }
                    }
                }
                
                return true;

            }//response.StartsWith("OK")
            else if (response.StartsWith("NV")) // [N]ot [V]alid command
            {
                trace("NOT VALID COMMAND: " + cmdInfo.Command);

                if (cmdInfo.RaiseCommandCompleted)
                    if ( this.OutputCommandCompleted!=null)
                    {
                        // For a rejected output command, handlers receive null instead of an
                        // argument object.
                        this.OutputCommandCompleted(this, null);
                    }

                return true;
            }

            return false;
        }

        private void SetDataRecivedStringBuilder()
        {
            lock (dataRecivedStringBuilder)
            {
                if (serialPort.IsOpen)
                {
                    // Everything currently available is appended, and charactersToRead then equals
                    // the whole unparsed length.
                    this.dataRecivedStringBuilder.Append(serialPort.ReadExisting().ToString());
                    charactersToRead = dataRecivedStringBuilder.Length;
                }                                       
            }                    
        }

        private char GetCharBydataRecivedStringBuilder()
        {
            var rChar = '\0';
            lock(dataRecivedStringBuilder)
            {
                // Removes and returns the first buffered character, since TryParse of a
                // one-character string yields that character. Callers check charactersToRead first
                // because ToString(0, 1) on an empty builder throws.
                char.TryParse(dataRecivedStringBuilder.ToString(0, 1), out rChar);
                dataRecivedStringBuilder.Remove(0, 1);
                charactersToRead = dataRecivedStringBuilder.Length;
            }
            return rChar;
        }

        private int GetDataRecivedReturnValue()
        {
            var chr = '\0';
            trace(" string :" + dataRecivedStringBuilder.ToString() );
            try
            {                
                // Consumes characters up to a CR or until the builder is empty. The CR itself is
                // not stored, and if no CR arrives the partial frame stays in dataBuffer for the
                // next call.
                while (charactersToRead > 0 && (chr = GetCharBydataRecivedStringBuilder()) != '\r')
                {
                    // 'X', 'O' and 'N' start a new frame and discard any partial one. For example,
                    // "zzOKa" followed by CR leaves "OKa" in the buffer and returns 3.
                    if (chr != 'X' && chr != 'O' && chr != 'N')
                        dataBuffer.Add(chr);
                    else // reset the data buffer
                    {
                        dataBuffer.Clear();
                        dataBuffer.Add(chr);
                    }
                }
                // revise the command because is not complete
                trace("Revised command because it does not complete :" + charsToText(dataBuffer));           
            }
            catch(Exception)
            {
                // After Dispose, errors from a torn-down buffer are ignored and the current count
                // is returned.
                if (!disposed ) { throw; }
            }
            
            return dataBuffer.Count;
        }

        private void ManageDataReceived()
        {
            // Any incoming data counts as the device being alive and switches status to On.
            if (this.status != GpioDeviceStatus.On)
            {
                changeDeviceStatus(GpioDeviceStatus.On, null);
            }

            int bytesCount = 0;
            
            if (charactersToRead != 0)
            {
                bytesCount = GetDataRecivedReturnValue();
                
                trace("DataReceived:" + charsToText(dataBuffer));

                // Each pass examines the current frame and then reads the next one; the loop ends
                // through the returns once the builder is drained.
                while ( bytesCount >= 0 )
                {
                    // Frames starting with 'X' are never command answers, so only three-character
                    // frames starting with something else are offered to getCommandResponse.
                    if ( bytesCount == 3 && dataBuffer[0].ToString() != "X" ) // verify command response  
                    {
                        //attempt to see if the data in the buffer is a response of a previous sent command
                        if (getCommandResponse())
                        {
                            dataBuffer.Clear();
                            if (charactersToRead != 0)
                            {
                                bytesCount = GetDataRecivedReturnValue();
                                // A matched answer also refreshes the timestamp, which keeps the
                                // checker quiet.
                                this.lastReportTimestamp = DateTime.UtcNow;
                                continue;
                            }
                            else
                                return;
                        }
                    }
                    
                    // Characters 3 and 4 are the status byte in hex. For example, "3A" is 58,
                    // binary 111010, meaning outputs 2 and 4 and inputs 1 and 2 are On.
                    if (dataBuffer.Count == 5)
                    {
                        var str = dataBuffer[3].ToString() + dataBuffer[4].ToString();
                        var hexValue = 0; 
                        // A non-hex report is discarded, but the timestamp is refreshed so the
                        // checker does not take it for silence.
                        if (!int.TryParse(str, NumberStyles.HexNumber, null, out hexValue))
                        {
                            //device protocol error
                            lastReportTimestamp = DateTime.UtcNow;

                            trace("WRONG DATA FORMAT >>>>" + charsToText(dataBuffer) + "<<<");

                            // reset the data buffer and read new data
                            dataBuffer.Clear();
                            bytesCount = GetDataRecivedReturnValue();

                            continue;
                        }


                        // A report equal to the last one only refreshes the timestamp and raises
                        // no events.
                        if (lastReport == hexValue)// if no significative changes occurred
                        {
                            this.lastReportTimestamp = DateTime.UtcNow;

                            if (dataBuffer.Count == 5) dataBuffer.Clear();
                            else dataBuffer.RemoveRange(0, 5);

                            continue;
                        }

                        trace(" dataReport:" + hexValue.ToString() + " as text:" + charsToText(dataBuffer) + " Time:" + DateTime.UtcNow.ToString("mm.ss.ms"));

                        var oldStatus = -1;

                        // The first report is compared with the bitwise complement of itself, so
                        // every bit differs and each of the six channels raises one event. For
                        // example, 0x10 is compared with ~0x10.
                        if (this.lastReport == -1) // on the first report every channel is reported
                        {
                            this.lastReport = ~hexValue;
                        }

                        oldStatus = this.lastReport;

                        this.lastReport = hexValue;

                        if (dataBuffer.Count == 5) dataBuffer.Clear();
                        else dataBuffer.RemoveRange(0, 5);

                        this.lastReportTimestamp = DateTime.UtcNow;

                        //Gpio input and Gpio output channel Changed
                        short b1, b0;
                        int mask;

                        //Gpio Input Device Report
                        if (this.InputChannelStatusChanged != null)
                        {
                            for (int i = 0; i < INPUT_CHANNELS_CNT; i++)
                            {
                                mask = this.inputChannelsMasks[i];
                                // b1 is the channel's bit in the new report and b0 its bit in the
                                // previous one.
                                b1 = (hexValue & mask) == 0 ? (short)0 : (short)1;
                                b0 = (oldStatus & mask) == 0 ? (short)0 : (short)1;

                                if (b0 != b1)
                                {
                                    // The bit value 0 or 1 is cast straight to GpioChannelStatus.
                                    this.channelStatusChangedArg.NewStatus = (GpioChannelStatus)(b1 == 0 ? 0 : 1);
                                    this.channelStatusChangedArg.ChannelDirection = GpioChannelDirection.Input;
                                    this.channelStatusChangedArg.Wire = i + 1;
                                    this.InputChannelStatusChanged(this, channelStatusChangedArg);
                                }
                            }
                        }

                        //Gpio Output Device Report
                        if (this.OutputChannelStatusChanged != null)
                        {
                            for (int i = 0; i < OUTPUT_CHANNELS_CNT; i++)
                            {
                                mask = this.outputChannelsMasks[i];
                                b1 = (hexValue & mask) == 0 ? (short)0 : (short)1;
                                b0 = (oldStatus & mask) == 0 ? (short)0 : (short)1;

                                if (b0 != b1)
                                {
                                    this.channelStatusChangedArg.NewStatus = (GpioChannelStatus)(b1 == 0 ? 0 : 1);
                                    this.channelStatusChangedArg.ChannelDirection = GpioChannelDirection.Output;
                                    this.channelStatusChangedArg.Wire = i + 1;
                                    this.OutputChannelStatusChanged(this, channelStatusChangedArg);
                                }
                            }
                        }
                        
                    }

                    // Parsing stops once the builder is empty; otherwise the next frame is read
                    // and the loop repeats.
                    if (charactersToRead == 0) return;

                    bytesCount = GetDataRecivedReturnValue();
                
                }// while
            }
        }

        /// <summary>
        /// Write bytes of command and data in sequential order for testing.
        /// </summary>
        private void traceBytes(List<char> data)
        {
            // Builds a space-separated list of the characters and passes it to trace.
            var chars = "";
            var bytes = "";

            foreach (var b in data)
            {
                if (b > 0) chars += b.ToString();

                bytes = bytes + b.ToString() + " ";
            }

            trace(bytes);
        }

        /// <summary>
        /// Diagnostic trace; it writes nothing.
        /// </summary>
        /// <param name="msg"></param>
        private void trace(string msg)
        {
        }

        private string charsToText(List<char> chars)
        {
            // Concatenates the frame characters into a string for trace messages.
            var txt = "";

            foreach (var c in chars)
            {
                txt += c.ToString();
            }
            return txt;
        }

        private void writeStringLine(string txt)
        {
            try
            {
                trace("Sending command to device:" + txt);
                // WriteLine appends the CR set as NewLine.
                serialPort.WriteLine(txt);
            }
            catch
            {
                // Write errors reach the caller unless Dispose has already started, in which case
                // they are ignored.
                if ( disposed == false ) { throw; }
            }
        }     

        #endregion

        #region IDevice

        /// <summary>
        /// All three Guids are generated when the instance is constructed, so they differ between
        /// instances and between runs.
        /// </summary>
        public Guid DriverGuid
        {
            get { return this.driverGuid; }
        }

        public Guid Guid
        {
            get { return this.guid; }
        }

        public string Name
        {
            get { return this.name; }
        }

        public Guid ProductGuid
        {
            get { return productGuid; }
        }

        public string ProductName
        {
            get { return "LittleRedOld"; }
        }

        public DateTime LastReportTimestamp
        {
            // UTC time of the last accepted frame; after Dispose it is DateTime.MinValue.
            get { return lastReportTimestamp; }
        }

        #endregion
    } //class LittleRedOld
} //namespace
