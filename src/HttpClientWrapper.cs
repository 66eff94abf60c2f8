/*
 * Wraps an HttpClient for GET requests and keeps a response that callers store in HttpResult. The
 * checksum header is read from that stored response. Disposal releases both the stored response
 * and the client.
 */
using System.Net.Http;
using System.Threading.Tasks;
using System;
using System.Linq;

namespace Autodesk.Revit.Config.Client
{
    internal class HttpClientWrapper : IHttpClientWrapper
    {
        readonly HttpClient mhttpClient;

        public HttpClientWrapper(HttpClient httpClient)
        {
            mhttpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        }
        bool disposedValue = false;

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue && disposing)
            {
                // The wrapper owns the stored response and the injected client, so disposing it
                // ends the client for every other holder too.
                HttpResult?.Dispose();
                mhttpClient?.Dispose();
                disposedValue = true;
            }

        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public Task<HttpResponseMessage> GetAsync(Uri requestUri)
        {
            return mhttpClient.GetAsync(requestUri);
        }

        public string GetCheckSumHeader()
        {
            // HttpResult must be assigned first. HttpHeaders.GetValues throws when the header is
            // absent, and only the first value is returned.
            return HttpResult.Headers.GetValues(AwsEnvironment.ChecksumHeader).First();            
        }

        public HttpResponseMessage HttpResult { get; set; }
    }
}
