/*
 * Returns the host's IsOnline result as a JSend boolean.
 */
using System.Threading.Tasks;
using PocApplication.Serialization;
using Utilities;

namespace PocApplication.GetHandlers
{
    /// <summary>
    /// whether the device is online
    /// </summary>
    internal class NetworkAvailableGetHandler : AbstractResourceHandler
    {
        public override string Resource => "networkavailable";

        /// <summary>
        /// Asks the host through the static PointOfCareApplication.application on every request.
        /// Nothing is cached, so the answer follows the current connection.
        /// </summary>
        protected override Task<JavaScriptRequestResponse> DoHandleJsRequest()
        {
            return Task.FromResult(new JavaScriptRequestResponse()
            {
                Result = new JSendSuccess<bool>(PointOfCareApplication.application.IsOnline()).Serialize(false),
                Status = true
            });
        }
    }
}
