/*
 * Hosts the settings page for one USB LCD panel, named by fixed vendor and product ID strings. It
 * connects to the panel over HID through a SerialMessenger, restores per-panel settings from the
 * registry, and shows one theme control at a time in contentControl. The constructor prepares
 * thumbnail caches for the panel's resolution folders; LoadFirst then reads settings, builds the
 * theme buttons, connects and starts the saved theme. Device replies arrive in
 * Messenger_DataReceived, which passes them to every created theme and, on the UI thread, mirrors
 * the reported brightness, rotation, clock position, logo and versions into controls and the
 * registry. Brightness, rotation, clock-position, logo, reboot and reset controls send commands
 * back through the same messenger, while power and session callbacks stop themes before suspend or
 * shutdown and reconnect after automatic resume.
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
using SELLANOR.Tools;
using SELLANOR.Common;
using MyClassLibrary.LCD;

namespace SELLANOR.Page.MainLCDDisplay
{
    public partial class AIAuraLCDMain : UserControl
    {
        /// <summary>
        /// Vendor and product IDs as hex strings. The product ID also names the registry keys, the
        /// saved data-theme file and the resolution lookup, and both strings are parsed to integers
        /// for the HID transport further down.
        /// </summary>
        private static string strUSB_vid = "1B80";
        private static string strUSB_pid = "B551";

        /// <summary>
        /// Manager for the per-panel root registry key. The reset handlers use it to delete the
        /// theme subkeys and the key itself.
        /// </summary>
        private GACommonRegSettingsManager settingsManagerMain;
        /// <summary>
        /// Manager for the Main subkey under the per-panel key, which holds the theme choice,
        /// brightness, device info and folder paths. LoadSettings creates it, so anything that
        /// reads it must run after LoadFirst.
        /// </summary>
        private GACommonRegSettingsManager settingsManager;
        private int nCurrentDeviceType = (int)VideoEngine.gDevice.Device_9INCH;
        private int nCurrentDeviceMode = (int)VideoEngine.gDeviceMode.AUTO;
        /// <summary>
        /// Theme ID now shown. SwitchTheme and the demo timer update it, and the exit, suspend,
        /// resume and session handlers read it to choose which theme to stop or resume.
        /// </summary>
        private int nCurrentStartTheme = (int)LCDStartTheme.DataTheme_1;
        private bool bFirstRun = true;

        private DeviceNotificationListener deviceNotificationListener;
        /// <summary>
        /// Count of consecutive 102–104 replies seen by Messenger_DataReceived. A 100 or 201 reply
        /// resets it, and going past 36 stops the messenger.
        /// </summary>
        private int nTryCount = 0;
        private Main window;
        /// <summary>
        /// Queue serial number returned by the latest send. Every send call overwrites it.
        /// </summary>
        private long lCurrentQueueSN = 0;
        private long lProcessQueueSN = 0;
        private int nDemoMode = 0;

        /// <summary>
        /// Demo-mode timers. themeSwitchTimer advances the theme, and inactivityTimer resumes that
        /// advance once mouse input has been quiet long enough. Both are null outside demo mode.
        /// </summary>
        private DispatcherTimer themeSwitchTimer;
        private DispatcherTimer inactivityTimer;
        /// <summary>
        /// Demo switch interval read from the SwitchPeriod registry value. The constructor keeps
        /// only 1, 2 or 5 and writes 0 back for anything else.
        /// </summary>
        private int SwitchPeriodMinutes = 0;
        /// <summary>
        /// Counts demo theme switches; it only appears in log output.
        /// </summary>
        private int SwitchDemoCount = 0;
        /// <summary>
        /// Value of the DebugMode registry entry. 0xFF00 turns on logging of every device reply.
        /// </summary>
        private int DebugMode = 0;

        private bool bDeviceConnected = false;

        private DalsaVio.SerialMessenger messenger = null;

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
        /// Application version reported by the panel, with leading 'V' characters removed. It is
        /// public so theme code can read it.
        /// </summary>
        public string strFWVersion_AP = "";
        /// <summary>
        /// Last brightness percentage known to this page. After LoadSettings it is at least 1, and
        /// it is kept in step with the slider and with device reports.
        /// </summary>
        private int BrightnessSliderValue = 0;
        /// <summary>
        /// Rotation in degrees, one of 0, 90, 180 or 270. SetBrightnessRotate passes it to the
        /// themes with code 2000.
        /// </summary>
        private int RotateDirValue = 0;
        /// <summary>
        /// True between left-button down and up on the slider. While it is set, value changes are
        /// recorded but the debounce timer is not restarted.
        /// </summary>
        private bool _isDraggingBrightness = false;
        private DispatcherTimer _brightnessApplyTimer;
        /// <summary>
        /// Becomes true only after MainWindow_Loaded has created the debounce timer. Slider changes
        /// before that are ignored, including ones made in code during construction.
        /// </summary>
        private bool _brightnessUiReady = false;

        /// <summary>
        /// Clock position kept in the low four bits of the panel mode word. 0 is off, and 1–3
        /// select the HWTimePosA–C radios.
        /// </summary>
        private int HWTimePOS = 0;
        /// <summary>
        /// Full mode word last reported by the panel. HWTime_RadioButton_Checked replaces only its
        /// low four bits when sending.
        /// </summary>
        private int ModeSetting = 0;

        /// <summary>
        /// Win32 power-broadcast event codes, compared against the type argument of
        /// DeviceNotifyCallback.
        /// </summary>
        private const int PBT_APMPOWERSTATUSCHANGE = 10;
        private const int PBT_APMRESUMEAUTOMATIC = 18;
        private const int PBT_APMRESUMESUSPEND = 7;
        private const int PBT_APMSUSPEND = 4;
        private const int PBT_POWERSETTINGCHANGE = 32787;
        private int PowerStatus;
        /// <summary>
        /// Set while a resume reconnect task is running, so a second resume event does not start
        /// another. It is volatile because the background task clears it away from the UI thread.
        /// </summary>
        private volatile bool _isReconnecting;

        /// <summary>
        /// Thumbnail caches keyed by full file path and filled by the thumbnail-list methods.
        /// Entries survive across calls, so a repeated scan does not decode already loaded images
        /// again.
        /// </summary>
        public Dictionary<string, VideoData> _LcdUIVideoCache = new Dictionary<string, VideoData>();
        public ObservableCollection<VideoData> _LcdUIVideoCollection = new ObservableCollection<VideoData>();
        public Dictionary<string, ImageData> _LcdUIImageCache = new Dictionary<string, ImageData>();
        public ObservableCollection<ImageData> _LcdUIImageCollection = new ObservableCollection<ImageData>();

        public string Appl = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
        /// <summary>
        /// Path of the binary-serialized data-theme settings for this product ID. The constructor
        /// reads it and the reset handlers delete it.
        /// </summary>
        private string UsrFile = System.IO.Path.Combine(AppLocalPaths.ConfigFolder, strUSB_pid + "_DataTheme.zus");

        /// <summary>
        /// Background paths for the four data-theme slots. All four default to the same wallpaper
        /// in the resolution's image folder and are replaced from UsrFile when that file can be
        /// read.
        /// </summary>
        private string UsrBackPath_S1 = System.IO.Path.Combine(_ImagePath_now, "Default_wallpaper01.jpg");
        private string UsrBackPath_S2 = System.IO.Path.Combine(_ImagePath_now, "Default_wallpaper01.jpg");
        private string UsrBackPath_S3 = System.IO.Path.Combine(_ImagePath_now, "Default_wallpaper01.jpg");
        private string UsrBackPath_S4 = System.IO.Path.Combine(_ImagePath_now, "Default_wallpaper01.jpg");

        /// <summary>
        /// Number of theme buttons LoadDisplayTheme shows. LoadSettings raises any registry value
        /// below 7 to 7.
        /// </summary>
        private int nTotalTheme = 7;
        /// <summary>
        /// Cycle length for demo mode: ThemeSwitchTimer_Tick steps theme IDs through 1..themeCount.
        /// </summary>
        private int themeCount = 8;

        private int InactivityPeriodMinutes = 10;
        /// <summary>
        /// Static initializers run in textual order. This field must stay below strUSB_pid, which
        /// it reads, and above the two folder paths that combine it.
        /// </summary>
        private static string resolution= DeviceResolutionMap.GetResolutionByPid(strUSB_pid);
        private static string _VideoPath_now = System.IO.Path.Combine(AppLocalPaths.ResourceFolder, resolution, "video");
        private static string _ImagePath_now = System.IO.Path.Combine(AppLocalPaths.ResourceFolder, resolution, "image");

        /// <summary>
        /// Latest slider value waiting to be sent; -1 means nothing is pending and ApplyBrightness
        /// ignores it. _lastAppliedBrightness lets ApplyBrightness skip a value identical to the
        /// last one sent.
        /// </summary>
        private int _pendingBrightness = -1;
        private int _lastAppliedBrightness = -1;

        /// <summary>
        /// Boot-logo choice: 1 for default, 2 for custom, or whatever logo value the panel last
        /// reported.
        /// </summary>
        private int StartupScreenMode = 1;

        /// <summary>
        /// Integer forms of the hex ID strings, passed to HidTransport. They are declared after the
        /// strings they parse, as static initialization order requires.
        /// </summary>
        private static int hexUSB_vid = Convert.ToInt32(strUSB_vid, 16);
        private static int hexUSB_pid = Convert.ToInt32(strUSB_pid, 16);

        /// <summary>
        /// Builds the page in a fixed order. It registers this instance in the application
        /// properties for lookup elsewhere, prepares resources and thumbnail caches for the panel's
        /// resolution, and hooks Loaded. It then calls LoadFirst, which creates settingsManager,
        /// connects and starts the saved theme. Only after that can the demo period and the saved
        /// backgrounds be read.
        /// </summary>
        public AIAuraLCDMain(DalsaVio.SerialMessenger _messenger, Window win)
        {
            InitializeComponent();
            Application.Current.Properties["AIAuraLCDMain"] = this;

            // Runs before LoadFirst, so the video and image caches exist before any theme is
            // created.
            OnDeviceConnectedSync(strUSB_pid);

            this.window = win as Main;
            // The brightness-slider wiring waits for Loaded because it needs the control inside a
            // window and its template applied.
            this.Loaded += MainWindow_Loaded;
            LoadFirst();

            // settingsManager is created by LoadSettings inside LoadFirst, so the demo setting can
            // only be read after that call.
            if (settingsManager != null)
            {
                SwitchPeriodMinutes = settingsManager.GetDWordValue("SwitchPeriod").GetValueOrDefault();

                // Only 1, 2 or 5 minutes are accepted. Any other stored value, including a missing
                // one read as 0, is written back as 0.
                switch (SwitchPeriodMinutes)
                {
                    case 1:
                    case 2:
                    case 5:
                        this.DemoModeSetting(SwitchPeriodMinutes);
                        break;

                    default:
                        settingsManager.SetDWordValue("SwitchPeriod", 0);
                        break;
                }
            }

            // Reads the saved data-theme layout. The result is null when the file is absent, when
            // deserializing fails, or when it is not of the requested type; in those cases the
            // default wallpaper paths stay.
            DataTheme.ClassDisplay usrData = this.FileRead<DataTheme.ClassDisplay>(UsrFile);
            if (usrData != null)
            {
                UsrBackPath_S1 = usrData.usrDataS1.UsrBackPath;
                UsrBackPath_S2 = usrData.usrDataS2.UsrBackPath;
                UsrBackPath_S3 = usrData.usrDataS3.UsrBackPath;
                UsrBackPath_S4 = usrData.usrDataS4.UsrBackPath;
            }

            Console.WriteLine("AIAuraLCDMain  UsrBackPath_S1 " + UsrBackPath_S1 + " ");
            Console.WriteLine("AIAuraLCDMain:  UsrBackPath_S2 " + UsrBackPath_S2 + " ");
            Console.WriteLine("AIAuraLCDMain:  UsrBackPath_S3 " + UsrBackPath_S3 + " ");
            Console.WriteLine("AIAuraLCDMain:  UsrBackPath_S4 " + UsrBackPath_S4 + " ");
        }

        public void OnDeviceConnectedSync(string pid)
        {
            // This local resolution shadows the static field, so the PID passed in decides the
            // folders even when it differs from strUSB_pid.
            string resolution = DeviceResolutionMap.GetResolutionByPid(pid);

            // 同期的に即座に処理
            ResourceManager.EnsureResolutionReadySync(resolution, null);

            // 同期的に実行
            string strVideoFolderPath = System.IO.Path.Combine(AppLocalPaths.ResourceFolder, resolution, "video");
            string strImageFolderPath = System.IO.Path.Combine(AppLocalPaths.ResourceFolder, resolution, "image");

            // Both lists are built synchronously, so the caller waits until every image thumbnail
            // has been decoded.
            StartCreateEmptyVideoThumbnailList(strVideoFolderPath, _LcdUIVideoCollection, _LcdUIVideoCache);
            StartCreateEmptyImageThumbnailList(strImageFolderPath, _LcdUIImageCollection, _LcdUIImageCache);
        }

        /// <summary>
        /// Videoフォルダーにあるすべてのビデオファイルをリストアップする
        /// </summary>
        public async Task OnDeviceConnectedAsync(string pid)
        {
            string resolution = DeviceResolutionMap.GetResolutionByPid(pid); // PIDから解像度名取得


            // 該当解像度準備
            await ResourceManager.EnsureResolutionReadyAsync(resolution, null);


            string strVideoFolderPath = System.IO.Path.Combine(AppLocalPaths.ResourceFolder, resolution, "video");
            string strImageFolderPath = System.IO.Path.Combine(AppLocalPaths.ResourceFolder, resolution, "image");

            // Same folder scan as OnDeviceConnectedSync, run only after resource preparation has
            // been awaited. The scans themselves are not awaited and finish before the returned
            // task completes.
            StartCreateEmptyVideoThumbnailList(strVideoFolderPath, _LcdUIVideoCollection, _LcdUIVideoCache);
            StartCreateEmptyImageThumbnailList(strImageFolderPath, _LcdUIImageCollection, _LcdUIImageCache);
        }


        /// <summary>
        /// Deserializes a T from a binary file. It returns null when the file is missing, when
        /// deserialization throws, or when the result is not a T. Errors from opening the file
        /// happen outside the try and reach the caller.
        /// </summary>
        public T FileRead<T>(string file) where T : class
        {
            if (!File.Exists(file))
                return null;

            using (FileStream tmpFs = File.OpenRead(file))
            {
                BinaryFormatter binFormat = new BinaryFormatter();
                binFormat.Binder = new AtlasLCDMain.RestrictedTypeBinder(typeof(T).Assembly);
                try
                {
                    return (binFormat.Deserialize(tmpFs) as T);
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Shutdown sequence for the panel: clear the OSD queue, send the timer-out command if a
        /// messenger exists, stop all themes, then stop the messenger thread. Stopping comes last
        /// so the messenger is still running while the earlier commands are queued.
        /// </summary>
        public void ExitControl()
        {
            CleanOSDFrame();

            if (messenger != null)
            {
                messenger.SendTimerOut(5, true);
            }
            StopAllTheme(nCurrentStartTheme);

            if (messenger != null)
            {
                messenger.SafeStop(113);
            }
        }

        /*
         * ProductRegSettings
         * API adopter
         *
         */
        private void ProductRegSettings(string pid)
        {
            // Publishes the product ID and the config, log, video and image folders into the Main
            // key. It does nothing until settingsManager exists, so it must follow the manager
            // creation in LoadSettings.
            if (settingsManager != null)
            {
                string resolution = DeviceResolutionMap.GetResolutionByPid(pid);

                string strVideoFolderPath = System.IO.Path.Combine(AppLocalPaths.ResourceFolder, resolution, "Video");
                string strImageFolderPath = System.IO.Path.Combine(AppLocalPaths.ResourceFolder, resolution, "Image");

                settingsManager.SetStringValue("Pid", pid);
                settingsManager.SetStringValue("Config", AppLocalPaths.ConfigFolder);
                settingsManager.SetStringValue("Log", AppLocalPaths.LogFolder);
                settingsManager.SetStringValue("VideoPath", strVideoFolderPath);
                settingsManager.SetStringValue("ImagePath", strImageFolderPath);
            }
        }
        /*
         * Load Main Control Setting with registry
         *
         */
        private void LoadSettings()
        {
            // Each manager is created only once; repeat calls reuse the existing ones.
            if (settingsManagerMain == null)
            {
                settingsManagerMain = new GACommonRegSettingsManager(string.Format("Software\\{0}\\{1}_LCD_Display", OEMManager.Current.APP_NAME, strUSB_pid));
            }

            if (settingsManager == null)
            {
                settingsManager = new GACommonRegSettingsManager(string.Format("Software\\{0}\\{1}_LCD_Display\\Main", OEMManager.Current.APP_NAME, strUSB_pid));
            }

            if (settingsManager != null)
            {
                string AppDir = Directory.GetCurrentDirectory();
                settingsManager.SetStringValue("WorkDirectory", AppDir);
                // A missing value reads as 1, and any value outside 1–7 also falls back to 1.
                nCurrentStartTheme = settingsManager.GetDWordValue("LastStartLCDTheme").GetValueOrDefault(1);
                if (nCurrentStartTheme < 1 || nCurrentStartTheme > 7)
                    nCurrentStartTheme = 1;

                int brightness = 0;
                // A missing value reads as -1; -1 and 0 both become 100, and positive values are
                // used as stored.
                brightness = settingsManager.GetDWordValue("Brightness").GetValueOrDefault(-1);
                if (brightness < 1)
                {
                    BrightnessSliderValue = brightness = 100;
                }
                else
                {
                    BrightnessSliderValue = brightness;
                }

                DebugMode = settingsManager.GetDWordValue("DebugMode").GetValueOrDefault();

                // Defaults to 7, and smaller values are raised to 7, so the first seven theme
                // buttons always appear.
                nTotalTheme = settingsManager.GetDWordValue("TotalTheme").GetValueOrDefault(7);
                if (nTotalTheme < 7)
                    nTotalTheme = 7;
            }

            // Runs outside the null check, since ProductRegSettings checks settingsManager itself.
            ProductRegSettings(strUSB_pid);
        }

        public void StartMainTheme()
        {
        }

        /// <summary>
        /// Drops queued messenger work, then turns the panel OSD off if the messenger reports it is
        /// running. It does nothing when no messenger exists.
        /// </summary>
        private void CleanOSDFrame()
        {
            if (messenger != null)
            {
                if (messenger.GetQueueCount() > 0)
                {
                    messenger.ClearQueue();
                }
                if(messenger.Status())
                {
                    messenger.SendOSDState(false);
                }
            }
        }

        /// <summary>
        /// Stops every theme object created so far, then clears the OSD. Calls from other threads
        /// are re-run on the UI thread with Dispatcher.Invoke, which blocks the caller until the
        /// stop has finished.
        /// </summary>
        private void StopAllTheme(int nLast)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(() => StopAllTheme(nLast));
                return;
            }

            DataThemeA?.StopTheme();
            albumValue?.StopTheme();
            clockValue?.StopTheme();
            calendarValue?.StopTheme();
            memoValue?.StopTheme();
            controlValue?.StopTheme();
            webcamValue?.StopTheme();
            weatherValue?.StopTheme();
            rssValue?.StopTheme();

            CleanOSDFrame();
        }

        private void StopAllTheme_old(int nLast)
        {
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

            Thread.Sleep(200);

            CleanOSDFrame();
        }

        /// <summary>
        /// The track thumb's DragCompleted handler and the debounce timer are set up only once the
        /// control sits inside a window. _brightnessUiReady is set last, so ValueChanged never
        /// reaches a timer that does not exist yet.
        /// </summary>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // ✅ ViewWindow/MainLCDDisplay が出ていないのにここが走る、という事が起きる可能性があります。
            //    “この UserControl が本当に画面上に表示されたタイミング” でだけ初期化し、二重登録を防ぐ。
            if (Window.GetWindow(this) == null)
                return;


            // Subscribe the value changed event of slider
            var track = _BrightnessSlider.Template.FindName("PART_Track", _BrightnessSlider) as Track;
            // The lookup yields null when the template has no PART_Track. Drag-complete sends
            // through this path are then skipped.
            if (track != null)
            {
                track.Thumb.DragCompleted += Thumb_DragCompleted;
            }

            InitBrightnessTimer();
            _brightnessUiReady = true;
        }

        /// <summary>
        /// Stops and discards both demo timers, so the next SELLANOR_DemoMode call builds new ones
        /// with fresh intervals. The handler removed here compares equal to the one added because
        /// both wrap the same method on this instance.
        /// </summary>
        private void SELLANOR_DemoModeStop()
        {
            if (themeSwitchTimer != null)
            {
                themeSwitchTimer.Stop();
            }
            themeSwitchTimer = null;

            if (inactivityTimer != null)
            {
                inactivityTimer.Stop();
            }
            inactivityTimer = null;

            this.RemoveHandler(MouseDownEvent, new RoutedEventHandler(UserActivityHandler));
            Console.WriteLine("SELLANOR_DemoMode:End...");
        }

        /// <summary>
        /// Starts demo cycling. It builds the timers on the first call, starts only the switch
        /// timer, and listens to mouse-down events including handled ones (the true argument).
        /// Clicks on controls that mark the event handled therefore still pause the demo.
        /// </summary>
        private void SELLANOR_DemoMode(int SwitchPeriodMinutes, int InactivityPeriodMinutes)
        {
            Console.WriteLine(string.Format("SELLANOR_DemoMode({0},{1})", SwitchDemoCount, InactivityPeriodMinutes));
            if (themeSwitchTimer == null)
            {
                // Intervals are fixed when the timers are created. Later calls with other minute
                // values keep the old intervals until SELLANOR_DemoModeStop clears the timers.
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

            this.AddHandler(MouseDownEvent, new RoutedEventHandler(UserActivityHandler), true);
            Console.WriteLine("SELLANOR_DemoMode:Start...");
        }

        private void ThemeSwitchTimer_Tick(object sender, EventArgs e)
        {
            // With themeCount 8 this steps 1→2 … 7→8 and 8→1; IDs that SwitchTheme does not
            // recognise fall to its default branch. Passing false keeps the registry unchanged and
            // syncs the theme button instead.
            nCurrentStartTheme = (nCurrentStartTheme % themeCount) + 1;
            this.StopAllTheme(nCurrentStartTheme);
            this.SwitchTheme(nCurrentStartTheme, false);
            Console.WriteLine(string.Format("SELLANOR_DemoMode:ThemeSwitchTimer_Tick({0}) : switch Theme({1})", SwitchDemoCount, nCurrentStartTheme));
            SwitchDemoCount++;
        }

        /// <summary>
        /// Fires once after a quiet period. It stops itself and resumes theme switching.
        /// </summary>
        private void InactivityTimer_Tick(object sender, EventArgs e)
        {
            inactivityTimer.Stop();
            themeSwitchTimer.Start();
            Console.WriteLine(string.Format("SELLANOR_DemoMode:{0}分鐘無操作後，重新啟動主題切換定時器", InactivityPeriodMinutes));
        }

        /// <summary>
        /// Any mouse-down pauses switching and restarts the quiet-period countdown, because the
        /// Stop/Start pair resets the timer's elapsed time. The timers are only dereferenced while
        /// this handler is registered, and they exist during that time.
        /// </summary>
        private void UserActivityHandler(object sender, RoutedEventArgs e)
        {
            themeSwitchTimer.Stop();
            inactivityTimer.Stop();
            inactivityTimer.Start();
            Console.WriteLine("SELLANOR_DemoMode:有使用者操作時，暫停主題切換定時器，重新啟動無操作定時器");
        }

        /// <summary>
        /// Stops the demo timers without discarding them or removing the mouse handler.
        /// </summary>
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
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
        /// Searches WMI Win32_SerialPort entries for a PNP device ID that contains both "VID_"+vid
        /// and "PID_"+pid, and returns the first matching DeviceID (a COM port name). It returns
        /// null when nothing matches. The match is case-sensitive, so the IDs must use the same
        /// letter case as the PNP ID.
        /// </summary>
        static public string FindComPortByVidPid(string vid, string pid)
        {
            using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_SerialPort"))
            {
                foreach (var port in searcher.Get())
                {
                    string deviceId = (string)port.GetPropertyValue("DeviceID");
                    string pnpId = (string)port.GetPropertyValue("PNPDeviceID");

                    // PNPDeviceID 格式：USB\VID_0483&PID_5740\...
                    if (pnpId.Contains("VID_" + vid) && pnpId.Contains("PID_" + pid))
                    {
                        return deviceId; // 回傳 COMx
                    }
                }
            }
            return null; // 沒找到
        }

        /// <summary>
        /// Checks the first theme button whose Tag text equals tagValue; AddDisplayMode stores tags
        /// as ints, so "3" matches tag 3. No match leaves the selection unchanged.
        /// </summary>
        public void SelectDisplayThemeByTag(string tagValue)
        {
            foreach (var child in displayThemePanel.Children)
            {
                if (child is DisplayMode displayMode && displayMode.Tag.ToString() == tagValue.ToString())
                {
                    displayMode.IsChecked = true;
                    break;
                }
            }
        }


        /// <summary>
        /// Makes nThemeID the shown theme. It remembers the ID, optionally saves it, creates the
        /// theme control on first use, puts it in contentControl and starts it. Callers stop the
        /// previous theme first. User clicks pass true, where the clicked button is already
        /// checked, so the button selection is synced only when false is passed.
        /// </summary>
        private void SwitchTheme(int nThemeID, bool bUpdateReg = false)
        {
            nCurrentStartTheme = nThemeID;
            if (settingsManager != null)
            {
                if (bUpdateReg == true)
                {
                    settingsManager.SetDWordValue("LastStartLCDTheme", nCurrentStartTheme);
                }
            }

            if (bUpdateReg == false)
            {
                SelectDisplayThemeByTag(nThemeID.ToString());
            }

            // The three data layouts share one DataTheme instance and differ only in the layout ID
            // passed to StartTheme.
            switch (nThemeID)
            {
                case (int)LCDStartTheme.DataTheme_1:
                    if (DataThemeA == null)
                        DataThemeA = new DataTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    contentControl.Content = DataThemeA;
                    DataThemeA.StartTheme(messenger, (int)LCDStartTheme.DataTheme_1);
                    break;
                case (int)LCDStartTheme.DataTheme_2:
                    if (DataThemeA == null)
                        DataThemeA = new DataTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    contentControl.Content = DataThemeA;
                    DataThemeA.StartTheme(messenger, (int)LCDStartTheme.DataTheme_2);
                    break;
                case (int)LCDStartTheme.DataTheme_3:
                    if (DataThemeA == null)
                        DataThemeA = new DataTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    contentControl.Content = DataThemeA;
                    DataThemeA.StartTheme(messenger, (int)LCDStartTheme.DataTheme_3);
                    break;
                case (int)LCDStartTheme.ClockTheme:
                    if (clockValue == null)
                        clockValue = new ClockTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    contentControl.Content = clockValue;
                    clockValue.StartTheme(messenger);
                    break;
                case (int)LCDStartTheme.CalendarTheme:
                    if (calendarValue == null)
                        calendarValue = new CalendarTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    contentControl.Content = calendarValue;
                    calendarValue.StartTheme(messenger);
                    break;
                case (int)LCDStartTheme.AlbumTheme:
                    if (albumValue == null)
                        albumValue = new AlbumTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    contentControl.Content = albumValue;
                    albumValue.StartTheme(messenger);
                    break;
                case (int)LCDStartTheme.MemoTheme:
                    if (memoValue == null)
                        memoValue = new MemoTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    contentControl.Content = memoValue;
                    memoValue.StartTheme(messenger);
                    break;
                case (int)LCDStartTheme.WeatherTheme:
                    if (weatherValue == null)
                        weatherValue = new WeatherTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    contentControl.Content = weatherValue;
                    weatherValue.StartTheme(messenger);
                    break;
                case (int)LCDStartTheme.RSSTheme:
                    if (rssValue == null)
                        rssValue = new RSSTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    contentControl.Content = rssValue;
                    rssValue.StartTheme(messenger);
                    break;
                case (int)LCDStartTheme.SetupinControl:
                    if (controlValue == null)
                        controlValue = new AdvSetupTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    contentControl.Content = controlValue;
                    controlValue.StartTheme(messenger);
                    break;
                case (int)LCDStartTheme.WEBCamTheme:
                    if (webcamValue == null)
                        webcamValue = new WebCamTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    contentControl.Content = webcamValue;
                    webcamValue.StartTheme(messenger);
                    break;

                // An unrecognised ID falls back to the first data layout and saves that choice to
                // the registry, whatever bUpdateReg says.
                default:
                    if (DataThemeA == null)
                        DataThemeA = new DataTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    contentControl.Content = DataThemeA;
                    DataThemeA.StartTheme(messenger, (int)LCDStartTheme.DataTheme_1);
                    nCurrentStartTheme = (int)LCDStartTheme.DataTheme_1;
                    settingsManager.SetDWordValue("LastStartLCDTheme", nCurrentStartTheme);
                    break;
            }

            // Once the theme has started, a running messenger gets the same timer, timestamp and
            // connect commands that are sent at connect time.
            if (messenger != null)
            {
                if (messenger.Status())
                {
                    messenger.SendTimerOut((uint)0, false);
                    messenger.SendTimeStamp((double)0,true);
                    messenger.SendConn(0);
                }
            }
        }

        /*  Left  class RadioButtonLCDFrame */
        private void ThemeOptions_Border_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // The Tag holds the theme ID. The old theme is stopped before the new one starts, and
            // the choice is saved.
            int ThemeID = Convert.ToInt32((sender as RadioButtonLCDFrame).Tag);
            this.StopAllTheme(nCurrentStartTheme);
            this.SwitchTheme(ThemeID, true);
        }

        /*  Right  class DisplayMode */
        private void RadioButtonLCDFrame_Click(object sender, RoutedEventArgs e)
        {
            // AddDisplayMode set the Tag to the theme ID, so it converts straight back to the ID
            // that SwitchTheme expects.
            int ThemeID = Convert.ToInt32((sender as DisplayMode).Tag);

            this.StopAllTheme(nCurrentStartTheme);
            this.SwitchTheme(ThemeID, true);
        }

        /// <summary>
        /// Adds a theme button with an explicit icon geometry, using Poppins Medium at size 36. The
        /// other overload looks the icon up by resource key and keeps the default font settings.
        /// </summary>
        private void AddDisplayMode(int tag, string note, Geometry svgDataIcon)
        {
            var newRadio = new DisplayMode
            {
                Note = note,
                SVGDataIcon = svgDataIcon,
                EfTy = 0,
                StrokeThickness1 = 0.1,
                Margin = new Thickness(0, 0, 10, 0),
                Tag = tag
            };

            newRadio.FontSize = 36;
            newRadio.FontFamily = new FontFamily("pack://application:,,,/Fonts/Poppins/#Poppins Medium");
            newRadio.Click += RadioButtonLCDFrame_Click;
            displayThemePanel.Children.Add(newRadio);
        }

        /// <summary>
        /// FindResource throws when the key is missing, so every icon key passed here must exist in
        /// the application resources.
        /// </summary>
        private void AddDisplayMode(int tag, string note, string strSvgDataIcon)
        {
            var newRadio = new DisplayMode
            {
                Note = note,
                SVGDataIcon = Application.Current.FindResource(strSvgDataIcon) as Geometry,
                EfTy = 0,
                StrokeThickness1 = 0.1,
                Margin = new Thickness(0, 0, 10, 0),
                Tag = tag
            };
            newRadio.Click += RadioButtonLCDFrame_Click;
            displayThemePanel.Children.Add(newRadio);
        }

        /// <summary>
        /// Removes the first button whose Tag converts to tag; when none matches, nothing happens.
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

        private void ClearDisplayModes()
        {
            // 先把要刪的元素列表複製出來
            var toRemove = displayThemePanel.Children.OfType<DisplayMode>().ToList();

            // Removing items directly while enumerating Children would invalidate the enumerator,
            // which is why the list was copied first.
            foreach (var item in toRemove)
            {
                displayThemePanel.Children.Remove(item);
            }
        }

        /// <summary>
        /// Rebuilds the theme buttons from scratch, and each threshold on nTotalTheme adds one
        /// more. With the minimum of 7 the first seven appear; a TotalTheme of 9 also adds Weather
        /// and RSS, and 11 or more shows all eleven.
        /// </summary>
        public void LoadDisplayTheme()
        {
            ClearDisplayModes();

            ResourceDictionary languageResource = Application.Current.Resources;
            // Returns null when a key is missing or its value is not a string, which leaves that
            // button with a null note.
            string GetLocalizedString(string key) => languageResource[key] as string;

            if (nTotalTheme > 0)
                AddDisplayMode((int)LCDStartTheme.DataTheme_1, GetLocalizedString("StrLcdOneBlock"), "SVG-Block_1");
            if (nTotalTheme > 1)
                AddDisplayMode((int)LCDStartTheme.DataTheme_2, GetLocalizedString("StrLcdTwoBlock"), "SVG-Block_2");
            if (nTotalTheme > 2)
                AddDisplayMode((int)LCDStartTheme.DataTheme_3, GetLocalizedString("StrLcdThreeBlock"), "SVG-Block_3");
            if (nTotalTheme > 3)
                AddDisplayMode((int)LCDStartTheme.ClockTheme, GetLocalizedString("StrLcdClock"), "SVG-Clock");
            if (nTotalTheme > 4)
                AddDisplayMode((int)LCDStartTheme.CalendarTheme, GetLocalizedString("StrLcdCalendar"), "SVG-Calendar");
            if (nTotalTheme > 5)
                AddDisplayMode((int)LCDStartTheme.AlbumTheme, GetLocalizedString("StrLcdGallery"), "SVG-Image");
            if (nTotalTheme > 6)
                AddDisplayMode((int)LCDStartTheme.MemoTheme, GetLocalizedString("StrLcdNote"), "SVG-Note");
            // Buttons from here on use fixed English labels instead of localized strings.
            if (nTotalTheme > 7)
                AddDisplayMode((int)LCDStartTheme.WeatherTheme, "Weather", "SVG-Note");
            if (nTotalTheme > 8)
                AddDisplayMode((int)LCDStartTheme.RSSTheme, "RSS", "SVG-Note");
            if (nTotalTheme > 9)
                AddDisplayMode((int)LCDStartTheme.SetupinControl, "Advanced", "SVG-Gear");
            if (nTotalTheme > 10)
                AddDisplayMode((int)LCDStartTheme.WEBCamTheme, "WebCam", "SVG-Lens");
        }

        /// <summary>
        /// Startup sequence, and its order matters. Settings come first because they set
        /// nTotalTheme and the start theme; the buttons come next, then the connection, so the
        /// theme created below gets the messenger. Finally SwitchTheme starts the theme and checks
        /// its button.
        /// </summary>
        public void LoadFirst()
        {
            LoadSettings();
            LoadDisplayTheme();

            //連線
            startConnect();
  
            // This switch only creates the theme object; SwitchTheme shows and starts it below. An
            // unknown start ID is replaced by the first data layout and saved.
            switch (nCurrentStartTheme)
            {
                case (int)LCDStartTheme.DataTheme_1:
                    if (DataThemeA == null)
                        DataThemeA = new DataTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    break;
                case (int)LCDStartTheme.DataTheme_2:
                    if (DataThemeA == null)
                        DataThemeA = new DataTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    break;
                case (int)LCDStartTheme.DataTheme_3:
                    if (DataThemeA == null)
                        DataThemeA = new DataTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    break;
                case (int)LCDStartTheme.ClockTheme:
                    if (clockValue == null)
                        clockValue = new ClockTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    break;
                case (int)LCDStartTheme.CalendarTheme:
                    if (calendarValue == null)
                        calendarValue = new CalendarTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    break;
                case (int)LCDStartTheme.AlbumTheme:
                    if (albumValue == null)
                        albumValue = new AlbumTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    break;
                case (int)LCDStartTheme.MemoTheme:
                    if (memoValue == null)
                        memoValue = new MemoTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    break;
                case (int)LCDStartTheme.WeatherTheme:
                    if (weatherValue == null)
                        weatherValue = new WeatherTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    break;
                case (int)LCDStartTheme.RSSTheme:
                    if (rssValue == null)
                        rssValue = new RSSTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    break;
                case (int)LCDStartTheme.SetupinControl:
                    if (controlValue == null)
                        controlValue = new AdvSetupTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    break;
                case (int)LCDStartTheme.WEBCamTheme:
                    if (webcamValue == null)
                        webcamValue = new WebCamTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    break;
                default:
                    nCurrentStartTheme = (int)LCDStartTheme.DataTheme_1;
                    if (DataThemeA == null)
                        DataThemeA = new DataTheme(messenger, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    settingsManager.SetDWordValue("LastStartLCDTheme", nCurrentStartTheme);
                    break;
            }
            bFirstRun = false;

            SwitchTheme(nCurrentStartTheme);
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
        }
        /*
         * Disconnect
         *
         */
        void destroyConnect()
        {
            // Stops a running messenger thread and disposes the messenger. The finally block
            // clears the field even if stopping throws, so startConnect will build a fresh
            // messenger. Errors are logged, not rethrown.
            if (messenger == null) return;
            try
            {
                // 1) safe shut down the thread
                if (messenger.Status())
                    messenger.SafeStop(113);
                // 2) clean resource
                (messenger as IDisposable)?.Dispose();   // SerialMessenger : IDisposable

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
        /// Connects or restarts the messenger and, when it reports running, sends the start-up
        /// sequence: timer reset, resume power state, timestamp, connect. There are three paths:
        /// with no messenger it creates one and subscribes DataReceived; a running messenger is
        /// stopped and started again; a stopped one is just started. Only the creation path also
        /// sends the saved brightness.
        /// </summary>
        private bool startConnect(string strCOM = null)
        {
            // 1) Initial Communication
            if (messenger == null)
            {
                messenger = new DalsaVio.SerialMessenger(new HidTransport( hexUSB_vid, hexUSB_pid, 1025), 1024);

                //subscribe call backs
                messenger.DataReceived += Messenger_DataReceived;
                // If the messenger is not running after Start, none of the commands below are sent
                // and the method returns false.
                messenger.Start();
                if (messenger.Status())
                {
                    messenger.SendTimerOut((uint)0, false);
                    messenger.SendPowerState(PowerState.pw_resume, false);
                    messenger.SendTimeStamp((double)0,true);

                    // Brightness is sent only when a value is known, and its queue number is kept
                    // as the latest one.
                    if (this.BrightnessSliderValue != 0)
                        this.lCurrentQueueSN = messenger.SendBrightness(this.BrightnessSliderValue);

                    messenger.SendConn(0);
                    return true;
                }
            }
            else
            {
                // A messenger that is already running is stopped and started again before the
                // start-up sequence is resent.
                if (messenger.Status())
                {
                    messenger.SafeStop(113);
                    messenger.Start();

                    if (messenger.Status())
                    {
                        messenger.SendTimerOut((uint)0, false);
                        messenger.SendPowerState(PowerState.pw_resume, false);
                        messenger.SendTimeStamp((double)0,true);
                        messenger.SendConn(0);
                        return true;
                    }else
                        return true;
                }
                else
                {
                    // A stopped messenger is restarted in place, keeping its existing DataReceived
                    // subscription.
                    messenger.Start();

                    if (messenger.Status())
                    {
                        messenger.SendTimerOut((uint)0, false);
                        messenger.SendPowerState(PowerState.pw_resume, false);
                        messenger.SendTimeStamp((double)0, true);
                        messenger.SendConn(0);
                        return true;
                    }
                }

            }
            return false;
        }

        /// <summary>
        /// Returns the first top-level {...} block by counting braces: a '{' at depth 0 marks the
        /// start, and the '}' that brings depth back to 0 ends it. Example: 'ok {"a":{"b":1}} tail'
        /// gives '{"a":{"b":1}}'. It returns null when no block closes, and braces inside JSON
        /// strings are counted too.
        /// </summary>
        private static string ExtractFirstJsonObject(string input)
        {
            int brace = 0;
            int start = -1;

            for (int i = 0; i < input.Length; i++)
            {
                if (input[i] == '{')
                {
                    if (brace == 0) start = i;
                    brace++;
                }
                else if (input[i] == '}')
                {
                    brace--;
                    if (brace == 0 && start >= 0)
                    {
                        return input.Substring(start, i - start + 1);
                    }
                }
            }

            return null;
        }


        /// <summary>
        /// The messenger calls this for every device reply. Each created theme gets the raw reply
        /// first, on the calling thread. This page's own handling is queued to the UI thread with
        /// BeginInvoke, so it runs later and the caller does not wait for it.
        /// </summary>
        private void Messenger_DataReceived(int returncode, long nQueueSN, string ReceivedMessage)
        {
            if (this.DebugMode == 0xFF00)
            {
                Console.WriteLine(String.Format("SELLANOR: Messenger_DataReceived returncode {0} nQueueSN {1} ReceivedMessage {2}", returncode, nQueueSN, ReceivedMessage));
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

            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Codes handled here: 100 and 101 set the connected flag, 102–104 count toward the
                // retry limit, 201 carries the device info JSON, and 1102 toggles real-time
                // display mode. All other codes are ignored.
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
                        {
                            nTryCount++;

                            // The 37th such reply in a row stops the messenger; a 100 or 201 reply
                            // in between resets the count.
                            if (nTryCount > 36)
                            {
                                if (messenger != null)
                                {
                                    messenger.SafeStop(101);
                                }
                            }
                        }
                        break;

                    case 201:
                        {
                            nTryCount = 0;

                            //{"brightness":-1,"degree":0,"mode":32775,"osdState":0,"product":{"id":"907b","os":"AP"},"space":-1,"version":{"app":null,"firmware":null,"hardware":null},"logo":0}
                            if (ReceivedMessage.Contains("version"))
                            {
                                // Only replies containing "version" are parsed. The JSON object is
                                // cut out first, so any text around it is ignored.
                                Console.WriteLine(ReceivedMessage);
                                MyFWInfoData root = JsonConvert.DeserializeObject<MyFWInfoData>(ExtractFirstJsonObject( ReceivedMessage));

                                if (root != null)
                                {
                                    int brightness = root.Brightness;
                                    int degree = root.Degree;
                                    int mode = root.Mode;
                                    int space = root.Space;
                                    int logo = root.Logo;
                                    int TimeoutSeconds = root.Timeout;

                                    // -1 marks a field the panel did not report, and such fields
                                    // leave the registry untouched.
                                    if (space != -1)
                                    {
                                        settingsManager.SetDWordValue("HD Space", space);
                                    }

                                    if (brightness != -1)
                                    {
                                        // A reported 0 is replaced by the local slider value,
                                        // which is then sent back to the panel. Example: the panel
                                        // reports 0 while the slider is at 60, so 60 is sent,
                                        // saved and shown.
                                        if (brightness == 0)
                                        {
                                            if (BrightnessSliderValue != brightness)
                                            {
                                                brightness = BrightnessSliderValue;

                                                if ((messenger != null) && messenger.Status())
                                                    this.lCurrentQueueSN = messenger.SendBrightness(this.BrightnessSliderValue);
                                            }
                                        }

                                        int nBright = brightness;

                                        settingsManager.SetDWordValue("Brightness", nBright);
                                        // Set Value 
                                        _BrightnessSlider.Value = nBright;
                                        _BrightnessValue.Text = nBright.ToString() + "%";
                                        BrightnessSliderValue = nBright;
                                    }

                                    if (logo != -1)
                                    {
                                        settingsManager.SetDWordValue("Logo", logo);
                                    }

                                    // StartupScreenMode takes the raw logo value, so -1 or any
                                    // other value leaves both logo radios as they are.
                                    StartupScreenMode = logo;
                                    switch (StartupScreenMode)
                                    {
                                        case 1:
                                            // The IsChecked != true guards change a radio only
                                            // when its state differs, so options that are already
                                            // selected are left alone.
                                            if (StartupScreen_Default.IsChecked != true)
                                            {
                                                StartupScreen_Default.IsChecked = true;
                                            }
                                            break;
                                        case 2:
                                            if (StartupScreen_Custom.IsChecked != true)
                                            {
                                                StartupScreen_Custom.IsChecked = true;
                                            }
                                            break;
                                        default:
                                            break;
                                    }

                                    // The timeout is saved only when a logo value was reported.
                                    if (logo != -1)
                                    {
                                        int ntimeout = TimeoutSeconds;
                                        settingsManager.SetDWordValue("Timeout", ntimeout);
                                    }

                                    RotateDirValue = degree;
                                    // Unknown angles select the 0° radio and reset RotateDirValue
                                    // to 0, while the registry below still stores the raw degree.
                                    switch (degree)
                                    {
                                        case 0:
                                            if (radioDegree1.IsChecked != true)
                                            {
                                                radioDegree1.IsChecked = true;
                                            }
                                            break;
                                        case 90:
                                            if (radioDegree2.IsChecked != true)
                                            {
                                                radioDegree2.IsChecked = true;
                                            }
                                            break;
                                        case 180:
                                            if (radioDegree3.IsChecked != true)
                                            {
                                                radioDegree3.IsChecked = true;
                                            }
                                            break;
                                        case 270:
                                            if (radioDegree4.IsChecked != true)
                                            {
                                                radioDegree4.IsChecked = true;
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
                                    // Passes the new brightness and rotation to the themes. It
                                    // reads the slider, which was set above when a brightness was
                                    // reported.
                                    this.SetBrightnessRotate();

                                    settingsManager.SetDWordValue("Degree", degree);
                                    settingsManager.SetDWordValue("Mode", mode);

                                    ModeSetting = mode;

                                    // The low four bits of the mode word are the clock position.
                                    // Example: mode 0x0032 gives 2 and checks HWTimePosB, while
                                    // values 4–15 leave the radios unchanged.
                                    HWTimePOS = mode & 0xF;
                                    Console.WriteLine(String.Format("SELLANOR: Messenger_DataReceived() :Mode:{0} , TimePOS: {1}", ModeSetting, HWTimePOS));

                                    switch (HWTimePOS)
                                    {
                                        case 0x00:
                                            if (this.HWTimePosOFF.IsChecked != true)
                                                this.HWTimePosOFF.IsChecked = true;
                                            break;
                                        case 0x01:
                                            if (this.HWTimePosA.IsChecked != true)
                                                this.HWTimePosA.IsChecked = true;
                                            break;
                                        case 0x02:
                                            if (this.HWTimePosB.IsChecked != true)
                                                this.HWTimePosB.IsChecked = true;
                                            break;
                                        case 0x03:
                                            if (this.HWTimePosC.IsChecked != true)
                                                this.HWTimePosC.IsChecked = true;
                                            break;

                                        default:
                                            break;
                                    }

                                    // A missing serial number or version field is stored and shown
                                    // as "Unknown".
                                    string serialNumber = root.SN ?? "Unknown";
                                    settingsManager.SetStringValue("SN", serialNumber);


                                    if (root.Version != null)
                                    {
                                        string appVersion = root.Version.App ?? "Unknown";
                                        string firmwareVersion = root.Version.Firmware ?? "Unknown";
                                        string hardwareVersion = root.Version.Hardware ?? "Unknown";

                                        // set ap version for Theme reference
                                        strFWVersion_AP = appVersion.TrimStart('V');

                                        settingsManager.SetStringValue("AP Version", appVersion);
                                        settingsManager.SetStringValue("F/W Version", firmwareVersion);
                                        settingsManager.SetStringValue("H/W Version", hardwareVersion);

                                        APVerText.Text = appVersion;
                                        FWVerText.Text = firmwareVersion;
                                        HWVerText.Text = hardwareVersion;
                                        SNText.Text = serialNumber;

                                        // The protocol flag is set only while the messenger is
                                        // running; a stopped messenger keeps its previous flag.
                                        if (messenger != null && messenger.Status())
                                        {
                                            // older firmware uses the old protocol
                                            if (GACommanFun.IsVersionBefore(appVersion, "V1.0.10"))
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
                        }
                        break;
                    // Turns real-time display mode off, waits 100 ms and turns it on again. The
                    // sleep runs inside the dispatcher callback, so the UI is held for that time.
                    case 1102:
                        if (this.messenger != null)
                        {
                            if (this.messenger.Status())
                            {
                                this.lCurrentQueueSN = messenger.RealTimeDisplayMode(false);
                                Thread.Sleep(100);
                                this.lCurrentQueueSN = messenger.RealTimeDisplayMode(true);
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
        /// Shows the shared overlay with one panel chosen by i: 1 brightness, 2 rotation, 3 waiting
        /// box, 5 advanced, 6 video cropping, and every other panel is hidden. i = 4 hides the
        /// overlay and the waiting box instead. Any other value shows the overlay with all panels
        /// hidden.
        /// </summary>
        public void Open_Brightness_Rotation_Waiting(int i = 1)
        {
            ViewWindow.Visibility = Visibility.Visible;

            _Brightness.Visibility = (i == 1)
                ? Visibility.Visible : Visibility.Hidden;

            _Rotation.Visibility = (i == 2)
                ? Visibility.Visible : Visibility.Hidden;

            _WaitingBox.Visibility = (i == 3)
                ? Visibility.Visible : Visibility.Hidden;

            // focus slider
            if (i == 1)
            {
                // Focus moves to the slider so keyboard input adjusts brightness right away.
                _BrightnessSlider.Focus();
                Keyboard.Focus(_BrightnessSlider);
            }

            if (i == 4)
            {
                ViewWindow.Visibility = Visibility.Hidden;
                _WaitingBox.Visibility = Visibility.Hidden;
            }

            _Advance.Visibility = (i == 5)
                ? Visibility.Visible : Visibility.Hidden;

            VideoCropping.Visibility = (i == 6)
                ? Visibility.Visible : Visibility.Hidden;
        }


        /// <summary>
        /// Collapses the overlay, then passes the final slider value and rotation on to the themes.
        /// </summary>
        public void Close_Brightness_Rotation()
        {
            ViewWindow.Visibility = Visibility.Collapsed;

            this.SetBrightnessRotate();


        }

        private void _BrightnessSlider_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            this.SetBrightness();
        }

        /// <summary>
        /// Reads the slider into BrightnessSliderValue. It then hands brightness (code 1000) and
        /// rotation in degrees (code 2000) to each created theme except the advanced-setup control,
        /// through their Messenger_DataReceived with queue number 0.
        /// </summary>
        public void SetBrightnessRotate()
        {
            BrightnessSliderValue = (int)_BrightnessSlider.Value;

            if (DataThemeA != null)
            {
                this.DataThemeA.Messenger_DataReceived(1000, 0, BrightnessSliderValue.ToString());
                this.DataThemeA.Messenger_DataReceived(2000, 0, RotateDirValue.ToString());
            }
            if (clockValue != null)
            {
                this.clockValue.Messenger_DataReceived(1000, 0, BrightnessSliderValue.ToString());
                this.clockValue.Messenger_DataReceived(2000, 0, RotateDirValue.ToString());
            }
            if (calendarValue != null)
            {
                this.calendarValue.Messenger_DataReceived(1000, 0, BrightnessSliderValue.ToString());
                this.calendarValue.Messenger_DataReceived(2000, 0, RotateDirValue.ToString());
            }
            if (albumValue != null)
            {
                this.albumValue.Messenger_DataReceived(1000, 0, BrightnessSliderValue.ToString());
                this.albumValue.Messenger_DataReceived(2000, 0, RotateDirValue.ToString());
            }
            if (memoValue != null)
            {
                this.memoValue.Messenger_DataReceived(1000, 0, BrightnessSliderValue.ToString());
                this.memoValue.Messenger_DataReceived(2000, 0, RotateDirValue.ToString());
            }
            if (webcamValue != null)
            {
                this.webcamValue.Messenger_DataReceived(1000, 0, BrightnessSliderValue.ToString());
                this.webcamValue.Messenger_DataReceived(2000, 0, RotateDirValue.ToString());
            }
            if (weatherValue != null)
            {
                this.weatherValue.Messenger_DataReceived(1000, 0, BrightnessSliderValue.ToString());
                this.weatherValue.Messenger_DataReceived(2000, 0, RotateDirValue.ToString());
            }
            if (rssValue != null)
            {
                this.rssValue.Messenger_DataReceived(1000, 0, BrightnessSliderValue.ToString());
                this.rssValue.Messenger_DataReceived(2000, 0, RotateDirValue.ToString());
            }

        }

        private void ViewWindow_MouseDownBrightness_Rotation(object sender, MouseButtonEventArgs e)
        {
            this.Close_Brightness_Rotation();
        }

        public void SetValue_Brightness(double i)
        {
            _BrightnessSlider.Value = i;
            _BrightnessValue.Text = i.ToString() + "%";
        }

        /// <summary>
        /// i is 1-based, so 1 checks the first child of StackPanel_Rotation. An index outside the
        /// children, or a child that is not a RadioButton, throws.
        /// </summary>
        public void SetValue_Rotation(int i)
        {
            (this.StackPanel_Rotation.Children[i - 1] as System.Windows.Controls.RadioButton).IsChecked = true;
        }

        private void Border_MouseDownSetBrightness(object sender, MouseButtonEventArgs e)
        {

        }

        /// <summary>
        /// Sends the rotation for the checked radio and records its angle. When the messenger is
        /// missing or stopped, nothing is sent and RotateDirValue keeps its old value.
        /// </summary>
        private void Rotation_RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            if (!(sender is System.Windows.Controls.RadioButton rb))
                return;

            if (messenger != null)
            {
                if (messenger.Status())
                {
                    if (rb == radioDegree1)
                    {
                        this.lCurrentQueueSN = messenger.SendDirection(RotateDir.DirNormal);
                        RotateDirValue = 0;
                    }
                    else if (rb == radioDegree2)
                    {
                        this.lCurrentQueueSN = messenger.SendDirection(RotateDir.Dir90Deg);
                        RotateDirValue = 90;
                    }
                    else if (rb == radioDegree3)
                    {
                        this.lCurrentQueueSN = messenger.SendDirection(RotateDir.Dir180Deg);
                        RotateDirValue = 180;
                    }
                    else if (rb == radioDegree4)
                    {
                        this.lCurrentQueueSN = messenger.SendDirection(RotateDir.Dir270Deg);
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
        /// Debounce timer for slider changes. Each change restarts it, and 200 ms after the last
        /// change a single tick stops it and sends the pending value. It is created on Loaded, so
        /// it exists only once _brightnessUiReady is set.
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
        /// Updates the label at once but defers the send. Example: three changes 50 ms apart
        /// restart the timer each time, so only the last value is sent, 200 ms after it. During a
        /// mouse drag the timer stays stopped and the release handler sends the value instead.
        /// </summary>
        private void _BrightnessSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!_brightnessUiReady)
                return;

            int value = (int)e.NewValue;
            _BrightnessValue.Text = $"{value} %";

            _pendingBrightness = value;

            if (!_isDraggingBrightness)
            {
                _brightnessApplyTimer.Stop();
                _brightnessApplyTimer.Start();
            }
        }

        /// <summary>
        /// Preview events fire before the slider handles the press, so the flag is set before any
        /// drag value changes arrive.
        /// </summary>
        private void _BrightnessSlider_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _isDraggingBrightness = true;
            _brightnessApplyTimer.Stop();
        }

        /// <summary>
        /// Sends the value reached at release right away instead of waiting for the timer.
        /// </summary>
        private void _BrightnessSlider_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            _isDraggingBrightness = false;
            ApplyBrightness(_pendingBrightness);
        }

        /// <summary>
        /// Final gate for both debounced and release sends. It ignores -1 (nothing pending) and any
        /// value equal to the last one sent.
        /// </summary>
        private void ApplyBrightness(int value)
        {
            if (value < 0)
                return;

            // 防止重複送相同值
            if (value == _lastAppliedBrightness)
                return;

            _lastAppliedBrightness = value;

            SetLcdBrightness(value);
        }

        private void _BrightnessSlider_PreviewKeyDown(object sender, KeyEventArgs e)
        {
        }

        /// <summary>
        /// Sends, labels and saves the value only while the messenger is running.
        /// </summary>
        private void SetLcdBrightness(int value)
        {
            if ((messenger != null) && messenger.Status())
            {
                lCurrentQueueSN = messenger.SendBrightness(value);
                _BrightnessValue.Text = $"{value}%";
                settingsManager.SetDWordValue("Brightness", value);
            }
        }

        private void Thumb_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            this.SetBrightness();
        }

        /// <summary>
        /// Sends the current slider value directly for the drag-complete handlers, without going
        /// through the duplicate check in ApplyBrightness.
        /// </summary>
        private void SetBrightness()
        {
            int value = (int)_BrightnessSlider.Value;

            if ((messenger != null) && messenger.Status())
            {
                this.lCurrentQueueSN = messenger.SendBrightness(value);
                _BrightnessValue.Text = value.ToString() + "%";
                settingsManager.SetDWordValue("Brightness", value);
            }
        }

        /// <summary>
        /// Sends the clock position again; 255 means use the position last stored in HWTimePOS. For
        /// a nonzero position a 0 is sent first, the same order the radio handler uses.
        /// </summary>
        public void ResetClockPosition(int TimePOS)
        {
            if (TimePOS == 255)
            {
                TimePOS = HWTimePOS;
            }

            if (TimePOS != 0)
            {
                this.lCurrentQueueSN = messenger.SendPresetThemeId(0);
            }
            this.lCurrentQueueSN = messenger.SendPresetThemeId(TimePOS);

            Console.WriteLine(String.Format("{0}: AuraLCD: ResetClockPosition {1}", OEMManager.Current.APP_NAME, TimePOS));

        }

        /// <summary>
        /// Each radio sets HWTimePOS, sends preset 0 and then the position (Off sends only 0), and
        /// sends the mode word with its low four bits replaced. &amp; binds tighter than |, so the
        /// mask applies first: ModeSetting 0x1237 with position 2 gives 0x1232. The mask also
        /// clears any bits above bit 15.
        /// </summary>
        private void HWTime_RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            int nModeTemp = 0;
            if (!(sender is System.Windows.Controls.RadioButton rb))
                return;

            if ((messenger != null) && messenger.Status())
            {
                if (rb == HWTimePosA)
                {
                    HWTimePOS = 1;
                    nModeTemp = ModeSetting & (0xFFFF - 0xF) | HWTimePOS;

                    this.lCurrentQueueSN = messenger.SendPresetThemeId(0);
                    this.lCurrentQueueSN = messenger.SendPresetThemeId(HWTimePOS);
                    this.lCurrentQueueSN = messenger.SendMode(nModeTemp);
                }
                else if (rb == HWTimePosB)
                {
                    HWTimePOS = 2;
                    nModeTemp = ModeSetting & (0xFFFF - 0xF) | HWTimePOS;

                    this.lCurrentQueueSN = messenger.SendPresetThemeId(0);
                    this.lCurrentQueueSN = messenger.SendPresetThemeId(HWTimePOS);
                    this.lCurrentQueueSN = messenger.SendMode(nModeTemp);
                }
                else if (rb == HWTimePosC)
                {
                    HWTimePOS = 3;
                    nModeTemp = ModeSetting & (0xFFFF - 0xF) | HWTimePOS;

                    this.lCurrentQueueSN = messenger.SendPresetThemeId(0);
                    this.lCurrentQueueSN = messenger.SendPresetThemeId(HWTimePOS);
                    this.lCurrentQueueSN = messenger.SendMode(nModeTemp);
                }
                else if (rb == HWTimePosOFF)
                {
                    HWTimePOS = 0;
                    nModeTemp = (ModeSetting & (0xFFFF - 0xF)) | HWTimePOS;

                    this.lCurrentQueueSN = messenger.SendPresetThemeId(HWTimePOS);
                    this.lCurrentQueueSN = messenger.SendMode(nModeTemp);
                }
            }
        }
        /// <summary>
        /// Sends boot-logo choice 1 for default or 2 for custom, the same values the panel reports
        /// in its logo field.
        /// </summary>
        private void StartupScreen_RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            if (!(sender is System.Windows.Controls.RadioButton rb))
                return;

            if ((messenger != null) && messenger.Status())
            {
                if (rb == StartupScreen_Default)
                {
                    StartupScreenMode = 1;
                    this.lCurrentQueueSN = messenger.SendStartupLogo(1);
                }
                else if (rb == StartupScreen_Custom)
                {
                    StartupScreenMode = 2;
                    this.lCurrentQueueSN = messenger.SendStartupLogo(2);
                }
            }
        }

        /// <summary>
        /// Clears the clock position and checks the Off radio before sending the reboot request.
        /// All of this happens only while the messenger is running.
        /// </summary>
        private void Border_MouseDownSetReboot(object sender, MouseButtonEventArgs e)
        {
            if ((messenger != null) && messenger.Status())
            {
                HWTimePOS = 0;
                HWTimePosOFF.IsChecked = true;

                // Send Reboot Command
                this.lCurrentQueueSN = messenger.SendReboot(true);
            }
        }

        /// <summary>
        /// Reset to defaults. It deletes the theme and Main subkeys before their parent key,
        /// removes the saved data-theme file, clears the clock position, sends recovery to the
        /// panel, then shows and saves the first data layout. Nothing happens unless the messenger
        /// is running.
        /// </summary>
        private void Button_SetLoadDefault(object sender, RoutedEventArgs e)
        {
            if ((messenger != null) && messenger.Status())
            {
                if (settingsManagerMain != null)
                {
                    settingsManagerMain.DeleteRegistryKey(string.Format("Software\\{0}\\{1}_LCD_Display\\AlbumTheme", OEMManager.Current.APP_NAME, strUSB_pid));
                    settingsManagerMain.DeleteRegistryKey(string.Format("Software\\{0}\\{1}_LCD_Display\\CalendarTheme", OEMManager.Current.APP_NAME, strUSB_pid));
                    settingsManagerMain.DeleteRegistryKey(string.Format("Software\\{0}\\{1}_LCD_Display\\ClockTheme", OEMManager.Current.APP_NAME, strUSB_pid));
                    settingsManagerMain.DeleteRegistryKey(string.Format("Software\\{0}\\{1}_LCD_Display\\MemoTheme", OEMManager.Current.APP_NAME, strUSB_pid));
                    settingsManagerMain.DeleteRegistryKey(string.Format("Software\\{0}\\{1}_LCD_Display\\Main", OEMManager.Current.APP_NAME, strUSB_pid));
                    settingsManagerMain.DeleteRegistryKey(string.Format("Software\\{0}\\{1}_LCD_Display", OEMManager.Current.APP_NAME, strUSB_pid));
                }

                string usrFile = System.IO.Path.Combine(AppLocalPaths.ConfigFolder, strUSB_pid+"_DataTheme.zus");
                if (File.Exists(usrFile))
                {
                    File.Delete(usrFile);
                }

                HWTimePOS = 0;
                HWTimePosOFF.IsChecked = true;

                // Send Recovery Command
                this.lCurrentQueueSN = messenger.SendRecovery();
                // Passing true to SwitchTheme saves the first data layout as the start theme again
                // after the registry keys were deleted.
                nCurrentStartTheme = (int)LCDStartTheme.DataTheme_1;
                SwitchTheme(nCurrentStartTheme, true);

            }
        }

        /// <summary>
        /// Same reset sequence as Button_SetLoadDefault, reached from a mouse-down on a border.
        /// </summary>
        private void Border_MouseDownSetLoadDefault(object sender, MouseButtonEventArgs e)
        {
            if ((messenger != null) && messenger.Status())
            {
                if (settingsManagerMain != null)
                {
                    settingsManagerMain.DeleteRegistryKey(string.Format("Software\\{0}\\{1}_LCD_Display\\AlbumTheme", OEMManager.Current.APP_NAME, strUSB_pid));
                    settingsManagerMain.DeleteRegistryKey(string.Format("Software\\{0}\\{1}_LCD_Display\\CalendarTheme", OEMManager.Current.APP_NAME, strUSB_pid));
                    settingsManagerMain.DeleteRegistryKey(string.Format("Software\\{0}\\{1}_LCD_Display\\ClockTheme", OEMManager.Current.APP_NAME, strUSB_pid));
                    settingsManagerMain.DeleteRegistryKey(string.Format("Software\\{0}\\{1}_LCD_Display\\MemoTheme", OEMManager.Current.APP_NAME, strUSB_pid));
                    settingsManagerMain.DeleteRegistryKey(string.Format("Software\\{0}\\{1}_LCD_Display\\Main", OEMManager.Current.APP_NAME, strUSB_pid));
                    settingsManagerMain.DeleteRegistryKey(string.Format("Software\\{0}\\{1}_LCD_Display", OEMManager.Current.APP_NAME, strUSB_pid));
                }

                string usrFile = System.IO.Path.Combine(AppLocalPaths.ConfigFolder, strUSB_pid + "_DataTheme.zus");
                if (File.Exists(usrFile))
                {
                    File.Delete(usrFile);
                }

                HWTimePOS = 0;
                HWTimePosOFF.IsChecked = true;

                // Send Recovery Command
                this.lCurrentQueueSN = messenger.SendRecovery();
                nCurrentStartTheme = (int)LCDStartTheme.DataTheme_1;
                SwitchTheme(nCurrentStartTheme, true);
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


        /*
        * Create empty video thumbnails
        */
        private void StartCreateEmptyVideoThumbnailList(string folderPath, ObservableCollection<VideoData> videoCollection, Dictionary<string, VideoData> videoCache)
        {
            var stopwatchAll = Stopwatch.StartNew();

            // The folder is ensured before enumerating it. Only .mp4 files directly inside it are
            // listed, not those in subfolders.
            GACommonMedia.EnsureDirectoryExists(folderPath);
            List<string> strFilePathList = Directory.EnumerateFiles(folderPath, "*.mp4").ToList();

            // DEBUG
            Console.WriteLine(String.Format("AIAuraLCDMain: StartCreateEmptyVideoThumbnailList() :Find:{0} : count: {1}", folderPath, strFilePathList.Count));

            // Process each file synchronously (no async operations)
            int total = strFilePathList.Count;
            int count = 1;
            foreach (var strFilePath in strFilePathList)
            {
                var stopwatch = Stopwatch.StartNew();

                // Get or create cache item
                if (!videoCache.TryGetValue(strFilePath, out var videoCacheItem))
                {
                    // A new path gets an unloaded entry. Existing entries, loaded or not, are
                    // kept, and paths no longer on disk stay in the cache.
                    videoCacheItem = new VideoData
                    {
                        VideoPath = strFilePath,
                        IsDataLoaded = false
                    };
                    videoCache[strFilePath] = videoCacheItem;
                }

                // Load if not already loaded
                if (!videoCache[strFilePath].IsDataLoaded)
                {
                    // Create empty thumbnail
                    Image tmpImg = new Image();
                    // Entries stay unloaded after this, so every scan gives them the placeholder
                    // again.
                    tmpImg.Source = new BitmapImage(new Uri("pack://application:,,,/Img/Common/VDO_placeholder.png"));
                    videoCache[strFilePath].Thumbnail = tmpImg.Source as BitmapSource;
                }

                stopwatch.Stop();
                Console.WriteLine(String.Format("AIAuraLCDMain:StartCreateEmptyVideoThumbnailList({0}/{1}) Execution time: {2} Milliseconds", count, total, stopwatch.ElapsedMilliseconds));
                count++;
            }

            stopwatchAll.Stop();
            Console.WriteLine($"AIAuraLCDMain:StartCreateEmptyVideoThumbnailList({total}) Total execution time: {stopwatchAll.ElapsedMilliseconds} Milliseconds");
        }

        /*
        * Create empty image thumbnails
        */
        private void StartCreateEmptyImageThumbnailList(string folderPath, ObservableCollection<ImageData> imageCollection, Dictionary<string, ImageData> imageCache)
        {
            var stopwatchAll = Stopwatch.StartNew();

            // Same scan as the video list, for four image extensions queried one after another.
            // The results are concatenated in extension order.
            GACommonMedia.EnsureDirectoryExists(folderPath);

            List<string> imageFilePathList = new[] { "*.png", "*.jpg", "*.jpeg", "*.bmp" }
            .SelectMany(ext => Directory.EnumerateFiles(folderPath, ext))
            .ToList();


            // DEBUG
            Console.WriteLine(String.Format("AIAuraLCDMain:StartCreateEmptyImageThumbnailList(): Find:{0} : count: {1}", folderPath, imageFilePathList.Count));

            // Process each file
            int total = imageFilePathList.Count;
            int count = 1;
            foreach (var filePath in imageFilePathList)
            {
                var stopwatch = Stopwatch.StartNew();

                // Get or create cache item
                if (!imageCache.TryGetValue(filePath, out var imageCacheItem))
                {
                    // New image paths get an unloaded entry, and entries from earlier scans are
                    // reused as they are.
                    imageCacheItem = new ImageData
                    {
                        ImagePath = filePath,
                        IsDataLoaded = false
                    };
                    imageCache[filePath] = imageCacheItem;
                }

                // Load if not already loaded
                if (!imageCache[filePath].IsDataLoaded)
                {
                    // Only unloaded entries are decoded. A failed load stays unloaded and is tried
                    // again on the next scan.
                    LoadImageFile(filePath, imageCache[filePath]);
                }

                stopwatch.Stop();
                Console.WriteLine(String.Format("AIAuraLCDMain:StartCreateEmptyImageThumbnailList({0}/{1}) Execution time: {2} Milliseconds", count, total, stopwatch.ElapsedMilliseconds));
                count++;
            }

            stopwatchAll.Stop();
            Console.WriteLine($"AIAuraLCDMain:StartCreateEmptyImageThumbnailList({total}) Total execution time: {stopwatchAll.ElapsedMilliseconds} Milliseconds");
        }

        private void LoadImageFile2(string filePath, ImageData imageCacheItem, int maxDimension = 80)
        {
            try
            {
                // Load minimal information
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = new Uri(filePath);
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.EndInit();

                var width = bitmap.PixelWidth;
                var height = bitmap.PixelHeight;

                // Calculate scaling ratio
                double scale = Math.Min((double)maxDimension / width, (double)maxDimension / height);

                if (scale >= 1.0)
                {
                    // No scaling required
                    bitmap.Freeze();
                    imageCacheItem.Thumbnail = bitmap;
                    imageCacheItem.Dimensions = (width, height);
                }
                else
                {
                    // Scale
                    var resized = new TransformedBitmap(bitmap, new ScaleTransform(scale * 100, scale * 100));
                    imageCacheItem.Thumbnail = resized;
                    imageCacheItem.Dimensions = (resized.PixelWidth, resized.PixelHeight);
                }

                imageCacheItem.IsDataLoaded = true;
                Console.WriteLine($"AIAuraLCDMain:LoadImageFile({filePath}) : Success to get image data ({imageCacheItem.Dimensions.Item1}x{imageCacheItem.Dimensions.Item2})");

            }
            catch (Exception ex)
            {
                Console.WriteLine($"AIAuraLCDMain:LoadImageFile({filePath}) : Failed to load image: {ex.Message}");

                // Put a thumbnail on the failure screen
                var failedBitmap = new BitmapImage();
                failedBitmap.BeginInit();
                failedBitmap.UriSource = new Uri("pack://application:,,,/Img/Common/FAIL_placeholder.png");
                failedBitmap.CacheOption = BitmapCacheOption.OnLoad;
                failedBitmap.EndInit();
                failedBitmap.Freeze();
                imageCacheItem.Thumbnail = failedBitmap;
            }
        }

        // 支援縮放的圖片載入方法
        private void LoadImageFile(string filePath, ImageData imageCacheItem, int maxDimension = 80)
        {
            // Builds a thumbnail whose longer side equals maxDimension. One decode reads the
            // original size, and a second decodes straight to the scaled size. Example: 1600×1200
            // with 80 gives scale 0.05 and an 80×60 bitmap, while smaller images are scaled up, so
            // 40×20 becomes 80×40. The result is frozen and the entry marked loaded.
            try
            {
                // 第一次讀取以獲取原始尺寸
                var tempImage = new BitmapImage();
                tempImage.BeginInit();
                tempImage.UriSource = new Uri(filePath);
                tempImage.CacheOption = BitmapCacheOption.OnLoad;
                tempImage.EndInit();

                int originalWidth = tempImage.PixelWidth;
                int originalHeight = tempImage.PixelHeight;

                // 計算縮放比例
                double scale = Math.Min((double)maxDimension / originalWidth,
                                       (double)maxDimension / originalHeight);

                // 第二次讀取使用 DecodePixelWidth/Height 直接載入縮小版本
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = new Uri(filePath);
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                // The (int) cast truncates, so fractional sizes round down.
                bitmap.DecodePixelWidth = (int)(originalWidth * scale);
                bitmap.DecodePixelHeight = (int)(originalHeight * scale);
                bitmap.EndInit();

                // ⭐ 關鍵：凍結以跨執行緒使用
                bitmap.Freeze();

                // 現在可以安全地存取屬性
                int newWidth = bitmap.PixelWidth;
                int newHeight = bitmap.PixelHeight;

                imageCacheItem.Thumbnail = bitmap;
                imageCacheItem.Dimensions = (newWidth, newHeight);
                imageCacheItem.IsDataLoaded = true;

                Console.WriteLine($"AIAuraLCDMain:LoadImageFile({filePath}) : Success to get image data({newWidth}x{newHeight})");

            }
            catch (Exception ex)
            {
                Console.WriteLine($"AIAuraLCDMain:LoadImageFile({filePath}) : Failed to load image: {ex.Message}");

                // On failure the error placeholder is built on the UI thread, and IsDataLoaded
                // stays false.
                this.Dispatcher.Invoke(() =>
                {
                    // 失敗時可以顯示錯誤圖示
                    var errorBitmap = new BitmapImage();
                    errorBitmap.BeginInit();
                    errorBitmap.UriSource = new System.Uri("pack://application:,,,/Img/Common/FAIL_placeholder.png");
                    errorBitmap.EndInit();
                    imageCacheItem.Thumbnail = errorBitmap;
                });

            }
        }

        /// <summary>
        /// Power-broadcast callback whose type is one of the PBT codes above. Every branch writes a
        /// log entry; automatic resume starts a background reconnect, and suspend stops the themes.
        /// It always returns 0.
        /// </summary>
        public int DeviceNotifyCallback(IntPtr context, int type, IntPtr setting)
        {
           
            switch (type)
            {
                case PBT_APMPOWERSTATUSCHANGE:
                    GallaRo.GACommanFun.AppendLogWithTimestamp($"DeviceNotifyCallback:Power status has changed.");
                    break;
                case PBT_APMRESUMEAUTOMATIC:
                    // This message indicates that the computer woke up from hibernation.
                    // Notify the listener that it should start running again.

                    GallaRo.GACommanFun.AppendLogWithTimestamp($"DeviceNotifyCallback:Operation is resuming automatically from a low-power state.");

                    // Only one reconnect task runs at a time. The flag is cleared in finally, even
                    // if the task throws.
                    if (!_isReconnecting)
                    {
                        _isReconnecting = true;

                        Task.Run(async () =>
                        {
                            try
                            {
                                // Waits 800 ms before the first attempt, then makes up to three
                                // attempts 500 ms apart. The last attempt therefore starts about
                                // 1.8 s after the event, plus the time the earlier attempts took.
                                await Task.Delay(800);

                                bool connected = false;

                                for (int i = 0; i < 3; i++)
                                {
                                    try
                                    {
                                        connected = this.Dispatcher.Invoke(() =>
                                        {
                                            // Each attempt tears the messenger down and builds a
                                            // new one on the UI thread, so DataReceived is
                                            // subscribed afresh. The lambda returns whether the
                                            // new messenger is running.
                                            destroyConnect();
                                            startConnect();
                                            return messenger != null && messenger.Status();
                                        });

                                        if (connected)
                                        {
                                            break;
                                        }
                                    }
                                    catch { }

                                    await Task.Delay(500);
                                }

                                if (connected)
                                {
                                    // After reconnecting, the current theme is told to resume;
                                    // only the data layouts and the clock, calendar, album and
                                    // memo themes have a resume call here.
                                    this.Dispatcher.Invoke(() =>
                                    {
                                    switch (nCurrentStartTheme)
                                    {
                                        case (int)LCDStartTheme.DataTheme_1:
                                        case (int)LCDStartTheme.DataTheme_2:
                                        case (int)LCDStartTheme.DataTheme_3:
                                            DataThemeA?.ReturnFromAPM_RESUMEAUTOMATIC(messenger, nCurrentStartTheme);
                                            break;
                                        case (int)LCDStartTheme.ClockTheme:
                                            clockValue?.ReturnFromAPM_RESUMEAUTOMATIC(messenger);
                                            break;
                                        case (int)LCDStartTheme.CalendarTheme:
                                            calendarValue?.ReturnFromAPM_RESUMEAUTOMATIC(messenger);
                                            break;
                                        case (int)LCDStartTheme.AlbumTheme:
                                            albumValue?.ReturnFromAPM_RESUMEAUTOMATIC(messenger);
                                            break;
                                        case (int)LCDStartTheme.MemoTheme:
                                            memoValue?.ReturnFromAPM_RESUMEAUTOMATIC(messenger);
                                            break;
                                    }
                                    this.messenger.SendTimerOut((uint)0, false);
                                    });
                                }
                            }
                            finally
                            {
                                _isReconnecting = false;
                            }
                        });
                    }
                    break;
                case PBT_APMRESUMESUSPEND:
                    // This message indicates that the computer woke up from a low-power state
                    // after user input.
                    GallaRo.GACommanFun.AppendLogWithTimestamp($"DeviceNotifyCallback:Operation is resuming from a low-power state.");
                    break;
                // Before suspend: drop queued OSD work, send the timer-out command while
                // connected, and stop every theme. The messenger itself is not destroyed, so the
                // resume path can restart it.
                case PBT_APMSUSPEND:
                    GallaRo.GACommanFun.AppendLogWithTimestamp($"DeviceNotifyCallback:System is suspending operation.");

                    // This message indicates that the APM is initiating suspend processing.
                    // On most systems, the APM allows drivers only two seconds to 
                    // respond to this message or the operation times out.

                    // 1. stop all transfer
                    CleanOSDFrame();
                    if (messenger != null && messenger.Status())
                    {
                        this.lCurrentQueueSN = messenger.SendTimerOut(5, true);
                    }

                    StopAllTheme(nCurrentStartTheme);

                    if (messenger != null && messenger.Status())
                    {
                        GallaRo.GACommanFun.AppendLogWithTimestamp("All transfers have been stopped. Keeping SerialPort open.");

                        GallaRo.GACommanFun.AppendLogWithTimestamp("All transfers have been stopped and  SerialPort close.");
                    }

                    break;
                case PBT_POWERSETTINGCHANGE:

                    GallaRo.GACommanFun.AppendLogWithTimestamp($"DeviceNotifyCallback:A power setting change event has been received.");
                    break;
                default:
                    GallaRo.GACommanFun.AppendLogWithTimestamp($"DeviceNotifyCallback:Unknown power status change.");
                    break;
            }

            return 0;
        }
        /*
        * Power Management
        * ShutDown
        */
        public void OnSessionEnding(object sender, SessionEndingEventArgs e)
        {
            // Shutdown or logoff: clears the OSD and, only when the messenger is running, sends
            // timer-out, stops the themes and turns the OSD off. With no running messenger the
            // themes are not stopped here.
            Console.WriteLine(string.Format("{0}: The system is shutting down or logging off. Reason:{1}", OEMManager.Current.APP_NAME, e.Reason));
            GallaRo.GACommanFun.AppendLogWithTimestamp($"The system is shutting down or logging off. Reason: {e.Reason}");

            CleanOSDFrame();
            if (messenger != null && messenger.Status())
            {
                // clean display
                this.lCurrentQueueSN = messenger.SendTimerOut(5, true);

                StopAllTheme(nCurrentStartTheme);


                this.lCurrentQueueSN = messenger.SendOSDState(false);


            }
        }

        public void OnSessionEnded(object sender, SessionEndedEventArgs e)
        {
            Console.WriteLine(string.Format("{0}: The system has been shut down or logged off. Reason:{1}", OEMManager.Current.APP_NAME, e.Reason));
            GallaRo.GACommanFun.AppendLogWithTimestamp($"The system has been shut down or logged off. Reason: {e.Reason}");
        }

        private void Service_OnChangeLanguage(string lang)
        {
            ChangeLanguage(lang);
        }

        /// <summary>
        /// Picks a language dictionary file by code, and codes not listed build the file name from
        /// lang directly. If loading throws or yields an empty dictionary, the English file is
        /// loaded instead. The switch itself is then handed to LanguageManager with the original
        /// code.
        /// </summary>
        public void ChangeLanguage(string lang)
        {
            ResourceDictionary languageResource = new ResourceDictionary();

            Console.WriteLine(string.Format("{0}: @@@ ~ Change Language ~ @@@", OEMManager.Current.APP_NAME));
            try
            {
                if (lang.Equals("zh"))
                {
                    languageResource.Source = new Uri(@"..\Lang\Zenrilin-Cast.zh-TW.xaml", UriKind.Relative);
                }
                else if (lang.Equals("en"))
                {
                    languageResource.Source = new Uri(@"..\Lang\Zenrilin-Cast.en.xaml", UriKind.Relative);
                }
                else if (lang.Equals("es"))
                {
                    languageResource.Source = new Uri(@"..\Lang\Zenrilin-Cast.es.xaml", UriKind.Relative);
                }
                else if (lang.Equals("ko"))
                {
                    languageResource.Source = new Uri(@"..\Lang\Zenrilin-Cast.ko.xaml", UriKind.Relative);
                }
                else if (lang.Equals("ru"))
                {
                    languageResource.Source = new Uri(@"..\Lang\Zenrilin-Cast.ru.xaml", UriKind.Relative);
                }
                else if (lang.Equals("de"))
                {
                    languageResource.Source = new Uri(@"..\Lang\Zenrilin-Cast.de.xaml", UriKind.Relative);
                }
                else
                {
                    languageResource.Source = new Uri(@"..\Lang\Zenrilin-Cast." + lang + ".xaml", UriKind.Relative);
                }

            }
            catch (Exception ex)
            {
                Console.WriteLine("Error", ex);
            }

            if (languageResource.Count == 0)
            {
                // 若载入失败则载入默认语言（英语）
                languageResource.Source = new Uri(@"..\Lang\Zenrilin-Cast.en.xaml", UriKind.Relative);
            }

            Lang.LanguageManager.Instance.ChangeLanguage(lang);
        }
    }
}
