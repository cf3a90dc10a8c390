using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PocApplication.Rest
{
    /// <summary>
    /// The shared HTTP clients for the REST server. Both keep the session cookie set at login in one
    /// container, follow no redirects (302/303/307 mean "unauthorized") and send the device headers;
    /// without a session cookie they send the server login's name and password (Basic), as
    /// MobileWebClient does.
    /// </summary>
    public static class PocHttpClientFactory
    {
        public const string DEVICE_ID_HEADER = "X-BRAVOTRO-DEVICE-ID";
        public const string UNIQUE_ID_HEADER = "X-BRAVOTRO-UNIQUE-ID";
        public const string LAST_ID_HEADER = "X-BRAVOTRO-LAST-ID";
        public const string TRANSACTION_HASH_HEADER = "X-BRAVOTRO-TRANSACTION-HASH";

        private static readonly CookieContainer cookies = new CookieContainer();
        private static string uniqueIdHash;

        public static HttpClient Client { get; } = Create(TimeSpan.FromMinutes(5));

        /// <summary>A second client for log lines (PUT /log/mobile/{level}), with a short timeout.</summary>
        public static HttpClient PutLogClient { get; } = Create(TimeSpan.FromSeconds(30));

        /// <summary>Sets the device's unique identifier; its SHA-256 (hex) is sent as X-BRAVOTRO-UNIQUE-ID.</summary>
        public static void SetUniqueId(string uniqueIdentifier)
        {
            if (uniqueIdentifier == null) { uniqueIdHash = null; return; }
            using (var sha = SHA256.Create())
                uniqueIdHash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(uniqueIdentifier))).Replace("-", "").ToLowerInvariant();
        }

        public static void AddLastId(HttpContent content, long lastId)
        {
            if (lastId != -1)
                content.Headers.Add(LAST_ID_HEADER, lastId.ToString());
        }

        public static void AddTransactionHash(HttpContent content, string hash)
        {
            if (hash != null)
                content.Headers.Add(TRANSACTION_HASH_HEADER, hash);
        }

        private static HttpClient Create(TimeSpan timeout)
        {
            var handler = new DeviceHeaderHandler(new HttpClientHandler { CookieContainer = cookies, UseCookies = true, AllowAutoRedirect = false });
            return new HttpClient(handler) { Timeout = timeout };
        }

        private class DeviceHeaderHandler : DelegatingHandler
        {
            public DeviceHeaderHandler(HttpMessageHandler inner) : base(inner) { }

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                var creds = PointOfCareCredentials.Instance;
                if (creds.DeviceId > 0)
                    request.Headers.Add(DEVICE_ID_HEADER, creds.DeviceId.ToString());
                if (uniqueIdHash != null)
                    request.Headers.Add(UNIQUE_ID_HEADER, uniqueIdHash);
                if (cookies.GetCookies(request.RequestUri)["JSESSIONID"] == null && creds.Password != null)
                    request.Headers.Authorization = new AuthenticationHeaderValue("Basic",
                        Convert.ToBase64String(Encoding.UTF8.GetBytes((creds.AdminUserName ?? creds.UserName) + ":" + creds.Password)));
                return base.SendAsync(request, cancellationToken);
            }
        }
    }
}
