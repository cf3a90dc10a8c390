/*
 * Runs the app's data calls after login through one HostedApp that is logged in to one
 * ServerStandIn, both held by the DataSession class fixture. xUnit builds DataSession once for
 * DataJobsTests and hands the same instance to every test, so device DB rows, the change queue and
 * preferences carry over from test to test. For that reason, tests compare change counts with a
 * value read at their own start. Replies are read through Data, which fails the test on a non-Ok
 * reply and returns the "data" member. Uploads happen later on their own, so tests wait for them
 * with Until.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PointOfCare.Tests
{
    /// <summary>
    /// One login of nurse on the server stand-in, shared by the data jobs; its server asks for tasks
    /// only hourly (so nothing sends changes unasked) and nurse's password was changed 30 days ago.
    /// </summary>
    public sealed class DataSession : IDisposable
    {
        /// <summary>
        /// The callback runs on the copied data folder before the server process starts. Replace is
        /// an exact text match, so the config changes only where the text has that spacing.
        /// </summary>
        public readonly ServerStandIn Server = new ServerStandIn(dir =>
        {
            var config = Path.Combine(dir, "server.json");
            File.WriteAllText(config, File.ReadAllText(config).Replace("\"secondsUntilNextRequest\": 60", "\"secondsUntilNextRequest\": 3600"));
            // Overwrites any copied state.json, so the server starts with only this one account.
            // Its password matches the default that HostedApp.Login sends.
            File.WriteAllText(Path.Combine(dir, "state.json"), new JObject
            {
                ["Accounts"] = new JObject { ["nurse"] = new JObject { ["Password"] = "nurse123", ["PasswordChanged"] = DateTime.UtcNow.AddDays(-30).AddHours(-1) } }
            }.ToString());
        });
        public readonly HostedApp App = new HostedApp();

        public DataSession()
        {
            // A failed login throws here, and xUnit then reports the fixture failure for every
            // test in the class.
            var login = App.Login(Server);
            if (!login.Ok)
            {
                throw new InvalidOperationException("Login failed: " + login);
            }
        }

        public void Dispose()
        {
            // The app is disposed first, then the server. Each one stops its process and deletes
            // its temporary folder.
            App.Dispose();
            Server.Dispose();
        }
    }

    /// <summary>
    /// The data jobs after login, through MainActivity on the Android stand-in and the server stand-in:
    /// definitions of the served restapi.xml, the change queue, JSON transactions, the reference lookups
    /// and the page's small resources.
    /// </summary>
    public class DataJobsTests : IClassFixture<DataSession>
    {
        /// <summary>
        /// Creates a Visit under the temporary id -1, modifies patient 2, and links the two through
        /// the "visits" relationship. objectList carries the field values, and newObject marks the
        /// Visit as created.
        /// </summary>
        private const string Transaction = """{"timestamp":"2024-06-01T12:00:00.000Z","commandList":[{"action":"Create","object":{"id":-1,"objectClass":"Visit"}},{"action":"Modify","object":{"id":2,"objectClass":"Patient"}},{"action":"AddRelationship","object":{"id":2,"objectClass":"Patient"},"childObject":{"id":-1,"objectClass":"Visit"},"relationshipName":"visits"}],"objectList":[{"id":-1,"objectClass":"Visit","newObject":true,"json":"{\"note\":\"Admission\"}"},{"id":2,"objectClass":"Patient","json":"{\"firstName\":\"Robert\"}"}]}""";
        /// <summary>
        /// The second command creates an object of class "Unknown". The test expects the whole
        /// transaction to be rejected, so patient 1's Modify must not be kept.
        /// </summary>
        private const string FailingTransaction = """{"timestamp":"2024-06-02T12:00:00.000Z","commandList":[{"action":"Modify","object":{"id":1,"objectClass":"Patient"}},{"action":"Create","object":{"id":-5,"objectClass":"Unknown"}}],"objectList":[{"id":1,"objectClass":"Patient","json":"{\"firstName\":\"Changed\"}"}]}""";
        private readonly ServerStandIn server;
        private readonly HostedApp app;

        public DataJobsTests(DataSession session)
        {
            server = session.Server;
            app = session.App;
        }

        /// <summary>
        /// Call blocks until the host prints the response line for this call's id. The assert
        /// message names the call and the full reply.
        /// </summary>
        private JToken Data(string call)
        {
            var reply = app.Call(call);
            Assert.True(reply.Ok, call + ": " + reply);
            return reply.Json["data"];
        }

        /// <summary>
        /// The cast throws if "data" is not a number.
        /// </summary>
        private int ChangeCount() => (int)Data("GET changeCount");

        /// <summary>
        /// Polls up to 60 times with 500 ms sleeps, which is about 30 seconds. On timeout it
        /// returns quietly, so callers assert the condition afterwards.
        /// </summary>
        private static void Until(Func<bool> done)
        {
            for (var i = 0; i < 60 && !done(); i++)
            {
                Thread.Sleep(500);
            }
        }

        [Fact]
        public void DefinitionGetReadsTheDeviceDbWithThePathVariableAndTheQueryValue()
        {
            // Assert.Single fails unless the query returns exactly one patient, and it returns
            // that patient for the field checks.
            var smith = Assert.Single(Data("GET /patients/active?name=Smi"));
            Assert.Equal("Patient", (string)smith["objectClass"]);
            Assert.Equal("Ann", (string)smith["firstName"]);
            Assert.Equal("Prefers morning visits", (string)smith["notes"]);
            Assert.Equal(new[] { "Wound check", "Pain review" }, smith["visits"].Select(v => (string)v["note"]));
            Assert.Equal("Stone", (string)Assert.Single(Data("GET /patients/discharged?name=S"))["lastName"]);
        }

        [Fact]
        public void QueuedPostIsCountedAndSentOnceAndAUseServerGetIsForwarded()
        {
            // The network goes off before the count is read, so both posts are queued rather than
            // sent.
            app.Send("NETWORK off");
            var before = ChangeCount();
            Assert.Null(Data("POST /visits/10/note {\"text\":\"Dressing changed\"}"));
            Assert.Null(Data("POST /visits/10/note {\"text\":\"Dressing changed\"}"));
            // Two identical posts count as two queued changes; the queue does not merge them.
            Assert.Equal(before + 2, ChangeCount());

            app.Send("NETWORK on");
            // Sending resumes once the network is back. The assert that follows reports the case
            // where the queue has not drained within Until's time.
            Until(() => ChangeCount() == 0);
            Assert.Equal(0, ChangeCount());
            // The same change twice: the server answers the second with 409, and it counts as sent.
            Assert.Contains("The server already has the change", app.Output);
            // Received scans the server's uploaded transaction files. Single proves that only one
            // upload holding this note was stored.
            Assert.Contains("Dressing changed", Assert.Single(server.Received("/visits/10/note")));

            Assert.Equal("Welcome", (string)Data("GET /message/recent")[0]["subject"]);
        }

        [Fact]
        public void TransactionIsWrittenLocallyWithNewIdsAndVersionStampsAndUploaded()
        {
            // The reply maps each object id, written as a string, to its assigned id and its
            // version stamp.
            var result = Data("POST /transactions " + Transaction);
            var id = (long)result["assignedIds"]["-1"];
            var stamp = new DateTime(2024, 6, 1, 12, 0, 0, DateTimeKind.Utc);
            Assert.Equal(stamp, (DateTime)result["versionStamps"]["-1"]);
            Assert.Equal(stamp, (DateTime)result["versionStamps"]["2"]);

            // Reading back through the device DB shows the local write: the new first name, the
            // new stamp and the new visit under its assigned id.
            var smart = Assert.Single(Data("GET /patients/active?name=Smart"));
            Assert.Equal("Robert", (string)smart["firstName"]);
            Assert.Equal(stamp, (DateTime)smart["versionStamp"]);
            var visit = Assert.Single(smart["visits"]);
            Assert.Equal(id, (long)visit["id"]);
            Assert.Equal("Admission", (string)visit["note"]);

            // The upload is matched by the assigned id, which appears only after the app sends the
            // transaction.
            Until(() => server.Received(id.ToString()).Length > 0);
            var sent = JObject.Parse(Assert.Single(server.Received(id.ToString())));
            Assert.Equal("/transactions", (string)sent["address"]);
            // The upload carries the version stamp the modified patient had before.
            Assert.Contains("2024-05-01T08:00:00.000Z", (string)sent["value"]);
        }

        [Fact]
        public void LookupsSearchTheDownloadedReferenceAndResourceDatabases()
        {
            Assert.All(Data("GET drugs?name=lisin"), d => Assert.Equal("d00732", (string)d["drugId"]));
            Assert.Equal("d00001", (string)Assert.Single(Data("GET drugs/names?name=warf"))["drug_id"]);
            Assert.StartsWith("Dual blockade", (string)Assert.Single(Data("GET drugs/interactions?ids=d00732,d00013"))["int_description"]);
            Assert.Contains("vitamin K", (string)Assert.Single(Data("GET drugs/food?ids=d00001"))["int_description"]);
            var duplication = Data("GET drugs/duplication?ids=d00732,d00013");
            Assert.Equal(2, (int)Assert.Single(duplication["category1Level"])["category_count"]);
            // Allergies are checked twice, once by allergy category and once by allergy drug ids.
            var allergy = Assert.Single(Data("GET drugs/allergies?ids=d00732,d00001&categories=5"));
            Assert.Equal(new[] { "lisinopril", "ACE inhibitors" }, new[] { (string)allergy["interest_parent"], (string)allergy["allergy_category"] });
            var byClass = Assert.Single(Data("GET drugs/allergies?ids=d00732&allergydrugs=d00001"));
            Assert.Equal(new[] { "lisinopril", "Coumarin anticoagulants", "Drug to allergy class" },
                new[] { (string)byClass["interest_parent"], (string)byClass["allergy_category"], (string)byClass["interaction_description"] });
            // %20 encodes the spaces in the drug name.
            Assert.Equal("po", (string)Assert.Single(Data("GET mrdrugs?name=Lisinopril%2020%20mg%20po"))["route_abbr"]);
            Assert.Equal("I10", (string)Assert.Single(Data("GET icd9?term=essential"))["code"]);
            // Sorting makes the check independent of the order the rows come back in.
            Assert.Equal(new[] { "E11.9", "I10" }, Data("GET diagnosiscodes?codes=I10,E11.9").Select(c => (string)c["code"]).OrderBy(c => c));
            Assert.Equal("Wound care", (string)Assert.Single(Data("GET orders?search=dressing&types=ACTION&disciplines=SN"))["name"]);
            var related = Assert.Single(Data("GET orders/related?ids=2"));
            Assert.Equal(new[] { "WOUND-1", "SN" }, new[] { (string)related["label"], (string)Assert.Single(related["disciplines"]) });
        }

        [Fact]
        public void PreferencesHeaderConnectTimeDeviceIdAndPasswordExpiry()
        {
            // Relies on no earlier test in the shared session having set "color".
            Assert.Null(Data("GET preference/color"));
            Assert.True(app.Call("PUT preference {\"key\":\"color\",\"value\":\"blue\"}").Ok);
            Assert.Equal("blue", (string)Data("GET preference/color"));
            Assert.Contains(Data("GET preference"), p => (string)p["key"] == "color" && (string)p["value"] == "blue");

            Assert.Equal("Sample Home Health Agency", (string)Data("GET header"));
            // Accepts any last connect time within the ten minutes before now, in UTC.
            Assert.InRange((DateTime)Data("GET lastconnecttime"), DateTime.UtcNow.AddMinutes(-10), DateTime.UtcNow);
            Assert.Equal("1", (string)Data("GET deviceid"));
            Assert.Equal(60, (int)Data("GET password"));
        }

        [Fact]
        public void UnknownResourceFailedTransactionAndEmptySearch()
        {
            // app.Call is used here rather than Data, because Data would fail the test on the
            // non-Ok reply.
            var unknown = app.Call("GET nosuchresource");
            Assert.False(unknown.Ok);
            Assert.Equal("Invalid resource: nosuchresource", (string)unknown.Json["message"]);

            var before = ChangeCount();
            var failed = app.Call("POST /transactions " + FailingTransaction);
            Assert.False(failed.Ok);
            Assert.Equal("Transaction failed for: /transactions", (string)failed.Json["message"]);
            Assert.Equal("Ann", (string)Assert.Single(Data("GET /patients/active?name=Smi"))["firstName"]);
            // The failed transaction changed neither patient 1's local row nor the queue.
            Assert.Equal(before, ChangeCount());

            // An empty term is refused, and the message names the expected form.
            var empty = app.Call("GET icd9?term=");
            Assert.False(empty.Ok);
            Assert.Contains("term=text", (string)empty.Json["message"]);
            // Too short a term finds nothing, though "wo" is in an order's text.
            Assert.Empty(Data("GET orders?search=wo"));
        }

        [Fact]
        public void AdministratorLoginAsAUserEmulatesThatUser()
        {
            // A separate server and app are used so the admin login does not replace the fixture's
            // nurse session.
            using (var other = new ServerStandIn())
            using (var admin = new HostedApp())
            {
                // With the ".RW" suffix, the emulation reports canWrite as true.
                var login = admin.Login(other, "admin#AS#nurse.RW", "admin123");
                Assert.True(login.Ok, login.ToString());
                var emulation = admin.Call("GET emulation").Json["data"];
                Assert.Equal(new[] { "admin", "nurse" }, new[] { (string)emulation["adminUserName"], (string)emulation["userName"] });
                Assert.True((bool)emulation["canWrite"]);

                // Emulation without write access keeps the device DB it has.
                admin.Call("LOGOUT");
                Assert.True(admin.Login(other, "admin#AS#nurse", "admin123").Ok);
                admin.Call("LOGOUT");
                // extra is spliced into the data object. Queue has not been called, so WaitForTask
                // accepts any DOWNLOAD_DEVICE_DB task on the server and polls state.json until it
                // reads ABORTED.
                Assert.True(admin.Login(other, "admin#AS#nurse", "admin123", ",\"getNewDeviceDb\":true").Ok);
                Assert.Equal("Update disabled by training mode or user emulation on device", (string)other.WaitForTask("DOWNLOAD_DEVICE_DB", "ABORTED")["statusReason"]);
            }
        }
    }
}
