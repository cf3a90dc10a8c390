/*
 * Gates and runs the reference database update, then publishes referenceDbUpdated to the
 * JavaScript side. Both abort rules also require the drug database file to exist. A device without
 * that file is therefore never stopped by the auto-update setting or by read-only credentials, and
 * the first download always goes ahead.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using JalbeRel;

namespace PocApplication.Tasks {

	/// <summary>
	///   Reference database update task.</summary>
	///
	internal class UpdateReferenceDbTask : AbstractTask, ITask {
		public override string EnumName => "DOWNLOAD_REFERENCE_DB";

		public UpdateReferenceDbTask (PointOfCareApplication application) : base(application) {
		}

		public override bool ShouldAbort (out string reason) {
			if (application.PersistentDataValues.DisableAutoUpdates &&
				File.Exists(application.DrugDbPath)) {
				reason = "Update disabled by user on device";
				return true;
			}

			// Read-only credentials alone do not abort; an existing file is also required.
			if (PointOfCareCredentials.Instance.IsReadOnly && // Training mode or user emulation
				File.Exists(application.DrugDbPath)) {
				reason = "Update disabled by training mode or user emulation on device";
				return true;
			}

			reason = null;
			return false;
		}

		public override async Task<Task<bool>> DoStart (CancellationToken cancel) {
			// Returns the application's inner completion task unchanged.
			return await application.StartUpdateReferenceDb(false, cancel);
		}

		public override void DoFinish () {
			application.PublishToJavaScript("referenceDbUpdated");
		}
	}
}
