/*
 * Drives login from a JSON body holding a LoginObject inside a JSend success wrapper. The login
 * settings are persisted first, then one of two paths runs. The PIN path initialises the
 * authenticator with the PIN and starts the application. The credential path registers the device
 * if needed, authenticates offline or online depending on the time since the last server
 * authentication, then runs DoLogin, optionally uploads logs and starts the application with the
 * requested download flags. Every failure goes through FailLogin.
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
    /// <summary>
    ///     Handles login resource POST
    /// </summary>
    public class LoginPostHandler
    {
        PointOfCareApplication application;
        public string Resource => "login";
        ILogger Log = Logging.CreateLogger<LoginPostHandler>();
        public LoginPostHandler(PointOfCareApplication application)
        {
            this.application = application;
        }

        /// <summary>
        ///     Handles a login request
        /// </summary>
        internal async Task<JavaScriptRequestResponse> HandleJsRequest(string resource, ResourceType type, string value = null)
        {
            // The body is logged only at Debug level, with the password cut out: the text from the
            // "password" key up to the "server" key is dropped, so {"password":"x","server":"s"}
            // logs as {"server":"s"}. If either key is missing or server comes first, null is
            // logged instead of the body.
            if (Log.IsEnabled(LogLevel.Debug))
            {
                string valueWithoutPassword = null;
                if (value != null)
                {
                    int passIndex = value.IndexOf("\"password\"");
                    int serverIndex = value.IndexOf("\"server\"");
                    if (passIndex != -1 && serverIndex != -1 && serverIndex > passIndex)
                    {
                        valueWithoutPassword = value.Substring(0, passIndex) + value.Substring(serverIndex);
                    }
                }
                Log.Debug("resource: " + resource + " type: " + type + " valueWithoutPassword: " + valueWithoutPassword);
            }
            JSendSuccess<LoginObject> login;
            login = value.Deserialize<JSendSuccess<LoginObject>>();

            var loginData = login.Data;

            // This runs before any authentication, so the entered user name, server and view
            // settings are saved even when the login below fails.
            SavePersistentLoginData(loginData);

            var authenticator = application.Authenticator;

            // The PIN path needs both the usePin flag and a non-null PIN. Otherwise control falls
            // through to the credential path, even when usePin is set.
            if (loginData.usePin && loginData.Pin != null)
            {
                
                if (authenticator.InitWithPin(loginData.Pin))
                {
                    // A null message means the start succeeded. Here StartApplication is called
                    // without the download flags used on the credential path.
                    var failMessage = await application.StartApplication();
                    if (failMessage != null)
                    {
                        if (Log.IsEnabled(LogLevel.Debug))
                            Log.Debug("failMessage: " + failMessage);
                        return FailLogin(failMessage);
                    }
                    Log.Info("Login: Login successful.");
                    return new JavaScriptRequestResponse()
                    {
                        Result = new JSendSuccess<object>(null).Serialize(),
                        Status = true
                    };

                }
                else
                {
                    if (Log.IsEnabled(LogLevel.Debug))
                        Log.Debug("PIN invalid");
                    return FailLogin("PIN invalid");
                }

            }

            // The credential path clears UsePin and loads the entered credentials into the
            // authenticator before the registration and login calls below.
            authenticator.UsePin = false;
            authenticator.UserName = loginData.userName;
            authenticator.Password = loginData.password;
            authenticator.Server = loginData.server;
            authenticator.Environment = application.Environment;

            // Registration is attempted only for an unregistered device; a registered one goes
            // straight to the authentication checks.
            if (!authenticator.IsRegistered && !(await authenticator.Register()))
            {
                if (Log.IsEnabled(LogLevel.Debug))
                    Log.Debug("Register device failed. FailureMessage: " + authenticator.FailureMessage);
                return FailLogin(authenticator);
            }

            var lastLoginTime = application.PersistentDataValues.LastServerAuthenticationTime;
            var maxDays = application.PersistentDataValues.MaxDaysBetweenServerAuth;

            // Days counts whole days, so online login is forced only once the gap exceeds maxDays.
            // With maxDays 10, a gap of 10 days 20 hours gives Days 10 and still allows the
            // offline attempt, while 11 days forces online.
            var timeBetweenServerLogin = DateTime.UtcNow - lastLoginTime;
            if (Log.IsEnabled(LogLevel.Debug))
                Log.Debug("timeBetweenServerLogin.Days: " + timeBetweenServerLogin.Days + " maxDaysBetweenServerLogin: " + maxDays);
            if (timeBetweenServerLogin.Days > maxDays)
            {
                if (!authenticator.TryLoginOnline(true))
                {
                    if (Log.IsEnabled(LogLevel.Debug))
                        Log.Debug("TryLoginOnline returned false. FailureMessage: " + authenticator.FailureMessage);
                    return FailLogin(authenticator);
                }
            }
            else if (!authenticator.TryLoginOffline() && !authenticator.TryLoginOnline(true))
            {
                if (Log.IsEnabled(LogLevel.Debug))
                    Log.Debug("TryLoginOffline and TryLoginOnline returned false. FailureMessage: " + authenticator.FailureMessage);
                return FailLogin(authenticator);
            }

            if (Log.IsEnabled(LogLevel.Debug))
                Log.Debug("authenticator.LoggedInOnline: " + authenticator.LoggedInOnline + " login.getNewUi: " + login.Data.getNewUi + " login.getNewDeviceDb: " + login.Data.getNewDeviceDb + " login.getNewDrugDb: " + login.Data.getNewDrugDb + " login.getNewResourceDb: " + login.Data.getNewResourceDb);
            // If a download of the UI or a database was requested but the session so far is
            // offline only, an online login is also required. The login fails if that online login
            // cannot be made.
            if (!authenticator.LoggedInOnline)
            {
                if (login.Data.getNewUi || login.Data.getNewDeviceDb || login.Data.getNewDrugDb || login.Data.getNewResourceDb)
                {
                    if (!authenticator.TryLoginOnline(true))
                    {
                        if (Log.IsEnabled(LogLevel.Debug))
                            Log.Debug("TryLoginOnline returned false. FailureMessage: " + authenticator.FailureMessage);
                        return FailLogin(authenticator);
                    }
                }

            }

            Log.Info("Login: Login for user " + PointOfCareCredentials.Instance.UserName + ", server " + PointOfCareCredentials.Instance.ServerAddress);
            if (!authenticator.DoLogin())
            {
                if (Log.IsEnabled(LogLevel.Debug))
                    Log.Debug("DoLogin returned false. FailureMessage: " + authenticator.FailureMessage);
                return FailLogin(authenticator);
            }

            // Logs are uploaded after DoLogin and before StartApplication when the body asks for
            // it. The upload does not change the login result.
            if (loginData.uploadLogs)
            {
                await application.UploadLogs();
            }

            // The four download flags from the body are passed in the order UI, device, resource,
            // drug.
            var failureMessage = await application.StartApplication(login.Data.getNewUi, login.Data.getNewDeviceDb, login.Data.getNewResourceDb, login.Data.getNewDrugDb);
            if (failureMessage != null)
            {
                if (Log.IsEnabled(LogLevel.Debug))
                    Log.Debug("StartApplication failed. FailureMessage: " + failureMessage);
                return FailLogin(failureMessage);
            }

            Log.Info("Login: Login successful.");
            return new JavaScriptRequestResponse()
            {
                Result = new JSendSuccess<object>(null).Serialize(),
                Status = true
            };
        }

        private void SavePersistentLoginData(LoginObject login)
        {
            application.PersistentDataValues.UserName = login.userName;
            application.PersistentDataValues.ServerUrl = login.server;
            application.PersistentDataValues.ChangeViewsDirectory = login.changeViewsDirectory;
            application.PersistentDataValues.NonDefaultViewsDirectory = login.viewsDirectory;
            application.PersistentDataValues.DisableAutoUpdates = login.disableUpdates;
            

        }

        /// <summary>
        /// If no message is given, a fixed startup error text is used. The failure is logged at
        /// Error level and returned as a JSend error with Status false.
        /// </summary>
        JavaScriptRequestResponse FailLogin(string failureMessage)
        {
            if (failureMessage == null)
            {
                failureMessage = "The software has encountered an unexpected error during startup (6)";
            }
            Log.Error("LoginPostHandler: Login failed: " + failureMessage);
            return new JavaScriptRequestResponse()
            {
                Result = new JSendError(failureMessage).Serialize(),
                Status = false
            };
        }

        /// <summary>
        /// Uses the authenticator's FailureMessage when it has one, and otherwise a different fixed
        /// startup text from the string overload's default.
        /// </summary>
        JavaScriptRequestResponse FailLogin(IAuthenticator unauth)
        {
            if (unauth.FailureMessage != null)
            {
                return FailLogin(unauth.FailureMessage);
            }
            return FailLogin("The software has encountered an unexpected error during startup (7)");
        }


    }
}
