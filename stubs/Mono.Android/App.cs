// Stand-in for the Android platform (Mono.Android), not the real one: the activity, its lifecycle and
// the one UI thread. The host (stubs/AndroidHost) plays Android's part through the Perform* and Move*
// members, which run on the UI thread and wait for it.
using System;
using System.Collections.Concurrent;
using System.Threading;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;

namespace Android.App {
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute {
        public string Label { get; set; }
        public bool MainLauncher { get; set; }
        public bool HardwareAccelerated { get; set; }
        public LaunchMode LaunchMode { get; set; }
        public string TaskAffinity { get; set; }
        public bool AlwaysRetainTaskState { get; set; }
        public bool StateNotNeeded { get; set; }
        public ScreenOrientation ScreenOrientation { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute {
        public IntentFilterAttribute(string[] actions) { Actions = actions; }
        public string[] Actions { get; }
    }

    /// <summary>The one UI ("main") thread: actions posted from other threads run there in order.</summary>
    public static class UiThread {
        static readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        static readonly Thread thread = new Thread(Loop) { IsBackground = true, Name = "main" };

        static UiThread() { thread.Start(); }

        public static bool IsCurrent => Thread.CurrentThread == thread;

        public static void Post(Action action) {
            if (IsCurrent) action(); else queue.Add(action);
        }

        /// <summary>Runs the action on the UI thread and waits for it; its exception is thrown here.</summary>
        public static void Invoke(Action action) {
            if (IsCurrent) { action(); return; }
            Exception error = null;
            using (var done = new ManualResetEventSlim()) {
                queue.Add(() => { try { action(); } catch (Exception e) { error = e; } finally { done.Set(); } });
                done.Wait();
            }
            if (error != null) throw error;
        }

        static void Loop() {
            foreach (var action in queue.GetConsumingEnumerable()) {
                try { action(); } catch (Exception e) {
                    Console.Error.WriteLine("FATAL EXCEPTION: main\n" + e);
                    System.Environment.Exit(1);
                }
            }
        }
    }

    public class Application : Context {
        internal static readonly Application Instance = new Application();
        public PackageManager PackageManager { get; } = new PackageManager();
        public string PackageName => Manifest?.Root.Attribute("package")?.Value;
    }

    public class Activity : Context {
        View content;
        bool started, stopped, resumed;

        public Activity() { AppAssembly = AppAssembly ?? GetType().Assembly; }

        public Application Application => Application.Instance;
        public bool IsDestroyed { get; private set; }

        public string Title {
            set { Console.WriteLine("Title: " + value); }
        }

        public bool RequestWindowFeature(WindowFeatures featureId) => true;
        public void SetContentView(int layoutResID) { content = LayoutInflater.Inflate(this, layoutResID); }
        public View FindViewById(int id) => content?.FindViewById(id);

        /// <summary>The first view of that type in the content, for the host (which knows no ids).</summary>
        public T FindView<T>() where T : View => (T)content?.Find(v => v is T);
        public void RunOnUiThread(Action action) => UiThread.Post(action);

        public void Finish() {
            UiThread.Post(() => {
                MoveToBackground();
                if (!IsDestroyed) { IsDestroyed = true; OnDestroy(); }
            });
        }

        protected virtual void OnCreate(Bundle savedInstanceState) { }
        protected virtual void OnStart() { }
        protected virtual void OnRestart() { }
        protected virtual void OnResume() { }
        protected virtual void OnPause() { }
        protected virtual void OnStop() { }
        protected virtual void OnDestroy() { }
        protected virtual void OnSaveInstanceState(Bundle outState) { }
        protected virtual void OnRestoreInstanceState(Bundle savedInstanceState) { }

        [Obsolete]
        public virtual void OnBackPressed() { Finish(); }

        public void PerformCreate(Bundle savedInstanceState) => UiThread.Invoke(() => OnCreate(savedInstanceState));

        /// <summary>The activity comes to the front: OnStart (after OnRestart when it was stopped), then OnResume.</summary>
        public void MoveToForeground() => UiThread.Invoke(() => {
            if (IsDestroyed || resumed) return;
            if (!started) {
                if (stopped) OnRestart();
                OnStart();
                started = true;
            }
            OnResume();
            resumed = true;
        });

        /// <summary>The activity leaves the screen: OnPause, then OnStop.</summary>
        public void MoveToBackground() => UiThread.Invoke(() => {
            if (resumed) { resumed = false; OnPause(); }
            if (started) { started = false; stopped = true; OnStop(); }
        });

#pragma warning disable 612
        public void PerformBackPressed() => UiThread.Invoke(OnBackPressed);
#pragma warning restore 612
    }
}
