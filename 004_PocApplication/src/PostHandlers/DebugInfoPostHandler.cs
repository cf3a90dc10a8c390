/*
 * Collects device diagnostics into a temporary zip file and uploads it, driven by a JSON payload
 * from the JavaScript side. The payload's optional user name and server are first written into the
 * shared credentials instance, then the zip is built, uploaded together with the message and user
 * name, and deleted. Building the zip and uploading it fail separately, and each failure has its
 * own error response.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using PocApplication.Serialization;
using PocApplication.Rest;

using System;
using System.Threading.Tasks;
using Utilities;

using System.IO;
using JalbeRel;
using Microsoft.Extensions.Logging;

namespace PocApplication.PostHandlers
{
    internal class DebugInfoPostHandler
    {
        internal PointOfCareApplication Application { get; set; }
        public string Resource => "debuginfo";

        private ILogger Log = Logging.CreateLogger<DebugInfoPostHandler>();

        internal async Task<JavaScriptRequestResponse> HandleJsRequest(string resource, ResourceType type, string value = null)
        {
            // value must be a JSON object; its login member is read as a nested object holding
            // userName and server, while message sits at the top level.
            JObject all = JObject.Parse(value);

            JObject login = all["login"] as JObject;
            JToken tmp;
            string message = null;
            string userName = null;
            string server = null;

            if (all.TryGetValue("message", out tmp))
            {
                message = tmp.ToObject<string>();
            }
            if (login.TryGetValue("userName", out tmp))
            {
                userName = tmp.ToObject<string>();
            }
            if (login.TryGetValue("server", out tmp))
            {
                server = tmp.ToObject<string>();
            }

            // Only fields that are present overwrite the stored credentials, so an absent field
            // keeps the stored value.
            if (server != null) { PointOfCareCredentials.Instance.ServerAddress = server; }
            if (userName != null) { PointOfCareCredentials.Instance.UserName = userName; }

            // The file name embeds the current UTC time to the second, so requests made in
            // different seconds get different files.
            string zipPath = Path.Combine(Application.Environment.TempDirectory, "debug" + DateTime.UtcNow.ToString("yyyyMMddhhmmss") + ".zip");

            try
            {
                Application.CreateDebugZipFile(zipPath, message);
            }
            catch (Exception e)
            {
                Log.Error("Unable to create debug zip file", e);
                return new JavaScriptRequestResponse()
                {
                    Result = SerializationUtil.Serialize(new JSendError("Unable to create device information file"), false),
                    Status = false
                };
            }

            try
            {
                await PocRestCalls.PostDebugInfo(zipPath, message, "", userName, "", "");
            }
            catch (Exception e)
            {
                Log.Error("Failed to upload debug zip file", e);
                return new JavaScriptRequestResponse()
                {
                    Result = SerializationUtil.Serialize(new JSendError("Unable to upload data to BravoTro. Please check your internet connection."), false),
                    Status = false
                };
            }
            finally
            {
                // The zip is removed whether the upload succeeded or threw, and a failed delete is
                // ignored so it cannot replace the upload result.
                try
                {
                    File.Delete(zipPath);
                }
                catch (Exception) { }
            }

            return new JavaScriptRequestResponse()
            {
                Result = SerializationUtil.Serialize(new JSendSuccess<object>(null), true),
                Status = true
            };
        }
    }
}
