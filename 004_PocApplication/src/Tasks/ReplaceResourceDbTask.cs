/*
 * Keeps the UpdateResourceDbTask behaviour but reports REPLACE_RESOURCE_DB. DoStart passes true to
 * StartUpdateResourceDb and returns that task unchanged for Finish to run.
 */
using PocApplication.DataObjects;
using PocApplication.Rest;
using JalbeRel;
using Microsoft.Extensions.Logging;
using System.Threading;
using System.Threading.Tasks;

namespace PocApplication.Tasks
{
	class ReplaceResourceDbTask : UpdateResourceDbTask, ITask
	{
        public override string EnumName
        {
            get
            {
                return "REPLACE_RESOURCE_DB";
            }
        }

		public ReplaceResourceDbTask(PointOfCareApplication application) : base(application) {}

		/// <summary>
		///   The whole file, also for a database open in the session.</summary>
		public override async Task<Task<bool>> DoStart(CancellationToken cancel)
		{
			return await application.StartUpdateResourceDb(true, cancel);
		}
	}
}
