using PocApplication.DataObjects;
using PocApplication.Rest;
using JalbeRel;
using Microsoft.Extensions.Logging;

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
	}
}
