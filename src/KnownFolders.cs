using System;
using System.IO;
using System.Runtime.InteropServices;

namespace RevitAddonUpdater.Core
{
    /// <summary>
    /// Resolves the user's Downloads folder through the OS rather than guessing
    /// `%USERPROFILE%\Downloads`. Corporate desktops routinely redirect Downloads
    /// to a network share or OneDrive, so the only reliable answer is the shell's.
    /// </summary>
    internal static class KnownFolders
    {
        // FOLDERID_Downloads.
        private static readonly Guid Downloads = new Guid("374DE290-123F-4565-9164-39C4925E467B");

        /// <summary>
        /// With PreserveSig false, a failing HRESULT becomes an exception, and the returned string
        /// buffer is freed by the marshaller.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = false)]
        private static extern string SHGetKnownFolderPath(
            [MarshalAs(UnmanagedType.LPStruct)] Guid folderId,
            uint flags,
            IntPtr token);

        public static string GetDownloads()
        {
            string resolved = null;
            try
            {
                // Flags 0 and a zero token request the current user's folder with default
                // behaviour.
                resolved = SHGetKnownFolderPath(Downloads, 0, IntPtr.Zero);
            }
            catch (Exception ex)
            {
                Log.Warn("SHGetKnownFolderPath failed, falling back: " + ex.Message);
            }

            // When USERPROFILE is empty, the result here is the relative path "Downloads", which
            // resolves against the working directory.
            if (string.IsNullOrWhiteSpace(resolved))
            {
                // USERPROFILE can be empty too (e.g. under some service accounts);
                // GetFolderPath does not throw, it returns an empty string.
                resolved = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    "Downloads");
            }

            try
            {
                Directory.CreateDirectory(resolved);
                return resolved;
            }
            catch (Exception ex)
            {
                Log.Warn("Downloads folder '" + resolved + "' is unusable, falling back to temp: " + ex.Message);

                // Last resort: the temp directory. The installer still runs; the user
                // just will not find the file in Downloads afterwards.
                var fallback = Path.Combine(Path.GetTempPath(), "RevitAddonUpdater");
                // If the temp folder can't be created either, the exception reaches the caller.
                Directory.CreateDirectory(fallback);
                return fallback;
            }
        }
    }
}
