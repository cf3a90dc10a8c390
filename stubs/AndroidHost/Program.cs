// Stand-in for Android itself, not the real platform: the start of the app. It finds the app beside it,
// creates the activity marked MainLauncher and drives OnCreate, OnStart and OnResume, as Android does at
// launch. Then each line of standard input is one call of the page or one event of the device:
//   GET|DELETE <resource>, POST|PUT <resource> [body]   external.Get/Delete(resource, id), Post/Put(resource, body, id)
//   LOGOUT, EXIT                                        external.Logout(id), external.Exit(id)
//   PAUSE, RESUME, BACK, NETWORK on|off                 leave the screen, come back, the back key, the network
// The page's calls go to the object the app registered as "external" in its WebView, with ids 1, 2, ...,
// one at a time: the next line is read once the reply HW.Comm.request.response(id, ok, result) has come
// (or a minute has passed). The WebView prints every script it evaluates, the replies among them.
// The app keeps its data in Android's Personal folder, here HOME:  HOME=<folder> mono AndroidHost.exe
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Android.App;
using Android.Net;
using Android.Runtime;
using Android.Webkit;

namespace AndroidHost {
    public static class Program {
        public static int Main() {
            Type launcher = FindLauncher(AppDomain.CurrentDomain.BaseDirectory);
            ResourceIdManager.UpdateIdValues();
            Activity activity = null;
            UiThread.Invoke(() => activity = (Activity)Activator.CreateInstance(launcher));
            activity.PerformCreate(null);
            activity.MoveToForeground();
            WebView page = activity.FindView<WebView>();
            string waiting = null;
            var replied = new ManualResetEventSlim();
            page.ScriptEvaluated += js => { if (js.StartsWith("HW.Comm.request.response( \"" + waiting + "\"")) replied.Set(); };

            int next = 0;
            string line;
            while (!activity.IsDestroyed && (line = Console.ReadLine()) != null) {
                string[] w = line.Trim().Split(new[] { ' ' }, 3);
                string verb = w[0].ToUpperInvariant();
                try {
                    if (verb == "PAUSE") activity.MoveToBackground();
                    else if (verb == "RESUME") activity.MoveToForeground();
                    else if (verb == "BACK") activity.PerformBackPressed();
                    else if (verb == "NETWORK") ConnectivityManager.SetNetwork(w.Length > 1 && w[1] == "on");
                    else if (new[] { "GET", "POST", "PUT", "DELETE", "LOGOUT", "EXIT" }.Contains(verb)) {
                        string id = (++next).ToString();
                        string[] args = verb == "GET" || verb == "DELETE" ? new[] { w[1], id }
                            : verb == "POST" || verb == "PUT" ? new[] { w[1], w.Length > 2 ? w[2] : "", id }
                            : new[] { id };
                        string method = verb.Substring(0, 1) + verb.Substring(1).ToLowerInvariant();
                        Console.WriteLine("> external." + method + "(\"" + string.Join("\", \"", args) + "\")");
                        replied.Reset();
                        waiting = id;
                        page.CallJavascriptInterface("external", method, args);
                        if (!replied.Wait(TimeSpan.FromMinutes(1))) Console.WriteLine("> no reply to " + id);
                    } else if (verb.Length > 0) {
                        Console.WriteLine("> unknown: " + line);
                    }
                } catch (Exception e) {
                    Console.WriteLine("> " + line + ": " + (e.InnerException ?? e).Message);
                }
                UiThread.Invoke(() => { });
            }
            return 0;
        }

        /// <summary>The activity marked MainLauncher, in the assemblies beside this one that use the platform.</summary>
        static Type FindLauncher(string dir) {
            foreach (string file in Directory.GetFiles(dir, "*.dll")) {
                Assembly a;
                try { a = Assembly.LoadFrom(file); } catch (BadImageFormatException) { continue; }
                if (!a.GetReferencedAssemblies().Any(r => r.Name == "Mono.Android")) continue;
                Type t = a.GetTypes().FirstOrDefault(x => x.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
                if (t != null) return t;
            }
            throw new InvalidOperationException("No activity marked MainLauncher beside the host");
        }
    }
}
