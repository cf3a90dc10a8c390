/*
 * Returns VersionInfo.Version as a JSend string.
 */
using System.Threading.Tasks;
using PocApplication.Serialization;
using Utilities;

namespace PocApplication.GetHandlers
{
    internal class VersionGetHandler
    {
        public string Resource => "version";

        internal Task<JavaScriptRequestResponse> HandleJsRequest(string resource, ResourceType type, string value = null)
        {
            // The same value goes to the server as ApplicationVersion in DeviceTaskInfo, so the
            // page sees the version the server is told.
            return Task.FromResult(new JavaScriptRequestResponse()
            {
                Result = new JSendSuccess<string>(VersionInfo.Version).Serialize(false),
                Status = true
            });
        }
    }
}
