/*
 * Builds a LoginObject from the application's PersistentDataValues and returns it as a JSend
 * success for the login page's form.
 */
using System.Threading.Tasks;
using PocApplication.Serialization;
using Utilities;

namespace PocApplication.GetHandlers
{
    /// <summary>
    /// Prefills the login page with the values the last login stored (LoginPostHandler's
    /// SavePersistentLoginData); password and PIN are never returned.
    /// </summary>
    internal class LoginGetHandler
    {
        PointOfCareApplication application;
        public string Resource => "login";
        public LoginGetHandler(PointOfCareApplication application)
        {
            this.application = application;
        }

        internal Task<JavaScriptRequestResponse> HandleResource(string resource, ResourceType type, string value = null)
        {
            var data = application.PersistentDataValues;
            // Only these six fields are filled; password, Pin, uploadLogs and the getNew flags
            // keep their defaults of null or false. viewsDirectory comes from
            // NonDefaultViewsDirectory and server from ServerUrl.
            var login = new LoginObject()
            {
                userName = data.UserName,
                server = data.ServerUrl,
                changeViewsDirectory = data.ChangeViewsDirectory,
                viewsDirectory = data.NonDefaultViewsDirectory,
                disableUpdates = data.DisableAutoUpdates,
                usePin = data.UsePin
            };
            // Nothing here touches the server or the databases, so this answer is available before
            // login.
            return Task.FromResult(new JavaScriptRequestResponse()
            {
                Result = new JSendSuccess<LoginObject>(login).Serialize(false),
                Status = true
            });
        }
    }
}
