/*
 * Groups unrelated stateless helpers. It installs a font file into the Windows Fonts folder and
 * tells the user the outcome, logs a message with the app name, and compares dotted version
 * strings numerically. It also converts a GDI+ solid brush into RGB components or an #AARRGGBB hex
 * string.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;

namespace GallaRo
{
    public static class GACommanFun
    {
        #region InstallFontFile
        [DllImport("gdi32.dll")]
        static extern int AddFontResource(string lpszFilename);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        static extern int SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        const int HWND_BROADCAST = 0xffff;
        const uint WM_FONTCHANGE = 0x001d;
        public static void InstallFont(string fontFilePath)
        {
            // Only the file name is compared, so any font file with the same name already in the
            // Fonts folder counts as installed, even if its contents differ.
            var newFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts),
                                       Path.GetFileName(fontFilePath));

            if (!File.Exists(newFile))
            {
                // Registration and the broadcast run only when the file is newly copied. If
                // File.Copy throws, for example because writing to the Fonts folder is denied, the
                // exception reaches the caller before any message box appears.
                File.Copy(fontFilePath, newFile);

                // Add the font to the system.
                AddFontResource(newFile);

                // Notify all applications that the font table has changed.
                SendMessage(new IntPtr(HWND_BROADCAST), WM_FONTCHANGE, IntPtr.Zero, IntPtr.Zero);

                MessageBox.Show(OEMManager.Current.APP_NAME + ": Font installed successfully!", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                MessageBox.Show(OEMManager.Current.APP_NAME + ": Font is already installed.", "Information", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        #endregion

        #region AppendLogWithTimestamp
        public static void AppendLogWithTimestamp(string message)
        {
            if (message == null) return;

            // The HH:mm:ss.fff timestamp goes only to the console line; the Log.Info entry carries
            // the app name prefix instead.
            string logEntry = DateTime.Now.ToString("HH:mm:ss.fff") + ": " + message + "\n";
            Log.Info(OEMManager.Current.APP_NAME + ": " + message);

            Console.WriteLine(logEntry);
        }
        #endregion

        #region IsVersionBefore
        // Helper function to compare versions
        public static bool IsVersionBefore(string version, string compareTo)
        {
            var v1 = version.TrimStart('V', 'v').Split('.');
            var v2 = compareTo.TrimStart('V', 'v').Split('.');

            // Missing parts count as zero, so "V1.2" equals "1.2.0", and parts compare as
            // integers, so "1.2" is before "1.10" (2 < 10). int.Parse throws on a non-numeric part
            // such as "2b".
            for (int i = 0; i < Math.Max(v1.Length, v2.Length); i++)
            {
                int num1 = i < v1.Length ? int.Parse(v1[i]) : 0;
                int num2 = i < v2.Length ? int.Parse(v2[i]) : 0;

                if (num1 < num2) return true;
                if (num1 > num2) return false;
            }
            return false; // They are equal
        }
        #endregion

        #region Color functions
        public static (int Red, int Green, int Blue) ExtractRGBFromBrush(System.Drawing.Brush brush)
        {
            if (brush is System.Drawing.SolidBrush solidBrush)
            {
                Color color = solidBrush.Color;
                return (color.R, color.G, color.B);
            }

            throw new ArgumentException("The provided brush is not a SolidBrush.");
        }

        public static string GetColorString(SolidBrush brush)
        {
            // Produces #AARRGGBB in uppercase hex, e.g. opaque red gives "#FFFF0000".
            return $"#{$"{brush.Color.A:X2}{brush.Color.R:X2}{brush.Color.G:X2}{brush.Color.B:X2}"}";
        }

        #endregion

    }
}
