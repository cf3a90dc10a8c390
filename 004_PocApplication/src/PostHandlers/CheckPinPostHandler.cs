/*
 * Checks a PIN sent from the JavaScript side. If it matches, it either unlocks a session that is
 * already logged in, or runs a full login followed by application start-up. Every outcome comes
 * back as a serialized success or error envelope whose Status matches it, and IsLocked is cleared
 * only on the two success paths.
 */
using System;
using System.Threading.Tasks;
using PocApplication.Serialization;
using Utilities;

using Microsoft.Extensions.Logging;
using JalbeRel;

namespace PocApplication.PostHandlers
{
    internal class CheckPinPostHandler
    {
        public string Resource => "checkpin";
        private PointOfCareApplication application;
        private ILogger Log = Logging.CreateLogger<CheckPinPostHandler>();

        public CheckPinPostHandler(PointOfCareApplication application)
        {
            this.application = application;
        }

        internal async Task<JavaScriptRequestResponse> HandleJsRequest(string resource, ResourceType type, string value = null)
        {
            string pin = value;
            // A wrong PIN is rejected before any login state is read or changed, so IsLocked keeps
            // its current value.
            if (!application.Authenticator.CheckPin(pin))
            {
                return new JavaScriptRequestResponse()
                {
                    Result = SerializationUtil.Serialize(new JSendError("Incorrect PIN"), true),
                    Status = false
                };
            }

            var auth = application.Authenticator;
            // With a session already active, the PIN only unlocks; login and start-up are not
            // repeated.
            if (auth.LoggedIn)
            {
                application.IsLocked = false;
                return new JavaScriptRequestResponse()
                {
                    Result = SerializationUtil.Serialize(new JSendSuccess<object>(null), true),
                    Status = true
                };
            }
            // The three steps short-circuit left to right, so a step runs only if every earlier
            // one returned true, and FailureMessage reports whichever step stopped the chain.
            if (!auth.InitWithPin(pin) || !auth.TryLoginOffline() || !auth.DoLogin())
            {
                return new JavaScriptRequestResponse()
                {
                    Result = SerializationUtil.Serialize(new JSendError(auth.FailureMessage), true),
                    Status = false
                };
            }

            string startResult = await application.StartApplication();
            // StartApplication signals success with null; any other string is its error text and
            // is passed back unchanged.
            if (startResult != null)
            {
                return new JavaScriptRequestResponse()
                {
                    Result = SerializationUtil.Serialize(new JSendError(startResult), true),
                    Status = false
                };
            }

            Log.Info("Login: Login successful.");

            application.IsLocked = false;
            return new JavaScriptRequestResponse()
            {
                Result = SerializationUtil.Serialize(new JSendSuccess<object>(null), true),
                Status = true
            };
        }
    }
}
