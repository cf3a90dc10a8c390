/*
 * Gates and runs the application update for the current platform, then navigates to the update
 * screen. ShouldAbort blocks it when auto-updates are disabled or the running version is the dev
 * version string. DoStart stores the version found, and DoFinish later passes that field on, so
 * DoFinish depends on DoStart having run first.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using JalbeRel;

namespace PocApplication.Tasks {

	/// <summary>
	///   Application update task.</summary>
	///
	internal class UpdateApplicationTask : AbstractTask, ITask {
		private string version = null;
		public override string EnumName => "DOWNLOAD_APPLICATION";

		public UpdateApplicationTask (PointOfCareApplication application) : base(application) {
		}

		public override bool ShouldAbort (out string reason) {
			if (application.PersistentDataValues.DisableAutoUpdates ||
				VersionInfo.Version == PointOfCareApplication.VERSION_STRING_DEV) {
				reason = "Update disabled by user on device";
				return true;
			}

			reason = null;
			return false;
		}

		public override async Task<Task<bool>> DoStart (CancellationToken cancel) {
			// Reset so a version from an earlier run is never reused.
			version = null;

			// Platforms other than Windows, WindowsCef and Android leave version null, so the
			// result is false.
			if (application.Environment.Platform == Platforms.Windows ||
				application.Environment.Platform == Platforms.WindowsCef) {
				version = await application.StartUpdateWindows(cancel);
			} else if (application.Environment.Platform == Platforms.Android) {
				version = await application.StartUpdateAndroid(cancel);
			}

			// An already completed task that is true only when an update call returned a version.
			return Task.FromResult(version != null);
		}

		public override void DoFinish () {
			application.NavigateToUpdate(version);
		}
	}
}
