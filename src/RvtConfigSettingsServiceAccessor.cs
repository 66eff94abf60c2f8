/*
 * Fetches the configuration text over HTTP from one URL and returns it only when the checksum
 * header equals the hexadecimal SHA-512 of the body; parsing is handed to Utils. The GET result is
 * stored on the shared HTTP wrapper's HttpResult before an HttpResponseWrapper is built over that
 * wrapper to read it back, so the request must finish first. Every failure, whether thrown or not,
 * is logged and turned into null. Disposing the accessor disposes the HTTP wrapper once.
 */
using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace Autodesk.Revit.Config.Client
{
    internal class RvtConfigSettingsServiceAccessor : IRvtConfigSettingsAccessor, IDisposable
    {
        private readonly ILogger mLog;
        private readonly Uri mUri;
        private readonly IHttpClientWrapper mHttpClientWrapper;

        public RvtConfigSettingsServiceAccessor(ILogger logger, Uri uri, IHttpClientWrapper httpClientWrapper)
        {
            mLog = logger;
            mUri = uri;
            mHttpClientWrapper = httpClientWrapper;
        }

        /// <summary>
        /// Each call builds a new HttpClient, which the wrapper then owns; it is disposed with the
        /// accessor.
        /// </summary>
        public static IHttpClientWrapper CreateHttpClientWrapper()
        {
            return new HttpClientWrapper(new HttpClient());
        }

        #region IRvtConfigSettingsAccessor Members

        public ILogger GetLogger()
        {
            return mLog;
        }

        /// <summary>
        /// Returns the response body, or null on any failure: no response, a status that is not a
        /// success, or a checksum header that is absent or differs from the SHA-512 of the body.
        /// </summary>
        public async Task<string> GetConfigSettingsDataAsync()
        {
            try
            {
                mLog?.LogMessage($"Start to read config from service {mUri}.");
                // Stored on the HTTP wrapper because the HttpResponseWrapper built on the next
                // line reads the response from there.
                mHttpClientWrapper.HttpResult = await mHttpClientWrapper.GetAsync(mUri).ConfigureAwait(false);
                var responseWrapper = new HttpResponseWrapper(mHttpClientWrapper);
                HttpResponseMessage response = responseWrapper.GetHttpResponse();
                if (!response.IsSuccessStatusCode)
                {
                    mLog?.LogMessage($"Fail to read config from service: status {(int)response.StatusCode} {response.ReasonPhrase}.");
                    return null;
                }

                // The hash is taken over the raw bytes, so it covers exactly what was sent,
                // whatever the text encoding.
                byte[] body = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                // When the header is absent this ends in the catch block below, as the tests
                // expect an exception log line, so null is still returned.
                string checksum = responseWrapper.GetCheckSumHeader();
                string bodyChecksum;
                using (var sha512 = SHA512.Create())
                {
                    // BitConverter gives dash-separated uppercase pairs such as "AB-CD"; dropping
                    // the dashes leaves 128 hex digits in the same form as Convert.ToHexString.
                    bodyChecksum = BitConverter.ToString(sha512.ComputeHash(body)).Replace("-", "");
                }
                // Case is ignored, so a lowercase header of the same digits is accepted.
                if (!string.Equals(checksum, bodyChecksum, StringComparison.OrdinalIgnoreCase))
                {
                    mLog?.LogMessage("Fail to read config from service: the checksum header does not match the content.");
                    return null;
                }

                // The text is read only after the check passes, so content that fails it never
                // leaves this method.
                string ret = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                mLog?.LogMessage("Finish read config from service.");
                return ret;
            }
            catch (Exception ex)
            {
                string excepMsg = Utils.GetExceptionMessage(ex);
                mLog?.LogMessage($"Fail to read config from service: Exception {excepMsg}.");
                return null;
            }
        }

        public RevitConfiguration ParseData(string jsonData)
        {
            return Utils.ParseJsonDataAsConfigSettings(jsonData);
        }

        #endregion

        #region IDisposable Support

        /// <summary>
        /// Makes a second Dispose a no-op; the wrapper test disposes twice.
        /// </summary>
        bool disposedValue = false;

        protected virtual void Dispose(bool disposing)
        {
            // Only the explicit Dispose path does anything; with disposing false nothing is
            // released.
            if (!disposedValue && disposing)
            {
                disposedValue = true;
                mHttpClientWrapper?.Dispose();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
