/*
 * Implements content storage over an HTTP API that answers with XML. Each URL has the form
 * api/{folders|content}/{root}/{path} and is resolved against the configured base address. Every
 * request uses the cancellation token given at construction, and any non-success status throws
 * from EnsureSuccessStatusCode. SupportedContentType is fetched once from the folder endpoint,
 * blocking the caller, and cached. The constructor starts that fetch in the background to check
 * the connection early.
 */
using Lanrilin.Magma.Playout.Core.ComponentModel;
using Lanrilin.Magma.Playout.Core.ContentManagement.Storages.RemoteResponses;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Lanrilin.Magma.Playout.Core.ContentManagement.Storages
{
    [Component]
    public class RemoteContentStorage : IContentStorage
    {
        /// <summary>
        /// Applied to every request and to the background content-type fetch.
        /// </summary>
        private CancellationToken       m_CancToken;
        private HttpClient              m_Http = new HttpClient();

        /// <summary>
        /// Null until the first successful fetch; afterwards requests return the cached value.
        /// </summary>
        private ContentType?            m_ContentType;
        private string                  m_Root;

        public RemoteContentStorage(string url, string root)
            : this(url, root, CancellationToken.None)
        { }

        /// <summary>
        /// The component factory builds this class through this constructor, resolving url, root
        /// and token as parameters.
        /// </summary>
        [ComponentConstructor]
        public RemoteContentStorage(string url, string root, CancellationToken token)
        {
            m_Root          = root;
            m_CancToken     = token;
            m_Http.BaseAddress = new System.Uri(url);

            m_Http.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/xml"));

            // Start a task forcing us to read the supported content type,
            // testing connection to the server
            Task.Factory.StartNew(() => { var t = SupportedContentType; }, m_CancToken);
        }

        //
        //  Public Properties
        //
        public ContentType SupportedContentType
        {
            get
            {
                if (!m_ContentType.HasValue)
                {
                    // Blocks on Result; skipcontent asks the folder endpoint for metadata only.
                    var response    = m_Http.GetAsync(MakeUrl("folders", null, "skipcontent"), HttpCompletionOption.ResponseContentRead, m_CancToken).Result;
                    response.EnsureSuccessStatusCode();

                    var metadata    = response.Content.ReadAsAsync<RemoteFolderMetadataResponse>().Result;
                    m_ContentType   = metadata.SupportedContentType;

                }
                return m_ContentType.Value;
            }
        }

        /// <summary>
        /// Sends the same request as ListContent but returns the subfolder list from the response
        /// instead of its contents.
        /// </summary>
        public async Task<System.Collections.Generic.IEnumerable<ContentMetadata>> ListFolders(string path)
        {
            var response = await m_Http.GetAsync(MakeUrl("folders", path), HttpCompletionOption.ResponseContentRead, m_CancToken);
            response.EnsureSuccessStatusCode();

            var metadata = await response.Content.ReadAsAsync<RemoteFolderMetadataResponse>();
            return metadata.SubFolders;
        }

        public async Task<ContentMetadata> CreateFolder(string path)
        {
            var response = await m_Http.PutAsync(MakeUrl("folders", path), new StringContent(string.Empty), m_CancToken);
            response.EnsureSuccessStatusCode();

            return await response.Content.ReadAsAsync<RemoteContentMetadataResponse>();
        }

        public async Task<bool> RemoveFolder(string path)
        {
            var response = await m_Http.DeleteAsync(MakeUrl("folders", path), m_CancToken);
            response.EnsureSuccessStatusCode();

            return await response.Content.ReadAsAsync<bool>();
        }

        public async Task<System.Collections.Generic.IEnumerable<ContentMetadata>>  ListContent(string path)
        {
            var response = await m_Http.GetAsync(MakeUrl("folders", path), HttpCompletionOption.ResponseContentRead, m_CancToken);
            response.EnsureSuccessStatusCode();

            var metadata = await response.Content.ReadAsAsync<RemoteFolderMetadataResponse>();
            return metadata.Contents;
        }



        public async Task<ContentMetadata>   WriteContent(string path, byte[] data)
        {
            var response = await m_Http.PutAsync(MakeUrl("content", path), new ByteArrayContent(data), m_CancToken);
            response.EnsureSuccessStatusCode();

            return await response.Content.ReadAsAsync<RemoteContentMetadataResponse>();
        }
        public async Task<byte[]>   ReadContent(string path)
        {
            // The raw option asks for the stored bytes instead of the content's metadata.
            var response = await m_Http.GetAsync(MakeUrl("content", path, "raw"), HttpCompletionOption.ResponseContentRead, m_CancToken);
            response.EnsureSuccessStatusCode();

            return await response.Content.ReadAsAsync<byte[]>();
        }
        public async Task<bool>     RemoveContent(string path)
        {
            var response = await m_Http.DeleteAsync(MakeUrl("content", path), m_CancToken);
            response.EnsureSuccessStatusCode();

            return await response.Content.ReadAsAsync<bool>();
        }

        /// <summary>
        /// Each extra option becomes a flag set to true. With root "main", MakeUrl("content",
        /// "a/b.png", "raw") gives "api/content/main/a/b.png?raw=true", and a null path with
        /// "skipcontent" gives "api/folders/main/?skipcontent=true".
        /// </summary>
        private string MakeUrl(string reqtype, string path, params string[] extraoptions)
        {
            var url = $"api/{reqtype}/{m_Root}/{path ?? ""}";
            for (var i = 0; i < extraoptions.Length; i++)
            {
                url += $"{(i == 0 ? "?" : "&")}{extraoptions[i]}=true";
            }

            return url;
        }
    }

}
