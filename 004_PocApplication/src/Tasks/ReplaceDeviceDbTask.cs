/*
 * Keeps all UpdateDeviceDbTask behaviour and changes only the reported task name.
 */
using PocApplication.DataObjects;

namespace PocApplication.Tasks
{
	class ReplaceDeviceDbTask : UpdateDeviceDbTask, ITask
	{
        public override string EnumName
        {
            get
            {
                return "REPLACE_DEVICE_DB";
            }
        }

		public ReplaceDeviceDbTask(PointOfCareApplication application) : base(application)
		{
		}
	}
}
