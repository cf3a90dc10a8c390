namespace PocApplication.DataObjects
{
    /// <summary>
    /// A job the server asks the device to run. Status is STARTED, ABORTED, FAILED or COMPLETED and
    /// is sent back with PUT .../tasks/{TaskId}/status.
    /// </summary>
    public class DeviceTask
    {
        public long TaskId { get; set; }
        public string taskEnum { get; set; }
        public string Status { get; set; }
        public string StatusReason { get; set; }
    }
}
