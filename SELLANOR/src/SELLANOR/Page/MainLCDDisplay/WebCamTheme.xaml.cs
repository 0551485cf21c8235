/*
 * Streams live frames to an attached LCD device over a serial messenger and shows a still OSD
 * image on it when no stream runs. The frames come from a USB camera or from a folder of video
 * files. At construction the device PID selects the resource folders, the product main window
 * object read from Application.Current.Properties, and the preview and stream sizes. StartTheme
 * reads the saved OSD image path from the registry, lists cameras into the combo boxes and pushes
 * the image. The play handler then switches real-time mode on and starts a source whose frame
 * callback scales each frame, overlays any OSD bitmap, encodes it as JPEG and sends it only while
 * the device queue is empty. frameLock serializes that callback and guards the latest frame and
 * the shared canvas, while osdLock guards the OSD bitmap.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Diagnostics;
using System.Threading;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using LibVLCSharp.Shared;
using SELLANOR;
using System.Collections.Generic;
using GarraDor;
using System.Net.Http;
using DalsaVio;
using GallaRo;
using System.Diagnostics.Eventing.Reader;
using System.Windows.Threading;
using OpenCvSharp;



namespace SELLANOR.Page.MainLCDDisplay
{
    /// <summary>
    /// WebCamTheme.xaml 的互動邏輯
    /// </summary>
    public partial class WebCamTheme : UserControl
    {
        /// <summary>
        /// Style code passed to the constructor. SetOpen_Brightness_Rotation switches on it, not on
        /// the PID, to decide which product main object receives brightness and rotation requests.
        /// </summary>
        int _Style;
        /// <summary>
        /// Mode passed to the constructor. GetResourceAndHandle_By_StyleAndID takes mode as a
        /// parameter instead of reading this field.
        /// </summary>
        int _Mode = 0;

        /// <summary>
        /// File-based frame source driven by btnPlay_Click0. StopTheme stops it only when IsRunning
        /// reports true, and only then does it turn off the device's real-time mode.
        /// </summary>
        private GarraDor.GAVideoFileFun videoFileCam = new GarraDor.GAVideoFileFun();
        private GarraDor.GAYouTubeDownloadFun youTubeCam = new GarraDor.GAYouTubeDownloadFun();

        /// <summary>
        /// Serial link to the LCD device. It can be null, and each send in this class first checks
        /// both the reference and Status(), so a disconnected device just skips the send.
        /// </summary>
        DalsaVio.SerialMessenger _messenger;

        // 本機 合併後要給實體螢幕使用
        private int nLCDJpegQuality = 20;     // 品質調整至 20 這個品質剛好低於 60000
        /// <summary>
        /// Full panel size taken from the resolution map in SetLCDSize. It drives OSD image
        /// resizing in PlayOSDFile and the older render path. Live frames use
        /// nLCDStreamWidth/Height instead, so for a 1480-wide panel the OSD is prepared at 1480
        /// wide while streamed frames are 800x390.
        /// </summary>
        private int nLCDDisplayWidth = 480;
        private int nLCDDisplayHeight = 480; // 合併後要給實體螢幕使用

        // 給USB設備串流使用
        public int nLCDStreamWidth = 480;
        public int nLCDStreamHeight = 480;

        /// <summary>
        /// Product main objects are fetched lazily from Application.Current.Properties and cached
        /// here. Once one is non-null it is reused and never looked up again.
        /// </summary>
        ChioneLCDMain chioneLCDMain = null;
        ChioneLCD2Main chioneLCD2Main = null;
        ChioneLCD4Main chioneLCD4Main = null;
        ChioneLCD5Main chioneLCD5Main = null;
        ChioneLCD6Main chioneLCD6Main = null;
        BoreasLCDMain boreasLCDMain = null;
        AuraLCDMain auraLCDMain = null;
        AIAuraLCDMain AIauraLCDMain = null;
        AtlasLCDMain atlasLCDMain = null;
        AuraLite2LCDMain auraLite2LCDMain = null;
        AuraKKLCDMain auraKKLCDMain = null;

        /// <summary>
        /// Device PID given to the constructor. LoadSettings places it inside the registry key, so
        /// each device keeps its own OSD image setting.
        /// </summary>
        private string strUSB_pid = "";

        /// <summary>
        /// Resource folders for the current PID, built as ResourceFolder\&lt;resolution&gt;\video
        /// and ResourceFolder\&lt;resolution&gt;\image by both lookup methods.
        /// </summary>
        private string _VideoPath_now = "";
        private string _ImagePath_now = "";



        /// <summary>
        /// Replaced by the product main object's own video cache and collection when that object is
        /// found. After that both names refer to the same instances, so changes made through either
        /// one are seen by the other.
        /// </summary>
        public Dictionary<string, VideoData> _LcdUIVideoCache_now = new Dictionary<string, VideoData>();

        public ObservableCollection<VideoData> _LcdUIVideoCollection_now = new ObservableCollection<VideoData>();
        /// <summary>
        /// The lookup methods assign only the video pair. These image containers keep the empty
        /// instances created here.
        /// </summary>
        public Dictionary<string, ImageData> _LcdUIImageCache_now = new Dictionary<string, ImageData>();
        public ObservableCollection<ImageData> _LcdUIImageCollection_now = new ObservableCollection<ImageData>();
        /// <summary>
        /// Name of the product main object selected by the last lookup. A PID or style with no
        /// matching case leaves the previous value in place.
        /// </summary>
        private string strMainName = "";

        /// <summary>
        /// 依照PID，取得此裝置的專屬映像檔資料存取路徑
        /// 並且取得對應 當前影格清單、快取清單資源
        /// *此函式的連動由來為我們不同產品的UI介面不一致，須傳遞個別產品的影格清單與快取清單
        /// </summary>
        /// <param name="pid">PID</param>
        public void GetResourceAndHandle_By_PID(string pid)
        {
            // 取得 目前 Reslution 為何。
            string strResolution = GallaRo.DeviceResolutionMap.GetResolutionByPid(pid);


            // 此PID:目前映像檔儲存路徑
            _VideoPath_now = Path.Combine(GallaRo.AppLocalPaths.ResourceFolder, strResolution, "video");
            // Both paths are set before the switch, so even an unknown PID still updates the
            // folders. In that case the collections, cache and strMainName are left unchanged.
            _ImagePath_now = Path.Combine(GallaRo.AppLocalPaths.ResourceFolder, strResolution, "image");


            // Each case fetches the product main object only if it has not been cached yet. A
            // missing Properties key yields null and is skipped, but a stored object of another
            // type would make the cast throw.
            switch (pid)
            {
                // Unknown PIDs fall through here with no change beyond the folder paths.
                default:
                    break;
                case "B53D":
                    strMainName = "ChioneLCDMain";
                    if (chioneLCDMain == null)
                    {
                        chioneLCDMain = (ChioneLCDMain)Application.Current.Properties["ChioneLCDMain"];
                    }
                    // If the main object is still null, the previous collection and cache stay
                    // bound. A caller relying on a fresh binding must make sure the object is
                    // registered in Application.Current.Properties first.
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
                case "B548": // ATLAS
                    // This and several later cases set bEnableChatGPT to false. The field starts
                    // false and nothing in this class sets it to true, so these assignments only
                    // keep it false.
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
                case "B54C": // ChioneLCD5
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
                case "B54B": // ChioneLCD6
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
                case "B54F": // ChioneLCD4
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
                case "B54E": // AuraLite2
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
                case "B550": // AuraKK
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
        /// 依照StyleAndID，取得此裝置的專屬映像檔資料存取路徑
        /// *(該版本已捨棄) 使用上述新方式，透過PID判別
        /// 並且取得對應 當前影格清單、快取清單資源
        /// *此函式的連動由來為我們不同產品的UI介面不一致，須傳遞個別產品的影格清單與快取清單
        /// </summary>
        /// <param name="style">Style</param>
        /// <param name="mode">Mode(Only Auran Lite)</param>
        /// <param name="pid">PID</param>
        public void GetResourceAndHandle_By_StyleAndID(int style, int mode, string pid)
        {
            // 取得 目前 Reslution 為何。
            string strResolution = GallaRo.DeviceResolutionMap.GetResolutionByPid(pid);


            // 此PID:目前映像檔儲存路徑
            _VideoPath_now = Path.Combine(GallaRo.AppLocalPaths.ResourceFolder, strResolution, "video");
            // Same path logic as the PID-based lookup, but the product is chosen by style code.
            // The resolution still comes from the PID, so a mismatched style and PID can pair one
            // product's collections with another resolution's folders.
            _ImagePath_now = Path.Combine(GallaRo.AppLocalPaths.ResourceFolder, strResolution, "image");


            // In the style-based lookup, style 8 further depends on mode. Modes 0 and 3 leave the
            // collections unchanged.
            switch (style)
            {
                default:
                    break;
                // Style codes line up with the PID cases: 1 with B53D, 2 with B53B, 3 with B547, 4
                // with B548, 5 with B54C, 6 with B54B, 7 with B54F, 9 with B551. Style 8 with mode
                // 1 or 2 matches B54E or B550.
                case 1://ChioneLCD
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
                case 2://BoreasLCD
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
                case 3://AuraLCD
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
                case 9://AIAuraLCD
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
                case 4://AtlasLCD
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
                case 5://ChioneLCD5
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
                case 6://ChioneLCD6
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
                case 7://ChioneLCD4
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
                // For style 8 the sub-switch on mode decides the product. Unlisted modes change
                // nothing except bEnableChatGPT and the folder paths.
                case 8:
                    bEnableChatGPT = false;
                    switch (mode)
                    {
                        case 0://AuraLite2LCD(L28/L30)
                            break;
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
                        case 2://AuraKK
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
                        case 3://Auran Lite2 E-Sport
                            break;
                    }
                    
                    break;
            }
        }

        /// <summary>
        /// Application base directory. LoadSettings appends a relative path to it directly, so it
        /// is used with its own trailing separator.
        /// </summary>
        public string Appl = AppDomain.CurrentDomain.SetupInformation.ApplicationBase.ToString();


        #region 動態監控 - 顯示 FPS/圖片格式
        /// <summary>
        /// Held for the whole frame callback. It keeps two frames from using the shared desktop
        /// canvas at once and protects latestStreamBitmap while it is replaced and disposed.
        /// </summary>
        private readonly object frameLock = new object();
        /// <summary>
        /// Guards nowOSDBitmap. The frame callback holds it only long enough to clone the bitmap,
        /// so the OSD can be swapped without waiting for encoding to finish.
        /// </summary>
        private readonly object osdLock = new object();

        // 顯示端 / OSD 輸入端各自 FPS
        private readonly Stopwatch _videoFpsWatch = new Stopwatch();
        private readonly Stopwatch _osdFpsWatch = new Stopwatch();
        private int _videoFrameCount = 0;
        private int _osdFrameCount = 0;
        #endregion 動態監控 - 顯示 FPS/圖片格式

        #region 狀態快取（桌面端）
        private Stopwatch _benchFpsWatch = Stopwatch.StartNew();
        private int _benchFrameCount = 0;
        /// <summary>
        /// Counts frames sent while bNeedUpdateUI is set. Every tenth one refreshes the on-screen
        /// preview.
        /// </summary>
        private long _frameRefreshCount = 0;

        // canvas/g init code (keep at earlier setup)
        private Bitmap _desktopCanvas;
        private Graphics _desktopGraphics;
        private int _desktopCanvasW;
        private int _desktopCanvasH;
        /// <summary>
        /// Graphics bound to _desktopCanvas. EnsureDesktopCanvas recreates both together, and only
        /// when the target size changes.
        /// </summary>
        private Graphics _desktopG;
        #endregion 狀態快取（桌面端）

        #region RTSP
        // rtsp not actively used; keep code maintained, but unused
        private LibVLC _libVLC;
        private MediaPlayer _mediaPlayer;
        private IntPtr _buffer;
        #endregion RTSP

        #region 本機Dev or Benchmark
        // Backwards-compatible flag:
        public static bool BenchmarkDesktopScaleOnly;
        #endregion 本機Dev or Benchmark

        /// <summary>
        /// Parameter order matters: the messenger, style and mode are stored first, then the PID is
        /// stored before it is used for the resource lookup and the size lookup.
        /// </summary>
        public WebCamTheme(DalsaVio.SerialMessenger messenger, int Style, int mode = 0, string szPID = "")
        {
            InitializeComponent();

            _messenger = messenger;
            _Style = Style;
            _Mode = mode;

            // 設定 strUSB_pid
            strUSB_pid = szPID;

            //**依照PID判定對象是哪一台 並依此PID取得影格與快取
            GetResourceAndHandle_By_PID(szPID);

            // 設定背景大小
            var (screenW, screenH, w, h, r) = DeviceResolutionMap.GetLCDUIResourceByPid(strUSB_pid);
            // Only the screen width and height from the PID's resource tuple are used. The
            // remaining values are ignored here.
            double width = screenW, height = screenH;

            // Runs after InitializeComponent, because it sizes named XAML elements that must
            // already exist.
            SetLCDSize(width, height);
        }

        /// <summary>
        /// Keeps the real panel size in nLCDDisplay*. Three known panel widths get a fixed 480-wide
        /// preview and their own stream size. Any other width uses the panel size for both preview
        /// and stream; a 480x480 panel gives a 480x480 preview and 480x480 stream frames.
        /// </summary>
        private void SetLCDSize(double width, double height)
        {
            nLCDDisplayWidth = (int)width;
            nLCDDisplayHeight = (int)height;

            // Width 1480: the preview is 480x234 and live frames are scaled to 800x390.
            if (width == 1480)
            {
                // 設定為可視顯示尺寸 View
                double visual_width = 480;
                double visual_height = 234;

                resizableGrid.Width = visual_width;
                resizableGrid.Height = visual_height;

                backgroundMediaViewer.Width = visual_width;
                backgroundMediaViewer.Height = visual_height;

                backgroundImage.Width = visual_width;
                backgroundImage.Height = visual_height;

                canvas.Width = visual_width;
                canvas.Height = visual_height;

                overlayImage.Width = visual_width;
                overlayImage.Height = visual_height;

                // USB設備串流使用
                nLCDStreamWidth = 800;
                // 800x390 has about the same proportions as the 480x234 preview, roughly 2.05 to
                // 1, so the preview shows the same shape as the streamed frame.
                nLCDStreamHeight = 390;
            }
            else if (width == 960)
            {
                // 設定為可視顯示尺寸 View
                double visual_width = 480;
                double visual_height = 240;

                resizableGrid.Width = visual_width;
                resizableGrid.Height = visual_height;

                backgroundMediaViewer.Width = visual_width;
                backgroundMediaViewer.Height = visual_height;

                backgroundImage.Width = visual_width;
                backgroundImage.Height = visual_height;

                canvas.Width = visual_width;
                canvas.Height = visual_height;

                overlayImage.Width = visual_width;
                overlayImage.Height = visual_height;

                // USB設備串流使用
                nLCDStreamWidth = 960;
                nLCDStreamHeight = 480;
            }
            else if (width == 2240)
            {
                // 設定為可視顯示尺寸 View
                double visual_width = 480;
                double visual_height = 230;

                resizableGrid.Width = visual_width;
                resizableGrid.Height = visual_height;

                backgroundMediaViewer.Width = visual_width;
                backgroundMediaViewer.Height = visual_height;

                backgroundImage.Width = visual_width;
                backgroundImage.Height = visual_height;

                canvas.Width = visual_width;
                canvas.Height = visual_height;

                overlayImage.Width = visual_width;
                overlayImage.Height = visual_height;

                // USB設備串流使用
                nLCDStreamWidth = 896;
                // Width 2240: the preview is 480x230 and frames are scaled to 896x432.
                nLCDStreamHeight = 432;
            }
            else
            {
                // Any other width: the preview and stream both use the exact panel size, truncated
                // to int for the stream fields.
                resizableGrid.Width = width;
                resizableGrid.Height = height;

                backgroundMediaViewer.Width = width;
                backgroundMediaViewer.Height = height;

                backgroundImage.Width = width;
                backgroundImage.Height = height;

                canvas.Width = width;
                canvas.Height = height;

                overlayImage.Width = width;
                overlayImage.Height = height;

                // USB設備串流使用
                nLCDStreamWidth = (int)width;
                nLCDStreamHeight = (int)height;
            }
        }

        /// <summary>
        /// 停止相機視訊
        /// </summary>
        public void StopTheme()
        {
            // The video file source is stopped only if it is running. bStreamVideo is cleared
            // first so that any frame still arriving is not sent after real-time mode is switched
            // off.
            if (videoFileCam != null && videoFileCam.IsRunning())
            {
                bStreamVideo = false;
                videoFileCam.Stop();

                if (_messenger != null && _messenger.Status())
                {
                    // Switching real-time mode off returns a queue serial, which is recorded the
                    // same way as other sends.
                    lCurrentQueueSN = _messenger.RealTimeDisplayMode(false);
                }
            }

            // The USB camera is stopped whenever its helper exists, running or not. The one-second
            // sleep blocks the calling thread, which gives the capture a pause before the caller
            // continues.
            if (usbCamFun != null)
            {
                usbCamFun.Stop();
                System.Threading.Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// 啟動相機
        /// </summary>
        public void StartTheme(DalsaVio.SerialMessenger messenger)
        {
            // A null messenger keeps the one passed to the constructor, so StartTheme can be
            // called again without a fresh link.
            if (messenger != null)
            {
                _messenger = messenger;
            }

            // LoadSettings does all the start work: it reads the registry, enumerates cameras and
            // pushes the OSD image to the device.
            LoadSettings();
        }

        /// <summary>
        /// 播放OSD檔案
        /// </summary>
        /// 
        /// <param name="file">視訊檔案</param>
        /// <param name="newWidth">新影片寬度</param>
        /// <param name="newHeight">新影片高度</param>
        private void PlayOSDFile(string file, int newWidth = 480, int newHeight = 480)
        {
            // Extension matching is case-insensitive through ToLower. Only jpg, jpeg, png and bmp
            // are processed. mp4 and avi are recognized but do nothing, and any other extension is
            // ignored.
            string extension = System.IO.Path.GetExtension(file).ToLower();

            // 支援的圖片格式
            if (extension == ".jpg" || extension == ".jpeg" || extension == ".png" || extension == ".bmp")
            {
                // When the device is not connected, nothing happens at all, including the
                // on-screen overlay update.
                if (_messenger != null && _messenger.Status())
                {
                    byte[] jpgBuf = null;

                    // The image is resized and cropped to the requested size. A null result, as
                    // the check below shows, skips both the send and the preview.
                    jpgBuf = GarraDor.GACommonMedia.ResizeAndCropImage(file, newWidth, newHeight, true);

                    if (jpgBuf != null)
                    {
                        // The logged value is the size rounded up to whole KB. For example, 45,000
                        // bytes gives 45000 / 1024 = 43.95, which is logged as 44.
                        long jpgBufLen = jpgBuf.Length;
                        try
                        {
                            // 轉換為 KB
                            Console.WriteLine(Math.Ceiling(jpgBufLen / 1024d));
                            {
                                // The device is sent the OSD buffer before the preview is updated.
                                // An exception from either step is swallowed, so a failed send
                                // also leaves the preview unchanged.
                                lCurrentQueueSN = _messenger.SendOSDDataBuf(jpgBuf);
                                // The preview shows the same resized bytes that were sent, so it
                                // matches what the device received.
                                overlayImage.Source = GarraDor.GACommonMedia.GetImageFromByteArray(jpgBuf);
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }

                }
            }
            // 支援的影片格式
            else if (extension == ".mp4"
                || extension == ".avi")
            { }
        }

        /// <summary>
        /// Rebuilds the camera list from a new enumeration. The combo's item order is the camera
        /// index later passed to LoadSupportedResolutions and StartUSBCam.
        /// </summary>
        public void FillCameraListComboBox()
        {
            if (usbCamFun != null)
            {
                List<string> cameraNames = usbCamFun.LoadUSBCamList();

                // 清空 cameraListComboBox 並填充它
                cameraListComboBox.Items.Clear();
                {
                    foreach (string name in cameraNames)
                    {
                        cameraListComboBox.Items.Add(name);
                    }

                    // Setting SelectedIndex to 0 raises CameraListComboBox_SelectionChanged, which
                    // fills the resolution list for the first camera.
                    if (cameraListComboBox.Items.Count > 0)
                    {
                        cameraListComboBox.SelectedIndex = 0;  // 默认选择第一个摄像头
                    }
                }
            }
        }

        /// <summary>
        /// The resolution combo's item index is the resolution index later passed to StartUSBCam,
        /// so both lists must keep the order returned by the helper.
        /// </summary>
        public void FillVideoResolutionComboBox(int cameraIndex)
        {
            if (usbCamFun != null)
            {
                // cameraIndex must be a valid index into the camera enumeration, since it comes
                // straight from the camera combo's position.
                List<CameraResolution> cameraResolutions = usbCamFun.LoadSupportedResolutions(cameraIndex);

                // 清空 videoResolutionComboBox 並填充它
                videoResolutionComboBox.Items.Clear();
                {
                    foreach (CameraResolution resolution in cameraResolutions)
                    {
                        videoResolutionComboBox.Items.Add(resolution.ToString());
                    }

                    if (videoResolutionComboBox.Items.Count > 0)
                    {
                        videoResolutionComboBox.SelectedIndex = 0;  // 默认选择第一个解析度
                    }
                }
            }
        }

        private void CameraListComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            int selectedIndex = cameraListComboBox.SelectedIndex;

            // Clearing the combo sets SelectedIndex to -1, which is skipped here so that no
            // resolution lookup is made for an empty list.
            if (selectedIndex != -1)
            {
                // 填充摄像头可用的解析度列表
                FillVideoResolutionComboBox(selectedIndex);
            }

        }

        /// <summary>
        /// Created on the first LoadSettings call and reused after that. Its key is tied to
        /// strUSB_pid as it was at that moment.
        /// </summary>
        private GACommonRegSettingsManager settingsManager;

        /// <summary>
        /// Camera helper created lazily in LoadSettings. Until then, FillCameraListComboBox,
        /// FillVideoResolutionComboBox and the camera branch of StopTheme do nothing.
        /// </summary>
        private GarraDor.GAUSBCamFun usbCamFun;

        /// <summary>
        /// Scaling mode for live frames. Fit, which is also the default branch of both renderers,
        /// letterboxes frames onto a black background.
        /// </summary>
        private VideoScaleMode _videoScaleMode = VideoScaleMode.Fit;

        private bool bEnableChatGPT;

        private List<string> cameraNamesList;
        private List<CameraResolution> cameraResList;

        /// <summary>
        /// Path of the OSD image. It is read from the registry, or falls back to an image under the
        /// application folder when the value is absent.
        /// </summary>
        private string strWebCamOSDImageFile;

        /// <summary>
        /// Must run on the UI thread, since it fills combo boxes and sets button content. It can be
        /// called again: the settings manager and camera helper are created once, while the camera
        /// lists and OSD push run each time.
        /// </summary>
        private void LoadSettings()
        {
            // Registry key layout: Software\<APP_NAME>\<pid>_LCD_Display\WebCamTheme. With PID
            // B53D the last two parts are B53D_LCD_Display\WebCamTheme.
            if (settingsManager == null)
                settingsManager = new GACommonRegSettingsManager("Software"
                    + @"\" + GallaRo.OEMManager.Current.APP_NAME
                    + @"\" + strUSB_pid
                    + "_LCD_Display"
                    + @"\" + "WebCamTheme");

            // 取得設定值
            if (settingsManager != null)
            {
                strWebCamOSDImageFile = settingsManager.GetStringValue("WebCamOSDImageFile");

                // Only a null result triggers the fallback. An empty string is kept and passed on
                // to PlayOSDFile unchanged.
                if (strWebCamOSDImageFile == null)
                    strWebCamOSDImageFile = Appl + @"Product\IRIS_M1.jpg";
            }

            if (usbCamFun == null)
            {
                usbCamFun = new GarraDor.GAUSBCamFun();
            }

            if (cameraNamesList == null)
            { cameraNamesList = new List<string>(); }

            if (cameraResList == null)
            { cameraResList = new List<CameraResolution>(); }

            if ((usbCamFun != null) && (cameraNamesList != null) && (cameraResList != null))
            {
                // This enumeration only decides whether the combo boxes are filled.
                // FillCameraListComboBox then enumerates again to fill its items.
                cameraNamesList = usbCamFun.LoadUSBCamList();

                // 清空 cameraListComboBox 並填充它
                if (cameraNamesList.Count > 0)
                {
                    // Filling the camera combo already loads resolutions for camera 0 through the
                    // selection handler. The explicit call that follows refills the same list.
                    FillCameraListComboBox();
                    FillVideoResolutionComboBox(0);
                }
            }

            // The button starts as Apply. btnPlay_Click0 switches it to Stop while a stream runs
            // and back afterwards.
            btnOSDPlay.Content = "Apply";
            // Pushes the OSD image at the full panel size, not the stream size, so wide panels
            // receive an image sized to their real resolution.
            PlayOSDFile(strWebCamOSDImageFile, nLCDDisplayWidth, nLCDDisplayHeight);
        }

        /// <summary>
        /// AutoRun是否為Video模式
        /// </summary>
        private bool bStreamVideo = false;

        /// <summary>
        /// AutoRun是否為Image模式
        /// </summary>
        private bool bStreamImage = false;

        #region 動態監控 - 螢幕顯示
        /// <summary>
        /// Latest scaled frame, with any OSD merged in. Each frame callback disposes the previous
        /// one before replacing it, so readers outside frameLock can see a disposed bitmap.
        /// </summary>
        private Bitmap latestStreamBitmap;
        /// <summary>
        /// OSD bitmap read by the frame callback under osdLock. While it is null, frames are sent
        /// without an overlay.
        /// </summary>
        private Bitmap nowOSDBitmap;


        /// <summary>
        /// Each clickable Border carries its request type in Tag. Convert.ToInt32 turns it into the
        /// code forwarded to the product main object, and a Tag that is not numeric throws.
        /// </summary>
        private void Border_MouseDownBrightness_Rotation(object sender, MouseButtonEventArgs e)
        {
            // 攔截來自 AIAura 的 調整亮度/旋轉 的Click事件
            int nType = Convert.ToInt32(((Border)sender).Tag);
            SetOpen_Brightness_Rotation(nType);
        }

        /// <summary>
        /// 再啟動 AIAura 的 調整亮度/旋轉 功能
        /// </summary>
        private void SetOpen_Brightness_Rotation(int i)
        {
            // Styles not listed here, including 8, fall back to the ChioneLCDMain handler.
            switch (_Style)
            {
                // Each case uses the same lazy fetch-and-cache as the resource lookup. If the
                // object is missing from Application.Current.Properties, the request is dropped
                // without any notice.
                default:
                    if (chioneLCDMain == null)
                    {
                        chioneLCDMain = (ChioneLCDMain)Application.Current.Properties["ChioneLCDMain"];
                    }
                    if (chioneLCDMain != null)
                    {
                        chioneLCDMain.Open_Brightness_Rotation_Waiting(i);
                    }
                    break;
                case 4:
                    if (atlasLCDMain == null)
                    {
                        atlasLCDMain = (AtlasLCDMain)Application.Current.Properties["AtlasLCDMain"];
                    }
                    if (atlasLCDMain != null)
                    {
                        atlasLCDMain.Open_Brightness_Rotation_Waiting(i);
                    }
                    break;
                case 3:
                    if (auraLCDMain == null)
                    {
                        auraLCDMain = (AuraLCDMain)Application.Current.Properties["AuraLCDMain"];
                    }
                    if (auraLCDMain != null)
                    {
                        auraLCDMain.Open_Brightness_Rotation_Waiting(i);
                    }
                    break;
                case 9:
                    if (AIauraLCDMain == null)
                    {
                        AIauraLCDMain = (AIAuraLCDMain)Application.Current.Properties["AIAuraLCDMain"];
                    }
                    if (AIauraLCDMain != null)
                    {
                        AIauraLCDMain.Open_Brightness_Rotation_Waiting(i);
                    }
                    break;
                case 2:
                    if (boreasLCDMain == null)
                    {
                        boreasLCDMain = (BoreasLCDMain)Application.Current.Properties["BoreasLCDMain"];
                    }
                    if (boreasLCDMain != null)
                    {
                        boreasLCDMain.Open_Brightness_Rotation_Waiting(i);
                    }
                    break;
                case 5:
                    if (chioneLCD5Main == null)
                    {
                        chioneLCD5Main = (ChioneLCD5Main)Application.Current.Properties["ChioneLCD5Main"];
                    }
                    if (chioneLCD5Main != null)
                    {
                        chioneLCD5Main.Open_Brightness_Rotation_Waiting(i);
                    }
                    break;
                case 6:
                    if (chioneLCD6Main == null)
                    {
                        chioneLCD6Main = (ChioneLCD6Main)Application.Current.Properties["ChioneLCD6Main"];
                    }
                    if (chioneLCD6Main != null)
                    {
                        chioneLCD6Main.Open_Brightness_Rotation_Waiting(i);
                    }
                    break;
                case 7:
                    if (chioneLCD4Main == null)
                    {
                        chioneLCD4Main = (ChioneLCD4Main)Application.Current.Properties["ChioneLCD4Main"];
                    }
                    if (chioneLCD4Main != null)
                    {
                        chioneLCD4Main.Open_Brightness_Rotation_Waiting(i);
                    }
                    break;
            }
        }


        private void btnPlay_Click(object sender, RoutedEventArgs e)
        {

        }


        /// <summary>
        /// 播放影片與顯示Canvas畫面
        /// </summary>
        private void btnPlay_Click0(object sender, RoutedEventArgs e)
        {
            // Toggles streaming. A first click starts the video file source and switches real-time
            // mode on; the next click stops it, switches real-time mode off and restores the OSD
            // image.
            if (videoFileCam != null)
            {
                // 設定影片播放結束後
                videoFileCam.OnVideoFinished += (path) =>
                {
                    // A new handler is attached on each click, start or stop, so the finish
                    // message is logged once per handler attached so far.
                    Console.WriteLine(GallaRo.OEMManager.Current.APP_NAME + ":播放完畢：" + path);
                };

                // Starts from the file list that LoadMp4FromFolder returns. Each frame goes to the
                // Bitmap overload of VideoCallbackVideo_NewFrame.
                if (videoFileCam.IsRunning() == false)
                {
                    // 從指定資料夾載入影片檔案清單
                    List<string> videoFileList = GAVideoFileFun.LoadMp4FromFolder();

                    // 開始檔案影片循環播放
                    videoFileCam.Start(videoFileList, FrameCallbackFormat.Bitmap, null, new BitmapFrameHandler(VideoCallbackVideo_NewFrame), 524288, true, 1, true);

                    // Playback speed is multiplied by 10.
                    videoFileCam.SetSpeedMultiplier(10);

                    if (_messenger != null && _messenger.Status())
                    {
                        // The device is told to stop showing OSD before real-time mode starts, so
                        // live frames, which can carry the merged OSD, take over the display.
                        _messenger.SendOSDState(false); // let live display take care of next display
                        lCurrentQueueSN = _messenger.RealTimeDisplayMode(true);
                    }

                    // Set last, after the source and device are ready. The frame callback checks
                    // this flag before sending, so frames that arrive earlier are scaled but not
                    // sent.
                    bStreamVideo = true;

                    // 將按鈕更改為停止
                    btnOSDPlay.Content = "Stop";
                }
                else
                {
                    // Cleared before the source stops so that frames still in flight are not sent
                    // after real-time mode is switched off.
                    bStreamVideo = false;

                    // 停止AForceCam
                    videoFileCam.Stop();

                    if (_messenger != null && _messenger.Status())
                    {
                        lCurrentQueueSN = _messenger.RealTimeDisplayMode(false);
                    }

                    // 讓USB buffer有時間處理所有影像
                    Thread.Sleep(100);


                    // 移除影片檔案並還原縮圖
                    if (File.Exists(strWebCamOSDImageFile))
                    {
                        // The saved OSD image is shown on screen and then sent again through
                        // PlayOSDFile, which replaces this preview with the resized version if the
                        // device is connected.
                        overlayImage.Source = new BitmapImage(new Uri(strWebCamOSDImageFile, UriKind.RelativeOrAbsolute));
                        PlayOSDFile(strWebCamOSDImageFile, nLCDDisplayWidth, nLCDDisplayHeight);
                    }
                    else
                    {
                        // Without the saved file, a relative default image is shown on screen
                        // only. Nothing is sent to the device in this case.
                        string strDefPictureFile = @"\LCDDisplay\USBCamera\IRIS_M1.jpg";
                        overlayImage.Source = new BitmapImage(new Uri(strDefPictureFile, UriKind.RelativeOrAbsolute));
                    }

                    // 將按鈕更改為套用
                    btnOSDPlay.Content = "Apply";

                }

                // 開啟或關閉播放時也順便開起或關閉讓使用者無法切換裝置或視訊網站
                cameraListComboBox.IsEnabled = !bStreamVideo;
                // The device and resolution selectors stay locked while streaming, so the source
                // cannot change under a running capture.
                videoResolutionComboBox.IsEnabled = !bStreamVideo;
            }
            else
            {
                // Camera branch: the same start/stop flow as the file branch, but it needs both a
                // camera and a resolution selected and starts the camera through the AForge frame
                // event.
                if (usbCamFun != null)
                {

                    if (cameraListComboBox.SelectedIndex >= 0 && videoResolutionComboBox.SelectedIndex >= 0)
                    {
                        if (usbCamFun.IsRunning() != true)
                        {
                            // The combo indexes are passed straight through, which relies on the
                            // combo items keeping the helper's enumeration order.
                            usbCamFun.StartUSBCam(cameraListComboBox.SelectedIndex, videoResolutionComboBox.SelectedIndex, new AForge.Video.NewFrameEventHandler(VideoCallbackVideo_NewFrame));

                            if (_messenger != null && _messenger.Status())
                            {
                                _messenger.SendOSDState(false); // let live display take care of next display
                                lCurrentQueueSN = _messenger.RealTimeDisplayMode(true);
                            }

                            bStreamVideo = true;

                            // 將按鈕更改為停止
                            btnOSDPlay.Content = "Stop";
                        }
                        else
                        {
                            // Stop path for the camera. It matches the file branch: clear the
                            // flag, stop, leave real-time mode, pause 100 ms, then restore the OSD
                            // image.
                            bStreamVideo = false;

                            // 停止AForceCam
                            usbCamFun.Stop();

                            if (_messenger != null && _messenger.Status())
                            {
                                lCurrentQueueSN = _messenger.RealTimeDisplayMode(false);
                            }

                            // 讓USB buffer有時間處理所有影像
                            Thread.Sleep(100);

                            // 移除影片檔案並還原縮圖
                            if (File.Exists(strWebCamOSDImageFile))
                            {
                                overlayImage.Source = new BitmapImage(new Uri(strWebCamOSDImageFile, UriKind.RelativeOrAbsolute));
                                PlayOSDFile(strWebCamOSDImageFile, nLCDDisplayWidth, nLCDDisplayHeight);
                            }
                            else
                            {
                                string strDefPictureFile = @"\LCDDisplay\USBCamera\IRIS_M1.jpg";
                                overlayImage.Source = new BitmapImage(new Uri(strDefPictureFile, UriKind.RelativeOrAbsolute));
                            }

                            // 將按鈕更改為套用
                            btnOSDPlay.Content = "Apply";

                        }

                        // 開啟或關閉播放時也順便開起或關閉讓使用者無法切換裝置或視訊網站
                        cameraListComboBox.IsEnabled = !bStreamVideo;
                        videoResolutionComboBox.IsEnabled = !bStreamVideo;
                    }
                }
            }
        }

        /// <summary>
        /// The log line uses the application name and the old and new visibility values.
        /// </summary>
        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            Console.WriteLine(GallaRo.OEMManager.Current.APP_NAME + ": AlbumTheme: VisibleChanged {0} -> {1}", e.OldValue, e.NewValue);

            bool oldValue = (bool)e.OldValue;
            bool newValue = (bool)e.NewValue;

            // Preview updates are enabled only while the control is visible. Frames keep streaming
            // to the device either way.
            if (!oldValue && newValue)
            { bNeedUpdateUI = true; }
            else if (oldValue && !newValue)
            { bNeedUpdateUI = false; }
        }

        /// <summary>
        /// Serial returned by the most recent messenger send or mode switch.
        /// </summary>
        long lCurrentQueueSN = 0;
        /// <summary>
        /// Serial from the most recent DataReceived report, set on the UI thread by
        /// Messenger_DataReceived.
        /// </summary>
        long lProcessQueueSN = 0;

        /// <summary>
        /// Read on the capture thread and written on the UI thread, with no lock.
        /// </summary>
        public bool bNeedUpdateUI = false;

        private bool isSavingFrames = false; // 防止重複進入儲存

        /// <summary>
        /// 要確認圖片等媒體內容是否進入，於此函式內設定斷點
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="eventArgs"></param>
        private void VideoCallbackVideo_NewFrame(object sender, AForge.Video.NewFrameEventArgs eventArgs)
        {
            // Clone the bitmap to avoid cross-thread access issues
            using (Bitmap originalBitmap = (Bitmap)eventArgs.Frame.Clone())
            {
                // The AForge frame is cloned because the event's bitmap is only valid during the
                // event. The Bitmap overload clones again, and this copy is disposed when it
                // returns.
                VideoCallbackVideo_NewFrame(sender, originalBitmap); // Call the Bitmap version
            }
        }

        #region v-2025-09-08 版本

        /// <summary>
        /// 將 OSD 疊加到影像上
        /// </summary>
        /// <param name="video"></param>
        /// <param name="osd"></param>
        private void MergeVideoAndOsdInPlace(Bitmap video, Bitmap osd)
        {
            // Either bitmap being null leaves the video frame untouched.
            if (video == null || osd == null) return;

            using (var g = Graphics.FromImage(video))
            {
                // SourceOver blends the OSD by its alpha channel, so transparent OSD pixels let
                // the video show through.
                g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;
                g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighSpeed;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighSpeed;
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;


                // The OSD is stretched to the full frame size whatever its own size is. A 480x480
                // OSD on an 800x390 frame is squeezed to 800x390.
                g.DrawImage(osd, 0, 0, video.Width, video.Height);
            }
        }

        /// <summary>
        /// Ownership: the caller keeps the bitmap it passes in, which is cloned here. The scaled
        /// result becomes latestStreamBitmap and is owned by this class until the next frame
        /// replaces it.
        /// </summary>
        private void VideoCallbackVideo_NewFrame(object sender, Bitmap bitmap)
        {

            Stopwatch totalSw = Stopwatch.StartNew();

            try
            {
                // The whole pipeline runs under frameLock, because RenderFrameForLcdDesktop draws
                // on the single shared canvas.
                lock (frameLock)
                {
                    // The previous frame is disposed before the new one exists, so during
                    // processing latestStreamBitmap points to a disposed bitmap.
                    latestStreamBitmap?.Dispose();

                    using (Bitmap originalBitmap = (Bitmap)bitmap.Clone())
                    {
                        // 影像縮放與裁剪
                        Stopwatch sw = Stopwatch.StartNew();
                        // Frames are scaled to the stream size, not the full panel size.
                        // RenderFrameForLcdDesktop returns a clone, so the canvas can be reused by
                        // the next frame.
                        Bitmap resizedImage = RenderFrameForLcdDesktop(originalBitmap, nLCDStreamWidth, nLCDStreamHeight, _videoScaleMode);
                        sw.Stop();
                        long renderMs = sw.ElapsedMilliseconds;

                        // OSD合併
                        Bitmap resizedOSD = null;
                        sw.Restart();
                        // The OSD is cloned under its own lock so the merge can run without
                        // holding osdLock.
                        lock (osdLock)
                        {
                            if (nowOSDBitmap != null)
                                resizedOSD = (Bitmap)nowOSDBitmap.Clone(); // resize 前的原始 OSD
                        }
                        sw.Stop();
                        long osdMs = sw.ElapsedMilliseconds;

                        if (resizedOSD != null)
                        {
                            sw.Restart();
                            // The merge draws directly onto the scaled frame, so the sent frame
                            // and the preview both include the overlay.
                            MergeVideoAndOsdInPlace(resizedImage, resizedOSD);
                            sw.Stop();
                            long mergeMs = sw.ElapsedMilliseconds;
                            resizedOSD.Dispose();
                        }

                        // Stored whether or not it is sent, so the preview can show frames even
                        // when the device queue is busy.
                        latestStreamBitmap = resizedImage; // 含OSD版本

                        // 若啟用OSD，改為推送「原始 + OSD」的畫面（Live也會一起看到）
                        // 推送給 LCD設備
                        if (_messenger != null && _messenger.Status())
                        {
                            // bStreamImage is also accepted here, so frames would be sent in image
                            // mode as well.
                            if (bStreamVideo || bStreamImage)
                            {
                                sw.Restart();

                                // Frames are dropped while the device queue holds anything. This
                                // keeps at most one frame pending and stops latency from building
                                // up when encoding outruns the link.
                                if (_messenger.GetQueueCount() < 1)
                                {
                                    // Encoded at nLCDJpegQuality, which is 20. The comment on that
                                    // field ties this value to the size of each frame.
                                    byte[] jpgBuf = GACommonMedia.ConvertBitmapToJpgBuffer(resizedImage, nLCDJpegQuality);
                                    long encMs = sw.ElapsedMilliseconds;

                                    sw.Restart();

                                    try
                                    {
                                        // An exception during the send is swallowed, so this frame
                                        // is lost and lCurrentQueueSN keeps its old value.
                                        lCurrentQueueSN = _messenger.SendRealTimeDataBuf(jpgBuf);
                                    }
                                    catch (Exception)// Safe handle in case _messenger is disposed during ongoing calls
                                    {
                                    }


                                    // 只在有刷新UI的需求時才要去 update image
                                    if (bNeedUpdateUI)
                                    {
                                        _frameRefreshCount++;

                                        // Only frames that were actually sent are counted. At 30
                                        // sent frames a second this refreshes the preview 3 times
                                        // a second, and frames dropped by the queue check do not
                                        // advance the count.
                                        if (_frameRefreshCount % 10 == 0)
                                        {
                                            BitmapImage bi = GarraDor.GACommonMedia.ToBitmapImage(latestStreamBitmap);
                                            // Dispatcher.Invoke blocks this thread until the UI
                                            // thread has run the update. The bStreamVideo check
                                            // runs there, so a stream stopped in the meantime does
                                            // not overwrite the restored OSD image.
                                            this.Dispatcher.Invoke(() =>
                                            {
                                                if (bStreamVideo)
                                                {
                                                    overlayImage.Source = bi;
                                                }
                                            });
                                        }
                                    }

                                    sw.Stop();
                                    long uiMs = sw.ElapsedMilliseconds;
                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                totalSw.Stop();
            }
        }

        #endregion v-2025-09-08 版本


        #region AForceCam
        /// <summary>
        /// Unlike the current callback, this version disposes the bitmap it is given when it
        /// returns, so callers must not use it afterwards. It scales to the full panel size and
        /// sends without an OSD merge.
        /// </summary>
        private void VideoCallbackVideo_NewFrame_old(object sender, Bitmap bitmap)
        {
            try
            {
                lock (frameLock)
                {
                    latestStreamBitmap?.Dispose();

                    // The using block takes ownership of the passed bitmap and disposes it once
                    // scaling is done.
                    using (Bitmap originalBitmap = bitmap)
                    {
                        // 影像縮放與裁剪
                        latestStreamBitmap = RenderFrameForLcd(originalBitmap, nLCDDisplayWidth, nLCDDisplayHeight, _videoScaleMode);

                        // 推送給 LCD設備
                        if (_messenger != null && _messenger.Status() && bStreamVideo && _messenger.GetQueueCount() < 1)
                        {
                            // JPEG壓縮
                            byte[] jpgBuf = GarraDor.GACommonMedia.ConvertBitmapToJpgBuffer(latestStreamBitmap, nLCDJpegQuality);

                            try
                            {
                                lCurrentQueueSN = _messenger.SendRealTimeDataBuf(jpgBuf);
                            }
                            catch (Exception)// Safe handle in case _messenger is disposed during ongoing calls
                            {
                            }
                        }
                    }
                }

                // 只在有刷新UI的需求時才要去 update image
                if (bNeedUpdateUI)
                {
                    // Outside frameLock and with no frame counter, so every frame updates the
                    // preview while the control is visible, whether or not it was sent.
                    BitmapImage bi = GarraDor.GACommonMedia.ToBitmapImage(latestStreamBitmap);
                    this.Dispatcher.Invoke(() =>
                    {
                        if (bStreamVideo)
                        {
                            overlayImage.Source = bi;
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception in VideoCallbackVideo_NewFrame: " + ex.Message);
            }
        }
        #endregion AForceCam


        /// <summary>
        /// Reallocates only when the target size changes. At a fixed size the canvas and its
        /// Graphics are reused for each frame.
        /// </summary>
        private void EnsureDesktopCanvas(int targetW, int targetH)
        {
            if (_desktopCanvas == null ||
                _desktopCanvas.Width != targetW ||
                _desktopCanvas.Height != targetH)
            {
                // The Graphics is disposed before the bitmap it draws on.
                _desktopG?.Dispose();
                _desktopCanvas?.Dispose();

                _desktopCanvas = new Bitmap(targetW, targetH);
                _desktopG = Graphics.FromImage(_desktopCanvas);

                // 對於速度敏感的應用，可調優
                _desktopG.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                // Settings favour speed. The canvas is created with SourceCopy, so drawn pixels
                // replace the canvas content instead of blending with it.
                _desktopG.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighSpeed;
                _desktopG.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
                _desktopG.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.Bilinear;
                _desktopG.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighSpeed;
            }
        }

        /// <summary>
        /// 維持桌面期不變。桌期期不動。不動 桌面期 的功能 - 性能監測驅用
        /// </summary>
        /// <param name="originalBitmap"></param>
        /// <param name="targetW"></param>
        /// <param name="targetH"></param>
        /// <param name="mode"></param>
        /// <returns></returns>
        private Bitmap RenderFrameForLcdDesktop(Bitmap originalBitmap, int targetW, int targetH, VideoScaleMode mode)
        {
            // Source size is read once and used by every scaling mode below.
            int srcW = originalBitmap.Width;
            int srcH = originalBitmap.Height;

            // Must run before the Clear below, since it may replace _desktopG.
            EnsureDesktopCanvas(targetW, targetH);
            // Cleared each frame so the letterbox bars are black and no part of the previous frame
            // remains around a smaller image.
            _desktopG.Clear(Color.Black);

            switch (mode)
            {
                // FillCrop: the source region from GetCenteredMaxRatioArea, given as corner
                // coordinates, is stretched onto the whole target, so no bars are drawn.
                case VideoScaleMode.FillCrop:
                    {
                        var (x0, y0, x1, y1) = GarraDor.GACommonMedia.GetCenteredMaxRatioArea(srcW, srcH, targetW, targetH);

                        int areaW = x1 - x0;
                        int areaH = y1 - y0;

                        var srcRect = new System.Drawing.Rectangle(x0, y0, areaW, areaH);
                        var destRect = new System.Drawing.Rectangle(0, 0, targetW, targetH);

                        // The destination rectangle covers the full target, so any aspect ratio of
                        // the selected region is stretched to fit it.
                        _desktopG.DrawImage(originalBitmap, destRect, srcRect, GraphicsUnit.Pixel);
                        break;
                    }
                case VideoScaleMode.FitNoUpscale:
                    {
                        int drawW, drawH;
                        // FitNoUpscale: a source that already fits is drawn at its own size. A
                        // 320x240 frame on a 480x480 target is drawn at (80, 120) and never
                        // enlarged.
                        if (srcW <= targetW && srcH <= targetH)
                        {
                            drawW = srcW;
                            drawH = srcH;
                        }
                        else
                        {
                            float srcRatio = (float)srcW / srcH;
                            float targetRatio = (float)targetW / targetH;

                            // A wider source is bound by width. For example, 960x480 (ratio 2) on
                            // 480x480 (ratio 1) gives drawW 480, drawH 240 and offsetY 120.
                            if (srcRatio > targetRatio)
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

                        // Integer division centres the image; an odd remainder leaves the extra
                        // pixel on the right or bottom.
                        int offsetX = (targetW - drawW) / 2;
                        int offsetY = (targetH - drawH) / 2;

                        _desktopG.DrawImage(originalBitmap, offsetX, offsetY, drawW, drawH);
                        break;
                    }
                case VideoScaleMode.Fit:
                default:
                    {
                        // Fit scales up or down to the largest size that fits. A 480x640 portrait
                        // frame (ratio 0.75) on 480x480 gives drawH 480, drawW 360 and offsetX 60.
                        float srcRatio = (float)srcW / srcH;
                        float targetRatio = (float)targetW / targetH;

                        int drawW, drawH;
                        if (srcRatio > targetRatio)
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

            // A clone is returned so the caller owns a separate bitmap. The next frame can then
            // clear and redraw the canvas without changing frames already stored or sent.
            return (Bitmap)_desktopCanvas.Clone();
        }

        /// <summary>
        /// 桌期期不動代碼
        /// </summary>
        /// <param name="originalBitmap"></param>
        /// <param name="targetW"></param>
        /// <param name="targetH"></param>
        /// <param name="mode"></param>
        /// <returns></returns>
        private Bitmap RenderFrameForLcd(Bitmap originalBitmap, int targetW, int targetH, VideoScaleMode mode)
        {
            // Unlike the desktop version, each call allocates a new target bitmap and uses
            // high-quality bicubic settings. The caller must dispose the result.
            int srcW = originalBitmap.Width;
            int srcH = originalBitmap.Height;

            switch (mode)
            {
                // FillCrop copies the source region into its own bitmap first and then scales that
                // copy to the full target.
                case VideoScaleMode.FillCrop:
                    {
                        var area = GarraDor.GACommonMedia.GetCenteredMaxRatioArea(srcW, srcH, targetW, targetH);

                        int  x0 = area.Item1, y0 = area.Item2, x1 = area.Item3, y1 = area.Item4;
                        int  subW = x1 - x0, subH = y1 - y0;

                        Rectangle srcRect = new Rectangle(x0, y0, subW, subH);
                        // Clone with the source rectangle throws if the region returned by
                        // GetCenteredMaxRatioArea falls outside the frame.
                        Bitmap croppedOriginalVideoFrame = originalBitmap.Clone(srcRect, originalBitmap.PixelFormat);
                        try
                        {
                            Bitmap resized = new Bitmap(targetW, targetH);
                            var g = Graphics.FromImage(resized);

                            try
                            {
                                g.Clear(Color.Black);
                                g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;

                                g.DrawImage(croppedOriginalVideoFrame, 0, 0, targetW, targetH);
                            }
                            finally
                            {
                                g?.Dispose();
                            }

                            // The cropped copy is disposed by the finally block after the return
                            // value is chosen, while the resized bitmap goes to the caller.
                            return resized;
                        }
                        finally
                        {
                            croppedOriginalVideoFrame?.Dispose();
                        }
                    }
                case VideoScaleMode.FitNoUpscale:
                    {
                        // Same arithmetic as the desktop FitNoUpscale, drawn into a new black
                        // bitmap.
                        Bitmap resized = new Bitmap(targetW, targetH);
                        var g = Graphics.FromImage(resized);

                        try
                        {
                            g.Clear(Color.Black);
                            g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;

                            int drawW, drawH;
                            if (srcW <= targetW && srcH <= targetH)
                            {
                                drawW = srcW;
                                drawH = srcH;
                            }
                            else
                            {
                                float originalVideoFrameRatio = (float)srcW / srcH;
                                float targetRatio = (float)targetW / targetH;
                                if (originalVideoFrameRatio > targetRatio)
                                {
                                    drawW = targetW;
                                    drawH = (int)(targetW / originalVideoFrameRatio);
                                }
                                else
                                {
                                    drawH = targetH;
                                    drawW = (int)(targetH * originalVideoFrameRatio);
                                }
                            }

                            int offsetX = (targetW - drawW) / 2;
                            int offsetY = (targetH - drawH) / 2;

                            g.DrawImage(originalBitmap, offsetX, offsetY, drawW, drawH);
                        }
                        finally
                        {
                            g?.Dispose();
                        }

                        return resized;
                    }
                case VideoScaleMode.Fit:
                default:
                    {
                        // Same Fit arithmetic as the desktop renderer, so the two paths produce
                        // the same layout at the same target size.
                        Bitmap resized = new Bitmap(targetW, targetH);
                        using (var g = Graphics.FromImage(resized))
                        {
                            g.Clear(Color.Black);
                            g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;

                            float originalVideoFrameRatio = (float)srcW / srcH;
                            float targetRatio = (float)targetW / targetH;
                            int drawW, drawH;
                            if (originalVideoFrameRatio > targetRatio)
                            {
                                drawW = targetW;
                                drawH = (int)(targetW / originalVideoFrameRatio);
                            }
                            else
                            {
                                drawH = targetH;
                                drawW = (int)(targetH * originalVideoFrameRatio);
                            }
                            int offsetX = (targetW - drawW) / 2;
                            int offsetY = (targetH - drawH) / 2;

                            g.DrawImage(originalBitmap, offsetX, offsetY, drawW, drawH);
                        }
                        return resized;
                    }
            }

        }


        private void InitialRTSP()
        {
            Core.Initialize();

            _libVLC = new LibVLC();
            _mediaPlayer = new MediaPlayer(_libVLC);

            int width = 1920;
            int height = 1080;
            // 1920 * 1080 * 3 / 2 = 3,110,400 bytes are allocated as unmanaged memory, which
            // ReleaseResources must free.
            int bufferSize = width * height * 3 /2;

            _buffer = Marshal.AllocHGlobal(bufferSize);

            videoView.MediaPlayer = _mediaPlayer;
            _mediaPlayer.SetVideoCallbacks(VideoLockCallback, VideoUnlockCallback, VideoDisplayCallback);

            var media = new Media(_libVLC, "rtsp://your_rtsp_stream_url", FromType.FromLocation);
            _mediaPlayer.Play(media);
        }

        private IntPtr VideoLockCallback(IntPtr opaque, IntPtr planes)
        {
            // The single unmanaged buffer is handed out as the only plane for each frame.
            Marshal.WriteIntPtr(planes, _buffer);
            return IntPtr.Zero;
        }

        private void VideoUnlockCallback(IntPtr opaque, IntPtr picture, IntPtr planes)
        {
        }
        /// <summary>
        /// 釋放所有用不到的幀緩存
        /// </summary>
        private void ReleaseResources()
        {
            // Disposes the player before the LibVLC instance it was created from, then frees the
            // buffer. Each reference is nulled or zeroed, so a second call does nothing.
            if (_mediaPlayer != null)
            {
                _mediaPlayer.Dispose();
                _mediaPlayer = null;
            }

            if (_libVLC != null)
            {
                _libVLC.Dispose();
                _libVLC = null;
            }

            if (_buffer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(_buffer);
                _buffer = IntPtr.Zero;
            }
        }
        private void VideoDisplayCallback(IntPtr opaque, IntPtr picture)
        {
            int width = 1920;
            int height = 1080;
            int bufferSize = width * height * 3 / 2;
            ConvertFrameToJpeg(_buffer, bufferSize);
        }
        private void ConvertFrameToJpeg(IntPtr bufferPtr, int bufferSize)
        {
            // Create bitmap from frame buffer
            byte[] buffer = new byte[bufferSize];
            Marshal.Copy(bufferPtr, buffer, 0, bufferSize);

            using (var ms = new MemoryStream(buffer))
            {
                using (Bitmap bitmap = new Bitmap(ms))
                {
                    using (MemoryStream msJpeg = new MemoryStream())
                    {
                        bitmap.Save(msJpeg, System.Drawing.Imaging.ImageFormat.Jpeg);
                        byte[] jpegData = msJpeg.ToArray();
                    }
                }
            }
        }

        private void Slider_Color3_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
        }


        
        /// <summary>
        /// Called by the messenger, possibly from another thread. BeginInvoke queues the work to
        /// the UI thread without waiting, so the text blocks are updated safely.
        /// </summary>
        public void Messenger_DataReceived(int returncode, long lQueueSN, string ReceivedMessage)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                if ((returncode != 1000) | (returncode != 2000))
                {
                    lProcessQueueSN = lQueueSN;
                }

                // Codes 989 and 991 both reopen the brightness and rotation controls with request
                // type 4. Codes 1000 and 2000 carry the brightness and rotation values as text,
                // and other codes update only the processed serial.
                switch (returncode)
                {
                    case 989://1skip
                        SetOpen_Brightness_Rotation(4);//直接重啟 調整亮度/旋轉
                        break;
                    case 991://1enable
                        SetOpen_Brightness_Rotation(4);//直接重啟 調整亮度/旋轉
                        break;
                    case 1000:
                        // Brightness is shown as the received text followed by a percent sign,
                        // with no parsing or range check.
                        TextBright.Text = ReceivedMessage + " %";
                        break;
                    case 2000:
                        // Rotation is shown as the received text followed by a degree sign.
                        TextRotation.Text = ReceivedMessage + " °";
                        break;
                    default:
                        break;

                }
            }));
        }
        #endregion 動態監控 - 螢幕顯示
    }
}
