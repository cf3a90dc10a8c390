using System.Threading.Tasks;
using PocApplication.Serialization;
using Utilities;

namespace PocApplication.GetHandlers
{
    /// <summary>
    /// The user-emulation state of the login: adminUserName is set only when an administrator
    /// logged in as "admin#AS#user", canWrite when that login may write (".RW").
    /// </summary>
    internal class EmulationGetHandler
    {
        public string Resource => "emulation";

        internal Task<JavaScriptRequestResponse> HandleJsRequest(string resource, ResourceType type, string value = null)
        {
            var credentials = PointOfCareCredentials.Instance;
            var emulation = new { credentials.AdminUserName, credentials.UserName, CanWrite = credentials.EmulateCanWrite };
            return Task.FromResult(new JavaScriptRequestResponse()
            {
                Result = new JSendSuccess<object>(emulation).Serialize(false),
                Status = true
            });
        }
    }
}
