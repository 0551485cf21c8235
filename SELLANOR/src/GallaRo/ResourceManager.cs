/*
 * Copies a named subfolder of the application's Resource directory into the per-user local
 * Resource folder. It copies again when the text of ResourceVersion.txt beside the executable
 * differs from the version last recorded for that name. The async and blocking entry points share
 * one core, which checks a per-process done set, serialises work per name with a semaphore, then
 * records the version and marks the name done. Within a sync, files are compared by length and
 * SHA-1, and only differing ones are overwritten.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;


namespace GallaRo
{
    public static class ResourceManager
    {
        private static readonly string APP_PATH =
        AppDomain.CurrentDomain.BaseDirectory;
        private const string VERSION_FILE = "ResourceVersion.txt";

        /// <summary>
        /// Names already handled in this process. Once a name is present, later calls return at
        /// once without checking versions again until the process restarts.
        /// </summary>
        static readonly ConcurrentDictionary<string, bool> _synced =
    new ConcurrentDictionary<string, bool>();

        /// <summary>
        /// One semaphore per name, created on demand and kept for the life of the process, so
        /// different names can sync in parallel.
        /// </summary>
        static readonly ConcurrentDictionary<string, SemaphoreSlim> _locks =
            new ConcurrentDictionary<string, SemaphoreSlim>();

        /// <summary>
        /// Ensures that a resource folder (e.g., Resource1, Resource3, etc.) is synced
        /// to %LocalAppData% if the version has changed. Reports progress as percentage.
        /// </summary>
        public static Task EnsureResolutionReadyAsync(
    string resolution,
    Action<int> progress = null)
{
            return EnsureResolutionReadyCoreAsync(resolution, progress, true);
        }

        public static void EnsureResolutionReadySync(
            string resolution,
            Action<int> progress = null)
        {
            EnsureResolutionReadyCoreAsync(resolution, progress, false).GetAwaiter().GetResult();
        }

        private static async Task EnsureResolutionReadyCoreAsync(
            string resolution,
            Action<int> progress,
            bool useBackgroundThread)
        {
            if (string.IsNullOrWhiteSpace(resolution))
            {
                return;
            }

            // Checked without the lock first, then again after acquiring it, so a caller that
            // waited behind a sync in progress returns without copying.
            if (_synced.ContainsKey(resolution))
            {
                return;
            }

            var sem = _locks.GetOrAdd(resolution, _ => new SemaphoreSlim(1, 1));
            await sem.WaitAsync().ConfigureAwait(false);
            try
            {
                if (_synced.ContainsKey(resolution))
                {
                    return;
                }

                Directory.CreateDirectory(AppLocalPaths.ResourceFolder);

                var sourceVersionFile = Path.Combine(APP_PATH, VERSION_FILE);
                var targetVersionFile = Path.Combine(AppLocalPaths.ResourceFolder, resolution + "_" + VERSION_FILE);

                bool sourceVersionExists = File.Exists(sourceVersionFile);
                // If the source version file is missing, "1" is recorded, but needsSync is forced
                // true, so each process still copies on its first call for that name.
                var sourceVersion = sourceVersionExists ? File.ReadAllText(sourceVersionFile).Trim() : "1";
                // Each resolution has its own stored version file, so syncing one resolution does
                // not mark any other resolution as up to date.
                var localVersion = File.Exists(targetVersionFile) ? File.ReadAllText(targetVersionFile).Trim() : "";

                bool needsSync = !sourceVersionExists || sourceVersion != localVersion;

                // A deleted local folder forces a copy even when the recorded version matches.
                if (!Directory.Exists(Path.Combine(AppLocalPaths.ResourceFolder, resolution)))
                {
                    needsSync = true; // force sync if folder doesn't exist
                }

                if (needsSync)
                {
                    if (useBackgroundThread)
                    {
                        await SyncResolutionAsync(resolution, progress).ConfigureAwait(false);
                    }
                    else
                    {
                        SyncResolutionSync(resolution, progress);
                    }

                    // The version is recorded only after the copy returns. If the copy throws, the
                    // finally block releases the semaphore, TryAdd is skipped and the next call
                    // retries.
                    File.WriteAllText(targetVersionFile, sourceVersion);
                }

                _synced.TryAdd(resolution, true);
            }
            finally
            {
                sem.Release();
            }
        }

        private static async Task SyncResolutionAsync(string resolution, Action<int> progress)
        {
            await Task.Run(() => SyncResolutionInternal(resolution, progress)).ConfigureAwait(false);
        }

        private static void SyncResolutionSync(string resolution, Action<int> progress)
        {
            SyncResolutionInternal(resolution, progress);
        }

        private static void SyncResolutionInternal(string resolution, Action<int> progress)
        {
            string sourcePath = Path.Combine(APP_PATH, "Resource", resolution);
            string targetPath = Path.Combine(AppLocalPaths.ResourceFolder, resolution);

            if (!Directory.Exists(sourcePath))
            {
                return;
            }

            Directory.CreateDirectory(targetPath);

            // Progress counts every file, copied or not, using integer division, so with 3 files
            // it reports 33, 66 and 100.
            string[] allFiles = Directory.GetFiles(sourcePath, "*", SearchOption.AllDirectories);
            int total = allFiles.Length;

            if (total == 0)
            {
                progress?.Invoke(100);
                return;
            }

            int count = 0;

            foreach (var filePath in allFiles)
            {
                var relative = GetRelativePath(sourcePath, filePath);
                var destination = Path.Combine(targetPath, relative);
                var destDir = Path.GetDirectoryName(destination);

                if (!Directory.Exists(destDir))
                    Directory.CreateDirectory(destDir);

                // Check if file needs to be copied
                if (!File.Exists(destination) || !IsSameFile(filePath, destination))
                {
                    File.Copy(filePath, destination, overwrite: true);
                    Console.WriteLine($"{OEMManager.AppName}: SyncResolutionInternal: {filePath} > {destination}");
                }

                count++;
                int percent = (count * 100) / total;
                progress?.Invoke(percent);
            }
        }

        /// <summary>
        /// The length check skips hashing when sizes differ; files of equal length are both read in
        /// full.
        /// </summary>
        private static bool IsSameFile(string f1, string f2)
        {
            var fi1 = new FileInfo(f1);
            var fi2 = new FileInfo(f2);

            if (fi1.Length != fi2.Length) return false;

            var hash1 = ComputeSHA1(f1);
            var hash2 = ComputeSHA1(f2);

            return hash1 == hash2;
        }

        private static string ComputeSHA1(string file)
        {
            using (var sha1 = SHA1.Create())
            using (var stream = File.OpenRead(file))
                return BitConverter.ToString(sha1.ComputeHash(stream)).Replace("-", "");
        }

        private static string GetRelativePath(string baseDir, string fullPath)
        {
            // The trailing separator makes the base a directory URI, so MakeRelativeUri gives
            // "sub/a.png" rather than a path starting with the base folder's own name.
            // UnescapeDataString then restores characters such as spaces.
            Uri baseUri = new Uri(AppendDirectorySeparatorChar(baseDir));
            Uri fullUri = new Uri(fullPath);
            return Uri.UnescapeDataString(baseUri.MakeRelativeUri(fullUri).ToString().Replace('/', Path.DirectorySeparatorChar));
        }

        private static string AppendDirectorySeparatorChar(string path)
        {
            return path.EndsWith(Path.DirectorySeparatorChar.ToString())
                ? path
                : path + Path.DirectorySeparatorChar;
        }
    }

}
