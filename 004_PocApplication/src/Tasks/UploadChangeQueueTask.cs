/*
 * Uploads the queued device changes as JSON and then clears the forced-upload flag. It never
 * aborts. DoStart returns a completed false only when reading the change JSON throws, and true
 * otherwise, even when the JSON is null or empty and nothing is posted.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using JalbeRel;
using PocApplication.Rest;

namespace PocApplication.Tasks {

	/// <summary>
	///   Device database upload task.</summary>
	///
	internal class UploadChangeQueueTask : AbstractTask, ITask {
		public override string EnumName => "UPLOAD_DEVICE_DB";

		private ILogger Log = JalbeRel.Logging.CreateLogger<UploadChangeQueueTask>();
		
		public UploadChangeQueueTask (PointOfCareApplication application) : base(application) {
		}

		public override bool ShouldAbort (out string reason) {
			reason = null;
			return false;
		}
		
		public override async Task<Task<bool>> DoStart (CancellationToken cancel) {
			string json = "";
			try {
				json = await application.ChangeJson();
			} catch (Exception ex) {
				Log.Error("Unable to retrieve change queue json", ex);
				// Logs and reports failure without posting anything.
				return Task.FromResult(false);
			}
			
			if (json != null && json.Length > 0) {
				// Awaited so the post completes before true is returned; its result is not
				// inspected.
				await PocRestCalls.PostChangeQueue(json);
			}
			
			return Task.FromResult(true);
		}

		public override void DoFinish () {
			// Clears the flag once the upload task finishes.
			application.PersistentDataValues.ForceDbUpload = false;
		}
	}
}
