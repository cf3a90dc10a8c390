namespace PocApplication
{
    using System;
    using System.Threading.Tasks;

    /// <summary>
    /// This interface takes the place of a local RUA in a lightly connected application.
    /// That being said, the interface *does* require connectivity to the cloud to login since that's
    /// where it can perform the actual authentication.  But once you're authenticated into
    /// the aplication and don't want to logout you can always open it, type your pin in and play in
    /// "offline" mode.  LoggedInOnline and LoggedInOffline reflect the current login state and can be used to
    /// "fish out" every functionality in  your app for being offline.  A nice indicator
    /// as to whether you're online or offline is to subscribe to the ServerChanged event and
    /// look at the args to see if the a new server address equals our offline server address.
    /// Note: Since LoggedInOnline and LoggedInOffline are bool properties you can totally fool
    /// them with a catch-22 situation by doing something like:
    /// <code>
    /// if (something-went-wrong && svr.LoggedInOffline)
    ///     popup "sorry, you can't do that when you're connected"
    /// </code>
    /// So you actually might want to be careful.
    /// </summary>
    public interface IAuthenticator
    {
        /// <summary>
        /// UserName setter
        /// </summary>
        string UserName { set; }

        /// <summary>
        /// Password setter
        /// </summary>
        string Password { set; }

        /// <summary>
        /// PIN setter
        /// </summary>
        string Pin { set; }

        /// <summary>
        /// Server setter
        /// </summary>
        string Server { set; }

        /// <summary>
        /// OnlineAuthenticationTime getter
        /// </summary>
        DateTime OnlineAuthenticationTime { get; }

        /// <summary>
        /// FailureMessage getter
        /// </summary>
        string FailureMessage { get; }

        /// <summary>
        /// LoggedInOnline getter
        /// </summary>
        bool LoggedInOnline { get; }

        /// <summary>
        /// LoggedInOffline getter
        /// </summary>
        bool LoggedInOffline { get; }

        /// <summary>
        /// LoggedIn getter
        /// </summary>
        bool LoggedIn { get; }

        /// <summary>
        /// IsRegistered getter
        /// </summary>
        bool IsRegistered { get; }

        /// <summary>
        /// IsDeviceIdValid getter
        /// </summary>
        bool IsDeviceIdValid { get; }

        /// <summary>
        /// IsAgencyIdValid getter
        /// </summary>
        bool IsAgencyIdValid { get; }

        /// <summary>
        /// AreEncryptionKeysValid getter
        /// </summary>
        bool AreEncryptionKeysValid { get; }

        /// <summary>
        /// UsePin setter
        /// </summary>
        bool UsePin { set; }

        /// <summary>
        /// Environment setter
        /// </summary>
        IEnvironment Environment { set; }

        /// <summary>
        /// Registers this device with us
        /// Note: you must have public-key getter/setters that will preserve the credentials
        /// because you'll be required to have them in future authentications
        /// </summary>
        /// <returns>pass/fail</returns>
        Task<bool> Register();

        /// <summary>
        /// Attempts to authenticate online with previously specified username & password
        /// </summary>
        /// <param name="clearCredentialsOnSuccess">
        /// set this to true if you're using a secure app because we don't want to retain the credentials
        /// since you will have encrypted them for other use
        /// </param>
        /// <returns>pass/fail</returns>
        bool TryLoginOnline(bool clearCredentialsOnSuccess = false);

        /// <summary>
        /// Attempts to authenticate offline using the PIN (NOT the passcode!) provided
        /// </summary>
        /// <returns>pass/fail</returns>
        bool TryLoginOffline();

        /// <summary>
        /// Does the *online* login process
        /// </summary>
        bool DoLogin();

        /// <summary>
        /// Nulls out the authentication stuff but does not perform an actual logout.
        /// i.e. you're not logged off the server; just the local device.
        /// </summary>
        void Logout();

        /// <summary>
        /// Checks the pin passed in against the local RUA.  Typically used as a *second* or secondary security 
        /// level to allow offline app usage.  Cannot check PIN if UsePin is not set to true.
        /// </summary>
        /// <param name="pin">the supposed PIN</param>
        /// <returns>pass/fail</returns>
        bool CheckPin(string pin);

        /// <summary>
        /// Initilizes this interface such that it's ready to answer 
        /// LoggedInOnline/LoggedInOffline questions.  If this is not done it will throw NotInitializedException.
        /// A good place to put this would be a password page.
        /// 
        /// WARNING: This method assumes that the Authenticator is properly initialized.  That is 
        /// PIN has previously been checked AND the user has authenticated online at least once prior
        /// to this being called.
        /// </summary>
        /// <returns>pass/fail</returns>
        bool InitWithPin(string pin);
        Task<bool> ResetKeys();
    }
}
