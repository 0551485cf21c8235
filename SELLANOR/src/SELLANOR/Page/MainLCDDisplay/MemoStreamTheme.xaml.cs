/*
 * Lets the user write a rich-text memo over a chosen background image or colour and streams the
 * result to a USB LCD as JPEG frames through the SerialMessenger. The constructor resolves this
 * resolution's resource folders and the owning main window from Application.Current.Properties.
 * StartTheme then loads the saved memo and registry settings and pushes a first frame. Every send
 * path ends in UpdateMemo_And_Background_AndToLCD, which renders the preview panel to PNG, blends
 * it onto the resized background and hands it to VideoCallbackVideo_NewFrame under frameLock.
 * Background choices appear as thumbnail tiles built asynchronously from the image folder, and the
 * tile matching strMemoBGImageFile is locked against deletion. Memo text, background path, colour
 * and the last rendered memo image persist in pid-prefixed files under ConfigFolder and in a
 * GACommonRegSettingsManager key.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using GallaRo;
using GarraDor;
using DalsaVio;
using LibVLCSharp.Shared;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SELLANOR.Common;
using SELLANOR.Themes;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;

namespace SELLANOR.Page.MainLCDDisplay
{
    /// <summary>
    /// MemoStreamTheme.xaml 的互動邏輯
    /// </summary>
    public partial class MemoStreamTheme : UserControl
    {
        /// <summary>
        /// Points the page at one device's resources and owning main window, chosen by the USB PID
        /// string. The two paths are set for any PID, including an unknown one, because
        /// DeviceResolutionMap maps the PID to a resolution folder name first. The switch then
        /// records strMainName and borrows that main window's video collection and cache.
        /// </summary>
        public void GetResourceAndHandle_By_PID(string pid)
        {
            // 使用 USB_PID 來決定資源路徑
            string resolution = DeviceResolutionMap.GetResolutionByPid(pid);
            // Resources are grouped per resolution, as ResourceFolder\<resolution>\video and
            // ResourceFolder\<resolution>\image. _ImagePath_now later feeds the default wallpaper,
            // Add_Mp4Img's copy target and the thumbnail grid, so it must be set before any of
            // those run.
            _VideoPath_now = Path.Combine(AppLocalPaths.ResourceFolder, resolution, "video");
            _ImagePath_now = Path.Combine(AppLocalPaths.ResourceFolder, resolution, "image");

            // Each case has the same shape: take the main window from
            // Application.Current.Properties only if this page has not cached it yet, then share
            // its collections. If the property is absent, the cast yields null and the _now
            // collections keep whatever they held before.
            switch (pid)
            {
                case "B53D":
                    strMainName = "ChioneLCDMain";
                    if(chioneLCDMain == null)
                    {
                        // The cached field is reused by PerformActions and
                        // SetOpen_Brightness_Rotation, so filling it here saves those methods a
                        // second lookup.
                        chioneLCDMain = (ChioneLCDMain)Application.Current.Properties["ChioneLCDMain"];
                    }
                    if (chioneLCDMain != null)
                    {
                        // These are plain reference assignments, so the page and the main window
                        // work on the same ObservableCollection and Dictionary instances, not on
                        // copies.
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
                // An unrecognised PID changes only the two resource paths; strMainName and the
                // video collections are left as they were.
                default:

                    break;
            }

        }



        /// <summary>
        /// Does the same job as GetResourceAndHandle_By_PID but selects the main window by the
        /// numeric style, and for style 8 by mode as well. Resource folders are still derived from
        /// the PID, so style and PID must describe the same device for the paths and main window to
        /// match.
        /// </summary>
        public void GetResourceAndHandle_By_StyleAndID(int style, int mode, string pid)
        {
            // 使用 USB_PID 來決定資源路徑
            string resolution = DeviceResolutionMap.GetResolutionByPid(pid);
            _VideoPath_now = Path.Combine(AppLocalPaths.ResourceFolder, resolution, "video");
            _ImagePath_now = Path.Combine(AppLocalPaths.ResourceFolder, resolution, "image");

            switch (style)
            {
                case 1:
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
                case 2:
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
                case 3:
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
                case 9:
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
                case 4:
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
                case 5:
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
                case 6:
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
                case 7:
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
                    // Within style 8, mode 1 selects AuraLite2LCDMain and mode 2 selects
                    // AuraKKLCDMain. Modes 0 and 3 leave strMainName and the collections
                    // untouched.
                    switch (mode)
                    {
                        case 0:
                        case 3:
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
                default:

                    break;
            }
        }


        /// <summary>
        /// Style number passed to the constructor. SetOpen_Brightness_Rotation switches on it, so
        /// it selects which main window receives the brightness/rotation panel request.
        /// </summary>
        int _Style;
        int _Mode;
        SerialMessenger _messenger;
        string videoFilePath;
        VideoScaleMode _videoScaleMode;
        GACommonRegSettingsManager settingsManager;
        DispatcherTimer osdTimer;
        string[] filesOSD;
        Color memoTextColor;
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
        bool bEnableChatGPT;
        string strMemoBGImageFile;
        /// <summary>
        /// Raw bytes of the last rendered memo image as stored under "MemoOSDImageBuffer".
        /// SendImageToLCD and SendImageToSettings write that registry value, and LoadSettings reads
        /// it back into this field.
        /// </summary>
        byte[] memoOSDimageBuffer;
        string strImageVideoFolder;
        bool bStreamVideo;
        /// <summary>
        /// Most recent frame produced by RenderFrameForLcd, owned by this page.
        /// VideoCallbackVideo_NewFrame disposes the previous one before replacing it, inside
        /// frameLock.
        /// </summary>
        Bitmap latestStreamBitmap;
        /// <summary>
        /// Replacement values FixDocumentInvalidValues writes over NaN, infinite or non-positive
        /// font sizes and paragraph line heights.
        /// </summary>
        const double SafeFontSize = 14;
        const double SafeLineHeight = 18;
        /// <summary>
        /// Pending play commands keyed by queue serial number, added by AddMyLCDPlayData and pruned
        /// by ProcessLCDPlayCallback.
        /// </summary>
        private List<MyLCDPlayData> MyLCDPlayDataList = new List<MyLCDPlayData>();
        /// <summary>
        /// JPEG quality, on the 0 to 100 scale, for streamed frames in VideoCallbackVideo_NewFrame.
        /// </summary>
        private int nLCDJpegQuality = 50;
        private string strUSB_pid = "";
        private string _VideoPath_now = "";
        private string _ImagePath_now = "";
        /// <summary>
        /// Shared with the active main window by GetResourceAndHandle_*; the image cache and
        /// collection are filled by StartCreateImageThumbnailList and keyed by full file path.
        /// </summary>
        public Dictionary<string, VideoData> _LcdUIVideoCache_now = new Dictionary<string, VideoData>();
        public ObservableCollection<VideoData> _LcdUIVideoCollection_now = new ObservableCollection<VideoData>();
        public Dictionary<string, ImageData> _LcdUIImageCache_now = new Dictionary<string, ImageData>();
        public ObservableCollection<ImageData> _LcdUIImageCollection_now = new ObservableCollection<ImageData>();

        /// <summary>
        /// Set to the main window's property key by the GetResourceAndHandle_* methods.
        /// </summary>
        private string strMainName = "";
        /// <summary>
        /// Serial number returned by the last messenger send; every send method overwrites it.
        /// </summary>
        private long lCurrentQueueSN;
        /// <summary>
        /// Serial number from the latest device reply other than codes 1000 and 2000;
        /// Messenger_DataReceived sets it and passes it to ProcessLCDPlayCallback.
        /// </summary>
        private long lProcessQueueSN;
        /// <summary>
        /// Serialises frame handling so latestStreamBitmap is disposed and replaced by one caller
        /// at a time.
        /// </summary>
        private readonly object frameLock = new object();
        /// <summary>
        /// 25 × 1024 × 1024 = 26,214,400 bytes; PlayBGFile skips larger .mp4 files instead of
        /// reading them into memory.
        /// </summary>
        private static readonly long MaxPlayVideoFileSize = 25 * 1024 * 1024;
        /// <summary>
        /// 500 × 1024 × 1024 = 524,288,000 bytes; Button_Click_Add refuses to open the convert
        /// dialog for larger files.
        /// </summary>
        private static readonly long MaxConvertFileSize = 500 * 1024 * 1024;

        /// <summary>
        /// The PID must be known before anything else because it picks the resource folders, the
        /// LCD size and the registry key. mode defaults to 0 and szPID to an empty string. An empty
        /// PID still runs through the map lookups, and the results then depend on
        /// DeviceResolutionMap.
        /// </summary>
        public MemoStreamTheme(SerialMessenger messenger, int Style, int mode = 0, string szPID = "")
        {
            InitializeComponent();
            _messenger = messenger;
            _Style = Style;
            _Mode = mode;
            strUSB_pid = szPID;
            // Runs before SetLCDSize and before any loading, so _ImagePath_now and the main-window
            // fields are ready when StartTheme and the tile grid need them.
            GetResourceAndHandle_By_PID(strUSB_pid);

            // 啟用內部粘貼行為
            richTextBoxEditor.AddHandler(DataObject.PastingEvent, new DataObjectPastingEventHandler(richTextBoxEditor_Pasting));

            (var 顯示寬, var 顯示高, var 原始寬, var 原始高, var 比例) = DeviceResolutionMap.GetLCDUIResourceByPid(strUSB_pid);
            // Only the display width and height reach SetLCDSize. The original size and ratio from
            // the same tuple are copied into locals here and not used further in this constructor.
            double width = 顯示寬,
                        height = 顯示高,
                        widthOrgSreen = 原始寬,
                        heightOrgSreen = 原始高,
                        ratio = 比例;

            SetLCDSize(width, height);

            richTextBoxEditor.Foreground = Brushes.White;

            richTextBoxEditor.FontSize = 24;

            // Focus comes first so the caret placement below takes effect in a focused editor.
            // GetPositionAtOffset(20) returns null when the document is shorter than 20 symbols,
            // which is why the caret is moved only on a non-null result.
            richTextBoxEditor.Focus();

            // Set the caret position programmatically
            TextPointer position = richTextBoxEditor.Document.ContentStart;
            position = position.GetPositionAtOffset(20);

            if (position != null)
            {
                richTextBoxEditor.CaretPosition = position;
            }

            // The property setter only stores the value; it does not touch the editor, whose
            // Foreground was set to white just above.
            MemoTextColor = Colors.Black;

            Color color = System.Windows.Media.Color.FromArgb(255, 42, 42, 42);
            Color colorFG = System.Windows.Media.Color.FromArgb(255, 112, 112, 112);
            cmbFontFamily.Background = new SolidColorBrush(color);
            // Sorting by Source puts the installed fonts in alphabetical order by family name for
            // the combo box.
            cmbFontFamily.ItemsSource = Fonts.SystemFontFamilies.OrderBy(f => f.Source);
            cmbFontFamily.Foreground = new SolidColorBrush(colorFG);
            // Preset sizes offered in the font-size combo. cmbFontSize_TextChanged also accepts
            // any typed number.
            List<double> snipsize = new List<double> { 8, 9, 10, 11, 12, 14, 16, 18, 20, 22, 24, 26, 28, 36, 48, 72 };
            cmbFontSize.ItemsSource = snipsize;

            // Keeps the preview scrolled to its top whenever its content is replaced, so the
            // rendered image starts at the first line.
            this.richTextBoxEditorPreview.TextChanged += new TextChangedEventHandler(RichTextBoxEditorPreview_TextChanged);

            SetupContextMenu(); // 初始化右鍵選單
        }

        /// <summary>
        /// Stores the device resolution in nLCDDisplayWidth/Height, which rendering and streaming
        /// use, and sizes the on-screen editor separately. For four known device widths the editor
        /// is shown at a fixed 480-pixel-wide scaled size; any other width is shown at native pixel
        /// size. For example, width 960 gives a 480×240 border and a 470×230 editor.
        /// </summary>
        private void SetLCDSize(double width, double height)
        {

            nLCDDisplayWidth = (int)width;
            nLCDDisplayHeight = (int)height;
            // The outer grid and both borders take the full editor size. Both RichTextBoxes are 10
            // pixels smaller in each direction, leaving room for the border around them.
            if (width == 1480)
            {
                int lcdW = 480;
                int lcdH = 234;

                resizableGrid.Width = lcdW;
                resizableGrid.Height = lcdH;

                richTextBoxBorderPreview.Width = lcdW;
                richTextBoxBorderPreview.Height = lcdH;

                richTextBoxEditorBorder.Width = lcdW;
                richTextBoxEditorBorder.Height = lcdH;

                richTextBoxEditorPreview.Width = lcdW - 10;
                richTextBoxEditorPreview.Height = lcdH - 10;

                richTextBoxEditor.Width = lcdW - 10;
                richTextBoxEditor.Height = lcdH - 10;
            }
            else if (width == 960)
            {
                int lcdW = 480;
                int lcdH = 240;

                resizableGrid.Width = lcdW;
                resizableGrid.Height = lcdH;

                richTextBoxBorderPreview.Width = lcdW;
                richTextBoxBorderPreview.Height = lcdH;

                richTextBoxEditorBorder.Width = lcdW;
                richTextBoxEditorBorder.Height = lcdH;

                richTextBoxEditorPreview.Width = lcdW - 10;
                richTextBoxEditorPreview.Height = lcdH - 10;

                richTextBoxEditor.Width = lcdW - 10;
                richTextBoxEditor.Height = lcdH - 10;
            }
            else if (width == 2240)
            {
                int lcdW = 480;
                int lcdH = 230;

                resizableGrid.Width = lcdW;
                resizableGrid.Height = lcdH;

                richTextBoxBorderPreview.Width = lcdW;
                richTextBoxBorderPreview.Height = lcdH;

                richTextBoxEditorBorder.Width = lcdW;
                richTextBoxEditorBorder.Height = lcdH;

                richTextBoxEditorPreview.Width = lcdW - 10;
                richTextBoxEditorPreview.Height = lcdH - 10;

                richTextBoxEditor.Width = lcdW - 10;
                richTextBoxEditor.Height = lcdH - 10;
            }
            else if (width == 320)
            {
                int lcdW = 480;
                int lcdH = 360;

                resizableGrid.Width = lcdW;
                resizableGrid.Height = lcdH;

                richTextBoxBorderPreview.Width = lcdW;
                richTextBoxBorderPreview.Height = lcdH;

                richTextBoxEditorBorder.Width = lcdW;
                richTextBoxEditorBorder.Height = lcdH;

                richTextBoxEditorPreview.Width = lcdW - 10;
                richTextBoxEditorPreview.Height = lcdH - 10;

                richTextBoxEditor.Width = lcdW - 10;
                richTextBoxEditor.Height = lcdH - 10;
            }
            else
            {
                // Fallback for widths without a scaled layout: the editor is drawn at device
                // pixels, so a 480×480 display gets a 480×480 border and a 470×470 text box.
                resizableGrid.Width = nLCDDisplayWidth;
                resizableGrid.Height = nLCDDisplayHeight;

                richTextBoxBorderPreview.Width = nLCDDisplayWidth;
                richTextBoxBorderPreview.Height = nLCDDisplayHeight;

                richTextBoxEditorBorder.Width = nLCDDisplayWidth;
                richTextBoxEditorBorder.Height = nLCDDisplayHeight;

                richTextBoxEditorPreview.Width = nLCDDisplayWidth - 10;
                richTextBoxEditorPreview.Height = nLCDDisplayHeight - 10;

                richTextBoxEditor.Width = nLCDDisplayWidth - 10;
                richTextBoxEditor.Height = nLCDDisplayHeight - 10;
            }

        }

        /// <summary>
        /// Hooked in the constructor. Scrolling to the top keeps the render in
        /// GetMemoPreviewToImageBytesAsync aligned with the first line after content is copied in.
        /// </summary>
        private void RichTextBoxEditorPreview_TextChanged(object sender, TextChangedEventArgs e)
        {
            richTextBoxEditorPreview.ScrollToHome();
        }

        /// <summary>
        /// Device resolution used for every rendered, resized and streamed frame; 480×480 until
        /// SetLCDSize overwrites it in the constructor.
        /// </summary>
        public int nLCDDisplayWidth = 480;
        public int nLCDDisplayHeight = 480;


        /// <summary>
        /// 關閉閃動
        /// </summary>
        private void StopClock()
        {
            // Stopping, resetting the button text and dropping the timer reference happen only
            // when a timer exists, so repeated calls are harmless.
            if (osdTimer != null)
            {
                osdTimer.Stop();
                btnOSDPlay.Content = "Apply";
                osdTimer = null;
            }
        }

        /// <summary>
        /// Counterpart of StartTheme; ReturnFromAPM_RESUMEAUTOMATIC calls the two in sequence to
        /// restart the page.
        /// </summary>
        public void StopTheme()
        {
            StopClock();
        }
        /// <summary>
        /// A null argument keeps the previously held messenger, so a restart can pass null. When
        /// the device reports it supports streaming only, it is resumed from its power state and
        /// switched to real-time display. That serial number is kept in lCurrentQueueSN.
        /// </summary>
        public void StartTheme(SerialMessenger messenger)
        {
            if (messenger != null)
            {
                _messenger = messenger;
            }
            if (_messenger.Status())
            {
                // The resume and real-time mode requests go out only for stream-only devices;
                // every connected device still gets the brightness/rotation panel call below.
                if (_messenger.bOnlySupportStream)
                {
                    _messenger.SendPowerState(PowerState.pw_resume, false);
                    lCurrentQueueSN = _messenger.RealTimeDisplayMode(true);  // 啟動影像串流
                }
                SetOpen_Brightness_Rotation(4);
            }
            // reload type & filename
            LoadSettings();
            // LoadSettings is async void and returns to this point at its first await. By then the
            // memo text and strMemoBGImageFile are already in place, so startMemoOSD composes from
            // the same state LoadSettings just loaded.
            startMemoOSD();
        }

        /// <summary>
        /// Restores the memo in two parts. The memo document comes from {pid}_Memo.memo in
        /// ConfigFolder, trying four formats in turn. Background path, saved OSD bytes and last
        /// folder come from the registry. It then renders and sends a first frame and applies
        /// either the background image or the saved colour to the editor borders. Being async void,
        /// any exception after the first await is not observed by StartTheme.
        /// </summary>
        private async void LoadSettings()
        {

            // 1.0 load memo board contents
            try
            {
                // Same path SaveToBUffer_Click writes, so the memo saved with that button is what
                // reappears on the next start.
                string fileMemoText = System.IO.Path.Combine(AppLocalPaths.ConfigFolder, $"{strUSB_pid}_Memo.memo");
                if (File.Exists(fileMemoText))
                {
                    var fi = new FileInfo(fileMemoText);
                    long size = fi.Length; // 單位：byte
                    const long limit = 2 * 1024 * 1024; // 2MB

                    // Files over 2 MB (2,097,152 bytes) are deleted rather than loaded, so an
                    // oversized memo is discarded and the editor stays empty.
                    if (size > limit)
                    {
                        Console.WriteLine($"{OEMManager.Current.APP_NAME}: Memo file > 2MB, deleted. {fileMemoText}");
                        File.Delete(fileMemoText);
                    }
                    else
                    {
                        // FileShare.Read lets other readers open the file while it is loaded. The
                        // stream is closed before the preview copy below.
                        using (var fileStream = new System.IO.FileStream(fileMemoText, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            var textRange = new
                            TextRange(richTextBoxEditor.Document.ContentStart,
                                        richTextBoxEditor.Document.ContentEnd);
                            // 先清空現有內容
                            textRange.Text = string.Empty;
                            // Order matters: XamlPackage first, then Xaml, then RTF, then plain
                            // text. Files from SaveToBUffer_Click and Save_Executed are
                            // XamlPackage, while SaveMemo_Click writes RTF, so each of them finds
                            // a matching reader.
                            bool loaded = false;

                            // 嘗試以不同的格式來讀取檔案
                            try
                            {
                                // Each attempt rewinds to the start because a failed Load may
                                // already have consumed part of the stream.
                                fileStream.Position = 0;
                                textRange.Load(fileStream, DataFormats.XamlPackage);
                                loaded = true;
                                Console.WriteLine($"{OEMManager.Current.APP_NAME}: Memo loaded as XamlPackage.");
                            }
                            catch { /* 此格式讀取失敗，忽略並嘗試下一個 */ }

                            if (!loaded)
                            {
                                try
                                {
                                    fileStream.Position = 0;
                                    textRange.Load(fileStream, DataFormats.Xaml);
                                    loaded = true;
                                    Console.WriteLine($"{OEMManager.Current.APP_NAME}: Memo loaded as Xaml.");
                                }
                                catch { /* 此格式讀取失敗，忽略並嘗試下一個 */ }
                            }

                            if (!loaded)
                            {
                                try
                                {
                                    fileStream.Position = 0;
                                    textRange.Load(fileStream, DataFormats.Rtf);
                                    loaded = true;
                                    Console.WriteLine($"{OEMManager.Current.APP_NAME}: Memo loaded as RTF.");
                                }
                                catch { /* 此格式讀取失敗，忽略並嘗試下一個 */ }
                            }

                            // Plain text is the last resort and drops all formatting. If it also
                            // fails, the editor stays empty because its text was cleared before
                            // the first attempt.
                            if (!loaded)
                            {
                                try
                                {
                                    fileStream.Position = 0;
                                    textRange.Load(fileStream, DataFormats.Text);
                                    loaded = true;
                                    Console.WriteLine($"{OEMManager.Current.APP_NAME}: Memo loaded as Text.");
                                }
                                catch (Exception txtEx)
                                {
                                    Console.WriteLine(
                                        $"{OEMManager.Current.APP_NAME}: Load memo TOTAL FAIL: {txtEx.Message}");
                                }
                            }
                        }
                        // 複製到預覽區
                        CopyRichTextBoxContent(richTextBoxEditor, richTextBoxEditorPreview);
                    }
                }
                else
                {
                    Console.WriteLine($"{OEMManager.Current.APP_NAME}: Memo file does not exist: {fileMemoText}");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"{OEMManager.Current.APP_NAME}: Error loading MemoText: {ex.Message}");
            }

            // 2.0 load memo board setting 
            if (settingsManager == null)
            {
                // Registry key path is Software\<APP_NAME>\<pid>_LCD_Display\MemoTheme, so each
                // device PID keeps its own background, colour and folder values.
                settingsManager = new GACommonRegSettingsManager($@"Software\{OEMManager.Current.APP_NAME}\{strUSB_pid}_LCD_Display\MemoTheme");
            }

            if (settingsManager != null)
            {
                // An empty path together with a saved colour means the user last chose a solid
                // colour; that case skips the default-wallpaper fallback below.
                strMemoBGImageFile = settingsManager.GetStringValue("MemoBGImageFile");
                // (1) 檢查檔案是否存在，若不存在就改回預設
                if (!System.IO.File.Exists(strMemoBGImageFile) && string.IsNullOrEmpty(settingsManager.GetStringValue("MemoBackGroundColor")))
                {
                    // A missing or stale saved path falls back to the bundled default wallpaper
                    // for this resolution and is written back, so the next start finds a real
                    // file. A saved background colour keeps the empty path instead.
                    strMemoBGImageFile = System.IO.Path.Combine(_ImagePath_now, "Default_wallpaper05.jpg");
                    settingsManager.SetStringValue("MemoBGImageFile", strMemoBGImageFile);
                }
                // Loaded so the last rendered memo bytes are available in memory; SendImageToLCD
                // and SendImageToSettings write this value.
                memoOSDimageBuffer = settingsManager.GetBinaryValue("MemoOSDImageBuffer");
                strImageVideoFolder = settingsManager.GetStringValue("ImageVideoFolder");
            }

            // (2) 選好背景檔後, 直接處理並更新到 memoBoard
            if (!string.IsNullOrEmpty(strMemoBGImageFile))
            {
                // When the background image resizes successfully, its brush is put on both borders
                // and the method returns before the colour lookup. A failed resize, which yields
                // null, falls through to ReadRegistryMemoBackgroundColor instead.
                await UpdateMemo_And_Background_AndToLCD(strMemoBGImageFile, nLCDDisplayWidth, nLCDDisplayHeight);
                byte[] processedImage = GarraDor.GACommonMedia.ResizeAndCropImage(strMemoBGImageFile, nLCDDisplayWidth, nLCDDisplayHeight);
                if (processedImage != null)
                {
                    ImageBrush resizedImageBrush = new ImageBrush(GACommonMedia.GetImageFromByteArray(processedImage));
                    richTextBoxEditor.Background = Brushes.Transparent;
                    richTextBoxEditorPreview.Background = Brushes.Transparent;
                    richTextBoxEditorBorder.Background = resizedImageBrush;
                    richTextBoxBorderPreview.Background = resizedImageBrush;
                    return;
                }
            }
            else
            {
                // With no background file the memo is sent on its own, and then the saved colour,
                // if any, is painted on the editor borders.
                await UpdateMemo_And_Background_AndToLCD(strMemoBGImageFile, nLCDDisplayWidth, nLCDDisplayHeight);
            }

            // (3) Then, get memo background color
            ReadRegistryMemoBackgroundColor();
        }

        /// <summary>
        /// Called after the system resumes from sleep. The device has to be told again to enter
        /// stream mode, so the page is stopped and started with the given messenger.
        /// </summary>
        public void ReturnFromAPM_RESUMEAUTOMATIC(SerialMessenger messenger)
        {
            // Invoke blocks the caller until the UI thread has run the restart, because StartTheme
            // touches controls.
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(() => ReturnFromAPM_RESUMEAUTOMATIC(messenger));
                return;
            }

            StopTheme();
            StartTheme(messenger);
        }
        /// <summary>
        /// Builds and sends the current LCD frame in four steps. It renders the memo preview to PNG
        /// bytes, resizes and crops the background image to the device size, blends the memo over
        /// it, and streams the result. A background that is not .jpg/.jpeg/.png/.bmp, or one that
        /// fails to resize, is treated as absent and only the memo is sent. When the preview is
        /// hidden, the last saved {pid}_MemoTemp.jpg is streamed instead.
        /// </summary>
        private async Task UpdateMemo_And_Background_AndToLCD(string filePath, int newWidth, int newHeight)
        {
            // (1) 先取得 memo 預覽區的圖片 byte[] (已去空白)
            byte[] memoBytes = await GetMemoPreviewToImageBytesAsync();  // Task<byte[]>

            // A null result means the preview was hidden or had zero size; only then is the saved
            // snapshot considered.
            if (memoBytes != null)
            {
                // (2.a) 背景來自檔案
                byte[] resizedBg = null;
                // Selection by extension: a .mp4 background is not composed here, so the memo
                // alone goes to the device.
                string ext = System.IO.Path.GetExtension(filePath).ToLower();
                if (ext == ".jpg" || ext == ".jpeg" || ext == ".png" || ext == ".bmp")
                {
                    resizedBg = GarraDor.GACommonMedia.ResizeAndCropImage(filePath, newWidth, newHeight);
                }

                // (3) 把 "memo(含透明)" 合併到 "resizedBg" 上
                if (resizedBg != null)
                {
                    using (MemoryStream bgMs = new MemoryStream(resizedBg))
                    using (Bitmap bgBitmap = new Bitmap(bgMs))
                    using (MemoryStream memoMs = new MemoryStream(memoBytes))
                    using (Bitmap memoBitmap = new Bitmap(memoMs))
                    {
                        // 0.85 scales the memo layer's alpha, so a fully opaque memo pixel lands
                        // at 85% over the background. The combined bitmap is disposed here after
                        // ProcessStreamVideo_NewFrame has sent its clone.
                        Bitmap combined = CombineOSDOnBackground(bgBitmap, memoBitmap, 0.85f);
                        ProcessStreamVideo_NewFrame(combined);
                        combined.Dispose();
                    }
                }
                else
                {
                    // (4) 若背景不是圖片或什麼都沒有 => 只把 memo 圖放上去
                    using (MemoryStream memoMs = new MemoryStream(memoBytes))
                    using (Bitmap memoBitmap = new Bitmap(memoMs))
                    {
                        // The memo image alone is scaled to the LCD by RenderFrameForLcd using the
                        // current _videoScaleMode.
                        ProcessStreamVideo_NewFrame(memoBitmap);
                    }
                }
            }
            else
            {
                // (5) 若 also memoBytes == null => 只把背景圖片/影片繪出去 (或做背景 + etc.)
                if (!richTextBoxBorderPreview.IsVisible)
                {
                    // This JPEG is the one SendImageToSettings writes when asked to update, so it
                    // holds the last memo frame rendered while the preview was visible.
                    string fileMemoTemp = System.IO.Path.Combine(AppLocalPaths.ConfigFolder, $"{strUSB_pid}_MemoTemp.jpg");
                    if (File.Exists(fileMemoTemp))
                    {
                        byte[] resizedBg = null;
                        string ext = System.IO.Path.GetExtension(fileMemoTemp).ToLower();
                        if (ext == ".jpg" || ext == ".jpeg" || ext == ".png" || ext == ".bmp")
                        {
                            resizedBg = GarraDor.GACommonMedia.ResizeAndCropImage(fileMemoTemp, newWidth, newHeight);
                        }
                        if (resizedBg != null)
                        {
                            using (MemoryStream bgMs = new MemoryStream(resizedBg))
                            using (Bitmap bgBitmap = new Bitmap(bgMs))
                            {
                                ProcessStreamVideo_NewFrame(bgBitmap);
                            }
                        }
                    }
                }

            }
        }

        /// <summary>
        /// Returns a new premultiplied-ARGB bitmap the size of the background, which the caller
        /// must dispose. The background is drawn first, then the OSD on top with its alpha
        /// multiplied by opacity. The OSD is stretched to the background's full size, so a 470×230
        /// memo drawn over a 480×240 background is scaled up to 480×240.
        /// </summary>
        private Bitmap CombineOSDOnBackground(Bitmap bgBitmap, Bitmap osdBitmap, float opacity)
        {
            Bitmap combined = new Bitmap(bgBitmap.Width, bgBitmap.Height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);

            using (Graphics g = Graphics.FromImage(combined))
            {
                // 1. 先把背景畫到合成圖上
                g.DrawImage(bgBitmap, 0, 0, bgBitmap.Width, bgBitmap.Height);

                // 透明度設定（若 opacity < 1.0）
                System.Drawing.Imaging.ColorMatrix matrix = new System.Drawing.Imaging.ColorMatrix();
                // In a ColorMatrix, Matrix33 multiplies the alpha channel. With the identity
                // defaults elsewhere, colours pass through and only transparency changes, for
                // example 0.85 × 255 ≈ 217.
                matrix.Matrix33 = opacity; // Alpha 通道（0~1）
                System.Drawing.Imaging.ImageAttributes attributes = new System.Drawing.Imaging.ImageAttributes();
                attributes.SetColorMatrix(matrix,
                    System.Drawing.Imaging.ColorMatrixFlag.Default,
                    System.Drawing.Imaging.ColorAdjustType.Bitmap);

                // 3. 計算要繪製 OSD 的區域
                Rectangle destRect = new Rectangle(0, 0, bgBitmap.Width, bgBitmap.Height);
                // The source rectangle is the whole OSD and the destination is the whole
                // background, which produces the stretch.
                g.DrawImage(
                    osdBitmap,
                    destRect,
                    0, 0,
                    osdBitmap.Width,
                    osdBitmap.Height,
                    GraphicsUnit.Pixel,
                    attributes);
            }

            return combined;
        }

        /// <summary>
        /// The callee wraps its argument in a using block and disposes it, so a clone is handed
        /// over and the caller's bitmap stays valid for its own disposal.
        /// </summary>
        private void ProcessStreamVideo_NewFrame(System.Drawing.Bitmap bitmap)
        {
            using (Bitmap currentBitmap = (Bitmap)bitmap.Clone())
            {
                VideoCallbackVideo_NewFrame(currentBitmap);
            }
        }
        /// <summary>
        /// Takes ownership of the bitmap it is given and disposes it after use. It renders the
        /// frame to LCD size, keeps that as latestStreamBitmap, and sends it as JPEG when the
        /// messenger is connected. Exceptions are logged and swallowed, so a failed frame does not
        /// stop later ones.
        /// </summary>
        private void VideoCallbackVideo_NewFrame(System.Drawing.Bitmap bitmap)
        {
            try
            {
                lock (frameLock)
                {
                    // 釋放上一張預覽圖，使用當前幀作為預覽
                    latestStreamBitmap?.Dispose();// 保存最新幀
                    // The incoming frame is no longer needed once RenderFrameForLcd has produced a
                    // new bitmap from it.
                    using (Bitmap currentBitmap = bitmap)
                    {
                        // This becomes the page's owned latest frame; the next call disposes it.
                        latestStreamBitmap = RenderFrameForLcd(currentBitmap, nLCDDisplayWidth, nLCDDisplayHeight, _videoScaleMode);   // 使用當前幀作為預覽

                        // A frame is sent only when the messenger's queue is empty, so frames
                        // arriving while a send is pending are dropped rather than queued, though
                        // each still updates latestStreamBitmap.
                        if (_messenger != null && _messenger.Status() && _messenger.GetQueueCount() < 1)
                        {
                            // Encoded at nLCDJpegQuality (50); the returned serial number replaces
                            // lCurrentQueueSN.
                            byte[] imageBuffer = GACommonMedia.ConvertBitmapToJpgBuffer(latestStreamBitmap, nLCDJpegQuality);
                            try
                            {
                                double divide = Math.Ceiling((double)imageBuffer.Length / 1024d);
                                lCurrentQueueSN = _messenger.SendRealTimeDataBuf(imageBuffer);
                            }
                            catch (Exception)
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
        /// Produces a new targetW×targetH bitmap on a black canvas, and the caller owns it.
        /// FillCrop crops the centre to the target aspect ratio and scales it to fill. FitNoUpscale
        /// fits without enlarging. Fit and any unlisted mode scale up or down to fit with black
        /// bars.
        /// </summary>
        private System.Drawing.Bitmap RenderFrameForLcd(Bitmap originalBitmap, int targetW, int targetH, VideoScaleMode mode)
        {
            int srcW = originalBitmap.Width;
            int srcH = originalBitmap.Height;

            switch (mode)
            {
                // FillCrop example: for a 1920×1080 source into 480×480, the crop area is a
                // centred square region of the source, which is then scaled to 480×480 with no
                // bars.
                case VideoScaleMode.FillCrop:
                    // 中心鋪滿裁切
                    var (cropX, cropY, cropWidth, cropHeight) = GACommonMedia.GetCenteredMaxRatioArea(srcW, srcH, targetW, targetH);
                    // GetCenteredMaxRatioArea 會回傳裁切區(原圖上的左上與右下座標)
                    Rectangle cropArea = new Rectangle(cropX, cropY, cropWidth - cropX, cropHeight - cropY);

                    // (1) 先裁切到 cropDest
                    using (Bitmap cropDest = originalBitmap.Clone(cropArea, originalBitmap.PixelFormat))
                    {
                        // (2) 再放大到 (targetW, targetH)
                        Bitmap finalBmp = new Bitmap(targetW, targetH);
                        // Drawing the cropped region into the full target size performs the
                        // scaling; the black clear only shows if the crop area does not match the
                        // target aspect ratio.
                        using (Graphics g = Graphics.FromImage(finalBmp))
                        {
                            g.Clear(System.Drawing.Color.Black);
                            g.CompositingQuality = CompositingQuality.HighQuality;
                            g.SmoothingMode = SmoothingMode.HighQuality;
                            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                            g.DrawImage(cropDest, 0, 0, targetW, targetH);
                        }
                        return finalBmp;
                    }

                // FitNoUpscale example: a 300×200 source on a 480×480 target stays 300×200 and is
                // drawn at (90, 140). A 960×480 source exceeds the width, so it is shrunk to
                // 480×240 at (0, 120).
                case VideoScaleMode.FitNoUpscale:
                    // 如果原圖比目標小 => 直接置中貼黑底
                    // 如果更大 => 先等比例縮小到合適大小(小於等於 targetW, H), 再置中黑底
                    Bitmap bmpNoUp = new Bitmap(targetW, targetH);
                    using (Graphics g = Graphics.FromImage(bmpNoUp))
                    {
                        g.Clear(System.Drawing.Color.Black);
                        g.CompositingQuality = CompositingQuality.HighQuality;
                        g.SmoothingMode = SmoothingMode.HighQuality;
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;

                        int fitW, fitH;
                        // Both dimensions must fit for the image to keep its own size; if either
                        // exceeds the target, the aspect-preserving shrink below is used.
                        if (srcW <= targetW && srcH <= targetH)
                        {
                            // 直接不放大
                            fitW = srcW;
                            fitH = srcH;
                        }
                        else
                        {
                            // 先等比例縮小
                            float imgR = (float)srcW / srcH;
                            float canvasR = (float)targetW / targetH;
                            // A wider-than-canvas image is limited by width, otherwise by height.
                            // Integer truncation can leave a one-pixel gap, for example 480 /
                            // 1.7778 = 269.99, which gives 269.
                            if (imgR > canvasR)
                            {
                                fitW = targetW;
                                fitH = (int)(targetW / imgR);
                            }
                            else
                            {
                                fitH = targetH;
                                fitW = (int)(targetH * imgR);
                            }
                        }
                        // Integer halves centre the image; an odd leftover puts the extra pixel on
                        // the right or bottom.
                        int x = (targetW - fitW) / 2, y = (targetH - fitH) / 2;
                        g.DrawImage(originalBitmap, x, y, fitW, fitH);
                    }
                    return bmpNoUp;
                default:
                // Unknown enum values fall into Fit as well, so every mode returns a bitmap.
                case VideoScaleMode.Fit:
                    // 保持原圖比例置中貼上, 若比例不同, 會有黑邊
                    Bitmap fitBmp = new Bitmap(targetW, targetH);
                    using (Graphics g = Graphics.FromImage(fitBmp))
                    {
                        g.Clear(System.Drawing.Color.Black);
                        g.CompositingQuality = CompositingQuality.HighQuality;
                        g.SmoothingMode = SmoothingMode.HighQuality;
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;

                        // Fit example: 1920×1080 into 480×480 gives imgR 1.78 > canvasR 1.0, so
                        // fitW = 480, fitH = 270 and offsetY = (480 − 270) / 2 = 105, leaving
                        // 105-pixel black bars top and bottom.
                        float imgR = (float)srcW / srcH;
                        float canvasR = (float)targetW / targetH;
                        int fitW, fitH;
                        if (imgR > canvasR)
                        {
                            // 圖片相對偏寬 => 以寬度 = targetW
                            fitW = targetW;
                            fitH = (int)(targetW / imgR);
                        }
                        else
                        {
                            // 圖片相對偏高 => 以高度 = targetH
                            fitH = targetH;
                            fitW = (int)(targetH * imgR);
                        }
                        int offsetX = (targetW - fitW) / 2;
                        int offsetY = (targetH - fitH) / 2;
                        g.DrawImage(originalBitmap, offsetX, offsetY, fitW, fitH);
                    }
                    return fitBmp;
            }
        }

        /// <summary>
        /// Sends a background file to the device as a still image or a video, returning true only
        /// when a buffer was handed to SendBGDataBuf. It returns false for a missing file, a
        /// disconnected messenger, an unsupported extension, a failed resize, a video over 25 MB,
        /// or any exception.
        /// </summary>
        private bool PlayBGFile(string filePath, int newWidth, int newHeight)
        {
            if (!System.IO.File.Exists(filePath))
            {
                return false;
            }
            if (_messenger != null && _messenger.Status())
            {
                try
                {
                    string extension = System.IO.Path.GetExtension(filePath).ToLower();
                    // Stills are resized and cropped to the requested size first; the second
                    // SendBGDataBuf argument is false for images and true for the .mp4 branch.
                    if (extension == ".jpg" || extension == ".jpeg" || extension == ".png" || extension == ".bmp")
                    {
                        // Resize the image to the specified width and height
                        byte[] imageBytes = GACommonMedia.ResizeAndCropImage(filePath, newWidth, newHeight);

                        if (imageBytes != null)
                        {
                            double divide = Math.Ceiling((double)imageBytes.Length / 1024d);
                            Console.WriteLine(divide);
                            lCurrentQueueSN = _messenger.SendBGDataBuf(imageBytes, false, 0, 0, 0);

                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    }
                    else if (extension == ".mp4")
                    {
                        try
                        {
                            // The size is checked before reading because the whole video is loaded
                            // into one byte array below.
                            long fileSize = new FileInfo(filePath).Length;
                            if (fileSize > MaxPlayVideoFileSize)
                            {
                                Console.WriteLine($"{OEMManager.Current.APP_NAME}: Skip large video (>20MB): {filePath} ({fileSize / 1024 / 1024} MB)");
                                return false;
                            }

                            using (System.IO.FileStream fstream = new System.IO.FileStream(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                            {
                                long nByte = fstream.Length;
                                byte[] imageBytes = new byte[nByte];
                                // A single Read call is used with a buffer sized to the full file
                                // length.
                                fstream.Read(imageBytes, 0, imageBytes.Length);
                                double divide = Math.Ceiling((double)imageBytes.Length / 1024d);
                                Console.WriteLine(divide);
                                lCurrentQueueSN = _messenger.SendBGDataBuf(imageBytes, true, 0, 0, 0);
                                return true;
                            }
                        }
                        catch (System.IO.IOException ioException)
                        {
                            Console.WriteLine("An IO exception has been thrown!");
                            Console.WriteLine(ioException.ToString());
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
        /// async void wrapper so StartTheme can start a frame send without awaiting it; it uses
        /// strMemoBGImageFile as set by LoadSettings.
        /// </summary>
        private async void startMemoOSD()
        {
            await UpdateMemo_And_Background_AndToLCD(strMemoBGImageFile, nLCDDisplayWidth, nLCDDisplayHeight);
        }

        /// <summary>
        /// Stores the colour only; nothing in this class reacts when it changes, so setting it does
        /// not recolour existing text.
        /// </summary>
        public System.Windows.Media.Color MemoTextColor
        {
            get
            {
                return memoTextColor;
            }
            set
            {
                if (memoTextColor != value)
                {
                    memoTextColor = value;
                }
            }
        }


        /// <summary>
        /// Renders richTextBoxBorderPreview, including its background brush and the preview text,
        /// to PNG bytes at its on-screen size and 96 DPI. It returns null when the border is hidden
        /// or has not been laid out yet, which is what tells UpdateMemo_And_Background_AndToLCD to
        /// use the saved snapshot.
        /// </summary>
        private async Task<byte[]> GetMemoPreviewToImageBytesAsync()
        {
            if (richTextBoxBorderPreview.IsVisible)
            {
                // Awaiting an empty action at Render priority lets pending layout and render work
                // run first, so ActualWidth/Height and the copied content are current when
                // captured.
                await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render);
                int width = (int)richTextBoxBorderPreview.ActualWidth;
                int height = (int)richTextBoxBorderPreview.ActualHeight;
                // A zero size means the panel has not been laid out; RenderTargetBitmap does not
                // accept zero dimensions, so null is returned instead.
                if (width <= 0 || height <= 0)
                    return null;

                // Pbgra32 keeps transparency, so transparent parts of the preview remain
                // transparent when CombineOSDOnBackground blends this image.
                var rtb = new RenderTargetBitmap(width, height, 96d, 96d, PixelFormats.Pbgra32);
                rtb.Render(richTextBoxBorderPreview);
                return SaveRenderTargetBitmapAsPng(rtb);
            }
            return null;
        }

        private void Dialog_DoneClicked(object sender, EventArgs e)
        {
        }
        /// <summary>
        /// Adds a new background picture. The user picks an image starting in the last-used folder.
        /// The choice is saved to the registry, which also clears any saved colour, and after a
        /// size check it goes through ConvertDialog for this PID. The converted output is copied
        /// into the resolution's image folder, added as a tile and shown behind the editor.
        /// Cancelling the convert dialog stops there, after the registry has already been updated.
        /// </summary>
        private void Button_Click_Add(object sender, RoutedEventArgs e)
        {
            // open file dialog

            // 建立 OpenFileDialog
            var openFileDialog = new OpenFileDialog();

            // 設定過濾條件：只顯示圖片檔案
            openFileDialog.Filter = "Image files (*.png;*.jpeg;*.jpg;*.bmp)|*.png;*.jpeg;*.jpg;*.bmp";

            // Both null and empty fall back to the user's Pictures folder.
            if (strImageVideoFolder == null)
            {
                strImageVideoFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyPictures);
            }
            else
            {
                if (string.IsNullOrEmpty(strImageVideoFolder))
                {
                    strImageVideoFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyPictures);
                }
            }

            openFileDialog.InitialDirectory = strImageVideoFolder;

            // 開啟檔案對話框
            if (openFileDialog.ShowDialog() == true)
            {
                // 單選：取得使用者選擇的檔案路徑
                imagePath = openFileDialog.FileName;

                string extension = string.Empty;
                extension = System.IO.Path.GetExtension(imagePath).ToLower();

                // The dialog filter already limits the choice, but the extension is checked again
                // because the user can type any file name.
                if (extension.Equals(".jpg") || extension.Equals(".jpeg") || extension.Equals(".png") || extension.Equals(".bmp"))
                {
                    if (imagePath != null)
                    {
                        // Update files
                        strMemoBGImageFile = imagePath;


                        if (imagePath != null)
                        {
                            if (System.IO.Path.HasExtension(imagePath))
                            {
                                // 如果有副檔名，取得該檔案所屬的資料夾
                                strImageVideoFolder = System.IO.Path.GetDirectoryName(imagePath);
                            }
                            else
                            {
                                // 如果沒有副檔名，直接視為路徑（資料夾）往下處理
                                strImageVideoFolder = imagePath;
                            }
                        }

                        // The saved path is the file picked in the dialog, while the tile and
                        // editor background below use the converted output path.
                        if (settingsManager != null)
                        {
                            settingsManager.SetStringValue("MemoBGImageFile", strMemoBGImageFile);
                            settingsManager.SetStringValue("MemoBackGroundColor", "");
                            settingsManager.SetStringValue("ImageVideoFolder", strImageVideoFolder);
                        }

                        long fileSize = 0;
                        // 讀取更改
                        try
                        {
                            using (FileStream fstream = new FileStream(imagePath, FileMode.Open, FileAccess.Read))
                            {
                                fileSize = fstream.Length;
                                Console.WriteLine($"{imagePath} fileSize:{fileSize}");
                            }
                            // The length is taken from an open FileStream, so a file that cannot
                            // be opened is reported through the IOException branch and the method
                            // returns.
                            if (fileSize > MaxConvertFileSize)
                            {
                                MessageBox.Show($"{OEMManager.Current.APP_NAME}: Failed to load video: Too large");
                                return;
                            }
                        }
                        catch (System.IO.IOException ioException)
                        {
                            Console.WriteLine($"{OEMManager.Current.APP_NAME}: An IO exception has been thrown!");
                            Console.WriteLine(ioException.ToString());
                            return;
                        }

                        // OutputFolderPath is null and the result is read from
                        // dialog.OutputFileName after the dialog closes.
                        ConvertDialog dialog = new ConvertDialog
                        {
                            DevicePID = strUSB_pid,
                            InputFilePath = imagePath,
                            OutputFolderPath = null
                        };
                        dialog.ApplyInitialSettings();
                        dialog.DoneClicked += Dialog_DoneClicked;
                        // 假設本視窗的型別為 Window，可直接使用 this
                        Window parentWindow = Window.GetWindow(this);
                        if (parentWindow != null)
                        {
                            dialog.Owner = parentWindow;
                            // Centres the dialog on the parent: for a 1200-wide parent at Left 100
                            // and an 800-wide dialog, Left = 100 + (1200 − 800) / 2 = 300.
                            Double DialogleftMarginWidth = (parentWindow.Width - dialog.Width) / 2;
                            Double DialogtopMarginHeight = (parentWindow.Height - dialog.Height) / 2;

                            dialog.WindowStartupLocation = WindowStartupLocation.Manual;
                            dialog.Left = parentWindow.Left + DialogleftMarginWidth;
                            dialog.Top = parentWindow.Top + DialogtopMarginHeight;
                        }

                        // Only a true result continues; imagePath and extension then refer to the
                        // converted file.
                        if (dialog.ShowDialog() == true) // 等待使用者選擇
                        {
                            string convertFilePath = dialog.OutputFileName;
                            imagePath = convertFilePath;
                            extension = System.IO.Path.GetExtension(imagePath).ToLower();
                        }
                        else
                        {
                            // The panel request is sent again before returning from a cancelled
                            // convert.
                            SetOpen_Brightness_Rotation(4);
                            return; // 使用者取消操作
                        }

                        // Argument 1 means load the picture as the tile thumbnail and wire the
                        // tile's click handlers; Add_Mp4Img copies imagePath into the image
                        // folder.
                        Add_Mp4Img(1);
                        Console.WriteLine("Memo OpenFile_Back filePath " + imagePath);
                        Console.WriteLine("Memo OpenFile_Back extension " + extension);
                        SetBackgroundImage(imagePath);
                    }
                }

            }
        }

        /// <summary>
        /// Paints the image, resized and cropped to the LCD resolution, behind both editors by
        /// making the RichTextBoxes transparent and giving their borders the same ImageBrush. A
        /// failed resize, a null result, leaves the current background in place. Any exception is
        /// shown to the user instead of being thrown.
        /// </summary>
        private void SetBackgroundImage(string imagePath)
        {
            try
            {
                // Resize the image using the provided logic
                byte[] processedImage = GarraDor.GACommonMedia.ResizeAndCropImage(imagePath, nLCDDisplayWidth, nLCDDisplayHeight);

                if (processedImage != null)
                {
                    // Create ImageBrush with the resized image
                    ImageBrush resizedImageBrush = new ImageBrush(GACommonMedia.GetImageFromByteArray(processedImage));

                    // Set the ImageBrush as the background for the RichTextBox controls
                    richTextBoxEditor.Background = Brushes.Transparent;
                    richTextBoxEditorPreview.Background = Brushes.Transparent;
                    richTextBoxEditorBorder.Background = resizedImageBrush;
                    richTextBoxBorderPreview.Background = resizedImageBrush;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"{OEMManager.Current.APP_NAME}: Error loading image: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Turns encoded image bytes into a frozen BitmapImage, returning null for null or empty
        /// input. OnLoad decodes during EndInit, so the memory stream can be disposed as soon as
        /// the using block ends.
        /// </summary>
        public static BitmapImage GetImageFromByteArray(byte[] imageData)
        {
            if (imageData == null || imageData.Length == 0)
            {
                // 如果資料為空或 null，則無法創建圖片
                return null;
            }

            BitmapImage bitmapImage = new BitmapImage();
            using (MemoryStream memoryStream = new MemoryStream(imageData))
            {
                memoryStream.Position = 0;
                bitmapImage.BeginInit();
                // 這樣設定 CreateOptions，取變色問題解決
                bitmapImage.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
                // Without OnLoad the image would read from the stream lazily, after the using
                // block has already disposed it.
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImage.UriSource = null;
                bitmapImage.StreamSource = memoryStream;
                bitmapImage.EndInit();
            }

            // 凍結以便於線程共享
            bitmapImage.Freeze();
            // The frozen image is read-only, so it can be handed to brushes on any thread.
            return bitmapImage;
        }
        private void SaveImage_Click(object sender, RoutedEventArgs e)
        {
            SaveMemoAsImage();
        }
        /// <summary>
        /// Renders the preview text box at LCD resolution and offers to save it as PNG in Pictures.
        /// Only richTextBoxEditorPreview is rendered, not its border, so the background brush is
        /// not part of the saved picture. Errors are shown in a message box.
        /// </summary>
        private void SaveMemoAsImage()
        {
            try
            {
                // Width and height come from the device resolution, not the control size, so on
                // the scaled layouts the control occupies only part of the saved bitmap.
                RenderTargetBitmap renderBitmap = new RenderTargetBitmap(
                    nLCDDisplayWidth, nLCDDisplayHeight,
                    96, 96, PixelFormats.Default); // Default is 96 DPI

                // Render only the content of the RichTextBox
                renderBitmap.Render(richTextBoxEditorPreview);

                // Save the RenderTargetBitmap to a file
                BitmapEncoder encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(renderBitmap));

                using (MemoryStream ms = new MemoryStream())
                {
                    encoder.Save(ms);
                    byte[] imageBytes = ms.ToArray();

                    // Open a file save dialog
                    SaveFileDialog saveFileDialog = new SaveFileDialog
                    {
                        Filter = "PNG files (*.png)|*.png",
                        InitialDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyPictures)
                    };

                    if (saveFileDialog.ShowDialog() == true)
                    {
                        System.IO.File.WriteAllBytes(saveFileDialog.FileName, imageBytes);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"{OEMManager.Current.APP_NAME}: Error saving image: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Saves the editor as RTF to a user-chosen file. LoadSettings and Open_Executed both try
        /// RTF after XamlPackage, so these files load back, though embedded pictures are not kept
        /// the way XamlPackage keeps them.
        /// </summary>
        private void SaveMemo_Click(object sender, RoutedEventArgs e)
        {
            // Save the RichTextBox content to a file
            SaveFileDialog saveFileDialog = new SaveFileDialog
            {
                Filter = "Memo Files (*.memo)|*.memo|All Files (*.*)|*.*"
            };

            if (saveFileDialog.ShowDialog() == true)
            {
                TextRange textRange =
                new TextRange(
                    richTextBoxEditor.Document.ContentStart,
                    richTextBoxEditor.Document.ContentEnd);
                using (FileStream fileStream = new System.IO.FileStream(saveFileDialog.FileName, FileMode.Create))
                {
                    textRange.Save(fileStream, DataFormats.Rtf);
                    fileStream.Close();
                }
            }
        }
        /// <summary>
        /// Applies the chosen family to the current selection; with an empty selection it affects
        /// text typed at the caret.
        /// </summary>
        private void cmbFontFamily_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cmbFontFamily.SelectedItem != null)
            {
                richTextBoxEditor.Selection
                    .ApplyPropertyValue(
                    TextElement.FontFamilyProperty,
                    cmbFontFamily.SelectedItem.ToString());
            }
        }

        private void cmbFontSize_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                double size = Convert.ToDouble(cmbFontSize.Text);
                richTextBoxEditor.Selection.ApplyPropertyValue(
                    TextElement.FontSizeProperty,
                    size);
            }
            catch (Exception ex) { Console.WriteLine("Exception :" + ex); }
        }

        /// <summary>
        /// Receives device replies on a messenger thread and moves handling to the UI thread with
        /// BeginInvoke, so the caller is not blocked. Codes 1000 and 2000 carry text for the
        /// brightness and rotation labels. Code 989 completes a tracked play command, and both 989
        /// and 991 send the panel request again.
        /// </summary>
        public void Messenger_DataReceived(int returncode, long lQueueSN, string ReceivedMessage)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                // lProcessQueueSN follows only command replies; the two label updates leave it
                // unchanged.
                if (returncode != 1000 && returncode != 2000)
                {
                    lProcessQueueSN = lQueueSN;
                }
                switch (returncode)
                {
                    // ProcessLCDPlayCallback looks up the entry AddMyLCDPlayData stored under this
                    // serial number.
                    case 989:
                        ProcessLCDPlayCallback(lProcessQueueSN);
                        SetOpen_Brightness_Rotation(4);
                        break;
                    case 991:
                        SetOpen_Brightness_Rotation(4);
                        break;
                    // ReceivedMessage is shown as-is with a percent sign appended, for example
                    // "80" becomes "80 %".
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
        /// Records a sent command's serial number and file name with the send time in Unix
        /// milliseconds, so ProcessLCDPlayCallback can report the round-trip time.
        /// </summary>
        public void AddMyLCDPlayData(long processSN, string fileName)
        {
            MyLCDPlayData playData = new MyLCDPlayData
            {
                processSN = processSN,
                fileName = fileName,
                sendTime = DateTimeOffset.Now.ToUnixTimeMilliseconds()
            };
            MyLCDPlayDataList.Add(playData);
            Console.WriteLine($"{OEMManager.Current.APP_NAME}: Added: ProcessSN={playData.processSN}, FileName={playData.fileName}, SendTime={playData.sendTime}");
        }

        /// <summary>
        /// Completes the tracked command with the given serial number. It logs the elapsed time,
        /// runs PerformActions, then removes that entry and every entry sent before it. For
        /// example, with entries sent at 100, 200 and 300 ms, a reply for the 200 ms entry removes
        /// 100 and 200 and keeps 300.
        /// </summary>
        public void ProcessLCDPlayCallback(long cmdSN)
        {
            long currentTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            var item = MyLCDPlayDataList.FirstOrDefault(x => x.processSN == cmdSN);
            // The result of FirstOrDefault is acted on only when its processSN is nonzero, so
            // serial number 0 is treated as "no entry".
            if (item.processSN != 0)
            {
                long elapsedTime = currentTime - item.sendTime;
                Console.WriteLine($"{OEMManager.Current.APP_NAME}: Elapsed Time for ProcessSN={item.processSN}: {elapsedTime} milliseconds");
                PerformActions(item);
                MyLCDPlayDataList.Remove(item);

                // 移除比目前這筆更早送出的資料
                foreach (var outdated in MyLCDPlayDataList.Where(x => x.sendTime < item.sendTime).ToList())
                {
                    Console.WriteLine($"{OEMManager.Current.APP_NAME}: Removing outdated data: ProcessSN={outdated.processSN}, FileName={outdated.fileName}, SendTime={outdated.sendTime}");
                }
                // Older commands are dropped as well as logged, because a reply for a later send
                // makes them obsolete in this list.
                MyLCDPlayDataList.RemoveAll(x => x.sendTime < item.sendTime);
            }
        }

        private void BackgroundMediaViewer_MediaOpened(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Calls ResetClockPosition(255) on the first main window that this page has cached,
        /// checked in the order Boreas, Chione, Aura, Atlas, Chione5, Chione6, Chione2. The other
        /// cached main windows are not consulted.
        /// </summary>
        private void PerformActions(MyLCDPlayData data)
        {
            Console.WriteLine($"{OEMManager.Current.APP_NAME}: Processing {data.fileName}");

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
            else if (chioneLCD2Main != null)
            {
                chioneLCD2Main.ResetClockPosition(255);
            }
        }

        /// <summary>
        /// Replaces invalid font sizes and line heights in top-level Paragraph blocks with
        /// SafeFontSize and SafeLineHeight. Paragraphs inside lists, tables or sections are not
        /// visited. WPF's default LineHeight is NaN, meaning automatic, so every paragraph left at
        /// automatic gets a fixed 18.
        /// </summary>
        private void FixDocumentInvalidValues(FlowDocument doc)
        {
            foreach (Block block in doc.Blocks)
            {
                if (block is Paragraph paragraph)
                {
                    // NaN, infinity and anything at or below 0 all count as invalid; for example a
                    // LineHeight of NaN becomes 18.
                    if (double.IsNaN(paragraph.LineHeight) || double.IsInfinity(paragraph.LineHeight) || paragraph.LineHeight <= 0)
                    {
                        paragraph.LineHeight = SafeLineHeight;
                    }
                    foreach (Inline inline in paragraph.Inlines)
                    {
                        double fontSize = inline.FontSize;
                        if (double.IsNaN(fontSize) || double.IsInfinity(fontSize) || fontSize <= 0)
                        {
                            Console.WriteLine($"Fix FontSize from {fontSize} to {SafeFontSize}");
                            inline.FontSize = SafeFontSize;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Names the four formats in the same order LoadSettings tries them.
        /// </summary>
        private enum MemoDataFormat { XamlPackage, Xaml, Rtf, Text }

        /// <summary>
        /// Saves the editor as RTF after logging and repairing font sizes and line heights with
        /// FixDocumentInvalidValues.
        /// </summary>
        private void Save_Executed_old(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            SaveFileDialog saveFileDialog = new SaveFileDialog
            {
                Filter = "Memo Files (*.memo)|*.memo|All Files (*.*)|*.*"
            };

            if (saveFileDialog.ShowDialog() == true)
            {
                System.IO.FileStream fileStream =
                new System.IO.FileStream(saveFileDialog.FileName, FileMode.Create);
                TextRange textRange =
                new TextRange(
                richTextBoxEditor.Document.ContentStart,
                richTextBoxEditor.Document.ContentEnd);
                // 在保存文件之前修正文档中的無效值 (裝置RTFon RTF cannot convert Nan into Short Data type

                // 使用 Inline 來檢查樣式設定
                foreach (Block block in this.richTextBoxEditor.Document.Blocks)
                {
                    if (block is Paragraph paragraph)
                    {
                        foreach (Inline inline in paragraph.Inlines)
                        {
                            if (inline.FontSize != double.NaN)
                            {
                                if (!double.TryParse(inline.FontSize.ToString(), out _))
                                {
                                    Console.WriteLine("Invalid FontSize: " + inline.FontSize.ToString());
                                }
                            }
                            if (!double.TryParse(paragraph.LineHeight.ToString(), out _))
                            {
                                Console.WriteLine("Invalid LineHeight: " + paragraph.LineHeight.ToString());
                            }
                        }
                    }
                }

                // The repair changes the live document, so the editor keeps the fixed values after
                // saving.
                FixDocumentInvalidValues(richTextBoxEditor.Document);

                textRange.Save(fileStream, DataFormats.Rtf);
            }
        }

        /// <summary>
        /// Saves the editor to a user-chosen file as XamlPackage, the format LoadSettings and
        /// Open_Executed try first. A save error is shown in a message box, and the using block
        /// still closes the file.
        /// </summary>
        private void Save_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            SaveFileDialog saveFileDialog = new SaveFileDialog
            {
                Filter = "Memo Files (*.memo)|*.memo|All Files (*.*)|*.*"
            };

            if (saveFileDialog.ShowDialog() == true)
            {
                // 1) 取得 RichTextBoxEditor 的全文本
                TextRange textRange = new TextRange(
                    richTextBoxEditor.Document.ContentStart,
                    richTextBoxEditor.Document.ContentEnd);

                // 2) 開啟檔案串流 (以 XamlPackage 格式存檔)
                using (FileStream fileStream = new FileStream(saveFileDialog.FileName, FileMode.Create))
                {
                    try
                    {
                        // 3) 直接存成 XamlPackage
                        textRange.Save(fileStream, DataFormats.XamlPackage);
                    }
                    catch (Exception ex)
                    {
                        // 如有異常可記錄 Log 或提示使用者
                        MessageBox.Show("儲存 Memo 發生錯誤：\n" + ex.Message, $"{OEMManager.Current.APP_NAME}", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
        }

        /// <summary>
        /// Replaces the editor content with a chosen memo file, trying XamlPackage and then RTF.
        /// Plain-text and Xaml files are not tried here, unlike LoadSettings.
        /// </summary>
        private void Open_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog
            {
                Filter = "Memo Files (*.memo)|*.memo|All Files (*.*)|*.*"
            };

            if (openFileDialog.ShowDialog() == true)
            {
                TextRange textRange = new TextRange(
                    richTextBoxEditor.Document.ContentStart,
                    richTextBoxEditor.Document.ContentEnd);

                using (FileStream fileStream = new FileStream(openFileDialog.FileName, FileMode.Open, FileAccess.Read))
                {
                    try
                    {
                        // 优先使用 XamlPackage 格式载入 .memo 文件
                        textRange.Load(fileStream, DataFormats.XamlPackage);
                    }
                    catch
                    {
                        // 若加载失败，则尝试以 RTF 格式加载
                        try
                        {
                            // The failed XamlPackage attempt may have read part of the stream, so
                            // it is rewound before the RTF attempt.
                            fileStream.Position = 0;
                            textRange.Load(fileStream, DataFormats.Rtf);
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show($"{OEMManager.Current.APP_NAME}: Error opening memo: " + ex.Message, $"{OEMManager.Current.APP_NAME}", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Commits the memo. It writes the editor to {pid}_Memo.memo as XamlPackage, the file
        /// LoadSettings restores on start, and then locks the chosen tile and renders and sends the
        /// memo through SaveAndSendMemoImage. Both error paths return early, so nothing is sent
        /// when the file could not be written.
        /// </summary>
        private void SaveToBUffer_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A fixed path per PID, overwritten on every save.
                string fileMemoTemp = System.IO.Path.Combine(AppLocalPaths.ConfigFolder, strUSB_pid + "_Memo.memo");

                // 把 richTextBoxEditor 的內容存到檔案
                TextRange textRange = new TextRange(
                    richTextBoxEditor.Document.ContentStart,
                    richTextBoxEditor.Document.ContentEnd);

                // 用 using 建立安全的 FileStream
                using (FileStream fileStream = new FileStream(fileMemoTemp, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
                {
                    // FileShare.None keeps other readers out while the file is being written.
                    try
                    {
                        // 也以 XamlPackage 格式存檔，以保留圖片
                        textRange.Save(fileStream, DataFormats.XamlPackage);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"{OEMManager.Current.APP_NAME}: 無法儲存備忘錄（含圖片）。\r\n請將畫面截圖給工程師協助分析。\r\n\r\n" + ex.Message, $"{OEMManager.Current.APP_NAME}", MessageBoxButton.OK, MessageBoxImage.Error);
                        return; // 提前結束，避免後面儲存其他版本
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"{OEMManager.Current.APP_NAME}: Error saving memo:\r\n" + ex.Message, $"{OEMManager.Current.APP_NAME}", MessageBoxButton.OK, MessageBoxImage.Error);
                return; // 若出現錯誤，當然也不再往下做
            }
            // 現在再去做「同步記錄」、「保存圖像」與「送出到螢幕」
            SaveAndSendMemoImage();
        }

        private void SaveAndSendMemoImage()
        {
            try
            {
                // The lock moves only once a tile has been picked; radioButtonNw stays null until
                // then, and the memo is sent either way.
                if (radioButtonNw != null)
                {
                    if (radioButtonOd != null)
                    {
                        SetTileLockState(radioButtonOd, 1);
                    }
                    SetTileLockState(radioButtonNw, 2);
                    // The newly locked tile becomes the one to unlock on the next commit or colour
                    // change.
                    radioButtonOd = radioButtonNw;
                }
                // RichTextBoxReview is async void, so this returns once its first await is reached
                // and later failures are not caught here.
                RichTextBoxReview();
            }
            catch (Exception ex)
            {
                // 處理例外錯誤
                Console.WriteLine($"{OEMManager.Current.APP_NAME}: Error saving and sending image " + ex.Message);
            }
        }

        /// <summary>
        /// Renders a grid at its laid-out size and 96 DPI into PNG bytes. A grid that has not been
        /// laid out has zero size, which RenderTargetBitmap rejects.
        /// </summary>
        private byte[] ConvertGridToImageByteArray(Grid grid)
        {
            RenderTargetBitmap renderBitmap = new RenderTargetBitmap((int)grid.ActualWidth, (int)grid.ActualHeight, 96, 96, PixelFormats.Pbgra32);
            renderBitmap.Render(grid);

            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(renderBitmap));

            using (MemoryStream stream = new MemoryStream())
            {
                encoder.Save(stream);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Encodes an already rendered bitmap as a single-frame PNG byte array.
        /// </summary>
        private byte[] SaveRenderTargetBitmapAsPng(RenderTargetBitmap renderBitmap)
        {
            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(renderBitmap));

            using (MemoryStream ms = new MemoryStream())
            {
                encoder.Save(ms);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Decodes the bytes only to read their dimensions and returns false only for exactly
        /// 1480×720; any other size, such as 1480×719, returns true.
        /// </summary>
        private bool ShouldResizeToTargetSize(byte[] imageBytes)
        {
            using (MemoryStream ms = new MemoryStream(imageBytes))
            using (System.Drawing.Image image = System.Drawing.Image.FromStream(ms))
            {
                return image.Width != 1480 || image.Height != 720;
            }
        }

        /// <summary>
        /// Sends a memo image to the device as OSD data and, when needUpdate is true, stores it as
        /// {pid}_MemoTemp.png and in the registry. On 1480-wide displays the image is resized to
        /// 1480×720 first. It returns silently for null input and relies on _messenger being set.
        /// </summary>
        private void SendImageToLCD(byte[] imageBytes, bool needUpdate = false)
        {
            if (imageBytes == null) return;
            // Only the 1480-wide display is resized; other resolutions send the bytes at whatever
            // size the preview was rendered.
            if (nLCDDisplayWidth == 1480)
            {
                imageBytes = GACommonMedia.ResizeImageToBuffer(imageBytes, 1480, 720);
            }
            lCurrentQueueSN = _messenger.SendOSDDataBuf(imageBytes, 0, 0, 0);
            if (needUpdate)
            {
                // The stored copy is the resized version that was sent, so the saved file matches
                // the device.
                string fileName = strUSB_pid + "_MemoTemp" + ".png";
                string extension = "png";
                string outputFilePath = System.IO.Path.Combine(AppLocalPaths.ConfigFolder, fileName);
                GarraDor.GACommonMedia.SaveBufferAsImage(imageBytes, outputFilePath, extension);
                if (settingsManager != null)
                {
                    settingsManager.SetBinaryValue("MemoOSDImageBuffer", imageBytes);
                }
            }
        }
        /// <summary>
        /// Same resize and persistence as SendImageToLCD but with no send to the device, and it
        /// writes {pid}_MemoTemp.jpg. That JPEG is what UpdateMemo_And_Background_AndToLCD streams
        /// when the preview is hidden.
        /// </summary>
        private void SendImageToSettings(byte[] imageBytes, bool needUpdate = false)
        {
            if (imageBytes == null) return;
            if (nLCDDisplayWidth == 1480)
            {
                imageBytes = GACommonMedia.ResizeImageToBuffer(imageBytes, 1480, 720);
            }

            if (needUpdate)
            {
                // The .jpg name must match the path UpdateMemo_And_Background_AndToLCD checks, or
                // the hidden-preview fallback finds nothing.
                string fileName = strUSB_pid + "_MemoTemp" + ".jpg";
                string extension = "jpg";
                string outputFilePath = System.IO.Path.Combine(AppLocalPaths.ConfigFolder, fileName);
                GarraDor.GACommonMedia.SaveBufferAsImage(imageBytes, outputFilePath, extension);

                if (settingsManager != null)
                {
                    settingsManager.SetBinaryValue("MemoOSDImageBuffer", imageBytes);
                }
            }
        }

        private void ToggleStrikethrough_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {

        }

        /// <summary>
        /// Paints the saved "MemoBackGroundColor" on both editor borders and returns true. It
        /// returns false when there is no settings manager or no saved colour. The stored form is
        /// "#RRGGBB", as written by SetBaseBGColor.
        /// </summary>
        private bool ReadRegistryMemoBackgroundColor()
        {
            if (settingsManager != null)
            {
                string colorString = settingsManager.GetStringValue("MemoBackGroundColor");
                if (!string.IsNullOrEmpty(colorString))
                {
                    // 轉換字串成對應的 Color
                    SolidColorBrush colorBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(colorString));
                    richTextBoxEditor.Background = Brushes.Transparent;
                    richTextBoxEditorPreview.Background = Brushes.Transparent;
                    richTextBoxEditorBorder.Background = colorBrush;
                    richTextBoxBorderPreview.Background = colorBrush;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Switches a background tile between unlocked (i = 1) and locked (i = 2) by restyling its
        /// delete button. AddBackgroundTile puts that button at child index 1 of the tile's Grid.
        /// Tiles without a Grid or with fewer than two children are left unchanged, as is any other
        /// value of i.
        /// </summary>
        private void SetTileLockState(System.Windows.Controls.RadioButton R, int i)
        {
            Grid R_Grid = R.Content as Grid;
            if (R_Grid != null && R_Grid.Children.Count > 1)
            {
                // 假設 RadioButton 是第二個元素（你可能需要根據實際的 XAML 結構修改）
                RadioButton R3 = R_Grid.Children[1] as RadioButton;
                if (R3 != null)
                {
                    if (i == 1)
                    {
                        R.IsChecked = false;
                        // Unlocking unchecks the tile and restores the delete style, but files
                        // named with "Default_" get the DeleteNull style because they cannot be
                        // deleted.
                        R3.Style = (Style)FindResource(R3.Tag.ToString().IndexOf("Default_") != -1 ? "RadioButton-LCD-LISTImageDeleteNull" : "RadioButton-LCD-LISTImageDelete");
                        // Removing before adding keeps exactly one delete handler, however many
                        // times a tile is unlocked.
                        R3.Click -= RadioButton_Click_DeleteImg;
                        R3.Click += RadioButton_Click_DeleteImg;
                    }
                    else if (i == 2)
                    {
                        // A locked tile shows the lock style. The delete handler is detached only
                        // when BkInt is 1, meaning the last tile interaction was an image tile.
                        R3.Style = (Style)FindResource("RadioButton-LCD-LISTImageLock");
                        if (BkInt == 1)
                        {
                            R3.Click -= RadioButton_Click_DeleteImg;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Kind of the last tile interaction: 1 for an image tile, 2 for the .mp4 handler.
        /// </summary>
        int BkInt = 0;
        string imagePath = "";
        /// <summary>
        /// Tile clicked most recently and not yet committed; SaveAndSendMemoImage locks it.
        /// </summary>
        RadioButton radioButtonNw = null;
        /// <summary>
        /// Tile currently locked as the active background. Set by AddBackgroundTile when a tile's
        /// path matches strMemoBGImageFile, and by SaveAndSendMemoImage.
        /// </summary>
        RadioButton radioButtonOd;





        /// <summary>
        /// Clamps value into [min, max]; for example 300 with 0..255 gives 255 and −5 gives 0.
        /// </summary>
        private static int Clamp(int value, int min, int max)
        {
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }

        /// <summary>
        /// Formats clamped RGB values as "#RRGGBB" in uppercase hex; (255, 230, 110) gives
        /// "#FFE66E".
        /// </summary>
        private static string CalendarColorFormat(int R, int G, int B)
        {
            R = Clamp(R, 0, 255);
            G = Clamp(G, 0, 255);
            B = Clamp(B, 0, 255);
            return string.Format("#{0:X2}{1:X2}{2:X2}", R, G, B);
        }


        /// <summary>
        /// Replaces the background with one of eight preset colours chosen by the sender button's
        /// Tag. Any other Tag value gives white. The colour is painted on both editor borders and
        /// saved as hex, and the saved image path is cleared in memory and in the registry. Nothing
        /// is sent to the device until the memo is committed.
        /// </summary>
        private void SetBaseBGColor(object sender, RoutedEventArgs e)
        {
            // The sender is assumed to be a Button whose Tag converts to an integer.
            int i = Convert.ToInt32((sender as System.Windows.Controls.Button).Tag);
            System.Windows.Media.Color c = System.Windows.Media.Color.FromArgb(255, 255, 255, 255);

            //#FFE66E,#A1EF9B,#FFAFDF,#D7AFFF,#9EDFFF,#E0E0E0,#767676,#000000
            switch (i)
            {
                case 1:
                    c = System.Windows.Media.Color.FromArgb(255, 255, 230, 110);
                    break;
                case 2:
                    c = System.Windows.Media.Color.FromArgb(255, 161, 239, 155);
                    break;
                case 3:
                    c = System.Windows.Media.Color.FromArgb(255, 255, 175, 223);
                    break;
                case 4:
                    c = System.Windows.Media.Color.FromArgb(255, 215, 175, 255);
                    break;
                case 5:
                    c = System.Windows.Media.Color.FromArgb(255, 158, 223, 255);
                    break;
                case 6:
                    c = System.Windows.Media.Color.FromArgb(255, 224, 224, 224);
                    break;
                case 7:
                    c = System.Windows.Media.Color.FromArgb(255, 118, 118, 118);
                    break;
                case 8:
                    c = System.Windows.Media.Color.FromArgb(255, 0, 0, 0);
                    break;
                default:
                    break;
            }
            var R = c.R;
            var G = c.G;
            var B = c.B;
            string X = "#FFFFFF";
            // Tag 1 stores "#FFE66E"; this string is what ReadRegistryMemoBackgroundColor parses
            // on the next start.
            X = CalendarColorFormat(R, G, B);


            richTextBoxEditor.Background = Brushes.Transparent;
            richTextBoxEditorBorder.Background = new SolidColorBrush(c);
            richTextBoxEditorPreview.Background = Brushes.Transparent;
            richTextBoxBorderPreview.Background = new SolidColorBrush(c);


            // Clearing the path makes later frames skip the image background, and makes
            // LoadSettings keep the colour instead of falling back to the default wallpaper.
            strMemoBGImageFile = "";
            if (settingsManager != null)
            {
                settingsManager.SetStringValue("MemoBackGroundColor", X);
                settingsManager.SetStringValue("MemoBGImageFile", "");
            }
            // The previously locked tile is unlocked because no image is the active background any
            // more.
            if (radioButtonOd != null)
            {
                SetTileLockState(radioButtonOd, 1);
            }
        }

        /// <summary>
        /// Copies a RichTextBox document into another through a memory stream, trying XamlPackage,
        /// then Xaml, then plain text. The target is cleared first, so if every format fails the
        /// target ends up empty rather than partly copied. Null arguments do nothing.
        /// </summary>
        private void CopyRichTextBoxContent(RichTextBox source, RichTextBox target)
        {
            if (source == null || target == null) return;

            TextRange srcRange = new TextRange(
                source.Document.ContentStart,
                source.Document.ContentEnd);

            TextRange tgtRange = new TextRange(
                target.Document.ContentStart,
                target.Document.ContentEnd);
            tgtRange.Text = string.Empty;

            // XamlPackage carries embedded images, Xaml carries formatting but no images, and Text
            // drops formatting, so each fallback keeps less of the source.
            try
            {
                using (var ms = new MemoryStream())
                {
                    srcRange.Save(ms, DataFormats.XamlPackage);
                    ms.Position = 0;
                    tgtRange.Load(ms, DataFormats.XamlPackage);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(
                    $"{OEMManager.Current.APP_NAME}: CopyRichTextBoxContent failed (XamlPackage). Fallback to Xaml/Text. " + ex.Message);
                try
                {
                    using (var ms = new MemoryStream())
                    {
                        srcRange.Save(ms, DataFormats.Xaml);
                        ms.Position = 0;
                        tgtRange.Load(ms, DataFormats.Xaml);
                    }
                }
                catch (Exception ex2)
                {
                    Console.WriteLine(
                        $"{OEMManager.Current.APP_NAME}: CopyRichTextBoxContent failed (Xaml). Fallback to Text. " + ex2.Message);
                    try
                    {
                        using (var ms = new MemoryStream())
                        {
                            srcRange.Save(ms, DataFormats.Text);
                            ms.Position = 0;
                            tgtRange.Load(ms, DataFormats.Text);
                        }
                    }
                    catch (Exception ex3)
                    {
                        Console.WriteLine(
                            $"{OEMManager.Current.APP_NAME}: CopyRichTextBoxContent TOTAL FAIL: " + ex3.Message);
                    }
                }
            }
        }
        /// <summary>
        /// Commits the memo to the preview and the device. The checked tile, if any, becomes the
        /// background and is saved. The editor is copied into the preview, and the preview is
        /// rendered and stored through SendImageToSettings. Finally the memo is composed over the
        /// background and streamed. With no checked tile the current background path is kept.
        /// </summary>
        private async void RichTextBoxReview()
        {
            // Only direct RadioButton children of the grid count, and the first checked one wins.
            RadioButton selectedRadioButton = UniformGrid_Img.Children.OfType<RadioButton>()
                .FirstOrDefault(rb => rb.IsChecked == true);

            if (selectedRadioButton != null)
            {
                Console.WriteLine("@@@ select image :" + selectedRadioButton?.ToString());
                string selectedImagePath = selectedRadioButton.Tag?.ToString();
                SetBackgroundImage(selectedImagePath);

                richTextBoxEditorPreview.Document.Blocks.Clear();

                CopyRichTextBoxContent(richTextBoxEditor, richTextBoxEditorPreview);


                // An empty Tag leaves the saved path unchanged; a real path replaces it and clears
                // any saved colour.
                if (!string.IsNullOrEmpty(selectedImagePath))
                {
                    strMemoBGImageFile = selectedImagePath;
                    settingsManager.SetStringValue("MemoBGImageFile", strMemoBGImageFile);
                    settingsManager.SetStringValue("MemoBackGroundColor", "");
                }

                // The preview is rendered after the copy and after the await inside
                // GetMemoPreviewToImageBytesAsync, so the captured image contains the new text.
                byte[] imageBytes = await GetMemoPreviewToImageBytesAsync();
                if (imageBytes != null)
                {
                    SendImageToSettings(imageBytes, true);
                }
                // strMemoBGImageFile now holds the selected tile's path, so the streamed frame
                // uses the new background.
                await UpdateMemo_And_Background_AndToLCD(strMemoBGImageFile, nLCDDisplayWidth, nLCDDisplayHeight);
            }
            else
            {
                // Same render, save and send sequence without changing the background.
                Console.WriteLine("Please select an image.");
                richTextBoxEditorPreview.Document.Blocks.Clear();
                CopyRichTextBoxContent(richTextBoxEditor, richTextBoxEditorPreview);
                byte[] imageBytes = await GetMemoPreviewToImageBytesAsync();
                if (imageBytes != null)
                {
                    SendImageToSettings(imageBytes, true);
                }
                await UpdateMemo_And_Background_AndToLCD(strMemoBGImageFile, nLCDDisplayWidth, nLCDDisplayHeight);
            }
        }

        /// <summary>
        /// Border Tags select which option to pass on; the value goes to
        /// SetOpen_Brightness_Rotation unchanged.
        /// </summary>
        private void Border_MouseDownBrightness_Rotation(object sender, MouseButtonEventArgs e)
        {
            int i = Convert.ToInt32(((Border)sender).Tag);
            SetOpen_Brightness_Rotation(i);
        }

        /// <summary>
        /// Forwards a brightness/rotation panel request to the main window chosen by _Style,
        /// caching the lookup from Application.Current.Properties. If the property is missing,
        /// nothing is sent.
        /// </summary>
        private void SetOpen_Brightness_Rotation(int i)
        {
            switch (_Style)
            {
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
                // Style 8 goes to ChioneLCD2Main here.
                case 8:
                    if (chioneLCD2Main == null)
                    {
                        chioneLCD2Main = (ChioneLCD2Main)Application.Current.Properties["ChioneLCD2Main"];
                    }
                    if (chioneLCD2Main != null)
                    {
                        chioneLCD2Main.Open_Brightness_Rotation_Waiting(i);
                    }
                    break;
                // Styles 1, 9 and any unlisted value go to ChioneLCDMain.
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
            }
        }

        /// <summary>
        /// Keeps the font combos in step with the current selection and limits pictures in the
        /// document to 240×240. It walks top-level paragraphs and sizes every BitmapImage inside an
        /// InlineUIContainer to fit that box with its aspect ratio kept.
        /// </summary>
        private void richTextBoxEditor_TextChanged(object sender, RoutedEventArgs e)
        {
            object temp = richTextBoxEditor.Selection.GetPropertyValue(TextElement.FontWeightProperty);
            temp = richTextBoxEditor.Selection.GetPropertyValue(TextElement.FontStyleProperty);
            temp = richTextBoxEditor.Selection.GetPropertyValue(Inline.TextDecorationsProperty);

            temp = richTextBoxEditor.Selection.GetPropertyValue(TextElement.FontFamilyProperty);
            // For a selection mixing several families, GetPropertyValue returns
            // DependencyProperty.UnsetValue, which matches no combo item.
            cmbFontFamily.SelectedItem = temp;


            temp = richTextBoxEditor.Selection.GetPropertyValue(TextElement.FontSizeProperty);
            // Writing Text triggers cmbFontSize_TextChanged, which reapplies the same size to the
            // selection.
            cmbFontSize.Text = temp.ToString();

            // 確保傳入的是 RichTextBox
            RichTextBox richTextBox = sender as RichTextBox;
            if (richTextBox != null)
            {
                // Only pictures directly inside top-level paragraphs are resized; the sender must
                // be the RichTextBox for any resizing to happen.
                foreach (Block block in richTextBox.Document.Blocks)
                {
                    if (block is Paragraph para)
                    {
                        foreach (Inline inline in para.Inlines)
                        {
                            if (inline is InlineUIContainer container)
                            {
                                if (container.Child is System.Windows.Controls.Image imgCtrl)
                                {
                                    if (imgCtrl.Source is BitmapImage bitmapImage)
                                    {
                                        // 原圖的寬高
                                        double originalWidth = bitmapImage.PixelWidth;
                                        double originalHeight = bitmapImage.PixelHeight;

                                        // 設定你要限制的「最大寬」「最大高」
                                        double maxWidth = 240;
                                        double maxHeight = 240;

                                        // 計算能夠等比放大到的最大可能寬、高
                                        double widthRatio = maxWidth / originalWidth;
                                        // The smaller ratio wins, so the longer side hits 240. A
                                        // 960×480 picture gets min(0.25, 0.5) = 0.25 and becomes
                                        // 240×120, while a 120×60 picture gets min(2, 4) = 2 and
                                        // is enlarged to 240×120.
                                        double heightRatio = maxHeight / originalHeight;

                                        // 為了不變形，取「較小的那個」比率，確保不超過最大寬 / 最大高
                                        double scale = Math.Min(widthRatio, heightRatio);

                                        // 算出最終的同比例寬高
                                        double targetWidth = originalWidth * scale;
                                        double targetHeight = originalHeight * scale;

                                        // 套用到圖片控制項
                                        imgCtrl.Width = targetWidth;
                                        imgCtrl.Height = targetHeight;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Cancels any paste offering bitmap data, and any paste without plain text, so only text
        /// reaches the editor this way.
        /// </summary>
        private void richTextBoxEditor_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            // 檢查剪貼簿數據是否包含圖片或其他不需要的格式
            if (e.DataObject.GetDataPresent(DataFormats.Bitmap))
            {
                e.CancelCommand(); // 取消圖片貼上
            }
            else if (!e.DataObject.GetDataPresent(DataFormats.Text))
            {
                e.CancelCommand(); // 僅允許文字貼上
            }
        }

        /// <summary>
        /// Single click only records the tile as pending; nothing is locked or sent until the memo
        /// is committed.
        /// </summary>
        private void RadioButton_Click_BkImg(object sender, RoutedEventArgs e)
        {
            BkInt = 1;
            radioButtonNw = (RadioButton)sender;
        }

        /// <summary>
        /// Double click records the tile and commits at once, writing the memo file, locking the
        /// tile and sending the frame.
        /// </summary>
        private void RadioButton_DoubleClick_BkImg(object sender, RoutedEventArgs e)
        {
            BkInt = 1;
            radioButtonNw = (RadioButton)sender;
            SaveToBUffer_Click(null, null);
        }

        /// <summary>
        /// Records the tile with BkInt 2; no commit happens from this handler.
        /// </summary>
        private void RadioButton_DoubleClick_BkMp4(object sender, RoutedEventArgs e)
        {
            BkInt = 2;
            radioButtonNw = (RadioButton)sender;
        }

        /// <summary>
        /// Copies imagePath into the resolution's image folder, overwriting a file of the same
        /// name, and adds a tile for the copy. If the copy fails, only an error is logged, and the
        /// tile is still built from the destination path.
        /// </summary>
        private void Add_Mp4Img(int i)
        {
            string sourceFilePath = imagePath;
            string destFilePath = imagePath;

            string destinationFolder = _ImagePath_now;

            GarraDor.GACommonMedia.EnsureDirectoryExists(destinationFolder);
            try
            {
                if (!Directory.Exists(destinationFolder))
                {
                    Directory.CreateDirectory(destinationFolder);
                }
                string fileName = Path.GetFileName(sourceFilePath);
                destFilePath = Path.Combine(destinationFolder, fileName);
                // destFilePath already points into the image folder before the copy, so the tile
                // uses that path whether or not the copy succeeded.
                File.Copy(sourceFilePath, destFilePath, true);
                Console.WriteLine("Image copied successfully.");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
            }


            System.Windows.Controls.Image Img = new System.Windows.Controls.Image();
            if (i == 1)
            {
                BitmapImage bitmap2 = new BitmapImage();
                bitmap2.BeginInit();
                // OnLoad reads the file during EndInit and releases it, so the tile does not keep
                // the file open and RadioButton_Click_DeleteImg can delete it later.
                bitmap2.CacheOption = BitmapCacheOption.OnLoad;
                bitmap2.UriSource = new Uri(destFilePath);
                bitmap2.EndInit();
                Img.Source = bitmap2;
            }
            AddBackgroundTile(UniformGrid_Img, Img, 1, destFilePath);
        }
        /// <summary>
        /// Builds one background tile. An outer RadioButton R1 holds an 88×88 Grid with the
        /// thumbnail and a delete/lock button R2, and both buttons carry the file path in Tag. With
        /// i = 1 the tile's click, double-click and delete handlers are wired. The tile whose path
        /// equals strMemoBGImageFile, ignoring case and surrounding spaces, is locked and becomes
        /// radioButtonOd.
        /// </summary>
        private void AddBackgroundTile(System.Windows.Controls.Primitives.UniformGrid u, System.Windows.Controls.Image image, int i, string Pn, bool b = false)
        {
            RadioButton R1 = new RadioButton();
            R1.Style = (Style)FindResource("RadioButton-LCD-LISTImage");
            R1.Tag = Pn;
            // Any path containing "Default_" anywhere counts as a bundled wallpaper and gets the
            // DeleteNull style, not only file names starting with it.
            bool BK_Tag = (Pn.IndexOf("Default_") != -1);
            if (i == 1)
            {
                R1.Click += RadioButton_Click_BkImg;
                R1.MouseDoubleClick += RadioButton_DoubleClick_BkImg;
            }
            RadioButton R2 = new RadioButton();
            R2.Style = (Style)FindResource("RadioButton-LCD-LISTImageDelete");
            R2.Tag = Pn;
            if (BK_Tag == true)
            {
                R2.Style = (Style)FindResource("RadioButton-LCD-LISTImageDeleteNull");
            }
            if (i == 1)
            {
                R2.Click += RadioButton_Click_DeleteImg;
            }

            // When a later tile also matches, radioButtonOd ends up pointing at the last matching
            // tile added.
            if (R2.Tag.ToString().Trim().Equals(strMemoBGImageFile.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                R2.Style = (Style)FindResource("RadioButton-LCD-LISTImageLock");
                R2.Click -= RadioButton_Click_DeleteImg;
                // Recording the locked tile lets SetBaseBGColor and SaveAndSendMemoImage unlock it
                // later.
                radioButtonOd = R1;
            }
            image.HorizontalAlignment = System.Windows.HorizontalAlignment.Center; // 水平置中
            image.VerticalAlignment = System.Windows.VerticalAlignment.Center;   // 垂直置中
            image.Stretch = Stretch.Uniform;// 保持縱橫比，並確保圖片適配到容器內
                                            // 使用最大寬度和最大高度來限制縮放
            image.MaxWidth = 80;  // 最大寬度
            image.MaxHeight = 80; // 最大高度
            // Layout of each tile: an 88x88 grid holding an 80x80 max thumbnail plus the
            // delete/lock button. SetTileLockState relies on that button being child index 1.
            Grid g = new Grid();
            g.Width = 88;
            g.Height = 88;
            g.Children.Add(image);
            g.Children.Add(R2);
            R1.Content = g;
            u.Children.Add(R1);
        }

        string[] imageFiles = new string[] { };

        /// <summary>
        /// Deletes the tile's file unless its name starts with "Default_", then clears the grid and
        /// rebuilds it from the folder. Clearing imageFiles first lets FindPage_Img pass its guard.
        /// </summary>
        public void RadioButton_Click_DeleteImg(object sender, RoutedEventArgs e)
        {

            string path = ((RadioButton)sender).Tag.ToString();
            string filename = System.IO.Path.GetFileName(path);
            // Files whose name starts with "Default_" are never deleted. Their delete button is
            // also given the DeleteNull style in AddBackgroundTile.
            if (filename.StartsWith("Default_") == false)
            {
                imageFiles = new string[] { };
                UniformGrid_Img.Children.Clear();
                // File.Delete throws if the file is missing or in use; the grid has already been
                // cleared at that point.
                System.IO.File.Delete(path);
                FindPage_Img();
            }
        }

        /// <summary>
        /// Rebuilds the thumbnail grid from _ImagePath_now while imageFiles is empty.
        /// StartCreateImageThumbnailList is async void and returns at its first await, so the
        /// logged time covers only the synchronous start of the rebuild, not the thumbnail loading.
        /// </summary>
        public void FindPage_Img()
        {
            if (imageFiles.Length != 0) return;

            // set UI
            Stopwatch stopwatch = Stopwatch.StartNew();
            StartCreateImageThumbnailList(_ImagePath_now, _LcdUIImageCollection_now, _LcdUIImageCache_now);
            stopwatch.Stop();
            Console.WriteLine($"Memo:FindPage_Img() Execution time: {stopwatch.ElapsedMilliseconds} Milliseconds");
        }

        private void ToggleColorPicker(object sender, RoutedEventArgs e)
        {
            if (Note_Text_ColorPickerBtn.Visibility == Visibility.Collapsed)
            {
                Note_Text_ColorPickerBtn.Visibility = Visibility.Visible;
            }
            else
            {
                Note_Text_ColorPickerBtn.Visibility = Visibility.Collapsed;
            }
        }
        /// <summary>
        /// Applies a swatch's colour to the selected text and mirrors it in the preview swatches
        /// and the three RGB sliders.
        /// </summary>
        private void ColorBlock_MouseDown(object sender, RoutedEventArgs e)
        {
            var colorBlock = sender as RadioButtonColorBlock;
            if (colorBlock != null)
            {
                var colorBrush = colorBlock.Background as SolidColorBrush;
                if (colorBrush != null)
                {
                    var selectedColor = colorBrush.Color;
                    TextRange tr = new TextRange(richTextBoxEditor.Selection.Start, richTextBoxEditor.Selection.End);
                    tr.ApplyPropertyValue(TextElement.ForegroundProperty, new SolidColorBrush(selectedColor));
                    ColorPickerShow.Background = new SolidColorBrush(selectedColor);
                    ColorPickerShow_Text.Background = new SolidColorBrush(selectedColor);

                    // Tags are set before Values: each Value change fires
                    // Note_Slider_Color3_ValueChanged, which builds the colour from all three
                    // Tags, so the Tags must already hold the new values.
                    Note_Slider_Color3_R.Tag = selectedColor.R;
                    Note_Slider_Color3_G.Tag = selectedColor.G;
                    Note_Slider_Color3_B.Tag = selectedColor.B;
                    Note_Slider_Color3_R.Value = selectedColor.R;
                    Note_Slider_Color3_G.Value = selectedColor.G;
                    Note_Slider_Color3_B.Value = selectedColor.B;
                }
            }
        }
        /// <summary>
        /// Rebuilds the swatch colour from the R, G and B sliders. The moved slider's value is
        /// stored in its Tag as a byte, and the colour is built from all three Tags. The fields
        /// named …_H_…, …_S_… and …_V_… receive the R, G and B values. The colour is not applied to
        /// the text here.
        /// </summary>
        private void Note_Slider_Color3_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            Slider slider = sender as Slider;
            if (slider != null)
            {
                // ValueChanged can fire while InitializeComponent is still assigning slider
                // values, before all three fields are set, so the handler waits until every slider
                // exists.
                if (Note_Slider_Color3_R != null && Note_Slider_Color3_G != null && Note_Slider_Color3_B != null)
                {
                    if (slider == Note_Slider_Color3_R)
                    {
                        byte R = Convert.ToByte(slider.Value);
                        slider.Tag = R;
                    }
                    else if (slider == Note_Slider_Color3_G)
                    {
                        byte G = Convert.ToByte(slider.Value);
                        slider.Tag = G;
                    }
                    else if (slider == Note_Slider_Color3_B)
                    {
                        byte B = Convert.ToByte(slider.Value);
                        slider.Tag = B;
                    }

                    // Tags hold either a byte written here or by ColorBlock_MouseDown, or whatever
                    // XAML set, and Convert.ToByte accepts all of these.
                    byte R_Int = Convert.ToByte(Note_Slider_Color3_R.Tag);
                    byte G_Int = Convert.ToByte(Note_Slider_Color3_G.Tag);
                    byte B_Int = Convert.ToByte(Note_Slider_Color3_B.Tag);

                    SolidColorBrush Color = new SolidColorBrush(System.Windows.Media.Color.FromRgb(R_Int, G_Int, B_Int));
                    ColorPickerShow.Background = Color;
                    ColorPickerShow_Text.Background = Color;
                    Note_Color3_H_ValueChanged.Text = ((int)Note_Slider_Color3_R.Value).ToString();
                    Note_Color3_S_ValueChanged.Text = ((int)Note_Slider_Color3_G.Value).ToString();
                    Note_Color3_V_ValueChanged.Text = ((int)Note_Slider_Color3_B.Value).ToString();
                }
            }
        }

        /// <summary>
        /// Starts as a fresh TabItem that belongs to no tab control, so the first click on any real
        /// tab passes the equality check below.
        /// </summary>
        TabItem tabItem = new TabItem();
        /// <summary>
        /// Acts only when a different tab is clicked, so clicking the current tab again does
        /// nothing. Tag 0 marks the tab that shows the background thumbnails and builds the grid.
        /// </summary>
        private void TabItem_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (tabItem == (sender as TabItem)) return;
            tabItem = sender as TabItem;

            int i = Convert.ToInt32((sender as TabItem).Tag);
            if (i == 0)
            {
                FindPage_Img();
            }
        }
        /// <summary>
        /// Builds the right-click menu on the editor area with "Save to Image" (SaveMemoAsImage)
        /// and "Show to Screen" (ShowImage_Click).
        /// </summary>
        private void SetupContextMenu()
        {
            // 建立 ContextMenu
            var contextMenu = new System.Windows.Controls.ContextMenu();

            // 新增「Save Image」選項
            var saveImageMenuItem = new System.Windows.Controls.MenuItem()
            {
                Header = "Save to Image"
            };
            saveImageMenuItem.Click += SaveImage_Click;
            contextMenu.Items.Add(saveImageMenuItem);

            // 新增「Show」選項
            var showImageMenuItem = new System.Windows.Controls.MenuItem()
            {
                Header = "Show to Screen"
            };
            showImageMenuItem.Click += ShowImage_Click;
            contextMenu.Items.Add(showImageMenuItem);

            // 將 ContextMenu 綁定到 UserControl 或特定控制項
            resizableGrid.ContextMenu = contextMenu;

        }
        /// <summary>
        /// Renders the current preview, stores it as the MemoTemp snapshot and registry buffer, and
        /// streams it over the saved background. Unlike RichTextBoxReview, it does not copy the
        /// editor into the preview first.
        /// </summary>
        private async void ShowImage_Click(object sender, RoutedEventArgs e)
        {
            byte[] imageBytes = await GetMemoPreviewToImageBytesAsync();
            if (imageBytes != null)
            {
                SendImageToSettings(imageBytes, true);
            }
            await UpdateMemo_And_Background_AndToLCD(strMemoBGImageFile, nLCDDisplayWidth, nLCDDisplayHeight);
        }

        private async void StartCreateImageThumbnailList(string folderPath,
                        ObservableCollection<ImageData> imageCollection,
                        Dictionary<string, ImageData> imageCache)
        {
            // Builds the tile grid for every image in folderPath. Files are enumerated on a pool
            // thread and the grid and collection are cleared on the UI thread. Each file then gets
            // a tile showing a cached thumbnail or a placeholder, and finally missing thumbnails
            // are decoded with at most five at a time and swapped in. The cache outlives the call,
            // so a rebuild reuses thumbnails already decoded.
            string[] supportedExtensions = { "*.png", "*.jpg", "*.jpeg", "*.bmp" };

            // 列舉檔案
            var files = await Task.Run(() =>
                supportedExtensions
                    .SelectMany(ext => Directory.EnumerateFiles(folderPath, ext, System.IO.SearchOption.TopDirectoryOnly))
                    .Distinct()
                    .ToList());

            // 在 UI 執行緒先清空
            await Dispatcher.InvokeAsync(() =>
            {
                // The collection and grid are cleared before tiles are added, so a rebuild does
                // not duplicate tiles.
                imageCollection.Clear();
                UniformGrid_Img.Children.Clear();
            });


            Console.WriteLine($"{OEMManager.Current.APP_NAME}: Memo: StartCreateImageThumbnailList: Found {files.Count} files in {folderPath}");

            // 建立或取得預設佔位圖
            var placeholderImageSource = new BitmapImage(new Uri("pack://application:,,,/Img/Common/IMG_placeholder.png"));

            HashSet<string> processedFiles = new HashSet<string>();

            // 預先把所有檔案先顯示成 placeholder
            foreach (var file in files)
            {
                // HashSet.Add returns false for a path seen before, so a file returned twice by
                // the enumeration gets one tile.
                if (!processedFiles.Add(file)) continue;

                // Cached entries are reused and only new paths get a placeholder entry, so decoded
                // thumbnails survive a rebuild.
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

                await Dispatcher.InvokeAsync(() =>
                {
                    var existingButton = UniformGrid_Img.Children
                        .OfType<RadioButton>()
                        .FirstOrDefault(rb => rb.Tag as string == file);

                    // Tiles are matched by Tag path; after the clear above none exist yet, so each
                    // file normally gets a new tile here.
                    if (existingButton == null)
                    {
                        var placeholderImage = new System.Windows.Controls.Image
                        {
                            Source = imageData.IsDataLoaded ? imageData.Thumbnail : placeholderImageSource,
                            Stretch = Stretch.Uniform
                        };

                        AddBackgroundTile(UniformGrid_Img, placeholderImage, 1, file);
                    }
                    else
                    {
                        // For an existing tile, only an already loaded thumbnail is put back; a
                        // placeholder entry waits for the loading pass below.
                        if (imageData.IsDataLoaded)
                        {
                            // 若是已經有資料就直接吻合
                            var existingGrid = existingButton.Content as Grid;
                            if (existingGrid != null && existingGrid.Children.Count > 0)
                            {
                                var existingImage = existingGrid.Children.OfType<System.Windows.Controls.Image>().FirstOrDefault();
                                if (existingImage != null)
                                {
                                    existingImage.Source = imageData.Thumbnail;
                                }
                            }
                        }
                    }

                    // Each ImageData is added to the collection once, even though the cache may
                    // hold it from an earlier build.
                    if (!imageCollection.Contains(imageData))
                    {
                        imageCollection.Add(imageData);
                    }
                });
            }

            // 分批非同步載入，最多同時 5 張
            var semaphore = new SemaphoreSlim(5);

            // 併發載入
            await Task.WhenAll(files.Select(async file =>
            {
                // The semaphore of 5 lets all tasks start but only five decode at the same time;
                // the finally block releases the slot even when a step throws.
                await semaphore.WaitAsync();
                try
                {
                    if (imageCache.TryGetValue(file, out var imageData))
                    {
                        // Entries already loaded are skipped, so only new or previously failed
                        // files are decoded.
                        if (!imageData.IsDataLoaded) // 只有 placeholder
                        {
                            // Decoding runs on a pool thread; LoadImageFile stores the thumbnail
                            // in the cache entry and also posts its own UI update.
                            await Task.Run(() => LoadImageFile(file, imageData, maxDimension: 80)); // 把圖片變成縮圖，存到 imageData.Thumbnail
                            // Runs after the decode finishes, so it shows whatever Thumbnail now
                            // holds. That is the fallback image when LoadImageFile failed, because
                            // that path sets Thumbnail synchronously through Dispatcher.Invoke.
                            await Dispatcher.InvokeAsync(() =>
                            {
                                // 更新 UI: 由 placeholder 換成 imageData.Thumbnail
                                var imageButton = UniformGrid_Img.Children
                                    .OfType<RadioButton>()
                                    .FirstOrDefault(rb => rb.Tag as string == file);
                                if (imageButton != null)
                                {
                                    var buttonGrid = imageButton.Content as Grid;
                                    if (buttonGrid != null && buttonGrid.Children.Count > 0)
                                    {
                                        var buttonImage = buttonGrid.Children.OfType<System.Windows.Controls.Image>().FirstOrDefault();
                                        if (buttonImage != null)
                                        {
                                            buttonImage.Source = imageData.Thumbnail;
                                        }
                                    }
                                    imageButton.ToolTip = $"Filename: {Path.GetFileName(file)}\n" +
                                                        $"Dimensions: {imageData.Dimensions.Item1}x{imageData.Dimensions.Item2}";
                                }
                            });
                        }
                    }
                }
                finally
                {
                    semaphore.Release();
                }
            }));
            Console.WriteLine($"{OEMManager.Current.APP_NAME}: Memo: StartCreateImageThumbnailList: All files processed.");
        }

        /// <summary>
        /// Decodes a thumbnail that fits maxDimension square, stores it in the cache entry with its
        /// size, marks the entry loaded and posts a tile update. On any failure it puts a failure
        /// image in Thumbnail through a blocking UI-thread call and leaves IsDataLoaded false, so a
        /// later build tries the file again. Called off the UI thread.
        /// </summary>
        private void LoadImageFile(string filePath, ImageData imageCacheItem, int maxDimension = 80)
        {
            try
            {
                int width, height;
                // Opened only to read the dimensions, and disposed right away so the file is not
                // held while the thumbnail decodes.
                using (var image = System.Drawing.Image.FromFile(filePath))
                {
                    width = image.Width;
                    height = image.Height;
                }
                // The smaller ratio fits both sides inside maxDimension: a 1920×1080 image gives
                // min(80/1920, 80/1080) = 0.0417, so the thumbnail is 80×45.
                double ratio = Math.Min(maxDimension / (double)width, maxDimension / (double)height);
                var resizedWidth = (int)(width * ratio);
                var resizedHeight = (int)(height * ratio);

                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = new Uri(filePath);
                // OnLoad reads the file completely during EndInit and releases it, so tiles never
                // block deleting or overwriting the file.
                bitmap.CacheOption = BitmapCacheOption.OnLoad; // 完全加載到記憶體並釋放檔案
                bitmap.CreateOptions = BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile;
                bitmap.DecodePixelWidth = resizedWidth;  // 縮小解碼後的縮圖
                bitmap.DecodePixelHeight = resizedHeight;
                bitmap.EndInit();
                // Freezing is required because the bitmap is created on a pool thread but assigned
                // to controls on the UI thread.
                bitmap.Freeze(); // 鎖定以供跨線程存取

                // Dimensions store the thumbnail size, not the original, so tooltips show for
                // example 80×45 for a 1920×1080 file.
                imageCacheItem.Thumbnail = bitmap;
                imageCacheItem.Dimensions = (resizedWidth, resizedHeight);
                imageCacheItem.IsDataLoaded = true;
                Console.WriteLine($"{OEMManager.Current.APP_NAME}: LoadImageFile({filePath}) : Success to get image data ({resizedWidth}x{resizedHeight})");

                // Update UI with full thumbnail
                Dispatcher.InvokeAsync(() =>
                {
                    // The tile is found by its path Tag; if the grid was rebuilt or cleared
                    // meanwhile, no tile matches and the update is skipped.
                    var imageButton = UniformGrid_Img.Children
                        .OfType<RadioButton>()
                        .FirstOrDefault(rb => rb.Tag as string == filePath);

                    if (imageButton != null)
                    {
                        var buttonGrid = imageButton.Content as Grid;
                        var buttonImage = buttonGrid?.Children.OfType<System.Windows.Controls.Image>().FirstOrDefault();
                        if (buttonImage != null)
                        {
                            buttonImage.Source = imageCacheItem.Thumbnail;
                            buttonImage.Stretch = Stretch.Uniform;
                        }
                        imageButton.ToolTip = $"Filename: {Path.GetFileName(filePath)}\n" +
                                              $"Dimensions: {resizedWidth}x{resizedHeight}";
                    }
                });
            }
            catch (Exception ex)
            {
                Console.WriteLine($"{OEMManager.Current.APP_NAME}: LoadImageFile({filePath}) : Failed to load image: {ex.Message}");
                // Invoke blocks until the failure image is in place, so the caller's next UI
                // update already sees it in Thumbnail.
                Dispatcher.Invoke(() =>
                {
                    // 取得備案圖示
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
    }
}
