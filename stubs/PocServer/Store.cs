// Stand-in for the app's REST server, not the real one: its data folder (server.json, the *.sql
// schemas, ui/, changesets/), the state it keeps (state.json), the uploads it stores (uploads/),
// and the database and zip files it builds at request time.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PocServer {
    class State {
        public long NextDeviceId = 1;
        public long NextTaskId = 1;
        public string GlobalKey;
        public Dictionary<string, string> AgencyKeys = new Dictionary<string, string>();
        public Dictionary<string, Account> Accounts = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
        public List<Device> Devices = new List<Device>();
    }

    class Account {
        public string Password;
        public DateTime PasswordChanged;
        public string ResetToken;
    }

    class Device {
        public long Id;
        public string UniqueId;
        public string Key;
        public string User;
        public long LastId;
        public JObject Info = new JObject();
        public List<JObject> Tasks = new List<JObject>();
        public List<string> Received = new List<string>();
    }

    class Store {
        public readonly string DataDir;
        public readonly JObject Config;
        public readonly State State;
        readonly string statePath;
        static readonly RandomNumberGenerator random = RandomNumberGenerator.Create();
        static int uploadCount;

        public Store(string dataDir) {
            DataDir = dataDir;
            Config = JObject.Parse(File.ReadAllText(Path.Combine(dataDir, "server.json")));
            statePath = Path.Combine(dataDir, "state.json");
            State = File.Exists(statePath) ? JsonConvert.DeserializeObject<State>(File.ReadAllText(statePath)) : new State();
            State.GlobalKey = State.GlobalKey ?? NewKey();
            foreach (var agency in Config["agencies"]) {
                if (!State.AgencyKeys.ContainsKey((string)agency["id"])) {
                    State.AgencyKeys[(string)agency["id"]] = NewKey();
                }
            }
            foreach (var user in Config["users"]) {
                if (!State.Accounts.ContainsKey((string)user["userName"])) {
                    State.Accounts[(string)user["userName"]] = new Account { Password = (string)user["password"], PasswordChanged = DateTime.UtcNow };
                }
            }
            Save();
        }

        public void Save() {
            // written aside and renamed, so that a server killed while saving leaves the last whole state
            var temp = statePath + ".tmp";
            File.WriteAllText(temp, JsonConvert.SerializeObject(State, Formatting.Indented));
            if (File.Exists(statePath)) {
                File.Replace(temp, statePath, null);
            }
            else {
                File.Move(temp, statePath);
            }
        }

        public JObject User(string name) {
            return Config["users"].Cast<JObject>().FirstOrDefault(u => string.Equals((string)u["userName"], name, StringComparison.OrdinalIgnoreCase));
        }

        public Account Account(JObject user) {
            return State.Accounts[(string)user["userName"]];
        }

        public JObject Agency(long id) {
            return Config["agencies"].Cast<JObject>().FirstOrDefault(a => (long)a["id"] == id);
        }

        public string UploadDir(long deviceId) {
            var dir = Path.Combine(DataDir, "uploads", deviceId.ToString());
            Directory.CreateDirectory(dir);
            return dir;
        }

        public void SaveUpload(long deviceId, string kind, string name, byte[] data) {
            var dir = Path.Combine(UploadDir(deviceId), kind);
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(Path.Combine(dir, DateTime.UtcNow.ToString("yyyyMMddHHmmss") + "-" + Interlocked.Increment(ref uploadCount) + "-" + name), data);
        }

        /// <summary>The changeTables of each change set in changesets/{kind}/{rev}.json, by revision.</summary>
        public List<KeyValuePair<int, JToken>> Revisions(string kind) {
            var dir = Path.Combine(DataDir, "changesets", kind);
            return !Directory.Exists(dir) ? new List<KeyValuePair<int, JToken>>()
                : Directory.GetFiles(dir, "*.json")
                    .Select(f => new KeyValuePair<int, JToken>(int.Parse(Path.GetFileNameWithoutExtension(f)), JObject.Parse(File.ReadAllText(f))["changeTables"]))
                    .OrderBy(r => r.Key).ToList();
        }

        /// <summary>
        /// A zip holding {kind}.sqlite built from {kind}.sql: the device DB for one user and device
        /// (plus device-entities.sql and its rows), or the resource or drug DB at its latest change set.
        /// </summary>
        public byte[] BuildDatabase(string kind, JObject user, Device device) {
            var path = Path.GetTempFileName();
            try {
                using (var connection = new SqliteConnection("Data Source=" + path)) {
                    connection.Open();
                    Execute(connection, File.ReadAllText(Path.Combine(DataDir, kind + ".sql")));
                    if (kind == "device") {
                        var entities = Path.Combine(DataDir, "device-entities.sql");
                        if (File.Exists(entities)) {
                            Execute(connection, File.ReadAllText(entities));
                        }
                        FillDevice(connection, user, device);
                    }
                    else {
                        var revision = 0;
                        foreach (var change in Revisions(kind)) {
                            foreach (var table in change.Value) {
                                var name = (string)table["tableName"];
                                foreach (var row in Rows(table["addRows"])) {
                                    Write(connection, name, new JObject(Properties(row["pkRowData"]).Concat(Properties(row["nonPkRowData"]))), null);
                                }
                                foreach (var row in Rows(table["modifyRows"])) {
                                    Write(connection, name, row["nonPkRowData"], row["pkRowData"]);
                                }
                                foreach (var row in Rows(table["deleteRows"])) {
                                    Write(connection, name, null, row["pkRowData"]);
                                }
                            }
                            revision = change.Key;
                        }
                        Execute(connection, "PRAGMA user_version = " + revision);
                    }
                    Execute(connection, "CREATE TABLE Info (dbId TEXT NOT NULL PRIMARY KEY, agencyId INTEGER, clear INTEGER, created TIMESTAMP, dbtype TEXT, deviceId INTEGER, encrypted INTEGER, schemaVersion INTEGER)");
                    Execute(connection, "INSERT INTO Info (dbId, agencyId, clear, created, dbtype, deviceId, encrypted, schemaVersion) VALUES (@p0, @p1, 1, @p2, @p3, @p4, 0, @p5)",
                        kind + "-" + (device?.Id ?? 0), (long)user["agencyId"], DateTime.UtcNow, kind, device?.Id, (long)Config["schemaVersion"]);
                }
                return Zip(new Dictionary<string, byte[]> { [kind + ".sqlite"] = File.ReadAllBytes(path) });
            }
            finally {
                File.Delete(path);
            }
        }

        void FillDevice(SqliteConnection connection, JObject user, Device device) {
            var agency = Agency((long)user["agencyId"]);
            // An administrator may log in as any user of the agency ("admin#AS#user"), so its database holds them all.
            foreach (var member in (bool?)user["admin"] == true ? Config["users"].Where(u => (long)u["agencyId"] == (long)user["agencyId"]) : new[] { user }) {
                Execute(connection, "INSERT INTO User (id, Username, PersonId) VALUES (@p0, @p1, @p2)", (long)member["userId"], (string)member["userName"], (long)member["personId"]);
            }
            foreach (var code in Rows(user["permissions"])) {
                Execute(connection, "INSERT INTO Permissions (code) VALUES (@p0)", (string)code);
            }
            foreach (var option in Properties(agency["configurationOptions"])) {
                Execute(connection, "INSERT INTO ConfigurationOptions (code, value) VALUES (@p0, @p1)", option.Name, (string)option.Value);
            }
            foreach (var option in Properties(agency["agencyConfig"])) {
                Execute(connection, "INSERT INTO AgencyConfig (tag, value) VALUES (@p0, @p1)", option.Name, (string)option.Value);
            }
            foreach (var message in Rows(user["messages"])) {
                Write(connection, "Message", message, null);
            }
            // The top bits seed the device's id space; the rest stays above the last id the device reported.
            Execute(connection, "INSERT INTO IdInfo (lastId) VALUES (@p0)", Math.Max(device.Id << 44, device.LastId));
        }

        /// <summary>An INSERT of set (key null), an UPDATE of set where key, or a DELETE where key (set null).</summary>
        static void Write(SqliteConnection connection, string table, JToken set, JToken key) {
            var sets = Properties(set);
            var keys = Properties(key);
            var where = " WHERE " + string.Join(" AND ", keys.Select((p, i) => Quote(p.Name) + " = @p" + (sets.Count + i)));
            var sql = set == null ? "DELETE FROM " + Quote(table) + where
                : key == null ? "INSERT INTO " + Quote(table) + " (" + string.Join(", ", sets.Select(p => Quote(p.Name))) + ") VALUES (" + string.Join(", ", sets.Select((p, i) => "@p" + i)) + ")"
                : "UPDATE " + Quote(table) + " SET " + string.Join(", ", sets.Select((p, i) => Quote(p.Name) + " = @p" + i)) + where;
            Execute(connection, sql, sets.Concat(keys).Select(p => ((JValue)p.Value).Value).ToArray());
        }

        static void Execute(SqliteConnection connection, string sql, params object[] values) {
            using (var command = connection.CreateCommand()) {
                command.CommandText = sql;
                for (var i = 0; i < values.Length; i++) {
                    command.Parameters.Add(new SqliteParameter("@p" + i, values[i] ?? DBNull.Value));
                }
                command.ExecuteNonQuery();
            }
        }

        static string Quote(string name) {
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        static List<JProperty> Properties(JToken token) {
            return (token as JObject)?.Properties().ToList() ?? new List<JProperty>();
        }

        static IEnumerable<JToken> Rows(JToken token) {
            return token as JArray ?? new JArray();
        }

        public byte[] ZipFolder(string folder) {
            var dir = Path.Combine(DataDir, folder);
            return Zip(Directory.GetFiles(dir, "*", SearchOption.AllDirectories)
                .ToDictionary(f => f.Substring(dir.Length + 1).Replace('\\', '/'), File.ReadAllBytes));
        }

        public static byte[] Zip(IDictionary<string, byte[]> entries) {
            using (var buffer = new MemoryStream()) {
                using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, true)) {
                    foreach (var entry in entries) {
                        using (var stream = zip.CreateEntry(entry.Key).Open()) {
                            stream.Write(entry.Value, 0, entry.Value.Length);
                        }
                    }
                }
                return buffer.ToArray();
            }
        }

        /// <summary>The file parts of a multipart/form-data body (the boundary may be quoted), by file name.</summary>
        public static List<KeyValuePair<string, byte[]>> ReadMultipart(string contentType, byte[] body) {
            var files = new List<KeyValuePair<string, byte[]>>();
            var boundary = Regex.Match(contentType ?? "", "boundary=\"?([^\";]+)").Groups[1].Value;
            if (boundary.Length == 0) {
                return files;
            }
            var delimiter = Encoding.ASCII.GetBytes("--" + boundary);
            var start = IndexOf(body, delimiter, 0);
            while (start >= 0) {
                var headersStart = start + delimiter.Length + 2;
                var headersEnd = IndexOf(body, Encoding.ASCII.GetBytes("\r\n\r\n"), headersStart);
                var next = headersEnd < 0 ? -1 : IndexOf(body, delimiter, headersEnd);
                if (next < 0) {
                    break;
                }
                var headers = Encoding.UTF8.GetString(body, headersStart, headersEnd - headersStart);
                var name = Path.GetFileName(Regex.Match(headers, "filename=\"?([^\";\r\n]+)").Groups[1].Value);
                var data = new byte[next - 2 - (headersEnd + 4)];
                Array.Copy(body, headersEnd + 4, data, 0, data.Length);
                files.Add(new KeyValuePair<string, byte[]>(name.Length > 0 ? name : "file", data));
                start = next;
            }
            return files;
        }

        static int IndexOf(byte[] data, byte[] pattern, int from) {
            for (var i = Math.Max(from, 0); i <= data.Length - pattern.Length; i++) {
                var j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j]) {
                    j++;
                }
                if (j == pattern.Length) {
                    return i;
                }
            }
            return -1;
        }

        public static string NewKey() {
            return Convert.ToBase64String(RandomBytes(16));
        }

        public static string NewId() {
            return BitConverter.ToString(RandomBytes(16)).Replace("-", "");
        }

        static byte[] RandomBytes(int count) {
            var bytes = new byte[count];
            random.GetBytes(bytes);
            return bytes;
        }
    }
}
