/*
 * Gates and runs the resource database update, then publishes resourceDbUpdated to the JavaScript
 * side. Both abort rules also require the resource database file to exist. A device without that
 * file is therefore never stopped by the auto-update setting or by read-only credentials, so a
 * missing database is always downloaded.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using JalbeRel;

namespace PocApplication.Tasks {

	/// <summary>
	///   Resource database update task.</summary>
	///
	internal class UpdateResourceDbTask : AbstractTask, ITask {
		public override string EnumName => "DOWNLOAD_RESOURCE_DB";

		public UpdateResourceDbTask (PointOfCareApplication application) : base(application) {
		}

		public override bool ShouldAbort (out string reason) {
			if (application.PersistentDataValues.DisableAutoUpdates &&
				File.Exists(application.ResourceDbPath)) {
				reason = "Update disabled by user on device";
				return true;
			}

			// Read-only credentials alone do not abort; an existing file is also required.
			if (PointOfCareCredentials.Instance.IsReadOnly && // Training mode or user emulation
				File.Exists(application.ResourceDbPath)) {
				reason = "Update disabled by training mode or user emulation on device";
				return true;
			}

			reason = null;
			return false;
		}

		public override async Task<Task<bool>> DoStart (CancellationToken cancel) {
			// Returns the application's inner completion task unchanged.
			return await application.StartUpdateResourceDb(false, cancel);
		}

		public override void DoFinish () {
			application.PublishToJavaScript("resourceDbUpdated");
		}
	}
}
