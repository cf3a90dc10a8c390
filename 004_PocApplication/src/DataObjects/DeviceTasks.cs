using System.Collections.Generic;

namespace PocApplication.DataObjects
{
    /// <summary>The answer to PUT /mobile/devices/{id}/tasks; Tasks is null when there is no work.</summary>
    public class DeviceTasks
    {
        public List<DeviceTask> Tasks { get; set; }
        public int SecondsUntilNextRequest { get; set; }
    }
}
