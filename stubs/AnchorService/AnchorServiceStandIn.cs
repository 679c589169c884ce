// Stands in for the Anchor web service and Anchor Live on 127.0.0.1, over plain HTTP: answers the routes 009 calls,
// GET {public|staging}/form/{project} (the JSON list of that project's forms), GET {public|staging}/{script|clearscript}/{id}
// (one script as JSON) and POST {public|staging}/sample/{project}/{id} (a JSON sample, kept). It keeps everything in
// a folder: {stage}/forms/*.json (one form each), {stage}/scripts/{id}.json, samples/{project}/{id}.json.
// Run: mono AnchorService.exe [port [folder]]
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using StandIns;

namespace AnchorService
{
    public class AnchorServiceStandIn : IDisposable
    {
        public const int DefaultPort = 54112;

        private readonly HttpListener m_Http = new HttpListener();

        public string Url { get; }
        public string Folder { get; }
        public Action<string> Trace { get; set; } = s => { };

        /// <summary>Port 0 takes a free port.</summary>
        public AnchorServiceStandIn(int port = DefaultPort, string folder = "anchor")
        {
            Folder = Path.GetFullPath(folder);
            Url = StandIn.Serve(m_Http, port, Answer, s => Trace(s));
        }

        private void Answer(HttpListenerContext ctx)
        {
            var request = ctx.Request;
            // /{stage}/{route}/{project or id}[/{id}]
            string[] parts = request.Url.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
            string stage = parts[0], route = parts.Length > 1 ? parts[1] : "";
            if (request.HttpMethod == "GET" && route == "form" && parts.Length == 3)
            {
                string forms = Path.Combine(Folder, stage, "forms");
                var list = new JArray((Directory.Exists(forms) ? Directory.GetFiles(forms, "*.json") : new string[0])
                    .Select(f => JObject.Parse(File.ReadAllText(f)))
                    .Where(f => (string)f["Project"] == parts[2]));
                Write(ctx, list.ToString());
            }
            else if (request.HttpMethod == "GET" && (route == "script" || route == "clearscript") && parts.Length == 3
                && File.Exists(Path.Combine(Folder, stage, "scripts", parts[2] + ".json")))
                Write(ctx, File.ReadAllText(Path.Combine(Folder, stage, "scripts", parts[2] + ".json")));
            else if (request.HttpMethod == "POST" && route == "sample" && parts.Length == 4)
            {
                string sample = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
                JObject.Parse(sample);
                Directory.CreateDirectory(Path.Combine(Folder, "samples", parts[2]));
                File.WriteAllText(Path.Combine(Folder, "samples", parts[2], parts[3] + ".json"), sample);
                Write(ctx, "true");
            }
            else
                ctx.Response.StatusCode = 404;
        }

        private static void Write(HttpListenerContext ctx, string json)
        {
            var body = Encoding.UTF8.GetBytes(json);
            ctx.Response.ContentType = "application/json; charset=utf-8";
            ctx.Response.ContentLength64 = body.Length;
            ctx.Response.OutputStream.Write(body, 0, body.Length);
        }

        public void Dispose()
        {
            m_Http.Close();
        }

        public static void Main(string[] args)
        {
            using (var service = new AnchorServiceStandIn(args.Length > 0 ? int.Parse(args[0]) : DefaultPort, args.Length > 1 ? args[1] : "anchor"))
            {
                service.Trace = Console.WriteLine;
                Console.WriteLine("Anchor service stand-in on {0}, folder {1}", service.Url, service.Folder);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
