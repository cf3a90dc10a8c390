/*
 * Wraps the point-of-care server's REST endpoints as static methods. Each method takes a URL from
 * PocRestUrls and serializes any payload to JSON or plain text. It then sends the request through
 * RestUtilities or an HttpClientFileDownloader and unwraps the reply, which many calls read as a
 * status/data object. All file downloads go through DoDownload, which attaches the caller's
 * progress handlers to a fresh downloader and returns the response headers, so the UI and
 * executable variants can read version information from them. PostLogin is the one synchronous
 * call: it blocks on the post and turns exceptions and error replies into a false result with a
 * message.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using SQLite2Json;
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using DataObjects = PocApplication.DataObjects;
using JalbeRel;
using System.Linq;
using PocApplication.Serialization;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace PocApplication.Rest {
    /// <summary>
    /// Holds no fields, so calls share nothing except the credentials singleton that every URL is
    /// built from.
    /// </summary>
    public static class PocRestCalls {
        /// <summary>
        /// Filled by GetEncryptionKeys, which returns it only after all three base64 strings
        /// decode, so a caller gets either three byte arrays or an exception.
        /// </summary>
        public struct EncryptionKeys {
            public byte[] DeviceKey;
            public byte[] AgencyKey;
            public byte[] GlobalKey;
        }

        /// <summary>
        /// The anonymous object only tells Deserialize the shape of the reply; only its data member
        /// is kept, and status is not checked.
        /// </summary>
        public static async Task<DataObjects.Device> GetDevice() {
            var jresult = await RestUtilities.DownloadStringAsync(PocRestUrls.GetDeviceUrl);
            var result = Utilities.SerializationUtil.Deserialize(jresult,
                new { status = string.Empty, data = new DataObjects.Device() }).data;
            return result;
        }

        /// <summary>
        /// Send the device to the rest server. The device object is not updated with the confirmed
        /// changes.  
        /// </summary>
        /// <param name="device"></param>
        /// <returns></returns>
        public static async Task PutDevice(DataObjects.Device device) {
            // The key is cleared before serializing so the PUT body carries no key value, and it
            // is restored in finally so the caller's object keeps its key even if Serialize
            // throws.
            var keyToRestore = device.Base64EncryptionKey;
            device.Base64EncryptionKey = null;

            string json;
            try {
                json = Utilities.SerializationUtil.Serialize(device, false);
            }
            finally {
                device.Base64EncryptionKey = keyToRestore;
            }
            // ReSharper disable once UnusedVariable
            var result = await RestUtilities.PutJsonAsync(PocRestUrls.PutDeviceUrl, json);
        }

        /// <summary>
        /// Returns the server's copy of the device from the reply's data, not the argument that was
        /// passed in.
        /// </summary>
        public static async Task<DataObjects.Device> PostDevice(DataObjects.Device device) {
            var Log = JalbeRel.Logging.LoggerFactory.CreateLogger("PocRestCalls");

            var json = Utilities.SerializationUtil.Serialize(device, false);
            var result = await RestUtilities.PostJsonAsync(PocRestUrls.PostDeviceUrl, json);

            var r = Utilities.SerializationUtil.Deserialize(result, new { status = string.Empty, data = new DataObjects.Device() });
            // Only a null deserialized reply counts as failure here; a non-null reply is returned
            // without checking its status.
            if (r == null) {
                Log.Error("PostDevice: Response is null");
                throw new Exception("Null JSON response");
            }
            return r.data;
        }

        /// <summary>
        /// Returns the reply's data number as is; status is not inspected.
        /// </summary>
        public static async Task<int> GetPasswordExpirationDays() {
            string result = await RestUtilities.DownloadStringAsync(PocRestUrls.GetPasswordExpirationDaysUrl);
            var payload = Utilities.SerializationUtil.Deserialize(result, new { status = string.Empty, data = 0 });
            return payload.data;
        }

        /// <summary>
        /// Returns the raw reply text unparsed, leaving the caller to read its status.
        /// </summary>
        public static async Task<string> PostChangePassword(string currentPassword, string newPassword) {
            string json = Utilities.SerializationUtil.Serialize(new {
                currentPassword = currentPassword,
                newPassword = newPassword
            }, false);
            return await RestUtilities.PostJsonAsync(PocRestUrls.PostNewPassowrd, json);
        }

        /// <summary>
        /// Attempts to log in to the server.
        /// </summary>
        /// <param name="failureMessage">Failure message</param>
        /// <returns>Returns true if successful</returns>
        public static bool PostLogin(out string failureMessage) {
            var Log = JalbeRel.Logging.LoggerFactory.CreateLogger("PocRestCalls");
            // When an admin user name is set it takes priority over the ordinary user name; the
            // password always comes from the same credentials instance.
            var json = Utilities.SerializationUtil.Serialize(new {
                username = PointOfCareCredentials.Instance.AdminUserName == null ? PointOfCareCredentials.Instance.UserName : PointOfCareCredentials.Instance.AdminUserName,
                password = PointOfCareCredentials.Instance.Password
            }, false);

            var login = String.Empty;
            try {
                // .Result blocks until the post finishes, so a failure arrives wrapped in an
                // AggregateException, which is why the handler below works through InnerException.
                login = RestUtilities.PostJsonAsync(PocRestUrls.PostLoginUrl, json).Result;
            }
            catch (Exception ex) {
                // Only an AggregateException with an inner exception gets a specific message;
                // anything else falls through to the generic failure text below.
                var ae = ex as AggregateException;
                if (ae != null && ae.InnerException != null) {
                    // Rejected credentials produce an "Authentication Error" message carrying the
                    // exception's own text.
                    var ua = ae.InnerException as UnauthorizedException;
                    if (ua != null) {
                        failureMessage = "Authentication Error: " + ua.Message;
                        Log.Error(failureMessage);
                        return false;
                    }
                    var hre = ae.InnerException as HttpRequestException;
                    // The user-facing message holds only the first nested cause, while the logged
                    // string s follows up to four levels. For example, causes A, then B, then C
                    // give failureMessage "Connection Error: A" and log "Connection Error: A: B:
                    // C".
                    if (hre != null && hre.InnerException != null) {
                        failureMessage = "Connection Error: " + hre.InnerException.Message;
                        var s = failureMessage;
                        // ReSharper disable ConstantConditionalAccessQualifier
                        if (hre.InnerException.InnerException != null) {
                            s += ": " + hre.InnerException.InnerException.Message;
                            if (hre.InnerException.InnerException.InnerException != null) {
                                s += ": " + hre.InnerException.InnerException.InnerException.Message;
                                if (hre.InnerException.InnerException.InnerException.InnerException != null) {
                                    s += ": " + hre.InnerException.InnerException.InnerException.InnerException.Message;
                                }
                            }
                        }
                        // ReSharper restore ConstantConditionalAccessQualifier
                        Log.Error(s);
                    }
                    else {
                        // This branch also covers an HttpRequestException that has no inner cause;
                        // it reports the inner exception's own message.
                        failureMessage = "Connection Error: " + ae.InnerException.Message;
                        Log.Error(failureMessage);
                    }
                    return false;
                }
                failureMessage = "Login request to server failed";
                Log.Error(failureMessage);
                return false;
            }
            JSendResponse response = null;
            try {
                // Malformed JSON becomes a false result with a generic message; other exception
                // types thrown by Deserialize still propagate to the caller.
                response = Utilities.SerializationUtil.Deserialize<JSendResponse>(login);
            }
            catch (JsonSerializationException) {
                Log.Error("PostLogin: Invalid response. Unable to deserialize JSON.");
                failureMessage = "Login request to server failed.";
                return false;
            }
            catch (JsonReaderException) {
                Log.Error("PostLogin: Invalid response. Unable to deserialize JSON.");
                failureMessage = "Login request to server failed.";
                return false;
            }

            // A success status needs no further parsing. Any status other than success or error
            // gets the generic message at the end.
            if (response.Status == StatusValue.success) {
                failureMessage = null;
                return true;
            }
            if (response.Status == StatusValue.error) {
                // The same reply text is parsed a second time as JSendError to reach its Message;
                // this second parse sits outside the try above.
                var error = Utilities.SerializationUtil.Deserialize<JSendError>(login);
                failureMessage = error.Message;
                return false;
            }
            failureMessage = "Unexpected error occurred while logging in";
            return false;
        }

        /// <summary>
        /// The three database downloads differ only in URL and progress name; each one reports
        /// success as a non-null header dictionary and discards the headers themselves.
        /// </summary>
        public static async Task<bool> GetDrugDatabaseFile(string path,
                                                            System.Threading.CancellationToken cancel,
                                                            DownloadFileRequestMadeEventHandler requestMade,
                                                            DownloadStartedEventHandler downloadStarted,
                                                            DownloadProgressEventHandler downloadProgressChanged,
                                                            DownloadCompleteEventHandler downloadComplete) {
            var url = PocRestUrls.GetDrugDatabaseUrl;
            var response = await DoDownload("drugDbProgress", url, path, cancel, requestMade, downloadStarted, downloadProgressChanged, downloadComplete);
            return response != null;
        }

        /// <summary>
        /// Same as the drug download, but aimed at the device-specific resource database and tagged
        /// "resourceDbProgress".
        /// </summary>
        public static async Task<bool> GetResourceDatabaseFile(string path,
                                                                System.Threading.CancellationToken cancel,
                                                                DownloadFileRequestMadeEventHandler requestMade,
                                                                DownloadStartedEventHandler downloadStarted,
                                                                DownloadProgressEventHandler downloadProgressChanged,
                                                                DownloadCompleteEventHandler downloadComplete) {
            var url = PocRestUrls.GetResourceDatabaseUrl;
            var response = await DoDownload("resourceDbProgress", url, path, cancel, requestMade, downloadStarted, downloadProgressChanged, downloadComplete);
            return response != null;
        }

        /// <summary>
        /// Same pattern again, tagged "deviceDbProgress", using the device database URL, which
        /// includes DeviceId.
        /// </summary>
        public static async Task<bool> GetDeviceDatabaseFile(string path,
                                                                System.Threading.CancellationToken cancel,
                                                                DownloadFileRequestMadeEventHandler requestMade,
                                                                DownloadStartedEventHandler downloadStarted,
                                                                DownloadProgressEventHandler downloadProgressChanged,
                                                                DownloadCompleteEventHandler downloadComplete) {
            var url = PocRestUrls.GetDeviceDatabaseUrl;
            var response = await DoDownload("deviceDbProgress", url, path, cancel, requestMade, downloadStarted, downloadProgressChanged, downloadComplete);
            return response != null;
        }

        /// <summary>
        /// Gets the UI and does the full or partial download.  This method only handles the HTTP stuff of the download,
        /// it does not do file extraction, etc.
        /// </summary>
        /// <param name="path"></param>
        /// <param name="currentVersion"></param>
        /// <returns>A Tuple<string,bool> with Item1 being the version, Item2 being true if  the download was partial,
        /// false if the download was full.</returns>
        public static async Task<Tuple<string, bool>> GetUiFile(string path,
                                                                    string currentVersion,
                                                                    System.Threading.CancellationToken cancel,
                                                                    DownloadFileRequestMadeEventHandler requestMade,
                                                                    DownloadStartedEventHandler downloadStarted,
                                                                    DownloadProgressEventHandler downloadProgressChanged,
                                                                    DownloadCompleteEventHandler downloadComplete) {
            // currentVersion is appended unescaped as the query parameter current.
            var url = PocRestUrls.GetUiFileUrl + "?current=" + currentVersion;
            var responseHeaders = await DoDownload("uiFilesProgress", url, path, cancel, requestMade, downloadStarted, downloadProgressChanged, downloadComplete);

            // A null from DoDownload means the download did not succeed, and the method then
            // returns null rather than a tuple.
            if (responseHeaders != null) {
                // convert headers collection to a CASE INSENSITIVE dictionary for ease of use
                var lcResponseHeaders = new Dictionary<string, string>(responseHeaders, StringComparer.OrdinalIgnoreCase);
                string version = null;
                // A missing version header leaves version null inside the returned tuple.
                lcResponseHeaders.TryGetValue("X-BRAVOTRO-VERSION", out version);

                string partialString = null;
                lcResponseHeaders.TryGetValue("X-BRAVOTRO-PARTIAL-INSTALL", out partialString);
                // Only the exact string "1" counts as partial; a missing header, or any other
                // value such as "true", gives false.
                var partial = partialString == "1";
                return new Tuple<string, bool>(version, partial);
            }

            return null;
        }

        // full only
        public static async Task<string> GetExecutableFile(string path,
                                                            string currentVersion,
                                                            System.Threading.CancellationToken cancel,
                                                            DownloadFileRequestMadeEventHandler requestMade,
                                                            DownloadStartedEventHandler downloadStarted,
                                                            DownloadProgressEventHandler downloadProgressChanged,
                                                            DownloadCompleteEventHandler downloadComplete) {

            // Returns the version header. It returns null both when the download fails and when
            // the header is absent, so the result alone can't tell these apart.
            var url = PocRestUrls.GetExecutableFileUrl + "?current=" + currentVersion;
            var responseHeaders = await DoDownload("exeFileProgress", url, path, cancel, requestMade, downloadStarted, downloadProgressChanged, downloadComplete);
            String version = null;
            if (responseHeaders != null) {
                var lcResponseHeaders = new Dictionary<string, string>(responseHeaders, StringComparer.OrdinalIgnoreCase);
                lcResponseHeaders.TryGetValue("X-BRAVOTRO-VERSION", out version);
            }

            return version;
        }

        /// <summary>
        /// Performs the actual download, setting up all of the boiler plate stuff and handling events.
        /// 
        /// Returns a dictionary with the response headers
        /// </summary>
        /// <param name="name"></param>
        /// <param name="url"></param>
        /// <param name="path"></param>
        /// <param name="requestMade"></param>
        /// <param name="downloadStarted"></param>
        /// <param name="downloadProgressChanged"></param>
        /// <param name="downloadComplete"></param>
        /// <returns></returns>
        private static async Task<Dictionary<string, string>> DoDownload(string name, string url, string path,
                                                                            System.Threading.CancellationToken cancel,
                                                                            DownloadFileRequestMadeEventHandler requestMade,
                                                                            DownloadStartedEventHandler downloadStarted,
                                                                            DownloadProgressEventHandler downloadProgressChanged,
                                                                            DownloadCompleteEventHandler downloadComplete) {
            var Log = JalbeRel.Logging.LoggerFactory.CreateLogger("PocRestCalls");

            // A fresh downloader is configured for each call; name tags its progress reports, for
            // example "uiFilesProgress".
            var downloader = new HttpClientFileDownloader();
            downloader.Cancel = cancel;
            downloader.Url = url;
            downloader.FilePath = path;
            downloader.Name = name;

            // The caller's handlers are attached for this download only and detached in finally,
            // so they are removed whether the download returns or throws.
            downloader.RequestMade += requestMade;
            downloader.DownloadStarted += downloadStarted;
            downloader.DownloadProgressChanged += downloadProgressChanged;
            downloader.DownloadComplete += downloadComplete;

            try {
                // A false status gives null. An exception from DoDownloadAsync propagates to the
                // caller after the handlers are removed.
                var status = await downloader.DoDownloadAsync();
                if (status) {
                    // Callers copy these headers into a case-insensitive dictionary before looking
                    // up values.
                    return downloader.ResponseHeaders;
                }
                else {
                    return null;
                }
            }
            finally {
                downloader.RequestMade -= requestMade;
                downloader.DownloadStarted -= downloadStarted;
                downloader.DownloadProgressChanged -= downloadProgressChanged;
                downloader.DownloadComplete -= downloadComplete;
            }
        }

        public static async Task PostDeviceDatabase(string path) {
            // Uploads the file at path to the device's /dbs endpoint.
            await RestUtilities.PostFile(PocRestUrls.PostDeviceDatabaseUrl, path);
        }

        public static async Task PostDeviceLog(string path) {
            // Uploads the file at path to the device's /logs endpoint.
            await RestUtilities.PostFile(PocRestUrls.PostDeviceLogUrl, path);
        }

        public static async Task ProcessChange(DataObjects.UpdateTransactionQueueItem change, bool isBeta) {
            // Posts one queued change. LastId, Hash and isBeta go to PostJsonAsync as separate
            // arguments beside the JSON body, and the reply is discarded.
            var json = Utilities.SerializationUtil.Serialize(change,false);
            // ReSharper disable once UnusedVariable
            var result = await RestUtilities.PostJsonAsync(PocRestUrls.PostChange, json, change.LastId, change.Hash, isBeta);
        }

        public static async Task<int> GetUsersAgencyId() {
            // The agency id is taken from the reply's data field; status is not checked.
            var jresult = await RestUtilities.DownloadStringAsync(PocRestUrls.GetUsersAgencyIdUrl);
            var result = Utilities.SerializationUtil.Deserialize(jresult,
                new { status = string.Empty, data = 0 }).data;
            return result;
        }

        /// <summary>
        /// Gets a change set as string representing a JSON array.
        /// </summary>
        /// <param name="revision"></param>
        /// <param name="limit"></param>
        /// <returns></returns>
        public static async Task<string> GetDrugChangeSet(int revision, int limit) {
            // revision is sent as gt and limit as limit, so revision 12 and limit 50 give
            // "?gt=12&limit=50". The JSON array text is returned unparsed.
            var Log = JalbeRel.Logging.LoggerFactory.CreateLogger("PocRestCalls");
            Log.Info($"Getting reference change set revision {revision}");
            return await RestUtilities.DownloadStringAsync(PocRestUrls.GetDrugsChangeSet + "?gt=" + revision + "&limit=" + limit);
        }

        public static async Task<string> GetResourceChangeSet(int revision, int limit) {
            var Log = JalbeRel.Logging.LoggerFactory.CreateLogger("PocRestCalls");
            // Same query shape as GetDrugChangeSet, against the resource change-set route.
            Log.Info($"Getting resource change set revision {revision}");
            return await RestUtilities.DownloadStringAsync(PocRestUrls.GetResourceChangeSet + "?gt=" + revision + "&limit=" + limit);
        }

        /// <summary>
        /// Returns null on failure.
        /// </summary>
        /// 
        public static async Task<DataObjects.DeviceTasks> PutTasks(DataObjects.DeviceTaskInfo info) {
            // The reply is deserialized directly as DeviceTasks, not through a status/data
            // wrapper.
            var json = Utilities.SerializationUtil.Serialize(info, false);
            var result = await RestUtilities.PutJsonAsync(PocRestUrls.PutTasks, json);
            return Utilities.SerializationUtil.Deserialize<DataObjects.DeviceTasks>(result);
        }

        public static async Task PutTaskStatus(DataObjects.DeviceTask task) {
            var json = Utilities.SerializationUtil.Serialize(task, false);
            // The task id becomes a path segment, so task 7 posts to ".../tasks/7/status".
            await RestUtilities.PutJsonAsync(PocRestUrls.PutTasks + "/" + task.TaskId + "/status", json);
        }

        public static async Task<EncryptionKeys> GetEncryptionKeys() {
            Microsoft.Extensions.Logging.ILogger Log = JalbeRel.Logging.LoggerFactory.CreateLogger("PocRestCalls");

            var result = new EncryptionKeys {
                DeviceKey = null,
                AgencyKey = null,
                GlobalKey = null
            };

            var jresult = await RestUtilities.DownloadStringAsync(PocRestUrls.GetEncryptionKeys);
            // The three key strings are read from data.base64DeviceKey, data.base64AgencyKey and
            // data.base64GlobalKey.
            var parsedResult = Utilities.SerializationUtil.Deserialize(jresult,
                new {
                    status = string.Empty,
                    data = new { base64DeviceKey = string.Empty, base64AgencyKey = string.Empty, base64GlobalKey = string.Empty }
                });
            // Decoding stops at the first bad string. A FormatException is logged and rethrown as
            // a general exception that keeps the original as its inner exception.
            try {
                result.DeviceKey = Convert.FromBase64String(parsedResult.data.base64DeviceKey);
                result.AgencyKey = Convert.FromBase64String(parsedResult.data.base64AgencyKey);
                result.GlobalKey = Convert.FromBase64String(parsedResult.data.base64GlobalKey);
            }
            catch (FormatException e) {
                Log.Error("Invalid key format received from server.");
                throw new Exception("Server returned invalid keys", e);
            }

            return result;

        }

        public static async Task PutPushToken(string token) {
            // The token is sent as a plain-text body to the device's /token route.
            await RestUtilities.PutTextAsync(PocRestUrls.PutPushToken, token);
        }

        public static async Task<System.Collections.Generic.IEnumerable<SQLite2JsonObject>> GetRecentMessages(DateTime afterTime) {
            // The time is written as-is with a literal Z suffix; no UTC conversion happens here.
            var jresult = await RestUtilities.DownloadStringAsync(PocRestUrls.GetRecentMessages + "?afterDate=" +
                                  afterTime.ToString("yyyy-MM-ddTHH:mm:ssZ"));
            var json = JObject.Parse(jresult);
            // Each element of the data array is wrapped as a "Message" SQLite2JsonObject. Select
            // is lazy, so the wrapping happens when the caller enumerates the result.
            var messages = json["data"] as JArray;
            return messages.Select(x => new SQLite2JsonObject("Message", x as JObject));
        }

        /// <summary>
        /// returns the token or an empty string if something wasn't right
        /// </summary>
        /// <param name="userName"></param>
        /// <returns></returns>
        public static async Task<string> PostResetPasswordToken(string userName) {
            var Log = JalbeRel.Logging.LoggerFactory.CreateLogger("PocRestCalls");

            // The user name is the plain-text body, and the reply text is returned to the caller.
            return await RestUtilities.PostTextAsync(PocRestUrls.PostResetPasswordToken, userName);
        }

        public static async Task PostChangeQueue(string queue) {
            // The queue string is posted as text unchanged, and the reply is discarded.
            await RestUtilities.PostTextAsync(PocRestUrls.PostChangeQueue, queue);
        }

        public static async Task<string> GetHeader() {
            // The header string is the reply's data field.
            var jresult = await RestUtilities.DownloadStringAsync(PocRestUrls.GetHeader);
            var result = Utilities.SerializationUtil.Deserialize(jresult,
                new { status = string.Empty, data = string.Empty }).data;
            return result;
        }

        public static async Task PostDebugInfo(string path, string comments, string requestedBy, string userName, string agencyId, string deviceId) {
            // comments is always present in the query, empty when null; each other value is added
            // only when it is non-empty. For example, comments "x" and userName "u" give
            // "?comments=x&user=u" after Escape. agencyId and deviceId are appended without
            // Escape.
            var urlBuilder = new StringBuilder();
            urlBuilder.Append(PocRestUrls.PostDebugInfo);

            urlBuilder.Append("?comments=");
            if (comments != null) {
                urlBuilder.Append(Utilities.SerializationUtil.Escape(comments));
            }

            if ((requestedBy != null) && (requestedBy.Length > 0)) {
                urlBuilder.Append("&requestedBy=" + Utilities.SerializationUtil.Escape(requestedBy));
            }

            if ((userName != null) && (userName.Length > 0)) {
                urlBuilder.Append("&user=" + Utilities.SerializationUtil.Escape(userName));
            }

            if ((agencyId != null) && (agencyId.Length > 0)) {
                urlBuilder.Append("&agencyId=" + agencyId);
            }

            if ((deviceId != null) && (deviceId.Length > 0)) {
                urlBuilder.Append("&deviceId=" + deviceId);
            }

            var url = urlBuilder.ToString();

            // The file at path is posted to the URL that carries the metadata in its query.
            await RestUtilities.PostFile(url, path);
        }

        public static async Task<string> GetAppStartupConfigOverrides(int? agencyId, long? userId)
        {
            // "?" is added only when at least one id is present, and "&" only when both are. So
            // agencyId 3 and userId 9 give "?agencyId=3&userId=9", userId alone gives "?userId=9",
            // and neither gives the bare URL.
            var urlBuilder = new StringBuilder();
            urlBuilder.Append(PocRestUrls.GetAppStartupConfigOverrides);
            if (agencyId != null || userId != null)
                urlBuilder.Append("?");

            if (agencyId != null)
            {
                urlBuilder.Append("agencyId=");
                urlBuilder.Append(agencyId);
            }
            if (userId != null)
            {
                if (agencyId != null)
                    urlBuilder.Append("&");
                urlBuilder.Append("userId=");
                urlBuilder.Append(userId);
            }
            // Returns the raw reply text unparsed.
            return await RestUtilities.DownloadStringAsync(urlBuilder.ToString());
        }

        public static async Task<JSendResponse> PostMobileToken(string token)
        {
            Microsoft.Extensions.Logging.ILogger Log = JalbeRel.Logging.LoggerFactory.CreateLogger("PocRestCalls");
            // The reply is parsed twice: first as JSendResponse to read its status, then as the
            // matching type. Success uses JSendSuccess<SecureAuthInfo>, and any other status uses
            // JSendError.
            var postResult = await RestUtilities.PostTextAsync(PocRestUrls.PostMobileToken, token);
            JSendResponse response = null;
            try
            {
                response = Utilities.SerializationUtil.Deserialize<JSendResponse>(postResult);
                if (response.Status == StatusValue.success)
                    return Utilities.SerializationUtil.Deserialize<JSendSuccess<SecureAuthInfo>>(postResult);

                return Utilities.SerializationUtil.Deserialize<JSendError>(postResult);
            }
            catch (JsonSerializationException)
            {
                Log.Error("PostLogin: Invalid response. Unable to deserialize JSON.");
                // Malformed JSON yields a built error response instead of an exception, so the
                // caller inspects Status rather than catching JSON exceptions.
                return new JSendError() { Status = StatusValue.error, Message = "Login request to server failed." };
            }
            catch (JsonReaderException)
            {
                Log.Error("PostLogin: Invalid response. Unable to deserialize JSON.");
                return new JSendError() { Status = StatusValue.error, Message = "Login request to server failed." };
            }
        }

        public static async Task<bool> PutLog(string level, string message)
        {
            // Without a server address there is nowhere to send the log, so false is returned
            // before any request is made.
            if (PointOfCareCredentials.Instance.ServerAddress == null)
                return false;

            // level becomes the last path segment, so "Error" gives ".../log/mobile/Error".
            var url = PocRestUrls.PutMobileLog + level;
            try
            {
                await RestUtilities.PutLogAsync(url, message);
            }
            catch (Exception)
            {
                // Send failures are reported as false rather than thrown to the caller.
                return false;
            }

            return true;
        }
    }
}
