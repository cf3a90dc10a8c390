/*
 * Returns the stored LastServerConnectTime as a JSend DateTime.
 */
using System;
using System.Threading.Tasks;
using PocApplication.Serialization;
using Utilities;

namespace PocApplication.GetHandlers
{
    /// <summary>
    /// the last successful contact with the server (UTC)
    /// </summary>
    internal class LastConnectTimeGetHandler
    {
        public string Resource => "lastconnecttime";
        /// <summary>
        /// Must be assigned before the first request, because HandleJsRequest reads it without a
        /// null check.
        /// </summary>
        public PersistentData Persistent { get; set; }

        internal Task<JavaScriptRequestResponse> HandleJsRequest(string resource, ResourceType type, string value = null)
        {
            // The time is not fetched again; the answer is whatever the stored data holds.
            return Task.FromResult(new JavaScriptRequestResponse()
            {
                Result = new JSendSuccess<DateTime>(Persistent.LastServerConnectTime).Serialize(false),
                Status = true
            });
        }
    }
}
