/*
 * Tests the service accessor against the local file-serving listener and, in isolation, against a
 * handler that returns one fixed response. They cover loading through the wrapper, connection and
 * status failures, the checksum rule, and disposal passing from wrapper to accessor to HTTP
 * handler. Log lines are gathered in a ListLogger and checked by prefix.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.Config.Client;
using ConfigService;
using Xunit;

namespace Config.Client.Tests
{
    public class ServiceAccessorTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts with an empty log.
        /// </summary>
        readonly ListLogger mLog = new ListLogger();

        /// <summary>
        /// Answers every request with one response and tells whether it was disposed.
        /// </summary>
        class ResponseHandler : HttpMessageHandler
        {
            readonly HttpResponseMessage mResponse;
            /// <summary>
            /// Set by the Dispose override below; the disposal test reads it to see that the
            /// HttpClient was disposed.
            /// </summary>
            public bool Disposed;

            public ResponseHandler(HttpResponseMessage response)
            {
                mResponse = response;
            }

            /// <summary>
            /// The same response object answers every request, which is enough because each
            /// accessor here makes one request.
            /// </summary>
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
                Task.FromResult(mResponse);

            protected override void Dispose(bool disposing)
            {
                Disposed = true;
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Builds a 200 OK response with the given body; the header is added only for a non-null
        /// checksum, so null tests the absent-header case. The URL is never contacted, because the
        /// handler answers.
        /// </summary>
        RvtConfigSettingsServiceAccessor Accessor(string body, string checksum, out ResponseHandler handler)
        {
            var response = new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body) };
            if (checksum != null)
                response.Headers.Add(AwsEnvironment.ChecksumHeader, checksum);
            handler = new ResponseHandler(response);
            return new RvtConfigSettingsServiceAccessor(mLog, new Uri("http://127.0.0.1/"), new HttpClientWrapper(new HttpClient(handler)));
        }

        static Uri Url(int port) => new Uri($"http://127.0.0.1:{port}/");

        [Fact]
        public async Task LoadsTheSameConfigurationFromTheService()
        {
            // FreePort finds a port free at this moment; the stub then binds it.
            int port = TestData.FreePort();
            using (ConfigServiceStub.Start(TestData.ShippedConfigPath, port))
            using (var settings = new RevitCloudClientSettingsWrapper(RevitCloudClientSettingsWrapper.CreateRevitConfigSettingsServiceAccessor(mLog, Url(port))))
            {
                var endpoint = await settings.GetServiceEndpointAsync(TestData.Geo, RevitCloudClientSettingsWrapper.ModelServiceName);
                // The expected values are those of the shipped config.json, the same as in the
                // file tests, so both sources yield the same answers.
                Assert.Equal("model.example.com", endpoint.Host);
                Assert.Equal("models-us", await settings.GetS3BucketNameAsync(TestData.Geo));
            }
        }

        [Fact]
        public async Task NoServerOrAFailureStatusGivesNullWithALogLine()
        {
            // Nothing listens on the port yet, so the request throws and the accessor logs an
            // exception line.
            int port = TestData.FreePort();
            using (var accessor = RevitCloudClientSettingsWrapper.CreateRevitConfigSettingsServiceAccessor(mLog, Url(port)))
            {
                Assert.Null(await accessor.GetConfigSettingsDataAsync());
                Assert.Contains(mLog.Lines, l => l.StartsWith("Fail to read config from service: Exception"));

                // A random file name in the temp folder does not exist, so the stub answers 404
                // and the status branch is taken.
                using (ConfigServiceStub.Start(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()), port))
                {
                    Assert.Null(await accessor.GetConfigSettingsDataAsync());
                }
                Assert.Contains(mLog.Lines, l => l.StartsWith("Fail to read config from service: status 404"));
            }
        }

        [Fact]
        public async Task ContentIsReturnedOnlyWhenTheChecksumHeaderMatchesIt()
        {
            // The checksum is computed over the UTF-8 bytes, matching what StringContent sends for
            // this ASCII body.
            const string body = "{\"a\":1}";
            // Lowercase, where the service sends uppercase: the comparison ignores case.
            string sha512 = Convert.ToHexString(SHA512.HashData(Encoding.UTF8.GetBytes(body))).ToLowerInvariant();

            // No checksum header: the exception path.
            using (var accessor = Accessor(body, null, out _))
                Assert.Null(await accessor.GetConfigSettingsDataAsync());
            Assert.Contains(mLog.Lines, l => l.StartsWith("Fail to read config from service: Exception"));

            // Turning hex digit c into d gives a header that differs from the body's hash,
            // reaching the mismatch branch.
            using (var accessor = Accessor(body, sha512.Replace('c', 'd'), out _))
                Assert.Null(await accessor.GetConfigSettingsDataAsync());
            Assert.Contains("Fail to read config from service: the checksum header does not match the content.", mLog.Lines);

            // With the matching lowercase hash the body comes back unchanged.
            using (var accessor = Accessor(body, sha512, out _))
                Assert.Equal(body, await accessor.GetConfigSettingsDataAsync());
        }

        [Fact]
        public void DisposingTheWrapperDisposesItsAccessorAndHttpClient()
        {
            // The wrapper takes the accessor, which owns the HttpClient built on the handler, so
            // disposing the wrapper must reach the handler.
            var settings = new RevitCloudClientSettingsWrapper(Accessor("", null, out ResponseHandler handler));
            settings.Dispose();
            Assert.True(handler.Disposed);
            // A second Dispose must not throw.
            settings.Dispose();
        }
    }
}
