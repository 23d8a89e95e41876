using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace RevitAddonUpdater.Core
{
    /// <summary>
    /// What the server says about the installer before any of it is downloaded:
    /// its name, its size and its version tag, and whether it can be resumed.
    /// </summary>
    internal sealed class RemoteFileInfo
    {
        public string FileName { get; private set; }

        /// <summary>Content-Length, or null when the server did not send one.</summary>
        public long? Length { get; private set; }

        /// <summary>The entity tag as sent; compared with the one saved beside a partial file.</summary>
        public string ETag { get; private set; }

        public bool SupportsRanges { get; private set; }

        /// <summary>Asks the server about the file with a HEAD request, without downloading it.</summary>
        public static async Task<RemoteFileInfo> ProbeAsync(HttpClient http, string url, string fallbackName, CancellationToken token)
        {
            using (var request = new HttpRequestMessage(HttpMethod.Head, url))
            using (var response = await http.SendAsync(request, token).ConfigureAwait(false))
            {
                if (!response.IsSuccessStatusCode)
                {
                    throw new IOException(DescribeFailure(response.StatusCode));
                }

                // The server's own name first, then the last segment of the address
                // it ended up at after redirects, then the launcher's fallback.
                var disposition = response.Content.Headers.ContentDisposition;
                var name = disposition?.FileNameStar ?? disposition?.FileName?.Trim('"');
                if (string.IsNullOrWhiteSpace(name))
                {
                    var segment = Uri.UnescapeDataString(response.RequestMessage.RequestUri.Segments.Last());
                    name = Path.HasExtension(segment) ? segment : fallbackName;
                }

                foreach (var invalid in Path.GetInvalidFileNameChars())
                {
                    name = name.Replace(invalid, '_');
                }

                return new RemoteFileInfo
                {
                    FileName = name,
                    Length = response.Content.Headers.ContentLength,
                    ETag = response.Headers.ETag?.ToString(),
                    SupportsRanges = response.Headers.AcceptRanges.Contains("bytes"),
                };
            }
        }

        /// <summary>Turns a failed HTTP status into one sentence for the user.</summary>
        public static string DescribeFailure(HttpStatusCode status)
        {
            var code = (int)status;
            if (code == 404 || code == 410)
            {
                return "The installer is no longer available at this address.";
            }
            if (code == 401 || code == 403)
            {
                return "The server refused access to the installer.";
            }
            if (code >= 500)
            {
                return "The download server has a problem right now. Please try again later.";
            }
            return string.Format("The download failed with HTTP status {0}.", code);
        }
    }
}
