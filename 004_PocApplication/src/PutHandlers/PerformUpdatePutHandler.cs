/*
 * Runs the application's postponed tasks on request, then reports success and echoes the request
 * value.
 */
using System.Threading.Tasks;
using Utilities;

namespace PocApplication.PutHandlers
{
    internal class PerformUpdatePutHandler
    {
        public string Resource => "performUpdate";
        private PointOfCareApplication application;

        public PerformUpdatePutHandler(PointOfCareApplication application)
        {
            this.application = application;
        }

        internal async Task<JavaScriptRequestResponse> HandleJsRequest(string resource, ResourceType type, string value = null)
        {
            await application.DoPostponedTasks();

            // There is no error envelope here; an exception from DoPostponedTasks propagates to
            // the caller instead.
            return new JavaScriptRequestResponse() { Result = SerializationUtil.Serialize(new PocApplication.Serialization.JSendSuccess<string>(value), false), Status = true };
        }
    }
}
