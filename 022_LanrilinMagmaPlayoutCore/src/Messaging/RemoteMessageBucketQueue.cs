/*
 * Implements the message bucket queue over HTTP, mapping each operation to a route under
 * api/messages relative to the given base URL, sending XML bodies and asking for XML replies. Each
 * call blocks on the request's Result, honours the cancellation token given at construction, and
 * throws when the status is not a success code.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Formatting;
using System.Threading;
using System.Web;

using Lanrilin.Magma.Playout.Core.ComponentModel;

namespace Lanrilin.Magma.Playout.Core.Messaging
{
    [Component]
    public class RemoteMessageBucketQueue : IMessageBucketQueue
    {
        private HttpClient m_Http = new HttpClient();
        private CancellationToken m_CancToken;

        public RemoteMessageBucketQueue(string url)
            : this(url, CancellationToken.None)
        { }

        [ComponentConstructor]
        public RemoteMessageBucketQueue(string url, CancellationToken token)
        {
            m_CancToken = token;
            // Routes are relative, so standard Uri rules apply: if the base URL has no trailing
            // slash, its last path segment is replaced by the route.
            m_Http.BaseAddress = new Uri(url);
            m_Http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/xml"));
        }

        public void Overwrite(string name, Messaging.MessageBucket bucket)
        {
            HttpResponseMessage response = m_Http.PutAsXmlAsync<MessageBucket>(MakeUrl("Overwrite", name), bucket, m_CancToken).Result.EnsureSuccessStatusCode();
        }

        public Messaging.MessageBucket Read(string name)
        {
            HttpResponseMessage response = m_Http.GetAsync(MakeUrl("Read", name), HttpCompletionOption.ResponseContentRead, m_CancToken).Result;
            response.EnsureSuccessStatusCode();
            return response.Content.ReadAsAsync<MessageBucket>().Result;
        }

        public void Queue(string name, Messaging.MessageItem message)
        {
            HttpResponseMessage response = m_Http.PostAsXmlAsync<MessageItem>(MakeUrl("Queue", name), message, m_CancToken).Result.EnsureSuccessStatusCode();
        }

        public Messaging.MessageItem Extract(string name, bool failure = false, string requestorid = null)
        {
            // The POST body is an empty string; failure reaches the server only when a requestor
            // id is given, because MakeUrl leaves it out otherwise.
            HttpResponseMessage response = m_Http.PostAsync(MakeUrl("Extract", name, requestorid, failure), new StringContent(string.Empty), m_CancToken).Result;
            response.EnsureSuccessStatusCode();
            return response.Content.ReadAsAsync<MessageItem>().Result;
        }

        public Messaging.MessageItem Reserve(string name, string requestorid)
        {
            HttpResponseMessage response = m_Http.PostAsync(MakeUrl("Reserve", name, requestorid), new StringContent(string.Empty), m_CancToken).Result;
            response.EnsureSuccessStatusCode();
            return response.Content.ReadAsAsync<MessageItem>().Result;
        }

        public Bucket ReadAsBucket(string name)
        {
            HttpResponseMessage response = m_Http.GetAsync(MakeUrl("ReadAsBucket", name), HttpCompletionOption.ResponseContentRead, m_CancToken).Result;
            response.EnsureSuccessStatusCode();
            return response.Content.ReadAsAsync<Bucket>().Result;
        }

        /// <summary>
        /// Name and requestor id are URL-encoded. For method Extract, id "a b", requestor "r1" and
        /// failure true, the route is api/messages/Extract/a+b?requestorid=r1&amp;failure=true;
        /// with a null requestor id both query parameters are left out.
        /// </summary>
        private string MakeUrl(string method, string id, string requestorid = null, bool failure = false)
        {
            if (requestorid == null)
                return "api/messages/" + method + "/" + HttpUtility.UrlEncode(id);
            else
                return "api/messages/" + method + "/" + HttpUtility.UrlEncode(id) + "?requestorid=" + HttpUtility.UrlEncode(requestorid) + (failure ? "&failure=true" : "");
        }

        public void Dispose()
        {
            // Disposes the shared HttpClient, after which every request method throws.
            m_Http.Dispose();
        }

    }

}
