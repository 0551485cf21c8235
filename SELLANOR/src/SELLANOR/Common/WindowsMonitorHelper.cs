using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SELLANOR.Common
{
    /// <summary>
    /// Lists the monitors of the desktop with their display adapter's name and id, their current
    /// pixel size, DPI and whether they hang on a USB display adapter (as the case panel does) rather
    /// than on a graphics card.
    /// </summary>
    public static class WindowsMonitorHelper
    {
        /// <summary>
        /// One monitor; the debug overlay shows the same fields, so it is that record.
        /// </summary>
        public class MonitorInfo : WindowsMonitorDebugInfo
        {
            public override string ToString()
            {
                return ToDisplayText().Replace('\n', ' ');
            }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private struct DISPLAY_DEVICE
        {
            public int cb;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string DeviceName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string DeviceString;
            public int StateFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string DeviceID;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string DeviceKey;
        }

        [DllImport("user32.dll", CharSet = CharSet.Ansi)]
        private static extern bool EnumDisplayDevices(string lpDevice, uint iDevNum, ref DISPLAY_DEVICE lpDisplayDevice, uint dwFlags);

        public static List<MonitorInfo> GetAllMonitors()
        {
            var list = new List<MonitorInfo>();
            foreach (Screen screen in Screen.AllScreens)
            {
                var info = new MonitorInfo
                {
                    DeviceName = screen.DeviceName,
                    Bounds = screen.Bounds,
                    IsPrimary = screen.Primary
                };

                if (TryGetDisplayAdapter(screen.DeviceName, out DISPLAY_DEVICE adapter))
                {
                    info.DeviceString = adapter.DeviceString;
                    info.DeviceID = adapter.DeviceID;
                }

                if (DisplayResolutionHelper.TryGetNativeResolution(screen.DeviceName, out int width, out int height))
                {
                    info.NativeWidth = width;
                    info.NativeHeight = height;
                }

                info.IsUsbLike = IsUsbAdapter(info.DeviceString, info.DeviceID);

                int centerX = screen.Bounds.Left + screen.Bounds.Width / 2;
                int centerY = screen.Bounds.Top + screen.Bounds.Height / 2;
                DpiHelper.TryGetMonitorDpi(centerX, centerY, out uint dpiX, out uint dpiY);
                DpiHelper.TryGetScale(centerX, centerY, out double scaleX, out double scaleY);
                info.DpiX = dpiX;
                info.DpiY = dpiY;
                info.ScaleX = scaleX;
                info.ScaleY = scaleY;
                list.Add(info);
            }
            return list;
        }

        public static List<WindowsMonitorDebugInfo> GetAllMonitorDebugInfos()
        {
            return GetAllMonitors().Cast<WindowsMonitorDebugInfo>().ToList();
        }

        /// <summary>
        /// Finds the display adapter entry (\\.\DISPLAYn) of a screen by its device name.
        /// </summary>
        private static bool TryGetDisplayAdapter(string deviceName, out DISPLAY_DEVICE adapter)
        {
            adapter = new DISPLAY_DEVICE();
            adapter.cb = Marshal.SizeOf(typeof(DISPLAY_DEVICE));
            for (uint i = 0; EnumDisplayDevices(null, i, ref adapter, 0); i++)
            {
                if (string.Equals(adapter.DeviceName, deviceName, StringComparison.OrdinalIgnoreCase))
                    return true;
                adapter.cb = Marshal.SizeOf(typeof(DISPLAY_DEVICE));
            }
            return false;
        }

        /// <summary>
        /// A USB display adapter names USB in its driver name or id, or has an id that is not on
        /// the PCI bus of the graphics cards.
        /// </summary>
        private static bool IsUsbAdapter(string deviceString, string deviceID)
        {
            if ((deviceString ?? string.Empty).IndexOf("USB", StringComparison.OrdinalIgnoreCase) >= 0 ||
                (deviceID ?? string.Empty).IndexOf("USB", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            return !string.IsNullOrEmpty(deviceID) && !deviceID.StartsWith("PCI\\", StringComparison.OrdinalIgnoreCase);
        }
    }
}
