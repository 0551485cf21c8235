/*
 * Shows an analog clock over a still image or video background in a WPF preview, and streams the
 * composed frames as JPEG buffers to a USB LCD through a SerialMessenger. The constructor binds
 * per-device folders, thumbnail caches and frame sizes from the USB PID; StartTheme then loads
 * registry settings, starts a thread-pool clock loop and builds the background tile lists. Each
 * second the loop renders a transparent clock bitmap and keeps it as the OSD snapshot. With no
 * file stream running, it lays that bitmap over the resized background and sends it; during an
 * image or video stream, the player's frame callback merges the latest snapshot into each frame
 * and sends that instead. frameLock guards latestStreamBitmap, osdLock guards nowOSDBitmap, and
 * _clockBusyFlag keeps renders from overlapping. ReturnFromAPM_RESUMEAUTOMATIC restarts everything
 * by calling StopTheme and then StartTheme.
 */
using LibVLCSharp.Shared;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Resources;
using System.Windows.Shapes;
using SELLANOR.Class;
using GarraDor;
using System.Threading.Tasks;
using System.IO;
using SELLANOR.Common;
using System.Threading;
using OpenCvSharp;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Windows.Interop;
using System.Runtime.InteropServices;
using System.Drawing.Text;
using DalsaVio;

namespace SELLANOR.Page.MainLCDDisplay
{
    public partial class ClockStreamTheme : UserControl
    {
        /// <summary>
        /// Stream resolution for an LCD whose width is a key in _lcdProfiles; SetLCDSize copies it
        /// into nLCDStreamWidth and nLCDStreamHeight.
        /// </summary>
        private class LcdSizeProfile
        {
            public int StreamWidth { get; set; }
            public int StreamHeight { get; set; }
        }

        /// <summary>
        /// GetDeviceCaps indexes for logical pixels per inch along the screen width (LOGPIXELSX)
        /// and height (LOGPIXELSY); 96 means 100 percent scaling.
        /// </summary>
        private const int LOGPIXELSX = 88;
        private const int LOGPIXELSY = 90;

        /// <summary>
        /// 26214400 bytes is 25 × 1024 × 1024; StartCreateVideoThumbnailList gives no tile to any
        /// MP4 larger than this.
        /// </summary>
        private static readonly long MaxPlayVideoFileSize = 26214400L;
        /// <summary>
        /// 524288000 bytes is 500 × 1024 × 1024; OpenFile_Back refuses to convert or import a
        /// picked file larger than this.
        /// </summary>
        private static readonly long MaxConvertFileSize = 524288000L;
        public static bool BenchmarkDesktopScaleOnly = false;

        /// <summary>
        /// _Style selects the clock geometry in EnsureClockLayoutUpdated, the main window targeted
        /// by SetOpen_Brightness_Rotation, the cache used in Image_Click and the width substitution
        /// in LoadVideosFile.
        /// </summary>
        private int _Style;
        private int _Mode;
        private GallaRo.GACommonRegSettingsManager settingsManager;
        /// <summary>
        /// Serial number returned by the latest messenger send; each successful send overwrites it.
        /// </summary>
        private long lCurrentQueueSN;
        /// <summary>
        /// Serial number from the latest Messenger_DataReceived callback; result code 989 uses it
        /// to find the matching MyLCDPlayData entry.
        /// </summary>
        private long lProcessQueueSN;
        /// <summary>
        /// Read from the RomanNumber setting and kept in 0..2; IntToBool turns both 1 and 2 into
        /// true for DrawNumbers.
        /// </summary>
        private int nUseRoman;
        private VideoScaleMode _videoScaleMode;
        private DalsaVio.SerialMessenger _messenger;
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
        private double nRealLCDWidth;
        private double nRealLCDHeight;
        private double nProcessWidth;
        private double nProcessHeight;
        private double nFPS;
        private int nEnableERP;
        /// <summary>
        /// Path of the active background file, image or MP4; tile tags are compared with it to find
        /// the tile that gets the lock style.
        /// </summary>
        private string strClockBGImageFile;
        private System.Drawing.Color ColorHourHand;
        private System.Drawing.Color ColorMinuteHand;
        private System.Drawing.Color ColorSecondHand;
        private System.Drawing.Color ColorClockNumber;
        private System.Drawing.Color ColorHourMarker;
        private System.Drawing.Color ColorMinuteMarker;
        private System.Drawing.SolidBrush BrushHourHand;
        private System.Drawing.SolidBrush BrushMinuteHand;
        private System.Drawing.SolidBrush BrushSecondHand;
        private System.Drawing.SolidBrush BrushClockNumber;
        private System.Drawing.SolidBrush BrushHourMarker;
        private System.Drawing.SolidBrush BrushMinuteMarker;
        private System.Drawing.SolidBrush BrushClockCircle;
        /// <summary>
        /// When above zero, ClockLoopAsync stops rendering after more than 62 counted renders,
        /// except for passes at second 0 of each minute.
        /// </summary>
        private int nERP;
        /// <summary>
        /// Counts renders while nEnableERP is above zero; StartClock and any mouse move or press
        /// reset it to 0.
        /// </summary>
        private long lERPCount;
        private string strImageVideoFolder;
        /// <summary>
        /// Cancels the running ClockLoopAsync; StartClock replaces it, and StopClock cancels,
        /// disposes and clears it.
        /// </summary>
        private CancellationTokenSource _clockCts;
        private System.Drawing.Bitmap _clockBackgroundBitmap;
        /// <summary>
        /// Holds 0 or 1 and is set with Interlocked.Exchange; it is 1 while a clock frame is being
        /// rendered and sent, so a second render never overlaps.
        /// </summary>
        private int _clockBusyFlag;
        /// <summary>
        /// Horizontal extent handed to the renderer for centring the clock; style 6 uses two thirds
        /// of the LCD width.
        /// </summary>
        private int _clockLcdWidthUsed;
        /// <summary>
        /// Set while the control is visible; only then does UpdateOsdSnapshot push each clock frame
        /// to overlayImage on the UI thread.
        /// </summary>
        public bool bNeedUpdateUI;
        /// <summary>
        /// True while a video file or still image streams through VideoCallbackVideo_NewFrame; the
        /// clock loop then only refreshes the OSD snapshot and leaves sending to that callback.
        /// </summary>
        private bool bStreamVideo;
        private bool bStreamImage;
        /// <summary>
        /// Last frame prepared for the LCD; it is replaced and disposed only under frameLock.
        /// </summary>
        private System.Drawing.Bitmap latestStreamBitmap;
        /// <summary>
        /// Latest transparent clock frame, read by VideoCallbackVideo_NewFrame for merging; it is
        /// replaced and disposed only under osdLock.
        /// </summary>
        private System.Drawing.Bitmap nowOSDBitmap;
        /// <summary>
        /// Canvas and Graphics reused by RenderFrameForLcdDesktop across frames;
        /// EnsureDesktopCanvas recreates both when the target size changes.
        /// </summary>
        private System.Drawing.Bitmap _desktopCanvas;
        private System.Drawing.Graphics _desktopG;
        /// <summary>
        /// Toggled by StartOSD; on stop it is set to null, so the next start reads
        /// myOSDIntervalTime again.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer osdTimer;
        private bool bIsOSDTimer;
        private bool setHourHandColorBtn;
        private bool setIndexesColorBtn;
        private bool setsMinuteHandColorBtn;
        private bool setsHourMarkerColorBtn;
        private bool setsSecondHandColorBtn;
        private bool setsMinuteMarkerColorBtn;
        /// <summary>
        /// Set to 1 by a click on an image tile and 2 by a click on a video tile; SetTileLockState
        /// uses it to choose which delete handler to remove when locking.
        /// </summary>
        private int BkInt;
        /// <summary>
        /// Tile of the currently applied background; radioButtonNw holds the tile clicked last, and
        /// Button_Click_Apply does nothing when they are the same.
        /// </summary>
        private RadioButton radioButtonOd;

        private GAVideoFileFun videoFileCam = new GAVideoFileFun();
        private GAImageFileFun imageFileCam = new GAImageFileFun();
        private List<MyLCDPlayData> MyLCDPlayDataList = new List<MyLCDPlayData>();
        /// <summary>
        /// JPEG quality used for every real-time frame sent to the LCD.
        /// </summary>
        private int nLCDJpegQuality = 30;
        /// <summary>
        /// Size of the rendered clock and background, set by SetLCDSize from the device resolution.
        /// </summary>
        public int nLCDDisplayWidth = 480;
        public int nLCDDisplayHeight = 480;
        /// <summary>
        /// Size of the frames sent to the LCD; equals the display size unless _lcdProfiles has an
        /// entry for the display width.
        /// </summary>
        public int nLCDStreamWidth = 480;
        public int nLCDStreamHeight = 480;
        /// <summary>
        /// Passed to DrawClockHands; LoadSettings replaces it with the BaseExtension setting, which
        /// reads as 0 when the value is missing.
        /// </summary>
        private int nBaseExtension = 20;
        /// <summary>
        /// The constructor rebuilds this path from the process width, for example OSD_Clear480.png
        /// for a width of 480.
        /// </summary>
        private string clearImagePath = "pack://application:,,,/Img/LCDDisplay/OSD_Clear272.png";
        private string strUSB_pid = "";
        private string _VideoPath_now = "";
        private string _ImagePath_now = "";
        /// <summary>
        /// GetResourceAndHandle_By_PID replaces the video collection and cache with the ones owned
        /// by the device's main window, so thumbnail data is shared with that window.
        /// </summary>
        public Dictionary<string, VideoData> _LcdUIVideoCache_now = new Dictionary<string, VideoData>();
        public ObservableCollection<VideoData> _LcdUIVideoCollection_now = new ObservableCollection<VideoData>();
        public Dictionary<string, ImageData> _LcdUIImageCache_now = new Dictionary<string, ImageData>();
        public ObservableCollection<ImageData> _LcdUIImageCollection_now = new ObservableCollection<ImageData>();
        private string strMainName = "";
        private float nClockNumberFontSize = 28f;
        /// <summary>
        /// 0 letterboxes still images onto black in PerformActions; any other value crops them to
        /// fill. The default of 1 crops.
        /// </summary>
        private int nCropMethod = 1;
        /// <summary>
        /// Keyed by LCD width: a 1480-wide LCD streams 800 × 390 frames, while widths without an
        /// entry stream at full display size.
        /// </summary>
        private readonly Dictionary<int, LcdSizeProfile> _lcdProfiles = new Dictionary<int, LcdSizeProfile>
        {
            { 1480, new LcdSizeProfile { StreamWidth = 800, StreamHeight = 390 } },
            { 960, new LcdSizeProfile { StreamWidth = 960, StreamHeight = 480 } },
            { 2240, new LcdSizeProfile { StreamWidth = 896, StreamHeight = 432 } }
        };
        /// <summary>
        /// Device pixels per WPF unit from Get_MonitorScale, for example 1.5 at 144 DPI; clock font
        /// sizes are divided by it.
        /// </summary>
        private double scale = 1.0;
        private readonly object _clockLock = new object();
        /// <summary>
        /// Default clock geometry in pixels; EnsureClockLayoutUpdated resets these values and then
        /// overrides them per style.
        /// </summary>
        private int _numberRadius = 180;
        private int _ticksRadius = 220;
        private int _hourHandRadius = 120;
        private int _minuteHandRadius = 140;
        private int _secondHandRadius = 160;
        private int _circleRadius = 10;
        private float _clockNumberFontSizeReal = 28f;
        /// <summary>
        /// Layout key of the last EnsureClockLayoutUpdated run; -1 never matches, so the first
        /// render always computes the layout.
        /// </summary>
        private int _lastStyle = -1;
        private int _lastLcdWidth = -1;
        private int _lastLcdHeight = -1;
        private double _lastScale = -1.0;
        /// <summary>
        /// Where both locks are held, the order is frameLock then osdLock, as in
        /// VideoCallbackVideo_NewFrame; no path takes them the other way round.
        /// </summary>
        private readonly object frameLock = new object();
        private readonly object osdLock = new object();
        /// <summary>
        /// Seconds between OSD timer ticks, chosen in the combo box; it is read only when StartOSD
        /// creates the timer.
        /// </summary>
        private int myOSDIntervalTime = 1;
        private bool isMouseActive = true;
        private string DialogOpenFile_Image = "Image/Video Files(*.PNG;*.JPG;*.JPEG;*.GIF;*.MP4)|*.PNG;*.JPG;*.JPEG;*.GIF;*.MP4;*.MOV;*.AVI";
        /// <summary>
        /// Initial folder for the add-file dialog, read from the user's Shell Folders registry key;
        /// OpenFile_Back overwrites it with any non-empty folder passed in.
        /// </summary>
        private string MyPictures = Registry.GetValue("HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Shell Folders", "My Pictures", string.Empty).ToString();
        private string[] imageFiles = new string[0];
        private string[] mp4Files = new string[0];
        private RadioButton radioButtonNw = new RadioButton();
        /// <summary>
        /// Colour being edited through the RGB and hue controls; SetLcdColor keeps these values in
        /// step with the sliders.
        /// </summary>
        private byte InforColorR = 255;
        private byte InforColorG = 255;
        private byte InforColorB = 255;

        /// <summary>
        /// GDI call that returns a device capability; here it is called with LOGPIXELSX or
        /// LOGPIXELSY on the desktop device context.
        /// </summary>
        [DllImport("gdi32.dll", EntryPoint = "GetDeviceCaps")]
        private static extern int GetDeviceCaps(IntPtr hdc, int nIndex);

        /// <summary>
        /// InitializeComponent runs first because the following calls touch named controls. Device
        /// resources are bound from the PID before the display size is set, and the process width
        /// names the black background and clear overlay resources, for example BG_Black480.png. The
        /// clock is not started here; StartTheme starts it.
        /// </summary>
        public ClockStreamTheme(DalsaVio.SerialMessenger messenger, int Style, int mode = 0, string szPID = "")
        {
            InitializeComponent();
            _messenger = messenger;
            _Style = Style;
            _Mode = mode;
            strUSB_pid = szPID;
            GetResourceAndHandle_By_PID(strUSB_pid);
            backgroundMediaViewer.MediaOpened += BackgroundMediaViewer_MediaOpened;

            // Returns the physical LCD size, the process size used in resource names, and a frame
            // rate.
            var (lcdWidth, lcdHeight, processWidth, processHeight, fps) = GallaRo.DeviceResolutionMap.GetLCDUIResourceByPid(strUSB_pid);
            nRealLCDWidth = lcdWidth;
            nRealLCDHeight = lcdHeight;
            nProcessWidth = processWidth;
            nProcessHeight = processHeight;
            nFPS = fps;

            SetLCDSize(nRealLCDWidth, nRealLCDHeight);
            backgroundImage.Source = new BitmapImage(new Uri(string.Format("pack://application:,,,/Img/LCDDisplay/BG_Black{0}.png", nProcessWidth)));
            clearImagePath = string.Format("pack://application:,,,/Img/LCDDisplay/OSD_Clear{0}.png", nProcessWidth);
            LoadOSDIntervalTimeIntoComboBox();
            SetupContextMenu();
        }

        /// <summary>
        /// Builds the video and image folders under ResourceFolder/&lt;resolution&gt;/ and binds
        /// the video list and cache to the main window object stored under a fixed name in
        /// Application.Current.Properties. A PID with no case, or a main window that is not stored,
        /// leaves the current collections and strMainName unchanged. The image collection and cache
        /// are not rebound here.
        /// </summary>
        public void GetResourceAndHandle_By_PID(string pid)
        {
            string resolution = GallaRo.DeviceResolutionMap.GetResolutionByPid(pid);
            _VideoPath_now = System.IO.Path.Combine(GallaRo.AppLocalPaths.ResourceFolder, resolution, "video");
            _ImagePath_now = System.IO.Path.Combine(GallaRo.AppLocalPaths.ResourceFolder, resolution, "image");

            switch (pid)
            {
                case "B53D":
                    strMainName = "ChioneLCDMain";
                    // The lookup runs only while the field is null; once found, the same object is
                    // reused on later calls.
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
        /// Same binding as GetResourceAndHandle_By_PID, but keyed by style. Style 8 also depends on
        /// mode, and any other mode leaves the collections unchanged.
        /// </summary>
        public void GetResourceAndHandle_By_StyleAndID(int style, int mode, string pid)
        {
            // The folders still follow the PID, even though the main window is picked by style.
            string resolution = GallaRo.DeviceResolutionMap.GetResolutionByPid(pid);
            _VideoPath_now = System.IO.Path.Combine(GallaRo.AppLocalPaths.ResourceFolder, resolution, "video");
            _ImagePath_now = System.IO.Path.Combine(GallaRo.AppLocalPaths.ResourceFolder, resolution, "image");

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
        /// The clock is cancelled first, then streams stop and the preview player halts.
        /// StopAllStreamAsync is not awaited, so StopTheme returns while its 500 ms wait and
        /// black-image reset are still pending.
        /// </summary>
        public void StopTheme()
        {
            StopClock();
            StopAllStreamAsync();
            backgroundMediaViewer.Stop();
        }

        /// <summary>
        /// A non-null messenger replaces the stored one. Settings must load before DefaultState,
        /// which reads BrushHourHand, and before StartClock, whose renders use the brushes.
        /// Get_MonitorScale runs before rendering so the clock font is divided by the current DPI
        /// scale.
        /// </summary>
        public void StartTheme(DalsaVio.SerialMessenger messenger)
        {
            if (messenger != null)
                _messenger = messenger;

            // Device set-up runs only when the messenger reports it is connected. A device that
            // only supports streaming is resumed and switched into real-time display mode first.
            if (_messenger.Status())
            {
                if (_messenger.bOnlySupportStream)
                {
                    _messenger.SendPowerState(PowerState.pw_resume, false);
                    lCurrentQueueSN = _messenger.RealTimeDisplayMode(true);
                }
                // The same value 4 is also sent after device callbacks 989 and 991 and after the
                // convert dialog closes; 3 is sent before that dialog opens.
                SetOpen_Brightness_Rotation(4);
            }

            Get_MonitorScale();
            LoadSettings();
            DefaultState();
            StartClock();
            BackgroundInit();
        }

        /// <summary>
        /// True only when all four channels lie in 0..255; a failed check makes LoadSettings use
        /// its fixed default for that colour.
        /// </summary>
        private bool CheckColorValue(int red, int green, int blue, int alpha)
        {
            if (red < 0 || red > 255) return false;
            if (green < 0 || green > 255) return false;
            if (blue < 0 || blue > 255) return false;
            if (alpha < 0 || alpha > 255) return false;
            return true;
        }

        /// <summary>
        /// On first call, creates the registry settings manager under
        /// Software\&lt;APP_NAME&gt;\&lt;pid&gt;_LCD_Display\ClockTheme. It then loads folders,
        /// flags, font size and six colours, and rebuilds every brush that the next clock render
        /// uses. Finally it starts the saved background.
        /// </summary>
        private void LoadSettings()
        {
            if (settingsManager == null)
                settingsManager = new GallaRo.GACommonRegSettingsManager("Software\\" + GallaRo.OEMManager.Current.APP_NAME + "\\" + strUSB_pid + "_LCD_Display\\ClockTheme");

            if (settingsManager != null)
            {
                strImageVideoFolder = settingsManager.GetStringValue("ImageVideoFolder");
                nEnableERP = settingsManager.GetDWordValue("EnableERP").GetValueOrDefault();
                strClockBGImageFile = settingsManager.GetStringValue("ClockBGImageFile");
                // A missing or deleted background file falls back to Default_wallpaper02.jpg in
                // the device image folder.
                if (!File.Exists(strClockBGImageFile))
                    strClockBGImageFile = System.IO.Path.Combine(_ImagePath_now, "Default_wallpaper02.jpg");

                nUseRoman = settingsManager.GetDWordValue("RomanNumber").GetValueOrDefault();
                // Values outside 0..2 fall back to 0.
                if (nUseRoman < 0 || nUseRoman > 2)
                    nUseRoman = 0;

                nERP = settingsManager.GetDWordValue("ERP").GetValueOrDefault();
                nBaseExtension = settingsManager.GetDWordValue("BaseExtension").GetValueOrDefault();
                // A missing FontSize reads as 24, and values outside 8..24 also become 24; for
                // example, 30 becomes 24 and 6 becomes 24.
                nClockNumberFontSize = settingsManager.GetDWordValue("FontSize").GetValueOrDefault(24);
                if (nClockNumberFontSize < 8f || nClockNumberFontSize > 24f)
                    nClockNumberFontSize = 24f;
                // A missing CropMethod reads as 1.
                nCropMethod = settingsManager.GetDWordValue("CropMethod").GetValueOrDefault(1);

                // Each colour is stored as four channel values. If any channel is outside 0..255,
                // the whole colour is replaced by its default: 255,255,255 for most parts,
                // 254,254,254 for the second hand and 255,215,0 for the hour markers, all at alpha
                // 255.
                var (red, green, blue, alpha) = settingsManager.GetColorValue("Color_HourHand");
                if (CheckColorValue(red, green, blue, alpha))
                    ColorHourHand = System.Drawing.Color.FromArgb(alpha, red, green, blue);
                else
                    ColorHourHand = System.Drawing.Color.FromArgb(255, 255, 255, 255);
                BrushHourHand = new System.Drawing.SolidBrush(ColorHourHand);

                (red, green, blue, alpha) = settingsManager.GetColorValue("Color_MinuteHand");
                if (CheckColorValue(red, green, blue, alpha))
                    ColorMinuteHand = System.Drawing.Color.FromArgb(alpha, red, green, blue);
                else
                    ColorMinuteHand = System.Drawing.Color.FromArgb(255, 255, 255, 255);
                BrushMinuteHand = new System.Drawing.SolidBrush(ColorMinuteHand);

                (red, green, blue, alpha) = settingsManager.GetColorValue("Color_SecondHand");
                if (CheckColorValue(red, green, blue, alpha))
                    ColorSecondHand = System.Drawing.Color.FromArgb(alpha, red, green, blue);
                else
                    ColorSecondHand = System.Drawing.Color.FromArgb(255, 254, 254, 254);
                BrushSecondHand = new System.Drawing.SolidBrush(ColorSecondHand);

                (red, green, blue, alpha) = settingsManager.GetColorValue("Color_ClockNumber");
                if (CheckColorValue(red, green, blue, alpha))
                    ColorClockNumber = System.Drawing.Color.FromArgb(alpha, red, green, blue);
                else
                    ColorClockNumber = System.Drawing.Color.FromArgb(255, 255, 255, 255);
                BrushClockNumber = new System.Drawing.SolidBrush(ColorClockNumber);
                // The centre circle shares the clock-number colour, so both change together here
                // and in Ch_Slider_Color3_ValueChanged.
                BrushClockCircle = new System.Drawing.SolidBrush(ColorClockNumber);

                (red, green, blue, alpha) = settingsManager.GetColorValue("Color_HourMarker");
                if (CheckColorValue(red, green, blue, alpha))
                    ColorHourMarker = System.Drawing.Color.FromArgb(alpha, red, green, blue);
                else
                    ColorHourMarker = System.Drawing.Color.FromArgb(255, 255, 215, 0);
                BrushHourMarker = new System.Drawing.SolidBrush(ColorHourMarker);

                (red, green, blue, alpha) = settingsManager.GetColorValue("Color_MinuteMarker");
                if (CheckColorValue(red, green, blue, alpha))
                    ColorMinuteMarker = System.Drawing.Color.FromArgb(alpha, red, green, blue);
                else
                    ColorMinuteMarker = System.Drawing.Color.FromArgb(255, 255, 255, 255);
                BrushMinuteMarker = new System.Drawing.SolidBrush(ColorMinuteMarker);
            }

            // If the fallback wallpaper is also missing, the setting and label are cleared and no
            // background stream starts. Otherwise PlayStreamBGFile is started without awaiting, so
            // LoadSettings returns before the stream runs.
            if (strClockBGImageFile != null)
            {
                if (!File.Exists(strClockBGImageFile))
                {
                    strClockBGImageFile = "";
                    settingsManager.SetStringValue("ClockBGImageFile", strClockBGImageFile);
                    ClockBGFileText.Text = strClockBGImageFile;
                    return;
                }
                PlayStreamBGFile(strClockBGImageFile, nLCDDisplayWidth, nLCDDisplayHeight);
                ClockBGFileText.Text = strClockBGImageFile;
            }
        }

        /// <summary>
        /// Gives every stacked preview layer the same size, so the background, video, drawing
        /// canvas and overlay stay aligned.
        /// </summary>
        private void ResizeLCDLayers(double w, double h)
        {
            resizableGrid.Width = w;
            resizableGrid.Height = h;
            backgroundMediaViewer.Width = w;
            backgroundMediaViewer.Height = h;
            backgroundImage.Width = w;
            backgroundImage.Height = h;
            canvas.Width = w;
            canvas.Height = h;
            overlayImage.Width = w;
            overlayImage.Height = h;
        }

        /// <summary>
        /// Keeps the LCD aspect ratio at a fixed preview width: a 960 × 480 LCD has a ratio of 0.5,
        /// giving a 480 × 240 preview.
        /// </summary>
        private (int, int) CalcPreviewSize(int lcdW, int lcdH, int fixedPreviewWidth = 480)
        {
            double ratio = (double)lcdH / lcdW;
            int previewHeight = (int)Math.Round(fixedPreviewWidth * ratio);
            return (fixedPreviewWidth, previewHeight);
        }

        /// <summary>
        /// The display size drives rendering and the preview is fitted to 480 wide. The stream size
        /// comes from _lcdProfiles when the width matches, for example 960 → 960 × 480; otherwise
        /// it equals the display size.
        /// </summary>
        private void SetLCDSize(double width, double height)
        {
            nLCDDisplayWidth = (int)width;
            nLCDDisplayHeight = (int)height;
            int lcdWidth = nLCDDisplayWidth;
            int lcdHeight = nLCDDisplayHeight;

            var (previewWidth, previewHeight) = CalcPreviewSize(lcdWidth, lcdHeight, 480);
            ResizeLCDLayers(previewWidth, previewHeight);

            if (_lcdProfiles.TryGetValue(lcdWidth, out LcdSizeProfile profile))
            {
                nLCDStreamWidth = profile.StreamWidth;
                nLCDStreamHeight = profile.StreamHeight;
                return;
            }
            nLCDStreamWidth = lcdWidth;
            nLCDStreamHeight = lcdHeight;
        }

        /// <summary>
        /// Setting SelectedItem to the value 1 picks the first entry; the list order must match the
        /// index switch in OSDIntervalTimeComboBox_SelectionChanged.
        /// </summary>
        private void LoadOSDIntervalTimeIntoComboBox()
        {
            OSDIntervalTimeComboBox.ItemsSource = new List<int> { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 15, 20, 30, 60 };
            OSDIntervalTimeComboBox.SelectedItem = 1;
        }

        /// <summary>
        /// Receives a device result code. The work is posted to the UI thread with BeginInvoke
        /// because it updates text blocks and calls UI-bound methods. Codes not listed change only
        /// lProcessQueueSN.
        /// </summary>
        public void Messenger_DataReceived(int returncode, long lQueueSN, string ReceivedMessage)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // The serial number is stored before the switch because code 989 looks up its play
                // entry by it.
                if (returncode != 1000 | returncode != 2000)
                    lProcessQueueSN = lQueueSN;

                switch (returncode)
                {
                    // 989 applies the play entry matching this serial number and then sends 4 to
                    // the main window; 991 only sends 4.
                    case 989:
                        ProcessLCDPlayCallback(lProcessQueueSN);
                        SetOpen_Brightness_Rotation(4);
                        break;
                    case 991:
                        SetOpen_Brightness_Rotation(4);
                        break;
                    // 1000 carries the brightness value and 2000 the rotation angle as text; each
                    // is shown with its unit.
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
        /// Any non-zero value is true, so -1, 1 and 2 all map to true.
        /// </summary>
        public static bool IntToBool(int value)
        {
            return value != 0;
        }

        /// <summary>
        /// Writes one console line per connected screen. The factor comes from the desktop device
        /// context, so each screen supplies only the printed name.
        /// </summary>
        public static void PrintAllScreenScalingFactors()
        {
            foreach (System.Windows.Forms.Screen screen in System.Windows.Forms.Screen.AllScreens)
            {
                float scalingFactor = GetScreenScalingFactor(screen);
                Console.WriteLine(string.Format("Screen: {0}, Scaling Factor: {1}", screen.DeviceName, scalingFactor));
            }
        }

        /// <summary>
        /// M11 of TransformToDevice is the horizontal device-pixels-per-unit factor, for example
        /// 1.25 at 120 DPI. Before the main window has a presentation source, the scale falls back
        /// to 1.0. The result is also stored in scale for EnsureClockLayoutUpdated.
        /// </summary>
        private double Get_MonitorScale()
        {
            PresentationSource source = PresentationSource.FromVisual(Application.Current.MainWindow);
            if (source?.CompositionTarget != null)
            {
                var transform = source.CompositionTarget.TransformToDevice;
                scale = transform.M11;
                return scale;
            }
            scale = 1.0;
            return scale;
        }

        /// <summary>
        /// Reads the logical vertical DPI of the desktop, so 120 DPI gives 120 / 96 = 1.25. The DC
        /// is released before the Graphics is disposed.
        /// </summary>
        public static float GetScreenScalingFactor0()
        {
            System.Drawing.Graphics graphics = System.Drawing.Graphics.FromHwnd(IntPtr.Zero);
            IntPtr hdc = graphics.GetHdc();
            int logicalDpi = GetDeviceCaps(hdc, LOGPIXELSY);
            float scalingFactor = logicalDpi / 96f;
            graphics.ReleaseHdc(hdc);
            graphics.Dispose();
            return scalingFactor;
        }

        /// <summary>
        /// Same calculation with the horizontal DPI; the using block disposes the Graphics after
        /// the DC is released.
        /// </summary>
        public static float GetScreenScalingFactor(System.Windows.Forms.Screen screen)
        {
            using (System.Drawing.Graphics graphics = System.Drawing.Graphics.FromHwnd(IntPtr.Zero))
            {
                IntPtr hdc = graphics.GetHdc();
                int logicalDpi = GetDeviceCaps(hdc, LOGPIXELSX);
                graphics.ReleaseHdc(hdc);
                return logicalDpi / 96f;
            }
        }

        /// <summary>
        /// Cancels any previous loop before starting a new one with a fresh token, and resets the
        /// idle counter so the clock renders again at once. The loop runs on the thread pool and is
        /// not awaited.
        /// </summary>
        public void StartClock()
        {
            StopClock();
            lERPCount = 0L;
            _clockCts = new CancellationTokenSource();
            CancellationToken token = _clockCts.Token;
            Task.Run(() => ClockLoopAsync(token));
        }

        /// <summary>
        /// Errors from cancelling or disposing the token source are swallowed. Clearing the busy
        /// flag lets the next loop render right away, and the cached background bitmap is released
        /// under _clockLock.
        /// </summary>
        private void StopClock()
        {
            try
            {
                _clockCts?.Cancel();
                _clockCts?.Dispose();
                _clockCts = null;
            }
            catch
            {
            }

            Interlocked.Exchange(ref _clockBusyFlag, 0);

            lock (_clockLock)
            {
                _clockBackgroundBitmap?.Dispose();
                _clockBackgroundBitmap = null;
            }
        }

        /// <summary>
        /// Waits in steps of at most 50 ms and checks the token between steps, so cancellation is
        /// noticed within about 50 ms; 1000 ms is 20 steps. It returns normally on cancellation
        /// instead of throwing.
        /// </summary>
        private async Task DelayWithCancelCheck(int milliseconds, CancellationToken token)
        {
            int remaining = milliseconds;
            while (remaining > 0 && !token.IsCancellationRequested)
            {
                int step = Math.Min(50, remaining);
                await Task.Delay(step);
                remaining -= step;
            }
        }

        /// <summary>
        /// Each pass checks, in order, the device connection, the idle ERP pause, the messenger
        /// queue depth and the busy flag, and retries after a short wait when any check fails.
        /// Otherwise it renders one clock frame, stores it as the OSD snapshot and, when no file
        /// stream runs, sends it over the still background. Exceptions in a pass are swallowed, so
        /// the loop runs until cancelled.
        /// </summary>
        private async Task ClockLoopAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // While the device is disconnected, the loop polls every 500 ms instead of
                    // rendering.
                    if (_messenger == null || !_messenger.Status())
                    {
                        await DelayWithCancelCheck(500, token);
                        continue;
                    }

                    // With ERP on and more than 62 renders since the last mouse activity, only
                    // passes at second 0 go on to render, giving about one frame per minute.
                    if (nERP > 0 && DateTime.Now.Second != 0 && lERPCount > 62L)
                    {
                        isMouseActive = false;
                        await DelayWithCancelCheck(200, token);
                        continue;
                    }

                    // Two or more pending messages mean the device is behind, so this pass retries
                    // after 50 ms instead of adding more.
                    if (_messenger.GetQueueCount() >= 2)
                    {
                        await DelayWithCancelCheck(50, token);
                        continue;
                    }

                    // Exchange returns the previous value; 1 means another render holds the flag,
                    // so this pass waits 10 ms.
                    if (Interlocked.Exchange(ref _clockBusyFlag, 1) == 1)
                    {
                        await DelayWithCancelCheck(10, token);
                        continue;
                    }

                    // osdFrame stays owned by this method and is disposed in finally; the clone
                    // passed on is owned and disposed by the callee.
                    System.Drawing.Bitmap osdFrame = null;
                    try
                    {
                        osdFrame = RenderClockFrame_ForOSD();
                        UpdateOsdSnapshot(osdFrame);
                        // During a file stream, the snapshot reaches the LCD through
                        // VideoCallbackVideo_NewFrame, so this path sends only when neither stream
                        // flag is set.
                        if (!bStreamVideo && !bStreamImage)
                            ProcessOSD_NewFrame_WithOwnership((System.Drawing.Bitmap)osdFrame.Clone());
                    }
                    finally
                    {
                        Interlocked.Exchange(ref _clockBusyFlag, 0);
                        osdFrame?.Dispose();
                    }
                }
                catch (Exception)
                {
                }

                // Runs after every pass that reaches the end, including passes that threw, so
                // frames come about once per second plus render time.
                await DelayWithCancelCheck(1000, token);
            }
        }

        /// <summary>
        /// Recomputes the geometry only when the style, display size or DPI scale changed; the font
        /// size setting is not part of this key. The base font is nClockNumberFontSize / 96 × 84 /
        /// scale, so 24 at scale 1.0 gives 21 and at scale 1.5 gives 14. Styles 2 and 8 halve it,
        /// styles 4 and 5 multiply it by 1.5, and style 6 multiplies it by 2.5.
        /// </summary>
        private void EnsureClockLayoutUpdated()
        {
            if (_Style == _lastStyle && nLCDDisplayWidth == _lastLcdWidth && nLCDDisplayHeight == _lastLcdHeight && Math.Abs(scale - _lastScale) < 0.0001)
                return;

            _lastStyle = _Style;
            _lastLcdWidth = nLCDDisplayWidth;
            _lastLcdHeight = nLCDDisplayHeight;
            _lastScale = scale;

            _numberRadius = 180;
            _ticksRadius = 220;
            _hourHandRadius = 120;
            _minuteHandRadius = 140;
            _secondHandRadius = 160;
            _circleRadius = 10;
            _clockLcdWidthUsed = nLCDDisplayWidth;
            _clockNumberFontSizeReal = (float)(nClockNumberFontSize / 96.0 * 84.0 / scale);

            switch (_Style)
            {
                case 8:
                    _numberRadius = 90;
                    _ticksRadius = 115;
                    _hourHandRadius = 65;
                    _minuteHandRadius = 75;
                    _secondHandRadius = 85;
                    _circleRadius = 10;
                    _clockNumberFontSizeReal = (float)(nClockNumberFontSize / 2.0 / 96.0 * 84.0 / scale);
                    _clockLcdWidthUsed = nLCDDisplayWidth;
                    break;
                case 2:
                    _numberRadius = 100;
                    _ticksRadius = 125;
                    _hourHandRadius = 75;
                    _minuteHandRadius = 85;
                    _secondHandRadius = 95;
                    _circleRadius = 5;
                    _clockNumberFontSizeReal = (float)(nClockNumberFontSize / 2.0 / 96.0 * 84.0 / scale);
                    _clockLcdWidthUsed = nLCDDisplayWidth;
                    break;
                case 4:
                    _numberRadius = 270;
                    _ticksRadius = 330;
                    _hourHandRadius = 180;
                    _minuteHandRadius = 210;
                    _secondHandRadius = 240;
                    _circleRadius = 15;
                    _clockNumberFontSizeReal = (float)(nClockNumberFontSize / 96.0 * 84.0 / scale * 1.5);
                    _clockLcdWidthUsed = nLCDDisplayWidth;
                    break;
                case 5:
                    _clockNumberFontSizeReal = (float)(nClockNumberFontSize / 96.0 * 84.0 / scale * 1.5);
                    _clockLcdWidthUsed = nLCDDisplayWidth;
                    break;
                case 6:
                    _numberRadius = 360;
                    _ticksRadius = 440;
                    _hourHandRadius = 240;
                    _minuteHandRadius = 280;
                    _secondHandRadius = 320;
                    _circleRadius = 20;
                    _clockNumberFontSizeReal = (float)(nClockNumberFontSize / 96.0 * 84.0 / scale * 2.5);
                    // Style 6 draws within two thirds of the width, for example 2240 × 2 / 3 =
                    // 1493 in integer arithmetic.
                    _clockLcdWidthUsed = nLCDDisplayWidth * 2 / 3;
                    break;
                default:
                    _clockLcdWidthUsed = nLCDDisplayWidth;
                    break;
            }
        }

        /// <summary>
        /// Returns a new premultiplied-ARGB bitmap at display size, owned by the caller. The
        /// transparent clear lets the clock sit over any background. The draw order puts the hands
        /// over the numbers and ticks, with the centre circle last on top.
        /// </summary>
        private System.Drawing.Bitmap RenderClockFrame_ForOSD()
        {
            EnsureClockLayoutUpdated();

            var frame = new System.Drawing.Bitmap(nLCDDisplayWidth, nLCDDisplayHeight, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            using (System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(frame))
            {
                graphics.Clear(System.Drawing.Color.Transparent);
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                graphics.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;

                DateTime now = DateTime.Now;
                GACommonClockRenderer.DrawNumbers(graphics, _numberRadius, BrushClockNumber, (int)_clockNumberFontSizeReal, _clockLcdWidthUsed, nLCDDisplayHeight, IntToBool(nUseRoman));
                GACommonClockRenderer.DrawClockTicks(graphics, _ticksRadius, BrushHourMarker, BrushMinuteMarker, _clockLcdWidthUsed, nLCDDisplayHeight);

                // erpMode switches to 1 once more than 60 renders have passed with ERP on, that
                // is, on the 62nd frame after a reset; DrawClockHands receives it.
                int erpMode = 0;
                if (nEnableERP > 0)
                {
                    if (lERPCount > 60L)
                        erpMode = 1;
                    lERPCount++;
                }

                GACommonClockRenderer.DrawClockHands(graphics, now, _hourHandRadius, BrushHourHand, _minuteHandRadius, BrushMinuteHand, _secondHandRadius, BrushSecondHand, _clockLcdWidthUsed, nLCDDisplayHeight, nBaseExtension, erpMode);
                GACommonClockRenderer.DrawCenterCircle(graphics, _circleRadius, BrushClockCircle, _clockLcdWidthUsed, nLCDDisplayHeight);
            }
            return frame;
        }

        /// <summary>
        /// Stores a clone as nowOSDBitmap under osdLock and disposes the old one only after the
        /// swap, so readers never see a disposed snapshot. The caller keeps ownership of
        /// newOsdFrame. When the control is visible, a second clone goes to the UI thread, and
        /// Dispatcher.Invoke blocks the calling thread until the overlay is set and that clone is
        /// disposed.
        /// </summary>
        private void UpdateOsdSnapshot(System.Drawing.Bitmap newOsdFrame)
        {
            if (newOsdFrame == null)
                return;

            lock (osdLock)
            {
                System.Drawing.Bitmap oldFrame = nowOSDBitmap;
                nowOSDBitmap = (System.Drawing.Bitmap)newOsdFrame.Clone();
                oldFrame?.Dispose();
            }

            if (bNeedUpdateUI)
            {
                var uiBitmap = (System.Drawing.Bitmap)newOsdFrame.Clone();
                Dispatcher.Invoke(() =>
                {
                    overlayImage.Source = GACommonMedia.ToBitmapImage(uiBitmap);
                    uiBitmap.Dispose();
                });
            }
        }

        /// <summary>
        /// Takes ownership of bitmap. In stream mode it only refreshes the snapshot and disposes
        /// bitmap in finally; otherwise ownership passes on, and the local is set to null so
        /// finally does not dispose it again.
        /// </summary>
        private void ProcessOSD_NewFrame_WithOwnership(System.Drawing.Bitmap bitmap)
        {
            if (bitmap == null)
                return;

            try
            {
                if (bStreamVideo || bStreamImage)
                {
                    UpdateOsdSnapshot(bitmap);
                }
                else
                {
                    UpdateOSD_And_BackgroundImageFile_WithOwnership(bitmap, strClockBGImageFile, nLCDDisplayWidth, nLCDDisplayHeight);
                    bitmap = null;
                }
            }
            finally
            {
                bitmap?.Dispose();
            }
        }

        /// <summary>
        /// Takes ownership of osdBitmap and disposes it on every path. The background file is read,
        /// resized and cropped from disk on each call, about once a second. Only .jpg, .jpeg, .png
        /// and .bmp count, so an MP4 or empty path sends the clock alone. The composed frame is
        /// handed to VideoCallbackOSD_NewFrame_WithOwnership, which then owns it.
        /// </summary>
        private void UpdateOSD_And_BackgroundImageFile_WithOwnership(System.Drawing.Bitmap osdBitmap, string filePath, int newWidth, int newHeight)
        {
            if (osdBitmap == null)
                return;

            System.Drawing.Bitmap frame = null;
            System.Drawing.Bitmap background = null;
            try
            {
                byte[] backgroundData = null;
                // The ?? "" keeps GetExtension from receiving null when no background is set.
                string extension = System.IO.Path.GetExtension(filePath ?? "").ToLower();
                if (!string.IsNullOrEmpty(filePath))
                {
                    if (extension == ".jpg" || extension == ".jpeg" || extension == ".png" || extension == ".bmp")
                        backgroundData = GACommonMedia.ResizeAndCropImage(filePath, newWidth, newHeight, false, null);
                }

                if (backgroundData != null)
                {
                    using (var stream = new MemoryStream(backgroundData))
                    {
                        background = new System.Drawing.Bitmap(stream);
                        frame = CombineOSDOnBackground(background, osdBitmap, 0.85f);
                    }
                }
                else
                {
                    frame = (System.Drawing.Bitmap)osdBitmap.Clone();
                }

                VideoCallbackOSD_NewFrame_WithOwnership(frame);
                frame = null;
            }
            finally
            {
                osdBitmap.Dispose();
                background?.Dispose();
                frame?.Dispose();
            }
        }

        /// <summary>
        /// Matrix33 scales the alpha channel, so the clock is drawn at 85 percent of its own
        /// opacity: a fully opaque pixel lands at about 217 of 255. The OSD is stretched to the
        /// background size, and the result is a new bitmap owned by the caller.
        /// </summary>
        private System.Drawing.Bitmap CombineOSDOnBackground(System.Drawing.Bitmap bgBitmap, System.Drawing.Bitmap osdBitmap, float opacity)
        {
            var combined = new System.Drawing.Bitmap(bgBitmap.Width, bgBitmap.Height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            using (System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(combined))
            {
                graphics.DrawImage(bgBitmap, 0, 0, bgBitmap.Width, bgBitmap.Height);

                var colorMatrix = new ColorMatrix { Matrix33 = opacity };
                var imageAttributes = new ImageAttributes();
                imageAttributes.SetColorMatrix(colorMatrix, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);

                var destRect = new System.Drawing.Rectangle(0, 0, bgBitmap.Width, bgBitmap.Height);
                graphics.DrawImage(osdBitmap, destRect, 0, 0, osdBitmap.Width, osdBitmap.Height, System.Drawing.GraphicsUnit.Pixel, imageAttributes);
            }
            return combined;
        }

        /// <summary>
        /// Takes ownership of bitmap and disposes it. Under frameLock, the previous LCD frame is
        /// disposed and replaced by a freshly scaled copy. A clone is taken so that JPEG encoding
        /// and sending happen outside the lock. A frame is sent only when the queue is empty;
        /// otherwise it is dropped.
        /// </summary>
        private void VideoCallbackOSD_NewFrame_WithOwnership(System.Drawing.Bitmap bitmap)
        {
            if (bitmap == null)
                return;

            System.Drawing.Bitmap source = bitmap;
            System.Drawing.Bitmap sendFrame = null;
            try
            {
                lock (frameLock)
                {
                    latestStreamBitmap?.Dispose();
                    latestStreamBitmap = RenderFrameForLcd(source, nLCDStreamWidth, nLCDStreamHeight, _videoScaleMode);
                    sendFrame = (System.Drawing.Bitmap)latestStreamBitmap.Clone();
                }

                if (_messenger != null && _messenger.Status() && _messenger.GetQueueCount() < 1)
                {
                    byte[] jpgBuffer = GACommonMedia.ConvertBitmapToJpgBuffer(sendFrame, nLCDJpegQuality);
                    try
                    {
                        // Send failures are ignored, and the queue serial number is updated only
                        // on success.
                        lCurrentQueueSN = _messenger.SendRealTimeDataBuf(jpgBuffer);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception in VideoCallbackOSD_NewFrame: " + ex.Message);
            }
            finally
            {
                source?.Dispose();
                sendFrame?.Dispose();
            }
        }

        /// <summary>
        /// Tracks visibility, so UpdateOsdSnapshot converts frames for the preview only while the
        /// control is shown.
        /// </summary>
        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            Console.WriteLine(string.Format("{0}: AlbumStreamTheme: VisibleChanged {1} -> {2}", GallaRo.OEMManager.Current.APP_NAME, (bool)e.OldValue, (bool)e.NewValue));
            bool oldValue = (bool)e.OldValue;
            bool newValue = (bool)e.NewValue;
            if (!oldValue && newValue)
            {
                bNeedUpdateUI = true;
                return;
            }
            if (oldValue && !newValue)
                bNeedUpdateUI = false;
        }

        /// <summary>
        /// Draws osd over video in place with SourceOver blending, stretched to the video size;
        /// transparent clock pixels leave the video visible. The caller keeps ownership of both
        /// bitmaps.
        /// </summary>
        private void MergeVideoAndOsdInPlace(System.Drawing.Bitmap video, System.Drawing.Bitmap osd)
        {
            if (video == null || osd == null)
                return;

            using (System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(video))
            {
                graphics.CompositingMode = CompositingMode.SourceOver;
                graphics.CompositingQuality = CompositingQuality.HighSpeed;
                graphics.SmoothingMode = SmoothingMode.HighSpeed;
                graphics.InterpolationMode = InterpolationMode.HighQualityBilinear;
                graphics.DrawImage(osd, 0, 0, video.Width, video.Height);
            }
        }

        /// <summary>
        /// Frame callback registered with the image and video file players; the incoming bitmap is
        /// cloned because the player keeps ownership of it. Under frameLock, the frame is scaled
        /// for the LCD, and the latest clock snapshot is cloned under osdLock and merged on top.
        /// The result becomes latestStreamBitmap and is sent only while a stream flag is set and
        /// the queue is empty.
        /// </summary>
        private void VideoCallbackVideo_NewFrame(object sender, System.Drawing.Bitmap bitmap)
        {
            lock (frameLock)
            {
                latestStreamBitmap?.Dispose();
                using (var frameCopy = (System.Drawing.Bitmap)bitmap.Clone())
                {
                    System.Drawing.Bitmap lcdFrame = RenderFrameForLcdDesktop(frameCopy, nLCDStreamWidth, nLCDStreamHeight, _videoScaleMode);

                    System.Drawing.Bitmap osdFrame = null;
                    lock (osdLock)
                    {
                        // Cloning inside osdLock lets the clock loop swap nowOSDBitmap while the
                        // merge works on a private copy.
                        if (nowOSDBitmap != null)
                            osdFrame = (System.Drawing.Bitmap)nowOSDBitmap.Clone();
                    }

                    if (osdFrame != null)
                    {
                        MergeVideoAndOsdInPlace(lcdFrame, osdFrame);
                        osdFrame.Dispose();
                    }

                    latestStreamBitmap = lcdFrame;

                    if (_messenger != null && _messenger.Status() && (bStreamVideo || bStreamImage) && _messenger.GetQueueCount() < 1)
                    {
                        byte[] jpgBuffer = GACommonMedia.ConvertBitmapToJpgBuffer(lcdFrame, nLCDJpegQuality);
                        try
                        {
                            lCurrentQueueSN = _messenger.SendRealTimeDataBuf(jpgBuffer);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Recreates the canvas and its Graphics only when the target size changes, disposing the
        /// old pair first.
        /// </summary>
        private void EnsureDesktopCanvas(int targetW, int targetH)
        {
            if (_desktopCanvas == null || _desktopCanvas.Width != targetW || _desktopCanvas.Height != targetH)
            {
                _desktopG?.Dispose();
                _desktopCanvas?.Dispose();
                _desktopCanvas = new System.Drawing.Bitmap(targetW, targetH);
                _desktopG = System.Drawing.Graphics.FromImage(_desktopCanvas);
                // SourceCopy overwrites pixels instead of blending, and bilinear filtering trades
                // quality for speed on every video frame.
                _desktopG.CompositingMode = CompositingMode.SourceCopy;
                _desktopG.CompositingQuality = CompositingQuality.HighSpeed;
                _desktopG.SmoothingMode = SmoothingMode.None;
                _desktopG.InterpolationMode = InterpolationMode.Bilinear;
                _desktopG.PixelOffsetMode = PixelOffsetMode.HighSpeed;
            }
        }

        /// <summary>
        /// Draws into the shared canvas and returns a clone, so the caller owns the result while
        /// the canvas is reused. FillCrop stretches a centred source region over the whole target.
        /// FitNoUpscale centres the source at its native size when it fits and otherwise shrinks it
        /// to fit; the default mode also fits but may enlarge. Uncovered areas stay black.
        /// </summary>
        private System.Drawing.Bitmap RenderFrameForLcdDesktop(System.Drawing.Bitmap originalBitmap, int targetW, int targetH, VideoScaleMode mode)
        {
            int sourceW = originalBitmap.Width;
            int sourceH = originalBitmap.Height;

            EnsureDesktopCanvas(targetW, targetH);
            _desktopG.Clear(System.Drawing.Color.Black);

            switch (mode)
            {
                case VideoScaleMode.FillCrop:
                {
                    var (x1, y1, x2, y2) = GACommonMedia.GetCenteredMaxRatioArea(sourceW, sourceH, targetW, targetH);
                    var srcRect = new System.Drawing.Rectangle(x1, y1, x2 - x1, y2 - y1);
                    var destRect = new System.Drawing.Rectangle(0, 0, targetW, targetH);
                    _desktopG.DrawImage(originalBitmap, destRect, srcRect, System.Drawing.GraphicsUnit.Pixel);
                    break;
                }
                case VideoScaleMode.FitNoUpscale:
                {
                    int drawW, drawH;
                    // For example, 1920 × 1080 into 960 × 480 gives ratios of 1.78 and 2.0, so the
                    // height limits: drawH is 480, drawW is 853, and offsetX is (960 − 853) / 2 =
                    // 53.
                    if (sourceW <= targetW && sourceH <= targetH)
                    {
                        drawW = sourceW;
                        drawH = sourceH;
                    }
                    else
                    {
                        float sourceRatio = (float)sourceW / sourceH;
                        float targetRatio = (float)targetW / targetH;
                        if (sourceRatio > targetRatio)
                        {
                            drawW = targetW;
                            drawH = (int)(targetW / sourceRatio);
                        }
                        else
                        {
                            drawH = targetH;
                            drawW = (int)(targetH * sourceRatio);
                        }
                    }
                    int offsetX = (targetW - drawW) / 2;
                    int offsetY = (targetH - drawH) / 2;
                    _desktopG.DrawImage(originalBitmap, offsetX, offsetY, drawW, drawH);
                    break;
                }
                default:
                {
                    // Unlike FitNoUpscale, this path scales small sources up: 320 × 240 into 480 ×
                    // 480 gives 480 × 360 with an offsetY of 60.
                    float sourceRatio = (float)sourceW / sourceH;
                    float targetRatio = (float)targetW / targetH;
                    int drawW, drawH;
                    if (sourceRatio > targetRatio)
                    {
                        drawW = targetW;
                        drawH = (int)(targetW / sourceRatio);
                    }
                    else
                    {
                        drawH = targetH;
                        drawW = (int)(targetH * sourceRatio);
                    }
                    int offsetX = (targetW - drawW) / 2;
                    int offsetY = (targetH - drawH) / 2;
                    _desktopG.DrawImage(originalBitmap, offsetX, offsetY, drawW, drawH);
                    break;
                }
            }

            return (System.Drawing.Bitmap)_desktopCanvas.Clone();
        }

        /// <summary>
        /// Scales a bitmap to the target size. It always returns a new bitmap.
        /// </summary>
        private System.Drawing.Bitmap RenderFrameForLcd(System.Drawing.Bitmap originalBitmap, int targetW, int targetH, VideoScaleMode mode)
        {
            int sourceW = originalBitmap.Width;
            int sourceH = originalBitmap.Height;

            switch (mode)
            {
                case VideoScaleMode.FillCrop:
                {
                    var (x1, y1, x2, y2) = GACommonMedia.GetCenteredMaxRatioArea(sourceW, sourceH, targetW, targetH);
                    var cropRect = new System.Drawing.Rectangle(x1, y1, x2 - x1, y2 - y1);
                    // The crop is copied first and then scaled with bicubic filtering into a new
                    // black-cleared bitmap; this slower path serves the clock-over-background
                    // frames rather than video frames.
                    using (System.Drawing.Bitmap cropped = originalBitmap.Clone(cropRect, originalBitmap.PixelFormat))
                    {
                        var result = new System.Drawing.Bitmap(targetW, targetH);
                        using (System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(result))
                        {
                            graphics.Clear(System.Drawing.Color.Black);
                            graphics.CompositingQuality = CompositingQuality.HighQuality;
                            graphics.SmoothingMode = SmoothingMode.HighQuality;
                            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                            graphics.DrawImage(cropped, 0, 0, targetW, targetH);
                        }
                        return result;
                    }
                }
                case VideoScaleMode.FitNoUpscale:
                {
                    var result = new System.Drawing.Bitmap(targetW, targetH);
                    using (System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(result))
                    {
                        graphics.Clear(System.Drawing.Color.Black);
                        graphics.CompositingQuality = CompositingQuality.HighQuality;
                        graphics.SmoothingMode = SmoothingMode.HighQuality;
                        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;

                        int drawW, drawH;
                        if (sourceW <= targetW && sourceH <= targetH)
                        {
                            drawW = sourceW;
                            drawH = sourceH;
                        }
                        else
                        {
                            float sourceRatio = (float)sourceW / sourceH;
                            float targetRatio = (float)targetW / targetH;
                            if (sourceRatio > targetRatio)
                            {
                                drawW = targetW;
                                drawH = (int)(targetW / sourceRatio);
                            }
                            else
                            {
                                drawH = targetH;
                                drawW = (int)(targetH * sourceRatio);
                            }
                        }
                        int offsetX = (targetW - drawW) / 2;
                        int offsetY = (targetH - drawH) / 2;
                        graphics.DrawImage(originalBitmap, offsetX, offsetY, drawW, drawH);
                    }
                    return result;
                }
                default:
                {
                    var result = new System.Drawing.Bitmap(targetW, targetH);
                    using (System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(result))
                    {
                        graphics.Clear(System.Drawing.Color.Black);
                        graphics.CompositingQuality = CompositingQuality.HighQuality;
                        graphics.SmoothingMode = SmoothingMode.HighQuality;
                        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;

                        float sourceRatio = (float)sourceW / sourceH;
                        float targetRatio = (float)targetW / targetH;
                        int drawW, drawH;
                        if (sourceRatio > targetRatio)
                        {
                            drawW = targetW;
                            drawH = (int)(targetW / sourceRatio);
                        }
                        else
                        {
                            drawH = targetH;
                            drawW = (int)(targetH * sourceRatio);
                        }
                        int offsetX = (targetW - drawW) / 2;
                        int offsetY = (targetH - drawH) / 2;
                        graphics.DrawImage(originalBitmap, offsetX, offsetY, drawW, drawH);
                    }
                    return result;
                }
            }
        }

        /// <summary>
        /// The flags are cleared first so frame callbacks stop sending; then the preview is pointed
        /// at a clear image and both file players stop. After a 500 ms wait, the background and
        /// overlay are set to black.
        /// </summary>
        private async Task StopAllStreamAsync()
        {
            bStreamVideo = false;
            bStreamImage = false;
            backgroundMediaViewer.Source = new Uri(string.Format("pack://application:,,,/Img/LCDDisplay/OSD_Clear{0}.png", nProcessWidth));
            backgroundMediaViewer.Stop();

            if (videoFileCam != null && videoFileCam.IsRunning())
                videoFileCam.Stop();
            if (imageFileCam != null && imageFileCam.IsRunning())
                imageFileCam.Stop();

            await Task.Delay(500);

            backgroundImage.Source = new BitmapImage(new Uri(string.Format("pack://application:,,,/Img/LCDDisplay/BG_Black{0}.png", nProcessWidth)));
            overlayImage.Source = new BitmapImage(new Uri(string.Format("pack://application:,,,/Img/LCDDisplay/BG_Black{0}.png", nProcessWidth)));
        }

        /// <summary>
        /// After StopAllStreamAsync the player is normally idle, so the first branch runs. The
        /// stream flag is set before StartSingle so the first frame is sent, the file becomes the
        /// active background, and the preview shows it under a clear overlay. The else branch,
        /// reached only if the player still runs, stops it and blanks the preview instead.
        /// </summary>
        private async Task PlayStreamImageFile(string filePath, int newWidth, int newHeight)
        {
            await StopAllStreamAsync();

            if (imageFileCam == null)
                return;

            if (!imageFileCam.IsRunning())
            {
                bStreamImage = true;
                imageFileCam.StartSingle(filePath, FrameCallbackFormat.Bitmap, null, new BitmapFrameHandler(VideoCallbackVideo_NewFrame), 1000, true, 0, ImagePlayMode.ContinuousClock);
                strClockBGImageFile = filePath;
                overlayImage.Source = new BitmapImage(new Uri(string.Format("pack://application:,,,/Img/LCDDisplay/OSD_Clear{0}.png", nProcessWidth)));
                backgroundImage.Source = new BitmapImage(new Uri(strClockBGImageFile, UriKind.Absolute));
            }
            else
            {
                bStreamImage = false;
                imageFileCam.Stop();
                await Task.Delay(100);
                backgroundImage.Source = new BitmapImage(new Uri(string.Format("pack://application:,,,/Img/LCDDisplay/BG_Black{0}.png", nProcessWidth)));
                overlayImage.Source = new BitmapImage(new Uri(string.Format("pack://application:,,,/Img/LCDDisplay/BG_Black{0}.png", nProcessWidth)));
            }
        }

        /// <summary>
        /// Only logs the finished path; no state changes here.
        /// </summary>
        private void VideoFileCam_OnVideoFinished(string path)
        {
            Console.WriteLine(GallaRo.OEMManager.Current.APP_NAME + ": 播放完畢：" + path);
        }

        /// <summary>
        /// Streams an MP4 to the LCD through videoFileCam while backgroundMediaViewer plays the
        /// same file in the preview; the two run independently. Removing the finished and ended
        /// handlers before adding them keeps exactly one subscription across repeated calls.
        /// </summary>
        private async Task PlayStreamVideoFile(string filePath, int newWidth, int newHeight)
        {
            await StopAllStreamAsync();

            if (videoFileCam == null)
                return;

            videoFileCam.OnVideoFinished -= VideoFileCam_OnVideoFinished;
            videoFileCam.OnVideoFinished += VideoFileCam_OnVideoFinished;

            if (!videoFileCam.IsRunning())
            {
                bStreamVideo = true;
                videoFileCam.StartSingle(filePath, FrameCallbackFormat.Bitmap, null, new BitmapFrameHandler(VideoCallbackVideo_NewFrame), 524288, true, 1.0, true);
                videoFileCam.SetSpeedMultiplier(1.0);

                var videoUri = new Uri(filePath);
                string clearImage = clearImagePath;
                // clearImagePath and the formatted path below name the same clear overlay, since
                // the constructor built clearImagePath from nProcessWidth.
                backgroundImage.Source = new BitmapImage(new Uri(clearImage, UriKind.Absolute));
                strClockBGImageFile = filePath;
                overlayImage.Source = new BitmapImage(new Uri(string.Format("pack://application:,,,/Img/LCDDisplay/OSD_Clear{0}.png", nProcessWidth)));
                backgroundImage.Source = new BitmapImage(new Uri(string.Format("pack://application:,,,/Img/LCDDisplay/OSD_Clear{0}.png", nProcessWidth)));
                backgroundMediaViewer.Source = videoUri;
                backgroundMediaViewer.MediaEnded -= backgroundMediaElement_MediaEnded;
                backgroundMediaViewer.MediaEnded += backgroundMediaElement_MediaEnded;
                backgroundMediaViewer.Play();
            }
            else
            {
                bStreamVideo = false;
                videoFileCam.Stop();
                await Task.Delay(100);
                backgroundImage.Source = new BitmapImage(new Uri(string.Format("pack://application:,,,/Img/LCDDisplay/BG_Black{0}.png", nProcessWidth)));
                overlayImage.Source = new BitmapImage(new Uri(string.Format("pack://application:,,,/Img/LCDDisplay/BG_Black{0}.png", nProcessWidth)));
            }
        }

        /// <summary>
        /// Routes by extension: still images go to PlayStreamImageFile and .mp4 files to
        /// PlayStreamVideoFile, returning true once started. Other types such as .mov or .gif, a
        /// missing file, or any exception return false.
        /// </summary>
        private async Task<bool> PlayStreamBGFile(string filePath, int newWidth, int newHeight)
        {
            if (!File.Exists(filePath))
                return false;

            try
            {
                string extension = System.IO.Path.GetExtension(filePath).ToLowerInvariant();
                if (extension == ".jpg" || extension == ".jpeg" || extension == ".png" || extension == ".bmp")
                {
                    await PlayStreamImageFile(filePath, newWidth, newHeight);
                    return true;
                }
                if (extension == ".mp4")
                {
                    await PlayStreamVideoFile(filePath, newWidth, newHeight);
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Runs only while the device is connected. The dialog code runs on the UI thread as an
        /// async lambda whose task is not awaited. .osd files are sent as an overlay, .zip files as
        /// firmware after an update image is shown, and every other pick is streamed as the
        /// background and saved.
        /// </summary>
        private void ChangeBackground_Click(object sender, RoutedEventArgs e)
        {
            if (_messenger == null || !_messenger.Status())
                return;

            Dispatcher.Invoke<Task>(async () =>
            {
                var openFileDialog = new Microsoft.Win32.OpenFileDialog();
                openFileDialog.Filter = "Media files (*.png;*.jpeg;*.jpg;*.bmp;*.mp4)|*.png;*.jpeg;*.jpg;*.bmp;*.gif;*.osd;*.mp4;*.zip|All files (*.*)|*.*";
                // The last browsed folder is stored separately from the background file; with none
                // saved, the dialog opens at c:\.
                string folder = settingsManager.GetStringValue("ClockBGFolder");
                if (string.IsNullOrEmpty(folder))
                    folder = "c:\\";
                openFileDialog.InitialDirectory = folder;
                openFileDialog.Title = "Open background file(image/video)";

                if (!openFileDialog.ShowDialog().GetValueOrDefault())
                    return;

                string extension = System.IO.Path.GetExtension(openFileDialog.FileName).ToLower();
                // strClockBGImageFile changes before the type is checked, so .osd and .zip picks
                // also become the in-memory background path, though they are not saved to the
                // registry.
                strClockBGImageFile = openFileDialog.FileName;
                folder = System.IO.Path.GetDirectoryName(openFileDialog.FileName);
                settingsManager.SetStringValue("ClockBGFolder", folder);

                if (extension == ".osd")
                {
                    PlayOSDFile(strClockBGImageFile, nLCDDisplayWidth, nLCDDisplayHeight);
                }
                else if (extension == ".zip")
                {
                    PlayBGResource("pack://application:,,,/Update.jpg", nLCDDisplayWidth, nLCDDisplayHeight);
                    UpdateFirmwareFile(strClockBGImageFile);
                }
                else if (extension == ".mp4")
                {
                    // An MP4 that disappeared after it was picked clears the saved background
                    // path.
                    if (!File.Exists(strClockBGImageFile))
                    {
                        strClockBGImageFile = "";
                        settingsManager.SetStringValue("ClockBGImageFile", strClockBGImageFile);
                    }
                    else
                    {
                        // Awaited here, so the path is saved after the stream has started.
                        await PlayStreamBGFile(strClockBGImageFile, nLCDDisplayWidth, nLCDDisplayHeight);
                        settingsManager.SetStringValue("ClockBGImageFile", strClockBGImageFile);
                    }
                    ClockBGFileText.Text = strClockBGImageFile;
                }
                else
                {
                    // This branch also takes .gif and any other file; PlayStreamBGFile returns
                    // false for types it does not stream, but the path is still saved.
                    if (!File.Exists(strClockBGImageFile))
                    {
                        strClockBGImageFile = "";
                        settingsManager.SetStringValue("ClockBGImageFile", strClockBGImageFile);
                    }
                    else
                    {
                        await PlayStreamBGFile(strClockBGImageFile, nLCDDisplayWidth, nLCDDisplayHeight);
                        settingsManager.SetStringValue("ClockBGImageFile", strClockBGImageFile);
                    }
                    ClockBGFileText.Text = strClockBGImageFile;
                }
            });
        }

        /// <summary>
        /// Sends a packaged application resource straight to the device as background data. Images
        /// are resized first and also shown in the preview; MP4 resources are read whole into
        /// memory and sent with the video flag. Errors are swallowed.
        /// </summary>
        private void PlayBGResource(string filePath, int newWidth, int newHeight)
        {
            if (_messenger == null || !_messenger.Status())
                return;

            try
            {
                string extension = System.IO.Path.GetExtension(filePath).ToLower();
                if (extension == ".jpg" || extension == ".jpeg" || extension == ".png" || extension == ".bmp")
                {
                    byte[] imageData = GACommonMedia.ResizeResourceImage(new Uri(filePath, UriKind.Absolute), newWidth, newHeight, false);
                    if (imageData != null)
                    {
                        lCurrentQueueSN = _messenger.SendBGDataBuf(imageData, false, 0, 0, 0);
                        backgroundImage.Source = GACommonMedia.GetImageFromByteArray(imageData);
                    }
                }
                else if (extension == ".mp4")
                {
                    StreamResourceInfo resourceInfo = Application.GetResourceStream(new Uri(filePath, UriKind.Absolute));
                    if (resourceInfo != null)
                    {
                        using (Stream stream = resourceInfo.Stream)
                        {
                            byte[] videoData = new byte[stream.Length];
                            stream.Read(videoData, 0, videoData.Length);
                            lCurrentQueueSN = _messenger.SendBGDataBuf(videoData, true, 0, 0, 0);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Marshals onto the UI thread when called from another thread, then restarts the theme
        /// with the given messenger.
        /// </summary>
        public void ReturnFromAPM_RESUMEAUTOMATIC(DalsaVio.SerialMessenger messenger)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => ReturnFromAPM_RESUMEAUTOMATIC(messenger));
                return;
            }
            StopTheme();
            StartTheme(messenger);
        }

        private void UpdateFirmwareFile(string file)
        {
            if (_messenger != null && _messenger.Status())
                _messenger.SendFirmwareByFile(file);
        }

        /// <summary>
        /// Resizes the file onto a black fill and shows it in the overlay, then renders the whole
        /// preview canvas to PNG and sends that buffer, not the resized image, as OSD data. The
        /// size is shown in whole kilobytes rounded up, so 1500 bytes shows as 2.
        /// </summary>
        private void PlayOSDFile(string file, int newWidth, int newHeight)
        {
            if (_messenger == null || !_messenger.Status())
                return;

            byte[] imageData = GACommonMedia.ResizeImage(file, newWidth, newHeight, true, System.Drawing.Color.Black);
            if (imageData == null)
                return;

            overlayImage.Source = GACommonMedia.GetImageFromByteArray(imageData);
            byte[] canvasData = GACommonMedia.SaveCanvasAsPngBuffer(canvas);
            try
            {
                double sizeKB = Math.Ceiling(canvasData.Length / 1024.0);
                Console.WriteLine(sizeKB);
                PacketText.Text = string.Format("{0}", sizeKB);
                lCurrentQueueSN = _messenger.SendOSDDataBuf(canvasData, 0, 0, 0);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Loops the preview video by rewinding, resetting the source to the active background path
        /// and playing again.
        /// </summary>
        private void backgroundMediaElement_MediaEnded(object sender, RoutedEventArgs e)
        {
            backgroundMediaViewer.Position = TimeSpan.Zero;
            backgroundMediaViewer.Source = new Uri(strClockBGImageFile, UriKind.RelativeOrAbsolute);
            backgroundMediaViewer.Play();
        }

        private void btnPlay_Click(object sender, RoutedEventArgs e)
        {
            StartOSD();
        }

        /// <summary>
        /// The index-to-seconds mapping mirrors the list in LoadOSDIntervalTimeIntoComboBox, for
        /// example index 10 → 15 s; the default applies only if the list grows. A new interval
        /// takes effect the next time StartOSD creates the timer.
        /// </summary>
        private void OSDIntervalTimeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (OSDIntervalTimeComboBox.SelectedIndex == -1)
                return;

            switch (OSDIntervalTimeComboBox.SelectedIndex)
            {
                case 0: myOSDIntervalTime = 1; break;
                case 1: myOSDIntervalTime = 2; break;
                case 2: myOSDIntervalTime = 3; break;
                case 3: myOSDIntervalTime = 4; break;
                case 4: myOSDIntervalTime = 5; break;
                case 5: myOSDIntervalTime = 6; break;
                case 6: myOSDIntervalTime = 7; break;
                case 7: myOSDIntervalTime = 8; break;
                case 8: myOSDIntervalTime = 9; break;
                case 9: myOSDIntervalTime = 10; break;
                case 10: myOSDIntervalTime = 15; break;
                case 11: myOSDIntervalTime = 20; break;
                case 12: myOSDIntervalTime = 30; break;
                case 13: myOSDIntervalTime = 60; break;
                default: myOSDIntervalTime = 10; break;
            }
        }

        /// <summary>
        /// Toggles the timer. Starting locks the interval combo box and shows Stop; stopping
        /// restores Start and discards the timer, so the next start uses the current interval.
        /// </summary>
        private void StartOSD()
        {
            if (osdTimer == null)
            {
                osdTimer = new System.Windows.Threading.DispatcherTimer();
                osdTimer.Interval = TimeSpan.FromSeconds(myOSDIntervalTime);
            }

            if (!osdTimer.IsEnabled)
            {
                osdTimer.Start();
                btnOSDPlay.Content = "Stop";
                OSDIntervalTimeComboBox.IsEnabled = false;
                bIsOSDTimer = true;
                return;
            }

            osdTimer.Stop();
            btnOSDPlay.Content = "Start";
            OSDIntervalTimeComboBox.IsEnabled = true;
            osdTimer = null;
            bIsOSDTimer = false;
        }

        /// <summary>
        /// Selects the hour hand in the colour editor: it highlights the first component button,
        /// clears the other flags and loads the hour-hand colour into the sliders. It needs
        /// BrushHourHand, which LoadSettings creates.
        /// </summary>
        private void DefaultState()
        {
            setHourHandColorBtn = true;
            if (setHourHandColorBtn)
            {
                setIndexesColorBtn = false;
                setsMinuteHandColorBtn = false;
                setsHourMarkerColorBtn = false;
                setsSecondHandColorBtn = false;
                setsMinuteMarkerColorBtn = false;

                Color selectedColor = Color.FromArgb(255, 42, 42, 42);
                Component1.Background = new SolidColorBrush(selectedColor);
                Color normalColor = Color.FromArgb(255, 0, 0, 0);
                Component2.Background = new SolidColorBrush(normalColor);
                Component3.Background = new SolidColorBrush(normalColor);
                Component4.Background = new SolidColorBrush(normalColor);
                Component5.Background = new SolidColorBrush(normalColor);
                Component6.Background = new SolidColorBrush(normalColor);

                System.Drawing.Color color = BrushHourHand.Color;
                SliderInfor_R.Value = color.R;
                SliderInfor_G.Value = color.G;
                SliderInfor_B.Value = color.B;
            }
        }

        /// <summary>
        /// The button Tag chooses the part: 1 hour hand, 2 clock numbers, 3 minute hand, 4 hour
        /// markers, 5 second hand, 6 minute markers. Exactly one flag is set, and it routes later
        /// slider changes. An unknown tag leaves the flags unchanged, all buttons unhighlighted and
        /// the hour-hand colour in the sliders.
        /// </summary>
        private void ChangeClockColorSetting(object sender, RoutedEventArgs e)
        {
            int component = Convert.ToInt32((sender as Button).Tag);
            Color selectedColor = Color.FromArgb(255, 42, 42, 42);
            Color normalColor = Color.FromArgb(255, 0, 0, 0);
            Component1.Background = new SolidColorBrush(normalColor);
            Component2.Background = new SolidColorBrush(normalColor);
            Component3.Background = new SolidColorBrush(normalColor);
            Component4.Background = new SolidColorBrush(normalColor);
            Component5.Background = new SolidColorBrush(normalColor);
            Component6.Background = new SolidColorBrush(normalColor);

            System.Drawing.Color color = BrushHourHand.Color;
            switch (component)
            {
                case 1:
                    setHourHandColorBtn = true;
                    setIndexesColorBtn = false;
                    setsMinuteHandColorBtn = false;
                    setsHourMarkerColorBtn = false;
                    setsSecondHandColorBtn = false;
                    setsMinuteMarkerColorBtn = false;
                    Component1.Background = new SolidColorBrush(selectedColor);
                    color = BrushHourHand.Color;
                    break;
                case 2:
                    setHourHandColorBtn = false;
                    setIndexesColorBtn = true;
                    setsMinuteHandColorBtn = false;
                    setsHourMarkerColorBtn = false;
                    setsSecondHandColorBtn = false;
                    setsMinuteMarkerColorBtn = false;
                    Component2.Background = new SolidColorBrush(selectedColor);
                    color = BrushClockNumber.Color;
                    break;
                case 3:
                    setHourHandColorBtn = false;
                    setIndexesColorBtn = false;
                    setsMinuteHandColorBtn = true;
                    setsHourMarkerColorBtn = false;
                    setsSecondHandColorBtn = false;
                    setsMinuteMarkerColorBtn = false;
                    Component3.Background = new SolidColorBrush(selectedColor);
                    color = BrushMinuteHand.Color;
                    break;
                case 4:
                    setHourHandColorBtn = false;
                    setIndexesColorBtn = false;
                    setsMinuteHandColorBtn = false;
                    setsHourMarkerColorBtn = true;
                    setsSecondHandColorBtn = false;
                    setsMinuteMarkerColorBtn = false;
                    Component4.Background = new SolidColorBrush(selectedColor);
                    color = BrushHourMarker.Color;
                    break;
                case 5:
                    setHourHandColorBtn = false;
                    setIndexesColorBtn = false;
                    setsMinuteHandColorBtn = false;
                    setsHourMarkerColorBtn = false;
                    setsSecondHandColorBtn = true;
                    setsMinuteMarkerColorBtn = false;
                    Component5.Background = new SolidColorBrush(selectedColor);
                    color = BrushSecondHand.Color;
                    break;
                case 6:
                    setHourHandColorBtn = false;
                    setIndexesColorBtn = false;
                    setsMinuteHandColorBtn = false;
                    setsHourMarkerColorBtn = false;
                    setsSecondHandColorBtn = false;
                    setsMinuteMarkerColorBtn = true;
                    Component6.Background = new SolidColorBrush(selectedColor);
                    color = BrushMinuteMarker.Color;
                    break;
            }

            SliderInfor_R.Value = color.R;
            SliderInfor_G.Value = color.G;
            SliderInfor_B.Value = color.B;
        }

        /// <summary>
        /// The border's Tag is forwarded as the value for the main window.
        /// </summary>
        private void Border_MouseDownBrightness_Rotation(object sender, MouseButtonEventArgs e)
        {
            int index = Convert.ToInt32(((Border)sender).Tag);
            SetOpen_Brightness_Rotation(index);
        }

        /// <summary>
        /// Records the send time in Unix milliseconds so ProcessLCDPlayCallback can log how long
        /// the device took.
        /// </summary>
        public void AddMyLCDPlayData(long processSN, string fileName)
        {
            var playData = new MyLCDPlayData
            {
                processSN = processSN,
                fileName = fileName,
                sendTime = DateTimeOffset.Now.ToUnixTimeMilliseconds()
            };
            MyLCDPlayDataList.Add(playData);
            Console.WriteLine(string.Format("{0}: Added: ProcessSN={1}, FileName={2}, SendTime={3}", GallaRo.OEMManager.Current.APP_NAME, playData.processSN, playData.fileName, playData.sendTime));
        }

        /// <summary>
        /// Finds the entry sent with cmdSN, applies it, then removes it and every entry sent before
        /// it. For example, with entries sent at 100, 200 and 300 ms, a callback for the 200 entry
        /// leaves only the 300 entry. An entry whose processSN is 0 ends the call without changes.
        /// </summary>
        public void ProcessLCDPlayCallback(long cmdSN)
        {
            long now = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            MyLCDPlayData item = MyLCDPlayDataList.FirstOrDefault(x => x.processSN == cmdSN);
            if (item.processSN == 0L)
                return;

            long elapsed = now - item.sendTime;
            Console.WriteLine(string.Format("{0}: Elapsed Time for ProcessSN={1}: {2} milliseconds", GallaRo.OEMManager.Current.APP_NAME, item.processSN, elapsed));
            PerformActions(item);
            MyLCDPlayDataList.Remove(item);

            foreach (MyLCDPlayData outdated in MyLCDPlayDataList.Where(x => x.sendTime < item.sendTime).ToList())
            {
                Console.WriteLine(string.Format("{0}: Removing outdated data: ProcessSN={1}, FileName={2}, SendTime={3}", GallaRo.OEMManager.Current.APP_NAME, outdated.processSN, outdated.fileName, outdated.sendTime));
            }
            MyLCDPlayDataList.RemoveAll(x => x.sendTime < item.sendTime);
        }

        private void BackgroundMediaViewer_MediaOpened(object sender, RoutedEventArgs e)
        {
            Console.WriteLine(string.Format("{0}: PerformActions Width: {1}, Height: {2} : {3}", GallaRo.OEMManager.Current.APP_NAME, backgroundMediaViewer.NaturalVideoWidth, backgroundMediaViewer.NaturalVideoHeight, backgroundMediaViewer.Source.LocalPath));
        }

        /// <summary>
        /// Shows the played file in the preview: still images are resized according to nCropMethod,
        /// and any other extension is played as video. Then the first non-null of boreasLCDMain,
        /// chioneLCDMain, auraLCDMain, atlasLCDMain, chioneLCD5Main and chioneLCD6Main, in that
        /// order, gets ResetClockPosition(255), and no other is called.
        /// </summary>
        private void PerformActions(MyLCDPlayData data)
        {
            string fileName = data.fileName;
            int width = nLCDDisplayWidth;
            int height = nLCDDisplayHeight;
            Console.WriteLine(GallaRo.OEMManager.Current.APP_NAME + ": Processing " + data.fileName);

            string extension = System.IO.Path.GetExtension(data.fileName).ToLower();
            if (extension == ".jpg" || extension == ".jpeg" || extension == ".png" || extension == ".bmp")
            {
                byte[] imageData = null;
                if (nCropMethod == 0)
                    imageData = GACommonMedia.ResizeImage(fileName, width, height, false, System.Drawing.Color.Black);
                else
                    imageData = GACommonMedia.ResizeAndCropImage(fileName, width, height, false, null);
                backgroundImage.Source = GACommonMedia.GetImageFromByteArray(imageData);
            }
            else
            {
                var videoUri = new Uri(fileName);
                string clearImage = clearImagePath;
                backgroundImage.Source = new BitmapImage(new Uri(clearImage, UriKind.Absolute));
                strClockBGImageFile = fileName;
                backgroundMediaViewer.Source = videoUri;
                backgroundMediaViewer.MediaEnded -= backgroundMediaElement_MediaEnded;
                backgroundMediaViewer.MediaEnded += backgroundMediaElement_MediaEnded;
                backgroundMediaViewer.Play();
            }

            if (boreasLCDMain != null)
            {
                boreasLCDMain.ResetClockPosition(255);
                return;
            }
            if (chioneLCDMain != null)
            {
                chioneLCDMain.ResetClockPosition(255);
                return;
            }
            if (auraLCDMain != null)
            {
                auraLCDMain.ResetClockPosition(255);
                return;
            }
            if (atlasLCDMain != null)
            {
                atlasLCDMain.ResetClockPosition(255);
                return;
            }
            if (chioneLCD5Main != null)
            {
                chioneLCD5Main.ResetClockPosition(255);
                return;
            }
            if (chioneLCD6Main != null)
                chioneLCD6Main.ResetClockPosition(255);
        }

        /// <summary>
        /// Copies the colour channels into a new GDI+ brush, which the caller owns.
        /// </summary>
        public static System.Drawing.SolidBrush ConvertSolidColorBrush(SolidColorBrush wpfBrush)
        {
            return new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(wpfBrush.Color.A, wpfBrush.Color.R, wpfBrush.Color.G, wpfBrush.Color.B));
        }

        /// <summary>
        /// Applies the slider colour to the selected part with alpha fixed at 255. It updates the
        /// text boxes and swatch, swaps the brush the next clock render uses, and saves the colour
        /// to the registry. The flags are checked twice in the same order; the final save to
        /// Color_ClockNumber is reached only when the numbers flag is the one set.
        /// </summary>
        private void Ch_Slider_Color3_ValueChanged()
        {
            if (!setHourHandColorBtn && !setIndexesColorBtn && !setsMinuteHandColorBtn && !setsHourMarkerColorBtn && !setsSecondHandColorBtn && !setsMinuteMarkerColorBtn)
                return;

            double alpha = 255.0;
            double red = SliderInfor_R.Value;
            double green = SliderInfor_G.Value;
            double blue = SliderInfor_B.Value;
            TextBoxInfor_R.Text = ((int)SliderInfor_R.Value).ToString();
            TextBoxInfor_G.Text = ((int)SliderInfor_G.Value).ToString();
            TextBoxInfor_B.Text = ((int)SliderInfor_B.Value).ToString();

            var brush = new SolidColorBrush(Color.FromRgb((byte)red, (byte)green, (byte)blue));
            RectangleInfor_RGB.Fill = brush;

            if (setHourHandColorBtn)
                BrushHourHand = ConvertSolidColorBrush(brush);
            else if (setsMinuteHandColorBtn)
                BrushMinuteHand = ConvertSolidColorBrush(brush);
            else if (setsSecondHandColorBtn)
                BrushSecondHand = ConvertSolidColorBrush(brush);
            else if (setsHourMarkerColorBtn)
                BrushHourMarker = ConvertSolidColorBrush(brush);
            else if (setsMinuteMarkerColorBtn)
                BrushMinuteMarker = ConvertSolidColorBrush(brush);
            else if (setIndexesColorBtn)
            {
                BrushClockNumber = ConvertSolidColorBrush(brush);
                BrushClockCircle = ConvertSolidColorBrush(brush);
            }

            if (setHourHandColorBtn)
            {
                settingsManager.SetColorValue("Color_HourHand", (int)red, (int)green, (int)blue, (int)alpha);
                return;
            }
            if (setsMinuteHandColorBtn)
            {
                settingsManager.SetColorValue("Color_MinuteHand", (int)red, (int)green, (int)blue, (int)alpha);
                return;
            }
            if (setsSecondHandColorBtn)
            {
                settingsManager.SetColorValue("Color_SecondHand", (int)red, (int)green, (int)blue, (int)alpha);
                return;
            }
            if (setsHourMarkerColorBtn)
            {
                settingsManager.SetColorValue("Color_HourMarker", (int)red, (int)green, (int)blue, (int)alpha);
                return;
            }
            if (setsMinuteMarkerColorBtn)
            {
                settingsManager.SetColorValue("Color_MinuteMarker", (int)red, (int)green, (int)blue, (int)alpha);
                return;
            }
            settingsManager.SetColorValue("Color_ClockNumber", (int)red, (int)green, (int)blue, (int)alpha);
        }

        /// <summary>
        /// Any mouse move or press marks activity and restarts the ERP idle count, so the clock
        /// renders every second again.
        /// </summary>
        private void UserControl_MouseMove(object sender, MouseEventArgs e)
        {
            isMouseActive = true;
            lERPCount = 0L;
        }

        private void UserControl_MouseDown(object sender, MouseButtonEventArgs e)
        {
            isMouseActive = true;
            lERPCount = 0L;
        }

        private void BackgroundInit()
        {
            FindPage_Img();
            FindPage_Mp4();
        }

        /// <summary>
        /// Creates the folder if needed and logs whether it was created or already existed;
        /// failures are logged, not thrown.
        /// </summary>
        public static void EnsureDirectoryExists(string path)
        {
            try
            {
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                    Console.WriteLine(GallaRo.OEMManager.Current.APP_NAME + ": 目錄 " + path + " 建立.");
                }
                else
                {
                    Console.WriteLine(GallaRo.OEMManager.Current.APP_NAME + ": 目錄 " + path + " 已存在.");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(GallaRo.OEMManager.Current.APP_NAME + ": 無法建立目錄 " + path + ". 錯誤: " + ex.Message);
            }
        }

        /// <summary>
        /// Rebuilds only while imageFiles is empty. StartCreateImageThumbnailList is async void, so
        /// the stopwatch measures only its work up to the first await, not the full load.
        /// </summary>
        public void FindPage_Img()
        {
            if (imageFiles.Length != 0)
                return;

            Stopwatch stopwatch = Stopwatch.StartNew();
            StartCreateImageThumbnailList(_ImagePath_now, _LcdUIImageCollection_now, _LcdUIImageCache_now);
            stopwatch.Stop();
            Console.WriteLine(string.Format("{0}: Clock:FindPage_Img() Execution time: {1} Milliseconds", GallaRo.OEMManager.Current.APP_NAME, stopwatch.ElapsedMilliseconds));
        }

        private void VideoThumbnailList()
        {
            StartCreateVideoThumbnailList(_VideoPath_now, _LcdUIVideoCollection_now, _LcdUIVideoCache_now);
        }

        public void FindPage_Mp4()
        {
            // Rebuilds only while mp4Files is empty; the video delete handler empties it before
            // calling.
            if (mp4Files.Length != 0)
                return;

            VideoThumbnailList();
        }

        /// <summary>
        /// A click on a thumbnail starts loading it when its cache entry exists and is not yet
        /// loaded; otherwise it only logs.
        /// </summary>
        private void Image_Click(object sender, MouseButtonEventArgs e, string videoPath)
        {
            if (string.IsNullOrEmpty(videoPath))
                return;

            Dictionary<string, VideoData> videoCache;
            switch (_Style)
            {
                // The cache is chosen by _Style, not by the device ID used in
                // GetResourceAndHandle_By_PID.
                case 2: videoCache = boreasLCDMain._LcdUIVideoCache; break;
                case 3: videoCache = auraLCDMain._LcdUIVideoCache; break;
                case 4: videoCache = atlasLCDMain._LcdUIVideoCache; break;
                case 5: videoCache = chioneLCD5Main._LcdUIVideoCache; break;
                case 6: videoCache = chioneLCD6Main._LcdUIVideoCache; break;
                // Style 8 and any unlisted style read the cache the thumbnail list was built
                // from.
                case 8: videoCache = _LcdUIVideoCache_now; break;
                default: videoCache = _LcdUIVideoCache_now; break;
            }

            if (videoCache.TryGetValue(videoPath, out VideoData videoData) && !videoData.IsDataLoaded)
            {
                LoadVideosFile(videoPath, videoData, 100);
                return;
            }
            Console.WriteLine(GallaRo.OEMManager.Current.APP_NAME + ": Video selected: " + videoPath);
        }

        /// <summary>
        /// Builds one selectable tile for file Pn in grid u, wiring image handlers when i is 1 and
        /// video handlers when i is 2. Files whose names start with Default_ get a delete button
        /// style without the delete look. The tile for the active background gets the lock style
        /// with no delete handler and becomes radioButtonOd.
        /// </summary>
        private void AddBackgroundTile(UniformGrid u, Image image, int i, string Pn, bool b = false)
        {
            var itemButton = new RadioButton();
            itemButton.Style = (Style)FindResource("RadioButton-LCD-LISTImage");
            itemButton.Tag = Pn;
            if (i == 1)
            {
                itemButton.Click += RadioButton_Click_BkImg;
                itemButton.MouseDoubleClick += RadioButton_DoubleClick_BkImg;
            }
            if (i == 2)
            {
                itemButton.Click += RadioButton_Click_BkMp4;
                itemButton.MouseDoubleClick += RadioButton_DoubleClick_BkMp4;
            }

            var deleteButton = new RadioButton();
            if (!System.IO.Path.GetFileName(Pn).StartsWith("Default_"))
                deleteButton.Style = (Style)FindResource("RadioButton-LCD-LISTImageDelete");
            else
                deleteButton.Style = (Style)FindResource("RadioButton-LCD-LISTImageDeleteNull");
            deleteButton.Tag = Pn;
            if (i == 1)
                deleteButton.Click += RadioButton_Click_DeleteImg;
            if (i == 2)
                deleteButton.Click += RadioButton_Click_DeleteMp4;

            // The tag and background path are compared trimmed and case-insensitively.
            if (deleteButton.Tag.ToString().Trim().Equals(strClockBGImageFile.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                deleteButton.Style = (Style)FindResource("RadioButton-LCD-LISTImageLock");
                if (i == 1)
                    deleteButton.Click -= RadioButton_Click_DeleteImg;
                if (i == 2)
                    deleteButton.Click -= RadioButton_Click_DeleteMp4;
                radioButtonOd = itemButton;
            }

            // The click lambda captures Pn, so each tile reports its own file.
            image.MouseLeftButtonUp += (sender, e) => Image_Click(sender, e, Pn);
            image.HorizontalAlignment = HorizontalAlignment.Center;
            image.VerticalAlignment = VerticalAlignment.Center;
            image.Stretch = Stretch.Uniform;
            image.MaxWidth = 80.0;
            image.MaxHeight = 80.0;

            // Child order matters: SetTileLockState reads the delete button at index 1.
            var grid = new Grid();
            grid.Width = 88.0;
            grid.Height = 88.0;
            grid.Children.Add(image);
            grid.Children.Add(deleteButton);
            itemButton.Content = grid;

            // A new button has no tooltip, so this sets the file name; LoadVideosFile and
            // LoadImageFile later replace it with the dimensions.
            if (string.IsNullOrEmpty(itemButton.ToolTip?.ToString()))
                itemButton.ToolTip = "Filename: " + System.IO.Path.GetFileName(Pn);

            u.Children.Add(itemButton);
        }

        /// <summary>
        /// A single click only records the selection; Button_Click_Apply or a double click applies
        /// it.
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
        /// A double click selects and applies in one step; Button_Click_Apply does not read its
        /// null sender and args.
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
        /// Files whose names start with Default_ are never deleted. Otherwise the grid and
        /// imageFiles are cleared before the delete, so FindPage_Img's empty guard lets it rescan
        /// the folder and rebuild every tile.
        /// </summary>
        public void RadioButton_Click_DeleteImg(object sender, RoutedEventArgs e)
        {
            var radioButton = (RadioButton)sender;
            if (radioButton == null || radioButton.Tag == null)
                return;

            string file = radioButton.Tag.ToString();
            if (!System.IO.Path.GetFileName(file).StartsWith("Default_"))
            {
                imageFiles = new string[0];
                UniformGrid_Img.Children.Clear();
                Console.WriteLine(GallaRo.OEMManager.Current.APP_NAME + ": DeleteImg " + file);
                // Deleting the active background is blocked only by removing its handler in SetTileLockState.
                File.Delete(file);
                FindPage_Img();
            }
        }

        public void RadioButton_Click_DeleteMp4(object sender, RoutedEventArgs e)
        {
            // Same flow as RadioButton_Click_DeleteImg, for the video grid and folder.
            string file = ((RadioButton)sender).Tag.ToString();
            if (!System.IO.Path.GetFileName(file).StartsWith("Default_"))
            {
                mp4Files = new string[0];
                UniformGrid_Mp4.Children.Clear();
                Console.WriteLine(GallaRo.OEMManager.Current.APP_NAME + ": DeleteMp4 " + file);
                File.Delete(file);
                FindPage_Mp4();
            }
        }

        /// <summary>
        /// Uses the last import folder, falling back to the user's Videos folder when it is null or
        /// empty.
        /// </summary>
        private void Button_Click_Add(object sender, RoutedEventArgs e)
        {
            if (strImageVideoFolder == null)
                strImageVideoFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
            else if (string.IsNullOrEmpty(strImageVideoFolder))
                strImageVideoFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);

            if (strImageVideoFolder != null)
            {
                OpenFile_Back(strImageVideoFolder);
                return;
            }
            OpenFile_Back("");
        }

        private void Dialog_DoneClicked(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Import flow: pick a file, remember its folder, reject files over MaxConvertFileSize,
        /// pass every supported type through ConvertDialog, copy the converted file into the
        /// device's video or image folder, and rescan that list. Cancelling either dialog, or an IO
        /// error while reading the size, leaves both lists unchanged.
        /// </summary>
        private void OpenFile_Back(string s = "")
        {
            if (s.Length > 0)
                MyPictures = s;

            string filePath = string.Empty;

            // Local helper that reads the captured filePath when called, so it must run after
            // filePath holds the converter output. When m is 2 it targets the video folder with
            // prefix v, otherwise the image folder with prefix p, plus a yyyyMMddHHmmss stamp and
            // the source extension. Copies made within the same second overwrite each other.
            void Add_Mp4Img(int m)
            {
                string sourcePath = filePath;
                string targetPath = "";
                string targetFolder = m == 2 ? _VideoPath_now : _ImagePath_now;
                GACommonMedia.EnsureDirectoryExists(targetFolder);
                DateTime now = DateTime.Now;
                string baseName = m == 2 ? "v" + now.ToString("yyyyMMddHHmmss") : "p" + now.ToString("yyyyMMddHHmmss");

                try
                {
                    if (!Directory.Exists(targetFolder))
                        Directory.CreateDirectory(targetFolder);
                    string sourceExtension = System.IO.Path.GetExtension(sourcePath);
                    targetPath = System.IO.Path.Combine(targetFolder, baseName + sourceExtension);
                    File.Copy(sourcePath, targetPath, true);
                    Console.WriteLine(GallaRo.OEMManager.Current.APP_NAME + ": Image copied successfully.");
                }
                catch (Exception ex)
                {
                    Console.WriteLine(GallaRo.OEMManager.Current.APP_NAME + ": Error: " + ex.Message);
                }

                if (m == 2)
                    TabItem_BkMp4.IsSelected = true;
                else
                    TabItem_BkImg.IsSelected = true;

                // The tile added here is short-lived: the rescan that follows clears the grid and
                // rebuilds it from the folder.
                var image = new Image();
                if (m == 2)
                {
                    AddBackgroundTile(UniformGrid_Mp4, image, 2, targetPath, false);
                    return;
                }
                AddBackgroundTile(UniformGrid_Img, image, 1, targetPath, false);
            }

            string extension = string.Empty;
            using (var openFileDialog = new System.Windows.Forms.OpenFileDialog())
            {
                openFileDialog.InitialDirectory = MyPictures;
                openFileDialog.Filter = DialogOpenFile_Image;
                if (openFileDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                    return;

                filePath = openFileDialog.FileName;
                extension = System.IO.Path.GetExtension(filePath).ToLower();
                if (filePath != null)
                {
                    // A picked path normally has an extension, so the folder saved is its
                    // directory.
                    if (System.IO.Path.HasExtension(filePath))
                        strImageVideoFolder = System.IO.Path.GetDirectoryName(filePath);
                    else
                        strImageVideoFolder = filePath;
                }
                settingsManager.SetStringValue("ImageVideoFolder", strImageVideoFolder);

                long fileSize = 0L;
                try
                {
                    using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                    {
                        fileSize = stream.Length;
                        Console.WriteLine(string.Format("{0}: {1} fileSize:{2}", GallaRo.OEMManager.Current.APP_NAME, filePath, fileSize));
                    }
                    if (fileSize > MaxConvertFileSize)
                    {
                        MessageBox.Show(GallaRo.OEMManager.Current.APP_NAME + ": Failed to load video: Too large");
                        return;
                    }
                }
                catch (IOException ex)
                {
                    // Only IO errors are caught here; the file is skipped and the error logged.
                    Console.WriteLine(GallaRo.OEMManager.Current.APP_NAME + ": An IO exception has been thrown!");
                    Console.WriteLine(ex.ToString());
                    return;
                }

                // Every supported type goes through the converter; its output extension, not the
                // picked one, decides whether the file is added as a video or an image.
                if (extension.Equals(".jpg") || extension.Equals(".jpeg") || extension.Equals(".png") || extension.Equals(".bmp") || extension.Equals(".gif") || extension.Equals(".mp4") || extension.Equals(".mov") || extension.Equals(".avi"))
                {
                    SetOpen_Brightness_Rotation(3);
                    var convertDialog = new ConvertDialog
                    {
                        DevicePID = strUSB_pid,
                        InputFilePath = filePath,
                        OutputFolderPath = null
                    };
                    convertDialog.ApplyInitialSettings();
                    convertDialog.DoneClicked += Dialog_DoneClicked;

                    System.Windows.Window ownerWindow = System.Windows.Window.GetWindow(this);
                    if (ownerWindow != null)
                    {
                        convertDialog.Owner = ownerWindow;
                        convertDialog.WindowStartupLocation = WindowStartupLocation.Manual;
                        // Centres the dialog over the owner window using both windows' outer
                        // sizes.
                        convertDialog.Left = ownerWindow.Left + (ownerWindow.Width - convertDialog.Width) / 2.0;
                        convertDialog.Top = ownerWindow.Top + (ownerWindow.Height - convertDialog.Height) / 2.0;
                    }

                    if (convertDialog.ShowDialog().GetValueOrDefault())
                    {
                        filePath = convertDialog.OutputFileName;
                        extension = System.IO.Path.GetExtension(filePath).ToLower();
                    }
                    else
                    {
                        SetOpen_Brightness_Rotation(4);
                        return;
                    }
                }

                // Outputs that are neither MP4 nor a still image are not added to either list.
                if (extension.Equals(".mp4"))
                {
                    Add_Mp4Img(2);
                    VideoThumbnailList();
                }
                else if (extension.Equals(".jpg") || extension.Equals(".jpeg") || extension.Equals(".png") || extension.Equals(".bmp"))
                {
                    Add_Mp4Img(1);
                    StartCreateImageThumbnailList(_ImagePath_now, _LcdUIImageCollection_now, _LcdUIImageCache_now);
                }

                Console.WriteLine(GallaRo.OEMManager.Current.APP_NAME + ": OpenFile_Back filePath " + filePath);
                Console.WriteLine(GallaRo.OEMManager.Current.APP_NAME + ": OpenFile_Back extension " + extension);
                SetOpen_Brightness_Rotation(4);
            }
        }

        private void Button_Click_Apply2(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Unlocks the previous tile, locks the selected one, then streams and saves the file.
        /// PlayStreamBGFile is not awaited, so the stored path changes while the stream is still
        /// starting.
        /// </summary>
        private void Button_Click_Apply(object sender, RoutedEventArgs e)
        {
            if (radioButtonOd == radioButtonNw)
                return;
            if (radioButtonNw == null || radioButtonNw.Tag == null)
                return;

            if (radioButtonOd != null)
                SetTileLockState(radioButtonOd, 1);
            SetTileLockState(radioButtonNw, 2);
            radioButtonOd = radioButtonNw;

            // The tag holds the full file path set by AddBackgroundTile.
            string file = radioButtonOd.Tag.ToString();
            Console.WriteLine(GallaRo.OEMManager.Current.APP_NAME + ": radioButtonOd " + file);
            // A tile whose file is gone still becomes locked, but nothing streams or is saved.
            if (File.Exists(file))
            {
                PlayStreamBGFile(file, nLCDDisplayWidth, nLCDDisplayHeight);
                strClockBGImageFile = file;
                settingsManager.SetStringValue("ClockBGImageFile", strClockBGImageFile);
            }
        }

        /// <summary>
        /// When i is 1, it unlocks: it unchecks the tile, restores the delete style by the Default_
        /// name, and re-adds the delete handler for the grid the tile sits in, removing it first so
        /// it is attached once. When i is 2, it locks with the lock style, and the handler removed
        /// follows BkInt, the type of the last clicked tile, rather than the tile's grid.
        /// </summary>
        private void SetTileLockState(RadioButton R, int i)
        {
            var grid = (Grid)R.Content;
            // Buttons built by AddBackgroundTile always hold a Grid.
            if (grid == null)
                return;

            // Index 1 is the delete button, because AddBackgroundTile always adds the image first and the
            // delete button second.
            var deleteButton = (RadioButton)grid.Children[1];
            if (i == 1)
            {
                R.IsChecked = false;
                deleteButton.Style = (Style)FindResource(System.IO.Path.GetFileName(deleteButton.Tag.ToString()).StartsWith("Default_") ? "RadioButton-LCD-LISTImageDeleteNull" : "RadioButton-LCD-LISTImageDelete");
                if (R.Parent == UniformGrid_Mp4)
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
            if (i == 2)
            {
                deleteButton.Style = (Style)FindResource("RadioButton-LCD-LISTImageLock");
                if (BkInt == 1)
                    deleteButton.Click -= RadioButton_Click_DeleteImg;
                if (BkInt == 2)
                    deleteButton.Click -= RadioButton_Click_DeleteMp4;
            }
        }

        /// <summary>
        /// Forwards the value to the main window for the current style, looking it up in
        /// Application.Current.Properties the first time. Style 8 goes to chioneLCD2Main, and style
        /// 1, style 9 and any unlisted style go to chioneLCDMain.
        /// </summary>
        private void SetOpen_Brightness_Rotation(int i)
        {
            switch (_Style)
            {
                case 4:
                    if (atlasLCDMain == null)
                        atlasLCDMain = (AtlasLCDMain)Application.Current.Properties["AtlasLCDMain"];
                    if (atlasLCDMain != null)
                        atlasLCDMain.Open_Brightness_Rotation_Waiting(i);
                    break;
                case 3:
                    if (auraLCDMain == null)
                        auraLCDMain = (AuraLCDMain)Application.Current.Properties["AuraLCDMain"];
                    if (auraLCDMain != null)
                        auraLCDMain.Open_Brightness_Rotation_Waiting(i);
                    break;
                case 2:
                    if (boreasLCDMain == null)
                        boreasLCDMain = (BoreasLCDMain)Application.Current.Properties["BoreasLCDMain"];
                    if (boreasLCDMain != null)
                        boreasLCDMain.Open_Brightness_Rotation_Waiting(i);
                    break;
                case 5:
                    if (chioneLCD5Main == null)
                        chioneLCD5Main = (ChioneLCD5Main)Application.Current.Properties["ChioneLCD5Main"];
                    if (chioneLCD5Main != null)
                        chioneLCD5Main.Open_Brightness_Rotation_Waiting(i);
                    break;
                case 6:
                    if (chioneLCD6Main == null)
                        chioneLCD6Main = (ChioneLCD6Main)Application.Current.Properties["ChioneLCD6Main"];
                    if (chioneLCD6Main != null)
                        chioneLCD6Main.Open_Brightness_Rotation_Waiting(i);
                    break;
                case 7:
                    if (chioneLCD4Main == null)
                        chioneLCD4Main = (ChioneLCD4Main)Application.Current.Properties["ChioneLCD4Main"];
                    if (chioneLCD4Main != null)
                        chioneLCD4Main.Open_Brightness_Rotation_Waiting(i);
                    break;
                case 8:
                    if (chioneLCD2Main == null)
                        chioneLCD2Main = (ChioneLCD2Main)Application.Current.Properties["ChioneLCD2Main"];
                    if (chioneLCD2Main != null)
                        chioneLCD2Main.Open_Brightness_Rotation_Waiting(i);
                    break;
                default:
                    if (chioneLCDMain == null)
                        chioneLCDMain = (ChioneLCDMain)Application.Current.Properties["ChioneLCDMain"];
                    if (chioneLCDMain != null)
                        chioneLCDMain.Open_Brightness_Rotation_Waiting(i);
                    break;
            }
        }

        /// <summary>
        /// The slider Tag 1, 2 or 3 names the channel; SetLcdColor receives 11, 12 or 13 to mark
        /// the change as coming from a slider.
        /// </summary>
        private void SliderInfor_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            int channel = Convert.ToInt32(((Slider)sender).Tag);
            double value = ((Slider)sender).Value;
            SetLcdColor(10 + channel, channel, value, 0.0);
        }

        /// <summary>
        /// Hue changes use source code 20 and carry the hue in h.
        /// </summary>
        private void Slider_Color3_H_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            double hue = ((Slider)sender).Value;
            SetLcdColor(20, 0, 0.0, hue);
        }

        /// <summary>
        /// from selects the source. 20 converts the hue at full saturation and value to RGB, with
        /// the RGB slider handlers detached so setting the sliders does not call back into this
        /// method. Any other value sets the channel named by rgb, updates a text box for 11–13 or a
        /// slider for 21–23, and recomputes the hue slider with its handler detached. Every path
        /// then applies the colour through Ch_Slider_Color3_ValueChanged.
        /// </summary>
        private void SetLcdColor(int from, int rgb, double v, double h)
        {
            if (from == 20)
            {
                SliderInfor_R.ValueChanged -= SliderInfor_ValueChanged;
                SliderInfor_G.ValueChanged -= SliderInfor_ValueChanged;
                SliderInfor_B.ValueChanged -= SliderInfor_ValueChanged;

                ColorRGB.RGB color = ColorRGB.HSVToRGB(new ColorRGB.HSV(h, 1.0, 1.0));
                InforColorR = color.R;
                InforColorG = color.G;
                InforColorB = color.B;
                SliderInfor_R.Value = InforColorR;
                SliderInfor_G.Value = InforColorG;
                SliderInfor_B.Value = InforColorB;
                TextBoxInfor_R.Text = InforColorR.ToString();
                TextBoxInfor_G.Text = InforColorG.ToString();
                TextBoxInfor_B.Text = InforColorB.ToString();
                RectangleInfor_RGB.Fill = new SolidColorBrush(Color.FromArgb(255, InforColorR, InforColorG, InforColorB));

                SliderInfor_R.ValueChanged += SliderInfor_ValueChanged;
                SliderInfor_G.ValueChanged += SliderInfor_ValueChanged;
                SliderInfor_B.ValueChanged += SliderInfor_ValueChanged;
            }

            if (from != 20)
            {
                Slider_Color2.ValueChanged -= Slider_Color3_H_ValueChanged;

                if (rgb == 1)
                    InforColorR = (byte)v;
                if (rgb == 2)
                    InforColorG = (byte)v;
                if (rgb == 3)
                    InforColorB = (byte)v;

                RectangleInfor_RGB.Fill = new SolidColorBrush(Color.FromArgb(255, InforColorR, InforColorG, InforColorB));

                if (from == 11)
                    TextBoxInfor_R.Text = InforColorR.ToString();
                if (from == 12)
                    TextBoxInfor_G.Text = InforColorG.ToString();
                if (from == 13)
                    TextBoxInfor_B.Text = InforColorB.ToString();
                if (from == 21)
                    SliderInfor_R.Value = InforColorR;
                if (from == 22)
                    SliderInfor_G.Value = InforColorG;
                if (from == 23)
                    SliderInfor_B.Value = InforColorB;

                ColorRGB.HSV hsv = ColorRGB.RGBToHSV(new ColorRGB.RGB(InforColorR, InforColorG, InforColorB));
                Slider_Color2.Value = hsv.H;
                Slider_Color2.ValueChanged += Slider_Color3_H_ValueChanged;
            }

            // Writing the byte values back snaps a fractional slider position to a whole number
            // before the colour is applied.
            SliderInfor_R.Value = InforColorR;
            SliderInfor_G.Value = InforColorG;
            SliderInfor_B.Value = InforColorB;
            Ch_Slider_Color3_ValueChanged();
        }

        /// <summary>
        /// The preview's only context menu item saves the canvas as a PNG.
        /// </summary>
        private void SetupContextMenu()
        {
            var contextMenu = new ContextMenu();
            var saveImageItem = new MenuItem { Header = "Save Image" };
            saveImageItem.Click += SaveImage_Click;
            contextMenu.Items.Add(saveImageItem);
            resizableGrid.ContextMenu = contextMenu;
        }

        private void SaveImage_Click(object sender, RoutedEventArgs e)
        {
            string fileName = GenerateFileName();
            string picturesFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            var saveFileDialog = new SaveFileDialog
            {
                FileName = fileName,
                DefaultExt = ".png",
                Filter = "PNG files (*.png)|*.png|All files (*.*)|*.*",
                InitialDirectory = picturesFolder
            };
            if (saveFileDialog.ShowDialog().GetValueOrDefault())
                SaveCanvasToFile(canvas, saveFileDialog.FileName);
        }

        /// <summary>
        /// Names the file Image_ plus a yyyyMMdd_HHmmss stamp with a .png extension.
        /// </summary>
        private string GenerateFileName()
        {
            return string.Format("Image_{0:yyyyMMdd_HHmmss}.png", DateTime.Now);
        }

        /// <summary>
        /// Measure and Arrange lay the canvas out at its actual size before it renders at 96 DPI,
        /// so the PNG's pixel size equals ActualWidth × ActualHeight. Success and failure both show
        /// a message box.
        /// </summary>
        private void SaveCanvasToFile(Canvas canvas, string filePath)
        {
            try
            {
                double width = canvas.ActualWidth;
                double height = canvas.ActualHeight;
                var renderTargetBitmap = new RenderTargetBitmap((int)width, (int)height, 96.0, 96.0, PixelFormats.Pbgra32);
                canvas.Measure(new System.Windows.Size(width, height));
                canvas.Arrange(new System.Windows.Rect(new System.Windows.Size(width, height)));
                renderTargetBitmap.Render(canvas);

                BitmapEncoder encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(renderTargetBitmap));
                using (var stream = new FileStream(filePath, FileMode.Create))
                {
                    encoder.Save(stream);
                }
                MessageBox.Show(GallaRo.OEMManager.Current.APP_NAME + ": Image saved successfully.", "Success", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
            catch (Exception ex)
            {
                MessageBox.Show(GallaRo.OEMManager.Current.APP_NAME + ": Failed to save image: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Returns (total, loaded) for the cache, or (0, 0) when it is empty.
        /// </summary>
        private (int, int) GetVideoCacheStatistics(Dictionary<string, VideoData> videoCache)
        {
            int totalCount = videoCache.Count;
            if (totalCount == 0)
                return (0, 0);

            int loadedCount = videoCache.Values.Count(videoData => videoData.IsDataLoaded);
            return (totalCount, loadedCount);
        }

        /// <summary>
        /// async void, so callers continue before it finishes. It lists top-level MP4s, clears the
        /// grid and collection on the UI thread, and gives a tile only to files that pass the size
        /// and resolution filters. Cached entries that are already loaded show their thumbnail at
        /// once; others get a placeholder and a load spaced 360 ms apart. If the cache still counts
        /// unloaded entries at the end, ReloadNoIsDataLoadedVideoCache retries them.
        /// </summary>
        private async void StartCreateVideoThumbnailList(string folderPath, ObservableCollection<VideoData> videoCollection, Dictionary<string, VideoData> videoCache)
        {
            List<string> files = Directory.EnumerateFiles(folderPath, "*.mp4", SearchOption.TopDirectoryOnly).ToList();

            await Dispatcher.InvokeAsync(() =>
            {
                videoCollection.Clear();
                UniformGrid_Mp4.Children.Clear();
            });

            Console.WriteLine(string.Format("{0}: StartCreateVideoThumbnailList() :Find:{1} : count: {2}", GallaRo.OEMManager.Current.APP_NAME, folderPath, files.Count));

            foreach (string file in files)
            {
                long fileSize;
                try
                {
                    fileSize = new FileInfo(file).Length;
                }
                catch (Exception ex)
                {
                    Console.WriteLine(GallaRo.OEMManager.Current.APP_NAME + ": Failed to get file size: " + file + " : " + ex.Message);
                    continue;
                }

                // Files that cannot be sized, or that exceed MaxPlayVideoFileSize, get no tile.
                if (fileSize > MaxPlayVideoFileSize)
                {
                    Console.WriteLine(string.Format("{0}: Skip large video (>20MB) in thumbnail list: {1} ({2} MB)", GallaRo.OEMManager.Current.APP_NAME, file, fileSize / 1024L / 1024L));
                    continue;
                }

                // Videos whose info cannot be read, or that are wider than 1200 or taller than
                // 540, get no tile; for example, 1280 × 720 is skipped.
                if (!GACommonMedia.TryGetVideoInfo(file, out int videoWidth, out int videoHeight, out TimeSpan videoDuration) || videoWidth > 1200 || videoHeight > 540)
                    continue;

                // The cache is keyed by full path and shared with the main window, so entries
                // loaded earlier keep their thumbnails across rescans.
                if (!videoCache.TryGetValue(file, out VideoData videoData))
                {
                    videoData = new VideoData { VideoPath = file, IsDataLoaded = false };
                    videoCache[file] = videoData;
                }
                videoData.FileSize = fileSize;

                if (!videoCache[file].IsDataLoaded)
                {
                    var placeholder = new Image { Source = new BitmapImage(new Uri("pack://application:,,,/Img/Common/VDO_placeholder.png")) };
                    AddBackgroundTile(UniformGrid_Mp4, placeholder, 2, file, false);
                }

                await Dispatcher.InvokeAsync(() => videoCollection.Add(videoData));

                if (!videoCache[file].IsDataLoaded)
                {
                    // LoadVideosFile returns before the thumbnail exists because its work runs
                    // when the player opens the media; the 360 ms delay spaces out the players.
                    LoadVideosFile(file, videoCache[file], 100);
                    await Task.Delay(360);
                }
                else
                {
                    var thumbnail = new Image { Source = videoCache[file].Thumbnail };
                    AddBackgroundTile(UniformGrid_Mp4, thumbnail, 2, file, false);
                }
            }

            var (totalCount, loadedCount) = GetVideoCacheStatistics(videoCache);
            Console.WriteLine(string.Format("{0}: GetVideoCacheStatistics(): {1}: totalCount:{2} : loadedCount: {3}", GallaRo.OEMManager.Current.APP_NAME, strMainName, totalCount, loadedCount));

            // Loads still in progress count as unloaded here, so the retry can start them again.
            if (totalCount > loadedCount)
            {
                ReloadNoIsDataLoadedVideoCache(videoCache);
                var (newTotalCount, newLoadedCount) = GetVideoCacheStatistics(videoCache);
                Console.WriteLine(string.Format("{0}: GetVideoCacheStatistics(): {1}: totalCount:{2} : loadedCount: {3}", GallaRo.OEMManager.Current.APP_NAME, strMainName, newTotalCount, newLoadedCount));
            }
        }

        private async void ReloadNoIsDataLoadedVideoCache(Dictionary<string, VideoData> videoCache)
        {
            // This loops over a snapshot of the dictionary, so keys added by a rescan during the
            // waits do not affect the loop.
            foreach (KeyValuePair<string, VideoData> entry in videoCache.ToList())
            {
                string file = entry.Key;
                VideoData videoData = entry.Value;
                if (!videoData.IsDataLoaded && File.Exists(file))
                {
                    Console.WriteLine(string.Format("{0}: ReloadNoIsDataLoadedVideoCache({1}) : ({2}x{3} / {4})", GallaRo.OEMManager.Current.APP_NAME, file, videoData.Dimensions.Item1, videoData.Dimensions.Item2, videoData.Duration));
                    LoadVideosFile(file, videoData, 100);
                    await Task.Delay(1000);
                }
            }
        }

        /// <summary>
        /// Opens the file in a MediaPlayer and builds a thumbnail once the media opens; the method
        /// itself returns at once. The success path, the too-large path and the failure path each
        /// mark the entry loaded, so the retry does not pick it up again, and each closes the
        /// player.
        /// </summary>
        private void LoadVideosFile(string filePath, VideoData videoCacheItem, int maxDimension = 100)
        {
            if (!File.Exists(filePath))
            {
                Console.WriteLine(GallaRo.OEMManager.Current.APP_NAME + ": File not found.");
                return;
            }

            var mediaPlayer = new System.Windows.Media.MediaPlayer();
            mediaPlayer.Open(new Uri(filePath, UriKind.Absolute));

            mediaPlayer.MediaOpened += async (sender2, args) =>
            {
                await Task.Delay(100);

                int videoWidth = mediaPlayer.NaturalVideoWidth;
                int videoHeight = mediaPlayer.NaturalVideoHeight;
                // A width below 10 or above 480 with a height of 480 is replaced by the width for
                // the current style, for example 1480 for style 4 and 2240 for style 6.
                if ((videoWidth < 10 || videoWidth > 480) && videoHeight == 480)
                {
                    switch (_Style)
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

                // Above 1921 × 1081, no thumbnail is drawn: the entry gets the fail image, a zero
                // duration and IsResolutionTooLarge, and its tile tooltip says it was skipped.
                if (videoWidth > 1921 || videoHeight > 1081)
                {
                    Console.WriteLine(string.Format("{0}: Album:LoadVideosFile({1}) : Resolution too large ({2}x{3}), skip thumbnail.", GallaRo.OEMManager.Current.APP_NAME, filePath, videoWidth, videoHeight));
                    await Dispatcher.InvokeAsync(() =>
                    {
                        var failImage = new BitmapImage();
                        failImage.BeginInit();
                        failImage.UriSource = new Uri("pack://application:,,,/Img/Common/FAIL_placeholder.png");
                        failImage.EndInit();
                        videoCacheItem.Thumbnail = failImage;
                        videoCacheItem.Dimensions = (videoWidth, videoHeight);
                        videoCacheItem.Duration = TimeSpan.Zero;
                        videoCacheItem.IsDataLoaded = true;
                        videoCacheItem.IsResolutionTooLarge = true;

                        RadioButton radioButton = UniformGrid_Mp4.Children.OfType<RadioButton>().FirstOrDefault(rb => rb.Tag as string == filePath);
                        if (radioButton != null)
                        {
                            if (radioButton.Content is Grid grid && grid.Children.Count > 0)
                            {
                                Image image = grid.Children.OfType<Image>().FirstOrDefault();
                                if (image != null)
                                    image.Source = videoCacheItem.Thumbnail;
                            }
                            radioButton.ToolTip = "Filename: " + System.IO.Path.GetFileName(filePath) + "\n" + string.Format("Resolution too large: {0}x{1} (skipped)", videoWidth, videoHeight);
                        }
                    });
                    mediaPlayer.Close();
                    return;
                }

                TimeSpan videoDuration = mediaPlayer.NaturalDuration.HasTimeSpan ? mediaPlayer.NaturalDuration.TimeSpan : TimeSpan.Zero;
                // Scales so the longer side equals maxDimension: 1920 × 1080 with 100 gives a
                // ratio of min(0.052, 0.093) = 0.052 and a 100 × 56 thumbnail.
                double ratio = Math.Min((double)maxDimension / videoWidth, (double)maxDimension / videoHeight);
                int scaledWidth = (int)(videoWidth * ratio);
                int scaledHeight = (int)(videoHeight * ratio);

                // Seeks to one fifth of the duration and waits 200 ms before drawing; with no
                // known duration, the position stays at 0.
                mediaPlayer.Position = TimeSpan.FromMilliseconds(videoDuration.TotalMilliseconds / 5.0);
                await Task.Delay(200);

                var renderTargetBitmap = new RenderTargetBitmap(scaledWidth, scaledHeight, 96.0, 96.0, PixelFormats.Default);
                var drawingVisual = new DrawingVisual();
                using (DrawingContext drawingContext = drawingVisual.RenderOpen())
                {
                    drawingContext.DrawVideo(mediaPlayer, new System.Windows.Rect(0.0, 0.0, scaledWidth, scaledHeight));
                }
                renderTargetBitmap.Render(drawingVisual);
                // Freezing makes the render target usable from the dispatcher callback on the UI
                // thread.
                renderTargetBitmap.Freeze();

                await Dispatcher.InvokeAsync(() =>
                {
                    try
                    {
                        videoCacheItem.Thumbnail = ConvertRenderTargetBitmapToBitmapImage(renderTargetBitmap);
                        videoCacheItem.Dimensions = (videoWidth, videoHeight);
                        videoCacheItem.Duration = videoDuration;
                        videoCacheItem.IsDataLoaded = true;
                        videoCacheItem.IsResolutionTooLarge = false;
                        Console.WriteLine(string.Format("{0}: Album:LoadVideosFile({1}) : Success ({2}x{3} : {4})", GallaRo.OEMManager.Current.APP_NAME, filePath, scaledWidth, scaledHeight, videoDuration));

                        RadioButton radioButton = UniformGrid_Mp4.Children.OfType<RadioButton>().FirstOrDefault(rb => rb.Tag as string == filePath);
                        if (radioButton != null)
                        {
                            if (radioButton.Content is Grid grid && grid.Children.Count > 0)
                            {
                                Image image = grid.Children.OfType<Image>().FirstOrDefault();
                                if (image != null)
                                    image.Source = videoCacheItem.Thumbnail;
                            }
                            radioButton.ToolTip = "Filename: " + System.IO.Path.GetFileName(filePath) + "\n"
                                + string.Format("Dimensions: {0}x{1}\n", videoCacheItem.Dimensions.Item1, videoCacheItem.Dimensions.Item2)
                                + string.Format("Duration: {0}", videoCacheItem.Duration);
                        }
                    }
                    finally
                    {
                        mediaPlayer.Close();
                    }
                });
            };

            mediaPlayer.MediaFailed += (sender2, args) =>
            {
                Dispatcher.Invoke(() =>
                {
                    Console.WriteLine(GallaRo.OEMManager.Current.APP_NAME + ": Album:LoadVideosFile(" + filePath + ") : Failed to load video: " + args.ErrorException.Message);
                    var failImage = new BitmapImage();
                    failImage.BeginInit();
                    failImage.UriSource = new Uri("pack://application:,,,/Img/Common/FAIL_placeholder.png");
                    failImage.EndInit();
                    videoCacheItem.Thumbnail = failImage;
                    videoCacheItem.IsDataLoaded = true;

                    RadioButton radioButton = UniformGrid_Mp4.Children.OfType<RadioButton>().FirstOrDefault(rb => rb.Tag as string == filePath);
                    if (radioButton != null && radioButton.Content is Grid grid && grid.Children.Count > 0)
                    {
                        Image image = grid.Children.OfType<Image>().FirstOrDefault();
                        if (image != null)
                            image.Source = videoCacheItem.Thumbnail;
                    }

                    CleanupMediaPlayer(mediaPlayer);
                });
            };

            mediaPlayer.Play();
        }

        /// <summary>
        /// Encodes to PNG in memory. OnLoad decodes the pixels before the stream is disposed, and
        /// Freeze lets the image be used across threads.
        /// </summary>
        private BitmapImage ConvertRenderTargetBitmapToBitmapImage(RenderTargetBitmap renderTargetBitmap)
        {
            using (var stream = new MemoryStream())
            {
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(renderTargetBitmap));
                encoder.Save(stream);
                stream.Position = 0L;

                var bitmapImage = new BitmapImage();
                bitmapImage.BeginInit();
                bitmapImage.StreamSource = stream;
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImage.EndInit();
                bitmapImage.Freeze();
                return bitmapImage;
            }
        }

        private void CleanupMediaPlayer(System.Windows.Media.MediaPlayer mediaPlayer)
        {
            mediaPlayer.Close();
        }

        /// <summary>
        /// async void. Files matching any of the four patterns are listed on the thread pool, and
        /// Distinct and processedFiles drop repeated paths. First every file gets a tile on the UI
        /// thread, showing its cached thumbnail or a placeholder; then unloaded entries are decoded
        /// at most five at a time and their tiles updated.
        /// </summary>
        private async void StartCreateImageThumbnailList(string folderPath, ObservableCollection<ImageData> imageCollection, Dictionary<string, ImageData> imageCache)
        {
            string[] supportedExtensions = { "*.png", "*.jpg", "*.jpeg", "*.bmp" };

            List<string> files = await Task.Run(() => supportedExtensions
                .SelectMany(ext => Directory.EnumerateFiles(folderPath, ext, SearchOption.TopDirectoryOnly))
                .Distinct()
                .ToList());

            await Dispatcher.InvokeAsync(() =>
            {
                imageCollection.Clear();
                UniformGrid_Img.Children.Clear();
            });

            Console.WriteLine(string.Format("{0}: Clock: StartCreateImageThumbnailList: Found {1} files in {2}", GallaRo.OEMManager.Current.APP_NAME, files.Count, folderPath));

            var placeholderImageSource = new BitmapImage(new Uri("pack://application:,,,/Img/Common/IMG_placeholder.png"));
            var processedFiles = new HashSet<string>();

            foreach (string file in files)
            {
                if (!processedFiles.Add(file))
                    continue;

                if (!imageCache.TryGetValue(file, out ImageData imageData))
                {
                    imageData = new ImageData { ImagePath = file, IsDataLoaded = false, Thumbnail = placeholderImageSource };
                    imageCache[file] = imageData;
                }

                await Dispatcher.InvokeAsync(() =>
                {
                    // A tile is created only when the grid has none for this path; an existing
                    // tile only gets its image updated.
                    RadioButton radioButton = UniformGrid_Img.Children.OfType<RadioButton>().FirstOrDefault(rb => rb.Tag as string == file);
                    if (radioButton == null)
                    {
                        var image = new Image
                        {
                            Source = imageData.IsDataLoaded ? imageData.Thumbnail : placeholderImageSource,
                            Stretch = Stretch.Uniform
                        };
                        AddBackgroundTile(UniformGrid_Img, image, 1, file, false);
                    }
                    else if (imageData.IsDataLoaded)
                    {
                        if (radioButton.Content is Grid grid && grid.Children.Count > 0)
                        {
                            Image image = grid.Children.OfType<Image>().FirstOrDefault();
                            if (image != null)
                                image.Source = imageData.Thumbnail;
                        }
                    }

                    if (!imageCollection.Contains(imageData))
                        imageCollection.Add(imageData);
                });
            }

            // Limits concurrent decodes to five; Release in finally frees the slot even when
            // loading throws.
            var semaphore = new SemaphoreSlim(5);
            await Task.WhenAll(files.Select(async file =>
            {
                await semaphore.WaitAsync();
                try
                {
                    if (imageCache.TryGetValue(file, out ImageData imageData) && !imageData.IsDataLoaded)
                    {
                        await Task.Run(() => LoadImageFile(file, imageData, 80));
                        await Dispatcher.InvokeAsync(() =>
                        {
                            RadioButton radioButton = UniformGrid_Img.Children.OfType<RadioButton>().FirstOrDefault(rb => rb.Tag as string == file);
                            if (radioButton != null)
                            {
                                if (radioButton.Content is Grid grid && grid.Children.Count > 0)
                                {
                                    Image image = grid.Children.OfType<Image>().FirstOrDefault();
                                    if (image != null)
                                        image.Source = imageData.Thumbnail;
                                }
                                radioButton.ToolTip = string.Format("Filename: {0}\nDimensions: {1}x{2}", System.IO.Path.GetFileName(file), imageData.Dimensions.Item1, imageData.Dimensions.Item2);
                            }
                        });
                    }
                }
                finally
                {
                    semaphore.Release();
                }
            }));

            Console.WriteLine(GallaRo.OEMManager.Current.APP_NAME + ": Clock: StartCreateImageThumbnailList: All files processed.");
        }

        /// <summary>
        /// Runs on a pool thread. The original size is read with System.Drawing, then the thumbnail
        /// is decoded directly at the scaled size: 1920 × 1080 with 80 gives a ratio of 0.042 and
        /// an 80 × 45 thumbnail. Dimensions stores that scaled size, so the tooltip shows the
        /// thumbnail size. On failure the entry gets the fail image but stays unloaded, so the next
        /// scan tries it again.
        /// </summary>
        private void LoadImageFile(string filePath, ImageData imageCacheItem, int maxDimension = 80)
        {
            try
            {
                int originalWidth, originalHeight;
                using (System.Drawing.Image sourceImage = System.Drawing.Image.FromFile(filePath))
                {
                    originalWidth = sourceImage.Width;
                    originalHeight = sourceImage.Height;
                }

                double ratio = Math.Min((double)maxDimension / originalWidth, (double)maxDimension / originalHeight);
                int scaledWidth = (int)(originalWidth * ratio);
                int scaledHeight = (int)(originalHeight * ratio);

                var thumbnail = new BitmapImage();
                thumbnail.BeginInit();
                thumbnail.UriSource = new Uri(filePath);
                thumbnail.CacheOption = BitmapCacheOption.OnLoad;
                // IgnoreColorProfile skips colour conversion, and setting both decode sizes fixes
                // the exact thumbnail size; Freeze lets the pool-thread image be used on the UI
                // thread.
                thumbnail.CreateOptions = BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile;
                thumbnail.DecodePixelWidth = scaledWidth;
                thumbnail.DecodePixelHeight = scaledHeight;
                thumbnail.EndInit();
                thumbnail.Freeze();

                imageCacheItem.Thumbnail = thumbnail;
                imageCacheItem.Dimensions = (scaledWidth, scaledHeight);
                imageCacheItem.IsDataLoaded = true;
                Console.WriteLine(string.Format("{0}: LoadImageFile({1}) : Success to get image data ({2}x{3})", GallaRo.OEMManager.Current.APP_NAME, filePath, scaledWidth, scaledHeight));

                // Not awaited: the tile update is queued, and StartCreateImageThumbnailList
                // updates the same tile again after this method returns.
                Dispatcher.InvokeAsync(() =>
                {
                    RadioButton radioButton = UniformGrid_Img.Children.OfType<RadioButton>().FirstOrDefault(rb => rb.Tag as string == filePath);
                    if (radioButton != null)
                    {
                        Grid grid = radioButton.Content as Grid;
                        Image image = grid?.Children.OfType<Image>().FirstOrDefault();
                        if (image != null)
                        {
                            image.Source = imageCacheItem.Thumbnail;
                            image.Stretch = Stretch.Uniform;
                        }
                        radioButton.ToolTip = "Filename: " + System.IO.Path.GetFileName(filePath) + "\n" + string.Format("Dimensions: {0}x{1}", imageCacheItem.Dimensions.Item1, imageCacheItem.Dimensions.Item2);
                    }
                });
            }
            catch (Exception ex)
            {
                Console.WriteLine(GallaRo.OEMManager.Current.APP_NAME + ": LoadImageFile(" + filePath + ") : Failed to load image: " + ex.Message);
                Dispatcher.Invoke(() =>
                {
                    var failImage = new BitmapImage();
                    failImage.BeginInit();
                    failImage.UriSource = new Uri("pack://application:,,,/Img/Common/FAIL_placeholder.png");
                    failImage.CacheOption = BitmapCacheOption.OnLoad;
                    failImage.EndInit();
                    failImage.Freeze();
                    imageCacheItem.Thumbnail = failImage;
                });
            }
        }

        /// <summary>
        /// Locks the tile whose path matches s and unlocks every other tile in both grids,
        /// comparing trimmed paths case-insensitively. radioButtonOd is not changed here.
        /// </summary>
        public void BkListIsChecked(string s)
        {
            if (radioButtonOd != null)
                SetTileLockState(radioButtonOd, 1);

            foreach (object child in UniformGrid_Img.Children)
            {
                RadioButton radioButton = child as RadioButton;
                if (radioButton != null && radioButton.Tag != null)
                {
                    Console.WriteLine(string.Format("{0}: UniformGrid_Img {1}", GallaRo.OEMManager.Current.APP_NAME, radioButton.Tag));
                    if (radioButton.Tag.ToString().Trim().Equals(s.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        Console.WriteLine(string.Format("{0}: UniformGrid_Img {1} same as(1)", GallaRo.OEMManager.Current.APP_NAME, radioButton.Tag));
                        SetTileLockState(radioButton, 2);
                    }
                    else if (radioButton.Tag.ToString().Equals(s, StringComparison.OrdinalIgnoreCase))
                    {
                        Console.WriteLine(string.Format("{0}: UniformGrid_Img {1} same as(2)", GallaRo.OEMManager.Current.APP_NAME, radioButton.Tag));
                        SetTileLockState(radioButton, 2);
                    }
                    else
                    {
                        SetTileLockState(radioButton, 1);
                    }
                }
            }

            foreach (object child in UniformGrid_Mp4.Children)
            {
                RadioButton radioButton = child as RadioButton;
                if (radioButton != null)
                {
                    Console.WriteLine(radioButton.Tag);
                    if (radioButton.Tag != null)
                    {
                        Console.WriteLine(string.Format("{0}: UniformGrid_Mp4 {1}", GallaRo.OEMManager.Current.APP_NAME, radioButton.Tag));
                        if (radioButton.Tag.ToString().Trim().Equals(s.Trim(), StringComparison.OrdinalIgnoreCase))
                            SetTileLockState(radioButton, 2);
                        else
                            SetTileLockState(radioButton, 1);
                    }
                }
            }
        }
    }
}
