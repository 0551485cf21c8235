/*
 * Runs a rich-text memo editor whose rendered preview is sent over a serial messenger to an
 * attached LCD, on top of a background image or a solid colour. The USB PID given at construction
 * sets the resource folders, the device size and which shared LCD main object is taken from
 * Application.Current.Properties. StartTheme reloads the saved memo file and the registry
 * settings, sends the saved background and stored overlay, then renders the preview and sends that
 * as the overlay. Saving writes the memo file, moves the lock mark in the thumbnail library and
 * resends the overlay, plus the background when a library tile is checked.
 */
#pragma warning disable 1591
using GallaRo;
using GarraDor;
using DalsaVio;
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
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
using SELLANOR.Themes;

namespace SELLANOR.Page.MainLCDDisplay
{
    public partial class MemoTheme : UserControl
    {
        /// <summary>
        /// Device pixel size. The 480 defaults hold only until the constructor's SetLCDSize call
        /// replaces them with the size DeviceResolutionMap reports for the PID. The stored width
        /// stays the device's real width even when the on-screen editor is shrunk, so
        /// SendImageToLCD and the device-size renders still key off it.
        /// </summary>
        public int nLCDDisplayWidth = 480;
        public int nLCDDisplayHeight = 480;

        /// <summary>
        /// _Style selects the LCD main object in SetOpen_Brightness_Rotation, and _Mode keeps the
        /// constructor argument. strUSB_pid is part of the memo file name, the last-memo file name
        /// and the registry key, so devices with different PIDs keep separate memos and settings.
        /// </summary>
        private int _Style;
        private int _Mode;
        string strUSB_pid = "";

        /// <summary>
        /// Serial link to the device, which StartTheme may replace. PlayBGFile,
        /// OpenFileButton_Click and PlayEmptyFile send only when it is non-null and Status()
        /// returns true.
        /// </summary>
        private SerialMessenger _messenger;
        /// <summary>
        /// Pending play requests with their send timestamps. AddMyLCDPlayData fills it and
        /// ProcessLCDPlayCallback consumes it.
        /// </summary>
        private List<MyLCDPlayData> MyLCDPlayDataList = new List<MyLCDPlayData>();

        /// <summary>
        /// Resource folders for the device's resolution, set by both GetResourceAndHandle methods.
        /// _ImagePath_now is the folder the thumbnail library reads and the folder Add_Mp4Img
        /// copies new backgrounds into.
        /// </summary>
        private string _VideoPath_now = "";
        private string _ImagePath_now = "";

        /// <summary>
        /// When GetResourceAndHandle_By_PID finds the LCD main object, these two fields are rebound
        /// to that object's own video cache and collection, so changes made through either
        /// reference are seen by both. Otherwise they keep the private empty instances created
        /// here.
        /// </summary>
        public Dictionary<string, VideoData> _LcdUIVideoCache_now = new Dictionary<string, VideoData>();
        public ObservableCollection<VideoData> _LcdUIVideoCollection_now = new ObservableCollection<VideoData>();

        /// <summary>
        /// The image cache and collection are never rebound to a main object.
        /// StartCreateImageThumbnailList reuses cached ImageData by path across runs, so thumbnails
        /// that are already decoded are not loaded again.
        /// </summary>
        public Dictionary<string, ImageData> _LcdUIImageCache_now = new Dictionary<string, ImageData>();
        public ObservableCollection<ImageData> _LcdUIImageCollection_now = new ObservableCollection<ImageData>();

        /// <summary>
        /// Byte limits: 25 × 1024 × 1024 = 26,214,400 for an mp4 that PlayBGFile sends, and 500 ×
        /// 1024 × 1024 = 524,288,000 for a file that Button_Click_Add hands to ConvertDialog.
        /// </summary>
        private static readonly long MaxPlayVideoFileSize = 25L * 1024L * 1024L; // 25MB
        private static readonly long MaxConvertFileSize = 500L * 1024L * 1024L; // 500MB
        /// <summary>
        /// Last file opened through OpenFileButton_Click.
        /// </summary>
        private string videoFilePath;

        /// <summary>
        /// Registry-backed settings for this device. The first LoadSettings call creates it, so it
        /// is null until StartTheme runs, and the handlers that write settings check for that.
        /// </summary>
        GallaRo.GACommonRegSettingsManager settingsManager;

        /// <summary>
        /// StopClock stops this timer and drops it when it is set.
        /// </summary>
        private DispatcherTimer osdTimer;

        private string[] filesOSD;

        /// <summary>
        /// lCurrentQueueSN holds the queue number returned by the last SendBGDataBuf or
        /// SendOSDDataBuf call. lProcessQueueSN holds the number reported by the latest messenger
        /// callback, and ProcessLCDPlayCallback looks entries up by it.
        /// </summary>
        long lCurrentQueueSN;
        long lProcessQueueSN;
        private Color memoTextColor;

        /// <summary>
        /// Per-model LCD main objects. Each is fetched lazily from Application.Current.Properties
        /// under a key equal to its type name and cached here. Once a field is non-null, the ??
        /// lookups keep using the cached object.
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

        /// <summary>
        /// Cleared by the Atlas, ChioneLCD4, ChioneLCD5, ChioneLCD6, AuraLite2 and AuraKK cases of
        /// both GetResourceAndHandle methods. The other cases leave it as it was.
        /// </summary>
        bool bEnableChatGPT;

        /// <summary>
        /// Type-name key of the LCD main object selected last. It matches the
        /// Application.Current.Properties key used to fetch that object.
        /// </summary>
        string strMainName = "";

        /// <summary>
        /// Formats DetectMemoFormat can report, in the order it tests them. LoadSettings tries its
        /// loading fallbacks in the same order.
        /// </summary>
        enum MemoDataFormat
        {
            XamlPackage,
            Xaml,
            Rtf,
            Text
        }

        /// <summary>
        /// Maps the USB PID to resource folders and to one LCD main object. The folders sit under
        /// AppLocalPaths.ResourceFolder in a subfolder named by the resolution string
        /// DeviceResolutionMap returns, for example
        /// &lt;ResourceFolder&gt;/&lt;resolution&gt;/video. Each known PID sets strMainName,
        /// fetches the matching main object if it is not cached yet, and when it is found borrows
        /// its video collection and cache. An unknown PID updates only the folders. A missing
        /// Properties entry gives null and leaves the collections unchanged, while an entry of
        /// another type throws InvalidCastException at the cast.
        /// </summary>
        public void GetResourceAndHandle_By_PID(string pid)
        {
            string resolution = DeviceResolutionMap.GetResolutionByPid(pid);
            _VideoPath_now = Path.Combine(GallaRo.AppLocalPaths.ResourceFolder, resolution, "video");
            _ImagePath_now = Path.Combine(GallaRo.AppLocalPaths.ResourceFolder, resolution, "image");

            switch (pid)
            {
                case "B53D": // ChioneLCD
                    strMainName = "ChioneLCDMain";
                    // ?? keeps an object that is already cached, so the dictionary is read only
                    // while the field is still null. Every case below follows the same pattern.
                    chioneLCDMain = chioneLCDMain ?? (ChioneLCDMain)Application.Current.Properties["ChioneLCDMain"];
                    if (chioneLCDMain != null)
                    {
                        _LcdUIVideoCollection_now = chioneLCDMain._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = chioneLCDMain._LcdUIVideoCache;
                    }
                    break;
                case "B53B": // BoreasLCD
                    strMainName = "BoreasLCDMain";
                    boreasLCDMain = boreasLCDMain ?? (BoreasLCDMain)Application.Current.Properties["BoreasLCDMain"];
                    if (boreasLCDMain != null)
                    {
                        _LcdUIVideoCollection_now = boreasLCDMain._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = boreasLCDMain._LcdUIVideoCache;
                    }
                    break;
                case "B547": // AuraLCD
                    strMainName = "AuraLCDMain";
                    auraLCDMain = auraLCDMain ?? (AuraLCDMain)Application.Current.Properties["AuraLCDMain"];
                    if (auraLCDMain != null)
                    {
                        _LcdUIVideoCollection_now = auraLCDMain._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = auraLCDMain._LcdUIVideoCache;
                    }
                    break;
                case "B548": // AtlasLCD
                    // Atlas and the cases after it clear bEnableChatGPT. ChioneLCD, BoreasLCD,
                    // AuraLCD and AIAura leave it unchanged.
                    bEnableChatGPT = false;
                    strMainName = "AtlasLCDMain";
                    atlasLCDMain = atlasLCDMain ?? (AtlasLCDMain)Application.Current.Properties["AtlasLCDMain"];
                    if (atlasLCDMain != null)
                    {
                        _LcdUIVideoCollection_now = atlasLCDMain._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = atlasLCDMain._LcdUIVideoCache;
                    }
                    break;
                case "B54C": // ChioneLCD5
                    bEnableChatGPT = false;
                    strMainName = "ChioneLCD5Main";
                    chioneLCD5Main = chioneLCD5Main ?? (ChioneLCD5Main)Application.Current.Properties["ChioneLCD5Main"];
                    if (chioneLCD5Main != null)
                    {
                        _LcdUIVideoCollection_now = chioneLCD5Main._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = chioneLCD5Main._LcdUIVideoCache;
                    }
                    break;
                case "B54B": // ChioneLCD6
                    bEnableChatGPT = false;
                    strMainName = "ChioneLCD6Main";
                    chioneLCD6Main = chioneLCD6Main ?? (ChioneLCD6Main)Application.Current.Properties["ChioneLCD6Main"];
                    if (chioneLCD6Main != null)
                    {
                        _LcdUIVideoCollection_now = chioneLCD6Main._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = chioneLCD6Main._LcdUIVideoCache;
                    }
                    break;
                case "B54F": // ChioneLCD4
                    bEnableChatGPT = false;
                    strMainName = "ChioneLCD4Main";
                    chioneLCD4Main = chioneLCD4Main ?? (ChioneLCD4Main)Application.Current.Properties["ChioneLCD4Main"];
                    if (chioneLCD4Main != null)
                    {
                        _LcdUIVideoCollection_now = chioneLCD4Main._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = chioneLCD4Main._LcdUIVideoCache;
                    }
                    break;
                case "B54E": // AuraLite2
                    bEnableChatGPT = false;
                    strMainName = "AuraLite2LCDMain";
                    auraLite2LCDMain = auraLite2LCDMain ?? (AuraLite2LCDMain)Application.Current.Properties["AuraLite2LCDMain"];
                    if (auraLite2LCDMain != null)
                    {
                        _LcdUIVideoCollection_now = auraLite2LCDMain._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = auraLite2LCDMain._LcdUIVideoCache;
                    }
                    break;
                case "B550": // AuraKK
                    bEnableChatGPT = false;
                    strMainName = "AuraKKLCDMain";
                    auraKKLCDMain = auraKKLCDMain ?? (AuraKKLCDMain)Application.Current.Properties["AuraKKLCDMain"];
                    if (auraKKLCDMain != null)
                    {
                        _LcdUIVideoCollection_now = auraKKLCDMain._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = auraKKLCDMain._LcdUIVideoCache;
                    }
                    break;
                case "B551": // AIAura
                    strMainName = "AIAuraLCDMain";
                    AIauraLCDMain = AIauraLCDMain ?? (AIAuraLCDMain)Application.Current.Properties["AIAuraLCDMain"];
                    if (AIauraLCDMain != null)
                    {
                        _LcdUIVideoCollection_now = AIauraLCDMain._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = AIauraLCDMain._LcdUIVideoCache;
                    }
                    break;
            }
        }

        /// <summary>
        /// The folders still come from the PID, not the style. Styles outside 1 to 9 change only
        /// the folders. Style 7 maps to ChioneLCD4Main and style 9 to AIAuraLCDMain, so style
        /// numbers do not follow the PID order of the other method, and the two tables must be kept
        /// consistent by hand.
        /// </summary>
        public void GetResourceAndHandle_By_StyleAndID(int style, int mode, string pid)
        {
            string resolution = DeviceResolutionMap.GetResolutionByPid(pid);
            _VideoPath_now = Path.Combine(GallaRo.AppLocalPaths.ResourceFolder, resolution, "video");
            _ImagePath_now = Path.Combine(GallaRo.AppLocalPaths.ResourceFolder, resolution, "image");

            // Unlike GetResourceAndHandle_By_PID, this method selects the LCD main object by the
            // numeric style. Style 8 is split further by mode.
            switch (style)
            {
                case 1:
                    strMainName = "ChioneLCDMain";
                    chioneLCDMain = chioneLCDMain ?? (ChioneLCDMain)Application.Current.Properties["ChioneLCDMain"];
                    if (chioneLCDMain != null)
                    {
                        _LcdUIVideoCollection_now = chioneLCDMain._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = chioneLCDMain._LcdUIVideoCache;
                    }
                    break;
                case 2:
                    strMainName = "BoreasLCDMain";
                    boreasLCDMain = boreasLCDMain ?? (BoreasLCDMain)Application.Current.Properties["BoreasLCDMain"];
                    if (boreasLCDMain != null)
                    {
                        _LcdUIVideoCollection_now = boreasLCDMain._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = boreasLCDMain._LcdUIVideoCache;
                    }
                    break;
                case 3:
                    strMainName = "AuraLCDMain";
                    auraLCDMain = auraLCDMain ?? (AuraLCDMain)Application.Current.Properties["AuraLCDMain"];
                    if (auraLCDMain != null)
                    {
                        _LcdUIVideoCollection_now = auraLCDMain._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = auraLCDMain._LcdUIVideoCache;
                    }
                    break;
                case 9:
                    strMainName = "AIAuraLCDMain";
                    AIauraLCDMain = AIauraLCDMain ?? (AIAuraLCDMain)Application.Current.Properties["AIAuraLCDMain"];
                    if (AIauraLCDMain != null)
                    {
                        _LcdUIVideoCollection_now = AIauraLCDMain._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = AIauraLCDMain._LcdUIVideoCache;
                    }
                    break;
                case 4:
                    bEnableChatGPT = false;
                    strMainName = "AtlasLCDMain";
                    atlasLCDMain = atlasLCDMain ?? (AtlasLCDMain)Application.Current.Properties["AtlasLCDMain"];
                    if (atlasLCDMain != null)
                    {
                        _LcdUIVideoCollection_now = atlasLCDMain._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = atlasLCDMain._LcdUIVideoCache;
                    }
                    break;
                case 5:
                    bEnableChatGPT = false;
                    strMainName = "ChioneLCD5Main";
                    chioneLCD5Main = chioneLCD5Main ?? (ChioneLCD5Main)Application.Current.Properties["ChioneLCD5Main"];
                    if (chioneLCD5Main != null)
                    {
                        _LcdUIVideoCollection_now = chioneLCD5Main._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = chioneLCD5Main._LcdUIVideoCache;
                    }
                    break;
                case 6:
                    bEnableChatGPT = false;
                    strMainName = "ChioneLCD6Main";
                    chioneLCD6Main = chioneLCD6Main ?? (ChioneLCD6Main)Application.Current.Properties["ChioneLCD6Main"];
                    if (chioneLCD6Main != null)
                    {
                        _LcdUIVideoCollection_now = chioneLCD6Main._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = chioneLCD6Main._LcdUIVideoCache;
                    }
                    break;
                case 7:
                    bEnableChatGPT = false;
                    strMainName = "ChioneLCD4Main";
                    chioneLCD4Main = chioneLCD4Main ?? (ChioneLCD4Main)Application.Current.Properties["ChioneLCD4Main"];
                    if (chioneLCD4Main != null)
                    {
                        _LcdUIVideoCollection_now = chioneLCD4Main._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = chioneLCD4Main._LcdUIVideoCache;
                    }
                    break;

                case 8: // DRAVOLIN style - differentiate by mode
                    // bEnableChatGPT is cleared before mode is read, so style 8 clears it even for
                    // modes 0 and 3.
                    bEnableChatGPT = false;
                    // This switch reads the mode parameter. Modes 0 and 3 leave strMainName and
                    // the video collections unchanged.
                    switch (mode)
                    {
                        case 0:
                        case 3:
                            break;
                        case 1: // AuraLite2LCD
                            strMainName = "AuraLite2LCDMain";
                            auraLite2LCDMain = auraLite2LCDMain ?? (AuraLite2LCDMain)Application.Current.Properties["AuraLite2LCDMain"];
                            if (auraLite2LCDMain != null)
                            {
                                _LcdUIVideoCollection_now = auraLite2LCDMain._LcdUIVideoCollection;
                                _LcdUIVideoCache_now = auraLite2LCDMain._LcdUIVideoCache;
                            }
                            break;
                        case 2: // AuraKK
                            strMainName = "AuraKKLCDMain";
                            auraKKLCDMain = auraKKLCDMain ?? (AuraKKLCDMain)Application.Current.Properties["AuraKKLCDMain"];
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
        /// Order matters here. The PID wiring and SetLCDSize run before the editor is styled, so
        /// the editor, preview and borders already have their device-specific sizes before any
        /// render. The paste handler is attached with AddHandler so that DataObject.Pasting on the
        /// editor reaches richTextBoxEditor_Pasting.
        /// </summary>
        public MemoTheme(SerialMessenger messenger, int Style, int mode = 0, string szPID = "")
        {
            InitializeComponent();
            _messenger = messenger;
            _Style = Style;
            _Mode = mode;
            strUSB_pid = szPID;

            // Selects the folders and the LCD main object from the PID alone. _Style and mode are
            // stored but play no part in this selection.
            GetResourceAndHandle_By_PID(strUSB_pid);

            // Handle paste event
            richTextBoxEditor.AddHandler(DataObject.PastingEvent, new DataObjectPastingEventHandler(richTextBoxEditor_Pasting));

            // Only width and height are taken from the five-part tuple. The other three parts are
            // discarded.
            var (width, height, _, _, _) = DeviceResolutionMap.GetLCDUIResourceByPid(strUSB_pid);
            SetLCDSize(width, height);

            // Initialize the editor text appearance
            richTextBoxEditor.Foreground = Brushes.White;
            richTextBoxEditor.FontSize = 24;

            // Set the initial caret position
            richTextBoxEditor.Focus();
            TextPointer startPointer = richTextBoxEditor.Document.ContentStart;
            // GetPositionAtOffset returns null when offset 20 lies past the end of the document.
            // The caret then stays where Focus put it.
            TextPointer newPointer = startPointer.GetPositionAtOffset(20);
            if (newPointer != null)
            {
                richTextBoxEditor.CaretPosition = newPointer;
            }
            // The setter only stores the value. Nothing in this class applies it to the editor
            // text.
            MemoTextColor = Colors.Black;

            // Initialize the ComboBoxes with some default values
            Color newColor1 = Color.FromArgb(0xFF, 0x2A, 0x2A, 0x2A);
            Color newColor2 = Color.FromArgb(0xFF, 0x70, 0x70, 0x70);

            cmbFontFamily.Background = new SolidColorBrush(newColor1);
            // Fonts are listed in alphabetical order of their Source name.
            // cmbFontFamily_SelectionChanged applies the chosen item's ToString() as the family.
            cmbFontFamily.ItemsSource = Fonts.SystemFontFamilies.OrderBy(f => f.Source);
            cmbFontFamily.Foreground = new SolidColorBrush(newColor2);
            cmbFontSize.ItemsSource = new List<double>() { 8, 9, 10, 11, 12, 14, 16, 18, 20, 22, 24, 26, 28, 36, 48, 72 };

            richTextBoxEditorPreview.TextChanged += RichTextBoxEditorPreview_TextChanged;

            SetupContextMenu();
        }

        // <summary>
        // Based on the pid, get the corresponding LCD display width and height and set the size of the resizable grid and rich text boxes.
        // </summary>
        // <param="width">The width of the LCD.</param>
        // <param="height">The height of the LCD.</param>
        private void SetLCDSize(double width, double height)
        {
            // The real device size is stored even for the two wide panels, which get a smaller
            // on-screen editor instead. Each text box is 10 pixels smaller than its border in both
            // directions. Example: a 480 × 480 device gets a 480 × 480 border and a 470 × 470
            // editor and preview.
            nLCDDisplayWidth = (int)width;
            nLCDDisplayHeight = (int)height;
            // These are exact comparisons on a double, so only widths of exactly 1480 or 2240 take
            // the scaled branches. A 1480-wide panel is shown as 480 × 234 and a 2240-wide panel
            // as 480 × 230. The preview border at that reduced size is what
            // GetMemoPreviewToImageBytesAsync renders, and for width 1480 SendImageToLCD brings it
            // back to 1480 × 720.
            if (width == 1480)
            {
                // Set for Sharp 16:9
                int desiredHeight = 234;
                int desiredWidth = 480;

                // Set the size of the resizable grid
                resizableGrid.Width = desiredWidth;
                resizableGrid.Height = desiredHeight;

                // Set the size of the border around the RichTextBox preview
                richTextBoxBorderPreview.Width = desiredWidth;
                richTextBoxBorderPreview.Height = desiredHeight;

                // Set the size of the border around the RichTextBox editor
                richTextBoxEditorBorder.Width = desiredWidth;
                richTextBoxEditorBorder.Height = desiredHeight;

                // Set the size of the RichTextBox preview
                richTextBoxEditorPreview.Width = desiredWidth - 10;
                richTextBoxEditorPreview.Height = desiredHeight - 10;

                // Set the size of the RichTextBox editor
                richTextBoxEditor.Width = desiredWidth - 10;
                richTextBoxEditor.Height = desiredHeight - 10;
            }
            else if (width == 2240)
            {
                int desiredWidth = 480;
                int desiredHeight = 230;

                // Set the size of the resizable grid
                resizableGrid.Width = desiredWidth;
                resizableGrid.Height = desiredHeight;

                // Set the size of the border around the RichTextBox preview
                richTextBoxBorderPreview.Width = desiredWidth;
                richTextBoxBorderPreview.Height = desiredHeight;
                // Set the size of the border around the RichTextBox editor
                richTextBoxEditorBorder.Width = desiredWidth;
                richTextBoxEditorBorder.Height = desiredHeight;

                // Set the size of the RichTextBox preview
                richTextBoxEditorPreview.Width = desiredWidth - 10;
                richTextBoxEditorPreview.Height = desiredHeight - 10;

                // Set the size of the RichTextBox editor
                richTextBoxEditor.Width = desiredWidth - 10;
                richTextBoxEditor.Height = desiredHeight - 10;
            }
            else
            {
                // Set the size of the resizable grid
                resizableGrid.Width = nLCDDisplayWidth;
                resizableGrid.Height = nLCDDisplayHeight;

                // Set the size of the border around the RichTextBox preview
                richTextBoxBorderPreview.Width = nLCDDisplayWidth;
                richTextBoxBorderPreview.Height = nLCDDisplayHeight;
                // Set the size of the border around the RichTextBox editor
                richTextBoxEditorBorder.Width = nLCDDisplayWidth;
                richTextBoxEditorBorder.Height = nLCDDisplayHeight;

                // Set the size of the RichTextBox preview
                richTextBoxEditorPreview.Width = nLCDDisplayWidth - 10;
                richTextBoxEditorPreview.Height = nLCDDisplayHeight - 10;

                // Set the size of the RichTextBox editor
                richTextBoxEditor.Width = nLCDDisplayWidth - 10;
                richTextBoxEditor.Height = nLCDDisplayHeight - 10;
            }
        }

        /// <summary>
        /// Keeps the preview at its first line, so GetMemoPreviewToImageBytesAsync captures the top
        /// of the memo rather than a scrolled position.
        /// </summary>
        private void RichTextBoxEditorPreview_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Ensure the RichTextBox always scrolls to the top
            richTextBoxEditorPreview.ScrollToHome();
        }

        /// <summary>
        /// Does nothing when no timer is set. Clearing osdTimer after stopping it turns a second
        /// call into a no-op, so the button label is reset to Apply only once.
        /// </summary>
        private void StopClock()
        {
            if (osdTimer != null)
            {
                osdTimer.Stop();
                btnOSDPlay.Content = "Apply";
                osdTimer = null;
            }
        }

        /// <summary>
        /// StopTheme and StartTheme form the restart pair that ReturnFromAPM_RESUMEAUTOMATIC uses.
        /// StopTheme only stops the OSD timer.
        /// </summary>
        public void StopTheme()
        {
            StopClock();
        }

        /// <summary>
        /// A null messenger keeps the previous one. LoadSettings must run first, because it loads
        /// the memo into the editor and preview and sends the background. startMemoOSD then renders
        /// that preview and sends it as the overlay.
        /// </summary>
        public void StartTheme(SerialMessenger messenger)
        {
            if (messenger != null)
            {
                _messenger = messenger;
            }
            LoadSettings();
            startMemoOSD();
        }

        /// <summary>
        /// Reads at most the first 512 bytes, so an empty file gives an empty buffer and falls
        /// through to Text. Checks go from most to least specific. The ZIP signature "PK" (0x50
        /// 0x4B) marks a XamlPackage. A FlowDocument, Section or Paragraph tag anywhere in the
        /// UTF-8 header marks Xaml. A leading {\rtf marks RTF. A Xaml tag that first appears after
        /// byte 512 is not seen.
        /// </summary>
        private MemoDataFormat DetectMemoFormat(string filePath)
        {
            byte[] buffer;
            using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                int len = (int)Math.Min(512, fs.Length); // 讀前 512 bytes 判斷 header
                buffer = new byte[len];
                fs.Read(buffer, 0, len);
            }

            // 1️⃣ ZIP 格式 = 本來就是 XamlPackage
            if (buffer.Length >= 2 && buffer[0] == 0x50 && buffer[1] == 0x4B)
            {
                return MemoDataFormat.XamlPackage;
            }

            // 2️⃣ 嘗試轉成字串判斷是否為 Xaml
            string headerText = System.Text.Encoding.UTF8.GetString(buffer);
            if (headerText.Contains("<FlowDocument") || headerText.Contains("<Section") || headerText.Contains("<Paragraph"))
            {
                return MemoDataFormat.Xaml;
            }

            // 3️⃣ 如果是 RTF（檔案開頭必定是 {\rtf...）
            if (headerText.StartsWith("{\\rtf"))
            {
                return MemoDataFormat.Rtf;
            }

            // 4️⃣ 否則預設為純文字
            return MemoDataFormat.Text;
        }

        // <summary>
        // Load the memo settings from the file and apply them to the editor and preview areas.
        // </summary>
        private void LoadSettings()
        {
            // Any exception while reading the memo file is logged here. It does not stop the
            // registry and background steps that follow this try block.
            try
            {
                string appDataPath = GallaRo.AppLocalPaths.ConfigFolder;
                // This is the same file SaveToBUffer_Click writes in XamlPackage format.
                string filePath = Path.Combine(appDataPath, strUSB_pid + "_Memo.memo");

                if (File.Exists(filePath))
                {
                    FileInfo fi = new FileInfo(filePath);
                    long fileSize = fi.Length;
                    const long maxAllowedSize = 2L * 1024L * 1024L; // 2 MB

                    // A file larger than 2 × 1024 × 1024 = 2,097,152 bytes is deleted instead of
                    // loaded. The editor then keeps its current content and the preview is not
                    // refreshed from it.
                    if (fileSize > maxAllowedSize)
                    {
                        Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: Memo file > 2MB, deleted. {filePath}");
                        File.Delete(filePath);
                    }
                    else
                    {
                        using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            TextRange textRange = new TextRange(
                                richTextBoxEditor.Document.ContentStart,
                                richTextBoxEditor.Document.ContentEnd
                            );

                            // 先清空再載入
                            textRange.Text = string.Empty;

                            // Each attempt resets Position to 0, because a failed Load may already
                            // have consumed part of the stream. The first format that loads
                            // without throwing wins, so RTF is tried only after both XamlPackage
                            // and Xaml have failed.
                            bool loaded = false;

                            // 1️⃣ 優先嘗試 XamlPackage（支援圖片、表格）
                            try
                            {
                                fileStream.Position = 0; // 重要：每次嘗試前重設 stream
                                textRange.Load(fileStream, DataFormats.XamlPackage);
                                loaded = true;
                                Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: Memo loaded as XamlPackage.");
                            }
                            catch
                            {
                                // ignore, 之後試其他格式
                            }

                            // 2️⃣ Fallback：嘗試 Xaml
                            if (!loaded)
                            {
                                try
                                {
                                    fileStream.Position = 0;
                                    textRange.Load(fileStream, DataFormats.Xaml);
                                    loaded = true;
                                    Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: Memo loaded as Xaml.");
                                }
                                catch
                                {
                                    // ignore
                                }
                            }

                            if (!loaded)
                            {
                                try
                                {
                                    fileStream.Position = 0;
                                    textRange.Load(fileStream, DataFormats.Rtf);
                                    loaded = true;
                                    Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: Memo loaded as RTF.");
                                }
                                catch
                                {
                                    // ignore
                                }
                            }

                            // 4️⃣ Fallback：嘗試純文字
                            if (!loaded)
                            {
                                try
                                {
                                    fileStream.Position = 0;
                                    // If this last attempt also fails, the editor keeps the empty
                                    // content set above.
                                    textRange.Load(fileStream, DataFormats.Text);
                                    loaded = true;
                                    Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: Memo loaded as Text.");
                                }
                                catch (Exception ex2)
                                {
                                    Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: Load memo TOTAL FAIL: " + ex2.Message);
                                    // 全部失敗 → 保持空白
                                }
                            }
                        }

                        // The preview is refreshed from the editor only after a load attempt, so
                        // it shows whatever the fallbacks produced.
                        CopyRichTextBoxContent(richTextBoxEditor, richTextBoxEditorPreview);
                    }
                }
                else
                {
                    Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: Memo file does not exist: " + filePath);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: Error loading MemoText: " + ex.Message);
            }

            // Created once per control. The key path contains the app name and the PID, in the
            // form Software\<APP_NAME>\<pid>_LCD_Display\MemoTheme.
            if (settingsManager == null)
            {
                string regPath = "Software\\" + GallaRo.OEMManager.Current.APP_NAME + "\\" + strUSB_pid + "_LCD_Display\\" + "MemoTheme";
                settingsManager = new GallaRo.GACommonRegSettingsManager(regPath);
            }

            if (settingsManager != null)
            {
                strMemoBGImageFile = settingsManager.GetStringValue("MemoBGImageFile");
                // A missing or stale path falls back to the bundled Default_wallpaper05.jpg in the
                // current resolution's image folder, unless a background colour is saved, in which
                // case the empty path is kept.
                if (!File.Exists(strMemoBGImageFile) && string.IsNullOrEmpty(settingsManager.GetStringValue("MemoBackGroundColor")))
                {
                    strMemoBGImageFile = Path.Combine(_ImagePath_now, "Default_wallpaper05.jpg");
                }
                // memoOSDimageBuffer is the overlay PNG that SendImageToLCD persists when
                // needUpdate is set. strImageVideoFolder is the last folder the add-image dialog
                // used.
                memoOSDimageBuffer = settingsManager.GetBinaryValue("MemoOSDImageBuffer");
                strImageVideoFolder = settingsManager.GetStringValue("ImageVideoFolder");
            }

            // The background is sent before the saved overlay, so the overlay goes out after it.
            // The same path is then resized again for the on-screen borders.
            if (!string.IsNullOrEmpty(strMemoBGImageFile))
            {
                PlayBGFile(strMemoBGImageFile, nLCDDisplayWidth, nLCDDisplayHeight); // (480, 480)
                if (null != memoOSDimageBuffer)
                {
                    // needUpdate is false, so this replay does not rewrite MemoTemp.png or the
                    // registry value it came from.
                    SendImageToLCD(memoOSDimageBuffer, false);
                }

                byte[] imageBuffer;
                // Second resize of the same file, this time for the on-screen borders. The LCD has
                // already received its copy through PlayBGFile.
                imageBuffer = GarraDor.GACommonMedia.ResizeAndCropImage(strMemoBGImageFile, nLCDDisplayWidth, nLCDDisplayHeight, false);
                if (imageBuffer != null)
                {
                    ImageBrush imageBrush = new ImageBrush(GarraDor.GACommonMedia.GetImageFromByteArray(imageBuffer));
                    richTextBoxEditor.Background = Brushes.Transparent;
                    richTextBoxEditorPreview.Background = Brushes.Transparent;
                    richTextBoxEditorBorder.Background = imageBrush;
                    richTextBoxBorderPreview.Background = imageBrush;
                    // Returning here skips ReadRegistryMemoBackgroundColor, so an image background
                    // takes precedence over any saved colour.
                    return;
                }
            }
            else
            {
                if (null != memoOSDimageBuffer)
                {
                    SendImageToLCD(memoOSDimageBuffer, false);
                }
            }
            // Reached when there is no image path or the resize failed. A saved colour, if there
            // is one, then fills both borders.
            this.ReadRegistryMemoBackgroundColor();
        }

        /// <summary>
        /// Calls from other threads are passed synchronously to the dispatcher and re-enter this
        /// method there, so the stop-and-start sequence always runs on the UI thread.
        /// </summary>
        public void ReturnFromAPM_RESUMEAUTOMATIC(SerialMessenger messenger)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => ReturnFromAPM_RESUMEAUTOMATIC(messenger));
                return;
            }

            StopTheme();
            StartTheme(messenger);
        }

        /// <summary>
        /// Sends a background file over the messenger and reports whether it was queued. It returns
        /// false for a missing file, an absent or disconnected messenger, an extension other than
        /// .jpg, .jpeg, .png, .bmp or .mp4 (compared lower-cased, so .JPG counts), a failed resize,
        /// an mp4 over MaxPlayVideoFileSize, or any exception. Images are resized and cropped to
        /// newWidth × newHeight and sent with the video flag false. An mp4 is sent as its raw bytes
        /// with the flag true.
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
                        byte[] lcdBGImageBuffer = GarraDor.GACommonMedia.ResizeAndCropImage(filePath, newWidth, newHeight, false);
                        if (lcdBGImageBuffer != null)
                        {
                            // Logs the size in KiB rounded up. Example: 150,001 bytes logs 147.
                            System.Console.WriteLine(Math.Ceiling((Double)lcdBGImageBuffer.Length / 1024));
                            lCurrentQueueSN = _messenger.SendBGDataBuf(lcdBGImageBuffer, false, 0, 0, 0);
                            return true;
                        }
                        return false;
                    }
                    else if (extension == ".mp4")
                    {
                        try
                        {
                            // Check mp4 file size against the playback limit
                            FileInfo fi = new FileInfo(filePath);
                            long len = fi.Length;
                            // A file of exactly 26,214,400 bytes is still sent. Only larger files
                            // are skipped.
                            if (len > MaxPlayVideoFileSize)
                            {
                                Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: Skip large video (>20MB): {filePath} ({len / 1024 / 1024} MB)");
                                return false;
                            }

                            using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                            {
                                long fileSize = fs.Length;
                                // The whole video is held in memory for the send, and the size
                                // limit above bounds this buffer.
                                byte[] Buffer = new byte[fileSize];
                                fs.Read(Buffer, 0, Buffer.Length);
                                System.Console.WriteLine(Math.Ceiling((Double)fileSize / 1024));
                                lCurrentQueueSN = _messenger.SendBGDataBuf(Buffer, true, 0, 0, 0);
                                return true;
                            }
                        }
                        catch (IOException e)
                        {
                            Console.WriteLine("An IO exception has been thrown!");
                            Console.WriteLine(e.ToString());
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

        // <summary>
        // Start the memo OSD process, sending the image to the LCD.
        // </summary>
        private async void startMemoOSD()
        {
            // This is async void, so StartTheme returns before the overlay is sent and cannot
            // observe exceptions from the render. A null buffer means the preview was not visible,
            // and nothing is sent.
            byte[] imgBuffer = await GetMemoPreviewToImageBytesAsync();

            if (imgBuffer != null)
            {
                SendImageToLCD(imgBuffer);
            }
        }
        public Color MemoTextColor
        {
            get
            {
                // Return the color value of the 'MemoText' property stored in the private variable 'memoTextColor'
                return memoTextColor;
            }
            set
            {
                // Check if the value of the private variable 'memoTextColor' is different from the provided value
                if (memoTextColor != value)
                {
                    // Update the value of the private variable 'memoTextColor' with the provided value
                    memoTextColor = value;
                }
            }
        }

        /// <summary>
        /// Returns null while the preview border is not visible. Awaiting an empty Render-priority
        /// dispatcher operation lets pending work at that priority and above run first, so text
        /// just copied into the preview appears in the capture. The bitmap uses the border's
        /// assigned Width and Height, not ActualWidth, at 96 DPI. Example: a 480 × 480 device gives
        /// a 480 × 480 PNG.
        /// </summary>
        private async Task<byte[]> GetMemoPreviewToImageBytesAsync()
        {
            if (richTextBoxBorderPreview.IsVisible)
            {
                await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render);

                RenderTargetBitmap rtb = new RenderTargetBitmap((int)richTextBoxBorderPreview.Width, (int)richTextBoxBorderPreview.Height, 96d, 96d, System.Windows.Media.PixelFormats.Default);
                rtb.Render(richTextBoxBorderPreview);

                return SaveRenderTargetBitmapAsPng(rtb);
            }
            return null;
        }

        /// <summary>
        /// Subscribed in Button_Click_Add and takes no action.
        /// </summary>
        private void Dialog_DoneClicked(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Last file picked in Button_Click_Add, later replaced by the converted output. Add_Mp4Img
        /// reads it as its copy source.
        /// </summary>
        private string imagePath = string.Empty;
        /// <summary>
        /// Adds a background image to the library. The steps are: pick a file, remember its folder,
        /// store it as the background in the registry with the colour cleared, reject files over
        /// MaxConvertFileSize, run ConvertDialog, copy the converted file into the resolution's
        /// image folder as a new tile, and show it behind the editor. Cancelling the conversion
        /// returns before the copy, but the registry has already been updated by then.
        /// </summary>
        private void Button_Click_Add(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Filter = "Image files (*.png;*.jpeg;*.jpg;*.bmp)|*.png;*.jpeg;*.jpg;*.bmp"
            };

            // Null and empty both fall back to the user's Pictures folder.
            if (strImageVideoFolder == null)
            {
                strImageVideoFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            }
            else if (string.IsNullOrEmpty(strImageVideoFolder))
            {
                strImageVideoFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            }
            dlg.InitialDirectory = strImageVideoFolder;

            if (dlg.ShowDialog() == true)
            {
                imagePath = dlg.FileName;
                string extension = string.Empty;
                extension = System.IO.Path.GetExtension(imagePath).ToLower();

                // The dialog filter normally admits only these extensions. A file with any other
                // extension is ignored without a message.
                if (extension.Equals(".jpg") || extension.Equals(".jpeg") || extension.Equals(".png") || extension.Equals(".bmp"))
                {
                    if (null != imagePath)
                    {
                        strMemoBGImageFile = imagePath;
                        if (null != imagePath)
                        {
                            // A file picked in the dialog has an extension, so its directory is
                            // remembered. The else branch keeps the raw path.
                            if (System.IO.Path.HasExtension(imagePath))
                            {
                                strImageVideoFolder = System.IO.Path.GetDirectoryName(imagePath);
                            }
                            else
                            {
                                strImageVideoFolder = imagePath;
                            }
                        }
                        if (null != this.settingsManager)
                        {
                            this.settingsManager.SetStringValue("MemoBGImageFile", strMemoBGImageFile);
                            this.settingsManager.SetStringValue("MemoBackGroundColor", "");
                            this.settingsManager.SetStringValue("ImageVideoFolder", strImageVideoFolder);
                        }

                        // Check file size < Max(500MB)
                        long len = 0;
                        try
                        {
                            using (FileStream fs = new FileStream(imagePath, FileMode.Open, FileAccess.Read))
                            {
                                len = fs.Length;
                                System.Console.WriteLine($"{imagePath} fileSize:{len}");
                            }
                            // Example: a 600 MB file (629,145,600 bytes) exceeds 524,288,000 and
                            // stops here with a message box.
                            if (len > MaxConvertFileSize)
                            {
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

                        SELLANOR.Common.ConvertDialog dialog = new SELLANOR.Common.ConvertDialog
                        {
                            DevicePID = strUSB_pid,
                            InputFilePath = imagePath,
                            OutputFolderPath = null
                        };
                        dialog.ApplyInitialSettings();
                        dialog.DoneClicked += Dialog_DoneClicked;

                        var parentWindow = Window.GetWindow(this);
                        if (parentWindow != null)
                        {
                            dialog.Owner = parentWindow;
                            dialog.WindowStartupLocation = WindowStartupLocation.Manual;
                            // Centres the dialog on its owner. Example: owner Left 100, owner
                            // Width 1000 and dialog Width 400 give Left = 100 + (1000 − 400) / 2 =
                            // 400. Top is computed the same way from the heights.
                            dialog.Left = parentWindow.Left + (parentWindow.Width - dialog.Width) / 2;
                            dialog.Top = parentWindow.Top + (parentWindow.Height - dialog.Height) / 2;
                        }

                        // On OK the converted file replaces imagePath. Add_Mp4Img then copies it
                        // into the library, and SetBackgroundImage shows it from the converted
                        // path.
                        if (dialog.ShowDialog() == true)
                        {
                            string convertedFile = dialog.OutputFileName;
                            imagePath = convertedFile;
                            extension = System.IO.Path.GetExtension(imagePath).ToLower();
                        }
                        else
                        {
                            // On cancel, control goes back to the LCD main object with argument 4,
                            // and the copy and preview are skipped.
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
        }


        /// <summary>
        /// Shows an image behind both text boxes. The file is resized and cropped to the device
        /// size, the text boxes are made transparent, and the same brush fills both borders. A null
        /// buffer leaves the current backgrounds in place, and exceptions are shown in a message
        /// box. Only the screen changes; nothing is sent to the LCD.
        /// </summary>
        private void SetBackgroundImage(string imagePath)
        {
            try
            {
                byte[] Buffer = GarraDor.GACommonMedia.ResizeAndCropImage(imagePath, nLCDDisplayWidth, nLCDDisplayHeight, false);
                if (Buffer != null)
                {
                    ImageBrush backgroundBrush = new ImageBrush(GarraDor.GACommonMedia.GetImageFromByteArray(Buffer));
                    richTextBoxEditor.Background = Brushes.Transparent;
                    richTextBoxEditorPreview.Background = Brushes.Transparent;
                    richTextBoxEditorBorder.Background = backgroundBrush;
                    richTextBoxBorderPreview.Background = backgroundBrush;
                }
            }
            catch (Exception ex)
            {
                // Handle the exception, log it, or display an error message
                MessageBox.Show(GallaRo.OEMManager.Current.APP_NAME + ": Error loading image: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Decodes bytes into a frozen BitmapImage, and returns null for null or empty input.
        /// CacheOption.OnLoad decodes during EndInit, which lets the MemoryStream be disposed right
        /// afterwards. Freeze lets the image be used from any thread.
        /// </summary>
        public static BitmapImage GetImageFromByteArray(byte[] imageData)
        {
            if (imageData == null || imageData.Length == 0)
                return null;

            var image = new BitmapImage();
            using (var mem = new MemoryStream(imageData))
            {
                mem.Position = 0;
                image.BeginInit();
                image.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.UriSource = null;
                image.StreamSource = mem;
                image.EndInit();
            }
            image.Freeze();
            return image;
        }
        private void SaveImage_Click(object sender, RoutedEventArgs e)
        {
            SaveMemoAsImage();
        }
        /// <summary>
        /// Renders the preview box at the device size and encodes the PNG in memory before asking
        /// for a path, so cancelling the dialog discards the bytes. Any failure is shown in a
        /// message box.
        /// </summary>
        private void SaveMemoAsImage()
        {
            try
            {
                RenderTargetBitmap rtb = new RenderTargetBitmap(nLCDDisplayWidth, nLCDDisplayHeight, 96, 96, System.Windows.Media.PixelFormats.Default);
                rtb.Render(richTextBoxEditorPreview);

                BitmapEncoder encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(rtb));

                using (MemoryStream memoryStream = new MemoryStream())
                {
                    encoder.Save(memoryStream);
                    byte[] imageBytes = memoryStream.ToArray();

                    SaveFileDialog saveDialog = new SaveFileDialog();
                    saveDialog.Filter = "PNG files (*.png)|*.png";
                    saveDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);

                    if (saveDialog.ShowDialog() == true)
                    {
                        File.WriteAllBytes(saveDialog.FileName, imageBytes);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(GallaRo.OEMManager.Current.APP_NAME + ": Error saving image: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Writes the editor as RTF to a file the user chooses. Open_Executed and LoadSettings both
        /// fall back to RTF when the XamlPackage attempt fails, so these files load back.
        /// </summary>
        private void SaveMemo_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.Filter = "Memo Files (*.memo)|*.memo|All Files (*.*)|*.*";
            if (saveFileDialog.ShowDialog() == true)
            {
                TextRange textRange = new TextRange(richTextBoxEditor.Document.ContentStart, richTextBoxEditor.Document.ContentEnd);
                using (FileStream fileStream = new FileStream(saveFileDialog.FileName, FileMode.Create))
                {
                    textRange.Save(fileStream, DataFormats.Rtf);
                    fileStream.Close();
                }
            }
        }

        /// <summary>
        /// Overwrites &lt;ConfigFolder&gt;/&lt;pid&gt;_LastMemo.memo with the editor as RTF and
        /// records the path in strLastMemoFile. This file is separate from the _Memo.memo file that
        /// LoadSettings reads.
        /// </summary>
        private void SaveLastMemo()
        {
            TextRange textRange = new TextRange(richTextBoxEditor.Document.ContentStart, richTextBoxEditor.Document.ContentEnd);
            strLastMemoFile = Path.Combine(GallaRo.AppLocalPaths.ConfigFolder, strUSB_pid + "_LastMemo.memo");
            using (FileStream fileStream = new FileStream(strLastMemoFile, FileMode.Create))
            {
                textRange.Save(fileStream, DataFormats.Rtf);
                fileStream.Close();
            }
        }

        /// <summary>
        /// The font family is applied to the current selection only.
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
        /// BeginInvoke queues the handling on the UI thread without blocking the caller. A play
        /// callback finishes the matching play request, and both play and get-brightness callbacks
        /// then call SetOpen_Brightness_Rotation(4). Set-brightness and set-rotation callbacks show
        /// the received text with % or ° appended. Other codes only update lProcessQueueSN.
        /// </summary>
        public void Messenger_DataReceived(int returncode, long lQueueSN, string ReceivedMessage)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (returncode != (int)DalsaVio.ErrorResponse.RETURN_SET_BRIGHTNESS_CALLBACK ||
                    returncode != (int)DalsaVio.ErrorResponse.RETURN_SET_ROTATION_CALLBACK)
                {
                    lProcessQueueSN = lQueueSN;
                }
                switch (returncode)
                {
                    case (int)DalsaVio.ErrorResponse.RETURN_PLAY_LCD_CALLBACK:
                        ProcessLCDPlayCallback(lProcessQueueSN);
                        SetOpen_Brightness_Rotation(4);
                        break;
                    case (int)DalsaVio.ErrorResponse.RETURN_GET_BRIGHTNESS_CALLBACK:
                        SetOpen_Brightness_Rotation(4);
                        break;
                    case (int)DalsaVio.ErrorResponse.RETURN_SET_BRIGHTNESS_CALLBACK:
                        // ReceivedMessage is shown as received with the unit appended. Example: 80
                        // becomes "80 %".
                        TextBright.Text = ReceivedMessage + " %";
                        break;
                    case (int)DalsaVio.ErrorResponse.RETURN_SET_ROTATION_CALLBACK:
                        TextRotation.Text = ReceivedMessage + " °";
                        break;
                }
            }));
        }

        /// <summary>
        /// Records a sent play request with its queue number and the send time in Unix
        /// milliseconds. ProcessLCDPlayCallback uses these to time the reply and to drop older
        /// entries.
        /// </summary>
        public void AddMyLCDPlayData(long processSN, string fileName)
        {
            MyLCDPlayData data = new MyLCDPlayData
            {
                processSN = processSN,
                fileName = fileName,
                sendTime = DateTimeOffset.Now.ToUnixTimeMilliseconds()
            };

            MyLCDPlayDataList.Add(data);

            Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: Added: ProcessSN={data.processSN}, FileName={data.fileName}, SendTime={data.sendTime}");
        }

        /// <summary>
        /// Finds the first entry with this queue number. A result whose processSN is 0 is treated
        /// as not found, and nothing changes. On a match the round trip is logged; for example,
        /// sent at 1,000,000 ms and answered at 1,000,350 ms gives 350 ms. It then runs
        /// PerformActions, removes the entry, and removes every entry sent strictly earlier.
        /// Entries with the same send time stay.
        /// </summary>
        public void ProcessLCDPlayCallback(long cmdSN)
        {
            long currentTimeMilliseconds = DateTimeOffset.Now.ToUnixTimeMilliseconds();

            // Find the item with the specified cmdSN
            MyLCDPlayData item = MyLCDPlayDataList.FirstOrDefault(x => x.processSN == cmdSN);

            if (item.processSN != 0)
            {
                // Calculate the elapsed time
                long elapsedMilliseconds = currentTimeMilliseconds - item.sendTime;

                // Display the elapsed time
                Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: Elapsed Time for ProcessSN={item.processSN}: {elapsedMilliseconds} milliseconds");

                // Perform corresponding actions based on the data
                PerformActions(item);

                // Remove the item
                MyLCDPlayDataList.Remove(item);

                // Clean up commands (sent past the normal data)
                var itemsToRemove = MyLCDPlayDataList.Where(x => x.sendTime < item.sendTime).ToList();

                // This loop only logs. The actual removal is the RemoveAll below, which uses the
                // same predicate.
                foreach (var itemToRemove in itemsToRemove)
                {
                    Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: Removing outdated data: " +
                                      $"ProcessSN={itemToRemove.processSN}, FileName={itemToRemove.fileName}, SendTime={itemToRemove.sendTime}");
                }

                // Remove the items from the list
                MyLCDPlayDataList.RemoveAll(x => x.sendTime < item.sendTime);
            }
        }

        private void BackgroundMediaViewer_MediaOpened(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Calls ResetClockPosition(255) on the first non-null LCD main field in the order Boreas,
        /// Chione, Aura, AIAura, Atlas, ChioneLCD5, ChioneLCD6. The AuraLite2, AuraKK and
        /// ChioneLCD4 fields are not part of this chain, so a device with none of the seven set
        /// gets no reset.
        /// </summary>
        private void PerformActions(MyLCDPlayData data)
        {
            Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: Processing " + data.fileName);
            string extension = System.IO.Path.GetExtension(data.fileName).ToLower();

            if (null != boreasLCDMain)
            {
                boreasLCDMain.ResetClockPosition(255);
            }
            else if (null != chioneLCDMain)
            {
                chioneLCDMain.ResetClockPosition(255);
            }
            else if (null != auraLCDMain)
            {
                auraLCDMain.ResetClockPosition(255);
            }
            else if (null != AIauraLCDMain)
            {
                AIauraLCDMain.ResetClockPosition(255);
            }
            else if (null != atlasLCDMain)
            {
                atlasLCDMain.ResetClockPosition(255);
            }
            else if (null != chioneLCD5Main)
            {
                chioneLCD5Main.ResetClockPosition(255);
            }
            else if (null != chioneLCD6Main)
            {
                chioneLCD6Main.ResetClockPosition(255);
            }
        }

        /// <summary>
        /// Saves the editor as XamlPackage, which keeps embedded images. FileMode.Create truncates
        /// an existing file before the save, so when the save throws, that file is left incomplete
        /// and the error is shown in a message box.
        /// </summary>
        private void Save_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.Filter = "Memo Files (*.memo)|*.memo|All Files (*.*)|*.*";

            if (saveFileDialog.ShowDialog() == true)
            {
                TextRange textRange = new TextRange(richTextBoxEditor.Document.ContentStart, richTextBoxEditor.Document.ContentEnd);
                using (FileStream fileStream = new FileStream(saveFileDialog.FileName, FileMode.Create))
                {
                    try
                    {
                        // 嘗試用 XamlPackage（推薦，能保存圖片）
                        textRange.Save(fileStream, DataFormats.XamlPackage);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("儲存 Memo 發生錯誤：\n" + ex.Message, GallaRo.OEMManager.Current.APP_NAME, MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
        }

        /// <summary>
        /// RTF variant of Save_Executed.
        /// </summary>
        private void Save_Executed_old(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.Filter = "Memo Files (*.memo)|*.memo|All Files (*.*)|*.*";

            if (saveFileDialog.ShowDialog() == true)
            {
                FileStream MyFileStream = new FileStream(saveFileDialog.FileName, FileMode.Create);
                TextRange MyTextRange = new TextRange(richTextBoxEditor.Document.ContentStart, richTextBoxEditor.Document.ContentEnd);
                MyTextRange.Save(MyFileStream, DataFormats.Rtf);
            }
        }

        /// <summary>
        /// Loads a memo into the editor, trying XamlPackage first and then RTF from position 0. A
        /// file that neither format accepts produces a message box. Unlike LoadSettings, Xaml and
        /// plain text are not tried, and the preview is not refreshed here.
        /// </summary>
        private void Open_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            OpenFileDialog saveFileDialog = new OpenFileDialog();
            saveFileDialog.Filter = "Memo Files (*.memo)|*.memo|All Files (*.*)|*.*";

            if (saveFileDialog.ShowDialog() == true)
            {
                TextRange textRange = new TextRange(richTextBoxEditor.Document.ContentStart, richTextBoxEditor.Document.ContentEnd);

                using (FileStream fileStream = new FileStream(saveFileDialog.FileName, FileMode.Open, FileAccess.Read))
                {
                    try
                    {
                        // 保留原本的 XamlPackage 行為
                        textRange.Load(fileStream, DataFormats.XamlPackage);
                    }
                    catch
                    {
                        // 若失敗（檔案不是 XamlPackage），改試 RTF
                        try
                        {
                            fileStream.Position = 0; // 重置位置
                            textRange.Load(fileStream, DataFormats.Rtf);
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show(GallaRo.OEMManager.Current.APP_NAME + ": Error opening memo: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Stores the editor in &lt;ConfigFolder&gt;/&lt;pid&gt;_Memo.memo in XamlPackage format,
        /// which is the file LoadSettings reads on the next start, then renders and sends the memo.
        /// FileShare.None keeps other readers out while writing. Any failure, whether opening the
        /// file or saving into it, shows a message box and returns before anything is sent, so the
        /// LCD keeps its previous image. The double-click handler calls this with null arguments,
        /// and neither argument is used.
        /// </summary>
        private void SaveToBUffer_Click(object sender, RoutedEventArgs e)
        {
            // 1️⃣ 保存 Memo 備份 (.memo)
            try
            {
                string appDataPath = GallaRo.AppLocalPaths.ConfigFolder;
                string filePath = Path.Combine(appDataPath, strUSB_pid + "_Memo.memo");
                TextRange textRange = new TextRange(richTextBoxEditor.Document.ContentStart, richTextBoxEditor.Document.ContentEnd);

                using (FileStream memoryStream = new FileStream(filePath, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
                {
                    try
                    {
                        textRange.Save(memoryStream, DataFormats.XamlPackage);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(
                            GallaRo.OEMManager.Current.APP_NAME + ": 無法儲存備忘錄（含圖片）。\r\n請將畫面截圖給工程師協助分析。\r\n\r\n" + ex.Message,
                            GallaRo.OEMManager.Current.APP_WINDOWSNAME,
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
                        return; // 儲存 Memo 失敗就直接離開，不繼續渲染圖片
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(GallaRo.OEMManager.Current.APP_NAME + ": Error saving memo:\r\n" + ex.Message, GallaRo.OEMManager.Current.APP_WINDOWSNAME, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // 2️⃣ 渲染 Memo 到 RichTextBoxPreview，並送 OSD 到 LCD
            SaveAndSendMemoImage();
        }

        /// <summary>
        /// radioButtonNw stays null until a library entry is clicked, so the lock is left alone
        /// until then; the memo is sent either way.
        /// </summary>
        private void SaveAndSendMemoImage()
        {
            try
            {
                if (radioButtonNw != null)
                {
                    if (radioButtonOd != null)
                    {
                        SetTileLockState(radioButtonOd, 1);//red remove
                    }
                    SetTileLockState(radioButtonNw, 2);//green lock
                    // The new tile becomes the remembered locked tile, so the next save or colour
                    // change unlocks it.
                    radioButtonOd = radioButtonNw;
                }

                // Runs whether or not a tile was clicked, because RichTextBoxReview finds the
                // checked tile itself.
                RichTextBoxReview();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: Error saving and sending image " + ex.Message);
            }
        }
        /// <summary>
        /// Writes the bitmap as a PNG file, overwriting any existing file. Errors are only logged.
        /// </summary>
        private void SaveRenderTargetBitmapAsPNG(RenderTargetBitmap renderTargetBitmap, string filePath)
        {
            try
            {
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(renderTargetBitmap));

                using (var fileStream = new FileStream(filePath, FileMode.Create))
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
        /// Like SaveMemoAsImage, but renders the editor itself rather than the preview and returns
        /// the PNG bytes. After a failure it returns null and shows the error in a message box.
        /// ToArray copies the whole buffer, so resetting Position before it does not change the
        /// result.
        /// </summary>
        private byte[] SaveMemoAsImageBuffer()
        {
            try
            {
                RenderTargetBitmap rtb = new RenderTargetBitmap(nLCDDisplayWidth, nLCDDisplayHeight, 96, 96, System.Windows.Media.PixelFormats.Default);
                rtb.Render(richTextBoxEditor);

                BitmapEncoder encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(rtb));

                using (MemoryStream memoryStream = new MemoryStream())
                {
                    encoder.Save(memoryStream);
                    memoryStream.Position = 0;
                    return memoryStream.ToArray();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(GallaRo.OEMManager.Current.APP_NAME + ": Error saving image: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return null;
            }
        }

        /// <summary>
        /// Lets the user pick a background file and sends it straight to the LCD through
        /// PlayBGFile, without touching the registry or the library. It works only while the
        /// messenger is connected. Called from the UI thread, Dispatcher.Invoke runs the delegate
        /// inline. Extensions the filter also admits, such as .gif, .osd and .zip, reach
        /// PlayBGFile, which returns false for them.
        /// </summary>
        private void OpenFileButton_Click(object sender, RoutedEventArgs e)
        {
            if (_messenger != null && _messenger.Status())
            {
                Dispatcher.Invoke(new Action(() =>
                {
                    var dlg = new OpenFileDialog
                    {
                        Filter = "Media files (*.png;*.jpeg;*.jpg;*.bmp;*.mp4)|*.png;*.jpeg;*.jpg;*.bmp;*.gif;*.osd;*.mp4;*.zip|All files (*.*)|*.*",
                        InitialDirectory = "C:\\",
                        Title = "Open background file(image/video) or firmware file"
                    };

                    if (dlg.ShowDialog() == true)
                    {
                        string extension = System.IO.Path.GetExtension(dlg.FileName).ToLower();
                        Uri fileUri = new Uri(dlg.FileName);
                        videoFilePath = dlg.FileName;
                        PlayBGFile(videoFilePath, nLCDDisplayWidth, nLCDDisplayHeight);
                    }
                }));
            }
        }

        /// <summary>
        /// Uses ActualWidth and ActualHeight, so the grid must already have been laid out. It
        /// renders in Pbgra32 and returns PNG bytes.
        /// </summary>
        private byte[] ConvertGridToImageByteArray(System.Windows.Controls.Grid grid)
        {
            // Create a RenderTargetBitmap and render the grid onto it
            var rtb = new RenderTargetBitmap((int)grid.ActualWidth, (int)grid.ActualHeight, 96d, 96d, System.Windows.Media.PixelFormats.Pbgra32);
            rtb.Render(grid);

            // Create a PNG encoder and add the rendered bitmap to the encoder
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(rtb));

            // Save the encoder to a memory stream and convert it to a byte array
            using (var ms = new MemoryStream())
            {
                encoder.Save(ms);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Sends a snapshot of richTextEditorGrid as the overlay while the messenger is connected.
        /// Any exception, including a render failure, is swallowed and nothing is sent.
        /// </summary>
        private void PlayEmptyFile()
        {
            if (_messenger != null && _messenger.Status())
            {
                try
                {
                    byte[] lcdBGImageBuffer = ConvertGridToImageByteArray(richTextEditorGrid);
                    System.Console.WriteLine(Math.Ceiling((Double)lcdBGImageBuffer.Length / 1024));
                    lCurrentQueueSN = _messenger.SendOSDDataBuf(lcdBGImageBuffer, 0, 0, 0);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Encodes a rendered bitmap to PNG bytes in memory. GetMemoPreviewToImageBytesAsync uses
        /// it.
        /// </summary>
        private byte[] SaveRenderTargetBitmapAsPng(RenderTargetBitmap renderBitmap)
        {
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(renderBitmap));

            using (var outStream = new MemoryStream())
            {
                encoder.Save(outStream);
                return outStream.ToArray();
            }
        }

        // Method to check if image buffer needs to be resized to the target size
        private bool ShouldResizeToTargetSize(byte[] imageBytes)
        {
            // Returns true for any image that is not exactly 1480 × 720, such as a 480 × 234
            // preview. Decoding goes through System.Drawing, so bytes that are not a valid image
            // throw ArgumentException.
            using (var ms = new MemoryStream(imageBytes))
            {
                using (var img = System.Drawing.Image.FromStream(ms))
                {
                    return img.Width != 1480 || img.Height != 720;
                }
            }
        }

        // Method to send OSD image to LCD
        private void SendImageToLCD(byte[] imageBytes, bool needUpdate = false)
        {
            // A null buffer, as returned when the preview is hidden, means nothing is sent and
            // nothing is persisted.
            if (imageBytes == null)
            {
                return;
            }

            // Only the 1480-wide panel passes its image to ResizeImageToBuffer with a 1480 × 720
            // target before sending. Every other device sends the rendered size as it is.
            if (nLCDDisplayWidth == 1480)
            {
                imageBytes = GACommonMedia.ResizeImageToBuffer(imageBytes, 1480, 720);
            }

            lCurrentQueueSN = _messenger.SendOSDDataBuf(imageBytes, 0, 0, 0);

            // With needUpdate, the sent bytes are also written to <ConfigFolder>/MemoTemp.png and
            // stored as MemoOSDImageBuffer, which LoadSettings replays on the next start.
            if (needUpdate)
            {
                string tempFileName = "MemoTemp.png";
                string tempFileFormat = "png";
                string tempImagePath = System.IO.Path.Combine(GallaRo.AppLocalPaths.ConfigFolder, tempFileName);
                GarraDor.GACommonMedia.SaveBufferAsImage(imageBytes, tempImagePath, tempFileFormat);
                if (null != this.settingsManager)
                {
                    this.settingsManager.SetBinaryValue("MemoOSDImageBuffer", imageBytes);
                }
            }
        }

        private void ToggleStrikethrough_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
        }

        #region BgColor fun
        /// <summary>
        /// Applies the saved MemoBackGroundColor string, in the #RRGGBB form SetBaseBGColor writes,
        /// to both borders and returns true. It returns false when there are no settings or the
        /// value is empty. ColorConverter throws on a malformed string, and this method does not
        /// catch it.
        /// </summary>
        private bool ReadRegistryMemoBackgroundColor()
        {
            if (this.settingsManager != null)
            {
                string colorFromRegistry = this.settingsManager.GetStringValue("MemoBackGroundColor");

                if (!string.IsNullOrEmpty(colorFromRegistry))
                {
                    SolidColorBrush bkColorBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(colorFromRegistry));
                    richTextBoxEditor.Background = Brushes.Transparent;
                    richTextBoxEditorPreview.Background = Brushes.Transparent;
                    richTextBoxEditorBorder.Background = bkColorBrush;
                    richTextBoxBorderPreview.Background = bkColorBrush;
                    return true;
                }
            }
            return false;
        }
        #endregion

        /// <summary>
        /// The library entry's content is expected to be a Grid whose second child is the small
        /// delete or lock RadioButton built by AddBackgroundTile. Any other layout is ignored.
        /// </summary>
        private void SetTileLockState(RadioButton R, int i)
        {
            if (R.Content is Grid grid &&
                grid.Children.Count > 1 &&
                grid.Children[1] is RadioButton radioButtond)
            {
                // State 1 unlocks the tile. It unchecks the tile, restores the delete style (or
                // the empty style for tags containing Default_) and re-attaches the delete
                // handler. Removing the handler before adding it keeps it from being attached
                // twice.
                if (i == 1)
                {
                    R.IsChecked = false;
                    radioButtond.Style = (Style)(this.FindResource(radioButtond.Tag.ToString().IndexOf("Default_") != -1 ? "RadioButton-LCD-LISTImageDeleteNull" : "RadioButton-LCD-LISTImageDelete"));
                    radioButtond.Click -= RadioButton_Click_DeleteImg;
                    radioButtond.Click += RadioButton_Click_DeleteImg;
                }
                else if (i == 2)
                {
                    // State 2 sets the lock style and leaves the tile's own checked state as it
                    // is.
                    radioButtond.Style = (Style)(this.FindResource("RadioButton-LCD-LISTImageLock"));
                    // When the source is an image (BkInt 1), the delete handler is removed so a
                    // locked entry cannot be deleted. SetTileLockState(..., 1) adds it back.
                    if (BkInt == 1)
                    {
                        radioButtond.Click -= RadioButton_Click_DeleteImg;
                    }
                }
            }
        }

        /// <summary>
        /// Bounds value to the range from min to max. Examples: 300 in [0, 255] gives 255, and −5
        /// gives 0. The result is meaningful only when min ≤ max.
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

        /// <summary>
        /// Builds an uppercase #RRGGBB string after clamping each channel. Example: (300, −5, 128)
        /// gives #FF0080.
        /// </summary>
        private static string CalendarColorFormat(int R, int G, int B)
        {
            // 限制颜色值范围在 0 到 255 之间
            R = Clamp(R, 0, 255);
            G = Clamp(G, 0, 255);
            B = Clamp(B, 0, 255);

            // 将 RGB 分量转换为十六进制格式的颜色值
            string hexColor = string.Format("#{0:X2}{1:X2}{2:X2}", R, G, B);
            return hexColor;
        }

        /// <summary>
        /// Sets a preset background colour from the button Tag. Tags 1 to 8 pick the presets below,
        /// and any other number keeps opaque white; a non-numeric Tag makes Convert.ToInt32 throw.
        /// The colour is applied to both borders on screen and saved as #RRGGBB, and the image path
        /// is cleared, so LoadSettings uses the colour instead of the default wallpaper next time.
        /// The previously locked tile is unlocked. Nothing is sent to the LCD until the next save.
        /// </summary>
        private void SetBaseBGColor(object sender, RoutedEventArgs e)
        {
            int I = Convert.ToInt32((sender as Button).Tag);
            Color color = Color.FromArgb(0xFF, 0xFF, 0xFF, 0xFF);
            switch (I)
            {
                case 1:
                    color = Color.FromArgb(0xFF, 0xFF, 0xE6, 0x6E);
                    break;
                case 2:
                    color = Color.FromArgb(0xFF, 0xA1, 0xEF, 0x9B);
                    break;
                case 3:
                    color = Color.FromArgb(0xFF, 0xFF, 0xAF, 0xDF);
                    break;
                case 4:
                    color = Color.FromArgb(0xFF, 0xD7, 0xAF, 0xFF);
                    break;
                case 5:
                    color = Color.FromArgb(0xFF, 0x9E, 0xDF, 0xFF);
                    break;
                case 6:
                    color = Color.FromArgb(0xFF, 0xE0, 0xE0, 0xE0);
                    break;
                case 7:
                    color = Color.FromArgb(0xFF, 0x76, 0x76, 0x76);
                    break;
                case 8:
                    color = Color.FromArgb(0xFF, 0x00, 0x00, 0x00);
                    break;
                default:
                    break;
            }
            byte bR = color.R;
            byte bG = color.G;
            byte bB = color.B;
            // The #FFFFFF initial value is overwritten at once. Example: Tag 8 gives #000000.
            string COLOR = "#FFFFFF";
            COLOR = MemoTheme.CalendarColorFormat(bR, bG, bB);
            richTextBoxEditor.Background = Brushes.Transparent;
            richTextBoxEditorBorder.Background = new SolidColorBrush(color);
            richTextBoxEditorPreview.Background = Brushes.Transparent;
            richTextBoxBorderPreview.Background = new SolidColorBrush(color);
            if (this.settingsManager != null)
            {
                this.settingsManager.SetStringValue("MemoBackGroundColor", COLOR);
                this.settingsManager.SetStringValue("MemoBGImageFile", "");
            }

            if (radioButtonOd != null)
            {
                SetTileLockState(radioButtonOd, 1);//red remove
            }
        }

        /// <summary>
        /// Current background image path, persisted overlay PNG and last folder used by the
        /// add-image dialog. LoadSettings fills all three from the registry, and Button_Click_Add
        /// and RichTextBoxReview update the path.
        /// </summary>
        string strMemoBGImageFile;
        byte[] memoOSDimageBuffer;
        string strImageVideoFolder;

        /// <summary>
        /// Copies one box's document into another by saving it to memory and loading it back.
        /// XamlPackage keeps embedded images, Xaml is tried next, and plain text comes last and
        /// keeps only the characters. Each attempt uses a fresh stream rewound to 0 before loading.
        /// A null box returns at once, and when all three attempts fail the target stays cleared.
        /// </summary>
        private void CopyRichTextBoxContent(System.Windows.Controls.RichTextBox source, System.Windows.Controls.RichTextBox target)
        {
            if (source == null || target == null)
                return;

            // Copy the content from source to target
            TextRange sourceRange = new TextRange(source.Document.ContentStart, source.Document.ContentEnd);
            TextRange targetRange = new TextRange(target.Document.ContentStart, target.Document.ContentEnd);

            // Clear target content first
            targetRange.Text = string.Empty;

            try
            {
                using (var stream = new MemoryStream())
                {
                    sourceRange.Save(stream, DataFormats.XamlPackage);
                    stream.Position = 0;
                    targetRange.Load(stream, DataFormats.XamlPackage);
                }
            }
            catch (Exception ex1)
            {
                // Fallback: XamlPackage 失敗 → 試 Xaml（較安全）
                Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: CopyRichTextBoxContent failed (XamlPackage). Fallback to Xaml/Text. " + ex1.Message);

                try
                {
                    using (var stream = new MemoryStream())
                    {
                        sourceRange.Save(stream, DataFormats.Xaml);
                        stream.Position = 0;
                        targetRange.Load(stream, DataFormats.Xaml);
                    }
                }
                catch (Exception ex2)
                {
                    // Final fallback: Text
                    Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: CopyRichTextBoxContent failed (Xaml). Fallback to Text. " + ex2.Message);

                    try
                    {
                        using (var stream = new MemoryStream())
                        {
                            sourceRange.Save(stream, DataFormats.Text);
                            stream.Position = 0;
                            targetRange.Load(stream, DataFormats.Text);
                        }
                    }
                    catch (Exception ex3)
                    {
                        Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: CopyRichTextBoxContent TOTAL FAIL: " + ex3.Message);
                        // 不再 throw，讓 app 繼續跑
                    }
                }
            }
        }

        /// <summary>
        /// Refreshes the preview and sends it. With a checked library tile, its Tag path becomes
        /// the on-screen background; when the path is non-empty it also becomes the saved
        /// background with the colour cleared, and it is sent as the LCD background before the
        /// overlay. With no checked tile, the existing background stays and only the overlay is
        /// rendered and sent. Both branches pass needUpdate true, so the overlay is persisted for
        /// the next start.
        /// </summary>
        private async void RichTextBoxReview()
        {
            RadioButton selectedRadioButton = UniformGrid_Img.Children
                .OfType<RadioButton>()
                .FirstOrDefault(rb => rb.IsChecked == true);

            if (selectedRadioButton != null)
            {
                System.Console.WriteLine("@@@ select image :" + selectedRadioButton + "");
                string imagePath = selectedRadioButton.Tag?.ToString();
                SetBackgroundImage(imagePath);
                // Clearing the blocks before CopyRichTextBoxContent drops the old preview even
                // when every copy format then fails.
                richTextBoxEditorPreview.Document.Blocks.Clear();
                CopyRichTextBoxContent(richTextBoxEditor, richTextBoxEditorPreview);

                // LCD change img send to LCD
                if (!string.IsNullOrEmpty(imagePath))
                {
                    strMemoBGImageFile = imagePath;
                    settingsManager.SetStringValue("MemoBGImageFile", strMemoBGImageFile);
                    settingsManager.SetStringValue("MemoBackGroundColor", "");
                    PlayBGFile(strMemoBGImageFile, nLCDDisplayWidth, nLCDDisplayHeight); // (480, 480)
                }

                // Add memo text preview to background color
                byte[] imgBuffer = await GetMemoPreviewToImageBytesAsync();

                // Send memo image
                SendImageToLCD(imgBuffer, true);
            }
            else
            {
                Console.WriteLine("Please select an image.");
                // Handle the case when no RadioButton is checked
                richTextBoxEditorPreview.Document.Blocks.Clear();
                CopyRichTextBoxContent(richTextBoxEditor, richTextBoxEditorPreview);

                // Add memo text preview to background color
                byte[] imgBuffer = await GetMemoPreviewToImageBytesAsync();
                // Send memo image
                SendImageToLCD(imgBuffer, true);
            }
        }

        /// <summary>
        /// The Border's Tag carries the integer that is passed on. A non-numeric Tag throws in
        /// Convert.ToInt32.
        /// </summary>
        private void Border_MouseDownBrightness_Rotation(object sender, MouseButtonEventArgs e)
        {
            int I = Convert.ToInt32(((sender as Border).Tag));
            SetOpen_Brightness_Rotation(I);
        }

        /// <summary>
        /// Passes i to Open_Brightness_Rotation_Waiting on the LCD main object for _Style. Styles 2
        /// to 6 and 9 have their own cases. Styles 1, 7, 8 and any other style fall to
        /// ChioneLCDMain, unlike the style table in GetResourceAndHandle_By_StyleAndID. A missing
        /// main object makes the call a no-op.
        /// </summary>
        private void SetOpen_Brightness_Rotation(int i)
        {
            switch (_Style)
            {
                case 4:
                    atlasLCDMain = atlasLCDMain ?? (AtlasLCDMain)Application.Current.Properties["AtlasLCDMain"];
                    if (atlasLCDMain != null)
                    {
                        atlasLCDMain.Open_Brightness_Rotation_Waiting(i);
                    }
                    break;
                case 3:
                    auraLCDMain = auraLCDMain ?? (AuraLCDMain)Application.Current.Properties["AuraLCDMain"];
                    if (auraLCDMain != null)
                    {
                        auraLCDMain.Open_Brightness_Rotation_Waiting(i);
                    }
                    break;
                case 9: // AIAura
                    AIauraLCDMain = AIauraLCDMain ?? (AIAuraLCDMain)Application.Current.Properties["AIAuraLCDMain"];
                    if (AIauraLCDMain != null)
                    {
                        AIauraLCDMain.Open_Brightness_Rotation_Waiting(i);
                    }
                    break;
                case 2:
                    boreasLCDMain = boreasLCDMain ?? (BoreasLCDMain)Application.Current.Properties["BoreasLCDMain"];
                    if (boreasLCDMain != null)
                    {
                        boreasLCDMain.Open_Brightness_Rotation_Waiting(i);
                    }
                    break;
                case 5:
                    chioneLCD5Main = chioneLCD5Main ?? (ChioneLCD5Main)Application.Current.Properties["ChioneLCD5Main"];
                    if (chioneLCD5Main != null)
                    {
                        chioneLCD5Main.Open_Brightness_Rotation_Waiting(i);
                    }
                    break;
                case 6:
                    chioneLCD6Main = chioneLCD6Main ?? (ChioneLCD6Main)Application.Current.Properties["ChioneLCD6Main"];
                    if (chioneLCD6Main != null)
                    {
                        chioneLCD6Main.Open_Brightness_Rotation_Waiting(i);
                    }
                    break;
                default:
                    chioneLCDMain = chioneLCDMain ?? (ChioneLCDMain)Application.Current.Properties["ChioneLCDMain"];
                    if (chioneLCDMain != null)
                    {
                        chioneLCDMain.Open_Brightness_Rotation_Waiting(i);
                    }
                    break;
            }
        }

        /// <summary>
        /// Matches the font combo boxes to the selection, then scales every image held in an
        /// InlineUIContainer inside a top-level Paragraph to fit 240 × 240 with its aspect ratio
        /// kept. Images inside other block types, such as lists or tables, are not visited.
        /// </summary>
        private void richTextBoxEditor_TextChanged(object sender, System.Windows.RoutedEventArgs e)
        {
            // 獲取選取文字的一些屬性，並設置 comboBox 的狀態
            object propertyValue = richTextBoxEditor.Selection.GetPropertyValue(Inline.FontWeightProperty);

            propertyValue = richTextBoxEditor.Selection.GetPropertyValue(Inline.FontStyleProperty);

            propertyValue = richTextBoxEditor.Selection.GetPropertyValue(Inline.TextDecorationsProperty);

            propertyValue = richTextBoxEditor.Selection.GetPropertyValue(Inline.FontFamilyProperty);
            cmbFontFamily.SelectedItem = propertyValue;

            propertyValue = richTextBoxEditor.Selection.GetPropertyValue(Inline.FontSizeProperty);
            // For a selection with mixed sizes, GetPropertyValue returns
            // DependencyProperty.UnsetValue, whose text is not a number. Any later numeric parse
            // of cmbFontSize.Text, such as the one in cmbFontSize_TextChanged, then fails.
            cmbFontSize.Text = propertyValue.ToString();

            // 檢查RichTextBox中各段的文字大小和各行的圖片大小
            RichTextBox richTextBox = sender as RichTextBox;

            if (richTextBox != null)
            {
                foreach (var block in richTextBox.Document.Blocks)
                {
                    Paragraph paragraph = block as Paragraph;
                    if (paragraph != null)
                    {
                        foreach (var inline in paragraph.Inlines)
                        {
                            // 處理其他類型的 inline

                            InlineUIContainer imageContainer = inline as InlineUIContainer;
                            if (imageContainer != null)
                            {
                                Image image = imageContainer.Child as Image;
                                if (image != null)
                                {
                                    BitmapImage bitmapImage = image.Source as BitmapImage;
                                    if (bitmapImage != null)
                                    {
                                        // 假设您要将图片大小调整为固定的 240x240
                                        double maxWidth = 240;
                                        double maxHeight = 240;

                                        // The smaller of the two ratios is used, so small images
                                        // are enlarged too. Example: 800 × 400 gives ratios 0.3
                                        // and 0.6, so 0.3 and a 240 × 120 image. 120 × 60 gives
                                        // ratio 2 and the same 240 × 120.
                                        double ratioX = (double)maxWidth / bitmapImage.PixelWidth;
                                        double ratioY = (double)maxHeight / bitmapImage.PixelHeight;

                                        double ratio = Math.Min(ratioX, ratioY);

                                        double newWidth = bitmapImage.PixelWidth * ratio;
                                        double newHeight = bitmapImage.PixelHeight * ratio;

                                        image.Width = newWidth;
                                        image.Height = newHeight;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }



        /// <summary>
        /// Alternative paste check that cancels plain text longer than 1100 characters and reports
        /// it in a message box. The constructor attaches richTextBoxEditor_Pasting, not this
        /// handler.
        /// </summary>
        private void richTextBoxEditor_Pasting0(object sender, DataObjectPastingEventArgs e)
        {
            // Check if the sender is a RichTextBox
            if (sender is RichTextBox richTextBox)
            {
                // Specify the maximum allowed length
                int maxLength = 1100;

                // Check if data is being pasted and the length exceeds the limit
                if (e.DataObject.GetDataPresent(DataFormats.Text) &&
                    (e.DataObject.GetData(DataFormats.Text) as string).Length > maxLength)
                {
                    // Cancel the pasting operation
                    e.CancelCommand();

                    // Show a message box to the user indicating the error
                    MessageBox.Show($"{GallaRo.OEMManager.Current.APP_NAME}: Pasted text exceeds the maximum length of {maxLength} characters.");
                }
            }
        }


        /// <summary>
        /// Blocks pasted bitmaps and any clipboard content without a Text format. Anything that
        /// offers Text, including rich formats that also carry text, is allowed through.
        /// </summary>
        private void richTextBoxEditor_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            if (e.DataObject.GetDataPresent(DataFormats.Bitmap))
            {
                e.CancelCommand(); // 阻止貼圖（背景圖會被清空）
                return;
            }

            if (!e.DataObject.GetDataPresent(DataFormats.Text))
            {
                e.CancelCommand(); // 阻止其他格式
            }
        }




        /// <summary>
        /// Computes a size that fits 240 × 240 with the aspect ratio kept, truncating to whole
        /// pixels. Examples: 1000 × 500 gives ratio 0.24 and 240 × 120; 333 × 1000 gives 0.24 and
        /// 79 × 240. A bitmap of that size is encoded to PNG and reloaded as a frozen BitmapImage
        /// with OnLoad caching, so the inner stream need not stay open.
        /// </summary>
        private BitmapImage CompressImage(BitmapSource bitmapSource)
        {
            double maxWidth = 240;
            double maxHeight = 240;

            double ratioX = (double)maxWidth / bitmapSource.PixelWidth;
            double ratioY = (double)maxHeight / bitmapSource.PixelHeight;

            double ratio = Math.Min(ratioX, ratioY);

            int newWidth = (int)(bitmapSource.PixelWidth * ratio);
            int newHeight = (int)(bitmapSource.PixelHeight * ratio);

            WriteableBitmap writeableBitmap = new WriteableBitmap(newWidth, newHeight, bitmapSource.DpiX, bitmapSource.DpiY, bitmapSource.Format, null);

            using (var stream = new MemoryStream())
            {
                PngBitmapEncoder encoder = new PngBitmapEncoder
                {
                    Frames = { BitmapFrame.Create(writeableBitmap) }
                };
                encoder.Save(stream);

                BitmapImage compressedImage = new BitmapImage();
                compressedImage.BeginInit();
                compressedImage.CacheOption = BitmapCacheOption.OnLoad;
                compressedImage.StreamSource = new MemoryStream(stream.ToArray());
                compressedImage.EndInit();
                compressedImage.Freeze();

                return compressedImage;
            }
        }


        /// <summary>
        /// Appends the image at the end of the caret's paragraph, not at the caret itself, sized to
        /// its pixel dimensions.
        /// </summary>
        private void InsertImageIntoRichTextBox(BitmapImage compressedImage)
        {
            InlineUIContainer container = new InlineUIContainer(new System.Windows.Controls.Image
            {
                Source = compressedImage,
                Width = compressedImage.PixelWidth,
                Height = compressedImage.PixelHeight
            });

            richTextBoxEditor.CaretPosition.Paragraph.Inlines.Add(container);
        }

        /// <summary>
        /// A single click only records the tile and marks the source as an image. Nothing is saved
        /// or sent until SaveToBUffer_Click runs.
        /// </summary>
        private void RadioButton_Click_BkImg(object sender, RoutedEventArgs e)
        {
            BkInt = 1;
            radioButtonNw = (RadioButton)sender;
        }

        /// <summary>
        /// A double-click records the tile, then saves and sends the memo at once, which also locks
        /// this tile.
        /// </summary>
        private void RadioButton_DoubleClick_BkImg(object sender, RoutedEventArgs e)
        {
            BkInt = 1;
            radioButtonNw = (RadioButton)sender;
            SaveToBUffer_Click(null, null);
        }

        /// <summary>
        /// Records a video tile and marks the source as video, without saving or sending.
        /// </summary>
        private void RadioButton_DoubleClick_BkMp4(object sender, RoutedEventArgs e)
        {
            BkInt = 2;
            radioButtonNw = (RadioButton)sender;
        }

        /// <summary>
        /// BkInt records the source type of the last library click: 1 for an image, 2 for video, 0
        /// for none. It only affects whether SetTileLockState detaches the delete handler.
        /// </summary>
        private int BkInt = 0;
        /// <summary>
        /// Copies imagePath into the resolution's image folder under the same file name,
        /// overwriting any file with that name, and appends a library tile for the copy. With i ==
        /// 1 the tile shows the copied file, decoded fully with OnLoad caching so the file is
        /// released after loading; any other value adds a tile with no picture. A copy failure is
        /// only logged, and the tile still points at the computed destination.
        /// </summary>
        private void Add_Mp4Img(int i)
        {
            string Sourcepath = imagePath;
            string Destinationpath = imagePath;
            string DestinationFolder;

            DestinationFolder = _ImagePath_now;

            GACommonMedia.EnsureDirectoryExists(DestinationFolder);

            try
            {
                // 检查 Destinationpath 是否存在，如果不存在则创建
                if (!Directory.Exists(DestinationFolder))
                {
                    Directory.CreateDirectory(DestinationFolder);
                }

                // 获取 Sourcepath 文件的文件名
                string fileName = Path.GetFileName(Sourcepath);

                // 构造目标文件路径
                Destinationpath = Path.Combine(DestinationFolder, fileName);

                // 执行文件复制操作并覆盖目标文件（如果已存在）
                File.Copy(Sourcepath, Destinationpath, true);
                Console.WriteLine("Image copied successfully.");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
            }

            Image image = new Image();

            if (i == 1)
            {
                BitmapImage bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.UriSource = new Uri(Destinationpath);
                bitmap.EndInit();
                image.Source = bitmap;
            }

            AddBackgroundTile(UniformGrid_Img, image, 1, Destinationpath);
        }

        /// <summary>
        /// Builds a library tile. The outer RadioButton is tagged with the path, and its content is
        /// an 88 × 88 Grid holding the image (at most 80 × 80, uniform stretch) followed by the
        /// small delete button; SetTileLockState depends on that child order. The tile whose path
        /// matches strMemoBGImageFile, compared trimmed and case-insensitively, starts locked and
        /// becomes radioButtonOd. With i == 1 the click, double-click and delete handlers are
        /// attached.
        /// </summary>
        private void AddBackgroundTile(UniformGrid u, Image image, int i, string Pn, bool b = false)
        {
            RadioButton radioButton = new RadioButton();
            radioButton.Style = (Style)(this.FindResource("RadioButton-LCD-LISTImage"));
            radioButton.Tag = Pn;
            // Default_ anywhere in the path marks a built-in wallpaper, and its delete button gets
            // the empty style.
            bool isDefault = Pn.IndexOf("Default_") == -1 ? false : true;
            if (i == 1)
            {
                radioButton.Click += RadioButton_Click_BkImg;
                radioButton.MouseDoubleClick += RadioButton_DoubleClick_BkImg;
            }

            RadioButton radioButtond = new RadioButton();
            radioButtond.Style = (Style)(this.FindResource("RadioButton-LCD-LISTImageDelete"));
            radioButtond.Tag = Pn;
            if (isDefault)
            {
                radioButtond.Style = (Style)(this.FindResource("RadioButton-LCD-LISTImageDeleteNull"));
            }
            if (i == 1)
            {
                // Default tiles still get the delete handler. RadioButton_Click_DeleteImg itself
                // refuses files whose name starts with Default_.
                radioButtond.Click += RadioButton_Click_DeleteImg;
            }

            // LCD change green button display
            if (radioButtond.Tag.ToString().Trim().Equals(strMemoBGImageFile.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                radioButtond.Style = (Style)(this.FindResource("RadioButton-LCD-LISTImageLock"));
                // Detaching right after attaching leaves the current background's tile with no
                // delete action.
                radioButtond.Click -= RadioButton_Click_DeleteImg;
                radioButtonOd = radioButton;
            }

            image.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            image.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            image.Stretch = System.Windows.Media.Stretch.Uniform;
            image.MaxWidth = 80;
            image.MaxHeight = 80;

            Grid grid = new Grid();
            grid.Width = 88;
            grid.Height = 88;

            grid.Children.Add(image);
            grid.Children.Add(radioButtond);

            radioButton.Content = grid;
            u.Children.Add(radioButton);
        }

        #region FindPage_Img region

        /// <summary>
        /// Deletes a library file and rebuilds the library. This guard checks for the Default_
        /// prefix in the file name, while AddBackgroundTile marks defaults by Default_ anywhere in
        /// the path. Emptying imageFiles lets FindPage_Img pass its guard. The grid is cleared
        /// before the delete, so no tile still refers to the removed file.
        /// </summary>
        public void RadioButton_Click_DeleteImg(object sender, RoutedEventArgs e)
        {
            string F_Path = ((RadioButton)sender).Tag.ToString();
            if (!Path.GetFileName(F_Path).StartsWith("Default_"))
            {
                imageFiles = new string[] { };
                UniformGrid_Img.Children.Clear();
                File.Delete(F_Path);
                FindPage_Img();
            }
        }

        #region BgColor fun

        /// <summary>
        /// Path that SaveLastMemo writes.
        /// </summary>
        private string strLastMemoFile;

        #endregion
        /// <summary>
        /// FindPage_Img reloads only while this array is empty, and RadioButton_Click_DeleteImg
        /// empties it before rebuilding.
        /// </summary>
        private string[] imageFiles = new string[] { };
        /// <summary>
        /// radioButtonNw is the tile clicked last; radioButtonOd is the tile currently shown as
        /// locked.
        /// </summary>
        private RadioButton radioButtonNw = null;
        private RadioButton radioButtonOd;
        /// <summary>
        /// Reloads the thumbnail library from the resolution's image folder unless imageFiles holds
        /// entries. StartCreateImageThumbnailList is async void, so the stopwatch measures only the
        /// part that runs before its first await, not the thumbnail loading.
        /// </summary>
        public void FindPage_Img()
        {
            if (imageFiles.Length != 0) return;

            Stopwatch stopwatch = Stopwatch.StartNew();

            StartCreateImageThumbnailList(_ImagePath_now, _LcdUIImageCollection_now, _LcdUIImageCache_now);

            // 停止計時
            stopwatch.Stop();

            // 顯示耗時
            Console.WriteLine($"Memo:FindPage_Img() Execution time: {stopwatch.ElapsedMilliseconds} Milliseconds");
        }
        #endregion

        #region FindPage_ImgVideo

        #region Img VideoLibrary click event

        /// <summary>
        /// Shows or hides the colour picker panel.
        /// </summary>
        private void ToggleColorPicker(object sender, RoutedEventArgs e)
        {
            if (this.Note_Text_ColorPickerBtn.Visibility == Visibility.Collapsed)
            {
                this.Note_Text_ColorPickerBtn.Visibility = Visibility.Visible;
            }
            else
            {
                this.Note_Text_ColorPickerBtn.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Applies the clicked swatch's solid background colour to the selected text, then shows it
        /// in the preview swatches and the three sliders. Tags are set before Values because each
        /// slider's ValueChanged handler reads all three Tags; setting Value first would mix the
        /// new channel with old ones. Swatches without a SolidColorBrush background are ignored.
        /// </summary>
        private void ColorBlock_MouseDown(object sender, RoutedEventArgs e)
        {
            RadioButtonColorBlock SelectedColor = sender as RadioButtonColorBlock;

            if (SelectedColor != null)
            {
                SolidColorBrush solidColorBrush = SelectedColor.Background as SolidColorBrush;
                if (solidColorBrush != null)
                {
                    Color newColor = solidColorBrush.Color;

                    // Store the selected text range
                    TextRange selectedTextRange = new TextRange(richTextBoxEditor.Selection.Start, richTextBoxEditor.Selection.End);

                    // Apply the new foreground color to the selected text range
                    selectedTextRange.ApplyPropertyValue(TextElement.ForegroundProperty, new SolidColorBrush(newColor));

                    // Update UI elements with the selected color
                    ColorPickerShow.Background = new SolidColorBrush(newColor);
                    ColorPickerShow_Text.Background = new SolidColorBrush(newColor);
                    Note_Slider_Color3_R.Tag = newColor.R;
                    Note_Slider_Color3_G.Tag = newColor.G;
                    Note_Slider_Color3_B.Tag = newColor.B;
                    Note_Slider_Color3_R.Value = newColor.R;
                    Note_Slider_Color3_G.Value = newColor.G;
                    Note_Slider_Color3_B.Value = newColor.B;
                }
            }
        }


        /// <summary>
        /// Keeps the custom-colour preview in step with the sliders. The moved slider's rounded
        /// value goes into its Tag, then all three Tags build the colour. Only the preview swatches
        /// change; text colour is applied through ColorBlock_MouseDown. The null checks cover
        /// ValueChanged firing while XAML is still creating the sliders. Example: R 255.4, G 0 and
        /// B 127.6 give Tags 255, 0 and 128 but labels 255, 0 and 127, because the labels truncate.
        /// </summary>
        private void Note_Slider_Color3_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            Slider SelectedValue = sender as Slider;
            if (SelectedValue != null)
            {
                if (SelectedValue != null && (Note_Slider_Color3_R != null) & (Note_Slider_Color3_G != null) & (Note_Slider_Color3_B != null))
                {
                    byte R;
                    byte G;
                    byte B;
                    if (SelectedValue == Note_Slider_Color3_R)
                    {
                        byte Rtag = Convert.ToByte(SelectedValue.Value);
                        SelectedValue.Tag = Rtag;
                    }
                    else if (SelectedValue == Note_Slider_Color3_G)
                    {
                        byte Gtag = Convert.ToByte(SelectedValue.Value);
                        SelectedValue.Tag = Gtag;
                    }
                    else if (SelectedValue == Note_Slider_Color3_B)
                    {
                        byte Btag = Convert.ToByte(SelectedValue.Value);
                        SelectedValue.Tag = Btag;
                    }

                    R = Convert.ToByte(Note_Slider_Color3_R.Tag);
                    G = Convert.ToByte(Note_Slider_Color3_G.Tag);
                    B = Convert.ToByte(Note_Slider_Color3_B.Tag);

                    var color1 = new SolidColorBrush(Color.FromRgb(R, G, B));
                    ColorPickerShow.Background = color1;
                    ColorPickerShow_Text.Background = color1;

                    Note_Color3_H_ValueChanged.Text = ((int)Note_Slider_Color3_R.Value).ToString();
                    Note_Color3_S_ValueChanged.Text = ((int)Note_Slider_Color3_G.Value).ToString();
                    Note_Color3_V_ValueChanged.Text = ((int)Note_Slider_Color3_B.Value).ToString();
                }
            }
        }

        /// <summary>
        /// Last tab clicked. Starting with a fresh TabItem makes the first click on any tab count
        /// as a change.
        /// </summary>
        private TabItem tabItem = new TabItem();

        /// <summary>
        /// Repeated clicks on the same tab do nothing. Switching to a tab whose Tag is 0 reloads
        /// the image library.
        /// </summary>
        private void TabItem_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (tabItem == (TabItem)sender) return;
            tabItem = (TabItem)sender;
            if (Convert.ToInt32(((TabItem)sender).Tag) == 0)
            {
                FindPage_Img();
            }
        }
        #endregion



        #endregion


        /// <summary>
        /// Right-click menu on the editor grid. Save to Image writes the preview as a PNG file, and
        /// Show to Screen sends it to the LCD.
        /// </summary>
        private void SetupContextMenu()
        {
            // Create a new context menu
            ContextMenu contextMenu = new ContextMenu();

            // Define menu items
            MenuItem saveToImageItem = new MenuItem { Header = "Save to Image" };
            saveToImageItem.Click += SaveImage_Click;
            contextMenu.Items.Add(saveToImageItem);

            MenuItem showToScreenItem = new MenuItem { Header = "Show to Screen" };
            showToScreenItem.Click += ShowImage_Click;
            contextMenu.Items.Add(showToScreenItem);

            // Attach the context menu to the resizable grid
            resizableGrid.ContextMenu = contextMenu;
        }

        /// <summary>
        /// Same render-and-send as the overlay step in RichTextBoxReview, with needUpdate true, but
        /// the background is left unchanged.
        /// </summary>
        private async void ShowImage_Click(object sender, RoutedEventArgs e)
        {
            byte[] imgBuffer = await GetMemoPreviewToImageBytesAsync();
            SendImageToLCD(imgBuffer, true);
        }

        #region generate filename
        /// <summary>
        /// Builds the name from the local time to the second, as Image_yyyyMMdd_HHmmss.png. Two
        /// calls within the same second return the same name.
        /// </summary>
        private string GenerateFileName()
        {
            return $"Image_{DateTime.Now:yyyyMMdd_HHmmss}.png";
        }

        /// <summary>
        /// Measure and Arrange use the canvas's current actual size before rendering, so the bitmap
        /// shows its current layout. A canvas that has not been laid out has zero size.
        /// </summary>
        private void SaveCanvasToFile(Canvas canvas, string filePath)
        {
            try
            {
                double width = canvas.ActualWidth;
                double height = canvas.ActualHeight;

                RenderTargetBitmap renderTargetBitmap = new RenderTargetBitmap((int)width, (int)height, 96d, 96d, System.Windows.Media.PixelFormats.Pbgra32);
                canvas.Measure(new System.Windows.Size(width, height));
                canvas.Arrange(new Rect(new System.Windows.Size(width, height)));
                renderTargetBitmap.Render(canvas);

                BitmapEncoder encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(renderTargetBitmap));

                using (FileStream fileStream = new FileStream(filePath, FileMode.Create))
                {
                    encoder.Save(fileStream);
                }

                MessageBox.Show(GallaRo.OEMManager.Current.APP_NAME + ": Image saved successfully.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(GallaRo.OEMManager.Current.APP_NAME + ": Failed to save image: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Image.Source must be a BitmapSource. Any other source throws on the cast, and the error
        /// is reported in the message box.
        /// </summary>
        private void SaveImageToFile(Image image, string filePath)
        {
            try
            {
                BitmapSource bitmapSource = (BitmapSource)image.Source;

                BitmapEncoder encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmapSource));

                using (FileStream fileStream = new FileStream(filePath, FileMode.Create))
                {
                    encoder.Save(fileStream);
                }

                MessageBox.Show(GallaRo.OEMManager.Current.APP_NAME + ": Image saved successfully.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(GallaRo.OEMManager.Current.APP_NAME + ": Failed to save image: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        #endregion

        #region PicturesLibrary thumbnail
        #region PicturesLibrary2
        /// <summary>
        /// Builds the library in two passes. File names are gathered off the UI thread and
        /// duplicates removed. Pass one clears the grid and adds a tile per file on the UI thread,
        /// reusing cached ImageData by path and showing an already decoded thumbnail at once. Pass
        /// two decodes the missing thumbnails on worker threads, at most five at a time, and swaps
        /// each tile's picture. The method is async void, so callers cannot await it or see its
        /// exceptions, such as a missing folder.
        /// </summary>
        private async void StartCreateImageThumbnailList(string folderPath, ObservableCollection<ImageData> imageCollection, Dictionary<string, ImageData> imageCache)
        {
            // Supported image file extensions
            string[] supportedExtensions = new[] { "*.png", "*.jpg", "*.jpeg", "*.bmp" };

            // Combine file lists from all supported extensions and remove duplicates
            var files = await Task.Run(() => supportedExtensions
                .SelectMany(ext => Directory.EnumerateFiles(folderPath, ext, SearchOption.TopDirectoryOnly))
                .Distinct()
                .ToList());

            // Clear the imageCollection
            await Dispatcher.InvokeAsync(() =>
            {
                // Clearing the grid drops every tile, including the locked one. AddBackgroundTile
                // marks again the tile whose path matches strMemoBGImageFile.
                imageCollection.Clear();
                UniformGrid_Img.Children.Clear();
            });

            Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: Memo: StartCreateImageThumbnailList: Found {files.Count} files in {folderPath}");

            // 使用一個預設的縮略圖作為佔位符（例如從應用程式資源中載入）
            // 確保 "pack://application:,,,/Img/Common/IMG_placeholder.png" 檔案存在且可訪問
            var placeholderImageSource = new BitmapImage(new Uri("pack://application:,,,/Img/Common/IMG_placeholder.png"));

            // Track processed files to avoid duplicates
            var processedFiles = new HashSet<string>();

            // 第一步：初始化所有圖片數據（不包含圖片數據）
            foreach (var file in files)
            {
                // processedFiles repeats the Distinct filter, so a path seen twice is handled
                // once.
                if (!processedFiles.Add(file))
                    continue;

                // 檢查 ImageData 是否已經在快取中，如果沒有則創建並添加到快取
                if (!imageCache.TryGetValue(file, out var imageData))
                {
                    imageData = new ImageData
                    {
                        ImagePath = file,
                        IsDataLoaded = false,
                        Thumbnail = placeholderImageSource // <--- 設置初始顯示為佔位符
                    };
                    imageCache[file] = imageData;
                }

                await Dispatcher.InvokeAsync(() =>
                {
                    // 檢查 UI 中是否已存在此圖片，若無則創建一個 RadioButton 並添加
                    var existingRadioButton = UniformGrid_Img.Children
                        .OfType<RadioButton>()
                        .FirstOrDefault(rb => rb.Tag as string == file);

                    if (existingRadioButton == null)
                    {
                        var image = new Image();
                        image.Source = imageData.IsDataLoaded ? imageData.Thumbnail : placeholderImageSource; // <--- 使用佔位符
                        image.Stretch = System.Windows.Media.Stretch.Uniform;

                        AddBackgroundTile(UniformGrid_Img, image, 1, file);
                    }
                    else if (imageData.IsDataLoaded)
                    {
                        // 如果數據已加載（例如從快取返回），直接更新圖片
                        if (existingRadioButton.Content is Grid grid && grid.Children.Count > 0)
                        {
                            var imgControl = grid.Children.OfType<Image>().FirstOrDefault();
                            if (imgControl != null)
                            {
                                imgControl.Source = imageData.Thumbnail;
                            }
                        }
                    }

                    if (!imageCollection.Contains(imageData)) // 避免重複添加
                    {
                        imageCollection.Add(imageData);
                    }
                });
            }

            // 第二步：以最優策略加載每個圖片的實際數據
            const int maxParallelTasks = 5; // 同時處理的圖片數量
            // Limits concurrent decodes to five. Release in finally frees the slot even when the
            // load or the UI update throws.
            var semaphore = new SemaphoreSlim(maxParallelTasks);

            var tasks = files.Select(async file =>
            {
                await semaphore.WaitAsync();
                try
                {
                    // Only entries not yet loaded are decoded. LoadImageFile also queues its own
                    // tile update. The update below runs after it returns and sets the same
                    // thumbnail, or the failure placeholder when decoding failed, since the
                    // failure path sets Thumbnail but leaves IsDataLoaded false.
                    if (imageCache.TryGetValue(file, out var imageCacheItem) && !imageCacheItem.IsDataLoaded)
                    {
                        // 使用 Task.Run 在背景執行緒上加載實際的縮略圖
                        await Task.Run(() => LoadImageFile(file, imageCacheItem, 80));

                        // 第三步：更新對應的 RadioButton 圖片為實際縮略圖
                        try
                        {
                            await Dispatcher.InvokeAsync(() =>
                            {
                                var radioButton = UniformGrid_Img.Children
                                    .OfType<RadioButton>()
                                    .FirstOrDefault(rb => rb.Tag as string == file);

                                if (radioButton != null)
                                {
                                    if (radioButton.Content is Grid grid && grid.Children.Count > 0)
                                    {
                                        var imgControl = grid.Children.OfType<Image>().FirstOrDefault();
                                        if (imgControl != null)
                                        {
                                            imgControl.Source = imageCacheItem.Thumbnail; // 更新 UI
                                        }
                                    }

                                    radioButton.ToolTip = $"Filename: {System.IO.Path.GetFileName(file)}\n" +
                                                          $"Dimensions: {imageCacheItem.Dimensions.Item1}x{imageCacheItem.Dimensions.Item2}";
                                }
                            });
                        }
                        catch (InvalidOperationException ex) when (ex.Message.Contains("WPF element with Uid"))
                        {
                            // 記錄某個項目在我們嘗試更新時不存在/不可見。
                            Debug.WriteLine($"WARNING: Caught specific UI element 'Uid' not found error for {file}. " +
                                            $"This usually means the UI item is not yet generated or has been virtualized. Skipping UI update. Error: {ex.Message}");
                            // 不要重新拋出異常，讓迴圈繼續處理其他檔案。
                        }
                        catch (Exception ex)
                        {
                            // 捕獲在 Dispatcher.InvokeAsync 內部發生的其他非預期異常
                            Debug.WriteLine($"WARNING: General error updating UI for {file}: {ex.Message}");
                        }
                    }
                }
                finally
                {
                    semaphore.Release();
                }
            });
            // Waits until every file's task has finished before logging completion.
            await Task.WhenAll(tasks); // 等待個任務完成
            Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: Memo: StartCreateImageThumbnailList: All files processed.");
        }
        #endregion

        #region PicturesLibrary1
        /// <summary>
        /// Sequential variant: files are listed and thumbnails decoded one by one on the calling
        /// thread, without removing duplicates. An unloaded entry gets a placeholder tile and is
        /// decoded synchronously. An entry already loaded gets its tile from the cached thumbnail
        /// in the else branch.
        /// </summary>
        private async void StartCreateImageThumbnailList0(string folderPath, ObservableCollection<ImageData> imageCollection, Dictionary<string, ImageData> imageCache)
        {
            // Supported image file extensions
            string[] supportedExtensions = new[] { "*.png", "*.jpg", "*.jpeg", "*.bmp" };
            // Combine file lists from all supported extensions
            var files = supportedExtensions
                .SelectMany(ext => Directory.EnumerateFiles(folderPath, ext, SearchOption.TopDirectoryOnly))
                .ToList();

            // Clear the imageCollection
            await Dispatcher.InvokeAsync(() =>
            {
                imageCollection.Clear();
                UniformGrid_Img.Children.Clear();
            });

            Console.WriteLine($"Memo:StartCreateImageThumbnailList(): Find:{folderPath} : count: {files.Count}");
            foreach (var file in files)
            {
                // Check if ImageData is already in the cache, if not, create and add it to the cache
                if (!imageCache.TryGetValue(file, out var imageData))
                {
                    imageData = new ImageData
                    {
                        ImagePath = file,
                        IsDataLoaded = false
                    };
                    imageCache[file] = imageData;
                }

                if (imageCache[file].IsDataLoaded == false)
                {
                    var image = new Image();
                    // 使用一個預設的縮略圖作為佔位符（例如從應用程式資源中載入）
                    image.Source = new BitmapImage(new Uri("pack://application:,,,/Img/Common/IMG_placeholder.png"));

                    AddBackgroundTile(UniformGrid_Img, image, 1, file);
                }

                await Dispatcher.InvokeAsync(() =>
                {
                    imageCollection.Add(imageData);
                });

                if (imageCache[file].IsDataLoaded == false)
                {
                    LoadImageFile(file, imageCache[file], 80);
                }
                else
                {
                    var image = new Image();
                    image.Source = imageCache[file].Thumbnail;
                    AddBackgroundTile(UniformGrid_Img, image, 1, file);
                }
            }
        }
        #endregion

        /// <summary>
        /// Decodes a thumbnail no larger than maxDimension on either side and stores it in the
        /// cache item. The original size comes from System.Drawing, and the ratio is the smaller of
        /// the two bounds. Example: 1920 × 1080 at 80 gives min(0.0417, 0.0741), so 80 × 45.
        /// Freezing lets a thumbnail built on a worker thread be used on the UI thread. Success
        /// marks the item loaded and queues a tile and tooltip update.
        /// </summary>
        private void LoadImageFile(string filePath, ImageData imageCacheItem, int maxDimension = 80)
        {
            int originalWidth;
            int originalHeight;
            double ratio;
            int newWidth;
            int newHeight;
            BitmapImage thumbnailBitmapImage; // 明確是縮略圖的 BitmapImage

            try
            {
                // 1. 獲取原始圖片尺寸 (保持不變)
                using (var originalImageStream = System.Drawing.Image.FromFile(filePath))
                {
                    originalWidth = originalImageStream.Width;
                    originalHeight = originalImageStream.Height;
                }

                // 2. 計算新尺寸 (保持不變)
                ratio = Math.Min((double)maxDimension / originalWidth, (double)maxDimension / originalHeight);
                newWidth = (int)(originalWidth * ratio);
                newHeight = (int)(originalHeight * ratio);

                // 3. 創建解碼後的 BitmapImage (最關鍵的部分)
                thumbnailBitmapImage = new BitmapImage();
                thumbnailBitmapImage.BeginInit();

                // 確保 UriSource 被設置在 DecodePixelWidth/Height 之前
                thumbnailBitmapImage.UriSource = new Uri(filePath);

                // 設置目標解碼尺寸
                thumbnailBitmapImage.DecodePixelWidth = newWidth;
                thumbnailBitmapImage.DecodePixelHeight = newHeight;

                // 實用的選項 (建議保留 OnLoad 和 PreservePixelFormat)
                thumbnailBitmapImage.CacheOption = BitmapCacheOption.OnLoad; // 加載後立即解碼
                thumbnailBitmapImage.CreateOptions = BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile; // 較快的創建方式

                thumbnailBitmapImage.EndInit();
                thumbnailBitmapImage.Freeze(); // 允許在不同線程中安全使用

                // 現在，thumbnailBitmapImage 包含的是**解碼後的縮略圖數據**
                // 我們直接使用計算出來的 newWidth 和 newHeight。

                imageCacheItem.Thumbnail = thumbnailBitmapImage;
                // Dimensions records the requested decode size, which the tooltip then shows.
                imageCacheItem.Dimensions = (newWidth, newHeight); // 使用我們計算的最終尺寸
                imageCacheItem.IsDataLoaded = true;

                Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: LoadImageFile({filePath}) : Success to get image data ({newWidth}x{newHeight})");

                // 4. 在 UI 線程上更新 RadioButton 的圖片和工具提示
                this.Dispatcher.InvokeAsync(() =>
                {
                    var radioButton = UniformGrid_Img.Children
                        .OfType<RadioButton>()
                        .FirstOrDefault(rb => rb.Tag as string == filePath);

                    if (radioButton != null)
                    {
                        var imgControl = (radioButton.Content as Grid)?.Children.OfType<Image>().FirstOrDefault();
                        if (imgControl != null)
                        {
                            imgControl.Source = imageCacheItem.Thumbnail;
                        }

                        radioButton.ToolTip = $"Filename: {System.IO.Path.GetFileName(filePath)}\n" +
                                              $"Dimensions: {imageCacheItem.Dimensions.Item1}x{imageCacheItem.Dimensions.Item2}";
                    }
                });
            }
            catch (Exception ex)
            {
                Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: LoadImageFile({filePath}) : Failed to load image: " + ex.Message);
                // 錯誤時，也需要在 UI 線程上設置一個明確的錯誤佔位符
                this.Dispatcher.Invoke(() =>
                {
                    BitmapImage errorBitmap = new BitmapImage();
                    errorBitmap.BeginInit();
                    errorBitmap.UriSource = new Uri("pack://application:,,,/Img/Common/FAIL_placeholder.png");
                    errorBitmap.CacheOption = BitmapCacheOption.OnLoad;
                    errorBitmap.EndInit();
                    errorBitmap.Freeze();
                    imageCacheItem.Thumbnail = errorBitmap;
                    // 此時不設置 Dimensions，保持默認或設置為錯誤佔位符的尺寸
                });
            }
        }
        /// <summary>
        /// Variant with a default bound of 100. It reads the source size from a BitmapImage decoded
        /// with a 1 × 1 target instead of System.Drawing, and stores the thumbnail's own PixelWidth
        /// and PixelHeight as Dimensions.
        /// </summary>
        private void LoadImageFile1(string filePath, ImageData imageCacheItem, int maxDimension = 100)
        {
            int originalWidth;
            int originalHeight;
            double ratio;
            int newWidth;
            int newHeight;

            try
            {
                // --- 第一步：快速獲取原始圖片尺寸 (在背景線程上運行) ---
                BitmapImage tempBitmap = new BitmapImage();
                tempBitmap.BeginInit();
                tempBitmap.UriSource = new Uri(filePath);
                tempBitmap.CacheOption = BitmapCacheOption.OnLoad; // 立即加載，這樣我們可以獲取尺寸
                tempBitmap.DecodePixelWidth = 1;
                tempBitmap.DecodePixelHeight = 1;
                tempBitmap.EndInit();

                originalWidth = tempBitmap.PixelWidth;
                originalHeight = tempBitmap.PixelHeight;

                // --- 第二步：根據原始尺寸計算所需的縮略圖尺寸 (在背景線程上運行) ---
                ratio = Math.Min((double)maxDimension / originalWidth, (double)maxDimension / originalHeight);
                newWidth = (int)(originalWidth * ratio);
                newHeight = (int)(originalHeight * ratio);

                // --- 第三步：創建實際的縮略圖 BitmapImage (在背景線程上運行) ---
                BitmapImage thumbnailBitmapImage = new BitmapImage();
                thumbnailBitmapImage.BeginInit();
                thumbnailBitmapImage.UriSource = new Uri(filePath);
                thumbnailBitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                thumbnailBitmapImage.CreateOptions = BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile;
                thumbnailBitmapImage.DecodePixelWidth = newWidth; // 指定目標寬度用於解碼
                thumbnailBitmapImage.DecodePixelHeight = newHeight; // 指定目標高度用於解碼
                thumbnailBitmapImage.EndInit();
                thumbnailBitmapImage.Freeze(); // 允許圖片在不同線程中安全使用

                imageCacheItem.Thumbnail = thumbnailBitmapImage;
                imageCacheItem.Dimensions = (thumbnailBitmapImage.PixelWidth, thumbnailBitmapImage.PixelHeight);
                imageCacheItem.IsDataLoaded = true;

                Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: LoadImageFile({filePath}) : Success to get image data ({thumbnailBitmapImage.PixelWidth}x{thumbnailBitmapImage.PixelHeight})");

                // --- 第四步：在 UI 線程上更新 RadioButton 的圖片和工具提示 ---
                this.Dispatcher.InvokeAsync(() =>
                {
                    var radioButton = UniformGrid_Img.Children
                        .OfType<RadioButton>()
                        .FirstOrDefault(rb => rb.Tag as string == filePath);

                    if (radioButton != null)
                    {
                        if (radioButton.Content is Grid grid && grid.Children.Count > 0)
                        {
                            var imgControl = grid.Children.OfType<Image>().FirstOrDefault();
                            if (imgControl != null)
                            {
                                imgControl.Source = imageCacheItem.Thumbnail;
                            }
                        }
                        radioButton.ToolTip = $"Filename: {System.IO.Path.GetFileName(filePath)}\n" +
                                              $"Dimensions: {imageCacheItem.Dimensions.Item1}x{imageCacheItem.Dimensions.Item2}";
                    }
                });
            }
            catch (Exception ex)
            {
                Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: Memo:LoadImageFile({filePath}) : Failed to load image: " + ex.Message);
                this.Dispatcher.Invoke(() =>
                {
                    BitmapImage errorBitmap = new BitmapImage();
                    errorBitmap.BeginInit();
                    errorBitmap.UriSource = new Uri("pack://application:,,,/Img/Common/FAIL_placeholder.png");
                    errorBitmap.EndInit();
                    imageCacheItem.Thumbnail = errorBitmap;
                });
            }
        }
        /// <summary>
        /// Variant that decodes the whole source once only to read its size, then decodes it again
        /// at the thumbnail size. On failure it also switches the tile to the placeholder itself,
        /// inside Dispatcher.Invoke.
        /// </summary>
        private void LoadImageFile0(string filePath, ImageData imageCacheItem, int maxDimension = 100)
        {
            try
            {
                // --- 第一步：獲取原始圖片尺寸 (在背景線程上運行) ---
                BitmapImage tempBitmap = new BitmapImage();
                tempBitmap.BeginInit();
                tempBitmap.UriSource = new Uri(filePath);
                // 設置 CacheOption 為 OnLoad 確保在初始化時就獲取到尺寸
                tempBitmap.CacheOption = BitmapCacheOption.OnLoad;
                tempBitmap.EndInit();

                int originalWidth = tempBitmap.PixelWidth;
                int originalHeight = tempBitmap.PixelHeight;

                // --- 第二步：根據原始尺寸計算所需的縮略圖尺寸 (在背景線程上運行) ---
                double ratio = Math.Min((double)maxDimension / originalWidth, (double)maxDimension / originalHeight);
                int newWidth = (int)(originalWidth * ratio);
                int newHeight = (int)(originalHeight * ratio);

                // --- 第三步：創建實際的縮略圖 BitmapImage (在背景線程上運行) ---
                BitmapImage thumbnailBitmapImage = new BitmapImage();
                thumbnailBitmapImage.BeginInit();
                thumbnailBitmapImage.UriSource = new Uri(filePath);
                thumbnailBitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                thumbnailBitmapImage.DecodePixelWidth = newWidth; // 設置解碼時的寬度
                thumbnailBitmapImage.DecodePixelHeight = newHeight; // 設置解碼時的高度
                thumbnailBitmapImage.EndInit();
                thumbnailBitmapImage.Freeze(); // 允許圖片在不同線程中安全使用

                // 再次獲取縮略圖的實際像素尺寸，確保準確性
                int thumbnailActualWidth = thumbnailBitmapImage.PixelWidth;
                int thumbnailActualHeight = thumbnailBitmapImage.PixelHeight;

                imageCacheItem.Thumbnail = thumbnailBitmapImage;
                imageCacheItem.Dimensions = (thumbnailActualWidth, thumbnailActualHeight);
                imageCacheItem.IsDataLoaded = true;

                Console.WriteLine($"LoadImageFile({filePath}) : Success to get image data({thumbnailActualWidth}x{thumbnailActualHeight})");

                // --- 第四步：在 UI 線程上更新 RadioButton 的圖片和工具提示 ---
                this.Dispatcher.InvokeAsync(() =>
                {
                    var radioButton = UniformGrid_Img.Children
                        .OfType<RadioButton>()
                        .FirstOrDefault(rb => rb.Tag as string == filePath);

                    if (radioButton != null)
                    {
                        if (radioButton.Content is Grid grid && grid.Children.Count > 0)
                        {
                            var imgControl = grid.Children.OfType<Image>().FirstOrDefault();
                            if (imgControl != null)
                            {
                                imgControl.Source = imageCacheItem.Thumbnail;
                            }
                        }
                        radioButton.ToolTip = $"Filename: {System.IO.Path.GetFileName(filePath)}\n" +
                                              $"Dimensions: {imageCacheItem.Dimensions.Item1}x{imageCacheItem.Dimensions.Item2}";
                    }
                });
            }
            catch (Exception ex)
            {
                Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: Memo:LoadImageFile({filePath}) :Failed to load image: " + ex.Message);
                this.Dispatcher.Invoke(() =>
                {
                    BitmapImage errorBitmap = new BitmapImage();
                    errorBitmap.BeginInit();
                    errorBitmap.UriSource = new Uri("pack://application:,,,/Img/Common/FAIL_placeholder.png");
                    errorBitmap.EndInit();
                    imageCacheItem.Thumbnail = errorBitmap;

                    var radioButton = UniformGrid_Img.Children
                        .OfType<RadioButton>()
                        .FirstOrDefault(rb => rb.Tag as string == filePath);

                    if (radioButton != null)
                    {
                        if (radioButton.Content is Grid grid && grid.Children.Count > 0)
                        {
                            var imgControl = grid.Children.OfType<Image>().FirstOrDefault();
                            if (imgControl != null)
                            {
                                imgControl.Source = imageCacheItem.Thumbnail;
                            }
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Moves the lock mark to the tile for path s. The remembered locked tile is unlocked
        /// first, then every tile whose Tag equals s is locked. The foreach cast relies on the grid
        /// holding only RadioButtons, which are the only elements AddBackgroundTile adds.
        /// </summary>
        public void BkListIsChecked(string s)
        {
            if (radioButtonOd != null)
            {
                SetTileLockState(radioButtonOd, 1);//red remove
            }
            foreach (RadioButton item in UniformGrid_Img.Children)
            {
                System.Console.WriteLine($"UniformGrid_Img {item.Tag}");
                // The match is an exact, case-sensitive path comparison, unlike the
                // case-insensitive check in AddBackgroundTile.
                if (item.Tag.Equals(s))
                {
                    SetTileLockState(item, 2);//green lock
                }
            }
        }

        #endregion
    }
}
