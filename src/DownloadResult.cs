namespace RevitAddonUpdater.Core
{
    /// <summary>Where the installer ended up, and whether it was already there.</summary>
    internal sealed class DownloadResult
    {
        public string FilePath { get; set; }

        /// <summary>True when a complete copy from an earlier run was used without downloading.</summary>
        public bool ReusedFile { get; set; }
    }
}
