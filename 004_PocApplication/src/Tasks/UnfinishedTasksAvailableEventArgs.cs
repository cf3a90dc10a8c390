/*
 * Event arguments carrying a map from each unfinished task to its pending boolean result. The
 * constructor keeps the given dictionary reference as is.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PocApplication.Tasks {
	public class UnfinishedTasksAvailableEventArgs : EventArgs {
		private IDictionary<ITask, Task<bool>> tasks;

		public UnfinishedTasksAvailableEventArgs (IDictionary<ITask, Task<bool>> tasks) {
			this.tasks = tasks;
		}

		public IDictionary<ITask, Task<bool>> Tasks { get => tasks; }
	}
}
