/*
 * Drives the control page for one USB-attached LCD with a fixed vendor and product ID. It connects
 * through a matching virtual COM port or, if none is found, through HID, and passes one shared
 * SerialMessenger to theme views that it creates lazily and swaps into contentControl.
 * Construction runs a fixed order: scan the media folders into thumbnail caches, read registry
 * settings, build the theme buttons, connect, then start the last theme. Device replies reach
 * Messenger_DataReceived, which forwards them to every created theme and applies reported
 * brightness, rotation, clock position, logo and versions on the UI thread, mirroring them into
 * the registry. Slider and radio-button actions send commands back, and power and session events
 * suspend or resume the device.
 */
#nullable disable

using GallaRo;
using DalsaVio;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using SELLANOR.Themes;
using static GarraDor.GACommonMedia;
using SELLANOR.Common;
using MyClassLibrary.LCD;

namespace SELLANOR.Page.MainLCDDisplay
{
    /// <summary>
    /// ChioneLCD5Main.xaml 的互動邏輯
    /// </summary>
    public partial class ChioneLCD5Main : UserControl
    {
        // 共用 vid/pid 的值
        static private string strUSB_vid = "1B80";
        /// <summary>
        /// The product ID text also names the registry key, the user data file and the resolution
        /// folder, so changing it moves every stored setting for this page.
        /// </summary>
        static private string strUSB_pid = "B54C";
        // 將 vid/pid 轉成 int
        static private int hexUSB_vid = Convert.ToInt32(strUSB_vid, 16);
        /// <summary>
        /// Static initializers run in textual order, so these conversions see the strings above;
        /// base 16 parses the hex text into the integers that HidTransport takes.
        /// </summary>
        static private int hexUSB_pid = Convert.ToInt32(strUSB_pid, 16);
        /// <summary>
        /// Looked up once per process from the product ID; the two media paths below are built from
        /// it, so it must stay declared above them.
        /// </summary>
        static private string resolution = DeviceResolutionMap.GetResolutionByPid(strUSB_pid);
        /// <summary>
        /// Full folder paths that the cache scan in OnDeviceConnectedSync also builds, here fixed
        /// at type load from the static product ID.
        /// </summary>
        static private string _VideoPath_now = Path.Combine(AppLocalPaths.ResourceFolder, resolution, "video");
        static private string _ImagePath_now = Path.Combine(AppLocalPaths.ResourceFolder, resolution, "image");
        /// <summary>
        /// Passed unchanged to every theme view constructor together with the device mode and
        /// product ID.
        /// </summary>
        private int nCurrentDeviceType = 5;
        private int nCurrentDeviceMode = 0;
        /// <summary>
        /// ID of the theme on screen; LoadSettings reads it from the registry, the demo tick
        /// advances it and SwitchTheme overwrites it on every switch.
        /// </summary>
        private int nCurrentStartTheme = 1;
        /// <summary>
        /// settingsManagerMain opens the per-device root key and is used to delete the theme
        /// subkeys on reset; settingsManager opens its Main subkey and holds all values read and
        /// written here.
        /// </summary>
        private GACommonRegSettingsManager settingsManagerMain = null;
        private GACommonRegSettingsManager settingsManager = null;
        private DeviceNotificationListener deviceNotificationListener = null;
        /// <summary>
        /// Counts consecutive read-failure replies (codes 102 to 104); codes 100 and 201 reset it,
        /// and past 36 the messenger is stopped.
        /// </summary>
        private int nTryCount = 0;
        /// <summary>
        /// Firmware app version with any leading 'V' stripped, for example "V1.0.10" becomes
        /// "1.0.10"; empty until a version reply arrives.
        /// </summary>
        public string strFWVersion_AP = "";
        private bool bFirstRun = true;
        private Main window = null;
        /// <summary>
        /// Holds the queue serial returned by the most recent send call; each send overwrites it.
        /// </summary>
        private long lCurrentQueueSN = 0;
        private long lProcessQueueSN = 0;
        private int nDemoMode = 0;
        /// <summary>
        /// The caches are keyed by full file path, so a file found again by a later scan keeps its
        /// existing entry and loaded state.
        /// </summary>
        public Dictionary<string, VideoData> _LcdUIVideoCache = new Dictionary<string, VideoData>();
        public ObservableCollection<VideoData> _LcdUIVideoCollection = new ObservableCollection<VideoData>();
        public Dictionary<string, ImageData> _LcdUIImageCache = new Dictionary<string, ImageData>();
        public ObservableCollection<ImageData> _LcdUIImageCollection = new ObservableCollection<ImageData>();
        public string Appl = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
        /// <summary>
        /// Binary file holding per-section user data for the data-stream themes; FileRead loads it
        /// and the reset handlers delete it.
        /// </summary>
        private string UsrFile = Path.Combine(AppLocalPaths.ConfigFolder, $"{strUSB_pid}_DataTheme.zus");
        /// <summary>
        /// Default background for each of the four sections; the constructor replaces all four only
        /// when UsrFile deserializes.
        /// </summary>
        private string UsrBackPath_S1 = System.IO.Path.Combine(_ImagePath_now, "Default_wallpaper01.jpg");
        private string UsrBackPath_S2 = System.IO.Path.Combine(_ImagePath_now, "Default_wallpaper01.jpg");
        private string UsrBackPath_S3 = System.IO.Path.Combine(_ImagePath_now, "Default_wallpaper01.jpg");
        private string UsrBackPath_S4 = System.IO.Path.Combine(_ImagePath_now, "Default_wallpaper01.jpg");
        /// <summary>
        /// Demo-mode timers: the first advances the theme, the second restarts the first after a
        /// period with no mouse clicks.
        /// </summary>
        private DispatcherTimer themeSwitchTimer;
        private DispatcherTimer inactivityTimer;

        /// <summary>
        /// Number of theme buttons LoadDisplayTheme builds; LoadSettings raises any stored value
        /// below 7 to 7.
        /// </summary>
        private int nTotalTheme = 7; // 預設啟用 7（簡報+時鐘+月曆+相簿+需簿） 
        private int SwitchPeriodMinutes = 0;  // 切換時間(分鐘)
        private int InactivityPeriodMinutes = 10;   // 無使用操作時間(分鐘)
        /// <summary>
        /// The demo tick wraps to theme 1 after this ID.
        /// </summary>
        private int themeCount = 8; // 所有主題數量

        private int SwitchDemoCount = 0;

        /// <summary>
        /// The value 0xFF00 turns on logging of every raw device reply.
        /// </summary>
        private int DebugMode = 0;
        private bool bDeviceConnected = false;
        private SerialMessenger messenger;

        MemoStreamTheme memoValue = null;
        CalendarStreamTheme calendarValue = null;
        ClockStreamTheme clockValue = null;
        AlbumStreamTheme albumValue = null;
        AdvSetupTheme controlValue = null;
        WebCamTheme webcamValue = null;
        WeatherTheme weatherValue = null;
        RSSTheme rssValue = null;
        DataStreamTheme2 DataThemeA = null;
        // 主題ID
        public const int THEME_ID01 = 1; // 兩區塊
        public const int THEME_ID02 = 2; // 三區塊
        public const int THEME_ID03 = 3; // 四區塊
        public const int THEME_ID04 = 4; // 時鐘
        public const int THEME_ID05 = 5; // 月曆
        public const int THEME_ID06 = 6; // 相簿
        public const int THEME_ID07 = 7; // 備忘錄
        public const int THEME_ID08 = 8; // Weather
        public const int THEME_ID09 = 9; // RSS
        public const int THEME_ID10 = 10; // Advanced
        public const int THEME_ID11 = 11; // WebCam

        private int BrightnessSliderValue = 0;
        private int RotateDirValue = 0;
        private bool _isDraggingBrightness = false;
        /// <summary>
        /// Debounce timer for brightness writes; created in MainWindow_Loaded, so it is null until
        /// the control has loaded.
        /// </summary>
        private DispatcherTimer _brightnessApplyTimer;
        private bool _brightnessUiReady = false;
        /// <summary>
        /// -1 means nothing pending or nothing applied yet; ApplyBrightness ignores negative values
        /// and skips a value equal to the last one applied.
        /// </summary>
        private int _pendingBrightness = -1;       // 最新待套用值
        private int _lastAppliedBrightness = -1;   // 已套用最後值（避免重複）

        /// <summary>
        /// Low four bits of the device mode: 0 turns the hardware clock off, 1 to 3 select the
        /// three positions bound to HWTimePosA to HWTimePosC.
        /// </summary>
        private int HWTimePOS = 0;
        private int ModeSetting = 0;
        /// <summary>
        /// 1 selects the default startup logo and 2 the custom one, matching SendStartupLogo's
        /// argument.
        /// </summary>
        private int StartupScreenMode = 1;


        /// <summary>
        /// Windows power-broadcast event types as passed to DeviceNotifyCallback: status change,
        /// automatic resume, resume from suspend, suspend and power-setting change.
        /// </summary>
        private const int PBT_APMPOWERSTATUSCHANGE = 10;
        private const int PBT_APMRESUMEAUTOMATIC = 18;
        private const int PBT_APMRESUMESUSPEND = 7;
        private const int PBT_APMSUSPEND = 4;
        private const int PBT_POWERSETTINGCHANGE = 32787;
        private int PowerStatus = 0;
        private volatile bool _isReconnecting;

        /// <summary>
        /// 顯示主題初始化
        /// </summary>
        public ChioneLCD5Main(SerialMessenger _messenger, Window win)
        {
            // Must run first, because every later step touches named controls such as
            // displayThemePanel, contentControl and the brightness slider.
            InitializeComponent();

            // 存到 Application.Current.Properties
            Application.Current.Properties["ChioneLCD5Main"] = this;

            // Builds the video and image thumbnail caches before any theme is created.
            OnDeviceConnectedSync(strUSB_pid);
            // Direct cast, so passing a Window that is not Main throws InvalidCastException.
            window = (Main)win;
            this.Loaded += MainWindow_Loaded;
            // Creates the settings managers, the theme buttons and the connection, then starts the
            // saved theme; the SwitchPeriod read below depends on settingsManager being set here.
            LoadFirst();

            if (settingsManager != null)
            {
                // A missing registry value reads as 0.
                SwitchPeriodMinutes = settingsManager.GetDWordValue("SwitchPeriod") ?? 0;
                // Only 1, 2 and 5 minutes are accepted; any other stored value, including 0, is
                // rewritten as 0.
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
            // Null when the file is missing or cannot be deserialized, in which case the default
            // wallpaper paths stay.
            DataStreamTheme2.ClassDisplay m_classDisplay = FileRead<DataStreamTheme2.ClassDisplay>(UsrFile);
            if (m_classDisplay != null)
            {
                UsrBackPath_S1 = m_classDisplay.usrDataS1.UsrBackPath;
                UsrBackPath_S2 = m_classDisplay.usrDataS2.UsrBackPath;
                UsrBackPath_S3 = m_classDisplay.usrDataS3.UsrBackPath;
                UsrBackPath_S4 = m_classDisplay.usrDataS4.UsrBackPath;
            }
            Console.WriteLine("ChioneLCD5Main: UsrBackPath_S1 " + UsrBackPath_S1 + " ");
            Console.WriteLine("ChioneLCD5Main: UsrBackPath_S2 " + UsrBackPath_S2 + " ");
            Console.WriteLine("ChioneLCD5Main: UsrBackPath_S3 " + UsrBackPath_S3 + " ");
            Console.WriteLine("ChioneLCD5Main: UsrBackPath_S4 " + UsrBackPath_S4 + " ");

        }
        // 自動正確流程
        public void OnDeviceConnectedSync(string pid)
        {
            // Takes the PID as a parameter, unlike the static paths, so it can be called for
            // another device; the resolution resources are prepared before the two folders are
            // scanned.
            string resolution = DeviceResolutionMap.GetResolutionByPid(pid);
            ResourceManager.EnsureResolutionReadySync(resolution, null);
            string folderPath = Path.Combine(AppLocalPaths.ResourceFolder, resolution, "video");
            string folderPath1 = Path.Combine(AppLocalPaths.ResourceFolder, resolution, "image");

            StartCreateEmptyVideoThumbnailList(folderPath, _LcdUIVideoCollection, _LcdUIVideoCache);
            StartCreateEmptyImageThumbnailList(folderPath1, _LcdUIImageCollection, _LcdUIImageCache);
        }
        // 自動正確流程
        public async Task OnDeviceConnectedAsync(string pid)
        {
            // Same steps as the synchronous version except that resource preparation is awaited;
            // the folder scans that follow still run synchronously.
            string resolution = DeviceResolutionMap.GetResolutionByPid(pid);
            await ResourceManager.EnsureResolutionReadyAsync(resolution, null);
            string folderPath = Path.Combine(AppLocalPaths.ResourceFolder, resolution, "video");
            string folderPath1 = Path.Combine(AppLocalPaths.ResourceFolder, resolution, "image");

            StartCreateEmptyVideoThumbnailList(folderPath, _LcdUIVideoCollection, _LcdUIVideoCache);
            StartCreateEmptyImageThumbnailList(folderPath1, _LcdUIImageCollection, _LcdUIImageCache);
        }

        public T FileRead<T>(string file) where T : class
        {
            // A missing file returns null without opening anything.
            if (!File.Exists(file))
                return null;

            using (FileStream stream = File.OpenRead(file))
            {
                var binxml = new BinaryFormatter();
                // The binder is built from the assembly that defines T, restricting type
                // resolution to that assembly.
                binxml.Binder = new AtlasLCDMain.RestrictedTypeBinder(typeof(T).Assembly);
                try
                {
                    // `as T` turns a root object of another type into null; any exception while
                    // deserializing is swallowed and also yields null.
                    T Value = binxml.Deserialize(stream) as T;
                    return Value;
                }
                catch (Exception)
                { }
            }

            return null;
        }

        public void ExitControl()
        {
            // Stops every theme, which also clears the send queue and turns the OSD off, before
            // the link is stopped.
            StopAllTheme(nCurrentStartTheme);
            if (messenger != null)
            {
                // Waits 200 ms on the calling thread before stopping the messenger with code 113,
                // the same code destroyConnect uses.
                Thread.Sleep(200);
                messenger.SafeStop(113);
            }
        }

        private void ProductRegSettings(string pid)
        {
            if (settingsManager != null)
            {
                // Publishes the PID, config and log folders and this device's media folders under
                // the Main key.
                string resolution = DeviceResolutionMap.GetResolutionByPid(pid);
                string Video = Path.Combine(AppLocalPaths.ResourceFolder, resolution, "Video");
                string Image = Path.Combine(AppLocalPaths.ResourceFolder, resolution, "Image");
                settingsManager.SetStringValue("Pid", pid);
                settingsManager.SetStringValue("Config", AppLocalPaths.ConfigFolder);
                settingsManager.SetStringValue("Log", AppLocalPaths.LogFolder);
                settingsManager.SetStringValue("VideoPath", Video);
                settingsManager.SetStringValue("ImagePath", Image);
            }
        }
        /// <summary>
        /// 讀取設定檔
        /// </summary>
        private void LoadSettings()
        {

            // Managers are created only once, so repeated calls reuse the same keys.
            if (settingsManagerMain == null)
            {
                settingsManagerMain = new GACommonRegSettingsManager($@"Software\{OEMManager.Current.APP_NAME}\{strUSB_pid}_LCD_Display");
            }
            if (settingsManager == null)
            {
                settingsManager = new GACommonRegSettingsManager($@"Software\{OEMManager.Current.APP_NAME}\{strUSB_pid}_LCD_Display\Main");
            }

            if (settingsManager != null)
            {
                // Records the process's current working directory on every load.
                string WorkDirectory = Directory.GetCurrentDirectory();
                settingsManager.SetStringValue("WorkDirectory", WorkDirectory);

                // Only IDs 1 to 7 are accepted as a start theme; an ID of 8 to 11, or a missing
                // value, becomes 1.
                nCurrentStartTheme = settingsManager.GetDWordValue("LastStartLCDTheme") ?? 1;
                if (nCurrentStartTheme < 1 || nCurrentStartTheme > 7)
                {
                    nCurrentStartTheme = 1;
                }
                DebugMode = settingsManager.GetDWordValue("DebugMode") ?? 0;
                // A missing value gives 7, and anything smaller is raised to 7, so at least the
                // first seven buttons always appear.
                nTotalTheme = settingsManager.GetDWordValue("TotalTheme") ?? 7;

                if (nTotalTheme < 7) { nTotalTheme = 7; }
            }
            // Runs even when settingsManager is null; ProductRegSettings itself skips the writes
            // in that case.
            ProductRegSettings(strUSB_pid);
        }

        public void StartMainTheme()
        {

        }

        private void CleanOSDFrame()
        {
            if (messenger != null)
            {
                // Drops queued but unsent messages, then turns the OSD off only while the link is
                // up.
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
        /// 停止目前的所有主題
        /// </summary>
        private void StopAllTheme(int nLast)
        {
            // Calls from other threads are marshalled with the blocking Invoke, so the caller
            // waits until every theme has stopped.
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(() =>
                {
                    StopAllTheme(nLast); ;
                });
                return;
            }
            // Every created theme is stopped, not only the one identified by nLast.
            if (DataThemeA != null)
                DataThemeA.StopTheme();
            if (albumValue != null)
                albumValue.StopTheme();
            if (clockValue != null)
                clockValue.StopTheme();
            if (calendarValue != null)
                calendarValue.StopTheme();
            if (memoValue != null)
                memoValue.StopTheme();
            if (controlValue != null)
                controlValue.StopTheme();
            if (webcamValue != null)
                webcamValue.StopTheme();
            if (weatherValue != null)
                weatherValue.StopTheme();
            if (rssValue != null)
                rssValue.StopTheme();

            // Blocks the UI thread 200 ms, then clears the send queue and switches the OSD off.
            Thread.Sleep(200);
            CleanOSDFrame();
        }
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // GetWindow returns null in the designer or before the control is placed in a window,
            // and the handler then does nothing.
            var win = Window.GetWindow(this);
            if (win == null) return; // 沒有視窗，避免在 Designer 執行事件掛鉤

            // Hooks the thumb of the slider's template track, so a finished drag sends the slider
            // value; a template without PART_Track just skips this.
            var track = _BrightnessSlider.Template.FindName("PART_Track", _BrightnessSlider) as Track;
            if (track != null)
            {
                track.Thumb.DragCompleted += Thumb_DragCompleted;
            }

            // The ready flag is set after the timer exists, so ValueChanged events raised earlier,
            // such as when the slider first gets its value, are ignored.
            InitBrightnessTimer();
            // 所有控制項都載入完成之後，再啟用
            _brightnessUiReady = true;
        }

        /// <summary>
        /// 關閉演示模式
        /// </summary>
        private void SELLANOR_DemoModeStop()
        {
            // 停止定時器
            if (themeSwitchTimer != null)
                themeSwitchTimer.Stop();
            // Both timers are discarded, so the next SELLANOR_DemoMode call builds new ones with
            // fresh intervals.
            themeSwitchTimer = null;
            if (inactivityTimer != null)
                inactivityTimer.Stop();
            // The handler removed here matches the one SELLANOR_DemoMode adds, so clicks stop
            // pausing the rotation.
            inactivityTimer = null;
            // 移除滑鼠操作事件監聽
            this.RemoveHandler(MouseDownEvent, new RoutedEventHandler(UserActivityHandler));
            Console.WriteLine("SELLANOR_DemoMode:End...");
        }

        /// <summary>
        /// 開啟演示模式
        /// </summary>
        private void SELLANOR_DemoMode(int SwitchPeriodMinutes, int InactivityPeriodMinutes)
        {
            Console.WriteLine($"SELLANOR_DemoMode({SwitchDemoCount},{InactivityPeriodMinutes})");

            // 初始化定時器
            if (themeSwitchTimer == null)
            {
                // The interval is fixed only when a timer is first created; a later call with a
                // different period keeps the existing timer and its old interval.
                themeSwitchTimer = new System.Windows.Threading.DispatcherTimer();
                themeSwitchTimer.Interval = TimeSpan.FromMinutes(SwitchPeriodMinutes);
                themeSwitchTimer.Tick += ThemeSwitchTimer_Tick;
            }

            if (inactivityTimer == null)
            {
                inactivityTimer = new System.Windows.Threading.DispatcherTimer();
                inactivityTimer.Interval = TimeSpan.FromMinutes(InactivityPeriodMinutes);
                inactivityTimer.Tick += InactivityTimer_Tick;
            }


            // Only the switch timer starts here; the inactivity timer waits for the first click.
            // The click handler is registered with handledEventsToo, so clicks already handled by
            // child controls still count.
            themeSwitchTimer.Start();

            // 訂閱主視窗的滑鼠點擊事件
            this.AddHandler(MouseDownEvent, new RoutedEventHandler(UserActivityHandler), true);
            Console.WriteLine($"SELLANOR_DemoMode:Start...");
        }

        /// <summary>
        /// Advances through IDs 1 to themeCount and wraps; with themeCount 8, theme 7 goes to 8 and
        /// theme 8 goes to 1.
        /// </summary>
        private void ThemeSwitchTimer_Tick(object sender, EventArgs e)
        {
            // 定時切換主題
            nCurrentStartTheme = (nCurrentStartTheme % themeCount) + 1;
            // Stops the running views before starting the next; passing false selects the matching
            // button without writing the theme to the registry.
            StopAllTheme(nCurrentStartTheme);
            SwitchTheme(nCurrentStartTheme, false);
            Console.WriteLine($"SELLANOR_DemoMode:ThemeSwitchTimer_Tick({SwitchDemoCount}) : switch Theme({nCurrentStartTheme})");
            SwitchDemoCount++;
        }

        /// <summary>
        /// Stops itself first so it fires only once per idle period, then resumes automatic
        /// switching.
        /// </summary>
        private void InactivityTimer_Tick(object sender, EventArgs e)
        {
            // 無操作時間到後，重新啟動主題切換定時器
            inactivityTimer.Stop();
            themeSwitchTimer.Start();
            Console.WriteLine($"SELLANOR_DemoMode:{InactivityPeriodMinutes}分鐘無操作後，重新啟動主題切換定時器");
        }

        /// <summary>
        /// Stop then Start resets the inactivity countdown, so each click pushes the resumption
        /// back by a full period; the caller relies on both timers existing.
        /// </summary>
        private void UserActivityHandler(object sender, RoutedEventArgs e)
        {
            // 有使用者操作時，暫停主題切換，重新啟動無操作定時器
            themeSwitchTimer.Stop();
            inactivityTimer.Stop();
            inactivityTimer.Start();

            Console.WriteLine("SELLANOR_DemoMode:有使用者操作時，暫停主題切換定時器，重新啟動無操作定時器");
        }

        /// <summary>
        /// Stops both timers without discarding them, unlike SELLANOR_DemoModeStop.
        /// </summary>
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            if (themeSwitchTimer != null)
                themeSwitchTimer.Stop();
            if (inactivityTimer != null)
                inactivityTimer.Stop();
        }

        /// <summary>
        /// 用 VID & PID 找到 USB 虛擬 COM Port
        /// </summary>
        /// <param name="vid">例如 "303A"</param>
        /// <param name="pid">例如 "FC24"</param>
        /// <returns>找到的 COM Port 名稱，例如 "COM3"，找不到則回傳 null</returns>
        public static string? FindComPortByVidPid(string vid, string pid)
        {
            // Queries WMI for serial ports and returns the DeviceID of the first one whose
            // PNPDeviceID contains both "VID_" and "PID_" followed by the given hex text; null
            // when none match.
            using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_SerialPort"))
            {
                foreach (var item in searcher.Get())
                {
                    string deviceId = (string)item.GetPropertyValue("DeviceID"); // COM3
                    string pnpId = (string)item.GetPropertyValue("PNPDeviceID"); // 裡面會包含 VID & PID

                    // The match is a case-sensitive substring test, so the hex text must be passed
                    // in the same case as the PNP ID uses.
                    if (pnpId.Contains("VID_" + vid) && pnpId.Contains("PID_" + pid))
                    {
                        return deviceId;  // 找到對應的 COM
                    }
                }
            }
            return null;
        }

        // ===============================
        // 方法：找到符合 Tag 的選項並設定 IsChecked = true
        // ===============================
        public void SelectDisplayThemeByTag(string tagValue)
        {
            // Compares each button's Tag as text, so "4" selects the clock button; with no match
            // nothing changes.
            foreach (var child in displayThemePanel.Children)
            {
                if (child is DisplayMode rb && rb.Tag.ToString() == tagValue)
                {
                    // Setting IsChecked from code raises Checked but not Click, so this does not
                    // loop back into RadioButtonLCDFrame_Click.
                    rb.IsChecked = true; // 設定為選取
                    break;               // 找到就結束
                }
            }
        }

        /// <summary>
        /// bUpdateReg true means a user click: the ID is saved as the start theme and the button is
        /// already checked. False means a code-driven switch: nothing is saved, and the matching
        /// button is checked to keep the UI in step.
        /// </summary>
        private void SwitchTheme(int nThemeID, bool bUpdateReg = false)
        {
            nCurrentStartTheme = nThemeID;
            if (settingsManager != null)
            {
                if (bUpdateReg)
                    settingsManager.SetDWordValue("LastStartLCDTheme", nCurrentStartTheme);
            }

            if (!bUpdateReg)
            {
                SelectDisplayThemeByTag(nThemeID.ToString());
            }
            switch (nThemeID)
            {
                // Each view is created on first use and then reused, so later switches restart the
                // same instance.
                case THEME_ID01:
                    if (DataThemeA == null)
                        DataThemeA = new DataStreamTheme2(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    this.contentControl.Content = DataThemeA;
                    // Cases 1 to 3 share DataThemeA and pass the ID plus one, so THEME_ID02 starts
                    // the view with 3.
                    DataThemeA.StartTheme(messenger, THEME_ID01 + 1);
                    break;
                case THEME_ID02:
                    if (DataThemeA == null)
                        DataThemeA = new DataStreamTheme2(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    this.contentControl.Content = DataThemeA;
                    DataThemeA.StartTheme(messenger, THEME_ID02 + 1);
                    break;
                case THEME_ID03:
                    if (DataThemeA == null)
                        DataThemeA = new DataStreamTheme2(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    this.contentControl.Content = DataThemeA;
                    DataThemeA.StartTheme(messenger, THEME_ID03 + 1);
                    break;
                case THEME_ID04:
                    // 時鐘
                    if (clockValue == null)
                        clockValue = new ClockStreamTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    this.contentControl.Content = clockValue;
                    clockValue.StartTheme(messenger);
                    break;
                case THEME_ID05:
                    // 月曆
                    if (calendarValue == null)
                        calendarValue = new CalendarStreamTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    this.contentControl.Content = calendarValue;
                    calendarValue.StartTheme(messenger);
                    break;
                case THEME_ID06:
                    // 相簿
                    if (albumValue == null)
                        albumValue = new AlbumStreamTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    this.contentControl.Content = albumValue;
                    albumValue.StartTheme(messenger);
                    break;
                case THEME_ID07:
                    // 備忘錄
                    if (memoValue == null)
                        memoValue = new MemoStreamTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    this.contentControl.Content = memoValue;
                    memoValue.StartTheme(messenger);
                    break;
                case THEME_ID08:
                    // Weather
                    if (weatherValue == null)
                        weatherValue = new WeatherTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    this.contentControl.Content = weatherValue;
                    weatherValue.StartTheme(messenger);
                    break;
                case THEME_ID09:
                    // Rss
                    if (rssValue == null)
                        rssValue = new RSSTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    this.contentControl.Content = rssValue;
                    rssValue.StartTheme(messenger);
                    break;
                case THEME_ID10:
                    // 控制
                    if (controlValue == null)
                        controlValue = new AdvSetupTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    this.contentControl.Content = controlValue;
                    controlValue.StartTheme(messenger);
                    break;
                case THEME_ID11:
                    // WebCam
                    if (webcamValue == null)
                        webcamValue = new WebCamTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    this.contentControl.Content = webcamValue;
                    webcamValue.StartTheme(messenger);
                    break;
                // An unknown ID falls back to the shared data view started with THEME_ID01 and
                // saves 1 as the start theme.
                default:
                    if (DataThemeA == null)
                        DataThemeA = new DataStreamTheme2(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    this.contentControl.Content = DataThemeA;
                    DataThemeA.StartTheme(messenger, THEME_ID01);

                    nCurrentStartTheme = THEME_ID01;
                    settingsManager.SetDWordValue("LastStartLCDTheme", nCurrentStartTheme);
                    break;
            }
            // After any switch, a connected device is sent the resume, timestamp and connection
            // messages again.
            if (messenger != null && messenger.Status())
            {
                messenger.SendPowerState(PowerState.pw_resume, false);
                messenger.SendTimeStamp(0d, true);
                messenger.SendConn(0);
            }
        }

        private void ThemeOptions_Border_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The button's Tag holds the theme ID, converted from object to int.
            int nID = Convert.ToInt32((sender as RadioButtonLCDFrame).Tag);
            StopAllTheme(nCurrentStartTheme);
            SwitchTheme(nID, true);
        }

        private void RadioButtonLCDFrame_Click(object sender, RoutedEventArgs e)
        {
            // Each click stops the running views before switching, and the chosen theme is saved
            // to the registry.
            int nID = Convert.ToInt32((sender as DisplayMode).Tag);
            StopAllTheme(nCurrentStartTheme);
            SwitchTheme(nID, true);
        }

        /// <summary>
        /// Add display mode
        /// </summary>
        /// <param name="tag"></param>
        /// <param name="note"></param>
        /// <param name="svgDataIcon"></param>
        private void AddDisplayMode(int tag, string note, Geometry svgDataIcon)
        {
            // Builds a theme button whose Tag carries the theme ID and whose Click runs the
            // switch; this overload takes a ready Geometry and also fixes the font.
            DisplayMode newMode = new DisplayMode()
            {
                Note = note,
                SVGDataIcon = svgDataIcon,
                EfTy = 0,
                StrokeThickness1 = 0.1,
                Margin = new Thickness(0, 0, 10, 0),
                Tag = tag
            };
            newMode.FontSize = 36; // 設定所有的停靠選單中的按鈕大小都相同
            newMode.FontFamily = new FontFamily("pack://application:,,,/Fonts/Poppins/#Poppins Medium");
            newMode.Click += RadioButtonLCDFrame_Click;
            displayThemePanel.Children.Add(newMode);
        }
        private void AddDisplayMode(int tag, string note, string strSvgDataIcon)
        {
            // Resolves the icon by resource key; FindResource throws when the key is missing, and
            // any resource that is not a Geometry leaves the icon null.
            DisplayMode newMode = new DisplayMode()
            {
                Note = note,
                SVGDataIcon = Application.Current.FindResource(strSvgDataIcon) as Geometry,
                EfTy = 0,
                StrokeThickness1 = 0.1,
                Margin = new Thickness(0, 0, 10, 0),
                Tag = tag
            };
            newMode.Click += RadioButtonLCDFrame_Click;
            displayThemePanel.Children.Add(newMode);
        }

        private void RemoveDisplayMode(int tag)
        {
            // Removes only the first button whose Tag converts to the given ID.
            var item = displayThemePanel.Children
                                         .OfType<DisplayMode>()
                                         .FirstOrDefault(dm => Convert.ToInt32(dm.Tag) == tag);
            if (item != null)
            {
                displayThemePanel.Children.Remove(item);
            }
        }

        private void ClearDisplayModes()
        {
            // Copies the matches with ToList before removing them, because changing Children while
            // enumerating it would throw.
            foreach (var item in displayThemePanel.Children.OfType<DisplayMode>().ToList())
            {
                displayThemePanel.Children.Remove(item);
            }
        }

        /// <summary>
        /// 讀取顯示模式
        /// </summary>
        public void LoadDisplayTheme()
        {
            // Rebuilds every button from scratch, so repeated calls do not duplicate them.
            ClearDisplayModes();

            // 1. 取得目前的資源字典
            ResourceDictionary languageResource = System.Windows.Application.Current.Resources;

            // 2. 建立一個輔助函式來安全地取得資源
            string GetLocalizedString(string key)
            {
                // Returns null when the key is missing or the resource is not a string.
                return languageResource[key] as string;
            }

            // Each step adds one more button, so nTotalTheme N shows IDs 1 to N; for example 9
            // shows the two-block layout through RSS, and values above 11 add nothing more.
            if (nTotalTheme > 0)
            {
                AddDisplayMode(1, GetLocalizedString("StrLcdTwoBlock"), "SVG-Block_2");
            }
            if (nTotalTheme > 1)
            {
                AddDisplayMode(2, GetLocalizedString("StrLcdThreeBlock"), "SVG-Block_3");
            }
            if (nTotalTheme > 2)
            {
                AddDisplayMode(3, GetLocalizedString("StrLcdFourBlock"), "SVG-Block_4");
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
                // These labels are fixed English text, not looked up in the resource dictionary.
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
        /// 開始載入主畫面，做初始化的動作
        /// </summary>
        public void LoadFirst()
        {
            // Settings must load first, since nTotalTheme, nCurrentStartTheme and settingsManager
            // feed every following step; the connection comes before any view so views receive a
            // messenger.
            LoadSettings();
            LoadDisplayTheme();
            startConnect();
            // Pre-creates the view for the saved theme with the current messenger; SwitchTheme
            // below then reuses it.
            switch (nCurrentStartTheme)
            {
                case THEME_ID01:
                    if (DataThemeA == null)
                        DataThemeA = new DataStreamTheme2(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    break;
                case THEME_ID02:
                    if (DataThemeA == null)
                        DataThemeA = new DataStreamTheme2(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    break;
                case THEME_ID03:
                    if (DataThemeA == null)
                        DataThemeA = new DataStreamTheme2(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    break;
                case THEME_ID04:
                    // 時鐘
                    if (clockValue == null)
                        clockValue = new ClockStreamTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    break;
                case THEME_ID05:
                    // 月曆
                    if (calendarValue == null)
                        calendarValue = new CalendarStreamTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    break;
                case THEME_ID06:
                    // 相簿
                    if (albumValue == null)
                        albumValue = new AlbumStreamTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    break;
                case THEME_ID07:
                    // 備忘錄
                    if (memoValue == null)
                        memoValue = new MemoStreamTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    break;
                case THEME_ID08:
                    // Weather
                    if (weatherValue == null)
                        weatherValue = new WeatherTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    break;
                case THEME_ID09:
                    // Rss
                    if (rssValue == null)
                        rssValue = new RSSTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    break;
                case THEME_ID10:
                    // 控制
                    if (controlValue == null)
                        controlValue = new AdvSetupTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    break;
                case THEME_ID11:
                    // WebCam
                    if (webcamValue == null)
                        webcamValue = new WebCamTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    break;
                // An unknown saved ID is replaced by 1 and written back to the registry.
                default:
                    nCurrentStartTheme = THEME_ID01;
                    if (DataThemeA == null)
                        DataThemeA = new DataStreamTheme2(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);

                    settingsManager.SetDWordValue("LastStartLCDTheme", nCurrentStartTheme);

                    break;
            }
            bFirstRun = false;
            // Passing false checks the saved theme's button and starts it without saving again.
            SwitchTheme(nCurrentStartTheme, false);
        }


        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// With no messenger this returns immediately.
        /// </summary>
        private void destroyConnect()
        {
            // 如果沒有實體或已經釋放，直接返回
            if (messenger == null)
                return;

            // Stops a running link, then disposes it if the type supports IDisposable; errors are
            // logged, and the finally block clears the field in every case so startConnect will
            // build a new one.
            try
            {
                if (messenger.Status())
                {
                    messenger.SafeStop(113);
                }

                // 如果實作 IDisposable，就呼叫它
                if (messenger is IDisposable disposable)
                {
                    disposable.Dispose();  // 通常釋放非受管資源
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("destroyConnect error: " + ex.Message);
            }
            finally
            {
                // 清理引用，讓 GC 可以隨時回收
                messenger = null;
            }
        }

        /// <summary>
        /// Finds a virtual COM port when none is given and uses it; without one it falls back to
        /// HID. Returns true when the link is up after starting.
        /// </summary>
        private bool startConnect(string? strCOM = null)
        {
            if (strCOM == null)
                strCOM = FindComPortByVidPid(strUSB_vid, strUSB_pid); // COM3
            if (strCOM != null)
            {
                // 使用虛擬 COM Port
                if (messenger == null)
                {
                    // The handler is attached only when the messenger is first created, so
                    // reconnects reuse it and avoid duplicate subscriptions.
                    messenger = new SerialMessenger(new SerialTransport(strCOM), 1024);
                    messenger.DataReceived += Messenger_DataReceived;
                    messenger.Start();
                    if (messenger.Status())
                    {
                        // First-connection handshake: stream-only flag, resume power state,
                        // timestamp, connection and timeout messages.
                        messenger.bOnlySupportStream = true;
                        messenger.SendPowerState(PowerState.pw_resume, false);
                        messenger.SendTimeStamp(0d, true);
                        messenger.SendConn(0);
                        messenger.SendTimerOut(0, false);
                        return true;
                    }
                }
                else
                {
                    // An existing link that is already up is stopped and started again, then sent
                    // the resume handshake without the timeout message.
                    if (messenger.Status())
                    {
                        messenger.SafeStop(113);
                        messenger.Start();
                        if (messenger.Status())
                        {
                            messenger.SendPowerState(PowerState.pw_resume, false);
                            messenger.SendTimeStamp(0d, true);
                            messenger.SendConn(0);
                            return true;
                        }
                        else
                            return true;
                    }
                    else
                    {
                        // A stopped link is simply started again.
                        messenger.Start();
                        if (messenger.Status())
                        {
                            messenger.SendPowerState(PowerState.pw_resume, false);
                            messenger.SendTimeStamp(0d, true);
                            messenger.SendConn(0);
                            return true;
                        }
                    }
                }
            }
            else
            {
                // 使用 HID
                if (messenger == null)
                {
                    // HID path uses the integer IDs and a 1025-byte transport buffer, with the
                    // same handshake as the COM path.
                    messenger = new SerialMessenger(new HidTransport(hexUSB_vid, hexUSB_pid, 1025), 1024);
                    messenger.DataReceived += Messenger_DataReceived;
                    messenger.Start();
                    if (messenger.Status())
                    {
                        messenger.bOnlySupportStream = true;
                        messenger.SendPowerState(PowerState.pw_resume, false);
                        messenger.SendTimeStamp(0d, true);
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
                            messenger.SendTimeStamp(0d, true);
                            messenger.SendConn(0);
                            return true;
                        }
                        else
                            return true;
                    }
                    else
                    {
                        messenger.Start();
                        if (messenger.Status())
                        {
                            messenger.SendPowerState(PowerState.pw_resume, false);
                            messenger.SendTimeStamp(0d, true);
                            messenger.SendConn(0);
                            return true;
                        }
                    }
                }
            }
            // Reached when the link is not up after starting.
            return false;
        }

        // 有時候可能會發生 {}{} 這種情況，所以要避免使用 JsonDocument.Parse() ，用這個來合法化
        private static string? ExtractFirstJsonObject(string input)
        {
            // Tracks brace depth and returns the text from the first '{' to the brace that brings
            // depth back to 0; for "x{a{b}}{c}" it returns "{a{b}}". Returns null when no object
            // closes.
            int depth = 0;
            int start = -1;

            for (int i = 0; i < input.Length; i++)
            {
                if (input[i] == '{')
                {
                    if (depth == 0)
                        start = i;
                    depth++;
                }
                else if (input[i] == '}')
                {
                    depth--;
                    if (depth == 0 && start >= 0)
                    {
                        return input.Substring(start, i - start + 1);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Called by the messenger on whatever thread it raises DataReceived; themes receive the
        /// reply on that thread, while control updates run later on the UI thread.
        /// </summary>
        private void Messenger_DataReceived(int returncode, long nQueueSN, string ReceivedMessage)
        {
            // 0xFF00 is the DebugMode value that turns on raw reply logging.
            if (DebugMode == 0xFF00)
                Console.WriteLine($"SELLANOR: Messenger_DataReceived returncode {returncode} nQueueSN {nQueueSN} ReceivedMessage {ReceivedMessage}");
            // Every created view receives every reply, whichever theme is showing.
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

            // BeginInvoke queues the work without blocking the messenger's thread, so the fields
            // and controls below are only touched on the UI thread.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                switch (returncode)
                {
                    case 100: // SM_CONNECT_SUCCESS
                        nTryCount = 0;
                        bDeviceConnected = true;
                        break;
                    case 101: // SM_CONNECT_LOST
                        bDeviceConnected = false;
                        break;
                    case 102: // SM_NON_READ_DATA
                    case 103:
                    case 104:
                        nTryCount++;
                        // After 37 consecutive read failures the link is stopped with code 101; a
                        // connect or info reply resets the count.
                        if (nTryCount > 36 && messenger != null)
                        {
                            messenger.SafeStop(101);
                        }
                        break;
                    case 201: // SM_INFORMATION_UPDATED
                        {
                            nTryCount = 0;
                            // Only info replies containing "version" are parsed.
                            if (ReceivedMessage.Contains("version"))
                            {
                                Console.WriteLine($"{OEMManager.Current.APP_NAME}: System:{strUSB_pid} : {ReceivedMessage}");
                                // 有時候可能會發生 {}{ 這種情況，所以要避免使用 JsonDocument.Parse() ，用這個來合法化
                                var info = JsonConvert.DeserializeObject<MyFWInfoData>(ExtractFirstJsonObject(ReceivedMessage));
                                if (info != null)
                                {
                                    int brightness = info.Brightness;
                                    int rotateDeg = info.Degree;
                                    int mode = info.Mode;
                                    int osdState = info.OsdState;
                                    var os = info.OS;
                                    int productId = info.ProductId;
                                    int space = info.Space;
                                    int logo = info.Logo;
                                    int timeout = info.Timeout;
                                    int hdFreeMB = 0;

                                    // 磁碟可用空間
                                    if (space != -1)
                                    {
                                        // Each reported field uses -1 for "not reported"; the raw
                                        // space value is stored, and the value divided by 1024 is
                                        // kept only in a local.
                                        hdFreeMB = space / 1024;
                                        settingsManager.SetDWordValue("HD Space", space);
                                    }
                                    // 亮度 1. 0~100
                                    if (brightness != -1)
                                    {
                                        int nBrightness = brightness;
                                        settingsManager.SetDWordValue("Brightness", nBrightness);
                                        // Assigning the slider value raises ValueChanged, which,
                                        // once the UI is ready, queues a debounced write of this
                                        // value; ApplyBrightness skips it when it equals the last
                                        // value applied.
                                        _BrightnessSlider.Value = nBrightness; 
                                        _BrightnessValue.Text = $"{nBrightness}%";
                                        BrightnessSliderValue = nBrightness;
                                    }

                                    // Logo: 1 default, 2 Custom
                                    if (logo != -1)
                                    {
                                        settingsManager.SetDWordValue("Logo", logo);
                                    }
                                    // Set from the reply even when it is -1, in which case neither
                                    // logo button changes.
                                    StartupScreenMode = logo;
                                    switch (StartupScreenMode)
                                    {
                                        case 1:
                                            if (!(StartupScreen_Default.IsChecked ?? false))
                                                StartupScreen_Default.IsChecked = true;
                                            break;
                                        case 2:
                                            if (!(StartupScreen_Custom.IsChecked ?? false))
                                                StartupScreen_Custom.IsChecked = true;
                                            break;
                                    }

                                    // The timeout is stored under the same logo condition as
                                    // above.
                                    if (logo != -1)
                                    {
                                        int nTimeout = timeout;
                                        settingsManager.SetDWordValue("Timeout", nTimeout);
                                    }

                                    // 旋轉方向
                                    RotateDirValue = rotateDeg;
                                    // 90 and 270 check their buttons and 0 or 180 change nothing;
                                    // any other angle checks the 90-degree button and leaves
                                    // RotateDirValue at 0.
                                    switch (rotateDeg)
                                    {
                                        case 90:
                                            if (!(radioDegree2.IsChecked ?? false))
                                            {
                                                radioDegree2.IsChecked = true;
                                            }
                                            break;
                                        case 270:
                                            if (!(radioDegree4.IsChecked ?? false))
                                            {
                                                radioDegree4.IsChecked = true;
                                            }
                                            break;
                                        case 0:
                                        case 180:
                                            break;
                                        default:
                                            if (!(radioDegree2.IsChecked ?? false))
                                            {
                                                radioDegree2.IsChecked = true;
                                            }
                                            RotateDirValue = 0;
                                            break;
                                    }
                                    // Pushes the slider brightness and RotateDirValue to the
                                    // created views before the angle is saved.
                                    SetBrightnessRotate();
                                    settingsManager.SetDWordValue("Degree", rotateDeg);

                                    // 播放模式
                                    settingsManager.SetDWordValue("Mode", mode);
                                    ModeSetting = mode;
                                    // The hardware clock position is the low nibble of the mode,
                                    // so mode 0x23 gives 3 and checks HWTimePosC; values 4 to 15
                                    // check no button.
                                    HWTimePOS = ModeSetting & 0x0F;
                                    Console.WriteLine($"SELLANOR: Messenger_DataReceived() :Mode:{ModeSetting} , TimePOS: {HWTimePOS}");
                                    switch (HWTimePOS)
                                    {
                                        case 0:
                                            if (!(HWTimePosOFF.IsChecked ?? false))
                                            {
                                                HWTimePosOFF.IsChecked = true;
                                            }
                                            break;
                                            case 1:
                                            if (!(HWTimePosA.IsChecked ?? false))
                                            {
                                                HWTimePosA.IsChecked = true;
                                            }
                                            break;
                                        case 2:
                                            if (!(HWTimePosB.IsChecked ?? false))
                                            {
                                                HWTimePosB.IsChecked = true;
                                            }
                                            break;
                                        case 3:
                                            if (!(HWTimePosC.IsChecked ?? false))
                                            {
                                                HWTimePosC.IsChecked = true;
                                            }
                                            break;
                                    }

                                    string strSN = info.SN ?? "Unknown";
                                    settingsManager.SetStringValue("SN",strSN);
                                    if (info.Version != null)
                                    {
                                        string strApp = info.Version.App ?? "Unknown";
                                        string strFirmware = info.Version.Firmware ?? "Unknown";
                                        string strHardware = info.Version.Hardware ?? "Unknown";
                                        // TrimStart removes every leading 'V', so "VV1.2" also
                                        // becomes "1.2".
                                        strFWVersion_AP = strApp.TrimStart('V');
                                        settingsManager.SetStringValue("AP Version", strApp);
                                        settingsManager.SetStringValue("F/W Version", strFirmware);
                                        settingsManager.SetStringValue("H/W Version", strHardware);
                                        APVerText.Text = strApp;
                                        FWVerText.Text = strFirmware;
                                        HWVerText.Text = strHardware;
                                        SNText.Text = strSN;
                                        if (messenger != null && messenger.Status())
                                        {
                                            // Firmware apps reporting a version before V1.0.10
                                            // switch the messenger to its old protocol; the flag
                                            // is set only while connected.
                                            if (GACommanFun.IsVersionBefore(strApp, "V1.0.10"))
                                            {
                                                messenger.bUseOldProtocol = true;
                                            }
                                            else
                                            {
                                                messenger.bUseOldProtocol = false;
                                            }
                                        }
                                    }

                                    var attribute = info.Attribute;
                                }
                            }
                        }
                        break;
                    case 202: // SM_NONSUPPORT_COMMAND
                        break;
                    case 204: // SM_INTERNAL_ERROR
                        break;
                    case 215: // SM_INVALID_COMMAND_CONTENT
                        break;
                    case 1102: // SM_USB_RECONNECT
                        {
                            // On this reconnect code the real-time display mode is toggled off and
                            // on again, with a 100 ms pause on the UI thread in between.
                            if (messenger != null && messenger.Status())
                            {
                                lCurrentQueueSN = messenger.RealTimeDisplayMode(false);
                                Thread.Sleep(100);
                                lCurrentQueueSN = messenger.RealTimeDisplayMode(true);
                            }
                            break;
                        }
                }
            }));
        }
        #region  "MessageBox"
        public void Open_Warning_MessageBox()
        {
        }
        public void Close_Warning_MessageBox()
        {
        }

        /// <summary>
        /// i picks the panel: 1 brightness, 2 rotation, 3 waiting, 5 advanced, 6 video cropping; 4
        /// collapses the overlay. For example i = 4 hides all these panels as well.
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
            // Runs after the lines above, so it overrides the visible overlay they set.
            if (i == 4)
            {
                ViewWindow.Visibility = Visibility.Collapsed;
                _WaitingBox.Visibility = Visibility.Collapsed;
            }
            _Advance.Visibility = (i == 5) ? Visibility.Visible : Visibility.Hidden;
            VideoCropping.Visibility = (i == 6) ? Visibility.Visible : Visibility.Hidden;
        }

        /// <summary>
        /// Hiding the overlay also pushes the current brightness and rotation to every created
        /// view.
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

        /// <summary>
        /// Codes 1000 and 2000 carry brightness and rotation into each created view's reply
        /// handler; the AdvSetupTheme view is not sent these.
        /// </summary>
        public void SetBrightnessRotate()
        {
            BrightnessSliderValue = (int)_BrightnessSlider.Value;
            if (this.DataThemeA != null)
            {
                this.DataThemeA.Messenger_DataReceived(1000, 0, $"{BrightnessSliderValue}");
                this.DataThemeA.Messenger_DataReceived(2000, 0, RotateDirValue.ToString());
            }
            if (this.clockValue != null)
            {
                this.clockValue.Messenger_DataReceived(1000, 0, $"{BrightnessSliderValue}");
                this.clockValue.Messenger_DataReceived(2000, 0, RotateDirValue.ToString());
            }
            if (this.calendarValue != null)
            {
                this.calendarValue.Messenger_DataReceived(1000, 0, $"{BrightnessSliderValue}");
                this.calendarValue.Messenger_DataReceived(2000, 0, RotateDirValue.ToString());
            }
            if (this.albumValue != null)
            {
                this.albumValue.Messenger_DataReceived(1000, 0, $"{BrightnessSliderValue}");
                this.albumValue.Messenger_DataReceived(2000, 0, RotateDirValue.ToString());
            }
            if (this.memoValue != null)
            {
                this.memoValue.Messenger_DataReceived(1000, 0, $"{BrightnessSliderValue}");
                this.memoValue.Messenger_DataReceived(2000, 0, RotateDirValue.ToString());
            }
            if (this.webcamValue != null)
            {
                this.webcamValue.Messenger_DataReceived(1000, 0, $"{BrightnessSliderValue}");
                this.webcamValue.Messenger_DataReceived(2000, 0, RotateDirValue.ToString());
            }
            if (this.weatherValue != null)
            {
                this.weatherValue.Messenger_DataReceived(1000, 0, $"{BrightnessSliderValue}");
                this.weatherValue.Messenger_DataReceived(2000, 0, RotateDirValue.ToString());
            }
            if (this.rssValue != null)
            {
                this.rssValue.Messenger_DataReceived(1000, 0, $"{BrightnessSliderValue}");
                this.rssValue.Messenger_DataReceived(2000, 0, RotateDirValue.ToString());
            }

        }

        private void ViewWindow_MouseDownBrightness_Rotation(object sender, MouseButtonEventArgs e)
        {
            Close_Brightness_Rotation();
        }

        public void SetValue_Brightness(double i)
        {
            // Assigning Value raises ValueChanged, which schedules a device write once the UI is
            // ready.
            _BrightnessSlider.Value = i;
            _BrightnessValue.Text = i + "%";
        }

        /// <summary>
        /// i is 1-based, so 1 checks the first child of StackPanel_Rotation; the child must be a
        /// RadioButton or the cast throws.
        /// </summary>
        public void SetValue_Rotation(int i)
        {
            ((RadioButton)StackPanel_Rotation.Children[i - 1]).IsChecked = true;
        }

        private void Border_MouseDownSetBrightness(object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Only the 90- and 270-degree buttons send a direction, and only while the link is up;
        /// RotateDirValue is left unchanged otherwise.
        /// </summary>
        private void Rotation_RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            if ((sender as RadioButton) == null) return;
            if (messenger != null && messenger.Status())
            {
                if ((sender as RadioButton) == radioDegree2)
                {
                    lCurrentQueueSN = messenger.SendDirection(RotateDir.Dir90Deg);
                    RotateDirValue = 90;
                }
                else if ((sender as RadioButton) == radioDegree4)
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

        #region BrightnessSLider

        /// <summary>
        /// 初始化 DispatcherTimer
        /// </summary>
        private void InitBrightnessTimer()
        {
            // A 200 ms quiet period: each restart pushes the write back, so a run of clicks or key
            // presses sends only the last value.
            _brightnessApplyTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(200) // 建議 80~150ms，200 也 OK
            };
            // One-shot: the timer stops itself before applying the value held at that moment.
            _brightnessApplyTimer.Tick += (s, e) =>
            {
                _brightnessApplyTimer.Stop();
                ApplyBrightness(_pendingBrightness);
            };
        }

        /// <summary>
        /// 当滑鼠拖曳或改變 Value（
        /// 例如點擊軌道、鍵盤）時，不立即關閉面板、也不立即寫入韌體，
        /// 而是把目前值暫存起來，如果使用者沒有繼續拖曳，就等滑鼠放開事件再套用。
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void _BrightnessSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Changes before MainWindow_Loaded finishes are ignored, which also keeps the
            // then-null timer from being used.
            if (!_brightnessUiReady) return;
            int v = (int)e.NewValue;
            _BrightnessValue.Text = string.Format("{0} %", v);
            _pendingBrightness = v;

            // During a mouse drag no timer runs; the value is applied once on button release.
            if (!_isDraggingBrightness)
            {
                // ✅ 單擊 / 鍵盤微調：也做延遲寫入，在連續微調時只寫最後一次
                // 不影響 Open/Close Panel 的判斷
                _brightnessApplyTimer.Stop();
                _brightnessApplyTimer.Start();
            }
        }

        /// <summary>
        /// Starting a press cancels any pending timed write, so the release handler becomes the
        /// only writer.
        /// </summary>
        private void _BrightnessSlider_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _isDraggingBrightness = true;
            _brightnessApplyTimer.Stop();
        }

        private void _BrightnessSlider_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Applies the last value seen during the drag; a repeat of the last applied value is
            // skipped.
            _isDraggingBrightness = false;
            // 拖曳結束：只套用一次
            ApplyBrightness(_pendingBrightness);
        }
        /// <summary>
        /// 真正呼叫底層韌體函式（ SendBrightness(value) ）來套用亮度變更。
        /// </summary>
        /// <param name="value"></param>
        private void ApplyBrightness(int value)
        {
            // Negative means nothing pending; an equal value means the device already has it.
            if (value < 0) return;
            if (value == _lastAppliedBrightness) return;

            // Recorded before sending, so a write that is not sent because the link is down is
            // still treated as applied.
            _lastAppliedBrightness = value;
            SetLcdBrightness(value);
        }

        private void _BrightnessSlider_PreviewKeyDown(object sender, KeyEventArgs e)
        {
        }

        /// <summary>
        /// Sends only while connected, and updates the label without the space that ValueChanged
        /// puts before the percent sign.
        /// </summary>
        private void SetLcdBrightness(int value)
        {
            if (messenger != null && messenger.Status())
            {
                lCurrentQueueSN = messenger.SendBrightness(value);
                int i = value;
                _BrightnessValue.Text = $"{i}%";

            }
        }

        /// <summary>
        /// Fires when a drag of the track thumb ends and sends the slider value directly, without
        /// the debounce or the duplicate check.
        /// </summary>
        private void Thumb_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            SetBrightness();
        }

        /// <summary>
        /// Reads the slider rather than _pendingBrightness, so it sends whatever value the slider
        /// shows now.
        /// </summary>
        private void SetBrightness()
        {
            int nBrightness = (int)_BrightnessSlider.Value;
            if (messenger != null && messenger.Status())
            {
                lCurrentQueueSN = messenger.SendBrightness(nBrightness);
                int i = nBrightness;
                _BrightnessValue.Text = $"{i}%";
            }
        }
        #endregion BrightnessSLider

        /// <summary>
        /// 0xFF means "use the position last reported"; any non-zero position is sent after a 0,
        /// while 0 is sent once. Uses messenger without a null check, so it needs a live
        /// connection.
        /// </summary>
        public void ResetClockPosition(int TimePOS)
        {
            if (TimePOS == 0xFF)
            {
                TimePOS = HWTimePOS;
            }
            if (TimePOS != 0)
            {
                lCurrentQueueSN = messenger.SendPresetThemeId(0);
            }
            lCurrentQueueSN = messenger.SendPresetThemeId(TimePOS);
            Console.WriteLine($"{OEMManager.Current.APP_NAME}: ChioneLCD5: ResetClockPosition {TimePOS}");
        }

        /// <summary>
        /// Each choice keeps the upper bits of the last reported mode and replaces the low nibble;
        /// a position other than off is sent as 0 then the position, followed by the new mode.
        /// </summary>
        private void HWTime_RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            int nMode = 0;
            if ((sender as RadioButton) == null) return;
            if (messenger != null && messenger.Status())
            {
                if ((sender as RadioButton) == HWTimePosA)
                {
                    HWTimePOS = 1;
                    // For example ModeSetting 0x25 with position B gives (0x25 & 0xFFF0) | 2 =
                    // 0x22; ModeSetting itself is not updated here.
                    nMode = (ModeSetting & 0xFFF0) | HWTimePOS;
                    lCurrentQueueSN = messenger.SendPresetThemeId(0);
                    lCurrentQueueSN = messenger.SendPresetThemeId(HWTimePOS);
                    lCurrentQueueSN = messenger.SendMode(nMode);
                }
                else if ((sender as RadioButton) == HWTimePosB)
                {
                    HWTimePOS = 2;
                    nMode = (ModeSetting & 0xFFF0) | HWTimePOS;
                    lCurrentQueueSN = messenger.SendPresetThemeId(0);
                    lCurrentQueueSN = messenger.SendPresetThemeId(HWTimePOS);
                    lCurrentQueueSN = messenger.SendMode(nMode);
                }
                else if ((sender as RadioButton) == HWTimePosC)
                {
                    HWTimePOS = 3;
                    nMode = (ModeSetting & 0xFFF0) | HWTimePOS;
                    lCurrentQueueSN = messenger.SendPresetThemeId(0);
                    lCurrentQueueSN = messenger.SendPresetThemeId(HWTimePOS);
                    lCurrentQueueSN = messenger.SendMode(nMode);
                }
                else if ((sender as RadioButton) == HWTimePosOFF)
                {
                    // Off sends only position 0, then the mode with a zero low nibble.
                    HWTimePOS = 0;
                    nMode = (ModeSetting & 0xFFF0) | HWTimePOS;
                    lCurrentQueueSN = messenger.SendPresetThemeId(HWTimePOS);
                    lCurrentQueueSN = messenger.SendMode(nMode);
                }
            }
        }
        private void StartupScreen_RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            // Sends the logo choice only while connected; otherwise StartupScreenMode stays
            // unchanged.
            if ((sender as RadioButton) == null) return;
            if (messenger != null && messenger.Status())
            {
                if ((sender as RadioButton) == StartupScreen_Default)
                {
                    StartupScreenMode = 1;
                    lCurrentQueueSN = messenger.SendStartupLogo(1);
                }
                else if ((sender as RadioButton) == StartupScreen_Custom)
                {
                    StartupScreenMode = 2;
                    lCurrentQueueSN = messenger.SendStartupLogo(2);
                }
            }
        }
        /// <summary>
        /// Resets the clock position to off in the UI before asking the device to reboot; nothing
        /// happens when disconnected.
        /// </summary>
        private void Border_MouseDownSetReboot(object sender, MouseButtonEventArgs e)
        {
            if (messenger != null && messenger.Status())
            {
                HWTimePOS = 0;
                HWTimePosOFF.IsChecked = true;
                lCurrentQueueSN = messenger.SendReboot(true);
            }
        }

        /// <summary>
        /// Factory reset while connected: deletes this device's theme and Main registry keys, then
        /// the root key, deletes the user data file, sends recovery to the device and switches to
        /// theme 1, saving it.
        /// </summary>
        private void Button_SetLoadDefault(object sender, RoutedEventArgs e)
        {
            if (messenger != null && messenger.Status())
            {
                if (settingsManagerMain != null)
                {
                    // Child keys are listed before their parent key.
                    settingsManagerMain.DeleteRegistryKey($@"Software\{OEMManager.Current.APP_NAME}\{strUSB_pid}_LCD_Display\AlbumTheme");
                    settingsManagerMain.DeleteRegistryKey($@"Software\{OEMManager.Current.APP_NAME}\{strUSB_pid}_LCD_Display\CalendarTheme");
                    settingsManagerMain.DeleteRegistryKey($@"Software\{OEMManager.Current.APP_NAME}\{strUSB_pid}_LCD_Display\ClockTheme");
                    settingsManagerMain.DeleteRegistryKey($@"Software\{OEMManager.Current.APP_NAME}\{strUSB_pid}_LCD_Display\MemoTheme");
                    settingsManagerMain.DeleteRegistryKey($@"Software\{OEMManager.Current.APP_NAME}\{strUSB_pid}_LCD_Display\Main");
                    settingsManagerMain.DeleteRegistryKey($@"Software\{OEMManager.Current.APP_NAME}\{strUSB_pid}_LCD_Display");
                }
                // Rebuilds the same path as UsrFile.
                string UseFile = Path.Combine(AppLocalPaths.ConfigFolder, $"{strUSB_pid}_DataTheme.zus");
                if (File.Exists(UseFile))
                {
                    File.Delete(UseFile);
                }

                HWTimePOS = 0;
                HWTimePosOFF.IsChecked = true;
                lCurrentQueueSN = messenger.SendRecovery();
                nCurrentStartTheme = 1;
                // Saving the start theme writes through settingsManager, which still opens the
                // Main key path deleted above.
                SwitchTheme(nCurrentStartTheme, true);
            }
        }

        /// <summary>
        /// Same reset steps as Button_SetLoadDefault, for a handler with mouse-button event
        /// arguments.
        /// </summary>
        private void Border_MouseDownSetLoadDefault(object sender, MouseButtonEventArgs e)
        {
            if (messenger != null && messenger.Status())
            {
                if (settingsManagerMain != null)
                {
                    settingsManagerMain.DeleteRegistryKey($@"Software\{OEMManager.Current.APP_NAME}\{strUSB_pid}_LCD_Display\AlbumTheme");
                    settingsManagerMain.DeleteRegistryKey($@"Software\{OEMManager.Current.APP_NAME}\{strUSB_pid}_LCD_Display\CalendarTheme");
                    settingsManagerMain.DeleteRegistryKey($@"Software\{OEMManager.Current.APP_NAME}\{strUSB_pid}_LCD_Display\ClockTheme");
                    settingsManagerMain.DeleteRegistryKey($@"Software\{OEMManager.Current.APP_NAME}\{strUSB_pid}_LCD_Display\MemoTheme");
                    settingsManagerMain.DeleteRegistryKey($@"Software\{OEMManager.Current.APP_NAME}\{strUSB_pid}_LCD_Display\Main");
                    settingsManagerMain.DeleteRegistryKey($@"Software\{OEMManager.Current.APP_NAME}\{strUSB_pid}_LCD_Display");
                }
                string UseFile = Path.Combine(AppLocalPaths.ConfigFolder, $"{strUSB_pid}_DataTheme.zus");
                if (File.Exists(UseFile))
                {
                    File.Delete(UseFile);
                }

                HWTimePOS = 0;
                HWTimePosOFF.IsChecked = true;
                lCurrentQueueSN = messenger.SendRecovery();
                nCurrentStartTheme = 1;
                SwitchTheme(nCurrentStartTheme, true);
            }
        }

        #region "Screen Cropping"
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
        #endregion

        #region "演示模式"
        /// <summary>
        /// 演示模式設定. 
        /// </summary>
        /// <param name="switchPeriodMinutes"></param> 
        public void DemoModeSetting(int switchPeriodMinutes)
        {
        }

        #endregion

        /// <summary>
        /// 預先載入影片、圖片
        /// </summary>
        private void StartCreateEmptyVideoThumbnailList(
            string folderPath, 
            ObservableCollection<VideoData> videoCollection, 
            Dictionary<string, VideoData> videoCache)
        {
            // Times the whole scan and each file for the console log.
            var totalStopwatch = Stopwatch.StartNew();

            EnsureDirectoryExists(folderPath);

            // Lists only top-level .mp4 files, materialized once so the count and loop see the
            // same list.
            var allVideos = Directory.EnumerateFiles(folderPath, "*.mp4", SearchOption.TopDirectoryOnly)
                .ToList();

            Console.WriteLine($"ChioneLCD5Main: StartCreateEmptyVideoThumbnailList() :Find:{folderPath} : count: {allVideos.Count}");

            int totalVideos = allVideos.Count;
            // Starts at 1 so the log reads "(1/N)" for the first file.
            int processedVideos = 1;

            foreach (var videoPath in allVideos)
            {
                var itemStopwatch = Stopwatch.StartNew();

                // 確保videoCache中至少存在一個條目
                if (!videoCache.TryGetValue(videoPath, out _))
                {
                    // A new entry starts unloaded; existing entries are kept with their state.
                    videoCache[videoPath] = new VideoData
                    {
                        VideoPath = videoPath,
                        IsDataLoaded = false
                    };
                }

                // 如果該條目尚未加載數據，則設定佔位縮圖
                if (!videoCache[videoPath].IsDataLoaded)
                {
                    // Every entry not yet loaded gets the placeholder thumbnail, including entries
                    // from earlier scans.
                    Image placeholderImage = new Image();
                    placeholderImage.Source = new BitmapImage(new Uri("pack://application:,,,/Img/Common/VDO_placeholder.png"));
                    videoCache[videoPath].Thumbnail = placeholderImage.Source as BitmapSource;
                }

                itemStopwatch.Stop();
                Console.WriteLine($"ChioneLCD5Main:StartCreateEmptyVideoThumbnailList({processedVideos}/{totalVideos}) " +
                                 $"Execution time: {itemStopwatch.ElapsedMilliseconds} Milliseconds");

                processedVideos++;

            }
            totalStopwatch.Stop();
            Console.WriteLine($"ChioneLCD5Main:StartCreateEmptyVideoThumbnailList({totalVideos}) Total execution time: " +
                             $"{totalStopwatch.ElapsedMilliseconds} Milliseconds");
        }
        /// <summary>
        /// 預先載入影片、圖片
        /// </summary>
        private void StartCreateEmptyImageThumbnailList(
            string folderPath,
            ObservableCollection<ImageData> imageCollection,
            Dictionary<string, ImageData> imageCache)
        {
            var totalStopwatch = Stopwatch.StartNew();

            EnsureDirectoryExists(folderPath);

            string[] extensions = { "*.png", "*.jpg", "*.jpeg", "*.bmp" };
            // Runs one top-level search per pattern and concatenates the results, so a file
            // matched by two patterns appears twice; the cache check below keeps one entry for it.
            var allImages = extensions
                .SelectMany(ext => Directory.EnumerateFiles(
                    folderPath,
                    ext,
                    SearchOption.TopDirectoryOnly))
                .ToList();

            Console.WriteLine($"ChioneLCD5Main:StartCreateEmptyImageThumbnailList(): Find:{folderPath} : count: {allImages.Count}");

            int totalImages = allImages.Count;
            int processedImages = 1;

            foreach (var imagePath in allImages)
            {
                var itemStopwatch = Stopwatch.StartNew();

                // 確保 imageCache 中至少存在一個條目
                if (!imageCache.TryGetValue(imagePath, out _))
                {
                    imageCache[imagePath] = new ImageData
                    {
                        ImagePath = imagePath,
                        IsDataLoaded = false
                    };
                }

                // 如果該條目尚未加載數據，則加載並更新
                if (!imageCache[imagePath].IsDataLoaded)
                {
                    // Loads a thumbnail only for entries not yet loaded, so a file that failed
                    // before is retried on the next scan.
                    LoadImageFile(imagePath, imageCache[imagePath]);
                }

                itemStopwatch.Stop();
                Console.WriteLine($"ChioneLCD5Main:StartCreateEmptyImageThumbnailList({processedImages}/{totalImages}) " +
                    $"Execution time: {itemStopwatch.ElapsedMilliseconds} Milliseconds");

                processedImages++;
            }
            totalStopwatch.Stop();
            Console.WriteLine($"ChioneLCD5Main:StartCreateEmptyImageThumbnailList({totalImages}) Total execution time: " +
                $"{totalStopwatch.ElapsedMilliseconds} Milliseconds");
        }

        /// <summary>
        /// 載入圖片檔案並建立縮圖
        /// </summary>
        /// <param name="filePath">圖片檔案路徑</param>
        /// <param name="imageCacheItem">圖片緩存項目</param>
        /// <param name="maxDimension">最大尺寸（寬或高）。如果原始圖片超過此尺寸，則縮小。</param>
        private void LoadImageFile2(string filePath, ImageData imageCacheItem, int maxDimension = 80)
        {
            // Decodes the full image once; when it already fits inside maxDimension on both sides
            // the frozen original becomes the thumbnail.
            try
            {
                BitmapImage bitmapImage = new BitmapImage();
                bitmapImage.BeginInit();
                bitmapImage.UriSource = new Uri(filePath);
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImage.EndInit();
                // 取得圖片原始寬高
                int originalWidth = bitmapImage.PixelWidth;
                int originalHeight = bitmapImage.PixelHeight;

                // 計算縮放比例
                double scale = Math.Min((double)maxDimension / originalWidth, (double)maxDimension / originalHeight);

                // 若原始尺寸比設置的 maxDimension 小，則不進行縮放
                if (scale >= 1)
                {
                    // Freezing makes the bitmap read-only and usable from other threads.
                    bitmapImage.Freeze();
                    imageCacheItem.Thumbnail = bitmapImage;
                    imageCacheItem.Dimensions = (originalWidth, originalHeight);
                }
                else
                {
                    // 創建縮放後的圖片
                    var scaledImage = new TransformedBitmap(bitmapImage, new ScaleTransform(scale * 100, scale * 100));
                    imageCacheItem.Thumbnail = scaledImage;
                    imageCacheItem.Dimensions = (scaledImage.PixelWidth, scaledImage.PixelHeight);
                }
                // Set only on success; the catch path leaves the flag false.
                imageCacheItem.IsDataLoaded = true;
                Console.WriteLine($"ChioneLCD5Main:LoadImageFile({filePath}) : " +
                    $"Success to get image data ({imageCacheItem.Dimensions.Item1}x{imageCacheItem.Dimensions.Item2})");
            }
            catch (Exception ex)
            {
                // On failure the fail placeholder is shown and the dimensions are left as they
                // were.
                Console.WriteLine($"ChioneLCD5Main:LoadImageFile({filePath}) : Failed to load image: {ex.Message}");
                BitmapImage bitmapImage = new BitmapImage();
                bitmapImage.BeginInit();
                bitmapImage.UriSource = new Uri("pack://application:,,,/Img/Common/FAIL_placeholder.png");
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImage.EndInit();
                bitmapImage.Freeze();
                imageCacheItem.Thumbnail = bitmapImage;
            }
        }

        /// <summary>
        /// Decodes once just to read the pixel size, then decodes again at the scaled size so only
        /// a small bitmap is kept.
        /// </summary>
        private void LoadImageFile(string filePath, ImageData imageCacheItem, int maxDimension = 80)
        {
            try
            {
                BitmapImage bitmapImage = new BitmapImage();
                bitmapImage.BeginInit();
                bitmapImage.UriSource = new Uri(filePath);
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImage.EndInit();
                // 取得圖片原始尺寸
                int originalWidth = bitmapImage.PixelWidth;
                int originalHeight = bitmapImage.PixelHeight;

                // 計算縮放比例
                double scale = Math.Min((double)maxDimension / originalWidth, (double)maxDimension / originalHeight);

                // 以縮放後的尺寸重新解碼
                bitmapImage = new BitmapImage();
                bitmapImage.BeginInit();
                bitmapImage.UriSource = new Uri(filePath);
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                // Scale is the smaller of maxDimension over width and over height; a 1920x1080
                // file with 80 gives 0.0417 and decodes at 80x45, and a 40x30 file gives 2 and
                // decodes at 80x60.
                bitmapImage.DecodePixelWidth = (int)(originalWidth * scale);
                bitmapImage.DecodePixelHeight = (int)(originalHeight * scale);
                bitmapImage.EndInit();
                // 凍結圖片，防止修改並提升效能
                bitmapImage.Freeze();
                // Dimensions come from the decoded bitmap, so they reflect the truncated decode
                // size.
                var iWidth = bitmapImage.PixelWidth;
                var iHeight = bitmapImage.PixelHeight;

                imageCacheItem.Thumbnail = bitmapImage;
                imageCacheItem.Dimensions = (iWidth, iHeight);
                imageCacheItem.IsDataLoaded = true;

                Console.WriteLine($"ChioneLCD5Main:LoadImageFile({filePath}) : " +
                    $"Success to get image data({iWidth}x{iHeight})");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"ChioneLCD5Main:LoadImageFile({filePath}) : Failed to load image: {ex.Message}");
                // The fail placeholder is built on the UI thread with the blocking Invoke, is not
                // frozen, and leaves IsDataLoaded false so a later scan retries.
                this.Dispatcher.Invoke(() =>
                {
                    // 載入佔位符
                    BitmapImage bitmapImage = new BitmapImage();
                    bitmapImage.BeginInit();
                    bitmapImage.UriSource = new Uri("pack://application:,,,/Img/Common/FAIL_placeholder.png");
                    bitmapImage.EndInit();

                    imageCacheItem.Thumbnail = bitmapImage;
                });
            }
        }

        /// <summary>
        /// Power-notification callback; all handling runs on the UI thread through the blocking
        /// Invoke, and it returns 0 in every case.
        /// </summary>
        public int DeviceNotifyCallback(nint context, int type, nint setting)
        {
            this.Dispatcher.Invoke(() =>
            {
                // 1. 電源狀態變更 (notification type: 10)
                // 當系統電源狀態發生變更時觸發。
                switch (type)
                {
                    case PBT_APMPOWERSTATUSCHANGE:
                        GACommanFun.AppendLogWithTimestamp($"DeviceNotifyCallback:Power status has changed.");
                        break;

                    // 2. 從閒置狀態自動恢復 (notification type: 18)
                    // 當系統或設備從低功耗的閒置狀態自動恢復時觸發。
                    case PBT_APMRESUMEAUTOMATIC:
                        {
                            GACommanFun.AppendLogWithTimestamp("DeviceNotifyCallback:Operation is resuming automatically from a low-power state.");
                            // After an automatic resume the link is reopened, and if it comes up
                            // the showing theme gets its resume call; themes 8 to 11 get none.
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
                                // The resume power state is sent after the theme has resumed.
                                lCurrentQueueSN = messenger.SendPowerState(PowerState.pw_resume, false);
                            }
                        }
                        break;

                    // 3. (使用者手動) 操作恢復 (notification type: 7)
                    // 當系統或設備從低功耗的閒置狀態中恢復時觸發。
                    case PBT_APMRESUMESUSPEND:
                        GACommanFun.AppendLogWithTimestamp($"DeviceNotifyCallback:Operation is resuming from a low-power state.");
                        break;

                    // 4. 警示將進入低電源狀態 (notification type: 4)
                    // 當系統或設備將進入低電源狀態時觸發。
                    case PBT_APMSUSPEND:
                        GACommanFun.AppendLogWithTimestamp($"DeviceNotifyCallback:System is suspending operation.");
                        // Suspend: the device is told to suspend and turn the OSD off both before
                        // and after the views stop, and then the link is stopped with code 101.
                        if (messenger != null && messenger.Status())
                        {
                            lCurrentQueueSN = messenger.SendPowerState(PowerState.pw_suspend, true);
                            lCurrentQueueSN = messenger.SendOSDState(false);
                        }
                        // Stopping the views also clears the send queue, which is why the suspend
                        // messages are sent again afterwards.
                        StopAllTheme(nCurrentStartTheme);
                        if (messenger != null && messenger.Status())
                        {
                            lCurrentQueueSN = messenger.SendPowerState(PowerState.pw_suspend, true);
                            lCurrentQueueSN = messenger.SendOSDState(false);

                            GACommanFun.AppendLogWithTimestamp("All transfers have been stopped. Keeping SerialPort open.");
                        }

                        if (messenger != null)
                        {
                            // Waits 100 ms before stopping the link, whether or not it was still
                            // up.
                            Thread.Sleep(100);
                            messenger.SafeStop(101);
                            GACommanFun.AppendLogWithTimestamp("All transfers have been stopped and  SerialPort close.");
                        }
                        break;

                    // 5. 電源設置變動 (notification type: 32787)
                    case PBT_POWERSETTINGCHANGE:
                        GACommanFun.AppendLogWithTimestamp($"DeviceNotifyCallback:A power setting change event has been received.");
                        break;

                    default:
                        GACommanFun.AppendLogWithTimestamp($"DeviceNotifyCallback:Unknown power status change.");
                        break;
                }
            });
            return 0;  // 0 表示成功
        }

        /// <summary>
        /// On logoff or shutdown a connected device is told to suspend and turn off its OSD; the
        /// link itself is left open.
        /// </summary>
        public void OnSessionEnding(object sender, SessionEndingEventArgs e)
        {
            System.Console.WriteLine($"{OEMManager.Current.APP_NAME}: The system is shutting down or logging off. Reason:" + e.Reason.ToString());
            GACommanFun.AppendLogWithTimestamp($"The system is shutting down or logging off. Reason: {e.Reason}");
            if (messenger != null && messenger.Status())
            {
                lCurrentQueueSN = messenger.SendPowerState(PowerState.pw_suspend, true);
                lCurrentQueueSN = messenger.SendOSDState(false);
            }
        }
        /// <summary>
        /// Repeats the suspend and OSD-off messages once the session has ended, if the link is
        /// still up.
        /// </summary>
        public void OnSessionEnded(object sender, SessionEndedEventArgs e)
        {
            System.Console.WriteLine($"{OEMManager.Current.APP_NAME}: The system has been shut down or logged off. Reason:" + e.Reason.ToString());
            GACommanFun.AppendLogWithTimestamp($"The system has been shut down or logged off. Reason: {e.Reason}");
            if (messenger != null && messenger.Status())
            {
                lCurrentQueueSN = messenger.SendPowerState(PowerState.pw_suspend, true);
                lCurrentQueueSN = messenger.SendOSDState(false);
            }
        }
    }
}
