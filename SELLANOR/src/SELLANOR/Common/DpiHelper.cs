/*
 * Finds the monitor nearest a desktop point and reads its effective DPI, or turns that DPI into a
 * scale factor relative to 96. The outputs start at 96 DPI and scale 1.0. They stay at those
 * values when no monitor handle is returned, and TryGetScale also keeps 1.0 whenever the DPI query
 * fails.
 */
using System;
using System.Runtime.InteropServices;

namespace SELLANOR.Common
{
    public static class DpiHelper
    {
        private const int MDT_EFFECTIVE_DPI = 0;
        private const uint DEFAULT_DPI = 96;

        [StructLayout(LayoutKind.Sequential)]
        private struct POINT
        {
            public int X;
            public int Y;
        }

        [DllImport("Shcore.dll")]
        private static extern int GetDpiForMonitor(
            IntPtr hmonitor,
            int dpiType,
            out uint dpiX,
            out uint dpiY);

        [DllImport("user32.dll")]
        private static extern IntPtr MonitorFromPoint(POINT pt, uint dwFlags);

        /// <summary>
        /// The nearest-monitor lookup means a point outside every screen still resolves to a
        /// monitor.
        /// </summary>
        private const uint MONITOR_DEFAULTTONEAREST = 2;

        public static bool TryGetMonitorDpi(int x, int y, out uint dpiX, out uint dpiY)
        {
            dpiX = DEFAULT_DPI;
            dpiY = DEFAULT_DPI;

            var point = new POINT { X = x, Y = y };
            var monitor = MonitorFromPoint(point, MONITOR_DEFAULTTONEAREST);

            if (monitor == IntPtr.Zero)
                return false;

            // Any HRESULT other than zero makes the method return false.
            var hr = GetDpiForMonitor(monitor, MDT_EFFECTIVE_DPI, out dpiX, out dpiY);
            return hr == 0;
        }

        public static bool TryGetScale(int x, int y, out double scaleX, out double scaleY)
        {
            scaleX = 1.0;
            scaleY = 1.0;

            if (!TryGetMonitorDpi(x, y, out var dpiX, out var dpiY))
                return false;

            // For example, 144 DPI gives 1.5 and 120 DPI gives 1.25.
            scaleX = dpiX / 96.0;
            scaleY = dpiY / 96.0;
            return true;
        }
    }
}
