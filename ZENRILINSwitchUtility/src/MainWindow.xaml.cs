/*
 * Runs the window's load sequence: it sets the working directory to the application base and
 * records the launch and work directories and the assembly, file and product versions under the
 * OEM's settings key. It then brings up the main application's window if one with the exact OEM
 * title exists. Finally it reads the autorun mode and closes when that is 1 or 3; otherwise it
 * hands itself to a new ProcessCmd.
 */
using System;
using System.Windows;
using System.Runtime.InteropServices;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.Security;
using Application = System.Windows.Application;
using Window = System.Windows.Window;
using MessageBox = System.Windows.MessageBox;
using Button = System.Windows.Controls.Button;
using Path = System.IO.Path;
using GallaRo;

namespace ZENRILIN_Switch_Utility
{
    public partial class MainWindow : Window
    {
        private GACommonRegSettingsManager settingsManager;
        /// <summary>
        /// FindWindow with a null class name matches on the exact window title alone.
        /// </summary>
        [DllImport("USER32.DLL", CharSet = CharSet.Unicode)]

        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool CloseWindow(IntPtr hWnd);
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool BringWindowToTop(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern int PostMessage(IntPtr hWnd, int Msg, int wParam, int lParam);

        private string appAllPath => System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
        private ClassRegeditRun crr = new ClassRegeditRun();
        private ClassRunApp cra = new ClassRunApp();

        public MainWindow()
        {
            InitializeComponent();

            // OEMManager.Current must already be set, which App.OnStartup does before it creates
            // this window.
            this.Title = OEMManager.Current.SWITCH_NAME;
        }


        ProcessCmd pc;
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Created at most once per window, using the OEM-specific registry path.
            if (settingsManager == null)
            {
                settingsManager = new GACommonRegSettingsManager(OEMManager.Current.GACommonRegSettingsManager);
            }

            Console.WriteLine(appAllPath);
            string str1;
            // Captured before SetCurrentDirectory below replaces it, so the launch directory can
            // be logged and stored.
            str1 = System.IO.Directory.GetCurrentDirectory();
            Console.WriteLine("當前的工作目錄是: " + str1);

            // From here on, relative paths resolve against the executable's folder, whatever
            // directory the process was started from.
            System.IO.Directory.SetCurrentDirectory(System.AppDomain.CurrentDomain.SetupInformation.ApplicationBase);

            string str2;
            str2 = System.IO.Directory.GetCurrentDirectory();

            Log.Info($"ZENRILIN CAST AutoStart: started.({str1} : {str2})");

            if (settingsManager != null)
            {
                settingsManager.SetStringValue("LaunchDirectory", str1);
                settingsManager.SetStringValue("WorkDirectory", str2);

                // 获取正在执行的程序集的版本号
                string version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
                Console.WriteLine("Assembly Version: " + version);
                settingsManager.SetStringValue("AssemblyVersion", version);

                // 如果 File Version 与 Assembly Version 不同，可以这样获取 File Version
                string fileVersion = System.Reflection.Assembly.GetExecutingAssembly().GetCustomAttribute<System.Reflection.AssemblyFileVersionAttribute>().Version;
                Console.WriteLine("File Version: " + fileVersion);
                settingsManager.SetStringValue("FileVersion", fileVersion);

                // 获取 Product Version
                string productVersion = System.Reflection.Assembly.GetExecutingAssembly().GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>().InformationalVersion;
                Console.WriteLine("Informational(Product) Version: " + productVersion);
                settingsManager.SetStringValue("ProductVersion", productVersion);
            }

            IntPtr hwnd;

            // The title must match exactly, including the trailing space that each APP_WINDOWSNAME
            // carries.
            hwnd = FindWindow(null, OEMManager.Current.APP_WINDOWSNAME);
            if (hwnd != IntPtr.Zero)
            {
                // nCmdShow 1 is SW_SHOWNORMAL, which shows and activates the window at its normal
                // size and position.
                ShowWindow(hwnd, 1);
            }



            int i;

            // This check runs after the registry writes above, so the directories and versions are
            // stored even when the window then closes.
            i = crr.ReadAutoRunMode();
            Console.WriteLine($"appAllPath: i == {appAllPath} : {i}");
            if(i == 1)
            {
                Close();
                return;
            }
            if (i == 3)
            {
                Close();
                return;
            }

            // Kept in a field so the ProcessCmd stays referenced for the window's lifetime; it is
            // created only when the mode is neither 1 nor 3.
            pc = new ProcessCmd(this);
        }
    }
}
