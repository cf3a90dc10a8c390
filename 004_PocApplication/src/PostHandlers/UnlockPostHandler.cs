/*
 * Unlocks a locked application when the posted user name and password match the credentials stored
 * in PointOfCareCredentials.
 */
using System;
using System.Threading.Tasks;
using PocApplication.GetHandlers;
using PocApplication.Serialization;
using Utilities;

namespace PocApplication.PostHandlers
{
    class UnlockPostHandler
    {
        PointOfCareApplication application;
        public string Resource => "unlock";
        public UnlockPostHandler(PointOfCareApplication application)
        {
            this.application = application;
        }

        internal Task<JavaScriptRequestResponse> HandleJsRequest(string resource, ResourceType type, string value = null)
        {
            LoginObject login;
            login = value.Deserialize<LoginObject>();
            // The user name match ignores case, so "ABC" matches "abc", while the password must
            // match exactly. On success IsLocked is cleared; otherwise a JSend error is returned
            // and the lock stays.
            if(login.userName.ToLower() == PointOfCareCredentials.Instance.UserName.ToLower() && login.password == PointOfCareCredentials.Instance.Password)
            {
                application.IsLocked = false;
                return Task.FromResult<JavaScriptRequestResponse>(new JavaScriptRequestResponse()
                    {
                        Result = new JSendSuccess<object>(null).Serialize(),
                        Status = true
                    });

            }

            return Task.FromResult<JavaScriptRequestResponse>(new JavaScriptRequestResponse()
                {
                    Result = new JSendError("Invalid username and/or password").Serialize(false),
                    Status = false
                });

        }
    }
}
