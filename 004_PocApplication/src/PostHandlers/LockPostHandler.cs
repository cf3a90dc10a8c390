/*
 * Locks the application when the JavaScript side asks, by setting IsLocked. It then returns the
 * flag, read back, inside a success envelope, and this path has no error response.
 */
using Newtonsoft.Json.Linq;
using PocApplication.Serialization;
using Utilities;

using System.Threading.Tasks;

namespace PocApplication.PostHandlers
{
    internal class LockPostHandler
    {
        public string Resource => "lock";
        private PointOfCareApplication application;

        public LockPostHandler(PointOfCareApplication application)
        {
            this.application = application;
        }

        internal Task<JavaScriptRequestResponse> HandleJsRequest(string resource, ResourceType type, string value = null)
        {
            application.IsLocked = true;
            // No work is awaited, so an already completed task is returned.
            return Task.FromResult(new JavaScriptRequestResponse()
            {
                Result = SerializationUtil.Serialize(new JSendSuccess<bool>(application.IsLocked), true),
                Status = true
            });
        }
    }
}
