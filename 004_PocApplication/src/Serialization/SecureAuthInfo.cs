namespace PocApplication.Serialization
{
    /// <summary>The data of a successful POST /mobiletoken: the account to log in with and the PIN lifetime.</summary>
    public class SecureAuthInfo
    {
        public string UserName { get; set; }
        public string Password { get; set; }
        public int PinDays { get; set; }
    }
}
