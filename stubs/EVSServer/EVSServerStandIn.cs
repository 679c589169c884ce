// Stands in for an EVS replay server's Sony 9-pin control port: starts a socat pseudo-terminal pair, keeps clips,
// the loaded clip, the transport state, the timecode and the cue marks, and answers from them the packets that
// 033 sends (transport, jog/shuttle, cue, clip list, load, duration, status, timecode, go-live, record marks,
// preset, save, name). Unknown commands get NAK 11.12 01, a bad checksum NAK 11.12 04.
// Timecodes go as frames, seconds, minutes, hours (ff ss mm hh, BCD), both ways.
// Run: mono EVSServer.exe [folder [clipID=seconds ...]] (prints the controller's port; Enter ends it).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using StandIns;

namespace EVSServer
{
    public class EVSServerStandIn : IDisposable
    {
        public const int FrameRate = 25;

        private static readonly Dictionary<string, byte[]> StatusBytes = new Dictionary<string, byte[]>
        {
            ["stop"] = new byte[] { 0, 0x04, 0 }, ["play"] = new byte[] { 0, 0x01, 0 }, ["rec"] = new byte[] { 0, 0x02, 0 },
            ["eject"] = new byte[] { 0, 0x08, 0 }, ["ff"] = new byte[] { 0, 0x10, 0 }, ["rew"] = new byte[] { 0x14, 0, 0 },
        };

        private readonly Process m_Socat;
        private readonly FileStream m_Reader, m_Writer; // one each way: a FileStream's one buffer would send read bytes back
        private readonly object m_Lock = new object();
        private readonly Stopwatch m_Clock = Stopwatch.StartNew();
        private int m_Position, m_Next, m_In, m_Out;
        private long m_Since;
        private string m_Preset;

        /// <summary>Clip IDs (7 characters, e.g. "111A/00") with their duration in frames, in listing order.</summary>
        public List<KeyValuePair<string, int>> Clips { get; } = new List<KeyValuePair<string, int>>();
        public Dictionary<string, string> Names { get; } = new Dictionary<string, string>();
        public string Loaded { get; private set; }
        public string Transport { get; private set; } = "stop";
        /// <summary>The port the controller opens.</summary>
        public string PortName { get; }

        public EVSServerStandIn(string folder)
        {
            Directory.CreateDirectory(folder);
            PortName = Path.Combine(folder, "evs");
            string device = Path.Combine(folder, "device");
            m_Socat = StandIn.Pty(PortName, device);
            m_Reader = new FileStream(device, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
            m_Writer = new FileStream(device, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
            new Thread(Serve) { IsBackground = true, Name = "EVSServer" }.Start();
        }

        public static void Main(string[] args)
        {
            using (var evs = new EVSServerStandIn(args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "evs-server")))
            {
                foreach (var clip in args.Skip(1).Select(a => a.Split('=')))
                    evs.Clips.Add(new KeyValuePair<string, int>(clip[0], int.Parse(clip[1]) * FrameRate));
                Console.WriteLine(evs.PortName);
                Console.ReadLine();
            }
        }

        /// <summary>Current position in frames; it runs while playing or recording.</summary>
        public int Position
        {
            get { lock (m_Lock) return m_Position + (Transport == "play" || Transport == "rec" ? (int)((m_Clock.ElapsedMilliseconds - m_Since) * FrameRate / 1000) : 0); }
        }

        private void SetTransport(string transport, int position)
        {
            m_Position = position;
            m_Since = m_Clock.ElapsedMilliseconds;
            Transport = transport;
        }

        private void Serve()
        {
            try
            {
                while (true)
                {
                    int first = m_Reader.ReadByte();
                    if (first < 0)
                        return;
                    var packet = new byte[(first & 0x0f) + 3];
                    packet[0] = (byte)first;
                    for (int n = 1, read = 1; n < packet.Length; n += read)
                        if ((read = m_Reader.Read(packet, n, packet.Length - n)) <= 0)
                            return;
                    byte[] reply;
                    lock (m_Lock)
                        reply = packet.Take(packet.Length - 1).Sum(b => b) % 256 != packet[packet.Length - 1]
                            ? new byte[] { 0x11, 0x12, 0x04 } : Answer(packet);
                    m_Writer.Write(reply.Concat(new[] { (byte)(reply.Sum(b => b) % 256) }).ToArray(), 0, reply.Length + 1);
                    m_Writer.Flush();
                }
            }
            catch (IOException)
            {
                // socat has gone: the line is closed.
            }
        }

        private byte[] Answer(byte[] p)
        {
            var ack = new byte[] { 0x10, 0x01 };
            var nak = new byte[] { 0x11, 0x12, 0x01 };
            int data = p[0] & 0x0f;
            string text = Encoding.ASCII.GetString(p, 2, data);
            switch ((p[0] & 0xf0) << 8 | p[1])
            {
                case 0x2000: case 0x2001: case 0x2002: case 0x200f: case 0x2010: case 0x2020: // stop, play, record, eject, fast forward, rewind
                    SetTransport(p[1] == 0x01 ? "play" : p[1] == 0x02 ? "rec" : p[1] == 0x0f ? "eject" : p[1] == 0x10 ? "ff" : p[1] == 0x20 ? "rew" : "stop", Position);
                    return ack;
                case 0x2011: case 0x2013: case 0x2021: case 0x2023: // jog/shuttle forward and back; speed 0 stops
                    SetTransport(p[2] == 0 ? "stop" : p[1] < 0x20 ? "ff" : "rew", Position);
                    return ack;
                case 0x2031: // cue up to ff ss mm hh
                    SetTransport("stop", FromBcd(p[2], p[3], p[4], p[5]));
                    return ack;
                case 0x2082: // load clip
                    if (!Clips.Any(c => c.Key == text))
                        return nak;
                    Loaded = text;
                    SetTransport("stop", 0);
                    return ack;
                case 0x6082: // first clip
                case 0x6083: // next clip
                    m_Next = p[1] == 0x82 ? 0 : m_Next + 1;
                    return m_Next < Clips.Count ? Reply(0x82, Clips[m_Next].Key) : new byte[] { 0x70, 0x82 };
                case 0x6081: // loaded clip
                    return Reply(0x81, Loaded ?? "");
                case 0x6091: // clip duration
                    var clip = Clips.FirstOrDefault(c => c.Key == text);
                    return clip.Key == null ? nak : new byte[] { 0x74, 0x91 }.Concat(ToBcd(clip.Value)).ToArray();
                case 0x600c: // timecode
                    return new byte[] { 0x74, 0x04 }.Concat(ToBcd(Position)).ToArray();
                case 0x6020: // status; the data byte is first byte << 4 | byte count
                    int count = p[2] & 0x0f;
                    return new[] { (byte)(0x70 | count), (byte)0x20 }.Concat(StatusBytes[Transport].Concat(new byte[16]).Skip(p[2] >> 4).Take(count)).ToArray();
                case 0x60a5: // go live
                    Loaded = null;
                    SetTransport("play", Position);
                    return ack;
                case 0x60a0: // cue in / out: here (60.Ax) or at ff ss mm hh (64.Ax)
                case 0x60a1:
                    int mark = data == 4 ? FromBcd(p[2], p[3], p[4], p[5]) : Position;
                    if (p[1] == 0xa0) m_In = mark; else m_Out = mark;
                    return ack;
                case 0x60a3: // preset clip ID
                    m_Preset = text + "/00";
                    return ack;
                case 0x60a4: // name of the preset clip
                    Names[m_Preset ?? ""] = text;
                    return ack;
                case 0x60a2: // save the marked part as a clip
                    if (!Clips.Any(c => c.Key == text + "/00"))
                        Clips.Add(new KeyValuePair<string, int>(text + "/00", m_Out - m_In));
                    return ack;
            }
            return nak;
        }

        private static byte[] Reply(byte command, string text) =>
            new[] { (byte)(0x70 | text.Length), command }.Concat(Encoding.ASCII.GetBytes(text)).ToArray();

        private static int FromBcd(params byte[] ffssmmhh) =>
            ffssmmhh.Select(b => (b >> 4 & 7) * 10 + (b & 15)).Zip(new[] { 1, FrameRate, 60 * FrameRate, 3600 * FrameRate }, (v, f) => v * f).Sum();

        private static byte[] ToBcd(int frames)
        {
            int[] parts = { frames % FrameRate, frames / FrameRate % 60, frames / FrameRate / 60 % 60, frames / FrameRate / 3600 };
            return parts.Select(v => (byte)(v / 10 << 4 | v % 10)).ToArray();
        }

        public void Dispose()
        {
            StandIn.Stop(m_Socat);
            m_Reader.Dispose();
            m_Writer.Dispose();
        }
    }
}
