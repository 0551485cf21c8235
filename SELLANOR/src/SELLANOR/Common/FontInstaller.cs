using System;
using System.IO;
using System.Runtime.InteropServices;
using GallaRo;
using Microsoft.Win32;

namespace SELLANOR.Common
{
    /// <summary>
    /// Installs a font file for the current user, as Windows does without administrator rights:
    /// the file goes to the user's font folder, is registered under HKCU and added to the running
    /// session, and the other windows are told the font list changed.
    /// </summary>
    public static class FontInstaller
    {
        private const string FontsKey = @"Software\Microsoft\Windows NT\CurrentVersion\Fonts";
        private static readonly IntPtr HWND_BROADCAST = new IntPtr(0xffff);
        private const uint WM_FONTCHANGE = 0x001D;

        [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
        private static extern int AddFontResource(string lpFileName);

        [DllImport("user32.dll")]
        private static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// A font already in the user's folder is not copied again. Errors are logged and give
        /// false.
        /// </summary>
        public static bool InstallFont(string fontPath)
        {
            try
            {
                string fontsFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Windows", "Fonts");
                Directory.CreateDirectory(fontsFolder);

                string target = Path.Combine(fontsFolder, Path.GetFileName(fontPath));
                if (!File.Exists(target))
                    File.Copy(fontPath, target);

                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(FontsKey))
                {
                    key.SetValue(Path.GetFileNameWithoutExtension(fontPath) + " (TrueType)", target);
                }

                if (AddFontResource(target) == 0)
                    return false;

                PostMessage(HWND_BROADCAST, WM_FONTCHANGE, IntPtr.Zero, IntPtr.Zero);
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"{OEMManager.Current.APP_NAME}: InstallFont {fontPath} failed: {ex.Message}");
                return false;
            }
        }
    }
}
