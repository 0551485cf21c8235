/*
 * Drives the settings page for one USB LCD device with a fixed vendor and product ID. It reads
 * preferences from the registry and opens a SerialMessenger over a matching COM port, or over HID
 * when no port matches. It then builds the theme selector buttons and starts the chosen theme view
 * in contentControl. The constructor runs OnDeviceConnectedSync, then LoadFirst (LoadSettings,
 * LoadDisplayTheme, startConnect, SwitchTheme), then reads the saved backgrounds, so
 * settingsManager and messenger exist before any theme starts. Device messages go through
 * Messenger_DataReceived, which passes each one to every created theme and then updates the
 * brightness, rotation, clock position and version fields from the device's JSON report on the UI
 * dispatcher. Power and session callbacks suspend the device or reconnect it, and most user
 * commands are sent only while messenger.Status() is true.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using GallaRo;
using GarraDor;
using DalsaVio;
using Microsoft.Win32;
using Newtonsoft.Json;
using SELLANOR.Themes;
using MyClassLibrary.LCD;


namespace SELLANOR.Page.MainLCDDisplay
{
    /// <summary>
    /// ChioneLCD2Main.xaml 的互動邏輯
    /// </summary>
    public partial class ChioneLCD2Main : System.Windows.Controls.UserControl
    {
        // Vendor ID (VID) 和 Product ID (PID)
        static string strUSB_vid = "1B80"; // 1B80 MP1 26寸 
        /// <summary>
        /// The product ID string feeds the resolution lookup, the registry key paths, the
        /// saved-theme file name and the COM port search, so changing it moves all of these to
        /// another device's settings at once.
        /// </summary>
        static string strUSB_pid = "B54E"; // B54E MP1 26寸

        /// <summary>
        /// Base-16 parses of the ID strings, for example "1B80" becomes 7040. Only the HID
        /// transport branch of startConnect reads these integer forms; the COM search uses the
        /// strings.
        /// </summary>
        static int hexUSB_vid = Convert.ToInt32(strUSB_vid, 16); 
        static int hexUSB_pid = Convert.ToInt32(strUSB_pid, 16);

        /// <summary>
        /// Device type and mode are passed unchanged into every theme constructor in SwitchTheme
        /// and LoadFirst.
        /// </summary>
        private int nCurrentDeviceType = 8;
        private int nCurrentDeviceMode = 0;
        /// <summary>
        /// ID of the theme now shown, 1 to 11. It is persisted as LastStartLCDTheme, LoadSettings
        /// forces values outside 1 to 7 back to 1, and the demo timer advances it.
        /// </summary>
        private int nCurrentStartTheme = 1;
        private bool bFirstRun = true;

        /// <summary>
        /// Static initializers run in textual order, so resolution must stay above the two path
        /// fields that combine it with the resource folder.
        /// </summary>
        static string resolution = DeviceResolutionMap.GetResolutionByPid(strUSB_pid);
        static string _VideoPath_now = Path.Combine(AppLocalPaths.ResourceFolder, resolution, "video");
        static string _ImagePath_now = Path.Combine(AppLocalPaths.ResourceFolder, resolution, "image");

        /// <summary>
        /// Set from the device's version report with leading 'V' characters trimmed, so "V1.0.10"
        /// is stored as "1.0.10".
        /// </summary>
        public string strFWVersion_AP = "";

        // Video thumbnail
        public Dictionary<string, VideoData> _LcdUIVideoCache = new();
        /// <summary>
        /// The cache is keyed by full file path, so a later folder scan reuses entries already
        /// built instead of creating new ones.
        /// </summary>
        public ObservableCollection<VideoData> _LcdUIVideoCollection = new ObservableCollection<VideoData>();

        // Image thumbnail
        public Dictionary<string, ImageData> _LcdUIImageCache = new();
        /// <summary>
        /// Same path-keyed cache for images; entries whose thumbnail decoded successfully are
        /// marked IsDataLoaded and are skipped on later scans.
        /// </summary>
        public ObservableCollection<ImageData> _LcdUIImageCollection = new ObservableCollection<ImageData>();

        public string Appl = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
        /// <summary>
        /// Per-product binary settings file read by FileRead in the constructor and deleted by both
        /// load-default handlers.
        /// </summary>
        private string UsrFile = System.IO.Path.Combine(AppLocalPaths.ConfigFolder, strUSB_pid + "_DataTheme.zus");
        /// <summary>
        /// Default background for each of the four data-theme slots, replaced in the constructor
        /// when the saved settings file deserializes.
        /// </summary>
        private string UsrBackPath_S1 = System.IO.Path.Combine(_ImagePath_now, "Default_wallpaper01.jpg");
        private string UsrBackPath_S2 = System.IO.Path.Combine(_ImagePath_now, "Default_wallpaper01.jpg");
        private string UsrBackPath_S3 = System.IO.Path.Combine(_ImagePath_now, "Default_wallpaper01.jpg");
        private string UsrBackPath_S4 = System.IO.Path.Combine(_ImagePath_now, "Default_wallpaper01.jpg");

        /// <summary>
        /// Number of theme buttons LoadDisplayTheme creates, for IDs 1 up to this value with 11 at
        /// most. LoadSettings raises any stored value below 7 to 7.
        /// </summary>
        private int nTotalTheme = 7;
        /// <summary>
        /// These IDs match the cases in SwitchTheme and LoadFirst and the Tag of each selector
        /// button.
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
        /// Modulus for the demo rotation in ThemeSwitchTimer_Tick: with 8 the timer cycles IDs 1
        /// through 8.
        /// </summary>
        private int themeCount = 8;

        /// <summary>
        /// Consecutive timeout or device-error count from Messenger_DataReceived; codes 100 and 201
        /// reset it to zero.
        /// </summary>
        private int nTryCount = 0;
        private Main window;
        /// <summary>
        /// Holds the queue serial number returned by the most recent send call.
        /// </summary>
        private long lCurrentQueueSN = 0;
        private long lProcessQueueSN = 0;

        /// <summary>
        /// Demo-mode timing state: the switch timer rotates themes, and the inactivity timer
        /// restarts that rotation after a quiet period, 10 minutes by default.
        /// </summary>
        private int nDemoMode = 0;
        private System.Windows.Threading.DispatcherTimer themeSwitchTimer;
        private System.Windows.Threading.DispatcherTimer inactivityTimer;
        private int InactivityPeriodMinutes =10;
        private int SwitchPeriodMinutes;
        private int SwitchDemoCount;
        /// <summary>
        /// Read from the registry; when it equals 65280, Messenger_DataReceived logs every incoming
        /// message.
        /// </summary>
        private int DebugMode = 0;
        private bool bDeviceConnected;
        private SerialMessenger messenger;
        /// <summary>
        /// settingsManagerMain opens the product's root registry key and settingsManager its Main
        /// subkey; LoadSettings creates both.
        /// </summary>
        private GACommonRegSettingsManager settingsManagerMain;
        private GACommonRegSettingsManager settingsManager;
        private DeviceNotificationListener deviceNotificationListener;

        /// <summary>
        /// Theme views are created on first use and kept, so switching back to a theme reuses its
        /// instance.
        /// </summary>
        private MemoStreamTheme memoValue;
        private CalendarStreamTheme calendarValue;
        private ClockStreamTheme clockValue;
        private AlbumStreamTheme albumValue;
        private AdvSetupTheme controlValue;
        private WebCamTheme webcamValue;
        private WeatherTheme weatherValue;
        private RSSTheme rssValue;
        private DataStreamTheme2 DataThemeA;

        /// <summary>
        /// Last slider value and rotation in degrees, both forwarded to the themes by
        /// SetBrightnessRotate.
        /// </summary>
        private int BrightnessSliderValue = 0;
        private int RotateDirValue = 0;

        /// <summary>
        /// Brightness debounce state: -1 in _pendingBrightness means no value yet,
        /// _lastAppliedBrightness suppresses resending the same value, and _brightnessUiReady stays
        /// false until MainWindow_Loaded has created the timer.
        /// </summary>
        private bool _isDraggingBrightness;
        private int _pendingBrightness = -1;
        private int _lastAppliedBrightness = -1;
        private DispatcherTimer _brightnessApplyTimer;
        private bool _brightnessUiReady = false;

        /// <summary>
        /// HWTimePOS is the low four bits of ModeSetting, the mode word last reported by the
        /// device; StartupScreenMode is 1 for the default screen and 2 for the custom one.
        /// </summary>
        private int HWTimePOS = 0;
        private int ModeSetting = 0;
        private int StartupScreenMode = 1;

        /// <summary>
        /// Standard Windows power-broadcast event codes compared against the type argument of
        /// DeviceNotifyCallback.
        /// </summary>
        const int PBT_APMPOWERSTATUSCHANGE = 0x000A;
        const int PBT_APMRESUMEAUTOMATIC = 0x0012;
        const int PBT_APMRESUMESUSPEND = 0x0007;
        const int PBT_APMSUSPEND = 0x0004;
        const int PBT_POWERSETTINGCHANGE = 0x8013;
        private int PowerStatus = 0;
        private volatile bool _isReconnecting;

        public ChioneLCD2Main(SerialMessenger _messenger, Window win)
        {
            InitializeComponent();
            // Registers this instance in the application-wide property bag under its class name.
            Application.Current.Properties["ChioneLCD2Main"] = this;

            // Runs synchronously, so the constructor blocks until the resolution's resources are
            // ready and both thumbnail caches are filled.
            OnDeviceConnectedSync(strUSB_pid);

            // The cast throws InvalidCastException if the window passed in is not a Main.
            window = (Main)win;
            Loaded += MainWindow_Loaded;
            // LoadFirst creates settingsManager and the messenger and starts the first theme; the
            // SwitchPeriod block below depends on settingsManager existing.
            LoadFirst();

            // 日期切換
            if (settingsManager != null)
            {
                // Only 1, 2 or 5 minutes are kept as a switch period; any other stored value,
                // including a missing one read as 0, is rewritten as 0.
                SwitchPeriodMinutes = settingsManager.GetDWordValue("SwitchPeriod") ?? 0 ;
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

            // FileRead returns null when the file is absent or cannot be deserialized, in which
            // case the default wallpaper paths stay in place.
            DataStreamTheme2.ClassDisplay theSettings = (DataStreamTheme2.ClassDisplay)this.FileRead<DataStreamTheme2.ClassDisplay>(UsrFile);
            if (theSettings != null)
            {
                UsrBackPath_S1 = theSettings.usrDataS1.UsrBackPath;
                UsrBackPath_S2 = theSettings.usrDataS2.UsrBackPath;
                UsrBackPath_S3 = theSettings.usrDataS3.UsrBackPath;
                UsrBackPath_S4 = theSettings.usrDataS4.UsrBackPath;
            }

            Console.WriteLine("ChioneLCD2Main: UsrBackPath_S1 " + UsrBackPath_S1 + " ");
            Console.WriteLine("ChioneLCD2Main: UsrBackPath_S2 " + UsrBackPath_S2 + " ");
            Console.WriteLine("ChioneLCD2Main: UsrBackPath_S3 " + UsrBackPath_S3 + " ");
            Console.WriteLine("ChioneLCD2Main: UsrBackPath_S4 " + UsrBackPath_S4 + " ");

        }

        /// <summary>
        /// Maps the product ID to its resolution folder, waits for that folder's resources, then
        /// scans its video and image subfolders into the shared caches. The local resolution hides
        /// the static field of the same name.
        /// </summary>
        public void OnDeviceConnectedSync(string pid)
        {
            string resolution = DeviceResolutionMap.GetResolutionByPid(pid);
            ResourceManager.EnsureResolutionReadySync(resolution, (Action<int>?)null);

            string folderVideoPath = System.IO.Path.Combine(AppLocalPaths.ResourceFolder, resolution, "video");
            string folderImagePath = System.IO.Path.Combine(AppLocalPaths.ResourceFolder, resolution, "image");

            StartCreateEmptyVideoThumbnailList(folderVideoPath, _LcdUIVideoCollection, _LcdUIVideoCache);
            StartCreateEmptyImageThumbnailList(folderImagePath, _LcdUIImageCollection, _LcdUIImageCache);
        }

        /// <summary>
        /// Same steps as OnDeviceConnectedSync, but the resource preparation is awaited, so the UI
        /// thread is not blocked while it runs.
        /// </summary>
        public async Task OnDeviceConnectedAsync(string pid)
        {
            string resolution = DeviceResolutionMap.GetResolutionByPid(pid);
            await ResourceManager.EnsureResolutionReadyAsync(resolution, (Action<int>?)null);

            string folderVideoPath = System.IO.Path.Combine(AppLocalPaths.ResourceFolder, resolution, "video");
            string folderImagePath = System.IO.Path.Combine(AppLocalPaths.ResourceFolder, resolution, "image");

            StartCreateEmptyVideoThumbnailList(folderVideoPath, _LcdUIVideoCollection, _LcdUIVideoCache);
            StartCreateEmptyImageThumbnailList(folderImagePath, _LcdUIImageCollection, _LcdUIImageCache);
        }

        /// <summary>
        /// Reads one serialized object of type T from a file. A missing file, any exception during
        /// deserialization, or a result of another type all yield null. The binder, built from the
        /// assembly that defines T, is installed before any bytes are read.
        /// </summary>
        public T? FileRead<T>(String file) where T : class
        {
            BinaryFormatter formatter = new BinaryFormatter();
            formatter.Binder = new AtlasLCDMain.RestrictedTypeBinder(typeof(T).Assembly);

            if (File.Exists(file) == false)
            {
                return null;
            }

            using (FileStream fs = File.OpenRead(file))
            {
                try
                {
                    T readVal = formatter.Deserialize(fs) as T;
                    return readVal;

                }
                catch (Exception ex)
                {

                }
            }

            return null;
        }
        /// <summary>
        /// Stops every theme, which also clears the OSD queue, then waits 200 ms before stopping
        /// the messenger with the same stop code that startConnect uses when it restarts a live
        /// link.
        /// </summary>
        public void ExitControl()
        {
            StopAllTheme(this.nCurrentStartTheme);

            if (messenger != null)
            {
                System.Threading.Thread.Sleep(200);

                messenger.SafeStop(0x71);
            }


        }
        /// <summary>
        /// Publishes the product ID and the config, log, video and image folders under the Main
        /// key; it does nothing when settingsManager is null.
        /// </summary>
        private void ProductRegSettings(string pid)
        {
            if (settingsManager != null)
            {
                string resolution = DeviceResolutionMap.GetResolutionByPid(pid);
                string strVideoPath = System.IO.Path.Combine(AppLocalPaths.ResourceFolder, resolution, "Video");
                string strImagePath = System.IO.Path.Combine(AppLocalPaths.ResourceFolder, resolution, "Image");


                settingsManager.SetStringValue("Pid", pid);
                settingsManager.SetStringValue("Config", AppLocalPaths.ConfigFolder);
                settingsManager.SetStringValue("Log", AppLocalPaths.LogFolder);
                settingsManager.SetStringValue("VideoPath", strVideoPath);
                settingsManager.SetStringValue("ImagePath", strImagePath);
            }

        }

        /// <summary>
        /// Creates the two registry managers on first call and reads the start theme, debug mode
        /// and theme count. A stored start theme of 9 becomes 1 here even though SwitchTheme
        /// accepts IDs up to 11, and a TotalTheme of 3 becomes 7.
        /// </summary>
        private void LoadSettings()
        {

            // 讀取註冊表中的喜好設定：語系
            if (settingsManagerMain == null)
            {
                settingsManagerMain = new GACommonRegSettingsManager(@"Software\" + OEMManager.Current.APP_NAME + "\\" + strUSB_pid + "_LCD_Display");
            }
            if (settingsManager == null)
            {
                settingsManager = new GACommonRegSettingsManager(@"Software\" + OEMManager.Current.APP_NAME + "\\" + strUSB_pid + "_LCD_Display\\Main");
            }

            if (settingsManager != null)
            {
                // Records the process's current directory, not the application base folder.
                string currentPath = Directory.GetCurrentDirectory();
                settingsManager.SetStringValue("WorkDirectory", currentPath);
                nCurrentStartTheme = settingsManager.GetDWordValue("LastStartLCDTheme") ?? 1;

                if (nCurrentStartTheme < 1 || nCurrentStartTheme > 7)
                {
                    nCurrentStartTheme = 1;
                }

                DebugMode = settingsManager.GetDWordValue("DebugMode") ?? 0;
                nTotalTheme = settingsManager.GetDWordValue("TotalTheme") ?? 7;

                if (nTotalTheme < 7)
                {
                    nTotalTheme = 7;
                }

            }

            // Runs after the managers exist, because ProductRegSettings writes through
            // settingsManager.
            ProductRegSettings(strUSB_pid);

        }
        public void StartMainTheme()
        {


        }
        /// <summary>
        /// Drops any queued outgoing messages first, then, if the link is live, queues a single
        /// OSD-off message.
        /// </summary>
        private void CleanOSDFrame()
        {
            if (messenger != null)
            {
                if (messenger.GetQueueCount() > 0)
                    messenger.ClearQueue();

                if (messenger.Status())
                    messenger.SendOSDState(false);

            }
        }

        /// <summary>
        /// Re-enters itself on the UI thread with a blocking Invoke when called from another
        /// thread. Every theme instance that exists is stopped, whichever ID is passed, and then
        /// the method waits 200 ms on the UI thread before clearing the OSD.
        /// </summary>
        private void StopAllTheme(int nLast)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => StopAllTheme(nLast));
                return;
            }

            if (this.DataThemeA != null) this.DataThemeA.StopTheme();
            if (this.albumValue != null) this.albumValue.StopTheme();
            if (this.clockValue != null) this.clockValue.StopTheme();
            if (this.calendarValue != null) this.calendarValue.StopTheme();
            if (this.memoValue != null) this.memoValue.StopTheme();
            if (this.controlValue != null) this.controlValue.StopTheme();
            if (this.webcamValue != null) this.webcamValue.StopTheme();
            if (weatherValue != null) this.weatherValue.StopTheme();
            if (rssValue != null) this.rssValue.StopTheme();
                                       
            System.Threading.Thread.Sleep(200);
            CleanOSDFrame();
        }

        // 當視窗加載完成時添加事件
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire while the control is not hosted in a window; in that case neither
            // the drag hook nor the timer is set up.
            if (Window.GetWindow(this) == null)
            {
                return;
            }
            // The thumb is reached through the slider template's PART_Track; if the template has
            // no such part, drag completion is not hooked and only the debounce path sends
            // brightness.
            var track = _BrightnessSlider.Template.FindName("PART_Track", _BrightnessSlider) as Track;
            if (track != null)
            {
                track.Thumb.DragCompleted += Thumb_DragCompleted;
            }

            // The timer is created before the ready flag is set, so _BrightnessSlider_ValueChanged
            // never restarts a timer that does not exist yet.
            InitBrightnessTimer();
            _brightnessUiReady = true;
        }

        /// <summary>
        /// Stops both timers and clears them, so the next SELLANOR_DemoMode call creates new ones
        /// with its own intervals, then detaches the mouse-down activity handler.
        /// </summary>
        private void SELLANOR_DemoModeStop()
        {
            // 停止定時器
            if (this.themeSwitchTimer != null)
            {
                this.themeSwitchTimer.Stop();
            }
            this.themeSwitchTimer = null;

            // 停止定時器
            if (this.inactivityTimer != null)
            {
                this.inactivityTimer.Stop();
            }
            this.inactivityTimer = null;
            
            // 移除事件處理
            this.RemoveHandler(MouseDownEvent, new RoutedEventHandler(UserActivityHandler));

            System.Console.WriteLine("SELLANOR_DemoMode:End...");

        }

        /// <summary>
        /// Timers are created only when null, so intervals from an earlier call remain until
        /// SELLANOR_DemoModeStop clears them. Only the switch timer starts here; the inactivity
        /// timer starts on the first user click.
        /// </summary>
        private void SELLANOR_DemoMode(int SwitchPeriodMinutes,int InactivityPeriodMinutes)
        {
            // 初始化定時器和事件
            System.Console.WriteLine(string.Format("SELLANOR_DemoMode({0},{1})",this.SwitchDemoCount, InactivityPeriodMinutes));

            if (this.themeSwitchTimer == null)
            {
                this.themeSwitchTimer = new System.Windows.Threading.DispatcherTimer();
                this.themeSwitchTimer.Interval = TimeSpan.FromMinutes(SwitchPeriodMinutes);
                this.themeSwitchTimer.Tick += ThemeSwitchTimer_Tick;
            }

            if (this.inactivityTimer == null)
            {
                this.inactivityTimer = new System.Windows.Threading.DispatcherTimer();
                this.inactivityTimer.Interval = TimeSpan.FromMinutes(InactivityPeriodMinutes);
                this.inactivityTimer.Tick += InactivityTimer_Tick;
            }

            themeSwitchTimer.Start();
            // Passing true for handledEventsToo makes clicks that child controls have already
            // handled still count as user activity.
            this.AddHandler(MouseDownEvent, new RoutedEventHandler(UserActivityHandler), true);

            System.Console.WriteLine("SELLANOR_DemoMode:Start...");
        }

        /// <summary>
        /// Advances the ID with (n % themeCount) + 1: with themeCount 8, theme 7 goes to 8 and 8
        /// wraps to 1. SwitchTheme is called without a registry write, so demo rotation does not
        /// change the saved start theme.
        /// </summary>
        private void ThemeSwitchTimer_Tick(object sender, EventArgs e)
        {
            // 主題切換邏輯

            nCurrentStartTheme = (nCurrentStartTheme % this.themeCount) + 1;

            StopAllTheme(nCurrentStartTheme);
            SwitchTheme(nCurrentStartTheme);

            // 在切換UI時執行的操作
            System.Console.WriteLine(string.Format("SELLANOR_DemoMode:ThemeSwitchTimer_Tick({0}) : switch Theme({1})", SwitchDemoCount, nCurrentStartTheme));

            SwitchDemoCount++;

        }

        /// <summary>
        /// Acts as a one-shot: it stops itself and resumes theme rotation after the quiet period
        /// ends.
        /// </summary>
        private void InactivityTimer_Tick(object sender, EventArgs e)
        {
            // 在無操作超過指定時間後的處理邏輯
            inactivityTimer.Stop();
            themeSwitchTimer.Start();
            System.Console.WriteLine(string.Format("SELLANOR_DemoMode:{0}分鐘無操作後，重新啟動主題切換定時器",InactivityPeriodMinutes));
           
        }

        // 這是一個處理用戶活動的方法
        private void UserActivityHandler(object sender, RoutedEventArgs e)
        {
            // 在這裡處理用戶活動的邏輯，例如暫停主題切換定時器並重新啟動無操作定時器
            themeSwitchTimer.Stop();
            inactivityTimer.Stop();
            inactivityTimer.Start();
            System.Console.WriteLine("SELLANOR_DemoMode:有使用者操作時，暫停主題切換定時器，重新啟動無操作定時器");
        }

        /// <summary>
        /// Stops both demo timers but keeps the instances, so a later SELLANOR_DemoMode call reuses
        /// them with their old intervals.
        /// </summary>
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // 停止定時器
            if (themeSwitchTimer != null)
            {
                themeSwitchTimer.Stop();
            }
            if (inactivityTimer != null)
            {
                inactivityTimer.Stop();
            }
        }


        // 方法來查找與指定 VID 和 PID 匹配的串口
        public static string FindComPortByVidPid(string vid, string pid)
        {
            using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_SerialPort"))
            {
                foreach (ManagementObject queryObj in searcher.Get())
                {
                    string deviceId = (string)queryObj.GetPropertyValue("DeviceID");
                    string pnpDeviceId = (string)queryObj.GetPropertyValue("PNPDeviceID");

                    // 檢查是否匹配 VID 和 PID
                    if (pnpDeviceId.Contains($"VID_{vid}") && pnpDeviceId.Contains($"PID_{pid}"))
                    {
                        return deviceId; // 返回匹配的 COM 端口
                    }
                }
            }
            return null; // 如果沒有找到，返回 null
        }


        /// <summary>
        /// Checks the first selector button whose Tag text equals tagValue; the tag is an int, so
        /// "3" matches the button created with tag 3.
        /// </summary>
        public void SelectDisplayThemeByTag(string tagValue)
        {
            foreach (var child in displayThemePanel.Children)
            {
                if (child is DisplayMode displayMode)
                {
                    if (displayMode.Tag.ToString() == tagValue)
                    {
                        displayMode.IsChecked = true;
                        break;
                    }
                }
            }
        }


        // 切換顯示模式
        private void SwitchTheme(int nThemeID, bool bUpdateReg = false)
        {
            this.nCurrentStartTheme = nThemeID;

            if (settingsManager != null)
            {
                if (bUpdateReg)
                {
                    settingsManager.SetDWordValue("LastStartLCDTheme", nCurrentStartTheme);
                }
            }
          

            if (!bUpdateReg)
            {
                this.SelectDisplayThemeByTag(nThemeID.ToString());
            }


            // For example, ID 3 shows DataThemeA and starts it with argument 4, the four-part
            // layout.
            switch (nThemeID) // Theme ID
            {
                case 1: // 資料顯示樣式(上下半部)
                    if (DataThemeA == null)
                        DataThemeA = new DataStreamTheme2(this.messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    contentControl.Content = DataThemeA;
                    DataThemeA.StartTheme(this.messenger, 1);
                    break;
                case 2: // 資料顯示樣式(全部)
                    if (DataThemeA == null)
                        DataThemeA = new DataStreamTheme2(this.messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    contentControl.Content = DataThemeA;
                    DataThemeA.StartTheme(this.messenger, 2);
                    break;
                case 3: // 資料顯示樣式(四等分)
                    if (DataThemeA == null)
                        DataThemeA = new DataStreamTheme2(this.messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    contentControl.Content = DataThemeA;
                    DataThemeA.StartTheme(this.messenger, 4);
                    break;
                case 4: // 時間顯示樣式
                    if (clockValue == null)
                        clockValue = new ClockStreamTheme(this.messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    contentControl.Content = clockValue;
                    clockValue.StartTheme(this.messenger);
                    break;
                case 5: // 日曆顯示樣式
                    if (calendarValue == null)
                        calendarValue = new CalendarStreamTheme(this.messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    this.contentControl.Content = calendarValue;
                    calendarValue.StartTheme(this.messenger);
                    break;
                case 6: // 相簿顯示樣式
                    if (albumValue == null)
                        albumValue = new AlbumStreamTheme(this.messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    this.contentControl.Content = albumValue;
                    albumValue.StartTheme(this.messenger);
                    break;
                case 7: // 筆記顯示樣式
                    if (memoValue == null)
                        memoValue = new MemoStreamTheme(this.messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    contentControl.Content = memoValue;
                    memoValue.StartTheme(messenger);
                    break;
                case 8: // 天氣顯示樣式
                    if (weatherValue == null)
                        weatherValue = new WeatherTheme(this.messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    contentControl.Content = weatherValue;
                    weatherValue.StartTheme(messenger);
                    break;
                case 9: // RSS 顯示樣式
                    if (rssValue == null)
                        rssValue = new RSSTheme(this.messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    contentControl.Content = rssValue;
                    rssValue.StartTheme(messenger);
                    break;
                case 10: // Advance
                    if (controlValue == null)
                        controlValue = new AdvSetupTheme(this.messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    contentControl.Content = controlValue;
                    controlValue.StartTheme(messenger);
                    break;
                case 11: // WebCam
                    if (webcamValue == null)
                        webcamValue = new WebCamTheme(this.messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    contentControl.Content = webcamValue;
                    webcamValue.StartTheme(messenger);
                    break;
                // An unknown ID falls back to theme 1 and writes 1 to the registry even when
                // bUpdateReg is false.
                default: // 資料顯示樣式(上下半部)
                    if (DataThemeA == null)
                        DataThemeA = new DataStreamTheme2(this.messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    this.contentControl.Content = DataThemeA;
                    DataThemeA.StartTheme(this.messenger, 1);
                    this.nCurrentStartTheme = 1;
                    settingsManager.SetDWordValue("LastStartLCDTheme", this.nCurrentStartTheme);
                    break;
            }

            // After every switch on a live link the device gets the same resume, timestamp and
            // connect trio that startConnect sends.
            if (this.messenger != null && this.messenger.Status())
            {
                this.messenger.SendPowerState(PowerState.pw_resume, false);
                this.messenger.SendTimeStamp(0, true);
                this.messenger.SendConn(0);
            }
        }

        /// <summary>
        /// Reads the theme ID from the frame's Tag, stops the running theme, then switches and
        /// saves the new ID as the start theme.
        /// </summary>
        private void ThemeOptions_Border_MouseDown(
            object sender, MouseButtonEventArgs e)
        {
            var s = sender as RadioButtonLCDFrame;

            int nThemeID = Convert.ToInt32(s.Tag);

            StopAllTheme(this.nCurrentStartTheme);


            SwitchTheme(nThemeID, true);
        }
        /// <summary>
        /// Handler wired to every selector button by AddDisplayMode; it stops the current theme
        /// before starting the clicked one and saves the choice.
        /// </summary>
        private void RadioButtonLCDFrame_Click(object sender, RoutedEventArgs e)
        {
            int nThemeID = Convert.ToInt32((sender as DisplayMode).Tag);

            StopAllTheme(this.nCurrentStartTheme);

            SwitchTheme(nThemeID, true);
        }
        // 添加元素
        private void AddDisplayMode(int tag, string note, Geometry svgDataIcon)
        {

            var displayMode = new DisplayMode
            {
                Note = note,
                SVGDataIcon = svgDataIcon,
                EfTy = 0, // 設置效果類型為實心
                StrokeThickness1 = 0.1,
                Margin = new Thickness(0, 0, 10, 0),
                Tag = tag // 用於標識的唯一ID
            };

            displayMode.FontSize = 36;
            displayMode.FontFamily = new System.Windows.Media.FontFamily("pack://application:,,,/Fonts/Poppins/#Poppins Medium");

            displayMode.Click += RadioButtonLCDFrame_Click;

            displayThemePanel.Children.Add(displayMode);
        }

        /// <summary>
        /// Resolves the icon by resource key with FindResource, which throws if the key is not in
        /// the application resources.
        /// </summary>
        private void AddDisplayMode(int tag, string note, string strSvgDataIcon)
        {

            var displayMode = new DisplayMode
            {
                Note = note,
                SVGDataIcon = System.Windows.Application.Current.FindResource(strSvgDataIcon) as System.Windows.Media.Geometry,
                EfTy = 0, // 設置效果類型為實心
                StrokeThickness1 = 0.1,
                Margin = new Thickness(0, 0, 10, 0),
                Tag = tag // 用於標識的唯一ID
            };

            displayMode.Click += RadioButtonLCDFrame_Click;

            displayThemePanel.Children.Add(displayMode);
        }

        // 刪除元素
        private void RemoveDisplayMode(int tag)
        {
            var displayModeToRemove =
                displayThemePanel.Children.OfType<DisplayMode>().FirstOrDefault(dm => Convert.ToInt32(dm.Tag) == tag);

            if (displayModeToRemove != null)
            {
                displayThemePanel.Children.Remove(displayModeToRemove);
            }
        }

        // 清空按鈕
        private void ClearDisplayModes()
        {
            // 需要先轉換成 List 來避免修改集合時出錯
            foreach (var displayMode in displayThemePanel.Children.OfType<DisplayMode>().ToList())
            {
                displayThemePanel.Children.Remove(displayMode);
            }
        }

        // 加載顯示模式
        public void LoadDisplayTheme()
        {
            ClearDisplayModes();

            var languageResource = System.Windows.Application.Current.Resources;
            // Returns null for a missing key, since the indexer result is cast with as, and that
            // button is then shown without a label.
            string GetLocalizedString(string key) => languageResource[key] as string;

            if (this.nTotalTheme > 0)
            {
                AddDisplayMode(1, GetLocalizedString("StrLcdOneBlock"), "SVG-Block_1");
            }
            if (this.nTotalTheme > 1)
            {
                AddDisplayMode(2, GetLocalizedString("StrLcdTwoBlock"), "SVG-Block_2");
            }
            if (this.nTotalTheme > 2)
            {
                AddDisplayMode(3, GetLocalizedString("StrLcdFourBlock"), "SVG-Block_4");
            }
            if (this.nTotalTheme > 3)
            {
                AddDisplayMode(4, GetLocalizedString("StrLcdClock"), "SVG-Clock");
            }
            if (this.nTotalTheme > 4)
            {
                AddDisplayMode(5, GetLocalizedString("StrLcdCalendar"), "SVG-Calendar");
            }
            if (this.nTotalTheme > 5)
            {
                AddDisplayMode(6, GetLocalizedString("StrLcdGallery"), "SVG-Image");
            }
            if (this.nTotalTheme > 6)
            {
                AddDisplayMode(7, GetLocalizedString("StrLcdNote"), "SVG-Note");
            }
            if (this.nTotalTheme > 7)
            {
                AddDisplayMode(8, "Weather", "SVG-Note");
            }
            if (this.nTotalTheme > 8)
            {
                AddDisplayMode(9, "RSS", "SVG-Note");
            }
            if (this.nTotalTheme > 9)
            {
                AddDisplayMode(10, "Advanced", "SVG-Gear");
            }
            if (this.nTotalTheme > 10)
            {
                AddDisplayMode(11, "WebCam", "SVG-Lens");
            }

        }

        /// <summary>
        /// Order matters: settings first to get the start theme and registry managers, buttons next
        /// so SwitchTheme can check one, then the connection, because the theme constructors
        /// receive the messenger.
        /// </summary>
        public void LoadFirst()
        {
            LoadSettings();
            LoadDisplayTheme();

            // The result is ignored; after this call the messenger exists but may not be live, and
            // themes are built against it either way.
            this.startConnect();


            switch (nCurrentStartTheme) // Theme ID
            {
                case 1: // 資料顯示樣式(上下半部)
                    if (DataThemeA == null)
                        DataThemeA = new DataStreamTheme2(this.messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    break;
                case 2: // 資料顯示樣式(全部)
                    if (DataThemeA == null)
                        DataThemeA = new DataStreamTheme2(this.messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    break;
                case 3: // 資料顯示樣式(四等分)
                    if (DataThemeA == null)
                        DataThemeA = new DataStreamTheme2(this.messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    break;
                case 4: // 時間顯示樣式
                    if (clockValue == null)
                        clockValue = new ClockStreamTheme(this.messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    break;
                case 5: // 日曆顯示樣式
                    if (calendarValue == null)
                        calendarValue = new CalendarStreamTheme(this.messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    break;
                case 6: // 相簿顯示樣式
                    if (albumValue == null)
                        albumValue = new AlbumStreamTheme(this.messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    break;
                case 7: // 筆記顯示樣式
                    if (memoValue == null)
                        memoValue = new MemoStreamTheme(this.messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    break;
                case 8: // 天氣顯示樣式
                    if (weatherValue == null)
                        weatherValue = new WeatherTheme(this.messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    break;
                case 9: // RSS 顯示樣式
                    if (rssValue == null)
                        rssValue = new RSSTheme(this.messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    break;
                case 10: // Advance
                    if (controlValue == null)
                        controlValue = new AdvSetupTheme(this.messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    break;
                case 11: // WebCam
                    if (webcamValue == null)
                        webcamValue = new WebCamTheme(this.messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    break;
                default: // 資料顯示樣式(上下半部)
                    nCurrentStartTheme = 1;
                    if (DataThemeA == null)
                        DataThemeA = new DataStreamTheme2(this.messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    settingsManager.SetDWordValue("LastStartLCDTheme", nCurrentStartTheme);
                    break;
            }

            // The switch runs without a registry write, so starting up checks the saved theme's
            // button and leaves LastStartLCDTheme unchanged.
            this.bFirstRun = false;
            SwitchTheme(nCurrentStartTheme);
        }


        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {


        }


        /// <summary>
        /// Stops a live messenger, disposes it if it is disposable, logs any exception and clears
        /// the field in finally, so the next startConnect builds a fresh messenger.
        /// </summary>
        private void destroyConnect()
        {

            if (messenger == null)
                return;

            try
            {
                if (messenger.Status())
                {
                    messenger.SafeStop(0x71);
                }
                if (messenger is IDisposable d)
                {
                    d.Dispose();
                }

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
        /// Uses the given port or searches for one. A COM port selects a serial transport at 115200
        /// baud; with no port it falls back to HID using the integer IDs. A new messenger is
        /// subscribed before Start so early messages reach Messenger_DataReceived. An existing
        /// messenger keeps its original transport and subscription and is only restarted. Returns
        /// true when the link ends up live.
        /// </summary>
        private bool startConnect(string? strCOM = null)
        {
            if(strCOM == null)
            { 
                strCOM = FindComPortByVidPid(MainLCDDisplay.ChioneLCD2Main.strUSB_vid, MainLCDDisplay.ChioneLCD2Main.strUSB_pid);
            }
        
            if (strCOM != null)
            {
                if (messenger == null)
                {
                    messenger = new SerialMessenger(new SerialTransport(strCOM, 115200), 1024);
                    messenger!.DataReceived += Messenger_DataReceived;
                    messenger?.Start();

                    if (messenger.Status())
                    {
                        // The stream-only flag and the timer-out message are sent only when a
                        // messenger is first created, not on the restart paths below.
                        messenger.bOnlySupportStream = true;
                        messenger.SendPowerState(PowerState.pw_resume, false);
                        messenger.SendTimeStamp(0, true);
                        messenger.SendConn(0);
                        messenger.SendTimerOut(0, false);
                        return true;
                    }
                }
                else 
                {
                    // A live link is stopped and started again; a link that was live beforehand
                    // counts as connected here, whatever Status reports after the restart.
                    if (messenger.Status())
                    {
                        messenger.SafeStop(0x71);
                        messenger.Start();
                        if (messenger.Status())
                        {
                            messenger.SendPowerState(PowerState.pw_resume, false);
                            messenger.SendTimeStamp(0, true);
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
                            messenger.SendTimeStamp(0, true);
                            messenger.SendConn(0);
                            return true;
                        }
                    }
                }
            }
            else
            {
                // No matching COM port was found, so the device is reached through the HID
                // transport with the same message buffer size.
                if (messenger == null)
                {
                    messenger = new SerialMessenger(
                          new HidTransport(                    // ← 這裡換成 HID 傳輸
                          MainLCDDisplay.ChioneLCD2Main.hexUSB_vid,       // VID
                          MainLCDDisplay.ChioneLCD2Main.hexUSB_pid,        // PID
                          1025
                      ), 1024);
                    messenger.DataReceived += Messenger_DataReceived;
                    messenger?.Start();

                    if (messenger.Status())
                    {
                        messenger.bOnlySupportStream = true;
                        messenger.SendPowerState(PowerState.pw_resume, false);
                        messenger.SendTimeStamp(0, true);
                        messenger.SendConn(0);
                        messenger.SendTimerOut(0, false);
                        return true;
                    }
                }
                else
                {
                    if (messenger.Status())
                    {
                        messenger.SafeStop(0x71);
                        messenger.Start();
                        if (messenger.Status())
                        {
                            messenger.SendPowerState(PowerState.pw_resume, false);
                            messenger.SendTimeStamp(0, true);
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
                            messenger.SendTimeStamp(0, true);
                            messenger.SendConn(0);
                            return true;
                        }

                    }
                }
            }


            return false;
        }

        /// <summary>
        /// Returns the first balanced {...} span by tracking brace depth. For "ok{"a":{"b":1}}x"
        /// the depth goes 1, 2, 1, 0 and the slice from the first '{' to the last '}' is returned.
        /// Braces inside JSON strings also count, a leading '}' pushes the depth below zero so
        /// nothing afterwards can balance, and an unclosed object yields null.
        /// </summary>
        private static string? ExtractFirstJsonObject(string input)
        {
            int depth = 0, start = -1;
            for (int i = 0; i < input.Length; i++)
            {
                if (input[i] == '{')
                {
                    if (depth == 0) start = i;
                    depth++;
                }
                else if (input[i] == '}')
                {
                    depth--;
                    if (depth == 0 && start >= 0)
                        return input.Substring(start, i - start + 1);
                }
            }
            return null; // 找不到完整物件
        }

        /// <summary>
        /// Forwards every message to each created theme on the calling thread, then queues the
        /// page's own handling on the UI dispatcher. Code 100 marks the device connected, 101
        /// disconnected, 102 to 104 count failures, 1102 toggles real-time display off and on, and
        /// 201 parses the device's JSON status report.
        /// </summary>
        private void Messenger_DataReceived(int returncode, long nQueueSN, string ReceivedMessage)
        {
            if (DebugMode == 65280)
                Console.WriteLine(string.Format("SELLANOR: Messenger_DataReceived returncode {0} nQueueSN {1} ReceivedMessage {2}", returncode, nQueueSN, ReceivedMessage));

            if (this.DataThemeA != null) this.DataThemeA.Messenger_DataReceived(returncode, nQueueSN, ReceivedMessage);
            if (this.clockValue != null) this.clockValue.Messenger_DataReceived(returncode, nQueueSN, ReceivedMessage);
            if (this.calendarValue != null) this.calendarValue.Messenger_DataReceived(returncode, nQueueSN, ReceivedMessage);
            if (this.albumValue != null) this.albumValue.Messenger_DataReceived(returncode, nQueueSN, ReceivedMessage);
            if (this.memoValue != null) this.memoValue.Messenger_DataReceived(returncode, nQueueSN, ReceivedMessage);
            if (this.webcamValue != null) this.webcamValue.Messenger_DataReceived(returncode, nQueueSN, ReceivedMessage);
            if (weatherValue != null) this.weatherValue.Messenger_DataReceived(returncode, nQueueSN, ReceivedMessage);
            if (rssValue != null) this.rssValue.Messenger_DataReceived(returncode, nQueueSN, ReceivedMessage);

            // BeginInvoke returns at once, so the UI updates below run after this method has
            // returned, using the captured message text.
            Dispatcher.BeginInvoke((Action)(() =>
            {
                switch (returncode)
                {
                    case 0:
                    case 1: // Device Disconnect
                    case 10:
                    case 20:
                    case 21:
                        break;
                    case 100: // Connect
                        nTryCount = 0;

                        bDeviceConnected = true;
                        break;
                    case 101: // Disconnect
                        bDeviceConnected = false;
                        break;
                    case 102: // Send Cmd timeout
                    case 103: // Receive Cmd timeout
                    case 104: // Receive Device Error
                        // The counter is not reset after stopping, so the 37th consecutive failure
                        // triggers SafeStop and every later failure calls it again until a 100 or
                        // 201 arrives.
                        nTryCount++;
                        if (nTryCount >36)
                        {
                            if (messenger  != null)
                            {
                                messenger.SafeStop(0x65);
                            }
                        }
                        break;

                    case 105: // Send Cmd Fatal error
                    case 106: // Send Cmd Wrong data size
                    case 107: // Receive Cmd Wrong data size
                    case 108: // Receive Cmd Fatal error
                    case 109: // Receive Device Fatal Error
                    case 110: // Receive Cmd CRC Checksum Fatal error or code have been change
                        break;
                    case 97:
                    case 98:
                    case 99:
                        break;
                    case 1102:
                        if (messenger != null && messenger.Status())
                        {
                            // Display mode is turned off, the UI thread waits 100 ms, then it is
                            // turned back on; both calls return queue numbers.
                            lCurrentQueueSN = messenger.RealTimeDisplayMode(false);
                            System.Threading.Thread.Sleep(100);
                            lCurrentQueueSN = messenger.RealTimeDisplayMode(true);
                        }
                        break;
                    case 201:
                        nTryCount = 0;
                        // 合併後的字串
                        if (ReceivedMessage.Contains("version"))
                        {
                            // 🔍 只抽取真正的 JSON 物件
                            string? jsonOnly = ExtractFirstJsonObject(ReceivedMessage);

                            Console.WriteLine(OEMManager.Current.APP_NAME +
                                              ": System:" + strUSB_pid + " : " + ReceivedMessage);
                            var p = JsonConvert.DeserializeObject<MyFWInfoData>(jsonOnly);

                            if (p != null)
                            {
                                int nBrightness = p.Brightness;
                                int nDegree = p.Degree;
                                int nMode = p.Mode;
                                int nOSD = p.OsdState;
                                string nOS = p.OS;
                                var nPid = p.ProductId;
                                int nSpace = p.Space;
                                int nLogo = p.Logo;
                                int nTimeout = p.Timeout;

                                // A value of -1 means the field was not reported and leaves the
                                // stored setting untouched; the space value is saved as received.
                                if (nSpace != -1)
                                {
                                    int nSpace2 = (int)(nSpace / 1024.0f);

                                    settingsManager.SetDWordValue("HD Space", nSpace);
                                }
                                // Setting the slider raises ValueChanged, so once the page has
                                // loaded the reported value is also scheduled through the 200 ms
                                // debounce and sent back unless it equals the last applied value.
                                if (nBrightness != -1)
                                {
                                    int nValue = nBrightness;
                                    settingsManager.SetDWordValue("Brightness", nValue);
                                    _BrightnessSlider.Value = nValue;
                                    _BrightnessValue.Text = nValue.ToString() + "%";
                                    BrightnessSliderValue = nValue;
                                }
                                if (nLogo != -1)
                                {
                                    settingsManager.SetDWordValue("Logo", nLogo);
                                }
                                // StartupScreenMode takes the reported value even when it is -1;
                                // only 1 and 2 change a radio button.
                                StartupScreenMode = nLogo;
                                switch (StartupScreenMode)
                                {
                                    case 1: // 預設值
                                        if (StartupScreen_Default.IsChecked == false)
                                            StartupScreen_Default.IsChecked = true;
                                        break;
                                    case 2: // 自訂值
                                        if (StartupScreen_Custom.IsChecked == false)
                                            StartupScreen_Custom.IsChecked = true;
                                        break;
                                    default:
                                        break;
                                }

                                if (nLogo != -1)
                                {
                                    settingsManager.SetDWordValue("Timeout", nTimeout);
                                }

                                // 90 and 270 check radio buttons 2 and 4, 0 and 180 leave the
                                // radios as they are, and any other angle checks radio 2 but
                                // records 0. For example, 45 checks radio 2 and sets
                                // RotateDirValue to 0.
                                RotateDirValue = nDegree;
                                switch (nDegree)
                                {
                                    case 90:
                                        if (radioDegree2.IsChecked == false)
                                            radioDegree2.IsChecked = true;
                                        break;
                                    case 270:
                                        if (radioDegree4.IsChecked == false)
                                            radioDegree4.IsChecked = true;
                                        break;
                                    case 0:
                                        break;
                                    case 180:
                                        break;
                                    default:
                                        if (radioDegree2.IsChecked == false)
                                            radioDegree2.IsChecked = true;
                                        RotateDirValue = 0;
                                        break;
                                }

                                // Forwards the slider value and rotation to the themes as local
                                // codes 1000 and 2000.
                                this.SetBrightnessRotate();


                                settingsManager.SetDWordValue("Degree", nDegree);
                                settingsManager.SetDWordValue("Mode", nMode);
                                ModeSetting = nMode;
                                // The low nibble of the mode word selects the clock position: mode
                                // 0x23 gives 3 and checks HWTimePosC. Values 4 to 15 match no case
                                // and leave the radios unchanged.
                                HWTimePOS = ModeSetting & 0x0F;
                                Console.WriteLine(string.Format("SELLANOR: Messenger_DataReceived() :Mode:{0} , TimePOS: {1}",
                                    ModeSetting, HWTimePOS));
                                switch (HWTimePOS)
                                {
                                    case 0:
                                        if (HWTimePosOFF.IsChecked == false)
                                            HWTimePosOFF.IsChecked = true;

                                        break;
                                    case 1:
                                        if (HWTimePosA.IsChecked == false)
                                            HWTimePosA.IsChecked = true;

                                        break;
                                    case 2:
                                        if (HWTimePosB.IsChecked == false)
                                            HWTimePosB.IsChecked = true;

                                        break;
                                    case 3:
                                        if (HWTimePosC.IsChecked == false)
                                            HWTimePosC.IsChecked = true;

                                        break;
                                }

                                // 裝置名稱
                                string strSN = p.SN ?? "Unknown";
                                settingsManager.SetStringValue("SN", strSN);

                                // The version fields and SN text are refreshed only when the
                                // report carries a Version object; the SN value is saved to the
                                // registry either way.
                                if (p.Version != null)
                                {
                                    // 取得 Application, Hardware, Firmware 版本
                                    string strAppVersion = p.Version.App ?? "Unknown";
                                    string strFwVersion = p.Version.Firmware ?? "Unknown";
                                    string strHwVersion = p.Version.Hardware ?? "Unknown";
                                    strFWVersion_AP = strAppVersion.TrimStart('V'); // 移除開頭的 'V'

                                    // 輸出或使用這些值
                                    settingsManager.SetStringValue("AP Version", strAppVersion);
                                    settingsManager.SetStringValue("F/W Version", strFwVersion);
                                    settingsManager.SetStringValue("H/W Version", strHwVersion);

                                    APVerText.Text = strAppVersion;
                                    FWVerText.Text = strFwVersion;
                                    HWVerText.Text = strHwVersion;
                                    SNText.Text = strSN;


                                    // The else pairs with the inner if, so the protocol flag
                                    // changes only on a live link: an app version earlier than
                                    // V1.0.10 switches on the old protocol, and any other version
                                    // switches it off.
                                    if (messenger != null && messenger.Status())
                                        if (GallaRo.GACommanFun.IsVersionBefore(strAppVersion, "V1.0.10"))
                                            messenger.bUseOldProtocol = true;
                                        else
                                        {
                                            messenger.bUseOldProtocol = false;
                                        }
                                }
                            }
                        }

                        break;
                }
            }));
        }
        #region 亮度與旋轉
        public void Open_Warning_MessageBox()
        {
        }

        public void Close_Warning_MessageBox()
        {
        }

        /// <summary>
        /// i picks one overlay panel: 1 brightness with keyboard focus on the slider, 2 rotation, 3
        /// waiting, 5 advance, 6 video cropping. The rest are hidden. With 4 the overlay and
        /// waiting box collapse and every panel ends up hidden.
        /// </summary>
        public void Open_Brightness_Rotation_Waiting(int i = 1) //i==1 Brightness window  ;i==2 Rotation window ; i==3 Waiting window ; i=4 other Page
        {
            ViewWindow.Visibility = Visibility.Visible;
            _Brightness.Visibility = (i == 1 ? Visibility.Visible : Visibility.Hidden);
            _Rotation.Visibility = (i == 2 ? Visibility.Visible : Visibility.Hidden);
            _WaitingBox.Visibility = (i == 3 ? Visibility.Visible : Visibility.Hidden);
            if (i == 1)
            {
                _BrightnessSlider.Focus();
                Keyboard.Focus(_BrightnessSlider); // 再次設定焦點，確保鍵盤事件有效

            }
            if (i == 4)
            {
                ViewWindow.Visibility = Visibility.Collapsed;
                _WaitingBox.Visibility = Visibility.Collapsed;
            }
            _Advance.Visibility = (i == 5 ? Visibility.Visible : Visibility.Hidden);
            VideoCropping.Visibility = (i == 6 ? Visibility.Visible : Visibility.Hidden);
        }

        /// <summary>
        /// Hides the overlay and pushes the current slider value and rotation to the themes.
        /// </summary>
        public void Close_Brightness_Rotation()
        {
            ViewWindow.Visibility = Visibility.Collapsed;
            SetBrightnessRotate();
        }

        /// <summary>
        /// Sends the slider value directly, without the debounce and without updating
        /// _lastAppliedBrightness.
        /// </summary>
        private void _BrightnessSlider_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            SetBrightness();
        }

        /// <summary>
        /// Reads the slider into BrightnessSliderValue, then feeds it and RotateDirValue to each
        /// created theme as messages 1000 and 2000 through their receive handlers, not through the
        /// device.
        /// </summary>
        public void SetBrightnessRotate()
        {
            BrightnessSliderValue = (int)_BrightnessSlider.Value;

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
        /// Setting Value raises ValueChanged, so once the page is loaded this value is also
        /// scheduled for sending after the debounce.
        /// </summary>
        public void SetValue_Brightness(double i)
        {
            _BrightnessSlider.Value = i;
            _BrightnessValue.Text = i.ToString() + "%";

        }

        /// <summary>
        /// i is one-based: 1 checks the first child of StackPanel_Rotation. An index outside the
        /// panel throws, and so does a child that is not a RadioButton.
        /// </summary>
        public void SetValue_Rotation(int i)
        {
            ((System.Windows.Controls.RadioButton)StackPanel_Rotation.Children[i - 1]).IsChecked = true;

        }

        private void Border_MouseDownSetBrightness(object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Sends the matching direction and records the angle only on a live link; otherwise the
        /// radio changes but RotateDirValue keeps its old angle.
        /// </summary>
        private void Rotation_RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            var rb = sender as System.Windows.Controls.RadioButton;
            if (rb == null)
            {
                return;
            }

            if (messenger != null && messenger.Status())
            {
                if (rb == radioDegree1)
                {
                    lCurrentQueueSN = messenger.SendDirection(RotateDir.DirNormal);
                    RotateDirValue = 0;
                }
                else if (rb == radioDegree2)
                {
                    lCurrentQueueSN = messenger.SendDirection(RotateDir.Dir90Deg);
                    RotateDirValue = 90;
                }
                else if (rb == radioDegree3)
                {
                    lCurrentQueueSN = messenger.SendDirection(RotateDir.Dir180Deg);
                    RotateDirValue = 180;
                }
                else if (rb == radioDegree4)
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

        // 初始化計時器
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
        /// Each change restarts the timer, so only the value left after 200 ms without change is
        /// sent; for example, arrow keys going 40, 41, 42 quickly send 42 once. While dragging,
        /// nothing is scheduled and the mouse-up handler sends instead.
        /// </summary>
        private void _BrightnessSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!_brightnessUiReady) return;               // ← 保護
            int newValue = (int)e.NewValue;
            _BrightnessValue.Text = $"{newValue} %";
            _pendingBrightness = newValue;

            if (_isDraggingBrightness)
            {
                return;                 // skip while dragging
            }
            _brightnessApplyTimer.Stop();
            _brightnessApplyTimer.Start();

        }
        // 當使用者按下滑鼠左鍵開始拖動時調用
        private void _BrightnessSlider_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _isDraggingBrightness = true;
            _brightnessApplyTimer.Stop();
        }

        // 當使用者松開滑鼠左鍵結束拖動時調用
        private void _BrightnessSlider_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            _isDraggingBrightness = false;
            ApplyBrightness(_pendingBrightness);   // send ONE final value
        }

        // 實際發送到 LCD 的統一函式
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

        // =========================================================
        private void SetLcdBrightness(int value)
        {
            if (messenger != null && messenger.Status())
            {
                lCurrentQueueSN = messenger.SendBrightness(value);   // ← protocol send
                _BrightnessValue.Text = $"{value.ToString()}%";
            }
        }


        private void Thumb_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            SetBrightness();
        }
        /// <summary>
        /// Sends the slider's current value without the debounce; it does not update
        /// _lastAppliedBrightness.
        /// </summary>
        private void SetBrightness()
        {

            int nValue = (int)_BrightnessSlider.Value;

            if (messenger != null && messenger.Status())
            {

                lCurrentQueueSN = messenger.SendBrightness(nValue);
                _BrightnessValue.Text = $"{nValue.ToString()}%";

            }

        }

        /// <summary>
        /// 0xff means reuse the current HWTimePOS. A nonzero position first sends preset 0 and then
        /// the position, while position 0 sends only preset 0.
        /// </summary>
        public void ResetClockPosition(int TimePOS)
        {
            if (TimePOS == 0xff) TimePOS = HWTimePOS;

            if (TimePOS != 0x00)
                lCurrentQueueSN = messenger.SendPresetThemeId(0);

            lCurrentQueueSN = messenger.SendPresetThemeId(TimePOS);

            Console.WriteLine(string.Format("{0}: ChioneLCD5: ResetClockPosition {1}",OEMManager.Current.APP_NAME, TimePOS));
        }

        /// <summary>
        /// Rebuilds the mode word by keeping its upper bits and replacing the low nibble:
        /// ModeSetting 0x31 with position C gives (0x31 &amp; 0xFFF0) | 3 = 0x33. The mask also
        /// drops bits above 15. ModeSetting itself stays as the device last reported it.
        /// </summary>
        private void HWTime_RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            int nModeSetting = 0;
            var rb = sender as System.Windows.Controls.RadioButton;
            if (rb == null)
            {
                return;
            }

            if (messenger != null && messenger.Status())
            {
                if (rb == HWTimePosA)
                {
                    HWTimePOS = 1;
                    nModeSetting = (ModeSetting & 0xFFF0) | HWTimePOS;
                    // Positions A to C first send preset 0 and then the new position, the same
                    // order ResetClockPosition uses.
                    lCurrentQueueSN = messenger.SendPresetThemeId(0);
                    lCurrentQueueSN = messenger.SendPresetThemeId(HWTimePOS);
                    lCurrentQueueSN = messenger.SendMode(nModeSetting);
                }
                else if (rb == HWTimePosB)
                {
                    HWTimePOS = 2;
                    nModeSetting = (ModeSetting & 0xFFF0) | HWTimePOS;
                    lCurrentQueueSN = messenger.SendPresetThemeId(0);
                    lCurrentQueueSN = messenger.SendPresetThemeId(HWTimePOS);
                    lCurrentQueueSN = messenger.SendMode(nModeSetting);
                }
                else if (rb == HWTimePosC)
                {
                    HWTimePOS = 3;
                    nModeSetting = (ModeSetting & 0xFFF0) | HWTimePOS;
                    lCurrentQueueSN = messenger.SendPresetThemeId(0);
                    lCurrentQueueSN = messenger.SendPresetThemeId(HWTimePOS);
                    lCurrentQueueSN = messenger.SendMode(nModeSetting);
                }
                else if (rb == HWTimePosOFF)
                {
                    HWTimePOS = 0;
                    nModeSetting = (ModeSetting & 0xFFF0) | HWTimePOS;
                    lCurrentQueueSN = messenger.SendPresetThemeId(HWTimePOS);
                    lCurrentQueueSN = messenger.SendMode(nModeSetting);
                }

            }
        }

        /// <summary>
        /// Maps the default radio to logo 1 and the custom radio to 2; on a disconnected link the
        /// radio changes but StartupScreenMode does not.
        /// </summary>
        private void StartupScreen_RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            var rb = sender as System.Windows.Controls.RadioButton;
            if (rb == null)
            {
                return;
            }

            if (messenger != null && messenger.Status())
            {
                if (rb == StartupScreen_Default)
                {
                    this.StartupScreenMode = 1;
                    lCurrentQueueSN = messenger.SendStartupLogo(1);
                }
                else if (rb == StartupScreen_Custom)
                {
                    this.StartupScreenMode = 2;
                    lCurrentQueueSN = messenger.SendStartupLogo(2);
                }
            }

        }

        /// <summary>
        /// On a live link, checks the clock-off radio and sets position 0 locally before asking the
        /// device to reboot.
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
        /// Does nothing unless the link is live. It then deletes the theme subkeys, the Main key
        /// and finally the product key, removes the saved theme file, clears the clock position,
        /// sends recovery, and switches to theme 1, which saves 1 as the start theme.
        /// </summary>
        private void Button_SetLoadDefault(object sender, RoutedEventArgs e)
        {
            if (messenger != null && messenger.Status())
            {
                if(settingsManagerMain != null)
                {
                    settingsManagerMain.DeleteRegistryKey(@"Software\" + OEMManager.Current.APP_NAME + "\\" + strUSB_pid + "_LCD_Display\\AlbumTheme");
                    settingsManagerMain.DeleteRegistryKey(@"Software\" + OEMManager.Current.APP_NAME + "\\" + strUSB_pid + "_LCD_Display\\CalendarTheme");
                    settingsManagerMain.DeleteRegistryKey(@"Software\" + OEMManager.Current.APP_NAME + "\\" + strUSB_pid + "_LCD_Display\\ClockTheme");
                    settingsManagerMain.DeleteRegistryKey(@"Software\" + OEMManager.Current.APP_NAME + "\\" + strUSB_pid + "_LCD_Display\\MemoTheme");
                    settingsManagerMain.DeleteRegistryKey(@"Software\" + OEMManager.Current.APP_NAME + "\\" + strUSB_pid + "_LCD_Display\\Main");
                    settingsManagerMain.DeleteRegistryKey(@"Software\" + OEMManager.Current.APP_NAME + "\\" + strUSB_pid + "_LCD_Display");
                }

                // This local has the same path as the UsrFile field.
                string UsrFile = System.IO.Path.Combine(AppLocalPaths.ConfigFolder, strUSB_pid + "_DataTheme.zus");
                if (System.IO.File.Exists(UsrFile))
                {
                    System.IO.File.Delete(UsrFile);
                   
                }

                HWTimePOS = 0;
                HWTimePosOFF.IsChecked = true;

                lCurrentQueueSN = messenger.SendRecovery();

                nCurrentStartTheme = 1;
                SwitchTheme(nCurrentStartTheme, true);  // 有模式切換會儲存
            }

        }

        /// <summary>
        /// Same reset sequence as Button_SetLoadDefault, triggered by clicking a border instead of
        /// a button.
        /// </summary>
        private void Border_MouseDownSetLoadDefault(object sender, MouseButtonEventArgs e)
        {
            if (messenger != null && messenger.Status())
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

                string UsrFile = System.IO.Path.Combine(AppLocalPaths.ConfigFolder, strUSB_pid + "_DataTheme.zus");
                if (System.IO.File.Exists(UsrFile))
                {
                    System.IO.File.Delete(UsrFile);
                }

                HWTimePOS = 0;
                HWTimePosOFF.IsChecked = true;

                lCurrentQueueSN = messenger.SendRecovery();

                nCurrentStartTheme = 1;
                SwitchTheme(nCurrentStartTheme, true);  // 有模式切換會儲存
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

        #endregion

        public void DemoModeSetting(int switchPeriodMinutes)
        {
        }



        #region ThumbImageVideos
        /// <summary>
        /// Ensures the folder exists, then lists its top-level .mp4 files. Each path gets a cache
        /// entry if it has none, and entries not marked loaded get the placeholder image as their
        /// thumbnail. No video is decoded here; the stopwatches only time the loop for the log.
        /// </summary>
        private void StartCreateEmptyVideoThumbnailList(string folderPath, ObservableCollection<VideoData> videoCollection, Dictionary<string, VideoData> videoCache)
        {
            var stopwatchTotal = Stopwatch.StartNew();
            GACommonMedia.EnsureDirectoryExists(folderPath);

            var videoFiles = Directory.EnumerateFiles(folderPath, "*.mp4", SearchOption.TopDirectoryOnly).ToList();

            Console.WriteLine(string.Format("ChioneLCD2Main: StartCreateEmptyVideoThumbnailList() :Find:{0} : count: {1}", folderPath, videoFiles.Count));

            int totalFiles = videoFiles.Count;
            int processedFiles = 0;

            foreach (var file in videoFiles)
            {
                var stopwatchFile = Stopwatch.StartNew();

                if (!videoCache.TryGetValue(file, out var videoCacheItem))
                {
                    videoCacheItem = new VideoData
                    {
                        VideoPath = file,
                        IsDataLoaded = false
                    };
                    videoCache[file] = videoCacheItem;
                }

                if (!videoCache[file].IsDataLoaded)
                {
                    // The Image control only builds the source; the placeholder comes from the
                    // application's pack resources.
                    var image = new System.Windows.Controls.Image();
                    image.Source = new BitmapImage(new Uri("pack://application:,,,/Img/Common/VDO_placeholder.png"));
                    videoCache[file].Thumbnail = (image.Source) as BitmapSource;
                }

                stopwatchFile.Stop();
                Console.WriteLine($"ChioneLCD2Main:StartCreateEmptyVideoThumbnailList({processedFiles + 1}/{totalFiles}) Execution time: {stopwatchFile.ElapsedMilliseconds} Milliseconds");

                processedFiles++;


            }

            stopwatchTotal.Stop();

            Console.WriteLine($"ChioneLCD2Main:StartCreateEmptyVideoThumbnailList({totalFiles}) Total execution time: {stopwatchTotal.ElapsedMilliseconds} Milliseconds");
        }

        /// <summary>
        /// Lists top-level png, jpg, jpeg and bmp files, one pattern after another. Files not yet
        /// marked loaded get a decoded thumbnail, so the work grows with the number of new images.
        /// </summary>
        private void StartCreateEmptyImageThumbnailList(string folderPath, ObservableCollection<ImageData> imageCollection, Dictionary<string, ImageData> imageCache)
        {
            var stopwatchTotal = Stopwatch.StartNew();

            GACommonMedia.EnsureDirectoryExists(folderPath);

            // 1) 列舉目標資料夾下的圖片檔案，只檢查根目錄
            var imageFiles = new[] { "*.png", "*.jpg", "*.jpeg", "*.bmp" }
                .SelectMany(ext => Directory.EnumerateFiles(folderPath, ext, SearchOption.TopDirectoryOnly)).ToList();

            Console.WriteLine(string.Format("ChioneLCD2Main:StartCreateEmptyImageThumbnailList(): Find:{0} : count: {1}", folderPath, imageFiles.Count));

            int totalFiles = imageFiles.Count;
            int processedFiles = 0;

            // 2) 巡訪每一個檔案，初始化便利的快取結構
            foreach (var filePath in imageFiles)
            {
                var stopwatchFile = Stopwatch.StartNew();

                // 若不在快取中 (imageCache)，則建立一個新的 ImageData 結構並放入快取
                if (!imageCache.TryGetValue(filePath, out var imageCacheItem))
                {
                    imageCacheItem = new ImageData
                    {
                        ImagePath = filePath,
                        IsDataLoaded = false
                    };
                    imageCache[filePath] = imageCacheItem;
                }

                // 若尚未載入過該圖片，產生縮圖
                if (!imageCache[filePath].IsDataLoaded)
                {
                    // Decodes on the calling thread; a failure leaves IsDataLoaded false, so the
                    // file is tried again on the next scan.
                    LoadImageFile(filePath, imageCache[filePath]);
                }

                stopwatchFile.Stop();
                Console.WriteLine($"ChioneLCD2Main:StartCreateEmptyImageThumbnailList({processedFiles + 1}/{totalFiles}) Execution time: {stopwatchFile.ElapsedMilliseconds} Milliseconds");

                processedFiles++;
            }

            stopwatchTotal.Stop();

            Console.WriteLine($"ChioneLCD2Main:StartCreateEmptyImageThumbnailList({totalFiles}) Total execution time: {stopwatchTotal.ElapsedMilliseconds} Milliseconds");
        }
        /// <summary>
        /// Decodes the whole image and computes scale as the smaller of 80/width and 80/height.
        /// When scale is 1 or more, the frozen original becomes the thumbnail with its own size; on
        /// failure the fail placeholder is used and IsDataLoaded stays false.
        /// </summary>
        private void LoadImageFile2(string filePath, ImageData imageCacheItem, int maxDimension = 80)
        {
            try
            {
                var image = new BitmapImage();
                image.BeginInit();
                image.UriSource = new Uri(filePath, UriKind.Absolute);
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.EndInit();

                int width = image.PixelWidth;
                int height = image.PixelHeight;

                // 計算縮放比例
                double scale = Math.Min(maxDimension / (double)width, maxDimension / (double)height);

                // 如果比例大於等於 1，不進行縮放
                if (scale >= 1)
                {
                    // 使用原始圖片作為縮略圖
                    image.Freeze(); // 確保執行緒安全
                    imageCacheItem.Thumbnail = image;
                    imageCacheItem.Dimensions = (width, height);
                }
                else
                {
                    // 創建縮略圖
                    var transformedBitmap = new TransformedBitmap(image, new ScaleTransform(scale * 100, scale * 100));
                    imageCacheItem.Thumbnail = transformedBitmap;
                    imageCacheItem.Dimensions = (transformedBitmap.PixelWidth, transformedBitmap.PixelHeight);
                }

                imageCacheItem.IsDataLoaded = true;

                Console.WriteLine($"ChioneLCD2Main:LoadImageFile({filePath}) : Success to get image data ({imageCacheItem.Dimensions.Item1}x{imageCacheItem.Dimensions.Item2})");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"ChioneLCD2Main:LoadImageFile(" + filePath + ") : Failed to load image: " + ex.Message);

                var image = new BitmapImage();
                image.BeginInit();
                image.UriSource = new Uri("pack://application:,,,/Img/Common/FAIL_placeholder.png", UriKind.Absolute);
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.EndInit();
                image.Freeze(); // 確保執行緒安全
                imageCacheItem.Thumbnail = image;
            }
        }

        /// <summary>
        /// Decodes twice: the first full decode reads the pixel size, the second decodes directly
        /// at the scaled size. For 1920x1080, scale = min(80/1920, 80/1080) ≈ 0.0417, giving 80x45.
        /// A 40x30 image gets scale 2 and is decoded up to 80x60.
        /// </summary>
        private void LoadImageFile(string filePath, ImageData imageCacheItem, int maxDimension = 80)
        {
            try
            {
                BitmapImage tmpLargeImage = new BitmapImage();
                tmpLargeImage.BeginInit();
                tmpLargeImage.UriSource = new Uri(filePath, UriKind.Absolute);
                tmpLargeImage.CacheOption = BitmapCacheOption.OnLoad;
                // 讀到圖片格式、寬高等資訊
                tmpLargeImage.EndInit();

                int width = tmpLargeImage.PixelWidth;
                int height = tmpLargeImage.PixelHeight;

                double scale = Math.Min(maxDimension / (double)width, maxDimension / (double)height);

                // **重新載入縮圖**
                tmpLargeImage = new BitmapImage();
                tmpLargeImage.BeginInit();
                tmpLargeImage.UriSource = new Uri(filePath, UriKind.Absolute);
                tmpLargeImage.CacheOption = BitmapCacheOption.OnLoad;
                // ✅ **第二次 decode 時，設定新的解碼尺寸**
                tmpLargeImage.DecodePixelWidth = (int)(width * scale);
                tmpLargeImage.DecodePixelHeight = (int)(height * scale);
                tmpLargeImage.EndInit();
                // Freezing makes the thumbnail usable from threads other than the one that decoded
                // it.
                tmpLargeImage.Freeze(); // 確保執行緒安全

                // 實際縮圖尺寸
                int thumbWidth = tmpLargeImage.PixelWidth;
                int thumbHeight = tmpLargeImage.PixelHeight;

                imageCacheItem.Thumbnail = tmpLargeImage;
                imageCacheItem.Dimensions = (thumbWidth, thumbHeight);
                imageCacheItem.IsDataLoaded = true;


                Console.WriteLine($"ChioneLCD2Main:LoadImageFile({filePath}) : Success to get image data({thumbWidth}x{thumbHeight})");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"ChioneLCD2Main:LoadImageFile(" + filePath + ") : Failed to load image: " + ex.Message);
                
                // The fail placeholder is assigned on the dispatcher thread, and IsDataLoaded
                // stays false so the next scan tries this file again.
                Dispatcher.Invoke(() =>
                {
                    var image = new BitmapImage();
                    image.BeginInit();
                    image.UriSource = new Uri("pack://application:,,,/Img/Common/FAIL_placeholder.png", UriKind.Absolute);
                    image.EndInit();
                    imageCacheItem.Thumbnail = image;
                });
            }
        }
        #endregion

        #region Captures Windows power-management, and suspend/resume events.
        // 設備狀態變化的回調函式
        public int DeviceNotifyCallback(IntPtr context, int type, IntPtr setting)
        {
            Dispatcher.Invoke(() =>
            {
                switch (type)
                {
                    case PBT_APMPOWERSTATUSCHANGE:
                        GallaRo.GACommanFun.AppendLogWithTimestamp("DeviceNotifyCallback:Power status has changed.");
                        break;
                    case PBT_APMRESUMEAUTOMATIC:
                        GallaRo.GACommanFun.AppendLogWithTimestamp("DeviceNotifyCallback:Operation is resuming automatically from a low-power state.");

                        // Open Serail
                        startConnect();

                        if (messenger != null && messenger.Status())
                        {
                            // Only themes 1 to 7 receive a recovery call; other theme IDs go
                            // straight to the resume message.
                            switch (this.nCurrentStartTheme)
                            {
                                case 1:
                                case 2:
                                case 3:
                                    if (this.DataThemeA != null)
                                    {
                                        this.DataThemeA.ReturnFromAPM_RESUMEAUTOMATIC(this.messenger, this.nCurrentStartTheme);
                                    }
                                    break;
                                case 4:
                                    if (this.clockValue != null)
                                    {
                                        this.clockValue.ReturnFromAPM_RESUMEAUTOMATIC(this.messenger);
                                    }
                                    break;
                                case 5:
                                    if (this.calendarValue != null)
                                    {
                                        this.calendarValue.ReturnFromAPM_RESUMEAUTOMATIC(this.messenger);
                                    }
                                    break;
                                case 6:
                                    if (this.albumValue != null)
                                    {
                                        this.albumValue.ReturnFromAPM_RESUMEAUTOMATIC(this.messenger);
                                    }
                                    break;
                                case 7:
                                    if (this.memoValue != null)
                                    {
                                        this.memoValue.ReturnFromAPM_RESUMEAUTOMATIC(this.messenger);
                                    }
                                    break;
                            }

                            lCurrentQueueSN = messenger.SendPowerState(PowerState.pw_resume, false);

                        }
                        break;
                    case PBT_APMRESUMESUSPEND:
                        GallaRo.GACommanFun.AppendLogWithTimestamp("DeviceNotifyCallback:Operation is resuming from a low-power state.");
                        break;
                    case PBT_APMSUSPEND:
                        GallaRo.GACommanFun.AppendLogWithTimestamp("DeviceNotifyCallback:System is suspending operation.");
                        if (messenger != null && messenger.Status())
                        {
                            lCurrentQueueSN = messenger.SendPowerState(PowerState.pw_suspend, true);
                            lCurrentQueueSN = messenger.SendOSDState(false);
                        }

                        // CleanOSDFrame inside StopAllTheme clears the send queue and may drop the
                        // pair queued above, so the pair is queued again afterwards.
                        StopAllTheme(this.nCurrentStartTheme);

                        if (messenger != null && messenger.Status())
                        {
                            lCurrentQueueSN = messenger.SendPowerState(PowerState.pw_suspend, true);
                            lCurrentQueueSN = messenger.SendOSDState(false);
                            GallaRo.GACommanFun.AppendLogWithTimestamp("All transfers have been stopped. Keeping SerialPort open.");
                        }
                        if (messenger != null)
                        {
                            // A 100 ms pause on the UI thread comes before the messenger is
                            // stopped with the same code used after repeated timeouts.
                            System.Threading.Thread.Sleep(100);
                            messenger.SafeStop(0x65);
                            GallaRo.GACommanFun.AppendLogWithTimestamp("All transfers have been stopped and  SerialPort close.");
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
            return 0;
        }
        #endregion
        #region Captures Windows shutdown or logoff events.
        /// <summary>
        /// Queues suspend and OSD-off on a live link but neither stops the themes nor closes the
        /// messenger.
        /// </summary>
        public void OnSessionEnding(object sender, SessionEndingEventArgs e)
        {
            Console.WriteLine(OEMManager.Current.APP_NAME + ": The system is shutting down or logging off. Reason:" + e.Reason.ToString());
            GallaRo.GACommanFun.AppendLogWithTimestamp($"The system is shutting down or logging off. Reason: {e.Reason}");

            if (messenger != null && messenger.Status())
            {
                lCurrentQueueSN = messenger.SendPowerState(PowerState.pw_suspend, true);
                lCurrentQueueSN = messenger.SendOSDState(false);
            }
        }

        /// <summary>
        /// Repeats the suspend and OSD-off pair after the session has ended, again only when the
        /// link is live.
        /// </summary>
        public void OnSessionEnded(object sender, SessionEndedEventArgs e)
        {
            Console.WriteLine(OEMManager.Current.APP_NAME + ": The system has been shut down or logged off. Reason:" + e.Reason.ToString());
            GallaRo.GACommanFun.AppendLogWithTimestamp($"The system has been shut down or logged off. Reason: {e.Reason}");

            if (messenger != null && messenger.Status())
            {
                lCurrentQueueSN = messenger.SendPowerState(PowerState.pw_suspend, true);
                lCurrentQueueSN = messenger.SendOSDState(false);
            }

        }
        #endregion
    }
}
