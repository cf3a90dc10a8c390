/*
 * Runs a background loop that waits for a shared next-check time, then asks the server which jobs
 * the device should run and sends each job to an executor chosen by its task name. TaskChecker
 * owns the loop and the next-check time. CheckAndExecuteTasks parks that time far in the future
 * while it works, lets only one caller run at a time through a semaphore, and always sets a new
 * time when it finishes. ExecuteTasks runs exactly one group of work per round, chosen by
 * priority. GetDeviceTasks records when the server was last reached and logs the user out when the
 * server rejects them and an online login retry also fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JalbeRel;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PocApplication.DataObjects;
using PocApplication.Rest;
using Preferences;
using Utilities;

namespace PocApplication.Tasks {
	internal class TaskManager : IDisposable {
		/// <summary>
		/// Checks roughly once a second whether nextCheck has passed, so a check can start up to a
		/// second late.
		/// </summary>
		public class TaskChecker {
			private ILogger Log = Logging.CreateLogger<TaskManager.TaskChecker>();
			/// <summary>
			/// Starts at the far-future sentinel, so the loop does nothing until SetNextCheck is
			/// called.
			/// </summary>
			private DateTime nextCheck = InfiniteNextCheck;

			/// <summary>
			/// Sentinel value: while nextCheck holds this, the loop never starts a check.
			/// </summary>
			public static System.DateTime InfiniteNextCheck = new DateTime(3000, 1, 1);

			public async Task Run(TaskManager taskManager, System.Threading.CancellationToken cancel) {
				if(taskManager == null) {
					throw new ArgumentException("Argument to Run() must be TaskManager object");
				}

				while(!cancel.IsCancellationRequested) {
					if(DateTime.Now > nextCheck) {
						// Errors are logged and swallowed so the loop keeps running;
						// CheckAndExecuteTasks has already scheduled the next check in its finally
						// block.
						try {
							await taskManager.CheckAndExecuteTasks();
						} catch(Exception e) {
							Log.Warn("Unable to connect to server: " + e.Message);
						}
					}
					// Cancelling the token makes Task.Delay throw TaskCanceledException, which
					// ends the loop; the constructor's lambda catches that exception.
					await Task.Delay(1000, cancel);
				}
			}

			public void SetNextCheck(DateTime next) {
				nextCheck = next;
			}
		}
				
		private Microsoft.Extensions.Logging.ILogger Log = JalbeRel.Logging.CreateLogger<TaskManager>();
		private PointOfCareApplication application;
		/// <summary>
		/// Executors are looked up with the indexer, so every taskEnum the server sends must have
		/// an entry here.
		/// </summary>
		private Dictionary<string, ITask> taskExecutors = new Dictionary<string, ITask>();
		private TaskChecker taskChecker;
		private Task taskCheckTask;
		/// <summary>
		/// Interval in seconds before the next check when the server gives no interval, or the
		/// check fails or returns early.
		/// </summary>
		private const int DEFAULT_TASKS_DT_SECONDS = 300;
		private const int IN_EDIT_MODE_DT_SECONDS = 15;
		private const int STARTUP_DT_SECONDS = 15;
		private System.Threading.CancellationTokenSource cancel = new System.Threading.CancellationTokenSource();
		public event UnfinishedTasksAvailableEventHandler UnfinishedTasksAvailable;
		DateTime sessionIdExpiration = new DateTime(1);

		static readonly TimeSpan sessionIdValid = TimeSpan.FromMinutes(30);

		/// <summary>
		/// Holds a count of one, so only one task check runs at a time, whether it comes from the
		/// timer loop or a direct caller.
		/// </summary>
		System.Threading.SemaphoreSlim synch = new SemaphoreSlim(1);

		public TaskManager(PointOfCareApplication application) {
			this.application = application;
			ITask[] executors = new ITask[] {
				new WipeTask(application),
				new UpdateApplicationTask(application),
				new ReplaceDeviceDbTask(application),
				new ReplaceReferenceDbTask(application),
				new ReplaceResourceDbTask(application),
				new RegisterForPushTask(application),
				new UpdateDeviceDbTask(application),
				new UpdateReferenceDbTask(application),
				new UpdateResourceDbTask(application),
				new UpdateUiFilesTask(application),
				new UploadChangeQueueTask(application),
				new UploadLogsTask(application),
				new UploadDeviceInfoTask(application),
				new UploadDeviceDbTask(application)
			};
			foreach(var exec in executors) {
				// If two executors share an EnumName, the later one replaces the earlier one.
				taskExecutors[exec.EnumName] = exec;
			}

			Log.Info("Starting task timer in constructor");
			taskChecker = new TaskChecker();
			taskChecker.SetNextCheck(DateTime.Now + TimeSpan.FromSeconds(STARTUP_DT_SECONDS));

			// The loop starts on the thread pool as soon as the object is built, and its first
			// check comes after STARTUP_DT_SECONDS.
			taskCheckTask = Task.Run(async () => {
				try {
					await taskChecker.Run(this, cancel.Token);
				}catch(TaskCanceledException) {
					//taskChecker.Run was canceled
					Log.Info("Task checking task has been canceled");
				}
			});
		}
				
		/// <summary>
		/// When dti is null it is built by the application. When forceTaskCompletion is set,
		/// started tasks are finished here; otherwise they go to UnfinishedTasksAvailable
		/// subscribers. Returns true only when a forced completion included DOWNLOAD_APPLICATION.
		/// </summary>
		public async Task<bool> CheckAndExecuteTasks(DeviceTaskInfo dti = null, bool forceTaskCompletion = false, bool dontAbort = false) {				
			bool returnValue = false;
			int nextTimerDt = DEFAULT_TASKS_DT_SECONDS;

			Log.Trace("Stopping task timer in task execution method");
			// Parks the timer so the loop does not start another check while this one runs; the
			// finally block restarts it.
			taskChecker.SetNextCheck(TaskChecker.InfiniteNextCheck);			

			// This only logs; the actual waiting happens at WaitAsync.
			if(synch.CurrentCount == 0) {
				Log.Trace("Running task check on another thread. Waiting until that thread completes to check again.");
			}

			await synch.WaitAsync();
			try {
				if(EditMode.Instance.InEditMode) {
					Log.Trace("Application is in edit mode. Delaying check for tasks by 15 seconds.");
					// The finally block then schedules the next attempt 15 seconds from now.
					nextTimerDt = IN_EDIT_MODE_DT_SECONDS;
					return false;
				}
				// A device that is not registered yet skips the check and retries after the
				// default 300 seconds.
				if(PointOfCareCredentials.Instance.DeviceId < 1) {
					return false;
				}

				System.Threading.CancellationToken cancel = EditMode.Instance.GetCancellationToken("CheckAndExecuteTasks");
				// Pending local changes are sent before the server is asked for tasks.
				if(await application.ChangeCount() > 0) {
					await application.SendChanges();
				}
				
				//Send a request to the server to find out what tasks the device should do.
				DeviceTasks tasks = await GetDeviceTasks(dti);
				if(tasks == null) {
					Log.Info("Failed to get tasks from server");
					return false;
				}
				if(tasks.Tasks == null) {
					Log.Info("Server requested no tasks");
					// The server sets the interval; for example, 60 puts the next check one minute
					// from now.
					nextTimerDt = tasks.SecondsUntilNextRequest;
					return false;
				}

				Log.Info("Server requested the following tasks: " + String.Join(", ", tasks.Tasks.Select(x => x.taskEnum)));

				//Execute the tasks
				Dictionary<ITask, Task<bool>> finishTasks = await ExecuteTasks(tasks, cancel, dontAbort);

				//if we've performed tasks finalize the tasks that we've executed.
				if(finishTasks.Count() > 0 && forceTaskCompletion) {
					// Each Finish is awaited in turn, in dictionary order.
					foreach(var task in finishTasks) {
						if(task.Key.EnumName == "DOWNLOAD_APPLICATION") {
							returnValue = true;
						}
						await task.Key.Finish(task.Value, cancel);
					}
				}else if(finishTasks.Count() > 0 && UnfinishedTasksAvailable != null) {
					UnfinishedTasksAvailableEventArgs args = new UnfinishedTasksAvailableEventArgs(finishTasks);
					UnfinishedTasksAvailable(this, args);
				}

				nextTimerDt = tasks.SecondsUntilNextRequest;
				return returnValue;
			}finally {				
				// Runs on every return and on exceptions too. A failure in GetDeviceTasks leaves
				// nextTimerDt at 300, so the next check comes five minutes later.
				Log.Info("Starting task timer in task execution method with dt " + nextTimerDt);
				taskChecker.SetNextCheck(DateTime.Now + TimeSpan.FromSeconds(nextTimerDt));
				synch?.Release();
			}
		}

		/// <summary>
		/// Handles only the first matching group in priority order (wipe, app download, uploads,
		/// database replace, then everything else). Tasks in the other groups are skipped this
		/// round.
		/// </summary>
		private async Task<Dictionary<ITask, Task<bool>>> ExecuteTasks(DeviceTasks tasks, CancellationToken cancel, bool dontAbort) {
			Dictionary<ITask, Task<bool>> finishTasks = new Dictionary<ITask, Task<bool>>();
			
			DeviceTask wipe = tasks.Tasks.Where(x => x.taskEnum == "WIPE").FirstOrDefault();
			// A wipe runs alone, and nothing is returned for finishing.
			if(wipe != null) {
				await taskExecutors[wipe.taskEnum].Execute(wipe, cancel, dontAbort);
				return finishTasks;
			}

			DeviceTask appTask = tasks.Tasks.Where(x => x.taskEnum == "DOWNLOAD_APPLICATION").FirstOrDefault();
			if(appTask != null) {
				// Start returns a nested task. The outer await waits for the start work, and the
				// inner task stands for completion and is handed to Finish later.
				Task<bool> didDownloadApp = await taskExecutors[appTask.taskEnum].Start(appTask, cancel);
				finishTasks.Add(taskExecutors[appTask.taskEnum], didDownloadApp);
				return finishTasks;
			}

			DeviceTask uploadLogsTask = tasks.Tasks.Where(x => x.taskEnum == ("UPLOAD_LOGS")).FirstOrDefault();
			DeviceTask uploadChangesTask = tasks.Tasks.Where(x => x.taskEnum == ("UPLOAD_DEVICE_DB")).FirstOrDefault();
			DeviceTask uploadDbTask = tasks.Tasks.Where(x => x.taskEnum == ("UPLOAD_DEVICE_DB_NEW")).FirstOrDefault();
			// The upload tasks are started one after another, and their inner tasks are returned
			// for finishing.
			if(uploadLogsTask != null || uploadChangesTask != null || uploadDbTask != null) {				
				if(uploadLogsTask != null) {
					Task<bool> didUploadLogs = await taskExecutors[uploadLogsTask.taskEnum].Start(uploadLogsTask, cancel);
					finishTasks.Add(taskExecutors[uploadLogsTask.taskEnum], didUploadLogs);
				}
				if(uploadChangesTask != null) {
					Task<bool> didUploadChanges = await taskExecutors[uploadChangesTask.taskEnum].Start(uploadChangesTask, cancel);
					finishTasks.Add(taskExecutors[uploadChangesTask.taskEnum], didUploadChanges);
				}				
				if(uploadDbTask != null) {
					Task<bool> didUploadDb = await taskExecutors[uploadDbTask.taskEnum].Start(uploadDbTask, cancel);
					finishTasks.Add(taskExecutors[uploadDbTask.taskEnum], didUploadDb);
				}
				return finishTasks;
			}
			
			// Once any replace task is present, this branch starts every task in the list, not
			// only the replace tasks.
			if(tasks.Tasks.Where(x => x.taskEnum == "REPLACE_DEVICE_DB"
								  || x.taskEnum == "REPLACE_REFERENCE_DB"
								  || x.taskEnum == "REPLACE_RESOURCE_DB").Count() > 0) {


				/*
				 * If the server requests that we replace the device or resource db we can't load the new database concurrently with the original.
				 * We'll need to stage them asynchronously and then call a replace method once both tasks have completed.
				 * This call should only occur once every database has been staged.
				 */
				List<Task<Task<bool>>> startedTasks = new List<Task<Task<bool>>>();
				//Starting the replace all dbs tasks synchronously does all of the download/stage db work. The replacing occurs asynchronously further down.
				foreach(var task in tasks.Tasks) {
					Task<Task<bool>> newTask = taskExecutors[task.taskEnum].Start(task, cancel);
					startedTasks.Add(newTask);
					// Awaiting right away makes each Start, which does the download and staging,
					// complete before the next one begins, so WhenAll below finds the outer tasks
					// already done.
					finishTasks.Add(taskExecutors[task.taskEnum], await newTask);
				}
				await Task.WhenAll(startedTasks);
				// Only inner tasks that have already completed count. For example, with three
				// staged databases where one inner task returned false, allSucceeded is false.
				var allSucceeded = finishTasks.Values.Where(x => x.IsCompleted).Select(x => x.Result).All(x => x);
				if(startedTasks.Where(x => x.IsFaulted || x.IsCanceled || x.Exception != null).Count() > 0 || allSucceeded == false) {
					Log.Error("One or more tasks failed to complete successfully while replacing a db. Tasks will not be completed.");
					// An empty dictionary means the caller neither finishes the tasks nor raises
					// the event, so no database is replaced.
					return new Dictionary<ITask, Task<bool>>();
				}

				return finishTasks;
			}

			List<Task<bool>> syncTasks = new List<Task<bool>>();
			// All remaining tasks are started together and run concurrently. A failure is only
			// logged and does not stop the others.
			foreach(var task in tasks.Tasks) {
				syncTasks.Add(taskExecutors[task.taskEnum].Execute(task, cancel, dontAbort));				
			}

			if((await Task.WhenAll(syncTasks)).Any(x => !x)) {
				Log.Warn("One or more tasks failed to complete");
			}

			// Device info is pushed to the server only while a user is logged in.
			if (application.Authenticator.LoggedIn)
				await application.UpdateDeviceOnServer();
			return finishTasks;
		}		

		private async Task<DeviceTasks> GetDeviceTasks(DeviceTaskInfo dti) {
			if(Log.IsEnabled(LogLevel.Debug)) {
				Log.Debug($"dti: {dti}");
			} else {
				Log.Info("Asking server for tasks...");
			}

			if(dti == null) {
				dti = await application.CreateDeviceTaskInfo();
			}

			DeviceTasks value = null;
			string failureMessage = null;
			try {
				value = await PocRestCalls.PutTasks(dti);
				if(value != null) {
					// Connection time is stored in UTC and only when the server returned a
					// response.
					application.PersistentDataValues.LastServerConnectTime = DateTime.UtcNow;
					application.PublishToJavaScript("connectedToServer");
				}

				if(value != null && value.Tasks != null) {
					// Any download or replace task in the response updates
					// LastServerAuthenticationTime.
					var authTasks = value.Tasks.Where(x => x.taskEnum == "DOWNLOAD_APPLICATION"
														|| x.taskEnum == "DOWNLOAD_DEVICE_DB"
														|| x.taskEnum == "DOWNLOAD_REFERENCE_DB"
														|| x.taskEnum == "DOWNLOAD_RESOURCE_DB"
														|| x.taskEnum == "DOWNLOAD_UI_FILES"
														|| x.taskEnum == "REPLACE_DEVICE_DB"
														|| x.taskEnum == "REPLACE_REFERENCE_DB"
														|| x.taskEnum == "REPLACE_RESOURCE_DB");

					if(Log.IsEnabled(LogLevel.Debug)) {
						Log.Debug($"authTasks: {authTasks}");
					}

					if(authTasks.Count() > 0) {
						application.PersistentDataValues.LastServerAuthenticationTime = DateTime.UtcNow;
					}
				}

				if(Log.IsEnabled(LogLevel.Debug)) {
					Log.Debug($"tasks: {value}");
				}
			}catch(Exception ex) {
				if(Log.IsEnabled(LogLevel.Debug)) {
					Log.Debug("error", ex);
				}
				// Because of short-circuiting, the login retry runs only for
				// UnauthorizedException, and the user is logged out only if that retry fails.
				if(ex is UnauthorizedException && !application.Authenticator.TryLoginOnline(false)) {
					failureMessage = application.Authenticator.FailureMessage;
					if(Log.IsEnabled(LogLevel.Debug)) {
						Log.Debug($"exception is unauthorized exception and TryLoginOnline returned false. message: {failureMessage}");
					} else {
						Log.Info($"Logging user out because they are unauthorized. Message: {failureMessage}");
					}
					application.Logout(true, failureMessage);
				}
				if(Log.IsEnabled(LogLevel.Debug)) {
					Log.Debug("Re-throwing exception");
				}
				// The exception is rethrown in every case, so the caller's finally block
				// reschedules and the loop logs the error.
				throw;
			}
			return value;
		}

		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		private void Dispose(bool disposing) {
			// Cancelling stops the polling loop at its next delay.
			if(taskChecker != null && cancel != null && !cancel.IsCancellationRequested) {
				cancel.Cancel();
			}			

			// Fields are set to null after disposal, so a second Dispose call skips them.
			if(synch != null) {
				synch.Dispose();
				synch = null;
			}

			if(cancel != null) {
				cancel.Dispose();
				cancel = null;
			}
		}
	}
}
