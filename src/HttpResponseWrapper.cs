/*
 * Exposes the response and checksum header held by a shared IHttpClientWrapper. Both reads are
 * delegated to it, so they reflect whatever HttpResult was last assigned there.
 */
using System.Net.Http;
using System;

namespace Autodesk.Revit.Config.Client
{
    class HttpResponseWrapper
    {
        readonly IHttpClientWrapper mHttpClientWrapper;

        public HttpResponseWrapper(IHttpClientWrapper httpClientWrapper)
        {
            mHttpClientWrapper = httpClientWrapper ?? throw new ArgumentNullException("httpClientWrapper");
        }

        public HttpResponseMessage GetHttpResponse()
        {
            return mHttpClientWrapper.HttpResult;
        }

        public string GetCheckSumHeader()
        {
            return mHttpClientWrapper.GetCheckSumHeader();
        }        
    }
}
