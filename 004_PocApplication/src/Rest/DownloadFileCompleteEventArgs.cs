using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PocApplication.Rest
{
    public delegate void DownloadCompleteEventHandler(object sender, DownloadFileCompleteEventArgs e);
    public delegate void DownloadFileRequestMadeEventHandler(object sender, DownloadFileRequestMadeEventArgs e);
    public delegate void DownloadProgressEventHandler(object sender, DownloadProgressEventArgs e);
    public delegate void DownloadStartedEventHandler(object sender, DownloadStartedEventArgs e);
    public delegate void LogEventHandler(object sender, string message);

    public interface IFileDownloader
    {
        /// <summary>
        /// Event to read download progress
        /// </summary>
        event DownloadProgressEventHandler DownloadProgressChanged;
        /// <summary>
        /// Event to signal the file has been downloaded
        /// </summary>
        event DownloadCompleteEventHandler DownloadComplete;
        /// <summary>
        /// Event to signal the beginning of the download
        /// </summary>
        event DownloadStartedEventHandler DownloadStarted;
        /// <summary>
        /// Event to signal a download request is about to be made
        /// </summary>
        event DownloadFileRequestMadeEventHandler RequestMade;
        /// <summary>
        /// User friendly name for the class, used in logs/tracking
        /// </summary>
        string Name { get; set; }
        /// <summary>
        /// URL to download
        /// </summary>
        string Url { get; set; }
        /// <summary>
        /// File to save to (disk)
        /// </summary>
        string FilePath { get; set; }
        /// <summary>
        /// Allows cancelling of download
        /// </summary>
        System.Threading.CancellationToken Cancel { get; set; }
        /// <summary>
        /// Time Request was initialized
        /// </summary>
        DateTime StartTime { get; }
        /// <summary>
        /// Time First byte was read
        /// </summary>
        DateTime FirstByteTime { get; }
        /// <summary>
        /// Size of the file being downloaded, in bytes
        /// </summary>
        double FileSizeBytes { get; }
        /// <summary>
        /// How many bytes are read
        /// </summary>
        double BytesRead { get; }
        /// <summary>
        /// How fast the download is occuring
        /// </summary>
        double Rate { get; }
        /// <summary>
        /// Connection timeout
        /// </summary>
        TimeSpan Timeout { get; set; }
        /// <summary>
        /// Timeout used to check exception if stream isn't progressing
        /// </summary>
        TimeSpan ReadWriteTimout { get; set; }
        /// <summary>
        /// Response headers
        /// </summary>
        Dictionary<string, string> ResponseHeaders { get; }
        Task<bool> DoDownloadAsync();
    }
}

namespace PocApplication.Rest
{
    public class DownloadFileCompleteEventArgs : EventArgs
    {
        public bool Success { get; }
        public bool Cancelled { get; }
        public Exception Error { get; }

        public DownloadFileCompleteEventArgs(bool success, bool cancelled, Exception error)
        {
            Success = success;
            Cancelled = cancelled;
            Error = error;
        }
    }
}
