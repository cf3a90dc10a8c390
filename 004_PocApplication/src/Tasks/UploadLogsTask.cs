/*
 * Task that uploads the application's logs and never asks to abort.
 */
using System.Threading;
using System.Threading.Tasks;

namespace PocApplication.Tasks {

	/// <summary>
	///   Log file upload task.</summary>
	///
	internal class UploadLogsTask : AbstractTask, ITask {
		public override string EnumName => "UPLOAD_LOGS";

		public UploadLogsTask (PointOfCareApplication application) : base(application) {
		}

		public override bool ShouldAbort (out string reason) {
			reason = null;
			return false;
		}

		public override async Task<Task<bool>> DoStart (CancellationToken cancel) {
			// The upload is awaited here, so the returned inner task is already complete and only
			// carries UploadLogs' boolean.
			return Task.FromResult(await application.UploadLogs());
		}

		public override void DoFinish () {
		}
	}
}
