/*
 * Builds a per-user local application data folder named by OEMManager.AppName, with Config, Cache,
 * Log and Resource subfolders beneath it. The folder properties are recomputed on each read from
 * the fields captured when the type initialises. EnsureFolders proves each folder is usable by
 * creating it and writing a probe file, and it turns any exception into a false result with a
 * message instead of throwing.
 */
using System;
using System.IO;

namespace GallaRo
{
    public static class AppLocalPaths
    {
        public static readonly string AppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        public static readonly string AppPath = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;

        public static string BaseFolder => Path.Combine(AppData, OEMManager.AppName);
        public static string ConfigFolder => Path.Combine(BaseFolder, "Config");
        public static string CacheFolder => Path.Combine(BaseFolder, "Cache");
        public static string LogFolder => Path.Combine(BaseFolder, "Log");
        public static string ResourceFolder => Path.Combine(BaseFolder, "Resource");

        /// <summary>
        /// Folders are checked parent first. The first folder that fails stops the sequence, and
        /// any folders already created stay on disk.
        /// </summary>
        public static bool EnsureFolders(out string error)
        {
            error = null;
            try
            {
                CreateAndTest(BaseFolder);
                CreateAndTest(ConfigFolder);
                CreateAndTest(CacheFolder);
                CreateAndTest(LogFolder);
                CreateAndTest(ResourceFolder);
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        private static void CreateAndTest(string path)
        {
            Directory.CreateDirectory(path);
            // The random GUID suffix keeps the probe name from clashing with an existing file,
            // which FileMode.CreateNew would reject with an IOException.
            string testFile = Path.Combine(path, ".test_" + Guid.NewGuid().ToString("N") + ".tmp");

            using (var fs = new FileStream(testFile,
                                           FileMode.CreateNew,
                                           FileAccess.Write,
                                           FileShare.None,
                                           bufferSize: 1,
                                           options: FileOptions.DeleteOnClose))
            {
                fs.WriteByte(0x01);
            }

            // Cleanup — in case DeleteOnClose fails, explicitly delete
            if (File.Exists(testFile))
                File.Delete(testFile);
        }

    }
}
