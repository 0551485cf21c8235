/*
 * Lets the user write a rich-text memo over a background picture or colour, and streams the
 * composed picture to a USB LCD through an HIDB54E_B550 messenger. The constructor resolves the
 * resource folders and the device's main object from the PID, then sizes the editor and the
 * preview. StartTheme wakes the panel, loads the saved memo and registry values, sends one frame
 * and starts a 30-second refresh timer. Each send renders the preview border to PNG, blends it
 * over the resized background image when there is one, fits it to the panel, and passes it on only
 * when the messenger queue is empty. Background tiles load asynchronously, five thumbnail decodes
 * at a time.
 */
using HidSharp;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using SELLANOR.Common;
using SELLANOR.Themes;
using DalsaVio;
using Path = System.IO.Path;
using Color = System.Windows.Media.Color;
using Brushes = System.Windows.Media.Brushes;
using ColorConverter = System.Windows.Media.ColorConverter;
using Image = System.Windows.Controls.Image;
using PixelFormat = System.Drawing.Imaging.PixelFormat;

namespace SELLANOR.Page.MainLCDDisplay
{
    public partial class MemoStreamLiteTheme : System.Windows.Controls.UserControl
    {
        private int _Style = 0;
        /// <summary>
        /// _Mode picks which main object the brightness/rotation panel and the thumbnail listing
        /// talk to. Mode 1 uses AuraLite2LCDMain and mode 2 uses AuraKKLCDMain. Any other value
        /// makes SetOpen_Brightness_Rotation do nothing and makes FindPage_Img skip building the
        /// tiles. _Style is only stored by the constructor.
        /// </summary>
        private int _Mode = 0;
        /// <summary>
        /// Pending play records, each keyed by the queue serial of a send. AddMyLCDPlayData appends
        /// records. ProcessLCDPlayCallback removes the acknowledged record together with every
        /// record sent before it, so the list only holds sends that are still unanswered.
        /// </summary>
        private List<MyLCDPlayData> MyLCDPlayDataList = new List<MyLCDPlayData>();
        /// <summary>
        /// JPEG quality handed to ConvertBitmapToJpgBuffer each time a rendered frame is streamed
        /// in VideoCallbackVideo_NewFrame.
        /// </summary>
        private int nLCDJpegQuality = 50;
        /// <summary>
        /// Device link used for every send. StartTheme replaces it only when it is given a non-null
        /// messenger. StartTheme and SendImageToLCD call it without a null check, so it has to be
        /// set before either runs.
        /// </summary>
        private HIDB54E_B550 _messenger;
        /// <summary>
        /// The PID string keys the resolution lookup, the config file names (pid_Memo.memo,
        /// pid_MemoTemp.jpg, pid_MemoTemp.png) and the registry subkey that LoadSettings opens.
        /// </summary>
        private string strUSB_pid = "";
        /// <summary>
        /// Points the video and image folders at ResourceFolder\&lt;resolution&gt;\video and
        /// ...\image, then maps the PID to one main object. The object is fetched from
        /// Application.Current.Properties the first time it is needed, and the control borrows that
        /// object's video collection and cache. A PID not listed here still updates both folders
        /// but leaves the name, the main objects and the collections unchanged.
        /// </summary>
        public void GetResourceAndHandle_By_PID(string pid)
        {
            // The resolution string only names the subfolder, so two PIDs with the same resolution
            // share the same video and image folders.
            String szRESO = GallaRo.DeviceResolutionMap.GetResolutionByPid(pid);
            _VideoPath_now = System.IO.Path.Combine(GallaRo.AppLocalPaths.ResourceFolder, szRESO, @"video");
            _ImagePath_now = System.IO.Path.Combine(GallaRo.AppLocalPaths.ResourceFolder, szRESO, @"image");

            switch (pid)
            {
                case "B53D":
                    strMainName = "ChioneLCDMain";
                    // The lookup runs only while the field is null, so a later replacement of the
                    // Properties entry is not picked up. If the entry is missing, the cast gives
                    // null and the block below is skipped.
                    if (chioneLCDMain == null) chioneLCDMain = (ChioneLCDMain)Application.Current.Properties["ChioneLCDMain"];
                    if (chioneLCDMain != null)
                    {
                        // Both collections are reference types, so this control and the main
                        // object now work on the same collection and dictionary instances; adding
                        // or clearing on one side is seen by the other.
                        _LcdUIVideoCollection_now = chioneLCDMain._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = chioneLCDMain._LcdUIVideoCache;
                    }
                    break;
                case "B53B":
                    strMainName = "BoreasLCDMain";
                    if (boreasLCDMain == null) boreasLCDMain = (BoreasLCDMain)Application.Current.Properties["BoreasLCDMain"];
                    if (boreasLCDMain != null)
                    {
                        _LcdUIVideoCollection_now = boreasLCDMain._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = boreasLCDMain._LcdUIVideoCache;
                    }
                    break;
                case "B547":
                    strMainName = "AuraLCDMain";
                    if (auraLCDMain == null) auraLCDMain = (AuraLCDMain)Application.Current.Properties["AuraLCDMain"];
                    if (auraLCDMain != null)
                    {
                        _LcdUIVideoCollection_now = auraLCDMain._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = auraLCDMain._LcdUIVideoCache;
                    }
                    break;
                case "B548":
                    bEnableChatGPT = false;
                    strMainName = "AtlasLCDMain";
                    if (atlasLCDMain == null) atlasLCDMain = (AtlasLCDMain)Application.Current.Properties["AtlasLCDMain"];
                    if (atlasLCDMain != null)
                    {
                        _LcdUIVideoCollection_now = atlasLCDMain._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = atlasLCDMain._LcdUIVideoCache;
                    }
                    break;
                case "B54C":
                    bEnableChatGPT = false;
                    strMainName = "ChioneLCD5Main";
                    if (chioneLCD5Main == null) chioneLCD5Main = (ChioneLCD5Main)Application.Current.Properties["ChioneLCD5Main"];
                    if (chioneLCD5Main != null)
                    {
                        _LcdUIVideoCollection_now = chioneLCD5Main._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = chioneLCD5Main._LcdUIVideoCache;
                    }
                    break;
                case "B54B":
                    bEnableChatGPT = false;
                    strMainName = "ChioneLCD6Main";
                    if (chioneLCD6Main == null) chioneLCD6Main = (ChioneLCD6Main)Application.Current.Properties["ChioneLCD6Main"];
                    if (chioneLCD6Main != null)
                    {
                        _LcdUIVideoCollection_now = chioneLCD6Main._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = chioneLCD6Main._LcdUIVideoCache;
                    }
                    break;
                case "B54F":
                    bEnableChatGPT = false;
                    strMainName = "ChioneLCD4Main";
                    if (chioneLCD4Main == null) chioneLCD4Main = (ChioneLCD4Main)Application.Current.Properties["ChioneLCD4Main"];
                    if (chioneLCD4Main != null)
                    {
                        _LcdUIVideoCollection_now = chioneLCD4Main._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = chioneLCD4Main._LcdUIVideoCache;
                    }
                    break;
                case "B54E":
                    bEnableChatGPT = false;
                    strMainName = "AuraLite2LCDMain";
                    if (auraLite2LCDMain == null) auraLite2LCDMain = (AuraLite2LCDMain)Application.Current.Properties["AuraLite2LCDMain"];
                    if (auraLite2LCDMain != null)
                    {
                        _LcdUIVideoCollection_now = auraLite2LCDMain._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = auraLite2LCDMain._LcdUIVideoCache;
                    }
                    break;
                case "B550":
                    bEnableChatGPT = false;
                    strMainName = "AuraKKLCDMain";
                    if (auraKKLCDMain == null) auraKKLCDMain = (AuraKKLCDMain)Application.Current.Properties["AuraKKLCDMain"];
                    if (auraKKLCDMain != null)
                    {
                        _LcdUIVideoCollection_now = auraKKLCDMain._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = auraKKLCDMain._LcdUIVideoCache;
                    }
                    break;
                case "B551":
                    strMainName = "AIAuraLCDMain";
                    if (AIauraLCDMain == null) AIauraLCDMain = (AIAuraLCDMain)Application.Current.Properties["AIAuraLCDMain"];
                    if (AIauraLCDMain != null)
                    {
                        _LcdUIVideoCollection_now = AIauraLCDMain._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = AIauraLCDMain._LcdUIVideoCache;
                    }
                    break;
            }
        }
        /// <summary>
        /// Same mapping as GetResourceAndHandle_By_PID, but chosen by a numeric style, and by mode
        /// as well for style 8. Example: style 8 with mode 2 selects AuraKKLCDMain. Style 8 with
        /// mode 0 sets the folders and clears bEnableChatGPT but touches nothing else. Style 9 maps
        /// to AIAuraLCDMain even though it is listed before style 4.
        /// </summary>
        public void GetResourceAndHandle_By_StyleAndID(int style, int mode, string pid)
        {
            String szRESO = GallaRo.DeviceResolutionMap.GetResolutionByPid(pid);
            _VideoPath_now = System.IO.Path.Combine(GallaRo.AppLocalPaths.ResourceFolder, szRESO, @"video");
            _ImagePath_now = System.IO.Path.Combine(GallaRo.AppLocalPaths.ResourceFolder, szRESO, @"image");

            switch (style)
            {
                case 1:
                    strMainName = "ChioneLCDMain";
                    if (chioneLCDMain == null) chioneLCDMain = (ChioneLCDMain)Application.Current.Properties["ChioneLCDMain"];
                    if (chioneLCDMain != null)
                    {
                        _LcdUIVideoCollection_now = chioneLCDMain._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = chioneLCDMain._LcdUIVideoCache;
                    }
                    break;
                case 2:
                    strMainName = "BoreasLCDMain";
                    if (boreasLCDMain == null) boreasLCDMain = (BoreasLCDMain)Application.Current.Properties["BoreasLCDMain"];
                    if (boreasLCDMain != null)
                    {
                        _LcdUIVideoCollection_now = boreasLCDMain._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = boreasLCDMain._LcdUIVideoCache;
                    }
                    break;
                case 3:
                    strMainName = "AuraLCDMain";
                    if (auraLCDMain == null) auraLCDMain = (AuraLCDMain)Application.Current.Properties["AuraLCDMain"];
                    if (auraLCDMain != null)
                    {
                        _LcdUIVideoCollection_now = auraLCDMain._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = auraLCDMain._LcdUIVideoCache;
                    }
                    break;
                case 9:
                    strMainName = "AIAuraLCDMain";
                    if (AIauraLCDMain == null) AIauraLCDMain = (AIAuraLCDMain)Application.Current.Properties["AIAuraLCDMain"];
                    if (AIauraLCDMain != null)
                    {
                        _LcdUIVideoCollection_now = AIauraLCDMain._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = AIauraLCDMain._LcdUIVideoCache;
                    }
                    break;
                case 4:
                    bEnableChatGPT = false;
                    strMainName = "AtlasLCDMain";
                    if (atlasLCDMain == null) atlasLCDMain = (AtlasLCDMain)Application.Current.Properties["AtlasLCDMain"];
                    if (atlasLCDMain != null)
                    {
                        _LcdUIVideoCollection_now = atlasLCDMain._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = atlasLCDMain._LcdUIVideoCache;
                    }
                    break;
                case 5:
                    bEnableChatGPT = false;
                    strMainName = "ChioneLCD5Main";
                    if (chioneLCD5Main == null) chioneLCD5Main = (ChioneLCD5Main)Application.Current.Properties["ChioneLCD5Main"];
                    if (chioneLCD5Main != null)
                    {
                        _LcdUIVideoCollection_now = chioneLCD5Main._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = chioneLCD5Main._LcdUIVideoCache;
                    }
                    break;
                case 6:
                    bEnableChatGPT = false;
                    strMainName = "ChioneLCD6Main";
                    if (chioneLCD6Main == null) chioneLCD6Main = (ChioneLCD6Main)Application.Current.Properties["ChioneLCD6Main"];
                    if (chioneLCD6Main != null)
                    {
                        _LcdUIVideoCollection_now = chioneLCD6Main._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = chioneLCD6Main._LcdUIVideoCache;
                    }
                    break;
                case 7:
                    bEnableChatGPT = false;
                    strMainName = "ChioneLCD4Main";
                    if (chioneLCD4Main == null) chioneLCD4Main = (ChioneLCD4Main)Application.Current.Properties["ChioneLCD4Main"];
                    if (chioneLCD4Main != null)
                    {
                        _LcdUIVideoCollection_now = chioneLCD4Main._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = chioneLCD4Main._LcdUIVideoCache;
                    }
                    break;
                case 8:
                    bEnableChatGPT = false;
                    // Within style 8 the mode decides between the two objects. A mode other than 1
                    // or 2 falls out of this inner switch and leaves the current handles as they
                    // are.
                    switch (mode)
                    {
                        case 1:
                            strMainName = "AuraLite2LCDMain";
                            if (auraLite2LCDMain == null) auraLite2LCDMain = (AuraLite2LCDMain)Application.Current.Properties["AuraLite2LCDMain"];
                            if (auraLite2LCDMain != null)
                            {
                                _LcdUIVideoCollection_now = auraLite2LCDMain._LcdUIVideoCollection;
                                _LcdUIVideoCache_now = auraLite2LCDMain._LcdUIVideoCache;
                            }
                            break;
                        case 2:
                            strMainName = "AuraKKLCDMain";
                            if (auraKKLCDMain == null) auraKKLCDMain = (AuraKKLCDMain)Application.Current.Properties["AuraKKLCDMain"];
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
        /// Panel size in device pixels. It defaults to 480 by 480 until SetLCDSize overwrites it in
        /// the constructor. It is the target size for background resizing, for RenderFrameForLcd
        /// and for the 30-second refresh.
        /// </summary>
        public int nLCDDisplayWidth = 480;
        public int nLCDDisplayHeight = 480;

        /// <summary>
        /// The image folder both supplies the default wallpaper and the thumbnail list, and
        /// receives files copied in by Add_Mp4Img.
        /// </summary>
        string _VideoPath_now = "";
        string _ImagePath_now = "";
        public Dictionary<string, VideoData> _LcdUIVideoCache_now = new Dictionary<string, VideoData>();
        public ObservableCollection<VideoData> _LcdUIVideoCollection_now = new ObservableCollection<VideoData>();
        public Dictionary<string, ImageData> _LcdUIImageCache_now = new Dictionary<string, ImageData>();
        public ObservableCollection<ImageData> _LcdUIImageCollection_now = new ObservableCollection<ImageData>();
        string strMainName = "";

        private string videoFilePath;
        /// <summary>
        /// Left at the enum's default unless set elsewhere. RenderFrameForLcd treats every value
        /// other than FillCrop and FitNoUpscale as Fit.
        /// </summary>
        private VideoScaleMode _videoScaleMode;
        /// <summary>
        /// Registry accessor created once, by the first LoadSettings call. It stays null until
        /// StartTheme has run, which is why most writers check it before storing values.
        /// </summary>
        private GallaRo.GACommonRegSettingsManager settingsManager;
        /// <summary>
        /// When this timer is set, StopClock stops it and puts the Apply label back on btnOSDPlay.
        /// </summary>
        private DispatcherTimer osdTimer;
        /// <summary>
        /// The 30-second refresh timer. DayCheckerWithTimer creates it only when it is null, and
        /// StopClock clears it, so stopping and starting the theme yields exactly one running
        /// timer.
        /// </summary>
        private DispatcherTimer timerCheck;
        private string[] filesOSD;

        /// <summary>
        /// lCurrentQueueSN keeps the serial returned by the last messenger send. lProcessQueueSN
        /// keeps the serial reported back in Messenger_DataReceived, which is then used to match a
        /// play record.
        /// </summary>
        long lCurrentQueueSN = 0;
        long lProcessQueueSN = 0;

        /// <summary>
        /// Guards latestStreamBitmap, so that disposing the old frame, rendering the new one and
        /// sending it happen as one step even if frames arrive from several continuations.
        /// </summary>
        private readonly object frameLock = new object();
        private Color memoTextColor;

        /// <summary>
        /// Fallbacks used by FixDocumentInvalidValues whenever a font size or line height is NaN,
        /// infinite, zero or negative.
        /// </summary>
        private const double SafeFontSize = 14;
        private const double SafeLineHeight = 18;
        /// <summary>
        /// Kind of the last tile clicked: 1 for an image tile, 2 for an mp4 tile. SetTileLockState
        /// detaches the delete handler from a locked tile only when this is 1.
        /// </summary>
        private int BkInt;

        /// <summary>
        /// Main-object handles, each filled lazily from Application.Current.Properties.
        /// PerformActions calls the first non-null one in a fixed order, so at most one of them has
        /// its clock position reset per callback.
        /// </summary>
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
        private bool bEnableChatGPT = false;
        /// <summary>
        /// The file most recently picked in Button_Click_Add. After a successful conversion it is
        /// replaced by the ConvertDialog output, and Add_Mp4Img then reads it as the source to
        /// copy.
        /// </summary>
        private string imagePath = string.Empty;
        /// <summary>
        /// Builds the editor but does not talk to the device; StartTheme does that.
        /// InitializeComponent has to run first, because every later step uses named controls. The
        /// PID is resolved before SetLCDSize because the resolution map supplies the panel size.
        /// </summary>
        public MemoStreamLiteTheme(HIDB54E_B550 messenger, int Style, int mode = 0, string szPID = "")
        {
            InitializeComponent();
            _messenger = messenger;
            _Style = Style;
            _Mode = mode;
            strUSB_pid = szPID;
            GetResourceAndHandle_By_PID(strUSB_pid);
            // Registering through AddHandler routes every paste into richTextBoxEditor_Pasting,
            // which cancels bitmaps and anything that has no plain-text form.
            richTextBoxEditor.AddHandler(DataObject.PastingEvent, new DataObjectPastingEventHandler(richTextBoxEditor_Pasting));
            (int width, int height, int speedBase, int speedFactor, int fps) = GallaRo.DeviceResolutionMap.GetLCDUIResourceByPid(strUSB_pid);
            double width_double = width;
            double height_double = height;
            SetLCDSize(width_double, height_double);
            // The mode lookup fills the AuraLite2 or AuraKK handle even when the PID mapped to a
            // different object, because SetOpen_Brightness_Rotation and FindPage_Img reach those
            // handles by mode.
            switch (_Mode)
            {
                case 1:
                    strMainName = "AuraLite2LCDMain";
                    if (auraLite2LCDMain == null) auraLite2LCDMain = (AuraLite2LCDMain)Application.Current.Properties["AuraLite2LCDMain"];
                    break;
                case 2:
                    strMainName = "AuraKKLCDMain";
                    if (auraKKLCDMain == null) auraKKLCDMain = (AuraKKLCDMain)Application.Current.Properties["AuraKKLCDMain"];
                    break;
                default:
                    break;
            }
            // 設定字體顏色與大小
            richTextBoxEditor.Foreground = Brushes.White;
            richTextBoxEditor.FontSize = 24;
            richTextBoxEditor.Focus();

            var contentStart = richTextBoxEditor.Document.ContentStart;
            // GetPositionAtOffset returns null when the offset lies past the end of the content.
            // In a new, nearly empty document the caret therefore only moves when at least 20
            // symbols exist.
            var position = contentStart.GetPositionAtOffset(20);
            if (position != null)
            {
                richTextBoxEditor.CaretPosition = position;
            }

            // The property setter only stores the colour; it does not change the editor's
            // foreground.
            MemoTextColor = Colors.Black;

            // Color_1 becomes the font-family combo background and Color_2 its text colour.
            Color Color_1 = Color.FromArgb(0XFF, 0X2A, 0X2A, 0X2A);
            Color Color_2 = Color.FromArgb(0XFF, 0X70, 0X70, 0X70);

            // Change the background color of cmbFontFamily
            cmbFontFamily.Background = new SolidColorBrush(Color_1);

            // Families are sorted by their Source name, so the combo lists them alphabetically by
            // that string.
            cmbFontFamily.ItemsSource = Fonts.SystemFontFamilies.OrderBy(f => f.Source);
            cmbFontFamily.Foreground = new SolidColorBrush(Color_2);
            // Preset sizes for the combo. Typed values also work, because cmbFontSize_TextChanged
            // parses whatever text the box holds.
            cmbFontSize.ItemsSource = new List<double>() { 8, 9, 10, 11, 12, 14, 16, 18, 20, 22, 24, 26, 28, 36, 48, 72 };

            // Keeping the preview scrolled to the top makes the rendered preview image, and so the
            // LCD frame, always start at the first line of the memo.
            richTextBoxEditorPreview.TextChanged += RichTextBoxEditorPreview_TextChanged;

            SetupContextMenu();

        }
        /// <summary>
        /// Stores the panel size and then sizes the editor and preview. The branch is chosen only
        /// by width. Widths 1480, 960, 2240 and 320 get a fixed 480-wide editor; for example, 1480
        /// gives a 480x234 grid and borders with 470x224 text boxes. Any other width uses the panel
        /// size itself, so 480x480 gives 470x470 boxes. The text boxes are kept 10 px smaller so
        /// they fit inside their borders.
        /// </summary>
        private void SetLCDSize(double width, double height)
        {
            nLCDDisplayWidth = (int)width;
            nLCDDisplayHeight = (int)height;
            if (width == 1480)
            {
                int width_new = 480;
                int height_new = 234;
                resizableGrid.Width = width_new;
                resizableGrid.Height = height_new;
                richTextBoxBorderPreview.Width = width_new;
                richTextBoxBorderPreview.Height = height_new;
                richTextBoxEditorBorder.Width = width_new;
                richTextBoxEditorBorder.Height = height_new;
                richTextBoxEditorPreview.Width = width_new - 10;
                richTextBoxEditorPreview.Height = height_new - 10;
                richTextBoxEditor.Width = width_new - 10;
                richTextBoxEditor.Height = height_new - 10;
            }
            else if (width == 960)
            {
                int width_new = 480;
                int height_new = 240;
                resizableGrid.Width = width_new;
                resizableGrid.Height = height_new;
                richTextBoxBorderPreview.Width = width_new;
                richTextBoxBorderPreview.Height = height_new;
                richTextBoxEditorBorder.Width = width_new;
                richTextBoxEditorBorder.Height = height_new;
                richTextBoxEditorPreview.Width = width_new - 10;
                richTextBoxEditorPreview.Height = height_new - 10;
                richTextBoxEditor.Width = width_new - 10;
                richTextBoxEditor.Height = height_new - 10;
            }
            else if (width == 2240)
            {
                int width_new = 480;
                int height_new = 230;
                resizableGrid.Width = width_new;
                resizableGrid.Height = height_new;
                richTextBoxBorderPreview.Width = width_new;
                richTextBoxBorderPreview.Height = height_new;
                richTextBoxEditorBorder.Width = width_new;
                richTextBoxEditorBorder.Height = height_new;
                richTextBoxEditorPreview.Width = width_new - 10;
                richTextBoxEditorPreview.Height = height_new - 10;
                richTextBoxEditor.Width = width_new - 10;
                richTextBoxEditor.Height = height_new - 10;
            }
            else if (width == 320)
            {
                int width_new = 480;
                int height_new = 360;
                resizableGrid.Width = width_new;
                resizableGrid.Height = height_new;
                richTextBoxBorderPreview.Width = width_new;
                richTextBoxBorderPreview.Height = height_new;
                richTextBoxEditorBorder.Width = width_new;
                richTextBoxEditorBorder.Height = height_new;
                richTextBoxEditorPreview.Width = width_new - 10;
                richTextBoxEditorPreview.Height = height_new - 10;
                richTextBoxEditor.Width = width_new - 10;
                richTextBoxEditor.Height = height_new - 10;
            }
            else
            {
                // Default case: the borders take the full panel size. Because
                // GetMemoPreviewToImageBytesAsync renders richTextBoxBorderPreview, the memo image
                // then has the panel's own pixel size.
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
        private void RichTextBoxEditorPreview_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Runs on every preview change, including the copy made by CopyRichTextBoxContent, so
            // a long memo never leaves the preview scrolled away from its top.
            richTextBoxEditorPreview.ScrollToHome();
        }

        /// <summary>
        /// Creates and starts the refresh timer only if none exists, so repeated StartTheme calls
        /// without StopClock do not stack timers. A DispatcherTimer ticks on the UI thread, which
        /// the handler needs because it renders visual elements.
        /// </summary>
        public void DayCheckerWithTimer()
        {
            if (timerCheck == null)
            {
                // 建立 WPF Dispatcher Timer
                timerCheck = new DispatcherTimer();
                timerCheck.Interval = TimeSpan.FromSeconds(30);
                // 設定 Timer 的時間間隔（秒）
                timerCheck.Tick += OnTimedEvent;

                // 啟動 Timer
                timerCheck.Start();
            }
        }

        // Timer 事件處理器
        private async void OnTimedEvent(object sender, EventArgs e)
        {
            // Each tick renders the preview again and re-sends the composed frame, so the panel is
            // refreshed every 30 seconds even without edits. Exceptions from the awaited call end
            // up in this async void handler.
            await UpdateMemo_And_Background_AndToLCD(strMemoBGImageFile, nLCDDisplayWidth, nLCDDisplayHeight);
        }

        /// <summary>
        /// Stops both timers and nulls them, so the next StartTheme builds a fresh refresh timer
        /// instead of restarting a stopped one.
        /// </summary>
        private void StopClock()
        {
            if (osdTimer != null)
            {
                osdTimer.Stop();
                btnOSDPlay.Content = "Apply";
                osdTimer = null;
            }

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

        /// <summary>
        /// Startup order: the messenger is replaced when one is given. A connected stream-only
        /// device is resumed and switched to real-time mode, recording the serial, and the
        /// brightness/rotation panel is opened with code 4. Loading, the first frame and the timer
        /// then run even when the device is not connected.
        /// </summary>
        public void StartTheme(HIDB54E_B550 messenger)
        {
            if (messenger != null) _messenger = messenger;
            if (_messenger.Status())
            {
                if (_messenger.bOnlySupportStream)
                {
                    _messenger.SendPowerState(PowerState.pw_resume, false); // 交握圖片不會切入自動播放
                    lCurrentQueueSN = _messenger.RealTimeDisplayMode(true);
                }

                SetOpen_Brightness_Rotation(4);
            }
            // LoadSettings is async void and runs synchronously up to its first await, which comes
            // after the registry values are read. startMemoOSD therefore already sees the stored
            // strMemoBGImageFile.
            LoadSettings();
            startMemoOSD();
            DayCheckerWithTimer();

        }


        /// <summary>
        /// Restores the editor from pid_Memo.memo and the background from the registry. The file is
        /// tried as XamlPackage, then Xaml, then RTF, then plain text, and the result is copied
        /// into the preview. After that, a background image path wins over a stored colour, and a
        /// frame is sent either way.
        /// </summary>
        private async void LoadSettings()
        {
            try
            {
                string path = Path.Combine(GallaRo.AppLocalPaths.ConfigFolder, strUSB_pid + "_Memo.memo");
                if (File.Exists(path))
                {
                    FileInfo fi = new FileInfo(path);
                    long filesize = fi.Length;
                    // 2 * 1024 * 1024 = 2,097,152 bytes. A larger file is deleted rather than
                    // loaded, so the editor keeps whatever it held before.
                    long maxSize = 2 * 1024 * 1024L; // 2MB
                    if (filesize > maxSize)
                    {
                        Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: Memo file > 2MB, deleted. {path}");
                        File.Delete(path);
                    }
                    else
                    {
                        using (FileStream fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            var range = new TextRange(
                                richTextBoxEditor.Document.ContentStart,
                                richTextBoxEditor.Document.ContentEnd);

                            // 清空避免重複附加
                            range.Text = string.Empty;

                            bool loaded = false;


                            // 1) 嘗試新格式：XamlPackage（可完整保存圖片等嵌入物）
                            try
                            {
                                // The position is reset before each attempt because a failed Load
                                // may already have consumed part of the stream.
                                fileStream.Position = 0;
                                range.Load(fileStream, DataFormats.XamlPackage);
                                loaded = true;
                                Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: Memo loaded as XamlPackage.");
                            }
                            catch
                            {
                                // 不中斷，直接進入下一個 fallback
                            }

                            // 2) 嘗試次佳：Xaml（純 XAML）
                            if (!loaded)
                            {
                                try
                                {
                                    fileStream.Position = 0;
                                    range.Load(fileStream, DataFormats.Xaml);
                                    loaded = true;
                                    Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: Memo loaded as Xaml.");
                                }
                                catch
                                {
                                    // 不中斷
                                }
                            }

                            // 3) 最後嘗試：舊格式 RTF（相容舊檔）
                            if (!loaded)
                            {
                                try
                                {
                                    fileStream.Position = 0;
                                    range.Load(fileStream, DataFormats.Rtf);
                                    loaded = true;
                                    Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: Memo loaded as RTF.");
                                }
                                catch
                                {
                                    // 不中斷
                                }
                            }

                            if (!loaded)
                            {
                                try
                                {
                                    fileStream.Position = 0;
                                    // Plain text is the last attempt. If it throws as well, the
                                    // editor stays empty, because range.Text was cleared before
                                    // the first attempt.
                                    range.Load(fileStream, DataFormats.Text);
                                    loaded = true;
                                    Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: Memo loaded as Text.");
                                }
                                catch (Exception exLoad)
                                {
                                    // 不中斷
                                    Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: Load memo TOTAL FAIL: " + exLoad.Message);
                                }
                            }

                            // 4) 同步到預覽（無論哪種格式載入成功）
                            CopyRichTextBoxContent(richTextBoxEditor, richTextBoxEditorPreview);
                        }
                    }
                }
                else
                {
                    Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: Memo file does not exist: {path}");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: Error loading MemoText: {ex.Message}");
            }

            // The registry is read only on the first call. A later LoadSettings, such as after a
            // resume, keeps the in-memory strMemoBGImageFile and strImageVideoFolder instead of
            // reading them again.
            if (settingsManager == null)
            {
                settingsManager = new GallaRo.GACommonRegSettingsManager(@"Software\" + GallaRo.OEMManager.Current.APP_NAME + @"\" + strUSB_pid + @"_LCD_Display\MemoTheme");
                strMemoBGImageFile = settingsManager.GetStringValue("MemoBGImageFile");
                // A saved background that no longer exists is replaced by the default wallpaper
                // and written back, unless a background colour is saved, in which case the empty
                // path is kept.
                if (!File.Exists(strMemoBGImageFile) && string.IsNullOrEmpty(settingsManager.GetStringValue("MemoBackGroundColor")))
                {
                    strMemoBGImageFile = Path.Combine(_ImagePath_now, "Default_wallpaper05.jpg");
                    settingsManager.SetStringValue("MemoBGImageFile", strMemoBGImageFile);
                }
                memoOSDimageBuffer = settingsManager.GetBinaryValue("MemoOSDImageBuffer");
                strImageVideoFolder = settingsManager.GetStringValue("ImageVideoFolder");
            }

            // With an image path, the frame is sent and the same resized image becomes the brush
            // of both borders, returning before any colour is read. If the resize returns null,
            // the method falls through to the stored colour. With an empty path, the memo alone is
            // sent and the colour is then applied.
            if (!string.IsNullOrEmpty(strMemoBGImageFile))
            {
                await UpdateMemo_And_Background_AndToLCD(strMemoBGImageFile, nLCDDisplayWidth, nLCDDisplayHeight);
                byte[] resizedImage = GarraDor.GACommonMedia.ResizeAndCropImage(strMemoBGImageFile, nLCDDisplayWidth, nLCDDisplayHeight);
                if (resizedImage != null)
                {

                    ImageBrush imageBrush = new ImageBrush(GarraDor.GACommonMedia.GetImageFromByteArray(resizedImage));
                    richTextBoxEditor.Background = Brushes.Transparent;
                    richTextBoxEditorPreview.Background = Brushes.Transparent;
                    richTextBoxEditorBorder.Background = imageBrush;
                    richTextBoxBorderPreview.Background = imageBrush;
                    return; // Exit if registry has image path
                }
            }
            else
            {
                await UpdateMemo_And_Background_AndToLCD(strMemoBGImageFile, nLCDDisplayWidth, nLCDDisplayHeight);
            }

            ReadRegistryMemoBackgroundColor();
        }

        /// <summary>
        /// The call is marshalled to the UI thread with a blocking Invoke, then the theme is fully
        /// restarted: timers are recreated, the device is woken and the memo is reloaded.
        /// </summary>
        public void ReturnFromAPM_RESUMEAUTOMATIC(HIDB54E_B550 messenger)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(new Action(() => { ReturnFromAPM_RESUMEAUTOMATIC(messenger); }));
                return;
            }
            StopTheme();
            StartTheme(messenger);
        }

        /// <summary>
        /// Builds and sends one frame. The preview is rendered to PNG, which gives null when it is
        /// hidden or has no size. With a supported image background, the file is resized to
        /// newWidth by newHeight and the memo is blended over it at 85% opacity; otherwise the memo
        /// is sent alone. With no preview image, the saved pid_MemoTemp.jpg is sent instead, but
        /// only when the preview is not visible.
        /// </summary>
        private async Task UpdateMemo_And_Background_AndToLCD(string filePath, int newWidth, int newHeight)
        {
            byte[] MemoOSDimageBuffer = await GetMemoPreviewToImageBytesAsync();
            if (MemoOSDimageBuffer != null)
            {
                Bitmap bitmapMemo = null; ;
                byte[] resizedImage = null;
                // Path.GetExtension of an empty path is empty, so a colour background
                // (strMemoBGImageFile == "") skips resizing and takes the memo-only branch below.
                string extension = System.IO.Path.GetExtension(filePath).ToLower();
                if (extension == ".jpg" || extension == ".jpeg" || extension == ".png" || extension == ".bmp")
                {
                    resizedImage = GarraDor.GACommonMedia.ResizeAndCropImage(filePath, newWidth, newHeight);
                }
                if (resizedImage != null)
                {
                    using (var desiredWallpaperStream = new MemoryStream(resizedImage))
                    using (Bitmap desiredWallpaperBitmap = new Bitmap(desiredWallpaperStream))
                    using (var MemoStream = new MemoryStream(MemoOSDimageBuffer))
                    using (Bitmap MemoBitmap = new Bitmap(MemoStream))
                        bitmapMemo = CombineOSDOnBackground(desiredWallpaperBitmap, MemoBitmap, 0.85f);
                }
                else
                {
                    using (var MemoStream = new MemoryStream(MemoOSDimageBuffer))
                    using (var MemoSource = new Bitmap(MemoStream))
                    {
                        // Copying into a new Bitmap detaches it from the MemoryStream. A GDI+
                        // Bitmap built from a stream needs that stream for its whole lifetime, and
                        // this one is disposed at the end of the using.
                        bitmapMemo = new Bitmap(MemoSource);
                    }
                }
                ProcessStreamVideo_NewFrame(bitmapMemo);
                // Disposing here is possible because ProcessStreamVideo_NewFrame works on its own
                // clone.
                bitmapMemo.Dispose();
            }
            else
            {
                if (!richTextBoxBorderPreview.IsVisible)
                {
                    // This fallback reads the .jpg written by SendImageToSettings, not the .png
                    // written by SendImageToLCD.
                    string path = Path.Combine(GallaRo.AppLocalPaths.ConfigFolder, strUSB_pid + "_MemoTemp.jpg");
                    if (File.Exists(path))
                    {
                        byte[] resizedImage = null;
                        string extension = System.IO.Path.GetExtension(path).ToLower();
                        if (extension == ".jpg" || extension == ".jpeg" || extension == ".png" || extension == ".bmp")
                        {
                            resizedImage = GarraDor.GACommonMedia.ResizeAndCropImage(path, newWidth, newHeight);
                        }
                        if (resizedImage != null)
                        {
                            using (var ms = new MemoryStream(resizedImage))
                            {
                                using (var bitmap = new Bitmap(ms))
                                {
                                    ProcessStreamVideo_NewFrame(bitmap);
                                    return;
                                }
                            }
                        }

                    }
                }
            }
        }
        /// <summary>
        /// Returns a new 32bppPArgb bitmap the size of the background, and the caller owns it. The
        /// background is drawn first. The OSD is then stretched over the full rectangle with its
        /// alpha scaled by Matrix33; with opacity 0.85, an opaque pixel (alpha 255) is drawn with
        /// alpha of about 217 (255 × 0.85 = 216.75), so the background shows slightly through.
        /// </summary>
        private Bitmap CombineOSDOnBackground(Bitmap bgBitmap, Bitmap osdBitmap, float opacity)
        {
            Bitmap combined = new Bitmap(bgBitmap.Width, bgBitmap.Height, PixelFormat.Format32bppPArgb);
            using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(combined))
            {
                // 先畫底圖
                g.DrawImage(bgBitmap, 0, 0, bgBitmap.Width, bgBitmap.Height);

                // OSD 透明度設定
                System.Drawing.Imaging.ColorMatrix cm = new System.Drawing.Imaging.ColorMatrix { Matrix33 = opacity };
                System.Drawing.Imaging.ImageAttributes ia = new System.Drawing.Imaging.ImageAttributes();
                ia.SetColorMatrix(cm, System.Drawing.Imaging.ColorMatrixFlag.Default, System.Drawing.Imaging.ColorAdjustType.Bitmap);
                System.Drawing.Rectangle dstRect = new System.Drawing.Rectangle(0, 0, bgBitmap.Width, bgBitmap.Height);
                // 疊加 OSD
                g.DrawImage(osdBitmap, dstRect, 0, 0, osdBitmap.Width, osdBitmap.Height, GraphicsUnit.Pixel, ia);
            }
            return combined;
        }

        private bool bStreamVideo = false;
        /// <summary>
        /// The last frame rendered for the panel. It is owned by this control and disposed under
        /// frameLock before being replaced.
        /// </summary>
        private Bitmap latestStreamBitmap;

        /// <summary>
        /// Current background image path. SetBaseBGColor sets it to the empty string when a plain
        /// colour is chosen. AddBackgroundTile compares tile tags against it, ignoring case and
        /// surrounding spaces, to find the tile to lock.
        /// </summary>
        private string strMemoBGImageFile;
        /// <summary>
        /// Memo image buffer read from the registry value MemoOSDImageBuffer.
        /// </summary>
        private byte[] memoOSDimageBuffer = null;
        /// <summary>
        /// Hands a clone to the render-and-send step, which disposes what it receives, so the
        /// caller can still dispose its own bitmap afterwards.
        /// </summary>
        private void ProcessStreamVideo_NewFrame(Bitmap bitmap)
        {
            using (var bitmap_clone = (Bitmap)bitmap.Clone())
            {
                VideoCallbackVideo_NewFrame(bitmap_clone);
            }
        }
        private string strImageVideoFolder;
        /// <summary>
        /// Under frameLock, disposes the previous frame, renders the new one at panel size with
        /// _videoScaleMode, and sends it only when the messenger is connected and its queue count
        /// is below 1. A frame that arrives while the device is busy is dropped, not queued. The
        /// incoming bitmap is disposed by the using. Exceptions are only logged.
        /// </summary>
        private void VideoCallbackVideo_NewFrame(Bitmap bitmap)
        {
            try
            {
                lock (frameLock)
                {
                    latestStreamBitmap?.Dispose();
                    using (var bitmap_clone = bitmap)
                    {
                        latestStreamBitmap = RenderFrameForLcd(bitmap_clone, nLCDDisplayWidth, nLCDDisplayHeight, _videoScaleMode);
                        if (_messenger != null && _messenger.Status() && _messenger.GetQueueCount() < 1)
                        {
                            byte[] buffer = GarraDor.GACommonMedia.ConvertBitmapToJpgBuffer(latestStreamBitmap, nLCDJpegQuality);
                            try
                            {
                                double fileSizeInKB = Math.Ceiling((double)buffer.Length / 1024);
                                lCurrentQueueSN = _messenger.SendRealTimeDataBitmapBuf(latestStreamBitmap);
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

        // 新增：依模式處理格式與比例
        private Bitmap RenderFrameForLcd(Bitmap originalBitmap, int targetW, int targetH, VideoScaleMode mode)
        {
            int srcW = originalBitmap.Width, srcH = originalBitmap.Height;
            switch (mode)
            {
                case VideoScaleMode.FillCrop:
                    // The helper returns corner coordinates (x0, y0, x1, y1). The Rectangle below
                    // turns them into an origin plus a width of x1−x0 and a height of y1−y0.
                    var (cropX0, cropY0, cropX1, cropY1) = GarraDor.GACommonMedia.GetCenteredMaxRatioArea(srcW, srcH, targetW, targetH);
                    Rectangle cropRect = new Rectangle(cropX0, cropY0, cropX1 - cropX0, cropY1 - cropY0);
                    using (var cropped = originalBitmap.Clone(cropRect, originalBitmap.PixelFormat))
                    using (var resized = new Bitmap(targetW, targetH))
                    using (var g = Graphics.FromImage(resized))
                    {
                        g.Clear(System.Drawing.Color.Black);
                        g.CompositingQuality = CompositingQuality.HighQuality;
                        g.SmoothingMode = SmoothingMode.HighQuality;
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        g.DrawImage(cropped, 0, 0, targetW, targetH);
                        // A clone is returned because the using block disposes resized as soon as
                        // this statement leaves it.
                        return (Bitmap)resized.Clone();
                    }

                case VideoScaleMode.FitNoUpscale:
                    {
                        Bitmap canvas = new Bitmap(targetW, targetH);
                        using (var g = Graphics.FromImage(canvas))
                        {
                            g.Clear(System.Drawing.Color.Black);
                            g.CompositingQuality = CompositingQuality.HighQuality;
                            g.SmoothingMode = SmoothingMode.HighQuality;
                            g.InterpolationMode = InterpolationMode.HighQualityBicubic;

                            int drawW, drawH;
                            // A source within both limits is drawn unscaled and centred. For
                            // example, 320x240 on 480x480 is drawn at offset (80, 120).
                            if (srcW <= targetW && srcH <= targetH)
                            {
                                drawW = srcW;
                                drawH = srcH;
                            }
                            else
                            {
                                float srcRatio = (float)srcW / srcH;
                                float dstRatio = (float)targetW / targetH;
                                // A source wider than the target aspect is limited by width. For
                                // example, 1920x1080 on 480x480 has a ratio of 1.78, which is
                                // above 1, so it is drawn at 480x270 with offset (0, 105).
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
                        return canvas;
                    }

                case VideoScaleMode.Fit:
                default:
                    {
                        Bitmap canvas = new Bitmap(targetW, targetH);
                        using (var g = Graphics.FromImage(canvas))
                        {
                            g.Clear(System.Drawing.Color.Black);
                            g.CompositingQuality = CompositingQuality.HighQuality;
                            g.SmoothingMode = SmoothingMode.HighQuality;
                            g.InterpolationMode = InterpolationMode.HighQualityBicubic;

                            // Unlike FitNoUpscale, small sources are enlarged here. For example,
                            // 240x240 on 480x480 fills the canvas, while 1000x2000 (ratio 0.5) is
                            // drawn at 240x480 with offset (120, 0).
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
                        return canvas;
                    }
            }
        }

        /// <summary>
        /// Sends a file as background data instead of a real-time frame. Images are resized to
        /// newWidth by newHeight and sent with the video flag false. An .mp4 of up to
        /// MaxPlayVideoFileSize is read whole into memory and sent with the flag true. It returns
        /// false for a missing file, no connection, another extension, a failed resize, an
        /// oversized video or any exception.
        /// </summary>
        private bool PlayBGFile(string filePath, int newWidth, int newHeight)
        {
            if (!File.Exists(filePath))
            {
                return false;
            }
            if (_messenger != null && _messenger.Status())
            {
                try
                {
                    string extension = System.IO.Path.GetExtension(filePath).ToLower();
                    if (extension == ".jpg" || extension == ".jpeg" || extension == ".png" || extension == ".bmp")
                    {
                        byte[] resizedImage = GarraDor.GACommonMedia.ResizeAndCropImage(filePath, newWidth, newHeight);
                        if (resizedImage != null)
                        {
                            double fileSizeInKB = Math.Ceiling((double)resizedImage.Length / 1024);
                            Console.WriteLine(fileSizeInKB);

                            lCurrentQueueSN = _messenger.SendBGDataBuf(resizedImage, false, 0, 0, 0);
                            return true;
                        }
                        return false;
                    }
                    else if (extension == ".mp4")
                    {
                        try
                        {
                            var fileInfo = new FileInfo(filePath);
                            var fileSize = fileInfo.Length;
                            // MaxPlayVideoFileSize is 25 × 1024 × 1024 = 26,214,400 bytes. Larger
                            // videos are not sent.
                            if (fileSize > MaxPlayVideoFileSize) // 25MB
                            {
                                Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: Skip large video (>20MB): {filePath} ({fileSize / (1024 * 1024)} MB)");
                                return false;
                            }
                            using (System.IO.FileStream fileStream = new System.IO.FileStream(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                            {
                                long streamLength = fileStream.Length;
                                byte[] buffer = new byte[streamLength];
                                fileStream.Read(buffer, 0, buffer.Length);

                                double fileSizeInKB = Math.Ceiling((double)streamLength / 1024);
                                Console.WriteLine(fileSizeInKB);
                                lCurrentQueueSN = _messenger.SendBGDataBuf(buffer, true, 0, 0, 0);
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
                    return false;
                }
            }
            return false;
        }
        /// <summary>
        /// Sends the first frame when the theme starts. The timer takes over every 30 seconds after
        /// that.
        /// </summary>
        private async void startMemoOSD()
        {
            await UpdateMemo_And_Background_AndToLCD(strMemoBGImageFile, nLCDDisplayWidth, nLCDDisplayHeight);
        }

        /// <summary>
        /// Plain storage: setting a new colour only replaces the field and does not touch the
        /// editor.
        /// </summary>
        public Color MemoTextColor
        {
            get => memoTextColor;
            set
            {
                if (memoTextColor != value)
                {
                    memoTextColor = value;
                }
            }
        }

        /// <summary>
        /// Renders the preview border to PNG, or returns null when it is hidden or has no size. The
        /// empty Render-priority dispatch lets pending layout and render work run first, so
        /// ActualWidth, ActualHeight and the content reflect the latest edits. At 96 DPI, pixels
        /// equal layout units, so a 480x480 border becomes a 480x480 PNG, including its background
        /// brush.
        /// </summary>
        private async Task<byte[]> GetMemoPreviewToImageBytesAsync()
        {
            if (richTextBoxBorderPreview.IsVisible)
            {
                await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render);

                int width = (int)richTextBoxBorderPreview.ActualWidth;
                int height = (int)richTextBoxBorderPreview.ActualHeight;

                if (width <= 0 || height <= 0)
                    return null;

                var rtb = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
                rtb.Render(richTextBoxBorderPreview);
                return SaveRenderTargetBitmapAsPng(rtb);
            }
            return null;
        }


        private void Dialog_DoneClicked(object sender, EventArgs e)
        {
        }
        /// <summary>
        /// Picks a background image, starting in the last used folder or in My Pictures. The path
        /// and folder are stored in the registry right away and the colour is cleared. The file is
        /// refused above MaxConvertFileSize and then passed through ConvertDialog; only after the
        /// dialog is confirmed is the converted output copied into the image folder, added as a
        /// tile and shown.
        /// </summary>
        private void Button_Click_Add(object sender, RoutedEventArgs e)
        {

            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Filter = "Image files (*.png;*.jpeg;*.jpg;*.bmp)|*.png;*.jpeg;*.jpg;*.bmp";

            if (strImageVideoFolder == null)
            {
                strImageVideoFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            }
            else if (string.IsNullOrEmpty(strImageVideoFolder))
            {
                strImageVideoFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            }
            openFileDialog.InitialDirectory = strImageVideoFolder;
            if (openFileDialog.ShowDialog() == true)
            {
                imagePath = openFileDialog.FileName;
                string extension = string.Empty;
                extension = Path.GetExtension(imagePath).ToLower();
                if (extension.Equals(".jpg") || extension.Equals(".jpeg") || extension.Equals(".png") || extension.Equals(".bmp"))
                {

                    if (imagePath != null)
                    {
                        strMemoBGImageFile = imagePath;
                        if (imagePath != null)
                        {
                            if (System.IO.Path.HasExtension(imagePath))
                            {
                                strImageVideoFolder = System.IO.Path.GetDirectoryName(imagePath);
                            }
                            else
                            {
                                strImageVideoFolder = imagePath;    //此變數為資料夾名稱，有檔名資訊會出問題
                            }
                        }
                        if (settingsManager != null)
                        {
                            // These registry writes happen before the size check and the
                            // conversion dialog, so a cancelled or refused file still stays
                            // recorded as the background path.
                            settingsManager.SetStringValue("MemoBGImageFile", strMemoBGImageFile);
                            settingsManager.SetStringValue("MemoBackGroundColor", "");
                            settingsManager.SetStringValue("ImageVideoFolder", strImageVideoFolder);
                        }
                    }
                    long fileSize = 0;
                    // 檢查檔案大小
                    try
                    {
                        using (System.IO.FileStream fileStream = new System.IO.FileStream(imagePath, FileMode.Open, FileAccess.Read))
                        {
                            fileSize = fileStream.Length;
                            Console.WriteLine($"{imagePath} fileSize:{fileSize}");
                        }
                        // MaxConvertFileSize is 500 × 1024 × 1024 = 524,288,000 bytes.
                        if (fileSize > MaxConvertFileSize) // > 500MB
                        {
                            System.Windows.MessageBox.Show(GallaRo.OEMManager.Current.APP_NAME + ": " + "Failed to load video: Too large");
                            return;
                        }
                    }
                    catch (System.IO.IOException ex)
                    {
                        Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: " + "An IO exception has been thrown!");
                        Console.WriteLine(ex.ToString());
                        return;
                    }
                    ConvertDialog dialog = new ConvertDialog()
                    {
                        DevicePID = strUSB_pid,
                        InputFilePath = imagePath,
                        OutputFolderPath = null,
                    };
                    dialog.ApplyInitialSettings();
                    dialog.DoneClicked += Dialog_DoneClicked;
                    Window parentWindow = Window.GetWindow(this);
                    if (parentWindow != null)
                    {
                        dialog.Owner = parentWindow;
                        dialog.WindowStartupLocation = System.Windows.WindowStartupLocation.Manual;
                        // Centring by hand from the parent's position and size. For example, a
                        // parent at Left 100 and 1000 wide with a 400-wide dialog gives Left = 100
                        // + (1000 − 400) / 2 = 400.
                        dialog.Left = parentWindow.Left + (parentWindow.Width - dialog.Width) / 2;
                        dialog.Top = parentWindow.Top + (parentWindow.Height - dialog.Height) / 2;
                    }
                    if (dialog.ShowDialog() == true)
                    {
                        string dialog_OutputFileName = dialog.OutputFileName;
                        imagePath = dialog_OutputFileName;
                        extension = Path.GetExtension(imagePath).ToLower();
                    }
                    else
                    {
                        // On cancel, only the brightness/rotation panel is reopened. The editor
                        // background and the tiles stay as they were, even though the registry
                        // already holds the new path.
                        SetOpen_Brightness_Rotation(4);
                        return;
                    }

                    Add_Mp4Img(1);

                    Console.WriteLine("Memo OpenFile_Back filePath " + imagePath);
                    Console.WriteLine("Memo OpenFile_Back extension " + extension);
                    SetBackgroundImage(imagePath);
                }
            }
        }
        /// <summary>
        /// Resizes and crops the image to the panel size and uses it as the brush of both borders.
        /// The text boxes are made transparent so the brush shows through. A null resize result
        /// leaves the backgrounds unchanged. Errors are shown in a message box instead of being
        /// thrown.
        /// </summary>
        private void SetBackgroundImage(string imagePath)
        {
            try
            {
                byte[] resizedImage = GarraDor.GACommonMedia.ResizeAndCropImage(imagePath, nLCDDisplayWidth, nLCDDisplayHeight);
                if (resizedImage != null)
                {
                    ImageBrush imageBrush = new ImageBrush(GarraDor.GACommonMedia.GetImageFromByteArray(resizedImage));
                    richTextBoxEditor.Background = Brushes.Transparent;
                    richTextBoxEditorPreview.Background = Brushes.Transparent;
                    richTextBoxEditorBorder.Background = imageBrush;
                    richTextBoxBorderPreview.Background = imageBrush;

                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"{GallaRo.OEMManager.Current.APP_NAME}: Error loading image: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Decodes bytes into a frozen BitmapImage, or returns null for null or empty input. OnLoad
        /// makes EndInit read all pixels at once, so the MemoryStream can be disposed when the
        /// using ends, before the bitmap is frozen.
        /// </summary>
        public static BitmapImage GetImageFromByteArray(byte[] imageData)
        {
            if (imageData == null || imageData.Length == 0)
            {
                return null;
            }

            BitmapImage bitmap = new BitmapImage();

            using (MemoryStream ms = new MemoryStream(imageData))
            {
                ms.Position = 0;

                bitmap.BeginInit();
                bitmap.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.UriSource = null;
                bitmap.StreamSource = ms;
                bitmap.EndInit();
                // Important: Freeze the BitmapImage to prevent issues with the stream
            }
            bitmap.Freeze();
            return bitmap;
        }
        private void SaveImage_Click(object sender, RoutedEventArgs e)
        {
            SaveMemoAsImage();
        }
        /// <summary>
        /// Renders the inner preview RichTextBox, not its border, into a bitmap of panel size, so
        /// the border's background brush is not part of the saved image. The PNG is encoded before
        /// the dialog opens, so cancelling throws that work away. Errors are shown to the user.
        /// </summary>
        private void SaveMemoAsImage()
        {
            try
            {
                // 創建一個 RenderTargetBitmap
                RenderTargetBitmap renderTargetBitmap = new RenderTargetBitmap(
                    nLCDDisplayWidth, nLCDDisplayHeight, 96, 96, PixelFormats.Default);

                // 將可視元素渲染到 RenderTargetBitmap
                renderTargetBitmap.Render(richTextBoxEditorPreview);

                // 將 RenderTargetBitmap 編碼為 PNG 格式
                BitmapEncoder encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(renderTargetBitmap));

                // 保存圖片到檔案
                using (var memoryStream = new MemoryStream())
                {
                    encoder.Save(memoryStream);
                    byte[] byteArray = memoryStream.ToArray();

                    // 在此使用 byteArray 進行後續操作
                    SaveFileDialog saveFileDialog = new SaveFileDialog();
                    saveFileDialog.Filter = "PNG files (*.png)|*.png";
                    saveFileDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
                    if (saveFileDialog.ShowDialog() == true)
                    {
                        File.WriteAllBytes(saveFileDialog.FileName, byteArray);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"{GallaRo.OEMManager.Current.APP_NAME}: Error saving image: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Saves the editor as RTF, unlike Save_Executed and SaveToBUffer_Click, which write
        /// XamlPackage. LoadSettings and Open_Executed both fall back to RTF, so these files still
        /// load.
        /// </summary>
        private void SaveMemo_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.Filter = "Memo Files (*.memo)|*.memo|All Files (*.*)|*.*";
            if (saveFileDialog.ShowDialog() == true)
            {
                TextRange range = new TextRange(richTextBoxEditor.Document.ContentStart, richTextBoxEditor.Document.ContentEnd);
                using (FileStream fileStream = new FileStream(saveFileDialog.FileName, FileMode.Create))
                {
                    range.Save(fileStream, DataFormats.Rtf);
                    fileStream.Close();
                }
            }
        }



        /// <summary>
        /// Applies the chosen family to the current selection. With no selection it affects text
        /// typed at the caret. The family is passed in its string form.
        /// </summary>
        private void cmbFontFamily_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cmbFontFamily.SelectedItem != null)
            {
                richTextBoxEditor.Selection.ApplyPropertyValue(TextElement.FontFamilyProperty, cmbFontFamily.SelectedItem.ToString());
            }
        }

        private void cmbFontSize_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                double fontSize = Convert.ToDouble(cmbFontSize.Text);
                richTextBoxEditor.Selection.ApplyPropertyValue(TextElement.FontSizeProperty, fontSize);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception :" + ex);
            }
        }
        /// <summary>
        /// Device replies arrive off the UI thread and are posted to the dispatcher. Code 989
        /// settles the matching play record and reopens the panel with code 4. Code 991 only
        /// reopens the panel. Code 1000 shows the message as a brightness percentage and code 2000
        /// as a rotation in degrees.
        /// </summary>
        public void Messenger_DataReceived(int returncode, long lQueueSN, string ReceivedMessage)
        {
            this.Dispatcher.BeginInvoke(new Action(async () =>
            {
                if (returncode > 1000 | returncode < 2000) // 1000 ~ 2000(自訂義default) 處理timeout 問題 timeout的時候因為前端readlineLoop 進度與背景handledata timeout進度未滿63 (應該收到, 但沒收到) ，怕 readlineLoop 那邊沒收到，2個序列化的command不match)
                {
                    lProcessQueueSN = lQueueSN;
                }
                switch (returncode)
                {
                    case 989:
                        ProcessLCDPlayCallback(lProcessQueueSN);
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
                }
            }));
        }

        /// <summary>
        /// Records a send with its serial and the current time in Unix milliseconds, so
        /// ProcessLCDPlayCallback can log how long the device took to answer.
        /// </summary>
        public void AddMyLCDPlayData(long processSN, string fileName)
        {
            MyLCDPlayData myLCDPlayData = new MyLCDPlayData
            {
                processSN = processSN,
                fileName = fileName,
                sendTime = DateTimeOffset.Now.ToUnixTimeMilliseconds()
            };
            MyLCDPlayDataList.Add(myLCDPlayData);
            Console.WriteLine(string.Format($"{GallaRo.OEMManager.Current.APP_NAME}: Added: ProcessSN={myLCDPlayData.processSN}, FileName={myLCDPlayData.fileName}, SendTime={myLCDPlayData.sendTime}"));
        }
        /// <summary>
        /// Looks up the first record with this serial; a result whose processSN is 0 counts as no
        /// match. It logs the elapsed time, resets the clock position, removes the record and drops
        /// every record sent before it. Example: records sent at times 100, 200 and 300; an answer
        /// for the one at 200 removes that record and the one at 100, and keeps the one at 300.
        /// </summary>
        public void ProcessLCDPlayCallback(long cmdSN)
        {
            long currentTimestamp = DateTimeOffset.Now.ToUnixTimeMilliseconds();

            var item = MyLCDPlayDataList.FirstOrDefault(x => x.processSN == cmdSN);
            if (item.processSN != 0)
            {
                long elapsedTime = currentTimestamp - item.sendTime;
                Console.WriteLine(string.Format($"{GallaRo.OEMManager.Current.APP_NAME}: Elapsed Time for ProcessSN={item.processSN}: {elapsedTime} milliseconds"));
                PerformActions(item);

                MyLCDPlayDataList.Remove(item);
                var itemsToRemove = MyLCDPlayDataList.Where(x => x.sendTime < item.sendTime).ToList();

                foreach (var itemRemove in itemsToRemove)
                {
                    Console.WriteLine(string.Format($"{GallaRo.OEMManager.Current.APP_NAME}: Removing outdated data: ProcessSN={itemRemove.processSN}, FileName={itemRemove.fileName}, SendTime={itemRemove.sendTime}"));
                }
                MyLCDPlayDataList.RemoveAll(x => x.sendTime < item.sendTime);
            }
        }
        private void BackgroundMediaViewer_MediaOpened(object sender, RoutedEventArgs e)
        {

        }
        /// <summary>
        /// Only the first non-null handle in the order Boreas, Chione, AuraKK, AuraLite2, Atlas,
        /// ChioneLCD5, ChioneLCD6, ChioneLCD2 gets ResetClockPosition. The Aura, AIAura and
        /// ChioneLCD4 handles are not part of this chain.
        /// </summary>
        private void PerformActions(MyLCDPlayData data)
        {
            Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: Processing " + data.fileName);
            string extension = System.IO.Path.GetExtension(data.fileName).ToLower();
            if (boreasLCDMain != null) boreasLCDMain.ResetClockPosition(0xFF);
            else if (chioneLCDMain != null) chioneLCDMain.ResetClockPosition(0xFF);
            else if (auraKKLCDMain != null) auraKKLCDMain.ResetClockPosition(0xFF);
            else if (auraLite2LCDMain != null) auraLite2LCDMain.ResetClockPosition(0xFF);
            else if (atlasLCDMain != null) atlasLCDMain.ResetClockPosition(0xFF);
            else if (chioneLCD5Main != null) chioneLCD5Main.ResetClockPosition(0xFF);
            else if (chioneLCD6Main != null) chioneLCD6Main.ResetClockPosition(0xFF);
            else if (chioneLCD2Main != null) chioneLCD2Main.ResetClockPosition(0xFF);

        }
        /// <summary>
        /// Repairs only top-level paragraphs and their direct inlines; blocks nested inside lists,
        /// tables or sections are not visited. A paragraph's LineHeight is NaN when it is left on
        /// automatic, so every paragraph without an explicit line height is set to 18 here.
        /// </summary>
        void FixDocumentInvalidValues(FlowDocument doc)
        {
            foreach (Block block in doc.Blocks)
            {
                if (block is Paragraph paragraph)
                {
                    if (double.IsNaN(paragraph.LineHeight) || double.IsInfinity(paragraph.LineHeight) || paragraph.LineHeight <= 0)
                    {
                        paragraph.LineHeight = SafeLineHeight;
                    }
                    foreach (Inline inline in paragraph.Inlines)
                    {
                        double fontSize = inline.FontSize;
                        if (double.IsNaN(fontSize) || double.IsInfinity(fontSize) || fontSize <= 0)
                        {
                            //Set a safe font size
                            Console.WriteLine($"Fix FontSize from {fontSize} to {SafeFontSize}");
                            inline.FontSize = SafeFontSize;
                        }

                    }
                }
            }
        }
        private void Save_Executed_old(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            // 確保檔案的擴展名
            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.Filter = "Memo Files (*.memo)|*.memo|All Files (*.*)|*.*";

            if (saveFileDialog.ShowDialog() == true)
            {
                // 確認使用者選擇的檔案路徑
                FileStream fileStream = new FileStream(saveFileDialog.FileName, FileMode.Create);
                var documentRange = new TextRange(richTextBoxEditor.Document.ContentStart, richTextBoxEditor.Document.ContentEnd);
                //Debugging: Log runs with potentially invalid FontSize or LineHeight
                foreach (Block block in richTextBoxEditor.Document.Blocks)
                {
                    if (block is Paragraph paragraph)
                    {
                        foreach (Inline inline in paragraph.Inlines)
                        {
                            if (inline.FontSize != double.NaN)
                            {
                                if (!double.TryParse(inline.FontSize.ToString(), out _))
                                {
                                    Console.WriteLine("Invalid FontSize: " + inline.FontSize);
                                }
                            }
                            if (!double.TryParse(paragraph.LineHeight.ToString(), out _))
                            {
                                Console.WriteLine("Invalid LineHeight: " + paragraph.LineHeight);
                            }
                        }
                    }
                }

                // The repair runs right before the RTF save, so the written file carries the
                // substituted size and line height rather than NaN.
                FixDocumentInvalidValues(richTextBoxEditor.Document);
                documentRange.Save(fileStream, DataFormats.Rtf);
            }

        }
        /// <summary>
        /// Saves the whole document as XamlPackage so that embedded images stay with it.
        /// FileMode.Create replaces any existing file before saving starts, and a failure is
        /// reported in a message box.
        /// </summary>
        private void Save_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var sfd = new SaveFileDialog
            {
                Filter = "Memo Files (*.memo)|*.memo|All Files (*.*)|*.*"
            };

            if (sfd.ShowDialog() == true)
            {
                var range = new TextRange(richTextBoxEditor.Document.ContentStart, richTextBoxEditor.Document.ContentEnd);
                using (FileStream fileStream = new FileStream(sfd.FileName, FileMode.Create))
                {
                    try
                    {
                        // 1) 優先：XamlPackage（能保存圖片與資源）
                        range.Save(fileStream, DataFormats.XamlPackage);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(
                            $"儲存 Memo 發生錯誤：\n{ex.Message}",
                            GallaRo.OEMManager.Current.APP_NAME,
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
                    }
                }
            }
        }
        /// <summary>
        /// Loads into a range covering the whole document, so the file replaces the editor's
        /// content. Only XamlPackage and then RTF are tried, after rewinding the stream;
        /// LoadSettings also tries Xaml and plain text. The preview is not refreshed here.
        /// </summary>
        private void Open_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var ofd = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Memo Files (*.memo)|*.memo|All Files (*.*)|*.*"
            };

            if (ofd.ShowDialog() == true)
            {
                var range = new TextRange(richTextBoxEditor.Document.ContentStart, richTextBoxEditor.Document.ContentEnd);
                using (FileStream fileStream = new FileStream(ofd.FileName, FileMode.Open, FileAccess.Read))
                {
                    try
                    {
                        // 先嘗試 XamlPackage（新格式）
                        range.Load(fileStream, DataFormats.XamlPackage);
                    }
                    catch
                    {
                        // 失敗則回退到舊格式 RTF
                        try
                        {
                            fileStream.Position = 0;
                            range.Load(fileStream, DataFormats.Rtf);
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show($"{GallaRo.OEMManager.Current.APP_NAME}: Error loading memo: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Apply path: the editor is written to pid_Memo.memo as XamlPackage, the file LoadSettings
        /// reads at start. FileShare.None keeps other readers out while it is written. Any failure
        /// shows a message and returns before anything is sent, so the LCD and the tiles only
        /// change after a successful save.
        /// </summary>
        private void SaveToBUffer_Click(object sender, RoutedEventArgs e)
        {
            // 產生完整資料夾路徑與檔名
            try
            {
                string filename = Path.Combine(GallaRo.AppLocalPaths.ConfigFolder, strUSB_pid + "_Memo.memo");
                var range = new TextRange(richTextBoxEditor.Document.ContentStart, richTextBoxEditor.Document.ContentEnd);

                using (FileStream fileStream = new FileStream(filename, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
                {
                    try
                    {
                        // 1) 優先：XamlPackage（能完整保存圖片、資源等）
                        range.Save(fileStream, DataFormats.XamlPackage);
                    }
                    catch (Exception ex) // 明確失敗後不要再偷偷降級
                    {
                        MessageBox.Show(
                            $"{GallaRo.OEMManager.Current.APP_NAME}: 無法儲存備忘錄（含圖片）。{Environment.NewLine}" +
                            $"請將畫面截圖給工程師協助分析。{Environment.NewLine}{Environment.NewLine}{ex.Message}",
                            GallaRo.OEMManager.Current.APP_WINDOWSNAME,
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);

                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"{GallaRo.OEMManager.Current.APP_NAME}: Error saving memo:{Environment.NewLine}{ex.Message}",
                    GallaRo.OEMManager.Current.APP_WINDOWSNAME,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                return;
            }

            SaveAndSendMemoImage();
        }
        /// <summary>
        /// The tile that currently shows the lock badge. AddBackgroundTile sets it for the tile
        /// matching the saved background, and SaveAndSendMemoImage sets it after each Apply.
        /// </summary>
        private RadioButton radioButtonOd;
        private RadioButton radioButtonNw = null;
        /// <summary>
        /// Moves the lock from the previous tile to the pending one, then previews and sends the
        /// memo. RichTextBoxReview is async void, so this catch only sees exceptions thrown before
        /// its first await.
        /// </summary>
        private void SaveAndSendMemoImage()
        {
            try
            {
                // radioButtonNw stays null until a library click, so Apply before it leaves the
                // lock alone and still sends the memo.
                if (radioButtonNw != null)
                {
                    if (radioButtonOd != null)
                        SetTileLockState(radioButtonOd, 1);

                    SetTileLockState(radioButtonNw, 2);

                    // 記錄這一次的 radio 當「上一個」
                    radioButtonOd = radioButtonNw;
                }
                RichTextBoxReview();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: Error saving and sending image ", ex.Message);
            }
        }
        /// <summary>
        /// Renders a grid to PNG at 96 DPI, using its actual size truncated to whole pixels. The
        /// grid must already be laid out with a non-zero size, because RenderTargetBitmap rejects a
        /// zero width or height.
        /// </summary>
        private byte[] ConvertGridToImageByteArray(Grid grid)
        {
            var bitmap = new RenderTargetBitmap((int)grid.ActualWidth, (int)grid.ActualHeight, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(grid);

            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));

            using (var stream = new MemoryStream())
            {
                encoder.Save(stream);
                return stream.ToArray();
            }
        }
        /// <summary>
        /// Encodes a single frame as PNG, which is lossless and keeps the alpha channel.
        /// </summary>
        private byte[] SaveRenderTargetBitmapAsPng(RenderTargetBitmap renderBitmap)
        {
            PngBitmapEncoder pngEncoder = new PngBitmapEncoder();
            pngEncoder.Frames.Add(BitmapFrame.Create(renderBitmap));

            using (var stream = new MemoryStream())
            {
                pngEncoder.Save(stream);
                return stream.ToArray();
            }
        }
        /// <summary>
        /// True unless the image is exactly 1480x720. For example, a 480x234 preview returns true.
        /// </summary>
        private bool ShouldResizeToTargetSize(byte[] imageBytes)
        {
            using (var ms = new MemoryStream(imageBytes))
            using (var image = System.Drawing.Image.FromStream(ms))
            {
                return image.Width != 1480 || image.Height != 720;
            }
        }
        /// <summary>
        /// Sends the memo image as OSD data. For a 1480-wide panel it is first resized to 1480x720.
        /// With needUpdate, the bytes are also saved as pid_MemoTemp.png and stored in the registry
        /// value MemoOSDImageBuffer.
        /// </summary>
        private void SendImageToLCD(byte[] imageBytes, bool needUpdate = false)
        {
            if (imageBytes == null) return;
            if (nLCDDisplayWidth == 1480)
            {
                imageBytes = GarraDor.GACommonMedia.ResizeImageToBuffer(imageBytes, 1480, 720);
            }
            lCurrentQueueSN = _messenger.SendOSDDataBuf(imageBytes);
            if (needUpdate)
            {
                string filename = $"{strUSB_pid}_MemoTemp.png";
                string fileExtension = "png";
                // 產生完整資料夾路徑與檔名
                string path = Path.Combine(GallaRo.AppLocalPaths.ConfigFolder, filename);
                GarraDor.GACommonMedia.SaveBufferAsImage(imageBytes, path, fileExtension);

                if (settingsManager != null)
                {
                    settingsManager.SetBinaryValue("MemoOSDImageBuffer", imageBytes);
                }
            }
        }
        /// <summary>
        /// Same resize and persistence as SendImageToLCD but without a device send: it writes
        /// pid_MemoTemp.jpg and the registry buffer. That .jpg is what
        /// UpdateMemo_And_Background_AndToLCD falls back to when the preview is hidden. Without
        /// needUpdate it stores nothing.
        /// </summary>
        private void SendImageToSettings(byte[] imageBytes, bool needUpdate = false)
        {
            if (imageBytes == null) return;
            if (nLCDDisplayWidth == 1480)
            {
                imageBytes = GarraDor.GACommonMedia.ResizeImageToBuffer(imageBytes, 1480, 720);
            }
            if (needUpdate)
            {
                string filename = strUSB_pid + "_MemoTemp.jpg";
                string fileExtension = "jpg";
                // 產生完整資料夾路徑與檔名
                string path = Path.Combine(GallaRo.AppLocalPaths.ConfigFolder, filename);
                GarraDor.GACommonMedia.SaveBufferAsImage(imageBytes, path, fileExtension);

                if (settingsManager != null)
                {
                    settingsManager.SetBinaryValue("MemoOSDImageBuffer", imageBytes);
                }
            }
        }

        private void ToggleStrikethrough_Executed(object sender, ExecutedRoutedEventArgs e)
        {
        }

        /// <summary>
        /// Applies a stored colour string to both borders and makes the text boxes transparent. It
        /// returns true only when a colour was applied, and false when the accessor is null or the
        /// value is empty.
        /// </summary>
        private bool ReadRegistryMemoBackgroundColor()
        {
            if (settingsManager != null)
            {
                string tempMemoBackGroundColor = settingsManager.GetStringValue("MemoBackGroundColor");
                if (!string.IsNullOrEmpty(tempMemoBackGroundColor))
                {
                    SolidColorBrush brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(tempMemoBackGroundColor));
                    richTextBoxEditor.Background = Brushes.Transparent;
                    richTextBoxEditorPreview.Background = Brushes.Transparent;
                    richTextBoxEditorBorder.Background = brush;
                    richTextBoxBorderPreview.Background = brush;
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// A tile's content is a Grid with the thumbnail at index 0 and the badge button at index
        /// 1, the order AddBackgroundTile uses. State 1 unchecks the tile and restores the delete
        /// style, or the inert style for Default_ files, and attaches the delete handler exactly
        /// once by removing it first. State 2 shows the lock. Any other state is ignored.
        /// </summary>
        private void SetTileLockState(RadioButton R, int i)
        {
            if (R.Content is Grid grid && grid.Children.Count > 1)
                if (grid.Children[1] is RadioButton rbtn)
                {
                    if (i == 1)
                    {
                        R.IsChecked = false;
                        rbtn.Style = (Style)FindResource(rbtn.Tag.ToString().IndexOf("Default_") != -1 ? "RadioButton-LCD-LISTImageDeleteNull" : "RadioButton-LCD-LISTImageDelete");
                        rbtn.Click -= RadioButton_Click_DeleteImg;
                        rbtn.Click += RadioButton_Click_DeleteImg;
                    }
                    else if (i == 2)
                    {
                        rbtn.Style = (Style)FindResource("RadioButton-LCD-LISTImageLock");
                        // A locked image tile loses its delete handler, so the background
                        // currently shown on the panel cannot be deleted from its own badge.
                        if (BkInt == 1)
                            rbtn.Click -= RadioButton_Click_DeleteImg;
                    }
                }
        }
        /// <summary>
        /// Limits a value to the range min..max inclusive. For example, Clamp(300, 0, 255) returns
        /// 255.
        /// </summary>
        static int Clamp(int value, int min, int max)
        {
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }

        /// <summary>
        /// Formats the components as an #RRGGBB hex string after clamping. For example, (300, −5,
        /// 16) gives #FF0010.
        /// </summary>
        static string CalendarColorFormat(int R, int G, int B)
        {
            R = Clamp(R, 0, 255);
            G = Clamp(G, 0, 255);
            B = Clamp(B, 0, 255);

            return $"#{R:X2}{G:X2}{B:X2}";
        }
        /// <summary>
        /// Chooses a preset colour from the button's Tag; values outside 1 to 8 keep the all-0xFF
        /// default. The colour is painted on both borders, stored in the registry as hex, and the
        /// image path is cleared in memory and in the registry. Nothing is sent here; the next
        /// Apply or timer tick renders the coloured preview and sends it.
        /// </summary>
        private void SetBaseBGColor(object sender, RoutedEventArgs e)
        {
            int option = Convert.ToInt32((sender as Button).Tag);
            Color color = Color.FromArgb(0XFF, 0XFF, 0XFF, 0XFF);
            switch (option)
            {
                case 1:
                    color = Color.FromArgb(0XFF, 0XFF, 0XE6, 0X6E);
                    break;
                case 2:
                    color = Color.FromArgb(0XFF, 0XA1, 0XEF, 0X9B);
                    break;
                case 3:
                    color = Color.FromArgb(0XFF, 0XFF, 0XAF, 0XDF);
                    break;
                case 4:
                    color = Color.FromArgb(0XFF, 0XD7, 0XAF, 0XFF);
                    break;
                case 5:
                    color = Color.FromArgb(0XFF, 0X9E, 0XDF, 0XFF);
                    break;
                case 6:
                    color = Color.FromArgb(0XFF, 0XE0, 0XE0, 0XE0);
                    break;
                case 7:
                    color = Color.FromArgb(0XFF, 0X76, 0X76, 0X76);
                    break;
                case 8:
                    color = Color.FromArgb(0XFF, 0X00, 0X00, 0X00);
                    break;
            }
            byte R = color.R;
            byte G = color.G;
            byte B = color.B;

            string selectedColor = "#FFFFFF"; // Default value

            selectedColor = CalendarColorFormat(R, G, B);

            richTextBoxEditor.Background = Brushes.Transparent;
            richTextBoxEditorBorder.Background = new SolidColorBrush(color);
            richTextBoxEditorPreview.Background = Brushes.Transparent;
            richTextBoxBorderPreview.Background = new SolidColorBrush(color);

            strMemoBGImageFile = "";
            if (settingsManager != null)
            {
                settingsManager.SetStringValue("MemoBackGroundColor", selectedColor);
                settingsManager.SetStringValue("MemoBGImageFile", "");
            }
            // The previously locked tile is unlocked because the background is no longer an image.
            if (radioButtonOd != null) SetTileLockState(radioButtonOd, 1);
        }
        /// <summary>
        /// Copies the source into the target by serialising it to memory and loading it back.
        /// Formats are tried in the order XamlPackage, Xaml, plain text. With plain text only the
        /// characters survive, without formatting or images. The target is cleared first, so a
        /// total failure leaves it empty.
        /// </summary>
        private void CopyRichTextBoxContent(RichTextBox source, RichTextBox target)
        {
            if (source == null || target == null)
                return;

            var sourceRange = new TextRange(source.Document.ContentStart, source.Document.ContentEnd);
            var targetRange = new TextRange(target.Document.ContentStart, target.Document.ContentEnd);
            targetRange.Text = string.Empty;

            try
            {
                // 1) Primary: XamlPackage (supports embedded resources such as images)
                using (var ms = new MemoryStream())
                {
                    sourceRange.Save(ms, DataFormats.XamlPackage);
                    ms.Position = 0;
                    targetRange.Load(ms, DataFormats.XamlPackage);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: CopyRichTextBoxContent failed (XamlPackage). Fallback to Xaml/Text. " + ex.Message);

                // 2) Fallback: Xaml (pure XAML without package parts)
                try
                {
                    using (var ms = new MemoryStream())
                    {
                        sourceRange.Save(ms, DataFormats.Xaml);
                        ms.Position = 0;
                        targetRange.Load(ms, DataFormats.Xaml);
                    }
                }
                catch (Exception ex2)
                {
                    Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: CopyRichTextBoxContent failed (Xaml). Fallback to Text. " + ex2.Message);

                    // 3) Last resort: Plain text
                    try
                    {
                        using (var ms = new MemoryStream())
                        {
                            sourceRange.Save(ms, DataFormats.Text);
                            ms.Position = 0;
                            targetRange.Load(ms, DataFormats.Text);
                        }
                    }
                    catch (Exception ex3)
                    {
                        // No further fallback; log it.
                        Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: CopyRichTextBoxContent TOTAL FAIL: " + ex3.Message);
                    }
                }
            }
        }
        /// <summary>
        /// Applies the memo. If a tile is checked, its Tag path becomes the background, is stored
        /// in the registry and clears the colour. The editor is then copied into the preview, the
        /// preview is rendered and saved, and the frame is sent. The copy must happen before
        /// rendering, or the image would show the previous text.
        /// </summary>
        private async void RichTextBoxReview()
        {
            RadioButton selectitem = UniformGrid_Img.Children
            .OfType<RadioButton>()
            .FirstOrDefault(rb => rb.IsChecked == true);
            if (selectitem != null)
            {
                Console.WriteLine("@@@ select image :" + selectitem);

                string imageFileName = selectitem.Tag?.ToString();
                SetBackgroundImage(imageFileName);
                richTextBoxEditorPreview.Document.Blocks.Clear();
                CopyRichTextBoxContent(richTextBoxEditor, richTextBoxEditorPreview);
                if (!string.IsNullOrEmpty(imageFileName))
                {
                    strMemoBGImageFile = imageFileName;
                    settingsManager.SetStringValue("MemoBGImageFile", strMemoBGImageFile);
                    settingsManager.SetStringValue("MemoBackGroundColor", "");
                }
                byte[] MemoOSDimageBuffer = await GetMemoPreviewToImageBytesAsync();
                if (MemoOSDimageBuffer != null)
                {
                    SendImageToSettings(MemoOSDimageBuffer, true);
                }
                await UpdateMemo_And_Background_AndToLCD(strMemoBGImageFile, nLCDDisplayWidth, nLCDDisplayHeight);
            }
            else
            {
                // 無選取項目時的處理
                Console.WriteLine("Please select an image.");
                richTextBoxEditorPreview.Document.Blocks.Clear();
                CopyRichTextBoxContent(richTextBoxEditor, richTextBoxEditorPreview);
                byte[] MemoOSDimageBuffer = await GetMemoPreviewToImageBytesAsync();
                if (MemoOSDimageBuffer != null)
                {
                    SendImageToSettings(MemoOSDimageBuffer, true);
                }
                await UpdateMemo_And_Background_AndToLCD(strMemoBGImageFile, nLCDDisplayWidth, nLCDDisplayHeight);
            }
        }
        /// <summary>
        /// The clicked border's Tag, read as an integer, is the code passed to the
        /// brightness/rotation panel.
        /// </summary>
        private void Border_MouseDownBrightness_Rotation(object sender, MouseButtonEventArgs e)
        {
            int int_tag = Convert.ToInt32(((System.Windows.Controls.Border)sender).Tag);
            SetOpen_Brightness_Rotation(int_tag);
        }
        /// <summary>
        /// Forwards the code to the AuraKK object in mode 2 or to the AuraLite2 object in mode 1,
        /// fetching the handle on first use. In other modes it does nothing.
        /// </summary>
        private void SetOpen_Brightness_Rotation(int i)
        {
            if (_Mode == 2)
            {
                if (auraKKLCDMain == null) auraKKLCDMain = (AuraKKLCDMain)Application.Current.Properties["AuraKKLCDMain"];
                if (auraKKLCDMain != null) auraKKLCDMain.Open_Brightness_Rotation_Waiting(i);
            }
            else if (_Mode == 1)
            {
                if (auraLite2LCDMain == null) auraLite2LCDMain = (AuraLite2LCDMain)Application.Current.Properties["AuraLite2LCDMain"];
                if (auraLite2LCDMain != null) auraLite2LCDMain.Open_Brightness_Rotation_Waiting(i);
            }
        }
        /// <summary>
        /// Keeps the font combos in step with the selection, then fits every embedded image into a
        /// 240x240 box while keeping its aspect ratio. For example, 800x400 gives ratios 0.3 and
        /// 0.6, so it scales by 0.3 to 240x120; a 100x50 image scales by 2.4 and is enlarged to
        /// 240x120. Only direct inlines of top-level paragraphs are checked.
        /// </summary>
        private void richTextBoxEditor_TextChanged(object sender, RoutedEventArgs e)
        {
            var currentWeight = richTextBoxEditor.Selection.GetPropertyValue(TextElement.FontWeightProperty);
            var currentStyle = richTextBoxEditor.Selection.GetPropertyValue(TextElement.FontStyleProperty);
            var currentDecoration = richTextBoxEditor.Selection.GetPropertyValue(Inline.TextDecorationsProperty);
            var currentFontFamily = richTextBoxEditor.Selection.GetPropertyValue(TextElement.FontFamilyProperty);
            // Writing the combo selection and text below also fires their change handlers, which
            // apply the same value back to the selection.
            cmbFontFamily.SelectedItem = currentFontFamily;

            var currentFontSize = richTextBoxEditor.Selection.GetPropertyValue(TextElement.FontSizeProperty);
            cmbFontSize.Text = currentFontSize.ToString();

            if (sender is RichTextBox richTextBox)
            {
                foreach (Block block in richTextBox.Document.Blocks)
                {
                    if (block is Paragraph paragraphx)
                    {
                        foreach (Inline inlinex in paragraphx.Inlines)
                        {
                            if (inlinex is InlineUIContainer uiContainer && uiContainer.Child is Image image)
                            {
                                if (image.Source is BitmapImage bitmapImage)
                                {
                                    // 計算圖片的縮放比例
                                    var originalWidth = bitmapImage.PixelWidth;
                                    var originalHeight = bitmapImage.PixelHeight;
                                    double targetWidth = 240;
                                    double targetHeight = 240;
                                    var widthRatio = targetWidth / originalWidth;
                                    var heightRatio = targetHeight / originalHeight;
                                    var scaleRatio = Math.Min(widthRatio, heightRatio);
                                    var newWidth = originalWidth * scaleRatio;
                                    var newHeight = originalHeight * scaleRatio;

                                    image.Width = newWidth;
                                    image.Height = newHeight;
                                }
                            }
                        }
                    }
                }


            }
        }

        /// <summary>
        /// A paste is cancelled whenever the data includes a bitmap, even if it also has text, and
        /// whenever there is no plain-text form. Rich text that also offers plain text is still
        /// pasted.
        /// </summary>
        private void richTextBoxEditor_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            if (e.DataObject.GetDataPresent(DataFormats.Bitmap))
            {
                e.CancelCommand();
                return;
            }

            // 検查剪貼簿內容是否為純文本，如果不是，禁止貼上
            if (!e.DataObject.GetDataPresent(DataFormats.Text))
            {
                e.CancelCommand();
                return;
            }
        }

        /// <summary>
        /// A single click only marks the tile as pending; it becomes the background at the next
        /// Apply.
        /// </summary>
        private void RadioButton_Click_BkImg(object sender, System.Windows.RoutedEventArgs e)
        {
            BkInt = 1;
            radioButtonNw = (RadioButton)sender;
        }
        /// <summary>
        /// A double click marks the tile and applies straight away, going through the same
        /// save-and-send path as Apply.
        /// </summary>
        private void RadioButton_DoubleClick_BkImg(object sender, System.Windows.RoutedEventArgs e)
        {
            BkInt = 1;
            radioButtonNw = (RadioButton)sender;
            SaveToBUffer_Click(null, null);
        }
        /// <summary>
        /// An mp4 tile sets BkInt to 2, so applying it does not detach the delete handler from the
        /// locked tile.
        /// </summary>
        private void RadioButton_DoubleClick_BkMp4(object sender, System.Windows.RoutedEventArgs e)
        {
            BkInt = 2;
            radioButtonNw = (RadioButton)sender;
        }

        /// <summary>
        /// Copies imagePath into the image folder, overwriting a file with the same name, and adds
        /// a tile for the copy. The thumbnail is built only when i is 1.
        /// </summary>
        private void Add_Mp4Img(int i)
        {
            string filePath = imagePath;
            string destinationPath = imagePath;
            string destinationFolder = _ImagePath_now;
            GarraDor.GACommonMedia.EnsureDirectoryExists(destinationFolder);
            try
            {
                // 確保目標資料夾存在
                if (!System.IO.Directory.Exists(destinationFolder))
                {
                    System.IO.Directory.CreateDirectory(destinationFolder);
                }
                // 獲取檔案的檔名
                string fileName = System.IO.Path.GetFileName(filePath);

                // 設定目標檔案路徑
                destinationPath = System.IO.Path.Combine(destinationFolder, fileName);

                // 拷貝檔案到目標資料夾（若目標已存在則OverWrite）
                System.IO.File.Copy(filePath, destinationPath, true); // 第三個參數 true 表示如果目標存在則覆蓋
                System.Console.WriteLine("Image copied successfully.");
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("Error: " + ex.Message);
            }

            Image image = new Image();
            if (i == 1)
            {
                BitmapImage bmp = new BitmapImage();
                bmp.BeginInit();
                // OnLoad reads the whole file during EndInit, so the copied file is not left
                // locked by the thumbnail.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.UriSource = new Uri(destinationPath);
                bmp.EndInit();
                image.Source = bmp;
            }

            AddBackgroundTile(UniformGrid_Img, image, 1, destinationPath);
        }

        /// <summary>
        /// Builds one tile: a RadioButton holding an 88x88 grid with the thumbnail (at most 80 px
        /// per side) and a badge button, both tagged with the file path. Files whose path contains
        /// Default_ get the inert badge. Handlers are attached only when i is 1. The tile matching
        /// strMemoBGImageFile shows the lock and is remembered as radioButtonOd.
        /// </summary>
        private void AddBackgroundTile(UniformGrid u, Image image, int i, string Pn, bool b = false)
        {
            RadioButton tp = new RadioButton();
            tp.Style = (Style)FindResource("RadioButton-LCD-LISTImage");
            tp.Tag = Pn;
            bool ss = Pn.IndexOf("Default_") != -1;
            if (i == 1)
            {
                tp.Click += RadioButton_Click_BkImg;
                tp.MouseDoubleClick += RadioButton_DoubleClick_BkImg;
            }
            // 创建带圆角按钮
            RadioButton button = new RadioButton();
            button.Style = (Style)FindResource("RadioButton-LCD-LISTImageDelete");
            button.Tag = Pn;
            if (ss)
                button.Style = (Style)FindResource("RadioButton-LCD-LISTImageDeleteNull");

            if (i == 1)
                button.Click += RadioButton_Click_DeleteImg;

            // The comparison ignores case and surrounding spaces, so a path stored in the registry
            // with different letter case still locks its tile.
            if (button.Tag.ToString().Trim().Equals(strMemoBGImageFile.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                button.Style = (Style)FindResource("RadioButton-LCD-LISTImageLock");
                button.Click -= RadioButton_Click_DeleteImg;
                radioButtonOd = tp; // 记住当前选择
            }
            image.HorizontalAlignment = HorizontalAlignment.Center;
            image.VerticalAlignment = VerticalAlignment.Center;
            image.Stretch = Stretch.Uniform; // 如果需要保持纵横比
            image.MaxWidth = 80;
            image.MaxHeight = 80;
            Grid temp = new Grid();
            temp.Width = 88;
            temp.Height = 88;
            temp.Children.Add(image);
            temp.Children.Add(button);
            tp.Content = temp;
            u.Children.Add(tp);
        }
        /// <summary>
        /// Deletes the tile's file and rebuilds the list from disk. Files whose name starts with
        /// Default_ are never deleted, even though state-1 tiles still carry this handler. The grid
        /// is cleared before FindPage_Img fills it again.
        /// </summary>
        public void RadioButton_Click_DeleteImg(object sender, System.Windows.RoutedEventArgs e)
        {
            string fulldir = ((RadioButton)sender).Tag.ToString();
            string fullFileName = System.IO.Path.GetFileName((string)fulldir);
            if (!fullFileName.StartsWith("Default_"))
            {
                imageFiles = new string[0];     //強制要求讀最新檔name
                UniformGrid_Img.Children.Clear();
                System.IO.File.Delete((string)fulldir);
                FindPage_Img();
            }
        }
        /// <summary>
        /// While this array holds entries, FindPage_Img skips its rebuild. The delete handler
        /// resets it to empty so the next call lists the folder again.
        /// </summary>
        private string[] imageFiles = new string[0];
        /// <summary>
        /// Lists the thumbnails for modes 1 and 2 from the image folder, using the main object's
        /// collection and cache; other modes do nothing. StartCreateImageThumbnailList is async
        /// void and returns at its first await, so the time logged covers only the synchronous
        /// start.
        /// </summary>
        public void FindPage_Img()
        {
            if (imageFiles.Length > 0) return;

            Stopwatch stopwatch = Stopwatch.StartNew();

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
            }
            stopwatch.Stop();
            Console.WriteLine($"Memo:FindPage_Img() Execution time: {stopwatch.ElapsedMilliseconds} Milliseconds");


        }

        private void ToggleColorPicker(object sender, RoutedEventArgs e)
        {
            // Shows the colour picker when it is collapsed and collapses it otherwise.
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
        /// 顏色選擇方塊的滑鼠事件
        /// </summary>
        private void ColorBlock_MouseDown(object sender, RoutedEventArgs e)
        {
            // Applies the clicked block's colour to the selected text and moves the sliders to it.
            // The Tags are set before the Values, so that when each slider's ValueChanged fires,
            // the other two Tags already hold the new colour and the swatch shows the final
            // colour.
            if (sender is RadioButtonColorBlock colorBlock)
            {
                if (colorBlock.Background is SolidColorBrush selectedBrush)
                {
                    Color selectedColor = selectedBrush.Color;

                    TextRange textRange = new TextRange(richTextBoxEditor.Selection.Start, richTextBoxEditor.Selection.End);
                    textRange.ApplyPropertyValue(TextElement.ForegroundProperty, new SolidColorBrush(selectedColor));
                    ColorPickerShow.Background = new SolidColorBrush(selectedColor);
                    ColorPickerShow_Text.Background = new SolidColorBrush(selectedColor);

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
        /// 滑動桿值改變
        /// </summary>
        private void Note_Slider_Color3_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Stores the moved slider's value as a byte in its Tag and rebuilds the swatch from
            // all three Tags. The handler has no effect until all three sliders exist. The text
            // fields named _H_, _S_ and _V_ receive the R, G and B values. Only the swatch
            // changes; the text colour is set by ColorBlock_MouseDown.
            if (sender is Slider slider)
            {
                if (slider != null && Note_Slider_Color3_R != null && Note_Slider_Color3_G != null && Note_Slider_Color3_B != null)
                {
                    if (slider == Note_Slider_Color3_R)
                    {
                        // Convert.ToByte rounds to the nearest integer and sends halves to the
                        // even number. For example, 127.5 becomes 128 and 128.5 also becomes 128.
                        double R = Convert.ToByte(slider.Value);
                        slider.Tag = (byte)R;
                    }
                    else if (slider == Note_Slider_Color3_G)
                    {
                        double G = Convert.ToByte(slider.Value);
                        slider.Tag = (byte)G;
                    }
                    else if (slider == Note_Slider_Color3_B)
                    {
                        double B = Convert.ToByte(slider.Value);
                        slider.Tag = (byte)B;
                    }

                    {
                        byte R = Convert.ToByte(Note_Slider_Color3_R.Tag);
                        byte G = Convert.ToByte(Note_Slider_Color3_G.Tag);
                        byte B = Convert.ToByte(Note_Slider_Color3_B.Tag);

                        SolidColorBrush brush = new SolidColorBrush(Color.FromRgb(R, G, B));
                        ColorPickerShow.Background = brush;
                        ColorPickerShow_Text.Background = brush;

                        Note_Color3_H_ValueChanged.Text = ((int)Note_Slider_Color3_R.Value).ToString();
                        Note_Color3_S_ValueChanged.Text = ((int)Note_Slider_Color3_G.Value).ToString();
                        Note_Color3_V_ValueChanged.Text = ((int)Note_Slider_Color3_B.Value).ToString();
                    }
                }
            }
        }

        /// <summary>
        /// Starts as a new TabItem that is never in the tab strip, so the first real click never
        /// matches it and always runs.
        /// </summary>
        private TabItem tabItem = new TabItem();
        /// <summary>
        /// A repeated click on the current tab is ignored. Switching to the tab whose Tag is 0
        /// triggers the thumbnail listing.
        /// </summary>
        private void TabItem_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (tabItem == (TabItem)sender)
            {
                return;
            }
            tabItem = (TabItem)sender;

            if (Convert.ToInt32(((System.Windows.Controls.TabItem)sender).Tag) == 0)
            {
                FindPage_Img();
            }

        }

        /// <summary>
        /// Right-clicking the editor area offers saving the preview as a PNG file and sending the
        /// memo to the panel.
        /// </summary>
        private void SetupContextMenu()
        {
            // 创建ContextMenu
            ContextMenu contextMenu = new ContextMenu();

            // 添加 Save to Image 选项
            MenuItem saveItem = new MenuItem
            {
                Header = "Save to Image"
            };
            saveItem.Click += SaveImage_Click;
            contextMenu.Items.Add(saveItem);

            // 添加Show to Screen选项
            MenuItem showItem = new MenuItem
            {
                Header = "Show to Screen"
            };
            showItem.Click += ShowImage_Click;
            contextMenu.Items.Add(showItem);

            // 将ContextMenu赋给resizableGrid
            resizableGrid.ContextMenu = contextMenu;
        }

        /// <summary>
        /// Same as the second half of Apply: the preview is rendered, saved as the temp image and
        /// the registry buffer, and the frame is sent. The memo file and the tile locks are not
        /// touched.
        /// </summary>
        private async void ShowImage_Click(object sender, RoutedEventArgs e)
        {
            byte[] MemoOSDimageBuffer = await GetMemoPreviewToImageBytesAsync();
            if (MemoOSDimageBuffer != null)
            {
                SendImageToSettings(MemoOSDimageBuffer, true);
            }
            await UpdateMemo_And_Background_AndToLCD(strMemoBGImageFile, nLCDDisplayWidth, nLCDDisplayHeight);
        }

        /// <summary>
        /// Rebuilds the tiles in two passes. First, on the UI thread, it adds one tile per file
        /// using the cached thumbnail or a placeholder, and adds the cache entry to the collection.
        /// Then it decodes the thumbnails that are still missing, at most five at once, and swaps
        /// them into the tiles. Entries already decoded are not decoded again.
        /// </summary>
        private async void StartCreateImageThumbnailList(string folderPath, ObservableCollection<ImageData> imageCollection, Dictionary<string, ImageData> imageCache)
        {
            var supportedExtensions = new[] { "*.png", "*.jpg", "*.jpeg", "*.bmp" };
            // 非同步獲取檔案列表並去重
            var files = await Task.Run(() => supportedExtensions
                .SelectMany(ext => Directory.EnumerateFiles(folderPath, ext, SearchOption.TopDirectoryOnly))
                .Distinct().ToList()); // 去重：確保路徑唯一
            await Dispatcher.InvokeAsync(() =>
            {
                imageCollection.Clear();
                UniformGrid_Img.Children.Clear();

            });
            Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: Memo: StartCreateImageThumbnailList: Found {files.Count} files in {folderPath}");

            // 預先創建佔位符圖片（只創建一次，避免重複 I/O）
            var placeholderImageSource = new BitmapImage(new Uri("pack://application:,,,/Img/Common/IMG_placeholder.png"));
            var processedFiles = new HashSet<string>(); // 跟蹤已處理的檔案以避免重複
            foreach (var file in files)
            {
                // processedFiles stops a path from being handled twice within this pass, even if
                // it appeared twice in the list.
                if (processedFiles.Add(file)) // 確保每個檔案只處理一次
                {
                    // 從快取中取得或新增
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

                    // 在UI執行緒將APP加入UI元素與佔位圖（一次只做一次）
                    await Dispatcher.InvokeAsync(() =>
                    {
                        // Tiles are matched by an exact, case-sensitive comparison of the Tag
                        // string with the file path.
                        var existingRadioButton = UniformGrid_Img.Children
                            .OfType<RadioButton>()
                            .FirstOrDefault(rb => rb.Tag as string == file);

                        if (existingRadioButton == null)
                        {
                            var image = new Image
                            {
                                Source = imageData.IsDataLoaded ? imageData.Thumbnail : placeholderImageSource,
                                Stretch = System.Windows.Media.Stretch.Uniform,
                            };
                            AddBackgroundTile(UniformGrid_Img, image, 1, file); // 放入UI
                        }
                        else
                        {
                            // 已存在：若已經載入，更新為真實圖示
                            if (imageData.IsDataLoaded)
                            {
                                var grid = existingRadioButton.Content as Grid;
                                if (grid != null && grid.Children.Count > 0)
                                {
                                    var image = grid.Children.OfType<Image>().FirstOrDefault();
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

            // 檢查並阻止重複加入同一路徑：（以路徑做 key 就天然去重）
            // 若要與 LCD 播放一致，持保留附檔名大小寫，如需完全不分大小寫，可用 file.ToLowerInvariant() 做 key。

            // 背景逐張解碼：限制併發，避免同時開太多檔案/Decoder
            var semaphore = new SemaphoreSlim(5); // 限制為5個並發，根據需求調整

            // WaitAsync lets five decodes run at once. Release sits in finally, so a failure
            // cannot keep a slot taken and stall the other files.
            await Task.WhenAll(files.Select(async file =>
            {
                await semaphore.WaitAsync();
                try
                {
                    // 如果圖片已快取解碼，不需再次 UI 更新
                    if (imageCache.TryGetValue(file, out var imageData) && !imageData.IsDataLoaded)
                    {
                        await Task.Run(() => LoadImageFile(file, imageData, 80));
                        await Dispatcher.InvokeAsync(() =>
                        {
                            var existingRadioButton = UniformGrid_Img.Children
                                .OfType<RadioButton>()
                                .FirstOrDefault(rb => rb.Tag as string == file);
                            if (existingRadioButton != null)
                            {
                                var grid = existingRadioButton.Content as Grid;
                                if (grid != null && grid.Children.Count > 0)
                                {
                                    var actualImage = grid.Children.OfType<Image>().FirstOrDefault();
                                    if (actualImage != null)
                                    {
                                        actualImage.Source = imageData.Thumbnail;
                                    }
                                }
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
            Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: Memo: StartCreateImageThumbnailList: All files processed.");
        }

        /// <summary>
        /// Makes a frozen thumbnail whose longest side is maxDimension. For example, 1920x1080
        /// gives a ratio of min(80/1920, 80/1080) = 0.0417, so it becomes 80x45; a 40x20 image gets
        /// a ratio of 2 and is enlarged to 80x40. Freezing lets the UI thread use a bitmap created
        /// on a pool thread. On failure the entry gets the failure placeholder and stays marked as
        /// not loaded.
        /// </summary>
        private void LoadImageFile(string filePath, ImageData imageCacheItem, int maxDimension = 80)
        {
            try
            {
                // 获取图像原始尺寸
                int originalWidth, originalHeight;
                using (var img = System.Drawing.Image.FromFile(filePath))
                {
                    originalWidth = img.Width;
                    originalHeight = img.Height;
                }

                // 计算缩放比例，确保缩略图的最长边为 maxDimension
                double ratio = Math.Min((double)maxDimension / originalWidth, (double)maxDimension / originalHeight);
                int decodeWidth = (int)(originalWidth * ratio);
                int decodeHeight = (int)(originalHeight * ratio);

                // 解码缩放后的 BitmapImage
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = new Uri(filePath);
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.CreateOptions = BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile;
                // Setting both decode dimensions makes the decoder produce exactly this size,
                // which already matches the source's aspect ratio.
                bitmap.DecodePixelWidth = decodeWidth;
                bitmap.DecodePixelHeight = decodeHeight;
                bitmap.EndInit();
                bitmap.Freeze();

                // 缓存并更新 UI
                imageCacheItem.Thumbnail = bitmap;
                imageCacheItem.Dimensions = (decodeWidth, decodeHeight);
                imageCacheItem.IsDataLoaded = true;
                Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: LoadImageFile({filePath}) : Success to get image data ({decodeWidth}x{decodeHeight})");
                // Update UI on the main thread
                this.Dispatcher.InvokeAsync(() =>
                {
                    var matchedRadioButton = UniformGrid_Img.Children.OfType<RadioButton>()
                        .FirstOrDefault(rb => rb.Tag as string == filePath);

                    if (matchedRadioButton != null)
                    {
                        var grid = matchedRadioButton.Content as Grid;
                        var image = grid?.Children.OfType<Image>().FirstOrDefault();

                        if (image != null)
                        {
                            image.Source = imageCacheItem.Thumbnail;
                            image.Stretch = Stretch.Uniform;
                        }

                        matchedRadioButton.ToolTip = $"Filename: {System.IO.Path.GetFileName(filePath)}\n" +
                                                     $"Dimensions: {imageCacheItem.Dimensions.Width}x{imageCacheItem.Dimensions.Height}";
                    }
                });
            }
            catch (Exception ex)
            {
                Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: LoadImageFile({filePath}) : Failed to load image: " + ex.Message);
                // A blocking Invoke, so the placeholder is set before the pool thread returns and
                // the caller refreshes the tile.
                this.Dispatcher.Invoke(() =>
                {
                    // 加载失败使用占位图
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
        /// 25 × 1024 × 1024 = 26,214,400 bytes for a video sent by PlayBGFile, and 500 × 1024 ×
        /// 1024 = 524,288,000 bytes for a file accepted by Button_Click_Add.
        /// </summary>
        private static readonly long MaxPlayVideoFileSize = 25L * 1024 * 1024;
        private static readonly long MaxConvertFileSize = 500L * 1024 * 1024;

        /// <summary>
        /// The numbering follows the order in which LoadSettings tries the formats: XamlPackage,
        /// Xaml, RTF, plain text.
        /// </summary>
        private enum MemoDataFormat
        {
            XamlPackage = 0,
            Xaml = 1,
            Rtf = 2,
            Text = 3,
        }
    }
}
