/*
 * The application core that the host activity builds once. It creates and joins the parts nothing
 * else starts: the web content, the request router with its pre- and post-login handlers, the task
 * manager, the local databases with their keys and change tracker, and the logging hooks. It runs
 * the start-up, login (StartApplication) and logout sequences and carries the jobs the handlers and
 * tasks call: sending changes, downloads and updates, wipes, uploads and navigation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JalbeRel;
using Microsoft.Extensions.Logging;
using PocApplication.ChangeTracker;
using PocApplication.DataObjects;
using PocApplication.Rest;
using PocApplication.Serialization;
using PocApplication.Tasks;
using Preferences;
using SQLite2Json;
using Utilities;

namespace PocApplication
{
    public class PointOfCareApplication : IDisposable
    {
        private static readonly ILogger Log = Logging.CreateLogger<PointOfCareApplication>();

        /// <summary>
        /// The version a developer build carries; it skips the minimum-version check and updates.
        /// </summary>
        public const string VERSION_STRING_DEV = "0.0.0-dev";

        /// <summary>
        /// Key ids of the blobs in the local databases; 170 is the device's own (local) key.
        /// </summary>
        private const byte LOCAL_KEY = 170;
        private const byte DEVICE_KEY = 1;
        private const byte AGENCY_KEY = 2;
        private const byte GLOBAL_KEY = 3;
        private const string RESOURCE_DB = "resource";
        private const string DRUG_DB = "drugs";
        private const int CHANGE_SET_LIMIT = 100;

        /// <summary>
        /// The host program, set before the request handlers are built (they take it from here).
        /// </summary>
        public static IApplication application;

        /// <summary>
        /// Minutes of inactivity after which the page is told to lock; read from the device
        /// database at login.
        /// </summary>
        public static int SessionTimeoutMinutes { get; set; } = 15;

        private readonly IHtmlView view;
        private readonly IApplication app;
        private readonly ISQLite2JsonDbConnectionFactory dbFactory;
        private readonly bool flag;
        private readonly PocJSResourceRequestHandler requestHandler;
        private readonly Dictionary<ITask, Task<bool>> postponedTasks = new Dictionary<ITask, Task<bool>>();
        private readonly SemaphoreSlim sendSync = new SemaphoreSlim(1);
        private WebContent webContent;
        private SQLite2JsonDb db;
        private ITransactionTracker tracker;
        private string logoutMessage;

        internal TaskManager taskManager;

        public PointOfCareApplication(IHtmlView view, IApplication application, IEnvironment environment,
            ApplicationPreferences preferences, ISQLite2JsonDbConnectionFactory dbFactory, bool flag)
        {
            this.view = view;
            app = application;
            PointOfCareApplication.application = application;
            Environment = environment;
            this.dbFactory = dbFactory;
            this.flag = flag;

            PersistentDataValues = new PersistentData(preferences);
            Logging.LogLevel = () => PersistentDataValues.LogLevel;
            Logging.SendToServer = PocRestCalls.PutLog;
            PocHttpClientFactory.SetUniqueId(environment.UniqueIdentifier);

            Authenticator = new PocApplicationAuthenticator(PersistentDataValues, environment) { Environment = environment };
            PointOfCareCredentials.Instance.UsePin = PersistentDataValues.UsePin;

            webContent = CreateWebContent();

            requestHandler = new PocJSResourceRequestHandler(this);
            requestHandler.CreatePreLoginResourceHandlers();

            taskManager = new TaskManager(this);
            taskManager.UnfinishedTasksAvailable += OnUnfinishedTasksAvailable;

            view.HtmlFileName = webContent.LoginPagePath;
        }

        public IAuthenticator Authenticator { get; }

        public PersistentData PersistentDataValues { get; }

        public IEnvironment Environment { get; }

        public bool IsLocked { get; set; }

        public bool HasUiFiles => webContent.HasUserInterfaceFiles();

        public string DeviceDbPath => Path.Combine(UserDirectory, "device.sqlite");

        public string ResourceDbPath => Path.Combine(ServerDirectory(PersistentDataValues.ServerUrl), "resource.sqlite");

        public string DrugDbPath => Path.Combine(ServerDirectory(PersistentDataValues.ServerUrl), "drug.sqlite");

        /// <summary>
        /// The page's own preferences, one file per user and server.
        /// </summary>
        public string JavaScriptPreferencesPath => Path.Combine(UserDirectory, "preferences.json");

        private string UserDirectory => Path.Combine(ServerDirectory(PersistentDataValues.ServerUrl), SafeName(PersistentDataValues.UserName));

        private string ServerDirectory(string server) => Path.Combine(Environment.DataDirectory, "db", SafeName(server));

        private static string SafeName(string name) => new string((name ?? "").Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());

        /// <summary>
        /// Formed from the user's name and password and the device id; it encrypts the keys stored
        /// on the device.
        /// </summary>
        public static string GetEncryptedKeyPassphrase(string userName, string password, long deviceId)
        {
            return userName + ":" + password + ":" + deviceId;
        }

        /// <summary>
        /// Routes a request of the page. The result is URI-escaped, because the host pastes it into
        /// a quoted JavaScript string.
        /// </summary>
        public async Task<JavaScriptRequestResponse> HandleJavaScriptRequest(string resource, ResourceType type, string value = null)
        {
            JavaScriptRequestResponse response;
            try
            {
                response = await requestHandler.HandleJavaScriptRequest(resource, type, value);
            }
            catch (Exception e)
            {
                Log.Error("Request failed: " + type + " " + resource, e);
                response = new JavaScriptRequestResponse { Status = false, Result = new JSendError(e.Message).Serialize() };
            }
            response.Result = response.Result == null ? null : SerializationUtil.Escape(response.Result);
            return response;
        }

        /// <summary>
        /// Completes a login the handlers have checked: fetches what is missing or asked for, opens
        /// the databases, registers the post-login resources and shows the main page. Returns null
        /// on success, otherwise the message for the login page.
        /// </summary>
        public async Task<string> StartApplication(bool getNewUi = false, bool getNewDeviceDb = false, bool getNewResourceDb = false, bool getNewDrugDb = false)
        {
            // The PIN login of the login page arrives here without the offline login.
            if (!Authenticator.LoggedIn && !(Authenticator.TryLoginOffline() && Authenticator.DoLogin()))
            {
                return Authenticator.FailureMessage ?? "User has not been authenticated";
            }
            CloseSession();
            Directory.CreateDirectory(UserDirectory);
            if (PersistentDataValues.ChangeViewsDirectory)
            {
                await webContent.UseUserWebContent(PersistentDataValues.NonDefaultViewsDirectory);
            }
            else
            {
                webContent.UseStandardWebContent();
            }

            var creds = PointOfCareCredentials.Instance;
            var force = new List<string>();
            if (getNewUi || !HasUiFiles) force.Add("DOWNLOAD_UI_FILES");
            if (getNewDeviceDb || !File.Exists(DeviceDbPath)) force.Add("DOWNLOAD_DEVICE_DB");
            if (getNewResourceDb || !File.Exists(ResourceDbPath)) force.Add("DOWNLOAD_RESOURCE_DB");
            if (getNewDrugDb || !File.Exists(DrugDbPath)) force.Add("DOWNLOAD_REFERENCE_DB");
            if (force.Count > 0)
            {
                if (!Authenticator.LoggedInOnline)
                {
                    // Downloads need a server session; DoLogin restores the credentials either way.
                    Authenticator.TryLoginOnline();
                    Authenticator.DoLogin();
                }
                var info = await CreateDeviceTaskInfo();
                info.ForceTasks = force.ToArray();
                try
                {
                    await taskManager.CheckAndExecuteTasks(info, true, creds.IsTrainingUser);
                }
                catch (Exception e)
                {
                    Log.Warn("Unable to download " + string.Join(", ", force), e);
                }
            }
            if (!HasUiFiles)
            {
                return "The user interface files are missing. Please connect to the server and log in again.";
            }
            if (!File.Exists(DeviceDbPath))
            {
                return "The device database is missing. Please connect to the server and log in again.";
            }

            var newDb = new SQLite2JsonDb(dbFactory, DeviceDbPath);
            try
            {
                await newDb.AddEncryptionKey(LOCAL_KEY, creds.DeviceUniqueEncryptionKey);
                await newDb.AddEncryptionKey(DEVICE_KEY, creds.DeviceEncryptionKey);
                await newDb.AddEncryptionKey(AGENCY_KEY, creds.AgencyEncryptionKey);
                await newDb.AddEncryptionKey(GLOBAL_KEY, creds.GlobalEncryptionKey);
                if (File.Exists(ResourceDbPath)) await newDb.AttachDatabase(ResourceDbPath, RESOURCE_DB);
                if (File.Exists(DrugDbPath)) await newDb.AttachDatabase(DrugDbPath, DRUG_DB);
                var newTracker = new SQLite2JsonTransactionTracker(UserDirectory, newDb, creds.DeviceUniqueEncryptionKey);
                newDb.TransactionTracker = newTracker;

                var userId = await newDb.QueryUserIdByUserName(creds.UserName);
                if (userId < 1)
                {
                    newDb.Dispose();
                    return "User " + creds.UserName + " is not in the device database";
                }
                var personId = await newDb.QueryPersonIdByUserId(userId);
                creds.UserId = userId;
                creds.PersonId = personId;
                PersistentDataValues.UserId = userId;
                creds.IsTrainingUser = await newDb.QueryUserTrainingPermission();
                if (int.TryParse(await newDb.QuerySessionTimeout(), out var timeout))
                {
                    SessionTimeoutMinutes = timeout;
                }

                db = newDb;
                tracker = newTracker;
                requestHandler.CreatePostLoginResourceHandlers(newDb, newTracker, webContent.XmlApiDefinitionPath,
                    webContent.XmlEntitiesDefinitionPath, userId, personId);
            }
            catch (Exception e)
            {
                Log.Error("Unable to start the application", e);
                CloseSession();
                newDb.Dispose();
                return "The software has encountered an unexpected error during startup";
            }
            if (db != newDb)
            {
                // The definitions' minimum version logged the user out.
                return logoutMessage;
            }

            IsLocked = false;
            NavigateToMainPage();
            return null;
        }

        public void Logout(bool navigateToLogin, string message)
        {
            Log.Info("Logging out" + (message == null ? "" : ": " + message));
            logoutMessage = message;
            Authenticator.Logout();
            CloseSession();
            lock (postponedTasks)
            {
                postponedTasks.Clear();
            }
            IsLocked = false;
            if (navigateToLogin)
            {
                NavigateToLoginPage(message, false, false);
            }
        }

        /// <summary>
        /// Leaves only the pre-login resources registered and closes the databases.
        /// </summary>
        private void CloseSession()
        {
            requestHandler.ClearResourceHandlers();
            requestHandler.CreatePreLoginResourceHandlers();
            var closing = db;
            db = null;
            tracker = null;
            closing?.Dispose();
        }

        public Task Update()
        {
            app.Update();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Sends the recorded changes in order until none is left or one fails. A conflict means
        /// the server already has the change.
        /// </summary>
        public async Task SendChanges()
        {
            await sendSync.WaitAsync();
            try
            {
                for (var change = tracker == null ? null : await tracker.NextChange(); change != null; change = await tracker.NextChange())
                {
                    var item = new UpdateTransactionQueueItem { Address = change.Url, Value = change.Json, LastId = change.LastId ?? -1, Hash = change.Hash };
                    try
                    {
                        await PocRestCalls.ProcessChange(item, change.IsBeta);
                    }
                    catch (ConflictException e)
                    {
                        Log.Warn("The server already has the change " + change.Hash, e);
                    }
                    await tracker.LastChangeProcessed();
                }
            }
            catch (Exception e)
            {
                Log.Warn("Unable to send the changes", e);
            }
            finally
            {
                sendSync.Release();
            }
        }

        public void NetworkAvailabilityChanged(bool online)
        {
            PublishToJavaScript("networkAvailabilityChanged", online ? "true" : "false");
            if (online)
            {
                _ = SendChanges();
            }
        }

        /// <summary>
        /// Without an open session, the last user's change queue beside the device database answers.
        /// </summary>
        public async Task<int> ChangeCount()
        {
            var current = tracker;
            if (current != null) return await current.Count();
            return !File.Exists(Path.Combine(UserDirectory, SQLite2JsonTransactionTracker.CHANGE_DB_FILENAME)) ? 0
                : await QueryDeviceDbFile(fileDb => new SQLite2JsonTransactionTracker(UserDirectory, fileDb, null).Count(), 0);
        }

        public async Task<string> ChangeJson()
        {
            var current = tracker;
            return current == null ? null : await current.GetJson();
        }

        public Task<DeviceTaskInfo> CreateDeviceTaskInfo()
        {
            return Task.FromResult(new DeviceTaskInfo
            {
                ApplicationVersion = VersionInfo.Version,
                UiSoftwareVersion = PersistentDataValues.UiSoftwareVersion,
                LastDeviceDbSyncTime = PersistentDataValues.LastDeviceDbSyncTime,
                LastResourceDbSyncTime = PersistentDataValues.LastResourceDbSyncTime,
                LastDrugDbSyncTime = PersistentDataValues.LastDrugDbSyncTime
            });
        }

        public async Task<bool> DbExistsAndHasUser()
        {
            var current = db;
            if (current == null) return await QueryDeviceDbFile(async fileDb => await fileDb.QueryUserIdByUserName(PointOfCareCredentials.Instance.UserName) > 0, false);
            return File.Exists(DeviceDbPath) && await current.QueryUserIdByUserName(PointOfCareCredentials.Instance.UserName) > 0;
        }

        /// <summary>
        /// Answers from the device database file while no session has it open.
        /// </summary>
        private async Task<T> QueryDeviceDbFile<T>(Func<SQLite2JsonDb, Task<T>> query, T missing)
        {
            if (!File.Exists(DeviceDbPath)) return missing;
            using (var fileDb = new SQLite2JsonDb(dbFactory, DeviceDbPath))
            {
                return await query(fileDb);
            }
        }

        /// <summary>
        /// Finishes the tasks the user postponed, in the order they arrived.
        /// </summary>
        public async Task DoPostponedTasks()
        {
            List<KeyValuePair<ITask, Task<bool>>> tasks;
            lock (postponedTasks)
            {
                tasks = postponedTasks.ToList();
                postponedTasks.Clear();
            }
            foreach (var task in tasks)
            {
                await task.Key.Finish(task.Value, EditMode.Instance.GetCancellationToken());
            }
        }

        /// <summary>
        /// Uploads are done once started and finish at once; the rest wait for the user.
        /// </summary>
        private void OnUnfinishedTasksAvailable(object sender, UnfinishedTasksAvailableEventArgs e)
        {
            var waiting = false;
            lock (postponedTasks)
            {
                foreach (var task in e.Tasks)
                {
                    if (task.Key.EnumName.StartsWith("UPLOAD_"))
                    {
                        _ = task.Key.Finish(task.Value, CancellationToken.None);
                        continue;
                    }
                    postponedTasks[task.Key] = task.Value;
                    waiting = true;
                }
            }
            if (waiting)
            {
                PublishToJavaScript("updatesAvailable");
            }
        }

        public void NavigateToMainPage()
        {
            view.HtmlFileName = webContent.MainPagePath;
        }

        public void NavigateToUpdate(string version)
        {
            view.HtmlFileName = webContent.UpdatePagePath + "?version=" + SerializationUtil.Escape(version);
        }

        /// <summary>
        /// Shows the login page; the message and the offline-PIN and create-PIN modes reach it in
        /// the query string.
        /// </summary>
        public void NavigateToLoginPage(string message, bool offline, bool setPin)
        {
            var query = new List<string>();
            if (message != null) query.Add("message=" + SerializationUtil.Escape(message));
            if (offline) query.Add("offline=true");
            if (setPin) query.Add("setpin=true");
            view.HtmlFileName = webContent.LoginPagePath + (query.Count > 0 ? "?" + string.Join("&", query) : "");
        }

        public void PublishToJavaScript(string name, params string[] args)
        {
            view.PublishToJavaScript(name, args);
        }

        /// <summary>
        /// Logs out and deletes the databases, the downloaded UI, installer and temporary files and
        /// all settings, then restores the bundled pages.
        /// </summary>
        public void WipeApplicationData()
        {
            Logout(false, null);
            DeleteDirectory(Path.Combine(Environment.DataDirectory, "db"));
            DeleteDirectory(Path.Combine(Environment.DataDirectory, "update"));
            DeleteDirectory(Environment.TempDirectory);
            Directory.CreateDirectory(Environment.TempDirectory);
            webContent.WebContentChanged -= OnWebContentChanged;
            webContent.Detach();
            DeleteDirectory(webContent.DefaultWebContentDirectory);
            PersistentDataValues.Clear();
            PointOfCareCredentials.Instance.UsePin = false;
            webContent = CreateWebContent();
            NavigateToLoginPage(null, false, false);
        }

        /// <summary>
        /// Deletes the server's databases and UI files, so the next login fetches them again.
        /// </summary>
        public void RefreshData(string server)
        {
            if (string.IsNullOrEmpty(server)) return;
            DeleteServerFiles(server, "device.sqlite", "resource.sqlite", "drug.sqlite");
            var host = new Uri(server).Host;
            DeleteDirectory(Path.Combine(webContent.DefaultWebContentDirectory, host.EndsWith(".app") ? host.Substring(0, host.Length - 4) : host));
        }

        public void WipeDeviceDb(string server)
        {
            DeleteServerFiles(server, "device.sqlite");
        }

        public void WipeAgencyDb(string server)
        {
            DeleteServerFiles(server, "resource.sqlite");
        }

        /// <summary>
        /// An empty server names no server's folder, so nothing is removed.
        /// </summary>
        private void DeleteServerFiles(string server, params string[] names)
        {
            if (string.IsNullOrEmpty(server)) return;
            if (db != null && server == PersistentDataValues.ServerUrl)
            {
                Logout(true, null);
            }
            var dir = ServerDirectory(server);
            if (Directory.Exists(dir))
            {
                foreach (var file in names.SelectMany(name => Directory.GetFiles(dir, name, SearchOption.AllDirectories)))
                {
                    File.Delete(file);
                }
            }
        }

        private static void DeleteDirectory(string dir)
        {
            if (Directory.Exists(dir))
            {
                Directory.Delete(dir, true);
            }
        }

        internal Task<string> StartUpdateAndroid(CancellationToken cancel)
        {
            return DownloadExecutable("BravoTroMobile.apk", cancel);
        }

        internal Task<string> StartUpdateWindows(CancellationToken cancel)
        {
            return DownloadExecutable("BravoTroMobile.exe", cancel);
        }

        private Task<string> DownloadExecutable(string fileName, CancellationToken cancel)
        {
            var dir = Path.Combine(Environment.DataDirectory, "update");
            Directory.CreateDirectory(dir);
            return PocRestCalls.GetExecutableFile(Path.Combine(dir, fileName), VersionInfo.Version, cancel, null, null, OnDownloadProgress, null);
        }

        internal Task<Task<bool>> StartUpdateDeviceDb(CancellationToken cancel)
        {
            return StartUpdateDb(DeviceDbPath, zip => PocRestCalls.GetDeviceDatabaseFile(zip, cancel, null, null, OnDownloadProgress, null),
                () => PersistentDataValues.LastDeviceDbSyncTime = DateTime.UtcNow);
        }

        /// <summary>
        /// A database open in the session takes the server's change sets unless the whole file is
        /// asked for; otherwise the whole file is downloaded.
        /// </summary>
        internal Task<Task<bool>> StartUpdateReferenceDb(bool wholeFile, CancellationToken cancel)
        {
            if (!wholeFile && db != null && db.IsAttached(DRUG_DB))
            {
                return StartApplyChangeSets(DRUG_DB, PocRestCalls.GetDrugChangeSet, () => PersistentDataValues.LastDrugDbSyncTime = DateTime.UtcNow);
            }
            return StartUpdateDb(DrugDbPath, zip => PocRestCalls.GetDrugDatabaseFile(zip, cancel, null, null, OnDownloadProgress, null),
                () => PersistentDataValues.LastDrugDbSyncTime = DateTime.UtcNow);
        }

        internal Task<Task<bool>> StartUpdateResourceDb(bool wholeFile, CancellationToken cancel)
        {
            if (!wholeFile && db != null && db.IsAttached(RESOURCE_DB))
            {
                return StartApplyChangeSets(RESOURCE_DB, PocRestCalls.GetResourceChangeSet, () => PersistentDataValues.LastResourceDbSyncTime = DateTime.UtcNow);
            }
            return StartUpdateDb(ResourceDbPath, zip => PocRestCalls.GetResourceDatabaseFile(zip, cancel, null, null, OnDownloadProgress, null),
                () => PersistentDataValues.LastResourceDbSyncTime = DateTime.UtcNow);
        }

        /// <summary>
        /// Downloads the zipped database beside its path; the returned task is cold and swaps the
        /// file in when started (through the open database when there is one).
        /// </summary>
        private async Task<Task<bool>> StartUpdateDb(string path, Func<string, Task<bool>> download, Action synced)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var zip = path + ".zip";
            if (!await download(zip))
            {
                return Task.FromResult(false);
            }
            return new Task<bool>(() =>
            {
                UpdateUtilities.UpdateDatabase(zip, path, db).Wait();
                File.Delete(zip);
                synced();
                return true;
            });
        }

        /// <summary>
        /// Fetches the change sets after the database's user_version, a page at a time; the
        /// returned task is cold and applies them in order when started, each in its own
        /// transaction that also advances user_version.
        /// </summary>
        private async Task<Task<bool>> StartApplyChangeSets(string dbName, Func<int, int, Task<string>> getChangeSet, Action synced)
        {
            var current = db;
            var changes = new List<Change>();
            var revision = (int)await current.GetVersion(dbName);
            for (List<Change> page; (page = ChangeSetUtilities.ParseChangeSetJson(await getChangeSet(revision, CHANGE_SET_LIMIT))).Count > 0; revision = page.Last().Rev)
            {
                changes.AddRange(page);
            }
            return new Task<bool>(() =>
            {
                foreach (var change in changes)
                {
                    change.Execute(current, dbName).Wait();
                }
                synced();
                return true;
            });
        }

        internal async Task<Task<bool>> StartUpdateUiSoftware(CancellationToken cancel)
        {
            var zip = Path.Combine(Environment.TempDirectory, "ui.zip");
            // Without UI files (deleted by a wipe) the whole set is asked for.
            var result = await PocRestCalls.GetUiFile(zip, HasUiFiles ? PersistentDataValues.UiSoftwareVersion : null, cancel, null, null, OnDownloadProgress, null);
            if (result == null)
            {
                return Task.FromResult(false);
            }
            return new Task<bool>(() =>
            {
                webContent.UpdateWebContent(zip, result.Item2).Wait();
                PersistentDataValues.UiSoftwareVersion = result.Item1;
                PersistentDataValues.UiInstallDate = DateTime.UtcNow;
                return true;
            });
        }

        private void OnDownloadProgress(object sender, DownloadProgressEventArgs e)
        {
            PublishToJavaScript(((IFileDownloader)sender).Name, e.ProgressPercentage.ToString());
        }

        public async Task UpdateDeviceOnServer()
        {
            var device = await PocRestCalls.GetDevice();
            device.OsVersion = Environment.OsVersion;
            device.SystemInfo = Environment.SystemInfo;
            device.Name = Environment.Name;
            device.Model = Environment.Model;
            await PocRestCalls.PutDevice(device);
        }

        public async Task<bool> UploadLogs()
        {
            try
            {
                await PocRestCalls.PostDeviceLog(app.LogPath);
                PersistentDataValues.LastLogUploadTime = DateTime.UtcNow;
                return true;
            }
            catch (Exception e)
            {
                Log.Warn("Unable to upload the log", e);
                return false;
            }
        }

        /// <summary>
        /// Zips the log folder with a note of the message, the version and the device.
        /// </summary>
        public void CreateDebugZipFile(string zipPath, string message)
        {
            using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            {
                var logDir = Path.Combine(Environment.DataDirectory, "log");
                foreach (var log in Directory.Exists(logDir) ? Directory.GetFiles(logDir) : new string[0])
                {
                    using (var source = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (var entry = zip.CreateEntry("log/" + Path.GetFileName(log)).Open())
                    {
                        source.CopyTo(entry);
                    }
                }
                using (var writer = new StreamWriter(zip.CreateEntry("info.txt").Open()))
                {
                    writer.WriteLine("Message: " + message);
                    writer.WriteLine("Version: " + VersionInfo.Version + " " + VersionInfo.BuildTime);
                    writer.WriteLine("Server: " + PointOfCareCredentials.Instance.ServerAddress + " User: " + PointOfCareCredentials.Instance.UserName);
                    writer.WriteLine(Environment.SystemInfo);
                }
            }
        }

        private WebContent CreateWebContent()
        {
            var content = new WebContent(Environment.DataDirectory, Environment.DefaultContentZipPath, Environment.Platform);
            content.WebContentChanged += OnWebContentChanged;
            return content;
        }

        /// <summary>
        /// New UI files may bring new definitions, so a running session reloads them.
        /// </summary>
        private async void OnWebContentChanged(object sender, WebContentChangedEventArgs e)
        {
            app.ClearCache();
            if (db == null)
            {
                return;
            }
            try
            {
                await requestHandler.ReloadDefinitionFiles(webContent.XmlApiDefinitionPath, webContent.XmlEntitiesDefinitionPath);
            }
            catch (Exception ex)
            {
                Log.Error("Unable to reload the definitions", ex);
            }
        }

        public void Dispose()
        {
            taskManager.UnfinishedTasksAvailable -= OnUnfinishedTasksAvailable;
            taskManager.Dispose();
            webContent.WebContentChanged -= OnWebContentChanged;
            webContent.Detach();
            requestHandler.Dispose();
            db?.Dispose();
            db = null;
            tracker = null;
            Logging.SendToServer = null;
            Logging.LogLevel = null;
        }
    }
}
