namespace PocApplication.DataObjects
{
    /// <summary>
    /// One recorded local change, POSTed to /mobile/transactions/queue: the resource address, the
    /// change's JSON, and the last id and hash the server uses to drop repeats.
    /// </summary>
    public class UpdateTransactionQueueItem
    {
        public string Address { get; set; }
        public string Value { get; set; }
        public long LastId { get; set; }
        public string Hash { get; set; }
    }
}
