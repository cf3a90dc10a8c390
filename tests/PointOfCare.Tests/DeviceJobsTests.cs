/*
 * Runs the page's device calls. Each test starts its own HostedApp, plus a ServerStandIn where a
 * server is needed, so no state carries from one test to the next. The using blocks dispose both
 * and delete their temporary folders. Calls go through Call, which waits for the matching response
 * line. Device events such as NETWORK, BACK and RESUME go through Send, and their effects are
 * checked by WaitFor regexes over the host's collected output or by files under the app and server
 * folders.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace PointOfCare.Tests
{
    /// <summary>
    /// The device jobs of the page, through MainActivity on the Android stand-in: printing, debug
    /// information, wiping, network loss and return, operating mode, log and the back key.
    /// </summary>
    public class DeviceJobsTests
    {
        /// <summary>
        /// Counts non-overlapping regex matches in the text.
        /// </summary>
        private static int Count(string text, string pattern) => Regex.Matches(text, pattern).Count;

        [Fact]
        public void PrintOfThePageAndOfAPdfWriteAPrintJobAndPublishPrintFinished()
        {
            using (var app = new HostedApp())
            {
                // Print jobs are written under Home, not under DataDirectory.
                var printDir = Path.Combine(app.Home, "print");
                Assert.True(app.Call("POST print").Ok);
                // (?s) lets .* cross lines, so this matches a print job file ending in -1.pdf
                // followed later by printFinished.
                app.WaitFor("Print job .* completed: .*-1\\.pdf(?s).*printFinished");

                var pdf = Encoding.ASCII.GetBytes("%PDF-1.4\n1 0 obj <</Type /Page>> endobj\n%%EOF\n");
                Assert.True(app.Call("POST printpdf " + Convert.ToBase64String(pdf)).Ok);
                // Two printFinished matches in the whole output mean the second job has finished
                // too.
                app.WaitFor("(?s)printFinished.*printFinished");
                // The second job's file, ending in -2.pdf, must hold exactly the bytes that were
                // sent.
                Assert.Equal(pdf, File.ReadAllBytes(Directory.GetFiles(printDir, "*-2.pdf").Single()));

                // These bytes are not a PDF, so the call is refused with status "error".
                var invalid = app.Call("POST printpdf " + Convert.ToBase64String(Encoding.ASCII.GetBytes("not a PDF")));
                Assert.False(invalid.Ok);
                Assert.Equal("error", (string)invalid.Json["status"]);
                // Waits so that any job the refused call might have started would show up before
                // the file and publish counts are checked.
                Thread.Sleep(1500);
                Assert.Equal(2, Directory.GetFiles(printDir).Length);
                Assert.Equal(2, Count(app.Output, "HW\\.Comm\\.publish\\('printFinished'\\)"));
            }
        }

        [Fact]
        public void DebugInfoZipsLogsAndSystemInformationAndUploadsThemWithTheMessage()
        {
            using (var server = new ServerStandIn())
            using (var app = new HostedApp())
            {
                // The login object in the body names the user and the server; the app is not
                // logged in.
                var body = "{\"message\":\"screen froze\",\"login\":{\"userName\":\"nurse\",\"server\":\"" + server.Address + "\"}}";
                var reply = app.Call("POST debuginfo " + body);
                Assert.True(reply.Ok, reply.Text);
                // Single asserts that exactly one zip reached the server. Its .zip.txt companion
                // in the same folder holds the form fields that were sent.
                var zip = Directory.GetFiles(Path.Combine(server.DataDirectory, "uploads"), "*.zip", SearchOption.AllDirectories).Single();
                Assert.Contains("comments=screen froze&user=nurse", File.ReadAllText(Directory.GetFiles(Path.GetDirectoryName(zip), "*.zip.txt").Single()));
                using (var archive = ZipFile.OpenRead(zip))
                {
                    Assert.Contains(archive.Entries, e => e.FullName.StartsWith("log/BravoTroMobile_"));
                    using (var info = new StreamReader(archive.GetEntry("info.txt").Open()))
                    {
                        var text = info.ReadToEnd();
                        Assert.Contains("Message: screen froze", text);
                        Assert.Contains("User: nurse", text);
                    }
                }

                // no temp folder to write the zip to
                var temp = Path.Combine(app.DataDirectory, "temp");
                // A file now stands where the temp folder was, so writing the zip fails. The
                // folder is restored afterwards so the next step only tests the missing server.
                Directory.Delete(temp, true);
                File.WriteAllText(temp, "");
                var unwritable = app.Call("POST debuginfo " + body);
                Assert.False(unwritable.Ok);
                Assert.Equal("Unable to create device information file", (string)unwritable.Json["message"]);
                File.Delete(temp);
                Directory.CreateDirectory(temp);

                // With the server process killed, the upload cannot connect, and no debug zip may
                // be left behind.
                server.Stop();
                var down = app.Call("POST debuginfo " + body);
                Assert.False(down.Ok);
                Assert.Contains("internet connection", (string)down.Json["message"]);
                Assert.Empty(Directory.GetFiles(app.DataDirectory, "debug*.zip", SearchOption.AllDirectories));
            }
        }

        [Fact]
        public void WipeOfAServerRemovesItsDatabasesSoTheNextLoginDownloadsThemAgain()
        {
            using (var server = new ServerStandIn())
            using (var app = new HostedApp())
            {
                Assert.True(app.Login(server).Ok);
                var dir = Path.Combine(app.DataDirectory, "db", "http___127_0_0_1_" + server.Port);
                var device = Path.Combine(dir, "nurse", "device.sqlite");
                var resource = Path.Combine(dir, "resource.sqlite");
                var drug = Path.Combine(dir, "drug.sqlite");

                // Another server's data, or no server named, removes nothing.
                Assert.True(app.Call("PUT wipe?server=http://127.0.0.1:9&type=all").Ok);
                Assert.True(app.Call("PUT wipe?server=&type=user").Ok);
                Assert.True(app.Call("PUT wipe?server=&type=all").Ok);
                Assert.True(File.Exists(device) && File.Exists(resource) && File.Exists(drug));
                Assert.True(app.Call("GET patients/active?name=Smith").Ok);

                // type=user deletes only this user's device DB. The WaitFor pattern's negative
                // lookahead requires a login.html load with no main_page after it.
                Assert.True(app.Call("PUT wipe?server=" + server.Address + "&type=user").Ok);
                Assert.False(File.Exists(device));
                Assert.True(File.Exists(resource));
                app.WaitFor("Load finished: file:///.*/login\\.html(?!(?s).*main_page)");
                // Logging in again downloads the device DB.
                Assert.True(app.Login(server).Ok);
                Assert.True(File.Exists(device));

                // type=agency deletes resource.sqlite but keeps the device DB.
                Assert.True(app.Call("PUT wipe?server=" + server.Address + "&type=agency").Ok);
                Assert.False(File.Exists(resource));
                Assert.True(File.Exists(device));

                // type=all also deletes the drug DB and this server's Html folder, and the next
                // login fetches everything again.
                Assert.True(app.Call("PUT wipe?server=" + server.Address + "&type=all").Ok);
                Assert.False(File.Exists(device) || File.Exists(drug));
                Assert.False(Directory.Exists(Path.Combine(app.DataDirectory, "Html", "127.0.0.1")));
                Assert.True(app.Login(server).Ok);
                Assert.True(File.Exists(device) && File.Exists(resource) && File.Exists(drug));
                Assert.True(app.Call("GET patients/active?name=Smith").Ok);
            }
        }

        [Fact]
        public void WipeAllClearsDataAndSettingsAndReturnsToTheLoginPage()
        {
            using (var server = new ServerStandIn())
            using (var app = new HostedApp())
            {
                Assert.True(app.Login(server).Ok);
                Assert.Equal("nurse", (string)app.Call("GET login").Json["data"]["userName"]);
                // Development mode is set so the wipe can be seen resetting it to production.
                Assert.True(app.Call("POST operatingmode development").Ok);
                var temp = Path.Combine(app.DataDirectory, "temp");
                // A file is placed in temp to show that the wipe empties it.
                File.WriteAllText(Path.Combine(temp, "printed.pdf"), "%PDF-1.4");
                Assert.True(app.Call("PUT wipe?wipeall=true").Ok);
                Assert.False(Directory.Exists(Path.Combine(app.DataDirectory, "db")));
                Assert.Empty(Directory.GetFileSystemEntries(temp));
                Assert.True(File.Exists(Path.Combine(app.DataDirectory, "Html", "login.html")));
                Assert.Null(app.Call("GET login").Json["data"]["userName"]);
                Assert.Equal("production", (string)app.Call("GET operatingmode").Json["data"]);
                app.WaitFor("Load finished: file:///.*/login\\.html(?!(?s).*main_page)");
            }
        }

        [Fact]
        public void NetworkLossAndReturnAreToldAndPendingChangesAreSentWhenItReturns()
        {
            using (var server = new ServerStandIn())
            using (var app = new HostedApp())
            {
                Assert.True(app.Login(server).Ok);
                Assert.True((bool)app.Call("GET networkavailable").Json["data"]);
                // Lost while the app is in the background: the page is told when it comes back.
                app.Send("BACK");
                app.Send("NETWORK off");
                app.Send("RESUME");
                app.WaitFor("publish\\('networkAvailabilityChanged', 'false'\\)");
                Assert.False((bool)app.Call("GET networkavailable").Json["data"]);

                Assert.True(app.Call("POST visits/10/note {\"note\":\"written offline\"}").Ok);
                // The app is new, so this offline note is the only queued change.
                Assert.Equal(1, (int)app.Call("GET changeCount").Json["data"]);
                Func<bool> sent = () => server.Received("written offline").Length > 0;
                Assert.False(sent());

                app.Send("NETWORK on");
                app.WaitFor("publish\\('networkAvailabilityChanged', 'true'\\)");
                // Polls up to 100 times at 100 ms, which is about 10 seconds.
                for (var i = 0; i < 100 && !sent(); i++)
                {
                    Thread.Sleep(100);
                }
                Assert.True(sent());
                Assert.True((bool)app.Call("GET networkavailable").Json["data"]);
                Assert.Equal(0, (int)app.Call("GET changeCount").Json["data"]);
            }
        }

        [Fact]
        public void OperatingModeAndLogFromThePageAndBackSendsTheActivityHome()
        {
            using (var app = new HostedApp())
            {
                Assert.Equal("production", (string)app.Call("GET operatingmode").Json["data"]);
                Assert.True(app.Call("POST operatingmode development").Ok);
                Assert.Equal("development", (string)app.Call("GET operatingmode").Json["data"]);

                Assert.Equal("INFO", (string)app.Call("GET log").Json["data"]);
                Assert.True(app.Call("POST log the page says hello").Ok);
                // The page's text is logged with the handler's name as a prefix; the wait is cut
                // to 5 seconds.
                app.WaitFor("LogPostHandler:HandleJsRequest\\(\\d+\\) the page says hello", 5);

                app.Send("BACK");
                // BACK sends the HOME intent and stops the application. Calls are still answered
                // while it is stopped, and RESUME brings it back without destroying it.
                app.WaitFor("category\\.HOME(?s).*Application stopped");
                Assert.True(app.Call("GET version").Ok);
                app.Send("RESUME");
                app.WaitFor("(?s)Application stopped.*Application resumed");
                Assert.DoesNotContain("Application destroyed", app.Output);
            }
        }
    }
}
