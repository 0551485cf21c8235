/*
 * Drives the desktop side of one USB LCD device with a fixed vendor and product id: it reads
 * registry settings, opens a serial or HID link, builds the theme selector and starts the saved
 * theme. The constructor first prepares the resolution's resource folders and thumbnail caches,
 * then runs LoadFirst, which loads settings, fills the selector, connects, and finally calls
 * SwitchTheme. A single messenger is shared by every theme object the control creates. Incoming
 * device messages go to each created theme and are then handled on the UI thread for connection
 * state, retries and firmware info. Brightness, rotation, clock-position and startup-screen
 * controls send commands straight through the messenger, and power and session callbacks suspend
 * or resume the link.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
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
using System.Windows.Threading;
using DalsaVio;
using MyClassLibrary.LCD;

namespace SELLANOR.Page.MainLCDDisplay
{
    /// <summary>
    /// Interaction logic for ATLASP6LCDMAIN.xaml
    /// </summary>
    public partial class AtlasP6LCDMain : UserControl
    {
        /// <summary>
        /// Vendor and product id kept as hex text. The text form is matched against WMI PNP device
        /// ids and embedded in registry key and file names.
        /// </summary>
        private static string strUSB_vid = "1B80"; 
        private static string strUSB_pid = "B548";
        /// <summary>
        /// Convert.ToInt32 with base 16 gives the integers the HID transport needs. Static
        /// initializers run in textual order, so the string fields above must stay declared first.
        /// </summary>
        private static int hexUSB_vid = Convert.ToInt32(strUSB_vid, 16);
        private static int hexUSB_pid = Convert.ToInt32(strUSB_pid, 16);

        /// <summary>
        /// Filled from the firmware reply's App version with every leading 'V' removed, e.g.
        /// "V1.0.12" becomes "1.0.12".
        /// </summary>
        public string strFWVersion_AP = "";//Current FW version

        /// <summary>
        /// Resolved once from the static product id. The two static paths below are built from it,
        /// so it must stay declared before them.
        /// </summary>
        private static string resolution = GallaRo.DeviceResolutionMap.GetResolutionByPid(strUSB_pid);
        private static string _VideoPath_now = Path.Combine(GallaRo.AppLocalPaths.ResourceFolder, resolution, "video");
        private static string _ImagePath_now = Path.Combine(GallaRo.AppLocalPaths.ResourceFolder, resolution, "image");

        /// <summary>
        /// Keyed by full file path and filled by StartCreateEmptyVideoThumbnailList. The observable
        /// collection beside it is passed into that method together with the cache.
        /// </summary>
        public Dictionary<string, VideoData> _LcdUIVideoCache = new Dictionary<string, VideoData>();
        public ObservableCollection<VideoData> _LcdUIVideoCollection = new ObservableCollection<VideoData>();

        /// <summary>
        /// Image counterpart of the video cache, keyed by full path and filled by
        /// StartCreateEmptyImageThumbnailList, which decodes small thumbnails for new entries.
        /// </summary>
        public Dictionary<string, ImageData> _LcdUIImageCache = new Dictionary<string, ImageData>();
        public ObservableCollection<ImageData> _LcdUIImageCollection = new ObservableCollection<ImageData>();

        /// <summary>
        /// Passed unchanged to every theme constructor, together with nCurrentDeviceMode and the
        /// product id.
        /// </summary>
        private int nCurrentDeviceType = 4;
        private int nCurrentDeviceMode;

        /// <summary>
        /// Id of the theme currently shown. LoadSettings clamps the stored value to 1..7,
        /// SwitchTheme overwrites it, and the demo-mode tick cycles it.
        /// </summary>
        private int nCurrentStartTheme = 1;//ID1 default is a block

        public string Appl = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;

        /// <summary>
        /// Per-product binary theme file. The constructor reads it through FileRead, and both
        /// load-default handlers delete the same path.
        /// </summary>
        private string UsrFile = Path.Combine(GallaRo.AppLocalPaths.ConfigFolder, $"{strUSB_pid}_DataTheme.zus");

        /// <summary>
        /// The four background paths start as the same default wallpaper. The constructor replaces
        /// them only when the theme file deserializes to a non-null object.
        /// </summary>
        private string UsrBackPath_S1 = Path.Combine(_ImagePath_now, "Default_wallpaper01.jpg");
        private string UsrBackPath_S2 = Path.Combine(_ImagePath_now, "Default_wallpaper01.jpg");
        private string UsrBackPath_S3 = Path.Combine(_ImagePath_now, "Default_wallpaper01.jpg");
        private string UsrBackPath_S4 = Path.Combine(_ImagePath_now, "Default_wallpaper01.jpg");

        /// <summary>
        /// Cleared in LoadFirst just before the first SwitchTheme call.
        /// </summary>
        private bool bFirstRun = true;

        /// <summary>
        /// Decides how many selector entries LoadDisplayTheme adds. LoadSettings raises any stored
        /// value below 7 to 7, so the first seven themes are always listed; values of 8 and up add
        /// Weather, RSS, Advanced and WebCam in that order.
        /// </summary>
        private int nTotalTheme = 7;

        /// <summary>
        /// settingsManagerMain points at the product's LCD_Display key and is used only to delete
        /// theme subkeys. settingsManager points at its Main subkey and holds theme, brightness and
        /// firmware values.
        /// </summary>
        private GallaRo.GACommonRegSettingsManager settingsManagerMain;
        private GallaRo.GACommonRegSettingsManager settingsManager;
        private DeviceNotificationListener deviceNotificationListener;
        /// <summary>
        /// Counts return codes 102 to 104 from the messenger. Codes 100 and 201 reset it, and once
        /// it passes 36 the messenger is stopped.
        /// </summary>
        private int nTryCount;
        private Main window;
        /// <summary>
        /// Queue serial number returned by the latest messenger send. Every send overwrites it.
        /// </summary>
        private long lCurrentQueueSN;
        private long lProcessQueueSN;
        private int nDemoMode;
        /// <summary>
        /// Demo-mode timers. The switch timer cycles themes, and the inactivity timer restarts
        /// cycling after a period with no mouse input.
        /// </summary>
        private DispatcherTimer themeSwitchTimer;
        private DispatcherTimer inactivityTimer;
        private int SwitchPeriodMinutes;
        private int SwitchDemoCount;
        /// <summary>
        /// The value 0xFF00 makes Messenger_DataReceived log every received message to the console.
        /// </summary>
        private int DebugMode;
        private bool bDeviceConnected;
        /// <summary>
        /// The one link object handed to every theme. startConnect creates it on either transport,
        /// and destroyConnect sets it back to null.
        /// </summary>
        private DalsaVio.SerialMessenger messenger;

        /// <summary>
        /// Theme instances are created lazily and then kept. A non-null field means that theme
        /// receives forwarded device messages and pseudo-messages, and StopAllTheme stops it.
        /// </summary>
        private MemoTheme memoValue;
        private CalendarTheme calendarValue;
        private ClockTheme clockValue;
        private AlbumTheme albumValue;
        private AdvSetupTheme controlValue;
        private WebCamTheme webcamValue;
        private WeatherTheme weatherValue;
        private RSSTheme rssValue;
        private DataTheme2 DataThemeA;

        /// <summary>
        /// These ids match the Tag values given to the selector buttons and the case labels in
        /// SwitchTheme, LoadFirst and DeviceNotifyCallback.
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
        /// Last brightness read from the slider or reported by firmware. SetBrightnessRotate
        /// forwards it to the themes as pseudo-code 1000.
        /// </summary>
        private int BrightnessSliderValue;
        /// <summary>
        /// Rotation in degrees forwarded to the themes as pseudo-code 2000. Firmware replies and
        /// the 90/270 radio buttons set it.
        /// </summary>
        private int RotateDirValue;
        /// <summary>
        /// True from a left mouse press on the slider until its release. While it is set, value
        /// changes do not restart the delayed-send timer.
        /// </summary>
        private bool _isDraggingBrightness;
        private DispatcherTimer _brightnessApplyTimer;
        private bool _brightnessUiReady;
        /// <summary>
        /// Low four bits of the firmware Mode value, which choose among the OFF, A, B and C
        /// clock-position radio buttons for values 0 to 3.
        /// </summary>
        private int HWTimePOS;
        /// <summary>
        /// Full Mode value last reported by firmware. HWTime_RadioButton_Checked keeps its upper
        /// bits when it builds a new mode word.
        /// </summary>
        private int ModeSetting;

        /// <summary>
        /// Power broadcast event codes. DeviceNotifyCallback switches on the same literal values.
        /// </summary>
        private const int PBT_APMPOWERSTATUSCHANGE = 10;
        private const int PBT_APMRESUMEAUTOMATIC = 18;
        private const int PBT_APMRESUMESUSPEND = 7;
        private const int PBT_APMSUSPEND = 4;
        private const int PBT_POWERSETTINGCHANGE = 32787;
        private int PowerStatus;
        private volatile bool _isReconnecting;

        /// <summary>
        /// Upper bound of the demo-mode cycle: ThemeSwitchTimer_Tick computes id % 8 + 1, so theme
        /// 8 wraps to 1.
        /// </summary>
        private int themeCount = 8;
        /// <summary>
        /// Idle minutes before demo cycling resumes. Also printed in the inactivity log line.
        /// </summary>
        private int InactivityPeriodMinutes = 10;
        /// <summary>
        /// -1 marks "no pending value", which ApplyBrightness ignores. Starting
        /// _lastAppliedBrightness at -1 means the first real value always differs and is sent.
        /// </summary>
        private int _pendingBrightness = -1;
        private int _lastAppliedBrightness = -1;
        /// <summary>
        /// 1 selects the default startup logo and 2 the custom one. Firmware replies and the
        /// startup radio buttons set it.
        /// </summary>
        private int StartupScreenMode = 1;

        /// <summary>
        /// Construction order matters. InitializeComponent must run before LoadFirst because the
        /// selector and theme host are XAML elements, and settingsManager only exists after
        /// LoadFirst. The cast to Main throws InvalidCastException if a window of another type is
        /// passed.
        /// </summary>
        public AtlasP6LCDMain(DalsaVio.SerialMessenger _messenger, Window win)
        {
            InitializeComponent();
            // Registers this instance in application properties so other code can find it under
            // this key.
            Application.Current.Properties["AtlasP6LCDMain"] = this;
            // Blocks until the resolution's resources exist and the thumbnail caches are
            // populated, before any theme is built.
            OnDeviceConnectedSync(strUSB_pid);
            window = (Main)win;
            this.Loaded += new RoutedEventHandler(MainWindow_Loaded);

            // Creates the settings managers, builds the selector, connects and starts the saved
            // theme; the demo-period check below needs settingsManager, which exists only after
            // this call.
            LoadFirst();

            if (settingsManager != null)
            {
                // Only 1, 2 and 5 minutes are accepted; anything else, including a missing value
                // read as 0, is written back as 0. For example, a stored 3 becomes 0 and
                // DemoModeSetting is not called.
                SwitchPeriodMinutes = settingsManager.GetDWordValue("SwitchPeriod") ?? 0; // Switch period in minutes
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

            // Null when the file is missing, cannot be deserialized, or holds a type the binder
            // rejects. In that case the default wallpaper paths stay.
            DataTheme2.ClassDisplay UsrClassDisplay = this.FileRead<DataTheme2.ClassDisplay>(UsrFile);
            if (UsrClassDisplay != null)
            {
                UsrBackPath_S1 = UsrClassDisplay.usrDataS1.UsrBackPath;
                UsrBackPath_S2 = UsrClassDisplay.usrDataS2.UsrBackPath;
                UsrBackPath_S3 = UsrClassDisplay.usrDataS3.UsrBackPath;
                UsrBackPath_S4 = UsrClassDisplay.usrDataS4.UsrBackPath;
            }
            Console.WriteLine("AtlasP6LCDMain: UsrBackPath_S1 " +  UsrBackPath_S1 + " ");
            Console.WriteLine("AtlasP6LCDMain: UsrBackPath_S2 " +  UsrBackPath_S2 + " ");
            Console.WriteLine("AtlasP6LCDMain: UsrBackPath_S3 " +  UsrBackPath_S3 + " ");
            Console.WriteLine("AtlasP6LCDMain: UsrBackPath_S4 " +  UsrBackPath_S4 + " ");
        }

        /// <summary>
        /// Maps the product id to a resolution folder, waits for GallaRo.ResourceManager to make it
        /// ready, then builds placeholder video and decoded image thumbnails from its video and
        /// image subfolders.
        /// </summary>
        public void OnDeviceConnectedSync(string pid)
        {
            string resolution = GallaRo.DeviceResolutionMap.GetResolutionByPid(pid);
            GallaRo.ResourceManager.EnsureResolutionReadySync(resolution);
            string pathVideo = Path.Combine(GallaRo.AppLocalPaths.ResourceFolder, resolution, "video");
            string pathImage = Path.Combine(GallaRo.AppLocalPaths.ResourceFolder, resolution, "image");
            StartCreateEmptyVideoThumbnailList(pathVideo, _LcdUIVideoCollection, _LcdUIVideoCache);
            StartCreateEmptyImageThumbnailList(pathImage, _LcdUIImageCollection, _LcdUIImageCache);
        }

        /// <summary>
        /// Awaits the resource check instead of blocking. The thumbnail building after it still
        /// runs synchronously, on whatever context the caller resumed on.
        /// </summary>
        public async Task OnDeviceConnectedAsync(string pid)
        {
            string resolution = GallaRo.DeviceResolutionMap.GetResolutionByPid(pid);
            await GallaRo.ResourceManager.EnsureResolutionReadyAsync(resolution);
            string pathVideo = Path.Combine(GallaRo.AppLocalPaths.ResourceFolder, resolution, "video");
            string pathImage = Path.Combine(GallaRo.AppLocalPaths.ResourceFolder, resolution, "image");
            StartCreateEmptyVideoThumbnailList(pathVideo, _LcdUIVideoCollection, _LcdUIVideoCache);
            StartCreateEmptyImageThumbnailList(pathImage, _LcdUIImageCollection, _LcdUIImageCache);
        }

        /// <summary>
        /// Returns null when the file does not exist, when deserialization throws (including a
        /// binder rejection), or when the root object is not a T. Exceptions from opening the file
        /// are outside the try and reach the caller.
        /// </summary>
        public T FileRead<T>(string file) where T : class
        {
            T? UsrClassDisplay;
            if (!File.Exists(file))
            {
                return default(T)!;
            }

            using (FileStream stream = File.OpenRead(file))
            {
                BinaryFormatter bf = new BinaryFormatter();
                // The binder restricts which types may be created while the stream is read, using
                // T's assembly as the allowed application assembly.
                bf.Binder = new ThemeFileBinder(typeof(T).Assembly);

                try
                {
                    // Attempt to deserialize the file
                    UsrClassDisplay = bf.Deserialize(stream) as T;
                }
                catch (Exception)
                {
                    return default(T)!;
                }
            }

            return UsrClassDisplay;
        }

        /// <summary>
        /// Resolves each serialized type by name and assembly and throws SerializationException for
        /// any type that cannot be resolved or is not allowed. FileRead turns that exception into a
        /// null result.
        /// </summary>
        private sealed class ThemeFileBinder : SerializationBinder
        {
            private readonly Assembly _allowed;

            public ThemeFileBinder(Assembly allowed) { _allowed = allowed; }

            public override Type? BindToType(string assemblyName, string typeName)
            {
                Type? type = Type.GetType($"{typeName}, {assemblyName}");
                if (type == null || !IsAllowed(type))
                    throw new SerializationException($"Type not permitted: {typeName}");
                return type;
            }

            /// <summary>
            /// Arrays are checked by element type. A generic type passes only if its definition is
            /// List, Dictionary, KeyValuePair, comes from the allowed assembly, or derives from a
            /// generic EqualityComparer, and every type argument passes too. A non-generic type
            /// passes if it is from the allowed assembly, primitive, an enum, or string, decimal,
            /// DateTime, TimeSpan or Guid. For example, Dictionary&lt;string, List&lt;int&gt;&gt;
            /// passes, but List&lt;object&gt; fails.
            /// </summary>
            private bool IsAllowed(Type t)
            {
                if (t.IsArray) return IsAllowed(t.GetElementType()!);
                if (t.IsGenericType)
                {
                    Type def = t.GetGenericTypeDefinition();
                    bool okDef = def == typeof(List<>) || def == typeof(Dictionary<,>) || def == typeof(KeyValuePair<,>)
                        || def.Assembly == _allowed
                        || (t.BaseType != null && t.BaseType.IsGenericType && t.BaseType.GetGenericTypeDefinition() == typeof(EqualityComparer<>));
                    return okDef && t.GetGenericArguments().All(IsAllowed);
                }
                return t.Assembly == _allowed || t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal)
                    || t == typeof(DateTime) || t == typeof(TimeSpan) || t == typeof(Guid);
            }
        }

        /// <summary>
        /// Stops every created theme, waits 200 ms, then stops the link. The messenger field is
        /// left set.
        /// </summary>
        public void ExitControl()
        {
            // Stop all themes
            StopAllTheme(nCurrentStartTheme);
            // Close the serial port
            if (messenger != null)
            {
                Thread.Sleep(200);
                messenger.SafeStop(113);//SELLANOR.EXIT
            }
        }

        /// <summary>
        /// Publishes the product id, config and log folders, and the resolution's video and image
        /// paths into the Main registry key. Nothing is written when settingsManager is null.
        /// </summary>
        private void ProductRegSettings(string pid)
        {
            if(settingsManager != null)
            {
                string resolution = GallaRo.DeviceResolutionMap.GetResolutionByPid(pid);
                string resourceVideo = Path.Combine(GallaRo.AppLocalPaths.ResourceFolder, resolution, "Video");
                string resourceImage = Path.Combine(GallaRo.AppLocalPaths.ResourceFolder, resolution, "Image");

                settingsManager.SetStringValue("Pid", pid);
                settingsManager.SetStringValue("Config", GallaRo.AppLocalPaths.ConfigFolder);
                settingsManager.SetStringValue("Log", GallaRo.AppLocalPaths.LogFolder);
                settingsManager.SetStringValue("VideoPath", resourceVideo);
                settingsManager.SetStringValue("ImagePath", resourceImage);
            }
        }


        /// <summary>
        /// Creates both registry managers on first use, records the working directory, and reads
        /// the start theme, debug mode and total theme count. It then publishes product paths.
        /// </summary>
        private void LoadSettings()
        {
            if (settingsManagerMain == null)
            {
                settingsManagerMain = new GallaRo.GACommonRegSettingsManager($@"Software\{GallaRo.OEMManager.Current.APP_NAME}\{strUSB_pid}_LCD_Display");
            }
            if (settingsManager == null)
            {
                settingsManager = new GallaRo.GACommonRegSettingsManager($@"Software\{GallaRo.OEMManager.Current.APP_NAME}\{strUSB_pid}_LCD_Display\Main");
            }
            if ( settingsManager != null)
            {
                string curDir = Directory.GetCurrentDirectory();
                settingsManager.SetStringValue("WorkDirectory", curDir);
                nCurrentStartTheme = settingsManager.GetDWordValue("LastStartLCDTheme") ?? 1;
                // Only ids 1 to 7 survive a restart. A stored 8 to 11, which the selector can
                // save, is reset to 1 here.
                if(nCurrentStartTheme < 1 || nCurrentStartTheme > 7)//7 is Note  6 is Album 5 is Calendar 4 is Clock 1-3 is data
                {
                    nCurrentStartTheme = 1;
                }
                DebugMode = settingsManager.GetDWordValue("DebugMode") ?? 0;
                nTotalTheme = settingsManager.GetDWordValue("TotalTheme") ?? 7; // Default to 7 if not set
                if (nTotalTheme < 7)
                {
                    nTotalTheme = 7; // Ensure at least 7 themes are available
                }
            }

            // Runs even when settingsManager is null; the method checks for null itself.
            ProductRegSettings(strUSB_pid);
        }



        public void StartMainTheme()
        {
        }

        /// <summary>
        /// Drops queued outgoing items and, if the link is up, sends the OSD-off command.
        /// StopAllTheme calls it after stopping the themes.
        /// </summary>
        private void CleanOSDFrame()
        {
            if (messenger != null)
            {
                // Clear the queue if it has items
                if (messenger.GetQueueCount() > 0) messenger.ClearQueue();
                // Send the OSD state off command
                if (messenger.Status()) messenger.SendOSDState(false);
            }
        }

        /// <summary>
        /// Runs on the UI thread. Calls from another thread are marshalled with a blocking
        /// Dispatcher.Invoke. Every created theme is stopped whichever id is passed, then the
        /// method pauses 200 ms and clears the OSD frame.
        /// </summary>
        private void StopAllTheme(int nLast)
        {
            if (!Dispatcher.CheckAccess())
            {
                // 使用 Dispatcher.Invoke 確保在正確的執行緒上執行
                Dispatcher.Invoke(() => StopAllTheme(nLast));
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
            // This sleep blocks the UI thread for 200 ms before the queue is cleared and OSD-off
            // is sent.
            Thread.Sleep(200);
            CleanOSDFrame();
        }

        /// <summary>
        /// Returns early while the control has no window. Otherwise it hooks the slider track's
        /// thumb and creates the brightness delay timer, and only then marks the brightness UI
        /// ready.
        /// </summary>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // check need to run once only
            if (Window.GetWindow(this) == null)
                return;

            // Get track from BrighntessSlider instance
            Track track = _BrightnessSlider.Template.FindName("PART_Track", _BrightnessSlider) as Track;
            // Register the event handler for the DragCompleted event
            if (track != null)
            {
                // Ending a thumb drag sends the slider value directly through SetBrightness.
                track.Thumb.DragCompleted += Thumb_DragCompleted;
            }

            InitBrightnessTimer();
            // From here on, slider value changes schedule delayed sends; before this,
            // _BrightnessSlider_ValueChanged returns at once.
            _brightnessUiReady = true;
        }

        /// <summary>
        /// Stops both timers and sets them to null, so the next SELLANOR_DemoMode builds new ones
        /// with fresh intervals. A new delegate is enough for RemoveHandler because delegates
        /// compare by target and method.
        /// </summary>
        private void SELLANOR_DemoModeStop()
        {
            themeSwitchTimer?.Stop();
            themeSwitchTimer = null;
            inactivityTimer?.Stop();
            inactivityTimer = null;
            this.RemoveHandler(MouseDownEvent, new RoutedEventHandler(UserActivityHandler));
            Console.WriteLine($"SELLANOR_DemoMode:End...");
        }

        /// <summary>
        /// Creates each timer only when it is null, so intervals stay fixed until
        /// SELLANOR_DemoModeStop. Only the switch timer is started here; the inactivity timer
        /// starts on the first mouse press.
        /// </summary>
        private void SELLANOR_DemoMode(int SwitchPeriodMinutes,int InactivityPeriodMinutes)
        {
            Console.WriteLine($"SELLANOR_DemoMode({SwitchDemoCount},{InactivityPeriodMinutes})");
            if (themeSwitchTimer == null)
            {
                themeSwitchTimer = new DispatcherTimer();
                themeSwitchTimer.Interval = TimeSpan.FromMinutes((double)SwitchPeriodMinutes);
                themeSwitchTimer.Tick += ThemeSwitchTimer_Tick!;
            }
            if (inactivityTimer == null)
            {
                inactivityTimer = new DispatcherTimer();
                inactivityTimer.Interval = TimeSpan.FromMinutes((double)InactivityPeriodMinutes);
                inactivityTimer.Tick += InactivityTimer_Tick!;
            }

            themeSwitchTimer.Start(); // Start theme switcher
            // handledEventsToo is true, so presses already handled by child controls still count
            // as activity.
            this.AddHandler(MouseDownEvent, new RoutedEventHandler(UserActivityHandler), true);
            Console.WriteLine($"SELLANOR_DemoMode:Start...");
        }

        /// <summary>
        /// Advances the theme id cyclically from 1 to themeCount, e.g. 3 becomes 4 and 8 becomes 1.
        /// It then stops every theme and switches without a registry write, so the selector follows
        /// the change but the saved start theme does not.
        /// </summary>
        private void ThemeSwitchTimer_Tick(object sender, EventArgs e)
        {
            nCurrentStartTheme = (nCurrentStartTheme % themeCount) + 1;
            StopAllTheme(nCurrentStartTheme);
            SwitchTheme(nCurrentStartTheme);
            Console.WriteLine($"SELLANOR_DemoMode:ThemeSwitchTimer_Tick({SwitchDemoCount}) : switch Theme({nCurrentStartTheme})");
            SwitchDemoCount++;
        }

        /// <summary>
        /// Acts as a one-shot: it stops itself and resumes theme cycling after the idle period has
        /// passed with no mouse press.
        /// </summary>
        private void InactivityTimer_Tick(object sender, EventArgs e)
        {
            inactivityTimer!.Stop();
            themeSwitchTimer!.Start();
            Console.WriteLine($"SELLANOR_DemoMode:{InactivityPeriodMinutes}分鐘無操作後，重新啟動主題切換定時器");
        }

        /// <summary>
        /// Pauses cycling and restarts the idle countdown. Calling Stop then Start resets the full
        /// interval on each press.
        /// </summary>
        private void UserActivityHandler(object sender, RoutedEventArgs e)
        {
            themeSwitchTimer!.Stop();
            inactivityTimer!.Stop();
            inactivityTimer!.Start();
            Console.WriteLine("SELLANOR_DemoMode:有使用者操作時，暫停主題切換定時器，重新啟動無操作定時器");
        }

        /// <summary>
        /// Stops the demo timers but keeps them, so a later SELLANOR_DemoMode call restarts the
        /// same instances.
        /// </summary>
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            themeSwitchTimer?.Stop();
            inactivityTimer?.Stop();
        }

        /// <summary>
        /// 查詢是否存在某個VID與PID(COM Port)
        /// </summary>
        public static string FindComPortByVidPid(string vid, string pid)
        {
            // 查詢所有 COM 端口
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                "SELECT * FROM Win32_SerialPort"))
            {
                // Enumerates WMI Win32_SerialPort entries and returns the DeviceID, such as
                // "COM3", of the first whose PNP id contains both "VID_" plus vid and "PID_" plus
                // pid. The substring match is case-sensitive. A null result makes startConnect
                // fall back to the HID transport.
                foreach (ManagementObject port in searcher.Get())
                {
                    // 取得COM Port
                    string deviceId = (string)port.GetPropertyValue("DeviceID");

                    // 取得Device ID
                    string pnpDeviceId = (string)port.GetPropertyValue("PNPDeviceID");
                    // 比對Device ID中的VID與PID
                    if (pnpDeviceId.Contains($"VID_{vid}") && pnpDeviceId.Contains($"PID_{pid}"))
                    {
                        return deviceId; // 返回COM Port
                    }
                }
            }

            return null; // 沒有找到設備
        }

        /// <summary>
        /// Compares each DisplayMode Tag's text with tagValue, so "3" matches the integer tag 3.
        /// Setting IsChecked in code raises Checked but not Click, so the theme is not switched
        /// again.
        /// </summary>
        public void SelectDisplayThemeByTag(string tagValue)
        {
            foreach (var child in displayThemePanel.Children)
            {
                // Check if the child is a DisplayMode
                if (child is SELLANOR.Themes.DisplayMode themeRadioButton)
                {
                    // Find the RadioButton with the specified Tag value
                    if (themeRadioButton.Tag.ToString() == tagValue) // Convert tagValue to string
                    {
                        // Set IsChecked to true
                        themeRadioButton.IsChecked = true;
                        break; // Exit the loop after setting IsChecked
                    }
                }
            }
        }

        /// <summary>
        /// Makes nThemeID current, optionally saves it, shows its lazily created theme in
        /// contentControl and starts it. With bUpdateReg true the call comes from a selector click
        /// and saves the id; with false the selector is synced instead and the registry is left
        /// alone. Callers must stop the previous theme first, because this method does not.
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

            switch (nThemeID)
            {
                // Ids 1 to 3 share one DataTheme2 instance; the id passed to StartTheme selects
                // its layout.
                case THEME_ID01:
                    if (DataThemeA == null)
                    {
                        // Once startConnect has run, messenger is non-null, because it builds a
                        // transport on both the COM and HID paths.
                        DataThemeA = new DataTheme2(messenger!, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    }
                    contentControl.Content = DataThemeA;
                    DataThemeA.StartTheme(messenger!, THEME_ID01);
                    break;
                case THEME_ID02:
                    if (DataThemeA == null)
                    {
                        DataThemeA = new DataTheme2(messenger!, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    }
                    contentControl.Content = DataThemeA;
                    DataThemeA.StartTheme(messenger!, THEME_ID02);
                    break;
                case THEME_ID03:
                    if (DataThemeA == null)
                    {
                        DataThemeA = new DataTheme2(messenger!, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    }
                    contentControl.Content = DataThemeA;
                    DataThemeA.StartTheme(messenger!, THEME_ID03);
                    break;
                case THEME_ID04:
                    if (clockValue == null)
                    {
                        clockValue = new ClockTheme(messenger!, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    }
                    contentControl.Content = clockValue;
                    clockValue.StartTheme(messenger!);
                    break;
                case THEME_ID05:
                    if (calendarValue == null)
                    {
                        calendarValue = new CalendarTheme(messenger!, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    }
                    contentControl.Content = calendarValue;
                    calendarValue.StartTheme(messenger!);
                    break;
                case THEME_ID06:
                    if (albumValue == null)
                    {
                        albumValue = new AlbumTheme(messenger!, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    }
                    contentControl.Content = albumValue;
                    albumValue.StartTheme(messenger!);
                    break;
                case THEME_ID07:
                    if (memoValue == null)
                    {
                        memoValue = new MemoTheme(messenger!, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    }
                    contentControl.Content = memoValue;
                    memoValue.StartTheme(messenger!);
                    break;
                case THEME_ID08:
                    if (weatherValue == null)
                    {
                        weatherValue = new WeatherTheme(messenger!, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    }
                    contentControl.Content = weatherValue;
                    weatherValue.StartTheme(messenger!);
                    break;
                case THEME_ID09:
                    if (rssValue == null)
                    {
                        rssValue = new RSSTheme(messenger!, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    }
                    contentControl.Content = rssValue;
                    rssValue.StartTheme(messenger!);
                    break;
                case THEME_ID10:
                    if (controlValue == null)
                    {
                        controlValue = new AdvSetupTheme(messenger!, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    }
                    contentControl.Content = controlValue;
                    controlValue.StartTheme(messenger!);
                    break;
                case THEME_ID11:
                    if (webcamValue == null)
                    {
                        webcamValue = new WebCamTheme(messenger!, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    }
                    contentControl.Content = webcamValue;
                    webcamValue.StartTheme(messenger!);
                    break;
                // Any other id falls back to theme 1 and saves 1. This branch uses settingsManager
                // without a null check.
                default:
                    nCurrentStartTheme = 1; // Reset to first theme if unknown theme ID is requested
                    if (DataThemeA == null)
                    {
                        DataThemeA = new DataTheme2(messenger!, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    }
                    contentControl.Content = DataThemeA;
                    DataThemeA.StartTheme(messenger!, THEME_ID01);
                    settingsManager.SetDWordValue("LastStartLCDTheme", nCurrentStartTheme);
                    break;
            }

            // After each switch on a live link, the resume state, current time stamp and Conn(0)
            // are sent again.
            if (messenger != null)
            {
                if (messenger.Status())
                {
                    messenger.SendPowerState(PowerState.pw_resume);
                    messenger.SendTimeStamp();
                    messenger.SendConn(0);
                }
            }
        }

        //Themes Option-Display Selector - preview
        private void ThemeOptions_Border_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Tag holds the theme id. A sender that is not a RadioButtonLCDFrame gives null, and
            // the ! operator then leads to a NullReferenceException.
            int nThemeID = Convert.ToInt32((sender as SELLANOR.Themes.RadioButtonLCDFrame)!.Tag);

            // Stop the previous theme's operation

            StopAllTheme(nCurrentStartTheme);
            // Passing true saves the clicked id as the start theme and skips re-checking the
            // selector, since the click has already checked it.
            SwitchTheme(nThemeID, true);
        }

        /// <summary>
        /// Click handler that AddDisplayMode attaches to each generated selector button. It stops
        /// every theme, then switches to the button's tagged id and saves it.
        /// </summary>
        private void RadioButtonLCDFrame_Click(object sender, RoutedEventArgs e)
        {
            var rb = sender as SELLANOR.Themes.DisplayMode;
            int nThemeID = Convert.ToInt32(rb!.Tag);

            // Stop the previous theme's operation

            StopAllTheme(nCurrentStartTheme);

            SwitchTheme(nThemeID, true);
        }

        /// <summary>
        /// Geometry overload: also sets a 36-point font loaded from the app's packed Poppins Medium
        /// resource. It attaches the same click handler and appends the button to the selector
        /// panel.
        /// </summary>
        private void AddDisplayMode(int tag, string note, Geometry svgDataIcon)
        {
            var newItem = new SELLANOR.Themes.DisplayMode
            {
                Note = note,
                SVGDataIcon = svgDataIcon,
                EfTy = 0, //0~4
                StrokeThickness1 = 0.1,
                Margin = new Thickness(0, 0, 10, 0), // 右邊有一個)
                Tag = tag
            };
            newItem.FontSize = 36;
            // 設定 FontFamily 為本機端字型
            // 使用 pack URI 加 FontFamily 的方式
            newItem.FontFamily = new System.Windows.Media.FontFamily("pack://application:,,,/Fonts/Poppins/#Poppins Medium");

            // 綁定 Click 事件的Handler
            newItem.Click += RadioButtonLCDFrame_Click;

            // 添加到StackPanel
            displayThemePanel.Children.Add(newItem);
        }
        /// <summary>
        /// Resource-key overload: looks the icon geometry up in application resources, where
        /// FindResource throws if the key is missing. It does not set the font that the Geometry
        /// overload sets.
        /// </summary>
        private void AddDisplayMode(int tag, string note, string strSvgDataIcon)
        {
            var newItem = new SELLANOR.Themes.DisplayMode
            {
                Note = note,
                SVGDataIcon = Application.Current.FindResource(strSvgDataIcon) as Geometry,
                EfTy = 0, //0~4
                StrokeThickness1 = 0.1,
                Margin = new Thickness(0, 0, 10, 0), // 右邊有一個)
                Tag = tag
            };
            // 綁定 Click 事件的Handler
            newItem.Click += RadioButtonLCDFrame_Click;

            // 添加到StackPanel
            displayThemePanel.Children.Add(newItem);
        }

        // 刪除顯示模式的方法
        private void RemoveDisplayMode(int tag)
        {
            // Removes only the first DisplayMode whose Tag converts to the given id. Other
            // children of the panel are left alone.
            var itemToRemove = displayThemePanel.Children.OfType<SELLANOR.Themes.DisplayMode>()
                                .FirstOrDefault(dm => Convert.ToInt32(dm.Tag) == tag);
            if (itemToRemove != null)
            {
                displayThemePanel.Children.Remove(itemToRemove);
            }
        }

        // 清除所有顯示模式的方法
        private void ClearDisplayModes()
        {
            // ToList takes a snapshot first, because removing items while enumerating Children
            // directly would invalidate the enumerator.
            foreach (var child in displayThemePanel.Children.OfType<SELLANOR.Themes.DisplayMode>().ToList())
            {
                displayThemePanel.Children.Remove(child);
            }
        }

        /// <summary>
        /// Rebuilds the selector in id order, adding entry n only while nTotalTheme is greater than
        /// n-1; for example, 9 gives ids 1 to 9. A missing localization key gives a null caption,
        /// because the resource indexer returns null.
        /// </summary>
        public void LoadDisplayTheme()
        {
            ClearDisplayModes();
            var languageResource = Application.Current.Resources;
            string GetLocalizedString(string key) => languageResource[key] as string;
            if (nTotalTheme > 0)
            {
                AddDisplayMode(
                    THEME_ID01, GetLocalizedString("StrLcdOneBlock"),
                    "SVG-Block_1");
            }
            if (nTotalTheme > 1)
            {
                AddDisplayMode(
                    THEME_ID02, GetLocalizedString("StrLcdTwoBlock"),
                    "SVG-Block_2");
            }
            if (nTotalTheme > 2)
            {
                AddDisplayMode(
                    THEME_ID03, GetLocalizedString("StrLcdThreeBlock"),
                    "SVG-Block_3");
            }
            if (nTotalTheme > 3)
            {
                AddDisplayMode(
                    THEME_ID04, GetLocalizedString("StrLcdClock"),
                    "SVG-Clock");
            }
            if (nTotalTheme > 4)
            {
                AddDisplayMode(
                    THEME_ID05, GetLocalizedString("StrLcdCalendar"),
                    "SVG-Calendar");
            }
            if (nTotalTheme > 5)
            {
                AddDisplayMode(
                    THEME_ID06, GetLocalizedString("StrLcdGallery"),
                    "SVG-Image");
            }
            if (nTotalTheme > 6)
            {
                AddDisplayMode(
                    THEME_ID07, GetLocalizedString("StrLcdNote"),
                    "SVG-Note");
            }
            // Weather and RSS reuse the Note icon and use fixed English captions instead of
            // localized strings.
            if (nTotalTheme > 7)
            {
                AddDisplayMode(
                    THEME_ID08, "Weather",
                    "SVG-Note");
            }
            if (nTotalTheme > 8)
            {
                AddDisplayMode(
                    THEME_ID09, "RSS",
                    "SVG-Note");
            }
            if (nTotalTheme > 9)
            {
                AddDisplayMode(
                    THEME_ID10, "Advanced",
                    "SVG-Gear");
            }
            if (nTotalTheme > 10)
            {
                AddDisplayMode(
                    THEME_ID11, "WebCam",
                    "SVG-Lens");  
            }
        }

        //第一次開啟
        public void LoadFirst()
        {
            // Settings must load first because they supply the start theme and the theme count.
            // The selector is built before SwitchTheme tries to check a button by tag. Connecting
            // comes before theme creation so each theme receives the messenger.
            LoadSettings();
            LoadDisplayTheme();//Total
            startConnect();

            // Pre-creates the start theme's instance. After the clamp in LoadSettings, only ids 1
            // to 7 can reach this switch, and SwitchTheme would create the instance anyway.
            switch (nCurrentStartTheme)
            {
                case THEME_ID01:
                    if (DataThemeA == null)
                    {
                        DataThemeA = new DataTheme2(messenger!, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    }
                    break;
                case THEME_ID02:
                    if (DataThemeA == null)
                    {
                        DataThemeA = new DataTheme2(messenger!, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    }
                    break;
                case THEME_ID03:
                    if (DataThemeA == null)
                    {
                        DataThemeA = new DataTheme2(messenger!, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    }
                    break;
                case THEME_ID04:
                    if (clockValue == null)
                    {
                        clockValue = new ClockTheme(messenger!, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    }
                    break;
                case THEME_ID05:
                    if (calendarValue == null)
                    {
                        calendarValue = new CalendarTheme(messenger!, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    }
                    break;
                case THEME_ID06:
                    if (albumValue == null)
                    {
                        albumValue = new AlbumTheme(messenger!, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    }
                    break;
                case THEME_ID07:
                    if (memoValue == null)
                    {
                        memoValue = new MemoTheme(messenger!, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    }
                    break;
                case THEME_ID08:
                    if (weatherValue == null)
                    {
                        weatherValue = new WeatherTheme(messenger!, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    }
                    break;
                case THEME_ID09:
                    if (rssValue == null)
                    {
                        rssValue = new RSSTheme(messenger!, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    }
                    break;
                case THEME_ID10:
                    if (controlValue == null)
                    {
                        controlValue = new AdvSetupTheme(messenger!, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    }
                    break;
                case THEME_ID11:
                    if (webcamValue == null)
                    {
                        webcamValue = new WebCamTheme(messenger!, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    }
                    break;
                default:
                    nCurrentStartTheme = 1; // Reset to first theme if unknown theme ID is requested
                    if (DataThemeA == null)
                    {
                        DataThemeA = new DataTheme2(messenger!, nCurrentDeviceType, nCurrentDeviceMode, strUSB_pid);
                    }
                    settingsManager.SetDWordValue("LastStartLCDTheme", nCurrentStartTheme);
                    break;
            }
            
            // The flag is cleared before the first switch is made.
            bFirstRun = false;
            // Passing false checks the matching selector button and leaves the saved start theme
            // unchanged.
            SwitchTheme(nCurrentStartTheme,false);
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Sends the exit stop only if the link is running. The messenger is then disposed if it
        /// implements IDisposable, errors are logged, and the finally block sets it to null.
        /// </summary>
        private void destroyConnect()
        {

            if (messenger == null)
                return;

            try
            {
                if (messenger.Status())
                {
                    messenger.SafeStop(113);//SELLANOR.EXIT
                }
                //close only
                (messenger as IDisposable)?.Dispose();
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


        /// <summary>
        /// With no COM port given, it searches for one by vid and pid. A match uses a
        /// SerialTransport at 115200; otherwise a HidTransport is built from the parsed integer ids
        /// with a 1025 size argument. New messengers send power resume, time stamp, Conn(0) and
        /// TimerOut(0), and return true only if the link is running.
        /// </summary>
        private bool startConnect(string strCOM = null)
        {
            // Check whether it is a serial port or a HID interface
            if (strCOM == null)
                strCOM = FindComPortByVidPid(strUSB_vid, strUSB_pid);


            if (strCOM != null)
            {
                if (messenger == null)
                {
                    // Subscribes only when a messenger is created. Later calls reuse it, so the
                    // handler is attached once per messenger.
                    messenger = new DalsaVio.SerialMessenger(new SerialTransport(strCOM, 115200), 1024);//115200 //921600 
                    messenger.DataReceived += Messenger_DataReceived;
                    messenger.Start();
                    if (messenger.Status())
                    {
                        messenger.SendPowerState(PowerState.pw_resume);
                        messenger.SendTimeStamp();
                        messenger.SendConn(0);
                        messenger.SendTimerOut(0);
                        return true;
                    }
                }
                else
                {
                    // An existing messenger is restarted on whatever transport it was built with,
                    // whether or not a COM port was found this time. A stopped link is started
                    // again, and a running link is stopped with the exit code and then restarted.
                    if (!messenger.Status())
                    {
                        messenger.Start();
                        if (messenger.Status())
                        {
                            messenger.SendPowerState(PowerState.pw_resume);
                            messenger.SendTimeStamp();
                            messenger.SendConn(0);
                            return true;
                        }
                    }
                    else
                    {
                        // ← 先把舊連線收掉
                        messenger.SafeStop(113); // EXIT
                        messenger.Start();
                        if (messenger.Status())
                        {
                            messenger.SendPowerState(PowerState.pw_resume);
                            messenger.SendTimeStamp();
                            messenger.SendConn(0);
                            return true;
                        }
                        return true;//never false
                    }
                }
            }
            else
            {
                // HID path for when no matching serial port exists. The two branches below it
                // mirror the serial branches step for step.
                if (messenger == null)
                {
                    messenger = new DalsaVio.SerialMessenger(new HidTransport(hexUSB_vid, hexUSB_pid, 1025), 1024);
                    messenger.DataReceived += Messenger_DataReceived;
                    messenger.Start();
                    if (messenger.Status())
                    {
                        messenger.SendPowerState(PowerState.pw_resume);
                        messenger.SendTimeStamp();
                        messenger.SendConn(0);
                        messenger.SendTimerOut(0);
                        return true;
                    }
                }
                else
                {
                    if (!messenger.Status())
                    {
                        messenger.Start();
                        if (messenger.Status())
                        {
                            messenger.SendPowerState(PowerState.pw_resume);
                            messenger.SendTimeStamp();
                            messenger.SendConn(0);
                            return true;
                        }
                    }
                    else
                    {
                        // ← 先把舊連線收掉
                        messenger.SafeStop(113); // EXIT

                        messenger.Start();
                        if (messenger.Status())
                        {
                            messenger.SendPowerState(PowerState.pw_resume);
                            messenger.SendTimeStamp();
                            messenger.SendConn(0);
                            return true;
                        }
                        return true;//never false
                    }
                }
            }
            // Reached only when a start attempt leaves the link down, from a new messenger or a
            // restart of a stopped one.
            return false;
        }

        /// <summary>
        /// Scans brace depth and returns the text from the first '{' at depth zero through its
        /// matching '}', or null if no balanced object closes. Braces inside JSON strings are
        /// counted too. For example, "x{"a":{"b":1}}junk" gives {"a":{"b":1}}. A '}' before any '{'
        /// drives depth negative, and no object is found after that.
        /// </summary>
        private static string ExtractFirstJsonObject(string input)
        {
            int depth = 0, start = -1;
            for (int i = 0; i < input.Length; i++)
            {
                if (input[i] == '{') { if (depth == 0) start = i; depth++; }
                else if (input[i] == '}')
                {
                    depth--;
                    if (depth == 0 && start >= 0)
                        return input.Substring(start, i - start + 1);
                }
            }
            return null;
        }

        /// <summary>
        /// Runs on whatever thread the messenger raises it. It first forwards synchronously to the
        /// created data, clock, calendar, album, memo, webcam, weather and RSS themes. The
        /// control's own handling is then queued with BeginInvoke, so the messenger is not blocked
        /// by UI work.
        /// </summary>
        private void Messenger_DataReceived(int returncode, long nQueueSN, string ReceivedMessage)
        {
            // Console logging of every message only when DebugMode is exactly 0xFF00.
            if (DebugMode == 0xFF00)
                Console.WriteLine($"SELLANOR: Messenger_DataReceived returncode {returncode} nQueueSN {nQueueSN} ReceivedMessage {ReceivedMessage}");
            if(DataThemeA != null)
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
            //不直接操作UI -> Dispatcher.BeginInvoke
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Runs later on the UI thread; by then later messages may already have been
                // forwarded to the themes.
                switch (returncode)
                {
                    case 100: // device connected
                        nTryCount = 0; bDeviceConnected = true;
                        break;
                    case 101: // device disconnected
                        bDeviceConnected = false;
                        break;

                    // Each 102, 103 or 104 increments the counter. From the 37th one on, the link
                    // is stopped with code 101, and since nothing here resets the counter, each
                    // further one stops it again.
                    case 102:
                    case 103:
                    case 104:
                        ++nTryCount;
                        if (nTryCount > 36)
                        {
                            if (messenger != null)
                            {
                                messenger.SafeStop(101);
                            }
                        }
                        break;

                    // A firmware reply also proves the link works, so it clears the retry counter.
                    case 201: // firmware info
                        nTryCount = 0;

                        // Only replies containing "version" are parsed. The first complete JSON
                        // object is cut out, which drops any trailing separator bytes.
                        if (ReceivedMessage.Contains("version"))
                        {
                            Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: Firmware:{strUSB_pid} : {ReceivedMessage}");
                            // 解析字串內容
                            // 先濾掉尾端的 0x00 分隔當成 data 的來源
                            var jsonText = ExtractFirstJsonObject(ReceivedMessage);

                            // 3. 反序列化：把 (strData 2) 轉成你的 model
                            var myFwData = jsonText != null
                                ? Newtonsoft.Json.JsonConvert.DeserializeObject<MyFWInfoData>(jsonText)
                                : null;

                            // Malformed JSON makes DeserializeObject throw, and nothing in this
                            // lambda catches it.
                            if (myFwData!=null)
                            {
                                int brightness = myFwData.Brightness;
                                int rotation = myFwData.Degree;
                                int mode = myFwData.Mode;
                                int osdStats = myFwData.OsdState;
                                var os = myFwData.OS;
                                int pid = myFwData.ProductId;
                                int space = myFwData.Space;
                                int logo = myFwData.Logo;
                                int timeout = myFwData.Timeout;


                                // A value of -1 skips the registry write. The space figure is
                                // stored as received.
                                if (space != -1)
                                {
                                    float nHD_Space = space / 1024F;//k to M
                                    settingsManager.SetDWordValue("HD Space", space);
                                }

                                // Updating the slider raises ValueChanged when the value differs.
                                // Once the UI is ready, that schedules a delayed send, so a
                                // reported 60 with nothing applied yet is sent back to the device
                                // about 200 ms later.
                                if (brightness != -1)
                                {
                                    int nBrightness = brightness;
                                    settingsManager.SetDWordValue("Brightness", nBrightness);
                                    _BrightnessSlider.Value = nBrightness;
                                    _BrightnessValue.Text = nBrightness.ToString() + "%";
                                    BrightnessSliderValue = nBrightness;
                                }

                                if (logo != -1)
                                {
                                    settingsManager.SetDWordValue("Logo", logo);
                                }
                                // Set even when logo is -1, in which case neither radio case
                                // matches. Checking a radio raises
                                // StartupScreen_RadioButton_Checked, which sends the logo choice
                                // back to the device.
                                StartupScreenMode = logo;
                                switch (StartupScreenMode)
                                {
                                    case 1:
                                        if (StartupScreen_Default.IsChecked == false)
                                        {
                                            StartupScreen_Default.IsChecked = true;
                                        }
                                        break;
                                    case 2:
                                        if (StartupScreen_Custom.IsChecked == false)
                                        {
                                            StartupScreen_Custom.IsChecked = true;

                                        }
                                        break;
                                }

                                if (timeout != -1)
                                {
                                    int nStartupTimeOut = timeout;
                                    settingsManager.SetDWordValue("Timeout", nStartupTimeOut);
                                }

                                // 90 and 270 check their radio buttons, and 0 and 180 leave the
                                // radios alone. Any other angle checks the 90 button and sets
                                // RotateDirValue to 0. For 45, the Checked handler first sends 90
                                // degrees and sets 90, then this branch overwrites it with 0.
                                RotateDirValue = rotation;
                                switch (rotation)
                                {
                                    case 90:
                                        if (radioDegree2.IsChecked == false)
                                            radioDegree2.IsChecked = true; break;
                                    case 270:
                                        if (radioDegree4.IsChecked == false)
                                            radioDegree4.IsChecked = true; break;
                                    case 0:
                                        break;
                                    case 180:
                                        break;
                                    default:
                                        if (radioDegree2.IsChecked == false)
                                        {
                                            radioDegree2.IsChecked = true;
                                        }
                                        RotateDirValue = 0;
                                        break;
                                }

                                // Pushes the slider value and the rotation to the themes as
                                // pseudo-codes 1000 and 2000.
                                SetBrightnessRotate();

                                // The raw reported angle is saved, even when it is not 0, 90, 180
                                // or 270.
                                settingsManager.SetDWordValue("Degree", rotation);
                                settingsManager.SetDWordValue("Mode", mode);
                                ModeSetting = mode;
                                // For example, mode 0x32 gives position 2, which checks
                                // HWTimePosB; a result of 4 or more matches no radio button.
                                HWTimePOS = mode & 0xF; // 0000 0011 1010  OS=0(AP), Mode=0011, POS=1010
                                Console.WriteLine($"SELLANOR: Messenger_DataReceived() :Mode:{ModeSetting} , TimePOS: {HWTimePOS}");

                                // Checking a position radio raises HWTime_RadioButton_Checked,
                                // which sends preset and mode commands back to the device. The
                                // IsChecked guards keep that to actual changes.
                                switch (HWTimePOS)
                                {
                                    case 0: if (HWTimePosOFF.IsChecked == false)
                                            HWTimePosOFF.IsChecked = true; break;
                                    case 1:
                                        if (HWTimePosA.IsChecked == false)
                                            HWTimePosA.IsChecked = true;
                                        break;
                                    case 2:
                                        if (HWTimePosB.IsChecked == false)
                                            HWTimePosB.IsChecked = true; break;
                                    case 3:
                                        if (HWTimePosC.IsChecked == false)
                                            HWTimePosC.IsChecked = true;
                                        break;
                                }

                                // LCD Section
                                string nSN = myFwData.SN ?? "Unknown";
                                // A missing serial number is stored and shown as "Unknown".
                                settingsManager.SetStringValue("SN", nSN);

                                if (myFwData.Version != null)
                                {
                                    var nAPVersion = myFwData.Version.App ?? "Unknown";
                                    var nFWVersion = myFwData.Version.Firmware ?? "Unknown";
                                    var nHWVersion = myFwData.Version.Hardware ?? "Unknown";

                                    strFWVersion_AP = nAPVersion.TrimStart('V');
                                    settingsManager.SetStringValue("AP Version", nAPVersion);
                                    settingsManager.SetStringValue("F/W Version", nFWVersion);
                                    settingsManager.SetStringValue("H/W Version", nHWVersion);
                                    APVerText.Text = nAPVersion;
                                    FWVerText.Text = nFWVersion;
                                    HWVerText.Text = nHWVersion;
                                    SNText.Text = nSN;
                                    if (messenger != null && messenger.Status())
                                    {
                                        // The messenger uses the older protocol whenever
                                        // GallaRo.GACommanFun.IsVersionBefore reports that the AP
                                        // version precedes V1.0.10. The flag is set only while the
                                        // link is running.
                                        if (GallaRo.GACommanFun.IsVersionBefore(nAPVersion, "V1.0.10"))
                                        {
                                            messenger.bUseOldProtocol = true;
                                        }
                                        else
                                        {
                                            messenger.bUseOldProtocol = false;
                                        }
                                    }
                                }
                                var nAttribute = myFwData.Attribute ?? "Unknown";
                            }
                        }
                        break;

                    // Turns real-time display mode off and back on, with a 100 ms pause that
                    // blocks the UI thread between the two sends.
                    case 1102:
                        if (messenger != null && messenger.Status())
                        {
                            lCurrentQueueSN = messenger.RealTimeDisplayMode(false);
                            Thread.Sleep(100);
                            lCurrentQueueSN = messenger.RealTimeDisplayMode(true);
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
        /// i = 1 _Brightness, 2 _Rotation, 3 _WaitingBox
        /// </summary>
        public void Open_Brightness_Rotation_Waiting(int i = 1)
        {
            // i picks the overlay panel: 1 brightness (with keyboard focus on the slider), 2
            // rotation, 3 waiting, 5 advanced, 6 video cropping. Value 4 hides the overlay and the
            // waiting box, and any other value shows the overlay with every panel hidden.
            ViewWindow.Visibility = Visibility.Visible;
            _Brightness.Visibility = (i == 1) ? Visibility.Visible : Visibility.Hidden;
            _Rotation.Visibility = (i == 2) ? Visibility.Visible : Visibility.Hidden;
            _WaitingBox.Visibility = (i == 3) ? Visibility.Visible : Visibility.Hidden;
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
            _Advance.Visibility = (i == 5) ? Visibility.Visible : Visibility.Hidden;
            VideoCropping.Visibility = (i == 6) ? Visibility.Visible : Visibility.Hidden;
        }

        /// <summary>
        /// Collapses the overlay, then pushes the current brightness and rotation to every created
        /// theme.
        /// </summary>
        public void Close_Brightness_Rotation()
        {
            ViewWindow.Visibility = Visibility.Collapsed;

            SetBrightnessRotate();
        }

        private void _BrightnessSlider_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            // Sends the slider value at once through SetBrightness, bypassing the delayed-send
            // path.
            SetBrightness();
        }


        /// <summary>
        /// Reads the slider and feeds each created theme two pseudo-messages through its
        /// Messenger_DataReceived. Code 1000 carries brightness and 2000 carries rotation, both
        /// with queue number 0.
        /// </summary>
        public void SetBrightnessRotate()
        {
            BrightnessSliderValue = (int)_BrightnessSlider.Value;
                if (DataThemeA != null)
                {
                    DataThemeA.Messenger_DataReceived(1000, 0L, BrightnessSliderValue.ToString());//DataTheme2.cs
                    DataThemeA.Messenger_DataReceived(2000, 0L, RotateDirValue.ToString());//DataTheme2.cs
                }
                if (clockValue != null)
                {
                    clockValue.Messenger_DataReceived(1000, 0L, BrightnessSliderValue.ToString());//ClockTheme.cs
                    clockValue.Messenger_DataReceived(2000, 0L, RotateDirValue.ToString());//ClockTheme.cs
                }
                if (calendarValue != null)
                {
                    calendarValue.Messenger_DataReceived(1000, 0L, BrightnessSliderValue.ToString());//CalendarTheme.cs
                    calendarValue.Messenger_DataReceived(2000, 0L, RotateDirValue.ToString());//CalendarTheme.cs
                }
                if (albumValue != null)
                {
                    albumValue.Messenger_DataReceived(1000, 0L, BrightnessSliderValue.ToString());
                    albumValue.Messenger_DataReceived(2000, 0L, RotateDirValue.ToString());
                }
                if (memoValue != null)
                {
                    memoValue.Messenger_DataReceived(1000, 0L, BrightnessSliderValue.ToString());
                    memoValue.Messenger_DataReceived(2000, 0L, RotateDirValue.ToString());
                }
                if (webcamValue != null)
                {
                    webcamValue.Messenger_DataReceived(1000, 0L, BrightnessSliderValue.ToString());
                    webcamValue.Messenger_DataReceived(2000, 0L, RotateDirValue.ToString());
                }
                if (weatherValue != null)
                {
                    weatherValue.Messenger_DataReceived(1000, 0L, BrightnessSliderValue.ToString());
                    weatherValue.Messenger_DataReceived(2000, 0L, RotateDirValue.ToString());
                }
                if (rssValue != null)
                {
                    rssValue.Messenger_DataReceived(1000, 0L, BrightnessSliderValue.ToString());
                    rssValue.Messenger_DataReceived(2000, 0L, RotateDirValue.ToString());
                }
        }

        /// <summary>
        /// Clicking the overlay background closes the panel and re-sends brightness and rotation to
        /// the themes.
        /// </summary>
        private void ViewWindow_MouseDownBrightness_Rotation(object sender, MouseButtonEventArgs e)
        {
            Close_Brightness_Rotation();
        }

        /// <summary>
        /// Updates the slider and label. The slider change raises ValueChanged, which schedules a
        /// device send once the brightness UI is ready.
        /// </summary>
        public void SetValue_Brightness(double i)
        {
            _BrightnessSlider.Value = i;
            _BrightnessValue.Text = i.ToString() + "%";
        }

        public void SetValue_Rotation(int i)
        {
            // i is 1-based: 2 picks the second child of StackPanel_Rotation. A child that is not a
            // RadioButton gives null and then a NullReferenceException, and an index past the end
            // throws.
            var x = StackPanel_Rotation.Children[i - 1] as RadioButton;
            x.IsChecked = true;
        }

        private void Border_MouseDownSetBrightness(object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Only radioDegree2 and radioDegree4 send a direction and update RotateDirValue. Nothing
        /// is sent while the link is down, but the radio stays checked.
        /// </summary>
        private void Rotation_RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            var rb = sender as RadioButton;
            if (rb == null)
            {
                return;
            }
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

        #region 亮度控制採用延遲發送機制 Brightness Timer v101.0d2

        /// <summary>
        /// 200 ms one-shot debounce: the tick stops the timer, then applies the last pending value.
        /// </summary>
        private void InitBrightnessTimer()
        {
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
        /// Each change outside a drag restarts the 200 ms timer. For example, arrow keys stepping
        /// 50, 51, 52 in quick succession send only 52, 200 ms after the last step.
        /// </summary>
        private void _BrightnessSlider_ValueChanged(
            object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The timer does not exist until the control has loaded, so this guard prevents a null
            // access.
            if (!_brightnessUiReady) return;//UI Timer初始化完成後才生效

            int newVal = (int)e.NewValue;

            // 畫面即時更新 (不發送)
            _BrightnessValue.Text = $"{newVal} %";

            _pendingBrightness = newVal;

            // 拖曳中 → 只 reset timer 不發送
            if (!_isDraggingBrightness)
            {
                _brightnessApplyTimer.Stop();
                _brightnessApplyTimer.Start();
            }
        }

        /// <summary>
        /// Any left press on the slider, including a click on the track, counts as dragging and
        /// cancels a scheduled send.
        /// </summary>
        private void _BrightnessSlider_PreviewMouseLeftButtonDown(
            object sender, MouseButtonEventArgs e)
        {
            _isDraggingBrightness = true;
            _brightnessApplyTimer.Stop(); // 拖曳中完全不發送
        }

        /// <summary>
        /// Applies the last value seen during the press at once, instead of waiting for the timer.
        /// </summary>
        private void _BrightnessSlider_PreviewMouseLeftButtonUp(
            object sender, MouseButtonEventArgs e)
        {
            _isDraggingBrightness = false;

            // 放開滑鼠 → 立即發送最終亮度
            ApplyBrightness(_pendingBrightness);
        }

        /// <summary>
        /// Skips negative values and repeats of the last applied value. The value is recorded
        /// before sending, so a 70 applied while the link is down is marked applied and a later 70
        /// is not sent.
        /// </summary>
        private void ApplyBrightness(int value)
        {
            if (value < 0) return;

            // 值未改變 → 不送
            if (value == _lastAppliedBrightness)
                return;

            _lastAppliedBrightness = value;

            SetLcdBrightness(value);
        }

        private void _BrightnessSlider_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // 箭頭鍵放開後會重新啟動 timer → 自動套用
        }

        /// <summary>
        /// Sends only on a running link and then shows the value as "N%". Nothing here retries a
        /// send that was skipped.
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

        #endregion

        /// <summary>
        /// Thumb drag end sends the slider value directly. It neither checks nor updates
        /// _lastAppliedBrightness.
        /// </summary>
        private void Thumb_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            SetBrightness();
        }

        /// <summary>
        /// Reads the slider, truncating to an integer, and sends it immediately when the link is
        /// running.
        /// </summary>
        private void SetBrightness()
        {
            int setValue = (int)_BrightnessSlider.Value;
            if (messenger != null)
            {
                if (messenger.Status())
                {
                    lCurrentQueueSN = messenger.SendBrightness(setValue);
                    _BrightnessValue.Text = setValue.ToString() + "%";
                }
            }
        }

        /// <summary>
        /// 0xFF means "use the current HWTimePOS". A nonzero position sends preset 0 first, then
        /// the position; zero sends only preset 0. For example, 0xFF with HWTimePOS 2 sends 0 then
        /// 2. Neither send checks the link status.
        /// </summary>
        public void ResetClockPosition(int TimePOS)
        {
            if (TimePOS == 0xFF)
                TimePOS = HWTimePOS;//只是為了傳入 ModeSetting & 0XFFF0 | HWTimePOS; 參數而已
            if(TimePOS!=0x00)//當POS指定時鐘位置時，要先清空微秒時鐘位置，然後再設定時鐘位置
                lCurrentQueueSN = messenger!.SendPresetThemeId(0);//0x01E2
            lCurrentQueueSN = messenger!.SendPresetThemeId(TimePOS);//0x01E0
            Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: AtlasLCD: ResetClockPosition {TimePOS}");
        }

        /// <summary>
        /// Positions 1 to 3 send preset 0, then the position, then a mode word. OFF sends preset 0
        /// and the mode word. HWTimePOS changes only when the link is running.
        /// </summary>
        private void HWTime_RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            ushort value = 0x0000;
            var rb = sender as RadioButton;
            if (rb == null)
            {
                return;
            }
            if (messenger != null)
            {
                if (messenger.Status())
                {
                    if (rb == HWTimePosA)
                    {
                        HWTimePOS = 1;
                        // Keeps the firmware-reported upper bits and replaces the low nibble. For
                        // example, ModeSetting 0x3A with position 1 gives 0x31. ModeSetting itself
                        // is not updated, so later changes start from the same upper bits.
                        value = (ushort)((ModeSetting & 0XFFF0) | HWTimePOS);//0x01E0
                        lCurrentQueueSN = messenger.SendPresetThemeId(0);//0x01E2
                        lCurrentQueueSN = messenger.SendPresetThemeId(HWTimePOS);//0x01E0
                        lCurrentQueueSN = messenger.SendMode(value);//0x01E1
                    }
                    else if (rb == HWTimePosB)
                    {
                        HWTimePOS = 2;
                        value = (ushort)((ModeSetting & 0XFFF0) | HWTimePOS);
                        lCurrentQueueSN = messenger.SendPresetThemeId(0);//0x01E2
                        lCurrentQueueSN = messenger.SendPresetThemeId(HWTimePOS);
                        lCurrentQueueSN = messenger.SendMode(value);
                    }
                    else if (rb == HWTimePosC)
                    {
                        HWTimePOS = 3;
                        value = (ushort)((ModeSetting & 0XFFF0) | HWTimePOS);
                        lCurrentQueueSN = messenger.SendPresetThemeId(0);//0x01E2
                        lCurrentQueueSN = messenger.SendPresetThemeId(HWTimePOS);
                        lCurrentQueueSN = messenger.SendMode(value);
                    }
                    else if (rb == HWTimePosOFF)
                    {
                        HWTimePOS = 0;
                        value = (ushort)((ModeSetting & 0XFFF0) | HWTimePOS);
                        lCurrentQueueSN = messenger.SendPresetThemeId(HWTimePOS);
                        lCurrentQueueSN = messenger.SendMode(value);
                    }
                }
            }
        }

        /// <summary>
        /// 1 selects the default logo and 2 the custom one. The choice is sent and stored only
        /// while the link is running.
        /// </summary>
        private void StartupScreen_RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            var rb = sender as RadioButton;
            if (rb == null)
            {
                return;
            }
            if (messenger != null)
            {
                if (messenger.Status())
                {
                    if (rb == StartupScreen_Default)
                    {
                        StartupScreenMode = 1;
                        lCurrentQueueSN = messenger.SendStartupLogo(StartupScreenMode);//0x03E9
                    }
                    else if (rb == StartupScreen_Custom)
                    {
                        StartupScreenMode = 2;
                        lCurrentQueueSN = messenger.SendStartupLogo(StartupScreenMode);//0x03E9
                    }
                }
            }
        }

        /// <summary>
        /// Checking the OFF radio first raises HWTime_RadioButton_Checked if it was not already
        /// checked, so preset 0 and a mode word go out before the reboot command.
        /// </summary>
        private void Border_MouseDownSetReboot(object sender, MouseButtonEventArgs e)
        {
            if (messenger != null)
            {
                if (messenger.Status())
                {
                    HWTimePOS = 0;
                    HWTimePosOFF.IsChecked = true;
                    lCurrentQueueSN = messenger.SendReboot(true);//0x012D
                }
            }
        }

        /// <summary>
        /// Works only on a running link. It deletes the theme registry subkeys before their parent
        /// key, deletes the theme file, and checks OFF, which can send clock commands. It then
        /// sends recovery and switches to theme 1, saving that id.
        /// </summary>
        private void Button_SetLoadDefault(object sender, RoutedEventArgs e)
        {
            if (messenger != null)
            {
                if (messenger.Status())
                {
                    if (settingsManagerMain != null)
                    {
                        settingsManagerMain.DeleteRegistryKey($@"Software\{GallaRo.OEMManager.Current.APP_NAME}\{strUSB_pid}_LCD_Display\AlbumTheme");
                        settingsManagerMain.DeleteRegistryKey($@"Software\{GallaRo.OEMManager.Current.APP_NAME}\{strUSB_pid}_LCD_Display\CalendarTheme");
                        settingsManagerMain.DeleteRegistryKey($@"Software\{GallaRo.OEMManager.Current.APP_NAME}\{strUSB_pid}_LCD_Display\ClockTheme");
                        settingsManagerMain.DeleteRegistryKey($@"Software\{GallaRo.OEMManager.Current.APP_NAME}\{strUSB_pid}_LCD_Display\MemoTheme");
                        settingsManagerMain.DeleteRegistryKey($@"Software\{GallaRo.OEMManager.Current.APP_NAME}\{strUSB_pid}_LCD_Display\Main");
                        settingsManagerMain.DeleteRegistryKey($@"Software\{GallaRo.OEMManager.Current.APP_NAME}\{strUSB_pid}_LCD_Display");
                    }
                    string filePath = Path.Combine(GallaRo.AppLocalPaths.ConfigFolder, $"{strUSB_pid}_DataTheme.zus");
                    if (File.Exists(filePath))
                    {
                        File.Delete(filePath);
                    }
                    HWTimePOS = 0;
                    HWTimePosOFF.IsChecked = true;
                    lCurrentQueueSN = messenger.SendRecovery();
                    nCurrentStartTheme = 1;//ID1
                    SwitchTheme(nCurrentStartTheme, true);
                }
            }
        }

        /// <summary>
        /// Performs the same reset steps as Button_SetLoadDefault; the two need to stay in step.
        /// </summary>
        private void Border_MouseDownSetLoadDefault(object sender, MouseButtonEventArgs e)
        {
            if (messenger != null)
            {
                if (messenger.Status())
                {
                    if (settingsManagerMain != null)
                    {
                        settingsManagerMain.DeleteRegistryKey($@"Software\{GallaRo.OEMManager.Current.APP_NAME}\{strUSB_pid}_LCD_Display\AlbumTheme");
                        settingsManagerMain.DeleteRegistryKey($@"Software\{GallaRo.OEMManager.Current.APP_NAME}\{strUSB_pid}_LCD_Display\CalendarTheme");
                        settingsManagerMain.DeleteRegistryKey($@"Software\{GallaRo.OEMManager.Current.APP_NAME}\{strUSB_pid}_LCD_Display\ClockTheme");
                        settingsManagerMain.DeleteRegistryKey($@"Software\{GallaRo.OEMManager.Current.APP_NAME}\{strUSB_pid}_LCD_Display\MemoTheme");
                        settingsManagerMain.DeleteRegistryKey($@"Software\{GallaRo.OEMManager.Current.APP_NAME}\{strUSB_pid}_LCD_Display\Main");
                        settingsManagerMain.DeleteRegistryKey($@"Software\{GallaRo.OEMManager.Current.APP_NAME}\{strUSB_pid}_LCD_Display");
                    }
                    string filePath = Path.Combine(GallaRo.AppLocalPaths.ConfigFolder, $"{strUSB_pid}_DataTheme.zus");
                    if (File.Exists(filePath))
                    {
                        File.Delete(filePath);
                    }
                    HWTimePOS = 0;
                    HWTimePosOFF.IsChecked = true;
                    lCurrentQueueSN = messenger.SendRecovery();
                    nCurrentStartTheme = 1;//ID1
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
        /// Ensures the folder exists, lists the top-level .mp4 files, and adds a cache entry per
        /// new path. Every entry not marked loaded gets the packaged video placeholder as its
        /// thumbnail, and existing entries keep their other data.
        /// </summary>
        private void StartCreateEmptyVideoThumbnailList(string folderPath, ObservableCollection<VideoData> videoCollection, Dictionary<string, VideoData> videoCache)
        {
            var globalWatch = Stopwatch.StartNew();

            GarraDor.GACommonMedia.EnsureDirectoryExists(folderPath);
            var files = Directory.EnumerateFiles(folderPath, "*.mp4", SearchOption.TopDirectoryOnly).ToList();

            // 顯示找到的檔案列表
            Console.WriteLine($"AtlasP6LCDMain: StartCreateEmptyVideoThumbnailList() :Find:{folderPath} : count: {files.Count}");

            int totalCount = files.Count;
            int currentIndex = 1;
            foreach (var file in files)
            {
                var videoWatch = Stopwatch.StartNew();
                if (!videoCache.TryGetValue(file, out var cacheItem))
                {
                    cacheItem = new VideoData { VideoPath = file, IsDataLoaded = false };
                    videoCache[file] = cacheItem;
                }

                if (!videoCache[file].IsDataLoaded)
                {
                    // The Image control only serves to hold the placeholder source that is copied
                    // into the cache entry.
                    var imageObj = new System.Windows.Controls.Image();
                    imageObj.Source = new BitmapImage(new Uri("pack://application:,,,/Img/Common/VDO_placeholder.png"));
                    videoCache[file].Thumbnail = imageObj.Source as BitmapSource;
                }
                videoWatch.Stop();
                Console.WriteLine($"AtlasP6LCDMain:StartCreateEmptyVideoThumbnailList({currentIndex}/{totalCount}) Execution time: {videoWatch.ElapsedMilliseconds} Milliseconds");
                ++currentIndex;
            }
            globalWatch.Stop();
            Console.WriteLine($"AtlasP6LCDMain:StartCreateEmptyVideoThumbnailList({totalCount}) Total execution time: {globalWatch.ElapsedMilliseconds} Milliseconds");
        }

        /// <summary>
        /// Lists top-level png, jpg, jpeg and bmp files, adds cache entries for new paths, and
        /// decodes 80-pixel thumbnails for entries not yet loaded. A failed load leaves the entry
        /// not loaded, so the next pass tries again.
        /// </summary>
        private void StartCreateEmptyImageThumbnailList(string folderPath, ObservableCollection<ImageData> imageCollection, Dictionary<string, ImageData> imageCache)
        {
            // **🔥 開始計時**
            var globalWatch = Stopwatch.StartNew();

            GarraDor.GACommonMedia.EnsureDirectoryExists(folderPath);
            // **🔥 取得所有圖片檔案，不進入子資料夾**
            var files = new[] { "*.png", "*.jpg", "*.jpeg", "*.bmp" }
                        .SelectMany(ext => Directory.EnumerateFiles(folderPath, ext, SearchOption.TopDirectoryOnly))
                        .ToList();

            // 顯示找到的檔案列表
            Console.WriteLine($"AtlasP6LCDMain:StartCreateEmptyImageThumbnailList(): Find:{folderPath} : count: {files.Count}");
            int totalCount = files.Count;
            int currentIndex = 1;

            foreach (var file in files)
            {
                var imageWatch = Stopwatch.StartNew();//每個影像工作時間
                // 快取邏輯：如果你已經創建過這個檔案的ImageData並緩存了，那麼可以繼續利用緩存的數據
                if (!imageCache.TryGetValue(file, out var cacheItem))
                {
                    cacheItem = new ImageData { ImagePath = file, IsDataLoaded = false };
                    imageCache[file] = cacheItem;
                }

                if (!imageCache[file].IsDataLoaded) // 如果你已經創建過這個檔案的ImageData並緩存了，那麼可以繼續利用緩存的數據
                {
                    LoadImageFile(file, imageCache[file], 80);
                }
                imageWatch.Stop();
                Console.WriteLine($"AtlasP6LCDMain:StartCreateEmptyImageThumbnailList({currentIndex}/{totalCount}) Execution time: {imageWatch.ElapsedMilliseconds} Milliseconds");
                ++currentIndex;
            }

            // **🔥 每次執行結束時打印執行時間**
            globalWatch.Stop();
            Console.WriteLine($"AtlasP6LCDMain:StartCreateEmptyImageThumbnailList({totalCount}) Total execution time: {globalWatch.ElapsedMilliseconds} Milliseconds");
        }

        /// <summary>
        /// Decodes the full image once. One that fits within maxDimension is used as is; a larger
        /// one is scaled by the smaller axis ratio, e.g. 1600x900 gives min(0.05, 0.089) = 0.05 and
        /// 80x45. On failure it sets a frozen placeholder and leaves IsDataLoaded false.
        /// </summary>
        private void LoadImageFile2(string filePath, ImageData imageCacheItem, int maxDimension = 80)
        {
            try
            {
                // 1. 先一次性載入「原始尺寸」
                var fullImage = new BitmapImage();
                fullImage.BeginInit();
                fullImage.UriSource = new Uri(filePath);
                fullImage.CacheOption = BitmapCacheOption.OnLoad;
                fullImage.EndInit();

                int origW = fullImage.PixelWidth;
                int origH = fullImage.PixelHeight;

                // 2. 如果原始尺寸已經小於 maxDimension，直接用，不做任何 decode／scale
                if (origW <= maxDimension && origH <= maxDimension)
                {
                    fullImage.Freeze();
                    imageCacheItem.Thumbnail = fullImage;
                    imageCacheItem.Dimensions = (origW, origH);
                }
                // 3. 需要縮放
                else
                {
                    // 計算縮放比例（只針對超過的那軸進行採樣）
                    double scalePct = Math.Min(
                        (double)maxDimension / origW,
                        (double)maxDimension / origH
                    );

                    // 4. 用 TransformedBitmap 進行平滑縮放
                    var ttb = new TransformedBitmap(
                        fullImage,
                        new ScaleTransform(scalePct, scalePct)
                    );

                    imageCacheItem.Thumbnail = ttb;
                    imageCacheItem.Dimensions = (ttb.PixelWidth, ttb.PixelHeight);
                }

                imageCacheItem.IsDataLoaded = true;
                Console.WriteLine($"AtlasP6LCDMain:LoadImageFile({filePath}) : Success to get image data ({imageCacheItem.Dimensions.Item1}x{imageCacheItem.Dimensions.Item2})");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"AtlasP6LCDMain:LoadImageFile({filePath}) : Failed to load image: {ex.Message}");

                // 失敗時使用佔位圖
                var ph = new BitmapImage();
                ph.BeginInit();
                ph.UriSource = new Uri("pack://application:,,,/Img/Common/FAIL_placeholder.png");
                ph.CacheOption = BitmapCacheOption.OnLoad;
                ph.EndInit();
                ph.Freeze();
                imageCacheItem.Thumbnail = ph;
            }
        }

        /// <summary>
        /// Decodes once only to read the size, then decodes again at the target size. For example,
        /// 1000x333 gives scale 0.08 and 80x26 after truncation. Smaller images are enlarged: 40x30
        /// gives scale 2 and 80x60.
        /// </summary>
        private void LoadImageFile(string filePath, ImageData imageCacheItem, int maxDimension = 80)
        {
            try
            {
                // 第 0 步：先讀原始大小
                var info = new BitmapImage();
                info.BeginInit();
                info.UriSource = new Uri(filePath);
                info.CacheOption = BitmapCacheOption.OnLoad;
                info.EndInit();

                int origW = info.PixelWidth;
                int origH = info.PixelHeight;

                // 第 1 步：計算縮放比例
                double scale = Math.Min(
                    (double)maxDimension / origW,
                    (double)maxDimension / origH
                );

                // 重新配置一張「縮小過」的 BitmapImage
                var thumb = new BitmapImage();
                thumb.BeginInit();
                thumb.UriSource = new Uri(filePath);
                thumb.CacheOption = BitmapCacheOption.OnLoad;
                // **關鍵**：讓 WIC 幫你把 decode 的 pixel 大小設成縮放後尺寸
                thumb.DecodePixelWidth = (int)(origW * scale);
                thumb.DecodePixelHeight = (int)(origH * scale);
                thumb.EndInit();
                thumb.Freeze();

                // 最後取出縮放後的真實寬高
                int thumbW = thumb.PixelWidth;
                int thumbH = thumb.PixelHeight;

                // 存到你的模型裡
                imageCacheItem.Thumbnail = thumb;
                imageCacheItem.Dimensions = (thumbW, thumbH);
                imageCacheItem.IsDataLoaded = true;

                Console.WriteLine(
                    $"AtlasP6LCDMain:LoadImageFile({filePath}) : " +
                    $"Success to get image data({thumbW}x{thumbH})"
                );
            }
            catch (Exception ex)
            {
                Console.WriteLine(
                    $"AtlasP6LCDMain:LoadImageFile({filePath}) : " +
                    $"Failed to load image: {ex.Message}"
                );

                // 如果載入失敗的話，可以嘗試重新在 UI 線程執行
                this.Dispatcher.Invoke(() =>
                {
                    // 載入佔位圖
                    var ph = new BitmapImage();
                    ph.BeginInit();
                    ph.UriSource = new Uri("pack://application:,,,/Img/Common/FAIL_placeholder.png");
                    ph.EndInit();
                    imageCacheItem.Thumbnail = ph;
                });
            }
        }

        /// <summary>
        /// Power broadcast callback: all handling runs synchronously on the UI thread through
        /// Dispatcher.Invoke, and the method always returns 0. The type values match the PBT
        /// constants above.
        /// </summary>
        public int DeviceNotifyCallback(nint context, int type, nint setting)
        {
            Dispatcher.Invoke(() =>
            {
                switch (type)
                {
                    case 10://  PBT_APMPOWERSTATUSCHANGE 
                        GallaRo.GACommanFun.AppendLogWithTimestamp("DeviceNotifyCallback:Power status has changed.");
                        break;
                    case 18://  PBT_APMRESUMEAUTOMATIC 
                        GallaRo.GACommanFun.AppendLogWithTimestamp("DeviceNotifyCallback:Operation is resuming automatically from a low-power state.");
                        // Restarts the existing messenger, or builds one if it is null. The
                        // messenger was stopped but kept on suspend, so it is restarted rather
                        // than rebuilt.
                        startConnect();
                        if (messenger != null)
                        {
                            if (messenger.Status())
                            {
                                // Only ids 1 to 7 get a resume hook. Weather, RSS, advanced and
                                // webcam themes are not told about the resume.
                                switch (nCurrentStartTheme)
                                {
                                    case 1:
                                    case 2:
                                    case 3:
                                        if (DataThemeA != null)
                                        {
                                            DataThemeA.ReturnFromAPM_RESUMEAUTOMATIC(messenger, nCurrentStartTheme);//DataTheme2
                                        }
                                        break;
                                    case 4:
                                        if (clockValue != null)
                                        {
                                            clockValue.ReturnFromAPM_RESUMEAUTOMATIC(messenger);//ClockTheme
                                        }
                                        break;
                                    case 5:
                                        if (calendarValue != null)
                                        {
                                            calendarValue.ReturnFromAPM_RESUMEAUTOMATIC(messenger);//CalendarTheme
                                        }
                                        break;
                                    case 6:
                                        if (albumValue != null)
                                        {
                                            albumValue.ReturnFromAPM_RESUMEAUTOMATIC(messenger);
                                        }
                                        break;
                                    case 7:
                                        if (memoValue != null)
                                        {
                                            memoValue.ReturnFromAPM_RESUMEAUTOMATIC(messenger);
                                        }
                                        break;
                                }
                                lCurrentQueueSN = messenger.SendPowerState(PowerState.pw_resume);
                            }
                        }
                        break;
                    case 7://  PBT_APMRESUMESUSPEND,
                        GallaRo.GACommanFun.AppendLogWithTimestamp("DeviceNotifyCallback:Operation is resuming from a low-power state.");
                        break;
                    case 4://  PBT_APMSUSPEND,
                        GallaRo.GACommanFun.AppendLogWithTimestamp("DeviceNotifyCallback:System is suspending operation.");
                        if (messenger != null)
                        {
                            if (messenger.Status())
                            {
                                // Sends the idle state and OSD-off before the themes are stopped.
                                lCurrentQueueSN = messenger.SendPowerState(PowerState.pw_suspend, true);//@IDLE
                                lCurrentQueueSN = messenger.SendOSDState(false);//Device switch state Off.
                            }
                        }
                        StopAllTheme(nCurrentStartTheme);
                        if (messenger != null)
                        {
                            if (messenger.Status())
                            {
                                // The pair is sent again after StopAllTheme, whose CleanOSDFrame
                                // clears the messenger queue in between.
                                lCurrentQueueSN = messenger.SendPowerState(PowerState.pw_suspend, true);//@IDLE
                                lCurrentQueueSN = messenger.SendOSDState(false);//Device switch state Off.
                                GallaRo.GACommanFun.AppendLogWithTimestamp("All transfers have been stopped. Keeping SerialPort open.");
                            }
                        }
                        if (messenger != null)
                        {
                            Thread.Sleep(100);
                            // The link is then stopped after 100 ms, but the messenger is kept, so
                            // resume reuses it.
                            messenger.SafeStop(101);
                            GallaRo.GACommanFun.AppendLogWithTimestamp("All transfers have been stopped and  SerialPort close.");
                        }
                        break;
                    case 32787://  PBT_POWERSETTINGCHANGE: //0x8013
                        GallaRo.GACommanFun.AppendLogWithTimestamp("DeviceNotifyCallback:A power setting change event has been received.");
                        break;
                    default:
                        GallaRo.GACommanFun.AppendLogWithTimestamp("DeviceNotifyCallback:Unknown power status change.");
                        break;
                }
            });
            return 0;
        }

        /// <summary>
        /// Before shutdown or logoff, the device is set to idle with OSD off. The link is left
        /// open.
        /// </summary>
        public void OnSessionEnding(object sender, Microsoft.Win32.SessionEndingEventArgs e)
        {
            // 系統在關機或登出前執行的操作
            Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: The system is shutting down or logging off. Reason:" + e.Reason.ToString());
            // 記錄備註
            GallaRo.GACommanFun.AppendLogWithTimestamp($"The system is shutting down or logging off. Reason: {e.Reason}");

            // 執行必要的操作或保存工作
            if (messenger != null && messenger.Status())
            {
                lCurrentQueueSN = messenger.SendPowerState(PowerState.pw_suspend, true);//@IDLE
                lCurrentQueueSN = messenger.SendOSDState(false);//Device switch state Off.
            }
        }

        /// <summary>
        /// Sends the same idle and OSD-off pair once the session has ended, if the link is still
        /// running.
        /// </summary>
        public void OnSessionEnded(object sender, Microsoft.Win32.SessionEndedEventArgs e)
        {
            // 系統完成關機或登出後執行的操作
            Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: The system has been shut down or logged off. Reason:" + e.Reason.ToString());
            // 記錄備註
            GallaRo.GACommanFun.AppendLogWithTimestamp($"The system has been shut down or logged off. Reason: {e.Reason}");
            // 執行必要的清理操作
            if (messenger != null && messenger.Status())
            {
                lCurrentQueueSN = messenger.SendPowerState(PowerState.pw_suspend, true);//@IDLE
                lCurrentQueueSN = messenger.SendOSDState(false);//Device switch state Off.
            }
        }
    }
}
