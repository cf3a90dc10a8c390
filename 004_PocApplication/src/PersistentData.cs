/*
 * Wraps an ApplicationPreferences store so that each client setting is read and written as a typed
 * property over string entries. Each property builds its entry key from a constant prefix. Most
 * per-account values also append the current UserName and ServerUrl, which are read from the same
 * store, so those two must be set before per-account values are used. Changing either one points
 * every dependent property at a different set of entries. Numbers, flags and times are stored as
 * text, times as UTC tick counts, and parsed on every read; unreadable text is logged and replaced
 * by a fixed fallback instead of being thrown. Nothing is cached, so every get and set goes
 * straight to the store.
 */
using JalbeRel;
using Microsoft.Extensions.Logging;
using Preferences;
using System;
namespace PocApplication
{
    /// <summary>
    /// Holds no setting state of its own; each property call is a fresh read or write against the
    /// injected preferences object.
    /// </summary>
    public class PersistentData
    {
        /// <summary>
        /// Key prefixes and whole keys. The text of each is part of the stored key, so editing a
        /// value orphans entries already saved under the old key. Prefixes ending in an underscore
        /// are followed by the user and server parts.
        /// </summary>
        private const string DEVICE_ID_PREFERENCE = "deviceId_";
        /// <summary>
        /// Public, as are the user name, server URL, user id and operating mode keys, so that other
        /// code can address the same entries.
        /// </summary>
        public const string AGENCY_ID_PREFERENCE = "agencyId_";
        public const string USER_NAME_PREFERENCE = "userName";
        public const string SERVER_URL_PREFERENCE = "serverUrl";
        private const string DEVICE_KEY_ENC_PREFERENCE = "deviceKeyEncrypted_";
        private const string AGENCY_KEY_ENC_PREFERENCE = "agencyKeyEncrypted_";
        private const string GLOBAL_KEY_ENC_PREFERENCE = "globalKeyEncrypted_";
        private const string PASSPHRASE_ENC_PREFERENCE = "passphraseEncrypted_";
        public const string USER_ID_PREFERENCE = "userId_";
        private const string LAST_SERVER_AUTH_PREFERENCE = "lastServerAuthTime_";
        private const string LAST_SERVER_CONNECT_PREFERENCE = "lastServerConnectTime_";
        private const string VERSION_PREFERENCE = "version";
        private const string LAST_DEVICE_DB_SYNC_PREFERENCE = "lastDeviceDbSyncTime_";
        private const string LAST_RESOURCE_DB_SYNC_PREFERENCE = "lastResourceDbSyncTime_";
        private const string LAST_DRUG_DB_SYNC_PREFERENCE = "lastDrugDbSyncTime_";
        private const string MINUTES_BETWEEN_DEVICE_DB_SYNC_PREFERENCE = "minutesBetweenDeviceDbSync";
        private const string MINUTES_BETWEEN_RESOURCE_DB_SYNC_PREFERENCE = "minutesBetweenResourceDbSync";
        private const string MINUTES_BETWEEN_DRUG_DB_SYNC_PREFERENCE = "minutesBetweenDrugDbSync";
        private const string UI_SOFTWARE_VERSION_PREFERENCE = "uiSoftwareVersion";
        private const string DAYS_BETWEEN_SERVER_AUTH_PREFERENCE = "maxDaysBetweenServerAuth";
        private const string N_DAYS_LOGS_STORED_PREFERENCE = "nDaysLogsStored";
        private const string N_HOURS_BETWEEN_LOG_UPLOADS_PREFERENCE = "nHoursBetweenLogUploads";
        private const string LAST_LOG_UPLOAD_PREFERENCE = "lastLogUploadTime_";
        private const string EXECUTABLE_SOFTWARE_INSTALL_DATE_PREFERENCE = "executableInstallDate";
        private const string UI_SOFTWARE_INSTALL_DATE_PREFERENCE = "uiInstallDate";
        private const string PASSWORD_EXPIRES_PREFERENCE = "passwordExpires";
        private const string PASSWORD_EXPIRES_REMINDER_PREFERENCE = "passwordReminder";
        private const string CHANGE_VIEWS_DIRECTORY_PREFERENCE = "changeViewsDirectory";
        private const string VIEWS_DIRECTORY = "viewsDirectory";
        private const string DISABLE_AUTO_UPDATES_PREFERENCE = "disableAutoUpdates";
        private const string REST_XML_DEF_FILE_VERSION_PREFERENCE = "restXmlDefVersion";
        private const string HEADER_PREFERENCE = "header";
        public const string LAST_OPERATING_MODE = "lastOperatingMode";
        private const string FORCE_DB_UPLOAD_PREFERENCE = "forceDbUpload";
        private const string UI_FILES_ARE_BETA = "uiFilesAreBeta";
        private const string LOG_RETENTION_DAYS = "logRetentionDays";
        private const string LOG_LEVEL = "logLevel";
        private const string PIN_HASH_PREFERENCE = "pin";
        private const string PASS_BY_PIN_PREFERENCE = "passByPin";
        private const string USE_PIN_PREFERENCE = "usePin";
        /// <summary>
        /// Passed as the stored-value default in LogRetentionDays, and public so that callers can
        /// compare against it.
        /// </summary>
        public const int DEFAULT_LOG_RETENTION_DAYS = 7;
        public const string DEFAULT_LOG_LEVEL = "INFO";
        /// <summary>
        /// Used only to record unparsable entries and changes to the last connect time.
        /// </summary>
        ILogger Log = Logging.CreateLogger<PersistentData>();
        /// <summary>
        /// The only storage this class uses; every property is a thin typed view over its string
        /// entries.
        /// </summary>
        ApplicationPreferences preferences;
        public PersistentData(ApplicationPreferences preferences)
        {
            this.preferences = preferences;
        }
        /// <summary>
        /// Wipes everything, including UserName and ServerUrl. Afterwards every composed key loses
        /// its user and server parts and all properties read their fallbacks.
        /// </summary>
        internal void Clear()
        {
            preferences.Clear();
        }
        /// <summary>
        /// Scoped per server only, not per user. With ServerUrl "srvA" the key is "deviceId_srvA".
        /// Returns null when the entry is missing, empty or unparsable.
        /// </summary>
        internal long? DeviceId
        {
            get
            {
                string result = preferences.GetPreference(DEVICE_ID_PREFERENCE + ServerUrl);
                // The length check keeps an empty entry from reaching Parse, where it would throw,
                // so an empty entry reads as null without any log line.
                if (result != null && result.Length > 0)
                {
                    try
                    {
                        return Int64.Parse(result);
                    }
                    catch (Exception e)
                    {
                        Log.Error("Parse exception for preference deviceId_" + ServerUrl, e);
                    }
                }
                return null;
            }
            set
            {
                // A null value is written as an empty string, because a nullable with no value
                // formats as "". The getter then returns null for it, so null round-trips.
                preferences.SetPreference(DEVICE_ID_PREFERENCE + ServerUrl, value.ToString());
            }
        }
        /// <summary>
        /// The key puts the server before the user, "agencyId_srvA_nurse1", which is the reverse of
        /// most per-user keys here. Keep that order or existing agency ids stop being found.
        /// </summary>
        public int? AgencyId
        {
            get
            {
                string result = preferences.GetPreference(AGENCY_ID_PREFERENCE + ServerUrl + "_" + UserName);
                if (result != null && result.Length > 0)
                {
                    try
                    {
                        return Int32.Parse(result);
                    }
                    catch (Exception e)
                    {
                        Log.Error("Parse exception for preference agencyId_" + ServerUrl + "_" + UserName, e);
                    }
                }
                return null;
            }
            set
            {
                preferences.SetPreference(AGENCY_ID_PREFERENCE + ServerUrl + "_" + UserName, value.ToString());
            }
        }
        /// <summary>
        /// Stored under a fixed global key. Its value becomes part of most other keys, so it must
        /// be set before per-user properties are read. If it is null, the concatenation contributes
        /// nothing, giving keys such as "userId__srvA".
        /// </summary>
        public string UserName
        {
            get
            {
                return preferences.GetPreference(USER_NAME_PREFERENCE);
            }
            set
            {
                preferences.SetPreference(USER_NAME_PREFERENCE, value);
            }
        }
        /// <summary>
        /// Global, and part of almost every other key, so it must be set before per-server
        /// properties are used.
        /// </summary>
        public string ServerUrl
        {
            get
            {
                return preferences.GetPreference(SERVER_URL_PREFERENCE);
            }
            set
            {
                preferences.SetPreference(SERVER_URL_PREFERENCE, value);
            }
        }
        /// <summary>
        /// Stored and returned exactly as given; no encoding or decryption happens here. For user
        /// "nurse1" on "srvA" the key is "deviceKeyEncrypted_nurse1_srvA".
        /// </summary>
        internal string EncryptedBase64DeviceEncryptionKey
        {
            get
            {
                return preferences.GetPreference(DEVICE_KEY_ENC_PREFERENCE + UserName + "_" + ServerUrl);
            }
            set
            {
                preferences.SetPreference(DEVICE_KEY_ENC_PREFERENCE + UserName + "_" + ServerUrl, value);
            }
        }
        /// <summary>
        /// Same user-then-server keying as the device key, under its own prefix.
        /// </summary>
        internal string EncryptedBase64AgencyEncryptionKey
        {
            get
            {
                return preferences.GetPreference(AGENCY_KEY_ENC_PREFERENCE + UserName + "_" + ServerUrl);
            }
            set
            {
                preferences.SetPreference(AGENCY_KEY_ENC_PREFERENCE + UserName + "_" + ServerUrl, value);
            }
        }
        /// <summary>
        /// Same user-then-server keying as the device key, under its own prefix.
        /// </summary>
        internal string EncryptedBase64GlobalEncryptionKey
        {
            get
            {
                return preferences.GetPreference(GLOBAL_KEY_ENC_PREFERENCE + UserName + "_" + ServerUrl);
            }
            set
            {
                preferences.SetPreference(GLOBAL_KEY_ENC_PREFERENCE + UserName + "_" + ServerUrl, value);
            }
        }
        /// <summary>
        /// Same user-then-server keying as the encrypted keys above; the value passes through
        /// unchanged.
        /// </summary>
        internal string Base64EncryptedPassphrase
        {
            get
            {
                return preferences.GetPreference(PASSPHRASE_ENC_PREFERENCE + UserName + "_" + ServerUrl);
            }
            set
            {
                preferences.SetPreference(PASSPHRASE_ENC_PREFERENCE + UserName + "_" + ServerUrl, value);
            }
        }
        /// <summary>
        /// Keyed user-then-server, "userId_nurse1_srvA". This is separate from AgencyId's
        /// server-then-user order even though both are per account. Missing, empty or unparsable
        /// entries give null.
        /// </summary>
        public long? UserId
        {
            get
            {
                string result = preferences.GetPreference(USER_ID_PREFERENCE + UserName + "_" + ServerUrl);
                if (result != null && result.Length > 0)
                {
                    try
                    {
                        return Int64.Parse(result);
                    }
                    catch (Exception e)
                    {
                        Log.Error("Parse exception for preference userId_" + UserName + "_" + ServerUrl, e);
                    }
                }
                return null;
            }
            set
            {
                preferences.SetPreference(USER_ID_PREFERENCE + UserName + "_" + ServerUrl, value.ToString());
            }
        }

        /// <summary>
        /// Stored as a tick count of the UTC time. For example, setting 10:00 local time in a UTC+2
        /// zone stores the ticks of 08:00, and reading returns 08:00 with Kind Utc.
        /// </summary>
        internal DateTime LastServerAuthenticationTime
        {
            get
            {
                string result = preferences.GetPreference(LAST_SERVER_AUTH_PREFERENCE + UserName + "_" + ServerUrl);
                if (result != null && result.Length > 0) {
                    try {
                        long ticks = Int64.Parse(result);
                        // The DateTime constructor throws ArgumentOutOfRangeException for ticks
                        // outside its range, such as a negative number. The catch below handles
                        // that as well as parse errors.
                        return new DateTime(ticks, DateTimeKind.Utc);
                    } catch (Exception e) {
                        Log.Error("Parse exception for preference lastServerAuthTime_" + UserName + "_" + ServerUrl, e);
                    }
                }
                // Never authenticated, set date far into the past
                return new DateTime(1900,1,1);
            }
            set
            {
                // ToUniversalTime treats a value of Unspecified kind as local and leaves a Utc
                // value unchanged, so callers should pass a Local or Utc value to get a
                // predictable stored instant.
                preferences.SetPreference(LAST_SERVER_AUTH_PREFERENCE + UserName + "_" + ServerUrl, value.ToUniversalTime().Ticks.ToString());
            }
        }
        /// <summary>
        /// Same tick encoding, user-then-server key and 1900 fallback as
        /// LastServerAuthenticationTime. Any interval measured from a missing record is already
        /// exceeded.
        /// </summary>
        internal DateTime LastServerConnectTime
        {
            get
            {
                string result = preferences.GetPreference(LAST_SERVER_CONNECT_PREFERENCE + UserName + "_" + ServerUrl);
                if (result != null && result.Length > 0) 
                {
                    try 
                    {
                        long ticks = Int64.Parse(result);
                        return new DateTime(ticks, DateTimeKind.Utc);
                    } catch (Exception e) {
                        Log.Error("Parse exception for preference lastServerConnectTime_" + UserName + "_" + ServerUrl, e);
                    }
                }
                return new DateTime(1900, 1, 1);
            }
            set
            {
                // Logs the value as passed in, before the UTC conversion that the stored ticks
                // use.
                Log.Info("Setting last connect time to " + value.ToString());
                preferences.SetPreference(LAST_SERVER_CONNECT_PREFERENCE + UserName + "_" + ServerUrl, value.ToUniversalTime().Ticks.ToString());
            }
        }
        /// <summary>
        /// A single global entry, not per user or server. Missing, empty or unparsable text reads
        /// as 0.
        /// </summary>
        internal int LastVersionNumber
        {
            get
            {
                // "0" is supplied as the default for a missing entry, so a fresh install parses
                // straight to 0.
                string version = preferences.GetPreference(VERSION_PREFERENCE, "0");
                if (version != null && version.Length > 0) {
                    try
                    {
                        return Int32.Parse(version);
                    }
                    catch (Exception e)
                    {
                        Log.Error("Parse exception for preference version", e);
                    }
                } 
                return 0;
            }
            set
            {
                preferences.SetPreference(VERSION_PREFERENCE, value.ToString());
            }
        }
        /// <summary>
        /// Per user and server, encoded as UTC ticks. The 1900 fallback means that, when no sync
        /// has been recorded, the time since the last sync already exceeds any configured interval.
        /// </summary>
        internal DateTime LastDeviceDbSyncTime
        {
            get 
            {
                string result = preferences.GetPreference(LAST_DEVICE_DB_SYNC_PREFERENCE + UserName + "_" + ServerUrl);
                if (result != null && result.Length > 0) {
                    try {
                        long ticks = Int64.Parse(result);
                        return new DateTime(ticks, DateTimeKind.Utc);
                    } catch (Exception e) {
                        Log.Error("Parse exception for preference lastDeviceDbSyncTime_" + UserName + "_" + ServerUrl, e);
                    }
                }
                return new DateTime(1900, 1, 1);
            }
            set
            {
                preferences.SetPreference(LAST_DEVICE_DB_SYNC_PREFERENCE + UserName + "_" + ServerUrl, value.ToUniversalTime().Ticks.ToString());
            }
        }
        /// <summary>
        /// Same encoding and 1900 fallback as the device sync time, under its own user-then-server
        /// key.
        /// </summary>
        internal DateTime LastResourceDbSyncTime
        {
            get
            {
                string result = preferences.GetPreference(LAST_RESOURCE_DB_SYNC_PREFERENCE + UserName + "_" + ServerUrl);
                if (result != null && result.Length > 0) {
                    try {
                        long ticks = Int64.Parse(result);
                        return new DateTime(ticks, DateTimeKind.Utc);
                    } catch (Exception e) {
                        Log.Error("Parse exception for preference lastResourceDbSyncTime_" + UserName + "_" + ServerUrl, e);
                    }
                }
                return new DateTime(1900, 1, 1);
            }
            set
            {
                preferences.SetPreference(LAST_RESOURCE_DB_SYNC_PREFERENCE + UserName + "_" + ServerUrl, value.ToUniversalTime().Ticks.ToString());
            }
        }
        /// <summary>
        /// Same encoding and 1900 fallback as the other sync times, under its own user-then-server
        /// key.
        /// </summary>
        internal DateTime LastDrugDbSyncTime
        {
            get
            {
                string result = preferences.GetPreference(LAST_DRUG_DB_SYNC_PREFERENCE + UserName + "_" + ServerUrl);
                if (result != null && result.Length > 0) {
                    try {
                        long ticks = Int64.Parse(result);
                        return new DateTime(ticks, DateTimeKind.Utc);
                    } catch (Exception e) {
                        Log.Error("Parse exception for preference lastDrugDbSyncTime_" + UserName + "_" + ServerUrl, e);
                    }
                }
                return new DateTime(1900, 1, 1);
            }
            set
            {
                preferences.SetPreference(LAST_DRUG_DB_SYNC_PREFERENCE + UserName + "_" + ServerUrl, value.ToUniversalTime().Ticks.ToString());
            }
        }
        /// <summary>
        /// A global setting, shared by all users and servers. 60 minutes is used both when the
        /// entry is missing and when it cannot be parsed.
        /// </summary>
        internal int MinMinutesBetweenDeviceDbSyncs
        {
            get
            {
                string result = preferences.GetPreference(MINUTES_BETWEEN_DEVICE_DB_SYNC_PREFERENCE, "60");
                if (result != null && result.Length > 0) {
                    try {
                        return Int32.Parse(result);
                    } catch (Exception e) {
                        // Only the key is logged, not the exception; the getter then returns 60.
                        Log.Error("Parse exception for preference minutesBetweenDeviceDbSync");
                    }
                }
                return 60;
            }
            set
            {
                preferences.SetPreference(MINUTES_BETWEEN_DEVICE_DB_SYNC_PREFERENCE, value.ToString());
            }
        }
        /// <summary>
        /// The default is 60 * 24 = 1440 minutes, one day, used both as the missing-entry default
        /// and after a parse failure.
        /// </summary>
        internal int MinMinutesBetweenResourceDbSyncs
        {
            get
            {
                string result = preferences.GetPreference(MINUTES_BETWEEN_RESOURCE_DB_SYNC_PREFERENCE, (60*24).ToString());
                if (result != null && result.Length > 0) {
                    try {
                        return Int32.Parse(result);
                    } catch (Exception e) {
                        Log.Error("Parse exception for preference minutesBetweenResourceDbSync");
                    }
                }
                return (60 * 24);
            }
            set
            {
                preferences.SetPreference(MINUTES_BETWEEN_RESOURCE_DB_SYNC_PREFERENCE, value.ToString());
            }
        }
        /// <summary>
        /// The default is 60 * 24 * 7 = 10080 minutes, one week, both when missing and when
        /// unparsable.
        /// </summary>
        internal int MinMinutesBetweenDrugDbSyncs
        {
            get
            {
                string result = preferences.GetPreference(MINUTES_BETWEEN_DRUG_DB_SYNC_PREFERENCE, (60 * 24 * 7).ToString());
                if (result != null && result.Length > 0) {
                    try {
                        return Int32.Parse(result);
                    } catch (Exception e) {
                        Log.Error("Parse exception for preference minutesBetweenDrugDbSync");
                    }
                }
                return (60 * 24 * 7);
            }
            set
            {
                preferences.SetPreference(MINUTES_BETWEEN_DRUG_DB_SYNC_PREFERENCE, value.ToString());
            }
        }
        /// <summary>
        /// Per server only. The prefix has no separator, so "srvA" gives the key
        /// "uiSoftwareVersionsrvA". The string is returned unparsed, so null or empty passes
        /// straight through.
        /// </summary>
        internal string UiSoftwareVersion
        {
            get
            {
                return preferences.GetPreference(UI_SOFTWARE_VERSION_PREFERENCE + ServerUrl);
            }
            set
            {
                preferences.SetPreference(UI_SOFTWARE_VERSION_PREFERENCE + ServerUrl, value);
            }
        }
        /// <summary>
        /// Global, default 7 days both when missing and when unparsable.
        /// </summary>
        internal int MaxDaysBetweenServerAuth
        {
            get
            {
                string result = preferences.GetPreference(DAYS_BETWEEN_SERVER_AUTH_PREFERENCE, "7");
                if (result != null && result.Length > 0)
                {
                    try {
                        return Int32.Parse(result);
                    }
                    catch (Exception e)  {
                        Log.Error("Parse exception for preference maxDaysBetweenServerAuth");
                    }
                }
                return 7;
            }
            set
            {
                preferences.SetPreference(DAYS_BETWEEN_SERVER_AUTH_PREFERENCE, value.ToString());
            }
        }
        /// <summary>
        /// Global, default 7. It is stored under a different key from LogRetentionDays, so the two
        /// can hold different numbers.
        /// </summary>
        internal int DaysLogsStored
        {
            get
            {
                string result = preferences.GetPreference(N_DAYS_LOGS_STORED_PREFERENCE, "7");
                if (result != null && result.Length > 0) {
                    try {
                        return Int32.Parse(result);
                    } catch (Exception e) {
                        Log.Error("Parse exception for preference nDaysLogsStored");
                    }
                }
                return 7;
            }
            set
            {
                preferences.SetPreference(N_DAYS_LOGS_STORED_PREFERENCE, value.ToString());
            }
        }
        /// <summary>
        /// Per user and server, stored as UTC ticks. Falls back to 1900-01-01 so that a log upload
        /// interval measured from it is already exceeded.
        /// </summary>
        internal DateTime LastLogUploadTime
        {
            get
            {
                string result = preferences.GetPreference(LAST_LOG_UPLOAD_PREFERENCE + UserName + "_" + ServerUrl);
                if (result != null && result.Length > 0) {
                    try {
                        long ticks = Int64.Parse(result);
                        return new DateTime(ticks, DateTimeKind.Utc);
                    } catch (Exception e) {
                        Log.Error("Parse exception for preference lastLogUploadTime_" + UserName + "_" + ServerUrl, e);
                    }
                }
                return new DateTime(1900, 1, 1);
            }
            set
            {
                preferences.SetPreference(LAST_LOG_UPLOAD_PREFERENCE + UserName + "_" + ServerUrl, value.ToUniversalTime().Ticks.ToString());
            }
        }
        /// <summary>
        /// Global, with "24" hours supplied as the default when the entry is missing.
        /// </summary>
        internal int HoursBetweenLogUploads
        {
            get
            {
                string result = preferences.GetPreference(N_HOURS_BETWEEN_LOG_UPLOADS_PREFERENCE, "24");
                if (result != null && result.Length > 0) {
                    try {
                        return Int32.Parse(result);
                    } catch (Exception e) {
                        Log.Error("Parse exception for preference nHoursBetweenLogUploads");
                    }
                }
                return 24;
            }
            set
            {
                preferences.SetPreference(N_HOURS_BETWEEN_LOG_UPLOADS_PREFERENCE, value.ToString());
            }
        }
        /// <summary>
        /// One global entry read as UTC ticks. Null means no install date was ever recorded or the
        /// stored text is unreadable.
        /// </summary>
        internal DateTime? ExecutableInstallDate
        {
            get
            {
                string result = preferences.GetPreference(EXECUTABLE_SOFTWARE_INSTALL_DATE_PREFERENCE);
                if (result != null && result.Length > 0) {
                    try {
                        long ticks = Int64.Parse(result);
                        return new DateTime(ticks, DateTimeKind.Utc);
                    } catch (Exception e) {
                        Log.Error("Parse exception for preference executableInstallDate", e);
                    }
                }
                return null;
            }
            set
            {
                // The setter reads value.Value, so it requires a non-null date; assigning null
                // throws InvalidOperationException.
                preferences.SetPreference(EXECUTABLE_SOFTWARE_INSTALL_DATE_PREFERENCE, value.Value.ToUniversalTime().Ticks.ToString());
            }
        }
        /// <summary>
        /// Same tick encoding and null handling as ExecutableInstallDate, under its own global key.
        /// </summary>
        internal DateTime? UiInstallDate
        {
            get
            {
                string result = preferences.GetPreference(UI_SOFTWARE_INSTALL_DATE_PREFERENCE);
                if (result != null && result.Length > 0) {
                    try {
                        long ticks = Int64.Parse(result);
                        return new DateTime(ticks, DateTimeKind.Utc);
                    } catch (Exception e) {
                        Log.Error("Parse exception for preference uiInstallDate", e);
                    }
                }
                return null;
            }
            set
            {
                // As with the executable date, the assigned value must not be null.
                preferences.SetPreference(UI_SOFTWARE_INSTALL_DATE_PREFERENCE, value.Value.ToUniversalTime().Ticks.ToString());
            }
        }
        /// <summary>
        /// Per user and server. When the entry is missing or unreadable it falls back to
        /// 2100-01-01, so a comparison with the current date reads as not yet expired.
        /// </summary>
        internal DateTime PasswordExpirationDate
        {
            get
            {
                string result = preferences.GetPreference(PASSWORD_EXPIRES_PREFERENCE + UserName + "_" + ServerUrl);
                if (result != null && result.Length > 0) {
                    try {
                        long ticks = Int64.Parse(result);
                        return new DateTime(ticks, DateTimeKind.Utc);
                    } catch (Exception e) {
                        // The key is logged without the underscore that follows the other
                        // prefixes, because this prefix itself has none:
                        // "passwordExpiresnurse1_srvA".
                        Log.Error("Parse exception for preference passwordExpires" + UserName + "_" + ServerUrl, e);
                    }
                }
                return new DateTime(2100, 1, 1);
            }
            set
            {
                preferences.SetPreference(PASSWORD_EXPIRES_PREFERENCE + UserName + "_" + ServerUrl, value.ToUniversalTime().Ticks.ToString());
            }
        }

        /// <summary>
        /// Same encoding and 2100 fallback as PasswordExpirationDate, under the reminder prefix.
        /// </summary>
        internal DateTime PasswordExpirationReminderDate {
            get {
                string result = preferences.GetPreference(PASSWORD_EXPIRES_REMINDER_PREFERENCE + UserName + "_" + ServerUrl);
                if (result != null && result.Length > 0) {
                    try {
                        long ticks = Int64.Parse(result);
                        return new DateTime(ticks, DateTimeKind.Utc);
                    } catch (Exception e) {
                        Log.Error("Parse exception for preference passwordReminder" + UserName + "_" + ServerUrl, e);
                    }
                }
                return new DateTime(2100, 1, 1);
            }

            set {
                preferences.SetPreference(PASSWORD_EXPIRES_REMINDER_PREFERENCE + UserName + "_" + ServerUrl, value.ToUniversalTime().Ticks.ToString());
            }
        }

        /// <summary>
        /// Per user and server. Stored as bool.ToString text, "True" or "False". bool.Parse reads
        /// either case, and false is used when the entry is missing or unreadable.
        /// </summary>
        internal bool ChangeViewsDirectory {
            get {
                string result = preferences.GetPreference(CHANGE_VIEWS_DIRECTORY_PREFERENCE + UserName + "_" + ServerUrl, false.ToString());
                if (result != null && result.Length > 0) {
                    try {
                        return bool.Parse(result);
                    } catch (Exception e) {
                        Log.Error("Parse exception for preference changeViewsDirectory" + UserName + "_" + ServerUrl, e);
                    }
                }
                return false;
            }

            set {
                preferences.SetPreference(CHANGE_VIEWS_DIRECTORY_PREFERENCE + UserName + "_" + ServerUrl, value.ToString());
            }
        }

        /// <summary>
        /// The prefix has no trailing underscore, giving "viewsDirectorynurse1_srvA". The default
        /// is an empty string when nothing is stored.
        /// </summary>
        internal string NonDefaultViewsDirectory {
            get {
                return preferences.GetPreference(VIEWS_DIRECTORY + UserName + "_" + ServerUrl, "");
            }
            set {
                preferences.SetPreference(VIEWS_DIRECTORY + UserName + "_" + ServerUrl, value.ToString());
            }
        }

        /// <summary>
        /// Per user and server, with the same text format and false fallback as
        /// ChangeViewsDirectory.
        /// </summary>
        internal bool DisableAutoUpdates {
            get {
                string result = preferences.GetPreference(DISABLE_AUTO_UPDATES_PREFERENCE + UserName + "_" + ServerUrl, false.ToString());
                if (result != null && result.Length > 0) {
                    try {
                        return bool.Parse(result);
                    } catch (Exception e) {
                        Log.Error("Parse exception for preference disableAutoUpdates" + UserName + "_" + ServerUrl, e);
                    }
                }
                return false;
            }

            set {
                preferences.SetPreference(DISABLE_AUTO_UPDATES_PREFERENCE + UserName + "_" + ServerUrl, value.ToString());
            }
        }

        /// <summary>
        /// Global. Null when the entry is missing, empty or unparsable; assigning null stores ""
        /// and so reads back as null.
        /// </summary>
        internal long? RestXmlVersionInstalled {
            get {
                string result = preferences.GetPreference(REST_XML_DEF_FILE_VERSION_PREFERENCE);
                if (result != null && result.Length > 0) {
                    try {
                        return Int64.Parse(result);
                    } catch (Exception e) {
                        Log.Error("Parse exception for preference restXmlDefVersion");
                    }
                }
                return null;
            }
            set {
                preferences.SetPreference(REST_XML_DEF_FILE_VERSION_PREFERENCE, value.ToString());
            }
        }

        /// <summary>
        /// Per server only, keyed "header_srvA". The string is stored and returned without any
        /// change.
        /// </summary>
        internal string Header {
            get {
                return preferences.GetPreference(HEADER_PREFERENCE + "_" + ServerUrl);
            }
            set {
                preferences.SetPreference(HEADER_PREFERENCE + "_" + ServerUrl, value);
            }
        }

        /// <summary>
        /// Converts between the stored text and OperatingMode through the Mode and ModeString
        /// extension methods, with "production" as the text used when nothing is stored. Anyone can
        /// read it, but only this assembly can change it.
        /// </summary>
        public OperatingMode LastOperatingMode {
            get {
                return preferences.GetPreference(LAST_OPERATING_MODE, "production").Mode();
            }
            internal set {
                preferences.SetPreference(LAST_OPERATING_MODE, value.ModeString());
            }
        }

        /// <summary>
        /// Per server and shared by every user of that server, keyed "forceDbUpload_srvA". Reads
        /// false when missing or unreadable.
        /// </summary>
        internal bool ForceDbUpload {
            get {
                string result = preferences.GetPreference(FORCE_DB_UPLOAD_PREFERENCE + "_" + ServerUrl, false.ToString());
                if (result != null && result.Length > 0) {
                    try {
                        return bool.Parse(result);
                    } catch (Exception e) {
                        Log.Error("Parse exception for preference " + FORCE_DB_UPLOAD_PREFERENCE + "_" + ServerUrl, e);
                    }
                }
                return false;
            }

            set {
                preferences.SetPreference(FORCE_DB_UPLOAD_PREFERENCE + "_" + ServerUrl, value.ToString());
            }
        }

        /// <summary>
        /// Per server and shared across users, with the same text format and false fallback as
        /// ForceDbUpload.
        /// </summary>
        internal bool UiFilesAreBeta {
            get {
                string result = preferences.GetPreference(UI_FILES_ARE_BETA + "_" + ServerUrl, false.ToString());
                if (result != null && result.Length > 0) {
                    try {
                        return bool.Parse(result);
                    } catch (Exception e) {
                        Log.Error("Parse exception for preference " + UI_FILES_ARE_BETA + "_" + ServerUrl, e);
                    }
                }
                return false;
            }

            set {
                preferences.SetPreference(UI_FILES_ARE_BETA + "_" + ServerUrl, value.ToString());
            }
        }

        /// <summary>
        /// Global, with DEFAULT_LOG_RETENTION_DAYS, 7, supplied as the value when the entry is
        /// missing.
        /// </summary>
        public int LogRetentionDays
        {
            get
            {
                string result = preferences.GetPreference(LOG_RETENTION_DAYS, DEFAULT_LOG_RETENTION_DAYS.ToString());
                if (result != null && result.Length > 0)
                {
                    try
                    {
                        return Int32.Parse(result);
                    }
                    catch (Exception e)
                    {
                        Log.Error("Parse exception for preference logRetentionDays");
                    }
                }
                return DEFAULT_LOG_RETENTION_DAYS;
            }
            set
            {
                preferences.SetPreference(LOG_RETENTION_DAYS, value.ToString());
            }
        }

        /// <summary>
        /// Global. Returned as raw text with no check against known level names, defaulting to
        /// DEFAULT_LOG_LEVEL when nothing is stored.
        /// </summary>
        public string LogLevel
        {
            get
            {
                return preferences.GetPreference(LOG_LEVEL, DEFAULT_LOG_LEVEL);
            }
            set
            {
                preferences.SetPreference(LOG_LEVEL, value);
            }
        }

        /// <summary>
        /// Per server and user, server first, and with no separator after the prefix:
        /// "pinsrvA_nurse1". The value is stored exactly as given; no hashing happens here.
        /// </summary>
        public string PinHash
        {
            get
            {
                return preferences.GetPreference(PIN_HASH_PREFERENCE + ServerUrl + "_" + UserName);
            }
            set
            {
                preferences.SetPreference(PIN_HASH_PREFERENCE + ServerUrl + "_" + UserName, value);
            }
        }

        /// <summary>
        /// Same server-then-user key shape as PinHash, "passByPinsrvA_nurse1". The string is passed
        /// through unchanged.
        /// </summary>
        public string PassByPin
        {
            get
            {
                return preferences.GetPreference(PASS_BY_PIN_PREFERENCE + ServerUrl + "_" + UserName);
            }
            set
            {
                preferences.SetPreference(PASS_BY_PIN_PREFERENCE + ServerUrl + "_" + UserName, value);
            }
        }

        /// <summary>
        /// Global rather than per user. Because the stored text is lower-cased before comparing,
        /// the "True" written by the setter reads back as true. Any other text reads as false and
        /// does not throw, unlike the bool.Parse properties above.
        /// </summary>
        public bool UsePin
        {
            get
            {
                return preferences.GetPreference(USE_PIN_PREFERENCE, "False").ToLower() == "true";
            }
            set
            {
                preferences.SetPreference(USE_PIN_PREFERENCE, value.ToString());
            }
        }
    }
}
