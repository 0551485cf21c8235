using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SELLANOR.Common
{
    /// <summary>
    /// Lists the monitors of the desktop with their display adapter's name and id, their current
    /// pixel size and whether they hang on a USB display adapter (as the case panel does) rather
    /// than on a graphics card.
    /// </summary>
    public static class WindowsMonitorHelper
    {
        public class MonitorInfo
        {
            public string DeviceName { get; set; }
            public string DeviceString { get; set; }
            public string DeviceID { get; set; }

            /// <summary>Desktop bounds as Windows Forms reports them.</summary>
            public System.Drawing.Rectangle Bounds { get; set; }

            /// <summary>Pixel size of the current display mode; 0 when it could not be read.</summary>
            public int NativeWidth { get; set; }
            public int NativeHeight { get; set; }

            public bool IsPrimary { get; set; }
            public bool IsUsbLike { get; set; }

            public override string ToString()
            {
                return $"{DeviceName} [{DeviceString}] {DeviceID} Bounds={Bounds.X},{Bounds.Y},{Bounds.Width}x{Bounds.Height} " +
                       $"Native={NativeWidth}x{NativeHeight} Primary={IsPrimary} UsbLike={IsUsbLike}";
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
                list.Add(info);
            }
            return list;
        }

        public static List<WindowsMonitorDebugInfo> GetAllMonitorDebugInfos()
        {
            var list = new List<WindowsMonitorDebugInfo>();
            foreach (var m in GetAllMonitors())
            {
                int centerX = m.Bounds.Left + m.Bounds.Width / 2;
                int centerY = m.Bounds.Top + m.Bounds.Height / 2;
                DpiHelper.TryGetMonitorDpi(centerX, centerY, out uint dpiX, out uint dpiY);
                DpiHelper.TryGetScale(centerX, centerY, out double scaleX, out double scaleY);

                list.Add(new WindowsMonitorDebugInfo
                {
                    DeviceName = m.DeviceName,
                    DeviceString = m.DeviceString,
                    DeviceID = m.DeviceID,
                    Bounds = m.Bounds,
                    NativeWidth = m.NativeWidth,
                    NativeHeight = m.NativeHeight,
                    DpiX = dpiX,
                    DpiY = dpiY,
                    ScaleX = scaleX,
                    ScaleY = scaleY,
                    IsPrimary = m.IsPrimary,
                    IsUsbLike = m.IsUsbLike
                });
            }
            return list;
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
