/*
 * Runs the SQLite2Json library against a throwaway device database. The constructor creates a
 * fresh temp directory and builds device.sqlite in it from an IdInfo table plus the sample entity
 * SQL. It wraps that file in a SQLite2JsonDb, registers key 170, and attaches a
 * SQLite2JsonTransactionTracker that shares the same directory, database and key. xUnit builds a
 * new instance for each test, so every test gets its own directory, database and tracker, and
 * Dispose closes the database before deleting the directory. The tests drive REST definitions,
 * JSON transactions, schema updates and the change queue through that db and read the results back
 * with ExecuteQuery.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Mono.Data.Sqlite;
using Newtonsoft.Json.Linq;
using PocApplication.ChangeTracker;
using SQLite2Json;
using SQLite2JsonAndroid;
using Xunit;

namespace PointOfCare.Tests
{
    /// <summary>
    /// 006 on a temporary device database built from the server stand-in's sample data, with the
    /// definitions, transactions and change tracker used the way 004 uses them.
    /// </summary>
    public class SQLite2JsonTests : IDisposable
    {
        /// <summary>
        /// Sixteen bytes, 1 through 16, used both for the db's key 170 and for the tracker; the
        /// tracker test re-adds the same key after dropping it from the factory.
        /// </summary>
        private static readonly byte[] Key = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
        /// <summary>
        /// A GUID in "N" form (32 hex digits, no hyphens) makes the directory unique per test
        /// instance, so runs never see each other's files.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "sqlite2json-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Kept as a field because the tracker test reaches into factory.EncryptionKeys to remove
        /// key 170 between two changes.
        /// </summary>
        private readonly AndroidSQLite2JsonDbConnectionFactory factory = new AndroidSQLite2JsonDbConnectionFactory();
        private readonly SQLite2JsonDb db;
        private readonly SQLite2JsonTransactionTracker tracker;

        public SQLite2JsonTests()
        {
            Directory.CreateDirectory(dir);
            var main = Path.Combine(dir, "device.sqlite");
            // The whole script goes through a single ExecuteNonQuery, and the sample file's text
            // is appended directly after "VALUES (100);". The file must exist on disk before
            // SQLite2JsonDb opens it.
            Exec(main, "CREATE TABLE IdInfo (lastId INTEGER NOT NULL); INSERT INTO IdInfo VALUES (100);" + File.ReadAllText(DataPath("device-entities.sql")));
            db = new SQLite2JsonDb(factory, main);
            // The order is db, key, tracker, then the TransactionTracker assignment. The AddChange
            // helper reaches the tracker only through db.TransactionTracker, so that property must
            // be set before any change is added.
            db.AddEncryptionKey(170, Key);
            tracker = new SQLite2JsonTransactionTracker(dir, db, Key);
            db.TransactionTracker = tracker;
        }

        public void Dispose()
        {
            // The database is disposed first so its connection no longer holds files in dir when
            // Directory.Delete removes the directory recursively.
            db.Dispose();
            Directory.Delete(dir, true);
        }

        [Fact]
        public async Task GetDefinitionAnswersRowsWithNestedArrays()
        {
            var api = Load(RestInterfaceDefinition.FromXml, "restapi.xml");
            // The result carries a Success flag and, on success, a JArray of row objects in Json;
            // rows are addressed by index below, so their order is part of what is checked.
            var result = await api.ProcessResource("/patients/active?name=Sm", null, false, db);

            Assert.True(result.Success);
            var rows = (JArray)result.Json;
            Assert.Equal(new[] { "Smart", "Smith" }, rows.Select(r => (string)r["lastName"]));
            Assert.Equal("Patient", (string)rows[1]["objectClass"]);
            Assert.Equal("Prefers morning visits", (string)rows[1]["notes"]);
            // Each row carries its nested visits array: Smith (index 1) has two visits in this
            // order, and Smart (index 0) has an empty array. Assert.Empty would throw on a missing
            // token, so the key must be present even when there are no rows.
            Assert.Equal(new[] { "Wound check", "Pain review" }, rows[1]["visits"].Select(v => (string)v["note"]));
            Assert.Empty(rows[0]["visits"]);
            // A query key that the definition does not list selects no definition.
            Assert.False((await api.ProcessResource("/patients/active?team=Sm", null, false, db)).Success);
        }

        [Fact]
        public async Task JsonTransactionCreatesModifiesAndRelates()
        {
            var entities = Load(RestEntityDefinition.FromXml, "restentities.xml");
            // A raw string literal, so the outer quotes need no escaping; each objectList "json"
            // value is itself a JSON string. The id -1 marks the new Visit, and AddRelationship
            // and objectList refer to it by that same id.
            var json = """
                {"timestamp": "2024-06-01T12:00:00.000Z",
                 "commandList": [
                   {"action": "Create", "object": {"id": -1, "objectClass": "Visit"}},
                   {"action": "Modify", "object": {"id": 2, "objectClass": "Patient"}},
                   {"action": "AddRelationship", "object": {"id": 2, "objectClass": "Patient"}, "childObject": {"id": -1, "objectClass": "Visit"}, "relationshipName": "visits"}],
                 "objectList": [
                   {"id": -1, "objectClass": "Visit", "newObject": true, "json": "{\"note\": \"Admission\"}"},
                   {"id": 2, "objectClass": "Patient", "json": "{\"firstName\": \"Robert\", \"notes\": \"Dog in house\"}"}]}
                """;

            // Worked result: VersionStamps is keyed by the two touched ids, -1 and 2, and NewIds
            // maps -1 to the id the Visit row got in the database.
            var result = await JsonTransactionUtilities.ExecuteJsonTransaction(db, entities, json, "/transactions", false);

            var stamp = new DateTime(2024, 6, 1, 12, 0, 0, DateTimeKind.Utc);
            Assert.Equal(new[] { -1L, 2L }, result.VersionStamps.Keys.OrderBy(k => k));
            Assert.All(result.VersionStamps.Values, v => Assert.Equal(stamp, v));
            // The Visit is looked up by NewIds[-1]. PatientId 2 shows that AddRelationship wrote
            // the parent id into the child row, and VersionStamp equals the transaction timestamp.
            var visit = (await db.ExecuteQuery("Visit", "SELECT PatientId, Note, VersionStamp FROM Visit WHERE id = @id", "@id", result.NewIds[-1])).Single();
            Assert.Equal(new object[] { 2L, "Admission", stamp }, new[] { visit["patientId"], visit["note"], visit["versionStamp"] });
            var patient = (await db.ExecuteQuery("Patient", "SELECT FirstName, LastName, Notes FROM Patient WHERE id = 2")).Single();
            // LastName is still Smart although the Modify json left it out, so Modify writes only
            // the keys it is given.
            Assert.Equal(new object[] { "Robert", "Smart", "Dog in house" }, new[] { patient["FirstName"], patient["LastName"], patient["Notes"] });
            // The recorded change carries the version stamp that the modified row had before.
            Assert.Contains("2024-05-01T08:00:00.000Z", (await tracker.NextChange()).Json);

            // a child with neither mapping attribute maps through a table
            var child = Assert.Single(RestEntityDefinition.FromXml(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(
                "<entitiesdef><entity><name>Patient</name><table>Patient</table><child name=\"visits\"><table>PatientVisit</table></child></entity></entitiesdef>"))).GetEntity("Patient").Children);
            // The child element names only a table and neither mapping attribute, which yields
            // MapToChildColumn false.
            Assert.False(child.MapToChildColumn);
        }

        [Fact]
        public async Task UpdatesMatchTheWholeKeyAndWriteColumnsThatADatabaseUpdateAdded()
        {
            var update = Path.Combine(dir, "update.sqlite");
            // The replacement file has the same base, plus a Nickname column on Patient and a
            // VisitCode table keyed on (VisitId, Code) that holds the rows (10, A) and (10, B).
            Exec(update, "CREATE TABLE IdInfo (lastId INTEGER NOT NULL); INSERT INTO IdInfo VALUES (100);" + File.ReadAllText(DataPath("device-entities.sql"))
                + "ALTER TABLE Patient ADD COLUMN Nickname TEXT; CREATE TABLE VisitCode (VisitId INTEGER, Code TEXT, Note TEXT, PRIMARY KEY (VisitId, Code)); INSERT INTO VisitCode VALUES (10, 'A', 'a'), (10, 'B', 'b');");
            using (var file = File.OpenRead(update))
            {
                // UpdateDatabase gets the live file's path and a stream of the new file; the using
                // block closes the stream once the await completes.
                await db.UpdateDatabase(Path.Combine(dir, "device.sqlite"), file);
            }

            await db.Update(new SQLite2JsonObject("Patient", "{\"id\": 2, \"nickname\": \"Bobby\"}"));
            // Rows A and B share VisitId 10, so only a WHERE clause on both key columns leaves row
            // A at "a", as checked below.
            await db.Update(new SQLite2JsonObject("VisitCode", "{\"visitId\": 10, \"code\": \"B\", \"note\": \"changed\"}"));

            Assert.Equal("Bobby", (await db.ExecuteQuery("Patient", "SELECT Nickname FROM Patient WHERE id = 2")).Single()["nickname"]);
            Assert.Equal(new[] { "a", "changed" }, (await db.ExecuteQuery("VisitCode", "SELECT Note FROM VisitCode ORDER BY Code")).Select(r => (string)r["note"]));
        }

        [Fact]
        public async Task TrackerKeepsChangesEncryptedAndHandsThemOnInOrder()
        {
            await AddChange("/a", "{\"n\":1}");
            // With key 170 gone from the factory, the second change is stored as DD followed by
            // its plain hex. The awaited AddEncryptionKey afterwards restores the key before the
            // rows are read.
            factory.EncryptionKeys.Remove(170);
            await AddChange("/b", "{\"n\":2}");
            await db.AddEncryptionKey(170, Key);

            // SQLite's hex() yields uppercase digits with no separators, the same form as the Hex
            // helper, so the strings compare directly; change.changes is the tracker's table in
            // the attached database.
            var blobs = (await db.ExecuteQuery("changes", "SELECT hex(value) AS h FROM change.changes ORDER BY id")).Select(r => (string)r["h"]).ToList();
            Assert.StartsWith("AA", blobs[0]);
            Assert.DoesNotContain(Hex("{\"n\":1}"), blobs[0]);
            Assert.Equal("DD" + Hex("{\"n\":2}"), blobs[1]);
            Assert.Equal(2, await tracker.Count());
            Assert.Equal("{\"n\":1}", (await tracker.NextChange()).Json);
            // Processing the head drops Count from 2 to 1 and moves NextChange on to "/b". GetJson
            // still lists both values, sorted here because its order is not asserted.
            await tracker.LastChangeProcessed();
            Assert.Equal(1, await tracker.Count());
            Assert.Equal("/b", (await tracker.NextChange()).Url);
            Assert.Equal(new[] { "{\"n\":1}", "{\"n\":2}" }, JArray.Parse(await tracker.GetJson()).Select(c => (string)c["value"]).OrderBy(v => v));
            // A tracker made at the next login reuses the attached change database.
            Assert.Equal(1, await new SQLite2JsonTransactionTracker(dir, db, Key).Count());
        }

        /// <summary>
        /// The change is written inside a transaction on the db's own connection and is kept only
        /// by Commit; disposing the transaction without committing rolls it back.
        /// </summary>
        private async Task AddChange(string resource, string data)
        {
            using (var trans = db.GetConnection().BeginTransaction())
            {
                await db.TransactionTracker.AddChange(resource: resource, data: data, localId: db.LastId, debug: false, transaction: trans);
                trans.Commit();
            }
        }

        /// <summary>
        /// The stream is disposed as soon as fromXml returns, so the parser must read everything it
        /// needs before returning.
        /// </summary>
        private static T Load<T>(Func<Stream, T> fromXml, string name)
        {
            using (var stream = File.OpenRead(DataPath("ui/resources/" + name)))
            {
                return fromXml(stream);
            }
        }

        /// <summary>
        /// Uppercase hex with the hyphens removed; for example "{" gives "7B", matching SQLite's
        /// hex().
        /// </summary>
        private static string Hex(string text) => BitConverter.ToString(System.Text.Encoding.UTF8.GetBytes(text)).Replace("-", "");

        /// <summary>
        /// Uses a plain Mono.Data.Sqlite connection outside SQLite2JsonDb; SQLite creates the file
        /// on open if it is absent.
        /// </summary>
        private static void Exec(string path, string sql)
        {
            using (var connection = new SqliteConnection("Data Source=" + path))
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    command.ExecuteNonQuery();
                }
            }
        }

        private static string DataPath(string name)
        {
            var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Walks up from the test binary folder to the first ancestor that contains a stubs
            // folder; if none exists, d becomes null and the loop throws.
            while (!Directory.Exists(Path.Combine(d.FullName, "stubs")))
            {
                d = d.Parent;
            }
            return Path.Combine(d.FullName, "stubs", "PocServer", "data", name);
        }
    }
}
