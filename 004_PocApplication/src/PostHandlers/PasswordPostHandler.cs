/*
 * Handles password changes and password-reset tokens for the JavaScript side. The action segment
 * of the resource string picks the branch. For resettoken, the body goes to the reset-token REST
 * call. For anything else, the body is read as currentPassword and newPassword and the change is
 * posted. On success, the stored password is updated and the authenticator re-registers and logs
 * in with it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Utilities;
using PocApplication.Serialization;
using PocApplication.Rest;

namespace PocApplication.PostHandlers
{

    class PasswordPostHandler
    {
        readonly PointOfCareApplication application;
        public PasswordPostHandler(PointOfCareApplication application)
        {
            this.application = application;
        }

        #region IResourcehandler
        public string Resource => "password";
        internal async Task<JavaScriptRequestResponse> HandleJsRequest(string resource, ResourceType type, string value = null)
        {
            string res;
            string first;
            string action;
            string third;
            Dictionary<string, string> parameters;
            AbstractResourceHandler.ParseResourceString(resource, out res, out first, out action, out third, out parameters);


            var response = new JavaScriptRequestResponse();
            // This branch runs before the body check, so a null body is passed on as is. The
            // server's reply becomes the Result unchanged, and Status only reflects whether a
            // reply came back.
            if(action == "resettoken")
            {
                var s = await PocRestCalls.PostResetPasswordToken(value);
                response.Result = s; 
                response.Status = s != null;
                return response;
            }

            if (value == null)
            {
                response.Status = false;
                response.Result = new JSendError("No message body").Serialize(false);
                return response;
            }
                
            // The anonymous object only serves as a shape for Deserialize, giving body typed
            // currentPassword and newPassword properties.
            var body = new
            { 
                currentPassword = "",
                newPassword = "",

            };

            body = value.Deserialize(body);


            var changeResponse = await PocRestCalls.PostChangePassword(body.currentPassword, body.newPassword);
            bool isSuccess = changeResponse.Deserialize<JSendResponse>().Status == StatusValue.success;

            // Status is true even when the change is refused; the outcome is carried by the JSend
            // status inside the forwarded server reply.
            response.Result = changeResponse;
            response.Status = true;
            if (!isSuccess)
            {
                return response;
            }

            // UserId and PersonId are read before the re-registration and login calls and written
            // back after them. This way they keep their values from before the change, whatever
            // those calls set.
            long userId = PointOfCareCredentials.Instance.UserId;
            long personId = PointOfCareCredentials.Instance.PersonId;

            PointOfCareCredentials.Instance.Password = body.newPassword;
			application.Authenticator.UserName = PointOfCareCredentials.Instance.UserName;
			application.Authenticator.Password = PointOfCareCredentials.Instance.Password;
			application.Authenticator.Server = PointOfCareCredentials.Instance.ServerAddress;
			application.Authenticator.Environment = application.Environment;
            // The results of Register, TryLoginOffline and DoLogin are not checked, since the
            // response already reports the successful change.
            await application.Authenticator.Register();
			application.Authenticator.TryLoginOffline();
			application.Authenticator.DoLogin();
            PointOfCareCredentials.Instance.UserId = userId;
            PointOfCareCredentials.Instance.PersonId = personId;

            return response;
            
        }
        #endregion

    }
}
