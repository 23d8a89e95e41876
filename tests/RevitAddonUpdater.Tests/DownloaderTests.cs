using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using RevitAddonUpdater.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RevitAddonUpdater.Tests
{
    public sealed class DownloaderTests : IDisposable
    {
        private readonly TestServer _server = new TestServer();
        private readonly string _folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        private readonly byte[] _msi = TestServer.Msi(300000);
        private readonly List<DownloadProgress> _reports = new List<DownloadProgress>();

        public DownloaderTests()
        {
            _server.Files["/files/AddonSetup.msi"] = _msi;
        }

        public void Dispose()
        {
            _server.Dispose();
            Directory.Delete(_folder, true);
        }

        private string FinalPath
        {
            get { return Path.Combine(_folder, "AddonSetup.msi"); }
        }

        private DownloadResult Download(string path = "files/AddonSetup.msi")
        {
            using (var downloader = new Downloader())
            {
                return downloader.DownloadAsync(_server.BaseUrl + path, _folder, "fallback.exe", new Collect(_reports), CancellationToken.None)
                    .GetAwaiter().GetResult();
            }
        }

        private IEnumerable<string> Gets()
        {
            return _server.Requests.Where(r => r.StartsWith("GET"));
        }

        [Fact]
        public void FreshDownloadLandsUnderTheServersNameWithProgress()
        {
            var result = Download();

            Assert.Equal(FinalPath, result.FilePath);
            Assert.False(result.ReusedFile);
            Assert.Equal(_msi, File.ReadAllBytes(FinalPath));
            Assert.False(File.Exists(FinalPath + ".part"));
            Assert.Equal(_msi.Length, _reports.Last().BytesReceived);
            Assert.Equal(_msi.Length, _reports.Last().TotalBytes);
        }

        [Theory]
        [InlineData("\"v1\"", true, true)]   // same file on the server: continued from the last byte
        [InlineData("\"v0\"", true, false)]  // the installer changed: started again
        [InlineData("\"v1\"", false, true)]  // the server ignores the range: started again, not appended
        public void PartialFileIsResumedOnlyWhenTheServersFileIsUnchanged(string savedETag, bool honourRanges, bool asksForRange)
        {
            _server.HonourRanges = honourRanges;
            File.WriteAllBytes(FinalPath + ".part", _msi.Take(100000).ToArray());
            File.WriteAllText(FinalPath + ".part.meta", "etag=" + savedETag + "\nlength=" + _msi.Length + "\n");

            Download();

            Assert.Equal(asksForRange ? "GET /files/AddonSetup.msi bytes=100000-" : "GET /files/AddonSetup.msi ", Gets().Single());
            Assert.Equal(_msi, File.ReadAllBytes(FinalPath));
            Assert.False(File.Exists(FinalPath + ".part.meta"));
        }

        [Fact]
        public void WholeValidFileAlreadyThereIsReusedWithoutDownloading()
        {
            File.WriteAllBytes(FinalPath, _msi);

            var result = Download();

            Assert.True(result.ReusedFile);
            Assert.Empty(Gets());
        }

        [Fact]
        public void FailedOrNonInstallerDownloadsAreRefused()
        {
            var missing = Assert.Throws<IOException>(() => Download("files/Gone.msi"));
            Assert.Equal(RemoteFileInfo.DescribeFailure(HttpStatusCode.NotFound), missing.Message);

            // An error page served with a 200 for an .msi.
            _server.Files["/files/Error.msi"] = Encoding.UTF8.GetBytes("{\"error\":\"expired\"}");
            var notInstaller = Assert.Throws<IOException>(() => Download("files/Error.msi"));
            Assert.Contains("not a valid installer", notInstaller.Message);
            Assert.False(File.Exists(Path.Combine(_folder, "Error.msi")));
        }

        /// <summary>Collects reports as they are made; Progress&lt;T&gt; would post them later.</summary>
        private sealed class Collect : IProgress<DownloadProgress>
        {
            private readonly List<DownloadProgress> _reports;

            public Collect(List<DownloadProgress> reports)
            {
                _reports = reports;
            }

            public void Report(DownloadProgress value)
            {
                lock (_reports)
                {
                    _reports.Add(value);
                }
            }
        }
    }
}
