using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using PocApplication;
using Preferences;
using SQLite2JsonAndroid;
using Xunit;

namespace PointOfCare.Tests
{
    /// <summary>
    /// The application core built as MainActivity builds it, with recording stand-ins for the
    /// activity and its environment, a temporary data directory and the REST server stand-in.
    /// </summary>
    public class PocApplicationTests : IDisposable
    {
        /// <summary>
        /// Records each page assignment in order and discards JavaScript publishes.
        /// </summary>
        private class View : IHtmlView
        {
            public readonly List<string> Pages = new List<string>();
            public string HtmlFileName { set { Pages.Add(value); } }
            public void PublishToJavaScript(string name, params string[] args) { }
        }

        private class Host : IApplication
        {
            public event SecureAuthEventHandler SecureAuthEvent { add { } remove { } }
            public string LogPath => null;
            public Task<bool> RegisterForPushNotifications() => Task.FromResult(true);
            public bool IsKindle => false;
            public string AppTitle { set { } }
            public void ClearCache() { }
            public bool IsOnline() => true;
            public void Quit() { }
            public void Print(byte[] pdf) { }
            public void Print() { }
            public void Update() { }
            public void SecureAuthLogin(bool isProduction) { }
        }

        /// <summary>
        /// Android environment whose paths point into the test folder; each instance gets a new
        /// GUID as its unique identifier.
        /// </summary>
        private class Env : IEnvironment
        {
            public string DataDirectory { get; set; }
            public string TempDirectory { get; set; }
            public Platforms Platform => Platforms.Android;
            public string OsVersion => "test";
            public string SystemInfo => "test";
            public string UniqueIdentifier { get; } = Guid.NewGuid().ToString();
            public string DefaultContentZipPath { get; set; }
            public string Name => "test";
            public string Model => "test";
        }

        /// <summary>
        /// xUnit creates a new instance of this class for each test, so every test gets its own
        /// folder.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "poc-app-" + Guid.NewGuid().ToString("N"));
        private readonly View view = new View();
        private readonly PointOfCareApplication app;
        private ServerStandIn server;

        public PocApplicationTests()
        {
            var env = new Env
            {
                DataDirectory = Path.Combine(dir, "Mobile"),
                TempDirectory = Path.Combine(dir, "Mobile", "temp"),
                DefaultContentZipPath = Path.Combine(dir, "Html.zip")
            };
            // Creating TempDirectory also creates its parent, DataDirectory.
            Directory.CreateDirectory(env.TempDirectory);
            using (var zip = ZipFile.Open(env.DefaultContentZipPath, ZipArchiveMode.Create))
            {
                // Each entry holds only an HTML comment carrying its own name.
                foreach (var name in new[] { "login.html", "update.html", "js/framework/comm_impl_android.js" })
                {
                    using (var writer = new StreamWriter(zip.CreateEntry(name).Open()))
                    {
                        writer.Write("<!-- " + name + " -->");
                    }
                }
            }
            var preferences = new ApplicationPreferences(Path.Combine(env.DataDirectory, "preferences.json"));
            app = new PointOfCareApplication(view, new Host(), env, preferences, new AndroidSQLite2JsonDbConnectionFactory(), false);
        }

        public void Dispose()
        {
            app.Dispose();
            // The credentials live in a process-wide instance, so they are cleared for the next
            // test.
            PointOfCareCredentials.Instance.Clear();
            server?.Dispose();
            // IOException during deletion, for example from files still in use, is ignored so
            // cleanup cannot fail the test.
            try { Directory.Delete(dir, true); } catch (IOException) { }
        }

        /// <summary>
        /// Login redirects are compared against this page path, with any query string after it.
        /// </summary>
        private string LoginPage => Path.Combine(dir, "Mobile", "Html", "login.html");

        private async Task<(bool Status, JObject Reply)> Request(string resource, ResourceType type, string value = null)
        {
            var response = await app.HandleJavaScriptRequest(resource, type, value);
            // Replies come percent-escaped, so they are unescaped before parsing.
            return (response.Status, JObject.Parse(Uri.UnescapeDataString(response.Result)));
        }

        [Fact]
        public async Task RepliesAreEscapedJSendAlsoWhenAHandlerThrows()
        {
            var response = await app.HandleJavaScriptRequest("version", ResourceType.GET);
            // Escaping leaves no raw double quote in the result.
            Assert.DoesNotContain("\"", response.Result);
            Assert.Equal("success", (string)JObject.Parse(Uri.UnescapeDataString(response.Result))["status"]);

            // A debuginfo body without "login" makes the handler throw.
            response = await app.HandleJavaScriptRequest("debuginfo", ResourceType.POST, "{\"message\":\"m\"}");
            // A throwing handler still yields a false status and an escaped JSend error, not an
            // exception.
            Assert.False(response.Status);
            Assert.DoesNotContain("\"", response.Result);
            Assert.Equal("error", (string)JObject.Parse(Uri.UnescapeDataString(response.Result))["status"]);
        }

        [Fact]
        public async Task DefinitionsAskingForANewerClientLogTheUserOut()
        {
            // A minimum client version of 99.0.0 makes the login fail as out of date.
            var address = StartServer("99.0.0");
            var login = "{\"status\":\"success\",\"data\":{\"userName\":\"nurse\",\"password\":\"nurse123\",\"server\":\"" + address + "\",\"viewsDirectory\":\"\"}}";

            var (status, reply) = await Request("login", ResourceType.POST, login);

            Assert.False(status);
            Assert.True(((string)reply["message"]).Contains("out of date"), (string)reply["message"]);
            // The user is sent back to the login page with a message query string.
            Assert.StartsWith(LoginPage + "?message=", view.Pages.Last());
            // The failed login clears the server address. After that, deviceid is an invalid
            // resource while version still works.
            Assert.Null(PointOfCareCredentials.Instance.ServerAddress);
            Assert.Equal("Invalid resource: deviceid", (string)(await Request("deviceid", ResourceType.GET)).Reply["message"]);
            Assert.True((await Request("version", ResourceType.GET)).Status);
        }

        /// <summary>
        /// Runs the server stand-in on a copy of its data whose definitions ask for the given
        /// minimum client version.
        /// </summary>
        private string StartServer(string minimumClient)
        {
            // Kept in a field so Dispose stops the server.
            server = new ServerStandIn(data =>
            {
                var restApi = Path.Combine(data, "ui", "resources", "restapi.xml");
                // Replaces the stock 1.0.0 minimum in restapi.xml; the login check reads this
                // file's minimumclient value.
                File.WriteAllText(restApi, File.ReadAllText(restApi).Replace("<minimumclient>1.0.0</minimumclient>", "<minimumclient>" + minimumClient + "</minimumclient>"));
            });
            return server.Address;
        }
    }
}
