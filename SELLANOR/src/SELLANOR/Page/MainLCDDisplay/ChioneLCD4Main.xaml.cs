/*
 * Drives a USB-attached LCD panel from a WPF user control. It looks for the panel as a serial port
 * through WMI and falls back to HID, keeps one shared SerialMessenger, and hosts one of eleven
 * theme IDs inside contentControl. Construction runs in a fixed order: resolution resources and
 * thumbnail caches first, then registry settings, the theme buttons, the connection, the starting
 * theme and finally the saved background paths. Device replies come in through
 * Messenger_DataReceived, go to the created themes, and then update the settings panels on the UI
 * thread. Brightness, rotation, clock position, startup logo, factory reset and power or session
 * events each become messenger commands, and the queue serial each command returns is stored in
 * lCurrentQueueSN.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Newtonsoft.Json;
using SELLANOR.Themes;
using GarraDor;
using System.Diagnostics;
using System.ServiceModel;
using GallaRo;
using DalsaVio;
using SELLANOR.Common;
using MyClassLibrary.LCD;

namespace SELLANOR.Page.MainLCDDisplay
{
    public partial class ChioneLCD4Main : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// The panel's USB identity as hex text. The strings feed the WMI port search, the registry
        /// key names and the data theme file name. Their parsed integers below feed the HID
        /// transport.
        /// </summary>
        private static string strUSB_vid = "1B80";
        private static string strUSB_pid = "B54F";
        /// <summary>
        /// Parsed as base 16, so "1B80" becomes 7040 and "B54F" becomes 46415, the decimal form
        /// noted in startConnect's HID branch. Static initializers run in textual order, so the
        /// string fields must stay declared above these.
        /// </summary>
        private static int hexUSB_vid = Convert.ToInt32(strUSB_vid, 16);
        private static int hexUSB_pid = Convert.ToInt32(strUSB_pid, 16);

        /// <summary>
        /// Resolution folder name, looked up once from the class PID. The two static media paths
        /// below are built from it, so their declarations must stay after this one.
        /// </summary>
        private static string resolution = DeviceResolutionMap.GetResolutionByPid(strUSB_pid);
        /// <summary>
        /// Static media folders for the class PID. _ImagePath_now supplies the default wallpaper
        /// paths further down. OnDeviceConnectedSync and OnDeviceConnectedAsync build their own
        /// folders from the pid they receive instead of reading these.
        /// </summary>
        private static string _VideoPath_now = Path.Combine(AppLocalPaths.ResourceFolder, resolution, "video");
        private static string _ImagePath_now = Path.Combine(AppLocalPaths.ResourceFolder, resolution, "image");
        /// <summary>
        /// Device mode and device type are passed unchanged to every theme constructor and
        /// StartTheme path. Nothing in this control changes them after initialization.
        /// </summary>
        private int nCurrentDeviceMode = 0;
        private int nCurrentDeviceType = 7;
        /// <summary>
        /// Theme ID currently shown. LoadSettings overwrites it from the registry and SwitchTheme
        /// updates it. The demo timer, StopAllTheme callers and the power-resume code all read it.
        /// </summary>
        private int nCurrentStartTheme = THEME_ID01;
        /// <summary>
        /// Two registry views over the same per-PID key. settingsManagerMain opens the root key,
        /// and in this control it is used only for deleting subkeys during a reset. settingsManager
        /// opens the Main subkey and holds every value read or written here.
        /// </summary>
        private GACommonRegSettingsManager settingsManagerMain = null;
        private GACommonRegSettingsManager settingsManager = null;
        private DeviceNotificationListener deviceNotificationListener = null;
        private bool bFirstRun = true;
        /// <summary>
        /// Counts reply codes 102 to 104 received in a row. Codes 100 and 201 reset it, and once it
        /// passes 36 the messenger is stopped.
        /// </summary>
        private int nTryCount = 0;
        private Main window;
        /// <summary>
        /// Receives the queue serial returned by each messenger send call made from this control.
        /// </summary>
        private long lCurrentQueueSN = 0;
        private long lProcessQueueSN = 0;
        private int nDemoMode = 0;
        /// <summary>
        /// Demo-mode timers. themeSwitchTimer advances to the next theme, and inactivityTimer waits
        /// after a mouse press before switching resumes. Both are null until SELLANOR_DemoMode
        /// creates them and again after SELLANOR_DemoModeStop.
        /// </summary>
        private DispatcherTimer themeSwitchTimer=null;
        private DispatcherTimer inactivityTimer = null;
        private int SwitchPeriodMinutes = 0; // 切換主題定時器（分鐘）
        /// <summary>
        /// Number of automatic theme switches made so far; it is only written to the log.
        /// </summary>
        private int SwitchDemoCount = 0;
        private int DebugMode = 0;
        /// <summary>
        /// Set by reply code 100 and cleared by code 101 in Messenger_DataReceived.
        /// </summary>
        private bool bDeviceConnected = false;
        private SerialMessenger messenger = null;

        /// <summary>
        /// One lazily created instance per theme kind. Once created, an instance is kept for the
        /// life of the control, so switching back to a theme reuses it. StopAllTheme reaches every
        /// instance created so far.
        /// </summary>
        private MemoStreamTheme memoValue = null;
        private CalendarStreamTheme calendarValue = null;
        private ClockStreamTheme clockValue = null;
        private AlbumStreamTheme albumValue = null;
        private AdvSetupTheme controlValue = null;
        private WebCamTheme webcamValue = null;
        private WeatherTheme weatherValue = null;
        private RSSTheme rssValue = null;
        private DataStreamTheme2 DataThemeA = null;

        /// <summary>
        /// Theme IDs double as the Tag of each generated theme button. IDs 1 to 3 all select
        /// DataStreamTheme2 and differ only in the block layout argument passed to StartTheme.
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
        /// Application base directory of the current AppDomain.
        /// </summary>
        public string Appl = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
        /// <summary>
        /// Binary file holding the per-block background settings for this PID. The constructor
        /// reads it through FileRead, and both reset handlers delete the same path.
        /// </summary>
        private string UsrFile = Path.Combine(AppLocalPaths.ConfigFolder, strUSB_pid + "_DataTheme.zus");
        /// <summary>
        /// Background paths for the four data blocks. They default to the resolution's first
        /// wallpaper until the constructor replaces them from UsrFile.
        /// </summary>
        private string UsrBackPath_S1 = Path.Combine(_ImagePath_now, "Default_wallpaper01.jpg");
        private string UsrBackPath_S2 = Path.Combine(_ImagePath_now, "Default_wallpaper01.jpg");
        private string UsrBackPath_S3 = Path.Combine(_ImagePath_now, "Default_wallpaper01.jpg");
        private string UsrBackPath_S4 = Path.Combine(_ImagePath_now, "Default_wallpaper01.jpg");

        /// <summary>
        /// nTotalTheme sets how many theme buttons LoadDisplayTheme adds and is never allowed below
        /// 7. themeCount is the cycle length of the demo timer, so the automatic switch walks IDs 1
        /// to 8.
        /// </summary>
        private int nTotalTheme = 7;
        private int themeCount = 8;

        /// <summary>
        /// Last brightness and angle pushed to the themes by SetBrightnessRotate. RotateDirValue
        /// holds degrees: 0, 90, 180 or 270.
        /// </summary>
        private int BrightnessSliderValue;
        private int RotateDirValue;
        private int InactivityPeriodMinutes = 10; // 無操作定時器（10 分鐘）
        /// <summary>
        /// -1 means both "nothing pending" and "nothing sent yet". ApplyBrightness therefore
        /// ignores a pending -1, and the first real value always differs from the last applied one.
        /// </summary>
        private int _pendingBrightness = -1;
        private int _lastAppliedBrightness = -1;
        /// <summary>
        /// Public app version with its leading V characters removed, filled from the device's
        /// version reply. It stays empty until that reply arrives.
        /// </summary>
        public string strFWVersion_AP= "";

        /// <summary>
        /// Brightness debounce state. While dragging, the timer stays stopped. The timer applies a
        /// value 200 ms after the last keyboard or click change. The ready flag blocks value
        /// changes raised before Loaded has built the timer.
        /// </summary>
        private bool _isDraggingBrightness = false;
        private DispatcherTimer _brightnessApplyTimer;
        private bool _brightnessUiReady = false;

        /// <summary>
        /// Thumbnail caches keyed by full file path. The StartCreateEmpty...ThumbnailList methods
        /// fill them, and entries survive repeated calls, so already loaded entries are skipped on
        /// later passes.
        /// </summary>
        public Dictionary<string, VideoData> _LcdUIVideoCache = new Dictionary<string, VideoData>();
        public ObservableCollection<VideoData> _LcdUIVideoCollection=new ObservableCollection<VideoData>();
        public Dictionary<string, ImageData> _LcdUIImageCache = new Dictionary<string, ImageData>();
        public ObservableCollection<ImageData> _LcdUIImageCollection = new ObservableCollection<ImageData>();

        /// <summary>
        /// StartupScreenMode mirrors the logo choice (1 default, 2 custom). HWTimePOS is the clock
        /// position, taken from the low four bits of the device mode word. ModeSetting is the whole
        /// mode word as last reported by the device.
        /// </summary>
        private int StartupScreenMode = 1;
        private int HWTimePOS = 0;
        private int ModeSetting = 0;
        /// <summary>
        /// Power broadcast event codes, matched against the type argument of DeviceNotifyCallback.
        /// </summary>
        private const int PBT_APMPOWERSTATUSCHANGE = 0x000A;      // Power status has changed
        private const int PBT_APMRESUMEAUTOMATIC = 0x00000012;    // Operation is resuming automatically from a low-power state
        private const int PBT_APMRESUMESUSPEND = 0x00000007;      // Operation is resuming from a low-power state
        private const int PBT_APMSUSPEND = 0x00000004;           // System is suspending operation
        private const int PBT_POWERSETTINGCHANGE = 0x8013;       // A power setting change event has been received
        private int PowerStatus = 0;
        private volatile bool _isReconnecting;
        /// <summary>
        /// Blocking version, called by the constructor. It maps the PID to a resolution folder and
        /// makes sure that folder's resources exist before listing anything. Then it fills the
        /// video and image caches from the folder's video and image subfolders. The local
        /// resolution shadows the static field, so a different PID here gets its own folders.
        /// </summary>
        public void OnDeviceConnectedSync(string pid)
        {
            // 1. 每台裝置解析度目錄
            string resolution = DeviceResolutionMap.GetResolutionByPid(pid);

            // 2. 確保解析度資源存在（不跑 reporter）
            ResourceManager.EnsureResolutionReadySync(
                resolution,
                progress: null
            );

            // 3. 路徑
            string videoFolder = Path.Combine(
                AppLocalPaths.ResourceFolder,
                resolution,
                "video"
            );

            string imageFolder = Path.Combine(
                AppLocalPaths.ResourceFolder,
                resolution,
                "image"
            );

            // 4. 啟動檔案列表生成
            StartCreateEmptyVideoThumbnailList(videoFolder, _LcdUIVideoCollection, _LcdUIVideoCache);
            StartCreateEmptyImageThumbnailList(imageFolder, _LcdUIImageCollection, _LcdUIImageCache);
        }
        /// <summary>
        /// Same steps as OnDeviceConnectedSync, except that it awaits the resource check. The two
        /// thumbnail passes that follow still run synchronously on the context that resumes after
        /// the await, and they write into the same member caches.
        /// </summary>
        public async Task OnDeviceConnectedAsync(string pid)
        {
            // 1. 每台裝置解析度目錄
            string resolution = DeviceResolutionMap.GetResolutionByPid(pid);

            // 2. 確保解析度資源存在（不跑 reporter）
            await ResourceManager.EnsureResolutionReadyAsync(
                resolution,
                progress: null
            );

            // 3. 路徑
            string videoFolder = Path.Combine(
                AppLocalPaths.ResourceFolder,
                resolution,
                "video"
            );

            string imageFolder = Path.Combine(
                AppLocalPaths.ResourceFolder,
                resolution,
                "image"
            );

            // 4. 啟動檔案列表生成
            StartCreateEmptyVideoThumbnailList(videoFolder, _LcdUIVideoCollection, _LcdUIVideoCache);

            StartCreateEmptyImageThumbnailList(imageFolder, _LcdUIImageCollection, _LcdUIImageCache);

        }

        /// <summary>
        /// The order matters. The controls must exist before LoadFirst fills displayThemePanel and
        /// contentControl. LoadFirst must run before the SwitchPeriod check because LoadFirst's
        /// LoadSettings call is what creates settingsManager.
        /// </summary>
        public ChioneLCD4Main(SerialMessenger _messenger, System.Windows.Window win)
        {
            InitializeComponent();

            // Stores this instance in Application.Current.Properties under the key
            // "ChioneLCD4Main", replacing any instance stored there earlier.
            Application.Current.Properties["ChioneLCD4Main"] = (ChioneLCD4Main)this;
            OnDeviceConnectedSync(strUSB_pid);

            // The window must be a Main, otherwise this cast throws InvalidCastException.
            window = (Main)win;
            this.Loaded += MainWindow_Loaded;

            LoadFirst();

            if (settingsManager != null)
            {
                // A missing value reads as 0. Only 1, 2 or 5 minutes are accepted; any other
                // stored value, such as 3, is written back as 0.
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

            // FileRead yields null when the file is missing or cannot be read as this type. In
            // that case all four default wallpaper paths stay in place.
            DataStreamTheme2.ClassDisplay Display = FileRead<DataStreamTheme2.ClassDisplay>(UsrFile);
            if (Display != null)
            {
                UsrBackPath_S1 = Display.usrDataS1.UsrBackPath;
                UsrBackPath_S2 = Display.usrDataS2.UsrBackPath;
                UsrBackPath_S3 = Display.usrDataS3.UsrBackPath;
                UsrBackPath_S4 = Display.usrDataS4.UsrBackPath;
            }

            System.Console.WriteLine("ChioneLCD4Main: UsrBackPath_S1 " + UsrBackPath_S1 + " ");
            System.Console.WriteLine("ChioneLCD4Main: UsrBackPath_S2 " + UsrBackPath_S2 + " ");
            System.Console.WriteLine("ChioneLCD4Main: UsrBackPath_S3 " + UsrBackPath_S3 + " ");
            System.Console.WriteLine("ChioneLCD4Main: UsrBackPath_S4 " + UsrBackPath_S4 + " ");
        }

        // 讀取二進制檔案，返回型別爲 T
        public T FileRead<T>(String file) where T : class
        {
            // There are three ways to get null: no file, a deserialization exception (which is
            // swallowed), or content of another type, which the as cast turns into null. T is
            // constrained to a class, so default(T) is null.
            if (!File.Exists(file))
            {
                return default(T);
            }

            // The using block closes the stream whether deserialization succeeds or throws.
            using (FileStream filestream = File.OpenRead(file))
            {
                BinaryFormatter formatter = new BinaryFormatter();
                // The binder is built from the assembly that defines T, and type resolution during
                // Deserialize goes through it.
                formatter.Binder = new AtlasLCDMain.RestrictedTypeBinder(typeof(T).Assembly);
                try
                {
                    return (formatter.Deserialize(filestream)) as T;
                }
                catch (Exception)
                {

                }
            }
            return default(T);
        }
        /// <summary>
        /// Stops every theme and clears the OSD first, waits 200 ms, then stops the messenger with
        /// code 113. Unlike destroyConnect, this keeps the messenger field set.
        /// </summary>
        public void ExitControl()
        {
            StopAllTheme(nCurrentStartTheme);
            if (messenger != null)
            {
                System.Threading.Thread.Sleep(200);
                messenger.SafeStop(113);
            }
        }
        /// <summary>
        /// Publishes the PID and this install's config, log and per-resolution video and image
        /// folders into the Main registry key. Nothing is written when settingsManager is null.
        /// </summary>
        private void ProductRegSettings(string pid)
        {
            if (settingsManager != null)
            {
                string resolution = DeviceResolutionMap.GetResolutionByPid(pid);

                string videoFolder = Path.Combine(
                    AppLocalPaths.ResourceFolder,
                    resolution,
                    "Video"
                );

                string imageFolder = Path.Combine(
                    AppLocalPaths.ResourceFolder,
                    resolution,
                    "Image"
                );

                settingsManager.SetStringValue("Pid", pid);
                settingsManager.SetStringValue("Config", AppLocalPaths.ConfigFolder);
                settingsManager.SetStringValue("Log", AppLocalPaths.LogFolder);
                settingsManager.SetStringValue("VideoPath", videoFolder);
                settingsManager.SetStringValue("ImagePath", imageFolder);
            }
        }
        /// <summary>
        /// Opens both registry keys if they are not open yet, then reads the start theme, debug
        /// mode and theme count. A missing LastStartLCDTheme gives theme 1. Any stored value
        /// outside 1 to 7, such as 9, is reset to 1 here, so a saved theme above 7 starts as theme
        /// 1 after a restart.
        /// </summary>
        private void LoadSettings()
        {
            if (settingsManagerMain == null)
            {
                settingsManagerMain = new GACommonRegSettingsManager(@"Software\" +
                    OEMManager.Current.APP_NAME + @"\" + strUSB_pid + "_LCD_Display");
            }

            if (settingsManager == null)
            {
                settingsManager = new GACommonRegSettingsManager(@"Software\" +
                    OEMManager.Current.APP_NAME + @"\" + strUSB_pid + "_LCD_Display" + @"\Main");
            }

            if (settingsManager != null)
            {
                // Records the process's current working directory, which can differ from Appl, the
                // application base.
                string workDirectory = System.IO.Directory.GetCurrentDirectory();
                settingsManager.SetStringValue("WorkDirectory", workDirectory);

                nCurrentStartTheme = settingsManager.GetDWordValue("LastStartLCDTheme") ?? THEME_ID01;
                if ((nCurrentStartTheme < THEME_ID01) ||
                    (nCurrentStartTheme > 7))
                {
                    nCurrentStartTheme = THEME_ID01;
                }

                DebugMode = settingsManager.GetDWordValue("DebugMode") ?? 0;
                // A missing value gives 7, a stored 5 is raised to 7, and a stored 11 stays 11,
                // which unlocks the extra buttons in LoadDisplayTheme.
                nTotalTheme = settingsManager.GetDWordValue("TotalTheme") ?? 7;
                if (nTotalTheme < 7) nTotalTheme = 7;
            }

            ProductRegSettings(strUSB_pid);
        }
        public void StartMainTheme()
        {

        }
        /// <summary>
        /// Drops any frames still queued, then turns the OSD off, but only while the messenger
        /// reports it is running.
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
        /// Can be called from any thread. Off the UI thread it re-enters itself through a blocking
        /// Dispatcher.Invoke, so callers return only after every theme has stopped. Every created
        /// theme is stopped, not only the current one. The 200 ms Thread.Sleep runs on the UI
        /// thread and blocks it before the OSD clean-up.
        /// </summary>
        private void StopAllTheme(int nLast)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(new Action(() =>
                {
                    StopAllTheme(nLast);
                }));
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

            System.Threading.Thread.Sleep(200);
            CleanOSDFrame();
        }

        /// <summary>
        /// The thumb's DragCompleted is hooked from the slider template here. After that the
        /// debounce timer is built, and only then is the ready flag raised, so
        /// _BrightnessSlider_ValueChanged never touches a null timer. If the control is not hosted
        /// in a window, it returns early and the brightness UI stays not ready.
        /// </summary>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            Window parentWindow = System.Windows.Window.GetWindow(this); // 獲取 _BrightnessSlider 所屬的主窗口
            if (parentWindow == null)
                return;                        // 如果為空，直接退出

            // ==========================
            // InitializeComponent() 執行後，_BrightnessSlider 已經非 null
            // Track / Thumb 也能安全存取（如果是 Template 中產生的）
            // ==========================
            Track _track = _BrightnessSlider.Template.FindName("PART_Track", _BrightnessSlider) as Track;
            // If the template has no PART_Track, drag completion is not hooked, and only the
            // mouse-up and timer paths send brightness.
            if (_track != null)
            {
                Thumb _thumb = _track.Thumb;
                _thumb.DragCompleted += Thumb_DragCompleted;
            }

            InitBrightnessTimer();
            _brightnessUiReady = true;
        }


        /// <summary>
        /// Stops and discards both timers, so the next SELLANOR_DemoMode call builds fresh ones
        /// with the new intervals. It also detaches the mouse handler. Removing it with a new
        /// delegate works because delegates for the same method and target compare equal.
        /// </summary>
        private void SELLANOR_DemoModeStop()
        {
            if (themeSwitchTimer != null)
                themeSwitchTimer.Stop();
            themeSwitchTimer = null;

            // 確保定時器停止
            if (inactivityTimer != null)
                inactivityTimer.Stop();
            inactivityTimer = null;

            // 移除事件
            this.RemoveHandler(UserControl.MouseDownEvent, new RoutedEventHandler(UserActivityHandler));


            Console.WriteLine("SELLANOR_DemoMode:End...");
        }
        /// <summary>
        /// Timers are created only when null, so an interval passed here takes effect only on the
        /// first call after construction or after SELLANOR_DemoModeStop. Only the switch timer
        /// starts; the inactivity timer waits for the first mouse press.
        /// </summary>
        private void SELLANOR_DemoMode(int SwitchPeriodMinutes, int InactivityPeriodMinutes)
        {
            Console.WriteLine(string.Format("SELLANOR_DemoMode({0},{1})", SwitchDemoCount, InactivityPeriodMinutes));
            if (themeSwitchTimer == null)
            {
                themeSwitchTimer = new DispatcherTimer();
                themeSwitchTimer.Interval = System.TimeSpan.FromMinutes(SwitchPeriodMinutes);
                themeSwitchTimer.Tick += ThemeSwitchTimer_Tick;
            }

            if (inactivityTimer == null)
            {
                inactivityTimer = new DispatcherTimer();
                inactivityTimer.Interval = System.TimeSpan.FromMinutes(InactivityPeriodMinutes);
                inactivityTimer.Tick += InactivityTimer_Tick;
            }


            themeSwitchTimer.Start();

            // 主视图监听用户操作事件
            this.AddHandler(UserControl.MouseDownEvent, new RoutedEventHandler(UserActivityHandler), true);

            Console.WriteLine("SELLANOR_DemoMode:Start...");
        }

        // 定时器到时后的事件处理
        private void ThemeSwitchTimer_Tick(object sender, EventArgs e)
        {
            // Wraps through 1..themeCount: with themeCount 8, theme 7 goes to 8 and 8 goes to 1.
            // The switch passes bUpdateReg false, so the registry keeps the user's own choice
            // while the button selection follows the timer.
            nCurrentStartTheme = (nCurrentStartTheme % themeCount) + 1; // 依序循環切換主題
            StopAllTheme(nCurrentStartTheme);                     //開machine previous mode前, 要結掉特效
            SwitchTheme(nCurrentStartTheme, false);
            Console.WriteLine(string.Format("SELLANOR_DemoMode:ThemeSwitchTimer_Tick({0}) : switch Theme({1})", SwitchDemoCount, nCurrentStartTheme));
            SwitchDemoCount++;

        }

        // 用户无操作的事件处理
        private void InactivityTimer_Tick(object sender, EventArgs e)
        {
            // Fires once per idle period. Stopping it here keeps it from firing again until the
            // next mouse press restarts it.
            inactivityTimer.Stop(); // 停止无操作定时器
            themeSwitchTimer.Start(); // 重新启动主题切换定时器
            Console.WriteLine(string.Format("SELLANOR_DemoMode:{0}分鐘無操作後，重新啟動主題切換定時器", InactivityPeriodMinutes));
        }

        // 用户操作时的事件处理
        private void UserActivityHandler(object sender, RoutedEventArgs e)
        {
            // Each press pauses switching and restarts the idle countdown from zero. Switching
            // therefore resumes only after InactivityPeriodMinutes without a press (10 by
            // default). Both timers must exist here; SELLANOR_DemoMode creates them before it
            // attaches this handler.
            themeSwitchTimer.Stop(); // 暂停定时器
            inactivityTimer.Stop(); // 停止之前的无操作定时器
            inactivityTimer.Start(); // 重新启动无操作定时器
            Console.WriteLine("SELLANOR_DemoMode:有使用者操作時，暫停主題切換定時器，重新啟動無操作定時器");
        }

        /// <summary>
        /// Only stops the timers. They are not nulled, and the messenger stays open.
        /// </summary>
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            if (themeSwitchTimer != null) themeSwitchTimer.Stop();
            if (inactivityTimer != null) inactivityTimer.Stop();
        }
        /// <summary>
        /// Queries WMI's Win32_SerialPort and returns the DeviceID, a name such as COM3, of the
        /// first port whose PNP ID contains both "VID_" + vid and "PID_" + pid. Null means no
        /// serial port matched, which sends startConnect to the HID transport.
        /// </summary>
        public static string FindComPortByVidPid(string vid, string pid)
        {
            using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_SerialPort"))
            {
                foreach (var port in searcher.Get())
                {
                    string com = (string)port.GetPropertyValue("DeviceID");
                    string pnp = (string)port.GetPropertyValue("PNPDeviceID");

                    if (pnp.Contains("VID_" + vid) && pnp.Contains("PID_" + pid))
                        return com;
                }
            }
            return null;
        }
        /// <summary>
        /// Tags are set as ints but compared through ToString, so "3" matches a button created with
        /// tag 3. The loop stops at the first match; if nothing matches, the selection is left as
        /// it was.
        /// </summary>
        public void SelectDisplayThemeByTag(string tagValue)
        {
            foreach (var child in displayThemePanel.Children)
            {
                if (child is DisplayMode rb && rb.Tag.ToString() == tagValue)
                {
                    rb.IsChecked = true;
                    break;
                }
            }
        }
        /// <summary>
        /// Records the ID, optionally persists it, places the matching theme in contentControl and
        /// starts it. The caller must already have stopped the previous theme with StopAllTheme.
        /// When bUpdateReg is false (timer and startup calls), the matching button is checked so
        /// the UI follows; the click paths pass true and have already checked it.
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
            if (bUpdateReg == false)
            {
                SelectDisplayThemeByTag(nThemeID.ToString());
            }
            switch (nThemeID)
            {
                // IDs 1, 2 and 3 share one DataStreamTheme2 instance and differ only in the layout
                // value passed to StartTheme: 1, 2 and 4.
                case THEME_ID01:
                    if (DataThemeA == null) DataThemeA = new DataStreamTheme2(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    contentControl.Content = DataThemeA;
                    DataThemeA.StartTheme(messenger, 1);
                    break;
                case THEME_ID02:
                    if (DataThemeA == null) DataThemeA = new DataStreamTheme2(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    contentControl.Content = DataThemeA;
                    DataThemeA.StartTheme(messenger, 2);
                    break;
                case THEME_ID03:
                    if (DataThemeA == null) DataThemeA = new DataStreamTheme2(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    contentControl.Content = DataThemeA;
                    DataThemeA.StartTheme(messenger, 4);
                    break;
                case THEME_ID04:
                    if (clockValue == null) clockValue = new ClockStreamTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    contentControl.Content = clockValue;
                    clockValue.StartTheme(messenger);
                    break;

                case THEME_ID05:
                    if (calendarValue == null) calendarValue = new CalendarStreamTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    contentControl.Content = calendarValue;
                    calendarValue.StartTheme(messenger);
                    break;

                case THEME_ID06:
                    if (albumValue == null) albumValue = new AlbumStreamTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    contentControl.Content = albumValue;
                    albumValue.StartTheme(messenger);
                    break;

                case THEME_ID07:
                    if (memoValue == null) memoValue = new MemoStreamTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    contentControl.Content = memoValue;
                    memoValue.StartTheme(messenger);
                    break;

                case THEME_ID08:
                    if (weatherValue == null) weatherValue = new WeatherTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    contentControl.Content = weatherValue;
                    weatherValue.StartTheme(messenger);
                    break;

                case THEME_ID09:
                    if (rssValue == null) rssValue = new RSSTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    contentControl.Content = rssValue;
                    rssValue.StartTheme(messenger);
                    break;

                case THEME_ID10:
                    if (controlValue == null) controlValue = new AdvSetupTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    contentControl.Content = controlValue;
                    controlValue.StartTheme(messenger);
                    break;
                case THEME_ID11:
                    if (webcamValue == null) webcamValue = new WebCamTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    contentControl.Content = webcamValue;
                    webcamValue.StartTheme(messenger);
                    break;

                // Unknown IDs fall back to theme 1, and that fallback is saved as the start theme.
                default:
                    if (DataThemeA == null) DataThemeA = new DataStreamTheme2(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    contentControl.Content = DataThemeA;
                    DataThemeA.StartTheme(messenger, 1);
                    nCurrentStartTheme = 1;
                    settingsManager.SetDWordValue("LastStartLCDTheme", nCurrentStartTheme);
                    break;
            }
            // After any switch, a running connection is sent the resume state again, along with a
            // zero timestamp and a zero connection command.
            if (messenger != null)
            {
                if (messenger.Status())
                {
                    messenger.SendPowerState(PowerState.pw_resume);
                    messenger.SendTimeStamp(0);
                    messenger.SendConn(0);
                }
            }
        }
        /// <summary>
        /// Tag goes through Convert.ToInt32, so it must be an int or a numeric string. The sender
        /// must be a RadioButtonLCDFrame, or the as cast yields null. Passing true saves the choice
        /// as the next start theme.
        /// </summary>
        private void ThemeOptions_Border_MouseDown(object sender, MouseButtonEventArgs e)
        {
            int nThemeID = System.Convert.ToInt32((sender as RadioButtonLCDFrame).Tag);
            StopAllTheme(nCurrentStartTheme);     //開machine previous mode前, 要結掉特效
            SwitchTheme(nThemeID, true);                    //settingsManager 操作
        }
        /// <summary>
        /// Shared Click handler for every generated theme button. Stopping before switching matters
        /// because SwitchTheme starts the new theme without stopping any other. Passing true saves
        /// the choice in the registry.
        /// </summary>
        private void RadioButtonLCDFrame_Click(object sender, RoutedEventArgs e)
        {
            int nThemeID = System.Convert.ToInt32((sender as DisplayMode).Tag);
            StopAllTheme(nCurrentStartTheme);     //開machine previous mode前, 要結掉特效
            SwitchTheme(nThemeID, true);                    //settingsManager 操作
        }
        /// <summary>
        /// Geometry overload. It also sets font size 36 and the Poppins Medium font from the
        /// application's packed Fonts folder, which the resource-key overload leaves to the
        /// DisplayMode defaults.
        /// </summary>
        private void AddDisplayMode(int tag, string note, Geometry svgDataIcon)
        {
            DisplayMode mode = new DisplayMode
            {
                Note = note,
                SVGDataIcon = svgDataIcon,
                EfTy = 0,//不要執行動畫
                StrokeThickness1 = 0.1,
                Margin = new Thickness(0, 0, 10, 0),
                Tag = tag,   // 自由設定
                FontSize = 36,
                FontFamily = new System.Windows.Media.FontFamily("pack://application:,,,/Fonts/Poppins/#Poppins Medium"), // 使用外部字體

            };
            mode.Click += RadioButtonLCDFrame_Click; // 所有項目共用一個事件處理

            displayThemePanel.Children.Add(mode);
        }
        /// <summary>
        /// Resource-key overload. FindResource throws if the key is missing, and a resource that is
        /// not a Geometry leaves the icon null.
        /// </summary>
        private void AddDisplayMode(int tag, string note, string strSvgDataIcon)
        {
            DisplayMode mode = new DisplayMode
            {
                Note = note,
                SVGDataIcon = Application.Current.FindResource(strSvgDataIcon) as Geometry,
                EfTy = 0,//不要執行動畫
                StrokeThickness1 = 0.1,
                Margin = new Thickness(0, 0, 10, 0),
                Tag = tag   // 自由設定
            };
            mode.Click += RadioButtonLCDFrame_Click; // 所有項目共用一個事件處理

            displayThemePanel.Children.Add(mode);
        }
        /// <summary>
        /// Removes only the first button whose tag converts to the given ID, and does nothing if
        /// none matches.
        /// </summary>
        private void RemoveDisplayMode(int tag)
        {
            var itemToRemove = displayThemePanel.Children
                .OfType<DisplayMode>()
                .FirstOrDefault(dm => Convert.ToInt32(dm.Tag) == tag);

            if (itemToRemove != null)
            {
                displayThemePanel.Children.Remove(itemToRemove);
            }
        }
        /// <summary>
        /// Copies the matches into a list first, because removing from Children while enumerating
        /// it would throw. Children that are not DisplayMode stay in the panel.
        /// </summary>
        private void ClearDisplayModes()
        {
            var items = displayThemePanel.Children.OfType<DisplayMode>().ToList();
            foreach (var item in items)
            {
                displayThemePanel.Children.Remove(item);
            }
        }

        /// <summary>
        /// Rebuilds the theme buttons from scratch, adding each ID while nTotalTheme exceeds the
        /// one before it. The minimum of 7 gives IDs 1 to 7. A value of 10 adds weather, RSS and
        /// advanced, and 11 or more adds webcam too. Labels for IDs 1 to 7 come from the
        /// application resources; a missing key gives a null note.
        /// </summary>
        public void LoadDisplayTheme()
        {
            ClearDisplayModes();
            ResourceDictionary languageResource = Application.Current.Resources;
            // 獲取語言資源的函數
            string GetLocalizedString(string key) => languageResource[key] as string;
            if (nTotalTheme > 0) AddDisplayMode(THEME_ID01, GetLocalizedString("StrLcdOneBlock"), "SVG-Block_1");
            if (nTotalTheme > 1) AddDisplayMode(THEME_ID02, GetLocalizedString("StrLcdTwoBlock"), "SVG-Block_2");
            if (nTotalTheme > 2) AddDisplayMode(THEME_ID03, GetLocalizedString("StrLcdFourBlock"), "SVG-Block_4");
            if (nTotalTheme > 3) AddDisplayMode(THEME_ID04, GetLocalizedString("StrLcdClock"), "SVG-Clock");
            if (nTotalTheme > 4) AddDisplayMode(THEME_ID05, GetLocalizedString("StrLcdCalendar"), "SVG-Calendar");
            if (nTotalTheme > 5) AddDisplayMode(THEME_ID06, GetLocalizedString("StrLcdGallery"), "SVG-Image");
            if (nTotalTheme > 6) AddDisplayMode(THEME_ID07, GetLocalizedString("StrLcdNote"),  "SVG-Note");
            // The extra themes use fixed English labels and reuse existing icons.
            if (nTotalTheme > 7) AddDisplayMode(THEME_ID08, "Weather","SVG-Note");
            if (nTotalTheme > 8) AddDisplayMode(THEME_ID09, "RSS", "SVG-Note");
            if (nTotalTheme > 9) AddDisplayMode(THEME_ID10,  "Advanced", "SVG-Gear");
            if (nTotalTheme > 10)AddDisplayMode(THEME_ID11,  "WebCam", "SVG-Lens");
        }
        /// <summary>
        /// Settings come first because settingsManager, nTotalTheme and the start theme are read by
        /// every later step. The connection is opened before any theme is built because each theme
        /// constructor receives the messenger object.
        /// </summary>
        public void LoadFirst()
        {
            LoadSettings();
            LoadDisplayTheme();

            //初始化 完成溝通, 並指定進入的起始畫面 
            startConnect();

            // Pre-creates only the start theme's instance; SwitchTheme below also creates it when
            // it is still null. The default branch rewrites an unknown ID to 1 and saves it.
            switch (nCurrentStartTheme)
            {
                case THEME_ID01:
                    if (DataThemeA == null) DataThemeA = new DataStreamTheme2(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    break;
                case THEME_ID02:
                    if (DataThemeA == null) DataThemeA = new DataStreamTheme2(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    break;

                case THEME_ID03:
                    if (DataThemeA == null) DataThemeA = new DataStreamTheme2(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    break;

                case THEME_ID04:
                    if (clockValue == null) clockValue = new ClockStreamTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    break;
                case THEME_ID05:
                    if (calendarValue == null) calendarValue = new CalendarStreamTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    break;

                case THEME_ID06:
                    if (albumValue == null) albumValue = new AlbumStreamTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    break;

                case THEME_ID07:
                    if (memoValue == null) memoValue = new MemoStreamTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    break;

                case THEME_ID08:
                    if (weatherValue == null) weatherValue = new WeatherTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    break;

                case THEME_ID09:
                    if (rssValue == null) rssValue = new RSSTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    break;

                case THEME_ID10:
                    if (controlValue == null) controlValue = new AdvSetupTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    break;
                case THEME_ID11:
                    if (webcamValue == null) webcamValue = new WebCamTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    break;
                default:
                    nCurrentStartTheme = 1;
                    if (DataThemeA == null) DataThemeA = new DataStreamTheme2(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    settingsManager.SetDWordValue("LastStartLCDTheme", nCurrentStartTheme);
                    break;
            }
            bFirstRun = false;
            // Passing false checks the matching button instead of rewriting the registry value
            // just read.
            SwitchTheme(nCurrentStartTheme, false);
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {


        }
        /// <summary>
        /// Stops a running messenger with code 113, and disposes it when it implements IDisposable.
        /// The field is nulled in finally, so even after an exception the next startConnect builds
        /// a new messenger. Errors are only logged.
        /// </summary>
        private void destroyConnect()
        {
            if (messenger == null)
                return;

            try
            {
                if (messenger.Status())
                {
                    messenger.SafeStop(113);
                }

                // 釋放資源
                (messenger as IDisposable)?.Dispose();
            }
            catch (Exception ex)
            {
                Console.WriteLine("destroyConnect error: " + ex.Message);
            }
            finally
            {
                messenger = null;
            }
        }
        /// <summary>
        /// Prefers a serial port whose PNP ID matches the VID and PID, and otherwise uses HID with
        /// the same IDs. A new messenger gets the DataReceived hook, stream-only mode and a
        /// timer-out command as part of its handshake. An existing one is stopped with 113 if
        /// running, restarted, and sent only resume, timestamp and connection. It returns false
        /// when a new messenger, or a stopped one, does not report running after Start.
        /// </summary>
        private bool startConnect(string strCOM = null)
        {
            // A given strCOM skips the WMI search. When a messenger already exists, the port only
            // chooses which branch runs, because the existing messenger keeps the transport it was
            // built with; the two restart branches are identical.
            if (strCOM == null) { strCOM = FindComPortByVidPid(strUSB_vid, strUSB_pid); }
            if (strCOM != null)
            {
                if (messenger == null)
                {
                    // The serial transport runs at 115200 baud, and the messenger's 1024 matches
                    // the HID branch below.
                    messenger = new SerialMessenger(new SerialTransport(strCOM, 115200), 1024);
                    messenger.DataReceived += Messenger_DataReceived;
                    messenger.Start();
                    if (messenger.Status())
                    {
                        messenger.bOnlySupportStream = true;
                        messenger.SendPowerState(PowerState.pw_resume);
                        messenger.SendTimeStamp(0);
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
                            messenger.SendPowerState(PowerState.pw_resume);
                            messenger.SendTimeStamp(0);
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
                            messenger.SendPowerState(PowerState.pw_resume);
                            messenger.SendTimeStamp(0);
                            messenger.SendConn(0);
                            return true;
                        }
                    }
                }
            }
            else
            {//USB_PID_B54F=46415(Dec)
                if (messenger == null)
                {
                    // The HID transport gets a buffer one larger than the messenger's 1024, that
                    // is 1025.
                    messenger = new SerialMessenger(new HidTransport(hexUSB_vid, hexUSB_pid, 1024 + 1), 1024);
                    messenger.DataReceived += Messenger_DataReceived;
                    messenger.Start();
                    if (messenger.Status())
                    {
                        messenger.bOnlySupportStream = true;
                        messenger.SendPowerState(PowerState.pw_resume);
                        messenger.SendTimeStamp(0);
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
                            messenger.SendPowerState(PowerState.pw_resume);
                            messenger.SendTimeStamp(0);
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
                            messenger.SendPowerState(PowerState.pw_resume);
                            messenger.SendTimeStamp(0);
                            messenger.SendConn(0);
                            return true;
                        }
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Returns the first balanced {...} span by counting braces and ignores any text around it.
        /// For example, ver:{"a":{"b":1}} ok gives {"a":{"b":1}}. Braces inside string values are
        /// counted like any other, and an object that never closes gives null.
        /// </summary>
        private static string ExtractFirstJsonObject(string input)
        {
            int braceCount = 0;
            int startIndex = -1;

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
        /// Runs on whichever thread raises DataReceived. Every created theme except controlValue
        /// gets the raw event synchronously there. The switch below is queued with BeginInvoke
        /// because it touches controls, so this method returns before the UI has been updated.
        /// </summary>
        private void Messenger_DataReceived(int returncode, long nQueueSN, string ReceivedMessage)
        {
            // Raw traffic is logged only when the registry DebugMode is exactly 0xFF00.
            if (DebugMode == 0xFF00)
            {
                Console.WriteLine(string.Format("SELLANOR: Messenger_DataReceived returncode {0} nQueueSN {1} ReceivedMessage {2}", returncode, nQueueSN, ReceivedMessage));
            }

            if (DataThemeA != null) DataThemeA.Messenger_DataReceived(returncode, nQueueSN, ReceivedMessage);
            if (clockValue != null) clockValue.Messenger_DataReceived(returncode, nQueueSN, ReceivedMessage);
            if (calendarValue != null) calendarValue.Messenger_DataReceived(returncode, nQueueSN, ReceivedMessage);
            if (albumValue != null) albumValue.Messenger_DataReceived(returncode, nQueueSN, ReceivedMessage);
            if (memoValue != null) memoValue.Messenger_DataReceived(returncode, nQueueSN, ReceivedMessage);
            if (webcamValue != null) webcamValue.Messenger_DataReceived(returncode, nQueueSN, ReceivedMessage);
            if (weatherValue != null) weatherValue.Messenger_DataReceived(returncode, nQueueSN, ReceivedMessage);
            if (rssValue != null) rssValue.Messenger_DataReceived(returncode, nQueueSN, ReceivedMessage);

            Dispatcher.BeginInvoke(new Action(() =>
            {
                switch (returncode)
                {
                    // Code 100 marks the device connected and clears the retry count; code 101
                    // only clears the flag.
                    case 100:
                        bDeviceConnected = true;
                        nTryCount = 0;
                        break;

                    case 101:
                        bDeviceConnected = false;
                        break;

                    case 102:
                    case 103:
                    case 104:
                        // Each consecutive code from 102 to 104 increments the count. The 37th
                        // without an intervening 100 or 201 stops the messenger with code 101, and
                        // every later one repeats that stop.
                        nTryCount++;
                        if (nTryCount > 36 && messenger!=null)
                        {
                            messenger.SafeStop(101);
                        }
                        break;
                    case 201://解析 JSon
                        #region data parser Json
                        nTryCount = 0;
                        // Only 201 replies that contain "version" are parsed. The JSON is cut out
                        // of the message first, so text around it does not reach the deserializer.
                        // For Space, Brightness and Logo, -1 means the value was not reported and
                        // skips that update.
                        if (ReceivedMessage.Contains("version"))
                        {
                            Console.WriteLine(OEMManager.Current.APP_NAME + ": System:" + strUSB_pid + " : " + ReceivedMessage);
                            string json = ExtractFirstJsonObject(ReceivedMessage);
                            // A null result skips the whole update, leaving registry and UI as
                            // they were.
                            MyFWInfoData Fw_Info = JsonConvert.DeserializeObject<MyFWInfoData>(json);
                            if (Fw_Info != null) // 添加檢查
                            {
                                int nBrightness = Fw_Info.Brightness;
                                int nDegree = Fw_Info.Degree;
                                int nMode = Fw_Info.Mode;
                                int nOsdState = Fw_Info.OsdState;
                                var nOS = Fw_Info.OS;
                                int nProductId = Fw_Info.ProductId;
                                int nSpace = Fw_Info.Space;
                                int nLogo = Fw_Info.Logo;
                                int nTimeout = Fw_Info.Timeout;

                                if (nSpace != -1)
                                {
                                    float HD_Space = nSpace / 1024.0f;
                                    settingsManager.SetDWordValue("HD Space", nSpace);
                                }

                                if (nBrightness != -1)
                                {
                                    int Bvalue = nBrightness;
                                    settingsManager.SetDWordValue("Brightness", Bvalue);
                                    // Moves the slider to the device's value and keeps the label
                                    // and BrightnessSliderValue in step with it.
                                    _BrightnessSlider.Value = Bvalue;
                                    _BrightnessValue.Text = Bvalue.ToString() + "%";
                                    BrightnessSliderValue = Bvalue;

                                }
                                if (nLogo != -1)
                                {
                                    settingsManager.SetDWordValue("Logo", nLogo);
                                }
                                // Assigned even when it is -1. Values other than 1 or 2 leave both
                                // startup buttons as they were.
                                StartupScreenMode = nLogo;
                                switch (StartupScreenMode)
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
                                // Timeout is stored only when a logo value was reported.
                                if (nLogo != -1)
                                {
                                    settingsManager.SetDWordValue("Timeout", nTimeout);
                                }
                                RotateDirValue = nDegree;
                                // 0 and 180 leave the angle buttons untouched, while 90 and 270
                                // check theirs. Any other angle, such as 45, checks the 90° button
                                // while RotateDirValue is set to 0.
                                switch (nDegree)
                                {
                                    case 0:
                                    case 180:
                                        break;
                                    case 90:
                                        if (radioDegree2.IsChecked != true)
                                            radioDegree2.IsChecked = true;
                                        break;
                                    case 270:
                                        if (radioDegree4.IsChecked != true)
                                            radioDegree4.IsChecked = true;
                                        break;
                                    default:
                                        if (radioDegree2.IsChecked != true)
                                            radioDegree2.IsChecked = true;
                                        RotateDirValue = 0;
                                        break;
                                }
                                SetBrightnessRotate();

                                settingsManager.SetDWordValue("Degree", nDegree);
                                settingsManager.SetDWordValue("Mode", nMode);
                                ModeSetting = nMode;
                                // The low four bits give the clock position. A mode word of 0x41
                                // gives 1 (position A) and 0x43 gives 3 (position C). Values 4 to
                                // 15 leave all four position buttons as they were.
                                HWTimePOS = nMode & 0x0f;
                                Console.WriteLine(string.Format("SELLANOR: Messenger_DataReceived() :Mode:{0} , TimePOS: {1}", ModeSetting, HWTimePOS));
                                switch (HWTimePOS)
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


                                // A missing serial number is saved and shown as "Unknown", and the
                                // same applies to each version part below.
                                string deviceSN = Fw_Info.SN ?? "Unknown";
                                settingsManager.SetStringValue("SN", deviceSN);
                                if (Fw_Info.Version != null)
                                {
                                    string app = Fw_Info.Version.App ?? "Unknown";
                                    string firmware = Fw_Info.Version.Firmware ?? "Unknown";
                                    string hardware = Fw_Info.Version.Hardware ?? "Unknown";

                                    // 存registry

                                    strFWVersion_AP = app.TrimStart('V');
                                    // strFWVersion_AP drops every leading V, so "V1.0.12" becomes
                                    // "1.0.12". The registry and the UI get the string exactly as
                                    // reported.
                                    settingsManager.SetStringValue("AP Version", app);
                                    settingsManager.SetStringValue("F/W Version", firmware);
                                    settingsManager.SetStringValue("H/W Version", hardware);

                                    // UI 顯示
                                    APVerText.Text = app;
                                    FWVerText.Text = firmware;
                                    HWVerText.Text = hardware;
                                    SNText.Text = deviceSN;

                                    // 在解析 JSON 后添加版本检查逻辑
                                    if (messenger != null && messenger.Status())
                                    {
                                        // App versions before V1.0.10 switch the messenger to its
                                        // old protocol. The flag is only touched while the
                                        // connection is running.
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
                                string attribute = Fw_Info.Attribute ?? "Unknown";
                            }
                        }
                        #endregion
                        break;
                    // Code 1102 turns real-time display off and back on with a 100 ms gap. That
                    // sleep runs on the UI thread and blocks it.
                    case 1102:
                        if (messenger != null)
                        {
                            if (messenger.Status())
                            {
                                lCurrentQueueSN = messenger.RealTimeDisplayMode(false);
                                Thread.Sleep(100);
                                lCurrentQueueSN = messenger.RealTimeDisplayMode(true);
                            }
                        }

                        break;

                    default:
                        break;
                }
            }));


        }

        public void Open_Warning_MessageBox()
        {
        }
        public void Close_Warning_MessageBox()
        {
        }
        /// <summary>
        /// One overlay, ViewWindow, hosts several panels, and i picks which one shows. 1 is
        /// brightness (with keyboard focus on the slider), 2 rotation, 3 waiting, 5 advanced and 6
        /// video cropping, while 4 hides the overlay. Any other value shows the overlay with every
        /// panel hidden.
        /// </summary>
        public void Open_Brightness_Rotation_Waiting(int i = 1)
        {
            // _Brightness和_Rotation必須啟動時，可操作  
            ViewWindow.Visibility = Visibility.Visible;

            _Brightness.Visibility = ((i == 1) ? Visibility.Visible : Visibility.Hidden); ;
            _Rotation.Visibility = ((i == 2) ? Visibility.Visible : Visibility.Hidden); ;
            _WaitingBox.Visibility = ((i == 3) ? Visibility.Visible : Visibility.Hidden); ;//Create waiting image file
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
            _Advance.Visibility = ((i == 5) ? Visibility.Visible : Visibility.Hidden); ;
            VideoCropping.Visibility = ((i == 6) ? Visibility.Visible : Visibility.Hidden); ;
        }
        public void Close_Brightness_Rotation()
        {
            // Collapsed rather than Hidden, so the overlay takes no layout space while closed.
            // Closing also re-sends the current brightness and angle to the created themes.
            ViewWindow.Visibility = Visibility.Collapsed;

            SetBrightnessRotate();
        }

        private void _BrightnessSlider_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            SetBrightness();
        }

        /// <summary>
        /// Reads brightness from the slider rather than from a device reply. It then pushes both
        /// values as strings to each created theme except controlValue.
        /// </summary>
        public void SetBrightnessRotate()
        {
            BrightnessSliderValue = (int)_BrightnessSlider.Value;

            // 亮度用 Messenger_DataReceived(1000, 0, strValue)，角度用 Messenger_DataReceived(2000, 0, strValue)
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
        /// Writes the value as given, so 55.5 is shown as "55.5%".
        /// </summary>
        public void SetValue_Brightness(double i)
        {
            _BrightnessSlider.Value = i;
            _BrightnessValue.Text = i.ToString() + "%";
        }

        /// <summary>
        /// i is 1-based: 1 checks the first child of StackPanel_Rotation. An i outside the child
        /// count throws ArgumentOutOfRangeException, and a child that is not a RadioButton makes
        /// the cast null, so the assignment throws NullReferenceException.
        /// </summary>
        public void SetValue_Rotation(int i)
        {
            (StackPanel_Rotation.Children[i - 1] as RadioButton).IsChecked = true;
        }

        private void Border_MouseDownSetBrightness(object sender, MouseButtonEventArgs e)
        {

        }
        /// <summary>
        /// Sends the angle and records it in RotateDirValue only while connected. If the messenger
        /// is not running, the button still changes but the stored angle does not.
        /// </summary>
        private void Rotation_RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            RadioButton _radioBtn = sender as RadioButton;
            if (_radioBtn == null) return;
            if (messenger != null)
            {
                if (messenger.Status())
                {
                    if (_radioBtn == radioDegree1)
                    {
                        lCurrentQueueSN = messenger.SendDirection(RotateDir.DirNormal);
                        RotateDirValue = 0;
                    }
                    else if (_radioBtn == radioDegree2)
                    {
                        lCurrentQueueSN = messenger.SendDirection(RotateDir.Dir90Deg);
                        RotateDirValue = 90;
                    }
                    else if (_radioBtn == radioDegree3)
                    {
                        lCurrentQueueSN = messenger.SendDirection(RotateDir.Dir180Deg);
                        RotateDirValue = 180;
                    }
                    else if (_radioBtn == radioDegree4)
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

        // Brightness 的防抖
        private void InitBrightnessTimer()
        {
            // The tick stops the timer first, which makes it one-shot, then applies whatever value
            // is pending at that moment.
            _brightnessApplyTimer = new DispatcherTimer
            {
                Interval = System.TimeSpan.FromMilliseconds(200)
            };

            _brightnessApplyTimer.Tick += (s, e) =>
            {
                _brightnessApplyTimer.Stop();
                ApplyBrightness(_pendingBrightness);
            };
        }
        /// <summary>
        /// Each keyboard or click change restarts the 200 ms countdown, so a burst is sent once.
        /// Arrow presses taking 50 to 51, 52 and 53 within 200 ms send only 53. During a drag the
        /// value is only recorded, and the mouse-up handler sends it.
        /// </summary>
        private void _BrightnessSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!_brightnessUiReady)
                return;
            int value = (int)e.NewValue;

            // The label shows a space before the percent sign here; the send paths rewrite it
            // without the space.
            _BrightnessValue.Text = $"{value} %";
            _pendingBrightness = value;

            // ⭐ 非拖曳狀態（例如 arrow keys、滑鼠快速點擊）
            if (!_isDraggingBrightness)
            {
                _brightnessApplyTimer.Stop();
                _brightnessApplyTimer.Start();  // 啟動防抖計時器
            }
        }
        private void _BrightnessSlider_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _isDraggingBrightness = true;       // 開始拖曳
            _brightnessApplyTimer.Stop();        // ⭐ 拖曳期間不要套用，不重置值
        }
        private void _BrightnessSlider_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            _isDraggingBrightness = false;       // 拖曳結束
            ApplyBrightness(_pendingBrightness); // ⭐ 拖曳結束 → 立即套用
        }

        /// <summary>
        /// Skips the -1 sentinel and repeats of the last sent value; releasing the mouse on the
        /// same 53 the timer already sent does nothing. The value is recorded before sending, so a
        /// call made while disconnected still counts as applied.
        /// </summary>
        private void ApplyBrightness(int value)
        {
            if (value < 0)
                return;

            if (value == _lastAppliedBrightness)
                return;

            _lastAppliedBrightness = value;

            // 真正的執行
            SetLcdBrightness(value);
        }
        private void _BrightnessSlider_PreviewKeyDown(object sender, KeyEventArgs e)
        {
        }

        /// <summary>
        /// The label is updated only when a send is actually attempted.
        /// </summary>
        private void SetLcdBrightness(int value)
        {
            if (messenger != null)
            {
                if (messenger.Status())
                {
                    lCurrentQueueSN = messenger.SendBrightness(value);
                    _BrightnessValue.Text = value.ToString() + "%";
                }
            }
        }
        private void Thumb_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            SetBrightness();
        }
        /// <summary>
        /// Sends the slider's value straight away. It bypasses ApplyBrightness's duplicate check
        /// and leaves _lastAppliedBrightness untouched. Both thumb drag completion and
        /// _BrightnessSlider_DragCompleted call it.
        /// </summary>
        private void SetBrightness()
        {
            int nBright = (int)_BrightnessSlider.Value;
            if (messenger != null)
            {
                if (messenger.Status())
                {
                    lCurrentQueueSN = messenger.SendBrightness(nBright);
                    _BrightnessValue.Text = nBright.ToString() + "%";
                }
            }
        }
        /// <summary>
        /// 255 means reuse the stored position. A non-zero position is preceded by preset 0, so 255
        /// with HWTimePOS 2 sends 0 and then 2, while 0 sends a single 0.
        /// </summary>
        public void ResetClockPosition(int TimePOS)
        {
            if (TimePOS == 255) TimePOS = HWTimePOS;
            if (TimePOS != 0)
            {
                lCurrentQueueSN = messenger.SendPresetThemeId(0);
            }
            lCurrentQueueSN = messenger.SendPresetThemeId(TimePOS);
            Console.WriteLine(String.Format("{0}: ChioneLCD5: ResetClockPosition {1}", OEMManager.Current.APP_NAME, TimePOS));
        }
        /// <summary>
        /// For positions A to C, the old preset is cleared with 0 before the new one is sent; OFF
        /// sends 0 once. The mode word keeps the upper bits of the last reported ModeSetting: with
        /// 0x41 and position B, 0x40 | 2 gives 0x42. ModeSetting itself is not updated, so later
        /// choices still start from the reported word.
        /// </summary>
        private void HWTime_RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            int mMode = 0;
            RadioButton _radioBtn = sender as RadioButton;
            if (_radioBtn == null) return;
            if (messenger != null)
            {
                if (messenger.Status())
                {
                    if (_radioBtn == HWTimePosA)
                    {
                        HWTimePOS = 1;
                        mMode = (ModeSetting & 0xFFF0) | HWTimePOS;
                        lCurrentQueueSN = messenger.SendPresetThemeId(0);
                        lCurrentQueueSN = messenger.SendPresetThemeId(HWTimePOS);//Time_xposition	0:off	1:pos_A	2:pos_B	3:pos_C
                        lCurrentQueueSN = messenger.SendMode(mMode);//sendMode( 0041)...Bit0:1(控制器狀態);Bit4~7

                    }
                    else if (_radioBtn == HWTimePosB)
                    {
                        HWTimePOS = 2;
                        mMode = (ModeSetting & 0xFFF0) | HWTimePOS;
                        lCurrentQueueSN = messenger.SendPresetThemeId(0);
                        lCurrentQueueSN = messenger.SendPresetThemeId(HWTimePOS);//Time_xposition	0:off	1:pos_A	2:pos_B	3:pos_C
                        lCurrentQueueSN = messenger.SendMode(mMode);//sendMode( 0041)...Bit0:1(控制器狀態);Bit4~7

                    }
                    else if (_radioBtn == HWTimePosC)
                    {
                        HWTimePOS = 3;
                        mMode = (ModeSetting & 0xFFF0) | HWTimePOS;
                        lCurrentQueueSN = messenger.SendPresetThemeId(0);
                        lCurrentQueueSN = messenger.SendPresetThemeId(HWTimePOS);//Time_xposition	0:off	1:pos_A	2:pos_B	3:pos_C
                        lCurrentQueueSN = messenger.SendMode(mMode);//sendMode( 0041)...Bit0:1(控制器狀態);Bit4~7

                    }
                    else if (_radioBtn == HWTimePosOFF)
                    {
                        HWTimePOS = 0;
                        mMode = (ModeSetting & 0xFFF0) | HWTimePOS;
                        lCurrentQueueSN = messenger.SendPresetThemeId(HWTimePOS);//Time_xposition	0:off	1:pos_A	2:pos_B	3:pos_C
                        lCurrentQueueSN = messenger.SendMode(mMode);//sendMode( 0041)...Bit0:1(控制器狀態);Bit4~7

                    }
                }
            }
        }

        /// <summary>
        /// 1 selects the default logo and 2 the custom one. Nothing is sent or recorded while
        /// disconnected.
        /// </summary>
        private void StartupScreen_RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            RadioButton _radioBtn = sender as RadioButton;
            if (_radioBtn == null) return;
            if (messenger != null)
            {
                if (messenger.Status())
                {
                    if (_radioBtn == StartupScreen_Default)
                    {
                        StartupScreenMode = 1;
                        lCurrentQueueSN = messenger.SendStartupLogo(1);
                    }
                    else if (_radioBtn == StartupScreen_Custom)
                    {
                        StartupScreenMode = 2;
                        lCurrentQueueSN = messenger.SendStartupLogo(2);
                    }
                }
            }
        }
        // Reboot, switch to UI without clock
        private void Border_MouseDownSetReboot(object sender, MouseButtonEventArgs e)
        {
            if (messenger != null)
            {
                if (messenger.Status())
                {
                    // The clock position is reset to off and its button checked before the reboot
                    // command is queued.
                    HWTimePOS = 0;
                    HWTimePosOFF.IsChecked = true;
                    lCurrentQueueSN = messenger.SendReboot(true);
                }
            }
        }

        /// <summary>
        /// Factory reset, which runs only while connected. It deletes the theme subkeys and Main
        /// before their parent key, deletes the data theme file, and clears the clock position.
        /// Then it asks the device to recover and restarts on theme 1, saved as the start theme.
        /// </summary>
        private void Button_SetLoadDefault(object sender, RoutedEventArgs e)
        {
            if (messenger != null)
            {
                if (messenger.Status())
                {
                    if (settingsManagerMain != null)
                    {
                        settingsManagerMain.DeleteRegistryKey(@"Software\" + OEMManager.Current.APP_NAME + @"\" + strUSB_pid + "_LCD_Display\\AlbumTheme");
                        settingsManagerMain.DeleteRegistryKey(@"Software\" + OEMManager.Current.APP_NAME + @"\" + strUSB_pid + "_LCD_Display\\CalendarTheme");
                        settingsManagerMain.DeleteRegistryKey(@"Software\" + OEMManager.Current.APP_NAME + @"\" + strUSB_pid + "_LCD_Display\\ClockTheme");
                        settingsManagerMain.DeleteRegistryKey(@"Software\" + OEMManager.Current.APP_NAME + @"\" + strUSB_pid + "_LCD_Display\\MemoTheme");

                        settingsManagerMain.DeleteRegistryKey(@"Software\" + OEMManager.Current.APP_NAME + @"\" + strUSB_pid + "_LCD_Display\\Main");
                        settingsManagerMain.DeleteRegistryKey(@"Software\" + OEMManager.Current.APP_NAME + @"\" + strUSB_pid + "_LCD_Display");
                    }

                    // Same path as UsrFile.
                    string configPath_Full = Path.Combine(AppLocalPaths.ConfigFolder, strUSB_pid + "_DataTheme.zus");
                    if (File.Exists(configPath_Full))
                    {
                        File.Delete(configPath_Full);
                    }

                    HWTimePOS = 0;
                    HWTimePosOFF.IsChecked = true;
                    // Recovery is requested only after the local settings are gone; theme 1 is
                    // then shown and saved.
                    lCurrentQueueSN = messenger.SendRecovery();
                    nCurrentStartTheme = THEME_ID01;
                    SwitchTheme(nCurrentStartTheme, true);
                }
            }

        }

        /// <summary>
        /// Same reset as Button_SetLoadDefault, reached from a mouse press on a border instead of a
        /// button click.
        /// </summary>
        private void Border_MouseDownSetLoadDefault(object sender, MouseButtonEventArgs e)
        {
            if (messenger != null)
            {
                if (messenger.Status())
                {
                    if (settingsManagerMain != null)
                    {
                        settingsManagerMain.DeleteRegistryKey(@"Software\" + OEMManager.Current.APP_NAME + @"\" + strUSB_pid + "_LCD_Display\\AlbumTheme");
                        settingsManagerMain.DeleteRegistryKey(@"Software\" + OEMManager.Current.APP_NAME + @"\" + strUSB_pid + "_LCD_Display\\CalendarTheme");
                        settingsManagerMain.DeleteRegistryKey(@"Software\" + OEMManager.Current.APP_NAME + @"\" + strUSB_pid + "_LCD_Display\\ClockTheme");
                        settingsManagerMain.DeleteRegistryKey(@"Software\" + OEMManager.Current.APP_NAME + @"\" + strUSB_pid + "_LCD_Display\\MemoTheme");

                        settingsManagerMain.DeleteRegistryKey(@"Software\" + OEMManager.Current.APP_NAME + @"\" + strUSB_pid + "_LCD_Display\\Main");
                        settingsManagerMain.DeleteRegistryKey(@"Software\" + OEMManager.Current.APP_NAME + @"\" + strUSB_pid + "_LCD_Display");
                    }
                    string configPath_Full = Path.Combine(AppLocalPaths.ConfigFolder, strUSB_pid + "_DataTheme.zus");
                    if (File.Exists(configPath_Full))
                    {
                        File.Delete(configPath_Full);
                    }

                    HWTimePOS = 0;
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
        /// <summary>
        /// Ensures the folder exists, then lists the top-level .mp4 files and makes sure each has a
        /// cache entry keyed by full path. Entries not yet loaded get the placeholder frame from
        /// the app's pack resources, so no video file is opened here. The time for each item and
        /// for the whole pass is logged.
        /// </summary>
        private void StartCreateEmptyVideoThumbnailList(string folderPath, ObservableCollection<VideoData> videoCollection, Dictionary<string, VideoData> videoCache)
        {
            Stopwatch totalStopwatch = Stopwatch.StartNew();
            GACommonMedia.EnsureDirectoryExists(folderPath);
            var videoFiles = Directory.EnumerateFiles(folderPath, "*.mp4", SearchOption.TopDirectoryOnly).ToList();
            Console.WriteLine(String.Format("ChioneLCD4Main: StartCreateEmptyVideoThumbnailList() :Find:{0} : count: {1}", folderPath, videoFiles.Count));
            int total = videoFiles.Count;
            int index = 1;
            foreach (var file in videoFiles)
            {
                var itemStopwatch = Stopwatch.StartNew();
                // An existing entry, loaded or not, is reused rather than replaced.
                if (!videoCache.TryGetValue(file, out var videoCacheItem))
                {
                    videoCacheItem = new VideoData { VideoPath = file, IsDataLoaded = false };
                    videoCache[file] = videoCacheItem;
                }

                if (!videoCache[file].IsDataLoaded)
                {
                    // The Image element only holds the decoded placeholder; its source is what
                    // gets stored as the thumbnail.
                    Image fileThumb = new Image();
                    fileThumb.Source = (ImageSource)new BitmapImage(new Uri("pack://application:,,,/Img/Common/VDO_placeholder.png"));
                    videoCache[file].Thumbnail = fileThumb.Source as BitmapSource;
                }
                itemStopwatch.Stop();
                Console.WriteLine(String.Format("ChioneLCD4Main:StartCreateEmptyVideoThumbnailList({0}/{1}) Execution time: {2} Milliseconds",
                    index,
                    total,
                    itemStopwatch.ElapsedMilliseconds));
                index++;
            }
            totalStopwatch.Stop();
            Console.WriteLine(String.Format("ChioneLCD4Main:StartCreateEmptyVideoThumbnailList({0}) Total execution time: {1} Milliseconds",
                total, totalStopwatch.ElapsedMilliseconds));
        }

        /// <summary>
        /// Same pattern for png, jpg, jpeg and bmp files, searched one pattern at a time and joined
        /// in that order. Unlike the video list, each entry not yet loaded is decoded to an
        /// 80-pixel thumbnail here, so the pass grows with the number and size of the images.
        /// </summary>
        private void StartCreateEmptyImageThumbnailList(string folderPath, ObservableCollection<ImageData> imageCollection, Dictionary<string, ImageData> imageCache)
        {
            Stopwatch totalStopwatch = Stopwatch.StartNew();

            GACommonMedia.EnsureDirectoryExists(folderPath);
            var imageFiles = new[] { "*.png", "*.jpg", "*.jpeg", "*.bmp" }
               .SelectMany(ext => Directory.EnumerateFiles(folderPath, ext, SearchOption.TopDirectoryOnly))
               .ToList();
            Console.WriteLine(String.Format("ChioneLCD4Main:StartCreateEmptyImageThumbnailList(): Find:{0} : count: {1}", folderPath, imageFiles.Count));
            int total = imageFiles.Count;
            int index = 1;
            foreach (var file in imageFiles)
            {
                var itemStopwatch = Stopwatch.StartNew();
                if (!imageCache.TryGetValue(file, out var imageCacheItem))
                {
                    imageCacheItem = new ImageData { ImagePath = file, IsDataLoaded = false };
                    imageCache[file] = imageCacheItem;
                }

                if (!imageCache[file].IsDataLoaded)
                {
                    // A failed load leaves IsDataLoaded false, so the next pass tries the file
                    // again.
                    LoadImageFile(file, imageCache[file], 80);
                }
                itemStopwatch.Stop();
                Console.WriteLine(String.Format("ChioneLCD4Main:StartCreateEmptyImageThumbnailList({0}/{1}) Execution time: {2} Milliseconds", index, total, itemStopwatch.ElapsedMilliseconds));
                index++;
            }

            totalStopwatch.Stop();
            Console.WriteLine(String.Format("ChioneLCD4Main:StartCreateEmptyImageThumbnailList({0}) Total execution time: {1} Milliseconds",
                total, totalStopwatch.ElapsedMilliseconds));
        }

        // 不使用DecodePixelWidth/DecodePixelHeight先讀檔, 剩餘置換使用TransformedBitmap
        private void LoadImageFile2(string filePath, ImageData imageCacheItem, int maxDimension = 80)
        {
            // Decodes the full image once and keeps it when it already fits within maxDimension. A
            // 60x40 image with a limit of 80 gives a scale of min(1.33, 2) = 1.33 and is kept as
            // 60x40. Larger images are wrapped in a TransformedBitmap built from scale instead of
            // being decoded smaller. A failure stores a frozen FAIL placeholder without marking
            // the entry loaded.
            try
            {
                // 创建并缓存原始图片源（未指定解码尺寸）
                BitmapImage originalImage = new BitmapImage();
                originalImage.BeginInit();
                originalImage.UriSource = new Uri(filePath);
                originalImage.CacheOption = BitmapCacheOption.OnLoad;
                originalImage.EndInit();

                // 获取原始尺寸
                int originalWidth = originalImage.PixelWidth;
                int originalHeight = originalImage.PixelHeight;

                // 计算缩放比例（仅需1:1或缩小）
                double scale = Math.Min((double)maxDimension / originalWidth,
                                      (double)maxDimension / originalHeight);

                // 如果无需缩放（小图或1:1），直接使用原图
                if (scale >= 1.0)
                {
                    // Frozen only in this branch; the TransformedBitmap branch is stored unfrozen.
                    originalImage.Freeze();
                    imageCacheItem.Thumbnail = originalImage;
                    imageCacheItem.Dimensions=(originalWidth, originalHeight);
                }
                else
                {
                    // 使用TransformedBitmap进行缩放（不修改原图DecodePixel参数）
                    TransformedBitmap scaledImage = new TransformedBitmap(
                        originalImage,
                        new ScaleTransform(scale * 100, scale * 100));

                    imageCacheItem.Thumbnail = scaledImage;
                    imageCacheItem.Dimensions= (scaledImage.PixelWidth, scaledImage.PixelHeight);
                }
                // Marked loaded in both branches.
                imageCacheItem.IsDataLoaded = true;
                Console.WriteLine(String.Format("ChioneLCD4Main:LoadImageFile({0}) : Success to get image data ({1}x{2})",
                        filePath, imageCacheItem.Dimensions.Item1, imageCacheItem.Dimensions.Item2));

            }
            catch (Exception ex)
            {
                Console.WriteLine("ChioneLCD4Main:LoadImageFile(" + filePath + ") : Failed to load image: " + ex.Message);
                BitmapImage fallback = new BitmapImage();
                fallback.BeginInit();
                fallback.UriSource = new Uri("pack://application:,,,/Img/Common/FAIL_placeholder.png");
                fallback.CacheOption = BitmapCacheOption.OnLoad;
                fallback.EndInit();
                fallback.Freeze();
                imageCacheItem.Thumbnail = fallback;
            }
        }

        // 使用DecodePixelWidth/DecodePixelHeight先讀檔, 簡單方便
        private void LoadImageFile(string filePath, ImageData imageCacheItem, int maxDimension = 80)
        {
            // Decodes twice: first in full to read the pixel size, then at the target size,
            // keeping the aspect ratio. For 1600x1200 with a limit of 80, the scale is min(0.05,
            // 0.0667) = 0.05, so it decodes at 80x60. A 40x30 image gives a scale of 2 and is also
            // decoded at 80x60.
            try
            {
                // 1. 先读取原始图片（获取尺寸）
                BitmapImage metadata = new BitmapImage();
                metadata.BeginInit();
                metadata.UriSource = new Uri(filePath);
                metadata.CacheOption = BitmapCacheOption.OnLoad;
                metadata.EndInit();
                int originalWidth = metadata.PixelWidth;
                int originalHeight = metadata.PixelHeight;

                // 2. 计算缩放比例
                double scale = Math.Min(
                    (double)maxDimension / originalWidth,
                    (double)maxDimension / originalHeight);

                // 3. 根据比例决定读取方式
                metadata = new BitmapImage();
                metadata.BeginInit();
                metadata.UriSource = new Uri(filePath);
                metadata.CacheOption = BitmapCacheOption.OnLoad;
                // The int casts truncate: 1000x333 with a limit of 80 gives a scale of 0.08 and
                // decodes at 80x26, since 26.64 is cut to 26.
                metadata.DecodePixelWidth = (int)(originalWidth * scale);  // 直接解码目标尺寸
                metadata.DecodePixelHeight = (int)(originalHeight * scale);
                metadata.EndInit();

                // Frozen so the bitmap can be read from threads other than the one that decoded
                // it.
                metadata.Freeze(); // 冻结为UI资源

                // 4. 更新UI
                int actualWidth = metadata.PixelWidth;
                int actualHeight = metadata.PixelHeight;

                imageCacheItem.Thumbnail = metadata;
                imageCacheItem.Dimensions=(actualWidth, actualHeight);
                imageCacheItem.IsDataLoaded = true;

                Console.WriteLine($"ChioneLCD4Main:LoadImageFile({filePath}) : Success to get image data({actualWidth}x{actualHeight})");
            }
            catch (Exception ex)
            {
                Console.WriteLine("ChioneLCD4Main:LoadImageFile(" + filePath + ") : Failed to load image: " + ex.Message);
                // The placeholder is created on the UI thread through a blocking Invoke, and is
                // neither frozen nor marked loaded.
                Dispatcher.Invoke(() =>
                {
                    BitmapImage fallback = new BitmapImage();
                    fallback.BeginInit();
                    fallback.UriSource = new Uri("pack://application:,,,/Img/Common/FAIL_placeholder.png");
                    fallback.EndInit();
                    imageCacheItem.Thumbnail = fallback;
                });
            }
        }

        // 電源狀態通知處理
        public int DeviceNotifyCallback(IntPtr context, int type, IntPtr setting)
        {
            // Handles the power event on the UI thread through a blocking Invoke and returns 0
            // once it finishes. Resume-automatic reconnects, lets the instance for themes 1 to 7
            // restore itself, and then sends resume. Suspend sends suspend and OSD off, stops
            // every theme, repeats those two commands, then waits 100 ms and stops the messenger.
            // Other codes are only logged.
            Dispatcher.Invoke(new Action(() =>
            {
                switch (type)
                {
                    case PBT_APMPOWERSTATUSCHANGE:
                        GACommanFun.AppendLogWithTimestamp("DeviceNotifyCallback:Power status has changed.");
                        break;
                    case PBT_APMRESUMEAUTOMATIC:
                        GACommanFun.AppendLogWithTimestamp("DeviceNotifyCallback:Operation is resuming automatically from a low-power state.");
                        // With a messenger kept from suspend, startConnect restarts that same
                        // object rather than building a new one.
                        startConnect();
                        if (messenger != null)
                        {
                            if (messenger.Status())
                            {
                                // Only the running theme is told about the resume; IDs 8 to 11
                                // have no restore step here.
                                switch (nCurrentStartTheme)
                                {
                                    case THEME_ID01:
                                    case THEME_ID02:
                                    case THEME_ID03:
                                        if (DataThemeA != null) DataThemeA.ReturnFromAPM_RESUMEAUTOMATIC(messenger, nCurrentStartTheme);
                                        break;
                                    case THEME_ID04:
                                        if (clockValue != null) clockValue.ReturnFromAPM_RESUMEAUTOMATIC(messenger);
                                        break;
                                    case THEME_ID05:
                                        if (calendarValue != null) calendarValue.ReturnFromAPM_RESUMEAUTOMATIC(messenger);
                                        break;
                                    case THEME_ID06:
                                        if (albumValue != null) albumValue.ReturnFromAPM_RESUMEAUTOMATIC(messenger);
                                        break;
                                    case THEME_ID07:
                                        if (memoValue != null) memoValue.ReturnFromAPM_RESUMEAUTOMATIC(messenger);
                                        break;
                                }
                                lCurrentQueueSN = messenger.SendPowerState(PowerState.pw_resume);
                            }
                        }
                        break;
                    case PBT_APMRESUMESUSPEND:
                        GACommanFun.AppendLogWithTimestamp("DeviceNotifyCallback:Operation is resuming from a low-power state.");
                        break;
                    case PBT_APMSUSPEND:
                        GACommanFun.AppendLogWithTimestamp("DeviceNotifyCallback:System is suspending operation.");
                        if (messenger != null)
                        {
                            if (messenger.Status())
                            {
                                lCurrentQueueSN = messenger.SendPowerState(PowerState.pw_suspend, true);//要等圖片送出
                                lCurrentQueueSN = messenger.SendOSDState(false);
                            }
                        }
                        StopAllTheme(nCurrentStartTheme);     //開machine previous mode前, 要結掉特效
                        if (messenger != null)
                        {
                            if (messenger.Status())
                            {
                                lCurrentQueueSN = messenger.SendPowerState(PowerState.pw_suspend, true);//要等圖片送出
                                lCurrentQueueSN = messenger.SendOSDState(false);
                                GACommanFun.AppendLogWithTimestamp("All transfers have been stopped. Keeping SerialPort open.");
                            }
                        }
                        if (messenger != null)
                        {
                            Thread.Sleep(100);

                            // SafeStop with 101 stops the link but keeps the messenger object, so
                            // the resume path's startConnect takes its existing-messenger branch.
                            messenger.SafeStop(101);
                            GACommanFun.AppendLogWithTimestamp("All transfers have been stopped and  SerialPort close.");
                        }
                        break;
                    case PBT_POWERSETTINGCHANGE:
                        GACommanFun.AppendLogWithTimestamp("DeviceNotifyCallback:A power setting change event has been received.");
                        break;
                    default:
                        GACommanFun.AppendLogWithTimestamp("DeviceNotifyCallback:Unknown power status change.");
                        break;
                }
            }));            
            return 0;
        }

        /// <summary>
        /// On logoff or shutdown, a running connection is sent suspend with the wait flag set, then
        /// OSD off. The messenger is left open and the themes are not stopped.
        /// </summary>
        public void OnSessionEnding(object sender, Microsoft.Win32.SessionEndingEventArgs e)
        {
            Console.WriteLine(OEMManager.Current.APP_NAME + ": The system is shutting down or logging off. Reason:" + e.Reason.ToString());
            GACommanFun.AppendLogWithTimestamp($"The system is shutting down or logging off. Reason: {e.Reason}");
            if (messenger != null)
            {
                if (messenger.Status())
                {
                    lCurrentQueueSN = messenger.SendPowerState(PowerState.pw_suspend, true);//要等圖片送出
                    lCurrentQueueSN = messenger.SendOSDState(false);
                }
            }
        }
        /// <summary>
        /// Sends the same two commands again once the session has ended, provided the messenger
        /// still reports it is running.
        /// </summary>
        public void OnSessionEnded(object sender, Microsoft.Win32.SessionEndedEventArgs e)
        {
            Console.WriteLine(OEMManager.Current.APP_NAME + ": The system has been shut down or logged off. Reason:" + e.Reason.ToString());
            GACommanFun.AppendLogWithTimestamp($"The system has been shut down or logged off. Reason: {e.Reason}");
            if (messenger != null)
            {
                if (messenger.Status())
                {
                    lCurrentQueueSN = messenger.SendPowerState(PowerState.pw_suspend, true);//要等圖片送出
                    lCurrentQueueSN = messenger.SendOSDState(false);
                }
            }
        }
    }
}
