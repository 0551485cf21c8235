/*
 * Drives the data-theme page for an LCD device. It picks resource folders and a shared video cache
 * by USB PID, lists image and video backgrounds as thumbnail tiles, and pushes the chosen
 * background plus a rendered sensor overlay to the device through a SerialMessenger. StartTheme
 * sets the size, settings, thumbnails, the saved per-slot choices from a JSON file, the overlay
 * host and a two-second timer; StopTheme halts the timers and playback. Each background send is
 * logged with its queue number, and the local preview changes only when the device callback
 * confirms that number. Before each frame is rendered, sensor values from a shared CPUID object
 * are written into the overlay layers, and the frame is compared with the last one sent.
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
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using SELLANOR.Common;
using Brush = System.Windows.Media.Brush;
using Color = System.Windows.Media.Color;
using DrawingContext = System.Windows.Media.DrawingContext;
using Image = System.Windows.Controls.Image;
using MediaPlayer = System.Windows.Media.MediaPlayer;
using PixelFormat = System.Windows.Media.PixelFormat;
using Point = System.Windows.Point;
using RadioButton = System.Windows.Controls.RadioButton;
using Rectangle = System.Windows.Shapes.Rectangle;
using Size = System.Windows.Size;
using Timer = System.Timers.Timer;
using UserControl = System.Windows.Controls.UserControl;
using System.Windows.Media;
using DalsaVio;

namespace SELLANOR.Page.MainLCDDisplay.LCDP6
{
    public partial class DataTheme_ToAa : UserControl
    {

        /// <summary>
        /// Root object stored as JSON in UsrFile. It holds four background and overlay slots;
        /// Infor_No records the slot number passed to NoteInit when the defaults were built.
        /// </summary>
        [Serializable]
        public class ClassDisplay
        {
            public int Infor_No { get; set; }
            public UsrDataS usrDataS1 { get; set; }
            public UsrDataS usrDataS2 { get; set; }
            public UsrDataS usrDataS3 { get; set; }
            public UsrDataS usrDataS4 { get; set; }
        }
        /// <summary>
        /// One slot's settings. UsrBackSort is 1 for an image and 2 for an .mp4, as
        /// Button_Click_Apply sets it, and UsrBackPath is the file sent to the device; the four
        /// UsrData entries are the slot's overlay readings.
        /// </summary>
        [Serializable]
        public class UsrDataS
        {
            public int UsrBackSort { get; set; }
            public string UsrBackPath { get; set; }
            public UsrData usrDataA { get; set; }
            public UsrData usrDataB { get; set; }
            public UsrData usrDataC { get; set; }
            public UsrData usrDataD { get; set; }
        }
        /// <summary>
        /// One overlay reading. InforDEVICE and InforSENSOR use the same codes that
        /// Thread_FanIDxAll matches, such as device 4 with sensor 2 for the CPU temperature; R, G
        /// and B are colour channels from 0 to 255.
        /// </summary>
        [Serializable]
        public class UsrData
        {
            public string Title { get; set; }
            public string Color { get; set; }
            public byte R { get; set; }
            public byte G { get; set; }
            public byte B { get; set; }
            public string InforName { get; set; }
            public int InforDEVICE { get; set; }
            public int InforSENSOR { get; set; }
        }

        private bool bEnableChatGPT = false;
        private ChioneLCD6Main chioneLCD6Main;
        private Main winmain;
        /// <summary>
        /// Queue number taken from the last device callback; ProcessLCDPlayCallback uses it to find
        /// which send was confirmed.
        /// </summary>
        private long lProcessQueueSN = 0;
        /// <summary>
        /// USB product ID; it picks the resource folder, the config file name and the settings key.
        /// </summary>
        private string strUSB_pid = "";
        SerialMessenger messenger = null;
        /// <summary>
        /// Queue number returned by the latest SendBGDataBuf call; each one is also stored in
        /// MyLCDPlayDataList with its file and send time.
        /// </summary>
        private long lCurrentQueueSN = 0;
        /// <summary>
        /// Per-resolution folders under the resource root, set by GetResourceAndHandle_By_PID;
        /// added files are copied here and thumbnails are scanned from here.
        /// </summary>
        private string _VideoPath_now = "";
        private string _ImagePath_now = "";
        /// <summary>
        /// Videos above 26,214,400 bytes are neither listed as tiles nor sent by PlayBGFile.
        /// </summary>
        private static readonly long MaxPlayVideoFileSize = 25L * 1024 * 1024; // 25MB in bytes
        /// <summary>
        /// Picked files over 524,288,000 bytes are rejected in OpenFile_Back before the convert
        /// dialog opens; the product is computed as int and still fits below int.MaxValue.
        /// </summary>
        private static readonly long MaxConvertFileSize = 500 * 1024 * 1024; // 500MB in bytes
        /// <summary>
        /// Video thumbnail cache and collection, keyed by full path. GetResourceAndHandle_By_PID
        /// replaces both with the ones owned by the matching main object, so loaded thumbnails are
        /// kept there and shared with that object.
        /// </summary>
        public Dictionary<string, VideoData> _LcdUIVideoCache_now = new();
        public ObservableCollection<VideoData> _LcdUIVideoCollection_now = new();
        /// <summary>
        /// Image cache fields of this page; FindPage_Img passes the ChioneLCD6Main image cache and
        /// collection instead of these.
        /// </summary>
        public Dictionary<string, ImageData> _LcdUIImageCache_now = new();
        public ObservableCollection<ImageData> _LcdUIImageCollection_now = new();
        private string strMainName = "";
        private SecondaryScreenP6 secondaryScreen = null;
        /// <summary>
        /// Set to 1 after an image send and 2 after a video send; together with
        /// hookBackGroundPlay_DataPath it tells a new SecondaryScreenP6 which background to show.
        /// </summary>
        private int hookBackGroundPlay_extension = 0;
        public HookBackGroundPlay hookBackGroundPlay;
        /// <summary>
        /// Callback into the editor window; the first argument carries a video path and the second
        /// an image path, with the other left empty.
        /// </summary>
        public delegate void HookBackGroundPlay(string pathMp4, string pathImg);
        private int nTotalSendCount = 0;
        /// <summary>
        /// 0 letterboxes images onto black with ResizeImage; any other value fills the LCD with
        /// ResizeAndCropImage. The same choice is used for sending and for the preview.
        /// </summary>
        private int nCropMethod = 1;

        /// <summary>
        /// Tile whose background is applied and shown with the lock style.
        /// </summary>
        private RadioButton radioButtonOd;
        /// <summary>
        /// Tile clicked last. Starting it as a new button with no Tag makes Button_Click_Apply
        /// return at once until a tile is chosen.
        /// </summary>
        private RadioButton radioButtonNw = new System.Windows.Controls.RadioButton();

        /// <summary>
        /// Device pixel size set by SetLCDSize; it is the target size when images are resized for
        /// the device and for the preview.
        /// </summary>
        public int nLCDDisplayWidth = 2240;
        public int nLCDDisplayHeight = 1080;

        /// <summary>
        /// Slot number, 1 to 4, set by StartTheme; GetUserNote and Button_Click_Apply read it.
        /// </summary>
        private int DataTheme_No = 1;
        private Nullable<Boolean> result = false;
        /// <summary>
        /// Device style number from the constructor; 2 forces a 272-pixel image width in
        /// PlayBGFile, and 2 or 6 selects the cache used by Image_Click.
        /// </summary>
        private int _Style = 6;
        private int _Mode = 0;
        private ChioneLCDMain chioneLCDMain;
        private ChioneLCD2Main chioneLCD2Main;
        private ChioneLCD4Main chioneLCD4Main;
        private ChioneLCD5Main chioneLCD5Main;
        private BoreasLCDMain boreasLCDMain;
        private AuraLCDMain auraLCDMain;
        private AIAuraLCDMain AIauraLCDMain;
        private AtlasLCDMain atlasLCDMain;
        private AuraLite2LCDMain auraLite2LCDMain;
        private AuraKKLCDMain auraKKLCDMain;
        public ClassDisplay classDisplay;
        public UsrDataS usrDataSs;
        private bool NoteInitBool = false;
        private GACommonRegSettingsManager settingsManager = null;
        private string strImageVideoFolder;

        private string hookBackGroundPlay_DataPath = "";
        private string APP_PATH = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
        public string Appl = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
        /// <summary>
        /// JSON settings file; StartTheme renames it per PID, so PID B550 gives B550_DataTheme.zus
        /// in the config folder.
        /// </summary>
        private string UsrFile = System.IO.Path.Combine(AppLocalPaths.ConfigFolder, "B54B_DataTheme.zus");
        private string UsrBackPath = "";
        private string Mp4Path = "";
        private string ImgPath = "";
        private string[] imageFiles = Array.Empty<string>();
        private string[] mp4Files = Array.Empty<string>();
        /// <summary>
        /// Kind of the last clicked tile: 1 image, 2 video. SetTileLockState uses it to pick which
        /// delete handler to detach when locking.
        /// </summary>
        private int BkInt = 1;
        /// <summary>
        /// Pack URI of the clear overlay image; StartTheme swaps the numeric suffix for the
        /// device's own.
        /// </summary>
        private string clearImagePath = "pack://application:,,,/Img/LCDDisplay/OSD_Clear272.png";
        /// <summary>
        /// PNG bytes of the last overlay frame sent. UpdateFrame skips the send when a new frame is
        /// byte-for-byte equal, and StartClock resets it so the first frame after a start is always
        /// sent.
        /// </summary>
        private byte[] _lastFrame = null;
        /// <summary>
        /// Pending background sends with queue number, file and send time in Unix milliseconds. An
        /// entry is removed when its callback arrives, together with every entry sent before it.
        /// </summary>
        private List<MyLCDPlayData> MyLCDPlayDataList = new List<MyLCDPlayData>();

        /// <summary>
        /// Device pixels per WPF unit from Get_MonitorScale, for example 1.25 at 120 DPI.
        /// </summary>
        private double scale = 1.00;
        private int UsrBackSort = 1;

        /// <summary>
        /// Callback that hands the sensor list built by GetList_CpuID to the editor window.
        /// </summary>
        public HookCPUidData hookCPUidData;
        public delegate void HookCPUidData(List<CPUID.SENSOR> sourceScrollViewer);

        private class DSV
        { // Device Sensor Value
            public int Device { get; set; }
            public int Sensor { get; set; }
            public string DeviceName { get; set; }
            public int DeviceId { get; set; }
            public int Unit { get; set; }
            public int V { get; set; }
        }
        /// <summary>
        /// Shared sensor source loaded from the application properties by Init_CpuId. CpuRun is
        /// true only when its HookNo is neither 0 nor -1; the timer and the sensor list are skipped
        /// otherwise.
        /// </summary>
        private CPUID cpuid = null;
        private bool CpuRun = false;

        /// <summary>
        /// Sensor list given to the editor window, in this order: CPU temperature, GPU
        /// temperatures, MB temperature, CPU utilization, GPU utilizations, MB utilization, fans,
        /// then fan PWM entries.
        /// </summary>
        public List<CPUID.SENSOR> sourceScrollViewer = new List<CPUID.SENSOR>();
        /// <summary>
        /// Device names cached by CPUID_DataNoteVerification; only the first three GPU temperature
        /// sensors fill GpuName1 to GpuName3.
        /// </summary>
        public string CpuName = "";
        public string GpuName1 = ""; public string GpuName2 = ""; public string GpuName3 = "";
        public List<string> GpuNames = new List<string>();
        public string MbName = "";
        public List<string> DriveName = new List<string>();
        public List<string> MemoryName = new List<string>();
        public List<string> FanName = new List<string>();
        public List<string> FanNamePWM = new List<string>();

        public string CpuTem = ""; public string CpuUti = ""; public string CpuPow = ""; public string CpuClo = ""; public string CpuVol = "";
        public string GpuTem1 = ""; public string GpuUti1 = ""; public string GpuClo1 = ""; public string GpuVol1 = "";
        public string GpuTem2 = ""; public string GpuUti2 = ""; public string GpuClo2 = ""; public string GpuVol2 = "";
        public string GpuTem3 = ""; public string GpuUti3 = ""; public string GpuClo3 = ""; public string GpuVol3 = "";
        public string MbTem = ""; public string MbUti = "";
        public List<string> DriveTem = new List<string>(); public List<string> DriveUti = new List<string>();
        public List<string> MemoryTem = new List<string>();
        public List<string> FanValue = new List<string>(); public List<string> FanValuePWM = new List<string>();

        /// <summary>
        /// Copies of the overlay layers with sensor data matched by GetMatchedInfoItem.
        /// </summary>
        public List<MultiVisualHostLCDP6.LayerItem> LayersShow = new List<MultiVisualHostLCDP6.LayerItem>();
        /// <summary>
        /// Two-second tick that refreshes sensor values and sends the overlay frame; MediaTimer is
        /// the 500 ms retry used while the sensor source is not ready.
        /// </summary>
        private DispatcherTimer clockTimer;
        /// <summary>
        /// Set while a tick is running, so a tick that starts meanwhile returns at once.
        /// </summary>
        private bool bBusyProcess = false;
        private DispatcherTimer MediaTimer;
        /// <summary>
        /// Overlay host created once by LCDP6_Init and rendered to PNG by UpdateFrame. It is taken
        /// out of myGrid while the editor window owns it.
        /// </summary>
        private MultiVisualHostLCDP6 multiVisualHostLCDP6;

        public DataTheme_ToAa()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Points the video and image folders at the resolution folder for the PID and resets
        /// UsrBackPath to the default wallpaper there. For each known PID, it fetches the matching
        /// main object from the application properties and borrows that object's video collection
        /// and cache by reference, so thumbnails loaded here land in the main object's cache. An
        /// unknown PID leaves the main object name and the video cache as they were.
        /// </summary>
        public void GetResourceAndHandle_By_PID(string pid)
        {
            string szResolution = GallaRo.DeviceResolutionMap.GetResolutionByPid(pid);
            _VideoPath_now = Path.Combine(AppLocalPaths.ResourceFolder, szResolution, "video");
            _ImagePath_now = Path.Combine(AppLocalPaths.ResourceFolder, szResolution, "image");

            UsrBackPath = Path.Combine(_ImagePath_now, "Default_wallpaper01.jpg");
            switch (pid)
            {
                case "B53D":
                    strMainName = "ChioneLCDMain";
                    // The lookup runs only while the field is null, so an object found earlier is
                    // reused. If the property is missing, the field stays null and the current
                    // cache is kept.
                    if (chioneLCDMain == null)
                        chioneLCDMain = (ChioneLCDMain)Application.Current.Properties["ChioneLCDMain"];
                    if (chioneLCDMain != null)
                    {
                        _LcdUIVideoCollection_now = chioneLCDMain._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = chioneLCDMain._LcdUIVideoCache;
                    }
                    break;
                case "B53B":
                    strMainName = "BoreasLCDMain";
                    if (boreasLCDMain == null)
                        boreasLCDMain = (BoreasLCDMain)Application.Current.Properties["BoreasLCDMain"];
                    if (boreasLCDMain != null)
                    {
                        _LcdUIVideoCollection_now = boreasLCDMain._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = boreasLCDMain._LcdUIVideoCache;
                    }
                    break;
                case "B547":
                    strMainName = "AuraLCDMain";
                    if (auraLCDMain == null)
                        auraLCDMain = (AuraLCDMain)Application.Current.Properties["AuraLCDMain"];
                    if (auraLCDMain != null)
                    {
                        _LcdUIVideoCollection_now = auraLCDMain._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = auraLCDMain._LcdUIVideoCache;
                    }
                    break;
                case "B548":
                    bEnableChatGPT = false;
                    strMainName = "AtlasLCDMain";
                    if (atlasLCDMain == null)
                        atlasLCDMain = (AtlasLCDMain)Application.Current.Properties["AtlasLCDMain"];
                    if (atlasLCDMain != null)
                    {
                        _LcdUIVideoCollection_now = atlasLCDMain._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = atlasLCDMain._LcdUIVideoCache;
                    }
                    break;
                case "B54C":
                    bEnableChatGPT = false;
                    strMainName = "ChioneLCD5Main";
                    if (chioneLCD5Main == null)
                        chioneLCD5Main = (ChioneLCD5Main)Application.Current.Properties["ChioneLCD5Main"];
                    if (chioneLCD5Main != null)
                    {
                        _LcdUIVideoCollection_now = chioneLCD5Main._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = chioneLCD5Main._LcdUIVideoCache;
                    }
                    break;
                case "B54B": // chioneLCD6Main
                    bEnableChatGPT = false;
                    strMainName = "ChioneLCD6Main";
                    if (chioneLCD6Main == null)
                        chioneLCD6Main = (ChioneLCD6Main)Application.Current.Properties["ChioneLCD6Main"];
                    if (chioneLCD6Main != null)
                    {
                        _LcdUIVideoCollection_now = chioneLCD6Main._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = chioneLCD6Main._LcdUIVideoCache;
                    }
                    break;
                case "B54F":
                    bEnableChatGPT = false;
                    strMainName = "ChioneLCD4Main";
                    if (chioneLCD4Main == null)
                        chioneLCD4Main = (ChioneLCD4Main)Application.Current.Properties["ChioneLCD4Main"];
                    if (chioneLCD4Main != null)
                    {
                        _LcdUIVideoCollection_now = chioneLCD4Main._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = chioneLCD4Main._LcdUIVideoCache;
                    }
                    break;
                case "B54E":
                    bEnableChatGPT = false;
                    strMainName = "AuraLite2LCDMain";
                    if (auraLite2LCDMain == null)
                        auraLite2LCDMain = (AuraLite2LCDMain)Application.Current.Properties["AuraLite2LCDMain"];
                    if (auraLite2LCDMain != null)
                    {
                        _LcdUIVideoCollection_now = auraLite2LCDMain._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = auraLite2LCDMain._LcdUIVideoCache;
                    }
                    break;
                case "B550":
                    bEnableChatGPT = false;
                    strMainName = "AuraKKLCDMain";
                    if (auraKKLCDMain == null)
                        auraKKLCDMain = (AuraKKLCDMain)Application.Current.Properties["AuraKKLCDMain"];
                    if (auraKKLCDMain != null)
                    {
                        _LcdUIVideoCollection_now = auraKKLCDMain._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = auraKKLCDMain._LcdUIVideoCache;
                    }
                    break;
                case "B551":
                    strMainName = "AIAuraLCDMain";
                    if (AIauraLCDMain == null)
                        AIauraLCDMain = (AIAuraLCDMain)Application.Current.Properties["AIAuraLCDMain"];
                    if (AIauraLCDMain != null)
                    {
                        _LcdUIVideoCollection_now = AIauraLCDMain._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = AIauraLCDMain._LcdUIVideoCache;
                    }
                    break;
            }
        }

        /// <summary>
        /// Same lookup as GetResourceAndHandle_By_PID, but keyed by style number. Style 8 also
        /// branches on the mode parameter.
        /// </summary>
        public void GetResourceAndHandle_By_StyleAndID(int style, int mode, string pid)
        {
            string szResolution = GallaRo.DeviceResolutionMap.GetResolutionByPid(pid);
            _VideoPath_now = Path.Combine(AppLocalPaths.ResourceFolder, szResolution, "video");
            _ImagePath_now = Path.Combine(AppLocalPaths.ResourceFolder, szResolution, "image");
            UsrBackPath = Path.Combine(_ImagePath_now, "Default_wallpaper01.jpg");
            switch (style)
            {
                case 1:
                    strMainName = "ChioneLCDMain";
                    if (chioneLCDMain == null)
                        chioneLCDMain = (ChioneLCDMain)Application.Current.Properties["ChioneLCDMain"];
                    if (chioneLCDMain != null)
                    {
                        _LcdUIVideoCollection_now = chioneLCDMain._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = chioneLCDMain._LcdUIVideoCache;
                    }
                    break;
                case 2:
                    strMainName = "BoreasLCDMain";
                    if (boreasLCDMain == null)
                        boreasLCDMain = (BoreasLCDMain)Application.Current.Properties["BoreasLCDMain"];
                    if (boreasLCDMain != null)
                    {
                        _LcdUIVideoCollection_now = boreasLCDMain._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = boreasLCDMain._LcdUIVideoCache;
                    }
                    break;
                case 3:
                    strMainName = "AuraLCDMain";
                    if (auraLCDMain == null)
                        auraLCDMain = (AuraLCDMain)Application.Current.Properties["AuraLCDMain"];
                    if (auraLCDMain != null)
                    {
                        _LcdUIVideoCollection_now = auraLCDMain._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = auraLCDMain._LcdUIVideoCache;
                    }
                    break;
                case 9:
                    strMainName = "AIAuraLCDMain";
                    if (AIauraLCDMain == null)
                        AIauraLCDMain = (AIAuraLCDMain)Application.Current.Properties["AIAuraLCDMain"];
                    if (AIauraLCDMain != null)
                    {
                        _LcdUIVideoCollection_now = AIauraLCDMain._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = AIauraLCDMain._LcdUIVideoCache;
                    }
                    break;
                case 4:
                    bEnableChatGPT = false;
                    strMainName = "AtlasLCDMain";
                    if (atlasLCDMain == null)
                        atlasLCDMain = (AtlasLCDMain)Application.Current.Properties["AtlasLCDMain"];
                    if (atlasLCDMain != null)
                    {
                        _LcdUIVideoCollection_now = atlasLCDMain._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = atlasLCDMain._LcdUIVideoCache;
                    }
                    break;
                case 5:
                    bEnableChatGPT = false;
                    strMainName = "ChioneLCD5Main";
                    if (chioneLCD5Main == null)
                        chioneLCD5Main = (ChioneLCD5Main)Application.Current.Properties["ChioneLCD5Main"];
                    if (chioneLCD5Main != null)
                    {
                        _LcdUIVideoCollection_now = chioneLCD5Main._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = chioneLCD5Main._LcdUIVideoCache;
                    }
                    break;
                case 6: // chioneLCD6Main
                    bEnableChatGPT = false;
                    strMainName = "ChioneLCD6Main";
                    if (chioneLCD6Main == null)
                        chioneLCD6Main = (ChioneLCD6Main)Application.Current.Properties["ChioneLCD6Main"];
                    if (chioneLCD6Main != null)
                    {
                        _LcdUIVideoCollection_now = chioneLCD6Main._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = chioneLCD6Main._LcdUIVideoCache;
                    }
                    break;
                case 7:
                    bEnableChatGPT = false;
                    strMainName = "ChioneLCD4Main";
                    if (chioneLCD4Main == null)
                        chioneLCD4Main = (ChioneLCD4Main)Application.Current.Properties["ChioneLCD4Main"];
                    if (chioneLCD4Main != null)
                    {
                        _LcdUIVideoCollection_now = chioneLCD4Main._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = chioneLCD4Main._LcdUIVideoCache;
                    }
                    break;
                case 8:
                    bEnableChatGPT = false;
                    // Style 8 covers two main objects: mode 1 selects AuraLite2LCDMain and mode 2
                    // AuraKKLCDMain. Any other mode changes only the flag above.
                    switch (mode)
                    {
                        case 1:
                            strMainName = "AuraLite2LCDMain";
                            if (auraLite2LCDMain == null)
                                auraLite2LCDMain = (AuraLite2LCDMain)Application.Current.Properties["AuraLite2LCDMain"];
                            if (auraLite2LCDMain != null)
                            {
                                _LcdUIVideoCollection_now = auraLite2LCDMain._LcdUIVideoCollection;
                                _LcdUIVideoCache_now = auraLite2LCDMain._LcdUIVideoCache;
                            }
                            break;
                        case 2:
                            strMainName = "AuraKKLCDMain";
                            if (auraKKLCDMain == null)
                                auraKKLCDMain = (AuraKKLCDMain)Application.Current.Properties["AuraKKLCDMain"];
                            if (auraKKLCDMain != null)
                            {
                                _LcdUIVideoCollection_now = auraKKLCDMain._LcdUIVideoCollection;
                                _LcdUIVideoCache_now = auraKKLCDMain._LcdUIVideoCache;
                            }
                            break;
                    }
                    break;
            }
        }

        /// <summary>
        /// The PID is stored before GetResourceAndHandle_By_PID runs, because that call and
        /// StartTheme both depend on it.
        /// </summary>
        public DataTheme_ToAa(SerialMessenger messenger, int Style, int mode = 0, string szPID = "")
        {
            InitializeComponent();
            this.messenger = messenger;
            _Style = Style;
            _Mode = mode;
            strUSB_pid = szPID;
            // Default video for StartBackgroundMedia until PlayBGFile replaces it with the last
            // video sent.
            Mp4Path = this.APP_PATH + @"\2240x1080\video\v20251222103921.mp4";
            GetResourceAndHandle_By_PID(strUSB_pid);
            // MediaOpened only logs the opened video's size and path.
            backgroundMediaViewer.MediaOpened += BackgroundMediaViewer_MediaOpened;

            // Whatever main object the PID selected, strMainName ends up as ChioneLCD6Main and
            // that object is fetched, because the brightness, rotation and clock calls in this
            // page go to it.
            strMainName = "ChioneLCD6Main";
            if (chioneLCD6Main == null)
                chioneLCD6Main = (ChioneLCD6Main)Application.Current.Properties["ChioneLCD6Main"];
        }

        /// <summary>
        /// Order matters here. The size and UsrFile must be set before GetUserNote reads the file
        /// and sends the saved background at that size, and LCDP6_Init must create the overlay host
        /// before StartClock starts ticks that walk its layers. The thumbnail scans started by
        /// BackgroundInit are async and finish after this method returns.
        /// </summary>
        public void StartTheme(SerialMessenger messenger, int Infor_No = 1)
        {
            // A null argument keeps the messenger given to the constructor.
            if (messenger != null) this.messenger = messenger;
            Console.WriteLine("StartTheme 1");
            DataTheme_No = Infor_No;
            winmain = (Main)Application.Current.Properties["winmain"];
            double lcdWidth, lcdHeight, lcdDigit;
            var (width, height, width_old, width_zero, digit) =
    DeviceResolutionMap.GetLCDUIResourceByPid(strUSB_pid);
            double resWidth = width;
            double resHeight = height;
            double resWidthOld = width_old;
            double resWidthZero = width_zero;
            double resDigit = digit;
            lcdWidth = resWidth;
            lcdHeight = resHeight;
            // The old-width value from the resolution map is used only as the suffix of the black
            // background and clear overlay image names.
            lcdDigit = resWidthOld;
            SetLCDSize(lcdWidth, lcdHeight);
            backgroundImage.Source = new BitmapImage(new Uri($"pack://application:,,,/Img/LCDDisplay/BG_Black{lcdDigit}.png"));
            clearImagePath = $"pack://application:,,,/Img/LCDDisplay/OSD_Clear{lcdDigit}.png";
            // One settings file per PID, in the config folder.
            UsrFile = System.IO.Path.Combine(AppLocalPaths.ConfigFolder, strUSB_pid + "_DataTheme.zus");
            LoadSettings();
            BackgroundInit();
            Get_MonitorScale();
            GetUserNote(DataTheme_No);
            LCDP6_Init();
            StartClock();
            if (chioneLCD6Main == null)
                chioneLCD6Main = (ChioneLCD6Main)Application.Current.Properties["ChioneLCD6Main"];
            chioneLCD6Main.Open_Brightness_Rotation_Waiting(4); // wait and then ReadLCD:BacklightAndRotationCordance
        }

        /// <summary>
        /// Stores the device size and sizes the preview controls. The three known widths map to a
        /// 480-wide preview, for example 2240x1080 gives 480x230 and 960 gives 480x240; any other
        /// width shows the preview at full device size.
        /// </summary>
        private void SetLCDSize(double width, double height)
        {
            nLCDDisplayWidth = (int)width;
            nLCDDisplayHeight = (int)height;
            var viewWidth = nLCDDisplayWidth;
            var viewHeight = nLCDDisplayHeight;
            if (width == 1480)
            {
                viewWidth = 480;
                viewHeight = 234;
            }
            else if (width == 960)
            {
                viewWidth = 480;
                viewHeight = 240;
            }
            else if (width == 2240)
            {
                viewWidth = 480;
                viewHeight = 230;
            }
            backgroundMediaViewer.Width = viewWidth;
            backgroundMediaViewer.Height = viewHeight;
            backgroundImage.Width = viewWidth;
            backgroundImage.Height = viewHeight;

        }

        /// <summary>
        /// Stops both timers and the preview video. The overlay host and the caches stay, so
        /// StartTheme can run again.
        /// </summary>
        public void StopTheme()
        {
            StopClock();
            StopBackgroundMedia();
        }

        public void ReturnFromAPM_RESUMEAUTOMATIC(SerialMessenger messenger, int Infor_No = 1)
        {
            // Invoke blocks the calling thread until the UI thread has rerun this method, so the
            // stop and start below always run on the UI thread and in that order.
            if (!this.Dispatcher.CheckAccess())
            {
                // 當前不在 UI 執行緒，透過 this.Dispatcher 呼叫自身
                this.Dispatcher.Invoke(() => ReturnFromAPM_RESUMEAUTOMATIC(messenger, Infor_No));
                return;
            }

            // 若已在 UI 執行緒，則執行正常流程
            StopTheme();
            StartTheme(messenger, Infor_No);
        }

        private void isVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
        }


        // SerialMessenger Call Back
        public void Messenger_DataReceived(int returncode, long lQueueSN, string ReceivedMessage)
        {
            // Runs on the messenger's thread, so all handling is posted to the UI thread. Code 989
            // confirms a background send and updates the preview; 989 and 991 both call the
            // brightness and rotation routine with 4; 1000 and 2000 carry text shown with a
            // percent sign and a degree sign.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (returncode != 1000 | returncode != 2000)
                {
                    lProcessQueueSN = lQueueSN;
                }
                switch (returncode)
                {
                    case 989:
                        ProcessLCDPlayCallback(lProcessQueueSN);
                        SetOpen_Brightness_Rotation(4);
                        break;
                    case 991:
                        SetOpen_Brightness_Rotation(4);
                        break;
                    case 1000:
                        TextBright.Text = ReceivedMessage + " %";
                        break;
                    case 2000:
                        TextRotation.Text = ReceivedMessage + " °";
                        break;
                }
            }));
        }

        /// <summary>
        /// Looks up the confirmed queue number in MyLCDPlayDataList, logs the delay since that
        /// send, updates the preview, and then drops that entry and every entry sent earlier.
        /// Example: entries sent at 100, 200 and 300 ms with a callback for the 200 entry leave
        /// only the 300 entry, and the 100 entry's file is never shown.
        /// </summary>
        public void ProcessLCDPlayCallback(long cmdSN)
        {
            long unixMilliseconds = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            var item = MyLCDPlayDataList.FirstOrDefault(x => x.processSN == cmdSN);
            if (item.processSN != 0)
            {
                long elapsedTime = unixMilliseconds - item.sendTime;
                Console.WriteLine($"{OEMManager.Current.APP_NAME}: Elapsed Time for ProcessSN={item.processSN}: {elapsedTime} milliseconds");

                PerformActions(item);

                MyLCDPlayDataList.Remove(item);
                var RemoveData = MyLCDPlayDataList.Where(x => x.sendTime < item.sendTime).ToList();
                foreach (var data in RemoveData)
                {
                    Console.WriteLine($"{OEMManager.Current.APP_NAME}: Removing outdated data: ProcessSN={data.processSN}, FileName={data.fileName}, SendTime={data.sendTime}");
                }
                MyLCDPlayDataList.RemoveAll(x => x.sendTime < item.sendTime);
            }
        }

        /// <summary>
        /// Shows the confirmed file in the local preview. Images are resized to the device size
        /// with the same method PlayBGFile used, so the preview matches what was sent, and videos
        /// play in the MediaElement. Afterwards the clock position is reset on whichever main
        /// object is present, the Boreas object first.
        /// </summary>
        private void PerformActions(MyLCDPlayData data)
        {
            string Filename = data.fileName;
            int newWidth = nLCDDisplayWidth;
            int newHeight = nLCDDisplayHeight;

            string extension = Path.GetExtension(data.fileName).ToLower();
            if (extension == ".jpg" || extension == ".jpeg" || extension == ".png" || extension == ".bmp")
            { // Image
                byte[] ImageBuffer = null;
                if (nCropMethod == 0)
                {
                    ImageBuffer = GACommonMedia.ResizeImage(Filename, newWidth, newHeight, false, System.Drawing.Color.Black);
                }
                else
                {
                    ImageBuffer = GACommonMedia.ResizeAndCropImage(Filename, newWidth, newHeight, false);
                }
                // The video is stopped and its source cleared so only the image shows.
                backgroundMediaViewer.Stop();
                backgroundMediaViewer.Source = null;
                backgroundImage.Source = GACommonMedia.GetImageFromByteArray(ImageBuffer);
            }
            else
            { // Video
                Uri uri = new Uri(Filename);
                    backgroundImage.Source = null;
                    backgroundMediaViewer.Source = uri;
                // The handler is removed before it is added, so repeated calls never stack it; on
                // MediaEnded the video restarts from zero.
                backgroundMediaViewer.MediaEnded -= backgroundMediaElement_MediaEnded;
                backgroundMediaViewer.MediaEnded += backgroundMediaElement_MediaEnded;
                backgroundMediaViewer.Play();
            }

            if (boreasLCDMain != null)
                boreasLCDMain.ResetClockPosition(255);
            else if (chioneLCD6Main != null)
                chioneLCD6Main.ResetClockPosition(255);
        }

        private void Border_MouseDownBrightness_Rotation(object sender, MouseButtonEventArgs e)
        {
            // The clicked Border's Tag is converted to the integer code for the brightness and
            // rotation routine.
            SetOpen_Brightness_Rotation(Convert.ToInt32(((Border)sender).Tag));
        }

        /// <summary>
        /// The overlay host can have only one visual parent. It is taken out of myGrid before the
        /// editor window is given it. It is put back when the dialog closes.
        /// </summary>
        private void Border_MouseDown_EditLCD(object sender, MouseButtonEventArgs e)
        {
            StopBackgroundMedia();
            myGrid.Children.Remove(multiVisualHostLCDP6);
            if (secondaryScreen == null)
            {
                secondaryScreen = new SecondaryScreenP6(messenger, multiVisualHostLCDP6);
                hookBackGroundPlay += secondaryScreen.HookBackGroundPlay;
                // A new editor window is told at once which background is current: a video path in
                // the first argument, an image path in the second.
                if (hookBackGroundPlay_extension == 2)
                {
                    hookBackGroundPlay(hookBackGroundPlay_DataPath, "");
                }
                if (hookBackGroundPlay_extension == 1)
                {
                    hookBackGroundPlay("", hookBackGroundPlay_DataPath);
                }

                hookCPUidData += secondaryScreen.HookCPUidData;
                // GetList_CpuID rebuilds sourceScrollViewer only while the sensor source is
                // running; otherwise the previous list is passed on.
                GetList_CpuID();
                hookCPUidData(sourceScrollViewer); // 在 Invoke 後面加入「(參數)」以觸發事件

                // Clearing the field on Closed lets the next click create a fresh window.
                secondaryScreen.Closed += (s, args) => { secondaryScreen = null; };

                // ShowDialog blocks until the editor closes; only then is preview playback
                // restarted and the host put back in myGrid.
                secondaryScreen.ShowDialog();
                {
                    StartBackgroundMedia();
                    myGrid.Children.Add(multiVisualHostLCDP6);
                }
            }
            else
            {
                if (secondaryScreen.WindowState == WindowState.Minimized)
                {
                    secondaryScreen.WindowState = WindowState.Normal;
                }
                secondaryScreen.Activate();
            }
        }

        /// <summary>
        /// Plays Mp4Path in the preview: the default video, or the last video PlayBGFile sent.
        /// </summary>
        public void StartBackgroundMedia()
        {
            backgroundMediaViewer.Source = new Uri(Mp4Path);
            backgroundMediaViewer.Play();
        }

        public void StopBackgroundMedia()
        {
            backgroundMediaViewer.Stop();
            Console.WriteLine("StopBackgroundMedia");
        }

        private void backgroundMediaElement_MediaEnded(object sender, RoutedEventArgs e)
        {
            // Instead of using media_MediaEnded, this method cycles the video.
            backgroundMediaViewer.Position = TimeSpan.Zero;
            backgroundMediaViewer.Play();
        }

        /// <summary>
        /// An empty path uses the bundled 2240x1080 picture. The image is cropped to 2240x1080 for
        /// the preview, and video playback is stopped.
        /// </summary>
        public void StartBackgroundImg(string path = "")
        {
            if (path.Length == 0)
            {
                path = this.APP_PATH + @"\2240x1080\P6-2400x1080.jpg";
            }
            backgroundImage.Source = GACommonMedia.GetImageFromByteArray(GACommonMedia.ResizeAndCropImage(path, 2240, 1080, false));
            backgroundImage.Visibility = System.Windows.Visibility.Visible;
            StopBackgroundMedia();
        }

        public void StopBackgroundImg()
        {
            backgroundImage.Visibility = System.Windows.Visibility.Hidden;
            backgroundImage.Source = null;
        }

        /// <summary>
        /// Selecting a tile only records it; nothing is sent until Apply or a double click.
        /// </summary>
        private void RadioButton_Click_BkImg(object sender, RoutedEventArgs e)
        {
            BkInt = 1;

            radioButtonNw = (RadioButton)sender;
        }
        private void RadioButton_Click_BkMp4(object sender, RoutedEventArgs e)
        {
            BkInt = 2;

            radioButtonNw = (RadioButton)sender;
        }


        /// <summary>
        /// Moves the lock from the previously applied tile to the selected one, sends the file to
        /// the device and saves the choice. backSort is 2 for .mp4 and 1 for any other extension.
        /// </summary>
        private void Button_Click_Apply(object sender, RoutedEventArgs e)
        {
            if (radioButtonNw == null || radioButtonNw.Tag == null) return;
            if (radioButtonOd != null) SetTileLockState(radioButtonOd, 1);
            SetTileLockState(radioButtonNw, 2);
            radioButtonOd = radioButtonNw;

            string backPath = radioButtonOd.Tag.ToString();
            Console.WriteLine("radioButtonOd " + backPath);
            // The return value of PlayBGFile is not used, so the selection is saved whether or not
            // a send was queued.
            PlayBGFile(backPath, nLCDDisplayWidth, nLCDDisplayHeight);
            int backSort;
            switch (Path.GetExtension(backPath).ToLower())
            {
                case ".mp4":
                    backSort = 2;
                    break;
                default:
                    backSort = 1;
                    break;
            }
            // The chosen background is stored only while slot 1 is active; the file is written in
            // every case.
            if (DataTheme_No == 1)
            {
                classDisplay.usrDataS1.UsrBackSort = backSort;
                classDisplay.usrDataS1.UsrBackPath = backPath;
            }

            FileWrite(UsrFile, classDisplay);
        }

        /// <summary>
        /// Sets a tile's small button: i 1 unlocks it, i 2 locks it as the applied background.
        /// Unlocking a non-default tile restores the delete style and attaches the delete handler
        /// that matches its extension, removing it first so it is never attached twice. Default
        /// tiles get the empty style and no handler, and locking removes the delete handler chosen
        /// by BkInt.
        /// </summary>
        public void SetTileLockState(RadioButton R, int i)
        {
            string tag = R.Tag.ToString();
            bool isDefault = tag.IndexOf("Default") != -1;
            Grid grid = (Grid)R.Content;
            // Thumbnails built by AddBackgroundTile hold a Grid with the image at index 0 and the delete button
            // at index 1. Anything else is left alone.
            if (grid == null || grid.Children.Count <= 1) return;
            RadioButton deleteButton = (RadioButton)grid.Children[1];
            if (i == 1 & !isDefault)
            { // Delete button
                R.IsChecked = false;
                deleteButton.Style = (Style)FindResource("RadioButton-LCD-LISTImageDelete");
                if (Path.GetExtension(tag).ToLower().Equals(".mp4"))
                {
                    deleteButton.Click -= RadioButton_Click_DeleteMp4;
                    deleteButton.Click += RadioButton_Click_DeleteMp4;
                }
                else
                {
                    deleteButton.Click -= RadioButton_Click_DeleteImg;
                    deleteButton.Click += RadioButton_Click_DeleteImg;
                }
            }
            else
            { // Default
                R.IsChecked = false;
                deleteButton.Style = (Style)FindResource("RadioButton-LCD-LISTImageDeleteNull");
            }
            // For i 2 the else branch above has already unchecked the tile and set the empty
            // style; the lock style then replaces it.
            if (i == 2)
            { // Play button
                deleteButton.Style = (Style)FindResource("RadioButton-LCD-LISTImageLock");
                if (BkInt == 1)
                {
                    deleteButton.Click -= RadioButton_Click_DeleteImg;
                }
                if (BkInt == 2)
                {
                    deleteButton.Click -= RadioButton_Click_DeleteMp4;
                }
            }
        }

        /// <summary>
        /// Deletes a user image and rebuilds the image grid from disk. Files whose names begin with
        /// Default_ are never deleted. Clearing imageFiles first lets FindPage_Img pass its early
        /// return.
        /// </summary>
        public void RadioButton_Click_DeleteImg(object sender, RoutedEventArgs e)
        {
            string path;
            path = ((RadioButton)sender).Tag.ToString();
            if (!System.IO.Path.GetFileName(path).StartsWith("Default_"))
            {

                imageFiles = Array.Empty<string>();
                UniformGrid_Img.Children.Clear();
                Console.WriteLine("DeleteImg " + path);
                File.Delete(path);
                FindPage_Img();
            }
        }

        /// <summary>
        /// Deletes a user video and rescans the video folder; thumbnails of the remaining files are
        /// reused from the cache. Files whose names begin with Default_ are never deleted.
        /// </summary>
        public void RadioButton_Click_DeleteMp4(object sender, RoutedEventArgs e)
        {
            string path;
            path = ((RadioButton)sender).Tag.ToString();
            if (!System.IO.Path.GetFileName(path).StartsWith("Default_"))
            {

                mp4Files = Array.Empty<string>();
                UniformGrid_Mp4.Children.Clear();
                Console.WriteLine("DeleteMp4 " + path);
                File.Delete(path);
                FindPage_Mp4();
            }
        }

        /// <summary>
        /// Sends a background file to the device and records its queue number; it returns true only
        /// when a send was queued. It returns false for a missing file, a closed or absent
        /// messenger, an extension other than jpg, jpeg, png, bmp or mp4, a video above
        /// MaxPlayVideoFileSize, a null resize result, or any exception, which is swallowed. The
        /// preview is cleared here and filled later by PerformActions when code 989 arrives.
        /// </summary>
        public bool PlayBGFile(String fileName, int newWidth, int newHeight)
        {
            // Style 2 sends images 272 pixels wide, whatever width is passed.
            if (_Style == 2) newWidth = 272;
            if (!System.IO.File.Exists(fileName)) return false;

            if (this.messenger != null && this.messenger.Status())
            {
                try
                {
                    string extension = Path.GetExtension(fileName).ToLower();
                    if (extension == ".jpg" || extension == ".jpeg" || extension == ".png" || extension == ".bmp")
                    {
                        byte[] ImageBuffer = null;
                        if (nCropMethod == 0)
                        {
                            ImageBuffer = GACommonMedia.ResizeImage(fileName, newWidth, newHeight, false, System.Drawing.Color.Black);
                        }
                        else
                        {
                            ImageBuffer = GACommonMedia.ResizeAndCropImage(fileName, newWidth, newHeight, false);
                        }

                        if (ImageBuffer != null)
                        {
                            backgroundImage.Source = null;
                            backgroundMediaViewer.Stop();
                            backgroundMediaViewer.Source = null;

                            BitmapImage bitmapImage = new BitmapImage();
                            using (MemoryStream ms = new MemoryStream(ImageBuffer))
                            {
                                ms.Position = 0;

                                bitmapImage.BeginInit();
                                bitmapImage.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
                                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                                bitmapImage.UriSource = null;
                                bitmapImage.StreamSource = ms;
                                bitmapImage.EndInit();
                                bitmapImage.Freeze();
                            }
                            // Called with 3 before each send; the callback handler calls it with 4
                            // afterwards.
                            SetOpen_Brightness_Rotation(3);
                            // false marks still-image data; the video branch passes true.
                            lCurrentQueueSN = this.messenger.SendBGDataBuf(ImageBuffer, false, 0, 0, 0);
                            AddMyLCDPlayData(lCurrentQueueSN, fileName);
                            // Recorded for a later editor window: 1 means the path is an image.
                            hookBackGroundPlay_extension = 1;
                            hookBackGroundPlay_DataPath = fileName;

                            return true;
                        }
                    }
                    else if (extension == ".mp4")
                    {
                        // The size check uses the file length; for example a 30 MB video of
                        // 31,457,280 bytes is refused.
                        long fileSize = new FileInfo(fileName).Length;
                        if (fileSize > MaxPlayVideoFileSize)
                        {
                            Console.WriteLine($"{OEMManager.Current.APP_NAME}: Skip large video (>20MB): {fileName} ({fileSize / 1024 / 1024} MB)");
                            return false;
                        }

                        backgroundImage.Source = null;
                        backgroundMediaViewer.Stop();
                        backgroundMediaViewer.Source = null;

                        hookBackGroundPlay_extension = 2;
                        hookBackGroundPlay_DataPath = fileName;
                        // Mp4Path lets StartBackgroundMedia replay this video in the preview after
                        // the editor closes.
                        Mp4Path = fileName;


                        using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read))
                        {
                            long fileSizef = fs.Length;
                            // nTotalSendCount is the size in kilobytes, rounded down; 10,485,760
                            // bytes gives 10240.
                            nTotalSendCount = Convert.ToInt32(fileSizef / 1024);
                            byte[] VideoBuffer = new byte[fileSizef];
                            // The whole file, at most 25 MB by the check above, is read into one
                            // buffer and sent in a single call.
                            fs.Read(VideoBuffer, 0, VideoBuffer.Length);
                            SetOpen_Brightness_Rotation(3);
                            lCurrentQueueSN = this.messenger.SendBGDataBuf(VideoBuffer, true, 0, 0, 0);
                            AddMyLCDPlayData(lCurrentQueueSN, fileName);

                            return true;
                        }
                    }
                }
                catch (Exception) { }
            }
            return false;
        }

        /// <summary>
        /// Forwards a code to ChioneLCD6Main when it can be found; without a main object the call
        /// does nothing.
        /// </summary>
        private void SetOpen_Brightness_Rotation(int i)
        {
            if (chioneLCD6Main == null)
                chioneLCD6Main = (ChioneLCD6Main)Application.Current.Properties["chioneLCD6Main"];
            if (chioneLCD6Main != null)
            {
                chioneLCD6Main.Open_Brightness_Rotation_Waiting(i); // wait and then ReadLCD:BacklightAndRotationCordance
            }
        }

        /// <summary>
        /// Lists the .mp4 files at the top of the folder as tiles. A file is skipped when its size
        /// cannot be read, it is over MaxPlayVideoFileSize, its info cannot be read, or it is wider
        /// than 1200 or taller than 540. New files get a cache entry and a placeholder tile, and
        /// their thumbnail loads are started 360 ms apart; files already loaded reuse the cached
        /// thumbnail.
        /// </summary>
        private async void StartCreateVideoThumbnailList(string folderPath, ObservableCollection<VideoData> videoCollection, Dictionary<string, VideoData> videoCache)
        {
            // The directory listing runs on the calling thread, before the first await.
            var files = Directory.EnumerateFiles(folderPath, "*.mp4", SearchOption.TopDirectoryOnly).ToList(); // Scan *.mp4 Video Files
            await Dispatcher.InvokeAsync(() =>
            {
                videoCollection.Clear();
                UniformGrid_Mp4.Children.Clear();
            });
            Console.WriteLine($"{OEMManager.Current.APP_NAME}: StartCreateVideoThumbnailList() :Find:{folderPath} : count: {files.Count}");
            foreach (var file in files)
            {
                long fileSize = -1;
                try
                {
                    fileSize = new FileInfo(file).Length;
                }
                catch (Exception ex)
                {
                    Console.WriteLine(OEMManager.Current.APP_NAME + ": Failed to get file size: " + file + " : " + ex.Message);
                    continue;
                }
                if (fileSize > MaxPlayVideoFileSize)
                {
                    Console.WriteLine($"{OEMManager.Current.APP_NAME}: Skip large video (>20MB) in thumbnail list: {file} ({fileSize / 1024 / 1024} MB)");
                    continue;
                }
                if (!GACommonMedia.TryGetVideoInfo(file, out int videoWidth, out int videoHeight, out _))
                    continue;
                // Example: a 1280x720 video is skipped, while 1200x540 passes.
                if (videoWidth > 1200 || videoHeight > 540)
                    continue;
                if (!videoCache.TryGetValue(file, out var videoData))
                {
                    videoData = new VideoData
                    {
                        VideoPath = file,
                        IsDataLoaded = false
                    };
                    videoCache[file] = videoData;
                }
                // FileSize is refreshed on every scan, also for cached entries.
                videoData.FileSize = fileSize;
                if (!videoCache[file].IsDataLoaded) // Thumbnail Preview Not Ready: Use LOADING Image First
                {
                    var image = new Image
                    {
                        Source = new BitmapImage(new Uri("pack://application:,,,/Img/Common/VDO_placeholder.png"))
                    };
                    // The placeholder tile is added before the load starts, so LoadVideosFile can
                    // find it by Tag and swap in the thumbnail.
                    AddBackgroundTile(UniformGrid_Mp4, image, 2, file);
                }
                await Dispatcher.InvokeAsync(() =>
                {
                    videoCollection.Add(videoData);
                });

                if (!videoCache[file].IsDataLoaded)
                {
                    // LoadVideosFile only opens a player and returns; the thumbnail arrives later
                    // through MediaOpened or MediaFailed, and the 360 ms pause spaces these opens
                    // out.
                    LoadVideosFile(file, videoCache[file]); // 加載或獲取 LOADING Image
                    await Task.Delay(360);
                }
                else
                {
                    var image = new Image
                    {
                        Source = videoCache[file].Thumbnail
                    };
                    AddBackgroundTile(UniformGrid_Mp4, image, 2, file);
                }
            }
            // The counts cover every cache entry, including files skipped now or listed by earlier
            // scans, and loads still in progress count as not loaded.
            var (totalCount, loadedCount) = GetVideoCacheStatistics(videoCache);
            Console.WriteLine($"{OEMManager.Current.APP_NAME}: GetVideoCacheStatistics(): {strMainName}: totalCount:{totalCount} : loadedCount: {loadedCount}");

            if (totalCount > loadedCount)
            {
                // Entries still unloaded are opened again one second apart. This call is not
                // awaited, so the second count logs the state before those reloads finish.
                ReloadNoIsDataLoadedVideoCache(videoCache);
                var (totalCx, loadedCx) = GetVideoCacheStatistics(videoCache);
                Console.WriteLine($"{OEMManager.Current.APP_NAME}: GetVideoCacheStatistics(): {strMainName}: totalCount:{totalCx} : loadedCount: {loadedCx}");
            }
        }

        /// <summary>
        /// Returns the cache size and how many entries have IsDataLoaded set; an empty cache gives
        /// (0, 0).
        /// </summary>
        private (int totalCount, int loadedCount) GetVideoCacheStatistics(Dictionary<string, VideoData> videoCache)
        {
            int totalCount = videoCache.Count;
            if (totalCount == 0)
                return (0, 0);

            int loadedCount = videoCache.Values.Count(videoData => videoData.IsDataLoaded);

            return (totalCount, loadedCount);
        }

        private async void ReloadNoIsDataLoadedVideoCache(Dictionary<string, VideoData> videoCache)
        {
            // Walks a snapshot of the cache, so entries added meanwhile do not disturb the loop,
            // and reopens each unloaded entry with a one-second gap.
            foreach (var kvp in videoCache.ToList())
            {
                string key = kvp.Key;
                VideoData data = kvp.Value;
                if (data.IsDataLoaded == false)
                {
                    Console.WriteLine($"{OEMManager.Current.APP_NAME}: ReloadNoIsDataLoadedVideoCache({key}) : ({data.Dimensions.Item1}x{data.Dimensions.Item2} / {data.Duration})");
                    LoadVideosFile(key, data);
                    await Task.Delay(1000);
                }
            }
        }

        /// <summary>
        /// Builds a thumbnail with a MediaPlayer. It opens the file, waits for MediaOpened, seeks
        /// to one fifth of the duration, draws that frame scaled to fit maxDimension and stores it
        /// in the cache entry, then updates the tile whose Tag equals the path. On a failed open or
        /// an exception the entry gets the failure image and is marked loaded, so later scans do
        /// not retry it.
        /// </summary>
        private void LoadVideosFile(string filePath, VideoData videoCacheItem, int maxDimension = 100)
        {
            string extension = Path.GetExtension(filePath).ToLower();
            // A missing file returns before any player is created and leaves the entry unloaded.
            if (!System.IO.File.Exists(filePath))
            {
                Console.WriteLine(OEMManager.Current.APP_NAME + ": File not found.");
                return;
            }

            var mediaPlayer = new MediaPlayer();
            mediaPlayer.Open(new Uri(filePath, System.UriKind.Absolute));

            async void OnMediaOpened(object? sender2, EventArgs args)
            {
                try
                {
                    await Task.Delay(100);
                    int videoWidth = mediaPlayer.NaturalVideoWidth;
                    int videoHeight = mediaPlayer.NaturalVideoHeight;
                    // When the reported width is under 10 or above 480 and the height is exactly
                    // 480, the width is replaced by the style's panel width. Example: style 5 with
                    // width 0 and height 480 becomes 960x480, which then scales to 100x50.
                    if (videoWidth < 10 || videoWidth > 480)
                    {
                        if (videoHeight == 480)
                        {
                            switch (_Style)
                            {
                                case 1:
                                    videoWidth = 480;
                                    break;
                                case 3:
                                    videoWidth = 480;
                                    break;
                                case 2:
                                    videoWidth = 272;
                                    break;
                                case 4:
                                    videoWidth = 1480;
                                    break;
                                case 5:
                                    videoWidth = 960;
                                    break;
                                case 6:
                                    videoWidth = 2240;
                                    break;
                                default:
                                    videoWidth = 480;
                                    break;
                            }
                        }
                    }

                    // Skip thumbnail for videos with resolution greater than 1920x1080
                    if (videoWidth > 1920 || videoHeight > 1080)
                    {
                        Console.WriteLine($"{OEMManager.Current.APP_NAME}: Album:LoadVideosFile({filePath}) : Resolution too large ({videoWidth}x{videoHeight}), skip thumbnail.");
                        await this.Dispatcher.InvokeAsync(() =>
                        {
                            var fallbackBitmap = new BitmapImage();
                            fallbackBitmap.BeginInit();
                            fallbackBitmap.UriSource = new Uri("pack://application:,,,/Img/Common/FAIL_placeholder.png");
                            fallbackBitmap.EndInit();
                            videoCacheItem.Thumbnail = fallbackBitmap;
                            videoCacheItem.Dimensions = (videoWidth, videoHeight);
                            videoCacheItem.Duration = TimeSpan.Zero;
                            // The entry is marked loaded with IsResolutionTooLarge set, so later
                            // scans show the failure image without reopening the file.
                            videoCacheItem.IsDataLoaded = true;
                            videoCacheItem.IsResolutionTooLarge = true;

                            var radioButton = UniformGrid_Mp4.Children.OfType<RadioButton>()
                                .FirstOrDefault(rb => rb.Tag as string == filePath);
                            if (radioButton != null)
                            {
                                var grid = radioButton.Content as Grid;
                                if (grid != null && grid.Children.Count > 0)
                                {
                                    var imgCtrl = grid.Children.OfType<Image>().FirstOrDefault();
                                    if (imgCtrl != null)
                                    {
                                        imgCtrl.Source = videoCacheItem.Thumbnail;
                                    }
                                }
                                radioButton.ToolTip = $"Filename: {System.IO.Path.GetFileName(filePath)}\n" +
                                    $"Resolution too large: {videoWidth}x{videoHeight} (skipped)";
                            }
                        });
                        mediaPlayer.Close();
                        return;
                    }

                    // An unknown duration gives zero, so the seek below lands at the start.
                    var videoDuration = mediaPlayer.NaturalDuration.HasTimeSpan
                        ? mediaPlayer.NaturalDuration.TimeSpan
                        : TimeSpan.Zero;

                    // Keeps the aspect ratio with the longer side at maxDimension. Example:
                    // 480x240 with 100 gives scale 0.2083 and a 100x50 thumbnail.
                    var scale = Math.Min((double)maxDimension / videoWidth, (double)maxDimension / videoHeight);
                    var scaledWidth = (int)(videoWidth * scale);
                    var scaledHeight = (int)(videoHeight * scale);

                    // Seek to one fifth of the video for thumbnail
                    double seekMs = videoDuration.TotalMilliseconds / 5;
                    mediaPlayer.Position = TimeSpan.FromMilliseconds(seekMs);
                    await Task.Delay(200);

                    // The frame is drawn on the thread where MediaOpened fired and frozen, so the
                    // UI-thread callback below can use it.
                    var renderTargetBitmap = new RenderTargetBitmap(scaledWidth, scaledHeight, 96, 96, System.Windows.Media.PixelFormats.Default);
                    var drawingVisual = new System.Windows.Media.DrawingVisual();
                    using (var drawingContext = drawingVisual.RenderOpen())
                    {
                        drawingContext.DrawVideo(mediaPlayer, new Rect(0, 0, scaledWidth, scaledHeight));
                    }
                    renderTargetBitmap.Render(drawingVisual);
                    renderTargetBitmap.Freeze();

                    await this.Dispatcher.InvokeAsync(() =>
                    {
                        try
                        {
                            // The frame is re-encoded as a frozen BitmapImage before it is stored
                            // in the cache entry.
                            videoCacheItem.Thumbnail = ConvertRenderTargetBitmapToBitmapImage(renderTargetBitmap);
                            videoCacheItem.Dimensions = (videoWidth, videoHeight);
                            videoCacheItem.Duration = videoDuration;
                            videoCacheItem.IsDataLoaded = true;
                            videoCacheItem.IsResolutionTooLarge = false;
                            Console.WriteLine($"{OEMManager.Current.APP_NAME}: Album:LoadVideosFile({filePath}) : Success ({scaledWidth}x{scaledHeight} : {videoDuration})");

                            var radioButton = UniformGrid_Mp4.Children.OfType<RadioButton>()
                                .FirstOrDefault(rb => rb.Tag as string == filePath);
                            if (radioButton != null)
                            {
                                var grid = radioButton.Content as Grid;
                                if (grid != null && grid.Children.Count > 0)
                                {
                                    var imgCtrl = grid.Children.OfType<Image>().FirstOrDefault();
                                    if (imgCtrl != null)
                                    {
                                        imgCtrl.Source = videoCacheItem.Thumbnail;
                                    }
                                }
                                radioButton.ToolTip = $"Filename: {System.IO.Path.GetFileName(filePath)}\n" +
                                    $"Dimensions: {videoCacheItem.Dimensions.Item1}x{videoCacheItem.Dimensions.Item2}\n" +
                                    $"Duration: {videoCacheItem.Duration}";
                            }
                        }
                        finally
                        {
                            mediaPlayer.Close();
                        }
                    });
                }
                catch (Exception ex)
                {
                    // Any exception above ends here: the failure image is stored, the entry is
                    // marked loaded and the player is closed.
                    await this.Dispatcher.InvokeAsync(() =>
                    {
                        Console.WriteLine($"{OEMManager.Current.APP_NAME}: Album:LoadVideosFile({filePath}) : Failed to load video: {ex.Message}");
                        var fallbackBitmap = new BitmapImage();
                        fallbackBitmap.BeginInit();
                        fallbackBitmap.UriSource = new Uri("pack://application:,,,/Img/Common/FAIL_placeholder.png");
                        fallbackBitmap.EndInit();
                        videoCacheItem.Thumbnail = fallbackBitmap;
                        videoCacheItem.IsDataLoaded = true;
                        var radioButton = UniformGrid_Mp4.Children.OfType<RadioButton>()
                            .FirstOrDefault(rb => rb.Tag as string == filePath);
                        if (radioButton != null)
                        {
                            var grid = radioButton.Content as Grid;
                            if (grid != null && grid.Children.Count > 0)
                            {
                                var imgCtrl = grid.Children.OfType<Image>().FirstOrDefault();
                                if (imgCtrl != null)
                                {
                                    imgCtrl.Source = videoCacheItem.Thumbnail;
                                }
                            }
                        }
                        CleanupMediaPlayer(mediaPlayer);
                    });
                }
            }

            mediaPlayer.MediaOpened += OnMediaOpened;
            // MediaFailed uses the same fallback as the exception path but waits on the UI thread
            // with a blocking Invoke.
            mediaPlayer.MediaFailed += (sender2, args) =>
            {
                this.Dispatcher.Invoke(() =>
                {
                    Console.WriteLine($"{OEMManager.Current.APP_NAME}: Album:LoadVideosFile({filePath}) : Failed to load video: {args.ErrorException.Message}");
                    var fallbackBitmap = new BitmapImage();
                    fallbackBitmap.BeginInit();
                    fallbackBitmap.UriSource = new Uri("pack://application:,,,/Img/Common/FAIL_placeholder.png");
                    fallbackBitmap.EndInit();
                    videoCacheItem.Thumbnail = fallbackBitmap;
                    videoCacheItem.IsDataLoaded = true;
                    var radioButton = UniformGrid_Mp4.Children.OfType<RadioButton>()
                        .FirstOrDefault(rb => rb.Tag as string == filePath);
                    if (radioButton != null)
                    {
                        var grid = radioButton.Content as Grid;
                        if (grid != null && grid.Children.Count > 0)
                        {
                            var imgCtrl = grid.Children.OfType<Image>().FirstOrDefault();
                            if (imgCtrl != null)
                            {
                                imgCtrl.Source = videoCacheItem.Thumbnail;
                            }
                        }
                    }
                    CleanupMediaPlayer(mediaPlayer);
                });
            };
            mediaPlayer.Play();
        }

        // Convert RenderTargetBitmap to BitmapImage
        private BitmapImage ConvertRenderTargetBitmapToBitmapImage(RenderTargetBitmap renderTargetBitmap)
        {
            // Encodes to PNG in memory and decodes it with OnLoad, so the returned frozen image
            // holds its own pixels after the stream is disposed.
            using (var memoryStream = new MemoryStream())
            {
                var pngEncoder = new PngBitmapEncoder();
                pngEncoder.Frames.Add(BitmapFrame.Create(renderTargetBitmap));
                pngEncoder.Save(memoryStream);
                memoryStream.Position = 0;

                var bitmapImage = new BitmapImage();
                bitmapImage.BeginInit();
                bitmapImage.StreamSource = memoryStream;
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImage.EndInit();
                bitmapImage.Freeze();
                return bitmapImage;
            }
        }

        private void CleanupMediaPlayer(MediaPlayer mediaPlayer)
        {
            // Clean up resources
            mediaPlayer.Close();
        }

        /// <summary>
        /// Adds one selectable tile for a file to the grid u. The tile is a RadioButton tagged with
        /// the path, and its content is an 88x88 Grid holding the image at index 0 (at most 80x80)
        /// and a small delete or lock button at index 1. i 1 wires image handlers and i 2 video
        /// handlers. The tile whose path equals UsrBackPath, ignoring case and surrounding spaces,
        /// gets the lock style and no delete handler. Paths containing Default_ get the empty style
        /// but still a delete handler, which the delete methods ignore for such files.
        /// </summary>
        private void AddBackgroundTile(UniformGrid u, Image image, int i, string Pn, bool b = false)
        {
            var radioButton = new System.Windows.Controls.RadioButton();
            radioButton.Style = (Style)FindResource("RadioButton-LCD-LISTImage");
            radioButton.Tag = Pn;
            bool isDefault = Pn.IndexOf("Default_") != -1;
            if (i == 1)
            { // Image
                radioButton.Click += RadioButton_Click_BkImg;
                radioButton.MouseDoubleClick += RadioButton_DoubleClick_BkImg;
            }
            if (i == 2)
            { // Mp4
                radioButton.Click += RadioButton_Click_BkMp4;
                radioButton.MouseDoubleClick += RadioButton_DoubleClick_BkMp4;
            }

            var radioButtonClear = new System.Windows.Controls.RadioButton();
            radioButtonClear.Style = (Style)FindResource("RadioButton-LCD-LISTImageDelete");
            radioButtonClear.Tag = Pn;
            if (isDefault)
            {
                radioButtonClear.Style = (Style)FindResource("RadioButton-LCD-LISTImageDeleteNull");
            }
            if (radioButton.Tag.ToString().Trim().Equals(UsrBackPath.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                radioButtonClear.Style = (Style)FindResource("RadioButton-LCD-LISTImageLock");
                // This runs for each tile built, so a rescan points radioButtonOd at the newly
                // built tile of the saved background.
                radioButtonOd = radioButton;
            }
            if (i == 1 && radioButtonOd != radioButton)
            { // Image
                radioButtonClear.Click += RadioButton_Click_DeleteImg;
            }
            if (i == 2 && radioButtonOd != radioButton)
            { // Mp4
                radioButtonClear.Click += RadioButton_Click_DeleteMp4;
            }

            // Clicking the image inside a tile goes to Image_Click with the tile's path.
            image.MouseLeftButtonUp += (sender, e) => Image_Click(sender, e, Pn);
            image.HorizontalAlignment = HorizontalAlignment.Center;
            image.VerticalAlignment = VerticalAlignment.Center;
            image.Stretch = Stretch.Uniform;
            image.MaxWidth = 80;
            image.MaxHeight = 80;
            var grid = new Grid();
            grid.Width = 88;
            grid.Height = 88;
            grid.Children.Add(image);
            grid.Children.Add(radioButtonClear);
            radioButton.Content = grid;
            // A tile made here has no tooltip yet, so it gets the file name; the loaders later
            // replace it with size details.
            if (string.IsNullOrEmpty(radioButton.ToolTip?.ToString()))
            {
                radioButton.ToolTip = $"Filename: {System.IO.Path.GetFileName(Pn)}";
            }
            u.Children.Add(radioButton);
        }

        /// <summary>
        /// A double click selects and applies at once, sending the file to the device.
        /// </summary>
        private void RadioButton_DoubleClick_BkImg(object sender, RoutedEventArgs e)
        {
            BkInt = 1;
            radioButtonNw = (RadioButton)sender;
            Button_Click_Apply(null, null);
        }
        private void RadioButton_DoubleClick_BkMp4(object sender, RoutedEventArgs e)
        {
            BkInt = 2;
            radioButtonNw = (RadioButton)sender;
            Button_Click_Apply(null, null);
        }

        /// <summary>
        /// For style 2 or 6, clicking a tile image whose video cache entry exists but is not loaded
        /// starts LoadVideosFile again. Loaded entries and image paths only log the selection, and
        /// other styles do nothing.
        /// </summary>
        private void Image_Click(object sender, MouseButtonEventArgs e, string videoPath)
        {
            if (!string.IsNullOrEmpty(videoPath))
            {
                if (_Style == 2) // boreas
                {
                    if (boreasLCDMain._LcdUIVideoCache.TryGetValue(videoPath, out var videoData) && !videoData.IsDataLoaded)
                    {
                        LoadVideosFile(videoPath, videoData);
                    }
                    else
                    {
                        Console.WriteLine($"Video selected: {videoPath}");
                    }
                    return;
                }
                if (_Style == 6) // chioneLCD6Main
                {
                    if (chioneLCD6Main._LcdUIVideoCache.TryGetValue(videoPath, out var videoData) && !videoData.IsDataLoaded)
                    {
                        LoadVideosFile(videoPath, videoData);
                    }
                    else
                    {
                        Console.WriteLine($"Video selected: {videoPath}");
                    }
                    return;
                }
            }
        }

        /// <summary>
        /// The send time stamp lets ProcessLCDPlayCallback measure the delay and drop older
        /// entries.
        /// </summary>
        public void AddMyLCDPlayData(long processSN, string fileName)
        {
            MyLCDPlayData data = new MyLCDPlayData
            {
                processSN = processSN,
                fileName = fileName,
                sendTime = DateTimeOffset.Now.ToUnixTimeMilliseconds()
            };

            MyLCDPlayDataList.Add(data);
            Console.WriteLine($"{OEMManager.Current.APP_NAME}: Added: ProcessSN={data.processSN}, FileName={data.fileName}, SendTime={data.sendTime}");
        }

        /// <summary>
        /// Scans the current video folder into the borrowed collection and cache; the scan is async
        /// void and is not awaited.
        /// </summary>
        private void VideoThumbnailList()
        {
            // Initial call to start the background process worker
            StartCreateVideoThumbnailList(_VideoPath_now, _LcdUIVideoCollection_now, _LcdUIVideoCache_now);
        }

        public void FindPage_Mp4()
        {
            VideoThumbnailList();
        }

        /// <summary>
        /// Returns at once while imageFiles is not empty, and it needs ChioneLCD6Main to be set.
        /// The stopwatch times only the start of the scan, because StartCreateImageThumbnailList
        /// returns to this method at its first await.
        /// </summary>
        public void FindPage_Img()
        {
            if (imageFiles.Length > 0) return;
            Stopwatch stopwatch = Stopwatch.StartNew();

            StartCreateImageThumbnailList(_ImagePath_now, chioneLCD6Main._LcdUIImageCollection, chioneLCD6Main._LcdUIImageCache);

            stopwatch.Stop();
            Console.WriteLine($"Data:FindPage_Img() Execution time: {stopwatch.ElapsedMilliseconds} Milliseconds");
        }

        /// <summary>
        /// Runs in two passes. First, on the UI thread, each file gets a cache entry that shows a
        /// placeholder until loaded, and a tile if none with that Tag exists; an existing tile gets
        /// the loaded thumbnail. Second, unloaded entries are decoded on the thread pool, at most
        /// five at once, and each tile's image and tooltip are updated afterwards.
        /// </summary>
        async void StartCreateImageThumbnailList(string folderPath, ObservableCollection<ImageData> imageCollection, Dictionary<string, ImageData> imageCache)
        {
            var supportedExtensions = new[] { "*.png", "*.jpg", "*.jpeg", "*.bmp" };
            // The four patterns are enumerated on a worker thread, and Distinct drops any path
            // returned twice.
            var files = await Task.Run(() => supportedExtensions.SelectMany(ext => Directory.EnumerateFiles(folderPath, ext, SearchOption.TopDirectoryOnly)).Distinct().ToList());
            await Dispatcher.InvokeAsync(() =>
            {
                imageCollection.Clear();
                UniformGrid_Img.Children.Clear();
            });
            Stopwatch stopwatchImg = Stopwatch.StartNew();
            Console.WriteLine($"ZUS CAST: Data: StartCreateImageThumbnailList: Found {files.Count} files in {folderPath}");
            var placeholderImageSource = new BitmapImage(new Uri("pack://application:,,,/Img/Common/IMG_placeholder.png"));
            // processedFiles skips a path that repeats within this pass.
            var processedFiles = new HashSet<string>();
            foreach (var file in files)
            {
                if (processedFiles.Add(file)) // Only process if it's a new file
                {
                    if (!imageCache.TryGetValue(file, out var imageData))
                    {
                        imageData = new ImageData
                        {
                            ImagePath = file,
                            IsDataLoaded = false,
                            Thumbnail = placeholderImageSource
                        };
                        imageCache[file] = imageData;
                    }
                    await Dispatcher.InvokeAsync(() =>
                    {
                        var radioButton = UniformGrid_Img.Children.OfType<RadioButton>().FirstOrDefault(rb => rb.Tag as string == file);
                        if (radioButton == null)
                        {
                            var image = new Image { Source = imageData.IsDataLoaded ? imageData.Thumbnail : placeholderImageSource };
                            AddBackgroundTile(UniformGrid_Img, image, 1, file);
                        }
                        else if (imageData.IsDataLoaded)
                        {
                            var grid = radioButton.Content as Grid;
                            if (grid != null && grid.Children.Count > 0)
                            {
                                var imgCtrl = grid.Children.OfType<Image>().FirstOrDefault();
                                if (imgCtrl != null)
                                {
                                    imgCtrl.Source = imageData.Thumbnail;
                                }
                            }
                        }
                        if (!imageCollection.Contains(imageData))
                        {
                            imageCollection.Add(imageData);
                        }
                    }
                    );
                }
            }
            // At most five decodes run at the same time. The permit is released in finally, so a
            // failing load does not block the rest.
            var semaphore = new SemaphoreSlim(5);
            await Task.WhenAll(files.Select(async file =>
            {
                await semaphore.WaitAsync();
                try
                {
                    if (imageCache.TryGetValue(file, out var imageData) && !imageData.IsDataLoaded)
                    {
                        // LoadImageFile can run on a pool thread because the BitmapImage it builds
                        // is frozen.
                        await Task.Run(() => LoadImageFile(file, imageData));
                        await Dispatcher.InvokeAsync(() =>
                        {
                            var radioButton = UniformGrid_Img.Children.OfType<RadioButton>()
                                .FirstOrDefault(rb => rb.Tag as string == file);
                            if (radioButton != null)
                            {
                                var grid = radioButton.Content as Grid;
                                if (grid != null && grid.Children.Count > 0)
                                {
                                    var imgCtrl = grid.Children.OfType<Image>().FirstOrDefault();
                                    if (imgCtrl != null)
                                    {
                                        imgCtrl.Source = imageData.Thumbnail;
                                    }
                                }
                                radioButton.ToolTip = $"Filename: {System.IO.Path.GetFileName(file)}\n" +
                                    $"Dimensions: {imageData.Dimensions.Item1}x{imageData.Dimensions.Item2}";
                            }
                        });
                    }
                }
                finally
                {
                    semaphore.Release();
                }
            }));
            stopwatchImg.Stop();
            Console.WriteLine($"ZUS CAST: Data: StartCreateImageThumbnailList: Execution time: {stopwatchImg.ElapsedMilliseconds} Milliseconds");
        }


        /// <summary>
        /// Decodes a thumbnail that fits maxDimension and keeps the aspect ratio. Example: a
        /// 1920x1080 image with 80 gives scale 0.0417 and an 80x45 thumbnail; Dimensions stores
        /// 80x45, the thumbnail size, not the source size. On failure the entry gets the failure
        /// image but IsDataLoaded stays false, so the next scan tries it again.
        /// </summary>
        private void LoadImageFile(string filePath, ImageData imageCacheItem, int maxDimension = 80)
        {
            try
            {
                // Get image dimensions
                int originalWidth, originalHeight;
                // System.Drawing reads the size first, and that image is disposed before WPF
                // decodes the file again.
                using (var img = System.Drawing.Image.FromFile(filePath))
                {
                    originalWidth = img.Width;
                    originalHeight = img.Height;
                }

                // Calculate scaled dimensions
                var scale = Math.Min((double)maxDimension / originalWidth, (double)maxDimension / originalHeight);
                var scaledWidth = (int)(originalWidth * scale);
                var scaledHeight = (int)(originalHeight * scale);

                // Load image
                var bitmapImage = new BitmapImage();
                bitmapImage.BeginInit();
                bitmapImage.UriSource = new Uri(filePath);
                // OnLoad reads the file fully during EndInit, so the file is not held open
                // afterwards, and Freeze makes the image usable from the UI thread.
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImage.CreateOptions = BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile;
                bitmapImage.DecodePixelWidth = scaledWidth;
                bitmapImage.DecodePixelHeight = scaledHeight;
                bitmapImage.EndInit();
                bitmapImage.Freeze();

                // Create cache item
                imageCacheItem.Thumbnail = bitmapImage;
                imageCacheItem.Dimensions = (scaledWidth, scaledHeight);
                imageCacheItem.IsDataLoaded = true;
                Console.WriteLine($"{OEMManager.Current.APP_NAME}: LoadImageFile({filePath}) : Success to get image data ({scaledWidth}x{scaledHeight})");

                // Posted without waiting, so the method returns before the tile changes.
                this.Dispatcher.InvokeAsync(() =>
                {
                    var radioButton = UniformGrid_Img.Children.OfType<RadioButton>()
                        .FirstOrDefault(rb => rb.Tag as string == filePath);
                    if (radioButton != null)
                    {
                        var grid = radioButton.Content as Grid;
                        if (grid != null && grid.Children.Count > 0)
                        {
                            // Only update the Image source, not the entire content
                            var imgCtrl = grid.Children.OfType<Image>().FirstOrDefault();
                            if (imgCtrl != null)
                            {
                                imgCtrl.Source = imageCacheItem.Thumbnail;
                                imgCtrl.Stretch = Stretch.Uniform;
                            }
                        }
                        radioButton.ToolTip = $"Filename: {System.IO.Path.GetFileName(filePath)}\n" +
                            $"Dimensions: {imageCacheItem.Dimensions.Item1}x{imageCacheItem.Dimensions.Item2}";
                    }
                });
            }
            catch (Exception ex)
            {
                Console.WriteLine(OEMManager.Current.APP_NAME + ": LoadImageFile(" + filePath + ") : Failed to load image: " + ex.Message);
                this.Dispatcher.Invoke(() =>
                {
                    var fallbackBitmap = new BitmapImage();
                    fallbackBitmap.BeginInit();
                    fallbackBitmap.UriSource = new Uri("pack://application:,,,/Img/Common/FAIL_placeholder.png");
                    fallbackBitmap.CacheOption = BitmapCacheOption.OnLoad;
                    fallbackBitmap.EndInit();
                    fallbackBitmap.Freeze();

                    imageCacheItem.Thumbnail = fallbackBitmap;
                });
            }
        }

        /// <summary>
        /// Returns null when the file is missing or the JSON cannot be parsed; GetUserNote treats
        /// null as no saved settings.
        /// </summary>
        public T FileRead<T>(string file) where T : class
        {
            if (!System.IO.File.Exists(file))
            {
                return null;
            }
            using (System.IO.StreamReader reader = System.IO.File.OpenText(file))
            {
                try
                {
                    return JsonConvert.DeserializeObject<T>(reader.ReadToEnd());
                }
                catch (Exception)
                {
                }
            }
            return null;
        }

        /// <summary>
        /// Replaces the whole file with the serialized object. IO errors are not caught here and
        /// reach the caller.
        /// </summary>
        public bool FileWrite<T>(string file, T data) where T : class
        {
            using (System.IO.StreamWriter writer = System.IO.File.CreateText(file))
            {
                writer.Write(JsonConvert.SerializeObject(data));
            }
            return true;
        }

        /// <summary>
        /// The settings key includes the app name and the PID, so each device keeps its own last
        /// folder. ImageVideoFolder may come back null or empty, and Button_Click_Add treats both
        /// as no folder.
        /// </summary>
        private void LoadSettings()
        {
            if (settingsManager == null)
                settingsManager = new GACommonRegSettingsManager(@"Software\" + OEMManager.Current.APP_NAME  + @"\"+strUSB_pid+"_LCD_Display\\DataTheme");
            if (settingsManager != null)
            {
                strImageVideoFolder = settingsManager.GetStringValue("ImageVideoFolder");
            }
        }

        /// <summary>
        /// Starts both thumbnail scans; neither is awaited.
        /// </summary>
        private void BackgroundInit()
        {
            FindPage_Img();
            FindPage_Mp4();
        }

        /// <summary>
        /// Reads the main window's horizontal device scale from TransformToDevice, such as 1.25 at
        /// 120 DPI, or 1.0 when the window has no presentation source yet.
        /// </summary>
        private double Get_MonitorScale()
        {
            var source = PresentationSource.FromVisual(Application.Current.MainWindow);
            if (source?.CompositionTarget != null)
            {
                Matrix m = source.CompositionTarget.TransformToDevice;
                return scale = m.M11;
            }
            return scale = 1.00;
        }


        /// <summary>
        /// Copies usrDataSs into slot 1 to 4 and saves. Any other number, such as the 0 passed by
        /// NoteInit, saves the object unchanged.
        /// </summary>
        public void SetUserNote(int Infor_No = 0)
        {
            if (Infor_No == 1) classDisplay.usrDataS1 = usrDataSs;
            if (Infor_No == 2) classDisplay.usrDataS2 = usrDataSs;
            if (Infor_No == 3) classDisplay.usrDataS3 = usrDataSs;
            if (Infor_No == 4) classDisplay.usrDataS4 = usrDataSs;
            FileWrite(UsrFile, classDisplay);
        }

        /// <summary>
        /// Loads the settings file and builds and saves defaults when it is missing or unreadable.
        /// Then it picks the slot: 2, 3 or 4 as asked, or slot 1 for any other number. A saved
        /// background whose file is gone falls back to the default wallpaper, and the result is
        /// sent to the device at once.
        /// </summary>
        public void GetUserNote(int Infor_No)
        {
            classDisplay = FileRead<ClassDisplay>(UsrFile);
            if (classDisplay == null) NoteInit(Infor_No);
            usrDataSs = classDisplay.usrDataS1;
            if (Infor_No == 2) usrDataSs = classDisplay.usrDataS2;
            if (Infor_No == 3) usrDataSs = classDisplay.usrDataS3;
            if (Infor_No == 4) usrDataSs = classDisplay.usrDataS4;
            UsrBackSort = usrDataSs.UsrBackSort;
            UsrBackPath = usrDataSs.UsrBackPath;

            if (!File.Exists(UsrBackPath))
            {
                UsrBackPath = Path.Combine(_ImagePath_now, "Default_wallpaper01.jpg");
            }
            PlayBGFile(UsrBackPath, nLCDDisplayWidth, nLCDDisplayHeight);
        }

        /// <summary>
        /// Fills all four slots with the same defaults: the default wallpaper as an image (sort 1)
        /// and four readings that use device codes 4, 20 and 400, with sensor 2 for temperature and
        /// 32 for load. NoteInitBool records that defaults were created, and SetUserNote with 0
        /// then writes the file without changing a slot.
        /// </summary>
        public void NoteInit(int Infor_No = 1)
        {
            NoteInitBool = true;

            classDisplay = new ClassDisplay();
            classDisplay.Infor_No = Infor_No;
            classDisplay.usrDataS1 = new UsrDataS
            {
                UsrBackSort = 1,
                UsrBackPath = Path.Combine(_ImagePath_now, "Default_wallpaper01.jpg"),
                usrDataA = new UsrData { Title = "CPU Temp.", Color = "ffffff", InforName = "Intel Core i7 12650H", InforDEVICE = 4, InforSENSOR = 2, R = 255, G = 255, B = 255 },
                usrDataB = new UsrData { Title = "GPU Temp.", Color = "ffffff", InforName = "NVIDIA GeForce RTX 3050 6GB Laptop GPU", InforDEVICE = 20, InforSENSOR = 2, R = 255, G = 0, B = 0 },
                usrDataC = new UsrData { Title = "GPU Load", Color = "ffffff", InforName = "NVIDIA GeForce RTX 3050 6GB Laptop GPU", InforDEVICE = 20, InforSENSOR = 32, R = 0, G = 255, B = 0 },
                usrDataD = new UsrData { Title = "MB Temp.", Color = "ffffff", InforName = "MB", InforDEVICE = 400, InforSENSOR = 2, R = 0, G = 0, B = 255 },
            };
            classDisplay.usrDataS2 = new UsrDataS
            {
                UsrBackSort = 1,
                UsrBackPath = Path.Combine(_ImagePath_now, "Default_wallpaper01.jpg"),
                usrDataA = new UsrData { Title = "CPU Temp.", Color = "ffffff", InforName = "Intel Core i7 12650H", InforDEVICE = 4, InforSENSOR = 2, R = 255, G = 255, B = 255 },
                usrDataB = new UsrData { Title = "GPU Temp.", Color = "ffffff", InforName = "NVIDIA GeForce RTX 3050 6GB Laptop GPU", InforDEVICE = 20, InforSENSOR = 2, R = 255, G = 0, B = 0 },
                usrDataC = new UsrData { Title = "GPU Load", Color = "ffffff", InforName = "NVIDIA GeForce RTX 3050 6GB Laptop GPU", InforDEVICE = 20, InforSENSOR = 32, R = 0, G = 255, B = 0 },
                usrDataD = new UsrData { Title = "MB Temp.", Color = "ffffff", InforName = "MB", InforDEVICE = 400, InforSENSOR = 2, R = 0, G = 0, B = 255 },
            };
            classDisplay.usrDataS3 = new UsrDataS
            {
                UsrBackSort = 1,
                UsrBackPath = Path.Combine(_ImagePath_now, "Default_wallpaper01.jpg"),
                usrDataA = new UsrData { Title = "CPU Temp.", Color = "ffffff", InforName = "Intel Core i7 12650H", InforDEVICE = 4, InforSENSOR = 2, R = 255, G = 255, B = 255 },
                usrDataB = new UsrData { Title = "GPU Temp.", Color = "ffffff", InforName = "NVIDIA GeForce RTX 3050 6GB Laptop GPU", InforDEVICE = 20, InforSENSOR = 2, R = 255, G = 0, B = 0 },
                usrDataC = new UsrData { Title = "GPU Load", Color = "ffffff", InforName = "NVIDIA GeForce RTX 3050 6GB Laptop GPU", InforDEVICE = 20, InforSENSOR = 32, R = 0, G = 255, B = 0 },
                usrDataD = new UsrData { Title = "MB Temp.", Color = "ffffff", InforName = "MB", InforDEVICE = 400, InforSENSOR = 2, R = 0, G = 0, B = 255 },
            };
            classDisplay.usrDataS4 = new UsrDataS
            {
                UsrBackSort = 1,
                UsrBackPath = Path.Combine(_ImagePath_now, "Default_wallpaper01.jpg"),
                usrDataA = new UsrData { Title = "CPU Temp.", Color = "ffffff", InforName = "Intel Core i7 12650H", InforDEVICE = 4, InforSENSOR = 2, R = 255, G = 255, B = 255 },
                usrDataB = new UsrData { Title = "GPU Temp.", Color = "ffffff", InforName = "NVIDIA GeForce RTX 3050 6GB Laptop GPU", InforDEVICE = 20, InforSENSOR = 2, R = 255, G = 0, B = 0 },
                usrDataC = new UsrData { Title = "GPU Load", Color = "ffffff", InforName = "NVIDIA GeForce RTX 3050 6GB Laptop GPU", InforDEVICE = 20, InforSENSOR = 32, R = 0, G = 255, B = 0 },
                usrDataD = new UsrData { Title = "MB Temp.", Color = "ffffff", InforName = "MB", InforDEVICE = 400, InforSENSOR = 2, R = 0, G = 0, B = 255 },
            };
            SetUserNote();
        }

        private void Button_Click_Add(object sender, RoutedEventArgs e)
        {
            // A null or empty saved folder falls back to the user's Videos folder before the
            // dialog opens.
            if (strImageVideoFolder == null)
            {
                strImageVideoFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
            }
            else if (strImageVideoFolder == "")
            {
                strImageVideoFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
            }
            if (strImageVideoFolder != null) OpenFile_Back(strImageVideoFolder); //Select Image
            else OpenFile_Back(); //Select Image
        }

        /// <summary>
        /// Initial directory for the file dialog, read from the shell folder setting; OpenFile_Back
        /// replaces it with any non-empty folder passed in.
        /// </summary>
        private string MyPictures = Registry.GetValue("HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Shell Folders", "My Pictures", String.Empty).ToString();

        /// <summary>
        /// The label lists PNG, JPG, JPEG, GIF and MP4, while the pattern also accepts MOV and AVI.
        /// </summary>
        private string DialogOpenFile_Image = "Image/Video Files(*.PNG;*.JPG;*.JPEG;*.GIF;*.MP4)|*.PNG;*.JPG;*.JPEG;*.GIF;*.MP4;*.MOV;*.AVI";
        /// <summary>
        /// Lets the user pick a file, saves its folder in the settings, rejects files above
        /// MaxConvertFileSize and runs supported types through ConvertDialog for this PID. On OK
        /// the converted output replaces the picked file: an .mp4 result is copied into the video
        /// folder, an image result into the image folder, and a tile is added. Cancel sends code 4
        /// and stops.
        /// </summary>
        private void OpenFile_Back(string s = "")
        {
            void Mp4T()
            {
            }

            string filePath = string.Empty;
            // Copies filePath into the image folder (n 1) or video folder (n 2) under a new name:
            // p or v, then a 14-digit yyyyMMddHHmmss stamp, then the original extension. The copy
            // overwrites, so two files of one kind added within the same second share a name and
            // the later one wins. A failed copy logs and adds no tile.
            void Add_Mp4Img(int n)
            { // 1 Image, 2 Video
                string sourceFile = filePath;
                string destinationFile = "";
                string Mp41_Img2 = n == 2 ? _VideoPath_now : _ImagePath_now;
                GACommonMedia.EnsureDirectoryExists(Mp41_Img2);

                DateTime currentDateTime = DateTime.Now;
                string newName = n == 2 ? "v" + currentDateTime.ToString("yyyyMMddHHmmss") : "p" + currentDateTime.ToString("yyyyMMddHHmmss");
                try
                {
                    if (!Directory.Exists(Mp41_Img2))
                    {
                        Directory.CreateDirectory(Mp41_Img2);
                    }

                    string fileExtension = Path.GetExtension(sourceFile);
                    destinationFile = Path.Combine(Mp41_Img2, newName + fileExtension);
                    File.Copy(sourceFile, destinationFile, true);
                    Console.WriteLine($"Image copied successfully.");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Error: {ex.Message}");
                    return;
                }

                // Switches to the matching tab before the tile is added. A video tile gets an
                // empty Image, and its thumbnail comes from the scan started afterwards.
                if (n == 2)
                {
                    TabItem_BkMp4.IsSelected = true;
                    Mp4T();
                }
                else TabItem_BkImg.IsSelected = true;
                Image image = new Image();
                if (n == 1)
                {
                    BitmapImage bitmapImage = new BitmapImage();
                    bitmapImage.BeginInit();
                    bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                    bitmapImage.UriSource = new Uri(destinationFile);
                    bitmapImage.EndInit();
                    image.Source = bitmapImage;
                }
                if (n == 2)
                {
                    AddBackgroundTile(UniformGrid_Mp4, image, 2, destinationFile);
                }
                else AddBackgroundTile(UniformGrid_Img, image, 1, destinationFile);
            }
            string extension = string.Empty;
            if (s.Length > 0) MyPictures = s;
            using (var dialog = new System.Windows.Forms.OpenFileDialog())
            {
                dialog.InitialDirectory = MyPictures;
                dialog.Filter = DialogOpenFile_Image;
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    filePath = dialog.FileName;
                    extension = Path.GetExtension(filePath).ToLower();
                    // 如果是檔案，取得其所在資料夾；否則就是資料夾本身
                    if (filePath != null)
                    {
                        if (Path.HasExtension(filePath))
                        {
                            strImageVideoFolder = Path.GetDirectoryName(filePath);
                        }
                        else
                        {
                            strImageVideoFolder = filePath;
                        }
                    }
                    // The folder is saved before the size check, so even a rejected file updates
                    // the last folder.
                    settingsManager.SetStringValue("ImageVideoFolder", strImageVideoFolder); // Save Last Load Video Image Folder to Setting
                    long videoFileSize = 0;
                    try
                    {
                        using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                        {
                            videoFileSize = fs.Length;
                            Console.WriteLine($"{filePath} fileSize:{videoFileSize}");
                        }

                        if (videoFileSize > MaxConvertFileSize)
                        {
                            MessageBox.Show(OEMManager.Current.APP_NAME + ": Failed to load video: Too large");
                            return;
                        }
                    }
                    catch (IOException ex)
                    {
                        Console.WriteLine($"{OEMManager.Current.APP_NAME}: An IO exception has been thrown!");
                        Console.WriteLine(ex.ToString());
                        return ;
                    }

                    // gif, mov and avi also go through the convert dialog; after it, only an .mp4
                    // or a jpg, jpeg, png or bmp output is added. Any other extension skips the
                    // dialog and adds nothing.
                    if (extension.Equals(".jpg") || extension.Equals(".jpeg") || extension.Equals(".png") || extension.Equals(".bmp") || extension.Equals(".gif") || extension.Equals(".mp4") || extension.Equals(".mov")|| extension.Equals(".avi"))
                    {
                        // Code 3 is sent before the dialog opens; both the cancel path and the end
                        // of this method send 4.
                        SetOpen_Brightness_Rotation(3);

                        var dialogConvert = new ConvertDialog();
                        dialogConvert.DevicePID = this.strUSB_pid;
                        dialogConvert.InputFilePath = filePath;
                        dialogConvert.OutputFolderPath = null;
                        dialogConvert.ApplyInitialSettings();
                        dialogConvert.DoneClicked += Dialog_DoneClicked;

                        var parentWindow = Window.GetWindow(this);
                        if (parentWindow != null)
                        {
                            dialogConvert.Owner = parentWindow;
                            dialogConvert.WindowStartupLocation = WindowStartupLocation.Manual;
                            // Centers the dialog on the parent by hand. Example: a 1000-wide
                            // parent at Left 100 and a 400-wide dialog gives Left 100 + (1000 -
                            // 400) / 2 = 400.
                            dialogConvert.Left = parentWindow.Left + (parentWindow.Width - dialogConvert.Width) / 2;
                            dialogConvert.Top = parentWindow.Top + (parentWindow.Height - dialogConvert.Height) / 2;
                        }

                        if (dialogConvert.ShowDialog() ?? false)
                        {
                            string outputFilePath = dialogConvert.OutputFileName;
                            filePath = outputFilePath;
                            extension = Path.GetExtension(filePath).ToLower();
                        }
                        else
                        {
                            SetOpen_Brightness_Rotation(4);
                            return;
                        }
                    }

                    if (extension.Equals(".mp4"))
                    {
                        Add_Mp4Img(2);
                        // Both branches rescan the video folder; an image tile has already been
                        // added directly by Add_Mp4Img.
                        VideoThumbnailList();
                    }
                    else if (extension.Equals(".jpg") || extension.Equals(".jpeg") || extension.Equals(".png") || extension.Equals(".bmp"))
                    {
                        Add_Mp4Img(1);
                        VideoThumbnailList();
                    }
                    Console.WriteLine($"OpenFile_Back filePath {filePath}");
                    Console.WriteLine($"OpenFile_Back extension {extension}");
                    SetOpen_Brightness_Rotation(4);
                }
            }
        }

        private void Dialog_DoneClicked(object sender, EventArgs e)
        {
        }

        private void BackgroundMediaViewer_MediaOpened(object sender, RoutedEventArgs e)
        {
            Console.WriteLine($"{OEMManager.Current.APP_NAME}: PerformActions Width: {backgroundMediaViewer.NaturalVideoWidth}, Height: {backgroundMediaViewer.NaturalVideoHeight} : {((MediaElement)sender).Source.LocalPath}");
        }

        /// <summary>
        /// Stops and drops both timers and clears the busy flag, so a later StartClock creates
        /// fresh timers and a retry scheduled by Init_CpuId no longer fires.
        /// </summary>
        private void StopClock()
        {
            if (clockTimer != null)
            {
                clockTimer.Stop();
                clockTimer = null;
            }
            if (MediaTimer != null)
            {
                MediaTimer.Stop();
                MediaTimer = null;
            }
            bBusyProcess = false;
        }

        /// <summary>
        /// Checks the sensor source first. When it is not running no timer starts, and Init_CpuId
        /// may have scheduled a retry that calls this method again. On each tick, while the
        /// messenger is connected, layer data is refreshed and a frame is sent.
        /// </summary>
        private void StartClock()
        {
            Console.WriteLine("StartClock 2");
            Init_CpuId();
            if (!CpuRun) return;
            if (clockTimer == null)
            {
                clockTimer = new DispatcherTimer();
                clockTimer.Interval = TimeSpan.FromSeconds(2); // 更新時間間隔設置為 2 秒
                clockTimer.Tick += (sender, e) =>
                {
                    if (bBusyProcess) return;

                    bBusyProcess = true;
                    if (this.messenger != null && this.messenger.Status())
                    {
                        Thread_FanIDxAll();
                    }
                    bBusyProcess = false;
                };
            }
            // Resetting _lastFrame forces the first frame after a start or restart to be sent,
            // even when it matches the last one.
            bBusyProcess = false;
            _lastFrame = null;
            clockTimer.Start();
        }

        /// <summary>
        /// HookNo 0 means the sensor source is not ready. A timer retries StartClock after 500 ms.
        /// A value of -1 turns sensor updates off.
        /// </summary>
        public void Init_CpuId()
        {
            Console.WriteLine("Init_CpuId 3");
            // The CPUID object is taken from the application properties once and then reused.
            if (cpuid == null)
                cpuid = (CPUID)Application.Current.Properties["cpuid"];

            int hookNo = cpuid.HookNo;
            if (hookNo == 0)
            {
                CpuRun = false;
                if (MediaTimer == null)
                {
                    MediaTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
                    // The retry timer stops itself and clears the field before calling StartClock,
                    // so a new retry can be scheduled if the source is still not ready; this
                    // repeats every 500 ms until HookNo changes.
                    MediaTimer.Tick += (s, e) => { ((DispatcherTimer)s).Stop(); MediaTimer = null; StartClock(); };
                    MediaTimer.Start();
                }
                return;
            }
            if (hookNo == -1)
            {
                CpuRun = false;
                return;
            }
            else
            {
                CpuRun = true;
            }
        }

        /// <summary>
        /// Rebuilds the sensor list passed to the editor window and sets each sensor's UiText
        /// label. Only the GPU lists go through SetUiText, which also sets deviceNo to the group
        /// index. Does nothing while the sensor source is not running.
        /// </summary>
        public void GetList_CpuID()
        {
            if (!CpuRun) return;
            // 获取数据
            sourceScrollViewer = new List<CPUID.SENSOR>();

            cpuid.sENSORcpuTEM.UiText = "CPU Temperature";
            sourceScrollViewer.Add(cpuid.sENSORcpuTEM);
            
            // Delegate 方法
            List<CPUID.SENSOR> SetUiText(List<CPUID.SENSOR> sensors, int deviceIndex, string prefix)
            {
                // Sensors are grouped by device name in sorted order. The group index becomes
                // deviceNo. Inside a group, labels read prefix + " ", then prefix + " -1",
                // prefix + " -2" and so on.
                var groupedSensors = sensors
                    .OrderBy(s => s.deviceName) // 依 deviceName 排序，相同的會連在一起
                    .GroupBy(s => s.deviceName) // 按 deviceName 分組
                    .Select((group, groupIndex) => new { groupIndex, group }); // 添加組索引

                foreach (var item in groupedSensors)
                {
                    Console.WriteLine($"第 {item.groupIndex} 組：deviceName = {item.group.Key}");

                    int innerIndex = 0;
                    foreach (var sensor in item.group)
                    {
                        sensor.UiText = prefix + " " + (innerIndex == 0 ? "" : "-" + innerIndex);
                        sensor.deviceNo = item.groupIndex;
                        innerIndex++;
                    }
                }
                // Returns the list passed in, in its original order; only the labels and deviceNo
                // change. Example: GPU names B, A, A give both A sensors deviceNo 0 with labels
                // "GPU Temperature " and "GPU Temperature -1", and the B sensor deviceNo 1 with
                // "GPU Temperature ".
                return sensors;
            }

            sourceScrollViewer.AddRange(SetUiText(cpuid.ListSensorGpuTEM, 20, "GPU Temperature"));
            cpuid.sENSORmbTEM.UiText = "MB Temperature";
            sourceScrollViewer.Add(cpuid.sENSORmbTEM);

            cpuid.sENSORcpuUTI.UiText = "CPU Utilization";
            sourceScrollViewer.Add(cpuid.sENSORcpuUTI);

            sourceScrollViewer.AddRange(SetUiText(cpuid.ListSensorGpuUTI, 20, "GPU Utilization"));
            cpuid.sENSORmbUTI.UiText = "MB Utilization";
            sourceScrollViewer.Add(cpuid.sENSORmbUTI);

            // Fan and fan PWM entries use their sensor names as labels.
            foreach (var item in cpuid.ListSensorFan)
            {
                item.UiText = item.sensorName;
            }
            sourceScrollViewer.AddRange(cpuid.ListSensorFan);
            foreach (var item in cpuid.ListSensorFanPWM)
            {
                item.UiText = item.sensorName;
            }
            sourceScrollViewer.AddRange(cpuid.ListSensorFanPWM);
        }

        /// <summary>
        /// Fills each overlay InfoItem with a live value, then renders and sends the frame. The
        /// sensor code picks the unit, and Device plus Sensor pick the source list; for example
        /// device 20 with sensor 2 selects the GPU temperature list. DeviceId is a 1-based index
        /// into that list with a fallback to the first entry: with two GPUs, DeviceId 2 gives the
        /// second and DeviceId 5 or 0 gives the first. Items with no matching list are cleared to
        /// zero.
        /// </summary>
        public void Thread_FanIDxAll()
        {
            string szUnit = "";
            foreach (var item in multiVisualHostLCDP6.Layers)
            {
                if (item is MultiVisualHostLCDP6.InfoItem ii)
                {
                    List<CPUID.SENSOR> sensors = null;
                    if (ii.Sensor == 1) szUnit = "V";
                    if (ii.Sensor == 11) szUnit = "W";
                    if (ii.Sensor == 32) szUnit = "%";
                    if (ii.Sensor == 34) szUnit = "MHz";
                    if (ii.Sensor == 4) szUnit = "RPM";
                    if (ii.Sensor == 12) szUnit = "%";
                    if (ii.Device == 4 && ii.Sensor == 2)
                    {
                        sensors = new() { cpuid.sENSORcpuTEM };
                    }
                    if (ii.Device == 4 && ii.Sensor == 32) // CPU Load
                    {
                        sensors = new() { cpuid.sENSORcpuUTI };
                    }
                    if (ii.Device == 20 && ii.Sensor == 2) // GPU Temperature
                    {
                        sensors = cpuid.ListSensorGpuTEM;
                    }
                    if (ii.Device == 20 && ii.Sensor == 32) // GPU Load
                    {
                        sensors = cpuid.ListSensorGpuUTI;
                    }
                    if (ii.Device == 400 && ii.Sensor == 2)
                    {
                        sensors = new() { cpuid.sENSORmbTEM };
                    }
                    if (ii.Device == 400 && ii.Sensor == 32) // MB Load
                    {
                        sensors = new() { cpuid.sENSORmbUTI };
                    }
                    // Sensor 4 selects the fan list for any device, and device 12 the PWM list for
                    // any sensor. These checks come last, so they override a match above.
                    if (ii.Sensor == 4) // Fan
                    {
                        sensors = cpuid.ListSensorFan;
                    }
                    if (ii.Device == 12) // Fan PWM
                    {
                        sensors = cpuid.ListSensorFanPWM;
                    }
                    if (sensors == null)
                    {
                        ii.DeviceName = ""; ii.SensorName = ""; ii.Data = 0; ii.Unit = szUnit;
                        continue;
                    }
                    var info = sensors.ElementAtOrDefault(ii.DeviceId - 1);
                    if (info == null & sensors.Count != 0)
                    {
                        info = sensors[0];
                    }
                    if (info == null)
                    {
                        ii.DeviceName = ""; ii.SensorName = ""; ii.Data = 0; ii.Unit = szUnit;
                        return;
                    }
                    if (ii.Sensor == 2)
                    {
                        ii.DeviceName = info.deviceName;
                        ii.SensorName = info.sensorName;
                        // Temperatures are converted when the main window's Temperature setting is
                        // 2. Example: 50 °C gives (int)(50 * 9 / 5f) + 32 = 122 °F.
                        ii.Data = winmain.Temperature == 2 ? (int)(info.Value * 9 / 5f) + 32 : info.Value; // °C
                        ii.Unit = winmain.Temperature == 2 ? "°F" : "°C";
                    }
                    else
                    {
                        ii.DeviceName = info.deviceName; ii.SensorName = info.sensorName; ii.Data = info.Value; ii.Unit = szUnit;
                        // For devices 140 and 112 the layer text is replaced by the sensor name.
                        if (ii.Device == 140 | ii.Device == 112) ii.Text = info.sensorName;
                    }
                }
            }
            UpdateFrame();
        }

        /// <summary>
        /// Renders the overlay host at a fixed 2240x1080 in Pbgra32 and encodes it as PNG. The
        /// frame is sent only when its bytes differ from the previous frame, so unchanged readings
        /// cause no traffic.
        /// </summary>
        private void UpdateFrame()
        {
            var renderTarget = new RenderTargetBitmap(2240, 1080, 96, 96, PixelFormats.Pbgra32);
            renderTarget.Render(multiVisualHostLCDP6);

            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(renderTarget));

            using (var ms = new MemoryStream())
            {
                encoder.Save(ms);
                byte[] pngBytes = ms.ToArray();

                // ⚠️ 檢查與上一個 frame 是否一樣
                if (_lastFrame == null || !pngBytes.SequenceEqual(_lastFrame))
                {
                    this.messenger.SendOSDDataBuf(pngBytes, 1, 0, 0);
                    _lastFrame = pngBytes; // 更新狀態
                }
            }
        }

        private void CPUID_DataNoteVerification2()
        {
            foreach (var item in multiVisualHostLCDP6.Layers)
            {
                LayersShow.Add(GetMatchedInfoItem(item));
            }
        }

        /// <summary>
        /// Caches device names from the sensor source, with up to three GPU names and missing ones
        /// left empty, then rebuilds LayersShow with a matched copy of every layer.
        /// </summary>
        private void CPUID_DataNoteVerification()
        {
            LayersShow = new();

            CpuName = cpuid.sENSORcpuTEM.deviceName; 
            var gpuN= cpuid.ListSensorGpuTEM.Take(3).Select(s => s.deviceName).ToList(); 

            GpuName1 = gpuN.ElementAtOrDefault(0) ?? "";  GpuName2 = gpuN.ElementAtOrDefault(1) ?? "";  GpuName3 = gpuN.ElementAtOrDefault(2) ?? "";
            MbName = cpuid.sENSORmbTEM.deviceName;  DriveName = cpuid.ListSensorDriveTEM.Select(s => s.deviceName).ToList();
            MemoryName = cpuid.ListSensorMemoryTEM.Select(s => s.deviceName).ToList();
            FanName = cpuid.ListSensorFan.Select(s => s.deviceName).ToList(); 
            FanNamePWM = cpuid.ListSensorFanPWM.Select(s => s.deviceName).ToList();

            Console.WriteLine("CpuName " + CpuName);
            Console.WriteLine("CPUID_DataNoteVerification 4");
            LayersShow = new();
            foreach (var item in multiVisualHostLCDP6.Layers)
            {
                LayersShow.Add(GetMatchedInfoItem(item));
            }
        }

        /// <summary>
        /// Returns a new InfoItem filled from the matching sensor; layers that are not InfoItem
        /// come back unchanged. Only device 4 with sensor 2 or 32 and device 20 with sensor 2 have
        /// a source. DeviceId picks a 1-based entry, and when it is out of range the first entry is
        /// used with DeviceId 0 and its device name as text. Any other InfoItem yields an empty
        /// item with all codes 0.
        /// </summary>
        public MultiVisualHostLCDP6.LayerItem GetMatchedInfoItem(MultiVisualHostLCDP6.LayerItem layer)
        {
            List<CPUID.SENSOR> sensors = null;
            string szUnit = "";
            if (layer is MultiVisualHostLCDP6.InfoItem info)
            {
                if (info.Sensor == 1) szUnit = "V";
                if (info.Sensor == 11) szUnit = "W";
                if (info.Sensor == 2) szUnit = "°C";
                if (info.Sensor == 32) szUnit = "%";
                if (info.Sensor == 34) szUnit = "MHz";
                if (info.Sensor == 4) szUnit = "RPM";
                if (info.Sensor == 12) szUnit = "%";
                if (info.Device == 4 && info.Sensor == 2) // CPU Temperature 其實只有有一個設備
                {
                    sensors = new List<CPUID.SENSOR> { cpuid.sENSORcpuTEM };
                }
                if (info.Device == 4 && info.Sensor == 32) // CPU Load 備用,單CPU直接用CPU
                {
                    sensors = new List<CPUID.SENSOR> { cpuid.sENSORcpuTEM };
                }
                if (info.Device == 20 && info.Sensor == 2) // GPU Temperature
                {
                    sensors = cpuid.ListSensorGpuTEM;
                }
                if (sensors != null && sensors.Count != 0)
                {
                    var match = sensors.ElementAtOrDefault(info.DeviceId - 1);
                    Console.WriteLine("info " + info.DeviceName);
                    Console.WriteLine("sensor " + match?.deviceName);
                    if (match != null)
                    {
                        // The layer's own text is kept when set; otherwise the matched device name
                        // is used.
                        return new MultiVisualHostLCDP6.InfoItem
                        {
                            Device = info.Device,
                            Sensor = info.Sensor,
                            DeviceName = match.deviceName,
                            DeviceId = info.DeviceId,
                            Text = info.Text ?? match.deviceName,
                            Data = match.Value,
                            Unit = szUnit,
                        };
                    }
                    else
                    {
                        match = sensors[0];
                        return new MultiVisualHostLCDP6.InfoItem
                        {
                            Device = info.Device,
                            Sensor = info.Sensor,
                            DeviceName = match.deviceName,
                            DeviceId = 0,
                            Text = match.deviceName,
                            Data = match.Value,
                            Unit = szUnit,
                        };
                    }
                }
                return new MultiVisualHostLCDP6.InfoItem
                {
                    Device = 0,
                    Sensor = 0,
                    DeviceName = "",
                    DeviceId = 0,
                    Data = 0,
                    Unit = "",
                };
            }
            return layer;
        }

        /// <summary>
        /// Creates the overlay host once, loads its saved layout, adds it to myGrid when the grid
        /// exists and draws it. Later calls keep the existing host and its layout.
        /// </summary>
        public void LCDP6_Init()
        {
            if (multiVisualHostLCDP6 == null)
            {
                multiVisualHostLCDP6 = new MultiVisualHostLCDP6();
                multiVisualHostLCDP6.LoadLayout();
                // 將 multiVisualHostLCDP6 加入 myGrid 中
                if (myGrid != null)
                {
                    myGrid.Children.Add(multiVisualHostLCDP6);
                }
                multiVisualHostLCDP6.Redraw();
            }
        }

    }
}
