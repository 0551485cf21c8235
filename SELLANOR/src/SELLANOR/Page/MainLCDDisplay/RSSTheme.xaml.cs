/*
 * A WPF control that keeps a list of RSS sites, loads the chosen feed, and turns each headline
 * into a PNG that is shown as a preview and sent through the serial messenger to the device LCD.
 * The constructor binds the site list, looks up resource paths and the matching *LCDMain object by
 * USB PID, and takes the image size from that PID's LCD resolution. StartTheme reads the site file
 * and per-PID stored settings, loads the saved feed and starts two dispatcher timers: one steps
 * headlines every few seconds, the other reloads the feed every few minutes. Each headline goes
 * through DisplayNextRssItem, RenderContentToImage and PlayOSDBuffer. StopTheme stops both timers,
 * and all handlers and ticks run on the UI dispatcher thread, so the shared fields need no
 * locking.
 */
using GarraDor;
using System;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SELLANOR.GASerialProtocol;
using System.ServiceModel.Syndication;
using System.Xml;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using GallaRo;
using DalsaVio;

namespace SELLANOR.Page.MainLCDDisplay
{
    public partial class RSSTheme : UserControl
    {
        /// <summary>
        /// Style number passed to the constructor; SetOpen_Brightness_Rotation matches it against
        /// SerialKGM.TargetMode values to choose which main object gets brightness and rotation
        /// requests.
        /// </summary>
        private int _Style = 0;
        /// <summary>
        /// Mode passed to the constructor; among the shown methods only
        /// GetResourceAndHandle_By_StyleAndID reads a mode, and it takes that as a parameter rather
        /// than from this field.
        /// </summary>
        private int _Mode = 0;

        /// <summary>
        /// Created on the first LoadSettings call with a key path built from the app name and the
        /// USB PID, so each device PID keeps its own feed choice, timings and colours.
        /// </summary>
        GACommonRegSettingsManager settingsManager;

        // System resolution
        int nLCDDisplayWidth = 480;
        /// <summary>
        /// Width and height of the rendered headline image; the constructor overwrites these
        /// defaults with the resolution looked up for the PID.
        /// </summary>
        int nLCDDisplayHeight = 480;

        /// <summary>
        /// USB product id given to the constructor; it picks the resolution, the main object and
        /// the settings key path.
        /// </summary>
        string strUSB_pid = "";
        /// <summary>
        /// Video and image folders under the resource folder for the PID's resolution, rebuilt on
        /// every call to either GetResourceAndHandle method.
        /// </summary>
        string _VideoPath_now = "";
        private string _ImagePath_now = "";

        /// <summary>
        /// Start as empty instances and are replaced with the selected main object's own collection
        /// and cache references, so after a match both objects point at the same instances.
        /// </summary>
        public Dictionary<string, VideoData> _LcdUIVideoCache_now = new Dictionary<string, VideoData>();
        public System.Collections.ObjectModel.ObservableCollection<VideoData> _LcdUIVideoCollection_now = new System.Collections.ObjectModel.ObservableCollection<VideoData>();
        public Dictionary<string, ImageData> _LcdUIImageCache_now = new Dictionary<string, ImageData>();
        public System.Collections.ObjectModel.ObservableCollection<ImageData> _LcdUIImageCollection_now = new System.Collections.ObjectModel.ObservableCollection<ImageData>();

        /// <summary>
        /// Class name of the main object picked by the last GetResourceAndHandle call; an unmatched
        /// PID or style leaves the previous name in place.
        /// </summary>
        string strMainName = "";
        /// <summary>
        /// Set by the constructor and replaced by StartTheme when it gets a non-null messenger;
        /// PlayOSDBuffer sends every frame through it.
        /// </summary>
        private DalsaVio.SerialMessenger _messenger;
        /// <summary>
        /// Queue serial number returned by the last successful SendOSDDataBuf call.
        /// </summary>
        private long lCurrentQueueSN = 0;
        private long lProcessQueueSN = 0;

        /// <summary>
        /// Main-window objects fetched lazily from Application.Current.Properties under their class
        /// names and kept here, so later lookups skip the dictionary once one is found.
        /// </summary>
        ChioneLCDMain chioneLCDMain;
        ChioneLCD2Main chioneLCD2Main;
        ChioneLCD4Main chioneLCD4Main;
        ChioneLCD5Main chioneLCD5Main;
        ChioneLCD6Main chioneLCD6Main;
        BoreasLCDMain boreasLCDMain;
        AuraLCDMain auraLCDMain;
        AIAuraLCDMain AIauraLCDMain;
        AtlasLCDMain atlasLCDMain = null;
        AuraLite2LCDMain auraLite2LCDMain;
        AuraKKLCDMain auraKKLCDMain;

        private int currentIndex = 0;
        
        /// <summary>
        /// Chooses resources by USB PID: builds the resolution-specific video and image folders,
        /// then for a known PID records the main object's name and takes over its video collection
        /// and cache. The object is read from application properties only while the cached field is
        /// still null, and a missing entry yields null, which leaves the collections unchanged. An
        /// unknown PID still updates both paths but changes nothing else.
        /// </summary>
        public void GetResourceAndHandle_By_PID(string pid)
        {
            // The resolution string becomes a folder name, so both paths follow the resolution map
            // rather than the PID itself.
            string resolution = DeviceResolutionMap.GetResolutionByPid(pid);

            _VideoPath_now = System.IO.Path.Combine(AppLocalPaths.ResourceFolder, resolution, "video");
            _ImagePath_now = System.IO.Path.Combine(AppLocalPaths.ResourceFolder, resolution, "image");

            // Most PID cases use the same pattern; several also clear the boolean flag declared
            // with the RSS fields before choosing their object.
            switch (pid)
            {
                //240x240
                case "B53D":
                    strMainName = "ChioneLCDMain";
                    // A stored value of another type makes this cast throw InvalidCastException; a
                    // missing key gives null and the null check below skips the assignment.
                    if (chioneLCDMain == null) chioneLCDMain = (ChioneLCDMain)Application.Current.Properties["ChioneLCDMain"];
                    if (chioneLCDMain != null)
                    {
                        _LcdUIVideoCollection_now = chioneLCDMain._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = chioneLCDMain._LcdUIVideoCache;
                    }
                    break;
                //?x?
                case "B53B":
                    strMainName = "BoreasLCDMain";
                    if (boreasLCDMain == null) boreasLCDMain = (BoreasLCDMain)Application.Current.Properties["BoreasLCDMain"];
                    if (boreasLCDMain != null)
                    {
                        _LcdUIVideoCollection_now = boreasLCDMain._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = boreasLCDMain._LcdUIVideoCache;
                    }
                    break;
                //480x480
                case "B547":
                    strMainName = "AuraLCDMain";
                    if (auraLCDMain == null) auraLCDMain = (AuraLCDMain)Application.Current.Properties["AuraLCDMain"];
                    if (auraLCDMain != null)
                    {
                        _LcdUIVideoCollection_now = auraLCDMain._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = auraLCDMain._LcdUIVideoCache;
                    }
                    break;
                //480x480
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
                //480x480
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
                //480x480
                case "B54B":
                    bEnableChatGPT = false;
                    strMainName = "ChioneLCD6Main";
                    if (chioneLCD6Main == null) chioneLCD6Main = (ChioneLCD6Main)Application.Current.Properties["ChioneLCD6Main"];
                    if (chioneLCD6Main != null)
                    {
                        _LcdUIVideoCollection_now = chioneLCD6Main._LcdUIVideoCollection;
                        _LcdUIVideoCache_now =chioneLCD6Main._LcdUIVideoCache;
                    }
                    break;
                //480x480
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
                //480x480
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
                //480x480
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
                // Unlisted PIDs fall through with the paths already updated but strMainName and
                // the collections untouched.
                default:
                    break;
            }
        }

        /// <summary>
        /// Does the same selection as GetResourceAndHandle_By_PID but keys on a numeric style, with
        /// mode used only to split style 8 between two devices. The resolution and folders still
        /// come from the PID. Style 9 and the matching PID case both select AIAuraLCDMain. The
        /// constructor calls only the PID version.
        /// </summary>
        public void GetResourceAndHandle_By_StyleAndID(int style, int mode, string pid)
        {
            string resolution = DeviceResolutionMap.GetResolutionByPid(pid);

            _VideoPath_now = System.IO.Path.Combine(AppLocalPaths.ResourceFolder, resolution, "video");
            _ImagePath_now = System.IO.Path.Combine(AppLocalPaths.ResourceFolder, resolution, "image");

            // Case order in this switch is not significant; each style value maps to exactly one
            // main object, and any value not listed only refreshes the paths.
            switch (style)
            {
                //240x240
                case 1:
                    strMainName = "ChioneLCDMain";
                    if (chioneLCDMain == null) chioneLCDMain = (ChioneLCDMain)Application.Current.Properties["ChioneLCDMain"];
                    if (chioneLCDMain != null)
                    {
                        _LcdUIVideoCollection_now = chioneLCDMain._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = chioneLCDMain._LcdUIVideoCache;
                    }
                    break;
                //?x?
                case 2:
                    strMainName = "BoreasLCDMain";
                    if (boreasLCDMain == null) boreasLCDMain = (BoreasLCDMain)Application.Current.Properties["BoreasLCDMain"];
                    if (boreasLCDMain != null)
                    {
                        _LcdUIVideoCollection_now = boreasLCDMain._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = boreasLCDMain._LcdUIVideoCache;
                    }
                    break;
                //480x480
                case 3:
                    strMainName = "AuraLCDMain";
                    if (auraLCDMain == null) auraLCDMain = (AuraLCDMain)Application.Current.Properties["AuraLCDMain"];
                    if (auraLCDMain != null)
                    {
                        _LcdUIVideoCollection_now = auraLCDMain._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = auraLCDMain._LcdUIVideoCache;
                    }
                    break;
                //480x480
                case 9:
                    strMainName = "AIAuraLCDMain";
                    if (AIauraLCDMain == null) AIauraLCDMain = (AIAuraLCDMain)Application.Current.Properties["AIAuraLCDMain"];
                    if (AIauraLCDMain != null)
                    {
                        _LcdUIVideoCollection_now = AIauraLCDMain._LcdUIVideoCollection;
                        _LcdUIVideoCache_now = AIauraLCDMain._LcdUIVideoCache;
                    }
                    break;
                //480x480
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
                //480x480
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
                //480x480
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
                //480x480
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
                //480x480
                case 8:
                    bEnableChatGPT = false;
                    // Style 8 covers two devices, told apart by mode; other modes set nothing.
                    switch (mode)
                    {
                        case (int)SerialKGM.TargetMode.Aura_Lite2_Stream:
                            strMainName = "AuraLite2LCDMain";
                            if (auraLite2LCDMain == null) auraLite2LCDMain = (AuraLite2LCDMain)Application.Current.Properties["AuraLite2LCDMain"];
                            if (auraLite2LCDMain != null)
                            {
                                _LcdUIVideoCollection_now = auraLite2LCDMain._LcdUIVideoCollection;
                                _LcdUIVideoCache_now = auraLite2LCDMain._LcdUIVideoCache;
                            }
                            break;
                        case (int)SerialKGM.TargetMode.AuraKK_Stream:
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
                default:
                    break;
            }
        }



        // RSS Variables
        private const string RssSitesFileName = "RssSites.json";

        /// <summary>
        /// Feed reload interval in minutes, since startRSSUpdateTimer feeds it to
        /// TimeSpan.FromMinutes; the default 60 means one reload per hour.
        /// </summary>
        int nRSSUpdateTime = 60;
        /// <summary>
        /// Seconds each headline stays on screen, used with TimeSpan.FromSeconds; the default 10
        /// gives a new headline every ten seconds.
        /// </summary>
        int nRSSNewsChangeTime = 10;

        Popup descriptionPopup;

        private System.Windows.Media.Brush BrushTitle;
        private System.Windows.Media.Brush BrushDate;
        private System.Windows.Media.Brush BrushDescription;
        private System.Windows.Media.Brush BrushBackground;

        private bool bEnableChatGPT = false;
        /// <summary>
        /// URL and title of the feed currently shown; they are written to settings only on a
        /// double-click in the site list, and Button_LoadRSSSite_Click reloads from them.
        /// </summary>
        string strRSSSiteURLNow = "";
        string strRSSSiteTileNow = "";
        System.Drawing.Color ColorSet;
        /// <summary>
        /// The constructor binds lvRssSiteItems to this one instance, so LoadRssSites refills it in
        /// place instead of replacing it.
        /// </summary>
        public ObservableCollection<RssSite> RssSites { get; set; }
        private RssSite _selectedRssSite;

        /// <summary>
        /// Indexable copy of the loaded feed's items, holding the same item objects that lvRssItems
        /// shows, so IndexOf finds a clicked list item here.
        /// </summary>
        private ObservableCollection<SyndicationItem> RssItems { get; set; }
        /// <summary>
        /// Index of the item DisplayNextRssItem will show next; it wraps to zero after the last
        /// item.
        /// </summary>
        int currentRssIndex = 0;
        /// <summary>
        /// Headline-stepping timer and feed-reload timer; each is created by its start method and
        /// set back to null by its stop method.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer RSSTimer;
        private System.Windows.Threading.DispatcherTimer RSSUpdateTimer;
        /// <summary>
        /// Used only by RenderContentToImage0; RenderContentToImage draws into a new local visual
        /// on every call.
        /// </summary>
        private DrawingVisual drawingVisual;

        private static readonly HttpClient client = new HttpClient();

        /// <summary>
        /// Builds the control, binds the empty site list, stores messenger, style, mode and PID,
        /// then resolves resources by PID and sizes the output image. Nothing is loaded or sent
        /// until StartTheme runs.
        /// </summary>
        public RSSTheme(DalsaVio.SerialMessenger messenger, int Style, int mode = 0, string szPID = "")
        {
            InitializeComponent();
            RssSites = new ObservableCollection<RssSite>();
            // Binding before anything is loaded lets later Clear and Add calls on RssSites show up
            // in the list without rebinding.
            lvRssSiteItems.ItemsSource = RssSites;

            _messenger = messenger;
            _Style = Style;
            _Mode = mode;
            strUSB_pid = szPID;

            // Resources are chosen by PID here, not by style, so Style only affects the brightness
            // and rotation dispatch.
            GetResourceAndHandle_By_PID(strUSB_pid);

            (int width, int height, int nPanelWidth, int nPanelHeight, int nDec) = DeviceResolutionMap.GetLCDUIResourceByPid(strUSB_pid);

            var (w, h) = ((double)width, (double)height);
            // Only the first two of the five values from the resolution lookup set the image size;
            // a 240x240 PID yields a 240x240 headline image.
            SetLCDSize(w, h);

            drawingVisual = new DrawingVisual();
            // One shared popup reused by MenuItem_Descript_Click; Placement Mouse opens it at the
            // pointer, and StaysOpen false lets a click elsewhere close it before its timer does.
            descriptionPopup = new Popup
            {
                AllowsTransparency = true,
                Placement = PlacementMode.Mouse,
                StaysOpen = false
            };

        }

        /// <summary>
        /// Truncates the doubles to ints; RenderContentToImage later uses these as both the layout
        /// width and the bitmap size.
        /// </summary>
        private void SetLCDSize(double width, double height)
        {
            nLCDDisplayWidth = (int)width;
            nLCDDisplayHeight = (int)height;
        }
        /// <summary>
        /// Stops and discards both timers; StartTheme builds new ones, so a stop then start picks
        /// up any changed intervals.
        /// </summary>
        public void StopTheme()
        {
            stopRSSTimer();
            stopRSSUpdateTimer();
        }

        /// <summary>
        /// A null messenger keeps the one given to the constructor; loading settings may draw and
        /// send the first headline at once.
        /// </summary>
        public void StartTheme(DalsaVio.SerialMessenger messenger)
        {
            if (messenger != null) _messenger = messenger;

            LoadSettings();
        }

        /// <summary>
        /// Accepts a colour only when all four channels are within 0 to 255; one stored channel of
        /// 300 makes the whole colour fall back to its default.
        /// </summary>
        private bool CheckColorValue(int red, int green, int blue, int alpha)
        {
            if (red < 0 || red > 255) return false;
            if (green < 0 || green > 255) return false;
            if (blue < 0 || blue > 255) return false;
            if (alpha < 0 || alpha > 255) return false;
            return true;
        }

        /// <summary>
        /// Copies the ARGB of a System.Drawing SolidBrush into a WPF SolidColorBrush; any other
        /// brush type throws ArgumentException, and LoadSettings only ever passes SolidBrush.
        /// </summary>
        private System.Windows.Media.Brush ConvertToMediaBrush(System.Drawing.Brush drawingBrush)
        {
            if (drawingBrush is System.Drawing.SolidBrush solidBrush)
            {
                var color = solidBrush.Color;
                return new SolidColorBrush(System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B));
            }
            throw new ArgumentException("Unsupported brush type.");
        }

        /// <summary>
        /// Loads the site list, then reads the saved feed, timings and colours and loads that feed.
        /// It shows the site tab and returns early when the site list is empty or the feed yields
        /// no items, so timers start only when there is something to show. An early return on an
        /// empty site list skips the colour reads as well, so the brushes keep whatever they held
        /// before.
        /// </summary>
        private void LoadSettings()
        {
            // Site list is read first because the emptiness check below uses the bound list view.
            LoadRssSites();

            // Created once per control, so later calls reuse the same key path even if the PID
            // field were changed.
            if (settingsManager == null) settingsManager = new GACommonRegSettingsManager("Software\\" + OEMManager.Current.APP_NAME + "\\" + strUSB_pid + "_LCD_Display\\RSSTheme");

            // Tab index 1 holds the site list, so with no sites the user is sent there to add one.
            if (lvRssSiteItems.Items.Count == 0)
            {
                tabControl.SelectedIndex = 1;
                return;
            }
            
            if (settingsManager != null)
            {
                strRSSSiteURLNow = settingsManager.GetStringValue("RSSSiteNowUrl");
                strRSSSiteTileNow = settingsManager.GetStringValue("RSSSiteTitle");

                // These key strings must stay exactly as written for earlier stored values to keep
                // being found; a missing value falls back to 60 minutes and 10 seconds.
                nRSSUpdateTime = (int)(settingsManager.GetDWordValue("RSSUpdaeTime") ?? 60);
                nRSSNewsChangeTime = (int)(settingsManager.GetDWordValue("RSSNewsChangeTime") ?? 10);

                // Load color settings with defaults
                var (titleRed, titleGreen, titleBlue, titleAlpha) = settingsManager.GetColorValue("Color_Title");
                // Each of the four colours follows the same pattern: read ARGB parts, check the
                // range, fall back to a fixed default, then convert to a WPF brush.
                System.Drawing.Color colorTitle = CheckColorValue(titleRed, titleGreen, titleBlue, titleAlpha)
                    ? System.Drawing.Color.FromArgb(titleAlpha, titleRed, titleGreen, titleBlue)
                    : System.Drawing.Color.FromArgb(255, 255, 255, 255); // Default white
                BrushTitle = ConvertToMediaBrush(new System.Drawing.SolidBrush(colorTitle));

                var (dateRed, dateGreen, dateBlue, dateAlpha) = settingsManager.GetColorValue("Color_Date");
                System.Drawing.Color colorDate = CheckColorValue(dateRed, dateGreen, dateBlue, dateAlpha)
                    ? System.Drawing.Color.FromArgb(dateAlpha, dateRed, dateGreen, dateBlue)
                    : System.Drawing.Color.FromArgb(255, 128, 128, 128); // Default gray
                BrushDate = ConvertToMediaBrush(new System.Drawing.SolidBrush(colorDate));

                var (descRed, descGreen, descBlue, descAlpha) = settingsManager.GetColorValue("Color_Description");
                System.Drawing.Color colorDescription = CheckColorValue(descRed, descGreen, descBlue, descAlpha)
                    ? System.Drawing.Color.FromArgb(descAlpha, descRed, descGreen, descBlue)
                    : System.Drawing.Color.FromArgb(255, 255, 255, 255); // Default white
                BrushDescription = ConvertToMediaBrush(new System.Drawing.SolidBrush(colorDescription));

                var (bgRed, bgGreen, bgBlue, bgAlpha) = settingsManager.GetColorValue("Color_Background");
                System.Drawing.Color colorBackground = CheckColorValue(bgRed, bgGreen, bgBlue, bgAlpha)
                    ? System.Drawing.Color.FromArgb(bgAlpha, bgRed, bgGreen, bgBlue)
                    : System.Drawing.Color.FromArgb(255, 0, 0, 0); // Default black
                BrushBackground = ConvertToMediaBrush(new System.Drawing.SolidBrush(colorBackground));

                // The feed is loaded after the colours, as LoadRssFeed draws its first headline.
                if (!string.IsNullOrEmpty(strRSSSiteURLNow))
                {
                    LoadRssFeed(strRSSSiteTileNow, strRSSSiteURLNow);
                }
            }
            // lvRssItems only has items after a successful LoadRssFeed, so an empty, failed or
            // unset feed lands on the site tab without starting timers.
            if (lvRssItems.Items.Count == 0)
            {
                tabControl.SelectedIndex = 1;
                return;
            }

            // Tab 0 shows the headline list and preview.
            tabControl.SelectedIndex = 0;

            // Both start methods create their timers only when the fields are null; calling
            // StartTheme again without StopTheme reuses the running timers and subscribes their
            // tick handlers a second time.
            startRSSTimer();
            startRSSUpdateTimer();
        }

        /// <summary>
        /// Accepts the messenger's result callback and takes no action on it; lCurrentQueueSN is
        /// not compared with replies here.
        /// </summary>
        public void Messenger_DataReceived(int returncode, long lQueueSN, string ReceivedMessage)
        {
            
        }

        /// <summary>
        /// Shows the clicked site's description for three seconds. The string assigned first is not
        /// a ToolTip, so the cast gives null and a fresh ToolTip is made and assigned on each
        /// click. Each click gets its own timer, which stops itself after one tick.
        /// </summary>
        private void ListViewItem_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // ContainerFromElement walks up from the clicked element to its ListViewItem; a click
            // outside any row gives null and nothing happens.
            var listViewItem = ItemsControl.ContainerFromElement(lvRssSiteItems, e.OriginalSource as DependencyObject) as ListViewItem;
            if (listViewItem != null)
            {
                var rssSite = listViewItem.DataContext as RssSite;
                if (rssSite != null)
                {
                    listViewItem.ToolTip = rssSite.Description;
                    var toolTip = listViewItem.ToolTip as ToolTip;
                    if (toolTip == null)
                    {
                        toolTip = new ToolTip();
                        listViewItem.ToolTip = toolTip;
                    }
                    toolTip.Content = rssSite.Description;
                    toolTip.IsOpen = true;

                    var timer = new System.Windows.Threading.DispatcherTimer
                    {
                        Interval = TimeSpan.FromSeconds(3)
                    };
                    timer.Tick += (s, args) =>
                    {
                        toolTip.IsOpen = false;
                        timer.Stop();
                    };
                    timer.Start();
                }
            }
        }

        /// <summary>
        /// Makes the double-clicked site current: loads its feed, stores the URL and title in
        /// settings, switches to the headline tab and, when items loaded, restarts both timers. The
        /// restart pairs give fresh timers with the current intervals and a single tick
        /// subscription each.
        /// </summary>
        private void LvRssSiteItems_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var selectedSite = lvRssSiteItems.SelectedItem as RssSite;
            if (selectedSite != null)
            {
                // The current URL and title change even if the load then fails, so a later reload
                // retries this site.
                strRSSSiteURLNow = selectedSite.Url;
                strRSSSiteTileNow = selectedSite.Title;
                LoadRssFeed(strRSSSiteTileNow, strRSSSiteURLNow);

                if (settingsManager != null)
                {
                    settingsManager.SetStringValue("RSSSiteNowUrl", strRSSSiteURLNow);
                    settingsManager.SetStringValue("RSSSiteTitle", strRSSSiteTileNow);
                }

                tabControl.SelectedIndex = 0;

                // With no items loaded, any timers already running keep their old state.
                if (lvRssItems.Items.Count > 0)
                {
                    stopRSSTimer();
                    startRSSTimer();

                    stopRSSUpdateTimer();
                    startRSSUpdateTimer();
                }
            }
        }

        /// <summary>
        /// Shows the double-clicked headline at once. currentRssIndex is set to it but not
        /// advanced, so the next tick of the headline timer draws the same item again before moving
        /// on.
        /// </summary>
        private void LvRssItems_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (lvRssItems.SelectedItem is SyndicationItem item)
            {
                // Works because RssItems and the list view hold the same item objects.
                currentRssIndex = RssItems.IndexOf(item);
                var title = RssItems[currentRssIndex].Title?.Text ?? "No title";
                var pubDate = RssItems[currentRssIndex].PublishDate.DateTime.ToString();
                var description = RssItems[currentRssIndex].Summary?.Text ?? "No description";
                RenderContentToImage(nLCDDisplayWidth, nLCDDisplayHeight, title, pubDate, description, BrushTitle, BrushDate, BrushDescription, BrushBackground);

            }
        }

        /// <summary>
        /// Reads the feed synchronously from the URL on the UI thread, so the control waits until
        /// the download and parse finish. A feed with items replaces both the list source and
        /// RssItems, resets the index and draws the first headline. An empty feed or any exception
        /// shows a message box and keeps the previous items, and this also happens when the reload
        /// timer triggers the call.
        /// </summary>
        private void LoadRssFeed(string title, string url)
        {
            LoadRSSSiteTitle.Text = title;
            try
            {
                // XmlReader.Create fetches the URL itself; SyndicationFeed.Load parses RSS 2.0 or
                // Atom 1.0 and throws on other content, which the catch below reports.
                using (var reader = XmlReader.Create(url))
                {
                    var feed = SyndicationFeed.Load(reader);
                    if (feed != null)
                    {
                        if (feed.Items.Any())
                        {
                            // The list view shows the feed's own sequence while RssItems is an
                            // indexable copy; both reference the same items.
                            lvRssItems.ItemsSource = feed.Items;
                            RssItems = new ObservableCollection<SyndicationItem>(feed.Items);
                            currentRssIndex = 0;
                            DisplayNextRssItem();
                        }
                        else
                        {
                            MessageBox.Show(OEMManager.Current.APP_NAME + ": No items found in the feed.");
                        }
                    }
                    else
                    {
                        MessageBox.Show(OEMManager.Current.APP_NAME + ": Feed is null.");
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(OEMManager.Current.APP_NAME + ": Error loading RSS feed: " + ex.Message);
            }
        }

        /// <summary>
        /// Reloads the current feed and restarts only the headline timer, and it is also what the
        /// reload timer calls with null arguments. LoadRssFeed has already drawn item 0 and moved
        /// the index to 1; resetting it here means the next tick draws item 0 again. The index is
        /// reset even when the load fails and the old items remain.
        /// </summary>
        private void Button_LoadRSSSite_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(strRSSSiteURLNow))
            {
                LoadRssFeed(strRSSSiteTileNow, strRSSSiteURLNow);
                currentRssIndex = 0;

                if (lvRssItems.Items.Count > 0)
                {
                    stopRSSTimer();
                    startRSSTimer();
                }
            }
        }

        /// <summary>
        /// Adds a site from the dialog only when it closes with true, then saves the whole list.
        /// </summary>
        private void Button_AddRSSSite_Click(object sender, RoutedEventArgs e)
        {
            SELLANOR.Common.RssSiteDialog dialog = new SELLANOR.Common.RssSiteDialog();
            if (dialog.ShowDialog() == true)
            {
                RssSite newSite = new RssSite
                {
                    Title = dialog.TitleText,
                    Url = dialog.UrlText,
                    Description = dialog.DescriptionText
                };
                RssSites.Add(newSite);
                SaveRssSites();
            }
        }

        /// <summary>
        /// Writes the whole list as JSON, which System.Text.Json builds from RssSite's public
        /// properties, replacing the file each time; errors show a message box and the in-memory
        /// list is kept.
        /// </summary>
        private void SaveRssSites()
        {
            try
            {
                string json = System.Text.Json.JsonSerializer.Serialize(RssSites);
                // A relative file name, so the file sits in the process's current working
                // directory.
                File.WriteAllText(RssSitesFileName, json);
            }
            catch (Exception ex)
            {
                MessageBox.Show(OEMManager.Current.APP_NAME + ": Error saving RSS sites: " + ex.Message);
            }
        }

        /// <summary>
        /// Refills RssSites from the JSON file; a missing file or a JSON null leaves the list as it
        /// was, and parse or read errors are shown in a message box.
        /// </summary>
        private void LoadRssSites()
        {
            try
            {
                if (File.Exists(RssSitesFileName))
                {
                    string json = File.ReadAllText(RssSitesFileName);
                    var sites = System.Text.Json.JsonSerializer.Deserialize<ObservableCollection<RssSite>>(json);
                    if (sites != null)
                    {
                        // Clear and re-add keep the instance the list view is bound to.
                        RssSites.Clear();
                        foreach (var site in sites)
                        {
                            RssSites.Add(site);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(OEMManager.Current.APP_NAME + ": Error loading RSS sites: " + ex.Message);
            }
        }

        /// <summary>
        /// First step of a two-step delete: remembers the selected site and shows the confirm
        /// button; nothing is removed until btnConfirmDelete_Click.
        /// </summary>
        private void MenuItem_Delete_Click(object sender, RoutedEventArgs e)
        {
            var selectedSite = lvRssSiteItems.SelectedItem as RssSite;
            if (selectedSite != null)
            {
                _selectedRssSite = selectedSite;
                btnConfirmDelete.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Edits the selected site in place through the same dialog and saves on true. The current
        /// URL and title are separate strings, so editing the site that is playing does not change
        /// what reloads until it is double-clicked again.
        /// </summary>
        private void MenuItem_Edit_Click(object sender, RoutedEventArgs e)
        {
            var selectedSite = lvRssSiteItems.SelectedItem as RssSite;
            if (selectedSite != null)
            {
                // Use the same dialog but with different properties for editing
                var dialog = new SELLANOR.Common.RssSiteDialog
                {
                    TitleText = selectedSite.Title,
                    UrlText = selectedSite.Url,
                    DescriptionText = selectedSite.Description,
                    ActionButtonText = "Modify"
                };

                if (dialog.ShowDialog() == true)
                {
                    selectedSite.Title = dialog.TitleText;
                    selectedSite.Url = dialog.UrlText;
                    selectedSite.Description = dialog.DescriptionText;
                    // Refresh re-reads every row so the edited text shows whether or not RssSite
                    // reports its own changes.
                    lvRssSiteItems.Items.Refresh();
                    SaveRssSites();
                }
            }
            else
            {
                MessageBox.Show(OEMManager.Current.APP_NAME + ": Please select an item to edit.");
            }
        }

        /// <summary>
        /// Shows the selected site's description in the shared popup at the mouse for two seconds.
        /// If the row has no generated container, for example when it is scrolled out of a
        /// virtualised list, nothing is shown.
        /// </summary>
        private void MenuItem_Descript_Click(object sender, RoutedEventArgs e)
        {
            var selectedSite = lvRssSiteItems.SelectedItem as RssSite;
            if (selectedSite != null)
            {
                var listViewItem = lvRssSiteItems.ItemContainerGenerator.ContainerFromItem(selectedSite) as ListViewItem;
                if (listViewItem != null)
                {
                    // Create a custom description popup
                    var descriptionContent = new Border
                    {
                        Background = Brushes.LightYellow,
                        BorderBrush = Brushes.Black,
                        BorderThickness = new Thickness(1),
                        Child = new TextBlock
                        {
                            Text = selectedSite.Description,
                            Padding = new Thickness(10)
                        }
                    };
                    // Replacing Child reuses the one popup, so a second request before the first
                    // timer ends just swaps the text; the earlier timer can still close it.
                    descriptionPopup.Child = descriptionContent;
                    descriptionPopup.IsOpen = true;

                    // Create a timer to close the popup after 2 seconds
                    var timer = new System.Windows.Threading.DispatcherTimer
                    {
                        Interval = TimeSpan.FromSeconds(2)
                    };
                    timer.Tick += (s, args) =>
                    {
                        descriptionPopup.IsOpen = false;
                        timer.Stop();
                    };
                    timer.Start();
                }
            }
        }

        /// <summary>
        /// Removes the site remembered by MenuItem_Delete_Click, even if the selection has moved
        /// since, then saves and hides the confirm button.
        /// </summary>
        private void btnConfirmDelete_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedRssSite != null)
            {
                RssSites.Remove(_selectedRssSite);
                SaveRssSites();
                _selectedRssSite = null;
                btnConfirmDelete.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Drops the pending delete without touching the list.
        /// </summary>
        private void btnCancelDelete_Click(object sender, RoutedEventArgs e)
        {
            _selectedRssSite = null;
            btnConfirmDelete.Visibility = Visibility.Collapsed;
        }

        private void Border_MouseDownBrightness_Rotation(object sender, MouseButtonEventArgs e)
        {
            // The border Tag chooses the action: 1 is brightness, 2 rotation and 3 settings,
            // passed on unchanged.
            int i = Convert.ToInt32(((Border)sender).Tag);
            SetOpen_Brightness_Rotation(i);
        }

        /// <summary>
        /// Sends brightness, rotation or settings requests to the main object matching _Style,
        /// fetching it from application properties on first use. A style of 7 goes to
        /// ChioneLCD4Main, and any value not listed goes to ChioneLCDMain. A missing object means
        /// the request is silently not sent.
        /// </summary>
        private void SetOpen_Brightness_Rotation(int i)
        {
            switch (_Style)
            {
                case (int)SerialKGM.TargetMode.Atlas:
                    if (atlasLCDMain == null) atlasLCDMain = (AtlasLCDMain)Application.Current.Properties["AtlasLCDMain"];
                    if (atlasLCDMain != null) atlasLCDMain.Open_Brightness_Rotation_Waiting(i);
                    break;
                case (int)SerialKGM.TargetMode.Aura_Stream:
                    if (auraLCDMain == null) auraLCDMain = (AuraLCDMain)Application.Current.Properties["AuraLCDMain"];
                    if (auraLCDMain != null) auraLCDMain.Open_Brightness_Rotation_Waiting(i);
                    break;
                case (int)SerialKGM.TargetMode.AIAura_Stream:
                    if (AIauraLCDMain == null) AIauraLCDMain = (AIAuraLCDMain)Application.Current.Properties["AIAuraLCDMain"];
                    if (AIauraLCDMain != null) AIauraLCDMain.Open_Brightness_Rotation_Waiting(i);
                    break;
                case (int)SerialKGM.TargetMode.Boreas:
                    if (boreasLCDMain == null) boreasLCDMain = (BoreasLCDMain)Application.Current.Properties["BoreasLCDMain"];
                    if (boreasLCDMain != null) boreasLCDMain.Open_Brightness_Rotation_Waiting(i);
                    break;
                case (int)SerialKGM.TargetMode.CHIONE_V2:
                    if (chioneLCD5Main == null) chioneLCD5Main = (ChioneLCD5Main)Application.Current.Properties["ChioneLCD5Main"];
                    if (chioneLCD5Main != null) chioneLCD5Main.Open_Brightness_Rotation_Waiting(i);
                    break;
                case (int)SerialKGM.TargetMode.CHIONE_V4:
                    if (chioneLCD6Main == null) chioneLCD6Main = (ChioneLCD6Main)Application.Current.Properties["ChioneLCD6Main"];
                    if (chioneLCD6Main != null) chioneLCD6Main.Open_Brightness_Rotation_Waiting(i);
                    break;
                case 7:
                    if (chioneLCD4Main == null) chioneLCD4Main = (ChioneLCD4Main)Application.Current.Properties["ChioneLCD4Main"];
                    if (chioneLCD4Main != null) chioneLCD4Main.Open_Brightness_Rotation_Waiting(i);
                    break;
                default:
                    if (chioneLCDMain == null) chioneLCDMain = (ChioneLCDMain)Application.Current.Properties["ChioneLCDMain"];
                    if (chioneLCDMain != null) chioneLCDMain.Open_Brightness_Rotation_Waiting(i);
                    break;
            }
        }

        /// <summary>
        /// Creates the reload timer only if none exists, reading nRSSUpdateTime at that moment;
        /// later changes to the interval apply only after stopRSSUpdateTimer sets the field back to
        /// null.
        /// </summary>
        private void startRSSUpdateTimer()
        {
            if (RSSUpdateTimer == null)
            {
                RSSUpdateTimer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromMinutes(nRSSUpdateTime)
                };
            }

            if (RSSUpdateTimer != null)
            {
                // Subscribes on every call, so calling this twice without a stop doubles the
                // reloads per interval.
                RSSUpdateTimer.Tick += RSSUpdateTimer_Tick;
                RSSUpdateTimer.Start();
            }
        }

        /// <summary>
        /// Setting the field to null makes the next start build a new timer; the old timer keeps
        /// its handler but no longer ticks.
        /// </summary>
        private void stopRSSUpdateTimer()
        {
            if (RSSUpdateTimer != null)
            {
                RSSUpdateTimer.Stop();
                RSSUpdateTimer = null;
            }
        }

        /// <summary>
        /// Same create-once pattern as the reload timer, with nRSSNewsChangeTime in seconds read at
        /// creation time.
        /// </summary>
        private void startRSSTimer()
        {
            if (RSSTimer == null)
            {
                RSSTimer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(nRSSNewsChangeTime)
                };
            }

            if (RSSTimer != null)
            {
                RSSTimer.Tick += RSSTimer_Tick;
                RSSTimer.Start();
            }
        }

        /// <summary>
        /// Stops and drops the headline timer so the next start creates a new one with a single
        /// subscription.
        /// </summary>
        private void stopRSSTimer()
        {
            if (RSSTimer != null)
            {
                RSSTimer.Stop();
                RSSTimer = null;
            }
        }

        /// <summary>
        /// Skips the tick when no feed has loaded or it has no items, so the timer may run without
        /// drawing.
        /// </summary>
        private void RSSTimer_Tick(object sender, EventArgs e)
        {
            if (RssItems != null && RssItems.Count > 0)
            {
                DisplayNextRssItem();
            }
        }

        /// <summary>
        /// Reloads by reusing the button handler, which also restarts the headline timer so the new
        /// items start from the top.
        /// </summary>
        private void RSSUpdateTimer_Tick(object sender, EventArgs e)
        {
            Button_LoadRSSSite_Click(null,null);
        }

        /// <summary>
        /// Draws the item at currentRssIndex, selects it, focuses it and scrolls it into view, then
        /// moves the index on with wrap-around: with 5 items an index of 4 becomes (4 + 1) % 5 = 0.
        /// Focusing takes keyboard focus on every tick. Callers must make sure RssItems has at
        /// least one item.
        /// </summary>
        private void DisplayNextRssItem()
        {
            // Display the current RSS item
            var item = RssItems[currentRssIndex];
            var title = item.Title?.Text ?? "No title";
            // An item without a date carries the default DateTimeOffset, which prints as year
            // 0001; the text uses the current culture's date format.
            var pubDate = item.PublishDate.DateTime.ToString();
            var description = item.Summary?.Text ?? "No description";

            RenderContentToImage(nLCDDisplayWidth, nLCDDisplayHeight, title, pubDate, description, BrushTitle, BrushDate, BrushDescription, BrushBackground);

            // Highlight the corresponding ListViewItem
            lvRssItems.SelectedItem = item;
            // Rows outside the generated range give no container, so only the selection changes
            // for them.
            var listViewItem = lvRssItems.ItemContainerGenerator.ContainerFromItem(item) as ListViewItem;
            if (listViewItem != null)
            {
                listViewItem.Focus();      // Focus the item
                listViewItem.BringIntoView(); // Ensure it is visible in the ListView
            }

            // Move to the next item and wrap around if necessary
            currentRssIndex = (currentRssIndex + 1) % RssItems.Count;
        }

        /// <summary>
        /// Draws the current item and advances the index like DisplayNextRssItem, without
        /// selecting, focusing or scrolling the list.
        /// </summary>
        private void DisplayNextRssItem0()
        {
            var title = RssItems[currentRssIndex].Title?.Text ?? "No title";
            var pubDate = RssItems[currentRssIndex].PublishDate.DateTime.ToString();
            var description = RssItems[currentRssIndex].Summary?.Text ?? "No description";

            RenderContentToImage(nLCDDisplayWidth, nLCDDisplayHeight, title, pubDate, description, BrushTitle, BrushDate, BrushDescription, BrushBackground);

            currentRssIndex = (currentRssIndex + 1) % RssItems.Count;
        }

        /// <summary>
        /// Lays out title, date and description as centred text on a solid background, renders it
        /// to a newWidth x newHeight bitmap at 96 DPI, encodes it as PNG, shows it in overlayImage
        /// and passes the bytes to PlayOSDBuffer. Sizes scale from a 480-pixel design: at width 240
        /// the factor is 0.5, so title and description fonts are 16 and the date font 12.
        /// </summary>
        private void RenderContentToImage(int newWidth, int newHeight, string title, string pubDate, string description, System.Windows.Media.Brush colorTitle, System.Windows.Media.Brush colorDate, System.Windows.Media.Brush colorDescription, System.Windows.Media.Brush colorBackground)
        {
            // A new local visual per call; the field of the same name is left alone.
            var drawingVisual = new DrawingVisual();
            using (var drawingContext = drawingVisual.RenderOpen())
            {
                drawingContext.DrawRectangle(colorBackground, null, new Rect(0, 0, newWidth, newHeight));

                //scale content to newWidth at 480x480

                double totalWidth = newWidth * 0.9;
                // The text block is 90% of the width and centred: at 480, totalWidth is 432 and
                // marginLeft 24; at 240 they are 216 and 12.
                double marginLeft = (newWidth - totalWidth) / 2;

                // Adjust font sizes proportionally
                double titleFontSize = 32 * (newWidth / 480.0);
                double dateFontSize = 24 * (newWidth / 480.0);
                double descriptionFontSize = 32 * (newWidth / 480.0);

                // Draw the title (with wrapping if necessary)
                var formattedTitle = new FormattedText(
                    title,
                    System.Globalization.CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight,
                    new Typeface("Segoe UI"),
                    titleFontSize,
                    colorTitle,
                    VisualTreeHelper.GetDpi(this).PixelsPerDip)
                {
                    MaxTextWidth = totalWidth,
                    MaxLineCount = 3, // Limit to 3 lines
                    Trimming = TextTrimming.WordEllipsis,
                    TextAlignment = TextAlignment.Center // Center align
                };
                // Title starts 10 pixels from the top and wraps to at most three lines, trimmed at
                // a word with an ellipsis.
                drawingContext.DrawText(formattedTitle, new Point(marginLeft, 10));

                // Calculate the height of the formatted title
                double titleHeight = formattedTitle.Height;

                // Draw the pubDate
                var formattedPubDate = new FormattedText(
                    pubDate,
                    System.Globalization.CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight,
                    new Typeface("Segoe UI"),
                    dateFontSize,
                    colorDate,
                    VisualTreeHelper.GetDpi(this).PixelsPerDip)
                {
                    MaxTextWidth = totalWidth,
                    TextAlignment = TextAlignment.Center // Center align
                };
                // Date sits 5 pixels under the title's measured height, so a longer title pushes
                // everything below it down.
                drawingContext.DrawText(formattedPubDate, new Point(marginLeft, 10 + titleHeight + 5));

                // Calculate the height of the pubDate
                double pubDateHeight = formattedPubDate.Height;

                // Draw the description
                var formattedText = new FormattedText(
                    description,
                    System.Globalization.CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight,
                    new Typeface("Segoe UI"),
                    descriptionFontSize,
                    colorDescription,
                    VisualTreeHelper.GetDpi(this).PixelsPerDip)
                {
                    MaxTextWidth = totalWidth,
                    TextAlignment = TextAlignment.Center // Center align
                };
                // The description has no line limit; text past the bottom falls outside the bitmap
                // and is cut off when rendered.
                drawingContext.DrawText(formattedText, new Point(marginLeft, 10 + titleHeight + 5 + pubDateHeight + 5));
            }

            // Pixel size equals the layout size because 96 DPI maps one device-independent unit to
            // one pixel.
            var renderTargetBitmap = new RenderTargetBitmap(newWidth, newHeight, 96, 96, PixelFormats.Pbgra32);
            renderTargetBitmap.Render(drawingVisual);

            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(renderTargetBitmap));

            using (var stream = new MemoryStream())
            {
                encoder.Save(stream);
                stream.Seek(0, SeekOrigin.Begin);

                var bitmapImage = new BitmapImage();
                bitmapImage.BeginInit();
                bitmapImage.StreamSource = stream;
                // OnLoad decodes the whole stream during EndInit, so the image stays usable after
                // the stream is disposed at the end of this block.
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImage.EndInit();

                // This preview is replaced again by PlayOSDBuffer when the frame is actually sent.
                overlayImage.Source = bitmapImage;

                // Convert the rendered image to png byte array
                byte[] pngOSDImage = stream.ToArray();
                // ToArray copies the whole buffer regardless of the stream position left by the
                // image decoder.
                PlayOSDBuffer(pngOSDImage);
            }
        }

        /// <summary>
        /// Same render-encode-send path as RenderContentToImage but with fixed font sizes of 32, 24
        /// and 32, a 10-pixel left inset, text width newWidth minus 10, and 10-pixel gaps starting
        /// 20 pixels from the top; it draws into the shared drawingVisual field.
        /// </summary>
        private void RenderContentToImage0(int newWidth, int newHeight, string title, string pubDate,string description, System.Windows.Media.Brush colorTitle, System.Windows.Media.Brush colorDate, System.Windows.Media.Brush colorDescription, System.Windows.Media.Brush colorBackground)
        {
            using (var drawingContext = drawingVisual.RenderOpen())
            {
                drawingContext.DrawRectangle(colorBackground, null, new Rect(0, 0, newWidth, newHeight));

                // Draw the title (with wrapping if necessary)
                var formattedTitle = new FormattedText(
                    title,
                    System.Globalization.CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight,
                    new Typeface("Segoe UI"),
                    32,
                    colorTitle,
                    VisualTreeHelper.GetDpi(this).PixelsPerDip)
                {
                    MaxTextWidth = newWidth - 10, // Padding
                    MaxLineCount = 3, // Limit to 3 lines
                    Trimming = TextTrimming.WordEllipsis,
                    TextAlignment = TextAlignment.Center // Center align
                };
                // With x at 10 and width newWidth minus 10, the text block ends exactly at the
                // right edge: at 480 it spans 10 to 480.
                drawingContext.DrawText(formattedTitle, new Point(10, 20));

                // Calculate the height of the formatted title
                double titleHeight = formattedTitle.Height;

                // Draw the pubDate
                var formattedPubDate = new FormattedText(
                    pubDate,
                    System.Globalization.CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight,
                    new Typeface("Segoe UI"),
                    24,
                    colorDate,
                    VisualTreeHelper.GetDpi(this).PixelsPerDip)
                {
                    MaxTextWidth = newWidth - 10, // Padding
                    TextAlignment = TextAlignment.Center // Center align
                };
                drawingContext.DrawText(formattedPubDate, new Point(10, 20 + titleHeight + 10));

                // Calculate the height of the pubDate
                double pubDateHeight = formattedPubDate.Height;

                // Draw the description
                var formattedText = new FormattedText(
                    description,
                    System.Globalization.CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight,
                    new Typeface("Segoe UI"),
                    32,
                    colorDescription,
                    VisualTreeHelper.GetDpi(this).PixelsPerDip)
                {
                    MaxTextWidth = newWidth - 10, // Padding
                    TextAlignment = TextAlignment.Center // Center align
                };
                drawingContext.DrawText(formattedText, new Point(10, 20 + titleHeight + 10 + pubDateHeight + 10));
            }

            var renderTargetBitmap = new RenderTargetBitmap(newWidth, newHeight, 96, 96, PixelFormats.Pbgra32);
            renderTargetBitmap.Render(drawingVisual);

            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(renderTargetBitmap));

            using (var stream = new MemoryStream())
            {
                encoder.Save(stream);
                stream.Seek(0, SeekOrigin.Begin);

                var bitmapImage = new BitmapImage();
                bitmapImage.BeginInit();
                bitmapImage.StreamSource = stream;
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImage.EndInit();

                overlayImage.Source = bitmapImage;

                // Convert the rendered image to png byte array
                byte[] pngOSDImage = stream.ToArray();
                PlayOSDBuffer(pngOSDImage);
            }
        }

        /// <summary>
        /// Sends a frame only when the messenger exists, reports true from Status and has fewer
        /// than 2 frames queued; otherwise the frame is dropped, so a slow device skips headlines
        /// rather than building a backlog. After a send the preview is reloaded from the same
        /// bytes.
        /// </summary>
        private void PlayOSDBuffer(byte[] outputImagePng)
        {
            if (_messenger != null && _messenger.Status() && _messenger.GetQueueCount() < 2 && outputImagePng != null)
            {
                int imageSize = outputImagePng.Length;
                try
                {
                    // Stores the serial number returned for the queued frame.
                    lCurrentQueueSN = _messenger.SendOSDDataBuf(outputImagePng, 0, 0, 0);
                    // Exceptions from sending or decoding are caught and discarded, so a failed
                    // frame leaves the earlier preview and serial number in place.
                    overlayImage.Source = GACommonMedia.GetImageFromByteArray(outputImagePng);
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
