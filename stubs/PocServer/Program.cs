// Stand-in for the app's REST server, not the real one. A small HttpListener program bound to
// 127.0.0.1 (also reached as localhost) that answers the calls the client (004 PocRestCalls) makes,
// working from the files in its data folder and keeping what it learns (devices, keys, tasks,
// passwords) in state.json and uploads/ there. Start: dotnet run --project stubs/PocServer -- <port> [dataDir]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PocServer {
    public static class Program {
        const string DeviceHeader = "X-BRAVOTRO-DEVICE-ID";
        const string LastIdHeader = "X-BRAVOTRO-LAST-ID";
        const string HashHeader = "X-BRAVOTRO-TRANSACTION-HASH";
        const string Pending = "PENDING";
        static readonly object sync = new object();
        static readonly Dictionary<string, Session> sessions = new Dictionary<string, Session>();
        static Store store;

        class Session {
            public string User;
            public long DeviceId;
            public DateTime LastUse = DateTime.UtcNow;
        }

        public static void Main(string[] args) {
            var port = args.Length > 0 ? int.Parse(args[0]) : 8085;
            store = new Store(Path.GetFullPath(args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data")));
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Prefixes.Add("http://localhost:" + port + "/");
            listener.Start();
            Console.WriteLine("PocServer stand-in on http://127.0.0.1:" + port + ", data in " + store.DataDir);
            while (true) {
                var context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Serve(context));
            }
        }

        static void Serve(HttpListenerContext context) {
            var request = context.Request;
            var response = context.Response;
            try {
                lock (sync) {
                    Route(request, response);
                    if (request.HttpMethod != "GET") {
                        store.Save();
                    }
                }
            }
            catch (Exception e) {
                Console.WriteLine(e);
                try { Reply(response, 500, "text/plain", Encoding.UTF8.GetBytes(e.Message)); } catch (Exception) { }
            }
            Console.WriteLine(request.HttpMethod + " " + request.RawUrl + " -> " + response.StatusCode);
            try { response.Close(); } catch (Exception) { }
        }

        static void Route(HttpListenerRequest request, HttpListenerResponse response) {
            var segments = request.Url.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            var ids = segments.Where(s => long.TryParse(s, out _)).Select(long.Parse).ToList();
            var route = request.HttpMethod + " " + string.Join("/", segments.Select(s => long.TryParse(s, out _) ? "#" : s));

            // Open calls: login, reset token, support uploads and log lines.
            switch (route) {
                case "POST mobilelogin":
                    Login(request, response);
                    return;
                case "POST password/resettoken":
                    var name = ReadText(request).Trim();
                    var tokenUser = store.User(name.StartsWith("\"") ? JToken.Parse(name).ToString() : name);
                    Json(response, tokenUser == null ? new JObject { ["status"] = "fail", ["data"] = new JObject { ["userName"] = "Unknown user" } }
                        : Success(store.Account(tokenUser).ResetToken = Store.NewId()));
                    return;
                case "POST mobile/debuginfo":
                    var debugDevice = DeviceIdOf(request);
                    foreach (var file in Store.ReadMultipart(request.ContentType, ReadBytes(request))) {
                        store.SaveUpload(debugDevice, "debuginfo", file.Key, file.Value);
                        store.SaveUpload(debugDevice, "debuginfo", file.Key + ".txt", Encoding.UTF8.GetBytes(Uri.UnescapeDataString(request.Url.Query)));
                    }
                    Json(response, Success(null));
                    return;
            }
            if (segments.Length == 3 && route.StartsWith("PUT log/mobile/")) {
                var line = DateTime.UtcNow.ToString("o") + " " + segments[2].ToUpperInvariant() + " " + ReadText(request) + "\n";
                File.AppendAllText(Path.Combine(store.UploadDir(DeviceIdOf(request)), "mobile.log"), line);
                Json(response, Success(null));
                return;
            }

            var session = Authenticate(request);
            if (session == null) {
                Reply(response, 401, "text/html", Encoding.UTF8.GetBytes("<html><body><p><b>message</b> <u>full authentication is required to access this resource</u></p></body></html>"));
                return;
            }
            var user = store.User(session.User);
            var account = store.Account(user);
            var agency = store.Agency((long)user["agencyId"]);
            var device = ids.Count > 0 ? store.State.Devices.FirstOrDefault(d => d.Id == ids[0]) : CurrentDevice(request, session);
            if (device == null && (ids.Count > 0 || route == "GET mobile/encryptionKeys" || route == "POST mobile/transactions/queue")) {
                Reply(response, 404, "text/plain", Encoding.UTF8.GetBytes("Unknown device"));
                return;
            }

            switch (route) {
                case "POST mobile/devices":
                    var info = JObject.Parse(ReadText(request));
                    var uniqueId = (string)info["uniqueId"];
                    if (string.IsNullOrEmpty(uniqueId)) {
                        Reply(response, 400, "text/plain", Encoding.UTF8.GetBytes("uniqueId is required"));
                        return;
                    }
                    device = store.State.Devices.FirstOrDefault(d => d.UniqueId == uniqueId);
                    if (device == null) {
                        device = new Device { Id = store.State.NextDeviceId++, UniqueId = uniqueId, Key = Store.NewKey() };
                        store.State.Devices.Add(device);
                    }
                    info.Remove("id");
                    info.Remove("base64EncryptionKey");
                    device.Info = info;
                    device.User = session.User;
                    session.DeviceId = device.Id;
                    Json(response, Success(DeviceJson(device)));
                    return;
                case "GET mobile/useragency":
                    Json(response, Success(user["agencyId"]));
                    return;
                case "GET mobile/encryptionKeys":
                    Json(response, Success(new JObject {
                        ["base64DeviceKey"] = device.Key,
                        ["base64AgencyKey"] = store.State.AgencyKeys[(string)user["agencyId"]],
                        ["base64GlobalKey"] = store.State.GlobalKey
                    }));
                    return;
                case "GET mobile/devices/#":
                    Json(response, Success(DeviceJson(device)));
                    return;
                case "PUT mobile/devices/#":
                    var update = JObject.Parse(ReadText(request));
                    update.Remove("id");
                    update.Remove("base64EncryptionKey");
                    device.Info.Merge(update);
                    Json(response, Success(null));
                    return;
                case "PUT mobile/devices/#/tasks":
                    var taskInfo = JObject.Parse(ReadText(request));
                    var forcedTasks = (taskInfo["forceTasks"] as JArray ?? new JArray()).Select(t => (string)t).ToList();
                    // tasks.json in the data folder (an array of task names) queues tasks for the next device that polls.
                    var queued = Path.Combine(store.DataDir, "tasks.json");
                    if (File.Exists(queued)) {
                        forcedTasks.AddRange(JArray.Parse(File.ReadAllText(queued)).Select(t => (string)t));
                        File.Delete(queued);
                    }
                    foreach (var forced in forcedTasks) {
                        if (!device.Tasks.Any(t => (string)t["taskEnum"] == forced && (string)t["status"] == Pending)) {
                            device.Tasks.Add(new JObject { ["taskId"] = store.State.NextTaskId++, ["taskEnum"] = forced, ["status"] = Pending });
                        }
                    }
                    var pending = device.Tasks.Where(t => (string)t["status"] == Pending).Select(t => t.DeepClone()).ToList();
                    Json(response, new JObject {
                        ["tasks"] = pending.Count > 0 ? new JArray(pending) : null,
                        ["secondsUntilNextRequest"] = Math.Max(1, (int)store.Config["secondsUntilNextRequest"])
                    });
                    return;
                case "PUT mobile/devices/#/tasks/#/status":
                    var task = device.Tasks.FirstOrDefault(t => (long)t["taskId"] == ids[1]);
                    if (task == null) {
                        Reply(response, 404, "text/plain", Encoding.UTF8.GetBytes("Unknown task"));
                        return;
                    }
                    var status = JObject.Parse(ReadText(request));
                    task["status"] = status["status"];
                    task["statusReason"] = status["statusReason"];
                    Json(response, Success(null));
                    return;
                case "POST mobile/devices/#/changequeue":
                    store.SaveUpload(device.Id, "changequeue", "changequeue.json", ReadBytes(request));
                    Json(response, Success(null));
                    return;
                case "POST mobile/devices/#/dbs":
                case "POST mobile/devices/#/logs":
                    var files = Store.ReadMultipart(request.ContentType, ReadBytes(request));
                    if (files.Count == 0) {
                        Reply(response, 400, "text/plain", Encoding.UTF8.GetBytes("No file part"));
                        return;
                    }
                    foreach (var file in files) {
                        store.SaveUpload(device.Id, segments[3], file.Key, file.Value);
                    }
                    Json(response, Success(null));
                    return;
                case "POST mobile/transactions/queue":
                    var body = ReadText(request);
                    var item = JObject.Parse(body);
                    var lastId = long.Parse(request.Headers[LastIdHeader] ?? (string)item["lastId"]);
                    // a repeat has the same address, last id and hash
                    var received = item["address"] + " " + lastId + "/" + (request.Headers[HashHeader] ?? (string)item["hash"]);
                    if (device.Received.Contains(received)) {
                        Reply(response, 409, "text/plain", Encoding.UTF8.GetBytes("Transaction already received"));
                        return;
                    }
                    device.Received.Add(received);
                    device.LastId = Math.Max(device.LastId, lastId);
                    store.SaveUpload(device.Id, "transactions", "transaction.json", Encoding.UTF8.GetBytes(body));
                    Json(response, Success(null));
                    return;
                case "POST mobile/password":
                    var change = JObject.Parse(ReadText(request));
                    var newPassword = (string)change["newPassword"];
                    if ((string)change["currentPassword"] != account.Password) {
                        Json(response, Error("The current password is not correct"));
                    }
                    else if (string.IsNullOrEmpty(newPassword)) {
                        Json(response, Error("The new password must not be empty"));
                    }
                    else {
                        account.Password = newPassword;
                        account.PasswordChanged = DateTime.UtcNow;
                        account.ResetToken = null;
                        Json(response, Success(null));
                    }
                    return;
                case "GET mobile/passwordExpires":
                    Json(response, Success((int)agency["passwordMaxAgeDays"] - (int)(DateTime.UtcNow - account.PasswordChanged).TotalDays));
                    return;
                case "GET mobile/header":
                    Json(response, Success(agency["header"]));
                    return;
                case "GET message/recent":
                    DateTime.TryParse(request.QueryString["afterDate"], CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var after);
                    var messages = (user["messages"] ?? new JArray()).Where(m => ((DateTime)m["sentDate"]).ToUniversalTime() > after);
                    Json(response, Success(new JArray(messages)));
                    return;
                case "GET mobile/databases/#/device":
                    Reply(response, 200, "application/zip", store.BuildDatabase("device", user, device));
                    return;
                case "GET mobile/databases/#/resource":
                    Reply(response, 200, "application/zip", store.BuildDatabase("resource", user, device));
                    return;
                case "GET mobile/databases/drugs":
                    Reply(response, 200, "application/zip", store.BuildDatabase("drugs", user, null));
                    return;
                case "GET mobile/software/UI/#":
                    var uiVersion = (string)store.Config["uiVersion"];
                    var partial = request.QueryString["current"] == uiVersion;
                    response.AppendHeader("X-BRAVOTRO-VERSION", uiVersion);
                    response.AppendHeader("X-BRAVOTRO-PARTIAL-INSTALL", partial ? "1" : "0");
                    Reply(response, 200, "application/zip", partial ? Store.Zip(new Dictionary<string, byte[]>()) : store.ZipFolder("ui"));
                    return;
                case "GET mobile/software/Executable/#":
                    var appVersion = (string)store.Config["appVersion"];
                    response.AppendHeader("X-BRAVOTRO-VERSION", appVersion);
                    Reply(response, 200, "application/vnd.android.package-archive",
                        Store.Zip(new Dictionary<string, byte[]> { ["version.txt"] = Encoding.UTF8.GetBytes(appVersion) }));
                    return;
                case "GET mobile/changesets/drugs":
                case "GET mobile/changesets/resource":
                    int.TryParse(request.QueryString["gt"], out var gt);
                    var limit = int.TryParse(request.QueryString["limit"], out var n) ? n : int.MaxValue;
                    Json(response, new JArray(store.Revisions(segments[2]).Where(r => r.Key > gt).Take(limit)
                        .Select(r => new JObject { ["rev"] = r.Key, ["changeTables"] = r.Value })));
                    return;
            }
            Reply(response, 404, "text/plain", Encoding.UTF8.GetBytes("Not found"));
        }

        static void Login(HttpListenerRequest request, HttpListenerResponse response) {
            var body = JObject.Parse(ReadText(request));
            var user = store.User((string)body["username"]);
            if (user == null || store.Account(user).Password != (string)body["password"]) {
                Json(response, Error("Invalid user name or password"));
                return;
            }
            var sid = Store.NewId();
            sessions[sid] = new Session { User = (string)user["userName"] };
            response.AppendHeader("Set-Cookie", "JSESSIONID=" + sid + "; Path=/; HttpOnly");
            Json(response, Success(null));
        }

        /// <summary>The JSESSIONID cookie from /mobilelogin (idle for less than sessionMinutes) or Basic auth.</summary>
        static Session Authenticate(HttpListenerRequest request) {
            var cookie = request.Cookies["JSESSIONID"];
            if (cookie != null && sessions.TryGetValue(cookie.Value, out var session)) {
                if (DateTime.UtcNow - session.LastUse < TimeSpan.FromMinutes((int)store.Config["sessionMinutes"])) {
                    session.LastUse = DateTime.UtcNow;
                    return session;
                }
                sessions.Remove(cookie.Value);
            }
            var auth = request.Headers["Authorization"];
            if (auth != null && auth.StartsWith("Basic ")) {
                var pair = Encoding.UTF8.GetString(Convert.FromBase64String(auth.Substring(6))).Split(new[] { ':' }, 2);
                var user = store.User(pair[0]);
                if (user != null && pair.Length == 2 && store.Account(user).Password == pair[1]) {
                    return new Session { User = (string)user["userName"] };
                }
            }
            return null;
        }

        /// <summary>The device named by the device header, else the one registered in this session, else the user's last one.</summary>
        static Device CurrentDevice(HttpListenerRequest request, Session session) {
            long.TryParse(request.Headers[DeviceHeader], out var id);
            return store.State.Devices.FirstOrDefault(d => d.Id == (id > 0 ? id : session.DeviceId))
                ?? store.State.Devices.LastOrDefault(d => d.User == session.User);
        }

        static long DeviceIdOf(HttpListenerRequest request) {
            var session = Authenticate(request);
            long.TryParse(request.Headers[DeviceHeader], out var id);
            return id > 0 || session == null ? id : CurrentDevice(request, session)?.Id ?? 0;
        }

        static JObject DeviceJson(Device device) {
            var json = (JObject)device.Info.DeepClone();
            json["id"] = device.Id;
            json["base64EncryptionKey"] = device.Key;
            return json;
        }

        static JObject Success(JToken data) {
            return new JObject { ["status"] = "success", ["data"] = data ?? JValue.CreateNull() };
        }

        static JObject Error(string message) {
            return new JObject { ["status"] = "error", ["data"] = JValue.CreateNull(), ["message"] = message };
        }

        static string ReadText(HttpListenerRequest request) {
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8)) {
                return reader.ReadToEnd();
            }
        }

        static byte[] ReadBytes(HttpListenerRequest request) {
            using (var buffer = new MemoryStream()) {
                request.InputStream.CopyTo(buffer);
                return buffer.ToArray();
            }
        }

        static void Json(HttpListenerResponse response, JToken json) {
            Reply(response, 200, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(json.ToString(Formatting.None)));
        }

        static void Reply(HttpListenerResponse response, int status, string contentType, byte[] body) {
            response.StatusCode = status;
            response.ContentType = contentType;
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
        }
    }
}
