// Stand-in for the Android platform (Mono.Android), not the real one: views inflated from the app's
// layout files, and a WebView that renders nothing. It loads file:// pages through its client's
// callbacks, prints each script it is asked to evaluate, keeps the objects the app registers for the
// page, and lets the host call their [JavascriptInterface] methods as the page would.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Print;
using Android.Runtime;
using Android.Views;
using Android.Widget;

namespace Android.Graphics {
    public class Bitmap : Java.Lang.Object { }

    public class Paint : Java.Lang.Object { }
}

namespace Android.Views {
    public enum WindowFeatures { NoTitle = 1 }

    public enum LayerType { Hardware = 2 }

    public enum FocusSearchDirection { Down = 130 }

    public class View : Java.Lang.Object {
        internal readonly List<View> Children = new List<View>();
        public View(Context context) { }
        public int Id { get; set; }
        public View FindViewById(int id) => Find(v => v.Id == id);
        internal View Find(Func<View, bool> match) => match(this) ? this : Children.Select(c => c.Find(match)).FirstOrDefault(v => v != null);
        public bool RequestFocus(FocusSearchDirection direction) => true;
        public void SetLayerType(LayerType layerType, Paint paint) { }
    }

    /// <summary>Builds the view tree of Resources/layout/&lt;name&gt;.xml, named by the app's Resource.Layout field.</summary>
    internal static class LayoutInflater {
        static readonly XNamespace android = "http://schemas.android.com/apk/res/android";

        internal static View Inflate(Context context, int layoutResID) {
            Type r = ResourceIdManager.DesignerType();
            string name = r.GetNestedType("Layout").GetFields().First(f => (int)f.GetValue(null) == layoutResID).Name;
            return Create(context, r, XDocument.Load(Path.Combine(Context.AppDirectory, "Resources", "layout", name + ".xml")).Root);
        }

        static View Create(Context context, Type r, XElement e) {
            // A tag with no View type of that name in this assembly throws
            // InvalidOperationException from First, where Android's inflater throws
            // InflateException.
            Type type = typeof(View).Assembly.GetTypes().First(t => t.Name == e.Name.LocalName && typeof(View).IsAssignableFrom(t));
            var view = (View)Activator.CreateInstance(type, context);
            string id = (string)e.Attribute(android + "id");
            if (id != null) view.Id = (int)r.GetNestedType("Id").GetField(id.Substring(id.IndexOf('/') + 1)).GetValue(null);
            foreach (var child in e.Elements()) view.Children.Add(Create(context, r, child));
            return view;
        }
    }
}

namespace Android.Widget {
    public class AbsoluteLayout : View {
        public AbsoluteLayout(Context context) : base(context) { }
    }
}

namespace Android.Webkit {
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class JavascriptInterfaceAttribute : Attribute { }

    public enum CacheModes { NoCache = 2 }

    public enum ClientError { FileNotFound = -14 }

    public interface IValueCallback { }

    public class WebSettings : Java.Lang.Object {
        public bool AllowFileAccessFromFileURLs { get; set; }
        public bool JavaScriptEnabled { get; set; }
        public bool AllowFileAccess { get; set; }
        public bool AllowContentAccess { get; set; }
        public bool AllowUniversalAccessFromFileURLs { get; set; }
        public bool LoadWithOverviewMode { get; set; }
        public bool UseWideViewPort { get; set; }
        public CacheModes CacheMode { get; set; }
        public string UserAgentString => "Mozilla/5.0 (Linux; Android " + Build.VERSION.Release + "; " + Build.Model + ")";
    }

    public class WebViewClient : Java.Lang.Object {
        public virtual void OnPageStarted(WebView view, string url, Bitmap favicon) { }
        public virtual void OnPageFinished(WebView view, string url) { }
        [Obsolete]
        public virtual void OnReceivedError(WebView view, ClientError errorCode, string description, string failingUrl) { }
    }

    public abstract class PermissionRequest : Java.Lang.Object {
        public abstract Android.Net.Uri Origin { get; }
        public abstract string[] GetResources();
        public abstract void Grant(string[] resources);
        public abstract void Deny();
    }

    public class WebChromeClient : Java.Lang.Object {
        public virtual void OnPermissionRequest(PermissionRequest request) { request.Deny(); }
    }

    public class WebView : AbsoluteLayout {
        readonly Dictionary<string, Java.Lang.Object> interfaces = new Dictionary<string, Java.Lang.Object>();
        WebViewClient client = new WebViewClient();

        public WebView(Context context) : base(context) { }

        public WebSettings Settings { get; } = new WebSettings();
        public string Url { get; private set; }

        public static void SetWebContentsDebuggingEnabled(bool enabled) { }
        public void ClearCache(bool includeDiskFiles) { }
        public void SetWebViewClient(WebViewClient client) { this.client = client; }
        /// <summary>
        /// The client is discarded, so its OnPermissionRequest is never called here.
        /// </summary>
        public void SetWebChromeClient(WebChromeClient client) { }
        public void AddJavascriptInterface(Java.Lang.Object obj, string interfaceName) { interfaces[interfaceName] = obj; }

        /// <summary>OnPageStarted, OnReceivedError when there is no such file, then OnPageFinished.</summary>
#pragma warning disable 612
        public void LoadUrl(string url) {
            Url = url;
            client.OnPageStarted(this, url, null);
            string path = System.Uri.UnescapeDataString((url.StartsWith("file://") ? url.Substring(7) : url).Split('?', '#')[0]);
            if (!File.Exists(path)) client.OnReceivedError(this, ClientError.FileNotFound, "net::ERR_FILE_NOT_FOUND", url);
            client.OnPageFinished(this, url);
        }
#pragma warning restore 612

        public void Reload() => LoadUrl(Url);

        /// <summary>For the host, which plays the page: each script the app has the page evaluate.</summary>
        public event Action<string> ScriptEvaluated;

        public void EvaluateJavascript(string script, IValueCallback resultCallback) {
            // The result callback is never called here, where Android passes it the script's
            // result.
            Console.WriteLine(script);
            ScriptEvaluated?.Invoke(script);
        }

        /// <summary>
        /// Only the URL is kept, not the back and forward history that Android saves.
        /// </summary>
        public void SaveState(Bundle outState) { outState.Values["url"] = Url; }

        public void RestoreState(Bundle inState) {
            if (inState.Values.TryGetValue("url", out string url)) LoadUrl(url);
        }

        public PrintDocumentAdapter CreatePrintDocumentAdapter(string documentName) => new PageAdapter(documentName);

        /// <summary>The page calls interfaceName.method(args): only a method marked [JavascriptInterface] answers.
        /// It runs on the calling thread, which plays the page's bridge thread.</summary>
        public void CallJavascriptInterface(string interfaceName, string method, params string[] args) {
            Java.Lang.Object obj = interfaces[interfaceName];
            obj.GetType().GetMethods().First(m => m.Name == method && m.IsDefined(typeof(JavascriptInterfaceAttribute), true)).Invoke(obj, args);
        }

        /// <summary>Prints the page as one blank page: nothing here renders HTML.</summary>
        class PageAdapter : PrintDocumentAdapter {
            readonly string name;
            public PageAdapter(string name) { this.name = name; }

            public override void OnLayout(PrintAttributes oldAttributes, PrintAttributes newAttributes, CancellationSignal cancellationSignal, LayoutResultCallback callback, Bundle extras) {
                // The page count is always 1, whatever the page holds.
                callback.OnLayoutFinished(new PrintDocumentInfo.Builder(name).SetPageCount(1).Build(), true);
            }

            public override void OnWrite(PageRange[] pages, ParcelFileDescriptor destination, CancellationSignal cancellationSignal, WriteResultCallback callback) {
                byte[] pdf = Encoding.ASCII.GetBytes("%PDF-1.4\n1 0 obj<</Type/Catalog/Pages 2 0 R>>endobj\n2 0 obj<</Type/Pages/Kids[3 0 R]/Count 1>>endobj\n"
                    + "3 0 obj<</Type/Page/Parent 2 0 R/MediaBox[0 0 612 792]>>endobj\ntrailer<</Root 1 0 R>>\n%%EOF\n");
                destination.FileDescriptor.Stream.Write(pdf, 0, pdf.Length);
                callback.OnWriteFinished(pages);
            }
        }
    }
}
