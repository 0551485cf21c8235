/*
 * Shows live weather on a preview of a device's LCD screen, and passes brightness and rotation
 * requests on to the device's main window. The constructor takes a pid and resolves the resource
 * folders and the matching main window from Application.Current.Properties. It then sizes the
 * preview elements to the device resolution and fills the city list. StartTheme reads the registry
 * settings and starts a one-minute timer whose ticks fetch weather for fixed coordinates and set
 * the temperature, description and icon. A button fetches weather for the chosen city instead and
 * loops a background video picked from the description's keywords.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media.Imaging;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using System.Globalization;

using Application = System.Windows.Application;
using DalsaVio;


namespace SELLANOR.Page.MainLCDDisplay
{
    public partial class WeatherTheme : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// _Style decides which main window SetOpen_Brightness_Rotation talks to. For style 8 only,
        /// _Mode picks between two windows: 1 for AuraLite2LCDMain and 2 for AuraKKLCDMain.
        /// </summary>
        int _Style = 0, _Mode = 0;

        /// <summary>
        /// SetLCDSize overwrites these with the resolution looked up from the pid, so the 480
        /// values only hold until the constructor finishes.
        /// </summary>
        int nLCDDisplayWidth = 480, nLCDDisplayHeight = 480;
        /// <summary>
        /// LoadSettings replaces this with the registry value "WeatherAPIKey" when StartTheme runs.
        /// Timer_Tick and GetWeather read whatever it holds at the time of each request.
        /// </summary>
        string strWeatherAPIKey = "YOUR_OPENWEATHER_API_KEY";
        /// <summary>
        /// Created on the first LoadSettings call and reused after that. Its registry path includes
        /// the pid, so each device keeps its own location and key.
        /// </summary>
        GallaRo.GACommonRegSettingsManager settingsManager;
        /// <summary>
        /// Loaded from the registry value "Location" in LoadSettings, and 0 when that value is
        /// absent.
        /// </summary>
        public int currentIndex = 0;
        /// <summary>
        /// GetWeather uses this shared static client, while GetWeatherDataAsync creates and
        /// disposes its own client on each call.
        /// </summary>
        static readonly HttpClient client = new HttpClient();

        /// <summary>
        /// The pid given to the constructor. It selects the main window, the resolution folder and
        /// the registry subkey.
        /// </summary>
        string strUSB_pid = "";
        private DalsaVio.SerialMessenger _messenger;

        /// <summary>
        /// Filled by LoadCities. If reading or parsing the file throws, this stays null and the
        /// combo box gets no items.
        /// </summary>
        private List<City> cities;
        /// <summary>
        /// Created by ConfigureTimer and set back to null by StopTimer, so a non-null value means a
        /// timer was started and not yet stopped.
        /// </summary>
        private DispatcherTimer timer;

        /// <summary>
        /// Each main-window reference is fetched lazily from Application.Current.Properties under
        /// its class name and then cached here. It stays null while nothing is registered under
        /// that name, and every use below checks for null first.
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
        /// Several pid and style branches set this to false; the Chione, Boreas, Aura and AIAura
        /// branches leave it as it was.
        /// </summary>
        private bool bEnableChatGPT;

        /// <summary>
        /// Set by both GetResourceAndHandle methods to
        /// &lt;ResourceFolder&gt;/&lt;resolution&gt;/video and .../image for the current pid.
        /// </summary>
        string _VideoPath_now = "";
        string _ImagePath_now = "";

        /// <summary>
        /// These start as empty instances. The GetResourceAndHandle methods replace the video cache
        /// and collection with the main window's own objects, so they share one instance with that
        /// window rather than holding a copy. The image cache and collection are not reassigned in
        /// this file.
        /// </summary>
        public Dictionary<string, DalsaVio.VideoData> _LcdUIVideoCache_now = new Dictionary<string, DalsaVio.VideoData>();
        public System.Collections.ObjectModel.ObservableCollection<DalsaVio.VideoData> _LcdUIVideoCollection_now = new System.Collections.ObjectModel.ObservableCollection<DalsaVio.VideoData>();
        public Dictionary<string, DalsaVio.ImageData> _LcdUIImageCache_now = new Dictionary<string, DalsaVio.ImageData>();
        public System.Collections.ObjectModel.ObservableCollection<DalsaVio.ImageData> _LcdUIImageCollection_now = new System.Collections.ObjectModel.ObservableCollection<DalsaVio.ImageData>();

        /// <summary>
        /// Holds the Application.Current.Properties key of the main window chosen most recently.
        /// </summary>
        string strMainName = "";

        /// <summary>
        /// Picks the main window for a pid and takes over its video collection and cache. For
        /// example, "B548" sets strMainName to "AtlasLCDMain", fetches that window if it is not
        /// cached yet, and points both video fields at its members. An unknown pid only updates the
        /// two resource paths, and the collections keep their previous objects.
        /// </summary>
        public void GetResourceAndHandle_By_PID(string pid)
        {
            // The resolution string becomes a folder name, so resources are grouped by screen size
            // rather than by device.
            string res = GallaRo.DeviceResolutionMap.GetResolutionByPid(pid);
            _VideoPath_now = Path.Combine(GallaRo.AppLocalPaths.ResourceFolder, res, "video");
            _ImagePath_now = Path.Combine(GallaRo.AppLocalPaths.ResourceFolder, res, "image");

            switch (pid)
            {

                case "B53D":
                    {
                        strMainName = "ChioneLCDMain";
                        if (chioneLCDMain == null)
                        {
                            // A missing key yields null from the Properties dictionary and the
                            // cast of null succeeds, so the null check below covers an
                            // unregistered window. An object of another type under this key makes
                            // the cast throw.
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
                        // From here on, the pid branches also clear bEnableChatGPT before
                        // resolving their window.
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
        /// Does the same job as GetResourceAndHandle_By_PID but chooses by style number: 1 Chione,
        /// 2 Boreas, 3 Aura, 4 Atlas, 5 ChioneLCD5, 6 ChioneLCD6, 7 ChioneLCD4, 8 split by mode,
        /// and 9 AIAura. This is the same numbering SetOpen_Brightness_Rotation uses. Style 0 or
        /// any unlisted value changes only the resource paths.
        /// </summary>
        public void GetResourceAndHandle_By_StyleAndID(int style, int mode, string pid)
        {
            // The resource folders still come from the pid, not from the style, so style and pid
            // must describe the same device for the paths to match.
            string res = GallaRo.DeviceResolutionMap.GetResolutionByPid(pid);
            _VideoPath_now = Path.Combine(GallaRo.AppLocalPaths.ResourceFolder, res, "video");
            _ImagePath_now = Path.Combine(GallaRo.AppLocalPaths.ResourceFolder, res, "image");

            switch (style)
            {
                // A C# switch tests every case label regardless of order, so putting default first
                // does not shadow the cases after it.
                default:

                    break;
                case 1:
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
                case 2:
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
                case 3:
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
                case 9:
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

                case 4:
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
                case 5:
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

                case 6:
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
                case 7:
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
                case 8:
                    {
                        {
                            bEnableChatGPT = false;
                            // Style 8 covers two devices, told apart by mode. A mode other than
                            // 1 or 2 leaves strMainName and the collections as they were.
                            switch (mode)
                            {

                                case 1:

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
                                case 2:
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

                            break;
                        }
                    }
            }

        }

        /// <summary>
        /// InitializeComponent has to run first, because SetLCDSize writes to the named XAML
        /// elements, which are null before that call. The constructor does not start the timer;
        /// StartTheme has to be called for the periodic weather updates to begin.
        /// </summary>
        public WeatherTheme(DalsaVio.SerialMessenger messenger, int Style, int mode = 0, string szPID = "")
        {
            this.InitializeComponent();

            _messenger = messenger;
            _Style = Style;
            _Mode = mode;
            strUSB_pid = szPID;

            // The constructor resolves the window by pid; it does not call
            // GetResourceAndHandle_By_StyleAndID.
            GetResourceAndHandle_By_PID(strUSB_pid);

            (int width, int height, int a, int b, int c) = GallaRo.DeviceResolutionMap.GetLCDUIResourceByPid(strUSB_pid);
            // Only width and height from the resolution tuple are used here; a, b and c are
            // discarded.
            double width2, height2;
            width2 = width;
            height2 = height;

            SetLCDSize(width2, height2);

            // The city file is opened by a relative name, so it is looked up in the process's
            // current working directory.
            LoadCities();

            return;
        }

        /// <summary>
        /// Stores the real LCD resolution and sizes the five preview elements to match. Three wide
        /// resolutions are shrunk to a 480-wide preview with a fixed height, and the height passed
        /// in is ignored for them: 1480 gives 480x234, 960 gives 480x240 and 2240 gives 480x230.
        /// Any other width is used as it is, for example 480x480.
        /// </summary>
        private void SetLCDSize(double width, double height)
        {
            nLCDDisplayWidth = (int)width;
            nLCDDisplayHeight = (int)height;

            // An exact comparison of doubles is enough here, because the widths come from
            // integers.
            if (width == 1480)
            {
                int nwidth = 480;
                int nheight = 234;

                // All five elements get the same size so that the video, image, canvas and overlay
                // stay aligned inside the grid.
                resizableGrid.Width = nwidth;
                resizableGrid.Height = nheight;

                backgroundMediaViewer.Width = nwidth;
                backgroundMediaViewer.Height = nheight;

                backgroundImage.Width = nwidth;
                backgroundImage.Height = nheight;

                canvas.Width = nwidth;
                canvas.Height = nheight;

                overlayImage.Width = nwidth;
                overlayImage.Height = nheight;

                return;
            }
            else if (width == 960)
            {
                int nwidth = 480;
                int nheight = 240;

                resizableGrid.Width = nwidth;
                resizableGrid.Height = nheight;

                backgroundMediaViewer.Width = nwidth;
                backgroundMediaViewer.Height = nheight;

                backgroundImage.Width = nwidth;
                backgroundImage.Height = nheight;

                canvas.Width = nwidth;
                canvas.Height = nheight;

                overlayImage.Width = nwidth;
                overlayImage.Height = nheight;

                return;
            }
            else if (width == 2240)
            {
                int nwidth = 480;
                int nheight = 230;

                resizableGrid.Width = nwidth;
                resizableGrid.Height = nheight;

                backgroundMediaViewer.Width = nwidth;
                backgroundMediaViewer.Height = nheight;

                backgroundImage.Width = nwidth;
                backgroundImage.Height = nheight;

                canvas.Width = nwidth;
                canvas.Height = nheight;

                overlayImage.Width = nwidth;
                overlayImage.Height = nheight;

                return;
            }


            // This point is reached only when the width matched none of the three wide cases.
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



        /// <summary>
        /// Only stops the periodic weather refresh. A background video that is already playing
        /// keeps looping.
        /// </summary>
        public void StopTheme()
        {
            StopTimer();
        }

        /// <summary>
        /// A null messenger keeps the one held before. Call StopTheme between two StartTheme calls,
        /// because ConfigureTimer replaces the timer field without stopping the timer already in
        /// it.
        /// </summary>
        public void StartTheme(DalsaVio.SerialMessenger messenger)
        {
            if (messenger != null)
            {
                _messenger = messenger;
            }
            LoadSettings();
            ConfigureTimer();

        }

        private void LoadSettings()
        {
            // 创建 SettingsManager 实例
            if (settingsManager == null)
            {
               
                // The subkey takes the form Software\<APP_NAME>\<pid>_LCD_Display\WeatherTheme.
                // For pid "B548" that is Software\<APP_NAME>\B548_LCD_Display\WeatherTheme.
                settingsManager = new GallaRo.GACommonRegSettingsManager("Software\\" + GallaRo.OEMManager.Current.APP_NAME + "\\" + strUSB_pid + "_LCD_Display\\WeatherTheme");
                
            }
            if (settingsManager != null)
            {
                // The ?? default turns a missing DWORD into 0.
                currentIndex = settingsManager.GetDWordValue("Location") ?? default;
                // The returned value is stored as it is, even when empty or null, and is later
                // inserted unchanged into the request URLs.
                strWeatherAPIKey = settingsManager.GetStringValue("WeatherAPIKey");
            }
        }

        /// <summary>
        /// Requests weather for fixed coordinates; it uses neither the chosen city nor
        /// currentIndex. If the request fails, GetWeatherDataAsync returns null and the labels keep
        /// their last values. A response without a "main" object or without "weather" entries
        /// throws here, and the exception goes back to Timer_Tick.
        /// </summary>
        private async Task LoadWeatherData(String apiKey)
        {
            double lat = 25.0330;
            double lon = 121.5654;

            // Await the completion of the API call
            var response = await GetWeatherDataAsync(apiKey, lat, lon);

            // Check if the response is not null or empty
            if (!string.IsNullOrEmpty(response))
            {
                var weatherInfo = Newtonsoft.Json.JsonConvert.DeserializeObject<WeatherInfo>(response);
                // The value is in degrees Celsius because the request asks for units=metric.
                // string.Format uses the current culture, so 21.5 appears as "21.5°C" or "21,5°C".
                Temperature.Text = string.Format("{0}°C", weatherInfo.main.temp);
                // Only the first entry of the weather array is shown.
                Description.Text = weatherInfo.weather[0].description;

                // Construct the URI for the weather icon
                var iconUri = "http://openweathermap.org/img/wn/" + weatherInfo.weather[0].icon + ".png";
                // BitmapImage downloads the icon itself. An icon code of "10d", for example, gives
                // .../img/wn/10d.png.
                overlayImage.Source = new BitmapImage(new Uri(iconUri));
            }
        }

        public void Messenger_DataReceived(int returncode, long lQueueSN, string ReceivedMessage)
        {

        }

        /// <summary>
        /// Reads the whole city file into memory and deserializes it into City objects. The combo
        /// box then shows one "name, country" string per city.
        /// </summary>
        private void LoadCities()
        {
            try
            {
                using (StreamReader r = new StreamReader("city.list.json"))
                {
                    string json = r.ReadToEnd();
                    cities = Newtonsoft.Json.JsonConvert.DeserializeObject<List<City>>(json);
                    // GetWeather finds the city again by rebuilding this same "name, country"
                    // string, so the two formats must stay identical. When two entries produce the
                    // same string, FirstOrDefault there returns the earlier one in file order.
                    CityComboBox.ItemsSource = cities.Select(c => c.name + ", " + c.country);
                }
            }
            catch (Exception ex)
            {
                // A read or parse failure shows a message box and leaves cities null, and
                // construction then continues normally.
                MessageBox.Show(GallaRo.OEMManager.Current.APP_NAME + ": Error loading city list: " + ex.Message);
            }
        }

        /// <summary>
        /// DispatcherTimer raises Tick on the UI thread, so LoadWeatherData can write to UI
        /// elements directly. The first fetch happens one full interval after Start, not
        /// immediately.
        /// </summary>
        private void ConfigureTimer()
        {
            timer = new DispatcherTimer();
            timer.Interval = TimeSpan.FromMinutes(1); // Update every minute
            timer.Tick += Timer_Tick;
            timer.Start();
        }
        /// <summary>
        /// Works even if the timer was never started. Timer_Tick stays attached to the stopped
        /// timer, but a stopped DispatcherTimer raises no further ticks.
        /// </summary>
        private void StopTimer()
        {
            if (timer != null)
            {
                timer.Stop();
            }
            timer = null;
        }

        /// <summary>
        /// Because this handler is async void, an exception thrown by LoadWeatherData is raised on
        /// the dispatcher instead of being returned to a caller.
        /// </summary>
        private async void Timer_Tick(object sender, EventArgs e)
        {
            await LoadWeatherData(strWeatherAPIKey);
        }

        /// <summary>
        /// Newtonsoft matches these lowercase property names to the OpenWeatherMap JSON fields.
        /// Fields the response contains but these classes lack are skipped.
        /// </summary>
        public class WeatherInfo
        {
            public Main main { get; set; }
            public Weather[] weather { get; set; }

            public class Main
            {
                public double temp { get; set; }
                public int humidity { get; set; }
            }

            public class Weather
            {
                public string description { get; set; }
                public string icon { get; set; }
            }
        }

        /// <summary>
        /// Builds a coordinate query URL and returns the response body as a string. On any failure,
        /// including a non-success status, it writes an error message to WeatherTextBlock and
        /// returns null. Because it touches WeatherTextBlock, it has to be awaited from the UI
        /// thread so the continuation runs there.
        /// </summary>
        public async Task<string> GetWeatherDataAsync(string apiKey, double lat, double lon)
        {
            // lat and lon are formatted with the invariant culture, so the decimal point is always
            // a dot.
            string url = $"https://api.openweathermap.org/data/2.5/weather?lat={lat.ToString(CultureInfo.InvariantCulture)}&lon={lon.ToString(CultureInfo.InvariantCulture)}&appid={apiKey}&units=metric";
            // This client exists only for the duration of one call and is disposed when the using
            // block ends.
            using (HttpClient client = new HttpClient())
            {
                try
                {
                    HttpResponseMessage response = await client.GetAsync(url);
                    // A status such as 401 for a bad key throws HttpRequestException here, and the
                    // catch below turns it into a null result.
                    response.EnsureSuccessStatusCode();

                    string responseBody = await response.Content.ReadAsStringAsync();
                    return responseBody;
                }
                catch (Exception)
                {
                    WeatherTextBlock.Text = "Error retrieving weather data.";
                    return null;
                }
            }
        }

        /// <summary>
        /// Does nothing when no city is selected or when the selected text matches no loaded city.
        /// Otherwise it queries by city id and shows a summary line. It then starts the matching
        /// background video.
        /// </summary>
        private async Task GetWeather()
        {
            if (CityComboBox.SelectedItem != null)
            {
                string selectedCity = CityComboBox.SelectedItem.ToString();
                City selected = cities.FirstOrDefault(c => c.name + ", " + c.country == selectedCity);

                if (selected != null)
                {
                    string apiKey = strWeatherAPIKey;
                    // Querying by the numeric id from the city file avoids the ambiguity of
                    // looking a city up by name.
                    string url = $"http://api.openweathermap.org/data/2.5/weather?id={selected.id}&appid={apiKey}&units=metric";

                    try
                    {
                        var response = await client.GetStringAsync(url);
                        var weatherData = Newtonsoft.Json.Linq.JObject.Parse(response);
                        string description = weatherData["weather"][0]["description"].ToString();
                        // A response without these keys makes the indexers return null, and the
                        // ToString call then throws. The catch below reports that error like a
                        // network error.
                        string temperature = weatherData["main"]["temp"].ToString();

                        WeatherTextBlock.Text = $"Weather: {description}, Temperature: {temperature}°C";
                        PlayWeatherAnimation(description);
                    }
                    catch (Exception ex)
                    {
                        // Unlike GetWeatherDataAsync, this message adds the exception text in
                        // parentheses.
                        WeatherTextBlock.Text = "Error retrieving weather data.(" + ex.Message + ")";
                    }
                }
            }
        }

        private async void GetWeatherButton_Click(object sender, RoutedEventArgs e)
        {
            await GetWeather();
        }
        /// <summary>
        /// Picks a video from the first keyword found, checked in the order shown with
        /// case-sensitive Contains. "overcast clouds" contains "clouds" and gets cloudy.mp4, so the
        /// overcast branch only runs when "clouds" is absent. "thunderstorm with light rain" gets
        /// rain.mp4, because rain is tested before thunderstorm. A description with no keyword
        /// leaves the current background unchanged.
        /// </summary>
        private void PlayWeatherAnimation(string description)
        {
            string strResourceDir = "Weather/Videos/";

            string mediaSource = string.Empty;
            if (description.Contains("clear"))
            {
                mediaSource = strResourceDir + "sunny.mp4";
            }
            else if (description.Contains("clouds"))
            {
                mediaSource = strResourceDir + "cloudy.mp4";
            }
            else if (description.Contains("rain"))
            {
                mediaSource = strResourceDir + "rain.mp4";
            }
            else if (description.Contains("thunderstorm"))
            {
                mediaSource = strResourceDir + "thunderstorm.mp4";
            }
            else if (description.Contains("snow"))
            {
                mediaSource = strResourceDir + "snow.mp4";
            }
            else if (description.Contains("fog") || description.Contains("mist"))
            {
                mediaSource = strResourceDir + "fog.mp4";
            }
            else if (description.Contains("overcast"))
            {
                mediaSource = strResourceDir + "overcast.mp4";
            }
            else if (description.Contains("windy"))
            {
                mediaSource = strResourceDir + "windy.mp4";
            }

            if (!string.IsNullOrEmpty(mediaSource))
            {
                // The path is remembered so that the MediaEnded handler can reload the same file
                // on every loop.
                strWeatherBGFile = mediaSource;
                backgroundMediaViewer.Source = new Uri(mediaSource, System.UriKind.Relative);
                // The handler is removed before it is added, so calling this repeatedly never
                // attaches it more than once.
                backgroundMediaViewer.MediaEnded -= backgroundMediaElement_MediaEnded;
                backgroundMediaViewer.MediaEnded += backgroundMediaElement_MediaEnded;

                backgroundMediaViewer.Play();
            }
        }

        /// <summary>
        /// Holds the relative path of the video chosen last, for example "Weather/Videos/rain.mp4".
        /// </summary>
        string strWeatherBGFile;
        /// <summary>
        /// Loops the background video: it rewinds, sets the same source again and restarts playback
        /// each time the video reaches its end.
        /// </summary>
        private void backgroundMediaElement_MediaEnded(object sender, RoutedEventArgs e)
        {
            backgroundMediaViewer.Position = System.TimeSpan.Zero;
            backgroundMediaViewer.Source = new Uri(strWeatherBGFile, UriKind.RelativeOrAbsolute);
            backgroundMediaViewer.Play();
        }

        private void Button_Click_Apply(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Convert.ToInt32 turns a null Tag into 0 and throws on non-numeric text. The cast throws
        /// if this handler is attached to something other than a Border.
        /// </summary>
        private void Border_MouseDownBrightness_Rotation(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The Tag on each border gives the value passed on: 1 for brightness, 2 for rotation
            // and 3 for more.
            int rotation = Convert.ToInt32(((Border)sender).Tag); // Retrieve the tag
            SetOpen_Brightness_Rotation(rotation);
        }

        /// <summary>
        /// Passes the chosen action to the main window's Open_Brightness_Rotation_Waiting. Each
        /// branch looks up and caches its window the same way the GetResourceAndHandle methods do.
        /// If no window is registered under the key, the request is dropped without any message.
        /// </summary>
        private void SetOpen_Brightness_Rotation(int i)
        {
            // The main window is picked by _Style, not by pid. Style 1, and any unlisted value, fall
            // to the default case.
            switch (_Style)
            {
                case 4:

                    if (atlasLCDMain == null)
                    {
                        atlasLCDMain = (AtlasLCDMain)System.Windows.Application.Current.Properties["AtlasLCDMain"];
                    }

                    if (atlasLCDMain != null)
                    {
                        atlasLCDMain.Open_Brightness_Rotation_Waiting(i);

                    }

                    break;
                
                case 3:

                    if (auraLCDMain == null)
                    {
                        auraLCDMain = (AuraLCDMain)System.Windows.Application.Current.Properties["AuraLCDMain"];
                    }

                    if (auraLCDMain != null)
                    {
                        auraLCDMain.Open_Brightness_Rotation_Waiting(i);

                    }

                    break;

                case 9:

                    if (AIauraLCDMain == null)
                    {
                        AIauraLCDMain = (AIAuraLCDMain)System.Windows.Application.Current.Properties["AIAuraLCDMain"];
                    }

                    if (AIauraLCDMain != null)
                    {
                        AIauraLCDMain.Open_Brightness_Rotation_Waiting(i);

                    }

                    break;

                case 2:

                    if (boreasLCDMain == null)
                    {
                        boreasLCDMain = (BoreasLCDMain)System.Windows.Application.Current.Properties["BoreasLCDMain"];
                    }

                    if (boreasLCDMain != null)
                    {
                        boreasLCDMain.Open_Brightness_Rotation_Waiting(i);

                    }

                    break;

                case 5:

                    if (chioneLCD5Main == null)
                    {
                        chioneLCD5Main = (ChioneLCD5Main)System.Windows.Application.Current.Properties["ChioneLCD5Main"];
                    }

                    if (chioneLCD5Main != null)
                    {
                        chioneLCD5Main.Open_Brightness_Rotation_Waiting(i);

                    }

                    break;

                case 6:

                    if (chioneLCD6Main == null)
                    {
                        chioneLCD6Main = (ChioneLCD6Main)System.Windows.Application.Current.Properties["ChioneLCD6Main"];
                    }

                    if (chioneLCD6Main != null)
                    {
                        chioneLCD6Main.Open_Brightness_Rotation_Waiting(i);

                    }

                    break;

                case 7:

                    if (chioneLCD4Main == null)
                    {
                        chioneLCD4Main = (ChioneLCD4Main)System.Windows.Application.Current.Properties["ChioneLCD4Main"];
                    }

                    if (chioneLCD4Main != null)
                    {
                        chioneLCD4Main.Open_Brightness_Rotation_Waiting(i);

                    }

                    break;

                // Style 8 needs _Mode to tell its two windows apart. Any mode other than 1 or 2
                // sends the request nowhere.
                case 8:

                    if (_Mode == 2)
                    {
                        if (auraKKLCDMain == null)
                        {
                            auraKKLCDMain = (AuraKKLCDMain)System.Windows.Application.Current.Properties["AuraKKLCDMain"];
                        }

                        if (auraKKLCDMain != null)
                        {
                            auraKKLCDMain.Open_Brightness_Rotation_Waiting(i);
                        }
                    }
                    else if (_Mode == 1)
                    {
                        if (auraLite2LCDMain == null)
                        {
                            auraLite2LCDMain = (AuraLite2LCDMain)System.Windows.Application.Current.Properties["AuraLite2LCDMain"];
                        }

                        if (auraLite2LCDMain != null)
                        {
                            auraLite2LCDMain.Open_Brightness_Rotation_Waiting(i);
                        }
                    }

                    break;

                default:

                    if (chioneLCDMain == null)
                    {
                        chioneLCDMain = (ChioneLCDMain)System.Windows.Application.Current.Properties["ChioneLCDMain"];
                    }

                    if (chioneLCDMain != null)
                    {
                        chioneLCDMain.Open_Brightness_Rotation_Waiting(i);

                    }

                    break;
            }
            
            
        }


        /// <summary>
        /// Mirrors one entry of the city list file. GetWeather uses id in the request; name and
        /// country make up the combo box text.
        /// </summary>
        public class City
        {
            public int id { get; set; }
            public string name { get; set; }
            public string country { get; set; }
            public Coord coord { get; set; }
        }
        /// <summary>
        /// Holds a city's position from the list file; none of the requests here reads it.
        /// </summary>
        public class Coord
        {
            public double lon { get; set; }
            public double lat { get; set; }
        }

    }

}
