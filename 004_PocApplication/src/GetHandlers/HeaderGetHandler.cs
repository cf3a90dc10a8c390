using System;
using System.Threading.Tasks;
using JalbeRel;
using Microsoft.Extensions.Logging;
using PocApplication.Rest;
using PocApplication.Serialization;
using Utilities;

namespace PocApplication.GetHandlers
{
    /// <summary>
    /// The agency header text. When online it is fetched from the server and stored for the
    /// server in use; offline, or when the server fails, the stored text is returned.
    /// </summary>
    internal class HeaderGetHandler
    {
        private static readonly ILogger Log = Logging.CreateLogger<HeaderGetHandler>();
        public string Resource => "header";
        public PersistentData Persistent { get; set; }

        internal async Task<JavaScriptRequestResponse> HandleJsRequest(string resource, ResourceType type, string value = null)
        {
            if (PointOfCareApplication.application.IsOnline())
            {
                try
                {
                    Persistent.Header = await PocRestCalls.GetHeader();
                }
                catch (Exception ex)
                {
                    Log.Warn("HeaderGetHandler: could not get the header from the server, using the stored one", ex);
                }
            }
            return new JavaScriptRequestResponse()
            {
                Result = new JSendSuccess<string>(Persistent.Header).Serialize(false),
                Status = true
            };
        }
    }
}
