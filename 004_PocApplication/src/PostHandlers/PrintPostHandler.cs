/*
 * Prints the current view through the application's parameterless Print and replies with an empty
 * JSend success. The request's resource, type and body are ignored.
 */
using System.Threading.Tasks;
using PocApplication.DataObjects;
using Utilities;
using PocApplication.Serialization;
using System.Net.Http;
using System.IO.Compression;

namespace PocApplication.PostHandlers
{
    /// <summary>
    /// Handle printing the current view
    /// </summary>
    class PrintPostHandler
    {
        #region resourcehandler

        internal IApplication Application
        {
            set;
            get;
        }

        public string Resource => "print";
        #endregion

        public PrintPostHandler(IApplication application)
        {
            Application = application;             
        }

        internal Task<JavaScriptRequestResponse> HandleJsRequest(string resource, ResourceType type, string value = null)
        {
            // Success is reported as soon as Print returns; Print gives no result to check.
            Application.Print();
            return Task.FromResult<JavaScriptRequestResponse>(new JavaScriptRequestResponse()
                {
                    Status = true,
                    Result = new JSendSuccess<object>(null).Serialize(false)
                });
                
        }
    }
}
