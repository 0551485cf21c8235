/*
 * Hosts the page that drives a USB-attached LCD panel. It finds the device by its USB vendor and
 * product ID and opens a SerialMessenger over a COM port, or over HID when no port matches. It
 * lets the user pick one of up to eleven display themes, which are created lazily and shown in
 * contentControl. Construction runs LoadFirst, which loads registry settings, builds the theme
 * buttons, connects and starts the saved theme. Each messenger callback is forwarded to the
 * created themes and then handled on the UI thread, where firmware info refreshes the brightness,
 * rotation, clock-position and version controls. Power and session events suspend or restore the
 * device, and brightness changes are debounced before sending.
 */
using GallaRo;
using GarraDor;
using DalsaVio;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using SELLANOR.Themes;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using RadioButton = System.Windows.Controls.RadioButton;
using SELLANOR.Common;
using MyClassLibrary.LCD;

namespace SELLANOR.Page.MainLCDDisplay
{
	/// <summary>
	/// AuraLCDMain.xaml 的互動邏輯
	/// </summary>
	public partial class AuraLCDMain : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Both managers are created only in LoadSettings: the first opens the product root key
        /// Software\&lt;APP_NAME&gt;\&lt;pid&gt;_LCD_Display, the second its Main subkey. Code that
        /// runs after LoadFirst, such as the default branch of SwitchTheme and the firmware-info
        /// handler, calls settingsManager without a null check, so LoadSettings must have run
        /// first.
        /// </summary>
        GallaRo.GACommonRegSettingsManager? settingsManagerMain;
        GallaRo.GACommonRegSettingsManager? settingsManager;
        private DeviceNotificationListener deviceNotificationListener;
        /// <summary>
        /// nCurrentDeviceType and nCurrentDeviceMode are passed unchanged to every theme
        /// constructor; nothing in this class ever assigns them again.
        /// </summary>
        int nCurrentDeviceType=3;
        int nCurrentDeviceMode=1;
        /// <summary>
        /// Holds the ID of the theme currently on screen. LoadSettings clamps the stored value to
        /// 1–7, the demo timer cycles it through 1–8, and SwitchTheme stores whatever ID it is
        /// given before its default branch may reset it to 1.
        /// </summary>
        int nCurrentStartTheme = 1;
        /// <summary>
        /// Counts consecutive 102–104 return codes from the messenger. A 100 or 201 code resets it,
        /// and once it passes 36 the messenger is stopped with code 101.
        /// </summary>
        int nTryCount = 0;
        bool bFirstRun = true;

        Main window;
        /// <summary>
        /// Receives the queue serial number returned by each messenger send call; in this class it
        /// is only stored, never compared.
        /// </summary>
        long lCurrentQueueSN;
        long lProcessQueueSN;
        int nDemoMode;

        /// <summary>
        /// The VID and PID strings are used two ways: as text when matching the PNPDeviceID of
        /// serial ports ("VID_1B80", "PID_B547"), and parsed as hexadecimal for the HID transport.
        /// </summary>
        static string strUSB_vid = "1B80";//USB_VID_1B80_PID_B547
        static string strUSB_pid = "B547"; //USB_VID_1B80_PID_B547

        public string strFWVersion_AP = "";

        /// <summary>
        /// Parsed once at type initialization: "1B80" gives 7040 and "B547" gives 46407. These
        /// integers are what HidTransport receives when no COM port is found.
        /// </summary>
        static int hexUSB_vid = Convert.ToInt32(strUSB_vid, 16);
        static int hexUSB_pid = Convert.ToInt32(strUSB_pid, 16);

        /// <summary>
        /// These statics are computed once from the fixed PID, when the type is first used.
        /// OnDeviceConnectedSync and OnDeviceConnectedAsync build their own local paths with the
        /// same names, which hide these fields inside those methods.
        /// </summary>
        static string resolution = DeviceResolutionMap.GetResolutionByPid(strUSB_pid);
        static string _VideoPath_now = System.IO.Path.Combine(AppLocalPaths.ResourceFolder, resolution, "video");
        static string _ImagePath_now = System.IO.Path.Combine(AppLocalPaths.ResourceFolder, resolution, "image");

        /// <summary>
        /// The caches are keyed by the full file path, so a file already seen keeps its entry and
        /// loaded state across repeated scans. The shown scan methods fill only the dictionaries;
        /// the ObservableCollections are passed in but not modified here.
        /// </summary>
        public Dictionary<string, VideoData> _LcdUIVideoCache = new Dictionary<string, VideoData>();    
        public ObservableCollection<VideoData> _LcdUIVideoCollection = new ObservableCollection<VideoData>();
        public Dictionary<string, ImageData> _LcdUIImageCache = new Dictionary<string, ImageData>();     
        public ObservableCollection<ImageData> _LcdUIImageCollection = new ObservableCollection<ImageData>();

        public String Appl = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;

        /// <summary>
        /// UsrFile is the per-PID binary theme file that the constructor reads and that both
        /// load-default handlers delete. The four background paths start at the same default
        /// wallpaper and are replaced only when that file deserializes successfully.
        /// </summary>
        string UsrFile = System.IO.Path.Combine(AppLocalPaths.ConfigFolder, strUSB_pid + "_DataTheme.zus");
        string UsrBackPath_S1 = System.IO.Path.Combine(_ImagePath_now, "Default_wallpaper01.jpg");
        string UsrBackPath_S2 = System.IO.Path.Combine(_ImagePath_now, "Default_wallpaper01.jpg");
        string UsrBackPath_S3 = System.IO.Path.Combine(_ImagePath_now, "Default_wallpaper01.jpg");
        string UsrBackPath_S4 = System.IO.Path.Combine(_ImagePath_now, "Default_wallpaper01.jpg");

        private SerialMessenger? messenger;
        private MemoTheme memoValue;
        private CalendarTheme calendarValue;
        private ClockTheme clockValue;
        private AlbumTheme albumValue;
        private AdvSetupTheme controlValue;
        private WebCamTheme webcamValue;
        private WeatherTheme weatherValue;
        private RSSTheme rssValue;
        private DataTheme DataThemeA;
        public const int THEME_ID01 = 1;
        public const int THEME_ID02 = 2;
        public const int THEME_ID03 = 3;
        public const int THEME_ID04 = 4;
        public const int THEME_ID05 = 5;
        public const int THEME_ID06 = 6;
        public const int THEME_ID07 = 7;
        public const int THEME_ID08 = 8;
        public const int THEME_ID09 = 9;
        public const int THEME_ID10 = 10;
        public const int THEME_ID11 = 11;
        /// <summary>
        /// nTotalTheme decides how many theme buttons LoadDisplayTheme adds; LoadSettings never
        /// lets it drop below 7. themeCount is the cycle length used by the demo-mode timer, which
        /// therefore also reaches theme 8.
        /// </summary>
        int nTotalTheme = 7;
        int themeCount = 8;
      
        /// <summary>
        /// Both timers exist only while demo mode is running: SELLANOR_DemoMode creates them and
        /// SELLANOR_DemoModeStop stops them and sets them back to null.
        /// </summary>
        System.Windows.Threading.DispatcherTimer? themeSwitchTimer;
        System.Windows.Threading.DispatcherTimer? inactivityTimer;
        /// <summary>
        /// Minutes between automatic theme switches in demo mode, and minutes without a mouse press
        /// before switching resumes. The constructor reads SwitchPeriodMinutes from the registry
        /// and resets any value other than 1, 2 or 5 to 0.
        /// </summary>
        int SwitchPeriodMinutes = 0;
        int InactivityPeriodMinutes = 10;
        int SwitchDemoCount = 0;
        int DebugMode = 0;

        bool bDeviceConnected = false;

        /// <summary>
        /// These values match the Windows power-broadcast event codes (suspend, resume and so on)
        /// that DeviceNotifyCallback compares against its type argument.
        /// </summary>
        private const int PBT_APMPOWERSTATUSCHANGE = 10;
        private const int PBT_APMRESUMEAUTOMATIC = 18;
        private const int PBT_APMRESUMESUSPEND = 7;
        private const int PBT_APMSUSPEND = 4;
        private const int PBT_POWERSETTINGCHANGE = 32787;
        private int PowerStatus;
        private volatile bool _isReconnecting;

        /// <summary>
        /// The order matters. OnDeviceConnectedSync prepares resources and thumbnail caches first;
        /// LoadFirst then creates settingsManager, connects and starts a theme. Only after that can
        /// the SwitchPeriod block read the registry, because settingsManager is still null before
        /// LoadFirst. The cast of win to Main throws if another window type is passed.
        /// </summary>
        public AuraLCDMain(SerialMessenger _messenger, System.Windows.Window win)
        {
            InitializeComponent();
            // Registers this instance under the "AuraLCDMain" key of the application-wide property
            // bag, so other parts of the program can reach it without holding a reference.
            Application.Current.Properties["AuraLCDMain"] = this;
            OnDeviceConnectedSync(strUSB_pid);    
            window = (Main)win;
            this.Loaded += MainWindow_Loaded;
            LoadFirst();   

            // Only switch periods of 1, 2 or 5 minutes are passed to DemoModeSetting; any other
            // stored value, including a missing one read as 0, is written back as 0.
            if (settingsManager != null)
            {
                SwitchPeriodMinutes = settingsManager.GetDWordValue("SwitchPeriod") ?? 0;
                switch (SwitchPeriodMinutes)
                {
                    case 1: DemoModeSetting(SwitchPeriodMinutes); break;
                    case 2: DemoModeSetting(SwitchPeriodMinutes); break;
                    case 5: DemoModeSetting(SwitchPeriodMinutes); break;
                    default:
                        settingsManager.SetDWordValue("SwitchPeriod", 0);
                        break;
                }
            }

            // FileRead returns null when the file is missing, cannot be deserialized or has a
            // different type, and in each of those cases the default wallpaper paths stay in
            // place. When it succeeds, all four user background paths are taken from the stored
            // data.
            var data1 = FileRead<DataTheme.ClassDisplay>(UsrFile);
            if (data1 != null)
            {
                UsrBackPath_S1 = data1.usrDataS1.UsrBackPath;
                UsrBackPath_S2 = data1.usrDataS2.UsrBackPath;
                UsrBackPath_S3 = data1.usrDataS3.UsrBackPath;
                UsrBackPath_S4 = data1.usrDataS4.UsrBackPath;
            }

            Console.WriteLine("AuraLCDMain  UsrBackPath_S1 " + UsrBackPath_S1 + " ");
            Console.WriteLine("AuraLCDMain:  UsrBackPath_S2 " + UsrBackPath_S2 + " ");
            Console.WriteLine("AuraLCDMain:  UsrBackPath_S3 " + UsrBackPath_S3 + " ");
            Console.WriteLine("AuraLCDMain:  UsrBackPath_S4 " + UsrBackPath_S4 + " ");

        }
        /// <summary>
        /// Resolves the display resolution for the given PID and, through ResourceManager, makes
        /// sure that resolution's resources are ready, blocking until they are. It then scans that
        /// resolution's video and image folders into the thumbnail caches. Because the paths are
        /// rebuilt from the pid argument, a different PID scans its own folders rather than the
        /// static ones.
        /// </summary>
        public void OnDeviceConnectedSync(string pid)
        {
            string resolution = GallaRo.DeviceResolutionMap.GetResolutionByPid(pid);

            // Must complete before the scans below, which enumerate the folders this call
            // prepares; the scan methods also create the folders if they are still missing.
            GallaRo.ResourceManager.EnsureResolutionReadySync(resolution, null);

            // --- 計算路徑 ---
            string _VideoPath_now = System.IO.Path.Combine(
                GallaRo.AppLocalPaths.ResourceFolder,
                resolution,
                "video"
            );

            string _ImagePath_now = System.IO.Path.Combine(
                GallaRo.AppLocalPaths.ResourceFolder,
                resolution,
                "image"
            );

            this.StartCreateEmptyVideoThumbnailList(_VideoPath_now, _LcdUIVideoCollection, _LcdUIVideoCache);
            this.StartCreateEmptyImageThumbnailList(_ImagePath_now, _LcdUIImageCollection, _LcdUIImageCache);                       
        }
        /// <summary>
        /// Same steps as OnDeviceConnectedSync, but awaits resource preparation. The two
        /// cache-filling calls still run synchronously on whichever context resumes after the
        /// await.
        /// </summary>
        public async Task OnDeviceConnectedAsync(string pid)
        {
            var resolution = GallaRo.DeviceResolutionMap
                .GetResolutionByPid(pid);

            await GallaRo.ResourceManager.EnsureResolutionReadyAsync(resolution, null);

            var _VideoPath_now = System.IO.Path.Combine(
                GallaRo.AppLocalPaths.ResourceFolder,
                resolution,
                "video"
            );

            var _ImagePath_now = System.IO.Path.Combine(
                GallaRo.AppLocalPaths.ResourceFolder,
                resolution,
                "image"
            );
            StartCreateEmptyVideoThumbnailList(_VideoPath_now, _LcdUIVideoCollection, _LcdUIVideoCache);
            StartCreateEmptyImageThumbnailList(_ImagePath_now, _LcdUIImageCollection, _LcdUIImageCache);
        }
        /// <summary>
        /// Deserializes one object of type T from a binary file. It returns null when the file does
        /// not exist, when Deserialize throws, or when the result is not a T. Exceptions from
        /// opening the file are not caught here. The FileStream is disposed on every path by the
        /// using block.
        /// </summary>
        public T FileRead<T>(string file) where T : class
        {
            if (!System.IO.File.Exists(file))
                return null;

            using (System.IO.FileStream fs = System.IO.File.OpenRead(file))
            {
                BinaryFormatter formatter = new BinaryFormatter();
                // The formatter's Binder is set to a RestrictedTypeBinder built from the assembly
                // that defines T, so type resolution during deserialization goes through that
                // binder.
                formatter.Binder = new AtlasLCDMain.RestrictedTypeBinder(typeof(T).Assembly);
                try
                {
                    return formatter.Deserialize(fs) as T;
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }
        /// <summary>
        /// Shuts the page's device activity down: it stops every created theme (StopAllTheme also
        /// clears the send queue and turns the OSD off), waits another 200 ms and then stops the
        /// messenger with code 113. The messenger object is kept rather than set to null.
        /// </summary>
        public void ExitControl()
        { 
            StopAllTheme(nCurrentStartTheme);
            if (messenger != null)
            {
                Thread.Sleep(200);
                messenger.SafeStop(113);
            }
        }
        /// <summary>
        /// Writes the PID and the config, log, video and image folder paths for this PID's
        /// resolution into the Main registry key. It does nothing when settingsManager is null,
        /// which happens only if LoadSettings has not run.
        /// </summary>
        void ProductRegSettings(string pid)
        {
            if (settingsManager != null)
            {
                var resource = GallaRo.DeviceResolutionMap.GetResolutionByPid(pid);
                var video = System.IO.Path.Combine(
                GallaRo.AppLocalPaths.ResourceFolder,
                    resource,
                    "Video"
                );

                var image = System.IO.Path.Combine(
                    GallaRo.AppLocalPaths.ResourceFolder,
                    resource,
                    "Image"
                );

                settingsManager.SetStringValue("Pid", pid);
                settingsManager.SetStringValue("Config", GallaRo.AppLocalPaths.ConfigFolder);
                settingsManager.SetStringValue("Log", GallaRo.AppLocalPaths.LogFolder);
                settingsManager.SetStringValue("VideoPath", video);
                settingsManager.SetStringValue("ImagePath", image);
            }
        }
        /// <summary>
        /// Creates the two registry managers once, then reads the startup theme, debug mode and
        /// total theme count from the Main key. Invalid values are clamped. For example, a stored
        /// LastStartLCDTheme of 9 becomes 1, and a TotalTheme of 3 becomes 7. Finally it records
        /// the product paths via ProductRegSettings.
        /// </summary>
        void LoadSettings()
        {
            if (settingsManagerMain == null)
            {
                settingsManagerMain = new GallaRo.GACommonRegSettingsManager(System.IO.Path.Combine("Software", GallaRo.OEMManager.Current.APP_NAME, strUSB_pid + "_LCD_Display"));
            }
            if (settingsManager == null)
            {
                settingsManager = new GallaRo.GACommonRegSettingsManager(System.IO.Path.Combine("Software", GallaRo.OEMManager.Current.APP_NAME, strUSB_pid + "_LCD_Display", "Main"));
            }
            // Load other
            if (settingsManager != null)
            {
                // The current working directory is written on every load, so the registry always
                // reflects where the process was last started from.
                string currentWorkingDirectory = Directory.GetCurrentDirectory();
                settingsManager.SetStringValue("WorkDirectory", currentWorkingDirectory);

                nCurrentStartTheme = settingsManager.GetDWordValue("LastStartLCDTheme") ?? 1;
                if (nCurrentStartTheme < 1 || nCurrentStartTheme > 7)
                {
                    nCurrentStartTheme = 1;
                }
                DebugMode = settingsManager.GetDWordValue("DebugMode") ?? 0;
                // With no TotalTheme value the count is 7, which shows the seven built-in themes;
                // only a stored value of 8–11 makes LoadDisplayTheme add the extra theme buttons.
                nTotalTheme = settingsManager.GetDWordValue("TotalTheme") ?? 7;
                if (nTotalTheme < 7)
                    nTotalTheme = 7;
            }
            ProductRegSettings(strUSB_pid);
            
        }

        public void StartMainTheme()
        {
        }

        /// <summary>
        /// Drops any frames still waiting in the messenger queue and, if the link is up, turns the
        /// device OSD off. ClearQueue is only called when the queue count is above zero.
        /// </summary>
        void CleanOSDFrame()
        {
            if (messenger != null)
            {
                if (messenger.GetQueueCount() > 0)
                {
                    messenger.ClearQueue();
                }
                if (messenger.Status())
                {
                    messenger.SendOSDState(false);
                }
            }

        }

        /// <summary>
        /// Stops every theme instance that has been created so far, whichever one is showing, then
        /// waits 200 ms and clears the OSD. It always runs on the UI thread: calls from other
        /// threads are marshalled with a blocking Dispatcher.Invoke, so the caller waits until all
        /// themes have stopped.
        /// </summary>
        void StopAllTheme(int nLast)
        {
            if (!this.Dispatcher.CheckAccess())  //檢查是否非UI thread
            {
                this.Dispatcher.Invoke(() =>
                {
                    StopAllTheme(nLast);
                });
                return;
            }
            if (DataThemeA != null)
            {
                DataThemeA.StopTheme();
            }
            if (albumValue != null)
            {
                albumValue.StopTheme();
            }
            if (clockValue != null)
            {
                clockValue.StopTheme();
            }
            if (calendarValue != null)
            {
                calendarValue.StopTheme();
            }
            if (memoValue != null)
            {
                memoValue.StopTheme();
            }
            if (controlValue != null)
            {
                controlValue.StopTheme();
            }
            if (webcamValue != null)
            {
                webcamValue.StopTheme();
            }
            if (weatherValue != null)
            {
                weatherValue.StopTheme();
            }
            if (rssValue != null)
            {
                rssValue.StopTheme();
            }

            // The 200 ms sleep runs on the UI thread after the themes' StopTheme calls and before
            // the queue is cleared, so the UI is blocked for that time on every theme change.
            Thread.Sleep(200);

            CleanOSDFrame();
        }

        /// <summary>
        /// Runs when the control is loaded. If it is not yet inside a window it returns early,
        /// leaving _brightnessUiReady false and the debounce timer null; in that state
        /// _BrightnessSlider_ValueChanged ignores every change.
        /// </summary>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            Window parentWindow = Window.GetWindow(this);

            if (parentWindow == null)
            {
                return;
            }
            // FindName on the slider template looks up its PART_Track. When the template is not
            // applied or has no such part, the result is null and the Thumb's DragCompleted hook
            // to SetBrightness is simply not attached.
            System.Windows.Controls.Primitives.Track track = _BrightnessSlider.Template.FindName("PART_Track", _BrightnessSlider) as Track;
            if (track != null)
            {
                track.Thumb.DragCompleted += new DragCompletedEventHandler(Thumb_DragCompleted);
            }
            InitBrightnessTimer();
            // Set last, after the timer exists, because _BrightnessSlider_ValueChanged uses
            // _brightnessApplyTimer without a null check once this flag is true.
            _brightnessUiReady = true;
        }
        /// <summary>
        /// Stops both demo timers, sets them to null so the next SELLANOR_DemoMode call builds
        /// fresh ones with new intervals, and removes the mouse-down handler registered when demo
        /// mode started.
        /// </summary>
        private void SELLANOR_DemoModeStop()
        {
            if (themeSwitchTimer != null) themeSwitchTimer.Stop();
            themeSwitchTimer = null;

            if (inactivityTimer != null) inactivityTimer.Stop();
            inactivityTimer = null;

            this.RemoveHandler(UIElement.MouseDownEvent, new RoutedEventHandler(UserActivityHandler));
            Console.WriteLine("SELLANOR_DemoMode:End...");
        }


        /// <summary>
        /// Starts automatic theme cycling. The timers are created only when null, so their
        /// intervals come from the first call after a stop; calling again while running keeps the
        /// old intervals. Only the switch timer starts here. The inactivity timer starts only after
        /// a mouse press, and the handler is registered with handledEventsToo set to true, so
        /// presses on child controls that already handled the event still count.
        /// </summary>
        private void SELLANOR_DemoMode(int SwitchPeriodMinutes, int InactivityPeriodMinutes)
        {
            Console.WriteLine($"SELLANOR_DemoMode({SwitchDemoCount},{InactivityPeriodMinutes})");
            // 初始化主要計時器（定時切換主題）
            if (themeSwitchTimer == null)
            {
                themeSwitchTimer = new System.Windows.Threading.DispatcherTimer();
                themeSwitchTimer.Interval = TimeSpan.FromMinutes(SwitchPeriodMinutes);
                themeSwitchTimer.Tick += ThemeSwitchTimer_Tick;
            }
            // 初始化輔助計時器（監測使用者操作）
            if (inactivityTimer == null)
            {
                inactivityTimer = new System.Windows.Threading.DispatcherTimer();
                inactivityTimer.Interval = TimeSpan.FromMinutes(InactivityPeriodMinutes);
                inactivityTimer.Tick += InactivityTimer_Tick;
            }
            // Each call to this method adds another registration of UserActivityHandler, so
            // calling it twice without SELLANOR_DemoModeStop in between makes each mouse press run
            // the handler twice.
            themeSwitchTimer.Start();
            // 註冊用戶活動事件（滑鼠按下）
            this.AddHandler(UIElement.MouseDownEvent, new RoutedEventHandler(UserActivityHandler), true);
            Console.WriteLine("SELLANOR_DemoMode:Start...");
        }
        // 主要計時器的事件處理
        private void ThemeSwitchTimer_Tick(object? sender, EventArgs e)
        {
            // 定時切換主題的邏輯
            nCurrentStartTheme = (nCurrentStartTheme % themeCount) + 1;  //8 themes  1~8
            // After the ID advances with wrap-around (with themeCount 8: 7 becomes 8, and 8
            // becomes 1), the previous theme is stopped and the next one started with bUpdateReg
            // false. As a result, demo switching never changes the saved startup theme but does
            // move the selection in the theme panel.
            StopAllTheme(nCurrentStartTheme);
            SwitchTheme(nCurrentStartTheme, false);
            Console.WriteLine($"SELLANOR_DemoMode:ThemeSwitchTimer_Tick({SwitchDemoCount}) : switch Theme({nCurrentStartTheme})");
            SwitchDemoCount++;
        }
        // 輔助計時器的事件處理
        private void InactivityTimer_Tick(object sender, EventArgs e)
        {
            // 10 分鐘無操作後的邏輯
            inactivityTimer.Stop();
            // Fires once after a full inactivity period with no mouse press; it stops itself so it
            // does not repeat, and restarts the switch timer, which then waits one full switch
            // period before the next change.
            themeSwitchTimer.Start(); // 重新啟動主要計時器
            Console.WriteLine($"SELLANOR_DemoMode:{InactivityPeriodMinutes}分鐘無操作後，重新啟動主題切換定時器");
        }
        // 用戶操作的事件處理
        private void UserActivityHandler(object sender, RoutedEventArgs e)
        {
            // 暫停主要計時器，重新啟動輔助計時器
            themeSwitchTimer.Stop();
            // Each mouse press pauses theme switching and restarts the inactivity countdown from
            // zero. With the default 10 minutes, a press at minute 0 and another at minute 7
            // delays resumption until minute 17.
            inactivityTimer.Stop();
            inactivityTimer.Start(); // 重新啟動輔助計時器
            Console.WriteLine("SELLANOR_DemoMode:有使用者操作時，暫停主題切換定時器，重新啟動無操作定時器");
        }
        /// <summary>
        /// Stops both timers but keeps them and the mouse handler in place, so a later Start on
        /// either timer resumes demo behaviour without calling SELLANOR_DemoMode again.
        /// </summary>
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            if (themeSwitchTimer != null)
                themeSwitchTimer.Stop();
            if (inactivityTimer != null)
                inactivityTimer.Stop();
        }
        /// <summary>
        /// Queries WMI's Win32_SerialPort class and returns the DeviceID of the first port whose
        /// PNPDeviceID contains both "VID_" + vid and "PID_" + pid. The match is a case-sensitive
        /// substring test. It returns null when no port matches, and startConnect then falls back
        /// to HID.
        /// </summary>
        public static string? FindComPortByVidPid(string vid, string pid)
        {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_SerialPort"))
            {
                foreach (ManagementObject port in searcher.Get())
                {
                    string deviceId = (string)port.GetPropertyValue("DeviceID");  // 例如 "COM3"
                    string pnpId = (string)port.GetPropertyValue("PNPDeviceID");  // 包含 VID 和 PID

                    // 檢查 VID 和 PID
                    if (pnpId.Contains("VID_" + vid) && pnpId.Contains("PID_" + pid))
                    {
                        return deviceId; // 返回 COM 資訊
                    }
                }
            }
            return null; // 如果沒有找到對應的 COM 接口
        }
        /// <summary>
        /// Checks the first DisplayMode in the theme panel whose Tag, as a string, equals tagValue.
        /// Tags are stored as ints, so theme 3 matches "3". Nothing changes when no button matches.
        /// </summary>
        public void SelectDisplayThemeByTag(string tagValue)
        {
            foreach (var child in displayThemePanel.Children)
            {
                if (child is DisplayMode dm && dm.Tag?.ToString() == tagValue)
                {
                    dm.IsChecked = true;
                    break;
                }
            }
        }
        /// <summary>
        /// Shows and starts the theme with the given ID; the caller is expected to have stopped the
        /// previous theme. When bUpdateReg is true (a user click), the ID is saved as the startup
        /// theme and the panel is left alone, since the user already selected the button. When
        /// false (startup, demo, resume), the panel selection is moved to match instead.
        /// </summary>
        private void SwitchTheme(int nThemeID, bool bUpdateReg = false)
        {
            nCurrentStartTheme = nThemeID;

            if (settingsManager != null)
            {
                if (bUpdateReg)
                {
                    settingsManager.SetDWordValue("LastStartLCDTheme", nCurrentStartTheme);
                }
            }
            if(bUpdateReg == false)
            {
                SelectDisplayThemeByTag(nThemeID.ToString());
            }

            switch (nThemeID)
            {
                // IDs 1, 2 and 3 share the single DataThemeA instance and differ only in the
                // layout number passed to StartTheme, so switching among them reuses one control.
                case THEME_ID01:
                    if (DataThemeA == null)
                        DataThemeA = new DataTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    contentControl.Content = DataThemeA;
                    DataThemeA.StartTheme(messenger, 1);
                    break;
                case THEME_ID02:
                    if (DataThemeA == null)
                        DataThemeA = new DataTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    contentControl.Content = DataThemeA;
                    DataThemeA.StartTheme(messenger, 2);
                    break;
                case THEME_ID03:
                    if (DataThemeA == null)
                        DataThemeA = new DataTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    contentControl.Content = DataThemeA;
                    DataThemeA.StartTheme(messenger, 3);
                    break;
                case THEME_ID04:
                    if (clockValue == null)
                        clockValue = new ClockTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    contentControl.Content = clockValue;
                    clockValue.StartTheme(messenger);
                    break;
                case THEME_ID05:
                    if (calendarValue == null)
                        calendarValue = new CalendarTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    contentControl.Content = calendarValue;
                    calendarValue.StartTheme(messenger);
                    break;
                case THEME_ID06:
                    if (albumValue == null)
                        albumValue = new AlbumTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    contentControl.Content = albumValue;
                    albumValue.StartTheme(messenger);
                    break; 
                case THEME_ID07:
                    if (memoValue == null)
                        memoValue = new MemoTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    contentControl.Content = memoValue;
                    memoValue.StartTheme(messenger);
                    break;
                case THEME_ID08:
                    if (weatherValue == null)
                        weatherValue = new WeatherTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    contentControl.Content = weatherValue;
                    weatherValue.StartTheme(messenger);
                    break;
                case THEME_ID09:
                    if (rssValue == null)
                        rssValue = new RSSTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    contentControl.Content = rssValue;
                    rssValue.StartTheme(messenger);
                    break;
                case THEME_ID10:
                    if (controlValue == null)
                        controlValue = new AdvSetupTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    contentControl.Content = controlValue;
                    controlValue.StartTheme(messenger);
                    break;
                case THEME_ID11:
                    if (webcamValue == null)
                        webcamValue = new WebCamTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    contentControl.Content = webcamValue;
                    webcamValue.StartTheme(messenger);
                    break;
                // Any unknown ID falls back to theme 1 and saves 1 as the startup theme, whatever
                // bUpdateReg says. For example, SwitchTheme(12, false) shows the one-block data
                // theme and writes LastStartLCDTheme = 1.
                default         : // other
                    if (DataThemeA == null)
                        DataThemeA = new DataTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    contentControl.Content = DataThemeA;
                    DataThemeA.StartTheme(messenger, 1);
                    nCurrentStartTheme = THEME_ID01;
                    settingsManager.SetDWordValue("LastStartLCDTheme", nCurrentStartTheme);
                    break;
            }
            // After every theme start on a live link, resume, time stamp and connection messages
            // are sent again. These are the same messages startConnect sends after opening the
            // port.
            if (messenger != null && messenger.Status())
            {

                messenger.SendPowerState(PowerState.pw_resume, false);
                messenger.SendTimeStamp(0, true);
                messenger.SendConn(0);    
            }
        }
        /// <summary>
        /// Reads the theme ID from the clicked frame's Tag, stops the running theme and switches
        /// with bUpdateReg true, so the choice becomes the startup theme. Tag must convert to an
        /// int, or Convert.ToInt32 throws.
        /// </summary>
        private void ThemeOptions_Border_MouseDown(object sender, MouseButtonEventArgs e)
        {
            int nThemeID = Convert.ToInt32((sender as RadioButtonLCDFrame).Tag);
            StopAllTheme(nCurrentStartTheme);
            SwitchTheme(nThemeID, true);
        }
        private void RadioButtonLCDFrame_Click(object sender, RoutedEventArgs e)
        {
            int nThemeID = Convert.ToInt32((sender as DisplayMode).Tag);
            StopAllTheme(nCurrentStartTheme);
            SwitchTheme(nThemeID, true);
        }
        /// <summary>
        /// Adds a theme button from a ready-made Geometry icon, with font size 36 and the Poppins
        /// Medium font from the application's resources. Its Tag carries the theme ID that the
        /// click handler and SelectDisplayThemeByTag later read.
        /// </summary>
        private void AddDisplayMode(int tag, string note, System.Windows.Media.Geometry svgDataIcon)
        {
            DisplayMode mode = new DisplayMode
            {
                Note = note,
                SVGDataIcon = svgDataIcon,
                EfTy = 0,
                StrokeThickness1 = 0.1,
                Margin = new Thickness(0, 0, 10, 0),
                Tag = tag
            };
            mode.FontSize = 36;
            mode.FontFamily = new System.Windows.Media.FontFamily("pack://application:,,,/Fonts/Poppins/#Poppins Medium");

            mode.Click += RadioButtonLCDFrame_Click;
            displayThemePanel.Children.Add(mode);
        }
        /// <summary>
        /// Same as the Geometry overload, but looks the icon up by resource key with
        /// Application.FindResource, which throws if the key does not exist. It keeps the default
        /// font settings.
        /// </summary>
        private void AddDisplayMode(int tag, string note, string strSvgDataIcon)
        {
            DisplayMode mode = new DisplayMode
            {
                Note = note,
                SVGDataIcon = System.Windows.Application.Current.FindResource(strSvgDataIcon) as System.Windows.Media.Geometry,
                EfTy=0,
                StrokeThickness1=0.1,
                Margin = new Thickness(0, 0, 10, 0)
            };
        
            mode.Tag = tag;
            mode.Click += RadioButtonLCDFrame_Click;
            displayThemePanel.Children.Add(mode);
        }
        /// <summary>
        /// Removes only the first DisplayMode whose Tag converts to the given ID; nothing happens
        /// when none matches.
        /// </summary>
        private void RemoveDisplayMode(int tag)
        {
            DisplayMode modeToRemove = displayThemePanel.Children
                .OfType<DisplayMode>()
                .FirstOrDefault(dm => Convert.ToInt32(dm.Tag) == tag);

            if (modeToRemove != null)
            {
                displayThemePanel.Children.Remove(modeToRemove);
            }
        }
        /// <summary>
        /// The buttons are copied to a list first because removing children while enumerating the
        /// panel's live collection would invalidate the enumeration. Non-DisplayMode children of
        /// the panel are kept.
        /// </summary>
        private void ClearDisplayModes()
        {
            var displayModes = displayThemePanel.Children.OfType<DisplayMode>().ToList();
            foreach (var mode in displayModes)
            {
                displayThemePanel.Children.Remove(mode);
            }
        }
        /// <summary>
        /// Rebuilds the theme buttons from scratch in ID order. Since LoadSettings keeps
        /// nTotalTheme at 7 or more, the seven built-in themes always appear; a value of 9, for
        /// example, also adds Weather and RSS.
        /// </summary>
        public void LoadDisplayTheme()
        {
            ClearDisplayModes();

            var languageResource = Application.Current.Resources;
            string? GetLocalizedString(string key) => languageResource[key] as string;

            // The built-in labels come from the current language resources by key; a missing key
            // yields null here, which is passed on as the button note.
            if (nTotalTheme > 0)
                AddDisplayMode(THEME_ID01, GetLocalizedString("StrLcdOneBlock")!, "SVG-Block_1");

            if (nTotalTheme > 1)
                AddDisplayMode(THEME_ID02, GetLocalizedString("StrLcdTwoBlock")!, "SVG-Block_2");

            if (nTotalTheme > 2)
                AddDisplayMode(THEME_ID03, GetLocalizedString("StrLcdThreeBlock")!, "SVG-Block_3");

            if (nTotalTheme > 3)
                AddDisplayMode(THEME_ID04, GetLocalizedString("StrLcdClock")!, "SVG-Clock");

            if (nTotalTheme > 4)
                AddDisplayMode(THEME_ID05, GetLocalizedString("StrLcdCalendar")!, "SVG-Calendar");

            if (nTotalTheme > 5)
                AddDisplayMode(THEME_ID06, GetLocalizedString("StrLcdGallery")!, "SVG-Image");

            if (nTotalTheme > 6)
                AddDisplayMode(THEME_ID07, GetLocalizedString("StrLcdNote")!, "SVG-Note");

            // Themes 8 to 11 use fixed English labels instead of language resources, so they do
            // not follow ChangeLanguage.
            if (nTotalTheme > 7)
                AddDisplayMode(THEME_ID08, "Weather", "SVG-Note");

            if (nTotalTheme > 8)
                AddDisplayMode(THEME_ID09, "RSS", "SVG-Note");

            if (nTotalTheme > 9)
                AddDisplayMode(THEME_ID10, "Advanced", "SVG-Gear");
            if (nTotalTheme > 10)
                AddDisplayMode(THEME_ID11, "WebCam", "SVG-Lens");    
        }
        /// <summary>
        /// Startup sequence. Settings must be loaded before the buttons are built (nTotalTheme) and
        /// before the theme is chosen (nCurrentStartTheme). The connection must be opened before
        /// the theme objects are created, because each constructor captures the current messenger.
        /// After LoadSettings' clamp, only IDs 1–7 reach this switch, so its default branch is not
        /// hit from startup.
        /// </summary>
        public void LoadFirst()
        {
            LoadSettings();
            LoadDisplayTheme();
            startConnect();

            switch (nCurrentStartTheme)
            {
                case THEME_ID01: // first page load
                    if (DataThemeA == null)
                        DataThemeA = new DataTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    break;
                case THEME_ID02: // first page load
                    if (DataThemeA == null)
                        DataThemeA = new DataTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    break;
                case THEME_ID03: // first page load
                    if (DataThemeA == null)
                        DataThemeA = new DataTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    break;
                case THEME_ID04:
                    if (clockValue == null)
                        clockValue = new ClockTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    break;
                case THEME_ID05: // Calendar theme  
                    if (calendarValue == null)
                        calendarValue = new CalendarTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    break;
                case THEME_ID06: // Album theme  
                    if (albumValue == null)
                        albumValue = new AlbumTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    break;
                case THEME_ID07:
                    if (memoValue == null)
                        memoValue = new MemoTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    break;
                case THEME_ID08:
                    if (weatherValue == null)
                        weatherValue = new WeatherTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    break;
                case THEME_ID09:
                    if (rssValue == null)
                        rssValue = new RSSTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    break;
                case THEME_ID10:
                    if (controlValue == null)
                        controlValue = new AdvSetupTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    break;
                case THEME_ID11:
                    if (webcamValue == null)
                        webcamValue = new WebCamTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    break;
                default:
                    nCurrentStartTheme = THEME_ID01;
                    if (DataThemeA == null)
                        DataThemeA = new DataTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    settingsManager.SetDWordValue("LastStartLCDTheme", nCurrentStartTheme);
                    break;
            }

            // SwitchTheme then shows the pre-created instance, finds it non-null and only starts
            // it, and checks the matching button because bUpdateReg is false.
            bFirstRun = false;
            SwitchTheme(nCurrentStartTheme, false);
        }
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
        }
        /// <summary>
        /// Tears down the messenger. It stops it with code 113 only if it reports a live link,
        /// disposes it when the object implements IDisposable, and logs any exception. The finally
        /// block clears the field in every case, so the next startConnect builds a new messenger
        /// and transport.
        /// </summary>
        void destroyConnect()
        {
            if (messenger == null)
            {
                return;
            }
            try
            {
                if (messenger.Status())
                {
                    messenger.SafeStop(113);
                }
                if (messenger is IDisposable d)
                    d.Dispose();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"destroyConnect error: {ex.Message}");
            }
            finally
            {
                messenger = null;
            }
        }
        #region communication
        /// <summary>
        /// Opens or reopens the device link and returns true when it is running. A serial port
        /// matching the VID/PID is preferred (115200 baud); otherwise the numeric VID/PID go to
        /// HidTransport. An existing messenger keeps the transport it was built with, so a
        /// messenger created for HID stays HID even if a port appears later. Only a brand-new
        /// messenger also gets SendTimerOut and a DataReceived subscription.
        /// </summary>
        private bool startConnect(string? strCOM = null)
        {
            if (strCOM == null)
            {
                strCOM = FindComPortByVidPid(strUSB_vid, strUSB_pid);
            }

            if (strCOM != null)// serial device
            {
                this.Dispatcher.Invoke(() => {
                });
        
                if (messenger == null)
                {
                    // DataReceived is subscribed only when the messenger is created, so restarting
                    // an existing one keeps a single subscription.
                    messenger = new SerialMessenger(new SerialTransport(strCOM, 115200, false), 1024);
                    messenger.DataReceived += Messenger_DataReceived;
                    messenger.Start();

                    if (messenger.Status())
                    {
                        messenger.SendPowerState(PowerState.pw_resume, false);
                        messenger.SendTimeStamp(0,true);
                        messenger.SendConn(0);
                        messenger.SendTimerOut(0, false);
                        return true;
                    }
                }
                else
                {
                    // A messenger that is already running is stopped with code 113 and restarted,
                    // and the branch returns true even if the restart does not come up. A stopped
                    // messenger is only started and returns true only when Status then reports a
                    // live link.
                    if (messenger.Status())
                    {

                        messenger.SafeStop(113);
                        messenger.Start();
                        if (messenger.Status())
                        {
                            messenger.SendPowerState(PowerState.pw_resume, false);
                            messenger.SendTimeStamp(0,true);
                            messenger.SendConn(0);
                            return true;
                        }
                        return true;
                    }
                    else
                    {

                        messenger.Start();
                        if (messenger.Status())
                        {
                            messenger.SendPowerState(PowerState.pw_resume, false);
                            messenger.SendTimeStamp(0,true);
                            messenger.SendConn(0);
                            return true;
                        }
                    }
                }
            }
            else
            {
                this.Dispatcher.Invoke(() => {
                });

                if (messenger == null)
                {
                    // The HID branch repeats the serial logic step for step: create and subscribe
                    // once, or restart or start the existing messenger, and send the same resume,
                    // time stamp and connection messages when the link comes up.
                    messenger = new SerialMessenger(new HidTransport(hexUSB_vid, hexUSB_pid, 1025), 1024);
                    messenger.DataReceived += Messenger_DataReceived;
                    messenger.Start();
                    if (messenger.Status())
                    {
                        messenger.SendPowerState(PowerState.pw_resume, false);
                        messenger.SendTimeStamp(0,true);
                        messenger.SendConn(0);
                        messenger.SendTimerOut(0, false);
                        return true;
                    }
                }
                else
                {
                    if (messenger.Status())
                    {
                        messenger.SafeStop(113);
                        messenger.Start();
                        if (messenger.Status())
                        {
                            messenger.SendPowerState(PowerState.pw_resume, false);
                            messenger.SendTimeStamp(0,true);
                            messenger.SendConn(0);
                            return true;
                        }
                        return true;
                    }
                    else
                    {
                        messenger.Start();
                        if (messenger.Status())
                        {
                            messenger.SendPowerState(PowerState.pw_resume, false);
                            messenger.SendTimeStamp(0,true);
                            messenger.SendConn(0);
                            return true;
                        }
                    }
                }
            }
            // Reached only when a new messenger, or a previously stopped one, fails to come up.
            return false;
        }
        /// <summary>
        /// Returns the first balanced {...} block in the text by counting braces. For example, "ok
        /// {\"a\":{\"b\":1}} tail" yields {"a":{"b":1}}. Returns null when no opening brace is ever
        /// closed back to depth zero. Braces inside JSON string values are counted like any other.
        /// </summary>
        private static string ExtractFirstJsonObject(string input)
        {
            int braceCount = 0, startIndex = -1;
            for (int i = 0; i < input.Length; i++)
            {
                if (input[i] == '{')
                {
                    if (braceCount == 0) startIndex = i;
                    braceCount++;
                }
                else if (input[i] == '}')
                {
                    braceCount--;
                    if (braceCount == 0 && startIndex >= 0)
                    {
                        return input.Substring(startIndex, i - startIndex + 1);
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Called by the messenger for every status code or reply, likely off the UI thread. Every
        /// theme instance created so far, except the advanced-setup one, gets the raw callback
        /// first, synchronously on the calling thread. The page's own reaction is then queued on
        /// the UI thread with BeginInvoke, so this method returns without waiting for it.
        /// </summary>
        void Messenger_DataReceived(int returncode, long nQueueSN, string ReceivedMessage)
        {
            if (DebugMode == 0xFF00)
            {
                Console.WriteLine($"SELLANOR: Messenger_DataReceived returncode {returncode} nQueueSN {nQueueSN} ReceivedMessage {ReceivedMessage}");
            }
   
            // Forwarding does not depend on which theme is showing: a theme created earlier and
            // then switched away from still receives every message.
            if (DataThemeA != null)
            {
                DataThemeA.Messenger_DataReceived(returncode, nQueueSN, ReceivedMessage);
            }
            if (clockValue != null)
            {
                clockValue.Messenger_DataReceived(returncode, nQueueSN, ReceivedMessage);
            }
            if (calendarValue != null)
            {
                calendarValue.Messenger_DataReceived(returncode, nQueueSN, ReceivedMessage);
            }
            if (albumValue != null)
            {
                albumValue.Messenger_DataReceived(returncode, nQueueSN, ReceivedMessage);
            }
            if (memoValue != null)
            {
                memoValue.Messenger_DataReceived(returncode, nQueueSN, ReceivedMessage);
            }
            if (webcamValue != null)
            {
                webcamValue.Messenger_DataReceived(returncode, nQueueSN, ReceivedMessage);
            }
            if (weatherValue != null)
            {
                weatherValue.Messenger_DataReceived(returncode, nQueueSN, ReceivedMessage);
            }
            if (rssValue != null)
            {
                rssValue.Messenger_DataReceived(returncode, nQueueSN, ReceivedMessage); 
            }

            // Everything in this lambda touches WPF controls, so it must run on the Dispatcher;
            // the messenger thread continues immediately.
            _ = this.Dispatcher.BeginInvoke(new Action(() => {

                switch (returncode)
                {
                    // Code 100 marks the device as connected and clears the retry count, and 101
                    // marks it disconnected. Only these two codes change bDeviceConnected.
                    case 100:
                        {
                            nTryCount = 0;
                            bDeviceConnected = true;                    
                        }
                        break;
                    case 101:
                        {
                            bDeviceConnected = false;
                        }
                        break;
                    // Codes 102–104 count as failed attempts. On the 37th in a row without a 100
                    // or 201 in between, the messenger is stopped with code 101.
                    case 102:
                    case 103:
                    case 104:
                        {
                            nTryCount++;
                            if (nTryCount > 36 && messenger != null)
                            {
                                messenger.SafeStop(101);
                            }
                        }
                        break;
                    // Code 201 carries firmware info as JSON that may be surrounded by other text.
                    // The message must contain "version"; the first {...} block is cut out and
                    // deserialized into MyFWInfoData. Each field read as -1 counts as not reported
                    // and is not written to the registry, for the fields checked below.
                    case 201: // Version information
                        {
                            nTryCount = 0;
                            if (ReceivedMessage.Contains("version") == true)
                            {
                                Console.WriteLine(ReceivedMessage);
                                string cleanedInput = ExtractFirstJsonObject(ReceivedMessage);

                                // A message with no complete JSON block yields null here, and the
                                // whole update below is then skipped.
                                MyFWInfoData myFWInfoData = cleanedInput == null ? null : JsonConvert.DeserializeObject<MyFWInfoData>(cleanedInput);
                                if (myFWInfoData != null)
                                {
                                    var Brightness = myFWInfoData.Brightness;
                                    var Degree = myFWInfoData.Degree;
                                    var Mode = myFWInfoData.Mode;
                                    var OsdState = myFWInfoData.OsdState;
                                    var OS = myFWInfoData.OS;
                                    var ProductId = myFWInfoData.ProductId;
                                    var Space = myFWInfoData.Space;
                                    var Logo = myFWInfoData.Logo;
                                    var Timeout = myFWInfoData.Timeout;

                                   // Space Brightness Degree ModeSetting HWTimePOS Logo/StartupScreenMode Timeout SNText APVerText FWVerText HWVerText 

                                    float FreeSpaceMB=0;
                                    // Space is written raw to "HD Space"; FreeSpaceMB divides by
                                    // 1024, so 2048 would give 2.0.
                                    if (Space != -1)
                                    {
                                        FreeSpaceMB = Space / 1024.0f;
                                        settingsManager.SetDWordValue("HD Space", Space);
                                    }
                                  
                                    int prevBrightness;
                                    if (Brightness != -1)
                                    {
                                        prevBrightness = Brightness;
                                        settingsManager.SetDWordValue("Brightness", prevBrightness);
                                        _BrightnessSlider.Value = prevBrightness;
                                        _BrightnessValue.Text = prevBrightness.ToString() + "%";
                                        BrightnessSliderValue = prevBrightness;
                                    }

                                    if(Logo != -1)
                                    {
                                        int prevLogo = Logo;
                                        settingsManager.SetDWordValue("Logo", prevLogo);
                                    }
                                    // StartupScreenMode is taken from Logo even when it is -1;
                                    // only 1 (default) and 2 (custom) check a radio button, so
                                    // other values leave the current selection unchanged.
                                    StartupScreenMode = Logo;
                                    switch (StartupScreenMode)
                                    {
                                        case 1: //Default
                                            {
                                                if (StartupScreen_Default.IsChecked != true)
                                                    StartupScreen_Default.IsChecked = true;
                                            }
                                            break;
                                        case 2: // Custom
                                            {
                                                if (StartupScreen_Custom.IsChecked != true)
                                                    StartupScreen_Custom.IsChecked = true;
                                            }
                                            break;
                                        default:
                                            break;
                                    }
                                    if (Logo != -1)
                                    {
                                        int prevTimeout = Timeout;
                                        settingsManager.SetDWordValue("Timeout", prevTimeout);
                                    }

                                    // Degrees 0, 90, 180 and 270 check the matching radio button.
                                    // Any other value checks the 0° button and resets
                                    // RotateDirValue to 0, while the raw Degree is still saved to
                                    // the registry below.
                                    RotateDirValue = Degree;
                                    switch (Degree)
                                    {
                                        case 0:
                                            {
                                                if (radioDegree1.IsChecked != true)
                                                    radioDegree1.IsChecked = true;
                                            }
                                            break;
                                        case 90:
                                            {
                                                if (radioDegree2.IsChecked != true)
                                                    radioDegree2.IsChecked = true;
                                            }
                                            break;
                                        case 180:
                                            {
                                                if (radioDegree3.IsChecked != true)
                                                    radioDegree3.IsChecked = true;
                                            }
                                            break;
                                        case 270:
                                            {
                                                if (radioDegree4.IsChecked != true)
                                                    radioDegree4.IsChecked = true;
                                            }
                                            break;
                                        default:
                                            {
                                                if (radioDegree1.IsChecked != true)
                                                    radioDegree1.IsChecked = true;
                                                RotateDirValue = 0;
                                            }
                                            break;
                                    }
                                    // Pushes the brightness and rotation just received to every
                                    // created theme through their message handlers.
                                    SetBrightnessRotate();

                                    settingsManager.SetDWordValue("Degree", Degree);
                                    settingsManager.SetDWordValue("Mode", Mode);
                                    ModeSetting = Mode;
                                    // The time position is the low four bits of Mode. For example,
                                    // Mode 0x12 gives position 2 and checks HWTimePosB. Values
                                    // 4–15 match no case and leave the radio buttons unchanged.
                                    HWTimePOS = ModeSetting & 0x0F;
                                    Console.WriteLine($"SELLANOR: Messenger_DataReceived() :Mode:{ModeSetting} , TimePOS: {HWTimePOS}");
                                    switch (HWTimePOS)
                                    {
                                        case 0x00: // Off
                                            {
                                                if (HWTimePosOFF.IsChecked != true)
                                                    HWTimePosOFF.IsChecked = true;
                                            }
                                            break;
                                        case 0x01: // Time Position A
                                            {
                                                if (HWTimePosA.IsChecked != true)
                                                    HWTimePosA.IsChecked = true;
                                            }
                                            break;
                                        case 0x02: // Time Position B
                                            {
                                                if (HWTimePosB.IsChecked != true)
                                                    HWTimePosB.IsChecked = true;
                                            }
                                            break;
                                        case 0x03: // Time Position C
                                            {
                                                if (HWTimePosC.IsChecked != true)
                                                    HWTimePosC.IsChecked = true;
                                            }
                                            break;
                                        default:
                                            break;
                                    }
                                    // SN falls back to "Unknown" and is saved even when the
                                    // firmware sent no serial number; the SN text box is only
                                    // updated inside the version block below.
                                    var prevSN = myFWInfoData.SN ?? "Unknown";
                                    settingsManager.SetStringValue("SN", prevSN);
                                   
                               
                                    if (myFWInfoData.Version != null)
                                    {
                                        var prevAPVer = myFWInfoData.Version.App ?? "Unknown";
                                        var prevFWVer = myFWInfoData.Version.Firmware ?? "Unknown";
                                        var prevHWVer = myFWInfoData.Version.Hardware ?? "Unknown";

                                        // The app version is stored without its leading 'V'
                                        // characters, so "V1.0.12" becomes "1.0.12" in
                                        // strFWVersion_AP.
                                        strFWVersion_AP = prevAPVer.TrimStart('V');

                                        settingsManager.SetStringValue("AP Version", prevAPVer);
                                        settingsManager.SetStringValue("F/W Version", prevFWVer);
                                        settingsManager.SetStringValue("H/W Version", prevHWVer);

                                        APVerText.Text = prevAPVer;
                                        FWVerText.Text = prevFWVer;
                                        HWVerText.Text = prevHWVer;
                                        SNText.Text = prevSN;

                                        if (messenger != null && messenger.Status())
                                        {
                                            // When IsVersionBefore reports the app version as
                                            // earlier than V1.0.10, the messenger is switched to
                                            // its old protocol; otherwise the new one. This is
                                            // decided only while the link is up.
                                            if (GACommanFun.IsVersionBefore(prevAPVer, "V1.0.10"))
                                            {
                                                messenger.bUseOldProtocol = true;   //.v2 控制器造成需要判斷是否使用舊協定
                                            }
                                            else
                                            {
                                                messenger.bUseOldProtocol = false;
                                            }
                                        }
                                    }
                                    var Attribute = myFWInfoData.Attribute;
                                 }
                            }

                        }
                        break;

                    // On this code the page turns real-time display mode off and on again, with a
                    // 100 ms pause. The pause runs on the UI thread, since this whole switch is
                    // dispatched there.
                    case 1102: //ER_CAPTURE_FAIL
                        {

                            if (messenger != null)
                            {
                                if (messenger.Status())
                                {
                                    lCurrentQueueSN = messenger.RealTimeDisplayMode(false);
                                    Thread.Sleep(100);
                                    lCurrentQueueSN = messenger.RealTimeDisplayMode(true);
                                }
                            }

                        }
                        break;
                    default:
                        break;
                }
            }), null);
        }
        #endregion

        public void Open_Warning_MessageBox()
        {
            
        }
        public void Close_Warning_MessageBox()
        {
            
        }
        /// <summary>
        /// Shows the overlay and exactly one panel chosen by i: 1 brightness (and focuses its
        /// slider), 2 rotation, 3 waiting box, 5 advanced, 6 video cropping. For example, i = 3
        /// shows the overlay with only the waiting box. i = 4 hides every panel and collapses the
        /// overlay itself.
        /// </summary>
        public void Open_Brightness_Rotation_Waiting(int i = 1)
        {
            ViewWindow.Visibility = Visibility.Visible;
            _Brightness.Visibility = (i == 1) ? Visibility.Visible : Visibility.Hidden;
            _Rotation.Visibility = (i == 2) ? Visibility.Visible : Visibility.Hidden;
            _WaitingBox.Visibility = (i == 3) ? Visibility.Visible : Visibility.Hidden;
            if (i == 1)
            {
                _BrightnessSlider.Focus();
                Keyboard.Focus(_BrightnessSlider);
            }
            // For i = 4 the overlay and waiting box are collapsed, not hidden, so they take no
            // layout space; every panel compared against 4 has already been set to hidden.
            if (i == 4)
            {
                ViewWindow.Visibility = Visibility.Collapsed;
                _WaitingBox.Visibility = Visibility.Collapsed;
            }
            _Advance.Visibility = (i == 5) ? Visibility.Visible : Visibility.Hidden;
            VideoCropping.Visibility = (i == 6) ? Visibility.Visible : Visibility.Hidden;
            
        }
        /// <summary>
        /// Hides the overlay and pushes the current slider value and rotation to all created
        /// themes; it sends nothing to the device itself.
        /// </summary>
        public void Close_Brightness_Rotation()
        {
            ViewWindow.Visibility = Visibility.Hidden; 

            SetBrightnessRotate();
        }

        private void _BrightnessSlider_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            SetBrightness();
        }

        int BrightnessSliderValue;
        int RotateDirValue = 0;
        /// <summary>
        /// Sends the slider brightness and the current rotation to each created theme (except the
        /// advanced-setup one) by calling its message handler with local codes 1000 and 2000. For
        /// example, a slider at 75 and rotation 90 send "75" with code 1000 and "90" with code
        /// 2000.
        /// </summary>
        public void SetBrightnessRotate()
        {

            BrightnessSliderValue = (int)_BrightnessSlider.Value;

            if (DataThemeA != null)
            {
                // The sequence number 0 passed with these local codes is not one returned by the
                // messenger.
                DataThemeA.Messenger_DataReceived(1000, 0, BrightnessSliderValue.ToString());
                DataThemeA.Messenger_DataReceived(2000, 0, RotateDirValue.ToString());
            }
            if (clockValue != null)
            {
                clockValue.Messenger_DataReceived(1000, 0, BrightnessSliderValue.ToString());
                clockValue.Messenger_DataReceived(2000, 0, RotateDirValue.ToString());
            }
            if (calendarValue != null)
            {
                calendarValue.Messenger_DataReceived(1000, 0, BrightnessSliderValue.ToString());
                calendarValue.Messenger_DataReceived(2000, 0, RotateDirValue.ToString());
            }
            if (albumValue != null)
            {
                albumValue.Messenger_DataReceived(1000, 0, BrightnessSliderValue.ToString());
                albumValue.Messenger_DataReceived(2000, 0, RotateDirValue.ToString());
            }
            if (memoValue != null)
            {
                memoValue.Messenger_DataReceived(1000, 0, BrightnessSliderValue.ToString());
                memoValue.Messenger_DataReceived(2000, 0, RotateDirValue.ToString());
            }
            if (webcamValue != null)
            {
                webcamValue.Messenger_DataReceived(1000, 0, BrightnessSliderValue.ToString());
                webcamValue.Messenger_DataReceived(2000, 0, RotateDirValue.ToString());
            }
            if (weatherValue != null)
            {
                weatherValue.Messenger_DataReceived(1000, 0, BrightnessSliderValue.ToString());
                weatherValue.Messenger_DataReceived(2000, 0, RotateDirValue.ToString());
            }
            if (rssValue != null)
            {
                rssValue.Messenger_DataReceived(1000, 0, BrightnessSliderValue.ToString());
                rssValue.Messenger_DataReceived(2000, 0, RotateDirValue.ToString());
            }

        }

        private void ViewWindow_MouseDownBrightness_Rotation(object sender, MouseButtonEventArgs e)
        {
            Close_Brightness_Rotation();
        }




        #region Brightness_Rotation



        /// <summary>
        /// Moves the slider and label without contacting the device directly; any send happens
        /// through the slider's own handlers.
        /// </summary>
        public void SetValue_Brightness(double i)
        {
            _BrightnessSlider.Value = i;
            _BrightnessValue.Text = i.ToString() + "%";
        }

        /// <summary>
        /// i is 1-based: 1 checks the first child of StackPanel_Rotation, 4 the fourth. The child
        /// at i - 1 must be a RadioButton.
        /// </summary>
        public void SetValue_Rotation(int i)
        {
            (StackPanel_Rotation.Children[i - 1] as System.Windows.Controls.RadioButton).IsChecked = true;
        }

        private void Border_MouseDownSetBrightness(object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Sends the chosen rotation and updates RotateDirValue only while the link is up. When the
        /// device is disconnected the radio button still changes, but RotateDirValue keeps its
        /// previous value.
        /// </summary>
        private void Rotation_RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            var radio = sender as System.Windows.Controls.RadioButton;
            if (radio == null) return;
            if (messenger != null && messenger.Status())
            {
                if (radio == radioDegree1)
                {
                    lCurrentQueueSN = messenger.SendDirection(RotateDir.DirNormal);
                    RotateDirValue = 0;
                }
                else if (radio == radioDegree2)
                {
                    lCurrentQueueSN = messenger.SendDirection(RotateDir.Dir90Deg);
                    RotateDirValue = 90;
                }
                else if (radio == radioDegree3)
                {
                    lCurrentQueueSN = messenger.SendDirection(RotateDir.Dir180Deg);
                    RotateDirValue = 180;
                }
                else if (radio == radioDegree4)
                {
                    lCurrentQueueSN = messenger.SendDirection(RotateDir.Dir270Deg);
                    RotateDirValue = 270;
                }
            }
        }

        private void Border_MouseDownSetRotation(object sender, MouseButtonEventArgs e)
        {
        }

        private void Border_MouseDownSetWarning(object sender, MouseButtonEventArgs e)
        {
        }
        #endregion
        /// <summary>
        /// Builds the one-shot debounce timer: each tick stops the timer and applies the latest
        /// pending brightness, so one tick follows 200 ms without a change.
        /// </summary>
        private void InitBrightnessTimer()
        {
            _brightnessApplyTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(200)
            };
            _brightnessApplyTimer.Tick += (s, e) =>
            {
                _brightnessApplyTimer.Stop();
                ApplyBrightness(_pendingBrightness);
            };
        }

        /// <summary>
        /// Runs on every Value change. It updates the label and records the value as pending. When
        /// the slider is not being dragged (keyboard or code changes), the 200 ms timer is
        /// restarted, so a burst of changes collapses into one send of the last value. Before
        /// Loaded finishes the flag is false and the timer is null, so this returns early.
        /// </summary>
        private void _BrightnessSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!_brightnessUiReady)
                return;

            int value = (int)e.NewValue;

            _BrightnessValue.Text = $"{value} %";

            _pendingBrightness = value;

            // 非拖曳 → debounce
            if (!_isDraggingBrightness)
            {
                _brightnessApplyTimer.Stop();
                _brightnessApplyTimer.Start();
            }
        }

        /// <summary>
        /// Pressing the mouse marks a drag and cancels any pending debounce, so intermediate values
        /// during the drag are only shown, never sent.
        /// </summary>
        private void _BrightnessSlider_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _isDraggingBrightness = true;
            _brightnessApplyTimer.Stop();
        }

        /// <summary>
        /// Releasing the mouse ends the drag and applies the last pending value immediately rather
        /// than waiting for the timer; a plain click on the track therefore sends at once.
        /// </summary>
        private void _BrightnessSlider_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            _isDraggingBrightness = false;
            // 放掉滑鼠 → 立即送一次
            ApplyBrightness(_pendingBrightness);
        }

        /// <summary>
        /// Skips the initial pending value of -1 and any value equal to the last one applied, so a
        /// release at 60 after 60 was already sent does nothing. The value is recorded as applied
        /// before SetLcdBrightness runs, even when the link is down and nothing is sent.
        /// </summary>
        private void ApplyBrightness(int value)
        {
            if (value < 0)
                return;

            if (value == _lastAppliedBrightness)
                return;

            _lastAppliedBrightness = value;
            SetLcdBrightness(value);
        }

        private void _BrightnessSlider_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
        }

        /// <summary>
        /// Sends the brightness and updates the label only while the link is up; with no device the
        /// label keeps the text set by the ValueChanged handler.
        /// </summary>
        private void SetLcdBrightness(int value)
        {
            if (messenger != null && messenger.Status())
            {
                lCurrentQueueSN = messenger.SendBrightness(value);
                _BrightnessValue.Text = $"{value}%";
            }
        }

        private void Thumb_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            SetBrightness();
        }

        /// <summary>
        /// Sends the slider's current value directly. It does not consult or update
        /// _lastAppliedBrightness, so a drag end can send the same value that ApplyBrightness
        /// already sent on mouse release.
        /// </summary>
        private void SetBrightness()
        {
            int value = (int)_BrightnessSlider.Value;

            if (messenger != null && messenger.Status())
            {

                lCurrentQueueSN = messenger.SendBrightness(value);
                _BrightnessValue.Text = value.ToString() + "%";
            }
        }

        /// <summary>
        /// Brightness debounce state. The drag flag switches between immediate and timed sending,
        /// and the pending value holds the latest slider value. The applied value is the last one
        /// passed to SetLcdBrightness; -1 means none yet.
        /// </summary>
        private bool _isDraggingBrightness = false;
        private DispatcherTimer? _brightnessApplyTimer;
        private bool _brightnessUiReady = false;

        private int _pendingBrightness = -1;
        private int _lastAppliedBrightness = -1;
        /// <summary>
        /// Device mirror values: HWTimePOS is the clock position (0 off, 1–3 positions A–C);
        /// ModeSetting is the Mode word last reported by the firmware, whose low four bits hold
        /// that position; StartupScreenMode is 1 default or 2 custom.
        /// </summary>
        int HWTimePOS = 0;
        int ModeSetting;
        int StartupScreenMode = 1; 
        /// <summary>
        /// Re-sends the clock position to the device. Passing 0xFF means "use the stored
        /// HWTimePOS". A non-zero position is preceded by a 0, so HWTimePOS 2 sends 0 and then 2,
        /// while position 0 sends only 0. The messenger must exist; there is no null or link check
        /// here.
        /// </summary>
        public void ResetClockPosition(int TimePOS)
        {
            if (TimePOS == 0xFF)
            {
                TimePOS = HWTimePOS;
            }
            if(TimePOS !=0)
            {
                lCurrentQueueSN = messenger.SendPresetThemeId(0);
            }
         
            lCurrentQueueSN = messenger.SendPresetThemeId(TimePOS);

            Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: AuraLCD: ResetClockPosition {TimePOS}");
        }
        /// <summary>
        /// Sends the chosen clock position only while the link is up. Positions A–C send a 0 first
        /// and then the position, then a Mode word whose low four bits are replaced; Off sends 0
        /// once. ModeSetting itself is not changed here, only when firmware info arrives.
        /// </summary>
        private void HWTime_RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            int prevMode = 0;
            var radio = sender as System.Windows.Controls.RadioButton;
            if (radio == null) 
                return;

            if (messenger != null && messenger.Status())
            {
                if (radio == HWTimePosA)
                {
                    HWTimePOS = 0x01; //位置A
                    // Keeps the upper bits of the reported Mode and replaces the low four. For
                    // example, ModeSetting 0x0021 with position B (2) gives 0x0022.
                    prevMode = (ModeSetting & 0xFFF0) | HWTimePOS;
                    lCurrentQueueSN = messenger.SendPresetThemeId(0); //Time Position
                    lCurrentQueueSN = messenger.SendPresetThemeId(HWTimePOS); //Time Position
                    lCurrentQueueSN = messenger.SendMode(prevMode);
                }
                else if (radio == HWTimePosB)
                {
                    HWTimePOS = 0x02; //位置B
                    prevMode = (ModeSetting & 0xFFF0) | HWTimePOS;
                    lCurrentQueueSN = messenger.SendPresetThemeId(0);   //Time Position
                    lCurrentQueueSN = messenger.SendPresetThemeId(HWTimePOS); //Time Position
                    lCurrentQueueSN = messenger.SendMode(prevMode);
                }
                else if (radio == HWTimePosC)
                {
                    HWTimePOS = 0x03; //位置C
                    prevMode = (ModeSetting & 0xFFF0) | HWTimePOS;
                    lCurrentQueueSN = messenger.SendPresetThemeId(0); //Time Position
                    lCurrentQueueSN = messenger.SendPresetThemeId(HWTimePOS); //Time Position
                    lCurrentQueueSN = messenger.SendMode(prevMode);
                }
                else if(radio == HWTimePosOFF)
                {
                    HWTimePOS = 0x00; //Off
                    prevMode = (ModeSetting & 0xFFF0) | HWTimePOS;
                    lCurrentQueueSN = messenger.SendPresetThemeId(HWTimePOS); //Time Position
                    lCurrentQueueSN = messenger.SendMode(prevMode);
                }
            }
        }

        /// <summary>
        /// Sends the startup logo choice (1 default, 2 custom) and records it locally, only while
        /// the link is up.
        /// </summary>
        private void StartupScreen_RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            var radio = sender as System.Windows.Controls.RadioButton;
            if (radio == null) return;
            if (messenger != null && messenger.Status())
            {
                if (radio == StartupScreen_Default )
                {
                    StartupScreenMode = 1; // default
                    lCurrentQueueSN = messenger.SendStartupLogo(1);
                }
                else if (radio == StartupScreen_Custom )
                {
                    StartupScreenMode = 2; // custom
                    lCurrentQueueSN = messenger.SendStartupLogo(2);
                }
            }
        }
        /// <summary>
        /// Before the reboot command, the local clock position is reset to off and the Off button
        /// is checked, so the page matches the device's state after it restarts.
        /// </summary>
        private void Border_MouseDownSetReboot(object sender, MouseButtonEventArgs e)
        {
            if (messenger != null && messenger.Status())
            {
                HWTimePOS = 0x00; //預設時間位置
                HWTimePosOFF.IsChecked = true;
                lCurrentQueueSN = messenger.SendReboot(true);
            }
        }
        /// <summary>
        /// Restores factory defaults only while the link is up. It deletes the theme and Main
        /// subkeys, then the product root key, then the per-PID theme data file. It then sends the
        /// recovery command and starts theme 1, which saves LastStartLCDTheme again through
        /// settingsManager.
        /// </summary>
        private void Button_SetLoadDefault(object sender, RoutedEventArgs e)
        {
            if (messenger != null && messenger.Status())
            {
                if (settingsManagerMain != null)
                {
                    settingsManagerMain.DeleteRegistryKey(System.IO.Path.Combine("Software", GallaRo.OEMManager.Current.APP_NAME, strUSB_pid + "_LCD_Display", "AlbumTheme"));
                    settingsManagerMain.DeleteRegistryKey(System.IO.Path.Combine("Software", GallaRo.OEMManager.Current.APP_NAME, strUSB_pid + "_LCD_Display", "CalendarTheme"));
                    settingsManagerMain.DeleteRegistryKey(System.IO.Path.Combine("Software", GallaRo.OEMManager.Current.APP_NAME, strUSB_pid + "_LCD_Display", "ClockTheme"));
                    settingsManagerMain.DeleteRegistryKey(System.IO.Path.Combine("Software", GallaRo.OEMManager.Current.APP_NAME, strUSB_pid + "_LCD_Display", "MemoTheme"));
                    settingsManagerMain.DeleteRegistryKey(System.IO.Path.Combine("Software", GallaRo.OEMManager.Current.APP_NAME, strUSB_pid + "_LCD_Display", "Main"));
                    settingsManagerMain.DeleteRegistryKey(System.IO.Path.Combine("Software", GallaRo.OEMManager.Current.APP_NAME, strUSB_pid + "_LCD_Display"));
                }

                // The file name is built the same way as UsrFile, so this deletes the data the
                // constructor reads on the next start.
                var datatheme = System.IO.Path.Combine(GallaRo.AppLocalPaths.ConfigFolder, strUSB_pid + "_DataTheme.zus");
                if (System.IO.File.Exists(datatheme))
                {
                    System.IO.File.Delete(datatheme);
                }


                HWTimePOS = 0x00; //預設時間位置
                HWTimePosOFF.IsChecked = true;
                // The recovery command is queued before the theme switch, so the device receives
                // it ahead of the resume, time stamp and connection messages SwitchTheme sends.
                lCurrentQueueSN = messenger.SendRecovery();
                nCurrentStartTheme = THEME_ID01;
                SwitchTheme(nCurrentStartTheme, true);

            }
        }
        /// <summary>
        /// Mouse-down counterpart of Button_SetLoadDefault with the same steps in the same order; a
        /// change to either reset sequence needs to be made in both.
        /// </summary>
        private void Border_MouseDownSetLoadDefault(object sender, MouseButtonEventArgs e)
        {
            if (messenger != null)
            {
                if (messenger.Status())
                {

                    if (settingsManagerMain != null)
                    {
                        settingsManagerMain.DeleteRegistryKey(System.IO.Path.Combine("Software", GallaRo.OEMManager.Current.APP_NAME, strUSB_pid + "_LCD_Display", "AlbumTheme"));
                        settingsManagerMain.DeleteRegistryKey(System.IO.Path.Combine("Software", GallaRo.OEMManager.Current.APP_NAME, strUSB_pid + "_LCD_Display", "CalendarTheme"));
                        settingsManagerMain.DeleteRegistryKey(System.IO.Path.Combine("Software", GallaRo.OEMManager.Current.APP_NAME, strUSB_pid + "_LCD_Display", "ClockTheme"));
                        settingsManagerMain.DeleteRegistryKey(System.IO.Path.Combine("Software", GallaRo.OEMManager.Current.APP_NAME, strUSB_pid + "_LCD_Display", "MemoTheme"));

                        settingsManagerMain.DeleteRegistryKey(System.IO.Path.Combine("Software", GallaRo.OEMManager.Current.APP_NAME, strUSB_pid + "_LCD_Display", "Main"));
                        settingsManagerMain.DeleteRegistryKey(System.IO.Path.Combine("Software", GallaRo.OEMManager.Current.APP_NAME, strUSB_pid + "_LCD_Display"));

                    }
                    var datatheme = System.IO.Path.Combine(GallaRo.AppLocalPaths.ConfigFolder, strUSB_pid + "_DataTheme.zus");
                    if (System.IO.File.Exists(datatheme))
                    {
                        System.IO.File.Delete(datatheme);
                    }
                    HWTimePOS = 0x00; //預設時間位置
                    HWTimePosOFF.IsChecked = true;
                    lCurrentQueueSN = messenger.SendRecovery();
                    nCurrentStartTheme = THEME_ID01;
                    SwitchTheme(nCurrentStartTheme, true);

                }
            }
        }
        private void Border_MouseDownVideoCropping_DefaultSelect(object sender, MouseButtonEventArgs e)
        {
        }
        private void Border_MouseDownVideoCropping_Done(object sender, MouseButtonEventArgs e)
        {
        }
        private void Border_MouseDownVideoCropping_Cancel(object sender, MouseButtonEventArgs e)
        {
        }
        private void Canvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
        }
        private void Canvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
        }
        private void Canvas_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
        }
        private void Canvas_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
        }
        private void Canvas_MouseMove(object sender, MouseButtonEventArgs e)
        {
        }
        public void DemoModeSetting(int switchPeriodMinutes)
        {
        }
        #region GPU 製作4x3的圖與影片縮圖
        /// <summary>
        /// Registers every top-level .mp4 in the folder in the video cache, creating the folder if
        /// needed. Entries that are new or not yet marked loaded get the placeholder image as their
        /// thumbnail. Entries for files no longer on disk are not removed, and each file's time is
        /// written to the console.
        /// </summary>
        private void StartCreateEmptyVideoThumbnailList(string folderPath, ObservableCollection<VideoData> videoCollection, Dictionary<string, VideoData> videoCache)
        {
            var frameSw = Stopwatch.StartNew();                                            
            GACommonMedia.EnsureDirectoryExists(folderPath);
            // ToList fixes the file set before the loop so the count in the log matches the number
            // of iterations.
            var files = Directory
                   .EnumerateFiles(folderPath, "*.mp4", SearchOption.TopDirectoryOnly)
                   .ToList();
            Console.WriteLine($"AuraLCDMain: StartCreateEmptyVideoThumbnailList() :Find:{folderPath} : count: {files.Count}");
    
                int totalFiles = files.Count;
                int currentCount = 1;
                foreach (var file in files)
                {
                    var ImgSw = Stopwatch.StartNew();
                    // An entry found under the same full path is reused. Only a missing key
                    // creates a new VideoData, with IsDataLoaded false.
                    if (!videoCache.TryGetValue(file, out var cacheItem))
                    {
                        cacheItem = new VideoData
                        {
                            VideoPath = file,
                            IsDataLoaded = false
                        };
                        videoCache[file] = cacheItem;
                    }

                    // IsDataLoaded is never set to true here, so every scan reassigns the
                    // placeholder to entries that are still unloaded.
                    if (!videoCache[file].IsDataLoaded)
                    {
                        var img = new System.Windows.Controls.Image
                        {
                            Source = new BitmapImage(
                            new Uri("pack://application:,,,/Img/Common/VDO_placeholder.png")
                        )
                        };

                        videoCache[file].Thumbnail = img.Source as BitmapSource;
                    }

                    ImgSw.Stop();
                    Console.WriteLine($"AuraLCDMain:StartCreateEmptyVideoThumbnailList({currentCount}/{totalFiles}) Execution time: {ImgSw.ElapsedMilliseconds} Milliseconds");
                    currentCount++;
                }
            frameSw.Stop();
            Console.WriteLine($"AuraLCDMain:StartCreateEmptyVideoThumbnailList({totalFiles}) Total execution time: {frameSw.ElapsedMilliseconds} Milliseconds");
        }
        /// <summary>
        /// Same scheme as the video list for .png, .jpg, .jpeg and .bmp files, but it decodes real
        /// 80-pixel thumbnails through LoadImageFile. Entries already marked loaded are skipped, so
        /// repeated scans decode only new files or ones that failed before.
        /// </summary>
        private void StartCreateEmptyImageThumbnailList(string folderPath, ObservableCollection<ImageData> imageCollection, Dictionary<string, ImageData> imageCache)
        {
            var frameSw = Stopwatch.StartNew();
            GACommonMedia.EnsureDirectoryExists(folderPath);
            // One enumeration runs per pattern and the results are concatenated in pattern order,
            // so all .png files come before .jpg files and so on.
            var files = new[] { "*.png", "*.jpg", "*.jpeg", "*.bmp" }
                    .SelectMany(ext => Directory.EnumerateFiles(folderPath, ext, SearchOption.TopDirectoryOnly))
                    .ToList();
            Console.WriteLine($"AuraLCDMain:StartCreateEmptyImageThumbnailList(): Find:{folderPath} : count: {files.Count}");
        
                int totalFiles = files.Count;
                int currentCount = 1;

                foreach (var file in files)
                {
                    var ImgSw = Stopwatch.StartNew();
                    if (!imageCache.TryGetValue(file, out var cacheItem))
                    {
                        cacheItem = new ImageData
                        {
                            ImagePath = file,
                            IsDataLoaded = false
                        };
                        imageCache[file] = cacheItem;
                    }

                    // A file whose load failed keeps IsDataLoaded false and is decoded again on
                    // the next scan.
                    if (!imageCache[file].IsDataLoaded)
                    {
                        LoadImageFile(file, imageCache[file], 80);
                    }
                    ImgSw.Stop();
                    Console.WriteLine($"AuraLCDMain:StartCreateEmptyImageThumbnailList({currentCount}/{totalFiles}) Execution time: {ImgSw.ElapsedMilliseconds} Milliseconds");
                    currentCount++;
                }
                frameSw.Stop();
                Console.WriteLine($"AuraLCDMain:StartCreateEmptyImageThumbnailList({totalFiles}) Total execution time: {frameSw.ElapsedMilliseconds} Milliseconds");
        }
        /// <summary>
        /// Alternative thumbnail loader: it decodes the full image once. An image no larger than
        /// maxDimension on either side is frozen and used as is, with its original size; a larger
        /// one is wrapped in a TransformedBitmap whose pixel size is recorded. On failure it
        /// assigns a frozen placeholder and leaves IsDataLoaded unchanged.
        /// </summary>
        private void LoadImageFile2(string filePath, ImageData imageCacheItem, int maxDimension = 80)
        {
            try
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = new Uri(filePath);
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.EndInit();

                int originalWidth = bitmap.PixelWidth;
                int originalHeight = bitmap.PixelHeight;

                // 計算縮放比例（保持比例）
                double scale = Math.Min(
                    (double)maxDimension / originalWidth,
                    (double)maxDimension / originalHeight);

                // 如果已經小於 maxDimension，就不縮放
                if (scale >= 1.0)
                {
                    // Freezing makes the bitmap read-only, which lets WPF use it from threads
                    // other than the one that created it.
                    bitmap.Freeze();
                    imageCacheItem.Thumbnail = bitmap;
                    imageCacheItem.Dimensions = (originalWidth, originalHeight);

                }
                else
                {
                    var scaleTransform = new ScaleTransform(scale * 100, scale * 100);

                    var transformed = new TransformedBitmap(bitmap, scaleTransform);
                    imageCacheItem.Thumbnail = transformed;
                    imageCacheItem.Dimensions = (transformed.PixelWidth, transformed.PixelHeight);
                }

                imageCacheItem.IsDataLoaded = true;

                Console.WriteLine($"AuraLCDMain:LoadImageFile({filePath}) : Success to get image data ({imageCacheItem.Dimensions.Item1}x{imageCacheItem.Dimensions.Item2})");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"AuraLCDMain:LoadImageFile({filePath}) : Failed to load image: {ex.Message}");

                // 失敗 fallback
                var fallback = new BitmapImage();
                fallback.BeginInit();
                fallback.UriSource = new Uri("pack://application:,,,/Img/Common/FAIL_placeholder.png");
                fallback.CacheOption = BitmapCacheOption.OnLoad;
                fallback.EndInit();
                fallback.Freeze();

                imageCacheItem.Thumbnail = fallback;
            }
        }
        /// <summary>
        /// Decodes the image twice: first at full size to read its pixel dimensions, then again
        /// with DecodePixelWidth/Height set to those dimensions times the scale. For example,
        /// 1920x1080 with maxDimension 80 gives a scale of min(0.0417, 0.0741) and decodes 80x45. A
        /// 40x30 image gives a scale of 2 and decodes at 80x60.
        /// </summary>
        private void LoadImageFile(string filePath, ImageData imageCacheItem, int maxDimension = 80)
        {
            try
            {
                // --- Step 1: 先讀取原始大小 ---
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = new Uri(filePath);
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.EndInit();

                int originalWidth = bitmap.PixelWidth;
                int originalHeight = bitmap.PixelHeight;

                // 計算縮放比
                double scale = Math.Min(
                    (double)maxDimension / originalWidth,
                    (double)maxDimension / originalHeight);

                // --- Step 2: 用 DecodePixelWidth/Height 進行真正壓縮解碼 ---
                bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = new Uri(filePath);
                bitmap.CacheOption = BitmapCacheOption.OnLoad;

                // The (int) casts truncate, so a scaled size of 44.99 becomes 44; a result of 0
                // would leave that decode dimension unset.
                bitmap.DecodePixelWidth = (int)(originalWidth * scale);
                bitmap.DecodePixelHeight = (int)(originalHeight * scale);

                bitmap.EndInit();
                // The frozen result can be shown in the UI even when this method runs off the UI
                // thread, and the dimensions recorded below are the decoded size.
                bitmap.Freeze();

                int width = bitmap.PixelWidth;
                int height = bitmap.PixelHeight;

                imageCacheItem.Thumbnail = bitmap;
                imageCacheItem.Dimensions = (width, height);

                // IsDataLoaded is set only on success, after the thumbnail and dimensions are
                // assigned; the scan loop relies on this flag to skip the file next time.
                imageCacheItem.IsDataLoaded = true;
                Console.WriteLine($"AuraLCDMain:LoadImageFile({filePath}) : Success to get image data({width}x{height})");
            }
            catch (Exception ex)
            {
                // On any failure the placeholder is created and assigned on the UI thread through
                // a blocking Dispatcher.Invoke. It is not frozen, and IsDataLoaded stays false, so
                // a later scan retries the file.
                Console.WriteLine($"AuraLCDMain:LoadImageFile({filePath}) : Failed to load image: {ex.Message}");

                // 失敗 fallback
                this.Dispatcher.Invoke(() => {
                    var fallback = new BitmapImage();
                    fallback.BeginInit();
                    fallback.UriSource = new Uri("pack://application:,,,/Img/Common/FAIL_placeholder.png");
                    fallback.EndInit();

                    imageCacheItem.Thumbnail = fallback;
                  
                });
             
            }
        }


        #endregion
        /// <summary>
        /// Handles Windows power-broadcast events. All work runs synchronously on the UI thread, so
        /// the calling thread waits until reconnection or suspend handling is finished.
        /// Resume-automatic and suspend act on the device; the other known codes, and unknown ones,
        /// are only logged.
        /// </summary>
        public int DeviceNotifyCallback(nint context, int type, nint setting)
        {
            this.Dispatcher.Invoke(() =>
            {
                switch (type)
                {
                    case PBT_APMPOWERSTATUSCHANGE:
                        GallaRo.GACommanFun.AppendLogWithTimestamp($"DeviceNotifyCallback:Power status has changed.");
                        break;
                    // On automatic resume the link is reopened first. If it comes up, themes 1–7
                    // get their own resume call with the new messenger, followed by a resume power
                    // state. Themes 8–11 get no theme-specific call here.
                    case PBT_APMRESUMEAUTOMATIC:
                        GallaRo.GACommanFun.AppendLogWithTimestamp($"DeviceNotifyCallback:Operation is resuming automatically from a low-power state.");
                        startConnect();
                        if (messenger != null && messenger.Status())
                        {
                            switch (nCurrentStartTheme)
                            {
                                case THEME_ID01:
                                case THEME_ID02:
                                case THEME_ID03:
                                    if (DataThemeA != null)
                                        DataThemeA.ReturnFromAPM_RESUMEAUTOMATIC(messenger, nCurrentStartTheme);
                                    break;
                                case THEME_ID04:
                                    if (clockValue != null)
                                        clockValue.ReturnFromAPM_RESUMEAUTOMATIC(messenger);
                                    break;
                                case THEME_ID05:
                                    if (calendarValue != null)
                                        calendarValue.ReturnFromAPM_RESUMEAUTOMATIC(messenger);
                                    break;
                                case THEME_ID06:
                                    if (albumValue != null)
                                        albumValue.ReturnFromAPM_RESUMEAUTOMATIC(messenger);
                                    break;
                                case THEME_ID07:
                                    if (memoValue != null)
                                        memoValue.ReturnFromAPM_RESUMEAUTOMATIC(messenger);
                                    break;
                            }
                            lCurrentQueueSN = messenger.SendPowerState(PowerState.pw_resume, false);
                        }
                        break;
                    case PBT_APMRESUMESUSPEND:
                        GallaRo.GACommanFun.AppendLogWithTimestamp($"DeviceNotifyCallback:Operation is resuming from a low-power state.");
                        break;
                    // Suspend order: the device is told to suspend and the OSD goes off, then
                    // every theme is stopped (which also clears the queue), and then the suspend
                    // and OSD-off messages are sent again.
                    case PBT_APMSUSPEND:
                        GallaRo.GACommanFun.AppendLogWithTimestamp($"DeviceNotifyCallback:System is suspending operation.");
                        if (messenger != null && messenger.Status())
                        {
                            lCurrentQueueSN = messenger.SendPowerState(PowerState.pw_suspend, true);
                            lCurrentQueueSN = messenger.SendOSDState(false);
                        }
                        StopAllTheme(nCurrentStartTheme);
                        if (messenger != null && messenger.Status())
                        {
                            lCurrentQueueSN = messenger.SendPowerState(PowerState.pw_suspend, true); //防止改 StopAllTheme() 發送問題
                            lCurrentQueueSN = messenger.SendOSDState(false); //防止改 StopAllTheme() 發送問題

                            GallaRo.GACommanFun.AppendLogWithTimestamp($"All transfers have been stopped. Keeping SerialPort open.");
                        }
                        // After a 100 ms pause the messenger is stopped with code 101 but kept, so
                        // the resume branch's startConnect restarts this same messenger rather
                        // than creating a new one.
                        if (messenger != null)
			            {
							Thread.Sleep(100);
							//自動斷線
							messenger.SafeStop(101);
							GallaRo.GACommanFun.AppendLogWithTimestamp($"All transfers have been stopped and  SerialPort close.");
						}
                        break;
                    case PBT_POWERSETTINGCHANGE:
                        GallaRo.GACommanFun.AppendLogWithTimestamp($"DeviceNotifyCallback:A power setting change event has been received.");
                        break;
                    default:
                        GallaRo.GACommanFun.AppendLogWithTimestamp($"DeviceNotifyCallback:Unknown power status change.");
                        break;
                }
            });

            return 0; // Must return 0
        }
        /// <summary>
        /// On shutdown or logoff, the reason is logged, and suspend and OSD-off are sent if the
        /// link is up. The messenger is left running.
        /// </summary>
        public void OnSessionEnding(object sender, Microsoft.Win32.SessionEndingEventArgs e)
        {
            // 檢查系統即將關閉或用戶登出的原因
            Console.WriteLine(GallaRo.OEMManager.Current.APP_NAME + ": The system is shutting down or logging off. Reason:" + e.Reason.ToString());
            GallaRo.GACommanFun.AppendLogWithTimestamp($"The system is shutting down or logging off. Reason: {e.Reason}");
            if (messenger != null && messenger.Status())
            {
                lCurrentQueueSN = messenger.SendPowerState(PowerState.pw_suspend, true);
                lCurrentQueueSN = messenger.SendOSDState(false);
            }
        }
        /// <summary>
        /// Repeats the suspend and OSD-off messages once the session has ended, in case the device
        /// is still connected then.
        /// </summary>
        public void OnSessionEnded(object sender, Microsoft.Win32.SessionEndedEventArgs e)
        {
            // 檢查系統或用戶登出的原因
            Console.WriteLine(GallaRo.OEMManager.Current.APP_NAME + ": The system has been shut down or logged off. Reason:" + e.Reason.ToString());
            GallaRo.GACommanFun.AppendLogWithTimestamp($"The system has been shut down or logged off. Reason: {e.Reason}");
            if (messenger != null && messenger.Status())
            {
                lCurrentQueueSN = messenger.SendPowerState(PowerState.pw_suspend, true);
                lCurrentQueueSN = messenger.SendOSDState(false);
            }
        }
        private void Service_OnChangeLanguage(string lang)
        {
            // Change language by single page Float Window
            ChangeLanguage(lang);
        }
        /// <summary>
        /// Loads the language dictionary for the given code into a temporary ResourceDictionary.
        /// Six codes have explicit entries; any other code builds the file name from the code
        /// itself. If loading throws or the dictionary has no entries, the English file is loaded
        /// into it instead. The actual switch is then done by LanguageManager.
        /// </summary>
        public void ChangeLanguage(string lang)
        {
            ResourceDictionary temp = new ResourceDictionary();
            Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: @@@ ~ Change Language ~ @@@");
            try
            {
                if (lang == "zh")
                {
                    temp.Source = new Uri(@"..\Lang\Zenrilin-Cast.zh-TW.xaml", UriKind.Relative);
                }
                else if (lang == "en")
                {
                    temp.Source = new Uri(@"..\Lang\Zenrilin-Cast.en.xaml", UriKind.Relative);
                }
                else if (lang == "es")
                {
                    temp.Source = new Uri(@"..\Lang\Zenrilin-Cast.es.xaml", UriKind.Relative);
                }
                else if (lang == "ko")
                {
                    temp.Source = new Uri(@"..\Lang\Zenrilin-Cast.ko.xaml", UriKind.Relative);
                }
                else if (lang == "ru")
                {
                    temp.Source = new Uri(@"..\Lang\Zenrilin-Cast.ru.xaml", UriKind.Relative);
                }
                else if (lang == "de")
                {
                    temp.Source = new Uri(@"..\Lang\Zenrilin-Cast.de.xaml", UriKind.Relative);
                }
                else
                {
                    // For example, lang "fr" gives ..\Lang\Zenrilin-Cast.fr.xaml; when no such
                    // file loads, the exception is caught and the English fallback below applies.
                    temp.Source = new Uri(@"..\Lang\Zenrilin-Cast." + lang + ".xaml", UriKind.Relative);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error", ex);
            }
            // Count is 0 both when loading threw and when the file had no entries; only this
            // fallback load runs outside the try block.
            if (temp.Count == 0)
            {
                temp.Source = new Uri(@"..\Lang\Zenrilin-Cast.en.xaml", UriKind.Relative);
            }
            // LanguageManager receives the requested code, not the fallback, whether or not that
            // code's file loaded.
            Lang.LanguageManager.Instance.ChangeLanguage(lang);
        }
	}
}
