using System.Threading;
using System.Threading.Tasks;

namespace PocApplication.Tasks {

	/// <summary>
	///   Wipe task: erases all application data.</summary>
	///
	internal class WipeTask : AbstractTask, ITask {
		public override string EnumName => "WIPE";

		public WipeTask (PointOfCareApplication application) : base(application) {
		}

		public override bool ShouldAbort (out string reason) {
			reason = null;
			return false;
		}

		public override async Task<Task<bool>> DoStart (CancellationToken cancel) {
			return Task.FromResult(true);
		}

		/// <summary>
		///   Runs after COMPLETED is reported: the wipe drops the device id and the session the
		///   status call needs.</summary>
		public override void DoFinish () {
			application.WipeApplicationData();
		}
	}
}
