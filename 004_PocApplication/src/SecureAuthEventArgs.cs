/*
 * Carries four settable values for an authentication event: success, token, offline flag and
 * message.
 */
using System;

namespace PocApplication
{
    public class SecureAuthEventArgs : EventArgs
    {
        public bool Success { get; set; }
        public string Token { get; set; }
        public bool Offline { get; set; }
        public string Message { get; set; }
    }
}
