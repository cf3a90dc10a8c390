/*
 * Runs one device task through a shared lifecycle: check whether to abort, report STARTED, let the
 * subclass build a Task<bool> in DoStart, then run or read that task in Finish and report
 * COMPLETED, ABORTED or FAILED. Execute does both phases in one call. Start stops after DoStart
 * and returns the inner task, which the caller later passes to Finish on the same instance,
 * because Finish reads the task field that Start set. Every status report goes through
 * PutTaskStatus with its exceptions logged and swallowed, so a failed report never changes the
 * returned result. Subclasses supply ShouldAbort, DoStart and DoFinish.
 */
using JalbeRel;
using Microsoft.Extensions.Logging;
using PocApplication.DataObjects;
using PocApplication.Rest;
using System.Threading;
using System.Threading.Tasks;
namespace PocApplication.Tasks
{
	public abstract class AbstractTask : ITask
	{
		private ILogger Log = Logging.CreateLogger<AbstractTask>();

		public abstract string EnumName { get; }

		protected PointOfCareApplication application;
		/// <summary>
		/// Set by Execute or Start and read by Finish, so Finish must run on the instance that
		/// received the task.
		/// </summary>
		protected DeviceTask task;
		/// <summary>
		/// Holds the StatusReason as it was when Execute began, before any status update overwrites
		/// it; Start does not refresh it.
		/// </summary>
		protected string originalStatusReason;

		public AbstractTask(PointOfCareApplication application)
		{
			this.application = application;
		}

		public virtual async Task<bool> Execute(DeviceTask task, CancellationToken cancel, bool dontAbort)
		{
			this.task = task;
			originalStatusReason = task.StatusReason;

			Log.Info("Executing task " + task.taskEnum);

			// ShouldAbort is called even when dontAbort is true, but its verdict is then ignored.
			// Cancellation is checked afterwards and still aborts.
			if (ShouldAbort(out var reason) && !dontAbort)
			{
				Log.Info("Aborting task " + task.taskEnum + " " + reason);
				await UpdateTaskStatusIgnoreError(task, "ABORTED", reason);
				return false;
			}

			if (cancel.IsCancellationRequested)
			{
				Log.Info("Aborting task " + task.taskEnum + " CANCELED");
				await UpdateTaskStatusIgnoreError(task, "ABORTED", "Update canceled by user on device");
				return false;
			}

			Log.Info("Starting task " + task.taskEnum);
			// The status/reason overload clears StatusReason, so STARTED is reported with a null
			// reason.
			await UpdateTaskStatusIgnoreError(task, "STARTED");

			try
			{
				var finishTask = await DoStart(cancel);
				return await Finish(finishTask, cancel);
			}
			catch (System.Exception e)
			{
				Log.Warn("Unhandled exception while executing task " + task.taskEnum, e);
				Log.Warn("FAILED task " + task.taskEnum);
				await UpdateTaskStatusIgnoreError(task, "FAILED", "Unhandled exception");
				return false;
			}
		}

		/// <summary>
		/// On abort or cancel this returns an already completed false task. If the caller still
		/// passes it to Finish, the task is reported again as ABORTED when cancel is set, and
		/// otherwise as FAILED.
		/// </summary>
		public virtual async Task<Task<bool>> Start(DeviceTask task, CancellationToken cancel)
		{
			this.task = task;

			Log.Info("Executing task " + task.taskEnum);

			if (ShouldAbort(out var reason))
			{
				Log.Info("Aborting task " + task.taskEnum + " " + reason);
				await UpdateTaskStatusIgnoreError(task, "ABORTED", reason);
				return Task.FromResult(false);
			}

			if (cancel.IsCancellationRequested)
			{
				Log.Info("Aborting task " + task.taskEnum + " CANCELED");
				await UpdateTaskStatusIgnoreError(task, "ABORTED", "Update canceled by user on device");
				return Task.FromResult(false);
			}

			Log.Info("Starting task " + task.taskEnum);
			await UpdateTaskStatusIgnoreError(task, "STARTED");

			try
			{
				return await DoStart(cancel);
			}
			catch (System.Exception e)
			{
				Log.Warn("Unhandled exception while executing task " + task.taskEnum, e);
				Log.Warn("FAILED task " + task.taskEnum);
				await UpdateTaskStatusIgnoreError(task, "FAILED", "Unhandled exception");
				return Task.FromResult(false);
			}
		}

		/// <summary>
		/// A finishTask that is not yet completed must be unstarted, because Task.Start throws
		/// InvalidOperationException on a running task or one produced by an async method. That
		/// exception lands in the catch and counts as failure. A completed task is read directly
		/// through Result.
		/// </summary>
		public virtual async Task<bool> Finish(Task<bool> finishTask, CancellationToken cancel)
		{
			Log.Info("Finishing task " + task.taskEnum);

			bool success = false;
			try
			{
				if (!finishTask.IsCompleted)
				{
					finishTask.Start();
					success = await finishTask.ConfigureAwait(false);
				}
				else
				{
					success = finishTask.Result;
				}
			}
			catch (System.Exception e)
			{
				Log.Warn("Unhandled exception while executing task " + task.taskEnum, e);
				Log.Warn("FAILED task " + task.taskEnum);
				await UpdateTaskStatusIgnoreError(task, "FAILED", "Unhandled exception");
			}

			// Status is assigned directly instead of through the status/reason overload, so
			// StatusReason keeps whatever it last held.
			if (success)
				task.Status = "COMPLETED";
			else if (cancel.IsCancellationRequested)
				task.Status = "ABORTED";
			else
				task.Status = "FAILED";

			await UpdateTaskStatusIgnoreError(task);

			if (success)
			{
				Log.Info("Completed task " + task.taskEnum);
			}
			else
			{
				Log.Warn("FAILED task " + task.taskEnum);
			}

			// DoFinish runs only after success, and after the COMPLETED report has been attempted.
			if (success)
				DoFinish();

			return success;
		}

		async Task UpdateTaskStatusIgnoreError(DeviceTask task)
		{
			try
			{
				await PocRestCalls.PutTaskStatus(task);
			}
			catch (System.Exception e)
			{
				Log.Warn("Failed to update task status for " + task.taskEnum, e);
			}
		}

		/// <summary>
		/// StatusReason is overwritten even when no reason is passed, so the null default clears
		/// the previous reason.
		/// </summary>
		async Task UpdateTaskStatusIgnoreError(DeviceTask task, string status, string statusReason = null)
		{
			task.Status = status;
			task.StatusReason = statusReason;
			await UpdateTaskStatusIgnoreError(task);
		}

		public abstract bool ShouldAbort(out string reason);

		public abstract Task<System.Threading.Tasks.Task<bool>> DoStart(CancellationToken cancel);

		public abstract void DoFinish();
	}
}
