/*
 * Bridge object exposed to page script. Each request method takes a request id, does its work on a
 * pool thread or directly, and answers by calling HW.Comm.request.response with the id, a success
 * flag and the result text. Get, Post, Put and Delete go through the activity's HandleResource.
 * Logout and Exit send a success reply first and then act.
 */
using System;
using Android.Webkit;
using Java.Interop;
using PocApplication;
using PocApplication.Serialization;
using Utilities;
using System.Threading.Tasks;
using System.Threading;

namespace UserInterface.MD {
    public class ScriptingObject : Java.Lang.Object {
        MainActivity activity;
        /// <summary>
        /// Lets one Post through at a time, so posts reach HandleResource in turn even when several
        /// arrive together. Get, Put and Delete don't take it.
        /// </summary>
        SemaphoreSlim postSynch = new SemaphoreSlim(1);
        public ScriptingObject(MainActivity activity) {
            this.activity = activity;
        }

        [Export]
        [JavascriptInterface]
        public void Get(string resource, string id) {
            // Task.Run returns to the JavaScript bridge thread at once, so CallJavaScript's wait
            // happens on a pool thread.
            Task.Run(async () => {
                var result = await activity.HandleResource(resource, ResourceType.GET);
                // For example, id 7 with status true and result abc gives
                // HW.Comm.request.response( "7" , true, "abc"); the result is placed inside the
                // double quotes as-is.
                activity.CallJavaScript("HW.Comm.request.response( \"" + id + "\" , " + (result.Status ? "true" : "false") + ", \"" + result.Result + "\");");
            });
        }

        [Export]
        [JavascriptInterface]
        public void Post(string resource, string value, string id) {
            Task.Run(async () => {
                await postSynch.WaitAsync();
                try {
                    var result = await activity.HandleResource(resource, ResourceType.POST, value);
                    activity.CallJavaScript("HW.Comm.request.response( \"" + id + "\" , " + (result.Status ? "true" : "false") + ", \"" + result.Result + "\");");
                } finally {
                    // Releasing in finally keeps later posts from waiting forever after a failed
                    // request.
                    postSynch.Release();
                }
            });
        }

        [JavascriptInterface]
        [Export]
        public void Put(string resource, string value, string id) {
            Task.Run(async () => {
                var result = await activity.HandleResource(resource, ResourceType.PUT, value);
                activity.CallJavaScript("HW.Comm.request.response( \"" + id + "\" , " + (result.Status ? "true" : "false") + ", \"" + result.Result + "\");");
            });
        }

        [JavascriptInterface]
        [Export]
        public void Delete(string resource, string id) {
            Task.Run(async () => {
                var result = await activity.HandleResource(resource, ResourceType.DELETE);
                activity.CallJavaScript("HW.Comm.request.response( \"" + id + "\" , " + (result.Status ? "true" : "false") + ", \"" + result.Result + "\");");

            });
        }

        [JavascriptInterface]
        [Export]
        public void Logout(string id) {
            // Unlike the resource methods, this runs on the bridge thread itself. The serialized,
            // escaped success reply is queued to the page before the logout starts.
            var result = new JSendSuccess<object>(null);
            string response = SerializationUtil.Serialize(result, true);
            response = SerializationUtil.Escape(response);
            activity.CallJavaScript("HW.Comm.request.response( \"" + id + "\" , true, \"" + response + "\");");
            activity.Logout();
        }

        [JavascriptInterface]
        [Export]
        public void Exit(string id) {
            var result = new JSendSuccess<object>(null);
            string response = SerializationUtil.Serialize(result, true);
            response = SerializationUtil.Escape(response);
            activity.CallJavaScript("HW.Comm.request.response( \"" + id + "\" , true, \"" + response + "\");");
            activity.Quit();
        }
    }
}
