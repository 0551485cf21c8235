/*
 * Drives a clock theme for an LCD device. A background loop redraws the clock face into a
 * transparent overlay about once a second. When no file is streaming, that overlay is blended onto
 * the chosen background picture and sent to the device. While an image or video stream runs, the
 * overlay is kept as a shared snapshot that each decoded frame is scaled and merged with before
 * sending. The product id picks the resolution folders, the page object whose caches are shared,
 * and the registry key holding colours, font size and background path. After construction,
 * StartTheme must run to load settings, start the loop and build the thumbnail grids, and
 * StopTheme ends the loop and the streams. Bitmaps move between methods by explicit ownership
 * hand-offs guarded by frameLock and osdLock, while UI handlers edit colours, manage background
 * tiles and import files.
 */
using AForge.Video;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Resources;
using SELLANOR.Common;
using DalsaVio;
using WinFormsScreen = System.Windows.Forms.Screen;
using DrawingPoint = System.Drawing.Point;
using DrawingSize = System.Drawing.Size;
using DrawingBitmap = System.Drawing.Bitmap;
using DrawingBrush = System.Drawing.Brush;
using DrawingColor = System.Drawing.Color;
using DrawingGraphics = System.Drawing.Graphics;
using DrawingRectangle = System.Drawing.Rectangle;


namespace SELLANOR.Page.MainLCDDisplay
{
    /// <summary>
    /// Clock template interaction logic
    /// </summary>
    public partial class ClockStreamLiteTheme : UserControl
    {
        /// <summary>
        /// Videos larger than this byte count (25 × 1024 × 1024 = 26,214,400) are skipped when
        /// StartCreateVideoThumbnailList builds the video grid, so they never get a tile.
        /// </summary>
        private static readonly long MaxPlayVideoFileSize = 26214400; // 25MB
        /// <summary>
        /// OpenFile_Back rejects any picked file above this count (500 × 1024 × 1024 = 524,288,000
        /// bytes) before the conversion dialog is opened.
        /// </summary>
        private static readonly long MaxConvertFileSize = 524288000; // 500MB
        /// <summary>
        /// Stored from the constructor and used as part of the key EnsureClockLayoutUpdated checks
        /// before recomputing the clock layout.
        /// </summary>
        int _Style;
        /// <summary>
        /// Picks which page object supplies thumbnail collections and the brightness/rotation
        /// panel: 1 uses AuraLite2LCDMain and 2 uses AuraKKLCDMain. With any other value, every
        /// switch on it in this class does nothing.
        /// </summary>
        int _Mode;
        /// <summary>
        /// Created once by the first LoadSettings call. The click and slider handlers that write
        /// settings dereference it, so they rely on StartTheme having run first.
        /// </summary>
        private GallaRo.GACommonRegSettingsManager settingsManager;
        /// <summary>
        /// Frame source for .mp4 backgrounds. PlayStreamVideoFile starts it with
        /// VideoCallbackVideo_NewFrame as the frame callback, and StopAllStreamAsync stops it.
        /// </summary>
        private GarraDor.GAVideoFileFun videoFileCam = new GarraDor.GAVideoFileFun();
        /// <summary>
        /// Frame source for still-image backgrounds, started by PlayStreamImageFile with the same
        /// frame callback as the video source.
        /// </summary>
        private GarraDor.GAImageFileFun imageFileCam = new GarraDor.GAImageFileFun();
        /// <summary>
        /// Set by TextOverlay_MouseDown together with anchorPoint when a text block captures the
        /// mouse.
        /// </summary>
        private bool isDragging;
        private System.Windows.Point anchorPoint;
        private int myTextX;
        private int myTextY;
        /// <summary>
        /// Holds the serial number returned by the most recent send to the device; every send call
        /// overwrites it.
        /// </summary>
        private long lCurrentQueueSN;
        /// <summary>
        /// Serial number reported back by the device in Messenger_DataReceived. Brightness and
        /// rotation replies leave it unchanged.
        /// </summary>
        private long lProcessQueueSN;
        /// <summary>
        /// Pending play records matched by serial in ProcessLCDPlayCallback, which removes the
        /// match and every record sent before it.
        /// </summary>
        private readonly List<MyLCDPlayData> MyLCDPlayDataList = new List<MyLCDPlayData>();
        /// <summary>
        /// Quality passed to ConvertBitmapToJpgBuffer for each frame encoded before a real-time
        /// send.
        /// </summary>
        private int nLCDJpegQuality = 30;
        /// <summary>
        /// Loaded from the RomanNumber setting and clamped to 0..2. IntToBool turns it into the
        /// flag DrawNumbers receives, so 1 and 2 both come out as true.
        /// </summary>
        private int nUseRoman = 0;
        /// <summary>
        /// Display size in device pixels, set by SetLCDSize from the pid's LCD size. Clock frames,
        /// background resizes and frame scaling all use this size.
        /// </summary>
        public int nLCDDisplayWidth = 480;
        public int nLCDDisplayHeight = 480;
        /// <summary>
        /// Stream size used only by RenderFrameForLcdDesktop. SetLCDSize takes it from _lcdProfiles
        /// when the LCD width has a profile, and otherwise copies the display size.
        /// </summary>
        public int nLCDStreamWidth = 480;
        public int nLCDStreamHeight = 480;
        /// <summary>
        /// Passed straight to DrawClockHands. LoadSettings reads it from the BaseExtension setting
        /// with 0 as the default, replacing this initial 20.
        /// </summary>
        int nBaseExtension = 20;
        /// <summary>
        /// Replaced in the constructor by the OSD_Clear image sized for nProcessWidth. It is then
        /// shown as the background preview while a video plays.
        /// </summary>
        string clearImagePath  = "pack://application:,,,/Img/LCDDisplay/OSD_Clear272.png";

        /// <summary>
        /// Page objects are fetched lazily from Application.Current.Properties under their type
        /// name. A missing entry leaves the field null, and the matching branches skip their work.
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
        /// These five come from GetLCDUIResourceByPid in the constructor. nProcessWidth also picks
        /// which BG_Black and OSD_Clear pack images are loaded; for example, 480 selects
        /// BG_Black480.png.
        /// </summary>
        private double nRealLCDWidth;
        private double nRealLCDHeight;
        private double nProcessWidth;
        private double nProcessHeight;
        private double nFPS;

        /// <summary>
        /// nEnableERP makes RenderClockFrame_ForOSD count frames in lERPCount, and nERP makes
        /// ClockLoopAsync throttle once that count is high. The throttle therefore engages only
        /// when both are above zero.
        /// </summary>
        private int nEnableERP;
        private string strClockBGImageFile;
        private DrawingColor ColorHourHand;
        private DrawingColor ColorMinuteHand;
        private DrawingColor ColorSecondHand;
        private DrawingColor ColorClockNumber;
        private DrawingColor ColorHourMarker;
        private DrawingColor ColorMinuteMarker;
        private System.Drawing.SolidBrush BrushHourHand;
        private System.Drawing.SolidBrush BrushMinuteHand;
        private System.Drawing.SolidBrush BrushSecondHand;
        private System.Drawing.SolidBrush BrushClockNumber;
        private System.Drawing.SolidBrush BrushHourMarker;
        private System.Drawing.SolidBrush BrushMinuteMarker;
        private System.Drawing.SolidBrush BrushClockCircle;
        private int nERP;
        /// <summary>
        /// Counts rendered clock frames while nEnableERP is set. Mouse moves and presses reset it
        /// to 0, and so does StartClock.
        /// </summary>
        private long lERPCount;
        /// <summary>
        /// Last folder used by the Add dialog, persisted as ImageVideoFolder. A null or empty value
        /// falls back to the user's Videos folder.
        /// </summary>
        private string strImageVideoFolder;
        /// <summary>
        /// Loaded from the FontSize setting and forced into 8..24, becoming 24 when out of range or
        /// absent. EnsureClockLayoutUpdated derives the drawing font size from it.
        /// </summary>
        private float nClockNumberFontSize = 28f;
        /// <summary>
        /// PerformActions uses ResizeImage with a black colour argument when this is 0, and
        /// ResizeAndCropImage for any other value.
        /// </summary>
        private int nCropMethod = 1;

        /// <summary>
        /// Product id string from the constructor. It selects the resource folders, page objects,
        /// LCD sizes and the settings key.
        /// </summary>
        private string strUSB_pid = "";
        #region Resource source define
        /// <summary>
        /// Per-resolution resource folders, set by both GetResourceAndHandle methods to
        /// ResourceFolder\&lt;resolution&gt;\video and ResourceFolder\&lt;resolution&gt;\image.
        /// </summary>
        private string _VideoPath_now = "";
        private string _ImagePath_now = "";
        /// <summary>
        /// Replaced by the selected page object's video cache and collection, so thumbnails loaded
        /// through it are shared with that page. The image cache and collection fields are never
        /// reassigned here and keep their initial instances.
        /// </summary>
        public Dictionary<string, VideoData> _LcdUIVideoCache_now = new Dictionary<string, VideoData>();
        public ObservableCollection<VideoData> _LcdUIVideoCollection_now = new ObservableCollection<VideoData>();
        public Dictionary<string, ImageData> _LcdUIImageCache_now = new Dictionary<string, ImageData>();
        public ObservableCollection<ImageData> _LcdUIImageCollection_now = new ObservableCollection<ImageData>();
        string strMainName = "";
        /// <summary>
        /// Maps the product id to its resolution folder and to one page object, then adopts that
        /// page's video collection and cache. An unrecognised pid still sets both folders but
        /// leaves strMainName and the collections as they were.
        /// </summary>
        public void GetResourceAndHandle_By_PID(string pid)
        {
            // The resolution string becomes a folder name, so two pids with the same resolution
            // share one video folder and one image folder.
            string res = GallaRo.DeviceResolutionMap.GetResolutionByPid(pid);

            _VideoPath_now = Path.Combine(
                GallaRo.AppLocalPaths.ResourceFolder,
                res,
                "video"
            );

            _ImagePath_now = Path.Combine(
                GallaRo.AppLocalPaths.ResourceFolder,
                res,
                "image"
            );
            // Each recognised pid stores the page type name in strMainName, fetches that page
            // once, and takes its collections only when the fetch returned an object.
            switch (pid)
            {
                case "B53D":
                    strMainName = nameof(ChioneLCDMain);//4
                    if (chioneLCDMain == null)
                    {
                        // The Properties lookup yields null when no page was registered under that
                        // name. The next check then keeps the current collections instead of
                        // throwing.
                        chioneLCDMain = (ChioneLCDMain)System.Windows.Application.Current.Properties[nameof(ChioneLCDMain)];
                    }
                    if (chioneLCDMain != null)
                    {
                        _LcdUIVideoCollection_now = chioneLCDMain._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = chioneLCDMain._LcdUIVideoCache;
                    }
                    break;
                case "B53B":
                    strMainName = nameof(BoreasLCDMain);//5
                    if (boreasLCDMain == null)
                    {
                        boreasLCDMain = (BoreasLCDMain)System.Windows.Application.Current.Properties[nameof(BoreasLCDMain)];
                    }
                    if (boreasLCDMain != null)
                    {
                        _LcdUIVideoCollection_now = boreasLCDMain._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = boreasLCDMain._LcdUIVideoCache;
                    }
                    break;
                case "B547":
                    strMainName = nameof(AuraLCDMain);//7
                    if (auraLCDMain == null)
                    {
                        auraLCDMain = (AuraLCDMain)System.Windows.Application.Current.Properties[nameof(AuraLCDMain)];
                    }
                    if (auraLCDMain != null)
                    {
                        _LcdUIVideoCollection_now = auraLCDMain._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = auraLCDMain._LcdUIVideoCache;
                    }
                    break;
                case "B548":
                    bEnableChatGPT = false;
                    strMainName = nameof(AtlasLCDMain);//8
                    if (atlasLCDMain == null)
                    {
                        atlasLCDMain = (AtlasLCDMain)System.Windows.Application.Current.Properties[nameof(AtlasLCDMain)];
                    }
                    if (atlasLCDMain != null)
                    {
                        _LcdUIVideoCollection_now = atlasLCDMain._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = atlasLCDMain._LcdUIVideoCache;
                    }
                    break;
                case "B54C":
                    bEnableChatGPT = false;
                    strMainName = nameof(ChioneLCD5Main);//10
                    if (chioneLCD5Main == null)
                    {
                        chioneLCD5Main = (ChioneLCD5Main)System.Windows.Application.Current.Properties[nameof(ChioneLCD5Main)];
                    }
                    if (chioneLCD5Main != null)
                    {
                        _LcdUIVideoCollection_now = chioneLCD5Main._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = chioneLCD5Main._LcdUIVideoCache;
                    }
                    break;
                case "B54B":
                    bEnableChatGPT = false;
                    strMainName = nameof(ChioneLCD6Main);//11
                    if (chioneLCD6Main == null)
                    {
                        chioneLCD6Main = (ChioneLCD6Main)System.Windows.Application.Current.Properties[nameof(ChioneLCD6Main)];
                    }
                    if (chioneLCD6Main != null)
                    {
                        _LcdUIVideoCollection_now = chioneLCD6Main._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = chioneLCD6Main._LcdUIVideoCache;
                    }

                    break;
                case "B54F":
                    bEnableChatGPT = false;
                    strMainName = nameof(ChioneLCD4Main);//9
                    if (chioneLCD4Main == null)
                    {
                        chioneLCD4Main = (ChioneLCD4Main)System.Windows.Application.Current.Properties[nameof(ChioneLCD4Main)];
                    }
                    if (chioneLCD4Main != null)
                    {
                        _LcdUIVideoCollection_now = chioneLCD4Main._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = chioneLCD4Main._LcdUIVideoCache;
                    }
                    break;
                case "B54E":
                    bEnableChatGPT = false;
                    strMainName = nameof(AuraLite2LCDMain);//12
                    if (auraLite2LCDMain == null)
                    {
                        auraLite2LCDMain = (AuraLite2LCDMain)System.Windows.Application.Current.Properties[nameof(AuraLite2LCDMain)];
                    }
                    if (auraLite2LCDMain != null)
                    {
                        _LcdUIVideoCollection_now = auraLite2LCDMain._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = auraLite2LCDMain._LcdUIVideoCache;
                    }
                    break;
                case "B550":
                    bEnableChatGPT = false;
                    strMainName = nameof(AuraKKLCDMain);//13
                    if (auraKKLCDMain == null)
                    {
                        auraKKLCDMain = (AuraKKLCDMain)System.Windows.Application.Current.Properties[nameof(AuraKKLCDMain)];
                    }
                    if (auraKKLCDMain != null)
                    {
                        _LcdUIVideoCollection_now = auraKKLCDMain._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = auraKKLCDMain._LcdUIVideoCache;
                    }
                    break;
                case "B551":
                    strMainName = nameof(AIAuraLCDMain);//14
                    if (AIauraLCDMain == null)
                    {
                        AIauraLCDMain = (AIAuraLCDMain)System.Windows.Application.Current.Properties[nameof(AIAuraLCDMain)];
                    }
                    if (AIauraLCDMain != null)
                    {
                        _LcdUIVideoCollection_now = AIauraLCDMain._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = AIauraLCDMain._LcdUIVideoCache;
                    }
                    break;
            }
        }
        #endregion
        /// <summary>
        /// Same selection as GetResourceAndHandle_By_PID, but keyed by style number; style 8 splits
        /// on mode, where 1 picks AuraLite2LCDMain and 2 picks AuraKKLCDMain. Any other style only
        /// sets the two folders.
        /// </summary>
        public void GetResourceAndHandle_By_StyleAndID(int style, int mode, string pid)
        {
            string res = GallaRo.DeviceResolutionMap.GetResolutionByPid(pid);

            _VideoPath_now = Path.Combine(
                GallaRo.AppLocalPaths.ResourceFolder,
                res,
                "video"
            );

            _ImagePath_now = Path.Combine(
                GallaRo.AppLocalPaths.ResourceFolder,
                res,
                "image"
            );

            switch (style)
            {
                case 1:
                    strMainName = nameof(ChioneLCDMain);//4
                    if (chioneLCDMain == null)
                    {
                        chioneLCDMain = (ChioneLCDMain)System.Windows.Application.Current.Properties[nameof(ChioneLCDMain)];
                    }
                    if (chioneLCDMain != null)
                    {
                        _LcdUIVideoCollection_now = chioneLCDMain._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = chioneLCDMain._LcdUIVideoCache;
                    }
                    break;
                case 2:
                    strMainName = nameof(BoreasLCDMain);//5
                    if (boreasLCDMain == null)
                    {
                        boreasLCDMain = (BoreasLCDMain)System.Windows.Application.Current.Properties[nameof(BoreasLCDMain)];
                    }
                    if (boreasLCDMain != null)
                    {
                        _LcdUIVideoCollection_now = boreasLCDMain._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = boreasLCDMain._LcdUIVideoCache;
                    }
                    break;
                case 3:
                    strMainName = nameof(AuraLCDMain);//7
                    if (auraLCDMain == null)
                    {
                        auraLCDMain = (AuraLCDMain)System.Windows.Application.Current.Properties[nameof(AuraLCDMain)];
                    }
                    if (auraLCDMain != null)
                    {
                        _LcdUIVideoCollection_now = auraLCDMain._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = auraLCDMain._LcdUIVideoCache;
                    }
                    break;
                case 9:
                    strMainName = nameof(AIAuraLCDMain);//14
                    if (AIauraLCDMain == null)
                    {
                        AIauraLCDMain = (AIAuraLCDMain)System.Windows.Application.Current.Properties[nameof(AIAuraLCDMain)];
                    }
                    if (AIauraLCDMain != null)
                    {
                        _LcdUIVideoCollection_now = AIauraLCDMain._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = AIauraLCDMain._LcdUIVideoCache;
                    }
                    break;
                case 4:
                    bEnableChatGPT = false;
                    strMainName = nameof(AtlasLCDMain);//8
                    if (atlasLCDMain == null)
                    {
                        atlasLCDMain = (AtlasLCDMain)System.Windows.Application.Current.Properties[nameof(AtlasLCDMain)];
                    }
                    if (atlasLCDMain != null)
                    {
                        _LcdUIVideoCollection_now = atlasLCDMain._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = atlasLCDMain._LcdUIVideoCache;
                    }
                    break;
                case 5:
                    bEnableChatGPT = false;
                    strMainName = nameof(ChioneLCD5Main);//10
                    if (chioneLCD5Main == null)
                    {
                        chioneLCD5Main = (ChioneLCD5Main)System.Windows.Application.Current.Properties[nameof(ChioneLCD5Main)];
                    }
                    if (chioneLCD5Main != null)
                    {
                        _LcdUIVideoCollection_now = chioneLCD5Main._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = chioneLCD5Main._LcdUIVideoCache;
                    }
                    break;
                case 6:
                    bEnableChatGPT = false;
                    strMainName = nameof(ChioneLCD6Main);//11
                    if (chioneLCD6Main == null)
                    {
                        chioneLCD6Main = (ChioneLCD6Main)System.Windows.Application.Current.Properties[nameof(ChioneLCD6Main)];
                    }
                    if (chioneLCD6Main != null)
                    {
                        _LcdUIVideoCollection_now = chioneLCD6Main._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = chioneLCD6Main._LcdUIVideoCache;
                    }

                    break;
                case 7:
                    bEnableChatGPT = false;
                    strMainName = nameof(ChioneLCD4Main);//9
                    if (chioneLCD4Main == null)
                    {
                        chioneLCD4Main = (ChioneLCD4Main)System.Windows.Application.Current.Properties[nameof(ChioneLCD4Main)];
                    }
                    if (chioneLCD4Main != null)
                    {
                        _LcdUIVideoCollection_now = chioneLCD4Main._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = chioneLCD4Main._LcdUIVideoCache;
                    }
                    break;
                case 8:
                    bEnableChatGPT = false;
                    // Within style 8, a mode other than 1 or 2 leaves strMainName and the
                    // collections unchanged.
                    switch (mode)
                    {
                        case 1:
                            strMainName = nameof(AuraLite2LCDMain);//12
                            if (auraLite2LCDMain == null)
                            {
                                auraLite2LCDMain = (AuraLite2LCDMain)System.Windows.Application.Current.Properties[nameof(AuraLite2LCDMain)];
                            }
                            if (auraLite2LCDMain != null)
                            {
                                _LcdUIVideoCollection_now = auraLite2LCDMain._LcdUIVideoCollection;
                                _LcdUIVideoCache_now = auraLite2LCDMain._LcdUIVideoCache;
                            }
                            break;
                        case 2:
                            strMainName = nameof(AuraKKLCDMain);//13
                            if (auraKKLCDMain == null)
                            {
                                auraKKLCDMain = (AuraKKLCDMain)System.Windows.Application.Current.Properties[nameof(AuraKKLCDMain)];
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
        /// Scaling rule passed to RenderFrameForLcd and RenderFrameForLcdDesktop. Fit letterboxes,
        /// FitNoUpscale only ever shrinks, and FillCrop crops the centre to fill the target.
        /// </summary>
        private VideoScaleMode _videoScaleMode = VideoScaleMode.Fit;

        /// <summary>
        /// Device link used for every send, status check and queue-count check. StartTheme may
        /// replace it with a new instance.
        /// </summary>
        HIDB54E_B550 _messenger;
        /// <summary>
        /// The order matters here: the pid lookup fills the folders and page fields before the LCD
        /// size is applied and before anything reads _ImagePath_now. StartTheme must still be
        /// called afterwards to load settings and start the clock.
        /// </summary>
        public ClockStreamLiteTheme(HIDB54E_B550 messenger, int Style, int mode = 0 , string szPID = "")
        {
            this.InitializeComponent();
            this._messenger = messenger;
            this._Style = Style;
            _Mode = mode;
            strUSB_pid = szPID;
            GetResourceAndHandle_By_PID(strUSB_pid);
            backgroundMediaViewer.MediaOpened += BackgroundMediaViewer_MediaOpened;
            // Ensures the page field for the mode is populated even when the pid chose a different
            // page, because FindPage_Img and VideoThumbnailList read that page's collections
            // directly.
            switch (_Mode)
            {
                case 1:
                    strMainName = nameof(AuraLite2LCDMain);//12
                    if (auraLite2LCDMain == null)
                    {
                        auraLite2LCDMain = (AuraLite2LCDMain)System.Windows.Application.Current.Properties[nameof(AuraLite2LCDMain)];
                    }
                    break;
                case 2:
                    strMainName = nameof(AuraKKLCDMain);//13
                    if (auraKKLCDMain == null)
                    {
                        auraKKLCDMain = (AuraKKLCDMain)System.Windows.Application.Current.Properties[nameof(AuraKKLCDMain)];
                    }
                    break;
            }

            (double lcdWidth, double lcdHeight, double processWidth, double processHeight, double fps) = GallaRo.DeviceResolutionMap.GetLCDUIResourceByPid(strUSB_pid);
            nRealLCDWidth = lcdWidth;
            nRealLCDHeight = lcdHeight;
            nProcessWidth = processWidth;
            nProcessHeight = processHeight;
            nFPS = fps;
            // Sets the display and stream sizes and resizes the preview layers; for example, an
            // LCD of 960×480 gives a 480×240 preview.
            SetLCDSize(nRealLCDWidth, nRealLCDHeight);

            this.backgroundImage.Source = new BitmapImage(new Uri(String.Format("pack://application:,,,/Img/LCDDisplay/BG_Black{0}.png", nProcessWidth)));

            clearImagePath = String.Format("pack://application:,,,/Img/LCDDisplay/OSD_Clear{0}.png", nProcessWidth);

            // Fills the interval combo box; StartOSD reads myOSDIntervalTime, which the
            // SelectionChanged handler keeps in step with it.
            this.LoadOSDIntervalTimeIntoComboBox();

            SetupContextMenu();
        }


        /// <summary>
        /// StopClock runs first so no new clock frames appear. StopAllStreamAsync then clears the
        /// stream flags and stops both file sources; it is not awaited, so its 500 ms delay and
        /// preview reset finish after this method returns.
        /// </summary>
        public void StopTheme()
        {
            StopClock();
            StopAllStreamAsync();
            backgroundMediaViewer.Stop();
        }


        /// <summary>
        /// A non-null argument replaces the stored messenger, and null reuses the previous one.
        /// Scale is read before the clock starts because EnsureClockLayoutUpdated divides by it,
        /// and LoadSettings must precede DefaultState and StartClock because it creates the brushes
        /// both read.
        /// </summary>
        public void StartTheme(HIDB54E_B550 messenger)
        {
            if (messenger != null)
            {
                _messenger = messenger;
            }
            if (_messenger.Status() == true)
            {              
                // Devices that only support streaming are sent a resume and switched into
                // real-time display mode; the returned serial becomes the current queue number.
                if (_messenger.bOnlySupportStream == true)
                {
                    _messenger.SendPowerState(PowerState.pw_resume);
                    lCurrentQueueSN = _messenger.RealTimeDisplayMode(true);
                }
                SetOpen_Brightness_Rotation(4);
            }
            Get_MonitorScale();
            LoadSettings();
            DefaultState();
            StartClock();
            BackgroundInit();
        }
        /// <summary>
        /// Returns true only when all four channels lie within 0..255 inclusive; for example, (255,
        /// 0, 0, 256) fails on alpha.
        /// </summary>
        bool CheckColorValue(int red, int green, int blue, int alpha)
        {
            // 辅助检查颜色值是否合法
            if (red < 0 || red > 255)
            {
                return false;
            }
            if (green < 0 || green > 255)
            {
                return false;
            }
            if (blue < 0 || blue > 255)
            {
                return false;
            }
            if (alpha < 0 || alpha > 255)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Only the first call reads the registry and builds the brushes. Later calls skip that
        /// block and only re-check and restart the background file, so registry changes made after
        /// the first call are not read again by this instance.
        /// </summary>
        void LoadSettings()
        {
            // 任何时刻都没有必要反复创建实例，有基础用起来就行 
            if (settingsManager == null)
            {
                // Settings live under a key built from the app name and the pid, so each pid keeps
                // its own clock settings.
                settingsManager = new GallaRo.GACommonRegSettingsManager($@"Software\{GallaRo.OEMManager.Current.APP_NAME}\{strUSB_pid}_LCD_Display\ClockTheme");
                strImageVideoFolder = settingsManager.GetStringValue("ImageVideoFolder");
                nEnableERP = settingsManager.GetDWordValue("EnableERP") ?? 0;

                strClockBGImageFile = settingsManager.GetStringValue("ClockBGImageFile");
                // A missing or unset file falls back to Default_wallpaper02.jpg in the image
                // folder. That path is checked again below and cleared if it is also absent.
                if (! File.Exists(strClockBGImageFile))
                {
                    strClockBGImageFile = Path.Combine(_ImagePath_now, "Default_wallpaper02.jpg");
                }
                nUseRoman = settingsManager.GetDWordValue("RomanNumber") ?? 0;
                if (nUseRoman < 0 || nUseRoman > 2)
                    nUseRoman = 0;
                nERP = settingsManager.GetDWordValue("ERP") ?? 0;
                nBaseExtension = settingsManager.GetDWordValue("BaseExtension") ?? 0;
                // The stored DWORD becomes a float and is then clamped; for example, a stored 30
                // becomes 24, and so does any value below 8.
                nClockNumberFontSize = settingsManager.GetDWordValue("FontSize") ?? 24;
                if (nClockNumberFontSize<8 || nClockNumberFontSize>24)
                    nClockNumberFontSize = 24;
                nCropMethod = settingsManager.GetDWordValue("CropMethod") ?? 1;
                // Load Color_HourHand
                var colorHourHand = settingsManager.GetColorValue("Color_HourHand");
                // GetColorValue yields red, green, blue and alpha in Item1..Item4. Any channel
                // outside 0..255 makes the whole colour fall back to the default below.
                int red = colorHourHand.Item1;
                int green = colorHourHand.Item2;
                int blue = colorHourHand.Item3;
                int alpha = colorHourHand.Item4;    
                if (CheckColorValue(red, green, blue, alpha))
                {
                    ColorHourHand = DrawingColor.FromArgb(alpha, red, green, blue);
                }
                else
                {
                    ColorHourHand = DrawingColor.FromArgb(255, 255, 255, 255);
                }
                BrushHourHand = new System.Drawing.SolidBrush(ColorHourHand);

                // Load Color_MinuteHand
                var colorMinuteHand = settingsManager.GetColorValue("Color_MinuteHand");
                 red = colorMinuteHand.Item1;
                 green = colorMinuteHand.Item2;
                 blue = colorMinuteHand.Item3;
                 alpha = colorMinuteHand.Item4;
                if (CheckColorValue(red, green, blue, alpha))
                {
                    ColorMinuteHand = DrawingColor.FromArgb(alpha, red, green, blue);
                }
                else
                {
                    ColorMinuteHand = DrawingColor.FromArgb(255, 255, 255, 255);
                }
                BrushMinuteHand = new System.Drawing.SolidBrush(ColorMinuteHand);

                // Load Color_SecondHand
                var colorSecondHand = settingsManager.GetColorValue("Color_SecondHand");
                red = colorSecondHand.Item1;
                green = colorSecondHand.Item2;
                blue = colorSecondHand.Item3;
                alpha = colorSecondHand.Item4;
                if (CheckColorValue(red, green, blue, alpha))
                {
                    ColorSecondHand = DrawingColor.FromArgb(alpha, red, green, blue);
                }
                else
                {
                    // Unlike the other parts, the fallback here is (254, 254, 254) rather than
                    // pure white.
                    ColorSecondHand = DrawingColor.FromArgb(255, 254, 254, 254);
                }
                BrushSecondHand = new System.Drawing.SolidBrush(ColorSecondHand);

                // Load Color_ClockNumber
                var colorClockNumber = settingsManager.GetColorValue("Color_ClockNumber");
                red = colorClockNumber.Item1;
                green = colorClockNumber.Item2;
                blue = colorClockNumber.Item3;
                alpha = colorClockNumber.Item4;
                if (CheckColorValue(red, green, blue, alpha))
                {
                    ColorClockNumber = DrawingColor.FromArgb(alpha, red, green, blue);
                }
                else
                {
                    ColorClockNumber = DrawingColor.FromArgb(255, 255, 255, 255);
                }
                BrushClockNumber = new System.Drawing.SolidBrush(ColorClockNumber);

                // The centre circle shares the number colour. The slider handler updates both
                // brushes together when the numbers are the selected part.
                BrushClockCircle = new System.Drawing.SolidBrush(ColorClockNumber);

                // Load Color_HourMarker
                var colorHourMarker = settingsManager.GetColorValue("Color_HourMarker");
                red = colorHourMarker.Item1;
                green = colorHourMarker.Item2;
                blue = colorHourMarker.Item3;
                alpha = colorHourMarker.Item4;
                if (CheckColorValue(red, green, blue, alpha))
                {
                    ColorHourMarker = DrawingColor.FromArgb(alpha, red, green, blue);
                }
                else
                {
                    ColorHourMarker = DrawingColor.FromArgb(255, 255, 215, 0); // 使用金色作为默认颜色
                }
                BrushHourMarker = new System.Drawing.SolidBrush(ColorHourMarker);

                // Load Color_MinuteMarker
                var colorMinuteMarker = settingsManager.GetColorValue("Color_MinuteMarker");
                red = colorMinuteMarker.Item1;
                green = colorMinuteMarker.Item2;
                blue = colorMinuteMarker.Item3;
                alpha = colorMinuteMarker.Item4;
                if (CheckColorValue(red, green, blue, alpha))
                {
                    ColorMinuteMarker = DrawingColor.FromArgb(alpha, red, green, blue);
                }
                else
                {
                    ColorMinuteMarker = DrawingColor.FromArgb(255, 255, 255, 255); 
                }
                BrushMinuteMarker = new System.Drawing.SolidBrush(ColorMinuteMarker);
            }
            // Runs on every call, not only the first. A vanished file clears the stored path and
            // the text box, while an existing one restarts streaming without awaiting the result.
            if (strClockBGImageFile != null)
            {
                if (!File.Exists(strClockBGImageFile))
                {
                    strClockBGImageFile = "";
                    settingsManager.SetStringValue("ClockBGImageFile", strClockBGImageFile);
                    ClockBGFileText.Text = strClockBGImageFile;
                }
                else
                {
                    PlayStreamBGFile(strClockBGImageFile, nLCDDisplayWidth, nLCDDisplayHeight);
                    ClockBGFileText.Text = strClockBGImageFile;
                }
            }
        }

        #region Layout defines
        /// <summary>
        /// All five layers get the same size so the overlay, canvas and background stay aligned in
        /// the preview.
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

        // 預覽寬度固定，高度依 LCD 比例計算
        private (int, int) CalcPreviewSize(int lcdW, int lcdH, int fixedPreviewWidth = 480)
        {
            // The preview width is fixed and the height follows the LCD aspect ratio, rounded. For
            // example, 960×480 gives a ratio of 0.5 and a 480×240 preview, while 480×480 stays
            // 480×480.
            double ratio = (double)lcdH / (double)lcdW;
            int previewHeight = (int)Math.Round(fixedPreviewWidth * ratio);
            return (fixedPreviewWidth, previewHeight);
        }

        /// <summary>
        /// Truncates the sizes to int, sizes the preview, then looks the width up in _lcdProfiles.
        /// For example, a 960-wide LCD streams at 960×480 from its profile, while a width with no
        /// entry streams at its own display size.
        /// </summary>
        private void SetLCDSize(double width, double height)
        {
            nLCDDisplayWidth = (int)width;
            nLCDDisplayHeight = (int)height;
            int lcdW = nLCDDisplayWidth;
            int lcdH = nLCDDisplayHeight;
            (int previewW, int previewH) = CalcPreviewSize(lcdW, lcdH, 480);
            ResizeLCDLayers(previewW, previewH);
            if (_lcdProfiles.TryGetValue(lcdW, out LcdSizeProfile profile))
            {
                nLCDStreamWidth = profile.StreamWidth;
                nLCDStreamHeight = profile.StreamHeight;
                return;
            }
            nLCDStreamWidth = lcdW;
            nLCDStreamHeight = lcdH;
        }

        private void LoadOSDIntervalTimeIntoComboBox()
        {
            // The list order must match the index switch in
            // OSDIntervalTimeComboBox_SelectionChanged. SelectedItem = 1 selects the value 1,
            // which is index 0.
            OSDIntervalTimeComboBox.ItemsSource = new List<int> { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 15, 20, 30, 60 };
            OSDIntervalTimeComboBox.SelectedItem = 1;
        }
        #region Replace Profiles
        /// <summary>
        /// Device-pixels-per-DIP factor written by Get_MonitorScale; it stays 1.0 until that runs.
        /// </summary>
        double scale = 1.0;
        /// <summary>
        /// Keyed on LCD width alone, so any panel whose width matches an entry streams at that
        /// entry's size regardless of its height.
        /// </summary>
        private readonly Dictionary<int,LcdSizeProfile> _lcdProfiles = new()
        {
            //NEPTUNE
            { 1480, new LcdSizeProfile { StreamWidth = 800,  StreamHeight = 390 } },

            //POSIDON
            { 960,  new LcdSizeProfile { StreamWidth = 960,  StreamHeight = 480 } },

            //HADES
            { 2240, new LcdSizeProfile { StreamWidth = 896,  StreamHeight = 432 } },

        };
        private class LcdSizeProfile
        {
            public int StreamWidth { get; set; }
            public int StreamHeight { get; set; }
        }
        #endregion
        #endregion
        private bool isMouseActive = true; // 滑鼠是否在動作中
        /// <summary>
        /// Guards the disposal of _clockBackgroundBitmap in StopClock.
        /// </summary>
        private readonly object _clockLock = new object();
        /// <summary>
        /// Replaced on each StartClock; cancelling it makes ClockLoopAsync leave at its next token
        /// check.
        /// </summary>
        private CancellationTokenSource _clockCts;
        private Bitmap _clockBackgroundBitmap;

        /// <summary>
        /// 1 表示時鐘正在繪製 OSD，0 表示空閒。
        /// 用 Interlocked 在多緒環境下做最簡單的「同時只跑一個繪製」防衞。
        /// </summary>
        private int _clockBusyFlag = 0;
        private bool bBusyProcess = false;

        // ---------------------------------------------------------------------
        // 提前算好的時鐘佈局（避免每秒重新計算）
        // ---------------------------------------------------------------------
        private int _numberRadius = 180;
        /// <summary>
        /// These defaults are overwritten by the first EnsureClockLayoutUpdated call.
        /// </summary>
        private int _ticksRadius = 220;
        private int _hourHandRadius = 120;
        private int _minuteHandRadius = 140;
        private int _secondHandRadius = 160;
        private int _circleRadius = 10;
        private float _clockNumberFontSizeReal = 28f;

        /// <summary>
        /// Cache key for EnsureClockLayoutUpdated; the -1 values make the first frame always
        /// compute the layout.
        /// </summary>
        private int _lastStyle = -1;
        private int _lastLcdWidth = -1;
        private int _lastLcdHeight = -1;
        private double _lastScale = -1.0;

        // 這次繪製時鐘實際用的 LCD 寬度
        private int _clockLcdWidthUsed;
        int _videoFrameCount;
        int _osdFrameCount;

        private readonly Stopwatch _videoFpsWatch = new Stopwatch();
        private readonly Stopwatch _osdFpsWatch = new Stopwatch();
        
        // 線程安全的標記
        private readonly object frameLock = new object();
        /// <summary>
        /// Guards nowOSDBitmap, which the clock thread replaces and the frame callbacks clone.
        /// </summary>
        private readonly object osdLock = new object();
        /// <summary>
        /// Toggled by UserControl_IsVisibleChanged. While it is false, UpdateOsdSnapshot skips the
        /// overlay preview, so no UI work is queued for a hidden control.
        /// </summary>
        public bool bNeedUpdateUI = false;
        // OSD 疊加用 (舊)
        bool bStreamVideo = false;
        /// <summary>
        /// Together with bStreamVideo this decides where each clock frame goes. When both are
        /// false, the frame is composited with the background file and sent directly; otherwise it
        /// only becomes the snapshot the frame callbacks overlay.
        /// </summary>
        bool bStreamImage = false;
        /// <summary>
        /// Last frame rendered for the LCD, guarded by frameLock. Each new frame disposes the
        /// previous one before replacing it.
        /// </summary>
        Bitmap latestStreamBitmap = null;
        /// <summary>
        /// Current clock overlay, replaced under osdLock once per rendered frame. Readers must
        /// clone it inside the lock and work on the clone.
        /// </summary>
        Bitmap nowOSDBitmap = null;
        /// <summary>
        /// Only a left press on a TextBlock starts a drag. The press point is kept relative to the
        /// block, and the mouse is captured so moves outside it still reach it.
        /// </summary>
        private void TextOverlay_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            TextBlock draggableTextBlock = sender as TextBlock;
            if (draggableTextBlock != null && e.LeftButton == MouseButtonState.Pressed)
            {
                isDragging = true;
                anchorPoint = e.GetPosition(draggableTextBlock);
                draggableTextBlock.CaptureMouse();
            }
        }
        private System.Diagnostics.Stopwatch _benchFpsWatch = System.Diagnostics.Stopwatch.StartNew();
        int _benchFrameCount = 0;
        private long _frameRefreshCount = 0;
        public static bool BenchmarkDesktopScaleOnly = false;
        #region Messages
        /// <summary>
        /// All work is posted to the dispatcher with BeginInvoke, so the device link may call this
        /// from any thread and the call returns without waiting.
        /// </summary>
        public void Messenger_DataReceived(int returncode, long lQueueSN, string ReceivedMessage)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Brightness and rotation replies are excluded so they do not overwrite the serial
                // of the last processed image command.
                if (returncode != (int)HIDB54E_B550.HID_RETURN_CODE.RETURN_TO_BRIGHTNESS_VALUE && returncode != (int)HIDB54E_B550.HID_RETURN_CODE.RETURN_TO_ROTATION_VALUE)
                {
                    lProcessQueueSN = lQueueSN;
                }
                switch (returncode)
                {
                    // A completed image command runs the matching play record through
                    // ProcessLCDPlayCallback and then returns the brightness/rotation panel to
                    // state 4.
                    case (int)HIDB54E_B550.HID_RETURN_CODE.RETURN_TO_LCD_DATA_IMAGE_POSTER_PROCESS_SUCCESS:
                        ProcessLCDPlayCallback(lProcessQueueSN);
                        SetOpen_Brightness_Rotation(4);
                        break;
                    case (int)HIDB54E_B550.HID_RETURN_CODE.RETURN_TO_LCD_DATA_EXIST_COUNT:
                        SetOpen_Brightness_Rotation(4);
                        break;
                    case (int)HIDB54E_B550.HID_RETURN_CODE.RETURN_TO_BRIGHTNESS_VALUE:
                        TextBright.Text = ReceivedMessage + " %";
                        break;
                    case (int)HIDB54E_B550.HID_RETURN_CODE.RETURN_TO_ROTATION_VALUE:
                        TextRotation.Text = ReceivedMessage + " °";
                        break;
                }
            }));
        }
        #endregion
        /// <summary>
        /// Any non-zero value is true, so a setting of 2 behaves like 1.
        /// </summary>
        public static bool IntToBool(int value)
        {
            // 0 为 false，非 0 为 true
            return value != 0;
        }

        public static void PrintAllScreenScalingFactors()
        {
            foreach (var screen in WinFormsScreen.AllScreens)
            {
                float scalingFactor = GetScreenScalingFactor(screen); // 忽略目標位置參數
                Console.WriteLine($"Screen: {screen.DeviceName}, Scaling Factor: {scalingFactor}");
            }
        }
        /// <summary>
        /// Reads the M11 element of the main window's device transform and stores it in scale; for
        /// example, 1.5 on a 144 DPI display. Without a composition target it falls back to 1.0.
        /// </summary>
        private double Get_MonitorScale()
        {
            // Get the HwndTarget from the visual ancestry.
            var hwndSource = PresentationSource.FromVisual((Visual)Application.Current.MainWindow);
            if (hwndSource != null && hwndSource.CompositionTarget != null)
            {
                // This matrix holds the transformation from device-independent pixels to device pixels.
                var scalingMatrix = hwndSource.CompositionTarget.TransformToDevice;
                return (scale = scalingMatrix.M11);
            }
            return (scale = 1.0);
        }
        // Define necessary DLL imports
        [DllImport("gdi32.dll", EntryPoint = "GetDeviceCaps")]
        private static extern int GetDeviceCaps(IntPtr hdc, int nIndex);


        // Define constants or get actual DPI values
        private const int LOGPIXELSX = 88;
        /// <summary>
        /// These are the Win32 GetDeviceCaps indexes for horizontal and vertical logical DPI.
        /// LOGPIXELSY is also reused as the number radius in EnsureClockLayoutUpdated.
        /// </summary>
        private const int LOGPIXELSY = 90;
        /// <summary>
        /// Divides the desktop DC's vertical DPI by 96; for example, 120 DPI gives 1.25.
        /// </summary>
        public static float GetScreenScalingFactor0()
        {
            // Get the device context (DC) of the screen
            Graphics g = Graphics.FromHwnd(IntPtr.Zero);
            IntPtr hdc = g.GetHdc();
            int dpiY = GetDeviceCaps(hdc, LOGPIXELSY);
            int virtualScreenHeight = WinFormsScreen.PrimaryScreen.Bounds.Height;
            float scalingFactor = dpiY / 96f;
            g.ReleaseHdc(hdc);
            g.Dispose();
            return scalingFactor;
        }
        /// <summary>
        /// Reads horizontal DPI from the desktop DC, so every screen passed in yields the same
        /// factor; for example, 144 DPI gives 1.5.
        /// </summary>
        public static float GetScreenScalingFactor(System.Windows.Forms.Screen screen)
        {
            // 使用 Graphics.FromHwnd(IntPtr.Zero) 來獲取桌面的設備上下文
            using (Graphics graphics = Graphics.FromHwnd(IntPtr.Zero))
            {
                IntPtr hdc = graphics.GetHdc();

                int dpiX = GetDeviceCaps(hdc, LOGPIXELSX);

                graphics.ReleaseHdc(hdc);

                // 返回縮放比例（DPI除以96，這是默認的DPI值）
                return (float)dpiX / 96f;
            }
        }
        #region Clock
        /// <summary>
        /// 啟動時鐘背景任務：
        /// 每秒產生一張時鐘 OSD，
        /// 用同一個 renderer 決定要直接送背景或交給影片合併。
        /// </summary>
        public void StartClock()
        {
            // 避免重複啟動
            StopClock();

            // Resetting the counter means a restart always begins at the full frame rate. The loop
            // runs on a pool thread and its Task is not kept, so only the token can end it.
            lERPCount = 0;
            _clockCts = new CancellationTokenSource();
            var token = _clockCts.Token;

            Task.Run(() => ClockLoopAsync(token));
        }

        /// <summary>
        /// Cancels and then disposes the token source, ignoring any exception from either call; the
        /// loop stops at its next check of the token it was given.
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
                // ignore
            }

            // 強制清 busy flag，避免之後時鐘完全卡住
            Interlocked.Exchange(ref _clockBusyFlag, 0);

            lock (_clockLock)
            {
                _clockBackgroundBitmap?.Dispose();
                _clockBackgroundBitmap = null;
            }
        }
        /// <summary>
        /// Waits in slices of at most 50 ms and returns early once cancellation is seen, so a stop
        /// takes effect within about 50 ms. It never throws on cancel because Task.Delay gets no
        /// token. For example, 1000 ms is 20 slices, and 120 ms is 50 + 50 + 20.
        /// </summary>
        private async Task DelayWithCancelCheck(int milliseconds, CancellationToken token)
        {
            // 分段檢查取消狀態
            int remaining = milliseconds;
            const int checkInterval = 50; // 每 50ms 檢查一次
            
            while (remaining > 0 && !token.IsCancellationRequested)
            {
                var delay = Math.Min(checkInterval, remaining);
                await Task.Delay(delay);
                remaining -= delay;
            }
        }
        /// <summary>
        /// 時鐘繪製迴圈：
        /// 1. 裝置尚未就緒時先等待。
        /// 2. 每 1 秒產生一張時鐘 OSD。
        /// </summary>
        private async Task ClockLoopAsync(CancellationToken token)
        {
            // Each pass either waits and retries, or renders one frame and then waits 1000 ms.
            // Exceptions in a pass are caught, so the loop keeps running until the token is
            // cancelled.
            while (true)
            {
                if (token.IsCancellationRequested)
                    break;

                try
                {
                    // 裝置還沒 ready，就只睡，等下一輪
                    if (_messenger == null || !_messenger.Status())
                    {
                        // With no messenger or a device reporting not ready, nothing is rendered
                        // and the loop polls every 500 ms.
                        await DelayWithCancelCheck(500,token);
                        continue;
                    }
                    // Once lERPCount passes 62, the loop renders only while the current second is
                    // 0 and waits 200 ms between checks. Updates therefore drop to about one per
                    // minute until mouse activity resets the count.
                    if (nERP > 0)
                    {                       
                        if (DateTime.Now.Second != 0 && lERPCount > 62)
                        {
                            isMouseActive = false;
                            await DelayWithCancelCheck(200, token);
                            continue;
                        }
                    }
                    // With two or more commands already queued on the device, the frame is skipped
                    // and retried after 50 ms so queued frames do not pile up.
                    if (_messenger.GetQueueCount() >= 2)
                    {
                        await DelayWithCancelCheck(50, token);
                        continue;
                    }

                    // 避免重入
                    if (Interlocked.Exchange(ref _clockBusyFlag, 1) == 1)
                    {
                        // Interlocked.Exchange sets the flag and returns its old value. A 1 means
                        // another render is still running, so this pass waits 10 ms instead.
                        await DelayWithCancelCheck(10, token);
                        continue;
                    }

                    // This pass owns the rendered bitmap and disposes it in the finally block.
                    // UpdateOsdSnapshot makes its own copy, and the background path gets a
                    // separate clone that it must dispose.
                    Bitmap osdBitmap = null;
                    try
                    {
                        // 只做一遍 renderer：產生 ClockOverlay
                        osdBitmap = RenderClockFrame_ForOSD();
                        UpdateOsdSnapshot(osdBitmap);

                        // 只有「真的需要當背景」時才 Clone
                        bool need_playbackground = !bStreamVideo && !bStreamImage;
                        if (need_playbackground == true)
                        {
                            ProcessOSD_NewFrame_WithOwnership((Bitmap)osdBitmap.Clone());
                        }
                    }
                    finally
                    {
                        // The flag is cleared even when rendering throws; otherwise every later
                        // pass would see 1 and skip.
                        Interlocked.Exchange(ref _clockBusyFlag, 0);
                        osdBitmap?.Dispose();
                    }
                }
                catch (Exception ex)
                {
                }

                // 每秒一次
                await DelayWithCancelCheck(1000, token);
            }
        }
        /// <summary>
        /// Recomputes the layout only when style, display size or scale change. The second block of
        /// assignments overwrites the first, so the second sets the values used. Font size is
        /// nClockNumberFontSize / 2 / 96 × 84 / scale; for example, 24 at scale 1.0 gives 10.5 and
        /// at 1.5 gives 7.0.
        /// </summary>
        private void EnsureClockLayoutUpdated()
        {
            // 樣式 / 解析度 / 比例有任一改變就重新計算一次
            if (_Style == _lastStyle &&
                nLCDDisplayWidth == _lastLcdWidth &&
                nLCDDisplayHeight == _lastLcdHeight &&
                Math.Abs(scale - _lastScale) < 0.0001)
            {
                return;
            }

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

            // 設定數字字體
            _clockNumberFontSizeReal = (float)(nClockNumberFontSize / 96.0 * 84.0 / scale);

            // LOGPIXELSY is 90, so _numberRadius becomes 90 here.
            _numberRadius = LOGPIXELSY;
            _ticksRadius = 115;
            _hourHandRadius = 65;//120;
            _minuteHandRadius = 75;//140;
            _secondHandRadius = 85;//160;
            _circleRadius = 10;
            _clockNumberFontSizeReal = (float)(nClockNumberFontSize / 2.0 / 96.0 * 84.0 / scale);
            _clockLcdWidthUsed = nLCDDisplayWidth;
        }
        /// <summary>
        /// Returns a new transparent premultiplied-ARGB bitmap at display size, which the caller
        /// owns. Numbers, ticks, hands and the centre circle are drawn in that order, so later
        /// layers paint over earlier ones.
        /// </summary>
        private Bitmap RenderClockFrame_ForOSD()
        {
            EnsureClockLayoutUpdated();

            var result = new Bitmap(nLCDDisplayWidth, nLCDDisplayHeight, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            using (var g = Graphics.FromImage(result))
            {
                g.Clear(System.Drawing.Color.Transparent);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

                var now = DateTime.Now;

                // The float font size is truncated to int here, so 10.5 is passed as 10.
                GarraDor.GACommonClockRenderer.DrawNumbers(g, _numberRadius,BrushClockNumber, (int)_clockNumberFontSizeReal, _clockLcdWidthUsed, nLCDDisplayHeight, IntToBool(nUseRoman));
                GarraDor.GACommonClockRenderer.DrawClockTicks(g, _ticksRadius, BrushHourMarker, BrushMinuteMarker, _clockLcdWidthUsed, nLCDDisplayHeight);
                // With nEnableERP set, the hands get n_ERP = 1 once lERPCount has reached 61
                // before this check, which is the 62nd counted frame. The count then keeps rising
                // until the mouse resets it.
                int n_ERP = 0;
                if (nEnableERP > 0)
                {
                    if (lERPCount > 60)
                    {
                        n_ERP = 1;
                    }
                    lERPCount++;
                }
                GarraDor.GACommonClockRenderer.DrawClockHands(g, 
                    now, 
                    _hourHandRadius, BrushHourHand, 
                    _minuteHandRadius, BrushMinuteHand, 
                    _secondHandRadius, BrushSecondHand, 
                    _clockLcdWidthUsed, nLCDDisplayHeight, nBaseExtension, n_ERP);

                GarraDor.GACommonClockRenderer.DrawCenterCircle(g, _circleRadius, BrushClockCircle, _clockLcdWidthUsed, nLCDDisplayHeight);
            }

            return result;
        }

        /// <summary>
        /// Does not take ownership of its argument. It stores one clone as the shared snapshot and,
        /// when the preview is visible, hands a second clone to the UI thread, so the caller still
        /// disposes the bitmap it passed.
        /// </summary>
        private void UpdateOsdSnapshot(Bitmap newOsdFrame)
        {
            if (newOsdFrame == null) return;

            // 1) 其他執行緒也會讀取，這裡必須再 clone 一份
            lock (osdLock)
            {
                var old = nowOSDBitmap;
                nowOSDBitmap = (Bitmap)newOsdFrame.Clone();
                // The old snapshot is disposed inside the lock so no reader can clone it after
                // disposal.
                old?.Dispose();
            }

            // 2) UI 顯示
            if (bNeedUpdateUI)
            {
                // UI 執行緒另外使用，所以需要額外一份
                var uiBitmap = (Bitmap)newOsdFrame.Clone();
                // Invoke blocks the clock thread until the UI thread has converted and disposed
                // the preview copy, so rendering keeps pace with the UI while the control is
                // visible.
                this.Dispatcher.Invoke(() =>
                {
                    overlayImage.Source = GarraDor.GACommonMedia.ToBitmapImage(uiBitmap);
                    uiBitmap.Dispose();
                });
            }
        }
        /// <summary>
        /// 接收 OSD / Clock 的整張 frame。
        /// 如果現在不是影片也不是圖片，就直接當成背景送出去。
        /// </summary>
        private void ProcessOSD_NewFrame_WithOwnership(Bitmap bitmap)
        {
            // Takes ownership of bitmap and either hands it to the background compositor or
            // disposes it in the finally block.
            if (bitmap == null) return;

            try
            {
                // The stream flags are read again because a stream may have started since
                // ClockLoopAsync checked them; in that case the frame only refreshes the snapshot.
                bool isBg = !bStreamVideo && !bStreamImage;

                if (!isBg)
                {
                    // 影片 / 圖片播放中：只更新 OSD 快照，由 Video 再疊一次
                    UpdateOsdSnapshot(bitmap);
                }
                else
                {
                    // 這裡「接手」bitmap，負責釋放
                    UpdateOSD_And_BackgroundImageFile_WithOwnership(bitmap, strClockBGImageFile, nLCDDisplayWidth, nLCDDisplayHeight);
                    // Cleared after the hand-off so the finally block does not dispose a bitmap
                    // the compositor now owns.
                    bitmap = null;
                }

                // FPS 監控可以留著
                if (!bStreamVideo && !bStreamImage)
                {
                    // Counts frames sent while no stream is active, and restarts the stopwatch
                    // whenever at least 1000 ms have passed.
                    if (!_osdFpsWatch.IsRunning) _osdFpsWatch.Start();
                    _osdFrameCount++;
                    if (_osdFpsWatch.ElapsedMilliseconds >= 1000)
                    {
                        double fps = _osdFrameCount * 1000.0 / _osdFpsWatch.ElapsedMilliseconds;
                        _osdFpsWatch.Restart();
                    }
                }
            }
            finally
            {
                // 如果在上面已經交給 UpdateOSD_And_BackgroundImageFile_WithOwnership 處理掉了，
                // 這裡只處理「尚未交給別人管理」的情況。
                bitmap?.Dispose();
            }
        }
        /// <summary>
        /// 背景是圖片檔時：
        /// 背景 + OSD 疊出來後丟給 LCD。
        /// (ownership = true 版本)：呼叫時必須「放棄」osdBitmap 的所有權。
        /// </summary>
        private void UpdateOSD_And_BackgroundImageFile_WithOwnership(Bitmap osdBitmap, string filePath, int newWidth, int newHeight)
        {
            // Takes ownership of osdBitmap and always disposes it. The combined frame is passed on
            // to VideoCallbackOSD_NewFrame_WithOwnership, which then becomes responsible for it.
            if (osdBitmap == null) return;

            Bitmap combinedBitmap = null;
            Bitmap bgBitmap = null;

            try
            {
                byte[] finalImageData = null;
                // filePath ?? "" keeps GetExtension from seeing null. An empty or unsupported path
                // leaves finalImageData null, and the clock is then sent without a background.
                var ext = Path.GetExtension(filePath ?? "").ToLower();

                if (!string.IsNullOrEmpty(filePath))
                {
                    if (ext == ".jpg" || ext == ".jpeg" || ext == ".png" || ext == ".bmp")
                    {
                        // The background file is read and resized from disk on every clock frame,
                        // which is about once per second while no stream runs.
                        finalImageData = GarraDor.GACommonMedia.ResizeAndCropImage(filePath, newWidth, newHeight, false);
                    }
                }

                if (finalImageData != null)
                {
                    using var ms = new MemoryStream(finalImageData);
                    bgBitmap = new Bitmap(ms);
                    // The clock layer is blended at 85% opacity, so a fully opaque hand pixel
                    // covers the background at alpha 0.85.
                    combinedBitmap = CombineOSDOnBackground(bgBitmap, osdBitmap, 0.85f);
                }
                else
                {
                    // 沒有 bg file 就直接拿 osd 當結果
                    combinedBitmap = (Bitmap)osdBitmap.Clone();
                }

                // 丟出去送給 LCD
                VideoCallbackOSD_NewFrame_WithOwnership(combinedBitmap);
                // Nulling the local stops the finally block from disposing the frame that the
                // sender now owns.
                combinedBitmap = null; // ownership 移交，後面不用 Dispose
            }
            finally
            {
                // 把 osdBitmap 視為用完即丟
                osdBitmap.Dispose();

                bgBitmap?.Dispose();
                combinedBitmap?.Dispose();
            }
        }

        /// <summary>
        /// Draws the background first, then stretches the OSD over the whole background rectangle
        /// through a colour matrix whose Matrix33 scales alpha by opacity. The result has the
        /// background's size and belongs to the caller.
        /// </summary>
        private Bitmap CombineOSDOnBackground(Bitmap bgBitmap, Bitmap osdBitmap, float opacity)
        {
            var result = new Bitmap(bgBitmap.Width, bgBitmap.Height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            using (var g = Graphics.FromImage(result))
            {
                // 先把背景畫上去
                g.DrawImage(bgBitmap, 0, 0, bgBitmap.Width, bgBitmap.Height);

                var colorMatrix = new ColorMatrix { Matrix33 = opacity };
                var ia = new ImageAttributes();
                ia.SetColorMatrix(colorMatrix, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);

                var rect = new DrawingRectangle(0, 0, bgBitmap.Width, bgBitmap.Height);
                g.DrawImage(
                    osdBitmap,
                    rect,
                    0, 0, osdBitmap.Width, osdBitmap.Height,
                    GraphicsUnit.Pixel,
                    ia);
            }
            return result;
        }
        /// <summary>
        /// 背景 + OSD 的合成圖送給 LCD。
        /// 這版「接收 bitmap 所有權」，只 Dispose bitmap，不再去動來源 bitmap。
        /// </summary>
        private void VideoCallbackOSD_NewFrame_WithOwnership(Bitmap bitmap)
        {
            // Takes ownership of bitmap. The frame is rendered to display size under frameLock
            // into latestStreamBitmap, a clone is sent outside the lock, and both the input and
            // the clone are disposed in finally.
            if (bitmap == null)
                return;

            // 明確表示：使用這張 bitmap，並負責釋放它
            Bitmap canvas = bitmap;
            Bitmap outBitmap = null;

            bitmap = null; // ownership 移交，後面不要再 Dispose(bitmap)

            try
            {
                lock (frameLock)
                {
                    latestStreamBitmap?.Dispose();

                    latestStreamBitmap =
                        RenderFrameForLcd(canvas, nLCDDisplayWidth, nLCDDisplayHeight, _videoScaleMode);

                    // The clone is taken inside the lock because another frame may replace and
                    // dispose latestStreamBitmap as soon as the lock is released.
                    outBitmap = (Bitmap)latestStreamBitmap.Clone();
                }

                if (_messenger != null && _messenger.Status())
                {
                    // A frame is dropped whenever the device queue is not empty; the clock
                    // produces another one a second later.
                    if (_messenger.GetQueueCount() < 1)
                    {
                        byte[] bg = GarraDor.GACommonMedia.ConvertBitmapToJpgBuffer(outBitmap, nLCDJpegQuality);
                        try
                        {
                            // Send failures are swallowed so that one bad frame does not stop the
                            // clock loop.
                            lCurrentQueueSN = _messenger.SendRealTimeDataBitmapBuf(outBitmap);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Exception in VideoCallbackOSD_NewFrame: " + e.Message);
            }
            finally
            {
                canvas?.Dispose();
                outBitmap?.Dispose();
            }
        }

        // AForge callback（內部會 Clone 一次，再轉交所有權處理）
        private void VideoCallbackVideo_NewFrame(object sender, NewFrameEventArgs eventArgs)
        {
            // 先 Clone 一份給「可以完全由呼叫者控制生命週期」的版本用
            Bitmap cloned = (Bitmap)eventArgs.Frame.Clone();
            // A clone is passed on so the ownership version can dispose its copy without touching
            // the frame the source handed to this event.
            VideoCallbackVideo_NewFrame_Ownership(sender, cloned);
        }

        /// <summary>
        /// 背景是Video/Image的框架：
        /// 影格縮放、疊上 OSD 後送出。
        /// (ownership = true)：呼叫端不需要再管 bitmap 的生命週期。
        /// </summary>
        private void VideoCallbackVideo_NewFrame_Ownership(object sender, Bitmap bitmap)
        {
            // Takes ownership of bitmap. The frame is scaled under frameLock and the snapshot
            // cloned under osdLock. The overlay is merged onto the copy in place, which is sent
            // only while a stream flag is set and the device queue is empty.
            Bitmap buff = null;
            Bitmap buffOSD = null;

            try
            {
                lock (frameLock)
                {
                    latestStreamBitmap?.Dispose();
                    latestStreamBitmap =
                        RenderFrameForLcd(bitmap, nLCDDisplayWidth, nLCDDisplayHeight,_videoScaleMode);

                    buff = (Bitmap)latestStreamBitmap.Clone();
                }

                // Cloning inside the lock lets the clock thread replace the snapshot while the
                // merge below works on the copy.
                lock (osdLock)
                {
                    if (nowOSDBitmap != null)
                    {
                        buffOSD = (Bitmap)nowOSDBitmap.Clone();
                    }
                }

                if (buffOSD != null)
                {
                    // The overlay is drawn onto buff, the copy, so latestStreamBitmap keeps the
                    // scaled frame without the clock.
                    MergeVideoAndOsdInPlace(buff, buffOSD);
                }

                if (_messenger != null && _messenger.Status())
                {
                    // Frames arriving after StopAllStreamAsync cleared both flags are scaled but
                    // not sent.
                    if (bStreamVideo || bStreamImage)
                    {
                        if (_messenger.GetQueueCount() < 1)
                        {
                            byte[] bg = GarraDor.GACommonMedia.ConvertBitmapToJpgBuffer(buff, nLCDJpegQuality);
                            try
                            {
                                lCurrentQueueSN = _messenger.SendRealTimeDataBitmapBuf(buff);
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Exception in VideoCallbackVideo_NewFrame: " + e.Message);
            }
            finally
            {
                // All three are disposed even when an exception was caught, since this method owns
                // the input and both copies.
                bitmap?.Dispose();
                buff?.Dispose();
                buffOSD?.Dispose();
            }
        }

        /// <summary>
        /// The preview overlay is updated only while the control is visible; a change to false
        /// stops UpdateOsdSnapshot from posting UI work.
        /// </summary>
        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: AlbumStreamTheme: VisibleChanged {false} -> {true}", e.OldValue, e.NewValue);
            // 檢查控制項的新可見性是否為 true
            bool oldVisible = (bool)e.OldValue;
            bool newVisible = (bool)e.NewValue;

            if (oldVisible == false && newVisible == true)
            {
                bNeedUpdateUI = true;
            }
            else if (oldVisible == true && newVisible == false)
            {
                bNeedUpdateUI = false;
            }
        }
        /// <summary>
        /// Returns a new ARGB bitmap of the video's size, owned by the caller. The video is drawn
        /// with SourceCopy, then the OSD is stretched over it with SourceOver so its transparent
        /// pixels leave the video visible.
        /// </summary>
        private Bitmap MergeVideoAndOsd(Bitmap video, Bitmap osd)
        {
            var result = new Bitmap(video.Width, video.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);

            using (var g = DrawingGraphics.FromImage(result))
            {
                // 启用高质量渲染    
                g.CompositingQuality = CompositingQuality.HighQuality;
                g.SmoothingMode = SmoothingMode.HighQuality;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.CompositingMode = CompositingMode.SourceCopy;  // ★ 底圖畫上去後做替換就好

                // 1. 先畫 video
                g.DrawImage(video, 0, 0, video.Width, video.Height);

                // 2. 再把 OSD 畫上（用 SourceOver）
                if (osd != null)
                {
                    g.CompositingMode = CompositingMode.SourceOver;
                    g.DrawImage(osd, 0, 0, video.Width, video.Height);
                }
            }

            return result;
        }

        // 直接把 OSD 疊到 video 上
        private void MergeVideoAndOsdInPlace(Bitmap video, Bitmap osd)
        {
            // Draws the OSD straight onto the video bitmap with SourceOver, stretched to the
            // video's size, so no extra bitmap is allocated; a null on either side leaves the
            // video unchanged. Speed-oriented quality settings are used because this runs for
            // every frame.
            if (video == null || osd == null) return;

            using (var g = DrawingGraphics.FromImage(video))
            {
                g.CompositingMode = CompositingMode.SourceOver;

                // 即時流使用的 CompositingQuality / SmoothingMode
                g.CompositingQuality = CompositingQuality.HighSpeed;
                g.SmoothingMode = SmoothingMode.HighSpeed;

                g.InterpolationMode = InterpolationMode.HighQualityBilinear;
                // 直接把 OSD 疊到 video 原來那張底上
                g.DrawImage(osd, 0, 0, video.Width, video.Height);
            }
        }

        #endregion
        #region Modified
        /// <summary>
        /// When no background image is produced, combinedBitmap is osdBitmap itself, so the
        /// caller's bitmap ends up disposed. With a background, only the combined bitmap is
        /// disposed here and osdBitmap remains the caller's.
        /// </summary>
        private async Task UpdateOSD_And_BackgroundImageFile(Bitmap osdBitmap, string filePath, int newWidth, int newHeight)
        {
            if (osdBitmap != null) {
                Bitmap combinedBitmap = null;
                // 根據檔案類型去 process，加背景、轉換大小等等
                byte[] finalImageData = null;
                var ext = Path.GetExtension(filePath).ToLower();
                if (ext == ".jpg" || ext == ".jpeg" || ext == ".png" || ext == ".bmp")
                {
                    finalImageData = GarraDor.GACommonMedia.ResizeAndCropImage(filePath, newWidth, newHeight, false);
                }
                if (finalImageData != null)
                {
                    using (var ms = new MemoryStream(finalImageData))
                    using (Bitmap bgBitmap = new Bitmap(ms))
                    {
                        combinedBitmap = CombineOSDOnBackground(bgBitmap, osdBitmap, 0.85f); 
                    }
                }
                else
                {
                    combinedBitmap = osdBitmap;
                }
                // 把組合好的 Bitmap 送出
                VideoCallbackOSD_NewFrame(combinedBitmap);
                combinedBitmap.Dispose();
            }
        }
        /// <summary>
        /// The using block disposes the bitmap passed in, so callers must not use it afterwards.
        /// Scaling, JPEG encoding and sending all happen while frameLock is held.
        /// </summary>
        private void VideoCallbackOSD_NewFrame(Bitmap bitmap)
        {
            try
            {
                lock (frameLock)
                {
                    latestStreamBitmap?.Dispose();
                    using (Bitmap canvas = bitmap)
                    {
                        latestStreamBitmap = RenderFrameForLcd(canvas, nLCDDisplayWidth, nLCDDisplayHeight, _videoScaleMode);
                        if (_messenger!=null && _messenger.Status() == true && _messenger.GetQueueCount() < 1)
                        {
                            byte[] bg = GarraDor.GACommonMedia.ConvertBitmapToJpgBuffer(latestStreamBitmap, nLCDJpegQuality);
                            try
                            {
                                // Size in KiB, rounded up; for example, 5,000 bytes gives 5.
                                double ORGISelected_Kbps = Math.Ceiling((double)bg.Length / (double)1024);
                                lCurrentQueueSN = _messenger.SendRealTimeDataBitmapBuf(latestStreamBitmap);
                            }
                            catch (Exception ex)
                            {
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Exception in VideoCallbackVideo_NewFrame: " + e.Message);
            }
        }
        /// <summary>
        /// StartSingle receives this method group, and the delegate type it expects decides between
        /// this overload and the NewFrameEventArgs one. The incoming bitmap is only cloned here,
        /// never disposed.
        /// </summary>
        private void VideoCallbackVideo_NewFrame(object? sender, Bitmap bitmap)
        {
            Stopwatch sw = Stopwatch.StartNew();

            try
            {
                lock (frameLock)
                {
                    latestStreamBitmap?.Dispose();
                    using (Bitmap uiBitmap = (Bitmap)bitmap.Clone())
                    {
                        Stopwatch stepTimer = Stopwatch.StartNew();
                        // Renders at the stream size rather than the display size, using the
                        // shared desktop canvas, which is only touched while frameLock is held.
                        Bitmap renderedForLcd = RenderFrameForLcdDesktop(uiBitmap, nLCDStreamWidth, nLCDStreamHeight, _videoScaleMode);
                        stepTimer.Stop();
                        long frameResizedTime = stepTimer.ElapsedMilliseconds;

                        Bitmap buffOSD = null;
                        stepTimer.Restart();
                        lock (osdLock)
                        {
                            if (nowOSDBitmap != null)
                            {
                                buffOSD = (Bitmap)nowOSDBitmap.Clone();
                            }
                        }
                        stepTimer.Stop();
                        long cloneNowOSDBitmapTime = stepTimer.ElapsedMilliseconds;

                        if (buffOSD != null)
                        {
                            stepTimer.Restart();
                            MergeVideoAndOsdInPlace(renderedForLcd, buffOSD);
                            stepTimer.Stop();
                            long mergeVideoAndOsdTime = stepTimer.ElapsedMilliseconds;
                            buffOSD.Dispose();
                        }

                        // The merged frame becomes latestStreamBitmap and is disposed when the
                        // next frame arrives at the top of this block.
                        latestStreamBitmap = renderedForLcd;

                        if (_messenger != null && _messenger.Status() == true)
                        {
                            if (bStreamVideo == true || bStreamImage == true)
                            {
                                stepTimer.Restart();
                                // With a non-empty device queue, the frame is kept as
                                // latestStreamBitmap but not sent.
                                if (_messenger.GetQueueCount() < 1 )
                                {
                                    byte[] bg = GarraDor.GACommonMedia.ConvertBitmapToJpgBuffer(renderedForLcd, nLCDJpegQuality);
                                    long convertImageBufferTime = stepTimer.ElapsedMilliseconds;
                                    stepTimer.Restart();
                                    try
                                    {
                                        lCurrentQueueSN = _messenger.SendRealTimeDataBitmapBuf(renderedForLcd);
                                    }
                                    catch (Exception ex)
                                    {
                                    }
                                    bool bNeedConvertResult = bNeedUpdateUI;
                                    stepTimer.Stop();
                                    long convertUIBitmapTime = stepTimer.ElapsedMilliseconds;

                                    // Returns right after a send attempt; the finally block still
                                    // stops the stopwatch.
                                    return;
                                }
                                stepTimer.Stop();
                            }
                        }
                    }
                }
            }
            finally
            {
                sw.Stop();
            }
        }

        /// <summary>
        /// Reused canvas for RenderFrameForLcdDesktop, rebuilt only when the target size changes,
        /// so the clone it returns is the only per-frame allocation.
        /// </summary>
        private Bitmap _desktopCanvas;
        private Graphics _desktopGraphics;
        private int _desktopCanvasW = 0;
        private int _desktopCanvasH = 0;
        private Graphics _desktopG;
        /// <summary>
        /// Recreates the canvas and its Graphics only when the canvas is missing or sized
        /// differently. SourceCopy and the speed-oriented settings then apply to every frame drawn
        /// on it.
        /// </summary>
        private void EnsureDesktopCanvas(int targetW, int targetH)
        {
            if (_desktopCanvas == null ||
                _desktopCanvas.Width != targetW ||
                _desktopCanvas.Height != targetH)
            {
                _desktopG?.Dispose();
                _desktopCanvas?.Dispose();

                _desktopCanvas = new Bitmap(targetW, targetH);
                _desktopG = Graphics.FromImage(_desktopCanvas);

                _desktopG.CompositingMode = CompositingMode.SourceCopy;
                _desktopG.CompositingQuality = CompositingQuality.HighSpeed;
                _desktopG.SmoothingMode = SmoothingMode.None;
                _desktopG.InterpolationMode = InterpolationMode.Bilinear;
                _desktopG.PixelOffsetMode = PixelOffsetMode.HighSpeed;
            }
        }


        /// <summary>
        /// Draws into the shared canvas and returns a clone owned by the caller, since the next
        /// frame overwrites the canvas. Areas outside the drawn image stay black from the Clear.
        /// </summary>
        private Bitmap RenderFrameForLcdDesktop(Bitmap originalBitmap, int targetW, int targetH, VideoScaleMode mode)
        {
            int w = originalBitmap.Width;
            int h = originalBitmap.Height;

            EnsureDesktopCanvas(targetW, targetH);

            _desktopG.Clear(DrawingColor.Black);

            switch (mode)
            {
                case VideoScaleMode.FillCrop:
                    {
                        // GetCenteredMaxRatioArea gives left, top, right and bottom edges, which
                        // become the width and height of the source rectangle. That rectangle is
                        // then stretched over the whole target.
                        var (cropX, cropY, cropRight, cropBottom) =
                            GarraDor.GACommonMedia.GetCenteredMaxRatioArea(w, h, targetW, targetH);

                        int cropWidth = cropRight - cropX;
                        int cropHeight = cropBottom - cropY;

                        DrawingRectangle src = new DrawingRectangle(cropX, cropY, cropWidth, cropHeight);
                        DrawingRectangle dst = new DrawingRectangle(0, 0, targetW, targetH);

                        _desktopG.DrawImage(originalBitmap, dst, src, GraphicsUnit.Pixel);
                    }
                    break;

                case VideoScaleMode.FitNoUpscale:
                    {
                        int drawW, drawH;
                        // Images that already fit are drawn at their own size and centred; for
                        // example, 320×240 in 480×480 lands at offset (80, 120).
                        if (w <= targetW && h <= targetH)
                        {
                            drawW = w;
                            drawH = h;
                        }
                        else
                        {
                            float srcRatio = (float)w / h;
                            float dstRatio = (float)targetW / targetH;
                            if (srcRatio > dstRatio)
                            {
                                drawW = targetW;
                                drawH = (int)(targetW / srcRatio);
                            }
                            else
                            {
                                drawH = targetH;
                                drawW = (int)(targetH * srcRatio);
                            }
                        }

                        int offsetX = (targetW - drawW) / 2;
                        int offsetY = (targetH - drawH) / 2;
                        _desktopG.DrawImage(originalBitmap, offsetX, offsetY, drawW, drawH);
                    }
                    break;

                case VideoScaleMode.Fit:
                default:
                    {
                        // Fills the limiting side and scales the other; for example, 800×400 into
                        // 480×480 has ratio 2.0 > 1.0, so it draws 480×240 at offset (0, 120).
                        float srcRatio = (float)w / h;
                        float dstRatio = (float)targetW / targetH;
                        int drawW, drawH;

                        if (srcRatio > dstRatio)
                        {
                            drawW = targetW;
                            drawH = (int)(targetW / srcRatio);
                        }
                        else
                        {
                            drawH = targetH;
                            drawW = (int)(targetH * srcRatio);
                        }

                        int offsetX = (targetW - drawW) / 2;
                        int offsetY = (targetH - drawH) / 2;
                        _desktopG.DrawImage(originalBitmap, offsetX, offsetY, drawW, drawH);
                    }
                    break;
            }

            // Clone 一份拿出去，繼續用於 ConvertBitmapToJpgBuffer / VideoCallbackVideo_NewFrame
            return (Bitmap)_desktopCanvas.Clone();
        }


        /// <summary>
        /// 把原圖依照 targetW/targetH 與 scaleMode 處理， 
        /// - 先算出一個等比的顯示區域 (dstW, dstH)。
        /// - 並置中放在一張 targetW × targetH 的畫布上， 
        /// 顯示區域外面保持黑色。
        /// </summary>
        private Bitmap RenderFrameForLcd(Bitmap originalBitmap, int targetW, int targetH, VideoScaleMode mode)
        {
            // Always returns a newly allocated targetW×targetH bitmap that the caller owns and
            // must dispose; the source bitmap is left untouched.
            int w = originalBitmap.Width;
            int h = originalBitmap.Height;

            switch (mode)
            {
                case VideoScaleMode.FillCrop:
                    {
                        // 取得中央最大比例裁切區域
                        var (cropX, cropY, cropRight, cropBottom) = GarraDor.GACommonMedia.GetCenteredMaxRatioArea(w, h, targetW, targetH);
                        int cropWidth = cropRight - cropX;
                        int cropHeight = cropBottom - cropY;
                        // The crop is cloned first and then stretched over the full target, so
                        // this mode leaves no black bars. The crop rectangle must lie inside the
                        // source.
                        using (Bitmap cropped = originalBitmap.Clone(new DrawingRectangle(cropX, cropY, cropWidth, cropHeight), originalBitmap.PixelFormat))
                        {
                            Bitmap resized = new Bitmap(targetW, targetH);
                            using (Graphics g = Graphics.FromImage(resized))
                            {
                                g.Clear(DrawingColor.Black);
                                g.CompositingQuality = CompositingQuality.HighQuality;
                                g.SmoothingMode = SmoothingMode.HighQuality;
                                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                                g.DrawImage(cropped, 0, 0, targetW, targetH);
                            }
                            return resized;
                        }
                    }

                case VideoScaleMode.FitNoUpscale:
                    Bitmap canvasNoUpscale = new Bitmap(targetW, targetH);
                    using (Graphics g = Graphics.FromImage(canvasNoUpscale))
                    {
                        g.Clear(DrawingColor.Black);

                        g.CompositingQuality = CompositingQuality.HighQuality;
                        g.SmoothingMode = SmoothingMode.HighQuality;
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;

                        int drawW, drawH;

                        // 已經小於 LCD 尺寸，則置中原始比例顯示
                        if (w <= targetW && h <= targetH)
                        {
                            drawW = w;
                            drawH = h;
                        }
                        else
                        {
                            // 超過 LCD 尺寸，則縮小
                            float srcRatio = (float)w / (float)h;
                            float canvasRatio = (float)targetW / (float)targetH;

                            // Larger sources shrink the same way as Fit; for example, 960×480 into
                            // 480×480 becomes 480×240 at offset (0, 120).
                            if (srcRatio > canvasRatio)
                            {
                                drawW = targetW;
                                drawH = (int)(targetW / srcRatio);
                            }
                            else
                            {
                                drawH = targetH;
                                drawW = (int)(targetH * srcRatio);
                            }
                        }

                        int offsetX = (targetW - drawW) / 2;
                        int offsetY = (targetH - drawH) / 2;

                        g.DrawImage(originalBitmap, offsetX, offsetY, drawW, drawH);
                    }
                    return canvasNoUpscale;
                case VideoScaleMode.Fit:
                default:
                    Bitmap canvasFit = new Bitmap(targetW, targetH);
                    using (Graphics g = Graphics.FromImage(canvasFit))
                    {
                        g.Clear(DrawingColor.Black);

                        g.CompositingQuality = CompositingQuality.HighQuality;
                        g.SmoothingMode = SmoothingMode.HighQuality;
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;

                        float srcRatio = (float)w / (float)h;
                        float canvasRatio = (float)targetW / (float)targetH;

                        int drawW, drawH;

                        if (srcRatio > canvasRatio)
                        {
                            // 原本比較寬，先吃滿 LCD 寬度，高度照比例縮小
                            drawW = targetW;
                            drawH = (int)(targetW / srcRatio);
                        }
                        else
                        {
                            // 原本比較高（或接近正方形），先吃滿 LCD 高度，寬度照比例縮小
                            drawH = targetH;
                            drawW = (int)(targetH * srcRatio);
                        }

                        int offsetX = (targetW - drawW) / 2;
                        int offsetY = (targetH - drawH) / 2;

                        g.DrawImage(originalBitmap, offsetX, offsetY, drawW, drawH);
                    }
                    return canvasFit;
            }

        }


        // 包一個停止所有流的方法
        private async Task StopAllStreamAsync()
        {
            // The flags are cleared first so frames still arriving from the file sources are no
            // longer sent. After the 500 ms wait, the continuation sets image sources, so this
            // must be started from the UI thread.
            bStreamVideo = false;
            bStreamImage = false;
            backgroundMediaViewer.Source = new Uri(String.Format("pack://application:,,,/Img/LCDDisplay/OSD_Clear{0}.png", nProcessWidth));
            backgroundMediaViewer.Stop();
            if (videoFileCam != null && videoFileCam.IsRunning())
            {
                videoFileCam.Stop();
            }
            if (imageFileCam != null && imageFileCam.IsRunning())
            {
                // 新增停止圖片流
                imageFileCam.Stop();
            }

            await Task.Delay(500);
            this.backgroundImage.Source = new BitmapImage(new Uri(String.Format("pack://application:,,,/Img/LCDDisplay/BG_Black{0}.png",nProcessWidth)));
            this.overlayImage.Source = new BitmapImage(new Uri(String.Format("pack://application:,,,/Img/LCDDisplay/BG_Black{0}.png", nProcessWidth)));
        }

        /// <summary>
        /// Returns true once an image or .mp4 stream has been started. It returns false for a
        /// missing file, any other extension, or an exception, and the extension test ignores case.
        /// </summary>
        private async Task<bool> PlayStreamBGFile(string filePath, int newWidth, int newHeight)
        {
            if (!File.Exists(filePath))
            {
                return false;
            }
            try
            {
                string ext = Path.GetExtension(filePath).ToLowerInvariant();
                if (ext == ".jpg" || ext == ".jpeg" || ext == ".png" || ext == ".bmp")
                {
                    await PlayStreamImageFile(filePath, newWidth, newHeight);
                    return true;
                }
                else if (ext == ".mp4")
                {
                    await PlayStreamVideoFile(filePath, newWidth, newHeight);
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                return false;
            }
        }


        bool bDeviceConnected = false;
        /// <summary>
        /// Acts only while the device is connected. The extension decides what happens: .osd is
        /// sent as an overlay, .zip sends the built-in Update.jpg as background and then the file
        /// as firmware, and anything else is streamed as the clock background and saved.
        /// </summary>
        private void ChangeBackground_Click(object sender, RoutedEventArgs e)
        {
            if (_messenger != null && _messenger.Status() == true)
            {
                this.Dispatcher.Invoke(async () =>
                {
                    var dlg = new Microsoft.Win32.OpenFileDialog
                    {
                        Filter = "Media files (*.png;*.jpeg;*.jpg;*.bmp;*.mp4)|*.png;*.jpeg;*.jpg;*.bmp;*.gif;*.osd;*.mp4;*.zip|All files (*.*)|*.*",
                        FileName = ""
                    };
                    // The dialog opens in the last folder used, stored as ClockBGFolder, or in c:\
                    // when none is stored.
                    var strLastDialogPath = settingsManager.GetStringValue("ClockBGFolder");

                    if (string.IsNullOrEmpty(strLastDialogPath))
                    {
                        strLastDialogPath = $@"c:\";
                    }
                    dlg.InitialDirectory = strLastDialogPath;
                    dlg.Title = "Open background file(image/video)";

                    bool? result = dlg.ShowDialog();

                    if (result == true)
                    {
                        string fileExtension = Path.GetExtension(dlg.FileName).ToLower();
                        Uri generatedUri = new Uri(dlg.FileName);

                        strClockBGImageFile = dlg.FileName;
                        strLastDialogPath = Path.GetDirectoryName(dlg.FileName);
                        settingsManager.SetStringValue("ClockBGFolder", strLastDialogPath);
                        if (fileExtension == ".osd")
                        {
                            PlayOSDFile(strClockBGImageFile, nLCDDisplayWidth, nLCDDisplayHeight);
                        }
                        else if (fileExtension == ".zip")
                        {
                            this.PlayBGResource("pack://application:,,,/Update.jpg", nLCDDisplayWidth, nLCDDisplayHeight);
                            UpdateFirmwareFile(strClockBGImageFile);
                        }
                        else if (fileExtension == ".mp4")
                        {
                            if (!File.Exists(strClockBGImageFile))
                            {
                                strClockBGImageFile = "";
                                settingsManager.SetStringValue("ClockBGImageFile", strClockBGImageFile);
                            }
                            else
                            {
                                await PlayStreamBGFile(strClockBGImageFile, nLCDDisplayWidth, nLCDDisplayHeight);
                                // The path is saved after the stream starts, so the next
                                // LoadSettings restores this background.
                                settingsManager.SetStringValue("ClockBGImageFile", strClockBGImageFile);
                            }
                            ClockBGFileText.Text = strClockBGImageFile;
                        }
                        else
                        {
                            if (!File.Exists(strClockBGImageFile))
                            {
                                strClockBGImageFile = "";
                                settingsManager.SetStringValue("ClockBGImageFile", strClockBGImageFile);
                            }
                            else
                            {
                                // The path is saved whether or not PlayStreamBGFile started a
                                // stream for this extension.
                                await PlayStreamBGFile(strClockBGImageFile, nLCDDisplayWidth, nLCDDisplayHeight);
                                settingsManager.SetStringValue("ClockBGImageFile", strClockBGImageFile);
                            }
                            ClockBGFileText.Text = strClockBGImageFile;
                        }
                    }   
                });
            }
        }

        /// <summary>
        /// PlayEmptyFile
        /// 空白的清除OSD檔案
        /// </summary>
        private void PlayEmptyFile()
        {
            // Renders the current preview canvas to PNG and sends it as the overlay; the packet
            // text shows its size in KiB, rounded up.
            if (_messenger != null && _messenger.Status() == true)
            {
                byte[] tmp = GarraDor.GACommonMedia.SaveCanvasAsPngBuffer(canvas);
                try
                {
                    double ORGISelected_Kbps = Math.Ceiling((double)tmp.Length / (double)1024);
                    Console.WriteLine(ORGISelected_Kbps);
                    PacketText.Text = String.Format("{0}", ORGISelected_Kbps);
                    lCurrentQueueSN = _messenger.SendOSDDataBuf(tmp, 0,0,0);
                }
                catch (Exception ex)
                {
                }
            }
        }
        /// <summary>
        /// 播放內建的 Resource
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="newWidth"></param>
        /// <param name="newHeight"></param>
        private void PlayBGResource(string filePath, int newWidth, int newHeight)
        {
            if (_messenger != null && _messenger.Status() == true)
            {
                try
                {
                    string ext = System.IO.Path.GetExtension(filePath).ToLower();
                    if (ext == ".jpg" || ext == ".jpeg" || ext == ".png" || ext == ".bmp")
                    {
                        byte[] bg = GarraDor.GACommonMedia.ResizeResourceImage(new Uri(filePath, UriKind.Absolute), newWidth, newHeight, false);
                        if (bg != null)
                        {
                            lCurrentQueueSN = _messenger.SendBGDataBuf(bg, false, 0,0,0);
                            backgroundImage.Source = GarraDor.GACommonMedia.GetImageFromByteArray(bg);
                        }
                    }
                    else if (ext == ".mp4")
                    {
                        StreamResourceInfo sri = Application.GetResourceStream(new Uri(filePath, UriKind.Absolute));
                        if (sri != null)
                        {
                            using (Stream stream = sri.Stream)
                            {
                                byte[] videoBytes = new byte[stream.Length];
                                stream.Read(videoBytes, 0, videoBytes.Length);
                                lCurrentQueueSN = _messenger.SendBGDataBuf(videoBytes, true , 0,0,0);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                }
            }
        }

        /// <summary>
        /// May be called from any thread: it re-enters itself on the UI thread, then does a full
        /// stop and start so the device is set up again and the clock restarts.
        /// </summary>
        public void ReturnFromAPM_RESUMEAUTOMATIC(HIDB54E_B550 messenger)
        {
            // 所有 UI 操作必須在 UI 執行緒
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => ReturnFromAPM_RESUMEAUTOMATIC(messenger));
                return;
            }
            StopTheme();
            StartTheme(messenger);
        }

        /// <summary>
        /// Hands the file path to the device link as a firmware update, but only while connected.
        /// </summary>
        private void UpdateFirmwareFile(string file)
        {
            if (_messenger != null && _messenger.Status() == true)
            {
                _messenger.SendFirmwareByFile(file);
            }
        }
        /// <summary>
        /// PlayOSDFile
        /// 更新OSD檔案，傳送LCD的OSD
        /// </summary>
        /// <param name="file"></param>
        /// <param name="newWidth"></param>
        /// <param name="newHeight"></param>
        private void PlayOSDFile(string file, int newWidth, int newHeight)
        {
            // The file is resized through ResizeImage and shown in overlayImage. What is sent is a
            // PNG of the whole canvas, not the resized bytes.
            string ext = System.IO.Path.GetExtension(file).ToLower();
            if (_messenger != null && _messenger.Status() == true)
            {
                byte[] bg = GarraDor.GACommonMedia.ResizeImage(file, newWidth, newHeight, true, System.Drawing.Color.Black);
                if (bg != null)
                {
                    overlayImage.Source = GarraDor.GACommonMedia.GetImageFromByteArray(bg);
                    byte[] tmp = GarraDor.GACommonMedia.SaveCanvasAsPngBuffer(canvas);

                    try
                    {
                        double ORGISelected_Kbps = Math.Ceiling((double)tmp.Length / (double)1024);
                        Console.WriteLine(ORGISelected_Kbps);
                        PacketText.Text = String.Format("{0}", ORGISelected_Kbps);
                        lCurrentQueueSN = _messenger.SendOSDDataBuf(tmp, 0,0,0);
                    }
                    catch (Exception ex)
                    {
                    }
                }
            }
        }
        #region BackgroundMedia
        /// <summary>
        /// Stops every stream first, then starts the image source with VideoCallbackVideo_NewFrame
        /// as its callback and shows the file in the preview. The else branch is reached only if
        /// the source still reports running after the stop, and it then turns the source off.
        /// </summary>
        private async Task PlayStreamImageFile(string filePath, int newWidth, int newHeight)
        {
            await StopAllStreamAsync();
            if (imageFileCam != null)
            {
                if (!imageFileCam.IsRunning())
                {
                    // The flag is set before the source starts so its first frames get sent and
                    // the clock stops sending its own background frames.
                    bStreamImage = true;
                    imageFileCam.StartSingle(filePath,
                                        FrameCallbackFormat.Bitmap,
                                        null,
                                        VideoCallbackVideo_NewFrame,
                                        1000,
                                        true,
                                        0,
                                        GarraDor.ImagePlayMode.ContinuousClock);
                    strClockBGImageFile = filePath;
                    this.overlayImage.Source = new BitmapImage(new Uri(String.Format("pack://application:,,,/Img/LCDDisplay/OSD_Clear{0}.png", nProcessWidth)));
                    this.backgroundImage.Source = new BitmapImage(new Uri(strClockBGImageFile, UriKind.Absolute));
                }
                else
                {
                    bStreamImage = false;
                    imageFileCam.Stop();
                    await Task.Delay(100);
                    this.backgroundImage.Source = new BitmapImage(new Uri(String.Format("pack://application:,,,/Img/LCDDisplay/BG_Black{0}.png", nProcessWidth)));
                    this.overlayImage.Source = new BitmapImage(new Uri(String.Format("pack://application:,,,/Img/LCDDisplay/BG_Black{0}.png", nProcessWidth)));
                }
            }
        }

        /// <summary>
        /// Raised by the video source when playback ends; it is only logged.
        /// </summary>
        private void VideoFileCam_OnVideoFinished(string path)
        {
            Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: 播放完畢：{path}");
        }

        /// <summary>
        /// Stops every stream, then starts the decoder that feeds the device while a MediaElement
        /// plays the same file in the preview. Removing each handler before adding it keeps
        /// repeated calls from subscribing twice.
        /// </summary>
        private async Task PlayStreamVideoFile(string filePath, int newWidth, int newHeight)
        {
            await StopAllStreamAsync();
            if (videoFileCam != null)
            {
                videoFileCam.OnVideoFinished -= VideoFileCam_OnVideoFinished;
                videoFileCam.OnVideoFinished += VideoFileCam_OnVideoFinished;
                if (!videoFileCam.IsRunning())
                {
                    // As with images, the flag is set before starting so ClockLoopAsync switches
                    // to updating the snapshot only.
                    bStreamVideo = true;
                    {
                        videoFileCam.StartSingle(
                            filePath,
                            FrameCallbackFormat.Bitmap,
                            null,
                            VideoCallbackVideo_NewFrame,
                            1024 * 512,
                            true,
                            1.0,
                            true  
                        );
                        videoFileCam.SetSpeedMultiplier(1d);
                    }
                    Uri generatedUri = new Uri(filePath);
                    string imagePath = clearImagePath;
                    this.backgroundImage.Source = new BitmapImage(new Uri(imagePath, UriKind.Absolute));
                    strClockBGImageFile = filePath;
                    this.overlayImage.Source = new BitmapImage(new Uri(String.Format("pack://application:,,,/Img/LCDDisplay/OSD_Clear{0}.png", nProcessWidth)));
                    this.backgroundImage.Source = new BitmapImage(new Uri(String.Format("pack://application:,,,/Img/LCDDisplay/OSD_Clear{0}.png", nProcessWidth)));
                    this.backgroundMediaViewer.Source = generatedUri;
                    backgroundMediaViewer.MediaEnded -= new RoutedEventHandler(backgroundMediaElement_MediaEnded);
                    backgroundMediaViewer.MediaEnded += new RoutedEventHandler(backgroundMediaElement_MediaEnded);
                    backgroundMediaViewer.Play();
                }
                else
                {
                    bStreamVideo = false;
                    videoFileCam.Stop();
                    await Task.Delay(100);
                    this.backgroundImage.Source = new BitmapImage(new Uri(String.Format("pack://application:,,,/Img/LCDDisplay/BG_Black{0}.png", nProcessWidth)));
                    this.overlayImage.Source = new BitmapImage(new Uri(String.Format("pack://application:,,,/Img/LCDDisplay/BG_Black{0}.png", nProcessWidth)));
                }
            }
        }

        #endregion
        /// <summary>
        /// backgroundMediaElement_MediaEnded
        /// 影片播放完畢後重新播放
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void backgroundMediaElement_MediaEnded(object sender, RoutedEventArgs e)
        {
            // Rewinds and reassigns the source before playing again, so the preview loops the
            // current background video.
            backgroundMediaViewer.Position = TimeSpan.Zero;
            backgroundMediaViewer.Source = new Uri(strClockBGImageFile, UriKind.RelativeOrAbsolute);
            backgroundMediaViewer.Play();
        }
        private void btnPlay_Click(object sender, RoutedEventArgs e)
        {
            StartOSD();
        } 

        /// <summary>
        /// OSDIntervalTimeComboBox_SelectionChanged
        /// 播放檔案的秒數
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OSDIntervalTimeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The index maps to seconds in the same order as the list filled by
            // LoadOSDIntervalTimeIntoComboBox; for example, index 10 gives 15 seconds. The value
            // is only read when StartOSD creates a new timer, and the combo box is disabled while
            // a timer runs.
            if (OSDIntervalTimeComboBox.SelectedIndex != -1)
            {
                switch (OSDIntervalTimeComboBox.SelectedIndex)
                {
                    case 0:
                        myOSDIntervalTime = 1;
                        break;
                    case 1:
                        myOSDIntervalTime = 2;
                        break;
                    case 2:
                        myOSDIntervalTime = 3;
                        break;
                    case 3:
                        myOSDIntervalTime = 4;
                        break;
                    case 4:
                        myOSDIntervalTime = 5;
                        break;
                    case 5:
                        myOSDIntervalTime = 6;
                        break;
                    case 6:
                        myOSDIntervalTime = 7;
                        break;
                    case 7:
                        myOSDIntervalTime = 8;
                        break;
                    case 8:
                        myOSDIntervalTime = 9;
                        break;
                    case 9:
                        myOSDIntervalTime = 10;
                        break;
                    case 10:
                        myOSDIntervalTime = 15;
                        break;
                    case 11:
                        myOSDIntervalTime = 20;
                        break;
                    case 12:
                        myOSDIntervalTime = 30;
                        break;
                    case 13:
                        myOSDIntervalTime = 60;
                        break;
                    default:
                        myOSDIntervalTime = 10;
                        break;
                }
            }
        }
        /// <summary>
        /// Toggles the timer. A new one is created on start with the current interval, and on stop
        /// it is discarded so the next start picks up a newly chosen interval.
        /// </summary>
        private void StartOSD()
        {
            if (osdTimer == null)
            {
                osdTimer = new System.Windows.Threading.DispatcherTimer();
                osdTimer.Interval = TimeSpan.FromSeconds(myOSDIntervalTime);            
                osdTimer.Tick += OSDTimer_Tick;
            }
            if (osdTimer.IsEnabled == false)
            {
                osdTimer.Start();
                btnOSDPlay.Content = "Stop";
                OSDIntervalTimeComboBox.IsEnabled = false;
                bIsOSDTimer = true;
            }
            else
            {

                osdTimer.Stop();
                btnOSDPlay.Content = "Start";
                OSDIntervalTimeComboBox.IsEnabled = true;
                osdTimer = null;
                bIsOSDTimer = false;
            }
        }

        string[] filesOSD;
        System.Windows.Threading.DispatcherTimer osdTimer;
        private bool bIsOSDTimer;
        private bool bIsBGTimer;
        private int currentFileIndex = -1;
        private int currentFileBGIndex = -1;
        private int myOSDIntervalTime = 1;
        private int myBGIntervalTime = 5;
        private void OSDTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                if (filesOSD != null && filesOSD.Length > 0)
                {
                    // Advances cyclically; with three files, the index goes -1→0, 1, 2, 0.
                    currentFileIndex = (currentFileIndex + 1) % filesOSD.Length;
                    string currentFilePath = filesOSD[currentFileIndex];
                    PlayOSDFile(currentFilePath, nLCDDisplayWidth, nLCDDisplayHeight);
                }
                else
                {
                    // 如果沒有檔案可以使用，播放空白畫面
                    PlayEmptyFile();
                }
            }
            catch (Exception ex)
            {
                // 發生錯誤時播放空白檔案
                PlayEmptyFile();
            }
        }
        #endregion

        bool setHourHandColorBtn = false;
        bool setIndexesColorBtn = false;
        bool setsMinuteHandColorBtn = false;
        bool setsHourMarkerColorBtn = false;
        bool setsSecondHandColorBtn = false;
        bool setsMinuteMarkerColorBtn = false;

        /// <summary>
        /// Selects the hour-hand button and loads its colour into the sliders. BrushHourHand must
        /// already exist, so this runs after LoadSettings.
        /// </summary>
        private void DefaultState()
        {
            setHourHandColorBtn = true;
            if (setHourHandColorBtn == true)
            {
                setIndexesColorBtn = false;
                setsMinuteHandColorBtn = false;
                setsHourMarkerColorBtn = false;
                setsSecondHandColorBtn = false;
                setsMinuteMarkerColorBtn = false;

                var color42 = System.Windows.Media.Color.FromArgb(255, 42, 42, 42);
                Component1.Background = new SolidColorBrush(color42);

                var color0 = System.Windows.Media.Color.FromArgb(255, 0, 0, 0);
                Component2.Background = new SolidColorBrush(color0);
                Component3.Background = new SolidColorBrush(color0);
                Component4.Background = new SolidColorBrush(color0);
                Component5.Background = new SolidColorBrush(color0);
                Component6.Background = new SolidColorBrush(color0);

                DrawingColor InforColor = BrushHourHand.Color;

                SliderInfor_R.Value = InforColor.R;
                SliderInfor_G.Value = InforColor.G;
                SliderInfor_B.Value = InforColor.B;
            }
        }

        /// <summary>
        /// Tags 1 to 6 select hour hand, numbers, minute hand, hour markers, second hand and minute
        /// markers. An unknown tag clears every button highlight but leaves the selection flags as
        /// they were, and shows the hour-hand colour.
        /// </summary>
        private void ChangeClockColorSetting(object sender, RoutedEventArgs e)
        {
            int nTag = Convert.ToInt32(((Button)sender).Tag);

            var color42 = System.Windows.Media.Color.FromArgb(255, 42, 42, 42);
            var color0 = System.Windows.Media.Color.FromArgb(255, 0, 0, 0);

            var buttonColor42 = new SolidColorBrush(color42);
            var buttonColor0 = new SolidColorBrush(color0);

            // 初始化所有按鈕的顏色
            Component1.Background = buttonColor0;
            Component2.Background = buttonColor0;
            Component3.Background = buttonColor0;
            Component4.Background = buttonColor0;
            Component5.Background = buttonColor0;
            Component6.Background = buttonColor0;

            // 預設設定色彩為 BrushHourHand 的顏色
            DrawingColor InforColor = BrushHourHand.Color;

            // Determine the action based on the button clicked
            switch (nTag)
            {
                case 1:
                    setHourHandColorBtn = true;
                    setIndexesColorBtn = false;
                    setsMinuteHandColorBtn = false;
                    setsHourMarkerColorBtn = false;
                    setsSecondHandColorBtn = false;
                    setsMinuteMarkerColorBtn = false;
                    Component1.Background = buttonColor42;
                    InforColor = BrushHourHand.Color;
                    break;

                case 2:
                    setHourHandColorBtn = false;
                    setIndexesColorBtn = true;
                    setsMinuteHandColorBtn = false;
                    setsHourMarkerColorBtn = false;
                    setsSecondHandColorBtn = false;
                    setsMinuteMarkerColorBtn = false;
                    Component2.Background = buttonColor42;
                    InforColor = BrushClockNumber.Color;
                    break;

                case 3:
                    setHourHandColorBtn = false;
                    setIndexesColorBtn = false;
                    setsMinuteHandColorBtn = true;
                    setsHourMarkerColorBtn = false;
                    setsSecondHandColorBtn = false;
                    setsMinuteMarkerColorBtn = false;
                    Component3.Background = buttonColor42;
                    InforColor = BrushMinuteHand.Color;
                    break;

                case 4:
                    setHourHandColorBtn = false;
                    setIndexesColorBtn = false;
                    setsMinuteHandColorBtn = false;
                    setsHourMarkerColorBtn = true;
                    setsSecondHandColorBtn = false;
                    setsMinuteMarkerColorBtn = false;
                    Component4.Background = buttonColor42;
                    InforColor = BrushHourMarker.Color;
                    break;

                case 5:
                    setHourHandColorBtn = false;
                    setIndexesColorBtn = false;
                    setsMinuteHandColorBtn = false;
                    setsHourMarkerColorBtn = false;
                    setsSecondHandColorBtn = true;
                    setsMinuteMarkerColorBtn = false;
                    Component5.Background = buttonColor42;
                    InforColor = BrushSecondHand.Color;
                    break;

                case 6:
                    setHourHandColorBtn = false;
                    setIndexesColorBtn = false;
                    setsMinuteHandColorBtn = false;
                    setsHourMarkerColorBtn = false;
                    setsSecondHandColorBtn = false;
                    setsMinuteMarkerColorBtn = true;
                    Component6.Background = buttonColor42;
                    InforColor = BrushMinuteMarker.Color;
                    break;
            }
            // Setting the slider values can raise their value-changed handlers, which apply the
            // colour to the selected part.
            SliderInfor_R.Value = InforColor.R;
            SliderInfor_G.Value = InforColor.G;
            SliderInfor_B.Value = InforColor.B;
        }
        private void Border_MouseDownBrightness_Rotation(object sender, MouseButtonEventArgs e)
        {
            Debug.WriteLine("AlbumTheme:  Border_MouseDown");
            int nTag = Convert.ToInt32(((Border)sender).Tag);
            SetOpen_Brightness_Rotation(nTag);
        }

        /// <summary>
        /// The send time in Unix milliseconds lets ProcessLCDPlayCallback measure the round trip
        /// and drop records sent earlier.
        /// </summary>
        public void AddMyLCDPlayData(long processSN, string fileName)
        {
            MyLCDPlayData mySongData = new MyLCDPlayData
            {
                processSN = processSN,
                fileName = fileName,
                sendTime = DateTimeOffset.Now.ToUnixTimeMilliseconds()
            };

            MyLCDPlayDataList.Add(mySongData);
            Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: Added: ProcessSN={mySongData.processSN}, FileName={mySongData.fileName}, SendTime={mySongData.sendTime}");
        }
        /// <summary>
        /// A processSN of 0 counts as no match. On a match, the record's action runs, then it and
        /// every record sent before it are removed; for example, with records sent at 100, 200 and
        /// 300 ms, matching the 200 one leaves only 300.
        /// </summary>
        public void ProcessLCDPlayCallback(long cmdSN)
        {
            long currentTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            // 找到对应的数据
            var item = MyLCDPlayDataList.FirstOrDefault(x => x.processSN == cmdSN);

            if (item.processSN != 0)
            {
                long elapsedTime = currentTime - item.sendTime;
                Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: Elapsed Time for ProcessSN={item.processSN}: {elapsedTime} milliseconds");

                PerformActions(item);

                // 从列表中移除已处理的数据
                MyLCDPlayDataList.Remove(item);

                // 列出所有早于当前项发送时间的记录
                var itemsToRemove = MyLCDPlayDataList.Where(x => x.sendTime < item.sendTime).ToList();

                foreach (var itemToRemove in itemsToRemove)
                {
                    Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: Removing outdated data: ProcessSN={itemToRemove.processSN}, FileName={itemToRemove.fileName}, SendTime={itemToRemove.sendTime}");
                }

                // 移除所有发送时间早于当前项的记录
                MyLCDPlayDataList.RemoveAll(x => x.sendTime < item.sendTime);
            }
        }
        private void BackgroundMediaViewer_MediaOpened(object sender, RoutedEventArgs e)
        {
            Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: PerformActions Width: {backgroundMediaViewer.NaturalVideoWidth}, Height: {backgroundMediaViewer.NaturalVideoHeight} : {backgroundMediaViewer.Source.LocalPath}");
        }
        /// <summary>
        /// Images are shown in the preview through ResizeImage or ResizeAndCropImage, depending on
        /// nCropMethod. Other files loop in the MediaElement and become the background path. The
        /// clock position is then reset on the first non-null page object, in the fixed order
        /// below.
        /// </summary>
        private void PerformActions(MyLCDPlayData data)
        {
            string filePath = data.fileName;
            int newWidth = nLCDDisplayWidth;
            int newHeight = nLCDDisplayHeight;
            Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: Processing " + data.fileName);
            string ext = Path.GetExtension(data.fileName).ToLower();

            if (ext == ".jpg" || ext == ".jpeg" || ext == ".png" || ext == ".bmp")
            {
                byte[] bg = null;
                if (nCropMethod == 0)
                {
                    bg = GarraDor.GACommonMedia.ResizeImage(filePath, newWidth, newHeight, false, System.Drawing.Color.Black);
                }
                else
                {
                    bg = GarraDor.GACommonMedia.ResizeAndCropImage(filePath, newWidth, newHeight, false);
                }
                backgroundImage.Source = GarraDor.GACommonMedia.GetImageFromByteArray(bg);
            }
            else
            {
                Uri generatedUri = new Uri(filePath);
                string imagePath = clearImagePath;
                this.backgroundImage.Source = new BitmapImage(new Uri(imagePath, UriKind.Absolute));
                strClockBGImageFile = filePath;

                this.backgroundMediaViewer.Source = generatedUri;
                backgroundMediaViewer.MediaEnded -= new RoutedEventHandler(backgroundMediaElement_MediaEnded);
                backgroundMediaViewer.MediaEnded += new RoutedEventHandler(backgroundMediaElement_MediaEnded);

                backgroundMediaViewer.Play();
            }


            if (boreasLCDMain != null)
            {
                boreasLCDMain.ResetClockPosition(255);
            }
            else if (chioneLCDMain != null)
            {
                chioneLCDMain.ResetClockPosition(255);
            }
            else if (auraKKLCDMain != null)
            {
                auraKKLCDMain.ResetClockPosition(255);
            }
            else if(auraLite2LCDMain != null)
            {
                auraLite2LCDMain.ResetClockPosition(255);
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
        /// Copies the ARGB channels into a new GDI+ brush, which the caller owns.
        /// </summary>
        public static System.Drawing.SolidBrush ConvertSolidColorBrush(System.Windows.Media.SolidColorBrush wpfBrush)
        {
            // 将 WPF 的 SolidColorBrush 转换为 System.Drawing.SolidBrush
            return new System.Drawing.SolidBrush(
                System.Drawing.Color.FromArgb(wpfBrush.Color.A, wpfBrush.Color.R, wpfBrush.Color.G, wpfBrush.Color.B)
            );
        }
        /// <summary>
        /// Applies the slider RGB to the selected clock part and saves it with alpha 255; nothing
        /// happens while no part is selected. Slider doubles are truncated to bytes, so 127.9
        /// becomes 127, and the next clock frame uses the new brush.
        /// </summary>
        private void Ch_Slider_Color3_ValueChanged()
        {
            if (!(setHourHandColorBtn || setIndexesColorBtn || setsMinuteHandColorBtn || setsHourMarkerColorBtn || setsSecondHandColorBtn || setsMinuteMarkerColorBtn))
            {
                return;
            }
            double a = 255;
            double r = SliderInfor_R.Value;
            double g = SliderInfor_G.Value;
            double b = SliderInfor_B.Value;

            TextBoxInfor_R.Text = ((int)SliderInfor_R.Value).ToString();
            TextBoxInfor_G.Text = ((int)SliderInfor_G.Value).ToString();
            TextBoxInfor_B.Text = ((int)SliderInfor_B.Value).ToString();
            SolidColorBrush Slider_Color3 = new SolidColorBrush(System.Windows.Media.Color.FromRgb((byte)r, (byte)g, (byte)b));
            RectangleInfor_RGB.Fill = Slider_Color3;

            if (setHourHandColorBtn == true)
            {
                BrushHourHand = ConvertSolidColorBrush(Slider_Color3);
            }
            else if (setsMinuteHandColorBtn == true)
            {
                BrushMinuteHand = ConvertSolidColorBrush(Slider_Color3);
            }
            else if (setsSecondHandColorBtn == true)
            {
                BrushSecondHand = ConvertSolidColorBrush(Slider_Color3);
            }
            else if (setsHourMarkerColorBtn == true)
            {
                BrushHourMarker = ConvertSolidColorBrush(Slider_Color3);
            }
            else if (setsMinuteMarkerColorBtn == true)
            {
                BrushMinuteMarker = ConvertSolidColorBrush(Slider_Color3);
            }
            else if (setIndexesColorBtn == true)
            {
                BrushClockNumber = ConvertSolidColorBrush(Slider_Color3);
                BrushClockCircle = ConvertSolidColorBrush(Slider_Color3);
            }
            // The final else writes Color_ClockNumber, matching the numbers branch above, because
            // the early return guarantees that one flag is set.
            if (setHourHandColorBtn == true)
            {
                settingsManager.SetColorValue($"Color_HourHand", (int)r, (int)g, (int)b, (int)a);
            }
            else if (setsMinuteHandColorBtn == true)
            {
                settingsManager.SetColorValue($"Color_MinuteHand", (int)r, (int)g, (int)b, (int)a);
            }
            else if (setsSecondHandColorBtn == true)
            {
                settingsManager.SetColorValue($"Color_SecondHand", (int)r, (int)g, (int)b, (int)a);
            }
            else if (setsHourMarkerColorBtn == true)
            {
                settingsManager.SetColorValue($"Color_HourMarker", (int)r, (int)g, (int)b, (int)a);
            }
            else if (setsMinuteMarkerColorBtn == true)
            {
                settingsManager.SetColorValue($"Color_MinuteMarker", (int)r, (int)g, (int)b, (int)a);
            }
            else
            {
                settingsManager.SetColorValue($"Color_ClockNumber", (int)r, (int)g, (int)b, (int)a);
            }
        }
        private void Slider_Color3_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            Ch_Slider_Color3_ValueChanged();
        }
        #region Mouse Event
        /// <summary>
        /// Any mouse move or press zeroes lERPCount, which ends the reduced clock rate in
        /// ClockLoopAsync.
        /// </summary>
        private void UserControl_MouseMove(object sender, MouseEventArgs e)
        {
            isMouseActive = true;
            System.Windows.Point currentMousePosition = e.GetPosition(this);
            lERPCount = 0;
        }
        private void UserControl_MouseDown(object sender, MouseButtonEventArgs e)
        {
            isMouseActive = true;
            MouseButtonState leftButton = e.LeftButton;
            lERPCount = 0;
        }
        #endregion

        #region Brightness and Rotation
        /// <summary>
        /// Builds the image and video tile grids; each FindPage method returns at once when its
        /// file list is not empty.
        /// </summary>
        private void BackgroundInit()
        {
            FindPage_Img();
            FindPage_Mp4();
        }

        /// <summary>
        /// Creates the folder if needed and logs the outcome; errors are logged rather than thrown.
        /// </summary>
        public static void EnsureDirectoryExists(string path)
        {
            try
            {
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                    Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: 目錄 {path} 建立.");
                }
                else
                {
                    Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: 目錄 {path} 已存在.");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: 無法建立目錄 {path}. 錯誤: {ex.Message}");
            }
        }

        /// <summary>
        /// Filter for the Add dialog; every extension it lists goes through the conversion dialog
        /// before being added.
        /// </summary>
        private string DialogOpenFile_Image = "Image/Video Files(*.PNG;*.JPG;*.JPEG;*.GIF;*.MP4)|*.PNG;*.JPG;*.JPEG;*.GIF;*.MP4;*.MOV;*.AVI";
        /// <summary>
        /// Initial folder for the Add dialog, taken from the shell's My Pictures entry.
        /// OpenFile_Back replaces it with any non-empty folder passed in.
        /// </summary>
        private string MyPictures = Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders", "My Pictures", string.Empty).ToString();
        /// <summary>
        /// Emptied by the delete handlers before a rebuild, so that FindPage_Img and FindPage_Mp4
        /// do not return early.
        /// </summary>
        private string[] imageFiles = new string[0];
        private string[] mp4Files = new string[0];

        /// <summary>
        /// Builds the image grid only for modes 1 and 2. StartCreateImageThumbnailList is async
        /// void, so the logged time covers only the part before its first await.
        /// </summary>
        public void FindPage_Img()
        {
            if (imageFiles.Length > 0) return;
            Stopwatch sw  = Stopwatch.StartNew();


            switch (_Mode)
            {
                case 1:
                    StartCreateImageThumbnailList(_ImagePath_now, auraLite2LCDMain._LcdUIImageCollection, auraLite2LCDMain._LcdUIImageCache);
                    break;
                case 2:
                    StartCreateImageThumbnailList(_ImagePath_now, auraKKLCDMain._LcdUIImageCollection, auraKKLCDMain._LcdUIImageCache);
                    break;
            }

            sw.Stop();
            Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: Clock:FindPage_Img() Execution time: {sw.ElapsedMilliseconds} Milliseconds");
        }

        /// <summary>
        /// Rebuilds the video grid from the per-resolution video folder, using the mode's page
        /// object for the collection and cache.
        /// </summary>
        private void VideoThumbnailList()
        {
            switch (_Mode)
            {
                case 1:
                    StartCreateVideoThumbnailList(_VideoPath_now, auraLite2LCDMain._LcdUIVideoCollection, auraLite2LCDMain._LcdUIVideoCache);
                    break;
                case 2:
                    StartCreateVideoThumbnailList(_VideoPath_now, auraKKLCDMain._LcdUIVideoCollection, auraKKLCDMain._LcdUIVideoCache);
                    break;
            }
        }
        public void FindPage_Mp4()
        {
            if (mp4Files.Length > 0) return;
            VideoThumbnailList();
        }
 
        /// <summary>
        /// A click on a tile's image loads its thumbnail when the cache entry exists but has not
        /// loaded yet; modes other than 1 and 2 do nothing.
        /// </summary>
        private void Image_Click(object sender, MouseButtonEventArgs e, string videoPath)
        {
            if (!string.IsNullOrEmpty(videoPath))
            {
                if (_Mode == 2)
                {
                    if (auraKKLCDMain._LcdUIVideoCache.TryGetValue(videoPath, out VideoData cacheItem))
                    {
                        if (cacheItem.IsDataLoaded == false)
                        {
                            LoadVideosFile(videoPath, cacheItem);
                        }
                        else
                        {
                            Console.WriteLine("Video selected: " + videoPath);
                        }
                    }
                    else
                    {
                        Console.WriteLine("Video selected: " + videoPath);
                    }
                }
                else if (_Mode == 1)
                {
                    if (auraLite2LCDMain._LcdUIVideoCache.TryGetValue(videoPath, out VideoData cacheItem))
                    {
                        if (cacheItem.IsDataLoaded == false)
                        {
                            LoadVideosFile(videoPath, cacheItem);
                        }
                        else
                        {
                            Console.WriteLine("Video selected: " + videoPath);
                        }
                    }
                    else
                    {
                        Console.WriteLine("Video selected: " + videoPath);
                    }
                }
            }
        }

        /// <summary>
        /// i = 1 wires the image handlers and i = 2 the video ones. Files whose name starts with
        /// Default_ get a non-deletable style. The tile grid holds the image first and the delete
        /// button second, and SetTileLockState relies on that order.
        /// </summary>
        private void AddBackgroundTile(UniformGrid u, System.Windows.Controls.Image image, int i, string Pn, bool b = false)
        {
            RadioButton radioButton = new RadioButton();
            radioButton.Style = (Style)FindResource("RadioButton-LCD-LISTImage");
            radioButton.Tag = Pn;

            if(i == 1)
            { 
                radioButton.Click += RadioButton_Click_BkImg;
                radioButton.MouseDoubleClick += RadioButton_DoubleClick_BkImg;
            }
            if (i == 2)
            {
                radioButton.Click += RadioButton_Click_BkMp4;
                radioButton.MouseDoubleClick += RadioButton_DoubleClick_BkMp4;
            }
            RadioButton rbDelete = new RadioButton();

            if (!Path.GetFileName(Pn).StartsWith("Default_"))
                rbDelete.Style = (Style)FindResource("RadioButton-LCD-LISTImageDelete");
            else
                rbDelete.Style = (Style)FindResource("RadioButton-LCD-LISTImageDeleteNull");

            rbDelete.Tag = Pn;
            if (i == 1)
            {
                rbDelete.Click += RadioButton_Click_DeleteImg;
            }
            if (i == 2)
            {
                rbDelete.Click += RadioButton_Click_DeleteMp4;
            }
            // The tile of the current background gets the lock style, loses both delete handlers
            // and becomes radioButtonOd. The comparison trims spaces and ignores case.
            if (rbDelete.Tag.ToString().Trim().Equals(strClockBGImageFile.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                rbDelete.Style = (Style)FindResource("RadioButton-LCD-LISTImageLock");
                rbDelete.Click -= RadioButton_Click_DeleteImg;
                rbDelete.Click -= RadioButton_Click_DeleteMp4;
                radioButtonOd = radioButton;
            }

            image.MouseLeftButtonUp += (sender, e) => Image_Click(sender, e, Pn);
            image.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            image.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            image.Stretch = Stretch.Uniform;
            image.MaxWidth = 80;
            image.MaxHeight = 80;

            Grid g = new Grid();
            g.Width = 88;
            g.Height = 88;
            g.Children.Add(image);
            g.Children.Add(rbDelete);
            radioButton.Content = g;
            // A new RadioButton has no tooltip, so this sets the filename; later thumbnail loads
            // overwrite it with dimensions.
            if (String.IsNullOrEmpty(radioButton.ToolTip?.ToString()))
                radioButton.ToolTip = "Filename: " + System.IO.Path.GetFileName(Pn);
            u.Children.Add(radioButton);
        }
        /// <summary>
        /// 1 for an image tile and 2 for a video tile, from the last click. SetTileLockState uses
        /// it to choose which delete handler to detach when locking.
        /// </summary>
        private int BkInt;
        /// <summary>
        /// radioButtonOd is the applied tile and radioButtonNw the last one clicked. The initial
        /// radioButtonNw has no Tag, so Apply before any click returns early.
        /// </summary>
        private RadioButton radioButtonOd;
        private RadioButton radioButtonNw = new RadioButton();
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
        /// A double-click selects and applies in one step; Button_Click_Apply does not read its
        /// arguments.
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
        /// Files named Default_… are never deleted. For any other file, the list and grid are
        /// cleared, the file is removed, and the grid is rebuilt from the folder.
        /// </summary>
        public void RadioButton_Click_DeleteImg(object sender, RoutedEventArgs e)
        {
            var clickedRadioButton = (RadioButton)sender;
            if (clickedRadioButton == null || clickedRadioButton.Tag == null)
            {
                return;
            }

            string tagValue = clickedRadioButton.Tag.ToString();
            if (!Path.GetFileName(tagValue).StartsWith("Default_"))
            {
                imageFiles = new string[0];
                UniformGrid_Img.Children.Clear();
                Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: DeleteImg " + tagValue);
                File.Delete(tagValue);
                FindPage_Img();
            }
        }
        /// <summary>
        /// Applies the same rules as image deletion to the video grid and folder.
        /// </summary>
        public void RadioButton_Click_DeleteMp4(object sender, RoutedEventArgs e)
        {
            string sender1 = ((RadioButton)sender).Tag.ToString();
            if (!Path.GetFileName(sender1).StartsWith("Default_"))
            {
                mp4Files = new string[0];
                UniformGrid_Mp4.Children.Clear();
                Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: DeleteMp4 " + sender1);
                File.Delete(sender1);
                FindPage_Mp4();
            }
        }

        /// <summary>
        /// A null or empty stored folder falls back to the user's Videos folder before the dialog
        /// opens.
        /// </summary>
        private void Button_Click_Add(object sender, RoutedEventArgs e)
        {
            if (strImageVideoFolder == null)
            {
                strImageVideoFolder = System.Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
            }
            else
            {
                if (string.IsNullOrEmpty(strImageVideoFolder))
                {
                    strImageVideoFolder = System.Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
                }
            }
            if (strImageVideoFolder != null)
            {
                OpenFile_Back(strImageVideoFolder);
            }
            else
            {
                OpenFile_Back("");
            }

        }

        private void Dialog_DoneClicked(object? sender, EventArgs e)
        {
            //对话框关闭，这里用来做必要的收尾处理
        }
        /// <summary>
        /// Lets the user pick a file and remembers its folder, then rejects files above
        /// MaxConvertFileSize. Supported types go through the conversion dialog. The result is
        /// copied into the per-resolution folder under a time-stamped name, gets a tile, and the
        /// matching grid is rebuilt.
        /// </summary>
        private void OpenFile_Back(string s = "")
        {
            void Mp4T()
            {
            }


            // A non-empty folder replaces MyPictures as the dialog's start folder.
            if (s.Length > 0)
            {
                MyPictures = s;
            }

            String filePath = string.Empty;
            // n = 2 copies into the video folder with a 'v' prefix, anything else into the image
            // folder with 'p'. The name is the prefix plus yyyyMMddHHmmss plus the source
            // extension, so two copies of the same kind within one second overwrite each other.
            void Add_Mp4Img(int n)
            {
                string sourcePath = (filePath);
                string filePath2 = "";

                string folderPath = (n == 2) ? _VideoPath_now : _ImagePath_now;
 
                GarraDor.GACommonMedia.EnsureDirectoryExists(folderPath);

                // 獲取當前日期和時間
                DateTime now = DateTime.Now;

                // 格式化日期和時間
                string formattedDateTime = (n == 2) ? $"v{now:yyyyMMddHHmmss}" : $"p{now:yyyyMMddHHmmss}";
                try
                {
                    // 確保目錄存在
                    if (!Directory.Exists(folderPath))
                    {
                        Directory.CreateDirectory(folderPath);
                    }

                    // 解析檔名並加上時間戳
                    string fileName = System.IO.Path.GetFileName(sourcePath);
                    string extension = System.IO.Path.GetExtension(sourcePath);
                    filePath2 = System.IO.Path.Combine(folderPath, formattedDateTime += extension);

                    // 複製檔案
                    System.IO.File.Copy(sourcePath, filePath2, true);

                    Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: Image copied successfully.");
                }
                catch (System.Exception ex)
                {
                    Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: Error: " + ex.Message);
                }

                if (n == 2)
                {
                    TabItem_BkMp4.IsSelected = true;
                    Mp4T();
                }
                else
                {
                    TabItem_BkImg.IsSelected = true;
                }
                System.Windows.Controls.Image image = new System.Windows.Controls.Image();
                if (n == 2)
                {
                    AddBackgroundTile(UniformGrid_Mp4, image, 2, filePath2);
                }
                else
                {
                    AddBackgroundTile(UniformGrid_Img, image, 1, filePath2);
                }
            }

            string DialogImgKind = String.Empty;
            using (System.Windows.Forms.OpenFileDialog Dlg = new System.Windows.Forms.OpenFileDialog())
            {
                Dlg.InitialDirectory = MyPictures; Dlg.Filter = DialogOpenFile_Image;
                if (Dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    filePath = Dlg.FileName;
                    DialogImgKind = System.IO.Path.GetExtension(filePath).ToLower();
                    if (filePath != null)
                    {
                        // A path with an extension is taken as a file and its folder is
                        // remembered; otherwise the path itself is stored.
                        if (System.IO.Path.HasExtension(filePath))
                        {
                            // 判斷是否是file path
                            strImageVideoFolder = System.IO.Path.GetDirectoryName(filePath);
                        }
                        else {
                            // 判斷是否為 folder path
                            strImageVideoFolder = filePath;
                        }
                    }

                    settingsManager.SetStringValue("ImageVideoFolder", strImageVideoFolder);
                    long fileSize = 0;
                    try
                    {
                        // The size is read from an opened stream, so an unreadable file ends the
                        // import through the IOException branch.
                        using (System.IO.FileStream fs = new System.IO.FileStream(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                        {
                            fileSize = fs.Length;
                            Console.WriteLine(String.Format("{0}: {1} fileSize:{2}", GallaRo.OEMManager.Current.APP_NAME, filePath, fileSize));
                        }
                        if (fileSize > MaxConvertFileSize)
                        {
                            MessageBox.Show($"{GallaRo.OEMManager.Current.APP_NAME}: Failed to load video: Too large");
                            return;
                        }
                    }
                    catch (IOException IOExcep)
                    {
                        Console.WriteLine(GallaRo.OEMManager.Current.APP_NAME + ": An IO exception has been thrown!");
                        Console.WriteLine(IOExcep.ToString());
                        return;
                    }

                    // On success, the dialog's output replaces filePath, and its extension then
                    // decides which grid receives it.
                    if (DialogImgKind.Equals(".jpg")
                     || DialogImgKind.Equals(".jpeg")
                     || DialogImgKind.Equals(".png")
                     || DialogImgKind.Equals(".bmp")
                     || DialogImgKind.Equals(".gif")
                     || DialogImgKind.Equals(".mp4")
                     || DialogImgKind.Equals(".mov")
                     || DialogImgKind.Equals(".avi"))
                    {
                        // The panel is put in state 3 for the dialog, and back in state 4 when the
                        // dialog is cancelled or the import finishes.
                        SetOpen_Brightness_Rotation(3);
                        SELLANOR.Common.ConvertDialog dialog = new SELLANOR.Common.ConvertDialog();
                        dialog.DevicePID = strUSB_pid;
                        dialog.InputFilePath = filePath;
                        dialog.OutputFolderPath = null;
                        dialog.ApplyInitialSettings();

                        dialog.DoneClicked += Dialog_DoneClicked;

                        var parentWindow = Window.GetWindow(this);
                        if (parentWindow != null)
                        {
                            dialog.Owner = parentWindow;
                            dialog.WindowStartupLocation = WindowStartupLocation.Manual;
                            // Centres the dialog over the parent window by hand, since its start
                            // location is Manual.
                            dialog.Left = parentWindow.Left + (parentWindow.Width - dialog.Width) / 2;
                            dialog.Top = parentWindow.Top + (parentWindow.Height - dialog.Height) / 2;
                        }

                        bool? result = dialog.ShowDialog();
                        if (result == true)
                        {
                            string path1 = dialog.OutputFileName; //成功轉檔，選擇新的檔案
                            filePath = path1;
                            DialogImgKind = Path.GetExtension(filePath).ToLower();
                        }
                        else
                        {
                            SetOpen_Brightness_Rotation(4);
                            return;
                        }
                    }

                    // Only .mp4 and the four still-image extensions are added; any other output
                    // extension is just logged.
                    if (DialogImgKind.Equals(".mp4"))
                    {
                        Add_Mp4Img(2);
                        VideoThumbnailList();
                    }
                    else if (DialogImgKind.Equals(".jpg")
                     || DialogImgKind.Equals(".jpeg")
                     || DialogImgKind.Equals(".png")
                     || DialogImgKind.Equals(".bmp"))
                    {
                        Add_Mp4Img(1);
                        switch (_Mode)
                        {
                            case 1:
                                StartCreateImageThumbnailList(_ImagePath_now, auraLite2LCDMain._LcdUIImageCollection, auraLite2LCDMain._LcdUIImageCache);
                                break;
                            case 2:
                                StartCreateImageThumbnailList(_ImagePath_now, auraKKLCDMain._LcdUIImageCollection, auraKKLCDMain._LcdUIImageCache);
                                break;
                        }

                    }
                    Console.WriteLine(GallaRo.OEMManager.Current.APP_NAME + ": OpenFile_Back filePath " + filePath);
                    Console.WriteLine(GallaRo.OEMManager.Current.APP_NAME + ": OpenFile_Back extension " + DialogImgKind);
                    SetOpen_Brightness_Rotation(4);
                }

            }
        }

        private void Button_Click_Apply2(object sender, RoutedEventArgs e)
        {
        }
        /// <summary>
        /// Returns when the selection is already applied or the selected tile has no path.
        /// Otherwise the old tile is unlocked, the new one locked and remembered, and its file
        /// starts streaming and is saved as the background.
        /// </summary>
        private void Button_Click_Apply(object sender, RoutedEventArgs e)
        {
            if (radioButtonOd == radioButtonNw)
            {
                return;
            }

            if (radioButtonNw == null || radioButtonNw.Tag == null)
            {
                return;
            }
            if (radioButtonOd != null)
            {
                SetTileLockState(radioButtonOd, 1);
            }
            SetTileLockState(radioButtonNw, 2);
            radioButtonOd = radioButtonNw;

            string file = radioButtonOd.Tag.ToString();
            Console.WriteLine(GallaRo.OEMManager.Current.APP_NAME + ": radioButtonOd " + file);
            if (File.Exists(file))
            {
                // Not awaited; the path is saved immediately after the stream is requested.
                PlayStreamBGFile(file, nLCDDisplayWidth, nLCDDisplayHeight);
                strClockBGImageFile = file;
                settingsManager.SetStringValue("ClockBGImageFile", strClockBGImageFile);
            }
        }
        /// <summary>
        /// State 1 unlocks a tile: it unchecks it, restores the delete or non-deletable style, and
        /// removes then re-adds the delete handler so it is never attached twice. State 2 locks the
        /// tile and detaches the delete handler chosen by BkInt.
        /// </summary>
        private void SetTileLockState(RadioButton R, int i)
        {
            Grid grid = (Grid)R.Content;
            if (grid == null)
            {
                return;
            }
            // The grid's second child is the delete/lock button added by AddBackgroundTile after the image, so
            // the order there must be kept.
            RadioButton myR = (RadioButton)grid.Children[1];
            if (i == 1)
            {
                R.IsChecked = false;
                myR.Style = (Style)this.FindResource(Path.GetFileName(myR.Tag.ToString()).StartsWith("Default_") ? "RadioButton-LCD-LISTImageDeleteNull" : "RadioButton-LCD-LISTImageDelete");
                if (R.Parent == UniformGrid_Mp4)
                {
                    myR.Click -= RadioButton_Click_DeleteMp4;
                    myR.Click += RadioButton_Click_DeleteMp4;
                }
                else
                {
                    myR.Click -= RadioButton_Click_DeleteImg;
                    myR.Click += RadioButton_Click_DeleteImg;
                }
            }
            if (i == 2)
            {
                myR.Style = (Style)this.FindResource("RadioButton-LCD-LISTImageLock");
                if (BkInt == 1)
                {
                    myR.Click -= RadioButton_Click_DeleteImg;
                }
                if (BkInt == 2)
                {
                    myR.Click -= RadioButton_Click_DeleteMp4;
                }
            }
        }


        /// <summary>
        /// Forwards the state to the mode's page object, fetching it from
        /// Application.Current.Properties the first time; other modes do nothing.
        /// </summary>
        private void SetOpen_Brightness_Rotation(int i)
        {
            if (_Mode == 2)
            {
                if (auraKKLCDMain == null)
                {
                    auraKKLCDMain = (AuraKKLCDMain)System.Windows.Application.Current.Properties["AuraKKLCDMain"];
                }
                if (auraKKLCDMain != null)
                {
                    auraKKLCDMain.Open_Brightness_Rotation_Waiting(i);
                }
            }
            else if (_Mode == 1)
            {
                if (auraLite2LCDMain == null)
                {
                    auraLite2LCDMain = (AuraLite2LCDMain)System.Windows.Application.Current.Properties["AuraLite2LCDMain"];
                }
                if (auraLite2LCDMain != null)
                {
                    auraLite2LCDMain.Open_Brightness_Rotation_Waiting(i);
                }
            }
        }

        #endregion
        #region Slider Ares3
        /// <summary>
        /// Mirrors the slider RGB so SetLcdColor can rebuild the colour after a single channel
        /// changes.
        /// </summary>
        private byte InforColorR = 255;
        private byte InforColorG = 255;
        private byte InforColorB = 255;
        private double InforColorH;

        /// <summary>
        /// Loads a swatch's colour into the three sliders; each value change runs the slider
        /// handlers, which apply the colour to the selected clock part.
        /// </summary>
        private void RadioButtonColorBlock_Click(object sender, RoutedEventArgs e)
        {
            SELLANOR.Themes.RadioButtonColorBlock c = (SELLANOR.Themes.RadioButtonColorBlock)sender;
            SolidColorBrush solidColorBrush = c.Background as SolidColorBrush;
            RectangleInfor_RGB.Fill = solidColorBrush;
            SliderInfor_R.Value = solidColorBrush.Color.R;
            SliderInfor_G.Value = solidColorBrush.Color.G;
            SliderInfor_B.Value = solidColorBrush.Color.B;
        }

        /// <summary>
        /// The slider Tag 1, 2 or 3 picks red, green or blue, and is passed as from = 11, 12 or 13
        /// so the matching text box is updated.
        /// </summary>
        private void SliderInfor_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            int from = Convert.ToInt32(((Slider)sender).Tag);
            double value = ((Slider)sender).Value;
            SetLcdColor(10 + from, from, value, 0);
        }

        /// <summary>
        /// The hue slider uses from = 20, which rebuilds RGB from the hue at full saturation and
        /// value.
        /// </summary>
        private void Slider_Color3_H_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            double value = ((Slider)sender).Value;
            SetLcdColor(20, 0, 0, value);
        }
  
        /// <summary>
        /// Each path detaches the handlers of the sliders it is about to set, so RGB and hue
        /// changes do not feed back into each other, and reattaches them afterwards. Both paths
        /// then set the RGB sliders and apply the colour to the selected clock part.
        /// </summary>
        private void SetLcdColor(int from, int rgb, double v, double h)
        {
            if (from == 20)
            {
                SliderInfor_R.ValueChanged -= SliderInfor_ValueChanged;
                SliderInfor_G.ValueChanged -= SliderInfor_ValueChanged;
                SliderInfor_B.ValueChanged -= SliderInfor_ValueChanged;
                SELLANOR.Class.ColorRGB.RGB result = SELLANOR.Class.ColorRGB.HSVToRGB(new SELLANOR.Class.ColorRGB.HSV(h, 1, 1));
                SliderInfor_R.Value = InforColorR = result.R;
                SliderInfor_G.Value = InforColorG = result.G;
                SliderInfor_B.Value = InforColorB = result.B;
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
                if (rgb == 1)
                {
                    InforColorR = (byte)v;
                }
                if (rgb == 2)
                {
                    InforColorG = (byte)v;
                }
                if (rgb == 3)
                {
                    InforColorB = (byte)v;
                }
                RectangleInfor_RGB.Fill = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, InforColorR, InforColorG, InforColorB));
                if (from == 11)
                {
                    TextBoxInfor_R.Text = InforColorR.ToString();
                }
                if (from == 12)
                {
                    TextBoxInfor_G.Text = InforColorG.ToString();
                }
                if (from == 13)
                {
                    TextBoxInfor_B.Text = InforColorB.ToString();
                }
                if (from == 21)
                {
                    SliderInfor_R.Value = InforColorR;
                }
                if (from == 22)
                {
                    SliderInfor_G.Value = InforColorG;
                }
                if (from == 23)
                {
                    SliderInfor_B.Value = InforColorB;
                }
                SELLANOR.Class.ColorRGB.HSV result2;
                // Recomputing hue from the bytes keeps the hue slider in step with the RGB
                // sliders; its handler is detached, so this does not call back into the from == 20
                // path.
                result2 = SELLANOR.Class.ColorRGB.RGBToHSV(new SELLANOR.Class.ColorRGB.RGB(InforColorR, InforColorG, InforColorB));
                Slider_Color2.Value = result2.H;
                Slider_Color2.ValueChanged += Slider_Color3_H_ValueChanged;

            }
            // WPF raises ValueChanged only when a value actually changes, so equal values raise
            // nothing. At most one extra pass happens, when byte truncation altered a fractional
            // slider value.
            SliderInfor_R.Value = InforColorR;
            SliderInfor_G.Value = InforColorG;
            SliderInfor_B.Value = InforColorB;
            Ch_Slider_Color3_ValueChanged();
        }

        /// <summary>
        /// Attaches a right-click "Save Image" item to the preview grid.
        /// </summary>
        private void SetupContextMenu()
        {
            System.Windows.Controls.ContextMenu contextMenu = new ContextMenu();
            MenuItem saveAsMenuItem = new MenuItem { Header = "Save Image" };
            saveAsMenuItem.Click += SaveImage_Click;
            contextMenu.Items.Add(saveAsMenuItem);
            resizableGrid.ContextMenu = contextMenu;
        }


        /// <summary>
        /// Offers a time-stamped PNG name in the user's Pictures folder, and saves the canvas if
        /// the dialog is confirmed.
        /// </summary>
        private void SaveImage_Click(object sender, RoutedEventArgs e)
        {
            // Ask for the file name before saving
            string defaultFileName = GenerateFileName();

            // Get the user's Pictures folder path
            string psrPath = System.Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);

            Microsoft.Win32.SaveFileDialog saveFileDialog = new Microsoft.Win32.SaveFileDialog
            {
                FileName = defaultFileName,
                DefaultExt = ".png",
                Filter = "PNG files (*.png)|*.png|All files (*.*)|*.*",
                InitialDirectory = psrPath
            };

            if (saveFileDialog.ShowDialog() == true)
            {
                SaveCanvasToFile(canvas, saveFileDialog.FileName);
            }

        }

        /// <summary>
        /// Produces Image_ followed by yyyyMMdd_HHmmss and .png.
        /// </summary>
        private string GenerateFileName()
        {
            // 生成一个默认的文件名，这里使用时间戳
            return $"Image_{DateTime.Now:yyyyMMdd_HHmmss}.png";
        }
        /// <summary>
        /// Re-measures and arranges the canvas at its actual size, renders it at 96 DPI into a
        /// premultiplied BGRA bitmap, and writes it as PNG. Any failure, including a zero-sized
        /// canvas, is reported in a message box.
        /// </summary>
        private void SaveCanvasToFile(System.Windows.Controls.Canvas canvas, string filePath)
        {
            try
            {
                // 获取canvas的宽度和高度
                double width = canvas.ActualWidth;
                double height = canvas.ActualHeight;

                // 创建一个渲染目标位图
                RenderTargetBitmap renderBitmap = new RenderTargetBitmap((int)width, (int)height, 96d, 96d, PixelFormats.Pbgra32);

                // 渲染canvas到RenderTargetBitmap
                canvas.Measure(new System.Windows.Size(width, height));
                canvas.Arrange(new Rect(new System.Windows.Size(width, height)));
                renderBitmap.Render(canvas);

                // 创建BitmapEncoder并添加BitmapFrame
                BitmapEncoder encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(renderBitmap));

                // 保存位图到指定文件
                using (FileStream fileStream = new FileStream(filePath, FileMode.Create))
                {
                    encoder.Save(fileStream);
                }

                System.Windows.MessageBox.Show($"{GallaRo.OEMManager.Current.APP_NAME}: Image saved successfully.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"{GallaRo.OEMManager.Current.APP_NAME}: Failed to save image: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Writes the image's current source as PNG; a source that is not a BitmapSource ends in
        /// the error message.
        /// </summary>
        private void SaveImageToFile(System.Windows.Controls.Image image, string filePath)
        {
            try
            {
                // Convert the image source to a BitmapSource
                BitmapSource bitmap = (BitmapSource)image.Source;

                // Create an encoder and add the BitmapSource
                BitmapEncoder encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmap));

                // Save the image to the specified file
                using (FileStream fileStream = new FileStream(filePath, FileMode.Create))
                {
                    encoder.Save(fileStream);
                }

                System.Windows.MessageBox.Show($"{GallaRo.OEMManager.Current.APP_NAME}: Image saved successfully.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"{GallaRo.OEMManager.Current.APP_NAME}: Failed to save image: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Returns the total number of entries and how many have IsDataLoaded set; an empty cache
        /// gives (0, 0).
        /// </summary>
        private (int totalCount, int loadedCount) GetVideoCacheStatistics(Dictionary<string, VideoData> videoCache)
        {
            int totalCount = videoCache.Count;
            if (totalCount == 0)
            {
                // 如果字典中沒有任何項目，表示還沒有載入影片
                return (0, 0);
            }

            int loadedCount = videoCache.Values.Count(videoData => videoData.IsDataLoaded);

            return (totalCount, loadedCount);
        }
        /// <summary>
        /// async void, so callers do not wait for it. It clears the collection and grid, then
        /// handles each top-level .mp4 no larger than MaxPlayVideoFileSize whose size reads as at
        /// most 1200×540. Each such file gets a cache entry, a tile and a collection item, and
        /// thumbnail loads start 360 ms apart; other files get no tile.
        /// </summary>
        private async void StartCreateVideoThumbnailList(string folderPath, ObservableCollection<VideoData> videoCollection, Dictionary<string, VideoData> videoCache)
        {
            var files = Directory.EnumerateFiles(folderPath, "*.mp4", SearchOption.TopDirectoryOnly).ToList();

            // 先清除旧的集合和控件
            await this.Dispatcher.InvokeAsync(() =>
            {
                videoCollection.Clear();
                UniformGrid_Mp4.Children.Clear();
            });
            Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: StartCreateVideoThumbnailList() :Find:{folderPath} : count: {files.Count}");


            foreach (var file in files)
            {
                // 1) 先看檔案大小，只有不超過上限才允許拿來做縮圖
                long fileSize;
                try
                {
                    var info = new FileInfo(file);
                    fileSize = info.Length;
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: Failed to get file size: " + file + " : " + ex.Message);
                    continue;
                }

                if (fileSize > MaxPlayVideoFileSize)
                {
                    Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: Skip large video (>20MB) in thumbnail list: {file} ({fileSize / (1024 * 1024)} MB)");
                    continue;
                }
                // 2) 取得原始寬高判斷是否「太大」
                // 只有寬 <= 1200、高 <= 540 才做縮圖
                if (GarraDor.GACommonMedia.TryGetVideoInfo(
                        file,
                        out int origW,
                        out int origH,
                        out TimeSpan duration)
                    && origW <= 1200 && origH <= 540)
                {
                    // 先嘗試從 Dictionary 裡找
                    if (!videoCache.TryGetValue(file, out VideoData cacheItem))
                    {
                        // 如果沒有，新增一個項目，預設只設置路徑
                        cacheItem = new VideoData
                        {
                            VideoPath = file,
                            IsDataLoaded = false
                        };
                        videoCache[file] = cacheItem;
                    }
                    // The size is refreshed even for entries already in the shared cache.
                    cacheItem.FileSize = fileSize;
                    // 如果還沒載入資料，先放 placeholder
                    if (!videoCache[file].IsDataLoaded)
                    {
                        System.Windows.Controls.Image image = new System.Windows.Controls.Image
                        {
                            Source = new BitmapImage(new Uri("pack://application:,,,/Img/Common/VDO_placeholder.png"))
                        };
                        AddBackgroundTile(UniformGrid_Mp4, image, 2, file);
                    }
                    await this.Dispatcher.InvokeAsync(() =>
                    {
                        videoCollection.Add(cacheItem);
                    });
                    // 如果還沒載入資料，就丟到 LoadVideosFile（MediaPlayer）非同步做縮圖
                    if (!videoCache[file].IsDataLoaded)
                    {
                        // LoadVideosFile finishes later through MediaPlayer events, so the entry
                        // may still be unloaded when the statistics below are taken.
                        LoadVideosFile(file, videoCache[file], 100);
                        // 避免同時開太多 MediaPlayer
                        await Task.Delay(360);
                    }
                    else
                    {
                        System.Windows.Controls.Image image = new System.Windows.Controls.Image
                        {
                            Source = videoCache[file].Thumbnail
                        };
                        AddBackgroundTile(UniformGrid_Mp4, image, 2, file);
                    }
                }
            }
            (int totalCount, int loadedCount) = GetVideoCacheStatistics(videoCache);
            Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: GetVideoCacheStatistics(): {strMainName}: totalCount:{totalCount} : loadedCount: {loadedCount}");

            // Entries still unloaded after the pass, including ones from earlier runs, are retried
            // through ReloadNoIsDataLoadedVideoCache. The second log is taken before those retries
            // can complete.
            if (totalCount>loadedCount)
            {
                ReloadNoIsDataLoadedVideoCache(videoCache);
                (int totalCount1, int loadedCount1) = GetVideoCacheStatistics(videoCache);
                Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: GetVideoCacheStatistics(): {strMainName}: totalCount:{totalCount1} : loadedCount: {loadedCount1}");
            }
        }
        private void EnumerateVideoCache(Dictionary<string, VideoData> videoCache)
        {
            foreach (var kvp in videoCache)
            {
                string filePath = kvp.Key;
                VideoData videoData = kvp.Value;

                Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: File: {filePath}");
                Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}:   Dimensions: {videoData.Dimensions.Width}x{videoData.Dimensions.Height}");
                Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}:   Duration: {videoData.Duration}");
                Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}:   IsDataLoaded: {videoData.IsDataLoaded}");
            }
        }
        /// <summary>
        /// Iterates a snapshot of the cache so entries can change during the loop; unloaded entries
        /// whose file still exists are reloaded one second apart.
        /// </summary>
        private async void ReloadNoIsDataLoadedVideoCache(Dictionary<string, VideoData> videoCache)
        {
            foreach (var kvp in videoCache.ToList())
            {
                string filePath = kvp.Key;
                VideoData videoData = kvp.Value;
                if (videoData.IsDataLoaded==false && File.Exists(filePath))
                {
                    Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: ReloadNoIsDataLoadedVideoCache({filePath}) : ({videoData.Dimensions.Width}x{videoData.Dimensions.Height} / {videoData.Duration})");

                    LoadVideosFile(filePath, videoData);
                    await Task.Delay(1000);
                }
            }
        }
        /// <summary>
        /// Opens the file in a MediaPlayer and does the work in its events. On MediaOpened, a video
        /// wider than 1921 or taller than 1081 gets a failure image and is flagged as too large.
        /// Otherwise the player seeks to one fifth of the duration and draws that frame scaled to
        /// maxDimension, storing thumbnail, size and duration; MediaFailed stores a failure image.
        /// </summary>
        private void LoadVideosFile(string filePath, VideoData videoCacheItem, int maxDimension = 100)
        {
            string ext = Path.GetExtension(filePath).ToLower();

            if (!File.Exists(filePath))
            {
                Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: File not found.");
                return;
            }


            // 使用 MediaPlayer 解析影片
            MediaPlayer mediaPlayer = new MediaPlayer();
            mediaPlayer.Open(new Uri(filePath, UriKind.Absolute));
            mediaPlayer.MediaOpened += async (sender2, args) =>
            {
                await Task.Delay(100);
                var videoWidth = mediaPlayer.NaturalVideoWidth;
                var videoHeight = mediaPlayer.NaturalVideoHeight;
                // The width correction applies only when the height is exactly 480.
                if(videoWidth<10 || videoWidth>480)
                {
                    if(videoHeight == 480)
                    {
                        // 寬度讀取錯誤時，修正回 480
                        videoWidth = 480;
                    }
                }
                if (videoWidth > 1921 || videoHeight > 1081)
                {
                    Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: Album:LoadVideosFile({filePath}) : Resolution too large ({videoWidth}x{videoHeight}), skip thumbnail.");

                    await this.Dispatcher.InvokeAsync(() =>
                    {
                        BitmapImage placeholder = new BitmapImage();
                        placeholder.BeginInit();
                        placeholder.UriSource = new Uri("pack://application:,,,/Img/Common/FAIL_placeholder.png");
                        placeholder.EndInit();
                        videoCacheItem.Thumbnail = placeholder;
                        videoCacheItem.Dimensions = (videoWidth, videoHeight);
                        videoCacheItem.Duration = TimeSpan.Zero;
                        videoCacheItem.IsDataLoaded = true;
                        videoCacheItem.IsResolutionTooLarge = true;

                        // Tiles are found by their Tag path, and the first Image inside the tile
                        // grid receives the new picture.
                        var radioButton = UniformGrid_Mp4.Children.OfType<RadioButton>().FirstOrDefault(rb => rb.Tag as string == filePath);
                        if (radioButton != null)
                        {
                            if (radioButton.Content is Grid grid && grid.Children.Count > 0)
                            {
                                var image = grid.Children.OfType<System.Windows.Controls.Image>().FirstOrDefault();
                                if (image != null)
                                    image.Source = videoCacheItem.Thumbnail;
                            }

                            radioButton.ToolTip = $"Filename: {Path.GetFileName(filePath)}" +
                                         $"\nResolution too large: {videoWidth}x{videoHeight} (skipped)";
                        }
                    });

                    mediaPlayer.Close();
                    return;
                }


                // 安全取得影片總長度
                TimeSpan videoDuration = mediaPlayer.NaturalDuration.HasTimeSpan
                    ? mediaPlayer.NaturalDuration.TimeSpan
                    : TimeSpan.Zero;

                // Scales so the longer side fits maxDimension; for example, 640×360 at 100 gives
                // scale 0.15625 and a 100×56 thumbnail.
                double scale = Math.Min((double)maxDimension / videoWidth, (double)maxDimension / videoHeight);
                int scaledWidth = (int)(videoWidth * scale);
                int scaledHeight = (int)(videoHeight * scale);

                // 取影片 1/5 時刻作為影片縮圖
                double targetMs = videoDuration.TotalMilliseconds / 5.0;

                // An unknown duration seeks to the start. A 10 s clip seeks to 2000 ms, and the
                // 200 ms wait gives the frame time to appear before it is drawn.
                mediaPlayer.Position = TimeSpan.FromMilliseconds(targetMs);
                await Task.Delay(200);

                // 創建 RenderTargetBitmap 
                RenderTargetBitmap renderTargetBitmap = new RenderTargetBitmap(
                    scaledWidth,
                    scaledHeight,
                    96d, 96d,
                    System.Windows.Media.PixelFormats.Default);

                // 畫在 DrawingVisual 上，再繪製到 RenderTargetBitmap
                DrawingVisual visual = new DrawingVisual();
                using (DrawingContext dc = visual.RenderOpen())
                {
                    dc.DrawVideo(mediaPlayer, new Rect(0, 0, scaledWidth, scaledHeight));
                }
                renderTargetBitmap.Render(visual);
                renderTargetBitmap.Freeze();

                await this.Dispatcher.InvokeAsync(() =>
                {
                    try
                    {
                        videoCacheItem.Thumbnail = ConvertRenderTargetBitmapToBitmapImage(renderTargetBitmap);
                        videoCacheItem.Dimensions = (videoWidth, videoHeight);
                        videoCacheItem.Duration = videoDuration;
                        videoCacheItem.IsDataLoaded = true;
                        videoCacheItem.IsResolutionTooLarge = false;
                        Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: Album:" + "LoadVideosFile(" + filePath + ") : Success (" + scaledWidth + "x" + scaledHeight + " : " + videoCacheItem.Duration + ")");

                        // **更新 UniformGrid 中對應的 RadioButton**
                        var radioButton = UniformGrid_Mp4.Children
                                                        .OfType<RadioButton>()
                                                        .FirstOrDefault(rb => rb.Tag as string == filePath);
                        if (radioButton != null)
                        {
                            if (radioButton.Content is Grid grid && grid.Children.Count > 0)
                            {
                                var image = grid.Children.OfType<System.Windows.Controls.Image>().FirstOrDefault();
                                if (image != null)
                                {
                                    image.Source = videoCacheItem.Thumbnail;
                                }
                            }

                            // 設置 ToolTip 顯示影片尺寸和時長
                            radioButton.ToolTip = $"Filename: {Path.GetFileName(filePath)}\n" +
                                                  $"Dimensions: {videoCacheItem.Dimensions.Width}x{videoCacheItem.Dimensions.Height}\n" +
                                                  $"Duration: {videoCacheItem.Duration}";
                        }
                    }
                    finally
                    {
                        // 使用完畢後關閉 MediaPlayer
                        mediaPlayer.Close();
                    }
                });
            };

            // Marks the entry as loaded with a failure image so the reload pass does not try it
            // again; its dimensions and duration are left unchanged.
            mediaPlayer.MediaFailed += (sender2, args) =>
            {
                this.Dispatcher.Invoke(() =>
                {
                    Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: Album:" + "LoadVideosFile(" + filePath + ") : Failed to load video: " + args.ErrorException.Message);
                    BitmapImage placeholder = new BitmapImage();
                    placeholder.BeginInit();
                    placeholder.UriSource = new Uri("pack://application:,,,/Img/Common/FAIL_placeholder.png");
                    placeholder.EndInit();
                    videoCacheItem.Thumbnail = placeholder;
                    videoCacheItem.IsDataLoaded = true;
                    // **更新 UniformGrid 中對應的 RadioButton**
                    var radioButton = UniformGrid_Mp4.Children
                                                    .OfType<RadioButton>()
                                                    .FirstOrDefault(rb => rb.Tag as string == filePath);
                    if (radioButton != null)
                    {
                        if (radioButton.Content is Grid grid && grid.Children.Count > 0)
                        {
                            var image = grid.Children.OfType<System.Windows.Controls.Image>().FirstOrDefault();
                            if (image != null)
                            {
                                image.Source = videoCacheItem.Thumbnail;
                            }
                        }
                    }
                    CleanupMediaPlayer(mediaPlayer);
                });
            };
            mediaPlayer.Play();
        }

        /// <summary>
        /// Round-trips through PNG so the result is a BitmapImage. OnLoad reads the stream fully
        /// before it is disposed, and Freeze lets other threads use the result.
        /// </summary>
        private BitmapImage ConvertRenderTargetBitmapToBitmapImage(RenderTargetBitmap renderTargetBitmap)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(renderTargetBitmap));
                encoder.Save(stream);
                stream.Position = 0;

                BitmapImage bitmapImage = new BitmapImage();
                bitmapImage.BeginInit();
                bitmapImage.StreamSource = stream;
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImage.EndInit();
                bitmapImage.Freeze();

                return bitmapImage;
            }
        }
        private void CleanupMediaPlayer(MediaPlayer mediaPlayer)
        {
            mediaPlayer.Close();
        }

        /// <summary>
        /// async void. Lists supported files on a pool thread, then clears the grid and collection
        /// and adds a tile with a shared placeholder for each file. Thumbnails then load with at
        /// most five running at once, and each tile is updated when its load ends.
        /// </summary>
        private async void StartCreateImageThumbnailList(string folderPath, ObservableCollection<ImageData> imageCollection, Dictionary<string, ImageData> imageCache)
        {
            // 1) 先讀資料夾內支援格式的檔案
            var supportedExtensions = new[] { "*.png", "*.jpg", "*.jpeg", "*.bmp" };
            // 取得檔案清單 (背景執行，避免阻塞UI)
            var files = await Task.Run(() =>
                supportedExtensions
                    .SelectMany(ext => Directory.EnumerateFiles(folderPath, ext, SearchOption.TopDirectoryOnly))
                    .Distinct()
                    .ToList()
            );

            // 2) 先清除舊資料 (UI Thread)
            await Dispatcher.InvokeAsync(() =>
            {
                imageCollection.Clear();
                UniformGrid_Img.Children.Clear();
            });

            Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: Clock: StartCreateImageThumbnailList: Found {files.Count} files in {folderPath}");

            // 3) 預先建立一個Placeholder (只做一次)
            var placeholderImageSource = new BitmapImage(
                new Uri("pack://application:,,,/Img/Common/IMG_placeholder.png"));

            // 用一個HashSet 避免重複處理同一路徑
            HashSet<string> processedFiles = new HashSet<string>();

            // 4) 先把縮圖先放到UI，但不立即載入檔案
            foreach (var file in files)
            {
                // Distinct already removes repeated paths; the set also guards this loop.
                if (!processedFiles.Add(file)) continue;

                // 4.1) Dictionary & Placeholder
                if (!imageCache.TryGetValue(file, out ImageData imageData))
                {
                    imageData = new ImageData
                    {
                        ImagePath = file,
                        IsDataLoaded = false,
                        Thumbnail = placeholderImageSource
                    };
                    imageCache[file] = imageData;
                }

                // 4.2) 對應 RadioButton
                await Dispatcher.InvokeAsync(() =>
                {
                    var radioButton = UniformGrid_Img.Children
                                        .OfType<System.Windows.Controls.RadioButton>()
                                        .FirstOrDefault(rb => rb.Tag as string == file);
                    if (radioButton == null)
                    {
                        // 建立預設Image並呼叫AddBackgroundTile
                        var image = new System.Windows.Controls.Image
                        {
                            Source = imageData.IsDataLoaded ? imageData.Thumbnail : placeholderImageSource,
                            Stretch = Stretch.Uniform
                        };
                        // A new tile shows the cached thumbnail when an earlier pass already
                        // loaded it, and the placeholder otherwise.
                        AddBackgroundTile(UniformGrid_Img, image, 1, file, false);
                    }
                    else
                    {
                        if (imageData.IsDataLoaded)
                        {
                            var grid = radioButton.Content as Grid;
                            if (grid != null && grid.Children.Count > 0)
                            {
                                var innerImage = grid.Children.OfType<System.Windows.Controls.Image>().FirstOrDefault();
                                if (innerImage != null)
                                    innerImage.Source = imageData.Thumbnail;
                            }
                        }
                    }

                    // The check keeps a shared cache entry from being listed twice.
                    if (!imageCollection.Contains(imageData))
                        imageCollection.Add(imageData);
                });
            }

            // 5) 背景非同步、平行載入圖片縮圖
            var semaphore = new SemaphoreSlim(5); // 最大平行數5
            // Each task waits on the semaphore and releases it in finally, so a failing load still
            // frees its slot.
            var tasks = files.Select(async file =>
            {
                await semaphore.WaitAsync();
                try
                {
                    if (imageCache.TryGetValue(file, out var imgData) && !imgData.IsDataLoaded)
                    {
                        // LoadImageFile runs on a pool thread and posts its own tile update; this
                        // task then updates the tile again, including the tooltip.
                        await Task.Run(() => LoadImageFile(file, imgData, 80));
                        
                        // 更新對應的 RadioButton
                        await Dispatcher.InvokeAsync(() =>
                        {
                            var radioButton = UniformGrid_Img.Children
                                              .OfType<System.Windows.Controls.RadioButton>()
                                              .FirstOrDefault(rb => rb.Tag as string == file);
                            if (radioButton != null)
                            {
                                var grid = radioButton.Content as Grid;
                                if (grid != null && grid.Children.Count > 0)
                                {
                                    var innerImage = grid.Children.OfType<System.Windows.Controls.Image>().FirstOrDefault();
                                    if (innerImage != null)
                                        innerImage.Source = imgData.Thumbnail;
                                }
                                // 更新 ToolTip (顯示Dimensions)
                                radioButton.ToolTip = $"Filename: {Path.GetFileName(file)}\n"
                                                    + $"Dimensions: {imgData.Dimensions.Width}x{imgData.Dimensions.Height}";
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

            Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: Clock: StartCreateImageThumbnailList: All files processed.");
        }


        /// <summary>
        /// Runs on a pool thread. The file is opened once to read its size, then decoded again at
        /// thumbnail size with OnLoad and frozen, so the file is not held and the result can be
        /// used on the UI thread. For example, 640×320 at 80 gives scale 0.125 and an 80×40
        /// thumbnail; Dimensions stores this thumbnail size.
        /// </summary>
        private void LoadImageFile(string filePath, ImageData imageCacheItem, int maxDimension = 80)
        {
            try
            {
                // 1) 取得原始影像尺寸
                int originalWidth, originalHeight;
                using (System.Drawing.Image img = System.Drawing.Image.FromFile(filePath))
                {
                    originalWidth = img.Width;
                    originalHeight = img.Height;
                }

                // 2) 計算縮放後尺寸
                double scale = Math.Min((double)maxDimension / originalWidth,
                                        (double)maxDimension / originalHeight);

                int newWidth = (int)(originalWidth * scale);
                int newHeight = (int)(originalHeight * scale);

                // 3) 配合 DecodePixelWidth/Height 解碼縮圖，同時 Freeze
                BitmapImage thumbBitmap = new BitmapImage();
                thumbBitmap.BeginInit();
                thumbBitmap.UriSource = new Uri(filePath);
                // 在背景執行緒載入 → 搭配 CacheOption.OnLoad 避免鎖檔
                thumbBitmap.CacheOption = BitmapCacheOption.OnLoad;

                thumbBitmap.CreateOptions = BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile;

                thumbBitmap.DecodePixelWidth = newWidth;
                thumbBitmap.DecodePixelHeight = newHeight;

                thumbBitmap.EndInit();
                thumbBitmap.Freeze(); // 讓它成為 cross-thread 可共用的 Immutable

                // 4) 更新快取
                imageCacheItem.Thumbnail = thumbBitmap;
                imageCacheItem.Dimensions = (newWidth, newHeight);
                imageCacheItem.IsDataLoaded = true;
                Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: LoadImageFile({filePath}) : Success to get image data ({newWidth}x{newHeight})");

                // 5) 更新 UI
                this.Dispatcher.InvokeAsync(() =>
                {
                    var radioButton = UniformGrid_Img.Children
                                        .OfType<System.Windows.Controls.RadioButton>()
                                        .FirstOrDefault(rb => rb.Tag as string == filePath);

                    if (radioButton != null)
                    {
                        var grid = radioButton.Content as Grid;
                        if (grid != null && grid.Children.Count > 0)
                        {
                            var image = grid.Children.OfType<System.Windows.Controls.Image>().FirstOrDefault();
                            if (image != null)
                            {
                                image.Source = imageCacheItem.Thumbnail;
                                image.Stretch = System.Windows.Media.Stretch.Uniform;
                            }
                        }

                        radioButton.ToolTip = $"Filename: {Path.GetFileName(filePath)}\n"
                                            + $"Dimensions: {imageCacheItem.Dimensions.Width}x{imageCacheItem.Dimensions.Height}";
                    }
                });
            }
            catch (Exception ex)
            {
                // On failure only the thumbnail is swapped for the failure image, and IsDataLoaded
                // stays false.
                Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: LoadImageFile(" + filePath + ") : Failed to load image: " + ex.Message);
                // 更新為Failure 圖, 仍採用 OnLoad + Freeze
                this.Dispatcher.Invoke(() =>
                {
                    BitmapImage placeholder = new BitmapImage();
                    placeholder.BeginInit();
                    placeholder.UriSource = new Uri("pack://application:,,,/Img/Common/FAIL_placeholder.png");
                    placeholder.CacheOption = BitmapCacheOption.OnLoad;
                    placeholder.EndInit();
                    placeholder.Freeze();

                    imageCacheItem.Thumbnail = placeholder;
                });
            }
        }


        /// <summary>
        /// Unlocks the previously applied tile, then locks every image or video tile whose path
        /// equals s (trimmed, case-insensitive) and unlocks the rest. radioButtonOd is not changed
        /// here.
        /// </summary>
        public void BkListIsChecked(string s)
        {
            if (radioButtonOd != null)
            {
                SetTileLockState(radioButtonOd, 1);
            }

            foreach (var item in UniformGrid_Img.Children)
            {
                if (item is RadioButton radioButton)
                {
                    if (radioButton.Tag != null)
                    {
                        Console.WriteLine(String.Format("{0}: UniformGrid_Img {1}", GallaRo.OEMManager.Current.APP_NAME, radioButton.Tag));
                        if (radioButton.Tag.ToString().Trim().Equals(s.Trim(), StringComparison.OrdinalIgnoreCase))
                        {
                            Console.WriteLine(String.Format("{0}: UniformGrid_Img {1} same as(1)", GallaRo.OEMManager.Current.APP_NAME, radioButton.Tag));
                            SetTileLockState(radioButton, 2);
                        }
                        else if (radioButton.Tag.ToString().Equals(s, StringComparison.OrdinalIgnoreCase))
                        {
                            Console.WriteLine(String.Format("{0}: UniformGrid_Img {1} same as(2)", GallaRo.OEMManager.Current.APP_NAME, radioButton.Tag));
                            SetTileLockState(radioButton, 2);
                        }
                        else
                        {
                            SetTileLockState(radioButton, 1);
                        }
                    }
                }
            }
            foreach (var item in UniformGrid_Mp4.Children)
            {
                if (item is RadioButton radioButton)
                {
                    Console.WriteLine(radioButton.Tag);
                    if (radioButton.Tag != null)
                    {
                        Console.WriteLine(String.Format("{0}: UniformGrid_Mp4 {1}", GallaRo.OEMManager.Current.APP_NAME, radioButton.Tag));
                        if (radioButton.Tag.ToString().Trim().Equals(s.Trim(), StringComparison.OrdinalIgnoreCase))
                        {
                            SetTileLockState(radioButton, 2);
                        }
                        else
                        {
                            SetTileLockState(radioButton, 1);
                        }
                    }
                }
            }
        }

        #endregion
    }
}
