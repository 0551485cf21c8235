/*
 * Controls the main window's state through Win32 calls and the WPF window object. The constructor
 * that takes a Window casts it to Main, posts a message to any window titled with the OEM switch
 * name, and then minimizes that window with CloseWindow if it still exists. Only shows an existing
 * window titled with the app window name, minimizes the switch-named window, and reports whether
 * the main window was found. SetSize acts on a command number: 1 minimizes, 2 toggles maximized, 3
 * hides to the tray with a balloon, and 4 closes work and exits through the tray icon.
 */
using GallaRo;
using GarraDor;
using Microsoft.Win32;
using System;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using SELLANOR.Page;

namespace SELLANOR.Class
{
	public class WindowSize
	{
		private string LogoAPP = GallaRo.OEMManager.Current.SWITCH_NAME;
        private string MainAPP = GallaRo.OEMManager.Current.APP_WINDOWSNAME;

        [DllImport("USER32.DLL", CharSet = CharSet.Unicode)]
		public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);
        //声明方法ShowWindow

        [DllImport("user32.dll", SetLastError = true)]
		private static extern bool ShowWindow(IntPtr hWnd, Int32 nCmdShow);
		[DllImport("user32.dll", SetLastError = true)]
		private static extern bool CloseWindow(IntPtr hWnd);
		[DllImport("user32.dll", SetLastError = true)]
		static extern bool BringWindowToTop(IntPtr hWnd);

		[DllImport("user32.dll")]
		public static extern int PostMessage(IntPtr hWnd, int Msg, int wParam, int lParam);
        private System.Windows.Window window;
		private Main startWindow;

		//关闭窗体前动态切换窗体大小
		public WindowSize(System.Windows.Window window)
		{

            this.window = window;
			this.startWindow = (Main)window;

            IntPtr startLogoWindow = FindWindow(null, LogoAPP);

			if (startLogoWindow != IntPtr.Zero)
			{
				PostMessage(startLogoWindow, 0x12, 0, 0);
			}

            // The second lookup checks that the window still exists after the posted message
            // before minimizing it.
            startLogoWindow = FindWindow(null, LogoAPP);

			if (startLogoWindow != IntPtr.Zero)
			{
				CloseWindow(startLogoWindow);
			}
		}

		/// <summary>
		/// Leaves window and startWindow null; Only checks startWindow for null before using it.
		/// </summary>
		public WindowSize(string window)
		{

		}

		/// <summary>
		/// Returns true when a window titled with the app window name exists; that window is shown
		/// with command 1 and its flag is cleared.
		/// </summary>
		public bool Only()
		{
			bool startUp = false;
            IntPtr startMainWindow = FindWindow(null, MainAPP);

			if (startMainWindow != IntPtr.Zero)
			{
				ShowWindow(startMainWindow, 1);
				if(this.startWindow != null)
					this.startWindow.isIcon_or_Minute = false;
                startUp = true;
			}

            IntPtr startLogoWindow = FindWindow(null, LogoAPP);
			if (startLogoWindow != IntPtr.Zero)
			{
				CloseWindow(startLogoWindow);

			}
			return startUp;
		}

		/// <summary>
		/// ウィンドウメソッドを設定する
		/// </summary>
		/// <param name="i"></param>
		public void SetSize(int i)
		{
            
            // The handle is looked up once, up front. Cases 1 and 3 return early when no window is
            // found, while case 2 works on the WPF window directly.
            IntPtr startMainWindow = FindWindow(null, window.Title);
			if(this.startWindow != null)
				this.startWindow.isScreenReopened = false;
			    switch (i)
                {
			        case 1:
			                if (startMainWindow == IntPtr.Zero)
			                {
			                    return;
			                }
			                // Show command 6 minimizes the window and activates the next top-level
			                // window; isIcon_or_Minute records the minimized state.
			                ShowWindow(startMainWindow, 6);
							if (this.startWindow != null)
							{
								this.startWindow.isIcon_or_Minute = true;
							}
							
			            break;
			        case 2:
			        if (this.window.WindowState == WindowState.Maximized)
			        {
			            this.window.WindowState = WindowState.Normal;
			        }
			        else
			        {
			            this.window.WindowState = WindowState.Maximized;
			        }
			                break;
			        case 3:
			        // Hiding applies only to a visible window, so a repeated request does not
			        // raise a second balloon.
			        if (this.window.Visibility != Visibility.Visible)
			        {
			            return;
			        }
			        if (startMainWindow == IntPtr.Zero)
			        {
			            return;
			        }
			        // Show command 0 hides the window, so the tray icon's restore path is the way
			        // back.
			        ShowWindow(startMainWindow, 0);
			        if (this.startWindow != null)
			            this.startWindow.isIcon_or_Minute = true;
			        if (this.startWindow.notifyIcon != null)
			        {
			            string strBalloonTipTitle = (string)System.Windows.Application.Current.Resources["StrBalloonTipTitle"];
			            string strBalloonTipText = (string)System.Windows.Application.Current.Resources["StrBalloonTipText"];
			            // The balloon shows for 1000 ms, with the OEM window name placed before
			            // the localized title.
			            this.startWindow.notifyIcon.ShowBalloonTip(GallaRo.OEMManager.Current.APP_WINDOWSNAME + strBalloonTipTitle, strBalloonTipText, 1000);
			        }
			        break;
			    case 4:
			        //終了
			        if (this.startWindow != null)
			        {
			            // CloseWork runs before Exit, which disposes the tray icon and shuts down
			            // the application.
			            this.startWindow.CloseWork();
			            this.startWindow.notifyIcon.Exit();
			        }
			        break;
			}
		}

		public void ExitWindowSize()
		{
		}

	}
}
