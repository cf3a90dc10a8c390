using System;

namespace PocApplication.Rest
{
    public class DownloadStartedEventArgs : EventArgs
    {
        /// <summary>-1 when the server sent no Content-Length</summary>
        public double FileSizeBytes { get; }

        public DownloadStartedEventArgs(double fileSizeBytes) { FileSizeBytes = fileSizeBytes; }
    }
}
