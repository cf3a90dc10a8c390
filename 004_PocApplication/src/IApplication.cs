using System.Threading.Tasks;

namespace PocApplication
{
    /// <summary>
    /// The host program as the application core sees it (MainActivity on Android): printing, secure
    /// authentication, the log file, the installer and the window around the web view.
    /// </summary>
    public interface IApplication
    {
        event SecureAuthEventHandler SecureAuthEvent;
        string LogPath { get; }
        Task<bool> RegisterForPushNotifications();
        bool IsKindle { get; }
        string AppTitle { set; }
        void ClearCache();
        bool IsOnline();
        void Quit();
        void Print(byte[] pdf);
        void Print();
        void Update();
        void SecureAuthLogin(bool isProduction);
    }
}
