/*
 * Puts a small text overlay on each monitor showing details gathered by WindowsMonitorHelper.
 * WindowsMonitorDebugInfo holds one monitor's data and formats it as lines of text. The manager
 * keeps the overlay windows it creates in a static list: ShowAll rebuilds them, RefreshAll updates
 * them by position and HideAll closes them. Window work runs through the application dispatcher,
 * while the monitor query runs on the calling thread.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using SELLANOR.Page.LCDDisplay;

namespace SELLANOR.Common
{
    public class WindowsMonitorDebugInfo
    {
        public string DeviceName { get; set; }
        public string DeviceString { get; set; }
        public string DeviceID { get; set; }

        public System.Drawing.Rectangle Bounds { get; set; }

        public int NativeWidth { get; set; }
        public int NativeHeight { get; set; }

        public uint DpiX { get; set; }
        public uint DpiY { get; set; }

        public double ScaleX { get; set; }
        public double ScaleY { get; set; }

        public bool IsPrimary { get; set; }
        public bool IsUsbLike { get; set; }

        /// <summary>
        /// Produces eight lines and leaves DeviceID out. Scale prints with two decimals, e.g. 1.5
        /// prints as 1.50.
        /// </summary>
        public string ToDisplayText()
        {
            return
                $"DeviceName: {DeviceName}\n" +
                $"DeviceString: {DeviceString}\n" +
                $"Bounds: X={Bounds.X}, Y={Bounds.Y}, W={Bounds.Width}, H={Bounds.Height}\n" +
                $"Native: {NativeWidth} x {NativeHeight}\n" +
                $"DPI: {DpiX} x {DpiY}\n" +
                $"Scale: {ScaleX:0.00} x {ScaleY:0.00}\n" +
                $"Primary: {IsPrimary}\n" +
                $"USBLike: {IsUsbLike}";
        }
    }

    public static class MonitorDebugOverlayManager
    {
        /// <summary>
        /// Touched only on the dispatcher thread. Entry i belongs to the i-th monitor of the list
        /// it was built from.
        /// </summary>
        private static readonly List<MonitorDebugOverlayWindow> _windows = new List<MonitorDebugOverlayWindow>();

        public static void ShowAll()
        {
            // Existing overlays are closed first so that repeated calls do not stack windows.
            HideAll();

            var infos = WindowsMonitorHelper.GetAllMonitorDebugInfos();

            Application.Current.Dispatcher.Invoke(() =>
            {
                foreach (var info in infos)
                {
                    var win = new MonitorDebugOverlayWindow();
                    // The overlay is offset 20 pixels from the monitor's top-left, e.g. a monitor
                    // at X=1920 gets Left 1940.
                    win.Left = info.Bounds.Left + 20;
                    win.Top = info.Bounds.Top + 20;
                    win.SetText(info.ToDisplayText());
                    win.Show();
                    _windows.Add(win);
                }
            });
        }

        /// <summary>
        /// Pairs windows with monitors by list position and updates only up to the smaller count. A
        /// newly added monitor gets no overlay, and overlays for removed monitors keep their old
        /// text, until ShowAll runs again.
        /// </summary>
        public static void RefreshAll()
        {
            var infos = WindowsMonitorHelper.GetAllMonitorDebugInfos();

            Application.Current.Dispatcher.Invoke(() =>
            {
                var count = infos.Count < _windows.Count ? infos.Count : _windows.Count;
                for (int i = 0; i < count; i++)
                {
                    _windows[i].Left = infos[i].Bounds.Left + 20;
                    _windows[i].Top = infos[i].Bounds.Top + 20;
                    _windows[i].SetText(infos[i].ToDisplayText());
                }
            });
        }

        public static void HideAll()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Iterates over a copy and ignores errors from Close, so one failing window does
                // not stop the rest before the list is cleared.
                foreach (var win in _windows.ToList())
                {
                    try { win.Close(); } catch { }
                }
                _windows.Clear();
            });
        }
    }
}
