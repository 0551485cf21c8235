/*
 * Drives a calendar theme for a USB LCD panel: it draws a month grid over a chosen background
 * picture, shows the result in a WPF preview and streams it to the device through a serial
 * messenger. StartTheme connects to the device, loads colours and the background path from a
 * per-PID registry key, starts a one-minute day-change poll and renders once. Every render takes
 * the same path: UpdateCalendar_And_Background builds the image, ProcessStreamVideo_NewFrame
 * scales it to the panel and sends it as JPEG only while the device queue is empty, and
 * UpdateCalendarOnWPF refreshes the preview. The colour page edits one of five targets (month,
 * year, week, day, today) with RGB and hue sliders, and Apply stores the hex string and
 * re-renders. The thumbnail list copies pictures into the resolution-specific image folder and
 * locks the tile of the background in use, tracked by the radioButtonOd/radioButtonNw pair.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

using SELLANOR.Class;
using SELLANOR.Common;
using SELLANOR.Themes;
using DalsaVio;

using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using FontStyle = System.Drawing.FontStyle;
using Image = System.Windows.Controls.Image;

namespace SELLANOR.Page.MainLCDDisplay
{
    public partial class CalendarStreamTheme : UserControl
    {
        /// <summary>
        /// _Style is the style number given to the constructor; SetOpen_Brightness_Rotation
        /// switches on it to pick the main window whose brightness/rotation panel is opened, and
        /// _Mode is stored next to it.
        /// </summary>
        private int _Style;
        private int _Mode = 0;
        /// <summary>
        /// Byte limits computed in long: 25 MB is 26,214,400 bytes and the 500 MB limit on the next
        /// line is 524,288,000; Button_Click_Add refuses any picked file larger than
        /// MaxConvertFileSize before opening the convert dialog.
        /// </summary>
        static readonly long MaxPlayVideoFileSize = ((long)1024 * 1024 * 25);  //25 MB
        static readonly long MaxConvertFileSize = ((long)1024 * 1024 * 500);  //500 MB
        /// <summary>
        /// Pending send records added by AddMyLCDPlayData and matched by serial number in
        /// ProcessLCDPlayCallback when the device reports that a send has been handled.
        /// </summary>
        private List<MyLCDPlayData> MyLCDPlayDataList = new List<MyLCDPlayData>();

        /// <summary>
        /// References to the per-model main windows, fetched lazily from
        /// Application.Current.Properties by type name; each stays null until a branch needs it,
        /// and PerformActions and SetOpen_Brightness_Rotation only call into instances that are
        /// non-null.
        /// </summary>
        Main winmain;
        ChioneLCDMain chioneLCDMain;
        ChioneLCD2Main chioneLCD2Main;
        ChioneLCD4Main chioneLCD4Main;
        ChioneLCD5Main chioneLCD5Main;
        ChioneLCD6Main chioneLCD6Main;
        BoreasLCDMain boreasLCDMain;
        AuraLCDMain auraLCDMain;
        AIAuraLCDMain AIauraLCDMain;
        AtlasLCDMain atlasLCDMain;
        AuraLite2LCDMain auraLite2LCDMain;
        AuraKKLCDMain auraKKLCDMain;

        /// <summary>
        /// Device link used by every send path; the constructor sets it and StartTheme may replace
        /// it, and StartTheme calls Status() on it directly, so one of the two must supply a
        /// messenger.
        /// </summary>
        DalsaVio.SerialMessenger _messenger;

        /// <summary>
        /// Fitting rule RenderFrameForLcd applies to each frame before it is sent; while unassigned
        /// it holds the enum's zero value.
        /// </summary>
        private VideoScaleMode _videoScaleMode;

        /// <summary>
        /// nCropMethod 1 makes PlayBGFile crop-to-fill, 0 letterboxes on black; nLCDJpegQuality is
        /// the JPEG quality of each real-time frame; nLCDDisplayWidth/Height are set from the real
        /// panel resolution in SetLCDSize and used as render and send size.
        /// </summary>
        private int nCropMethod = 1;
        private int nLCDJpegQuality = 50;
        public int nLCDDisplayWidth = 480;
        public int nLCDDisplayHeight = 480;
        /// <summary>
        /// Weekday labels indexed like DayOfWeek, so index 0 is Sunday; SetLCDSize takes the
        /// two-letter set for widths up to 320 and the three-letter set for wider panels.
        /// </summary>
        private string[] daysOfWeek480 = { "SUN", "MON", "TUE", "WED", "THU", "FRI", "SAT" };
        private string[] daysOfWeek272 = { "Su", "Mo", "Tu", "We", "Th", "Fr", "Sa" };

        /// <summary>
        /// lCurrentQueueSN keeps the serial number returned by the latest send to the messenger;
        /// lProcessQueueSN keeps the one reported back through Messenger_DataReceived.
        /// </summary>
        private long lCurrentQueueSN = 0;
        private long lProcessQueueSN = 0;

        /// <summary>
        /// Registry-backed store for this theme, created by the first LoadSettings;
        /// Button_Click_Add and the background part of Button_Click_Apply call it directly, so
        /// LoadSettings must have run before either.
        /// </summary>
        GallaRo.GACommonRegSettingsManager settingsManager;

        /// <summary>
        /// Calendar canvas and cell sizes; SetLCDSize overwrites them for the panel widths it
        /// recognises, and for any other width they keep these starting values while daysOfWeek
        /// stays null.
        /// </summary>
        private int canvasWidth = 480;
        private int canvasHeight = 480;
        private int cellWidth = 100;
        private int cellHeight = 50;
        private string[] daysOfWeek;

        /// <summary>
        /// When null or empty, OSDTimer_Tick sends a snapshot of the calendar grid instead of a
        /// freshly captured calendar.
        /// </summary>
        private string[] filesOSD = null;
        /// <summary>
        /// lastCheckedDate is the date part of the day the calendar was last drawn for; timerCheck
        /// is the one-minute poll that compares it with today.
        /// </summary>
        private DateTime lastCheckedDate;
        private DispatcherTimer timerCheck;
        private string strUSB_pid = "";
        private string strImageVideoFolder;
        private SolidBrush BrushHourHand;

        /// <summary>
        /// strCalendarBGImageFile is the full path of the background in use and is also compared
        /// with tile tags to lock the active thumbnail; calendarOSDimageBuffer holds PNG bytes
        /// saved under CalendarOSDImageBuffer, which LoadSettings resends to the device.
        /// </summary>
        private string strCalendarBGImageFile;
        private byte[] calendarOSDimageBuffer;

        /// <summary>
        /// Colour choices fed to the renderer; a null brush becomes red for the today highlight,
        /// white for text, and gray for previous/next-month digits in the ConvertTo… helpers.
        /// </summary>
        private SolidColorBrush TodayBrush;
        private SolidColorBrush PreviousMonthBrush;
        private SolidColorBrush NextMonthBrush;
        private SolidColorBrush ThisYearBrush;
        private SolidColorBrush ThisMonthBrush;
        private SolidColorBrush ThisWeekBrush;
        private SolidColorBrush ThisDayBrush;

        /// <summary>
        /// Index values passed to GDI GetDeviceCaps to read horizontal and vertical logical DPI.
        /// </summary>
        private const int LOGPIXELSX = 88;
        private const int LOGPIXELSY = 90;

        /// <summary>
        /// Daily render timer created by StartCalendarTimer; the day-change poll in timerCheck is a
        /// separate timer.
        /// </summary>
        private DispatcherTimer calendarTimer;

        /// <summary>
        /// Device paths and media collections. The *_now collection and cache fields start as empty
        /// instances; the GetResourceAndHandle methods then assign the matched main window's video
        /// collection and cache, so both refer to the same objects and changes show on both sides.
        /// _ImagePath_now is where backgrounds are copied to and listed from.
        /// </summary>
        private string _VideoPath_now = "";
        private string _ImagePath_now = "";
        public Dictionary<string, VideoData> _LcdUIVideoCache_now = new Dictionary<string, VideoData>();
        public ObservableCollection<VideoData> _LcdUIVideoCollection_now = new ObservableCollection<VideoData>();
        public Dictionary<string, ImageData> _LcdUIImageCache_now = new Dictionary<string, ImageData>();
        public ObservableCollection<ImageData> _LcdUIImageCollection_now = new ObservableCollection<ImageData>();
        /// <summary>
        /// Builds the video and image folders under the resource folder for the device's
        /// resolution, then matches the PID to a main window type. Each branch records the type
        /// name in strMainName, fetches the instance from Application.Current.Properties if not
        /// cached yet, and, if one is registered, shares its video collection and cache. An unknown
        /// PID only updates the two paths; a known PID whose window is not registered keeps the
        /// previous collections.
        /// </summary>
        public void GetResourceAndHandle_By_PID(string pid)
        {
            string szLCDResolution = GallaRo.DeviceResolutionMap.GetResolutionByPid(pid);
            _VideoPath_now = Path.Combine(GallaRo.AppLocalPaths.ResourceFolder, szLCDResolution, "video");
            _ImagePath_now = Path.Combine(GallaRo.AppLocalPaths.ResourceFolder, szLCDResolution, "image");

            // Branches differ only in the window type; several also clear bEnableChatGPT, and
            // branches that do not touch it leave its earlier value in place.
            switch (pid)
            {
                case "B53D":
                    {
                        strMainName = nameof(ChioneLCDMain);
                        if (chioneLCDMain == null)
                        {
                            // A missing key yields null, so the next check skips the collection
                            // swap; a value of another type makes the cast throw.
                            chioneLCDMain = (ChioneLCDMain)Application.Current.Properties[nameof(ChioneLCDMain)];
                        }
                        if (chioneLCDMain != null)
                        {
                            _LcdUIVideoCollection_now = chioneLCDMain._LcdUIVideoCollection;
                            _LcdUIVideoCache_now = chioneLCDMain._LcdUIVideoCache;
                        }
                        break;
                    }
                case "B53B":
                    {
                        strMainName = nameof(BoreasLCDMain);
                        if (boreasLCDMain == null)
                        {
                            boreasLCDMain = (BoreasLCDMain)Application.Current.Properties[nameof(BoreasLCDMain)];
                        }
                        if (boreasLCDMain != null)
                        {
                            _LcdUIVideoCollection_now = boreasLCDMain._LcdUIVideoCollection;
                            _LcdUIVideoCache_now = boreasLCDMain._LcdUIVideoCache;
                        }
                        break;
                    }
                case "B547":
                    {
                        strMainName = nameof(AuraLCDMain);
                        if (auraLCDMain == null)
                        {
                            auraLCDMain = (AuraLCDMain)Application.Current.Properties[nameof(AuraLCDMain)];
                        }
                        if (auraLCDMain != null)
                        {
                            _LcdUIVideoCollection_now = auraLCDMain._LcdUIVideoCollection;
                            _LcdUIVideoCache_now = auraLCDMain._LcdUIVideoCache;
                        }
                        break;
                    }
                case "B548":
                    {
                        bEnableChatGPT = false;
                        strMainName = nameof(AtlasLCDMain);
                        if (atlasLCDMain == null)
                        {
                            atlasLCDMain = (AtlasLCDMain)Application.Current.Properties[nameof(AtlasLCDMain)];
                        }
                        if (atlasLCDMain != null)
                        {
                            _LcdUIVideoCollection_now = atlasLCDMain._LcdUIVideoCollection;
                            _LcdUIVideoCache_now = atlasLCDMain._LcdUIVideoCache;
                        }
                        break;
                    }
                case "B54C":
                    {
                        bEnableChatGPT = false;
                        strMainName = nameof(ChioneLCD5Main);
                        if (chioneLCD5Main == null)
                        {
                            chioneLCD5Main = (ChioneLCD5Main)Application.Current.Properties[nameof(ChioneLCD5Main)];
                        }
                        if (chioneLCD5Main != null)
                        {
                            _LcdUIVideoCollection_now = chioneLCD5Main._LcdUIVideoCollection;
                            _LcdUIVideoCache_now = chioneLCD5Main._LcdUIVideoCache;
                        }
                        break;
                    }
                case "B54B":
                    {
                        bEnableChatGPT = false;
                        strMainName = nameof(ChioneLCD6Main);
                        if (chioneLCD6Main == null)
                        {
                            chioneLCD6Main = (ChioneLCD6Main)Application.Current.Properties[nameof(ChioneLCD6Main)];
                        }
                        if (chioneLCD6Main != null)
                        {
                            _LcdUIVideoCollection_now = chioneLCD6Main._LcdUIVideoCollection;
                            _LcdUIVideoCache_now = chioneLCD6Main._LcdUIVideoCache;
                        }
                        break;
                    }
                case "B54F":
                    {
                        bEnableChatGPT = false;
                        strMainName = nameof(ChioneLCD4Main);
                        if (chioneLCD4Main == null)
                        {
                            chioneLCD4Main = (ChioneLCD4Main)Application.Current.Properties[nameof(ChioneLCD4Main)];
                        }
                        if (chioneLCD4Main != null)
                        {
                            _LcdUIVideoCollection_now = chioneLCD4Main._LcdUIVideoCollection;
                            _LcdUIVideoCache_now = chioneLCD4Main._LcdUIVideoCache;
                        }
                        break;
                    }
                case "B54E":
                    {
                        bEnableChatGPT = false;
                        strMainName = nameof(AuraLite2LCDMain);
                        if (auraLite2LCDMain == null)
                        {
                            auraLite2LCDMain = (AuraLite2LCDMain)Application.Current.Properties[nameof(AuraLite2LCDMain)];
                        }
                        if (auraLite2LCDMain != null)
                        {
                            _LcdUIVideoCollection_now = auraLite2LCDMain._LcdUIVideoCollection;
                            _LcdUIVideoCache_now = auraLite2LCDMain._LcdUIVideoCache;
                        }
                        break;
                    }

                case "B550":
                    {
                        bEnableChatGPT = false;
                        strMainName = nameof(AuraKKLCDMain);
                        if (auraKKLCDMain == null)
                        {
                            auraKKLCDMain = (AuraKKLCDMain)Application.Current.Properties[nameof(AuraKKLCDMain)];
                        }
                        if (auraKKLCDMain != null)
                        {
                            _LcdUIVideoCollection_now = auraKKLCDMain._LcdUIVideoCollection;
                            _LcdUIVideoCache_now = auraKKLCDMain._LcdUIVideoCache;
                        }
                        break;
                    }

                case "B551":
                    {
                        strMainName = nameof(AIAuraLCDMain);
                        if (AIauraLCDMain == null)
                        {
                            AIauraLCDMain = (AIAuraLCDMain)Application.Current.Properties[nameof(AIAuraLCDMain)];
                        }
                        if (AIauraLCDMain != null)
                        {
                            _LcdUIVideoCollection_now = AIauraLCDMain._LcdUIVideoCollection;
                            _LcdUIVideoCache_now = AIauraLCDMain._LcdUIVideoCache;
                        }
                        break;
                    }
            }
        }

        /// <summary>
        /// Same lookup as GetResourceAndHandle_By_PID keyed by the style number instead, with style
        /// 8 further split by mode 1 and 2. The folders still come from the PID. A style or mode
        /// that matches no branch changes only the folders.
        /// </summary>
        public void GetResourceAndHandle_By_StyleAndID(int style, int mode, string pid)
        {
            string szLCDResolution = GallaRo.DeviceResolutionMap.GetResolutionByPid(pid);
            _VideoPath_now = Path.Combine(GallaRo.AppLocalPaths.ResourceFolder, szLCDResolution, "video");
            _ImagePath_now = Path.Combine(GallaRo.AppLocalPaths.ResourceFolder, szLCDResolution, "image");

            switch (style)
            {
                case 1:
                    {
                        strMainName = nameof(ChioneLCDMain);
                        if (chioneLCDMain == null)
                        {
                            chioneLCDMain = (ChioneLCDMain)Application.Current.Properties[nameof(ChioneLCDMain)];
                        }
                        if (chioneLCDMain != null)
                        {
                            _LcdUIVideoCollection_now = chioneLCDMain._LcdUIVideoCollection;
                            _LcdUIVideoCache_now = chioneLCDMain._LcdUIVideoCache;
                        }
                        break;
                    }
                case 2:
                    {
                        strMainName = nameof(BoreasLCDMain);
                        if (boreasLCDMain == null)
                        {
                            boreasLCDMain = (BoreasLCDMain)Application.Current.Properties[nameof(BoreasLCDMain)];
                        }
                        if (boreasLCDMain != null)
                        {
                            _LcdUIVideoCollection_now = boreasLCDMain._LcdUIVideoCollection;
                            _LcdUIVideoCache_now = boreasLCDMain._LcdUIVideoCache;
                        }
                        break;
                    }
                case 3:
                    {
                        strMainName = nameof(AuraLCDMain);
                        if (auraLCDMain == null)
                        {
                            auraLCDMain = (AuraLCDMain)Application.Current.Properties[nameof(AuraLCDMain)];
                        }
                        if (auraLCDMain != null)
                        {
                            _LcdUIVideoCollection_now = auraLCDMain._LcdUIVideoCollection;
                            _LcdUIVideoCache_now = auraLCDMain._LcdUIVideoCache;
                        }
                        break;
                    }
                case 9:
                    {
                        strMainName = nameof(AIAuraLCDMain);
                        if (AIauraLCDMain == null)
                        {
                            AIauraLCDMain = (AIAuraLCDMain)Application.Current.Properties[nameof(AIAuraLCDMain)];
                        }
                        if (AIauraLCDMain != null)
                        {
                            _LcdUIVideoCollection_now = AIauraLCDMain._LcdUIVideoCollection;
                            _LcdUIVideoCache_now = AIauraLCDMain._LcdUIVideoCache;
                        }
                        break;
                    }

                case 4:
                    {
                        bEnableChatGPT = false;
                        strMainName = nameof(AtlasLCDMain);
                        if (atlasLCDMain == null)
                        {
                            atlasLCDMain = (AtlasLCDMain)Application.Current.Properties[nameof(AtlasLCDMain)];
                        }
                        if (atlasLCDMain != null)
                        {
                            _LcdUIVideoCollection_now = atlasLCDMain._LcdUIVideoCollection;
                            _LcdUIVideoCache_now = atlasLCDMain._LcdUIVideoCache;
                        }
                        break;
                    }
                case 5:
                    {
                        bEnableChatGPT = false;
                        strMainName = nameof(ChioneLCD5Main);
                        if (chioneLCD5Main == null)
                        {
                            chioneLCD5Main = (ChioneLCD5Main)Application.Current.Properties[nameof(ChioneLCD5Main)];
                        }
                        if (chioneLCD5Main != null)
                        {
                            _LcdUIVideoCollection_now = chioneLCD5Main._LcdUIVideoCollection;
                            _LcdUIVideoCache_now = chioneLCD5Main._LcdUIVideoCache;
                        }
                        break;
                    }
                case 6:
                    {
                        bEnableChatGPT = false;
                        strMainName = nameof(ChioneLCD6Main);
                        if (chioneLCD6Main == null)
                        {
                            chioneLCD6Main = (ChioneLCD6Main)Application.Current.Properties[nameof(ChioneLCD6Main)];
                        }
                        if (chioneLCD6Main != null)
                        {
                            _LcdUIVideoCollection_now = chioneLCD6Main._LcdUIVideoCollection;
                            _LcdUIVideoCache_now = chioneLCD6Main._LcdUIVideoCache;
                        }
                        break;
                    }
                case 7:
                    {
                        bEnableChatGPT = false;
                        strMainName = nameof(ChioneLCD4Main);
                        if (chioneLCD4Main == null)
                        {
                            chioneLCD4Main = (ChioneLCD4Main)Application.Current.Properties[nameof(ChioneLCD4Main)];
                        }
                        if (chioneLCD4Main != null)
                        {
                            _LcdUIVideoCollection_now = chioneLCD4Main._LcdUIVideoCollection;
                            _LcdUIVideoCache_now = chioneLCD4Main._LcdUIVideoCache;
                        }
                        break;
                    }

                case 8:
                    {
                        bEnableChatGPT = false;
                        // bEnableChatGPT is cleared for every style 8 call, including modes other
                        // than 1 and 2, which then match no window.
                        switch (mode)
                        {
                            case 1:
                                {
                                    strMainName = nameof(AuraLite2LCDMain);
                                    if (auraLite2LCDMain == null)
                                    {
                                        auraLite2LCDMain = (AuraLite2LCDMain)Application.Current.Properties[nameof(AuraLite2LCDMain)];
                                    }
                                    if (auraLite2LCDMain != null)
                                    {
                                        _LcdUIVideoCollection_now = auraLite2LCDMain._LcdUIVideoCollection;
                                        _LcdUIVideoCache_now = auraLite2LCDMain._LcdUIVideoCache;
                                    }
                                    break;
                                }
                            case 2:
                                {
                                    strMainName = nameof(AuraKKLCDMain);
                                    if (auraKKLCDMain == null)
                                    {
                                        auraKKLCDMain = (AuraKKLCDMain)Application.Current.Properties[nameof(AuraKKLCDMain)];
                                    }
                                    if (auraKKLCDMain != null)
                                    {
                                        _LcdUIVideoCollection_now = auraKKLCDMain._LcdUIVideoCollection;
                                        _LcdUIVideoCache_now = auraKKLCDMain._LcdUIVideoCache;
                                    }
                                    break;
                                }
                        }
                        break;
                    }
            }
        }

        public CalendarStreamTheme(DalsaVio.SerialMessenger messenger, int Style, int mode = 0, string szPID = "")
        {
            // InitializeComponent has to come first because SetLCDSize sets the size of
            // MonthlyCalendar_Grid, which exists only after it.
            InitializeComponent();            

            _messenger = messenger;

            _Style = Style;
            _Mode = mode;

            strUSB_pid = szPID;
            // The PID drives both the resource lookup and the resolution tuple; the style and mode
            // arguments are only stored here.
            GetResourceAndHandle_By_PID(strUSB_pid);
            var resInfo = GallaRo.DeviceResolutionMap.GetLCDUIResourceByPid(strUSB_pid);
            // The tuple carries the real panel size, a processing size and a frame rate; all are
            // kept as doubles, and the real size becomes the render size through SetLCDSize.
            var (nRealLCDWidth, nRealLCDHeight, nProcessWidth, nProcessHeight, nFPS) = resInfo;
            this.nRealLCDWidth = (double)nRealLCDWidth;
            this.nRealLCDHeight = (double)nRealLCDHeight;
            this.nProcessWidth = (double)nProcessWidth;
            this.nProcessHeight = (double)nProcessHeight;
            this.nFPS = (double)nFPS;

            SetLCDSize(this.nRealLCDWidth, this.nRealLCDHeight);
        }

        private void SetLCDSize(double width, double height)
        {
            // Sets the render size and chooses canvas, cell and label sizes per known panel width;
            // every branch splits the canvas width into 8 columns, e.g. a 480×480 panel gives
            // cellWidth 60 and cellHeight (480−100)/8 = 47 after integer division.
            nLCDDisplayWidth = (int)width;
            nLCDDisplayHeight = (int)height;
            MonthlyCalendar_Grid.Width = nLCDDisplayWidth;
            MonthlyCalendar_Grid.Height = nLCDDisplayHeight;

            // 根據 配置 設定日曆參數
            if (width < 320) //272
            {
                // Widths below 320 subtract 150 before splitting the height into 7 rows and use
                // the short labels; width 272 gives cellWidth 34.
                canvasWidth = nLCDDisplayWidth;
                canvasHeight = nLCDDisplayHeight;
                cellWidth = canvasWidth / 8;
                cellHeight = (canvasHeight-150) / 7;
                daysOfWeek = daysOfWeek272;
                Console.WriteLine(string.Format("@@@ Debug :: SetLCDSize canvasWidth : {0}, canvasHeight : {1}, cellWidth : {2}, cellHeight : {3}", canvasWidth, canvasHeight, cellWidth, cellHeight));
            }
            else if (width == 320)  //320
            {
                // At width 320 the preview grid is fixed at 480×360 while the canvas keeps the
                // panel size; a 240 high panel would give cells 40 wide and (240−100)/8 = 17 high.
                MonthlyCalendar_Grid.Width = 480;
                MonthlyCalendar_Grid.Height = 360;

                canvasWidth = nLCDDisplayWidth;
                canvasHeight = nLCDDisplayHeight;
                cellWidth = canvasWidth / 8;
                cellHeight = (canvasHeight-100) / 8;
                daysOfWeek = daysOfWeek272;
            }
            else if (width == 480)  //480
            {
                // The 480 branch keeps the grid at the panel size and uses three-letter labels, as
                // traced above.
                canvasWidth = nLCDDisplayWidth;
                canvasHeight = nLCDDisplayHeight;
                cellWidth = canvasWidth / 8;
                cellHeight = (canvasHeight - 100) / 8;
                daysOfWeek = daysOfWeek480;
            }
            else if (width == 1480)  //1480x720
            {
                // For a 1480×720 panel the preview grid shrinks to 480×234 while the canvas stays
                // full size: cellWidth 185 and cellHeight (720−100)/8 = 77.
                MonthlyCalendar_Grid.Width = 480;
                MonthlyCalendar_Grid.Height = 234;

                canvasWidth = nLCDDisplayWidth;
                canvasHeight = nLCDDisplayHeight;
                cellWidth = canvasWidth / 8;
                cellHeight = (canvasHeight - 100) / 8;
                daysOfWeek = daysOfWeek480;
            }
            else if (width == 960)  //960x480
            {
                // Width 960 uses two thirds of the panel for the canvas: 960·2/3 = 640, cellWidth
                // 80, and for a 480 high panel cellHeight 47; the preview grid is 480×240.
                MonthlyCalendar_Grid.Width = 480;
                MonthlyCalendar_Grid.Height = 240;

                canvasWidth = nLCDDisplayWidth*2/3;
                canvasHeight = nLCDDisplayHeight;
                cellWidth = canvasWidth / 8;
                cellHeight = (canvasHeight - 100) / 8;
                daysOfWeek = daysOfWeek480;
            }
            else if (width == 2240)  //2240x1080
            {
                // Width 2240 gives a canvas of 4480/3 = 1493 after integer division and cellWidth
                // 186; a 1080 high panel gives cellHeight (1080−100)/8 = 122.
                MonthlyCalendar_Grid.Width = 480;
                MonthlyCalendar_Grid.Height = 216;

                canvasWidth = nLCDDisplayWidth * 2 / 3;
                canvasHeight = nLCDDisplayHeight;
                cellWidth = canvasWidth / 8;
                cellHeight = (canvasHeight - 100) / 8;
                daysOfWeek = daysOfWeek480;
            }
        }

        #region StartTheme
        /// <summary>
        /// Call order matters: the messenger is adopted before its Status() check, LoadSettings
        /// creates settingsManager and sets the background path and brushes before DefaultState and
        /// the first render, and the day poll starts before that render.
        /// </summary>
        public void StartTheme(DalsaVio.SerialMessenger messenger)
        {
            if (messenger != null)
            {
                _messenger = messenger;
            }

            // With no messenger from the constructor or from this call, this line throws.
            if (_messenger.Status())
            {
                // A stream-only device is resumed and switched into real-time mode before anything
                // is drawn, and the serial number of that request is kept.
                if (_messenger.bOnlySupportStream)
                {
                    _messenger.SendPowerState(PowerState.pw_resume, false);
                    lCurrentQueueSN = _messenger.RealTimeDisplayMode(true);
                }
                // Opens the style's brightness/rotation panel with argument 4 once the device
                // answers; the cancel path of Button_Click_Add and status codes 989 and 991 pass 4
                // as well.
                SetOpen_Brightness_Rotation(4);
            }

            // The GDI DPI factor is only logged, and Get_MonitorScale stores the WPF factor in
            // scale.
            float screenScale = GetScreenScalingFactor0();
            Console.WriteLine(string.Format("Screen Scaling Factor: {0}", screenScale));
            Get_MonitorScale();

            LoadSettings();

            DefaultState();

            DayCheckerWithTimer();

            // First render for today with the stored background at the panel size; later renders
            // come from the day poll and from colour or background changes.
            UpdateCalendar_And_Background(DateTime.Now.Year,DateTime.Now.Month,DateTime.Now.Day, strCalendarBGImageFile, nLCDDisplayWidth, nLCDDisplayHeight);
        }
        #endregion

        #region StopClock
        /// <summary>
        /// Stops the day poll and drops the reference, so a second call finds null and does
        /// nothing.
        /// </summary>
        private void StopClock()
        {
            if (timerCheck != null)
            {
                timerCheck.Stop();
                timerCheck = null; // 清除引用
            }
        }
        #endregion

        #region StopTheme
        public void StopTheme()
        {
            // Only the day-change poll is stopped; the device mode and the last image on the panel
            // stay as they are.
            StopClock();
        }
        #endregion

        #region UserControl_Loaded
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
        }
        #endregion

        #region 日期
        public void DayCheckerWithTimer()
        {
            // Records today's date and starts a new one-minute dispatcher timer; since each call
            // creates a fresh timer, StopClock should run before calling it again. Ticks arrive on
            // the UI thread, so the render in OnTimedEvent needs no marshalling.
            lastCheckedDate = DateTime.Now.Date;

            timerCheck = new DispatcherTimer();
            timerCheck.Interval = TimeSpan.FromMinutes(1); // 每分鐘檢查一次
            timerCheck.Tick += OnTimedEvent;
            timerCheck.Start();
        }

        private void OnTimedEvent(object sender, EventArgs e)
        {
            // Redraws only when the date has moved on, so there is at most one render per date
            // change and it lands within about a minute after midnight.
            if (HasOneDayPassed())
            {
                Console.WriteLine("一天已過去");
                // 在這裡處理一天過去後的邏輯
                UpdateCalendar_And_Background(DateTime.Now.Year,DateTime.Now.Month,DateTime.Now.Day, strCalendarBGImageFile, nLCDDisplayWidth, nLCDDisplayHeight);
            }
        }

        public bool HasOneDayPassed()
        {
            // Returns true once per date change and moves lastCheckedDate forward in the same
            // step, so a second call on the same day returns false. Jumping several days ahead
            // triggers once; setting the clock back never triggers until the real date passes the
            // stored one.
            DateTime currentDate = DateTime.Now.Date;
            if (currentDate > lastCheckedDate)
            {
                lastCheckedDate = currentDate;
                return true;
            }
            return false;
        }
        #endregion

        private bool bEnableChatGPT;
        string strMainName = "";

        private void startOSD()
        {
        }

        #region LoadSettings
        /// <summary>
        /// scale receives the WPF device scale from Get_MonitorScale; the nReal/nProcess/nFPS
        /// fields hold the resolution tuple read by the constructor.
        /// </summary>
        private double scale = 1;
        double nRealLCDWidth;
        double nRealLCDHeight;
        double nProcessWidth;
        double nProcessHeight;
        double nFPS;

        public void LoadSettings()
        {
            // The key path combines the application name and the device PID, so each device model
            // keeps its own CalendarTheme settings.
            if (settingsManager == null)
            {
                settingsManager = new GallaRo.GACommonRegSettingsManager(@"Software\" + GallaRo.OEMManager.Current.APP_NAME + @"\" + strUSB_pid + @"_LCD_Display\CalendarTheme");
            }

            if (settingsManager != null)
            {
                strCalendarBGImageFile = settingsManager.GetStringValue("CalendarBGImageFile");
                // A path that is missing from the registry or names a deleted file is replaced by
                // Default_wallpaper09.jpg in the resolution image folder and written back, so
                // later reads get a usable path.
                if (!File.Exists(strCalendarBGImageFile))
                {
                    strCalendarBGImageFile = Path.Combine(_ImagePath_now, "Default_wallpaper09.jpg");
                    settingsManager.SetStringValue("CalendarBGImageFile", strCalendarBGImageFile);
                }

                // A missing value returns null and nothing is resent; otherwise the saved PNG goes
                // straight to the device through SendImageToLCD, which needs _messenger to be set.
                calendarOSDimageBuffer = settingsManager.GetBinaryValue("CalendarOSDImageBuffer");
            }

            if(calendarOSDimageBuffer != null)
            {
                SendImageToLCD(calendarOSDimageBuffer, false);
            }

            // ReadRegistryColor re-reads the background path and renders, so it has to run after
            // the fallback above has been stored.
            ReadRegistryColor();
        }
        #endregion

        public void ReturnFromAPM_RESUMEAUTOMATIC(DalsaVio.SerialMessenger messenger)
        {
            // Called from other threads, the work is re-issued synchronously on the UI thread
            // because StopTheme and StartTheme touch controls and dispatcher timers.
            if (!this.Dispatcher.CheckAccess())
            {
                // Switch to the UI thread to use Dispatcher
                this.Dispatcher.Invoke(() => ReturnFromAPM_RESUMEAUTOMATIC(messenger));
                return;
            }

            // StopTheme runs first so the timer StartTheme creates does not run beside the old
            // one.
            StopTheme();
            StartTheme(messenger);
        }
        /// <summary>
        /// Path of the picture being added by Button_Click_Add; it is replaced by the converted
        /// output before Add_Mp4Img copies it.
        /// </summary>
        private string imagePath = string.Empty;

        #region PlayBGFile
        private bool PlayBGFile(string filePath, int newWidth, int newHeight)
        {
            // Checks that an image file can be resized to the given size while the device is
            // connected; true means resizing produced bytes, whose size in KB is logged. A missing
            // file, a disconnected device, .mp4, any other extension or an exception all give
            // false, and nothing is sent from here.
            if (!File.Exists(filePath))
            {
                return false;
            }

            if ((_messenger != null) && (_messenger.Status()))
            {
                try
                {
                    string extension = System.IO.Path.GetExtension(filePath).ToLower();
                    if (extension == ".jpg" || extension == ".jpeg" || extension == ".png" || extension == ".bmp")
                    {
                        byte[] imageByteArray = null;
                        // nCropMethod 0 fits the picture onto black; any other value crops it to
                        // fill the target.
                        if (nCropMethod == 0)
                        {
                            // 圖片
                            imageByteArray = GarraDor.GACommonMedia.ResizeImage(filePath, newWidth, newHeight, false, System.Drawing.Color.Black);
                        }
                        else
                        {
                            // 圖片
                            imageByteArray = GarraDor.GACommonMedia.ResizeAndCropImage(filePath, newWidth, newHeight, false);
                        }

                        if (imageByteArray != null)
                        {
                            Console.WriteLine(Math.Ceiling((double)imageByteArray.Length / 1024));
                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    }
                    else if (extension == ".mp4")
                    {
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    return false;
                }
            }
            return false;
        }

        private void SaveRenderTargetBitmapAsPNG(RenderTargetBitmap renderTargetBitmap, string filePath)
        {
            // Encodes one frame as PNG and writes it to filePath, creating or truncating the file;
            // failures are logged instead of thrown.
            try
            {
                // 创建一个 PNG 编码器
                var pngEncoder = new PngBitmapEncoder();

                // 添加 RenderTargetBitmap 到编码器
                pngEncoder.Frames.Add(BitmapFrame.Create(renderTargetBitmap));

                // 保存到文件
                using (var fileStream = new FileStream(filePath, FileMode.Create))
                {
                    pngEncoder.Save(fileStream);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error saving PNG file: {ex.Message}");
            }
        }
        #endregion

        #region one form
        /// <summary>
        /// Which of the five colour targets the picker edits; the SetXxxColor handlers and
        /// DefaultState leave exactly one of them true, and Button_Click_Apply tests them in the
        /// order month, year, week, day, today.
        /// </summary>
        private bool setMonthColorBtn = false;
        private bool setYearColorBtn = false;
        private bool setWeekColorBtn = false;
        private bool setDayColorBtn = false;
        private bool setTodayColorBtn = false;
        private static readonly SolidColorBrush Red;
        private void DefaultState()
        {
            // Picks month as the starting target: its component gets the dark-gray highlight
            // (42,42,42), the other four go black, and the current slider values are copied into
            // the text boxes. Unlike SetMonthColor it does not load the month swatch into the
            // sliders.
            setMonthColorBtn = true;
            if (setMonthColorBtn)
            {
                setYearColorBtn = false;
                setWeekColorBtn = false;
                setDayColorBtn = false;
                setTodayColorBtn = false;
                Color color = Color.FromArgb(255, 42, 42, 42);
                Component1.Background = new SolidColorBrush(color);
                Color color_D = Color.FromArgb(255, 0, 0, 0);
                Component2.Background = new SolidColorBrush(color_D);
                Component3.Background = new SolidColorBrush(color_D);
                Component4.Background = new SolidColorBrush(color_D);
                Component5.Background = new SolidColorBrush(color_D);

                TextBoxInfor_R.Text = ((int)Slider_Color3_R.Value).ToString();
                TextBoxInfor_G.Text = ((int)Slider_Color3_G.Value).ToString();
                TextBoxInfor_B.Text = ((int)Slider_Color3_B.Value).ToString();
            }
        }

        private bool ReadRegistryColor()
        {
            // Reads the image folder, the background path and five hex colour strings. A colour
            // missing from the registry becomes "#FFFFFF", so only an empty stored string skips a
            // target. Month, year, week and day each re-render the whole calendar, so a normal
            // load renders four times; today does not render. Returns false only without a
            // settings manager or when all five stored strings are empty.
            if (settingsManager != null)
            {
                strImageVideoFolder = settingsManager.GetStringValue("ImageVideoFolder");
                strCalendarBGImageFile = settingsManager.GetStringValue("CalendarBGImageFile");

                string monthColor = settingsManager.GetStringValue("MonthColor") ?? "#FFFFFF";
                string yearColor = settingsManager.GetStringValue("YearColor") ?? "#FFFFFF";
                string weekColor = settingsManager.GetStringValue("WeekColor") ?? "#FFFFFF";
                string dayColor = settingsManager.GetStringValue("DayColor") ?? "#FFFFFF";
                string todayColor = settingsManager.GetStringValue("TodayColor") ?? "#FFFFFF";

                // ColorConverter throws on a malformed stored string, which would stop the rest of
                // this method.
                if (!string.IsNullOrEmpty(monthColor))
                {
                    var colorBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(monthColor));
                    RadioBtn_M.Background = colorBrush;
                    ThisMonthBrush = colorBrush;
                    UpdateCalendar_And_Background(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, strCalendarBGImageFile, nLCDDisplayWidth, nLCDDisplayHeight);
                    // Only the month colour is pushed into the sliders and text boxes, matching
                    // DefaultState, which selects the month target.
                    var color = colorBrush.Color;
                    Slider_Color3_R.Value = color.R;
                    Slider_Color3_G.Value = color.G;
                    Slider_Color3_B.Value = color.B;
                    TextBoxInfor_R.Text = ((int)Slider_Color3_R.Value).ToString();
                    TextBoxInfor_G.Text = ((int)Slider_Color3_G.Value).ToString();
                    TextBoxInfor_B.Text = ((int)Slider_Color3_B.Value).ToString();
                }

                if (!string.IsNullOrEmpty(yearColor))
                {
                    var colorBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(yearColor));
                    RadioBtn_Y.Background = colorBrush;
                    ThisYearBrush = colorBrush;
                    UpdateCalendar_And_Background(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, strCalendarBGImageFile, nLCDDisplayWidth, nLCDDisplayHeight);
                }

                if (!string.IsNullOrEmpty(weekColor))
                {
                    var colorBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(weekColor));
                    RadioBtn_W.Background = colorBrush;
                    ThisWeekBrush = colorBrush;
                    UpdateCalendar_And_Background(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, strCalendarBGImageFile, nLCDDisplayWidth, nLCDDisplayHeight);
                }

                // The day colour drives three brushes: previous-month, current-month and
                // next-month digits; the renderer draws the first and last at half opacity.
                if (!string.IsNullOrEmpty(dayColor))
                {
                    var colorBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(dayColor));
                    RadioBtn_D.Background = colorBrush;
                    PreviousMonthBrush = colorBrush;
                    ThisDayBrush = colorBrush;
                    NextMonthBrush = colorBrush;
                    UpdateCalendar_And_Background(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, strCalendarBGImageFile, nLCDDisplayWidth, nLCDDisplayHeight);
                }

                if (!string.IsNullOrEmpty(todayColor))
                {
                    // Field and swatch get separate brush instances, and no render follows; the
                    // next render uses the new highlight.
                    var color = (Color)ColorConverter.ConvertFromString(todayColor);
                    TodayBrush = new SolidColorBrush(color);
                    RadioBtn_T.Background = new SolidColorBrush(color);
                }

                // Given the "#FFFFFF" fallbacks above, this condition fails only when every stored
                // string is empty.
                if (!string.IsNullOrEmpty(monthColor) || !string.IsNullOrEmpty(yearColor) || !string.IsNullOrEmpty(weekColor) ||
                    !string.IsNullOrEmpty(dayColor) || !string.IsNullOrEmpty(todayColor))
                {
                    return true;
                }
            }
            return false;
        }

        private void ApplyColorSettings(string monthColor, string yearColor, string weekColor, string dayColor, string todayColor)
        {
            // Forwards the day and today strings with the swatches' current Background brushes as
            // targets; the month, year and week parameters are not read.
            ApplyColorToUIElement(dayColor, RadioBtn_D.Background);
            ApplyColorToUIElement(todayColor, RadioBtn_T.Background);
        }

        private void ApplyColorToUIElement(string colorString, params object[] uiElements)
        {
            // Parses the colour once and gives the same brush to every target: Background for a
            // Control, Foreground for a TextBlock; other objects are ignored and a null or empty
            // string changes nothing.
            if (!string.IsNullOrEmpty(colorString))
            {
                var colorBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(colorString));

                foreach (var uiElement in uiElements)
                {
                    if (uiElement is Control control)
                    {
                        control.Background = colorBrush;
                    }
                    else if (uiElement is TextBlock textBlock)
                    {
                        textBlock.Foreground = colorBrush;
                    }
                }
            }
        }
        #endregion

        #region Image
        /// <summary>
        /// Snapshots the grid at its laid-out size and 96 DPI into PNG bytes. The grid must already
        /// have been measured: a zero ActualWidth or ActualHeight makes the RenderTargetBitmap
        /// constructor throw.
        /// </summary>
        private byte[] ConvertGridToImageByteArray(Grid grid)
        {
            // 創建 RenderTargetBitmap 並渲染 Grid 內容
            var renderBitmap = new RenderTargetBitmap(
                (int)grid.ActualWidth,
                (int)grid.ActualHeight,
                96d,
                96d,
                PixelFormats.Pbgra32);
            renderBitmap.Render(grid);

            // 創建 PngBitmapEncoder 並將 RenderTargetBitmap 編碼為 PNG
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(renderBitmap));

            // 將編碼後的 PNG 寫入 MemoryStream
            using (MemoryStream ms = new MemoryStream())
            {
                encoder.Save(ms);
                return ms.ToArray();  // 返回圖像的字節陣列
            }
        }       

        private void PlayEmptyFile()
        {
            // Sends a snapshot of the calendar grid as an OSD image at (0,0,0) and keeps the
            // serial number; any exception during capture or send is caught and ignored, leaving
            // the panel unchanged.
            if ((_messenger != null) && (_messenger.Status()))
            {
                try
                {
                    byte[] imageBytes = ConvertGridToImageByteArray(MonthlyCalendar_Grid);

                    Console.WriteLine(Math.Ceiling((double)imageBytes.Length / 1024));
                    lCurrentQueueSN = _messenger.SendOSDDataBuf(imageBytes, 0, 0, 0);
                }
                catch (Exception ex)
                {
                }
            }
        }

        private async void OSDTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                // With OSD files present the visible calendar is captured and sent; without them
                // PlayEmptyFile sends a grid snapshot. A null capture, meaning the control is
                // hidden, sends nothing.
                if (filesOSD != null && filesOSD.Length != 0)
                {
                    byte[] imageBytes = await GetCalendarToImageBytesAsync();
                    if (imageBytes != null)
                    {
                        SendImageToLCD(imageBytes, false);
                    }
                }
                else
                {
                    PlayEmptyFile();
                }
            }
            catch (Exception)
            {
            }
        }

        public static bool IsUserControlVisible(UserControl control)
        {
            // Walks up through parents while they are UserControls and fails on the first one that
            // is not Visible. The walk stops with true at the first parent that is not a
            // UserControl, so the visibility of other ancestors is left to the caller's IsVisible
            // check.
            while (control != null)
            {
                if (control.Visibility != Visibility.Visible)
                {
                    return false;
                }

                UIElement parent = control.Parent as UIElement;
                if (parent == null)
                {
                    break;
                }

                control = parent as UserControl;
            }
            return true;
        }

        private async Task<byte[]> GetCalendarToImageBytesAsync()
        {
            // Returns null when the control or the grid is hidden, so nothing is captured off
            // screen.
            if (!IsUserControlVisible(this))
            {
                return null;
            }

            if (!MonthlyCalendar_Grid.IsVisible)
            {
                return null;
            }

            // 等待畫面完成渲染
            await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render);

            // The empty dispatcher call awaited just before this runs at Render priority, letting
            // pending layout and rendering finish; the grid is then drawn into a panel-sized
            // 96-DPI bitmap and returned as PNG bytes.
            var renderBitmap = new RenderTargetBitmap(nLCDDisplayWidth, nLCDDisplayHeight, 96d, 96d, PixelFormats.Default);
            renderBitmap.Render(MonthlyCalendar_Grid);
            return SaveRenderTargetBitmapAsPng(renderBitmap);
        }

        private byte[] SaveRenderTargetBitmapAsPng(RenderTargetBitmap renderBitmap)
        {
            // In-memory counterpart of SaveRenderTargetBitmapAsPNG: the same single-frame PNG
            // encoding, returned as a byte array.
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(renderBitmap));

            using (MemoryStream ms = new MemoryStream())
            {
                encoder.Save(ms);
                return ms.ToArray();
            }
        }

        private void SendImageToLCD(byte[] imageBytes, bool needUpdate = false)
        {
            // Queues the bytes as an OSD image at (0,0,0) and keeps the serial number; _messenger
            // must be non-null.
            lCurrentQueueSN = _messenger.SendOSDDataBuf(imageBytes, 0, 0, 0);
            if (needUpdate)
            {
                // With needUpdate the image is also written as CalendarTemp.png in the config
                // folder and stored under CalendarOSDImageBuffer, which LoadSettings resends on
                // the next start.
                string fileName = "CalendarTemp.png";
                string format = "png";
                string filePath = Path.Combine(GallaRo.AppLocalPaths.ConfigFolder, fileName);
                GarraDor.GACommonMedia.SaveBufferAsImage(imageBytes, filePath, format);
                if (settingsManager != null)
                {
                    settingsManager.SetBinaryValue("CalendarOSDImageBuffer", imageBytes);
                }
            }
        }
        #endregion

        #region OneForm 

        // 供外部设置颜色
        public void SetTodayBrush(SolidColorBrush brush)
        {
            // Replaces the today highlight for the next render; nothing is redrawn or persisted
            // here.
            TodayBrush = brush;
        }

        private System.Drawing.Brush ConvertToDrawingBrush(SolidColorBrush brush)
        {
            // Copies the WPF colour, alpha included, into a new GDI+ SolidBrush; null gives the
            // shared red system brush. Used for the today highlight.
            if (brush == null)
            {
                return System.Drawing.Brushes.Red; // 默认颜色
            }

            var color = brush.Color;
            return new SolidBrush(System.Drawing.Color.FromArgb(color.A, color.R, color.G, color.B));
        }

        private System.Drawing.Brush ConvertToDrawingCalendarBrush(SolidColorBrush brush)
        {
            // Same conversion with white as the null fallback; used for month, year, weekday and
            // current-month text.
            if (brush == null)
            {
                return System.Drawing.Brushes.White; // 默认颜色
            }

            var color = brush.Color;
            return new SolidBrush(System.Drawing.Color.FromArgb(color.A, color.R, color.G, color.B));
        }

        private System.Drawing.Brush ConvertToDrawingOpacityBrush(SolidColorBrush brush, double opacity)
        {
            // Gray is the null fallback. The brush's own alpha is replaced by opacity×255
            // truncated to a byte: 0.5 gives 127 and 1.0 gives 255.
            if (brush == null)
            {
                return System.Drawing.Brushes.Gray; // 默认颜色
            }

            // 将 WPF 的 Opacity (0-1) 转为 System.Drawing 的 Alpha 通道 (0-255)
            byte alpha = (byte)(opacity * 255);

            var color = brush.Color;
            return new SolidBrush(System.Drawing.Color.FromArgb(alpha, color.R, color.G, color.B));
        }

        // 生成動態日曆圖像的方法
        public Bitmap CreateDynamicCalendarImage(int year, int month, int day)
        {
            // Builds render options from the layout fields set by SetLCDSize and the current
            // brushes, then leaves the drawing to the calendar renderer for the given date.
            // Previous- and next-month digits get half-opacity brushes.
            double dpi;
            // FromVisual returns null when the main window has no presentation source yet; in that
            // case the DPI comes from a Graphics on the desktop handle. Otherwise DPI is 96 × M11,
            // e.g. a scale of 1.25 gives 120.
            var presentationSource = System.Windows.PresentationSource.FromVisual(System.Windows.Application.Current.MainWindow);

            if (presentationSource != null)
            {
                dpi = 96.0 * presentationSource.CompositionTarget.TransformToDevice.M11;
            }
            else
            {
                using (var gTemp = System.Drawing.Graphics.FromHwnd(IntPtr.Zero))
                {
                    dpi = gTemp.DpiX;
                }
            }

            var renderOptions = new GarraDor.CalendarRenderOptions
            {
                LcdWidth = nLCDDisplayWidth,
                CanvasWidth = canvasWidth,
                CanvasHeight = canvasHeight,
                CellWidth = cellWidth,
                CellHeight = cellHeight,
                DpiX = dpi,
                DaysOfWeek = daysOfWeek,
                MonthBrush = ConvertToDrawingCalendarBrush(ThisMonthBrush),
                YearBrush = ConvertToDrawingCalendarBrush(ThisYearBrush),
                WeekBrush = ConvertToDrawingCalendarBrush(ThisWeekBrush),
                PreviousMonthBrush = ConvertToDrawingOpacityBrush(PreviousMonthBrush, 0.5),
                ThisDayBrush = ConvertToDrawingCalendarBrush(ThisDayBrush),
                NextMonthBrush = ConvertToDrawingOpacityBrush(NextMonthBrush, 0.5),
                TodayBackgroundBrush = ConvertToDrawingBrush(TodayBrush)
            };

            return GarraDor.CalendarRenderer.Render(renderOptions, year, month, day);
        }

        public Bitmap CreateDynamicCalendarImage_org(int year, int month, int day)
        {
            // Draws the calendar directly with GDI+ onto a transparent canvasWidth×canvasHeight
            // bitmap, with one branch per panel width (<480, 1480, 960, 2240, other). Each branch
            // draws the month name and year, the weekday row, then a 42-cell grid: trailing days
            // of the previous month, this month with today highlighted, and leading days of the
            // next month. The caller owns the returned bitmap.
            double dpi;
            var presentationSource = System.Windows.PresentationSource.FromVisual(System.Windows.Application.Current.MainWindow);
            if (presentationSource != null)
            {
                dpi = 96.0 * presentationSource.CompositionTarget.TransformToDevice.M11; // 獲取 WPF 的 DPI
            }
            else
            {
                using (var gTemp = System.Drawing.Graphics.FromHwnd(IntPtr.Zero))
                {
                    dpi = gTemp.DpiX;
                }
            }

            // 依 DPI 換算字體大小
            double dpiScale = dpi / 96.0;
            // Font sizes shrink as the DPI scale grows: at 144 DPI the scale is 1.5 and the
            // default 14 pt month font becomes about 9.33 pt.
            float monthFontSizeSmall = 12f / (float)dpiScale;
            float yearFontSizeSmall = 15f / (float)dpiScale;
            float monthFontSizeDefault = 14f / (float)dpiScale;
            float yearFontSizeDefault = 20f / (float)dpiScale;
            float monthFontSize960 = 24f / (float)dpiScale;
            float yearFontSize960 = 32f / (float)dpiScale;
            float monthFontSize1480 = 24f / (float)dpiScale;
            float yearFontSize1480 = 32f / (float)dpiScale;
            float monthFontSize2240 = 32f / (float)dpiScale;
            float yearFontSize2240 = 48f / (float)dpiScale;

            // Widths 272 and 320 share this branch: regular weight, smaller fonts, and a month
            // name that is not upper-cased.
            if (nLCDDisplayWidth < 480)  //272 || 320
            {
                Bitmap bitmap = new Bitmap(canvasWidth, canvasHeight);
                using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(bitmap))
                {
                    g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                    g.Clear(System.Drawing.Color.Transparent); // 设置透明背景

                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias; // 高品質反鋸齒
                    // 調整「年份」和「月份」的字體大小
                    var monthFont = new System.Drawing.Font("Poppins", monthFontSizeSmall);
                    var yearFont = new System.Drawing.Font("Poppins", yearFontSizeSmall);

                    // 繪製年份和月份
                    System.Drawing.StringFormat stringFormat = new System.Drawing.StringFormat { Alignment = System.Drawing.StringAlignment.Center, LineAlignment = System.Drawing.StringAlignment.Center };
                    System.Drawing.StringFormat stringFormat2 = new System.Drawing.StringFormat { Alignment = System.Drawing.StringAlignment.Near, LineAlignment = System.Drawing.StringAlignment.Center };
                    // A fixed en-US culture keeps month names English whatever the system locale.
                    var culture2 = new CultureInfo("en-US"); // 英語，極簡風格
                    g.DrawString($"{new DateTime(year, month, 1).ToString("MMMM", culture2)}", yearFont, ConvertToDrawingCalendarBrush(ThisMonthBrush), new System.Drawing.PointF(17, 60), stringFormat2); // 调整月份位置
                    g.DrawString($"{year}", yearFont, ConvertToDrawingCalendarBrush(ThisYearBrush), new System.Drawing.PointF(canvasWidth - cellWidth / 2 - 35, 60), stringFormat); // 调整年份位置

                    // 繪製星期行
                    for (int i = 0; i < daysOfWeek.Length; i++)
                    {
                        int x = i * cellWidth;
                        int y = LOGPIXELSY;
                        g.DrawString(daysOfWeek[i], monthFont, ConvertToDrawingCalendarBrush(ThisWeekBrush), new System.Drawing.RectangleF(x + 10, y, cellWidth + 10, cellHeight), stringFormat);
                    }

                    // 計算日期、月份第一天和上個月的天數
                    DateTime firstDayOfMonth = new DateTime(year, month, 1);
                    // Grid math for a 30-day month starting on Wednesday: startDayOfWeek is 3, and
                    // if the previous month had 31 days startingDayLastMonth = 31 − 3 + 1 = 29, so
                    // cells 0–2 show 29, 30 and 31.
                    int startDayOfWeek = (int)firstDayOfMonth.DayOfWeek; // 0 = Sunday, 1 = Monday, ...
                    int daysInMonth = DateTime.DaysInMonth(year, month);
                    DateTime lastDayOfLastMonth = firstDayOfMonth.AddDays(-1);
                    int startingDayLastMonth = DateTime.DaysInMonth(lastDayOfLastMonth.Year, lastDayOfLastMonth.Month) - startDayOfWeek + 1;

                    // 繪製上個月的日期
                    for (int i = 0; i < startDayOfWeek; i++)
                    {
                        int x = (i % 7) * cellWidth;
                        int y = (i / 7) * cellHeight;
                        g.DrawString(string.Format("{0}", startingDayLastMonth + i), monthFont, ConvertToDrawingOpacityBrush(PreviousMonthBrush, 0.5), new System.Drawing.RectangleF(x + 10, y + 130, cellWidth + 10, cellHeight), stringFormat);
                    }

                    // 添加當月日期
                    int currentDay = 1;
                    int totalDays = daysInMonth;

                    // 繪製當月日期
                    int dayOffset = startDayOfWeek; // 當月日期開始的位置
                    // Day n lands in cell startDayOfWeek + n − 1; with the Wednesday start day 1
                    // is cell 3 (column 3, row 0) and day 30 is cell 32 (column 4, row 4).
                    while (currentDay <= totalDays)
                    {
                        int x = (dayOffset % 7) * cellWidth;
                        int y = (dayOffset / 7) * cellHeight;

                        // 一般日期繪製
                        g.DrawString(string.Format("{0}", currentDay), monthFont, ConvertToDrawingCalendarBrush(ThisDayBrush), new System.Drawing.RectangleF(x + 10, y + 130, cellWidth + 10, cellHeight), stringFormat);

                        // 繪製「今日」的背景高亮
                        var brush = ConvertToDrawingBrush(TodayBrush);
                        // The highlight is filled after the normal digit, so the digit is drawn a
                        // second time in black on top of the filled cell.
                        if (currentDay == day)
                        {
                            // 使用 TodayBrush 繪製背景
                            if (TodayBrush != null)
                            {
                                g.FillRectangle(brush, x + 15, y + 130, cellWidth, cellHeight);
                                g.DrawString(string.Format("{0}", currentDay), monthFont, System.Drawing.Brushes.Black, new System.Drawing.RectangleF(x + 10, y + 130, cellWidth + 10, cellHeight), stringFormat);
                            }
                            else
                            {
                                g.FillRectangle(System.Drawing.Brushes.Red, x + 17, y + 130, cellWidth, cellHeight);
                                g.DrawString(string.Format("{0}", currentDay), monthFont, System.Drawing.Brushes.Black, new System.Drawing.RectangleF(x + 10, y + 130, cellWidth + 10, cellHeight), stringFormat);
                            }
                        }

                        currentDay++;
                        dayOffset++;
                    }

                    // 添加下個月日期
                    int nextMonthDay = 1;
                    // Fills the rest of the six-row, 42-cell grid: after the 33 cells used in the
                    // example, cells 33–41 show days 1 to 9 of the next month.
                    for (int i = startDayOfWeek + totalDays; i < 42; i++) // 最多 6 行 7 天
                    {
                        int x = (i % 7) * cellWidth;
                        int y = (i / 7) * cellHeight;
                        g.DrawString(string.Format("{0}", nextMonthDay), monthFont, ConvertToDrawingOpacityBrush(NextMonthBrush, 0.5), new System.Drawing.RectangleF(x + 10, y + 130, cellWidth + 10, cellHeight), stringFormat);
                        nextMonthDay++;
                    }
                }
                return bitmap;
            }
            else if(nLCDDisplayWidth == 1480)   //MonthlyCalendar landscape (1480x720)
            {
                // Same steps as the narrow branch with bold fonts, an upper-cased month name and
                // cells offset by (30, 140); each weekday label is centred in a rectangle shifted
                // left 60 and widened by 180.
                Bitmap bitmap = new Bitmap(canvasWidth, canvasHeight);
                using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(bitmap))
                {
                    g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                    g.Clear(System.Drawing.Color.Transparent); // 设置透明背景

                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias; // 高品質反鋸齒
                    // 調整「年份」和「月份」的字體大小
                    var monthFont = new System.Drawing.Font("Poppins", monthFontSize1480, System.Drawing.FontStyle.Bold);
                    var yearFont = new System.Drawing.Font("Poppins", yearFontSize1480, System.Drawing.FontStyle.Bold);

                    // 繪製年份和月份
                    System.Drawing.StringFormat stringFormat = new System.Drawing.StringFormat { Alignment = System.Drawing.StringAlignment.Center, LineAlignment = System.Drawing.StringAlignment.Center };
                    System.Drawing.StringFormat stringFormat2 = new System.Drawing.StringFormat { Alignment = System.Drawing.StringAlignment.Near, LineAlignment = System.Drawing.StringAlignment.Center };
                    var culture2 = new CultureInfo("en-US"); // 英語，極簡風格
                    g.DrawString($"{new DateTime(year, month, 1).ToString("MMMM", culture2).ToUpper()}", yearFont, ConvertToDrawingCalendarBrush(ThisMonthBrush), new System.Drawing.PointF(35, 60), stringFormat2); // 调整月份位置
                    g.DrawString($"{year}", yearFont, ConvertToDrawingCalendarBrush(ThisYearBrush), new System.Drawing.PointF(canvasWidth - cellWidth / 2 - 45, 60), stringFormat); // 调整年份位置

                    // 繪製星期行
                    for (int i = 0; i < daysOfWeek.Length; i++)
                    {
                        int x = i * cellWidth;
                        int y = LOGPIXELSY;
                        g.DrawString(daysOfWeek[i], monthFont, ConvertToDrawingCalendarBrush(ThisWeekBrush), new System.Drawing.RectangleF(x - 60, y, cellWidth + 180, cellHeight), stringFormat);
                    }

                    // 計算日期、月份第一天和上個月的天數
                    DateTime firstDayOfMonth = new DateTime(year, month, 1);
                    int startDayOfWeek = (int)firstDayOfMonth.DayOfWeek; // 0 = Sunday, 1 = Monday, ...
                    int daysInMonth = DateTime.DaysInMonth(year, month);
                    DateTime lastDayOfLastMonth = firstDayOfMonth.AddDays(-1);
                    int startingDayLastMonth = DateTime.DaysInMonth(lastDayOfLastMonth.Year, lastDayOfLastMonth.Month) - startDayOfWeek + 1;

                    // 繪製上個月的日期
                    for (int i = 0; i < startDayOfWeek; i++)
                    {
                        int x = (i % 7) * cellWidth;
                        int y = (i / 7) * cellHeight;
                        g.DrawString(string.Format("{0}", startingDayLastMonth + i), monthFont, ConvertToDrawingOpacityBrush(PreviousMonthBrush, 0.5), new System.Drawing.RectangleF(x + 30, y + 140, cellWidth, cellHeight), stringFormat);
                    }

                    // 添加當月日期
                    int currentDay = 1;
                    int totalDays = daysInMonth;

                    // 繪製當月日期
                    int dayOffset = startDayOfWeek; // 當月日期開始的位置
                    while (currentDay <= totalDays)
                    {
                        int x = (dayOffset % 7) * cellWidth;
                        int y = (dayOffset / 7) * cellHeight;

                        // 一般日期繪製
                        g.DrawString(string.Format("{0}", currentDay), monthFont, ConvertToDrawingCalendarBrush(ThisDayBrush), new System.Drawing.RectangleF(x + 30, y + 140, cellWidth, cellHeight), stringFormat);

                        // 繪製「今日」的背景高亮
                        var brush = ConvertToDrawingBrush(TodayBrush);
                        if (currentDay == day)
                        {
                            // 使用 TodayBrush 繪製背景
                            if (TodayBrush != null)
                            {
                                g.FillRectangle(brush, x + 30, y + 140, cellWidth, cellHeight);
                                g.DrawString(string.Format("{0}", currentDay), monthFont, System.Drawing.Brushes.Black, new System.Drawing.RectangleF(x + 30, y + 140, cellWidth, cellHeight), stringFormat);
                            }
                            else
                            {
                                g.FillRectangle(System.Drawing.Brushes.Red, x + 30, y + 140, cellWidth, cellHeight);
                                g.DrawString(string.Format("{0}", currentDay), monthFont, System.Drawing.Brushes.Black, new System.Drawing.RectangleF(x + 30, y + 140, cellWidth, cellHeight), stringFormat);
                            }
                        }

                        currentDay++;
                        dayOffset++;
                    }

                    // 添加下個月日期
                    int nextMonthDay = 1;
                    for (int i = startDayOfWeek + totalDays; i < 42; i++) // 最多 6 行 7 天
                    {
                        int x = (i % 7) * cellWidth;
                        int y = (i / 7) * cellHeight;
                        g.DrawString(string.Format("{0}", nextMonthDay), monthFont, ConvertToDrawingOpacityBrush(NextMonthBrush, 0.5), new System.Drawing.RectangleF(x + 30, y + 140, cellWidth, cellHeight), stringFormat);
                        nextMonthDay++;
                    }
                }
                return bitmap;
            }            
            else if (nLCDDisplayWidth == 960)   //MonthlyCalendar landscape (960x480)
            {
                // Identical drawing to the 1480 branch; the 960 font sizes match the 1480 ones (24
                // and 32 before DPI scaling).
                Bitmap bitmap = new Bitmap(canvasWidth, canvasHeight);
                using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(bitmap))
                {
                    g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                    g.Clear(System.Drawing.Color.Transparent); // 设置透明背景

                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias; // 高品質反鋸齒
                    // 調整「年份」和「月份」的字體大小
                    var monthFont = new System.Drawing.Font("Poppins", monthFontSize960, System.Drawing.FontStyle.Bold);
                    var yearFont = new System.Drawing.Font("Poppins", yearFontSize960, System.Drawing.FontStyle.Bold);

                    // 繪製年份和月份
                    System.Drawing.StringFormat stringFormat = new System.Drawing.StringFormat { Alignment = System.Drawing.StringAlignment.Center, LineAlignment = System.Drawing.StringAlignment.Center };
                    System.Drawing.StringFormat stringFormat2 = new System.Drawing.StringFormat { Alignment = System.Drawing.StringAlignment.Near, LineAlignment = System.Drawing.StringAlignment.Center };
                    var culture2 = new CultureInfo("en-US"); // 英語，極簡風格
                    g.DrawString($"{new DateTime(year, month, 1).ToString("MMMM", culture2).ToUpper()}", yearFont, ConvertToDrawingCalendarBrush(ThisMonthBrush), new System.Drawing.PointF(35, 60), stringFormat2); // 调整月份位置
                    g.DrawString($"{year}", yearFont, ConvertToDrawingCalendarBrush(ThisYearBrush), new System.Drawing.PointF(canvasWidth - cellWidth / 2 - 45, 60), stringFormat); // 调整年份位置

                    // 繪製星期行
                    for (int i = 0; i < daysOfWeek.Length; i++)
                    {
                        int x = i * cellWidth;
                        int y = LOGPIXELSY;
                        g.DrawString(daysOfWeek[i], monthFont, ConvertToDrawingCalendarBrush(ThisWeekBrush), new System.Drawing.RectangleF(x - 60, y, cellWidth + 180, cellHeight), stringFormat);
                    }

                    // 計算日期、月份第一天和上個月的天數
                    DateTime firstDayOfMonth = new DateTime(year, month, 1);
                    int startDayOfWeek = (int)firstDayOfMonth.DayOfWeek; // 0 = Sunday, 1 = Monday, ...
                    int daysInMonth = DateTime.DaysInMonth(year, month);
                    DateTime lastDayOfLastMonth = firstDayOfMonth.AddDays(-1);
                    int startingDayLastMonth = DateTime.DaysInMonth(lastDayOfLastMonth.Year, lastDayOfLastMonth.Month) - startDayOfWeek + 1;

                    // 繪製上個月的日期
                    for (int i = 0; i < startDayOfWeek; i++)
                    {
                        int x = (i % 7) * cellWidth;
                        int y = (i / 7) * cellHeight;
                        g.DrawString(string.Format("{0}", startingDayLastMonth + i), monthFont, ConvertToDrawingOpacityBrush(PreviousMonthBrush, 0.5), new System.Drawing.RectangleF(x + 30, y + 140, cellWidth, cellHeight), stringFormat);
                    }

                    // 添加當月日期
                    int currentDay = 1;
                    int totalDays = daysInMonth;

                    // 繪製當月日期
                    int dayOffset = startDayOfWeek; // 當月日期開始的位置
                    while (currentDay <= totalDays)
                    {
                        int x = (dayOffset % 7) * cellWidth;
                        int y = (dayOffset / 7) * cellHeight;

                        // 一般日期繪製
                        g.DrawString(string.Format("{0}", currentDay), monthFont, ConvertToDrawingCalendarBrush(ThisDayBrush), new System.Drawing.RectangleF(x + 30, y + 140, cellWidth, cellHeight), stringFormat);

                        // 繪製「今日」的背景高亮
                        var brush = ConvertToDrawingBrush(TodayBrush);
                        if (currentDay == day)
                        {
                            // 使用 TodayBrush 繪製背景
                            if (TodayBrush != null)
                            {
                                g.FillRectangle(brush, x + 30, y + 140, cellWidth, cellHeight);
                                g.DrawString(string.Format("{0}", currentDay), monthFont, System.Drawing.Brushes.Black, new System.Drawing.RectangleF(x + 30, y + 140, cellWidth, cellHeight), stringFormat);
                            }
                            else
                            {
                                g.FillRectangle(System.Drawing.Brushes.Red, x + 30, y + 140, cellWidth, cellHeight);
                                g.DrawString(string.Format("{0}", currentDay), monthFont, System.Drawing.Brushes.Black, new System.Drawing.RectangleF(x + 30, y + 140, cellWidth, cellHeight), stringFormat);
                            }
                        }

                        currentDay++;
                        dayOffset++;
                    }

                    // 添加下個月日期
                    int nextMonthDay = 1;
                    for (int i = startDayOfWeek + totalDays; i < 42; i++) // 最多 6 行 7 天
                    {
                        int x = (i % 7) * cellWidth;
                        int y = (i / 7) * cellHeight;
                        g.DrawString(string.Format("{0}", nextMonthDay), monthFont, ConvertToDrawingOpacityBrush(NextMonthBrush, 0.5), new System.Drawing.RectangleF(x + 30, y + 140, cellWidth, cellHeight), stringFormat);
                        nextMonthDay++;
                    }
                }
                return bitmap;
                    
            }
            else if (nLCDDisplayWidth == 2240)   //MonthlyCalendar landscape (2240x1080)
            {
                // Same layout with the largest fonts, 32 and 48 before DPI scaling.
                Bitmap bitmap = new Bitmap(canvasWidth, canvasHeight);
                using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(bitmap))
                {
                    g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                    g.Clear(System.Drawing.Color.Transparent); // 设置透明背景

                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias; // 高品質反鋸齒
                    // 調整「年份」和「月份」的字體大小
                    var monthFont = new System.Drawing.Font("Poppins", monthFontSize2240, System.Drawing.FontStyle.Bold);
                    var yearFont = new System.Drawing.Font("Poppins", yearFontSize2240, System.Drawing.FontStyle.Bold);

                    // 繪製年份和月份
                    System.Drawing.StringFormat stringFormat = new System.Drawing.StringFormat { Alignment = System.Drawing.StringAlignment.Center, LineAlignment = System.Drawing.StringAlignment.Center };
                    System.Drawing.StringFormat stringFormat2 = new System.Drawing.StringFormat { Alignment = System.Drawing.StringAlignment.Near, LineAlignment = System.Drawing.StringAlignment.Center };
                    var culture2 = new CultureInfo("en-US"); // 英語，極簡風格
                    g.DrawString($"{new DateTime(year, month, 1).ToString("MMMM", culture2).ToUpper()}", yearFont, ConvertToDrawingCalendarBrush(ThisMonthBrush), new System.Drawing.PointF(35, 60), stringFormat2); // 调整月份位置
                    g.DrawString($"{year}", yearFont, ConvertToDrawingCalendarBrush(ThisYearBrush), new System.Drawing.PointF(canvasWidth - cellWidth / 2 - 45, 60), stringFormat); // 调整年份位置

                    // 繪製星期行
                    for (int i = 0; i < daysOfWeek.Length; i++)
                    {
                        int x = i * cellWidth;
                        int y = LOGPIXELSY;
                        g.DrawString(daysOfWeek[i], monthFont, ConvertToDrawingCalendarBrush(ThisWeekBrush), new System.Drawing.RectangleF(x - 60, y, cellWidth + 180, cellHeight), stringFormat);
                    }

                    // 計算日期、月份第一天和上個月的天數
                    DateTime firstDayOfMonth = new DateTime(year, month, 1);
                    int startDayOfWeek = (int)firstDayOfMonth.DayOfWeek; // 0 = Sunday, 1 = Monday, ...
                    int daysInMonth = DateTime.DaysInMonth(year, month);
                    DateTime lastDayOfLastMonth = firstDayOfMonth.AddDays(-1);
                    int startingDayLastMonth = DateTime.DaysInMonth(lastDayOfLastMonth.Year, lastDayOfLastMonth.Month) - startDayOfWeek + 1;

                    // 繪製上個月的日期
                    for (int i = 0; i < startDayOfWeek; i++)
                    {
                        int x = (i % 7) * cellWidth;
                        int y = (i / 7) * cellHeight;
                        g.DrawString(string.Format("{0}", startingDayLastMonth + i), monthFont, ConvertToDrawingOpacityBrush(PreviousMonthBrush, 0.5), new System.Drawing.RectangleF(x + 30, y + 140, cellWidth, cellHeight), stringFormat);
                    }

                    // 添加當月日期
                    int currentDay = 1;
                    int totalDays = daysInMonth;

                    // 繪製當月日期
                    int dayOffset = startDayOfWeek; // 當月日期開始的位置
                    while (currentDay <= totalDays)
                    {
                        int x = (dayOffset % 7) * cellWidth;
                        int y = (dayOffset / 7) * cellHeight;

                        // 一般日期繪製
                        g.DrawString(string.Format("{0}", currentDay), monthFont, ConvertToDrawingCalendarBrush(ThisDayBrush), new System.Drawing.RectangleF(x + 30, y + 140, cellWidth, cellHeight), stringFormat);

                        // 繪製「今日」的背景高亮
                        var brush = ConvertToDrawingBrush(TodayBrush);
                        if (currentDay == day)
                        {
                            // 使用 TodayBrush 繪製背景
                            if (TodayBrush != null)
                            {
                                g.FillRectangle(brush, x + 30, y + 140, cellWidth, cellHeight);
                                g.DrawString(string.Format("{0}", currentDay), monthFont, System.Drawing.Brushes.Black, new System.Drawing.RectangleF(x + 30, y + 140, cellWidth, cellHeight), stringFormat);
                            }
                            else
                            {
                                g.FillRectangle(System.Drawing.Brushes.Red, x + 30, y + 140, cellWidth, cellHeight);
                                g.DrawString(string.Format("{0}", currentDay), monthFont, System.Drawing.Brushes.Black, new System.Drawing.RectangleF(x + 30, y + 140, cellWidth, cellHeight), stringFormat);
                            }
                        }

                        currentDay++;
                        dayOffset++;
                    }

                    // 添加下個月日期
                    int nextMonthDay = 1;
                    for (int i = startDayOfWeek + totalDays; i < 42; i++) // 最多 6 行 7 天
                    {
                        int x = (i % 7) * cellWidth;
                        int y = (i / 7) * cellHeight;
                        g.DrawString(string.Format("{0}", nextMonthDay), monthFont, ConvertToDrawingOpacityBrush(NextMonthBrush, 0.5), new System.Drawing.RectangleF(x + 30, y + 140, cellWidth, cellHeight), stringFormat);
                        nextMonthDay++;
                    }
                }
                return bitmap;
            }            
            else
            {
                // Width 480 and any unlisted width: regular weight with 14 and 20 as base sizes,
                // otherwise the same layout as the wide branches.
                Bitmap bitmap = new Bitmap(canvasWidth, canvasHeight);
                using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(bitmap))
                {
                    g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                    g.Clear(System.Drawing.Color.Transparent); // 设置透明背景

                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias; // 高品質反鋸齒
                    // 調整「年份」和「月份」的字體大小
                    var monthFont = new System.Drawing.Font("Poppins", monthFontSizeDefault);
                    var yearFont = new System.Drawing.Font("Poppins", yearFontSizeDefault);

                    // 繪製年份和月份
                    System.Drawing.StringFormat stringFormat = new System.Drawing.StringFormat { Alignment = System.Drawing.StringAlignment.Center, LineAlignment = System.Drawing.StringAlignment.Center };
                    System.Drawing.StringFormat stringFormat2 = new System.Drawing.StringFormat { Alignment = System.Drawing.StringAlignment.Near, LineAlignment = System.Drawing.StringAlignment.Center };
                    var culture2 = new CultureInfo("en-US"); // 英語，極簡風格
                    g.DrawString($"{new DateTime(year, month, 1).ToString("MMMM", culture2).ToUpper()}", yearFont, ConvertToDrawingCalendarBrush(ThisMonthBrush), new System.Drawing.PointF(35, 60), stringFormat2); // 调整月份位置
                    g.DrawString($"{year}", yearFont, ConvertToDrawingCalendarBrush(ThisYearBrush), new System.Drawing.PointF(canvasWidth - cellWidth / 2 - 45, 60), stringFormat); // 调整年份位置

                    // 繪製星期行
                    for (int i = 0; i < daysOfWeek.Length; i++)
                    {
                        int x = i * cellWidth;
                        int y = LOGPIXELSY;
                        g.DrawString(daysOfWeek[i], monthFont, ConvertToDrawingCalendarBrush(ThisWeekBrush), new System.Drawing.RectangleF(x - 60, y, cellWidth + 180, cellHeight), stringFormat);
                    }

                    // 計算日期、月份第一天和上個月的天數
                    DateTime firstDayOfMonth = new DateTime(year, month, 1);
                    int startDayOfWeek = (int)firstDayOfMonth.DayOfWeek; // 0 = Sunday, 1 = Monday, ...
                    int daysInMonth = DateTime.DaysInMonth(year, month);
                    DateTime lastDayOfLastMonth = firstDayOfMonth.AddDays(-1);
                    int startingDayLastMonth = DateTime.DaysInMonth(lastDayOfLastMonth.Year, lastDayOfLastMonth.Month) - startDayOfWeek + 1;

                    // 繪製上個月的日期
                    for (int i = 0; i < startDayOfWeek; i++)
                    {
                        int x = (i % 7) * cellWidth;
                        int y = (i / 7) * cellHeight;
                        g.DrawString(string.Format("{0}", startingDayLastMonth + i), monthFont, ConvertToDrawingOpacityBrush(PreviousMonthBrush, 0.5), new System.Drawing.RectangleF(x + 30, y + 140, cellWidth, cellHeight), stringFormat);
                    }

                    // 添加當月日期
                    int currentDay = 1;
                    int totalDays = daysInMonth;

                    // 繪製當月日期
                    int dayOffset = startDayOfWeek; // 當月日期開始的位置
                    while (currentDay <= totalDays)
                    {
                        int x = (dayOffset % 7) * cellWidth;
                        int y = (dayOffset / 7) * cellHeight;

                        // 一般日期繪製
                        g.DrawString(string.Format("{0}", currentDay), monthFont, ConvertToDrawingCalendarBrush(ThisDayBrush), new System.Drawing.RectangleF(x + 30, y + 140, cellWidth, cellHeight), stringFormat);

                        // 繪製「今日」的背景高亮
                        var brush = ConvertToDrawingBrush(TodayBrush);
                        if (currentDay == day)
                        {
                            // 使用 TodayBrush 繪製背景
                            if (TodayBrush != null)
                            {
                                g.FillRectangle(brush, x + 30, y + 140, cellWidth, cellHeight);
                                g.DrawString(string.Format("{0}", currentDay), monthFont, System.Drawing.Brushes.Black, new System.Drawing.RectangleF(x + 30, y + 140, cellWidth, cellHeight), stringFormat);
                            }
                            else
                            {
                                g.FillRectangle(System.Drawing.Brushes.Red, x + 30, y + 140, cellWidth, cellHeight);
                                g.DrawString(string.Format("{0}", currentDay), monthFont, System.Drawing.Brushes.Black, new System.Drawing.RectangleF(x + 30, y + 140, cellWidth, cellHeight), stringFormat);
                            }
                        }

                        currentDay++;
                        dayOffset++;
                    }

                    // 添加下個月日期
                    int nextMonthDay = 1;
                    for (int i = startDayOfWeek + totalDays; i < 42; i++) // 最多 6 行 7 天
                    {
                        int x = (i % 7) * cellWidth;
                        int y = (i / 7) * cellHeight;
                        g.DrawString(string.Format("{0}", nextMonthDay), monthFont, ConvertToDrawingOpacityBrush(NextMonthBrush, 0.5), new System.Drawing.RectangleF(x + 30, y + 140, cellWidth, cellHeight), stringFormat);
                        nextMonthDay++;
                    }
                }
                return bitmap;
            }
        }

        /// <summary>
        /// Stores and returns the WPF device scale of the main window, 1.0 at 96 DPI and 1.5 at
        /// 144; 1 when the window has no composition target.
        /// </summary>
        private double Get_MonitorScale()
        {
            var presentationSource = System.Windows.PresentationSource.FromVisual(System.Windows.Application.Current.MainWindow);
            if (presentationSource?.CompositionTarget != null)
            {
                double dpiScaleValue = presentationSource.CompositionTarget.TransformToDevice.M11;
                return scale = dpiScaleValue;
            }
            else
            {
                return scale = 1;
            }
        }

        /// <summary>
        /// GDI query used with the LOGPIXELS indices to read the desktop DPI.
        /// </summary>
        [DllImport("gdi32.dll")]
        private static extern int GetDeviceCaps(IntPtr hdc, int nIndex);

        /// <summary>
        /// Vertical desktop DPI divided by 96, e.g. 120 gives 1.25; ReleaseHdc pairs with GetHdc
        /// and runs before the Graphics is disposed.
        /// </summary>
        public static float GetScreenScalingFactor0()
        {
            Graphics g = Graphics.FromHwnd(IntPtr.Zero);
            IntPtr desktop = g.GetHdc();
            int dpiY = GetDeviceCaps(desktop, LOGPIXELSY);
            float scale = dpiY / 96.0f;
            g.ReleaseHdc(desktop);
            g.Dispose();
            return scale;
        }

        /// <summary>
        /// Horizontal DPI of the desktop device context divided by 96; the using block disposes the
        /// Graphics even if the query throws.
        /// </summary>
        public static float GetScreenScalingFactor(System.Windows.Forms.Screen screen)
        {
            using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
            {
                IntPtr desktop = g.GetHdc();
                int dpiX = GetDeviceCaps(desktop, LOGPIXELSX);
                g.ReleaseHdc(desktop);

                return dpiX / 96.0f;
            }
        }

        /// <summary>
        /// Logs one line with the device name and factor for each attached screen.
        /// </summary>
        public static void PrintAllScreenScalingFactors()
        {
            foreach (System.Windows.Forms.Screen screen in System.Windows.Forms.Screen.AllScreens)
            {
                float scale = GetScreenScalingFactor(screen);
                Console.WriteLine($"Screen: {screen.DeviceName}, Scaling Factor: {scale}");
            }
        }

        /// <summary>
        /// PNG-encodes the bitmap and queues it as an OSD image at (0,0,0) when connected; send
        /// errors are caught and ignored, the serial number is not kept, and the caller still owns
        /// the bitmap.
        /// </summary>
        private void SendCalendarToDevice(Bitmap bitmap)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                bitmap.Save(ms, ImageFormat.Png);
                byte[] bytes = ms.ToArray();
                if ((_messenger != null) && (_messenger.Status()))
                {
                    try
                    {
                        _messenger.SendOSDDataBuf(bytes, 0, 0, 0);
                    }
                    catch (Exception ex)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Round-trips through PNG so the preview holds no link to the GDI+ bitmap, which the
        /// caller may dispose right after.
        /// </summary>
        private void UpdateCalendarOnWPF(Bitmap bitmap)
        {
            // Convert Bitmap to ImageSource
            byte[] imageByteArray;
            using (MemoryStream ms = new MemoryStream())
            {
                bitmap.Save(ms, ImageFormat.Png);
                imageByteArray = ms.ToArray();
            }

            var bitmapImage = new BitmapImage();
            using (var ms = new MemoryStream(imageByteArray))
            {
                bitmapImage.BeginInit();
                // OnLoad makes the image decode during EndInit, so the stream can be closed when
                // the using block ends.
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImage.StreamSource = ms;
                bitmapImage.EndInit();
            }

            // Create an Image control to display the image
            Image image = new Image
            {
                Source = bitmapImage,
                Stretch = System.Windows.Media.Stretch.Fill // Adjust stretch as needed
            };

            // A 1480×720 frame is shown at 480×234, about its aspect ratio (720·480/1480 ≈ 233.5);
            // other sizes follow the grid's layout.
            if ((bitmap.Width == 1480) && (bitmap.Height == 720))
            {
                image.Width = 480;
                image.Height = 234;
            }

            // Replaces whatever the grid held with the new image, so only the latest frame is
            // shown.
            MonthlyCalendar_Grid.Children.Clear();
            MonthlyCalendar_Grid.Children.Add(image);
        }

        /// <summary>
        /// Lets the layout engine derive all sizes from the target width and height rather than
        /// from the SetLCDSize fields, with the same DPI and brush rules as
        /// CreateDynamicCalendarImage; 480×480 applies only when the sizes are omitted.
        /// </summary>
        private Bitmap CreateDynamicCalendarImage_Common(int year, int month, int day, int nOSDWidth = 480, int nOSDHeight = 480)
        {
            double dpi;
            var presentationSource = System.Windows.PresentationSource.FromVisual(System.Windows.Application.Current.MainWindow);

            if (presentationSource != null)
            {
                dpi = 96.0 * presentationSource.CompositionTarget.TransformToDevice.M11;
            }
            else
            {
                using (var gTemp = System.Drawing.Graphics.FromHwnd(IntPtr.Zero))
                {
                    dpi = gTemp.DpiX;
                }
            }
            var monthBrush = ConvertToDrawingCalendarBrush(ThisMonthBrush);
            var yearBrush = ConvertToDrawingCalendarBrush(ThisYearBrush);
            var weekBrush = ConvertToDrawingCalendarBrush(ThisWeekBrush);
            var previousBrush = ConvertToDrawingOpacityBrush(PreviousMonthBrush, 0.5);
            var dayBrush = ConvertToDrawingCalendarBrush(ThisDayBrush);
            var nextBrush = ConvertToDrawingOpacityBrush(NextMonthBrush, 0.5);
            var todayBrush = ConvertToDrawingBrush(TodayBrush);

            var renderOptions = GarraDor.CalendarLayoutEngine.CreateDefaultOptions(
                nOSDWidth,
                nOSDHeight,
                dpi,
                monthBrush,
                yearBrush,
                weekBrush,
                previousBrush,
                dayBrush,
                nextBrush,
                todayBrush);

            // ReservedBottomPixels is set to 80 on top of the engine's default options.
            renderOptions.ReservedBottomPixels = 80;
            return GarraDor.CalendarRenderer.Render(renderOptions, year, month, day);
        }

        /// <summary>
        /// Main render path: it draws the calendar at the target size, loads the background if the
        /// path has a picture extension (resized and cropped to the same size), overlays the
        /// calendar, then sends the result to the device and the preview. filePath must be non-null
        /// because its extension is lower-cased; without a usable picture the calendar alone, on
        /// its transparent background, is used.
        /// </summary>
        private void UpdateCalendar_And_Background(int year, int month, int day, string filePath, int newWidth, int newHeight)
        {
            // 生成動態日曆圖像
            using (Bitmap calendarBitmap = CreateDynamicCalendarImage_Common(year, month, day, newWidth, newHeight))
            {
                Bitmap combinedBitmap;
                byte[] imageByteArray = null;
                string extension = System.IO.Path.GetExtension(filePath).ToLower();
                if (extension == ".jpg" || extension == ".jpeg" || extension == ".png" || extension == ".bmp")
                {
                    imageByteArray = GarraDor.GACommonMedia.ResizeAndCropImage(filePath, newWidth, newHeight, false);
                }
                if (imageByteArray != null)
                {
                    using (MemoryStream ms = new MemoryStream(imageByteArray))
                    {
                        using (Bitmap backgroundBitmap = new Bitmap(ms))
                        {
                            // Overlay at 0.85 opacity with full-screen placement over the cropped
                            // background.
                            combinedBitmap = GarraDor.CalendarOverlayEngine.CombineCalendarOnBackground(backgroundBitmap, calendarBitmap, 0.85f, GarraDor.CalendarOverlayEngine.CalendarOverlayPlacement.Fullscreen);
                        }
                    }
                }
                else
                {
                    // Cloned so combinedBitmap can be disposed at the end independently of
                    // calendarBitmap's using block.
                    combinedBitmap = (Bitmap)calendarBitmap.Clone();
                }

                // Device first, preview second; ProcessStreamVideo_NewFrame works on its own
                // clone, so combinedBitmap is still intact for UpdateCalendarOnWPF.
                ProcessStreamVideo_NewFrame(combinedBitmap);
                UpdateCalendarOnWPF(combinedBitmap);
                combinedBitmap?.Dispose();
            }
        }

        /// <summary>
        /// Variant of the main render path that uses the per-width GDI+ calendar and the local
        /// CombineCalendarOnBackground at 0.9 opacity.
        /// </summary>
        private void UpdateCalendar_And_Background_org(int year, int month, int day, string filePath, int newWidth, int newHeight)
        {
            // 生成動態日曆圖像
            using (Bitmap calendarBitmap = CreateDynamicCalendarImage(year, month, day))
            {
                Bitmap combinedBitmap;
                byte[] imageByteArray = null;
                string extension = System.IO.Path.GetExtension(filePath).ToLower();
                if (extension == ".jpg" || extension == ".jpeg" || extension == ".png" || extension == ".bmp")
                {
                    imageByteArray = GarraDor.GACommonMedia.ResizeAndCropImage(filePath, newWidth, newHeight, false);
                }
                if (imageByteArray != null)
                {
                    using (MemoryStream ms = new MemoryStream(imageByteArray))
                    {
                        using (Bitmap backgroundBitmap = new Bitmap(ms))
                        {
                            combinedBitmap = CombineCalendarOnBackground(backgroundBitmap, calendarBitmap, 0.9f);
                        }
                    }
                }
                else
                {
                    combinedBitmap = (Bitmap)calendarBitmap.Clone();
                }

                ProcessStreamVideo_NewFrame(combinedBitmap);
                UpdateCalendarOnWPF(combinedBitmap);
            }
        }

        /// <summary>
        /// Creates a result with the background's size and pixel format, draws the background, then
        /// stretches the calendar over the whole frame at the given opacity. Both inputs are
        /// required, and the caller owns the result.
        /// </summary>
        private static Bitmap CombineCalendarOnBackground(Bitmap bg, Bitmap calendar, float opacity = 0.9f)
        {
            if (bg == null)
            {
                throw new ArgumentNullException(nameof(bg));
            }

            if (calendar == null)
            {
                throw new ArgumentNullException(nameof(calendar));
            }

            Bitmap result = new Bitmap(bg.Width, bg.Height, bg.PixelFormat);

            using (Graphics g = Graphics.FromImage(result))
            {
                g.CompositingQuality = CompositingQuality.HighQuality;
                g.SmoothingMode = SmoothingMode.HighQuality;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;

                // 先畫底圖
                g.DrawImage(bg, 0, 0, bg.Width, bg.Height);

                // 整張日曆輸出到整個圖片範圍
                Rectangle destRect = new Rectangle(0, 0, bg.Width, bg.Height);

                // The calendar is scaled to the background's full rectangle, so a calendar of
                // another size is stretched to fit.
                DrawImageWithAlpha(g, calendar, destRect, opacity);
            }

            return result;
        }

        /// <summary>
        /// Clamps opacity to 0–1 and draws straight through when it is at least 0.999, skipping the
        /// colour matrix.
        /// </summary>
        private static void DrawImageWithAlpha(Graphics g, Bitmap overlayBitmap, Rectangle destRect, float opacity)
        {
            if (g == null)
            {
                throw new ArgumentNullException(nameof(g));
            }

            if (overlayBitmap == null)
            {
                throw new ArgumentNullException(nameof(overlayBitmap));
            }

            if (opacity < 0f)
            {
                opacity = 0f;
            }

            if (opacity > 1f)
            {
                opacity = 1f;
            }

            // 若接近 1，直接原圖畫，避免不必要開銷
            if (opacity >= 0.999f)
            {
                g.DrawImage(overlayBitmap, destRect);
                return;
            }

            // Identity rows for red, green and blue, a fourth row that multiplies alpha by
            // opacity, and a translation row that adds nothing; at 0.9 an opaque pixel ends with
            // alpha about 229 and a transparent one stays transparent, so the background shows
            // only where the calendar has no content.
            ColorMatrix matrix = new ColorMatrix(new float[][]
            {
                new float[] {1,0,0,0,0},
                new float[] {0,1,0,0,0},
                new float[] {0,0,1,0,0},
                new float[] {0,0,0,opacity,0},
                new float[] {0,0,0,0,1}
            });

            using (ImageAttributes ia = new ImageAttributes())
            {
                // 用預設旗標遠比手動設定一堆查詢模式穩定
                ia.SetColorMatrix(matrix, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);

                g.DrawImage(
                    overlayBitmap,
                    destRect,
                    0, 0, overlayBitmap.Width, overlayBitmap.Height,
                    GraphicsUnit.Pixel,
                    ia);
            }
        }


        /// <summary>
        /// Variant that draws the calendar at full opacity onto a new bitmap the size of the
        /// background, with no alpha scaling.
        /// </summary>
        private void UpdateCalendar_And_Background0(int year, int month, int day, string filePath, int newWidth, int newHeight)
        {
            // 生成動態日曆圖像
            using (Bitmap calendarBitmap = CreateDynamicCalendarImage(year, month, day))
            {
                Bitmap combinedBitmap;
                byte[] imageByteArray = null;
                string extension = System.IO.Path.GetExtension(filePath).ToLower();
                if (extension == ".jpg" || extension == ".jpeg" || extension == ".png" || extension == ".bmp")
                {
                    imageByteArray = GarraDor.GACommonMedia.ResizeAndCropImage(filePath, newWidth, newHeight, false);
                }
                if (imageByteArray != null)
                {

                    using (MemoryStream ms = new MemoryStream(imageByteArray))
                    {
                        using (Bitmap backgroundBitmap = new Bitmap(ms))
                        {
                            // 合成兩張圖像
                            combinedBitmap = new Bitmap(backgroundBitmap.Width, backgroundBitmap.Height);
                            using (Graphics g = Graphics.FromImage(combinedBitmap))
                            {
                                g.CompositingQuality = CompositingQuality.HighQuality;
                                g.SmoothingMode = SmoothingMode.HighQuality;
                                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                                g.DrawImage(backgroundBitmap, 0, 0, backgroundBitmap.Width, backgroundBitmap.Height); // 繪製背景圖像
                                g.DrawImage(calendarBitmap, 0, 0, backgroundBitmap.Width, backgroundBitmap.Height);  // 繪製動態日曆圖像
                            }
                        }
                    }
                }
                else
                {
                    combinedBitmap = (Bitmap)calendarBitmap.Clone();
                }


                ProcessStreamVideo_NewFrame(combinedBitmap);
                UpdateCalendarOnWPF(combinedBitmap);
                combinedBitmap?.Dispose();
            }
        }

        /// <summary>
        /// Sends and previews the calendar alone, with no background.
        /// </summary>
        private void UpdateCalendar(int year, int month, int day)
        {
            // 生成動態日曆圖像
            Bitmap combinedBitmap = CreateDynamicCalendarImage(year, month, day);
            ProcessStreamVideo_NewFrame(combinedBitmap);
            UpdateCalendarOnWPF(combinedBitmap);
        }

        /// <summary>
        /// Creates the daily timer on first use, subscribes a render per tick, starts it and
        /// renders at once; the first tick comes one day after Start rather than at midnight.
        /// </summary>
        private void StartCalendarTimer()
        {
            // 初始化定時器
            if (calendarTimer == null)
            {
                calendarTimer = new DispatcherTimer();
            }
            calendarTimer.Interval = TimeSpan.FromDays(1); // 每天更新一次
            calendarTimer.Tick += (s, e) => { UpdateCalendar_And_Background(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, strCalendarBGImageFile, nLCDDisplayWidth, nLCDDisplayHeight); };
            calendarTimer.Start();

            // 初次更新
            UpdateCalendar_And_Background(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, strCalendarBGImageFile, nLCDDisplayWidth, nLCDDisplayHeight);
        }
        #endregion

        #region DateTime
        DispatcherTimer dateChangeTimer;
        DateTime currentDate;
        private DateTime setcurrentDate = DateTime.Today;

        /// <summary>
        /// Advances currentDate by one second per tick and renders the calendar for the resulting
        /// date.
        /// </summary>
        private void DateChangeTimer_Tick(object sender, EventArgs e)
        {
            currentDate = currentDate.AddSeconds(1);
            CreateDynamicCalendarImage(currentDate.Year, currentDate.Month, currentDate.Day);
        }
        #endregion

        #region Video / GIF / WebP
        #region Stream PlayBackground
        /// <summary>
        /// frameLock serialises VideoCallbackVideo_NewFrame so latestStreamBitmap is replaced and
        /// sent by one caller at a time.
        /// </summary>
        bool bStreamVideo = false;
        private readonly object frameLock = new object();
        /// <summary>
        /// 處理並設置新的畫面幀數據。
        /// </summary>
        private void ProcessStreamVideo_NewFrame(Bitmap bitmap)
        {
            // 使用Clone()方法複製bitmap
            using (Bitmap bitmapClone = (Bitmap)bitmap.Clone())
            {
                // 使用複製後的bitmapClone
                VideoCallbackVideo_NewFrame(bitmapClone);
            }
        }


        /// <summary>
        /// _desktopCanvas and _desktopG are reused by RenderFrameForLcdDesktop and rebuilt only
        /// when the size changes; latestStreamBitmap holds the last frame prepared for the device.
        /// </summary>
        private Graphics _desktopGraphics;
        private int _desktopCanvasW, _desktopCanvasH;
        Bitmap latestStreamBitmap;
        Bitmap _desktopCanvas;
        Graphics _desktopG;
        /// <summary>
        /// Disposes the bitmap it receives, which is why ProcessStreamVideo_NewFrame passes a clone
        /// and the caller's bitmap stays usable for the preview.
        /// </summary>
        private void VideoCallbackVideo_NewFrame(Bitmap bitmap)
        {
            try
            {
                lock (frameLock)
                {
                    // The previous frame is disposed before being replaced so only one panel-sized
                    // bitmap is kept.
                    latestStreamBitmap?.Dispose();
                    var src_bitmap = bitmap;
                    // 調整為 LCD 實際要顯示的原始尺寸
                    using (src_bitmap)
                    {
                        latestStreamBitmap = RenderFrameForLcd(src_bitmap, nLCDDisplayWidth, nLCDDisplayHeight, _videoScaleMode);
                        if ((_messenger != null) && _messenger.Status())
                        {
                            // Sends only when the messenger's queue is empty, so frames arriving
                            // while the device is busy are dropped rather than piling up.
                            if (_messenger.GetQueueCount() < 1)
                            {
                                byte[] imageByteArray = GarraDor.GACommonMedia.ConvertBitmapToJpgBuffer(latestStreamBitmap, nLCDJpegQuality);
                                try
                                {
                                    lCurrentQueueSN = _messenger.SendRealTimeDataBuf(imageByteArray);
                                }
                                catch (Exception ex)
                                {
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception in VideoCallbackVideo_NewFrame: " + ex.Message);
            }
        }

        /// <summary>
        /// Reuses the canvas while its size matches; otherwise the old Graphics is disposed before
        /// its bitmap and a new pair is made.
        /// </summary>
        private void EnsureDesktopCanvas(int targetW, int targetH)
        {
            if (_desktopCanvas == null || _desktopCanvas.Width != targetW || _desktopCanvas.Height != targetH)
            {
                _desktopG?.Dispose();
                _desktopCanvas?.Dispose();
                _desktopCanvas = new Bitmap(targetW, targetH);
                _desktopG = Graphics.FromImage(_desktopCanvas);
                // SourceCopy overwrites pixels instead of blending, and the other modes favour
                // speed over smoothness.
                _desktopG.CompositingMode = CompositingMode.SourceCopy;
                _desktopG.CompositingQuality = CompositingQuality.HighSpeed;
                _desktopG.SmoothingMode = SmoothingMode.None;
                _desktopG.InterpolationMode = InterpolationMode.Bilinear;
                _desktopG.PixelOffsetMode = PixelOffsetMode.HighSpeed;
            }
        }

        /// <summary>
        /// Same fit rules as RenderFrameForLcd, drawn onto the reused canvas; the returned clone
        /// belongs to the caller while the canvas stays for the next frame.
        /// </summary>
        private Bitmap RenderFrameForLcdDesktop(Bitmap originalBitmap, int targetW, int targetH, VideoScaleMode mode)
        {
            int srcWidth = originalBitmap.Width;
            int srcHeight = originalBitmap.Height;

            EnsureDesktopCanvas(targetW, targetH);
            // Cleared each frame because the canvas is reused; otherwise parts of the previous
            // frame would show in the black bars.
            _desktopG.Clear(System.Drawing.Color.Black);

            switch (mode)
            {
                case VideoScaleMode.FillCrop:
                    // The helper returns crop corners (x1, y1, x2, y2); width and height are their
                    // differences.
                    var (cropX, cropY, cropX2, cropY2) = GarraDor.GACommonMedia.GetCenteredMaxRatioArea(srcWidth, srcHeight, targetW, targetH);
                    var cw = cropX2 - cropX;
                    var ch = cropY2 - cropY;
                    var crop = new Rectangle(cropX, cropY, cw, ch);
                    var dstRect = new Rectangle(0, 0, targetW, targetH);
                    _desktopG.DrawImage(originalBitmap, dstRect, crop, GraphicsUnit.Pixel);
                    break;

                // Sources that already fit keep their size and are centred: 320×240 in 480×480 is
                // drawn at (80, 120).
                case VideoScaleMode.FitNoUpscale:
                    {
                        int newWidth, newHeight;
                        if (srcWidth <= targetW && srcHeight <= targetH)
                        {
                            newWidth = srcWidth;
                            newHeight = srcHeight;
                        }
                        else
                        {
                            float videoAspect = (float)srcWidth / srcHeight;
                            float targetAspect = (float)targetW / targetH;
                            if (videoAspect > targetAspect)
                            {
                                newWidth = targetW;
                                newHeight = (int)(targetW / videoAspect);
                            }
                            else
                            {
                                newHeight = targetH;
                                newWidth = (int)(targetH * videoAspect);
                            }
                        }
                        var x = (targetW - newWidth) / 2;
                        var y = (targetH - newHeight) / 2;
                        _desktopG.DrawImage(originalBitmap, x, y, newWidth, newHeight);
                        break;
                    }

                // 1920×1080 into 480×480: aspect 1.78 exceeds 1, so the frame is drawn 480×270 at
                // (0, 105).
                default:
                    // FIT: 等比縮放，置中後補黑
                    {
                        float videoAspect = (float)srcWidth / srcHeight;
                        float targetAspect = (float)targetW / targetH;
                        int newW, newH;
                        if (videoAspect > targetAspect)
                        {
                            newW = targetW;
                            newH = (int)(targetW / videoAspect);
                        }
                        else
                        {
                            newH = targetH;
                            newW = (int)(targetH * videoAspect);
                        }
                        int x = (targetW - newW) / 2;
                        int y = (targetH - newH) / 2;
                        _desktopG.DrawImage(originalBitmap, x, y, newW, newH);
                        break;
                    }
            }

            return (Bitmap)_desktopCanvas.Clone();
        }

        private Bitmap RenderFrameForLcd(Bitmap originalBitmap, int targetW, int targetH, VideoScaleMode mode)
        {
            // Returns a new targetW×targetH bitmap owned by the caller and leaves the source for
            // the caller to dispose; the mode picks crop-and-stretch, fit without upscaling or fit
            // with upscaling.
            int srcWidth = originalBitmap.Width;
            int srcHeight = originalBitmap.Height;

            switch (mode)
            {
                // The largest centred region with the target's aspect is cut out and stretched to
                // the whole target, so no black bars remain.
                case VideoScaleMode.FillCrop:
                    // 1. 裁切最大中央區域
                    var (cropX, cropY, cropX2, cropY2) = GarraDor.GACommonMedia.GetCenteredMaxRatioArea(srcWidth, srcHeight, targetW, targetH);
                    Rectangle cropRegion = new Rectangle(cropX, cropY, cropX2 - cropX, cropY2 - cropY);
                    // Clone with a rectangle copies just the crop region into its own bitmap,
                    // disposed once it has been drawn.
                    using (Bitmap cropped = originalBitmap.Clone(cropRegion, originalBitmap.PixelFormat))
                    {
                        // 2. 拉伸填滿（不補黑）
                        var resizedBitmap = new Bitmap(targetW, targetH);
                        using (Graphics g = Graphics.FromImage(resizedBitmap))
                        {
                            g.Clear(System.Drawing.Color.Black);
                            g.CompositingQuality = CompositingQuality.HighQuality;
                            g.SmoothingMode = SmoothingMode.HighQuality;
                            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                            g.DrawImage(cropped, 0, 0, targetW, targetH);
                        }
                        return resizedBitmap;
                    }

                // Sources that already fit keep their pixel size; larger ones shrink to the
                // limiting side as in the Fit branch, with black bars.
                case VideoScaleMode.FitNoUpscale:
                    // 等比縮放、不拉伸，兩側 or 上下會補黑
                    var fittedBitmap = new Bitmap(targetW, targetH);
                    using (Graphics g = Graphics.FromImage(fittedBitmap))
                    {
                        g.Clear(System.Drawing.Color.Black);
                        g.CompositingQuality = CompositingQuality.HighQuality;
                        g.SmoothingMode = SmoothingMode.HighQuality;
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        int newWidth, newHeight;
                        if (srcWidth <= targetW && srcHeight <= targetH)
                        {
                            newWidth = srcWidth;
                            newHeight = srcHeight;
                        }
                        else
                        {
                            float videoAspect = (float)srcWidth / srcHeight;
                            float targetAspect = (float)targetW / targetH;
                            if (videoAspect > targetAspect)
                            {
                                newWidth = targetW;
                                newHeight = (int)(targetW / videoAspect);
                            }
                            else
                            {
                                newHeight = targetH;
                                newWidth = (int)(targetH * videoAspect);
                            }
                        }
                        int x = (targetW - newWidth) / 2;
                        int y = (targetH - newHeight) / 2;
                        g.DrawImage(originalBitmap, x, y, newWidth, newHeight);
                    }
                    return fittedBitmap;

                // Scales up or down to the limiting side: 1920×1080 into 480×480 gives 480×270 at
                // y = (480 − 270)/2 = 105, and a 1080×1920 portrait gives 270×480 at x = 105.
                case VideoScaleMode.Fit:
                default:
                    // 等比縮放，不變形，兩側 or 上下補黑
                    var centeredBitmap = new Bitmap(targetW, targetH);
                    using (Graphics g = Graphics.FromImage(centeredBitmap))
                    {
                        g.Clear(System.Drawing.Color.Black);
                        g.CompositingQuality = CompositingQuality.HighQuality;
                        g.SmoothingMode = SmoothingMode.HighQuality;
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;

                        float videoAspect = (float)srcWidth / srcHeight;
                        float targetAspect = (float)targetW / targetH;
                        int newWidth, newHeight;
                        if (videoAspect > targetAspect)
                        {
                            newWidth = targetW;
                            newHeight = (int)(targetW / videoAspect);
                        }
                        else
                        {
                            newHeight = targetH;
                            newWidth = (int)(targetH * videoAspect);
                        }

                        int x = (targetW - newWidth) / 2;
                        int y = (targetH - newHeight) / 2;
                        g.DrawImage(originalBitmap, x, y, newWidth, newHeight);
                    }
                    return centeredBitmap;
            }
        }


        #endregion

        #region 通知收發
        public void Messenger_DataReceived(int returncode, long lQueueSN, string ReceivedMessage)
        {
            // Handling is posted to the dispatcher without waiting, so the messenger's thread
            // returns at once and controls are touched only on the UI thread.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                if ((returncode != 1000 | returncode != 2000))
                {
                    lProcessQueueSN = lQueueSN;
                }

                // 989 runs the play-complete bookkeeping for the stored serial number and reopens
                // the brightness/rotation panel, 991 reopens the panel only, 1000 shows the
                // message as a brightness percentage and 2000 as rotation degrees.
                switch (returncode)
                {
                    case 989:
                        {
                            ProcessLCDPlayCallback(lProcessQueueSN);
                            SetOpen_Brightness_Rotation(4);
                            break;
                        }
                    case 991:
                        {
                            SetOpen_Brightness_Rotation(4);
                            break;
                        }
                    case 1000:
                        {
                            TextBright.Text = ReceivedMessage + " %";
                            break;
                        }
                    case 2000:
                        {
                            TextRotation.Text = ReceivedMessage + " °";
                            break;
                        }
                }
            }));
        }

        public void AddMyLCDPlayData(long processSN, string fileName)
        {
            // Stamps the record with the current Unix time in milliseconds so
            // ProcessLCDPlayCallback can report the round trip.
            long currentTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            MyLCDPlayData data = new MyLCDPlayData
            {
                processSN = processSN,
                fileName = fileName,
                sendTime = currentTime
            };
            MyLCDPlayDataList.Add(data);
            Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: Added: ProcessSN={data.processSN}, FileName={data.fileName}, SendTime={data.sendTime}");
        }

        public void ProcessLCDPlayCallback(long cmdSN)
        {
            // Finds the record for the reported serial number; a processSN of 0 counts as not
            // found and nothing else happens.
            long currentTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            var item = MyLCDPlayDataList.FirstOrDefault(x => x.processSN == cmdSN);

            if (item.processSN != 0)  // 檢查是否找到有效結構
            {
                long diffTime = currentTime - item.sendTime;
                Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: Elapsed Time for ProcessSN={item.processSN}: {diffTime} milliseconds");

                // 執行其他操作
                PerformActions(item);
                // Removes the matched record and then every record sent before it: with records
                // sent at t=100, 200 and 300 and a match at 200, only 300 is left.
                MyLCDPlayDataList.Remove(item);

                // 刪除較早送出的資料
                var outdatedData = MyLCDPlayDataList.Where(x => x.sendTime < item.sendTime).ToList();
                // The older records are logged one by one before RemoveAll drops them; later
                // callbacks for them will find no match.
                foreach (var outdatedItem in outdatedData)
                {
                    Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: Removing outdated data: ProcessSN={outdatedItem.processSN}, FileName={outdatedItem.fileName}, SendTime={outdatedItem.sendTime}");
                }
                MyLCDPlayDataList.RemoveAll(x => x.sendTime < item.sendTime);
            }
        }

        private void BackgroundMediaViewer_MediaOpened(object sender, RoutedEventArgs e)
        {
        }
        #endregion

        private void PerformActions(MyLCDPlayData data)
        {
            // Logs the file, then resets the clock position with 255 on the first non-null window
            // in the order Boreas, Chione, Aura, Atlas, Chione5, Chione6; other window types are
            // not tried.
            string strFileName = data.fileName;

            Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: Processing {strFileName}");

            if (boreasLCDMain != null)
            {
                boreasLCDMain.ResetClockPosition(255);
            }
            else
            {
                if (chioneLCDMain != null)
                {
                    chioneLCDMain.ResetClockPosition(255);
                }
                else
                {
                    if (auraLCDMain != null)
                    {
                        auraLCDMain.ResetClockPosition(255);
                    }
                    else
                    {
                        if (atlasLCDMain != null)
                        {
                            atlasLCDMain.ResetClockPosition(255);
                        }
                        else
                        {
                            if (chioneLCD5Main != null)
                            {
                                chioneLCD5Main.ResetClockPosition(255);
                            }
                            else
                            {
                                if (chioneLCD6Main != null)
                                {
                                    chioneLCD6Main.ResetClockPosition(255);
                                }
                                else
                                {
                                    return;
                                }
                            }
                        }
                    }
                }
            }
        }

        private void SetForegroundBtnCustom(object sender, RoutedEventArgs e)
        {
            // Maps a palette button's Tag (1–14) to a fixed colour and keeps white for any other
            // Tag; a non-numeric Tag makes Convert.ToInt32 throw. Nothing is applied or saved
            // until Apply.
            var btn = sender as RadioButtonColorBlock;
            int i = Convert.ToInt32(btn.Tag);
            var color = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFFFFF"));
            switch (i)
            {
                case 1:
                    color = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF0000"));
                    break;
                case 2:
                    color = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFA500"));
                    break;
                case 3:
                    color = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFFF00"));
                    break;
                case 4:
                    color = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#80FF00"));
                    break;
                case 5:
                    color = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#00FF00"));
                    break;
                case 6:
                    color = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#00FE7F"));
                    break;
                case 7:
                    color = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#00FFFF"));
                    break;
                case 8:
                    color = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0080FF"));
                    break;
                case 9:
                    color = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0000FF"));
                    break;
                case 10:
                    color = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#460278"));
                    break;
                case 11:
                    color = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF00FF"));
                    break;
                case 12:
                    color = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF0080"));
                    break;
                case 13:
                    color = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFFFFF"));
                    break;
                case 14:
                    color = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#000000"));
                    break;
            }

            Slider_Color3_R.Value = color.Color.R;
            Slider_Color3_G.Value = color.Color.G;
            Slider_Color3_B.Value = color.Color.B;

            // These text boxes get the raw double text, unlike the handlers that print integer
            // values.
            TextBoxInfor_R.Text = Slider_Color3_R.Value.ToString();
            TextBoxInfor_G.Text = Slider_Color3_G.Value.ToString();
            TextBoxInfor_B.Text = Slider_Color3_B.Value.ToString();

            var hsvColor = ColorRGB.RGBToHSV(new ColorRGB.RGB(color.Color.R, color.Color.G, color.Color.B));
            Slider_Color2.Value = hsvColor.H;
            // Preview is set last, after slider assignments whose change handlers also write it,
            // so the swatch ends on the palette colour.
            ColorPickerShow.Background = color;
        }

        private void UpdateSliderTextBlocks()
        {
            // Copies the three slider values into their text boxes as raw double text.
            TextBoxInfor_R.Text = Slider_Color3_R.Value.ToString();
            TextBoxInfor_G.Text = Slider_Color3_G.Value.ToString();
            TextBoxInfor_B.Text = Slider_Color3_B.Value.ToString();
        }

        private void SetColorForComponent(Border border, SolidColorBrush color)
        {
            // Only a RadioButtonColorBlock child gets the colour; any other child leaves the
            // border unchanged.
            if (border.Child is RadioButtonColorBlock radioButton)
            {
                radioButton.Background = color;
            }
        }

        #region 讀取圖片
        private void Dialog_DoneClicked(object sender, EventArgs e)
        {

        }      

        private void Button_Click_Add(object sender, RoutedEventArgs e)
        {
            // 打開檔案對話框
            Microsoft.Win32.OpenFileDialog OpenFileDialog = new Microsoft.Win32.OpenFileDialog();
            OpenFileDialog.Filter = "Image files (*.png;*.jpeg;*.jpg;*.bmp)|*.png;*.jpeg;*.jpg;*.bmp";
            // The dialog starts in the last folder used, or in My Pictures when none is stored or
            // the stored value is empty.
            if (strImageVideoFolder == null)
            {
                strImageVideoFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            }
            else
            {
                if (string.IsNullOrEmpty(strImageVideoFolder))
                {
                    strImageVideoFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
                }
            }

            OpenFileDialog.InitialDirectory = strImageVideoFolder;
            if (OpenFileDialog.ShowDialog() == false)
            {
                return;
            }

            imagePath = OpenFileDialog.FileName;
            string extension = string.Empty;
            extension = System.IO.Path.GetExtension(imagePath).ToLower();

            if (extension.Equals(".jpg") || extension.Equals(".jpeg") || extension.Equals(".png") || extension.Equals(".bmp"))
            {
                if (imagePath != null)
                {
                    // The extension check above guarantees an extension here, so the picked file's
                    // folder is what gets remembered.
                    if (System.IO.Path.HasExtension(imagePath))
                    {
                        // 是文件路徑
                        strImageVideoFolder = System.IO.Path.GetDirectoryName(imagePath);
                    }
                    else
                    {
                        // 不是文件路徑
                        strImageVideoFolder = imagePath;
                    }
                    // The folder is saved before the size check, so even a refused file updates
                    // the remembered folder.
                    settingsManager.SetStringValue("ImageVideoFolder", strImageVideoFolder);
                    long fileSize = 0;
                    // An IOException, such as a locked or vanished file, aborts with a log line;
                    // other exception types are not caught here.
                    try
                    {
                        // 使用 FileStream 打開文件並獲取文件大小
                        using (FileStream fileStream = new FileStream(imagePath, FileMode.Open, FileAccess.Read))
                        {
                            fileSize = fileStream.Length;
                            Console.WriteLine($"{imagePath} fileSize:{fileSize}");
                        }

                        // 比較文件大小與最大允許大小
                        if (fileSize > MaxConvertFileSize)
                        {
                            // Sizes are in bytes: a 600 MB file (629,145,600 bytes) exceeds
                            // 524,288,000 and is refused.
                            MessageBox.Show(GallaRo.OEMManager.Current.APP_NAME + ": Failed to load video: Too large");
                            return;
                        }
                    }
                    catch (IOException ex)
                    {
                        Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: An IO exception has been thrown!");
                        Console.WriteLine(ex.ToString());
                        return;
                    }

                    // The dialog receives the device PID and the picked file; OutputFolderPath is
                    // left null.
                    ConvertDialog dlg = new ConvertDialog()
                    {
                        DevicePID = strUSB_pid,//usb device pid
                        InputFilePath = imagePath,
                        OutputFolderPath = null,
                    };
                    dlg.ApplyInitialSettings();
                    dlg.DoneClicked += Dialog_DoneClicked;

                    // 指定 window 為父視窗並置中
                    Window window = Window.GetWindow(this);
                    // Centres the dialog on its owner: an owner at Left 100 and 1200 wide with a
                    // 600-wide dialog gives Left 100 + 300 = 400.
                    if (window != null)
                    {
                        dlg.Owner = window;
                        dlg.WindowStartupLocation = WindowStartupLocation.Manual;
                        // 計算父視窗的中心點
                        dlg.Left = window.Left + (window.Width - dlg.Width) / 2;
                        dlg.Top = window.Top + (window.Height - dlg.Height) / 2;
                    }

                    // On OK imagePath becomes the converted output; on cancel the
                    // brightness/rotation panel is reopened and no tile is added.
                    if (dlg.ShowDialog() == true)
                    {
                        string strResultValue = dlg.OutputFileName;
                        imagePath = strResultValue;

                        //preview
                        extension = System.IO.Path.GetExtension(imagePath).ToLower();
                    }
                    else
                    {
                        //restore while cancel, etc.
                        SetOpen_Brightness_Rotation(4);
                        return;
                    }

                    // Copies the converted file into the image folder and adds its tile with a
                    // loaded thumbnail.
                    Add_Mp4Img(1);
                }
            }
        }

        private void SetCalendarBackground(string imagePath)
        {
            // Resizes and crops the picture to the panel size and shows it as the grid's
            // ImageBrush background; failures are reported in a message box.
            try
            {
                var imageByteArray = GarraDor.GACommonMedia.ResizeAndCropImage(imagePath, nLCDDisplayWidth, nLCDDisplayHeight, false);

                if (imageByteArray != null)
                {
                    var imageBrush = new ImageBrush(GarraDor.GACommonMedia.GetImageFromByteArray(imageByteArray));
                    MonthlyCalendar_Grid.Background = imageBrush;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"{GallaRo.OEMManager.Current.APP_NAME}: Error loading image: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private static string CalendarColorFormat(int R, int G, int B)
        {
            // Clamps each channel to 0–255 and formats "#RRGGBB" in upper-case hex: (255, 165, 0)
            // becomes "#FFA500", the form ReadRegistryColor reads back.
            R = Clamp(R, 0, 255);
            G = Clamp(G, 0, 255);
            B = Clamp(B, 0, 255);

            return $"#{R:X2}{G:X2}{B:X2}";
        }
        /// <summary>
        /// Returns min below the range, max above it and the value itself otherwise.
        /// </summary>
        private static int Clamp(int value, int min, int max)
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
        
        private void Button_Click_Apply(object sender, RoutedEventArgs e)
        {
            // Two independent parts: the preview colour is applied to the selected target, then a
            // newly picked thumbnail, if any, becomes the background. Each part re-renders, so a
            // change to both draws twice.
            string colorString = "#FFFFFF";

            // The preview must hold a SolidColorBrush or this cast throws; the same brush object
            // ends up in the swatch and in the matching brush field.
            var color = (SolidColorBrush)ColorPickerShow.Background;
            byte R = color.Color.R;
            byte G = color.Color.G;
            byte B = color.Color.B;
            colorString = CalendarColorFormat(R, G, B);

            if (setMonthColorBtn)
            {
                RadioBtn_M.Background = color;
            }
            else if (setYearColorBtn)
            {
                RadioBtn_Y.Background = color;
            }
            else if (setWeekColorBtn)
            {
                RadioBtn_W.Background = color;
            }
            else if (setDayColorBtn)
            {
                RadioBtn_D.Background = color;
            }
            else if (setTodayColorBtn)
            {
                RadioBtn_T.Background = color;
            }

            // Each target stores its hex string under its own registry value (MonthColor,
            // YearColor, WeekColor, DayColor, TodayColor).
            if (setMonthColorBtn)
            {
                ThisMonthBrush = color;
                UpdateSliderTextBlocks();
                UpdateCalendar_And_Background(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, strCalendarBGImageFile, nLCDDisplayWidth, nLCDDisplayHeight);
                if (settingsManager != null)
                {
                    settingsManager.SetStringValue("MonthColor", colorString);
                }
            }
            else if (setYearColorBtn)
            {
                ThisYearBrush = color;
                UpdateCalendar_And_Background(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, strCalendarBGImageFile, nLCDDisplayWidth, nLCDDisplayHeight);
                UpdateSliderTextBlocks();
                if (settingsManager != null)
                {
                    settingsManager.SetStringValue("YearColor", colorString);
                }
            }
            else if (setWeekColorBtn)
            {
                ThisWeekBrush = color;
                UpdateCalendar_And_Background(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, strCalendarBGImageFile, nLCDDisplayWidth, nLCDDisplayHeight);
                UpdateSliderTextBlocks();
                if (settingsManager != null)
                {
                    settingsManager.SetStringValue("WeekColor", colorString);
                }
            }
            else if (setDayColorBtn)
            {
                // The day colour covers previous, current and next-month digits, matching what
                // ReadRegistryColor does with DayColor.
                PreviousMonthBrush = color;
                ThisDayBrush = color;
                NextMonthBrush = color;
                UpdateCalendar_And_Background(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, strCalendarBGImageFile, nLCDDisplayWidth, nLCDDisplayHeight);
                UpdateSliderTextBlocks();
                if (settingsManager != null)
                {
                    settingsManager.SetStringValue("DayColor", colorString);
                }
            }
            else if (setTodayColorBtn)
            {
                TodayBrush = color;
                UpdateCalendar_And_Background(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, strCalendarBGImageFile, nLCDDisplayWidth, nLCDDisplayHeight);
                UpdateSliderTextBlocks();
                if (settingsManager != null)
                {
                    settingsManager.SetStringValue("TodayColor", colorString);
                }
            }

            // Same tile as the current one, or no tile picked yet: the background part is skipped.
            if (radioButtonOd == radioButtonNw)
            {
                return;
            }

            if (radioButtonNw == null)
            {
                return;
            }
            
            // The old tile is unlocked before the new one is locked, so only one tile shows the
            // lock.
            if (radioButtonOd != null)
            {
                SetTileLockState(radioButtonOd, 1);
            }
            SetTileLockState(radioButtonNw, 2);
            radioButtonOd = radioButtonNw;
            // The tile Tag is the full file path set by AddBackgroundTile; an empty Tag is not
            // saved but still becomes the current path, which UpdateCalendar_And_Background then
            // treats as no picture.
            if (radioButtonOd.Tag != null)
            {
                string s = radioButtonOd.Tag.ToString();
                Console.WriteLine("radioButtonOd " + s);
                if (!string.IsNullOrEmpty(s))
                {
                    settingsManager.SetStringValue("CalendarBGImageFile", s);
                }

                strCalendarBGImageFile = s;
                UpdateCalendar_And_Background(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, strCalendarBGImageFile, nLCDDisplayWidth, nLCDDisplayHeight);
            }
            else
            {
                Console.WriteLine("File Tag is null");
            }
        }

        private SolidColorBrush GetSelectedColorFromColorPicker()
        {
            // Copies the colour of the colour-block swatch into a new brush; red when the border
            // holds something else.
            if (ColorBlock_Border.Child is RadioButtonColorBlock colorBlock)
            {
                return new SolidColorBrush((colorBlock.Background as SolidColorBrush).Color);
            }
            return System.Windows.Media.Brushes.Red;
        }
        #endregion

        #region 八大喵

        private void SetMonthColor(object sender, RoutedEventArgs e)
        {
            // Opens the picker and makes month the only edit target: its component gets the
            // dark-gray highlight, the others black, and the month swatch's colour is loaded into
            // the sliders, text boxes, preview and hue slider. The swatch Background must be a
            // SolidColorBrush. The year, week, day and today handlers below repeat this for their
            // own component and swatch.
            Picker1.Visibility = Visibility.Visible;
            setMonthColorBtn = true;

            if (setMonthColorBtn)
            {
                setYearColorBtn = false;
                setWeekColorBtn = false;
                setDayColorBtn = false;
                setTodayColorBtn = false;
                Color color = Color.FromArgb(255, 42, 42, 42);
                Component1.Background = new SolidColorBrush(color);
                Color color_D = Color.FromArgb(255, 0, 0, 0);
                Component2.Background = new SolidColorBrush(color_D);
                Component3.Background = new SolidColorBrush(color_D);
                Component4.Background = new SolidColorBrush(color_D);
                Component5.Background = new SolidColorBrush(color_D);

                SolidColorBrush selectedColor = (SolidColorBrush)RadioBtn_M.Background;
                byte R = selectedColor.Color.R;
                byte G = selectedColor.Color.G;
                byte B = selectedColor.Color.B;

                Slider_Color3_R.Value = R;
                Slider_Color3_G.Value = G;
                Slider_Color3_B.Value = B;

                TextBoxInfor_R.Text = ((int)Slider_Color3_R.Value).ToString();
                TextBoxInfor_G.Text = ((int)Slider_Color3_G.Value).ToString();
                TextBoxInfor_B.Text = ((int)Slider_Color3_B.Value).ToString();

                ColorPickerShow.Background = selectedColor;

                // The hue slider is set from the swatch so both pickers start from the same
                // colour.
                var hsvColor = ColorRGB.RGBToHSV(new ColorRGB.RGB(R, G, B));
                Slider_Color2.Value = hsvColor.H;
            }
        }

        private void SetYearColor(object sender, System.Windows.RoutedEventArgs e)
        {
            // Year target: Component2 is highlighted and the colour comes from RadioBtn_Y.
            Picker1.Visibility = Visibility.Visible;
            setYearColorBtn = true;
            if (setYearColorBtn)
            {
                setMonthColorBtn = false;
                setWeekColorBtn = false;
                setDayColorBtn = false;
                setTodayColorBtn = false;
                Color color = Color.FromArgb(255, 42, 42, 42);
                Component2.Background = new SolidColorBrush(color);
                Color color_D = Color.FromArgb(255, 0, 0, 0);
                Component1.Background = new SolidColorBrush(color_D);
                Component3.Background = new SolidColorBrush(color_D);
                Component4.Background = new SolidColorBrush(color_D);
                Component5.Background = new SolidColorBrush(color_D);

                SolidColorBrush selectedColor = (SolidColorBrush)RadioBtn_Y.Background;
                byte R = selectedColor.Color.R;
                byte G = selectedColor.Color.G;
                byte B = selectedColor.Color.B;

                Slider_Color3_R.Value = R;
                Slider_Color3_G.Value = G;
                Slider_Color3_B.Value = B;

                TextBoxInfor_R.Text = ((int)Slider_Color3_R.Value).ToString();
                TextBoxInfor_G.Text = ((int)Slider_Color3_G.Value).ToString();
                TextBoxInfor_B.Text = ((int)Slider_Color3_B.Value).ToString();

                ColorPickerShow.Background = selectedColor;

                var hsvColor = ColorRGB.RGBToHSV(new ColorRGB.RGB(R, G, B));
                Slider_Color2.Value = hsvColor.H;
            }
        }

        private void SetWeekColor(object sender, System.Windows.RoutedEventArgs e)
        {
            // Week target: Component3 is highlighted and the colour comes from RadioBtn_W.
            Picker1.Visibility = Visibility.Visible;
            setWeekColorBtn = true;
            if (setWeekColorBtn)
            {
                setMonthColorBtn = false;
                setYearColorBtn = false;
                setDayColorBtn = false;
                setTodayColorBtn = false;
                Color color = Color.FromArgb(255, 42, 42, 42);
                Component3.Background = new SolidColorBrush(color);
                Color color_D = Color.FromArgb(255, 0, 0, 0);
                Component1.Background = new SolidColorBrush(color_D);
                Component2.Background = new SolidColorBrush(color_D);
                Component4.Background = new SolidColorBrush(color_D);
                Component5.Background = new SolidColorBrush(color_D);

                SolidColorBrush selectedColor = (SolidColorBrush)RadioBtn_W.Background;
                byte R = selectedColor.Color.R;
                byte G = selectedColor.Color.G;
                byte B = selectedColor.Color.B;

                Slider_Color3_R.Value = R;
                Slider_Color3_G.Value = G;
                Slider_Color3_B.Value = B;

                TextBoxInfor_R.Text = ((int)Slider_Color3_R.Value).ToString();
                TextBoxInfor_G.Text = ((int)Slider_Color3_G.Value).ToString();
                TextBoxInfor_B.Text = ((int)Slider_Color3_B.Value).ToString();

                ColorPickerShow.Background = selectedColor;

                var hsvColor = ColorRGB.RGBToHSV(new ColorRGB.RGB(R, G, B));
                Slider_Color2.Value = hsvColor.H;
            }
        }

        private void SetDayColor(object sender, System.Windows.RoutedEventArgs e)
        {
            // Day target: Component4 is highlighted and the colour comes from RadioBtn_D.
            Picker1.Visibility = Visibility.Visible;
            setDayColorBtn = true;
            if (setDayColorBtn)
            {
                setMonthColorBtn = false;
                setYearColorBtn = false;
                setWeekColorBtn = false;
                setTodayColorBtn = false;
                Color color = Color.FromArgb(255, 42, 42, 42);
                Component4.Background = new SolidColorBrush(color);
                Color color_D = Color.FromArgb(255, 0, 0, 0);
                Component1.Background = new SolidColorBrush(color_D);
                Component2.Background = new SolidColorBrush(color_D);
                Component3.Background = new SolidColorBrush(color_D);
                Component5.Background = new SolidColorBrush(color_D);

                SolidColorBrush selectedColor = (SolidColorBrush)RadioBtn_D.Background;
                byte R = selectedColor.Color.R;
                byte G = selectedColor.Color.G;
                byte B = selectedColor.Color.B;

                Slider_Color3_R.Value = R;
                Slider_Color3_G.Value = G;
                Slider_Color3_B.Value = B;

                TextBoxInfor_R.Text = ((int)Slider_Color3_R.Value).ToString();
                TextBoxInfor_G.Text = ((int)Slider_Color3_G.Value).ToString();
                TextBoxInfor_B.Text = ((int)Slider_Color3_B.Value).ToString();

                ColorPickerShow.Background = selectedColor;

                var hsvColor = ColorRGB.RGBToHSV(new ColorRGB.RGB(R, G, B));
                Slider_Color2.Value = hsvColor.H;
            }
        }

        private void SetTodayColor(object sender, System.Windows.RoutedEventArgs e)
        {
            // Today target: Component5 is highlighted and the colour comes from RadioBtn_T.
            Picker1.Visibility = Visibility.Visible;
            setTodayColorBtn = true;
            if (setTodayColorBtn)
            {
                setMonthColorBtn = false;
                setYearColorBtn = false;
                setWeekColorBtn = false;
                setDayColorBtn = false;
                Color color = Color.FromArgb(255, 42, 42, 42);
                Component5.Background = new SolidColorBrush(color);
                Color color_D = Color.FromArgb(255, 0, 0, 0);
                Component1.Background = new SolidColorBrush(color_D);
                Component2.Background = new SolidColorBrush(color_D);
                Component3.Background = new SolidColorBrush(color_D);
                Component4.Background = new SolidColorBrush(color_D);

                SolidColorBrush selectedColor = (SolidColorBrush)RadioBtn_T.Background;
                byte R = selectedColor.Color.R;
                byte G = selectedColor.Color.G;
                byte B = selectedColor.Color.B;

                Slider_Color3_R.Value = R;
                Slider_Color3_G.Value = G;
                Slider_Color3_B.Value = B;

                TextBoxInfor_R.Text = ((int)Slider_Color3_R.Value).ToString();
                TextBoxInfor_G.Text = ((int)Slider_Color3_G.Value).ToString();
                TextBoxInfor_B.Text = ((int)Slider_Color3_B.Value).ToString();

                ColorPickerShow.Background = selectedColor;

                var hsvColor = ColorRGB.RGBToHSV(new ColorRGB.RGB(R, G, B));
                Slider_Color2.Value = hsvColor.H;
            }
        }

        private void UpdateYearSliderTextBlocks()
        {
            // Same copy as UpdateSliderTextBlocks; the week and day versions below do the same.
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
        #endregion

        #region ImageList
        /// <summary>
        /// BkInt becomes 1 on any thumbnail click, and SetTileLockState removes the delete handler
        /// from a newly locked tile only once it is 1; radioButtonOd is the tile of the background
        /// in use, set by AddBackgroundTile on a path match and by Button_Click_Apply.
        /// </summary>
        int BkInt = 0;
        RadioButton radioButtonOd;
        /// <summary>
        /// Stays null until a thumbnail is clicked, so Button_Click_Apply then leaves the
        /// background and its lock alone.
        /// </summary>
        RadioButton radioButtonNw = null;
        private void RadioButton_Click_BkImg(object sender, RoutedEventArgs e)
        {
            // A single click only remembers the tile; Apply makes it the background.
            BkInt = 1;
            RadioButton r = (RadioButton)sender;
            radioButtonNw = r;
        }

        private void RadioButton_DoubleClick_BkImg(object sender, RoutedEventArgs e)
        {
            // A double click remembers the tile and applies at once; Button_Click_Apply does not
            // read its arguments, so null is passed.
            BkInt = 1;
            RadioButton r = (RadioButton)sender;
            radioButtonNw = r;
            Button_Click_Apply(null, null);
        }

        /// <summary>
        /// While imageFiles is non-empty FindPage_Img returns at once, and
        /// RadioButton_Click_DeleteImg resets it before rebuilding; tabItem starts as a detached
        /// TabItem, so the first real tab press always differs from it.
        /// </summary>
        string[] imageFiles = new string[0];
        TabItem tabItem = new TabItem();
        private void Add_Mp4Img(int i)
        {
            // Copies the picture at imagePath into the resolution image folder, overwriting a file
            // of the same name, then adds a tile for the copy. With i == 1 the thumbnail is read
            // fully into memory (OnLoad) so the file is not held open; other values add a tile
            // with no picture. A failed copy is logged and the tile is still added.
            Stopwatch stopwatch = Stopwatch.StartNew();

            string sourceFilePath = imagePath;
            string targetfilePath = imagePath;
            string targetDirectory = _ImagePath_now; // 指定目錄
            try
            {
                // 確保目錄存在
                if (!System.IO.Directory.Exists(targetDirectory))
                {
                    System.IO.Directory.CreateDirectory(targetDirectory);
                }

                // 提取檔名
                string fileName = System.IO.Path.GetFileName(sourceFilePath);

                // 組合完整路徑
                targetfilePath = System.IO.Path.Combine(targetDirectory, fileName);

                // 複製檔案
                System.IO.File.Copy(sourceFilePath, targetfilePath, true); // 第三個參數 true 表示覆蓋同名檔案

                Console.WriteLine("Image copied successfully.");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
            }

            Image image = new Image();
            if (i == 1)
            {
                BitmapImage bitmapImage = new BitmapImage();
                bitmapImage.BeginInit();
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImage.UriSource = new Uri(targetfilePath);
                bitmapImage.EndInit();

                // 設置 Image 的 Source 屬性為 BitmapImage
                image.Source = bitmapImage;
            }

            //Canvas UI
            AddBackgroundTile(UniformGrid_Img, image, 1, targetfilePath);

            stopwatch.Stop();
            Console.WriteLine($"Add_Mp4Img({i}) Execution time: {stopwatch.ElapsedMilliseconds} Milliseconds");
        }
        private void AddBackgroundTile(System.Windows.Controls.Primitives.UniformGrid u, Image image, int i, string Pn, bool b=false)
        {
            // Builds one tile: an outer RadioButton tagged with the file path whose content is an
            // 88×88 grid holding the image (at most 80×80) at child 0 and an overlay button at
            // child 1, the order SetTileLockState relies on. strCalendarBGImageFile must be
            // non-null for the path comparison.
            RadioButton r = new RadioButton();
            r.Style = (Style)FindResource("RadioButton-LCD-LISTImage");
            r.Tag = Pn;

            // t marks built-in pictures by "Default_" anywhere in the path; their overlay gets the
            // style without a delete button.
            bool t = Pn.IndexOf("Default_") != -1;
            if (i == 1)
            {
                r.Click += RadioButton_Click_BkImg;//選擇RadioButton
                r.MouseDoubleClick += RadioButton_DoubleClick_BkImg;//選擇RadioButton
            }

            RadioButton r1 = new RadioButton();
            r1.Style = (Style)FindResource("RadioButton-LCD-LISTImageDelete");
            r1.Tag = Pn;

            if (t)
            {
                r1.Style = (Style)FindResource("RadioButton-LCD-LISTImageDeleteNull");
            }

            // The tile of the background in use is found by a case-insensitive comparison of
            // trimmed paths, gets the lock style and becomes radioButtonOd.
            if (r1.Tag.ToString().Trim().Equals(strCalendarBGImageFile.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                r1.Style = (Style)FindResource("RadioButton-LCD-LISTImageLock");
                radioButtonOd = r;
            }

            // The locked tile gets no delete handler; every other selectable tile does.
            if (i == 1 && radioButtonOd != r)
            {
                r1.Click += RadioButton_Click_DeleteImg;//選擇RadioButton刪除
            }

            image.HorizontalAlignment = HorizontalAlignment.Center;
            image.VerticalAlignment = VerticalAlignment.Center;
            image.Stretch = System.Windows.Media.Stretch.Uniform;
            image.MaxWidth = 80;
            image.MaxHeight = 80;
            Grid grid = new Grid();
            grid.Width = 88;
            grid.Height = 88;
            grid.Children.Add(image);
            grid.Children.Add(r1);
            r.Content = grid;

            u.Children.Add(r);
        }
        public void RadioButton_Click_DeleteImg(object sender, RoutedEventArgs e)
        {
            // Deletes the picture named by the overlay's Tag and rebuilds the whole list;
            // imageFiles is cleared first so FindPage_Img's guard lets the rebuild run.
            RadioButton r = (RadioButton)sender;
            string sP = r.Tag.ToString();

            // Checked on the file name, so built-in "Default_" pictures are never deleted even
            // when the handler is attached.
            if (!System.IO.Path.GetFileName(sP).StartsWith("Default_"))
            {
                imageFiles = new string[0];
                UniformGrid_Img.Children.Clear(); // 清空所有子控件
                System.IO.File.Delete(sP);
                FindPage_Img();
            }
        }

        public void FindPage_Img()
        {
            // StartCreateImageThumbnailList is async void and returns at its first await, so the
            // time logged below covers only the start of the listing, not thumbnail loading.
            if (imageFiles.Length != 0)
            {
                return;
            }

            // 開始計時
            Stopwatch stopwatch = Stopwatch.StartNew();

            StartCreateImageThumbnailList(_ImagePath_now, _LcdUIImageCollection_now, _LcdUIImageCache_now);

            // 停止計時
            stopwatch.Stop();

            // 輸出執行時間
            Console.WriteLine($"Calendar:FindPage_Img() Execution time: {stopwatch.ElapsedMilliseconds} Milliseconds");
        }

        private void TabItem_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Presses on the tab already current are ignored; a tab whose Tag is 0 fills the
            // background list.
            if (tabItem == (TabItem)sender)
            {
                return;
            }
            tabItem = (TabItem)sender;
            if (Convert.ToInt32(((TabItem)sender).Tag) == 0)
            {
                FindPage_Img();
            }
        }
        #endregion

        #region Color

        private void Slider_Color3_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) //RGB
        {
            // With a target selected, mirrors the three sliders into the text boxes and the
            // preview; the byte casts drop fractions, so 127.9 becomes 127.
            if (setMonthColorBtn || setYearColorBtn || setWeekColorBtn || setDayColorBtn || setTodayColorBtn)
            {
                double R = Slider_Color3_R.Value;
                double G = Slider_Color3_G.Value;
                double B = Slider_Color3_B.Value;

                TextBoxInfor_R.Text = ((int)Slider_Color3_R.Value).ToString();
                TextBoxInfor_G.Text = ((int)Slider_Color3_G.Value).ToString();
                TextBoxInfor_B.Text = ((int)Slider_Color3_B.Value).ToString();

                SolidColorBrush selectedColor = new SolidColorBrush(Color.FromRgb((byte)R, (byte)G, (byte)B));
                ColorPickerShow.Background = selectedColor;
            }
        }        

        private void Slider_Color3_H_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) //_H
        {
            // Hue changes go through SetLcdColor with source 20, the only source value that
            // converts a hue.
            double H = ((Slider)sender).Value;
            SetLcdColor(20, 0, 0, H);
        }

        /// <summary>
        /// Last RGB produced from a hue change; SetLcdColor writes these back into the sliders on
        /// every call.
        /// </summary>
        byte InforColorR = 255, InforColorG = 255, InforColorB = 255;
        double InforColorH = 0;
        private void SetLcdColor(int from, int rgb, double v, double h)
        {
            // The RGB handler is detached while the three sliders are set, so it does not run
            // three times on half-updated values; text and preview are set directly and the
            // handler is then reattached.
            if (from == 20)
            {
                Slider_Color3_R.ValueChanged -= Slider_Color3_ValueChanged;
                Slider_Color3_G.ValueChanged -= Slider_Color3_ValueChanged;
                Slider_Color3_B.ValueChanged -= Slider_Color3_ValueChanged;

                // The hue is converted at full saturation and full value, so the hue slider always
                // yields a fully saturated colour.
                ColorRGB.RGB colorRGB = ColorRGB.HSVToRGB(new ColorRGB.HSV(h, 1, 1)); //HSV

                Slider_Color3_R.Value = InforColorR = colorRGB.R;
                Slider_Color3_G.Value = InforColorG = colorRGB.G;
                Slider_Color3_B.Value = InforColorB = colorRGB.B;

                TextBoxInfor_R.Text = InforColorR.ToString();
                TextBoxInfor_G.Text = InforColorG.ToString();
                TextBoxInfor_B.Text = InforColorB.ToString();

                ColorPickerShow.Background = new SolidColorBrush(Color.FromArgb(255, (byte)InforColorR, (byte)InforColorG, (byte)InforColorB));

                Slider_Color3_R.ValueChanged += Slider_Color3_ValueChanged;
                Slider_Color3_G.ValueChanged += Slider_Color3_ValueChanged;
                Slider_Color3_B.ValueChanged += Slider_Color3_ValueChanged;
            }
            // Runs for every source value, so a call with another source restores the last
            // hue-derived colour; the rgb and v parameters are not read.
            Slider_Color3_R.Value = InforColorR;
            Slider_Color3_G.Value = InforColorG;
            Slider_Color3_B.Value = InforColorB;
        }

        private void Border_MouseDownBrightness_Rotation(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The Border's Tag supplies the argument for the panel request.
            int i = Convert.ToInt32(((Border)sender).Tag);
            SetOpen_Brightness_Rotation(i);
        }

        private void SetOpen_Brightness_Rotation(int i)
        {
            // Picks the main window by _Style (4 Atlas, 3 Aura, 2 Boreas, 5 ChioneLCD5, 6
            // ChioneLCD6, 7 ChioneLCD4, 8 ChioneLCD2, any other ChioneLCD) and asks it to open its
            // brightness/rotation panel with i, fetching it from Application properties on first
            // use; nothing happens if it is not registered.
            switch (_Style)
            {
                case 4:
                    {
                        if (atlasLCDMain == null)
                        {
                            atlasLCDMain = (AtlasLCDMain)Application.Current.Properties[nameof(AtlasLCDMain)];
                        }
                        if (atlasLCDMain != null)
                        {
                            atlasLCDMain.Open_Brightness_Rotation_Waiting(i);
                        }
                        break;
                    }
                        
                case 3:
                    {
                        if (auraLCDMain == null)
                        {
                            auraLCDMain = (AuraLCDMain)Application.Current.Properties[nameof(AuraLCDMain)];
                        }
                        if (auraLCDMain != null)
                        {
                            auraLCDMain.Open_Brightness_Rotation_Waiting(i);
                        }
                        break;
                    }
                        
                case 2:
                    {
                        if (boreasLCDMain == null)
                        {
                            boreasLCDMain = (BoreasLCDMain)Application.Current.Properties[nameof(BoreasLCDMain)];
                        }
                        if (boreasLCDMain != null)
                        {
                            boreasLCDMain.Open_Brightness_Rotation_Waiting(i);
                        }
                        break;
                    }
                        
                case 5:
                    {
                        if (chioneLCD5Main == null)
                        {
                            chioneLCD5Main = (ChioneLCD5Main)Application.Current.Properties[nameof(ChioneLCD5Main)];
                        }
                        if (chioneLCD5Main != null)
                        {
                            chioneLCD5Main.Open_Brightness_Rotation_Waiting(i);
                        }
                        break;
                    }
                        
                case 6:
                    {
                        if (chioneLCD6Main == null)
                        {
                            chioneLCD6Main = (ChioneLCD6Main)Application.Current.Properties[nameof(ChioneLCD6Main)];
                        }
                        if (chioneLCD6Main != null)
                        {
                            chioneLCD6Main.Open_Brightness_Rotation_Waiting(i);
                        }
                        break;
                    }
                        
                case 7:
                    {
                        if (chioneLCD4Main == null)
                        {
                            chioneLCD4Main = (ChioneLCD4Main)Application.Current.Properties[nameof(ChioneLCD4Main)];
                        }
                        if (chioneLCD4Main != null)
                        {
                            chioneLCD4Main.Open_Brightness_Rotation_Waiting(i);
                        }
                        break;
                    }
                        

                case 8:
                    {
                        if (chioneLCD2Main == null)
                        {
                            chioneLCD2Main = (ChioneLCD2Main)Application.Current.Properties[nameof(ChioneLCD2Main)];
                        }
                        if (chioneLCD2Main != null)
                        {
                            chioneLCD2Main.Open_Brightness_Rotation_Waiting(i);
                        }
                        break;
                    }
                        
                default:
                    {
                        if (chioneLCDMain == null)
                        {
                            chioneLCDMain = (ChioneLCDMain)Application.Current.Properties[nameof(ChioneLCDMain)];
                        }
                        if (chioneLCDMain != null)
                        {
                            chioneLCDMain.Open_Brightness_Rotation_Waiting(i);
                        }
                        break;
                    }
                        
            }
        }

        private async void StartCreateImageThumbnailList(string folderPath, ObservableCollection<ImageData> imageCollection, Dictionary<string, ImageData> imageCache)
        {
            // Two passes: every file first gets a tile with its cached or placeholder thumbnail,
            // then unloaded thumbnails are decoded and swapped in. Cache entries outlive the call,
            // so relisting reuses thumbnails already loaded.
            var supportedExtensions = new[] { "*.png", "*.jpg", "*.jpeg", "*.bmp" };
            // Listing runs on a worker thread over the top folder only; Distinct drops a path
            // matched by more than one pattern, and a missing folder makes this throw before any
            // UI change.
            var files = await Task.Run(() => supportedExtensions.SelectMany(ext => Directory.EnumerateFiles(folderPath, ext, SearchOption.TopDirectoryOnly)).Distinct().ToList());

            await Dispatcher.InvokeAsync(() =>
            {
                imageCollection.Clear();
                UniformGrid_Img.Children.Clear();
            });

            Console.WriteLine($"ZUS CAST: Calendar: StartCreateImageThumbnailList: Found {files.Count} files in {folderPath}");
            // One placeholder image is created and shared by every tile still loading.
            var placeholderImageSource = new BitmapImage(new Uri("pack://application:,,,/Img/Common/IMG_placeholder.png"));

            var processedFiles = new HashSet<string>();

            // 初始化 UI
            foreach (var file in files)
            {
                // processedFiles guarantees one tile per path within this pass.
                if (processedFiles.Add(file))
                {
                    // New files get a cache entry marked unloaded with the placeholder, to be
                    // filled by the second pass.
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

                    // Tile lookup and creation must run on the UI thread; awaiting each call keeps
                    // tiles in file order.
                    await Dispatcher.InvokeAsync(() =>
                    {
                        // A tile with the same path already in the grid is refreshed instead of
                        // being added twice.
                        var existingRadioButton = UniformGrid_Img.Children.OfType<RadioButton>().FirstOrDefault(rb => rb.Tag as string == file);
                        if (existingRadioButton == null)
                        {
                            var image = new Image { Source = imageData.IsDataLoaded ? imageData.Thumbnail : placeholderImageSource, Stretch = Stretch.Uniform };
                            AddBackgroundTile(UniformGrid_Img, image, 1, file);
                        }
                        else if (imageData.IsDataLoaded)
                        {
                            if (existingRadioButton.Content is Grid grid && grid.Children.Count > 0)
                            {
                                var img = grid.Children.OfType<Image>().FirstOrDefault();
                                if (img != null)
                                {
                                    img.Source = imageData.Thumbnail;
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

            // At most five thumbnails decode at once; Release sits in finally so a failing file
            // cannot hold a slot.
            var semaphore = new System.Threading.SemaphoreSlim(5);
            await Task.WhenAll(files.Select(async file =>
            {
                await semaphore.WaitAsync();
                try
                {
                    if (imageCache.TryGetValue(file, out var imageData) && !imageData.IsDataLoaded)
                    {
                        // LoadImageFile catches its own errors: a failing file gets the fail
                        // placeholder and stays unloaded, so the next listing tries it again.
                        await Task.Run(() => LoadImageFile(file, imageData));
                        await Dispatcher.InvokeAsync(() =>
                        {
                            var existingRadioButton = UniformGrid_Img.Children.OfType<RadioButton>().FirstOrDefault(rb => rb.Tag as string == file);
                            if (existingRadioButton != null)
                            {
                                if (existingRadioButton.Content is Grid grid && grid.Children.Count > 0)
                                {
                                    var img = grid.Children.OfType<Image>().FirstOrDefault();
                                    if (img != null)
                                    {
                                        img.Source = imageData.Thumbnail;
                                    }
                                }
                                // The tooltip shows the thumbnail size, because Dimensions holds
                                // the scaled size rather than the original.
                                existingRadioButton.ToolTip = $"Filename: {Path.GetFileName(file)}\nDimensions: {imageData.Dimensions.Width}x{imageData.Dimensions.Height}";
                            }
                        });
                    }
                }
                finally
                {
                    semaphore.Release();
                }
            }));
            Console.WriteLine("ZUS CAST: Calendar: StartCreateImageThumbnailList: All files processed.");
        }

        private void LoadImageFile(string filePath, ImageData imageCacheItem, int maxDimension = 80)
        {
            // Reads the original size, scales it to fit a maxDimension box and decodes a frozen
            // BitmapImage at that size: 1920×1080 with the default 80 gives scale min(80/1920,
            // 80/1080) ≈ 0.0417 and an 80×45 thumbnail. Dimensions and the thumbnail are set
            // before IsDataLoaded becomes true.
            try
            {
                int width, height;
                // The GDI+ image is opened only to read its size and is disposed before the
                // thumbnail decode.
                using (var originalImage = System.Drawing.Image.FromFile(filePath))
                {
                    width = originalImage.Width;
                    height = originalImage.Height;
                }

                double scale = Math.Min((double)maxDimension / width, (double)maxDimension / height);
                int thumbnailWidth = (int)(width * scale);
                int thumbnailHeight = (int)(height * scale);

                var thumbnailImage = new BitmapImage();
                thumbnailImage.BeginInit();
                thumbnailImage.UriSource = new Uri(filePath);
                thumbnailImage.CacheOption = BitmapCacheOption.OnLoad;
                // IgnoreColorProfile skips embedded colour profiles, and DecodePixelWidth/Height
                // make the decoder produce the small size directly.
                thumbnailImage.CreateOptions = BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile;
                thumbnailImage.DecodePixelWidth = thumbnailWidth;
                thumbnailImage.DecodePixelHeight = thumbnailHeight;
                thumbnailImage.EndInit();
                // Freezing lets an image built on a worker thread be used by UI-thread controls.
                thumbnailImage.Freeze();

                imageCacheItem.Thumbnail = thumbnailImage;
                imageCacheItem.Dimensions = (thumbnailWidth, thumbnailHeight);
                imageCacheItem.IsDataLoaded = true;

                Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: LoadImageFile({filePath}) : Success to get image data ({thumbnailWidth}x{thumbnailHeight})");

                // The tile update is posted without waiting, so the worker can move on to the next
                // file.
                Dispatcher.InvokeAsync(() =>
                {
                    var existingRadioButton = UniformGrid_Img.Children.OfType<RadioButton>().FirstOrDefault(rb => rb.Tag as string == filePath);
                    if (existingRadioButton != null)
                    {
                        var img = (existingRadioButton.Content as Grid)?.Children.OfType<Image>().FirstOrDefault();
                        if (img != null)
                        {
                            img.Source = imageCacheItem.Thumbnail;
                            img.Stretch = Stretch.Uniform;
                        }
                        existingRadioButton.ToolTip = $"Filename: {Path.GetFileName(filePath)}\n" + $"Dimensions: {imageCacheItem.Dimensions.Width}x{imageCacheItem.Dimensions.Height}";
                    }
                });
            }
            catch (Exception ex)
            {
                Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: LoadImageFile({filePath}) : Failed to load image: {ex.Message}");
                // Invoke blocks the worker until the UI thread has stored the fail placeholder;
                // IsDataLoaded stays false.
                Dispatcher.Invoke(() =>
                {
                    var fallbackImage = new BitmapImage();
                    fallbackImage.BeginInit();
                    fallbackImage.UriSource = new Uri("pack://application:,,,/Img/Common/FAIL_placeholder.png");
                    fallbackImage.CacheOption = BitmapCacheOption.OnLoad;
                    fallbackImage.EndInit();
                    fallbackImage.Freeze();
                    imageCacheItem.Thumbnail = fallbackImage;
                });
            }
        }

        public void BkListIsChecked(string s)
        {
            // Unlocks the current tile and locks every tile whose Tag equals s; radioButtonOd is
            // left unchanged, and every child of UniformGrid_Img must be a RadioButton for the
            // cast below.
            if (radioButtonOd != null)
            {
                SetTileLockState(radioButtonOd, 1);
            }

            foreach (var child in UniformGrid_Img.Children)
            {
                RadioButton rs = (RadioButton)child;
                Console.WriteLine($"UniformGrid_Img {rs.Tag}");
                if (rs.Tag.Equals(s))
                {
                    SetTileLockState(rs, 2);
                }
            }
        }

        private void SetTileLockState(RadioButton R, int i)
        {
            // The overlay must be child 1 of the tile's grid, as AddBackgroundTile builds it; any
            // other layout leaves the tile untouched.
            if (R.Content is Grid grid && grid.Children.Count >= 2)
            {
                if (grid.Children[1] is RadioButton rs)
                {
                    if (i == 1)
                    {
                        R.IsChecked = false;
                        // Unlocking unchecks the tile and restores the delete or no-delete style
                        // by the same "Default_" rule AddBackgroundTile uses.
                        rs.Style = (Style)FindResource(rs.Tag.ToString().IndexOf("Default_") != -1 ? "RadioButton-LCD-LISTImageDeleteNull" : "RadioButton-LCD-LISTImageDelete");
                        rs.Click -= RadioButton_Click_DeleteImg;
                        // Removing before adding leaves exactly one delete subscription however
                        // often a tile is unlocked.
                        rs.Click += RadioButton_Click_DeleteImg;
                    }
                    else if (i == 2)
                    {
                        rs.Style = (Style)FindResource("RadioButton-LCD-LISTImageLock");
                        // Locking always shows the lock style, and the delete handler is removed
                        // only after a thumbnail click has set BkInt to 1.
                        if (BkInt == 1)
                        {
                            rs.Click -= RadioButton_Click_DeleteImg;
                        }
                    }
                }
            }
        }
        #endregion
        #endregion
    }
}
