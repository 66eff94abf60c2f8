// Stand-in for the configuration service, which can't be had here. It serves the bytes of one JSON
// file at http://127.0.0.1:<port>/ with the checksum header that the real service sends: the
// hexadecimal SHA-512 of those bytes, computed on each request. A file that can't be read gives 404.
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace ConfigService
{
    public static class ConfigServiceStub
    {
        public const string ChecksumHeader = "x-amz-meta-ads-sha512";

        /// <summary>
        /// Starts serving the file; stopping the returned listener stops the service.
        /// </summary>
        public static HttpListener Start(string jsonFile, int port)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Task.Run(() => ServeAsync(listener, jsonFile));
            return listener;
        }

        static async Task ServeAsync(HttpListener listener, string jsonFile)
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync().ConfigureAwait(false);
                }
                catch (Exception) // the listener was stopped
                {
                    return;
                }

                using (var response = context.Response)
                {
                    byte[] body;
                    try
                    {
                        body = File.ReadAllBytes(jsonFile);
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine($"Cannot read {jsonFile}: {ex.Message}");
                        response.StatusCode = (int)HttpStatusCode.NotFound;
                        continue;
                    }
                    response.ContentType = "application/json";
                    response.Headers[ChecksumHeader] = Convert.ToHexString(SHA512.HashData(body));
                    response.ContentLength64 = body.Length;
                    response.OutputStream.Write(body, 0, body.Length);
                }
            }
        }

        static int Main(string[] args)
        {
            if (args.Length != 2 || !int.TryParse(args[1], out int port))
            {
                Console.Error.WriteLine("usage: dotnet run --project stubs/ConfigService -- <json file> <port>");
                return 2;
            }
            using (Start(args[0], port))
            {
                Console.WriteLine($"Serving {args[0]} at http://127.0.0.1:{port}/ (Ctrl+C to stop)");
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
