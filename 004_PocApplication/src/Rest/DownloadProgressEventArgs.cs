using System;

namespace PocApplication.Rest
{
    public class DownloadProgressEventArgs : EventArgs
    {
        public double BytesRead { get; }
        /// <summary>-1 when the size is unknown</summary>
        public double FileSizeBytes { get; }
        /// <summary>0-100, or -1 when the size is unknown</summary>
        public int ProgressPercentage { get; }

        public DownloadProgressEventArgs(double bytesRead, double fileSizeBytes)
        {
            BytesRead = bytesRead;
            FileSizeBytes = fileSizeBytes;
            ProgressPercentage = fileSizeBytes > 0 ? (int)(bytesRead * 100 / fileSizeBytes) : -1;
        }
    }
}
