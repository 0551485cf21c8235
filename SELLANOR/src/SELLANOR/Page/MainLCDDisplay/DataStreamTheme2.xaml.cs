/*
 * Drives a data-stream theme on an LCD device through a SerialMessenger, using a WPF control that
 * mirrors the panel as a scaled preview. The constructor stores the messenger, style, mode and USB
 * pid. It then resolves that device's resource folders and points the shared video collection and
 * cache at those of a per-device main object looked up in Application.Current.Properties.
 * StartTheme has to run afterwards to switch a connected device into real-time mode, size every
 * preview element from the pid's resolution, load registry settings and run the remaining setup
 * steps in a fixed order. StopTheme undoes this by stopping the clock and all streams.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using GallaRo;
using GarraDor;
using DalsaVio;
using Microsoft.Win32;
using SELLANOR.Lang;
using Rectangle=System.Windows.Shapes.Rectangle;

namespace SELLANOR.Page.MainLCDDisplay
{
    /// <summary>
    /// DataStreamTheme2 的互動邏輯
    /// </summary>
    /// <summary>
    /// 繼承自 UserControl，實作 IComponentConnector 作為 LCD 面板的主要控制類別
    /// </summary>
    public partial class DataStreamTheme2 : System.Windows.Controls.UserControl
    {
        //-----------------基本屬性宣告
        private int _Style;
        /// <summary>
        /// Stored from the constructor's mode argument, which defaults to 0.
        /// </summary>
        private int _Mode;
        private int DataTheme_No;
        private VideoScaleMode _videoScaleMode;
        /// <summary>
        /// Created lazily in LoadSettings, so it stays null until the first StartTheme call.
        /// </summary>
        private GACommonRegSettingsManager settingsManager;
        /// <summary>
        /// Filled from the "ImageVideoFolder" registry value in LoadSettings.
        /// </summary>
        private string strImageVideoFolder;
        private Main winmain;                               // 引用主Main視窗

        //-----------------相關區塊類別語柄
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

        //-----------------串流訊息處理變數
        SerialMessenger _messenger;
        /// <summary>
        /// StartTheme sets this to the value returned by RealTimeDisplayMode(true) when the device
        /// only supports streaming.
        /// </summary>
        long lCurrentQueueSN = 0;   //當前要放入流程中的資料號碼，用來防止令一執行緒同一個資料多次送入流程中
        long lProcessQueueSN = 0;   //正在處理或已被送出的資料號碼
        public bool bNeedUpdateUI = false;
        bool bEnableChatGPT = false;

        //------------------串流操控相關宣告變數
        double previewWidth;
        double previewHeight;
        /// <summary>
        /// Set together with the process size and FPS from
        /// DeviceResolutionMap.GetLCDUIResourceByPid in StartTheme.
        /// </summary>
        double nRealLCDWidth;       //顯示裝置實際寬度
        double nRealLCDHeight;      //顯示裝置實際高度
        double nProcessWidth;       //伺服器運算影片大小切割寬度
        double nProcessHeight;      //伺服器運算影片大小切割高度
        double nFPS;                //當前運作的FPS數值
        
        GAVideoFileFun videoFileCam = new GAVideoFileFun();       // 用於表示《LCD》視訊播放器的類別
        GAImageFileFun imageFileCam = new GAImageFileFun();       // 用於表示《LCD》影像圖片的類別
        /// <summary>
        /// Caches the last DPI factor from Get_MonitorScale; it stays 1 until that method finds a
        /// presentation source.
        /// </summary>
        private double scale = 1;

        int nCropMethod = 1;                                        // 0:強制轉換原始圖，再切割成1:1,  1: 切割成1:1,, 2:fit螢幕填滿，3:使用者自行設定大小框框
        int nLCDJpegQuality = 30;                                   // 顯示器要顯示影片與圖片的字串品質較好。(客戶建議值35更高的Jpeg品質以便顯示更銳利的字)
        /// <summary>
        /// These defaults of 480 are overwritten by SetLCDSize with the truncated device size
        /// passed to it.
        /// </summary>
        public int nLCDDisplayWidth = 480;                          // 電腦要算的大小，測試用較小，較快， 以後需使用輸出要真正大小。
        public int nLCDDisplayHeight = 480;                         // 電腦要算的大小， 測試用較小，較快， 以後需使用輸出要真正大小。
        /// <summary>
        /// Stream size is what the device receives; SetLCDSize makes it differ from the display
        /// size only for a few special widths.
        /// </summary>
        public int nLCDStreamWidth = 480;
        public int nLCDStreamHeight = 480;
        /// <summary>
        /// StartTheme rebuilds this path from nProcessWidth, so the 480 file is only the value
        /// before the theme starts.
        /// </summary>
        string clearImagePath = @"pack://application:,,,/Img/LCDDisplay/OSD_Clear480.png";
        List<MyLCDPlayData> MyLCDPlayDataList = new List<MyLCDPlayData>();

        //-----------------CPU相關變數宣告
        CPUID cpuid;
        bool CpuRun = false;

        //-----------------LCD字串相關資料宣告
        string strUSB_pid = "";
        string _VideoPath_now = "";
        string _ImagePath_now = "";
        /// <summary>
        /// The resolver methods replace these with the selected device main object's own dictionary
        /// and collection, so later edits through either reference affect the same objects.
        /// </summary>
        public Dictionary<string, VideoData> _LcdUIVideoCache_now = new Dictionary<string, VideoData>();
        public ObservableCollection<VideoData> _LcdUIVideoCollection_now = new ObservableCollection<VideoData>();
        public Dictionary<string, ImageData> _LcdUIImageCache_now = new Dictionary<string, ImageData>();
        public ObservableCollection<ImageData> _LcdUIImageCollection_now = new ObservableCollection<ImageData>();

        /// <summary>
        /// Holds the Application.Current.Properties key of the device main object chosen by the
        /// last resolver call.
        /// </summary>
        private string strMainName = "";  

        //-----------------基本路徑相關
        public string Appl = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;

        //-----------------檔案相關設定
        private string UsrFile  = Path.Combine(AppLocalPaths.ConfigFolder, "B53D_DataTheme.zus");   //圖片設定檔

        TabItem tabItem = new TabItem();
        string[] imageFiles = new string[0];
        string[] mp4Files = new string[0];

        Byte InforColorR = 255;
        Byte InforColorG = 255;
        Byte InforColorB = 255;

        string DialogOpenFile_Image = "Image/Video Files(*.PNG;*.JPG;*.JPEG;*.GIF;*.MP4)|*.PNG;*.JPG;*.JPEG;*.GIF;*.MP4;*.MOV;*.AVI";
        /// <summary>
        /// Read once from the Explorer shell-folder registry value when the control is constructed,
        /// not re-read later.
        /// </summary>
        string MyPictures = Registry.GetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders", "My Pictures", String.Empty).ToString();

        public int nLCDDisplayBoxWidth = 186;
        public int nLCDDisplayBoxHeight = 186;

        int BkInt = 1;
        RadioButton radioButtonNw = new RadioButton();

        /// <summary>
        /// Created signaled, so anything waiting on it is not blocked until it is reset.
        /// </summary>
        ManualResetEvent pauseEvent = new ManualResetEvent(true);
        /// <summary>
        /// Created unsignaled, so a wait on it blocks until Set is called.
        /// </summary>
        ManualResetEvent stopEvent = new ManualResetEvent(false);
        int UsrBackSort = 1;
        /// <summary>
        /// GetResourceAndHandle_By_StyleAndID sets this to Default_wallpaper01.jpg inside the
        /// current image folder.
        /// </summary>
        string UsrBackPath = "";        //看不懂
        string Mp4Path = "";            //看不懂                      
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
        List<Infor> InformationUi_List = new List<Infor>();
        bool NoteInitBool = false;
        int LcdInfor = 0;
        int InformationUi_List_No = 0;
        bool SliderLockBool = false;
        double InforColorH;
        RadioButton radioButtonOd;

        public UsrDataS usrDataSs;
        String txDev = "";
        String txNit = "";

        Thread Cthread;
        long nCurrentQueueSN = 0;
        int nTotalSendCount = 0;
        int ApiNo = 0;

        DispatcherTimer osdTimer;
        bool bBusyProcess = false;
        DispatcherTimer MediaTimer;

        bool bool_UpdateUiWithLocalizedStrings = true;
        int noDev = 0;	// 現有的顯示器數量
        int noSen = 0;	//目前偵測器
        int InforNo = 0;
        string DTitA = "";	//資料一標題
        string DUitA = "";	//資料一單位
        string DDatA = "";	//資料一
        string DTitB = "";	//資料二標題
        string DUitB = "";	//資料二單位
        string DDatB = "";	//資料二
        string DTitC = "";	//資料三標題
        string DUitC = "";	//資料三單位
        string DDatC = "";	//資料三
        string DTitD = "";	//資料四標題
        string DUitD = "";	//資料四單位
        string DDatD = "";	//資料四

        int Ra;
        int Ga;
        int Ba;

        int Rb;
        int Gb;
        int Bb;

        int Rc;
        int Gc;
        int Bc;

        int Rd;
        int Gd;
        int Bd;

        bool bStreamVideo = false;
        bool bStreamImage = false;
        Bitmap latestStreamBitmap;
        Bitmap nowOSDBitmap;

        readonly object frameLock = new object();
        readonly object osdLock = new object();

        /// <summary>
        /// Started as soon as the control is constructed, unlike the two stopwatches below, which
        /// are created stopped.
        /// </summary>
        Stopwatch _benchFpsWatch = Stopwatch.StartNew();
        int _benchFrameCount = 0;
        long _frameRefreshCount = 0;

        readonly Stopwatch _videoFpsWatch = new Stopwatch();
        readonly Stopwatch _osdFpsWatch = new Stopwatch();

        int _videoFrameCount = 0;
        int _osdFrameCount = 0;

        Bitmap _desktopCanvas;
        Graphics _desktopGraphics;
        int _desktopCanvasW = 0;
        int _desktopCanvasH = 0;
        Graphics _desktopG;
        /// <summary>
        /// Resolves everything tied to one USB pid. It asks DeviceResolutionMap for the resource
        /// folder name and builds the video and image folders under it. It then picks the device
        /// main object for that pid and aliases its video collection and cache. An unknown pid
        /// leaves strMainName and both collections exactly as they were.
        /// </summary>
        public void GetResourceAndHandle_By_PID(string pid)
        {
            // 新增：根據 Pid 取出 resource 資料夾名稱
            string resourceFolder = DeviceResolutionMap.GetResolutionByPid(pid);

            // 動態組合影片與圖片路徑
            _VideoPath_now = Path.Combine(AppLocalPaths.ResourceFolder, resourceFolder, "video");
            // Both paths are rebuilt on every call, even when the pid matches no case below.
            _ImagePath_now = Path.Combine(AppLocalPaths.ResourceFolder, resourceFolder, "image");
            // Matching is on the exact pid string, so "b53d" or a pid with extra spaces falls
            // through with no change.
            switch (pid)
            {
                // Every case follows the same pattern. The field is fetched from the property bag
                // only while it is still null, and it is kept once found, so a later replacement
                // in the bag is not picked up. The collections are aliased only when the object
                // exists, otherwise the previous collections stay. The direct cast throws if the
                // stored object has another type.
                case "B53D":
                    strMainName = "ChioneLCDMain";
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
                    // Some cases clear bEnableChatGPT before resolving, while B53D, B53B, B547 and
                    // B551 leave it as it is.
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
                case "B54B":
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
                // B551 maps to the same AIAuraLCDMain object as style 9 in
                // GetResourceAndHandle_By_StyleAndID.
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
        /// Does the same job as GetResourceAndHandle_By_PID but chooses the device main object by
        /// numeric style instead of pid. The pid is still used for the folders. It also resets
        /// UsrBackPath to the default wallpaper. Styles outside 1 to 9 only change the paths.
        /// </summary>
        public void GetResourceAndHandle_By_StyleAndID(int style, int mode, string pid)
        {
            // 新增：根據 Pid 取出 resource 資料夾名稱
            string resourceFolder = DeviceResolutionMap.GetResolutionByPid(pid);

            // 動態組合影片與圖片路徑
            _VideoPath_now = Path.Combine(AppLocalPaths.ResourceFolder, resourceFolder, "video");
            _ImagePath_now = Path.Combine(AppLocalPaths.ResourceFolder, resourceFolder, "image");

            // Built from the image folder just computed, so the default wallpaper always belongs
            // to the same pid's resources.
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
                // B551新增的AIAuraLCDMain
                case 9:
                    strMainName = "AIAuraLCDMain";
                    if(AIauraLCDMain==null)
                        AIauraLCDMain = (AIAuraLCDMain)Application.Current.Properties["AIAuraLCDMain"];
                    if(AIauraLCDMain!=null)
                    {
                       _LcdUIVideoCollection_now=AIauraLCDMain._LcdUIVideoCollection;
                       _LcdUIVideoCache_now=AIauraLCDMain._LcdUIVideoCache;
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
                case 6:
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
                    // Style 8 is split by the mode argument of this method. Any other mode value
                    // leaves the collections unchanged.
                    switch (mode)
                    {
                        case 1:
                            // Claymore220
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
                            // TR150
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
        /// InitializeComponent must run first because the last line subscribes to
        /// backgroundMediaViewer, a XAML element that only exists afterwards. With the default
        /// empty pid no resolver case matches, so both video collections stay as the empty ones
        /// created by the field initializers.
        /// </summary>
        public DataStreamTheme2(SerialMessenger messenger, int Style, int mode = 0, string szPID = "")
        {
            InitializeComponent();
            _messenger = messenger;
            _Style = Style;
            _Mode = mode;
            strUSB_pid = szPID;
            // Only the pid-based resolver runs here; _Style and _Mode are stored but are not used
            // for resolution in this constructor.
            GetResourceAndHandle_By_PID(strUSB_pid);
            
            winmain = (Main)Application.Current.Properties["winmain"];
            // Registers this instance under a fixed key, replacing any earlier DataStreamTheme2
            // stored there, so other code reaching it through the bag sees the newest control.
            Application.Current.Properties["DataStreamTheme2"] = this;
            LanguageManager.Instance.mChangeLanguage += OnLanguageChanged;
            backgroundMediaViewer.MediaOpened += BackgroundMediaViewer_MediaOpened;
        }
        /// <summary>
        /// 設定LCD尺寸與相關Canvas元件尺寸
        /// </summary>
        /// <param name="width"></param>
        /// <param name="height"></param>
        void SetLCDSize(double width, double height)
        {
            // The width and height are truncated to int for the display size. The special-width
            // checks below compare the original double width, so only exact values such as 1480.0
            // match.
            nLCDDisplayWidth = (int)width;
            nLCDDisplayHeight = (int)height;
            double w = nLCDDisplayWidth;
            double h = nLCDDisplayHeight;
            nLCDStreamWidth = nLCDDisplayWidth;
            nLCDStreamHeight = nLCDDisplayHeight;
            // 新增 800x390
            if(width == 1480)
            {
                w = 480;
                h = 234;
                nLCDStreamWidth = 800;
                nLCDStreamHeight = 390;
            }
            // Pause束手 For Default FPS 960x480
            if (width == 960)
            {
                w = 480;
                h = 240;
                nLCDStreamWidth = 960;
                nLCDStreamHeight = 480;
            }
            if(width == 2240)
            {
                w = 480;
                h = 230;
                nLCDStreamWidth = 896;
                nLCDStreamHeight = 432;
            }
            if(width == 320)
            {
                w = 480;
                h = 360;
                nLCDStreamWidth = 320;
                nLCDStreamHeight = 240;
            }
            // For any other width the preview equals the display size, e.g. 480x480 gives a
            // preview, display and stream all at 480x480.
            previewWidth = w;
            previewHeight = h;
            // The viewer, background, canvas, overlay and data layer get identical sizes so their
            // layers line up pixel for pixel in the preview.
            backgroundMediaViewer.Width = w;
            backgroundMediaViewer.Height = h;
            backgroundImage.Width = w;
            backgroundImage.Height = h;
            canvas.Width = w;
            canvas.Height = h;
            overlayImage.Width = w;
            overlayImage.Height = h;
            Data1_4.Width = w;
            Data1_4.Height = h;
        }
        /// <summary>
        /// 依照LCD解析度載入對應UI圖片與資訊
        /// </summary>
        /// <param name="messenger"></param>
        /// <param name="Infor_No"></param>
        public void StartTheme(SerialMessenger messenger, int Infor_No = 1)
        {

            // A null argument keeps the messenger from the constructor. A non-null messenger must
            // be available from one of the two, or the Status call below throws.
            if (messenger != null)
            {
                _messenger = messenger; // 啟用訊息傳輸器
            }

            // Power, real-time mode and brightness are sent only while the messenger reports a
            // connection; the local preview setup after this block runs either way.
            if (_messenger.Status())
            {
                //將螢幕轉成是數位訊號
                if (_messenger.bOnlySupportStream)
                {
                    // Power is resumed before real-time mode is requested, and the returned queue
                    // number is kept in lCurrentQueueSN.
                    _messenger.SendPowerState(PowerState.pw_resume, false);
                    lCurrentQueueSN = _messenger.RealTimeDisplayMode(true); //設定開啟實時顯示模式
                }

                SetOpen_Brightness_Rotation(4); //設定開啟亮度及旋轉角度
            }
            DataTheme_No = Infor_No;
            // Must follow the pid being known, since the settings file name is prefixed with it.
            UsrFile = Path.Combine(AppLocalPaths.ConfigFolder, strUSB_pid + "_DataTheme.zus");
            (nRealLCDWidth, nRealLCDHeight, nProcessWidth, nProcessHeight, nFPS) = DeviceResolutionMap.GetLCDUIResourceByPid(strUSB_pid);
            SetLCDSize(nRealLCDWidth, nRealLCDHeight);
            // The file name is formatted from the double process width, e.g. 480.0 gives
            // "BG_Black480.png", so a matching image must exist for each process width.
            backgroundImage.Source = new BitmapImage(new Uri($"pack://application:,,,/Img/LCDDisplay/BG_Black{nProcessWidth}.png"));

            clearImagePath = $@"pack://application:,,,/Img/LCDDisplay/OSD_Clear{nProcessWidth}.png"; //清除圖片(Png)

            LoadSettings(); //獲取用戶選定的圖片或影片資料夾
            BackgroundInit(); //背景初始化
            Get_MonitorScale(); //獲取螢幕的DPI縮放係數
            Set_LcdDisplay2();  //設定LCD的顯示方式及模式
            Init_CpuId(); //硬體初始化取得用戶的電腦硬體資訊
            SetLCD(411); // 讓伺服器進入LCD播放狀態
        }
        /// <summary>
        /// 停止主題，關閉相關計時器與串流
        /// </summary>
        public void StopTheme()
        {
            // StartTheme makes the device and timer changes; this method only delegates teardown
            // to the clock and stream stop routines.
            StopClock();
            StopAllStream();
        }
        /// <summary>
        /// Creates the settings manager on first use, then reads the user's chosen image or video
        /// folder. The registry path is per pid, e.g. pid "B53D" gives
        /// Software\&lt;APP_NAME&gt;\B53D_LCD_Display\DataTheme.
        /// </summary>
        private void LoadSettings()
        {
            // Because the manager is kept once created, a later StartTheme with another pid keeps
            // using the first pid's registry path.
            if( settingsManager == null ) {
                settingsManager = new GACommonRegSettingsManager($"Software\\{OEMManager.Current.APP_NAME}\\{strUSB_pid}_LCD_Display\\DataTheme");
            }

            if (settingsManager != null)
            {
                strImageVideoFolder = settingsManager.GetStringValue("ImageVideoFolder");   //建議客戶把要顯示的網頁及框架存放在同一個資料夾中，讓客戶自己管理
            }
        }
        /// <summary>
        /// Reads the horizontal DPI factor from the main window's composition target, e.g. 1.0 at
        /// 100% and 1.5 at 150% Windows scaling. The result is both stored in scale and returned.
        /// </summary>
        private double Get_MonitorScale()
        {
            Window mainWindow = Application.Current.MainWindow;
            PresentationSource presentationSource = PresentationSource.FromVisual(mainWindow);
            // Before the main window has a presentation source, such as when it is not yet shown,
            // the factor falls back to 1.
            if (presentationSource != null && presentationSource.CompositionTarget != null)
            {
                // 獲取顯示縮放因子
                Matrix m = presentationSource.CompositionTarget.TransformToDevice;
                return scale = m.M11; // x方向的縮放因子
            }
            return scale = 1;
        }
    }

}
