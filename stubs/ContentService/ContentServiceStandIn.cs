// Stands in for the remote content web service on 127.0.0.1: answers the routes RemoteContentStorage calls,
// api/folders/{root}/{path} (GET [?skipcontent=true], PUT, DELETE) and api/content/{root}/{path} (GET [?raw=true],
// PUT, DELETE), with DataContract XML, keeping each root in a folder through a FileSystemContentStorage.
// Run: mono ContentService.exe [port [root=folder[:ContentType] ...]]
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Threading;
using Lanrilin.Magma.Playout.Core.ContentManagement;
using Lanrilin.Magma.Playout.Core.ContentManagement.Storages;
using Lanrilin.Magma.Playout.Core.ContentManagement.Storages.RemoteResponses;
using StandIns;

namespace ContentService
{
    public class ContentServiceStandIn : IDisposable
    {
        public const int DefaultPort = 54111;

        private readonly HttpListener m_Http = new HttpListener();
        private readonly ContentStorageRoot m_Roots = new ContentStorageRoot();

        public string Url { get; }
        public Action<string> Trace { get; set; } = s => { };

        /// <summary>Port 0 takes a free port.</summary>
        public ContentServiceStandIn(int port = DefaultPort)
        {
            Url = StandIn.Serve(m_Http, port, Answer, s => Trace(s));
        }

        public void AddRoot(string root, string folder, ContentType contentType)
        {
            m_Roots.AddRoot(root, new FileSystemContentStorage(folder, contentType));
        }

        private void Answer(HttpListenerContext ctx)
        {
            var request = ctx.Request;
            // /api/{folders|content}/{root}/{path}
            string[] parts = request.Url.AbsolutePath.Split(new[] { '/' }, 5);
            string kind = parts[2], root = parts[3];
            string path = parts.Length > 4 ? Uri.UnescapeDataString(parts[4]) : "";
            IContentStorage storage = m_Roots.GetRoot(root);
            string url = Url + "api/content/" + root + "/";
            if (storage == null)
                ctx.Response.StatusCode = 404;
            else if (kind == "folders" && request.HttpMethod == "GET")
            {
                var folder = new RemoteFolderMetadataResponse { SupportedContentType = storage.SupportedContentType };
                if (request.QueryString["skipcontent"] != "true")
                {
                    folder.SubFolders = storage.ListFolders(path).Result.Select(m => new RemoteContentMetadataResponse(m, url + ContentStorageRoot.CombinePath(path, m.ResourceName))).ToList();
                    folder.Contents = storage.ListContent(path).Result.Select(m => new RemoteContentMetadataResponse(m, url + ContentStorageRoot.CombinePath(path, m.ResourceName))).ToList();
                }
                StandIn.WriteXml(ctx, folder);
            }
            else if (kind == "folders" && request.HttpMethod == "PUT")
                StandIn.WriteXml(ctx, new RemoteContentMetadataResponse(storage.CreateFolder(path).Result, url + path));
            else if (kind == "folders" && request.HttpMethod == "DELETE")
                StandIn.WriteXml(ctx, storage.RemoveFolder(path).Result);
            else if (kind == "content" && request.HttpMethod == "GET")
                StandIn.WriteXml(ctx, storage.ReadContent(path).Result);
            else if (kind == "content" && request.HttpMethod == "PUT")
            {
                var data = new MemoryStream();
                request.InputStream.CopyTo(data);
                StandIn.WriteXml(ctx, new RemoteContentMetadataResponse(storage.WriteContent(path, data.ToArray()).Result, url + path));
            }
            else if (kind == "content" && request.HttpMethod == "DELETE")
                StandIn.WriteXml(ctx, storage.RemoveContent(path).Result);
            else
                ctx.Response.StatusCode = 404;
        }

        public void Dispose()
        {
            m_Http.Close();
        }

        public static void Main(string[] args)
        {
            using (var service = new ContentServiceStandIn(args.Length > 0 ? int.Parse(args[0]) : DefaultPort))
            {
                service.Trace = Console.WriteLine;
                foreach (var root in args.Skip(1))
                {
                    // root=folder[:ContentType]
                    string[] nameAndFolder = root.Split(new[] { '=' }, 2);
                    string[] folderAndType = nameAndFolder[1].Split(':');
                    service.AddRoot(nameAndFolder[0], folderAndType[0],
                        folderAndType.Length > 1 ? (ContentType)Enum.Parse(typeof(ContentType), folderAndType[1]) : ContentType.Blob);
                }
                Console.WriteLine("Content service stand-in on {0}", service.Url);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
