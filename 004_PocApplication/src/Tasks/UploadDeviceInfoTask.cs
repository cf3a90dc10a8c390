/*
 * Task that has the application send its device information to the server through
 * UpdateDeviceOnServer; it never asks to abort and does nothing in DoFinish.
 */
using System.Threading;
using System.Threading.Tasks;

namespace PocApplication.Tasks {

	/// <summary>
	///   Device information upload task.</summary>
	///
	internal class UploadDeviceInfoTask : AbstractTask, ITask {
		public override string EnumName => "UPLOAD_DEVICE_INFO";

		public UploadDeviceInfoTask (PointOfCareApplication application) : base(application) {
		}

		public override bool ShouldAbort (out string reason) {
			reason = null;
			return false;
		}

		public override async Task<Task<bool>> DoStart (CancellationToken cancel) {
			await application.UpdateDeviceOnServer();
			return Task.FromResult(true);
		}

		public override void DoFinish () {
		}
	}
}
