/*
 * Drives a USB LCD device from a WPF control: it scans the resource folders into thumbnail caches,
 * loads registry settings, fills the theme list, opens the device messenger and starts the last
 * saved theme, all during construction. Theme objects are created lazily and share the one
 * messenger; nCurrentStartTheme records which one is active, and SwitchTheme is always preceded by
 * StopAllTheme when the user or the demo timer changes it. Device replies arrive in
 * Messenger_DataReceived, which hands each reply to every created theme on the calling thread and
 * then updates connection state, firmware info and settings controls through the dispatcher. User
 * actions such as brightness (debounced), rotation, clock position, startup logo, reboot and
 * factory reset send commands only while the messenger reports a live status. Power and session
 * callbacks put the device into suspend or resume and stop or restart the themes.
 */
using GallaRo;
using GarraDor;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using SELLANOR.Themes;
using Application = System.Windows.Application;
using Canvas = System.Windows.Controls.Canvas;
using Color = System.Windows.Media.Color;
using RadioButton = System.Windows.Controls.RadioButton;
using Window = System.Windows.Window;
using SELLANOR.Common;
using DalsaVio;
using MyClassLibrary.LCD;

namespace SELLANOR.Page.MainLCDDisplay;

/// <summary>
///     AuraKKLCDMain.xaml 的互動邏輯
/// </summary>
public partial class AuraKKLCDMain : System.Windows.Controls.UserControl
{
    /// <summary>
    /// The vendor and product ID strings are matched against PNP device IDs in FindComPortByVidPid.
    /// The product ID also names the registry keys, the data-theme file and the resolution lookup,
    /// so changing it moves every stored setting and resource path.
    /// </summary>
    private static string strUSB_vid = "1B80";
    private static string strUSB_pid = "B550";
    /// <summary>
    /// Both fields parse the strings as base-16 while the type initialises, so a non-hex string
    /// here would make the type initializer throw.
    /// </summary>
    private static int hexUSB_vid = Convert.ToInt32(strUSB_vid, 16);
    private static int hexUSB_pid = Convert.ToInt32(strUSB_pid, 16);

    /// <summary>
    /// settingsManagerMain wraps the per-product root key and is used here only to delete theme
    /// subkeys on reset. settingsManager wraps its Main subkey and holds the theme choice, debug
    /// flag and device info. Both are created in LoadSettings and are null before it runs.
    /// </summary>
    private GACommonRegSettingsManager? settingsManagerMain;
    private GACommonRegSettingsManager? settingsManager;

    private int nCurrentDeviceType = 8; // B550 / DRAVOLIN
    private int nCurrentDeviceMode = 2; // MCU
    
    private int nCurrentStartTheme = 1; 

    private DeviceNotificationListener? deviceNotificationListener;

    /// <summary>
    /// 嘗試計數器 (掃描設備用),大於36沒找到設備後,重新掃描
    /// </summary>
    private int nTryCount = 0;

    private Main window;

    /// <summary>
    /// Cleared in LoadFirst just before the first SwitchTheme.
    /// </summary>
    private bool bFirstRun = true;
    /// <summary>
    /// Data 1,用來記錄發出的Task 是否已經收到回報
    /// </summary>
    private long lCurrentQueueSN = 0;

    private long lProcessQueueSN = 0;

    private int nDemoMode = 0;

    /// <summary>
    /// The two dispatcher timers drive demo mode: the switch timer rotates themes, and the
    /// inactivity timer restarts rotation after a quiet period. Both stay null until
    /// SELLANOR_DemoMode runs and return to null in SELLANOR_DemoModeStop.
    /// </summary>
    private DispatcherTimer themeSwitchTimer;
    private DispatcherTimer inactivityTimer;

    private int SwitchPeriodMinutes;	//Switch PeriodMinutes for demo mode
    private int DebugMode;

    private int SwitchDemoCount = 0; //first run demo mode

    /// <summary>
    /// Set only by the dispatcher branch of Messenger_DataReceived: reply code 100 sets it and 101
    /// clears it.
    /// </summary>
    private bool bDeviceConnected = false;

    /// <summary>
    /// The single device messenger handed to every theme object at construction. Nearly every
    /// command path first checks it for null and then checks Status() before sending.
    /// </summary>
    private HIDB54E_B550? messenger;

    /// <summary>
    /// Static initializers run in textual order, so this line must stay below strUSB_pid and above
    /// the two path fields that combine resolution.
    /// </summary>
    private static string resolution = DeviceResolutionMap.GetResolutionByPid(strUSB_pid);

    private static string _VideoPath_now = Path.Combine(AppLocalPaths.ResourceFolder, resolution, "video");
    private static string _ImagePath_now = Path.Combine(AppLocalPaths.ResourceFolder, resolution, "image");

    public string strFWVersion_AP = "";
    private MemoStreamLiteTheme? memoValue;
    private CalendarStreamLiteTheme? calendarValue;
    private ClockStreamLiteTheme? clockValue;
    private AlbumStreamLiteTheme? albumValue;
    private AdvSetupTheme? controlValue;
    private WebCamTheme? webcamValue;
    private WeatherTheme? weatherValue;
    private RSSTheme? rssValue;
    /// <summary>
    /// Theme instances are created lazily on first use and reused afterwards. A null field means
    /// that theme was never created, and StopAllTheme, Messenger_DataReceived and
    /// SetBrightnessRotate skip null fields.
    /// </summary>
    private DataStreamLiteTheme2? DataThemeA;

    /// <summary>
    /// These IDs are the Tag of each DisplayMode entry in the theme list and the value stored under
    /// LastStartLCDTheme. IDs 1 to 3 all use the one data theme, started in different block modes.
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
    /// Windows power-broadcast event codes, matched against the type argument of
    /// DeviceNotifyCallback.
    /// </summary>
    private const int PBT_APMPOWERSTATUSCHANGE = 0x000A;
    private const int PBT_APMRESUMEAUTOMATIC = 0x0012;
    private const int PBT_APMRESUMESUSPEND = 0x0007;
    private const int PBT_APMSUSPEND = 0x0004;
    private const int PBT_POWERSETTINGCHANGE = 0x8013;

    private int PowerStatus;
    private volatile bool _isReconnecting;

    /// <summary>
    /// Both caches are keyed by full file path, so repeated scans keep existing entries.
    /// IsDataLoaded on each entry tells whether a real thumbnail was produced.
    /// </summary>
    public Dictionary<string, VideoData> _LcdUIVideoCache = new();
    public ObservableCollection<VideoData> _LcdUIVideoCollection = new();

    public Dictionary<string, ImageData> _LcdUIImageCache = new();
    public ObservableCollection<ImageData> _LcdUIImageCollection = new();
    
    public string Appl = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
    /// <summary>
    /// A binary settings file per product in the config folder. FileRead reads it in the
    /// constructor, and both reset handlers delete it.
    /// </summary>
    private string UsrFile = System.IO.Path.Combine(AppLocalPaths.ConfigFolder, strUSB_pid + "_DataTheme.zus");

    /// <summary>
    /// The four data-theme screens start with the default wallpaper as their background. The
    /// constructor replaces these paths with the ones from the data-theme file when that file can
    /// be read.
    /// </summary>
    private string UsrBackPath_S1 = System.IO.Path.Combine(_ImagePath_now, "Default_wallpaper01.jpg");
    private string UsrBackPath_S2 = System.IO.Path.Combine(_ImagePath_now, "Default_wallpaper01.jpg");
    private string UsrBackPath_S3 = System.IO.Path.Combine(_ImagePath_now, "Default_wallpaper01.jpg");
    private string UsrBackPath_S4 = System.IO.Path.Combine(_ImagePath_now, "Default_wallpaper01.jpg");

    /// <summary>
    /// nTotalTheme sets how many entries LoadDisplayTheme shows, and LoadSettings raises it to at
    /// least 7. themeCount is the cycle length for demo-mode switching.
    /// </summary>
    private int nTotalTheme = 7; //default is 7
    private int themeCount = 8;
    private int BrightnessSliderValue = 0;
    private int RotateDirValue = 0;

    private int InactivityPeriodMinutes = 10; // 无操作时长，单位为分钟

    /// <summary>
    /// HWTimePOS holds the low four bits of the device mode word. ModeSetting keeps the whole word
    /// so clock-position changes can keep the upper bits. The default 17 is 0x11, which gives
    /// position 1.
    /// </summary>
    private int HWTimePOS = 1;
    private int ModeSetting = 17;

    // 加一個 200ms 節流（debounce）
    private bool _isDraggingBrightness;
    /// <summary>
    /// A value of -1 means nothing is pending, and ApplyBrightness ignores negative values.
    /// </summary>
    private int _pendingBrightness = -1;
    private System.Windows.Threading.DispatcherTimer _brightnessApplyTimer;
    /// <summary>
    /// Starts at -1 so the first real brightness always differs from it and is sent.
    /// </summary>
    private int _lastAppliedBrightness = -1;

    private int StartupScreenMode = 1;

    /// <summary>
    /// Stays false until MainWindow_Loaded has built the debounce timer. ValueChanged events raised
    /// before that return early instead of touching a null timer.
    /// </summary>
    private bool _brightnessUiReady = false;

    

    // 主程式啟動時：
    public AuraKKLCDMain(HIDB54E_B550 _messenger, Window win)
    {
        InitializeComponent();

        // Registering the instance under this key lets other code reach this control through
        // Application.Current.Properties.
        Application.Current.Properties["AuraKKLCDMain"] = this;

        #region DemoMode

        // Resource folders are prepared and the thumbnail caches filled synchronously here.
        // Construction therefore blocks for as long as the image scan and thumbnail decoding take.
        this.OnDeviceConnectedSync(strUSB_pid);

        // The cast throws InvalidCastException if the window passed in is not a Main.
        window = (Main)win;
        Loaded += MainWindow_Loaded;
        // LoadFirst must run before the block below, because LoadSettings inside it creates
        // settingsManager. Without it, the demo-mode setup is skipped entirely.
        LoadFirst();
        if (settingsManager != null)
        {
            // A missing value reads as 0. Only 1, 2 and 5 reach DemoModeSetting; any other value,
            // including 0, is written back as 0.
            this.SwitchPeriodMinutes = settingsManager.GetDWordValue("SwitchPeriod").GetValueOrDefault();

            switch (this.SwitchPeriodMinutes)
            {
                case 1: //30sec
                case 2: //1min
                case 5: //5min
                    this.DemoModeSetting(this.SwitchPeriodMinutes);
                    break;
                default:
                    settingsManager.SetDWordValue("SwitchPeriod", 0);
                    break;
            }
        }

        #endregion DemoMode

        #region LoadDataTheme

        // A missing file, a failed deserialisation or a different type all yield null, and the
        // four default wallpaper paths then stay in place.
        DataStreamLiteTheme2.ClassDisplay? myData2 = FileRead<DataStreamLiteTheme2.ClassDisplay>(UsrFile);
        if (myData2 != null)
        {
            UsrBackPath_S1 = myData2.usrDataS1.UsrBackPath;
            UsrBackPath_S2 = myData2.usrDataS2.UsrBackPath;
            UsrBackPath_S3 = myData2.usrDataS3.UsrBackPath;
            UsrBackPath_S4 = myData2.usrDataS4.UsrBackPath;
        }

        Console.WriteLine("AuraKKLCDMain" + "  UsrBackPath_S1 " + UsrBackPath_S1 + " ");
        Console.WriteLine("AuraKKLCDMain:" + "  UsrBackPath_S2 " + UsrBackPath_S2 + " ");
        Console.WriteLine("AuraKKLCDMain:" + "  UsrBackPath_S3 " + UsrBackPath_S3 + " ");
        Console.WriteLine("AuraKKLCDMain:" + "  UsrBackPath_S4 " + UsrBackPath_S4 + " ");

        #endregion LoadDataTheme
    }

    /// <summary>
    /// 頁面載入的時候
    /// 同步設置 POST設定和檢查資源資料夾檔案項目
    /// 這通常需要處理大量檔案，建議使用異步方式
    /// /// </summary>
    /// <param name="pid"></param>
    public void OnDeviceConnectedSync(string pid)
    {
        // Ensures the resolution's resource folders are ready, then adds every video and image
        // found there to the shared caches. The cache dictionaries are keyed by path, so calling
        // this again adds only new files.
        string resolution = DeviceResolutionMap.GetResolutionByPid(pid);
        ResourceManager.EnsureResolutionReadySync(resolution);

        string videoPath = Path.Combine(AppLocalPaths.ResourceFolder, resolution, "video");
        string imagePath = Path.Combine(AppLocalPaths.ResourceFolder, resolution, "image");

        StartCreateEmptyVideoThumbnailList(videoPath, _LcdUIVideoCollection, _LcdUIVideoCache);
        StartCreateEmptyImageThumbnailList(imagePath, _LcdUIImageCollection, _LcdUIImageCache);

    }
        
    /// <summary>
    /// 頁面載入的時候
    /// 同步設置 POST設定和檢查資源資料夾檔案項目
    /// 這通常需要處理大量檔案，建議使用異步方式
    /// 在应用程序启动时初始化VideoView和ImageView的数据。 只有当前选择的对应的显示需要预先载入展示资源库视图
    /// /// </summary>
    /// <param name="pid"></param>
    public async Task OnDeviceConnectedAsync(string pid)
    {
        // Same steps as OnDeviceConnectedSync, but resource preparation is awaited. The two
        // thumbnail scans that follow still run synchronously on the continuation.
        string resolution = DeviceResolutionMap.GetResolutionByPid(pid);
        await ResourceManager.EnsureResolutionReadyAsync(resolution);

        string videoPath = Path.Combine(AppLocalPaths.ResourceFolder, resolution, "video");
        string imagePath = Path.Combine(AppLocalPaths.ResourceFolder, resolution, "image");

        StartCreateEmptyVideoThumbnailList(videoPath, _LcdUIVideoCollection, _LcdUIVideoCache);
        StartCreateEmptyImageThumbnailList(imagePath, _LcdUIImageCollection, _LcdUIImageCache);
    }


    public T? FileRead<T>(string file ) where T : class
    {
        // Returns null without opening anything when the file is absent.
        if (!File.Exists(file))
            return null;
        T? data = null;
        using (FileStream openFileStream = File.OpenRead(file))
        {
            BinaryFormatter deserializer = new BinaryFormatter();
            // Type resolution during deserialisation goes through a binder built from T's
            // assembly.
            deserializer.Binder = new AtlasLCDMain.RestrictedTypeBinder(typeof(T).Assembly);
            try
            {
                // The as cast yields null when the stored object is some other type. Any exception
                // is swallowed, so a corrupt or truncated file also ends as null.
                data = deserializer.Deserialize(openFileStream) as T;
            }
            catch (Exception ex)
            {/*這是正常的*/
            }
        }

        return data;
    }

    public void ExitControl()
    {
        // Stops every created theme and clears the device OSD queue. The extra 200 ms wait when a
        // messenger exists gives the last commands time to go out before the caller continues.
        StopAllTheme(nCurrentStartTheme);
        if (messenger != null)
        {
            Thread.Sleep(200);
        }
    }

    private void ProductRegSettings(string pid)
    {
        if (settingsManager != null)
        {
            // Publishes the product ID and the config, log, video and image folder paths under the
            // Main key. Nothing is written if LoadSettings has not created settingsManager.
            string resolution = DeviceResolutionMap.GetResolutionByPid(pid);
            string videoPath = Path.Combine(AppLocalPaths.ResourceFolder, resolution, "Video");
            string imagePath = Path.Combine(AppLocalPaths.ResourceFolder, resolution, "Image");

            settingsManager.SetStringValue("Pid", pid);
            settingsManager.SetStringValue("Config", AppLocalPaths.ConfigFolder);
            settingsManager.SetStringValue("Log", AppLocalPaths.LogFolder);
            settingsManager.SetStringValue("VideoPath", videoPath);
            settingsManager.SetStringValue("ImagePath", imagePath);
        }
    }

    private void LoadSettings()
    {
        // Each manager is created only once, so repeated calls reuse the existing registry
        // wrappers.
        if (settingsManagerMain == null)
        {
            settingsManagerMain =
                new GACommonRegSettingsManager(
                    $"Software\\{OEMManager.Current.APP_NAME}\\{strUSB_pid}_LCD_Display");
        }

        if (settingsManager == null)
        {
            settingsManager =
                new GACommonRegSettingsManager(
                    $"Software\\{OEMManager.Current.APP_NAME}\\{strUSB_pid}_LCD_Display\\Main");
        }

        if (settingsManager != null)
        {
            string path = Directory.GetCurrentDirectory();
            settingsManager.SetStringValue("WorkDirectory", path);

            // An absent value defaults to theme 1. Values at or below 1 or above 7 become 1, so a
            // stored 9 starts theme 1, while a stored 4 is kept.
            nCurrentStartTheme = settingsManager.GetDWordValue("LastStartLCDTheme").GetValueOrDefault(THEME_ID01);
            if (nCurrentStartTheme <= THEME_ID01 || nCurrentStartTheme > THEME_ID07) nCurrentStartTheme = THEME_ID01;
            DebugMode = settingsManager.GetDWordValue("DebugMode").GetValueOrDefault();

            // An absent value gives 7. A stored 5 is raised to 7, while 11 is kept and shows all
            // eleven list entries.
            nTotalTheme = settingsManager.GetDWordValue("TotalTheme").GetValueOrDefault(THEME_ID07);
            if (nTotalTheme < THEME_ID07) nTotalTheme = THEME_ID07;// default is 7
        }

        ProductRegSettings(strUSB_pid);
    }

    public void StartMainTheme()
    {
    }

    private void CleanOSDFrame()
    {
        // Drops any queued outgoing work first, so the OSD-off command is not stuck behind stale
        // frames. It is sent only when the link is up.
        if (messenger != null)
        {
            int queuecount = messenger.GetQueueCount();
            if (queuecount > 0) messenger.ClearQueue();
            if (messenger.Status()) messenger.SendOSDState(false);
        }
    }

    private void StopAllTheme(int nLast)
    {
        // When called from another thread, the call re-enters synchronously on the UI thread and
        // the caller waits for it to finish.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(() => StopAllTheme(nLast));
            return;
        }

        // Every created theme is stopped, not just the active one, so a theme created earlier
        // cannot keep sending after a switch.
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

        // This blocks the UI thread for 200 ms so stopped themes can settle before the queue is
        // cleared.
        Thread.Sleep(200);

        CleanOSDFrame();
    }

    /// <summary>
    /// Loading...
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // Does nothing if the control is loaded outside a window.
        if (Window.GetWindow(this) == null) return;

        // PART_Track exists only after the slider template is applied. If the template lacks it,
        // no drag-completed hook is added and brightness is sent only through the ValueChanged
        // debounce.
        var track = _BrightnessSlider.Template.FindName("PART_Track", _BrightnessSlider) as System.Windows.Controls.Primitives.Track;
        if (track != null)
        {
            track.Thumb.DragCompleted += Thumb_DragCompleted;

        }
        // The debounce timer must exist before _brightnessUiReady becomes true, because
        // ValueChanged starts and stops it from then on.
        InitBrightnessTimer();
        _brightnessUiReady = true;
    }

    private void SELLANOR_DemoModeStop()
    {
        // Both timers are stopped and dropped, so the next SELLANOR_DemoMode builds fresh ones
        // with its own intervals.
        if (themeSwitchTimer != null)
            themeSwitchTimer.Stop();

        themeSwitchTimer = null;

        if (inactivityTimer != null)
            inactivityTimer.Stop();

        inactivityTimer = null;

        // Removing the activity handler matters because UserActivityHandler uses both timers,
        // which are null after this method.
        this.RemoveHandler(UIElement.MouseDownEvent, new RoutedEventHandler(UserActivityHandler));

        Console.WriteLine("SELLANOR_DemoMode:End...");
    }

    private void SELLANOR_DemoMode(int SwitchPeriodMinutes, int InactivityPeriodMinutes)
    {
        Console.WriteLine($"SELLANOR_DemoMode({SwitchDemoCount},{InactivityPeriodMinutes})");
        // Timers are built only when null. Calling again with different minutes keeps the first
        // intervals until SELLANOR_DemoModeStop clears them.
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

        // Only the switch timer starts here; the inactivity timer waits for the first mouse press.
        themeSwitchTimer.Start();

        // handledEventsToo is true, so presses that child controls have already handled still
        // count as user activity.
        this.AddHandler(UIElement.MouseDownEvent, new RoutedEventHandler(UserActivityHandler), true);

        Console.WriteLine("SELLANOR_DemoMode:Start...");
    }

    private void ThemeSwitchTimer_Tick(object sender, EventArgs e)
    {
        // IDs cycle through 1 to themeCount. From 7 the result is (7 % 8) + 1 = 8; SwitchTheme's
        // default branch then runs the data theme in mode 1 and sets the ID back to 1, so the next
        // tick goes to (1 % 8) + 1 = 2.
        nCurrentStartTheme = (nCurrentStartTheme % themeCount) + 1;
        StopAllTheme(this.nCurrentStartTheme);
        SwitchTheme(nCurrentStartTheme);
        Console.WriteLine($"SELLANOR_DemoMode:ThemeSwitchTimer_Tick({SwitchDemoCount}) : switch Theme({nCurrentStartTheme})");
        SwitchDemoCount++; //同一Theme tickcounter 累積加1
    }

    private void InactivityTimer_Tick(object sender, EventArgs e)
    {
        // Fires once after the quiet period: it stops itself and resumes theme rotation until the
        // next press.
        inactivityTimer.Stop();
        themeSwitchTimer.Start(); // 定时器重新启动
        Console.WriteLine($"SELLANOR_DemoMode:{InactivityPeriodMinutes}分鐘無操作後，重新啟動主題切換定時器");
    }

    private void UserActivityHandler(object sender, RoutedEventArgs e)
    {
        // Each press pauses rotation and restarts the inactivity countdown from zero. With a
        // 10-minute period, rotation resumes 10 minutes after the last press.
        themeSwitchTimer.Stop();
        inactivityTimer.Stop();
        inactivityTimer.Start();

        Console.WriteLine("SELLANOR_DemoMode:有使用者操作時，暫停主題切換定時器，重新啟動無操作定時器");
    }

    private void UserControl_Unloaded(object sender, RoutedEventArgs e)
    {
        // The timers are stopped but kept, so they can be started again if the control is loaded
        // again.
        if (themeSwitchTimer != null)
            themeSwitchTimer.Stop();

        if (inactivityTimer != null)
            inactivityTimer.Stop();
    }

    public static string FindComPortByVidPid(string vid, string pid)
    {
        // Queries WMI for serial ports and returns the DeviceID of the first one whose PNPDeviceID
        // contains both "VID_" + vid and "PID_" + pid. It returns null when no port matches.
        using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_SerialPort"))
        {
            foreach (var device in searcher.Get())
            {
                var deviceId = (string)device.GetPropertyValue("DeviceID");
                var pnpDeviceId = (string)device.GetPropertyValue("PNPDeviceID");

                if (pnpDeviceId.Contains("VID_" + vid) && pnpDeviceId.Contains("PID_" + pid))
                {
                    return deviceId;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// ZENRILIN CAST MainLCD_Theme 圖示列表：依 Tag 選取對應的項目
    /// </summary>
    /// <param name="tagValue"></param>
    public void SelectDisplayThemeByTag(string tagValue)
    {
        // Tags are compared as strings. AddDisplayMode stores an int tag, so "3" matches the entry
        // added with tag 3, and only the first match is checked.
        foreach (var child in displayThemePanel.Children)
        {
            if (child is DisplayMode displayMode && displayMode.Tag.ToString() == tagValue)
            {
                displayMode.IsChecked = true;
                return;
            }
        }
    }

    private void SwitchTheme(int nThemeID, bool bUpdateReg = false)
    {
        // The active ID is updated before any branch, so a later default branch can still
        // overwrite it.
        nCurrentStartTheme = nThemeID;
        if (settingsManager != null)
        {
            // Only user-driven switches persist the choice to the registry. Timer and startup
            // switches leave the stored theme alone.
            if (bUpdateReg)
                settingsManager.SetDWordValue("LastStartLCDTheme", this.nCurrentStartTheme);
        }

        // Non-user switches sync the theme list to the new ID. A user click has already checked
        // the entry it came from.
        if (!bUpdateReg) SelectDisplayThemeByTag(nThemeID.ToString());

        switch (nThemeID)
        {
            // IDs 1, 2 and 3 reuse the same data theme object and differ only in the block mode
            // passed to StartTheme: 1, 2 and 4.
            case THEME_ID01:

                DataThemeA ??=
                    new DataStreamLiteTheme2(messenger!, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                contentControl.Content = DataThemeA;
                DataThemeA.StartTheme(messenger!, 1);
                break;

            case THEME_ID02:
                DataThemeA ??=
                    new DataStreamLiteTheme2(messenger!, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                contentControl.Content = DataThemeA;
                DataThemeA.StartTheme(messenger!, 2);
                break;

            case THEME_ID03:
                DataThemeA ??=
                    new DataStreamLiteTheme2(messenger!, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                contentControl.Content = DataThemeA;
                DataThemeA.StartTheme(messenger!, 4);
                break;

            case THEME_ID04:
                clockValue ??=
                    new ClockStreamLiteTheme(messenger!, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                contentControl.Content = clockValue;
                clockValue.StartTheme(messenger!);
                break;

            case THEME_ID05:
                calendarValue ??=
                    new CalendarStreamLiteTheme(messenger!, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                contentControl.Content = calendarValue;
                calendarValue.StartTheme(messenger!);
                break;

            case THEME_ID06:
                albumValue ??=
                    new AlbumStreamLiteTheme(messenger!, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                contentControl.Content = albumValue;
                albumValue.StartTheme(messenger!);
                break;

            case THEME_ID07:
                memoValue ??= new MemoStreamLiteTheme(messenger!, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                contentControl.Content = memoValue;
                memoValue.StartTheme(messenger!);
                break;

            // Any unknown ID, such as 8 from the demo cycle, falls back to the data theme in mode
            // 1, resets the ID to 1 and saves it.
            default:
                DataThemeA ??= new DataStreamLiteTheme2(messenger!, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                contentControl.Content = DataThemeA;
                DataThemeA.StartTheme(messenger!, 1);
                nCurrentStartTheme = THEME_ID01;
                settingsManager.SetDWordValue("LastStartLCDTheme", this.nCurrentStartTheme);
                break;

        }

        // After any start, a live link gets the same resume sequence used by a reconnect in
        // startConnect: timeout 50, power resume, timestamp, connect.
        if (messenger != null)
            if (messenger.Status())
            {
                messenger.SendTimerOut(50);
                messenger.SendPowerState(PowerState.pw_resume, false);
                messenger.SendTimeStamp(0, true);
                messenger.SendConn(0);
            }
    }

    /// <summary>
    /// 切換顯示模式
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void ThemeOptions_Border_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // The sender's Tag holds the theme ID. The current theme is stopped before the switch, and
        // the choice is saved.
        int nID = Convert.ToInt32(((RadioButtonLCDFrame)sender).Tag);
        StopAllTheme(this.nCurrentStartTheme);
        SwitchTheme(nID, true);
    }

    /// <summary>
    /// 切換顯示模式
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void RadioButtonLCDFrame_Click(object sender, RoutedEventArgs e)
    {
        // Handler attached to every DisplayMode built by AddDisplayMode; the entry's int tag
        // selects the theme.
        int nID = Convert.ToInt32(((DisplayMode)sender).Tag);
        StopAllTheme(this.nCurrentStartTheme);
        SwitchTheme(nID, true);
    }

    private void AddDisplayMode(int tag, string note, Geometry svgDataIcon)
    {
        // Builds a list entry from a ready Geometry, with a fixed font, and hooks it to the
        // theme-switch handler.
        DisplayMode displayMode = new DisplayMode
        {
            Note = note,
            SVGDataIcon = svgDataIcon,
            EfTy = 0,
            StrokeThickness1 = 0.1,
            Margin = new Thickness(0, 0, 10, 0),
            Tag = tag
        };

        displayMode.FontSize = 36;
        displayMode.FontFamily = new System.Windows.Media.FontFamily("pack://application:,,,/Fonts/Poppins/#Poppins Medium");
        displayMode.Click += RadioButtonLCDFrame_Click;
        displayThemePanel.Children.Add(displayMode);
    }

    private void AddDisplayMode(int tag, string note, string strSvgDataIcon)
    {
        // The icon is looked up by resource key. FindResource throws if the key is absent, and the
        // as cast leaves the icon null if the resource is not a Geometry.
        DisplayMode displayMode = new DisplayMode
        {
            Note = note,
            SVGDataIcon = Application.Current.FindResource(strSvgDataIcon) as Geometry,
            EfTy = 0,
            StrokeThickness1 = 0.1,
            Margin = new Thickness(0, 0, 10, 0),
            Tag = tag
        };
        displayMode.Click += RadioButtonLCDFrame_Click;
        displayThemePanel.Children.Add(displayMode);
    }
    private void RemoveDisplayMode(int tag)
    {
        // Removes only the first entry whose tag converts to the given int; further duplicates
        // stay.
        DisplayMode displayMode = displayThemePanel.Children.OfType<DisplayMode>().FirstOrDefault(dm => Convert.ToInt32(dm.Tag) == tag);

        if (displayMode != null)
        {
            displayThemePanel.Children.Remove(displayMode);
        }
    }

    private void ClearDisplayModes()
    {
        // Takes a copy with ToList first, because removing from Children while enumerating it
        // directly would break the enumeration.
        var displayModes = displayThemePanel.Children.OfType<DisplayMode>().ToList();
        foreach (var displayMode in displayModes)
        {
            displayThemePanel.Children.Remove(displayMode);
        }
    }

    public void LoadDisplayTheme()
    {
        // 清空现有的 DisplayModes
        ClearDisplayModes();


        ResourceDictionary languageResource = System.Windows.Application.Current.Resources;
        // Returns null when the key is missing or the resource is not a string, and the entry then
        // shows no label.
        string GetLocalizedString(string key) => languageResource[key] as string;


        // Entries are added in ID order up to nTotalTheme. With the default 7, tags 1 to 7 appear;
        // with 11, all entries appear, including the four with fixed English labels.
        if (nTotalTheme > 0)
            AddDisplayMode(1, GetLocalizedString("StrLcdOneBlock"), "SVG-Block_1");
        if (nTotalTheme > 1)
            AddDisplayMode(2, GetLocalizedString("StrLcdTwoBlock"), "SVG-Block_2");
        if (nTotalTheme > 2)
            AddDisplayMode(3, GetLocalizedString("StrLcdFourBlock"), "SVG-Block_4");
        if (nTotalTheme > 3)
            AddDisplayMode(4, GetLocalizedString("StrLcdClock"), "SVG-Clock");
        if (nTotalTheme > 4)
            AddDisplayMode(5, GetLocalizedString("StrLcdCalendar"), "SVG-Calendar");
        if (nTotalTheme > 5)
            AddDisplayMode(6, GetLocalizedString("StrLcdGallery"), "SVG-Image");
        if (nTotalTheme > 6)
            AddDisplayMode(7, GetLocalizedString("StrLcdNote"), "SVG-Note");

        if (nTotalTheme > 7)
            AddDisplayMode(8, "Weather", "SVG-Note");
        
        
        if (nTotalTheme > 8)
            AddDisplayMode(9,"RSS", "SVG-Note");
 
        if (nTotalTheme > 9)
            AddDisplayMode(10,"Advanced", "SVG-Gear");

        if (nTotalTheme > 10)
            AddDisplayMode(11,"WebCam", "SVG-Lens");

    }

    public void LoadFirst()
    {
        // The order matters: settings give the theme and total, the list needs the total, and the
        // connection must exist before themes are created with the messenger.
        LoadSettings();
        LoadDisplayTheme();
        startConnect();

        // Only the object for the saved theme is created here; the others are created when first
        // switched to.
        switch (nCurrentStartTheme)
        {
            case THEME_ID01:
                DataThemeA ??=
                    new DataStreamLiteTheme2(messenger!, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                break;
            case THEME_ID02:
                DataThemeA ??=
                    new DataStreamLiteTheme2(messenger!, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                break;
            case THEME_ID03:
                DataThemeA ??=
                    new DataStreamLiteTheme2(messenger!, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                break;
            case THEME_ID04:
                clockValue ??=
                    new ClockStreamLiteTheme(messenger!, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                break;
            case THEME_ID05:
                calendarValue ??=
                    new CalendarStreamLiteTheme(messenger!, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                break;
            case THEME_ID06:
                albumValue ??=
                    new AlbumStreamLiteTheme(messenger!, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                break;
            case THEME_ID07:
                memoValue ??= new MemoStreamLiteTheme(messenger!, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                break;
            default:
                nCurrentStartTheme = THEME_ID01;
                DataThemeA ??=
                    new DataStreamLiteTheme2(messenger!, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                settingsManager.SetDWordValue("LastStartLCDTheme", this.nCurrentStartTheme);
                break;
        }

        bFirstRun = false;
        // Called without bUpdateReg, so the stored theme is not rewritten and the theme list is
        // synced to the current ID.
        SwitchTheme(nCurrentStartTheme);
    }

    private void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
    }
    private void destroyConnect()
    {
        // Stops the link only if it is running, then disposes it. The finally block clears the
        // reference even when stopping or disposing throws.
        if (messenger != null)
        {
            try
            {
                if (messenger.Status())
                {
                    messenger.SafeStop(0x71);
                }

                // Dispose if applicable
                if (messenger is IDisposable disposableMessenger)
                {
                    disposableMessenger.Dispose();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("destroyConnect error: " + ex.Message);
            }
            finally
            {
                messenger = null; // Ensure the reference is cleared no matter what
            }
        }
    }

    private bool startConnect(string? strCOM = null)
    {
        // With no port given, the port is looked up from the fixed VID and PID. A null result
        // still lets a first messenger be created in the else branch below.
        if (strCOM == null)
            strCOM = FindComPortByVidPid(strUSB_vid, strUSB_pid);

        if (strCOM != null)
        {
            this.Dispatcher.Invoke(() =>
            {
            });

            if (messenger == null)
            {
                // On first use the messenger is created, wired to Messenger_DataReceived, pointed
                // at device 0 and given its timeouts. The method then returns true without
                // checking Status().
                messenger = new HIDB54E_B550(2, 0xB550);
                messenger.DataReceived += Messenger_DataReceived;
                messenger._UsbDeviceEvent();
                messenger._GetDevices();
                int devicecount = messenger.devices.Count;

                messenger._GetDeviceParam(0);
                messenger.SendTimerOut(50);
                messenger.SendSleepTimerOut(5);

                return true;
            }
            else
            {
                // An already running link is stopped and started again. Both inner branches return
                // true, even if Start leaves the status down.
                if (messenger.Status())
                {
                    messenger.SafeStop(0x71); // 0x0063 , 0x0071
                    messenger.Start();
                    if (messenger.Status())
                    {
                        messenger.SendTimerOut(50);
                        messenger.SendPowerState(PowerState.pw_resume, false);
                        messenger.SendTimeStamp(0,true);
                        messenger.SendConn(0);
         
                        return true;
                    }
                    else
                    {

                        return true;
                    }
                }
                else
                {
                    // A stopped link is started; the method returns true only if it comes up,
                    // otherwise it falls through to false.
                    messenger.Start();
                    if (messenger.Status())
                    {
                        messenger.SendTimerOut(50);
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
            this.Dispatcher.Invoke(() =>
            {
            });

            // With no port found and an existing messenger, nothing is restarted and the method
            // returns false.
            if (messenger == null)
            {
                messenger = new HIDB54E_B550(2, 0xB550);
                messenger.DataReceived += Messenger_DataReceived;
                messenger._UsbDeviceEvent();
                messenger._GetDevices();
                int devicecount = messenger.devices.Count;

                messenger._GetDeviceParam(0);
                messenger.SendTimerOut(50);
                messenger.SendSleepTimerOut(5);

                return true;
            }
        }

        return false;
    }

    private static string ExtractFirstJsonObject(string input)
    {
        // Scans for the first balanced brace pair, counting nesting depth. For
        // "ack{\"a\":{\"b\":1}}x" it returns {"a":{"b":1}}. It returns null when no pair closes,
        // including when a '}' comes before the first '{', since the depth then never returns to
        // zero at a closing brace.
        int openBraces = 0;
        int start = -1;

        for (int i = 0; i < input.Length; i++)
        {
            if (input[i] == '{')
            {
                if (openBraces == 0)
                    start = i; // 记录开始位置

                openBraces++;
            }
            else if (input[i] == '}')
            {
                openBraces--;
                if (openBraces == 0 && start >= 0)
                {
                    return input.Substring(start, i - start + 1); // 提取完整的 JSON 对象
                }
            }
        }

        return null; // 如果没有找到有效的 JSON 对象
    }


    private void Messenger_DataReceived(int returncode, long nQueueSN, string ReceivedMessage)
    {
        // The raw reply is logged only when DebugMode equals 0x0000FF00 exactly.
        if (DebugMode == 0x0000FF00)
            Console.WriteLine(
                $"SELLANOR: Messenger_DataReceived returncode {returncode} nQueueSN {nQueueSN} ReceivedMessage {ReceivedMessage}");

        // Every created theme receives every reply synchronously on the messenger's calling
        // thread. Each theme must filter replies by code or queue number itself.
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
        
        // The rest runs asynchronously on the UI thread, because it touches controls and settings.
        // By the time it runs, the messenger may have changed.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            switch (returncode)
            {
                //------------------------------------
                // Device Notice(Begin)
                //------------------------------------
                case 100:
                    nTryCount = 0;
                    bDeviceConnected = true;
                    break;
                case 101:
                    bDeviceConnected = false;
                    break;
                case 102:
                case 103:
                case 104: //Scan Device Hang ...
                    // Codes 102 to 104 each increase the failure counter. On the 37th consecutive
                    // one (counter 37 > 36) the link is stopped; codes 100 and 0xC9 reset the
                    // counter.
                    nTryCount++;
                    if (nTryCount > 36)
                    {
                        if (messenger != null)
                        {
                            messenger.SafeStop(0x65);
                        }
                    }

                    break;
                //------------------------------------
                // Device Notice(End)
                //------------------------------------


                //------------------------------------
                // Get Device FW INFO
                //------------------------------------
                case 0xC9:
                    nTryCount = 0;
                    if (ReceivedMessage.Contains("version"))
                    {
                        Console.WriteLine(ReceivedMessage);
                        // Only the first balanced JSON object in the message is parsed. A null
                        // from ExtractFirstJsonObject makes the deserialiser throw on the UI
                        // thread.
                        MyFWInfoData? data = JsonConvert.DeserializeObject<MyFWInfoData>(ExtractFirstJsonObject(ReceivedMessage));
                        if (data != null)
                        {
                            int nBrightness = data.Brightness;
                            int nDegree = data.Degree;
                            int nMode = data.Mode;
                            int nOsdState = data.OsdState;
                            var nOS = data.OS;
                            int nVid = data.ProductId;
                            int nSpace = data.Space;
                            int nLogo = data.Logo;
                            int nTimeout = data.Timeout;


                            // The value -1 in a field means the device did not report it, and that
                            // setting is left unchanged.
                            if (nSpace != -1)
                                settingsManager.SetDWordValue("HD Space", nSpace);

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

                            // Values other than 1 and 2 leave both startup-screen buttons as they
                            // were.
                            StartupScreenMode = nLogo;
                            switch (nLogo)
                            {
                                case 0x01:
                                    // The != true guard avoids setting an already checked button
                                    // again.
                                    if (StartupScreen_Default.IsChecked != true) StartupScreen_Default.IsChecked = true;
                                    break;
                                case 0x02:
                                    if (StartupScreen_Custom.IsChecked != true) StartupScreen_Custom.IsChecked = true;
                                    break;
                            }


                            if (nLogo != -1)
                            {
                                settingsManager.SetDWordValue("Timeout", nTimeout);
                            }

                            // Only 0 and 180 are shown. Any other angle checks the normal button
                            // and is kept as 0 locally, while the raw angle is still saved to the
                            // registry.
                            RotateDirValue = nDegree;
                            switch (nDegree)
                            {
                                case 0:
                                    if (radioDegree1.IsChecked != true) radioDegree1.IsChecked = true;
                                    break;
                                case 180:
                                    if (radioDegree3.IsChecked != true) radioDegree3.IsChecked = true;
                                    break;
                                default:
                                    if (radioDegree1.IsChecked != true) radioDegree1.IsChecked = true;
                                    RotateDirValue = 0;
                                    break;
                            }

                            // Pushes the newly received brightness and rotation to every created
                            // theme.
                            SetBrightnessRotate();

                            settingsManager.SetDWordValue("Degree", nDegree);

                            settingsManager.SetDWordValue("Mode", nMode);


                            // The low nibble picks the clock position: mode 0x12 (18) gives 2 and
                            // checks HWTimePosB. Values 4 to 15 check none of the buttons.
                            ModeSetting = nMode;
                            HWTimePOS = nMode & 0x0F;

                            Console.WriteLine(
                                $"SELLANOR: Messenger_DataReceived() :Mode:{ModeSetting} , TimePOS: {HWTimePOS}");

                            switch (HWTimePOS)
                            {
                                case 0:
                                    if (HWTimePosOFF.IsChecked != true) HWTimePosOFF.IsChecked = true;
                                    break;
                                case 1:
                                    if (HWTimePosA.IsChecked != true) HWTimePosA.IsChecked = true;
                                    break;
                                case 2:
                                    if (HWTimePosB.IsChecked != true) HWTimePosB.IsChecked = true;
                                    break;
                                case 3:
                                    if (HWTimePosC.IsChecked != true) HWTimePosC.IsChecked = true;
                                    break;
                                default:
                                    break;
                            }

                            // A missing serial number is stored and shown as "Unknown".
                            string strSN = data.SN ?? "Unknown";
                            settingsManager.SetStringValue("SN", strSN);

                            if (data.Version != null)
                            {
                                string strAP_Ver = data.Version.App ?? "Unknown";
                                string strFW_Ver = data.Version.Firmware ?? "Unknown";
                                string strHW_Ver = data.Version.Hardware ?? "Unknown";

                                // Only leading 'V' characters are removed, so "V1.0.12" becomes
                                // "1.0.12".
                                strFWVersion_AP = strAP_Ver.TrimStart('V');

                                settingsManager.SetStringValue("AP Version", strAP_Ver);
                                settingsManager.SetStringValue("F/W Version", strFW_Ver);
                                settingsManager.SetStringValue("H/W Version", strHW_Ver);

                                APVerText.Text = strAP_Ver;
                                FWVerText.Text = strFW_Ver;
                                HWVerText.Text = strHW_Ver;
                                SNText.Text = strSN;

                                if (messenger != null && messenger.Status())
                                {
                                    // Application firmware older than V1.0.10 switches the
                                    // messenger to the old protocol. The flag is set only while
                                    // the link is up.
                                    if (GACommanFun.IsVersionBefore(strAP_Ver, "V1.0.10"))
                                    {
                                        messenger.bUseOldProtocol = true;
                                    }
                                    else
                                    {
                                        messenger.bUseOldProtocol = false;
                                    }
                                }
                            }

                            var nAttribute = data.Attribute;
                        }
                    }

                    break;
                //------------------------------------
                // Get Device FW INFO (END)
                //------------------------------------


                //------------------------------------
                // Device OSD is Ready
                //------------------------------------
                case 1102:
                    //Do Change LCD Display Mode Here
                    if (messenger != null)
                        if (messenger.Status())
                        {
                            // Sends real-time display mode off and then on, 100 ms apart, once the
                            // device reports its OSD ready. The sleep blocks the UI thread for
                            // that time.
                            lCurrentQueueSN = messenger.RealTimeDisplayMode(false);
                            Thread.Sleep(100);
                            lCurrentQueueSN = messenger.RealTimeDisplayMode(true);
                        }

                    break;
                //------------------------------------
                // Device OSD is Ready
                //------------------------------------

                default:
                    break;
            }
        }), []);
    }

    public void Open_Warning_MessageBox()
    {
    }

    public void Close_Warning_MessageBox()
    {
    }

    public void Open_Brightness_Rotation_Waiting(int i = 1)
    {
        //i==1 Show _Brightness
        //i==2 Show _Rotation
        //i==3 Show _WaitingBox 
        ViewWindow.Visibility = Visibility.Visible;
        // Exactly one of the three panels is shown for 1 to 3. Any other value hides all three.
        _Brightness.Visibility = i == 1 ? Visibility.Visible : Visibility.Hidden;
        _Rotation.Visibility = i == 2 ? Visibility.Visible : Visibility.Hidden;
        _WaitingBox.Visibility = i == 3 ? Visibility.Visible : Visibility.Hidden;
        
        // → Slider 聚焦（讓方向鍵可用）
        if (i == 1)
        {
            _BrightnessSlider.Focus();
            System.Windows.Input.Keyboard.Focus(_BrightnessSlider);
        }

        // Value 4 hides the whole overlay instead of showing a panel.
        if (i == 4)
        {
            ViewWindow.Visibility = Visibility.Hidden;
            _WaitingBox.Visibility = Visibility.Hidden;
        }

        // Values 5 and 6 show the advanced and video-cropping panels inside the visible overlay.
        _Advance.Visibility = i == 5 ? Visibility.Visible : Visibility.Hidden;
        VideoCropping.Visibility = i == 6 ? Visibility.Visible : Visibility.Hidden;
    }

    public void Close_Brightness_Rotation()
    {
        // Closing the overlay always pushes the current slider brightness and rotation to the
        // themes.
        ViewWindow.Visibility = Visibility.Collapsed;

        SetBrightnessRotate();
    }

    // 滑條停止，修改確定鍵
    private void _BrightnessSlider_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
    {
        SetBrightness();
    }

    // 儲存亮度參數
    public void SetBrightnessRotate()
    {
        // Takes the slider value truncated to int, so 42.7 gives 42.
        BrightnessSliderValue = (int)_BrightnessSlider.Value;

        if (DataThemeA != null)
        {
            // Themes receive local settings through their reply handler, using codes 1000 for
            // brightness and 2000 for rotation and a queue number of 0.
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

    public void SetValue_Brightness(double i)
    {
        _BrightnessSlider.Value = i;
        _BrightnessValue.Text = i.ToString() + "%";
    }

    /// <summary>
    /// Checks the i-th rotation button, counting from 1. An index outside the panel, or a child
    /// that is not a RadioButton, throws.
    /// </summary>
    public void SetValue_Rotation(int i)
    {
        ((RadioButton)StackPanel_Rotation.Children[i - 1]).IsChecked = true;
    }

    private void Border_MouseDownSetBrightness(object sender, MouseButtonEventArgs e)
    {
    }
    private void Rotation_RadioButton_Checked(object sender, RoutedEventArgs e)
    {
        // Does nothing for senders that are not radio buttons.
        RadioButton? radioButton = sender as RadioButton;
        if (radioButton == null)
        {
            return;
        }

        if (messenger != null)
            if (messenger.Status())
            {
                if (radioButton == radioDegree1)
                {
                    // Rotation is sent, and the local value updated, only while the link is up.
                    // Offline, RotateDirValue keeps its old value even though the button changed.
                    lCurrentQueueSN = messenger.SendDirection(RotateDir.DirNormal);
                    RotateDirValue = 0;
                }
                else if (radioButton == radioDegree3)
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
    private void InitBrightnessTimer()
    {
        // Each restart pushes the tick 200 ms later, so only the last value of a quick series is
        // applied. Values 40, 41 and 42 set 100 ms apart send just 42, 200 ms after the last
        // change.
        _brightnessApplyTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };//它會吃掉快速滑動的連續變化
        _brightnessApplyTimer.Tick += (s, e) =>
        {
            _brightnessApplyTimer.Stop();
            ApplyBrightness(_pendingBrightness);   // 執行實際動作
        };
    }
    private void _BrightnessSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!_brightnessUiReady) return;
        // The label updates on every change; the device gets the value only through the timer or
        // the mouse-up path.
        int newValue = (int)e.NewValue;
        _BrightnessValue.Text = $"{newValue} %";

        _pendingBrightness = newValue;

        // 非拖動（微調）→ 經節流計時器送亮度
        if (!_isDraggingBrightness)
        {
            // Stop then Start restarts the full 200 ms countdown.
            _brightnessApplyTimer.Stop();
            _brightnessApplyTimer.Start();
        }
    }

    private void _BrightnessSlider_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // While the button is held, no timed sends happen; the latest value stays in
        // _pendingBrightness.
        _isDraggingBrightness = true;
        _brightnessApplyTimer.Stop();   // 拖動中 → 不送實際亮度，防止黑屏
    }
    private void _BrightnessSlider_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Releasing the button sends the last pending value at once, without waiting for the
        // timer.
        _isDraggingBrightness = false;

        // 拖動結束 → 強制送最終亮度（解決拖末端設定不套用）    
        ApplyBrightness(_pendingBrightness);
    }

    private void ApplyBrightness(int value)
    {
        // Skips the -1 "nothing pending" marker and repeats of the last sent value, so a timer
        // tick right after mouse-up sends nothing twice.
        if (value < 0) return;
        if (value == _lastAppliedBrightness)
            return;
        _lastAppliedBrightness = value;

        SetLcdBrightness(value);
    }

    private void _BrightnessSlider_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {

    }

    /// <summary>
    /// 設定亮度
    /// </summary>
    /// <param name="value"></param>
    private void SetLcdBrightness(int value)
    {
        if (messenger != null)
            if (messenger.Status())
            {
                // The command is sent only while the link is up; the returned queue number
                // replaces the last one stored.
                lCurrentQueueSN = messenger.SendBrightness(value);
                int brightness = value;
                _BrightnessValue.Text = brightness.ToString() + "%";
            }
    }

    private void Thumb_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
    {
        SetBrightness();
    }

    private void SetBrightness()
    {
        // Unlike ApplyBrightness, this path does not check _lastAppliedBrightness, so a drag end
        // resends the current value even when it is unchanged.
        int value = (int)_BrightnessSlider.Value;

        if (messenger != null)
            if (messenger.Status())
            {
                lCurrentQueueSN = messenger.SendBrightness(value);
                int brightness = value;
                _BrightnessValue.Text = brightness.ToString() + "%";
            }
    }

    public void ResetClockPosition(int TimePOS)
    {
        // Passing 0xFF means use the position last read from the device.
        if (TimePOS == 0xFF)
            TimePOS = HWTimePOS;

        // A non-zero position is preceded by preset 0, so the device first clears the clock;
        // position 0 sends only the single preset 0.
        if (TimePOS != 0)
            lCurrentQueueSN = messenger.SendPresetThemeId(0);

        lCurrentQueueSN = messenger.SendPresetThemeId(TimePOS);
        Console.WriteLine($"{OEMManager.Current.APP_NAME}: AuraKKLCD: ResetClockPosition {TimePOS}");
    }

    private void HWTime_RadioButton_Checked(object sender, RoutedEventArgs e)
    {
        int nCmd = 0;
        RadioButton? radioButton = sender as RadioButton;
        if (radioButton == null)
        {
            return;
        }

        if (messenger != null)
            if (messenger.Status())
            {
                if (radioButton == HWTimePosA)
                {
                    HWTimePOS = 1;
                    // & binds tighter than |, so the upper twelve bits of the mode word are kept
                    // and the position replaces the low nibble. ModeSetting 17 with position 2
                    // gives (17 & 0xFFF0) | 2 = 16 | 2 = 18.
                    nCmd = ModeSetting & 0xFFF0 | HWTimePOS;
                    lCurrentQueueSN = messenger.SendPresetThemeId(0);
                    lCurrentQueueSN = messenger.SendPresetThemeId(HWTimePOS);
                    lCurrentQueueSN = messenger.SendMode(nCmd);
                }
                else if (radioButton == HWTimePosB)
                {
                    HWTimePOS = 2;
                    nCmd = ModeSetting & 0xFFF0 | HWTimePOS;
                    lCurrentQueueSN = messenger.SendPresetThemeId(0);
                    lCurrentQueueSN = messenger.SendPresetThemeId(HWTimePOS);
                    lCurrentQueueSN = messenger.SendMode(nCmd);
                }
                else if (radioButton == HWTimePosC)
                {
                    HWTimePOS = 3;
                    nCmd = ModeSetting & 0xFFF0 | HWTimePOS;
                    lCurrentQueueSN = messenger.SendPresetThemeId(0);
                    lCurrentQueueSN = messenger.SendPresetThemeId(HWTimePOS);
                    lCurrentQueueSN = messenger.SendMode(nCmd);
                }
                else if (radioButton == HWTimePosOFF)
                {
                    // Turning the clock off sends preset 0 once and no clearing preset first.
                    HWTimePOS = 0;
                    nCmd = ModeSetting & 0xFFF0 | HWTimePOS;
                    lCurrentQueueSN = messenger.SendPresetThemeId(HWTimePOS);
                    lCurrentQueueSN = messenger.SendMode(nCmd);
                }
            }
    }

    private void StartupScreen_RadioButton_Checked(object sender, RoutedEventArgs e)
    {
        RadioButton? radioButton = sender as RadioButton;
        if (radioButton == null)
        {
            return;
        }

        if (messenger != null)
            if (messenger.Status())
            {
                // 1 selects the built-in startup logo and 2 the custom one; offline, the local
                // mode is not updated.
                if (radioButton == StartupScreen_Default)
                {
                    StartupScreenMode = 1;
                    lCurrentQueueSN = messenger.SendStartupLogo(1);
                }
                else if (radioButton == StartupScreen_Custom)
                {
                    StartupScreenMode = 2;
                    lCurrentQueueSN = messenger.SendStartupLogo(2);
                }
            }
    }

    private void Border_MouseDownSetReboot(object sender, MouseButtonEventArgs e)
    {
        if (messenger != null)
            if (messenger.Status())
            {
                // The local clock position is set to off and its button checked before the reboot
                // command goes out.
                HWTimePOS = 0;
                HWTimePosOFF.IsChecked = true;
                lCurrentQueueSN = messenger.SendReboot(true);
            }
    }

    private void Button_SetLoadDefault(object sender, RoutedEventArgs e)
    {
        if (messenger != null)
            if (messenger.Status())
            {
                // Theme subkeys and Main are removed before the product key that contains them.
                if (settingsManagerMain != null)
                {
                    settingsManagerMain.DeleteRegistryKey(
                        $"Software\\{OEMManager.Current.APP_NAME}\\{strUSB_pid}_LCD_Display\\AlbumTheme");
                    settingsManagerMain.DeleteRegistryKey(
                        $"Software\\{OEMManager.Current.APP_NAME}\\{strUSB_pid}_LCD_Display\\CalendarTheme");
                    settingsManagerMain.DeleteRegistryKey(
                        $"Software\\{OEMManager.Current.APP_NAME}\\{strUSB_pid}_LCD_Display\\ClockTheme");
                    settingsManagerMain.DeleteRegistryKey(
                        $"Software\\{OEMManager.Current.APP_NAME}\\{strUSB_pid}_LCD_Display\\MemoTheme");
                    settingsManagerMain.DeleteRegistryKey(
                        $"Software\\{OEMManager.Current.APP_NAME}\\{strUSB_pid}_LCD_Display\\Main");
                    settingsManagerMain.DeleteRegistryKey(
                        $"Software\\{OEMManager.Current.APP_NAME}\\{strUSB_pid}_LCD_Display");
                }

                // Removing the data-theme file returns the data theme backgrounds to their
                // defaults on the next start.
                string rootPath = AppLocalPaths.ConfigFolder;
                string strDirPath = Path.Combine(rootPath, strUSB_pid + "_DataTheme.zus");
                if (File.Exists(strDirPath))
                    File.Delete(strDirPath);

                HWTimePOS = 0;
                HWTimePosOFF.IsChecked = true;
                // After the device recovery command, the control switches to theme 1 and saves it,
                // so the newly cleared settings point at theme 1.
                lCurrentQueueSN = messenger.SendRecovery();

                nCurrentStartTheme = THEME_ID01;
                SwitchTheme(nCurrentStartTheme, true);
            }
    }

    private void Border_MouseDownSetLoadDefault(object sender, MouseButtonEventArgs e)
    {
        // Same reset sequence as Button_SetLoadDefault, triggered from a border's mouse-down
        // instead of a button, and likewise only while the link is up.
        if (messenger != null)
            if (messenger.Status())
            {
                if (settingsManagerMain != null)
                {
                    settingsManagerMain.DeleteRegistryKey(
                        $"Software\\{OEMManager.Current.APP_NAME}\\{strUSB_pid}_LCD_Display\\AlbumTheme");
                    settingsManagerMain.DeleteRegistryKey(
                        $"Software\\{OEMManager.Current.APP_NAME}\\{strUSB_pid}_LCD_Display\\CalendarTheme");
                    settingsManagerMain.DeleteRegistryKey(
                        $"Software\\{OEMManager.Current.APP_NAME}\\{strUSB_pid}_LCD_Display\\ClockTheme");
                    settingsManagerMain.DeleteRegistryKey(
                        $"Software\\{OEMManager.Current.APP_NAME}\\{strUSB_pid}_LCD_Display\\MemoTheme");
                    settingsManagerMain.DeleteRegistryKey(
                        $"Software\\{OEMManager.Current.APP_NAME}\\{strUSB_pid}_LCD_Display\\Main");
                    settingsManagerMain.DeleteRegistryKey(
                        $"Software\\{OEMManager.Current.APP_NAME}\\{strUSB_pid}_LCD_Display");
                }

                string rootPath = AppLocalPaths.ConfigFolder;
                string strDirPath = Path.Combine(rootPath, strUSB_pid + "_DataTheme.zus");
                if (File.Exists(strDirPath))
                    File.Delete(strDirPath);

                HWTimePOS = 0;
                HWTimePosOFF.IsChecked = true;
                lCurrentQueueSN = messenger.SendRecovery();

                nCurrentStartTheme = THEME_ID01;
                SwitchTheme(nCurrentStartTheme, true);
            }
    }

    /// <summary>
    /// 視訊裁切
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void Border_MouseDownVideoCropping_DefaultSelect(object sender, MouseButtonEventArgs e)
    {
    }

    private void Border_MouseDownVideoCropping_Done(object sender, MouseButtonEventArgs e)
    {
    }

    private void Border_MouseDownVideoCropping_Cancel(object sender, MouseButtonEventArgs e)
    {
    }

    //-------------------------------------------------
    //  範圍框
    //-------------------------------------------------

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

        // Start measuring total time
        var totalTimer = Stopwatch.StartNew();

        // The folder is created if missing, so the enumeration below does not throw on a fresh
        // install.
        GACommonMedia.EnsureDirectoryExists(folderPath);


        // Only .mp4 files directly in the folder are listed; subfolders are ignored.
        var videofilePaths = Directory.EnumerateFiles(folderPath, "*.mp4", SearchOption.TopDirectoryOnly).ToList();

        Console.WriteLine($"AuraKKLCDMain: StartCreateEmptyVideoThumbnailList() :Find:{folderPath} : count: {videofilePaths.Count}");

        int totalFiles = videofilePaths.Count;
        int fileIdx = 1;

        // Every listed file gets a cache entry. Entries not yet loaded get the bundled placeholder
        // thumbnail and no video decoding, and loaded entries are left as they are.
        foreach (var filePath in videofilePaths)
        {
            // Start measuring for this file
            var fileTimer = Stopwatch.StartNew();

            //將檔案放入 cache 中（僅基本資訊，不抓影片快照）
            if (!videoCache.TryGetValue(filePath, out VideoData? video))
            {
                video = new VideoData
                {
                    VideoPath = filePath,
                    IsDataLoaded = false // 尚未載入影片快照
                };
                videoCache[filePath] = video;
            }

            // 若未加載，直接塞預設縮圖
            if (!videoCache[filePath].IsDataLoaded)
            {
                // 使用預設縮圖（不解碼影片）
                System.Windows.Controls.Image resultImage = new System.Windows.Controls.Image();
                resultImage.Source = new BitmapImage(new Uri("pack://application:,,,/Img/Common/VDO_placeholder.png"));
                videoCache[filePath].Thumbnail = (BitmapSource)resultImage.Source;
            }

            // Stop timer for this file
            fileTimer.Stop();
            Console.WriteLine($"AuraKKLCDMain:StartCreateEmptyVideoThumbnailList({fileIdx}/{totalFiles}) Execution time: {fileTimer.ElapsedMilliseconds} Milliseconds");
            fileIdx++;
        }

        // Stop measuring total time
        totalTimer.Stop();
        Console.WriteLine($"AuraKKLCDMain:StartCreateEmptyVideoThumbnailList({totalFiles}) Total execution time: {totalTimer.ElapsedMilliseconds} Milliseconds");
    }

    private void StartCreateEmptyImageThumbnailList(
        string folderPath,
        ObservableCollection<ImageData> imageCollection,
        Dictionary<string, ImageData> imageCache)
    {
        var totalTimer = Stopwatch.StartNew();

        GACommonMedia.EnsureDirectoryExists(folderPath);

        // Files are collected one extension after another, so the list is grouped by extension,
        // not sorted by name.
        var imagefilePaths = new[] { "*.png", "*.jpg", "*.jpeg", "*.bmp" }
                            .SelectMany(ext => Directory.EnumerateFiles(folderPath, ext, SearchOption.TopDirectoryOnly)).ToList();

        Console.WriteLine($"AuraKKLCDMain:StartCreateEmptyImageThumbnailList(): Find:{folderPath} : count: {imagefilePaths.Count}");

        int totalFiles = imagefilePaths.Count;
        int fileIdx = 1;

        foreach (var filePath in imagefilePaths)
        {
            var fileTimer = Stopwatch.StartNew();

            if (!imageCache.TryGetValue(filePath, out ImageData? image))
            {
                image = new ImageData
                {
                    ImagePath = filePath,
                    IsDataLoaded = false
                };
                imageCache[filePath] = image;
            }

            // Entries already decoded are skipped. Ones whose earlier load failed still have
            // IsDataLoaded false and are tried again on each scan.
            if (!imageCache[filePath].IsDataLoaded)
            {
                LoadImageFile(filePath, imageCache[filePath]);
            }

            fileTimer.Stop();
            Console.WriteLine($"AuraKKLCDMain:StartCreateEmptyImageThumbnailList({fileIdx}/{totalFiles}) Execution time: {fileTimer.ElapsedMilliseconds} Milliseconds");
            fileIdx++;
        }

        totalTimer.Stop();
        Console.WriteLine($"AuraKKLCDMain:StartCreateEmptyImageThumbnailList({totalFiles}) Total execution time: {totalTimer.ElapsedMilliseconds} Milliseconds");
    }

    private void LoadImageFile2(string filePath, ImageData imageCacheItem, int maxDimension = 80)
    {
        try
        {
            // 首先，只是获取图像的元数据和尺寸
            BitmapImage originalImage = new BitmapImage();
            originalImage.BeginInit();
            originalImage.UriSource = new Uri(filePath, UriKind.Absolute);
            originalImage.CacheOption = BitmapCacheOption.OnLoad; // Load metadata immediately
            originalImage.EndInit();

            // Sizes come from a full decode of the original, cached at load time.
            int originalWidth = originalImage.PixelWidth;
            int originalHeight = originalImage.PixelHeight;


            // 假设我们保持纵横比并设定最大尺寸
            double scale = Math.Min((double)maxDimension / originalWidth, (double)maxDimension / originalHeight);

            // 只有在必要时才进行缩放
            if (scale < 1.0)
            {
                // 縮放圖片
                TransformedBitmap transformedBitmap = new TransformedBitmap(originalImage, new ScaleTransform(scale, scale));
                // Only images larger than the 80-pixel box are scaled; for 1920x1080 the scale is
                // min(80/1920, 80/1080) = 0.0417, about 80x45.
                imageCacheItem.Thumbnail = transformedBitmap;
                imageCacheItem.Dimensions = (transformedBitmap.PixelWidth, transformedBitmap.PixelHeight);
            }
            else
            {
                // 如果图片较小，则直接使用原图
                originalImage.Freeze(); // Make the original image thread-safe
                imageCacheItem.Thumbnail = originalImage;
                imageCacheItem.Dimensions = (originalWidth, originalHeight);
            }

            // On failure this flag stays false, and a frozen failure placeholder is set instead.
            imageCacheItem.IsDataLoaded = true;
            Console.WriteLine($"AuraKKLCDMain:LoadImageFile(" + filePath + ") : Success to get image data (" + imageCacheItem.Dimensions.Item1 + "x" + imageCacheItem.Dimensions.Item2 + ")");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"AuraKKLCDMain:LoadImageFile(" + filePath + ") : Failed to load image: " + ex.Message);
            BitmapImage fallbackImage = new BitmapImage();
            fallbackImage.BeginInit();
            fallbackImage.UriSource = new Uri("pack://application:,,,/Img/Common/FAIL_placeholder.png", UriKind.Absolute);
            fallbackImage.CacheOption = BitmapCacheOption.OnLoad;
            fallbackImage.EndInit();
            fallbackImage.Freeze(); // Make it thread-safe

            imageCacheItem.Thumbnail = fallbackImage;
        }
    }

    private void LoadImageFile(string filePath, ImageData imageCacheItem, int maxDimension = 80)
    {
        try
        {
            // The image is decoded once at full size just to read its pixel dimensions.
            BitmapImage originalImage = new BitmapImage();
            originalImage.BeginInit();
            originalImage.UriSource = new Uri(filePath, UriKind.Absolute);
            originalImage.CacheOption = BitmapCacheOption.OnLoad;
            originalImage.EndInit();

            int originalWidth = originalImage.PixelWidth;
            int originalHeight = originalImage.PixelHeight;

            // The scale fits the image inside an 80x80 box with its aspect ratio kept. 1920x1080
            // gives 0.0417 and decodes to 80x45, while 40x20 gives 2 and decodes to 80x40.
            double scale = Math.Min((double)maxDimension / originalWidth, (double)maxDimension / originalHeight);

            originalImage = new BitmapImage();
            originalImage.BeginInit();
            originalImage.UriSource = new Uri(filePath, UriKind.Absolute);
            originalImage.CacheOption = BitmapCacheOption.OnLoad;
            // The second decode asks the decoder for the target size directly, so the cached
            // thumbnail holds only thumbnail-sized pixels.
            originalImage.DecodePixelWidth = (int)(originalWidth * scale);
            originalImage.DecodePixelHeight = (int)(originalHeight * scale);
            originalImage.EndInit();
            originalImage.Freeze(); // Make it thread-safe

            int newWidth = originalImage.PixelWidth;
            int newHeight = originalImage.PixelHeight;

            imageCacheItem.Thumbnail = originalImage;
            imageCacheItem.Dimensions = (newWidth, newHeight);
            // Set only after a successful decode, so later scans skip this file.
            imageCacheItem.IsDataLoaded = true;
            Console.WriteLine($"AuraKKLCDMain:LoadImageFile(" + filePath + ") : Success to get image data" +
                $"({newWidth}x{newHeight})");
            
        }
        catch (Exception ex)
        {
            Console.WriteLine($"AuraKKLCDMain:LoadImageFile(" + filePath + ") : Failed to load image: " + ex.Message);

            // The failure placeholder is built on the UI thread and not frozen, and IsDataLoaded
            // stays false so the next scan retries the file.
            Dispatcher.Invoke(() =>
            {
                BitmapImage fallbackImage = new BitmapImage();
                fallbackImage.BeginInit();
                fallbackImage.UriSource = new Uri("pack://application:,,,/Img/Common/FAIL_placeholder.png", UriKind.Absolute);
                fallbackImage.EndInit();
                imageCacheItem.Thumbnail = fallbackImage;
            });
        }
    }

    #region Device Notify Callback
    /// <summary>
    /// Power notification callback (context, notification type, setting).
    /// </summary>
    /// <param name="context"></param>
    /// <param name="type"></param>
    /// <param name="setting"></param>
    /// <returns></returns>
    public int DeviceNotifyCallback(IntPtr context, int type, IntPtr setting)
    {
        // Run UI-related work on the UI thread
        Dispatcher.Invoke(() =>
        {
            // The whole switch runs synchronously on the UI thread, and the method returns to the
            // power notification only after it finishes.
            switch (type)
            {
                case PBT_APMPOWERSTATUSCHANGE:
                    GACommanFun.AppendLogWithTimestamp("DeviceNotifyCallback:Power status has changed.");
                    break;

                case PBT_APMRESUMEAUTOMATIC:
                    GACommanFun.AppendLogWithTimestamp("DeviceNotifyCallback:Operation is resuming automatically from a low-power state.");
                    // Resume reconnects first, then tells only the active theme to restore its
                    // output.
                    startConnect(null);
                    if (messenger != null)
                    {
                        if (messenger.Status())
                        {
                            switch (nCurrentStartTheme)
                            {
                                case AuraKKLCDMain.THEME_ID01:
                                case AuraKKLCDMain.THEME_ID02:
                                case AuraKKLCDMain.THEME_ID03:
                                    {
                                        // Theme 3 resumes in block mode 4, matching the mode
                                        // SwitchTheme starts it in; themes 1 and 2 resume in their
                                        // own ID.
                                        int nResumeBlockMode = nCurrentStartTheme;
                                        if (nCurrentStartTheme == AuraKKLCDMain.THEME_ID03)
                                            nResumeBlockMode = AuraKKLCDMain.THEME_ID04;
                                        if (DataThemeA != null)
                                            DataThemeA.ReturnFromAPM_RESUMEAUTOMATIC(messenger, nResumeBlockMode);
                                    }
                                    break;
                                case AuraKKLCDMain.THEME_ID04:
                                    if (clockValue != null)
                                        clockValue.ReturnFromAPM_RESUMEAUTOMATIC(messenger);
                                    break;
                                case AuraKKLCDMain.THEME_ID05:
                                    if (calendarValue != null)
                                        calendarValue.ReturnFromAPM_RESUMEAUTOMATIC(messenger);
                                    break;
                                case AuraKKLCDMain.THEME_ID06:
                                    if (albumValue != null)
                                        albumValue.ReturnFromAPM_RESUMEAUTOMATIC(messenger);
                                    break;
                                case AuraKKLCDMain.THEME_ID07:
                                    if (memoValue != null)
                                        memoValue.ReturnFromAPM_RESUMEAUTOMATIC(messenger);
                                    break;
                                default:
                                    break;
                            }
                            // After the theme has resumed, the normal timeout and a power-resume
                            // state are sent.
                            messenger.SendTimerOut(50);
                            lCurrentQueueSN = messenger.SendPowerState(PowerState.pw_resume, false);
                        }
                    }
                    break;

                case PBT_APMRESUMESUSPEND:
                    GACommanFun.AppendLogWithTimestamp("DeviceNotifyCallback:Operation is resuming from a low-power state.");
                    break;

                case PBT_APMSUSPEND:
                    GACommanFun.AppendLogWithTimestamp("DeviceNotifyCallback:System is suspending operation.");
                    // Suspend and OSD-off are sent with a short timeout before the themes stop,
                    // and again after, so the last state the device gets is suspended.
                    if (messenger != null)
                    {
                        if (messenger.Status())
                        {
                            messenger.SendTimerOut(5);
                            lCurrentQueueSN = messenger.SendPowerState(PowerState.pw_suspend, true);
                            lCurrentQueueSN = messenger.SendOSDState(false);
                        }
                    }

                    // Stopping the themes also waits 200 ms and clears the OSD queue, through
                    // StopAllTheme.
                    StopAllTheme(nCurrentStartTheme);

                    if (messenger != null)
                    {
                        if (messenger.Status())
                        {
                            messenger.SendTimerOut(5);
                            lCurrentQueueSN = messenger.SendPowerState(PowerState.pw_suspend, true);
                            lCurrentQueueSN = messenger.SendOSDState(false);
                            GACommanFun.AppendLogWithTimestamp("All transfers have been stopped. Keeping SerialPort open.");
                        }
                    }


                    // After a 100 ms pause the link is stopped even if its status was down; resume
                    // reconnects through startConnect.
                    if (messenger != null)
                    {
                        Thread.Sleep(100);
                        messenger.SafeStop(0x65);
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
        });

        // Always return 0 for successful handling
        return 0;
    }
    #endregion Device Notify Callback


    #region SessionEnding or SessionEnded durintg PC turnoff
    /// <summary>
    /// At logoff or shutdown the device gets a short timeout, a suspend state and OSD off, only if
    /// the link is still up.
    /// </summary>
    public void OnSessionEnding(object sender, SessionEndingEventArgs e)
    {
        Console.WriteLine($"{OEMManager.Current.APP_NAME}: The system is shutting down or logging off. Reason:" + e.Reason.ToString());
        GACommanFun.AppendLogWithTimestamp($"The system is shutting down or logging off. Reason: {e.Reason}");

        if (messenger != null)
            if (messenger.Status())
            {
                messenger.SendTimerOut(5);
                lCurrentQueueSN = messenger.SendPowerState(PowerState.pw_suspend, true);
                lCurrentQueueSN = messenger.SendOSDState(false);
            }
    }
    /// <summary>
    /// Sends the same suspend sequence as OnSessionEnding once the session has ended, in case the
    /// earlier notice was missed.
    /// </summary>
    public void OnSessionEnded(object sender, SessionEndedEventArgs e)
    {
        Console.WriteLine($"{OEMManager.Current.APP_NAME}: The system has been shut down or logged off. Reason:" + e.Reason.ToString());
        GACommanFun.AppendLogWithTimestamp($"The system has been shut down or logged off. Reason: {e.Reason}");

        if (messenger != null)
            if (messenger.Status())
            {
                messenger.SendTimerOut(5);
                lCurrentQueueSN = messenger.SendPowerState(PowerState.pw_suspend, true);
                lCurrentQueueSN = messenger.SendOSDState(false);
            }
    }
    #endregion

    #region Changed Language
    private void Service_OnChangeLanguage(string lang)
    {
        // Forwards the language code unchanged to ChangeLanguage.
        ChangeLanguage(lang);
    }

    /// <summary>
    /// Change Language
    /// </summary>
    /// <param name="lang"></param>
    public void ChangeLanguage(string lang)
    {
        var dictionaryList = new ResourceDictionary();
        Console.WriteLine($"{OEMManager.Current.APP_NAME}: @@@ ~ Change Language ~ @@@");
        try
        {
            // The codes zh, en, es, ko, ru and de map to fixed dictionary files; zh uses the zh-TW
            // file.
            if (lang == "zh")
            {
                dictionaryList.Source = new Uri("..\\Lang\\Zenrilin-Cast.zh-TW.xaml", UriKind.Relative);
            }
            else if (lang == "en")
            {
                dictionaryList.Source = new Uri("..\\Lang\\Zenrilin-Cast.en.xaml", UriKind.Relative);
            }
            else if (lang == "es")
            {
                dictionaryList.Source = new Uri("..\\Lang\\Zenrilin-Cast.es.xaml", UriKind.Relative);
            }
            else if (lang == "ko")
            {
                dictionaryList.Source = new Uri("..\\Lang\\Zenrilin-Cast.ko.xaml", UriKind.Relative);
            }
            else if (lang == "ru")
            {
                dictionaryList.Source = new Uri("..\\Lang\\Zenrilin-Cast.ru.xaml", UriKind.Relative);
            }
            else if (lang == "de")
            {
                dictionaryList.Source = new Uri("..\\Lang\\Zenrilin-Cast.de.xaml", UriKind.Relative);
            }
            else
            {
                // Any other code is inserted into the file name as given, so "fr" builds
                // "..\\Lang\\Zenrilin-Cast.fr.xaml".
                dictionaryList.Source = new Uri("..\\Lang\\Zenrilin-Cast." + lang + ".xaml", UriKind.Relative);
            }
        }
        catch (Exception e)
        {
            Console.WriteLine("Error", e);
        }


        if (dictionaryList.Count == 0)
        {
            dictionaryList.Source = new Uri("..\\Lang\\Zenrilin-Cast.en.xaml", UriKind.Relative);
        }
        // The raw code, not the file chosen above, is what LanguageManager receives to change the
        // application language.
        Lang.LanguageManager.Instance.ChangeLanguage(lang);
    }
    #endregion Changed Language



}
