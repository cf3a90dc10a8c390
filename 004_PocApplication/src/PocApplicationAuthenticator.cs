#region Usings

using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

using JalbeRel;

using Microsoft.Extensions.Logging;

using PocApplication.DataObjects;
using PocApplication.Rest;

using Utilities;

#endregion

namespace PocApplication
{
    /// <summary>
    /// Performs authentication of the user.
    /// </summary>
    internal class PocApplicationAuthenticator : IAuthenticator
    {
        #region Private Fields

        private bool credentialsCheckedOnline;
        private bool credentialsCheckedOffline;

        // If you need to log something in this class, use 'Log'
        #pragma warning disable SA1401 // Fields should be private
            private ILogger Log = Logging.CreateLogger<PocApplicationAuthenticator>();
        #pragma warning restore SA1401 // Fields should be private

        // Text to pass to API to authenticate this user
        // User name will be stored in secure storage
        // password will not be persited (but to work offline,
        // a secure hash will be persisted)
        private string password;

        // Pin to store for this user
        private string pin;

        // True to use the pin for authentication 
        private bool usePin;

        private PersistentData persistentData;

        private IEnvironment environment;

        #endregion

        internal PocApplicationAuthenticator(PersistentData persistentData, IEnvironment environment) {
			this.persistentData = persistentData;
			this.environment = environment;
		}

		/// <summary>
		/// Users name to use in order to turn to the server - this will be persisted from the last server authentication
		/// </summary>
		public string UserName { private get {
				if (persistentData.UserName.Contains("#AS#")) {
				    string[] userParts = persistentData.UserName.Split(new[] { "#AS#" }, StringSplitOptions.None);
                    if (userParts[1].EndsWith(".RW")) {
                        return userParts[1].Substring(0, userParts[1].Length - 3);
				    }
                    else {
				        return userParts[1];
				    }
				} else {
					return persistentData.UserName;
				}
			} set { credentialsCheckedOffline = false;
					credentialsCheckedOnline = false;
					persistentData.UserName = value;
			        if (value.Contains("#AS#")) {
			            // 'Admin username'#AS#'User username(.RW)|T|SR'.  
			            string[] userParts = value.Split(new[] { "#AS#" }, StringSplitOptions.None);
                        if (userParts[1].EndsWith(".RW")) {
			                PointOfCareCredentials.Instance.UserName = userParts[1].Substring(0, userParts[1].Length - 3);
			                PointOfCareCredentials.Instance.EmulateCanWrite = true;
			            }
                        else {
                            PointOfCareCredentials.Instance.UserName = userParts[1];
                        }
			            PointOfCareCredentials.Instance.AdminUserName = userParts[0];
			        }
			        else {
			            PointOfCareCredentials.Instance.UserName = value;
                    }
                }
		}

	    private string AdminUserName
	    {
	        get
	        {
	            if (persistentData.UserName.Contains("#AS#")) {
	                string[] userParts = persistentData.UserName.Split(new[] { "#AS#" }, StringSplitOptions.None);
	                return userParts[0];
	            }
	            else {
	                return null;
	            }
	        }
	    }

        private bool EmulateCanWrite
        {
            get
            {
                return persistentData.UserName.Contains("#AS#") && persistentData.UserName.Split(new[] { "#AS#" }, StringSplitOptions.None)[1].EndsWith(".RW");
            }
        }

	    /// <summary>
	    /// Server to connect to - this will be persisted from the last server authentication
	    /// </summary>
	    public string Server {
			private get {
				return persistentData.ServerUrl;
			}
			set { credentialsCheckedOffline = false;
				  credentialsCheckedOnline = false;
				  persistentData.ServerUrl = value;
				  PointOfCareCredentials.Instance.ServerAddress = value;
			    if (persistentData.DeviceId.HasValue) {
			        PointOfCareCredentials.Instance.DeviceId = persistentData.DeviceId.Value;
			    }
			    else {
			        PointOfCareCredentials.Instance.DeviceId = -1;
			    }
            }
		}

		/// <summary>
		/// Tablet's device identifier from the server - only valid after successful authentication
		/// </summary>
		private long? DeviceId {
			get {
				return persistentData.DeviceId;
			}
			set {persistentData.DeviceId = value;
			     if (value.HasValue) {
			         PointOfCareCredentials.Instance.DeviceId = value.Value;
			     }
			 }
		}

		/// <summary>
		/// Tablet's agency identifier from the server - only valid after successful authentication
		/// </summary>
		private int? AgencyId {
			get {
				return persistentData.AgencyId;
			}
			set {persistentData.AgencyId = value;}
		}

		/// <summary>
		/// Tablet's device encryption key from the server - only valid after successful authentication.
		/// Stored on disk in an encryted by passphrase formed from username/password + deviceid
		/// </summary>
		private byte[] DeviceEncryptionKey {
			get {
			    try {
			        string passphrase = PointOfCareApplication.GetEncryptedKeyPassphrase(UserName, Password, DeviceId.Value);
			        string encryptedBase64DeviceEncryptionKey = persistentData.EncryptedBase64DeviceEncryptionKey;
                    if (encryptedBase64DeviceEncryptionKey == null || encryptedBase64DeviceEncryptionKey.Length < 1)
                        return null;
			        return Convert.FromBase64String(EncryptionUtil.Decrypt(encryptedBase64DeviceEncryptionKey, passphrase));
			    }
			    catch (Exception ex) {
				    Log.Error("Device encryption key", ex);
				    return null;
			    }
            }
			set {
			    try {
			        string passphrase = PointOfCareApplication.GetEncryptedKeyPassphrase(UserName, Password, DeviceId.Value);
			        string base64DeviceEncryptionKey = Convert.ToBase64String(value);
			        persistentData.EncryptedBase64DeviceEncryptionKey = EncryptionUtil.Encrypt(base64DeviceEncryptionKey, passphrase);
			        persistentData.Base64EncryptedPassphrase =
			            Convert.ToBase64String(EncryptionUtil.Encrypt(DecryptedPassphrase, value));
				}
			    catch (Exception ex) {
				    throw new InvalidOperationException("Unable to set device encrypt key", ex);
			    }
            }
		}

		/// <summary>
		/// Agency's encryption key from the server - only valid after successful authentication.
		/// Stored on disk in an encryted by passphrase formed from username/password + deviceid
		/// </summary>
		private byte[] AgencyEncryptionKey {
			get {
			    try {
			        string passphrase = PointOfCareApplication.GetEncryptedKeyPassphrase(UserName, Password, DeviceId.Value);
			        string encryptedBase64AgencyEncryptionKey = persistentData.EncryptedBase64AgencyEncryptionKey;
			        if (encryptedBase64AgencyEncryptionKey == null || encryptedBase64AgencyEncryptionKey.Length < 1)
			            return null;
			        return Convert.FromBase64String(EncryptionUtil.Decrypt(encryptedBase64AgencyEncryptionKey, passphrase));
			    }
			    catch (Exception ex) {
				    Log.Error("Agency Encryption key", ex);
				    return null;
			    }
            }
			set {
			    try {
			        string passphrase = PointOfCareApplication.GetEncryptedKeyPassphrase(UserName, Password, DeviceId.Value);
			        string base64AgencyEncryptionKey = Convert.ToBase64String(value);
                    persistentData.EncryptedBase64AgencyEncryptionKey = EncryptionUtil.Encrypt(base64AgencyEncryptionKey, passphrase);
				}
			    catch (Exception ex) {
				    throw new InvalidOperationException("Unable to set agency encrypt key", ex);
			    }
            }
		}

		/// <summary>
		/// Global encryption key from the server - only valid after successful authentication.
		/// Stored on disk in an encryted by passphrase formed from username/password + deviceid
		/// </summary>
		private byte[] GlobalEncryptionKey {
			get {
			    try {
			        string passphrase = PointOfCareApplication.GetEncryptedKeyPassphrase(UserName, Password, DeviceId.Value);
			        string encryptedBase64GlobalEncryptionKey = persistentData.EncryptedBase64GlobalEncryptionKey;
			        if (encryptedBase64GlobalEncryptionKey == null || encryptedBase64GlobalEncryptionKey.Length < 1)
			            return null;
			        return Convert.FromBase64String(EncryptionUtil.Decrypt(encryptedBase64GlobalEncryptionKey, passphrase));
			    }
                catch (Exception ex) {
				    Log.Error("Global encryption key", ex);
				    return null;
			    }
			}
			set {
			    try {
			        string passphrase = PointOfCareApplication.GetEncryptedKeyPassphrase(UserName, Password, DeviceId.Value);
			        string base64GlobalEncryptionKey = Convert.ToBase64String(value);
			        persistentData.EncryptedBase64GlobalEncryptionKey = EncryptionUtil.Encrypt(base64GlobalEncryptionKey, passphrase);
			    }
			    catch (Exception ex) {
				    throw new InvalidOperationException("Unable to set global encrypt key", ex);
			    }
            }
		}

		// User's current working passphrase - only valid after successful authentication
		// Stored encrypted with the device encryption key
		private byte[] EncryptedPassphrase {
			get { return persistentData.Base64EncryptedPassphrase == null ? null : Convert.FromBase64String(persistentData.Base64EncryptedPassphrase); }
		}

		/// <summary>
		/// Password to connect with - not persisted on the device
		/// </summary>
		public string Password {
			private get {return  password;}
			set { credentialsCheckedOnline = false;
				  credentialsCheckedOffline = false;
				  password = value;
			}
		}

		// Current user's passphrase
		private string DecryptedPassphrase {
			get {return UserName + Password;}
		}

		/// <summary>
		/// True if user wants to use a pin
		/// </summary>
		public bool UsePin {
			private get { return usePin;}
			set { usePin = value;
                  PointOfCareCredentials.Instance.UsePin = value;
                  persistentData.UsePin = value;}
		}

		/// <summary>
		/// Pin to work with.
		/// Persisted as a hash of the value
		/// </summary>
		public string Pin {
			private get { return pin;}
			set{ pin = value;
				 if (value == null) {
                     return;
                 }
				 persistentData.PinHash = this.pin.HashPassword();
				 if (Password != null) {
					 persistentData.PassByPin = Password.Encrypt(value);
				 }
			}
		}

		/// <summary>
		/// Timestamp for the last successful online login
		/// </summary>
		public DateTime OnlineAuthenticationTime { get; private set; }

		/// <summary>
		/// Last reason for failing to authenticate
		/// </summary>
		public string FailureMessage { get; private set; }

		/// <summary>
		/// True if there is a successful last login while connected to an OServer
		/// </summary>
		public bool LoggedInOnline {get {return credentialsCheckedOnline;}}

		/// <summary>
		/// True if there is a successful last login while disconnected from an OServer
		/// </summary>
		public bool LoggedInOffline {get {return credentialsCheckedOffline;}}

		/// <summary>
		/// True if there is any kind of successful login
		/// </summary>
		public bool LoggedIn {get {return LoggedInOffline || LoggedInOnline;}}

		/// <summary>
		/// True if we have succeeded in registering this device with the server
		/// </summary>
		public bool IsRegistered {get { return IsAgencyIdValid && IsDeviceIdValid && AreEncryptionKeysValid;}}

		/// <summary>
		/// True if we have a device identifier
		/// </summary>
		public bool IsDeviceIdValid {get { return DeviceId.HasValue;}}

		/// <summary>
		/// True if we have an agency identifier
		/// </summary>
		public bool IsAgencyIdValid {get { return AgencyId.HasValue;}}

		/// <summary>
		/// True if we have all 3 types of encryption keys
		/// </summary>
		public bool AreEncryptionKeysValid {get { return DeviceEncryptionKey != null && DeviceEncryptionKey.Length == 16 &&
													     AgencyEncryptionKey != null && AgencyEncryptionKey.Length == 16 &&
													     GlobalEncryptionKey != null && GlobalEncryptionKey.Length == 16;}
		}

		/// <summary>
		/// Required access for device information
		/// </summary>
		public IEnvironment Environment {private get; set;}

		/// <summary>
		/// Device registration with the server.
		/// Requires online access to OServer.
		/// If successful, also gets the agency encryption
		/// and global encryption keys.
		/// </summary>
		/// <returns>True if this tablet has been registered and has all the required server information</returns>
		public async Task<bool> Register() {
			if (Log.IsEnabled(LogLevel.Debug)) {
				Log.Debug("in Register()");
			}

			 TryLoginOnline();
			if (Log.IsEnabled(LogLevel.Debug)) {
				Log.Debug("credentialsCheckedOnline: " + credentialsCheckedOnline);
			}

			if (!credentialsCheckedOnline) {
			    if (Log.IsEnabled(LogLevel.Debug)) {
			        Log.Debug("Returning false");
                }
				return false;
			}

			PointOfCareCredentials.Instance.ServerAddress = Server;
			PointOfCareCredentials.Instance.UserName = UserName;
            PointOfCareCredentials.Instance.AdminUserName = AdminUserName;
		    PointOfCareCredentials.Instance.EmulateCanWrite = EmulateCanWrite;
			PointOfCareCredentials.Instance.Password = Password;

			Device device = new Device() {
				Platform = Environment.Platform,
				OsVersion = Environment.OsVersion,
				SystemInfo = Environment.SystemInfo,
				UniqueId = Environment.UniqueIdentifier,
				Name = Environment.Name,
				Model = Environment.Model,
				Id = null
			};

			try {
			    device = await PocRestCalls.PostDevice(device);
			}
            catch (Exception ex) { // not connected or not a valid device
			    Log.Error("Registration failed", ex);
				FailureMessage = "Failed to register device with the server";
			    PointOfCareCredentials.Instance.Clear();
			    if (Log.IsEnabled(LogLevel.Debug)) {
			        Log.Debug("FailureMessage: '" + FailureMessage + @"' returning false");
                }
				return false;
			}

			DeviceId = device.Id;
			byte[] deviceKey = Convert.FromBase64String(device.Base64EncryptionKey);
			if (deviceKey.Length > 16)
            {
				byte[] deviceKey128 = new byte[16];
				Array.Copy(deviceKey, deviceKey128, 16);
				DeviceEncryptionKey = deviceKey128;
			} else if (deviceKey.Length < 16) { // should never happen
				FailureMessage = "Server returned an invalid encryption key during device registration.";
			    PointOfCareCredentials.Instance.Clear();
			    if (Log.IsEnabled(LogLevel.Debug)) {
			        Log.Debug("FailureMessage: '" + FailureMessage + @"' returning false");
                }
				return false;
			} else {
				DeviceEncryptionKey = deviceKey;
			}

			AgencyId = await PocRestCalls.GetUsersAgencyId();
			if (AgencyId < 0) { // not connected or not a valid device
				FailureMessage = "Failed to get agency id from server during device registration.";
			    PointOfCareCredentials.Instance.Clear();
			    if (Log.IsEnabled(LogLevel.Debug)) {
			        Log.Debug("FailureMessage: '" + FailureMessage + @"' returning false");
			    }
			    return false;
			}

			PocRestCalls.EncryptionKeys encryptionKeys = await PocRestCalls.GetEncryptionKeys();
			DeviceEncryptionKey = encryptionKeys.DeviceKey;
			AgencyEncryptionKey = encryptionKeys.AgencyKey;
			GlobalEncryptionKey = encryptionKeys.GlobalKey;

		    PointOfCareCredentials.Instance.Clear();
		    if (Log.IsEnabled(LogLevel.Debug))
		    {
		        Log.Debug("returning true");
		    }
			return true;
		}

        /// <summary>
        /// Fetches the device, agency and global encryption keys
        /// from the server again and stores them.
        /// </summary>
        /// <returns>True if the keys were retrieved and stored</returns>
        public async Task<bool> ResetKeys() {
            if (Log.IsEnabled(LogLevel.Debug)) {
                Log.Debug("in ResetKeys()");
            }

            try {
                PocRestCalls.EncryptionKeys encryptionKeys = await PocRestCalls.GetEncryptionKeys();
                DeviceEncryptionKey = encryptionKeys.DeviceKey;
                AgencyEncryptionKey = encryptionKeys.AgencyKey;
                GlobalEncryptionKey = encryptionKeys.GlobalKey;
                PointOfCareCredentials.Instance.DeviceEncryptionKey = encryptionKeys.DeviceKey;
                PointOfCareCredentials.Instance.AgencyEncryptionKey = encryptionKeys.AgencyKey;
                PointOfCareCredentials.Instance.GlobalEncryptionKey = encryptionKeys.GlobalKey;
            }
            catch (Exception ex) {
                if (Log.IsEnabled(LogLevel.Debug)) {
                    Log.Debug("Error resetting keys. Returning false.", ex);
                }
                return false;
            }
            if (Log.IsEnabled(LogLevel.Debug)) {
                Log.Debug("Returning true");
            }
            return true;
        }

        /// <summary>
        /// Attempts to log in online.
        /// If successful, all PocRestCalls to the server will be connectable
        /// and invoked over the net.
        /// </summary>
        /// <param name="clearCredentialsOnSuccess">If true credentials are cleared from memory</param>
        /// <returns>True if the credentials were checked</returns>
        public bool TryLoginOnline(bool clearCredentialsOnSuccess = false) {
			if (Log.IsEnabled(LogLevel.Debug)) {
				Log.Debug("in TryLoginOnline() clearCredentialsOnSuccess: " + clearCredentialsOnSuccess + " credentialsCheckedOnline: " + credentialsCheckedOnline);
			} else {
				Log.Info("Attempting to log in online");
			}

			PointOfCareCredentials.Instance.ServerAddress = Server;
			PointOfCareCredentials.Instance.UserName = UserName;
            PointOfCareCredentials.Instance.AdminUserName = AdminUserName;
		    PointOfCareCredentials.Instance.EmulateCanWrite = EmulateCanWrite;
			PointOfCareCredentials.Instance.Password = Password;
			PointOfCareCredentials.Instance.DeviceId = DeviceId ?? -1;

			credentialsCheckedOnline = PocRestCalls.PostLogin(out string failureMessage);
			if (Log.IsEnabled(LogLevel.Debug)) {
				Log.Debug("after PostLogin() credentialsCheckedOnline: " + credentialsCheckedOnline + " failureMessage: " + failureMessage);
			}

			if (credentialsCheckedOnline) {
				OnlineAuthenticationTime = DateTime.UtcNow;
				persistentData.LastServerAuthenticationTime = OnlineAuthenticationTime;
                persistentData.LastServerConnectTime = OnlineAuthenticationTime;
			} else {
				FailureMessage = failureMessage;
			}
			if (clearCredentialsOnSuccess || !credentialsCheckedOnline) {
				  PointOfCareCredentials.Instance.Clear();
			}
			if (Log.IsEnabled(LogLevel.Debug)) {
				Log.Debug("credentialsCheckedOnline: " + credentialsCheckedOnline);
			}
			return credentialsCheckedOnline;
		}

		/// <summary>
		/// Attempts to login offline.
		/// If successful, PocRestCalls will be handled by returning
		/// cached information from the local file system and 
		/// changes will be persisted locally for later processing.
		/// </summary>
		/// <returns>True if the credentials were checked</returns>
		public bool TryLoginOffline() {
			if (Log.IsEnabled(LogLevel.Debug)) {
				Log.Debug("in TryLoginOffline() credentialsCheckedOffline: " + credentialsCheckedOffline +
					  " DeviceEncryptionKey: " + (DeviceEncryptionKey != null ? "(is set)" : "null") +
					  " EncryptedPassphrase: " + (EncryptedPassphrase != null ? "(is set)" : "null"));
			} else {
				Log.Info("Attempting to log in offline");
			}

			if (DeviceEncryptionKey == null || EncryptedPassphrase == null) {
				credentialsCheckedOffline = false;
			    if (Log.IsEnabled(LogLevel.Debug)) {
			        Log.Debug("credentialsCheckedOffline: " + credentialsCheckedOffline + " returning false");
                }
				return false;
			}

			string decriptedPassphrase;
			try {
				decriptedPassphrase = EncryptedPassphrase.Decrypt(DeviceEncryptionKey);
			} catch (Exception ex) {
				if (Log.IsEnabled(LogLevel.Debug)) {
					Log.Debug("Error decrypting device encryption key", ex);
				}
				credentialsCheckedOffline = false;
				FailureMessage = "Invalid user name or password";
			    if (Log.IsEnabled(LogLevel.Debug)) {
			        Log.Debug("FailureMessage: '" + FailureMessage + @"'. returning false");
                }
				return false;
			}

			credentialsCheckedOffline = DecryptedPassphrase == decriptedPassphrase;
			if (Log.IsEnabled(LogLevel.Debug)) {
				Log.Debug("credentialsCheckedOffline: " + credentialsCheckedOffline);
			}
			return credentialsCheckedOffline;
		}

		/// <summary>
		/// Validate the full local login state.
		/// </summary>
		/// <returns>True if login can proceed, false if not</returns>
		public bool DoLogin() {
			if (Log.IsEnabled(LogLevel.Debug)) {
				Log.Debug("in DoLogin() credentialsCheckedOnline: " + credentialsCheckedOnline +
					  " credentialsCheckedOffline: " + credentialsCheckedOffline +
					  " DeviceId: " + DeviceId +
					  " AgencyId: " + AgencyId +
					  " DeviceEncryptionKey: " + (DeviceEncryptionKey != null ? "(is set)" : "null") +
					  " AgencyEncryptionKey: " + (AgencyEncryptionKey != null ? "(is set)" : "null") +
					  " GlobalEncryptionKey: " + (GlobalEncryptionKey != null ? "(is set)" : "null"));
			}

			if (!credentialsCheckedOffline && !credentialsCheckedOnline) {
				FailureMessage = "User has not been authenticated";
			    if (Log.IsEnabled(LogLevel.Debug)) {
			        Log.Debug("FailureMessage: '" + FailureMessage + @"' returning false");
                }
				return false;
			}

			if (DeviceId == null) {
				FailureMessage = "Device ID is unknown";
			    if (Log.IsEnabled(LogLevel.Debug)) {
			        Log.Debug("FailureMessage: '" + FailureMessage + @"' returning false");
                }
				return false;
			}

			if (AgencyId == null) {
				FailureMessage = "Agency ID is unknown";
			    if (Log.IsEnabled(LogLevel.Debug)) {
			        Log.Debug("FailureMessage: '" + FailureMessage + @"' returning false");
                }
				return false;
			}

			if (DeviceEncryptionKey == null || DeviceEncryptionKey.Length != 16) {
				FailureMessage = "Device encryption key is not valid";
			    if (Log.IsEnabled(LogLevel.Debug)) {
			        Log.Debug("FailureMessage: '" + FailureMessage + @"' returning false");
                }
				return false;
			}

			if (AgencyEncryptionKey == null || AgencyEncryptionKey.Length != 16) {
				FailureMessage = "Agency encryption key is not valid";
			    if (Log.IsEnabled(LogLevel.Debug)) {
			        Log.Debug("FailureMessage: '" + FailureMessage + @"' returning false");
                }
				return false;
			}

			if (GlobalEncryptionKey == null || GlobalEncryptionKey.Length != 16) {
				FailureMessage = "Global encryption key is not valid";
			    if (Log.IsEnabled(LogLevel.Debug)) {
			        Log.Debug("FailureMessage: '" + FailureMessage + @"' returning false");
                }
				return false;
			}

			// Device unique encryption key is the first 12 bytes of the device encryption key
			// followed by the first 4 bytes of the SHA-256 hash of the device's unique identifier
			byte[] uniqueDeviceEncryptionKey = new byte[16];
            byte[] sha256;
            using (SHA256 hasher = SHA256.Create()) {
                sha256 = hasher.ComputeHash(Encoding.UTF8.GetBytes(environment.UniqueIdentifier));
            }
			Array.Copy(DeviceEncryptionKey, uniqueDeviceEncryptionKey, 12);
            Array.Copy(sha256, 0, uniqueDeviceEncryptionKey, 12, 4);

			PointOfCareCredentials.Instance.AgencyId = AgencyId.Value;
			PointOfCareCredentials.Instance.DeviceId = DeviceId.Value;

			PointOfCareCredentials.Instance.Password = Password;
			PointOfCareCredentials.Instance.ServerAddress = Server;
			PointOfCareCredentials.Instance.UserName = UserName;
            PointOfCareCredentials.Instance.AdminUserName = AdminUserName;
		    PointOfCareCredentials.Instance.EmulateCanWrite = EmulateCanWrite;

			PointOfCareCredentials.Instance.DeviceEncryptionKey = DeviceEncryptionKey;
			PointOfCareCredentials.Instance.DeviceUniqueEncryptionKey = uniqueDeviceEncryptionKey;
			PointOfCareCredentials.Instance.AgencyEncryptionKey = AgencyEncryptionKey;
			PointOfCareCredentials.Instance.GlobalEncryptionKey = GlobalEncryptionKey;
		    if (Log.IsEnabled(LogLevel.Debug)) {
		        Log.Debug("Returning true");
            }
			return true;
		}

		/// <summary>
		/// Logout the local instance.
		/// Calling PocRestCalls will fail after this since there is no cached login
		/// </summary>
		public void Logout() {
			credentialsCheckedOnline = false;
			credentialsCheckedOffline = false;
			password = null;
			usePin = false;
			pin = null;
			PointOfCareCredentials.Instance.Clear();
		}

		/// <summary>
		/// Validate that the given pin is currently stored on the device
		/// </summary>
		/// <param name="pin">Pin to check</param>
		/// <returns>True if the given pin is currently stored on the device</returns>
		public bool CheckPin(string pin) {
			string pinHash = persistentData.PinHash;
			return pin.CompareToHash(pinHash);
		}

		/// <summary>
		/// Initialize the authenticator with a given pin.
		/// Restores the persisted password and the pin
		/// </summary>
		/// <param name="pin">Pin to set</param>
		/// <returns>True if restoration worked</returns>
		public bool InitWithPin(string pin) {
			if (!CheckPin(pin)) {
                return false;
			}

			try {
				Password = persistentData.PassByPin.Decrypt(pin);
				Pin = pin;
			} catch (Exception) {
				return false;
			}
			return true;
		}
    }
}
