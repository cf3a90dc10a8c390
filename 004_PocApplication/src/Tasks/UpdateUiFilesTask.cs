/*
 * Gates and starts the UI software update. The task has nothing to do once the update finishes.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using JalbeRel;

namespace PocApplication.Tasks {
	/// <summary>
	///   UI files update task.</summary>
	///
	internal class UpdateUiFilesTask : AbstractTask, ITask {
		public override string EnumName => "DOWNLOAD_UI_FILES";

		public UpdateUiFilesTask (PointOfCareApplication application) : base(application) {
		}

		public override bool ShouldAbort (out string reason) {
			// && binds tighter than ||. So the task aborts when auto-updates are disabled and UI
			// files exist, or whenever ChangeViewsDirectory is set, whatever the other flags are.
			if (application.PersistentDataValues.DisableAutoUpdates &&
				application.HasUiFiles ||
				application.PersistentDataValues.ChangeViewsDirectory) {
				reason = "Update disabled by user on device";
				return true;
			}

			reason = null;
			return false;
		}

		public override async Task<Task<bool>> DoStart (CancellationToken cancel) {
			return await application.StartUpdateUiSoftware(cancel);
		}

		/// <summary>
		/// Intentionally empty; no follow-up is needed.
		/// </summary>
		public override void DoFinish () {
		}
	}
}
