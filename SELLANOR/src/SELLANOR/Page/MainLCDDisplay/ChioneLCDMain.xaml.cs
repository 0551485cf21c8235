/*
 * Drives a USB-attached LCD panel from a WPF control. Construction prepares thumbnail caches for
 * the device's resolution, reads registry settings, opens a serial or HID link, and shows the last
 * used theme panel. Theme panels are created on first use, one instance per kind, and all share
 * the single messenger; SwitchTheme starts only the chosen one, while StopAllTheme stops every
 * instance created so far. Device replies enter Messenger_DataReceived, which forwards them to the
 * created themes and, for a JSON status reply, syncs brightness, rotation, clock position, startup
 * logo and versions into the UI and registry. LoadSettings must run before LoadDisplayTheme and
 * startConnect, and startConnect before theme creation, so every theme receives the messenger.
 */
using GallaRo;
using GarraDor;
using DalsaVio;
using Microsoft.Win32;
using MyClassLibrary.LCD;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Policy;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Xml.Linq;
using SELLANOR.Themes;
using SELLANOR.Common;

namespace SELLANOR.Page.MainLCDDisplay
{
    /// <summary>
    /// ChioneLCDMain.xaml 的互動邏輯
    /// </summary>
    public partial class ChioneLCDMain : UserControl
    {
        /// <summary>
        /// Hex vendor and product id text. It is used in three ways: to match a serial port's PNP
        /// device id as "VID_…"/"PID_…", to name the registry keys and the per-product config file,
        /// and, once parsed, to open the HID transport.
        /// </summary>
        private static String strUSB_vid = "1B80";
        private static String strUSB_pid = "B53D";


        /// <summary>
        /// Passed unchanged into every theme constructor; nothing in this class reassigns either
        /// value.
        /// </summary>
        private int nCurrentDeviceType = 1;
        private int nCurrentDeviceMode = 0;
        /// <summary>
        /// Id of the theme currently shown, and the value persisted as LastStartLCDTheme.
        /// LoadSettings clamps a stored value outside 1..7 back to 1, and the demo timer advances
        /// it in a 1..themeCount cycle.
        /// </summary>
        private int nCurrentStartTheme = 1; //[DataTheme] 1:single 2:dual 3:triple 4:Clock 5:Calendar 6:Gallery 7:Note

        /// <summary>
        /// Static initializers run in textual order, so strUSB_vid and strUSB_pid are already set
        /// when these parse them as base-16 integers for HidTransport.
        /// </summary>
        private static int hexUSB_vid = Convert.ToInt32(strUSB_vid, 16);
        private static int hexUSB_pid = Convert.ToInt32(strUSB_pid, 16);
        /// <summary>
        /// Two registry handles. settingsManagerMain points at the product key and is used only to
        /// delete theme subkeys on a reset. settingsManager points at its Main subkey and holds
        /// runtime values such as the last theme, brightness and versions.
        /// </summary>
        private GallaRo.GACommonRegSettingsManager settingsManagerMain;
        private GallaRo.GACommonRegSettingsManager settingsManager;
        private DeviceNotificationListener deviceNotificationListener;
        /// <summary>
        /// Counts consecutive 102–104 return codes. Code 100 or 201 resets it to 0; when it passes
        /// 36 (the 37th in a row), the messenger is stopped with code 101.
        /// </summary>
        private int nTryCount = 0;
        private Main window;
        /// <summary>
        /// Holds the queue serial number returned by the most recent Send call. Each new send
        /// overwrites it.
        /// </summary>
        private long lCurrentQueueSN = 0;
        private long lProcessQueueSN = 0;
        private int nDemoMode = 0;
        /// <summary>
        /// Demo-mode timers. themeSwitchTimer advances the theme periodically; inactivityTimer
        /// restarts that cycling after the user has been idle for a while.
        /// </summary>
        private DispatcherTimer themeSwitchTimer, inactivityTimer;
        /// <summary>
        /// SwitchPeriodMinutes comes from the registry value SwitchPeriod. DebugMode equal to
        /// 0xff00 makes Messenger_DataReceived log every raw reply.
        /// </summary>
        private int SwitchPeriodMinutes, SwitchDemoCount = 0,DebugMode;
        /// <summary>
        /// Set true on return code 100 and false on 101, always on the UI thread through the
        /// dispatcher.
        /// </summary>
        private bool bDeviceConnected = false;
        private bool bFirstRun = true;
        private SerialMessenger messenger;
        private MemoTheme memoValue;
        private CalendarTheme calendarValue;
        private ClockTheme clockValue;
        private AlbumTheme albumValue;
        private AdvSetupTheme? controlValue = null;
        private WebCamTheme? webcamValue = null;
        private WeatherTheme weatherValue = null;
        private RSSTheme rssValue = null;
        private DataTheme DataThemeA;

        /// <summary>
        /// Caches keyed by full file path. Because an entry is reused whenever the same path is
        /// scanned again, reconnecting does not reload thumbnails that already loaded.
        /// </summary>
        public Dictionary<string, VideoData> _LcdUIVideoCache = new Dictionary<string, VideoData>();
        public ObservableCollection<VideoData> _LcdUIVideoCollection = new ObservableCollection<VideoData>();
        public Dictionary<string, ImageData> _LcdUIImageCache = new Dictionary<string, ImageData>();
        public ObservableCollection<ImageData> _LcdUIImageCollection = new ObservableCollection<ImageData>();
        public string Appl = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;

        /// <summary>
        /// Per-product binary settings file. The constructor reads it for background paths, and
        /// both reset handlers delete it.
        /// </summary>
        string UsrFile = Path.Combine(GallaRo.AppLocalPaths.ConfigFolder, strUSB_pid + "_DataTheme.zus");
        /// <summary>
        /// Default background for each of the four slots. These defaults are replaced in the
        /// constructor when UsrFile deserializes. They can reference the static _ImagePath_now
        /// declared further down because all static fields are initialized before any instance
        /// initializer runs.
        /// </summary>
        string UsrBackPath_S1 = Path.Combine(_ImagePath_now, "Default_wallpaper01.jpg");
        string UsrBackPath_S2 = Path.Combine(_ImagePath_now, "Default_wallpaper01.jpg");
        string UsrBackPath_S3 = Path.Combine(_ImagePath_now, "Default_wallpaper01.jpg");
        string UsrBackPath_S4 = Path.Combine(_ImagePath_now, "Default_wallpaper01.jpg");

        /// <summary>
        /// Theme ids. Ids 1–3 all use the single DataTheme instance with a layout argument of 1, 2
        /// or 3; ids 4–11 each have their own panel class.
        /// </summary>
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
        /// Number of theme buttons LoadDisplayTheme creates, in order from id 1. LoadSettings
        /// raises anything below 7 to 7, so the registry value TotalTheme can only add the ids from
        /// 8 up to 11.
        /// </summary>
        int nTotalTheme = 7;
        /// <summary>
        /// Length of the demo cycle in ThemeSwitchTimer_Tick. With 8, the cycle goes 7 → 8 → 1, so
        /// the Weather theme is included while 9–11 are not.
        /// </summary>
        int themeCount = 8;

        private int InactivityPeriodMinutes = 10;

        public string strFWVersion_AP = "";

        /// <summary>
        /// Last known brightness (percent) and rotation (degrees). SetBrightnessRotate forwards
        /// these to the themes as pseudo reply codes 1000 and 2000.
        /// </summary>
        int BrightnessSliderValue = 100;
        int RotateDirValue = 0;

        /// <summary>
        /// Brightness debounce state. _pendingBrightness is -1 until the slider first changes.
        /// _lastAppliedBrightness starts at -1 so the first real value is always sent.
        /// _brightnessUiReady keeps ValueChanged inert until MainWindow_Loaded has created the
        /// timer.
        /// </summary>
        bool _isDraggingBrightness = false;
        DispatcherTimer _brightnessApplyTimer;
        int _pendingBrightness = -1;
        int _lastAppliedBrightness = -1;
        bool _brightnessUiReady = false;

        /// <summary>
        /// ModeSetting is the device's full mode word; HWTimePOS is its low nibble (the hardware
        /// clock position, 0–3 in the UI). StartupScreenMode is 1 for the default screen and 2 for
        /// the custom one.
        /// </summary>
        private int HWTimePOS;
        private int ModeSetting;
        private int StartupScreenMode = 1;

        /// <summary>
        /// Standard Windows power-broadcast event codes. DeviceNotifyCallback compares its type
        /// argument against them.
        /// </summary>
        private const int PBT_APMPOWERSTATUSCHANGE = 10;
        private const int PBT_APMRESUMEAUTOMATIC = 18;
        private const int PBT_APMRESUMESUSPEND = 7;
        private const int PBT_APMSUSPEND = 4;
        private const int PBT_POWERSETTINGCHANGE = 32787;

        private volatile bool _isReconnecting;

        /// <summary>
        /// The resolution is looked up once from the product id. The static video and image folders
        /// below depend on it, so it must stay declared above them.
        /// </summary>
        private static string resolution = GallaRo.DeviceResolutionMap.GetResolutionByPid(strUSB_pid);
        private static string _VideoPath_now = Path.Combine(GallaRo.AppLocalPaths.ResourceFolder, resolution, "video");
        private static string _ImagePath_now = Path.Combine(GallaRo.AppLocalPaths.ResourceFolder, resolution, "image");

        public ChioneLCDMain(SerialMessenger _messenger, Window win)
        {
            InitializeComponent();
            // Publishes this instance in the application property bag under the key
            // "ChioneLCDMain", so other code can reach the control without holding a reference.
            Application.Current.Properties["ChioneLCDMain"] = this;

            // Runs on the constructing thread and blocks it. It ensures the resolution resources
            // exist, then builds the video placeholder and image thumbnail caches before any theme
            // is created.
            OnDeviceConnectedSync(strUSB_pid);

            // Direct cast: a window that is not a Main throws InvalidCastException here.
            window = (Main)win;

            // Slider template parts such as PART_Track exist only after loading, so brightness
            // wiring is finished in the Loaded handler.
            this.Loaded += MainWindow_Loaded;

            // Blocks the calling thread for one second before settings are loaded and the device
            // connection is attempted.
            Thread.Sleep(1000);

            // LoadFirst creates settingsManager, which is why the SwitchPeriod check below can
            // rely on it being non-null.
            LoadFirst();
            //===================================================
            if (this.settingsManager != null)
            {
                // A missing value reads as 0. Only 1, 2 or 5 minutes are passed on; any other
                // value, including 0, is written back as 0.
                SwitchPeriodMinutes = settingsManager.GetDWordValue("SwitchPeriod") ?? 0;

                switch (SwitchPeriodMinutes)
                {
                    case 1:
                    case 2:
                    case 5:
                        DemoModeSetting(SwitchPeriodMinutes);
                        break;
                    default:
                        settingsManager.SetDWordValue("SwitchPeriod", 0);
                        break;
                }
            }
           
            //========================================================

            var UsrDataDisplay = FileRead<DataTheme.ClassDisplay>(UsrFile);

            // FileRead returns null when the file is absent, when deserialization fails, or when
            // the stored object is not a ClassDisplay. In those cases the four default wallpaper
            // paths stay in place.
            if (UsrDataDisplay != null)
            {
                UsrBackPath_S1 = UsrDataDisplay.usrDataS1.UsrBackPath;
                UsrBackPath_S2 = UsrDataDisplay.usrDataS2.UsrBackPath;
                UsrBackPath_S3 = UsrDataDisplay.usrDataS3.UsrBackPath;
                UsrBackPath_S4 = UsrDataDisplay.usrDataS4.UsrBackPath;
            }

            Console.WriteLine($"ChioneLCDMain: UsrBackPath_S1 " + UsrBackPath_S1 + " ");
            Console.WriteLine($"ChioneLCDMain: UsrBackPath_S2 " + UsrBackPath_S2 + " ");
            Console.WriteLine($"ChioneLCDMain: UsrBackPath_S3 " + UsrBackPath_S3 + " ");
            Console.WriteLine($"ChioneLCDMain: UsrBackPath_S4 " + UsrBackPath_S4 + " ");

        }

        /// <summary>
        /// Reads one BinaryFormatter object from a file. Returns null when the file does not exist,
        /// when Deserialize throws, or when the result is not a T. An exception raised while
        /// opening the file is outside the try block and propagates to the caller.
        /// </summary>
        public T? FileRead<T>(string @file) where T : class
        {
            if (!System.IO.File.Exists(@file))
                return default(T);

            using (FileStream stream = System.IO.File.OpenRead(@file))
            {
                var binary = new BinaryFormatter();
                // The binder, built from T's assembly, decides how serialized type names are
                // resolved while Deserialize runs.
                binary.Binder = new AtlasLCDMain.RestrictedTypeBinder(typeof(T).Assembly);
                try
                {
                    // Using "as" turns a successfully read object of another type into null
                    // instead of throwing.
                    T? returnValue = binary.Deserialize(stream) as T;
                    return returnValue;
                }
                catch (Exception ex)
                { }

            }
            return default(T);
        }

        /// <summary>
        /// Synchronous device-ready step. It resolves the resolution from the pid, makes its
        /// resource folders ready, then fills the video cache with placeholders and the image cache
        /// with decoded thumbnails. The local resolution variable shadows the static field of the
        /// same name.
        /// </summary>
        public void OnDeviceConnectedSync(string pid)
        {
            string resolution = DeviceResolutionMap.GetResolutionByPid(pid);
            ResourceManager.EnsureResolutionReadySync(resolution);

            string vPath = Path.Combine(GallaRo.AppLocalPaths.ResourceFolder, resolution, "video");
            string iPath = Path.Combine(GallaRo.AppLocalPaths.ResourceFolder, resolution, "image");

            StartCreateEmptyVideoThumbnailList(vPath, _LcdUIVideoCollection, _LcdUIVideoCache);
            StartCreateEmptyImageThumbnailList(iPath, _LcdUIImageCollection, _LcdUIImageCache);
        }

        /// <summary>
        /// Same sequence as OnDeviceConnectedSync, but awaits resource preparation. After the
        /// await, the thumbnail building continues on the captured context, which is the UI thread
        /// when this is called from UI code.
        /// </summary>
        public async Task OnDeviceConnectedAsync(string pid)
        {
            string resolution = DeviceResolutionMap.GetResolutionByPid(pid);
            await ResourceManager.EnsureResolutionReadyAsync(resolution);

            string vPath = Path.Combine(GallaRo.AppLocalPaths.ResourceFolder, resolution, "video");
            string iPath = Path.Combine(GallaRo.AppLocalPaths.ResourceFolder, resolution, "image");

            StartCreateEmptyVideoThumbnailList(vPath, _LcdUIVideoCollection, _LcdUIVideoCache);
            StartCreateEmptyImageThumbnailList(iPath, _LcdUIImageCollection, _LcdUIImageCache);

        }

        /// <summary>
        /// Shutdown path: stops every theme and clears the device's OSD, then waits 200 ms before
        /// stopping the messenger with code 113. Unlike destroyConnect, the messenger field stays
        /// non-null.
        /// </summary>
        public void ExitControl()
        {
            StopAllTheme(nCurrentStartTheme);
            if (this.messenger != null)
            {
                Thread.Sleep(200);
                this.messenger.SafeStop(113);
            }
        }

        /// <summary>
        /// Records the pid and the config, log, video and image folders under the Main key. The
        /// folder names here are "Video" and "Image", which differ only in letter case from those
        /// used elsewhere; on a default case-insensitive Windows file system they name the same
        /// directories.
        /// </summary>
        private void ProductRegSettings(string pid)
        {
            if (this.settingsManager != null)
            {
                string resolution = GallaRo.DeviceResolutionMap.GetResolutionByPid(pid);
                String usrVideoPath = Path.Combine(GallaRo.AppLocalPaths.ResourceFolder, resolution, "Video");
                String usrImagePath = Path.Combine(GallaRo.AppLocalPaths.ResourceFolder, resolution, "Image");

                this.settingsManager.SetStringValue("Pid", pid);
                this.settingsManager.SetStringValue("Config", GallaRo.AppLocalPaths.ConfigFolder);
                this.settingsManager.SetStringValue("Log", GallaRo.AppLocalPaths.LogFolder);
                this.settingsManager.SetStringValue("VideoPath", usrVideoPath);
                this.settingsManager.SetStringValue("ImagePath", usrImagePath);
            }
        }

        /// <summary>
        /// Lazily creates both registry handles, then loads the last theme, debug mode and theme
        /// count, and finally writes the product paths. This must run before LoadDisplayTheme,
        /// which depends on nTotalTheme.
        /// </summary>
        private void LoadSettings()
        {
            if (this.settingsManagerMain == null)
            {
                this.settingsManagerMain = new GallaRo.GACommonRegSettingsManager("Software\\" + OEMManager.Current.APP_NAME + "\\" + strUSB_pid + "_LCD_Display");
            }

            if (this.settingsManager == null)
            {
                this.settingsManager = new GallaRo.GACommonRegSettingsManager("Software\\" + OEMManager.Current.APP_NAME + "\\" + strUSB_pid + "_LCD_Display\\Main");
            }
            if (this.settingsManager != null)
            {
                // 建議 WorkDirectory 仍存放在註冊表，因為這是執行時的狀態
                string workDirectory = Directory.GetCurrentDirectory();
                this.settingsManager.SetStringValue("WorkDirectory", workDirectory);

                // A stored theme outside 1..7 becomes 1. For example, a saved 9 (RSS) restarts on
                // the single-block layout, so themes 8–11 are never restored at startup.
                nCurrentStartTheme = this.settingsManager.GetDWordValue("LastStartLCDTheme") ?? 1;
                if (nCurrentStartTheme < 1) nCurrentStartTheme = 1;
                if (nCurrentStartTheme > 7) nCurrentStartTheme = 1;

                this.DebugMode = this.settingsManager.GetDWordValue("DebugMode") ?? 0;
                this.nTotalTheme = this.settingsManager.GetDWordValue("TotalTheme") ?? 7;

                if (this.nTotalTheme < 7)
                    this.nTotalTheme = 7;
            }

            ProductRegSettings(strUSB_pid);
        }

        public void StartMainTheme() { }
        /// <summary>
        /// Drops anything still queued for the device first. Only then, and only if the link is up,
        /// does it send the OSD-off command, so that command is not left behind stale queued
        /// frames.
        /// </summary>
        private void CleanOSDFrame()
        {
            if (this.messenger != null)
            {
                if (this.messenger.GetQueueCount() > 0)
                {
                    this.messenger.ClearQueue();
                }
                if (this.messenger.Status())
                {
                    this.messenger.SendOSDState(false);
                }
            }
        }

        /// <summary>
        /// Must run on the UI thread because it touches theme controls. Calls from other threads
        /// are marshalled with a blocking Dispatcher.Invoke. It stops every theme instance created
        /// so far, not just the one currently shown, then waits 200 ms before clearing the queue
        /// and OSD.
        /// </summary>
        private void StopAllTheme(int nLast)
        {
            // Switch execution to the UI thread via WPF Dispatcher.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => StopAllTheme(nLast));
                return;
            }

            if (DataThemeA != null) DataThemeA.StopTheme();
            if (albumValue != null) albumValue.StopTheme();
            if (clockValue != null) clockValue.StopTheme();
            if (calendarValue != null) calendarValue.StopTheme();
            if (memoValue != null) memoValue.StopTheme();
            if (controlValue != null) controlValue.StopTheme();
            if (webcamValue != null) webcamValue.StopTheme();
            if (weatherValue != null) weatherValue.StopTheme();
            if (rssValue != null) rssValue.StopTheme();

            Thread.Sleep(200);
            CleanOSDFrame();
        }

        /// <summary>
        /// Returns early when the control is not hosted in a window; _brightnessUiReady then stays
        /// false and slider changes are ignored. The timer is created before the ready flag is set,
        /// so ValueChanged never sees a null _brightnessApplyTimer.
        /// </summary>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            if (Window.GetWindow(this) == null)
                return;

            // PART_Track is looked up in the slider's template. Its thumb's DragCompleted sends
            // the final brightness after a drag.
            var track = _BrightnessSlider.Template.FindName("PART_Track", _BrightnessSlider) as Track;
            if (track != null)
            {
                track.Thumb.DragCompleted += Thumb_DragCompleted;
            }
            InitBrightnessTimer();
            _brightnessUiReady = true;
        }

        /// <summary>
        /// Stops both timers and clears them, so the next SELLANOR_DemoMode call builds fresh
        /// timers with its own intervals. RemoveHandler works with a new delegate instance because
        /// delegates compare equal by target and method.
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
        /// Each timer is created only if it is null, so the intervals from the first call stay in
        /// force until SELLANOR_DemoMode_Stop. Only the switch timer starts here; the inactivity
        /// timer starts on the first mouse press.
        /// </summary>
        private void SELLANOR_DemoMode(int SwitchPeriodMinutes, int InactivityPeriodMinutes)
        {
            Console.WriteLine(String.Format("SELLANOR_DemoMode({0},{1})", SwitchDemoCount, InactivityPeriodMinutes));

            if (themeSwitchTimer == null)
            {
                // 主題切換計時器：每隔 SwitchPeriodMinutes 分鐘切換一次主題
                themeSwitchTimer = new DispatcherTimer();
                themeSwitchTimer.Interval = TimeSpan.FromMinutes(SwitchPeriodMinutes);
                themeSwitchTimer.Tick += ThemeSwitchTimer_Tick;
            }

            if (inactivityTimer == null)
            {
                // 無操作計時器：InactivityPeriodMinutes 分鐘無操作後重新開始主題切換
                inactivityTimer = new DispatcherTimer();
                inactivityTimer.Interval = TimeSpan.FromMinutes(InactivityPeriodMinutes);
                inactivityTimer.Tick += InactivityTimer_Tick;
            }

            themeSwitchTimer.Start(); // 開始主題切換計時器

            // 監聽整個視窗的滑鼠操作
            this.AddHandler(UIElement.MouseDownEvent, new RoutedEventHandler(UserActivityHandler), true);
            Console.WriteLine("SELLANOR_DemoMode:Start...");
        }

        // 主題切換計時器觸發時執行的方法
        private void ThemeSwitchTimer_Tick(object sender, EventArgs e)
        {
            // Advances the theme id cyclically over 1..themeCount. With themeCount 8: 3 → 4, 7 →
            // 8, 8 → (8 % 8) + 1 = 1.
            nCurrentStartTheme = (nCurrentStartTheme % themeCount) + 1; // 切換到下一個主題，值在 1 到 themeCount 之間循環
            // Called with bUpdateReg false, so the demo rotation never overwrites
            // LastStartLCDTheme; it only re-checks the matching theme button.
            StopAllTheme(nCurrentStartTheme);
            SwitchTheme(nCurrentStartTheme);
            Console.WriteLine(String.Format("SELLANOR_DemoMode:ThemeSwitchTimer_Tick({0}) : switch Theme({1})", SwitchDemoCount, nCurrentStartTheme));
            SwitchDemoCount++;
        }

        // 無操作計時器觸發時執行的方法
        private void InactivityTimer_Tick(object sender, EventArgs e)
        {
            // Single shot: the inactivity timer stops itself and hands control back to periodic
            // theme switching.
            inactivityTimer.Stop(); // 停止無操作計時器
            themeSwitchTimer.Start(); // 重新啟動主題切換計時器
            Console.WriteLine(String.Format("SELLANOR_DemoMode:{0}分鐘無操作後，重新啟動主題切換定時器", InactivityPeriodMinutes));
        }

        // 用于处理用户操作的事件处理程序
        private void UserActivityHandler(object sender, RoutedEventArgs e)
        {
            // Stopping and restarting the inactivity timer resets its countdown, so cycling
            // resumes only after a full InactivityPeriodMinutes without a mouse press.
            themeSwitchTimer.Stop(); // 暂停主题切换计时器
            inactivityTimer.Stop(); // 停止当前的无操作计时器
            inactivityTimer.Start(); // 重新启动无操作计时器
            Console.WriteLine("SELLANOR_DemoMode:有使用者操作時，暫停主題切換定時器，重新啟動無操作定時器");
        }

        /// <summary>
        /// Stops the timers but keeps them and the mouse handler in place, so a later
        /// SELLANOR_DemoMode call restarts the same timer instances.
        /// </summary>
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // 在元素卸载时停止所有计时器
            if (themeSwitchTimer != null) themeSwitchTimer.Stop();
            if (inactivityTimer != null) inactivityTimer.Stop();

        }

        /// <summary>
        /// Queries WMI Win32_SerialPort and returns the DeviceID (the port name) of the first port
        /// whose PNP device id contains both "VID_&lt;vid&gt;" and "PID_&lt;pid&gt;". Returns null
        /// when none matches. string.Contains is case-sensitive, so the hex must match the case
        /// used in the PNP id.
        /// </summary>
        public static string FindComPortByVidPid(string vid, string pid)
        {
            using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_SerialPort"))
            {
                foreach (var device in searcher.Get())
                {
                    string? deviceId = (string?)device.GetPropertyValue("DeviceID");
                    string? pnpDeviceId = (string?)device.GetPropertyValue("PNPDeviceID");

                    if (pnpDeviceId.Contains($"VID_{vid}") && pnpDeviceId.Contains($"PID_{pid}"))
                    {
                        return deviceId;
                    }
                }
            }

            return null;
        }
        /// <summary>
        /// Tags are the int theme ids set in AddDisplayMode, compared as text; for example tagValue
        /// "4" matches Tag 4. If no button exists for the id (beyond nTotalTheme), nothing changes.
        /// Setting IsChecked from code does not raise Click, so this does not re-enter SwitchTheme.
        /// </summary>
        public void SelectDisplayThemeByTag(string tagValue)
        {
            foreach (var child in displayThemePanel.Children)
            {
                var dismodeValue = child as SELLANOR.Themes.DisplayMode;
                if (dismodeValue != null && dismodeValue.Tag.ToString() == tagValue)
                {
                    dismodeValue.IsChecked = true;
                    break;
                }
            }
        }

        //根據選取的佈局，觸發不同面板，方便設定值。
        private void SwitchTheme(int nThemeID, bool bUpdateReg = false)
        {
            nCurrentStartTheme = nThemeID;
            if (this.settingsManager != null)
            {
                if (bUpdateReg) this.settingsManager.SetDWordValue("LastStartLCDTheme", nCurrentStartTheme);
            }
            if (!bUpdateReg)
            {
                this.SelectDisplayThemeByTag(nThemeID.ToString());
            }

            // Panels are created on first use and reused afterwards, each built with the current
            // messenger. The panel is placed in contentControl before StartTheme, so the theme
            // starts while it is the visible content.
            switch (nThemeID)
            {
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

                // An unknown id falls back to the single-block layout and persists 1 as the last
                // theme.
                default:
                    if (DataThemeA == null)
                        DataThemeA = new DataTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    contentControl.Content = DataThemeA;
                    DataThemeA.StartTheme(messenger, 1);
                    nCurrentStartTheme = 1;
                    this.settingsManager.SetDWordValue("LastStartLCDTheme", nCurrentStartTheme);
                    break;
            }

            // After a theme starts, the resume, timestamp and connection commands are sent again,
            // but only when the link is up.
            if (this.messenger != null && this.messenger.Status())
            {
                this.messenger.SendPowerState(PowerState.pw_resume);
                this.messenger.SendTimeStamp(0, true);
                this.messenger.SendConn(0);
            }
        }

        /// <summary>
        /// Reads the target id from the sender's Tag; Convert.ToInt32 accepts either an int or
        /// numeric text. StopAllTheme runs before the field changes, and SwitchTheme persists the
        /// new id.
        /// </summary>
        private void ThemeOptions_Border_MouseDown(object sender, MouseButtonEventArgs e)
        {
            int _nCurrentStartTheme = Convert.ToInt32(((SELLANOR.Themes.RadioButtonLCDFrame)sender).Tag);

            StopAllTheme(nCurrentStartTheme);
            SwitchTheme(_nCurrentStartTheme, true);
        }

        /// <summary>
        /// Click handler attached to every DisplayMode button built by AddDisplayMode. It follows
        /// the same stop-then-switch-and-persist sequence.
        /// </summary>
        private void RadioButtonLCDFrame_Click(object sender, RoutedEventArgs e)
        {
            int _nCurrentStartTheme = Convert.ToInt32(((SELLANOR.Themes.DisplayMode)sender).Tag);
            StopAllTheme(nCurrentStartTheme);
            SwitchTheme(_nCurrentStartTheme, true);
        }

        /// <summary>
        /// Overload taking a ready Geometry. Unlike the resource-key overload, it also sets a
        /// 36-point Poppins Medium font. Tag carries the int theme id that the click handler
        /// converts back.
        /// </summary>
        private void AddDisplayMode(int tag, string note, Geometry svgDataIcon)
        {
            var mode = new SELLANOR.Themes.DisplayMode
            {
                Note = note,
                SVGDataIcon = svgDataIcon,
                EfTy = (Class_DrawingPen.LineNumber)Class_DrawingPen.LineNumber.ID01,
                StrokeThickness1 = 0.1,
                Margin = new Thickness(0, 0, 10, 0),
                Tag = tag
            };
            mode.FontSize = 36;
            mode.FontFamily = new FontFamily("pack://application:,,,/Fonts/Poppins/#Poppins Medium");
            mode.Click += RadioButtonLCDFrame_Click;
            displayThemePanel.Children.Add(mode);
        }

        /// <summary>
        /// Overload that looks the icon up by resource key. FindResource throws
        /// ResourceReferenceKeyNotFoundException when the key is missing.
        /// </summary>
        private void AddDisplayMode(int tag, string note, string strSvgDataIcon)
        {
            var mode = new SELLANOR.Themes.DisplayMode
            {
                Note = note,
                SVGDataIcon = Application.Current.FindResource(strSvgDataIcon) as Geometry,
                EfTy = (Class_DrawingPen.LineNumber)Class_DrawingPen.LineNumber.ID01,
                StrokeThickness1 = 0.1,
                Margin = new Thickness(0, 0, 10, 0),
                Tag = tag
            };

            mode.Click += RadioButtonLCDFrame_Click;
            displayThemePanel.Children.Add(mode);
        }

        /// <summary>
        /// Removes only the first button whose Tag converts to the given id; it does nothing if
        /// none matches.
        /// </summary>
        private void RemoveDisplayMode(int tag)
        {
            var modeToRemove = displayThemePanel.Children.OfType<SELLANOR.Themes.DisplayMode>()
                                                          .FirstOrDefault(dm => Convert.ToInt32(dm.Tag) == tag);

            if (modeToRemove != null)
            {
                displayThemePanel.Children.Remove(modeToRemove);
            }
        }

        /// <summary>
        /// The matches are copied with ToList first because removing from Children while
        /// enumerating it would invalidate the enumerator. Children that are not DisplayMode are
        /// kept.
        /// </summary>
        private void ClearDisplayModes()
        {
            var displayModesToRemove = displayThemePanel.Children.OfType<SELLANOR.Themes.DisplayMode>().ToList();
            foreach (var displayMode in displayModesToRemove)
            {
                displayThemePanel.Children.Remove(displayMode);
            }
        }

        /// <summary>
        /// Rebuilds the theme buttons for ids 1..nTotalTheme in order. For example, 7 gives the
        /// block, clock, calendar, gallery and note buttons, while 9 also adds Weather and RSS. Ids
        /// 1–7 take localized labels from application resources (a missing key yields a null
        /// label); ids 8–11 use fixed English text.
        /// </summary>
        public void LoadDisplayTheme()
        {
            ClearDisplayModes();
            ResourceDictionary languageResource = Application.Current.Resources;

            String GetLocalizedString(string key)
            {
                return languageResource[key] as String;
            }

            if (this.nTotalTheme > 0)
            {
                AddDisplayMode(THEME_ID01, GetLocalizedString("StrLcdOneBlock"), "SVG-Block_1");
            }

            if (this.nTotalTheme > 1)
            {
                AddDisplayMode(THEME_ID02, GetLocalizedString("StrLcdTwoBlock"), "SVG-Block_2");
            }

            if (this.nTotalTheme > 2)
            {
                AddDisplayMode(THEME_ID03, GetLocalizedString("StrLcdThreeBlock"), "SVG-Block_3");
            }

            if (this.nTotalTheme > 3)
            {
                AddDisplayMode(THEME_ID04, GetLocalizedString("StrLcdClock"), "SVG-Clock");
            }

            if (this.nTotalTheme > 4)
            {
                AddDisplayMode(THEME_ID05, GetLocalizedString("StrLcdCalendar"), "SVG-Calendar");
            }

            if (this.nTotalTheme > 5)
            {
                AddDisplayMode(THEME_ID06, GetLocalizedString("StrLcdGallery"), "SVG-Image");
            }

            if (this.nTotalTheme > 6)
            {
                AddDisplayMode(THEME_ID07, GetLocalizedString("StrLcdNote"), "SVG-Note");
            }
            if (this.nTotalTheme > 7)
            {
                AddDisplayMode(THEME_ID08, "Weather", "SVG-Note");
            }

            if (this.nTotalTheme > 8)
            {
                AddDisplayMode(THEME_ID09, "RSS", "SVG-Note");
            }

            if (this.nTotalTheme > 9)
            {
                AddDisplayMode(THEME_ID10, "Advanced", "SVG-Gear");
            }

            if (this.nTotalTheme > 10)
            {
                AddDisplayMode(THEME_ID11, "WebCam", "SVG-Lens");
            }


        }

        //第一次切換主題
        public void LoadFirst()
        {
            LoadSettings();
            LoadDisplayTheme();

            startConnect();

            //讀取註冊表中的最近的設定，來判斷第一次要跳到那個頁面。
            switch (nCurrentStartTheme)
            {
                case THEME_ID01:
                    if (DataThemeA == null)
                        DataThemeA = new DataTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    break;
                case THEME_ID02:
                    if (DataThemeA == null)
                        DataThemeA = new DataTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    break;
                case THEME_ID03:
                    if (DataThemeA == null)
                        DataThemeA = new DataTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    break;
                case THEME_ID04:
                    if (clockValue == null)
                        clockValue = new ClockTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    break;
                case THEME_ID05:
                    if (calendarValue == null)
                        calendarValue = new CalendarTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    break;
                case THEME_ID06:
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
                    nCurrentStartTheme = 1;
                    if (DataThemeA == null)
                        DataThemeA = new DataTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    this.settingsManager.SetDWordValue("LastStartLCDTheme", nCurrentStartTheme);
                    break;
            }
            bFirstRun = false;
            // bUpdateReg is false, so the registry keeps its value and the matching theme button
            // is checked.
            SwitchTheme(nCurrentStartTheme);
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {

        }
        /// <summary>
        /// Tears down the link: stops a running messenger with code 113 and disposes it when it is
        /// IDisposable. Errors are logged, not thrown. The finally block always clears the field,
        /// so the next startConnect builds a new messenger.
        /// </summary>
        private void destroyConnect()
        {
            if (this.messenger == null) return;
            try
            {
                if (this.messenger.Status())
                {
                    this.messenger.SafeStop(113);
                }

                if (this.messenger is IDisposable d)
                    d.Dispose();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"destroyConnect error: {ex.Message}");
            }
            finally
            {
                this.messenger = null;
            }
        }

        /// <summary>
        /// Opens or reopens the device link and returns true when it is running. With no port
        /// given, a serial port with the matching vid/pid is searched; when none is found, HID is
        /// used. An existing messenger is restarted on its own transport whatever strCOM says, and
        /// DataReceived is subscribed only when a new messenger is created, so restarts do not
        /// double it.
        /// </summary>
        private Boolean startConnect(String strCOM = null)
        {

            if (strCOM == null)
                strCOM = FindComPortByVidPid(strUSB_vid, strUSB_pid);

            if (strCOM != null)
            {
                Dispatcher.Invoke(() =>
                {
                });

                if (this.messenger == null)
                {
                    // The serial transport runs at 115200 baud. The messenger size argument is
                    // 1024.
                    this.messenger = new SerialMessenger(new SerialTransport(strCOM, 115200), 1024);
                    this.messenger.DataReceived += Messenger_DataReceived;
                    this.messenger.Start();
                    // Handshake for a new link: resume, timestamp, connection, then timer-out.
                    // Restarts of an existing messenger skip the timer-out command.
                    if (this.messenger.Status())
                    {
                        this.messenger.SendPowerState(PowerState.pw_resume);
                        this.messenger.SendTimeStamp(0, true);
                        this.messenger.SendConn(0);
                        this.messenger.SendTimerOut(0, false);
                        return true;
                    }
                }
                else
                {
                    // A running link is stopped with code 113 and started again. This branch
                    // returns true even when the restart leaves it down.
                    if (this.messenger.Status())
                    {
                        this.messenger.SafeStop(113);
                        this.messenger.Start();
                        if (this.messenger.Status())
                        {
                            this.messenger.SendPowerState(PowerState.pw_resume);
                            this.messenger.SendTimeStamp(0, true);
                            this.messenger.SendConn(0);
                            return true;
                        }
                        return true;
                    }
                    else
                    {
                        // A stopped messenger, for example after suspend or after 37 failed
                        // replies, is restarted. The method returns false only if it still is not
                        // running.
                        this.messenger.Start();
                        if (this.messenger.Status())
                        {
                            this.messenger.SendPowerState(PowerState.pw_resume);
                            this.messenger.SendTimeStamp(0, true);
                            this.messenger.SendConn(0);
                            return true;
                        }
                    }
                }
            }
            else
            {
                Dispatcher.Invoke(() =>
                {
                });

                if (this.messenger == null)
                {
                    // HID transport opened by the numeric vendor/product ids, with 1025 as its
                    // size argument.
                    this.messenger = new SerialMessenger(new HidTransport(hexUSB_vid,
                                                                          hexUSB_pid,
                                                                          1025),
                                                          1024);
                    this.messenger.DataReceived += Messenger_DataReceived;
                    this.messenger.Start();
                    if (this.messenger.Status())
                    {
                        this.messenger.SendPowerState(PowerState.pw_resume);
                        this.messenger.SendTimeStamp(0, true);
                        this.messenger.SendConn(0);
                        this.messenger.SendTimerOut(0, false);
                        return true;
                    }
                }
                else
                {
                    if (this.messenger.Status())
                    {
                        this.messenger.SafeStop(113);
                        this.messenger.Start();
                        if (this.messenger.Status())
                        {
                            this.messenger.SendPowerState(PowerState.pw_resume);
                            this.messenger.SendTimeStamp(0, true);
                            this.messenger.SendConn(0);
                            return true;
                        }
                        return true;
                    }
                    else
                    {
                        this.messenger.Start();
                        if (this.messenger.Status())
                        {
                            this.messenger.SendPowerState(PowerState.pw_resume);
                            this.messenger.SendTimeStamp(0, true);
                            this.messenger.SendConn(0);
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the first top-level {…} block by counting brace depth. For example, "ok
        /// {"a":{"b":1}} tail" yields {"a":{"b":1}}. Returns null when no complete object closes.
        /// Braces inside JSON string values are counted like any other.
        /// </summary>
        static string ExtractFirstJsonObject(string input)
        {
            int depth = 0;              // 追蹤巢狀大括號
            int startIdx = -1;

            for (int i = 0; i < input.Length; i++)
            {
                if (input[i] == '{')
                {
                    if (depth == 0) startIdx = i;   // 最外層開始
                    depth++;
                }
                else if (input[i] == '}')
                {
                    depth--;
                    if (depth == 0 && startIdx >= 0)
                    {
                        // 找到最外層的完整物件
                        return input.Substring(startIdx, i - startIdx + 1);
                    }
                }
            }
            return null;   // 找不到完整 JSON
        }

        /// <summary>
        /// Called by the messenger for every reply. The raw reply is first forwarded on the calling
        /// thread to each created theme except the advanced-setup one. State and UI updates are
        /// then queued with BeginInvoke, so this handler returns without waiting for them.
        /// </summary>
        private void Messenger_DataReceived(int returncode, long nQueueSN, string ReceivedMessage)
        {
            if (DebugMode == 0xff00)
                Console.WriteLine(String.Format("SELLANOR: Messenger_DataReceived returncode {0} nQueueSN {1} ReceivedMessage {2}", returncode, nQueueSN, ReceivedMessage));

            if (DataThemeA != null)
                DataThemeA.Messenger_DataReceived(returncode, nQueueSN, ReceivedMessage);

            if (clockValue != null)
                clockValue.Messenger_DataReceived(returncode, nQueueSN, ReceivedMessage);

            if (calendarValue != null)
                calendarValue.Messenger_DataReceived(returncode, nQueueSN, ReceivedMessage);

            if (albumValue != null)
                albumValue.Messenger_DataReceived(returncode, nQueueSN, ReceivedMessage);

            if (memoValue != null)
                memoValue.Messenger_DataReceived(returncode, nQueueSN, ReceivedMessage);

            if (webcamValue != null)
                webcamValue.Messenger_DataReceived(returncode, nQueueSN, ReceivedMessage);

            if (weatherValue != null)
                weatherValue.Messenger_DataReceived(returncode, nQueueSN, ReceivedMessage);

            if (rssValue != null)
                rssValue.Messenger_DataReceived(returncode, nQueueSN, ReceivedMessage);

            Dispatcher.BeginInvoke(new Action(() =>
            {
                switch (returncode)
                {
                    case 100:
                        nTryCount = 0;
                        bDeviceConnected = true;

                        break;
                    case 101:
                        bDeviceConnected = false;
                        break;
                    case 102:
                    case 103:
                    case 104:
                        nTryCount++;
                        // Disconnects with code 101 after more than 36 consecutive 102–104 codes;
                        // a 100 or 201 in between restarts the count.
                        if ((nTryCount > 36) && (this.messenger != null))
                        {
                            this.messenger.SafeStop(101);
                        }
                        break;
                    //更新顯示的資料
                    case 201:

                        nTryCount = 0;

                        // Only replies containing "version" are parsed, as MyFWInfoData from the
                        // first embedded JSON object. A field value of -1 means it was not
                        // supplied, and its registry value is left untouched.
                        if (ReceivedMessage.Contains("version"))
                        {
                            Console.WriteLine(OEMManager.Current.APP_NAME + ": System:" + strUSB_pid + " : " + ReceivedMessage);
                            var MyData = JsonConvert.DeserializeObject<MyClassLibrary.LCD.MyFWInfoData>(ExtractFirstJsonObject(ReceivedMessage));
                            if (MyData != null)
                            {
                                int nbrightness = MyData.Brightness;
                                int degree = MyData.Degree;
                                int mode = MyData.Mode;
                                int space = MyData.Space;
                                int logo = MyData.Logo;
                                int timeout = MyData.Timeout;

                                if (space != -1)
                                {
                                    if (this.settingsManager != null) this.settingsManager.SetDWordValue("HD Space", space);
                                }
                                if (nbrightness != -1)
                                {
                                    int n = nbrightness;
                                    if (this.settingsManager != null) this.settingsManager.SetDWordValue("Brightness", n);

                                    // Setting the slider after the UI is ready raises
                                    // ValueChanged, which schedules a send of the same value 200
                                    // ms later unless it equals the last applied brightness.
                                    this._BrightnessSlider.Value = (double)n;
                                    this._BrightnessValue.Text = n.ToString() + "%";
                                    this.BrightnessSliderValue = n;
                                }
                                if (logo != -1)
                                {
                                    if (this.settingsManager != null) this.settingsManager.SetDWordValue("Logo", logo);
                                }

                                // StartupScreenMode is stored even when logo is -1. Only 1 or 2
                                // changes the radio buttons. Checking one that was not checked
                                // raises its Checked handler, which sends that logo choice back to
                                // the device.
                                this.StartupScreenMode = logo;
                                switch (logo)
                                {
                                    case 1:
                                        if (StartupScreen_Default.IsChecked != true)
                                            StartupScreen_Default.IsChecked = true;
                                        break;
                                    case 2:
                                        if (StartupScreen_Custom.IsChecked != true)
                                            StartupScreen_Custom.IsChecked = true;
                                        break;

                                }

                                if (timeout != -1)
                                {
                                    int n = timeout;
                                    if (this.settingsManager != null) this.settingsManager.SetDWordValue("Timeout", n);
                                }

                                // Rotations other than 0/90/180/270 (for example 45) show as 0 and
                                // set RotateDirValue to 0, but the raw degree is still written to
                                // the registry below. A newly checked rotation button sends its
                                // direction back to the device.
                                this.RotateDirValue = degree;
                                switch (degree)
                                {
                                    case 0:
                                        if (radioDegree1.IsChecked != true)
                                            radioDegree1.IsChecked = true;
                                        break;
                                    case 90:
                                        if (radioDegree2.IsChecked != true)
                                            radioDegree2.IsChecked = true;
                                        break;
                                    case 180:
                                        if (radioDegree3.IsChecked != true)
                                            radioDegree3.IsChecked = true;
                                        break;
                                    case 270:
                                        if (radioDegree4.IsChecked != true)
                                            radioDegree4.IsChecked = true;
                                        break;
                                    default:
                                        if (radioDegree1.IsChecked != true)
                                            radioDegree1.IsChecked = true;
                                        this.RotateDirValue = 0;
                                        break;
                                }
                                // Called after both the slider and RotateDirValue are updated, so
                                // the themes receive the device's current values.
                                this.SetBrightnessRotate();
                                
                                if (this.settingsManager != null) this.settingsManager.SetDWordValue("Degree", degree);

                                if (this.settingsManager != null) this.settingsManager.SetDWordValue("Mode", mode);
                                this.ModeSetting = mode;
                                // The low nibble is the clock position. For example, mode 0x12
                                // gives 2 and checks HWTimePosB; values 4–15 change no button.
                                // ModeSetting is assigned first because the HWTime Checked
                                // handler, if raised, builds its mode word from it.
                                this.HWTimePOS = mode & 0x0F;
                                Console.WriteLine(String.Format("SELLANOR: Messenger_DataReceived() :Mode:{0} , TimePOS: {1}", this.ModeSetting,this.HWTimePOS));

                                switch (this.HWTimePOS)
                                {
                                    case 0:
                                        if (HWTimePosOFF.IsChecked != true)
                                            HWTimePosOFF.IsChecked = true;
                                        break;
                                    case 1:
                                        if (HWTimePosA.IsChecked != true)
                                            HWTimePosA.IsChecked = true;
                                        break;
                                    case 2:
                                        if (HWTimePosB.IsChecked != true)
                                            HWTimePosB.IsChecked = true;
                                        break;
                                    case 3:
                                        if (HWTimePosC.IsChecked != true)
                                            HWTimePosC.IsChecked = true;
                                        break;
                                }
                                var sn = MyData.SN ?? "Unknown";
                                if (this.settingsManager != null) this.settingsManager.SetStringValue("SN", sn);

                                if (MyData.Version != null)
                                {
                                    var app = MyData.Version.App ?? "Unknown";
                                    var fw = MyData.Version.Firmware ?? "Unknown";
                                    var hw = MyData.Version.Hardware ?? "Unknown";

                                    // Strips a leading 'V' for numeric use; for example, "V1.0.12"
                                    // becomes "1.0.12". The untrimmed text goes to the registry
                                    // and the UI.
                                    strFWVersion_AP = app.TrimStart('V');

                                    if (this.settingsManager != null)
                                    {
                                        this.settingsManager.SetStringValue("AP Version", app);
                                        this.settingsManager.SetStringValue("F/W Version", fw);
                                        this.settingsManager.SetStringValue("H/W Version", hw);
                                    }

                                    this.APVerText.Text = app;
                                    this.FWVerText.Text = fw;
                                    this.HWVerText.Text = hw;
                                    this.SNText.Text = sn;

                                    if (this.messenger != null)
                                    {
                                        if (!this.messenger.Status())
                                        {

                                        }
                                        else
                                        {
                                            // Protocol selection, applied only while the link is
                                            // up: an app version earlier than V1.0.10 switches the
                                            // messenger to its old protocol, and any other version
                                            // clears that flag.
                                            if (GACommanFun.IsVersionBefore(app, "V1.0.10"))
                                            {
                                                this.messenger.bUseOldProtocol = true;
                                            }
                                            else
                                            {
                                                this.messenger.bUseOldProtocol = false;
                                            }
                                        }

                                    }
                                }
                            }
                        }

                        break;
                    default:
                        break;
                }
            }), null);
        }

        //處理透明的操作畫面
        public void Open_Warning_MessageBox()
        {
        }

        public void Close_Warning_MessageBox()
        {
        }

        /// <summary>
        /// Overlay selector by i: 1 brightness (slider focused), 2 rotation, 3 waiting, 4 hides the
        /// overlay, 5 advanced, 6 video cropping. Each call hides every panel not selected; for 5
        /// and 6 the overlay remains visible.
        /// </summary>
        public void Open_Brightness_Rotation_Waiting(int i = 1)
        {
            ViewWindow.Visibility = Visibility.Visible;
            _Brightness.Visibility = i == 1 ? Visibility.Visible : Visibility.Hidden;
            _Rotation.Visibility = i == 2 ? Visibility.Visible : Visibility.Hidden;
            _WaitingBox.Visibility = i == 3 ? Visibility.Visible : Visibility.Hidden;
            if (i == 1)
            {
                _BrightnessSlider.Focus();
                Keyboard.Focus(_BrightnessSlider);
            }

            if (i == 4)
            {
                ViewWindow.Visibility = Visibility.Hidden;
                _WaitingBox.Visibility = Visibility.Hidden;
            }
            _Advance.Visibility = i == 5 ? Visibility.Visible : Visibility.Hidden;
            VideoCropping.Visibility = i == 6 ? Visibility.Visible : Visibility.Hidden;
        }

        /// <summary>
        /// Collapses the overlay and pushes the current slider value and rotation to every created
        /// theme.
        /// </summary>
        public void Close_Brightness_Rotation()
        {
            ViewWindow.Visibility = Visibility.Collapsed;
            this.SetBrightnessRotate();
        }

        // Slider 拖曳完成時觸發
        private void _BrightnessSlider_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            this.SetBrightness();
        }

        /// <summary>
        /// Takes the brightness from the slider, then passes it and RotateDirValue to each created
        /// theme through its reply handler, as pseudo code 1000 (brightness) and 2000 (rotation)
        /// with queue number 0. For example, "80" and then "270". The advanced-setup theme is not
        /// included.
        /// </summary>
        public void SetBrightnessRotate()
        {
            this.BrightnessSliderValue = (int)_BrightnessSlider.Value;

            if (DataThemeA != null)
            {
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

        /// <summary>
        /// Sets the slider and label. When the UI is ready, this raises ValueChanged, which
        /// rewrites the label as "50 %" and schedules a debounced send of the new value.
        /// </summary>
        public void SetValue_Brightness(double i)
        {
            _BrightnessSlider.Value = i;
            _BrightnessValue.Text = i.ToString() + "%";
        }

        /// <summary>
        /// i is 1-based (1 checks the first child). It must lie between 1 and the child count, and
        /// that child must be a RadioButton. The resulting Checked event sends the matching
        /// direction to the device.
        /// </summary>
        public void SetValue_Rotation(int i)
        {
            (StackPanel_Rotation.Children[i - 1] as RadioButton).IsChecked = true;
        }


        private void Border_MouseDownSetBrightness(object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Maps the four buttons to 0/90/180/270 degrees and sends the matching direction. When the
        /// link is down, nothing is sent and RotateDirValue keeps its old value, although the
        /// button shows the new choice.
        /// </summary>
        private void Rotation_RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            RadioButton rd = sender as RadioButton;
            if (rd == null) return;
            if (this.messenger != null)
            {
                if (this.messenger.Status())
                {
                    if (rd == radioDegree1)
                    {
                        lCurrentQueueSN = messenger.SendDirection(RotateDir.DirNormal);
                        RotateDirValue = 0;
                    }
                    else if (rd == radioDegree2)
                    {
                        lCurrentQueueSN = messenger.SendDirection(RotateDir.Dir90Deg);
                        RotateDirValue = 90;
                    }
                    else if (rd == radioDegree3)
                    {
                        lCurrentQueueSN = messenger.SendDirection(RotateDir.Dir180Deg);
                        RotateDirValue = 180;
                    }
                    else if (rd == radioDegree4)
                    {
                        lCurrentQueueSN = messenger.SendDirection(RotateDir.Dir270Deg);
                        RotateDirValue = 270;
                    }
                }

            }
        }

        private void Border_MouseDownSetRotation(object sender, MouseButtonEventArgs e)
        {
        }

        private void Border_MouseDownSetWarning(object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// One-shot 200 ms debounce. Each tick stops the timer and applies whatever value is
        /// pending at that moment.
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
        /// Keyboard or programmatic changes restart the 200 ms wait. For example, 50 → 51 → 52 in
        /// quick steps sends only 52, 200 ms after the last step. During a mouse drag the timer
        /// stays stopped and the release applies the value.
        /// </summary>
        private void _BrightnessSlider_ValueChanged(
            object sender,
            RoutedPropertyChangedEventArgs<double> e)
        {
            if (!_brightnessUiReady)
                return;

            int value = (int)e.NewValue;
            _BrightnessValue.Text = $"{value} %";
            this._pendingBrightness = value;

            // 非拖曳時重新開始計時
            if (!_isDraggingBrightness)
            {
                _brightnessApplyTimer.Stop();
                _brightnessApplyTimer.Start();
            }
        }



        /// <summary>
        /// Any left press on the slider, including on its track, marks a drag and cancels a pending
        /// timed send.
        /// </summary>
        private void _BrightnessSlider_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _isDraggingBrightness = true;
            _brightnessApplyTimer.Stop();
        }

        /// <summary>
        /// Applies the pending value at release without waiting for the timer.
        /// </summary>
        private void _BrightnessSlider_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            _isDraggingBrightness = false;
            ApplyBrightness(_pendingBrightness);
        }

        /// <summary>
        /// Skips -1 (nothing pending) and repeats of the last applied value. The value counts as
        /// applied even when SetLcdBrightness cannot send because the link is down.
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


        private void _BrightnessSlider_PreviewKeyDown(object sender, KeyEventArgs e)
        {
        }

        /// <summary>
        /// Sends only while the link is up; the label is refreshed only after a send.
        /// </summary>
        private void SetLcdBrightness(int value)
        {
            // 觸發資料傳輸，例如送訊息到LCD裝置
            if (this.messenger != null)
            {
                if (this.messenger.Status())
                {
                    lCurrentQueueSN = this.messenger.SendBrightness(value);
                    _BrightnessValue.Text = (value).ToString() + "%";
                }
            }
        }

        /// <summary>
        /// Hooked to the track thumb in MainWindow_Loaded. It sends the current slider value
        /// without the repeat check, so a drag can end with both this send and the mouse-up send.
        /// </summary>
        private void Thumb_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            this.SetBrightness();
        }


        private void SetBrightness()
        {
            int i = (int)(_BrightnessSlider.Value);
            // 觸發資料傳輸，例如送訊息到LCD裝置
            if (this.messenger != null)
            {
                if (this.messenger.Status())
                {
                    lCurrentQueueSN = this.messenger.SendBrightness(i);
                    _BrightnessValue.Text = (i).ToString() + "%";
                }
            }
        }

        /// <summary>
        /// The value 0xff means reuse the stored HWTimePOS. A non-zero position sends preset 0
        /// first and then the position; for example, 2 sends 0 then 2, while 0 sends 0 once. This
        /// method requires a non-null messenger and does not check the link.
        /// </summary>
        public void ResetClockPosition(int TimePOS)
        {
            if (TimePOS == 0xff)
                TimePOS = this.HWTimePOS;

            if (TimePOS != 0)
            {
                lCurrentQueueSN = messenger.SendPresetThemeId(0L);
            }

            lCurrentQueueSN = messenger.SendPresetThemeId(TimePOS);
            Console.WriteLine(String.Format("{0}: ChioneLCD: ResetClockPosition {1}", OEMManager.Current.APP_NAME, TimePOS));
        }

        /// <summary>
        /// Replaces the low nibble of the stored mode with the chosen position. For example,
        /// ModeSetting 0x23 with HWTimePosB gives (0x23 &amp; 0xfff0) | 2 = 0x22. The mask also
        /// drops bits above 15. ModeSetting itself is not updated here; only HWTimePOS changes.
        /// </summary>
        private void HWTime_RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            int mode = 0;

            RadioButton rd = sender as RadioButton;
            if (rd == null) return;
            if (this.messenger != null)
            {
                if (this.messenger.Status())
                {
                    if (rd == HWTimePosA)
                    {
                        this.HWTimePOS = 1;
                        mode = (this.ModeSetting & 0xfff0) | this.HWTimePOS;

                        // Positions A–C reset the preset to 0 before sending the new one, like
                        // ResetClockPosition; OFF sends 0 once.
                        lCurrentQueueSN = messenger.SendPresetThemeId(0L);
                        lCurrentQueueSN = messenger.SendPresetThemeId(this.HWTimePOS);
                        lCurrentQueueSN = messenger.SendMode(mode);
                    }
                    else if (rd == HWTimePosB)
                    {
                        this.HWTimePOS = 2;
                        mode = (this.ModeSetting & 0xfff0) | this.HWTimePOS;

                        lCurrentQueueSN = messenger.SendPresetThemeId(0L);
                        lCurrentQueueSN = messenger.SendPresetThemeId(this.HWTimePOS);
                        lCurrentQueueSN = messenger.SendMode(mode);
                    }
                    else if (rd == HWTimePosC)
                    {
                        this.HWTimePOS = 3;
                        mode = (this.ModeSetting & 0xfff0) | this.HWTimePOS;

                        lCurrentQueueSN = messenger.SendPresetThemeId(0L);
                        lCurrentQueueSN = messenger.SendPresetThemeId(this.HWTimePOS);
                        lCurrentQueueSN = messenger.SendMode(mode);
                    }
                    else if (rd == HWTimePosOFF)
                    {
                        this.HWTimePOS = 0;
                        mode = (this.ModeSetting & 0xfff0) | this.HWTimePOS;

                        lCurrentQueueSN = messenger.SendPresetThemeId(this.HWTimePOS);
                        lCurrentQueueSN = messenger.SendMode(mode);
                    }
                }

            }
        }

        /// <summary>
        /// Sends 1 for the default startup screen and 2 for the custom one, only while the link is
        /// up; StartupScreenMode changes only when the command is sent.
        /// </summary>
        private void StartupScreen_RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            RadioButton rd = sender as RadioButton;
            if (rd == null) return;
            if (this.messenger != null)
            {
                if (this.messenger.Status())
                {
                    if (rd == StartupScreen_Default)
                    {
                        this.StartupScreenMode = 1;
                        lCurrentQueueSN = messenger.SendStartupLogo(1);
                    }
                    else if (rd == StartupScreen_Custom)
                    {
                        this.StartupScreenMode = 2;
                        lCurrentQueueSN = messenger.SendStartupLogo(2);
                    }
                }

            }
        }

        /// <summary>
        /// Clears the clock position before rebooting. If OFF was not already checked, its Checked
        /// handler queues preset 0 and the updated mode ahead of the reboot command.
        /// </summary>
        private void Border_MouseDownSetReboot(object sender, MouseButtonEventArgs e)
        {
            if (this.messenger != null)
            {
                if (this.messenger.Status())
                {
                    HWTimePOS = 0;
                    HWTimePosOFF.IsChecked = true;

                    this.lCurrentQueueSN = this.messenger.SendReboot(true);
                }

            }
        }

        /// <summary>
        /// Factory reset, done only while the link is up. It deletes the theme subkeys and Main
        /// before their parent key, deletes the per-product settings file, clears the clock
        /// position, asks the device to recover, and then shows and persists theme 1.
        /// </summary>
        private void Button_SetLoadDefault(object sender, RoutedEventArgs e)
        {
            if (this.messenger != null)
            {
                if (this.messenger.Status())
                {
                    if (this.settingsManagerMain != null)
                    {
                        this.settingsManagerMain.DeleteRegistryKey("Software\\" + OEMManager.Current.APP_NAME + "\\" + strUSB_pid + "_LCD_Display\\AlbumTheme");
                        this.settingsManagerMain.DeleteRegistryKey("Software\\" + OEMManager.Current.APP_NAME + "\\" + strUSB_pid + "_LCD_Display\\CalendarTheme");
                        this.settingsManagerMain.DeleteRegistryKey("Software\\" + OEMManager.Current.APP_NAME + "\\" + strUSB_pid + "_LCD_Display\\ClockTheme");
                        this.settingsManagerMain.DeleteRegistryKey("Software\\" + OEMManager.Current.APP_NAME + "\\" + strUSB_pid + "_LCD_Display\\MemoTheme");
                        this.settingsManagerMain.DeleteRegistryKey("Software\\" + OEMManager.Current.APP_NAME + "\\" + strUSB_pid + "_LCD_Display\\Main");
                        this.settingsManagerMain.DeleteRegistryKey("Software\\" + OEMManager.Current.APP_NAME + "\\" + strUSB_pid + "_LCD_Display");
                    }

                    // Builds the same path as the UsrFile field.
                    String UsrFile = Path.Combine(GallaRo.AppLocalPaths.ConfigFolder, strUSB_pid + "_DataTheme.zus");
                    if (File.Exists(UsrFile))
                    {
                        File.Delete(UsrFile);
                    }

                    HWTimePOS = 0;
                    HWTimePosOFF.IsChecked = true;

                    this.lCurrentQueueSN = this.messenger.SendRecovery();
                    nCurrentStartTheme = 1;
                    SwitchTheme(nCurrentStartTheme, true);
                }
            }
        }

        /// <summary>
        /// Same reset steps as Button_SetLoadDefault, reached from a mouse-down instead of a button
        /// click; the two must be kept in step.
        /// </summary>
        private void Border_MouseDownSetLoadDefault(object sender, MouseButtonEventArgs e)
        {
            if (this.messenger != null)
            {
                if (this.messenger.Status())
                {
                    if (this.settingsManagerMain != null)
                    {
                        this.settingsManagerMain.DeleteRegistryKey("Software\\" + OEMManager.Current.APP_NAME + "\\" + strUSB_pid + "_LCD_Display\\AlbumTheme");
                        this.settingsManagerMain.DeleteRegistryKey("Software\\" + OEMManager.Current.APP_NAME + "\\" + strUSB_pid + "_LCD_Display\\CalendarTheme");
                        this.settingsManagerMain.DeleteRegistryKey("Software\\" + OEMManager.Current.APP_NAME + "\\" + strUSB_pid + "_LCD_Display\\ClockTheme");
                        this.settingsManagerMain.DeleteRegistryKey("Software\\" + OEMManager.Current.APP_NAME + "\\" + strUSB_pid + "_LCD_Display\\MemoTheme");
                        this.settingsManagerMain.DeleteRegistryKey("Software\\" + OEMManager.Current.APP_NAME + "\\" + strUSB_pid + "_LCD_Display\\Main");
                        this.settingsManagerMain.DeleteRegistryKey("Software\\" + OEMManager.Current.APP_NAME + "\\" + strUSB_pid + "_LCD_Display");
                    }
                    String UsrFile = Path.Combine(GallaRo.AppLocalPaths.ConfigFolder, strUSB_pid + "_DataTheme.zus");
                    if (File.Exists(UsrFile))
                    {
                        File.Delete(UsrFile);
                    }
                    HWTimePOS = 0;
                    HWTimePosOFF.IsChecked = true;

                    this.lCurrentQueueSN = this.messenger.SendRecovery();
                    nCurrentStartTheme = 1;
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

        /// <summary>
        /// Lists the top-level *.mp4 files, creating the folder if needed. A cache entry is created
        /// for each new path, and every entry not yet marked loaded gets the placeholder bitmap as
        /// its thumbnail. Per-file and total times are logged.
        /// </summary>
        private void StartCreateEmptyVideoThumbnailList(string folderPath, ObservableCollection<VideoData> videoCollection, Dictionary<string, VideoData> videoCache)
        {
            Stopwatch getImageFileFunctionTimer = Stopwatch.StartNew();
            GACommonMedia.EnsureDirectoryExists(folderPath);
            List<string> videoFiles = Directory.EnumerateFiles(folderPath, "*.mp4", SearchOption.TopDirectoryOnly).ToList();
            Console.WriteLine($"ChioneLCDMain: StartCreateEmptyVideoThumbnailList() :Find:{folderPath} : count: {videoFiles.Count}");
            int nTotalFileCount = videoFiles.Count;
            int n = 1;
            //創建s{nFlag}_Folder中尚未有縮略圖的檔案列表
            foreach (var file in videoFiles)
            {
                Stopwatch loadImageFunctionTimer = Stopwatch.StartNew();
                VideoData videoData;
                if (!videoCache.TryGetValue(file, out videoData))
                {
                    // 緩存裡不存在，創建 VideoData 實例
                    videoData = new VideoData
                    {
                        VideoPath = file,
                        IsDataLoaded = false // 初始化為未加載狀態
                    };
                    videoCache[file] = videoData; // 添加到緩存
                }

                if (!videoCache[file].IsDataLoaded)
                {
                    // The Image element only serves to build the placeholder BitmapImage from the
                    // pack URI; only its Source is kept.
                    Image image = new Image();
                    image.Source = new BitmapImage(new Uri("pack://application:,,,/Img/Common/VDO_placeholder.png"));
                    videoCache[file].Thumbnail = image.Source as BitmapSource;
                }
                loadImageFunctionTimer.Stop();
                Console.WriteLine($"ChioneLCDMain:StartCreateEmptyVideoThumbnailList({n}/{nTotalFileCount}) Execution time: {loadImageFunctionTimer.ElapsedMilliseconds} Milliseconds");
                n++;
            }

            getImageFileFunctionTimer.Stop();
            Console.WriteLine($"ChioneLCDMain:StartCreateEmptyVideoThumbnailList({nTotalFileCount}) Total execution time: {getImageFileFunctionTimer.ElapsedMilliseconds} Milliseconds");
        }

        /// <summary>
        /// Enumerates png, jpg, jpeg and bmp files in the top folder, one pattern at a time, so
        /// results are grouped by extension. Each not-yet-loaded entry is decoded into an 80-pixel
        /// thumbnail synchronously on this thread.
        /// </summary>
        private void StartCreateEmptyImageThumbnailList(string folderPath, ObservableCollection<ImageData> imageCollection, Dictionary<string, ImageData> imageCache)
        {
            Stopwatch getImageFileFunctionTimer = Stopwatch.StartNew();
            GACommonMedia.EnsureDirectoryExists(folderPath);
            List<string> imageFiles = new string[]
            {
                    "*.png", "*.jpg", "*.jpeg", "*.bmp"
            }
            .SelectMany(ext => Directory.EnumerateFiles(folderPath, ext, SearchOption.TopDirectoryOnly)).ToList();

            Console.WriteLine($"ChioneLCDMain:StartCreateEmptyImageThumbnailList(): Find:{folderPath} : count: {imageFiles.Count}");
            int nTotalFileCount = imageFiles.Count;
            int n = 1;
            //創建sN_Folder中尚未有縮略圖的檔案列表
            foreach (var file in imageFiles)
            {
                Stopwatch loadImageFunctionTimer = Stopwatch.StartNew();
                ImageData imageData;
                if (!imageCache.TryGetValue(file, out imageData))
                {
                    // 緩存裡不存在，創建 ImageData 實例
                    imageData = new ImageData
                    {
                        ImagePath = file,
                        IsDataLoaded = false // 初始化為未加載狀態
                    };
                    imageCache[file] = imageData; // 添加到緩存
                }

                if (!imageCache[file].IsDataLoaded)
                {
                    LoadImageFile(file, imageCache[file], 80);
                }
                loadImageFunctionTimer.Stop();
                Console.WriteLine($"ChioneLCDMain:StartCreateEmptyImageThumbnailList({n}/{nTotalFileCount}) Execution time: {loadImageFunctionTimer.ElapsedMilliseconds} Milliseconds");

                n++;
            }

            getImageFileFunctionTimer.Stop();
            Console.WriteLine($"ChioneLCDMain:StartCreateEmptyImageThumbnailList({nTotalFileCount}) Total execution time: {getImageFileFunctionTimer.ElapsedMilliseconds} Milliseconds");
        }

        private void LoadImageFile2(string filePath, ImageData imageCacheItem, int maxDimension = 80)
        {
            try
            {
                // 載入原始影像
                BitmapImage fullImage = new BitmapImage();
                fullImage.BeginInit();
                fullImage.UriSource = new Uri(filePath);
                fullImage.CacheOption = BitmapCacheOption.OnLoad;
                fullImage.EndInit();
                int originalWidth = fullImage.PixelWidth;
                int originalHeight = fullImage.PixelHeight;

                // 計算縮放比例 (適應最大尺寸限制)
                double scale = Math.Min((double)maxDimension / originalWidth,
                                        (double)maxDimension / originalHeight);

                // 如果縮放比例大於等於 1，直接使用原始影像 (避免放大)
                if (scale >= 1.0)
                {
                    // 冻结位图以提高性能
                    fullImage.Freeze();
                    imageCacheItem.Thumbnail = fullImage;
                    imageCacheItem.Dimensions = (originalWidth, originalHeight);
                }
                else
                {
                    // 使用 TransformedBitmap 進行縮放
                    TransformedBitmap thumbnailImage = new TransformedBitmap(
                        fullImage, new ScaleTransform(scale, scale));
                    imageCacheItem.Thumbnail = thumbnailImage;
                    imageCacheItem.Dimensions = (thumbnailImage.PixelWidth, thumbnailImage.PixelHeight);
                }
                imageCacheItem.IsDataLoaded = true;

                Console.WriteLine($"ChioneLCDMain:LoadImageFile({filePath}) : Success to get image data ({imageCacheItem.Dimensions.Width}x{imageCacheItem.Dimensions.Height})");
            }
            catch (Exception ex)
            {
                // 加載失敗時使用預設圖片
                Console.WriteLine($"ChioneLCDMain:LoadImageFile({filePath}) : Failed to load image: {ex.Message}");
                BitmapImage fallbackImage = new BitmapImage();
                fallbackImage.BeginInit();
                fallbackImage.UriSource = new Uri("pack://application:,,,/Img/Common/FAIL_placeholder.png", UriKind.Absolute);
                fallbackImage.CacheOption = BitmapCacheOption.OnLoad;
                fallbackImage.EndInit();
                fallbackImage.Freeze(); // 冻结后台线程创建的对象
                imageCacheItem.Thumbnail = fallbackImage;
            }
        }

        /// <summary>
        /// Decodes the image once to read its size, then decodes it again at the scaled size so
        /// only a small bitmap is kept. For example, 1920×1080 gives scale min(80/1920, 80/1080) =
        /// 0.0417, which yields 80×45. Smaller images are scaled up: 40×20 gives scale 2 and 80×40.
        /// </summary>
        private void LoadImageFile(string filePath, ImageData imageCacheItem, int maxDimension = 80)
        {
            try
            {
                // 載入原始影像
                BitmapImage fullImage = new BitmapImage();
                fullImage.BeginInit();
                fullImage.UriSource = new Uri(filePath);
                fullImage.CacheOption = BitmapCacheOption.OnLoad;
                fullImage.EndInit();

                double originalWidth = fullImage.PixelWidth;
                double originalHeight = fullImage.PixelHeight;

                double scale = Math.Min((double)maxDimension / originalWidth, (double)maxDimension / originalHeight);

                fullImage = new BitmapImage();
                fullImage.BeginInit();
                fullImage.UriSource = new Uri(filePath);
                fullImage.CacheOption = BitmapCacheOption.OnLoad;
                fullImage.DecodePixelWidth = (int)(originalWidth * scale);
                fullImage.DecodePixelHeight = (int)(originalHeight * scale);
                fullImage.EndInit();
                // Freezing makes the bitmap read-only, so it can be used from threads other than
                // the one that created it.
                fullImage.Freeze(); // 冻结位图，提升后续渲染与跨线程访问的稳定性

                int imageWidth = fullImage.PixelWidth;
                int imageHeight = fullImage.PixelHeight;

                imageCacheItem.Thumbnail = fullImage;
                imageCacheItem.Dimensions = (imageWidth, imageHeight);
                imageCacheItem.IsDataLoaded = true;
                Console.WriteLine($"ChioneLCDMain:LoadImageFile({filePath}) : Success to get image data({imageWidth}x{imageHeight})");

            }
            catch (Exception ex)
            {
                // 加載失敗時使用預設圖片
                Console.WriteLine($"ChioneLCDMain:LoadImageFile({filePath}) : Failed to load image: {ex.Message}");
                // On any failure the placeholder is built on the UI thread and IsDataLoaded stays
                // false, so the next scan of the folder tries this file again.
                this.Dispatcher.Invoke(() =>
                {
                    BitmapImage fallbackImage = new BitmapImage();
                    fallbackImage.BeginInit();
                    fallbackImage.UriSource = new Uri("pack://application:,,,/Img/Common/FAIL_placeholder.png", UriKind.Absolute);
                    fallbackImage.EndInit();
                    imageCacheItem.Thumbnail = fallbackImage;
                });
            }
        }

        /// <summary>
        /// Power-notification handler. It runs its work synchronously on the UI thread, blocking
        /// the caller until that work finishes, and returns 0 for every event. Only automatic
        /// resume and suspend act on the device; the other events are only logged.
        /// </summary>
        public int DeviceNotifyCallback(IntPtr context, int type, IntPtr setting)
        {
            this.Dispatcher.Invoke(() =>
            {
                switch (type)
                {
                    case PBT_APMPOWERSTATUSCHANGE:
                        GallaRo.GACommanFun.AppendLogWithTimestamp("DeviceNotifyCallback:Power status has changed.");
                        break;
                    case PBT_APMRESUMEAUTOMATIC:
                        GallaRo.GACommanFun.AppendLogWithTimestamp("DeviceNotifyCallback:Operation is resuming automatically from a low-power state.");
                        {
                            // Resume: restarts the link, which reuses the messenger stopped on
                            // suspend. Only themes 1–7 get their resume step, and the device is
                            // told to resume afterwards.
                            this.startConnect();
                            if (this.messenger != null && this.messenger.Status())
                            {
                                switch (nCurrentStartTheme)
                                {
                                    case THEME_ID01:
                                    case THEME_ID02:
                                    case THEME_ID03:
                                        if (DataThemeA != null)
                                            DataThemeA.ReturnFromAPM_RESUMEAUTOMATIC(messenger, this.nCurrentStartTheme);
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
                                lCurrentQueueSN = messenger.SendPowerState(PowerState.pw_resume);
                            }
                        }
                        break;
                    case PBT_APMRESUMESUSPEND:
                        GallaRo.GACommanFun.AppendLogWithTimestamp("DeviceNotifyCallback:Operation is resuming from a low-power state.");
                        break;
                    case PBT_APMSUSPEND:
                        GallaRo.GACommanFun.AppendLogWithTimestamp("DeviceNotifyCallback:System is suspending operation.");
                        {
                            // Suspend and OSD-off are sent before and after stopping the themes.
                            // StopAllTheme clears the messenger queue, so anything still queued
                            // from the first pair can be dropped, while the second pair is queued
                            // after that clear.
                            if (this.messenger != null && this.messenger.Status())
                            {
                                lCurrentQueueSN = messenger.SendPowerState(PowerState.pw_suspend, true);
                                lCurrentQueueSN = messenger.SendOSDState(false);
                            }
                            //====================================================
                            StopAllTheme(nCurrentStartTheme);
                            //====================================================
                            if (this.messenger != null && this.messenger.Status())
                            {
                                lCurrentQueueSN = messenger.SendPowerState(PowerState.pw_suspend, true);
                                lCurrentQueueSN = messenger.SendOSDState(false);

                                GallaRo.GACommanFun.AppendLogWithTimestamp("All transfers have been stopped. Keeping SerialPort open.");
                            }

                            // Closes the link with code 101 after a 100 ms pause but keeps the
                            // messenger object, so the resume branch can start it again.
                            if (this.messenger != null)
                            {
                                Thread.Sleep(100);
                                this.messenger.SafeStop(101);
                                GallaRo.GACommanFun.AppendLogWithTimestamp("All transfers have been stopped and  SerialPort close.");
                            }

                        }
                        break;
                    case PBT_POWERSETTINGCHANGE:
                        GallaRo.GACommanFun.AppendLogWithTimestamp("DeviceNotifyCallback:A power setting change event has been received.");
                        break;

                    default:
                        GallaRo.GACommanFun.AppendLogWithTimestamp("DeviceNotifyCallback:Unknown power status change.");
                        break;
                }
            });
            return 0; //broadcast event ignored
        }

        private int PowerStatus = 0;


        /// <summary>
        /// At logoff or shutdown, the device is put to sleep and its OSD turned off; the link
        /// itself is left open.
        /// </summary>
        public void OnSessionEnding(object sender, SessionEndingEventArgs e)
        {
            Console.WriteLine(OEMManager.Current.APP_NAME + ": The system is shutting down or logging off. Reason:" + e.Reason.ToString());
            GallaRo.GACommanFun.AppendLogWithTimestamp($"The system is shutting down or logging off. Reason: {e.Reason}");

            if (this.messenger != null && this.messenger.Status())
            {
                lCurrentQueueSN = messenger.SendPowerState(PowerState.pw_suspend, true);
                lCurrentQueueSN = messenger.SendOSDState(false);
            }
        }

        /// <summary>
        /// Same device commands as OnSessionEnding, sent again once the session has ended.
        /// </summary>
        public void OnSessionEnded(object sender, SessionEndedEventArgs e)
        {

            Console.WriteLine(OEMManager.Current.APP_NAME + ": The system has been shut down or logged off. Reason:" + e.Reason.ToString());
            GallaRo.GACommanFun.AppendLogWithTimestamp($"The system has been shut down or logged off. Reason: {e.Reason}");

            if (this.messenger != null && this.messenger.Status())
            {
                lCurrentQueueSN = messenger.SendPowerState(PowerState.pw_suspend, true);
                lCurrentQueueSN = messenger.SendOSDState(false);
            }
        }

        private void Service_OnChangeLanguage(string lang)
        {
            ChangeLanguage(lang);
        }
        /// <summary>
        /// Builds a language dictionary from a relative URI. Known codes map to named files; any
        /// other code is formatted into the file name, for example "fr" becomes
        /// "..\Lang\Zenrilin-Cast.fr.xaml". Load errors are caught. The switch that takes effect is
        /// done by LanguageManager with the original code.
        /// </summary>
        public void ChangeLanguage(String lang)
        {
            ResourceDictionary dict = new ResourceDictionary();
            Console.WriteLine($"@@@ ~ HID B5388 Change Language ~ @@@");
            try
            {
                if (lang == "zh")
                {
                    dict.Source = new Uri("..\\Lang\\Zenrilin-Cast.zh-TW.xaml", UriKind.Relative);
                }
                else if (lang == "en")
                {
                    dict.Source = new Uri("..\\Lang\\Zenrilin-Cast.en.xaml", UriKind.Relative);
                }
                else if (lang == "es")
                {
                    dict.Source = new Uri("..\\Lang\\Zenrilin-Cast.es.xaml", UriKind.Relative);
                }
                else if (lang == "ko")
                {
                    dict.Source = new Uri("..\\Lang\\Zenrilin-Cast.ko.xaml", UriKind.Relative);
                }
                else if (lang == "ru")
                {
                    dict.Source = new Uri("..\\Lang\\Zenrilin-Cast.ru.xaml", UriKind.Relative);
                }
                else if (lang == "de")
                {
                    dict.Source = new Uri("..\\Lang\\Zenrilin-Cast.de.xaml", UriKind.Relative);
                }
                else
                {
                    dict.Source = new Uri("..\\Lang\\Zenrilin-Cast." + lang + ".xaml", UriKind.Relative);
                }

            }
            catch (Exception ex)
            {
                Console.WriteLine("Error", ex);
            }

            // An empty dictionary, for example after a failed load, is reloaded from the English
            // file; the code passed to LanguageManager is unchanged.
            if (dict.Count == 0)
            {
                dict.Source = new Uri("..\\Lang\\Zenrilin-Cast.en.xaml", UriKind.Relative);
            }
            Lang.LanguageManager.Instance.ChangeLanguage(lang);
        }


    }
}
