/*
 * Receives connectivity-change broadcasts. When the receiving context is the main activity, it
 * asks that activity to recheck whether the device is online.
 */
using Android.App;
using Android.Content;
using Android.Net;

namespace UserInterface.MD {
    [BroadcastReceiver(Exported = false)]
    [IntentFilter(new[] { ConnectivityManager.ConnectivityAction })]

    class NetworkChangeBroadcastReceiver : BroadcastReceiver {
        public override void OnReceive(Context context, Intent intent) {

            if (intent.Action == ConnectivityManager.ConnectivityAction) {

                MainActivity app = context as MainActivity;
                if (app != null) app.NetworkAvailabilityChanged();
            }
        }
    }
}
