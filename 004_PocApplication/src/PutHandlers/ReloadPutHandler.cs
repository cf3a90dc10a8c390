/*
 * Sends the application back to its main page on request and answers with an empty success
 * envelope.
 */
using System.Threading.Tasks;
using Utilities;

namespace PocApplication.PutHandlers
{
    internal class ReloadPutHandler
    {
        public string Resource => "reload";
        private PointOfCareApplication application;

        public ReloadPutHandler(PointOfCareApplication application)
        {
            this.application = application;
        }

        internal Task<JavaScriptRequestResponse> HandleJsRequest(string resource, ResourceType type, string value = null)
        {
            // Navigation is called synchronously, and the reply is a completed task built once
            // that call returns.
            application.NavigateToMainPage();
            return Task.FromResult(new JavaScriptRequestResponse()
            {
                Result = SerializationUtil.Serialize(new PocApplication.Serialization.JSendSuccess<object>(null), false),
                Status = true
            });
        }
    }
}
