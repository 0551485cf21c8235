/*
 * Runs the main window. It finds attached USB devices, serial ones through WMI queries and HID
 * ones through USB_Online, gives each device a left-menu entry, and shows that device's page in
 * contentControl when the entry is picked. The constructor sets up the working directory, registry
 * records, fonts, power and session notifications and user settings. Window_Loaded then starts
 * CPU-ID polling, scans for devices and opens the home page. Each plug event runs Hook_UsbListen,
 * then a COM or HID check that probes again after 200 ms on a mismatch, then LinkSub, which builds
 * or drops handles and pages and calls Add or Del. StackPanel_LeftMenu, the selection fields and
 * LeftMenuNote are shared by all these paths.
 */
using GallaRo;
using DalsaVio;
using DalsaVio_HeliosP2;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using SELLANOR.Class;
using SELLANOR.Common;
using SELLANOR.Lang;
using SELLANOR.Page.AeolusP2;
using SELLANOR.Page.AtlasDigitalDisplay;
using SELLANOR.Page.AtlasDigitalDisplay2;
using SELLANOR.Page.AURA_LITE_II_Digital;
using SELLANOR.Page.BoreasDigitalDisplay;
using SELLANOR.Page.ChioneDigitalDisplay;
using SELLANOR.Page.ChioneVA;
using SELLANOR.Page.Setting;
using SELLANOR.Themes;
using SELLANOR.Usb;
using System.Text.Json;
using System.Threading.Tasks;
using SELLANOR.Page.Home;
using SELLANOR.Page.HermesM7;
using SELLANOR.Page.MainLCDDisplay;
using SELLANOR.Page.HeliosP2;
using SELLANOR.Page.AeolusP2;
using GallaRo;

namespace SELLANOR.Page
{
    /// <summary>
    /// Main.xaml 的互動邏輯
    /// </summary>
    public partial class Main : Window
    {

        /// <summary>
        /// Application base directory. The constructor makes it the working directory, so relative
        /// file paths resolve against the install folder rather than the folder the process was
        /// launched from.
        /// </summary>
        String APP_PATH = System.AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
        /// <summary>
        /// Logo path read from the OEM manager when the field is initialized, before the
        /// constructor body runs. isOEM loads it into the header image for OEM ids 1 to 3.
        /// </summary>
        String LogoSourcePath_OEM = OEMManager.Current.APP_LOGOSourcePath1;
        /// <summary>
        /// Registry settings under Software\&lt;app name&gt;. The constructor creates it before
        /// anything is read from it, then records launch and work directories, the log level and
        /// three version strings.
        /// </summary>
        GACommonRegSettingsManager settingsManagerMain;
        /// <summary>
        /// Tray icon. The constructor builds it with this window as its owner.
        /// </summary>
        public SELLANOR.Class.NotifyIcon notifyIcon;
        /// <summary>
        /// Window-size helper. Button_Click_WindowSize passes it the button Tag, or 4 for the
        /// minimize button when Minimize is 2.
        /// </summary>
        public WindowSize WinSiz;
        /// <summary>
        /// CPU-ID poller. Init_CPUID creates it and publishes it in Application.Current.Properties.
        /// LinkSub subscribes HID handles to its hookup event, so it must exist before any device
        /// is linked. ClosedWindow stops it and sets it back to null.
        /// </summary>
        public CPUID cpuid;
        /// <summary>
        /// Last value the CPU-ID poller passed to HookCpuId; it starts at 0 until the first
        /// callback.
        /// </summary>
        public int CpuidBk = 0;

        /// <summary>
        /// Currently checked top-level menu button. It starts as a detached dummy so ChangePanel
        /// and NextPage can clear IsChecked and read Note without a null check.
        /// </summary>
        private RadioButtonMenuIcon radioButtonMenuIcon_Parent = new RadioButtonMenuIcon();
        /// <summary>
        /// Currently checked child (sub-page) button. It also starts as a dummy. ChangePanel
        /// replaces it with a fresh dummy, and NextPage compares its Note with the clicked button's
        /// PID.
        /// </summary>
        private RadioButtonMenuIcon radioButtonMenuIcon_Child = new RadioButtonMenuIcon();

        /// <summary>
        /// Child panel that is currently expanded. Its Tag starts as an empty string so that
        /// ChangePanel's Tag.Equals call works before any device panel has been shown. Add uses a
        /// local variable with the same name, so it does not touch this field.
        /// </summary>
        StackPanel stackPanel = new StackPanel() { Tag = "" };
        /// <summary>
        /// Home and settings pages are created once in the constructor and reused each time
        /// GoToPage selects them.
        /// </summary>
        private HomeMain homeMain;
        private SettingMain settingMain;

        /// <summary>
        /// Callback shape for forwarding a changed setting: mod picks the setting (1 temperature, 2
        /// auto-run, 3 minimize, 4 log) and no is its new value.
        /// </summary>
        public delegate void HookSetting(int mod, int no);
        /// <summary>
        /// Bound to settingMain.HookSetting in the constructor. SetSetting calls it after updating
        /// its own property.
        /// </summary>
        public HookSetting hookSetting;

        /// <summary>
        /// Pages for the B534 device. NextPage creates them on demand, and LinkSub discards and
        /// rebuilds them each time B534 comes online, so they always hold the current handle.
        /// </summary>
        private AeolusP2Light aeolusP2Light;
        private AeolusP2FanSpeed aeolusP2FanSpeed;
        private AeolusP2.AeolusP2Tool aeolusP2Tool;
        /// <summary>
        /// B534 handle. LinkSub creates it with the device path when B534 comes online. LinkSub and
        /// CloseWork stop its thread and set it to null.
        /// </summary>
        public HIDB534II hIDB5342;

        /// <summary>
        /// Serial display pages, one per PID. LinkSub builds each the first time its PID comes
        /// online and calls LoadFirst on the kept object on later connections. Going offline only
        /// removes the menu entry; the page object stays and is reused.
        /// </summary>
        public ChioneLCDMain lChioneLCDMain;
        public BoreasLCDMain lBoreasLCDMain;
        public AuraLCDMain lAuraLCDMain;
        public AIAuraLCDMain lAIAuraLCDMain;
        public AuraLite2LCDMain lAuraLite2LCDMain;
        public AuraKKLCDMain lAuraKKLCDMain;
        public AtlasLCDMain lAtlasLCDMain;
        public ChioneLCD6Main lChioneLCD6Main;
        public ChioneLCD5Main lChioneLCD5Main;
        public ChioneLCD4Main lChioneLCD4Main;
        public ChioneLCD2Main lChioneLCD2Main;

        /// <summary>
        /// Page shared by the B541 and B542 interfaces. LinkSub and NextPage create it, and
        /// API_Type tells it which handles are present.
        /// </summary>
        public HermesM7.HermesM7Main hermesM7Main;


        public ChioneDigital chioneDigital;
        public HIDB53CII hIDB53C;

        /// <summary>
        /// Serial messengers passed to the matching display page constructor in LinkSub, one field
        /// per serial PID.
        /// </summary>
        public SerialMessenger hIDB53D;
        public SerialMessenger hIDB53B;
        public SerialMessenger hIDB547;
        public SerialMessenger hIDB551;
        public SerialMessenger hIDB548;
        public SerialMessenger hIDB54B;
        public SerialMessenger hIDB54C;
        public SerialMessenger hIDB54F;
        public SerialMessenger hIDB54E;
        /// <summary>
        /// SDK handles passed to the display pages for B54E and B550 respectively.
        /// </summary>
        public HIDB54E_B550 hIDB54E_SDK;
        public HIDB54E_B550 hIDB550_SDK;

        /// <summary>
        /// Page for B540, built once in LinkSub with hIDB540 and never rebuilt on reconnection.
        /// </summary>
        private HeliosP2.HeliosP2Main lHeliosP2Main;

        /// <summary>
        /// Handle passed to the B540 page constructor.
        /// </summary>
        public HeliosSerial hIDB540;
        /// <summary>
        /// Handles for the two B541 and B542 interfaces. LinkSub re-probes both whenever either
        /// changes, sets a field to null when its device is absent and creates it when the device
        /// is present and the field is null.
        /// </summary>
        public HIDB541 hIDB541;
        public HIDB542 hIDB542;

        private BoreasDigital boreasM2;
        public HIDB53AII hIDB53A;

        private AtlasDigital atlasP1;
        public HIDB538II hIDB538;

        private AtlasDigital2 atlasDigital2;
        public HIDB538III hIDB538III;

        private ChioneVAstn chioneVa;
        public HIDB533 hIDB533;

        private auraLiteIIdigital _auraLiteIIdigital;
        public HIDB54D hIDB54D;

        /// <summary>
        /// Plug listener. It is built in UsbInit with Hook_UsbListen as its callback. USBListenter
        /// starts it on a device-node change and restarts it after resume from sleep.
        /// </summary>
        public USB_Listener lis;

        /// <summary>
        /// HID scanner. Each Find call refreshes ListHIDPorts, which IsUsbOnline and UsbOnline_HID
        /// then search by PID.
        /// </summary>
        public USB_Online uSB_Online;

        /// <summary>
        /// Note of the last menu button handled by GoToPage. For a device button this is its PID,
        /// so LinkSub can return to the home page when the device shown on screen goes away.
        /// </summary>
        private string LeftMenuNote = "";
        /// <summary>
        /// Help address opened by the help button (Tag 5). NextPage sets a per-device address for
        /// most pages, and GoToPage resets it for top-level buttons.
        /// </summary>
        private string HelpWeb = "https://www.vendor.example/en/software/Zenrilin-Cast";



        #region premove (FPS comment)

        /// <summary>
        /// Window message number for power broadcasts. USBListenter pairs it with
        /// PBT_APMRESUMEAUTOMATIC to restart the USB listener after the system resumes.
        /// </summary>
        private const int WM_POWERBROADCAST = 536;
        // wParam value for WM_POWERBROADCAST.
        private const int PBT_APMRESUMEAUTOMATIC = 18;
        private const int PBT_POWERSETTINGCHANGE = 32787;
        //POWER STATE GUIDS
        private static readonly Guid GUID_MONITOR_POWER_ON = new Guid("02731015-4510-4526-99E6-E5A17EBD1AEA");

        /// <summary>
        /// Window-position and display-change message numbers. USBListenter compares against
        /// literal values for these messages.
        /// </summary>
        private const int WM_WINDOWPOSCHANGED = 0x0047;
        const int WM_DISPLAYCHANGE = 0x007e;
        /// <summary>
        /// Set when a display change arrives while isIcon_or_Minute is false. While it is set,
        /// WM_WINDOWPOSCHANGING blocks combined move-and-resize requests. Window_MouseDown clears
        /// it so the user can drag the window again.
        /// </summary>
        public bool isScreenReopened;
        /// <summary>
        /// Chooses the WM_DISPLAYCHANGE branch: when true, a display change clears isScreenReopened
        /// instead of setting it.
        /// </summary>
        public bool isIcon_or_Minute;
        /// <summary>
        /// Window position and size captured in OnSourceInitialized.
        /// </summary>
        private Rect lastWindowBounds;

        const int SW_MINIMIZE = 6;
        /// <summary>
        /// Last screen width, height and colour depth seen in WM_DISPLAYCHANGE, and last window
        /// size seen in the window-position messages. Each message is logged only when its values
        /// differ from these. B541_2 becomes 1 once the shared B541 menu entry is added, so LinkSub
        /// adds it only once, and goes back to 0 when both B541 and B542 are gone.
        /// </summary>
        int nNowScreenWidth, nNowScreenHeight, nNowScreencolorDepth, nNowUIWidth, nNowUIHeight, B541_2 = 0;


        // Define the callback type
        private const int DEVICE_NOTIFY_CALLBACK = 2;
        /// <summary>
        /// Holds the delegate given to the native power registration. Because the field keeps the
        /// delegate reachable, the garbage collector cannot reclaim it while native code may still
        /// call it.
        /// </summary>
        private DeviceNotifyCallbackRoutine deviceNotifyCallback;

        /// <summary>
        /// Managed layout of the native power-setting payload: the setting GUID, the data length
        /// and the first 4 data bytes, packed on 4-byte boundaries.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct POWERBROADCAST_SETTING
        {
            public Guid PowerSetting;
            public int DataLength;
            public int Data;
        }

        // Structure to pass to PowerRegisterSuspendResumeNotification
        public struct DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS
        {
            /// <summary>
            /// Callback and opaque context passed by reference to
            /// PowerRegisterSuspendResumeNotification. RegisterForPowerNotifications passes
            /// IntPtr.Zero as the context.
            /// </summary>
            public DeviceNotifyCallbackRoutine Callback;
            public IntPtr Context;
        }
        /// <summary>
        /// Native callback signature: context pointer, event type and setting pointer.
        /// DeviceNotifyCallback returns 0.
        /// </summary>
        public delegate int DeviceNotifyCallbackRoutine(IntPtr context, int type, IntPtr setting);

        // Power Management Functions
        [DllImport("Powrprof.dll", SetLastError = true)]
        private static extern uint PowerRegisterSuspendResumeNotification(uint flags, ref DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS recipient, ref IntPtr registrationHandle);

        [DllImport("Powrprof.dll", SetLastError = true)]
        private static extern uint PowerUnregisterSuspendResumeNotification(IntPtr RegistrationHandle);

        #endregion
        /// <summary>
        /// Registration handle filled in by the native registration. UnregisterPowerNotifications
        /// sets it back to zero, so a second unregister call does nothing.
        /// </summary>
        private IntPtr registrationHandle = IntPtr.Zero;

        /// <summary>
        /// Order matters here. The XAML elements must exist before isOEM edits them, and the
        /// working directory is switched before anything reads relative files. The registry
        /// records, fonts, power and session hooks and settings follow. HomeMain is created here
        /// because Init_CPUID, run later from Window_Loaded, subscribes its HookCpuId.
        /// </summary>
        public Main()
        {

            // Builds the XAML elements, including HomeTop_Image, HomeTop_HomeTop_TextBlock and
            // WindowHelp_Button, which isOEM changes on the next call.
            InitializeComponent();


            Console.WriteLine(string.Format("{0}: Main: OEM_ID: {1}", OEMManager.Current.APP_NAME, OEMManager.Current.OEM_ID));
            isOEM(OEMManager.Current.OEM_ID);


            // The launch directory is captured before the switch so it can be stored in the
            // registry as LaunchDirectory.
            string originalPath = Directory.GetCurrentDirectory();
            Console.WriteLine(OEMManager.Current.APP_NAME + ": The current working directory is: " + originalPath);
            Console.WriteLine(OEMManager.Current.APP_NAME + ": he current executable directory is: " + APP_PATH);
            // After this call, fonts, logs and resources given as relative paths resolve inside
            // the application folder even when the process starts from another directory.
            Directory.SetCurrentDirectory(APP_PATH);
            String WorkDirectory = Directory.GetCurrentDirectory();
            Console.WriteLine(OEMManager.Current.APP_NAME + ": The updated working directory is: " + WorkDirectory);
            Log.Info(OEMManager.Current.APP_NAME + ": Started.(" + WorkDirectory + ")");

            if (settingsManagerMain == null)
            {
                // Registry key path is built from the OEM application name, so each OEM variant
                // keeps separate records.
                settingsManagerMain = new GACommonRegSettingsManager("Software\\" + OEMManager.Current.APP_NAME);
            }

            if (settingsManagerMain != null)
            {
                //    保存註冊表設定記錄
                settingsManagerMain.SetStringValue("LaunchDirectory", originalPath);
                settingsManagerMain.SetStringValue("WorkDirectory", WorkDirectory);

                //    保存Log等級記錄
                LogOut = settingsManagerMain.GetDWordValue("Log") ?? 2;
                // The log level comes from the registry DWORD "Log", defaulting to 2 when the
                // value is absent, and is applied to the logger at once. LogOut is reassigned from
                // the user settings file later in this constructor, but that value is not passed
                // to the logger here.
                GallaRo.Log.nEnable = LogOut;

                //    軟體版本
                String _assemblyVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
                // Three version strings are read from the executing assembly, written to the
                // console and stored in the registry: the assembly version, the file-version
                // attribute and the informational (product) version.
                Console.WriteLine(OEMManager.Current.APP_NAME + ": Assembly Version: " + _assemblyVersion);
                settingsManagerMain.SetStringValue("AssemblyVersion", _assemblyVersion);

                String _fileVersion = System.Reflection.Assembly.GetExecutingAssembly().GetCustomAttribute<System.Reflection.AssemblyFileVersionAttribute>().Version;
                Console.WriteLine(OEMManager.Current.APP_NAME + ": File Version: " + _fileVersion);
                settingsManagerMain.SetStringValue("FileVersion", _fileVersion);

                String _productVersion = System.Reflection.Assembly.GetExecutingAssembly().GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>().InformationalVersion;
                Console.WriteLine(OEMManager.Current.APP_NAME + ": Informational(Product) Version: " + _productVersion);
                settingsManagerMain.SetStringValue("ProductVersion", _productVersion);
                Log.Info(OEMManager.Current.APP_NAME + ": Version : " + _fileVersion + " : " + _productVersion);

            }

       
            // Fonts are installed before any page is built, so pages created later can use them.
            InstallFont();



            // Power suspend and resume callbacks go to DeviceNotifyCallback, which forwards them
            // to each live display page. OnClosed undoes this registration and the four
            // SystemEvents subscriptions below.
            RegisterForPowerNotifications();
            Microsoft.Win32.SystemEvents.SessionEnding += new SessionEndingEventHandler(OnSessionEnding);
            Microsoft.Win32.SystemEvents.SessionEnded += new SessionEndedEventHandler(OnSessionEnded);
            Microsoft.Win32.SystemEvents.SessionSwitch += new SessionSwitchEventHandler(OnSessionSwitch);
            Microsoft.Win32.SystemEvents.PowerModeChanged += new PowerModeChangedEventHandler(SystemEvents_PowerModeChanged);
            
            // A language change rebuilds the menu entries of online devices, so their labels are
            // fetched again from the new resources.
            ChangeInfoClick.OnLanguageChange += Service_OnChangeLanguage;

            // The window-size helper and the tray icon both receive this window.
            WinSiz = new WindowSize(this);

            notifyIcon = new SELLANOR.Class.NotifyIcon(this);

            // Both pages are created here; GoToPage later only swaps them into contentControl.
            homeMain = new HomeMain();
            settingMain = new SettingMain();
            // SetSetting forwards each change through this delegate to the settings page.
            hookSetting = settingMain.HookSetting;

            // Loads the saved user settings into settingMain.Nset, and the fields below copy from
            // it. Minimize is then forced to 1, so the Minimize == 2 branch in
            // Button_Click_WindowSize only runs after SetSetting(3, 2).
            settingMain.FileReadUser();
            Temperature = settingMain.Nset.Temperature;
            AutoRun = settingMain.Nset.AutoRun;
            Minimize = 1;//舊版保留，不提供設定切換
            LogOut = settingMain.Nset.LogOut;
            Log.Info(String.Format("{0}: Temperature:{1} AutoRun:{2} Minimize:{3} Log:{4}", OEMManager.Current.APP_NAME, Temperature, AutoRun, Minimize, LogOut));

            // Called with its default argument, which is false, so it returns at once.
            testLCD();
        }

        /// <summary>
        /// Test routine, switched on only when bTest is true. It lists every monitor and logs each
        /// non-primary USB-like monitor whose device string contains the adapter name and whose
        /// native size is 440x1920 in either orientation. It then asks the LCD manager to show its
        /// window on the UI thread.
        /// </summary>
        private void testLCD(bool bTest = false)
        {
            // The constructor passes no argument, so nothing below runs at startup.
            if (!bTest) return;

            Console.WriteLine("========列出全部螢幕========");

            foreach (var m in WindowsMonitorHelper.GetAllMonitors())
            {
                Console.WriteLine("==================================");
                Console.WriteLine(m.ToString());

                // A monitor matches only if all four tests pass. Native size 1920x440 counts as
                // well as 440x1920, so a landscape-rotated panel is still found.
                if (!m.IsPrimary &&
                    m.IsUsbLike &&
                    !string.IsNullOrWhiteSpace(m.DeviceString) &&
                    m.DeviceString.IndexOf("AicUsbDisplay", StringComparison.OrdinalIgnoreCase) >= 0 &&
                    (
                (m.NativeWidth == 440 && m.NativeHeight == 1920) ||
                (m.NativeWidth == 1920 && m.NativeHeight == 440)
                    ))
                {
                    Console.WriteLine(OEMManager.Current.APP_NAME + ": Find Monitor");
                }

            }

            if (Application.Current != null)
            {
                // Dispatcher.Invoke runs the lambda synchronously on the UI thread, so this
                // routine can also be called from a worker thread.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    bool ok = AtlasP6LcdManager.Show();
                    Console.WriteLine(ok
                        ? OEMManager.Current.APP_NAME + ": 顯示 Atlas P6 LCD Window 成功。"
                        : OEMManager.Current.APP_NAME + ": 顯示 Atlas P6 LCD Window 失敗。");
                });
            }
        }

        /// <summary>
        /// Variant that rotates the matched monitor to portrait before showing the window. It
        /// returns early if no monitor matches, if rotation fails, or if the new portrait size is
        /// not reported within about 3 seconds.
        /// </summary>
        private void testLCD_0()
        {
            Console.WriteLine("========列出全部螢幕========");

            // The list is fetched once and used both for logging and for picking the target.
            var monitors = WindowsMonitorHelper.GetAllMonitors();


            foreach (var m in monitors)
            {
                Console.WriteLine("==================================");
                Console.WriteLine(m.ToString());

                if (!m.IsPrimary &&
                    m.IsUsbLike &&
                    !string.IsNullOrWhiteSpace(m.DeviceString) &&
                    m.DeviceString.IndexOf("AicUsbDisplay", StringComparison.OrdinalIgnoreCase) >= 0 &&
                    (
                (m.NativeWidth == 440 && m.NativeHeight == 1920) ||
                (m.NativeWidth == 1920 && m.NativeHeight == 440)
                    ))
                {
                    Console.WriteLine(OEMManager.Current.APP_NAME + ": Find Monitor");
                }
            }

            //顯示全部螢幕編號
            MonitorDebugOverlayManager.ShowAll();


            Console.WriteLine("==================================");
            // Picks the first monitor that passes the same filter used for logging; with no match
            // the routine logs and stops.
            var target = monitors.FirstOrDefault(m =>
            !m.IsPrimary &&
            m.IsUsbLike &&
            !string.IsNullOrWhiteSpace(m.DeviceString) &&
            m.DeviceString.IndexOf("AicUsbDisplay", StringComparison.OrdinalIgnoreCase) >= 0 &&
            (
                (m.NativeWidth == 440 && m.NativeHeight == 1920) ||
                (m.NativeWidth == 1920 && m.NativeHeight == 440)
            ));


            if (target == null)
            {
                Console.WriteLine(OEMManager.Current.APP_NAME + ": 找不到 Atlas P6 目標螢幕。");
                return;
            }


            // Only a landscape 1920x440 panel is rotated; one already at 440x1920 goes straight to
            // showing the window.
            if (target.NativeWidth == 1920 && target.NativeHeight == 440)
            {

                // Asks for 440x1920 portrait mode on this device name; a false result ends the
                // routine.
                bool rotated = DisplayRotationHelper.EnsurePortraitMode(target.DeviceName, 440, 1920);
                Console.WriteLine($"{OEMManager.Current.APP_NAME}: Rotate result = {rotated}");

                if (!rotated)
                {
                    Console.WriteLine(OEMManager.Current.APP_NAME + ": 螢幕旋轉失敗。");
                    return;
                }

                bool refreshed = false;

                // Polls up to 10 times, 300 ms apart, for the monitor list to report the new size.
                // Thread.Sleep blocks whichever thread runs this, for up to about 3 seconds.
                for (int i = 0; i < 10; i++)
                {
                    System.Threading.Thread.Sleep(300);

                    var monitors2 = WindowsMonitorHelper.GetAllMonitors();

                    // This re-check drops the size test and takes the first matching USB adapter,
                    // then tests its size separately: 440x1920 ends the wait.
                    var refreshedTarget = monitors2.FirstOrDefault(m =>
                        !m.IsPrimary &&
                        m.IsUsbLike &&
                        !string.IsNullOrWhiteSpace(m.DeviceString) &&
                        m.DeviceString.IndexOf("AicUsbDisplay", StringComparison.OrdinalIgnoreCase) >= 0);

                    if (refreshedTarget != null &&
                        refreshedTarget.NativeWidth == 440 &&
                        refreshedTarget.NativeHeight == 1920)
                    {
                        refreshed = true;
                        Console.WriteLine(OEMManager.Current.APP_NAME + ": 旋轉完成，螢幕已更新為 440x1920。");
                        break;
                    }
                }

                // If 10 polls pass without the portrait size, the window is not shown.
                if (!refreshed)
                {
                    Console.WriteLine(OEMManager.Current.APP_NAME + ": 螢幕尚未完成旋轉或系統尚未刷新。");
                    return;
                }
            }


            // When there is no WPF application object, the window is not shown and nothing is
            // logged.
            if (Application.Current != null)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    bool ok = AtlasP6LcdManager.Show();
                    if (!ok)
                    {
                        Console.WriteLine(OEMManager.Current.APP_NAME + ": 顯示 Atlas P6 LCD Window 失敗。");
                        return;
                    }

                    Console.WriteLine(OEMManager.Current.APP_NAME + ": 顯示 Atlas P6 LCD Window 成功。");
                });
            }
        }


        /// <summary>
        /// Variant that matches monitors by their current bounds instead of native size, with no
        /// primary, USB-like or adapter-name filter. Rotation is tried if a match exists. ok is
        /// then overwritten by the ShowOnCaseLcd result, so the logged failure only concerns
        /// showing the window.
        /// </summary>
        private void testLCD_old()
        {

            Console.WriteLine("========列出全部螢幕========");

            foreach (var m in WindowsMonitorHelper.GetAllMonitors())
            {
                Console.WriteLine("==================================");
                Console.WriteLine(m.ToString());

                if (!m.IsPrimary &&
                    m.IsUsbLike &&
                    !string.IsNullOrWhiteSpace(m.DeviceString) &&
                    m.DeviceString.IndexOf("AicUsbDisplay", StringComparison.OrdinalIgnoreCase) >= 0 &&
                    (
                (m.NativeWidth == 440 && m.NativeHeight == 1920) ||
                (m.NativeWidth == 1920 && m.NativeHeight == 440)
                    ))
                {
                    Console.WriteLine(OEMManager.Current.APP_NAME + ": Find Monitor");
                }

            }

            //顯示全部螢幕編號
            MonitorDebugOverlayManager.ShowAll();

            Console.WriteLine("==================================");
            // 直接找出符合座標的螢幕並轉正
            var target = WindowsMonitorHelper.GetAllMonitors().FirstOrDefault(m =>
                     (m.Bounds.Width == 1920 && m.Bounds.Height == 440) ||
                     (m.Bounds.Width == 440 && m.Bounds.Height == 1920));

            bool ok = false;

            if (target != null)
            {
                ok = DisplayRotationHelper.EnsurePortraitMode(target.DeviceName, 440, 1920);
            }


            // 放到 UI 線程執行
            Application.Current.Dispatcher.Invoke(() =>
            {
                ok = CaseLcdWindowManager.ShowOnCaseLcd();
                if (!ok)
                {
                    Console.WriteLine(OEMManager.Current.APP_NAME + ": 找不到 440x1920 機箱螢幕。");
                }
            });

        }

        /// <summary>
        /// Looks for the first non-primary monitor whose current bounds are 1920x440 or 440x1920.
        /// Returns false when none is found; otherwise returns the result of asking for 440x1920
        /// portrait mode on that device.
        /// </summary>
        public static bool EnsureCaseLcdPortrait()
        {
            var target = WindowsMonitorHelper.GetAllMonitors().FirstOrDefault(m =>
                     !m.IsPrimary &&
                     (
                   (m.Bounds.Width == 1920 && m.Bounds.Height == 440) ||
                    (m.Bounds.Width == 440 && m.Bounds.Height == 1920)
                     ));


            if (target == null)
                return false;

            return DisplayRotationHelper.EnsurePortraitMode(target.DeviceName, 440, 1920);
        }

        /// <summary>
        /// OEM ids 1 to 3 replace the header logo with the OEM logo, set the header text (empty for
        /// id 2) and hide the help button. Any other id, including the default 0, leaves the XAML
        /// defaults.
        /// </summary>
        private void isOEM(int i = 0)
        {
            switch (i)
            {
                case 1:
                    HomeTop_Image.Source = new BitmapImage(new Uri(LogoSourcePath_OEM));
                    HomeTop_HomeTop_TextBlock.Text = "DRAVOLIN";
                    WindowHelp_Button.Visibility = Visibility.Hidden;
                    break;
                case 2:
                    HomeTop_Image.Source = new BitmapImage(new Uri(LogoSourcePath_OEM));
                    HomeTop_HomeTop_TextBlock.Text = "";
                    WindowHelp_Button.Visibility = Visibility.Hidden;
                    break;
                case 3:
                    HomeTop_Image.Source = new BitmapImage(new Uri(LogoSourcePath_OEM));
                    HomeTop_HomeTop_TextBlock.Text = "TALVIVIK COOLER";
                    WindowHelp_Button.Visibility = Visibility.Hidden;
                    break;


            }
        }


        /// <summary>
        /// Installs four weights of one font family from the Fonts\Poppins folder under the
        /// application base directory. A missing file is logged and skipped; the other files are
        /// still installed.
        /// </summary>
        private void InstallFont()
        {
            string fontname;
            string fontpath;
            fontname = "Poppins-Bold.ttf";
            // The path is built from BaseDirectory, so it does not depend on the working directory
            // set in the constructor.
            fontpath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Fonts\\Poppins", fontname);
            if (File.Exists(fontpath))
                FontInstaller.InstallFont(fontpath);
            else
                Console.WriteLine(OEMManager.Current.APP_NAME + ": Font file " + fontname + " not found.");

            fontname = "Poppins-Medium.ttf";
            fontpath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Fonts\\Poppins", fontname);
            if (File.Exists(fontpath))
                FontInstaller.InstallFont(fontpath);
            else
                Console.WriteLine(OEMManager.Current.APP_NAME + ": Font file " + fontname + " not found.");

            fontname = "Poppins-Regular.ttf";
            fontpath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Fonts\\Poppins", fontname);
            if (File.Exists(fontpath))
                FontInstaller.InstallFont(fontpath);
            else
                Console.WriteLine(OEMManager.Current.APP_NAME + ": Font file " + fontname + " not found.");

            fontname = "Poppins-Light.ttf";
            fontpath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Fonts\\Poppins", fontname);
            if (File.Exists(fontpath))
                FontInstaller.InstallFont(fontpath);
            else
                Console.WriteLine(OEMManager.Current.APP_NAME + ": Font file " + fontname + " not found.");

        }





        /// <summary>
        /// Shutdown step. Each existing page is told to exit while the handles it was given are
        /// still running. Then five HID handles have their threads stopped and are set to null, so
        /// a repeated call skips those handles. The page fields themselves are not cleared.
        /// </summary>
        public void CloseWork()
        {
            // The null-conditional call skips pages that were never created for an absent device.
            lChioneLCDMain?.ExitControl();
            lChioneLCD4Main?.ExitControl();
            lChioneLCD5Main?.ExitControl();
            lChioneLCD6Main?.ExitControl();
            lBoreasLCDMain?.ExitControl();
            lAuraLCDMain?.ExitControl();
            lAIAuraLCDMain?.ExitControl();
            lHeliosP2Main?.ExitControl();
            lAtlasLCDMain?.ExitControl();

            atlasDigital2?.ExitControl();
            boreasM2?.ExitControl();
            chioneDigital?.ExitControl();
            chioneVa?.ExitControl();
            _auraLiteIIdigital?.ExitControl();


            // Each handle is stopped before its field is cleared; a handle that is already null is
            // skipped.
            if (hIDB5342 != null)
            {
                hIDB5342.StopThread();
                hIDB5342 = null;
            }

            if (hIDB53A != null)
            {
                hIDB53A.StopThread();
                hIDB53A = null;
            }
            if (hIDB538 != null)
            {
                hIDB538.StopThread();
                hIDB538 = null;
            }
            if (hIDB53C != null)
            {
                hIDB53C.StopThread();
                hIDB53C = null;
            }
            if (hIDB533 != null)
            {
                hIDB533.StopThread();
                hIDB533 = null;
            }

        }

        /// <summary>
        /// Closes the pages and handles, then the CPU-ID poller, and then shuts down the whole
        /// application, not just this window.
        /// </summary>
        private void ClosedWindow(object sender, EventArgs e)
        {
            CloseWork();

            // The poller gets CloseWork first and Close one second later; the Sleep blocks the
            // calling thread for that second.
            if (cpuid != null)
            {
                cpuid.CloseWork();
                System.Threading.Thread.Sleep(1000);
                cpuid.Close();
                cpuid = null;
            }
            Log.Info(OEMManager.Current.APP_NAME + ": Taskbar: Exit");
            Console.WriteLine(OEMManager.Current.APP_NAME + ": Taskbar: Exit");
            // Shutdown ends the application even when other windows are still open.
            System.Windows.Application.Current.Shutdown();
        }



        /// <summary>
        /// Lets the user drag the borderless window by clicking anywhere on it. Clearing
        /// isScreenReopened first stops the WM_WINDOWPOSCHANGING handler from cancelling the drag.
        /// </summary>
        public void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                isScreenReopened = false;
                // DragMove throws InvalidOperationException unless the left mouse button is down;
                // the empty catch ignores clicks with other buttons.
                DragMove();
            }
            catch { }
        }

        /// <summary>
        /// Window-bar buttons send their action as a numeric Tag. For example, help (5) opens
        /// HelpWeb, then falls through to the final else and also calls SetSize(5). Minimize (3)
        /// calls SetSize(4) only when Minimize is 2, and SetSize(3) otherwise.
        /// </summary>
        private void Button_Click_WindowSize(object sender, RoutedEventArgs e)
        {
            // Convert.ToInt32 accepts either an integer or a numeric string Tag; a non-numeric Tag
            // throws.
            int no = Convert.ToInt32(((Button)sender).Tag);

            // Process.Start is given the help address directly and relies on the shell to open it.
            if (no == 5)
            {
                System.Diagnostics.Process.Start(HelpWeb);
            }
            // Both 3-branches and the final else pass the Tag through unchanged; only the Minimize
            // == 2 case changes it.
            if (no == 3 && Minimize == 2)
            {
                WinSiz.SetSize(4);
            }
            else if (no == 3)
            {
                WinSiz.SetSize(no);
            }
            else
            {
                WinSiz.SetSize(no);
            }
        }

        /// <summary>
        /// Runs once the window is loaded, in a required order. The window is registered for other
        /// code to find. The CPU-ID poller is created before the USB scan because LinkSub
        /// subscribes HID handles to it. Home is selected after the device entries are added.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Other code can reach this window through Application.Current.Properties["winmain"].
            Application.Current.Properties["winmain"] = this;
            Title = OEMManager.AppName + " ";
            // Must precede UsbInit: LinkSub for B53A, B53C and B533 subscribes to cpuid.hookup,
            // which throws if cpuid is still null.
            Init_CPUID();
            // Builds the scanner and listener, then links every device already attached at
            // startup.
            UsbInit();
            // Selects the home button and shows homeMain.
            GoToHome();
            // Key releases are forwarded to the shared page from WinMain_KeyUp.
            KeyUp += WinMain_KeyUp;
        }


        /// <summary>
        /// Creates the CPU-ID poller and subscribes both this window and the home page to its hook.
        /// It publishes the poller as "cpuid" in application properties, then starts it with
        /// Init(2).
        /// </summary>
        private void Init_CPUID()
        {
            cpuid = new CPUID();
            cpuid.hook += HookCpuId;
            // homeMain must already exist here, which the constructor guarantees.
            cpuid.hook += homeMain.HookCpuId;
            Application.Current.Properties["cpuid"] = cpuid;
            cpuid.Init(2);
        }

        /// <summary>
        /// Stores the latest value passed to the CPU-ID hook in CpuidBk.
        /// </summary>
        public void HookCpuId(int h)
        {
            CpuidBk = h;
        }

        /// <summary>
        /// The constructor fills these four values from the settings file, and SetSetting updates
        /// them.
        /// </summary>
        public int Temperature { get; set; }

        public int AutoRun { get; set; }

        /// <summary>
        /// Kept at 1 by the constructor. Only SetSetting with mod 3 changes it, which affects the
        /// minimize button.
        /// </summary>
        public int Minimize { get; set; }

        public int LogOut { get; set; }

        /// <summary>
        /// Updates one property, then forwards the pair to the settings page. For example,
        /// SetSetting(2, 1) sets AutoRun to 1 and then calls hookSetting(2, 1). A mod outside 1 to
        /// 4 changes no property here but is still forwarded.
        /// </summary>
        public void SetSetting(int mod, int no)
        {
            switch (mod)
            {
                case 1:
                    Temperature = no;
                    break;
                case 2:
                    AutoRun = no;
                    break;
                case 3:
                    Minimize = no;//舊版保留，不提供設定切換
                    break;
                case 4:
                    LogOut = no;
                    break;
            }
            // hookSetting was set in the constructor and is not checked for null before this call.
            hookSetting(mod, no);
        }







        /// <summary>
        /// Checks the home button and routes it through GoToPage. Home content therefore appears
        /// only if Rhome carries Tag 0 and Note "HOME".
        /// </summary>
        private void GoToHome()
        {
            Rhome.IsChecked = true;
            GoToPage(Rhome);
        }

        /// <summary>
        /// Click handler for every menu button, including the parent and child buttons that Add
        /// creates.
        /// </summary>
        private void RadioButtonMenuIcon_Click_LeftMenu(object sender, RoutedEventArgs e)
        {
            GoToPage((RadioButtonMenuIcon)sender);
        }

        /// <summary>
        /// Tag 0 marks a top-level button: ChangePanel expands its child panel, and the Notes
        /// "HOME" and "SETTINGS" swap in the fixed pages. A device parent button (Note = PID)
        /// leaves the content unchanged. Tag 10 marks a child button, which NextPage opens by its
        /// User key. Any other Tag only updates LeftMenuNote.
        /// </summary>
        private void GoToPage(RadioButtonMenuIcon RBM)
        {
            String noteG = RBM.Note;
            // Add sets Tag to the integers 0 and 10; Convert.ToInt32 would also accept numeric
            // strings from XAML.
            switch (Convert.ToInt32(RBM.Tag))
            {
                case 0: //大機能
                    HelpWeb = "https://www.vendor.example/en/software/Zenrilin-Cast";
                    ChangePanel(RBM);
                    // Equals is called on Note, so a button whose Note is null throws here.
                    if (noteG.Equals("HOME"))
                    {
                        contentControl.Content = homeMain;
                    }
                    if (noteG.Equals("SETTINGS"))
                    {
                        contentControl.Content = settingMain;
                    }
                    break;
                // Child buttons carry the PID in Note and the page key in User.
                case 10: //小機能
                    NextPage(RBM);
                    break;
            }
            // Recorded whatever the Tag was; LinkSub compares it with a PID going offline.
            LeftMenuNote = noteG;
        }



        /// <summary>
        /// Translates a plug notification into menu edits: plug 0 removes the PID's entries, plug 1
        /// adds them, and any other value does nothing. vid and port are not used.
        /// </summary>
        public void MainMenu_Update(string vid, string pid, string port, int plug)
        {
            if (plug == 0) Del(pid);
            if (plug == 1) Add(pid);
        }

        /// <summary>
        /// Looks up a string in the application resources. A null key gives "Unknown". A missing
        /// key gives the key itself, so "StrMainLighting" without a resource shows as
        /// "StrMainLighting". A resource that is not a string gives null through the as cast.
        /// </summary>
        public string GetLocalizedString(string key)
        {
            if (key == null)
            {
                Console.WriteLine("Warning: Attempted to retrieve a localized string with a null key.");
                return "Unknown";
            }

            var resourceDictionary = Application.Current.Resources;

            // Contains is checked first, so the indexer below never sees a missing key.
            if (!resourceDictionary.Contains(key))
            {
                Console.WriteLine($"Warning: Key '{key}' does not exist in the resource dictionary.");
                return key;
            }

            // 轉換為字符串，避免 NullReferenceException
            return resourceDictionary[key] as string;
        }


        /// <summary>
        /// Maps a child's note key to the localized label fetched by the caller. Blank keys give an
        /// empty string, the three known keys give their label, and any other key is returned
        /// unchanged as the button text.
        /// </summary>
        private static string ResolveChildNote(string noteKey, string lighting, string speed, string properties)
        {
            if (string.IsNullOrWhiteSpace(noteKey))
            {
                return string.Empty;
            }

            // The case labels are exact and case-sensitive, so "mainlighting" would be shown as
            // written.
            switch (noteKey)
            {
                case "MainLighting":
                    return lighting;
                case "MainSpeed":
                    return speed;
                case "MainProperties":
                    return properties;
                default:
                    return noteKey;
            }
        }


        /// <summary>
        /// Builds the menu for one device. A parent button (Tag 0, Note = PID) is followed by a
        /// collapsed StackPanel tagged with the PID, which holds one child button (Tag 10, Note =
        /// PID, User = page key) per child in the device info. Unsupported PIDs add nothing. Each
        /// call adds new controls, which is why callers that rebuild call Del first and LinkSub
        /// guards the B541 entry with B541_2.
        /// </summary>
        public void Add(string PID)
        {
            // Labels are fetched before the PID check, on every call, so a language change takes
            // effect on the next Add.
            string lightingNote = GetLocalizedString("StrMainLighting");
            string speedNote = GetLocalizedString("StrMainSpeed");
            string propertiesNote = GetLocalizedString("StrProperties");

            // Device name, icon and children come from the OEM device table for this PID.
            if (!OEMManager.TryGetCurrentDevice(PID, out DeviceInfo deviceInfo))
            {
                Console.WriteLine($"Add skipped, unsupported PID: {PID}");
                return;
            }

            var Pname = deviceInfo.Pname;
            var Psvg = deviceInfo.Psvg;
            var Csvg = string.Empty;
            var Cnote = string.Empty;
            var Cuser = string.Empty;

            var PrBM = default(RadioButtonMenuIcon);
            var CrBM = default(RadioButtonMenuIcon);

            // This local shadows the stackPanel field; ChangePanel later finds this panel by its
            // Tag and stores it in the field.
            var stackPanel = new StackPanel();
            stackPanel.Tag = PID;
            // Stays hidden until ChangePanel expands the panel whose Tag matches the clicked
            // parent's Note.
            stackPanel.Visibility = Visibility.Collapsed;
            PrBM = new RadioButtonMenuIcon();
            PrBM.Click += RadioButtonMenuIcon_Click_LeftMenu;
            PrBM.Content = Pname;
            PrBM.Note = PID;
            // FindResource throws when the icon key is not in the resources, so every Psvg and
            // Csvg must name an existing Geometry resource.
            PrBM.SVGData = (Geometry)FindResource(Psvg);
            PrBM.Tag = 0;


            // A device without children gets a parent button and an empty panel; ChangePanel then
            // indexes Children[0] of that panel when its parent is clicked.
            if (deviceInfo.Children != null)
            {
                foreach (DeviceChildInfo child in deviceInfo.Children)
                {
                    Csvg = child.Csvg;
                    // The child text comes from the localized labels fetched above, not from the
                    // raw note key.
                    Cnote = ResolveChildNote(child.Cnote, lightingNote, speedNote, propertiesNote);
                    Cuser = child.Cuser;

                    CrBM = new RadioButtonMenuIcon();
                    CrBM.ChildVisibility = Visibility.Visible;
                    CrBM.Click += RadioButtonMenuIcon_Click_LeftMenu;
                    CrBM.LineVisibility = Visibility.Hidden;
                    CrBM.Note = PID;
                    // Tag 10 sends clicks to NextPage, which picks the page by User.
                    CrBM.Tag = 10;
                    CrBM.User = Cuser;

                    CrBM.Content = Cnote;
                    CrBM.SVGData = (Geometry)FindResource(Csvg);

                    stackPanel.Children.Add(CrBM);
                }
            }




            Console.WriteLine("Add " + PID);
            // Parent first, panel second: ChangePanel matches the panel by Tag, and Del removes
            // both by PID substring.
            StackPanel_LeftMenu.Children.Add(PrBM);
            StackPanel_LeftMenu.Children.Add(stackPanel);
        }


        /// <summary>
        /// Variant of Add that shows the raw child note instead of a localized label. When the PID
        /// is unknown, it still appends a blank parent button and an empty panel.
        /// </summary>
        public void Add_old(string PID)
        {
            var Pname = "AEOLUS P2";
            var Psvg = "SVG-AEOLUS P2";
            var Csvg = "SVG-LightingEffects";
            var Cnote = "Lighting";
            var Cuser = "AeolusP2Light";

            GetLocalizedString("StrMainLighting");
            GetLocalizedString("StrMainSpeed");
            GetLocalizedString("StrProperties");

            var PrBM = new RadioButtonMenuIcon();
            var CrBM = new RadioButtonMenuIcon();

            var stackPanel = new StackPanel();
            stackPanel.Tag = PID;
            stackPanel.Visibility = Visibility.Collapsed;
            // Only inside this branch does the parent button get a click handler, text, Note and
            // icon.
            if (OEMManager.TryGetCurrentDevice(PID, out DeviceInfo deviceInfo))
            {
                Pname = deviceInfo.Pname;
                Psvg = deviceInfo.Psvg;
                PrBM = new RadioButtonMenuIcon();
                PrBM.Click += RadioButtonMenuIcon_Click_LeftMenu;
                PrBM.Content = Pname;
                PrBM.Note = PID;
                PrBM.SVGData = (Geometry)FindResource(Psvg);
                PrBM.Tag = 0;

                if (deviceInfo.Children != null)
                {
                    foreach (DeviceChildInfo child in deviceInfo.Children)
                    {
                        Csvg = child.Csvg;
                        Cnote = child.Cnote;
                        Cuser = child.Cuser;

                        CrBM = new RadioButtonMenuIcon();
                        CrBM.ChildVisibility = Visibility.Visible;
                        CrBM.Click += RadioButtonMenuIcon_Click_LeftMenu;
                        CrBM.LineVisibility = Visibility.Hidden;
                        CrBM.Note = PID;
                        CrBM.Tag = 10;
                        CrBM.User = Cuser;

                        CrBM.Content = Cnote;
                        CrBM.SVGData = (Geometry)FindResource(Csvg);

                        stackPanel.Children.Add(CrBM);
                    }
                }
            }

            // Both controls are appended even when the PID lookup failed.
            Console.WriteLine("Add " + PID);
            StackPanel_LeftMenu.Children.Add(PrBM);
            StackPanel_LeftMenu.Children.Add(stackPanel);
        }

        /// <summary>
        /// Removes every top-level button whose Note contains PID and every panel whose Tag
        /// contains PID, scanning from the end so RemoveAt does not shift entries not yet visited.
        /// With children [P534, S534, P53A, S53A], Del("B534") leaves S53A and P53A, removes S534
        /// at index 1 and P534 at index 0. Matching is by substring, so any Note or Tag containing
        /// the PID text is removed.
        /// </summary>
        public void Del(string PID)
        {
            var count = StackPanel_LeftMenu.Children.Count;
            var count2 = StackPanel_LeftMenu.Children.Count;
            Console.WriteLine($"{OEMManager.Current.APP_NAME}: Del():從SELLANOR 移出該設備UI: PID: {PID} : TotalCount1: {count}");
            Console.WriteLine($"===================================");
            // First pass only logs each child's Note or Tag, numbered from 1.
            for (int i = 0; i < count; i++)
            {
                var child = StackPanel_LeftMenu.Children[i];
                if (child is RadioButtonMenuIcon)
                {
                    var note = ((RadioButtonMenuIcon)StackPanel_LeftMenu.Children[i]).Note;
                    Console.WriteLine($"{OEMManager.Current.APP_NAME}: Del():StackPanel_LeftMenu: RadioButtonIcon({i + 1}) : name: '{note}' ");
                }
                else if (child is StackPanel)
                {
                    var tag = ((StackPanel)StackPanel_LeftMenu.Children[i]).Tag?.ToString();
                    Console.WriteLine($"{OEMManager.Current.APP_NAME}: Del():StackPanel_LeftMenu: StackPanel({i + 1}) : name: '{tag}' ");
                }
            }
            Console.WriteLine($"===================================");

            // The count is read on each step because the loop removes items while it runs.
            for (int i = StackPanel_LeftMenu.Children.Count - 1; i >= 0; i--)
            {
                Console.WriteLine($"{OEMManager.Current.APP_NAME}: Del():從SELLANOR 移出該設備UI: PID: {PID} : Check:{i + 1} / {StackPanel_LeftMenu.Children.Count} =====================");
                // After a removal at i, the element that slides into i is checked again by the
                // panel test below. The i < Count guard covers removal of the last element.
                if (i < StackPanel_LeftMenu.Children.Count && StackPanel_LeftMenu.Children[i] is RadioButtonMenuIcon)
                {
                    Console.WriteLine(OEMManager.Current.APP_NAME + ": Del():RadioButtonMenuIcon Check Ok");
                    try
                    {
                        var radioButtonMenuIcon = ((RadioButtonMenuIcon)StackPanel_LeftMenu.Children[i]).Note;
                        // A null Note throws here; the catch logs it and the loop goes on.
                        if (radioButtonMenuIcon.IndexOf(PID) > -1)
                        {
                            Console.WriteLine($"{OEMManager.Current.APP_NAME}: Del():從SELLANOR 移出該設備UI: RadioButtonIcon({i + 1}) : name: '{radioButtonMenuIcon}' ");
                            StackPanel_LeftMenu.Children.RemoveAt(i);
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(OEMManager.Current.APP_NAME + ": Error in RadioButtonMenuIcon Del(): " + ex.Message);
                    }
                }

                count2 = StackPanel_LeftMenu.Children.Count;
                Console.WriteLine($"{OEMManager.Current.APP_NAME}: Del():從SELLANOR 尋找移出該設備UI: PID: {PID} : TotalCount1: {count2}");

                // Checks index i again after a possible removal; the guard stops indexing past the
                // end.
                if (i < StackPanel_LeftMenu.Children.Count && StackPanel_LeftMenu.Children[i] is StackPanel)
                {
                    Console.WriteLine(OEMManager.Current.APP_NAME + ": Del():StackPanel Check Ok");
                    try
                    {
                        // Tag?.ToString() gives null for an untagged panel, so IndexOf throws and
                        // is logged.
                        var stackPanel = ((StackPanel)StackPanel_LeftMenu.Children[i]).Tag?.ToString();
                        if (stackPanel.IndexOf(PID) > -1)
                        {
                            StackPanel_LeftMenu.Children.RemoveAt(i);
                            Console.WriteLine($"{OEMManager.Current.APP_NAME}: Del():從SELLANOR 移出該設備UI: StackPanel({i + 1}) : name: '{stackPanel}' ");
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(OEMManager.Current.APP_NAME + ": Error in StackPanel Del(): " + ex.Message);
                    }

                }
            }
        }

        /// <summary>
        /// Forward-scanning variant of Del that removes by reference through Remove instead of
        /// RemoveAt.
        /// </summary>
        public void Del_2(string PID)
        {
            var count = StackPanel_LeftMenu.Children.Count;
            Console.WriteLine($"{OEMManager.Current.APP_NAME}: Del():從SELLANOR 移出該設備UI: PID: {PID} : {count}");

            for (int i = 0; i < StackPanel_LeftMenu.Children.Count; i++)
            {
                var child = StackPanel_LeftMenu.Children[i];

                if (child is RadioButtonMenuIcon radioButtonMenuIcon)
                {
                    try
                    {
                        var note = radioButtonMenuIcon.Note as string;
                        if (note.IndexOf(PID) > -1)
                        {
                            Console.WriteLine($"{OEMManager.Current.APP_NAME}: Del():從SELLANOR 移出該設備UI: RadioButtonIcon({i}) : name: {note} ");
                            StackPanel_LeftMenu.Children.Remove(radioButtonMenuIcon);
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(OEMManager.Current.APP_NAME + ": Error in RadioButtonMenuIcon Del(): " + ex.Message);
                    }
                }
                else if (child is StackPanel stackPanel)
                {
                    try
                    {
                        var tag = stackPanel.Tag?.ToString();
                        if (tag.IndexOf(PID) > -1)
                        {
                            StackPanel_LeftMenu.Children.Remove(stackPanel);
                            Console.WriteLine($"{OEMManager.Current.APP_NAME}: Del():從SELLANOR 移出該設備UI: StackPanel({i}) : name: {tag}");
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(OEMManager.Current.APP_NAME + ": Error in StackPanel Del(): " + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Forward-scanning variant of Del that casts each child to both a button and a panel,
        /// letting the failed cast throw and be logged.
        /// </summary>
        public void Del_1(string PID)
        {
            var count = StackPanel_LeftMenu.Children.Count;
            Console.WriteLine($"{OEMManager.Current.APP_NAME}: Del():從SELLANOR 移出該設備UI: PID: {PID} : TotalCount1: {count}");
            Console.WriteLine($"===================================");
            for (int i = 0; i < count; i++)
            {
                var child = StackPanel_LeftMenu.Children[i];
                if (child is RadioButtonMenuIcon)
                {
                    var note = ((RadioButtonMenuIcon)StackPanel_LeftMenu.Children[i]).Note;
                    Console.WriteLine($"{OEMManager.Current.APP_NAME}: Del():StackPanel_LeftMenu: RadioButtonIcon({i + 1}) : name: '{note}' ");
                }
                else if (child is StackPanel)
                {
                    var tag = ((StackPanel)StackPanel_LeftMenu.Children[i]).Tag?.ToString();
                    Console.WriteLine($"{OEMManager.Current.APP_NAME}: Del():StackPanel_LeftMenu: StackPanel({i + 1}) : name: '{tag}' ");
                }
            }
            Console.WriteLine($"===================================");

            for (int i = 0; i < StackPanel_LeftMenu.Children.Count; i++)
            {
                Console.WriteLine($"{OEMManager.Current.APP_NAME}: Del():從SELLANOR 移出該設備UI: PID: {PID} : TotalCount:{i + 1} / {count} =====================");
                if (StackPanel_LeftMenu.Children[i] is RadioButtonMenuIcon)
                {
                    Console.WriteLine(OEMManager.Current.APP_NAME + ": Del():RadioButtonMenuIcon Check Ok");

                }
                try
                {
                    var radioButtonMenuIcon = (RadioButtonMenuIcon)StackPanel_LeftMenu.Children[i];

                    var note = radioButtonMenuIcon.Note;
                    if (note.IndexOf(PID) > -1)
                    {
                        Console.WriteLine($"{OEMManager.Current.APP_NAME}: Del():從SELLANOR 移出該設備UI: RadioButtonIcon({i + 1}) : name: '{note}' ");
                        StackPanel_LeftMenu.Children.Remove(radioButtonMenuIcon);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(OEMManager.Current.APP_NAME + ": Error in RadioButtonMenuIcon Del(): " + ex.Message);
                }

                var count2 = StackPanel_LeftMenu.Children.Count;
                Console.WriteLine($"{OEMManager.Current.APP_NAME}: Del():從SELLANOR 移出該設備UI: PID: {PID} : TotalCount2: {count2}");

                if (StackPanel_LeftMenu.Children[i] is StackPanel)
                {
                    Console.WriteLine(OEMManager.Current.APP_NAME + ": Del():StackPanel Check Ok");
                }
                try
                {
                    var stackPanel = (StackPanel)StackPanel_LeftMenu.Children[i];
                    var tag = stackPanel.Tag?.ToString();
                    if (tag.IndexOf(PID) > -1)
                    {
                        StackPanel_LeftMenu.Children.Remove(stackPanel);
                        Console.WriteLine($"{OEMManager.Current.APP_NAME}: Del():從SELLANOR 移出該設備UI: StackPanel({i + 1}) : name: '{tag}' ");
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(OEMManager.Current.APP_NAME + ": Error in StackPanel Del(): " + ex.Message);
                }

            }
        }


        #region PreMove FPS
        /// <summary>
        /// Makes RBM the checked parent. It unchecks the previous parent and child and collapses
        /// the previously expanded panel if its Tag differs. It then expands the panel tagged with
        /// RBM's Note and checks that panel's first child button. The page shown does not change
        /// here; only selection and visibility do.
        /// </summary>
        private void ChangePanel(RadioButtonMenuIcon RBM)
        {
            String noteG = RBM.Note;
            // Works on the first call as well, because both fields start as dummy buttons.
            radioButtonMenuIcon_Parent.IsChecked = false;
            radioButtonMenuIcon_Child.IsChecked = false;
            radioButtonMenuIcon_Parent = RBM;
            // A fresh dummy child keeps Note reads in NextPage free of null checks until a real
            // child is chosen.
            radioButtonMenuIcon_Child = new RadioButtonMenuIcon();

            if (!noteG.Equals("HOME") | !noteG.Equals("SETTINGS"))
            {
                var note = radioButtonMenuIcon_Parent.Note.ToString();

                // The expanded panel stays open when the same parent is clicked again.
                if (!stackPanel.Tag.Equals(note))
                {
                    stackPanel.Visibility = Visibility.Collapsed;
                }

                // Every panel tagged with the Note is expanded and becomes the tracked panel; Add
                // gives each panel one Tag, so normally only one matches.
                foreach (var child in StackPanel_LeftMenu.Children)
                {
                    var stackPanel = child as StackPanel;

                    if (stackPanel != null && stackPanel.Tag.Equals(note))
                    {
                        // The panel must hold at least one child button here. Checking it shows
                        // which sub-page is preselected, although content is not loaded.
                        radioButtonMenuIcon_Child = (RadioButtonMenuIcon)stackPanel.Children[0];
                        radioButtonMenuIcon_Child.IsChecked = true;
                        this.stackPanel = stackPanel;
                        this.stackPanel.Visibility = Visibility.Visible;
                    }
                }
            }
        }

        /// <summary>
        /// Opens a device sub-page by the child button's User key. Some pages are created on first
        /// use with the current handle. Others are pre-built display pages taken from their fields,
        /// which may be null and would leave the area blank. HelpWeb is updated for most keys. The
        /// last block moves the menu checks to RBM and its parent.
        /// </summary>
        private void NextPage(RadioButtonMenuIcon RBM)
        {
            Console.WriteLine($"{OEMManager.Current.APP_NAME}: NextPage '{RBM.User}'");
            // An unknown User key changes neither content nor HelpWeb, but the selection sync
            // below still runs.
            switch (RBM.User)
            {
                case "AeolusP2Light":
                    // LinkSub usually builds these pages when the device connects; creating them
                    // here only covers a page that was never built.
                    if (aeolusP2Light == null)
                    {
                        aeolusP2Light = new AeolusP2Light(hIDB5342);
                        aeolusP2Light.hookPage2Main += HookPage2Main;
                        Application.Current.Properties["aeolusP2Light"] = aeolusP2Light;
                    }
                    contentControl.Content = aeolusP2Light;
                    HelpWeb = "https://www.vendor.example/Software/SellaNor/Aeolus_P2";
                    break;
                case "AeolusP2FanSpeed":
                    if (aeolusP2FanSpeed == null)
                    {
                        aeolusP2FanSpeed = new AeolusP2FanSpeed(hIDB5342, this);
                    }
                    contentControl.Content = aeolusP2FanSpeed;
                    HelpWeb = "https://www.vendor.example/Software/SellaNor/Aeolus_P2";
                    break;
                case "AURA LCD Display":
                    // Pre-built display pages are shown as stored; LinkSub creates them when their
                    // PID first comes online.
                    contentControl.Content = lAuraLCDMain;
                    HelpWeb = "https://www.vendor.example/Software/SellaNor/AURA_LCD_Display";
                    break;
                case "ATLAS Digital Display":
                    if (atlasDigital2 == null)
                    {
                        atlasDigital2 = new AtlasDigital2(hIDB538III);
                    }
                    contentControl.Content = atlasDigital2;
                    HelpWeb = "https://www.vendor.example/Software/SellaNor/ATLAS_Digital";
                    break;
                case "BOREAS Digital Display":
                    if (boreasM2 == null)
                    {
                        boreasM2 = new BoreasDigital(hIDB53A, this);
                    }
                    contentControl.Content = boreasM2;
                    HelpWeb = "https://www.vendor.example/Software/SellaNor/BOREAS_Digital";
                    break;
                case "CHIONE Digital Display":
                    if (chioneDigital == null)
                    {
                        chioneDigital = new ChioneDigital(hIDB53C, this);
                    }
                    contentControl.Content = chioneDigital;
                    HelpWeb = "https://www.vendor.example/Software/SellaNor/CHIONE_Digital";
                    break;
                case "HERMES M7":
                    // Both keys share one page. If LinkSub has not yet created it, it is created
                    // here with mode 2 in API_Type, the same value LinkSub uses when only B542 is
                    // present. These cases leave HelpWeb as it was.
                    if (hermesM7Main == null)
                    {
                        hermesM7Main = new HermesM7Main(this);
                        hermesM7Main.API_Type(hIDB541, hIDB542, 2);
                    }
                    contentControl.Content = hermesM7Main;

                    break;
                case "HERMES M7 2":
                    if (hermesM7Main == null)
                    {
                        hermesM7Main = new HermesM7Main(this);
                        hermesM7Main.API_Type(hIDB541, hIDB542, 2);
                    }
                    contentControl.Content = hermesM7Main;
                    break;
                case "AI LCD Display":
                    contentControl.Content = lAIAuraLCDMain;
                    HelpWeb = "https://www.vendor.example/Software/SellaNor/AIAURA_LCD_Display";

                    break;
                case "TALVIVIK EL Digital Display":
                    if (chioneDigital == null)
                    {
                        chioneDigital = new ChioneDigital(hIDB53C, this);
                    }
                    contentControl.Content = chioneDigital;
                    HelpWeb = "https://www.vendor.example/Software/SellaNor/CHIONE_Digital";
                    break;
                case "AURA Lite II LCD Display":
                    contentControl.Content = lAuraLite2LCDMain;
                    HelpWeb = "https://www.vendor.example/Software/SellaNor/AURA_LITE_II_LCDDisplay";
                    break;
                case "AURA DRAVOLIN LCD Display":
                    contentControl.Content = lAuraKKLCDMain;
                    HelpWeb = "https://www.vendor.example/Software/SellaNor/KKAURA_LCD_Display";
                    break;
                case "HeliosP2":
                    contentControl.Content = lHeliosP2Main;
                    break;
                case "CHIONE LCD Display":
                    contentControl.Content = lChioneLCDMain;
                    HelpWeb = "https://www.vendor.example/Software/SellaNor/CHIONE_LCD_Display";
                    break;
                case "BOREAS LCD Display":
                    contentControl.Content = lBoreasLCDMain;
                    HelpWeb = "https://www.vendor.example/Software/SellaNor/BOREAS_LCD_Display";
                    break;
                case "ATLAS LCD Display":
                    contentControl.Content = lAtlasLCDMain;
                    HelpWeb = "https://www.vendor.example/Software/SellaNor/ATLAS_LCD_Display";
                    break;
                case "CHIONE VA Display":
                    if (chioneVa == null)
                    {
                        chioneVa = new ChioneVAstn(hIDB533, this);
                    }
                    contentControl.Content = chioneVa;
                    HelpWeb = "https://www.vendor.example/Software/SellaNor/CHIONE_VA_Display";
                    break;
                case "AURA LITE Digital":
                    if (_auraLiteIIdigital == null)
                    {
                        _auraLiteIIdigital = new auraLiteIIdigital(hIDB54D);
                    }
                    contentControl.Content = _auraLiteIIdigital;
                    break;
                case "CHIONE LCD 6 Display":
                    contentControl.Content = lChioneLCD6Main;
                    HelpWeb = "https://www.vendor.example/Software/SellaNor/CHIONE_LCD_6_Display";
                    break;
                case "CHIONE LCD 5 Display":
                    contentControl.Content = lChioneLCD5Main;
                    HelpWeb = "https://www.vendor.example/Software/SellaNor/CHIONE_LCD_5_Display";
                    break;
                case "CHIONE LCD 4 Display":
                    contentControl.Content = lChioneLCD4Main;
                    HelpWeb = "https://www.vendor.example/Software/SellaNor/CHIONE_LCD_4_Display";
                    break;
                case "CHIONE LCD 2 Display":
                    contentControl.Content = lChioneLCD2Main;
                    HelpWeb = "https://www.vendor.example/Software/SellaNor/CHIONE_LCD_2_Display";
                    break;
            }
            // A child of the same device as the current child only replaces the tracked child; the
            // parent stays checked.
            if (radioButtonMenuIcon_Child.Note.Equals(RBM.Note))
            {
                radioButtonMenuIcon_Child = RBM;
            }
            else
            {
                radioButtonMenuIcon_Parent.IsChecked = false;
                radioButtonMenuIcon_Child.IsChecked = false;
                // Children mixes buttons and panels. The cast throws InvalidCastException for each
                // panel, which is caught and logged, so only buttons are compared with RBM's PID.
                foreach (var obj in StackPanel_LeftMenu.Children)
                {
                    try
                    {
                        // Every parent button whose Note equals the PID gets checked, and the last
                        // one becomes the tracked parent.
                        var radioButtonMenuIcon = (RadioButtonMenuIcon)obj;
                        if (radioButtonMenuIcon.Note.Equals(RBM.Note))
                        {
                            radioButtonMenuIcon_Parent = radioButtonMenuIcon;
                            radioButtonMenuIcon_Parent.IsChecked = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"{OEMManager.Current.APP_NAME}: Error in StackPanel_LeftMenu: {ex.Message}");
                    }
                }

                radioButtonMenuIcon_Child = RBM;

            }
        }
        #endregion

        #region from FPS (HookHidToMain HookPage2Main ToolPage)
        /// <summary>
        /// Callback passed to every HID handle constructor in LinkSub. Its body is empty, so the
        /// handles' notifications are received and ignored.
        /// </summary>
        public void HookHidToMain(string pid, int me)
        {

        }

        #endregion

        /// <summary>
        /// Subscribed to each AeolusP2Light page; its body is empty, so the page's notifications
        /// are received and ignored.
        /// </summary>
        public void HookPage2Main(string pidpage, int me)
        {

        }

        /// <summary>
        /// Shows (0) or clears (1) the tool page in the second content area; other values do
        /// nothing. The tool is created once and bound to the light page's HookQuantity. LinkSub
        /// sets it back to null when B534 reconnects, so the next call binds it to the new light
        /// page.
        /// </summary>
        public void ToolPage(int i)
        {
            switch (i)
            {
                case 0:
                    if (aeolusP2Tool == null)
                    {
                        aeolusP2Tool = new AeolusP2Tool();
                        // aeolusP2Light must already exist the first time case 0 runs.
                        aeolusP2Tool.hook = new AeolusP2Tool.HookQuantity(aeolusP2Light.HookQuantity);
                    }
                    contentControl2.Content = aeolusP2Tool;
                    break;
                case 1:
                    // Clearing the second content area keeps aeolusP2Tool, so the next case 0 call
                    // shows the same instance.
                    contentControl2.Content = null;
                    break;

            }
        }








        /// <summary>
        /// Rebuilds the menu entries of every online device so their labels are fetched again in
        /// the new language. COM PIDs are tested through WMI and HID PIDs through the HID scanner.
        /// If the HID list contains both B541 and B542, entries whose Note contains "B541" are
        /// removed at the end, while B542's entries stay.
        /// </summary>
        private void Service_OnChangeLanguage(string lang)
        {
            bool B541_Node = false, B542_Node = false;
            
            // Del before Add stops the rebuild from doubling an entry.
            foreach (string pid in OEMManager.Current.ComPids)
            {
                if (PIDOnline(pid))
                {
                    Del(pid);
                    Add(pid);
                }
            }
            // Each IsUsbOnline call rescans all HID devices.
            foreach (string pid in OEMManager.Current.HidPids)
            {
                if (IsUsbOnline(pid))
                {
                    Del(pid);
                    Add(pid);
                }
                //刪除 2.0 UI
                if (pid.Equals("B541", StringComparison.OrdinalIgnoreCase))
                {
                    B541_Node = true;

                }
                if (pid.Equals("B542", StringComparison.OrdinalIgnoreCase))
                {
                    B542_Node = true;

                }
                
            }
            //最後處理舊版UI刪除工作
            
            if ( B541_Node & B542_Node )
            {
                // The two flags record that both PIDs are listed, not that they are online.
                Del("B541");
            }
        }

        /// <summary>
        /// Rescans HID devices, logs every PID found, then returns true for the first
        /// case-insensitive match. For example, "b53a" matches a device reported as "B53A".
        /// </summary>
        private bool IsUsbOnline(string currentPid)
        {
            bool isOnline = false;

            // 更新設備狀態
            uSB_Online.Find();
            Console.WriteLine("IsUsbOnline ");

            // 輸出已找到的設備
            foreach (var device in uSB_Online.ListHIDPorts)
            {
                Console.WriteLine("IsUsbOnline " + device.PID.ToLower());
            }

            // 判斷當前 PID 的設備是否在線上
            foreach (var device in uSB_Online.ListHIDPorts)
            {
                // Both sides are lowered, so the table and the scanner may use different letter
                // case.
                if (currentPid.ToLower().Equals(device.PID.ToLower()))
                {
                    isOnline = true;
                    break; // 找到後可以直接退出循環
                }
            }

            return isOnline;
        }
        /// <summary>
        /// Creates the scanner and listener, then probes a fixed list of PIDs and replays a plug-in
        /// event for each one present. Hook_UsbListen routes a PID only if the OEM manager lists it
        /// as COM or HID, so a probed PID in neither list does nothing.
        /// </summary>
        private void UsbInit()
        {
            uSB_Online = new USB_Online();
            // USBListenter calls UsbInit again if lis is null when a device change arrives.
            lis = new USB_Listener(this, Hook_UsbListen);




            // 判斷 HID 設備是否在線上
            var (isOnline1, devicePath1, firmware_H1, firmware_L1) = UsbOnline_HID("B534");
            // Only the online flag of each probe is used; Hook_UsbListen probes again before
            // linking.
            if (isOnline1) { Hook_UsbListen("", "B534", "", 1); }

            var (isOnline2, devicePath2, firmware_H2, firmware_L2) = UsbOnline_HID("B53A");
            if (isOnline2) { Hook_UsbListen("", "B53A", "", 1); }

            var (isOnline3, devicePath3, firmware_H3, firmware_L3) = UsbOnline_HID("B538");
            if (isOnline3) { Hook_UsbListen("", "B538", "", 1); }

            var (isOnline4, devicePath4, firmware_H4, firmware_L4) = UsbOnline_HID("B53C");
            if (isOnline4) { Hook_UsbListen("", "B53C", "", 1); }


            // 判斷 COM 設備是否在線上
            if (PIDOnline("B53D")) { Hook_UsbListen("", "B53D", "", 1); }
            // Serial devices are tested with a synchronous WMI query on this thread, one query per
            // PID.
            if (PIDOnline("B53B")) { Hook_UsbListen("", "B53B", "", 1); }
            if (PIDOnline("B547")) { Hook_UsbListen("", "B547", "", 1); }
            if (PIDOnline("B551")) { Hook_UsbListen("", "B551", "", 1); }
            // This PID is queried under the second vendor filter (PIDOnline2); the others use the
            // first.
            if (PIDOnline2("0111")) { Hook_UsbListen("", "0111", "", 1); }
            if (PIDOnline("B548")) { Hook_UsbListen("", "B548", "", 1); }
            if (PIDOnline("B54B")) { Hook_UsbListen("", "B54B", "", 1); }
            if (PIDOnline("B54C")) { Hook_UsbListen("", "B54C", "", 1); }
            if (PIDOnline("B54F")) { Hook_UsbListen("", "B54F", "", 1); }
            if (PIDOnline("B54E")) { Hook_UsbListen("", "B54E", "", 1); }
            if (PIDOnline("B540")) { Hook_UsbListen("", "B540", "", 1); }
            if (PIDOnline("B541")) { Hook_UsbListen("", "B541", "", 1); }
            if (PIDOnline("B542")) { Hook_UsbListen("", "B542", "", 1); }

            //    Chione lll HID
            var (isOnline5, devicePath5, firmware_H5, firmware_L5) = UsbOnline_HID("B533");
            if (isOnline5) { Hook_UsbListen("", "B533", "", 1); }
            var (isOnline6, devicePath6, firmware_H6, firmware_L6) = UsbOnline_HID("B54D");
            if (isOnline6) { Hook_UsbListen("", "B54D", "", 1); }
            // B550 is probed through WMI here, unlike the HID-scanner probes above.
            if (PIDOnline("B550")) { Hook_UsbListen("", "B550", "", 1); }

        }


        /// <summary>
        /// Routes a plug event by PID class. The COM test comes first, so a PID listed as both goes
        /// to the COM path, and a PID in neither list is dropped.
        /// </summary>
        private void Hook_UsbListen(string vid, string pid, string port, int plug)
        {
            // Hook_UsbListen_COM returns a Task that is not awaited, so this method returns before
            // the WMI query finishes and LinkSub runs once the awaits complete.
            if (OEMManager.IsComPid(pid))
            {
                Hook_UsbListen_COM(vid, pid, port, plug);
                return;
            }

            if (OEMManager.IsHidPid(pid))
            {
                Hook_UsbListen_HID(vid, pid, port, plug);
                return;
            }
        }

        /// <summary>
        /// Probes the HID scanner, and when the result disagrees with the event, probes once more
        /// after 200 ms, keeping the second answer whatever it is. For example, plug 1 with a first
        /// probe of false (not yet enumerated) sleeps, then a second probe of true links the device
        /// as online. LinkSub gets the final state.
        /// </summary>
        private void Hook_UsbListen_HID(string vid, string pid, string port, int plug)
        {
            var (isOnline, devicePath, firmware_H, firmware_L) = UsbOnline_HID(pid);
            // Disagreement means the device is still visible on an unplug event, or not yet
            // visible on a plug event.
            bool online_DisConnect = (isOnline && plug == 0);
            bool online_Connect = (!isOnline && plug == 1);
            Console.WriteLine($"{OEMManager.Current.APP_NAME}: Hook_UsbListen_HID(): PID:{pid} Port:{port} Plug:{plug} isOnline:{isOnline}");
            if (online_DisConnect | online_Connect)
            {
                // Thread.Sleep blocks the calling thread for the 200 ms wait.
                System.Threading.Thread.Sleep(200);
                (bool try_isOnline, string try_DevicePath, int try_firmware_H, int try_firmware_L) = UsbOnline_HID(pid);
                isOnline = try_isOnline;
                devicePath = try_DevicePath;
                firmware_H = try_firmware_H;
                firmware_L = try_firmware_L;


                Console.WriteLine($"{OEMManager.Current.APP_NAME}: Hook_UsbListen_HID() Try Again: PID:{pid} Port:{port} Plug:{plug} isOnline:{isOnline}");
            }
            // Passes the path and firmware version of the first matching HID entry, or an empty
            // path and zeros when offline.
            LinkSub(pid, isOnline, devicePath, firmware_H, firmware_L);
            Console.WriteLine($"Hook_UsbListen {uSB_Online.ListHIDPorts.Count}");
        }

        /// <summary>
        /// USB HID設備拔插處理, 多執行緒版本
        /// </summary>
        /// <param name="vid"></param>
        /// <param name="pid"></param>
        /// <param name="port"></param>
        /// <param name="plug"></param>
        /// <returns></returns>
        public async Task Hook_UsbListen_HID_A(string vid, string pid, string port, int plug)
        {
            // Same probe, wait and re-probe logic as Hook_UsbListen_HID, but run on a thread-pool
            // thread, so LinkSub is called from that thread.
            await Task.Run(() =>
            {
                var (isOnline, devicePath, firmware_H, firmware_L) = UsbOnline_HID(pid);

                bool online_DisConnect = (isOnline && plug == 0);
                bool online_Connect = (!isOnline && plug == 1);
                if (online_DisConnect | online_Connect)
                {
                    System.Threading.Thread.Sleep(200);
                    (bool try_isOnline, string try_DevicePath, int try_firmware_H, int try_firmware_L) = UsbOnline_HID(pid);
                    isOnline = try_isOnline;
                    devicePath = try_DevicePath;
                    firmware_H = try_firmware_H;
                    firmware_L = try_firmware_L;
                }
                LinkSub(pid, isOnline, devicePath, firmware_H, firmware_L);
                Console.WriteLine($"Hook_UsbListen {uSB_Online.ListHIDPorts.Count}");

            });
        }
        /// <summary>
        /// USB COM設備拔插處理, 多執行緒版本
        /// </summary>
        /// <param name="vid"></param>
        /// <param name="pid"></param>
        /// <param name="port"></param>
        /// <param name="plug"></param>
        /// <returns></returns>
        public async Task Hook_UsbListen_COM(string vid, string pid, string port, int plug)
        {
            // Times the whole check for the final log line.
            Stopwatch stopwatch = Stopwatch.StartNew();

            bool isDeviceOnline = false;

            // 嘗試檢測設備是否在線
            if (pid == "0111")
            {
                // PID "0111" is looked up under the second vendor filter; every other PID uses the
                // first.
                isDeviceOnline = await COMDeviceOnlineAsync2(pid);
            }
            else
            {
                isDeviceOnline = await COMDeviceOnlineAsync(pid);
            }


            // A probe that disagrees with the event (online on unplug, offline on plug) triggers
            // one retry.
            bool conditionA = isDeviceOnline && plug == 0;
            bool conditionB = !isDeviceOnline && plug == 1;

            Console.WriteLine($"{OEMManager.Current.APP_NAME}: Hook_UsbListen_COM(): PID:{pid} Port:{port} Plug:{plug} isDeviceOnline:{isDeviceOnline}");
            if (conditionA || conditionB)
            {
                // Task.Delay waits without blocking the thread, unlike the Sleep on the HID path.
                await Task.Delay(200);
                // 重新嘗試檢測設備是否在線
                if (pid == "0111")
                {
                    isDeviceOnline = await COMDeviceOnlineAsync2(pid);
                }
                else
                {
                    isDeviceOnline = await COMDeviceOnlineAsync(pid);
                }
                Console.WriteLine($"{OEMManager.Current.APP_NAME}: Hook_UsbListen_COM() Try Again: PID:{pid} Port:{port} Plug:{plug} isOnline:{isDeviceOnline}");
            }

            // Both branches pass the final state to LinkSub with an empty path and zero firmware,
            // since serial devices have no HID path.
            if (isDeviceOnline)
            {
                Console.WriteLine(OEMManager.Current.APP_NAME + ": COM Device online:" + pid);
                LinkSub(pid, isDeviceOnline, "", 0, 0);
            }
            else
            {
                Console.WriteLine(OEMManager.Current.APP_NAME + ": COM Device offline:" + pid);
                LinkSub(pid, isDeviceOnline, "", 0, 0);
            }
            stopwatch.Stop();
            Console.WriteLine($"{OEMManager.Current.APP_NAME}: Hook_UsbListen {uSB_Online.ListHIDPorts.Count}  :  {stopwatch.ElapsedMilliseconds} ms");
        }


        /// <summary>
        /// Runs a WMI query on a worker thread for Plug and Play entities whose DeviceID contains
        /// USB\VID_1B80&amp;PID_&lt;pid&gt;. Returns true as soon as one instance reports Status
        /// "OK"; no match or no OK entry gives false.
        /// </summary>
        private async Task<bool> COMDeviceOnlineAsync(string pid)
        {
            return await Task.Run(() =>
            {
                // The C# text \\\\ becomes \\ in the query, which WQL reads as one backslash; %
                // matches any text on both sides.
                using (var lstComPort = new ManagementObjectSearcher($"SELECT * FROM Win32_PnPEntity WHERE DeviceID LIKE '%USB\\\\VID_1B80&PID_{EscapeWql(pid)}%'"))
                {
                    var collection01 = lstComPort.Get();
                    foreach (var o in collection01)
                    {
                        // A device that is present but reports any other status counts as offline.
                        if ((string)o.GetPropertyValue("Status") == "OK")
                        {
                            return true;
                        }
                    }
                }
                return false;
            });
        }
        /// <summary>
        /// Same query as COMDeviceOnlineAsync under the second vendor filter; used only for PID
        /// "0111".
        /// </summary>
        private async Task<bool> COMDeviceOnlineAsync2(string pid)
        {
            return await Task.Run(() =>
            {
                using (var lstComPort = new ManagementObjectSearcher($"SELECT * FROM Win32_PnPEntity WHERE DeviceID LIKE '%USB\\\\VID_1D6B&PID_{EscapeWql(pid)}%'"))
                {
                    var collection01 = lstComPort.Get();
                    foreach (var o in collection01)
                    {
                        if ((string)o.GetPropertyValue("Status") == "OK")
                        {
                            return true;
                        }
                    }
                }
                return false;
            });
        }



        /// <summary>
        /// Rescans HID devices and returns the first entry whose PID matches regardless of case,
        /// with its device path and firmware high and low parts. With no match it returns false, an
        /// empty path and zeros.
        /// </summary>
        private (bool isOnline, string devicePath, int firmware_H, int firmware_L) UsbOnline_HID(string pid)
        {
            // 更新設備狀態
            uSB_Online.Find();

            // 遍歷設備以檢查在線狀態
            foreach (var device in uSB_Online.ListHIDPorts)
            {
                // The first match wins, so a second device with the same PID is not reported.
                if (pid.ToLower().Equals(device.PID.ToLower()))
                {
                    Console.WriteLine($"UsbOnline_HID {pid} {device.FirmwareVer_H} {device.FirmwareVer_L}");
                    return (true, device.DevicePath, device.FirmwareVer_H, device.FirmwareVer_L);
                }
            }
            // Callers treat an empty path with false as offline and pass it on unchanged.
            return (false, "", 0, 0);
        }

        /// <summary>
        /// Central place where device state becomes handles, pages and menu entries. B541 and B542
        /// are handled together and the method returns. For the other PIDs, an offline device first
        /// loses its menu entry, and the home page is shown if it was on screen. The switch then
        /// stops HID handles on disconnect, or on connect builds a new handle or reuses a display
        /// page and adds the menu entry.
        /// </summary>
        public void LinkSub(string pid, bool bIsOnline, String sDevPath, int VerH, int VerL)
        {
            Console.WriteLine($"{OEMManager.Current.APP_NAME}: LinkSub(): PID:{pid} Online:{bIsOnline} Path:{sDevPath}");
            /*HermesM7*/
            if (pid.Equals("B541") | pid.Equals("B542"))
            {
                // The incoming bIsOnline and path are not used for this pair; both interfaces are
                // probed again below.
                bool boolB541 = false;
                String devicePathB541 = "";
                bool boolB542 = false;
                String devicePathB542 = "";

                // The firmware of each interface is probed separately and later given to that
                // interface's handle.
                var (isOnline541, devicePath541, firmware_H541, firmware_L541) = UsbOnline_HID("B541");
                boolB541 = isOnline541;
                devicePathB541 = devicePath541;
                Console.WriteLine($" #B541 {boolB541} {devicePathB541}");

                var (isOnline542, devicePath542, firmware_H542, firmware_L542) = UsbOnline_HID("B542");
                boolB542 = isOnline542;
                devicePathB542 = devicePath542;
                Console.WriteLine($" #B542 {boolB542} {devicePathB542}");

                // An absent interface's handle is set to null without StopThread.
                if (boolB541 == false) { hIDB541 = null; }
                if (boolB542 == false) { hIDB542 = null; }

                // Handles are created only when missing, so an interface that stays connected
                // keeps its existing handle.
                if (boolB541 & hIDB541 == null) { hIDB541 = new HIDB541(devicePathB541, HookHidToMain, firmware_H541, firmware_L541); }
                // Each handle receives the firmware version probed for its own device.
                if (boolB542 & hIDB542 == null) { hIDB542 = new HIDB542(devicePathB542, HookHidToMain, firmware_H542, firmware_L542); }


                // The existing page is given the current handles with mode 0 before the mode is
                // chosen below.
                if (hermesM7Main != null) { hermesM7Main.API_Type(hIDB541, hIDB542, 0); }

                // Created here if NextPage has not created it yet, so the branches below can call
                // API_Type.
                if (hermesM7Main == null) { hermesM7Main = new HermesM7Main(this); }

                // & binds tighter than |, so this test reduces to boolB541. Mode 1 means B541 is
                // present (with or without B542), mode 2 means only B542, and mode -1 means
                // neither. For example, B542 plugged in alone takes the else branch with mode 2.
                if (boolB541 & boolB542 | boolB541)
                {
                    if (B541_2 == 0)
                    {
                        Add("B541"); B541_2 = 1;
                    }
                    hermesM7Main.API_Type(hIDB541, hIDB542, 1);
                    Console.WriteLine($" #B541 1");
                }
                else
                {
                    // Both present modes add one menu entry keyed "B541"; B541_2 stops a second
                    // Add.
                    if (boolB542)
                    {
                        if (B541_2 == 0)
                        {
                            Add("B541"); B541_2 = 1;
                        }
                        hermesM7Main.API_Type(hIDB541, hIDB542, 2);
                        Console.WriteLine($" #B541 2");
                    }
                    else
                    {
                        // With both interfaces gone, the entry is removed, the flag resets, and
                        // the home page is shown if this device was on screen.
                        hermesM7Main.API_Type(hIDB541, hIDB542, -1);
                        Del("B541");
                        B541_2 = 0;
                        if (LeftMenuNote.Equals("B541")) { GoToHome(); }
                        Console.WriteLine($" #B541 -1 " + LeftMenuNote + "  " + pid);
                    }
                }

                return;
            }

            // Menu removal for every other PID happens here, before the switch, so the offline
            // branches below only release handles.
            if (bIsOnline == false)
            {
                Del(pid);
                if (LeftMenuNote.Equals(pid)) { GoToHome(); }
            }


            // PIDs not listed here get only the offline menu removal above; an online unknown PID
            // does nothing.
            switch (pid)
            {
                // HID devices follow one pattern. Offline stops and clears the handle. Online
                // builds a new handle, discards the device's pages and rebuilds them with that
                // handle, then adds the menu entry.
                case "B534":
                    if (bIsOnline == false)
                    {
                        if (hIDB5342 != null) { hIDB5342.StopThread(); }
                        hIDB5342 = null;
                    }
                    else
                    {
                        // A new handle is created on every online call.
                        hIDB5342 = new HIDB534II(sDevPath, HookHidToMain);
                        aeolusP2Light = null;
                        aeolusP2FanSpeed = null;
                        aeolusP2Tool = null;

                        // The pages were set to null just above, so both are rebuilt with the new
                        // handle.
                        if (aeolusP2Light == null)
                        {
                            aeolusP2Light = new AeolusP2Light(hIDB5342);
                            aeolusP2Light.hookPage2Main += HookPage2Main;
                            Application.Current.Properties["aeolusP2Light"] = aeolusP2Light;
                        }

                        if (aeolusP2FanSpeed == null)
                        {
                            aeolusP2FanSpeed = new AeolusP2FanSpeed(hIDB5342, this);
                        }
                        Add(pid);
                    }
                    return;

                case "B53A":
                    if (bIsOnline == false)
                    {
                        if (hIDB53A != null) { hIDB53A.StopThread(); }
                        hIDB53A = null;
                    }
                    else
                    {
                        hIDB53A = new HIDB53AII(sDevPath, HookHidToMain);
                        // Each connection subscribes the new handle to CPU-ID updates; cpuid must
                        // already exist, which Window_Loaded ensures.
                        cpuid.hookup += new CPUID.HookUp(hIDB53A.HookCpuIdUp);
                        boreasM2?.ExitControl();
                        boreasM2 = null;

                        if (boreasM2 == null)
                        {
                            boreasM2 = new BoreasDigital(hIDB53A, this);
                        }
                        Add(pid);

                    }
                    return;

                case "B538":
                    if (bIsOnline == false)
                    {
                        if (hIDB538III != null) { hIDB538III.StopThread(); }
                        hIDB538III = null;
                    }
                    else
                    {

                        // This handle is created without a device path, unlike the other HID
                        // handles.
                        hIDB538III = new HIDB538III();
                        atlasDigital2?.ExitControl();
                        atlasDigital2 = null;
                        if (atlasDigital2 == null)
                        {
                            atlasDigital2 = new AtlasDigital2(hIDB538III);
                        }
                        Add(pid);

                    }
                    return;
                case "B53C":
                    if (bIsOnline == false)
                    {
                        if (hIDB53C != null) { hIDB53C.StopThread(); }
                        hIDB53C = null;
                    }
                    else
                    {
                        hIDB53C = new HIDB53CII(sDevPath, HookHidToMain);
                        cpuid.hookup += new CPUID.HookUp(hIDB53C.HookCpuIdUp);
                        chioneDigital?.ExitControl();
                        chioneDigital = null;
                        if (chioneDigital == null)
                        {
                            chioneDigital = new ChioneDigital(hIDB53C, this);
                        }
                        Add(pid);
                    }
                    return;

                // Serial display devices follow another pattern. Offline does nothing more, since
                // the menu entry is already gone. Online creates the page the first time with the
                // serial messenger field, and calls LoadFirst on the kept page on later
                // connections.
                case "B53D":
                    if (bIsOnline == false)
                    {
                        return;
                    }
                    else
                    {
                        // The page object survives unplugging, so LoadFirst reuses it rather than
                        // building a new one.
                        if (lChioneLCDMain == null)
                        {
                            lChioneLCDMain = new ChioneLCDMain(hIDB53D, this);
                        }
                        else
                        {
                            lChioneLCDMain.LoadFirst();
                        }
                        Add(pid);
                    }
                    return;
                case "B54B":
                    if (bIsOnline == false)
                    {
                        return;
                    }
                    else
                    {
                        if (lChioneLCD6Main == null)
                        {
                            lChioneLCD6Main = new ChioneLCD6Main(hIDB54B, this);
                        }
                        else
                        {
                            lChioneLCD6Main.LoadFirst();
                        }
                        Add(pid);
                    }
                    return;
                case "B54C":
                    if (bIsOnline == false)
                    {
                        return;
                    }
                    else
                    {
                        if (lChioneLCD5Main == null)
                        {
                            lChioneLCD5Main = new ChioneLCD5Main(hIDB54C, this);
                        }
                        else
                        {
                            lChioneLCD5Main.LoadFirst();
                        }
                        Add(pid);
                    }
                    return;
                case "B54F":
                    if (bIsOnline == false)
                    {
                        return;
                    }
                    else
                    {
                        if (lChioneLCD4Main == null)
                        {
                            lChioneLCD4Main = new ChioneLCD4Main(hIDB54F, this);
                        }
                        else
                        {
                            lChioneLCD4Main.LoadFirst();
                        }
                        Add(pid);
                    }
                    return;
                case "B54E":
                    if (bIsOnline == false)
                    {
                        return;
                    }
                    else
                    {
                        if (lAuraLite2LCDMain == null)
                        {
                            lAuraLite2LCDMain = new AuraLite2LCDMain(hIDB54E_SDK, this);
                        }
                        else
                        {
                            lAuraLite2LCDMain.LoadFirst();
                        }
                        Add(pid);
                    }
                    return;
                case "B550":
                    if (bIsOnline == false)
                    {
                        return;
                    }
                    else
                    {
                        if (lAuraKKLCDMain == null)
                        {
                            lAuraKKLCDMain = new AuraKKLCDMain(hIDB550_SDK, this);
                        }
                        else
                        {
                            lAuraKKLCDMain.LoadFirst();
                        }
                        Add(pid);
                    }
                    return;

                case "B53B":
                    if (bIsOnline == false)
                    {
                        return;
                    }
                    else
                    {
                        if (lBoreasLCDMain == null)
                        {
                            lBoreasLCDMain = new BoreasLCDMain(hIDB53B, this);
                        }
                        else
                        {
                            lBoreasLCDMain.LoadFirst();
                        }
                        Add(pid);
                    }
                    return;
                case "B548":
                    if (bIsOnline == false)
                    {
                        return;
                    }
                    else
                    {
                        if (lAtlasLCDMain == null)
                        {
                            lAtlasLCDMain = new AtlasLCDMain(hIDB548, this);
                        }
                        else
                        {
                            lAtlasLCDMain.LoadFirst();
                        }
                        Add(pid);
                    }
                    return;
                // Both PIDs drive the same page object, so whichever connects first creates it.
                case "B547":
                case "0111":
                    if (bIsOnline == false)
                    {
                        return;
                    }
                    else
                    {
                        if (lAuraLCDMain == null)
                        {
                            lAuraLCDMain = new AuraLCDMain(hIDB547, this);
                        }
                        else
                        {
                            lAuraLCDMain.LoadFirst();
                        }
                        Add(pid);
                    }
                    return;
                case "B551":
                    if (bIsOnline == false)
                    {
                        return;
                    }
                    else
                    {
                        if (lAIAuraLCDMain == null)
                        {
                            lAIAuraLCDMain = new AIAuraLCDMain(hIDB551, this);
                        }
                        else
                        {
                            lAIAuraLCDMain.LoadFirst();
                        }
                        Add(pid);
                    }
                    return;

                // This page is built once and, unlike the other display pages, gets no LoadFirst
                // call on reconnection.
                case "B540":
                    if (bIsOnline == false)
                    {
                        return;
                    }
                    else
                    {
                        if (lHeliosP2Main == null)
                        {
                            lHeliosP2Main = new HeliosP2.HeliosP2Main(hIDB540, this);
                        }

                        Add(pid);

                    }
                    return;

                case "B533":
                    if (bIsOnline == false)
                    {
                        if (hIDB533 != null) { hIDB533.StopThread(); }
                        hIDB533 = null;
                    }
                    else
                    {
                        hIDB533 = new HIDB533(sDevPath, HookHidToMain);
                        cpuid.hookup += new CPUID.HookUp(hIDB533.HookCpuIdUp);
                        chioneVa?.ExitControl();
                        chioneVa = null;

                        if (chioneVa == null)
                        {
                            chioneVa = new ChioneVAstn(hIDB533, this);
                        }
                        Add(pid);
                    }
                    return;
                // This HID handle is released with Close instead of StopThread, and is created
                // without a device path.
                case "B54D":
                    if (bIsOnline == false)
                    {
                        if (hIDB54D != null) { hIDB54D.Close(); }
                        hIDB54D = null;
                    }
                    else
                    {
                        hIDB54D = new HIDB54D();
                        _auraLiteIIdigital?.ExitControl();
                        _auraLiteIIdigital = null;
                        if (_auraLiteIIdigital == null)
                        {
                            _auraLiteIIdigital = new auraLiteIIdigital(hIDB54D);
                        }
                        Add(pid);
                    }
                    return;
                // An empty PID does nothing beyond the offline removal above.
                case "":
                    return;
            }


        }




        /// <summary>
        /// Registers DeviceNotifyCallback for suspend and resume notifications. Flag 2
        /// (DEVICE_NOTIFY_CALLBACK) tells the system the recipient is a callback. A non-zero result
        /// means registration failed and is only logged; zero means success and leaves the handle
        /// in registrationHandle.
        /// </summary>
        public void RegisterForPowerNotifications()
        {
            // Stored in a field, so the delegate stays alive for as long as the registration
            // lasts.
            deviceNotifyCallback = new DeviceNotifyCallbackRoutine(DeviceNotifyCallback);

            var subscribeParams = new DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS
            {
                Callback = deviceNotifyCallback,
                Context = IntPtr.Zero
            };

            // The context pointer is zero, so the callback gets IntPtr.Zero as its context.
            uint result = PowerRegisterSuspendResumeNotification(DEVICE_NOTIFY_CALLBACK, ref subscribeParams, ref registrationHandle);
            if (result != 0)
                Console.WriteLine(OEMManager.Current.APP_NAME + ": Error registering for power notifications: " + Marshal.GetLastWin32Error().ToString());
            else
                Console.WriteLine(OEMManager.Current.APP_NAME + ": Successfully registered for power notifications!");
        }

        /// <summary>
        /// Releases the power registration once; later calls find a zero handle and do nothing.
        /// </summary>
        public void UnregisterPowerNotifications()
        {
            if (registrationHandle != IntPtr.Zero)
            {
                PowerUnregisterSuspendResumeNotification(registrationHandle);
                // Zeroed so OnClosed or any other caller can run this again without a second
                // native call.
                registrationHandle = IntPtr.Zero;
            }
        }




        /// <summary>
        /// Logs the shutdown or log-off reason, then forwards the event to each display page that
        /// exists so it can release its device. The list includes atlasDigital2 and
        /// _auraLiteIIdigital, which OnSessionEnded does not forward to.
        /// </summary>
        private void OnSessionEnding(object sender, SessionEndingEventArgs e)
        {
            Log.Info(string.Format("{0}: The system is shutting down or logging off. Reason:{1}", OEMManager.Current.APP_NAME, e.Reason));

            // Release and close 
            if (lChioneLCDMain != null) lChioneLCDMain.OnSessionEnding(sender, e);

            if (lChioneLCD2Main != null) lChioneLCD2Main.OnSessionEnding(sender, e);
            if (lChioneLCD4Main != null) lChioneLCD4Main.OnSessionEnding(sender, e);
            if (lChioneLCD5Main != null) lChioneLCD5Main.OnSessionEnding(sender, e);
            if (lChioneLCD6Main != null) lChioneLCD6Main.OnSessionEnding(sender, e);

            if (lBoreasLCDMain != null) lBoreasLCDMain.OnSessionEnding(sender, e);
            if (lAuraLCDMain != null) lAuraLCDMain.OnSessionEnding(sender, e);
            if (lAIAuraLCDMain != null) lAIAuraLCDMain.OnSessionEnding(sender, e);
            if (lAtlasLCDMain != null) lAtlasLCDMain.OnSessionEnding(sender, e);

            // Pages that were never created are skipped by the null checks.
            if (atlasDigital2 != null) atlasDigital2.OnSessionEnding(sender, e);
            if (lAuraLite2LCDMain != null) lAuraLite2LCDMain.OnSessionEnding(sender, e);
            if (lAuraKKLCDMain != null) lAuraKKLCDMain.OnSessionEnding(sender, e);

            if (_auraLiteIIdigital != null) _auraLiteIIdigital.OnSessionEnding(sender, e);
        }

        /// <summary>
        /// Forwards the session-ended event to each display page that exists, in the same order as
        /// OnSessionEnding.
        /// </summary>
        private void OnSessionEnded(object sender, SessionEndedEventArgs e)
        {
            // Release and close 
            if (lChioneLCDMain != null) lChioneLCDMain.OnSessionEnded(sender, e);

            if (lChioneLCD2Main != null) lChioneLCD2Main.OnSessionEnded(sender, e);
            if (lChioneLCD4Main != null) lChioneLCD4Main.OnSessionEnded(sender, e);
            if (lChioneLCD5Main != null) lChioneLCD5Main.OnSessionEnded(sender, e);
            if (lChioneLCD6Main != null) lChioneLCD6Main.OnSessionEnded(sender, e);

            if (lBoreasLCDMain != null) lBoreasLCDMain.OnSessionEnded(sender, e);
            if (lAuraLCDMain != null) lAuraLCDMain.OnSessionEnded(sender, e);
            if (lAIAuraLCDMain != null) lAIAuraLCDMain.OnSessionEnded(sender, e);
            if (lAtlasLCDMain != null) lAtlasLCDMain.OnSessionEnded(sender, e);

            if (lAuraLite2LCDMain != null) lAuraLite2LCDMain.OnSessionEnded(sender, e);
            if (lAuraKKLCDMain != null) lAuraKKLCDMain.OnSessionEnded(sender, e);

        }

        /// <summary>
        /// Only logs lock, unlock and logon; other switch reasons are ignored.
        /// </summary>
        private void OnSessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            switch (e.Reason)
            {
                case SessionSwitchReason.SessionLock:
                    Log.Info(OEMManager.Current.APP_NAME + ": The system has been locked!");
                    break;

                case SessionSwitchReason.SessionUnlock:
                    Log.Info(OEMManager.Current.APP_NAME + ": The user has switched back to the current session!");
                    break;

                case SessionSwitchReason.SessionLogon:
                    Log.Info(OEMManager.Current.APP_NAME + ": Another user has logged in!");
                    break;
            }
        }

        /// <summary>
        /// SystemEvents are static, so without these removals the handlers would keep this window
        /// referenced after it closes. Delegates compare equal by target and method, so removing
        /// new instances detaches the originals. The power registration is released last.
        /// </summary>
        protected override void OnClosed(System.EventArgs e)
        {
            base.OnClosed(e);

            // Runs after base.OnClosed, which has already raised the Closed event.
            Microsoft.Win32.SystemEvents.SessionEnding -= new SessionEndingEventHandler(OnSessionEnding);
            Microsoft.Win32.SystemEvents.SessionEnded -= new SessionEndedEventHandler(OnSessionEnded);
            Microsoft.Win32.SystemEvents.SessionSwitch -= new SessionSwitchEventHandler(OnSessionSwitch);
            Microsoft.Win32.SystemEvents.PowerModeChanged -= new PowerModeChangedEventHandler(SystemEvents_PowerModeChanged);
            // Pairs with RegisterForPowerNotifications in the constructor.
            UnregisterPowerNotifications();
        }


        /// <summary>
        /// Empty; suspend and resume are handled through DeviceNotifyCallback and the
        /// WM_POWERBROADCAST branch of USBListenter.
        /// </summary>
        private void SystemEvents_PowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
        }

        /// <summary>
        /// Native power callback. It passes context, event type and setting pointer unchanged to
        /// each display page that exists, then reports success.
        /// </summary>
        private int DeviceNotifyCallback(IntPtr context, int type, IntPtr setting)
        {

            if (lChioneLCDMain != null) lChioneLCDMain.DeviceNotifyCallback(context, type, setting);

            if (lChioneLCD2Main != null) lChioneLCD2Main.DeviceNotifyCallback(context, type, setting);
            if (lChioneLCD4Main != null) lChioneLCD4Main.DeviceNotifyCallback(context, type, setting);
            if (lChioneLCD5Main != null) lChioneLCD5Main.DeviceNotifyCallback(context, type, setting);
            if (lChioneLCD6Main != null) lChioneLCD6Main.DeviceNotifyCallback(context, type, setting);

            if (lBoreasLCDMain != null) lBoreasLCDMain.DeviceNotifyCallback(context, type, setting);
            if (lAuraLCDMain != null) lAuraLCDMain.DeviceNotifyCallback(context, type, setting);
            if (lAIAuraLCDMain != null) lAIAuraLCDMain.DeviceNotifyCallback(context, type, setting);
            if (lAtlasLCDMain != null) lAtlasLCDMain.DeviceNotifyCallback(context, type, setting);

            if (atlasDigital2 != null) atlasDigital2.DeviceNotifyCallback(context, type, setting);
            if (_auraLiteIIdigital != null) _auraLiteIIdigital.DeviceNotifyCallback(context, type, setting);
            if (lAuraLite2LCDMain != null) lAuraLite2LCDMain.DeviceNotifyCallback(context, type, setting);
            if (lAuraKKLCDMain != null) lAuraKKLCDMain.DeviceNotifyCallback(context, type, setting);





            // The result does not depend on what the pages do.
            return 0; // Return 0 to indicate success
        }




        /// <summary>
        /// Appends one line to log.txt on the current user's desktop, with a "yyyyMMdd - HHmm ss"
        /// timestamp before the text; the file is created if missing.
        /// </summary>
        private void Txt(string data) //開啟DEBUG文字檔
        {
            String txtPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "log.txt");
            // For example, a call at 14:05:09 on 3 March 2025 writes "20250303 - 1405 09 : "
            // followed by the data.
            string records = DateTime.Now.ToString("yyyyMMdd - HHmm ss") + " : " + data;
            File.AppendAllText(txtPath, (records + Environment.NewLine));
        }


        /// <summary>
        /// Key releases reach only the shared two-interface page, and only once it has been
        /// created.
        /// </summary>
        private void WinMain_KeyUp(object sender, KeyEventArgs e)
        {
            if (hermesM7Main != null)
            {
                hermesM7Main.Keyboard(e);
            }
        }

        #region [視窗消息處理]
        [DllImport("user32.dll", EntryPoint = "IsIconic")]
        static extern bool IsIconic(IntPtr hWnd); /* returns true if window is minimized */

        [DllImport("user32.dll", EntryPoint = "IsZoomed")]
        static extern bool IsZoomed(IntPtr hWnd); /* returns true if window is maximized */

        [DllImport("user32.dll", EntryPoint = "ShowWindow")]
        static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        /// <summary>
        /// The window handle exists only after the source is initialized, so the message hook is
        /// installed here. USBListenter then sees device, power, display and window-position
        /// messages before WPF handles them.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // WindowInteropHelper gives the handle of this window; HwndSource wraps it so hooks
            // can be added.
            HwndSource source = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
            source.AddHook(new HwndSourceHook(USBListenter));

            // Records the starting position and size, after XAML layout has set them.
            lastWindowBounds = new Rect(Left, Top, Width, Height);
        }

        /// <summary>
        /// Managed copy of the native structure that lParam points to in window-position messages.
        /// Changing flags and writing it back changes what the system does.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct WINDOWPOS
        {
            public IntPtr hwnd;
            public IntPtr hwndInsertAfter;
            public int x;
            public int y;
            public int cx;
            public int cy;
            public uint flags;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct POINT { public int X; public int Y; }

        /// <summary>
        /// Managed copy of the native minimum and maximum size structure used with
        /// WM_GETMINMAXINFO.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct MINMAXINFO
        {
            public POINT ptReserved;
            public POINT ptMaxSize;
            public POINT ptMaxPosition;
            public POINT ptMinTrackSize;
            public POINT ptMaxTrackSize;
        }

        /// <summary>
        /// Returns this window's handle; USBListenter uses it in the display-change branch.
        /// </summary>
        private IntPtr GetWindowHandle()
        {
            return new WindowInteropHelper(this).Handle;
        }


        /// <summary>
        /// Window message hook. Device-node changes start the USB listener, creating it first
        /// through UsbInit if needed. Resume from sleep restarts it. Display changes update the
        /// cached screen values and may lock the window. Size queries are marked handled.
        /// Window-position messages are logged and, while locked, kept from moving or resizing.
        /// Every branch returns zero.
        /// </summary>
        private IntPtr USBListenter(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam, ref bool handled)
        {
            // handled is not set, so WPF still processes the message after the listener starts.
            if (msg == 0x0219 && ((System.IntPtr)wparam).ToInt32() == 7) //  WM_DEVICECHANGE DBT_DEVNODES_CHANGED
            {
                // UsbInit also re-probes every known PID and replays plug-in events for those
                // present.
                if (lis == null) UsbInit();
                lis.Start();
                return IntPtr.Zero;
            }
            else if (msg == WM_POWERBROADCAST && ((System.IntPtr)wparam).ToInt32() == PBT_APMRESUMEAUTOMATIC)
            {
                // System has resumed from sleep or hibernate
                if (lis != null)
                {
                    // Stop then Start gives the listener a fresh run after resume from sleep or
                    // hibernation.
                    lis.Stop();
                    lis.Start();
                }
            }
            else if (msg == 126) //WM_DISPLAYCHANGE
            {
                // Low word of lParam is the width and the high word the height. For example,
                // lParam 0x04380780 gives width 0x780 = 1920 and height 0x438 = 1080.
                int width = ((int)lparam) & 0xFFFF;
                int height = (((int)lparam) >> 16) & 0xFFFF;
                // wParam carries the colour depth in bits per pixel.
                int depth = (int)wparam;

                IntPtr hWnd = GetWindowHandle();
                // With isIcon_or_Minute set, the window is not locked; otherwise isScreenReopened
                // turns on and holds until the next mouse-down.
                if (isIcon_or_Minute)
                {
                    isScreenReopened = false;

                    if (nNowScreenWidth != width || nNowScreenHeight != height || nNowScreencolorDepth != depth)
                    {
                        nNowScreenWidth = width; nNowScreenHeight = height; nNowScreencolorDepth = depth;
                        Log.Info($"{OEMManager.Current.APP_NAME}: Resolution Change: {width}x{height}, Color depth: {depth} bit : 1");
                        Log.Info($"{OEMManager.Current.APP_NAME}:Resolution: {width}x{height}, Color depth: {depth} bit : 1");
                        Console.WriteLine($"{OEMManager.Current.APP_NAME}: WM_DISPLAYCHANG:1: 0x{msg:X} :Resolution: {width}x{height}, Color depth: {depth} bit : {isScreenReopened}");
                    }

                }
                else
                {
                    isScreenReopened = true;
                    if (nNowScreenWidth != width || nNowScreenHeight != height || nNowScreencolorDepth != depth)
                    {
                        nNowScreenWidth = width; nNowScreenHeight = height; nNowScreencolorDepth = depth;
                        Log.Info($"{OEMManager.Current.APP_NAME}: Resolution Change: {width}x{height}, Color depth: {depth} bit : 2");
                        Console.WriteLine($"{OEMManager.Current.APP_NAME}: WM_DISPLAYCHANG:3: 0x{msg:X} :Resolution: {width}x{height}, Color depth: {depth} bit : {isScreenReopened}");
                    }
                }
            }
            else if (msg == 0x0024) //WM_GETMINMAXINFO
            {
                // The structure is read and written back unchanged. Setting handled skips WPF's
                // own handling, so the values the system filled in are used.
                MINMAXINFO mmi = (MINMAXINFO)Marshal.PtrToStructure(lparam, typeof(MINMAXINFO));

                Marshal.StructureToPtr(mmi, lparam, true);
                // Because the message is marked handled, WPF's minimum and maximum size rules do
                // not apply here.
                handled = true;
            }
            else if (msg == 0x0046) //WM_WINDOWPOSCHANGING
            {
                // x, y, cx and cy give the requested position and size; they are used only for
                // logging.
                WINDOWPOS wp = (WINDOWPOS)Marshal.PtrToStructure(lparam, typeof(WINDOWPOS));
                var x = wp.x;
                var y = wp.y;
                var cx = wp.cx;
                var cy = wp.cy;

                // While locked, a request with neither bit 0 (no-size) nor bit 1 (no-move) set
                // gets both added and written back. For example, flags 0x0000 becomes 0x0003, so
                // the window keeps its place and size. A request that already has either bit
                // passes through and is only logged.
                if (isScreenReopened)
                {
                    // Only requests that would change both size and position are blocked.
                    if ((wp.flags & 0x0002) == 0 && (wp.flags & 0x0001) == 0)
                    {
                        wp.flags |= 0x0001;
                        wp.flags |= 0x0002;
                        Marshal.StructureToPtr(wp, lparam, true);
                        handled = true;
                    }
                    else
                    {
                        // The cached size makes the log appear only when cx or cy changes.
                        if (nNowUIWidth != cx || nNowUIHeight != cy)
                        {
                            nNowUIWidth = cx; nNowUIHeight = cy;
                            Console.WriteLine($"{OEMManager.Current.APP_NAME}: WM_WINDOWPOSCHANGING2: 0x{msg:X} : ({x} , {y}) ,({cx} , {cy}) - (NOSIZE:{wp.flags & (1 << 0)} , NOMOVE:{wp.flags & (1 << 1)})");
                        }
                    }
                }
                else
                {
                    if (nNowUIWidth != cx || nNowUIHeight != cy)
                    {
                        nNowUIWidth = cx; nNowUIHeight = cy;
                        Console.WriteLine($"{OEMManager.Current.APP_NAME}: WM_WINDOWPOSCHANGING: 0x{msg:X} : ({x} , {y}) ,({cx} , {cy}) - (NOSIZE:{wp.flags & (1 << 0)} , NOMOVE:{wp.flags & (1 << 1)})");
                    }
                }
            }
            else if (msg == 0x0047) //WM_WINDOWPOSCHANGED
            {
                // Final position and size after a change; logged only when the size differs from
                // the cached values.
                WINDOWPOS wp = (WINDOWPOS)Marshal.PtrToStructure(lparam, typeof(WINDOWPOS));
                var x = wp.x;
                var y = wp.y;
                var cx = wp.cx;
                var cy = wp.cy;

                if (nNowUIWidth != cx || nNowUIHeight != cy)
                {
                    nNowUIWidth = cx; nNowUIHeight = cy;
                    Console.WriteLine($"{OEMManager.Current.APP_NAME}: WM_WINDOWPOSCHANGED: 0x{msg:X} : ({x} , {y}) ,({cx} , {cy}) - (NOSIZE:{wp.flags & (1 << 0)} , NOMOVE:{wp.flags & (1 << 1)})");
                }
            }

            // Zero with handled left false lets WPF process every message except those marked
            // handled above.
            return IntPtr.Zero;
        }

        /// <summary>
        /// Prepares a value for a quoted WQL string. Null becomes an empty string, each backslash
        /// is doubled and each single quote gets a backslash. For example, a'b becomes a\'b. The %
        /// and _ wildcards of LIKE are left as they are.
        /// </summary>
        private static string EscapeWql(string value)
        {
            return (value ?? "").Replace("\\", "\\\\").Replace("'", "\\'");
        }

        /// <summary>
        /// Synchronous form of COMDeviceOnlineAsync: it runs the same first-vendor WMI query on the
        /// calling thread and returns true on the first entry with Status "OK".
        /// </summary>
        private bool PIDOnline(string pid) //USB 是否在線上
        {
            // The searcher is disposed when the using block ends, including the early return.
            using (ManagementObjectSearcher lstComPort = new ManagementObjectSearcher($"SELECT * FROM Win32_PnPEntity WHERE DeviceID LIKE '%USB\\\\VID_1B80&PID_{EscapeWql(pid)}%'"))
            {
                var collection01 = lstComPort.Get();
                foreach (ManagementBaseObject o in collection01)
                {
                    if ((string)o.GetPropertyValue("Status") == "OK")
                    {
                        return true;
                    }
                }
            }
            return false;
        }


        /// <summary>
        /// Synchronous form of COMDeviceOnlineAsync2, using the second vendor filter; UsbInit and
        /// nothing else uses it, for PID "0111".
        /// </summary>
        private bool PIDOnline2(string pid) //USB 是否在線上
        {
            using (ManagementObjectSearcher lstComPort = new ManagementObjectSearcher($"SELECT * FROM Win32_PnPEntity WHERE DeviceID LIKE '%USB\\\\VID_1D6B&PID_{EscapeWql(pid)}%'"))
            {
                var collection01 = lstComPort.Get();
                foreach (ManagementBaseObject o in collection01)
                {
                    if ((string)o.GetPropertyValue("Status") == "OK")
                    {
                        return true;
                    }
                }
            }
            return false;
        }


        #endregion [END.視窗消息處理]


    }

}
