/*
 * REREGISTER_FOR_PUSH task that does no work of its own: it never aborts, DoStart returns an
 * already completed true task so Finish reports COMPLETED at once, and DoFinish is empty.
 */
using PocApplication.DataObjects;
using System.Threading;
using System.Threading.Tasks;

namespace PocApplication.Tasks
{
	class RegisterForPushTask : AbstractTask, ITask
	{
		public override string EnumName
		{
			get
			{
				return "REREGISTER_FOR_PUSH";
			}
		}

		public RegisterForPushTask(PointOfCareApplication application) : base(application) { }


		public override bool ShouldAbort(out string reason)
		{
			reason = null;
			return false;
		}

		public override async Task<Task<bool>> DoStart(CancellationToken cancel)
		{
			return Task.FromResult(true);
		}

		public override void DoFinish() { }
	}
}
