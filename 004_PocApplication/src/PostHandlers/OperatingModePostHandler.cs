/*
 * Stores the operating mode chosen on the JavaScript side. The body is converted to an
 * OperatingMode and saved as the persistent LastOperatingMode.
 */
using System;
using System.Threading.Tasks;
using HwLog = JalbeRel.LoggingExtensions;
using Utilities;
using PocApplication.Serialization;

namespace PocApplication.PostHandlers
{
    class OperatingModePostHandler
    {
        PersistentData persistentData;
        public string Resource => "operatingmode";
        

        public OperatingModePostHandler(PersistentData persistentData)
        {
            this.persistentData = persistentData;
        }

        internal Task<JavaScriptRequestResponse> HandleJsRequest(string resource, ResourceType type, string value = null)
        {
            OperatingMode mode;
            // Mode signals an unrecognised value with ArgumentException. That becomes an "Invalid
            // mode" JSend error with Status false, and the stored mode is left unchanged. Other
            // exceptions are not caught here.
            try {
                mode = OperatingModeExtensions.Mode(value);
            }
            catch(ArgumentException){
                return Task.FromResult<JavaScriptRequestResponse>(new JavaScriptRequestResponse()
                    {
                        Result = new JSendError("Invalid mode").Serialize(false),
                        Status = false
                    });
            }


            persistentData.LastOperatingMode = mode;

            return Task.FromResult<JavaScriptRequestResponse>(new JavaScriptRequestResponse()
                {
                    Result = new JSendSuccess<object>(null).Serialize(),
                    Status = true
                });
        }
    }
}
