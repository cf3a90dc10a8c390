/*
 * Sets the PIN once the user has proven their credentials online. Using the credentials already
 * set on the authenticator, it logs in online, runs DoLogin and starts the application. Only then
 * is the posted body stored as the authenticator's PIN.
 */
using System;
using System.Threading.Tasks;
using JalbeRel;
using PocApplication.GetHandlers;
using PocApplication.Serialization;
using Utilities;
using HwLog = JalbeRel.LoggingExtensions;
using Microsoft.Extensions.Logging;

namespace PocApplication.PostHandlers
{
    public class SetPinPostHandler
    {
        PointOfCareApplication application;
        public string Resource => "setpin";

        ILogger Log = Logging.CreateLogger<SetPinPostHandler>();
        public SetPinPostHandler(PointOfCareApplication application)
        {
            this.application = application;
        }

        internal async Task<JavaScriptRequestResponse> HandleJsRequest(string resource, ResourceType type, string value = null)
        {
            if (Log.IsEnabled(LogLevel.Debug))
            {
                Log.Debug("resource: " + resource + " type: " + type);
            }
            

            string pin = value;

            var response = new JavaScriptRequestResponse();

            // DoLogin runs only if the online login succeeded. Either failure returns the
            // authenticator's FailureMessage as a JSend error.
            if (!application.Authenticator.TryLoginOnline(false) || !application.Authenticator.DoLogin())
            {
                response.Result = new JSendError(application.Authenticator.FailureMessage).Serialize();
                response.Status = false;
                if (Log.IsEnabled(LogLevel.Debug))
                {
                    Log.Debug("TryLoginOnline or DoLogin returned false. FailureMessage: " + application.Authenticator.FailureMessage);
                }

                return response;

            }

            // StartApplication is called without download flags. A non-null message returns before
            // the PIN is stored, so a failed start leaves the PIN unchanged.
            var failMessage = await application.StartApplication();
            if (failMessage != null)
            {
                response.Result = new JSendError(failMessage).Serialize();
                response.Status = false;
                if (Log.IsEnabled(LogLevel.Debug))
                {
                    Log.Debug("StartApplication failed. failureMessage: " + failMessage);
                }
                return response;
            }

            Log.Info("Login: Login successful. Setting PIN.");

            // The body is used as the PIN as is, with no format check.
            application.Authenticator.Pin = pin;

            return new JavaScriptRequestResponse()
            {
                Result = new JSendSuccess<object>(null).Serialize(),
                Status = true
            };
        }
    }
}
