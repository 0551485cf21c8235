/*
 * Connects a WPF user control to one of several LCD controller objects that are stored in
 * Application.Current.Properties. The controller is chosen by USB product ID (PID) or by style
 * number. The constructor stores the style, mode and PID, then immediately runs the PID lookup. It
 * also fetches the main window, registers itself under the key "DataTheme2" and subscribes to
 * language-change and media-opened events. Both lookup methods rebuild the video and image folder
 * paths from the resolution mapped to the PID, set strMainName, cache the controller reference,
 * and take over that controller's _LcdUIVideoCollection and _LcdUIVideoCache. A controller's
 * Properties entry must exist before a lookup runs; otherwise its field stays null and the
 * previous collections are kept.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Threading;
using System.Collections.Generic;
using System.Windows.Threading;
using System.Windows.Media.Animation;
using GallaRo;
using DalsaVio;
using SELLANOR.Lang;
using System.Collections.ObjectModel;
using Microsoft.Win32;
using System.IO;
using AForge.Video;
using AForge.Video.DirectShow;
using OpenCvSharp.Extensions;
using OpenCvSharp;
using LibVLCSharp.Shared;

namespace SELLANOR.Page.MainLCDDisplay
{
    /// <summary>
    /// DataTheme2.xaml 的互動邏輯
    /// </summary>
    public partial class DataTheme2 : UserControl
    {
        private double scale = 1.0;
        private String clearImagePath = "pack://application:,,,/Img/LCDDisplay/OSD_Clear272.png";//UI清除Data經刪除Theme2_RadioButton_Image用
        /// <summary>
        /// PID passed to the constructor and used once there for GetResourceAndHandle_By_PID; the
        /// style-based lookup takes its own PID argument instead of reading this field.
        /// </summary>
        private String strUSB_pid = "";
        /// <summary>
        /// Rebuilt by both lookup methods as ResourceFolder/&lt;resolution&gt;/video, so it follows
        /// whichever PID was looked up last.
        /// </summary>
        private String _VideoPath_now = "";
        /// <summary>
        /// Rebuilt the same way as the video path but ending in "image".
        /// GetResourceAndHandle_By_StyleAndID also uses it as the folder for the default wallpaper.
        /// </summary>
        private String _ImagePath_now = "";
        /// <summary>
        /// Starts as an empty dictionary owned by this control. A lookup that finds a controller
        /// replaces it with the controller's _LcdUIVideoCache. If no controller is found, the
        /// previous dictionary stays in place.
        /// </summary>
        public Dictionary<String, VideoData> _LcdUIVideoCache_now = new Dictionary<String, VideoData>();
        /// <summary>
        /// Replaced together with the cache above on every successful lookup, so the collection and
        /// the cache always come from the same controller.
        /// </summary>
        public ObservableCollection<VideoData> _LcdUIVideoCollection_now = new ObservableCollection<VideoData>();
        /// <summary>
        /// Neither lookup method reassigns the image cache or the image collection below, so in the
        /// code shown they remain the empty instances created here.
        /// </summary>
        public Dictionary<String, ImageData> _LcdUIImageCache_now = new Dictionary<String, ImageData>();
        public ObservableCollection<ImageData> _LcdUIImageCollection_now = new ObservableCollection<ImageData>();
        /// <summary>
        /// Set to the same string that is used as the Application.Current.Properties key for the
        /// selected controller, e.g. "AtlasLCDMain" for PID "B548" or style 4. It stays "" until a
        /// lookup matches a case.
        /// </summary>
        private String strMainName = "";
        private List<MyLCDPlayData> MyLCDPlayDataList = new List<MyLCDPlayData>();//All customized LCD info
        private int nCropMethod = 1;//1:Resize 2:Center 3:Fill
        /// <summary>
        /// Base directory of the current AppDomain, read once when the control is constructed.
        /// </summary>
        public string Appl = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
        private int _Style;
        private int _Mode;
        /// <summary>
        /// Full path of a settings file inside AppLocalPaths.ConfigFolder. Path.Combine is used, so
        /// no separator needs to be written by hand.
        /// </summary>
        private string UsrFile = System.IO.Path.Combine(GallaRo.AppLocalPaths.ConfigFolder, "B53D_DataTheme.zus");
        private int DataTheme_No = 0;
        TabItem tabItem = new TabItem();
        private string[] imageFiles = new string[0];
        private string[] mp4Files = new string[0];
        /// <summary>
        /// The three colour bytes start at 0xFF, which gives white (255,255,255) until they are
        /// changed.
        /// </summary>
        private byte InforColorR = 0xFF;
        private byte InforColorG = 0xFF;
        private byte InforColorB = 0xFF;
        /// <summary>
        /// Standard file-dialog filter syntax: the text before '|' is shown to the user and the
        /// text after it is a ';'-separated list of the patterns actually matched.
        /// </summary>
        private String DialogOpenFile_Image = "Image/Video Files(*.PNG;*.JPG;*.JPEG;*.GIF;*.MP4)|*.PNG;*.JPG;*.JPEG;*.GIF;*.MP4;*.MOV;*.AVI";
        /// <summary>
        /// Read once when the field is initialised, i.e. each time a DataTheme2 is constructed, not
        /// each time a dialog is opened.
        /// </summary>
        private String MyPictures = Registry.GetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders", "My Pictures", string.Empty).ToString();//Using this method to get it is correct (%userprofile%\pictures)
        /// <summary>
        /// Default LCD size in pixels (480 by 480), paired with a 186 by 186 size in the two Box
        /// fields below. All four are public, so other code can overwrite them.
        /// </summary>
        public int nLCDDisplayWidth = 480;
        public int nLCDDisplayHeight = 480;
        public int nLCDDisplayBoxWidth = 186;
        public int nLCDDisplayBoxHeight = 186;
        private int BkInt = 1;
        private RadioButton radioButtonNw = new RadioButton();
        private int page = 1;
        private Boolean InforBool = true;
        /// <summary>
        /// A ManualResetEvent created with true is signalled, so WaitOne returns at once until
        /// Reset is called. The stop event below starts unsignalled, so WaitOne on it blocks until
        /// Set is called.
        /// </summary>
        private ManualResetEvent pauseEvent = new ManualResetEvent(true); // 暫停信號，初始為可執行
        private ManualResetEvent stopEvent = new ManualResetEvent(false); // 停止信號，初始為不執行
        private Main winmain;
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
        private SerialMessenger _messenger;
        /// <summary>
        /// Both queue serial numbers start at 0.
        /// </summary>
        private long lCurrentQueueSN = 0;
        private long lProcessQueueSN = 0;
        public Boolean bNeedUpdateUI = false;
        private CPUID cpuid;
        private Boolean CpuRun = false;
        public ClassDisplay classDisplay;
        private int UsrBackSort = 1;
        private String UsrBackPath = "";
        private String Mp4Path = "";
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
        private Boolean NoteInitBool = false;
        private int LcdInfor = 0;
        private int InformationUi_List_No = 0;
        private List<Infor> InformationUi_List = new List<Infor>();
        public UsrDataS usrDataSs;
        private int nTotalSendCount = 0;
        private Boolean SliderLockBool = false;
        private RadioButton radioButtonOd;
        private int api;
        private int id;
        private double InforColorH = 0;
        private Boolean bool_UpdateUiWithLocalizedStrings = true; //父類的委派事件是否使用
        private Thread Cthread;
        private long nCurrentQueueSN = 0;
        private int ApiNo = 0;
        /// <summary>
        /// Null until a timer is created. Code that stops or reuses this timer or MediaTimer below
        /// must check for null first.
        /// </summary>
        private DispatcherTimer clockTimer = null;
        private bool bBusyProcess = false;
        private DispatcherTimer MediaTimer = null; //for MEdiaPlayer 若需要其他Media請另外增加
        private int InforNo = 0;
        private Boolean bEnableChatGPT;

        /// <summary>
        /// mode defaults to 0 and szPID to "". With an empty PID, the PID switch matches no case,
        /// so strMainName stays "" and the video collection and cache stay as the empty instances
        /// from the field initialisers.
        /// </summary>
        public DataTheme2(SerialMessenger messenger, int Style, int mode = 0, String szPID = "")
        {
            InitializeComponent();
            _Style = Style;
            _messenger = messenger;
            _Mode = mode;
            strUSB_pid = szPID;
            // Must run after strUSB_pid is assigned on the line above, because the lookup reads
            // the PID passed here. It must also run after InitializeComponent.
            GetResourceAndHandle_By_PID(strUSB_pid);
            // The Properties indexer returns null for a missing key, and casting null leaves
            // winmain null. An entry of a different type throws InvalidCastException here.
            winmain = (Main)System.Windows.Application.Current.Properties["winmain"];

            // Publishes this instance under a fixed key so other code can reach it. Constructing a
            // second DataTheme2 overwrites the entry with the newer instance.
            System.Windows.Application.Current.Properties["DataTheme2"] = this;
            // LanguageManager.Instance holds a delegate to this control from now on, which keeps
            // the control reachable for as long as the handler stays subscribed.
            LanguageManager.Instance.mChangeLanguage += OnLanguageChanged;
            // Needs the backgroundMediaViewer element created by InitializeComponent, so this
            // subscription must stay after that call.
            backgroundMediaViewer.MediaOpened += BackgroundMediaViewer_MediaOpened;
        }

        /// <summary>
        /// Every call recomputes both folder paths, even for an unknown PID. For example, "B548"
        /// selects AtlasLCDMain and clears bEnableChatGPT, while "B53D" selects ChioneLCDMain and
        /// leaves bEnableChatGPT as it was. A PID matching no case changes only the folders and
        /// keeps strMainName and the collections from the previous call.
        /// </summary>
        public void GetResourceAndHandle_By_PID(String pid)
        {
            // The resolution string becomes a folder name, so the video folder is
            // ResourceFolder/<resolution>/video.
            String szResolution = DeviceResolutionMap.GetResolutionByPid(pid);
            _VideoPath_now = System.IO.Path.Combine(GallaRo.AppLocalPaths.ResourceFolder, szResolution, "video");
            _ImagePath_now = System.IO.Path.Combine(GallaRo.AppLocalPaths.ResourceFolder, szResolution, "image");
            switch (pid)
            {
                case "B53D":
                    strMainName = "ChioneLCDMain";
                    // The field is only assigned when it is null. If the Properties entry was
                    // missing on an earlier call, this check lets a later call try again.
                    if (chioneLCDMain == null)//Only first time get handle
                    {
                        // A missing key yields null here. An entry holding another type throws
                        // InvalidCastException, as with every controller cast in both methods.
                        chioneLCDMain = (ChioneLCDMain)System.Windows.Application.Current.Properties["ChioneLCDMain"];
                    }
                    // When no controller is available, the current collection and cache are left
                    // untouched instead of being set to null.
                    if (chioneLCDMain != null)
                    {
                        _LcdUIVideoCollection_now = chioneLCDMain._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = chioneLCDMain._LcdUIVideoCache;
                    }
                    break;
                case "B53B":
                    strMainName = "BoreasLCDMain";
                    if (boreasLCDMain == null)//Only first time get handle
                    {
                        boreasLCDMain = (BoreasLCDMain)System.Windows.Application.Current.Properties["BoreasLCDMain"];
                    }
                    if (boreasLCDMain != null)
                    {
                        _LcdUIVideoCollection_now = boreasLCDMain._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = boreasLCDMain._LcdUIVideoCache;
                    }
                    break;
                case "B547":
                    strMainName = "AuraLCDMain";
                    if (auraLCDMain == null)//Only first time get handle
                    {
                        auraLCDMain = (AuraLCDMain)System.Windows.Application.Current.Properties["AuraLCDMain"];
                    }
                    if (auraLCDMain != null)
                    {
                        _LcdUIVideoCollection_now = auraLCDMain._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = auraLCDMain._LcdUIVideoCache;
                    }
                    break;
                case "B548":
                    // PIDs B548, B54C, B54B, B54F and B54E, B550 clear bEnableChatGPT. B53D, B53B,
                    // B547 and B551 leave whatever value was there before.
                    bEnableChatGPT = false;
                    strMainName = "AtlasLCDMain";
                    if (atlasLCDMain == null)//Only first time get handle
                    {
                        atlasLCDMain = (AtlasLCDMain)System.Windows.Application.Current.Properties["AtlasLCDMain"];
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
                    if (chioneLCD5Main == null)//Only first time get handle
                    {
                        chioneLCD5Main = (ChioneLCD5Main)System.Windows.Application.Current.Properties["ChioneLCD5Main"];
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
                    if (chioneLCD6Main == null)//Only first time get handle
                    {
                        chioneLCD6Main = (ChioneLCD6Main)System.Windows.Application.Current.Properties["ChioneLCD6Main"];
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
                    if (chioneLCD4Main == null)//Only first time get handle
                    {
                        chioneLCD4Main = (ChioneLCD4Main)System.Windows.Application.Current.Properties["ChioneLCD4Main"];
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
                    if (auraLite2LCDMain == null)//Only first time get handle
                    {
                        auraLite2LCDMain = (AuraLite2LCDMain)System.Windows.Application.Current.Properties["AuraLite2LCDMain"];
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
                    if (auraKKLCDMain == null)//Only first time get handle
                    {
                        auraKKLCDMain = (AuraKKLCDMain)System.Windows.Application.Current.Properties["AuraKKLCDMain"];
                    }
                    if (auraKKLCDMain != null)
                    {
                        _LcdUIVideoCollection_now = auraKKLCDMain._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = auraKKLCDMain._LcdUIVideoCache;
                    }
                    break;
                // B551 reaches the same controller as style 9 in
                // GetResourceAndHandle_By_StyleAndID.
                case "B551":
                    strMainName = "AIAuraLCDMain";
                    if (AIauraLCDMain == null)//Only first time get handle
                    {
                        AIauraLCDMain = (AIAuraLCDMain)System.Windows.Application.Current.Properties["AIAuraLCDMain"];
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
        /// Same lookup as GetResourceAndHandle_By_PID, but keyed by style number. The PID here only
        /// chooses the resolution folder. It also resets UsrBackPath to the default wallpaper
        /// inside the image folder for that resolution.
        /// </summary>
        public void GetResourceAndHandle_By_StyleAndID(int style, int mode, String pid)
        {
            String szResolution = DeviceResolutionMap.GetResolutionByPid(pid);
            _VideoPath_now = System.IO.Path.Combine(GallaRo.AppLocalPaths.ResourceFolder, szResolution, "video");
            _ImagePath_now = System.IO.Path.Combine(GallaRo.AppLocalPaths.ResourceFolder, szResolution, "image");
            // Reset before the switch, so every call (even with a style that matches no case)
            // points UsrBackPath at Default_wallpaper01.jpg in the current resolution's image
            // folder.
            UsrBackPath = System.IO.Path.Combine(_ImagePath_now, "Default_wallpaper01.jpg");
            // Style numbers map to controllers as follows: 1 Chione, 2 Boreas, 3 Aura, 4 Atlas, 5
            // ChioneLCD5, 6 ChioneLCD6, 7 ChioneLCD4, 9 AIAura; 8 depends on mode. Styles 1, 2, 3
            // and 9 leave bEnableChatGPT unchanged. Any other number only updates the folders and
            // UsrBackPath.
            switch (style)
            {
                case 1:
                    strMainName = "ChioneLCDMain";
                    if (chioneLCDMain == null)//Only first time get handle
                    {
                        chioneLCDMain = (ChioneLCDMain)System.Windows.Application.Current.Properties["ChioneLCDMain"];
                    }
                    if (chioneLCDMain != null)
                    {
                        _LcdUIVideoCollection_now = chioneLCDMain._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = chioneLCDMain._LcdUIVideoCache;
                    }
                    break;
                case 2:
                    strMainName = "BoreasLCDMain";
                    if (boreasLCDMain == null)//Only first time get handle
                    {
                        boreasLCDMain = (BoreasLCDMain)System.Windows.Application.Current.Properties["BoreasLCDMain"];
                    }
                    if (boreasLCDMain != null)
                    {
                        _LcdUIVideoCollection_now = boreasLCDMain._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = boreasLCDMain._LcdUIVideoCache;
                    }
                    break;
                case 3:
                    strMainName = "AuraLCDMain";
                    if (auraLCDMain == null)//Only first time get handle
                    {
                        auraLCDMain = (AuraLCDMain)System.Windows.Application.Current.Properties["AuraLCDMain"];
                    }
                    if (auraLCDMain != null)
                    {
                        _LcdUIVideoCollection_now = auraLCDMain._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = auraLCDMain._LcdUIVideoCache;
                    }
                    break;
                // The order of case labels in a C# switch has no effect, so listing 9 before 4
                // does not change which branch runs.
                case 9:
                    strMainName = "AIAuraLCDMain";
                    if (AIauraLCDMain == null)//Only first time get handle
                    {
                        AIauraLCDMain = (AIAuraLCDMain)System.Windows.Application.Current.Properties["AIAuraLCDMain"];
                    }
                    if (AIauraLCDMain != null)
                    {
                        _LcdUIVideoCollection_now = AIauraLCDMain._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = AIauraLCDMain._LcdUIVideoCache;
                    }
                    break;
                case 4:
                    // Styles 4 to 8 clear bEnableChatGPT before anything else in their branch.
                    bEnableChatGPT = false;
                    strMainName = "AtlasLCDMain";
                    if (atlasLCDMain == null)//Only first time get handle
                    {
                        atlasLCDMain = (AtlasLCDMain)System.Windows.Application.Current.Properties["AtlasLCDMain"];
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
                    if (chioneLCD5Main == null)//Only first time get handle
                    {
                        chioneLCD5Main = (ChioneLCD5Main)System.Windows.Application.Current.Properties["ChioneLCD5Main"];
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
                    if (chioneLCD6Main == null)//Only first time get handle
                    {
                        chioneLCD6Main = (ChioneLCD6Main)System.Windows.Application.Current.Properties["ChioneLCD6Main"];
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
                    if (chioneLCD4Main == null)//Only first time get handle
                    {
                        chioneLCD4Main = (ChioneLCD4Main)System.Windows.Application.Current.Properties["ChioneLCD4Main"];
                    }
                    if (chioneLCD4Main != null)
                    {
                        _LcdUIVideoCollection_now = chioneLCD4Main._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = chioneLCD4Main._LcdUIVideoCache;
                    }
                    break;
                case 8:
                    // Cleared for every mode, including 0, 3 and values outside 0 to 3, even
                    // though those modes select no controller.
                    bEnableChatGPT = false;
                    // Style 8 branches on the mode argument. Modes 0 and 3 keep the previous
                    // strMainName and collections. Only 1 and 2 select a controller.
                    switch (mode)
                    {
                        case 0:
                            break;
                        case 3:
                            break;
                        case 1:
                            strMainName = "AuraLite2LCDMain";
                            if (auraLite2LCDMain == null)//Only first time get handle
                            {
                                auraLite2LCDMain = (AuraLite2LCDMain)System.Windows.Application.Current.Properties["AuraLite2LCDMain"];
                            }
                            if (auraLite2LCDMain != null)
                            {
                                _LcdUIVideoCollection_now = auraLite2LCDMain._LcdUIVideoCollection;
                                _LcdUIVideoCache_now = auraLite2LCDMain._LcdUIVideoCache;
                            }
                            break;
                        case 2:
                            strMainName = "AuraKKLCDMain";
                            if (auraKKLCDMain == null)//Only first time get handle
                            {
                                auraKKLCDMain = (AuraKKLCDMain)System.Windows.Application.Current.Properties["AuraKKLCDMain"];
                            }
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

        private GallaRo.GACommonRegSettingsManager settingsManager;
        private String strImageVideoFolder;
    }
}
