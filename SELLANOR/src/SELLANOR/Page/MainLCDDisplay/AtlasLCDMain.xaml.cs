/*
 * Drives an external LCD device from a WPF control: it opens a link to the device, picks and
 * starts one display theme, relays device replies to the themes and keeps brightness, rotation,
 * clock position and startup logo in step with the device. Construction resolves the resource
 * folders for the fixed product id and seeds the media thumbnail caches. LoadFirst reads the
 * registry, builds the theme buttons, connects and starts the saved theme. The Loaded handler then
 * enables brightness debouncing. Theme switches, user clicks, the demo timers and power events all
 * go through StopAllTheme followed by SwitchTheme, sharing one messenger and one set of lazily
 * created theme instances.
 */
namespace SELLANOR.Page.MainLCDDisplay;

using GallaRo;
using GarraDor;
using DalsaVio;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;

using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.TextFormatting;
using System.Windows.Threading;
using SELLANOR.Themes;
using MyClassLibrary.LCD;

public partial class AtlasLCDMain : UserControl
{
    /// <summary>
    /// The id strings are used as-is in three places: the WMI serial-port match ("VID_" + vid,
    /// "PID_" + pid), the registry key and config file names, and the resolution lookup. The
    /// integer forms below are only for the HID transport.
    /// </summary>
    private static string strUSB_vid = "1B80";
    private static string strUSB_pid = "B548"; //key product pid
    /// <summary>
    /// Static initializers run in textual order, so strUSB_pid must stay declared above this line;
    /// moved below it, the lookup would receive null. The two folder paths below depend on this
    /// value in turn.
    /// </summary>
    private static string resolution = DeviceResolutionMap.GetResolutionByPid(strUSB_pid);
    /// <summary>
    /// These folders are fixed once when the type loads. The instance wallpaper paths take their
    /// defaults from _ImagePath_now, while the connect methods rebuild their own paths from the pid
    /// they are given.
    /// </summary>
    private static string _VideoPath_now = Path.Combine(AppLocalPaths.ResourceFolder, resolution, "video");
    private static string _ImagePath_now = Path.Combine(AppLocalPaths.ResourceFolder, resolution, "image");

    /// <summary>
    /// Both strings are parsed as base 16, so the HID transport gets the same ids as integers,
    /// while the string forms keep the exact text needed for the PNP device id substring match.
    /// </summary>
    private static int hexUSB_vid = Convert.ToInt32(strUSB_vid, 16);
    private static int hexUSB_pid = Convert.ToInt32(strUSB_pid, 16);

    /// <summary>
    /// Passed unchanged to every theme constructor together with the mode and product id; nothing
    /// in this class reassigns either value.
    /// </summary>
    private int nCurrentDeviceType = 4;
    private int nCurrentDeviceMode = 0;
    /// <summary>
    /// Id of the theme now shown, 1 to 11. LoadSettings clamps the stored value to 1..7, while the
    /// demo tick cycles it through 1..themeCount.
    /// </summary>
    private int nCurrentStartTheme = 1;

    private bool bFirstRun = true;
    /// <summary>
    /// settingsManagerMain opens the product root key and is used only to delete subtrees on
    /// load-default. settingsManager opens its \Main subkey and holds every value read or written
    /// here.
    /// </summary>
    private GACommonRegSettingsManager settingsManagerMain = null;
    private GACommonRegSettingsManager settingsManager = null;


    private DeviceNotificationListener deviceNotificationListener;

    /// <summary>
    /// Counts consecutive error, timeout and rejection codes. A connect code or any get_data reply
    /// resets it to 0.
    /// </summary>
    private int nTryCount = 0;
    private Main window = null;
    /// <summary>
    /// Receives the queue serial number returned by each messenger send, and each send overwrites
    /// the one before it.
    /// </summary>
    private long lCurrentQueueSN = 0;
    private long lProcessQueueSN = 0;
    /// <summary>
    /// Application version text with every leading 'V' trimmed, e.g. "V1.0.12" becomes "1.0.12". It
    /// stays empty until a version reply arrives.
    /// </summary>
    public string strFWVersion_AP = "";

    private int nDemoMode = 0;
    /// <summary>
    /// Both demo timers are created lazily by SELLANOR_DemoMode and set back to null by
    /// SELLANOR_DemoModeStop, so their intervals are fixed at creation.
    /// </summary>
    private DispatcherTimer themeSwitchTimer = null;
    private DispatcherTimer inactivityTimer = null;
    //---DemoMode Setting---
    private int SwitchPeriodMinutes = 0; //輪播時間間隔(分鐘)
    // Time period of inactivity (in minutes) before returning back to DemoMode
    private int InactivityPeriodMinutes = 10;
    /// <summary>
    /// Incremented on every automatic switch and used only in log lines.
    /// </summary>
    private int SwitchDemoCount = 0;//輪播次數
    /// <summary>
    /// A value of 0xFF00 turns on logging of every raw message in Messenger_DataReceived.
    /// </summary>
    private int DebugMode = 0;
    /// <summary>
    /// Caches are keyed by full file path, so running the folder scan again reuses entries that
    /// already exist instead of rebuilding them.
    /// </summary>
    public Dictionary<string, VideoData> _LcdUIVideoCache = new Dictionary<string, VideoData>();
    public ObservableCollection<VideoData> _LcdUIVideoCollection = new ObservableCollection<VideoData>();
    public Dictionary<string, ImageData> _LcdUIImageCache = new Dictionary<string, ImageData>();
    public ObservableCollection<ImageData> _LcdUIImageCollection = new ObservableCollection<ImageData>();
    /// <summary>
    /// Set only from the connect and closed status codes handled on the Dispatcher.
    /// </summary>
    private bool bDeviceConnected = false;

    public string Appl = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
    /// <summary>
    /// Null until startConnect builds it, and reset to null by destroyConnect. Every send site
    /// checks for null and Status() first, except ResetClockPosition.
    /// </summary>
    private SerialMessenger? messenger = null;

    private MemoTheme memoValue = null; //MainMemoFrame ===> memoValue
    private CalendarTheme calendarValue = null; //MainCalendarFrame ===> calendarValue
    private ClockTheme clockValue = null; //MainClockFrame ===> clockValue
    private AlbumTheme albumValue = null; //MainAlbumFrame ===> albumValue
    private AdvSetupTheme controlValue = null; //MainControlFrame ===> controlValue
    private WebCamTheme webcamValue = null; //MainWebCamFrame ===> webcamValue
    private WeatherTheme WeatherValue = null; //MainWeatherFrame ===> weatherValue
    private RSSTheme RSSValue = null; //MainRSSFrame ===> rssValue
    /// <summary>
    /// One instance serves theme ids 1, 2 and 3 (and the fallback), with the id passed to
    /// StartTheme so that layout is chosen each time.
    /// </summary>
    private DataTheme2? DataThemeA;//MainAFrame ===> DataThemeA
    /// <summary>
    /// Per-product binary file read once by the constructor through FileRead. Both load-default
    /// handlers delete it.
    /// </summary>
    private string UsrFile = Path.Combine(AppLocalPaths.ConfigFolder, $"{strUSB_pid}_DataTheme.zus");
    /// <summary>
    /// All four slots default to the same wallpaper file and are overwritten only when the config
    /// file deserializes into a ClassDisplay.
    /// </summary>
    private string UsrBackPath_S1 = System.IO.Path.Combine(_ImagePath_now, "Default_wallpaper01.jpg");
    private string UsrBackPath_S2 = System.IO.Path.Combine(_ImagePath_now, "Default_wallpaper01.jpg");
    private string UsrBackPath_S3 = System.IO.Path.Combine(_ImagePath_now, "Default_wallpaper01.jpg");
    private string UsrBackPath_S4 = System.IO.Path.Combine(_ImagePath_now, "Default_wallpaper01.jpg");
    /// <summary>
    /// Number of theme buttons LoadDisplayTheme creates. It is read from the registry, raised to at
    /// least 7, and buttons exist only for values up to 11.
    /// </summary>
    private int nTotalTheme = 7;
    /// <summary>
    /// Wrap point for the demo rotation: with 8, the cycle runs 1, 2, …, 8, 1.
    /// </summary>
    private int themeCount = 8;
    #region Theme Definition
    /// <summary>
    /// These ids match the literal case numbers used by SwitchTheme, LoadFirst and the button tags;
    /// the switches use the literals, not these constants.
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
    #endregion
    /// <summary>
    /// Last slider value read by SetBrightnessRotate and sent to the themes as message code 1000.
    /// </summary>
    private int BrightnessSliderValue = 0;
    /// <summary>
    /// Rotation in degrees, sent to the themes as message code 2000. It is set from device replies
    /// and from the rotation radio buttons.
    /// </summary>
    private int RotateDirValue = 0;
    /// <summary>
    /// Debounce state. While dragging, the timer is held off. -1 in _pendingBrightness means
    /// nothing is pending, and -1 in _lastAppliedBrightness makes sure the first real value is
    /// always sent.
    /// </summary>
    private bool _isDraggingBrightness = false;
    private DispatcherTimer _brightnessApplyTimer;
    private bool _brightnessUiReady = false; // avoid touching UI before init
    private int _pendingBrightness = -1;
    private int _lastAppliedBrightness = -1;
    /// <summary>
    /// Low four bits of the device mode word: 0 is off and 1 to 3 select the A, B and C clock
    /// positions.
    /// </summary>
    private int HWTimePOS = 0;
    /// <summary>
    /// Full mode word as last reported by the device. The clock handler replaces only its low
    /// nibble and does not write the result back here.
    /// </summary>
    private int ModeSetting = 0;
    /// <summary>
    /// 1 means the default startup screen and 2 the custom one, in line with StartupScreen_Default
    /// and StartupScreen_Custom.
    /// </summary>
    private int StartupScreenMode = 1;

    // Device notification message types
    private const int PBT_APMRESUMEAUTOMATIC = 0x0012; //Operation is resuming automatically from a low-power state.This message is sent every time the system resumes.
    private const int PBT_APMRESUMESUSPEND = 0x0007; //Operation is resuming from a low-power state.
    private const int PBT_APMSUSPEND = 0x0004; //System is suspending operation.
    private const int PBT_APMPOWERSTATUSCHANGE = 0x000A;//Power status has changed.
    /// <summary>
    /// These are the Windows power broadcast event types compared against the type argument in
    /// DeviceNotifyCallback. Only suspend and automatic resume trigger actions; the rest are just
    /// logged.
    /// </summary>
    private const int PBT_POWERSETTINGCHANGE = 0x8013;
    private int PowerStatus = 0;
    private volatile bool _isReconnecting;
    /// <summary>
    /// The _messenger argument is not stored; the connection is made inside LoadFirst. The steps
    /// below run in a fixed order: resource folders, settings and connection, demo period, then the
    /// wallpaper config.
    /// </summary>
    public AtlasLCDMain(SerialMessenger _messenger, System.Windows.Window win)
    {
        InitializeComponent();

        // Publishes this instance under the key "AtlasLCDMain" so other code can reach it through
        // Application.Current.Properties; a later instance replaces the entry.
        Application.Current.Properties["AtlasLCDMain"] = this;
        // Runs synchronously in the constructor, so resource preparation and image decoding for
        // the whole folder finish before the control is shown.
        OnDeviceConnectedSync(strUSB_pid);
        // A direct cast, so passing a window that is not a Main throws InvalidCastException here,
        // after the caches are already built.
        window = (Main)win;
        // Deferred until Loaded because the slider's template parts and the brightness timer are
        // only available after layout.
        this.Loaded += MainWindow_Loaded;

        // LoadFirst must come before the block below, because it calls LoadSettings, which creates
        // settingsManager.
        LoadFirst();
        //---Auto Mode SwitchPeriodMinutes Setting
        if (this.settingsManager != null)
        {
            // A missing value reads as 0.
            SwitchPeriodMinutes = this.settingsManager.GetDWordValue("SwitchPeriod") ?? 0;

            // Check if SwitchPeriodMinutes is 1, 2, 5 and execute function if true
            switch (SwitchPeriodMinutes)
            {
                // Only 1, 2 and 5 minutes go to DemoModeSetting. Any other stored value, including
                // 0, is written back as 0.
                case (1):
                case (2):
                case (5):
                    {
                        DemoModeSetting(SwitchPeriodMinutes);
                        break;
                    }
                default:
                    {
                        settingsManager.SetDWordValue("SwitchPeriod", 0);
                        break;
                    }
            }
        }


        // Returns null when the file is missing, fails to deserialize or holds another root type,
        // and the default wallpaper paths then remain.
        DataTheme2.ClassDisplay? usrDataInfo = this.FileRead<DataTheme2.ClassDisplay>(UsrFile);

        if (usrDataInfo != null)
        {
            // All four sub-objects must be non-null here; a file that deserializes with any of
            // them null throws NullReferenceException out of the constructor.
            this.UsrBackPath_S1 = usrDataInfo.usrDataS1.UsrBackPath;
            this.UsrBackPath_S2 = usrDataInfo.usrDataS2.UsrBackPath;
            this.UsrBackPath_S3 = usrDataInfo.usrDataS3.UsrBackPath;
            this.UsrBackPath_S4 = usrDataInfo.usrDataS4.UsrBackPath;
        }

        Console.WriteLine("AtlasLCDMain: UsrBackPath_S1 " + UsrBackPath_S1 + " ");
        Console.WriteLine("AtlasLCDMain: UsrBackPath_S2 " + UsrBackPath_S2 + " ");
        Console.WriteLine("AtlasLCDMain: UsrBackPath_S3 " + UsrBackPath_S3 + " ");
        Console.WriteLine("AtlasLCDMain: UsrBackPath_S4 " + UsrBackPath_S4 + " ");
    }
    /// <summary>
    /// Maps the pid to a resolution folder, has ResourceManager prepare it, then seeds both caches
    /// from its video and image subfolders. It blocks the caller throughout.
    /// </summary>
    public void OnDeviceConnectedSync(string pid)
    {
        string resolution = DeviceResolutionMap.GetResolutionByPid(pid);
        ResourceManager.EnsureResolutionReadySync(resolution);
        string _VideoPath = Path.Combine(AppLocalPaths.ResourceFolder, resolution, "video");
        string _ImagePath = Path.Combine(AppLocalPaths.ResourceFolder, resolution, "image");
        this.StartCreateEmptyVideoThumbnailList(_VideoPath, _LcdUIVideoCollection, _LcdUIVideoCache);
        this.StartCreateEmptyImageThumbnailList(_ImagePath, _LcdUIImageCollection, _LcdUIImageCache);
    }
    /// <summary>
    /// Same steps as OnDeviceConnectedSync, but it awaits resource preparation. The thumbnail scans
    /// still run synchronously after the await.
    /// </summary>
    public async Task OnDeviceConnectedAsync(string pid)
    {
        string resolution = DeviceResolutionMap.GetResolutionByPid(pid);
        await ResourceManager.EnsureResolutionReadyAsync(resolution, null);
        string _VideoPath = Path.Combine(AppLocalPaths.ResourceFolder, resolution, "video");
        string _ImagePath = Path.Combine(AppLocalPaths.ResourceFolder, resolution, "image");
        this.StartCreateEmptyVideoThumbnailList(_VideoPath, _LcdUIVideoCollection, _LcdUIVideoCache);
        this.StartCreateEmptyImageThumbnailList(_ImagePath, _LcdUIImageCollection, _LcdUIImageCache);
    }

    /// <summary>
    /// Returns null for a missing file, for any exception during deserialization (including a type
    /// refused by the binder) and for a root object that is not a T. Errors from File.OpenRead are
    /// outside the try and propagate.
    /// </summary>
    public T? FileRead<T>(string file) where T : class
    {
        if (!File.Exists(file))
        {
            return null; // 檔案不存在時回傳 null
        }

        using FileStream fs = File.OpenRead(file);

        BinaryFormatter bf = new BinaryFormatter();
        // BinaryFormatter asks the binder for every type named in the stream, so types outside T's
        // assembly and the small built-in list below make it throw before anything is created.
        bf.Binder = new RestrictedTypeBinder(typeof(T).Assembly);
        try
        {
            // `as T` yields null rather than throwing when the root object is some other permitted
            // type.
            return bf.Deserialize(fs) as T;
        }
        catch(System.Exception ex)
        {
            return null;
            // 處理反序列化、型別轉換等錯誤
        }
    }

    /// <summary>
    /// BindToType resolves each assembly-qualified name and throws SerializationException for
    /// anything IsAllowed rejects. FileRead's catch turns that into a null result.
    /// </summary>
    internal sealed class RestrictedTypeBinder : SerializationBinder
    {
        private readonly Assembly allowedAssembly;

        public RestrictedTypeBinder(Assembly allowedAssembly)
        {
            this.allowedAssembly = allowedAssembly;
        }

        public override Type BindToType(string assemblyName, string typeName)
        {
            // throwOnError is false, so an unresolvable name gives null and is rejected by the
            // same check as a disallowed type.
            Type? type = Type.GetType(typeName + ", " + assemblyName, false);
            if (type == null || !IsAllowed(type))
            {
                throw new SerializationException("Type is not allowed: " + typeName);
            }
            return type;
        }

        private bool IsAllowed(Type type)
        {
            // Arrays are judged by their element type, recursing through nested arrays, so
            // string[][] passes and an array of a delegate type does not.
            if (type.IsArray)
                return IsAllowed(type.GetElementType());
            // Delegates are refused before the assembly test, so even a delegate type defined in
            // the allowed assembly fails.
            if (typeof(Delegate).IsAssignableFrom(type))
                return false;
            // A generic type passes only if its definition is Nullable<> or a core-library
            // System.Collections.Generic type and every type argument passes too. For example,
            // List<string> passes, but a Dictionary whose value type comes from an unrelated
            // assembly fails.
            if (type.IsGenericType)
            {
                Type definition = type.GetGenericTypeDefinition();
                bool knownDefinition = definition == typeof(Nullable<>)
                    || (definition.Assembly == typeof(object).Assembly && definition.Namespace == "System.Collections.Generic");
                return knownDefinition && type.GetGenericArguments().All(IsAllowed);
            }
            // Non-generic types pass if they come from T's assembly or are primitive, an enum from
            // any assembly, or one of the listed value types or string.
            return type.Assembly == allowedAssembly
                || type.IsPrimitive
                || type.IsEnum
                || type == typeof(string)
                || type == typeof(decimal)
                || type == typeof(DateTime)
                || type == typeof(TimeSpan)
                || type == typeof(Guid);
        }
    }

    /// <summary>
    /// Stops every theme (and clears the OSD) before stopping the messenger, waiting 200 ms on the
    /// calling thread between the two. The messenger field is left non-null afterwards.
    /// </summary>
    public void ExitControl()
    {
        this.StopAllTheme(nCurrentStartTheme);
        if (messenger != null)
        {
            Thread.Sleep(200);
            messenger.SafeStop(113);
        }
    }

    /// <summary>
    /// Publishes the product id and working folders to the \Main key. The "Video" and "Image"
    /// casing differs from the lowercase names used elsewhere, but on Windows' case-insensitive
    /// file system both name the same folders.
    /// </summary>
    private void ProductRegSettings(string pid)
    {
        if (settingsManager != null)
        {
            string resolution = DeviceResolutionMap.GetResolutionByPid(pid);
            string _VideoPath = Path.Combine(AppLocalPaths.ResourceFolder, resolution, "Video");
            string _ImagePath = Path.Combine(AppLocalPaths.ResourceFolder, resolution, "Image");
            settingsManager.SetStringValue("Pid", pid);
            settingsManager.SetStringValue("Config", AppLocalPaths.ConfigFolder);
            settingsManager.SetStringValue("Log", AppLocalPaths.LogFolder);
            settingsManager.SetStringValue("VideoPath", _VideoPath);
            settingsManager.SetStringValue("ImagePath", _ImagePath);
        }

    }

    /// <summary>
    /// Builds both registry managers once, under Software\&lt;APP_NAME&gt;\&lt;pid&gt;_LCD_Display
    /// and its \Main subkey. It then restores the start theme, debug mode and theme count before
    /// publishing paths.
    /// </summary>
    private void LoadSettings()
    {
        if (this.settingsManagerMain == null)
        {
            this.settingsManagerMain = new GACommonRegSettingsManager(@"Software\" + OEMManager.Current.APP_NAME + @"\"+ strUSB_pid + "_LCD_Display");
        }

        if (this.settingsManager == null)
        {
            this.settingsManager = new GACommonRegSettingsManager(@"Software\"+ OEMManager.Current.APP_NAME + @"\" + strUSB_pid + "_LCD_Display" + @"\Main");
        }

        if (this.settingsManager != null)
        {
            //update working path
            string currentWorkingDirectory = Directory.GetCurrentDirectory();
            // Rewritten on every load with the process's current directory, which may differ from
            // the application base directory.
            this.settingsManager.SetStringValue("WorkDirectory", currentWorkingDirectory);
            // Restore the previous application state
            nCurrentStartTheme = this.settingsManager.GetDWordValue("LastStartLCDTheme") ?? 1;
            // Clamps to 1..7 even though SwitchTheme knows ids up to 11. For example, a stored 9
            // restarts as theme 1, while the stored value itself is left unchanged until the next
            // save.
            if ((nCurrentStartTheme < 1) || (nCurrentStartTheme > 7))
            {
                nCurrentStartTheme = 1;
            }

            this.DebugMode = this.settingsManager.GetDWordValue("DebugMode") ?? 0;

            nTotalTheme = settingsManager.GetDWordValue("TotalTheme") ?? 7;

            // Counts below 7 are raised to 7, so the seven base buttons always appear. Larger
            // values such as 11 add the extra buttons.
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
    /// Called last by StopAllTheme: it drops anything still queued in the messenger and, when the
    /// link is up, sends OSD state off.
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
    /// Stops every theme instance created so far, not just the active one, so none keeps sending
    /// after a switch. The nLast argument is only passed along on re-entry.
    /// </summary>
    private void StopAllTheme(int nLast = 0)
    {
        // Dispatcher.Invoke blocks the calling thread until the UI thread has run the same call,
        // so callers on other threads return only after every theme has stopped.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(() => StopAllTheme(nLast));
            return;
        }

        if (this.DataThemeA != null)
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
        if (WeatherValue != null)
        {
            WeatherValue.StopTheme();
        }
        if (RSSValue != null)
        {
            RSSValue.StopTheme();
        }
        // This 200 ms sleep runs on the UI thread, so every theme switch freezes the UI that long
        // before the queue is cleared.
        System.Threading.Thread.Sleep(200);
        this.CleanOSDFrame();
    }

    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // Exits when the control is not hosted in a window. In that case the timer is never
        // created and _brightnessUiReady stays false, so slider changes are ignored.
        if (Window.GetWindow(this) == null) return;

        // Timer setup
        InitBrightnessTimer();
        // The slider template must contain a part named PART_Track with a thumb. Otherwise
        // DragCompleted is not hooked and brightness is sent only by mouse-up or the debounce
        // timer.
        if (_BrightnessSlider.Template.FindName("PART_Track", _BrightnessSlider) is Track track && track.Thumb is Thumb thumb)
        {
            thumb.DragCompleted += Thumb_DragCompleted;
        }

        // Set last so that slider value changes made during initialisation, before the timer
        // exists, are skipped by the guard in _BrightnessSlider_ValueChanged.
        _brightnessUiReady = true;
    }

    /// <summary>
    /// Nulls both timers after stopping them, so the next SELLANOR_DemoMode call builds new ones
    /// with its own intervals instead of keeping the old ones.
    /// </summary>
    private void SELLANOR_DemoModeStop()
    {
        if (themeSwitchTimer != null) this.themeSwitchTimer.Stop();
        themeSwitchTimer = null;

        if (inactivityTimer != null) this.inactivityTimer.Stop();
        inactivityTimer = null;

        // RemoveHandler detaches only when the event and handler method match those given to
        // AddHandler in SELLANOR_DemoMode.
        this.RemoveHandler(UIElement.MouseDownEvent, new RoutedEventHandler(UserActivityHandler));
        Console.WriteLine($"SELLANOR_DemoMode:End...");
    }

    /// <summary>
    /// The parameters shadow the fields of the same names, and an interval is applied only when its
    /// timer is created. Only the switch timer starts here; the inactivity timer starts on the
    /// first mouse-down.
    /// </summary>
    private void SELLANOR_DemoMode(int SwitchPeriodMinutes, int InactivityPeriodMinutes)
    {
        Console.WriteLine(String.Format("SELLANOR_DemoMode({0},{1})", SwitchDemoCount, InactivityPeriodMinutes));
        if (themeSwitchTimer == null)
        {
            themeSwitchTimer = new DispatcherTimer();
            // Set the time interval for theme switching
            themeSwitchTimer.Interval = TimeSpan.FromMinutes(SwitchPeriodMinutes);
            themeSwitchTimer.Tick += ThemeSwitchTimer_Tick;
        }

        if (inactivityTimer == null)
        {
            inactivityTimer = new DispatcherTimer();
            // Set the inactivity interval
            inactivityTimer.Interval = TimeSpan.FromMinutes(InactivityPeriodMinutes);
            inactivityTimer.Tick += InactivityTimer_Tick;
        }

        themeSwitchTimer.Start();
        // handledEventsToo is true, so clicks that child controls already handled still count as
        // user activity and pause the rotation.
        this.AddHandler(UIElement.MouseDownEvent, new RoutedEventHandler(UserActivityHandler), true);
        Console.WriteLine($"SELLANOR_DemoMode:Start...");
    }
    /// <summary>
    /// Advances with wrap-around: theme 3 becomes 4, and with themeCount 8, theme 8 becomes (8 % 8)
    /// + 1 = 1. SwitchTheme gets bUpdateReg false, so the choice is not saved and the matching
    /// button is selected instead.
    /// </summary>
    private void ThemeSwitchTimer_Tick(object sender, EventArgs e)
    {
        // Switch to the next theme
        nCurrentStartTheme = ((nCurrentStartTheme) % themeCount) + 1;

        StopAllTheme(nCurrentStartTheme);
        SwitchTheme(nCurrentStartTheme);

        Console.WriteLine(String.Format("SELLANOR_DemoMode:ThemeSwitchTimer_Tick({0}) : switch Theme({1})", SwitchDemoCount, nCurrentStartTheme));
        SwitchDemoCount++;
    }

    /// <summary>
    /// Acts as a one-shot: it stops itself and resumes automatic switching after the idle period.
    /// </summary>
    private void InactivityTimer_Tick(object sender, EventArgs e)
    {
        inactivityTimer.Stop();
        themeSwitchTimer.Start();
        Console.WriteLine(String.Format("SELLANOR_DemoMode:{0}分鐘無操作後，重新啟動主題切換定時器", this.InactivityPeriodMinutes));
    }

    /// <summary>
    /// Stop followed by Start restarts the idle countdown on every mouse-down. Both timers exist
    /// whenever this handler is attached, because it is added after they are created and removed
    /// when they are cleared.
    /// </summary>
    private void UserActivityHandler(object sender, RoutedEventArgs e)
    {
        themeSwitchTimer.Stop();
        inactivityTimer.Stop();
        inactivityTimer.Start();
        Console.WriteLine($"SELLANOR_DemoMode:有使用者操作時，暫停主題切換定時器，重新啟動無操作定時器");
    }

    /// <summary>
    /// Only stops the timers. Their instances and the mouse-down handler stay, so the demo can
    /// resume if the control is loaded again.
    /// </summary>
    private void UserControl_Unloaded(object sender, RoutedEventArgs e)
    {
        // Stop timers when the UserControl is unloaded
        if (themeSwitchTimer != null) this.themeSwitchTimer.Stop();
        if (inactivityTimer != null) this.inactivityTimer.Stop();
    }

    /// <summary>
    /// Queries WMI for serial ports and returns the DeviceID of the first one whose PNP id contains
    /// both "VID_" + vid and "PID_" + pid, matching case-sensitively. It returns null when there is
    /// none, and startConnect then falls back to HID.
    /// </summary>
    public static string? FindComPortByVidPid(string vid, string pid)
    {
        using var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_SerialPort");
        foreach (var port in searcher.Get())
        {
            string deviceId = (string)port.GetPropertyValue("DeviceID");
            string? pnpDeviceId = (string?)port.GetPropertyValue("PNPDeviceID");
            if (pnpDeviceId.Contains("VID_" + vid) && pnpDeviceId.Contains("PID_" + pid))
                return deviceId; // 比如 "COM3"
        }
        return null;
    }

    /// <summary>
    /// Compares Tag text with the id string: tags are ints from AddDisplayMode, so "3" matches tag
    /// 3. If no button has the tag, as for id 8 when only seven buttons exist, nothing is selected.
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
    /// User and timer callers run StopAllTheme first. This method only records the id, saves it
    /// when bUpdateReg is set (user choice) and otherwise syncs the button selection, then creates
    /// the theme lazily, shows it and starts it.
    /// </summary>
    private void SwitchTheme(int nThemeID, bool bUpdateReg = false)
    {
        nCurrentStartTheme = nThemeID;

        if (this.settingsManager != null)
        {
            if (bUpdateReg)
                this.settingsManager.SetDWordValue("LastStartLCDTheme", nCurrentStartTheme);
        }
        if (!bUpdateReg)
        {
            SelectDisplayThemeByTag(nThemeID.ToString());
        }
        switch (nThemeID)
        {
            // Ids 1 to 3 share DataThemeA; only the second StartTheme argument changes, so
            // switching among them reuses one control.
            case 1:
                if (DataThemeA == null)
                {
                    DataThemeA = new DataTheme2(messenger, nCurrentDeviceType,nCurrentDeviceMode, strUSB_pid);
                }
                contentControl.Content = DataThemeA;
                DataThemeA.StartTheme(messenger, 1);

                break;
            case 2:
                if (DataThemeA == null)
                {
                    DataThemeA = new DataTheme2(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                }
                contentControl.Content = DataThemeA;
                DataThemeA.StartTheme(messenger, 2);
                break;
            case 3:
                if (DataThemeA == null)
                {
                    DataThemeA = new DataTheme2(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                }
                contentControl.Content = DataThemeA;
                DataThemeA.StartTheme(messenger, 3);
                break;
            case 4:
                // Each theme instance is created on first use with the messenger current at that
                // moment and kept for later switches. StartTheme receives the current messenger
                // each time.
                if (clockValue == null)
                {
                    clockValue = new ClockTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                }
                contentControl.Content = clockValue;
                clockValue.StartTheme(messenger);
                break;
            case 5:
                if (calendarValue == null)
                {
                    calendarValue = new CalendarTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                }

                contentControl.Content = calendarValue;
                calendarValue.StartTheme(messenger);
                break;
            case 6:
                if (albumValue == null)
                {
                    albumValue = new AlbumTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                }
                contentControl.Content = albumValue;
                albumValue.StartTheme(messenger);
                break;
            case 7:
                if (memoValue == null)
                {
                    memoValue = new MemoTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                }
                contentControl.Content = memoValue;
                memoValue.StartTheme(messenger);
                break;
            case 8:
                if (WeatherValue == null)
                {
                    WeatherValue = new WeatherTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                }
                contentControl.Content = WeatherValue;
                WeatherValue.StartTheme(messenger);
                break;
            case 9:
                if (RSSValue == null)
                {
                    RSSValue = new RSSTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                }
                contentControl.Content = RSSValue;
                RSSValue.StartTheme(messenger);
                break;
            case 10:
                if (controlValue == null)
                {
                    controlValue = new AdvSetupTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                }
                contentControl.Content = controlValue;
                controlValue.StartTheme(messenger);
                break;
            case 11:
                if (webcamValue == null)
                {
                    webcamValue = new WebCamTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                }
                contentControl.Content = webcamValue;
                webcamValue.StartTheme(messenger);
                break;
            // Unknown ids fall back to theme 1 and save 1 even when bUpdateReg is false. This path
            // uses settingsManager without a null check.
            default:
                if (DataThemeA == null)
                {
                    DataThemeA = new DataTheme2(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                }
                contentControl.Content = DataThemeA;
                DataThemeA.StartTheme(messenger, 1);
                nCurrentStartTheme = 1;
                settingsManager.SetDWordValue("LastStartLCDTheme", nCurrentStartTheme);
                break;
        }
        // After any start, the same resume, timestamp and connection messages used at connect time
        // are sent again, but without SendTimerOut.
        if ((messenger != null) && (messenger.Status()))
        {
            messenger.SendPowerState(PowerState.pw_resume);
            messenger.SendTimeStamp(0);
            messenger.SendConn(0);
        }
    }
    /// <summary>
    /// The sender must be a RadioButtonLCDFrame whose Tag converts to an int theme id. The choice
    /// is saved to the registry.
    /// </summary>
    private void ThemeOptions_Border_MouseDown(object sender, MouseButtonEventArgs e)
    {
        int n = System.Convert.ToInt32(((RadioButtonLCDFrame)sender).Tag);

        StopAllTheme(nCurrentStartTheme);
        SwitchTheme(n, true);
    }

    /// <summary>
    /// Tags are set from the int ids in AddDisplayMode, so Convert.ToInt32 gets the theme id back
    /// directly.
    /// </summary>
    private void RadioButtonLCDFrame_Click(object sender, RoutedEventArgs e)
    {
        int n = System.Convert.ToInt32(((DisplayMode)sender).Tag);

        StopAllTheme(nCurrentStartTheme);
        this.SwitchTheme(n, true);

    }
    /// <summary>
    /// This overload takes a ready Geometry and also sets font size and family, which the string
    /// overload leaves at their inherited values.
    /// </summary>
    private void AddDisplayMode(int tag, string note, Geometry svgDataIcon)
    {
        var dm = new DisplayMode
        {
            Note = note,
            SVGDataIcon = svgDataIcon,
            EfTy = 0,
            StrokeThickness1 = 0.1,
            Margin = new Thickness(0, 0, 10, 0),
            Tag = tag
        };
        dm.FontSize = 36;
        dm.FontFamily = new FontFamily("pack://application:,,,/Fonts/Poppins/#Poppins Medium");
        dm.Click += RadioButtonLCDFrame_Click;
        displayThemePanel.Children.Add(dm);
    }
    /// <summary>
    /// FindResource throws when the key is missing, and `as Geometry` gives a null icon when the
    /// resource is some other type.
    /// </summary>
    private void AddDisplayMode(int tag, string note, string strSvgDataIcon)
    {
        var dm = new DisplayMode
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
    /// <summary>
    /// Removes only the first button whose Tag converts to the given id; a missing id is ignored.
    /// </summary>
    private void RemoveDisplayMode(int tag)
    {
        // Find by Tag
        var dm = displayThemePanel.Children
            .OfType<DisplayMode>()
            .FirstOrDefault(dm => Convert.ToInt32(dm.Tag) == tag);
        if (dm != null)
        {
            displayThemePanel.Children.Remove(dm);
        }
    }
    private void ClearDisplayModes()
    {
        // The snapshot is needed because removing items from Children while enumerating it
        // directly would throw InvalidOperationException.
        var itemsToRemove = displayThemePanel.Children.OfType<DisplayMode>().ToList();
        foreach (var item in itemsToRemove)
        {
            displayThemePanel.Children.Remove(item);
        }
    }
    /// <summary>
    /// Rebuilds the buttons from scratch. Count N yields ids 1..N, capped at 11; for example, 9
    /// gives the seven base themes plus Weather and RSS. A missing localization key gives a null
    /// note, and the last four labels are fixed English text.
    /// </summary>
    public void LoadDisplayTheme()
    {
        ClearDisplayModes();
        var languageResource = Application.Current.Resources;
        string? GetLocalizedString(string key) => languageResource[key] as string;
        if (nTotalTheme > 0)
            AddDisplayMode(1, GetLocalizedString("StrLcdOneBlock"), "SVG-Block_1");
        if (nTotalTheme > 1)
            AddDisplayMode(2, GetLocalizedString("StrLcdTwoBlock"), "SVG-Block_2");
        if (nTotalTheme > 2)
            AddDisplayMode(3, GetLocalizedString("StrLcdThreeBlock"), "SVG-Block_3");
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
            AddDisplayMode(9, "RSS", "SVG-Note");
        if (nTotalTheme > 9)
            AddDisplayMode(10, "Advanced", "SVG-Gear");
        if (nTotalTheme > 10)
            AddDisplayMode(11, "WebCam", "SVG-Lens");
    }
    /// <summary>
    /// Order matters: settings must be loaded before the buttons (nTotalTheme) and before the
    /// connection, and the messenger must exist before the theme instance is built with it. The
    /// final SwitchTheme then starts that instance.
    /// </summary>
    public void LoadFirst()
    {
        LoadSettings();
        LoadDisplayTheme();
        startConnect();
        switch (nCurrentStartTheme)
        {
            case 1:
                if (DataThemeA == null)
                {
                    DataThemeA = new DataTheme2(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                }
                break;
            case 2:
                if (DataThemeA == null)
                {
                    DataThemeA = new DataTheme2(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                }
                break;
            case 3:
                if (DataThemeA == null)
                {
                    DataThemeA = new DataTheme2(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                }
                break;
            case 4:
                if (clockValue == null)
                {
                    clockValue = new ClockTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                }
                break;
            case 5:
                if (calendarValue == null)
                {
                    calendarValue = new CalendarTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                }
                break;
            case 6:
                if (albumValue == null)
                {
                    albumValue = new AlbumTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                }
                break;
            case 7:
                if (memoValue == null)
                {
                    memoValue = new MemoTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                }
                break;
            case 8:
                if (WeatherValue == null)
                {
                    WeatherValue = new WeatherTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                }
                break;
            case 9:
                if (RSSValue == null)
                {
                    RSSValue = new RSSTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                }
                break;
            case 10:

                if (controlValue == null)
                {
                    controlValue = new AdvSetupTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                }
                break;
            case 11:
                if (webcamValue == null)
                {
                    webcamValue = new WebCamTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                }
                break;
            // Reached only when the restored id falls outside 1 to 11. It resets to 1 and saves
            // that.
            default:
                nCurrentStartTheme = 1;
                if (DataThemeA == null)
                {
                    DataThemeA = new DataTheme2(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                }
                settingsManager.SetDWordValue("LastStartLCDTheme", nCurrentStartTheme);
                break;
        }

        bFirstRun = false;
        // bUpdateReg is false here, so the restored theme is not written back and its button is
        // selected.
        SwitchTheme(nCurrentStartTheme);

    }
    private void UserControl_Loaded(object sender, System.Windows.RoutedEventArgs e)
    {

    }
    /// <summary>
    /// Stops the messenger only if it reports running, disposes it when it implements IDisposable,
    /// and always clears the field in finally, so the next startConnect builds a fresh instance.
    /// Errors are only logged.
    /// </summary>
    private void destroyConnect()
    {
        if (messenger == null) return;
        try
        {
            // 确保停止消息接收和处理
            if (messenger.Status())
            {
                messenger.SafeStop(113);
            }

            // 释放资源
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
            messenger = null;
        }
    }
    /// <summary>
    /// With no port given, WMI picks one. A serial port gets a SerialTransport at 115200 baud, and
    /// no port means HID. An existing messenger is restarted on its own transport, so the port
    /// found then is not used.
    /// </summary>
    private bool startConnect(string strCOM = null)
    {
        if (strCOM == null)
            strCOM = FindComPortByVidPid(strUSB_vid, strUSB_pid);
        if (strCOM != null)
        {
            if (messenger == null)
            {
                // The DataReceived handler is attached only when a messenger is created, so
                // restarting an existing one does not add a second subscription.
                messenger = new SerialMessenger(new SerialTransport(strCOM, 115200, false), 1024);
                messenger.DataReceived += new SerialMessenger.DataReceivedEventHandler(Messenger_DataReceived);
                messenger.Start();
                if (messenger.Status())
                {
                    messenger.SendPowerState(PowerState.pw_resume);
                    messenger.SendTimeStamp(0);
                    messenger.SendConn(0);
                    // SendTimerOut(0) is part of the greeting only for a newly created messenger;
                    // the restart paths send just the first three messages.
                    messenger.SendTimerOut(0);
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
                    // A running messenger that was stopped and restarted returns true even when
                    // Status() is false afterwards. A stopped one returns true only if Start
                    // brings it up.
                    return true;
                }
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
        else
        {
          
            // Mirrors the serial branch using the integer ids, so the greeting and restart rules
            // are the same for both transports.
            if (messenger == null)
            {
                messenger = new SerialMessenger(new HidTransport(hexUSB_vid, hexUSB_pid, 1025), 1024);
                messenger.DataReceived += new SerialMessenger.DataReceivedEventHandler(Messenger_DataReceived);
                messenger.Start();
                if (messenger.Status())
                {
                    messenger.SendPowerState(PowerState.pw_resume);
                    messenger.SendTimeStamp(0);
                    messenger.SendConn(0);
                    messenger.SendTimerOut(0);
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
        return false;
    }


    /// <summary>
    /// Counts braces to return the first balanced {...} span. For example, "ok {"a":{"b":1}} end"
    /// yields {"a":{"b":1}}. Braces inside JSON strings are counted too, and a stray '}' before the
    /// object leaves the count negative, which makes the result null.
    /// </summary>
    private static string? ExtractFirstJsonObject(string input)
    {
        int braceCount = 0;  // 花括号计数
        int startIndex = -1; // 记录 JSON 开始位置

        for (int i = 0; i < input.Length; i++)
        {
            if (input[i] == '{')
            {
                if (braceCount == 0) startIndex = i; // 记录第一个 `{` 的位置
                braceCount++;
            }
            else if (input[i] == '}')
            {
                braceCount--;
                if (braceCount == 0 && startIndex >= 0)
                {
                    return input.Substring(startIndex, i - startIndex + 1); // 截取完整 JSON
                }
            }
        }
        return null; // 没有找到完整 JSON
    }

    /// <summary>
    /// Forwards every message to each created theme on the calling thread first. BeginInvoke then
    /// queues the status and settings handling on the UI thread without waiting for it.
    /// </summary>
    private void Messenger_DataReceived(int returncode, long nQueueSN, string ReceivedMessage)
    {
        if (DebugMode == 0xFF00)
        {
            Console.WriteLine($"SELLANOR: Messenger_DataReceived returncode {returncode} nQueueSN {nQueueSN} ReceivedMessage {ReceivedMessage}");
        }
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
        if (WeatherValue != null)
            WeatherValue.Messenger_DataReceived(returncode, nQueueSN, ReceivedMessage);
        if (RSSValue != null)
            RSSValue.Messenger_DataReceived(returncode, nQueueSN, ReceivedMessage);

        Dispatcher.BeginInvoke(new Action(() =>
        {
            switch (returncode)
            {
                case (100):        // StatusCode.ssConnected
                    {
                        nTryCount = 0;
                        bDeviceConnected = true;
                        break;
                    }
                case (101):        // StatusCode.ssClosed
                    {
                        bDeviceConnected = false;
                        break;
                    }
                case (102):        // StatusCode.ssError
                case (103):        // StatusCode.ssTimeout
                case (104):        // StatusCode.ssReceiveRejected
                    {
                        nTryCount++;
                        // 12 * 3 = 36, so the 37th consecutive failure code stops the messenger,
                        // and every later failure calls SafeStop again until a connect or data
                        // code resets the count.
                        if (nTryCount > 12 * 3)
                        {
                            if (messenger != null)
                            {
                                messenger.SafeStop(101);
                            }
                        }
                        break;
                    }
                case (50):
                    {
                        break;
                    }
                case 201:        // get_data
                    {
                        nTryCount = 0;
                        // Only replies containing "version" are parsed, and the JSON is taken from
                        // inside the message text, so any text around the object is ignored.
                        if (ReceivedMessage.Contains("version") == true)
                        {
                            Console.WriteLine(OEMManager.Current.APP_NAME + ": Firmware:"+ strUSB_pid +" : " + ReceivedMessage);

                            string? json = ExtractFirstJsonObject(ReceivedMessage);
                            // Invalid or missing JSON leaves maindata null, and nothing below
                            // runs.
                            MyFWInfoData? maindata = json == null ? null : JsonConvert.DeserializeObject<MyFWInfoData>(json);
                            if (maindata != null)
                            {
                                int nBrightness = maindata.Brightness;
                                int nDegree = maindata.Degree;
                                int nMode = maindata.Mode;
                                int OsdState = maindata.OsdState;
                                var OS = maindata.OS;
                                int ProductId = maindata.ProductId;
                                int nSpace = maindata.Space;
                                int nLogo = maindata.Logo;
                                int nTimeout = maindata.Timeout;
                                // Fields equal to -1 count as not reported and are not stored.
                                if (nSpace != -1)
                                {
                                    double nSpace1 = (double)nSpace / 1024;
                                    this.settingsManager.SetDWordValue("HD Space", nSpace);
                                }

                                if (nBrightness != -1)
                                {
                                    this.settingsManager.SetDWordValue("Brightness", nBrightness);
                                    // Updates the slider, label and cached value together, so
                                    // later SetBrightnessRotate calls forward the device's
                                    // reported brightness.
                                    _BrightnessSlider.Value = nBrightness;
                                    _BrightnessValue.Text = nBrightness.ToString() + "%";
                                    BrightnessSliderValue = nBrightness;
                                }

                                if (nLogo != -1)
                                {
                                    this.settingsManager.SetDWordValue("Logo", nLogo);
                                }
                                // Set even when the logo is -1. The switch reacts only to 1 and 2,
                                // so other values leave the radio buttons unchanged.
                                StartupScreenMode = nLogo;
                                switch (StartupScreenMode)
                                {
                                    case 1: //1: default, 2: customize
                                        if (StartupScreen_Default.IsChecked != true)
                                        {
                                            StartupScreen_Default.IsChecked = true;
                                        }
                                        break;
                                    case 2: //1: default, 2: customize
                                        if (StartupScreen_Custom.IsChecked != true)
                                        {
                                            StartupScreen_Custom.IsChecked = true;
                                        }
                                        break;
                                }

                                // The timeout is stored only when a logo value was reported.
                                if (nLogo != -1)
                                {
                                    this.settingsManager.SetDWordValue("Timeout", nTimeout);
                                }
                                RotateDirValue = nDegree;
                                // 90 checks radioDegree2 and 270 checks radioDegree4, while 0 and
                                // 180 leave the buttons as they are. Any other value checks
                                // radioDegree2 and records 0 locally.
                                switch (nDegree)
                                {
                                    case 90:
                                        {
                                            if (radioDegree2.IsChecked != true)
                                            {
                                                radioDegree2.IsChecked = true;
                                            }
                                            break;
                                        }
                                    case 270:
                                        {
                                            if (radioDegree4.IsChecked != true)
                                            {
                                                radioDegree4.IsChecked = true;
                                            }
                                            break;
                                        }
                                    case 0:
                                        break;
                                    case 180:
                                        break;
                                    default:
                                        {
                                            if (radioDegree2.IsChecked != true)
                                            {
                                                radioDegree2.IsChecked = true;
                                            }
                                            RotateDirValue = 0;
                                            break;
                                        }
                                }
                                // Pushes the brightness now on the slider and the rotation just
                                // chosen to every theme before the registry is updated.
                                SetBrightnessRotate();
                                // The raw reported degree is saved, even when the local value was
                                // reset to 0 above.
                                this.settingsManager.SetDWordValue("Degree", nDegree);
                                this.settingsManager.SetDWordValue("Mode", nMode);
                                ModeSetting = nMode;
                                // Keeps the low nibble as the clock position. For example, Mode
                                // 0x12 gives 0x12 & 0xF = 2, which checks HWTimePosB. Values above
                                // 3 match no button.
                                HWTimePOS = nMode & 0xf;
                                Console.WriteLine($"SELLANOR: Messenger_DataReceived() :Mode:{ModeSetting} , TimePOS: {HWTimePOS}");
                                switch (HWTimePOS)
                                {
                                    case 0:
                                        {
                                            if (HWTimePosOFF.IsChecked != true)
                                            {
                                                HWTimePosOFF.IsChecked = true;
                                            }
                                            break;
                                        }
                                    case 1:
                                        {
                                            if (HWTimePosA.IsChecked != true)
                                            {
                                                HWTimePosA.IsChecked = true;
                                            }
                                            break;
                                        }
                                    case 2:
                                        {
                                            if (HWTimePosB.IsChecked != true)
                                            {
                                                HWTimePosB.IsChecked = true;
                                            }
                                            break;
                                        }
                                    case 3:
                                        {
                                            if (HWTimePosC.IsChecked != true)
                                            {
                                                HWTimePosC.IsChecked = true;
                                            }
                                            break;
                                        }
                                }

                                // A missing serial number is stored and shown as "Unknown".
                                var strSN = maindata.SN ?? "Unknown";
                                this.settingsManager.SetStringValue("SN", strSN);

                                if (maindata.Version != null)
                                {
                                    var App_version = maindata.Version.App ?? "Unknown";
                                    var Firmware_version = maindata.Version.Firmware ?? "Unknown";
                                    var Hardware_version = maindata.Version.Hardware ?? "Unknown";
                                    strFWVersion_AP = App_version.TrimStart('V');
                                    this.settingsManager.SetStringValue("AP Version", App_version);
                                    this.settingsManager.SetStringValue("F/W Version", Firmware_version);
                                    this.settingsManager.SetStringValue("H/W Version", Hardware_version);
                                    APVerText.Text = App_version;
                                    FWVerText.Text = Firmware_version;
                                    HWVerText.Text = Hardware_version;
                                    SNText.Text = strSN;
                                    // The protocol flag is decided only when a version block
                                    // arrives while the link is up, and otherwise keeps its
                                    // earlier value.
                                    if (messenger != null && messenger.Status())
                                    {
                                        if (GACommanFun.IsVersionBefore(App_version, "V1.0.10"))
                                            messenger.bUseOldProtocol = true;
                                        else
                                            messenger.bUseOldProtocol = false;
                                    }
                                }

                                string Attribute = maindata.Attribute;
                            }
                        }

                        break;
                    }
                // Turns real-time display mode off and back on, 100 ms apart. The sleep runs on
                // the UI thread.
                case 1102:
                    {
                        if ((messenger != null) && (messenger.Status()))
                        {
                            lCurrentQueueSN = messenger.RealTimeDisplayMode(false);
                            Thread.Sleep(100);
                            lCurrentQueueSN = messenger.RealTimeDisplayMode(true);
                        }
                        break;
                    }
            }
        }), null);
    }


    public void Open_Warning_MessageBox()
    {
    }

    public void Close_Warning_MessageBox()
    {
    }

    /// <summary>
    /// Selector values: 1 brightness, 2 rotation, 3 waiting, 4 hide the overlay, 5 advanced, 6
    /// video cropping. Any other value shows the overlay with every panel hidden. Only 1 moves
    /// keyboard focus to the slider.
    /// </summary>
    public void Open_Brightness_Rotation_Waiting(int i = 1)
    {
        //_Brightness = 1, _Rotation = 2, Waiting = 3
        ViewWindow.Visibility = Visibility.Visible;
        _Brightness.Visibility = (i==1) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
        _Rotation.Visibility = (i==2) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
        _WaitingBox.Visibility = (i == 3) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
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
        _Advance.Visibility = (i == 5) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
        VideoCropping.Visibility = (i == 6) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
    }

    /// <summary>
    /// Closing the overlay also re-sends the current brightness and rotation to every theme.
    /// </summary>
    public void Close_Brightness_Rotation()
    {
        ViewWindow.Visibility = Visibility.Collapsed;
        SetBrightnessRotate();
    }
    private void _BrightnessSlider_DragCompleted(object sender, DragCompletedEventArgs e)
    {
        SetBrightness();
    }
    /// <summary>
    /// Message codes 1000 (brightness) and 2000 (rotation) are delivered in-process through each
    /// theme's Messenger_DataReceived with the value as text. Every theme except the advanced-setup
    /// one is notified.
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
        if (WeatherValue != null)
        {
            WeatherValue.Messenger_DataReceived(1000, 0, BrightnessSliderValue.ToString());
            WeatherValue.Messenger_DataReceived(2000, 0, RotateDirValue.ToString());
        }
        if (RSSValue != null)
        {
            RSSValue.Messenger_DataReceived(1000, 0, BrightnessSliderValue.ToString());
            RSSValue.Messenger_DataReceived(2000, 0, RotateDirValue.ToString());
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
    /// i is 1-based: 1 checks the first child of StackPanel_Rotation. An index out of range throws
    /// ArgumentOutOfRangeException, and a child that is not a RadioButton throws
    /// InvalidCastException.
    /// </summary>
    public void SetValue_Rotation(int i)
    {
        ((RadioButton)this.StackPanel_Rotation.Children[i-1]).IsChecked = true;
    }

    private void Border_MouseDownSetBrightness(object sender, MouseButtonEventArgs e)
    {

    }

    /// <summary>
    /// Only radioDegree2 and radioDegree4 send a direction, and RotateDirValue changes only while
    /// connected, so with no link the button changes but the value does not.
    /// </summary>
    private void Rotation_RadioButton_Checked(object sender, RoutedEventArgs e)
    {
        if (sender is not RadioButton rb)
            return;

        if (messenger != null)
        {
            if (messenger.Status() == true)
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
    /// A one-shot debounce: each tick stops the timer and applies whatever value is pending then.
    /// </summary>
    private void InitBrightnessTimer()
    {
        _brightnessApplyTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(200) // 200 ms delay
        };

        _brightnessApplyTimer.Tick += (s, e) =>
        {
            _brightnessApplyTimer.Stop();
            ApplyBrightness(_pendingBrightness);
        };
    }

    /// <summary>
    /// Each change restarts the 200 ms timer, so quick steps collapse into one send. For example,
    /// 50, 51 and 52 within 200 ms send only 52.
    /// </summary>
    private void _BrightnessSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!_brightnessUiReady) return;                   // <-- guard early phase

        int value = (int)e.NewValue;

        // UI update (safe even if dragging)
        _BrightnessValue.Text = $"{value} %";

        // Recorded even during a drag, so the mouse-up handler applies the final position.
        _pendingBrightness = value;

        if (!_isDraggingBrightness)
        {
            // Normal arrow-key changes
            _brightnessApplyTimer.Stop();
            _brightnessApplyTimer.Start();
        }
    }



    /// <summary>
    /// Dragging holds the timer off so intermediate positions are never sent.
    /// </summary>
    private void _BrightnessSlider_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _isDraggingBrightness = true;
        _brightnessApplyTimer.Stop();
    }
    private void _BrightnessSlider_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        _isDraggingBrightness = false;

        // Apply final drag value immediately
        ApplyBrightness(_pendingBrightness);
    }

    /// <summary>
    /// Skips -1 (nothing pending) and repeats of the last applied value.
    /// </summary>
    private void ApplyBrightness(int value)
    {
        if (value < 0) return;
        // _lastAppliedBrightness is updated before the send, and SetLcdBrightness sends nothing
        // while disconnected, so the same value is skipped later even though it never reached the
        // device.
        if (value == _lastAppliedBrightness) return;

        _lastAppliedBrightness = value;
        SetLcdBrightness(value);
    }

    private void _BrightnessSlider_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Do nothing — keyboard changes handled by debounce timer
    }


    /// <summary>
    /// The label is updated only when the value was actually sent.
    /// </summary>
    private void SetLcdBrightness(int value)
    {
        if (messenger != null)
        {
            if (messenger.Status() == true)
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
    /// Reads the slider directly and neither consults nor updates _lastAppliedBrightness, so it can
    /// send the same value that the debounce path just sent.
    /// </summary>
    private void SetBrightness()
    {
        int barValue = (int)_BrightnessSlider.Value;
        if (messenger != null)
        {
            if (messenger.Status() == true)
            {
                lCurrentQueueSN = messenger.SendBrightness(barValue);
                _BrightnessValue.Text = barValue.ToString() + "%";
            }
        }
    }
    /// <summary>
    /// 0xFF means the position last stored in HWTimePOS. A non-zero position is preceded by a send
    /// of 0. Unlike the other senders, this one uses the messenger without a null or status check.
    /// </summary>
    public void ResetClockPosition(int TimePOS)
    {
        if (TimePOS == 0xff)
        {
            TimePOS = HWTimePOS;
        }
        if (TimePOS != 0)
        {
            lCurrentQueueSN = messenger.SendPresetThemeId(0);
        }
        lCurrentQueueSN = messenger.SendPresetThemeId(TimePOS);
        Console.WriteLine($"{OEMManager.Current.APP_NAME}: AtlasLCD: ResetClockPosition {TimePOS}");
    }

    /// <summary>
    /// Each choice keeps the reported mode's bits above the low nibble and replaces the nibble:
    /// with ModeSetting 0x12 and position C, (0x12 &amp; 0xFFF0) | 3 = 0x13. ModeSetting itself is
    /// not updated.
    /// </summary>
    private void HWTime_RadioButton_Checked(object sender, RoutedEventArgs e)
    {
        int ModeSet = 0;
        if (sender is not RadioButton rb)
            return;

        if (messenger != null)
        {
            if (messenger.Status() == true)
            {
                if (rb == HWTimePosA)
                {
                    HWTimePOS = 1;
                    ModeSet = ModeSetting & 0xFFF0 | HWTimePOS;
                    // For positions A to C, id 0 is sent first and then the position, the same
                    // sequence ResetClockPosition uses. The off choice sends only 0.
                    lCurrentQueueSN = messenger.SendPresetThemeId(0);
                    lCurrentQueueSN = messenger.SendPresetThemeId(HWTimePOS);
                    lCurrentQueueSN = messenger.SendMode(ModeSet);
                }
                else if (rb == HWTimePosB)
                {
                    HWTimePOS = 2;
                    ModeSet = ModeSetting & 0xFFF0 | HWTimePOS;
                    lCurrentQueueSN = messenger.SendPresetThemeId(0);
                    lCurrentQueueSN = messenger.SendPresetThemeId(HWTimePOS);
                    lCurrentQueueSN = messenger.SendMode(ModeSet);
                }
                else if (rb == HWTimePosC)
                {
                    HWTimePOS = 3;
                    ModeSet = ModeSetting & 0xFFF0 | HWTimePOS;
                    lCurrentQueueSN = messenger.SendPresetThemeId(0);
                    lCurrentQueueSN = messenger.SendPresetThemeId(HWTimePOS);
                    lCurrentQueueSN = messenger.SendMode(ModeSet);
                }
                else if (rb == HWTimePosOFF)
                {
                    HWTimePOS = 0;
                    ModeSet = ModeSetting & 0xFFF0 | HWTimePOS;
                    lCurrentQueueSN = messenger.SendPresetThemeId(HWTimePOS);
                    lCurrentQueueSN = messenger.SendMode(ModeSet);
                }
            }
        }
    }
    
    /// <summary>
    /// Records and sends the chosen startup screen only while connected; otherwise
    /// StartupScreenMode is left unchanged.
    /// </summary>
    private void StartupScreen_RadioButton_Checked(object sender, RoutedEventArgs e)
    {
        if (sender is not RadioButton rb)
            return;

        if (messenger != null)
        {
            if (messenger.Status() == true)
            {
                if (rb == StartupScreen_Default)
                {
                    StartupScreenMode = 1;
                    lCurrentQueueSN = messenger.SendStartupLogo(1);
                }
                else if (rb == StartupScreen_Custom)
                {
                    StartupScreenMode = 2;
                    lCurrentQueueSN = messenger.SendStartupLogo(2);
                }
            }
        }
    }

    /// <summary>
    /// Resets the local clock position to off and checks the off button before asking the device to
    /// reboot.
    /// </summary>
    private void Border_MouseDownSetReboot(object sender, MouseButtonEventArgs e)
    {
        if (messenger != null)
        {
            if (messenger.Status() == true)
            {
                HWTimePOS = 0;
                HWTimePosOFF.IsChecked = true;
                lCurrentQueueSN = messenger.SendReboot(true);
            }
        }
    }
    /// <summary>
    /// Deletes the theme subkeys and \Main before their parent key, then the user config file. It
    /// sends recovery and saves theme 1 through SwitchTheme. Nothing happens unless the link is up.
    /// </summary>
    private void Button_SetLoadDefault(object sender, RoutedEventArgs e)
    {
        if (messenger != null)
        {
            if (messenger.Status() == true)
            {
                if (settingsManagerMain != null)
                {
                    settingsManagerMain.DeleteRegistryKey(@"Software\" + OEMManager.Current.APP_NAME + @"\" + strUSB_pid + @"_LCD_Display\AlbumTheme");
                    settingsManagerMain.DeleteRegistryKey(@"Software\" + OEMManager.Current.APP_NAME + @"\" + strUSB_pid + @"_LCD_Display\CalendarTheme");
                    settingsManagerMain.DeleteRegistryKey(@"Software\" + OEMManager.Current.APP_NAME + @"\" + strUSB_pid + @"_LCD_Display\ClockTheme");
                    settingsManagerMain.DeleteRegistryKey(@"Software\" + OEMManager.Current.APP_NAME + @"\" + strUSB_pid + @"_LCD_Display\MemoTheme");
                    settingsManagerMain.DeleteRegistryKey(@"Software\" + OEMManager.Current.APP_NAME + @"\" + strUSB_pid + @"_LCD_Display\Main");
                    settingsManagerMain.DeleteRegistryKey(@"Software\" + OEMManager.Current.APP_NAME + @"\" + strUSB_pid + @"_LCD_Display");
                }
                string Usrfile = Path.Combine(AppLocalPaths.ConfigFolder, $"{strUSB_pid}_DataTheme.zus");
                if (File.Exists(Usrfile))
                {
                    File.Delete(Usrfile);
                }
                HWTimePOS = 0;
                HWTimePosOFF.IsChecked = true;
                lCurrentQueueSN = messenger.SendRecovery();
                nCurrentStartTheme = 1;
                // Unlike user switches, StopAllTheme is not called first, so the running theme is
                // not stopped before theme 1 starts.
                SwitchTheme(nCurrentStartTheme, true);
            }
        }
    }
    /// <summary>
    /// Same reset sequence as Button_SetLoadDefault, triggered by a mouse-down on a border instead
    /// of a button click.
    /// </summary>
    private void Border_MouseDownSetLoadDefault(object sender, MouseButtonEventArgs e)
    {
        if (messenger != null)
        {
            if (messenger.Status() == true)
            {
                if (settingsManagerMain != null)
                {
                    settingsManagerMain.DeleteRegistryKey(@"Software\" + OEMManager.Current.APP_NAME + @"\" + strUSB_pid + @"_LCD_Display\AlbumTheme");
                    settingsManagerMain.DeleteRegistryKey(@"Software\" + OEMManager.Current.APP_NAME + @"\" + strUSB_pid + @"_LCD_Display\CalendarTheme");
                    settingsManagerMain.DeleteRegistryKey(@"Software\" + OEMManager.Current.APP_NAME + @"\" + strUSB_pid + @"_LCD_Display\ClockTheme");
                    settingsManagerMain.DeleteRegistryKey(@"Software\" + OEMManager.Current.APP_NAME + @"\" + strUSB_pid + @"_LCD_Display\MemoTheme");
                    settingsManagerMain.DeleteRegistryKey(@"Software\" + OEMManager.Current.APP_NAME + @"\" + strUSB_pid + @"_LCD_Display\Main");
                    settingsManagerMain.DeleteRegistryKey(@"Software\" + OEMManager.Current.APP_NAME + @"\" + strUSB_pid + @"_LCD_Display");
                }
                string Usrfile = Path.Combine(AppLocalPaths.ConfigFolder, $"{strUSB_pid}_DataTheme.zus");
                if (File.Exists(Usrfile))
                {
                    File.Delete(Usrfile);
                }
                HWTimePOS = 0;
                HWTimePosOFF.IsChecked = true;
                lCurrentQueueSN = messenger.SendRecovery();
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
    /// Ensures the folder exists, lists top-level .mp4 files and gives each cache entry not yet
    /// loaded the placeholder image as its thumbnail. Durations and real thumbnails are not
    /// produced here.
    /// </summary>
    private void StartCreateEmptyVideoThumbnailList(string folderPath, ObservableCollection<VideoData> videoCollection, Dictionary<string, VideoData> videoCache)
    {
        Stopwatch sw = Stopwatch.StartNew();
        GACommonMedia.EnsureDirectoryExists(folderPath);
        var mp4Files = Directory.EnumerateFiles(folderPath, "*.mp4", SearchOption.TopDirectoryOnly).ToList();
        Console.WriteLine(String.Format("AtlasLCDMain: StartCreateEmptyVideoThumbnailList() :Find:{0} : count: {1}", folderPath, mp4Files.Count));
        int nFileCount = mp4Files.Count;
        int nFileCurrent = 1;
        foreach (var filePath in mp4Files)
        {
            Stopwatch sw1 = Stopwatch.StartNew();
            // Existing entries are kept, so a second scan only adds new files; entries for deleted
            // files stay in the cache.
            if (!videoCache.TryGetValue(filePath, out var cacheItem))
            {
                cacheItem = new VideoData
                {
                    VideoPath = filePath,
                    IsDataLoaded = false
                };

                videoCache[filePath] = cacheItem;
            }

            // 如果缓存中已有数据且已经加载（Thumbnail和Duration不为空），则直接使用缓存
            if (!videoCache[filePath].IsDataLoaded)
            {
                // The placeholder comes from a pack URI inside the application, so it does not
                // depend on the resource folder.
                var EmptyImg = new System.Windows.Controls.Image();
                EmptyImg.Source = new BitmapImage(new Uri("pack://application:,,,/Img/Common/VDO_placeholder.png"));
                videoCache[filePath].Thumbnail = EmptyImg.Source as BitmapSource;

            }
            sw1.Stop();
            Console.WriteLine($"AtlasLCDMain:StartCreateEmptyVideoThumbnailList({nFileCurrent}/{nFileCount}) Execution time: {sw1.ElapsedMilliseconds} Milliseconds");
            nFileCurrent++;
        }
        sw.Stop();
        Console.WriteLine($"AtlasLCDMain:StartCreateEmptyVideoThumbnailList({nFileCount}) Total execution time: {sw.ElapsedMilliseconds} Milliseconds");
    }

    /// <summary>
    /// Ensures the folder exists and decodes a thumbnail for every top-level png, jpg, jpeg or bmp
    /// not yet loaded, one file after another on the calling thread.
    /// </summary>
    private void StartCreateEmptyImageThumbnailList(string folderPath, ObservableCollection<ImageData> imageCollection, Dictionary<string, ImageData> imageCache)
    {
        Stopwatch sw = Stopwatch.StartNew();
        GACommonMedia.EnsureDirectoryExists(folderPath);
        // 先获取文件列表
        var extensions = new[] { "*.png", "*.jpg", "*.jpeg", "*.bmp" };
        // Each pattern is enumerated separately and the results are concatenated, so the list is
        // grouped by extension, not sorted by name.
        var files = extensions.SelectMany(ext => Directory.EnumerateFiles(folderPath, ext, SearchOption.TopDirectoryOnly)).ToList();
        Console.WriteLine(String.Format("AtlasLCDMain:StartCreateEmptyImageThumbnailList(): Find:{0} : count: {1}", folderPath, files.Count));
        // 先创建集合项
        int nFileCount = files.Count;
        int nFileCurrent = 1;
        foreach (var filePath in files)
        {
            Stopwatch sw1 = Stopwatch.StartNew();
            {
                if (!imageCache.TryGetValue(filePath, out var cacheItem))
                {
                    cacheItem = new ImageData
                    {
                        ImagePath = filePath,
                        IsDataLoaded = false
                    };

                    imageCache[filePath] = cacheItem;
                }

                // 如果缓存中已有数据且已经加载（Thumbnail和Dimensions不为空），则直接使用缓存
                if (!imageCache[filePath].IsDataLoaded)
                {
                    // An entry whose load failed keeps IsDataLoaded false, so the next scan tries
                    // that file again.
                    LoadImageFile(filePath, imageCache[filePath]);
                }
                sw1.Stop();
                Console.WriteLine($"AtlasLCDMain:StartCreateEmptyImageThumbnailList({nFileCurrent}/{nFileCount}) Execution time: {sw1.ElapsedMilliseconds} Milliseconds");
                nFileCurrent++;
            }

        }
        sw.Stop();
        Console.WriteLine($"AtlasLCDMain:StartCreateEmptyImageThumbnailList({nFileCount}) Total execution time: {sw.ElapsedMilliseconds} Milliseconds");
    }

    /// <summary>
    /// Decodes once with OnLoad and scales down with a TransformedBitmap only when the image
    /// exceeds maxDimension. For example, 1920x1080 gives min(80/1920, 80/1080) ≈ 0.0417, so 80x45.
    /// On failure the placeholder is set, while Dimensions and IsDataLoaded stay unchanged.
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

            // 計算縮放比例:保持縱橫比, 最大寬或高為maxDimension
            double scale = Math.Min((double)maxDimension / originalWidth, (double)maxDimension / originalHeight);
            // Images already within the limit are used unscaled and frozen; the scaled
            // TransformedBitmap in the other branch is not frozen.
            if (scale >= 1)
            {
                // 無需縮放
                bitmap.Freeze();
                imageCacheItem.Thumbnail = bitmap;
                imageCacheItem.Dimensions = (originalWidth, originalHeight);


            }
            else
            {
                // 使用 TransformedBitmap 進行縮放
                var transform = new ScaleTransform(scale, scale);
                var transformedBitmap = new TransformedBitmap(bitmap, transform);
                imageCacheItem.Thumbnail = transformedBitmap;
                imageCacheItem.Dimensions = (transformedBitmap.PixelWidth, transformedBitmap.PixelHeight);

            }
            imageCacheItem.IsDataLoaded = true;

            Console.WriteLine($"AtlasLCDMain:LoadImageFile({filePath}) : Success to get image data ({imageCacheItem.Dimensions.Width}x{imageCacheItem.Dimensions.Height})");
        }
        catch (Exception ex)
        {
            Console.WriteLine("AtlasLCDMain:LoadImageFile(" + filePath + ") : Failed to load image: " + ex.Message);
            var fallback = new BitmapImage();
            fallback.BeginInit();
            fallback.UriSource = new Uri("pack://application:,,,/Img/Common/FAIL_placeholder.png");
            fallback.CacheOption = BitmapCacheOption.OnLoad;
            fallback.EndInit();
            fallback.Freeze();
            imageCacheItem.Thumbnail = fallback;

        }
    }
    //The option BitmapCacheOption.OnLoad causes the image data to be fully loaded from disk (or memory) at the moment the BitmapImage is created.
    private void LoadImageFile(string filePath, ImageData imageCacheItem, int maxDimension = 80)
    {
        // Decodes the full image once only to read its size, then decodes again with
        // DecodePixelWidth and DecodePixelHeight set, so the cached bitmap holds only thumbnail
        // pixels.
        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = new Uri(filePath);
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.EndInit();
            // Step 1: Load original metadata
            int originalWidth = bitmap.PixelWidth;
            // Uses the same scale rule as LoadImageFile2 but with no cap at 1. For example,
            // 1920x1080 becomes 80x45, while 40x20 gives scale 2 and is decoded at 80x40.
            int originalHeight = bitmap.PixelHeight;

            // Step 2: Compute scale
            double scale = Math.Min((double)maxDimension / originalWidth, (double)maxDimension / originalHeight);

            // Step 3: Re-create BitmapImage with decode size set
            bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = new Uri(filePath);
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.DecodePixelWidth = (int)(originalWidth * scale);
            bitmap.DecodePixelHeight = (int)(originalHeight * scale);
            bitmap.EndInit();

            bitmap.Freeze();

            int thumbWidth = bitmap.PixelWidth;
            int thumbHeight = bitmap.PixelHeight;

            // Save result
            imageCacheItem.Thumbnail = bitmap;
            // Dimensions records the decoded size, not the original, and IsDataLoaded is set only
            // on success.
            imageCacheItem.Dimensions = (thumbWidth, thumbHeight);
            imageCacheItem.IsDataLoaded = true;

            Console.WriteLine($"AtlasLCDMain:LoadImageFile({filePath}) : Success to get image data({thumbWidth}x{thumbHeight})");
        }
        catch (Exception ex)
        {
            Console.WriteLine("AtlasLCDMain:LoadImageFile(" + filePath + ") : Failed to load image: " + ex.Message);

            // Must run on UI thread
            this.Dispatcher.Invoke(new Action(() =>
            {
                // Dispatcher.Invoke runs inline when already on the UI thread. The placeholder
                // here is not frozen, and IsDataLoaded stays false.
                var fallback = new BitmapImage();
                fallback.BeginInit();
                fallback.UriSource = new Uri("pack://application:,,,/Img/Common/FAIL_placeholder.png");
                fallback.EndInit();

                imageCacheItem.Thumbnail = fallback;
            }));
        }
    }

    //Session end  API must run at UI Thread
    public int DeviceNotifyCallback(IntPtr context, int type, IntPtr setting)
    {
        // Runs every case synchronously on the UI thread and always returns 0, whatever happened.
        this.Dispatcher.Invoke(() =>
        {
            switch (type)
            {
                case PBT_APMPOWERSTATUSCHANGE: // Power status has changed.
                    {
                        GACommanFun.AppendLogWithTimestamp("DeviceNotifyCallback:Power status has changed.");
                        break;
                    }
                // On automatic resume it reconnects or restarts the messenger, lets the active
                // theme resume (only ids 1 to 7 have a resume hook), then announces resume to the
                // device.
                case PBT_APMRESUMEAUTOMATIC: //Operation is resuming automatically from a low-power state.This message is sent every time the system resumes.
                    GACommanFun.AppendLogWithTimestamp("DeviceNotifyCallback:Operation is resuming automatically from a low-power state.");
                    startConnect();
                    if (messenger != null)
                    {
                        if (messenger.Status())
                        {
                            switch (nCurrentStartTheme)
                            {
                                case 1:
                                case 2:
                                case 3:
                                    if (this.DataThemeA != null)
                                        this.DataThemeA.ReturnFromAPM_RESUMEAUTOMATIC(messenger, nCurrentStartTheme);
                                    break;
                                case 4:
                                    if (this.clockValue != null)
                                        this.clockValue.ReturnFromAPM_RESUMEAUTOMATIC(messenger);
                                    break;
                                case 5:
                                    if (this.calendarValue != null)
                                        this.calendarValue.ReturnFromAPM_RESUMEAUTOMATIC(messenger);
                                    break;
                                case 6:
                                    if (this.albumValue != null)
                                        this.albumValue.ReturnFromAPM_RESUMEAUTOMATIC(messenger);
                                    break;
                                case 7:
                                    if (this.memoValue != null)
                                        this.memoValue.ReturnFromAPM_RESUMEAUTOMATIC(messenger);
                                    break;
                            }
                            lCurrentQueueSN = messenger.SendPowerState(PowerState.pw_resume);
                        }
                    }
                    break;
                case PBT_APMRESUMESUSPEND: //Operation is resuming from a low-power state.
                    GACommanFun.AppendLogWithTimestamp("DeviceNotifyCallback:Operation is resuming from a low-power state.");
                    break;
                case PBT_APMSUSPEND: //System is suspending operation.
                    GACommanFun.AppendLogWithTimestamp("DeviceNotifyCallback:System is suspending operation.");
                    // Suspend notifies the device before and after stopping every theme, then
                    // waits 100 ms and stops the messenger. The messenger object is kept, so
                    // resume can restart it through startConnect.
                    if (messenger != null)
                    {
                        if (messenger.Status())
                        {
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
                            GACommanFun.AppendLogWithTimestamp("All transfers have been stopped. Keeping SerialPort open."); ;
                        }
                    }
                    if (messenger != null)
                    {
                        Thread.Sleep(100);
                        messenger.SafeStop(101);
                        GACommanFun.AppendLogWithTimestamp("All transfers have been stopped and  SerialPort close.");
                    }
                    break;
                case PBT_POWERSETTINGCHANGE: //A power setting change event has been received.
                    GACommanFun.AppendLogWithTimestamp("DeviceNotifyCallback:A power setting change event has been received.");
                    break;
                default:
                    GACommanFun.AppendLogWithTimestamp("DeviceNotifyCallback:Unknown power status change."); ;
                    break;
            }
        });
        return 0; // Return 0 to indicate success
    }
    /// <summary>
    /// Tells the device about the suspend state and turns the OSD off, but leaves the messenger
    /// running and the themes untouched.
    /// </summary>
    public void OnSessionEnding(object sender, SessionEndingEventArgs e)
    {
        Console.WriteLine($"{OEMManager.Current.APP_NAME}: The system is shutting down or logging off. Reason:{e.Reason}");
        GACommanFun.AppendLogWithTimestamp($"The system is shutting down or logging off. Reason: {e.Reason}");
        //状态发生变化时引发此事件，但仍保持连接不关闭
        if (messenger != null)
        {
            if (messenger.Status())
            {
                lCurrentQueueSN = messenger.SendPowerState(PowerState.pw_suspend, true);
                lCurrentQueueSN = messenger.SendOSDState(false);
            }
        }
    }
    /// <summary>
    /// Sends the same suspend and OSD-off pair as OnSessionEnding. The messenger is again left
    /// open.
    /// </summary>
    public void OnSessionEnded(object sender, SessionEndedEventArgs e)
    {
        Console.WriteLine($"{OEMManager.Current.APP_NAME}: The system has been shut down or logged off. Reason:{e.Reason}");
        GACommanFun.AppendLogWithTimestamp($"The system has been shut down or logged off. Reason: {e.Reason}");
        //状态发生变化时引发此事件，但仍保持连接不关闭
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
