using System;

namespace PocApplication
{
    /// <summary>
    /// The logged-in session as the whole process sees it: server, user, ids and the keys that open
    /// the local databases and UI files. Filled by the authenticator at login and emptied by Clear.
    /// </summary>
    public sealed class PointOfCareCredentials
    {
        private string serverAddress;
        private byte[] deviceEncryptionKey;

        public static PointOfCareCredentials Instance { get; } = new PointOfCareCredentials();

        private PointOfCareCredentials()
        {
        }

        /// <summary>
        /// Raised when ServerAddress changes to another non-null address.
        /// </summary>
        public event ServerChangedEventHandler ServerChanged;

        /// <summary>
        /// Raised whenever a device encryption key is set.
        /// </summary>
        internal event DeviceEncryptionKeyChangedEventHandler DeviceEncryptionKeyChanged;

        public string ServerAddress
        {
            get { return serverAddress; }
            set
            {
                var changed = value != null && value != serverAddress;
                serverAddress = value;
                if (changed)
                {
                    ServerChanged?.Invoke(this, new ServerChangedEventArgs { ServerHost = new Uri(value).Host });
                }
            }
        }

        public byte[] DeviceEncryptionKey
        {
            get { return deviceEncryptionKey; }
            set
            {
                deviceEncryptionKey = value;
                if (value != null)
                {
                    DeviceEncryptionKeyChanged?.Invoke(this, new DeviceEncryptionKeyChangedEventArgs());
                }
            }
        }

        public string UserName { get; set; }
        /// <summary>
        /// The administrator's name when an administrator works as another user (admin#AS#user).
        /// </summary>
        public string AdminUserName { get; set; }
        public bool EmulateCanWrite { get; set; }
        public string Password { get; set; }
        public long DeviceId { get; set; } = -1;
        public int AgencyId { get; set; }
        public long UserId { get; set; }
        public long PersonId { get; set; }
        /// <summary>
        /// Mirrors the device-wide PIN setting, so Clear leaves it.
        /// </summary>
        public bool UsePin { get; set; }
        public byte[] DeviceUniqueEncryptionKey { get; set; }
        public byte[] AgencyEncryptionKey { get; set; }
        public byte[] GlobalEncryptionKey { get; set; }
        public bool IsTrainingUser { get; set; }

        /// <summary>
        /// Training mode or user emulation without write access.
        /// </summary>
        public bool IsReadOnly => IsTrainingUser || (AdminUserName != null && !EmulateCanWrite);

        public void Clear()
        {
            serverAddress = null;
            deviceEncryptionKey = null;
            UserName = null;
            AdminUserName = null;
            EmulateCanWrite = false;
            Password = null;
            DeviceId = -1;
            AgencyId = 0;
            UserId = 0;
            PersonId = 0;
            DeviceUniqueEncryptionKey = null;
            AgencyEncryptionKey = null;
            GlobalEncryptionKey = null;
            IsTrainingUser = false;
        }
    }
}
