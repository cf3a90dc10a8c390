namespace PocApplication.DataObjects
{
    /// <summary>
    /// A registered device as the server knows it: POST /mobile/devices returns Id and
    /// Base64EncryptionKey; PUT /mobile/devices/{id} sends it without the key.
    /// </summary>
    public class Device
    {
        public long? Id { get; set; }
        public string Base64EncryptionKey { get; set; }
        public Platforms Platform { get; set; }
        public string OsVersion { get; set; }
        public string SystemInfo { get; set; }
        public string UniqueId { get; set; }
        public string Name { get; set; }
        public string Model { get; set; }
    }
}
