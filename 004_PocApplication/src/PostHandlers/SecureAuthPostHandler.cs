/*
 * Handles secure web authentication in two parts. HandleJsRequest sets the authenticator's server
 * and environment, turns on PIN use and starts secure sign-in through IApplication, replying at
 * once with an empty object. The outcome arrives later through the SecureAuthEvent handler
 * attached in the constructor. That handler exchanges the token for credentials over REST and
 * updates the authenticator and persistent data. Every branch ends by navigating to the login
 * page, with a message on failure.
 */
using System;
using System.Threading.Tasks;
using JalbeRel;
using PocApplication.GetHandlers;
using PocApplication.Rest;
using PocApplication.Serialization;
using Utilities;
using HwLog = JalbeRel.LoggingExtensions;
using Microsoft.Extensions.Logging;

namespace PocApplication.PostHandlers
{
    public class SecureAuthPostHandler
    {
        IApplication application;
        PointOfCareApplication pocApplication;
        public string Resource => "authlogin";
        ILogger Log = Logging.CreateLogger<SecureAuthPostHandler>();
        public SecureAuthPostHandler(IApplication application, PointOfCareApplication pocApplication)
        {
            this.application = application;
            this.pocApplication = pocApplication;
            // Each constructed instance adds one more subscriber to SecureAuthEvent.
            application.SecureAuthEvent += async delegate (object sender, SecureAuthEventArgs e)
            {
                Log.Info("Secure auth event with success = " + e.Success);

                if (e.Success)
                {
                    JSendResponse response;
                    try
                    {
                        // If the token call throws, the user is sent back to the login page with
                        // the exception's message.
                        response = await PocRestCalls.PostMobileToken(e.Token);

                    }
                    catch (Exception ex)
                    {

                        pocApplication.NavigateToLoginPage("Login failed: " + ex.Message, false, false);
                        return;
                    }

                    if (response.Status == StatusValue.success)
                    {
                        // A success status is taken to mean the response is a JSendSuccess
                        // carrying SecureAuthInfo. The cast yields the user name, password and PIN
                        // day limit.
                        var info = ((JSendSuccess<SecureAuthInfo>)response).Data;

                        pocApplication.Authenticator.UserName = info.UserName;
                        pocApplication.Authenticator.Password = info.Password;

                        // Only a device with an assigned positive id gets its stored credentials
                        // updated and its keys reset; a missing or zero id skips this.
                        if (pocApplication.PersistentDataValues.DeviceId!= null && pocApplication.PersistentDataValues.DeviceId > 0)
                        {
                            PointOfCareCredentials.Instance.UserName = info.UserName;
                            PointOfCareCredentials.Instance.Password = info.Password;
                            await pocApplication.Authenticator.ResetKeys();
                        }

                        // PinDays becomes the limit later compared against the days since this
                        // authentication, which is recorded as now. PassByPin is also cleared.
                        pocApplication.PersistentDataValues.MaxDaysBetweenServerAuth = info.PinDays;
                        pocApplication.PersistentDataValues.LastServerAuthenticationTime = DateTime.UtcNow;
                        pocApplication.PersistentDataValues.PassByPin = null;

                        if (!pocApplication.Authenticator.IsRegistered && !(await pocApplication.Authenticator.Register()))
                        {
                            pocApplication.NavigateToLoginPage((pocApplication.Authenticator.FailureMessage ?? "Unable to register device"), false, false);
                            return;
                        }
                        // The credentials are set again after registration, and UsePin is turned
                        // on, before the login page is shown with its third argument true.
                        pocApplication.Authenticator.UserName = info.UserName;
                        pocApplication.Authenticator.Password = info.Password;
                        pocApplication.Authenticator.UsePin = true;
                        pocApplication.NavigateToLoginPage(null, false, true);
                    }
                    else
                    {
                        pocApplication.NavigateToLoginPage("Login failed: Unable to authenticate web token", false, false);
                    }
                }
                else if (e.Offline)
                {
                    pocApplication.Authenticator.UserName = pocApplication.PersistentDataValues.UserName;
                    var lastLoginTime = pocApplication.PersistentDataValues.LastServerAuthenticationTime;
                    var maxDays = pocApplication.PersistentDataValues.MaxDaysBetweenServerAuth;
                    var timeBetweenServerLogin = DateTime.UtcNow - lastLoginTime;
                    // Offline sign-in follows the same rule as the credential login. With maxDays
                    // 7, a gap of 7 days and some hours still allows offline use, while 8 days
                    // requires going online.
                    if (timeBetweenServerLogin.Days > maxDays)
                    {
                        pocApplication.NavigateToLoginPage("Must authenticate online. Please connect to the internet and try again.", false, false);
                    }
                    else
                    {
                        pocApplication.NavigateToLoginPage(null, true, false);
                    }
                }
                else
                {
                    // Some other error -- proceed and let them know
                    pocApplication.NavigateToLoginPage("Login failed: " + e.Message, false, false);
                }
            };

        }

        internal async Task<JavaScriptRequestResponse> HandleJsRequest(string resource, ResourceType type, string value = null)
        {
            LoginObject login;


            login = value.Deserialize<LoginObject>();
            pocApplication.Authenticator.Server = login.server;
            pocApplication.Authenticator.Environment = pocApplication.Environment;
            pocApplication.Authenticator.UsePin = true;

            // Production is detected by a case-insensitive substring match of the server URL
            // against a fixed host fragment; any other server counts as non-production.
            var isProduction = login.server.ToLower().Contains("://mobile.vendor.example");
            application.SecureAuthLogin(isProduction);
            return new JavaScriptRequestResponse()
            {
                Status = true,
                Result = "{}",
            };
        }

    }
}
