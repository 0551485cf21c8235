/*
 * Shows and applies advanced settings for one LCD device, and binds this panel to the main LCD
 * page and resource folders that serve that device. The constructor picks the page by PID, reads
 * the panel size and frame rate for that PID, sizes the preview area and fills the demo-mode list.
 * StartTheme must then be called: it subscribes to device replies and runs LoadSettings, which
 * creates the settings store, restores the saved switch-period and timeout radios, and resends the
 * timeout. Each command to the device goes through the SerialMessenger and is sent only while its
 * Status() is true. Replies arrive in Messenger_DataReceived, which moves the work onto the UI
 * dispatcher and, for a firmware-information reply, parses the first JSON object to update the
 * logo and timeout radios and the version labels.
 */
using HidSharp.Utility;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Collections.ObjectModel;
using SELLANOR.Page.MainLCDDisplay;
using GallaRo;
using DalsaVio;
using MyClassLibrary.LCD;

namespace SELLANOR.Page.MainLCDDisplay
{
    /// <summary>
    /// AdvSetupTheme.xaml 的互動邏輯
    /// </summary>
    public partial class AdvSetupTheme : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Real panel size as last passed to SetLCDSize; the preview controls can be smaller than
        /// this, because SetLCDSize draws three wide panel sizes at 480 wide.
        /// </summary>
        int nLCDDisplayWidth = 480;
        int nLCDDisplayHeight = 480;
        /// <summary>
        /// USB product ID from the constructor, as text such as "B53D"; it picks the main page, the
        /// resolution folder, the panel size and the settings key path.
        /// </summary>
        private string strUSB_pid = "";

        /// <summary>
        /// Style number from the constructor; the constructor uses it to choose the title text and
        /// SetOpen_Brightness_Rotation switches on it to pick the page that receives requests.
        /// </summary>
        private int _Style = 0;
        private int _Mode = 0;
        /// <summary>
        /// Set to ResourceFolder/&lt;resolution&gt;/video and
        /// ResourceFolder/&lt;resolution&gt;/image by both lookup methods, even when no page case
        /// matches.
        /// </summary>
        private string _VideoPath_now = "";
        private string _ImagePath_now = "";

        /// <summary>
        /// After a successful lookup these hold whatever the matched main page's
        /// _LcdUIVideoCollection and _LcdUIVideoCache give; until then they are the empty instances
        /// created here.
        /// </summary>
        public Dictionary<string, VideoData> _LcdUIVideoCache_now = new Dictionary<string, VideoData>();
        public ObservableCollection<VideoData> _LcdUIVideoCollection_now = new ObservableCollection<VideoData>();

        /// <summary>
        /// Neither lookup method reassigns the image pair, so it stays as created here.
        /// </summary>
        public Dictionary<string, ImageData> _LcdUIImageCache_now = new Dictionary<string, ImageData>();
        public ObservableCollection<ImageData> _LcdUIImageCollection_now = new ObservableCollection<ImageData>();

        /// <summary>
        /// Key into Application.Current.Properties for the matched main page; it is set with
        /// nameof, so it equals the page's type name, and it keeps its old value when no case
        /// matches.
        /// </summary>
        private string strMainName = "";

        /// <summary>
        /// Created on the first LoadSettings call; before StartTheme runs it is null, and the radio
        /// handlers then skip saving.
        /// </summary>
        private GACommonRegSettingsManager settingsManager;

        private int currentIndex = 0;

        /// <summary>
        /// Link to the device; it can be null, so every use checks for null and then for Status()
        /// before sending.
        /// </summary>
        private SerialMessenger _messenger;

        private System.Windows.Controls.UserControl userControl;

        /// <summary>
        /// Main LCD pages fetched from Application.Current.Properties; each is looked up only while
        /// its field is null, and once found it is reused by both lookup methods and by
        /// SetOpen_Brightness_Rotation.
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
        /// Names offered in the multi-select popup and the names currently picked; DemoModeList
        /// replaces both collections.
        /// </summary>
        public ObservableCollection<string> Items { get; set; }
        public ObservableCollection<string> SelectedItems { get; set; }

        private bool bEnableChatGPT = false;

        /// <summary>
        /// Real panel size, processing size and frame rate from
        /// DeviceResolutionMap.GetLCDUIResourceByPid, filled in the constructor; the 480 and 60
        /// defaults apply only until then.
        /// </summary>
        private double nRealLCDWidth = 480;
        private double nRealLCDHeight = 480;
        private double nProcessWidth = 480;
        private double nProcessHeight = 480;
        private double nFPS = 60.0f;

        /// <summary>
        /// Saved switch period in minutes (0, 1, 2 or 5) and timeout mode (0 to 3); LoadSettings
        /// reads both and falls back to 2 and 0 when nothing is stored.
        /// </summary>
        int SwitchPeriodMinutes = 2;
        int HWTimeOutMode = 0;


        /// <summary>
        /// Resolves the resource folders for pid and binds this panel to the main page that serves
        /// that PID. Each case fetches its page by type name, at most once per field, and then
        /// points the video collection and cache at the page's own members. A PID with no case, or
        /// a page not yet registered, leaves strMainName and the collections as they were, while
        /// the two folders are still updated.
        /// </summary>
        public void GetResourceAndHandle_By_PID(string pid)
        {
            // The same resolution text names the subfolder for both the video and the image
            // resources.
            string resolution = DeviceResolutionMap.GetResolutionByPid(pid);
            _VideoPath_now = Path.Combine(AppLocalPaths.ResourceFolder, resolution, "video");
            _ImagePath_now = Path.Combine(AppLocalPaths.ResourceFolder, resolution, "image");

            switch (pid)
            {
                case "B53D":
                    {
                        strMainName = nameof(ChioneLCDMain);
                        // Checked first, so a page already found by an earlier call or by
                        // SetOpen_Brightness_Rotation is reused without a new lookup.
                        if (chioneLCDMain == null)
                        {
                            // A missing key gives null, which casts to null and leaves the field
                            // empty; an entry of another type would make the cast throw.
                            object ob = System.Windows.Application.Current.Properties[strMainName];
                            chioneLCDMain = (ChioneLCDMain)ob;
                        }
                        // Only a found page replaces the collections; otherwise the previous
                        // binding stays in place.
                        if (chioneLCDMain != null)
                        {
                            _LcdUIVideoCollection_now = chioneLCDMain._LcdUIVideoCollection;
                            _LcdUIVideoCache_now = chioneLCDMain._LcdUIVideoCache;
                        }
                    }
                    break;
                case "B53B":
                    {
                        strMainName = nameof(BoreasLCDMain);
                        if (boreasLCDMain == null)
                        {
                            object ob = System.Windows.Application.Current.Properties[strMainName];
                            boreasLCDMain = (BoreasLCDMain)ob;
                        }
                        if (boreasLCDMain != null)
                        {
                            _LcdUIVideoCollection_now = boreasLCDMain._LcdUIVideoCollection;
                            _LcdUIVideoCache_now = boreasLCDMain._LcdUIVideoCache;
                        }
                    }
                    break;
                case "B547":
                    {
                        strMainName = nameof(AuraLCDMain);
                        if (auraLCDMain == null)
                        {
                            object ob = System.Windows.Application.Current.Properties[strMainName];
                            auraLCDMain = (AuraLCDMain)ob;
                        }
                        if (auraLCDMain != null)
                        {
                            _LcdUIVideoCollection_now = auraLCDMain._LcdUIVideoCollection;
                            _LcdUIVideoCache_now = auraLCDMain._LcdUIVideoCache;
                        }
                    }
                    break;
                // From this case on, each case except B551 also clears the enable flag before its
                // lookup; the first three cases leave it untouched.
                case "B548":
                    {
                        bEnableChatGPT = false;
                        strMainName = nameof(AtlasLCDMain);
                        if (atlasLCDMain == null)
                        {
                            object ob = System.Windows.Application.Current.Properties[strMainName];
                            atlasLCDMain = (AtlasLCDMain)ob;
                        }
                        if (atlasLCDMain != null)
                        {
                            _LcdUIVideoCollection_now = atlasLCDMain._LcdUIVideoCollection;
                            _LcdUIVideoCache_now = atlasLCDMain._LcdUIVideoCache;
                        }
                    }
                    break;
                case "B54C":
                    {
                        bEnableChatGPT = false;
                        strMainName = nameof(ChioneLCD5Main);
                        if (chioneLCD5Main == null)
                        {
                            object ob = System.Windows.Application.Current.Properties[strMainName];
                            chioneLCD5Main = (ChioneLCD5Main)ob;
                        }
                        if (chioneLCD5Main != null)
                        {
                            _LcdUIVideoCollection_now = chioneLCD5Main._LcdUIVideoCollection;
                            _LcdUIVideoCache_now = chioneLCD5Main._LcdUIVideoCache;
                        }
                    }
                    break;
                case "B54B":
                    {
                        bEnableChatGPT = false;
                        strMainName = nameof(ChioneLCD6Main);
                        if (chioneLCD6Main == null)
                        {
                            object ob = System.Windows.Application.Current.Properties[strMainName];
                            chioneLCD6Main = (ChioneLCD6Main)ob;
                        }
                        if (chioneLCD6Main != null)
                        {
                            _LcdUIVideoCollection_now = chioneLCD6Main._LcdUIVideoCollection;
                            _LcdUIVideoCache_now = chioneLCD6Main._LcdUIVideoCache;
                        }
                    }
                    break;
                case "B54F":
                    {
                        bEnableChatGPT = false;
                        strMainName = nameof(ChioneLCD4Main);
                        if (chioneLCD4Main == null)
                        {
                            object ob = System.Windows.Application.Current.Properties[strMainName];
                            chioneLCD4Main = (ChioneLCD4Main)ob;
                        }
                        if (chioneLCD4Main != null)
                        {
                            _LcdUIVideoCollection_now = chioneLCD4Main._LcdUIVideoCollection;
                            _LcdUIVideoCache_now = chioneLCD4Main._LcdUIVideoCache;
                        }
                    }
                    break;
                case "B54E":
                    {
                        bEnableChatGPT = false;
                        strMainName = nameof(AuraLite2LCDMain);
                        if (auraLite2LCDMain == null)
                        {
                            object ob = System.Windows.Application.Current.Properties[strMainName];
                            auraLite2LCDMain = (AuraLite2LCDMain)ob;
                        }
                        if (auraLite2LCDMain != null)
                        {
                            _LcdUIVideoCollection_now = auraLite2LCDMain._LcdUIVideoCollection;
                            _LcdUIVideoCache_now = auraLite2LCDMain._LcdUIVideoCache;
                        }
                    }
                    break;
                case "B550":
                    {
                        bEnableChatGPT = false;
                        strMainName = nameof(AuraKKLCDMain);
                        if (auraKKLCDMain == null)
                        {
                            object ob = System.Windows.Application.Current.Properties[strMainName];
                            auraKKLCDMain = (AuraKKLCDMain)ob;
                        }
                        if (auraKKLCDMain != null)
                        {
                            _LcdUIVideoCollection_now = auraKKLCDMain._LcdUIVideoCollection;
                            _LcdUIVideoCache_now = auraKKLCDMain._LcdUIVideoCache;
                        }
                    }
                    break;
                case "B551":
                    {
                        strMainName = nameof(AIAuraLCDMain);
                        if (AIauraLCDMain == null)
                        {
                            object ob = System.Windows.Application.Current.Properties[strMainName];
                            AIauraLCDMain = (AIAuraLCDMain)ob;
                        }
                        if (AIauraLCDMain != null)
                        {
                            _LcdUIVideoCollection_now = AIauraLCDMain._LcdUIVideoCollection;
                            _LcdUIVideoCache_now = AIauraLCDMain._LcdUIVideoCache;
                        }
                    }
                    break;
                // Any other PID, the constructor's empty default included, changes nothing beyond
                // the two folders.
                default:
                    break;
            }
        }

        /// <summary>
        /// Does the same lookup as GetResourceAndHandle_By_PID but keyed on style number. Style 8
        /// also branches on the mode argument.
        /// </summary>
        public void GetResourceAndHandle_By_StyleAndID(int style, int mode, string pid)
        {
            // The folders still follow the PID, not the style, so they are set from pid even when
            // style selects a different page.
            string resolution = DeviceResolutionMap.GetResolutionByPid(pid);
            _VideoPath_now = Path.Combine(AppLocalPaths.ResourceFolder, resolution, "video");
            _ImagePath_now = Path.Combine(AppLocalPaths.ResourceFolder, resolution, "image");

            switch (style)
            {
                // Styles 1 to 7 and 9 pick the same pages as PIDs B53D, B53B, B547, B548, B54C,
                // B54B, B54F and B551 in GetResourceAndHandle_By_PID.
                case 1:
                    {
                        strMainName = nameof(ChioneLCDMain);
                        if (chioneLCDMain == null)
                        {
                            object ob = System.Windows.Application.Current.Properties[strMainName];
                            chioneLCDMain = (ChioneLCDMain)ob;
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
                            object ob = System.Windows.Application.Current.Properties[strMainName];
                            boreasLCDMain = (BoreasLCDMain)ob;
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
                            object ob = System.Windows.Application.Current.Properties[strMainName];
                            auraLCDMain = (AuraLCDMain)ob;
                        }
                        if (auraLCDMain != null)
                        {
                            _LcdUIVideoCollection_now = auraLCDMain._LcdUIVideoCollection;
                            _LcdUIVideoCache_now = auraLCDMain._LcdUIVideoCache;
                        }
                    }
                    break;
                case 9:
                    {
                        strMainName = nameof(AIAuraLCDMain);
                        if (AIauraLCDMain == null)
                        {
                            object ob = System.Windows.Application.Current.Properties[strMainName];
                            AIauraLCDMain = (AIAuraLCDMain)ob;
                        }
                        if (AIauraLCDMain != null)
                        {
                            _LcdUIVideoCollection_now = AIauraLCDMain._LcdUIVideoCollection;
                            _LcdUIVideoCache_now = AIauraLCDMain._LcdUIVideoCache;
                        }
                    }
                    break;
                case 4:
                    {
                        bEnableChatGPT = false;
                        strMainName = nameof(AtlasLCDMain);
                        if (atlasLCDMain == null)
                        {
                            object ob = System.Windows.Application.Current.Properties[strMainName];
                            atlasLCDMain = (AtlasLCDMain)ob;
                        }
                        if (atlasLCDMain != null)
                        {
                            _LcdUIVideoCollection_now = atlasLCDMain._LcdUIVideoCollection;
                            _LcdUIVideoCache_now = atlasLCDMain._LcdUIVideoCache;
                        }
                    }
                    break;
                case 5:
                    {
                        bEnableChatGPT = false;
                        strMainName = nameof(ChioneLCD5Main);
                        if (chioneLCD5Main == null)
                        {
                            object ob = System.Windows.Application.Current.Properties[strMainName];
                            chioneLCD5Main = (ChioneLCD5Main)ob;
                        }
                        if (chioneLCD5Main != null)
                        {
                            _LcdUIVideoCollection_now = chioneLCD5Main._LcdUIVideoCollection;
                            _LcdUIVideoCache_now = chioneLCD5Main._LcdUIVideoCache;
                        }
                    }
                    break;
                case 6:
                    {
                        bEnableChatGPT = false;
                        strMainName = nameof(ChioneLCD6Main);
                        if (chioneLCD6Main == null)
                        {
                            object ob = System.Windows.Application.Current.Properties[strMainName];
                            chioneLCD6Main = (ChioneLCD6Main)ob;
                        }
                        if (chioneLCD6Main != null)
                        {
                            _LcdUIVideoCollection_now = chioneLCD6Main._LcdUIVideoCollection;
                            _LcdUIVideoCache_now = chioneLCD6Main._LcdUIVideoCache;
                        }
                    }
                    break;
                case 7:
                    {
                        bEnableChatGPT = false;
                        strMainName = nameof(ChioneLCD4Main);
                        if (chioneLCD4Main == null)
                        {
                            object ob = System.Windows.Application.Current.Properties[strMainName];
                            chioneLCD4Main = (ChioneLCD4Main)ob;
                        }
                        if (chioneLCD4Main != null)
                        {
                            _LcdUIVideoCollection_now = chioneLCD4Main._LcdUIVideoCollection;
                            _LcdUIVideoCache_now = chioneLCD4Main._LcdUIVideoCache;
                        }
                    }
                    break;
                case 8:
                    {
                        bEnableChatGPT = false;

                        // Mode 1 selects the page used for PID B54E and mode 2 the one used for
                        // B550; modes 0, 3 and any other mode bind no page, though the enable flag
                        // above has already been cleared. Example: style 8 with mode 2 sets
                        // strMainName to the type name of the B550 page.
                        switch (mode)
                        {
                            case 0:
                            case 3:
                                break;
                            case 1:
                                {
                                    strMainName = nameof(AuraLite2LCDMain);
                                    if (auraLite2LCDMain == null)
                                    {
                                        object ob = System.Windows.Application.Current.Properties[strMainName];
                                        auraLite2LCDMain = (AuraLite2LCDMain)ob;
                                    }
                                    if (auraLite2LCDMain != null)
                                    {
                                        _LcdUIVideoCollection_now = auraLite2LCDMain._LcdUIVideoCollection;
                                        _LcdUIVideoCache_now = auraLite2LCDMain._LcdUIVideoCache;
                                    }
                                }
                                break;
                            case 2:
                                {
                                    strMainName = nameof(AuraKKLCDMain);
                                    if (auraKKLCDMain == null)
                                    {
                                        object ob = System.Windows.Application.Current.Properties[strMainName];
                                        auraKKLCDMain = (AuraKKLCDMain)ob;
                                    }
                                    if (auraKKLCDMain != null)
                                    {
                                        _LcdUIVideoCollection_now = auraKKLCDMain._LcdUIVideoCollection;
                                        _LcdUIVideoCache_now = auraKKLCDMain._LcdUIVideoCache;
                                    }
                                }
                                break;
                            default:
                                break;
                        }
                    }
                    break;
                // Unknown styles leave strMainName and the page binding unchanged.
                default:
                    break;
            }
        }

        /// <summary>
        /// Builds the panel for one device. It binds by PID only, so the style-and-mode lookup is
        /// not used here; Style sets the title and later chooses the page for brightness and
        /// rotation requests. The messenger is stored but not subscribed until StartTheme runs.
        /// </summary>
        public AdvSetupTheme(SerialMessenger messenger, int Style, int mode = 0, string szPID = "")
        {

            // Must come first: the named controls used below are created here.
            InitializeComponent();

           
            _messenger = messenger;
            _Style = Style;
            _Mode = mode;
            strUSB_pid = szPID;

            // With the default szPID of "" this reaches the default case and binds no page.
            GetResourceAndHandle_By_PID(strUSB_pid);


            // 設定 LCD 寬高           
            (int width, int height, int tileSize, int nProcessH, int nFPS) = DeviceResolutionMap.GetLCDUIResourceByPid(strUSB_pid);
            // The tuple gives the real width and height, a tile size stored as the processing
            // width, a processing height and a frame rate; the local nFPS hides the field, hence
            // this.nFPS.
            nRealLCDWidth = (double)width;
            nRealLCDHeight = (double)height;
            nProcessWidth = (double)tileSize;
            nProcessHeight = (double)nProcessH;
            this.nFPS = (double)nFPS;
            // Sizes the preview from the real panel size; SetLCDSize shrinks the three wide panel
            // sizes.
            SetLCDSize(nRealLCDWidth, nRealLCDHeight);

            // Styles 3, 8, 9 and any other style leave the title text unchanged.
            switch (Style)
            {
                case 1:
                    ProductNameText.Text = "Chione LCD Display";
                    break;
                case 2:
                    ProductNameText.Text = "Broeas LCD Display";
                    break;
                case 4:
                    ProductNameText.Text = "Atlas LCD Display";
                    break;
                case 5:
                    ProductNameText.Text = "Chione P5 Pro";
                    break;
                case 7:
                    ProductNameText.Text = "CHIONE \" LCD";
                    break;
                case 6:
                    ProductNameText.Text = "Chione P6";
                    break;
                default:
                    break;
            }

            // Runs once per instance; a second call would attach the two list handlers again and
            // each event would then run them twice.
            DemoModeList();
        }

        /// <summary>
        /// Records the real size, then gives the grid, media viewer, background image, canvas and
        /// overlay image one common size so they stay aligned. Widths 1480, 960 and 2240 are drawn
        /// 480 wide with fixed heights of 234, 240 and 230; any other size is used as given.
        /// Example: width 960 gives a 480 by 240 preview, whatever the height argument.
        /// </summary>
        private void SetLCDSize(double width, double height)
        {
            nLCDDisplayWidth = (int)width;
            nLCDDisplayHeight = (int)height;


            // Exact comparison on a double works here because the constructor, the only caller,
            // passes values converted from int.
            if (width == 1480)
            {
                int ChioneDisplayWidth = 480;
                int ChioneDisplayHeight = 234;

                resizableGrid.Width = ChioneDisplayWidth;
                resizableGrid.Height = ChioneDisplayHeight;

                backgroundMediaViewer.Width = ChioneDisplayWidth;
                backgroundMediaViewer.Height = ChioneDisplayHeight;

                backgroundImage.Width = ChioneDisplayWidth;
                backgroundImage.Height = ChioneDisplayHeight;

                canvas.Width = ChioneDisplayWidth;
                canvas.Height = ChioneDisplayHeight;

                overlayImage.Width = ChioneDisplayWidth;
                overlayImage.Height = ChioneDisplayHeight;
            }
            else if (width == 960)
            {
                int ChioneDisplayWidth = 480;
                int ChioneDisplayHeight = 240;

                resizableGrid.Width = ChioneDisplayWidth;
                resizableGrid.Height = ChioneDisplayHeight;

                backgroundMediaViewer.Width = ChioneDisplayWidth;
                backgroundMediaViewer.Height = ChioneDisplayHeight;

                backgroundImage.Width = ChioneDisplayWidth;
                backgroundImage.Height = ChioneDisplayHeight;

                canvas.Width = ChioneDisplayWidth;
                canvas.Height = ChioneDisplayHeight;

                overlayImage.Width = ChioneDisplayWidth;
                overlayImage.Height = ChioneDisplayHeight;
            }
            else if (width == 2240)
            {
                int ChioneDisplayWidth = 480;
                int ChioneDisplayHeight = 230;

                resizableGrid.Width = ChioneDisplayWidth;
                resizableGrid.Height = ChioneDisplayHeight;                   

                backgroundMediaViewer.Width = ChioneDisplayWidth;
                backgroundMediaViewer.Height = ChioneDisplayHeight;

                backgroundImage.Width = ChioneDisplayWidth;
                backgroundImage.Height = ChioneDisplayHeight;

                canvas.Width = ChioneDisplayWidth;
                canvas.Height = ChioneDisplayHeight;

                overlayImage.Width = ChioneDisplayWidth;
                overlayImage.Height = ChioneDisplayHeight;
            }
            else
            {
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
            }
        }

        /// <summary>
        /// Fills the multi-select list and wires its events; the list box shows Items, and
        /// SelectedItems mirrors its selection as text.
        /// </summary>
        private void DemoModeList()
        {
            // 多選項
            Items = new ObservableCollection<string>
            {
                "1 Block", "2 Block", "3 Block", "4 Block",          
                "Clock", "Calendar","Gallery", "Note"              
            };

            SelectedItems = new ObservableCollection<string>();

            // 將 ItemsSource 設置為 Items
            multiSelectListBox.ItemsSource = Items;

            // 添加 PreviewMouseDown 事件來阻止關閉 Popup
            multiSelectTextBox.PreviewMouseDown += MultiSelectTextBox_PreviewMouseDown;

            // 添加 SelectionChanged 事件來處理多選功能
            multiSelectListBox.SelectionChanged += MultiSelectListBox_SelectionChanged;

        }

        /// <summary>
        /// Marking the preview event handled keeps the text box from acting on the same press, so a
        /// click only toggles the popup: the first click opens it and the next closes it.
        /// </summary>
        private void MultiSelectTextBox_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true; // 防止事件冒泡
            popup.IsOpen = !popup.IsOpen; // 切換 Popup 狀態
        }

        private void MultiSelectListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateSelectedItems();
        }

        /// <summary>
        /// Rebuilds SelectedItems from the list box on every change instead of applying the
        /// change's added and removed items, so the two can't drift apart. Example: with "Clock"
        /// and "Note" selected the text box shows "Clock, Note"; clearing the selection leaves an
        /// empty string.
        /// </summary>
        private void UpdateSelectedItems()
        {
            SelectedItems.Clear();
            foreach (var item in multiSelectListBox.SelectedItems)
            {
                SelectedItems.Add(item.ToString());
            }

            // 更新多選文字框的顯示內容
            multiSelectTextBox.Text = string.Join(", ", SelectedItems);
        }

        /// <summary>
        /// Detaches the reply handler but keeps the messenger reference, so a later
        /// StartTheme(null) can attach to it again.
        /// </summary>
        public void StopTheme()
        {
            if (_messenger != null) _messenger.DataReceived -= Messenger_DataReceived;
        }

        /// <summary>
        /// A null messenger keeps the current one. The theme takes the device's replies (the
        /// firmware information) from it while started; LoadSettings then restores the saved radios
        /// and resends the timeout.
        /// </summary>
        public void StartTheme(SerialMessenger messenger)
        {
            if (messenger != null)
            {
                _messenger = messenger;
            }
            if (_messenger != null)
            {
                // Removing the handler first keeps exactly one subscription when StartTheme runs
                // more than once.
                _messenger.DataReceived -= Messenger_DataReceived;
                _messenger.DataReceived += Messenger_DataReceived;
            }

            // Runs even without a messenger, so the radios still show the saved values; only the
            // send step needs a connection.
            LoadSettings();
        }

        /// <summary>
        /// Restores the two saved choices into their radio groups and pushes the timeout to the
        /// device. Example: a stored SwitchPeriod of 5 checks radioStartupDemo3; a stored 3 matches
        /// no radio, so it is reset to 0 and Off is checked. A stored HWTimeOut of 2 checks
        /// TimeoutButton2 and sends 1200.
        /// </summary>
        private void LoadSettings()
        {
            if (settingsManager == null)
            {
                // The key path contains the app name and the PID, so each PID keeps its own
                // values; the null check creates the store once per instance.
                settingsManager = new GACommonRegSettingsManager("Software\\" + OEMManager.Current.APP_NAME + "\\" + strUSB_pid + "_LCD_Display\\AdvSetupTheme");
            }
            if (settingsManager != null)
            {
                // A missing value comes back as null and falls back to 2 minutes and timeout mode
                // 0.
                SwitchPeriodMinutes = (int)(settingsManager.GetDWordValue("SwitchPeriod") ?? 2);
                HWTimeOutMode = (int)(settingsManager.GetDWordValue("HWTimeOut") ?? 0);
            }

            // The four demo radios stand for 0, 1, 2 and 5 minutes, in that order.
            if (SwitchPeriodMinutes == 0)
            {
                radioStartupDemo0.IsChecked = true; // Default to “Off”
            }
            else if (SwitchPeriodMinutes == 1)
            {
                radioStartupDemo1.IsChecked = true;
            }
            else if (SwitchPeriodMinutes == 2)
            {
                radioStartupDemo2.IsChecked = true;
            }
            else if (SwitchPeriodMinutes == 5)
            {
                radioStartupDemo3.IsChecked = true;
            }
            else
            {
                // Values other than 0, 1, 2 and 5 become Off in memory only; nothing is written
                // back to the store here.
                SwitchPeriodMinutes = 0;
                radioStartupDemo0.IsChecked = true; // Default to “Off”
            }

            uint interval = 0;
            // Modes map to seconds: 10, 20 and 30 minutes become 600, 1200 and 1800, while mode 0
            // and unknown modes send 0.
            switch (HWTimeOutMode)
            {
                case 0:
                    interval = 0; //radio = 0
                    TimeoutButton0.IsChecked = true;
                    break;
                case 1:
                    interval = 600; //10分鐘
                    TimeoutButton1.IsChecked = true;
                    break;
                case 2:
                    interval = 1200; //20分鐘
                    TimeoutButton2.IsChecked = true;
                    break;
                case 3:
                    interval = 1800; //30分鐘
                    TimeoutButton3.IsChecked = true;
                    break;
                default:
                    interval = 0; //radio = 0 
                    TimeoutButton0.IsChecked = true;
                    break;
            }

            // Sent only while connected; without a connection the radio still shows the saved mode
            // but the device is not told.
            if (_messenger != null)
            {
                if (_messenger.Status())
                {
                    _messenger.SendTimerOut(interval, false);
                    _messenger.SendConn();
                }
            }

        }
        /// <summary>
        /// Returns the first balanced {...} span from a reply that can carry text around the JSON,
        /// or null when no object closes. Depth counts every brace, including any inside quoted
        /// strings, and start is set only when an opening brace arrives at depth 0. Example: for
        /// OK{"a":{"b":1}}x, start is 2, depth goes 1, 2, 1, 0, and {"a":{"b":1}} is returned.
        /// </summary>
        private static string ExtractFirstJsonObject(string input)
        {
            int depth = 0;
            int start = -1;

            for (int i = 0; i < input.Length; i++)
            {
                if (input[i] == '{')
                {
                    if (depth == 0) start = i;
                    depth++;
                }
                else if (input[i] == '}')
                {
                    // A closing brace before any opening one drives depth below zero; no later
                    // opening brace then sees depth 0, start stays -1 and the method returns null.
                    depth--;
                    if (depth == 0 && start >= 0)
                    {
                        // 找到完整的第一個 JSON 物件
                        return input.Substring(start, i - start + 1);
                    }
                }
            }
            return null; // 沒找到
        }
        /// <summary>
        /// BeginInvoke queues the body on this control's Dispatcher, so the radios and labels are
        /// changed on the UI thread whatever thread raises the event; the method returns before
        /// that work runs.
        /// </summary>
        public void Messenger_DataReceived(int returncode, long lQueueSN, string ReceivedMessage)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {


                switch (returncode)
                {
                    // Only code 201 replies that contain "version" are used; every other code,
                    // 1000 included, is ignored.
                    case 201:
                        if (ReceivedMessage.Contains("version"))
                        {
                            Console.WriteLine(ReceivedMessage);

                            // The reply can have text around the JSON, so only the first object is
                            // handed to the parser.
                            string jsonPart = ExtractFirstJsonObject(ReceivedMessage);
                            MyFWInfoData obj = JsonConvert.DeserializeObject<MyFWInfoData>(jsonPart);

                            // A null result skips every update below.
                            if (obj != null)
                            {
                                // Only Logo, Timeout and Version change controls below.
                                int Brightness = obj.Brightness;
                                int Degree = obj.Degree;
                                int Mode = obj.Mode;
                                int OsdState = obj.OsdState;
                                string OS = obj.OS;
                                int ProductId = obj.ProductId;
                                int Space = obj.Space;
                                int Logo = obj.Logo;
                                int TimeOut = obj.Timeout;

                                // Logo -1 skips both radio updates below; 1 checks the first logo
                                // radio and any other value checks the second.
                                if (Logo != -1)
                                {
                                    if (Logo == 1)
                                    {
                                        radioStartupLogo1.IsChecked = (true);
                                    }
                                    else
                                    {
                                        radioStartupLogo2.IsChecked = (true);
                                    }
                                }

                                // The timeout radios use the same Logo test. Timeout is read in
                                // ranges: 0 checks TimeoutButton0, and 1 to 10, 11 to 20 and 21 to
                                // 30 check buttons 1 to 3; negative values and values above 30
                                // leave the radios as they are. Example: Timeout 15 checks
                                // TimeoutButton2.
                                if (Logo != -1)
                                {
                                    if (TimeOut == 0)  //Time Out Mode
                                    {
                                        TimeoutButton0.IsChecked = (true);
                                    }
                                    else if (TimeOut > 0 && TimeOut < 11)
                                    {
                                        TimeoutButton1.IsChecked = (true);
                                    }
                                    else if (TimeOut > 10 && TimeOut < 21)
                                    {
                                        TimeoutButton2.IsChecked = (true);
                                    }
                                    else if (TimeOut > 20 && TimeOut < 31)
                                    {
                                        TimeoutButton3.IsChecked = (true);
                                    }
                                }

                                string sn = obj.SN;

                                // Each missing version part shows as "Unknown"; without a Version
                                // object the three labels keep their old text.
                                if (obj.Version != null)
                                {
                                    string appVersion = obj.Version.App ?? "Unknown";
                                    string firmwareVersion = obj.Version.Firmware ?? "Unknown";
                                    string hardwareVersion = obj.Version.Hardware ?? "Unknown";
                                    APVerText.Text = appVersion;
                                    FWVerText.Text = firmwareVersion;
                                    HWVerText.Text = hardwareVersion;
                                }

                                string attribute = obj.Attribute;

                            }
                        }
                        break;
                    case 1000:
                        break;
                    default:
                        break;
                }
            }));
        }

        /// <summary>
        /// Only stores the chosen period; nothing is sent to the device here. Saving needs a
        /// connected messenger and a store created by LoadSettings, and radioStartupDemo3 stores 5,
        /// not 3, matching the value LoadSettings maps back to it.
        /// </summary>
        void StartupDemoRadioButton_Checked(object sender, RoutedEventArgs e)
        {

            var radioButton = sender as System.Windows.Controls.RadioButton;
            if (radioButton == null)
            {
                return;
            }

            if (_messenger == null)
            {
                return;
            }

            if (!_messenger.Status())
            {
                return;
            }

            if (radioButton == radioStartupDemo0)
            {
                if (settingsManager != null)
                {
                    settingsManager.SetDWordValue("SwitchPeriod", 0);
                }
            }
            else if (radioButton == radioStartupDemo1)
            {
                if (settingsManager != null)
                {
                    settingsManager.SetDWordValue("SwitchPeriod", 1);
                }
            }
            else if (radioButton == radioStartupDemo2)
            {
                if (settingsManager != null)
                {
                    settingsManager.SetDWordValue("SwitchPeriod", 2);
                }
            }
            else if (radioButton == radioStartupDemo3)
            {
                if (settingsManager != null)
                {
                    settingsManager.SetDWordValue("SwitchPeriod", 5);
                }
            }
        }
        /// <summary>
        /// Saves the timeout mode, then sends the interval in seconds followed by SendConn, using
        /// the same 0, 600, 1200 and 1800 table as LoadSettings.
        /// </summary>
        void TimeoutRadioButton_Checked(object sender, RoutedEventArgs e)
        {

            var radioButton = sender as System.Windows.Controls.RadioButton;
            if (radioButton == null)
            {
                return;
            }
            if (_messenger == null)
            {
                return;
            }
            if (!_messenger.Status())
            {
                return;
            }

            // An unrecognised sender keeps these defaults, so it sends 0 and saves mode 0.
            uint interval = 0;
            int timeoutMode = 0;
            if (radioButton == TimeoutButton0)
            {
                interval = 0;
            }
            else if (radioButton == TimeoutButton1)
            {
                interval = 600;
                timeoutMode = 1;
            }
            else if (radioButton == TimeoutButton2)
            {
                interval = 1200;
                timeoutMode = 2;
            }
            else if (radioButton == TimeoutButton3)
            {
                interval = 1800;
                timeoutMode = 3;
            }
            else
            {
                interval = 0;
            }

            // Saved before sending, and only once LoadSettings has created the store.
            if (settingsManager != null)
            {
                settingsManager.SetDWordValue("HWTimeOut", timeoutMode);
            }

            if (_messenger != null)
            {
                if (_messenger.Status())
                {
                    _messenger.SendTimerOut(interval, false);
                    _messenger.SendConn();
                }
            }
        }

        /// <summary>
        /// Sends preset theme id 0 to 3 for the chosen radio; nothing is saved, no SendConn
        /// follows, and a radio outside the four sends nothing.
        /// </summary>
        void HWTimeRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            var radioButton = sender as System.Windows.Controls.RadioButton;
            if (radioButton == null)
            {
                return;
            }
            if (_messenger == null)
            {
                return;
            }
            if (!_messenger.Status())
            {
                return;
            }



            if (radioButton == radioHWTimeClose)
            {
                _messenger.SendPresetThemeId(0);
            }
            else if (radioButton == radioHWTimePos1)
            {
                _messenger.SendPresetThemeId(1);
            }
            else if (radioButton == radioHWTimePos2)
            {
                _messenger.SendPresetThemeId(2);
            }
            else if (radioButton == radioHWTimePos3)
            {
                _messenger.SendPresetThemeId(3);
            }
        }

        /// <summary>
        /// Any sender other than radioStartupLogo1 sends logo 2, then SendConn. No setting is saved
        /// here; the logo radios are refreshed from the device's own Logo value when a firmware
        /// reply arrives.
        /// </summary>
        void StartupLogoRadioButton_Checked(object sender, RoutedEventArgs e)
        {

            if (_messenger != null)
            {
                if (_messenger.Status())
                {
                    if (sender == radioStartupLogo1)
                    {
                        _messenger.SendStartupLogo(1);
                    }
                    else
                    {
                        _messenger.SendStartupLogo(2);
                    }

                    _messenger.SendConn();
                }
            }

        }

        /// <summary>
        /// Sends the reboot command, waits one second, then calls SafeStop with 112; the recovery
        /// button below follows the same order with 111.
        /// </summary>
        private void RebootButton_Click(object sender, RoutedEventArgs e)
        {

            if (_messenger != null)
            {
                if (_messenger.Status())
                {
                    _messenger.SendReboot(true);

                    // Thread.Sleep blocks the UI thread, so the window does not respond during
                    // this second, and SafeStop runs only after it.
                    Thread.Sleep(1000);

                    _messenger.SafeStop(112);                    
                }
            }
        }

        private void RecoveryButton_Click(object sender, RoutedEventArgs e)
        {
            if (_messenger != null)
            {
                if (_messenger.Status())
                {
                    _messenger.SendRecovery();

                    Thread.Sleep(1000);

                    _messenger.SafeStop(111);                    
                }
            }
        }

        /// <summary>
        /// Sends only SendOSDState(false), with no SendConn and no other step from this panel.
        /// </summary>
        private void FWUpdateButton_Click(object sender, RoutedEventArgs e)
        {
            if (_messenger != null)
            {
                if (_messenger.Status())
                {
                    _messenger.SendOSDState(false);
                }
            }
        }

        private void Border_MouseDownBrightness_Rotation(object sender, MouseButtonEventArgs e)
        {
            // The Tag on each border selects the action: 1 is brightness, 2 is rotation and 3 is
            // the "..." entry. Tag must be numeric text or Convert throws.
            int i = Convert.ToInt32(((Border)sender).Tag);

            SetOpen_Brightness_Rotation(i);
        }

        /// <summary>
        /// Sends the request to the main page for the current style. Style 8 and unknown styles
        /// fall to the ChioneLCDMain page. A missing page is looked up again on the next click.
        /// </summary>
        void SetOpen_Brightness_Rotation(int i)
        {
            switch (_Style)
            {
                case 4:
                    {
                        // Each case fetches its page by type name only while the field is null,
                        // then forwards the action number unchanged; a page missing from
                        // Properties makes the click do nothing.
                        if (atlasLCDMain == null)
                        {
                            atlasLCDMain = (AtlasLCDMain)System.Windows.Application.Current.Properties[nameof(AtlasLCDMain)];
                        }
                        if (atlasLCDMain != null)
                        {
                            atlasLCDMain.Open_Brightness_Rotation_Waiting(i);
                        }

                    }
                    break;
                case 3:
                    {
                        if (auraLCDMain == null)
                        {
                            auraLCDMain = (AuraLCDMain)System.Windows.Application.Current.Properties[nameof(AuraLCDMain)];
                        }
                        if (auraLCDMain != null)
                        {
                            auraLCDMain.Open_Brightness_Rotation_Waiting(i);
                        }
                    }
                    break;
                case 9:
                    {
                        if (AIauraLCDMain == null)
                        {
                            AIauraLCDMain = (AIAuraLCDMain)System.Windows.Application.Current.Properties[nameof(AIAuraLCDMain)];
                        }
                        if (AIauraLCDMain != null)
                        {
                            AIauraLCDMain.Open_Brightness_Rotation_Waiting(i);
                        }
                    }
                    break;
                case 2:
                    {
                        if (boreasLCDMain == null)
                        {
                            boreasLCDMain = (BoreasLCDMain)System.Windows.Application.Current.Properties[nameof(BoreasLCDMain)];
                        }
                        if (boreasLCDMain != null)
                        {
                            boreasLCDMain.Open_Brightness_Rotation_Waiting(i);
                        }

                    }
                    break;
                case 5:
                    {
                        if (chioneLCD5Main == null)
                        {
                            chioneLCD5Main = (ChioneLCD5Main)System.Windows.Application.Current.Properties[nameof(ChioneLCD5Main)];
                        }
                        if (chioneLCD5Main != null)
                        {
                            chioneLCD5Main.Open_Brightness_Rotation_Waiting(i);
                        }
                    }
                    break;
                case 6:
                    {
                        if (chioneLCD6Main == null)
                        {
                            chioneLCD6Main = (ChioneLCD6Main)System.Windows.Application.Current.Properties[nameof(ChioneLCD6Main)];
                        }
                        if (chioneLCD6Main != null)
                        {
                            chioneLCD6Main.Open_Brightness_Rotation_Waiting(i);
                        }
                    }
                    break;
                case 7:
                    {
                        if (chioneLCD4Main == null)
                        {
                            chioneLCD4Main = (ChioneLCD4Main)System.Windows.Application.Current.Properties[nameof(ChioneLCD4Main)];
                        }
                        if (chioneLCD4Main != null)
                        {
                            chioneLCD4Main.Open_Brightness_Rotation_Waiting(i);
                        }
                    }
                    break;

                // Style 1 has no case of its own and also reaches this default.
                default:
                    {
                        if (chioneLCDMain == null)
                        {
                            chioneLCDMain = (ChioneLCDMain)System.Windows.Application.Current.Properties[nameof(ChioneLCDMain)];
                        }
                        if (chioneLCDMain != null)
                        {
                            chioneLCDMain.Open_Brightness_Rotation_Waiting(i);
                        }
                    }
                    break;
            }

        }

        /// <summary>
        /// Opens the shared conversion tool; nothing from this panel is passed to it.
        /// </summary>
        private void ConvertToolButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            GarraDor.GACommonMedia.CallConvertTools();
        }
    }
}
