/*
 * Mutable holder for who started a task timer, null until set, and an integer LastDt.
 */
namespace PocApplication.Tasks {
	public class TaskTimerState {
		public string StartedBy { get; set; } = null;
		public int LastDt { get; set; }
	}
}
