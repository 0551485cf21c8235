/*
 * Renders a month calendar for a USB LCD, lays it over a background picture, previews it in
 * MonthlyCalendar_Grid and sends it to the device through the HIDB54E_B550 messenger. The
 * constructor maps the product id to resource folders, LCD sizes and a main object taken from
 * Application.Current.Properties. StartTheme must follow to load registry settings, start the
 * 30-second timer and draw. Each redraw runs CreateDynamicCalendarImage_Common and
 * UpdateCalendar_And_Background, which feeds ProcessStreamVideo_NewFrame for the device and
 * UpdateCalendarOnWPF for the preview. Five exclusive flags pick the calendar part the color
 * picker edits, and Button_Click_Apply commits a color or a background tile, redraws and saves it.
 */
using System;
using System.Windows;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Threading;
using System.IO;
using WinForms = System.Windows.Forms;
using GallaRo;
using SELLANOR.Common;
using WinDrawColor = System.Drawing.Color;
using WPFColor = System.Windows.Media.Color;
using WPFMedia = System.Windows.Media;
using System.Collections.Generic;
using System.Windows.Media.Imaging;
using SWM = System.Windows.Media;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows.Input;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using DalsaVio;

namespace SELLANOR.Page.MainLCDDisplay
{
    public partial class CalendarStreamLiteTheme : System.Windows.Controls.UserControl
    {
        private int _Style;
        /// <summary>
        /// Chooses the main object used by the constructor, FindPage_Img and
        /// SetOpen_Brightness_Rotation: 1 selects AuraLite2LCDMain and 2 selects AuraKKLCDMain. Any
        /// other value leaves those three paths doing nothing.
        /// </summary>
        private int _Mode = 0;
        private static readonly long MaxPlayVideoFileSize = 26214400;
        /// <summary>
        /// Byte limit checked in Button_Click_Add. A file strictly larger than this is refused with
        /// a message box before ConvertDialog opens. A file of exactly this size still passes.
        /// </summary>
        private static readonly long MaxConvertFileSize = 524288000;
        private Main winmain;
        /// <summary>
        /// Cached main objects. Each is read lazily from Application.Current.Properties under its
        /// own key and stays null if that entry is missing. Once a field is non-null it is reused,
        /// so a later change to the Properties entry is not picked up. The cast throws if the entry
        /// holds a different type.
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

        /// <summary>
        /// Handle resources by PID
        /// </summary>
        /// <param name="pid"></param>
        public void GetResourceAndHandle_By_PID(string pid)
        {
            // Maps the product id to a resolution folder and to one main object, whose video
            // collection and cache become the _now fields. An unknown pid still sets both folder
            // paths but leaves strMainName and the two _now fields as they were.
            string resolution = DeviceResolutionMap.GetResolutionByPid(pid);

            // Both paths take the form "<resource folder>\<resolution>\video" or "\image". The
            // image path is later used by LoadSettings for the default wallpaper, by Add_Mp4Img as
            // the copy target, and by FindPage_Img as the folder to scan.
            _VideoPath_now = System.IO.Path.Combine(AppLocalPaths.ResourceFolder, resolution, "video");
            _ImagePath_now = System.IO.Path.Combine(AppLocalPaths.ResourceFolder, resolution, "image");
            switch (pid)
            {
                case "B53D":
                    strMainName = "ChioneLCDMain";
                    // The object is fetched only while the field is null, so repeated calls with
                    // the same pid cost one dictionary lookup at most.
                    if (chioneLCDMain == null)
                    {
                        chioneLCDMain = (ChioneLCDMain)System.Windows.Application.Current.Properties["ChioneLCDMain"];
                    }
                    if (chioneLCDMain != null)
                    {
                        // Only references are assigned, so the _now fields and the main object
                        // point at the same collection and dictionary instances, and a change made
                        // through either side is seen by both.
                        _LcdUIVideoCollection_now = chioneLCDMain._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = chioneLCDMain._LcdUIVideoCache;
                    }
                    break;
                case "B53B":
                    strMainName = "BoreasLCDMain";
                    if (boreasLCDMain == null)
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
                    if (auraLCDMain == null)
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
                    // From this case on (B548, B54C, B54B, B54F, B54E, B550) the flag is cleared.
                    // B53D, B53B, B547 and B551 leave it unchanged.
                    bEnableChatGPT = false;
                    strMainName = "AtlasLCDMain";
                    if (atlasLCDMain == null)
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
                    if (chioneLCD5Main == null)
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
                    if (chioneLCD6Main == null)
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
                    if (chioneLCD4Main == null)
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
                    if (auraLite2LCDMain == null)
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
                    if (auraKKLCDMain == null)
                    {
                        auraKKLCDMain = (AuraKKLCDMain)System.Windows.Application.Current.Properties["AuraKKLCDMain"];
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
        /// Handle resources by Style and ID
        /// </summary>
        /// <param name="style"></param>
        /// <param name="mode"></param>
        /// <param name="pid"></param>
        public void GetResourceAndHandle_By_StyleAndID(int style, int mode, string pid)
        {
            // Only the two resource folders depend on pid here; which main object is attached
            // depends on style alone. Styles 1, 2, 3 and 9 keep the flag as it was, while styles 4
            // to 8 clear it. Style 8 clears it even when mode leaves no object selected.
            string resolution = DeviceResolutionMap.GetResolutionByPid(pid);

            _VideoPath_now = System.IO.Path.Combine(AppLocalPaths.ResourceFolder, resolution, "video");
            _ImagePath_now = System.IO.Path.Combine(AppLocalPaths.ResourceFolder, resolution, "image");
            // Same mapping keyed by style. Style 8 defers to mode, and modes 0 and 3 select no
            // main object.
            switch (style)
            {
                case 1:
                    strMainName = "ChioneLCDMain";
                    if (chioneLCDMain == null)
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
                    if (boreasLCDMain == null)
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
                    if (auraLCDMain == null)
                    {
                        auraLCDMain = (AuraLCDMain)System.Windows.Application.Current.Properties["AuraLCDMain"];
                    }
                    if (auraLCDMain != null)
                    {
                        _LcdUIVideoCollection_now = auraLCDMain._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = auraLCDMain._LcdUIVideoCache;
                    }
                    break;
                case 9:
                    strMainName = "AIAuraLCDMain";
                    if (AIauraLCDMain == null)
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
                    bEnableChatGPT = false;
                    strMainName = "AtlasLCDMain";
                    if (atlasLCDMain == null)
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
                    if (chioneLCD5Main == null)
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
                    if (chioneLCD6Main == null)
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
                    if (chioneLCD4Main == null)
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
                    bEnableChatGPT = false;
                    switch (mode)
                    {
                        case 0:
                            break;
                        case 1:
                            strMainName = "AuraLite2LCDMain";
                            if (auraLite2LCDMain == null)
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
                            if (auraKKLCDMain == null)
                            {
                                auraKKLCDMain = (AuraKKLCDMain)System.Windows.Application.Current.Properties["AuraKKLCDMain"];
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
            }
        }
        /// <summary>
        /// Device link, set by the constructor and replaced by StartTheme only when a non-null
        /// messenger is passed. Most send paths call Status() before sending.
        /// </summary>
        private HIDB54E_B550 _messenger;
        /// <summary>
        /// Picks the scaling branch in RenderFrameForLcd. Any value other than FillCrop or
        /// FitNoUpscale takes the Fit branch.
        /// </summary>
        private VideoScaleMode _videoScaleMode;
        /// <summary>
        /// Pending play records. AddMyLCDPlayData appends entries, and ProcessLCDPlayCallback
        /// removes the matched entry together with every entry sent before it.
        /// </summary>
        private List<MyLCDPlayData> MyLCDPlayDataList = new List<MyLCDPlayData>();
        /// <summary>
        /// Used by PlayBGFile: 0 resizes the picture onto a black fill, and any other value resizes
        /// and crops it.
        /// </summary>
        private int nCropMethod = 1;
        private int nLCDJpegQuality = 50;
        /// <summary>
        /// Default 480×480. SetLCDSize overwrites both with the truncated real LCD size, and they
        /// then size every background resize, calendar render and device frame.
        /// </summary>
        public int nLCDDisplayWidth = 480;
        public int nLCDDisplayHeight = 480;

        /// <summary>
        /// Created once by LoadSettings under a registry key built from the application name and
        /// the USB pid. Until then the color and tile handlers skip their writes where they check
        /// for null.
        /// </summary>
        private GACommonRegSettingsManager settingsManager;

        /// <summary>
        /// lCurrentQueueSN keeps the serial returned by the latest send. lProcessQueueSN keeps the
        /// serial carried by the latest device callback, except brightness and rotation query
        /// replies.
        /// </summary>
        private long lCurrentQueueSN = 0;
        private long lProcessQueueSN = 0;

        /// <summary>
        /// Geometry from SetLCDSize, passed to CreateDynamicCalendarImage and used by the _org
        /// renderer. All four stay 0 if SetLCDSize matches none of its width cases.
        /// </summary>
        private int canvasWidth;
        private int canvasHeight;
        private int cellWidth;
        private int cellHeight;
        /// <summary>
        /// Three-letter names are used for widths 480, 960, 1480 and 2240, and two-letter names for
        /// widths up to 320.
        /// </summary>
        private string[] daysOfWeek480 = { "SUN", "MON", "TUE", "WED", "THU", "FRI", "SAT" };
        private string[] daysOfWeek272 = { "Su", "Mo", "Tu", "We", "Th", "Fr", "Sa" };
        /// <summary>
        /// Points at one of the two arrays above. It stays null when SetLCDSize matches no width
        /// case.
        /// </summary>
        private string[] daysOfWeek;

        private string[] filesOSD;

        /// <summary>
        /// Set to today's date by DayCheckerWithTimer and advanced by HasOneDayPassed.
        /// </summary>
        private DateTime lastCheckedDate;
        /// <summary>
        /// The 30-second redraw timer. StopClock stops it and sets it to null so a restart creates
        /// a fresh one.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer timerCheck;
        private System.Windows.Threading.DispatcherTimer TimeoutPlayTimer;
        private string StrImageFolder;
        private System.Drawing.SolidBrush BrushHourHand;

        private bool bEnableChatGPT;

        private double scale = 1.0;

        private string strUSB_pid = "";

        private string _VideoPath_now = "";
        private string _ImagePath_now = "";
        public Dictionary<string, VideoData> _LcdUIVideoCache_now = new Dictionary<string, VideoData>();
        public ObservableCollection<VideoData> _LcdUIVideoCollection_now = new ObservableCollection<VideoData>();
        public Dictionary<string, ImageData> _LcdUIImageCache_now = new Dictionary<string, ImageData>();
        public ObservableCollection<ImageData> _LcdUIImageCollection_now = new ObservableCollection<ImageData>();
        private string strMainName = "";

        /// <summary>
        /// Values from DeviceResolutionMap.GetLCDUIResourceByPid. Only the real size drives
        /// SetLCDSize; the process size and frame rate are just stored.
        /// </summary>
        private double nRealLCDWidth;
        private double nRealLCDHeight;
        private double nProcessWidth;
        private double nProcessHeight;
        private double nFPS;
        /// <summary>
        /// Background picture path, stored under "CalendarBGImageFile". AddBackgroundTile compares
        /// it with each tile's path to decide which tile shows as locked.
        /// </summary>
        private string strCalendarBGImageFile;
        /// <summary>
        /// PNG bytes saved by SendImageToLCD when needUpdate is set. LoadSettings sends them to the
        /// device whenever they were found in the registry.
        /// </summary>
        private byte[] calendarOSDimageBuffer;
        /// <summary>
        /// Calendar part colors. A null brush makes the converters fall back to white text, gray
        /// for other-month days and red for the today cell.
        /// </summary>
        System.Windows.Media.SolidColorBrush TodayBrush;
        System.Windows.Media.SolidColorBrush PreviousMonthBrush;
        System.Windows.Media.SolidColorBrush NextMonthBrush;
        System.Windows.Media.SolidColorBrush ThisYearBrush;
        System.Windows.Media.SolidColorBrush ThisMonthBrush;
        System.Windows.Media.SolidColorBrush ThisWeekBrush;
        System.Windows.Media.SolidColorBrush ThisDayBrush;

        private static readonly SWM.SolidColorBrush Red;

        private string imagePath = string.Empty;
        /// <summary>
        /// Captured when the instance is created, so it keeps that date rather than following the
        /// clock.
        /// </summary>
        private DateTime setcurrentDate = DateTime.Today;
        /// <summary>
        /// An empty array lets FindPage_Img rebuild the tile list. RadioButton_Click_DeleteImg
        /// resets it to empty before asking for that rebuild.
        /// </summary>
        private string[] imageFiles = new string[0];
        private double InforColorH;

        /// <summary>
        /// GetDeviceCaps with the index LOGPIXELSX or LOGPIXELSY returns the logical DPI of a
        /// device context, for example 96 or 120.
        /// </summary>
        [DllImport("gdi32.dll")]
        private static extern int GetDeviceCaps(IntPtr hdc, int nIndex);
        private const int LOGPIXELSX = 88;
        private const int LOGPIXELSY = 90;
        /// <summary>
        /// calendarTimer belongs to StartCalendarTimer; dateChangeTimer and currentDate belong to
        /// DateChangeTimer_Tick.
        /// </summary>
        DispatcherTimer calendarTimer;
        private DateTime currentDate;
        private DispatcherTimer dateChangeTimer;
        private bool bStreamVideo;
        /// <summary>
        /// Serializes VideoCallbackVideo_NewFrame, so latestStreamBitmap is never disposed while
        /// another frame is being encoded or sent.
        /// </summary>
        private readonly object frameLock = new object();
        /// <summary>
        /// Owned by this control. Each new frame disposes the previous bitmap before replacing it.
        /// </summary>
        private Bitmap latestStreamBitmap;

        // 在類的成員變數區新增
        private Bitmap _desktopCanvas;
        private Graphics _desktopGraphics;
        private int _desktopCanvasW;
        private int _desktopCanvasH;

        /// <summary>
        /// Long-lived Graphics over _desktopCanvas. EnsureDesktopCanvas recreates both whenever the
        /// requested size changes.
        /// </summary>
        private Graphics _desktopG;

        /// <summary>
        /// InitializeComponent must run first, because SetLCDSize writes to MonthlyCalendar_Grid.
        /// The constructor resolves folders and sizes but draws nothing; StartTheme loads settings
        /// and renders.
        /// </summary>
        public CalendarStreamLiteTheme(HIDB54E_B550 messenger, int Style, int mode = 0, string szPID = "")
        {
            InitializeComponent();
            _messenger = messenger;
            _Style = Style;
            _Mode = mode;
            strUSB_pid = szPID;

            // Runs before StartTheme calls LoadSettings, which needs _ImagePath_now to build the
            // default wallpaper path.
            GetResourceAndHandle_By_PID(strUSB_pid);

            // Returns the physical LCD size, a processing size and a frame rate for the pid.
            var (RealLCDWidth, RealLCDHeight, LCDWidth, LCDHeight, fps) = DeviceResolutionMap.GetLCDUIResourceByPid(strUSB_pid);

            nRealLCDWidth = (double)RealLCDWidth;
            nRealLCDHeight = (double)RealLCDHeight;

            nProcessWidth = (double)LCDWidth;
            nProcessHeight = (double)LCDHeight;

            nFPS = (double)fps;
            SetLCDSize(nRealLCDWidth, nRealLCDHeight);

            // For modes 1 and 2 this overrides the strMainName chosen from the pid and fetches
            // that object for SetOpen_Brightness_Rotation and FindPage_Img. The _now collections
            // set from the pid are not reassigned here.
            switch (_Mode)
            {
                case 1:
                    strMainName = "AuraLite2LCDMain";
                    if (auraLite2LCDMain == null)
                    {
                        auraLite2LCDMain = (AuraLite2LCDMain)System.Windows.Application.Current.Properties["AuraLite2LCDMain"];
                    }
                    break;
                case 2:
                    strMainName = "AuraKKLCDMain";
                    if (auraKKLCDMain == null)
                    {
                        auraKKLCDMain = (AuraKKLCDMain)System.Windows.Application.Current.Properties["AuraKKLCDMain"];
                    }
                    break;
            }
        }
        private void SetLCDSize(double width, double height)
        {
            nLCDDisplayWidth = (int)width;
            nLCDDisplayHeight = (int)height;

            MonthlyCalendar_Grid.Width = nLCDDisplayWidth;
            MonthlyCalendar_Grid.Height = nLCDDisplayHeight;

            // Widths are compared as doubles, so only exact values 320, 480, 960, 1480 and 2240
            // match a case; other widths of 320 or more leave the geometry unset. The divisions
            // are integer divisions. Example: a 240×320 panel gives cellWidth 240/8 = 30 and
            // cellHeight (320-150)/7 = 24.
            if(width< 320)
            {
                canvasWidth = nLCDDisplayWidth;
                canvasHeight = nLCDDisplayHeight;
                cellWidth = canvasWidth / 8;
                cellHeight = ((canvasHeight - 150) / 7);
                daysOfWeek = daysOfWeek272;
                System.Console.WriteLine("@@@ Debug :: SetLCDSize canvasWidth : {0}, canvasHeight : {1}, cellWidth : {2}, cellHeight : {3}", canvasWidth, canvasHeight, cellWidth, cellHeight);
            }
            else if(width == 320)
            {
                // The on-screen preview grid is fixed at 480×360 while the canvas keeps the device
                // size. The same happens for widths 1480, 960 and 2240 below, each with its own
                // preview height.
                MonthlyCalendar_Grid.Width = 480;
                MonthlyCalendar_Grid.Height = 360;
                canvasWidth = nLCDDisplayWidth;
                canvasHeight = nLCDDisplayHeight;
                cellWidth = canvasWidth / 8;
                cellHeight = ((canvasHeight - 100) / 8);
                daysOfWeek = daysOfWeek272;
            }
            else if(width == 480)
            {
                canvasWidth = nLCDDisplayWidth;
                canvasHeight = nLCDDisplayHeight;
                cellWidth = canvasWidth / 8;
                // Example for 480×480: cellWidth 480/8 = 60, and cellHeight (480-100)/8 = 380/8,
                // truncated to 47.
                cellHeight = ((canvasHeight - 100) / 8);
                daysOfWeek = daysOfWeek480;
            }
            else if (width == 1480)
            {
                MonthlyCalendar_Grid.Width = 480;
                MonthlyCalendar_Grid.Height = 234;
                canvasWidth = nLCDDisplayWidth;
                canvasHeight = nLCDDisplayHeight;
                cellWidth = canvasWidth / 8;
                cellHeight = ((canvasHeight - 100) / 8);
                daysOfWeek = daysOfWeek480;
            }
            else if (width == 960)
            {
                MonthlyCalendar_Grid.Width = 480;
                MonthlyCalendar_Grid.Height = 240;
                // Only two thirds of the width is used for the canvas. Example: width 960 gives
                // canvasWidth 640 and cellWidth 80.
                canvasWidth = (nLCDDisplayWidth * 2 / 3);
                canvasHeight = nLCDDisplayHeight;
                cellWidth = canvasWidth / 8;
                cellHeight = ((canvasHeight - 100) / 8);
                daysOfWeek = daysOfWeek480;
            }
            else if (width == 2240)
            {
                MonthlyCalendar_Grid.Width = 480;
                MonthlyCalendar_Grid.Height = 216;
                canvasWidth = (nLCDDisplayWidth * 2 / 3);
                canvasHeight = nLCDDisplayHeight;
                cellWidth = canvasWidth / 8;
                cellHeight = ((canvasHeight - 100) / 8);
                daysOfWeek = daysOfWeek480;
            }
        }
        /// <summary>
        /// _messenger must be non-null, either from this argument or from the constructor, since
        /// Status() is called on it at once. The order matters: LoadSettings loads the month color
        /// into the sliders, and DefaultState then copies those slider values into the text boxes.
        /// </summary>
        public void StartTheme(HIDB54E_B550 messenger)
        {
            if (messenger != null)
            {
                _messenger = messenger;
            }

            if (_messenger.Status())
            {
                // For devices that accept only streamed frames, the LCD is resumed and switched to
                // real-time display mode before any frame is sent. The returned serial is kept in
                // lCurrentQueueSN.
                if (_messenger.bOnlySupportStream)
                {
                    _messenger.SendPowerState(PowerState.pw_resume, false);
                    lCurrentQueueSN = _messenger.RealTimeDisplayMode(true);
                }
                SetOpen_Brightness_Rotation(4);
            }

            // The factor is only printed. Get_MonitorScale stores its own value in scale.
            float scalingFactor = GetScreenScalingFactor0();
            Console.WriteLine(string.Format("Screen Scaling Factor: {0}", scalingFactor));

            Get_MonitorScale();

            LoadSettings();

            DefaultState();

            DateTime currentDate = DateTime.Today;
            // Each call creates a new timer, so StopTheme must run before calling StartTheme again
            // or two timers will redraw.
            DayCheckerWithTimer();

            UpdateCalendar_And_Background(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, strCalendarBGImageFile, nLCDDisplayWidth, nLCDDisplayHeight);
        }
        private void StopClock()
        {
            // Stopping and dropping the timer lets ReturnFromAPM_RESUMEAUTOMATIC start a fresh one
            // without an old timer still firing.
            if (timerCheck != null)
            {
                timerCheck.Stop();
                timerCheck = null;
            }
        }
        public void StopTheme()
        {
            StopClock();
        }
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
        }
        /// <summary>
        /// The tick redraws on every interval whether or not the date changed, so the today
        /// highlight moves within 30 seconds after midnight. HasOneDayPassed is not consulted here.
        /// </summary>
        public void DayCheckerWithTimer()
        {
            // 初始化最後檢查的日期為當前日期
            lastCheckedDate = DateTime.Now.Date;

            // 創建並配置定時器
            timerCheck = new DispatcherTimer();
            timerCheck.Interval = TimeSpan.FromSeconds(30); // 設定檢查間隔為30秒
            timerCheck.Tick += OnTimedEvent;
            timerCheck.Start();
        }

        private void OnTimedEvent(object sender, EventArgs e)
        {
            UpdateCalendar_And_Background(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, strCalendarBGImageFile, nLCDDisplayWidth, nLCDDisplayHeight);
        }

        /// <summary>
        /// 表示一天的起始或結束的標誌的變數
        /// </summary>
        /// <returns></returns>
        public bool HasOneDayPassed()
        {
            DateTime now = DateTime.Now.Date; // 獲取當前日期
            if (now > lastCheckedDate)
            {
                lastCheckedDate = now; // 更新最後檢查的日期
                return true;
            }
            return false;
        }
        void startOSD()
        {
        }


        public void LoadSettings()
        {
            // The registry is opened only on the first call. A stored background path that does
            // not exist, including a null or empty one, is replaced by the default wallpaper in
            // the current image folder, and that path is written back.
            if (settingsManager == null)
            {
                settingsManager = new GACommonRegSettingsManager(@"Software\" + OEMManager.Current.APP_NAME + @"\" + strUSB_pid + @"_LCD_Display\CalendarTheme");
                strCalendarBGImageFile = settingsManager.GetStringValue("CalendarBGImageFile");
                if (!System.IO.File.Exists(strCalendarBGImageFile))
                {
                    strCalendarBGImageFile = System.IO.Path.Combine(_ImagePath_now, "Default_wallpaper09.jpg");
                    settingsManager.SetStringValue("CalendarBGImageFile", strCalendarBGImageFile);
                }
                calendarOSDimageBuffer = settingsManager.GetBinaryValue("CalendarOSDImageBuffer");
            }

            // Runs on every call, not only the first, so a resume through StartTheme resends the
            // stored OSD image.
            if (calendarOSDimageBuffer != null)
            {
                SendImageToLCD(calendarOSDimageBuffer);
            }
            // Reads CalendarBGImageFile again; after the fallback above this is the path just
            // written.
            ReadRegistryColor();
        }

        /// <summary>
        /// APM恢復時自動呼叫
        /// </summary>
        public void ReturnFromAPM_RESUMEAUTOMATIC(HIDB54E_B550 messenger)
        {
            // StartTheme touches WPF controls and creates a DispatcherTimer, so the call is moved
            // onto the UI thread. Invoke is synchronous, so the caller waits until the restart
            // finishes.
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(() => ReturnFromAPM_RESUMEAUTOMATIC(messenger));
                return;
            }

            StopTheme();
            StartTheme(messenger);
        }

        /// <summary>
        /// 執行時鐘檔案，裡面是 剪切圖檔 或是 剪切影片
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="newWidth"></param>
        /// <param name="newHeight"></param>
        /// <returns></returns>
        private bool PlayBGFile(string filePath, int newWidth, int newHeight)
        {
            // Returns true only when the file exists, the device reports ready, the lower-cased
            // extension is .jpg, .jpeg, .png or .bmp, and resizing produced bytes. The byte size
            // is printed in kilobytes, rounded up.
            if (!System.IO.File.Exists(filePath))
            {
                return false;
            }

            if (_messenger != null)
            {
                if (_messenger.Status())
                {
                    try
                    {
                        string fileExtension = System.IO.Path.GetExtension(filePath).ToLower();
                        if (fileExtension == ".jpg" || fileExtension == ".jpeg" || fileExtension == ".png" || fileExtension == ".bmp")
                        {
                            byte[] imgBytes = null;
                            if (nCropMethod == 0)
                            {
                                imgBytes = GarraDor.GACommonMedia.ResizeImage(filePath, newWidth, newHeight, false, System.Drawing.Color.Black);
                            }
                            else
                            {
                                imgBytes = GarraDor.GACommonMedia.ResizeAndCropImage(filePath, newWidth, newHeight, false, null);
                            }
                            if (imgBytes != null)
                            {

                                Console.WriteLine(Math.Ceiling(imgBytes.Length / 1024.0));
                                return true;
                            }
                            else
                            {

                                return false;
                            }
                        }
                        else if (fileExtension == ".mp4")
                        {
                            return false;
                        }
                    }
                    catch (Exception ex)
                    {
                        return false;
                    }
                }
            }
            return false; // Just a backup 
        }

        /// <summary>
        /// FileMode.Create overwrites an existing file. Any failure is only printed to the console.
        /// </summary>
        private void SaveRenderTargetBitmapAsPNG(RenderTargetBitmap renderTargetBitmap, string filePath)
        {
            try
            {
                // 創建 PngBitmapEncoder
                PngBitmapEncoder pngEncoder = new PngBitmapEncoder();
                pngEncoder.Frames.Add(BitmapFrame.Create(renderTargetBitmap));

                // 打开文件流并保存
                using (FileStream fileStream = new FileStream(filePath, FileMode.Create))
                {
                    pngEncoder.Save(fileStream);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error saving PNG file: " + ex.Message);
            }
        }


        /// <summary>
        /// DefaultState and each Set*Color handler leave exactly one of these five flags true.
        /// Button_Click_Apply tests them in the order month, year, week, day, today.
        /// </summary>
        bool setMonthColorBtn = false;
        bool setYearColorBtn = false;
        bool setWeekColorBtn = false;
        bool setDayColorBtn = false;
        bool setTodayColorBtn = false;
        /// <summary>
        /// 初始狀態：選取 Month 顏色按鈕
        /// </summary>
        private void DefaultState()
        {
            // Month becomes the edit target: Component1 gets the #2A2A2A highlight and Components
            // 2 to 5 turn black.
            setMonthColorBtn = true;
            if (setMonthColorBtn)
            {
                setYearColorBtn = false;
                setWeekColorBtn = false;
                setDayColorBtn = false;
                setTodayColorBtn = false;

                WPFColor mainBtnColor = WPFColor.FromArgb(255, 42, 42, 42); // #FF2A2A2A
                Component1.Background = new WPFMedia.SolidColorBrush(mainBtnColor);

                WPFColor BluebrushColor = WPFColor.FromArgb(255, 0, 0, 0); // Black
                Component2.Background = new WPFMedia.SolidColorBrush(BluebrushColor);
                Component3.Background = new WPFMedia.SolidColorBrush(BluebrushColor);
                Component4.Background = new WPFMedia.SolidColorBrush(BluebrushColor);
                Component5.Background = new WPFMedia.SolidColorBrush(BluebrushColor);

                TextBoxInfor_R.Text = ((int)Slider_Color3_R.Value).ToString();
                TextBoxInfor_G.Text = ((int)Slider_Color3_G.Value).ToString();
                TextBoxInfor_B.Text = ((int)Slider_Color3_B.Value).ToString();
            }
        }

        /// <summary>
        /// 讀取註冊機顏色
        /// </summary>
        private bool ReadRegistryColor()
        {
            // A missing value (null) becomes white through ??, while a stored empty string is
            // skipped by the IsNullOrEmpty checks. An unparsable stored string makes
            // ColorConverter throw, and nothing here catches it. Returns true whenever at least
            // one of the five strings is non-empty, which includes every case where the registry
            // returns null.
            if (settingsManager != null)
            {
                StrImageFolder = settingsManager.GetStringValue("ImageVideoFolder");
                strCalendarBGImageFile = settingsManager.GetStringValue("CalendarBGImageFile");
                string monthColor = settingsManager.GetStringValue("MonthColor") ?? "#FFFFFF";
                string yearColor = settingsManager.GetStringValue("YearColor") ?? "#FFFFFF";
                string weekColor = settingsManager.GetStringValue("WeekColor") ?? "#FFFFFF";
                string dayColor = settingsManager.GetStringValue("DayColor") ?? "#FFFFFF";
                string todayColor = settingsManager.GetStringValue("TodayColor") ?? "#FFFFFF";

                if (!string.IsNullOrEmpty(monthColor))
                {
                    SWM.SolidColorBrush brush = new SWM.SolidColorBrush((SWM.Color)WPFMedia.ColorConverter.ConvertFromString(monthColor));
                    RadioBtn_M.Background = brush;
                    ThisMonthBrush = brush;
                    // Month, year, week and day each redraw immediately, so one load can render
                    // and send up to four frames. The today color only sets its brush and waits
                    // for the next redraw.
                    UpdateCalendar_And_Background(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, strCalendarBGImageFile, nLCDDisplayWidth, nLCDDisplayHeight);
                    WPFColor color = brush.Color;
                    // The month color goes into the sliders because month is the default edit
                    // target set by DefaultState.
                    Slider_Color3_R.Value = color.R;
                    Slider_Color3_G.Value = color.G;
                    Slider_Color3_B.Value = color.B;
                    TextBoxInfor_R.Text = ((int)Slider_Color3_R.Value).ToString();
                    TextBoxInfor_G.Text = ((int)Slider_Color3_G.Value).ToString();
                    TextBoxInfor_B.Text = ((int)Slider_Color3_B.Value).ToString();
                }

                if (!string.IsNullOrEmpty(yearColor))
                {
                    SWM.SolidColorBrush brush = new SWM.SolidColorBrush((SWM.Color)WPFMedia.ColorConverter.ConvertFromString(yearColor));
                    RadioBtn_Y.Background = brush; 
                    ThisYearBrush = brush;
                    UpdateCalendar_And_Background(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, strCalendarBGImageFile, nLCDDisplayWidth, nLCDDisplayHeight);
                }

                if (!string.IsNullOrEmpty(weekColor))
                {
                    SWM.SolidColorBrush brush = new SWM.SolidColorBrush((SWM.Color)WPFMedia.ColorConverter.ConvertFromString(weekColor));
                    RadioBtn_W.Background = brush;
                    ThisWeekBrush = brush;
                    UpdateCalendar_And_Background(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, strCalendarBGImageFile, nLCDDisplayWidth, nLCDDisplayHeight);
                }

                if (!string.IsNullOrEmpty(dayColor))
                {
                    SWM.SolidColorBrush brush = new SWM.SolidColorBrush((SWM.Color)WPFMedia.ColorConverter.ConvertFromString(dayColor));
                    RadioBtn_D.Background = brush;
                    // One day color feeds three brushes. The renderer draws previous-month and
                    // next-month numbers from it at half opacity.
                    PreviousMonthBrush = brush;
                    ThisDayBrush = brush;
                    NextMonthBrush = brush;
                    UpdateCalendar_And_Background(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, strCalendarBGImageFile, nLCDDisplayWidth, nLCDDisplayHeight);
                }
                if (!string.IsNullOrEmpty(todayColor))
                {
                    WPFMedia.Color brush = (SWM.Color)WPFMedia.ColorConverter.ConvertFromString(todayColor);
                    TodayBrush = new SWM.SolidColorBrush(brush);
                    RadioBtn_T.Background = new SWM.SolidColorBrush(brush);
                }

                if (!string.IsNullOrEmpty(monthColor) || !string.IsNullOrEmpty(yearColor) || !string.IsNullOrEmpty(weekColor)
                 || !string.IsNullOrEmpty(dayColor) || !string.IsNullOrEmpty(todayColor))
                {
                    return true;
                }
            }

            return false;
        }
        /// <summary>
        /// 套用 day 與 today 的顏色設定到 UI 元素
        /// </summary>
        private void ApplyColorSettings(string monthColor, string yearColor, string weekColor, string dayColor, string todayColor)
        {
            // Only dayColor and todayColor are read.
            if (!string.IsNullOrEmpty(dayColor))
            {
                ApplyColorToUIElement(dayColor, RadioBtn_D.Background);
            }
            if (!string.IsNullOrEmpty(todayColor))
            {
                ApplyColorToUIElement(todayColor, RadioBtn_T.Background);
            }
        }

        /// <summary>
        /// 把顏色字串轉成畫刷並套用到 UI 元素
        /// </summary>
        /// <param name="colorString"></param>
        /// <param name="uiElements"></param>
        private void ApplyColorToUIElement(string colorString, params object[] uiElements)
        {
            // Every element gets the same brush instance. A Control receives it as Background, a
            // TextBlock as Foreground, and any other object is passed over.
            if (!string.IsNullOrEmpty(colorString))
            {
                SWM.SolidColorBrush brush = new SWM.SolidColorBrush((SWM.Color)WPFMedia.ColorConverter.ConvertFromString(colorString));
                foreach (var uiElement in uiElements)
                {
                    if (uiElement is Control control)
                    {
                        control.Background = brush;
                    }
                    else if (uiElement is TextBlock textBlock)
                    {
                        textBlock.Foreground = brush;
                    }
                }
            }
        }

        private byte[] ConvertGridToImageByteArray(System.Windows.Controls.Grid grid)
        {
            // 创建一个 RenderTargetBitmap 对象，用于创建可呈现目标的位图。
            // 创建 RenderTargetBitmap 的过程中，指定了宽度 (RenderWidth)、高度 (RenderHeight) 和 DPI (DpiX 和 DpiY)
            RenderTargetBitmap renderBitmap = new RenderTargetBitmap((int)grid.ActualWidth, (int)grid.ActualHeight, 96.0, 96.0, SWM.PixelFormats.Pbgra32);

            // 将 UI 元素渲染到 RenderTargetBitmap 对象上。
            renderBitmap.Render(grid);

            // 创建一个 PNG 格式的位图编码器，并将 RenderTargetBitmap 对象添加为帧。
            PngBitmapEncoder pngEncoder = new PngBitmapEncoder();
            pngEncoder.Frames.Add(BitmapFrame.Create(renderBitmap));

            // 创建一个内存流来保存编码后的图像数据，并获得字节数组
            using (MemoryStream memoryStream = new MemoryStream())
            {
                pngEncoder.Save(memoryStream);
                return memoryStream.ToArray();
            }
        }


        /// <summary>
        /// 播放空的檔案
        /// </summary>
        private void PlayEmptyFile()
        {
            // Sends the current preview grid, which holds the Image added by UpdateCalendarOnWPF,
            // as a PNG overlay. Where SetLCDSize shrank the grid, such as 480×360 for a 320-wide
            // panel, the PNG has the grid's size rather than the LCD's. Any failure is ignored.
            if (_messenger != null)
            {
                if (_messenger.Status())
                {
                    // 将网格转换为图像并发送
                    try
                    {
                        byte[] gridBytes = ConvertGridToImageByteArray(MonthlyCalendar_Grid);
                        Console.WriteLine(Math.Ceiling(gridBytes.Length / 1024.0));
                        lCurrentQueueSN = _messenger.SendOSDDataBuf(gridBytes, 0, 0, 0);
                    }
                    catch (Exception ex)
                    {
                    }
                }
            }
        }
        /// <summary>
        /// 設置Todays顏色
        /// </summary>
        /// <param name="brush"></param>
        public void SetTodayBrush(System.Windows.Media.SolidColorBrush brush)
        {
            // Nothing is redrawn here; the next redraw, at latest the next 30-second tick, uses
            // the new brush.
            TodayBrush = brush;
        }
        /// <summary>
        ///  轉換畫刷為Drawing決定背景顏色后，用來轉換標記
        /// </summary>
        /// <param name="brush"></param>
        /// <returns></returns>
        private System.Drawing.Brush ConvertToDrawingBrush(SWM.SolidColorBrush brush)
        {
            // Null returns the shared system red brush, which must not be disposed. Otherwise a
            // new SolidBrush with the same ARGB is created, and the caller owns it.
            if (brush == null)
            {
                return System.Drawing.Brushes.Red; // 默認顏色
            }

            System.Windows.Media.Color mediaColor = brush.Color;
            return new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(mediaColor.A, mediaColor.R, mediaColor.G, mediaColor.B));
        }

        /// <summary>
        /// 把 WPF 畫刷轉換成 Drawing 畫刷
        /// </summary>
        /// <param name="brush"></param>
        /// <returns></returns>
        private System.Drawing.Brush ConvertToDrawingCalendarBrush(SWM.SolidColorBrush brush)
        {
            // Same conversion as ConvertToDrawingBrush, but a null brush falls back to white.
            if (brush == null)
            {
                return System.Drawing.Brushes.White; // 默认颜色
            }

            System.Windows.Media.Color mediaColor = brush.Color;
            return new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(mediaColor.A, mediaColor.R, mediaColor.G, mediaColor.B));
        }
        /// <summary>
        /// 轉換出Drawing背景的透明度的顏色然後保存去XXXXBrush
        /// </summary>
        /// <param name="brush"></param>
        /// <param name="opacity"></param>
        /// <returns></returns>
        private System.Drawing.Brush ConvertToDrawingOpacityBrush(SWM.SolidColorBrush brush, double opacity)
        {
            if (brush == null)
            {
                return System.Drawing.Brushes.Gray; // 默认颜色
            }

            // The brush's own alpha is replaced, not scaled. Opacity 0.5 gives 127.5, which the
            // byte cast truncates to 127. A null brush falls back to the shared gray brush.
            byte alpha = (byte)(opacity * 255);
            System.Windows.Media.Color mediaColor = brush.Color;
            return new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(alpha, mediaColor.R, mediaColor.G, mediaColor.B));
        }

        /// <summary>
        /// 創建產生本機日曆物件圖像 Main Function
        /// </summary>
        /// <param name="year"></param>
        /// <param name="month"></param>
        /// <param name="day"></param>
        /// <returns></returns>
        public Bitmap CreateDynamicCalendarImage(int year, int month, int day)
        {
            // DPI comes from the main window's device transform: M11 of 1.25 gives 120. Without a
            // presentation source it falls back to the desktop DPI. The geometry from SetLCDSize
            // goes to the renderer unchanged.
            double dpiX;
            var dpiWindow = PresentationSource.FromVisual(Application.Current.MainWindow);
            if (dpiWindow != null)
            {
                dpiX = 96.0 * dpiWindow.CompositionTarget.TransformToDevice.M11;
            }
            else
            {
                using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
                {
                    dpiX = g.DpiX;
                }
            }

            return GarraDor.CalendarRenderer.Render(new GarraDor.CalendarRenderOptions
            {
                LcdWidth = nLCDDisplayWidth,
                CanvasWidth = canvasWidth,
                CanvasHeight = canvasHeight,
                CellWidth = cellWidth,
                CellHeight = cellHeight,
                DpiX = dpiX,
                DaysOfWeek = daysOfWeek,
                MonthBrush = ConvertToDrawingCalendarBrush(ThisMonthBrush),
                YearBrush = ConvertToDrawingCalendarBrush(ThisYearBrush),
                WeekBrush = ConvertToDrawingCalendarBrush(ThisWeekBrush),
                PreviousMonthBrush = ConvertToDrawingOpacityBrush(PreviousMonthBrush, 0.5),
                ThisDayBrush = ConvertToDrawingCalendarBrush(ThisDayBrush),
                NextMonthBrush = ConvertToDrawingOpacityBrush(NextMonthBrush, 0.5),
                TodayBackgroundBrush = ConvertToDrawingBrush(TodayBrush)
            }, year, month, day);
        }

        /// <summary>
        /// 以 GDI+ 直接繪製日曆圖像（舊版）
        /// </summary>
        /// <param name="year"></param>
        /// <param name="month"></param>
        /// <param name="day"></param>
        /// <returns></returns>
        public Bitmap CreateDynamicCalendarImage_org(int year, int month, int day)
        {
            // Older direct GDI+ renderer. It uses the same DPI lookup as
            // CreateDynamicCalendarImage, then picks one of five layouts from the LCD width: under
            // 480, 1480, 960, 2240, or anything else.
            double dpiX;
            var dpiWindow = PresentationSource.FromVisual(Application.Current.MainWindow);
            if (dpiWindow != null)
            {
                dpiX = 96.0 * dpiWindow.CompositionTarget.TransformToDevice.M11;
            }
            else
            {
                using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
                {
                    dpiX = g.DpiX;
                }
            }

            // 定义字体和画刷
            float MonthYearPixelSize = 12.0f / (float)(dpiX / 96.0);
            // Every size is divided by the DPI ratio, so text keeps the same pixel height under
            // Windows scaling. Example: 12 at 120 DPI gives 12/1.25 = 9.6.
            float WeekDayPixelSize = 15.0f / (float)(dpiX / 96.0);
            float DayPixelSize = 14.0f / (float)(dpiX / 96.0);
            float TodayPixelSize = 20.0f / (float)(dpiX / 96.0);
            float fontweekSize1 = 24.0f / (float)(dpiX / 96.0);
            float fontweekSize2 = 32f / (float)(dpiX / 96.0);
            float fontdaySize1 = 24.0f / (float)(dpiX / 96.0);
            float fontdaySize2 = 32f / (float)(dpiX / 96.0);
            float fontSize1 = 32.0f / (float)(dpiX / 96.0);
            float fontSize2 = 48f / (float)(dpiX / 96.0);
            int localCanvasWidth = canvasWidth;
            int localCanvasHeight = canvasHeight;
            int localCellWidth = cellWidth;
            int localCellHeight = cellHeight;

            // 创建GDI/Bitmap，尺寸对应 canvasWidth * canvasHeight
            if (nLCDDisplayWidth < 480)
            {
                // The caller owns the returned bitmap. It is cleared to transparent so the
                // background shows through wherever nothing is drawn after compositing.
                Bitmap bitmap = new Bitmap(localCanvasWidth, localCanvasHeight);
                using (Graphics g = Graphics.FromImage(bitmap))
                {
                    g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                    g.Clear(WinDrawColor.Transparent);
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

                    // monthYearFont draws the weekday names and day numbers, and weekDayFont draws
                    // the month and year header.
                    Font monthYearFont = new Font("Poppins", MonthYearPixelSize);
                    Font weekDayFont = new Font("Poppins", WeekDayPixelSize);

                    Brush calendarBrush = Brushes.Gray;

                    StringFormat format = new StringFormat();
                    format.Alignment = StringAlignment.Center;
                    format.LineAlignment = StringAlignment.Center;
                    StringFormat format1 = new StringFormat();
                    format1.Alignment = StringAlignment.Near;
                    format1.LineAlignment = StringAlignment.Center;
                    // 绘制月份和年份
                    System.Drawing.Brush monthBrush = ConvertToDrawingCalendarBrush(ThisMonthBrush);
                    System.Drawing.Brush yearBrush = ConvertToDrawingCalendarBrush(ThisYearBrush);
                    System.Drawing.Brush weekFontBrush = ConvertToDrawingCalendarBrush(ThisWeekBrush);
                    System.Drawing.Brush dayFontBrush = ConvertToDrawingOpacityBrush(PreviousMonthBrush, 0.5);
                    System.Drawing.Brush textBrushToday = ConvertToDrawingCalendarBrush(ThisDayBrush);
                    System.Drawing.Brush border = ConvertToDrawingOpacityBrush(NextMonthBrush, 0.5);
                    CultureInfo monthCulture =  new CultureInfo("en-US");
                    // The month name always comes from en-US, whatever the system culture. The
                    // year is centered at canvasWidth - cellWidth/2 - 35. Example: a 240-wide
                    // canvas with 30-pixel cells gives 240 - 15 - 35 = 190.
                    g.DrawString(new DateTime(year, month, 1).ToString("MMMM", monthCulture), weekDayFont, monthBrush, new PointF(17, 60), format1);
                    g.DrawString($"{year}", weekDayFont, yearBrush, new PointF(localCanvasWidth - (localCellWidth) / 2 - 35, 60), format);

                    // 绘制星期标题
                    for (int i = 0; i < daysOfWeek.Length; i++)
                    {
                        int cellX = i * localCellWidth;
                        // The header row's y takes the value of LOGPIXELSY, so it sits 90 pixels
                        // down. Changing that constant also moves the row.
                        int cellY = LOGPIXELSY;
                        // Weekday names use the same rectangle offsets as the day numbers (x + 10,
                        // width + 10), so each name is centered over its column.
                        g.DrawString(daysOfWeek[i], monthYearFont, weekFontBrush, new RectangleF(cellX + 10, cellY, localCellWidth + 10, localCellHeight), format);
                    }

                    // 获取当前月第一天
                    DateTime firstDayOfMonth = new DateTime(year, month, 1);
                    // DayOfWeek counts Sunday as 0, which gives a Sunday-first grid; this value is
                    // also the number of leading cells filled from the previous month.
                    int startDayOfWeek = (int)firstDayOfMonth.DayOfWeek;
                    int daysInMonth = DateTime.DaysInMonth(year, month);

                    // 绘制上个月剩余日期（灰色显示）
                    DateTime previousMonthDate = firstDayOfMonth.AddDays(-1);
                    int prevMonthDays = DateTime.DaysInMonth(previousMonthDate.Year, previousMonthDate.Month);
                    // Example: a month starting on Wednesday (3) after a 31-day month gives 31 - 3
                    // + 1 = 29, so 29, 30 and 31 fill cells 0 to 2.
                    int previousMonthStartDay = prevMonthDays - startDayOfWeek + 1;

                    for (int i = 0; i < startDayOfWeek; i++)
                    {
                        int cellX = (i % 7) * localCellWidth;
                        // i is below 7 here, so every leading day lands in the first row, 130
                        // pixels below the top.
                        int cellY = (i / 7) * localCellHeight;
                        g.DrawString($"{previousMonthStartDay + i}", monthYearFont, dayFontBrush, new RectangleF(cellX + 10, cellY + 130, localCellWidth + 10, localCellHeight), format);
                    }

                    // 绘制当前月的日期
                    for (int day1 = 1, cellPosition = startDayOfWeek; day1 <= daysInMonth; day1++, cellPosition++)
                    {
                        // Positions continue from the leading cells: column = position % 7 and row
                        // = position / 7. Example: the month starts on Wednesday (3), so day 10
                        // sits at position 12, column 5, row 1.
                        int cellX = (cellPosition % 7) * localCellWidth;
                        int cellY = (cellPosition / 7) * localCellHeight;
                        g.DrawString($"{day1}", monthYearFont, textBrushToday, new RectangleF(cellX + 10, cellY + 130, localCellWidth + 10, localCellHeight), format);

                        var todayBrush = ConvertToDrawingBrush(TodayBrush);
                        // The fill covers the number just drawn, so the number is drawn again in
                        // black on top of it. The fill starts at x + 15 with the cell width, which
                        // centers it on the number's rectangle.
                        if (day1 == day)
                        {
                            if (TodayBrush != null)
                            {
                                g.FillRectangle(todayBrush, (cellX + 15), (cellY + 130), localCellWidth, localCellHeight);
                                g.DrawString($"{day1}", monthYearFont, System.Drawing.Brushes.Black, new RectangleF(cellX + 10, cellY + 130, localCellWidth + 10, localCellHeight), format);
                            }
                            else
                            {
                                // 绘制日期數字
                                g.FillRectangle(System.Drawing.Brushes.Red, (cellX + 17), (cellY + 130), localCellWidth, localCellHeight);
                                g.DrawString($"{day1}", monthYearFont, System.Drawing.Brushes.Black, new RectangleF(cellX + 10, cellY + 130, localCellWidth + 10, localCellHeight), format);
                            }


                        }
                    }

                    // 绘制下个月第一天的日期（灰色显示）
                    int nextMonthStartDay = 1;
                    // Trailing cells fill the grid up to 42 (six weeks of seven days). Example:
                    // start 3 plus 31 days is 34, so cells 34 to 41 show next month's 1 to 8.
                    for (int cellPosition = startDayOfWeek + daysInMonth; cellPosition < 42; cellPosition++)
                    {
                        int cellX = (cellPosition % 7) * localCellWidth;
                        int cellY = (cellPosition / 7) * localCellHeight;
                        g.DrawString($"{nextMonthStartDay}", monthYearFont, border, new RectangleF(cellX + 10, cellY + 130, localCellWidth + 10, localCellHeight), format);
                        nextMonthStartDay++;
                    }
                }
                return bitmap;
            }else if(nLCDDisplayWidth == 1480)
            {
                // Layout for width 1480: bold fonts from the fontday sizes, an upper-cased month
                // name at x 35, and day cells offset by (30, 140).
                Bitmap bitmap = new Bitmap(localCanvasWidth, localCanvasHeight);
                using (Graphics g = Graphics.FromImage(bitmap))
                {
                    g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                    g.Clear(WinDrawColor.Transparent);
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

                    // 定义字体和画刷
                    Font monthYearFont = new Font("Poppins", fontdaySize1, System.Drawing.FontStyle.Bold);
                    Font weekDayFont = new Font("Poppins", fontdaySize2, System.Drawing.FontStyle.Bold);
                    StringFormat format = new StringFormat();
                    format.Alignment = StringAlignment.Center;
                    format.LineAlignment = StringAlignment.Center;
                    StringFormat format1 = new StringFormat();
                    format1.Alignment = StringAlignment.Near;
                    format1.LineAlignment = StringAlignment.Center;
                    // 绘制月份和年份
                    System.Drawing.Brush monthBrush = ConvertToDrawingCalendarBrush(ThisMonthBrush);
                    System.Drawing.Brush yearBrush = ConvertToDrawingCalendarBrush(ThisYearBrush);
                    System.Drawing.Brush weekFontBrush = ConvertToDrawingCalendarBrush(ThisWeekBrush);
                    System.Drawing.Brush dayFontBrush = ConvertToDrawingOpacityBrush(PreviousMonthBrush,0.5);
                    System.Drawing.Brush textBrushToday = ConvertToDrawingCalendarBrush(ThisDayBrush);
                    System.Drawing.Brush border = ConvertToDrawingOpacityBrush(NextMonthBrush, 0.5);      
                    
                    CultureInfo monthCulture = new CultureInfo("en-US");
                    g.DrawString(new DateTime(year, month, 1).ToString("MMMM", monthCulture).ToUpper(), weekDayFont, monthBrush, new PointF(35, 60), format1);
                    g.DrawString($"{year}", weekDayFont, yearBrush, new PointF(localCanvasWidth - (localCellWidth) / 2 - 45, 60), format);

                    // 绘制星期标题
                    for (int i = 0; i < daysOfWeek.Length; i++)
                    {
                        int cellX = i * localCellWidth;
                        int cellY = LOGPIXELSY;
                        // The rectangle starts 60 pixels left of the cell and is 180 pixels wider,
                        // so its center is cellX + 30 + cellWidth/2. That is the same center as
                        // the day-number rectangles at cellX + 30, so long names may spill past
                        // the cell while staying aligned.
                        g.DrawString(daysOfWeek[i], monthYearFont, weekFontBrush, new RectangleF(cellX -60, cellY, localCellWidth + 180, localCellHeight), format);
                    }

                    // 获取当前月第一天
                    DateTime firstDayOfMonth = new DateTime(year, month, 1);
                    int startDayOfWeek = (int)firstDayOfMonth.DayOfWeek;
                    int daysInMonth = DateTime.DaysInMonth(year, month);

                    // 绘制上个月剩余日期（灰色显示）
                    DateTime previousMonthDate = firstDayOfMonth.AddDays(-1);
                    int prevMonthDays = DateTime.DaysInMonth(previousMonthDate.Year, previousMonthDate.Month);
                    int previousMonthStartDay = prevMonthDays - startDayOfWeek + 1;

                    for (int i = 0; i < startDayOfWeek; i++)
                    {
                        int cellX = (i % 7) * localCellWidth;
                        int cellY = (i / 7) * localCellHeight;
                        g.DrawString($"{previousMonthStartDay + i}", monthYearFont, dayFontBrush, new RectangleF(cellX + 30, cellY + 140, localCellWidth, localCellHeight), format);
                    }

                    // 绘制当前月的日期
                    for (int day1 = 1, cellPosition = startDayOfWeek; day1 <= daysInMonth; day1++, cellPosition++)
                    {
                        int cellX = (cellPosition % 7) * localCellWidth;
                        int cellY = (cellPosition / 7) * localCellHeight;
                        g.DrawString($"{day1}", monthYearFont, textBrushToday, new RectangleF(cellX + 30, cellY + 140, localCellWidth, localCellHeight), format);

                        var todayBrush = ConvertToDrawingBrush(TodayBrush);
                        if (day1 == day)
                        {
                            if (TodayBrush != null)
                            {
                                g.FillRectangle(todayBrush, (cellX + 30), (cellY + 140), localCellWidth, localCellHeight);
                                g.DrawString($"{day1}", monthYearFont, System.Drawing.Brushes.Black, new RectangleF(cellX + 30, cellY + 140, localCellWidth, localCellHeight), format);
                            }
                            else
                            {
                                // 绘制日期數字
                                g.FillRectangle(System.Drawing.Brushes.Red, (cellX + 30), (cellY + 140), localCellWidth, localCellHeight);
                                g.DrawString($"{day1}", monthYearFont, System.Drawing.Brushes.Black, new RectangleF(cellX + 30, cellY + 140, localCellWidth, localCellHeight), format);
                            }


                        }
                    }

                    // 绘制下个月第一天的日期（灰色显示）
                    int nextMonthStartDay = 1;
                    for (int cellPosition = startDayOfWeek + daysInMonth; cellPosition < 42; cellPosition++)
                    {
                        int cellX = (cellPosition % 7) * localCellWidth;
                        int cellY = (cellPosition / 7) * localCellHeight;
                        g.DrawString($"{nextMonthStartDay}", monthYearFont, border, new RectangleF(cellX + 30, cellY + 140, localCellWidth, localCellHeight), format);
                        nextMonthStartDay++;
                    }
                }
                return bitmap;
            }else if(nLCDDisplayWidth == 960)
            {
                // Layout for width 960: the same as 1480 but with the fontweek sizes. canvasWidth
                // here is two thirds of the LCD width, as set by SetLCDSize.
                Bitmap bitmap = new Bitmap(localCanvasWidth, localCanvasHeight);
                using (Graphics g = Graphics.FromImage(bitmap))
                {
                    g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                    g.Clear(WinDrawColor.Transparent);
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

                    // 定义字体和画刷
                    Font monthYearFont = new Font("Poppins", fontweekSize1, System.Drawing.FontStyle.Bold);
                    Font weekDayFont = new Font("Poppins", fontweekSize2, System.Drawing.FontStyle.Bold);
                    StringFormat format = new StringFormat();
                    format.Alignment = StringAlignment.Center;
                    format.LineAlignment = StringAlignment.Center;
                    StringFormat format1 = new StringFormat();
                    format1.Alignment = StringAlignment.Near;
                    format1.LineAlignment = StringAlignment.Center;
                    // 绘制月份和年份
                    System.Drawing.Brush monthBrush = ConvertToDrawingCalendarBrush(ThisMonthBrush);
                    System.Drawing.Brush yearBrush = ConvertToDrawingCalendarBrush(ThisYearBrush);
                    System.Drawing.Brush weekFontBrush = ConvertToDrawingCalendarBrush(ThisWeekBrush);
                    System.Drawing.Brush dayFontBrush = ConvertToDrawingOpacityBrush(PreviousMonthBrush, 0.5);
                    System.Drawing.Brush textBrushToday = ConvertToDrawingCalendarBrush(ThisDayBrush);
                    System.Drawing.Brush border = ConvertToDrawingOpacityBrush(NextMonthBrush, 0.5);

                    CultureInfo monthCulture = new CultureInfo("en-US");
                    g.DrawString(new DateTime(year, month, 1).ToString("MMMM", monthCulture).ToUpper(), weekDayFont, monthBrush, new PointF(35, 60), format1);
                    g.DrawString($"{year}", weekDayFont, yearBrush, new PointF(localCanvasWidth - (localCellWidth) / 2 - 45, 60), format);

                    // 绘制星期标题
                    for (int i = 0; i < daysOfWeek.Length; i++)
                    {
                        int cellX = i * localCellWidth;
                        int cellY = LOGPIXELSY;
                        g.DrawString(daysOfWeek[i], monthYearFont, weekFontBrush, new RectangleF(cellX - 60, cellY, localCellWidth + 180, localCellHeight), format);
                    }

                    // 获取当前月第一天
                    DateTime firstDayOfMonth = new DateTime(year, month, 1);
                    int startDayOfWeek = (int)firstDayOfMonth.DayOfWeek;
                    int daysInMonth = DateTime.DaysInMonth(year, month);

                    // 绘制上个月剩余日期（灰色显示）
                    DateTime previousMonthDate = firstDayOfMonth.AddDays(-1);
                    int prevMonthDays = DateTime.DaysInMonth(previousMonthDate.Year, previousMonthDate.Month);
                    int previousMonthStartDay = prevMonthDays - startDayOfWeek + 1;

                    for (int i = 0; i < startDayOfWeek; i++)
                    {
                        int cellX = (i % 7) * localCellWidth;
                        int cellY = (i / 7) * localCellHeight;
                        g.DrawString($"{previousMonthStartDay + i}", monthYearFont, dayFontBrush, new RectangleF(cellX + 30, cellY + 140, localCellWidth, localCellHeight), format);
                    }

                    // 绘制当前月的日期
                    for (int day1 = 1, cellPosition = startDayOfWeek; day1 <= daysInMonth; day1++, cellPosition++)
                    {
                        int cellX = (cellPosition % 7) * localCellWidth;
                        int cellY = (cellPosition / 7) * localCellHeight;
                        g.DrawString($"{day1}", monthYearFont, textBrushToday, new RectangleF(cellX + 30, cellY + 140, localCellWidth, localCellHeight), format);

                        var todayBrush = ConvertToDrawingBrush(TodayBrush);
                        if (day1 == day)
                        {
                            if (TodayBrush != null)
                            {
                                g.FillRectangle(todayBrush, (cellX + 30), (cellY + 140), localCellWidth, localCellHeight);
                                g.DrawString($"{day1}", monthYearFont, System.Drawing.Brushes.Black, new RectangleF(cellX + 30, cellY + 140, localCellWidth, localCellHeight), format);
                            }
                            else
                            {
                                // 绘制日期數字
                                g.FillRectangle(System.Drawing.Brushes.Red, (cellX + 30), (cellY + 140), localCellWidth, localCellHeight);
                                g.DrawString($"{day1}", monthYearFont, System.Drawing.Brushes.Black, new RectangleF(cellX + 30, cellY + 140, localCellWidth, localCellHeight), format);
                            }


                        }
                    }

                    // 绘制下个月第一天的日期（灰色显示）
                    int nextMonthStartDay = 1;
                    for (int cellPosition = startDayOfWeek + daysInMonth; cellPosition < 42; cellPosition++)
                    {
                        int cellX = (cellPosition % 7) * localCellWidth;
                        int cellY = (cellPosition / 7) * localCellHeight;
                        g.DrawString($"{nextMonthStartDay}", monthYearFont, border, new RectangleF(cellX + 30, cellY + 140, localCellWidth, localCellHeight), format);
                        nextMonthStartDay++;
                    }
                }
                return bitmap;
            }
            else if(nLCDDisplayWidth == 2240)
            {
                // Layout for width 2240, with the largest fonts (fontSize1 and fontSize2). The
                // cell offsets match the 1480 and 960 layouts.
                Bitmap bitmap = new Bitmap(localCanvasWidth, localCanvasHeight);
                using (Graphics g = Graphics.FromImage(bitmap))
                {
                    g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                    g.Clear(WinDrawColor.Transparent);
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

                    // 定义字体和画刷
                    Font monthYearFont = new Font("Poppins", fontSize1, System.Drawing.FontStyle.Bold);
                    Font weekDayFont = new Font("Poppins", fontSize2, System.Drawing.FontStyle.Bold);
                    StringFormat format = new StringFormat();
                    format.Alignment = StringAlignment.Center;
                    format.LineAlignment = StringAlignment.Center;
                    StringFormat format1 = new StringFormat();
                    format1.Alignment = StringAlignment.Near;
                    format1.LineAlignment = StringAlignment.Center;
                    // 绘制月份和年份
                    System.Drawing.Brush monthBrush = ConvertToDrawingCalendarBrush(ThisMonthBrush);
                    System.Drawing.Brush yearBrush = ConvertToDrawingCalendarBrush(ThisYearBrush);
                    System.Drawing.Brush weekFontBrush = ConvertToDrawingCalendarBrush(ThisWeekBrush);
                    System.Drawing.Brush dayFontBrush = ConvertToDrawingOpacityBrush(PreviousMonthBrush, 0.5);
                    System.Drawing.Brush textBrushToday = ConvertToDrawingCalendarBrush(ThisDayBrush);
                    System.Drawing.Brush border = ConvertToDrawingOpacityBrush(NextMonthBrush, 0.5);

                    CultureInfo monthCulture = new CultureInfo("en-US");
                    g.DrawString(new DateTime(year, month, 1).ToString("MMMM", monthCulture).ToUpper(), weekDayFont, monthBrush, new PointF(35, 60), format1);
                    g.DrawString($"{year}", weekDayFont, yearBrush, new PointF(localCanvasWidth - (localCellWidth) / 2 - 45, 60), format);

                    // 绘制星期标题
                    for (int i = 0; i < daysOfWeek.Length; i++)
                    {
                        int cellX = i * localCellWidth;
                        int cellY = LOGPIXELSY;
                        g.DrawString(daysOfWeek[i], monthYearFont, weekFontBrush, new RectangleF(cellX - 60, cellY, localCellWidth + 180, localCellHeight), format);
                    }

                    // 获取当前月第一天
                    DateTime firstDayOfMonth = new DateTime(year, month, 1);
                    int startDayOfWeek = (int)firstDayOfMonth.DayOfWeek;
                    int daysInMonth = DateTime.DaysInMonth(year, month);

                    // 绘制上个月剩余日期（灰色显示）
                    DateTime previousMonthDate = firstDayOfMonth.AddDays(-1);
                    int prevMonthDays = DateTime.DaysInMonth(previousMonthDate.Year, previousMonthDate.Month);
                    int previousMonthStartDay = prevMonthDays - startDayOfWeek + 1;

                    for (int i = 0; i < startDayOfWeek; i++)
                    {
                        int cellX = (i % 7) * localCellWidth;
                        int cellY = (i / 7) * localCellHeight;
                        g.DrawString($"{previousMonthStartDay + i}", monthYearFont, dayFontBrush, new RectangleF(cellX + 30, cellY + 140, localCellWidth, localCellHeight), format);
                    }

                    // 绘制当前月的日期
                    for (int day1 = 1, cellPosition = startDayOfWeek; day1 <= daysInMonth; day1++, cellPosition++)
                    {
                        int cellX = (cellPosition % 7) * localCellWidth;
                        int cellY = (cellPosition / 7) * localCellHeight;
                        g.DrawString($"{day1}", monthYearFont, textBrushToday, new RectangleF(cellX + 30, cellY + 140, localCellWidth, localCellHeight), format);

                        var todayBrush = ConvertToDrawingBrush(TodayBrush);
                        if (day1 == day)
                        {
                            if (TodayBrush != null)
                            {
                                g.FillRectangle(todayBrush, (cellX + 30), (cellY + 140), localCellWidth, localCellHeight);
                                g.DrawString($"{day1}", monthYearFont, System.Drawing.Brushes.Black, new RectangleF(cellX + 30, cellY + 140, localCellWidth, localCellHeight), format);
                            }
                            else
                            {
                                // 绘制日期數字
                                g.FillRectangle(System.Drawing.Brushes.Red, (cellX + 30), (cellY + 140), localCellWidth, localCellHeight);
                                g.DrawString($"{day1}", monthYearFont, System.Drawing.Brushes.Black, new RectangleF(cellX + 30, cellY + 140, localCellWidth, localCellHeight), format);
                            }


                        }
                    }

                    // 绘制下个月第一天的日期（灰色显示）
                    int nextMonthStartDay = 1;
                    for (int cellPosition = startDayOfWeek + daysInMonth; cellPosition < 42; cellPosition++)
                    {
                        int cellX = (cellPosition % 7) * localCellWidth;
                        int cellY = (cellPosition / 7) * localCellHeight;
                        g.DrawString($"{nextMonthStartDay}", monthYearFont, border, new RectangleF(cellX + 30, cellY + 140, localCellWidth, localCellHeight), format);
                        nextMonthStartDay++;
                    }
                }
                return bitmap;
            }

            else
            {
                // Fallback layout, which covers width 480. The year lands at canvasWidth -
                // cellWidth/2 - 45; with 60-pixel cells on a 480 canvas that is 405.
                Bitmap bitmap = new Bitmap(localCanvasWidth, localCanvasHeight);
                using (Graphics g = Graphics.FromImage(bitmap))
                {
                    g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                    g.Clear(WinDrawColor.Transparent);
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

                    Font monthYearFont = new Font("Poppins", DayPixelSize);
                    Font weekDayFont = new Font("Poppins", TodayPixelSize);
                    StringFormat format = new StringFormat();
                    format.Alignment = StringAlignment.Center;
                    format.LineAlignment = StringAlignment.Center;
                    StringFormat format1 = new StringFormat();
                    format1.Alignment = StringAlignment.Near;
                    format1.LineAlignment = StringAlignment.Center;
                    // 绘制月份和年份
                    System.Drawing.Brush monthBrush = ConvertToDrawingCalendarBrush(ThisMonthBrush);
                    System.Drawing.Brush yearBrush = ConvertToDrawingCalendarBrush(ThisYearBrush);
                    System.Drawing.Brush weekFontBrush = ConvertToDrawingCalendarBrush(ThisWeekBrush);
                    System.Drawing.Brush dayFontBrush = ConvertToDrawingOpacityBrush(PreviousMonthBrush, 0.5);
                    System.Drawing.Brush textBrushToday = ConvertToDrawingCalendarBrush(ThisDayBrush);
                    System.Drawing.Brush border = ConvertToDrawingOpacityBrush(NextMonthBrush, 0.5);

                    CultureInfo monthCulture = new CultureInfo("en-US");
                    g.DrawString(new DateTime(year, month, 1).ToString("MMMM", monthCulture).ToUpper(), weekDayFont, monthBrush, new PointF(35, 60), format1);
                    g.DrawString($"{year}", weekDayFont, yearBrush, new PointF(localCanvasWidth - (localCellWidth) / 2 - 45, 60), format);

                    // 绘制星期标题
                    for (int i = 0; i < daysOfWeek.Length; i++)
                    {
                        int cellX = i * localCellWidth;
                        int cellY = LOGPIXELSY;
                        g.DrawString(daysOfWeek[i], monthYearFont, weekFontBrush, new RectangleF(cellX - 60, cellY, localCellWidth + 180, localCellHeight), format);
                    }

                    // 获取当前月第一天
                    DateTime firstDayOfMonth = new DateTime(year, month, 1);
                    int startDayOfWeek = (int)firstDayOfMonth.DayOfWeek;
                    int daysInMonth = DateTime.DaysInMonth(year, month);

                    // 绘制上个月剩余日期（灰色显示）
                    DateTime previousMonthDate = firstDayOfMonth.AddDays(-1);
                    int prevMonthDays = DateTime.DaysInMonth(previousMonthDate.Year, previousMonthDate.Month);
                    int previousMonthStartDay = prevMonthDays - startDayOfWeek + 1;

                    for (int i = 0; i < startDayOfWeek; i++)
                    {
                        int cellX = (i % 7) * localCellWidth;
                        int cellY = (i / 7) * localCellHeight;
                        g.DrawString($"{previousMonthStartDay + i}", monthYearFont, dayFontBrush, new RectangleF(cellX + 30, cellY + 140, localCellWidth, localCellHeight), format);
                    }

                    // 绘制当前月的日期
                    for (int day1 = 1, cellPosition = startDayOfWeek; day1 <= daysInMonth; day1++, cellPosition++)
                    {
                        int cellX = (cellPosition % 7) * localCellWidth;
                        int cellY = (cellPosition / 7) * localCellHeight;
                        g.DrawString($"{day1}", monthYearFont, textBrushToday, new RectangleF(cellX + 30, cellY + 140, localCellWidth, localCellHeight), format);

                        var todayBrush = ConvertToDrawingBrush(TodayBrush);
                        if (day1 == day)
                        {
                            if (TodayBrush != null)
                            {
                                g.FillRectangle(todayBrush, (cellX + 30), (cellY + 140), localCellWidth, localCellHeight);
                                g.DrawString($"{day1}", monthYearFont, System.Drawing.Brushes.Black, new RectangleF(cellX + 30, cellY + 140, localCellWidth, localCellHeight), format);
                            }
                            else
                            {
                                // 绘制日期數字
                                g.FillRectangle(System.Drawing.Brushes.Red, (cellX + 30), (cellY + 140), localCellWidth, localCellHeight);
                                g.DrawString($"{day1}", monthYearFont, System.Drawing.Brushes.Black, new RectangleF(cellX + 30, cellY + 140, localCellWidth, localCellHeight), format);
                            }


                        }
                    }

                    // 绘制下个月第一天的日期（灰色显示）
                    int nextMonthStartDay = 1;
                    for (int cellPosition = startDayOfWeek + daysInMonth; cellPosition < 42; cellPosition++)
                    {
                        int cellX = (cellPosition % 7) * localCellWidth;
                        int cellY = (cellPosition / 7) * localCellHeight;
                        g.DrawString($"{nextMonthStartDay}", monthYearFont, border, new RectangleF(cellX + 30, cellY + 140, localCellWidth, localCellHeight), format);
                        nextMonthStartDay++;
                    }
                }
                return bitmap;
            }
        }

        /// <summary>
        /// 列出所有螢幕的縮放比例
        /// </summary>
        public static void PrintAllScreenScalingFactors()
        {
            // GetScreenScalingFactor reads the desktop device context, so the factor printed for
            // each screen is the system DPI ratio.
            foreach (var screen in WinForms.Screen.AllScreens)
            {
                float scalingFactor = GetScreenScalingFactor(screen);
                Console.WriteLine(string.Format("Screen: {0}, Scaling Factor: {1}", screen.DeviceName, scalingFactor));
            }
        }
        private double Get_MonitorScale()
        {
            // Stores and returns the horizontal device scale, for example 1.5 at 144 DPI. It is
            // 1.0 when the main window has no presentation source yet.
            var source = PresentationSource.FromVisual(Application.Current.MainWindow);
            if (source?.CompositionTarget != null)
            {
                var matrix = source.CompositionTarget.TransformToDevice;
                return scale = matrix.M11; // DPI水平比例
            }
            return scale = 1.0;
        }

        /// <summary>
        /// 取得螢幕比例
        /// </summary>
        /// <returns></returns>
        public static float GetScreenScalingFactor0()
        {
            // Logical DPI divided by 96: 120 gives 1.25 and 144 gives 1.5. The HDC must be
            // released before the Graphics is disposed.
            Graphics graphics = Graphics.FromHwnd(IntPtr.Zero);
            IntPtr desktop = graphics.GetHdc();
            int LogicalScreenHeight = GetDeviceCaps(desktop, LOGPIXELSY);
            int PhysicalScreenHeight = WinForms.Screen.PrimaryScreen.Bounds.Height;
            float ScreenScalingFactor = (float)LogicalScreenHeight / 96.0f;
            graphics.ReleaseHdc(desktop);
            graphics.Dispose();
            return ScreenScalingFactor; // 1.25 = 125%
        }
        public static float GetScreenScalingFactor(WinForms.Screen screen)
        {
            // Same ratio as GetScreenScalingFactor0 but read from the horizontal DPI. The HDC is
            // released inside the using block, before the Graphics is disposed.
            using (Graphics graphics = Graphics.FromHwnd(IntPtr.Zero))
            {
                IntPtr hdc = graphics.GetHdc();
                int logicalScreenWidth = GetDeviceCaps(hdc, LOGPIXELSX);
                graphics.ReleaseHdc(hdc);

                return (float)logicalScreenWidth / 96.0f; // 正常 DPI 是 96
            }
        }

        /// <summary>
        /// 發送到LCD崁入式觸控螢幕
        /// </summary>
        /// <param name="bitmap"></param>
        private void SendCalendarToDevice(Bitmap bitmap)
        {
            // 将 Bitmap 转换为 byte[] 数组
            using (MemoryStream memoryStream = new MemoryStream())
            {
                // The bitmap is sent as a PNG overlay. Send failures are ignored, and the returned
                // serial is not kept.
                bitmap.Save(memoryStream, System.Drawing.Imaging.ImageFormat.Png);
                byte[] imageBytes = memoryStream.ToArray();

                // 调用方法发送 byte[] 数组到USB设备
                if (_messenger != null)
                {
                    if (_messenger.Status())
                    {
                        try
                        {
                            _messenger.SendOSDDataBuf(imageBytes, 0, 0, 0);
                        }
                        catch (Exception ex)
                        {

                        }
                    }
                }
            }
        }
        /// <summary>
        /// 更新自定義日曆,它把Bitmap圖象日曆轉換為WPF可顯示的圖像格式並將其在WPF的Image控件中顯示
        /// </summary>
        /// <param name="bitmap"></param>
        private void UpdateCalendarOnWPF(Bitmap bitmap)
        {
            // Round-trips through PNG bytes to get a WPF image. BitmapCacheOption.OnLoad decodes
            // everything during EndInit, so the stream can be disposed right after, and the caller
            // may dispose the Bitmap once this returns.
            byte[] imageBytes;
            using (MemoryStream memoryStream = new MemoryStream())
            {
                bitmap.Save(memoryStream, System.Drawing.Imaging.ImageFormat.Png);
                imageBytes = memoryStream.ToArray();
            }
            BitmapImage bitmapImage = new BitmapImage();
            using (MemoryStream memoryStream = new MemoryStream(imageBytes))
            {
                bitmapImage.BeginInit();
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImage.StreamSource = memoryStream;
                bitmapImage.EndInit();
            }
            // 创建一个Image控件来显示Bitmap
            System.Windows.Controls.Image image = new System.Windows.Controls.Image
            {
                Source = bitmapImage,
                Stretch = System.Windows.Media.Stretch.Fill, // 根据需要调整延展方式
            };

            // A 1480×720 frame is shown at 480×234, matching the preview grid size that SetLCDSize
            // sets for that width.
            if (bitmap.Width == 1480 && bitmap.Height == 720)
            {
                image.Width = 480;
                image.Height = 234;
            }

            // 将Image控件添加到Grid中
            MonthlyCalendar_Grid.Children.Clear();
            MonthlyCalendar_Grid.Children.Add(image);
        }

        private System.Drawing.Bitmap CreateDynamicCalendarImage_Common(int year,int month,int day, int nOSDWidth = 480,int nOSDHeight = 480)
        {
            // Same DPI lookup as CreateDynamicCalendarImage. The layout engine builds its options
            // from the requested size instead of the canvas and cell fields from SetLCDSize.
            double dpiX;
            var dpiWindow = PresentationSource.FromVisual(Application.Current.MainWindow);
            if (dpiWindow != null)
            {
                dpiX = 96.0 * dpiWindow.CompositionTarget.TransformToDevice.M11;
            }
            else
            {
                using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
                {
                    dpiX = g.DpiX;
                }
            }

            System.Drawing.Brush monthBrush = ConvertToDrawingCalendarBrush(ThisMonthBrush);
            System.Drawing.Brush yearBrush = ConvertToDrawingCalendarBrush(ThisYearBrush);
            System.Drawing.Brush weekBrush = ConvertToDrawingCalendarBrush(ThisWeekBrush);
            System.Drawing.Brush previousMonthBrush = ConvertToDrawingOpacityBrush(PreviousMonthBrush, 0.5);
            System.Drawing.Brush thisDayBrush = ConvertToDrawingCalendarBrush(ThisDayBrush);
            System.Drawing.Brush nextMonthBrush = ConvertToDrawingOpacityBrush(NextMonthBrush, 0.5);
            System.Drawing.Brush todayBrush = ConvertToDrawingBrush(TodayBrush);

            GarraDor.CalendarRenderOptions options = GarraDor.CalendarLayoutEngine.CreateDefaultOptions(
                nOSDWidth,
                nOSDHeight,
                dpiX,
                monthBrush,
                yearBrush,
                weekBrush,
                previousMonthBrush,
                thisDayBrush,
                nextMonthBrush,
                todayBrush);
            // Set after CreateDefaultOptions, so it overrides whatever value that call chose.
            options.ReservedBottomPixels = 80;
            return GarraDor.CalendarRenderer.Render(options, year, month, day);
        }
        
        /// <summary>
        /// 更新日曆與背景圖像，傳入年、月、日、日曆背景、寬度、高度
        /// </summary>
        /// <param name="year"></param>
        /// <param name="month"></param>
        /// <param name="day"></param>
        /// <param name="filePath"></param>
        /// <param name="newWidth"></param>
        /// <param name="newHeight"></param>
        private void UpdateCalendar_And_Background(int year, int month, int day, string filePath, int newWidth, int newHeight)
        {
            // The main redraw path for the timer, settings and color handlers. filePath must not
            // be null, because its extension is lower-cased directly. Background files with any
            // other extension, or a failed resize, leave the calendar drawn without a background.
            using (System.Drawing.Bitmap calendarBitmap = CreateDynamicCalendarImage_Common(year, month, day, newWidth, newHeight))
            {
                System.Drawing.Bitmap bitmap = null;
                byte[] bgBytes = null;

                string ext = System.IO.Path.GetExtension(filePath).ToLower();
                if (ext == ".jpg" || ext == ".jpeg" || ext == ".png" || ext == ".bmp")
                {
                    bgBytes = GarraDor.GACommonMedia
                        .ResizeAndCropImage(filePath, newWidth, newHeight, false, null);
                }

                if (bgBytes != null)
                {
                    using (var ms = new System.IO.MemoryStream(bgBytes))
                    using (System.Drawing.Bitmap bgBitmap = new System.Drawing.Bitmap(ms))
                    {
                        // The calendar is blended over the resized background at 85% opacity
                        // across the whole frame.
                        bitmap = GarraDor.CalendarOverlayEngine.CombineCalendarOnBackground(
                            bgBitmap,
                            calendarBitmap,
                            0.85f,
                            GarraDor.CalendarOverlayEngine.CalendarOverlayPlacement.Fullscreen);
                    }
                }
                else
                {
                    bitmap = (System.Drawing.Bitmap)calendarBitmap.Clone();
                }

                // ProcessStreamVideo_NewFrame works on a clone, and UpdateCalendarOnWPF copies the
                // pixels into PNG bytes, so disposing the bitmap afterwards is fine for both.
                ProcessStreamVideo_NewFrame(bitmap);
                UpdateCalendarOnWPF(bitmap);
                bitmap.Dispose();
            }
        }
        private void UpdateCalendar_And_Background_org(int year, int month, int day, string filePath, int newWidth, int newHeight)
        {
            // Older variant built on CreateDynamicCalendarImage and the local
            // CombineCalendarOnBackground, with its default 0.9 opacity.
            using (Bitmap calendarBitmap = CreateDynamicCalendarImage(year, month, day))
            {
                Bitmap bitmap = null;
                byte[] bgBytes = null;

                string ext = System.IO.Path.GetExtension(filePath).ToLower();
                if (ext == ".jpg" || ext == ".jpeg" || ext == ".png" || ext == ".bmp")
                {
                    bgBytes = GarraDor.GACommonMedia.ResizeAndCropImage(filePath, newWidth, newHeight, false, null);

                }

                if (bgBytes != null)
                {
                    using (System.IO.MemoryStream ms = new System.IO.MemoryStream(bgBytes))
                    using (Bitmap bgBitmap = new Bitmap(ms))
                    {
                        bitmap = CombineCalendarOnBackground(bgBitmap, calendarBitmap);
                    }
                }
                else
                {
                    bitmap = (Bitmap)calendarBitmap.Clone();
                }
                ProcessStreamVideo_NewFrame(bitmap);
                UpdateCalendarOnWPF(bitmap);

            }
        }

        private static Bitmap CombineCalendarOnBackground(Bitmap bg, Bitmap calendar, float opacity = 0.9f)
        {
            if (bg == null) throw new ArgumentNullException("bg");
            if (calendar == null) throw new ArgumentNullException("calendar");

            // The result has the background's size and pixel format, and the calendar is stretched
            // to cover the whole background.
            Bitmap result = new Bitmap(bg.Width, bg.Height, bg.PixelFormat);
            using (Graphics g = Graphics.FromImage(result))
            {
                g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;

                // 1. 先畫背景
                g.DrawImage(bg, 0, 0, bg.Width, bg.Height);

                // 2. 計算日曆的座標（全畫面）
                Rectangle dest = new Rectangle(
                    0,
                    0,
                    bg.Width,
                    bg.Height);

                // 3. 畫日曆（帶透明度）
                DrawImageWithAlpha(g, calendar, dest, opacity);
            }

            return result;
        }

        private static void DrawImageWithAlpha(Graphics g, Bitmap overlayBitmap, Rectangle destRect, float opacity)
        {
            if (g == null) throw new ArgumentNullException("g");
            if (overlayBitmap == null) throw new ArgumentNullException("overlayBitmap");

            // Opacity is clamped to [0, 1]. At 0.999 or above the image is drawn plainly, because
            // the alpha scaling would change nothing.
            if (opacity < 0f) opacity = 0f;
            if (opacity > 1f) opacity = 1f;

            // 100%不透明時直接畫，避免不必要的ColorMatrix
            if (opacity >= 0.999f)
            {
                g.DrawImage(overlayBitmap, destRect);
                return;
            }

            // The fourth row scales only the alpha channel. A pixel with alpha 255 at opacity 0.85
            // comes out at about 217, and RGB stays unchanged.
            ColorMatrix cm = new ColorMatrix(new float[][]
            {
        new float[] { 1f, 0f, 0f, 0f, 0f },
        new float[] { 0f, 1f, 0f, 0f, 0f },
        new float[] { 0f, 0f, 1f, 0f, 0f },
        new float[] { 0f, 0f, 0f, opacity, 0f }, // Alpha
        new float[] { 0f, 0f, 0f, 0f, 1f }
            });

            using (ImageAttributes ia = new ImageAttributes())
            {
                ia.SetColorMatrix(cm, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);
                g.DrawImage(
                    overlayBitmap,
                    destRect,
                    0, 0, overlayBitmap.Width, overlayBitmap.Height,
                    GraphicsUnit.Pixel,
                    ia);
            }
        }
        private void UpdateCalendar_And_Background0(int year, int month, int day, string filePath, int newWidth, int newHeight)
        {
            // 创建动态日历图像
            using (Bitmap calendarBitmap = CreateDynamicCalendarImage(year, month, day))
            {
                Bitmap bitmap;
                byte[] bgBytes = null;
                string fileExtension = System.IO.Path.GetExtension(filePath).ToLower();

                if (fileExtension == ".jpg" || fileExtension == ".jpeg" || fileExtension == ".png" || fileExtension == ".bmp")
                {
                    bgBytes = GarraDor.GACommonMedia.ResizeAndCropImage(filePath, newWidth, newHeight, false, null);
                }

                if (bgBytes != null)
                {
                    using (MemoryStream ms = new MemoryStream(bgBytes))
                    using (Bitmap bgBitmap = new Bitmap(ms))
                    {
                        // 创建一个新的位图来绘制背景图像和日历
                        bitmap = new Bitmap(bgBitmap.Width, bgBitmap.Height);
                        using (Graphics g = Graphics.FromImage(bitmap))
                        {
                            // 设置高质量渲染
                            g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;

                            // 绘制背景图像
                            g.DrawImage(bgBitmap, 0, 0, bgBitmap.Width, bgBitmap.Height);

                            // 绘制日历图像
                            g.DrawImage(calendarBitmap, 0, 0, bgBitmap.Width, bgBitmap.Height);
                        }
                    }
                }
                else
                {
                    // 如果没有背景图像，直接使用日历图像
                    bitmap = (Bitmap)calendarBitmap.Clone();
                }

                // 发送合成后的图像到设备并更新WPF界面
                ProcessStreamVideo_NewFrame(bitmap);
                UpdateCalendarOnWPF(bitmap);
                bitmap.Dispose();
            }
        }
        /// <summary>
        /// 更新日曆
        /// </summary>
        /// <param name="year"></param>
        /// <param name="month"></param>
        /// <param name="day"></param>
        private void UpdateCalendar(int year, int month, int day)
        {
            // Calendar only, with no background.
            Bitmap bitmap = CreateDynamicCalendarImage(year, month, day);
            ProcessStreamVideo_NewFrame(bitmap);
            UpdateCalendarOnWPF(bitmap);
        }
        private void StartCalendarTimer()
        {
            if (calendarTimer == null)
            {
                calendarTimer = new DispatcherTimer();
            }


            // The interval counts from Start, not from midnight. The method also draws once
            // straight away.
            calendarTimer.Interval = TimeSpan.FromDays(1);
            calendarTimer.Tick += (s, e) =>
            {
                UpdateCalendar_And_Background(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, strCalendarBGImageFile, nLCDDisplayWidth, nLCDDisplayHeight);


            };
            calendarTimer.Start();

            // Update calendar
            UpdateCalendar_And_Background(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, strCalendarBGImageFile, nLCDDisplayWidth, nLCDDisplayHeight);

        }
        /// <summary>
        /// 每次觸發把 currentDate 加一秒並重建日曆圖像
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DateChangeTimer_Tick(object sender, EventArgs e)
        {
            // The date is taken after the step, so 23:59:59 plus one second already gives the next
            // day.
            currentDate = currentDate.AddSeconds(1); // 每秒加１
            Bitmap bitmap = CreateDynamicCalendarImage(currentDate.Year, currentDate.Month, currentDate.Day);
        }

        private void ProcessStreamVideo_NewFrame(Bitmap bitmap)
        {
            // 用克隆避免時序競爭
            using (var frameClone = (Bitmap)bitmap.Clone())
                VideoCallbackVideo_NewFrame(frameClone);
        }
        private void VideoCallbackVideo_NewFrame(Bitmap bitmap)
        {
            try
            {
                lock (frameLock)
                {
                    // The previous frame is disposed inside the lock before it is replaced.
                    latestStreamBitmap?.Dispose();

                    // 原始畫面：bitmap
                    // 目標大小：LCD 尺寸
                    using (bitmap)
                    {
                        latestStreamBitmap = RenderFrameForLcd(bitmap, nLCDDisplayWidth, nLCDDisplayHeight, _videoScaleMode);

                        // A frame is sent only when the device is connected and has nothing
                        // queued. Frames produced while the device is busy are skipped, but
                        // latestStreamBitmap still holds the newest one.
                        if (_messenger != null && _messenger.Status() && _messenger.GetQueueCount() < 1)
                        {
                            byte[] jpg_bytes = GarraDor.GACommonMedia.ConvertBitmapToJpgBuffer(latestStreamBitmap, nLCDJpegQuality);
                            try
                            {
                                System.Math.Ceiling(jpg_bytes.Length / 1024.0);
                                // The scaled bitmap itself is handed to the real-time send, and
                                // the serial is kept in lCurrentQueueSN. Send exceptions are
                                // ignored, and any other exception in this method is printed.
                                lCurrentQueueSN = _messenger.SendRealTimeDataBitmapBuf(latestStreamBitmap);
                            }
                            catch (Exception ex) { }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception in VideoCallbackVideo_NewFrame: " + ex.Message);
            }
        }

        private void EnsureDesktopCanvas(int targetW, int targetH)
        {
            // Recreated only when the size changes. The Graphics is disposed before the bitmap it
            // draws on.
            if (_desktopCanvas == null || _desktopCanvas.Width != targetW || _desktopCanvas.Height != targetH)
            {
                _desktopG?.Dispose();
                _desktopCanvas?.Dispose();

                _desktopCanvas = new System.Drawing.Bitmap(targetW, targetH);
                _desktopG = System.Drawing.Graphics.FromImage(_desktopCanvas);

                // 常駐 Graphics 的高效設定，只需設一次
                _desktopG.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                _desktopG.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighSpeed;
                _desktopG.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
                _desktopG.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.Bilinear;
                _desktopG.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighSpeed;
            }
        }

        private Bitmap RenderFrameForLcdDesktop(Bitmap originalBitmap, int targetW, int targetH, VideoScaleMode mode)
        {
            int srcW = originalBitmap.Width;
            int srcH = originalBitmap.Height;

            // Draws into the shared canvas and returns a clone, so the caller's bitmap stays valid
            // when the next frame overwrites the canvas.
            EnsureDesktopCanvas(targetW, targetH);

            // 快速Clear，不用 new bitmap
            _desktopG.Clear(System.Drawing.Color.Black);

            switch (mode)
            {
                case VideoScaleMode.FillCrop:
                    {
                        // The four returned values are used as corner coordinates (x1, y1, x2,
                        // y2), so the crop size is x2 - x1 by y2 - y1.
                        var area = GarraDor.GACommonMedia.GetCenteredMaxRatioArea(srcW, srcH, targetW, targetH);
                        int fX = area.Item1;
                        int fY = area.Item2;
                        int fX2 = area.Item3;
                        int fY2 = area.Item4;

                        int cropW = fX2 - fX;
                        int cropH = fY2 - fY;

                        var cropRect = new System.Drawing.Rectangle(fX, fY, cropW, cropH);
                        var targetRect = new System.Drawing.Rectangle(0, 0, targetW, targetH);

                        _desktopG.DrawImage(originalBitmap, targetRect, cropRect, System.Drawing.GraphicsUnit.Pixel);
                        break;
                    }
                case VideoScaleMode.FitNoUpscale:
                    {
                        int drawW, drawH;

                        // Example: 320×240 into 480×480 is drawn as is at (80, 120). Larger
                        // sources fall through to the same aspect fit as Fit.
                        if (srcW <= targetW && srcH <= targetH)
                        {
                            drawW = srcW;
                            drawH = srcH;
                        }
                        else
                        {
                            float srcRatio = (float)srcW / srcH;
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
                        break;
                    }
                case VideoScaleMode.Fit:
                default:
                    {
                        // Example: 1920×1080 into 480×480 has a ratio above 1, so it is drawn 480
                        // wide and about 270 high, centered near y 105. A portrait 1080×1920
                        // becomes about 270 wide, centered near x 105.
                        float srcRatio = (float)srcW / srcH;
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
                        break;
                    }
            }
            // 這行很重要！回傳一份 copy（安全、回調主線程可用）
            return (Bitmap)_desktopCanvas.Clone();
        }
        private Bitmap RenderFrameForLcd(Bitmap originalBitmap, int targetW, int targetH, VideoScaleMode mode)
        {
            // Same three scaling modes as RenderFrameForLcdDesktop, but each call returns a new
            // black-filled bitmap drawn at high quality, and the caller owns it.
            int srcW = originalBitmap.Width;
            int srcH = originalBitmap.Height;

            switch (mode)
            {
                case VideoScaleMode.FillCrop:
                    {
                        var area = GarraDor.GACommonMedia.GetCenteredMaxRatioArea(srcW, srcH, targetW, targetH);
                        int fX = area.Item1;
                        int fY = area.Item2;
                        int fX2 = area.Item3;
                        int fY2 = area.Item4;

                        int cropW = fX2 - fX;
                        int cropH = fY2 - fY;

                        System.Drawing.Rectangle cropRect = new System.Drawing.Rectangle(fX, fY, cropW, cropH);
                        // The crop rectangle is copied out first and then stretched to the full
                        // target, so the target's aspect ratio comes from the crop area.
                        using (Bitmap cropped = originalBitmap.Clone(cropRect, originalBitmap.PixelFormat))
                        {
                            Bitmap fCropped = new Bitmap(targetW, targetH);
                            using (Graphics g = Graphics.FromImage(fCropped))
                            {
                                g.Clear(System.Drawing.Color.Black);
                                g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                                g.DrawImage(cropped, 0, 0, targetW, targetH);
                            }
                            return fCropped;
                        }
                    }
                case VideoScaleMode.FitNoUpscale:
                    {
                        Bitmap bitmap = new Bitmap(targetW, targetH);
                        using (Graphics g = Graphics.FromImage(bitmap))
                        {
                            g.Clear(System.Drawing.Color.Black);
                            g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;

                            // 判斷是否需縮放
                            int drawW, drawH;

                            if (srcW <= targetW && srcH <= targetH)
                            {
                                // 原圖尺寸 <= LCD，不放大
                                drawW = srcW;
                                drawH = srcH;
                            }
                            else
                            {
                                float srcRatio = (float)srcW / srcH;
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
                            g.DrawImage(originalBitmap, offsetX, offsetY, drawW, drawH);
                        }
                        return bitmap;
                    }
                case VideoScaleMode.Fit:
                default:
                    {
                        Bitmap bitmap = new Bitmap(targetW, targetH);
                        using (Graphics g = Graphics.FromImage(bitmap))
                        {
                            g.Clear(System.Drawing.Color.Black);
                            g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;

                            float srcRatio = (float)srcW / srcH;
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

                            g.DrawImage(originalBitmap, offsetX, offsetY, drawW, drawH);
                        }
                        return bitmap;
                    }
            }
        }

        public void Messenger_DataReceived(int returncode, long lQueueSN, string ReceivedMessage)
        {
            // We have to marshall to the main thread.
            Dispatcher.BeginInvoke(new Action(() => {
                // Some logic to process the incoming message from the USB device.
                if (returncode != (int)MiniLCD_MSGID.QUERY_BRIGHTNESS && returncode != (int)MiniLCD_MSGID.QUERY_ROTATION)
                {
                    lProcessQueueSN = lQueueSN;
                }
                switch (returncode)
                {

                    // A finished playback or an entry into power-save both refresh the brightness
                    // and rotation view through the current main object.
                    case (int)MiniLCD_MSGID.LCD_PLAY_CALLBACK:
                        ProcessLCDPlayCallback(lProcessQueueSN);
                        SetOpen_Brightness_Rotation(4);
                        break;
                    case (int)MiniLCD_MSGID.APM_ENTER_CB:
                        SetOpen_Brightness_Rotation(4);
                        break;
                    case (int)MiniLCD_MSGID.QUERY_BRIGHTNESS:
                        TextBright.Text = ReceivedMessage + " %";
                        break;
                    case (int)MiniLCD_MSGID.QUERY_ROTATION:
                        TextRotation.Text = ReceivedMessage + " °";
                        break;
                }
            }));
        }
        /// <summary>
        /// sendTime is in milliseconds since the Unix epoch; ProcessLCDPlayCallback uses it for
        /// elapsed-time logging and to prune entries.
        /// </summary>
        public void AddMyLCDPlayData(long processSN, string fileName)
        {
            // 创建新的 MyLCDPlayData 对象并添加到列表中
            MyLCDPlayData newData = new MyLCDPlayData
            {
                processSN = processSN,
                fileName = fileName,
                sendTime = DateTimeOffset.Now.ToUnixTimeMilliseconds()
            };

            MyLCDPlayDataList.Add(newData);

            // 打印添加数据的信息
            Console.WriteLine(String.Format("{0}: Added: ProcessSN={1}, FileName={2}, SendTime={3}", OEMManager.Current.APP_NAME, newData.processSN, newData.fileName, newData.sendTime));
        }
        public void ProcessLCDPlayCallback(long cmdSN)
        {
            // 查找并删除与 cmdSN 匹配的数据
            var matchedItem = MyLCDPlayDataList.FirstOrDefault(x => x.processSN == cmdSN);
            long currentTimeMilliseconds = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            // An entry whose processSN is 0 is never processed.
            if (matchedItem.processSN != 0)
            {
                long elapsedMilliseconds = currentTimeMilliseconds - matchedItem.sendTime;
                Console.WriteLine(String.Format("{0}: Elapsed Time for ProcessSN={1}: {2} milliseconds", OEMManager.Current.APP_NAME, matchedItem.processSN, elapsedMilliseconds));
                // 执行特定的操作
                PerformActions(matchedItem);
                MyLCDPlayDataList.Remove(matchedItem);
                // log all data before it
                var outdatedItems = MyLCDPlayDataList.Where(x => x.sendTime < matchedItem.sendTime).ToList();
                foreach (var item in outdatedItems)
                {
                    Console.WriteLine(String.Format("{0}: Removing outdated data: ProcessSN={1}, FileName={2}, SendTime={3}", OEMManager.Current.APP_NAME, item.processSN, item.fileName, item.sendTime));
                }

                // remove all data before it
                MyLCDPlayDataList.RemoveAll(x => x.sendTime < matchedItem.sendTime);
            }
        }


        private void BackgroundMediaViewer_MediaOpened(object sender, RoutedEventArgs e)
        {
        }

        private void PerformActions(MyLCDPlayData data)
        {
            // 根据 fileName 判断播放的媒体类型
            Console.WriteLine(OEMManager.Current.APP_NAME + ": Processing " + data.fileName);
            string fileExtension = System.IO.Path.GetExtension(data.fileName).ToLower();
            switch (fileExtension)
            {
                case ".jpg" or ".jpeg" or ".png":
                    break;
                case ".bmp":
                    break;
            }
            // Only the first non-null object in this order is reset, even when several are cached.
            if (boreasLCDMain != null)
                boreasLCDMain.ResetClockPosition(255);
            else if (chioneLCDMain != null)
                chioneLCDMain.ResetClockPosition(255);
            else if (auraKKLCDMain != null)
                auraKKLCDMain.ResetClockPosition(255);
            else if (auraLite2LCDMain != null)
                auraLite2LCDMain.ResetClockPosition(255);
            else if (atlasLCDMain != null)
                atlasLCDMain.ResetClockPosition(255);
            else if (chioneLCD5Main != null)
                chioneLCD5Main.ResetClockPosition(255);
            else if (chioneLCD6Main != null)
                chioneLCD6Main.ResetClockPosition(255);
        }
        /// <summary>
        /// 依色塊的 Tag 設定選取的顏色
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SetForegroundBtnCustom(object sender, RoutedEventArgs e)
        {
            // A null Tag converts to 0. Tags outside 1 to 14 keep the white default. Nothing is
            // applied to the calendar until Button_Click_Apply runs.
            int tag = Convert.ToInt32((sender as SELLANOR.Themes.RadioButtonColorBlock).Tag);
            WPFMedia.SolidColorBrush Setcolor = new WPFMedia.SolidColorBrush((WPFColor)WPFMedia.ColorConverter.ConvertFromString("#FFFFFF"));
            switch (tag)
            {
                case 1:
                    Setcolor = new WPFMedia.SolidColorBrush((WPFColor)WPFMedia.ColorConverter.ConvertFromString("#FF0000"));//#FF0000
                    break;
                case 2:
                    Setcolor = new WPFMedia.SolidColorBrush((WPFColor)WPFMedia.ColorConverter.ConvertFromString("#FFA500"));//#FFA500
                    break;
                case 3:
                    Setcolor = new WPFMedia.SolidColorBrush((WPFColor)WPFMedia.ColorConverter.ConvertFromString("#FFFF00"));//#FFFF00
                    break;
                case 4:
                    Setcolor = new WPFMedia.SolidColorBrush((WPFColor)WPFMedia.ColorConverter.ConvertFromString("#80FF00"));//#80FF00
                    break;
                case 5:
                    Setcolor = new WPFMedia.SolidColorBrush((WPFColor)WPFMedia.ColorConverter.ConvertFromString("#00FF00"));//#00FF00
                    break;
                case 6:
                    Setcolor = new WPFMedia.SolidColorBrush((WPFColor)WPFMedia.ColorConverter.ConvertFromString("#00FE7F"));//#00FE7F
                    break;
                case 7:
                    Setcolor = new WPFMedia.SolidColorBrush((WPFColor)WPFMedia.ColorConverter.ConvertFromString("#00FFFF"));//#00FFFF
                    break;
                case 8:
                    Setcolor = new WPFMedia.SolidColorBrush((WPFColor)WPFMedia.ColorConverter.ConvertFromString("#0080FF"));//#0080FF
                    break;
                case 9:
                    Setcolor = new WPFMedia.SolidColorBrush((WPFColor)WPFMedia.ColorConverter.ConvertFromString("#0000FF"));//#0000FF
                    break;
                case 10:
                    Setcolor = new WPFMedia.SolidColorBrush((WPFColor)WPFMedia.ColorConverter.ConvertFromString("#460278"));//#460278
                    break;
                case 11:
                    Setcolor = new WPFMedia.SolidColorBrush((WPFColor)WPFMedia.ColorConverter.ConvertFromString("#FF00FF"));//#FF00FF
                    break;
                case 12:
                    Setcolor = new WPFMedia.SolidColorBrush((WPFColor)WPFMedia.ColorConverter.ConvertFromString("#FF0080"));//#FF0080
                    break;
                case 13:
                    Setcolor = new WPFMedia.SolidColorBrush((WPFColor)WPFMedia.ColorConverter.ConvertFromString("#FFFFFF"));
                    break;
                case 14:
                    Setcolor = new WPFMedia.SolidColorBrush((WPFColor)WPFMedia.ColorConverter.ConvertFromString("#000000"));
                    break;
            }
            // Setting the sliders raises Slider_Color3_ValueChanged, which also refreshes
            // ColorPickerShow while an edit target is selected.
            Slider_Color3_R.Value = Setcolor.Color.R;
            Slider_Color3_G.Value = Setcolor.Color.G;
            Slider_Color3_B.Value = Setcolor.Color.B;
            TextBoxInfor_R.Text = Slider_Color3_R.Value.ToString();
            TextBoxInfor_G.Text = Slider_Color3_G.Value.ToString();
            TextBoxInfor_B.Text = Slider_Color3_B.Value.ToString();
            // The hue slider is moved to match the chosen RGB color.
            SELLANOR.Class.ColorRGB.HSV colorhsv = SELLANOR.Class.ColorRGB.RGBToHSV(new SELLANOR.Class.ColorRGB.RGB(Setcolor.Color.R, Setcolor.Color.G, Setcolor.Color.B));
            Slider_Color2.Value = colorhsv.H;
            ColorPickerShow.Background = Setcolor;
        }
        private void UpdateSliderTextBlocks()
        {
            // Values are printed as doubles; the handlers only ever place whole byte values in
            // these sliders.
            TextBoxInfor_R.Text = Slider_Color3_R.Value.ToString();
            TextBoxInfor_G.Text = Slider_Color3_G.Value.ToString();
            TextBoxInfor_B.Text = Slider_Color3_B.Value.ToString();
        }
        private void SetColorForComponent(Border border, WPFMedia.SolidColorBrush color)
        {
            // Only a RadioButtonColorBlock child is recolored; any other child is left alone.
            if (border.Child is SELLANOR.Themes.RadioButtonColorBlock component)
            {
                component.Background = color;
            }
        }

        private void Dialog_DoneClicked(object sender, System.EventArgs e)
        {

        }
        /// <summary>
        /// Pick an image, check its size, pass it through ConvertDialog, then copy the result into
        /// the resolution image folder and add a tile for it. The calendar background does not
        /// change until that tile is applied.
        /// </summary>
        private void Button_Click_Add(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog openFileDialog1 = new Microsoft.Win32.OpenFileDialog();

            // 設置過濾條件，指定只能瀏覽 图片文件
            openFileDialog1.Filter = "Image files (*.png;*.jpeg;*.jpg;*.bmp)|*.png;*.jpeg;*.jpg;*.bmp";
            // Both a null and an empty folder start the dialog in the user's Pictures folder.
            if (StrImageFolder == null)
            {
                StrImageFolder = System.Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            }
            else if (string.IsNullOrEmpty(StrImageFolder))
            {
                StrImageFolder = System.Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            }
            openFileDialog1.InitialDirectory = StrImageFolder;

            if ((bool)openFileDialog1.ShowDialog())
            {
                imagePath = openFileDialog1.FileName; // 获取选择的文件路径
                string ext = string.Empty;
                ext = System.IO.Path.GetExtension(imagePath).ToLower();
                if (ext.Equals(".jpg") || ext.Equals(".jpeg") || ext.Equals(".png") || ext.Equals(".bmp"))
                {
                    if (imagePath != null)
                    {
                        // At this point the path always has one of the four image extensions, so
                        // the folder is taken from GetDirectoryName.
                        if (System.IO.Path.HasExtension(imagePath))
                        {
                            StrImageFolder = System.IO.Path.GetDirectoryName(imagePath);
                        }
                        else
                        {
                            StrImageFolder = imagePath;
                        }
                        // The chosen folder is saved before conversion, so it stays saved even if
                        // the dialog is cancelled.
                        settingsManager.SetStringValue("ImageVideoFolder", StrImageFolder);

                        long fileSize = 0;
                        // The size is read through a FileStream. An IOException, for example from
                        // a locked file, is printed and the add is abandoned.
                        try
                        {
                            using (FileStream fs = new FileStream(imagePath, FileMode.Open, FileAccess.Read))
                            {
                                fileSize = fs.Length;
                                Console.WriteLine($"{imagePath} fileSize:{fileSize}");
                            }
                            if (fileSize > MaxConvertFileSize)
                            {
                                System.Windows.MessageBox.Show(OEMManager.Current.APP_NAME + ": Failed to load video: Too large");
                                return;
                            }
                        }
                        catch (IOException ex)
                        {
                            Console.WriteLine(OEMManager.Current.APP_NAME + ": An IO exception has been thrown!");
                            Console.WriteLine(ex.ToString());
                            return;
                        }

                        ConvertDialog convertDialog = new ConvertDialog();
                        convertDialog.DevicePID = strUSB_pid;
                        convertDialog.InputFilePath = imagePath;
                        convertDialog.OutputFolderPath = null;
                        convertDialog.ApplyInitialSettings();
                        convertDialog.DoneClicked += Dialog_DoneClicked;
                        Window parentWindow = Window.GetWindow(this);

                        if (parentWindow != null)
                        {
                            convertDialog.Owner = parentWindow;
                            convertDialog.WindowStartupLocation = WindowStartupLocation.Manual;
                            // Centers the dialog over its owner. Example: an owner at Left 100
                            // that is 1000 wide and a 400-wide dialog give Left 100 + 300 = 400.
                            convertDialog.Left = parentWindow.Left + (parentWindow.Width - convertDialog.Width) / 2;
                            convertDialog.Top = parentWindow.Top + (parentWindow.Height - convertDialog.Height) / 2;
                        }


                        bool? bResult = convertDialog.ShowDialog();


                        if (bResult == true)
                        {
                            string strOutputFileName = convertDialog.OutputFileName;
                            // The converted output path replaces imagePath, which is what
                            // Add_Mp4Img copies.
                            imagePath = strOutputFileName;
                            ext = System.IO.Path.GetExtension(imagePath).ToLower();
                        }
                        else
                        {
                            // On cancel the brightness and rotation view is refreshed and nothing
                            // is copied.
                            SetOpen_Brightness_Rotation(4);
                            return;
                        }
                        Add_Mp4Img(1);
                    }
                }
            }

        }

        private void SetCalendarBackground(string imagePath)
        {
            try
            {
                // Resized and cropped to the LCD size and set as the grid's own background. Errors
                // are shown in a message box.
                byte[] imageBytes = GarraDor.GACommonMedia.ResizeAndCropImage(imagePath, nLCDDisplayWidth, nLCDDisplayHeight,false,null);

                if (imageBytes != null)
                {
                    SWM.ImageBrush imageBrush = new SWM.ImageBrush(GarraDor.GACommonMedia.GetImageFromByteArray(imageBytes));
                    MonthlyCalendar_Grid.Background = imageBrush;
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(OEMManager.Current.APP_NAME + ": Error loading image: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// 更新顏色
        /// </summary>
        /// <param name="R"></param>
        /// <param name="G"></param>
        /// <param name="B"></param>
        /// <returns></returns>
        static private string CalendarColorFormat(int R, int G, int B)
        {
            // Channels are clamped before formatting. Example: (255, 165, 0) gives "#FFA500", and
            // (300, -5, 16) gives "#FF0010".
            R = Clamp(R, 0, 255);
            G = Clamp(G, 0, 255);
            B = Clamp(B, 0, 255);
            return string.Format("#{0:X2}{1:X2}{2:X2}", R, G, B);
        }

        static private int Clamp(int value, int min, int max)
        {
            if (value < min)
            {
                return min;
            }
            if (value > max)
            {
                return max;
            }
            return value;
        }

        /// <summary>
        /// 同意,應用的button
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Button_Click_Apply(object sender, RoutedEventArgs e)
        {
            string resultString = "#FFFFFF"; // 初始化默认颜色
            // ColorPickerShow.Background must be a SolidColorBrush, or the cast throws. The same
            // brush instance is shared by the target radio button and the brush field.
            var backgroundBrush = (SWM.SolidColorBrush)ColorPickerShow.Background;
            byte R = backgroundBrush.Color.R;
            byte G = backgroundBrush.Color.G;
            byte B = backgroundBrush.Color.B;
            resultString = CalendarColorFormat(R, G, B);

            // 如果选中了特定的 MonthButtonS 按钮，则将 ColorPickerShow 的颜色应用到 RadioBtn 中
            if (setMonthColorBtn)
                RadioBtn_M.Background = backgroundBrush;
            else if (setYearColorBtn)
                RadioBtn_Y.Background = backgroundBrush;
            else if (setWeekColorBtn)
                RadioBtn_W.Background = backgroundBrush;
            else if (setDayColorBtn)
                RadioBtn_D.Background = backgroundBrush;
            else if (setTodayColorBtn)
                RadioBtn_T.Background = backgroundBrush;

            // Each target updates its brush, redraws with the current background, refreshes the
            // RGB text and stores the hex string under its own registry name. Day sets all three
            // day brushes together.
            if (setMonthColorBtn)
            {
                ThisMonthBrush = backgroundBrush;
                UpdateSliderTextBlocks();
                UpdateCalendar_And_Background(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, strCalendarBGImageFile, nLCDDisplayWidth, nLCDDisplayHeight);
                if (settingsManager != null)
                {
                    settingsManager.SetStringValue("MonthColor", resultString);
                }
            }
            else if (setYearColorBtn)
            {
                ThisYearBrush = backgroundBrush;
                UpdateCalendar_And_Background(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, strCalendarBGImageFile, nLCDDisplayWidth, nLCDDisplayHeight);
                UpdateSliderTextBlocks();
                if (settingsManager != null)
                {
                    settingsManager.SetStringValue("YearColor", resultString);
                }
            }
            else if (setWeekColorBtn)
            {
                ThisWeekBrush = backgroundBrush;
                UpdateCalendar_And_Background(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, strCalendarBGImageFile, nLCDDisplayWidth, nLCDDisplayHeight);
                UpdateSliderTextBlocks();
                if (settingsManager != null)
                {
                    settingsManager.SetStringValue("WeekColor", resultString);
                }
            }
            else if (setDayColorBtn)
            {
                PreviousMonthBrush = backgroundBrush;
                ThisDayBrush = backgroundBrush;
                NextMonthBrush = backgroundBrush;
                UpdateCalendar_And_Background(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, strCalendarBGImageFile, nLCDDisplayWidth, nLCDDisplayHeight);
                UpdateSliderTextBlocks();
                if (settingsManager != null)
                {
                    settingsManager.SetStringValue("DayColor", resultString);
                }
            }
            else if (setTodayColorBtn)
            {
                int daysInMonth = DateTime.DaysInMonth(setcurrentDate.Year, setcurrentDate.Month);
                int today = setcurrentDate.Day;
                int firstDayOfWeek = (int)new DateTime(setcurrentDate.Year, setcurrentDate.Month, 1).DayOfWeek;
                TodayBrush = backgroundBrush;
                UpdateCalendar_And_Background(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, strCalendarBGImageFile, nLCDDisplayWidth, nLCDDisplayHeight);

                UpdateSliderTextBlocks();
                if (settingsManager != null)
                {
                    settingsManager.SetStringValue("TodayColor", resultString);
                }
            }

            // Tile handling runs only when a different tile was clicked since the last apply.
            if (radioButtonOd == radioButtonNw)
            {
                return;
            }
            if (radioButtonNw == null)
            {
                return;
            }
            if (radioButtonOd != null)
            {
                // The old tile is unlocked and the new one locked before radioButtonOd moves, so
                // each step acts on the correct tile.
                SetTileLockState(radioButtonOd, 1);
            }
            SetTileLockState(radioButtonNw, 2);
            radioButtonOd = radioButtonNw;
            if (radioButtonOd.Tag != null)
            {
                string str = radioButtonOd.Tag.ToString();
                Console.WriteLine("radioButtonOd " + str);
                // An empty path is not saved to the registry but still becomes the current
                // background.
                if (!string.IsNullOrEmpty(str))
                {
                    settingsManager.SetStringValue("CalendarBGImageFile", str);
                }
                strCalendarBGImageFile = str;
                UpdateCalendar_And_Background(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, strCalendarBGImageFile, nLCDDisplayWidth, nLCDDisplayHeight);
            }
            else
            {
                Console.WriteLine("File Tag is null");
            }
        }

        private void SetTileLockState(RadioButton R, int i)
        {
            // The content is expected to be the 88x88 Grid built by AddBackgroundTile, with the image at index
            // 0 and the delete button at index 1.
            if (R.Content is Grid grid && grid.Children.Count >= 2)
            {
                // 獲取 Grid 内的第二个控件，假設它是 RadioButton
                if (grid.Children[1] is RadioButton radioButton)
                {
                    // State 1 unchecks the tile and gives the delete button back its style: tiles
                    // with "Default_" in the path get the non-deletable one. The handler is
                    // removed before it is added, so it is never attached twice.
                    if (i == 1)
                    {
                        R.IsChecked = false;
                        radioButton.Style = (Style)FindResource(radioButton.Tag.ToString().IndexOf("Default_") != -1 ? "RadioButton-LCD-LISTImageDeleteNull" : "RadioButton-LCD-LISTImageDelete");
                        radioButton.Click -= RadioButton_Click_DeleteImg;
                        radioButton.Click += RadioButton_Click_DeleteImg;
                    }
                    else if (i == 2)
                    {
                        // State 2 shows the lock style. The delete handler is removed only when
                        // BkInt is 1, which any tile click sets.
                        radioButton.Style = (Style)FindResource("RadioButton-LCD-LISTImageLock");
                        if (BkInt == 1)
                        {
                            radioButton.Click -= RadioButton_Click_DeleteImg;
                        }
                    }
                }
            }
        }

        private async void OSDTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                // With OSD files listed, the preview grid is rendered and sent. Without them,
                // PlayEmptyFile sends the grid through its own path. Exceptions are ignored
                // because an async void tick has no caller to catch them.
                if (filesOSD != null && filesOSD.Length > 0)
                {
                    byte[] imageBytes = await GetCalendarToImageBytesAsync();
                    if (imageBytes != null)
                    {
                        SendImageToLCD(imageBytes);
                    }
                }
                else
                {
                    PlayEmptyFile();
                }
            }
            catch (Exception ex)
            {
            }
        }
        public static bool IsUserControlVisible(System.Windows.Controls.UserControl control)
        {
            // The walk continues only while parents are UserControls; the first parent of another
            // kind ends it. Example: a control hosted directly in a Grid checks only its own
            // Visibility.
            while (control != null)
            {
                if (control.Visibility != Visibility.Visible)
                    return false;

                var parent = control.Parent as UIElement;
                if (parent == null) break;
                control = parent as UserControl;
            }
            return true;
        }
        private async Task<byte[]> GetCalendarToImageBytesAsync()
        {
            if (!IsUserControlVisible(this))
            {
                return null;
            }

            if (MonthlyCalendar_Grid.IsVisible == false)
                return null;

            // Awaiting an empty operation at Render priority lets pending layout and rendering
            // finish before the grid is captured.
            await this.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render);

            // Captured at the LCD size and 96 DPI, whatever size the preview grid has.
            RenderTargetBitmap renderBitmap = new RenderTargetBitmap(
                nLCDDisplayWidth, nLCDDisplayHeight, 96.0, 96.0, SWM.PixelFormats.Default);
            renderBitmap.Render(MonthlyCalendar_Grid);

            PngBitmapEncoder pngEncoder = new PngBitmapEncoder();
            pngEncoder.Frames.Add(BitmapFrame.Create(renderBitmap));

            using (MemoryStream memoryStream = new MemoryStream())
            {
                pngEncoder.Save(memoryStream);
                return memoryStream.ToArray();
            }
        }
        private byte[] SaveRenderTargetBitmapAsPng(RenderTargetBitmap renderBitmap)
        {
            // Same PNG encoding as the other render helpers, returning the bytes in memory.
            var pngEncoder = new PngBitmapEncoder();
            pngEncoder.Frames.Add(BitmapFrame.Create(renderBitmap));
            using (var memoryStream = new MemoryStream())
            {
                pngEncoder.Save(memoryStream);
                return memoryStream.ToArray();
            }
        }

        /// <summary>
        /// 發送影像到小螢幕
        /// </summary>
        /// <param name="imageBytes"></param>
        /// <param name="needUpdate"></param>
        private void SendImageToLCD(byte[] imageBytes, bool needUpdate = false)
        {
            // Sends straight away without checking the device status, and records the serial.
            lCurrentQueueSN = _messenger.SendOSDDataBuf(imageBytes, 0, 0, 0);
            // 需要更新時，另存暫存檔並寫入設定
            if (needUpdate)
            {
                // When needUpdate is set, the PNG is saved into the config folder as
                // CalendarTemp.png, overwriting any earlier copy, and the bytes go to the
                // registry, from where LoadSettings resends them at the next start.
                string sequenceFileName1 = "CalendarTemp.png";
                string ext1 = "png";

                string destinationPath1 = System.IO.Path.Combine(AppLocalPaths.ConfigFolder, sequenceFileName1);
                GarraDor.GACommonMedia.SaveBufferAsImage(imageBytes, destinationPath1, ext1);
                if (settingsManager != null)
                {
                    settingsManager.SetBinaryValue("CalendarOSDImageBuffer", imageBytes);
                }
            }
        }

        private SWM.SolidColorBrush GetSelectedColorFromColorPicker()
        {
            SELLANOR.Themes.RadioButtonColorBlock component = ColorBlock_Border.Child as SELLANOR.Themes.RadioButtonColorBlock;
            if (component != null)
            {
                // Returns a new brush with the block's color, so later edits to the block do not
                // change it. Without a block it returns red.
                return new SWM.SolidColorBrush((component.Background as SWM.SolidColorBrush).Color);
            }
            return SWM.Brushes.Red;
        }

        /// <summary>
        /// 檢查Month button的function.. remember this.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SetMonthColor(object sender, RoutedEventArgs e)
        {
            // Components 1 to 5 map to month, year, week, day and today. Each handler highlights
            // its own component and blackens the rest, then loads that part's current color into
            // the sliders, text boxes, preview and hue slider.
            Picker1.Visibility = Visibility.Visible;
            setMonthColorBtn = true;
            if (setMonthColorBtn)
            {
                setYearColorBtn = false;
                setWeekColorBtn = false;
                setDayColorBtn = false;
                setTodayColorBtn = false;

                WPFColor mainBtnColor = WPFColor.FromArgb(255, 42, 42, 42); // #FF2A2A2A
                Component1.Background = new WPFMedia.SolidColorBrush(mainBtnColor);

                WPFColor BluebrushColor = WPFColor.FromArgb(255, 0, 0, 0); // Black
                Component2.Background = new WPFMedia.SolidColorBrush(BluebrushColor);
                Component3.Background = new WPFMedia.SolidColorBrush(BluebrushColor);
                Component4.Background = new WPFMedia.SolidColorBrush(BluebrushColor);
                Component5.Background = new WPFMedia.SolidColorBrush(BluebrushColor);

                WPFMedia.SolidColorBrush backgroundBrush = (WPFMedia.SolidColorBrush)RadioBtn_M.Background;

                byte R = backgroundBrush.Color.R;
                byte G = backgroundBrush.Color.G;
                byte B = backgroundBrush.Color.B;
                Slider_Color3_R.Value = R;
                Slider_Color3_G.Value = G;
                Slider_Color3_B.Value = B;
                // 更新文本框的文本
                TextBoxInfor_R.Text = ((int)Slider_Color3_R.Value).ToString();
                TextBoxInfor_G.Text = ((int)Slider_Color3_G.Value).ToString();
                TextBoxInfor_B.Text = ((int)Slider_Color3_B.Value).ToString();
                // 设置 ColorPickerShow 的背景颜色以反映当前按钮所选择的颜色
                ColorPickerShow.Background = backgroundBrush;
                SELLANOR.Class.ColorRGB.HSV hsv = SELLANOR.Class.ColorRGB.RGBToHSV(new SELLANOR.Class.ColorRGB.RGB(R, G, B));
                Slider_Color2.Value = hsv.H;

            }
        }

        /// <summary>
        /// 檢查Year button的function.. remember this.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SetYearColor(object sender, RoutedEventArgs e)
        {
            // Year edit target: Component2 is highlighted, and RadioBtn_Y's color loads into the
            // picker.
            Picker1.Visibility = Visibility.Visible;
            setYearColorBtn = true;
            if (setYearColorBtn)
            {
                setMonthColorBtn = false;
                setWeekColorBtn = false;
                setDayColorBtn = false;
                setTodayColorBtn = false;

                WPFColor mainBtnColor = WPFColor.FromArgb(255, 42, 42, 42); // #FF2A2A2A
                Component2.Background = new WPFMedia.SolidColorBrush(mainBtnColor);

                WPFColor BluebrushColor = WPFColor.FromArgb(255, 0, 0, 0); // Black
                Component1.Background = new WPFMedia.SolidColorBrush(BluebrushColor);
                Component3.Background = new WPFMedia.SolidColorBrush(BluebrushColor);
                Component4.Background = new WPFMedia.SolidColorBrush(BluebrushColor);
                Component5.Background = new WPFMedia.SolidColorBrush(BluebrushColor);

                WPFMedia.SolidColorBrush backgroundBrush = (WPFMedia.SolidColorBrush)RadioBtn_Y.Background;

                byte R = backgroundBrush.Color.R;
                byte G = backgroundBrush.Color.G;
                byte B = backgroundBrush.Color.B;
                Slider_Color3_R.Value = R;
                Slider_Color3_G.Value = G;
                Slider_Color3_B.Value = B;
                // 更新文本框的文本
                TextBoxInfor_R.Text = ((int)Slider_Color3_R.Value).ToString();
                TextBoxInfor_G.Text = ((int)Slider_Color3_G.Value).ToString();
                TextBoxInfor_B.Text = ((int)Slider_Color3_B.Value).ToString();
                // 设置 ColorPickerShow 的背景颜色以反映当前按钮所选择的颜色
                ColorPickerShow.Background = backgroundBrush;
                SELLANOR.Class.ColorRGB.HSV hsv = SELLANOR.Class.ColorRGB.RGBToHSV(new SELLANOR.Class.ColorRGB.RGB(R, G, B));
                Slider_Color2.Value = hsv.H;

            }
        }

        /// <summary>
        /// 檢查week button的function.. remember this.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SetWeekColor(object sender, RoutedEventArgs e)
        {
            // Week edit target: Component3 is highlighted, and RadioBtn_W's color loads into the
            // picker.
            Picker1.Visibility = Visibility.Visible;
            setWeekColorBtn = true;
            if (setWeekColorBtn)
            {
                setMonthColorBtn = false;
                setYearColorBtn = false;
                setDayColorBtn = false;
                setTodayColorBtn = false;

                WPFColor mainBtnColor = WPFColor.FromArgb(255, 42, 42, 42); // #FF2A2A2A
                Component3.Background = new WPFMedia.SolidColorBrush(mainBtnColor);

                WPFColor BluebrushColor = WPFColor.FromArgb(255, 0, 0, 0); // Black
                Component1.Background = new WPFMedia.SolidColorBrush(BluebrushColor);
                Component2.Background = new WPFMedia.SolidColorBrush(BluebrushColor);
                Component4.Background = new WPFMedia.SolidColorBrush(BluebrushColor);
                Component5.Background = new WPFMedia.SolidColorBrush(BluebrushColor);

                WPFMedia.SolidColorBrush backgroundBrush = (WPFMedia.SolidColorBrush)RadioBtn_W.Background;

                byte R = backgroundBrush.Color.R;
                byte G = backgroundBrush.Color.G;
                byte B = backgroundBrush.Color.B;
                Slider_Color3_R.Value = R;
                Slider_Color3_G.Value = G;
                Slider_Color3_B.Value = B;
                // 更新文本框的文本
                TextBoxInfor_R.Text = ((int)Slider_Color3_R.Value).ToString();
                TextBoxInfor_G.Text = ((int)Slider_Color3_G.Value).ToString();
                TextBoxInfor_B.Text = ((int)Slider_Color3_B.Value).ToString();
                // 设置 ColorPickerShow 的背景颜色以反映当前按钮所选择的颜色
                ColorPickerShow.Background = backgroundBrush;
                SELLANOR.Class.ColorRGB.HSV hsv = SELLANOR.Class.ColorRGB.RGBToHSV(new SELLANOR.Class.ColorRGB.RGB(R, G, B));
                Slider_Color2.Value = hsv.H;
            }
        }

        /// <summary>
        /// 檢查day button的function.. remember this.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SetDayColor(object sender, RoutedEventArgs e)
        {
            // Day edit target: Component4 is highlighted, and RadioBtn_D's color loads into the
            // picker.
            Picker1.Visibility = Visibility.Visible;
            setDayColorBtn = true;
            if (setDayColorBtn)
            {
                setMonthColorBtn = false;
                setYearColorBtn = false;
                setWeekColorBtn = false;
                setTodayColorBtn = false;

                WPFColor mainBtnColor = WPFColor.FromArgb(255, 42, 42, 42); // #FF2A2A2A
                Component4.Background = new WPFMedia.SolidColorBrush(mainBtnColor);

                WPFColor BluebrushColor = WPFColor.FromArgb(255, 0, 0, 0); // Black
                Component1.Background = new WPFMedia.SolidColorBrush(BluebrushColor);
                Component2.Background = new WPFMedia.SolidColorBrush(BluebrushColor);
                Component3.Background = new WPFMedia.SolidColorBrush(BluebrushColor);
                Component5.Background = new WPFMedia.SolidColorBrush(BluebrushColor);

                WPFMedia.SolidColorBrush backgroundBrush = (WPFMedia.SolidColorBrush)RadioBtn_D.Background;

                byte R = backgroundBrush.Color.R;
                byte G = backgroundBrush.Color.G;
                byte B = backgroundBrush.Color.B;
                Slider_Color3_R.Value = R;
                Slider_Color3_G.Value = G;
                Slider_Color3_B.Value = B;
                // 更新文本框的文本
                TextBoxInfor_R.Text = ((int)Slider_Color3_R.Value).ToString();
                TextBoxInfor_G.Text = ((int)Slider_Color3_G.Value).ToString();
                TextBoxInfor_B.Text = ((int)Slider_Color3_B.Value).ToString();
                // 设置 ColorPickerShow 的背景颜色以反映当前按钮所选择的颜色
                ColorPickerShow.Background = backgroundBrush;
                SELLANOR.Class.ColorRGB.HSV hsv = SELLANOR.Class.ColorRGB.RGBToHSV(new SELLANOR.Class.ColorRGB.RGB(R, G, B));
                Slider_Color2.Value = hsv.H;
            }
        }

        /// <summary>
        /// 檢查today的button function.. remember this.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SetTodayColor(object sender, RoutedEventArgs e)
        {
            // Today edit target: Component5 is highlighted, and RadioBtn_T's color loads into the
            // picker.
            Picker1.Visibility = Visibility.Visible;
            setTodayColorBtn = true;
            if (setTodayColorBtn)
            {
                setMonthColorBtn = false;
                setYearColorBtn = false;
                setWeekColorBtn = false;
                setDayColorBtn = false;

                WPFColor mainBtnColor = WPFColor.FromArgb(255, 42, 42, 42); // #FF2A2A2A
                Component5.Background = new WPFMedia.SolidColorBrush(mainBtnColor);

                WPFColor BluebrushColor = WPFColor.FromArgb(255, 0, 0, 0); // Black
                Component1.Background = new WPFMedia.SolidColorBrush(BluebrushColor);
                Component2.Background = new WPFMedia.SolidColorBrush(BluebrushColor);
                Component3.Background = new WPFMedia.SolidColorBrush(BluebrushColor);
                Component4.Background = new WPFMedia.SolidColorBrush(BluebrushColor);

                WPFMedia.SolidColorBrush backgroundBrush = (WPFMedia.SolidColorBrush)RadioBtn_T.Background;

                byte R = backgroundBrush.Color.R;
                byte G = backgroundBrush.Color.G;
                byte B = backgroundBrush.Color.B;
                Slider_Color3_R.Value = R;
                Slider_Color3_G.Value = G;
                Slider_Color3_B.Value = B;
                // 更新文本框的文本
                TextBoxInfor_R.Text = ((int)Slider_Color3_R.Value).ToString();
                TextBoxInfor_G.Text = ((int)Slider_Color3_G.Value).ToString();
                TextBoxInfor_B.Text = ((int)Slider_Color3_B.Value).ToString();
                // 设置 ColorPickerShow 的背景颜色以反映当前按钮所选择的颜色
                ColorPickerShow.Background = backgroundBrush;
                SELLANOR.Class.ColorRGB.HSV hsv = SELLANOR.Class.ColorRGB.RGBToHSV(new SELLANOR.Class.ColorRGB.RGB(R, G, B));
                Slider_Color2.Value = hsv.H;
            }
        }

        private void UpdateYearSliderTextBlocks()
        {
            // Same output as UpdateSliderTextBlocks.
            TextBoxInfor_R.Text = Slider_Color3_R.Value.ToString();
            TextBoxInfor_G.Text = Slider_Color3_G.Value.ToString();
            TextBoxInfor_B.Text = Slider_Color3_B.Value.ToString();
        }
        private void UpdateWeekSliderTextBlocks()
        {
            TextBoxInfor_R.Text = Slider_Color3_R.Value.ToString();
            TextBoxInfor_G.Text = Slider_Color3_G.Value.ToString();
            TextBoxInfor_B.Text = Slider_Color3_B.Value.ToString();
        }
        private void UpdateDaySliderTextBlocks()
        {
            TextBoxInfor_R.Text = Slider_Color3_R.Value.ToString();
            TextBoxInfor_G.Text = Slider_Color3_G.Value.ToString();
            TextBoxInfor_B.Text = Slider_Color3_B.Value.ToString();
        }

        private void RadioButton_Click_BkImg(object sender, RoutedEventArgs e)
        {
            // A single click only records the candidate tile; Button_Click_Apply makes it the
            // background.
            BkInt = 1;
            radioButtonNw = (RadioButton)sender;
        }

        private void RadioButton_DoubleClick_BkImg(object sender, RoutedEventArgs e)
        {
            // A double click commits at once. Because Button_Click_Apply also reapplies the picker
            // color to whichever part is the current edit target, that color is redrawn and saved
            // as well.
            BkInt = 1;
            radioButtonNw = (RadioButton)sender;
            Button_Click_Apply(null, null);
        }

        private void Add_Mp4Img(int i)
        {
            Stopwatch sw_Add_Mp4Img = Stopwatch.StartNew();

            string sourcePath = this.imagePath; // 假設 imagePath 是原始圖片的路徑
            string destinationPath = this.imagePath;
            string theMemberFolder = this._ImagePath_now;

            try
            {
                // The folder is created when missing, and a file with the same name is
                // overwritten. Copy errors are only printed.
                if (!Directory.Exists(theMemberFolder))
                {
                    Directory.CreateDirectory(theMemberFolder);
                }

                string fileName1 = Path.GetFileName(sourcePath);
                destinationPath = Path.Combine(theMemberFolder, fileName1);
                File.Copy(sourcePath, destinationPath, true);

                Console.WriteLine("Image copied successfully.");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error: {ex.Message}");
            }
            System.Windows.Controls.Image image = new System.Windows.Controls.Image();
            if (i == 1)
            {
                var _BitmapImage = new BitmapImage();
                _BitmapImage.BeginInit();
                // OnLoad reads the whole file during EndInit, so the copied file is not kept
                // locked by the thumbnail.
                _BitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                _BitmapImage.UriSource = new Uri(destinationPath);
                _BitmapImage.EndInit();
                image.Source = _BitmapImage;
            }
            // Tile kind 1 makes the new tile clickable, and deletable unless it is a default
            // picture or the current background.
            AddBackgroundTile(UniformGrid_Img, image, 1, destinationPath, false);

            sw_Add_Mp4Img.Stop();
            System.Console.WriteLine(String.Format("Add_Mp4Img({0}) Execution time: {1} Milliseconds", i, sw_Add_Mp4Img.ElapsedMilliseconds));
        }
        /// <summary>
        /// BkInt becomes 1 on any tile click. radioButtonOd is the tile currently locked as the
        /// background, and radioButtonNw is the last tile clicked.
        /// </summary>
        int BkInt = 0;
        RadioButton radioButtonOd;
        RadioButton radioButtonNw = null;

        private void AddBackgroundTile(System.Windows.Controls.Primitives.UniformGrid u, System.Windows.Controls.Image image, int i, string Pn, bool b = false)
        {
            // Both the tile and its delete button carry the file path in Tag; Button_Click_Apply,
            // the delete handler and the list lookups all rely on it.
            RadioButton c = new RadioButton();
            c.Style = (Style)FindResource("RadioButton-LCD-LISTImage");
            c.Tag = Pn;
            // A path containing "Default_" anywhere, folder names included, gets the delete style
            // without a delete action.
            bool A = Pn.IndexOf("Default_") != -1;
            if (i == 1)
            {
                c.Click += RadioButton_Click_BkImg;
                c.MouseDoubleClick += RadioButton_DoubleClick_BkImg;
            }


            RadioButton K = new RadioButton();


            K.Style = (Style)FindResource("RadioButton-LCD-LISTImageDelete");
            K.Tag = Pn;
            if (A)
            {
                K.Style = (Style)FindResource("RadioButton-LCD-LISTImageDeleteNull");
            }
            // Trimmed, case-insensitive comparison with the current background path, which must be
            // non-null. A match locks the tile and makes it radioButtonOd.
            if (K.Tag.ToString().Trim().Equals(strCalendarBGImageFile.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                K.Style = (Style)FindResource("RadioButton-LCD-LISTImageLock");
                radioButtonOd = c;
            }

            if (i == 1 && radioButtonOd != c)
            {
                K.Click += RadioButton_Click_DeleteImg;
            }
            image.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            image.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            image.Stretch = System.Windows.Media.Stretch.Uniform;
            image.MaxWidth = 80; // 設置最大寬度
            image.MaxHeight = 80; // 設置最大高度
            // Fixed 88×88 cell holding the image, capped at 80×80, at child index 0 and the delete
            // button at index 1; SetTileLockState expects this order.
            Grid G = new Grid();
            G.Width = 88;
            G.Height = 88;
            G.Children.Add(image);
            G.Children.Add(K);
            c.Content = G;
            u.Children.Add(c);
        }

        public void RadioButton_Click_DeleteImg(object sender, System.Windows.RoutedEventArgs e)
        {
            string s = ((RadioButton)sender).Tag.ToString();
            // Only the file name is tested here, and only at its start.
            if (!Path.GetFileName(s).StartsWith("Default_"))
            {
                // The list is emptied and imageFiles reset before the file goes, so FindPage_Img
                // rebuilds the tiles from the folder.
                this.imageFiles = new string[0];
                this.UniformGrid_Img.Children.Clear();
                File.Delete(s);
                this.FindPage_Img();
            }
        }
        public void FindPage_Img()
        {


            if (this.imageFiles.Length != 0)
            {
                return;
            }

            System.Diagnostics.Stopwatch sw_FindPage_Img = System.Diagnostics.Stopwatch.StartNew();

            // Mode 1 or 2 needs its main object to be non-null. StartCreateImageThumbnailList is
            // async void and returns at its first await, so the time printed covers only the start
            // of the rebuild.
            switch (_Mode)
            {
                case 1:
                    StartCreateImageThumbnailList(_ImagePath_now, auraLite2LCDMain._LcdUIImageCollection, auraLite2LCDMain._LcdUIImageCache);
                    break;
                case 2:
                    StartCreateImageThumbnailList(_ImagePath_now, auraKKLCDMain._LcdUIImageCollection, auraKKLCDMain._LcdUIImageCache);
                    break;
                case 0:
                    break;
                case 3:
                    break;
                default:
                    break;
            }

            sw_FindPage_Img.Stop();
            Console.WriteLine(String.Format("Calendar:FindPage_Img() Execution time: {0} Milliseconds", sw_FindPage_Img.ElapsedMilliseconds));
        }
        private void TabItem_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Repeated presses on the same tab are ignored. The field starts as a fresh TabItem,
            // so the first real tab never matches.
            if (this.tabItem == sender)
            {
                return;
            }
            this.tabItem = (TabItem)sender;

            if (Convert.ToInt32(((TabItem)sender).Tag) == 0)
            {
                FindPage_Img();
            }
        }
        private TabItem tabItem = new TabItem();
        /// <summary>
        /// Last color produced by the hue slider, starting as white.
        /// </summary>
        byte InforColorR = 255;
        byte InforColorG = 255;
        byte InforColorB = 255;
        private void Slider_Color3_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Nothing happens until an edit target is selected. The doubles are truncated by the
            // byte cast, so 127.9 becomes 127.
            if (setMonthColorBtn || setYearColorBtn || setWeekColorBtn || setDayColorBtn || setTodayColorBtn)
            {
                double R = Slider_Color3_R.Value;
                double G = Slider_Color3_G.Value;
                double B = Slider_Color3_B.Value;
                TextBoxInfor_R.Text = ((int)Slider_Color3_R.Value).ToString();
                TextBoxInfor_G.Text = ((int)Slider_Color3_G.Value).ToString();
                TextBoxInfor_B.Text = ((int)Slider_Color3_B.Value).ToString();
                WPFMedia.SolidColorBrush color = new WPFMedia.SolidColorBrush(WPFMedia.Color.FromRgb((byte)R, (byte)G, (byte)B));
                ColorPickerShow.Background = color;
            }
        }
        private void Slider_Color3_H_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            double value = ((Slider)sender).Value;
            SetLcdColor(20, 0, 0, value);
        }
        private void SetLcdColor(int from, int rgb, double v, double h)
        {
            if (from == 20)
            {
                // The RGB handlers are detached so setting three sliders does not trigger three
                // preview updates with half-applied colors; they are reattached afterwards.
                this.Slider_Color3_R.ValueChanged -= this.Slider_Color3_ValueChanged;
                this.Slider_Color3_G.ValueChanged -= this.Slider_Color3_ValueChanged;
                this.Slider_Color3_B.ValueChanged -= this.Slider_Color3_ValueChanged;
                // Hue is converted at full saturation and value, and the result is also kept in
                // the InforColor fields.
                SELLANOR.Class.ColorRGB.RGB RGB = SELLANOR.Class.ColorRGB.HSVToRGB(new SELLANOR.Class.ColorRGB.HSV(h, 1, 1));

                this.Slider_Color3_R.Value = (double)(InforColorR = RGB.R);
                this.Slider_Color3_G.Value = (double)(InforColorG = RGB.G);
                this.Slider_Color3_B.Value = (double)(InforColorB = RGB.B);

                this.TextBoxInfor_R.Text = this.InforColorR.ToString();
                this.TextBoxInfor_G.Text = this.InforColorG.ToString();
                this.TextBoxInfor_B.Text = this.InforColorB.ToString();
                this.ColorPickerShow.Background = new System.Windows.Media.SolidColorBrush(WPFMedia.Color.FromArgb(255, InforColorR, InforColorG, InforColorB));

                this.Slider_Color3_R.ValueChanged += this.Slider_Color3_ValueChanged;
                this.Slider_Color3_G.ValueChanged += this.Slider_Color3_ValueChanged;
                this.Slider_Color3_B.ValueChanged += this.Slider_Color3_ValueChanged;

            }
            // Sliders are set again from the stored color. Values that did not change raise no
            // ValueChanged, so this does not repeat the update.
            this.Slider_Color3_R.Value = (double)this.InforColorR;
            this.Slider_Color3_G.Value = (double)this.InforColorG;
            this.Slider_Color3_B.Value = (double)this.InforColorB;
        }
        private void Border_MouseDownBrightness_Rotation(object sender, MouseButtonEventArgs e)
        {
            // The border's Tag is converted to an integer and forwarded.
            int B = Convert.ToInt32(((Border)sender).Tag);
            SetOpen_Brightness_Rotation(B);
        }
        private void SetOpen_Brightness_Rotation(int i)
        {
            // Only modes 2 and 1 forward the request, each through its own main object, which is
            // fetched first if needed. Other modes ignore it.
            if (_Mode == 2)
            {
                if (auraKKLCDMain == null)
                {
                    auraKKLCDMain = (AuraKKLCDMain)System.Windows.Application.Current.Properties["AuraKKLCDMain"];
                }
                if(auraKKLCDMain != null)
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


        /// <summary>
        /// 創建縮略列表, An Async, a File put to Dictionary
        /// </summary>
        /// <param name="folderPath"></param>
        /// <param name="imageCollection"></param>
        /// <param name="imageCache"></param>
        private async void StartCreateImageThumbnailList(string folderPath, System.Collections.ObjectModel.ObservableCollection<ImageData> imageCollection,  Dictionary<string, ImageData> imageCache)
        {
            string[] supportedExtensions = { "*.png", "*.jpg", "*.jpeg", "*.bmp" }; // 支持的格式
           
            // 異步讀取文件
            var files = await Task.Run(() => supportedExtensions
                .SelectMany(ext => Directory.EnumerateFiles(folderPath, ext, SearchOption.TopDirectoryOnly))
                .Distinct()
                .ToList());

            // Collection and tiles are cleared on the UI thread before any new tile is added.
            await this.Dispatcher.InvokeAsync(() =>
            {
                imageCollection.Clear();
                UniformGrid_Img.Children.Clear(); // 清空當前內容
            });

            System.Console.WriteLine($"ZUS CAST: Calendar: StartCreateImageThumbnailList: Found {files.Count} files in {folderPath}");


            // 創建預設的佔位圖片
            var placeholderImageSource = new BitmapImage(new Uri("pack://application:,,,/Img/Common/IMG_placeholder.png"));


            // 使用 HashSet 來記錄已處理的文件
            var processedFiles = new HashSet<string>();
            
            foreach (var file in files)
            {
                if (processedFiles.Add(file))
                {
                    // The cache outlives this call, so thumbnails loaded earlier are reused and
                    // only new files get a placeholder entry.
                    if (!imageCache.TryGetValue(file, out ImageData imageData))
                    {
                        imageData = new ImageData
                        {
                            ImagePath = file,
                            IsDataLoaded = false,
                            Thumbnail = placeholderImageSource // 預設佔位圖像

                        };
                        imageCache[file] = imageData;
                    }

                    // 在加載列表時立即添加圖片到 UIGrid
                    await this.Dispatcher.InvokeAsync(() =>
                    {
                        // Looking a tile up by its Tag path keeps one tile per file.
                        var radioButton = UniformGrid_Img.Children.OfType<RadioButton>()
                                                                  .FirstOrDefault(rb => rb.Tag as string == file);

                        if (radioButton is null)
                        {
                            // 如果資料還沒有加載，顯示佔位圖片
                            var image = new System.Windows.Controls.Image
                            {
                                Source = imageData.IsDataLoaded ? imageData.Thumbnail : placeholderImageSource,
                                Stretch = System.Windows.Media.Stretch.Uniform
                            };

                            AddBackgroundTile(UniformGrid_Img, image, 1, file, false);
                        }
                        else
                        {
                            // 如果已經存在，更新圖像
                            if (imageData.IsDataLoaded)
                            {
                                var grid = radioButton.Content as System.Windows.Controls.Grid;
                                if (grid != null && grid.Children.Count > 0)
                                {
                                    var image = grid.Children.OfType<System.Windows.Controls.Image>().FirstOrDefault();
                                    if (image != null)
                                    {
                                        image.Source = imageData.Thumbnail;
                                    }
                                }
                            }
                            else
                            {
                                // 保持佔位圖片
                                var grid = radioButton.Content as System.Windows.Controls.Grid;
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


                        if (!imageCollection.Contains(imageData))
                        {
                            imageCollection.Add(imageData);
                        }
                    });
                }
            }

            // 異步處理每個圖片文件
            var semaphore = new SemaphoreSlim(5); // 限制同時執行的任務數量
            // At most five thumbnails load at the same time; entries already loaded are skipped.
            var tasks = files.Select(async file =>
            {
                await semaphore.WaitAsync();
                try
                {
                    if (imageCache.TryGetValue(file, out var imageData) && !imageData.IsDataLoaded)
                    {
                        // 異步加載縮略圖
                        await Task.Run(() => LoadImageFile(file, imageData,80));

                        // 更新 UIGrid 中的對應項目
                        await this.Dispatcher.InvokeAsync(() =>
                        {
                            var radioButton = UniformGrid_Img.Children
                                                    .OfType<RadioButton>()
                                                    .FirstOrDefault(rb => rb.Tag as string == file);
                            if (radioButton != null)
                            {
                                var grid = radioButton.Content as System.Windows.Controls.Grid;
                                if (grid != null && grid.Children.Count > 0)
                                {
                                    var image = grid.Children.OfType<System.Windows.Controls.Image>().FirstOrDefault();
                                    if (image != null)
                                    {
                                        image.Source = imageData.Thumbnail;
                                    }
                                }


                                // 設置 Tooltip
                                radioButton.ToolTip = $"Filename: {Path.GetFileName(file)}\n" +
                                                      $"Dimensions: {imageData.Dimensions.Width}x{imageData.Dimensions.Height}";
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

            System.Console.WriteLine("ZUS CAST: Calendar: StartCreateImageThumbnailList: All files processed.");
        }

        /// <summary>
        /// 讀取圖片檔案並產生縮圖(用在 An Async, a File put to Dictionary)
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="imageCacheItem"></param>
        /// <param name="maxDimension"></param>
        private void LoadImageFile(string filePath, ImageData imageCacheItem, int maxDimension = 80)
        {
            try
            {

                int originalWidth, originalHeight;

                // System.Drawing reads only the size, and the image is disposed before WPF decodes
                // the file again.
                using (var img = System.Drawing.Image.FromFile(filePath))
                {
                    originalWidth = img.Width;
                    originalHeight = img.Height;
                }

                // 計算等比縮放後的尺寸
                double scaleFactor = Math.Min((double)maxDimension / originalWidth, (double)maxDimension / originalHeight);
                int newWidth = (int)(originalWidth * scaleFactor);
                int newHeight = (int)(originalHeight * scaleFactor);

                var image = new BitmapImage();
                image.BeginInit();
                image.UriSource = new Uri(filePath);
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.CreateOptions = BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile;
                image.DecodePixelWidth = newWidth;  // 設置解碼寬度
                image.DecodePixelHeight = newHeight; // 設置解碼高度
                image.EndInit();
                // Freezing is required because the image is created on a worker thread and shown
                // on the UI thread.
                image.Freeze();

                // 更新緩存項
                imageCacheItem.Thumbnail = image;
                imageCacheItem.Dimensions = (newWidth, newHeight);
                imageCacheItem.IsDataLoaded = true;

                Console.WriteLine($"{OEMManager.Current.APP_NAME}: LoadImageFile({filePath}) : Success to get image data ({newWidth}x{newHeight})");

                // 更新 UIGrid
                this.Dispatcher.InvokeAsync(() =>
                {
                    var radioButton = UniformGrid_Img.Children.OfType<RadioButton>()
                        .FirstOrDefault(rb => rb.Tag as string == filePath);

                    if (radioButton != null)
                    {
                        var grid = radioButton.Content as System.Windows.Controls.Grid;
                        var thumbnailImage = grid?.Children.OfType<System.Windows.Controls.Image>().FirstOrDefault();
                        if (thumbnailImage != null)
                        {
                            thumbnailImage.Source = imageCacheItem.Thumbnail;
                            thumbnailImage.Stretch = System.Windows.Media.Stretch.Uniform;
                        }

                        // 設置 Tooltip
                        radioButton.ToolTip = $"Filename: {Path.GetFileName(filePath)}\n" +
                                              $"Dimensions: {imageCacheItem.Dimensions.Width}x{imageCacheItem.Dimensions.Height}";
                    }
                });

            }
            catch (Exception ex)
            {
                Console.WriteLine($"{OEMManager.Current.APP_NAME}: LoadImageFile({filePath}) : Failed to load image: {ex.Message}");

                // 如果加載失敗，設置為佔位圖像
                this.Dispatcher.Invoke(() =>
                        {
                            var failImageSource = new BitmapImage();
                            failImageSource.BeginInit();
                            failImageSource.UriSource = new Uri("pack://application:,,,/Img/Common/FAIL_placeholder.png");
                            failImageSource.CacheOption = BitmapCacheOption.OnLoad;
                            failImageSource.EndInit();
                            failImageSource.Freeze();

                            imageCacheItem.Thumbnail = failImageSource;
                        });
                
            }
        }

        public void BkListIsChecked(string s) {
            // Unlocks the current background tile, then locks every tile whose Tag equals s. All
            // children are RadioButtons, since AddBackgroundTile only adds those.
            if (radioButtonOd != null)
            {
                SetTileLockState(radioButtonOd, 1);
            }
            foreach (RadioButton newChild in this.UniformGrid_Img.Children)
            {
                Console.WriteLine("UniformGrid_Img " + newChild.Tag);
                if (newChild.Tag.Equals(s))
                {
                    SetTileLockState(newChild, 2);
                }
            }
        }
    }
}
