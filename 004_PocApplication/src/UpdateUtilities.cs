/*
 * Applies update zip archives on disk. UpdateUiFiles unpacks UI files into a views directory,
 * skips entries whose paths resolve outside it, and on Windows stores each file encrypted with the
 * device key under a ".encrypted" name. DecryptUiFile reverses that encryption into memory.
 * UpdateDatabase extracts the first ".sqlite" entry, either through the database object or by
 * copying its bytes raw. UpdateUiFiles temporarily changes the process-wide current directory, so
 * that relative entry paths resolve inside the views directory.
 */
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using SQLite2Json;
using JalbeRel;
using System.Runtime.InteropServices;
using Utilities;

namespace PocApplication
{
    public static class UpdateUtilities
    {
        public static async Task UpdateUiFiles(string zipFile, string viewsDir, string platformCommImplPath = null)
        {
            ILogger logger = JalbeRel.Logging.LoggerFactory.CreateLogger("UpdateUtilities");

            // Saved so that the finally block can restore it, even if extraction throws.
            string curDir = System.Environment.CurrentDirectory;

            // Entry paths are used as relative paths below, so they resolve against viewsDir from
            // here on.
            System.Environment.CurrentDirectory = viewsDir;

            try
            {
                // The trailing separator stops a sibling such as "views2" from passing the
                // StartsWith check in IsInsideDirectory.
                string baseDir = Path.GetFullPath(System.Environment.CurrentDirectory);
                if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    baseDir += Path.DirectorySeparatorChar;
                }

                logger.Info("Update: Updating UI files...");

                using (ZipArchive zip = ZipFile.OpenRead(zipFile))
                {
                    foreach (ZipArchiveEntry zipEntry in zip.Entries)
                    {
                        string entryPath = zipEntry.FullName;
                        // Skips entries such as "../x.js" whose combined full path falls outside
                        // baseDir.
                        if (!IsInsideDirectory(baseDir, entryPath))
                        {
                            logger.LogWarning($"Update: Skipping zip entry outside of the views directory: {entryPath}");
                            continue;
                        }
                        string entryDir = Path.GetDirectoryName(entryPath);
                        // Top-level entries have an empty directory name, so nothing is created
                        // for them.
                        if (entryDir.Length > 0 && !Directory.Exists(entryDir))
                        {
                            Directory.CreateDirectory(entryDir);
                        }

                        //skip directories
                        if (Path.GetFileName(entryPath) != null && Path.GetFileName(entryPath).Length != 0)
                        {

                            //Only encrypt the files on the Windows platform
                            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                            {
                                // The file is first encrypted into memory and written to disk only
                                // afterwards.
                                using (var ms = new MemoryStream())
                                {
                                    // If we are attempting to update the comm_impl.js or the comm_impl_windows_cef.js
                                    // with a new version from the (desktop emulator) zip file, use
                                    // the platform-specific version instead since the
                                    // comm_impl_windows_cef.js is not sent down on registration
                                    if((platformCommImplPath != null) &&
                                       ((entryPath == "comm_impl.js") || (entryPath == "comm_impl_windows_cef.js")))
                                    {
                                        using(var fs = File.OpenRead(platformCommImplPath))
                                        {
                                            await EncryptionUtil.Encrypt(fs, ms, PointOfCareCredentials.Instance.DeviceEncryptionKey);
                                        }
                                    }
                                    else
                                    {
                                        using (Stream zipStream = zipEntry.Open())
                                        {
                                            await EncryptionUtil.Encrypt(zipStream, ms, PointOfCareCredentials.Instance.DeviceEncryptionKey);
                                        }
                                    }
                                    // Rewinds the stream so the copy starts at the first encrypted
                                    // byte.
                                    ms.Position = 0;
                                    using (var fileStream = File.Create(entryPath + ".encrypted"))
                                    {
                                        await ms.CopyToAsync(fileStream);
                                    }
                                }
                            }
                            else
                            {
                                // On other platforms, the entry is written as plain bytes under
                                // its own name.
                                using (var fileStream = File.Create(entryPath))
                                using (Stream zipStream = zipEntry.Open())
                                {
                                    await zipStream.CopyToAsync(fileStream);
                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                System.Environment.CurrentDirectory = curDir;
            }
        }

        private static bool IsInsideDirectory(string baseDir, string relativePath)
        {
            // For a baseDir of "/app/views/", the entry "../x.js" resolves to "/app/x.js", which
            // does not start with baseDir and returns false. Case is ignored only on Windows.
            string fullPath = Path.GetFullPath(Path.Combine(baseDir, relativePath));
            var comparison = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                ? System.StringComparison.OrdinalIgnoreCase
                : System.StringComparison.Ordinal;
            return fullPath.StartsWith(baseDir, comparison);
        }
        /// <summary>
        /// Stops after the first entry ending in ".sqlite". With no db, it overwrites path with the
        /// raw bytes. If the archive has no such entry, it throws ArgumentException.
        /// </summary>
        public static async Task UpdateDatabase(string zipFile, string path, SQLite2JsonDb db)
        {
            ILogger logger = JalbeRel.Logging.LoggerFactory.CreateLogger("UpdateUtilities");

            logger.Info($"Update: Updating database {path}...");

            using (ZipArchive zip = ZipFile.OpenRead(zipFile))
            {
                foreach (ZipArchiveEntry zipEntry in zip.Entries)
                {
                    if (Path.GetFileName(zipEntry.FullName).EndsWith(".sqlite"))
                    {
                        using (Stream zipStream = zipEntry.Open())
                        {
                            if (db != null)
                            {
                                await db.UpdateDatabase(path, zipStream);
                            }
                            else
                            {
                                using (var fileStream = File.Create(path))
                                {
                                    zipStream.CopyTo(fileStream);
                                }
                            }
                        }
                        return;
                    }
                }
            }

            throw new System.ArgumentException("Zip file specified does not contain a SQLite database.");
        }

        /// <summary>
        /// Metohd to decrypt a UI file located at Specified path
        /// </summary>
        /// <param name="path">Path of the UI file which has to be read</param>
        /// <returns>A memory stream containing the decrypted data</returns>
        public static async Task<MemoryStream> DecryptUiFile(string path)
        {
            // The caller owns the returned stream. Its position is reset to 0 so the decrypted
            // data can be read from the start.
            var stream = new MemoryStream();
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                await EncryptionUtil.Decrypt(fs, stream, PointOfCareCredentials.Instance.DeviceEncryptionKey);
            }
            stream.Position = 0;
            return stream;
        }
    }
}
