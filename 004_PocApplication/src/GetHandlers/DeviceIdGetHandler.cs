/*
 * Returns the device id held by the shared PointOfCareCredentials singleton, converted with
 * ToString, inside a JSend success envelope.
 */
using System.Threading.Tasks;
using PocApplication.Serialization;
using Utilities;
using SQLite2Json;

namespace PocApplication.GetHandlers
{
    /// <summary>
    /// get the device id that may have been assigned
    /// </summary>
    class DeviceIdGetHandler : AbstractResourceHandler
    {
        #region resourcehandler

        public override string Resource => "deviceid";
        #endregion
        protected override Task<JavaScriptRequestResponse> DoHandleJsRequest()
        {
            // The work is synchronous, so the result is wrapped with Task.FromResult to fit the
            // asynchronous override.
            var response = new JSendSuccess<string>(PointOfCareCredentials.Instance.DeviceId.ToString());
            return Task.FromResult<JavaScriptRequestResponse>(new JavaScriptRequestResponse()
                {
                    Result = response.Serialize(false),
                    Status = true
                });
        }

    }
}
