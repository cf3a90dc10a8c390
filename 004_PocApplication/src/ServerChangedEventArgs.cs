using System;

namespace PocApplication
{
    public class ServerChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Host of the new server address, e.g. "127.0.0.1" for "http://127.0.0.1:8085".
        /// </summary>
        public string ServerHost { get; set; }
    }
}
