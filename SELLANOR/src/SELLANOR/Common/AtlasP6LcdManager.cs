/*
 * Finds a non-primary USB-like monitor whose native size is 440x1920 or 1920x440. If that monitor
 * is 1920x440 it is rotated to portrait, and then a single borderless, topmost AtlasP6LCDWindow is
 * shown covering it. Show and Refresh share a busy flag under _syncRoot, so only one of them runs
 * its body at a time; a second caller gets false instead of waiting. FindTargetMonitor picks the
 * monitor, and ShowInternal rotates it if needed, waits for the portrait mode to appear and then
 * replaces the window. Window creation and closing go through
 * Application.Current.Dispatcher.Invoke, while monitor lookup, rotation and the polling wait run
 * on the calling thread.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using SELLANOR.Page;
using SELLANOR.Page.LCDDisplay;

namespace SELLANOR.Common
{
    public static class AtlasP6LcdManager
    {
        /// <summary>
        /// The window this manager owns. ShowInternal replaces it and CloseWindowInternal sets it
        /// to null, and both writes happen inside dispatcher calls.
        /// </summary>
        private static AtlasP6LCDWindow _window;
        private static readonly object _syncRoot = new object();
        /// <summary>
        /// Set while Show or Refresh runs. It is checked and set under _syncRoot so entry is
        /// atomic, and it is cleared in finally so an exception cannot leave it set.
        /// </summary>
        private static bool _isBusy;

        /// <summary>
        /// Native sizes that count as the panel: portrait 440x1920, or the same panel turned
        /// sideways as 1920x440.
        /// </summary>
        private const int TargetPortraitWidth = 440;
        private const int TargetPortraitHeight = 1920;
        private const int TargetLandscapeWidth = 1920;
        private const int TargetLandscapeHeight = 440;
        /// <summary>
        /// After a rotation, WaitForPortraitMonitor gives the panel about eight seconds to show up,
        /// checking every 300 ms.
        /// </summary>
        private const int RotationWaitTimeoutMs = 8000;
        private const int RotationPollIntervalMs = 300;

        /// <summary>
        /// The monitor the window was last placed on. ShowInternal sets it before the window
        /// exists, and it is null after Close or when Refresh finds no target.
        /// </summary>
        public static WindowsMonitorHelper.MonitorInfo CurrentMonitor { get; private set; }

        /// <summary>
        /// Returns false at once if Show or Refresh is already running; otherwise returns the
        /// result of ShowInternal.
        /// </summary>
        public static bool Show()
        {
            lock (_syncRoot)
            {
                if (_isBusy)
                    return false;
                _isBusy = true;
            }

            try
            {
                return ShowInternal();
            }
            finally
            {
                lock (_syncRoot)
                    _isBusy = false;
            }
        }

        /// <summary>
        /// Re-places the window after a monitor change. With no target it closes the window and
        /// returns false. A 1920x440 target, or a portrait target with no window yet, goes through
        /// ShowInternal. Otherwise the existing window is moved and resized in place.
        /// </summary>
        public static bool Refresh()
        {
            lock (_syncRoot)
            {
                if (_isBusy)
                    return false;
                _isBusy = true;
            }

            try
            {
                var monitor = FindTargetMonitor();
                if (monitor == null)
                {
                    Close();
                    CurrentMonitor = null;
                    return false;
                }

                // A 1920x440 panel must be rotated first, and ShowInternal does that before it
                // recreates the window.
                if (IsLandscapeTarget(monitor))
                {
                    return ShowInternal();
                }

                CurrentMonitor = monitor;
                if (_window == null)
                    return ShowInternal();

                Application.Current.Dispatcher.Invoke(() =>
                {
                    ApplyWindowBounds(_window, monitor);
                    // The native size is used when known. A zero native width or height falls back
                    // to the desktop bounds, e.g. NativeWidth 0 with Bounds.Width 440 passes 440.
                    _window.SetMonitorInfo(
                        monitor.DeviceName,
                        monitor.NativeWidth > 0 ? monitor.NativeWidth : monitor.Bounds.Width,
                        monitor.NativeHeight > 0 ? monitor.NativeHeight : monitor.Bounds.Height);
                    // Show is called only when the window is hidden, so a visible window is just
                    // repositioned.
                    if (!_window.IsVisible)
                        _window.Show();
                    _window.Activate();
                });
                return true;
            }
            finally
            {
                lock (_syncRoot)
                    _isBusy = false;
            }
        }

        /// <summary>
        /// Closes the window on the UI thread through the dispatcher and clears CurrentMonitor, so
        /// a later Refresh or caller sees no target.
        /// </summary>
        public static void Close()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                CloseWindowInternal();
                CurrentMonitor = null;
            });
        }

        /// <summary>
        /// Returns the current window or null. The result can change after any Show, Refresh or
        /// Close.
        /// </summary>
        public static AtlasP6LCDWindow GetWindow() => _window;

        /// <summary>
        /// Relies on Show or Refresh already holding the busy flag. Returns false when there is no
        /// target, when rotation fails, or when the portrait panel does not appear in time. On
        /// success any previous window is closed and a new one is created.
        /// </summary>
        private static bool ShowInternal()
        {
            var monitor = FindTargetMonitor();
            if (monitor == null)
                return false;

            if (IsLandscapeTarget(monitor))
            {
                // The old window is closed before the mode change, so no window remains if
                // rotation or the wait fails.
                Application.Current.Dispatcher.Invoke(() => { CloseWindowInternal(); });

                // Asks for 440x1920. EnsurePortraitMode returns true at once if that is already
                // the current mode.
                if (!DisplayRotationHelper.EnsurePortraitMode(
                        monitor.DeviceName,
                        TargetPortraitWidth,
                        TargetPortraitHeight))
                {
                    return false;
                }

                // Rotation changes the monitor's reported size, so the monitor is looked up again
                // instead of reusing the 1920x440 entry.
                monitor = WaitForPortraitMonitor(RotationWaitTimeoutMs);
                if (monitor == null)
                {
                    return false;
                }
            }

            CurrentMonitor = monitor;
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Any existing window is discarded, so each call builds a fresh one.
                CloseWindowInternal();

                _window = new AtlasP6LCDWindow();
                // Manual placement lets ApplyWindowBounds decide where the borderless, fixed-size,
                // topmost window sits.
                _window.WindowStartupLocation = WindowStartupLocation.Manual;
                _window.WindowStyle = WindowStyle.None;
                _window.ResizeMode = ResizeMode.NoResize;
                _window.ShowInTaskbar = false;
                _window.Topmost = true;

                ApplyWindowBounds(_window, monitor);

                _window.SetMonitorInfo(
                    monitor.DeviceName,
                    monitor.NativeWidth > 0 ? monitor.NativeWidth : monitor.Bounds.Width,
                    monitor.NativeHeight > 0 ? monitor.NativeHeight : monitor.Bounds.Height);

                _window.Show();
                _window.Activate();
            });
            return true;
        }

        /// <summary>
        /// Prefers the position and pixel size of the driver's current display mode. When that
        /// query fails it uses the monitor's stored Bounds. The values go directly into the WPF
        /// Left, Top, Width and Height.
        /// </summary>
        private static void ApplyWindowBounds(Window window, WindowsMonitorHelper.MonitorInfo monitor)
        {
            if (window == null || monitor == null)
                return;

            int x, y, w, h;
            if (DisplayResolutionHelper.TryGetCurrentDisplayMode(monitor.DeviceName, out x, out y, out w, out h))
            {
                window.Left = x;
                window.Top = y;
                window.Width = w;
                window.Height = h;
            }
            else
            {
                window.Left = monitor.Bounds.Left;
                window.Top = monitor.Bounds.Top;
                window.Width = monitor.Bounds.Width;
                window.Height = monitor.Bounds.Height;
            }

            // Topmost is set again each time bounds are applied, including from Refresh.
            window.Topmost = true;
        }

        /// <summary>
        /// Must run on the UI thread. Hide and Close are each wrapped separately, so an exception
        /// from either still lets _window be cleared.
        /// </summary>
        private static void CloseWindowInternal()
        {
            if (_window != null)
            {
                try
                {
                    _window.Hide();
                }
                catch
                {
                }

                try
                {
                    _window.Close();
                }
                catch
                {
                }

                _window = null;
            }
        }

        /// <summary>
        /// Sleeps before each scan, so the first check happens after 300 ms. It accepts only a
        /// non-primary USB-like monitor whose DeviceString contains AicUsbDisplay
        /// (case-insensitive) and whose native size is exactly 440x1920. A DeviceID match alone is
        /// not enough here. Returns null once the timeout passes.
        /// </summary>
        private static WindowsMonitorHelper.MonitorInfo WaitForPortraitMonitor(int timeoutMs)
        {
            var start = DateTime.Now;
            while ((DateTime.Now - start).TotalMilliseconds < timeoutMs)
            {
                Thread.Sleep(RotationPollIntervalMs);

                var monitors = WindowsMonitorHelper.GetAllMonitors();
                var candidate = monitors.FirstOrDefault(m =>
                    !m.IsPrimary &&
                    m.IsUsbLike &&
                    !string.IsNullOrWhiteSpace(m.DeviceString) &&
                    m.DeviceString.IndexOf("AicUsbDisplay", StringComparison.OrdinalIgnoreCase) >= 0 &&
                    m.NativeWidth == 440 &&
                    m.NativeHeight == 1920);

                if (candidate != null)
                    return candidate;
            }

            return null;
        }

        /// <summary>
        /// Matches on exact native size only; a null monitor is never a target.
        /// </summary>
        private static bool IsPortraitTarget(WindowsMonitorHelper.MonitorInfo monitor)
        {
            if (monitor == null)
                return false;

            return monitor.NativeWidth == TargetPortraitWidth &&
                   monitor.NativeHeight == TargetPortraitHeight;
        }

        /// <summary>
        /// Same rule for the sideways 1920x440 size.
        /// </summary>
        private static bool IsLandscapeTarget(WindowsMonitorHelper.MonitorInfo monitor)
        {
            if (monitor == null)
                return false;

            return monitor.NativeWidth == TargetLandscapeWidth &&
                   monitor.NativeHeight == TargetLandscapeHeight;
        }

        /// <summary>
        /// Makes two passes over the monitor list. The first looks for a non-primary USB-like
        /// monitor of a target size whose DeviceString contains AicUsbDisplay or whose DeviceID
        /// contains AIC. Failing that, the second takes the first non-primary USB-like monitor of a
        /// target size, whatever its name. Returns null if nothing qualifies.
        /// </summary>
        private static WindowsMonitorHelper.MonitorInfo FindTargetMonitor()
        {
            var monitors = WindowsMonitorHelper.GetAllMonitors();

            foreach (var m in monitors)
            {
                var isTargetResolution = IsPortraitTarget(m) || IsLandscapeTarget(m);
                var isAicName = !string.IsNullOrWhiteSpace(m.DeviceString) &&
                                m.DeviceString.IndexOf("AicUsbDisplay", StringComparison.OrdinalIgnoreCase) >= 0;
                var isAicId = !string.IsNullOrWhiteSpace(m.DeviceID) &&
                              m.DeviceID.IndexOf("AIC", StringComparison.OrdinalIgnoreCase) >= 0;

                if (!m.IsPrimary && m.IsUsbLike && isTargetResolution && (isAicName || isAicId))
                    return m;
            }

            return monitors.FirstOrDefault(m =>
                !m.IsPrimary &&
                m.IsUsbLike &&
                (IsPortraitTarget(m) || IsLandscapeTarget(m)));
        }
    }
}
