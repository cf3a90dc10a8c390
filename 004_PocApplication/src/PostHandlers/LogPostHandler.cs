/*
 * Lets the JavaScript side write a line into the native log. A POSTed value is logged at Info
 * level, and an empty JSend success is returned.
 */
using System.Threading.Tasks;
using HwLog = JalbeRel.LoggingExtensions;
using Utilities;
using PocApplication.Serialization;
using Microsoft.Extensions.Logging;
using JalbeRel;

namespace PocApplication.PostHandlers
{
    class LogPostHandler
    {
        ILogger Log = Logging.CreateLogger<LogPostHandler>();
        public string Resource => "log";
        internal Task<JavaScriptRequestResponse> HandleJsRequest(string resource, ResourceType type, string value = null)
        {
            // A missing body is not treated as an error: nothing is logged, but the response still
            // reports success.
            if (value != null)
            {
                Log.Info(value);
                
            }
            return Task.FromResult<JavaScriptRequestResponse>(new JavaScriptRequestResponse()
                {
                    Result = new JSendSuccess<object>(null).Serialize(),
                    Status = true
                });
        }
    }
}
