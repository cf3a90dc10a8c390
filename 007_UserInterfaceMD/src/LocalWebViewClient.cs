/*
 * Tracks WebView navigation for the activity. It records the current URL and a finished flag as
 * pages start and finish, logs load events and errors on the UI thread, and raises
 * LoadFinishedHandler so the owner learns which URL has completed.
 */
using System;
using Android.App;
using Android.Graphics;
using Android.Net;
using Android.Webkit;
using JalbeRel;
using Microsoft.Extensions.Logging;

namespace UserInterface.MD {
    public class LocalWebViewClient : WebViewClient {
        Microsoft.Extensions.Logging.ILogger Log = JalbeRel.Logging.CreateLogger<LocalWebViewClient>();

        Activity activity;
        public LocalWebViewClient(Activity activity) {
            this.activity = activity;
        }

        public string Url {
            get;
            private set;
        }

        public bool Finished {
            get;
            private set;
        }

        /// <summary>
        /// Url is set and Finished is cleared before the base call, so anyone reading them sees the
        /// new page as still loading.
        /// </summary>
        public override void OnPageStarted(WebView view, string url, Bitmap favicon) {
            Url = url;
            Finished = false;
            activity.RunOnUiThread(() => { Log.Info("Load started: " + url); });
            base.OnPageStarted(view, url, favicon);
        }

        public override void OnPageFinished(WebView view, string url) {
            Finished = true;
            activity.RunOnUiThread(() => { Log.Info("Load finished: " + url); });
            // The event fires only when a handler is attached. MainActivity attaches one that
            // updates the URL its JavaScript calls wait for.
            if(LoadFinishedHandler != null) { 
                this.LoadFinishedHandler(url);
            }
            base.OnPageFinished(view, url);
        }

        [Obsolete]
        public override void OnReceivedError(WebView view, ClientError errorCode, string description, string failingUrl) {
            activity.RunOnUiThread(() => { 
                Log.Error("WebView error: " + errorCode.ToString() + " : " + description);
                Log.Error("WebView error: " + failingUrl);
            });
        }

        public event LoadFinished LoadFinishedHandler;
    }
}
