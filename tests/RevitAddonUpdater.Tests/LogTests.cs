using System;
using System.IO;
using RevitAddonUpdater.Core;
using Xunit;

namespace RevitAddonUpdater.Tests
{
    public sealed class LogTests
    {
        [Fact]
        public void StartWritesTodaysFileAndPrunesFilesOlderThanAWeek()
        {
            Directory.CreateDirectory(Log.Directory);
            var old = Path.Combine(Log.Directory, "updater-20000101.log");
            var recent = Path.Combine(Log.Directory, "updater-20000102.log");
            File.WriteAllText(old, "old");
            File.WriteAllText(recent, "recent");
            File.SetLastWriteTime(old, DateTime.Now.AddDays(-8));
            File.SetLastWriteTime(recent, DateTime.Now.AddDays(-6));

            var header = "Log test " + Guid.NewGuid();
            Log.Start(header);

            Assert.False(File.Exists(old));
            Assert.True(File.Exists(recent));
            File.Delete(recent);
            Assert.Contains(header, File.ReadAllText(WindowTests.TodaysLog()));
        }
    }
}
