/*
 * Returns the credentials' UsePin flag as a JSend boolean.
 */
using System.Threading.Tasks;
using PocApplication.Serialization;
using Utilities;

namespace PocApplication.GetHandlers
{
    /// <summary>
    /// whether PIN login is enabled
    /// </summary>
    internal class UsePinGetHandler
    {
        public string Resource => "usepin";

        internal Task<JavaScriptRequestResponse> HandleJsRequest(string resource, ResourceType type, string value = null)
        {
            // The flag is set from the stored UsePin when the application is built and reset to
            // false by WipeApplicationData.
            return Task.FromResult(new JavaScriptRequestResponse()
            {
                Result = new JSendSuccess<bool>(PointOfCareCredentials.Instance.UsePin).Serialize(false),
                Status = true
            });
        }
    }
}
