/*
 * Builds each server endpoint URL on demand from the credentials singleton's ServerAddress and,
 * for device-specific routes, its DeviceId. Every getter reads PointOfCareCredentials.Instance at
 * call time, so a change of server or device takes effect on the next request. Several routes
 * share a path and rely on the caller's HTTP verb to tell them apart, and some add trailing
 * segments to the device path.
 */
namespace PocApplication.Rest {
    /// <summary>
    /// No value is escaped or checked here; a null ServerAddress or DeviceId concatenates as an
    /// empty string.
    /// </summary>
    internal static class PocRestUrls {
        /// <summary>
        /// Same address as PutDeviceUrl; only the HTTP verb used by the caller differs.
        /// </summary>
        internal static string GetDeviceUrl {
            // ReSharper disable once StringLiteralTypo
            get { return PointOfCareCredentials.Instance.ServerAddress + "/mobile/devices/" + PointOfCareCredentials.Instance.DeviceId; }
        }

        internal static string PutDeviceUrl {
            get { return PointOfCareCredentials.Instance.ServerAddress + "/mobile/devices/" + PointOfCareCredentials.Instance.DeviceId; }
        }

        internal static string PostDeviceUrl {
            // Posts to the collection path without a DeviceId segment.
            get { return PointOfCareCredentials.Instance.ServerAddress + "/mobile/devices"; }
        }

        internal static string GetPasswordExpirationDaysUrl {
            get { return PointOfCareCredentials.Instance.ServerAddress + "/mobile/passwordExpires"; }
        }

        internal static string PostLoginUrl {
            get { return PointOfCareCredentials.Instance.ServerAddress + "/mobilelogin"; }
        }

        /// <summary>
        /// The device and resource database paths include DeviceId, whereas the drug path does not;
        /// all three end in a slash.
        /// </summary>
        internal static string GetDeviceDatabaseUrl {
            // ReSharper disable once StringLiteralTypo
            get { return PointOfCareCredentials.Instance.ServerAddress + "/mobile/databases/" + PointOfCareCredentials.Instance.DeviceId + "/device/"; }
        }

        internal static string GetDrugDatabaseUrl {
            get { return PointOfCareCredentials.Instance.ServerAddress + "/mobile/databases/drugs/"; }
        }

        internal static string GetResourceDatabaseUrl {
            get { return PointOfCareCredentials.Instance.ServerAddress + "/mobile/databases/" + PointOfCareCredentials.Instance.DeviceId + "/resource/"; }
        }

        internal static string GetUiFileUrl {
            // PocRestCalls appends "?current=" and the current version to this and to the
            // executable URL.
            get { return PointOfCareCredentials.Instance.ServerAddress + "/mobile/software/UI/" + PointOfCareCredentials.Instance.DeviceId; }
        }

        internal static string GetExecutableFileUrl {
            get { return PointOfCareCredentials.Instance.ServerAddress + "/mobile/software/Executable/" + PointOfCareCredentials.Instance.DeviceId; }
        }

        internal static string GetSoftwareVersionUrl {
            // Nests DeviceId under a versions/devices path rather than directly under /software.
            get { return PointOfCareCredentials.Instance.ServerAddress + "/mobile/software/versions/devices/" + PointOfCareCredentials.Instance.DeviceId; }
        }

        internal static string PostDeviceDatabaseUrl {
            // Shares the device path and adds /dbs for database uploads.
            get { return PointOfCareCredentials.Instance.ServerAddress + "/mobile/devices/" + PointOfCareCredentials.Instance.DeviceId + "/dbs"; }
        }

        internal static string PostDeviceLogUrl {
            // Shares the device path and adds /logs for log file uploads.
            get { return PointOfCareCredentials.Instance.ServerAddress + "/mobile/devices/" + PointOfCareCredentials.Instance.DeviceId + "/logs";  }
        }

        internal static string GetUsersAgencyIdUrl {
            get { return PointOfCareCredentials.Instance.ServerAddress + "/mobile/useragency"; }
        }

        internal static string GetWipeDevice {
            get { return PointOfCareCredentials.Instance.ServerAddress + "/mobile/devices/" + PointOfCareCredentials.Instance.DeviceId + "/wipe"; }
        }

        internal static string PostNewPassowrd {
            // The property name is used as it stands by PostChangePassword.
            get { return PointOfCareCredentials.Instance.ServerAddress + "/mobile/password"; }
        }

        internal static string GetDrugsChangeSet {
            // Callers add gt and limit query parameters; the revisions routes below extend these
            // paths with /revisions.
            get { return PointOfCareCredentials.Instance.ServerAddress + "/mobile/changesets/drugs"; }
        }

        internal static string GetResourceChangeSet {
            get { return PointOfCareCredentials.Instance.ServerAddress + "/mobile/changesets/resource"; }
        }

        internal static string GetDrugsChangeSetRevisions {
            get { return PointOfCareCredentials.Instance.ServerAddress + "/mobile/changesets/drugs/revisions"; }
        }

        internal static string GetResourceChangeSetRevisions {
            get { return PointOfCareCredentials.Instance.ServerAddress + "/mobile/changesets/resource/revisions"; }
        }

        internal static string PutTasks {
            // Also the base for per-task status URLs, to which PutTaskStatus appends
            // "/{TaskId}/status".
            get { return PointOfCareCredentials.Instance.ServerAddress + "/mobile/devices/" + PointOfCareCredentials.Instance.DeviceId + "/tasks"; }
        }

        internal static string GetEncryptionKeys {
            get { return PointOfCareCredentials.Instance.ServerAddress + "/mobile/encryptionKeys"; }
        }

        internal static string GetSession {
            get { return PointOfCareCredentials.Instance.ServerAddress + "/mobile/session"; }
        }

        internal static string PutPushToken {
            get { return PointOfCareCredentials.Instance.ServerAddress + "/mobile/devices/" + PointOfCareCredentials.Instance.DeviceId + "/token"; }
        }

        internal static string GetRecentMessages {
            // This route and the reset-token route sit outside /mobile.
            get { return PointOfCareCredentials.Instance.ServerAddress + "/message/recent"; }
        }

        internal static string PostResetPasswordToken {
            get { return PointOfCareCredentials.Instance.ServerAddress + "/password/resettoken"; }
        }

        internal static string PostChangeQueue {
            get { return PointOfCareCredentials.Instance.ServerAddress + "/mobile/devices/" + PointOfCareCredentials.Instance.DeviceId + "/changequeue"; }
        }

        internal static string GetHeader {
            get { return PointOfCareCredentials.Instance.ServerAddress + "/mobile/header"; }
        }

        internal static string PostDebugInfo {
            get { return PointOfCareCredentials.Instance.ServerAddress + "/mobile/debuginfo"; }
        }

        internal static string PostChange {
            // ProcessChange posts every queued change here, passing id, hash and beta flag
            // alongside the body.
            get { return PointOfCareCredentials.Instance.ServerAddress + "/mobile/transactions/queue"; }
        }

        internal static string GetAppStartupConfigOverrides {
            get { return PointOfCareCredentials.Instance.ServerAddress + "/mobile/startup"; }
        }

        internal static string PostMobileToken {
            // Like /mobilelogin, this sits at the server root rather than under /mobile.
            get { return PointOfCareCredentials.Instance.ServerAddress + "/mobiletoken"; }
        }

        internal static string PutMobileLog {
            // Ends with a slash because PutLog appends the log level as the final segment.
            get { return PointOfCareCredentials.Instance.ServerAddress + "/log/mobile/"; }
        }
    }
}
