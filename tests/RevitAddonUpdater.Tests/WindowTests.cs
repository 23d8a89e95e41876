using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using RevitAddonUpdater.Core;
using Xunit;

namespace RevitAddonUpdater.Tests
{
    /// <summary>The program as the launcher starts it: Program.Main and its window, under Xvfb.</summary>
    public sealed class WindowTests : IDisposable
    {
        private readonly TestServer _server = new TestServer();
        private readonly string _name = "Setup-" + Guid.NewGuid().ToString("N");

        public WindowTests()
        {
            // The stand-ins for msiexec.exe and explorer.exe, as the README's start command does.
            var stubs = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(Path.Combine(stubs.FullName, "stubs")))
            {
                stubs = stubs.Parent;
            }
            Environment.SetEnvironmentVariable("PATH", Path.Combine(stubs.FullName, "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        }

        public void Dispose()
        {
            _server.Dispose();
            foreach (var file in Directory.GetFiles(KnownFolders.GetDownloads(), _name + ".*"))
            {
                File.Delete(file);
            }
        }

        internal static string TodaysLog()
        {
            return Path.Combine(Log.Directory, "updater-" + DateTime.Now.ToString("yyyyMMdd") + ".log");
        }

        private static IEnumerable<Control> All(Control parent)
        {
            return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
        }

        private static async Task Until(Func<bool> condition)
        {
            for (var i = 0; i < 300 && !condition(); i++)
            {
                await Task.Delay(100);
            }
        }

        /// <summary>Runs Program.Main and plays the script on the window's thread once it shows.</summary>
        private static void RunProgram(string[] args, Func<Form, Task> script)
        {
            ExceptionDispatchInfo failure = null;
            var showing = new Timer { Interval = 100 };
            showing.Tick += async (s, e) =>
            {
                var form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible);
                if (form == null)
                {
                    return;
                }
                showing.Dispose();
                try
                {
                    await script(form);
                }
                catch (Exception ex)
                {
                    failure = ExceptionDispatchInfo.Capture(ex);
                }
                if (!form.IsDisposed)
                {
                    form.Close();
                }
            };

            WindowThread.Run(() =>
            {
                showing.Start();
                Program.Main(args);
            });
            failure?.Throw();
        }

        private string[] Offer(string file)
        {
            return new[] { "--product", "Acme Tools", "--current", "1.0.0", "--latest", "1.1.0", "--url", _server.BaseUrl + file };
        }

        private static Button Install(Form form)
        {
            return All(form).OfType<Button>().Single(b => b.Text == "Install");
        }

        private static string[] VisibleLinks(Form form)
        {
            return All(form).OfType<LinkLabel>().Where(l => l.Visible).Select(l => l.Text).ToArray();
        }

        [Theory]
        [InlineData(true, "Update required", "This version is no longer supported. Install the update to keep using the add-in.")]
        [InlineData(false, "Update available", "A newer version is ready to install.")]
        public void ShowsTheOffer(bool required, string heading, string body)
        {
            var args = Offer("setup.msi").Concat(required ? new[] { "--required" } : new string[0]).ToArray();

            RunProgram(args, form =>
            {
                var texts = All(form).OfType<Label>().Select(l => l.Text).Take(6);
                Assert.Equal(new[] { "Revit", "Addon", heading, body, "Installed version: 1.0.0", "New version: 1.1.0" }, texts);
                return Task.FromResult(0);
            });

            Assert.Contains("Options: product='Acme Tools'", File.ReadAllText(TodaysLog()));
        }

        [Fact]
        public void InstallDownloadsIntoDownloadsAndHandsTheMsiToWindowsInstaller()
        {
            _server.Files["/" + _name + ".msi"] = TestServer.Msi(200000);
            var path = Path.Combine(KnownFolders.GetDownloads(), _name + ".msi");

            RunProgram(Offer(_name + ".msi"), async form =>
            {
                Install(form).PerformClick();
                await Until(() => form.IsDisposed);
                Assert.True(form.IsDisposed, "The window stayed open.");
            });

            Assert.Equal(_server.Files["/" + _name + ".msi"], File.ReadAllBytes(path));
            Assert.Contains("Launching installer: msiexec.exe /i \"" + path + "\"", File.ReadAllText(TodaysLog()));
        }

        [Fact]
        public void FailedDownloadShowsTheReasonAndOffersTheBrowser()
        {
            RunProgram(Offer(_name + ".msi"), async form =>
            {
                Install(form).PerformClick();
                await Until(() => Install(form).Enabled);
                Assert.True(Install(form).Enabled);
                Assert.Contains(RemoteFileInfo.DescribeFailure(HttpStatusCode.NotFound), All(form).Select(c => c.Text));
                Assert.Equal(new[] { "Open in browser" }, VisibleLinks(form));
            });

            Assert.Empty(Directory.GetFiles(KnownFolders.GetDownloads(), _name + ".msi"));
        }

        [Fact]
        public void InstallerThatCannotStartOffersShowInFolder()
        {
            var broken = new byte[64];
            broken[0] = (byte)'M';
            broken[1] = (byte)'Z';
            _server.Files["/" + _name + ".exe"] = broken;

            RunProgram(Offer(_name + ".exe"), async form =>
            {
                Install(form).PerformClick();
                await Until(() => VisibleLinks(form).Any());
                Assert.Equal(new[] { "Show in folder" }, VisibleLinks(form));
            });

            Assert.Contains("The installer could not be started", File.ReadAllText(TodaysLog()));
        }
    }
}
