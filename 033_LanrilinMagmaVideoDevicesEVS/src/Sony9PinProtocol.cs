#region Imports

using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;
using Lanrilin.Framework.Logging;
using Lanrilin.Magma.Common.Timecode;
using System.Timers;

#endregion

/// <summary>
/// Serial port manager class.
/// 
/// A receive buffer is kept internally in attempt to get a full packet.
/// 
/// Data received is delivered to the application in packets, received by the OnPacketReceived event
/// The application can request the contents of the receive buffer be sent by calling BeginRecv then 
/// SyncRecv. The latter blocks but extracts a full packet.
/// </summary>
namespace Lanrilin.Magma.VideoDevices.EVS
{
    public class Sony9PinProtocol
    {
        public event EventHandler<SerialBufferEventArgs> OnPacketReceived;

        private readonly byte[] m_Buffer = new byte[16384];       // Receive buffer
        private readonly byte[] m_SendBuffer = new byte[16384];   // Send buffer
        private int m_Count;                        // Byte count of receive buffer
        private readonly SerialPort m_Port;         // Serial port logic control
        private readonly bool m_WakeOnResponseReceived; // When true, application thread is woken up on any reception (if OnPacketReceived != null)
        private bool m_DumpPacket;
        private readonly string m_ErrorString;
        private readonly object m_SendLock = new object();         // Taken before the send buffer is filled and released after sending ... 
        private readonly object m_PortLock = new object();         // Taken when serial port is accessed in send and receive
        private readonly AutoResetEvent m_ResponseReceived = new AutoResetEvent(true); // Hold off sending until response is received to previous command
        private const int ResponseTimeout = 1000;   // ms a command waits for the reply to the previous one before it is sent anyway

        private readonly Logger log;

        public bool DumpPacket
        {
            get { return m_DumpPacket; }
            set { m_DumpPacket = value; }
        }

        public string ErrorString
        {
            get { return m_ErrorString; }
        }

        public Sony9PinProtocol( Logger logger, string port )
            : this( logger, port, true, 38400, Parity.Odd, 8, StopBits.One )
        {
        }


        public Sony9PinProtocol( Logger logger, string port, bool wakeonreceived, int speed = 38400, Parity parity = Parity.Odd, int databits = 8, StopBits stopbits = StopBits.One )
        {
            log = logger;

            log.WriteInfo("Serial port: {0} / {1} / {2} / {3} / {4}", port, speed, parity, databits, stopbits);
            log.WriteInfo("Wakeonreceived={0}", wakeonreceived);

            m_Port = new SerialPort( port, speed, parity, databits, stopbits );
            m_Port.Handshake = Handshake.None;
            // A write timeout of 4 ms makes a stalled write fail fast; the catch in Send then sets
            // the reply event again.
            m_Port.WriteTimeout = 4;
            m_Port.ReceivedBytesThreshold = 1;

            log.WriteDebug("Attaching serial port handlers");
            m_Port.ErrorReceived += m_Port_ErrorReceived;
            m_Port.DataReceived += m_Port_DataReceived;

            m_WakeOnResponseReceived = wakeonreceived;

            try
            {
                log.WriteInfo("Opening serial port {0}", port);
                m_Port.Open();
            }
            catch (Exception e)
            {
                m_ErrorString = string.Format("Sony9PinProtocol: exception [{0}] port [{1}]", e.ToString(), port);
                log.WriteError(m_ErrorString);
            }
        }

        public void Close()
        {
            log.WriteInfo("Closing serial port {0}", m_Port.PortName);
            m_Port.Close();
        }

        /// <summary>
        /// Detaching the handlers stops DataReceived from consuming bytes that SyncRecv must read
        /// from the same buffer.
        /// </summary>
        public void BeginRecv()
        {
            log.WriteDebug("Detaching serial port handlers");
            m_Port.ErrorReceived -= m_Port_ErrorReceived;
            m_Port.DataReceived -= m_Port_DataReceived;
        }

        public byte[] SyncRecv( int pTimeout )
        {
            byte[] ret = null;
            bool done = false;
            int tick = Environment.TickCount;

            while ( !done )
            {
                int bytesread = m_Port.Read( m_Buffer, m_Count, m_Port.BytesToRead );

                if ( bytesread > 0 || m_Count >= ( m_Buffer[0] & 0x0f ) + 3 )
                {
                    m_Count += bytesread;

                    bool loop = true;

                    while ( loop )
                    {
                        // The low nibble of the first byte is the data byte count; adding the two
                        // header bytes and the checksum gives the size, so 0x61 yields 1 + 3 = 4
                        // bytes.
                        int packetsize = ( m_Buffer[0] & 0x0f ) + 3;

                        if ( m_Count >= packetsize )
                        {
                            if ( ChecksumCorrect( packetsize ) )
                            {
                                ret = new byte[packetsize];

                                for ( int ii = 0; ii < packetsize; ii++ )
                                {
                                    ret[ii] = m_Buffer[ii];
                                }

                                Discard( packetsize );
                            }
                            else
                            {
                                // A bad checksum drops only one byte so the next byte can be tried
                                // as a packet start, resynchronising after noise.
                                Discard( 1 );
                            }

                            // Returns after the first packet attempt, good or bad, so a checksum
                            // failure yields null without waiting for more data.
                            done = true;
                            loop = false;
                        }
                        else
                        {
                            loop = false;
                        }

                        // Any received data restarts the timeout, so pTimeout is measured from the
                        // last byte read, not from the call.
                        tick = Environment.TickCount;
                    }

                }
                else
                {
                    // Polls without sleeping while idle, spinning a thread until data arrives or
                    // the timeout elapses.
                    if ( Environment.TickCount - tick >= pTimeout )
                    {
                        break;
                    }
                }
            }

            return ret;
        }

        public void SyncSend(int pSendWait, params byte[] data)
        {
            if (!m_Port.IsOpen)
            {
                return;
            }

            int n = data.Length;
            int chksum = 0;

            for (int ii = 0; ii < n; ii++)
            {
                m_SendBuffer[ii] = data[ii];
                chksum += data[ii];
            }

            // The checksum is the low byte of the sum of all sent bytes, so 0x20 and 0x01 send
            // 0x21 after them.
            m_SendBuffer[n] = (byte)(chksum & 0xff);

            try
            {
                m_Port.Write(m_SendBuffer, 0, n + 1);
                // Unlike Send, this does not wait for a reply; the fixed sleep spaces commands
                // instead.
                Thread.Sleep(pSendWait);
            }
            catch (Exception e)
            {
                log.WriteError("Sony9PinProtocol.SyncSend: exception={0}", e.Message);
            }
        }

        public void EndRecv()
        {
            log.WriteDebug("Attaching serial port handlers");
            m_Port.ErrorReceived += m_Port_ErrorReceived;
            m_Port.DataReceived += m_Port_DataReceived;
            // Releases any Send blocked waiting for a reply, since replies read through SyncRecv
            // never reach ConsumePacket.
            m_ResponseReceived.Set();
        }

        public void Send( params byte[] data )
        {
            if ( !m_Port.IsOpen )
            {
                return;
            }

            lock ( m_SendLock )
            {
                // Waits until the previous command has been answered, or ResponseTimeout has passed;
                // the event starts signalled so the first send passes at once.
                m_ResponseReceived.WaitOne(ResponseTimeout);

                lock ( m_PortLock )
                {
                    int n = data.Length;
                    int chksum = 0;

                    for ( int ii = 0; ii < n; ii++ )
                    {
                        m_SendBuffer[ii] = data[ii];
                        chksum += data[ii];
                    }

                    m_SendBuffer[n] = (byte)( chksum & 0xff );

                    try
                    {
                        m_Port.Write( m_SendBuffer, 0, n + 1 );
                    }
                    catch (Exception e)
                    {
                        log.WriteError("Sony9PinProtocol.Send: exception={0}", e.Message);
                        // On a write failure no reply will come, so the event is set again to keep
                        // later sends from blocking forever.
                        m_ResponseReceived.Set();
                    }
                }
            }
        }

        public void SendRaw(byte[] data, int count)
        {
            if ( !m_Port.IsOpen )
            {
                return;
            }

            lock ( m_SendLock )
            {
                // SendRaw adds no checksum; data must already be a complete packet and count must
                // not exceed its length.
                m_ResponseReceived.WaitOne(ResponseTimeout);

                lock ( m_PortLock )
                {
                    try
                    {
                        m_Port.Write(data, 0, count);
                    }
                    catch (Exception e)
                    {
                        log.WriteError("Sony9PinProtocol.SendRaw: exception={0}", e.Message);
                        m_ResponseReceived.Set();
                    }
                }
            }
        }

        private void m_Port_ErrorReceived( object sender, SerialErrorReceivedEventArgs e )
        {
            log.WriteError("Sony9PinProtocol: received error: {0}", e.EventType);

            log.WriteDebug("locking m_Port");

            lock ( m_PortLock )
            {
                log.WriteDebug("m_Port locked");

                log.WriteDebug("Closing and reopening port");
                // Reopening inside the port lock keeps reads and writes from touching the port
                // while it is closed.
                m_Port.Close();
                m_Port.Open();
            }
        }

        private void m_Port_DataReceived( object sender, SerialDataReceivedEventArgs e )
        {
            // Read from port into receive buffer, then
            // cut out each complete packet, calling the packet delivery
            // callback

            Queue<byte[]> packets = new Queue<byte[]>();

            lock ( m_PortLock )
            {
                // Appends after any partial packet left from an earlier event, so a packet split
                // across events is rebuilt.
                int bytesread = m_Port.Read( m_Buffer, m_Count, m_Port.BytesToRead );

                m_Count += bytesread;

                bool loop = true;

                while ( loop )
                {
                    int packetsize = ( m_Buffer[0] & 0x0f ) + 3;

                    if ( m_Count >= packetsize )
                    {
                        if ( ChecksumCorrect( packetsize ) )
                        {
                            byte[] packet = new byte[packetsize];

                            for ( int ii = 0; ii < packetsize; ii++ )
                            {
                                packet[ii] = m_Buffer[ii];
                            }

                            packets.Enqueue( packet );

                            Discard( packetsize );
                        }
                        else
                        {
                            Discard( 1 );
                        }
                    }
                    else
                    {
                        loop = false;
                    }
                }

            }

            // Packets are delivered after the port lock is released, so handlers can call Send
            // without blocking reception.
            while ( packets.Count > 0 )
            {
                byte[] packet = packets.Dequeue();
                ConsumePacket( packet );
            }
        }

        // Discard count bytes from front of receive buffer

        private void Discard( int count )
        {
            // Shifts the remaining bytes to the front so a packet always starts at index 0.
            for ( int ii = count; ii < m_Count; ii++ )
            {
                m_Buffer[ii - count] = m_Buffer[ii];
            }

            m_Count -= count;
        }

        // Checksum bytes and compare with checksum byte

        private bool ChecksumCorrect(int packetsize)
        {
            int chksum = 0;

            for (int ii = 0; ii < packetsize - 1; ii++)
            {
                chksum += m_Buffer[ii];
            }

            // Compares only the low byte of the sum, matching how SyncSend and Send build the
            // checksum.
            return ((chksum & 0xff) == m_Buffer[packetsize - 1]);
        }


        // Delivered in packets

        public class SerialBufferEventArgs : EventArgs
        {
            public byte[] Buffer
            {
                get;
                set;
            }

            public int Count
            {
                get;
                set;
            }
        }

        // Called by m_Port_DataReceived when a complete packet has been accumulated in receive buffer

        private void ConsumePacket(byte[] packet)
        {
            // With no subscriber, packets are dropped and the reply event is never set here, so
            // each Send after the first waits out ResponseTimeout.
            if (OnPacketReceived != null)
            {
                if (m_WakeOnResponseReceived)
                {
                    // Wakes the next Send only when the constructor asked for it; otherwise
                    // EndRecv must release it.
                    m_ResponseReceived.Set();
                }

                OnPacketReceived(this, new SerialBufferEventArgs { Buffer = packet, Count = packet.Length });
            }
        }
    }
}
