using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace RevitAddonUpdater.Core
{
    /// <summary>
    /// Downloads the installer to the given folder.
    ///
    /// The file is written under a `.part` name and renamed only when every byte
    /// has arrived, so an interrupted download can never be mistaken for a
    /// complete installer. A partial file is resumed from where it stopped using an
    /// HTTP Range request, when the server supports ranges and the file on the
    /// server has not changed since.
    /// A file already sitting in the folder is reused rather than downloaded again.
    /// </summary>
    internal sealed class Downloader : IDisposable
    {
        // Bytes are streamed straight through; the buffer only bounds disk writes.
        private const int BufferSize = 81920;

        // A download that produces no bytes for this long is assumed dead.
        private static readonly TimeSpan StallTimeout = TimeSpan.FromSeconds(60);

        // PE files open with "MZ" and compiled Windows Installer packages with
        // D0 CF 11 E0 A1 B1 1A E1.
        private static readonly byte[] MsiSignature = new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 };
        private static readonly byte[] ExeSignature = new byte[] { 0x4D, 0x5A };

        private readonly HttpClient _http;

        public Downloader()
        {
            // OR-ing adds TLS 1.2 to whatever protocols are already enabled instead of replacing
            // them. The setting is process-wide, so it also applies to any other connection the
            // process opens.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; }
            catch { /* already negotiated, or the platform does not allow changing it */ }

            // Automatic decompression stays off so the bytes on disk are exactly the bytes the
            // server counts. Range offsets and Content-Length then match the .part file's length.
            _http = new HttpClient(new HttpClientHandler
            {
                AllowAutoRedirect = true,
                AutomaticDecompression = DecompressionMethods.None,
            })
            {
                // Per-read stalls are watched separately; a fixed total timeout
                // would kill a legitimately slow connection mid-download.
                Timeout = Timeout.InfiniteTimeSpan,
            };
            _http.DefaultRequestHeaders.UserAgent.ParseAdd("JalsaRix/1.0");
        }

        /// <summary>
        /// Ensures the installer is fully present before the launcher runs it. A
        /// partial download is resumed where it stopped rather than started again,
        /// a complete file already sitting in Downloads is reused without
        /// downloading anything, and the local file is trusted only when its size
        /// matches what the server reports.
        /// </summary>
        public async Task<DownloadResult> DownloadAsync(
            string url,
            string destinationFolder,
            string fallbackName,
            IProgress<DownloadProgress> progress,
            CancellationToken token)
        {
            // The probe runs before any path is built, because the file name comes from the server
            // or from fallbackName.
            var remote = await RemoteFileInfo.ProbeAsync(_http, url, fallbackName, token).ConfigureAwait(false);
            var finalPath = Path.Combine(destinationFolder, remote.FileName);
            // Both temp names derive from the final name, e.g. "Setup.msi" gives "Setup.msi.part"
            // and "Setup.msi.part.meta".
            var partPath = finalPath + ".part";
            var metaPath = finalPath + ".part.meta";

            // A complete copy already in Downloads is used as-is. The size has to
            // match what the server reports, because that is the only reliable way
            // to know a previous download actually finished.
            if (IsAlreadyDownloaded(finalPath, remote))
            {
                Log.Info("Installer already present, skipping download: " + finalPath);
                // The reused file's size is reported so the progress display ends full even though
                // nothing was transferred.
                progress.Report(new DownloadProgress { BytesReceived = new FileInfo(finalPath).Length, TotalBytes = remote.Length });
                return new DownloadResult { FilePath = finalPath, ReusedFile = true };
            }

            // This runs before the transfer because it may delete the .part or its sidecar, and
            // TransferAsync picks its file mode from the value it returns.
            var resumeFrom = ResolveResumePoint(partPath, metaPath, remote);
            await TransferAsync(url, partPath, metaPath, remote, resumeFrom, progress, token).ConfigureAwait(false);

            // Verification happens under the .part name, so the final name only ever receives a
            // file that passed. If Verify throws, the .part and sidecar stay for the next attempt.
            Verify(partPath, remote);

            // File.Move throws when the destination exists, so a stale copy is removed first. If
            // the move then fails, the verified .part is still on disk.
            if (File.Exists(finalPath))
            {
                File.Delete(finalPath);
            }
            File.Move(partPath, finalPath);
            // The sidecar is dropped only after the rename, and a failure here is ignored.
            TryDelete(metaPath);

            Log.Info("Download complete: " + finalPath);
            return new DownloadResult { FilePath = finalPath, ReusedFile = false };
        }

        // ------------------------------------------------------------------
        // Fresh file in Downloads
        // ------------------------------------------------------------------

        /// <summary>
        /// True when a file from a previous run can be launched as-is. The size must
        /// match what the server reports, because that is the only reliable way to
        /// tell a finished download from one that was interrupted.
        /// </summary>
        private static bool IsAlreadyDownloaded(string finalPath, RemoteFileInfo remote)
        {
            if (!File.Exists(finalPath))
            {
                return false;
            }

            var localLength = new FileInfo(finalPath).Length;
            if (!remote.Length.HasValue)
            {
                // Without a size there is no way to confirm the file is whole, and
                // trusting an unverified copy could run a truncated installer.
                Log.Info("Server did not report a length, re-downloading rather than trusting the local file.");
                return false;
            }

            if (localLength != remote.Length.Value)
            {
                Log.Info(string.Format(
                    "Existing file is {0} bytes, expected {1} — replacing it.",
                    localLength, remote.Length.Value));
                return false;
            }

            // A matching size alone cannot tell an installer from any other body of the same
            // length, so the header is checked too.
            if (!LooksLikeInstaller(finalPath))
            {
                Log.Warn("Existing file is the right size but not a valid installer — replacing it.");
                return false;
            }

            return true;
        }

        // ------------------------------------------------------------------
        // Resuming
        // ------------------------------------------------------------------

        /// <summary>
        /// Decides how much of a partial download can be kept. Returning 0 means
        /// starting fresh — anything we are not sure about is thrown away rather
        /// than patched together.
        /// </summary>
        private static long ResolveResumePoint(string partPath, string metaPath, RemoteFileInfo remote)
        {
            if (!File.Exists(partPath))
            {
                return 0;
            }

            var onDisk = new FileInfo(partPath).Length;

            if (!remote.SupportsRanges)
            {
                Log.Info("Server does not support ranges — restarting the download.");
                TryDelete(partPath);
                return 0;
            }

            var meta = ReadMeta(metaPath);
            // Both fields must match. Null equals null here, so when the server sends no ETag on
            // either run, the partial file resumes on a matching length alone.
            var sameFile = meta != null
                && meta.ETag == remote.ETag
                && meta.Length == remote.Length;

            if (!sameFile)
            {
                Log.Info("The installer changed on the server — discarding the partial file.");
                TryDelete(partPath);
                TryDelete(metaPath);
                return 0;
            }

            // This check runs only when the server reported a length. A .part at or past that size
            // can't take a meaningful Range request, so it is restarted.
            if (remote.Length.HasValue && onDisk >= remote.Length.Value)
            {
                Log.Info("Partial file is already complete — discarding and re-verifying.");
                TryDelete(partPath);
                return 0;
            }

            Log.Info(string.Format("Resuming from byte {0}.", onDisk));
            return onDisk;
        }

        // ------------------------------------------------------------------
        // The actual transfer
        // ------------------------------------------------------------------

        private async Task TransferAsync(
            string url,
            string partPath,
            string metaPath,
            RemoteFileInfo remote,
            long resumeFrom,
            IProgress<DownloadProgress> progress,
            CancellationToken token)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            if (resumeFrom > 0)
            {
                // An open-ended range asks for everything from the offset, e.g. resumeFrom 1048576
                // sends "Range: bytes=1048576-".
                request.Headers.Range = new RangeHeaderValue(resumeFrom, null);
            }

            // The request is disposed together with the response once the body has been read.
            using (request)
            using (var response = await _http.SendAsync(
                request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false))
            {
                if (!response.IsSuccessStatusCode)
                {
                    // Any non-success status throws, including a range the server rejects as
                    // unsatisfiable. The .part file is left as it was.
                    throw new IOException(RemoteFileInfo.DescribeFailure(response.StatusCode));
                }

                // The server can refuse the range and send everything. Appending a
                // second full copy would corrupt the installer, so it restarts.
                if (resumeFrom > 0 && response.StatusCode != HttpStatusCode.PartialContent)
                {
                    Log.Info("Server ignored the range request — restarting from the beginning.");
                    resumeFrom = 0;
                }

                // The probed length wins, then the total from Content-Range, then the offset plus
                // this body's length. For example, with no probed length, resumeFrom 1000 and a
                // 206 carrying Content-Length 500 but no Content-Range total, the total is 1500.
                var total = remote.Length
                            ?? response.Content.Headers.ContentRange?.Length
                            ?? (response.Content.Headers.ContentLength.HasValue
                                ? resumeFrom + response.Content.Headers.ContentLength.Value
                                : (long?)null);

                // Saved before the bytes land, so a dropped connection mid-way can
                // still be resumed on the next launch.
                WriteMeta(metaPath, remote);

                // FileMode.Create truncates, so a restart after an ignored range overwrites the
                // old partial bytes instead of appending to them.
                var fileMode = resumeFrom > 0 ? FileMode.Append : FileMode.Create;

                using (var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var target = new FileStream(
                    partPath, fileMode, FileAccess.Write, FileShare.None, BufferSize, useAsync: true))
                {
                    // Passing resumeFrom makes progress count the bytes already on disk, not just
                    // this session's.
                    await PumpAsync(source, target, resumeFrom, total, progress, token).ConfigureAwait(false);
                }
            }
        }

        private static async Task PumpAsync(
            Stream source,
            Stream target,
            long startOffset,
            long? total,
            IProgress<DownloadProgress> progress,
            CancellationToken token)
        {
            var buffer = new byte[BufferSize];
            var written = startOffset;
            // The stopwatch starts before the first read, so the first rate covers the initial
            // connection wait as well.
            var clock = System.Diagnostics.Stopwatch.StartNew();

            // Progress is reported from elapsed time, not from a timer, so the
            // bytes/sec figure stays meaningful however fast the link runs.
            long lastReported = startOffset;
            // Starting at zero means the first report comes once 200 ms have elapsed since the
            // pump began.
            TimeSpan lastReportAt = TimeSpan.Zero;

            using (var stall = new CancellationTokenSource())
            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(token, stall.Token))
            {
                while (true)
                {
                    // The countdown is re-armed before every read, so the 60 seconds limit one
                    // silent read, not the whole download.
                    stall.CancelAfter(StallTimeout);

                    int read;
                    try
                    {
                        // The linked token fires on either the caller's cancellation or the stall
                        // timer.
                        read = await source.ReadAsync(buffer, 0, buffer.Length, linked.Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (stall.IsCancellationRequested && !token.IsCancellationRequested)
                    {
                        // The filter sends only a stall here. A cancellation by the caller still
                        // surfaces as OperationCanceledException.
                        throw new IOException("The download stopped responding. Check your connection and try again.");
                    }

                    // Zero bytes means the server closed the body. Completeness is judged later by
                    // Verify, not here.
                    if (read == 0)
                    {
                        break;
                    }

                    // The write takes only the caller's token, not the stall token.
                    await target.WriteAsync(buffer, 0, read, token).ConfigureAwait(false);
                    written += read;

                    var now = clock.Elapsed;
                    // Reports are throttled to one per 200 ms. The rate is the bytes since the
                    // last report over the time since then, e.g. 4 MB in 0.25 s gives 16 MB/s.
                    if ((now - lastReportAt).TotalMilliseconds >= 200)
                    {
                        var seconds = (now - lastReportAt).TotalSeconds;
                        progress.Report(new DownloadProgress
                        {
                            BytesReceived = written,
                            TotalBytes = total,
                            BytesPerSecond = seconds > 0 ? (written - lastReported) / seconds : 0,
                        });
                        lastReported = written;
                        lastReportAt = now;
                    }
                }

                // Disarms the stall timer now that reading has finished.
                stall.CancelAfter(Timeout.Infinite);
                await target.FlushAsync(token).ConfigureAwait(false);
                // A final report is always sent so the display ends on the true byte count, even
                // if the last chunk fell inside a 200 ms window.
                progress.Report(new DownloadProgress { BytesReceived = written, TotalBytes = total });
            }
        }

        /// <summary>
        /// Confirms the finished file is whole and actually an installer before it
        /// is run. A captive portal or an error page served over HTTP passes the
        /// network call but is caught here instead of being executed.
        /// </summary>
        private static void Verify(string path, RemoteFileInfo remote)
        {
            if (!File.Exists(path))
            {
                throw new IOException("The downloaded file disappeared before it could be installed.");
            }

            var onDisk = new FileInfo(path).Length;
            // This check applies even when the server gave no length, in which case an empty file
            // is the only size failure caught.
            if (onDisk == 0)
            {
                throw new IOException("The download produced an empty file.");
            }

            // Without a reported length the size cannot be checked, and only the header test below
            // remains.
            if (remote.Length.HasValue && onDisk != remote.Length.Value)
            {
                throw new IOException(string.Format(
                    "The download is incomplete ({0} of {1} bytes). Please try again.",
                    onDisk, remote.Length.Value));
            }

            if (!LooksLikeInstaller(path))
            {
                throw new IOException("The downloaded file is not a valid installer. The download link may have expired.");
            }
        }

        private static bool LooksLikeInstaller(string path)
        {
            try
            {
                using (var stream = File.OpenRead(path))
                {
                    // Eight bytes covers the longest signature checked.
                    var header = new byte[8];
                    var read = stream.Read(header, 0, header.Length);
                    // Fewer than two bytes cannot hold even the "MZ" signature.
                    if (read < 2)
                    {
                        return false;
                    }

                    // A `.part` file is judged by the name it gets once complete.
                    var name = path.EndsWith(".part", StringComparison.OrdinalIgnoreCase) ? Path.GetFileNameWithoutExtension(path) : path;
                    switch (Path.GetExtension(name).ToLowerInvariant())
                    {
                        case ".msi": return StartsWith(header, read, MsiSignature);
                        case ".exe": return StartsWith(header, read, ExeSignature);
                        default:     return header[0] != (byte)'<'; // anything but an HTML error page
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warn("Could not inspect the downloaded file: " + ex.Message);
                return false;
            }
        }

        private static bool StartsWith(byte[] header, int available, byte[] signature)
        {
            // "available" stops a short read from being matched against the zero-filled, unread
            // part of the buffer.
            if (available < signature.Length)
            {
                return false;
            }
            for (var i = 0; i < signature.Length; i++)
            {
                if (header[i] != signature[i])
                {
                    return false;
                }
            }
            return true;
        }

        // ------------------------------------------------------------------
        // Resume metadata sidecar
        // ------------------------------------------------------------------

        private static void WriteMeta(string path, RemoteFileInfo remote)
        {
            try
            {
                // This writes two lines, e.g. etag="v1" and length=1048576. A null ETag or length
                // leaves the text after "=" empty.
                var builder = new System.Text.StringBuilder()
                    .AppendLine("etag=" + remote.ETag)
                    .AppendLine("length=" + (remote.Length.HasValue ? remote.Length.Value.ToString(CultureInfo.InvariantCulture) : ""));
                File.WriteAllText(path, builder.ToString(), System.Text.Encoding.UTF8);
            }
            catch (Exception ex)
            {
                // Without the sidecar the partial file simply restarts next time;
                // failing to record it is never a reason to abort the download.
                Log.Warn("Could not write resume metadata: " + ex.Message);
            }
        }

        private static PartMeta ReadMeta(string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    return null;
                }

                var meta = new PartMeta();
                foreach (var line in File.ReadAllLines(path))
                {
                    // Only the first "=" splits the line, so an ETag that itself contains "="
                    // survives. Lines with no key are skipped.
                    var split = line.IndexOf('=');
                    if (split <= 0)
                    {
                        continue;
                    }
                    var key = line.Substring(0, split);
                    var value = line.Substring(split + 1);
                    if (key == "etag")
                    {
                        // An empty value reads back as null, matching the null that WriteMeta
                        // wrote as empty.
                        meta.ETag = string.IsNullOrEmpty(value) ? null : value;
                    }
                    else if (key == "length")
                    {
                        long length;
                        // A length that won't parse reads as null, which never matches a reported
                        // length, so the partial file is discarded.
                        meta.Length = long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out length)
                            ? length
                            : (long?)null;
                    }
                }
                return meta;
            }
            catch
            {
                // An unreadable sidecar is treated as absent, which makes the caller discard the
                // partial file.
                return null;
            }
        }

        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
                // Leaving a stray temp file behind is harmless.
            }
        }

        public void Dispose()
        {
            _http.Dispose();
        }

        /// <summary>
        /// This mirrors the two sidecar fields compared against the probe when deciding whether to
        /// resume.
        /// </summary>
        private sealed class PartMeta
        {
            public string ETag { get; set; }
            public long? Length { get; set; }
        }
    }
}
