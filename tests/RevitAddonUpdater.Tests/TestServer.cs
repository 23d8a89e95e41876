using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace RevitAddonUpdater.Tests
{
    /// <summary>
    /// A download server for the tests on 127.0.0.1 and a free port: HEAD and GET
    /// with ETag and Accept-Ranges, and 206 with Content-Range for a Range request.
    /// </summary>
    internal sealed class TestServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public TestServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            BaseUrl = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();

            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            Task.Run(Serve);
        }

        public string BaseUrl { get; }

        /// <summary>A Windows Installer package's signature followed by <paramref name="size"/> arbitrary bytes.</summary>
        public static byte[] Msi(int size)
        {
            var bytes = new byte[8 + size];
            new Random(size).NextBytes(bytes);
            new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 }.CopyTo(bytes, 0);
            return bytes;
        }

        /// <summary>Served files by path, such as "/setup.msi".</summary>
        public ConcurrentDictionary<string, byte[]> Files { get; } = new ConcurrentDictionary<string, byte[]>();

        public string ETag { get; set; } = "\"v1\"";

        /// <summary>When false, a Range request is answered with the whole file.</summary>
        public bool HonourRanges { get; set; } = true;

        /// <summary>Every request as "METHOD /path range".</summary>
        public ConcurrentQueue<string> Requests { get; } = new ConcurrentQueue<string>();

        private async Task Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return; // stopped
                }

                var request = context.Request;
                var response = context.Response;
                var range = request.Headers["Range"];
                Requests.Enqueue(request.HttpMethod + " " + request.Url.AbsolutePath + " " + range);

                byte[] body;
                if (!Files.TryGetValue(request.Url.AbsolutePath, out body))
                {
                    response.StatusCode = 404;
                    response.Close();
                    continue;
                }

                response.AddHeader("ETag", ETag);
                response.AddHeader("Accept-Ranges", "bytes");
                var from = range != null && HonourRanges ? int.Parse(range.Substring("bytes=".Length).TrimEnd('-')) : 0;
                if (from > 0)
                {
                    response.StatusCode = 206;
                    response.AddHeader("Content-Range", string.Format("bytes {0}-{1}/{2}", from, body.Length - 1, body.Length));
                }
                response.ContentLength64 = body.Length - from;
                if (request.HttpMethod == "GET")
                {
                    response.OutputStream.Write(body, from, body.Length - from);
                }
                response.Close();
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
