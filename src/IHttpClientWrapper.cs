/*
 * Wraps HTTP access for the service accessor: a GET, a settable HttpResult and a checksum header
 * getter.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace Autodesk.Revit.Config.Client
{
    internal interface IHttpClientWrapper : IDisposable
    {
        Task<HttpResponseMessage> GetAsync(Uri requestUri);

        string GetCheckSumHeader();

        HttpResponseMessage HttpResult { get; set; }
    }
}
