/*
 * Answers a GET for the change count by awaiting the application's ChangeCount and wrapping the
 * integer in a JSend success envelope. The resource, type and value arguments are ignored, so
 * every call reports success unless ChangeCount throws.
 */
using System;
using System.Threading.Tasks;
using PocApplication.Serialization;
using Utilities;
namespace PocApplication.GetHandlers
{
    class ChangeCountGetHandler
    {
        PointOfCareApplication application;
        public string Resource => "changeCount";
        public ChangeCountGetHandler(PointOfCareApplication application)
        {
            this.application = application;
        }


        internal async Task<JavaScriptRequestResponse> HandleJsRequest(string resource, ResourceType type, string value = null)
        {
            var response = new JSendSuccess<int>(await application.ChangeCount());
            return new JavaScriptRequestResponse()
            {
                Result = response.Serialize(false),
                Status = true
            };
        }
    }
}
