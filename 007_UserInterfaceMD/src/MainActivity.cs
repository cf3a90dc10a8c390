/*
 * Hosts the app's single screen: a WebView that shows bundled HTML pages, and a
 * PointOfCareApplication that answers their requests. OnCreate creates the working directories,
 * copies the HTML zip asset out of the package, sets up Serilog, configures the WebView with its
 * two clients and a ScriptingObject bridge, and then creates the application object. Navigation
 * goes through HtmlFileName, which sets requestedUrl, while the view client's load-finished event
 * sets currentUrl. CallJavaScript waits until these two agree before it runs script. The lifecycle
 * overrides register the network receiver, measure how long the activity was paused, and log out
 * on destroy.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Net;
using Android.OS;
using Android.Print;
using Android.Runtime;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using JalbeRel;
using Java.Interop;
using Microsoft.Extensions.Logging;
using Mono.Data.Sqlite;
using PocApplication;
using PocApplication.Serialization;
using Preferences;
using Serilog;
using Serilog.Events;
using Serilog.Extensions.Logging;
using Serilog.Sinks.File;
using SQLite2Json;
using SQLite2JsonAndroid;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Utilities;

namespace UserInterface.MD {
    /// <summary>
    /// SingleTask launch mode with retained task state keeps a single instance. Listing
    /// orientation, screen size, keyboard and navigation in ConfigurationChanges means those
    /// changes don't recreate the activity, so the WebView and the application object survive them.
    /// </summary>
    [Activity(Label = "HW Mobile", MainLauncher = true, HardwareAccelerated = true, LaunchMode = LaunchMode.SingleTask, TaskAffinity = "", AlwaysRetainTaskState = true, StateNotNeeded = false, ScreenOrientation = ScreenOrientation.Landscape, ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize | ConfigChanges.Keyboard | ConfigChanges.KeyboardHidden | ConfigChanges.Navigation)]
    public class MainActivity : Activity, IHtmlView, IApplication {
        /// <summary>
        /// Runs once before the class is first used, so SQLite connections opened afterwards use
        /// serialized threading mode and can be shared across threads.
        /// </summary>
        static MainActivity() {
            SqliteConnection.SetConfig(SQLiteConfig.Serialized);
        }

        Microsoft.Extensions.Logging.ILogger Log = JalbeRel.Logging.CreateLogger<MainActivity>();

        private const string PREFERENCES_FILE = "preferences.json";
        private WebView webView = null;
        private LocalWebViewClient webViewClient = null;
        private LocalWebChromeClient webChromeClient = null;
        private IEnvironment environment = null;
        private PointOfCareApplication application = null;
        private Bundle webViewState = null;
        private Context context;
        private bool lastNetworkAvailableState = false;
        private string currentAddress = null;
        /// <summary>
        /// Both URLs are volatile because they are written by navigation and page callbacks and
        /// read in CallJavaScript's wait loop on other threads.
        /// </summary>
        private volatile string currentUrl = "";
        private volatile string requestedUrl = "";

        internal string JsReturnValue { get; set; }
        internal object JsReturnValueLock = new object();

        /// <summary>
        /// The accessors store nothing, so adding or removing a handler has no effect.
        /// </summary>
        public event SecureAuthEventHandler SecureAuthEvent {
            add {
            }
            remove {
            }
        }

        /// <summary>
        /// Returns the most recently written file in the log folder. Serilog's daily rolling
        /// inserts the date before the extension, which the wildcard matches. First throws if no
        /// log file exists yet.
        /// </summary>
        public string LogPath {
            get {
                DirectoryInfo d = new DirectoryInfo(Path.Combine(environment.DataDirectory, "log"));
                return d.GetFiles("BravoTroMobile_*.log").OrderByDescending(x => x.LastWriteTime).First().FullName;
            }
        }

        /// <summary>
        /// Reports success at once without registering anything.
        /// </summary>
        public Task<bool> RegisterForPushNotifications() {
            return Task.FromResult(true);
        }

        /// <summary>
        /// True when the manufacturer matches a fixed name, compared in lower case, or when the
        /// package manager reports a fixed installer package name. A null installer gives false.
        /// </summary>
        public bool IsKindle {
            get {
                if (Build.Manufacturer.ToLower().Equals("amazon")) return true;
                Application a = this.Application;
                string installedFrom = a.PackageManager.GetInstallSourceInfo(a.PackageName).InstallingPackageName;
                return installedFrom != null && installedFrom.ToLower().Equals("com.amazon.venezia");
            }
        }

        NetworkChangeBroadcastReceiver ncReceiver = new NetworkChangeBroadcastReceiver();

        /// <summary>
        /// Forwards only real changes: if the last state was false and the device is now online,
        /// the state becomes true and the application is told true. Repeated broadcasts with no
        /// change are dropped. IsOnline reads the current state on each call.
        /// </summary>
        internal void NetworkAvailabilityChanged() {
            if (lastNetworkAvailableState != IsOnline()) {
                lastNetworkAvailableState = IsOnline();
                application.NetworkAvailabilityChanged(IsOnline());
            }
        }

        protected override void OnCreate(Bundle savedInstanceState) {
            base.OnCreate(savedInstanceState);

            // Seeded before any broadcast arrives, so a first broadcast that reports the same
            // state does not notify the application.
            lastNetworkAvailableState = IsOnline();
            context = this.ApplicationContext;

            // not showing the title bar saves about an inch of screen on a 5.5 inch phone.
            RequestWindowFeature(WindowFeatures.NoTitle);

            SetContentView(Resource.Layout.main);

            environment = new AndroidEnvironment(Resources, ContentResolver, IsKindle);

            // Each working directory is created if missing, including the log folder, before
            // logging is configured below.
            if (!Directory.Exists(environment.DataDirectory)) {
                CreateDirectory(environment.DataDirectory);
            }
            if (!Directory.Exists(environment.TempDirectory)) {
                CreateDirectory(environment.TempDirectory);
            }
            if (!Directory.Exists(Path.GetDirectoryName(environment.DefaultContentZipPath))) {
                CreateDirectory(Path.GetDirectoryName(environment.DefaultContentZipPath));
            }
            if (!Directory.Exists(Path.Combine(environment.DataDirectory, "log"))) {
                CreateDirectory(Path.Combine(environment.DataDirectory, "log"));
            }

            String contentZipDestination = environment.DefaultContentZipPath;
            // The Html.zip asset is copied on every launch and replaces any earlier copy at the
            // default content path.
            CopyAsset("Html.zip", contentZipDestination);

            // Information and above go both to the Android log and to a buffered file that is
            // flushed every six seconds, rolls daily, is limited to 1 GB per file and keeps seven
            // files.
            var levelSwitch = new Serilog.Core.LoggingLevelSwitch(Serilog.Events.LogEventLevel.Information);
            Serilog.Log.Logger = new LoggerConfiguration()
                .MinimumLevel.ControlledBy(levelSwitch)
                .Enrich.FromLogContext()
                .WriteTo.AndroidLog(outputTemplate: "[{Level}] {Message:l}{NewLine:l}{Exception:l}")
                .WriteTo.File(environment.DataDirectory + "/log/BravoTroMobile_.log",
                    outputTemplate: "{Timestamp:MM/dd HH:mm:ss.fff} {Level:u1} {Message:l}{NewLine}{Exception}",
                    buffered: true,
                    flushToDiskInterval: TimeSpan.FromSeconds(6),
                    rollingInterval: RollingInterval.Day,
                    fileSizeLimitBytes: 1073741824, // 1GB
                    retainedFileCountLimit: 7
                   )
                .CreateLogger();

            // Passing null makes the provider use the static Serilog.Log.Logger assigned just
            // above, so this call must come after it. False leaves that logger undisposed by the
            // factory.
            JalbeRel.Logging.LoggerFactory.AddSerilog(null, false);

            string preferencesPath = Path.Combine(environment.DataDirectory, PREFERENCES_FILE);
            ApplicationPreferences preferences = new ApplicationPreferences(preferencesPath);

            webView = FindViewById(Resource.Id.webview) as WebView;
            // File access and universal access from file URLs let the local pages load one
            // another. NoCache together with ClearCache(true) makes pages come from their files
            // rather than from a stored copy.
            webView.Settings.AllowFileAccessFromFileURLs = true;
            webView.Settings.JavaScriptEnabled = true;
            webView.Settings.AllowFileAccess = true;
            webView.Settings.AllowContentAccess = true;
            webView.Settings.AllowUniversalAccessFromFileURLs = true;
            webView.Settings.LoadWithOverviewMode = true;
            webView.Settings.UseWideViewPort = false;
            webView.Settings.CacheMode = CacheModes.NoCache;
            webView.ClearCache(true);
            webViewClient = new LocalWebViewClient(this);
            // The handler is attached before the client is set, so even the first page load
            // updates currentUrl.
            webViewClient.LoadFinishedHandler += new LoadFinished(webViewClient_LoadFinishedHandler);
            webView.SetWebViewClient(webViewClient);
            webChromeClient = new LocalWebChromeClient(this);
            webView.SetWebChromeClient(webChromeClient);
            // Remote debugging of web contents is turned on only for debuggable builds, and the
            // view is moved to a hardware layer.
            if ((int)Build.VERSION.SdkInt >= 19) {
                WebView.SetWebContentsDebuggingEnabled((ApplicationInfo.Flags & ApplicationInfoFlags.Debuggable) != 0);
                webView.SetLayerType(LayerType.Hardware, null);
            }
            ScriptingObject scriptingObject = new ScriptingObject(this);
            // Page script sees this bridge as window.external, and its methods call back into this
            // activity.
            webView.AddJavascriptInterface(scriptingObject, "external");

            webView.RequestFocus(FocusSearchDirection.Down);

            AndroidSQLite2JsonDbConnectionFactory jsonDb = new AndroidSQLite2JsonDbConnectionFactory();

            // The activity is passed twice, once as the HTML view and once as the host. The
            // application is created only after the WebView and logging are ready.
            application = new PointOfCareApplication(this, this, environment, preferences, jsonDb, false);

            Log.Info("Application created");
            Log.Info("WebView info" + webView.Settings.UserAgentString);
        }

        /// <summary>
        /// Runs when any page finishes. Storing its URL releases CallJavaScript calls that are
        /// waiting for the requested page.
        /// </summary>
        void webViewClient_LoadFinishedHandler(string url) {

            Log.Info("Load Finished Handler: Finished " + url);
            currentUrl = url;
        }

        /// <summary>
        /// Builds a publish call with every argument in single quotes, inserted as-is. For example,
        /// name printFinished with no args gives HW.Comm.publish('printFinished'), and name x with
        /// args a and b gives HW.Comm.publish('x', 'a', 'b').
        /// </summary>
        public void PublishToJavaScript(string name, params string[] args) {
            string js;
            if (args == null || args.Length < 1) {
                js = "HW.Comm.publish('" + name + "')";
            } else {
                js = "HW.Comm.publish('" + name + "', '" + string.Join("', '", args) + "')";
            }
            CallJavaScript(js);
        }

        /// <summary>
        /// Executes javascript in the web view.
        /// </summary>
        internal void CallJavaScript(string js) {

            // this will make sure we don't execute javascript when the browser is navigating.
            while (!currentUrl.Contains(requestedUrl)) {
                Thread.Sleep(50);
            }
            RunOnUiThread(() => {
                // WebView script must run on the UI thread. No result callback is given, so any
                // return value is discarded.
                webView.EvaluateJavascript(js, null);
            });
        }

        internal async Task<JavaScriptRequestResponse> HandleResource(string resource, ResourceType type, string value = null) {
            return await application.HandleJavaScriptRequest(resource, type, value);
        }

        public string AppTitle {
            set {
                // The title change is posted to the UI thread, so the setter can be called from
                // any thread.
                RunOnUiThread(() => {
                    Title = value;
                });
            }
        }

        public string HtmlFileName {
            set {
                string wsLocation = "file:///" + value;
                requestedUrl = value;
                Log.Info("Navigating to: " + wsLocation);
                // Setting the same address again reloads the page instead of loading it, and a new
                // address is remembered before its load is queued.
                if (wsLocation != currentAddress) {
                    currentAddress = wsLocation;
                    RunOnUiThread(() => {
                        webView.LoadUrl(wsLocation);
                    });
                } else {
                    RunOnUiThread(() => {
                        webView.Reload();
                    });
                }
            }
        }

        public void ClearCache() {
            RunOnUiThread(() => {
                webView.ClearCache(true);
            });
        }

        /// <summary>
        /// Online means there is an active network whose capabilities include Wi-Fi, cellular or
        /// Ethernet transport. No active network, missing capabilities or any other transport gives
        /// false.
        /// </summary>
        public bool IsOnline() {
            var cm = GetSystemService(ConnectivityService) as ConnectivityManager;
            var n = cm.ActiveNetwork;
            if (n == null) return false;
            var nc = cm.GetNetworkCapabilities(n);
            if (nc == null) return false;
            return (nc.HasTransport(TransportType.Wifi) || nc.HasTransport(TransportType.Cellular) || nc.HasTransport(TransportType.Ethernet));
        }

        public void Quit() {
            Finish();
        }

        internal void Logout() {
            application.Logout(true, null);
        }

        public void Print(byte[] pdf) {
            Log.Info("Printing...");
            // The temp file name comes from the current file time, so each print gets its own
            // file. The adaptor then serves that file to the print service.
            string filePath = Path.Combine(environment.TempDirectory, DateTime.Now.ToFileTime().ToString() + ".pdf");
            File.WriteAllBytes(filePath, pdf);
            var adaptor = new PdfPrintAdaptor(filePath, this);
            var attributes = new PrintAttributes.Builder().Build();
            Android.Print.PrintJob printJob = null;
            RunOnUiThread(() => {
                var printManager = GetSystemService(Context.PrintService) as PrintManager;
                var jobName = "BravoTro Mobile";
                // printJob is assigned inside this UI-thread callback, so the polling task below
                // sees null until the callback has run.
                printJob = printManager.Print(jobName, adaptor, attributes);
            });
            // Checks once a second, 90 times in all (i goes from 0 to 89). As soon as the job is
            // cancelled, completed, failed or queued, the page gets printFinished. If none of
            // these states is seen in that time, nothing is published.
            Task.Run(async () => {
                int i = 0;
                while (i++ < 90) {
                    if (printJob != null) {
                        if (printJob.IsCancelled || printJob.IsCompleted || printJob.IsFailed || printJob.IsQueued) {
                            PublishToJavaScript("printFinished");
                            break;
                        }
                    }
                    await Task.Delay(1000);
                }
            });
        }


        /// <summary>
        /// Prints what the WebView currently shows through its own print adapter and reports back
        /// with the same 90-second polling as the PDF overload.
        /// </summary>
        public void Print() {
            Log.Info("Printing...");
            Android.Print.PrintJob printJob = null;
            RunOnUiThread(() => {
                var printManager = GetSystemService(Context.PrintService) as PrintManager;
                var jobName = "BravoTro Mobile";
                PrintDocumentAdapter adapter = webView.CreatePrintDocumentAdapter(jobName);
                var attributes = new PrintAttributes.Builder().Build();
                printJob = printManager.Print(jobName, adapter, attributes);
            });
            Task.Run(async () => {
                int i = 0;
                while (i++ < 90) {
                    if (printJob != null) {
                        if (printJob.IsCancelled || printJob.IsCompleted || printJob.IsFailed || printJob.IsQueued) {
                            PublishToJavaScript("printFinished");
                            break;
                        }
                    }
                    await Task.Delay(1000);
                }
            });
        }

        protected override void OnSaveInstanceState(Bundle outState) {
            base.OnSaveInstanceState(outState);
            // The WebView's history and state are stored in the same bundle as the activity's, and
            // OnRestoreInstanceState reads them back from it.
            webView.SaveState(outState);
        }

        protected override void OnRestoreInstanceState(Bundle savedInstanceState) {
            base.OnRestoreInstanceState(savedInstanceState);
            webView.RestoreState(savedInstanceState);
        }

        /// <summary>
        /// Copies the downloaded package from the data directory's update folder into app-private
        /// storage, replacing any earlier copy, then opens it with a view intent so the system
        /// installer can handle it. If the source file is missing, File.Open throws before anything
        /// is copied.
        /// </summary>
        public void Update() {
            Log.Info("Updating...");

            string apkFile = Path.Combine(environment.DataDirectory, "update", "BravoTroMobile.apk");
            string downloadFile = GetFileStreamPath("BravoTroMobile.apk").AbsolutePath;

            Log.Info("Update: " + apkFile);
            Log.Info("Update: " + downloadFile);

            if (File.Exists(downloadFile)) {
                File.Delete(downloadFile);
            }

            Stream inputStream = File.Open(apkFile, FileMode.Open, FileAccess.Read);
            Stream outputStream = OpenFileOutput("BravoTroMobile.apk", FileCreationMode.Private);

            // Both streams are disposed in finally. A copy error is logged and rethrown, so no
            // install intent is started.
            try {
                inputStream.CopyTo(outputStream);
            } catch (Exception e) {
                Log.Error("Error copying file", e);
                throw;
            } finally {
                inputStream.Dispose();
                outputStream.Dispose();
            }
            Log.Info("Copied file");

            Intent intent = new Intent(Intent.ActionView);
            // the installer reads the private file through the app's FileProvider
            intent.SetDataAndType(AndroidX.Core.Content.FileProvider.GetUriForFile(this, PackageName + ".fileprovider", new Java.IO.File(downloadFile)), "application/vnd.android.package-archive");
            intent.AddFlags(ActivityFlags.GrantReadUriPermission);
            Log.Info("Starting intent");
            StartActivity(intent);
        }

        private void CopyAsset(string asset, string file) {

            // The old file is deleted first because FileMode.CreateNew throws if the file still
            // exists.
            if (File.Exists(file)) {
                File.Delete(file);
            }

            using (Stream source = Assets.Open(asset)) {
                using (FileStream dest = new FileStream(file, FileMode.CreateNew, FileAccess.ReadWrite)) {
                    source.CopyTo(dest);
                    dest.Close();
                }
                source.Close();
            }
        }

        /// <summary>
        /// Climbs the path recursively until it reaches an existing ancestor, then creates each
        /// missing level from the top down with Java's File.Mkdir. For example, with only a
        /// present, the call for a/b/c recurses to a/b, which makes a/b, and then a/b/c is made.
        /// </summary>
        private static void CreateDirectory(string dir) {
            if (!Directory.Exists(dir)) {
                var d = new DirectoryInfo(dir);
                string parent = d.Parent.ToString();
                if (!Directory.Exists(parent)) {
                    CreateDirectory(parent);
                }
                string name = d.Name;
                Java.IO.File f = new Java.IO.File(parent, name);
                f.Mkdir();
            }

        }

        [Obsolete]
        public override void OnBackPressed() {
            var intent = new Intent(Intent.ActionMain);
            intent.AddCategory(Intent.CategoryHome);
            intent.AddFlags(ActivityFlags.NewTask);
            StartActivity(intent);
        }

        protected override void OnResume() {
            base.OnResume();
            Log.Info("Application resumed");
            if (application != null) Log.Info("HC: " + application.GetHashCode());

            // The receiver is registered here and unregistered in OnPause, so connectivity changes
            // are handled only while the activity is in the foreground.
            RegisterReceiver(ncReceiver, new IntentFilter("android.net.conn.CONNECTIVITY_CHANGE"));

            // deactivated starts at construction time and is reset in OnPause. If the timeout were
            // 15 minutes and the activity had been paused for 20, the page would get
            // applicationResumed. The first resume measures time from construction.
            TimeSpan inactive = DateTime.UtcNow - deactivated;
            Log.Info("Application was inactive for " + inactive.TotalMinutes + " minutes");
            if(application != null && inactive.TotalMinutes > PointOfCareApplication.SessionTimeoutMinutes) { 
                PublishToJavaScript("applicationResumed");
            }
        }

        DateTime deactivated = DateTime.UtcNow;

        protected override void OnPause() {
            base.OnPause();

            webViewState = new Bundle();
            webView.SaveState(webViewState);

            Log.Info("Application paused");
            if (application != null) Log.Info("HC: " + application.GetHashCode());
            UnregisterReceiver(ncReceiver);
            // Taken after the receiver is removed. It is the reference point for the inactivity
            // check in OnResume.
            deactivated = DateTime.UtcNow;
        }

        protected override void OnStop() {
            base.OnStop();
            Log.Info("Application stopped");
            if (application != null) Log.Info("HC: " + application.GetHashCode());
        }

        protected override void OnStart() {
            base.OnStart();
            Log.Info("Application started");
            if (application != null) Log.Info("HC: " + application.GetHashCode());
        }

        protected override void OnRestart() {
            base.OnRestart();
            Log.Info("Application restarted");
            if (application != null) Log.Info("HC: " + application.GetHashCode());
        }

        protected override void OnDestroy() {
            // Logout runs first, then buffered log entries are flushed to the file before the
            // application is disposed and cleared. After CloseAndFlush, log calls no longer reach
            // the file.
            application.Logout(false, "Application destroyed");

            Log.Info("Application destroyed");
            if (application != null) Log.Info("HC: " + application.GetHashCode());
            Serilog.Log.CloseAndFlush();
            application.Dispose();
            application = null;
            base.OnDestroy();
        }



        #region IApplication implementations
        public void SecureAuthLogin(bool isProduction) {
            // Not available from this activity: any call throws NotSupportedException.
            throw new NotSupportedException();
        }
        #endregion
    }
}
