using System;
using System.Threading.Tasks;
using PocApplication.Serialization;
using Utilities;

namespace PocApplication.GetHandlers
{
    /// <summary>
    /// whether a PIN (offline) login is still allowed: the last server login is no more than
    /// MaxDaysBetweenServerAuth days ago, the same test LoginPostHandler makes
    /// </summary>
    internal class NDaysPinValidGetHandler
    {
        PointOfCareApplication application;
        public string Resource => "ndayspinvalid";
        public NDaysPinValidGetHandler(PointOfCareApplication application)
        {
            this.application = application;
        }

        internal Task<JavaScriptRequestResponse> HandleJsRequest(string resource, ResourceType type, string value = null)
        {
            var data = application.PersistentDataValues;
            var valid = (DateTime.UtcNow - data.LastServerAuthenticationTime).Days <= data.MaxDaysBetweenServerAuth;
            return Task.FromResult(new JavaScriptRequestResponse()
            {
                Result = new JSendSuccess<bool>(valid).Serialize(false),
                Status = true
            });
        }
    }
}
