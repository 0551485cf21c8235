/*
 * Runs a common LCD theme view that is tied to one device page stored in
 * Application.Current.Properties. The constructor saves the messenger, style, mode and pid, then
 * picks a device page by pid. It points the video and image folders at that pid's resource
 * subfolder and shares the page's video collection and cache. It then sizes the view from the
 * pid's LCD resolution. Incoming messages run on the UI thread to set the brightness or rotation
 * text, or to call SetOpen_Brightness_Rotation, and border clicks send their Tag to that same
 * method.
 */
using GallaRo;
using DalsaVio;
using DRAVOLIN.Common;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using SELLANOR.Page.MainLCDDisplay;

namespace SELLANOR.Page.MainLCDDisplay
{
    /// <summary>
    /// CommonTheme.xaml 的互動邏輯
    /// </summary>
    public partial class CommonTheme : System.Windows.Controls.UserControl
    {

        /// <summary>
        /// Picks the device page by USB pid. It sets strMainName to that page's Properties key,
        /// keeps a reference to the page in its matching field, and takes the page's video
        /// collection and cache as the current ones. Both media paths are set before the switch, so
        /// they change even when the pid matches no case.
        /// </summary>
        public void GetResourceAndHandle_By_PID(string pid)
        {
            // The subfolder comes from the pid's resolution mapping. Video and image then sit side
            // by side under it, as ResourceFolder\<subfolder>\video and
            // ResourceFolder\<subfolder>\image.
            string subFolder = DeviceResolutionMap.GetResolutionByPid(pid);
            _VideoPath_now = System.IO.Path.Combine(AppLocalPaths.ResourceFolder, subFolder, "video");
            _ImagePath_now = System.IO.Path.Combine(AppLocalPaths.ResourceFolder, subFolder, "image");
            // String switch, so matching is exact and case-sensitive. An unknown or empty pid,
            // such as the constructor's default "", falls to default and leaves strMainName, the
            // page fields and the current video collection and cache unchanged.
            switch (pid)
            {
                case "B53D":
                    {
                        strMainName = "ChioneLCDMain";
                        // A page is read from Properties only while its field is still null. After
                        // the first non-null read, the field is reused and later Properties
                        // changes are not picked up. A stored object of another type makes this
                        // cast throw InvalidCastException.
                        if (chioneLCDMain == null)
                            chioneLCDMain = (ChioneLCDMain)System.Windows.Application.Current.Properties["ChioneLCDMain"];
                        if (chioneLCDMain != null)
                        {
                            // These assignments copy references, so the theme and the device page
                            // share one collection and one cache instance. An edit made through
                            // either side is seen by both. If the page is null, both fields keep
                            // whatever they held before.
                            _LcdUIVideoCollection_now = chioneLCDMain._LcdUIVideoCollection;
                            _LcdUIVideoCache_now = chioneLCDMain._LcdUIVideoCache;
                        }
                        break;
                    }
                case "B53B":
                    {
                        strMainName = "BoreasLCDMain";
                        if (boreasLCDMain == null)
                            boreasLCDMain = (BoreasLCDMain)System.Windows.Application.Current.Properties["BoreasLCDMain"];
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
                            auraLCDMain = (AuraLCDMain)System.Windows.Application.Current.Properties["AuraLCDMain"];
                        if (auraLCDMain != null)
                        {
                            _LcdUIVideoCollection_now = auraLCDMain._LcdUIVideoCollection;
                            _LcdUIVideoCache_now = auraLCDMain._LcdUIVideoCache;
                        }
                        break;
                    }
                case "B548":
                    {
                        // From this case down through B550, each case clears bEnableChatGPT before
                        // choosing its page. B53D, B53B, B547 and B551 leave it as it is.
                        bEnableChatGPT = false;
                        strMainName = "AtlasLCDMain";
                        if (atlasLCDMain == null)
                            atlasLCDMain = (AtlasLCDMain)System.Windows.Application.Current.Properties["AtlasLCDMain"];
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
                            chioneLCD5Main = (ChioneLCD5Main)System.Windows.Application.Current.Properties["ChioneLCD5Main"];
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
                            chioneLCD6Main = (ChioneLCD6Main)System.Windows.Application.Current.Properties["ChioneLCD6Main"];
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
                            chioneLCD4Main = (ChioneLCD4Main)System.Windows.Application.Current.Properties["ChioneLCD4Main"];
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
                            auraLite2LCDMain = (AuraLite2LCDMain)System.Windows.Application.Current.Properties["AuraLite2LCDMain"];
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
                            auraKKLCDMain = (AuraKKLCDMain)System.Windows.Application.Current.Properties["AuraKKLCDMain"];
                        if (auraKKLCDMain != null)
                        {
                            _LcdUIVideoCollection_now = auraKKLCDMain._LcdUIVideoCollection;
                            _LcdUIVideoCache_now = auraKKLCDMain._LcdUIVideoCache;
                        }
                        break;
                    }
                // Same steps as the cases above, written without a block. It does not touch
                // bEnableChatGPT.
                case "B551":
                    strMainName = "AIAuraLCDMain";
                    if (AIauraLCDMain == null)
                        AIauraLCDMain = (AIAuraLCDMain)System.Windows.Application.Current.Properties["AIAuraLCDMain"];
                    if (AIauraLCDMain != null)
                    {
                        _LcdUIVideoCollection_now = AIauraLCDMain._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = AIauraLCDMain._LcdUIVideoCache;
                    }
                    break;
                // No page is chosen, but the two media paths set above have already moved to this
                // pid's subfolder.
                default:
                    break;
            }
        }


        /// <summary>
        /// This works like GetResourceAndHandle_By_PID, but the device page is chosen by style
        /// instead of pid. The pid is still used for the resource folder, so the style and the pid
        /// must describe the same device or the media paths and the page will not match.
        /// </summary>
        public void GetResourceAndHandle_By_StyleAndID(int style, int mode, string pid)
        {
            string subFolder = DeviceResolutionMap.GetResolutionByPid(pid);
            _VideoPath_now = System.IO.Path.Combine(AppLocalPaths.ResourceFolder, subFolder, "video");
            _ImagePath_now = System.IO.Path.Combine(AppLocalPaths.ResourceFolder, subFolder, "image");
            // Style-to-page pairs match the pid method: ChioneLCD→ChioneLCDMain (B53D),
            // ChioneLCD2→BoreasLCDMain (B53B), ChioneLCD3→AuraLCDMain (B547),
            // ChioneLCD_V4→AIAuraLCDMain (B551), AtlasLCD→AtlasLCDMain (B548),
            // ChioneLCD5→ChioneLCD5Main (B54C), ChioneLCD6→ChioneLCD6Main (B54B) and
            // ChioneLCD4→ChioneLCD4Main (B54F). The common style covers B54E and B550 through its
            // mode.
            switch (style)
            {
                case (int)eDevieType.SysInfoStyleChioneLCD:
                    {
                        strMainName = "ChioneLCDMain";
                        if (chioneLCDMain == null)
                            chioneLCDMain = (ChioneLCDMain)System.Windows.Application.Current.Properties["ChioneLCDMain"];
                        if (chioneLCDMain != null)
                        {
                            _LcdUIVideoCollection_now = chioneLCDMain._LcdUIVideoCollection;
                            _LcdUIVideoCache_now = chioneLCDMain._LcdUIVideoCache;
                        }
                        break;
                    }
                case (int)eDevieType.SysInfoStyleChioneLCD2:
                    {
                        strMainName = "BoreasLCDMain";
                        if (boreasLCDMain == null)
                            boreasLCDMain = (BoreasLCDMain)System.Windows.Application.Current.Properties["BoreasLCDMain"];
                        if (boreasLCDMain != null)
                        {
                            _LcdUIVideoCollection_now = boreasLCDMain._LcdUIVideoCollection;
                            _LcdUIVideoCache_now = boreasLCDMain._LcdUIVideoCache;
                        }
                        break;
                    }
                case (int)eDevieType.SysInfoStyleChioneLCD3:
                    {
                        strMainName = "AuraLCDMain";
                        if (auraLCDMain == null)
                            auraLCDMain = (AuraLCDMain)System.Windows.Application.Current.Properties["AuraLCDMain"];
                        if (auraLCDMain != null)
                        {
                            _LcdUIVideoCollection_now = auraLCDMain._LcdUIVideoCollection;
                            _LcdUIVideoCache_now = auraLCDMain._LcdUIVideoCache;
                        }
                        break;
                    }
                // Like the B551 case by pid, this style keeps bEnableChatGPT as it is.
                case (int)eDevieType.SysInfoStyleChioneLCD_V4:
                    {
                        strMainName = "AIAuraLCDMain";
                        if (AIauraLCDMain == null)
                            AIauraLCDMain = (AIAuraLCDMain)System.Windows.Application.Current.Properties["AIAuraLCDMain"];
                        if (AIauraLCDMain != null)
                        {
                            _LcdUIVideoCollection_now = AIauraLCDMain._LcdUIVideoCollection;
                            _LcdUIVideoCache_now = AIauraLCDMain._LcdUIVideoCache;
                        }
                        break;
                    }
                case (int)eDevieType.SysInfoStyleAtlasLCD:
                    {
                        bEnableChatGPT = false;
                        strMainName = "AtlasLCDMain";
                        if (atlasLCDMain == null)
                            atlasLCDMain = (AtlasLCDMain)System.Windows.Application.Current.Properties["AtlasLCDMain"];
                        if (atlasLCDMain != null)
                        {
                            _LcdUIVideoCollection_now = atlasLCDMain._LcdUIVideoCollection;
                            _LcdUIVideoCache_now = atlasLCDMain._LcdUIVideoCache;
                        }
                        break;
                    }
                case (int)eDevieType.SysInfoStyleChioneLCD5:
                    {
                        bEnableChatGPT = false;
                        strMainName = "ChioneLCD5Main";
                        if (chioneLCD5Main == null)
                            chioneLCD5Main = (ChioneLCD5Main)System.Windows.Application.Current.Properties["ChioneLCD5Main"];
                        if (chioneLCD5Main != null)
                        {
                            _LcdUIVideoCollection_now = chioneLCD5Main._LcdUIVideoCollection;
                            _LcdUIVideoCache_now = chioneLCD5Main._LcdUIVideoCache;
                        }
                        break;
                    }
                case (int)eDevieType.SysInfoStyleChioneLCD6:
                    {
                        bEnableChatGPT = false;
                        strMainName = "ChioneLCD6Main";
                        if (chioneLCD6Main == null)
                            chioneLCD6Main = (ChioneLCD6Main)System.Windows.Application.Current.Properties["ChioneLCD6Main"];
                        if (chioneLCD6Main != null)
                        {
                            _LcdUIVideoCollection_now = chioneLCD6Main._LcdUIVideoCollection;
                            _LcdUIVideoCache_now = chioneLCD6Main._LcdUIVideoCache;
                        }
                        break;
                    }

                case (int)eDevieType.SysInfoStyleChioneLCD4:
                    {
                        bEnableChatGPT = false;
                        strMainName = "ChioneLCD4Main";
                        if (chioneLCD4Main == null)
                            chioneLCD4Main = (ChioneLCD4Main)System.Windows.Application.Current.Properties["ChioneLCD4Main"];
                        if (chioneLCD4Main != null)
                        {
                            _LcdUIVideoCollection_now = chioneLCD4Main._LcdUIVideoCollection;
                            _LcdUIVideoCache_now = chioneLCD4Main._LcdUIVideoCache;
                        }
                        break;
                    }
                case (int)eDevieType.SysInfoStyleChioLCD_Common:
                    {
                        // Cleared for the common style before the mode is checked, so even a mode
                        // that picks no page still clears it.
                        bEnableChatGPT = false;
                        // For the common style, the device page is chosen by the mode parameter.
                        // A mode other than 1 or 2 picks no page and does
                        // not change strMainName.
                        switch (mode)
                        {
                            // Mode 1 reaches the same page as pid B54E.
                            case 1:
                                strMainName = "AuraLite2LCDMain";
                                if (auraLite2LCDMain == null)
                                    auraLite2LCDMain = (AuraLite2LCDMain)System.Windows.Application.Current.Properties["AuraLite2LCDMain"];
                                if (auraLite2LCDMain != null)
                                {
                                    _LcdUIVideoCollection_now = auraLite2LCDMain._LcdUIVideoCollection;
                                    _LcdUIVideoCache_now = auraLite2LCDMain._LcdUIVideoCache;
                                }
                                break;
                            // Mode 2 reaches the same page as pid B550.
                            case 2:
                                strMainName = "AuraKKLCDMain";
                                if (auraKKLCDMain == null)
                                    auraKKLCDMain = (AuraKKLCDMain)System.Windows.Application.Current.Properties["AuraKKLCDMain"];
                                if (auraKKLCDMain != null)
                                {
                                    _LcdUIVideoCollection_now = auraKKLCDMain._LcdUIVideoCollection;
                                    _LcdUIVideoCache_now = auraKKLCDMain._LcdUIVideoCache;
                                }
                                break;

                        }
                        break;
                    }
                // An unknown style changes only the two media paths set above.
                default:
                    break;
            }
        }

        /// <summary>
        /// Holds the device's LCD size in pixels as set by SetLCDSize, not the size shown in this
        /// view. For widths 1480, 960 and 2240 the two differ.
        /// </summary>
        private int nLCDDisplayWidth = 480;
        private int nLCDDisplayHeight = 480;
        /// <summary>
        /// Set once in the constructor. It chooses the device page, the resolution and the settings
        /// path segment.
        /// </summary>
        private string strUSB_pid = "";
        /// <summary>
        /// Video and image folder paths for the current device. Both are rebuilt on every call to
        /// either selection method.
        /// </summary>
        private string _VideoPath_now = "";
        private string _ImagePath_now = "";
        /// <summary>
        /// The selection methods replace only this video pair, with the chosen page's own
        /// instances. The image pair below is not touched by them.
        /// </summary>
        public Dictionary<string, VideoData> _LcdUIVideoCache_now = new Dictionary<string, VideoData>();
        public ObservableCollection<VideoData> _LcdUIVideoCollection_now = new ObservableCollection<VideoData>();
        public Dictionary<string, ImageData> _LcdUIImageCache_now = new Dictionary<string, ImageData>();
        public ObservableCollection<ImageData> _LcdUIImageCollection_now = new ObservableCollection<ImageData>();

        /// <summary>
        /// new int() is 0. The constructor overwrites both with its Style and mode arguments.
        /// </summary>
        private int _Style = new int();
        private int _Mode = new int();
        /// <summary>
        /// Created on the first LoadSettings call and then reused.
        /// </summary>
        private GACommonRegSettingsManager settingsManager;
        private int currentIndex = 0;

        /// <summary>
        /// Set by the constructor, and replaced by StartTheme only when a non-null messenger is
        /// passed.
        /// </summary>
        private SerialMessenger _messenger;

        /// <summary>
        /// Holds the Properties key of the page last chosen, for example "ChioneLCDMain" for pid
        /// B53D. It stays "" until a selection method matches a case.
        /// </summary>
        private string strMainName = "";

        // Cache for shared data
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
        /// Starts true. Several cases in both selection methods set it to false and nothing here
        /// sets it back, so it stays false once such a page has been chosen.
        /// </summary>
        bool bEnableChatGPT = true;

        /// <summary>
        /// Order matters: InitializeComponent must run first, because SetLCDSize writes to the
        /// named elements. The device page for media is chosen by pid here, while
        /// SetOpen_Brightness_Rotation routes by _Style and _Mode, so Style, mode and szPID should
        /// describe the same device.
        /// </summary>
        public CommonTheme(SerialMessenger messenger, int Style, int mode = 0, string szPID = "")
        {
            InitializeComponent();
            _messenger = messenger;
            _Style = Style;
            _Mode = mode;
            strUSB_pid = szPID;

            //根據型號，取得目前 Resouce、video、image Handle
            GetResourceAndHandle_By_PID(strUSB_pid);
            
            
            // Only the width and height from the pid's LCD resource entry are used. The other
            // three values are discarded.
            var (width, height, milsWidth, milsHeight, RefreshRate) = DeviceResolutionMap.GetLCDUIResourceByPid(strUSB_pid);
            double double_width = width;
            double double_height = height;
            SetLCDSize(double_width, double_height);


        }

        /// <summary>
        /// Records the device size, then gives resizableGrid, backgroundMediaViewer,
        /// backgroundImage, canvas and overlayImage one shared on-screen size. Three known widths
        /// get a fixed 480-wide size, and any other width is shown 1:1.
        /// </summary>
        void SetLCDSize(double width, double height)
        {
          
             // The cast truncates toward zero. The stored size is the device's, so for width 1480
             // this field keeps 1480 even though the view is 480 wide.
             nLCDDisplayWidth = (int)width;
             nLCDDisplayHeight = (int)height;




            // These are exact double comparisons. They are reliable because the values arrive as
            // converted ints. For example, width 1480 gives a 480 x 234 view whatever height was
            // passed.
            if (width == 1480)
            {
                int newwidth = 480;
                int newheight = 234;

                resizableGrid.Width = newwidth;
                resizableGrid.Height = newheight;


                backgroundMediaViewer.Width = newwidth;
                backgroundMediaViewer.Height = newheight;

                backgroundImage.Width = newwidth;
                backgroundImage.Height = newheight;

                canvas.Width = newwidth;
                canvas.Height = newheight;

                overlayImage.Width = newwidth;
                overlayImage.Height = newheight;
            }
            else if (width == 960)
            {
                // Width 960 gives a 480 x 240 view for all five elements.
                int newwidth = 480;
                int newheight = 240;

                resizableGrid.Width = newwidth;
                resizableGrid.Height = newheight;


                backgroundMediaViewer.Width = newwidth;
                backgroundMediaViewer.Height = newheight;

                backgroundImage.Width = newwidth;
                backgroundImage.Height = newheight;

                canvas.Width = newwidth;
                canvas.Height = newheight;

                overlayImage.Width = newwidth;
                overlayImage.Height = newheight;
            }
            else if(width==2240)
            {
                // Width 2240 gives a 480 x 230 view for all five elements.
                int newwidth = 480;
                int newheight = 230;

                resizableGrid.Width = newwidth;
                resizableGrid.Height = newheight;


                backgroundMediaViewer.Width = newwidth;
                backgroundMediaViewer.Height = newheight;

                backgroundImage.Width = newwidth;
                backgroundImage.Height = newheight;

                canvas.Width = newwidth;
                canvas.Height = newheight;

                overlayImage.Width = newwidth;
                overlayImage.Height = newheight;
            }
            else
            {
                // 設定固定的 Grid 大小
                resizableGrid.Width = width;
                // Any other width, such as a 480 x 480 panel, uses the device size unchanged for
                // every element.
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
        public void StopTheme()
        {
        }
        /// <summary>
        /// Keeps the previous messenger when given null, so the one from the constructor stays in
        /// use. It then makes sure the settings store exists.
        /// </summary>
        public void StartTheme(SerialMessenger messenger)
        {
            if (messenger != null)
            {
                _messenger = messenger;
            }
            LoadSettings(); // Load the correct settings whenever the theme is selected
        }

        /// <summary>
        /// Creates the settings manager only once. Later calls reuse it, and since strUSB_pid is
        /// set only in the constructor, the path does not change.
        /// </summary>
        private void LoadSettings()
        {
            if (settingsManager == null)
            {
                // For pid B53D the path is Software\<APP_NAME>\B53D_LCD_Display\CommonTheme. An
                // empty pid gives the segment "_LCD_Display".
                settingsManager = new GACommonRegSettingsManager(@"Software\" + OEMManager.Current.APP_NAME + @"\"+strUSB_pid+"_LCD_Display"+ @"\CommonTheme");
            }
        }

        /// <summary>
        /// Can be called off the UI thread, and lQueueSN is not used. Only the two CommonComm codes
        /// and the literal codes 1000 and 2000 cause any action, and every other code is ignored.
        /// </summary>
        public void Messenger_DataReceived(int returncode, long lQueueSN, string ReceivedMessage)
        {
            // WPF controls may only be touched on their dispatcher thread, so the work is queued
            // with BeginInvoke. This method returns before the switch runs, and ReceivedMessage is
            // captured for that later run.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                switch (returncode)
                {
                    // The brightness and rotation notifications both pass the same argument, 4, to
                    // SetOpen_Brightness_Rotation.
                    case (int)CommonComm.wdmReceiveOPBrightness:
                        this.SetOpen_Brightness_Rotation(4);
                        break;
                    case (int)CommonComm.wdmReceiveOPRotation:
                        this.SetOpen_Brightness_Rotation(4);
                        break;
                    // The message text is shown as it is plus a suffix, so "80" becomes "80 %". A
                    // null message gives " %", because string concatenation treats null as empty.
                    case 1000:
                        //亮度
                        TextBright.Text = ReceivedMessage + " %";
                        break;
                    // Same pattern for rotation: "90" becomes "90 °".
                    case 2000:
                        //旋轉狀態
                        TextRotation.Text = ReceivedMessage + " °";
                        break;
                    default:
                        break;
                }

            }));
            
        }

        /// <summary>
        /// Shared click handler for the brightness and rotation borders. Which action runs depends
        /// only on each border's Tag.
        /// </summary>
        private void Border_MouseDownBrightness_Rotation(object sender, MouseButtonEventArgs e)
        {
            // A sender that is not a Border makes this cast throw InvalidCastException.
            var clickedBorder = (Border)sender;

            // 根據 Tag 屬性分辨是哪個 Border 被點擊
            int ntag = Convert.ToInt32(clickedBorder.Tag);

            // Convert.ToInt32 turns a Tag string such as "1" into 1, and a null Tag into 0. A
            // non-numeric Tag throws FormatException before anything is forwarded.
            this.SetOpen_Brightness_Rotation(ntag);

        }

        /// <summary>
        /// This routes the request by _Style (and, for the common style, _Mode) to the matching
        /// device page, and does nothing if that page is not registered. Styles without their own
        /// case fall to the default, which targets ChioneLCDMain.
        /// </summary>
        void SetOpen_Brightness_Rotation(int i)
        {
            // This routes by the _Style set in the constructor, not by the pid, so it can reach a
            // different page than the one chosen for media if the two disagree. Each case uses the
            // same cached Properties lookup as the selection methods.
            switch (_Style)
            {
                case (int)eDevieType.SysInfoStyleAtlasLCD:
                    {
                        if (atlasLCDMain == null)
                            atlasLCDMain = (AtlasLCDMain)System.Windows.Application.Current.Properties["AtlasLCDMain"];
                        if (atlasLCDMain != null)
                        {
                            atlasLCDMain.Open_Brightness_Rotation_Waiting(i);
                        }

                        break;
                    }

                case (int)eDevieType.SysInfoStyleChioneLCD3:
                    {
                        if (auraLCDMain == null)
                            auraLCDMain = (AuraLCDMain)System.Windows.Application.Current.Properties["AuraLCDMain"];
                        if (auraLCDMain != null)
                        {
                            auraLCDMain.Open_Brightness_Rotation_Waiting(i);
                        }
                        break;
                    }
                case (int)eDevieType.SysInfoStyleChioneLCD_V4:
                    {
                        if (AIauraLCDMain == null)
                            AIauraLCDMain = (AIAuraLCDMain)System.Windows.Application.Current.Properties["AIAuraLCDMain"];
                        if (AIauraLCDMain != null)
                        {
                            AIauraLCDMain.Open_Brightness_Rotation_Waiting(i);
                        }
                        break;
                    }
                case (int)eDevieType.SysInfoStyleChioneLCD2:
                    {
                        if (boreasLCDMain == null)
                            boreasLCDMain = (BoreasLCDMain)System.Windows.Application.Current.Properties["BoreasLCDMain"];
                        if (boreasLCDMain != null)
                        {
                            boreasLCDMain.Open_Brightness_Rotation_Waiting(i);
                        }
                        break;
                    }
                case (int)eDevieType.SysInfoStyleChioneLCD5:
                    {
                        if (chioneLCD5Main == null)
                            chioneLCD5Main = (ChioneLCD5Main)System.Windows.Application.Current.Properties["ChioneLCD5Main"];
                        if (chioneLCD5Main != null)
                        {
                            chioneLCD5Main.Open_Brightness_Rotation_Waiting(i);
                        }
                        break;
                    }

                case (int)eDevieType.SysInfoStyleChioneLCD6:
                    {
                        if (chioneLCD6Main == null)
                            chioneLCD6Main = (ChioneLCD6Main)System.Windows.Application.Current.Properties["ChioneLCD6Main"];
                        if (chioneLCD6Main != null)
                        {
                            chioneLCD6Main.Open_Brightness_Rotation_Waiting(i);
                        }
                        break;
                    }

                case (int)eDevieType.SysInfoStyleChioneLCD4:
                    {
                        if (chioneLCD4Main == null)
                            chioneLCD4Main = (ChioneLCD4Main)System.Windows.Application.Current.Properties["ChioneLCD4Main"];
                        if (chioneLCD4Main != null)
                        {
                            chioneLCD4Main.Open_Brightness_Rotation_Waiting(i);
                        }
                        break;
                    }

                // A _Mode other than 1 or 2 forwards nothing for the common style. The default
                // constructor mode of 0 is one such case.
                case (int)eDevieType.SysInfoStyleChioLCD_Common:
                    {
                        // As in GetResourceAndHandle_By_StyleAndID, the mode picks the device page.
                        if (_Mode == 1)
                        {
                            if (auraLite2LCDMain == null)
                                auraLite2LCDMain = (AuraLite2LCDMain)System.Windows.Application.Current.Properties["AuraLite2LCDMain"];
                            if (auraLite2LCDMain != null)
                            {
                                auraLite2LCDMain.Open_Brightness_Rotation_Waiting(i);
                            }
                        }
                        else if (_Mode == 2)
                        {
                            if (auraKKLCDMain == null)
                                auraKKLCDMain = (AuraKKLCDMain)System.Windows.Application.Current.Properties["AuraKKLCDMain"];
                            if (auraKKLCDMain != null)
                            {
                                auraKKLCDMain.Open_Brightness_Rotation_Waiting(i);
                            }
                        }
                        break;
                    }

                // SysInfoStyleChioneLCD has no case of its own, so it reaches ChioneLCDMain here,
                // the same page that style selects in GetResourceAndHandle_By_StyleAndID.
                default:
                    {
                        if (chioneLCDMain == null)
                            chioneLCDMain = (ChioneLCDMain)System.Windows.Application.Current.Properties["ChioneLCDMain"];
                        if (chioneLCDMain != null)
                        {
                            chioneLCDMain.Open_Brightness_Rotation_Waiting(i);
                        }
                        break;
                    }
            }
        }



    }
}
