/*
 * Prints a PDF sent from the JavaScript side. The body is Base64 text, which is decoded to bytes
 * and handed to the application's Print overload that takes bytes.
 */
using System;
using System.Threading.Tasks;
using PocApplication.DataObjects;
using Utilities;
using PocApplication.Serialization;
using System.Net.Http;
using System.IO.Compression;

namespace PocApplication.PostHandlers
{
    /// <summary>
    /// Handle printing a PDF document
    /// </summary>
    class PrintPdfPostHandler
    {
        #region resourcehandler

        internal IApplication Application
        {
            set;
            get;
        }

        public string Resource => "printpdf";
        #endregion

        public PrintPdfPostHandler(IApplication application)
        {
            Application = application;             
        }

        internal Task<JavaScriptRequestResponse> HandleJsRequest(string resource, ResourceType type, string value = null)
        {
            // Convert.FromBase64String throws on a null or malformed body, and that exception is
            // not caught here. Once Print returns, success is reported.
            var bytes = Convert.FromBase64String(value);
            Application.Print(bytes);
            return Task.FromResult<JavaScriptRequestResponse>(new JavaScriptRequestResponse()
                {
                    Status = true,
                    Result = new JSendSuccess<object>(null).Serialize(false)
                });
                
        }
    }
}
