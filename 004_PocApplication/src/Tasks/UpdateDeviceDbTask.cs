/*
 * Decides whether the device database may be refreshed, runs the refresh and then publishes
 * deviceDbUpdated and UNREAD_MESSAGES_UPDATED to the JavaScript side. ShouldAbort checks three
 * things in order: auto-updates disabled while a database file exists, read-only credentials while
 * the database has a user, and any unsubmitted changes.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using JalbeRel;

namespace PocApplication.Tasks {

	/// <summary>
	///   Device database update task.</summary>
	///
	internal class UpdateDeviceDbTask : AbstractTask, ITask {
		public override string EnumName => "DOWNLOAD_DEVICE_DB";

		public UpdateDeviceDbTask (PointOfCareApplication application) : base(application) {
		}

		public override bool ShouldAbort (out string reason) {
			if (application.PersistentDataValues.DisableAutoUpdates &&
				File.Exists(application.DeviceDbPath)) {
				reason = "Update disabled by user on device";
				return true;
			}

			// Blocks synchronously on the asynchronous check.
			bool hasUser = application.DbExistsAndHasUser().Result;
			if (PointOfCareCredentials.Instance.IsReadOnly & // Training mode or user emulation
				hasUser) {
				reason = "Update disabled by training mode or user emulation on device";
				return true;
			}

			// Blocks on the count; any count above zero aborts, and zero lets the update go ahead.
			if (application.ChangeCount().Result > 0) {
				reason = "Unsubmitted changes on device";
				return true;
			}

			reason = null;
			return false;
		}

		public override async Task<Task<bool>> DoStart (CancellationToken cancel) {
			// Hands back the application's inner completion task unchanged.
			return await application.StartUpdateDeviceDb(cancel);
		}

		public override void DoFinish () {
			application.PublishToJavaScript("deviceDbUpdated");
			application.PublishToJavaScript("UNREAD_MESSAGES_UPDATED");
		}
	}
}
