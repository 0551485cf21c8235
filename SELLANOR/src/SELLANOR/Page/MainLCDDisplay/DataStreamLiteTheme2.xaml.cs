/*
 * Prepares and drives a preview of an LCD data-stream theme for one connected device. The
 * constructor keeps the device messenger and pid, finds the video and image folders for the pid's
 * resolution, and finds the matching LCD main page in the application-wide properties, taking that
 * page's video collection and cache. GetResourceAndHandle_By_StyleAndID repeats the page lookup by
 * style number. StartTheme sends a resume power state when the device only supports streaming,
 * then reads the real size, processing size and frame rate for the pid. It sizes the preview
 * layers, picks background and clear images for the processing width, and runs the setup calls in
 * a fixed order. StopTheme halts the clock and all streams, and the other shared state lives in
 * fields: page name, folders, sizes and the DPI scale read from the main window.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using GallaRo;
using GarraDor;
using Microsoft.Win32;
using SELLANOR.Lang;
using ColorConverter = System.Windows.Media.ColorConverter;
using Color = System.Windows.Media.Color;
using PointF = System.Drawing.PointF;
using Size = System.Windows.Size;
using DalsaVio;

namespace SELLANOR.Page.MainLCDDisplay
{
    public partial class DataStreamLiteTheme2 : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Selects the resource lookup in GetResourceAndHandle_By_StyleAndID: values 1 to 9 each map
        /// to one LCD main page, and any other value leaves the lookup unchanged.
        /// </summary>
        int _Style;
        /// <summary>
        /// Device variant used for the constructor's page lookup: 1 selects
        /// AuraLite2LCDMain, 2 selects AuraKKLCDMain, and 0 or 3 select nothing.
        /// </summary>
        int _Mode;
        /// <summary>
        /// Theme number that StartTheme copies from its Infor_No argument, which defaults to 1.
        /// </summary>
        int DataTheme_No;
        VideoScaleMode _videoScaleMode;

        GAVideoFileFun videoFileCam = new GAVideoFileFun();
        GAImageFileFun imageFileCam = new GAImageFileFun();
        /// <summary>
        /// DPI scale of the main window. It stays 1 until Get_MonitorScale finds a presentation
        /// source, and StartTheme refreshes it on each start.
        /// </summary>
        private double scale = 1;

        private int nCropMethod = 1;
        int nLCDJpegQuality = 30;
        /// <summary>
        /// Display and stream sizes start at 480 square and SetLCDSize overwrites them on every
        /// StartTheme. The stream pair differs from the display pair only for the widths SetLCDSize
        /// treats specially.
        /// </summary>
        public int nLCDDisplayWidth = 480;
        public int nLCDDisplayHeight = 480;
        public int nLCDStreamWidth = 480;
        public int nLCDStreamHeight = 480;
        /// <summary>
        /// Default clear overlay for a 320-wide panel. StartTheme replaces it with the file named
        /// after the processing width, so a processing width of 480 gives OSD_Clear480.png.
        /// </summary>
        string clearImagePath = "pack://application:,,,/Img/LCDDisplay/OSD_Clear320.png";

        List<MyLCDPlayData> MyLCDPlayDataList = new List<MyLCDPlayData>();
        /// <summary>
        /// Device pid given to the constructor. It chooses the resource folders, the LCD main page,
        /// the registry key LoadSettings opens and the per-device settings file name.
        /// </summary>
        string strUSB_pid = "";
        /// <summary>
        /// Video and image folders under the resource folder for the pid's resolution. Both lookup
        /// methods rewrite the two folders together.
        /// </summary>
        string _VideoPath_now = "";
        string _ImagePath_now = "";

        /// <summary>
        /// These start as empty instances owned by this control. A lookup that finds its page
        /// replaces them with that page's collection and cache, and an unmatched pid or absent page
        /// leaves the current ones in place.
        /// </summary>
        public Dictionary<string, VideoData> _LcdUIVideoCache_now = new Dictionary<string, VideoData>();
        public ObservableCollection<VideoData> _LcdUIVideoCollection_now = new ObservableCollection<VideoData>();

        public Dictionary<string, ImageData> _LcdUIImageCache_now = new Dictionary<string, ImageData>();
        public ObservableCollection<ImageData> _LcdUIImageCollection_now = new ObservableCollection<ImageData>();

        /// <summary>
        /// LoadSettings creates this once, building the registry key from the pid at that moment.
        /// </summary>
        private GallaRo.GACommonRegSettingsManager settingsManager;
        /// <summary>
        /// Read from the settings key on the first LoadSettings call only.
        /// </summary>
        private string strImageVideoFolder;

        /// <summary>
        /// Name of the LCD main page chosen by the last lookup or by the constructor's mode switch.
        /// A lookup that matches no case keeps the previous name.
        /// </summary>
        string strMainName = "";
        Main winmain;

        // 保存运行路径
        public string Appl = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
        /// <summary>
        /// Per-device settings file. This default matches the name StartTheme builds for pid B53D,
        /// and StartTheme replaces it with the name for the actual pid.
        /// </summary>
        string UsrFile = System.IO.Path.Combine(AppLocalPaths.ConfigFolder, "B53D_DataTheme.zus");

        TabItem tabItem = new TabItem();

        private ChioneLCDMain chioneLCDMain;
        private ChioneLCD2Main chioneLCD2Main;
        private ChioneLCD4Main chioneLCD4Main;
        private ChioneLCD5Main chioneLCD5Main;
        private ChioneLCD6Main chioneLCD6Main;
        private BoreasLCDMain boreasLCDMain;
        private AuraLCDMain auraLCDMain;
        private AIAuraLCDMain AIauraLCDMain;
        private AtlasLCDMain atlasLCDMain;
        private AuraLite2LCDMain auraLite2LCDMain;
        private AuraKKLCDMain auraKKLCDMain;


        /// 文件图片集
        private string[] imageFiles = new string[] { };
        /// 视频文件
        private string[] mp4Files = new string[] { };

        /// <summary>
        /// Colour channels of the information text start at 255 each, which is white.
        /// </summary>
        private byte InforColorR = 255;
        private byte InforColorG = 255;
        private byte InforColorB = 255;

        // Dialog
        string DialogOpenFile_Image = "Image/Video Files(*.PNG;*.JPG;*.JPEG;*.GIF;*.MP4)|*.PNG;*.JPG;*.JPEG;*.GIF;*.MP4;*.MOV;*.AVI";
        /// <summary>
        /// Read once at construction from the Explorer shell folders key, with an empty string as
        /// the fallback when the value is absent.
        /// </summary>
        string MyPictures = Registry.GetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders", "My Pictures", string.Empty).ToString();

        /// <summary>
        /// Box defaults of 186 square; SetLCDSize sizes the preview layers without touching these
        /// two fields.
        /// </summary>
        public int nLCDDisplayBoxWidth = 186;
        public int nLCDDisplayBoxHeight = 186;

        private int BkInt = 1;
        private RadioButton radioButtonNw = new RadioButton();
        /// <summary>
        /// Created signaled, so anything waiting on it runs until it is reset.
        /// </summary>
        private ManualResetEvent pauseEvent = new ManualResetEvent(true);
        /// <summary>
        /// Created unsignaled, so a wait on it blocks until it is set.
        /// </summary>
        private ManualResetEvent stopEvent = new ManualResetEvent(false);

        private HIDB54E_B550 _messenger;
        /// <summary>
        /// Queue serial returned when StartTheme switches a stream-only device into real-time
        /// display mode. It stays 0 for other devices.
        /// </summary>
        private long lCurrentQueueSN = 0;
        private long lProcessQueueSN = 0;
        private bool bEnableChatGPT = false;
        int UsrBackSort = 1;
        /// <summary>
        /// Relative default wallpaper path. GetResourceAndHandle_By_StyleAndID replaces it with the
        /// same file name inside the resolution's image folder.
        /// </summary>
        string UsrBackPath = @"image\Default_wallpaper01.jpg";
        string Mp4Path = "";
        public bool bNeedUpdateUI = false;

        public string CpuName = "";
        public string GpuName1 = "";
        public string GpuName2 = "";
        public string GpuName3 = "";
        public string MbName = "";
        public List<string> DriveName = new List<string>();
        public List<string> MemoryName = new List<string>();
        public List<string> FanName = new List<string>();
        public List<string> FanNamePWM = new List<string>();
        public string CpuTem = "";
        public string CpuUti = "";
        public string CpuPow = "";
        public string CpuClo = "";
        public string CpuVol = "";
        public string GpuTem1 = "";
        public string GpuUti1 = "";
        public string GpuClo1 = "";
        public string GpuVol1 = "";
        public string GpuTem2 = "";
        public string GpuUti2 = "";
        public string GpuClo2 = "";
        public string GpuVol2 = "";
        public string GpuTem3 = "";
        public string GpuUti3 = "";
        public string GpuClo3 = "";
        public string GpuVol3 = "";
        public string MbTem = "";
        public string MbUti = "";
        public List<string> DriveTem = new List<string>();
        public List<string> DriveUti = new List<string>();
        public List<string> MemoryTem = new List<string>();
        public List<string> FanValue = new List<string>();
        public List<string> FanValuePWM = new List<string>();

        public ClassDisplay classDisplay;
        public UsrDataS usrDataSs;

        int LcdInfor = 0;
        int InformationUi_List_No = 1;
        /// 资讯数据
        private List<Infor> InformationUi_List = new List<Infor>();
        bool SliderLockBool = false;
        string txDev = "";
        string txNit = "";

        double InforColorH = 0;

        bool bool_UpdateUiWithLocalizedStrings = true;

        private RadioButton radioButtonOd;
        string DTitA = "";
        string DUitA = "";
        string DDatA = "";
        string DTitB = "";
        string DUitB = "";
        string DDatB = "";
        string DTitC = "";
        string DUitC = "";
        string DDatC = "";
        string DTitD = "";
        string DUitD = "";
        string DDatD = "";

        bool NoteInitBool = false;

        Thread Cthread;
        private long nCurrentQueueSN = 0;
        private int nTotalSendCount = 0;
        private int ApiNo = 0;

        private readonly object frameLock = new object();  // 视频帧双缓冲锁
        private readonly object osdLock = new object();    // OSD双缓冲锁
        private System.Windows.Threading.DispatcherTimer osdTimer;
        private bool bBusyProcess = false;
        private System.Windows.Threading.DispatcherTimer MediaTimer;

        private int noDev;
        private int noSen;
        private int InforNo;

        private int Ra;
        private int Ga;
        private int Ba;

        private int Rb;
        private int Gb;
        private int Bb;

        private int Rc;
        private int Gc;
        private int Bc;

        private int Rd;
        private int Gd;
        private int Bd;

        private bool bStreamVideo = false;
        private bool bStreamImage = false;

        private Bitmap latestStreamBitmap;
        private Bitmap nowOSDBitmap;

        // Benchmark & Timing
        private CPUID cpuid;

        private bool CpuRun = false;

        // ★ FPS 统计
        private Stopwatch _benchFpsWatch = Stopwatch.StartNew();
        private int _benchFrameCount = 0;
        private long _frameRefreshCount = 0;
        private int _videoFrameCount = 0;
        private int _osdFrameCount = 0;
        private readonly Stopwatch _videoFpsWatch = new Stopwatch();
        private readonly Stopwatch _osdFpsWatch = new Stopwatch();

        // ★ PNG 背景叠加
        private Bitmap _desktopCanvas = null;
        private System.Drawing.Graphics _desktopGraphics = null;
        private int _desktopCanvasW = 0;
        private int _desktopCanvasH = 0;

        /// <summary>
        /// SetLCDSize sets these to the preview box size, which for the special widths differs from
        /// the panel size.
        /// </summary>
        private double previewWidth;
        private double previewHeight;

        /// <summary>
        /// Defaults for a 320x240 panel at 30 frames per second. StartTheme overwrites all five
        /// from the pid's entry in DeviceResolutionMap before any sizing happens.
        /// </summary>
        double nRealLCDWidth = 320;
        double nRealLCDHeight = 240;
        double nProcessWidth = 320;
        double nProcessHeight = 240;
        double nFPS = 30;
        private System.Drawing.Graphics _desktopG = null;  // 常驻 Graphics


        /// <summary>
        /// The pid lookup runs first, so the mode switch below can override the page name alone.
        /// The control then stores itself under its class name in the application properties, where
        /// a later instance replaces an earlier one. It also subscribes to language changes on the
        /// shared LanguageManager instance, whose delegate then holds a reference to this control.
        /// </summary>
        public DataStreamLiteTheme2(HIDB54E_B550 messenger, int Style, int mode = 0, string szPID = "")
        {
            InitializeComponent();
            _messenger = messenger;
            _Style = Style;
            _Mode = mode;
            strUSB_pid = szPID;

            GetResourceAndHandle_By_PID(strUSB_pid);

            winmain = (Main)Application.Current.Properties["winmain"];
            Application.Current.Properties["DataStreamLiteTheme2"] = this;

            // 添加语言改变事件
            LanguageManager.Instance.mChangeLanguage += new ChangeLanguageDelegate(OnLanguageChanged);
            // Each new instance adds its own handlers, since nothing here removes them.
            backgroundMediaViewer.MediaOpened += BackgroundMediaViewer_MediaOpened;


            // For mode 1 or 2, only the page name and the cached field change. The video
            // collection and cache stay as the pid lookup left them. The field is fetched only if
            // the pid lookup did not already fill it, as it does for B54E or B550.
            switch (_Mode)

            {

                case 0:

                    break;
                case 1:


                    strMainName = "AuraLite2LCDMain";
                    if (auraLite2LCDMain == null) {
                        auraLite2LCDMain = (AuraLite2LCDMain)Application.Current.Properties["AuraLite2LCDMain"];
                    }
                    break;
                case 2:

                    strMainName = "AuraKKLCDMain";
                    if (auraKKLCDMain == null)
                    {
                        auraKKLCDMain = (AuraKKLCDMain)Application.Current.Properties["AuraKKLCDMain"];
                    }
                    break;
                case 3:


                    break;
            }

        }


        /// <summary>
        /// Matches the pid to one LCD main page stored in the application properties and takes that
        /// page's video collection and cache. A page is fetched only while its field is null, so a
        /// page stored later is picked up on a later call, but one already cached is never
        /// refetched. B548, B54C, B54B, B54F, B54E and B550 also clear bEnableChatGPT, while B53D,
        /// B53B, B547 and B551 leave it unchanged.
        /// </summary>
        public void GetResourceAndHandle_By_PID(string pid)
        {
            // The folders are set before the switch, so they change even when the pid matches no
            // case. A resolution string R gives ResourceFolder\R\video and ResourceFolder\R\image.
            string resolution = DeviceResolutionMap.GetResolutionByPid(pid);
            _VideoPath_now = System.IO.Path.Combine(AppLocalPaths.ResourceFolder, resolution, "video");
            _ImagePath_now = System.IO.Path.Combine(AppLocalPaths.ResourceFolder, resolution, "image");

            switch (pid)
            {
                case "B53D":
                    strMainName = "ChioneLCDMain";
                    if (chioneLCDMain == null)
                    {
                        chioneLCDMain = (ChioneLCDMain)Application.Current.Properties["ChioneLCDMain"];
                    }
                    // When no page is stored under the key, this check fails and the previous
                    // collection and cache stay in use.
                    if (chioneLCDMain != null)
                    {
                        _LcdUIVideoCollection_now = chioneLCDMain._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = chioneLCDMain._LcdUIVideoCache;
                    }
                    break;
                case "B53B":
                    strMainName = "BoreasLCDMain";
                    if (boreasLCDMain == null)
                    {
                        boreasLCDMain = (BoreasLCDMain)Application.Current.Properties["BoreasLCDMain"];
                    }
                    if (boreasLCDMain != null)
                    {
                        _LcdUIVideoCollection_now = boreasLCDMain._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = boreasLCDMain._LcdUIVideoCache;
                    }
                    break;
                case "B547":
                    strMainName = "AuraLCDMain";
                    if (auraLCDMain == null)
                    {
                        auraLCDMain = (AuraLCDMain)Application.Current.Properties["AuraLCDMain"];
                    }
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
                    {
                        atlasLCDMain = (AtlasLCDMain)Application.Current.Properties["AtlasLCDMain"];
                    }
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
                    {
                        chioneLCD5Main = (ChioneLCD5Main)Application.Current.Properties["ChioneLCD5Main"];
                    }
                    if (chioneLCD5Main != null)
                    {
                        _LcdUIVideoCollection_now = chioneLCD5Main._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = chioneLCD5Main._LcdUIVideoCache;
                    }
                    break;
                case "B54B":
                    bEnableChatGPT = false;
                    strMainName = "ChioneLCD6Main";
                    if (chioneLCD6Main == null)
                    {
                        chioneLCD6Main = (ChioneLCD6Main)Application.Current.Properties["ChioneLCD6Main"];
                    }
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
                    {
                        chioneLCD4Main = (ChioneLCD4Main)Application.Current.Properties["ChioneLCD4Main"];
                    }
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
                    {
                        auraLite2LCDMain = (AuraLite2LCDMain)Application.Current.Properties["AuraLite2LCDMain"];
                    }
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
                    {
                        auraKKLCDMain = (AuraKKLCDMain)Application.Current.Properties["AuraKKLCDMain"];
                    }
                    if (auraKKLCDMain != null)
                    {
                        _LcdUIVideoCollection_now = auraKKLCDMain._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = auraKKLCDMain._LcdUIVideoCache;
                    }
                    break;
                case "B551":
                    strMainName = "AIAuraLCDMain";
                    if (AIauraLCDMain == null)
                    {
                        AIauraLCDMain = (AIAuraLCDMain)Application.Current.Properties["AIAuraLCDMain"];
                    }
                    if (AIauraLCDMain != null)
                    {
                        _LcdUIVideoCollection_now = AIauraLCDMain._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = AIauraLCDMain._LcdUIVideoCache;
                    }
                    break;
            }
        }


        /// <summary>
        /// Same lookup as GetResourceAndHandle_By_PID, keyed by style number instead of pid. It also
        /// resets the user background to the default wallpaper inside the new resolution's image
        /// folder.
        /// </summary>
        public void GetResourceAndHandle_By_StyleAndID(int style, int mode, string pid)
        {
            // The resolution still comes from the pid, not the style. The folders therefore follow
            // the device while the page follows the style.
            string resolution = DeviceResolutionMap.GetResolutionByPid(pid);
            _VideoPath_now = System.IO.Path.Combine(AppLocalPaths.ResourceFolder, resolution, "video");
            _ImagePath_now = System.IO.Path.Combine(AppLocalPaths.ResourceFolder, resolution, "image");
            // Reset on every call, even when the style matches no case, which replaces any
            // background chosen before.
            UsrBackPath = System.IO.Path.Combine(_ImagePath_now, "Default_wallpaper01.jpg");

            // Styles 1 to 7 and 9 pick the same pages as the pid cases, in the same order. Styles
            // 4 to 8 clear bEnableChatGPT, and styles 1 to 3 and 9 leave it unchanged.
            switch (style)
            {
                case 1:
                    strMainName = "ChioneLCDMain";
                    if (chioneLCDMain == null)
                    {
                        chioneLCDMain = (ChioneLCDMain)Application.Current.Properties["ChioneLCDMain"];
                    }
                    if (chioneLCDMain != null)
                    {
                        _LcdUIVideoCollection_now = chioneLCDMain._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = chioneLCDMain._LcdUIVideoCache;
                    }
                    break;
                case 2:
                    strMainName = "BoreasLCDMain";
                    if (boreasLCDMain == null)
                    {
                        boreasLCDMain = (BoreasLCDMain)Application.Current.Properties["BoreasLCDMain"];
                    }
                    if (boreasLCDMain != null)
                    {
                        _LcdUIVideoCollection_now = boreasLCDMain._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = boreasLCDMain._LcdUIVideoCache;
                    }
                    break;
                case 3:
                    strMainName = "AuraLCDMain";
                    if (auraLCDMain == null)
                    {
                        auraLCDMain = (AuraLCDMain)Application.Current.Properties["AuraLCDMain"];
                    }
                    if (auraLCDMain != null)
                    {
                        _LcdUIVideoCollection_now = auraLCDMain._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = auraLCDMain._LcdUIVideoCache;
                    }
                    break;
                case 4:
                    bEnableChatGPT = false;
                    strMainName = "AtlasLCDMain";
                    if (atlasLCDMain == null)
                    {
                        atlasLCDMain = (AtlasLCDMain)Application.Current.Properties["AtlasLCDMain"];
                    }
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
                    {
                        chioneLCD5Main = (ChioneLCD5Main)Application.Current.Properties["ChioneLCD5Main"];
                    }
                    if (chioneLCD5Main != null)
                    {
                        _LcdUIVideoCollection_now = chioneLCD5Main._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = chioneLCD5Main._LcdUIVideoCache;
                    }
                    break;
                case 6:
                    bEnableChatGPT = false;
                    strMainName = "ChioneLCD6Main";
                    if (chioneLCD6Main == null)
                    {
                        chioneLCD6Main = (ChioneLCD6Main)Application.Current.Properties["ChioneLCD6Main"];
                    }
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
                    {
                        chioneLCD4Main = (ChioneLCD4Main)Application.Current.Properties["ChioneLCD4Main"];
                    }
                    if (chioneLCD4Main != null)
                    {
                        _LcdUIVideoCollection_now = chioneLCD4Main._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = chioneLCD4Main._LcdUIVideoCache;
                    }
                    break;
                // Style 8 needs mode to choose between two pages. Any other mode leaves the page
                // name and collections untouched.
                case 8:
                    bEnableChatGPT = false;
                    switch (mode)
                    {
                        case 1:
                            strMainName = "AuraLite2LCDMain";
                            if (auraLite2LCDMain == null)
                            {
                                auraLite2LCDMain = (AuraLite2LCDMain)Application.Current.Properties["AuraLite2LCDMain"];
                            }
                            if (auraLite2LCDMain != null)
                            {
                                _LcdUIVideoCollection_now = auraLite2LCDMain._LcdUIVideoCollection;
                                _LcdUIVideoCache_now = auraLite2LCDMain._LcdUIVideoCache;
                            }
                            break;
                        case 2:
                            strMainName = "AuraKKLCDMain";
                            if (auraKKLCDMain == null)
                            {
                                auraKKLCDMain = (AuraKKLCDMain)Application.Current.Properties["AuraKKLCDMain"];
                            }
                            if (auraKKLCDMain != null)
                            {
                                _LcdUIVideoCollection_now = auraKKLCDMain._LcdUIVideoCollection;
                                _LcdUIVideoCache_now = auraKKLCDMain._LcdUIVideoCache;
                            }
                            break;
                    }
                    break;
                case 9:
                    strMainName = "AIAuraLCDMain";
                    if (AIauraLCDMain == null)
                    {
                        AIauraLCDMain = (AIAuraLCDMain)Application.Current.Properties["AIAuraLCDMain"];
                    }
                    if (AIauraLCDMain != null)
                    {
                        _LcdUIVideoCollection_now = AIauraLCDMain._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = AIauraLCDMain._LcdUIVideoCache;
                    }
                    break;
            }
        }


        /// <summary>
        /// Stores the panel size and derives the preview box and stream size from it. Only the
        /// width selects a special case; the height plays no part in that choice. For example, 1480
        /// wide gives a 480x234 box and an 800x390 stream. Any unlisted width, such as in 480x480,
        /// uses the display size for both box and stream. Both values are truncated to int for the
        /// display fields.
        /// </summary>
        void SetLCDSize(double width, double height)
        {
            nLCDDisplayWidth = (int)width;
            nLCDDisplayHeight = (int)height;

            int boxWidth = nLCDDisplayWidth;
            int boxHeight = nLCDDisplayHeight;
            nLCDStreamWidth = nLCDDisplayWidth;
            nLCDStreamHeight = nLCDDisplayHeight;

            // These are exact double comparisons, so a width of 1480.5 would fall through to the
            // default sizes.
            if (width == 1480)
            {
                boxWidth = 480;
                boxHeight = 234;

                nLCDStreamWidth = 800;
                nLCDStreamHeight = 390;
            }
            else if (width == 960)
            {
                boxWidth = 480;
                boxHeight = 240;

                nLCDStreamWidth = 960;
                nLCDStreamHeight = 480;
            }
            else if (width == 2240)
            {
                boxWidth = 480;
                boxHeight = 230;

                nLCDStreamWidth = 896;
                nLCDStreamHeight = 432;
            }
            else if (width == 320)
            {
                // A 320x240 panel keeps its native stream size but is previewed at 480x360. That
                // is a 1.5 scale on both axes, so the 4:3 shape is kept.
                boxWidth = 480;
                boxHeight = 360;

                nLCDStreamWidth = 320;
                nLCDStreamHeight = 240;
            }

            // The same box size goes to all five stacked elements: media viewer, background image,
            // canvas, overlay image and Data1_4. They therefore line up over each other.
            this.previewWidth = boxWidth;
            this.previewHeight = boxHeight;

            backgroundMediaViewer.Width = boxWidth;
            backgroundMediaViewer.Height = boxHeight;

            backgroundImage.Width = boxWidth;
            backgroundImage.Height = boxHeight;

            canvas.Width = boxWidth;
            canvas.Height = boxHeight;

            overlayImage.Width = boxWidth;
            overlayImage.Height = boxHeight;

            Data1_4.Width = boxWidth;
            Data1_4.Height = boxHeight;

        }


        /// <summary>
        /// A null argument keeps the messenger from the constructor, which must then be non-null
        /// because Status() is called on it right away. The device-size lookup must finish before
        /// SetLCDSize and the image names, since all three read its results.
        /// </summary>
        public void StartTheme(HIDB54E_B550 messenger, int Infor_No = 1)
        {
            if (!(messenger is null))
            {
                _messenger = messenger;
            }

            // Runs only when the device reports a ready status. A device that is not ready gets no
            // power or mode commands, but the preview is still set up below.
            if (_messenger.Status())
            {
                // A stream-only device gets a resume power state before real-time display mode is
                // switched on. The serial from that call is kept in lCurrentQueueSN.
                if (_messenger.bOnlySupportStream)
                {
                    _messenger.SendPowerState(PowerState.pw_resume, false);
                    lCurrentQueueSN = _messenger.RealTimeDisplayMode(true);
                }
                SetOpen_Brightness_Rotation(4);

            }

            DataTheme_No = Infor_No;

            (nRealLCDWidth, nRealLCDHeight, nProcessWidth, nProcessHeight, nFPS) = DeviceResolutionMap.GetLCDUIResourceByPid(strUSB_pid);


            // The sizes come from the tuple read just above. A processing width of 320 gives
            // BG_Black320.png, because a whole-valued double formats without decimals.
            SetLCDSize(nRealLCDWidth, nRealLCDHeight);
            backgroundImage.Source = new BitmapImage(new Uri($"pack://application:,,,/Img/LCDDisplay/BG_Black{nProcessWidth}.png"));
            clearImagePath = string.Format("pack://application:,,,/Img/LCDDisplay/OSD_Clear{0}.png", nProcessWidth);

            // The settings file is named per pid, so pid B53D gives B53D_DataTheme.zus in the
            // config folder.
            UsrFile = System.IO.Path.Combine(AppLocalPaths.ConfigFolder, strUSB_pid + "_DataTheme.zus");

            // Settings load before the background, scale, display and CPU setup calls, which run
            // in this order on each start.
            LoadSettings();

            BackgroundInit();
            // The return value is ignored; the call matters only for its update of scale.
            Get_MonitorScale();
            Set_LcdDisplay2();
            Init_CpuId();


            SetLCD(411);

        }

        /// <summary>
        /// Stops the clock first and then every stream.
        /// </summary>
        public void StopTheme()
        {
            StopClock();
            StopAllStream();
        }

        /// <summary>
        /// Runs only once. The first call creates the manager for Software\&lt;app
        /// name&gt;\&lt;pid&gt;_LCD_Display\DataTheme (for example B53D_LCD_Display) and reads
        /// ImageVideoFolder. Later calls do nothing, so a folder changed in the registry afterward
        /// is not reread.
        /// </summary>
        void LoadSettings()
        {
            if (settingsManager == null)
            {
                settingsManager = new GallaRo.GACommonRegSettingsManager($"Software\\{GallaRo.OEMManager.Current.APP_NAME}\\{strUSB_pid}_LCD_Display\\DataTheme");

                this.strImageVideoFolder = settingsManager.GetStringValue("ImageVideoFolder");
            }
        }

        /// <summary>
        /// Reads the horizontal device transform of the main window and stores it in scale as well
        /// as returning it. At 144 DPI, M11 is 1.5, and at 96 DPI it is 1. Before the window has a
        /// presentation source, both the field and the result fall back to 1.
        /// </summary>
        double Get_MonitorScale()
        {

            var source = PresentationSource.FromVisual(System.Windows.Application.Current.MainWindow);
            if (source != null && source.CompositionTarget != null)
            {
                var transform = source.CompositionTarget.TransformToDevice;
                double dpiScale = transform.M11; // 横向 scale，通常也可以用 M22
                scale = dpiScale;
                return dpiScale;

            }
            scale = 1;
            return 1;
        }

    }
}
