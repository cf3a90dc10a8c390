/*
 * Decides WebView permission requests such as camera or microphone access. Pages loaded from a
 * file URL get every resource they ask for, and any other origin is denied; the decision is made
 * on the activity's UI thread.
 */
using Android.App;
using Android.Net;
using Android.Webkit;
using Microsoft.Extensions.Logging;

namespace UserInterface.MD {
    public class LocalWebChromeClient : WebChromeClient {
        Microsoft.Extensions.Logging.ILogger Log = JalbeRel.Logging.CreateLogger<LocalWebChromeClient>();
        Activity activity;
        public LocalWebChromeClient(Activity activity) {
            this.activity = activity;
        }

        public override void OnPermissionRequest(PermissionRequest request) {
            // A request whose origin is null falls through to Deny, and Grant or Deny is always
            // called on the UI thread.
            activity.RunOnUiThread(() => {
                var origin = request.Origin;
                if (origin != null && string.Equals(origin.Scheme, "file", System.StringComparison.OrdinalIgnoreCase)) {
                    request.Grant(request.GetResources()); // auto-grant for the bundled local interface
                } else {
                    request.Deny();
                }
            });
        }
    }
}
