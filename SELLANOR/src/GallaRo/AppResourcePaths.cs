/*
 * Exposes the per-user roaming application data folder and the subfolder named by
 * OEMManager.AppName within it.
 */
using System;
using System.IO;

namespace GallaRo
{
    public static class AppResourcePaths
    {
        // Roaming AppData
        public static string AppData =>
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            
        public static string MainAppDataFolder => Path.Combine(AppData, OEMManager.AppName);
    }
}
