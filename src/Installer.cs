using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;

namespace RevitAddonUpdater.Core
{
    /// <summary>
    /// Hands the downloaded installer to Windows and lets go of it.
    ///
    /// The installer is launched through the shell (`UseShellExecute`), because
    /// an .msi has to be opened by Windows Installer and an .exe is allowed to
    /// manage its own elevation.
    /// </summary>
    internal static class Installer
    {
        /// <summary>
        /// Starts the installer and returns as soon as Windows accepts it, without
        /// waiting on a setup UI. Elevation is the installer's own business.
        /// </summary>
        public static void Launch(string installerPath)
        {
            if (!File.Exists(installerPath))
            {
                throw new FileNotFoundException("The installer file is missing.", installerPath);
            }

            // An .msi is passed to msiexec with its path quoted, so spaces in the folder survive.
            // Any other file is started directly.
            var psi = string.Equals(Path.GetExtension(installerPath), ".msi", StringComparison.OrdinalIgnoreCase)
                ? new ProcessStartInfo("msiexec.exe", "/i \"" + installerPath + "\"")
                : new ProcessStartInfo(installerPath);

            // With shell execution off, an executable that requires elevation fails to start
            // instead of showing the elevation prompt.
            psi.UseShellExecute = true;
            // GetDirectoryName returns null for a root path, and the empty string then leaves the
            // working directory unset.
            psi.WorkingDirectory = Path.GetDirectoryName(installerPath) ?? string.Empty;

            try
            {
                Log.Info("Launching installer: " + psi.FileName + " " + psi.Arguments);
                // The returned process is not kept or waited on. Control returns as soon as the
                // start call succeeds.
                Process.Start(psi);
            }
            catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
            {
                // The user declined the Windows elevation prompt. The file stays in
                // Downloads, so clicking Install again retries without a new download.
                throw new InvalidOperationException(
                    "The installer needs your permission to run. Click Install and choose Yes.", ex);
            }
            catch (Exception ex)
            {
                // Every other start failure is rewrapped with the same exception type, so callers
                // handle one kind.
                throw new InvalidOperationException(
                    "The installer could not be started: " + ex.Message, ex);
            }
        }

        /// <summary>Opens Explorer with the file selected, so the user can find it again.</summary>
        public static void RevealInExplorer(string path)
        {
            try
            {
                // "/select," followed by the quoted path opens the containing folder with that
                // item highlighted.
                var psi = new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"")
                {
                    UseShellExecute = true,
                };
                Process.Start(psi);
            }
            catch (Exception ex)
            {
                Log.Warn("Could not open Explorer: " + ex.Message);
            }
        }

        /// <summary>Opens a web page in the default browser.</summary>
        public static void OpenInBrowser(string url)
        {
            try
            {
                // Shell execution hands the URL to the default handler. Failure is only logged,
                // never thrown.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Log.Warn("Could not open the browser: " + ex.Message);
            }
        }
    }
}
