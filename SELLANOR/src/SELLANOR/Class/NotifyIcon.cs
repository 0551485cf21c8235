/*
 * Shows a WinForms tray icon for the WPF main window and routes tray actions back to that window.
 * The constructor casts the window to SELLANOR.Page.Main and builds the icon at once: its tooltip,
 * the OEM icon, a startup balloon and an OPEN/EXIT menu. A left click or OPEN first tries to
 * restore a minimized window and otherwise shows the window again. Both paths find the window by
 * its title and clear its isIcon_or_Minute flag. EXIT and Exit dispose the icon and shut the
 * application down, and EXIT calls the window's CloseWork first.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows;

namespace SELLANOR.Class
{
    public class NotifyIcon
    {
        /// <summary>
        /// Disposing this component removes the icon from the tray, and both exit paths do so
        /// before shutdown.
        /// </summary>
        private System.Windows.Forms.NotifyIcon notifyIcon;
        private SELLANOR.Page.Main startWindow;

        /// <summary>
        /// With a null class name, FindWindow matches a top-level window by its exact title, which
        /// is how the main window is found below.
        /// </summary>
        [DllImport("USER32.DLL", CharSet = CharSet.Unicode)]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);
        [DllImport("user32.dll")]
        public static extern int PostMessage(IntPtr hWnd, int Msg, int wParam, int lParam);
        [DllImport("user32.dll", SetLastError = true)]
        static extern bool BringWindowToTop(IntPtr hWnd);
        [DllImport("user32.dll", SetLastError = true)]
        static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        [DllImport("user32.dll", SetLastError = true)]
        static extern bool CloseWindow(IntPtr hWnd);

        public NotifyIcon(Window window)
        {
            this.startWindow = (SELLANOR.Page.Main)window;
            this.BuildNotifyIcon();
        }
        private void BuildNotifyIcon()
        {
            Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: NotifyIcon: OEM_ID: {GallaRo.OEMManager.Current.OEM_ID}"); //detect oem name & company id
            notifyIcon = new System.Windows.Forms.NotifyIcon();
            notifyIcon.Text = GallaRo.OEMManager.Current.APP_NAME;
            System.IO.Stream iconPreview = System.Windows.Application.GetResourceStream(new Uri(GallaRo.OEMManager.Current.APP_LOGOSourcePath2)).Stream;
            // Asks for a 40×40 image; the Icon constructor picks the closest size the stream
            // contains.
            notifyIcon.Icon = new System.Drawing.Icon(iconPreview, 40, 40);
            notifyIcon.Visible = true;
            notifyIcon.MouseClick += MouseClick_NotifyIcon;

            // The balloon text is the window name followed by a localized suffix from application
            // resources.
            string strMsg = (string)System.Windows.Application.Current.Resources["StrBalloonBackground"];
            notifyIcon.BalloonTipTitle = GallaRo.OEMManager.Current.APP_WINDOWSNAME;
            notifyIcon.BalloonTipText = GallaRo.OEMManager.Current.APP_WINDOWSNAME + strMsg;
            notifyIcon.BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Info;
            notifyIcon.ShowBalloonTip(180);
            // A "-" caption in a classic WinForms menu shows as a separator line.
            System.Windows.Forms.MenuItem openMenuItem = new System.Windows.Forms.MenuItem("OPEN");
            openMenuItem.Click += new EventHandler(open_Click);
            System.Windows.Forms.MenuItem line = new System.Windows.Forms.MenuItem("-");
            System.Windows.Forms.MenuItem exitMenuItem = new System.Windows.Forms.MenuItem("EXIT");
            exitMenuItem.Click += new EventHandler(exit_Click);
            System.Windows.Forms.MenuItem[] childen = new System.Windows.Forms.MenuItem[] { openMenuItem, line, exitMenuItem };
            notifyIcon.ContextMenu = new System.Windows.Forms.ContextMenu(childen);
        }
        /// <summary>
        /// Does nothing if the icon has not been built; the new title and text stay on the icon for
        /// later balloons as well.
        /// </summary>
        public void ShowBalloonTip(string title, string message, int duration = 3000)
        {
            if (notifyIcon != null)
            {
                notifyIcon.BalloonTipTitle = title;
                notifyIcon.BalloonTipText = message;
                notifyIcon.BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Info;
                notifyIcon.ShowBalloonTip(duration);
            }
        }
        private void MouseClick_NotifyIcon(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            // The flag is reset on every tray click before the button check, so a right click also
            // clears it.
            if (this.startWindow != null)
                this.startWindow.isScreenReopened = false;

            if (e.Button != System.Windows.Forms.MouseButtons.Left)
            {
                return;
            }
            // The fallback runs when the window was not minimized or FindWindow failed to find it.
            if (MinimizedToNormal())
            {
                return;
            }
            HiddenToNormal();
        }
        private void open_Click(object sender, EventArgs e)
        {
            if (this.startWindow != null)
                this.startWindow.isScreenReopened = false;

            if (MinimizedToNormal())
            {
                return;
            }
            HiddenToNormal();
        }
        private void exit_Click(object sender, EventArgs e)
        {
            // CloseWork runs first, while the window and the application are still alive.
            if (this.startWindow != null)
                this.startWindow.CloseWork();

            notifyIcon.Dispose();
            GallaRo.Log.Info($"{GallaRo.OEMManager.Current.APP_NAME}: Menu: Exit");
            Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: exit_Click: Shutdown");
            System.Windows.Application.Current.Shutdown();
        }

        private bool MinimizedToNormal()
        {
            if (this.startWindow == null) return false;
            // isNormal holds whether the window was minimized on entry; returning it tells the
            // caller whether this path handled the restore.
            bool isNormal = this.startWindow.WindowState == WindowState.Minimized;
            if (isNormal)
            {
                IntPtr startMainWindow = FindWindow(null, startWindow.Title);
                if (startMainWindow == IntPtr.Zero)
                {
                    return false;
                }
                BringWindowToTop(startMainWindow);
                // Show command 1 activates the window and displays it at its normal size, from
                // minimized or hidden.
                ShowWindow(startMainWindow, 1);
                if (this.startWindow != null)
                    this.startWindow.isIcon_or_Minute = false;
            }
            return isNormal;
        }
        /// <summary>
        /// Shows the window found by title whatever its state; it returns false only when there is
        /// no window or no title match.
        /// </summary>
        private bool HiddenToNormal()
        {
            if (this.startWindow == null) return false;
            IntPtr startMainWindow = FindWindow(null, startWindow.Title);
            if (startMainWindow == IntPtr.Zero)
            {
                return false;
            }
            BringWindowToTop(startMainWindow);
            ShowWindow(startMainWindow, 1);
            if (this.startWindow != null)
                this.startWindow.isIcon_or_Minute = false;
            return true;
        }

        /// <summary>
        /// Shutdown path without CloseWork; WindowSize.SetSize(4) calls CloseWork itself before
        /// calling this.
        /// </summary>
        public void Exit()
        {
            notifyIcon.Dispose();
            GallaRo.Log.Info($"{GallaRo.OEMManager.Current.APP_NAME}: Exit: Shutdown");
            Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: Exit: Shutdown");
            System.Windows.Application.Current.Shutdown();
        }
    }
}
