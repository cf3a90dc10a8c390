using System.Threading.Tasks;
using PocApplication.Serialization;
using Utilities;

namespace PocApplication.GetHandlers
{
    /// <summary>
    /// The application's log level (e.g. "INFO"), so the page can filter what it posts to "log".
    /// </summary>
    internal class LogGetHandler
    {
        PointOfCareApplication application;
        public string Resource => "log";
        public LogGetHandler(PointOfCareApplication application)
        {
            this.application = application;
        }

        internal Task<JavaScriptRequestResponse> HandleJsRequest(string resource, ResourceType type, string value = null)
        {
            return Task.FromResult(new JavaScriptRequestResponse()
            {
                Result = new JSendSuccess<string>(application.PersistentDataValues.LogLevel).Serialize(false),
                Status = true
            });
        }
    }
}
