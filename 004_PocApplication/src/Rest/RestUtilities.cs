/*
 * Sends HTTP requests through the shared clients of PocHttpClientFactory and turns each response
 * into either its body text or a typed exception. Each send helper builds one request, adds the
 * beta header when the client runs as beta, attaches a UTF-8 body, and reads the response body
 * only for a success status. Failures are sorted the same way in every helper: statuses counted as
 * unauthorized raise UnauthorizedException with a message taken from the response page, conflict
 * raises ConflictException (only in the JSON POST), and anything else raises NotOkException with
 * the status and reason phrase.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Cryptography;
using System.Text;

using System.Net;
using System.IO;
using System.Threading.Tasks;
using JalbeRel;
using Microsoft.Extensions.Logging;

namespace PocApplication.Rest
{
    internal static class RestUtilities
    {
        /// <summary>
        /// The logger is created by name because a static class cannot be used as a generic type
        /// argument.
        /// </summary>
        private static ILogger Log = Logging.CreateLogger("RestUtilities");
        /// <summary>
        /// Header sent with the value true to mark requests from beta clients; each helper adds it
        /// itself.
        /// </summary>
        public const string BETA_HEADER = "X-BRAVOTRO-BETA-CLIENT";

        /// <summary>
        /// Fetches url with GET and returns the body decoded as UTF-8. ResponseHeadersRead lets
        /// SendAsync return as soon as the headers arrive, so the body is streamed afterwards. It
        /// must therefore be read before the response is disposed, which is why the read sits
        /// inside the response's using block.
        /// </summary>
        internal static async Task<string> DownloadStringAsync(string url)
        {
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url))
            {
                if (Beta.IsBeta)
                    request.Headers.Add(BETA_HEADER, "true");
                using (HttpResponseMessage response = await PocHttpClientFactory.Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        using (var content = await response.Content.ReadAsStreamAsync())
                        using (StreamReader reader = new StreamReader(content, Encoding.UTF8))
                        {
                            return await reader.ReadToEndAsync();
                        }
                    }
                    else if (IsUnauthorized(response))
                    {
                        // Unauthorized statuses are checked before the general case so that the
                        // server's own message is reported instead of the reason phrase.
                        var status = response.StatusCode;
                        string message = await GetAuthorizationErrorMessage(response);
                        throw new UnauthorizedException(status, message);
                    }
                    else
                    {
                        throw new NotOkException(response.StatusCode, response.ReasonPhrase);
                    }
                }
            }
        }

        /// <summary>
        /// Sends value as a UTF-8 JSON body with PUT and returns the response text, raising the
        /// same exceptions as DownloadStringAsync. A null value is sent as an empty body rather
        /// than rejected.
        /// </summary>
        internal static async Task<string> PutJsonAsync(string url, string value)
        {
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Put, url))
            {
                if (Beta.IsBeta)
                    request.Headers.Add(BETA_HEADER, "true");
                // The memory stream is handed to StreamContent, which disposes it when the
                // content's using block ends.
                MemoryStream memoryStream = new MemoryStream(Encoding.UTF8.GetBytes(value ?? ""));
                using (StreamContent content = new StreamContent(memoryStream))
                {
                    content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                    // CharSet can only be set once the header value object exists, so it follows
                    // the line above; the resulting header is application/json; charset=utf-8.
                    content.Headers.ContentType.CharSet = "utf-8";

                    request.Content = content;
                    using (HttpResponseMessage response = await PocHttpClientFactory.Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead))
                    {
                        if (response.IsSuccessStatusCode)
                        {
                            using (var responseContent = await response.Content.ReadAsStreamAsync())
                            using (StreamReader reader = new StreamReader(responseContent, Encoding.UTF8))
                            {
                                return await reader.ReadToEndAsync();
                            }
                        }
                        else if (IsUnauthorized(response))
                        {
                            var status = response.StatusCode;
                            string message = await GetAuthorizationErrorMessage(response);
                            throw new UnauthorizedException(status, message);
                        }
                        else
                        {
                            throw new NotOkException(response.StatusCode, response.ReasonPhrase);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Works like PutJsonAsync, except that the body is labeled text/plain; charset=utf-8.
        /// </summary>
        internal static async Task<string> PutTextAsync(string url, string value)
        {
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Put, url))
            {
                if (Beta.IsBeta)
                    request.Headers.Add(BETA_HEADER, "true");
                MemoryStream memoryStream = new MemoryStream(Encoding.UTF8.GetBytes(value ?? ""));
                using (StreamContent content = new StreamContent(memoryStream))
                {
                    content.Headers.ContentType = new MediaTypeHeaderValue("text/plain");
                    content.Headers.ContentType.CharSet = "utf-8";

                    request.Content = content;
                    using (HttpResponseMessage response = await PocHttpClientFactory.Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead))
                    {
                        if (response.IsSuccessStatusCode)
                        {
                            using (var responseContent = await response.Content.ReadAsStreamAsync())
                            using (StreamReader reader = new StreamReader(responseContent, Encoding.UTF8))
                            {
                                return await reader.ReadToEndAsync();
                            }
                        }
                        else if (IsUnauthorized(response))
                        {
                            var status = response.StatusCode;
                            string message = await GetAuthorizationErrorMessage(response);
                            throw new UnauthorizedException(status, message);
                        }
                        else
                        {
                            throw new NotOkException(response.StatusCode, response.ReasonPhrase);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Uses the same request and error handling as PutTextAsync, but sends through
        /// PocHttpClientFactory.PutLogClient instead of the shared Client, so log uploads follow
        /// that separate client's configuration.
        /// </summary>
        internal static async Task<string> PutLogAsync(string url, string value)
        {
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Put, url))
            {
                if (Beta.IsBeta)
                    request.Headers.Add(BETA_HEADER, "true");
                MemoryStream memoryStream = new MemoryStream(Encoding.UTF8.GetBytes(value ?? ""));
                using (StreamContent content = new StreamContent(memoryStream))
                {
                    content.Headers.ContentType = new MediaTypeHeaderValue("text/plain");
                    content.Headers.ContentType.CharSet = "utf-8";

                    request.Content = content;
                    using (HttpResponseMessage response = await PocHttpClientFactory.PutLogClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead))
                    {
                        if (response.IsSuccessStatusCode)
                        {
                            using (var responseContent = await response.Content.ReadAsStreamAsync())
                            using (StreamReader reader = new StreamReader(responseContent, Encoding.UTF8))
                            {
                                return await reader.ReadToEndAsync();
                            }
                        }
                        else if (IsUnauthorized(response))
                        {
                            var status = response.StatusCode;
                            string message = await GetAuthorizationErrorMessage(response);
                            throw new UnauthorizedException(status, message);
                        }
                        else
                        {
                            throw new NotOkException(response.StatusCode, response.ReasonPhrase);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// POSTs value as UTF-8 JSON and returns the response text. isBeta has three states: true
        /// adds the beta header, false never does, and null falls back to Beta.IsBeta; the two
        /// checks are exclusive, so the header is added at most once. lastId and hash go to
        /// AddLastId and AddTransactionHash, which attach them to the content, and -1 and null are
        /// what callers pass when they have none.
        /// </summary>
        internal static async Task<string> PostJsonAsync(string url, string value, long lastId = -1, string hash = null, bool? isBeta = null)
        {
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, url))
            {
                if (isBeta != null && isBeta.Value)
                    request.Headers.Add(BETA_HEADER, "true");
                if (isBeta == null && Beta.IsBeta)
                    request.Headers.Add(BETA_HEADER, "true");

                MemoryStream memoryStream = new MemoryStream(Encoding.UTF8.GetBytes(value ?? ""));
                using (StreamContent content = new StreamContent(memoryStream))
                {
                    PocHttpClientFactory.AddLastId(content, lastId);
                    PocHttpClientFactory.AddTransactionHash(content, hash);
                    content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                    content.Headers.ContentType.CharSet = "utf-8";

                    request.Content = content;
                    using (HttpResponseMessage response = await PocHttpClientFactory.Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead))
                    {
                        if (response.IsSuccessStatusCode)
                        {
                            using (var responseContent = await response.Content.ReadAsStreamAsync())
                            using (StreamReader reader = new StreamReader(responseContent, Encoding.UTF8))
                            {
                                return await reader.ReadToEndAsync();
                            }
                        }
                        else if (IsUnauthorized(response))
                        {
                            var status = response.StatusCode;
                            string message = await GetAuthorizationErrorMessage(response);
                            throw new UnauthorizedException(status, message);
                        }
                        else if (IsConflict(response))
                        {
                            // Only this helper singles out 409 Conflict. It joins the status name
                            // and reason phrase, typically giving Conflict : Conflict.
                            throw new ConflictException(response.StatusCode + " : " + response.ReasonPhrase);
                        }
                        else
                        {
                            throw new NotOkException(response.StatusCode, response.ReasonPhrase);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// POSTs value as UTF-8 text/plain and returns the response text. Unlike PostJsonAsync, it
        /// follows Beta.IsBeta only and treats a conflict like any other failure status.
        /// </summary>
        internal static async Task<string> PostTextAsync(string url, string value)
        {
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, url))
            {
                if (Beta.IsBeta)
                    request.Headers.Add(BETA_HEADER, "true");
                MemoryStream memoryStream = new MemoryStream(Encoding.UTF8.GetBytes(value ?? ""));
                using (StreamContent content = new StreamContent(memoryStream))
                {
                    content.Headers.ContentType = new MediaTypeHeaderValue("text/plain");
                    content.Headers.ContentType.CharSet = "utf-8";

                    request.Content = content;
                    using (HttpResponseMessage response = await PocHttpClientFactory.Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead))
                    {
                        if (response.IsSuccessStatusCode)
                        {
                            using (var responseContent = await response.Content.ReadAsStreamAsync())
                            using (StreamReader reader = new StreamReader(responseContent, Encoding.UTF8))
                            {
                                return await reader.ReadToEndAsync();
                            }
                        }
                        else if (IsUnauthorized(response))
                        {
                            var status = response.StatusCode;
                            string message = await GetAuthorizationErrorMessage(response);
                            throw new UnauthorizedException(status, message);
                        }
                        else
                        {
                            throw new NotOkException(response.StatusCode, response.ReasonPhrase);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Uploads the file at path as a multipart form field named file and discards the response
        /// body. The file is opened read-only with ReadWrite sharing, so it can still be read while
        /// another writer has it open. A failure status raises HttpRequestException from
        /// EnsureSuccessStatusCode instead of the typed exceptions the other helpers raise, and the
        /// beta header is placed on the multipart content headers because no request message is
        /// built.
        /// </summary>
        internal static async Task PostFile(string url, string path)
        {
            using (FileStream f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (HttpContent fileContent = new StreamContent(f))
            {
                using (var formData = new MultipartFormDataContent())
                {
                    if (Beta.IsBeta)
                        formData.Headers.Add(BETA_HEADER, "true");
                    // Any existing filename and name headers are removed from the part before Add
                    // writes its own content disposition with the field name and file name.
                    fileContent.Headers.Remove("filename");
                    fileContent.Headers.Remove("name");
                    // Every underscore in the uploaded file name is replaced by x, so
                    // debug_log.zip is sent as debugxlog.zip.
                    formData.Add(fileContent, "file", Path.GetFileName(path).Replace('_', 'x'));

                    using (HttpResponseMessage response =
                        await PocHttpClientFactory.Client.PostAsync(url, formData))
                    {
                        response.EnsureSuccessStatusCode();
                    }
                }
            }
        }

        /// <summary>
        /// Counts 401 and 403 as unauthorized, and also the redirect statuses 302, 303 and 307, so
        /// a redirecting response is reported as an authorization failure rather than a generic
        /// one.
        /// </summary>
        public static bool IsUnauthorized(HttpResponseMessage e)
        {
            return e.StatusCode == HttpStatusCode.Unauthorized
                || e.StatusCode == HttpStatusCode.Forbidden
                || e.StatusCode == HttpStatusCode.Found
                || e.StatusCode == HttpStatusCode.RedirectKeepVerb
                || e.StatusCode == HttpStatusCode.RedirectMethod;
        }

        /// <summary>
        /// True only for 409; PostJsonAsync uses it.
        /// </summary>
        public static bool IsConflict(HttpResponseMessage e)
        {
            return e.StatusCode == HttpStatusCode.Conflict;
        }

        /// <summary>
        /// Pulls a readable message out of an HTML error page. It takes the text after the first
        /// occurrence of the split marker up to the next '&lt;', trims it and capitalizes the first
        /// letter, so marked text reading ' bad credentials ' yields Bad credentials. A body
        /// without the marker makes splitContent[1] throw, and an empty extract makes First throw;
        /// both, like any failure to read the body, fall back to Authorization failure.
        /// </summary>
        private static async Task<string> GetAuthorizationErrorMessage(HttpResponseMessage message)
        {
            string error;
            try
            {
                var content = await message.Content.ReadAsStringAsync();
                var splitContent = content.Split(new string[] { "<p><b>message</b> <u>" }, StringSplitOptions.None);
                // Only the segment after the first marker is used, and everything from the next
                // '<' onward is dropped.
                var splitErrorMessage = splitContent[1].Split('<')[0];
                error = splitErrorMessage.Trim();
                error = error.First().ToString().ToUpper() + error.Substring(1);
            }
            catch (Exception)
            {
                error = "Authorization failure";
            }

            return error;
        }
    }


    /// <summary>
    /// Raised for the statuses IsUnauthorized accepts. Because it derives from NotOkException, a
    /// catch for NotOkException also catches it, so code that handles authorization separately must
    /// catch this type first.
    /// </summary>
    public class UnauthorizedException : NotOkException
    {
        public UnauthorizedException(HttpStatusCode status) : base(status) { }

        public UnauthorizedException(HttpStatusCode status, String message) : base(status, message) { }

        public UnauthorizedException(HttpStatusCode status, String message, Exception inner)
        : base(status, message, inner) { }
    }
}
