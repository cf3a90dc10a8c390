/*
 * Reports the application's IsLocked flag to the page as a JSend boolean.
 */
using System.Threading.Tasks;
using PocApplication.Serialization;
using Utilities;

namespace PocApplication.GetHandlers
{
    internal class IsLockedGetHandler
    {
        PointOfCareApplication application;
        public string Resource => "islocked";
        public IsLockedGetHandler(PointOfCareApplication application)
        {
            this.application = application;
        }

        /// <summary>
        /// Reads the flag at call time. StartApplication and Logout set it to false; other code can
        /// set it through the public setter.
        /// </summary>
        internal Task<JavaScriptRequestResponse> HandleJsRequest(string resource, ResourceType type, string value = null)
        {
            return Task.FromResult(new JavaScriptRequestResponse()
            {
                Result = new JSendSuccess<bool>(application.IsLocked).Serialize(false),
                Status = true
            });
        }
    }
}
