using System.Diagnostics.Contracts;
using JalbeRel;
using Microsoft.Extensions.Logging;
using PocApplication.DataObjects;
using PocApplication.Rest;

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
	}
}
