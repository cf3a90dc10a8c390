/*
 * Exception that keeps the HTTP status of a reply outside 2xx in StatusCode, for callers to branch
 * on.
 */
using System;
using System.Net;

namespace PocApplication.Rest
{
    /// <summary>The server answered with a status other than 2xx.</summary>
    public class NotOkException : Exception
    {
        public HttpStatusCode StatusCode { get; }

        /// <summary>
        /// The message falls back to the enum name, for example "NotFound" for 404.
        /// </summary>
        public NotOkException(HttpStatusCode status) : this(status, status.ToString()) { }

        public NotOkException(HttpStatusCode status, String message) : base(message) { StatusCode = status; }

        public NotOkException(HttpStatusCode status, String message, Exception inner) : base(message, inner) { StatusCode = status; }
    }
}
