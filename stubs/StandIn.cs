// Shared by the stand-ins in stubs/ (each project that uses it links this file): the listeners on 127.0.0.1 they
// answer on, the pseudo-terminal pairs of the serial ones, and their background threads.
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;

namespace StandIns
{
    internal static class StandIn
    {
        /// <summary>The port asked for; for 0, a free one.</summary>
        internal static int FreePort(int port)
        {
            if (port != 0)
                return port;
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// Starts http on http://127.0.0.1:port/ (port 0 takes a free port) and returns that url; each request is traced,
        /// then answered, and closed. One whose answer throws gets 500, the error traced.
        /// </summary>
        internal static string Serve(HttpListener http, int port, Action<HttpListenerContext> answer, Action<string> trace)
        {
            string url = "http://127.0.0.1:" + FreePort(port) + "/";
            http.Prefixes.Add(url);
            http.Start();
            Run(() =>
            {
                while (true)
                {
                    var ctx = http.GetContext();
                    trace(ctx.Request.HttpMethod + " " + ctx.Request.RawUrl);
                    try
                    {
                        answer(ctx);
                    }
                    catch (Exception e)
                    {
                        trace(e.ToString());
                        ctx.Response.StatusCode = 500;
                    }
                    ctx.Response.Close();
                }
            });
            return url;
        }

        /// <summary>Answers with value as DataContract XML.</summary>
        internal static void WriteXml<T>(HttpListenerContext ctx, T value)
        {
            var body = new MemoryStream();
            new DataContractSerializer(typeof(T)).WriteObject(body, value);
            ctx.Response.ContentType = "application/xml; charset=utf-8";
            ctx.Response.ContentLength64 = body.Length;
            body.WriteTo(ctx.Response.OutputStream);
        }

        /// <summary>
        /// Accepts TCP clients on 127.0.0.1:port (port 0 takes a free port); each packet that nextPacket (a packet
        /// builder of the desk's) cuts from what a client sends goes to onPacket, whose answer (if any) goes back as it
        /// is. Empty packets are the clients' keep-alives.
        /// </summary>
        internal static TcpListener Listen(int port, Func<StringBuilder, string> nextPacket, Func<string, string> onPacket)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Run(() =>
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    Run(() =>
                    {
                        using (client)
                        {
                            var stream = client.GetStream();
                            var decoder = Encoding.UTF8.GetDecoder();
                            var text = new StringBuilder();
                            var bytes = new byte[4096];
                            var chars = new char[4096];
                            int n;
                            string packet;
                            while ((n = stream.Read(bytes, 0, bytes.Length)) > 0)
                            {
                                text.Append(chars, 0, decoder.GetChars(bytes, 0, n, chars, 0));
                                while ((packet = nextPacket(text)) != null)
                                {
                                    string answer = packet.Length > 0 ? onPacket(packet) : null;
                                    if (answer != null)
                                    {
                                        var data = Encoding.UTF8.GetBytes(answer);
                                        stream.Write(data, 0, data.Length);
                                    }
                                }
                            }
                        }
                    });
                }
            });
            return listener;
        }

        /// <summary>Starts socat with a pseudo-terminal pair linked at port (the program's end) and box (the stand-in's),
        /// once both links are there.</summary>
        internal static Process Pty(string port, string box)
        {
            var socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={port} pty,raw,echo=0,link={box}") { UseShellExecute = false });
            for (int i = 0; i < 100 && !(File.Exists(port) && File.Exists(box)); i++)
                Thread.Sleep(50);
            return socat;
        }

        /// <summary>Ends a pair that Pty started.</summary>
        internal static void Stop(Process socat)
        {
            if (!socat.HasExited)
                socat.Kill();
            socat.WaitForExit();
        }

        /// <summary>Background thread whose end (listener stopped, line closed, peer gone) is silent.</summary>
        internal static void Run(Action body)
        {
            new Thread(() => { try { body(); } catch (Exception) { } }) { IsBackground = true }.Start();
        }
    }
}
