/*
 * Drives one USB LCD device from a WPF control: it prepares local media thumbnails for the device
 * resolution, loads its registry settings, builds the theme selector, opens a messenger and starts
 * the last used theme. The messenger uses a serial port found through WMI by vendor and product
 * id, or a HID transport when no port matches. Each theme is a child control created on first use
 * and kept. All themes receive the shared messenger, and a theme switch stops every created theme
 * before starting the chosen one. Incoming device messages go straight to every created theme,
 * then to the UI thread, where connection state, brightness, rotation, clock position and version
 * text are stored in the registry and shown in the controls. Slider, radio-button and power or
 * session events send the matching commands back through the same messenger.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Management;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SELLANOR.Page.MainLCDDisplay.LCDP6;
using SELLANOR.Themes;
using GarraDor;
using GallaRo;
using SELLANOR.OEM;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Diagnostics;
using System.Windows.Threading;
using System.Drawing;
using Microsoft.Win32;
using System.Windows.Interop;
using Newtonsoft.Json;
using SELLANOR.Common;
using DalsaVio;
using MyClassLibrary.LCD;


namespace SELLANOR.Page.MainLCDDisplay
{
    /// <summary>
    /// ChioneLCD6Main.xaml 的互動邏輯
    /// </summary>
    public partial class ChioneLCD6Main : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Kept as hex text because FindComPortByVidPid looks for "VID_" plus vid and "PID_" plus
        /// pid inside the PnP device id; the pid text also keys the registry path, the theme data
        /// file name and the resolution lookup.
        /// </summary>
        private static string strUSB_vid = "1B80";
        private static string strUSB_pid = "B54B";


        /// <summary>
        /// The HID transport takes the ids as integers, so the same hex strings are parsed in base
        /// 16 here.
        /// </summary>
        private static int hexUSB_vid = Convert.ToInt32(strUSB_vid, 16);
        private static int hexUSB_pid = Convert.ToInt32(strUSB_pid, 16);

        // Local resource paths: {ResourceFolder}/{resolution}/{type}
        private static string resolution = DeviceResolutionMap.GetResolutionByPid(strUSB_pid);
        /// <summary>
        /// Static, so resolved once per process from the static pid; the instance wallpaper
        /// defaults below are built from the image folder.
        /// </summary>
        private static string _VideoPath_now = System.IO.Path.Combine(AppLocalPaths.ResourceFolder, resolution, "video");
        private static string _ImagePath_now = System.IO.Path.Combine(AppLocalPaths.ResourceFolder, resolution, "image");

        /// <summary>
        /// Passed unchanged to every theme constructor together with nCurrentDeviceMode, which
        /// keeps its default of zero.
        /// </summary>
        private int nCurrentDeviceType = (int)DeviceType.dtSub4;
        private int nCurrentDeviceMode;

        /// <summary>
        /// Id of the theme now shown; SwitchTheme, the demo timer, the power callback and both
        /// load-default handlers read or write it, and it is stored as LastStartLCDTheme.
        /// </summary>
        private int nCurrentStartTheme = (int)Mode.dm_FullScreen_1_Block;

        /// <summary>
        /// Two registry views: settingsManagerMain is the per-device root key, used only to delete
        /// theme subkeys, while settingsManager is its "Main" subkey holding every value this
        /// control reads or writes.
        /// </summary>
        private GACommonRegSettingsManager settingsManagerMain = null;
        private GACommonRegSettingsManager settingsManager = null;
        private DeviceNotificationListener? deviceNotificationListener;
        /// <summary>
        /// Counts test replies since the last QUERY_START or GET_INFO reply; once it passes 36 the
        /// messenger is stopped.
        /// </summary>
        private int nTryCount =0;
        Main window = null;

        /// <summary>
        /// Receives the sequence number returned by the most recent send call; each send overwrites
        /// it.
        /// </summary>
        private long lCurrentQueueSN = 0;
        private long lProcessQueueSN = 0;
        private bool bFirstRun = true;
        private int nDemoMode = (int)DemoMode.DemoNone;

        // 定時器
        private DispatcherTimer? themeSwitchTimer;
        /// <summary>
        /// Both demo timers are created lazily by SELLANOR_DemoMode and set back to null by
        /// SELLANOR_DemoModeStop, so the tick and activity handlers assume the demo is running.
        /// </summary>
        private DispatcherTimer? inactivityTimer;
        private int SwitchPeriodMinutes = 0;
        private int SwitchDemoCount = 0;
        /// <summary>
        /// Only the value 0xff00 changes behaviour: it logs every received message to the console.
        /// </summary>
        private int DebugMode = 0;
        private bool bDeviceConnected = false;


        /// <summary>
        /// Public copy of the device application version with leading 'V' characters trimmed, e.g.
        /// "V1.2.3" becomes "1.2.3".
        /// </summary>
        public string strFWVersion_AP = "";


        /// <summary>
        /// The single connection shared with every theme: each theme is built with it and
        /// StartTheme gets it again; destroyConnect disposes it and sets it to null.
        /// </summary>
        private DalsaVio.SerialMessenger messenger = null;

        /// <summary>
        /// Theme controls are created on first use and then kept, so switching back reuses the same
        /// instance; every non-null one is stopped by StopAllTheme and receives every incoming
        /// message.
        /// </summary>
        private MemoTheme? memoValue = null;
        private CalendarTheme? calendarValue = null;
        private ClockTheme? clockValue = null;
        private AlbumTheme? albumValue = null;
        private AdvSetupTheme? controlValue = null;
        private WebCamTheme? webcamValue = null;
        private WeatherTheme? weatherValue = null;
        private RSSTheme? rssValue = null;
        private LCDP6.DataTheme_ToAa? DataThemeA = null;

        /// <summary>
        /// Caches are keyed by full file path, so scanning the same folder again reuses existing
        /// entries instead of adding duplicates.
        /// </summary>
        public Dictionary<string, VideoData> _LcdUIVideoCache = new Dictionary<string, VideoData>();
        public ObservableCollection<VideoData> _LcdUIVideoCollection = new ObservableCollection<VideoData>();
        public Dictionary<string, ImageData> _LcdUIImageCache = new Dictionary<string, ImageData>();
        public ObservableCollection<ImageData> _LcdUIImageCollection = new ObservableCollection<ImageData>();

        public const int THEME_ID01 = 01;
        public const int THEME_ID02 = 02;
        public const int THEME_ID03 = 03;
        public const int THEME_ID04 = 04;
        public const int THEME_ID05 = 05;
        public const int THEME_ID06 = 06;
        public const int THEME_ID07 = 07;
        public const int THEME_ID08 = 08;
        public const int THEME_ID09 = 09;
        public const int THEME_ID10 = 10;
        public const int THEME_ID11 = 11;

        public string Appl = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
        /// <summary>
        /// Per-device theme data file; the constructor reads the four background paths from it and
        /// both load-default handlers delete the same path.
        /// </summary>
        private string UsrFile = System.IO.Path.Combine(AppLocalPaths.ConfigFolder, strUSB_pid + "_DataTheme.zus");

        /// <summary>
        /// Defaults kept when the theme data file is missing or cannot be read; all four start on
        /// the same wallpaper.
        /// </summary>
        private string UsrBackPath_S1 = System.IO.Path.Combine(_ImagePath_now, "Default_wallpaper01.jpg");
        private string UsrBackPath_S2 = System.IO.Path.Combine(_ImagePath_now, "Default_wallpaper01.jpg");
        private string UsrBackPath_S3 = System.IO.Path.Combine(_ImagePath_now, "Default_wallpaper01.jpg");
        private string UsrBackPath_S4 = System.IO.Path.Combine(_ImagePath_now, "Default_wallpaper01.jpg");
        /// <summary>
        /// Upper bound for the selector: LoadDisplayTheme adds a button only for modes whose value
        /// is at most this number, and LoadSettings never lets it fall below 7.
        /// </summary>
        private int nTotalTheme = 7;
        /// <summary>
        /// Length of the demo rotation cycle; ThemeSwitchTimer_Tick walks theme ids 1 through this
        /// value and wraps.
        /// </summary>
        private int themeCount = 8;
        private int InactivityPeriodMinutes = 10; // 無操作時間（分鐘）



        /// <summary>
        /// Last brightness and rotation values that SetBrightnessRotate forwards to the themes as
        /// synthetic messages.
        /// </summary>
        private int BrightnessSliderValue = 100;
        private int RotateDirValue = 0;

        /// <summary>
        /// Debounce state for the brightness slider: the pending value waits for the drag to end or
        /// for the 200 ms timer, and the last applied value stops repeated sends of the same
        /// number; -1 means nothing yet.
        /// </summary>
        private bool _isDraggingBrightness = false;
        private DispatcherTimer _brightnessApplyTimer;
        private int _pendingBrightness = -1;
        private int _lastAppliedBrightness = -1;
        /// <summary>
        /// Set in MainWindow_Loaded only after the debounce timer exists, so slider changes made
        /// during construction are ignored instead of touching a null timer.
        /// </summary>
        private bool _brightnessUiReady = false;

        /// <summary>
        /// HWTimePOS is the low four bits of ModeSetting, the full mode word the device last
        /// reported.
        /// </summary>
        private int HWTimePOS;
        private int ModeSetting;
 
        private int StartupScreenMode = (int)StartupScreenType.Startup_Default;
        private const int PBT_APMPOWERSTATUSCHANGE = 0x0A;       // 電源狀態更新
        private const int PBT_APMRESUMEAUTOMATIC = 0x12;         // 自動喚醒
        private const int PBT_APMRESUMESUSPEND = 0x07;           // 系統恢復
        private const int PBT_APMSUSPEND = 0x04;                 // 系統睡眠
        private const int PBT_POWERSETTINGCHANGE = 0x8013;       // 電源設定更改
        private int PowerStatus;
        private volatile bool _isReconnecting = false;


        /// <summary>
        /// Order matters: thumbnails are built first, LoadFirst then creates the settings managers,
        /// connects and starts the saved theme, and only after that are the demo period and the
        /// theme data file read.
        /// </summary>
        public ChioneLCD6Main(DalsaVio.SerialMessenger _messenger, System.Windows.Window win)
        {
            InitializeComponent();
            System.Windows.Application.Current.Properties["ChioneLCD6Main"] = this;
            OnDeviceConnectedSync(strUSB_pid);

            // win must be a Main; any other window type makes this cast throw.
            window = (Main)win;
            this.Loaded += MainWindow_Loaded;

            // LoadFirst creates settingsManager through LoadSettings, which is why the null check
            // just below normally passes.
            LoadFirst();
            if (settingsManager != null)
            {

                // A missing value reads as 0, which reaches the default branch and is written back
                // as DemoNone, so only the three listed periods survive a restart.
                SwitchPeriodMinutes = settingsManager.GetDWordValue("SwitchPeriod") ?? 0;
                switch (SwitchPeriodMinutes)
                {
                    case 1:
                    case (int)DemoMode.Demo1_Hour:
                    case (int)DemoMode.Demo5_Minute:
                        DemoModeSetting(SwitchPeriodMinutes);
                        break;
                    default:
                        settingsManager.SetDWordValue("SwitchPeriod", (int)DemoMode.DemoNone);
                        break;
                }



            }
            // Null when the file is absent or cannot be deserialized, in which case the default
            // wallpaper paths stay in place.
            LCDP6.DataTheme_ToAa.ClassDisplay classDisplay = FileRead<LCDP6.DataTheme_ToAa.ClassDisplay>(UsrFile);
            if (classDisplay != null)
            {
                UsrBackPath_S1 = classDisplay.usrDataS1.UsrBackPath;
                UsrBackPath_S2 = classDisplay.usrDataS2.UsrBackPath;
                UsrBackPath_S3 = classDisplay.usrDataS3.UsrBackPath;
                UsrBackPath_S4 = classDisplay.usrDataS4.UsrBackPath;
            }

            Console.WriteLine("ChioneLCD6Main: UsrBackPath_S1 " + UsrBackPath_S1 + " ");
            Console.WriteLine("ChioneLCD6Main: UsrBackPath_S2 " + UsrBackPath_S2 + " ");
            Console.WriteLine("ChioneLCD6Main: UsrBackPath_S3 " + UsrBackPath_S3 + " ");
            Console.WriteLine("ChioneLCD6Main: UsrBackPath_S4 " + UsrBackPath_S4 + " ");



        }


        /// <summary>
        /// Runs synchronously, so the constructor waits until EnsureResolutionReadySync has
        /// prepared the folder; the local resolution comes from the given pid, not from the static
        /// field.
        /// </summary>
        public void OnDeviceConnectedSync(string pid)
        {
            // 1. 根據 PID 解析 resolution
            string resolution = DeviceResolutionMap.GetResolutionByPid(pid);
            // 2. 確保 {resolution} 目錄存在並有基本內容
            ResourceManager.EnsureResolutionReadySync(resolution);
            // 3. 取得對應的本地 video / image 目錄
            string videoFolder = System.IO.Path.Combine(
                AppLocalPaths.ResourceFolder,
                resolution,
                "video");

            string imageFolder = System.IO.Path.Combine(
                AppLocalPaths.ResourceFolder,
                resolution,
                "image");
            StartCreateEmptyVideoThumbnailList(videoFolder, _LcdUIVideoCollection, _LcdUIVideoCache); // Empty thumbnails
            StartCreateEmptyImageThumbnailList(imageFolder, _LcdUIImageCollection, _LcdUIImageCache); // Empty thumbnails


        }

        /// <summary>
        /// Same steps as OnDeviceConnectedSync, but resource preparation is awaited; the thumbnail
        /// scans then continue on the awaiting context and touch the same shared caches.
        /// </summary>
        public async Task OnDeviceConnectedAsync(string pid)
        {
            // 1. 根據 PID 解析 resolution
            string resolution = DeviceResolutionMap.GetResolutionByPid(pid);
            await ResourceManager.EnsureResolutionReadyAsync(resolution);
            string videoFolder = System.IO.Path.Combine(
                AppLocalPaths.ResourceFolder,
                resolution,
                "video");

            string imageFolder = System.IO.Path.Combine(
                AppLocalPaths.ResourceFolder,
                resolution,
                "image");
            StartCreateEmptyVideoThumbnailList(videoFolder, _LcdUIVideoCollection, _LcdUIVideoCache); // Empty thumbnails
            StartCreateEmptyImageThumbnailList(imageFolder, _LcdUIImageCollection, _LcdUIImageCache); // Empty thumbnails


        }
        /// <summary>
        /// Returns null in three cases: the file does not exist, Deserialize throws, or the result
        /// is not a T. The using block closes the stream on every path.
        /// </summary>
        public T FileRead<T>(string @file) where T : class
        {

            if (!System.IO.File.Exists(@file))
            {
                return null;
            }
            using (var stream = System.IO.File.OpenRead(@file))
            {
                var binFmt = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                // The binder, built from the assembly that defines T, is assigned before
                // Deserialize, so type resolution during deserialization goes through it.
                binFmt.Binder = new AtlasLCDMain.RestrictedTypeBinder(typeof(T).Assembly);
                try
                {
                    return binFmt.Deserialize(stream) as T;
                }
                catch (Exception)
                {
                    // 如果解序列化失敗，處理錯誤並返回 null
                }
            }
            return null;
        }
        /// <summary>
        /// Shutdown order: stop every theme (which itself pauses and clears the OSD), wait another
        /// 200 ms, then stop the messenger with the QUERY_STOP code. The messenger is not set to
        /// null, so a later startConnect restarts it.
        /// </summary>
        public void ExitControl()
        {

            StopAllTheme(nCurrentStartTheme);
            if (messenger != null)
            {
                Thread.Sleep(200);
                 messenger.SafeStop((int)COMMANDS.WM_ID_DONGLE_QUERY_STOP);
            }

        }



        /// <summary>
        /// Publishes the pid and the local config, log, video and image folders under the Main key;
        /// does nothing until LoadSettings has created settingsManager, which is why LoadSettings
        /// calls it last.
        /// </summary>
        private void ProductRegSettings(string pid)
        {

            if (settingsManager != null)
            {
                // 1) 解析 PID → resolution，例如 "112m"
                string resolution = DeviceResolutionMap.GetResolutionByPid(pid);

                // 2) 組出 {resolution}/Video|Image 的路徑    
                string videoPath = System.IO.Path.Combine(
                    AppLocalPaths.ResourceFolder,
                    resolution,
                    "Video");

                string imagePath = System.IO.Path.Combine(
                    AppLocalPaths.ResourceFolder,
                    resolution,
                    "Image");


                // 3) 寫入 registry
                settingsManager.SetStringValue("Pid", pid);
                settingsManager.SetStringValue("Config", GallaRo.AppLocalPaths.ConfigFolder);
                settingsManager.SetStringValue("Log", GallaRo.AppLocalPaths.LogFolder);
                settingsManager.SetStringValue("VideoPath", videoPath);
                settingsManager.SetStringValue("ImagePath", imagePath);

            }
        }
        /// <summary>
        /// Managers are created once and reused; each call records the working directory, reads the
        /// start theme, debug flag and theme count, then hands off to ProductRegSettings.
        /// </summary>
        private void LoadSettings()
        {
            if (settingsManagerMain == null) settingsManagerMain = new GACommonRegSettingsManager(@"Software\" + OEMManager.Current.APP_NAME + @"\" + strUSB_pid + "_LCD_Display");
            if (settingsManager == null) settingsManager = new GACommonRegSettingsManager(@"Software\" + OEMManager.Current.APP_NAME + @"\" + strUSB_pid + @"_LCD_Display\" + "Main");
            if (settingsManager != null)
            {

                string currentDirectory = System.IO.Directory.GetCurrentDirectory();
                settingsManager.SetStringValue("WorkDirectory", currentDirectory);

                // read LastStartLCDTheme
                nCurrentStartTheme = settingsManager.GetDWordValue("LastStartLCDTheme") ?? (int)Mode.dm_FullScreen_1_Block;
                // Any stored id outside the range from the full-screen block to dm_Memo starts as
                // the full-screen block, so a mode with a larger value is never restored from the
                // registry.
                if (nCurrentStartTheme < (int)Mode.dm_FullScreen_1_Block || nCurrentStartTheme > (int)Mode.dm_Memo)
                {
                    nCurrentStartTheme = (int)Mode.dm_FullScreen_1_Block;

                }

                DebugMode = settingsManager.GetDWordValue("DebugMode") ?? 0;

                nTotalTheme = settingsManager.GetDWordValue("TotalTheme") ?? 7;
                if (nTotalTheme < 7) nTotalTheme = 7;

            }

            ProductRegSettings(strUSB_pid);
        }

        public void StartMainTheme()
        {
        }
        /// <summary>
        /// Drops commands still waiting in the messenger queue, then turns the OSD off if the link
        /// is up; a null messenger makes it a no-op.
        /// </summary>
        private void CleanOSDFrame()
        {
            if (messenger != null)
            {
                if (messenger.GetQueueCount() > 0) messenger.ClearQueue();
                if (messenger.Status()) messenger.SendOSDState(false);

            }
        }
        private void StopAllTheme(int nLast)
        {
            // This method modifies dozens of dataTemplages and interacts with various 
            // UI Control which must be made in the UI thread
            if (!Dispatcher.CheckAccess())
            {
                // Invoke is synchronous, so a caller on another thread continues only after every
                // theme has stopped.
                Dispatcher.Invoke(() => StopAllTheme(nLast));
                return;
            }

            // Every created theme is stopped whatever nLast holds; the parameter is only carried
            // into the re-dispatched call.
            if (DataThemeA != null) DataThemeA.StopTheme();

            if (albumValue != null) albumValue.StopTheme();

            if (clockValue != null) clockValue.StopTheme();

            if (calendarValue != null) calendarValue.StopTheme();

            if (memoValue != null) memoValue.StopTheme();


            if (controlValue != null) controlValue.StopTheme();


            if (webcamValue != null) webcamValue.StopTheme();

            if (weatherValue != null) weatherValue.StopTheme();

            if (rssValue != null) rssValue.StopTheme();


            // Blocks the UI thread for 200 ms between stopping the themes and clearing the queue.
            System.Threading.Thread.Sleep(200);
            CleanOSDFrame();



        }

        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Skips setup until the control is hosted in a window; the brightness timer and the
            // ready flag are only set on this path.
            if (Window.GetWindow(this) == null) { return; }


            // PART_Track comes from the slider's control template; if it is absent, drag
            // completion is not hooked but the preview mouse handlers still apply the value.
            Track track = _BrightnessSlider.Template.FindName("PART_Track", _BrightnessSlider) as Track;
            if (track != null)
            {
                track.Thumb.DragCompleted += Thumb_DragCompleted;
            }
            InitBrightnessTimer();
            _brightnessUiReady = true;
        }
        /// <summary>
        /// Setting both timers to null makes the next SELLANOR_DemoMode build new ones with fresh
        /// intervals; removing through a new delegate instance works because delegate equality
        /// compares target and method.
        /// </summary>
        private void SELLANOR_DemoModeStop()
        {
            if (themeSwitchTimer != null) themeSwitchTimer.Stop();
            themeSwitchTimer = null;
            if (inactivityTimer != null) inactivityTimer.Stop();
            inactivityTimer = null;
            this.RemoveHandler(MouseDownEvent, new RoutedEventHandler(UserActivityHandler));
            Console.WriteLine("SELLANOR_DemoMode:End...");

        }
        /// <summary>
        /// Timers are created only when null, so the intervals come from the first call after a
        /// stop. Only the rotation timer starts here; the inactivity timer waits for the first
        /// click.
        /// </summary>
        private void SELLANOR_DemoMode(int SwitchPeriodMinutes, int InactivityPeriodMinutes)
        {
            Console.WriteLine(string.Format("SELLANOR_DemoMode({0},{1})", SwitchDemoCount, InactivityPeriodMinutes));
            if (themeSwitchTimer == null)
            {
                themeSwitchTimer = new DispatcherTimer();
                themeSwitchTimer.Interval = TimeSpan.FromMinutes(SwitchPeriodMinutes);
                themeSwitchTimer.Tick += ThemeSwitchTimer_Tick;
            }

            if (inactivityTimer == null)
            {
                inactivityTimer = new DispatcherTimer();
                inactivityTimer.Interval = TimeSpan.FromMinutes(InactivityPeriodMinutes);
                inactivityTimer.Tick += InactivityTimer_Tick;
            }

            themeSwitchTimer.Start();

            // 監聽使用者輸入（鼠標點擊）
            this.AddHandler(UIElement.MouseDownEvent, new RoutedEventHandler(UserActivityHandler), true);
            Console.WriteLine("SELLANOR_DemoMode:Start...");

        }
        /// <summary>
        /// Advances one theme per tick; with themeCount 8, theme 3 becomes 4 and theme 8 wraps to
        /// 1. The switch is not persisted, so the registry keeps the user's last choice.
        /// </summary>
        private void ThemeSwitchTimer_Tick(object? sender, EventArgs e)
        {

            // 定時切換主題的具體操作邏輯
            nCurrentStartTheme = nCurrentStartTheme % themeCount + 1;

            StopAllTheme(nCurrentStartTheme);
            SwitchTheme(nCurrentStartTheme);
            Console.WriteLine(string.Format("SELLANOR_DemoMode:ThemeSwitchTimer_Tick({0}) : switch Theme({1})", SwitchDemoCount, nCurrentStartTheme));
            SwitchDemoCount++;

        }

        /// <summary>
        /// One-shot: it stops itself and resumes rotation once the quiet period has passed.
        /// </summary>
        private void InactivityTimer_Tick(object? sender, EventArgs e)
        {
            inactivityTimer.Stop();
            themeSwitchTimer.Start();
            Console.WriteLine($"SELLANOR_DemoMode:{InactivityPeriodMinutes}分鐘無操作後，重新啟動主題切換定時器");
        }

        /// <summary>
        /// Each click pauses rotation and restarts the inactivity countdown, so rotation resumes
        /// InactivityPeriodMinutes after the last click. Both timers are non-null whenever this
        /// handler is registered.
        /// </summary>
        private void UserActivityHandler(object? sender, RoutedEventArgs e)
        {
            // 重置無操作定時器
            themeSwitchTimer.Stop();
            inactivityTimer.Stop();
            inactivityTimer.Start();

            Console.WriteLine("SELLANOR_DemoMode:有使用者操作時，暫停主題切換定時器，重新啟動無操作定時器");
        }
        /// <summary>
        /// Stops the timers but keeps them, so a stop followed by SELLANOR_DemoMode restarts the
        /// same instances.
        /// </summary>
        private void UserControl_Unloaded(object? sender, RoutedEventArgs e)
        {
            // 停止定時器
            if (themeSwitchTimer != null)
                themeSwitchTimer.Stop();
            if (inactivityTimer != null)
                inactivityTimer.Stop();
        }

        /// <summary>
        /// Queries WMI serial ports and returns the DeviceID (the port name handed to
        /// SerialTransport) of the first one whose PnP id contains both "VID_" plus vid and "PID_"
        /// plus pid; null means no match, and startConnect then uses HID.
        /// </summary>
        public static string? FindComPortByVidPid(string vid, string pid)
        {
            using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_SerialPort"))
            {
                foreach (ManagementObject queryObj in searcher.Get())
                {
                    var deviceId = queryObj["DeviceID"] as string;
                    var pnpDeviceId = queryObj["PNPDeviceID"] as string;
                    if (pnpDeviceId.Contains("VID_" + vid) && pnpDeviceId.Contains("PID_" + pid))
                    {
                        return deviceId;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Tags are compared as text, so a button created with Tag 5 matches "5"; only the first
        /// match is checked, and no match leaves the selection as it was.
        /// </summary>
        public void SelectDisplayThemeByTag(string tagValue)
        {
            foreach (var child in displayThemePanel.Children)
            {
                if (child is DisplayMode dm && dm.Tag.ToString() == tagValue)
                {
                    dm.IsChecked = true;
                    break;
                }
            }
        }
        /// <summary>
        /// bUpdateReg separates user picks from programmatic ones: true persists the id and leaves
        /// the selector alone because the click already moved it; false moves the selector and
        /// leaves the registry unchanged.
        /// </summary>
        private void SwitchTheme(int nThemeID, bool bUpdateReg = false)
        {
            nCurrentStartTheme = nThemeID;


            if (settingsManager != null)
            {
                if (bUpdateReg) settingsManager.SetDWordValue("LastStartLCDTheme", nCurrentStartTheme);

            }
            if (!bUpdateReg) SelectDisplayThemeByTag(nThemeID.ToString());

            switch (nThemeID)
            {



                // The three full-screen variants share DataThemeA; only the mode argument passed
                // to StartTheme differs.
                case (int)Mode.dm_FullScreen_1_Block:
                    if (DataThemeA == null) DataThemeA = new LCDP6.DataTheme_ToAa(this.messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    contentControl.Content = DataThemeA;
                    DataThemeA.StartTheme(this.messenger, (int)Mode.dm_FullScreen_1_Block);
                    break;



                case (int)Mode.dm_FullScreen_1_Block_Hollow:
                    if (DataThemeA == null) DataThemeA = new LCDP6.DataTheme_ToAa(this.messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    contentControl.Content = DataThemeA;
                    DataThemeA.StartTheme(this.messenger, (int)Mode.dm_FullScreen_1_Block_Hollow);
                    break;

                case (int)Mode.dm_FullScreen_1_Block_Focus:
                    if (DataThemeA == null) DataThemeA = new LCDP6.DataTheme_ToAa(this.messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    contentControl.Content = DataThemeA;
                    DataThemeA.StartTheme(this.messenger, (int)Mode.dm_FullScreen_1_Block_Focus);
                    break;


                case (int)Mode.dm_Clock:
                    if (clockValue == null) clockValue = new ClockTheme(this.messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    contentControl.Content = clockValue;
                    clockValue.StartTheme(this.messenger);
                    break;

                case (int)Mode.dm_Calendar:
                    if (calendarValue == null) calendarValue = new CalendarTheme(this.messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    contentControl.Content = calendarValue;
                    calendarValue.StartTheme(this.messenger);
                    break;

                case (int)Mode.dm_Gallery:
                    if (albumValue == null) albumValue = new AlbumTheme(this.messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    contentControl.Content = albumValue;
                    albumValue.StartTheme(this.messenger);
                    break;

                case (int)Mode.dm_Memo:
                    if (memoValue == null) memoValue = new MemoTheme(this.messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    contentControl.Content = memoValue;
                    memoValue.StartTheme(this.messenger);
                    break;

                case (int)Mode.dm_Weather:
                    if (weatherValue == null) weatherValue = new WeatherTheme(this.messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    contentControl.Content = weatherValue;
                    weatherValue.StartTheme(this.messenger);
                    break;


                case (int)Mode.dm_RSS:
                    if (rssValue == null) rssValue = new RSSTheme(this.messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    contentControl.Content = rssValue;
                    rssValue.StartTheme(this.messenger);
                    break;

                case (int)Mode.dm_AdvanceSetup:
                    if (controlValue == null) controlValue = new AdvSetupTheme(this.messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    contentControl.Content = controlValue;
                    controlValue.StartTheme(this.messenger);
                    break;

                case (int)Mode.dm_WebCam:
                    if (webcamValue == null) webcamValue = new WebCamTheme(this.messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    contentControl.Content = webcamValue;
                    webcamValue.StartTheme(this.messenger);
                    break;

                // An unknown id falls back to the full-screen block and is written to the registry
                // whatever bUpdateReg says; this branch needs settingsManager to be non-null.
                default:
                    if (DataThemeA == null) DataThemeA = new LCDP6.DataTheme_ToAa(this.messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    contentControl.Content = DataThemeA;
                    DataThemeA.StartTheme(this.messenger, (int)Mode.dm_FullScreen_1_Block);
                    nCurrentStartTheme = (int)Mode.dm_FullScreen_1_Block;
                    settingsManager.SetDWordValue("LastStartLCDTheme", nCurrentStartTheme);
                    break;

            }
            // After any start the resume, timestamp and connection commands are sent again, but
            // only while the link is up.
            if (messenger != null)
            {
                if (messenger.Status())
                {
                    messenger.SendPowerState(PowerState.pw_resume, false);
                    messenger.SendTimeStamp();
                    messenger.SendConn(0);
                }
            }

        }


        /// <summary>
        /// Both selector handlers stop the current theme, then switch and persist; the sender's Tag
        /// must convert to an int.
        /// </summary>
        private void ThemeOptions_Border_MouseDown(object sender, MouseButtonEventArgs e)
        {

            int nThemeID = Convert.ToInt32(((RadioButtonLCDFrame)sender).Tag);

            StopAllTheme(nCurrentStartTheme);
            SwitchTheme(nThemeID, true);

        }

        private void RadioButtonLCDFrame_Click(object sender, RoutedEventArgs e)
        {

            int nThemeID = Convert.ToInt32(((DisplayMode)sender).Tag);

            StopAllTheme(nCurrentStartTheme);
            SwitchTheme(nThemeID, true);

        }




        #region Dynamic DisplayMode Management
        /// <summary>
        /// This overload takes the icon geometry directly and also sets the font size and family;
        /// the string overload instead looks the icon up by resource key.
        /// </summary>
        private void AddDisplayMode(int tag, string note, System.Windows.Media.Geometry svgDataIcon)
        {

            DisplayMode dm = new DisplayMode
            {
                Note = note,
                SVGDataIcon = svgDataIcon,
                EfTy = 0,
                StrokeThickness1 = 0.1,
                Margin = new Thickness(0, 0, 10, 0),
                Tag = tag
            };
            dm.FontSize = 36;
            dm.FontFamily = new System.Windows.Media.FontFamily("pack://application:,,,/Fonts/Poppins/#Poppins Medium");
            dm.Click += RadioButtonLCDFrame_Click;
            displayThemePanel.Children.Add(dm);
        }


        private void AddDisplayMode(int tag, string note, string strSvgDataIcon)
        {
            DisplayMode dm = new DisplayMode
            {
                Note = note,
                SVGDataIcon = Application.Current.FindResource(strSvgDataIcon) as Geometry,
                EfTy = 0,
                StrokeThickness1 = 0.1,
                Margin = new Thickness(0, 0, 10, 0),
                Tag = tag
            };
            dm.Click += RadioButtonLCDFrame_Click;
            displayThemePanel.Children.Add(dm);
        }

        // This method can be called at a later point to remove a DisplayMode.
        private void RemoveDisplayMode(int tag)
        {
            // Tags are compared as integers; only the first match is removed, and nothing happens
            // if none matches.
            var modeToRemove = displayThemePanel.Children.OfType<DisplayMode>()
                                .FirstOrDefault(dm => Convert.ToInt32(dm.Tag) == tag);
            if (modeToRemove != null)
            {
                displayThemePanel.Children.Remove(modeToRemove);
            }
        }

        // This method can be used to clear all DisplayMode children.
        private void ClearDisplayModes()
        {
            // ToList takes a snapshot because removing from the live children collection while
            // enumerating it would throw.
            foreach (var child in displayThemePanel.Children.OfType<DisplayMode>().ToList())
            {
                displayThemePanel.Children.Remove(child);
            }
        }

        // Initializes the DisplayMode children based on nTotalTheme and resources.
        public void LoadDisplayTheme()
        {
            // Rebuilds the selector from scratch; buttons appear in the order added, and with the
            // default nTotalTheme of 7 only modes whose value is 7 or lower are shown.
            ClearDisplayModes(); // Clear out any existing modes.

            var languageResource = System.Windows.Application.Current.Resources;
            // A missing key or a non-string resource yields a null note.
            string GetLocalizedString(string key) => languageResource[key] as string;

            if (nTotalTheme >= (int)Mode.dm_FullScreen_1_Block) AddDisplayMode((int)Mode.dm_FullScreen_1_Block, GetLocalizedString("StrLcdOneBlock"), "SVG-Block_1");
            if (nTotalTheme >= (int)Mode.dm_Clock) AddDisplayMode((int)Mode.dm_Clock, GetLocalizedString("StrLcdClock"), "SVG-Clock");
            if (nTotalTheme >= (int)Mode.dm_Calendar) AddDisplayMode((int)Mode.dm_Calendar, GetLocalizedString("StrLcdCalendar"), "SVG-Calendar");
            if (nTotalTheme >= (int)Mode.dm_Gallery) AddDisplayMode((int)Mode.dm_Gallery, GetLocalizedString("StrLcdGallery"), "SVG-Image");
            if (nTotalTheme >= (int)Mode.dm_Memo) AddDisplayMode((int)Mode.dm_Memo, GetLocalizedString("StrLcdNote"), "SVG-Note");


            // Weather = 8
            if (nTotalTheme >= (int)Mode.dm_Weather) AddDisplayMode((int)Mode.dm_Weather, "Weather", "SVG-Note");
            if (nTotalTheme >= (int)Mode.dm_RSS) AddDisplayMode((int)Mode.dm_RSS, "RSS", "SVG-Note");


            if (nTotalTheme >= (int)Mode.dm_AdvanceSetup) AddDisplayMode((int)Mode.dm_AdvanceSetup, "Advanced", "SVG-Gear");


            if (nTotalTheme >= (int)Mode.dm_WebCam) AddDisplayMode((int)Mode.dm_WebCam, "WebCam", "SVG-Lens");


        }
        #endregion

        #region LoadFirst
        /// <summary>
        /// Startup order: settings first (start theme and theme count), then the selector, then the
        /// connection, because every theme constructor takes the messenger; the saved theme is
        /// pre-created and started last.
        /// </summary>
        public void LoadFirst()
        {
            LoadSettings();
            LoadDisplayTheme();

            // The result is ignored; when no COM port matches, the HID branch still creates a
            // messenger, possibly stopped, which the themes then receive.
            startConnect();
            switch (nCurrentStartTheme)
            {
                case (int)Mode.dm_FullScreen_1_Block:
                    if (DataThemeA == null) DataThemeA = new LCDP6.DataTheme_ToAa(this.messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    break;

                case (int)Mode.dm_FullScreen_1_Block_Hollow:
                    if (DataThemeA == null) DataThemeA = new LCDP6.DataTheme_ToAa(this.messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    break;

                case (int)Mode.dm_FullScreen_1_Block_Focus:
                    if (DataThemeA == null) DataThemeA = new LCDP6.DataTheme_ToAa(this.messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    break;

                case (int)Mode.dm_Clock:
                    if (clockValue == null) clockValue = new ClockTheme(this.messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    break;


                case (int)Mode.dm_Calendar:
                    if (calendarValue == null) calendarValue = new CalendarTheme(this.messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    break;


                case (int)Mode.dm_Gallery:
                    if (albumValue == null) albumValue = new AlbumTheme(this.messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    break;



                case (int)Mode.dm_Memo:
                    if (memoValue == null) memoValue = new MemoTheme(this.messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    break;


                case (int)Mode.dm_Weather:
                    if (weatherValue == null) weatherValue = new WeatherTheme(this.messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    break;


                case (int)Mode.dm_RSS:
                    if (rssValue == null) rssValue = new RSSTheme(this.messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    break;


                case (int)Mode.dm_AdvanceSetup:
                    if (controlValue == null) controlValue = new AdvSetupTheme(this.messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    break;

                case (int)Mode.dm_WebCam:
                    if (webcamValue == null) webcamValue = new WebCamTheme(this.messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    break;

                // Reached for a stored id that is in range but has no case; the id is reset and
                // persisted.
                default:
                    nCurrentStartTheme = (int)Mode.dm_FullScreen_1_Block;
                    if (DataThemeA == null) DataThemeA = new LCDP6.DataTheme_ToAa(this.messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    settingsManager.SetDWordValue("LastStartLCDTheme", nCurrentStartTheme);
                    break;
            }

            bFirstRun = false;
            // false moves the selector to the restored theme without rewriting the registry.
            SwitchTheme(nCurrentStartTheme);
        }
        #endregion LoadFirst

        #region DeviceConnection
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {

        }
        /// <summary>
        /// The finally block always clears the field, even when stopping or disposing throws; such
        /// errors are only logged.
        /// </summary>
        private void destroyConnect()
        {
            if (messenger == null) return;

            try
            {
                if (messenger.Status())
                    messenger.SafeStop((int)COMMANDS.WM_ID_DONGLE_QUERY_STOP);

                // If SerialMessenger implements IDisposable, dispose it to free all internal resources.
                if (messenger is IDisposable disposable)
                    disposable.Dispose();

            }
            catch (Exception ex)
            {
                System.Console.WriteLine("destroyConnect error: " + ex.Message);
            }
            finally
            {
                messenger = null;
            }
        }
        /// <summary>
        /// Transport is chosen only when a new messenger is created: a found COM port gives a
        /// serial link, otherwise HID. An existing messenger keeps its transport whatever strCOM
        /// says. Returns true when the link comes up, and also when a running messenger is
        /// restarted.
        /// </summary>
        private bool startConnect(string strCOM = null)
        {

            if (strCOM == null) strCOM = FindComPortByVidPid(strUSB_vid, strUSB_pid);

            if (strCOM != null)
            {
                if (messenger == null)
                {
                    // 115200 is the serial baud rate; 1024 is passed as the messenger's size
                    // argument.
                    messenger = new DalsaVio.SerialMessenger(
                        new SerialTransport(strCOM, 115200), 1024);
                    messenger.DataReceived +=
                        new DalsaVio.SerialMessenger.DataReceivedEventHandler(Messenger_DataReceived);
                    messenger.Start();
                    if (messenger.Status())
                    {
                        messenger.SendPowerState(PowerState.pw_resume, false);
                        messenger.SendTimeStamp();
                        messenger.SendConn(0);
                        // SendTimerOut(0) is sent only after creating a messenger; the restart
                        // paths skip it.
                        messenger.SendTimerOut(0);
                        return true;
                    }
                }
                else
                {
                    // A running messenger is stopped with QUERY_STOP and started again; this
                    // branch returns true even when the restart leaves it down.
                    if (messenger.Status())
                    {
                        messenger.SafeStop((int)COMMANDS.WM_ID_DONGLE_QUERY_STOP);
                        messenger.Start();
                        if (messenger.Status())
                        {

                            messenger.SendPowerState(PowerState.pw_resume, false);
                            messenger.SendTimeStamp();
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
                            messenger.SendTimeStamp();
                            messenger.SendConn(0);

                            return true;
                        }
                    }
                }
            }
            else
            {
                // No COM port matched, so the messenger talks HID using the base-16 parsed ids.
                if (messenger == null)
                {
                    messenger = new DalsaVio.SerialMessenger(
                        new HidTransport(hexUSB_vid, hexUSB_pid), 1024);
                    messenger.DataReceived +=
                        new DalsaVio.SerialMessenger.DataReceivedEventHandler(Messenger_DataReceived);
                    messenger.Start();
                    if (messenger.Status())
                    {
                        messenger.SendPowerState(PowerState.pw_resume, false);
                        messenger.SendTimeStamp();
                        messenger.SendConn(0);
                        messenger.SendTimerOut(0);
                        return true;
                    }
                }
                else
                {
                    if (messenger.Status())
                    {
                        messenger.SafeStop((int)COMMANDS.WM_ID_DONGLE_QUERY_STOP);
                        messenger.Start();
                        if (messenger.Status())
                        {

                            messenger.SendPowerState(PowerState.pw_resume, false);
                            messenger.SendTimeStamp();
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
                            messenger.SendTimeStamp();
                            messenger.SendConn(0);

                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the first balanced {...} span by brace depth, or null if none closes; for "ok
        /// {\"a\":{\"b\":1}} x" depth goes 1, 2, 1, 0 and the result is {"a":{"b":1}}.
        /// </summary>
        private static string? ExtractFirstJsonObject(string input)
        {
            int depth = 0;
            int startIndex = -1;

            for (int i = 0; i < input.Length; i++)
            {
                if (input[i] == '{')
                {
                    if (depth == 0)
                        startIndex = i;
                    depth++;
                }
                else if (input[i] == '}')
                {
                    depth--;
                    if (depth == 0 && startIndex >= 0)
                    {
                        return input.Substring(startIndex, i - startIndex + 1);
                    }
                }
            }

            return null; // 沒有找到有效的 JSON
        }

        /// <summary>
        /// Two stages: the message goes synchronously to every created theme on the caller's
        /// thread, then state and UI updates are queued to the dispatcher.
        /// </summary>
        private void Messenger_DataReceived(int returncode, long nQueueSN, string ReceivedMessage)
        {


            if (DebugMode == 0xff00)
                Console.WriteLine(string.Format("SELLANOR: Messenger_DataReceived returncode {0} nQueueSN {1} ReceivedMessage {2}", returncode, nQueueSN, ReceivedMessage));

            // 立即將數據轉交給當前頁面的子主題處理，不等 UI 線程排程。
            // 子主題（DataTheme_ToAa 等）會執行自己的 BeginInvoke 並主動發出
            // album_get_info 等 SDK 命令，必須在這裡立即處理，否則會卡住。
            if (DataThemeA != null) DataThemeA.Messenger_DataReceived(returncode, nQueueSN, ReceivedMessage);
            if (clockValue != null) clockValue.Messenger_DataReceived(returncode, nQueueSN, ReceivedMessage);
            if (calendarValue != null) calendarValue.Messenger_DataReceived(returncode, nQueueSN, ReceivedMessage);
            if (albumValue != null) albumValue.Messenger_DataReceived(returncode, nQueueSN, ReceivedMessage);
            if (memoValue != null) memoValue.Messenger_DataReceived(returncode, nQueueSN, ReceivedMessage);
            if (webcamValue != null) webcamValue.Messenger_DataReceived(returncode, nQueueSN, ReceivedMessage);
            if (weatherValue != null) weatherValue.Messenger_DataReceived(returncode, nQueueSN, ReceivedMessage);
            if (rssValue != null) rssValue.Messenger_DataReceived(returncode, nQueueSN, ReceivedMessage);

            // BeginInvoke queues the UI and registry work without blocking the messenger's thread;
            // cases not listed are ignored.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                switch (returncode)
                {
                    case (int)COMMANDS.WM_ID_DONGLE_QUERY_START:
                        nTryCount = 0;
                        bDeviceConnected = true;
                        break;
                    case (int)COMMANDS.WM_ID_DONGLE_QUERY_END:
                        bDeviceConnected = false;
                        break;
                    case (int)COMMANDS.WM_ID_TEST:
                    case (int)COMMANDS.WM_ID_TEST2:
                    case (int)COMMANDS.WM_ID_TEST3:
                        // The 37th test reply since the last QUERY_START or GET_INFO reset stops
                        // the messenger with the QUERY_END code.
                        nTryCount++;
                        if (nTryCount > 36)
                        {
                            if (messenger != null)
                            {
                                messenger.SafeStop((int)COMMANDS.WM_ID_DONGLE_QUERY_END);
                            }
                        }

                        break;
                    case (int)COMMANDS.WM_ID_LCD_REALTIME_RESTART:
                        if (messenger != null && messenger.Status())
                        {
                            // Turns real-time display off, waits 100 ms on the UI thread, then
                            // turns it on again.
                            lCurrentQueueSN = messenger.RealTimeDisplayMode(false);
                            System.Threading.Thread.Sleep(100);
                            lCurrentQueueSN = messenger.RealTimeDisplayMode(true);
                        }
                        break;
                    case (int)COMMANDS.WM_ID_MACHINE_GET_INFO:
                        nTryCount = 0;
                        // Only replies containing "version" are parsed; the JSON is taken from the
                        // first balanced brace span so text around it is ignored.
                        if (ReceivedMessage.Contains("version") == true)
                        {
                            Console.WriteLine(OEMManager.Current.APP_NAME + ": System:" + strUSB_pid + " : " + ReceivedMessage);

                            MyFWInfoData jsonData = JsonConvert.DeserializeObject<MyFWInfoData>(ExtractFirstJsonObject(ReceivedMessage));
                            if (jsonData != null)
                            {
                                int MachineBrightness = jsonData.Brightness;
                                int MachineRotation = jsonData.Degree;
                                int Mode = jsonData.Mode;
                                int OSD = jsonData.OsdState;
                                var Operation = jsonData.OS;
                                int Product = jsonData.ProductId;
                                int SpaceFree = jsonData.Space;
                                int Logo = jsonData.Logo;
                                int Timeout = jsonData.Timeout;

                                // A value of -1 means the field is absent and that setting is left
                                // untouched.
                                if (SpaceFree != -1)
                                {
                                    float sizeGB = SpaceFree / 1024f;
                                    settingsManager.SetDWordValue("HD Space", SpaceFree);
                                }
                                if (MachineBrightness != -1)
                                {
                                    int nValue = MachineBrightness;
                                    settingsManager.SetDWordValue("Brightness", nValue);

                                    // Assigning the slider raises ValueChanged, which once the UI
                                    // is ready schedules a debounced SendBrightness of this value
                                    // unless it equals the last applied one.
                                    _BrightnessSlider.Value = (double)nValue;
                                    _BrightnessValue.Text = nValue + "%";

                                    BrightnessSliderValue = nValue;
                                }

                                if (Logo != -1)
                                {
                                    settingsManager.SetDWordValue("Logo", Logo);
                                }
                                // StartupScreenMode takes Logo even when it is -1; only 1 and 2
                                // move a radio button.
                                StartupScreenMode = Logo;
                                switch (StartupScreenMode)
                                {
                                    case 1:
                                        if (StartupScreen_Default.IsChecked != true) StartupScreen_Default.IsChecked = true;
                                        break;
                                    case 2:
                                        if (StartupScreen_Custom.IsChecked != true) StartupScreen_Custom.IsChecked = true;
                                        break;
                                }
                                if (Logo != -1)
                                {
                                    settingsManager.SetDWordValue("Timeout", Timeout);
                                }

                                // ro_normal and ro_270 select their radio buttons; ro_0 and ro_180
                                // leave the radios as they are; any other value selects
                                // radioDegree2 and forwards rotation 0.
                                RotateDirValue = MachineRotation;
                                switch (MachineRotation)
                                {
                                    case (int)RotateOrient.ro_normal:
                                        if (radioDegree2.IsChecked != true) radioDegree2.IsChecked = true;
                                        break;
                                    case (int)RotateOrient.ro_270:
                                        if (radioDegree4.IsChecked != true) radioDegree4.IsChecked = true;
                                        break;
                                    case (int)RotateOrient.ro_0:
                                        break;
                                    case (int)RotateOrient.ro_180:
                                        break;
                                    default:
                                        if (radioDegree2.IsChecked != true) radioDegree2.IsChecked = true;
                                        RotateDirValue = 0;
                                        break;
                                }


                                // Themes receive the new brightness and rotation before the device
                                // values are stored.
                                SetBrightnessRotate();
                                settingsManager.SetDWordValue("Degree", MachineRotation);

                                settingsManager.SetDWordValue("Mode", Mode);
                                ModeSetting = Mode;
                                // The low nibble is the mini-clock position: Mode 0x23 gives 3 and
                                // 0x20 gives 0; values outside the four listed positions leave the
                                // radios unchanged.
                                HWTimePOS = (Mode & 0xF);
                                Console.WriteLine(string.Format("SELLANOR: Messenger_DataReceived() :Mode:{0} , TimePOS: {1}", ModeSetting, HWTimePOS));
                                switch (HWTimePOS)
                                {
                                    case (int)HW_TimePos.hwtp0:
                                        if (HWTimePosOFF.IsChecked != true) HWTimePosOFF.IsChecked = true;
                                        break;
                                    case (int)HW_TimePos.hwtp1:
                                        if (HWTimePosA.IsChecked != true) HWTimePosA.IsChecked = true;
                                        break;
                                    case (int)HW_TimePos.hwtp2:
                                        if (HWTimePosB.IsChecked != true) HWTimePosB.IsChecked = true;
                                        break;
                                    case (int)HW_TimePos.hwtp3:
                                        if (HWTimePosC.IsChecked != true) HWTimePosC.IsChecked = true;
                                        break;

                                    default:
                                        break;
                                }

                                // A missing serial number is stored and shown as "Unknown".
                                string sn = jsonData.SN ?? "Unknown";
                                settingsManager.SetStringValue("SN", sn);
                                if (jsonData.Version != null)
                                {
                                    string strApVersion = jsonData.Version.App ?? "Unknown";
                                    string strFwVersion = jsonData.Version.Firmware ?? "Unknown";
                                    string strHwVersion = jsonData.Version.Hardware ?? "Unknown";

                                    // TrimStart drops every leading 'V', so "V1.0.12" becomes
                                    // "1.0.12"; the registry and labels keep the untrimmed text.
                                    strFWVersion_AP = strApVersion.TrimStart('V');
                                    settingsManager.SetStringValue("AP Version", strApVersion);
                                    settingsManager.SetStringValue("F/W Version", strFwVersion);
                                    settingsManager.SetStringValue("H/W Version", strHwVersion);

                                    APVerText.Text = strApVersion;
                                    FWVerText.Text = strFwVersion;
                                    HWVerText.Text = strHwVersion;
                                    SNText.Text = sn;

                                    if (messenger != null && messenger.Status())
                                    {
                                        // Application versions before V1.0.10 switch the messenger
                                        // to the old protocol; the flag is only set while the link
                                        // is up.
                                        if (GACommanFun.IsVersionBefore(strApVersion, "V1.0.10"))
                                        {
                                            messenger.bUseOldProtocol = true;
                                        }
                                        else
                                        {
                                            messenger.bUseOldProtocol = false;
                                        }
                                    }
                                }
                            }

                        }
                        break;

                    default:



                        break;

                }
            }));
        }

        #endregion

        public void Open_Warning_MessageBox()
        {
        }
        public void Close_Warning_MessageBox()
        {
        }

        /// <summary>
        /// i picks one overlay panel: 1 brightness with keyboard focus on the slider, 2 rotation, 3
        /// waiting, 4 hides the overlay, 5 advanced, 6 video cropping; any other value shows the
        /// overlay with every panel hidden.
        /// </summary>
        public void Open_Brightness_Rotation_Waiting(int i = 1)
        {
            ViewWindow.Visibility = Visibility.Visible;
            _Brightness.Visibility = i == 1 ? Visibility.Visible : Visibility.Hidden;
            _Rotation.Visibility = i == 2 ? Visibility.Visible : Visibility.Hidden;
            _WaitingBox.Visibility = i == 3 ? Visibility.Visible : Visibility.Hidden;

            if (i == 1)
            {
                _BrightnessSlider.Focus(); // 確保 Slider 接收鍵盤焦點
                Keyboard.Focus(_BrightnessSlider); // 強制綁定鍵盤事件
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
        /// Collapses the overlay, unlike i = 4 which only hides it, and pushes the current
        /// brightness and rotation to the themes.
        /// </summary>
        public void Close_Brightness_Rotation()
        {
            ViewWindow.Visibility = Visibility.Collapsed;
            SetBrightnessRotate();
        }

        private void _BrightnessSlider_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            SetBrightness();

        }
        /// <summary>
        /// Sends brightness and rotation to every created theme as synthetic messages with sequence
        /// number 0; brightness is read from the slider, rotation from RotateDirValue.
        /// </summary>
        public void SetBrightnessRotate()
        {
            BrightnessSliderValue = (int)_BrightnessSlider.Value;
            if (DataThemeA != null)
            {
                DataThemeA.Messenger_DataReceived((int)COMMANDS.WM_ID_LCD_BRIGHTNESS_CHANGE, 0, BrightnessSliderValue.ToString());
                DataThemeA.Messenger_DataReceived((int)COMMANDS.WM_ID_LCD_ROTATE_CHANGE, 0, RotateDirValue.ToString());
            }

            if (clockValue != null)
            {
                clockValue.Messenger_DataReceived((int)COMMANDS.WM_ID_LCD_BRIGHTNESS_CHANGE, 0, BrightnessSliderValue.ToString());
                clockValue.Messenger_DataReceived((int)COMMANDS.WM_ID_LCD_ROTATE_CHANGE, 0, RotateDirValue.ToString());
            }
            if (calendarValue != null)
            {
                calendarValue.Messenger_DataReceived((int)COMMANDS.WM_ID_LCD_BRIGHTNESS_CHANGE, 0, BrightnessSliderValue.ToString());
                calendarValue.Messenger_DataReceived((int)COMMANDS.WM_ID_LCD_ROTATE_CHANGE, 0, RotateDirValue.ToString());
            }


            if (albumValue != null)
            {
                albumValue.Messenger_DataReceived((int)COMMANDS.WM_ID_LCD_BRIGHTNESS_CHANGE, 0, BrightnessSliderValue.ToString());
                albumValue.Messenger_DataReceived((int)COMMANDS.WM_ID_LCD_ROTATE_CHANGE, 0, RotateDirValue.ToString());
            }

            if (memoValue != null)
            {
                memoValue.Messenger_DataReceived((int)COMMANDS.WM_ID_LCD_BRIGHTNESS_CHANGE, 0, BrightnessSliderValue.ToString());
                memoValue.Messenger_DataReceived((int)COMMANDS.WM_ID_LCD_ROTATE_CHANGE, 0, RotateDirValue.ToString());
            }

            if (webcamValue != null)
            {
                webcamValue.Messenger_DataReceived((int)COMMANDS.WM_ID_LCD_BRIGHTNESS_CHANGE, 0, BrightnessSliderValue.ToString());
                webcamValue.Messenger_DataReceived((int)COMMANDS.WM_ID_LCD_ROTATE_CHANGE, 0, RotateDirValue.ToString());
            }

            if (weatherValue != null)
            {
                weatherValue.Messenger_DataReceived((int)COMMANDS.WM_ID_LCD_BRIGHTNESS_CHANGE, 0, BrightnessSliderValue.ToString());
                weatherValue.Messenger_DataReceived((int)COMMANDS.WM_ID_LCD_ROTATE_CHANGE, 0, RotateDirValue.ToString());
            }
            if (rssValue != null)
            {
                rssValue.Messenger_DataReceived((int)COMMANDS.WM_ID_LCD_BRIGHTNESS_CHANGE, 0, BrightnessSliderValue.ToString());
                rssValue.Messenger_DataReceived((int)COMMANDS.WM_ID_LCD_ROTATE_CHANGE, 0, RotateDirValue.ToString());
            }
        }
        private void ViewWindow_MouseDownBrightness_Rotation(object sender, MouseButtonEventArgs e)
        {
            Close_Brightness_Rotation();
        }

        public void SetValue_Brightness(double i)
        {
            // Assigning Value raises ValueChanged when it differs, which schedules the debounced
            // send.
            _BrightnessSlider.Value = i;
            _BrightnessValue.Text = i + "%";
        }

        /// <summary>
        /// i is 1-based: 1 checks the first child; a value outside the child count throws, and the
        /// child must be a RadioButton.
        /// </summary>
        public void SetValue_Rotation(int i)
        {
            ((RadioButton)StackPanel_Rotation.Children[(i - 1)]).IsChecked = true;
        }

        private void Border_MouseDownSetBrightness(object sender, MouseButtonEventArgs e)
        {



        }

        /// <summary>
        /// Sends the new direction only while the link is up; when it is down the radio still
        /// changes but nothing is sent and RotateDirValue keeps its old value.
        /// </summary>
        private void Rotation_RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            if (!(sender is RadioButton rb)) return;

            if (messenger != null)
            {

                if (messenger.Status())
                {
                    if (rb == radioDegree2)
                    {
                        lCurrentQueueSN = messenger.SendDirection(RotateDir.Dir90Deg);
                        RotateDirValue = 90;

                    }
                    else if (rb == radioDegree4)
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
        /// Each tick stops the timer first, so it fires once per restart and applies only the
        /// latest pending value.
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
        /// Every change updates the label and records the value; when not dragging, restarting the
        /// 200 ms timer merges a burst of keyboard steps into one send of the final value.
        /// </summary>
        private void _BrightnessSlider_ValueChanged(object sender,
            RoutedPropertyChangedEventArgs<double> e)
        {
            if (!_brightnessUiReady) return;
            int newVal = (int)e.NewValue;
            _BrightnessValue.Text = $"{newVal} %";
            _pendingBrightness = newVal;
            if (!_isDraggingBrightness)
            {
                // non-drag change (keyboard): apply after short delay
                _brightnessApplyTimer.Stop();
                _brightnessApplyTimer.Start();
            }
        }
        /// <summary>
        /// Mouse down marks a drag and cancels any pending timer send; mouse up clears the flag and
        /// applies the pending value at once.
        /// </summary>
        private void _BrightnessSlider_PreviewMouseLeftButtonDown(object sender,
            MouseButtonEventArgs e)
        {
            _isDraggingBrightness = true;
            _brightnessApplyTimer.Stop();
        }

        private void _BrightnessSlider_PreviewMouseLeftButtonUp(object sender,
            MouseButtonEventArgs e)
        {
            _isDraggingBrightness = false;
            ApplyBrightness(_pendingBrightness);
        }

        /// <summary>
        /// Ignores -1 (nothing pending yet) and the value last applied, so a timer tick and a
        /// mouse-up for the same number send it only once.
        /// </summary>
        private void ApplyBrightness(int value)
        {
            if (value < 0) return;
            if (value == _lastAppliedBrightness) return;
            _lastAppliedBrightness = value;
            SetLcdBrightness(value);
        }
        private void _BrightnessSlider_PreviewKeyDown(object sender, KeyEventArgs e)
        {
        }
        /// <summary>
        /// The label is rewritten only after a send; while the link is down nothing is sent, and
        /// _lastAppliedBrightness already holds the value, so the same value is not retried.
        /// </summary>
        private void SetLcdBrightness(int value)
        {
            if (messenger != null && messenger.Status())
            {
                lCurrentQueueSN = messenger.SendBrightness(value);
                _BrightnessValue.Text = value + "%";
            }
        }

        private void Thumb_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            SetBrightness();
        }

        /// <summary>
        /// Sends the current slider value directly, without the _lastAppliedBrightness check used
        /// by ApplyBrightness.
        /// </summary>
        private void SetBrightness()
        {
            int nValue = (int)_BrightnessSlider.Value;

            if (messenger != null && messenger.Status())
            {
                lCurrentQueueSN = messenger.SendBrightness(nValue);
                _BrightnessValue.Text = nValue + "%";
            }
        }

        /// <summary>
        /// 0xFF means reuse the stored position; any non-zero position first sends preset 0 and
        /// then the target, while 0 sends only 0. messenger must be non-null here.
        /// </summary>
        public void ResetClockPosition(int TimePOS)
        {
            if (TimePOS == 0xFF) TimePOS = HWTimePOS; // Force to reset TimePos
            if (TimePOS != 0) lCurrentQueueSN = messenger.SendPresetThemeId(0);
            lCurrentQueueSN = messenger.SendPresetThemeId(TimePOS);

            Console.WriteLine(string.Format("{0}: ChioneLCD6: ResetClockPosition {1}", OEMManager.Current.APP_NAME, TimePOS));
        }
        /// <summary>
        /// Replaces only the low nibble of the device mode word: with ModeSetting 0x25 and a
        /// position value of 2 the sent mode is 0x22. Non-zero positions send preset 0 before the
        /// new one; nothing is sent, and HWTimePOS is kept, while the link is down.
        /// </summary>
        private void HWTime_RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            int nModeSetting = 0;

            if (!(sender is RadioButton rb)) return;


            if (messenger != null && messenger.Status())
            {

                if (rb == HWTimePosA)
                {
                    HWTimePOS = (int)HW_TimePos.hwtp1;
                    nModeSetting = (ModeSetting & 0xFFF0) | HWTimePOS;
                    lCurrentQueueSN = messenger.SendPresetThemeId(0);
                    lCurrentQueueSN = messenger.SendPresetThemeId(HWTimePOS);
                    lCurrentQueueSN = messenger.SendMode(nModeSetting);



                }
                else if (rb == HWTimePosB)
                {
                    HWTimePOS = (int)HW_TimePos.hwtp2;
                    nModeSetting = (ModeSetting & 0xFFF0) | HWTimePOS;
                    lCurrentQueueSN = messenger.SendPresetThemeId(0);
                    lCurrentQueueSN = messenger.SendPresetThemeId(HWTimePOS);
                    lCurrentQueueSN = messenger.SendMode(nModeSetting);

                }
                else if (rb == HWTimePosC)
                {
                    HWTimePOS = (int)HW_TimePos.hwtp3;
                    nModeSetting = (ModeSetting & 0xFFF0) | HWTimePOS;
                    lCurrentQueueSN = messenger.SendPresetThemeId(0);
                    lCurrentQueueSN = messenger.SendPresetThemeId(HWTimePOS);
                    lCurrentQueueSN = messenger.SendMode(nModeSetting);

                }
                else if (rb == HWTimePosOFF)
                {
                    HWTimePOS = (int)HW_TimePos.hwtp0;
                    nModeSetting = (ModeSetting & 0xFFF0) | HWTimePOS;

                    lCurrentQueueSN = messenger.SendPresetThemeId(HWTimePOS);
                    lCurrentQueueSN = messenger.SendMode(nModeSetting);

                }
            }
        }

        /// <summary>
        /// Sends the chosen startup logo only while the link is up; otherwise the radio changes but
        /// StartupScreenMode keeps its old value.
        /// </summary>
        private void StartupScreen_RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            if (!(sender is RadioButton rb)) return;

            if (messenger != null)
                if (messenger.Status())
                {

                    if (rb == StartupScreen_Default)
                    {
                        StartupScreenMode = (int)StartupScreenType.Startup_Default;
                        lCurrentQueueSN = messenger.SendStartupLogo((int)StartupScreenType.Startup_Default);

                    }
                    else if (rb == StartupScreen_Custom)
                    {
                        StartupScreenMode = (int)StartupScreenType.Startup_Custom;
                        lCurrentQueueSN = messenger.SendStartupLogo((int)StartupScreenType.Startup_Custom);
                          

                    }

                }

        }

        /// <summary>
        /// Resets the mini-clock selection in the UI before asking the device to reboot; nothing
        /// happens while the link is down.
        /// </summary>
        private void Border_MouseDownSetReboot(object sender, MouseButtonEventArgs e)
        {
            if (messenger != null)
            {
                if (messenger.Status())
                {
                    // Reset Mini-Clock Position 
                    HWTimePOS = (int)HW_TimePos.hwtp0;
                    HWTimePosOFF.IsChecked = true;
                    lCurrentQueueSN = messenger.SendReboot(true);

                }
            }
        }
        /// <summary>
        /// Factory reset, run only while the link is up: delete the theme subkeys, then the Main
        /// key, then their parent, remove the theme data file, reset the clock position, send
        /// recovery and switch to the full-screen block with persistence.
        /// </summary>
        private void Button_SetLoadDefault(object sender, RoutedEventArgs e)
        {
            if (messenger != null)
            {
                if (messenger.Status())
                {
                    if (settingsManagerMain != null)
                    {
                        settingsManagerMain.DeleteRegistryKey(@"Software\" + OEMManager.Current.APP_NAME + "\\" + strUSB_pid + "_LCD_Display\\AlbumTheme");
                        settingsManagerMain.DeleteRegistryKey(@"Software\" + OEMManager.Current.APP_NAME + "\\" + strUSB_pid + "_LCD_Display\\CalendarTheme");
                        settingsManagerMain.DeleteRegistryKey(@"Software\" + OEMManager.Current.APP_NAME + "\\" + strUSB_pid + "_LCD_Display\\ClockTheme");
                        settingsManagerMain.DeleteRegistryKey(@"Software\" + OEMManager.Current.APP_NAME + "\\" + strUSB_pid + "_LCD_Display\\MemoTheme");
                        settingsManagerMain.DeleteRegistryKey(@"Software\" + OEMManager.Current.APP_NAME + "\\" + strUSB_pid + "_LCD_Display\\Main");
                        settingsManagerMain.DeleteRegistryKey(@"Software\" + OEMManager.Current.APP_NAME + "\\" + strUSB_pid + "_LCD_Display");
                    }

                    // Same path as UsrFile, so the constructor falls back to the default
                    // wallpapers on the next start.
                    var sFile = System.IO.Path.Combine(AppLocalPaths.ConfigFolder, strUSB_pid + "_DataTheme.zus");
                    if (System.IO.File.Exists(sFile)) System.IO.File.Delete(sFile);

                    // Reset Mini-Clock Position 
                    HWTimePOS = (int)HW_TimePos.hwtp0;
                    HWTimePosOFF.IsChecked = true;
                    lCurrentQueueSN = messenger.SendRecovery();
                    nCurrentStartTheme = (int)Mode.dm_FullScreen_1_Block;

                    SwitchTheme(nCurrentStartTheme, true);
                }
            }

        }
        /// <summary>
        /// Same reset steps as Button_SetLoadDefault, for the mouse-down variant of the control.
        /// </summary>
        private void Border_MouseDownSetLoadDefault(object sender, MouseButtonEventArgs e)
        {
            if (messenger != null)
            {
                if (messenger.Status())
                {
                    if (settingsManagerMain != null)
                    {
                        settingsManagerMain.DeleteRegistryKey(@"Software\" + OEMManager.Current.APP_NAME + "\\" + strUSB_pid + "_LCD_Display\\AlbumTheme");
                        settingsManagerMain.DeleteRegistryKey(@"Software\" + OEMManager.Current.APP_NAME + "\\" + strUSB_pid + "_LCD_Display\\CalendarTheme");
                        settingsManagerMain.DeleteRegistryKey(@"Software\" + OEMManager.Current.APP_NAME + "\\" + strUSB_pid + "_LCD_Display\\ClockTheme");
                        settingsManagerMain.DeleteRegistryKey(@"Software\" + OEMManager.Current.APP_NAME + "\\" + strUSB_pid + "_LCD_Display\\MemoTheme");
                        settingsManagerMain.DeleteRegistryKey(@"Software\" + OEMManager.Current.APP_NAME + "\\" + strUSB_pid + "_LCD_Display\\Main");
                        settingsManagerMain.DeleteRegistryKey(@"Software\" + OEMManager.Current.APP_NAME + "\\" + strUSB_pid + "_LCD_Display");
                    }
                    var sFile = System.IO.Path.Combine(AppLocalPaths.ConfigFolder, strUSB_pid + "_DataTheme.zus");
                    if (System.IO.File.Exists(sFile)) System.IO.File.Delete(sFile);

                    // Reset Mini-Clock Position 
                    HWTimePOS = (int)HW_TimePos.hwtp0;
                    HWTimePosOFF.IsChecked = true;


                    lCurrentQueueSN = messenger.SendRecovery();
                    nCurrentStartTheme = (int)Mode.dm_FullScreen_1_Block;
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
        /// Creates the target folder if needed, then gives each top-level .mp4 a cache entry with a
        /// placeholder thumbnail; files are handled one at a time and only timing is logged.
        /// </summary>
        private void StartCreateEmptyVideoThumbnailList(string folderPath, ObservableCollection<VideoData> videoCollection, Dictionary<string, VideoData> videoCache)
        {
            Stopwatch totalTime = Stopwatch.StartNew();
            GACommonMedia.EnsureDirectoryExists(folderPath);

            var loadTasks = System.IO.Directory.EnumerateFiles(folderPath, @"*.mp4", System.IO.SearchOption.TopDirectoryOnly).ToList();
            System.Console.WriteLine($"ChioneLCD6Main: StartCreateEmptyVideoThumbnailList() :Find:{folderPath} : count: {loadTasks.Count}");
            int nTotal = loadTasks.Count;
            int nIndex = 1;

            // Load thumbnails sequentially to prevent resource competition
            foreach (var filePath in loadTasks)
            {
                Stopwatch stopwatch2 = Stopwatch.StartNew();
                // Entries already cached are reused, so a second scan adds nothing new for the
                // same path.
                if (!videoCache.TryGetValue(filePath, out var cacheItem))
                {
                    // 必須存在快取，否則無總數，滾動與顯示順序不一致。
                    cacheItem = new VideoData
                    {

                        VideoPath = filePath,               // 影片檔案路徑
                        IsDataLoaded = false                // 目前尚未加載影片縮圖
                    };
                    videoCache[filePath] = cacheItem;
                }
                // IsDataLoaded is never set here, so every scan replaces the thumbnail of each
                // cached video with a fresh placeholder.
                if (!videoCache[filePath].IsDataLoaded)
                {
                    var videoThumb = new System.Windows.Controls.Image();
                    videoThumb.Source = new System.Windows.Media.Imaging.BitmapImage(
                        new Uri("pack://application:,,,/Img/Common/VDO_placeholder.png"));
                    videoCache[filePath].Thumbnail = videoThumb.Source as BitmapSource;
                }
                stopwatch2.Stop(); System.Console.WriteLine($"ChioneLCD6Main:StartCreateEmptyVideoThumbnailList({nIndex}/{nTotal}) Execution time: {stopwatch2.ElapsedMilliseconds} Milliseconds");
                ++nIndex;

            }

            totalTime.Stop();
            System.Console.WriteLine($"ChioneLCD6Main:StartCreateEmptyVideoThumbnailList({nTotal}) Total execution time: {totalTime.ElapsedMilliseconds} Milliseconds");

        }
        /// <summary>
        /// Creates the target folder if needed, then collects top-level files for four extension
        /// patterns and decodes an 80-pixel thumbnail for each one not yet loaded.
        /// </summary>
        private void StartCreateEmptyImageThumbnailList(string folderPath, ObservableCollection<ImageData> imageCollection, Dictionary<string, ImageData> imageCache)
        {
            Stopwatch totalTime = Stopwatch.StartNew();
            GACommonMedia.EnsureDirectoryExists(folderPath);

            // Get all image files in the folder paths
            var loadTasks = new[] { @"*.png", @"*.jpg", @"*.jpeg", @"*.bmp" }
                .SelectMany(ext => System.IO.Directory.EnumerateFiles(folderPath, ext, System.IO.SearchOption.TopDirectoryOnly))
                .ToList();
            Console.WriteLine($"ChioneLCD6Main:StartCreateEmptyImageThumbnailList(): Find:{folderPath} : count: {loadTasks.Count}");
            int nTotal = loadTasks.Count;
            int nIndex = 1;

            // Load thumbnails sequentially to prevent resource competition
            foreach (var filePath in loadTasks)
            {

                Stopwatch stopwatch2 = Stopwatch.StartNew();
                if (!imageCache.TryGetValue(filePath, out var cacheItem))
                {
                    // 必須存在快取，否則無總數，滾動與顯示順序不一致。
                    cacheItem = new ImageData
                    {

                        ImagePath = filePath,               // 圖片檔案路徑
                        IsDataLoaded = false                // 目前尚未加載圖片縮圖
                    };
                    imageCache[filePath] = cacheItem;
                }

                // A failed load leaves IsDataLoaded false, so the next scan of the folder tries
                // the file again.
                if (!imageCache[filePath].IsDataLoaded) LoadImageFile(filePath, imageCache[filePath]);



                stopwatch2.Stop(); System.Console.WriteLine($"ChioneLCD6Main:StartCreateEmptyImageThumbnailList({nIndex}/{nTotal}) Execution time: {stopwatch2.ElapsedMilliseconds} Milliseconds");
                ++nIndex;
            }
            totalTime.Stop();
            System.Console.WriteLine($"ChioneLCD6Main:StartCreateEmptyImageThumbnailList({nTotal}) Total execution time: {totalTime.ElapsedMilliseconds} Milliseconds");

        }

        /// <summary>
        /// Loads the image at full size; one no larger than maxDimension in both directions is used
        /// as is, a larger one is scaled down to fit. On failure it stores a placeholder and leaves
        /// IsDataLoaded false.
        /// </summary>
        private void LoadImageFile2(string filePath, ImageData imageCacheItem, int maxDimension = 80)
        {
            try
            {
                // Load image normally first
                var normalImage = new BitmapImage();
                normalImage.BeginInit();
                normalImage.UriSource = new Uri(filePath);
                normalImage.CacheOption = BitmapCacheOption.OnLoad;
                normalImage.EndInit();

                int originalWidth = normalImage.PixelWidth;
                int originalHeight = normalImage.PixelHeight;

                // For small-dimension limits (like 80px).
                double scale = Math.Min(maxDimension / (double)originalWidth, maxDimension / (double)originalHeight);

                if (scale >= 1.0)
                {
                    // Image is already smaller than or equal to the desired pixel dimension, use as-is.
                    normalImage.Freeze();
                    imageCacheItem.Thumbnail = normalImage;
                    imageCacheItem.Dimensions = (originalWidth, originalHeight);
                }
                else
                {
                    var transformed = new TransformedBitmap(normalImage, new ScaleTransform(scale, scale));

                    imageCacheItem.Thumbnail = transformed;
                    imageCacheItem.Dimensions = (transformed.PixelWidth, transformed.PixelHeight);
                }

                imageCacheItem.IsDataLoaded = true;
                Console.WriteLine($"ChioneLCD6Main:LoadImageFile({filePath}) : Success to get image data ({imageCacheItem.Dimensions.Width}x{imageCacheItem.Dimensions.Height})");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"ChioneLCD6Main:LoadImageFile({filePath}) : Failed to load image: {ex.Message}");
                var fallbackImage = new BitmapImage();
                fallbackImage.BeginInit();
                fallbackImage.UriSource = new Uri("pack://application:,,,/Img/Common/FAIL_placeholder.png");
                fallbackImage.CacheOption = BitmapCacheOption.OnLoad;
                fallbackImage.EndInit();
                fallbackImage.Freeze();
                imageCacheItem.Thumbnail = fallbackImage;
            }
        }

        /// <summary>
        /// Decodes the file twice: once at full size only to learn its pixel size, then again with
        /// DecodePixelWidth and DecodePixelHeight set so the stored bitmap is the thumbnail size.
        /// </summary>
        private void LoadImageFile(string filePath, ImageData imageCacheItem, int maxDimension = 80)
        {
            try
            {
                // 使用 OnLoad，讓 BitmapImage 在 EndInit() 時就讀完檔案內容，
                // 之後不再佔用原始檔案的 file lock，刪除檔案時不會回應「檔案正被使用」。
                var normalImage = new BitmapImage();
                normalImage.BeginInit();
                normalImage.UriSource = new Uri(filePath);
                normalImage.CacheOption = BitmapCacheOption.OnLoad; // 讀完後立即釋放 file lock
                normalImage.EndInit();

                int originalWidth = normalImage.PixelWidth;
                int originalHeight = normalImage.PixelHeight;

                // Example: 1920x1080 gives scale min(0.0417, 0.0741) = 0.0417 and a decode of
                // 80x45.
                double scale = Math.Min(maxDimension / (double)originalWidth, maxDimension / (double)originalHeight);

                // 重建 BitmapImage，加上 DecodePixel* 讓圖片依縮圖尺寸解碼。
                // 此次仍用 OnLoad，確保重建後也釋放 file lock。
                normalImage = new BitmapImage();
                normalImage.BeginInit();
                normalImage.UriSource = new Uri(filePath);
                normalImage.CacheOption = BitmapCacheOption.OnLoad; // 讀完後立即釋放 file lock
                // The scale is not capped at 1, so a 40x20 image is decoded at 80x40.
                normalImage.DecodePixelWidth = (int)(originalWidth * scale);
                normalImage.DecodePixelHeight = (int)(originalHeight * scale);
                normalImage.EndInit();
                normalImage.Freeze(); // 凍結後可跨執行緒，且 OnLoad 已讀完串流並釋放 file lock

                int decodedWidth = normalImage.PixelWidth;
                int decodedHeight = normalImage.PixelHeight;

                imageCacheItem.Thumbnail = normalImage;
                imageCacheItem.Dimensions = (decodedWidth, decodedHeight);
                imageCacheItem.IsDataLoaded = true;

                Console.WriteLine($"ChioneLCD6Main:LoadImageFile({filePath}) : Success to get image data({decodedWidth}x{decodedHeight})");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"ChioneLCD6Main:LoadImageFile({filePath}) : Failed to load image: {ex.Message}");
                // The placeholder is built through Dispatcher.Invoke, and IsDataLoaded stays false
                // so a later scan retries.
                Dispatcher.Invoke(() =>
                {
                    var fallbackImage = new BitmapImage();
                    fallbackImage.BeginInit();
                    fallbackImage.UriSource = new Uri("pack://application:,,,/Img/Common/FAIL_placeholder.png");
                    fallbackImage.EndInit();
                    imageCacheItem.Thumbnail = fallbackImage;
                });
            }
        }



        /// <summary>
        /// Power broadcast handler: the work runs synchronously on the UI thread through
        /// Dispatcher.Invoke, and it always returns 0.
        /// </summary>
        public int DeviceNotifyCallback(IntPtr context, int type, IntPtr setting)
        {

            Dispatcher.Invoke(() =>
            {
                switch (type)
                {
                    case (int)WindowsNotificationPowerType.PBT_APMPOWERSTATUSCHANGE:
                        GACommanFun.AppendLogWithTimestamp("DeviceNotifyCallback:Power status has changed.");

                        break;
                    case (int)WindowsNotificationPowerType.PBT_APMRESUMEAUTOMATIC:
                        GACommanFun.AppendLogWithTimestamp("DeviceNotifyCallback:Operation is resuming automatically from a low-power state.");
                        // startConnect reuses the existing messenger, which suspend stopped
                        // without clearing it, and only builds a new one if it is null.
                        startConnect();
                        if (messenger != null)
                        {
                            if (messenger.Status())
                            {
                                // re-resume-send
                                switch (nCurrentStartTheme)
                                {
                                    case (int)Mode.dm_FullScreen_1_Block:
                                    case (int)Mode.dm_FullScreen_1_Block_Hollow:
                                    case (int)Mode.dm_FullScreen_1_Block_Focus:
                                        if (DataThemeA != null) DataThemeA.ReturnFromAPM_RESUMEAUTOMATIC(messenger, nCurrentStartTheme);
                                        break;

                                    case (int)Mode.dm_Clock:
                                        if (clockValue != null) clockValue.ReturnFromAPM_RESUMEAUTOMATIC(messenger);
                                        break;

                                    case (int)Mode.dm_Calendar:
                                        if (calendarValue != null) calendarValue.ReturnFromAPM_RESUMEAUTOMATIC(messenger);
                                        break;

                                    case (int)Mode.dm_Gallery:
                                        if (albumValue != null) albumValue.ReturnFromAPM_RESUMEAUTOMATIC(messenger);
                                        break;

                                    case (int)Mode.dm_Memo:
                                        if (memoValue != null) memoValue.ReturnFromAPM_RESUMEAUTOMATIC(messenger);
                                        break;


                                    default:

                                        break;
                                }

                                lCurrentQueueSN = messenger.SendPowerState(PowerState.pw_resume, false);

                            }
                        }
                        break;
                    case (int)WindowsNotificationPowerType.PBT_APMRESUMESUSPEND:
                        GACommanFun.AppendLogWithTimestamp("DeviceNotifyCallback:Operation is resuming from a low-power state.");
                        break;
                    case (int)WindowsNotificationPowerType.PBT_APMSUSPEND:
                        GACommanFun.AppendLogWithTimestamp("DeviceNotifyCallback:System is suspending operation.");

                        if (messenger != null)
                        {
                            if (messenger.Status())
                            {
                                // Suspend and OSD-off are sent again after StopAllTheme because
                                // CleanOSDFrame clears the send queue, which may still hold these
                                // first commands.
                                lCurrentQueueSN = messenger.SendPowerState(PowerState.pw_suspend, true);
                                lCurrentQueueSN = messenger.SendOSDState(false);
                            }
                        }
                        StopAllTheme(nCurrentStartTheme);
                        if (messenger != null)
                        {
                            if (messenger.Status())
                            {
                                lCurrentQueueSN = messenger.SendPowerState(PowerState.pw_suspend, true);
                                lCurrentQueueSN = messenger.SendOSDState(false);
                                GACommanFun.AppendLogWithTimestamp("All transfers have been stopped. Keeping SerialPort open.");
                            }
                        }

                        // Closes the link with QUERY_END after a short pause but keeps the
                        // messenger object, so the resume path can start it again.
                        if (messenger != null)
                        {
                            System.Threading.Thread.Sleep(100);
                            messenger.SafeStop((int)COMMANDS.WM_ID_DONGLE_QUERY_END);

                            GACommanFun.AppendLogWithTimestamp("All transfers have been stopped and  SerialPort close.");
                        }
                        break;
                    case (int)WindowsNotificationPowerType.PBT_POWERSETTINGCHANGE:
                        GACommanFun.AppendLogWithTimestamp("DeviceNotifyCallback:A power setting change event has been received.");
                        break;
                    default:
                        GACommanFun.AppendLogWithTimestamp("DeviceNotifyCallback:Unknown power status change.");
                        break;
                }

            });
            return 0;
        }

        /// <summary>
        /// On logoff or shutdown, puts the device into suspend and turns the OSD off while the link
        /// is up; the messenger is not stopped here.
        /// </summary>
        public void OnSessionEnding(object sender, SessionEndingEventArgs e)
        {
            Console.WriteLine(OEMManager.Current.APP_NAME + ": The system is shutting down or logging off. Reason:" + e.Reason.ToString());
            GACommanFun.AppendLogWithTimestamp($"The system is shutting down or logging off. Reason: {e.Reason}");
            if (messenger != null)
            {
                if (messenger.Status())
                {
                    lCurrentQueueSN = messenger.SendPowerState(PowerState.pw_suspend, true);
                    lCurrentQueueSN = messenger.SendOSDState(false);
                }
            }
        }

        public void OnSessionEnded(object sender, SessionEndedEventArgs e)
        {
            Console.WriteLine(OEMManager.Current.APP_NAME + ": The system has been shut down or logged off. Reason:" + e.Reason.ToString());
            GACommanFun.AppendLogWithTimestamp($"The system has been shut down or logged off. Reason: {e.Reason}");
            if (messenger != null)
            {
                if (messenger.Status())
                {
                    lCurrentQueueSN = messenger.SendPowerState(PowerState.pw_suspend, true);
                    lCurrentQueueSN = messenger.SendOSDState(false);
                }
            }
        }
    }
}
