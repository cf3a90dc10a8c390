namespace PocApplication.GetHandlers
{
    /// <summary>
    /// The login page's form: sent by GET login (prefilled from the stored values), posted back
    /// wrapped in JSend to POST login, and posted bare to unlock and authlogin.
    /// </summary>
    public class LoginObject
    {
        public string userName { get; set; }
        public string password { get; set; }
        public string server { get; set; }
        public bool usePin { get; set; }
        public string Pin { get; set; }
        public bool getNewUi { get; set; }
        public bool getNewDeviceDb { get; set; }
        public bool getNewDrugDb { get; set; }
        public bool getNewResourceDb { get; set; }
        public bool uploadLogs { get; set; }
        public bool changeViewsDirectory { get; set; }
        public string viewsDirectory { get; set; }
        public bool disableUpdates { get; set; }
    }
}
