using DalsaVio;
using GallaRo;
using GarraDor;
using SELLANOR.Common;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace SELLANOR.Page.MainLCDDisplay
{
    /// <summary>
    /// The gallery theme. It lists the device's image and video library (the caches of the main page
    /// that owns the device, shared so thumbnails are not rebuilt), sends the chosen picture or video
    /// to the LCD as its background and keeps the choice under ..._LCD_Display\AlbumTheme, the key the
    /// main pages delete on reset. AlbumStreamTheme and AlbumStreamLiteTheme show this view and only
    /// replace how a file reaches the device.
    /// </summary>
    public partial class AlbumTheme : UserControl
    {
        /// <summary>
        /// 25 × 1024 × 1024 bytes, as in ClockTheme: larger videos are never sent to the device.
        /// </summary>
        private static readonly long MaxPlayVideoFileSize = 26214400;
        /// <summary>
        /// 500 × 1024 × 1024 bytes: the largest file the Add button passes on to the converter.
        /// </summary>
        private static readonly long MaxConvertFileSize = 524288000;
        private static readonly string[] ImageExtensions = { ".png", ".jpg", ".jpeg", ".bmp" };
        private string DialogOpenFile_Image = "Image/Video Files(*.PNG;*.JPG;*.JPEG;*.GIF;*.MP4)|*.PNG;*.JPG;*.JPEG;*.GIF;*.MP4;*.MOV;*.AVI";

        protected DalsaVio.SerialMessenger _messenger;
        protected string strUSB_pid = "";
        protected int nLCDDisplayWidth = 480;
        protected int nLCDDisplayHeight = 480;
        protected int nFPS = 30;
        private int nCropMethod = 1;
        private string _ImagePath_now;
        private string _VideoPath_now;
        private string strAlbumFile = "";
        private string strImageVideoFolder;
        private GACommonRegSettingsManager settingsManager;
        private object mainPage;

        public ObservableCollection<ImageData> _LcdUIImageCollection_now = new ObservableCollection<ImageData>();
        public ObservableCollection<VideoData> _LcdUIVideoCollection_now = new ObservableCollection<VideoData>();
        private Dictionary<string, ImageData> _LcdUIImageCache_now = new Dictionary<string, ImageData>();
        private Dictionary<string, VideoData> _LcdUIVideoCache_now = new Dictionary<string, VideoData>();

        public AlbumTheme(DalsaVio.SerialMessenger messenger, int Style, int mode = 0, string szPID = "") : this(szPID)
        {
            _messenger = messenger;
        }

        /// <summary>
        /// The part every album theme shares. The main page is found under the name the device
        /// registry gives its PID (the key each main stores itself under in Application.Current.Properties).
        /// </summary>
        protected AlbumTheme(string szPID)
        {
            InitializeComponent();
            strUSB_pid = szPID;

            string szResolution = DeviceResolutionMap.GetResolutionByPid(strUSB_pid);
            _VideoPath_now = Path.Combine(AppLocalPaths.ResourceFolder, szResolution, "video");
            _ImagePath_now = Path.Combine(AppLocalPaths.ResourceFolder, szResolution, "image");

            (int nLCDWidth, int nLCDHeight, int nPreviewWidth, int nPreviewHeight, int nLCDFPS) = DeviceResolutionMap.GetLCDUIResourceByPid(strUSB_pid);
            nLCDDisplayWidth = nLCDWidth;
            nLCDDisplayHeight = nLCDHeight;
            nFPS = nLCDFPS;
            // The preview keeps the panel's shape and is at most 480 wide.
            double scale = Math.Min(1.0, 480.0 / nPreviewWidth);
            resizableGrid.Width = nPreviewWidth * scale;
            resizableGrid.Height = nPreviewHeight * scale;

            string mainName = DeviceRegistry.Get(strUSB_pid)?.MainPageName;
            if (mainName != null && Application.Current.Properties.Contains(mainName))
            {
                mainPage = Application.Current.Properties[mainName];
                _LcdUIImageCache_now = MainMember("_LcdUIImageCache") as Dictionary<string, ImageData> ?? _LcdUIImageCache_now;
                _LcdUIVideoCache_now = MainMember("_LcdUIVideoCache") as Dictionary<string, VideoData> ?? _LcdUIVideoCache_now;
            }
            ImageList.ItemsSource = _LcdUIImageCollection_now;
            VideoList.ItemsSource = _LcdUIVideoCollection_now;
        }

        /// <summary>
        /// Reads a public field of the main page, or calls its public method of that name.
        /// </summary>
        private object MainMember(string name, params object[] args)
        {
            if (mainPage == null)
            {
                return null;
            }
            var field = mainPage.GetType().GetField(name);
            if (field != null)
            {
                return field.GetValue(mainPage);
            }
            return mainPage.GetType().GetMethod(name)?.Invoke(mainPage, args);
        }

        public void StartTheme(DalsaVio.SerialMessenger messenger)
        {
            if (messenger != null)
            {
                _messenger = messenger;
            }
            StartAlbum();
        }

        /// <summary>
        /// Settings come first: they name the file that is sent again on start.
        /// </summary>
        protected void StartAlbum()
        {
            if (DeviceReady())
            {
                PrepareDevice();
            }
            LoadSettings();
            ListLibrary();
            if (!PlayAlbumFile(strAlbumFile))
            {
                SetOpen_Brightness_Rotation(4);
            }
        }

        public void StopTheme()
        {
            StopSending();
            backgroundMediaViewer.Stop();
        }

        /// <summary>
        /// After resume from sleep the theme is stopped and started again on the UI thread with the new
        /// messenger.
        /// </summary>
        public void ReturnFromAPM_RESUMEAUTOMATIC(DalsaVio.SerialMessenger messenger)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(new Action(() => ReturnFromAPM_RESUMEAUTOMATIC(messenger)));
                return;
            }
            StopTheme();
            StartTheme(messenger);
        }

        /// <summary>
        /// Device callbacks can arrive off the UI thread. Codes 1000 and 2000 carry the brightness and
        /// rotation text the main page hands on; a transfer-done code closes the waiting window.
        /// </summary>
        public void Messenger_DataReceived(int returncode, long lQueueSN, string ReceivedMessage)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (returncode == 1000)
                {
                    TextBright.Text = ReceivedMessage + " %";
                }
                else if (returncode == 2000)
                {
                    TextRotation.Text = ReceivedMessage + " °";
                }
                else if (IsTransferDone(returncode))
                {
                    SetOpen_Brightness_Rotation(4);
                }
            }));
        }

        private void LoadSettings()
        {
            if (settingsManager == null)
            {
                settingsManager = new GACommonRegSettingsManager("Software\\" + OEMManager.Current.APP_NAME + "\\" + strUSB_pid + "_LCD_Display\\AlbumTheme");
            }
            strImageVideoFolder = settingsManager.GetStringValue("ImageVideoFolder");
            nCropMethod = settingsManager.GetDWordValue("CropMethod") ?? 1;
            strAlbumFile = settingsManager.GetStringValue("AlbumFile");
            if (string.IsNullOrEmpty(strAlbumFile) || !File.Exists(strAlbumFile))
            {
                // A stored file that no longer exists falls back to the bundled wallpaper.
                strAlbumFile = Path.Combine(_ImagePath_now, "Default_wallpaper01.jpg");
            }
        }

        /// <summary>
        /// Lists the library folders of the device's resolution. Items the main page has already cached
        /// keep their thumbnails; new files get an entry in the same cache.
        /// </summary>
        private void ListLibrary()
        {
            GACommonMedia.EnsureDirectoryExists(_ImagePath_now);
            GACommonMedia.EnsureDirectoryExists(_VideoPath_now);

            _LcdUIImageCollection_now.Clear();
            foreach (string file in Directory.EnumerateFiles(_ImagePath_now).Where(f => ImageExtensions.Contains(Path.GetExtension(f).ToLower())))
            {
                if (!_LcdUIImageCache_now.TryGetValue(file, out ImageData imageData) || imageData.Thumbnail == null)
                {
                    imageData = new ImageData { ImagePath = file, Thumbnail = LoadThumbnail(file), IsDataLoaded = true };
                    _LcdUIImageCache_now[file] = imageData;
                }
                _LcdUIImageCollection_now.Add(imageData);
            }

            _LcdUIVideoCollection_now.Clear();
            foreach (string file in Directory.EnumerateFiles(_VideoPath_now, "*.mp4"))
            {
                if (!_LcdUIVideoCache_now.TryGetValue(file, out VideoData videoData))
                {
                    videoData = new VideoData { VideoPath = file, Thumbnail = LoadThumbnail("pack://application:,,,/Img/Common/VDO_placeholder.png"), IsDataLoaded = false };
                    _LcdUIVideoCache_now[file] = videoData;
                }
                _LcdUIVideoCollection_now.Add(videoData);
            }
        }

        /// <summary>
        /// An 80-pixel-wide thumbnail, read at once so the file stays free to delete.
        /// </summary>
        private static BitmapImage LoadThumbnail(string path)
        {
            BitmapImage thumbnail = new BitmapImage();
            try
            {
                thumbnail.BeginInit();
                thumbnail.UriSource = new Uri(path, UriKind.Absolute);
                thumbnail.CacheOption = BitmapCacheOption.OnLoad;
                thumbnail.DecodePixelWidth = 80;
                thumbnail.EndInit();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"{OEMManager.Current.APP_NAME}: Album:LoadThumbnail({path}) : Failed to load image: {ex.Message}");
                return LoadThumbnail("pack://application:,,,/Img/Common/FAIL_placeholder.png");
            }
            thumbnail.Freeze();
            return thumbnail;
        }

        /// <summary>
        /// Sends a library file and shows it in the preview. False when the file is missing or of
        /// another type, the device is not ready, or the send fails.
        /// </summary>
        private bool PlayAlbumFile(string filePath)
        {
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath) || !DeviceReady())
            {
                return false;
            }
            string fileExtension = Path.GetExtension(filePath).ToLower();
            bool isVideo = fileExtension == ".mp4";
            if (!isVideo && !ImageExtensions.Contains(fileExtension))
            {
                return false;
            }

            SetOpen_Brightness_Rotation(3);
            bool sent;
            try
            {
                sent = SendFile(filePath, isVideo);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"{OEMManager.Current.APP_NAME}: Album:PlayAlbumFile({filePath}) : {ex.Message}");
                sent = false;
            }
            if (!sent)
            {
                SetOpen_Brightness_Rotation(4);
                return false;
            }

            AlbumFileText.Text = filePath;
            backgroundMediaViewer.Stop();
            if (isVideo)
            {
                backgroundImage.Source = null;
                backgroundMediaViewer.Source = new Uri(filePath);
                backgroundMediaViewer.Play();
            }
            else
            {
                backgroundMediaViewer.Source = null;
                backgroundImage.Source = LoadPreview(filePath);
            }
            return true;
        }

        private static BitmapImage LoadPreview(string filePath)
        {
            BitmapImage preview = new BitmapImage();
            preview.BeginInit();
            preview.UriSource = new Uri(filePath);
            preview.CacheOption = BitmapCacheOption.OnLoad;
            preview.EndInit();
            return preview;
        }

        /// <summary>
        /// The background send of the serial LCDs: an image scaled to the panel (CropMethod 1 fits it on
        /// black, any other value crops it to fill), a video as its mp4 file.
        /// </summary>
        protected virtual bool SendFile(string filePath, bool isVideo)
        {
            byte[] data = isVideo ? ReadVideoFile(filePath) : DeviceImageBuffer(filePath);
            if (data == null)
            {
                return false;
            }
            // Size in KiB, rounded up.
            PacketText.Text = $"{Math.Ceiling((double)data.Length / 1024)}";
            SendBackground(data, isVideo);
            return true;
        }

        protected byte[] DeviceImageBuffer(string filePath)
        {
            if (nCropMethod == 1)
            {
                return GACommonMedia.ResizeImage(filePath, nLCDDisplayWidth, nLCDDisplayHeight, false, System.Drawing.Color.Black);
            }
            return GACommonMedia.ResizeAndCropImage(filePath, nLCDDisplayWidth, nLCDDisplayHeight, false, System.Drawing.Color.Black);
        }

        private static byte[] ReadVideoFile(string filePath)
        {
            long fileSize = new FileInfo(filePath).Length;
            if (fileSize > MaxPlayVideoFileSize)
            {
                Console.WriteLine($"{OEMManager.Current.APP_NAME}: Album: skip large video (>25MB): {filePath} ({fileSize / 1024 / 1024} MB)");
                return null;
            }
            return File.ReadAllBytes(filePath);
        }

        protected virtual bool DeviceReady()
        {
            return _messenger != null && _messenger.Status();
        }

        protected virtual void SendBackground(byte[] data, bool isVideo)
        {
            _messenger.SendBGDataBuf(data, isVideo);
        }

        /// <summary>
        /// Codes 989 and 991 end a background transfer of the serial LCDs.
        /// </summary>
        protected virtual bool IsTransferDone(int returncode)
        {
            return returncode == 989 || returncode == 991;
        }

        /// <summary>
        /// Run on start while the device is reachable; the serial LCDs need nothing here.
        /// </summary>
        protected virtual void PrepareDevice()
        {
        }

        /// <summary>
        /// A serial LCD keeps showing its background on its own, so nothing runs to stop.
        /// </summary>
        protected virtual void StopSending()
        {
        }

        /// <summary>
        /// 1 brightness window, 2 rotation window, 3 waiting window, 4 closes them: shown by the main page.
        /// </summary>
        protected void SetOpen_Brightness_Rotation(int i)
        {
            MainMember("Open_Brightness_Rotation_Waiting", i);
        }

        private void Border_MouseDownBrightness_Rotation(object sender, MouseButtonEventArgs e)
        {
            SetOpen_Brightness_Rotation(Convert.ToInt32(((System.Windows.Controls.Border)sender).Tag));
        }

        /// <summary>
        /// Loops the preview video.
        /// </summary>
        private void backgroundMediaElement_MediaEnded(object sender, RoutedEventArgs e)
        {
            backgroundMediaViewer.Position = TimeSpan.Zero;
            backgroundMediaViewer.Play();
        }

        private string SelectedFile()
        {
            if (TabItem_BkMp4.IsSelected)
            {
                return (VideoList.SelectedItem as VideoData)?.VideoPath;
            }
            return (ImageList.SelectedItem as ImageData)?.ImagePath;
        }

        /// <summary>
        /// The chosen file is stored only once it has been sent.
        /// </summary>
        private void Button_Click_Apply(object sender, RoutedEventArgs e)
        {
            string filePath = SelectedFile();
            if (filePath != null && PlayAlbumFile(filePath))
            {
                strAlbumFile = filePath;
                settingsManager.SetStringValue("AlbumFile", strAlbumFile);
            }
        }

        private void List_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            Button_Click_Apply(sender, e);
        }

        /// <summary>
        /// Bundled Default_ files and the file on show are never deleted.
        /// </summary>
        private void Button_Click_Delete(object sender, RoutedEventArgs e)
        {
            string filePath = SelectedFile();
            if (filePath == null || Path.GetFileName(filePath).StartsWith("Default_") || filePath.Equals(strAlbumFile, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            Console.WriteLine($"{OEMManager.Current.APP_NAME}: Album: Delete {filePath}");
            File.Delete(filePath);
            _LcdUIImageCache_now.Remove(filePath);
            _LcdUIVideoCache_now.Remove(filePath);
            ListLibrary();
        }

        /// <summary>
        /// A picked file goes through ConvertDialog, which makes it the device's size; the result is
        /// copied into the library under p or v followed by yyyyMMddHHmmss.
        /// </summary>
        private void Button_Click_Add(object sender, RoutedEventArgs e)
        {
            using (System.Windows.Forms.OpenFileDialog openFileDialog = new System.Windows.Forms.OpenFileDialog())
            {
                openFileDialog.InitialDirectory = string.IsNullOrEmpty(strImageVideoFolder) ? Environment.GetFolderPath(Environment.SpecialFolder.MyVideos) : strImageVideoFolder;
                openFileDialog.Filter = DialogOpenFile_Image;
                if (openFileDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                {
                    return;
                }
                string filePath = openFileDialog.FileName;
                strImageVideoFolder = Path.GetDirectoryName(filePath);
                settingsManager.SetStringValue("ImageVideoFolder", strImageVideoFolder);
                if (new FileInfo(filePath).Length > MaxConvertFileSize)
                {
                    MessageBox.Show($"{OEMManager.Current.APP_NAME}: Failed to load video: Too large");
                    return;
                }

                SetOpen_Brightness_Rotation(3);
                ConvertDialog convertDialog = new ConvertDialog
                {
                    DevicePID = strUSB_pid,
                    InputFilePath = filePath,
                    OutputFolderPath = null
                };
                convertDialog.ApplyInitialSettings();
                convertDialog.Owner = Window.GetWindow(this);
                bool converted = convertDialog.ShowDialog().GetValueOrDefault();
                SetOpen_Brightness_Rotation(4);
                if (!converted)
                {
                    return;
                }

                string outputFile = convertDialog.OutputFileName;
                bool isVideo = Path.GetExtension(outputFile).ToLower() == ".mp4";
                string destinationDirectory = isVideo ? _VideoPath_now : _ImagePath_now;
                string fileName = (isVideo ? "v" : "p") + DateTime.Now.ToString("yyyyMMddHHmmss") + Path.GetExtension(outputFile);
                File.Copy(outputFile, Path.Combine(destinationDirectory, fileName), true);
                ListLibrary();
                (isVideo ? TabItem_BkMp4 : TabItem_BkImg).IsSelected = true;
            }
        }
    }
}
