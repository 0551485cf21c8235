/*
 * Binds a WPF user control to one device-specific LCD main object held in
 * Application.Current.Properties, chosen either by a USB PID string or by a style number plus
 * mode. Each binding points the video and image folder paths at a per-resolution subfolder of the
 * resource folder. When the main object is found, the control adopts that object's video
 * collection and video cache, so both hold the same instances. The constructor stores its
 * arguments, binds by PID, registers the control under the key "DataTheme", and subscribes to
 * language-change and media-opened events. Either binding method can be called again later to
 * switch to another main object.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media.TextFormatting;
using System.Windows.Threading;
using GallaRo;
using DalsaVio;
using Microsoft.Win32;
using Newtonsoft.Json;
using SELLANOR.Lang;
using SELLANOR.Page.MainLCDDisplay;

namespace SELLANOR.Page.MainLCDDisplay
{
    public partial class DataTheme : UserControl
    {
        /// <summary>
        /// Style number passed to the constructor; the binding methods here take style as an
        /// argument rather than reading this field.
        /// </summary>
        private int _Style;
        private int _Mode;
        /// <summary>
        /// Name and type are all that is shown here; it is set nowhere in this file.
        /// </summary>
        private int DataTheme_No;
        private GACommonRegSettingsManager settingsManager;
        private string strImageVideoFolder;
        private bool bEnableChatGPT;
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
        /// <summary>
        /// Messenger handed in by the constructor and kept for the control's lifetime.
        /// </summary>
        private SerialMessenger _messenger;
        /// <summary>
        /// These queue serial counters start at zero and are not changed by the code here.
        /// </summary>
        private long lCurrentQueueSN;
        private long lProcessQueueSN;
        /// <summary>
        /// Public flag left at its default false here, so outside code can read or set it.
        /// </summary>
        public bool bNeedUpdateUI;
        private CPUID cpuid;
        private bool CpuRun;
        public ClassDisplay classDisplay;
        public UsrDataS usrDataSs;
        private bool NoteInitBool;
        private int LcdInfor;
        private int InformationUi_List_No;
        private bool SliderLockBool;
        private double InforColorH;
        private RadioButton radioButtonOd;
        private int api;
        private int id;
        private Thread Cthread;
        private long nCurrentQueueSN;
        private int nTotalSendCount;
        private int ApiNo;
        private DispatcherTimer clockTimer;
        private bool bBusyProcess;
        private DispatcherTimer MediaTimer;
        private int InforNo;

        private double scale = 1d;
        /// <summary>
        /// Pack URI of an image embedded in the application assembly, not a file on disk.
        /// </summary>
        private string clearImagePath = "pack://application:,,,/Img/LCDDisplay/OSD_Clear272.png";
        private string strUSB_pid = "";
        /// <summary>
        /// Both paths stay empty until a binding method runs; each call overwrites them with
        /// "&lt;resource folder&gt;/&lt;resolution&gt;/video" and ".../image".
        /// </summary>
        private string _VideoPath_now = "";
        private string _ImagePath_now = "";
        /// <summary>
        /// Starts as this control's own empty instance and is replaced by the main object's cache
        /// on a successful binding; the image cache and collection below are never reassigned by
        /// the binding methods here.
        /// </summary>
        public Dictionary<string, VideoData> _LcdUIVideoCache_now = new Dictionary<string, VideoData>();
        public ObservableCollection<VideoData> _LcdUIVideoCollection_now = new ObservableCollection<VideoData>();
        public Dictionary<string, ImageData> _LcdUIImageCache_now = new Dictionary<string, ImageData>();
        public ObservableCollection<ImageData> _LcdUIImageCollection_now = new ObservableCollection<ImageData>();
        /// <summary>
        /// Key used to look up the main object in Application.Current.Properties; an unmatched PID
        /// or style leaves the previous key in place.
        /// </summary>
        private string strMainName = "";
        private List<MyLCDPlayData> MyLCDPlayDataList = new List<MyLCDPlayData>();
        /// <summary>
        /// Starts at 1; nothing in this file changes it.
        /// </summary>
        private int nCropMethod = 1;
        /// <summary>
        /// Application base directory of the current AppDomain, read once when the control is
        /// constructed.
        /// </summary>
        public string Appl = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
        /// <summary>
        /// Settings file path inside the app's config folder, fixed at construction.
        /// </summary>
        private string UsrFile = Path.Combine(AppLocalPaths.ConfigFolder, "B53D_DataTheme.zus");
        private TabItem tabItem = new TabItem();
        /// <summary>
        /// Empty arrays rather than null, so code can read Length or loop over them before any
        /// files are listed.
        /// </summary>
        private string[] imageFiles = new string[0];
        private string[] mp4Files = new string[0];
        /// <summary>
        /// Together these three bytes start as white (255, 255, 255).
        /// </summary>
        private byte InforColorR = 255;
        private byte InforColorG = 255;
        private byte InforColorB = 255;
        /// <summary>
        /// Open-file dialog filter: the text before the bar is the label users see, and the
        /// semicolon-separated patterns after it decide which files are shown.
        /// </summary>
        private string DialogOpenFile_Image = "Image/Video Files(*.PNG;*.JPG;*.JPEG;*.GIF;*.MP4)|*.PNG;*.JPG;*.JPEG;*.GIF;*.MP4;*.MOV;*.AVI";
        /// <summary>
        /// Read from the current user's Shell Folders registry key as this field is initialized;
        /// string.Empty is the value returned when the key exists but has no "My Pictures" entry.
        /// </summary>
        private string MyPictures = Registry.GetValue("HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Shell Folders", "My Pictures", string.Empty).ToString();
        /// <summary>
        /// The LCD size defaults to 480 by 480, and the preview box defaults to 186 by 186, until
        /// other code sets these public fields.
        /// </summary>
        public int nLCDDisplayWidth = 480;
        public int nLCDDisplayHeight = 480;
        public int nLCDDisplayBoxWidth = 186;
        public int nLCDDisplayBoxHeight = 186;
        private int BkInt = 1;
        private RadioButton radioButtonNw = new RadioButton();
        /// <summary>
        /// Starts on page 1, counted from one rather than zero.
        /// </summary>
        private int page = 1;
        private bool InforBool = true;
        /// <summary>
        /// Starts signaled, so a wait on it passes at once until it is reset.
        /// </summary>
        private ManualResetEvent pauseEvent = new ManualResetEvent(true);
        /// <summary>
        /// Starts unsignaled; a wait on it blocks until Set is called.
        /// </summary>
        private ManualResetEvent stopEvent = new ManualResetEvent(false);
        /// <summary>
        /// The background sort starts at 1, and the path stays empty until the style binding sets
        /// the default wallpaper.
        /// </summary>
        private int UsrBackSort = 1;
        private string UsrBackPath = "";
        private string Mp4Path = "";
        /// <summary>
        /// Public sensor name and value strings start empty; the lists start as empty instances
        /// rather than null.
        /// </summary>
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
        /// <summary>
        /// Empty list ready for items; nothing in this file adds to it.
        /// </summary>
        private List<Infor> InformationUi_List = new List<Infor>();
        /// <summary>
        /// Starts true; nothing in this file changes it.
        /// </summary>
        private bool bool_UpdateUiWithLocalizedStrings = true;

        /// <summary>
        /// Binds by device PID: it derives the resource folders from the PID's resolution, then
        /// matches the PID exactly (for example "B54E" gives the key "AuraLite2LCDMain") and adopts
        /// that main object's video collection and cache. An unknown PID still updates both folder
        /// paths but leaves strMainName and the video collection and cache as they were.
        /// </summary>
        public void GetResourceAndHandle_By_PID(string pid)
        {
            // The resolution string becomes a folder name, so both media paths change together
            // whenever the PID maps to a different resolution.
            string resolution = DeviceResolutionMap.GetResolutionByPid(pid);
            _VideoPath_now = Path.Combine(AppLocalPaths.ResourceFolder, resolution, "video");
            _ImagePath_now = Path.Combine(AppLocalPaths.ResourceFolder, resolution, "image");

            switch (pid)
            {
                case "B53D":
                    strMainName = "ChioneLCDMain";
                    // Lookup happens only while the field is null; once a main object has been
                    // cached, later calls reuse it even if the property entry has been replaced.
                    if (chioneLCDMain == null)
                    {
                        // A missing key gives null, which the cast passes through, while an entry
                        // of another type makes the cast throw InvalidCastException.
                        chioneLCDMain = (ChioneLCDMain)Application.Current.Properties[strMainName];
                    }
                    // If nothing was found, the collection and cache keep whatever they were bound
                    // to before this call.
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
                        boreasLCDMain = (BoreasLCDMain)Application.Current.Properties[strMainName];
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
                        auraLCDMain = (AuraLCDMain)Application.Current.Properties[strMainName];
                    }
                    if (auraLCDMain != null)
                    {
                        _LcdUIVideoCollection_now = auraLCDMain._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = auraLCDMain._LcdUIVideoCache;
                    }
                    break;
                // B548, B54C, B54B, B54F, B54E and B550 clear bEnableChatGPT; B53D, B53B, B547 and
                // B551 leave it as it was, and no branch here sets it true.
                case "B548":
                    // Atlas
                    bEnableChatGPT = false;
                    strMainName = "AtlasLCDMain";
                    if (atlasLCDMain == null)
                    {
                        atlasLCDMain = (AtlasLCDMain)Application.Current.Properties[strMainName];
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
                        chioneLCD5Main = (ChioneLCD5Main)Application.Current.Properties[strMainName];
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
                        chioneLCD6Main = (ChioneLCD6Main)Application.Current.Properties[strMainName];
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
                        chioneLCD4Main = (ChioneLCD4Main)Application.Current.Properties[strMainName];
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
                        auraLite2LCDMain = (AuraLite2LCDMain)Application.Current.Properties[strMainName];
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
                        auraKKLCDMain = (AuraKKLCDMain)Application.Current.Properties[strMainName];
                    }
                    if (auraKKLCDMain != null)
                    {
                        _LcdUIVideoCollection_now = auraKKLCDMain._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = auraKKLCDMain._LcdUIVideoCache;
                    }
                    break;
                // Same lazy-lookup-then-alias pattern as the cases above, keyed to
                // "AIAuraLCDMain".
                case "B551":
                    strMainName = "AIAuraLCDMain";
                    if (AIauraLCDMain == null)
                    {
                        AIauraLCDMain = (AIAuraLCDMain)Application.Current.Properties[strMainName];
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
        /// Binds by style number: pid only picks the resolution folders, while style (and mode, for
        /// style 8) picks the main object. Style 1 gives ChioneLCDMain, 2 BoreasLCDMain, 3
        /// AuraLCDMain, 4 AtlasLCDMain, 5 ChioneLCD5Main, 6 ChioneLCD6Main, 7 ChioneLCD4Main and 9
        /// AIAuraLCDMain; style 8 with mode 1 or 2 gives AuraLite2LCDMain or AuraKKLCDMain.
        /// </summary>
        public void GetResourceAndHandle_By_StyleAndID(int style, int mode, string pid)
        {
            string resolution = DeviceResolutionMap.GetResolutionByPid(pid);
            _VideoPath_now = Path.Combine(AppLocalPaths.ResourceFolder, resolution, "video");
            _ImagePath_now = Path.Combine(AppLocalPaths.ResourceFolder, resolution, "image");

            // Default bg when switch theme
            UsrBackPath = System.IO.Path.Combine(_ImagePath_now, "Default_wallpaper01.jpg");
            // Case labels need not be in numeric order; case 9 sits before 4 and is matched the
            // same way.
            switch (style)
            {
                // Each case caches the main object in its field on the first lookup and aliases
                // the video collection and cache only if that lookup found one.
                case 1:
                    // ChioneLCDMain
                    strMainName = "ChioneLCDMain";
                    if (chioneLCDMain == null)
                    {
                        chioneLCDMain = (ChioneLCDMain)Application.Current.Properties[strMainName];
                    }
                    if (chioneLCDMain != null)
                    {
                        _LcdUIVideoCollection_now = chioneLCDMain._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = chioneLCDMain._LcdUIVideoCache;
                    }
                    break;
                case 2:
                    // BoreasLCDMain
                    strMainName = "BoreasLCDMain";
                    if (boreasLCDMain == null)
                    {
                        boreasLCDMain = (BoreasLCDMain)Application.Current.Properties[strMainName];
                    }
                    if (boreasLCDMain != null)
                    {
                        _LcdUIVideoCollection_now = boreasLCDMain._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = boreasLCDMain._LcdUIVideoCache;
                    }
                    break;
                case 3:
                    // AuraLCDMain
                    strMainName = "AuraLCDMain";
                    if (auraLCDMain == null)
                    {
                        auraLCDMain = (AuraLCDMain)Application.Current.Properties[strMainName];
                    }
                    if (auraLCDMain != null)
                    {
                        _LcdUIVideoCollection_now = auraLCDMain._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = auraLCDMain._LcdUIVideoCache;
                    }
                    break;
                case 9:
                    // AIAura
                    strMainName = "AIAuraLCDMain";
                    if (AIauraLCDMain == null)
                    {
                        AIauraLCDMain = (AIAuraLCDMain)Application.Current.Properties[strMainName];
                    }
                    if (AIauraLCDMain != null)
                    {
                        _LcdUIVideoCollection_now = AIauraLCDMain._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = AIauraLCDMain._LcdUIVideoCache;
                    }
                    break;
                // Styles 4 to 8 clear bEnableChatGPT before binding; styles 1, 2, 3 and 9 leave it
                // unchanged.
                case 4:
                    // AtlasLCDMain (B548)
                    bEnableChatGPT = false;
                    strMainName = "AtlasLCDMain";

                    if (atlasLCDMain == null)
                    {
                        atlasLCDMain = (AtlasLCDMain)Application.Current.Properties[strMainName];
                    }
                    if (atlasLCDMain != null)
                    {
                        _LcdUIVideoCollection_now = atlasLCDMain._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = atlasLCDMain._LcdUIVideoCache;
                    }
                    break;
                case 5:
                    // ChioneLCD5Main (B54C)
                    bEnableChatGPT = false;
                    strMainName = "ChioneLCD5Main";
                    if (chioneLCD5Main == null)
                    {
                        chioneLCD5Main = (ChioneLCD5Main)Application.Current.Properties[strMainName];
                    }
                    if (chioneLCD5Main != null)
                    {
                        _LcdUIVideoCollection_now = chioneLCD5Main._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = chioneLCD5Main._LcdUIVideoCache;
                    }
                    break;
                case 6:
                    // ChioneLCD6Main (B54B)
                    bEnableChatGPT = false;
                    strMainName = "ChioneLCD6Main";
                    if (chioneLCD6Main == null)
                    {
                        chioneLCD6Main = (ChioneLCD6Main)Application.Current.Properties[strMainName];
                    }
                    if (chioneLCD6Main != null)
                    {
                        _LcdUIVideoCollection_now = chioneLCD6Main._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = chioneLCD6Main._LcdUIVideoCache;
                    }
                    break;
                case 7:
                    // ChioneLCD4Main (B54F)
                    bEnableChatGPT = false;
                    strMainName = "ChioneLCD4Main";
                    if (chioneLCD4Main == null)
                    {
                        chioneLCD4Main = (ChioneLCD4Main)Application.Current.Properties[strMainName];
                    }
                    if (chioneLCD4Main != null)
                    {
                        _LcdUIVideoCollection_now = chioneLCD4Main._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = chioneLCD4Main._LcdUIVideoCache;
                    }
                    break;
                // Style 8 clears bEnableChatGPT even when the mode binds nothing.
                case 8:
                    bEnableChatGPT = false;
                    // This inner switch reads the mode argument of this method, and not the _Mode
                    // field that the constructor sets.
                    switch(mode)
                    {
                        // Modes 0 and 3, and any mode not listed, bind nothing, so strMainName and
                        // the video sources stay from the previous binding while the wallpaper
                        // path is still reset.
                        case 0:
                            break;
                        case 1:
                            // AuraLite2LCDMain (B54E)
                            strMainName = "AuraLite2LCDMain";
                            if (auraLite2LCDMain == null)
                            {
                                auraLite2LCDMain = (AuraLite2LCDMain)Application.Current.Properties[strMainName];
                            }
                            if (auraLite2LCDMain != null)
                            {
                                _LcdUIVideoCollection_now = auraLite2LCDMain._LcdUIVideoCollection;
                                _LcdUIVideoCache_now = auraLite2LCDMain._LcdUIVideoCache;
                            }
                            break;
                        case 2:
                            // AuraKKLCDMain (B550)
                            strMainName = "AuraKKLCDMain";
                            if (auraKKLCDMain == null)
                            {
                                auraKKLCDMain = (AuraKKLCDMain)Application.Current.Properties[strMainName];
                            }
                            if (auraKKLCDMain != null)
                            {
                                _LcdUIVideoCollection_now = auraKKLCDMain._LcdUIVideoCollection;
                                _LcdUIVideoCache_now = auraKKLCDMain._LcdUIVideoCache;
                            }
                            break;
                        case 3:
                            break;
                    }
                    break;
                // An unknown style still resets the folder paths and the default wallpaper, but
                // keeps the previous main object binding.
                default:
                    break;
            }

        }

        /// <summary>
        /// Sets up the control in a required order: InitializeComponent must run first so that
        /// backgroundMediaViewer exists before the event hookup at the end. With the default empty
        /// PID the PID switch matches nothing, so the video sources stay this control's own empty
        /// instances until a style binding runs.
        /// </summary>
        public DataTheme(SerialMessenger messenger, int Style, int mode = 0, string szPID="")
        {
            InitializeComponent();
            _messenger = messenger;
            _Style = Style;
            _Mode = mode;
            // The PID is stored before binding because the binding call reads it from this field.
            strUSB_pid = szPID;

            // Media lists are bound by PID here. Later callers can rebind them by style through
            // GetResourceAndHandle_By_StyleAndID.
            GetResourceAndHandle_By_PID(strUSB_pid);

            // Fetches the main window from the shared application properties; the cast throws if
            // that entry holds another type.
            this.winmain = (Main)Application.Current.Properties["winmain"];
            // Registers this instance under "DataTheme", replacing any earlier instance stored
            // under that key.
            Application.Current.Properties[nameof(DataTheme)] = this;
            // Subscribing to the singleton's event makes the language manager hold a reference to
            // this control for as long as the handler stays attached.
            LanguageManager.Instance.mChangeLanguage += this.OnLanguageChanged;

            // Handler is attached once here; creating another DataTheme attaches another handler
            // to its own viewer.
            backgroundMediaViewer.MediaOpened += BackgroundMediaViewer_MediaOpened;
        }

    }
}
