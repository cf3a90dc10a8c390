/*
 * Contract for running a DeviceTask under cancellation, either in one Execute call or split across
 * Start and Finish.
 */
using PocApplication.DataObjects;
using System.Threading;
using System.Threading.Tasks;

namespace PocApplication.Tasks
{
    public delegate void UnfinishedTasksAvailableEventHandler(object sender, UnfinishedTasksAvailableEventArgs e);

    public interface ITask
    {
        string EnumName { get; }
        Task<bool> Execute(DeviceTask task, CancellationToken cancel, bool dontAbort);
        /// <summary>
        /// The inner Task&lt;bool&gt; that Start yields has the type Finish accepts.
        /// </summary>
        Task<Task<bool>> Start(DeviceTask task, CancellationToken cancel);
        Task<bool> Finish(Task<bool> finishTask, CancellationToken cancel);
    }
}
