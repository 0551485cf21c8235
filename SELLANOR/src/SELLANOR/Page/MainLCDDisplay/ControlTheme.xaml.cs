/*
 * Drives one LCD device's settings panel: it takes a device PID (or a style and mode), binds to
 * the matching shared LCD main object kept in Application.Current.Properties, and sizes all media
 * to that device's resolution. Buttons, radio buttons and the brightness slider become
 * SerialMessenger commands, and every messenger call is made only while the messenger is non-null
 * and Status() is true. Images, GIFs and MP4s picked in file dialogs are resized, cropped or
 * converted, then sent as background or OSD data. Background sends are recorded by queue serial
 * number so ProcessLCDPlayCallback can time them and retire them. Device replies arrive through
 * Messenger_DataReceived and update the brightness, rotation, serial and version fields on the UI
 * thread. StartTheme must run before the dialog and crop-method paths, because only LoadSettings,
 * which it calls, creates the registry settings store those paths use.
 */
using GallaRo;
using GarraDor;
using DalsaVio;
using MyClassLibrary.LCD;
using HidSharp;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Resources;


namespace SELLANOR.Page.MainLCDDisplay
{
    /// <summary>
    /// ControlTheme.xaml 的互動邏輯
    /// </summary>
    public partial class ControlTheme : System.Windows.Controls.UserControl
    {
        int _Style = 0;
        int _Mode = 0;
        /// <summary>
        /// The messenger that every device command goes through. The constructor sets it, and
        /// StartTheme replaces it only when given a non-null one. Each sender checks that it is
        /// non-null and that Status() reports true before it sends anything, so clicks while
        /// disconnected do nothing.
        /// </summary>
        SerialMessenger _messenger = null;
        /// <summary>
        /// Registry-backed store created in LoadSettings and null until StartTheme has run. The
        /// file-dialog handlers dereference it directly to read and save folders, so they depend on
        /// StartTheme having been called first. The crop-method handlers check it and only update
        /// their fields while it is null.
        /// </summary>
        GACommonRegSettingsManager settingsManager = null;

        /// <summary>
        /// Background sends still waiting for their completion callback, one entry per queued send.
        /// AddMyLCDPlayData appends to it and ProcessLCDPlayCallback removes the matched entry
        /// together with every entry sent earlier.
        /// </summary>
        private List<MyLCDPlayData> MyLCDPlayDataList = new List<MyLCDPlayData>();

        /// <summary>
        /// Target LCD size in pixels. The constructor overwrites the 480 defaults with the PID's
        /// resolution, and these values are then passed to every resize, crop and GIF or MP4
        /// conversion in this control.
        /// </summary>
        public int nLCDDisplayWidth = 480;
        public int nLCDDisplayHeight = 480;

        string strUSB_pid = "";


        /// <summary>
        /// Per-resolution resource folders of the form ResourceFolder\&lt;resolution&gt;\video and
        /// ResourceFolder\&lt;resolution&gt;\image, recomputed each time either binding method
        /// runs.
        /// </summary>
        string _VideoPath_now = "";
        string _ImagePath_now = "";



        /// <summary>
        /// Cached references to the shared per-model main objects. Each one is fetched from
        /// Application.Current.Properties only while it is still null, so after a successful fetch
        /// the binding methods reuse it without another lookup.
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
        /// The video cache and collections start as private empty instances. A successful binding
        /// replaces them with the bound main object's own instances, so both sides then work on the
        /// same objects. The image cache and collection are not rebound by either binding method.
        /// </summary>
        public Dictionary<string, VideoData> _LcdUIVideoCache_now = new Dictionary<string, VideoData>();

        public System.Collections.ObjectModel.ObservableCollection<VideoData> _LcdUIVideoCollection_now = new System.Collections.ObjectModel.ObservableCollection<VideoData>();
        public Dictionary<string, ImageData> _LcdUIImageCache_now = new Dictionary<string, ImageData>();

        public System.Collections.ObjectModel.ObservableCollection<ImageData> _LcdUIImageCollection_now = new System.Collections.ObjectModel.ObservableCollection<ImageData>();

        string strMainName = "";

        /// <summary>
        /// Index into the fixed test folder used by Test4Button_Click. It starts at 1, advances
        /// after each frame is shown, and is reset to 0 when it reaches the file count.
        /// </summary>
        int testVideoIndex = 1;


        /// <summary>
        /// Serial number returned by the most recent queued send. Each send overwrites it, so it
        /// only ever refers to the latest command.
        /// </summary>
        long lCurrentQueueSN = 0;



        /// <summary>
        /// Path of the file most recently chosen in any of the file dialogs. Every dialog handler
        /// overwrites it before acting on it, so it is not tied to one kind of file.
        /// </summary>
        string videoFilePath = "";

        bool bEnableChatGPT = false;

        /// <summary>
        /// Loaded from the registry in LoadSettings. A crop method of exactly 1 selects ResizeImage
        /// in PlayOSDFile and PlayBGFile; any other value, including a missing setting read as 0,
        /// selects ResizeAndCropImage.
        /// </summary>
        string strOSDFolder;
        int nOSDCropMethod;

        int nBGCropMethod;

        /// <summary>
        /// Byte limit for sending an MP4 as the background in PlayBGFile. The size is checked from
        /// file info before reading, so a larger file is skipped without being loaded into memory.
        /// </summary>
        private static readonly long MaxPlayVideoFileSize = 26214400L;
        private static readonly long MaxConvertFileSize = 524288000L;

        /// <summary>
        /// The order matters. The PID binding sets the resource paths and the shared collections,
        /// then the resolution lookup sets the LCD size that every later resize uses. The slider's
        /// track exists only after its template is applied, so hooking the thumb waits for Loaded.
        /// Settings are not read here; StartTheme reads them.
        /// </summary>
        public ControlTheme(SerialMessenger messenger, int Style, int mode = 0, string szPID = "")
        {
            this.InitializeComponent();
            this._messenger = messenger;
            this._Style = Style;
            this._Mode = mode;
            strUSB_pid = szPID;
            GetResourceAndHandle_By_PID(strUSB_pid);
            // Only width and height, the first two items of the five-item tuple, are used.
            var (width, height, _, _, _) = GallaRo.DeviceResolutionMap.GetLCDUIResourceByPid(strUSB_pid);
            SetLCDSize(width, height);

            BrightSlider.Loaded += BrightSlider_Loaded;

        }
        /// <summary>
        /// Binds this control to the shared main object for a device PID. For a known PID it
        /// records the Properties key in strMainName, fetches and casts the object if it is not
        /// cached yet, and, when that object exists, adopts its video collection and cache. An
        /// unknown PID updates only the resource paths. The explicit cast throws
        /// InvalidCastException if the Properties entry holds an object of another type.
        /// </summary>
        public void GetResourceAndHandle_By_PID(string pid)
        {
            var resolution = GallaRo.DeviceResolutionMap.GetResolutionByPid(pid);
            _VideoPath_now = System.IO.Path.Combine(GallaRo.AppLocalPaths.ResourceFolder, resolution, "video");
            _ImagePath_now = System.IO.Path.Combine(GallaRo.AppLocalPaths.ResourceFolder, resolution, "image");

            switch (pid)
            {
                case "B53D":
                    {
                        strMainName = "ChioneLCDMain";
                        if (chioneLCDMain == null)
                        {
                            // Indexing Application.Properties with a missing key yields null. The
                            // null check below then keeps the collections from any earlier binding
                            // instead of clearing them.
                            chioneLCDMain = (ChioneLCDMain)System.Windows.Application.Current.Properties[strMainName];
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
                            boreasLCDMain = (BoreasLCDMain)System.Windows.Application.Current.Properties[strMainName];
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
                            auraLCDMain = (AuraLCDMain)System.Windows.Application.Current.Properties[strMainName];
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
                        // Several PIDs clear bEnableChatGPT here. B53D, B53B, B547 and B551 leave
                        // the flag as it was.
                        bEnableChatGPT = false;
                        strMainName = "AtlasLCDMain";
                        if (atlasLCDMain == null)
                        {
                            atlasLCDMain = (AtlasLCDMain)System.Windows.Application.Current.Properties[strMainName];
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
                            chioneLCD5Main = (ChioneLCD5Main)System.Windows.Application.Current.Properties[strMainName];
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
                            chioneLCD6Main = (ChioneLCD6Main)System.Windows.Application.Current.Properties[strMainName];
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
                            chioneLCD4Main = (ChioneLCD4Main)System.Windows.Application.Current.Properties[strMainName];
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
                            auraLite2LCDMain = (AuraLite2LCDMain)System.Windows.Application.Current.Properties[strMainName];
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
                            auraKKLCDMain = (AuraKKLCDMain)System.Windows.Application.Current.Properties[strMainName];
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
                            AIauraLCDMain = (AIAuraLCDMain)System.Windows.Application.Current.Properties[strMainName];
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
        /// Same binding as GetResourceAndHandle_By_PID, but chosen by LCD style and, for AuraLite,
        /// by mode.
        /// </summary>
        public void GetResourceAndHandle_By_StyleAndID(int style, int mode, string pid)
        {
            // The resource paths still come from the PID, even though the object bound below is
            // chosen by style.
            var resolution = GallaRo.DeviceResolutionMap.GetResolutionByPid(pid);
            _VideoPath_now = System.IO.Path.Combine(GallaRo.AppLocalPaths.ResourceFolder, resolution, "video");
            _ImagePath_now = System.IO.Path.Combine(GallaRo.AppLocalPaths.ResourceFolder, resolution, "image");

            switch (style)
            {
                case (int)LCDUIHandleType.ChioneLCD:
                    {
                        strMainName = "ChioneLCDMain";
                        if (chioneLCDMain == null)
                        {
                            chioneLCDMain = (ChioneLCDMain)System.Windows.Application.Current.Properties[strMainName];
                        }

                        if (chioneLCDMain != null)
                        {
                            _LcdUIVideoCollection_now = chioneLCDMain._LcdUIVideoCollection;
                            _LcdUIVideoCache_now = chioneLCDMain._LcdUIVideoCache;
                        }

                        break;
                    }
                case (int)LCDUIHandleType.BoreasLCD:
                    {
                        strMainName = "BoreasLCDMain";
                        if (boreasLCDMain == null)
                        {
                            boreasLCDMain = (BoreasLCDMain)System.Windows.Application.Current.Properties[strMainName];
                        }

                        if (boreasLCDMain != null)
                        {
                            _LcdUIVideoCollection_now = boreasLCDMain._LcdUIVideoCollection;
                            _LcdUIVideoCache_now = boreasLCDMain._LcdUIVideoCache;
                        }
                        break;
                    }
                case (int)LCDUIHandleType.AuraLCD:
                    {
                        strMainName = "AuraLCDMain";
                        if (auraLCDMain == null)
                        {
                            auraLCDMain = (AuraLCDMain)System.Windows.Application.Current.Properties[strMainName];
                        }

                        if (auraLCDMain != null)
                        {
                            _LcdUIVideoCollection_now = auraLCDMain._LcdUIVideoCollection;
                            _LcdUIVideoCache_now = auraLCDMain._LcdUIVideoCache;
                        }
                        break;
                    }
                case (int)LCDUIHandleType.AIAura:
                    {
                        strMainName = "AIAuraLCDMain";
                        if (AIauraLCDMain == null)
                        {
                            AIauraLCDMain = (AIAuraLCDMain)System.Windows.Application.Current.Properties[strMainName];
                        }

                        if (AIauraLCDMain != null)
                        {
                            _LcdUIVideoCollection_now = AIauraLCDMain._LcdUIVideoCollection;
                            _LcdUIVideoCache_now = AIauraLCDMain._LcdUIVideoCache;
                        }
                        break;
                    }
                case (int)LCDUIHandleType.Atlas:
                    {
                        bEnableChatGPT = false;
                        strMainName = "AtlasLCDMain";
                        if (atlasLCDMain == null)
                        {
                            atlasLCDMain = (AtlasLCDMain)System.Windows.Application.Current.Properties[strMainName];
                        }

                        if (atlasLCDMain != null)
                        {
                            _LcdUIVideoCollection_now = atlasLCDMain._LcdUIVideoCollection;
                            _LcdUIVideoCache_now = atlasLCDMain._LcdUIVideoCache;
                        }
                        break;
                    }
                case (int)LCDUIHandleType.ChioneLCD5:
                    {
                        bEnableChatGPT = false;
                        strMainName = "ChioneLCD5Main";
                        if (chioneLCD5Main == null)
                        {
                            chioneLCD5Main = (ChioneLCD5Main)System.Windows.Application.Current.Properties[strMainName];
                        }

                        if (chioneLCD5Main != null)
                        {
                            _LcdUIVideoCollection_now = chioneLCD5Main._LcdUIVideoCollection;
                            _LcdUIVideoCache_now = chioneLCD5Main._LcdUIVideoCache;
                        }
                        break;
                    }
                case (int)LCDUIHandleType.ChioneLCD6:
                    {
                        bEnableChatGPT = false;
                        strMainName = "ChioneLCD6Main";
                        if (chioneLCD6Main == null)
                        {
                            chioneLCD6Main = (ChioneLCD6Main)System.Windows.Application.Current.Properties[strMainName];
                        }

                        if (chioneLCD6Main != null)
                        {
                            _LcdUIVideoCollection_now = chioneLCD6Main._LcdUIVideoCollection;
                            _LcdUIVideoCache_now = chioneLCD6Main._LcdUIVideoCache;
                        }
                        break;
                    }
                case (int)LCDUIHandleType.ChioneLCD4:
                    {
                        bEnableChatGPT = false;
                        strMainName = "ChioneLCD4Main";
                        if (chioneLCD4Main == null)
                        {
                            chioneLCD4Main = (ChioneLCD4Main)System.Windows.Application.Current.Properties[strMainName];
                        }

                        if (chioneLCD4Main != null)
                        {
                            _LcdUIVideoCollection_now = chioneLCD4Main._LcdUIVideoCollection;
                            _LcdUIVideoCache_now = chioneLCD4Main._LcdUIVideoCache;
                        }
                        break;
                    }
                case (int)LCDUIHandleType.AuraLite:
                    {
                        bEnableChatGPT = false;
                        // The AuraLite style picks its object by mode. Mode 1 binds
                        // AuraLite2LCDMain and mode 2 binds AuraKKLCDMain. Modes 0 and 3, and any
                        // other mode, leave strMainName and the collections from the previous
                        // binding unchanged.
                        switch (mode)
                        {
                            case 1:
                                {
                                    strMainName = "AuraLite2LCDMain";
                                    if (auraLite2LCDMain == null)
                                    {
                                        auraLite2LCDMain = (AuraLite2LCDMain)System.Windows.Application.Current.Properties[strMainName];
                                    }

                                    if (auraLite2LCDMain != null)
                                    {
                                        _LcdUIVideoCollection_now = auraLite2LCDMain._LcdUIVideoCollection;
                                        _LcdUIVideoCache_now = auraLite2LCDMain._LcdUIVideoCache;
                                    }
                                    break;
                                }
                            case 0:
                                {
                                    break;
                                }
                            case 2:
                                {
                                    strMainName = "AuraKKLCDMain";
                                    if (auraKKLCDMain == null)
                                    {
                                        auraKKLCDMain = (AuraKKLCDMain)System.Windows.Application.Current.Properties[strMainName];
                                    }

                                    if (auraKKLCDMain != null)
                                    {
                                        _LcdUIVideoCollection_now = auraKKLCDMain._LcdUIVideoCollection;
                                        _LcdUIVideoCache_now = auraKKLCDMain._LcdUIVideoCache;
                                    }
                                    break;
                                }
                            case 3:
                                {
                                    break;
                                }
                        }
                        break;
                    }
            }
        }
        /// <summary>
        /// Hooks the slider thumb's DragCompleted, so brightness is sent once per finished drag and
        /// not on every value change. PART_Track can be found only once the template is applied,
        /// which is why this runs on Loaded. If the template has no such part, nothing is hooked.
        /// Changes made by keyboard or by clicking the track do not raise DragCompleted and send
        /// nothing.
        /// </summary>
        void BrightSlider_Loaded(object sender, RoutedEventArgs e)
        {
            Track track = BrightSlider.Template.FindName("PART_Track", BrightSlider) as Track;
            if (track != null && track.Thumb != null)
            {
                track.Thumb.DragCompleted += Thumb_DragCompleted;
            }
        }

        /// <summary>
        /// The casts truncate toward zero, so a reported width of 480.9 becomes 480.
        /// </summary>
        private void SetLCDSize(double width, double height)
        {
            nLCDDisplayWidth = (int)width;
            nLCDDisplayHeight = (int)height;
        }
        public void StopTheme()
        {
        }

        /// <summary>
        /// Passing null keeps the messenger given to the constructor. LoadSettings has to run here
        /// because the dialog handlers and the reply handler need the settings store it creates.
        /// </summary>
        public void StartTheme(SerialMessenger messenger)
        {
            if (messenger != null)
            {
                this._messenger = messenger;
            }
            LoadSettings();
            BackgroundInit();
        }
        /// <summary>
        /// The store is created once and keyed per device. For PID B53D the key is
        /// Software\&lt;APP_NAME&gt;\B53D_LCD_Display\ControlTheme, so each device model keeps its
        /// own folders and crop methods.
        /// </summary>
        private void LoadSettings()
        {
            // 讀取程式設定值
            if (settingsManager == null)
            {
                settingsManager = new GallaRo.GACommonRegSettingsManager(@"Software\" + GallaRo.OEMManager.Current.APP_NAME + "\\" + strUSB_pid + "_LCD_Display" + "\\" + "ControlTheme");
            }
            if (settingsManager != null)
            {
                strOSDFolder = settingsManager.GetStringValue("OSDFolder");
                int? osdValue = settingsManager.GetDWordValue("OSDCropMethod");
                // A missing DWORD reads as null and falls back to method 0. Any nonzero stored
                // value checks the method-1 radio button, while the field keeps the raw stored
                // value.
                nOSDCropMethod = osdValue ?? 0;

                int? bgValue = settingsManager.GetDWordValue("BGCropMethod");
                nBGCropMethod = bgValue ?? 0;
                if (nOSDCropMethod == 0)
                {
                    OSDCropMethod0.IsChecked = true;
                }
                else
                {
                    OSDCropMethod1.IsChecked = true;
                }

                if (nBGCropMethod == 0)
                {
                    BGCropMethod0.IsChecked = true;
                }
                else
                {
                    BGCropMethod1.IsChecked = true;
                }

            }
        }
        /// <summary>
        /// Returns the first balanced brace block by counting depth. The start is marked at a '{'
        /// seen at depth 0, and the substring is returned when depth falls back to 0. For the input
        /// ok {"a":{"b":1}} x it returns {"a":{"b":1}}. It returns null when no block closes before
        /// the end of the input.
        /// </summary>
        private static string ExtractFirstJsonObject(string input)
        {
            int depth = 0;
            int start = -1;
            for (int i = 0; i < input.Length; i++)
            {
                if (input[i] == '{') { if (depth == 0) start = i; depth++; }
                else if (input[i] == '}') { depth--; if (depth == 0 && start >= 0) return input.Substring(start, i - start + 1); }
            }
            return null;
        }
        /// <summary>
        /// Handles replies from the messenger by posting the work to this control's dispatcher with
        /// BeginInvoke. The UI elements are therefore touched on their own thread, and the caller
        /// does not wait. The branch is chosen by returncode alone; lQueueSN is not consulted, and
        /// unknown codes are ignored.
        /// </summary>
        public void Messenger_DataReceived(int returncode, long lQueueSN, string ReceivedMessage)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                switch (returncode)
                {
                    case (int)GlobalVar.RetrunValueFlag.getParam.get_backlight:
                        {
                            // The backlight reply must be a plain integer string. int.Parse throws
                            // on anything else, and it throws inside the dispatcher callback.
                            BrightSlider.Value = (double)(int.Parse(ReceivedMessage));
                            BrightText.Text = ReceivedMessage;

                            break;
                        }
                    case (int)GlobalVar.RetrunValueFlag.getParam.get_degree:
                        {
                            int degree = int.Parse(ReceivedMessage);
                            // Only exactly 0, 90, 180 and 270 select a rotation radio. Any other
                            // value leaves the current selection in place.
                            switch (degree)
                            {
                                case 0:
                                    {
                                        radioDegree1.IsChecked = true; break;
                                    }
                                case 90:
                                    {
                                        radioDegree2.IsChecked = true; break;
                                    }
                                case 180:
                                    {
                                        radioDegree3.IsChecked = true; break;
                                    }
                                case 270:
                                    {
                                        radioDegree4.IsChecked = true; break;
                                    }
                            }

                            break;
                        }

                    case (int)StatusReturnFlag.UI_Version:
                        {
                            // Replies that do not contain the word version are ignored.
                            if (ReceivedMessage.Contains("version"))
                            {
                                // 顯示讀取到的 JSON 數據
                                System.Console.WriteLine(ReceivedMessage);

                                // ExtractFirstJsonObject cuts any text before and after the first
                                // JSON object, so only that object is deserialized into
                                // MyFWInfoData.
                                var myData = JsonConvert.DeserializeObject<MyFWInfoData>(ExtractFirstJsonObject(ReceivedMessage));
                                if (myData != null)
                                {
                                    // 这里 myData 包含反序列化后的 MyFWInfoData 对象
                                    int Brightness = myData.Brightness;  // 读取 Brightness 值
                                    int Degree = myData.Degree;          // 读取 Degree 值
                                    int Mode = myData.Mode;              // 读取 Mode 值
                                    int Osd_State = myData.OsdState;     // 读取 Osd_State 值
                                    string OS = myData.OS;               // 读取 OS 值
                                    int Productid = myData.ProductId;    // 读取 Productid 值
                                    int Space = myData.Space;            // 读取 Space 值
                                    int Logo = myData.Logo;              // 读取 Logo 值
                                    int Timeout = myData.Timeout;        // 读取 Timeout 值
                                    // Setting Value from code does not raise the thumb's
                                    // DragCompleted, so showing the device brightness does not
                                    // send a brightness command back.
                                    BrightSlider.Value = (double)(Brightness);
                                    BrightText.Text = Brightness.ToString();
                                    // A Space of -1 is skipped. Any other value is saved under HD
                                    // Space, which needs the settingsManager created by
                                    // StartTheme.
                                    if (Space != -1)
                                    {
                                        float floatingPointData = (float)Space / 1024;
                                        settingsManager.SetDWordValue("HD Space", Space);
                                    }

                                    int nnBrightness = Brightness;

                                    // A missing serial shows as Unknown rather than blank, and the
                                    // version fields below follow the same rule.
                                    string szSN = myData.SN ?? "Unknown";

                                    SNText.Text = szSN;
                                    // 獲取 version 对象
                                    VersionInfo version = myData.Version;
                                    if (version != null)
                                    {
                                        // 获取 app、firmware 和 hardware 版本信息
                                        string app = version.App ?? "Unknown";
                                        string firmware = version.Firmware ?? "Unknown";
                                        string hardware = version.Hardware ?? "Unknown";
                                        APVerText.Text = app;
                                        FWVerText.Text = firmware;
                                        HWVerText.Text = hardware;
                                    }
                                    if (myData.Attribute != null)
                                    {

                                    }
                                }
                            }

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
        /// The slider value is truncated, so 57.8 sends 57. The text box is updated only when the
        /// command was actually queued.
        /// </summary>
        private void Thumb_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            int value = (int)BrightSlider.Value;
            if (_messenger != null && _messenger.Status())
            {
                lCurrentQueueSN = _messenger.SendBrightness(value);
                BrightText.Text = value.ToString();
            }
        }

        /// <summary>
        /// The alarm, monitor power and OSD-clear handlers below each send one command, and only
        /// while the messenger is connected; otherwise the click does nothing.
        /// </summary>
        private void alarmONButton_Click(object sender, RoutedEventArgs e)
        {
            if (_messenger != null && _messenger.Status())
            {
                _messenger.SendAlarm(true);
            }
        }

        private void alarmOFFButton_Click(object sender, RoutedEventArgs e)
        {
            if (_messenger != null && _messenger.Status())
            {
                _messenger.SendAlarm(false);
            }
        }

        private void MonitorONButton_Click(object sender, RoutedEventArgs e)
        {
            if (_messenger != null && _messenger.Status())
            {
                _messenger.SendPowerState(PowerState.pw_resume);
            }
        }

        private void MonitorOFFButton_Click(object sender, RoutedEventArgs e)
        {
            if (_messenger != null && _messenger.Status())
            {
                _messenger.SendPowerState(PowerState.pw_suspend);
            }
        }

        private void OSDClearButton_Click(object sender, RoutedEventArgs e)
        {
            if (_messenger != null && _messenger.Status())
            {
                _messenger.SendOSDState(false);
            }
        }

        // MP4 -> MP4 剪裁
        private void Test1Button_Click(object sender, RoutedEventArgs e)
        {
            // Picks an MP4, remembers its folder under ConvertFolder, and crops a square from the
            // top-left corner whose side is the shorter dimension, scaled to the LCD size. For a
            // 1920x1080 source on a 480x480 panel, the crop is 1080x1080 at (0,0) and the output
            // is 480x480. The result is opened in the shell's default player and sent as the
            // background.
            this.Dispatcher.Invoke(() =>
            {
                Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog();
                openFileDialog.Filter = "Media files (*.mp4)|*.mp4";
                string strFolder = settingsManager.GetStringValue("ConvertFolder");
                if (string.IsNullOrEmpty(strFolder))
                {
                    strFolder = @"c:\";
                }
                openFileDialog.InitialDirectory = strFolder;

                // 設定對話框標題
                openFileDialog.Title = "Open MP4 file";

                // 顯示對話框並檢查是否選擇了檔案
                if (openFileDialog.ShowDialog() == true)
                {
                    // The extension is lowercased, so a file named clip.MP4 still passes the .mp4
                    // check below.
                    string fileExtension = System.IO.Path.GetExtension(openFileDialog.FileName).ToLower();

                    // 建立檔案路徑的 URI
                    Uri mp4FilePath = new Uri(openFileDialog.FileName);
                    videoFilePath = openFileDialog.FileName;
                    // 儲存檔案夾路徑
                    strFolder = System.IO.Path.GetDirectoryName(openFileDialog.FileName);
                    // The folder is saved as soon as a file is chosen, before the extension is
                    // checked.
                    settingsManager.SetStringValue("ConvertFolder", strFolder);

                    if (fileExtension == ".mp4")
                    {
                        if (!string.IsNullOrEmpty(videoFilePath))
                        {
                            var videoPath2 = videoFilePath;
                            // A MediaPlayer reports its natural size and duration only after
                            // MediaOpened, so all the work happens in that handler. Both handlers
                            // are attached and Play is called to start loading.
                            MediaPlayer mp = new MediaPlayer();
                            {

                                mp.Open(new Uri(videoPath2, UriKind.Absolute));
                                mp.MediaOpened += async (sender2, args) =>
                                {
                                    // Ensure the video is ready to get its size and duration
                                    mp.Pause();

                                    // The player is paused and given 100 ms before its size is
                                    // read, then closed before conversion so it is not left
                                    // playing.
                                    await Task.Delay(100);
                                    int videoWidth = mp.NaturalVideoWidth;
                                    int videoHeight = mp.NaturalVideoHeight;
                                    TimeSpan videoDuration = mp.NaturalDuration.HasTimeSpan ? mp.NaturalDuration.TimeSpan : TimeSpan.Zero;
                                    mp.Close();

                                    // Each conversion writes to a newly generated output path, so
                                    // earlier results are not overwritten.
                                    string outPath = GarraDor.GACommonMedia.GenerateOutputFileName_Video();
                                    int cropWidth, cropHeight;
                                    // Landscape sources use the height as the square side;
                                    // portrait and square sources use the width.
                                    if (videoWidth > videoHeight)
                                    {
                                        cropWidth = cropHeight = videoHeight;
                                    }
                                    else
                                    {
                                        cropWidth = cropHeight = videoWidth;
                                    }
                                    // On success the output file is opened through the shell and
                                    // sent to the LCD. On failure the result is logged and
                                    // reported in a message box.
                                    if (true == GarraDor.GACommonMedia.CropAndScaleMP4VideoSmart
                                        (videoFilePath,
                                        outPath,
                                        0,
                                        0,
                                        cropWidth, cropHeight,
                                        nLCDDisplayWidth, nLCDDisplayHeight))
                                    {
                                        System.Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: CropAndScaleMP4Video finish.");

                                        // 打開檔案
                                        OpenVideoFile(outPath);
                                        PlayBGFile(outPath, nLCDDisplayWidth, nLCDDisplayHeight);
                                    }
                                    else
                                    {
                                        System.Console.WriteLine(GallaRo.OEMManager.Current.APP_NAME+": CropAndScaleMP4Video fail.");
                                        System.Windows.MessageBox.Show(GallaRo.OEMManager.Current.APP_NAME+": CropAndScaleMP4Video fail.");
                                    }
                                };
                                // Errors raised after the open are logged, and the player is
                                // closed on the application dispatcher.
                                mp.MediaFailed += async (sender2, args) =>
                                {
                                    // This catches errors that occur after the file has been loaded
                                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                                    {
                                        System.Console.WriteLine(GallaRo.OEMManager.Current.APP_NAME+": Test4Button_Click() :Failed to load video: " + args.ErrorException.Message);
                                        CleanupMediaPlayer(mp);
                                    });
                                };

                                mp.Play();
                            }

                        }


                    }
                }
            });

        }
        // MP4 -> MP4 縮放
        private void Test2Button_Click(object sender, RoutedEventArgs e)
        {
            // Same flow as Test1Button_Click, but the crop origin and size come from
            // GetCenteredMaxRatioArea, given the source size and the LCD size, instead of a
            // top-left square.
            this.Dispatcher.Invoke(() =>
            {
                Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog();
                openFileDialog.Filter = "Media files (*.mp4)|*.mp4";
                string strFolder = settingsManager.GetStringValue("ConvertFolder");
                if (string.IsNullOrEmpty(strFolder))
                {
                    strFolder = @"c:\";
                }
                openFileDialog.InitialDirectory = strFolder;

                // 設定對話框標題
                openFileDialog.Title = "Open MP4 file";

                // 顯示對話框並檢查是否選擇了檔案
                if (openFileDialog.ShowDialog() == true)
                {
                    string fileExtension = System.IO.Path.GetExtension(openFileDialog.FileName).ToLower();

                    // 建立檔案路徑的 URI
                    Uri mp4FilePath = new Uri(openFileDialog.FileName);
                    videoFilePath = openFileDialog.FileName;
                    // 儲存檔案夾路徑
                    strFolder = System.IO.Path.GetDirectoryName(openFileDialog.FileName);
                    settingsManager.SetStringValue("ConvertFolder", strFolder);

                    if (fileExtension == ".mp4")
                    {
                        if (!string.IsNullOrEmpty(videoFilePath))
                        {
                            var videoPath2 = videoFilePath;
                            MediaPlayer mp = new MediaPlayer();
                            {

                                mp.Open(new Uri(videoPath2, UriKind.Absolute));
                                mp.MediaOpened += async (sender2, args) =>
                                {
                                    // Ensure the video is ready to get its size and duration
                                    mp.Pause();

                                    await Task.Delay(100);
                                    int videoWidth = mp.NaturalVideoWidth;
                                    int videoHeight = mp.NaturalVideoHeight;
                                    TimeSpan videoDuration = mp.NaturalDuration.HasTimeSpan ? mp.NaturalDuration.TimeSpan : TimeSpan.Zero;
                                    mp.Close();
                                    // The output path is generated before the crop rectangle is
                                    // computed, and it is used only if the conversion succeeds.
                                    string outPath = GarraDor.GACommonMedia.GenerateOutputFileName_Video();
                                    (int cropX, int cropY, int cropWidth, int cropHeight) = GarraDor.GACommonMedia.GetCenteredMaxRatioArea(videoWidth, videoHeight, nLCDDisplayWidth, nLCDDisplayHeight);
                                    if (true == GarraDor.GACommonMedia.CropAndScaleMP4VideoSmart
                                        (videoFilePath,
                                        outPath,
                                        cropX, cropY,
                                        cropWidth, cropHeight,
                                        nLCDDisplayWidth, nLCDDisplayHeight))
                                    {
                                        System.Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: CropAndScaleMP4Video finish.");
                                        // 打開檔案
                                        OpenVideoFile(outPath);
                                        PlayBGFile(outPath, nLCDDisplayWidth, nLCDDisplayHeight);
                                    }
                                    else
                                    {
                                        System.Console.WriteLine(GallaRo.OEMManager.Current.APP_NAME+": CropAndScaleMP4Video fail.");
                                        System.Windows.MessageBox.Show(GallaRo.OEMManager.Current.APP_NAME+": CropAndScaleMP4Video fail.");
                                    }
                                };
                                mp.MediaFailed += async (sender2, args) =>
                                {
                                    // This catches errors that occur after the file has been loaded
                                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                                    {
                                        System.Console.WriteLine("x:Test4Button_Click() :Failed to load video: " + args.ErrorException.Message);
                                        CleanupMediaPlayer(mp);
                                    });
                                };

                                mp.Play();
                            }

                        }


                    }
                }
            });

        }
        // 轉換影片
        private void ConvertFile(string FileName)
        {
            // Reads the video dimensions through a temporary MediaPlayer, as the test buttons do,
            // but converts with CropAndScaleVideoX. An empty name or an extension other than .mp4
            // does nothing.
            this.Dispatcher.Invoke(() =>
            {
                if (!string.IsNullOrEmpty(FileName))
                {
                    string fileExtension = System.IO.Path.GetExtension(FileName).ToLower();

                    // 建立檔案路徑的 URI
                    Uri mp4FilePath = new Uri(FileName);

                    if (fileExtension == ".mp4")
                    {
                        if (!string.IsNullOrEmpty(FileName))
                        {
                            var videoPath2 = FileName;

                            MediaPlayer mp = new MediaPlayer();
                            {
                                mp.Open(new Uri(videoPath2, UriKind.Absolute));
                                mp.MediaOpened += async (sender2, args) =>
                                {
                                    // Ensure the video is ready to get its size and duration
                                    mp.Pause();

                                    await Task.Delay(100);
                                    int videoWidth = mp.NaturalVideoWidth;
                                    int videoHeight = mp.NaturalVideoHeight;
                                    TimeSpan videoDuration = mp.NaturalDuration.HasTimeSpan ? mp.NaturalDuration.TimeSpan : TimeSpan.Zero;
                                    mp.Close();
                                    string outPath = GarraDor.GACommonMedia.GenerateOutputFileName_Video();
                                    (int cropX, int cropY, int cropWidth, int cropHeight) = GarraDor.GACommonMedia.GetCenteredMaxRatioArea(videoWidth, videoHeight, nLCDDisplayWidth, nLCDDisplayHeight);
                                    // The conversion reads the FileName argument, the same
                                    // file the dimensions were taken from.
                                    if (true == GarraDor.GACommonMedia.CropAndScaleVideoX
                                        (FileName,
                                        outPath,
                                        cropX, cropY,
                                        cropWidth, cropHeight,
                                        nLCDDisplayWidth, nLCDDisplayHeight))
                                    {
                                        System.Console.WriteLine("CropAndScaleVideoX finish.");
                                        // 打開檔案
                                        OpenVideoFile(outPath);
                                        PlayBGFile(outPath, nLCDDisplayWidth, nLCDDisplayHeight);
                                    }
                                    else
                                    {
                                        System.Console.WriteLine(GallaRo.OEMManager.Current.APP_NAME+": CropAndScaleVideoX fail.");
                                        System.Windows.MessageBox.Show(GallaRo.OEMManager.Current.APP_NAME+": CropAndScaleVideoX fail.");

                                    }
                                };
                                mp.MediaFailed += async (sender2, args) =>
                                {
                                    // This catches errors that occur after the file has been loaded
                                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                                    {
                                        System.Console.WriteLine("ConvertFile() :Failed to load video: " + args.ErrorException.Message);
                                        CleanupMediaPlayer(mp);
                                    });

                                };
                                mp.Play();
                            }

                        }
                    }
                }
            });


        }
        /// <summary>
        /// Converts a GIF with ConvertGIFtoMP4 at the LCD width first. If that fails, it tries
        /// ConvertGIFtoMP4_ORG into a newly named output. Only when both fail does it show a
        /// message and stop. The folder is remembered under ConvertFolder2, separate from the MP4
        /// dialogs.
        /// </summary>
        private void Test3Button_Click(object sender, RoutedEventArgs e)
        {
            this.Dispatcher.Invoke(() =>
            {
                Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog();
                openFileDialog.Filter = "Media files (*.gif)|*.gif";

                string strFolder = settingsManager.GetStringValue("ConvertFolder2");
                if (string.IsNullOrEmpty(strFolder))
                {
                    strFolder = @"c:\";
                }
                openFileDialog.InitialDirectory = strFolder;
                openFileDialog.Title = "Open GIF file";

                if (openFileDialog.ShowDialog() == true)
                {
                    string fileExtension = System.IO.Path.GetExtension(openFileDialog.FileName).ToLower();
                    Uri gifFilePath = new Uri(openFileDialog.FileName);
                    videoFilePath = openFileDialog.FileName;
                    strFolder = System.IO.Path.GetDirectoryName(openFileDialog.FileName);
                    settingsManager.SetStringValue("ConvertFolder2", strFolder);
                    if (fileExtension == ".gif")
                    {
                        string strGifFile = videoFilePath;
                        string outputVideoPath = GarraDor.GACommonMedia.GenerateOutputFileName_Video();
                        if (true != GarraDor.GACommonMedia.ConvertGIFtoMP4(strGifFile, outputVideoPath, nLCDDisplayWidth))
                        {
                            // A fresh output name is generated for the fallback, so it does not
                            // write over the failed first attempt's path.
                            outputVideoPath = GarraDor.GACommonMedia.GenerateOutputFileName_Video();
                            if (true != GarraDor.GACommonMedia.ConvertGIFtoMP4_ORG(strGifFile, outputVideoPath))
                            {
                                System.Windows.MessageBox.Show(GallaRo.OEMManager.Current.APP_NAME+": ConvertGIFtoMP4_ORG fail.");
                                return;
                            }
                        }
                        System.Console.WriteLine("finish.");

                        PlayBGFile(outputVideoPath, nLCDDisplayWidth, nLCDDisplayHeight);
                    }
                }
            });

        }

        /// <summary>
        /// Captures one frame from the next MP4 in a fixed local test folder and shows it in
        /// backgroundImage. Nothing is sent to the device, and no settings are read.
        /// </summary>
        private void Test4Button_Click(object sender, RoutedEventArgs e)
        {
            System.Collections.Generic.List<string> d = Directory.EnumerateFiles(@"C:\Users\demo_user\Desktop\LCDTest20231227\TestFile\video", "*.mp4", SearchOption.TopDirectoryOnly).ToList();
            System.Console.WriteLine(string.Format("0: Test4Button_Click() :Find:{0} : count: {1}", @"C:\Users\demo_user\Desktop\LCDTest20231227\TestFile\video", d.Count));
            // testVideoIndex cycles through the folder's files and wraps to 0 after the last one.
            if (d.Count == testVideoIndex)
            {
                testVideoIndex = 0;
            }
            // With three files, successive clicks show indexes 1 and 2, then wrap at 3 back to 0.
            // The index advances only after a frame is shown, so a file that fails to load is
            // tried again on the next click.
            string file = d[testVideoIndex];
            MediaPlayer mp = new MediaPlayer();
            {
                {
                    mp.Open(new Uri(file, UriKind.Absolute));
                    mp.MediaOpened += async (sender2, args) =>
                    {
                        // Ensure the video is ready to get its size and duration
                        if (mp.NaturalDuration.HasTimeSpan)
                        {
                            TimeSpan videoDuration = mp.NaturalDuration.TimeSpan;
                            System.Console.WriteLine($"Video duration: {videoDuration}");

                            // Seeks to one third of the duration, so a 90 s clip is captured at 30
                            // s. A zero or unknown duration seeks to 1 s instead.
                            if (videoDuration.TotalSeconds / 3 > 0)
                            {
                                mp.Position = TimeSpan.FromSeconds(videoDuration.TotalSeconds / 3);
                            }
                            else
                            {
                                mp.Position = TimeSpan.FromSeconds(1); // Set to capture at 1 second
                            }
                        }
                        else
                        {
                            mp.Position = TimeSpan.FromSeconds(1); // Set to capture at 1 second
                        }

                        // Ensure the video is ready to get its size and duration
                        mp.Pause();

                        await Task.Delay(100);
                        int videoWidth = mp.NaturalVideoWidth;
                        int videoHeight = mp.NaturalVideoHeight;

                        // Create a render target bitmap with the native video size
                        var renderTargetBitmap = new RenderTargetBitmap(videoWidth, videoHeight, 96, 96, PixelFormats.Default);
                        // The frame is drawn at the native video size and 96 DPI, so one video
                        // pixel maps to one bitmap pixel. The bitmap is frozen before it is handed
                        // to the dispatcher.
                        var drawingVisual = new DrawingVisual();
                        // Draw the current frame of the video onto the render target bitmap
                        using (var drawingContext = drawingVisual.RenderOpen())
                        {
                            drawingContext.DrawVideo(mp, new System.Windows.Rect(0, 0, videoWidth, videoHeight));
                        }

                        renderTargetBitmap.Render(drawingVisual);
                        renderTargetBitmap.Freeze();
                        // Update the UI on the main thread
                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        {
                            try
                            {
                                backgroundImage.Source = renderTargetBitmap;
                                System.Console.WriteLine(string.Format("0: Test4Button_Click() :Get:{0}:{1}x{2}{3}", testVideoIndex, videoWidth, videoHeight, file));
                                // The index advances only after the image is assigned; the finally
                                // block closes the player even if that assignment throws.
                                testVideoIndex++;
                            }
                            finally
                            {
                                mp.Close();
                            }


                        });
                    };
                    mp.MediaFailed += async (sender2, args) =>
                    {
                        // This catches errors that occur after the file has been loaded
                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        {
                            System.Console.WriteLine("x:Test4Button_Click() :Failed to load video: " + args.ErrorException.Message);
                            CleanupMediaPlayer(mp);
                        });
                    };

                    mp.Play();

                }
            }
        }
        private void CleanupMediaPlayer(MediaPlayer mediaPlayer)
        {
            mediaPlayer.Close();  // Close the media to free up resources
        }
        /// <summary>
        /// Builds a sibling path named by the milliseconds since the Unix epoch. For D:\clips\a.mp4
        /// at 123456 ms it returns D:\clips\123456.mp4. Two calls in the same millisecond for the
        /// same folder return the same path.
        /// </summary>
        private string GenerateOutputFileName(string originalFilePath)
        {
            // 獲取 Unix 紀元時間（1970 年 1 月 1 日 00:00:00 UTC）
            DateTime unixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

            // 計算當前 UTC 時間與 Unix 紀元之間的時間間隔
            TimeSpan timeDifference = DateTime.UtcNow - unixEpoch;

            // 獲取毫秒級的 Unix 時間戳，並將其轉換為 long 類型
            long unixTimestampMilliseconds = (long)timeDifference.TotalMilliseconds;

            string directory = System.IO.Path.GetDirectoryName(originalFilePath);
            // 生成新的文件名
            string newFileName = $"{unixTimestampMilliseconds}.mp4";
            return System.IO.Path.Combine(directory, newFileName);
        }

        /// <summary>
        /// UseShellExecute makes the OS open the file with its associated application rather than
        /// run it as a program.
        /// </summary>
        private void OpenVideoFile(string filePath)
        {
            // 使用 Process.Start 來打開檔案
            Process.Start(new ProcessStartInfo
            {
                FileName = filePath,
                UseShellExecute = true
            });
        }
        private void TimeSetButton_Click(object sender, RoutedEventArgs e)
        {
            if (_messenger != null && _messenger.Status())
            {
                _messenger.SendTimeStamp(0.0, true);
            }
        }
        /// <summary>
        /// Maps the four time radios to preset theme IDs 0 to 3. A sender that is not a
        /// RadioButton, or is none of the four, sends nothing.
        /// </summary>
        private void HWTimeRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            var radioButton = sender as RadioButton;
            if (radioButton == null)
                return;

            if (_messenger != null && _messenger.Status())
            {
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
        }

        /// <summary>
        /// Both timeout buttons follow the timer command with SendConn(0). OFF sends 0 with false;
        /// ON sends 10 with true.
        /// </summary>
        private void TimeoutOFFButton_Click(object sender, RoutedEventArgs e)
        {
            if (_messenger != null && _messenger.Status())
            {
                _messenger.SendTimerOut(0, false);
                _messenger.SendConn(0);
            }
        }

        private void TimeoutONButton_Click(object sender, RoutedEventArgs e)
        {
            if (_messenger != null && _messenger.Status())
            {
                _messenger.SendTimerOut(10, true);
                _messenger.SendConn(0);
            }
        }

        /// <summary>
        /// Sends logo ID 0 whichever radio raised the event, then follows it with SendConn(0).
        /// </summary>
        private void StartupLogoRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            if (_messenger != null && _messenger.Status())
            {
                _messenger.SendStartupLogo(0);
                _messenger.SendConn(0);
            }
        }

        /// <summary>
        /// Sends the reboot command, pauses one second on the calling thread, then stops the
        /// messenger with the RebootDisconnect reason. The UI thread is blocked during that pause.
        /// </summary>
        private void RebootButton_Click(object sender, RoutedEventArgs e)
        {
            // 重启
            if (_messenger != null && _messenger.Status())
            {
                _messenger.SendReboot(true);
                System.Threading.Thread.Sleep(1000);
                _messenger.SafeStop(GlobalVar.RetrunValueFlag.Disconnect.RebootDisconnect);

            }
        }

        /// <summary>
        /// Same send, wait and stop order as the reboot button, but it stops with UserDisconnect.
        /// </summary>
        private void RecoveryButton_Click(object sender, RoutedEventArgs e)
        {
            // 恢復原版龍頭
            if (_messenger != null && _messenger.Status())
            {
                _messenger.SendRecovery();
                System.Threading.Thread.Sleep(1000);
                _messenger.SafeStop(GlobalVar.RetrunValueFlag.Disconnect.UserDisconnect);
            }
        }

        /// <summary>
        /// Sends SendConn(0), waits one second, then stops the messenger with UserDisconnect, like
        /// the recovery button.
        /// </summary>
        private void ConnButton_Click(object sender, RoutedEventArgs e)
        {
            if (_messenger != null && _messenger.Status())
            {
                _messenger.SendConn(0);
                System.Threading.Thread.Sleep(1000);
                _messenger.SafeStop(GlobalVar.RetrunValueFlag.Disconnect.UserDisconnect);
            }
        }

        /// <summary>
        /// Maps radioDegree1 to radioDegree4 to normal, 90, 180 and 270 degree rotation. Any other
        /// sender sends nothing.
        /// </summary>
        private void DegreeRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            var radioButton = sender as RadioButton;
            if (radioButton == null)
                return;

            if (_messenger != null && _messenger.Status())
            {
                if (radioButton == radioDegree1)
                {
                    _messenger.SendDirection(RotateDir.DirNormal);
                }
                else if (radioButton == radioDegree2)
                {
                    _messenger.SendDirection(RotateDir.Dir90Deg);
                }
                else if (radioButton == radioDegree3)
                {
                    _messenger.SendDirection(RotateDir.Dir180Deg);
                }
                else if (radioButton == radioDegree4)
                {
                    _messenger.SendDirection(RotateDir.Dir270Deg);
                }
            }
        }
        /// <summary>
        /// Runs only while connected and saves the chosen folder under OSDFolder before routing the
        /// file. By extension, .zip is sent as firmware, .mp4 is ignored, and .osd and every other
        /// extension go to PlayOSDFile.
        /// </summary>
        private void OpenOSDFileButton_Click(object sender, RoutedEventArgs e)
        {
            if (_messenger != null && _messenger.Status())
            {
                this.Dispatcher.Invoke(() =>
               {
                   Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog();
                    // 設定過濾器，只顯示png、jpeg、jpg、bmp 和 .osd 檔案
                    openFileDialog.Filter = "Media files (*.png;*.jpeg;*.jpg;*.bmp)|*.png;*.jpeg;*.jpg;*.bmp;*.gif;*.osd";
                   string strFolder = settingsManager.GetStringValue("OSDFolder");
                   if (string.IsNullOrEmpty(strFolder))
                   {
                       strFolder = @"c:\";
                   }
                   openFileDialog.InitialDirectory = strFolder;

                    // 設定對話框標題
                    openFileDialog.Title = "Open OSD file";

                    // 顯示對話框並檢查是否選擇了檔案
                    if (openFileDialog.ShowDialog() == true)
                   {
                        // 建立檔案路徑的 URI
                        Uri mp4FilePath = new Uri(openFileDialog.FileName);
                       videoFilePath = openFileDialog.FileName;
                        // 儲存檔案夾路徑
                        strFolder = System.IO.Path.GetDirectoryName(openFileDialog.FileName);
                       settingsManager.SetStringValue("OSDFolder", strFolder);

                        string fileExtension = System.IO.Path.GetExtension(openFileDialog.FileName).ToLower();

                       if (fileExtension == ".osd")
                       {
                           PlayOSDFile(this.videoFilePath, nLCDDisplayWidth, nLCDDisplayHeight);
                           return;
                       }
                       else if (fileExtension == ".zip")
                       {
                           UpdateFirmwareFile(this.videoFilePath);
                           return;
                       }

                        if (fileExtension == ".mp4")
                       {
                           return;
                        }
                        else
                       {
                           PlayOSDFile(this.videoFilePath, nLCDDisplayWidth, nLCDDisplayHeight);
                       }
                   }
               });
            }

        }

        /// <summary>
        /// Runs only while connected and remembers the folder under BGFolder. By extension, .osd
        /// goes to PlayOSDFile, .zip shows the bundled Update.jpg on the LCD and then sends the
        /// firmware, and .gif is converted to MP4 with the same fallback as Test3Button_Click and
        /// then sent. Anything else goes to PlayBGFile, which sends only images and MP4s.
        /// </summary>
        private void OpenMediaFileButton_Click(object sender, RoutedEventArgs e)
        {
            if (_messenger != null && _messenger.Status())
            {
                this.Dispatcher.Invoke(() =>
                {
                    Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog();

                    openFileDialog.Filter = "Media files (*.png;*.jpeg;*.jpg;*.bmp;*.gif;*.mp4)|*.png;*.jpeg;*.jpg;*.bmp;*.gif;*.osd;*.mp4;*.zip|All files (*.*)|*.*";

                    string strFolder = settingsManager.GetStringValue("BGFolder");
                    if (string.IsNullOrEmpty(strFolder))
                    {
                        strFolder = @"c:\";
                    }
                    openFileDialog.InitialDirectory = strFolder;

                    // 設定對話框標題
                    openFileDialog.Title = "Open background file(image/video) or firmware file";

                    // 顯示對話框並檢查是否選擇了檔案
                    if (openFileDialog.ShowDialog() == true)
                    {
                        // 建立檔案路徑的 URI
                        Uri mp4FilePath = new Uri(openFileDialog.FileName);
                        videoFilePath = openFileDialog.FileName;
                        // 儲存檔案夾路徑
                        strFolder = System.IO.Path.GetDirectoryName(openFileDialog.FileName);
                        settingsManager.SetStringValue("BGFolder", strFolder);

                        string fileExtension = System.IO.Path.GetExtension(openFileDialog.FileName).ToLower();


                        if (fileExtension == ".osd")
                        {
                            PlayOSDFile(this.videoFilePath, nLCDDisplayWidth, nLCDDisplayHeight);
                            return;
                        }
                        else if (fileExtension == ".zip")
                        {
                            // The update image is queued ahead of the firmware, and its send is
                            // not recorded in MyLCDPlayDataList.
                            PlayBGResource("pack://application:,,,/Update.jpg", nLCDDisplayWidth, nLCDDisplayHeight);
                            UpdateFirmwareFile(this.videoFilePath);
                            return;
                        }

                        if (fileExtension == ".gif")
                        {
                            string strGifFile = videoFilePath;
                            string outputVideoPath = GarraDor.GACommonMedia.GenerateOutputFileName_Video();
                            // If the first conversion fails, a new output name is generated for
                            // ConvertGIFtoMP4_ORG, and that second path is the one passed to
                            // PlayBGFile.
                            if (true != GarraDor.GACommonMedia.ConvertGIFtoMP4(strGifFile, outputVideoPath, nLCDDisplayWidth))
                            {
                                outputVideoPath = GarraDor.GACommonMedia.GenerateOutputFileName_Video();
                                GarraDor.GACommonMedia.ConvertGIFtoMP4_ORG(strGifFile, outputVideoPath);
                            }
                            PlayBGFile(outputVideoPath, nLCDDisplayWidth, nLCDDisplayHeight);
                        }
                        else
                        {
                            PlayBGFile(this.videoFilePath, nLCDDisplayWidth, nLCDDisplayHeight);
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Resizes the image to the LCD size with a black fill and queues it as OSD data.
        /// ResizeImage is used when nOSDCropMethod is 1, and ResizeAndCropImage otherwise. A null
        /// result sends nothing, and an exception while sending is swallowed.
        /// </summary>
        private void PlayOSDFile(string file, int newWidth, int newHeight)
        {
            string fileExtension = System.IO.Path.GetExtension(file).ToLower();

            if (_messenger != null && _messenger.Status())
            {
                // 轉換大小
                byte[] imgByte = null;
                if (nOSDCropMethod == 1)
                {
                    // 縮放填滿
                    imgByte = GarraDor.GACommonMedia.ResizeImage(file, newWidth, newHeight, true, System.Drawing.Color.Black);
                }
                else
                {
                    // 剪裁填滿
                    imgByte = GarraDor.GACommonMedia.ResizeAndCropImage(file, newWidth, newHeight, true, System.Drawing.Color.Black);
                }
                if (imgByte != null)
                {
                    long fileSize = imgByte.Length;
                    try
                    {
                        // PacketText shows the size in kilobytes rounded up, so 150000 bytes shows
                        // as 147.
                        double num = Math.Ceiling(fileSize / 1024.0);
                        System.Console.WriteLine(num);
                        PacketText.Text = String.Format("{0}", num);
                        lCurrentQueueSN = _messenger.SendOSDDataBuf(imgByte);
                    }
                    catch (Exception ex)
                    {
                    }
                   
                }
            }
        }

        /// <summary>
        /// When called off the UI thread, it re-invokes itself synchronously on the dispatcher. On
        /// the UI thread it returns without further work, and the messenger argument is not stored.
        /// </summary>
        public void ReturnFromAPM_RESUMEAUTOMATIC(SerialMessenger messenger)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(() => ReturnFromAPM_RESUMEAUTOMATIC(messenger));
                return;
            }
        }


        /// <summary>
        /// Sends an image or an MP4 as the LCD background and returns true once it is queued. Each
        /// successful send is recorded with its serial number for ProcessLCDPlayCallback. Other
        /// extensions, a disconnected messenger, a null image or any exception return false.
        /// </summary>
        private bool PlayBGFile(string filePath, int newWidth, int newHeight)
        {
            if (_messenger != null && _messenger.Status())
            {
                try
                {
                    string fileExtension = System.IO.Path.GetExtension(filePath).ToLower();
                    // The extension is compared after lowercasing, so .JPG and .Png are treated as
                    // images.
                    if (fileExtension == ".jpg" || fileExtension.Equals(".jpeg") || fileExtension == ".png" || fileExtension == ".bmp")
                    {
                        // 轉換大小
                        byte[] imgByte = null;
                        // Images are resized as in PlayOSDFile, but chosen by nBGCropMethod. The
                        // crop path here passes no fill colour.
                        if (nBGCropMethod == 1)
                        {
                            // 縮放填滿
                            imgByte = GarraDor.GACommonMedia.ResizeImage(filePath, newWidth, newHeight, false, System.Drawing.Color.Black);
                        }
                        else
                        {
                            // 剪裁填滿
                            imgByte = GarraDor.GACommonMedia.ResizeAndCropImage(filePath, newWidth, newHeight, false);
                        }
                        if (imgByte != null)
                        {
                            double num = Math.Ceiling((Int64)imgByte.Length / 1024.0);
                            System.Console.WriteLine(num);
                            PacketText.Text = String.Format("{0}", num);
                            // The second argument marks the payload type: false for image data
                            // here and true for raw MP4 bytes below.
                            lCurrentQueueSN = _messenger.SendBGDataBuf(imgByte, false);
                            // 添加新的數據結構
                            AddMyLCDPlayData(lCurrentQueueSN, filePath);

                            return true;
                        }
                        return false;
                    }
                    if (fileExtension == ".mp4")
                    {
                        try
                        {
                            // 開啟檔案
                            var fileInfo = new System.IO.FileInfo(filePath);
                            long fileSize = fileInfo.Length;

                            // A 30000000-byte file exceeds the limit and is skipped. The log shows
                            // 30000000/1024/1024 = 28 because of integer division.
                            if (fileSize > MaxPlayVideoFileSize)
                            {
                                System.Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: Skip large video (>20MB): {filePath} ({fileSize / 1024 / 1024} MB)");
                                return false;
                            }

                            // The whole file goes into one buffer of the stream's length and is
                            // queued unchanged as video data; no transcoding happens on this path.
                            using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                            {
                                // 獲取檔案大小
                                long fileSize2 = fs.Length;

                                // 創建一個 byte 陣列用於儲存十六進位數據
                                byte[] hexData = new byte[fileSize2];

                                // 將檔案數據讀入 byte 陣列
                                fs.Read(hexData, 0, hexData.Length);

                                double num = Math.Ceiling(fileSize2 / 1024.0);
                                System.Console.WriteLine(num);
                                PacketText.Text = String.Format("{0}", num);
                                lCurrentQueueSN = _messenger.SendBGDataBuf(hexData, true);
                                // 添加新的數據結構
                                AddMyLCDPlayData(lCurrentQueueSN, filePath);
                                return true;
                            }
                        }
                        catch (System.IO.IOException e)
                        {
                            System.Console.WriteLine("An IO exception has been thrown!");
                            System.Console.WriteLine(e.ToString());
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
        /// Variant of PlayBGFile for pack URIs of application resources. It records no play entry,
        /// does not update PacketText, returns nothing, and swallows failures.
        /// </summary>
        private void PlayBGResource(string filePath, int newWidth, int newHeight)
        {
            if (_messenger != null && _messenger.Status())
            {
                try
                {
                    string fileExtension = System.IO.Path.GetExtension(filePath).ToLower();
                    if (fileExtension == ".jpg" || fileExtension.Equals(".jpeg") || fileExtension == ".png" || fileExtension == ".bmp")
                    {
                        // 轉換大小
                        byte[] imgByte = GarraDor.GACommonMedia.ResizeResourceImage(new Uri(filePath, UriKind.Absolute), newWidth, newHeight, false);
                        if (imgByte != null)
                        {
                            lCurrentQueueSN = _messenger.SendBGDataBuf(imgByte, false);
                        }
                    }
                    else if (fileExtension == ".mp4")
                    {
                        // A resource that cannot be resolved to a stream sends nothing.
                        StreamResourceInfo sri = System.Windows.Application.GetResourceStream(new Uri(filePath, UriKind.Absolute));
                        if (sri != null)
                        {
                            // 開啟檔案
                            System.IO.Stream strm = sri.Stream;
                            using (strm)
                            {
                                // 創建一個 byte 陣列用於儲存十六進位數據
                                byte[] hexData = new byte[strm.Length];

                                // 將檔案數據讀入 byte 陣列
                                strm.Read(hexData, 0, hexData.Length);

                                lCurrentQueueSN = _messenger.SendBGDataBuf(hexData, true);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                }
            }
        }


        /// <summary>
        /// Queues the firmware file only while connected and keeps the returned serial number.
        /// </summary>
        private void UpdateFirmwareFile(string file)
        {
            if (_messenger != null && _messenger.Status())
            {
                lCurrentQueueSN = _messenger.SendFirmwareByFile(file);
            }
        }


        /// <summary>
        /// Updates the OSD crop method from the checked radio and persists it. Before StartTheme
        /// creates settingsManager, only the field changes.
        /// </summary>
        private void RadioOSDCropMethodButton_Checked(object sender, RoutedEventArgs e)
        {
            var radioButton = sender as RadioButton;
            if (radioButton == null)
                return;
            if (radioButton == OSDCropMethod0)
            {
                nOSDCropMethod = 0;
            }
            else if (radioButton == OSDCropMethod1)
            {
                nOSDCropMethod = 1;
            }
            if (settingsManager != null)
            {
                settingsManager.SetDWordValue("OSDCropMethod", nOSDCropMethod);
            }
        }

        /// <summary>
        /// Same as the OSD crop handler, but for the background crop method used by PlayBGFile.
        /// </summary>
        private void RadioBGCropMethodButton_Checked(object sender, RoutedEventArgs e)
        {
            var radioButton = sender as RadioButton;
            if (radioButton == null)
                return;
            if (radioButton == BGCropMethod0)
            {
                nBGCropMethod = 0;
            }
            else if (radioButton == BGCropMethod1)
            {
                nBGCropMethod = 1;
            }
            if (settingsManager != null)
            {
                settingsManager.SetDWordValue("BGCropMethod", nBGCropMethod);
            }
        }
        /// <summary>
        /// Maps the log radios to levels 0, Info, Debug, 3, 4 and 5; radioLogClose sends 0 with
        /// false. Each send's serial number replaces lCurrentQueueSN.
        /// </summary>
        private void RadioLogButton_Checked(object sender, RoutedEventArgs e)
        {
            var radioButton = sender as RadioButton;
            if (radioButton == null)
                return;
            if (_messenger != null && _messenger.Status())
            {
                if (radioButton == radioLog0)
                {
                    lCurrentQueueSN = _messenger.SendLog(0);
                }
                else if (radioButton == radioLog1)
                {
                    lCurrentQueueSN = _messenger.SendLog(GallaRo.KKMsgLevel.iDbgLvl_Info);
                }
                else if (radioButton == radioLog2)
                {
                    lCurrentQueueSN = _messenger.SendLog(GallaRo.KKMsgLevel.iDbgLvl_Debug);
                }
                else if (radioButton == radioLog3)
                {
                    lCurrentQueueSN = _messenger.SendLog(3);
                }
                else if (radioButton == radioLog4)
                {
                    lCurrentQueueSN = _messenger.SendLog(4);
                }
                else if (radioButton == radioLog5)
                {
                    lCurrentQueueSN = _messenger.SendLog(5);
                }
                else if (radioButton == radioLogClose)
                {
                    lCurrentQueueSN = _messenger.SendLog(0, false);
                }
            }
        }
        /// <summary>
        /// Records a send with its queue serial number and the current time in Unix milliseconds,
        /// so the matching completion callback can measure how long the device took.
        /// </summary>
        public void AddMyLCDPlayData(Int64 processSN, string fileName)
        {
            // 創建新的數據結構
            MyLCDPlayData newEntry = new MyLCDPlayData
            {
                processSN = processSN,
                fileName = fileName,
                sendTime = DateTimeOffset.Now.ToUnixTimeMilliseconds() // 獲取當前 UTC 時間的毫秒精度 Unix 時間戳
            };

            // 將數據結構添加到 List 中
            MyLCDPlayDataList.Add(newEntry);

            // 輸出調試信息
            Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: Added: ProcessSN={newEntry.processSN}, FileName={newEntry.fileName}, SendTime={newEntry.sendTime}");
        }

        // 更新後的 Process 方法，接收 processSN
        public void ProcessLCDPlayCallback(Int64 cmdSN)
        {
            // 獲取當前 UTC 時間的毫秒精度 Unix 時間戳
            long returnTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();

            // 查找匹配的 processSN
            MyLCDPlayData matchingEntry = MyLCDPlayDataList.FirstOrDefault(x => x.processSN == cmdSN);

            // An entry with processSN 0 counts as no match, and nothing is removed. Otherwise the
            // elapsed time is logged, and the entry is removed together with every entry sent
            // strictly earlier. With SN 5 at 100 ms, SN 6 at 200 ms and SN 7 at 300 ms, a callback
            // for 6 at 450 ms logs 250 ms and leaves only 7.
            if (matchingEntry.processSN != ((Int64)0))
            {
                // 計算時間差異並輸出
                long timeDifference = returnTime - matchingEntry.sendTime;
                Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: Elapsed Time for ProcessSN={matchingEntry.processSN}: {timeDifference} milliseconds");

                // 執行 if 判斷後的操作
                PerformActions(matchingEntry);

                // 刪除已經處理過的數據結構
                MyLCDPlayDataList.Remove(matchingEntry);

               // 刪除已經處理過的數據結構和所有 sendTime 小於 matchingEntry.time 的項目
                MyLCDPlayDataList.Where(x => x.sendTime < matchingEntry.sendTime).ToList()
        .ForEach(item =>
        {
            Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: Removing outdated data: ProcessSN={item.processSN}, FileName={item.fileName}, SendTime={item.sendTime}");
        }); 
                // The comparison is strict, so entries with exactly the same sendTime as the match
                // are kept.
                MyLCDPlayDataList.RemoveAll(x => x.sendTime < matchingEntry.sendTime);
            }
        }

        // 執行 if 判斷後的操作
        private void PerformActions(MyLCDPlayData data)
        {
            // Logs the file name of the completed entry before its extension is examined.
            Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: Processing {data.fileName}");

            string fileExtension = System.IO.Path.GetExtension(data.fileName).ToLower();

            if (fileExtension == ".jpg" || fileExtension.Equals(".jpeg") || fileExtension == ".png" || fileExtension == ".bmp")
            {
            }
            else if (fileExtension == ".mp4")
            {
            }
        }

        private void BackgroundInit()
        {
        }
    }
}
