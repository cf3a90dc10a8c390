using System;

namespace PocApplication.DataObjects
{
    /// <summary>
    /// The device state sent with PUT /mobile/devices/{id}/tasks, from which the server decides
    /// which tasks to hand out; ForceTasks names tasks the device wants whatever its state.
    /// </summary>
    public class DeviceTaskInfo
    {
        public string[] ForceTasks { get; set; }
        public string ApplicationVersion { get; set; }
        public string UiSoftwareVersion { get; set; }
        public DateTime LastDeviceDbSyncTime { get; set; }
        public DateTime LastResourceDbSyncTime { get; set; }
        public DateTime LastDrugDbSyncTime { get; set; }
    }
}
