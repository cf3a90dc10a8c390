/*
 * Manages where the web UI files live on disk. Default content is extracted from a bundled zip
 * into dataDirectory/Html, and downloaded UI zips go into per-server numbered folders
 * Html/<host>/<n>. A server change from the credentials singleton only records the host; the next
 * device-key change switches to that host's folder, picks its highest numbered version and fires
 * WebContentChanged. UpdateWebContent installs a zip into the next number.
 * RestoreDefaultContentFromZip re-extracts the defaults and places the platform's comm_impl.js,
 * encrypted on Windows when a device key exists. Path properties prefer user overrides and, on the
 * two Windows platforms, use .encrypted names.
 */
using JalbeRel;
using Microsoft.Extensions.Logging;
using PocApplication;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Utilities;

namespace PocApplication
{

    /// <summary>
    /// Carries the directory the UI should load from after a change.
    /// </summary>
    public class WebContentChangedEventArgs : EventArgs
    {
        private string webContentDirectory;

        public WebContentChangedEventArgs(string webContentDirectory)
        {
            this.webContentDirectory = webContentDirectory;
        }

        public string WebContentDirectory
        {
            get
            {
                return webContentDirectory;
            }
        }
    }

    class WebContent
    {
        private ILogger Log = Logging.CreateLogger<WebContent>();

        private string dataDirectory;
        private string defaultContentZipPath;
        /// <summary>
        /// hostName names the server folder currently in use, while serverHost is the latest host
        /// announced by ServerChanged. The two differ until DeviceEncryptionKeyChanged runs.
        /// </summary>
        private string hostName;
        private string serverHost;
        private Platforms platform;
        private string userContentDirectory;
        private bool usingUserWebContent = false;
        private string userRestApiFile;
        private bool usingUserRestApiFile = false;
        private string userRestEntitiesFile;
        private bool usingUserRestEntitiesFile = false;
        /// <summary>
        /// Number of the newest version folder under the host folder. UpdateWebContent increments
        /// it, and it is reset to 0 when a folder is created fresh.
        /// </summary>
        private int currentUiVersion = 0;
        /// <summary>
        /// Null until a host folder is chosen. Until then WebContentDirectory returns null in
        /// standard mode.
        /// </summary>
        private string currentContentDirectory;

        public event WebContentChangedEventHandler WebContentChanged;

        public WebContent(string dataDirectory, string defaultContentZipPath, Platforms platform)
        {
            this.dataDirectory = dataDirectory;
            this.defaultContentZipPath = defaultContentZipPath;
            this.platform = platform;

            // Blocks until the defaults are extracted. Any failure there, such as a missing zip,
            // leaves the constructor as an AggregateException before the handlers are attached.
            Task.WaitAll(RestoreDefaultContentFromZip());

            // These handlers stay attached to the singleton until Detach removes them.
            PointOfCareCredentials.Instance.ServerChanged += new ServerChangedEventHandler(ServerChanged);
            PointOfCareCredentials.Instance.DeviceEncryptionKeyChanged += new DeviceEncryptionKeyChangedEventHandler(DeviceEncryptionKeyChanged);
        }

        public string DefaultWebContentDirectory
        {
            get
            {
                return Path.Combine(this.dataDirectory, "Html");
            }
        }

        /// <summary>
        /// A user override wins over the server version folder whenever it is set.
        /// </summary>
        public string WebContentDirectory {
            get
            {
                if (usingUserWebContent)
                {
                    return userContentDirectory;
                }
                return currentContentDirectory;
            }
        }

        /// <summary>
        /// Only records the override and fires no WebContentChanged event.
        /// </summary>
        public async Task UseUserWebContent(string contentDirectory)
        {
            userContentDirectory = contentDirectory;                
            usingUserWebContent = true;
        }

        public void UseStandardWebContent()
        {
            usingUserWebContent = false;
            userContentDirectory = null;
        }

        public void UseUserRestApi(string restApiPath)
        {
            userRestApiFile = restApiPath;
            usingUserRestApiFile = true;
        }

        public void UseStandardRestApi()
        {
            usingUserRestApiFile = false;
            userRestApiFile = null;
        }

        public void UseUserRestEntities(string restEntitiesPath)
        {
            userRestEntitiesFile = restEntitiesPath;
            usingUserRestEntitiesFile = true;
        }

        public void UseStandardRestEntities()
        {
            usingUserRestEntitiesFile = false;
            userRestEntitiesFile = null;
        }

        public string MainPagePath
        {
            get
            { 
                string mainPagePath = Path.Combine(this.WebContentDirectory, "resources", "templates", "poc", "main_page.html");
                // Example: with standard content on WindowsCef this yields
                // <current>/resources/templates/poc/main_page.html.encrypted. User content never
                // gets the suffix, whatever the platform.
                if ((platform == Platforms.WindowsCef || platform == Platforms.WindowsWV2) && !usingUserWebContent)
                {
                    return mainPagePath + ".encrypted";
                }
                else
                {
                    return mainPagePath;
                }
            }
        }

        public string LoginPagePath
        {
            get
            {
                // The login and update pages always come from the default content. They are
                // available before any host folder is chosen and ignore the user override.
                return Path.Combine(this.DefaultWebContentDirectory, "login.html");
            }
        }

        public string UpdatePagePath
        {
            get
            {
                return Path.Combine(this.DefaultWebContentDirectory, "update.html");
            }
        }

        public bool HasUserInterfaceFiles()
        {
            // Path.Combine throws ArgumentNullException on null, so the missing-directory case
            // must be answered here.
            if (this.WebContentDirectory == null) 
            {
                return false;
            }
            
            return File.Exists(this.MainPagePath);
        }

        public string XmlApiDefinitionPath
        {
            get
            {
                if (usingUserRestApiFile)
                {
                    return userRestApiFile;
                }
                else
                {
                    // Unlike MainPagePath, the .encrypted choice here depends only on the
                    // platform. A user web content directory on Windows still gets the encrypted
                    // name unless a user REST file is set.
                    if (platform == Platforms.WindowsCef || platform == Platforms.WindowsWV2)
                    {
                        return Path.Combine(this.WebContentDirectory, "resources", "restapi.xml.encrypted");
                    }
                    else
                    {
                        return Path.Combine(this.WebContentDirectory, "resources", "restapi.xml");
                    }
                }
            }
        }

        public string XmlEntitiesDefinitionPath
        {
            get
            {
                if (usingUserRestEntitiesFile)
                {
                    return userRestEntitiesFile;
                }
                else
                {
                    if (platform == Platforms.WindowsCef || platform == Platforms.WindowsWV2)
                    {
                        return Path.Combine(this.WebContentDirectory, "resources", "restentities.xml.encrypted");
                    }
                    else
                    {
                        return Path.Combine(this.WebContentDirectory, "resources", "restentities.xml");
                    }
                }
            }
        }

        public async Task UpdateWebContent(string zipFilePath, bool partialInstall = false)
        {
            // Needs a host to have been chosen by a key change. With hostName null,
            // dirSafeHostName returns null and Path.Combine throws.
            string contentDir = Path.Combine(DefaultWebContentDirectory, dirSafeHostName(hostName));
            var existingContentDir = Path.Combine(contentDir, currentUiVersion.ToString());
            // Example: at version 3 the existing folder is .../3 and the new one .../4. The
            // counter moves before anything is installed, so if the install throws, the current
            // directory already points at the new folder.
            currentUiVersion += 1;
            currentContentDirectory = Path.Combine(contentDir, currentUiVersion.ToString());
            Directory.CreateDirectory(currentContentDirectory);
            
            if (partialInstall)
            {
                // A partial install first copies the previous version, so the zip only has to
                // carry changed files. DirectoryCopy does not overwrite, so it expects the new
                // folder to be empty.
                DirectoryCopy(existingContentDir, currentContentDirectory, true);
            }
            
            var criticalUiFile = Path.Combine(DefaultWebContentDirectory, "js", "framework", "comm_impl_windows_cef.js");
            await UpdateUtilities.UpdateUiFiles(zipFilePath, currentContentDirectory, criticalUiFile);
            
            
            // Runs after the install so that comm_impl files are written into the new version's
            // resources/js folders. The event then fires even when user content is in use.
            await RestoreDefaultContentFromZip();
            FireWebContentChanged(currentContentDirectory);
        }

        /// <summary>
        /// Overwrites the default content from the zip on every call, then installs the platform
        /// comm_impl.js both in the defaults and in the current version folder.
        /// </summary>
        private async Task RestoreDefaultContentFromZip() {
            if (!Directory.Exists(this.DefaultWebContentDirectory)) {
                Directory.CreateDirectory(this.DefaultWebContentDirectory);
            }
            
            using (ZipArchive archive = ZipFile.OpenRead(defaultContentZipPath))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    String name = entry.FullName;
                    String outputFilePath = Path.Combine(DefaultWebContentDirectory, name);
                    
                    //first check if the directory of this file exists
                    String directory = Path.GetDirectoryName(outputFilePath);
                    if (directory.Length > 0 && !Directory.Exists(directory))
                    {
                        // If it does not, create the directory before creating its respective contained file
                        Directory.CreateDirectory(directory);
                    }
                    
                    // Directory entries give an empty file name. They only create their folder and
                    // are skipped here.
                    if (Path.GetFileName(outputFilePath) != null && Path.GetFileName(outputFilePath).Length > 0)
                    {
                        // If its not a directory entry, overwrite its current contents with the created file
                        using (FileStream outputStream = File.Create(outputFilePath))
                        {
                            using(Stream inputStream = entry.Open()) {
                                inputStream.CopyTo(outputStream);
                            }
                        }
                    }
                }
            }
            
            // set comm_impl.js according to this platform
            String platformCommImpl;
            // Kindle shares the Android file. WindowsWV2 and any other platform take the default
            // branch and return, so no comm_impl.js is written anywhere.
            switch (platform)
            {
                case Platforms.Android:
                    platformCommImpl = Path.Combine(DefaultWebContentDirectory, "js", "framework", "comm_impl_android.js");
                    break;
                case Platforms.iOS:
                    platformCommImpl = Path.Combine(DefaultWebContentDirectory, "js", "framework", "comm_impl_ios.js");
                    break;
                case Platforms.Kindle:
                    platformCommImpl = Path.Combine(DefaultWebContentDirectory, "js", "framework", "comm_impl_android.js");
                    break;
                case Platforms.WindowsCef:
                    platformCommImpl = Path.Combine(DefaultWebContentDirectory, "js", "framework", "comm_impl_windows_cef.js");
                    break;
                default:
                    //No comm_impl
                    return;
            }

            File.Copy(platformCommImpl, Path.Combine(DefaultWebContentDirectory, "js", "framework", "comm_impl.js"), true);

            // The version folder receives the file only once a host folder exists. Before that,
            // only the default content gets comm_impl.js.
            if (this.currentContentDirectory != null)
            {
                String frameworkDir = Path.Combine(this.currentContentDirectory, "resources", "js", "framework");
                String mobileDir = Path.Combine(this.currentContentDirectory, "resources", "js", "mobile");

                if (Directory.Exists(frameworkDir))
                {
                    // This checks the operating system at run time, not the platform value, and it
                    // needs a non-empty device key.
                    if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) && PointOfCareCredentials.Instance.DeviceEncryptionKey != null && PointOfCareCredentials.Instance.DeviceEncryptionKey.Length > 0)
                    {
                        using (var ms = new MemoryStream())
                        {
                            using (var implStream = File.OpenRead(platformCommImpl))
                            {
                                try 
                                {
                                    await EncryptionUtil.Encrypt(implStream, ms, PointOfCareCredentials.Instance.DeviceEncryptionKey);
                                }
                                catch (Exception e)
                                {
                                    Log.Error("Unable to encrypt ui file", e);
                                    // An encryption failure returns from the whole method, so the
                                    // mobile folder below is not updated either.
                                    return;
                                }
                                
                            }

                            // Rewinds the buffer; copying from its end would write an empty file.
                            ms.Position = 0;
                            // The target file is created only after encryption has succeeded, so a
                            // failure leaves any existing file in place.
                            using (var implStream = File.Create(Path.Combine(frameworkDir, "comm_impl.js.encrypted")))
                            {
                                await ms.CopyToAsync(implStream);
                            }

                        }
                    }
                    else
                    {
                        File.Copy(platformCommImpl, Path.Combine(frameworkDir, "comm_impl.js"), true);
                    }
                }

                // Same handling as the framework folder, writing into the mobile folder.
                if (Directory.Exists(mobileDir))
                {
                    if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) && PointOfCareCredentials.Instance.DeviceEncryptionKey != null && PointOfCareCredentials.Instance.DeviceEncryptionKey.Length > 0)
                    {
                        using (var ms = new MemoryStream())
                        {
                            using (var implStream = File.OpenRead(platformCommImpl))
                            {
                                try 
                                {
                                    await EncryptionUtil.Encrypt(implStream, ms, PointOfCareCredentials.Instance.DeviceEncryptionKey);
                                }
                                catch (Exception e)
                                {
                                    Log.Error("Unable to encrypt ui file", e);
                                    return;
                                }
                            }

                            ms.Position = 0;
                            using (var implStream = File.Create(Path.Combine(mobileDir, "comm_impl.js.encrypted")))
                            {
                                await ms.CopyToAsync(implStream);
                            }
                        }
                    }
                    else
                    {
                        File.Copy(platformCommImpl, Path.Combine(mobileDir, "comm_impl.js"), true);
                    }
                }
            }
        }

        /// <summary>
        /// Copies recursively and overwrites existing files. It skips app.config, html.csproj and
        /// html.zip in any letter case.
        /// </summary>
        private static void CopyDirectory(string sourceDir, string destinationDir, bool recursive)
        {
            // Get information about the source directory
            var dir = new DirectoryInfo(sourceDir);

            // Check if the source directory exists
            if (!dir.Exists)
                throw new DirectoryNotFoundException("Source directory not found: "
                    + dir.FullName);

            // Cache directories before we start copying
            DirectoryInfo[] dirs = dir.GetDirectories();

            // Create the destination directory
            Directory.CreateDirectory(destinationDir);

            // Get the files in the source directory and copy to the destination
            // directory
            foreach (FileInfo file in dir.GetFiles())
            {
                // avoid the app.config, html.csproj and html.zip files
                if (file.Name.ToLower().Equals("app.config") || file.Name.ToLower().Equals("html.csproj") || file.Name.ToLower().Equals("html.zip")) 
                    continue;
                string targetFilePath = Path.Combine(destinationDir, file.Name);
                file.CopyTo(targetFilePath, overwrite: true);
            }

            // If recursive and copying subdirectories, recursively call this
            // method
            if (recursive)
            {
                foreach (DirectoryInfo subDir in dirs)
                {
                    string newDestinationDir = Path.Combine(destinationDir, subDir.Name);
                    CopyDirectory(subDir.FullName, newDestinationDir, true);
                }
            }
        }

        private void ServerChanged(object sender, ServerChangedEventArgs e)
        {
            // Only records the host. The folder switch waits for DeviceEncryptionKeyChanged.
            serverHost = e.ServerHost;
        }

        // the web content directory follows the latest server once its key is known
        private void DeviceEncryptionKeyChanged(object sender, DeviceEncryptionKeyChangedEventArgs e)
        {
                // A key change for the host already in use does nothing: no rescan and no event.
                if (this.hostName != serverHost)
                {
                    this.hostName = serverHost;

                    var serverDir = Path.Combine(this.DefaultWebContentDirectory, dirSafeHostName(this.hostName));
                    // An unknown host gets an empty version 0 folder. A known host is rescanned,
                    // which picks its newest version and deletes the older ones.
                    if (!Directory.Exists(serverDir))
                    {
                        Directory.CreateDirectory(serverDir);
                        this.currentUiVersion = 0;
                        this.currentContentDirectory = Path.Combine(serverDir, currentUiVersion.ToString());
                        Directory.CreateDirectory(this.currentContentDirectory);
                    }
                    else
                    {
                        this.FindCurrentUiDirectory();
                    }

                    // In user mode WebContentDirectory would still return the user directory, so
                    // no event is raised.
                    if (!usingUserWebContent)
                    {
                        this.FireWebContentChanged(this.WebContentDirectory);
                    }
                }
        }

        internal void Detach()
        {
            // Undoes both subscriptions made in the constructor.
            PointOfCareCredentials.Instance.ServerChanged -= ServerChanged;
            PointOfCareCredentials.Instance.DeviceEncryptionKeyChanged -= DeviceEncryptionKeyChanged;
        }

        // Directory doesn't end with .app even if the hostname does
        private String dirSafeHostName(String hostName) {
            // Example: "host.app" becomes "host", "host.apps" is unchanged, and null stays null.
            return ((hostName != null) && hostName.EndsWith(".app")) ? hostName.Substring(0, hostName.Length - 4) : hostName;
        }

        /// <summary>
        /// Resolves the newest folder first, which also deletes the older ones and re-extracts the
        /// defaults. It then deletes that folder and starts over with an empty version 0. If the
        /// delete fails, it returns without resetting the version or firing the event.
        /// </summary>
        internal void DeleteCurrentUiDirectory()
        {
            FindCurrentUiDirectory();
            
            try
            {
                Directory.Delete(currentContentDirectory, true);
            }
            catch (Exception e)
            {
                Log.Warn("Unable to delete the current UI directory", e);
                return;
            }
            
            var contentDir = Path.Combine(DefaultWebContentDirectory, dirSafeHostName(hostName));
            currentUiVersion = 0;
            currentContentDirectory = Path.Combine(contentDir, currentUiVersion.ToString());
            Directory.CreateDirectory(currentContentDirectory);

            if (!usingUserWebContent) {
                FireWebContentChanged(WebContentDirectory);
            }
        }

        private void FindCurrentUiDirectory(bool deleteOldDirectories = true) {
            string[] subdirs = Directory.GetDirectories(Path.Combine(DefaultWebContentDirectory, dirSafeHostName(hostName)));

            // Example: folders 0, 2, 10 and tmp give newest 10, because names are compared as
            // numbers, not strings.
            int newest = -1;
            string path = "";
            foreach (var subdir in subdirs)
            {
                int curr;
                var dirNum = subdir.Split(new char[]{Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar}).Last();
                var isNum = int.TryParse(dirNum, out curr);
                if (isNum) 
                {
                    if (curr > newest) {
                        newest = curr;
                        path = subdir;
                    }
                }
            }

            // With no numeric folder, nothing changes and the defaults are not re-extracted.
            if (newest >= 0) {
                currentUiVersion = newest;
                currentContentDirectory = Path.GetFullPath(path);
                if (deleteOldDirectories) {
                    // delete any older versions
                    foreach (var subdir in subdirs.Except<string>(new String[] {path}))
                    {
                        try 
                        {
                            Directory.Delete(subdir, true);
                        }
                        catch (Exception) 
                        {      
                        }
                    }                    
                }
                // install back the load time UI files since we have a real contentDirectory
                Task.WaitAll(RestoreDefaultContentFromZip());
            }
        }

        private void FireWebContentChanged(String webContentDirectory) {
            // Handlers run synchronously on the caller's thread before this method returns.
            if (this.WebContentChanged != null) {
                var args = new WebContentChangedEventArgs(webContentDirectory);
                this.WebContentChanged(this, args);
            }
        }

        /// <summary>
        /// Copies recursively when copySubDirs is set, with no file filter. CopyTo with overwrite
        /// false throws IOException if a target file already exists.
        /// </summary>
        private static void DirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs)
        {
            DirectoryInfo dir = new DirectoryInfo(sourceDirName);
            DirectoryInfo[] dirs = dir.GetDirectories();


            if (!dir.Exists)
            {
                throw new DirectoryNotFoundException(
                    "Source directory does not exist or could not be found: "
                    + sourceDirName);
            }

            // If the destination directory doesn't exist, create it.       
            if (!Directory.Exists(destDirName))
            {
                Directory.CreateDirectory(destDirName);
            }

            // Get the file contents of the directory to copy.
            FileInfo[] files = dir.GetFiles();

            foreach (FileInfo file in files)
            {
                // Create the path to the new copy of the file.
                string temppath = Path.Combine(destDirName, file.Name);

                // Copy the file.
                file.CopyTo(temppath, false);
            }

            // If copySubDirs is true, copy the subdirectories.
            if (copySubDirs)
            {

                foreach (DirectoryInfo subdir in dirs)
                {
                    // Create the subdirectory.
                    string temppath = Path.Combine(destDirName, subdir.Name);

                    // Copy the subdirectories.
                    DirectoryCopy(subdir.FullName, temppath, copySubDirs
                    );
                }
            }
        }
    }
}
