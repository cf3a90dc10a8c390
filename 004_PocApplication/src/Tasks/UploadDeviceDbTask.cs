/*
 * Task that posts the device database file at application.DeviceDbPath to the server and never
 * asks to abort; DoFinish clears the ForceDbUpload flag.
 */
using System.Threading;
using System.Threading.Tasks;
using PocApplication.Rest;

namespace PocApplication.Tasks {

	/// <summary>
	///   Device database file upload task.</summary>
	///
	internal class UploadDeviceDbTask : AbstractTask, ITask {
		public override string EnumName => "UPLOAD_DEVICE_DB_NEW";

		public UploadDeviceDbTask (PointOfCareApplication application) : base(application) {
		}

		public override bool ShouldAbort (out string reason) {
			reason = null;
			return false;
		}

		public override async Task<Task<bool>> DoStart (CancellationToken cancel) {
			await PocRestCalls.PostDeviceDatabase(application.DeviceDbPath);
			// Reaching this line means the upload did not throw, so the inner task is already
			// completed with true.
			return Task.FromResult(true);
		}

		public override void DoFinish () {
			application.PersistentDataValues.ForceDbUpload = false;
		}
	}
}
