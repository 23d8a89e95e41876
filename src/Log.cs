using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace RevitAddonUpdater.Core
{
    /// <summary>
    /// Plain-text log for the updater. The launcher runs with no console attached,
    /// so without a file here a failed download or a refused install leaves no
    /// trace.
    ///
    /// Kept to one file per day and pruned, so a desktop that keeps update
    /// checking for a year does not leave thousands of small log files behind.
    /// </summary>
    internal static class Log
    {
        /// <summary>
        /// Files whose last write is older than this many days are deleted at start-up.
        /// </summary>
        private const int KeepDays = 7;

        private static readonly object Gate = new object();

        /// <summary>Where the current process writes from this point on.</summary>
        public static string Directory { get; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RevitAddons", "Updater", "logs");

        /// <summary>
        /// Null means logging is off, and Write then drops every message.
        /// </summary>
        private static string _path;

        /// <summary>Opens today's file and prunes the ones that have aged out.</summary>
        public static void Start(string header)
        {
            lock (Gate)
            {
                try
                {
                    System.IO.Directory.CreateDirectory(Directory);
                    // The day is fixed when Start runs, so a process that runs past midnight keeps
                    // writing to the file named for its starting day.
                    _path = Path.Combine(Directory, "updater-" + DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".log");
                    // Pruning runs only after the folder exists, and only from Start.
                    Prune();
                }
                catch
                {
                    // A read-only LocalAppData must not stop the update from running.
                    _path = null;
                }
            }

            // These go through Write like any other line, so they are dropped if Start failed to
            // set a path.
            Info(new string('-', 60));
            Info(header);
        }

        public static void Info(string message)
        {
            Write("INFO", message);
        }

        public static void Warn(string message)
        {
            Write("WARN", message);
        }

        public static void Error(string message, Exception ex = null)
        {
            Write("ERROR", ex == null ? message : message + " :: " + ex.GetType().Name + ": " + ex.Message);
        }

        private static void Write(string level, string message)
        {
            lock (Gate)
            {
                if (_path == null)
                {
                    return;
                }

                try
                {
                    var stamp = DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture);
                    // The file is opened and closed for each line, so the log can be read while
                    // the updater runs.
                    File.AppendAllText(_path, stamp + " [" + level + "] " + message + Environment.NewLine, Encoding.UTF8);
                }
                catch
                {
                    // Logging is best-effort and must never take the updater down.
                }
            }
        }

        private static void Prune()
        {
            try
            {
                var cutoff = DateTime.Now.AddDays(-KeepDays);
                // Age is judged by last write time, not the date in the name. With KeepDays 7, a
                // file last written eight days ago is removed.
                foreach (var file in System.IO.Directory.GetFiles(Directory, "updater-*.log").Where(f => File.GetLastWriteTime(f) < cutoff))
                {
                    try { File.Delete(file); }
                    catch { /* still open elsewhere — retried on a later launch */ }
                }
            }
            catch
            {
                // Pruning is housekeeping; never worth failing a launch over.
            }
        }
    }
}
