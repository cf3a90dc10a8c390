/*
 * Drives the app's background task handling end to end through a HostedApp logged in to a
 * ServerStandIn. Server() rewrites the server config to a one-second poll. Each test queues task
 * names on the server, then waits either on the status the server records for a task (WaitForTask,
 * which returns the task's JSON) or on regex patterns in the app's log output (WaitFor). The
 * nested using blocks dispose the app and the server at the end of each test. The tests cover
 * polling, downloads, replace tasks held until performUpdate, edit mode, changes kept across
 * logout and restart, wipe, and logging in again after a 401.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PointOfCare.Tests
{
    /// <summary>
    /// The background tasks end to end: the server stand-in's task queue (tasks.json in its data,
    /// polled about every second) drives the app's TaskManager through the Android host.
    /// </summary>
    public class TaskJobsTests
    {
        /// <summary>
        /// The edit is a plain text Replace, so it takes effect only if server.json holds exactly
        /// "secondsUntilNextRequest": 60 with that spacing; otherwise the interval stays as it was
        /// and every wait below runs much longer.
        /// </summary>
        private static ServerStandIn Server()
        {
            return new ServerStandIn(dir =>
            {
                var config = Path.Combine(dir, "server.json");
                File.WriteAllText(config, File.ReadAllText(config).Replace("\"secondsUntilNextRequest\": 60", "\"secondsUntilNextRequest\": 1"));
            });
        }

        [Fact]
        public void PollingRunsTheServersTasksReportsTheirStatusAndPublishesTheConnection()
        {
            using (var server = Server())
            using (var app = new HostedApp())
            {
                Assert.True(app.Login(server).Ok, app.Output);
                // WaitFor takes a regular expression, hence the escaped parentheses around the
                // topic.
                app.WaitFor("publish\\('connectedToServer'\\)");
                // "dt 1" shows the app adopted the one-second interval before any task is queued.
                app.WaitFor("Starting task timer in task execution method with dt 1");
                server.Queue("DOWNLOAD_RESOURCE_DB");
                server.WaitForTask("DOWNLOAD_RESOURCE_DB", "COMPLETED");
                // (?s) lets .* cross line breaks, so the three lines must appear in this order:
                // the task list, the task start, then the publish.
                app.WaitFor("(?s)following tasks: DOWNLOAD_RESOURCE_DB\r?\n.*Starting task DOWNLOAD_RESOURCE_DB.*publish\\('resourceDbUpdated'\\)");
            }
        }

        [Fact]
        public void DownloadsReplaceTheirDataAndAreAbortedWhenUpdatesAreDisabled()
        {
            using (var server = Server())
            using (var app = new HostedApp())
            {
                Assert.True(app.Login(server).Ok, app.Output);
                var html = Path.Combine(app.DataDirectory, "Html", "127.0.0.1");
                // UI package versions are numeric folder names under the server's Html folder;
                // newest parses each name and takes the largest, and int.Parse throws on any
                // non-numeric folder.
                Func<int> newest = () => Directory.GetDirectories(html).Max(d => int.Parse(Path.GetFileName(d)));
                var version = newest();
                // Single requires exactly one device.sqlite anywhere under the data directory.
                var deviceDb = Directory.GetFiles(app.DataDirectory, "device.sqlite", SearchOption.AllDirectories).Single();
                var written = File.GetLastWriteTimeUtc(deviceDb);
                server.Queue("DOWNLOAD_DEVICE_DB", "DOWNLOAD_RESOURCE_DB", "DOWNLOAD_REFERENCE_DB", "DOWNLOAD_UI_FILES");
                foreach (var task in new[] { "DOWNLOAD_DEVICE_DB", "DOWNLOAD_RESOURCE_DB", "DOWNLOAD_REFERENCE_DB", "DOWNLOAD_UI_FILES" })
                {
                    server.WaitForTask(task, "COMPLETED");
                }
                // The three patterns all anchor on the task-list line that names
                // DOWNLOAD_DEVICE_DB first, each followed by a different publish.
                app.WaitFor("(?s)following tasks: DOWNLOAD_DEVICE_DB,.*publish\\('deviceDbUpdated'\\)");
                app.WaitFor("(?s)following tasks: DOWNLOAD_DEVICE_DB,.*publish\\('referenceDbUpdated'\\)");
                app.WaitFor("(?s)following tasks: DOWNLOAD_DEVICE_DB,.*publish\\('resourceDbUpdated'\\)");
                // A later write time shows the device db file was rewritten by the download.
                Assert.True(File.GetLastWriteTimeUtc(deviceDb) > written);
                // The login fetched the full package, the task a partial one over a copy of it.
                Assert.True(newest() > version, string.Join(", ", Directory.GetDirectories(html)) + app.Output);
                Assert.NotEmpty(Directory.GetFiles(Path.Combine(html, newest().ToString()), "*", SearchOption.AllDirectories));

                Assert.True(app.Call("LOGOUT").Ok);
                // extra is spliced into the login JSON as written, hence its leading comma.
                Assert.True(app.Login(server, extra: ",\"disableUpdates\":true").Ok, app.Output);
                // Forced, as a poll under way at the logout puts the next one five minutes off.
                Assert.True(app.Call("POST updatefile \"DeviceDb\"").Ok, app.Output);
                // The statusReason in the returned task JSON shows that the app, not the server,
                // aborted the download.
                Assert.Equal("Update disabled by user on device", (string)server.WaitForTask("DOWNLOAD_DEVICE_DB", "ABORTED")["statusReason"]);
            }
        }

        [Fact]
        public void ReplaceTasksWaitForPerformUpdateEditModeHoldsTasksBackAndUpdateFileForcesADownload()
        {
            using (var server = Server())
            using (var app = new HostedApp())
            {
                Assert.True(app.Login(server).Ok, app.Output);
                // Only the enter and exit verbs are accepted; "stay" is expected to fail.
                Assert.False(app.Call("PUT editmode stay").Ok);
                Assert.True(app.Call("PUT editmode enter").Ok);
                Thread.Sleep(1500); // a poll already under way ends first
                server.Queue("DOWNLOAD_RESOURCE_DB");
                // About three poll intervals pass while edit mode is on; tasks.json still being
                // present means the queued task has not been taken yet.
                Thread.Sleep(3000);
                Assert.True(File.Exists(Path.Combine(server.DataDirectory, "tasks.json")));
                Assert.True(app.Call("PUT editmode exit").Ok);
                server.WaitForTask("DOWNLOAD_RESOURCE_DB", "COMPLETED");

                // A row only in the server's file, not in a change set: the replace brings the whole file.
                File.AppendAllText(Path.Combine(server.DataDirectory, "resource.sql"), "\nINSERT INTO DiagnosisReference (Code, Description, Validity) VALUES ('R51.9', 'Headache, unspecified', 1);\n");
                // Replace tasks stop at STARTED and announce updatesAvailable; they complete only
                // after PUT performUpdate, with a five-unit wait passed to WaitForTask.
                server.Queue("REPLACE_DEVICE_DB", "REPLACE_RESOURCE_DB");
                app.WaitFor("publish\\('updatesAvailable'\\)");
                server.WaitForTask("REPLACE_DEVICE_DB", "STARTED");
                server.WaitForTask("REPLACE_RESOURCE_DB", "STARTED");
                Assert.True(app.Call("PUT performUpdate").Ok);
                server.WaitForTask("REPLACE_DEVICE_DB", "COMPLETED", 5);
                server.WaitForTask("REPLACE_RESOURCE_DB", "COMPLETED", 5);
                app.WaitFor("(?s)following tasks: REPLACE_DEVICE_DB.*publish\\('deviceDbUpdated'\\)");
                // R51.9 exists only in the server's file, so finding it together with I10 shows
                // the whole resource file replaced the local one; the codes are sorted before
                // comparing.
                Assert.Equal(new[] { "I10", "R51.9" }, app.Call("GET diagnosiscodes?codes=R51.9,I10").Json["data"].Select(c => (string)c["code"]).OrderBy(c => c));

                Assert.True(app.Call("POST updatefile \"ReferenceDb\"").Ok);
                server.WaitForTask("DOWNLOAD_REFERENCE_DB", "COMPLETED", 5);
                // The count covers the whole output, so it includes every referenceDbUpdated
                // publish since startup, not just the one from this forced download.
                Assert.Equal(2, Regex.Matches(app.Output, "publish\\('referenceDbUpdated'\\)").Count);
            }
        }

        [Fact]
        public void UnsentChangesOutlastLogoutAndRestartKeepTheDeviceDbAndAreAllSentAfterLogin()
        {
            using (var server = Server())
            using (var first = new HostedApp())
            {
                Assert.True(first.Login(server).Ok, first.Output);
                // With the server stopped, the two notes cannot be sent and stay in the change
                // queue.
                server.Stop();
                // The same body and last id for two visits.
                Assert.True(first.Call("POST visits/10/note {\"text\":\"Patient not at home\"}").Ok);
                Assert.True(first.Call("POST visits/11/note {\"text\":\"Patient not at home\"}").Ok);
                first.Call("LOGOUT");
                // Logout keeps both queued changes.
                Assert.Equal(2, (int)first.Call("GET changeCount").Json["data"]);
                first.Call("EXIT");
                first.WaitFor("Application destroyed");
                // Passing first.Home makes the new app use the same data folder, so the queued
                // changes must have survived the exit.
                using (var app = new HostedApp(first.Home))
                {
                    Assert.Equal(2, (int)app.Call("GET changeCount").Json["data"]);
                    server.Start();
                    Assert.True(app.Login(server, extra: ",\"getNewDeviceDb\":true").Ok, app.Output);
                    // The getNewDeviceDb download is aborted rather than overwriting a device db
                    // that still has unsent changes.
                    Assert.Equal("Unsubmitted changes on device", (string)server.WaitForTask("DOWNLOAD_DEVICE_DB", "ABORTED")["statusReason"]);
                    Func<string[]> sent = () => server.Received("Patient not at home").Select(t => (string)JObject.Parse(t)["address"]).OrderBy(a => a).ToArray();
                    // Polls up to 100 times at 100 ms, about ten seconds, until the server has
                    // received both notes.
                    for (var i = 0; i < 100 && sent().Length < 2; i++)
                    {
                        Thread.Sleep(100);
                    }
                    Assert.Equal(new[] { "visits/10/note", "visits/11/note" }, sent());
                    Assert.Equal(0, (int)app.Call("GET changeCount").Json["data"]);
                }
            }
        }

        [Fact]
        public void WipeFromTheServerErasesTheAppData()
        {
            using (var server = Server())
            using (var app = new HostedApp())
            {
                Assert.True(app.Login(server).Ok, app.Output);
                Assert.True(Directory.Exists(Path.Combine(app.DataDirectory, "db")));
                server.Queue("WIPE");
                server.WaitForTask("WIPE", "COMPLETED");
                app.WaitFor("(?s)Completed task WIPE.*Load finished: file://[^\\n]*login\\.html");
                Assert.False(Directory.Exists(Path.Combine(app.DataDirectory, "db")));
                // GET deviceid failing shows that no device data remains after the wipe.
                Assert.False(app.Call("GET deviceid").Ok);
            }
        }

        [Fact]
        public void AFailedDownloadIsReportedAndA401LogsInAgainOrLogsOut()
        {
            using (var server = Server())
            using (var app = new HostedApp())
            {
                Assert.True(app.Login(server).Ok, app.Output);
                // With device.sql removed from the server's data, the download has nothing to
                // serve and ends FAILED.
                File.Delete(Path.Combine(server.DataDirectory, "device.sql"));
                server.Queue("DOWNLOAD_DEVICE_DB");
                server.WaitForTask("DOWNLOAD_DEVICE_DB", "FAILED");

                // A new server process knows no session: the poll's 401 logs in again.
                server.Stop();
                server.Start();
                // This result is not checked; the next call is the one that must succeed once the
                // session is re-established.
                app.Call("POST updatefile \"ResourceDb\"");
                Assert.True(app.Call("POST updatefile \"ResourceDb\"").Ok, app.Output);
                server.WaitForTask("DOWNLOAD_RESOURCE_DB", "COMPLETED", 5);
                Assert.DoesNotContain("Logging user out", app.Output);

                // Once the password is changed on the server, the login fails too and the user is logged out.
                server.Stop();
                var statePath = Path.Combine(server.DataDirectory, "state.json");
                // The password is changed in state.json while the server is stopped, so the
                // restarted server rejects the stored credentials.
                File.WriteAllText(statePath, File.ReadAllText(statePath).Replace("\"Password\": \"nurse123\"", "\"Password\": \"changed\""));
                server.Start();
                app.Call("POST updatefile \"ResourceDb\"");
                // The login page is reloaded with a message query parameter after the unauthorized
                // logout.
                app.WaitFor("(?s)Logging user out because they are unauthorized.*Load finished: file://[^\\n]*login\\.html\\?message=");
                Assert.False(app.Call("GET deviceid").Ok);
            }
        }
    }
}
