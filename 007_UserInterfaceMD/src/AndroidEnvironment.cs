namespace UserInterface.MD
{
    using Android.Content;
    using Android.Content.Res;
    using Android.OS;
    using Android.Provider;
    using PocApplication;
    using System;
    using System.IO;
    using System.Text;

    /// <summary>
    /// Android implementation of IEnvironment
    /// </summary>
    public class AndroidEnvironment : IEnvironment
    {
        /// <summary>
        /// Resources
        /// </summary>
        private Resources resources;

        private ContentResolver contentResolver;

        internal string zipDirectory;

        private bool isKindle;

        public AndroidEnvironment(Resources resources, ContentResolver contentResolver, bool isKindle)
        {
            var baseDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);

            this.zipDirectory = Path.Combine(baseDirectory, "BravoTro", "Zip");
            this.DataDirectory = Path.Combine(baseDirectory, "BravoTro", "Mobile");
            this.TempDirectory = Path.Combine(this.DataDirectory, "temp");

            this.resources = resources;
            this.contentResolver = contentResolver;
            this.isKindle = isKindle;
        }

        /// <summary>
        /// Gets the current operating system version
        /// </summary>
        public string OsVersion => Android.OS.Build.VERSION.Release;

        /// <summary>
        /// Gets extra information about the device for debugging purposes.
        /// </summary>
        public string SystemInfo
        {
            get
            {
                var sb = new StringBuilder();
                sb.Append("Device: " + Build.Device + " \n");
                sb.Append("Manufacturer: " + Build.Manufacturer + " \n");
                sb.Append("Model: " + Build.Model + " \n");
                sb.Append("ID: " + Build.Id + " \n");
                sb.Append("Screen height (dp): " + this.resources.Configuration.ScreenHeightDp + " \n");
                sb.Append("Screen width (dp): " + this.resources.Configuration.ScreenWidthDp + " \n");
                sb.Append("Screen density: " + this.resources.DisplayMetrics.Density + " \n");
                sb.Append("Screen density (dpi): " + this.resources.DisplayMetrics.DensityDpi);

                return sb.ToString();
            }
        }

        /// <summary>
        /// Gets unique device identifier
        /// </summary>
        public string UniqueIdentifier => Settings.Secure.GetString(this.contentResolver, Settings.Secure.AndroidId);

        /// <summary>
        /// Gets the device name; always empty on Android
        /// </summary>
        public string Name => string.Empty;

        /// <summary>
        /// Gets the device model
        /// </summary>
        public string Model => Build.Model;

        /// <summary>
        /// Gets the platform
        /// </summary>
        public Platforms Platform => this.isKindle ? Platforms.Kindle : Platforms.Android;

        /// <summary>
        /// Gets root directory where all data are supposed to be stored by the application.
        /// </summary>
        public string DataDirectory { get; private set; }

        public string TempDirectory { get; set; }

        public string DefaultContentZipPath => Path.Combine(this.zipDirectory, "Html.zip");
    }
}
