namespace RevitAddonUpdater.Core
{
    /// <summary>One progress report from a running download.</summary>
    internal sealed class DownloadProgress
    {
        /// <summary>Bytes on disk so far, including any resumed part.</summary>
        public long BytesReceived { get; set; }

        /// <summary>The whole installer's size, or null when the server did not say.</summary>
        public long? TotalBytes { get; set; }

        /// <summary>Recent transfer speed; 0 when not measured.</summary>
        public double BytesPerSecond { get; set; }
    }
}
