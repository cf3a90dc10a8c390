// Stand-in for the Android platform (Mono.Android), not the real one: the context and what it hands
// out (assets from the app's Assets folder, system services, receivers, intents, the private files
// folder, which is the Personal folder as on Android, i.e. HOME here) and the device's fixed facts.
// What the platform refuses to an app of the manifest's target SDK (targetSdkVersion, else
// minSdkVersion) it refuses here too.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Android.App;
using Android.Content.PM;
using Android.Content.Res;
using Android.Net;
using Android.Print;
using Android.Util;

namespace Android.Content {
    public abstract class Context : Java.Lang.Object {
        public const string ConnectivityService = "connectivity";
        public const string PrintService = "print";
        static readonly List<(BroadcastReceiver receiver, IntentFilter filter, Context context)> receivers = new List<(BroadcastReceiver, IntentFilter, Context)>();

        /// <summary>The app's assembly; its folder holds the app's Assets, Resources and AndroidManifest.xml.</summary>
        internal static Assembly AppAssembly;
        internal static string AppDirectory => Path.GetDirectoryName(AppAssembly.Location);
        internal static XDocument Manifest => File.Exists(Path.Combine(AppDirectory, "AndroidManifest.xml")) ? XDocument.Load(Path.Combine(AppDirectory, "AndroidManifest.xml")) : null;
        internal static string FilesDir => System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
        internal static XElement UsesSdk => Manifest?.Root.Element("uses-sdk");
        internal static int TargetSdk => int.Parse(UsesSdk?.Attribute(AndroidNamespace + "targetSdkVersion")?.Value ?? UsesSdk?.Attribute(AndroidNamespace + "minSdkVersion")?.Value ?? "1");
        internal static readonly XNamespace AndroidNamespace = "http://schemas.android.com/apk/res/android";

        public string PackageName => Manifest?.Root.Attribute("package")?.Value;

        public Context ApplicationContext => Application.Instance;
        public Resources Resources { get; } = new Resources();
        public ContentResolver ContentResolver { get; } = new ContentResolver();
        public ApplicationInfo ApplicationInfo { get; } = new ApplicationInfo();
        public AssetManager Assets { get; } = new AssetManager();

        public Java.Lang.Object GetSystemService(string name) {
            if (name == ConnectivityService) return ConnectivityManager.Instance;
            // Only the connectivity and print services exist here; any other name gives null,
            // including names Android serves, such as "window".
            return name == PrintService ? new PrintManager() : null;
        }

        /// <summary>The connectivity broadcast is sticky: a receiver registered for it gets the current state at once.</summary>
        public Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter) {
            lock (receivers) receivers.Add((receiver, filter, this));
            if (filter.Action != ConnectivityManager.ConnectivityAction) return null;
            var sticky = new Intent(filter.Action);
            UiThread.Post(() => receiver.OnReceive(this, sticky));
            return sticky;
        }

        public void UnregisterReceiver(BroadcastReceiver receiver) {
            // Unregistering a receiver that was never registered does nothing here, where Android
            // throws IllegalArgumentException.
            lock (receivers) receivers.RemoveAll(r => r.receiver == receiver);
        }

        /// <summary>A broadcast from the system: each receiver registered for its action gets it on the UI thread.</summary>
        internal static void Broadcast(Intent intent) {
            lock (receivers) {
                foreach (var r in receivers.Where(r => r.filter.Action == intent.Action).ToList()) {
                    UiThread.Post(() => r.receiver.OnReceive(r.context, intent));
                }
            }
        }

        /// <summary>Prints the intent; the activity started in front of this one sends it to the background.</summary>
        public void StartActivity(Intent intent) {
            // Nothing is resolved or launched, so an intent no app handles does not throw
            // ActivityNotFoundException as on Android, and a non-activity context is not refused
            // when NewTask is missing.
            if (intent.Data?.Scheme == "file" && TargetSdk >= 24) throw new Android.OS.FileUriExposedException(intent.Data + " exposed beyond app through Intent.getData()");
            Console.WriteLine("StartActivity: " + intent);
            (this as Activity)?.MoveToBackground();
        }

        public Java.IO.File GetFileStreamPath(string name) => new Java.IO.File(FilesDir, name);

        public Stream OpenFileOutput(string name, FileCreationMode mode) {
            if (mode == FileCreationMode.WorldReadable && TargetSdk >= 24) throw new Java.Lang.SecurityException("MODE_WORLD_READABLE no longer supported");
            Directory.CreateDirectory(FilesDir);
            return new FileStream(Path.Combine(FilesDir, name), FileMode.Create);
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BroadcastReceiverAttribute : Attribute {
        public bool Exported { get; set; }
    }

    public abstract class BroadcastReceiver : Java.Lang.Object {
        public abstract void OnReceive(Context context, Intent intent);
    }

    public class IntentFilter : Java.Lang.Object {
        public IntentFilter(string action) { Action = action; }
        internal string Action { get; }
    }

    public class Intent : Java.Lang.Object {
        public const string ActionView = "android.intent.action.VIEW";
        public const string ActionMain = "android.intent.action.MAIN";
        public const string CategoryHome = "android.intent.category.HOME";
        readonly List<string> categories = new List<string>();
        Android.Net.Uri data;
        string type;
        ActivityFlags flags;

        public Intent(string action) { Action = action; }

        public string Action { get; }
        internal Android.Net.Uri Data => data;

        public Intent SetDataAndType(Android.Net.Uri data, string type) {
            this.data = data;
            this.type = type;
            return this;
        }

        public Intent AddCategory(string category) {
            categories.Add(category);
            return this;
        }

        public Intent AddFlags(ActivityFlags flags) {
            this.flags |= flags;
            return this;
        }

        public override string ToString() {
            return "Intent { act=" + Action + (categories.Count > 0 ? " cat=[" + string.Join(",", categories) + "]" : "")
                + (flags != 0 ? " flg=0x" + ((int)flags).ToString("x") : "") + (data != null ? " dat=" + data : "")
                + (type != null ? " typ=" + type : "") + " }";
        }
    }

    public class ContentResolver : Java.Lang.Object { }

    public enum FileCreationMode { Private = 0, WorldReadable = 1 }

    [Flags]
    public enum ActivityFlags { GrantReadUriPermission = 0x1, NewTask = 0x10000000 }
}

namespace Android.Content.PM {
    public enum LaunchMode { SingleTask = 2 }

    public enum ScreenOrientation { Landscape = 0 }

    [Flags]
    public enum ConfigChanges { Keyboard = 0x10, KeyboardHidden = 0x20, Navigation = 0x40, Orientation = 0x80, ScreenSize = 0x400 }

    [Flags]
    public enum ApplicationInfoFlags { Debuggable = 2 }

    public class ApplicationInfo : Java.Lang.Object {
        /// <summary>
        /// Flags is always zero here, so Debuggable is never set, even for a debug build that
        /// Android would mark debuggable.
        /// </summary>
        public ApplicationInfoFlags Flags { get; }
    }

    public class PackageManager : Java.Lang.Object {
        /// <summary>The app was put on this device by the host, not by a store: no installer.</summary>
        public InstallSourceInfo GetInstallSourceInfo(string packageName) => new InstallSourceInfo();
    }

    public class InstallSourceInfo : Java.Lang.Object {
        public string InstallingPackageName { get; }
    }
}

namespace Android.Content.Res {
    public class Resources : Java.Lang.Object {
        public Configuration Configuration { get; } = new Configuration();
        public DisplayMetrics DisplayMetrics { get; } = new DisplayMetrics();
    }

    /// <summary>A landscape tablet screen.</summary>
    public class Configuration : Java.Lang.Object {
        public int ScreenHeightDp { get; } = 800;
        public int ScreenWidthDp { get; } = 1280;
    }

    public class AssetManager : Java.Lang.Object {
        public Stream Open(string fileName) => File.OpenRead(Path.Combine(Context.AppDirectory, "Assets", fileName));
    }
}

namespace Android.Util {
    public enum DisplayMetricsDensity { Medium = 160 }

    public class DisplayMetrics : Java.Lang.Object {
        public float Density { get; } = 1f;
        public DisplayMetricsDensity DensityDpi { get; } = DisplayMetricsDensity.Medium;
    }
}

namespace Android.Provider {
    public static class Settings {
        public static class Secure {
            public const string AndroidId = "android_id";

            /// <summary>ANDROID_ID: 16 hex digits, the same on each start on this machine.</summary>
            public static string GetString(Android.Content.ContentResolver resolver, string name) {
                // Any other name gives null here, where Android returns the stored value for the
                // settings it keeps.
                if (name != AndroidId) return null;
                using (var md5 = MD5.Create()) {
                    byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(System.Environment.MachineName));
                    return string.Concat(hash.Take(8).Select(b => b.ToString("x2")));
                }
            }
        }
    }
}
