/*
 * A WPF user control that drives one USB LCD panel and the settings page that goes with it. At
 * construction it prepares the per-resolution media folders and thumbnail caches, reads its
 * registry keys, builds the theme selector, opens the device messenger and starts the stored start
 * theme. Theme objects are created on first use, kept in fields and share the one messenger; each
 * switch stops every created theme, clears the device OSD queue, then starts the chosen theme.
 * Device replies enter through Messenger_DataReceived, which first forwards each reply to every
 * created theme and then, on the dispatcher, updates connection state, brightness, rotation, clock
 * position, startup screen and version fields. Brightness slider changes are debounced before they
 * are sent, and power and session events suspend or resume the device and the themes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Media;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using GallaRo;
using GADeviceControl;
using GarraDor;
using DalsaVio;
using Newtonsoft.Json;
using SELLANOR.Themes;
using MyClassLibrary.LCD;

namespace SELLANOR.Page.MainLCDDisplay
{
    /// <summary>
    /// VR_20P0_S B54E, LCD UI
    ///
    /// 顯示模式:
    ///
    ///     目前顯示模式 StartupScreenMode/nCurrentStartTheme ---On/Off
    ///
    ///         1) 白名單模式：只在此清單中的功能/設定可在 LCD 啟用與互動。
    ///         2）切換選項：開機時可於顯示器面板選擇「空白」或「主題非空白」。
    ///                                                    --- _StartupScreen_Default.IsChecked = true; StartupScreen_Off
    ///
    ///                                                    --- _StartupScreen_Default.IsChecked = false; StartupScreen_On
    ///
    ///         當目前顯示模式為「非空白」時
    ///         媒體影像處理
    ///
    ///             1) 影片裁減
    ///             2）---影像裁切
    ///
    /// 亮度選項---可調整（手動）--- 亮度百分比（0–100）
    /// 顯像選項---可調整（手動）--- 螢幕為上下翻轉
    ///
    /// 進階選項:---可調整（手動）
    /// 首次供電時間----顯示器為接電不會呈現”None”，卻有顯示器的電源進入ADV進階設定軟體 ------ B主題
    /// ---依此類推----- A主題 ,B主題,C主題
    /// 設定回厰重設---若有按回厰重設鈕執行 只會恢復 軟體$顯示主題 的出廠設定
    ///
    /// 開機回復基本設定	回默認主題	⾮空⽩（顯⽰出顯⽰主題內容）	是	需要為⾮空⽩，確認設備默認的開機主題選項
    ///
    /// 软件版本----AP版本
    /// FW版本--FW版本
    /// HW版本--HW版本
    /// SN--SN
    /// </summary>

    public partial class AuraLite2LCDMain : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// The USB identifiers as hex text. They are matched as substrings of the PNP device ID in
        /// FindComPortByVidPid, and the PID also names the registry keys and the saved theme file.
        /// </summary>
        private static string strUSB_vid = "1B80";
        private static string strUSB_pid = "B54E";
        /// <summary>
        /// The same identifiers parsed as base-16 integers.
        /// </summary>
        private static Int32 hexUSB_vid = Convert.ToInt32(strUSB_vid, 16);
        private static Int32 hexUSB_pid = Convert.ToInt32(strUSB_pid, 16);
        /// <summary>
        /// Device type and mode passed unchanged to every theme constructor.
        /// </summary>
        private int nCurrentDeviceType = (int)DEVTYPE.VR_20P0_S;
        private int nCurrentDeviceMode = 1;

        /// <summary>
        /// settingsManagerMain opens the product's root key and is used for the factory-reset
        /// deletions; settingsManager opens its Main subkey and holds the working values.
        /// LoadSettings creates both.
        /// </summary>
        private GACommonRegSettingsManager settingsManagerMain = null;
        private GACommonRegSettingsManager settingsManager = null;
        private DeviceNotificationListener deviceNotificationListener = null;
        /// <summary>
        /// Counts consecutive DEVICE_NG and RETURN_CODE_CONTINUE replies. DEVICE_CONNECT and
        /// DEVICE_INFO reset it to 0, and once it passes 36 the messenger is stopped.
        /// </summary>
        private int nTryCount = 0;
        private Main window; // 主要視窗
        /// <summary>
        /// Holds the queue serial number returned by the most recent send to the device.
        /// </summary>
        private long lCurrentQueueSN = 0;
        private long lProcessQueueSN = 0;
        private int nDemoMode;

        // 計時器用於 5 分鐘切換功能
        private System.Windows.Threading.DispatcherTimer themeSwitchTimer;
        // 計時器用於檢測使用者活動（可選）
        private System.Windows.Threading.DispatcherTimer inactivityTimer;
        /// <summary>
        /// Demo rotation period in minutes, read from the "SwitchPeriod" registry value; only 1, 2
        /// and 5 are kept.
        /// </summary>
        private int SwitchPeriodMinutes;
        /// <summary>
        /// One-based ID of the theme now shown. LoadSettings keeps it within 1..7, while demo
        /// rotation can briefly move it to 8.
        /// </summary>
        private int nCurrentStartTheme = 1;

        private bool bFirstRun = true;
        private int SwitchDemoCount;
        private int DebugMode = 0;
        private bool bDeviceConnected = false;

        /// <summary>
        /// The single device connection. It is passed to every theme, is null until startConnect
        /// creates it, and destroyConnect sets it back to null.
        /// </summary>
        private HIDB54E_B550 messenger = null;

        /// <summary>
        /// Theme instances are created on first use in LoadFirst or SwitchTheme and reused
        /// afterwards; null means that theme was never created, so it is skipped when stopping,
        /// forwarding replies or pushing brightness.
        /// </summary>
        private MemoStreamLiteTheme memoValue = null;
        private CalendarStreamLiteTheme calendarValue = null;
        private ClockStreamLiteTheme clockValue = null;
        private AlbumStreamLiteTheme albumValue = null;
        private AdvSetupTheme controlValue = null;
        private WebCamTheme webcamValue = null;
        private WeatherTheme weatherValue = null;
        private RSSTheme rssValue = null;
        private DataStreamLiteTheme2 DataThemeA = null;
        /// <summary>
        /// Application version from the last DEVICE_INFO reply with leading 'V' characters trimmed,
        /// e.g. "V1.2.3" becomes "1.2.3".
        /// </summary>
        public string strFWVersion_AP = "";

        /// <summary>
        /// These IDs double as the Tag of each selector entry and as the case labels in
        /// SwitchTheme. IDs 1 to 3 share one DataStreamLiteTheme2 and differ only in backdrop mode.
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
        /// Last slider value pushed to the themes by SetBrightnessRotate.
        /// </summary>
        private int BrightnessSliderValue;
        /// <summary>
        /// Saved theme data file, named from the PID inside the config folder. The constructor
        /// reads it and the factory-reset handlers delete it.
        /// </summary>
        private string UsrFile = System.IO.Path.Combine(GallaRo.AppLocalPaths.ConfigFolder, strUSB_pid + "_DataTheme.zus");
        /// <summary>
        /// Wallpaper defaults for the four data-theme slots. They can use _ImagePath_now because
        /// static fields are initialized before any instance field initializer runs. The
        /// constructor replaces them when the saved file loads.
        /// </summary>
        private string UsrBackPath_S1 = System.IO.Path.Combine(_ImagePath_now, "Default_wallpaper01.jpg");
        private string UsrBackPath_S2 = System.IO.Path.Combine(_ImagePath_now, "Default_wallpaper01.jpg");
        private string UsrBackPath_S3 = System.IO.Path.Combine(_ImagePath_now, "Default_wallpaper01.jpg");
        private string UsrBackPath_S4 = System.IO.Path.Combine(_ImagePath_now, "Default_wallpaper01.jpg");

        /// <summary>
        /// Rotation in degrees as pushed to the themes; the code only ever stores 0 or 180.
        /// </summary>
        private int RotateDirValue = 0;
        /// <summary>
        /// Debounce state for the brightness slider. _pendingBrightness -1 means no value is
        /// waiting, and _lastAppliedBrightness -1 ensures the first real value is always passed on.
        /// </summary>
        private bool _isDraggingBrightness;
        private System.Windows.Threading.DispatcherTimer _brightnessApplyTimer;
        /// <summary>
        /// Stays false until the Loaded handler has created the debounce timer, so ValueChanged
        /// events raised during construction are ignored.
        /// </summary>
        private bool _brightnessUiReady = false;
        private int _pendingBrightness = -1;
        private int _lastAppliedBrightness = -1;
        /// <summary>
        /// Number of selector entries LoadDisplayTheme builds. LoadSettings raises any stored value
        /// below 7 up to 7, and values up to 11 add more entries.
        /// </summary>
        private int nTotalTheme = 7;
        /// <summary>
        /// Upper bound of the demo rotation: ThemeSwitchTimer_Tick cycles the theme ID through
        /// 1..8.
        /// </summary>
        private int themeCount = 8; // 假設有 8 個主題

        // 無操作時間設定（分鐘）
        private int InactivityPeriodMinutes = 10;

        /// <summary>
        /// Clock position taken from the low four bits of the device mode and written back by the
        /// clock-position radio buttons.
        /// </summary>
        private int HWTimePOS; //(0=OFF, 1=TIME-A, 2= TIME-B, 3= TIME-C)

        /// <summary>
        /// Last full mode value reported by the device. The clock-position handler keeps the masked
        /// part of it and replaces only the position bits.
        /// </summary>
        private int ModeSetting = 0;
        /// <summary>
        /// Windows power-broadcast event codes compared against the type argument in
        /// DeviceNotifyCallback.
        /// </summary>
        private const int PBT_APMPOWERSTATUSCHANGE = 0x000A;
        private const int PBT_APMRESUMEAUTOMATIC = 0x0012;
        private const int PBT_APMRESUMESUSPEND = 0x0007;
        private const int PBT_APMSUSPEND = 0x0004;
        private const int PBT_POWERSETTINGCHANGE = 0x8013;
        private int PowerStatus = 0;
        /// <summary>
        /// Startup screen choice: 1 is the default screen and 2 the custom one. DEVICE_INFO
        /// overwrites it with whatever logo value the device reports.
        /// </summary>
        private volatile bool _isReconnecting = false;
        private int StartupScreenMode = 1;

        /// <summary>
        /// Thumbnail caches keyed by full file path. The thumbnail builders create and fill the
        /// dictionary entries; the collections are only passed through to them.
        /// </summary>
        public Dictionary<string, VideoData> _LcdUIVideoCache = new Dictionary<string, VideoData>();
        public ObservableCollection<VideoData> _LcdUIVideoCollection = new ObservableCollection<VideoData>();
        public Dictionary<string, ImageData> _LcdUIImageCache = new Dictionary<string, ImageData>();
        public ObservableCollection<ImageData> _LcdUIImageCollection = new ObservableCollection<ImageData>();

        /// <summary>
        /// Static initializers run in textual order, so resolution must be declared before the two
        /// folder paths that are built from it.
        /// </summary>
        private static string resolution = DeviceResolutionMap.GetResolutionByPid(strUSB_pid);
        private static string _VideoPath_now = Path.Combine(GallaRo.AppLocalPaths.ResourceFolder, resolution, "video");
        private static string _ImagePath_now = Path.Combine(GallaRo.AppLocalPaths.ResourceFolder, resolution, "image");

        /// <summary>
        /// Base directory of the running application domain.
        /// </summary>
        public string Appl = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;

        public AuraLite2LCDMain(HIDB54E_B550 _messenger, System.Windows.Window win)
        {
            // 初始化元件
            InitializeComponent();
            // Registers this instance in the application properties under its class name so other
            // code can reach it.
            Application.Current.Properties["AuraLite2LCDMain"] = this;
            // Runs first and blocks the UI thread. It makes sure the resolution's resources exist
            // and fills the video and image thumbnail caches before any theme starts.
            OnDeviceConnectedSync(strUSB_pid);
            // The host window must be the Main type; the cast throws for any other window.
            window = (Main)win;
            // The slider thumb hook and the brightness debounce timer need the applied control
            // template, so they are set up on Loaded and not here.
            this.Loaded += MainWindow_Loaded;

            // LoadFirst creates the registry managers, connects and starts a theme, so
            // settingsManager is set when the lines below run.
            LoadFirst();
            // 檢查並讀取註冊表
            if (settingsManager != null)
            {
                // A missing value reads as 0, which the switch below treats as an invalid period.
                SwitchPeriodMinutes = settingsManager.GetDWordValue("SwitchPeriod").GetValueOrDefault();
                // Only 1, 2 and 5 minutes are accepted. Any other value, including a missing one,
                // is written back as 0.
                switch (SwitchPeriodMinutes)
                {
                    case 1: DemoModeSetting(SwitchPeriodMinutes); break;
                    case 2: DemoModeSetting(SwitchPeriodMinutes); break;
                    case 5: DemoModeSetting(SwitchPeriodMinutes); break;
                    default://清除預設值
                        settingsManager.SetDWordValue("SwitchPeriod", 0);/// default : 0 分鐘
                        break;
                }
            }

            // Returns null when the file is absent or cannot be deserialized; in that case the
            // wallpaper defaults above stay.
            var usrDataA = this.FileRead<DataStreamLiteTheme2.ClassDisplay>(UsrFile);

            if (usrDataA != null)
            {
                // All four slot objects must be present in the saved data; their paths replace the
                // defaults.
                UsrBackPath_S1 = usrDataA.usrDataS1.UsrBackPath;
                UsrBackPath_S2 = usrDataA.usrDataS2.UsrBackPath;
                UsrBackPath_S3 = usrDataA.usrDataS3.UsrBackPath;
                UsrBackPath_S4 = usrDataA.usrDataS4.UsrBackPath;
            }


            Console.WriteLine("AuraLite2LCDMain: UsrBackPath_S1 " + UsrBackPath_S1 + " ");
            Console.WriteLine("AuraLite2LCDMain: UsrBackPath_S2 " + UsrBackPath_S2 + " ");
            Console.WriteLine("AuraLite2LCDMain: UsrBackPath_S3 " + UsrBackPath_S3 + " ");
            Console.WriteLine("AuraLite2LCDMain: UsrBackPath_S4 " + UsrBackPath_S4 + " ");
        }

        // 在開發初期呼叫一次以確保必要資源存在（或先複製方便使用的項目）
        // 同步版：阻塞呼叫（簡單）
        public void OnDeviceConnectedSync(string pid)
        {
            // The local resolution shadows the static field and is recomputed from the given PID.
            string resolution = DeviceResolutionMap.GetResolutionByPid(pid);
            // Synchronous version: the caller waits until the resource folders for this resolution
            // are ready, then the caches are filled.
            ResourceManager.EnsureResolutionReadySync(resolution); // 若要進度可傳 IProgress<int>

            // Lower-case folder names. ProductRegSettings publishes the same folders with
            // capitalised names, which resolve to the same directories on the usual
            // case-insensitive Windows file system.
            string videoFolder = Path.Combine(AppLocalPaths.ResourceFolder, resolution, "video");
            string imageFolder = Path.Combine(AppLocalPaths.ResourceFolder, resolution, "image");
            StartCreateEmptyVideoThumbnailList(videoFolder, _LcdUIVideoCollection, _LcdUIVideoCache);
            StartCreateEmptyImageThumbnailList(imageFolder, _LcdUIImageCollection, _LcdUIImageCache);
        }

        // 非同步版：建議在顯示插入訊息或初始 UI 載入時使用
        public async Task OnDeviceConnectedAsync(string pid)
        {
            string resolution = DeviceResolutionMap.GetResolutionByPid(pid);
            // After the await, the thumbnail scans run back on the caller's context, so they still
            // run on the UI thread when this is called from UI code.
            await ResourceManager.EnsureResolutionReadyAsync(resolution);

            string videoFolder = Path.Combine(AppLocalPaths.ResourceFolder, resolution, "video");
            string imageFolder = Path.Combine(AppLocalPaths.ResourceFolder, resolution, "image");
            StartCreateEmptyVideoThumbnailList(videoFolder, _LcdUIVideoCollection, _LcdUIVideoCache);
            StartCreateEmptyImageThumbnailList(imageFolder, _LcdUIImageCollection, _LcdUIImageCache);
        }

        // 讀取檔案並反序列化
        public T FileRead<T>(string file) where T : class
        {
            // A missing file gives null for any class T, so callers must check for null.
            if (!File.Exists(file))
            {
                return default(T); // 檔案不存在，回傳預設值
            }

            // 使用區塊自動管理 FileStream 資源
            using (FileStream fileStream = File.OpenRead(file))
            {
                // The binder built from T's assembly is set before deserialization starts.
                BinaryFormatter formatter = new BinaryFormatter();
                formatter.Binder = new AtlasLCDMain.RestrictedTypeBinder(typeof(T).Assembly);
                // Only deserialization sits inside the try; an error while opening the file
                // propagates to the caller.
                try
                {
                    // 反序列化並轉換為型別 T
                    return formatter.Deserialize(fileStream) as T;
                }
                catch (Exception)
                {
                    return default(T); // 反序列化失敗，回傳預設值
                }
            }
        }

        /// <summary>
        /// Hides the base member of the same name. It stops every created theme and clears the
        /// device OSD, but it leaves the messenger connected.
        /// </summary>
        public new void ExitControl()
        {
            StopAllTheme(nCurrentStartTheme);

            if (messenger != null)
            {
                // This pause happens only when a messenger exists.
                Thread.Sleep(200);
            }

        }


        /// <summary>
        /// Publishes the PID and the config, log, video and image folders to the Main registry key.
        /// It does nothing until settingsManager exists, which is why LoadSettings calls it last.
        /// </summary>
        private void ProductRegSettings(string pid)
        {
            if (settingsManager != null)
            {
                // 1) 取得該 PID 要用的 resolution
                string resolution = DeviceResolutionMap.GetResolutionByPid(pid);
                string videoFolder = System.IO.Path.Combine(GallaRo.AppLocalPaths.ResourceFolder, resolution, "Video");
                string imageFolder = System.IO.Path.Combine(GallaRo.AppLocalPaths.ResourceFolder, resolution, "Image");

                settingsManager.SetStringValue("Pid", pid);
                settingsManager.SetStringValue("Config", GallaRo.AppLocalPaths.ConfigFolder);
                settingsManager.SetStringValue("Log", GallaRo.AppLocalPaths.LogFolder);
                settingsManager.SetStringValue("VideoPath", videoFolder);
                settingsManager.SetStringValue("ImagePath", imageFolder);
            }
        }

        /// <summary>
        /// Creates the two registry managers once and loads the start theme, debug flag and theme
        /// count from the Main key.
        /// </summary>
        private void LoadSettings()
        {

            if (settingsManagerMain == null)
            {
                // The root key is Software\<app name>\<PID>_LCD_Display; the Main key below it
                // holds the working values.
                settingsManagerMain = new GACommonRegSettingsManager(@"Software\" + OEMManager.Current.APP_NAME + "\\" + strUSB_pid + "_LCD_Display");
            }
            if (settingsManager == null)
            {
                settingsManager = new GACommonRegSettingsManager(@"Software\" + OEMManager.Current.APP_NAME + "\\" + strUSB_pid + "_LCD_Display\\Main");
            }

            if (settingsManager != null)
            {
                string WorkDirectory = System.IO.Directory.GetCurrentDirectory();
                // Records the current working directory every time settings load.
                settingsManager.SetStringValue("WorkDirectory", WorkDirectory);
                // A missing value defaults to theme 1. Out-of-range values reset to 1, e.g. a
                // stored 9 or 0 becomes 1.
                nCurrentStartTheme = (settingsManager.GetDWordValue("LastStartLCDTheme").GetValueOrDefault(1));
                if ((nCurrentStartTheme < 1) || (nCurrentStartTheme > 7))
                {
                    nCurrentStartTheme = 1;
                }

                // Any nonzero value is read, but only the exact value checked in
                // Messenger_DataReceived turns on its logging.
                DebugMode = (settingsManager.GetDWordValue("DebugMode").GetValueOrDefault());
                // Missing means 7, and anything lower is raised to 7. For example, a stored 9
                // makes the selector show entries 1 to 9.
                nTotalTheme = settingsManager.GetDWordValue("TotalTheme").GetValueOrDefault(7);
                if (nTotalTheme < 7)
                {
                    nTotalTheme = 7;
                }
            }

            ProductRegSettings(strUSB_pid);
        }

        public void StartMainTheme()
        {
        }

        /// <summary>
        /// Drops pending device work and turns the OSD off. The queue is cleared even when the port
        /// is not connected, but the OSD command is sent only when it is.
        /// </summary>
        private void CleanOSDFrame()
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
        /// Stops every created theme, not only the current one, then waits 200 ms and clears the
        /// OSD queue and state.
        /// </summary>
        private void StopAllTheme(int nLast)
        {
            // Callers on other threads are marshalled synchronously onto the UI thread, so the
            // themes are always stopped from the UI thread.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => StopAllTheme(nLast));
                return;
            }
            // 依序檢查並呼叫每個元件的 StopTheme 方法
            if (DataThemeA != null) DataThemeA.StopTheme();
            if (albumValue != null) albumValue.StopTheme();
            if (clockValue != null) clockValue.StopTheme();
            if (calendarValue != null) calendarValue.StopTheme();
            if (memoValue != null) memoValue.StopTheme();
            if (controlValue != null) controlValue.StopTheme();
            if (webcamValue != null) webcamValue.StopTheme();
            if (weatherValue != null) weatherValue.StopTheme();
            if (rssValue != null) rssValue.StopTheme();

            // Blocks the UI thread for 200 ms before the queue is cleared.
            Thread.Sleep(200);
            CleanOSDFrame();
        }

        /// <summary>
        /// Runs once the control is in a live window; in the designer no window exists and nothing
        /// is hooked.
        /// </summary>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // ① 關掉設計期，直接回家
            if (Window.GetWindow(this) == null)   // 沒 Window 就是 null，設計器就卡在這兒
                return;

            // 尋找 Thumb 並綁定 DragCompleted 事件
            if (_BrightnessSlider.Template.FindName("PART_Track", _BrightnessSlider) is System.Windows.Controls.Primitives.Track track)
            {
                // The Track part exists only after the template is applied. Releasing the thumb
                // sends the slider value at once through SetBrightness, without the debounce.
                track.Thumb.DragCompleted += Thumb_DragCompleted;
            }

            // ② 這些以前在上層做的設定，往下挪到這裡就好
            InitBrightnessTimer();
            // The timer must exist before this flag opens ValueChanged, because that handler
            // restarts the timer.
            _brightnessUiReady = true;
        }

        /// <summary>
        /// Stops both demo timers and drops them, so the next SELLANOR_DemoMode call builds fresh
        /// timers with its own intervals.
        /// </summary>
        private void SELLANOR_DemoModeStop()
        {
            // 停止計時器
            if (themeSwitchTimer != null)
            {
                themeSwitchTimer.Stop();
            }

            // 移除事件處理方法
            themeSwitchTimer = null;
            // 停止並釋放計時器資源
            if (inactivityTimer != null)
            {
                // Only stops the timer; the next line drops the instance.
                inactivityTimer.Stop();
            }

            // 移除事件處理方法
            inactivityTimer = null;
            // 移除事件處理方法
            this.RemoveHandler(MouseDownEvent, new RoutedEventHandler(UserActivityHandler));
            // RemoveHandler can use a new delegate, because delegates that point to the same
            // method on the same instance compare equal.
            Console.WriteLine("SELLANOR_DemoMode:End...");
        }

        /// <summary>
        /// Starts theme rotation every SwitchPeriodMinutes. The inactivity timer is created here
        /// but only started by a mouse press, and both parameters shadow the fields of the same
        /// names.
        /// </summary>
        private void SELLANOR_DemoMode(int SwitchPeriodMinutes , int InactivityPeriodMinutes)
        {
            Console.WriteLine($"SELLANOR_DemoMode({SwitchDemoCount},{InactivityPeriodMinutes})");

            // 初始化主題切換定時器
            if (themeSwitchTimer == null)
            {
                // Timers are built only when null, so a second call keeps the first intervals
                // until SELLANOR_DemoModeStop clears them.
                themeSwitchTimer = new System.Windows.Threading.DispatcherTimer();
                themeSwitchTimer.Interval = TimeSpan.FromMinutes(SwitchPeriodMinutes);
                themeSwitchTimer.Tick += ThemeSwitchTimer_Tick;
            }

            // 初始化無操作定時器
            if (inactivityTimer == null)
            {
                inactivityTimer = new System.Windows.Threading.DispatcherTimer();
                inactivityTimer.Interval = TimeSpan.FromMinutes(InactivityPeriodMinutes);
                inactivityTimer.Tick += InactivityTimer_Tick;
            }

            // 啟動主題切換計時器
            themeSwitchTimer.Start();

            // 註冊滑鼠事件以檢測使用者操作
            this.AddHandler(UIElement.MouseDownEvent, new RoutedEventHandler(UserActivityHandler), true);
            // The handledEventsToo argument makes clicks already handled by child controls still
            // count as activity.
            Console.WriteLine("SELLANOR_DemoMode:Start...");
        }

        /// <summary>
        /// Advances to the next theme ID, wrapping at themeCount. With 8: 6 goes to 7, 7 goes to 8,
        /// and 8 goes to 1.
        /// </summary>
        private void ThemeSwitchTimer_Tick(object sender, EventArgs e)
        {
            // 確保 nCurrentStartTheme 在 1 至 themeCount 之間
            nCurrentStartTheme = ((nCurrentStartTheme) % themeCount) + 1;
            // ID 8 has no case in SwitchTheme, so its default branch shows the mono data theme,
            // sets the ID back to 1 and stores it. The next tick therefore moves to 2.
            StopAllTheme(nCurrentStartTheme);
            // Called without bUpdateReg, so the selector entry is checked but LastStartLCDTheme is
            // not written, except in the default branch.
            SwitchTheme(nCurrentStartTheme);
            Console.WriteLine($"SELLANOR_DemoMode:ThemeSwitchTimer_Tick({SwitchDemoCount}) : switch Theme({nCurrentStartTheme})");
            SwitchDemoCount++;
        }

        /// <summary>
        /// Acts once: after the quiet period the inactivity timer stops itself and rotation
        /// resumes.
        /// </summary>
        private void InactivityTimer_Tick(object sender, EventArgs e)
        {
            inactivityTimer.Stop();
            themeSwitchTimer.Start();
            Console.WriteLine($"SELLANOR_DemoMode:{InactivityPeriodMinutes}分鐘無操作後，重新啟動主題切換定時器");
        }

        /// <summary>
        /// Each mouse press pauses rotation and restarts the inactivity countdown from zero, so
        /// rotation resumes only after InactivityPeriodMinutes with no clicks.
        /// </summary>
        private void UserActivityHandler(object sender, RoutedEventArgs e)
        {
            // 使用者有任何滑鼠操作，暫停主題切換計時器並重置無操作計時器
            themeSwitchTimer.Stop();
            inactivityTimer.Stop();
            inactivityTimer.Start();
            Console.WriteLine("SELLANOR_DemoMode:有使用者操作時，暫停主題切換定時器，重新啟動無操作定時器");
        }
        /// <summary>
        /// Stops the timers but keeps them, unlike SELLANOR_DemoModeStop, so their intervals and
        /// handlers stay attached.
        /// </summary>
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // 在 LCD 段落結束時停止計時器
            if (themeSwitchTimer != null)
            {
                themeSwitchTimer.Stop();
            }
            if (inactivityTimer != null)
            {
                inactivityTimer.Stop();
            }
        }

        /// <summary>
        /// Queries WMI for serial ports and returns the DeviceID of the first one whose PNP device
        /// ID contains both "VID_&lt;vid&gt;" and "PID_&lt;pid&gt;". It returns null when none
        /// match.
        /// </summary>
        public static string FindComPortByVidPid(string vid, string pid)
        {
            // 使用 ManagementObjectSearcher 搜尋所有序列埠
            using (var searcher = new System.Management.ManagementObjectSearcher("SELECT * FROM Win32_SerialPort"))
            {
                foreach (ManagementObject port in searcher.Get())
                {
                    string comPort = port.GetPropertyValue("DeviceID")?.ToString(); // 例如 COM3
                    string deviceId = port.GetPropertyValue("PNPDeviceID")?.ToString(); // 例如 USB\VID_1B80&PID_B547\5&2A3B4C5D&0&1

                    // 檢查是否包含目標 vid 和 pid
                    if (deviceId.Contains($"VID_{vid}") && deviceId.Contains($"PID_{pid}"))
                    {
                        return comPort;
                    }
                }
            }
            return null; // 未找到
        }

        /// <summary>
        /// 根據 Tag (字串) 選取對應的顯示模式
        /// </summary>
        /// <param name="tagValue">要選取的 Tag (字串)</param>
        public void SelectDisplayThemeByTag(string tagValue)
        {
            // Checks the first selector entry whose Tag, as text, equals tagValue. Tags are the
            // int IDs set in AddDisplayMode, so "3" matches the entry with Tag 3; nothing changes
            // when no entry matches.
            foreach (var child in displayThemePanel.Children)
            {
                // 嘗試將子元素轉換為 DisplayMode 型別
                if (child is DisplayMode displayMode)
                {
                    // 針對 Tag 做字串比較
                    if (displayMode.Tag.ToString() == tagValue)
                    {
                        // 標記為被選中
                        displayMode.IsChecked = true;
                        // 如果只想選第一個符合的就停止，可以 return;
                        // 若有多個符合條件的，則可移除 return 繼續找下去
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Makes nThemeID current and shows it. bUpdateReg true marks a user choice: the ID is
        /// stored and the selector is left alone, since the user already checked it. false marks a
        /// programmatic switch: the selector entry is checked and nothing is stored. Callers stop
        /// the old theme first with StopAllTheme.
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
            if (!bUpdateReg)
            {
                // Tags are compared as text, so the ID is formatted as a string.
                SelectDisplayThemeByTag($"{nThemeID}");
            }
            switch (nThemeID)
            {
                // IDs 1 to 3 reuse the same DataStreamLiteTheme2 object and differ only in the
                // backdrop mode passed to StartTheme: MONO, BICOLOR or GRADIENT.
                case THEME_ID01:
                    if (DataThemeA == null)
                    {
                        DataThemeA = new DataStreamLiteTheme2(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    }
                    // The theme view is placed in the content area before StartTheme runs.
                    contentControl.Content = DataThemeA;
                    DataThemeA.StartTheme(messenger, (int)BackDropMode.MONO);
                    break;
                case THEME_ID02:
                    if (DataThemeA == null)
                    {
                        DataThemeA = new DataStreamLiteTheme2(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    }
                    contentControl.Content = DataThemeA;
                    DataThemeA.StartTheme(messenger, (int)BackDropMode.BICOLOR);
                    break;
                case THEME_ID03:
                    if (DataThemeA == null)
                    {
                        DataThemeA = new DataStreamLiteTheme2(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    }
                    contentControl.Content = DataThemeA;
                    DataThemeA.StartTheme(messenger, (int)BackDropMode.GRADIENT);
                    break;
                case THEME_ID04:
                    if (clockValue == null)
                    {
                        clockValue = new ClockStreamLiteTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    }
                    contentControl.Content = clockValue;
                    clockValue.StartTheme(messenger);
                    break;
                case THEME_ID05:
                    if (calendarValue == null)
                    {
                        calendarValue = new CalendarStreamLiteTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    }
                    contentControl.Content = calendarValue;
                    calendarValue.StartTheme(messenger);
                    break;
                case THEME_ID06:
                    if (albumValue == null)
                    {
                        albumValue = new AlbumStreamLiteTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    }
                    contentControl.Content = albumValue;
                    albumValue.StartTheme(messenger);
                    break;

                case THEME_ID07:
                    if (memoValue == null)
                    {
                        memoValue = new MemoStreamLiteTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    }
                    contentControl.Content = memoValue;
                    memoValue.StartTheme(messenger);
                    break;

                // Handles every ID without its own case, such as 8 from the demo rotation or 8 to
                // 11 from the selector. It shows the mono data theme and stores 1, regardless of
                // bUpdateReg.
                default:
                    if (DataThemeA == null)
                    {
                        DataThemeA = new DataStreamLiteTheme2(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    }
                    contentControl.Content = DataThemeA;
                    DataThemeA.StartTheme(messenger, (int)BackDropMode.MONO);
                    nCurrentStartTheme = 1;
                    // settingsManager has no null check here; LoadSettings has always created it
                    // by this point.
                    settingsManager.SetDWordValue("LastStartLCDTheme", nCurrentStartTheme);
                    break;
            }


            // When connected, every switch ends with the same command sequence the reconnect path
            // uses: 50 timeout, resume power state, timestamp 0 and periodic connection mode.
            if (messenger != null)
            {
                if (messenger.Status())
                {
                    messenger.SendTimerOut(50);
                    messenger.SendPowerState(PowerState.pw_resume);
                    messenger.SendTimeStamp(0);
                    messenger.SendConn((int)ConnectMode.CONN_PERIODIC);
                }
            }
        }

        /// <summary>
        /// The sender must be a RadioButtonLCDFrame whose Tag converts to a theme ID; the old theme
        /// is stopped before the new one is stored and started.
        /// </summary>
        private void ThemeOptions_Border_MouseDown(object sender, MouseButtonEventArgs e)
        {
            int nTheme = Convert.ToInt32((sender as RadioButtonLCDFrame).Tag);
            StopAllTheme(nCurrentStartTheme);
            SwitchTheme(nTheme,true);
        }

        /// <summary>
        /// Click handler of the entries built by AddDisplayMode. Their Tag holds the int theme ID,
        /// so Convert.ToInt32 gets it back.
        /// </summary>
        private void RadioButtonLCDFrame_Click(object sender, RoutedEventArgs e)
        {
            int nTheme = Convert.ToInt32((sender as DisplayMode).Tag);
            StopAllTheme(nCurrentStartTheme);
            SwitchTheme(nTheme, true);
        }

        /// <summary>
        /// Adds one selector entry from an existing geometry, with the Poppins font at size 36 and
        /// a 10-pixel right margin.
        /// </summary>
        private void AddDisplayMode(int tag, string note, Geometry svgDataIcon)
        {
            var mode = new DisplayMode
            {
                Note = note,
                SVGDataIcon = svgDataIcon,
                EfTy = 0,           // radius of rounded corner
                StrokeThickness1 = 0.1, // border thickness
                Margin = new Thickness(0, 0, 10, 0), // 右邊保留 10 像素的空隙
                Tag = tag
            };

            // 設定字體
            mode.FontSize = 36;
            // Pack URI into the application's embedded font folder; the part after '#' names the
            // font family.
            mode.FontFamily = new FontFamily("pack://application:,,,/Fonts/Poppins/#Poppins Medium");
            mode.Click += RadioButtonLCDFrame_Click;
            displayThemePanel.Children.Add(mode);
        }

        /// <summary>
        /// Same as the geometry overload, but the icon is looked up by resource key, and the font
        /// keeps its inherited default. FindResource throws when the key does not exist.
        /// </summary>
        private void AddDisplayMode(int tag, string note, string strSvgDataIcon)
        {
            var mode = new DisplayMode
            {
                Note = note,
                SVGDataIcon = Application.Current.FindResource(strSvgDataIcon) as Geometry,
                EfTy = 0,           // radius of rounded corner
                StrokeThickness1 = 0.1, // border thickness
                Margin = new Thickness(0, 0, 10, 0), // 右邊保留 10 像素的空隙
                Tag = tag
            };
            mode.Click += RadioButtonLCDFrame_Click;
            displayThemePanel.Children.Add(mode);
        }

        /// <summary>
        /// Removes the first entry whose Tag converts to the given ID; an unknown ID leaves the
        /// panel unchanged.
        /// </summary>
        private void RemoveDisplayMode(int tag)
        {
            // 嘗試根據 Tag 找到 DisplayMode
            var toRemove = displayThemePanel.Children
                .OfType<DisplayMode>()
                .FirstOrDefault(dm => Convert.ToInt32(dm.Tag) == tag);

            if (toRemove != null)
            {
                // 若要保險，可以再尋找是否有父面板確實等於 displayThemePanel
                // 但通常在這裡直接移除即可
                displayThemePanel.Children.Remove(toRemove);
            }
        }

        /// <summary>
        /// Removes only DisplayMode children; any other children of the panel stay.
        /// </summary>
        private void ClearDisplayModes()
        {
            // 複製清單，避免在迴圈中直接修改 children
            var itemsToRemove = displayThemePanel.Children
                .OfType<DisplayMode>()
                .ToList();

            // The list snapshot is taken first because removing from the panel while enumerating
            // its children would invalidate the enumerator.
            foreach (var item in itemsToRemove)
            {
                displayThemePanel.Children.Remove(item);
            }
        }

        /// <summary>
        /// Rebuilds the selector from empty, so it can be run again. Entry n is added when
        /// nTotalTheme is greater than n-1, e.g. 7 gives IDs 1 to 7 and 9 adds Weather and RSS.
        /// </summary>
        public void LoadDisplayTheme()
        {
            ClearDisplayModes();
            ResourceDictionary languageResource = Application.Current.Resources;
            // A key missing from the application resources gives a null label.
            string GetLocalizedString(string key)
            {
                return languageResource[key] as string;
            }
            if (nTotalTheme > 0)
            {
                AddDisplayMode(THEME_ID01, GetLocalizedString("StrLcdOneBlock"), "SVG-Block_1");
            }

            if (nTotalTheme > 1)
            {
                AddDisplayMode(THEME_ID02, GetLocalizedString("StrLcdTwoBlock"), "SVG-Block_2");
            }

            if (nTotalTheme > 2)
            {
                AddDisplayMode(THEME_ID03, GetLocalizedString("StrLcdFourBlock"), "SVG-Block_4");
            }

            if (nTotalTheme > 3)
            {
                AddDisplayMode(THEME_ID04, GetLocalizedString("StrLcdClock"), "SVG-Clock");
            }

            if (nTotalTheme > 4)
            {
                AddDisplayMode(THEME_ID05, GetLocalizedString("StrLcdCalendar"), "SVG-Calendar");
            }

            if (nTotalTheme > 5)
            {
                AddDisplayMode(THEME_ID06, GetLocalizedString("StrLcdGallery"), "SVG-Image");
            }

            if (nTotalTheme > 6)
            {
                AddDisplayMode(THEME_ID07, GetLocalizedString("StrLcdNote"), "SVG-Note");
            }

            if (nTotalTheme > 7)
            {
                // Entries 8 to 11 use fixed English labels rather than localized ones.
                AddDisplayMode(THEME_ID08, "Weather", "SVG-Note");
            }

            if (nTotalTheme > 8)
            {
                AddDisplayMode(THEME_ID09, "RSS", "SVG-Note");
            }
            if (nTotalTheme > 9)
            {
                AddDisplayMode(THEME_ID10, "Advanced", "SVG-Gear");
            }
            if (nTotalTheme > 10)
            {
                AddDisplayMode(THEME_ID11, "WebCam", "SVG-Lens");
            }
        }


        /// <summary>
        /// Startup order matters. Settings first (registry managers and start ID), then the
        /// selector, then the connection, because every theme constructor takes the messenger. Then
        /// the start theme object is created and shown.
        /// </summary>
        public void LoadFirst()
        {
            LoadSettings();

            LoadDisplayTheme();

            // The return value is ignored; when no device is found, the themes are still built.
            startConnect();

            
            // LoadSettings has already limited the ID to 1..7. The default branch only resets to 1
            // and stores that.
            switch (nCurrentStartTheme)
            {
                case THEME_ID01:
                    if (DataThemeA == null)
                    {
                        DataThemeA = new DataStreamLiteTheme2(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    }
                    break;
                case THEME_ID02:
                    if (DataThemeA == null)
                    {
                        DataThemeA = new DataStreamLiteTheme2(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    }
                    break;
                case THEME_ID03:
                    if (DataThemeA == null)
                    {
                        DataThemeA = new DataStreamLiteTheme2(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    }
                    break;
                case THEME_ID04:
                    if (clockValue == null)
                    {
                        clockValue = new ClockStreamLiteTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    }
                    break;
                case THEME_ID05:
                    if (calendarValue == null)
                    {
                        calendarValue = new CalendarStreamLiteTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    }
                    break;
                case THEME_ID06:
                    if (albumValue == null)
                    {
                        albumValue = new AlbumStreamLiteTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    }
                    break;
                case THEME_ID07:
                    if (memoValue == null)
                    {
                        memoValue = new MemoStreamLiteTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    }
                    break;
                default:
                    nCurrentStartTheme = 1;
                    if (DataThemeA == null)
                    {
                        DataThemeA = new DataStreamLiteTheme2(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    }
                    settingsManager.SetDWordValue("LastStartLCDTheme", nCurrentStartTheme);
                    break;
            }
            bFirstRun = false;

            // Called without bUpdateReg, so the selector entry for the stored theme is checked at
            // startup.
            SwitchTheme(nCurrentStartTheme);
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
        }


        
        /// <summary>
        /// Tears the connection down completely. It stops the port if running, disposes the
        /// messenger when it supports IDisposable, and clears the field in every case so the next
        /// startConnect builds a new one.
        /// </summary>
        private void destroyConnect()
        {
            if (messenger == null) return;

            try
            {
                // 1) 如果正在連線，就叫它關 port、停掉內部 ReadLoop
                if (messenger.Status())
                    messenger.SafeStop(113);

                // 2) 如果 Messenger 類本身實作了 IDisposable，就呼叫它的 Dispose
                (messenger as IDisposable)?.Dispose();
            }
            catch (Exception ex)
            {
                // 把錯誤先寫 log，防止整個程式崩潰
                Console.WriteLine("destroyConnect error: " + ex.Message);
            }
            finally
            {
                // 3) 不管上面幾行有沒有 throw，最後都把欄位指到 null
                //    這麼一來當 Windows 喊 DBT_DEVICEREMOVECOMPLETE 時，我們不再碰到已經釋放的物件
                messenger = null;
            }
        }

        /// <summary>
        /// Returns true after creating a new messenger, whether or not a device answers. With an
        /// existing messenger it restarts the port: a running port is stopped and restarted and
        /// gives true even if the restart fails, while a stopped port gives true only if Start
        /// succeeds. With no COM port found and an existing messenger it returns false and leaves
        /// the messenger untouched.
        /// </summary>
        private bool startConnect(string strCOM = null)
        {
            if (strCOM == null)
            {
                // The port lookup only chooses a branch; the port name itself is not passed to the
                // messenger.
                strCOM = FindComPortByVidPid(strUSB_vid, strUSB_pid);
            }

            if (strCOM != null)
            {
                // A synchronous round trip to the UI thread with no work in it.
                Dispatcher.Invoke(() =>
                {

                });

                if (messenger == null)
                {
                    // The product ID is passed as the same hex number that strUSB_pid holds.
                    messenger = new HIDB54E_B550((int)CommMode.cm_Message, 0xB54E);
                    // Replies arrive through Messenger_DataReceived, which forwards them to the
                    // themes and updates this page.
                    messenger.DataReceived += Messenger_DataReceived;

                    messenger._UsbDeviceEvent();
                    messenger._GetDevices();
                    int deviceCount = messenger.devices.Count;
                    // Reads parameters of the first device in the list just gathered; the count is
                    // read but not checked.
                    messenger._GetDeviceParam(0);
                    messenger.SendTimerOut(50);
                    // New connections also set the sleep timeout; reconnects below do not.
                    messenger.SendSleepTimerOut(5);
                    return true;
                }
                else
                {
                    if (messenger.Status())
                    {
                        // A running port is stopped with code 113 and started again, so the
                        // connection is rebuilt on the same messenger object.
                        messenger.SafeStop(113);
                        messenger.Start();
                        if (messenger.Status())
                        {
                            messenger.SendTimerOut(50);
                            messenger.SendPowerState(PowerState.pw_resume);
                            messenger.SendTimeStamp(0);
                            messenger.SendConn((int)ConnectMode.CONN_PERIODIC);
                            return true;
                        }
                        else
                        {
                            return true;
                        }
                    }
                    else
                    {
                        // Also the resume path: a messenger stopped by SafeStop on suspend is
                        // restarted here.
                        messenger.Start();
                        if (messenger.Status())
                        {
                            messenger.SendTimerOut(50);
                            messenger.SendPowerState(PowerState.pw_resume);
                            messenger.SendTimeStamp(0);
                            messenger.SendConn((int)ConnectMode.CONN_PERIODIC);
                            return true;
                        }
                    }
                }
            }
            else
            {
                // This branch runs when no matching COM port exists. It still creates the
                // messenger, so theme objects always get a non-null messenger at startup.
                Dispatcher.Invoke(() =>
                {

                });
                if (messenger == null)
                {
                    messenger = new HIDB54E_B550((int)CommMode.cm_Message, 0xB54E);
                    messenger.DataReceived += Messenger_DataReceived;
                    messenger._UsbDeviceEvent();
                    messenger._GetDevices();
                    int deviceCount = messenger.devices.Count;
                    messenger._GetDeviceParam(0);
                    messenger.SendTimerOut(50);
                    messenger.SendSleepTimerOut(5);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the first balanced {...} block by counting braces. For example,
        /// xx{"a":{"b":1}}yy gives {"a":{"b":1}}. It returns null when no block closes, and a stray
        /// '}' before the first '{' keeps the count negative, so that input also gives null. Braces
        /// inside JSON string values are counted too.
        /// </summary>
        static string ExtractFirstJsonObject(string input)
        {
            int braceCount = 0;
            int startIndex = -1;

            for (int i = 0; i < input.Length; i++)
            {
                if (input[i] == '{')
                {
                    // startIndex is set only when a brace opens from depth 0, so nested opens
                    // don't move it.
                    if (braceCount == 0)
                        startIndex = i;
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
        /// Each reply goes first to every created theme on the calling thread. This page's own
        /// handling is queued on the dispatcher and not awaited, so its UI updates run later, in
        /// arrival order.
        /// </summary>
        private void Messenger_DataReceived(int returncode, long nQueueSN, string ReceivedMessage)
        {
            // Raw replies are logged only when the registry DebugMode value equals exactly 0xFF00.
            if (DebugMode == 0xFF00)
            {
                Console.WriteLine($"SELLANOR: Messenger_DataReceived returncode {returncode} nQueueSN {nQueueSN} ReceivedMessage {ReceivedMessage}");
            }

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

#pragma warning disable CS4014 // Fire and Forget
            Dispatcher.BeginInvoke((Action)(() =>
            {
            switch (returncode)
            {
            case (int)ReceiveCode.RESPONSE_DATA_SENT: //rc = 0 block transfer success, can send next block
            {
                break;
            }
            case (int)ReceiveCode.RESPONSE_TRANSFER_DONE: //rc = 20, block data error
            {
                break;
            }
            // These codes need no action here; the themes have already seen them.
            case (int)ReceiveCode.RESPONSE_REBOOT:
            case (int)ReceiveCode.RESPONSE_TRANSFER_ERROR: //rc = 1 block transfer error, abort transfer, need retry
            case (int)ReceiveCode.RESPONSE_NETFLOW_ERROR:  //rc = 21 network flow error, need retry
            case (int)ReceiveCode.DATA_SENT_ABORT:      // (TIME_OUT)
            case (int)ReceiveCode.EMPTY_Buffer:      // (TIME_OUT),(EmptyBuffer, 'TEMP')
            case (int)ReceiveCode.RESPONSE_SYSTEM_BUSY:    //rc= 30, system busy , please retry later
            case (int)ReceiveCode.RESPONSE_SYSTEM_ERROR://rc= 31, system error           
            case (int)ReceiveCode.LOW_SPEED_WARNING:
            case (int)ReceiveCode.HIGH_SPEED_WARNING:
            case (int)ReceiveCode.DEVICE_NOT_ACTIVE:
            case (int)ReceiveCode.WAIT_NEXT_TRY:
            case (int)ReceiveCode.NO_USB_CONNECT_ERROR:
            case (int)ReceiveCode.CREATE_FILE_ERROR: //rc = 42, create file failed          
            case (int)ReceiveCode.DATA_SIZE_ERROR: //rc = 43, save file size not equal to expected           
            case (int)ReceiveCode.SET_KEYMAP_SUCCESS: //rc = 50, set keymap success, need retry get keymap           
            case (int)ReceiveCode.PLEASE_RETRY_GET_KEYMAP: //rc = 51, please retry get keymap
            case (int)ReceiveCode.LOW_MEMORY_WARNING: //rc = 77, low memory warning           
            case (int)ReceiveCode.CONNECTION_OK:
            case (int)ReceiveCode.NO_ERROR_MESSAGE:
            case (int)ReceiveCode.TIME_OUT:
            case (int)ReceiveCode.RETURN_FIRST_INIT:
            case (int)ReceiveCode.WARNING_DEVICE_CHANGE:
            {
                break;
            }
            // A fresh connection clears the retry counter.
            case (int)ReceiveCode.DEVICE_CONNECT:
            {
                nTryCount = 0;
                bDeviceConnected = true;
                break;
            }
            case (int)ReceiveCode.DEVICE_DISCONNECT:
            {
                bDeviceConnected = false;
                break;
            }

            // Allows 36 consecutive failures. On the 37th the port is stopped with code 101, and
            // the count stays above 36, so each further failure stops it again until
            // DEVICE_CONNECT or DEVICE_INFO resets the count.
            case (int)ReceiveCode.DEVICE_NG: //103 DEVICE_NG,
            case (int)ReceiveCode.RETURN_CODE_CONTINUE: //pause 505
            {
                nTryCount++;
                if (nTryCount <= 36)
                {
                    break;
                }

                if (messenger != null)
                {
                    messenger.SafeStop(101);
                }

                break;
            }
            case (int)ReceiveCode.RETURN_SAVE_WRITE_FILE:
            {
                break;
            }
            case (int)ReceiveCode.RETURN_SUCCESS_TANSFER: //0 processing success
            case (int)ReceiveCode.RETURN_SUCCESS_RECEIVE:
            {
                break;
            }
            // Toggles real-time display off and on, with a 100 ms pause that blocks the UI thread.
            // The serial numbers of both sends are kept.
            case (int)ReceiveCode.REALTIME_DISPLAY_RESET:
            {
                if ((messenger != null) && (messenger.Status()))
                {
                    // 重新開啟即時顯示模式
                    lCurrentQueueSN = messenger.RealTimeDisplayMode(false);
                    Thread.Sleep(100);
                    lCurrentQueueSN = messenger.RealTimeDisplayMode(true);
                }
                break;
            }
            // Any info reply resets the failure count. Only replies containing "version" are
            // parsed: the first JSON object is cut out and deserialized into MyFWInfoData.
            case (int)ReceiveCode.DEVICE_INFO:
            {
                nTryCount = 0;
                if (ReceivedMessage.Contains("version"))
                {
                    Console.WriteLine(ReceivedMessage);
                    MyFWInfoData myFWInfo = JsonConvert.DeserializeObject<MyFWInfoData>(ExtractFirstJsonObject(ReceivedMessage));

                    if (myFWInfo != null)
                    {
                        // 明確指定為 int 型別
                        int brightness = myFWInfo.Brightness; // 範圍 80
                        int degree = myFWInfo.Degree;
                        int nMode = myFWInfo.Mode;
                        int osd = myFWInfo.OsdState;
                        string os = myFWInfo.OS;
                        int pid = myFWInfo.ProductId;
                        int space = myFWInfo.Space;
                        int logo = myFWInfo.Logo;
                        int Timeout = myFWInfo.Timeout;
                        string SN;

                        // A value of -1 in any field means not reported, and that field is
                        // skipped.
                        if (space != -1)
                        {
                            float sizeInKb = space / 1024f;
                            settingsManager.SetDWordValue("HD Space", space);
                        }

                        // Setting the slider fires ValueChanged, which after the 200 ms debounce
                        // sends the same value back unless it equals the last applied one. For
                        // example, a first report of 80 is sent once, because
                        // _lastAppliedBrightness starts at -1.
                        if (brightness != -1)
                        {
                            int value = brightness;
                            settingsManager.SetDWordValue("Brightness", value);
                            _BrightnessSlider.Value = value;
                            _BrightnessValue.Text = value.ToString() + "%";
                            BrightnessSliderValue = value;
                        }
                        // 獲取Logo設置
                        if (logo != -1)
                        {
                            // The logo value is stored only when reported, but StartupScreenMode
                            // below takes it even when it is -1.
                            settingsManager.SetDWordValue("Logo", logo);


                        }
                        // 暫時存儲開機畫面模式
                        StartupScreenMode = logo;

                        // Only 1 and 2 move the radios. Checking one raises its Checked handler,
                        // which sends the same logo value back to a connected device; the
                        // IsChecked guard avoids raising it again for a radio already checked.
                        switch (StartupScreenMode){
                            case 1:
                                // 更新 UI - 默認畫面
                                if (StartupScreen_Default.IsChecked != true)
                                {
                                    StartupScreen_Default.IsChecked = true;
                                }
                                break;
                            case 2:
                                // 更新 UI - 自訂畫面
                                if (StartupScreen_Custom.IsChecked != true)
                                {
                                    StartupScreen_Custom.IsChecked = true;
                                }
                                
                                break;
                        }

                        // 設定開機後稱號Logo秒數
                        if (logo != -1)
                        {
                            // Timeout is stored under the logo condition, not under its own -1
                            // check.
                            settingsManager.SetDWordValue("Timeout", Timeout);

                        }
                        // Only 0 and 180 are kept. Any other angle checks the normal radio and
                        // resets RotateDirValue to 0, while the registry below still gets the raw
                        // reported degree.
                        RotateDirValue = degree;
                        switch (degree)
                        {
                            case 0:
                                // Checking a rotation radio raises Rotation_RadioButton_Checked,
                                // which sends that direction to a connected device.
                                if (radioDegree1.IsChecked != true)
                                {
                                    radioDegree1.IsChecked = true;
                                }
                                break;
                            case 180:
                                if (radioDegree3.IsChecked != true)
                                {
                                    radioDegree3.IsChecked = true;
                                }
                                break;
                            default:
                                if (radioDegree1.IsChecked != true)
                                {
                                    radioDegree1.IsChecked = true;
                                }
                                RotateDirValue = 0;
                                break;
                        }
                        // 新增：套用實際亮度與方向
                        SetBrightnessRotate();
                        //option
                        settingsManager.SetDWordValue("Degree", degree);
                        // The full mode is kept so the clock-position handler can keep its masked
                        // bits when it sends a new position.
                        settingsManager.SetDWordValue("Mode", nMode);
                        //mode
                        ModeSetting = nMode;
                        // The low four bits give the clock position. For example, mode 0x12 gives
                        // position 2 and checks HWTimePosB; positions 4 to 15 leave the radios
                        // unchanged.
                        HWTimePOS = (nMode & 0x0F);//HBTimePOSMask 0x0F
                        Console.WriteLine($"SELLANOR: Messenger_DataReceived() :Mode:{ModeSetting} , TimePOS: {HWTimePOS}");
                        // 更新 UI
                        switch (HWTimePOS)
                        {
                            case 0:
                                // Checking a clock radio raises HWTime_RadioButton_Checked, which
                                // sends the preset theme and mode back to a connected device.
                                if (HWTimePosOFF.IsChecked != true)
                                {
                                    HWTimePosOFF.IsChecked = true;
                                }
                                break;
                            case 1:
                                if (HWTimePosA.IsChecked != true)
                                {
                                    HWTimePosA.IsChecked = true;
                                }
                                break;
                            case 2:
                                if (HWTimePosB.IsChecked != true)
                                {
                                    HWTimePosB.IsChecked = true;
                                }
                                break;
                            case 3:
                                if (HWTimePosC.IsChecked != true)
                                {
                                    HWTimePosC.IsChecked = true;
                                }
                                break;
                        }

                        //option data

                        SN = myFWInfo.SN ?? "Unknown";

                        settingsManager.SetStringValue("SN", SN);

                        if (myFWInfo.Version != null)
                        {
                            string app = myFWInfo.Version.App ?? "Unknown";
                            string firmware = myFWInfo.Version.Firmware ?? "Unknown";
                            string hardware = myFWInfo.Version.Hardware ?? "Unknown";
                            // TrimStart removes every leading 'V', giving the bare number kept for
                            // other code.
                            strFWVersion_AP = app.TrimStart('V');
                            settingsManager.SetStringValue("AP Version", app);
                            settingsManager.SetStringValue("F/W Version", firmware);
                            settingsManager.SetStringValue("H/W Version", hardware);
                            

                            APVerText.Text = app;
                            FWVerText.Text = firmware;
                            HWVerText.Text = hardware;
                            SNText.Text = SN;
                            
                            //Device Version
                            if ((messenger != null) && (messenger.Status()))
                            {
                                // The protocol flag is chosen from the reported application
                                // version, and only while connected. Versions earlier than V1.0.10
                                // switch the messenger to its old protocol.
                                if (GACommanFun.IsVersionBefore(app, "V1.0.10"))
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
            }
            default:
                break;
            }
            }));
#pragma warning restore CS4014 // Fire and Forget
        }

        public void Open_Warning_MessageBox()
        {
        }

        public void Close_Warning_MessageBox()
        {
        }

        /// <summary>
        /// Opens the brightness or rotation window based on the specified view mode.
        /// </summary>
        /// <param name="i">
        /// The view mode to display:
        /// 1 - Brightness view
        /// 2 - Rotation view
        /// 3 - Waiting view
        /// 4 - Hidden state
        /// 5 - Advanced view
        /// 6 - Video cropping view
        /// </param>
        public void Open_Brightness_Rotation_Waiting(int i = 1)
        {
            // Each panel's visibility is recomputed on every call, so only the requested panel
            // shows. A value outside 1 to 6 shows the overlay with every panel hidden.
            ViewWindow.Visibility = Visibility.Visible;
            _Brightness.Visibility = (i == 1) ? Visibility.Visible : Visibility.Hidden;
            _Rotation.Visibility = (i == 2) ? Visibility.Visible : Visibility.Hidden;
            _WaitingBox.Visibility = (i == 3) ? Visibility.Visible : Visibility.Hidden;

            // Focusing the slider lets arrow keys change brightness right away.
            if (i == 1)
            {
                // 先把焦點丟給 slider
                _BrightnessSlider.Focus();
                // 兩個寫法都可以保證它真的拿到鍵盤
                Keyboard.Focus(_BrightnessSlider);
            }


            // 重置模式
            if (i == 4)
            {
                // Mode 4 hides the whole overlay, which acts as the reset state.
                ViewWindow.Visibility = Visibility.Hidden;
                _WaitingBox.Visibility = Visibility.Hidden;
            }

            // 新增进阶设定窗口的显示控制 i==5
            _Advance.Visibility = (i == 5) ? Visibility.Visible : Visibility.Hidden;

            VideoCropping.Visibility = (i == 6) ? Visibility.Visible : Visibility.Hidden;


        }



        /// <summary>
        /// Closes the brightness and rotation windows.
        /// </summary>
        public void Close_Brightness_Rotation()
        {
            // Collapsing the overlay also pushes the current brightness and rotation to every
            // created theme.
            ViewWindow.Visibility = Visibility.Collapsed;
            SetBrightnessRotate();
        }

        /// <summary>
        /// Sends the slider value directly when a drag ends, bypassing both the debounce and the
        /// duplicate check in ApplyBrightness.
        /// </summary>
        private void _BrightnessSlider_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            SetBrightness();
        }

        /// <summary>
        /// Brightness and rotation reach the themes as synthetic replies with queue number 0 and
        /// the value as text, so each theme handles them in its normal reply handler.
        /// </summary>
        public void SetBrightnessRotate()
        {
            // The slider value is truncated to int, e.g. 42.7 is sent as 42.
            BrightnessSliderValue = (int)_BrightnessSlider.Value;
            if (DataThemeA != null)
            {
                DataThemeA.Messenger_DataReceived((int)ReceiveCode.UPDATE_BRIGHTNESS, 0, BrightnessSliderValue.ToString());
                DataThemeA.Messenger_DataReceived((int)ReceiveCode.UPDATE_ROTATION, 0, RotateDirValue.ToString());
            }

            if (clockValue != null)
            {
                clockValue.Messenger_DataReceived((int)ReceiveCode.UPDATE_BRIGHTNESS, 0, BrightnessSliderValue.ToString());
                clockValue.Messenger_DataReceived((int)ReceiveCode.UPDATE_ROTATION, 0, RotateDirValue.ToString());
            }

            if (calendarValue != null)
            {
                calendarValue.Messenger_DataReceived((int)ReceiveCode.UPDATE_BRIGHTNESS, 0, BrightnessSliderValue.ToString());
                calendarValue.Messenger_DataReceived((int)ReceiveCode.UPDATE_ROTATION, 0, RotateDirValue.ToString());
            }

            if (albumValue != null)
            {
                albumValue.Messenger_DataReceived((int)ReceiveCode.UPDATE_BRIGHTNESS, 0, BrightnessSliderValue.ToString());
                albumValue.Messenger_DataReceived((int)ReceiveCode.UPDATE_ROTATION, 0, RotateDirValue.ToString());
            }

            if (memoValue != null)
            {
                memoValue.Messenger_DataReceived((int)ReceiveCode.UPDATE_BRIGHTNESS, 0, BrightnessSliderValue.ToString());
                memoValue.Messenger_DataReceived((int)ReceiveCode.UPDATE_ROTATION, 0, RotateDirValue.ToString());
            }

            if (webcamValue != null)
            {
                webcamValue.Messenger_DataReceived((int)ReceiveCode.UPDATE_BRIGHTNESS, 0, BrightnessSliderValue.ToString());
                webcamValue.Messenger_DataReceived((int)ReceiveCode.UPDATE_ROTATION, 0, RotateDirValue.ToString());
            }

            if (weatherValue != null)
            {
                weatherValue.Messenger_DataReceived((int)ReceiveCode.UPDATE_BRIGHTNESS, 0, BrightnessSliderValue.ToString());
                weatherValue.Messenger_DataReceived((int)ReceiveCode.UPDATE_ROTATION, 0, RotateDirValue.ToString());
            }

            if (rssValue != null)
            {
                rssValue.Messenger_DataReceived((int)ReceiveCode.UPDATE_BRIGHTNESS, 0, BrightnessSliderValue.ToString());
                rssValue.Messenger_DataReceived((int)ReceiveCode.UPDATE_ROTATION, 0, RotateDirValue.ToString());
            }
        }

        private void ViewWindow_MouseDownBrightness_Rotation(object sender, MouseButtonEventArgs e)
        {
            Close_Brightness_Rotation();
        }

        /// <summary>
        /// 用於設定亮度
        /// </summary>
        public void SetValue_Brightness(double i)
        {
            // Setting the slider fires ValueChanged, so once the UI is ready this also schedules a
            // debounced send to the device.
            _BrightnessSlider.Value = i;
            _BrightnessValue.Text = i.ToString() + "%";// % 符號
        }

        /// <summary>
        /// 用於設定方向
        /// </summary>
        public void SetValue_Rotation(int i)
        {
            ((StackPanel_Rotation.Children[i - 1] as RadioButton) as RadioButton).IsChecked = true;
        }

        private void Border_MouseDownSetBrightness(object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Sends the chosen rotation and records it, but only while connected; otherwise the radio
        /// changes and RotateDirValue keeps its old value.
        /// </summary>
        private void Rotation_RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            if (!(sender is RadioButton rb))
                return;

            if ((messenger != null) && (messenger.Status()))
            {
                if (rb == radioDegree1)
                {
                    lCurrentQueueSN = messenger.SendDirection(RotateDir.DirNormal);
                    RotateDirValue = 0;
                }
                else if (rb == radioDegree3)
                {
                    lCurrentQueueSN = messenger.SendDirection(RotateDir.Dir180Deg);
                    RotateDirValue = 180;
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
        /// 初始化亮度計時器（200ms 的防抖）
        /// </summary>
        private void InitBrightnessTimer()
        {
            // A 200 ms timer that fires once: each tick stops the timer and then applies the
            // pending value.
            _brightnessApplyTimer = new System.Windows.Threading.DispatcherTimer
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
        /// 每次滑桿數值變更時，更新 UI 並觸發延後的亮度設定
        /// </summary>
        private void _BrightnessSlider_ValueChanged(
            object sender,
            RoutedPropertyChangedEventArgs<double> e)
        {
            // Events during construction or before Loaded are ignored, including the initial value
            // of the slider.
            if (!_brightnessUiReady) return; // 還沒全部建好就先跳過
            // The value is truncated to int, as everywhere the slider is read.
            var newValue = (int)e.NewValue;
            // 更新畫面顯示
            _BrightnessValue.Text = $"{newValue} %";

            // 記下本次的亮度，準備稍後套用
            _pendingBrightness = newValue;

            // 如果使用者還在拖動，就不啟動計時器
            if (_isDraggingBrightness) return;

            // 重置並啟動 200ms 的計時器
            _brightnessApplyTimer.Stop();
            // Restarting the timer on every change means only the last value after 200 ms without
            // changes is sent. For example, 40, 45 and 50 at 50 ms intervals give a single send of
            // 50.
            _brightnessApplyTimer.Start();
        }

        /// <summary>
        /// 滑桿開始拖動：暫停計時器
        /// </summary>
        private void _BrightnessSlider_PreviewMouseLeftButtonDown(
            object sender,
            MouseButtonEventArgs e)
        {
            // Any left press on the slider counts as a drag; ValueChanged keeps recording values
            // but schedules nothing until release.
            _isDraggingBrightness = true;
            _brightnessApplyTimer.Stop();
        }

        /// <summary>
        /// 滑桿放開：結束拖動並立刻套用最終亮度
        /// </summary>
        private void _BrightnessSlider_PreviewMouseLeftButtonUp(
            object sender,
            MouseButtonEventArgs e)
        {
            // Release sends the last recorded value at once instead of waiting for the timer.
            _isDraggingBrightness = false;
            ApplyBrightness(_pendingBrightness);
        }

        /// <summary>
        /// 把相同的處理抽離成共用方法
        /// </summary>
        private void ApplyBrightness(int value)
        {
            // -1 means nothing is pending, and a value equal to the last applied one is not sent
            // again.
            if (value < 0) return;              
            if (value == _lastAppliedBrightness) return;
            // The value is recorded as applied before SetLcdBrightness checks the connection.
            _lastAppliedBrightness = value;

            SetLcdBrightness(value);
        }

        private void _BrightnessSlider_PreviewKeyDown(
            object sender,
            KeyEventArgs e)
        {
          }

        /// <summary>
        /// 真正去呼叫裝置、並更新 UI 百分比
        /// </summary>
        private void SetLcdBrightness(int value)
        {
            // The device send and the "NN%" text update happen only while connected. Otherwise the
            // "NN %" text written by ValueChanged stays.
            if (messenger != null && messenger.Status())
            {
                lCurrentQueueSN = messenger.SendBrightness(value);
                _BrightnessValue.Text = $"{value}%";
            }
        }

        private void Thumb_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            SetBrightness();
        }

        private void SetBrightness()
        {
            // Reads the slider directly, so unlike ApplyBrightness it sends even an unchanged
            // value.
            int value = (int)_BrightnessSlider.Value;

            if (messenger != null)
            {
                if (messenger.Status())
                {
                    lCurrentQueueSN = messenger.SendBrightness(value);
                    // 保留整數顯示
                    _BrightnessValue.Text = value.ToString() + "%"; // % 符號
                }
            }
        }

        /// <summary>
        /// 255 means reuse the current clock position. A nonzero position first sends preset 0 and
        /// then the position; position 0 is sent once. For example, 255 with HWTimePOS 2 sends 0,
        /// then 2. The messenger must not be null.
        /// </summary>
        public void ResetClockPosition(int TimePOS)
        {
            if (TimePOS == 255)
            {
                TimePOS = HWTimePOS;
            }

            if (TimePOS != 0)
            {
                lCurrentQueueSN = messenger.SendPresetThemeId(0);
            }

            lCurrentQueueSN = messenger.SendPresetThemeId(TimePOS);
            Console.WriteLine($"{OEMManager.Current.APP_NAME}: AuraLite2LCD: ResetClockPosition {TimePOS}");
        }

        /// <summary>
        /// RadioButton 硬體時間位置設定
        /// </summary>
        private void HWTime_RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            // The new mode keeps the bits of the last reported mode selected by HBMode_mask and
            // puts the position in the low bits.
            int Mode = 0;
            RadioButton rb = sender as RadioButton;
            if (rb == null)
                return;

            // Nothing is sent and HWTimePOS is unchanged when disconnected, even though the radio
            // still shows the new choice.
            if ((messenger != null) && (messenger.Status()))
            {
                if (rb == HWTimePosA)
                {
                    HWTimePOS = 1;
                    Mode = ((ModeSetting & (int)HBMode.HBMode_mask) | HWTimePOS);
                    // For positions A to C the preset is cleared with 0 before the new position
                    // and mode are sent; OFF sends only 0 and the mode.
                    lCurrentQueueSN = messenger.SendPresetThemeId(0);
                    lCurrentQueueSN = messenger.SendPresetThemeId(HWTimePOS);
                    lCurrentQueueSN = messenger.SendMode(Mode);
                }
                else if (rb == HWTimePosB)
                {
                    HWTimePOS = 2;
                    Mode = ((ModeSetting & (int)HBMode.HBMode_mask) | HWTimePOS);
                    lCurrentQueueSN = messenger.SendPresetThemeId(0);
                    lCurrentQueueSN = messenger.SendPresetThemeId(HWTimePOS);
                    lCurrentQueueSN = messenger.SendMode(Mode);
                }
                else if (rb == HWTimePosC)
                {
                    HWTimePOS = 3;
                    Mode = ((ModeSetting & (int)HBMode.HBMode_mask) | HWTimePOS);
                    lCurrentQueueSN = messenger.SendPresetThemeId(0);
                    lCurrentQueueSN = messenger.SendPresetThemeId(HWTimePOS);
                    lCurrentQueueSN = messenger.SendMode(Mode);
                }
                else if (rb == HWTimePosOFF)
                {
                    // ModeSetting itself is not updated here, so each choice starts again from the
                    // last mode the device reported.
                    HWTimePOS = 0;
                    Mode = ((ModeSetting & (int)HBMode.HBMode_mask) | HWTimePOS);
                    lCurrentQueueSN = messenger.SendPresetThemeId(HWTimePOS);
                    lCurrentQueueSN = messenger.SendMode(Mode);
                }
            }
        }

        /// <summary>
        /// RadioButton 開機畫面設定（預設 / 自訂）
        /// </summary>
        private void StartupScreen_RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            // Sends 1 for the default startup screen and 2 for the custom one, only while
            // connected.
            RadioButton rb = sender as RadioButton;
            if (rb == null)
                return;

            if ((messenger != null) && (messenger.Status()))
            {
                if (rb == StartupScreen_Default)
                {
                    StartupScreenMode = 1; // logo_default;
                    lCurrentQueueSN = messenger.SendStartupLogo(1);
                }
                else if (rb == StartupScreen_Custom)
                {
                    StartupScreenMode = 2;
                    lCurrentQueueSN = messenger.SendStartupLogo(2);
                }

            }
        }

        private void Border_MouseDownSetReboot(object sender, MouseButtonEventArgs e)
        {
            if ((messenger != null) && (messenger.Status()))
            {
                // Checking the OFF radio raises HWTime_RadioButton_Checked, which sends preset 0
                // and the mode before the reboot command, but only if OFF was not already checked.
                HWTimePOS = 0;
                HWTimePosOFF.IsChecked = true;

                lCurrentQueueSN = messenger.SendReboot(true);
            }
        }

        /// <summary>回廠：清除本機設定並重置裝置（不斷線、不重新連線）</summary>
        private void Button_SetLoadDefault(object sender, RoutedEventArgs e)
        {
            // Factory reset, done only while connected: deletes the theme subkeys and then the
            // product root key, deletes the saved theme file, resets the clock position, asks the
            // device to recover, then shows theme 1. The port stays open.
            if ((messenger != null) && (messenger.Status()))
            {
                // 1) 清機碼登錄值
                if (settingsManagerMain != null)
                {
                    // Each subkey is deleted before the root key that contains it.
                    settingsManagerMain.DeleteRegistryKey(@"Software\" + OEMManager.Current.APP_NAME + "\\" + strUSB_pid + "_LCD_Display\\AlbumTheme");
                    settingsManagerMain.DeleteRegistryKey(@"Software\" + OEMManager.Current.APP_NAME + "\\" + strUSB_pid + "_LCD_Display\\CalendarTheme");
                    settingsManagerMain.DeleteRegistryKey(@"Software\" + OEMManager.Current.APP_NAME + "\\" + strUSB_pid + "_LCD_Display\\ClockTheme");
                    settingsManagerMain.DeleteRegistryKey(@"Software\" + OEMManager.Current.APP_NAME + "\\" + strUSB_pid + "_LCD_Display\\MemoTheme");
                    settingsManagerMain.DeleteRegistryKey(@"Software\" + OEMManager.Current.APP_NAME + "\\" + strUSB_pid + "_LCD_Display\\Main");
                    settingsManagerMain.DeleteRegistryKey(@"Software\" + OEMManager.Current.APP_NAME + "\\" + strUSB_pid + "_LCD_Display");
                }

                // 2) 刪檔案（zus/bmp 等生成物）
                if (System.IO.File.Exists(UsrFile))
                {
                    System.IO.File.Delete(UsrFile);
                }

                // 3) 裝置端重置（關掉快捷鍵/回 OEM 預設），不需要重新連線
                HWTimePOS = 0;
                // Checking OFF raises the clock-position handler, so preset 0 and the mode go to
                // the device before SendRecovery.
                HWTimePosOFF.IsChecked = true;
                lCurrentQueueSN = messenger.SendRecovery();

                // 4) 回到預設主題（此動作只改顯示，不會重建裝置連線）
                nCurrentStartTheme = 1;
                // bUpdateReg writes LastStartLCDTheme = 1 after the deletions above. No
                // StopAllTheme runs before this switch.
                SwitchTheme(nCurrentStartTheme, true);
            }
        }

        private void Border_MouseDownSetLoadDefault(object sender, MouseButtonEventArgs e)
        {


            // Mouse-down version of the factory reset with the same steps and order as
            // Button_SetLoadDefault.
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
                    if (System.IO.File.Exists(UsrFile))
                    {
                        System.IO.File.Delete(UsrFile);
                    }
                    HWTimePOS = 0;
                    HWTimePosOFF.IsChecked = true;

                    lCurrentQueueSN = messenger.SendRecovery();

                    // 開機一律顯示 default theme
                    nCurrentStartTheme = 1;

                    SwitchTheme(nCurrentStartTheme, true);
                    // 和 Data Theme 一樣不斷線，將功能設定值恢復 default
                }
            }
        }

        /// <summary>
        /// Button_MouseDown_VideoCropping_DefaultSelect
        /// </summary>
        private void Border_MouseDownVideoCropping_DefaultSelect(object sender, MouseButtonEventArgs e)
        {

        }

        /// <summary>
        /// Select-done
        /// </summary>
        private void Border_MouseDownVideoCropping_Done(object sender, MouseButtonEventArgs e)
        {

        }

        /// <summary>
        /// Cancel
        /// </summary>
        private void Border_MouseDownVideoCropping_Cancel(object sender, MouseButtonEventArgs e)
        {

        }

        // 處理畫布上的滑鼠在影片上的點擊事件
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

        private void StartCreateEmptyVideoThumbnailList(
        string folderPath,
        ObservableCollection<VideoData> videoCollection,
        Dictionary<string, VideoData> videoCache)
        {
            // Every cached video gets a placeholder thumbnail; nothing is decoded from the files.
            // Only top-level .mp4 files are scanned, and a missing folder is created first.
            Stopwatch runStopwatch = Stopwatch.StartNew();

            // 確保資料夾存在
            GACommonMedia.EnsureDirectoryExists(folderPath);

            // 讀取所有 .mp4
            var allVideos = Directory.EnumerateFiles(folderPath, "*.mp4", SearchOption.TopDirectoryOnly).ToList();

            // —————— 新增：輸出掃到的影片清單與總數 ——————
            Console.WriteLine(
              $"AuraLite2LCDMain: StartCreateEmptyVideoThumbnailList() :Find:{folderPath} : count: {allVideos.Count}"
            );

            int total = allVideos.Count;
            int currentIndex = 1;
            foreach (var cachedPath in allVideos)
            {
                // 確保快取中有此路徑
                Stopwatch itemSw = Stopwatch.StartNew();
                // Each path gets its cache entry once; entries from earlier scans are reused.
                if (!videoCache.TryGetValue(cachedPath, out var cachedItem))
                {
                    cachedItem = new VideoData
                    {
                        VideoPath = cachedPath,
                        IsDataLoaded = false
                    };
                    videoCache[cachedPath] = cachedItem;
                }

                // IsDataLoaded stays false here, so each scan assigns the placeholder again.
                if (!videoCache[cachedPath].IsDataLoaded)
                {
                    // The Image control only builds the BitmapImage for the placeholder; just its
                    // source is kept.
                    var image = new Image();
                    image.Source = new BitmapImage(new Uri("pack://application:,,,/Img/Common/VDO_placeholder.png"));
                    videoCache[cachedPath].Thumbnail = image.Source as BitmapSource;

                }
                itemSw.Stop();
                Console.WriteLine($"AuraLite2LCDMain: StartCreateEmptyVideoThumbnailList({currentIndex}/{total}) Execution time: {itemSw.ElapsedMilliseconds} Milliseconds");
                currentIndex++;

            }
            runStopwatch.Stop();
            Console.WriteLine($"AuraLite2LCDMain: StartCreateEmptyVideoThumbnailList({total}) Total execution time: {runStopwatch.ElapsedMilliseconds} Milliseconds");
        }

        private void StartCreateEmptyImageThumbnailList(
        string folderPath,
        ObservableCollection<ImageData> imageCollection,
        Dictionary<string, ImageData> imageCache)
        {
            Stopwatch runStopwatch = Stopwatch.StartNew();

            // 確保資料夾存在
            GACommonMedia.EnsureDirectoryExists(folderPath);

            // 讀取所有 .png, .jpg, .jpeg, .bmp
            var extensions = new[] { "*.png", "*.jpg", "*.jpeg", "*.bmp" };
            // Each pattern is enumerated separately, then the results are joined into one list.
            var allImages = extensions
                .SelectMany(ext => Directory.EnumerateFiles(folderPath, ext, SearchOption.TopDirectoryOnly))
                .ToList();

            // —————— 新增：輸出掃到的影像清單與總數 ——————
            Console.WriteLine(
              $"AuraLite2LCDMain: StartCreateEmptyImageThumbnailList(): Find:{folderPath} : count: {allImages.Count}"
            );

            int total = allImages.Count;
            int currentIndex = 1;

            foreach (var cachedPath in allImages)
            {
                Stopwatch itemSw = Stopwatch.StartNew(); // 統計執行時間

                if (!imageCache.TryGetValue(cachedPath, out var cachedItem))
                {
                    cachedItem = new ImageData
                    {
                        ImagePath = cachedPath,
                        IsDataLoaded = false
                    };
                    imageCache[cachedPath] = cachedItem;
                }

                // Only entries not yet loaded are decoded. A successful load sets IsDataLoaded, so
                // later scans skip that file, while a failed one is tried again next time.
                if (!imageCache[cachedPath].IsDataLoaded)
                {
                    LoadImageFile(cachedPath, imageCache[cachedPath]);
                }

                itemSw.Stop(); // 統計執行時間
                Console.WriteLine($"AuraLite2LCDMain: StartCreateEmptyImageThumbnailList({currentIndex}/{total}) Execution time: {itemSw.ElapsedMilliseconds} Milliseconds");
                currentIndex++;
            }
            runStopwatch.Stop();
            Console.WriteLine($"AuraLite2LCDMain: StartCreateEmptyImageThumbnailList({total}) Total execution time: {runStopwatch.ElapsedMilliseconds} Milliseconds");
        }

        /// <summary>
        /// Builds a thumbnail that fits within maxDimension by scaling the fully decoded image. For
        /// example, 800x400 gives scale min(0.1, 0.2) = 0.1 and an 80x40 thumbnail, while a 60x50
        /// image has scale ≥ 1 and is kept as decoded.
        /// </summary>
        private void LoadImageFile2(string filePath, ImageData imageCacheItem, int maxDimension = 80)
        {
            try
            {
                // 1. 先做一次「只讀 metadata」的載入（不帶 DecodePixelWidth）
                var bm = new BitmapImage();
                bm.BeginInit();
                bm.UriSource = new Uri(filePath, UriKind.Absolute);
                // OnLoad reads the whole file during EndInit, so the file is not held open
                // afterwards.
                bm.CacheOption = BitmapCacheOption.OnLoad;
                bm.EndInit(); // ← 只讀到 PixelWidth/PixelHeight

                int originalW = bm.PixelWidth;
                int originalH = bm.PixelHeight;

                // 2. 計算要縮到多窄
                double scale = Math.Min((double)maxDimension / originalW, (double)maxDimension / originalH);

                if (scale >= 1.0)
                {
                    // 原圖已經 ≤ 80px，不需再縮小，直接 Clone/Freeze 回傳
                    bm.Freeze();
                    imageCacheItem.Thumbnail = bm;
                    imageCacheItem.Dimensions = (originalW, originalH);
                }
                else
                {
                    // 3. 只要 scale < 1.0 才做縮小 → 用 TransformedBitmap 直接縮圖算繪
                    var tb = new TransformedBitmap(bm, new ScaleTransform(scale, scale));

                    imageCacheItem.Thumbnail = tb;
                    imageCacheItem.Dimensions = ((int)tb.PixelWidth, (int)tb.PixelHeight);
                }

                imageCacheItem.IsDataLoaded = true;
                Console.WriteLine($"AuraLite2LCDMain: LoadImageFile({filePath}) : Success to get image data ({imageCacheItem.Dimensions.Item1}x{imageCacheItem.Dimensions.Item2})");
            }
            catch (Exception ex)
            {
                // On failure the entry gets the failure placeholder, but IsDataLoaded stays false
                // and Dimensions is not set.
                Console.WriteLine("AuraLite2LCDMain: LoadImageFile(" + filePath + ") : Failed to load image: " + ex.Message);
                // 載入錯誤時，使用 FAIL_placeholder.png
                var errBm = new BitmapImage();
                errBm.BeginInit();
                errBm.UriSource = new Uri("pack://application:,,,/Img/Common/FAIL_placeholder.png", UriKind.Absolute);
                errBm.CacheOption = BitmapCacheOption.OnLoad;
                errBm.EndInit();
                errBm.Freeze();
                imageCacheItem.Thumbnail = errBm;
            }
        }

        /// <summary>
        /// Decodes the file twice: first at full size to learn its dimensions, then at the scaled
        /// size so only the small bitmap is kept. For example, 800x400 with maxDimension 80 gives
        /// scale 0.1 and decodes at 80x40.
        /// </summary>
        private void LoadImageFile(string filePath, ImageData imageCacheItem, int maxDimension = 80)
        {
            try
            {
                // (1) 先 BeginInit，但不 EndInit 前，先設定 CacheOption 與 UriSource
                var bm = new BitmapImage();
                bm.BeginInit();
                bm.UriSource = new Uri(filePath, UriKind.Absolute);
                bm.CacheOption = BitmapCacheOption.OnLoad;
                bm.EndInit(); // ← 會先讀檔頭拿到 PixelWidth/PixelHeight

                int originalWidth = bm.PixelWidth;
                int originalHeight = bm.PixelHeight;

                // (2) 計算縮放比例
                double scale = Math.Min(
                    (double)maxDimension / originalWidth,
                    (double)maxDimension / originalHeight
                );

                // (3) 重新 BeginInit/EndInit，這一次才帶 DecodePixelWidth/DecodePixelHeight
                bm = new BitmapImage();
                bm.BeginInit();
                bm.UriSource = new Uri(filePath, UriKind.Absolute);
                bm.CacheOption = BitmapCacheOption.OnLoad;
                // Both decode sizes come from one scale factor, so the aspect ratio is kept.
                // Images smaller than maxDimension get a scale above 1, e.g. 40x20 requests 80x40.
                bm.DecodePixelWidth = (int)(originalWidth * scale);
                bm.DecodePixelHeight = (int)(originalHeight * scale);
                bm.EndInit(); // ← 此時才真正以縮小尺寸做解碼
                // Freezing the finished bitmap lets it be used from any thread.
                bm.Freeze();  // ← 在解碼完成後呼叫 Freeze()

                // (4) 取出實際縮圖後的寬高
                int thumbWidth = bm.PixelWidth;
                int thumbHeight = bm.PixelHeight;

                // (5) 把縮圖存回快取
                imageCacheItem.Thumbnail = bm;
                imageCacheItem.Dimensions = (thumbWidth, thumbHeight);
                imageCacheItem.IsDataLoaded = true;
                Console.WriteLine($"AuraLite2LCDMain: LoadImageFile({filePath}) : Success to get image data({thumbWidth}x{thumbHeight})");
            }
            catch (Exception ex)
            {
                // A failure leaves IsDataLoaded false, so the next scan retries the file. The
                // failure placeholder is built on the UI thread.
                Console.WriteLine("AuraLite2LCDMain: LoadImageFile(" + filePath + ") : Failed to load image: " + ex.Message);
                // 載入出錯就給預設圖
                this.Dispatcher.Invoke(() =>
                {
                    var defaultBm = new BitmapImage();
                    defaultBm.BeginInit();
                    defaultBm.UriSource = new Uri("pack://application:,,,/Img/Common/FAIL_placeholder.png", UriKind.Absolute);
                    defaultBm.EndInit();
                    imageCacheItem.Thumbnail = defaultBm;
                });
            }
        }

        /// <summary>
        /// Power callback. The whole body runs synchronously on the UI thread, and 0 is always
        /// returned.
        /// </summary>
        public int DeviceNotifyCallback(IntPtr context, int type, IntPtr setting)
        {
            Dispatcher.Invoke(() =>
            {
                switch (type)
                {
                    case PBT_APMPOWERSTATUSCHANGE: //= 0x000A; // 電源狀態已更改
                        GACommanFun.AppendLogWithTimestamp("DeviceNotifyCallback:Power status has changed.");
                        break;
                    case PBT_APMRESUMEAUTOMATIC: //= 0x0012; // 操作會自動從低電源狀態恢復
                        GACommanFun.AppendLogWithTimestamp("DeviceNotifyCallback:Operation is resuming automatically from a low-power state.");
                        // On automatic resume the port is restarted through startConnect; a
                        // messenger stopped on suspend is restarted rather than rebuilt.
                        startConnect();
                        if (messenger != null)
                        {
                            if (messenger.Status())
                            {
                                // Only the current theme is told about the resume. The data theme
                                // also gets the ID, which selects its backdrop.
                                switch (nCurrentStartTheme)
                                {
                                    case THEME_ID01:
                                    case THEME_ID02:
                                    case THEME_ID03:
                                        if (DataThemeA != null)
                                        {
                                            DataThemeA.ReturnFromAPM_RESUMEAUTOMATIC(messenger, nCurrentStartTheme);
                                        }
                                        break;
                                    case THEME_ID04:
                                        if (clockValue != null)
                                        {
                                            clockValue.ReturnFromAPM_RESUMEAUTOMATIC(messenger);
                                        }
                                        break;
                                    case THEME_ID05:
                                        if (calendarValue != null)
                                        {
                                            calendarValue.ReturnFromAPM_RESUMEAUTOMATIC(messenger);
                                        }
                                        break;
                                    case THEME_ID06:
                                        if (albumValue != null)
                                        {
                                            albumValue.ReturnFromAPM_RESUMEAUTOMATIC(messenger);
                                        }
                                        break;
                                    case THEME_ID07:
                                        if (memoValue != null)
                                        {
                                            memoValue.ReturnFromAPM_RESUMEAUTOMATIC(messenger);
                                        }
                                        break;
                                }

                                // The normal 50 timeout and the resume power state are sent after
                                // the theme has restored itself.
                                messenger.SendTimerOut(50);
                                lCurrentQueueSN = messenger.SendPowerState(PowerState.pw_resume);
                            }
                        }
                        break;
                    case PBT_APMRESUMESUSPEND: //= 0x0007; // 操作正在恢復 低電源狀態
                        GACommanFun.AppendLogWithTimestamp("DeviceNotifyCallback:Operation is resuming from a low-power state.");
                        break;
                    // On suspend the device is first told to suspend with a short timeout and its
                    // OSD is turned off. Then every theme is stopped, the suspend commands are
                    // sent again, and after 100 ms the port is stopped with code 101, while the
                    // messenger object is kept for resume.
                    case PBT_APMSUSPEND: //= 0x0004; // 系統正在暫停操作
                        GACommanFun.AppendLogWithTimestamp("DeviceNotifyCallback:System is suspending operation.");

                        if (messenger != null)
                        {
                            if (messenger.Status())
                            {
                                // The 5 timeout replaces the normal 50 during suspend.
                                messenger.SendTimerOut(5);
                                lCurrentQueueSN = messenger.SendPowerState(PowerState.pw_suspend, true);           // 設備狀態
                                lCurrentQueueSN = messenger.SendOSDState(false);         // 關閉 OSD 狀態
                            }
                        }

                        StopAllTheme(nCurrentStartTheme);

                        if (messenger != null)
                        {
                            if (messenger.Status())
                            {
                                messenger.SendTimerOut(5);
                                lCurrentQueueSN = messenger.SendPowerState(PowerState.pw_suspend, true);           // 設備狀態
                                lCurrentQueueSN = messenger.SendOSDState(false);         // 關閉 OSD 狀態

                                GACommanFun.AppendLogWithTimestamp("All transfers have been stopped. Keeping SerialPort open.");

                            }
                        }

                        if (messenger != null)
                        {
                            Thread.Sleep(100);
                            messenger.SafeStop(101);
                            GACommanFun.AppendLogWithTimestamp("All transfers have been stopped and  SerialPort close.");
                        }
                        break;
                    case PBT_POWERSETTINGCHANGE: //= 0x8013; // 電源設置已更改 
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
        /// 系統事件：關機或登出處理
        /// </summary>
        public void OnSessionEnding(object sender, Microsoft.Win32.SessionEndingEventArgs e)
        {
            // 在這裡進行關閉或登出時必須執行的操作
            Console.WriteLine(OEMManager.Current.APP_NAME + ": The system is shutting down or logging off. Reason:" + e.Reason.ToString());
            GACommanFun.AppendLogWithTimestamp(
                $"The system is shutting down or logging off. Reason: {e.Reason}"
            );

            // Shutdown or logoff only tells the device to suspend and turns its OSD off; the
            // themes and the port are left as they are.
            if (messenger != null)
            {
                if (messenger.Status())
                {
                    messenger.SendTimerOut(5);
                    lCurrentQueueSN = messenger.SendPowerState(PowerState.pw_suspend, true);           // 設備狀態
                    lCurrentQueueSN = messenger.SendOSDState(false);         // 關閉 OSD 狀態
                }
            }
        }

        /// <summary>
        /// 系統事件：當系統已關機或使用者已登出後觸發（可選）
        /// </summary>
        public void OnSessionEnded(object sender, Microsoft.Win32.SessionEndedEventArgs e)
        {
            Console.WriteLine(OEMManager.Current.APP_NAME + ": The system has been shut down or logged off. Reason:" + e.Reason.ToString());
            GACommanFun.AppendLogWithTimestamp(
                $"The system has been shut down or logged off. Reason: {e.Reason}"
            );
            if (messenger != null)
            {
                if (messenger.Status())
                {
                    // Same commands as at session end, but with the normal 50 timeout.
                    messenger.SendTimerOut(50);
                    lCurrentQueueSN = messenger.SendPowerState(PowerState.pw_suspend, true);           // 設備狀態
                    lCurrentQueueSN = messenger.SendOSDState(false);         // 關閉 OSD 狀態 
                }
            }
        }

        //語系切換

        private void Service_OnChangeLanguage(string lang)
        {
            ChangeLanguage(lang);
        }

        public void ChangeLanguage(string lang)
        {
            // Builds a dictionary from a file under ..\Lang, relative to the application. Known
            // codes have explicit branches, and any other code is used directly as the file
            // suffix.
            ResourceDictionary languageResource = new ResourceDictionary();
            Console.WriteLine(OEMManager.Current.APP_NAME + ": @@@ ~ Change Language ~ @@@");
            try
            {
                //在依據語系代碼切換語系
                if (lang == "zh")
                {
                    // Setting Source loads the file at once and throws if it cannot be read; the
                    // catch below logs the failure.
                    languageResource.Source = new Uri("..\\Lang\\Zenrilin-Cast.zh-TW.xaml", UriKind.Relative);
                }
                else if (lang == "en")
                {
                    languageResource.Source = new Uri("..\\Lang\\Zenrilin-Cast.en.xaml", UriKind.Relative);
                }
                else if (lang == "es")
                {
                    languageResource.Source = new Uri("..\\Lang\\Zenrilin-Cast.es.xaml", UriKind.Relative);
                }
                else if (lang == "ko")
                {
                    languageResource.Source = new Uri("..\\Lang\\Zenrilin-Cast.ko.xaml", UriKind.Relative);
                }
                else if (lang == "ru")
                {
                    languageResource.Source = new Uri("..\\Lang\\Zenrilin-Cast.ru.xaml", UriKind.Relative);
                }
                else if (lang == "de")
                {
                    languageResource.Source = new Uri("..\\Lang\\Zenrilin-Cast.de.xaml", UriKind.Relative);
                }
                else
                {
                    languageResource.Source = new Uri("..\\Lang\\Zenrilin-Cast." + lang + ".xaml", UriKind.Relative);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error", ex);
            }

            // An empty dictionary, from a failed load or an empty file, falls back to English.
            // This load is outside the try, so an error here propagates.
            if (languageResource.Count == 0)
            {
                languageResource.Source = new Uri("..\\Lang\\Zenrilin-Cast.en.xaml", UriKind.Relative);
            }
            // The loaded dictionary stays local to this method; LanguageManager receives the
            // original code, even when the English fallback was loaded above.
            Lang.LanguageManager.Instance.ChangeLanguage(lang);
        }
    }
}
