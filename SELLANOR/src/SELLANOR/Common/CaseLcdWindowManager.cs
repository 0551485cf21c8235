/*
 * Shows an AtlasP6LCDWindow on the first non-primary USB-like monitor whose DeviceString contains
 * AicUsbDisplay and whose native size is 440x1920 or 1920x440, rotating a 1920x440 panel to
 * portrait first. The window lives in a static field and is reused across calls, and Refresh only
 * re-places it. No method here uses a lock or the dispatcher, yet all of them touch the WPF window
 * directly, so they need the thread that owns it.
 */
using System;
using System.Linq;
using System.Windows;
using SELLANOR.Page;
using SELLANOR.Page.LCDDisplay;

namespace SELLANOR.Common
{
    public static class CaseLcdWindowManager
    {
        /// <summary>
        /// Created on the first show, reused by ShowOnCaseLcd and Refresh, and set to null by
        /// Close.
        /// </summary>
        private static AtlasP6LCDWindow _window;

        /// <summary>
        /// Returns false when no matching monitor exists, when rotation fails, or when no 440x1920
        /// monitor is found right after rotating. Otherwise it shows the window and returns true.
        /// </summary>
        public static bool ShowOnCaseLcd()
        {
            var monitors = WindowsMonitorHelper.GetAllMonitors();
            var target = monitors.FirstOrDefault(m =>
                !m.IsPrimary &&
                m.IsUsbLike &&
                !string.IsNullOrWhiteSpace(m.DeviceString) &&
                m.DeviceString.IndexOf("AicUsbDisplay", StringComparison.OrdinalIgnoreCase) >= 0 &&
                ((m.NativeWidth == 440 && m.NativeHeight == 1920) ||
                 (m.NativeWidth == 1920 && m.NativeHeight == 440)));

            if (target == null)
                return false;

            // 预设渲染为竖屏，如果设备当前是横屏则先轮转到竖屏
            if (target.NativeWidth == 1920 && target.NativeHeight == 440)
            {
                if (!DisplayRotationHelper.EnsurePortraitMode(target.DeviceName, 440, 1920))
                    return false;

                // 重新获取轮转后的显示器信息
                monitors = WindowsMonitorHelper.GetAllMonitors();
                // The list is read again immediately with no wait, so if the rotated mode is not
                // yet reported the method returns false.
                target = monitors.FirstOrDefault(m =>
                    !m.IsPrimary &&
                    m.IsUsbLike &&
                    !string.IsNullOrWhiteSpace(m.DeviceString) &&
                    m.DeviceString.IndexOf("AicUsbDisplay", StringComparison.OrdinalIgnoreCase) >= 0 &&
                    (m.NativeWidth == 440 && m.NativeHeight == 1920));

                if (target == null)
                    return false;
            }

            // An existing window is kept and its properties are set again, so repeated calls do
            // not create extra windows.
            if (_window == null)
                _window = new AtlasP6LCDWindow();

            _window.WindowStartupLocation = WindowStartupLocation.Manual;
            _window.WindowStyle = WindowStyle.None;
            _window.ResizeMode = ResizeMode.NoResize;
            _window.ShowInTaskbar = false;
            _window.Topmost = true;

            // Placement comes from the monitor's Bounds, not from the current display mode.
            _window.Left = target.Bounds.Left;
            _window.Top = target.Bounds.Top;
            _window.Width = target.Bounds.Width;
            _window.Height = target.Bounds.Height;

            // A zero native size falls back to the bounds size.
            _window.SetMonitorInfo(
                target.DeviceName,
                target.NativeWidth > 0 ? target.NativeWidth : target.Bounds.Width,
                target.NativeHeight > 0 ? target.NativeHeight : target.Bounds.Height);

            if (!_window.IsVisible)
                _window.Show();

            _window.Activate();
            return true;
        }

        /// <summary>
        /// Does nothing when no window exists. Afterwards, Refresh falls through to ShowOnCaseLcd.
        /// </summary>
        public static void Close()
        {
            if (_window != null)
            {
                _window.Close();
                _window = null;
            }
        }

        /// <summary>
        /// With no window it behaves like ShowOnCaseLcd. With a window it only re-places it: a
        /// 1920x440 match is not rotated here, and if nothing matches it returns false and leaves
        /// the window as it is.
        /// </summary>
        public static bool Refresh()
        {
            if (_window == null)
                return ShowOnCaseLcd();

            var monitors = WindowsMonitorHelper.GetAllMonitors();
            var target = monitors.FirstOrDefault(m =>
                !m.IsPrimary &&
                m.IsUsbLike &&
                !string.IsNullOrWhiteSpace(m.DeviceString) &&
                m.DeviceString.IndexOf("AicUsbDisplay", StringComparison.OrdinalIgnoreCase) >= 0 &&
                ((m.NativeWidth == 440 && m.NativeHeight == 1920) ||
                 (m.NativeWidth == 1920 && m.NativeHeight == 440)));

            if (target == null)
                return false;

            _window.Left = target.Bounds.Left;
            _window.Top = target.Bounds.Top;
            _window.Width = target.Bounds.Width;
            _window.Height = target.Bounds.Height;
            _window.Topmost = true;
            _window.SetMonitorInfo(
                target.DeviceName,
                target.NativeWidth > 0 ? target.NativeWidth : target.Bounds.Width,
                target.NativeHeight > 0 ? target.NativeHeight : target.Bounds.Height);

            if (!_window.IsVisible)
                _window.Show();

            _window.Activate();
            return true;
        }
    }
}
