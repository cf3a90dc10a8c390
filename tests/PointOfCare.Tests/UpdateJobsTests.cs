using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using Mono.Data.Sqlite;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PointOfCare.Tests
{
    /// <summary>
    /// Change sets, uploads and the application update, run as tasks the server stand-in queues for the app on
    /// the Android stand-in.
    /// </summary>
    public class UpdateJobsTests
    {
        private static ServerStandIn Server()
        {
            return new ServerStandIn(dir =>
            {
                var config = JObject.Parse(File.ReadAllText(Path.Combine(dir, "server.json")));
                // Parsing and setting the property works however server.json is formatted, unlike
                // a text replace.
                config["secondsUntilNextRequest"] = 1;
                File.WriteAllText(Path.Combine(dir, "server.json"), config.ToString());
            });
        }

        private static void AddChangeSet(ServerStandIn server, string kind, int rev, string changeTables)
        {
            // The file is named after the revision under changesets/kind, and the tables array is
            // wrapped as {"changeTables": ...}; WriteAllText throws if that folder does not
            // already exist.
            File.WriteAllText(Path.Combine(server.DataDirectory, "changesets", kind, rev + ".json"), "{\"changeTables\":" + changeTables + "}");
        }

        private static string[] Uploads(ServerStandIn server, string kind)
        {
            // Returns an empty array before anything has been uploaded, so Length checks work from
            // the start; results are sorted by path so index 0 and 1 stay stable.
            var dir = Path.Combine(server.DataDirectory, "uploads", "1", kind);
            return Directory.Exists(dir) ? Directory.GetFiles(dir).OrderBy(f => f).ToArray() : new string[0];
        }

        /// <summary>
        /// Read Only keeps the test from writing to the app's files. ExecuteScalar returns the
        /// first column of the first row, and SQLite integers come back as long, hence the 1L-style
        /// expectations.
        /// </summary>
        private static object Query(string path, string sql)
        {
            using (var connection = new SqliteConnection("Data Source=" + path + ";Read Only=True"))
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    return command.ExecuteScalar();
                }
            }
        }

        private static string ServerDbDirectory(HostedApp app, ServerStandIn server)
        {
            // The folder name is built from the server's URL with its port appended, so it matches
            // only this server instance.
            return Path.Combine(app.DataDirectory, "db", "http___127_0_0_1_" + server.Port);
        }

        [Fact]
        public void ChangeSetsAdvanceTheOpenDbsAndOneThatFailsLeavesItsDbAtItsVersion()
        {
            using (var server = Server())
            using (var app = new HostedApp())
            {
                Assert.True(app.Login(server).Ok);
                var drugs = Path.Combine(ServerDbDirectory(app, server), "drug.sqlite");
                var resource = Path.Combine(ServerDbDirectory(app, server), "resource.sqlite");
                Assert.Equal(1L, Query(drugs, "PRAGMA user_version"));

                // Revision 2 renames id 1 and adds id 3, and revision 3 deletes id 2. Sorted by
                // id, the result is "lisinopril oral|metformin" and user_version is 3.
                AddChangeSet(server, "drugs", 2, "[{\"tableName\":\"multum_drug_name\",\"modifyRows\":[{\"pkRowData\":{\"drug_synonym_id\":1},\"nonPkRowData\":{\"drug_name\":\"lisinopril oral\"}}],"
                    + "\"addRows\":[{\"pkRowData\":{\"drug_synonym_id\":3},\"nonPkRowData\":{\"drug_name\":\"metformin\"}}]}]");
                AddChangeSet(server, "drugs", 3, "[{\"tableName\":\"multum_drug_name\",\"deleteRows\":[{\"pkRowData\":{\"drug_synonym_id\":2}}]}]");
                Assert.True(app.Call("POST updatefile \"ReferenceDb\"").Ok);
                app.WaitFor("Revision 3 has successfully been applied to the drugs db");
                Assert.Equal(3L, Query(drugs, "PRAGMA user_version"));
                Assert.Equal("lisinopril oral|metformin", Query(drugs, "SELECT group_concat(drug_name, '|') FROM (SELECT drug_name FROM multum_drug_name ORDER BY drug_synonym_id)"));

                // Asked for in one poll, both tasks apply their change sets at once on the shared connection.
                for (var rev = 4; rev <= 33; rev++)
                {
                    // Revisions 4 to 33 add one drug each (30 rows) and resource revisions 2 to 31
                    // add one code each, giving drug version 33 with 2 + 30 = 32 rows and resource
                    // version 31.
                    AddChangeSet(server, "drugs", rev, "[{\"tableName\":\"multum_drug_name\",\"addRows\":[{\"pkRowData\":{\"drug_synonym_id\":" + rev + "},\"nonPkRowData\":{\"drug_name\":\"drug " + rev + "\"}}]}]");
                    AddChangeSet(server, "resource", rev - 2, "[{\"tableName\":\"DiagnosisReference\",\"addRows\":[{\"pkRowData\":{\"Code\":\"T" + rev + "\"},\"nonPkRowData\":{\"Description\":\"Test\",\"Validity\":1}}]}]");
                }
                server.Queue("DOWNLOAD_REFERENCE_DB", "DOWNLOAD_RESOURCE_DB");
                server.WaitForTask("DOWNLOAD_REFERENCE_DB", "COMPLETED");
                server.WaitForTask("DOWNLOAD_RESOURCE_DB", "COMPLETED");
                Assert.Equal(33L, Query(drugs, "PRAGMA user_version"));
                Assert.Equal(32L, Query(drugs, "SELECT count(*) FROM multum_drug_name"));
                Assert.Equal(31L, Query(resource, "PRAGMA user_version"));

                // The first table's row goes back with the second table's failure, and the version stays.
                AddChangeSet(server, "resource", 32, "[{\"tableName\":\"DiagnosisReference\",\"addRows\":[{\"pkRowData\":{\"Code\":\"Z99.89\"},\"nonPkRowData\":{\"Description\":\"Dependence on enabling machines\",\"Validity\":1}}]},"
                    + "{\"tableName\":\"NoSuchTable\",\"addRows\":[{\"pkRowData\":{\"Id\":1},\"nonPkRowData\":{}}]}]");
                Assert.True(app.Call("POST updatefile \"ResourceDb\"").Ok);
                server.WaitForTask("DOWNLOAD_RESOURCE_DB", "FAILED");
                Assert.Equal(31L, Query(resource, "PRAGMA user_version"));
                // Z99.89 is absent, so the whole revision was rolled back, not just the failing
                // table.
                Assert.Equal(0L, Query(resource, "SELECT count(*) FROM DiagnosisReference WHERE Code = 'Z99.89'"));
            }
        }

        [Fact]
        public void UploadTasksSendTheChangeQueueTheDbAndTheLogsAndLogLinesReachTheServer()
        {
            using (var server = Server())
            using (var app = new HostedApp())
            {
                // uploadLogs at login already produces one log upload, checked next.
                Assert.True(app.Login(server, extra: ",\"uploadLogs\":true").Ok);
                Assert.Single(Uploads(server, "logs"));
                Assert.True(app.Call("POST visits/5/note {\"text\":\"Patient resting\"}").Ok);
                Assert.True(app.Call("POST log \"page marker line\"").Ok);

                server.Queue("UPLOAD_LOGS", "UPLOAD_DEVICE_DB", "UPLOAD_DEVICE_DB_NEW");
                // Uploads finish at once: nothing waits for the user.
                foreach (var task in new[] { "UPLOAD_LOGS", "UPLOAD_DEVICE_DB", "UPLOAD_DEVICE_DB_NEW" })
                {
                    server.WaitForTask(task, "COMPLETED");
                }
                Assert.DoesNotContain("updatesAvailable", app.Output);
                // Two log files (the login's and the task's), one change queue and one database.
                Assert.True(Uploads(server, "logs").Length == 2 && Uploads(server, "changequeue").Length == 1 && Uploads(server, "dbs").Length == 1);
                Assert.Matches("-BravoTroMobile\\w*\\.log$", Uploads(server, "logs")[1]);
                var queue = JArray.Parse(File.ReadAllText(Uploads(server, "changequeue")[0]));
                Assert.Contains(queue, change => ((string)change["address"]).Contains("visits/5/note"));
                // The uploaded database is an SQLite file and is opened directly; its User table
                // holds the logged-in user.
                Assert.Equal("nurse", Query(Uploads(server, "dbs")[0], "SELECT Username FROM User"));
                // Lines the page posts through POST log reach the server's mobile.log with an INFO
                // level.
                Assert.Matches("INFO .*page marker line", File.ReadAllText(Path.Combine(server.DataDirectory, "uploads", "1", "mobile.log")));

                // A log upload the server cannot store is reported as failed.
                var logs = Path.Combine(server.DataDirectory, "uploads", "1", "logs");
                Directory.Delete(logs, true);
                // An empty file now stands where the logs folder was, so the server cannot store
                // the upload under it.
                File.WriteAllText(logs, "");
                server.Queue("UPLOAD_LOGS");
                server.WaitForTask("UPLOAD_LOGS", "FAILED");

                server.Queue("UPLOAD_DEVICE_INFO");
                server.WaitForTask("UPLOAD_DEVICE_INFO", "COMPLETED");
            }
        }

        [Fact]
        public void AppUpdateDownloadsOpensTheUpdatePageAndInstallsThePackage()
        {
            using (var server = Server())
            using (var app = new HostedApp())
            {
                Assert.True(app.Login(server).Ok);
                server.Queue("DOWNLOAD_APPLICATION");
                app.WaitFor("publish\\('updatesAvailable'\\)");
                Assert.True(app.Call("PUT performUpdate").Ok);
                // The update page opens with the new version in its query string, and the APK
                // checked below must contain that same version.
                app.WaitFor("Load finished: \\S*/update\\.html\\?version=1\\.23\\.012");

                Assert.True(app.Call("POST update").Ok);
                // the installer gets the private copy through the FileProvider, with leave to read it
                app.WaitFor("StartActivity: Intent \\{ act=android\\.intent\\.action\\.VIEW flg=0x1 dat=content://com\\.bravotro\\.mobile\\.fileprovider/files/BravoTroMobile\\.apk typ=application/vnd\\.android\\.package-archive");
                // The APK is a zip archive; its version.txt entry must hold the version the server
                // offered.
                using (var zip = ZipFile.OpenRead(Path.Combine(app.Home, "BravoTroMobile.apk")))
                using (var reader = new StreamReader(zip.GetEntry("version.txt").Open()))
                {
                    Assert.Equal("1.23.012", reader.ReadToEnd());
                }
            }
        }

        [Fact]
        public void AppUpdateIsAbortedWhenTheUserDisabledUpdates()
        {
            using (var server = Server())
            using (var app = new HostedApp())
            {
                Assert.True(app.Login(server, extra: ",\"disableUpdates\":true").Ok);
                server.Queue("DOWNLOAD_APPLICATION");
                // The reason is the same one used when a device db download is refused with
                // updates disabled.
                Assert.Equal("Update disabled by user on device", (string)server.WaitForTask("DOWNLOAD_APPLICATION", "ABORTED")["statusReason"]);
            }
        }
    }
}
