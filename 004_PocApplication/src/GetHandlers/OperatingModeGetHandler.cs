/*
 * Returns the stored LastOperatingMode, as its mode string, in a JSend success.
 */
using System.Threading.Tasks;
using PocApplication.Serialization;
using Utilities;

namespace PocApplication.GetHandlers
{
    /// <summary>
    /// the stored operating mode: "production" or "development"
    /// </summary>
    internal class OperatingModeGetHandler : AbstractResourceHandler
    {
        /// <summary>
        /// Supplied by the constructor. LastOperatingMode is read from it on every request, so a
        /// mode stored later is reported.
        /// </summary>
        PersistentData persistentData;
        public override string Resource => "operatingmode";

        public OperatingModeGetHandler(PersistentData persistentData)
        {
            this.persistentData = persistentData;
        }

        /// <summary>
        /// Ignores the query values and the second segment.
        /// </summary>
        protected override Task<JavaScriptRequestResponse> DoHandleJsRequest()
        {
            return Task.FromResult(new JavaScriptRequestResponse()
            {
                Result = new JSendSuccess<string>(persistentData.LastOperatingMode.ModeString()).Serialize(false),
                Status = true
            });
        }
    }
}
