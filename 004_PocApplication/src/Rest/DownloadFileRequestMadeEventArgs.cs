/*
 * Carries the requested URL to handlers just before a download is sent.
 */
using System;

namespace PocApplication.Rest
{
    public class DownloadFileRequestMadeEventArgs : EventArgs
    {
        public string Url { get; }

        public DownloadFileRequestMadeEventArgs(string url) { Url = url; }
    }
}
