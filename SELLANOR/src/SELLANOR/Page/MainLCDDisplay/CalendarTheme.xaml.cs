/*
 * Draws a monthly calendar for an attached LCD device, sends it to the device as an OSD image and
 * shows the same bitmap in a WPF preview grid. The constructor binds to a per-device main window
 * object chosen by PID and sets the resource folders and LCD size. StartTheme then loads the saved
 * colors, background path and OSD buffer from a settings key, selects the month color target,
 * starts a one-minute date check and draws; StopTheme stops that check. Background images come
 * from a thumbnail gallery built from the resolution-specific image folder. Picking a tile and
 * pressing Apply saves the file's path and sends the file as background data, and messenger
 * callbacks are matched against the list of sent files. Color edits flow from five target buttons
 * into RGB and hue sliders, and Apply writes the color to the matching brush, redraws and saves it
 * as a hex string.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using SELLANOR.Themes;
using DalsaVio;
using static SELLANOR.Class.ColorRGB;

namespace SELLANOR.Page.MainLCDDisplay
{
    public partial class CalendarTheme : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Selects which main window SetOpen_Brightness_Rotation talks to: 2, 3, 4, 5, 6 and 9 have
        /// their own cases, and any other value, including 1, 7 and 8, falls to the chioneLCDMain
        /// branch.
        /// </summary>
        private int _Style;
        private int _Mode;
        //UI相關
        private Main winmain = null;
        /// <summary>
        /// Each main-window reference starts null and is filled lazily from
        /// Application.Current.Properties under its class name the first time a binding or
        /// brightness call needs it; once set it is reused, and PerformActions uses the first
        /// non-null one in its own fixed order.
        /// </summary>
        private ChioneLCDMain chioneLCDMain = null;
        private ChioneLCD2Main chioneLCD2Main = null;
        private ChioneLCD4Main chioneLCD4Main = null;
        private ChioneLCD5Main chioneLCD5Main = null;
        private ChioneLCD6Main chioneLCD6Main = null;
        private BoreasLCDMain boreasLCDMain = null;
        private AuraLCDMain auraLCDMain = null;
        private AIAuraLCDMain AIauraLCDMain = null;
        private AtlasLCDMain atlasLCDMain = null;
        private AuraLite2LCDMain auraLite2LCDMain = null;
        private AuraKKLCDMain auraKKLCDMain = null;
        /// <summary>
        /// Device link; the constructor sets it and StartTheme replaces it only when handed a
        /// non-null messenger, so a null argument keeps the previous link.
        /// </summary>
        private DalsaVio.SerialMessenger _messenger;

        // LCD播放數據列表
        private List<MyLCDPlayData> MyLCDPlayDataList = new List<MyLCDPlayData>();
        // 0: progressive scan, 1: interlaced frame
        private int nCropMethod = 1;
        /// <summary>
        /// JPEG quality handed to ConvertBitmapToJpgBuffer for every streamed frame; the device
        /// images built elsewhere in this class are PNG and do not use it.
        /// </summary>
        private int nLCDJpegQuality = 50;
        /// <summary>
        /// The 480 default is replaced by SetLCDSize in the constructor; image resizing, the
        /// calendar renderer options, the gallery preview and frame scaling all read these two
        /// fields, so they must be set before any of those run.
        /// </summary>
        public int nLCDDisplayWidth = 480;
        public int nLCDDisplayHeight = 480;

        /// <summary>
        /// Passed to RenderFrameForLcd for every streamed frame; it holds the enum's default value
        /// until something assigns it.
        /// </summary>
        private VideoScaleMode _videoScaleMode;
        /// <summary>
        /// Settings store created in LoadSettings under a key built from the app name and PID; it
        /// is null until then, which is why most saves check it first.
        /// </summary>
        private GallaRo.GACommonRegSettingsManager? settingsManager;
        /// <summary>
        /// Serial returned by the most recent SendBGDataBuf, SendOSDDataBuf or SendRealTimeDataBuf
        /// call; PlayBGFile pairs it with the file name in MyLCDPlayDataList.
        /// </summary>
        private long lCurrentQueueSN = 0;
        /// <summary>
        /// Serial reported by the latest messenger callback; on return code 989 it selects which
        /// sent file ProcessLCDPlayCallback completes.
        /// </summary>
        private long lProcessQueueSN = 0;

        /// <summary>
        /// PID from the constructor; it picks the resolution folders, the per-device settings key
        /// and the DevicePID handed to the convert dialog.
        /// </summary>
        private string strUSB_pid = "";
        /// <summary>
        /// Resolution-specific folders under the app resource folder; both binding methods rebuild
        /// them, and the image folder is where the gallery scans and where Add_Mp4Img copies picked
        /// files.
        /// </summary>
        private string _VideoPath_now = "";
        private string _ImagePath_now = "";
        /// <summary>
        /// After binding, these fields hold the bound main window's own collection and cache
        /// objects by reference, so any change through them is seen by that window as well.
        /// </summary>
        public Dictionary<string, VideoData> _LcdUIVideoCache_now = new Dictionary<string, VideoData>();
        public ObservableCollection<VideoData> _LcdUIVideoCollection_now = new ObservableCollection<VideoData>();
        /// <summary>
        /// Class name of the bound main window; LoadSettings only tests it against null, and
        /// because it starts as "" and is only ever given string literals here, that test always
        /// passes.
        /// </summary>
        private string strMainName = "";

        #region 自訂圖片背景
        /// <summary>
        /// Thumbnail cache keyed by full file path; entries outlive gallery rescans, so a thumbnail
        /// already decoded is reused instead of being loaded again.
        /// </summary>
        public Dictionary<string, ImageData> _LcdUIImageCache_now = new Dictionary<string, ImageData>();
        /// <summary>
        /// Rebuilt on every gallery scan: cleared first, then each file's ImageData is added once.
        /// </summary>
        public ObservableCollection<ImageData> _LcdUIImageCollection_now = new ObservableCollection<ImageData>();
        #endregion
        //8kpro: Nereus | Calendar
        private int canvasWidth;
        /// <summary>
        /// Layout values set by SetLCDSize from the LCD width and read by
        /// CreateDynamicCalendarImage1 and CreateDynamicCalendarImage_org; they stay zero if the
        /// width matched no branch there.
        /// </summary>
        private int canvasHeight;
        private int cellWidth;
        private int cellHeight;
        /// <summary>
        /// Three-letter labels are chosen for the 480-and-wider layouts and the two-letter set
        /// below for widths under 480.
        /// </summary>
        private string[] daysOfWeek480 = { "SUN", "MON", "TUE", "WED", "THU", "FRI", "SAT" };
        private string[] daysOfWeek272 = { "Su", "Mo", "Tu", "We", "Th", "Fr", "Sa" };
        /// <summary>
        /// Points at one of the two label arrays; it stays null when SetLCDSize met a width with no
        /// branch, such as 800.
        /// </summary>
        private string[] daysOfWeek;
        string[] filesOSD;
        /// <summary>
        /// Date seen at the last check; HasOneDayPassed advances it so each new day is reported
        /// once.
        /// </summary>
        private DateTime lastCheckedDate;
        /// <summary>
        /// One-minute date-check timer created by DayCheckerWithTimer and released by StopClock.
        /// </summary>
        DispatcherTimer timerCheck;
        #region 設定檔相關
        /// <summary>
        /// Last folder used by the image picker, kept in the settings key as ImageVideoFolder; null
        /// or "" falls back to the user's Pictures folder.
        /// </summary>
        string strImageVideoFolder = null;
        /// <summary>
        /// Saved background path; AddBackgroundTile compares tile paths to it to mark the locked
        /// tile, and LoadSettings clears it to "" when a ready device rejects the file.
        /// </summary>
        string strCalendarBGImageFile = null;
        /// <summary>
        /// Raw OSD image bytes kept in the settings key as CalendarOSDImageBuffer; LoadSettings
        /// sends them to the device again when present.
        /// </summary>
        private byte[] calendarOSDimageBuffer;
        #endregion

        #region 繪圖
        //筆刷
        System.Drawing.SolidBrush BrushHourHand;
        #endregion
        private bool bEnableChatGPT;
        /// <summary>
        /// Real and processing sizes plus frame rate come from GetLCDUIResourceByPid in the
        /// constructor; only the real size is fed to SetLCDSize.
        /// </summary>
        private double nRealLCDWidth;
        private double nRealLCDHeight;
        private double nProcessWidth;
        private double nProcessHeight;
        private double nFPS;

        /// <summary>
        /// 25 * 1024 * 1024 = 26,214,400 bytes; PlayBGFile refuses to send an mp4 larger than this.
        /// </summary>
        private static readonly long MaxPlayVideoFileSize = 25 * 1024 * 1024;
        /// <summary>
        /// 500 * 1024 * 1024 = 524,288,000 bytes; the image picker rejects larger source files
        /// before the convert dialog opens.
        /// </summary>
        private static readonly long MaxConvertFileSize = 500 * 1024 * 1024;

        /// <summary>
        /// Binds this page to the main window that matches the PID and adopts that window's video
        /// collection and cache. The resource paths are always rebuilt, but an unknown PID leaves
        /// strMainName, the collections and every main-window field unchanged.
        /// </summary>
        public void GetResourceAndHandle_By_PID(string pid)
        {
            // The resolution string is the folder name under the resource folder, so two PIDs
            // sharing a resolution share the same video and image folders.
            string szResolution = GallaRo.DeviceResolutionMap.GetResolutionByPid(pid);
            _VideoPath_now = System.IO.Path.Combine(GallaRo.AppLocalPaths.ResourceFolder, szResolution, "video");
            _ImagePath_now = System.IO.Path.Combine(GallaRo.AppLocalPaths.ResourceFolder, szResolution, "image");

            // Each case follows one pattern: set the class name, fetch the window from application
            // properties only if not cached, and copy its collection references only when the
            // fetch found one.
            switch (pid)
            {
                case "B53D":
                    {
                        strMainName = "ChioneLCDMain";
                        if (chioneLCDMain == null)
                        {
                            // Application properties return null for a missing key, so the null
                            // check below then skips binding; a value of another type would make
                            // this cast throw.
                            chioneLCDMain = (ChioneLCDMain)Application.Current.Properties["ChioneLCDMain"];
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
                    }
                case "B547":
                    {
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
                    }
                case "B548":
                    {
                        // Only some device cases clear this flag; the Chione, Boreas, Aura and AI
                        // Aura cases leave whatever value it already holds.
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
                    }
                case "B54C":
                    {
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
                    }
                case "B54B":
                    {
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
                    }
                case "B54F":
                    {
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
                    }
                case "B54E":
                    {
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
                    }
                case "B550":
                    {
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
                    }
                case "B551":
                    {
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
        }

        /// <summary>
        /// Same binding as GetResourceAndHandle_By_PID but keyed on style; style 8 further splits on
        /// mode (1 or 2).
        /// </summary>
        public void GetResourceAndHandle_By_StyleAndID(int style, int mode, string pid)
        {
            // Same resolution folders as the PID method; only the chosen main window differs, and
            // it is picked from style and mode instead of the PID.
            string szResolution = GallaRo.DeviceResolutionMap.GetResolutionByPid(pid);
            _VideoPath_now = System.IO.Path.Combine(GallaRo.AppLocalPaths.ResourceFolder, szResolution, "video");
            _ImagePath_now = System.IO.Path.Combine(GallaRo.AppLocalPaths.ResourceFolder, szResolution, "image");

            // Unknown style numbers fall through the switch with nothing bound, leaving the
            // previous strMainName and collections in place.
            switch (style)
            {
                case 1:
                    {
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
                    }
                case 2:
                    {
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
                    }
                case 3:
                    {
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
                    }
                case 9:
                    {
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
                case 4:
                    {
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
                    }
                case 5:
                    {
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
                    }
                case 6:
                    {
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
                    }
                case 7:
                    {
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
                    }
                // Style 8 covers two windows; a mode other than 1 or 2 binds neither, though the
                // flag below is still cleared.
                case 8:
                    {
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
                    }
            }
        }

        /// <summary>
        /// GDI GetDeviceCaps index values for logical pixels per inch, horizontal (88) and vertical
        /// (90); the same LOGPIXELSY value is also reused as the y position of the weekday header
        /// row in CreateDynamicCalendarImage_org.
        /// </summary>
        const int LOGPIXELSX = 88;
        const int LOGPIXELSY = 90;

        #region PInvoke for GetDeviceCaps
        /// <summary>
        /// Native call used by the two screen-scaling helpers to read logical DPI from the desktop
        /// device context.
        /// </summary>
        [DllImport("gdi32.dll")]
        static extern int GetDeviceCaps(IntPtr hdc, int nIndex);
        
        #endregion

        /// <summary>
        /// Guard for FindPage_Img: while empty, every gallery request triggers a fresh folder scan;
        /// RadioButton_Click_DeleteImg resets it to empty before rescanning.
        /// </summary>
        string[] imageFiles = new string[0];
        /// <summary>
        /// One-day timer used only by StartCalendarTimer.
        /// </summary>
        DispatcherTimer calendarTimer;
        DateTime currentDate;
        DispatcherTimer dateChangeTimer;
        /// <summary>
        /// Gate for streaming: VideoCallbackVideo_NewFrame still renders each frame into
        /// latestStreamBitmap but sends it only while this is true.
        /// </summary>
        private bool bStreamVideo = false;
        private string imagePath = string.Empty;
        /// <summary>
        /// Last rendered stream frame; each new frame disposes the previous one under frameLock
        /// before replacing it.
        /// </summary>
        private Bitmap? latestStreamBitmap;
        private readonly object frameLock = new object();
        /// <summary>
        /// Captured when the control is constructed, so it keeps the construction date even after
        /// midnight passes.
        /// </summary>
        DateTime setcurrentDate = DateTime.Today;
        
        /// <summary>
        /// Color brushes for the calendar parts; null until ReadRegistryColor or Apply sets them,
        /// and the drawing converters then fall back to red, white or gray.
        /// </summary>
        private System.Windows.Media.SolidColorBrush TodayBrush = null;
        private System.Windows.Media.SolidColorBrush PreviousMonthBrush;
        private System.Windows.Media.SolidColorBrush NextMonthBrush;
        private System.Windows.Media.SolidColorBrush ThisYearBrush;
        private System.Windows.Media.SolidColorBrush ThisMonthBrush;
        private System.Windows.Media.SolidColorBrush ThisWeekBrush;
        private System.Windows.Media.SolidColorBrush ThisDayBrush;

        //桌面
        private Bitmap? _desktopCanvas;
        /// <summary>
        /// Separate field from _desktopG below; EnsureDesktopCanvas and RenderFrameForLcdDesktop
        /// work only with _desktopG.
        /// </summary>
        private Graphics? _desktopGraphics;
        private int _desktopCanvasW, _desktopCanvasH;
        /// <summary>
        /// Graphics bound to _desktopCanvas; it is disposed and recreated together with the canvas
        /// whenever the target size changes.
        /// </summary>
        Graphics? _desktopG;

        /// <summary>
        /// Which color target the picker edits; DefaultState and each Set*Color handler set one
        /// flag and clear the other four, and Apply and the RGB slider handler act only on the set
        /// flag.
        /// </summary>
        bool setMonthColorBtn = false;
        bool setYearColorBtn = false;
        bool setWeekColorBtn = false;
        bool setDayColorBtn = false;
        bool setTodayColorBtn = false;

        /// <summary>
        /// Static red brush shared by all instances.
        /// </summary>
        private static readonly SolidColorBrush Red = new SolidColorBrush(Colors.Red);
        /// <summary>
        /// Monitor scale from Get_MonitorScale, for example 1.25 at 125 percent; 1 when no
        /// presentation source exists.
        /// </summary>
        private double scale = 1;
        /// <summary>
        /// radioButtonOd is the tile whose overlay shows the lock (the applied background);
        /// radioButtonNw is the tile last clicked and waits for Apply.
        /// </summary>
        RadioButton radioButtonOd;
        RadioButton radioButtonNw = null;
        /// <summary>
        /// Set to 1 by any tile click; SetTileLockState then also unhooks the delete handler when
        /// locking.
        /// </summary>
        int BkInt = 0;
        /// <summary>
        /// Starts as a fresh TabItem so the first real tab click never matches it and always runs
        /// its case.
        /// </summary>
        TabItem tabItem = new TabItem();

        /// <summary>
        /// Needs the XAML to be loaded first, since SetLCDSize sizes MonthlyCalendar_Grid.
        /// </summary>
        public CalendarTheme(DalsaVio.SerialMessenger messenger, int Style, int mode = 0, string szPID = "")
        {
            // Creates MonthlyCalendar_Grid and the other named XAML elements that SetLCDSize and
            // the handlers touch.
            InitializeComponent();

            _messenger = messenger;
            _Style = Style;
            _Mode = mode;
            strUSB_pid = szPID;

            // Binding is by PID only; Style and mode are stored but not used for binding here.
            GetResourceAndHandle_By_PID(strUSB_pid);
            //LCD Class Shape : try get `PID resource` --> `Stype resource` --> `OEM folder resource`
            var (rw, rh, pw, ph, fps) = GallaRo.DeviceResolutionMap.GetLCDUIResourceByPid(strUSB_pid);
            // Only the real width and height drive the layout; the processing size and frame rate
            // are just stored.
            nRealLCDWidth = rw;
            nRealLCDHeight = rh;
            nProcessWidth = pw;
            nProcessHeight = ph;
            nFPS = fps;

            // Must run before StartTheme, which draws and resizes using nLCDDisplayWidth and
            // nLCDDisplayHeight.
            SetLCDSize(nRealLCDWidth, nRealLCDHeight);
        }


        /// <summary>
        /// Load the global values `nLCDDisplayWidth` & `nLCDDisplayHeight` becomes correct LCD resolution 
        /// </summary>
        /// <param name="width"></param>
        /// <param name="height"></param>
        private void SetLCDSize(double width, double height)
        {
            // Stores the size, sizes the preview grid to match, and picks canvas, cell size and
            // weekday labels per width; 1480, 960 and 2240 then shrink the preview to a fixed
            // 480-wide box.
            nLCDDisplayWidth = (int)width;
            nLCDDisplayHeight = (int)height;
            MonthlyCalendar_Grid.Width = nLCDDisplayWidth;
            MonthlyCalendar_Grid.Height = nLCDDisplayHeight;

            // Small panels reserve 150 px for the header and split the rest into 7 rows; for
            // example 320 by 320 gives cellWidth 320 / 8 = 40 and cellHeight (320 - 150) / 7 = 24.
            if (width < 480)
            {
                canvasWidth = nLCDDisplayWidth;
                canvasHeight = nLCDDisplayHeight;
                cellWidth = canvasWidth / 8;
                cellHeight = (canvasHeight - 150) / 7;
                daysOfWeek = daysOfWeek272;
                Console.WriteLine("@@@ Debug :: SetLCDSize canvasWidth : {0}, canvasHeight : {1}, cellWidth : {2}, cellHeight : {3}", canvasWidth, canvasHeight, cellWidth, cellHeight);
            }
            else if (width == 480)
            {
                canvasWidth = nLCDDisplayWidth;
                canvasHeight = nLCDDisplayHeight;
                cellWidth = canvasWidth / 8;
                // For 480 by 480: cellWidth 480 / 8 = 60 and cellHeight (480 - 100) / 8 = 47 after
                // integer division.
                cellHeight = (canvasHeight - 100) / 8;
                daysOfWeek = daysOfWeek480;
            }
            else if (width == 1480)
            {
                // The preview box of 480 by 234 keeps the 1480 by 720 aspect, since 720 * 480 /
                // 1480 is about 233.5; UpdateCalendarOnWPF uses the same size for a 1480 by 720
                // bitmap.
                MonthlyCalendar_Grid.Width = 480;
                MonthlyCalendar_Grid.Height = 234;
                canvasWidth = nLCDDisplayWidth;
                canvasHeight = nLCDDisplayHeight;
                cellWidth = canvasWidth / 8;
                cellHeight = (canvasHeight - 100) / 8;
                daysOfWeek = daysOfWeek480;
            }
            else if (width == 960)
            {
                MonthlyCalendar_Grid.Width = 480;
                MonthlyCalendar_Grid.Height = 240;
                // Only two thirds of the width is used for the calendar canvas; for 960 that is
                // 640, giving cellWidth 80.
                canvasWidth = nLCDDisplayWidth * 2 / 3;
                canvasHeight = nLCDDisplayHeight;
                cellWidth = canvasWidth / 8;
                cellHeight = (canvasHeight - 100) / 8;
                daysOfWeek = daysOfWeek480;
            }
            else if (width == 2240)
            {
                // Same two-thirds rule as 960: 2240 * 2 / 3 = 1493 after integer division, so
                // cellWidth is 186.
                MonthlyCalendar_Grid.Width = 480;
                MonthlyCalendar_Grid.Height = 216;
                canvasWidth = nLCDDisplayWidth * 2 / 3;
                canvasHeight = nLCDDisplayHeight;
                cellWidth = canvasWidth / 8;
                cellHeight = (canvasHeight - 100) / 8;
                daysOfWeek = daysOfWeek480;
            }
        }

        /// <summary>
        /// Call order matters: settings before DefaultState, because ReadRegistryColor loads the
        /// month color into the sliders that DefaultState then copies into the text boxes. Calling
        /// this twice without StopTheme starts a second date-check timer, since DayCheckerWithTimer
        /// always creates a new one.
        /// </summary>
        public void StartTheme(DalsaVio.SerialMessenger? messenger)
        {
            if (messenger != null)
            {
                _messenger = messenger;
            }

            // The scaling factor is only logged; drawing takes its DPI from the main window
            // instead.
            float screen = GetScreenScalingFactor0();
            Console.WriteLine(string.Format("Screen Scaling Factor: {0}", screen));

            // Get_MonitorScale also writes the scale field itself, so this assignment stores the
            // same value twice.
            this.scale = Get_MonitorScale();

            // Builds the settings store, sends the saved background and OSD buffer, then loads the
            // colors, redrawing the calendar along the way.
            LoadSettings();

            // Selects the month color target and shades its row as the active one.
            DefaultState();
            DateTime today = DateTime.Today;
            // Begins the one-minute check that redraws when the date changes.
            DayCheckerWithTimer();

            // Draws once with every brush now loaded, including the today brush, which
            // ReadRegistryColor sets after its last redraw.
            UpdateCalendar(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day);
        }

        /// <summary>
        /// Stops and drops the date-check timer; later ticks cannot reach OnTimedEvent once the
        /// timer is stopped. Safe to call when no timer exists.
        /// </summary>
        private void StopClock()
        {
            if (timerCheck != null)
            {
                timerCheck.Stop();
                timerCheck = null;
            }
        }

        /// <summary>
        /// Only the date-check timer is stopped; the calendar timer and any stream gate are left as
        /// they are.
        /// </summary>
        public void StopTheme()
        {
            StopClock();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {

        }

        // 檢查天數，啟用計時器每分鐘檢查一次
        public void DayCheckerWithTimer()
        {
            // Seeds the last-seen date with today so the first tick after start does not count as
            // a new day.
            lastCheckedDate = DateTime.Now.Date;
            // Created on the calling thread's dispatcher, so ticks run on the UI thread and may
            // touch the preview grid directly.
            timerCheck = new DispatcherTimer();
            timerCheck.Interval = TimeSpan.FromMinutes(1); // 每1分鐘檢查一次
            timerCheck.Tick += OnTimedEvent;
            timerCheck.Start();
        }

        // 計時器事件 檢查天數
        private void OnTimedEvent(object sender, EventArgs e)
        {
            // A midnight change is noticed up to one minute late, at the next tick.
            if (HasOneDayPassed())
            {
                Console.WriteLine("一天已過去");
                DateTime today = DateTime.Today;
                
                UpdateCalendar(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day);
            }
        }

        // 檢查是否已經過去一天
        public bool HasOneDayPassed()
        {
            // Compares calendar dates only. Moving from one day to the next returns true once and
            // records the new date; if the clock is set backward, the result stays false until the
            // date again passes the recorded one.
            DateTime currentDate = DateTime.Now.Date;
            if (currentDate > lastCheckedDate)
            {
                lastCheckedDate = currentDate;
                return true;
            }
            return false;
        }
        private void startOSD()
        {
        }

        /// <summary>
        /// Creates the per-device settings store, restores the background (sending it to the device
        /// when one is ready), repaints the preview with it, resends any saved OSD image and
        /// finally loads the part colors.
        /// </summary>
        public void LoadSettings()
        {
            //registry data
            if (strMainName != null)
            {
                if (settingsManager == null)
                {
                    // Key path is Software\<app name>\<PID>_LCD_Display\CalendarTheme, so each
                    // device PID keeps its own settings.
                    settingsManager = new GallaRo.GACommonRegSettingsManager("Software\\" + GallaRo.OEMManager.Current.APP_NAME + "\\" + strUSB_pid + "_LCD_Display\\CalendarTheme");
                }
            }

            #region Load calendar data
            if (settingsManager != null)
            {
                //Load path from registry
                strCalendarBGImageFile = settingsManager.GetStringValue("CalendarBGImageFile");
                // A missing or null saved path fails File.Exists, so a fresh install or a deleted
                // file falls back to the bundled default wallpaper in the image folder, and that
                // fallback is saved at once.
                if (!System.IO.File.Exists(strCalendarBGImageFile))
                {
                    strCalendarBGImageFile = System.IO.Path.Combine(_ImagePath_now, "Default_wallpaper09.jpg");
                    settingsManager.SetStringValue("CalendarBGImageFile", strCalendarBGImageFile);
                }

                // Raw PNG bytes of the last saved OSD image; null when never stored, in which case
                // nothing is resent below.
                calendarOSDimageBuffer = settingsManager.GetBinaryValue("CalendarOSDImageBuffer");
            }

            if (strCalendarBGImageFile != null)
            {
                // The saved path is cleared to "" only when the device is ready and the send
                // fails; with no device the path is kept and only the preview is loaded.
                // settingsManager must not be null here.
                if (_messenger != null && _messenger.Status() && !PlayBGFile(strCalendarBGImageFile, nLCDDisplayWidth, nLCDDisplayHeight))
                {
                    strCalendarBGImageFile = "";
                    settingsManager.SetStringValue("CalendarBGImageFile", strCalendarBGImageFile);
                }
                else
                {
                    Console.WriteLine(strCalendarBGImageFile);
                }

                // An empty path means a ready device rejected the file above, so the preview keeps
                // its current background instead of loading a file that failed.
                if (strCalendarBGImageFile != "")
                {
                    // Preview uses crop-to-fill at the LCD size whatever nCropMethod says, so the
                    // preview can differ from a device image sent with the other crop method.
                    var resizedImageBuffer = GarraDor.GACommonMedia.ResizeAndCropImage(strCalendarBGImageFile, nLCDDisplayWidth, nLCDDisplayHeight);

                    if (resizedImageBuffer != null)
                    {
                        var newPictureBrush = new ImageBrush(GarraDor.GACommonMedia.GetImageFromByteArray(resizedImageBuffer));
                        MonthlyCalendar_Grid.Background = newPictureBrush;
                    }
                }
            }

            // Resent without saving again, since SendImageToLCD is called with needUpdate left
            // false.
            if (calendarOSDimageBuffer != null)
            {
                SendImageToLCD(calendarOSDimageBuffer);
            }
            #endregion

            // Runs last: it reads CalendarBGImageFile again and overwrites the path chosen above
            // with what is stored, which after the steps above is the same value.
            ReadRegistryColor();
        }


        /// <summary>
        /// Re-entry point after system resume; it restarts the theme on the UI thread with the
        /// given messenger.
        /// </summary>
        public void ReturnFromAPM_RESUMEAUTOMATIC(DalsaVio.SerialMessenger messenger)
        {
            // Called from a non-UI thread, the method re-invokes itself synchronously on the
            // dispatcher and returns, so the restart below always runs on the UI thread.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => ReturnFromAPM_RESUMEAUTOMATIC(messenger));
                return;
            }

            // Stop first so the restart does not leave the old date-check timer running beside the
            // new one.
            StopTheme();
            StartTheme(messenger);
        }

        /// <summary>
        /// Sends an image or mp4 to the device as background data and records the send for
        /// acknowledgement matching. Returns true only when bytes were queued; a missing file, a
        /// device whose Status() is false, an unsupported extension, a failed resize, an oversized
        /// mp4 or any exception all return false.
        /// </summary>
        bool PlayBGFile(string filePath, int newWidth, int newHeight)
        {
            if (!System.IO.File.Exists(filePath))
            {
                return false;
            }

            if (_messenger != null && _messenger.Status())
            {
                try
                {
                    // Lowercased, so ".JPG" and ".jpg" take the same branch; extensions outside
                    // the image set and ".mp4" fall through to the final false.
                    string fileExtension = System.IO.Path.GetExtension(filePath).ToLower();

                    if (fileExtension == ".jpg" || fileExtension == ".jpeg" || fileExtension == ".png" || fileExtension == ".bmp")
                    {
                        byte[]? resizedImageBuffer = null;

                        // Mode 0 resizes the whole image into the frame with black fill; any other
                        // value crops to fill the frame.
                        if (nCropMethod == 0)
                        {
                            resizedImageBuffer = GarraDor.GACommonMedia.ResizeImage(filePath, newWidth, newHeight, false, System.Drawing.Color.Black);
                        }
                        else
                        {
                            resizedImageBuffer = GarraDor.GACommonMedia.ResizeAndCropImage(filePath, newWidth, newHeight);
                        }


                        if (resizedImageBuffer != null)
                        {
                            // Logs the payload size in KiB, rounded up; for example 30,000 bytes
                            // prints 30.
                            Console.WriteLine(Math.Ceiling(resizedImageBuffer.Length / 1024.0));

                            //等待Dialog
                            SetOpen_Brightness_Rotation(3);

                            // The returned serial is what a later 989 callback reports, so storing
                            // it with the file name lets ProcessLCDPlayCallback match the
                            // acknowledgement.
                            lCurrentQueueSN = _messenger.SendBGDataBuf(resizedImageBuffer);

                            // Recorded after the send, so a callback that arrived before this line
                            // would find no entry.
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
                            var fileInfo = new FileInfo(filePath);
                            // Size is checked before reading so an oversized mp4 is never loaded
                            // into memory; a 30 MiB file is above the 26,214,400-byte limit and
                            // returns false.
                            if (fileInfo.Length > MaxPlayVideoFileSize)
                            {
                                Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: Skip large video (>20MB): {filePath} ({fileInfo.Length / 1024 / 1024} MB)");
                                return false;
                            }

                            // 25MB的檔案大小限制
                            using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                            {
                                var fileSize = fileStream.Length;
                                // Whole file buffered in one array; the length is below the size
                                // limit at this point.
                                var fileBuffer = new byte[fileSize];
                                fileStream.Read(fileBuffer, 0, fileBuffer.Length);

                                Console.WriteLine(Math.Ceiling(fileSize / 1024.0));

                                // The second argument marks this buffer as video rather than a
                                // still image.
                                lCurrentQueueSN = _messenger.SendBGDataBuf(fileBuffer, true);

                                AddMyLCDPlayData(lCurrentQueueSN, filePath);

                                return true;
                            }
                        }
                        catch (IOException ex)
                        {
                            Console.WriteLine("An IO exception has been thrown!");
                            Console.WriteLine(ex.ToString());
                            return false;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any other failure, such as a resize or send error, is swallowed and reported
                    // only as false.
                    return false;
                }
            }

            // Reached when the device link is missing or Status() is false, or when the extension
            // matched neither branch.
            return false;
        }

        /// <summary>
        /// Writes a rendered bitmap to disk as PNG, replacing any existing file; errors are only
        /// logged, so callers get no signal of failure.
        /// </summary>
        private void SaveRenderTargetBitmapAsPNG(System.Windows.Media.Imaging.RenderTargetBitmap renderTargetBitmap, string filePath)
        {
            try
            {
                PngBitmapEncoder encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(renderTargetBitmap));

                using (FileStream fileStream = new FileStream(filePath, FileMode.Create))
                {
                    encoder.Save(fileStream);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error saving PNG file: " + ex.Message);
            }
        }
        /// <summary>
        /// Puts the color editor in its start state: month is the active target, its row is shaded
        /// dark gray (42, 42, 42) and the other four rows black, and the RGB boxes show the slider
        /// values as integers.
        /// </summary>
        private void DefaultState()
        {
            setMonthColorBtn = true;// determines which is enabled by default
            if (setMonthColorBtn)
            {
                setYearColorBtn = false;
                setWeekColorBtn = false;
                setDayColorBtn = false;
                setTodayColorBtn = false;
                // Opaque dark gray marks the active row; opaque black is used for every inactive
                // row.
                System.Windows.Media.Color colorEnabled = System.Windows.Media.Color.FromArgb(255, 42, 42, 42);
                Component1.Background = new System.Windows.Media.SolidColorBrush(colorEnabled);

                System.Windows.Media.Color colorDisabled = System.Windows.Media.Color.FromArgb(255, 0, 0, 0);
                Component2.Background = new System.Windows.Media.SolidColorBrush(colorDisabled);
                Component3.Background = new System.Windows.Media.SolidColorBrush(colorDisabled);
                Component4.Background = new System.Windows.Media.SolidColorBrush(colorDisabled);
                Component5.Background = new System.Windows.Media.SolidColorBrush(colorDisabled);

                
                TextBoxInfor_R.Text = ((int)Slider_Color3_R.Value).ToString();
                TextBoxInfor_G.Text = ((int)Slider_Color3_G.Value).ToString();
                TextBoxInfor_B.Text = ((int)Slider_Color3_B.Value).ToString();
            }
        }
        /// <summary>
        /// Loads the saved folder, background path and five part colors into the brushes and the
        /// matching target buttons, redrawing the calendar after each of the first four, and puts
        /// the month color into the sliders. Returns false only when the settings store is missing
        /// or all five stored values are "".
        /// </summary>
        private bool ReadRegistryColor()
        {
            if (settingsManager != null)
            {
                // Re-reads the background path as well, replacing the value LoadSettings just
                // settled on.
                strImageVideoFolder = settingsManager.GetStringValue("ImageVideoFolder");
                strCalendarBGImageFile = settingsManager.GetStringValue("CalendarBGImageFile");
                // A value missing from the store becomes white, so only a stored empty string
                // skips a part; a stored string that is not a valid color makes ColorConverter
                // throw.
                string monthColor = settingsManager.GetStringValue("MonthColor") ?? "#FFFFFF";
                string yearColor = settingsManager.GetStringValue("YearColor") ?? "#FFFFFF";
                string weekColor = settingsManager.GetStringValue("WeekColor") ?? "#FFFFFF";
                string dayColor = settingsManager.GetStringValue("DayColor") ?? "#FFFFFF";
                string todayColor = settingsManager.GetStringValue("TodayColor") ?? "#FFFFFF";

                // 應用顏色
                if (!string.IsNullOrEmpty(monthColor))
                {
                    // 檢查並替換 RadioBtn_M.Background
                    var goodColor = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(monthColor));
                    RadioBtn_M.Background = goodColor;
                    ThisMonthBrush = goodColor;
                    // Each block below redraws and resends the calendar, so a full load sends it
                    // to the device four times.
                    UpdateCalendar(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day);

                    var color = goodColor.Color;
                    Slider_Color3_R.Value = color.R;
                    Slider_Color3_G.Value = color.G;
                    Slider_Color3_B.Value = color.B;


                    TextBoxInfor_R.Text = ((int)Slider_Color3_R.Value).ToString();
                    TextBoxInfor_G.Text = ((int)Slider_Color3_G.Value).ToString();
                    TextBoxInfor_B.Text = ((int)Slider_Color3_B.Value).ToString();
                }

                if (!string.IsNullOrEmpty(yearColor))
                {
                    var goodColor = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(yearColor));
                    RadioBtn_Y.Background = goodColor;
                    ThisYearBrush = goodColor; UpdateCalendar(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day);
                }

                if (!string.IsNullOrEmpty(weekColor))
                {
                    var goodColor = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(weekColor));
                    RadioBtn_W.Background = goodColor;
                    ThisWeekBrush = goodColor;
                    UpdateCalendar(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day);
                }

                if (!string.IsNullOrEmpty(dayColor))
                {
                    var goodColor = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(dayColor));
                    RadioBtn_D.Background = goodColor;
                    // One day color drives three brushes: leading days of the previous month, days
                    // of this month and trailing days of the next month.
                    PreviousMonthBrush = goodColor;
                    ThisDayBrush = goodColor;
                    NextMonthBrush = goodColor;
                    UpdateCalendar(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day);
                }

                if (!string.IsNullOrEmpty(todayColor))
                {
                    // The today brush is set after the last redraw in this method, so it shows on
                    // the device only at the next UpdateCalendar, such as the one StartTheme
                    // makes.
                    var color = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(todayColor);
                    TodayBrush = new System.Windows.Media.SolidColorBrush(color);
                    RadioBtn_T.Background = new System.Windows.Media.SolidColorBrush(color);
                }

                // 確認是否成功更新（至少有一項顏色被應用）
                if (!string.IsNullOrEmpty(monthColor)
                    || !string.IsNullOrEmpty(yearColor)
                    || !string.IsNullOrEmpty(weekColor)
                    || !string.IsNullOrEmpty(dayColor)
                    || !string.IsNullOrEmpty(todayColor))
                {
                    // With a settings store present this is reached unless all five values are "",
                    // since a missing value already became white.
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        private void ApplyColorSettings(string monthColor, string yearColor, string weekColor, string dayColor, string todayColor)
        {
            ApplyColorToUIElement(dayColor, RadioBtn_D.Background);
            ApplyColorToUIElement(todayColor, RadioBtn_T.Background);
        }

        // 汎用方法：檢查顏色字串是否有效，並應用到 UIElement
        private void ApplyColorToUIElement(string colorString, params object[] uiElements)
        {
            // Parses the color string once and gives the same brush to each argument that is a
            // Control (as Background) or a TextBlock (as Foreground); other objects are ignored,
            // and an empty string changes nothing.
            if (!string.IsNullOrEmpty(colorString))
            {
                var brush = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(colorString));

                foreach (var uiElement in uiElements)
                {
                    if (uiElement is Control control) // 確保是 WPF 控制項
                    {
                        control.Background = brush;
                    }
                    else if (uiElement is System.Windows.Controls.TextBlock textBlock)
                    {
                        textBlock.Foreground = brush;
                    }
                }
            }
        }
        /// <summary>
        /// Renders a grid at its current laid-out size to PNG bytes at 96 dpi; a grid not yet laid
        /// out has zero ActualWidth and ActualHeight.
        /// </summary>
        private byte[] ConvertGridToImageByteArray(System.Windows.Controls.Grid grid)
        {
            // Pbgra32 keeps the alpha channel, so transparent areas of the grid stay transparent
            // in the PNG.
            RenderTargetBitmap renderTargetBitmap = new RenderTargetBitmap(
                (int)grid.ActualWidth, (int)grid.ActualHeight, 96d, 96d, PixelFormats.Pbgra32);
            renderTargetBitmap.Render(grid);

            // 將 RenderTargetBitmap 轉換成 PNG 格式
            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(renderTargetBitmap));

            using (MemoryStream outStream = new MemoryStream())
            {
                encoder.Save(outStream);
                return outStream.ToArray();
            }
        }
        /// <summary>
        /// Sends the preview grid as rendered right now to the device's OSD layer, when the link is
        /// present and Status() is true; failures are swallowed.
        /// </summary>
        private void PlayEmptyFile()
        {
            if (_messenger != null && _messenger.Status())
            {
                try
                {
                    // Captures whatever the grid shows, including the last calendar image added by
                    // UpdateCalendarOnWPF and its background brush.
                    byte[] resizedImageBuffer = ConvertGridToImageByteArray(MonthlyCalendar_Grid);

                    if (resizedImageBuffer != null)
                    {
                        Console.WriteLine(Math.Ceiling(resizedImageBuffer.Length / 1024.0));

                        // Sent on the OSD path, not as background data, and not added to
                        // MyLCDPlayDataList, so no acknowledgement matching happens.
                        lCurrentQueueSN = _messenger.SendOSDDataBuf(resizedImageBuffer);
                    }
                }
                catch (Exception ex)
                {

                }
            }
        }

        //設定今天色彩
        public void SetTodayBrush(System.Windows.Media.SolidColorBrush brush)
        {
            // Only stores the brush; the calendar changes on the next UpdateCalendar.
            TodayBrush = brush;
        }

        /// <summary>
        /// Converts the today-background brush to a GDI+ brush, keeping alpha; with no brush set it
        /// returns the shared red brush.
        /// </summary>
        private System.Drawing.Brush ConvertToDrawingBrush(System.Windows.Media.SolidColorBrush brush)
        {
            // The fallback is a shared system brush rather than a new one, so callers do not own
            // it.
            if (brush == null)
                return System.Drawing.Brushes.Red; // 默認回退色為紅色
            System.Windows.Media.Color wpfColor = brush.Color;
            var res = new System.Drawing.SolidBrush(
                System.Drawing.Color.FromArgb(
                    wpfColor.A,
                    wpfColor.R,
                    wpfColor.G,
                    wpfColor.B));
            return res;
        }
        /// <summary>
        /// Same conversion for text brushes, falling back to white when the part color was never
        /// set.
        /// </summary>
        private System.Drawing.Brush ConvertToDrawingCalendarBrush(System.Windows.Media.SolidColorBrush brush)
        {
            if (brush == null)
                return System.Drawing.Brushes.White; // 默認回退色為白色
            System.Windows.Media.Color wpfColor = brush.Color;
            return new System.Drawing.SolidBrush(
                System.Drawing.Color.FromArgb(
                    wpfColor.A,
                    wpfColor.R,
                    wpfColor.G,
                    wpfColor.B));
        }
        /// <summary>
        /// Converts a brush with its alpha replaced by the given opacity; 0.5 gives (byte)(0.5 *
        /// 255) = (byte)127.5 = 127. Null falls back to gray.
        /// </summary>
        private System.Drawing.Brush ConvertToDrawingOpacityBrush(System.Windows.Media.SolidColorBrush brush, double opacity)
        {
            if (brush == null)
                return System.Drawing.Brushes.Gray; // 默認回退色為灰色

            byte color = (byte)(opacity * 255); // 轉換為 0-255 的範圍
            System.Windows.Media.Color wpfColor = brush.Color;
            return new System.Drawing.SolidBrush(
                System.Drawing.Color.FromArgb(color,
                    wpfColor.R,
                    wpfColor.G,
                    wpfColor.B));
        }

        /// <summary>
        /// Builds the calendar bitmap through the shared layout engine: it gets a DPI value,
        /// converts the seven part brushes to GDI+ brushes, and lets the engine lay out the options
        /// for the LCD size. The caller owns the returned bitmap.
        /// </summary>
        private Bitmap CreateDynamicCalendarImage(int year, int month, int day)
        {
            // 獲取 DPI 按比例放大比例
            double dpiScale_X;
            // Takes DPI from the main window when it has a presentation source; otherwise the
            // desktop's DPI is read through a screen Graphics.
            PresentationSource presentationSource = PresentationSource.FromVisual(System.Windows.Application.Current.MainWindow);
            if (presentationSource != null)
            {
                // TransformToDevice.M11 is the device scale, so at 150 percent 1.5 * 96 gives 144.
                dpiScale_X = 96.0 * System.Windows.PresentationSource.FromVisual(System.Windows.Application.Current.MainWindow).CompositionTarget.TransformToDevice.M11;
            }
            else
            {
                // Get the screen's DPI as a fallback
                using (var graphics = Graphics.FromHwnd(IntPtr.Zero))
                {
                    // Fallback used when the main window has no presentation source yet, for
                    // example before it is shown.
                    dpiScale_X = graphics.DpiX;
                }
            }

            // Text parts fall back to white and the outer-month days to half-transparent gray when
            // their brushes are null.
            var brushDrawingCalendar = ConvertToDrawingCalendarBrush(ThisMonthBrush);
            var brushDrawingYear = ConvertToDrawingCalendarBrush(ThisYearBrush);
            var brushDrawingWeek = ConvertToDrawingCalendarBrush(ThisWeekBrush);
            var brushDrawingPreMonth = ConvertToDrawingOpacityBrush(PreviousMonthBrush, 0.5);
            var brushDrawingToday = ConvertToDrawingCalendarBrush(ThisDayBrush);
            var brushDrawingNextMonth = ConvertToDrawingOpacityBrush(NextMonthBrush, 0.5);
            var todayBackgroundBrush = ConvertToDrawingBrush(TodayBrush);

            // Defaults come from the LCD size and DPI; unlike CreateDynamicCalendarImage1, the
            // cell sizes and labels set by SetLCDSize are not passed here.
            var opts = GarraDor.CalendarLayoutEngine.CreateDefaultOptions(
                nLCDDisplayWidth, nLCDDisplayHeight, dpiScale_X,
                brushDrawingCalendar,   // month
                brushDrawingYear,       // year
                brushDrawingWeek,       // week row
                brushDrawingPreMonth,   // previous month
                brushDrawingToday,      // this day
                brushDrawingNextMonth,  // next month
                todayBackgroundBrush    // today background
            );
            // Keeps 80 px at the bottom of the canvas free of calendar content.
            opts.ReservedBottomPixels = 80;  // 例如保留底部 80px 做控制條


            // Year, month and day select which month to lay out and which day to highlight.
            return GarraDor.CalendarRenderer.Render(opts, year, month, day);
        }

        /// <summary>
        /// Variant that passes the layout computed by SetLCDSize (canvas, cells, weekday labels)
        /// directly instead of engine defaults; the brush rules match CreateDynamicCalendarImage.
        /// </summary>
        public Bitmap CreateDynamicCalendarImage1(int year, int month, int day)
        {
            // 獲取 DPI 按比例放大比例
            double dpiScale_X;
            PresentationSource presentationSource = PresentationSource.FromVisual(System.Windows.Application.Current.MainWindow);

            if (presentationSource != null)
                dpiScale_X = 96.0 * System.Windows.PresentationSource.FromVisual(System.Windows.Application.Current.MainWindow).CompositionTarget.TransformToDevice.M11;
            else
            {
                // Get the screen's DPI as a fallback
                using (var graphics = Graphics.FromHwnd(IntPtr.Zero))
                    dpiScale_X = graphics.DpiX;
            }

            // DaysOfWeek is null when SetLCDSize matched no width, and the canvas and cell sizes
            // are then zero.
            var opts = new GarraDor.CalendarRenderOptions
            {
                LcdWidth = nLCDDisplayWidth,
                CanvasWidth = canvasWidth,
                CanvasHeight = canvasHeight,
                CellWidth = cellWidth,
                CellHeight = cellHeight,
                DpiX = dpiScale_X,
                DaysOfWeek = daysOfWeek,
                MonthBrush = ConvertToDrawingCalendarBrush(ThisMonthBrush),
                YearBrush = ConvertToDrawingCalendarBrush(ThisYearBrush),
                WeekBrush = ConvertToDrawingCalendarBrush(ThisWeekBrush),
                PreviousMonthBrush = ConvertToDrawingOpacityBrush(PreviousMonthBrush, 0.5),
                ThisDayBrush = ConvertToDrawingCalendarBrush(ThisDayBrush),
                NextMonthBrush = ConvertToDrawingOpacityBrush(NextMonthBrush, 0.5),
                TodayBackgroundBrush = ConvertToDrawingBrush(TodayBrush)
            };

            return GarraDor.CalendarRenderer.Render(opts, year, month, day);
        }
        /// <summary>
        /// Draws the calendar with GDI+ directly, one branch per width: under 480, 1480, 960, 2240,
        /// and all other widths. Each branch draws the month name and year, the weekday header,
        /// trailing days of the previous month, this month with the given day highlighted, and
        /// leading days of the next month, filling a 6 by 7 grid.
        /// </summary>
        public Bitmap CreateDynamicCalendarImage_org(int year, int month, int day)
        {
            // 獲取 DPI 按比例放大比例
            double dpiScale_X;
            double dpiScale_Y;
            PresentationSource presentationSource = PresentationSource.FromVisual(System.Windows.Application.Current.MainWindow);
            if (presentationSource != null)
            {
                dpiScale_X = 96.0 * System.Windows.PresentationSource.FromVisual(System.Windows.Application.Current.MainWindow).CompositionTarget.TransformToDevice.M11;
                dpiScale_Y = 96.0 * System.Windows.PresentationSource.FromVisual(System.Windows.Application.Current.MainWindow).CompositionTarget.TransformToDevice.M22;
            }
            else
            {
                // Get the screen's DPI as a fallback
                using (var graphics = Graphics.FromHwnd(IntPtr.Zero))
                {
                    dpiScale_X = graphics.DpiX;
                    dpiScale_Y = graphics.DpiY;
                }
            }


            // 指定所需字體大小和邊距
            float YearMonthFontSize = 12f; // 小尺寸字體大小
            float OtherFontSize = 15f; // 小尺寸字體大小
            // Font sizes are divided by the DPI factor; at 144 dpi the factor is 1.5, so 12
            // becomes 8 and 15 becomes 10.
            float YearFontSize_Small = YearMonthFontSize / (float)(dpiScale_X / 96d);
            float MonthFontSize_Small = OtherFontSize / (float)(dpiScale_X / 96d); // 小尺寸按比例縮小;

            float EveryFontSize = 14f; // 小尺寸字體大小
            float WeekDayFontSize = 20f; // 按照比例縮小
            float YearFontSize = EveryFontSize / (float)(dpiScale_X / 96d);
            float WeekDayFontSize_Small = WeekDayFontSize / (float)(dpiScale_X / 96d); // 小尺寸按比例縮小;

            float YearMonthFontSize_Alone15 = 24f;
            float YearMonthFontSize_Alone = 32f;
            float YearFontSize_Alone = YearMonthFontSize_Alone15 / (float)(dpiScale_X / 96d);
            float MonthFontSize_Alone_Small = YearMonthFontSize_Alone / (float)(dpiScale_X / 96d);

            float YearMonthFontSize2 = 32f;
            float YearMonthFontSize2_Large = 48f;
            float YearFontSize2 = YearMonthFontSize2 / (float)(dpiScale_X / 96d);
            float MonthFontSize2_Small = YearMonthFontSize2_Large / (float)(dpiScale_X / 96d);


            //8kpro: Nereus | Calendar
            int _canvasWidth = canvasWidth;
            // Snapshots of the SetLCDSize layout, so every branch below uses one consistent set of
            // values.
            int _canvasHeight = canvasHeight;
            int _cellWidth = cellWidth;
            int _cellHeight = cellHeight;

            //小圖
            if (nLCDDisplayWidth < 480)
            {
                // Small panels use regular weight fonts; the wider branches use bold.
                Bitmap bitmap = new Bitmap(_canvasWidth, _canvasHeight);
                using (Graphics graphics = Graphics.FromImage(bitmap))
                {
                    graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                    graphics.Clear(System.Drawing.Color.Transparent); // 清除背景
                    graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

                    // 使用 DPI 比例調整後的字體大小
                    Font smallFontYear = new Font("Poppins", YearFontSize_Small);
                    Font smallFontMonth = new Font("Poppins", MonthFontSize_Small);
                    System.Drawing.Brush textBrushToday = System.Drawing.Brushes.White;
                    System.Drawing.Brush textBrushNextMonth = System.Drawing.Brushes.Gray;
                    StringFormat centerStringFormat = new StringFormat
                    {
                        Alignment = StringAlignment.Center,
                        LineAlignment = StringAlignment.Center
                    };
                    StringFormat centerStringFormatNear = new StringFormat
                    {
                        Alignment = StringAlignment.Near,
                        LineAlignment = StringAlignment.Center
                    };

                    var brushDrawingCalendar = ConvertToDrawingCalendarBrush(ThisMonthBrush);
                    var brushDrawingYear = ConvertToDrawingCalendarBrush(ThisYearBrush);
                    var brushDrawingWeek = ConvertToDrawingCalendarBrush(ThisWeekBrush);
                    var brushDrawingPreMonth = ConvertToDrawingOpacityBrush(PreviousMonthBrush, 50.0 / 100.0);
                    var brushDrawingToday = ConvertToDrawingCalendarBrush(ThisDayBrush);
                    var brushDrawingNextMonth = ConvertToDrawingOpacityBrush(NextMonthBrush, 50.0 / 100.0);

                    var cultureHK = new CultureInfo("en-US");
                    // Draw current month name and year
                    graphics.DrawString(new DateTime(year, month, 1).ToString("MMMM", cultureHK), smallFontMonth, brushDrawingCalendar, new PointF(17, 60), centerStringFormatNear);
                    // Year is centered half a cell in from the right edge, then moved 35 px left;
                    // for 320 wide with 40-px cells that is 320 - 20 - 35 = 265.
                    graphics.DrawString(string.Format("{0}", year), smallFontMonth, brushDrawingYear, new PointF((_canvasWidth - _cellWidth / 2) - 35, 60), centerStringFormat);


                    // Draw days of the week
                    for (int i = 0; i < daysOfWeek.Length; i++)
                    {
                        int x = i * _cellWidth;
                        // Weekday labels sit at a fixed y of 90, the value of LOGPIXELSY, not at a
                        // computed header height.
                        int y = LOGPIXELSY;
                        graphics.DrawString(daysOfWeek[i], smallFontYear, brushDrawingWeek, new RectangleF(x + 10, y, _cellWidth + 10, _cellHeight), centerStringFormat);
                    }

                    // calendar autoRefrash recount
                    var currentMonthDate = new DateTime(year, month, 1);
                    // Sunday is 0, so this is how many leading cells the previous month fills.
                    int firstDayOfWeek = (int)currentMonthDate.DayOfWeek;
                    int daysInCurrentMonth = DateTime.DaysInMonth(year, month);
                    var previousMonthDate = currentMonthDate.AddDays(-1);
                    // AddDays(-1) from the first of the month lands in the previous month, which
                    // also handles January by going to December of the year before.
                    int daysInPreviousMonth = DateTime.DaysInMonth(previousMonthDate.Year, previousMonthDate.Month);

                    // Draw days from the previous month
                    for (int i = 0; i < firstDayOfWeek; i++)
                    {
                        int x = (i % 7) * _cellWidth;
                        int y = (i / 7) * _cellHeight;
                        // Shows the last firstDayOfWeek days of the previous month; a month
                        // starting on Wednesday (3) after a 30-day month gives 30 - 3 + 1 + i,
                        // which is 28, 29 and 30.
                        graphics.DrawString(string.Format("{0}", daysInPreviousMonth - firstDayOfWeek + 1 + i), smallFontYear, brushDrawingPreMonth, new RectangleF(x + 10, y + 130, _cellWidth + 10, _cellHeight), centerStringFormat);
                    }


                    // Draw days of the month
                    int day1 = 1;
                    // Cell index runs on from the first weekday, so cell i sits at column i % 7
                    // and row i / 7, offset 130 px down for the header.
                    int weekDay = firstDayOfWeek;
                    while (day1 <= daysInCurrentMonth)
                    {
                        int x = (weekDay % 7) * _cellWidth;
                        int y = (weekDay / 7) * _cellHeight;
                        graphics.DrawString(string.Format("{0}", day1), smallFontYear, brushDrawingToday, new RectangleF(x + 10, y + 130, _cellWidth + 10, _cellHeight), centerStringFormat);
                        var todayColor = ConvertToDrawingBrush(TodayBrush);

                        // The highlighted day is filled and then the number is drawn again in
                        // black on top, so the plain number drawn just before ends up covered.
                        if (day1 == day)
                        {
                            if (TodayBrush != null)
                            {
                                // Highlight starts 5 px right of the text rectangle's left edge
                                // here, and 7 px in the red fallback below.
                                graphics.FillRectangle(todayColor, x + 15, y + 130, _cellWidth, _cellHeight);
                                graphics.DrawString(string.Format("{0}", day1), smallFontYear, System.Drawing.Brushes.Black, new RectangleF(x + 10, y + 130, _cellWidth + 10, _cellHeight), centerStringFormat);
                            }
                            else
                            {
                                graphics.FillRectangle(System.Drawing.Brushes.Red, x + 17, y + 130, _cellWidth, _cellHeight);
                                graphics.DrawString(string.Format("{0}", day1), smallFontYear, System.Drawing.Brushes.Black, new RectangleF(x + 10, y + 130, _cellWidth + 10, _cellHeight), centerStringFormat);
                            }
                        }

                        day1++;
                        weekDay++;
                    }

                    // Draw next month's leading days
                    int nextMonthDay = 1;
                    // Fills the grid up to 42 cells (28 + 14, six rows); a 31-day month starting
                    // on Wednesday ends at cell 33, so next month shows days 1 to 8.
                    for (int i = firstDayOfWeek + daysInCurrentMonth; i < 28 + 7 * 2; i++)
                    {
                        int x = (i % 7) * _cellWidth;
                        int y = (i / 7) * _cellHeight;
                        graphics.DrawString(string.Format("{0}", nextMonthDay), smallFontYear, brushDrawingNextMonth, new RectangleF(x + 10, y + 130, _cellWidth + 10, _cellHeight), centerStringFormat);
                        nextMonthDay++;
                    }
                }
                return bitmap;
            }
            else if (nLCDDisplayWidth == 1480)
            {
                // Same layout with bold 24-point-based fonts, text offset 30 px right and 140 px
                // down, and the month name in upper case.
                Bitmap bitmap = new Bitmap(_canvasWidth, _canvasHeight);
                using (Graphics graphics = Graphics.FromImage(bitmap))
                {
                    graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                    graphics.Clear(System.Drawing.Color.Transparent); // 清除背景
                    graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

                    // 使用 DPI 比例調整後的字體大小
                    Font smallFontYear = new Font("Poppins", YearFontSize_Alone, System.Drawing.FontStyle.Bold);
                    Font smallFontMonth = new Font("Poppins", MonthFontSize_Alone_Small, System.Drawing.FontStyle.Bold);
                    System.Drawing.Brush textBrushToday = System.Drawing.Brushes.White;
                    System.Drawing.Brush textBrushNextMonth = System.Drawing.Brushes.Gray;
                    StringFormat centerStringFormat = new StringFormat
                    {
                        Alignment = StringAlignment.Center,
                        LineAlignment = StringAlignment.Center
                    };
                    StringFormat centerStringFormatNear = new StringFormat
                    {
                        Alignment = StringAlignment.Near,
                        LineAlignment = StringAlignment.Center
                    };

                    var brushDrawingCalendar = ConvertToDrawingCalendarBrush(ThisMonthBrush);
                    var brushDrawingYear = ConvertToDrawingCalendarBrush(ThisYearBrush);
                    var brushDrawingWeek = ConvertToDrawingCalendarBrush(ThisWeekBrush);
                    var brushDrawingPreMonth = ConvertToDrawingOpacityBrush(PreviousMonthBrush, 50.0 / 100.0);
                    var brushDrawingToday = ConvertToDrawingCalendarBrush(ThisDayBrush);
                    var brushDrawingNextMonth = ConvertToDrawingOpacityBrush(NextMonthBrush, 50.0 / 100.0);

                    var cultureHK = new CultureInfo("en-US");
                    // Draw current month name and year
                    graphics.DrawString(new DateTime(year, month, 1).ToString("MMMM", cultureHK).ToUpper() ?? "", smallFontMonth, brushDrawingCalendar, new PointF(35, 60), centerStringFormatNear);
                    // At width 1480 with 185-px cells the year sits at 1480 - 92 - 45 = 1343.
                    graphics.DrawString(string.Format("{0}", year), smallFontMonth, brushDrawingYear, new PointF((_canvasWidth - _cellWidth / 2) - 45, 60), centerStringFormat);


                    // Draw days of the week
                    for (int i = 0; i < daysOfWeek.Length; i++)
                    {
                        int x = i * _cellWidth;
                        int y = LOGPIXELSY;
                        // Header text rectangles are widened to cellWidth + 180 and moved 60 px
                        // left, so long labels stay centered without clipping.
                        graphics.DrawString(daysOfWeek[i], smallFontYear, brushDrawingWeek, new RectangleF(x - 60, y, _cellWidth + 180, _cellHeight), centerStringFormat);
                    }

                    // calendar autoRefrash recount
                    var currentMonthDate = new DateTime(year, month, 1);
                    int firstDayOfWeek = (int)currentMonthDate.DayOfWeek;
                    int daysInCurrentMonth = DateTime.DaysInMonth(year, month);
                    var previousMonthDate = currentMonthDate.AddDays(-1);
                    int daysInPreviousMonth = DateTime.DaysInMonth(previousMonthDate.Year, previousMonthDate.Month);

                    // Draw days from the previous month
                    for (int i = 0; i < firstDayOfWeek; i++)
                    {
                        int x = (i % 7) * _cellWidth;
                        int y = (i / 7) * _cellHeight;
                        graphics.DrawString(string.Format("{0}", daysInPreviousMonth - firstDayOfWeek + 1 + i), smallFontYear, brushDrawingPreMonth, new RectangleF(x + 30, y + 140, _cellWidth, _cellHeight), centerStringFormat);
                    }
                    // Draw days of the month
                    int day1 = 1;
                    int weekDay = firstDayOfWeek;
                    while (day1 <= daysInCurrentMonth)
                    {
                        int x = (weekDay % 7) * _cellWidth;
                        int y = (weekDay / 7) * _cellHeight;
                        graphics.DrawString(string.Format("{0}", day1), smallFontYear, brushDrawingToday, new RectangleF(x + 30, y + 140, _cellWidth, _cellHeight), centerStringFormat);
                        var todayColor = ConvertToDrawingBrush(TodayBrush);

                        if (day1 == day)
                        {
                            if (TodayBrush != null)
                            {
                                graphics.FillRectangle(todayColor, x + 30, y + 140, _cellWidth, _cellHeight);
                                graphics.DrawString(string.Format("{0}", day1), smallFontYear, System.Drawing.Brushes.Black, new RectangleF(x + 30, y + 140, _cellWidth, _cellHeight), centerStringFormat);
                            }
                            else
                            {
                                graphics.FillRectangle(System.Drawing.Brushes.Red, x + 30, y + 140, _cellWidth, _cellHeight);
                                graphics.DrawString(string.Format("{0}", day1), smallFontYear, System.Drawing.Brushes.Black, new RectangleF(x + 30, y + 140, _cellWidth, _cellHeight), centerStringFormat);
                            }
                        }

                        day1++;
                        weekDay++;
                    }

                    // Draw next month's leading days
                    int nextMonthDay = 1;
                    // Stops at 42 cells, the same six-row grid as the small layout.
                    for (int i = firstDayOfWeek + daysInCurrentMonth; i < 42; i++)
                    {
                        int x = (i % 7) * _cellWidth;
                        int y = (i / 7) * _cellHeight;
                        graphics.DrawString(string.Format("{0}", nextMonthDay), smallFontYear, brushDrawingNextMonth, new RectangleF(x + 30, y + 140, _cellWidth, _cellHeight), centerStringFormat);
                        nextMonthDay++;
                    }
                }
                return bitmap;
            }
            else if (nLCDDisplayWidth == 960)
            {
                // 960 and 2240 share the bold 32/48-point fonts, on a canvas two thirds of the LCD
                // width.
                Bitmap bitmap = new Bitmap(_canvasWidth, _canvasHeight);
                using (Graphics graphics = Graphics.FromImage(bitmap))
                {
                    graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                    graphics.Clear(System.Drawing.Color.Transparent); // 清除背景
                    graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

                    // 使用 DPI 比例調整後的字體大小
                    Font smallFontYear = new Font("Poppins", YearFontSize2, System.Drawing.FontStyle.Bold);
                    Font smallFontMonth = new Font("Poppins", MonthFontSize2_Small, System.Drawing.FontStyle.Bold);
                    System.Drawing.Brush textBrushToday = System.Drawing.Brushes.White;
                    System.Drawing.Brush textBrushNextMonth = System.Drawing.Brushes.Gray;
                    StringFormat centerStringFormat = new StringFormat
                    {
                        Alignment = StringAlignment.Center,
                        LineAlignment = StringAlignment.Center
                    };
                    StringFormat centerStringFormatNear = new StringFormat
                    {
                        Alignment = StringAlignment.Near,
                        LineAlignment = StringAlignment.Center
                    };

                    var brushDrawingCalendar = ConvertToDrawingCalendarBrush(ThisMonthBrush);
                    var brushDrawingYear = ConvertToDrawingCalendarBrush(ThisYearBrush);
                    var brushDrawingWeek = ConvertToDrawingCalendarBrush(ThisWeekBrush);
                    var brushDrawingPreMonth = ConvertToDrawingOpacityBrush(PreviousMonthBrush, 50.0 / 100.0);
                    var brushDrawingToday = ConvertToDrawingCalendarBrush(ThisDayBrush);
                    var brushDrawingNextMonth = ConvertToDrawingOpacityBrush(NextMonthBrush, 50.0 / 100.0);


                    var cultureHK = new CultureInfo("en-US");
                    // Draw current month name and year
                    graphics.DrawString(new DateTime(year, month, 1).ToString("MMMM", cultureHK).ToUpper() ?? "", smallFontMonth, brushDrawingCalendar, new PointF(35, 60), centerStringFormatNear);
                    graphics.DrawString(string.Format("{0}", year), smallFontMonth, brushDrawingYear, new PointF((_canvasWidth - _cellWidth / 2) - 45, 60), centerStringFormat);


                    // Draw days of the week
                    for (int i = 0; i < daysOfWeek.Length; i++)
                    {
                        int x = i * _cellWidth;
                        int y = LOGPIXELSY;
                        graphics.DrawString(daysOfWeek[i], smallFontYear, brushDrawingWeek, new RectangleF(x - 60, y, _cellWidth + 180, _cellHeight), centerStringFormat);
                    }

                    // calendar autoRefrash recount
                    var currentMonthDate = new DateTime(year, month, 1);
                    int firstDayOfWeek = (int)currentMonthDate.DayOfWeek;
                    int daysInCurrentMonth = DateTime.DaysInMonth(year, month);
                    var previousMonthDate = currentMonthDate.AddDays(-1);
                    int daysInPreviousMonth = DateTime.DaysInMonth(previousMonthDate.Year, previousMonthDate.Month);

                    // Draw days from the previous month
                    for (int i = 0; i < firstDayOfWeek; i++)
                    {
                        int x = (i % 7) * _cellWidth;
                        int y = (i / 7) * _cellHeight;
                        graphics.DrawString(string.Format("{0}", daysInPreviousMonth - firstDayOfWeek + 1 + i), smallFontYear, brushDrawingPreMonth, new RectangleF(x + 30, y + 140, _cellWidth, _cellHeight), centerStringFormat);
                    }
                    // Draw days of the month
                    int day1 = 1;
                    int weekDay = firstDayOfWeek;
                    while (day1 <= daysInCurrentMonth)
                    {
                        int x = (weekDay % 7) * _cellWidth;
                        int y = (weekDay / 7) * _cellHeight;
                        graphics.DrawString(string.Format("{0}", day1), smallFontYear, brushDrawingToday, new RectangleF(x + 30, y + 140, _cellWidth, _cellHeight), centerStringFormat);
                        var todayColor = ConvertToDrawingBrush(TodayBrush);

                        if (day1 == day)
                        {
                            if (TodayBrush != null)
                            {
                                graphics.FillRectangle(todayColor, x + 30, y + 140, _cellWidth, _cellHeight);
                                graphics.DrawString(string.Format("{0}", day1), smallFontYear, System.Drawing.Brushes.Black, new RectangleF(x + 30, y + 140, _cellWidth, _cellHeight), centerStringFormat);
                            }
                            else
                            {
                                graphics.FillRectangle(System.Drawing.Brushes.Red, x + 30, y + 140, _cellWidth, _cellHeight);
                                graphics.DrawString(string.Format("{0}", day1), smallFontYear, System.Drawing.Brushes.Black, new RectangleF(x + 30, y + 140, _cellWidth, _cellHeight), centerStringFormat);
                            }
                        }

                        day1++;
                        weekDay++;
                    }

                    // Draw next month's leading days
                    int nextMonthDay = 1;
                    for (int i = firstDayOfWeek + daysInCurrentMonth; i < 42; i++)
                    {
                        int x = (i % 7) * _cellWidth;
                        int y = (i / 7) * _cellHeight;
                        graphics.DrawString(string.Format("{0}", nextMonthDay), smallFontYear, brushDrawingNextMonth, new RectangleF(x + 30, y + 140, _cellWidth, _cellHeight), centerStringFormat);
                        nextMonthDay++;
                    }
                }
                return bitmap;
            }
            else if (nLCDDisplayWidth == 2240)
            {
                Bitmap bitmap = new Bitmap(_canvasWidth, _canvasHeight);
                using (Graphics graphics = Graphics.FromImage(bitmap))
                {
                    graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                    graphics.Clear(System.Drawing.Color.Transparent); // 清除背景
                    graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

                    // 使用 DPI 比例調整後的字體大小
                    Font smallFontYear = new Font("Poppins", YearFontSize2, System.Drawing.FontStyle.Bold);
                    Font smallFontMonth = new Font("Poppins", MonthFontSize2_Small, System.Drawing.FontStyle.Bold);
                    System.Drawing.Brush textBrushToday = System.Drawing.Brushes.White;
                    System.Drawing.Brush textBrushNextMonth = System.Drawing.Brushes.Gray;
                    StringFormat centerStringFormat = new StringFormat
                    {
                        Alignment = StringAlignment.Center,
                        LineAlignment = StringAlignment.Center
                    };
                    StringFormat centerStringFormatNear = new StringFormat
                    {
                        Alignment = StringAlignment.Near,
                        LineAlignment = StringAlignment.Center
                    };

                    var brushDrawingCalendar = ConvertToDrawingCalendarBrush(ThisMonthBrush);
                    var brushDrawingYear = ConvertToDrawingCalendarBrush(ThisYearBrush);
                    var brushDrawingWeek = ConvertToDrawingCalendarBrush(ThisWeekBrush);
                    var brushDrawingPreMonth = ConvertToDrawingOpacityBrush(PreviousMonthBrush, 50.0 / 100.0);
                    var brushDrawingToday = ConvertToDrawingCalendarBrush(ThisDayBrush);
                    var brushDrawingNextMonth = ConvertToDrawingOpacityBrush(NextMonthBrush, 50.0 / 100.0);

                    var cultureHK = new CultureInfo("en-US");
                    // Draw current month name and year
                    graphics.DrawString(new DateTime(year, month, 1).ToString("MMMM", cultureHK).ToUpper() ?? "", smallFontMonth, brushDrawingCalendar, new PointF(35, 60), centerStringFormatNear);
                    graphics.DrawString(string.Format("{0}", year), smallFontMonth, brushDrawingYear, new PointF((_canvasWidth - _cellWidth / 2) - 45, 60), centerStringFormat);


                    // Draw days of the week
                    for (int i = 0; i < daysOfWeek.Length; i++)
                    {
                        int x = i * _cellWidth;
                        int y = LOGPIXELSY;
                        graphics.DrawString(daysOfWeek[i], smallFontYear, brushDrawingWeek, new RectangleF(x - 60, y, _cellWidth + 180, _cellHeight), centerStringFormat);
                    }

                    // calendar autoRefrash recount
                    var currentMonthDate = new DateTime(year, month, 1);
                    int firstDayOfWeek = (int)currentMonthDate.DayOfWeek;
                    int daysInCurrentMonth = DateTime.DaysInMonth(year, month);
                    var previousMonthDate = currentMonthDate.AddDays(-1);
                    int daysInPreviousMonth = DateTime.DaysInMonth(previousMonthDate.Year, previousMonthDate.Month);

                    // Draw days from the previous month
                    for (int i = 0; i < firstDayOfWeek; i++)
                    {
                        int x = (i % 7) * _cellWidth;
                        int y = (i / 7) * _cellHeight;
                        graphics.DrawString(string.Format("{0}", daysInPreviousMonth - firstDayOfWeek + 1 + i), smallFontYear, brushDrawingPreMonth, new RectangleF(x + 30, y + 140, _cellWidth, _cellHeight), centerStringFormat);
                    }
                    // Draw days of the month
                    int day1 = 1;
                    int weekDay = firstDayOfWeek;
                    while (day1 <= daysInCurrentMonth)
                    {
                        int x = (weekDay % 7) * _cellWidth;
                        int y = (weekDay / 7) * _cellHeight;
                        graphics.DrawString(string.Format("{0}", day1), smallFontYear, brushDrawingToday, new RectangleF(x + 30, y + 140, _cellWidth, _cellHeight), centerStringFormat);
                        var todayColor = ConvertToDrawingBrush(TodayBrush);

                        if (day1 == day)
                        {
                            if (TodayBrush != null)
                            {
                                graphics.FillRectangle(todayColor, x + 30, y + 140, _cellWidth, _cellHeight);
                                graphics.DrawString(string.Format("{0}", day1), smallFontYear, System.Drawing.Brushes.Black, new RectangleF(x + 30, y + 140, _cellWidth, _cellHeight), centerStringFormat);
                            }
                            else
                            {
                                graphics.FillRectangle(System.Drawing.Brushes.Red, x + 30, y + 140, _cellWidth, _cellHeight);
                                graphics.DrawString(string.Format("{0}", day1), smallFontYear, System.Drawing.Brushes.Black, new RectangleF(x + 30, y + 140, _cellWidth, _cellHeight), centerStringFormat);
                            }
                        }

                        day1++;
                        weekDay++;
                    }

                    // Draw next month's leading days
                    int nextMonthDay = 1;
                    for (int i = firstDayOfWeek + daysInCurrentMonth; i < 42; i++)
                    {
                        int x = (i % 7) * _cellWidth;
                        int y = (i / 7) * _cellHeight;
                        graphics.DrawString(string.Format("{0}", nextMonthDay), smallFontYear, brushDrawingNextMonth, new RectangleF(x + 30, y + 140, _cellWidth, _cellHeight), centerStringFormat);
                        nextMonthDay++;
                    }
                }
                return bitmap;
            }
            else
            {
                // Covers 480 and every width without its own branch, using the 14/20-point fonts;
                // with SetLCDSize's zero cells for unknown widths, the new Bitmap call fails.
                Bitmap bitmap = new Bitmap(_canvasWidth, _canvasHeight);
                using (Graphics graphics = Graphics.FromImage(bitmap))
                {
                    graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                    graphics.Clear(System.Drawing.Color.Transparent); // 清除背景
                    graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

                    // 使用 DPI 比例調整後的字體大小
                    Font smallFontYear = new Font("Poppins", YearFontSize);
                    Font smallFontMonth = new Font("Poppins", WeekDayFontSize_Small);
                    System.Drawing.Brush textBrushToday = System.Drawing.Brushes.White;
                    System.Drawing.Brush textBrushNextMonth = System.Drawing.Brushes.Gray;
                    StringFormat centerStringFormat = new StringFormat
                    {
                        Alignment = StringAlignment.Center,
                        LineAlignment = StringAlignment.Center
                    };
                    StringFormat centerStringFormatNear = new StringFormat
                    {
                        Alignment = StringAlignment.Near,
                        LineAlignment = StringAlignment.Center
                    };

                    var brushDrawingCalendar = ConvertToDrawingCalendarBrush(ThisMonthBrush);
                    var brushDrawingYear = ConvertToDrawingCalendarBrush(ThisYearBrush);
                    var brushDrawingWeek = ConvertToDrawingCalendarBrush(ThisWeekBrush);
                    var brushDrawingPreMonth = ConvertToDrawingOpacityBrush(PreviousMonthBrush, 50.0 / 100.0);
                    var brushDrawingToday = ConvertToDrawingCalendarBrush(ThisDayBrush);
                    var brushDrawingNextMonth = ConvertToDrawingOpacityBrush(NextMonthBrush, 50.0 / 100.0);

                    var cultureHK = new CultureInfo("en-US");
                    // Draw current month name and year
                    graphics.DrawString(new DateTime(year, month, 1).ToString("MMMM", cultureHK).ToUpper() ?? "", smallFontMonth, brushDrawingCalendar, new PointF(35, 60), centerStringFormatNear);
                    graphics.DrawString(string.Format("{0}", year), smallFontMonth, brushDrawingYear, new PointF((_canvasWidth - _cellWidth / 2) - 45, 60), centerStringFormat);


                    // Draw days of the week
                    for (int i = 0; i < daysOfWeek.Length; i++)
                    {
                        int x = i * _cellWidth;
                        int y = LOGPIXELSY;
                        graphics.DrawString(daysOfWeek[i], smallFontYear, brushDrawingWeek, new RectangleF(x - 60, y, _cellWidth + 180, _cellHeight), centerStringFormat);
                    }

                    // calendar autoRefrash recount
                    var currentMonthDate = new DateTime(year, month, 1);
                    int firstDayOfWeek = (int)currentMonthDate.DayOfWeek;
                    int daysInCurrentMonth = DateTime.DaysInMonth(year, month);
                    var previousMonthDate = currentMonthDate.AddDays(-1);
                    int daysInPreviousMonth = DateTime.DaysInMonth(previousMonthDate.Year, previousMonthDate.Month);

                    // Draw days from the previous month
                    for (int i = 0; i < firstDayOfWeek; i++)
                    {
                        int x = (i % 7) * _cellWidth;
                        int y = (i / 7) * _cellHeight;
                        graphics.DrawString(string.Format("{0}", daysInPreviousMonth - firstDayOfWeek + 1 + i), smallFontYear, brushDrawingPreMonth, new RectangleF(x + 30, y + 140, _cellWidth, _cellHeight), centerStringFormat);
                    }
                    // Draw days of the month
                    int day1 = 1;
                    int weekDay = firstDayOfWeek;
                    while (day1 <= daysInCurrentMonth)
                    {
                        int x = (weekDay % 7) * _cellWidth;
                        int y = (weekDay / 7) * _cellHeight;
                        graphics.DrawString(string.Format("{0}", day1), smallFontYear, brushDrawingToday, new RectangleF(x + 30, y + 140, _cellWidth, _cellHeight), centerStringFormat);
                        var todayColor = ConvertToDrawingBrush(TodayBrush);

                        if (day1 == day)
                        {
                            if (TodayBrush != null)
                            {
                                graphics.FillRectangle(todayColor, x + 30, y + 140, _cellWidth, _cellHeight);
                                graphics.DrawString(string.Format("{0}", day1), smallFontYear, System.Drawing.Brushes.Black, new RectangleF(x + 30, y + 140, _cellWidth, _cellHeight), centerStringFormat);
                            }
                            else
                            {
                                graphics.FillRectangle(System.Drawing.Brushes.Red, x + 30, y + 140, _cellWidth, _cellHeight);
                                graphics.DrawString(string.Format("{0}", day1), smallFontYear, System.Drawing.Brushes.Black, new RectangleF(x + 30, y + 140, _cellWidth, _cellHeight), centerStringFormat);
                            }
                        }

                        day1++;
                        weekDay++;
                    }

                    // Draw next month's leading days
                    int nextMonthDay = 1;
                    for (int i = firstDayOfWeek + daysInCurrentMonth; i < 42; i++)
                    {
                        int x = (i % 7) * _cellWidth;
                        int y = (i / 7) * _cellHeight;
                        graphics.DrawString(string.Format("{0}", nextMonthDay), smallFontYear, brushDrawingNextMonth, new RectangleF(x + 30, y + 140, _cellWidth, _cellHeight), centerStringFormat);
                        nextMonthDay++;
                    }
                }
                return bitmap;
            }
        }
        /// <summary>
        /// Logs one scaling factor per attached screen.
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
        /// Returns the main window's device scale, 1.0 at 100 percent and 1.25 at 125 percent, and
        /// stores it in the scale field; 1 is used when the window has no composition target.
        /// </summary>
        double Get_MonitorScale()
        {
            var source = PresentationSource.FromVisual(System.Windows.Application.Current.MainWindow);

            if (source?.CompositionTarget != null)
            {
                var m = source.CompositionTarget.TransformToDevice;

                return scale = m.M11; //the dpi (Dotsperinch), lets call it zN. We have 100% as 1, 125% as 1.25
            }

            return scale = 1; //default in case we couldn't get any scale
        }
        /// <summary>
        /// Reads vertical logical DPI from the desktop device context and divides by 96, so 120 dpi
        /// gives 1.25. The DC is released before the Graphics is disposed, in that order.
        /// </summary>
        public static float GetScreenScalingFactor0()
        {
            Graphics screenG = Graphics.FromHwnd(IntPtr.Zero);
            IntPtr desktop = screenG.GetHdc();

            // The primary screen height read just below does not affect the result.
            int currentResolution = GetDeviceCaps(desktop, LOGPIXELSY);
            int logicalScreenHeight = System.Windows.Forms.Screen.PrimaryScreen.Bounds.Height;

            float scalingFact = (float)currentResolution / (float)96;
            screenG.ReleaseHdc(desktop);
            screenG.Dispose();

            return scalingFact;
        }
        /// <summary>
        /// Reads horizontal logical DPI from the desktop device context; the value comes from that
        /// context, not from the screen argument, so every screen reports the same factor.
        /// </summary>
        public static float GetScreenScalingFactor(System.Windows.Forms.Screen screen)
        {
            using (Graphics screenG = Graphics.FromHwnd(IntPtr.Zero))
            {
                IntPtr desktop = screenG.GetHdc();

                int currentResolution = GetDeviceCaps(desktop, LOGPIXELSX);

                screenG.ReleaseHdc(desktop);

                float scalingFactor = (float)currentResolution / 96.0f;
                return scalingFactor;
            }
        }

        /// <summary>
        /// Encodes the bitmap as PNG and sends it to the OSD layer when the link is present and
        /// Status() is true; send errors are swallowed and the serial is not stored.
        /// </summary>
        private void SendCalendarToDevice(Bitmap bitmap)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // Encoding happens even when no device is ready; only the send is skipped.
                bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                byte[] buffer = ms.ToArray();

                if (_messenger != null && _messenger.Status())
                {
                    try
                    {
                        _messenger.SendOSDDataBuf(buffer);
                    }
                    catch (Exception ex)
                    {
                        // 錯誤處理
                    }
                }
            }
        }

        /// <summary>
        /// Shows the calendar bitmap in the preview by PNG round-trip into a BitmapImage and
        /// replaces every child of the grid with it; the grid's background brush stays behind the
        /// image.
        /// </summary>
        private void UpdateCalendarOnWPF(Bitmap bitmap)
        {
            byte[] imageBytes;
            using (MemoryStream ms = new MemoryStream())
            {
                bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                imageBytes = ms.ToArray();
            }

            // 創建 BitmapImage
            var imageSource = new BitmapImage();
            using (var ms = new System.IO.MemoryStream(imageBytes))
            {
                imageSource.BeginInit();
                // OnLoad decodes the whole stream during EndInit, so the image stays valid after
                // the using block closes the stream.
                imageSource.CacheOption = BitmapCacheOption.OnLoad;
                imageSource.StreamSource = ms;
                imageSource.EndInit();
            }

            // 創建 Image 控制項
            var wpfImage = new System.Windows.Controls.Image
            {
                Source = imageSource,
                Stretch = System.Windows.Media.Stretch.Fill
            };
            // A 1480 by 720 bitmap is shown in the 480 by 234 box SetLCDSize gave the grid; other
            // sizes are stretched to fill whatever space the grid gives them.
            if (bitmap.Width == 1480 && bitmap.Height == 720)
            {
                wpfImage.Width = 480;
                wpfImage.Height = 234;
            }

            // 更新 Grid 顯示內容
            MonthlyCalendar_Grid.Children.Clear();
            // The grid ends up with exactly this one image child.
            MonthlyCalendar_Grid.Children.Add(wpfImage);
        }
        /// <summary>
        /// Older preview path: the same PNG round-trip but no stretch setting and no special size
        /// for 1480-wide bitmaps.
        /// </summary>
        private void UpdateCalendarOnWPF0(Bitmap bitmap)
        {
            using (var ms = new MemoryStream())
            {
                bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                ms.Position = 0;

                var bitmapImage = new System.Windows.Media.Imaging.BitmapImage();
                bitmapImage.BeginInit();
                bitmapImage.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bitmapImage.StreamSource = ms;
                bitmapImage.EndInit();

                var wpfImage = new System.Windows.Controls.Image();
                wpfImage.Source = bitmapImage;

                MonthlyCalendar_Grid.Children.Clear();
                MonthlyCalendar_Grid.Children.Add(wpfImage);
            }
        }

        /// <summary>
        /// One redraw for both outputs: build the bitmap, send it to the device, then show it in
        /// the preview. Every color change, date change and StartTheme goes through here.
        /// </summary>
        private void UpdateCalendar(int year, int month, int day)
        {
            Bitmap bitmap = CreateDynamicCalendarImage(year, month, day);

            SendCalendarToDevice(bitmap);

            UpdateCalendarOnWPF(bitmap);
        }

        /// <summary>
        /// Redraws once now and then every 24 hours from this call, not at midnight; each call adds
        /// another Tick handler to the same timer.
        /// </summary>
        private void StartCalendarTimer()
        {
            if (calendarTimer == null)
            {
                calendarTimer = new DispatcherTimer();
            }

            calendarTimer.Interval = TimeSpan.FromDays(1);
            calendarTimer.Tick += (s, e) => UpdateCalendar(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day);
            calendarTimer.Start();

            UpdateCalendar(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day);
        }

        private void DateChangeTimer_Tick(object sender, EventArgs e)
        {
            currentDate = currentDate.AddSeconds(1);
            CreateDynamicCalendarImage(currentDate.Year, currentDate.Month, currentDate.Day);
        }

        // 處理影片串流
        private void VideoCallbackVideo_NewFrame(Bitmap bitmap)
        {
            // Stream frame handler: it takes ownership of the incoming bitmap, scales it to the
            // LCD into latestStreamBitmap, and sends it as JPEG only when streaming is on and the
            // messenger queue is empty. Errors are logged; send errors are swallowed.
            try
            {
                // The lock keeps a concurrent frame from disposing latestStreamBitmap while this
                // one is still encoding it.
                lock (frameLock)
                {
                    // update latest frame
                    latestStreamBitmap?.Dispose();
                    // The incoming bitmap is disposed on exit, so the caller must not use it after
                    // this call.
                    using (Bitmap originalBitmap = bitmap) // image of keep dispose 
                    {
                        latestStreamBitmap = RenderFrameForLcd(
                            originalBitmap,
                            nLCDDisplayWidth,
                            nLCDDisplayHeight,
                             _videoScaleMode
                        );

                        // A queue count of 0 is required, so frames that arrive while a send is
                        // pending are rendered but dropped, keeping the device from falling
                        // behind.
                        if (_messenger != null && _messenger.Status() && bStreamVideo && _messenger.GetQueueCount() < 1)
                        {
                            // JPEG at nLCDJpegQuality (50) keeps real-time frames smaller than the
                            // PNG used for calendar images.
                            var imgBuf = GarraDor.GACommonMedia.ConvertBitmapToJpgBuffer(latestStreamBitmap, nLCDJpegQuality);

                            try
                            {
                                Math.Ceiling(imgBuf.Length / 1024.0);

                                lCurrentQueueSN = _messenger.SendRealTimeDataBuf(imgBuf);
                            }
                            catch (Exception ex)
                            {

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
        /// Keeps one reusable canvas and Graphics at the target size and recreates both only when
        /// the size changes, so same-size frames allocate nothing here.
        /// </summary>
        private void EnsureDesktopCanvas(int targetW, int targetH)
        {
            // A size change disposes the old Graphics before the bitmap it draws on.
            if (_desktopCanvas == null || _desktopCanvas.Width != targetW || _desktopCanvas.Height != targetH)
            {
                _desktopG?.Dispose();
                _desktopCanvas?.Dispose();

                // The speed settings below are set once per canvas because they live on this
                // Graphics.
                _desktopCanvas = new Bitmap(targetW, targetH); // Format24bppRgb / Format32bppPArgb 皆可
                _desktopG = Graphics.FromImage(_desktopCanvas);

                // === 低功耗設置（關特效、保留品質）===
                _desktopG.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;      // 不做 alpha overlay
                _desktopG.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighSpeed;  // 混色偷工
                _desktopG.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;                // 抗鋸齒關
                _desktopG.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.Bilinear;    // cheaper than Bicubic
                _desktopG.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighSpeed;        // 別算半像素
            }
        }

        /// <summary>
        /// 桌面快速渲染，複用一張畫布狂畫，最後 Clone 出去。
        /// </summary>
        private Bitmap RenderFrameForLcdDesktop(
            Bitmap originalBitmap, 
            int targetW, int targetH, 
            VideoScaleMode mode)
        {
            // Draws a frame into the shared canvas with the same scale rules as RenderFrameForLcd,
            // using cheaper settings, and returns a clone. The caller owns the clone; the canvas
            // is overwritten by the next call.
            int srcW = originalBitmap.Width;
            int srcH = originalBitmap.Height;

            // 準備畫布
            EnsureDesktopCanvas(targetW, targetH);

            // 先清黑，之後避免殘影
            _desktopG!.Clear(System.Drawing.Color.Black);

            // The canvas was just cleared to black, so any area the image leaves uncovered stays
            // black rather than showing the previous frame.
            switch (mode)
            {
                case VideoScaleMode.FillCrop:
                    {
                        // The code treats the third and fourth returned values as the right and
                        // bottom edges, since the width and height are taken as cropW - cropX and
                        // cropH - cropY.
                        var (cropX, cropY, cropW, cropH) =
                            GarraDor.GACommonMedia.GetCenteredMaxRatioArea(
                                srcW, srcH, targetW, targetH);

                        int srcWidth = cropW - cropX;
                        int srcHeight = cropH - cropY;

                        var srcRect = new System.Drawing.Rectangle(cropX, cropY, srcWidth, srcHeight);
                        var dstRect = new System.Drawing.Rectangle(0, 0, targetW, targetH);

                        // DrawImage 重繪直接到共享畫布
                        _desktopG.DrawImage(originalBitmap, dstRect, srcRect, GraphicsUnit.Pixel);
                        break;
                    }

                // A source that fits inside the target is drawn at its own size, centered; only
                // larger sources are scaled down.
                case VideoScaleMode.FitNoUpscale:
                    {
                        int drawW, drawH;
                        if (srcW <= targetW && srcH <= targetH)
                        {
                            drawW = srcW;
                            drawH = srcH;
                        }
                        else
                        {
                            float imgRatio = (float)srcW / srcH;
                            float lcdRatio = (float)targetW / targetH;

                            // Wider than the panel: full width, reduced height. A 1920 by 1080
                            // frame on 480 by 480 has ratio 1.78 > 1, so it draws 480 by 270.
                            if (imgRatio > lcdRatio)
                            {
                                drawW = targetW;
                                drawH = (int)(targetW / imgRatio);
                            }
                            else
                            {
                                drawH = targetH;
                                drawW = (int)(targetH * imgRatio);
                            }
                        }

                        // Centers the drawn image; for 480 by 270 on 480 by 480 the offset is (0,
                        // 105).
                        int offsetX = (targetW - drawW) / 2;
                        int offsetY = (targetH - drawH) / 2;

                        // 保持比例 fit
                        _desktopG.DrawImage(originalBitmap, offsetX, offsetY, drawW, drawH);
                        break;
                    }

                // Fit is also the fallback for any unknown mode; it scales up as well as down, so
                // a 320 by 240 frame on 480 by 480 becomes 480 by 360 at offset (0, 60).
                case VideoScaleMode.Fit:
                default:
                    {
                        float imgRatio = (float)srcW / srcH;
                        float lcdRatio = (float)targetW / targetH;

                        int drawW, drawH;
                        if (imgRatio > lcdRatio)
                        {
                            drawW = targetW;
                            drawH = (int)(targetW / imgRatio);
                        }
                        else
                        {
                            drawH = targetH;
                            drawW = (int)(targetH * imgRatio);
                        }

                        int offsetX = (targetW - drawW) / 2;
                        int offsetY = (targetH - drawH) / 2;

                        _desktopG.DrawImage(originalBitmap, offsetX, offsetY, drawW, drawH);
                        break;
                    }
            }

            // 最後才 Clone 出去，不把 _desktopCanvas 綁在外面
            return (Bitmap)_desktopCanvas!.Clone();
        }
        /// <summary>
        /// Builds a new target-size bitmap per frame with high-quality bicubic scaling: fill-crop,
        /// fit without upscaling, or fit (the default). The caller owns the returned bitmap, and
        /// areas the image does not cover are black.
        /// </summary>
        private Bitmap RenderFrameForLcd(
                    Bitmap originalBitmap,
                    int targetW,
                    int targetH,
                    VideoScaleMode mode)
                {
                    int srcW = originalBitmap.Width;
                    int srcH = originalBitmap.Height;

                    switch (mode)
                    {
                        case VideoScaleMode.FillCrop:
                            {
                                // 影片要塞滿 → 自動 crop
                                var (cropX, cropY, cropW, cropH) =
                                    GarraDor.GACommonMedia.GetCenteredMaxRatioArea(
                                        srcW, srcH, targetW, targetH);

                                // The crop rectangle is built from edge coordinates: left and top,
                                // then right minus left and bottom minus top as width and height.
                                int srcWidth = cropW - cropX;
                                int srcHeight = cropH - cropY;

                                var srcRect = new System.Drawing.Rectangle(cropX, cropY, srcWidth, srcHeight);

                                // 全畫面輸出
                                using var cropped = originalBitmap.Clone(srcRect, originalBitmap.PixelFormat);

                                // Resize 成 LCD 指定大小
                                var output = new System.Drawing.Bitmap(targetW, targetH);
                                using (var g = System.Drawing.Graphics.FromImage(output))
                                {
                                    g.Clear(System.Drawing.Color.Black);
                                    g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                                    g.DrawImage(cropped, 0, 0, targetW, targetH);
                                }

                                return output;
                            }

                        // A 320 by 240 frame on 480 by 480 stays 320 by 240 at offset (80, 120); a
                        // larger frame is shrunk with the same ratio rule as Fit.
                        case VideoScaleMode.FitNoUpscale:
                            {
                                // 影片嵌入、不放大，小的維持原樣
                                var output = new System.Drawing.Bitmap(targetW, targetH);
                                using (var g = System.Drawing.Graphics.FromImage(output))
                                {
                                    g.Clear(System.Drawing.Color.Black);
                                    g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;

                                    int drawW, drawH;

                                    // Both sides must fit for the frame to keep its size; one
                                    // oversize side sends it to the scaling branch.
                                    if (srcW <= targetW && srcH <= targetH)
                                    {
                                        // 小圖：原樣不放
                                        drawW = srcW;
                                        drawH = srcH;
                                    }
                                    else
                                    {
                                        // 大圖：縮小塞進去
                                        float imgRatio = (float)srcW / srcH;
                                        float lcdRatio = (float)targetW / targetH;

                                        if (imgRatio > lcdRatio)
                                        {
                                            drawW = targetW;
                                            drawH = (int)(targetW / imgRatio);
                                        }
                                        else
                                        {
                                            drawH = targetH;
                                            drawW = (int)(targetH * imgRatio);
                                        }
                                    }

                                    int offsetX = (targetW - drawW) / 2;
                                    int offsetY = (targetH - drawH) / 2;

                                    g.DrawImage(originalBitmap, offsetX, offsetY, drawW, drawH);
                                }

                                return output;
                            }

                        // Any enum value without its own case is handled as Fit.
                        case VideoScaleMode.Fit:
                        default:
                            {
                                // 影片全貌不遺失、小圖放大
                                var output = new System.Drawing.Bitmap(targetW, targetH);
                                using (var g = System.Drawing.Graphics.FromImage(output))
                                {
                                    g.Clear(System.Drawing.Color.Black);
                                    g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;

                                    float imgRatio = (float)srcW / srcH;
                                    float lcdRatio = (float)targetW / targetH;

                                    int drawW, drawH;
                                    if (imgRatio > lcdRatio)
                                    {
                                        drawW = targetW;
                                        drawH = (int)(targetW / imgRatio);
                                    }
                                    else
                                    {
                                        drawH = targetH;
                                        drawW = (int)(targetH * imgRatio);
                                    }

                                    int offsetX = (targetW - drawW) / 2;
                                    int offsetY = (targetH - drawH) / 2;

                                    g.DrawImage(originalBitmap, offsetX, offsetY, drawW, drawH);
                                }

                                return output;
                            }
                    }
                }

        /// <summary>
        /// Handles messenger callbacks on the UI thread: 989 completes the matching sent file and
        /// clears the waiting state, 991 only clears the waiting state, 1000 shows brightness as a
        /// percentage and 2000 shows rotation in degrees. Other codes only update the stored
        /// serial.
        /// </summary>
        public void Messenger_DataReceived(int returncode, long lQueueSN, string ReceivedMessage)
        {
            // BeginInvoke posts the work to the dispatcher and returns at once, so the TextBlocks
            // and the play list are only touched on the UI thread.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                if ((returncode != 1000) || (returncode != 2000)) {
                    lProcessQueueSN = lQueueSN;
                }

                // The serial used on code 989 is the one just stored from this callback.
                switch (returncode)
                {                
                    // Matches the acknowledged serial against sent files, then calls
                    // SetOpen_Brightness_Rotation with 4, the value the brightness Border comment
                    // lists for close.
                    case 989:
                        {
                            ProcessLCDPlayCallback(lProcessQueueSN);
                            SetOpen_Brightness_Rotation(4);
                            break;
                        }
                    // Ends the waiting state without touching MyLCDPlayDataList.
                    case 991:
                        {
                            SetOpen_Brightness_Rotation(4);
                            break;
                        }
                    // The message text is shown as is, for example "80" becomes "80 %".
                    case 1000:
                        {
                            TextBright.Text = ReceivedMessage + " %";
                            break;
                        }
                    // Shown with a degree sign, for example "90" becomes "90 °".
                    case 2000:
                        {
                            TextRotation.Text = ReceivedMessage + " °";
                            break;
                        }
                    default:
                        {
                            break;
                        }
                }
            }));
        }

        /// <summary>
        /// Records a sent file with its serial and send time in Unix milliseconds, so the later
        /// acknowledgement can report the round-trip time and remove older entries.
        /// </summary>
        public void AddMyLCDPlayData(long processSN, string fileName)
        {
            MyLCDPlayData item = new MyLCDPlayData
            {
                processSN = processSN,
                fileName = fileName,
                sendTime = (long)DateTimeOffset.Now.ToUnixTimeMilliseconds()
            };

            MyLCDPlayDataList.Add(item);
            Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: Added: ProcessSN={item.processSN}, FileName={item.fileName}, SendTime={item.sendTime}");
        }

        /// <summary>
        /// Completes the entry whose serial matches, logs the elapsed time, runs PerformActions,
        /// then drops the entry and every entry sent before it.
        /// </summary>
        public void ProcessLCDPlayCallback(long cmdSN)
        {
            long currentTime = (long)DateTimeOffset.Now.ToUnixTimeMilliseconds();

            // Finds the first entry with this serial; an unknown serial leads to no action below.
            var item = MyLCDPlayDataList.FirstOrDefault(x => x.processSN == cmdSN);
            // Only an entry with a nonzero serial is handled.
            if (item.processSN != 0)
            {
                long elapsedTime = currentTime - item.sendTime;
                Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: Elapsed Time for ProcessSN={item.processSN}: {elapsedTime} milliseconds");
                PerformActions(item);

                // Remove the current item
                MyLCDPlayDataList.Remove(item);

                // Remove all items with SendTime less than the SendTime of cmdSN
                var itemsToRemove = MyLCDPlayDataList.Where(x => x.sendTime < item.sendTime).ToList();
                // Older sends are dropped as superseded; with entries at 100, 200 and 300 ms and
                // an acknowledgement for the 200 entry, the 100 entry goes and the 300 entry
                // stays.
                foreach (var itemToRemove in itemsToRemove)
                {
                    MyLCDPlayDataList.Remove(itemToRemove);
                    Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: Removing outdated data: ProcessSN={itemToRemove.processSN}, FileName={itemToRemove.fileName}, SendTime={itemToRemove.sendTime}");
                }
            }
        }

        private void BackgroundMediaViewer_MediaOpened(object sender, RoutedEventArgs e)
        {
           
        }

        /// <summary>
        /// After a background file is acknowledged, the first bound main window in the order
        /// Boreas, Chione, Aura, AI Aura, Atlas, Chione5, Chione6 gets ResetClockPosition(255). If
        /// only ChioneLCD4Main, AuraLite2LCDMain or AuraKKLCDMain are bound, nothing is reset.
        /// </summary>
        private void PerformActions(MyLCDPlayData data)
        {
            int width = nLCDDisplayWidth;
            int height = nLCDDisplayHeight;

            Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: Processing {data.fileName}");
            string fileExtension = System.IO.Path.GetExtension(data.fileName).ToLower();
            if ((fileExtension == ".jpg") || (fileExtension == ".jpeg") || (fileExtension == ".png"))
            {
            }
            else if (fileExtension == ".bmp")
            {
            }

            // Only one window is reset; each branch returns right after its call.
            if (boreasLCDMain != null)
            {
                boreasLCDMain.ResetClockPosition(255);
                return;
            }
            else if (chioneLCDMain != null)
            {
                chioneLCDMain.ResetClockPosition(255);
                return;
            }
            else if (auraLCDMain != null)
            {
                auraLCDMain.ResetClockPosition(255);
                return;
            }
            else if (AIauraLCDMain != null)
            {
                AIauraLCDMain.ResetClockPosition(255);
                return;
            }
            else if (atlasLCDMain != null)
            {
                atlasLCDMain.ResetClockPosition(255);
                return;
            }
            else if (chioneLCD5Main != null)
            {
                chioneLCD5Main.ResetClockPosition(255);
                return;
            }
            else if (chioneLCD6Main != null)
            {
                chioneLCD6Main.ResetClockPosition(255);
                return;
            }
        }

        #region Page Color Setting
        /// <summary>
        /// Resets the picker to white: sliders to 255, the text boxes, the hue slider from the HSV
        /// conversion, and the preview swatch.
        /// </summary>
        private void UpdateColorControl()
        {
            var goodColor = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FFFFFF"));
            
            var color = goodColor.Color;
            Slider_Color3_R.Value = color.R;
            Slider_Color3_G.Value = color.G;
            Slider_Color3_B.Value = color.B;

            TextBoxInfor_R.Text = Slider_Color3_R.Value.ToString();
            TextBoxInfor_G.Text = Slider_Color3_G.Value.ToString();
            TextBoxInfor_B.Text = Slider_Color3_B.Value.ToString();

            // Hue is taken from the RGB value so the hue slider matches the swatch; saturation and
            // value are not shown anywhere.
            HSV hSV = RGBToHSV(new RGB(color.R, color.G, color.B));
            Slider_Color2.Value = hSV.H;

            ColorPickerShow.Background = goodColor;
        }

        /// <summary>
        /// Loads one of 14 preset swatches into the sliders, text boxes, hue slider and preview;
        /// the calendar does not change until Apply.
        /// </summary>
        private void SetForegroundBtnCustom(object sender, RoutedEventArgs e)
        {
            // The sender must be a RadioButtonColorBlock whose Tag converts to an int; another
            // sender type makes this line throw.
            int result = System.Convert.ToInt32((sender as RadioButtonColorBlock).Tag);
            var goodColor = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FFFFFF"));
            // Tags outside 1 to 14 keep the white brush created above.
            switch (result)
            {
                case 1:
                    goodColor = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF0000"));
                    break;
                case 2:
                    goodColor = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FFA500"));
                    break;
                case 3:
                    goodColor = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FFFF00"));
                    break;
                case 4:
                    goodColor = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#80FF00"));
                    break;
                case 5:
                    goodColor = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#00FF00"));
                    break;
                case 6:
                    goodColor = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#00FE7F"));
                    break;
                case 7:
                    goodColor = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#00FFFF"));
                    break;
                case 8:
                    goodColor = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#0080FF"));
                    break;
                case 9:
                    goodColor = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#0000FF"));
                    break;
                case 10:
                    goodColor = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#460278"));
                    break;
                case 11:
                    goodColor = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF00FF"));
                    break;
                case 12:
                    goodColor = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF0080"));
                    break;
                case 13:
                    goodColor = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FFFFFF"));
                    break;
                case 14:
                    goodColor = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#000000"));
                    break;
            }

            // Setting the sliders also raises Slider_Color3_ValueChanged for each changed channel
            // while a target is selected, which rebuilds the preview from the same values.
            var color = goodColor.Color;
            Slider_Color3_R.Value = color.R;
            Slider_Color3_G.Value = color.G;
            Slider_Color3_B.Value = color.B;

            TextBoxInfor_R.Text = Slider_Color3_R.Value.ToString();
            TextBoxInfor_G.Text = Slider_Color3_G.Value.ToString();
            TextBoxInfor_B.Text = Slider_Color3_B.Value.ToString();

            HSV hSV = RGBToHSV(new RGB(color.R, color.G, color.B));
            Slider_Color2.Value = hSV.H;

            ColorPickerShow.Background = goodColor;
        }

        /// <summary>
        /// Shows raw slider values, so a fractional value such as 127.5 appears as "127.5".
        /// </summary>
        private void UpdateSliderTextBlocks()
        {
            TextBoxInfor_R.Text = Slider_Color3_R.Value.ToString();
            TextBoxInfor_G.Text = Slider_Color3_G.Value.ToString();
            TextBoxInfor_B.Text = Slider_Color3_B.Value.ToString();
        }

        /// <summary>
        /// Casts to int first, so 127.5 shows as "127"; the handlers use this form to keep the
        /// boxes whole numbers.
        /// </summary>
        private void UpdateSliderTextBlocks_ValueChanged()
        {
            TextBoxInfor_R.Text = ((int)Slider_Color3_R.Value).ToString();
            TextBoxInfor_G.Text = ((int)Slider_Color3_G.Value).ToString();
            TextBoxInfor_B.Text = ((int)Slider_Color3_B.Value).ToString();
        }

        /// <summary>
        /// Colors the RadioButtonColorBlock inside a Border; a border holding anything else is left
        /// alone.
        /// </summary>
        private void SetColorForComponent(System.Windows.Controls.Border border, System.Windows.Media.SolidColorBrush color)
        {
            if (border.Child is RadioButtonColorBlock button)
            {
                button.Background = color;
            }
        }
        #endregion

        #region Dialog_Click.cs
        void Dialog_DoneClicked(object sender, EventArgs e)
        {
        }
        /// <summary>
        /// Lets the user pick an image, saves its folder, passes it through ConvertDialog,
        /// then shows the converted file as the background and adds it to the gallery.
        /// </summary>
        private void Button_Click_Add(object sender, RoutedEventArgs e)
        {


            // Picks an image, remembers its folder, rejects files over 500 MiB, passes the file
            // through the convert dialog and, when the dialog confirms, previews the converted
            // file as the background and adds it to the gallery; the device is not sent anything
            // until Apply.
            Microsoft.Win32.OpenFileDialog openFD = new Microsoft.Win32.OpenFileDialog();
            openFD.Filter = "Image files (*.png;*.jpeg;*.jpg;*.bmp)|*.png;*.jpeg;*.jpg;*.bmp";

            // A null or empty saved folder opens the picker in the user's Pictures folder.
            if (strImageVideoFolder == null)
            {
                strImageVideoFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            }
            else if (strImageVideoFolder == "")
            {
                strImageVideoFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            }

            openFD.InitialDirectory = strImageVideoFolder;

            bool? isNull = openFD.ShowDialog();
            // A cancelled picker returns false and ends the handler with nothing changed.
            if (isNull.GetValueOrDefault() == true)
            {
                // 待會要複製的檔案來源路徑
                imagePath = openFD.FileName;

                string? fileExtension = string.Empty;
                fileExtension = System.IO.Path.GetExtension(imagePath).ToLower();

                //判斷副檔名是否為下面組合
                if (fileExtension.Equals(".jpg")
                    || fileExtension.Equals(".jpeg")
                    || fileExtension.Equals(".png")
                    || fileExtension.Equals(".bmp"))
                {
                    if (imagePath != null)
                    {
                        //使用 System.IO.Path.HasExtension() 方法：
                        if (System.IO.Path.HasExtension(imagePath))
                        {
                            // The folder of the picked file is stored so the next pick opens
                            // there; this runs before the size check, so even a rejected file
                            // updates it.
                            strImageVideoFolder = System.IO.Path.GetDirectoryName(imagePath);
                        }
                        else
                        {
                            strImageVideoFolder = imagePath;
                        }

                        //寫入註冊檔
                        settingsManager.SetStringValue("ImageVideoFolder", strImageVideoFolder);

                        // 檢查檔案大小是否超過500MB (500*1024*1024 bytes)
                        long fileSize = 0;
                        // Only opens the file to read its length; a locked or unreadable file
                        // lands in the IOException handler and ends the action.
                        try
                        {
                            using (var fileStream = new FileStream(imagePath, FileMode.Open, FileAccess.Read))
                            {
                                fileSize = fileStream.Length;
                                Console.WriteLine($"{imagePath} fileSize:{fileSize}");
                            }

                            // A 600 MiB file exceeds the 524,288,000-byte limit, so a message is
                            // shown and the dialog never opens.
                            if (fileSize > MaxConvertFileSize)
                            {
                                System.Windows.MessageBox.Show(GallaRo.OEMManager.Current.APP_NAME + ": Failed to load video: Too large");
                                return;
                            }
                        }
                        catch (IOException ex)
                        {
                            Console.WriteLine(GallaRo.OEMManager.Current.APP_NAME + ": An IO exception has been thrown!");
                            Console.WriteLine(ex.ToString());
                            return;
                        }

                        // The dialog gets the device PID and the source path; the output folder is
                        // left to the dialog.
                        var dialog = new SELLANOR.Common.ConvertDialog
                        {
                            DevicePID = strUSB_pid,
                            InputFilePath = imagePath,
                            OutputFolderPath = null // 或設定一個預設值
                        };
                        dialog.ApplyInitialSettings();
                        dialog.DoneClicked += Dialog_DoneClicked;

                        // 獲取主視窗
                        var owner = Window.GetWindow(this);
                        // Without an owning window the dialog keeps its own start position.
                        if (owner != null)
                        {
                            dialog.Owner = owner;

                            // 置中顯示視窗
                            dialog.WindowStartupLocation = WindowStartupLocation.Manual;
                            // Centers the dialog on its owner: with the owner at x 100 and width
                            // 1000 and the dialog 400 wide, Left is 100 + 300 = 400.
                            dialog.Left = owner.Left + (owner.Width - dialog.Width) / 2;
                            dialog.Top = owner.Top + (owner.Height - dialog.Height) / 2;
                        }

                        // 顯示對話框，並取得輸出檔名作為 imagePath
                        if (dialog.ShowDialog() == true)
                        {
                            // From here on imagePath is the converted output, so the preview and
                            // gallery copy use that file, not the original.
                            string convertedFileName = dialog.OutputFileName;

                            // 將 imagePath 更新為 "視窗輸出的檔案"
                            imagePath = convertedFileName;

                            fileExtension = System.IO.Path.GetExtension(imagePath).ToLower();
                        }
                        else
                        {
                            // Cancel clears the waiting state on the device window and leaves the
                            // current background and gallery unchanged.
                            SetOpen_Brightness_Rotation(4);
                            return;
                        }

                        //更新背景
                        SetCalendarBackground(imagePath);

                        // Copies imagePath into the image folder and adds a tile for it; tile mode
                        // 1 makes it selectable and deletable.
                        Add_Mp4Img(1);
                    }
                }
            }
        }


        #region handle Image Files
        /// <summary>
        /// Replaces the preview grid's background with the image cropped to the LCD size; errors
        /// appear in a message box, and a null resize result leaves the old background.
        /// </summary>
        private void SetCalendarBackground(string imagePath)
        {
            try
            {
                var resizedImageBuffer = GarraDor.GACommonMedia.ResizeAndCropImage(imagePath, nLCDDisplayWidth, nLCDDisplayHeight);

                if (resizedImageBuffer != null)
                {
                    var newPictureBrush = new ImageBrush(GarraDor.GACommonMedia.GetImageFromByteArray(resizedImageBuffer));
                    MonthlyCalendar_Grid.Background = newPictureBrush;
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(GallaRo.OEMManager.Current.APP_NAME + ": Error loading image: " + ex.Message, "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Same preview update as SetCalendarBackground, with the same crop and error handling.
        /// </summary>
        private void SetCalendarRadioBackground(string imagePath)
        {
            try
            {
                var resizedImageBuffer = GarraDor.GACommonMedia.ResizeAndCropImage(imagePath, nLCDDisplayWidth, nLCDDisplayHeight);

                if (resizedImageBuffer != null)
                {
                    var newPictureBrush = new ImageBrush(GarraDor.GACommonMedia.GetImageFromByteArray(resizedImageBuffer));
                    MonthlyCalendar_Grid.Background = newPictureBrush;
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(GallaRo.OEMManager.Current.APP_NAME + ": Error loading image: " + ex.Message, "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }
        #endregion
        #region handle Color Format
        /// <summary>
        /// Clamps each channel to 0..255 and formats it as #RRGGBB in upper-case hex; (255, 165, 0)
        /// gives "#FFA500".
        /// </summary>
        static string CalendarColorFormat(int R, int G, int B)
        {
            R = Clamp(R, 0, 255);
            G = Clamp(G, 0, 255);
            B = Clamp(B, 0, 255);

            string hex = string.Format("#{0:X2}{1:X2}{2:X2}", R, G, B);
            return hex;
        }
        /// <summary>
        /// Restricts value to [min, max]; 300 becomes 255 and -5 becomes 0.
        /// </summary>
        static int Clamp(int value, int min, int max)
        {
            if (value < min)
                return min;
            if (value > max)
                return max;
            return value;
        }
        #endregion
        /// <summary>
        /// Applies the swatch color to the active target's button and brush, redraws, and saves it
        /// as #RRGGBB; then, when a different gallery tile was clicked, moves the lock to it,
        /// previews it, saves its path and sends it to the device.
        /// </summary>
        private void Button_Click_Apply(object sender, RoutedEventArgs e)
        {
            var brushString = "#FFFFFF";
            // The swatch background must be a SolidColorBrush; every handler that sets it uses
            // one.
            var goodColor = (System.Windows.Media.SolidColorBrush?)ColorPickerShow.Background;
            var color0 = goodColor.Color.R;
            var color1 = goodColor.Color.G;
            var color2 = goodColor.Color.B;
            brushString = CalendarColorFormat(color0, color1, color2);



            // With no target flag set, no button changes and no color is saved, but the gallery
            // step below still runs.
            if (setMonthColorBtn)
            {
                RadioBtn_M.Background = goodColor;
            }
            else if (setYearColorBtn)
            {
                RadioBtn_Y.Background = goodColor;
            }
            else if (setWeekColorBtn)
            {
                RadioBtn_W.Background = goodColor;
            }
            else if (setDayColorBtn)
            {
                RadioBtn_D.Background = goodColor;
            }
            else if (setTodayColorBtn)
            {
                RadioBtn_T.Background = goodColor;
            }

            // 更新后的日历图像
            if (setMonthColorBtn)
            {
                // Month text color; the calendar is redrawn and sent to the device before the
                // setting is saved.
                ThisMonthBrush = goodColor;
                UpdateSliderTextBlocks();
                UpdateCalendar(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day);
                if (settingsManager != null)
                {
                    settingsManager.SetStringValue("MonthColor", brushString);
                }
            }
            else if (setYearColorBtn)
            {
                ThisYearBrush = goodColor;
                UpdateCalendar(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day);
                UpdateSliderTextBlocks();
                if (settingsManager != null)
                {
                    settingsManager.SetStringValue("YearColor", brushString);
                }
            }
            else if (setWeekColorBtn)
            {
                ThisWeekBrush = goodColor;
                UpdateCalendar(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day);
                UpdateSliderTextBlocks();
                if (settingsManager != null)
                {
                    settingsManager.SetStringValue("WeekColor", brushString);
                }
            }
            else if (setDayColorBtn)
            {
                // Day color covers three brushes, matching how ReadRegistryColor loads the stored
                // DayColor.
                PreviousMonthBrush = goodColor;
                ThisDayBrush = goodColor;
                NextMonthBrush = goodColor;
                UpdateCalendar(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day);
                UpdateSliderTextBlocks();
                if (settingsManager != null)
                {
                    settingsManager.SetStringValue("DayColor", brushString);
                }
            }
            else if (setTodayColorBtn)
            {
                int daysInMonth = DateTime.DaysInMonth(setcurrentDate.Year, setcurrentDate.Month);
                int keepDay = setcurrentDate.Day;
                int firstDayOfWeek = (int)new DateTime(setcurrentDate.Year, setcurrentDate.Month, 1).DayOfWeek;

                // Today's highlight fill; saved as TodayColor.
                TodayBrush = goodColor;
                UpdateCalendar(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day);
                UpdateSliderTextBlocks();

                if (settingsManager != null)
                {
                    settingsManager.SetStringValue("TodayColor", brushString);
                }
            }

            // Same tile as the locked one, or no tile ever clicked (both null): the background is
            // left as is.
            if(radioButtonOd == radioButtonNw)
            {
                return;
            }

            // radioButtonNw stays null until a gallery tile is clicked, so Apply then leaves the
            // background and lock state alone; clicking "None" in the XAML also sets it.
            if (radioButtonNw == null)
                return;

            // The previous lock owner gets its delete overlay back (or the non-deletable look for
            // default files).
            if (radioButtonOd != null)
                SetTileLockState(radioButtonOd, 1);

            // Locks the new tile; with BkInt at 1 its delete handler is also removed.
            SetTileLockState(radioButtonNw, 2);
            // The new tile becomes the locked one; later clicks on it alone no longer change the
            // background.
            radioButtonOd = radioButtonNw; 

            // The Tag holds the full image path set by AddBackgroundTile; it is saved to the registry and sent
            // to the device as the new background.
            if (radioButtonOd.Tag != null)
            {

                // The Tag holds the full path given to AddBackgroundTile.
                string str = radioButtonOd.Tag.ToString();
                Console.WriteLine("radioButtonOd " + str);
                SetCalendarBackground(str);
                // Only a non-empty path is saved, so LoadSettings reloads this file next time.
                if (!string.IsNullOrEmpty(str))
                {
                    settingsManager.SetStringValue("CalendarBGImageFile", str);
                }
                // The result is ignored: a failed send still leaves the path saved and the lock
                // moved.
                PlayBGFile(str, nLCDDisplayWidth, nLCDDisplayHeight);
            }
            else
            {
                Console.WriteLine("File Tag is null");
            }
        }

        /// <summary>
        /// Switches a gallery tile's overlay: 1 unlocks it (unchecked, delete style or the
        /// no-delete style for default files, delete handler attached once), 2 locks it (lock
        /// style, and the delete handler removed when BkInt is 1).
        /// </summary>
        private void SetTileLockState(RadioButton R, int i)
        {
            var g = R.Content as Grid;
            // Tiles built by AddBackgroundTile hold a Grid whose second child is the overlay RadioButton; any
            // other content is left untouched.
            if (g != null && g.Children.Count >= 2)
            {
                var temp = g.Children[1] as RadioButton;
                if (temp != null)
                {
                    // Removing the handler before adding it keeps a tile that is unlocked twice
                    // from deleting once per stacked handler.
                    if (i == 1)
                    {
                        R.IsChecked = false;
                        // A path containing "Default_" anywhere gets the style without a delete
                        // control.
                        temp.Style = (Style)FindResource(temp.Tag.ToString().IndexOf("Default_") != -1 ? "RadioButton-LCD-LISTImageDeleteNull" : "RadioButton-LCD-LISTImageDelete");
                        temp.Click -= RadioButton_Click_DeleteImg;
                        temp.Click += RadioButton_Click_DeleteImg;
                    }
                    else if (i == 2)
                    {
                        // The lock style replaces the delete look; the handler is removed only
                        // when BkInt is 1, which any tile click sets.
                        temp.Style = (Style)FindResource("RadioButton-LCD-LISTImageLock");
                        if (BkInt == 1)
                        {
                            temp.Click -= RadioButton_Click_DeleteImg;
                        }
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Sends the rendered grid to the OSD layer when filesOSD has entries, and otherwise sends
        /// the grid through PlayEmptyFile; any exception is swallowed.
        /// </summary>
        private async void OSDTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                // A null or empty filesOSD takes the PlayEmptyFile branch.
                if (filesOSD != null && filesOSD.Length > 0)
                {
                    var imageBytes = await GetCalendarToImageBytesAsync();
                    if (imageBytes != null)
                    {
                        SendImageToLCD(imageBytes);
                    }
                }
                else
                {
                    // Sends the current grid rendering without the visibility check used on the
                    // other branch.
                    PlayEmptyFile();
                }
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// Walks up through UserControl parents and returns false as soon as one is not Visible.
        /// </summary>
        public static bool IsUserControlVisible(UserControl control)
        {
            // The walk ends at the first parent that is not a UserControl, such as a Grid, and
            // then returns true, so hidden ancestors above that point are not checked.
            while (control != null)
            {
                if (control.Visibility != Visibility.Visible) // 確認可見性
                {
                    return false; // 只要有一層是 Hidden 或 Collapsed，直接回傳 false
                }

                // 向上檢查父層
                if (control.Parent is not UIElement parent)
                {
                    break; // 找不到父層，結束檢查
                }

                // A parent that is a UIElement but not a UserControl becomes null here, which ends
                // the loop.
                control = parent as UserControl;
            }

            return true;
        }

        /// <summary>
        /// Renders the preview grid at the LCD size to PNG bytes, or returns null when this control
        /// or the grid is not visible.
        /// </summary>
        private async Task<byte[]> GetCalendarToImageBytesAsync()
        {
            // Null here tells OSDTimer_Tick to send nothing.
            if (!IsUserControlVisible(this))
            {
                return null;
            }

            if (MonthlyCalendar_Grid.IsVisible)
            {
                // Yields until the dispatcher has handled Render-priority work, so pending layout
                // and rendering are done before the capture.
                await this.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render);

                // Fixed to the LCD pixel size at 96 dpi, so the output matches the device frame
                // whatever the on-screen scaling.
                RenderTargetBitmap renderBitmap = new RenderTargetBitmap(
                    nLCDDisplayWidth, nLCDDisplayHeight, 96, 96, PixelFormats.Default);

                renderBitmap.Render(MonthlyCalendar_Grid);

                PngBitmapEncoder encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(renderBitmap));

                using (MemoryStream outStream = new MemoryStream())
                {
                    encoder.Save(outStream);
                    return outStream.ToArray();
                }
            }

            return null;
        }
        /// <summary>
        /// Encodes a rendered bitmap as PNG bytes in memory.
        /// </summary>
        private byte[] SaveRenderTargetBitmapAsPng(System.Windows.Media.Imaging.RenderTargetBitmap renderBitmap)
        {
            // PNG 格式編碼
            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(renderBitmap));

            using (MemoryStream outStream = new MemoryStream())
            {
                encoder.Save(outStream);
                return outStream.ToArray();
            }

        }

        /// <summary>
        /// Sends PNG bytes to the OSD layer and, when needUpdate is true, also writes them to
        /// CalendarTemp.png in the config folder and into the settings key so LoadSettings can
        /// resend them. The send runs without the Status() check the other send paths make.
        /// </summary>
        private void SendImageToLCD(byte[] imageBytes, bool needUpdate = false)
        {
            lCurrentQueueSN = _messenger.SendOSDDataBuf(imageBytes);

            if (needUpdate)
            {
                // SAVE TO DISK temp and save to register
                string fileName = "CalendarTemp.png";
                string fileExtension = "png";
                // A fixed file name, so each saved update overwrites the previous temp file.
                string strConvertTempFilePath = System.IO.Path.Combine(GallaRo.AppLocalPaths.ConfigFolder, fileName);
                GarraDor.GACommonMedia.SaveBufferAsImage(imageBytes, strConvertTempFilePath, fileExtension);
                // Saving the bytes is what makes LoadSettings resend this image on the next start.
                if (settingsManager != null)
                {
                    settingsManager.SetBinaryValue("CalendarOSDImageBuffer", imageBytes);
                }
            }
        }

        #region Color Picker
        /// <summary>
        /// Returns a copy of the color-block brush inside ColorBlock_Border, or the shared red
        /// brush when the border holds something else.
        /// </summary>
        private System.Windows.Media.SolidColorBrush GetSelectedColorFromColorPicker()
        {
            if (ColorBlock_Border.Child is RadioButtonColorBlock borderColor)
            {
                var color1 = new System.Windows.Media.SolidColorBrush((borderColor.Background as System.Windows.Media.SolidColorBrush).Color);
                return color1;
            }
            return System.Windows.Media.Brushes.Red; // 預設回傳紅色
        }
        #endregion

        

        #region Color Setting
        //日曆 顏色設定
        private void SetMonthColor(object sender, RoutedEventArgs e)
        {
            // Makes month the active target: shows the picker, shades its row, and loads the month
            // button's current color into the sliders, text boxes, swatch and hue slider.
            Picker1.Visibility = Visibility.Visible;

            // The flag is set before the sliders change, so their ValueChanged handler also
            // updates the swatch.
            setMonthColorBtn = true;
            if (setMonthColorBtn)
            {
                setYearColorBtn = false;
                setWeekColorBtn = false;
                setDayColorBtn = false;
                setTodayColorBtn = false;
                System.Windows.Media.Color colorEnabled = System.Windows.Media.Color.FromArgb(255, 42, 42, 42);
                Component1.Background = new System.Windows.Media.SolidColorBrush(colorEnabled);

                System.Windows.Media.Color colorDisabled = System.Windows.Media.Color.FromArgb(255, 0, 0, 0);
                Component2.Background = new System.Windows.Media.SolidColorBrush(colorDisabled);
                Component3.Background = new System.Windows.Media.SolidColorBrush(colorDisabled);
                Component4.Background = new System.Windows.Media.SolidColorBrush(colorDisabled);
                Component5.Background = new System.Windows.Media.SolidColorBrush(colorDisabled);

                // The button background must be a SolidColorBrush; ReadRegistryColor and Apply
                // always set one.
                var goodColor = (System.Windows.Media.SolidColorBrush)RadioBtn_M.Background;
                var color0 = goodColor.Color.R;
                var color1 = goodColor.Color.G;
                var color2 = goodColor.Color.B;
                Slider_Color3_R.Value = color0;
                Slider_Color3_G.Value = color1;
                Slider_Color3_B.Value = color2;

                TextBoxInfor_R.Text = ((int)Slider_Color3_R.Value).ToString();
                TextBoxInfor_G.Text = ((int)Slider_Color3_G.Value).ToString();
                TextBoxInfor_B.Text = ((int)Slider_Color3_B.Value).ToString();

                ColorPickerShow.Background = goodColor;

                // Hue is derived from the loaded color so the hue slider points at the same color.
                HSV hSV = RGBToHSV(new RGB(color0, color1, color2));
                Slider_Color2.Value = hSV.H;
            }
        }
        private void SetYearColor(object sender, RoutedEventArgs e)
        {
            // Same steps as SetMonthColor with year as the target and its row shaded.
            Picker1.Visibility = Visibility.Visible;

            setYearColorBtn = true;
            if (setYearColorBtn)
            {
                setMonthColorBtn = false;
                setWeekColorBtn = false;
                setDayColorBtn = false;
                setTodayColorBtn = false;
                System.Windows.Media.Color colorEnabled = System.Windows.Media.Color.FromArgb(255, 42, 42, 42);
                Component2.Background = new System.Windows.Media.SolidColorBrush(colorEnabled);

                System.Windows.Media.Color colorDisabled = System.Windows.Media.Color.FromArgb(255, 0, 0, 0);
                Component1.Background = new System.Windows.Media.SolidColorBrush(colorDisabled);
                Component3.Background = new System.Windows.Media.SolidColorBrush(colorDisabled);
                Component4.Background = new System.Windows.Media.SolidColorBrush(colorDisabled);
                Component5.Background = new System.Windows.Media.SolidColorBrush(colorDisabled);

                var goodColor = (System.Windows.Media.SolidColorBrush)RadioBtn_Y.Background;
                var color0 = goodColor.Color.R;
                var color1 = goodColor.Color.G;
                var color2 = goodColor.Color.B;
                Slider_Color3_R.Value = color0;
                Slider_Color3_G.Value = color1;
                Slider_Color3_B.Value = color2;

                TextBoxInfor_R.Text = ((int)Slider_Color3_R.Value).ToString();
                TextBoxInfor_G.Text = ((int)Slider_Color3_G.Value).ToString();
                TextBoxInfor_B.Text = ((int)Slider_Color3_B.Value).ToString();

                
                ColorPickerShow.Background = goodColor;

                HSV hSV = RGBToHSV(new RGB(color0, color1, color2));
                Slider_Color2.Value = hSV.H;
            }
        }
        private void SetWeekColor(object sender, RoutedEventArgs e)
        {
            // Same steps with week as the target.
            Picker1.Visibility = Visibility.Visible;

            setWeekColorBtn = true;
            if (setWeekColorBtn)
            {
                setMonthColorBtn = false;
                setYearColorBtn = false;
                setDayColorBtn = false;
                setTodayColorBtn = false;
                System.Windows.Media.Color colorEnabled = System.Windows.Media.Color.FromArgb(255, 42, 42, 42);
                Component3.Background = new System.Windows.Media.SolidColorBrush(colorEnabled);

                System.Windows.Media.Color colorDisabled = System.Windows.Media.Color.FromArgb(255, 0, 0, 0);
                Component1.Background = new System.Windows.Media.SolidColorBrush(colorDisabled);
                Component2.Background = new System.Windows.Media.SolidColorBrush(colorDisabled);
                Component4.Background = new System.Windows.Media.SolidColorBrush(colorDisabled);
                Component5.Background = new System.Windows.Media.SolidColorBrush(colorDisabled);

                var goodColor = (System.Windows.Media.SolidColorBrush)RadioBtn_W.Background;
                var color0 = goodColor.Color.R;
                var color1 = goodColor.Color.G;
                var color2 = goodColor.Color.B;
                Slider_Color3_R.Value = color0;
                Slider_Color3_G.Value = color1;
                Slider_Color3_B.Value = color2;

                TextBoxInfor_R.Text = ((int)Slider_Color3_R.Value).ToString();
                TextBoxInfor_G.Text = ((int)Slider_Color3_G.Value).ToString();
                TextBoxInfor_B.Text = ((int)Slider_Color3_B.Value).ToString();

                ColorPickerShow.Background = goodColor;

                HSV hSV = RGBToHSV(new RGB(color0, color1, color2));
                Slider_Color2.Value = hSV.H;
            }
        }
        private void SetDayColor(object sender, RoutedEventArgs e)
        {
            // Same steps with day as the target; the loaded color is the one shared by the
            // previous, current and next month brushes.
            Picker1.Visibility = Visibility.Visible;

            setDayColorBtn = true;
            if (setDayColorBtn)
            {
                setMonthColorBtn = false;
                setYearColorBtn = false;
                setWeekColorBtn = false;
                setTodayColorBtn = false;
                System.Windows.Media.Color colorEnabled = System.Windows.Media.Color.FromArgb(255, 42, 42, 42);
                Component4.Background = new System.Windows.Media.SolidColorBrush(colorEnabled);

                System.Windows.Media.Color colorDisabled = System.Windows.Media.Color.FromArgb(255, 0, 0, 0);
                Component1.Background = new System.Windows.Media.SolidColorBrush(colorDisabled);
                Component2.Background = new System.Windows.Media.SolidColorBrush(colorDisabled);
                Component3.Background = new System.Windows.Media.SolidColorBrush(colorDisabled);
                Component5.Background = new System.Windows.Media.SolidColorBrush(colorDisabled);

                var goodColor = (System.Windows.Media.SolidColorBrush)RadioBtn_D.Background;
                var color0 = goodColor.Color.R;
                var color1 = goodColor.Color.G;
                var color2 = goodColor.Color.B;
                Slider_Color3_R.Value = color0;
                Slider_Color3_G.Value = color1;
                Slider_Color3_B.Value = color2;

                TextBoxInfor_R.Text = ((int)Slider_Color3_R.Value).ToString();
                TextBoxInfor_G.Text = ((int)Slider_Color3_G.Value).ToString();
                TextBoxInfor_B.Text = ((int)Slider_Color3_B.Value).ToString();

                ColorPickerShow.Background = goodColor;

                HSV hSV = RGBToHSV(new RGB(color0, color1, color2));
                Slider_Color2.Value = hSV.H;
            }
        }
        private void SetTodayColor(object sender, RoutedEventArgs e)
        {
            // Same steps with today's highlight as the target.
            Picker1.Visibility = Visibility.Visible;

            setTodayColorBtn = true;
            if (setTodayColorBtn)
            {
                setMonthColorBtn = false;
                setYearColorBtn = false;
                setWeekColorBtn = false;
                setDayColorBtn = false;
                System.Windows.Media.Color colorEnabled = System.Windows.Media.Color.FromArgb(255, 42, 42, 42);
                Component5.Background = new System.Windows.Media.SolidColorBrush(colorEnabled);

                System.Windows.Media.Color colorDisabled = System.Windows.Media.Color.FromArgb(255, 0, 0, 0);
                Component1.Background = new System.Windows.Media.SolidColorBrush(colorDisabled);
                Component2.Background = new System.Windows.Media.SolidColorBrush(colorDisabled);
                Component3.Background = new System.Windows.Media.SolidColorBrush(colorDisabled);
                Component4.Background = new System.Windows.Media.SolidColorBrush(colorDisabled);

                var goodColor = (System.Windows.Media.SolidColorBrush)RadioBtn_T.Background;
                var color0 = goodColor.Color.R;
                var color1 = goodColor.Color.G;
                var color2 = goodColor.Color.B;
                Slider_Color3_R.Value = color0;
                Slider_Color3_G.Value = color1;
                Slider_Color3_B.Value = color2;

                TextBoxInfor_R.Text = ((int)Slider_Color3_R.Value).ToString();
                TextBoxInfor_G.Text = ((int)Slider_Color3_G.Value).ToString();
                TextBoxInfor_B.Text = ((int)Slider_Color3_B.Value).ToString();

                ColorPickerShow.Background = goodColor;

                HSV hSV = RGBToHSV(new RGB(color0, color1, color2));
                Slider_Color2.Value = hSV.H;
            }
        }
        #endregion

        #region all Update Colors
        private void UpdateYearSliderTextBlocks()
        {
            // Shows raw slider values without rounding, like UpdateSliderTextBlocks.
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

        /// <summary>
        /// Single click only marks the tile as pending; Apply decides whether it becomes the
        /// background.
        /// </summary>
        private void RadioButton_Click_BkImg(object sender, RoutedEventArgs e)
        {
            BkInt = 1;
            radioButtonNw = (RadioButton)sender;
        }
        /// <summary>
        /// Double click marks the tile and applies at once, including any pending color change for
        /// the active target.
        /// </summary>
        private void RadioButton_DoubleClick_BkImg(object sender, RoutedEventArgs e)
        {
            BkInt = 1;
            radioButtonNw = (RadioButton)sender;
            // Apply is called with null sender and arguments; it reads neither.
            Button_Click_Apply(null, null);
        }
        /// <summary>
        /// Copies the current imagePath into the image folder, replacing a file with the same name,
        /// and adds a gallery tile for the copy. Copy errors are only logged.
        /// </summary>
        private void Add_Mp4Img(int i)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();

            string strImagePath = imagePath;
            string strPhotoSource = imagePath;
            string strTargetDir = _ImagePath_now;

            // 複製文件
            try
            {
                // Creates the image folder on first use so the copy target exists.
                if (!Directory.Exists(strTargetDir))
                {
                    Directory.CreateDirectory(strTargetDir);
                }

                string imageName = System.IO.Path.GetFileName(strImagePath);
                // The tile path is set before the copy runs, so if the copy fails the tile still
                // points at the target path.
                strPhotoSource = System.IO.Path.Combine(strTargetDir, imageName);
                // Copying into the gallery folder means the tile survives if the source file
                // moves.
                File.Copy(strImagePath, strPhotoSource, true);

                Console.WriteLine("Image copied successfully.");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
            }
            System.Windows.Controls.Image p0 = new System.Windows.Controls.Image();
            // Only mode 1 loads a picture into the tile; any other value adds a tile with an empty
            // image.
            if (i == 1)
            {
                BitmapImage bitimg = new BitmapImage();
                bitimg.BeginInit();
                // OnLoad reads the file fully during EndInit, so the file is not held open.
                bitimg.CacheOption = BitmapCacheOption.OnLoad;
                bitimg.UriSource = new Uri(strPhotoSource);
                bitimg.EndInit();

                p0.Source = bitimg;
            }
            // Same tile builder as the folder scan, in selectable mode 1.
            AddBackgroundTile(UniformGrid_Img, p0, 1, strPhotoSource);

            stopwatch.Stop();
            Console.WriteLine($"Add_Mp4Img({i}) Execution time: {stopwatch.ElapsedMilliseconds} Milliseconds");
        }
        private void AddBackgroundTile(UniformGrid u, System.Windows.Controls.Image image, int i, string Pn, bool b = false)
        {
            // Builds a gallery tile: an outer selectable RadioButton tagged with the path,
            // containing an 88 by 88 Grid with the thumbnail and an overlay RadioButton that shows
            // delete, no-delete or lock. A path equal to the saved background becomes the locked
            // tile.
            RadioButton r = new RadioButton();
            r.Style = (Style)FindResource("RadioButton-LCD-LISTImage");
            r.Tag = Pn;
            // Any occurrence of "Default_" in the full path marks the file as built in.
            bool isDefault = Pn.IndexOf("Default_") == -1 ? false : true;

            if (i == 1)
            {
                r.Click += RadioButton_Click_BkImg;
                r.MouseDoubleClick += RadioButton_DoubleClick_BkImg;
            }

            // The overlay is the Grid's second child; SetTileLockState depends on that order.
            RadioButton R = new RadioButton();
            R.Style = (Style)FindResource("RadioButton-LCD-LISTImageDelete");
            R.Tag = Pn;
            // Built-in files get the overlay without a delete control.
            if (isDefault)
            {
                R.Style = (Style)FindResource("RadioButton-LCD-LISTImageDeleteNull");
            }

            // Case-insensitive and trimmed, so a path that differs only in case from the saved
            // background still becomes the locked tile, and radioButtonOd points at it.
            if ((R.Tag.ToString().Trim()).Equals(strCalendarBGImageFile.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                R.Style = (Style)FindResource("RadioButton-LCD-LISTImageLock");
                radioButtonOd = r;
            }
            // The locked tile gets no delete handler, so the active background cannot be deleted
            // from its tile.
            if (i == 1 && radioButtonOd != r)
            {
                R.Click += RadioButton_Click_DeleteImg;
            }
            image.HorizontalAlignment = HorizontalAlignment.Center;
            image.VerticalAlignment = VerticalAlignment.Center;
            image.Stretch = System.Windows.Media.Stretch.Uniform;

            // The thumbnail is capped at 80 by 80, leaving a 4 px margin inside the 88 by 88 cell.
            image.MaxWidth = 80;
            image.MaxHeight = 80;
            Grid grid = new Grid
            {
                Width = 88,
                Height = 88
            };
            // Image is added first and the overlay second, on top of it.
            grid.Children.Add(image);
            grid.Children.Add(R);
            r.Content = grid;
            u.Children.Add(r);
        }

        /// <summary>
        /// Deletes a gallery file and rebuilds the gallery; files whose name starts with "Default_"
        /// are never deleted.
        /// </summary>
        public void RadioButton_Click_DeleteImg(object sender, RoutedEventArgs e)
        {
            string st = ((RadioButton)sender).Tag.ToString();
            // The check is on the file name, while tile styling looks for "Default_" anywhere in
            // the path.
            if (!Path.GetFileName(st).StartsWith("Default_"))
            {
                // Emptying imageFiles lets the FindPage_Img guard pass so the rescan runs.
                imageFiles = new string[0];
                UniformGrid_Img.Children.Clear();
                // The tiles are cleared before the delete; a failed delete throws out of the
                // handler and leaves the gallery empty.
                File.Delete(st);
                FindPage_Img();
            }
        }

        /// <summary>
        /// Rebuilds the gallery from the image folder unless imageFiles already has entries.
        /// </summary>
        public void FindPage_Img()
        {
            // Nothing in this class fills imageFiles, so in practice every call rescans.
            if (imageFiles.Length > 0)
            {
                return;
            }
            else
            {
                Stopwatch stopwatch = Stopwatch.StartNew();
                StartCreateImageThumbnailList(_ImagePath_now, _LcdUIImageCollection_now, _LcdUIImageCache_now);

                stopwatch.Stop();
                Console.WriteLine($"Calendar:FindPage_Img() Execution time: {stopwatch.ElapsedMilliseconds} Milliseconds");
            }
        }
        /// <summary>
        /// Runs the tab's action once per change of tab: tab Tag 0 rebuilds the gallery, and other
        /// tags do nothing.
        /// </summary>
        private void TabItem_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Clicking the tab that is already current does nothing.
            if (tabItem == (TabItem)sender)
            {
                return;
            }

            tabItem = (TabItem)sender;
            // The tab Tag must convert to an int; a missing Tag converts to 0.
            int i = System.Convert.ToInt32(((TabItem)sender).Tag);

            switch (i)
            {
                case 0:
                    FindPage_Img();
                    break;
                default:
                    break;
            }
        }

        private void Slider_Color3_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            //接收其他通知 如果都是False 就不用通知
            if (setMonthColorBtn || setYearColorBtn || setWeekColorBtn || setDayColorBtn || setTodayColorBtn)
            {
                //RGB
                double doubR = Slider_Color3_R.Value;
                double doubG = Slider_Color3_G.Value;
                double doubB = Slider_Color3_B.Value;
                //text
                TextBoxInfor_R.Text = ((int)Slider_Color3_R.Value).ToString();
                // Only while a color target is selected: the R, G and B boxes follow the sliders
                // as whole numbers and the swatch shows the new color.
                TextBoxInfor_G.Text = ((int)Slider_Color3_G.Value).ToString();
                TextBoxInfor_B.Text = ((int)Slider_Color3_B.Value).ToString();

                //RGB
                var goodColor = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb((byte)doubR, (byte)doubG, (byte)doubB));
                // The cast to byte truncates, so a slider value of 127.9 gives channel 127.
                ColorPickerShow.Background = goodColor;
            }
        }

        /// <summary>
        /// Last color picked through the hue slider, starting as white; SetLcdColor writes it back
        /// to the RGB sliders.
        /// </summary>
        private double InforColorH;
        private byte InforColorR = 255;
        private byte InforColorG = 255;
        private byte InforColorB = 255;

        private void Slider_Color3_H_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Hue becomes a fully saturated, full-value color through SetLcdColor.
            double doubleH = ((Slider)sender).Value;
            SetLcdColor(20, 0, 0.0, doubleH);
        }

        /// <summary>
        /// With from equal to 20 it converts the hue at saturation 1 and value 1 to RGB and shows
        /// it in the sliders, text boxes and swatch; for any from it then writes the stored
        /// InforColor values back to the RGB sliders.
        /// </summary>
        private void SetLcdColor(int from, int rgb, double v, double h)
        {
            if (from == 20)
            {
                // The RGB handlers are detached while the three sliders change, so three
                // ValueChanged events do not each rebuild the swatch from a half-updated color.
                Slider_Color3_R.ValueChanged -= Slider_Color3_ValueChanged;
                Slider_Color3_G.ValueChanged -= Slider_Color3_ValueChanged;
                Slider_Color3_B.ValueChanged -= Slider_Color3_ValueChanged;
                // Saturation and value are fixed at 1, so the hue slider only yields fully
                // saturated colors, never grays or dark shades.
                RGB rgbA = HSVToRGB(new HSV(h, 1.0, 1.0));
                Slider_Color3_R.Value = InforColorR = (byte)rgbA.R;
                Slider_Color3_G.Value = InforColorG = (byte)rgbA.G;
                Slider_Color3_B.Value = InforColorB = (byte)rgbA.B;
                TextBoxInfor_R.Text = InforColorR + "";
                TextBoxInfor_G.Text = InforColorG + "";
                TextBoxInfor_B.Text = InforColorB + "";
                ColorPickerShow.Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, InforColorR, InforColorG, InforColorB));
                // Reattached after all three channels are set, so the next user edit of a slider
                // is handled again.
                Slider_Color3_R.ValueChanged += Slider_Color3_ValueChanged;
                Slider_Color3_G.ValueChanged += Slider_Color3_ValueChanged;
                Slider_Color3_B.ValueChanged += Slider_Color3_ValueChanged;
            }

            // Writes the stored color again; when the sliders already hold these values nothing
            // changes.
            Slider_Color3_R.Value = (byte)InforColorR;
            Slider_Color3_G.Value = (byte)InforColorG;
            Slider_Color3_B.Value = (byte)InforColorB;
        }
        private void Border_MouseDownBrightness_Rotation(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Border Tags in the XAML: 1 brightness, 2 rotation, 4 close.
            int iTag = System.Convert.ToInt32((sender as Border).Tag);
            SetOpen_Brightness_Rotation(iTag);
        }

        /// <summary>
        /// Forwards a brightness, rotation or waiting request to the main window chosen by _Style,
        /// fetching it from application properties first when not cached. PlayBGFile passes 3
        /// before a send, and 4 comes after an acknowledgement or a cancelled dialog.
        /// </summary>
        private void SetOpen_Brightness_Rotation(int i)
        {
            // The choice is by style, not by which window the PID bound.
            switch (_Style)
            {
                case 4:
                {
                    if (atlasLCDMain == null)
                    {
                        atlasLCDMain = (AtlasLCDMain)Application.Current.Properties["AtlasLCDMain"];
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
                        auraLCDMain = (AuraLCDMain)Application.Current.Properties["AuraLCDMain"];
                    }

                    if (auraLCDMain != null)
                    {
                        auraLCDMain.Open_Brightness_Rotation_Waiting(i);
                    }
                    break;
                }
                case 9:
                {
                    if (AIauraLCDMain == null)
                    {
                        AIauraLCDMain = (AIAuraLCDMain)Application.Current.Properties["AIAuraLCDMain"];
                    }

                    if (AIauraLCDMain != null)
                    {
                        AIauraLCDMain.Open_Brightness_Rotation_Waiting(i);
                    }
                    break;
                }
                case 2:
                {
                    if (boreasLCDMain == null)
                    {
                        boreasLCDMain = (BoreasLCDMain)Application.Current.Properties["BoreasLCDMain"];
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
                        chioneLCD5Main = (ChioneLCD5Main)Application.Current.Properties["ChioneLCD5Main"];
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
                        chioneLCD6Main = (ChioneLCD6Main)Application.Current.Properties["ChioneLCD6Main"];
                    }

                    if (chioneLCD6Main != null)
                    {
                        chioneLCD6Main.Open_Brightness_Rotation_Waiting(i);
                    }
                    break;
                }
                // Styles 1, 7, 8 and any other value go to chioneLCDMain; when it is not
                // registered, the request is dropped.
                default:
                {
                        if (chioneLCDMain == null)
                        {
                            chioneLCDMain = (ChioneLCDMain)Application.Current.Properties["ChioneLCDMain"];
                        }

                        if (chioneLCDMain != null)
                        {
                            chioneLCDMain.Open_Brightness_Rotation_Waiting(i);
                        }
                        break;
                }
            }
        }

        #region LoadImageFile
        /// <summary>
        /// Rebuilds the gallery in two passes: add a tile per image file with its cached or
        /// placeholder thumbnail, then decode missing thumbnails at most five at a time off the UI
        /// thread and update each tile and tooltip. It is async void, so an exception, for example
        /// from a missing folder, is not passed back to FindPage_Img.
        /// </summary>
        private async void StartCreateImageThumbnailList(string folderPath,ObservableCollection<ImageData> imageCollection, Dictionary<string, ImageData> imageCache)
        {
            // Perform heavy I/O operations on a background thread
            string[] supportedExtensions = { "*.png", "*.jpg", "*.jpeg", "*.bmp" };
            // Folder enumeration runs on the thread pool; Distinct keeps a file listed once even
            // if two patterns return it.
            List<string> files = await Task.Run(() =>
                supportedExtensions.SelectMany(ext => Directory.EnumerateFiles(folderPath, ext, SearchOption.TopDirectoryOnly)).Distinct().ToList());

            // Clear UI Collections on the UI thread
            await Dispatcher.InvokeAsync(() =>
            {
                // Clearing happens before any tile is added, so old tiles never mix with the new
                // list.
                imageCollection.Clear();
                UniformGrid_Img.Children.Clear();
            });

            Console.WriteLine($"ZUS CAST: Calendar: StartCreateImageThumbnailList: Found {files.Count} files in {folderPath}");

            // Create placeholder-- async task img of fail
            var placeholderImageSource = new BitmapImage(new Uri("pack://application:,,,/Img/Common/IMG_placeholder.png"));

            // add placeholder images to UI
            HashSet<string> processedFiles = new HashSet<string>();
            // Files are added one at a time through the dispatcher, so tiles appear in the order
            // the folder listing returned them.
            foreach (var file in files)
            {
                // Add returns false for a path already seen in this scan, so a repeated path is
                // skipped.
                if (!processedFiles.Add(file))
                {
                    continue;
                }

                // check file is in the catch data
                if (!imageCache.TryGetValue(file, out var imageData))
                {
                    // create image data
                    imageData = new ImageData
                    {
                        ImagePath = file,
                        IsDataLoaded = false,
                        Thumbnail = placeholderImageSource
                    };
                    // New entries carry the placeholder, so a tile built before decoding still
                    // shows something.
                    imageCache[file] = imageData;
                }


                // Tile work is done on the UI thread because UniformGrid_Img can only be changed
                // there.
                await Dispatcher.InvokeAsync(() =>
                {
                    var checkUI = UniformGrid_Img.Children
                        .OfType<RadioButton>()
                        .FirstOrDefault(rb => (rb.Tag as string) == file);
                    // Tiles are found by the path in their Tag; a tile already present is reused
                    // and only gets its thumbnail refreshed.
                    if (checkUI == null)
                    {
                        var newImage = new System.Windows.Controls.Image
                        {
                            Source = imageData.IsDataLoaded ? imageData.Thumbnail : placeholderImageSource,
                            Stretch = System.Windows.Media.Stretch.Uniform
                        };
                        AddBackgroundTile(UniformGrid_Img, newImage, 1, file);
                    }
                    else
                    {
                        // A cached thumbnail replaces the placeholder on an existing tile at once,
                        // with no decode.
                        if (imageData.IsDataLoaded)
                        {
                            var grid = checkUI.Content as System.Windows.Controls.Grid;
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

                    // Cache entries are shared objects, so Contains stops the same entry being
                    // added twice.
                    if (!imageCollection.Contains(imageData))
                    {
                        imageCollection.Add(imageData);
                    }
                });
            }
            
            // After all visuals are added, load images in the background
            var semaphore = new SemaphoreSlim(5); // 同時執行的最大數量
            // Second pass over all files; only entries not yet loaded are decoded.
            await Task.WhenAll(files.Select(async file =>
            {
                // At most five thumbnails decode at the same time, limiting memory and thread-pool
                // load.
                await semaphore.WaitAsync();
                try
                {
                    if (imageCache.TryGetValue(file, out var imageData) && !imageData.IsDataLoaded)
                    {
                        // Decoding runs on the thread pool; LoadImageFile also posts its own tile
                        // update, so each tile is updated twice with the same thumbnail.
                        await Task.Run(() => LoadImageFile(file, imageCache[file], 80));
                        // The tooltip shows the thumbnail size LoadImageFile stored, not the
                        // source size.
                        await Dispatcher.InvokeAsync(() =>
                        {
                            var existing = UniformGrid_Img.Children
                                .OfType<RadioButton>()
                                .FirstOrDefault(rb => (rb.Tag as string) == file);
                            if (existing != null)
                            {
                                var grid = existing.Content as System.Windows.Controls.Grid;
                                if (grid != null && grid.Children.Count > 0)
                                {
                                    var image = grid.Children.OfType<System.Windows.Controls.Image>().FirstOrDefault();
                                    if (image != null)
                                    {
                                        image.Source = imageData.Thumbnail;
                                    }
                                }
                                existing.ToolTip = $"Filename: {Path.GetFileName(file)}\n" +
                                    $"Dimensions: {imageData.Dimensions.Item1}x{imageData.Dimensions.Item2}";
                            }
                        });
                    }
                }
                finally
                {
                    // Released in finally so a failed decode still frees its slot for the next
                    // file.
                    semaphore.Release();
                }
            }));

            Console.WriteLine("ZUS CAST: Calendar: StartCreateImageThumbnailList: All files processed.");
        }
        /// <summary>
        /// Older single-pass gallery build: it enumerates on the calling thread and decodes each
        /// missing thumbnail inline, in file order.
        /// </summary>
        private async void StartCreateImageThumbnailList0(string folderPath, ObservableCollection<ImageData> imageCollection, Dictionary<string, ImageData> imageCache)
        {
            string[] supportedExtensions = { "*.png", "*.jpg", "*.jpeg", "*.bmp" };
            // No Distinct here, so a path returned by two patterns appears twice.
            List<string> files = supportedExtensions.SelectMany(ext => Directory.EnumerateFiles(folderPath, ext, SearchOption.TopDirectoryOnly)).ToList();

            // Clear UI Collections on the UI thread
            await Dispatcher.InvokeAsync(() =>
            {
                imageCollection.Clear();
                UniformGrid_Img.Children.Clear();
            });

            Console.WriteLine($"Calendar:StartCreateImageThumbnailList(): Find:{folderPath} : count: {files.Count}");

            // add placeholder images to UI
            foreach (var file in files)
            {
                if (!imageCache.TryGetValue(file, out ImageData imageData))
                {
                    imageData = new ImageData { ImagePath = file, IsDataLoaded = false };
                    imageCache[file] = imageData;
                }

                // check img is in the UI
                if (!imageCache[file].IsDataLoaded)
                {
                    var newImage = new System.Windows.Controls.Image { Source = new BitmapImage(new Uri("pack://application:,,,/Img/Common/IMG_placeholder.png")) };
                    AddBackgroundTile(UniformGrid_Img, newImage, 1, file);
                }

                await Dispatcher.InvokeAsync(() =>
                {
                    imageCollection.Add(imageData);
                });

                // Inline decode: the UI waits for each file before the next tile is handled.
                if (!imageCache[file].IsDataLoaded)
                {
                    //load individual thumbnail
                    LoadImageFile(file, imageCache[file], 80);
                }
                else
                {
                    // Cached thumbnails get their tile here, because the placeholder branch above
                    // skips loaded entries.
                    var newImage = new System.Windows.Controls.Image { Source = imageCache[file].Thumbnail };
                    AddBackgroundTile(UniformGrid_Img, newImage, 1, file);
                }
            }
        }

        /// <summary>
        /// Reads the image size, decodes a thumbnail that fits within maxDimension while keeping
        /// aspect ratio, freezes it, stores it with its size in the cache entry and updates the
        /// matching tile. On failure it stores a fail placeholder and leaves IsDataLoaded false.
        /// </summary>
        private void LoadImageFile(string filePath, ImageData imageCacheItem, int maxDimension = 80)
        {
            try
            {
                // Get original dimensions with minimal resources
                int originalWidth;
                int originalHeight;

                // Opening through System.Drawing only reads the size; disposing the image at once
                // releases the file.
                using (var stream = System.Drawing.Image.FromFile(filePath))
                {
                    originalWidth = stream.Width;
                    originalHeight = stream.Height;
                }

                // Calculate scale preserving aspect ratio
                double scale = Math.Min(
                    (double)maxDimension / originalWidth,
                    (double)maxDimension / originalHeight
                );

                // Calculate new dimensions
                int newWidth = (int)(originalWidth * scale);
                // A 1920 by 1080 image with limit 80 gives scale min(80/1920, 80/1080) = 0.0417,
                // so 80 by 45 after truncation.
                int newHeight = (int)(originalHeight * scale);
                
                // Decoding at the target size avoids loading the full image into memory.
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = new Uri(filePath);
                bitmap.CacheOption = BitmapCacheOption.OnLoad;

                // Use memory-efficient settings
                bitmap.CreateOptions = BitmapCreateOptions.PreservePixelFormat |
                                      BitmapCreateOptions.IgnoreColorProfile;

                // Set decode size for efficient loading
                bitmap.DecodePixelWidth = newWidth;
                // Width and height are both fixed, so the thumbnail comes out at exactly the
                // computed size.
                bitmap.DecodePixelHeight = newHeight;
                bitmap.EndInit();
                // Freezing makes the bitmap usable on the UI thread although it was decoded on a
                // worker thread.
                bitmap.Freeze();

                // Store properties
                imageCacheItem.Thumbnail = bitmap;
                // Stored dimensions are the thumbnail's, such as 80 by 45, and the tile tooltip
                // shows these values.
                imageCacheItem.Dimensions = (newWidth, newHeight);
                imageCacheItem.IsDataLoaded = true;

                Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: LoadImageFile({filePath}) : Success to get image data ({newWidth}x{newHeight})");

                // Update UI efficiently
                Dispatcher.InvokeAsync(() =>
                {
                    // The tile is looked up by its Tag path; a tile removed in the meantime is
                    // skipped.
                    var existing = UniformGrid_Img.Children
                        .OfType<RadioButton>()
                        .FirstOrDefault(rb => (rb.Tag as string) == filePath);
                    if (existing != null)
                    {
                        var grid = existing.Content as System.Windows.Controls.Grid;
                        if (grid != null && grid.Children.Count > 0)
                        {
                            var image = grid.Children.OfType<System.Windows.Controls.Image>().FirstOrDefault();
                            if (image != null)
                            {
                                image.Source = imageCacheItem.Thumbnail;
                            }
                        }
                        existing.ToolTip = $"Filename: {Path.GetFileName(filePath)}\n" +
                            $"Dimensions: {imageCacheItem.Dimensions.Item1}x{imageCacheItem.Dimensions.Item2}";
                    }
                });
            }
            catch (Exception ex)
            {
                Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: LoadImageFile({filePath}) : Failed to load image: {ex.Message}");
                // Handle error efficiently
                this.Dispatcher.Invoke(() =>
                {
                    //open fail png
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    bitmap.UriSource = new Uri("pack://application:,,,/Img/Common/FAIL_placeholder.png");
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.EndInit();
                    bitmap.Freeze();
                    // The fail placeholder is assigned but the tile is not updated here; the
                    // caller's second update shows it.
                    imageCacheItem.Thumbnail = bitmap;
                });
            }
        }

        /// <summary>
        /// Thumbnail loader using WPF decoding only: a first BitmapImage pass for the size, then a
        /// decode at the scaled size; on failure the fail placeholder goes into the cache entry.
        /// </summary>
        private void LoadImageFile1(string filePath, ImageData imageCacheItem, int maxDimension = 100)
        {
            try
            {
                // Get original dimensions with minimal resources
                var bitmapInfo = new BitmapImage();
                bitmapInfo.BeginInit();
                bitmapInfo.UriSource = new Uri(filePath);
                bitmapInfo.CacheOption = BitmapCacheOption.OnLoad;

                // Set to decode minimal pixel data
                bitmapInfo.DecodePixelWidth = 1;
                bitmapInfo.DecodePixelHeight = 1;
                bitmapInfo.EndInit();

                // Get original dimensions
                int originalWidth = bitmapInfo.PixelWidth;
                int originalHeight = bitmapInfo.PixelHeight;

                // Calculate scale preserving aspect ratio
                double scale = Math.Min(
                    (double)maxDimension / originalWidth,
                    (double)maxDimension / originalHeight
                );

                // Same settings as LoadImageFile: decode at reduced size, ignore the color profile
                // and keep the pixel format.
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = new Uri(filePath);
                bitmap.CacheOption = BitmapCacheOption.OnLoad;

                // Use memory-efficient settings
                bitmap.CreateOptions = BitmapCreateOptions.PreservePixelFormat |
                                      BitmapCreateOptions.IgnoreColorProfile;

                // Set decode size for efficient loading
                bitmap.DecodePixelWidth = (int)(originalWidth * scale);
                bitmap.DecodePixelHeight = (int)(originalHeight * scale);
                bitmap.EndInit();
                bitmap.Freeze();

                // Store properties
                imageCacheItem.Thumbnail = bitmap;
                imageCacheItem.Dimensions = (bitmap.PixelWidth, bitmap.PixelHeight);
                // Stores the size of the decoded thumbnail as read back from the bitmap.
                imageCacheItem.IsDataLoaded = true;

                Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: LoadImageFile({filePath}) : Success to get image data ({bitmap.PixelWidth}x{bitmap.PixelHeight})");

                // Update UI efficiently
                Dispatcher.InvokeAsync(() =>
                {
                    var existing = UniformGrid_Img.Children
                        .OfType<RadioButton>()
                        .FirstOrDefault(rb => (rb.Tag as string) == filePath);
                    if (existing != null)
                    {
                        var grid = existing.Content as System.Windows.Controls.Grid;
                        if (grid != null && grid.Children.Count > 0)
                        {
                            var image = grid.Children.OfType<System.Windows.Controls.Image>().FirstOrDefault();
                            if (image != null)
                            {
                                image.Source = imageCacheItem.Thumbnail;
                            }
                        }
                        existing.ToolTip = $"Filename: {Path.GetFileName(filePath)}\n" +
                            $"Dimensions: {imageCacheItem.Dimensions.Item1}x{imageCacheItem.Dimensions.Item2}";
                    }
                });
            }
            catch (Exception ex)
            {
                Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: Calendar:LoadImageFile({filePath}) : Failed to load image: {ex.Message}");
                // Handle error efficiently
                this.Dispatcher.Invoke(() =>
                {
                    //open fail png
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    bitmap.UriSource = new Uri("pack://application:,,,/Img/Common/FAIL_placeholder.png");
                    bitmap.EndInit();
                    // Unlike LoadImageFile, this placeholder is not frozen; it is created on the
                    // UI thread through Invoke.
                    imageCacheItem.Thumbnail = bitmap;
                });
            }
        }


        /// <summary>
        /// Thumbnail loader that decodes the full image once to learn its size, then decodes again
        /// at the scaled size; on failure it also puts the fail placeholder into the tile.
        /// </summary>
        private void LoadImageFile0(string filePath, ImageData imageCacheItem, int maxDimension = 100)
        {
            try
            {
                // The first decode reads the whole image just to get its pixel size.
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = new Uri(filePath);
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.EndInit();

                int originalWidth = bitmap.PixelWidth;
                int originalHeight = bitmap.PixelHeight;
                // calculate the scale factor
                double scale = Math.Min((double)maxDimension / originalWidth, (double)maxDimension / originalHeight);

                // The second decode produces the thumbnail; a 1000 by 500 image with limit 100
                // becomes 100 by 50.
                bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = new Uri(filePath);
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                //settle the `new width` & `new height` base on `scale factor`
                bitmap.DecodePixelWidth = (int)(originalWidth * scale);
                bitmap.DecodePixelHeight = (int)(originalHeight * scale);
                bitmap.EndInit();
                // Frozen so the UI-thread update can use it whatever thread did the loading.
                bitmap.Freeze();

                int width = bitmap.PixelWidth;
                int height = bitmap.PixelHeight;
                imageCacheItem.Thumbnail = bitmap;
                imageCacheItem.Dimensions = (width, height);
                // Marked loaded only on success; a failed file is decoded again on the next scan.
                imageCacheItem.IsDataLoaded = true;

                Console.WriteLine($"LoadImageFile({filePath}) : Success to get image data({width}x{height})");

                // update the UI item directly
                Dispatcher.InvokeAsync(() =>
                {
                    // Find the `RadioButton` WPF grid `item` that corresponds to `filePath`
                    var existing = UniformGrid_Img.Children
                        .OfType<RadioButton>()
                        .FirstOrDefault(rb => (rb.Tag as string) == filePath);
                    if (existing != null)
                    {
                        // Update the embedded Image's Source
                        var grid = existing.Content as System.Windows.Controls.Grid;
                        if (grid != null && grid.Children.Count > 0)
                        {
                            var image = grid.Children.OfType<System.Windows.Controls.Image>().FirstOrDefault();
                            if (image != null)
                            {
                                image.Source = imageCacheItem.Thumbnail;
                            }
                        }
                        // radioBtnImgList ToolTip 是這張 image 的 ToolTip
                        existing.ToolTip = $"Filename: {Path.GetFileName(filePath)}\n" +
                            $"Dimensions: {imageCacheItem.Dimensions.Item1}x{imageCacheItem.Dimensions.Item2}";
                    }
                });
            }
            catch (Exception ex)
            {
                Console.WriteLine("CalendarTheme:LoadImageFile(" + filePath + ") :Failed to load image: " + ex.Message);

                // Handle error (e.g., setting a default thumbnail)
                this.Dispatcher.Invoke(() =>
                {
                    //open fail png
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    bitmap.UriSource = new Uri("pack://application:,,,/Img/Common/FAIL_placeholder.png");
                    bitmap.EndInit();
                    // On failure the placeholder is shown in the tile at once, inside the same
                    // Invoke.
                    imageCacheItem.Thumbnail = bitmap;

                    //Update the UI to have this thumbnail
                    var existing = UniformGrid_Img.Children.OfType<RadioButton>().FirstOrDefault(rb => (rb.Tag as string) == filePath);
                    if (existing != null)
                    {
                        var grid = existing.Content as System.Windows.Controls.Grid;
                        if (grid != null && grid.Children.Count > 0)
                        {
                            var image = grid.Children.OfType<System.Windows.Controls.Image>().FirstOrDefault();
                            if (image != null)
                            {
                                image.Source = imageCacheItem.Thumbnail;
                            }
                        }
                    }
                });
            }
        }

        #endregion
        /// <summary>
        /// Moves the lock look to the tile whose Tag equals the given path: the current lock owner
        /// is unlocked first, then every matching tile is locked. radioButtonOd itself is not
        /// updated here.
        /// </summary>
        public void BkListIsChecked(string s)
        {
            // Unlocking first keeps two tiles from both showing the lock.
            if (radioButtonOd != null)
            {
                SetTileLockState(radioButtonOd, 1);
            }

            // Every child is cast to RadioButton, which holds because AddBackgroundTile adds only
            // RadioButtons to this grid.
            foreach (RadioButton childRadioButton in UniformGrid_Img.Children)
            {
                Console.WriteLine($"UniformGrid_Img {childRadioButton.Tag}");
                // Exact, case-sensitive match on the Tag, unlike the case-insensitive check
                // AddBackgroundTile uses.
                if (childRadioButton.Tag.Equals(s))
                {
                    SetTileLockState(childRadioButton, 2);
                }
            }
        }
    }
}
