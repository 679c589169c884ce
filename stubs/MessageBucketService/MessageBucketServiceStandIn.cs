// Stands in for the remote message-bucket web service on 127.0.0.1: answers the routes RemoteMessageBucketQueue
// calls, api/messages/{Overwrite|Read|Queue|Extract|Reserve|ReadAsBucket}/{name}[?requestorid=..[&failure=true]],
// with DataContract XML, keeping the buckets in a MemoryMessageBucketStorage.
// Run: mono MessageBucketService.exe [port]
using System;
using System.Net;
using System.Runtime.Serialization;
using System.Threading;
using System.Web;
using Lanrilin.Magma.Playout.Core.Messaging;
using Lanrilin.Magma.Playout.Core.Messaging.Storage;
using StandIns;

namespace MessageBucketService
{
    public class MessageBucketServiceStandIn : IDisposable
    {
        public const int DefaultPort = 54110;

        private readonly HttpListener m_Http = new HttpListener();
        private readonly IMessageBucketQueue m_Buckets = new MemoryMessageBucketStorage();

        public string Url { get; }
        public Action<string> Trace { get; set; } = s => { };

        /// <summary>Port 0 takes a free port.</summary>
        public MessageBucketServiceStandIn(int port = DefaultPort)
        {
            Url = StandIn.Serve(m_Http, port, Answer, s => Trace(s));
        }

        private void Answer(HttpListenerContext ctx)
        {
            var request = ctx.Request;
            // /api/messages/{method}/{name}
            string[] parts = request.Url.AbsolutePath.Split('/');
            string name = HttpUtility.UrlDecode(parts[4]);
            string requestorid = request.QueryString["requestorid"];
            bool failure = request.QueryString["failure"] == "true";
            switch (parts[3])
            {
                case "Overwrite": m_Buckets.Overwrite(name, Read<MessageBucket>(request)); break;
                case "Read": StandIn.WriteXml(ctx, m_Buckets.Read(name)); break;
                case "Queue": m_Buckets.Queue(name, Read<MessageItem>(request)); break;
                case "Extract": StandIn.WriteXml(ctx, m_Buckets.Extract(name, failure, requestorid)); break;
                case "Reserve": StandIn.WriteXml(ctx, m_Buckets.Reserve(name, requestorid)); break;
                case "ReadAsBucket": StandIn.WriteXml(ctx, m_Buckets.ReadAsBucket(name)); break;
                default: ctx.Response.StatusCode = 404; break;
            }
        }

        private static T Read<T>(HttpListenerRequest request)
        {
            return (T)new DataContractSerializer(typeof(T)).ReadObject(request.InputStream);
        }

        public void Dispose()
        {
            m_Http.Close();
        }

        public static void Main(string[] args)
        {
            using (var service = new MessageBucketServiceStandIn(args.Length > 0 ? int.Parse(args[0]) : DefaultPort))
            {
                service.Trace = Console.WriteLine;
                Console.WriteLine("Message-bucket service stand-in on {0}", service.Url);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
