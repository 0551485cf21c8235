/*
 * Renders an analog clock face once a second into a transparent bitmap and sends it as an
 * on-screen overlay to an attached LCD device through a serial messenger, while managing the
 * device background image or video and a thumbnail library of both. The constructor resolves
 * resource folders and a shared per-device main object from the USB pid, then sizes the preview.
 * StartTheme loads saved settings, sets up the colour picker, starts the clock timer and builds
 * the thumbnail lists. Each background send is recorded by its queue serial; when the device
 * answers with code 989, the matching record drives PerformActions to refresh the local preview.
 * Colour sliders replace the brushes that the next tick draws with and save them under a per-pid
 * settings path.
 */
using GallaRo;
using GarraDor;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Resources;
using System.Windows.Threading;
using SELLANOR.Class;
using SELLANOR.Common;
using SELLANOR.Themes;
using DalsaVio;

namespace SELLANOR.Page.MainLCDDisplay
{
    public partial class ClockTheme : UserControl
    {
        /// <summary>
        /// Byte cap on video size. PlayBGFile, PlayBGFile0 and the video thumbnail list each
        /// compare a file's length against it, so a clip above it is never sent with SendBGDataBuf
        /// and never gets a tile; for example, a 30,000,000-byte file is skipped.
        /// </summary>
        private static readonly long MaxPlayVideoFileSize = 26214400;
        /// <summary>
        /// Byte cap checked in OpenFile_Back right after the user picks a file and before
        /// ConvertDialog opens; a larger pick shows a message box and stops without copying
        /// anything.
        /// </summary>
        private static readonly long MaxConvertFileSize = 524288000;
        /// <summary>
        /// Pending background sends, one record per SendBGDataBuf call from PlayBGFile or
        /// PlayBGFile0. ProcessLCDPlayCallback removes the confirmed record and every record sent
        /// before it, so the list only holds sends the device has not yet answered.
        /// </summary>
        private List<MyLCDPlayData> MyLCDPlayDataList = new List<MyLCDPlayData>();

        /// <summary>
        /// Both start at 480 until SetLCDSize overwrites them with the device size from
        /// DeviceResolutionMap. The clock bitmap, every background resize and every OSD resize use
        /// them, so they must stay at full device resolution even when the preview is drawn
        /// smaller.
        /// </summary>
        public int nLCDDisplayWidth = 480;
        public int nLCDDisplayHeight = 480;
        /// <summary>
        /// Style number given at construction. It selects the clock geometry in ClockTimer_Tick and
        /// which per-device main object PlayBGFile, Image_Click and SetOpen_Brightness_Rotation
        /// use, so it must name the same device as the pid passed alongside it.
        /// </summary>
        private int _Style;
        private int _Mode;
        /// <summary>
        /// Width added at the base of the clock hands, passed through to DrawClockHands.
        /// LoadSettings replaces this initial 20 with the saved value, or 0 when nothing is saved.
        /// </summary>
        private int nBaseExtension = 20;
        /// <summary>
        /// Pack URI of a transparent image used to blank backgroundImage before a video plays. The
        /// constructor rebuilds it from nProcessWidth, so this initial value only survives until
        /// then.
        /// </summary>
        private string clearImagePath = "pack://application:,,,/Img/LCDDisplay/OSD_Clear272.png";

        /// <summary>
        /// Created lazily by LoadSettings. ChangeBackground_Click, OpenFile_Back,
        /// Button_Click_Apply and Ch_Slider_Color3_ValueChanged all dereference it, so StartTheme
        /// has to have run before any of them.
        /// </summary>
        private GACommonRegSettingsManager settingsManager;
        private bool isDragging = false;
        private System.Windows.Point anchorPoint;

        private int myTextX = 0; // 文字的X座標
        private int myTextY = 0; // 文字的Y座標
        /// <summary>
        /// lCurrentQueueSN holds the serial returned by the most recent Send*DataBuf call.
        /// lProcessQueueSN holds the serial the device last reported through
        /// Messenger_DataReceived, and that is the key ProcessLCDPlayCallback looks up.
        /// </summary>
        private long lCurrentQueueSN = 0;
        private long lProcessQueueSN = 0;
        /// <summary>
        /// Numeral style loaded from settings and clamped to 0..2. IntToBool turns it into the flag
        /// DrawNumbers receives, so 1 and 2 produce the same call here and only 0 differs.
        /// </summary>
        private int nUseRoman;
        private DalsaVio.SerialMessenger _messenger;
        /// <summary>
        /// Per-device main objects, each fetched by name from Application.Current.Properties the
        /// first time a pid, style or indicator branch needs it and reused afterwards. Each one
        /// stays null until its branch runs, so only the object matching this control's pid and
        /// style can be relied on.
        /// </summary>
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
        private bool bEnableChatGPT;
        /// <summary>
        /// Real panel size, processing size and frame rate filled in by the constructor from
        /// DeviceResolutionMap. nProcessWidth is also built into the names of the black-background
        /// and clear-overlay pack images.
        /// </summary>
        private double nRealLCDWidth = 0;
        private double nRealLCDHeight = 0;
        private double nProcessWidth = 0;
        private double nProcessHeight = 0;
        private double nFPS = 0;
        /// <summary>
        /// Two separate idle switches. When nEnableERP is above 0, the hands get their alternate
        /// drawing flag after 60 idle ticks. When nERP is above 0 and the idle count passes 62,
        /// ticks stop drawing except when the wall-clock second is 0, so an idle face is updated
        /// once a minute.
        /// </summary>
        private int nEnableERP = 0;
        private string strClockBGImageFile;
        /// <summary>
        /// Base numeral size. LoadSettings keeps it within 8..24 and uses 24 otherwise;
        /// ClockTimer_Tick scales it per style and divides it by the monitor scale before every
        /// draw.
        /// </summary>
        private float nClockNumberFontSize = 28f;
        /// <summary>
        /// Loaded colours and the GDI+ brushes built from them. The slider code replaces the
        /// brushes directly without touching these Color fields, so after an edit the fields still
        /// hold the values read at start-up.
        /// </summary>
        private System.Drawing.Color ColorHourHand;
        private System.Drawing.Color ColorMinuteHand;
        private System.Drawing.Color ColorSecondHand;
        private System.Drawing.Color ColorClockNumber;
        private System.Drawing.Color ColorHourMarker;
        private System.Drawing.Color ColorMinuteMarker;
        private SolidBrush BrushHourHand;
        private SolidBrush BrushMinuteHand;
        private SolidBrush BrushSecondHand;
        private SolidBrush BrushClockNumber;
        private SolidBrush BrushHourMarker;
        private SolidBrush BrushMinuteMarker;
        /// <summary>
        /// Centre-dot brush. It always takes the numeral colour, both in LoadSettings and when the
        /// numeral colour is edited.
        /// </summary>
        private SolidBrush BrushClockCircle;
        /// <summary>
        /// Background fit mode: 0 scales the whole image onto a black fill, any other value resizes
        /// and crops to fill the panel. The default is 1 when nothing is saved.
        /// </summary>
        private int nCropMethod = 1;
        /// <summary>
        /// DPI factor written by Get_MonitorScale, 1.0 when the main window has no presentation
        /// source. ClockTimer_Tick divides the numeral size by it, so 1.5 turns a 21-point result
        /// into 14.
        /// </summary>
        private double scale = 1;
        private int nERP = 0;
        /// <summary>
        /// Ticks since the last mouse move or click, reset by StartClock and the mouse handlers. It
        /// only grows while nEnableERP is above 0, and both idle switches compare against it.
        /// </summary>
        private long lERPCount = 0;
        private string strUSB_pid = "";
        private string _VideoPath_now = string.Empty;
        private string _ImagePath_now = string.Empty;
        private string strMainName = "";
        private string strImageVideoFolder;
        /// <summary>
        /// Created by StartClock and set back to null by StopClock, so a restart after a stop
        /// always builds a fresh timer.
        /// </summary>
        private DispatcherTimer clockTimer;
        /// <summary>
        /// True while a clock frame is being built and sent. Overlapping ticks return early while
        /// it is set; the end of the tick and StopClock both clear it.
        /// </summary>
        private bool bBusyProcess;
        /// <summary>
        /// Overlay files that OSDTimer_Tick cycles through. While it is null or empty, each OSD
        /// tick sends the rendered canvas through PlayEmptyFile instead.
        /// </summary>
        private string[] filesOSD;
        /// <summary>
        /// Created by StartOSD using the interval selected at that moment, and set back to null
        /// when stopped, so an interval change only applies to the next start.
        /// </summary>
        private DispatcherTimer osdTimer;
        private bool bDeviceConnected;
        private bool bIsOSDTimer;
        private bool bIsBGTimer;
        /// <summary>
        /// Exactly one of these six selects which clock part the RGB sliders edit. DefaultState and
        /// ChangeClockColorSetting set them; when all six are false, Ch_Slider_Color3_ValueChanged
        /// returns without changing or saving anything.
        /// </summary>
        private bool setHourHandColorBtn;
        private bool setIndexesColorBtn;
        private bool setsMinuteHandColorBtn;
        private bool setsHourMarkerColorBtn;
        private bool setsSecondHandColorBtn;
        private bool setsMinuteMarkerColorBtn;
        /// <summary>
        /// 1 when the last clicked tile was an image, 2 when it was a video. SetTileLockState uses
        /// it to decide which delete handler to unhook from a tile it locks.
        /// </summary>
        private int BkInt;
        /// <summary>
        /// Tile of the background currently applied. AddBackgroundTile sets it for the file
        /// matching strClockBGImageFile, and Button_Click_Apply moves it to the newly chosen tile.
        /// </summary>
        private RadioButton radioButtonOd;
        private double InforColorH;
        /// <summary>
        /// Starting at -1 makes the first OSD tick land on index 0.
        /// </summary>
        private int currentFileIndex = -1;
        private int currentFileBGIndex = -1;
        /// <summary>
        /// Seconds between OSD ticks, kept in step with the combo box by
        /// OSDIntervalTimeComboBox_SelectionChanged.
        /// </summary>
        private int myOSDIntervalTime = 1;
        private int myBGIntervalTime = 5;
        private bool isMouseActive = true;
        /// <summary>
        /// Filter for the OpenFile_Back picker; the dialog matches the pattern list after the bar,
        /// not the text before it.
        /// </summary>
        private string DialogOpenFile_Image = "Image/Video Files(*.PNG;*.JPG;*.JPEG;*.GIF;*.MP4)|*.PNG;*.JPG;*.JPEG;*.GIF;*.MP4;*.MOV;*.AVI";
        /// <summary>
        /// Starting folder for the OpenFile_Back picker, read from the Explorer Shell Folders value
        /// when the control is built. OpenFile_Back replaces it whenever it is given a non-empty
        /// folder.
        /// </summary>
        private string MyPictures = Registry.GetValue("HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Shell Folders", "My Pictures", string.Empty).ToString();
        /// <summary>
        /// FindPage_Img and FindPage_Mp4 skip rebuilding while these hold any entries; the delete
        /// handlers reset them to empty so the following rebuild runs.
        /// </summary>
        private string[] imageFiles = new string[0];
        private string[] mp4Files = new string[0];
        /// <summary>
        /// Starts as a detached button with a null Tag, so pressing Apply before any tile is
        /// clicked stops at the Tag check in Button_Click_Apply.
        /// </summary>
        private RadioButton radioButtonNw = new RadioButton();
        /// <summary>
        /// RGB components last set through SetLcdColor, starting at white. They are cast to bytes
        /// from slider doubles, so 200.7 is stored as 200.
        /// </summary>
        private byte InforColorR = 255;
        private byte InforColorG = 255;
        private byte InforColorB = 255;

        /// <summary>
        /// Start as this control's own empty collections. GetResourceAndHandle_By_* replace the
        /// video pair with the device main object's instances, so loaded video thumbnails are
        /// shared with it and survive this control; the image pair stays local.
        /// </summary>
        public Dictionary<string, VideoData> _LcdUIVideoCache_now = new Dictionary<string, VideoData>();
        public System.Collections.ObjectModel.ObservableCollection<VideoData> _LcdUIVideoCollection_now = new System.Collections.ObjectModel.ObservableCollection<VideoData>();
        public Dictionary<string, ImageData> _LcdUIImageCache_now = new Dictionary<string, ImageData>();
        public System.Collections.ObjectModel.ObservableCollection<ImageData> _LcdUIImageCollection_now = new System.Collections.ObjectModel.ObservableCollection<ImageData>();

        /// <summary>
        /// Points the resource paths at the pid's resolution folder and binds the video cache and
        /// collection of the matching device main object. A pid with no case only updates the
        /// paths. A main object missing from the application properties leaves the previous
        /// collections in place.
        /// </summary>
        public void GetResourceAndHandle_By_PID(string pid)
        {           
            // The resolution string becomes a folder name, so the video and image paths end up as
            // ResourceFolder\<resolution>\video and ResourceFolder\<resolution>\image.
            string szResolution = DeviceResolutionMap.GetResolutionByPid(pid);
            _VideoPath_now = System.IO.Path.Combine(GallaRo.AppLocalPaths.ResourceFolder, szResolution, "video");
            _ImagePath_now = System.IO.Path.Combine(GallaRo.AppLocalPaths.ResourceFolder, szResolution, "image");

            // Each case records a name used only in log lines, fetches its main object once and
            // reuses it, then shares that object's collections by reference rather than copying
            // them.
            switch (pid)
            {
                case "B53D":
                    strMainName = "ChioneLCDMain";
                    // Indexing the properties with a missing key yields null, so the field stays
                    // null and the following block is skipped.
                    if (chioneLCDMain == null)
                    {
                        chioneLCDMain = (ChioneLCDMain)Application.Current.Properties["ChioneLCDMain"];
                    }
                    if (chioneLCDMain != null)
                    {
                        // Both references now point at the main object's instances, so entries
                        // added by this control's thumbnail loaders appear in that object's cache
                        // too.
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
        /// Same mapping keyed by style. For style 8, mode picks the device: 1 and 2 each select
        /// one, and any other mode leaves the collections unchanged.
        /// </summary>
        public void GetResourceAndHandle_By_StyleAndID(int style, int mode, string pid)
        {
            // Paths are still derived from the pid, not the style, so a mismatched style and pid
            // would pair one device's resource folders with another device's caches.
            string szResolution = DeviceResolutionMap.GetResolutionByPid(pid);
            _VideoPath_now = System.IO.Path.Combine(GallaRo.AppLocalPaths.ResourceFolder, szResolution, "video");
            _ImagePath_now = System.IO.Path.Combine(GallaRo.AppLocalPaths.ResourceFolder, szResolution, "image");

            // Style numbers 1 to 9 follow the comments on each case; style 8 is the only one that
            // also depends on mode.
            switch (style)
            {
                case 1: // DDR4_ChioneLCDMain,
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
                case 2: // DDR5B53B_BoreasLCDMain,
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
                case 3: // DDR4B547_AuraLCDMain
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
                case 9: // DDR4B551_AIAuraLCDMain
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
                case 4: // DDR5B548_AtlasLCDMain,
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
                case 5: // DDR5B54C_ChioneLCD5Main,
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
                case 6: // DDR5B54B_ChioneLCD6Main,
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
                case 7: // DDR5B54F_ChioneLCD4Main,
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
                case 8:
                    bEnableChatGPT = false;
                    // DDR5B54E_AuraLite2LCDMain or DDR5B550_AuraKKLCDMain,
                    switch (mode)
                    {
                        case 1: // DDR5B54E_AuraLite2LCDMain,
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
                        case 2: // DDR5B550_AuraKKLCDMain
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
            }
        }

        /// <summary>
        /// GetResourceAndHandle_By_PID must run before anything that reads _ImagePath_now or
        /// _VideoPath_now. The size fields must be set before SetLCDSize and before the pack URIs,
        /// because those names embed nProcessWidth.
        /// </summary>
        public ClockTheme(DalsaVio.SerialMessenger messenger ,int Style, int mode = 0, string szPID = "")
        {
            // Must come first: named elements such as backgroundMediaViewer, backgroundImage and
            // resizableGrid are only created by InitializeComponent.
            InitializeComponent();
            _messenger = messenger;
            _Style = Style;
            _Mode = mode;

            strUSB_pid = szPID;
            // Runs before the size lookup so _ImagePath_now and _VideoPath_now exist before
            // LoadSettings builds the default wallpaper path from them.
            GetResourceAndHandle_By_PID(strUSB_pid);
            // Logs the natural size and path of each video the preview opens.
            backgroundMediaViewer.MediaOpened += BackgroundMediaViewer_MediaOpened;

            (int nLCDWidth, int nLCDHeight, int nLCDProcessWidth, int nLCDProcessHeight, int nLCDFPS) = DeviceResolutionMap.GetLCDUIResourceByPid(strUSB_pid);
            // The tuple's integers are kept as doubles for the preview layout; SetLCDSize converts
            // the real size back to integers for rendering.
            double width = (double)nLCDWidth;
            double height = (double)nLCDHeight;
            double processWidth = (double)nLCDProcessWidth;
            double processHeight = (double)nLCDProcessHeight;
            double fps = (double)nLCDFPS;

            nRealLCDWidth = width;
            nRealLCDHeight = height;
            nProcessWidth = processWidth;
            nProcessHeight = processHeight;
            nFPS = fps;
            // After this, nLCDDisplayWidth and nLCDDisplayHeight hold the device size that every
            // clock frame and background resize uses.
            this.SetLCDSize(nRealLCDWidth, nRealLCDHeight);
            // With a processing width of 480 this loads BG_Black480.png, and the next line names
            // OSD_Clear480.png.
            this.backgroundImage.Source = new BitmapImage(new Uri($"pack://application:,,,/Img/LCDDisplay/BG_Black{ nProcessWidth }.png"));
            this.clearImagePath = $"pack://application:,,,/Img/LCDDisplay/OSD_Clear{ nProcessWidth }.png";
            // Fills the interval list before the first OSD start so myOSDIntervalTime and the
            // combo box agree.
            this.LoadOSDIntervalTimeIntoComboBox();
            SetupContextMenu();
        }

        /// <summary>
        /// Stops the clock timer and the preview video; an OSD rotation started with StartOSD keeps
        /// its own timer running.
        /// </summary>
        public void StopTheme()
        {
            this.StopClock();
            this.backgroundMediaViewer.Stop();
        }

        /// <summary>
        /// A null messenger keeps the previous one. The order matters: Get_MonitorScale sets the
        /// scale field before StartClock's immediate first tick uses it, LoadSettings builds the
        /// brushes DefaultState reads, and BackgroundInit runs last because AddBackgroundTile
        /// compares each file with strClockBGImageFile as set by LoadSettings.
        /// </summary>
        public void StartTheme(DalsaVio.SerialMessenger messenger)
        {
            if (messenger != null)
            {
                this._messenger = messenger;
            }

            // Called for its side effect on the scale field; the returned copy is not used here.
            double monitorScale = this.Get_MonitorScale();
            this.LoadSettings();
            this.DefaultState();
            this.StartClock();
            this.BackgroundInit();
        }


        /// <summary>
        /// True only when all four components lie in 0..255 inclusive; for example (255, 0, 0, 256)
        /// fails and the caller falls back to its default colour.
        /// </summary>
        private bool CheckColorValue(int red, int green, int blue, int alpha)
        {
            if ((red < 0) || (red > 255))
            {
                return false;
            }
            if ((green < 0) || (green > 255))
            {
                return false;
            }
            if ((blue < 0) || (blue > 255))
            {
                return false;
            }
            if ((alpha < 0) || (alpha > 255))
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Reads every saved clock setting, substituting a default for each missing or out-of-range
        /// value, and then tries to send the saved background to the device.
        /// </summary>
        private void LoadSettings()
        {
            if (settingsManager == null)
            {
                // Settings are scoped per device pid, so two devices keep separate colours and
                // backgrounds.
                settingsManager = new GACommonRegSettingsManager("Software\\" + OEMManager.Current.APP_NAME + "\\" + strUSB_pid + "_LCD_Display\\ClockTheme");
            }

            if (settingsManager != null)
            {
                this.strImageVideoFolder = settingsManager.GetStringValue("ImageVideoFolder");
                nEnableERP = settingsManager.GetDWordValue("EnableERP") ?? 0;
                this.strClockBGImageFile = settingsManager.GetStringValue("ClockBGImageFile");
                // File.Exists returns false for null, empty or missing paths, so any of these
                // falls back to the bundled default wallpaper in the image folder and
                // strClockBGImageFile is never null afterwards.
                if (!File.Exists(this.strClockBGImageFile))
                {
                    this.strClockBGImageFile = System.IO.Path.Combine(this._ImagePath_now, "Default_wallpaper02.jpg");
                }
                nUseRoman = settingsManager.GetDWordValue("RomanNumber") ?? 0;
                // Out-of-range values such as 3 or -1 fall back to 0.
                if ((nUseRoman < 0) || (nUseRoman > 2))
                {
                    nUseRoman = 0;
                }
                this.nERP = settingsManager.GetDWordValue("ERP") ?? 0;
                nBaseExtension = settingsManager.GetDWordValue("BaseExtension") ?? 0;
                // The saved integer is stored as a float. The range check below turns anything
                // outside 8..24, such as 30 or 6, into 24.
                nClockNumberFontSize = settingsManager.GetDWordValue("FontSize") ?? 24;
                if ((this.nClockNumberFontSize < 8) || (this.nClockNumberFontSize > 24))
                {
                    this.nClockNumberFontSize = 24;
                }
                nCropMethod = settingsManager.GetDWordValue("CropMethod") ?? 1;

                // Each colour is read as a tuple and validated; an invalid tuple uses the fallback
                // below it, and the brush is rebuilt in either case.
                var (red, green, blue, alpha) = settingsManager.GetColorValue("Color_HourHand");
                if (CheckColorValue(red, green, blue, alpha))
                {
                    ColorHourHand = System.Drawing.Color.FromArgb(alpha, red, green, blue);
                }
                else
                {
                    ColorHourHand = System.Drawing.Color.FromArgb(255, 255, 255, 255);
                }
                BrushHourHand = new SolidBrush(ColorHourHand);

                (red, green, blue, alpha) = settingsManager.GetColorValue("Color_MinuteHand");
                if (CheckColorValue(red, green, blue, alpha))
                {
                    ColorMinuteHand = System.Drawing.Color.FromArgb(alpha, red, green, blue);
                }
                else
                {
                    ColorMinuteHand = System.Drawing.Color.FromArgb(255, 255, 255, 255);
                }
                BrushMinuteHand = new SolidBrush(ColorMinuteHand);

                (red, green, blue, alpha) = settingsManager.GetColorValue("Color_SecondHand");
                if (CheckColorValue(red, green, blue, alpha))
                {
                    ColorSecondHand = System.Drawing.Color.FromArgb(alpha, red, green, blue);
                }
                else
                {
                    ColorSecondHand = System.Drawing.Color.FromArgb(255, 254, 254, 254);
                }
                BrushSecondHand = new SolidBrush(ColorSecondHand);

                (red, green, blue, alpha) = settingsManager.GetColorValue("Color_ClockNumber");
                if (CheckColorValue(red, green, blue, alpha))
                {
                    ColorClockNumber = System.Drawing.Color.FromArgb(alpha, red, green, blue);
                }
                else
                {
                    ColorClockNumber = System.Drawing.Color.FromArgb(255, 255, 255, 255);
                }
                BrushClockNumber = new SolidBrush(ColorClockNumber);
                // The centre dot deliberately reuses the numeral colour rather than having its own
                // setting.
                BrushClockCircle = new SolidBrush(ColorClockNumber);

                (red, green, blue, alpha) = settingsManager.GetColorValue("Color_HourMarker");
                if (CheckColorValue(red, green, blue, alpha))
                {
                    ColorHourMarker = System.Drawing.Color.FromArgb(alpha, red, green, blue);
                }
                else
                {
                    ColorHourMarker = System.Drawing.Color.FromArgb(255, 255, 215, 0);
                }
                BrushHourMarker = new SolidBrush(ColorHourMarker);


                (red, green, blue, alpha) = settingsManager.GetColorValue("Color_MinuteMarker");
                if (CheckColorValue(red, green, blue, alpha))
                {
                    ColorMinuteMarker = System.Drawing.Color.FromArgb(alpha, red, green, blue);
                }
                else
                {
                    ColorMinuteMarker = System.Drawing.Color.FromArgb(255, 255, 255, 255);
                }
                BrushMinuteMarker = new SolidBrush(ColorMinuteMarker);
            }

            // PlayBGFile also returns false when the messenger is null or not connected, so that
            // case too clears the saved background here, and the next start then uses the default
            // wallpaper.
            if (this.strClockBGImageFile != null)
            {
                if (!this.PlayBGFile(this.strClockBGImageFile, nLCDDisplayWidth, nLCDDisplayHeight))
                {
                    this.strClockBGImageFile = "";
                    this.settingsManager.SetStringValue("ClockBGImageFile", this.strClockBGImageFile);
                    this.ClockBGFileText.Text = this.strClockBGImageFile;
                }
                else
                {
                    this.ClockBGFileText.Text = this.strClockBGImageFile;
                }
            }
        }
        /// <summary>
        /// Stores the device size as integers and sizes the five preview layers. A 1480-wide panel
        /// is shown as 480×234 and a 2240-wide one as 480×230. Only the preview shrinks;
        /// nLCDDisplayWidth and nLCDDisplayHeight keep the full size, so frames sent to the device
        /// are still rendered at full resolution.
        /// </summary>
        private void SetLCDSize(double width, double height)
        {
            nLCDDisplayWidth = (int)width;
            nLCDDisplayHeight = (int)height;
            if (width == 1480)
            {
                int newWidth = 480;
                int newHeight = 234;
                // 調整自定義 Grid 的大小
                this.resizableGrid.Width = newWidth;
                this.resizableGrid.Height = newHeight;
                this.backgroundMediaViewer.Width = newWidth;
                this.backgroundMediaViewer.Height = newHeight;
                this.backgroundImage.Width = newWidth;
                this.backgroundImage.Height = newHeight;
                this.canvas.Width = newWidth;
                this.canvas.Height = newHeight;
                this.overlayImage.Width = newWidth;
                this.overlayImage.Height = newHeight;
            }
            else if (width == 2240)
            {
                int newWidth = 480;
                int newHeight = 230;
                // 調整自定義 Grid 的大小
                this.resizableGrid.Width = newWidth;
                this.resizableGrid.Height = newHeight;
                this.backgroundMediaViewer.Width = newWidth;
                this.backgroundMediaViewer.Height = newHeight;
                this.backgroundImage.Width = newWidth;
                this.backgroundImage.Height = newHeight;
                this.canvas.Width = newWidth;
                this.canvas.Height = newHeight;
                this.overlayImage.Width = newWidth;
                this.overlayImage.Height = newHeight;
            }
            else if (width == 2240)
            {
                int newWidth = 480;
                int newHeight = 216;
                // 調整自定義 Grid 的大小
                this.resizableGrid.Width = newWidth;
                this.resizableGrid.Height = newHeight;
                this.backgroundMediaViewer.Width = newWidth;
                this.backgroundMediaViewer.Height = newHeight;
                this.backgroundImage.Width = newWidth;
                this.backgroundImage.Height = newHeight;
                this.canvas.Width = newWidth;
                this.canvas.Height = newHeight;
                this.overlayImage.Width = newWidth;
                this.overlayImage.Height = newHeight;
            }
            else
            {
                // Any other width shows the preview at the device's own size, for example 480×480.
                this.resizableGrid.Width = width;
                this.resizableGrid.Height = height;
                this.backgroundMediaViewer.Width = width;
                this.backgroundMediaViewer.Height = height;
                this.backgroundImage.Width = width;
                this.backgroundImage.Height = height;
                this.canvas.Width = width;
                this.canvas.Height = height;
                this.overlayImage.Width = width;
                this.overlayImage.Height = height;
            }
        }
        /// <summary>
        /// The list order must match the index switch in OSDIntervalTimeComboBox_SelectionChanged;
        /// adding a value here requires a matching case there.
        /// </summary>
        private void LoadOSDIntervalTimeIntoComboBox()
        {
            List<int> list = new List<int>
            {
                1,
                2,
                3,
                4,
                5,
                6,
                7,
                8,
                9,
                10,
                15,
                20,
                30,
                60
            };
            OSDIntervalTimeComboBox.ItemsSource = list;
            // Selects by value, so the item 1 at index 0 is selected.
            this.OSDIntervalTimeComboBox.SelectedItem = 1;
        }
        /// <summary>
        /// Capturing the mouse on a left press keeps move and release events coming to the text
        /// block even when the pointer leaves it.
        /// </summary>
        private void TextOverlay_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var textBlock = sender as TextBlock;
            if (textBlock != null && e.LeftButton == MouseButtonState.Pressed)
            {
                isDragging = true;
                anchorPoint = e.GetPosition(textBlock);
                textBlock.CaptureMouse();
            }
        }

        /// <summary>
        /// Marshals every report onto the UI thread with BeginInvoke before touching controls.
        /// Codes 1000 and 2000 only carry brightness and rotation text and leave the tracked serial
        /// unchanged. Any other code first records its serial, which code 989 then passes to
        /// ProcessLCDPlayCallback.
        /// </summary>
        public void Messenger_DataReceived(int returncode, Int64 lQueueSN, String ReceivedMessage)
        {
            Dispatcher.BeginInvoke(new System.Action(() =>
            {
                // 检查返回代码和队列序列号
                if (returncode != 1000 && returncode != 2000)
                {
                    this.lProcessQueueSN = lQueueSN;
                }

                // 根据返回代码进行处理
                switch (returncode)
                {
                    case 989:
                        // Confirms the background send with the recorded serial and updates the
                        // preview, then passes 4, the same value the send paths use once a send
                        // finishes or fails.
                        this.ProcessLCDPlayCallback(this.lProcessQueueSN);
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
                    default:
                        break;
                }
            }));

        }
        /// <summary>
        /// Resets the idle count and sets a one-second interval. It then draws one frame
        /// immediately so the device does not wait a full second for the first overlay.
        /// </summary>
        public void StartClock()
        {
            this.lERPCount = 0;
            if (this.clockTimer == null)
            {
                this.clockTimer = new DispatcherTimer();
            }
            this.clockTimer.Interval = TimeSpan.FromSeconds(1.0);
            this.clockTimer.Tick += this.ClockTimer_Tick;
            this.clockTimer.Start();
            this.ClockTimer_Tick(this, EventArgs.Empty);
        }

        /// <summary>
        /// Nulling the timer makes the next StartClock create a new one. Clearing the busy flag
        /// lets the first tick after a restart draw even if a frame was still in progress.
        /// </summary>
        private void StopClock()
        {
            if (this.clockTimer != null)
            {
                this.clockTimer.Stop();
                this.clockTimer = null;
                GallaRo.Log.Info(OEMManager.Current.APP_NAME + ": StopClock");
            }
            this.bBusyProcess = false;
        }

        /// <summary>
        /// Win32 call used by both scaling helpers to read logical pixels per inch from a device
        /// context.
        /// </summary>
        [DllImport("gdi32.dll")]
        static extern int GetDeviceCaps(IntPtr hdc, int nIndex);

        public static bool IntToBool(int value)
        {
            // 在C#中，0视为false，其他任何非0整数值视为true
            return value != 0;
        }
        /// <summary>
        /// GetScreenScalingFactor reads the desktop device context, so the screen passed in only
        /// labels each printed line.
        /// </summary>
        public static void PrintAllScreenScalingFactors()
        {
            foreach (var screen in System.Windows.Forms.Screen.AllScreens)
            {
                float factor = GetScreenScalingFactor(screen);
                Console.WriteLine($"Screen: {screen.DeviceName}, Scaling Factor: {factor}");
            }
        }
        /// <summary>
        /// Reads the horizontal DPI factor from the main window's composition target, for example
        /// 1.5 at 144 DPI. If the window has no presentation source yet, the factor is 1.0.
        /// </summary>
        private double Get_MonitorScale()
        {
            PresentationSource presentationSource = PresentationSource.FromVisual(System.Windows.Application.Current.MainWindow);
            if (presentationSource != null && presentationSource.CompositionTarget != null)
            {
                System.Windows.Media.Matrix dpiScale = presentationSource.CompositionTarget.TransformToDevice;
                return scale = dpiScale.M11; // 缩放比例（DPI 缩放）
            }

            return scale = 1.0; // 如果无法获取 DPI，则默认缩放比例为 1.0
        }
        /// <summary>
        /// Divides the logical vertical DPI by 96, so 120 DPI gives 1.25. The device context must
        /// be released before the Graphics object is disposed.
        /// </summary>
        public static float GetScreenScalingFactor0()
        {
            using (var graphics = System.Drawing.Graphics.FromHwnd(IntPtr.Zero))
            {
                IntPtr desktop = graphics.GetHdc();
                int logicalScreenHeight = GetDeviceCaps(desktop, LOGPIXELSY);
                int physicalScreenHeight = System.Windows.Forms.Screen.PrimaryScreen.Bounds.Height;
                float scalingFactor = logicalScreenHeight / 96f;
                graphics.ReleaseHdc(desktop);
                graphics.Dispose();
                return scalingFactor;
            }
        }
        /// <summary>
        /// Same calculation on the horizontal DPI index; the screen parameter does not affect the
        /// result.
        /// </summary>
        public static float GetScreenScalingFactor(System.Windows.Forms.Screen screen)
        {

            using (System.Drawing.Graphics graphics = System.Drawing.Graphics.FromHwnd(IntPtr.Zero))
            {
                IntPtr desktop = graphics.GetHdc();
                int logicalScreenHeight = GetDeviceCaps(desktop, LOGPIXELSX);
                graphics.ReleaseHdc(desktop);

                return logicalScreenHeight / 96f;
            }
        }
        /// <summary>
        /// Standard GetDeviceCaps index values for logical pixels per inch horizontally and
        /// vertically.
        /// </summary>
        private const int LOGPIXELSX = 88;
        private const int LOGPIXELSY = 90;

        /// <summary>
        /// Builds one clock frame and sends it as an overlay. The early returns are checked in
        /// order: no messenger, a frame already in progress, the once-a-minute idle mode, and a
        /// messenger queue holding two or more items, so overlays never pile up behind a large
        /// background transfer.
        /// </summary>
        private void ClockTimer_Tick(object sender, EventArgs e)
        {
            if (_messenger == null)
            {
                return;
            }
            if (this.bBusyProcess)
            {
                return;
            }
            if (this.nERP > 0)
            {
                // With idle mode on, after 63 idle ticks only the tick at second 0 continues;
                // every other tick returns here and marks the mouse inactive.
                if ((System.DateTime.Now.Second != 0) && (this.lERPCount > 62L))
                {
                    this.isMouseActive = false;
                    return;
                }
            }
            if (this._messenger.GetQueueCount() >= 2)
            {
                return;
            }
            // Set before drawing so a re-entrant tick returns early; every path that reaches the
            // send, and StopClock, clears it again.
            this.bBusyProcess = true;

            // The bitmap is cleared to transparent so only the clock parts cover the device
            // background.
            using (System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(this.nLCDDisplayWidth, this.nLCDDisplayHeight))
            using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(bmp))
            {
                g.Clear(System.Drawing.Color.Transparent);
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

                int nBodyWidth = 180;
                int nBodyHeight = 220;

                int nHourHandLengthProportion = 120; // PercentHourLength
                int nMinuteHandLengthProportion = 140; // PercentMinuteLength
                int nSecondHandLengthProportion = 160; // PercentSecondLength
                int nClockCircleLength = 10; // CircleDiameter
                // A local copy lets style 2 halve it for this frame only; with a saved value of 20
                // each frame draws with 10 and the field stays 20.
                int nBaseExtension = this.nBaseExtension;

                // Styles 2, 4 and 5/6 scale the face down or up from the default body of 180×220.
                // For a saved size of 24 at scale 1.0, the base numeral size is 24/96×84 = 21: the
                // default gives 21, style 2 gives 10, style 4 gives 31 and styles 5 and 6 give 52
                // after truncation.
                if (this._Style == 2)
                {
                    nBodyWidth = 100;
                    nBodyHeight = 125;

                    nHourHandLengthProportion = 75;
                    nMinuteHandLengthProportion = 85;
                    nSecondHandLengthProportion = 95;
                    nClockCircleLength = 5;

                    nBaseExtension /= 2;
                    float clockNumberFontSize = (float)(this.nClockNumberFontSize / 2f / 96.0 * 84.0 / scale);
                    GACommonClockRenderer.DrawNumbers(g, nBodyWidth, this.BrushClockNumber, (int)clockNumberFontSize, this.nLCDDisplayWidth, this.nLCDDisplayHeight, IntToBool(this.nUseRoman));
                }
                else if (this._Style == 4)
                {
                    nBodyWidth = 270;
                    nBodyHeight = 330;

                    nHourHandLengthProportion = 180;
                    nMinuteHandLengthProportion = 210;
                    nSecondHandLengthProportion = 240;
                    nClockCircleLength = 15;

                    float clockNumberFontSize = (float)(this.nClockNumberFontSize / 96.0 * 84.0 / scale) * 1.5f;
                    GACommonClockRenderer.DrawNumbers(g, nBodyWidth, this.BrushClockNumber, (int)clockNumberFontSize, this.nLCDDisplayWidth, this.nLCDDisplayHeight, IntToBool(this.nUseRoman));
                }
                else if (this._Style == 5)
                {
                    nBodyWidth = 360;
                    nBodyHeight = 440;

                    nHourHandLengthProportion = 240;
                    nMinuteHandLengthProportion = 280;
                    nSecondHandLengthProportion = 320;
                    nClockCircleLength = 20;

                    float clockNumberFontSize = (float)(this.nClockNumberFontSize / 96.0 * 84.0 / scale) * 2.5f;
                    // Styles 5 and 6 pass two thirds of the panel width as the drawing width, so a
                    // 960-wide panel is laid out within 640.
                    GACommonClockRenderer.DrawNumbers(g, nBodyWidth, this.BrushClockNumber, (int)clockNumberFontSize, this.nLCDDisplayWidth*2/3, this.nLCDDisplayHeight, IntToBool(this.nUseRoman));
                }
                else if (this._Style == 6)
                {
                    nBodyWidth = 360;
                    nBodyHeight = 440;

                    nHourHandLengthProportion = 240;
                    nMinuteHandLengthProportion = 280;
                    nSecondHandLengthProportion = 320;
                    nClockCircleLength = 20;

                    float clockNumberFontSize = (float)(this.nClockNumberFontSize / 96.0 * 84.0 / scale) * 2.5f;
                    GACommonClockRenderer.DrawNumbers(g, nBodyWidth, this.BrushClockNumber, (int)clockNumberFontSize, this.nLCDDisplayWidth * 2 / 3, this.nLCDDisplayHeight, IntToBool(this.nUseRoman));
                }
                else
                {
                    float clockNumberFontSize = (float)(this.nClockNumberFontSize / 96.0 * 84.0 / scale);
                    GACommonClockRenderer.DrawNumbers(g, nBodyWidth, this.BrushClockNumber, (int)clockNumberFontSize, this.nLCDDisplayWidth, this.nLCDDisplayHeight, IntToBool(this.nUseRoman));
                }

                // Every later draw uses the same width choice as the numerals, so ticks, hands and
                // centre dot share one layout for styles 5 and 6.
                if (this._Style == 5)
                {
                    GACommonClockRenderer.DrawClockTicks(g, nBodyHeight, this.BrushHourMarker, this.BrushMinuteMarker, this.nLCDDisplayWidth * 2 / 3, this.nLCDDisplayHeight);
                }
                else if (this._Style == 6)
                {
                    GACommonClockRenderer.DrawClockTicks(g, nBodyHeight, this.BrushHourMarker, this.BrushMinuteMarker, this.nLCDDisplayWidth * 2 / 3, this.nLCDDisplayHeight);
                }
                else
                {
                    GACommonClockRenderer.DrawClockTicks(g, nBodyHeight, this.BrushHourMarker, this.BrushMinuteMarker, this.nLCDDisplayWidth, this.nLCDDisplayHeight);
                }

                // The hands get drawing flag 1 once more than 60 idle ticks have passed. The count
                // is raised after drawing, so the 62nd tick after a reset is the first with flag
                // 1.
                if (this.nEnableERP > 0)
                {
                    if (this.lERPCount > 60)
                    {
                        if (this._Style == 5)
                        {
                            GACommonClockRenderer.DrawClockHands(g, nHourHandLengthProportion, this.BrushHourHand, nMinuteHandLengthProportion, this.BrushMinuteHand, nSecondHandLengthProportion, this.BrushSecondHand, this.nLCDDisplayWidth * 2 / 3, this.nLCDDisplayHeight, nBaseExtension, 1);
                        }
                        else if (this._Style == 6)
                        {
                            GACommonClockRenderer.DrawClockHands(g, nHourHandLengthProportion, this.BrushHourHand, nMinuteHandLengthProportion, this.BrushMinuteHand, nSecondHandLengthProportion, this.BrushSecondHand, this.nLCDDisplayWidth * 2 / 3, this.nLCDDisplayHeight, nBaseExtension, 1);
                        }
                        else
                        {
                            GACommonClockRenderer.DrawClockHands(g, nHourHandLengthProportion, this.BrushHourHand, nMinuteHandLengthProportion, this.BrushMinuteHand, nSecondHandLengthProportion, this.BrushSecondHand, this.nLCDDisplayWidth, this.nLCDDisplayHeight, nBaseExtension, 1);
                        }
                    }
                    else
                    {
                        if (this._Style == 5)
                        {
                            GACommonClockRenderer.DrawClockHands(g, nHourHandLengthProportion, this.BrushHourHand, nMinuteHandLengthProportion, this.BrushMinuteHand, nSecondHandLengthProportion, this.BrushSecondHand, this.nLCDDisplayWidth * 2 / 3, this.nLCDDisplayHeight, nBaseExtension, 0);
                        }
                        else if (this._Style == 6)
                        {
                            GACommonClockRenderer.DrawClockHands(g, nHourHandLengthProportion, this.BrushHourHand, nMinuteHandLengthProportion, this.BrushMinuteHand, nSecondHandLengthProportion, this.BrushSecondHand, this.nLCDDisplayWidth * 2 / 3, this.nLCDDisplayHeight, nBaseExtension, 0);
                        }
                        else
                        {
                            GACommonClockRenderer.DrawClockHands(g, nHourHandLengthProportion, this.BrushHourHand, nMinuteHandLengthProportion, this.BrushMinuteHand, nSecondHandLengthProportion, this.BrushSecondHand, this.nLCDDisplayWidth, this.nLCDDisplayHeight, nBaseExtension, 0);
                        }
                    }
                    this.lERPCount += 1L;
                }
                else
                {
                    if (this._Style == 5)
                    {
                        GACommonClockRenderer.DrawClockHands(g, nHourHandLengthProportion, this.BrushHourHand, nMinuteHandLengthProportion, this.BrushMinuteHand, nSecondHandLengthProportion, this.BrushSecondHand, this.nLCDDisplayWidth * 2 / 3, this.nLCDDisplayHeight, nBaseExtension, 0);
                    }
                    else if (this._Style == 6)
                    {
                        GACommonClockRenderer.DrawClockHands(g, nHourHandLengthProportion, this.BrushHourHand, nMinuteHandLengthProportion, this.BrushMinuteHand, nSecondHandLengthProportion, this.BrushSecondHand, this.nLCDDisplayWidth * 2 / 3, this.nLCDDisplayHeight, nBaseExtension, 0);
                    }
                    else
                    {
                        GACommonClockRenderer.DrawClockHands(g, nHourHandLengthProportion, this.BrushHourHand, nMinuteHandLengthProportion, this.BrushMinuteHand, nSecondHandLengthProportion, this.BrushSecondHand, this.nLCDDisplayWidth, this.nLCDDisplayHeight, nBaseExtension, 0);
                    }
                }
                if (this._Style == 5)
                {
                    GACommonClockRenderer.DrawCenterCircle(g, nClockCircleLength, this.BrushClockCircle, this.nLCDDisplayWidth * 2 / 3, this.nLCDDisplayHeight);
                }
                else if (this._Style == 6)
                {
                    GACommonClockRenderer.DrawCenterCircle(g, nClockCircleLength, this.BrushClockCircle, this.nLCDDisplayWidth * 2 / 3, this.nLCDDisplayHeight);
                }
                else
                {
                    GACommonClockRenderer.DrawCenterCircle(g, nClockCircleLength, this.BrushClockCircle, this.nLCDDisplayWidth, this.nLCDDisplayHeight);
                }

                // The frame is encoded as PNG. If the messenger is gone or reports no status, the
                // clock stops until StartClock is called again.
                using (MemoryStream stream = new MemoryStream())
                {
                    bmp.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                    if (this._messenger == null || !this._messenger.Status())
                    {
                        this.StopClock();
                    }
                    else
                    {
                        byte[] overlayImageBuffer = stream.ToArray();
                        try
                        {
                            // Records the serial of this overlay send and mirrors the same PNG in
                            // the preview. A failed send is swallowed and the busy flag is still
                            // cleared below, so the next tick tries again.
                            lCurrentQueueSN = this._messenger.SendOSDDataBuf(overlayImageBuffer);
                            this.overlayImage.Source = GACommonMedia.GetImageFromByteArray(overlayImageBuffer);
                            this.bBusyProcess = false;
                        }
                        catch (Exception)
                        {
                        }
                        this.bBusyProcess = false;
                    }
                }
            }
        }

        /// <summary>
        /// Lets the user pick any background-type file and routes it by extension: .osd goes to the
        /// overlay path, .zip goes to a firmware update after a bundled update picture is shown,
        /// and anything else goes through PlayBGFile with the setting saved or cleared. Nothing
        /// happens while the device is disconnected.
        /// </summary>
        private void ChangeBackground_Click(object sender, RoutedEventArgs e)
        {
            if (this._messenger == null || !this._messenger.Status())
            {
                return;
            }
            base.Dispatcher.Invoke(new System.Action(() =>
            {
                var openFileDialog = new OpenFileDialog
                {
                    Filter = "Media files (*.png;*.jpeg;*.jpg;*.bmp;*.mp4)|*.png;*.jpeg;*.jpg;*.bmp;*.gif;*.osd;*.mp4;*.zip|All files (*.*)|*.*"
                };
                // The last folder used is remembered separately from the background file itself;
                // c:\ is used when none has been saved.
                string strFile0 = this.settingsManager.GetStringValue("ClockBGFolder");
                if (string.IsNullOrEmpty(strFile0))
                {
                    strFile0 = "c:\\";
                }

                openFileDialog.InitialDirectory = strFile0; // 設置默認打開的文件夾
                openFileDialog.Title = "Open background file(image/video)"; // 設置對話框標題

                if (openFileDialog.ShowDialog().GetValueOrDefault())
                {
                    string fileExtension = System.IO.Path.GetExtension(openFileDialog.FileName).ToLower();
                    System.Uri uri = new System.Uri(openFileDialog.FileName);
                    // The field holds the chosen path from here on, including for .osd and .zip
                    // picks, although only the other branches save it to settings.
                    this.strClockBGImageFile = openFileDialog.FileName;
                    strFile0 = System.IO.Path.GetDirectoryName(openFileDialog.FileName);
                    this.settingsManager.SetStringValue("ClockBGFolder", strFile0);
                    if (fileExtension == ".osd")
                    {
                        this.PlayOSDFile(this.strClockBGImageFile, nLCDDisplayWidth, nLCDDisplayHeight);
                        return;
                    }

                    if (fileExtension == ".zip")
                    {
                        this.PlayBGResource("pack://application:,,,/Update.jpg", nLCDDisplayWidth, nLCDDisplayHeight);
                        this.UpdateFirmwareFile(this.strClockBGImageFile);
                        return;
                    }
                    else
                    {
                        // Video and image picks share the same outcome: a failed send saves an
                        // empty path and blanks the label, a successful one saves the path.
                        if (fileExtension == ".mp4")
                        {
                            if (!this.PlayBGFile(this.strClockBGImageFile, nLCDDisplayWidth, nLCDDisplayHeight))
                            {
                                this.strClockBGImageFile = "";
                                this.settingsManager.SetStringValue("ClockBGImageFile", this.strClockBGImageFile);
                            }
                            else
                            {
                                this.settingsManager.SetStringValue("ClockBGImageFile", this.strClockBGImageFile);
                            }
                            this.ClockBGFileText.Text = this.strClockBGImageFile;

                            return;
                        }

                        if (!this.PlayBGFile(this.strClockBGImageFile, nLCDDisplayWidth, nLCDDisplayHeight))
                        {
                            this.strClockBGImageFile = "";
                            this.settingsManager.SetStringValue("ClockBGImageFile", this.strClockBGImageFile);
                        }
                        else
                        {
                            this.settingsManager.SetStringValue("ClockBGImageFile", this.strClockBGImageFile);
                        }
                        this.ClockBGFileText.Text = this.strClockBGImageFile;
                    }
                }
            }));
        }
        /// <summary>
        /// Sends whatever the canvas currently renders as the overlay. The size shown is in KiB
        /// rounded up, so 1,500 bytes shows as 2.
        /// </summary>
        private void PlayEmptyFile()
        {
            if (this._messenger == null || !this._messenger.Status())
            {
                return;
            }

            byte[] bData = GACommonMedia.SaveCanvasAsPngBuffer(this.canvas);
            try
            {
                double len = Math.Ceiling((double)bData.Length / 1024);
                System.Console.WriteLine(len);
                this.PacketText.Text = $"{len}";
                lCurrentQueueSN = this._messenger.SendOSDDataBuf(bData);
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Sends a background packed in the application resources rather than a file on disk. The
        /// extension is read from the URI text, so a pack URI ending in .jpg takes the image path.
        /// Sends from here are not recorded in MyLCDPlayDataList, so no device confirmation later
        /// updates the preview.
        /// </summary>
        private void PlayBGResource(string filePath, int newWidth, int newHeight)
        {
            if (this._messenger == null || !this._messenger.Status())
            {
                return;
            }

            try
            {
                string fileExtension = System.IO.Path.GetExtension(filePath).ToLower();
                if (fileExtension == ".jpg" || fileExtension == ".jpeg" || fileExtension == ".png" || fileExtension == ".bmp")
                {
                    byte[] bgCacheImageBuffer = GACommonMedia.ResizeResourceImage(new System.Uri(filePath, UriKind.Absolute), newWidth, newHeight, false);
                    if (bgCacheImageBuffer != null)
                    {
                        lCurrentQueueSN = this._messenger.SendBGDataBuf(bgCacheImageBuffer, false);
                        this.backgroundImage.Source = GACommonMedia.GetImageFromByteArray(bgCacheImageBuffer);
                    }
                }
                else if (fileExtension == ".mp4")
                {
                    // 使用资源URI
                    StreamResourceInfo resourceStreamInfo = Application.GetResourceStream(new System.Uri(filePath, UriKind.Absolute));
                    if (resourceStreamInfo != null)
                    {
                        // 在这里处理视频资源流
                        using (Stream resourceStream = resourceStreamInfo.Stream)
                        {
                            // The whole video resource is read into one buffer and sent with the
                            // video flag set.
                            byte[] videoData = new byte[resourceStream.Length];
                            resourceStream.Read(videoData, 0, videoData.Length);
                            lCurrentQueueSN = this._messenger.SendBGDataBuf(videoData, true);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Restarts the theme after a resume, marshalling onto the UI thread first because
        /// StopTheme and StartTheme touch controls and timers.
        /// </summary>
        public void ReturnFromAPM_RESUMEAUTOMATIC(DalsaVio.SerialMessenger messenger)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(new System.Action(() => { this.ReturnFromAPM_RESUMEAUTOMATIC(messenger); }));
                return;
            }

            this.StopTheme();
            this.StartTheme(messenger);
        }
        /// <summary>
        /// Queues a background file for the device and returns true once it is sent. It returns
        /// false for a missing file, a disconnected messenger, an unsupported extension, a failed
        /// resize, an oversized or too-high-resolution video, or any exception. Images update the
        /// preview immediately; videos leave the preview to PerformActions once the device confirms
        /// the send.
        /// </summary>
        private bool PlayBGFile(string filePath, int newWidth, int newHeight)
        {
            if (!System.IO.File.Exists(filePath))
            {
                return false;
            }

            if (this._messenger != null && this._messenger.Status())
            {
                // The overlay state is switched off before the background is sent.
                this._messenger.SendOSDState(false);
                try
                {
                    string fileExtension = System.IO.Path.GetExtension(filePath).ToLower();
                    if (fileExtension == ".jpg" || fileExtension == ".jpeg" || fileExtension == ".png" || fileExtension == ".bmp")
                    {
                        byte[] bgCacheImageBuffer = null;
                        // A CropMethod of 0 scales the image to fit on a black fill, and any
                        // other value crops it to fill, as in PlayBGFile0 and PerformActions.
                        if (this.nCropMethod == 0)
                        {
                            bgCacheImageBuffer = GACommonMedia.ResizeImage(filePath, newWidth, newHeight, false, System.Drawing.Color.Black);
                        }
                        else
                        {
                            bgCacheImageBuffer = GACommonMedia.ResizeAndCropImage(filePath, newWidth, newHeight, false, System.Drawing.Color.Black);
                        }
                        if (bgCacheImageBuffer != null)
                        {
                            double len = Math.Ceiling((double)bgCacheImageBuffer.Length / 1024);
                            System.Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: Img TotalSendCount = {len}");
                            this.PacketText.Text = $"{len}";
                            // 3 is passed before each send and 4 when a send path ends early or
                            // finishes.
                            this.SetOpen_Brightness_Rotation(3);
                            lCurrentQueueSN = this._messenger.SendBGDataBuf(bgCacheImageBuffer, false);
                            // The serial is recorded so the device's code 989 reply can be matched
                            // back to this file.
                            AddMyLCDPlayData(lCurrentQueueSN, filePath);
                            this.backgroundMediaViewer.Stop();
                            // Stops any preview video and points the media element at the clear
                            // image so it no longer covers the new picture.
                            this.backgroundMediaViewer.Source = new Uri($"pack://application:,,,/Img/LCDDisplay/OSD_Clear{ nProcessWidth }.png");
                            overlayImage.Source = backgroundImage.Source = GACommonMedia.GetImageFromByteArray(bgCacheImageBuffer);
                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    }
                    else if (fileExtension == ".mp4")
                    {
                        // The cache is looked up by full file path in the main object for the
                        // current style; styles other than 2, 3, 4, 5, 6 and 9 use the first
                        // Chione object.
                        VideoData cachedData = null;
                        string fileKey = filePath;
                        if (_Style == 2)
                        {
                            if (boreasLCDMain._LcdUIVideoCache != null)
                            {
                                boreasLCDMain._LcdUIVideoCache.TryGetValue(fileKey, out cachedData);
                            }
                        }
                        else if (_Style == 3)
                        {
                            if (auraLCDMain._LcdUIVideoCache != null)
                            {
                                auraLCDMain._LcdUIVideoCache.TryGetValue(fileKey, out cachedData);
                            }
                        }
                        else if (_Style == 9)
                        {
                            if (AIauraLCDMain._LcdUIVideoCache != null)
                            {
                                AIauraLCDMain._LcdUIVideoCache.TryGetValue(fileKey, out cachedData);
                            }
                        }
                        else if (_Style == 4)
                        {
                            if (atlasLCDMain._LcdUIVideoCache != null)
                            {
                                atlasLCDMain._LcdUIVideoCache.TryGetValue(fileKey, out cachedData);
                            }
                        }
                        else if (_Style == 5)
                        {
                            if (chioneLCD5Main._LcdUIVideoCache != null)
                            {
                                chioneLCD5Main._LcdUIVideoCache.TryGetValue(fileKey, out cachedData);
                            }
                        }
                        else if (_Style == 6)
                        {
                            if (chioneLCD6Main._LcdUIVideoCache != null)
                            {
                                chioneLCD6Main._LcdUIVideoCache.TryGetValue(fileKey, out cachedData);
                            }
                        }
                        else
                        {
                            if (chioneLCDMain._LcdUIVideoCache != null)
                            {
                                chioneLCDMain._LcdUIVideoCache.TryGetValue(fileKey, out cachedData);
                            }
                        }
                        // A cached size above zero saves a disk query; otherwise the length comes
                        // from the file itself, so an entry with FileSize 0 still gets checked.
                        long itemFileSize = cachedData != null && cachedData.FileSize > 0
                            ? cachedData.FileSize
                            : new FileInfo(filePath).Length;

                        if (itemFileSize > MaxPlayVideoFileSize)
                        {
                            Console.WriteLine($"{OEMManager.Current.APP_NAME}: PlayBGFile skip large video (>20MB): {filePath} ({itemFileSize / 1024 / 1024} MB)");
                            SetOpen_Brightness_Rotation(4);
                            return false;
                        }
                        // LoadVideosFile sets this flag when the video exceeds 1921×1081, so a
                        // clip already found too large is refused without being read.
                        if (cachedData != null && cachedData.IsResolutionTooLarge)
                        {
                            Console.WriteLine($"{OEMManager.Current.APP_NAME}: PlayBGFile skip high-resolution video: {filePath} ({cachedData.Dimensions.Item1}x{cachedData.Dimensions.Item2})");
                            SetOpen_Brightness_Rotation(4);
                            return false;
                        }
                        try
                        {
                            using FileStream fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read);
                            // The whole file is read into memory and sent as one buffer with the
                            // video flag set.
                            long fileLength = fileStream.Length;
                            byte[] fileData = new byte[fileLength];
                            fileStream.Read(fileData, 0, fileData.Length);
                            double len = Math.Ceiling((double)fileLength / 1024);
                            System.Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: MP4 TotalSendCount = {len}");
                            this.PacketText.Text = $"{len}";
                            this.SetOpen_Brightness_Rotation(3);
                            lCurrentQueueSN = this._messenger.SendBGDataBuf(fileData, true);
                            AddMyLCDPlayData(lCurrentQueueSN, filePath);
                            return true;
                        }
                        catch (IOException ex)
                        {
                            // 处理 IO 异常
                            SetOpen_Brightness_Rotation(4);
                            Console.WriteLine("An IO exception has been thrown!");
                            Console.WriteLine(ex.ToString());
                            return false;
                        }
                    }
                }
                catch (Exception)
                {
                    return false;
                }
            }
            return false;
        }
        /// <summary>
        /// Variant of PlayBGFile: it blanks the preview before sending, uses the crop call without
        /// a fill colour, checks video size only from disk, and never updates the preview picture
        /// itself, leaving that to PerformActions after the device confirms.
        /// </summary>
        private bool PlayBGFile0(string filePath, int newWidth, int newHeight)
        {
            if (!System.IO.File.Exists(filePath))
            {
                return false;
            }

            if (this._messenger != null && this._messenger.Status())
            {
                try
                {
                    string rImagePath = this.clearImagePath;
                    this.backgroundImage.Source = new BitmapImage(new Uri(rImagePath, UriKind.RelativeOrAbsolute)); 
                    this.backgroundMediaViewer.Stop();
                    this.backgroundMediaViewer.Source = null;
                    string fileExtension = System.IO.Path.GetExtension(filePath).ToLower();
                    if (fileExtension == ".jpg" || fileExtension == ".jpeg" || fileExtension == ".png" || fileExtension == ".bmp")
                    {
                        byte[] bgCacheImageBuffer = null;
                        if (this.nCropMethod == 0)
                        {
                            bgCacheImageBuffer = GACommonMedia.ResizeImage(filePath, newWidth, newHeight, false, System.Drawing.Color.Black);
                        }
                        else
                        {
                            bgCacheImageBuffer = GACommonMedia.ResizeAndCropImage(filePath, newWidth, newHeight, false);
                        }
                        if (bgCacheImageBuffer != null)
                        {
                            double len = Math.Ceiling((double)bgCacheImageBuffer.Length / 1024);
                            System.Console.WriteLine(len);
                            this.PacketText.Text = $"{len}";
                            this.SetOpen_Brightness_Rotation(3);
                            lCurrentQueueSN = this._messenger.SendBGDataBuf(bgCacheImageBuffer, false);
                            AddMyLCDPlayData(lCurrentQueueSN, filePath);

                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    }
                    else if (fileExtension == ".mp4")
                    {
                        try
                        {
                            long fileSize = new FileInfo(filePath).Length;
                            if (fileSize > MaxPlayVideoFileSize)
                            {
                                Console.WriteLine($"{OEMManager.Current.APP_NAME}: Skip large video (>20MB): {filePath} ({fileSize / 1024 / 1024} MB)");
                                return false;
                            }

                            using FileStream fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read);
                            long fileLength = fileStream.Length;
                            byte[] fileData = new byte[fileLength];
                            fileStream.Read(fileData, 0, fileData.Length);
                            double len = Math.Ceiling((double)fileLength / 1024);
                            System.Console.WriteLine(len);
                            this.PacketText.Text = $"{len}";
                            this.SetOpen_Brightness_Rotation(3);
                            lCurrentQueueSN = this._messenger.SendBGDataBuf(fileData, true);
                            AddMyLCDPlayData(lCurrentQueueSN, filePath);

                            return true;
                        }
                        catch (IOException ex)
                        {
                            // 处理 IO 异常
                            Console.WriteLine("An IO exception has been thrown!");
                            Console.WriteLine(ex.ToString());
                            return false;
                        }
                    }
                }
                catch (Exception)
                {
                    return false;
                }
            }
            return false;
        }
        /// <summary>
        /// Hands the firmware archive path to the messenger only while it is connected.
        /// </summary>
        private void UpdateFirmwareFile(string file)
        {
            if (this._messenger != null && this._messenger.Status())
            {
                this._messenger.SendFirmwareByFile(file);
            }
        }
        /// <summary>
        /// Resizes the file to the device size into the overlay image, then captures the whole
        /// canvas and sends that as the overlay. What reaches the device is therefore what the
        /// canvas renders, not the resized buffer itself.
        /// </summary>
        private void PlayOSDFile(string file, int newWidth, int newHeight)
        {
            string fileExtension = System.IO.Path.GetExtension(file).ToLower();
            if (fileExtension == ".jpg" || fileExtension == ".jpeg" || fileExtension == ".png" || fileExtension == ".bmp" || fileExtension == ".mp4" || fileExtension == ".avi")
            {
            }

            if (this._messenger != null && this._messenger.Status())
            {
                byte[] overlayImageBuffer = GACommonMedia.ResizeImage(file, newWidth, newHeight, true, System.Drawing.Color.Black);
                if (overlayImageBuffer != null)
                {
                    overlayImage.Source = GACommonMedia.GetImageFromByteArray(overlayImageBuffer);
                    byte[] bData = GACommonMedia.SaveCanvasAsPngBuffer(canvas);
                    try
                    {
                        double len = Math.Ceiling((double)bData.Length / 1024);
                        System.Console.WriteLine(len);
                        PacketText.Text = $"{len}";
                        lCurrentQueueSN = this._messenger.SendOSDDataBuf(bData);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }
        /// <summary>
        /// Loops the preview video by rewinding and reassigning the source when playback ends;
        /// PerformActions hooks this up.
        /// </summary>
        private void backgroundMediaElement_MediaEnded(object sender, RoutedEventArgs e)
        {
            this.backgroundMediaViewer.Position = TimeSpan.Zero;
            this.backgroundMediaViewer.Source = new Uri(this.strClockBGImageFile, UriKind.RelativeOrAbsolute);
            this.backgroundMediaViewer.Play();
        }
        private void btnPlay_Click(object sender, RoutedEventArgs e)
        {
            this.StartOSD();
        }
        /// <summary>
        /// Maps the selected index back to seconds in the same order as the list; the default of 10
        /// only applies to an index beyond 13.
        /// </summary>
        private void OSDIntervalTimeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.OSDIntervalTimeComboBox.SelectedIndex != -1)
            {
                switch (this.OSDIntervalTimeComboBox.SelectedIndex)
                {
                    case 0:
                        this.myOSDIntervalTime = 1;
                        break;
                    case 1:
                        this.myOSDIntervalTime = 2;
                        break;
                    case 2:
                        this.myOSDIntervalTime = 3;
                        break;
                    case 3:
                        this.myOSDIntervalTime = 4;
                        break;
                    case 4:
                        this.myOSDIntervalTime = 5;
                        break;
                    case 5:
                        this.myOSDIntervalTime = 6;
                        break;
                    case 6:
                        this.myOSDIntervalTime = 7;
                        break;
                    case 7:
                        this.myOSDIntervalTime = 8;
                        break;
                    case 8:
                        this.myOSDIntervalTime = 9;
                        break;
                    case 9:
                        this.myOSDIntervalTime = 10;
                        break;
                    case 10:
                        this.myOSDIntervalTime = 15;
                        break;
                    case 11:
                        this.myOSDIntervalTime = 20;
                        break;
                    case 12:
                        this.myOSDIntervalTime = 30;
                        break;
                    case 13:
                        this.myOSDIntervalTime = 60;
                        break;
                    default:
                        this.myOSDIntervalTime = 10;
                        break;
                }
            }
        }
        /// <summary>
        /// Toggles the OSD rotation. Starting locks the interval box and labels the button Stop;
        /// stopping unlocks it and discards the timer, so the next start reads the interval again.
        /// </summary>
        private void StartOSD()
        {
            if (this.osdTimer == null)
            {
                this.osdTimer = new DispatcherTimer();
                this.osdTimer.Interval = TimeSpan.FromSeconds(this.myOSDIntervalTime);
                this.osdTimer.Tick += OSDTimer_Tick;

            }
            if (!this.osdTimer.IsEnabled)
            {
                this.osdTimer.Start();
                this.btnOSDPlay.Content = "Stop";
                this.OSDIntervalTimeComboBox.IsEnabled = false;
                this.bIsOSDTimer = true;
                return;
            }
            this.osdTimer.Stop();
            this.btnOSDPlay.Content = "Start";
            OSDIntervalTimeComboBox.IsEnabled = true;
            this.osdTimer = null;
            this.bIsOSDTimer = false;
        }
        /// <summary>
        /// Cycles through the overlay files with a wrap-around index; with three files the index
        /// runs 0, 1, 2, 0. If a file fails, the rendered canvas is sent instead.
        /// </summary>
        private void OSDTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                if (filesOSD != null && filesOSD.Length > 0)
                {
                    currentFileIndex = (currentFileIndex + 1) % filesOSD.Length;
                    string nextFile = filesOSD[currentFileIndex];
                    PlayOSDFile(nextFile, nLCDDisplayWidth, nLCDDisplayHeight);
                }
                else
                {
                    PlayEmptyFile();
                }
            }
            catch (System.Exception)
            {
                PlayEmptyFile();
            }
        }

        /// <summary>
        /// Puts the colour editor in hour-hand mode: only the first part button is highlighted and
        /// the sliders show the hour-hand components. It reads BrushHourHand, so LoadSettings must
        /// have run first.
        /// </summary>
        private void DefaultState()
        {
            this.setHourHandColorBtn = true;
            if (this.setHourHandColorBtn)
            {
                this.setIndexesColorBtn = false;
                this.setsMinuteHandColorBtn = false;
                this.setsHourMarkerColorBtn = false;
                this.setsSecondHandColorBtn = false;
                this.setsMinuteMarkerColorBtn = false;

                System.Windows.Media.Color displayColor1 = System.Windows.Media.Color.FromArgb(255, 42, 42, 42);
                Component1.Background = new SolidColorBrush(displayColor1);
                System.Windows.Media.Color displayColor = System.Windows.Media.Color.FromArgb(255, 0, 0, 0);
                Component2.Background = new SolidColorBrush(displayColor);
                Component3.Background = new SolidColorBrush(displayColor);
                Component4.Background = new SolidColorBrush(displayColor);
                Component5.Background = new SolidColorBrush(displayColor);
                Component6.Background = new SolidColorBrush(displayColor);

                System.Drawing.Color HourHandColor = BrushHourHand.Color;
                this.SliderInfor_R.Value = HourHandColor.R;
                this.SliderInfor_G.Value = HourHandColor.G;
                this.SliderInfor_B.Value = HourHandColor.B;

            }
        }
        /// <summary>
        /// The button Tag picks the part to edit: 1 hour hand, 2 numerals, 3 minute hand, 4 hour
        /// marker, 5 second hand, 6 minute marker. All highlights are reset to black first, then
        /// the chosen button is highlighted. An unknown Tag keeps the previous selection flags and
        /// loads the hour-hand colour into the sliders.
        /// </summary>
        private void ChangeClockColorSetting(object sender, RoutedEventArgs e)
        {
            int index = Convert.ToInt32((sender as System.Windows.Controls.Button).Tag);
            System.Windows.Media.Color colorB1 = System.Windows.Media.Color.FromArgb(255, 42, 42, 42);Component1.Background = new SolidColorBrush(colorB1);
            System.Windows.Media.Color color = System.Windows.Media.Color.FromArgb(255, 0, 0, 0);
            SolidColorBrush myBrush = new SolidColorBrush(color);
            Component1.Background = new SolidColorBrush(color);
            Component2.Background = new SolidColorBrush(color);
            Component3.Background = new SolidColorBrush(color);
            Component4.Background = new SolidColorBrush(color);
            Component5.Background = new SolidColorBrush(color);
            Component6.Background = new SolidColorBrush(color);
            System.Drawing.Color HourHandColor = BrushHourHand.Color;
            switch (index)
            {

                case 1:
                    this.setHourHandColorBtn = true;
                    this.setIndexesColorBtn = false;
                    this.setsMinuteHandColorBtn = false;
                    this.setsHourMarkerColorBtn = false;
                    this.setsSecondHandColorBtn = false;
                    this.setsMinuteMarkerColorBtn = false;
                    Component1.Background = new SolidColorBrush(colorB1);
                    HourHandColor = BrushHourHand.Color;
                    break;

                case 2:
                    this.setHourHandColorBtn = false;
                    this.setIndexesColorBtn = true;
                    this.setsMinuteHandColorBtn = false;
                    this.setsHourMarkerColorBtn = false;
                    this.setsSecondHandColorBtn = false;
                    this.setsMinuteMarkerColorBtn = false;
                    Component2.Background = new SolidColorBrush(colorB1);
                    HourHandColor = BrushClockNumber.Color;
                    break;

                case 3:
                    this.setHourHandColorBtn = false;
                    this.setIndexesColorBtn = false;
                    this.setsMinuteHandColorBtn = true;
                    this.setsHourMarkerColorBtn = false;
                    this.setsSecondHandColorBtn = false;
                    this.setsMinuteMarkerColorBtn = false;
                    Component3.Background = new SolidColorBrush(colorB1);
                    HourHandColor = BrushMinuteHand.Color;
                    break;

                case 4:
                    this.setHourHandColorBtn = false;
                    this.setIndexesColorBtn = false;
                    this.setsMinuteHandColorBtn = false;
                    this.setsHourMarkerColorBtn = true;
                    this.setsSecondHandColorBtn = false;
                    this.setsMinuteMarkerColorBtn = false;
                    Component4.Background = new SolidColorBrush(colorB1);
                    HourHandColor = BrushHourMarker.Color;
                    break;

                case 5:
                    this.setHourHandColorBtn = false;
                    this.setIndexesColorBtn = false;
                    this.setsMinuteHandColorBtn = false;
                    this.setsHourMarkerColorBtn = false;
                    this.setsSecondHandColorBtn = true;
                    this.setsMinuteMarkerColorBtn = false;
                    Component5.Background = new SolidColorBrush(colorB1);
                    HourHandColor = BrushSecondHand.Color;
                    break;

                case 6:
                    this.setHourHandColorBtn = false;
                    this.setIndexesColorBtn = false;
                    this.setsMinuteHandColorBtn = false;
                    this.setsHourMarkerColorBtn = false;
                    this.setsSecondHandColorBtn = false;
                    this.setsMinuteMarkerColorBtn = true;
                    Component6.Background = new SolidColorBrush(colorB1);
                    HourHandColor = BrushMinuteMarker.Color;
                    break;

            }
            this.SliderInfor_R.Value = HourHandColor.R;
            this.SliderInfor_G.Value = HourHandColor.G;
            this.SliderInfor_B.Value = HourHandColor.B;
        }
        /// <summary>
        /// Forwards the border's Tag value unchanged as the indicator state.
        /// </summary>
        private void Border_MouseDownBrightness_Rotation(object sender, MouseButtonEventArgs e)
        {
            int index = System.Convert.ToInt32((sender as System.Windows.Controls.Border).Tag);

            SetOpen_Brightness_Rotation(index);
        }
        //設定處裡
        public void AddMyLCDPlayData(long processSN, string fileName)
        {
            MyLCDPlayData newData = new MyLCDPlayData
            {
                processSN = processSN,
                fileName = fileName,
                sendTime = DateTimeOffset.Now.ToUnixTimeMilliseconds()
            };

            MyLCDPlayDataList.Add(newData);
            Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: Added: ProcessSN={newData.processSN}, FileName={newData.fileName}, SendTime={newData.sendTime}");
        }
        /// <summary>
        /// Handles the device's confirmation of a background send. It finds the first record with
        /// the given serial; a found processSN of 0 counts as no match and nothing happens.
        /// Otherwise it logs the elapsed time, refreshes the preview, and removes that record plus
        /// all sent before it. With records (SN 5, t=100), (SN 6, t=200), (SN 7, t=300), confirming
        /// 6 removes 5 and 6 and keeps 7.
        /// </summary>
        public void ProcessLCDPlayCallback(long cmdSN)
        {
            // 获取当前时间的毫秒时间戳
            long endTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();

            // 查找具有给定cmdSN的最新的MyLCDPlayData记录
            MyLCDPlayData item = MyLCDPlayDataList.FirstOrDefault(x => x.processSN == cmdSN);
            if (item.processSN != 0)
            {
                // 计算处理时间
                long processingTime = endTime - item.sendTime;
                Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: Elapsed Time for ProcessSN={item.processSN}: {processingTime} milliseconds");
                // 执行其他操作
                PerformActions(item);

                // 移除找到的item项及其之前发送的所有项
                MyLCDPlayDataList.Remove(item); // 移除找到的item项
                List<MyLCDPlayData> itemsToRemove = MyLCDPlayDataList.Where(x => x.sendTime < item.sendTime).ToList();
                foreach (var outdatedItem in itemsToRemove)
                {
                    Console.WriteLine($"{OEMManager.Current.APP_NAME}: Removing outdated data: ProcessSN={outdatedItem.processSN}, FileName={outdatedItem.fileName}, SendTime={outdatedItem.sendTime}");
                }
                MyLCDPlayDataList.RemoveAll(x => x.sendTime < item.sendTime); // 移除发送时间在找到的item之前的项
            }
        }
        /// <summary>
        /// Logs the natural size of each video the preview opens.
        /// </summary>
        private void BackgroundMediaViewer_MediaOpened(object sender, RoutedEventArgs e)
        {
            Console.WriteLine($"{OEMManager.Current.APP_NAME}: PerformActions Width: {backgroundMediaViewer.NaturalVideoWidth}, Height: {backgroundMediaViewer.NaturalVideoHeight} : {backgroundMediaViewer.Source.LocalPath}");
        }
        /// <summary>
        /// Mirrors a confirmed background in the preview. Images are re-rendered at device size
        /// with the current fit mode. Anything else is treated as video: the picture layer is
        /// cleared, the path is remembered, and the video plays in a loop, with the handler removed
        /// before adding so it is attached only once. Finally the first non-null main object,
        /// checked in a fixed order regardless of style, resets its clock position.
        /// </summary>
        private void PerformActions(MyLCDPlayData data)
        {
            string strFilename = data.fileName;
            int nWidth = this.nLCDDisplayWidth;
            int nHeight = this.nLCDDisplayHeight;

            System.Console.WriteLine($"{OEMManager.Current.APP_NAME}: Processing " + data.fileName);

            string fileExtension = System.IO.Path.GetExtension(data.fileName).ToLower();
            if (fileExtension == ".jpg" || fileExtension == ".jpeg" || fileExtension == ".png" || fileExtension == ".bmp")
            {
                byte[] bgCacheImageBuffer = null;
                if (this.nCropMethod == 0)
                {
                    bgCacheImageBuffer = GACommonMedia.ResizeImage(strFilename, nWidth, nHeight, false, System.Drawing.Color.Black);
                }
                else
                {
                    bgCacheImageBuffer = GACommonMedia.ResizeAndCropImage(strFilename, nWidth, nHeight, false);
                }
                this.backgroundImage.Source = GACommonMedia.GetImageFromByteArray(bgCacheImageBuffer);
            }
            else
            {
                Uri playUri = new Uri(strFilename);
                string rImagePath = this.clearImagePath;
                this.backgroundImage.Source = new BitmapImage(new Uri(rImagePath, UriKind.Absolute));
                this.strClockBGImageFile = strFilename;
                this.backgroundMediaViewer.Source = playUri;
                this.backgroundMediaViewer.MediaEnded -= this.backgroundMediaElement_MediaEnded;
                this.backgroundMediaViewer.MediaEnded += this.backgroundMediaElement_MediaEnded;
                this.backgroundMediaViewer.Play();

            }
            if (boreasLCDMain != null)
            {
                boreasLCDMain.ResetClockPosition(255);
            }
            else if (chioneLCDMain != null)
            {
                chioneLCDMain.ResetClockPosition(255);
            }
            else if (auraLCDMain != null)
            {
                auraLCDMain.ResetClockPosition(255);
            }
            else if (AIauraLCDMain != null)
            {
                AIauraLCDMain.ResetClockPosition(255);
            }
            else if (atlasLCDMain != null)
            {
                atlasLCDMain.ResetClockPosition(255);
            }
            else if (chioneLCD5Main != null)
            {
                chioneLCD5Main.ResetClockPosition(255);
            }
            else if (chioneLCD6Main != null)
            {
                chioneLCD6Main.ResetClockPosition(255);
            }
        }
        /// <summary>
        /// Copies all four ARGB channels from a WPF brush into a new GDI+ brush for the clock
        /// renderer.
        /// </summary>
        public static System.Drawing.SolidBrush ConvertSolidColorBrush(System.Windows.Media.SolidColorBrush wpfBrush)
        {
            return new System.Drawing.SolidBrush(
                System.Drawing.Color.FromArgb(
                    wpfBrush.Color.A,
                    wpfBrush.Color.R,
                    wpfBrush.Color.G,
                    wpfBrush.Color.B
                )
            );
        }
        /// <summary>
        /// Applies the current slider values to the selected clock part. Doubles are cast to bytes,
        /// so 127.9 becomes 127. The brush is replaced for the next tick and the colour is saved
        /// with alpha 255. The final else saves the numeral colour, and it is only reached with the
        /// numeral flag set, because the check at the top returns when all flags are false.
        /// </summary>
        private void Ch_Slider_Color3_ValueChanged()
        {
            if (!this.setHourHandColorBtn && !this.setIndexesColorBtn && !this.setsMinuteHandColorBtn && !this.setsHourMarkerColorBtn && !this.setsSecondHandColorBtn && !this.setsMinuteMarkerColorBtn)
            {
                return;
            }
            double numAlpha = 255;
            double numRed = this.SliderInfor_R.Value;
            double numGreen = this.SliderInfor_G.Value;
            double numBlue = this.SliderInfor_B.Value;
            TextBoxInfor_R.Text = ((int)this.SliderInfor_R.Value).ToString();
            TextBoxInfor_G.Text = ((int)this.SliderInfor_G.Value).ToString();
            TextBoxInfor_B.Text = ((int)this.SliderInfor_B.Value).ToString();
            SolidColorBrush myBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb((byte)numRed, (byte)numGreen, (byte)numBlue));
            RectangleInfor_RGB.Fill = myBrush;
            if (this.setHourHandColorBtn)
            {
                this.BrushHourHand = ConvertSolidColorBrush(myBrush);
            }
            else if (this.setsMinuteHandColorBtn)
            {
                this.BrushMinuteHand = ConvertSolidColorBrush(myBrush);
            }
            else if (this.setsSecondHandColorBtn)
            {
                this.BrushSecondHand = ConvertSolidColorBrush(myBrush);
            }
            else if (this.setsHourMarkerColorBtn)
            {
                this.BrushHourMarker = ConvertSolidColorBrush(myBrush);
            }
            else if (this.setsMinuteMarkerColorBtn)
            {
                this.BrushMinuteMarker = ConvertSolidColorBrush(myBrush);
            }
            else if (this.setIndexesColorBtn)
            {
                this.BrushClockNumber = ConvertSolidColorBrush(myBrush);
                this.BrushClockCircle = ConvertSolidColorBrush(myBrush);
            }

            if (this.setHourHandColorBtn)
            {
                this.settingsManager.SetColorValue("Color_HourHand", (int)numRed, (int)numGreen, (int)numBlue, (int)numAlpha);
            }
            else if (this.setsMinuteHandColorBtn)
            {
                this.settingsManager.SetColorValue("Color_MinuteHand", (int)numRed, (int)numGreen, (int)numBlue, (int)numAlpha);
            }
            else if (this.setsSecondHandColorBtn)
            {
                this.settingsManager.SetColorValue("Color_SecondHand", (int)numRed, (int)numGreen, (int)numBlue, (int)numAlpha);
            }
            else if (this.setsHourMarkerColorBtn)
            {
                this.settingsManager.SetColorValue("Color_HourMarker", (int)numRed, (int)numGreen, (int)numBlue, (int)numAlpha);
            }
            else if (this.setsMinuteMarkerColorBtn)
            {
                this.settingsManager.SetColorValue("Color_MinuteMarker", (int)numRed, (int)numGreen, (int)numBlue, (int)numAlpha);
            }
            else
            {
                this.settingsManager.SetColorValue("Color_ClockNumber", (int)numRed, (int)numGreen, (int)numBlue, (int)numAlpha);
            }
        }
        /// <summary>
        /// Forwards any colour slider change to the shared handler.
        /// </summary>
        private void Slider_Color3_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            Ch_Slider_Color3_ValueChanged();
        }

        /// <summary>
        /// Any mouse movement clears the idle count, so both idle modes go back to drawing every
        /// second.
        /// </summary>
        private void UserControl_MouseMove(object sender, MouseEventArgs e)
        {
            this.isMouseActive = true;
            System.Windows.Point mousePosition = e.GetPosition(this);
            this.lERPCount = 0L;
        }

        private void UserControl_MouseDown(object sender, MouseButtonEventArgs e)
        {
            this.isMouseActive = true;
            bool isLeftClick = e.LeftButton == MouseButtonState.Pressed;
            this.lERPCount = 0L;
        }
        /// <summary>
        /// Builds the image tiles first and then the video tiles.
        /// </summary>
        private void BackgroundInit()
        {
            this.FindPage_Img();
            this.FindPage_Mp4();
        }
        /// <summary>
        /// Creates the folder if missing and logs the outcome; failures are logged, not thrown.
        /// </summary>
        public static void EnsureDirectoryExists(string path)
        {
            try
            {
                if (!System.IO.Directory.Exists(path))
                {
                    System.IO.Directory.CreateDirectory(path);
                    System.Console.WriteLine($"{OEMManager.Current.APP_NAME}: 目錄 {path} 建立.");
                }
                else
                {
                    System.Console.WriteLine($"{OEMManager.Current.APP_NAME}: 目錄 {path} 已存在.");
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"{OEMManager.Current.APP_NAME}: 無法建立目錄 {path}. 錯誤: {ex.Message}");
            }
        }
        /// <summary>
        /// Rebuilds the image tiles unless the imageFiles array holds entries. The thumbnail
        /// builder is async void, so the logged time covers only its part before its first await.
        /// </summary>
        public void FindPage_Img()
        {
            if (this.imageFiles.Length > 0)
            {
                return;
            }
            Stopwatch stopwatch = Stopwatch.StartNew();

            StartCreateImageThumbnailList(_ImagePath_now, _LcdUIImageCollection_now, _LcdUIImageCache_now);

            stopwatch.Stop();
            System.Console.WriteLine($"{OEMManager.Current.APP_NAME}: Clock:FindPage_Img() Execution time: {stopwatch.ElapsedMilliseconds} Milliseconds");
        }
        private void VideoThumbnailList()
        {
            this.StartCreateVideoThumbnailList(_VideoPath_now, _LcdUIVideoCollection_now, _LcdUIVideoCache_now);
        }

        /// <summary>
        /// Same gate as FindPage_Img, using mp4Files.
        /// </summary>
        public void FindPage_Mp4()
        {
            if (this.mp4Files.Length > 0)
            {
                return;
            }
            VideoThumbnailList();
        }
        /// <summary>
        /// Clicking a tile's picture loads its video thumbnail if the style's cache has an entry
        /// not yet loaded; otherwise it only logs. Image paths are not in the video cache, so image
        /// tiles always take the log branch.
        /// </summary>
        private void Image_Click(object sender, MouseButtonEventArgs e, string videoPath)
        {
            if (!string.IsNullOrEmpty(videoPath))
            {
                if (_Style == 2)
                {
                    if (boreasLCDMain._LcdUIVideoCache.TryGetValue(videoPath, out VideoData videoCacheItem) && !videoCacheItem.IsDataLoaded)
                    {
                        this.LoadVideosFile(videoPath, videoCacheItem, 100);
                    }
                    else
                    {
                        Console.WriteLine($"{OEMManager.Current.APP_NAME}: Video selected: " + videoPath);
                    }
                }
                else if (_Style == 3)
                {
                    if (auraLCDMain._LcdUIVideoCache.TryGetValue(videoPath, out VideoData videoCacheItem) && !videoCacheItem.IsDataLoaded)
                    {
                        this.LoadVideosFile(videoPath, videoCacheItem, 100);
                    }
                    else
                    {
                        Console.WriteLine($"{OEMManager.Current.APP_NAME}: Video selected: " + videoPath);
                    }
                }
                else if (_Style == 9)
                {
                    if (AIauraLCDMain._LcdUIVideoCache.TryGetValue(videoPath, out VideoData videoCacheItem) && !videoCacheItem.IsDataLoaded)
                    {
                        this.LoadVideosFile(videoPath, videoCacheItem, 100);
                    }
                    else
                    {
                        Console.WriteLine($"{OEMManager.Current.APP_NAME}: Video selected: " + videoPath);
                    }
                }
                else if (_Style == 4)
                {
                    if (atlasLCDMain._LcdUIVideoCache.TryGetValue(videoPath, out VideoData videoCacheItem) && !videoCacheItem.IsDataLoaded)
                    {
                        this.LoadVideosFile(videoPath, videoCacheItem, 100);
                    }
                    else
                    {
                        Console.WriteLine($"{OEMManager.Current.APP_NAME}: Video selected: " + videoPath);
                    }
                }
                else if (_Style == 5)
                {
                    if (chioneLCD5Main._LcdUIVideoCache.TryGetValue(videoPath, out VideoData videoCacheItem) && !videoCacheItem.IsDataLoaded)
                    {
                        this.LoadVideosFile(videoPath, videoCacheItem, 100);
                    }
                    else
                    {
                        Console.WriteLine($"{OEMManager.Current.APP_NAME}: Video selected: " + videoPath);
                    }
                }
                else if (_Style == 6)
                {
                    if (chioneLCD6Main._LcdUIVideoCache.TryGetValue(videoPath, out VideoData videoCacheItem) && !videoCacheItem.IsDataLoaded)
                    {
                        this.LoadVideosFile(videoPath, videoCacheItem, 100);
                    }
                    else
                    {
                        Console.WriteLine($"{OEMManager.Current.APP_NAME}: Video selected: " + videoPath);
                    }
                }
                else
                {
                    if (chioneLCDMain._LcdUIVideoCache.TryGetValue(videoPath, out VideoData videoCacheItem) && !videoCacheItem.IsDataLoaded)
                    {
                        this.LoadVideosFile(videoPath, videoCacheItem, 100);
                    }
                    else
                    {
                        Console.WriteLine($"{OEMManager.Current.APP_NAME}: Video selected: " + videoPath);
                    }
                }
            }
        }
        /// <summary>
        /// Builds one thumbnail tile. i is 1 for images and 2 for videos. Child 0 of the tile grid
        /// is the image and child 1 is the delete button, and SetTileLockState relies on that order. Files named
        /// Default_ get a non-deleting style. The file that is the current background gets the lock
        /// style and becomes radioButtonOd.
        /// </summary>
        private void AddBackgroundTile(System.Windows.Controls.Primitives.UniformGrid u, System.Windows.Controls.Image image, int i, string Pn, bool b = false)
        {
            RadioButton R = new RadioButton();
            R.Style = (Style)FindResource("RadioButton-LCD-LISTImage"); // 使用 FindResource 获取样式
            R.Tag = Pn;

            if (i == 1)
            {
                R.Click += RadioButton_Click_BkImg;
                R.MouseDoubleClick += RadioButton_DoubleClick_BkImg;
            }
            if (i == 2)
            {
                R.Click += RadioButton_Click_BkMp4;
                R.MouseDoubleClick += RadioButton_DoubleClick_BkMp4;
            }

            RadioButton D = new RadioButton();
            if (!System.IO.Path.GetFileName(Pn).StartsWith("Default_"))
            {
                D.Style = (Style)FindResource("RadioButton-LCD-LISTImageDelete"); // 使用 FindResource 获取样式
            }
            else
            {
                D.Style = (Style)FindResource("RadioButton-LCD-LISTImageDeleteNull"); // 使用 FindResource 获取样式
            }
            D.Tag = Pn;
            if (i == 1)
            {
                D.Click += RadioButton_Click_DeleteImg;
            }
            if (i == 2)
            {
                D.Click += RadioButton_Click_DeleteMp4;
            }
            // Compares against strClockBGImageFile, which LoadSettings leaves non-null, trimmed
            // and ignoring case; a match also unhooks both delete handlers so the current
            // background cannot be deleted from its tile.
            if (D.Tag.ToString().Trim().Equals(this.strClockBGImageFile.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                D.Style = (Style)FindResource("RadioButton-LCD-LISTImageLock"); // 使用 FindResource 获取样式
                D.Click -= RadioButton_Click_DeleteImg;
                D.Click -= RadioButton_Click_DeleteMp4;
                this.radioButtonOd = R;
            }
            // The lambda captures this tile's path so a click on the picture reaches Image_Click
            // with it.
            image.MouseLeftButtonUp += (sender, e) => Image_Click(sender, e, Pn);
            image.HorizontalAlignment = HorizontalAlignment.Center;
            image.VerticalAlignment = VerticalAlignment.Center;
            image.Stretch = Stretch.Uniform;
            image.MaxWidth = 80;
            image.MaxHeight = 80;
            Grid g = new Grid();
            g.Width = 88;
            g.Height = 88;
            g.Children.Add(image);
            g.Children.Add(D);
            R.Content = g;
            // New tiles have no tooltip, so the file name is always set here; the thumbnail
            // loaders later replace it with dimensions.
            if (string.IsNullOrEmpty(R.ToolTip?.ToString()))
            {
                R.ToolTip = $"Filename: {System.IO.Path.GetFileName(Pn)}";
            }

            u.Children.Add(R);
        }
        /// <summary>
        /// A single click only remembers the tile and its kind; double-clicking also applies it
        /// through Button_Click_Apply.
        /// </summary>
        private void RadioButton_Click_BkImg(object sender, RoutedEventArgs e)
        {
            this.BkInt = 1;
            this.radioButtonNw = (System.Windows.Controls.RadioButton)sender;
        }
        private void RadioButton_Click_BkMp4(object sender, RoutedEventArgs e)
        {
            this.BkInt = 2;
            this.radioButtonNw = (System.Windows.Controls.RadioButton)sender;
        }
        private void RadioButton_DoubleClick_BkImg(object sender, RoutedEventArgs e)
        {
            this.BkInt = 1;
            this.radioButtonNw = (System.Windows.Controls.RadioButton)sender;
            Button_Click_Apply(null, null);
        }
        private void RadioButton_DoubleClick_BkMp4(object sender, RoutedEventArgs e)
        {
            this.BkInt = 2;
            this.radioButtonNw = (System.Windows.Controls.RadioButton)sender;
            Button_Click_Apply(null, null);
        }

        /// <summary>
        /// Bundled Default_ files are never deleted. Otherwise the gate array and grid are cleared
        /// before the file is deleted and the image list is rebuilt from disk.
        /// </summary>
        public void RadioButton_Click_DeleteImg(object sender, RoutedEventArgs e)
        {
            RadioButton rb = (RadioButton)sender;
            if (rb == null || rb.Tag == null)
            {
                return;
            }

            string filePath = rb.Tag.ToString();
            if (!System.IO.Path.GetFileName(filePath).StartsWith("Default_"))
            {
                this.imageFiles = new string[0];
                UniformGrid_Img.Children.Clear();
                Console.WriteLine($"{OEMManager.Current.APP_NAME}: DeleteImg {filePath}");
                System.IO.File.Delete(filePath);
                this.FindPage_Img();
            }
        }
        /// <summary>
        /// Same flow as RadioButton_Click_DeleteImg for video tiles, rebuilding the video list
        /// afterwards.
        /// </summary>
        public void RadioButton_Click_DeleteMp4(object sender, RoutedEventArgs e)
        {
            var tag = ((System.Windows.Controls.RadioButton)sender).Tag.ToString();
            if (!System.IO.Path.GetFileName(tag).StartsWith("Default_"))
            {
                this.mp4Files = new string[0];
                UniformGrid_Mp4.Children.Clear();
                Console.WriteLine($"{OEMManager.Current.APP_NAME}: DeleteMp4 {tag}");
                System.IO.File.Delete(tag);
                this.FindPage_Mp4();
            }
        }
        /// <summary>
        /// A null or empty remembered folder falls back to the user's Videos folder before the
        /// picker opens.
        /// </summary>
        private void Button_Click_Add(object sender, RoutedEventArgs e)
        {
            if (this.strImageVideoFolder == null)
            {
                this.strImageVideoFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
            }
            else if (string.IsNullOrEmpty(this.strImageVideoFolder))
            {
                this.strImageVideoFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
            }
            if (this.strImageVideoFolder != null)
            {
                this.OpenFile_Back(this.strImageVideoFolder);
            }
            else
            {
                this.OpenFile_Back("");
            }
        }
        private void Dialog_DoneClicked(object sender, EventArgs e)
        {
        }
        /// <summary>
        /// Imports a user file into the device resource folders. The user picks a file, its folder
        /// is saved, and files above MaxConvertFileSize are refused. Supported types go through
        /// ConvertDialog, whose output replaces the pick. Only a resulting .mp4 or still image is
        /// then copied in and listed. Cancelling the conversion stops the import.
        /// </summary>
        private void OpenFile_Back(string s = "")
        {
            void Mp4T()
            {
            }


            if (s.Length > 0)
            {
                MyPictures = s;
            }
            string filePath = string.Empty;

            // Copies the chosen file into the video folder for m == 2 or the image folder
            // otherwise, naming it v or p plus a to-the-second timestamp and keeping the
            // extension. Two imports in the same second overwrite each other because the copy
            // allows overwriting. A tile for the copy is added straight away.
            void Add_Mp4Img(int m)
            {
                string inputFilePath = filePath;
                string outputFilePath = "";

                string destinationDirectory = (m == 2) ? this._VideoPath_now : this._ImagePath_now;
                GACommonMedia.EnsureDirectoryExists(destinationDirectory);
                DateTime localDate = DateTime.Now;
                string fileName = (m == 2 ? "v" : "p") + localDate.ToString("yyyyMMddHHmmss");

                try
                {
                    // 确保目标目录存在
                    if (!Directory.Exists(destinationDirectory))
                    {
                        Directory.CreateDirectory(destinationDirectory);
                    }

                    // 构造完整的目标文件路径
                    string fileName2 = Path.GetFileName(inputFilePath);
                    string fileExtension = Path.GetExtension(inputFilePath);
                    outputFilePath = Path.Combine(destinationDirectory, fileName + fileExtension); // 保留扩展名
                    // 复制源图片到目标路径
                    System.IO.File.Copy(inputFilePath, outputFilePath, true);

                    System.Console.WriteLine($"{OEMManager.Current.APP_NAME}: Image copied successfully.");
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine($"{OEMManager.Current.APP_NAME}: Error: " + ex.Message);
                }

                if (m == 2)
                {
                    this.TabItem_BkMp4.IsSelected = true;
                    Mp4T();
                }
                else
                {
                    this.TabItem_BkImg.IsSelected = true;
                }
                System.Windows.Controls.Image timage = new System.Windows.Controls.Image();
                if (m == 2)
                {
                    this.AddBackgroundTile(UniformGrid_Mp4, timage, 2, outputFilePath);
                }
                else
                {
                    this.AddBackgroundTile(UniformGrid_Img, timage, 1, outputFilePath);
                }
            }

            string fileExtension1 = string.Empty;
            using (System.Windows.Forms.OpenFileDialog openFileDialog = new System.Windows.Forms.OpenFileDialog())
            {
                openFileDialog.InitialDirectory = this.MyPictures;
                openFileDialog.Filter = this.DialogOpenFile_Image;
                if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    filePath = openFileDialog.FileName;
                    fileExtension1 = System.IO.Path.GetExtension(filePath).ToLower();
                    if (filePath != null)
                    {
                        // A path with an extension is a file, so its directory is remembered; a
                        // path without one is kept as a folder.
                        if (System.IO.Path.HasExtension(filePath) == true)
                        {
                            this.strImageVideoFolder = System.IO.Path.GetDirectoryName(filePath);
                        }
                        else
                        {
                            this.strImageVideoFolder = filePath;
                        }
                    }
                    this.settingsManager.SetStringValue("ImageVideoFolder", this.strImageVideoFolder);

                    // 获取文件大小
                    long fileSize = 0;
                    try
                    {
                        // The size is read by opening the file; an IO error here abandons the
                        // import.
                        using (FileStream fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                        {
                            // 获取文件大小
                            fileSize = fileStream.Length;

                            // 打印文件大小
                            Console.WriteLine($"{OEMManager.Current.APP_NAME}: {filePath} fileSize:{fileSize}");
                        }

                        if (fileSize > MaxConvertFileSize)
                        {
                            MessageBox.Show($"{OEMManager.Current.APP_NAME}: Failed to load video: Too large");
                            return;
                        }
                    }
                    catch (IOException ex)
                    {
                        // 处理 IO 异常
                        Console.WriteLine($"{OEMManager.Current.APP_NAME}: An IO exception has been thrown!");
                        Console.WriteLine(ex.ToString());
                        return;
                    }

                    // Every listed type passes through the converter first, so a .gif, .mov or
                    // .avi only gets imported if the dialog produces an .mp4 or a still image.
                    if (fileExtension1.Equals(".jpg") || fileExtension1.Equals(".jpeg") || fileExtension1.Equals(".png") || fileExtension1.Equals(".bmp") ||
                    fileExtension1.Equals(".gif") || fileExtension1.Equals(".mp4") || fileExtension1.Equals(".mov") || fileExtension1.Equals(".avi"))
                    {
                        SetOpen_Brightness_Rotation(3);
                        ConvertDialog convertDialog = new ConvertDialog
                        {
                            DevicePID = this.strUSB_pid,

                            InputFilePath = filePath,
                            OutputFolderPath = null
                        };
                        convertDialog.ApplyInitialSettings();
                        convertDialog.DoneClicked += this.Dialog_DoneClicked;

                        Window parentWindow = Window.GetWindow(this);
                        if (parentWindow != null)
                        {
                            convertDialog.Owner = parentWindow;
                            convertDialog.WindowStartupLocation = WindowStartupLocation.Manual; // 手動設置位置
                                                                                                // 設置子彈出視窗的位置為父視窗的中心
                            convertDialog.Left = parentWindow.Left + (parentWindow.Width - convertDialog.Width) / 2;
                            convertDialog.Top = parentWindow.Top + (parentWindow.Height - convertDialog.Height) / 2;
                        }

                        bool? result = convertDialog.ShowDialog();
                        if (result.GetValueOrDefault())
                        {
                            // User clicked OK, retrieve the file name
                            string outputFilename = convertDialog.OutputFileName;
                            // From here on the converter's output file is what gets copied and
                            // listed.
                            filePath = outputFilename;
                            fileExtension1 = System.IO.Path.GetExtension(filePath).ToLower();
                        }
                        else
                        {
                            // User clicked cancel or closed the dialog
                            SetOpen_Brightness_Rotation(4);
                            return;
                        }
                    }
                    // After copying, the whole matching list is rebuilt from the folder, which
                    // replaces the tile Add_Mp4Img just added.
                    if (fileExtension1.Equals(".mp4"))
                    {

                        Add_Mp4Img(2);

                        this.VideoThumbnailList();
                    }
                    else
                    {
                        if (fileExtension1.Equals(".jpg") || fileExtension1.Equals(".jpeg") || fileExtension1.Equals(".png") || fileExtension1.Equals(".bmp"))
                        {
                            Add_Mp4Img(1);
                            this.StartCreateImageThumbnailList(_ImagePath_now, _LcdUIImageCollection_now, _LcdUIImageCache_now);
                        }
                    }
                    Console.WriteLine($"{OEMManager.Current.APP_NAME}: OpenFile_Back filePath " + filePath);
                    Console.WriteLine($"{OEMManager.Current.APP_NAME}: OpenFile_Back extension " + fileExtension1);
                    SetOpen_Brightness_Rotation(4);
                }
            }
        }
        private void Button_Click_Apply2(object sender, RoutedEventArgs e)
        {
        }
        /// <summary>
        /// Applies the tile selected last. Choosing the tile already applied does nothing.
        /// Otherwise the old tile is unlocked, the new tile locked and remembered, and its file
        /// sent; the setting is only saved when PlayBGFile returns true.
        /// </summary>
        private void Button_Click_Apply(object sender, RoutedEventArgs e)
        {
            if (this.radioButtonOd == this.radioButtonNw)
            {
                return;
            }

            if (this.radioButtonNw == null || this.radioButtonNw.Tag == null)
            {
                return;
            }
            if (this.radioButtonOd != null)
            {
                this.SetTileLockState(this.radioButtonOd, 1);
            }
            this.SetTileLockState(this.radioButtonNw, 2);
            this.radioButtonOd = this.radioButtonNw;
            string str = radioButtonOd.Tag.ToString();
            Console.WriteLine($"{OEMManager.Current.APP_NAME}: radioButtonOd {str}");
            if (this.PlayBGFile(str, nLCDDisplayWidth, nLCDDisplayHeight))
            {
                this.strClockBGImageFile = str;
                this.settingsManager.SetStringValue("ClockBGImageFile", this.strClockBGImageFile);
            }
        }
        /// <summary>
        /// Switches a tile's delete button between deletable (i == 1) and locked (i == 2). The
        /// button is child 1 of the tile's grid. On unlock, the handler is removed before being
        /// added back so it never ends up attached twice; on lock, the handler matching BkInt is
        /// removed.
        /// </summary>
        private void SetTileLockState(RadioButton R, int i)
        {
            Grid g = (Grid)R.Content;
            if (g == null)
            {
                return;
            }
            RadioButton row = (RadioButton)g.Children[1];
            if (i == 1)
            {
                R.IsChecked = false;
                if (System.IO.Path.GetFileName(row.Tag.ToString()).StartsWith("Default_"))
                {
                    row.Style = (Style)FindResource("RadioButton-LCD-LISTImageDeleteNull");
                }
                else
                {
                    row.Style = (Style)FindResource("RadioButton-LCD-LISTImageDelete");
                }
                // The tile's parent grid tells whether it is a video or an image tile, so the
                // right delete handler is restored.
                if (R.Parent == this.UniformGrid_Mp4)
                {
                    row.Click -= this.RadioButton_Click_DeleteMp4;
                    row.Click += this.RadioButton_Click_DeleteMp4;
                }
                else
                {
                    row.Click -= this.RadioButton_Click_DeleteImg;
                    row.Click += this.RadioButton_Click_DeleteImg;
                }
            }
            if (i == 2)
            {
                row.Style = (Style)FindResource("RadioButton-LCD-LISTImageLock");
                if (this.BkInt == 1)
                {
                    row.Click -= this.RadioButton_Click_DeleteImg;
                }
                if (this.BkInt == 2)
                {
                    row.Click -= this.RadioButton_Click_DeleteMp4;
                }
            }
        }
        /// <summary>
        /// Passes the indicator state to the main object matching the current style, fetching it
        /// from the application properties on first use; styles without their own branch use the
        /// first Chione object.
        /// </summary>
        private void SetOpen_Brightness_Rotation(int i)
        {
            if (_Style == 4)
            {
                if (atlasLCDMain == null)
                {
                    atlasLCDMain = (AtlasLCDMain)System.Windows.Application.Current.Properties["AtlasLCDMain"];
                }
                if (atlasLCDMain != null)
                {
                    atlasLCDMain.Open_Brightness_Rotation_Waiting(i);
                }
            }
            else if (_Style == 3)
            {
                if (auraLCDMain == null)
                {
                    auraLCDMain = (AuraLCDMain)System.Windows.Application.Current.Properties["AuraLCDMain"];
                }
                if (auraLCDMain != null)
                {
                    auraLCDMain.Open_Brightness_Rotation_Waiting(i);
                }
            }
            else if (_Style == 9)
            {
                if (AIauraLCDMain == null)
                {
                    AIauraLCDMain = (AIAuraLCDMain)System.Windows.Application.Current.Properties["AIAuraLCDMain"];
                }
                if (AIauraLCDMain != null)
                {
                    AIauraLCDMain.Open_Brightness_Rotation_Waiting(i);
                }
            }
            else if (_Style == 2)
            {
                if (boreasLCDMain == null)
                {
                    boreasLCDMain = (BoreasLCDMain)System.Windows.Application.Current.Properties["BoreasLCDMain"];
                }
                if (boreasLCDMain != null)
                {
                    boreasLCDMain.Open_Brightness_Rotation_Waiting(i);
                }
            }
            else if (_Style == 5)
            {
                if (chioneLCD5Main == null)
                {
                    chioneLCD5Main = (ChioneLCD5Main)System.Windows.Application.Current.Properties["ChioneLCD5Main"];
                }
                if (chioneLCD5Main != null)
                {
                    chioneLCD5Main.Open_Brightness_Rotation_Waiting(i);
                }
            }
            else if (_Style == 6)
            {
                if (chioneLCD6Main == null)
                {
                    chioneLCD6Main = (ChioneLCD6Main)System.Windows.Application.Current.Properties["ChioneLCD6Main"];
                }
                if (chioneLCD6Main != null)
                {
                    chioneLCD6Main.Open_Brightness_Rotation_Waiting(i);
                }
            }
            else
            {
                if (chioneLCDMain == null)
                {
                    chioneLCDMain = (ChioneLCDMain)System.Windows.Application.Current.Properties["ChioneLCDMain"];
                }
                if (chioneLCDMain != null)
                {
                    chioneLCDMain.Open_Brightness_Rotation_Waiting(i);
                }
            }
        }
        /// <summary>
        /// Copies a preset swatch's colour into the preview rectangle and the three sliders.
        /// </summary>
        private void RadioButtonColorBlock_Click(object sender, RoutedEventArgs e)
        {
            RadioButtonColorBlock clickedStack = (RadioButtonColorBlock)sender;
            SolidColorBrush myBrush = clickedStack.Background as SolidColorBrush;
            RectangleInfor_RGB.Fill = myBrush;
            this.SliderInfor_R.Value = myBrush.Color.R;
            this.SliderInfor_G.Value = myBrush.Color.G;
            this.SliderInfor_B.Value = myBrush.Color.B;
        }
        /// <summary>
        /// The slider Tag 1, 2 or 3 names the component, and 10 plus the Tag tells SetLcdColor the
        /// change came from an RGB slider.
        /// </summary>
        private void SliderInfor_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            int index = System.Convert.ToInt32(((System.Windows.Controls.Slider)sender).Tag);
            double v = ((System.Windows.Controls.Slider)sender).Value;
            SetLcdColor(10 + index, index, v, 0);
        }
        /// <summary>
        /// The hue slider reports with source code 20 and the hue as the last argument.
        /// </summary>
        private void Slider_Color3_H_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            double v = ((System.Windows.Controls.Slider)sender).Value;
            SetLcdColor(20, 0, 0, v);
        }
        /// <summary>
        /// Keeps the RGB sliders, text boxes, hue slider and swatch in step, then applies the
        /// colour. A hue change sets fully saturated RGB with the RGB handlers detached. An RGB
        /// change updates one component and recomputes the hue with the hue handler detached.
        /// Detaching stops each update from triggering the other handler again. For example, slider
        /// R at 200.7 arrives as source 11 and stores 200.
        /// </summary>
        private void SetLcdColor(int from, int rgb, double v, double h)
        {
            if (from == 20)
            {
                SliderInfor_R.ValueChanged -= SliderInfor_ValueChanged;
                SliderInfor_G.ValueChanged -= SliderInfor_ValueChanged;
                SliderInfor_B.ValueChanged -= SliderInfor_ValueChanged;
                ColorRGB.RGB rgb2 = ColorRGB.HSVToRGB(new ColorRGB.HSV(h, 1, 1));
                SliderInfor_R.Value = InforColorR = rgb2.R;
                SliderInfor_G.Value = InforColorG = rgb2.G;
                SliderInfor_B.Value = InforColorB = rgb2.B;
                TextBoxInfor_R.Text = InforColorR.ToString();
                TextBoxInfor_G.Text = InforColorG.ToString();
                TextBoxInfor_B.Text = InforColorB.ToString();
                RectangleInfor_RGB.Fill = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, InforColorR, InforColorG, InforColorB));
                SliderInfor_R.ValueChanged += SliderInfor_ValueChanged;
                SliderInfor_G.ValueChanged += SliderInfor_ValueChanged;
                SliderInfor_B.ValueChanged += SliderInfor_ValueChanged;
            }
            if (from != 20)
            {
                Slider_Color2.ValueChanged -= Slider_Color3_H_ValueChanged;
                if (rgb == 1) InforColorR = (byte)v;
                if (rgb == 2) InforColorG = (byte)v;
                if (rgb == 3) InforColorB = (byte)v;
                RectangleInfor_RGB.Fill = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, InforColorR, InforColorG, InforColorB));
                if (from == 11) TextBoxInfor_R.Text = InforColorR.ToString();
                if (from == 12) TextBoxInfor_G.Text = InforColorG.ToString();
                if (from == 13) TextBoxInfor_B.Text = InforColorB.ToString();
                if (from == 21) SliderInfor_R.Value = InforColorR;
                if (from == 22) SliderInfor_G.Value = InforColorG;
                if (from == 23) SliderInfor_B.Value = InforColorB;
                ColorRGB.HSV hsv = ColorRGB.RGBToHSV(new ColorRGB.RGB(InforColorR, InforColorG, InforColorB));
                Slider_Color2.Value = hsv.H;
                Slider_Color2.ValueChanged += Slider_Color3_H_ValueChanged;
            }
            // Every path ends by writing the stored bytes back to the sliders and applying them to
            // the selected clock part.
            SliderInfor_R.Value = InforColorR;
            SliderInfor_G.Value = InforColorG;
            SliderInfor_B.Value = InforColorB;
            Ch_Slider_Color3_ValueChanged();
        }

        /// <summary>
        /// Gives the preview a right-click Save Image entry.
        /// </summary>
        private void SetupContextMenu()
        {
            // 创建一个ContextMenu
            ContextMenu contextMenu = new ContextMenu();

            // 创建菜单项
            MenuItem saveMenuItem = new MenuItem
            {
                Header = "Save Image"
            };

            // 为菜单项添加点击事件
            saveMenuItem.Click += SaveImage_Click;

            // 将菜单项添加到ContextMenu
            contextMenu.Items.Add(saveMenuItem);

            // 将ContextMenu设置给Grid控件
            resizableGrid.ContextMenu = contextMenu;
        }
        /// <summary>
        /// Suggests a timestamped PNG name in the user's Pictures folder and saves the canvas only
        /// if the dialog is confirmed.
        /// </summary>
        private void SaveImage_Click(object sender, RoutedEventArgs e)
        {
            string fileName = GenerateFileName();
            string picturesFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            SaveFileDialog saveFileDialog = new SaveFileDialog
            {
                FileName = fileName,
                DefaultExt = ".png",
                Filter = "PNG files (*.png)|*.png|All files (*.*)|*.*",
                InitialDirectory = picturesFolderPath // 設置默認打開的文件夾
            };
            bool? result = saveFileDialog.ShowDialog();
            if (result.GetValueOrDefault())
            {
                // User selected a file path
                SaveCanvasToFile(this.canvas, saveFileDialog.FileName);
            }
        }
        private string GenerateFileName()
        {
            // 生成文件名，例如基於時間戳記
            return $"Image_{DateTime.Now:yyyyMMdd_HHmmss}.png";
        }
        /// <summary>
        /// Measures and arranges the canvas at its actual size before rendering, so the capture
        /// matches what is on screen; at 96 DPI one device-independent unit becomes one pixel. Any
        /// failure is reported in a message box.
        /// </summary>
        private void SaveCanvasToFile(Canvas canvas, string filePath)
        {
            try
            {
                // 按照實際大小渲染Canvas到RenderTargetBitmap
                double imageWidth = canvas.ActualWidth;
                double imageHeight = canvas.ActualHeight;

                RenderTargetBitmap renderTargetBitmap = new RenderTargetBitmap(
                    (int)imageWidth,
                    (int)imageHeight,
                    96,  // Default value for the horizontal DPI of the output bitmap.
                    96,  // Default value for the vertical DPI of the output bitmap.
                    PixelFormats.Pbgra32); // RGBA format.

                // Measure and layout the canvas content
                canvas.Measure(new System.Windows.Size(imageWidth, imageHeight));
                canvas.Arrange(new Rect(new System.Windows.Size(imageWidth, imageHeight)));

                // Render the canvas content to the bitmap
                renderTargetBitmap.Render(canvas);

                // Encode the bitmap to PNG format
                BitmapEncoder pngEncoder = new PngBitmapEncoder();
                pngEncoder.Frames.Add(BitmapFrame.Create(renderTargetBitmap));

                // Save the file to the specified path
                using (var fileStream = new FileStream(filePath, FileMode.Create))
                {
                    pngEncoder.Save(fileStream);
                }

                MessageBox.Show($"{OEMManager.Current.APP_NAME}: Image saved successfully.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"{OEMManager.Current.APP_NAME}: Failed to save image: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Encodes an Image control's source as PNG; a source that is not a BitmapSource fails the
        /// cast and is reported through the error message box.
        /// </summary>
        private void SaveImageToFile(System.Windows.Controls.Image image, string filePath)
        {
            try
            {
                // 確保源圖像是BitmapSource
                BitmapSource imageSource = (BitmapSource)image.Source;

                // 創建編碼器
                BitmapEncoder encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(imageSource));

                // 寫入文件
                using (FileStream stream = new FileStream(filePath, FileMode.Create))
                {
                    encoder.Save(stream);
                }

                MessageBox.Show($"{OEMManager.Current.APP_NAME}: Image saved successfully.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"{OEMManager.Current.APP_NAME}: Failed to save image: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Returns the entry count and how many entries are loaded; an empty cache gives (0, 0).
        /// </summary>
        private (int totalCount, int loadedCount) GetVideoCacheStatistics(Dictionary<string, VideoData> videoCache)
        {
            // 統計總數
            int totalCount = videoCache.Count;

            // 如果總數為0，直接返回
            if (totalCount == 0)
            {
                return (0, 0);
            }

            // 統計已加載的數量
            int loadedCount = videoCache.Values.Count(videoData => videoData.IsDataLoaded);

            // 返回總數和已加載的數量
            return (totalCount, loadedCount);
        }
        /// <summary>
        /// Rebuilds the video tiles from the top level of a folder. Files whose size cannot be
        /// read, files above the byte cap, files whose info cannot be read and files larger than
        /// 1200×540 are all skipped. Each listed file gets a cache entry and a tile, either a
        /// placeholder that LoadVideosFile later fills or the cached thumbnail. Loads are started
        /// 360 ms apart. Afterwards, any cache entries still unloaded are retried.
        /// </summary>
        private async void StartCreateVideoThumbnailList(string folderPath, System.Collections.ObjectModel.ObservableCollection<VideoData> videoCollection, Dictionary<string, VideoData> videoCache)
        {
            var files = System.IO.Directory.EnumerateFiles(folderPath, "*.mp4", System.IO.SearchOption.TopDirectoryOnly).ToList();

            await this.Dispatcher.InvokeAsync(() =>
            {
                videoCollection.Clear();
                this.UniformGrid_Mp4.Children.Clear();
            });

            Console.WriteLine($"{OEMManager.Current.APP_NAME}: StartCreateVideoThumbnailList() :Find:{folderPath} : count: {files.Count}");

            foreach (var file in files)
            {
                long currentFileSize;

                try
                {
                    // 获取当前文件的大小
                    currentFileSize = new FileInfo(file).Length;
                }
                catch (Exception ex)
                {
                    // 打印异常信息并跳过当前文件
                    Console.WriteLine($"{OEMManager.Current.APP_NAME}: Failed to get file size: {file} : {ex.Message}");
                    continue;
                }

                if (currentFileSize > MaxPlayVideoFileSize)
                {
                    Console.WriteLine($"{OEMManager.Current.APP_NAME}: Skip large video (>20MB) in thumbnail list: {file} ({currentFileSize / 1024 / 1024} MB)");
                    continue;
                }

                if (GACommonMedia.TryGetVideoInfo(file, out int videoWidth, out int videoHeight, out TimeSpan videoDuration))
                {
                    if (videoWidth > 1200 || videoHeight > 540)
                    {
                        continue;
                    }
                }
                else
                {
                    continue;
                }
                VideoData videoData;

                // 检查缓存中是否存在该文件
                if (!videoCache.TryGetValue(file, out videoData))
                {
                    // 创建新的 VideoData 实例，但不加载视频信息
                    videoData = new VideoData
                    {
                        VideoPath = file,
                        IsDataLoaded = false
                    };

                    // 将初步数据添加到缓存中
                    videoCache[file] = videoData;
                }
                videoData.FileSize = currentFileSize;
                if (!videoCache[file].IsDataLoaded)
                {
                    System.Windows.Controls.Image image = new System.Windows.Controls.Image
                    {
                        Source = new BitmapImage(new Uri($"pack://application:,,,/Img/Common/VDO_placeholder.png"))
                    };
                    this.AddBackgroundTile(UniformGrid_Mp4, image, 2, file);
                }
                // 将 VideoData 实例添加到 ObservableCollection 中
                await this.Dispatcher.InvokeAsync(() =>
                {
                    videoCollection.Add(videoData);
                });
                if (!videoCache[file].IsDataLoaded)
                {
                    // 开始加载和消费视频信息（例如，创建视频的第一帧图像）
                    this.LoadVideosFile(file, videoCache[file], 100);
                    // The delay spaces out the MediaPlayer instances instead of opening every clip
                    // at once.
                    await Task.Delay(360);
                }
                else
                {
                    System.Windows.Controls.Image image = new System.Windows.Controls.Image
                    {
                        Source = videoCache[file].Thumbnail
                    };
                    this.AddBackgroundTile(UniformGrid_Mp4, image, 2, file);
                }
            }

            (int totalCount, int loadedCount) = GetVideoCacheStatistics(videoCache);
            Console.WriteLine($"{OEMManager.Current.APP_NAME}: GetVideoCacheStatistics(): {strMainName}: totalCount:{totalCount} : loadedCount: {loadedCount}");

            if (totalCount > loadedCount)
            {
                // ReloadNoIsDataLoadedVideoCache is async void and returns at its first delay, so
                // the totals logged next mostly reflect the state before the retries finish.
                this.ReloadNoIsDataLoadedVideoCache(videoCache);
                (totalCount, loadedCount) = GetVideoCacheStatistics(videoCache);
                Console.WriteLine($"{OEMManager.Current.APP_NAME}: GetVideoCacheStatistics(): {strMainName}: totalCount:{totalCount} : loadedCount: {loadedCount}");
            }
        }
        private void EnumerateVideoCache(Dictionary<string, VideoData> videoCache)
        {
            foreach (var entry in videoCache)
            {
                string filePath = entry.Key;
                VideoData videoData = entry.Value;

                Console.WriteLine($"{OEMManager.Current.APP_NAME}: File: {filePath}");
                Console.WriteLine($"{OEMManager.Current.APP_NAME}:   Dimensions: {videoData.Dimensions.Item1}x{videoData.Dimensions.Item2}");
                Console.WriteLine($"{OEMManager.Current.APP_NAME}:   Duration: {videoData.Duration}");
                Console.WriteLine($"{OEMManager.Current.APP_NAME}:   IsDataLoaded: {videoData.IsDataLoaded}");
            }
        }


        /// <summary>
        /// Works on a snapshot of the entries so the cache can change while it waits. Each unloaded
        /// entry whose file still exists is loaded again, one second apart.
        /// </summary>
        private async void ReloadNoIsDataLoadedVideoCache(Dictionary<string, VideoData> videoCache)
        {
            foreach (var entry in videoCache.ToList())
            {
                string filePath = entry.Key;
                VideoData videoData = entry.Value;
                if (!videoData.IsDataLoaded)
                {
                    if (System.IO.File.Exists(filePath))
                    {
                        Console.WriteLine($"{OEMManager.Current.APP_NAME}: ReloadNoIsDataLoadedVideoCache({filePath}) : ({videoData.Dimensions.Item1}x{videoData.Dimensions.Item2} / {videoData.Duration})");
                        // 開始加載和消費視頻信息（例如，創建視頻的第一幀圖像）
                        this.LoadVideosFile(filePath, videoData, 100);
                        await Task.Delay(1000);
                    }
                }
            }
        }
        /// <summary>
        /// Builds a thumbnail and metadata for one video with a MediaPlayer. Once the media opens,
        /// it waits briefly, checks the size, seeks to a fifth of the duration and renders that
        /// frame to a thumbnail of at most maxDimension pixels. It then updates the cache entry and
        /// the matching tile on the UI thread. Both success and failure mark the entry loaded and
        /// close the player.
        /// </summary>
        private void LoadVideosFile(string filePath, VideoData videoCacheItem, int maxDimension = 100)
        {
            string fileExtension = System.IO.Path.GetExtension(filePath).ToLower();

            if (!System.IO.File.Exists(filePath))
            {
                Console.WriteLine($"{OEMManager.Current.APP_NAME}: File not found.");
                return;
            }

            // Step 1: Load video information (first frame and metadata)
            var mediaPlayer = new System.Windows.Media.MediaPlayer();
            mediaPlayer.Open(new System.Uri(filePath, System.UriKind.Absolute));
            mediaPlayer.MediaOpened += async (sender2, args) =>
            {
                await Task.Delay(100); // 确保视频信息加载
                int videoWidth = mediaPlayer.NaturalVideoWidth;
                int videoHeight = mediaPlayer.NaturalVideoHeight;
                // When the reported width is below 10 or above 480 and the height is exactly 480,
                // the width is replaced by the style's panel width, so style 4 then counts as
                // 1480×480.
                if (videoWidth < 10 || videoWidth > 480)
                {
                    if (videoHeight == 480)
                    {
                        switch (this._Style)
                        {
                            case 1: videoWidth = 480; break;
                            case 3: videoWidth = 480; break;
                            case 2: videoWidth = 272; break;
                            case 4: videoWidth = 1480; break;
                            case 5: videoWidth = 960; break;
                            case 6: videoWidth = 2240; break;
                            default: videoWidth = 480; break;
                        }
                    }
                }

                // Above 1921×1081 the clip gets the failure picture, is marked loaded and too
                // large, and PlayBGFile will then refuse it.
                if (videoWidth > 1921 || videoHeight > 1081)
                {
                    Console.WriteLine($"{OEMManager.Current.APP_NAME}: Album:LoadVideosFile({filePath}) : Resolution too large ({videoWidth}x{videoHeight}), skip thumbnail.");
                    await this.Dispatcher.InvokeAsync(() =>
                    {
                        var placeholderBitmap = new BitmapImage();
                        placeholderBitmap.BeginInit();
                        placeholderBitmap.UriSource = new System.Uri($"pack://application:,,,/Img/Common/FAIL_placeholder.png");
                        placeholderBitmap.EndInit();

                        videoCacheItem.Thumbnail = placeholderBitmap;
                        videoCacheItem.Dimensions = (videoWidth, videoHeight);
                        videoCacheItem.Duration = TimeSpan.Zero;
                        videoCacheItem.IsDataLoaded = true;
                        videoCacheItem.IsResolutionTooLarge = true;

                        var rb = this.UniformGrid_Mp4.Children.OfType<System.Windows.Controls.RadioButton>()
                            .FirstOrDefault(rb => rb.Tag as string == filePath);
                        if (rb != null)
                        {
                            var grid = rb.Content as System.Windows.Controls.Grid;
                            if (grid != null && grid.Children.Count > 0)
                            {
                                var img = grid.Children.OfType<System.Windows.Controls.Image>().FirstOrDefault();
                                if (img != null)
                                {
                                    img.Source = videoCacheItem.Thumbnail;
                                }
                            }
                            rb.ToolTip = $"Filename: {System.IO.Path.GetFileName(filePath)}\n" +
                                         $"Resolution too large: {videoWidth}x{videoHeight} (skipped)";
                        }
                    });
                    mediaPlayer.Close();
                    return;
                }

                // Extract video metadata
                TimeSpan videoDuration = mediaPlayer.NaturalDuration.HasTimeSpan
                    ? mediaPlayer.NaturalDuration.TimeSpan
                    : TimeSpan.Zero;

                // Calculate the scaling factor using Math.Min for consistent aspect ratio
                double scale = Math.Min((double)maxDimension / videoWidth, (double)maxDimension / videoHeight);
                int scaledWidth = (int)(videoWidth * scale);
                int scaledHeight = (int)(videoHeight * scale);

                // A 10-second clip seeks to 2,000 ms.
                double endPositionMilliseconds = videoDuration.TotalMilliseconds / 5; // 取影片的 1/5 畫面
                mediaPlayer.Position = TimeSpan.FromMilliseconds(endPositionMilliseconds);

                // Wait briefly to ensure the frame at the new position is loaded
                await Task.Delay(200);

                // Step 2: Create a high-quality thumbnail using RenderTargetBitmap
                var renderTargetBitmap = new RenderTargetBitmap(scaledWidth, scaledHeight, 96, 96, PixelFormats.Default);
                var drawingVisual = new DrawingVisual();
                using (var drawingContext = drawingVisual.RenderOpen())
                {
                    drawingContext.DrawVideo(mediaPlayer, new Rect(0, 0, scaledWidth, scaledHeight));
                }
                renderTargetBitmap.Render(drawingVisual);

                // Step 3: Freeze the RenderTargetBitmap and update the cache item
                renderTargetBitmap.Freeze(); // Make it immutable for use across threads

                // Update the thumbnail on the UI thread
                await this.Dispatcher.InvokeAsync(() =>
                {
                    try
                    {
                        // Update the cache item with the generated thumbnail and metadata
                        videoCacheItem.Thumbnail = this.ConvertRenderTargetBitmapToBitmapImage(renderTargetBitmap);
                        videoCacheItem.Dimensions = (videoWidth, videoHeight);
                        videoCacheItem.Duration = videoDuration;
                        videoCacheItem.IsDataLoaded = true;
                        videoCacheItem.IsResolutionTooLarge = false;

                        Console.WriteLine($"{OEMManager.Current.APP_NAME}: Album:LoadVideosFile({filePath}) : Success ({scaledWidth}x{scaledHeight} : {videoDuration})");

                        var rb = this.UniformGrid_Mp4.Children.OfType<System.Windows.Controls.RadioButton>()
                            .FirstOrDefault(rb => rb.Tag as string == filePath);
                        if (rb != null)
                        {
                            var grid = rb.Content as System.Windows.Controls.Grid;
                            if (grid != null && grid.Children.Count > 0)
                            {
                                var image = grid.Children.OfType<System.Windows.Controls.Image>().FirstOrDefault();
                                if (image != null)
                                {
                                    image.Source = videoCacheItem.Thumbnail;
                                }
                            }
                            rb.ToolTip = $"Filename: {System.IO.Path.GetFileName(filePath)}\n" +
                                         $"Dimensions: {videoCacheItem.Dimensions.Item1}x{videoCacheItem.Dimensions.Item2}\n" +
                                         $"Duration: {videoCacheItem.Duration}";
                        }
                    }
                    finally
                    {
                        // Clean up the MediaPlayer after rendering
                        mediaPlayer.Close();
                    }
                });

            };

            // Handle video loading failure
            mediaPlayer.MediaFailed += (sender2, args) =>
            {
                this.Dispatcher.Invoke(() =>
                {
                    // Log the failure to load the video
                    Console.WriteLine($"{OEMManager.Current.APP_NAME}: Album:LoadVideosFile({filePath}) : Failed to load video: {args.ErrorException.Message}");

                    var placeholderBitmap = new BitmapImage();
                    placeholderBitmap.BeginInit();
                    // Set the URL for the failure placeholder image
                    placeholderBitmap.UriSource = new System.Uri($"pack://application:,,,/Img/Common/FAIL_placeholder.png");
                    placeholderBitmap.EndInit();

                    // Update the cache item to reflect the failure
                    videoCacheItem.Thumbnail = placeholderBitmap;
                    // Marking the failed entry loaded stops the retry pass from picking it up
                    // again.
                    videoCacheItem.IsDataLoaded = true;  // Mark as loaded to avoid retrying

                    // Find and update the corresponding RadioButton's image to show the placeholder
                    var rb = this.UniformGrid_Mp4.Children.OfType<System.Windows.Controls.RadioButton>()
                        .FirstOrDefault(rb => rb.Tag as string == filePath);
                    if (rb != null)
                    {
                        var grid = rb.Content as System.Windows.Controls.Grid;
                        if (grid != null && grid.Children.Count > 0)
                        {
                            var image = grid.Children.OfType<System.Windows.Controls.Image>().FirstOrDefault();
                            if (image != null)
                            {
                                image.Source = videoCacheItem.Thumbnail;
                            }
                        }
                    }
                });
                // Clean up the MediaPlayer after rendering
                this.CleanupMediaPlayer(mediaPlayer);
            };

            // Start playback to trigger frame rendering
            mediaPlayer.Play();
        }
        /// <summary>
        /// Encodes the render as PNG into memory and loads it with OnLoad caching, so the bitmap
        /// keeps its pixels after the stream is disposed. Freezing makes it usable from any thread.
        /// </summary>
        private BitmapImage ConvertRenderTargetBitmapToBitmapImage(RenderTargetBitmap renderTargetBitmap)
        {
            using (var memoryStream = new MemoryStream())
            {
                // Encode the RenderTargetBitmap to a PNG and save it in a memory stream
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(renderTargetBitmap));
                encoder.Save(memoryStream);

                // Reset memory stream position for BitmapImage creation
                memoryStream.Position = 0;

                var bitmapImage = new BitmapImage();
                bitmapImage.BeginInit();
                bitmapImage.StreamSource = memoryStream;
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImage.EndInit();
                bitmapImage.Freeze(); // Make it immutable for cross-thread use

                return bitmapImage;
            }
        }
        // Method to clean up resources
        private void CleanupMediaPlayer(System.Windows.Media.MediaPlayer mediaPlayer)
        {
            // Close the media player
            mediaPlayer.Close();
        }

        /// <summary>
        /// Same conversion as the instance method, available without an instance.
        /// </summary>
        public static BitmapImage ConvertRenderTargetBitmapToBitmapImage0(RenderTargetBitmap renderTargetBitmap)
        {
            // Convert RenderTargetBitmap to BitmapSource using PngBitmapEncoder
            BitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(renderTargetBitmap));

            using (MemoryStream stream = new MemoryStream())
            {
                encoder.Save(stream);
                stream.Seek(0, System.IO.SeekOrigin.Begin);

                BitmapImage bitmapImage = new BitmapImage();
                bitmapImage.BeginInit();
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImage.StreamSource = stream;
                bitmapImage.EndInit();
                bitmapImage.Freeze(); // Make it cross-thread accessible

                return bitmapImage;
            }
        }
        
        /// <summary>
        /// Rebuilds the image tiles from the top level of a folder. Files are listed on a worker
        /// thread, and each one gets a placeholder tile right away in list order. Then up to five
        /// thumbnails load at once on the thread pool, each replacing its tile's picture and
        /// tooltip when done.
        /// </summary>
        private async void StartCreateImageThumbnailList(string folderPath, System.Collections.ObjectModel.ObservableCollection<ImageData> imageCollection, Dictionary<string, ImageData> imageCache)
        {
            var supportedExtensions = new[] { "*.png", "*.jpg", "*.jpeg", "*.bmp" };

            // Distinct, together with the HashSet below, keeps one tile per path even if two
            // patterns return the same file.
            var files = await Task.Run(() => supportedExtensions
                .SelectMany(ext => Directory.EnumerateFiles(folderPath, ext, SearchOption.TopDirectoryOnly))
                .Distinct()
                .ToList());

            // 每次遍历前清空集合和 UI
            await this.Dispatcher.InvokeAsync(() =>
            {
                imageCollection.Clear();
                UniformGrid_Img.Children.Clear();
            });

            Console.WriteLine($"{OEMManager.Current.APP_NAME}: Clock: StartCreateImageThumbnailList: Found {files.Count} files in {folderPath}");

            // 获取 placeholderImageSource（模糊图片）
            var placeholderImageSource = new BitmapImage(new Uri("pack://application:,,,/Img/Common/IMG_placeholder.png"));

            var processedFiles = new HashSet<string>();

            // 创建缓存条目并立即显示
            foreach (var file in files)
            {
                if (processedFiles.Add(file))
                {
                    // Existing cache entries are reused, so a thumbnail loaded earlier shows at
                    // once; new ones start with the placeholder.
                    if (!imageCache.TryGetValue(file, out var imageData))
                    {
                        imageData = new ImageData
                        {
                            ImagePath = file,
                            IsDataLoaded = false,
                            Thumbnail = placeholderImageSource  // 使用 placeholder 图片
                        };
                        imageCache[file] = imageData;
                    }

                    // 立即显示占位符图像（在加载前）
                    await this.Dispatcher.InvokeAsync(() =>
                    {
                        var rb = this.UniformGrid_Img.Children.OfType<System.Windows.Controls.RadioButton>()
                            .FirstOrDefault(rb => rb.Tag as string == file);
                        if (rb == null)
                        {
                            var image = new System.Windows.Controls.Image
                            {
                                Source = imageData.IsDataLoaded ? imageData.Thumbnail : placeholderImageSource,  // 使用 placeholder
                                Stretch = Stretch.Uniform
                            };
                            this.AddBackgroundTile(this.UniformGrid_Img, image, 1, file, false); // 显示占位符
                        }
                        else
                        {
                            // 如果已经加载完成，则更新缩略图
                            if (imageData.IsDataLoaded)
                            {
                                var grid = rb.Content as System.Windows.Controls.Grid;
                                if (grid != null && grid.Children.Count > 0)
                                {
                                    var image = grid.Children.OfType<System.Windows.Controls.Image>().FirstOrDefault();
                                    if (image != null)
                                    {
                                        image.Source = imageData.Thumbnail;
                                    }
                                }
                            }
                        }

                        // 添加到集合中
                        if (!imageCollection.Contains(imageData))
                        {
                            imageCollection.Add(imageData);
                        }
                    });
                }
            }

            // 异步加载图片并更新 UI
            var semaphore = new System.Threading.SemaphoreSlim(5); // 限制最多5个并发任务
            var tasks = files.Select(async file =>
            {
                await semaphore.WaitAsync();
                try
                {
                    // Only entries not yet loaded are processed, so a rebuild does not decode the
                    // same file twice.
                    if (imageCache.TryGetValue(file, out var imageData) && !imageData.IsDataLoaded)
                    {
                        await Task.Run(() => this.LoadImageFile(file, imageData, 80)); // 加载缩略图
                        await this.Dispatcher.InvokeAsync(() =>
                        {
                            var rb = this.UniformGrid_Img.Children.OfType<System.Windows.Controls.RadioButton>()
                                .FirstOrDefault(rb => rb.Tag as string == file);
                            if (rb != null)
                            {
                                var grid = rb.Content as System.Windows.Controls.Grid;
                                if (grid != null && grid.Children.Count > 0)
                                {
                                    var image = grid.Children.OfType<System.Windows.Controls.Image>().FirstOrDefault();
                                    if (image != null)
                                    {
                                        image.Source = imageData.Thumbnail; // 更新为缩略图
                                    }
                                }
                                rb.ToolTip = $"Filename: {Path.GetFileName(file)}\nDimensions: {imageData.Dimensions.Item1}x{imageData.Dimensions.Item2}";
                            }
                        });
                    }
                }
                finally
                {
                    semaphore.Release();
                }
            });

            await Task.WhenAll(tasks);
            Console.WriteLine($"{OEMManager.Current.APP_NAME}: Clock: StartCreateImageThumbnailList: All files processed.");
        }

        /// <summary>
        /// Runs on a thread-pool thread. It reads the original size, scales it to fit maxDimension,
        /// and decodes a frozen thumbnail at that size: 800×400 with 80 gives min(0.1, 0.2) = 0.1,
        /// an 80×40 thumbnail. Dimensions stores the thumbnail size, so the tooltip shows 80×40,
        /// not the original size.
        /// </summary>
        private void LoadImageFile(string filePath, ImageData imageCacheItem, int maxDimension = 80)
        {
            try
            {
                int originalWidth, originalHeight;

                // 使用临时加载获取图像尺寸
                using (var tempImage = System.Drawing.Image.FromFile(filePath))
                {
                    originalWidth = tempImage.Width;
                    originalHeight = tempImage.Height;
                }

                // 计算缩放比例
                double scale = Math.Min((double)maxDimension / originalWidth, (double)maxDimension / originalHeight);
                int scaledWidth = (int)(originalWidth * scale);
                int scaledHeight = (int)(originalHeight * scale);

                // 创建并冻结 BitmapImage
                var thumbnail = new BitmapImage();
                thumbnail.BeginInit();
                thumbnail.UriSource = new System.Uri(filePath);
                // OnLoad reads the whole file during EndInit, so the image file is not kept open
                // afterwards.
                thumbnail.CacheOption = BitmapCacheOption.OnLoad; // 缓存图像直到加载完成
                thumbnail.CreateOptions = BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile; // 优化图像创建
                thumbnail.DecodePixelWidth = scaledWidth; // 缩略图宽度
                thumbnail.DecodePixelHeight = scaledHeight; // 缩略图高度
                thumbnail.EndInit();
                // Freezing lets the thumbnail created on the worker thread be shown by the UI
                // thread.
                thumbnail.Freeze(); // 冻结 BitmapImage 使其在多线程间共享

                // 更新缓存中的图像数据
                imageCacheItem.Thumbnail = thumbnail;
                imageCacheItem.Dimensions = (scaledWidth, scaledHeight);
                imageCacheItem.IsDataLoaded = true;

                Console.WriteLine($"{OEMManager.Current.APP_NAME}: LoadImageFile({filePath}) : Success to get image data ({scaledWidth}x{scaledHeight})");

                // 在UI线程上更新 RadioButton 和图像缩略图
                this.Dispatcher.InvokeAsync(() =>
                {
                    var rb = this.UniformGrid_Img.Children.OfType<System.Windows.Controls.RadioButton>()
                        .FirstOrDefault(rb => rb.Tag as string == filePath);
                    if (rb != null)
                    {
                        var grid = rb.Content as System.Windows.Controls.Grid;
                        var image = grid?.Children.OfType<System.Windows.Controls.Image>().FirstOrDefault();
                        if (image != null)
                        {
                            image.Source = imageCacheItem.Thumbnail;
                            image.Stretch = Stretch.Uniform;
                        }
                        rb.ToolTip = $"Filename: {Path.GetFileName(filePath)}\nDimensions: {imageCacheItem.Dimensions.Item1}x{imageCacheItem.Dimensions.Item2}";
                    }
                });
            }
            catch (Exception ex)
            {
                // 日志记录加载失败
                Console.WriteLine($"{OEMManager.Current.APP_NAME}: LoadImageFile({filePath}) : Failed to load image: " + ex.Message);

                // 在UI线程上更新缓存项为失败占位符
                this.Dispatcher.Invoke(() =>
                {
                    var failBitmap = new BitmapImage();
                    failBitmap.BeginInit();
                    failBitmap.UriSource = new Uri($"pack://application:,,,/Img/Common/FAIL_placeholder.png");
                    failBitmap.CacheOption = BitmapCacheOption.OnLoad;
                    failBitmap.EndInit();
                    failBitmap.Freeze(); // 冻结图像

                    imageCacheItem.Thumbnail = failBitmap; // 更新缓存项为失败状态图片
                });
            }
        }

        /// <summary>
        /// Re-marks the tiles for background path s. The previously applied tile is unlocked, every
        /// image or video tile whose path matches s (trimmed, ignoring case) is locked, and every
        /// other tile is unlocked. radioButtonOd itself is left unchanged.
        /// </summary>
        public void BkListIsChecked(string s)
        {
            if (this.radioButtonOd != null)
            {
                this.SetTileLockState(this.radioButtonOd, 1);
            }
            foreach (var child in this.UniformGrid_Img.Children)
            {
                if (child is RadioButton rb && rb.Tag != null)
                {
                    Console.WriteLine($"{OEMManager.Current.APP_NAME}: UniformGrid_Img {rb.Tag}");
                    // 使用 string.Equals 方法比较字符串，忽略大小写和多余空格
                    if (rb.Tag.ToString().Trim().Equals(s.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        Console.WriteLine($"{OEMManager.Current.APP_NAME}: UniformGrid_Img {rb.Tag} same as(1)");
                        SetTileLockState(rb, 2);
                    }
                    else if (rb.Tag.ToString().Equals(s, StringComparison.OrdinalIgnoreCase)) // 使用 equals 方法进行等价性比较
                    {
                        Console.WriteLine($"{OEMManager.Current.APP_NAME}: UniformGrid_Img {rb.Tag} same as(2)");
                        SetTileLockState(rb, 2);
                    }
                    else
                    {
                        SetTileLockState(rb, 1);
                    }
                }
            }

            // Video tiles are matched only by the trimmed, case-insensitive comparison.
            foreach (var child in this.UniformGrid_Mp4.Children)
            {
                if (child is RadioButton rb)
                {
                    Console.WriteLine(rb.Tag);
                    if (rb.Tag != null)
                    {
                        Console.WriteLine($"{OEMManager.Current.APP_NAME}: UniformGrid_Mp4 {rb.Tag}");
                        // 使用 string.Equals 方法比较字符串，忽略大小写和多余空格
                        if (rb.Tag.ToString().Trim().Equals(s.Trim(), StringComparison.OrdinalIgnoreCase))
                        {
                            SetTileLockState(rb, 2);
                        }
                        else
                        {
                            SetTileLockState(rb, 1);
                        }
                    }
                }
            }
        }
    }
}
