/*
 * Keeps the UpdateReferenceDbTask behaviour but reports REPLACE_REFERENCE_DB. DoStart passes true
 * as the first argument of StartUpdateReferenceDb and hands the resulting task on to Finish
 * unchanged.
 */
using System.Diagnostics.Contracts;
using JalbeRel;
using Microsoft.Extensions.Logging;
using PocApplication.DataObjects;
using PocApplication.Rest;
using System.Threading;
using System.Threading.Tasks;

namespace PocApplication.Tasks
{
	class ReplaceReferenceDbTask : UpdateReferenceDbTask, ITask
	{
        public override string EnumName
        {
            get
            {
                return "REPLACE_REFERENCE_DB";
            }
        }
        
		public ReplaceReferenceDbTask(PointOfCareApplication application) : base(application)
		{
		}

		/// <summary>
		///   The whole file, also for a database open in the session.</summary>
		public override async Task<Task<bool>> DoStart(CancellationToken cancel)
		{
			return await application.StartUpdateReferenceDb(true, cancel);
		}
	}
}
