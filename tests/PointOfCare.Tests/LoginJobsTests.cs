using System;
using System.IO;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PointOfCare.Tests
{
    /// <summary>
    /// The login and account jobs, end to end: the app through the Android host stand-in against the server stand-in.
    /// </summary>
    public class LoginJobsTests
    {
        /// <summary>
        /// Counting matches of this pattern tells how many times the main page has been opened.
        /// </summary>
        private const string MainPage = "Navigating to: file:///.*/main_page\\.html";

        /// <summary>
        /// Reads the file fresh on each call, so assertions see what has been written by that
        /// point.
        /// </summary>
        private static JObject Preferences(HostedApp app) => JObject.Parse(File.ReadAllText(Path.Combine(app.DataDirectory, "preferences.json")));

        /// <summary>
        /// Counts non-overlapping matches in everything the app has printed so far.
        /// </summary>
        private static int Count(HostedApp app, string pattern) => Regex.Matches(app.Output, pattern).Count;

        [Fact]
        public void FirstLoginOnlineRegistersStoresKeysDownloadsAndOpensTheMainPage()
        {
            using (var server = new ServerStandIn())
            using (var app = new HostedApp())
            {
                var wrong = app.Login(server, password: "wrong");
                Assert.False(wrong.Ok, wrong.Text);
                Assert.Equal("Invalid user name or password", (string)wrong.Json["message"]);
                // A refused login must leave no device id and no encrypted keys in the
                // preferences.
                Assert.DoesNotContain(Preferences(app).Properties(), p => p.Name.StartsWith("deviceId") || p.Name.Contains("KeyEncrypted"));

                var login = app.Login(server);
                Assert.True(login.Ok, login.Text);
                app.WaitFor(MainPage);
                var prefs = Preferences(app);
                Assert.Equal("1", (string)prefs["deviceId_" + server.Address]);
                foreach (var key in new[] { "deviceKeyEncrypted", "agencyKeyEncrypted", "globalKeyEncrypted", "passphraseEncrypted" })
                {
                    // Each stored key must be valid base64 that decodes to at least one byte.
                    Assert.NotEmpty(Convert.FromBase64String((string)prefs[key + "_nurse_" + server.Address]));
                }
                var db = Path.Combine(app.DataDirectory, "db", "http___127_0_0_1_" + server.Port);
                foreach (var file in new[] { "drug.sqlite", "resource.sqlite", "nurse/device.sqlite" })
                {
                    Assert.True(File.Exists(Path.Combine(db, file)), file);
                }
                Assert.Contains("HW.Comm.publish('connectedToServer')", app.Output);
                var deviceId = app.Call("GET deviceid");
                Assert.True(deviceId.Ok, deviceId.Text);
                Assert.Equal(1, (int)deviceId.Json["data"]);
            }
        }

        [Fact]
        public void OfflineLoginWorksWithinTheAllowedDaysAndIsRefusedPastThem()
        {
            using (var server = new ServerStandIn())
            using (var first = new HostedApp())
            {
                // After one online login, logging in again with the server stopped still succeeds
                // offline.
                Assert.True(first.Login(server).Ok);
                first.Call("LOGOUT");
                server.Stop();
                var offline = first.Login(server);
                Assert.True(offline.Ok, offline.Text);
                // ndayspinvalid reports true here and false once the stored auth time is moved
                // back 8 days.
                Assert.True((bool)first.Call("GET ndayspinvalid").Json["data"]);
                first.Call("EXIT");
                first.WaitFor("Application destroyed");
                // The pause lets the exited app finish before its preferences file is rewritten
                // below.
                System.Threading.Thread.Sleep(1000);

                var path = Path.Combine(first.DataDirectory, "preferences.json");
                var prefs = Preferences(first);
                // Moves the last server authentication back 8 days as UTC ticks; the refusal below
                // shows this is past the allowed limit.
                prefs["lastServerAuthTime_nurse_" + server.Address] = DateTime.UtcNow.AddDays(-8).Ticks.ToString();
                File.WriteAllText(path, prefs.ToString());
                // A new app on the same Home reads the edited file.
                using (var second = new HostedApp(first.Home))
                {
                    Assert.False((bool)second.Call("GET ndayspinvalid").Json["data"]);
                    var expired = second.Login(server);
                    Assert.False(expired.Ok, expired.Text);
                    // With the server stopped and offline login refused, the reply is a connection
                    // error and the main page never opens.
                    Assert.StartsWith("Connection Error", (string)expired.Json["message"]);
                    Assert.DoesNotMatch(MainPage, second.Output);
                }
            }
        }

        [Fact]
        public void PinIsSetThenChecksAndLogsInAndAWrongPinIsRefused()
        {
            using (var server = new ServerStandIn())
            using (var app = new HostedApp())
            {
                Assert.True(app.Login(server).Ok);
                var set = app.Call("POST setpin 1234");
                Assert.True(set.Ok, set.Text);
                // Setting a PIN succeeds, yet usepin still reports false afterwards.
                Assert.False((bool)app.Call("GET usepin").Json["data"]);
                app.Call("LOGOUT");
                // After logout, a wrong PIN is refused with "Incorrect PIN".
                var wrong = app.Call("POST checkpin 9999");
                Assert.False(wrong.Ok);
                Assert.Equal("Incorrect PIN", (string)wrong.Json["message"]);
                Assert.True(app.Call("POST checkpin 1234").Ok);
                // The correct PIN logs the user back in, bringing the main-page count to 3; the
                // PIN login below brings it to 4.
                Assert.Equal(3, Count(app, MainPage));
                app.Call("LOGOUT");
                // A JSON fragment appended to the login body, so the login uses the PIN with an
                // empty password.
                var pinLogin = ",\"usePin\":true,\"Pin\":";
                var wrongLogin = app.Login(server, password: "", extra: pinLogin + "\"1111\"");
                Assert.False(wrongLogin.Ok);
                // The login job's message for a wrong PIN differs from the checkpin message above.
                Assert.Equal("PIN invalid", (string)wrongLogin.Json["message"]);
                var pinOk = app.Login(server, password: "", extra: pinLogin + "\"1234\"");
                Assert.True(pinOk.Ok, pinOk.Text);
                Assert.Equal(4, Count(app, MainPage));
            }
        }

        [Fact]
        public void LockUnlockAndResumeAfterTheSessionTimeout()
        {
            using (var server = new ServerStandIn(data =>
            {
                var config = Path.Combine(data, "server.json");
                File.WriteAllText(config, File.ReadAllText(config).Replace("\"SESSION_TIMEOUT\": \"30\"", "\"SESSION_TIMEOUT\": \"0\""));
            }))
            using (var app = new HostedApp())
            {
                app.Send("PAUSE");
                app.Send("RESUME");
                // Waits until "Application was inactive" has appeared twice in the output.
                app.WaitFor("Application was inactive(?s:.*)Application was inactive");
                Assert.True(app.Login(server).Ok);
                Assert.True(app.Call("POST lock").Ok);
                Assert.True((bool)app.Call("GET islocked").Json["data"]);
                // A wrong unlock password keeps the app locked.
                Assert.False(app.Call("POST unlock {\"userName\":\"nurse\",\"password\":\"wrong\"}").Ok);
                Assert.True((bool)app.Call("GET islocked").Json["data"]);
                Assert.True(app.Call("POST unlock {\"userName\":\"nurse\",\"password\":\"nurse123\"}").Ok);
                Assert.False((bool)app.Call("GET islocked").Json["data"]);
                // Unlocking publishes no applicationResumed; with the timeout at 0, the pause and
                // resume below do.
                Assert.DoesNotContain("applicationResumed", app.Output);
                app.Send("PAUSE");
                app.Send("RESUME");
                app.WaitFor("HW\\.Comm\\.publish\\('applicationResumed'\\)");
            }
        }

        [Fact]
        public void PasswordChangeAndResetToken()
        {
            using (var server = new ServerStandIn())
            using (var first = new HostedApp())
            {
                Assert.True(first.Login(server).Ok);
                first.Call("EXIT");
                first.WaitFor("Application destroyed");
                // A second start logs in on the device, with no server session: the server calls send the name and password.
                using (var app = new HostedApp(first.Home))
                {
                    Assert.True(app.Login(server).Ok);
                    // A wrong current password gives status "error", and the right one gives
                    // "success". After that the old password no longer logs in.
                    var bad = app.Call("POST password {\"currentPassword\":\"nope\",\"newPassword\":\"new456\"}");
                    Assert.Equal("error", (string)bad.Json["status"]);
                    var changed = app.Call("POST password {\"currentPassword\":\"nurse123\",\"newPassword\":\"new456\"}");
                    Assert.Equal("success", (string)changed.Json["status"]);
                    app.Call("LOGOUT");
                    Assert.False(app.Login(server).Ok);
                    Assert.True(app.Login(server, password: "new456").Ok);
                    var token = app.Call("POST password/resettoken nurse");
                    Assert.True(token.Ok, token.Text);
                    // The reset token must be exactly 32 upper-case hex characters.
                    Assert.Matches("^[0-9A-F]{32}$", (string)token.Json["data"]);
                    // An unknown user name yields status "fail" rather than a token.
                    Assert.Equal("fail", (string)app.Call("POST password/resettoken nobody").Json["status"]);
                }
            }
        }

        [Fact]
        public void LoginPrefillLogoutRestartAndExit()
        {
            using (var server = new ServerStandIn())
            using (var app = new HostedApp())
            {
                Assert.True(app.Login(server).Ok);
                // The login prefill returns the last user name and server but never the password.
                var prefill = app.Call("GET login").Json["data"];
                Assert.Equal("nurse", (string)prefill["userName"]);
                Assert.Equal(server.Address, (string)prefill["server"]);
                Assert.Null(prefill["password"]);

                // Starts at 1 for the first login page. ++ makes the pattern below require 2
                // login-page navigations after LOGOUT and 3 after restart.
                var loginPages = 1;
                foreach (var logout in new[] { "LOGOUT", "POST restart" })
                {
                    Assert.True(app.Call(logout).Ok);
                    app.WaitFor("(?s)(Navigating to: \\S*/login\\.html.*){" + ++loginPages + "}");
                    // While logged out, deviceid is refused but version still answers.
                    Assert.False(app.Call("GET deviceid").Ok);
                    Assert.True(app.Call("GET version").Ok);
                    Assert.True(app.Login(server).Ok, logout);
                    Assert.True(app.Call("GET deviceid").Ok);
                }
                // One initial login plus one login per loop pass gives 3 main-page navigations.
                Assert.Equal(3, Count(app, MainPage));

                // another server (here the same one by another name) has its own UI folder
                Assert.True(app.Call("LOGOUT").Ok);
                var other = app.Call("POST login {\"status\":\"success\",\"data\":{\"userName\":\"nurse\",\"password\":\"nurse123\",\"server\":\"http://localhost:" + server.Port + "\",\"viewsDirectory\":\"\"}}");
                Assert.True(other.Ok, other.Text);
                // The views go under Html/localhost/<port>, with the port matched as a number
                // without a leading zero.
                app.WaitFor("Navigating to: file:///\\S*/Html/localhost/[1-9]\\d*/\\S*main_page\\.html");
                Assert.True(app.Call("EXIT").Ok);
                app.WaitFor("Application destroyed");
            }
        }

        [Fact]
        public void AnUnregisteredDeviceCannotLogInWithTheServerUnreachable()
        {
            using (var server = new ServerStandIn())
            using (var app = new HostedApp())
            {
                server.Stop();
                var login = app.Login(server);
                // With no earlier registration there is nothing to fall back on offline, so the
                // login is refused.
                Assert.False(login.Ok);
                Assert.StartsWith("Connection Error", (string)login.Json["message"]);
                Assert.DoesNotContain(Preferences(app).Properties(), p => p.Name.StartsWith("deviceId") || p.Name.Contains("KeyEncrypted"));
                // Either the db folder is absent, or no .sqlite file exists anywhere below it.
                Assert.False(Directory.Exists(Path.Combine(app.DataDirectory, "db")) && Directory.GetFiles(Path.Combine(app.DataDirectory, "db"), "*.sqlite", SearchOption.AllDirectories).Length > 0);
            }
        }
    }
}
