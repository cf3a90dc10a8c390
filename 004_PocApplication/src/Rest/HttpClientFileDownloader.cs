/*
 * Downloads one file over HTTP GET into FilePath and reports progress through events.
 * DoDownloadAsync sends the request through PocHttpClientFactory.Client, records the response
 * headers and size, then copies the body in chunks while updating BytesRead and Rate. One linked
 * cancellation source serves both the caller's Cancel token and the timers, and cancelling it also
 * disposes the response. Any failure, including cancellation, is logged and the target file is
 * deleted. DownloadComplete still fires before the method returns false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using JalbeRel;
using Microsoft.Extensions.Logging;

namespace PocApplication.Rest
{
    /// <summary>
    /// Streams Url to FilePath through the shared REST client (session cookie and device headers).
    /// Timeout bounds the wait for the response headers, ReadWriteTimout each read of the body.
    /// </summary>
    public class HttpClientFileDownloader : IFileDownloader
    {
        private static readonly ILogger Log = Logging.CreateLogger<HttpClientFileDownloader>();

        public event DownloadProgressEventHandler DownloadProgressChanged;
        public event DownloadCompleteEventHandler DownloadComplete;
        public event DownloadStartedEventHandler DownloadStarted;
        public event DownloadFileRequestMadeEventHandler RequestMade;

        public string Name { get; set; }
        public string Url { get; set; }
        public string FilePath { get; set; }
        public CancellationToken Cancel { get; set; }
        public DateTime StartTime { get; private set; }
        public DateTime FirstByteTime { get; private set; }
        public double FileSizeBytes { get; private set; } = -1;
        public double BytesRead { get; private set; }
        /// <summary>Bytes per second since StartTime</summary>
        public double Rate { get; private set; }
        public TimeSpan Timeout { get; set; } = TimeSpan.FromMinutes(5);
        public TimeSpan ReadWriteTimout { get; set; } = TimeSpan.FromMinutes(25);
        public Dictionary<string, string> ResponseHeaders { get; } = new Dictionary<string, string>();

        public async Task<bool> DoDownloadAsync()
        {
            StartTime = DateTime.Now;
            BytesRead = 0;
            Exception error = null;
            try
            {
                // Linking to Cancel lets one token stop the send and every read, whether the
                // caller cancels or a timer set by CancelAfter expires.
                using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(Cancel))
                using (var request = new HttpRequestMessage(HttpMethod.Get, Url))
                {
                    if (Beta.IsBeta)
                        request.Headers.Add(RestUtilities.BETA_HEADER, "true");
                    RequestMade?.Invoke(this, new DownloadFileRequestMadeEventArgs(Url));
                    timeout.CancelAfter(Timeout);
                    // ResponseHeadersRead completes once the headers arrive, so the body is
                    // streamed rather than buffered, and Timeout covers only the wait until then.
                    using (var response = await PocHttpClientFactory.Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token))
                    // a stalled read is ended by disposing the response
                    using (timeout.Token.Register(response.Dispose))
                    {
                        if (!response.IsSuccessStatusCode)
                            throw new NotOkException(response.StatusCode, response.ReasonPhrase);
                        // Content headers are merged with the response headers. A header with
                        // several values has them joined with commas, and a repeated key keeps the
                        // last value.
                        foreach (var header in response.Headers.Concat(response.Content.Headers))
                            ResponseHeaders[header.Key] = string.Join(",", header.Value);
                        // A missing Content-Length gives -1, which makes every progress percentage
                        // -1.
                        FileSizeBytes = response.Content.Headers.ContentLength ?? -1;
                        DownloadStarted?.Invoke(this, new DownloadStartedEventArgs(FileSizeBytes));

                        using (var input = await response.Content.ReadAsStreamAsync())
                        using (var output = new FileStream(FilePath, FileMode.Create, FileAccess.Write))
                        {
                            var buffer = new byte[81920];
                            int lastPercent = -1;
                            while (true)
                            {
                                // Each chunk restarts the timer, so ReadWriteTimout limits one
                                // read and write rather than the whole body, and it replaces
                                // whatever remains of the header Timeout.
                                timeout.CancelAfter(ReadWriteTimout);
                                int read = await input.ReadAsync(buffer, 0, buffer.Length, timeout.Token);
                                if (read <= 0)
                                    break;
                                if (BytesRead == 0)
                                    FirstByteTime = DateTime.Now;
                                await output.WriteAsync(buffer, 0, read, timeout.Token);
                                BytesRead += read;
                                // The 0.001 s floor avoids dividing by zero when the first chunk
                                // arrives immediately; 819200 bytes after 4 s gives 204800 bytes
                                // per second.
                                Rate = BytesRead / Math.Max((DateTime.Now - StartTime).TotalSeconds, 0.001);
                                var args = new DownloadProgressEventArgs(BytesRead, FileSizeBytes);
                                // Events fire only when the whole percentage changes. For a
                                // 10000000-byte file, 81920-byte chunks give 0, 1, 2, 3, 4, 4, so
                                // the sixth chunk is not reported. When the size is unknown, every
                                // chunk is reported.
                                if (args.ProgressPercentage != lastPercent || args.ProgressPercentage < 0)
                                {
                                    lastPercent = args.ProgressPercentage;
                                    DownloadProgressChanged?.Invoke(this, args);
                                }
                            }
                        }
                    }
                }
                // If the caller cancelled but the loop ended without an exception, this sends the
                // result through the catch, so it counts as failed and the file is removed.
                if (Cancel.IsCancellationRequested)
                    throw new OperationCanceledException(Cancel);
            }
            catch (Exception e)
            {
                error = e;
                Log.Warn("Download " + Name + " from " + Url + " failed" + (Cancel.IsCancellationRequested ? " (canceled)" : ""), e);
                try { File.Delete(FilePath); } catch (Exception) { }
            }
            // Canceled reflects only the caller's token, so an expired timeout is reported as a
            // plain failure.
            DownloadComplete?.Invoke(this, new DownloadFileCompleteEventArgs(error == null, Cancel.IsCancellationRequested, error));
            return error == null;
        }
    }
}
