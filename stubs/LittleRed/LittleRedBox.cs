// Stands in for the LittleRed GPI/O tally box (2 inputs, 4 outputs) on a serial port: a socat pseudo-terminal
// pair, one end (Port) for the program, the other (Port + ".box") read by this box. Every CR-ended command is
// recorded and answered "OK" ("NV" when the box does not know it); after "RM>1" the box reports its state as
// "X00" + two hex digits (inputs in the high nibble, outputs in the low one) every 100 ms and at each change,
// until "RM>0". "On>b" sets output n, "On>P" pulses it; SetInput changes an input as a tally wire would.
// Run: mono LittleRed.exe [port]; then type "<input> on|off" lines (e.g. "1 on").
// The program that opens Port with Mono's SerialPort needs LD_PRELOAD=libmodemlines.so (built beside this).
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using StandIns;

namespace LittleRed
{
    public class LittleRedBox : IDisposable
    {
        public const string DefaultPort = "/tmp/lanrilin-littlered";
        private static readonly Regex Known = new Regex(@"^(RP>|R\?>0|I\?>0|SP>|R[FTUS]>\d|RM>[01]|T[1-4]>\d{8}|O[1-4]>[01P])$");

        private readonly Process m_Socat;
        private readonly FileStream m_Line;
        private readonly object m_Lock = new object();
        private volatile bool m_Reporting, m_Disposed;
        private int m_Inputs, m_Outputs;

        public string Port { get; }
        public BlockingCollection<string> Received { get; } = new BlockingCollection<string>();
        public Action<string> Trace { get; set; } = s => { };

        public LittleRedBox(string port = DefaultPort)
        {
            Port = port;
            m_Socat = StandIn.Pty(port, port + ".box");
            m_Line = new FileStream(port + ".box", FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
            StandIn.Run(Read);
            StandIn.Run(() => { while (!m_Disposed) { if (m_Reporting) Report(); Thread.Sleep(100); } });
        }

        /// <summary>Input 1 or 2 goes on or off; a reporting box tells the change at once.</summary>
        public void SetInput(int input, bool on)
        {
            lock (m_Lock)
                m_Inputs = on ? m_Inputs | 1 << (input - 1) : m_Inputs & ~(1 << (input - 1));
            if (m_Reporting)
                Report();
        }

        private void Read()
        {
            var command = new StringBuilder();
            var bytes = new byte[256];
            int n;
            while ((n = m_Line.Read(bytes, 0, bytes.Length)) > 0)
                foreach (var c in Encoding.ASCII.GetString(bytes, 0, n))
                {
                    if (c != '\r' && c != '\n') { command.Append(c); continue; }
                    if (command.Length > 0)
                        Execute(command.ToString());
                    command.Clear();
                }
        }

        private void Execute(string command)
        {
            Trace("command: " + command);
            Received.Add(command);
            if (!Known.IsMatch(command))
            {
                Send("NV");
                return;
            }
            Send("OK");
            if (command.StartsWith("RM>"))
                m_Reporting = command == "RM>1";
            else if (command[0] == 'O')
            {
                var bit = 1 << (command[1] - '1');
                SetOutputs(command[3] == '0' ? m_Outputs & ~bit : m_Outputs | bit);
                if (command[3] == 'P')
                    StandIn.Run(() => { Thread.Sleep(200); SetOutputs(m_Outputs & ~bit); });
            }
        }

        private void SetOutputs(int outputs)
        {
            lock (m_Lock)
                m_Outputs = outputs;
            if (m_Reporting)
                Report();
        }

        private void Report()
        {
            lock (m_Lock)
                Send("X00" + (m_Inputs << 4 | m_Outputs).ToString("X2"));
        }

        private void Send(string text)
        {
            var bytes = Encoding.ASCII.GetBytes(text + "\r");
            lock (m_Line)
            {
                m_Line.Write(bytes, 0, bytes.Length);
                m_Line.Flush();
            }
        }

        public void Dispose()
        {
            m_Disposed = true;
            m_Reporting = false;
            StandIn.Stop(m_Socat);
            m_Line.Dispose();
            File.Delete(Port);
            File.Delete(Port + ".box");
        }

        public static void Main(string[] args)
        {
            using (var box = new LittleRedBox(args.Length > 0 ? args[0] : DefaultPort))
            {
                box.Trace = Console.WriteLine;
                Console.WriteLine("LittleRed stand-in on {0}", box.Port);
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    var parts = line.Split(' ');
                    if (parts.Length == 2 && int.TryParse(parts[0], out var input))
                        box.SetInput(input, parts[1] == "on");
                }
            }
        }
    }
}
