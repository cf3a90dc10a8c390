/*
 * Unit tests for the shared libraries, each calling a library API directly and checking its
 * observable result: password hashing, encryption of strings and streams, resource-path splitting,
 * escaping, preferences under concurrent writes, server-bound logging filtered by level, and the
 * web client's headers and redirect handling. The logging test swaps the process-wide logging
 * delegates and restores them in a finally block. The file and listener tests clean up their temp
 * file or listener the same way. The assembly attribute below also stops these tests from running
 * alongside the other test classes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using HwWebClient;
using JalbeRel;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Preferences;
using Utilities;
using Xunit;

// The application keeps process-wide state (credentials, logging hooks), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PointOfCare.Tests
{
    public class LibrariesTests
    {
        [Fact]
        public void PasswordHashMatchesOnlyTheSamePassword()
        {
            var hash = "secret".HashPassword();
            Assert.True("secret".CompareToHash(hash));
            // The comparison is case-sensitive: a password that differs only in the case of its
            // first letter must not match.
            Assert.False("Secret".CompareToHash(hash));
        }

        [Fact]
        public async Task EncryptionRoundTripsByPasswordKeyAndStream()
        {
            // Bytes 1 through 16 give a fixed, nonzero 16-byte key, so the byte-key overloads run
            // with the same key on every run.
            var key = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
            var byPassword = "patient data".Encrypt("pass phrase");
            Assert.Equal("patient data", byPassword.Decrypt("pass phrase"));

            Assert.Equal("patient data", "patient data".Encrypt(key).Decrypt(key));

            var encrypted = new MemoryStream();
            await new MemoryStream(Encoding.UTF8.GetBytes("file contents")).Encrypt(encrypted, key);
            // Writing advances a MemoryStream's position to its end, so it is rewound before
            // decrypting; otherwise Decrypt would start past the ciphertext.
            encrypted.Position = 0;
            var decrypted = new MemoryStream();
            await encrypted.Decrypt(decrypted, key);
            Assert.Equal("file contents", Encoding.UTF8.GetString(decrypted.ToArray()));

            // a stream read from its middle that hands out a few bytes per read
            var trickle = new TrickleStream(new byte[] { 1, 2 }.Concat(encrypted.ToArray()).ToArray()) { Position = 2 };
            decrypted = new MemoryStream();
            // With Position = 2, the leading bytes 1 and 2 are skipped. A Decrypt that read from
            // offset 0, or that took one read to fill its buffer, would fail the comparison below.
            await trickle.Decrypt(decrypted, key);
            Assert.Equal("file contents", Encoding.UTF8.GetString(decrypted.ToArray()));
        }

        /// <summary>
        /// A MemoryStream whose array-based async reads return at most 7 bytes each. Only this
        /// ReadAsync overload is capped; the other read methods are not.
        /// </summary>
        private class TrickleStream : MemoryStream
        {
            public TrickleStream(byte[] bytes) : base(bytes) { }

            public override Task<int> ReadAsync(byte[] buffer, int offset, int count, System.Threading.CancellationToken cancellationToken)
                => base.ReadAsync(buffer, offset, Math.Min(count, 7), cancellationToken);
        }

        [Fact]
        public void ResourcePathSplitsIntoParts()
        {
            var resource = "/patient/12/orders/3/notes/7";
            // Each accessor returns the nth segment after the leading slash, here six segments for
            // six accessors.
            Assert.Equal(new[] { "patient", "12", "orders", "3", "notes", "7" },
                new[] { resource.FirstPart(), resource.SecondPart(), resource.ThirdPart(), resource.FourthPart(), resource.FifthPart(), resource.SixthPart() });
            // A leading slash is not required, and asking for a segment past the last one, such as
            // the third of "a/b", gives null instead of throwing.
            Assert.Equal("version", "version".FirstPart());
            Assert.Null("version".SecondPart());
            Assert.Null("a/b".ThirdPart());
        }

        [Fact]
        public void EscapeAndUnescapeRoundTripLongPayloads()
        {
            // escape sequences and a surrogate pair straddling the 5000-character chunks
            var text = new string('a', 4999) + "😀 é" + new string('b', 4998) + "\"é\"";
            // The input starts with 4999 'a's, so the emoji's surrogate pair sits at indices 4999
            // and 5000, across the chunk boundary. The round trip fails if a chunk splits the pair
            // or an escape.
            Assert.Equal(text, SerializationUtil.Unescape(SerializationUtil.Escape(text)));
            // %20 decodes to a space and %C3%A9 is the UTF-8 encoding of é, which must come out as
            // one character. The escapes start at index 4999, on the same boundary.
            Assert.Equal(new string('a', 4999) + " é", SerializationUtil.Unescape(new string('a', 4999) + "%20%C3%A9"));
        }

        [Fact]
        public void PreferencesTakeWritesFromSeveralThreadsAtOnce()
        {
            // A GUID-named temp file keeps this test from reading or overwriting another run's
            // preferences.
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
            try
            {
                var prefs = new ApplicationPreferences(file);
                // Writes 200 distinct keys concurrently; a lost update would leave fewer than 200
                // keys in the file.
                Parallel.For(0, 200, i => prefs.SetPreference("key" + i, i.ToString()));
                // A fresh instance on the same path counts what reached the file, not what the
                // first instance holds in memory.
                Assert.Equal(200, new ApplicationPreferences(file).GetPreferenceKeys().Length);
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void LogLinesReachTheServerByLevel()
        {
            var sent = new List<string>();
            // Both delegates are saved so the finally block can put them back for later tests.
            var oldSend = Logging.SendToServer;
            var oldLevel = Logging.LogLevel;
            // Only messages containing #marker are recorded, so log lines from other code do not
            // disturb the assertions.
            Logging.SendToServer = (level, message) => { if (message.Contains("#marker")) sent.Add(level); return Task.CompletedTask; };
            try
            {
                var log = Logging.CreateLogger<LibrariesTests>();
                // The threshold is given in upper case here and in lower case below, and both take
                // effect, while levels reach SendToServer in lower case.
                Logging.LogLevel = () => "WARN";
                log.Info("#marker");
                log.Warn("#marker");
                log.Error("#marker");
                // sendToServer: false suppresses the send even though warn passes the threshold.
                log.Warn("#marker", sendToServer: false);
                Assert.Equal(new[] { "warn", "error" }, sent);

                sent.Clear();
                // Lowering the threshold to trace lets both trace and info through.
                Logging.LogLevel = () => "trace";
                log.Trace("#marker");
                log.Info("#marker");
                Assert.Equal(new[] { "trace", "info" }, sent);
            }
            finally
            {
                Logging.SendToServer = oldSend;
                Logging.LogLevel = oldLevel;
            }
        }

        [Fact]
        public void MobileWebClientSendsDeviceHeadersAndRefusesRedirects()
        {
            var port = ServerStandIn.FreePort();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            var seen = new List<System.Collections.Specialized.NameValueCollection>();
            // Answers exactly three requests and records their headers in arrival order, so
            // seen[0] to seen[2] match the three DownloadString calls. /moved gets a 302 to /login
            // and the others an empty 200.
            var serve = Task.Run(() =>
            {
                for (int i = 0; i < 3; i++)
                {
                    var ctx = listener.GetContext();
                    seen.Add(ctx.Request.Headers);
                    if (ctx.Request.Url.AbsolutePath == "/moved")
                    {
                        ctx.Response.StatusCode = 302;
                        ctx.Response.RedirectLocation = "http://127.0.0.1:" + port + "/login";
                    }
                    ctx.Response.Close();
                }
            });
            try
            {
                // While no session id is set, the user name and password go out as Basic
                // authentication next to the two device headers.
                var client = new MobileWebClient { DeviceId = 42, UniqueIdHash = "hash", UserName = "nurse", Password = "pw" };
                client.DownloadString("http://127.0.0.1:" + port + "/basic");
                // Once a session id is set, the client sends it as the JSESSIONID cookie instead
                // of an Authorization header.
                client.SessionId = "abc";
                client.DownloadString("http://127.0.0.1:" + port + "/session");
                // The client does not follow the 302. DownloadString throws a WebException whose
                // message includes the redirect target.
                var e = Assert.Throws<WebException>(() => client.DownloadString("http://127.0.0.1:" + port + "/moved"));
                Assert.Contains("/login", e.Message);
                // Waits up to 5 seconds for the listener loop to finish before reading the
                // recorded headers.
                serve.Wait(5000);

                Assert.Equal("42", seen[0]["X-BRAVOTRO-DEVICE-ID"]);
                Assert.Equal("hash", seen[0]["X-BRAVOTRO-UNIQUE-ID"]);
                // The expected value is the base64 of "nurse:pw" in Encoding.Default, which the
                // client must match byte for byte.
                Assert.Equal("Basic " + Convert.ToBase64String(Encoding.Default.GetBytes("nurse:pw")), seen[0]["Authorization"]);
                Assert.Equal("JSESSIONID=abc", seen[1]["Cookie"]);
                Assert.Null(seen[1]["Authorization"]);
                // a reply without a cookie keeps the session
                Assert.Equal("JSESSIONID=abc", seen[2]["Cookie"]);
            }
            finally
            {
                // Closing in finally stops the listener even when an assertion fails first.
                listener.Close();
            }
        }
    }
}
