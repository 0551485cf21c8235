/*
 * Builds the thumbnail grid of the DataTheme control from image folders, and sends a clicked file
 * to the background and overlay players. BackUi_InitializeSetupLoaded loads each configured folder
 * through LoadImagesFromFolder. LoadImagesFromFolder decodes 80-pixel thumbnails through
 * LoadImageFile on the thread pool, with at most three running at once. Tiles in UniformGrid_Img
 * are RadioButtons found again by the full path in their Tag, and imageCache (keyed by path) and
 * imageCollection hold the matching ImageData. A tile click goes through BackUi_ImgClick to
 * LoadMgData, which sets the players, may send video bytes through _messenger, and ends in
 * BackUi_VideoInject.
 */
using GACommDevFunc;
using GADevice;
using GarraDor;
using Microsoft.Win32;
using OpenCvSharp;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Policy;
using System.Text;
using System.Text.Json;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SELLANOR.View;
using static SELLANOR.AgreementLcdmessengerClient;
using Microsoft.Win32.SafeHandles;
using System.Runtime.Remoting;

namespace SELLANOR.Page.MainLCDDisplay
{
    public partial class DataTheme : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Rebuilds the grid and imageCollection for one folder. Only files that already have an
        /// imageCache entry take part: a missing thumbnail is loaded, then each file gets a tile
        /// (or a refreshed one) and joins imageCollection. A file on disk with no imageCache entry
        /// is neither loaded nor shown. It may run off the UI thread, since every UI change goes
        /// through the Dispatcher.
        /// </summary>
        private async Task LoadImagesFromFolder(string folderPath) 
        {
            // Patterns are enumerated in this order, so all .jpg files come first, then .jpeg,
            // .png, .bmp and .gif; Distinct drops a path matched by more than one pattern.
            string[] supportedExtensions = { "*.jpg", "*.jpeg", "*.png", "*.bmp", "*.gif" };
            // Enumeration runs on the thread pool. A missing folder throws from here, before
            // anything is cleared, which is why callers check Directory.Exists first.
            var files = await Task.Run(() => supportedExtensions
                .SelectMany(ext => Directory.EnumerateFiles(folderPath, ext, SearchOption.TopDirectoryOnly))
                .Distinct()
                .ToList());

            // Clear Data
            await Dispatcher.InvokeAsync(() =>
            {
                // Tiles and collection entries left by an earlier call are dropped before this
                // folder is loaded.
                imageCollection.Clear();
                UniformGrid_Img.Children.Clear(); // Clear existing thumbnails
            });
            //placeholderImageSource 可給讀圖別人讀取使用
            BitmapImage placeholderImageSource = new BitmapImage();
            // This local placeholder is only used for tiles built in this method; LoadImageFile
            // falls back to the class-level placeholderImageSource instead.
            placeholderImageSource.BeginInit();
            placeholderImageSource.UriSource = new Uri("pack://application:,,,/Img/Common/FAIL_placeholder.png", UriKind.RelativeOrAbsolute); // Path to your low-res placeholder
            placeholderImageSource.CacheOption = BitmapCacheOption.OnLoad;
            placeholderImageSource.EndInit();
            placeholderImageSource.Freeze(); // Freeze it for caching and cross-thread use

            // Limit concurrency for disk I/O and memory loading
            var semaphore = new SemaphoreSlim(3);

            // Every file's task starts at once, but the semaphore of 3 lets only three past
            // WaitAsync, so at most three decodes run together.
            async Task LoadImageFileAsync(string file)
            {
                await semaphore.WaitAsync();
                try
                {
                    ImageData imageData;
                    // A path missing from imageCache skips all the work and only releases the
                    // slot.
                    if (imageCache.TryGetValue(file, out imageData))
                    {
                        if (!imageData.IsDataLoaded)
                        {
                            // Decodes an 80-pixel-wide thumbnail off the UI thread; LoadImageFile
                            // catches its own errors and stores a placeholder instead.
                            await Task.Run(() => LoadImageFile(file, imageData, 80));
                            await Dispatcher.InvokeAsync(() =>
                            {
                                // The grid was cleared above, so a tile is found here only if one
                                // was added after that clear; otherwise the tile is created in the
                                // final loop.
                                var placeholderRadioButton = UniformGrid_Img.Children.OfType<RadioButton>().FirstOrDefault(rb => rb.Tag as string == file);

                                if (placeholderRadioButton != null)
                                {
                                    // The tile is expected to hold a Grid whose first Image child
                                    // shows the thumbnail; any other content is left untouched.
                                    if (placeholderRadioButton.Content is Grid grid && grid.Children.Count > 0)
                                    {
                                        if (grid.Children.OfType<System.Windows.Controls.Image>().FirstOrDefault() is System.Windows.Controls.Image imageControl)
                                        {
                                            imageControl.Source = imageData.Thumbnail;
                                        }
                                    }
                                    // Update ToolTip with actual dimensions
                                    placeholderRadioButton.ToolTip = $"Filename: {System.IO.Path.GetFileName(file)}\nDimensions: {imageData.Dimensions.Width}x{imageData.Dimensions.Height}";
                                }
                            });
                        }
                    }
                }
                finally
                {
                    // Released in finally so that a throwing load still frees its slot and later
                    // files are not left waiting.
                    semaphore.Release();
                }
            };

            // ToList starts every task now; WhenAll then waits for them together.
            var imageCreationTasks = files.Select(LoadImageFileAsync).ToList();

            try
            {
                // WhenAll throws only after every task has finished, so the tile loop below sees
                // the final state of every entry.
                await Task.WhenAll(imageCreationTasks);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Some image tasks failed, but continuing with available images: {ex.Message}");
            }

            // One dispatcher call per file, in the enumeration order, so the grid order follows
            // the pattern order.
            foreach (var file in files)
            {
                if (imageCache.TryGetValue(file, out ImageData imageData))
                {
                    await Dispatcher.InvokeAsync(() =>
                    {
                        var existingRadioButtons = UniformGrid_Img.Children.OfType<RadioButton>().FirstOrDefault(rb => rb.Tag as string == file);
                        // A new tile shows the loaded thumbnail or the local placeholder; an
                        // existing tile only changes if the data is now loaded.
                        if (existingRadioButtons == null)
                        {
                            var image = new System.Windows.Controls.Image
                            {
                                Source = imageData.IsDataLoaded ? imageData.Thumbnail : placeholderImageSource
                            };

                            AddBackgroundTile(UniformGrid_Img, image, 1, file, false);
                        }
                        else if (imageData.IsDataLoaded)
                        {
                            if (existingRadioButtons.Content is Grid grid && grid.Children.Count > 0)
                            {
                                if (grid.Children.OfType<System.Windows.Controls.Image>().FirstOrDefault() is System.Windows.Controls.Image imageControl)
                                {
                                    imageControl.Source = imageData.Thumbnail;
                                }
                            }
                        }

                        // The Contains check stops one ImageData from being listed twice.
                        if (!imageCollection.Contains(imageData))
                        {
                            imageCollection.Add(imageData);
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Single-key form of the tile step in LoadImagesFromFolder: it creates or refreshes the
        /// tile for one imageCache key and makes sure its ImageData is in imageCollection. It
        /// touches UniformGrid_Img directly, so it has to run on the UI thread. A key missing from
        /// imageCache does nothing.
        /// </summary>
        private void UpdateImage(string key)
        {
            if (imageCache.TryGetValue(key, out ImageData item))
            {
                var radioButton = UniformGrid_Img.Children
                .OfType<RadioButton>()
                .FirstOrDefault(rb => rb.Tag as string == key);

                if (radioButton == null)
                {
                    // The fallback here is the class-level placeholderImageSource, not the local
                    // one of LoadImagesFromFolder.
                    var imgDisplay = new System.Windows.Controls.Image
                    {
                        Source = item.IsDataLoaded ? item.Thumbnail : placeholderImageSource
                    };

                    AddBackgroundTile(UniformGrid_Img, imgDisplay, 1, key, false);
                }
                else
                {
                    // 如果已有縮圖，更新縮圖來源
                    if (item.IsDataLoaded)
                    {
                        if (radioButton.Content is Grid grid && grid.Children.Count > 0)
                        {
                            if (grid.Children.OfType<System.Windows.Controls.Image>().FirstOrDefault() is System.Windows.Controls.Image imageControl)
                            {
                                imageControl.Source = item.Thumbnail;
                            }
                        }
                    }
                }

                // 確保記憶體中的 ImageData 模型同步
                if (!imageCollection.Contains(item))
                {
                    imageCollection.Add(item);
                }
        }
        }

        /// <summary>
        /// Decodes the file's first frame and scales it to targetSize pixels wide, keeping the
        /// aspect ratio, then passes the frozen result to imageData.UpdateImage. A missing file or
        /// any decode error gives imageData the class-level placeholder instead, and nothing is
        /// thrown to the caller.
        /// </summary>
        private void LoadImageFile(string path, ImageData imageData, int targetSize) 
        {
            try
            {
                if (File.Exists(path))
                {
                    // OnLoad reads the whole file during Create, so decode errors surface inside
                    // this try.
                    var decoder = BitmapDecoder.Create(new Uri(path), BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                    var originalImage = decoder.Frames[0];
                    // originalDimensions is one class-level field, so with parallel loads it holds
                    // the size of whichever image wrote it last.
                    originalDimensions = (originalImage.PixelWidth, originalImage.PixelHeight);
                    // Calculate thumbnail dimensions, maintaining aspect ratio
                    double aspectRatio = (double)originalImage.PixelWidth / originalImage.PixelHeight;
                    int thumbnailWidth = targetSize;
                    // Example with targetSize 80: 1920x1080 gives an aspect of 1.777…, a height of
                    // (int)45.0 = 45, and scales of 80/1920 and 45/1080, both about 0.0417. A
                    // 1080x1920 portrait gives a height of (int)142.2 = 142, so truncation can
                    // lose part of a pixel.
                    int thumbnailHeight = (int)(targetSize / aspectRatio);                    
                    var thumbnail = new TransformedBitmap(originalImage,
                        new ScaleTransform((double)thumbnailWidth / originalImage.PixelWidth,
                        (double)thumbnailHeight / originalImage.PixelHeight));
                    // Freezing lets the bitmap made on a thread-pool thread be used by Image
                    // controls on the UI thread.
                    thumbnail.Freeze();
                    imageData.UpdateImage(thumbnail);
                }
                else
                {
                    Debug.WriteLine($"Image file not found: {path}");
                    imageData.UpdateImage(placeholderImageSource);
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error loading image file: {path}, {ex.Message}");
                imageData.UpdateImage(placeholderImageSource);
            }
        }
    }
}

namespace SELLANOR.Page.MainLCDDisplay
{
    // ---------------- 程式開始 ------------
    public partial class DataTheme : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// When bWipeoutMouseOver is set, each of the five players is stopped and played again, and
        /// then MyDictionaryToFile is called; otherwise nothing happens.
        /// </summary>
        private void BackUi_TitleRePlay()
        {
            //Wipeout 輪詢重播
            if (bWipeoutMouseOver)
            {
                backgroundImage.Stop();
                backgroundImage.Play();
                backgroundMediaViewer.Stop();
                backgroundMediaViewer.Play();
                WipeoutMediaPlayer.Stop();
                WipeoutMediaPlayer.Play();
                LowlightMediaPlayer.Stop();
                LowlightMediaPlayer.Play();
                HighlightMediaPlayer.Stop();
                HighlightMediaPlayer.Play();
                MyDictionaryToFile();
            }
        }
        /// <summary>
        /// Handles a tile click. The tile's Tag holds the file path, and only an existing file is
        /// acted on. The handler refreshes the tile, sets the file's LastWriteTime to the fixed
        /// value built below and passes the file to LoadMgData. Only then does it set Apis to 11
        /// and call SetLCD(0).
        /// </summary>
        private void BackUi_ImgClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (sender is RadioButton button)
            {
                //重製圖片最後修改時間供分析使用
                DateTime dateTime = new DateTime(1900, 1, 1, 0, 0, 0);
                string filePath = button.Tag as string;
                if (!String.IsNullOrEmpty(filePath) && System.IO.File.Exists(filePath))
                {
                    // UsrBackPath is set before the cache check, so cached and uncached clicks
                    // both leave it pointing at the clicked file.
                    UsrBackPath = filePath;
                    // Try to get cached image data
                    if (imageCache.TryGetValue(filePath, out ImageData imageCacheItem))
                    {
                        // From the click handler this already runs on the UI thread, so Invoke
                        // runs the update in place. A cached file gets its stored thumbnail,
                        // Stretch.Uniform and its stored dimensions.
                        Dispatcher.Invoke(() =>
                        {
                            // Update ToolTip
                            var placeholderRadioButton = UniformGrid_Img.Children
                                .OfType<RadioButton>()
                                .FirstOrDefault(rb => rb.Tag as string == filePath);
                            if (placeholderRadioButton != null)
                            {
                                if (placeholderRadioButton.Content is Grid grid)
                                {
                                    var imageControl = grid.Children.OfType<System.Windows.Controls.Image>().FirstOrDefault();
                                    if (imageControl != null)
                                    {
                                        imageControl.Source = imageCacheItem.Thumbnail;
                                        imageControl.Stretch = Stretch.Uniform;
                                    }
                                }

                                // Update ToolTip with actual dimensions
                                placeholderRadioButton.ToolTip = $"Filename: {System.IO.Path.GetFileName(filePath)}\n" +
                                                               $"Dimensions: {imageCacheItem.Dimensions.Width}x{imageCacheItem.Dimensions.Height}";
                            }
                        });
                    }
                    else
                    {
                        //非常小圖片免等待轉換
                        var mgData = new FileInfo(filePath);
                        var fileSize = mgData.Length;
                        // An uncached file under 10 * 1024 = 10240 bytes is decoded whole and
                        // shown as its own thumbnail, stretched UniformToFill. The result is not
                        // stored in imageCache. Files of 10240 bytes or more get no new thumbnail
                        // in this handler.
                        if (fileSize < 10 * 1024)
                        {
                            // 建立一個直接來源於原始檔案的 BitmapImage
                            var thumbnail = new BitmapImage();
                            thumbnail.BeginInit();
                            // UriCachePolicy 設定為 NoCacheIfOffline 或不設定（預設），可以讓它更直接地從檔案系統載入
                            // CacheOption 設定為 BitmapCacheOption.OnLoad，表示在 BitmapImage 選項中載入時就將影像資料讀取到記憶體。
                            // 這代表檔案讀取操作會在執行緒上完成，而不是延遲到 UI 執行緒。
                            thumbnail.CacheOption = BitmapCacheOption.OnLoad;
                            // UriSource 直接指向檔案路徑，這比 DataStream 更直接
                            thumbnail.UriSource = new Uri(filePath);
                            thumbnail.EndInit();
                            // Freeze the BitmapImage to make it cross-thread accessible and improve performance
                            thumbnail.Freeze();

                            var placeholderRadioButton = UniformGrid_Img.Children
                                .OfType<RadioButton>()
                                .FirstOrDefault(rb => rb.Tag as string == filePath);
                            if (placeholderRadioButton != null)
                            {
                                if (placeholderRadioButton.Content is Grid grid && grid.Children.Count > 0)
                                {
                                    var imageControl = grid.Children.OfType<System.Windows.Controls.Image>().FirstOrDefault();
                                    imageControl.Source = thumbnail;
                                    imageControl.Stretch = Stretch.UniformToFill;
                                }
                                // The dimensions shown here are backgroundMediaViewer's natural
                                // video size, not the clicked image's.
                                placeholderRadioButton.ToolTip = $"Filename: {System.IO.Path.GetFileName(filePath)}\nDimensions: {backgroundMediaViewer.NaturalVideoWidth}x{backgroundMediaViewer.NaturalVideoHeight}";
                            }
                        }
                        else
                        {
                            Task.Run(() => {

                                BitmapImage placeholderImageSource = new BitmapImage();
                                placeholderImageSource.BeginInit();
                                placeholderImageSource.UriSource = new Uri("pack://application:,,,/Img/Common/FAIL_placeholder.png", UriKind.RelativeOrAbsolute); // Path to your low-res placeholder
                                placeholderImageSource.CacheOption = BitmapCacheOption.OnLoad;
                                placeholderImageSource.EndInit();
                                placeholderImageSource.Freeze(); // Freeze it for caching and cross-thread use
                                imageCacheItem.Thumbnail = placeholderImageSource;
                            });
                        }
                    }
                    //圖片與影片檔案最後修改時間更新到1900年
                    var mg = new FileInfo(filePath);
                    // The timestamp is written before LoadMgData runs, for the image and video
                    // branches alike.
                    if (mg.Exists)
                    {
                        mg.LastWriteTime = dateTime;
                    }
                    LoadMgData(filePath);
                    // Apis and SetLCD(0) are set after LoadMgData returns, so any video bytes have
                    // already been handed to _messenger.
                    Apis = 11;                            
                    SetLCD(0);
                    Console.WriteLine(filePath);
                }
            }
        }

        /// <summary>
        /// Resets ApiNo to 0 and stops all five players; it starts none of them.
        /// </summary>
        public void BackUi_Play()
        {
            ApiNo = 0;
            backgroundImage.Stop();
            backgroundMediaViewer.Stop();
            WipeoutMediaPlayer.Stop();
            LowlightMediaPlayer.Stop();
            HighlightMediaPlayer.Stop();
        }
        /// <summary>
        /// Only calls SetupSendThread.
        /// </summary>
        public void BackUi_Stop()
        {
            SetupSendThread();
        }
        /// <summary>
        /// Loads thumbnails for the folders named by LoadSupportedExtensions, then picks an initial
        /// image and shows the grid. The result of this first LoadSupportedExtensions call is
        /// discarded. The background task calls it again and treats each item as a folder name
        /// under the current directory.
        /// </summary>
        private void BackUi_InitializeSetupLoaded()
        {
            LoadSupportedExtensions();
            try
            {
                // Start all file operations on background thread
                Task.Run(async () =>
                {
                    var supportedExtensions = LoadSupportedExtensions();
                    foreach (var kvPath in supportedExtensions)
                    {
                        string folderPath = System.IO.Path.Combine(Environment.CurrentDirectory, $"{kvPath}");
                        if (Directory.Exists(folderPath))
                        {
                            // Folders are loaded one after another. LoadImagesFromFolder clears
                            // imageCollection and the grid at its start, so when several folders
                            // exist, only the images of the last one remain.
                            await LoadImagesFromFolder(folderPath);
                        }
                    }
                    // Then update UI parts back on UI thread
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // Only the MyPhotos folder is checked here, whichever folders were loaded
                        // above. The entry whose FilePath equals ImagePathBak is preferred;
                        // otherwise a message is shown and the first image is taken.
                        string folderPath = System.IO.Path.Combine(Environment.CurrentDirectory, "MyPhotos");
                        if (Directory.Exists(folderPath) && imageCollection.Count > 0)
                        {
                            // 找到與前一次進入頁面時加載的第一張圖片匹配的項目
                            var firstImage = imageCollection.FirstOrDefault(img => img.FilePath == ImagePathBak);
                            if (firstImage != null)
                            {
                                SelectedImage_Copy = firstImage;
                            }
                            else
                            {
                                // 如果找不到前一張圖片，則選擇第一張圖片
                                var sbLoad = new StringBuilder();
                                foreach (var kvPath in supportedExtensions)
                                {
                                    sbLoad.Append($" {kvPath}");
                                }
                                System.Windows.MessageBox.Show($"The first image wasn't found!{sbLoad}", "Zenrilin 6 You Go", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);                                
                                SelectedImage_Copy = imageCollection.FirstOrDefault();                                
                            }
                        }
                        else
                        {
                            // Reached when MyPhotos is missing or no image was collected; the
                            // message lists every configured folder name.
                            var sbLoad = new StringBuilder();
                            foreach (var kvPath in supportedExtensions)
                            {
                                sbLoad.Append($" {kvPath}");
                            }
                            System.Windows.MessageBox.Show($"The folder{sbLoad} does not exist. And may not contain images.", "Zenrilin 6 You Go", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                        }
                        // Runs in every case, so the grid becomes visible even when it is empty.
                        Panel.SetZIndex(vScrollViewSlider, 3);
                        UniformGrid_Img.Visibility = Visibility.Visible;
                    }), System.Windows.Threading.DispatcherPriority.Background);
                });
            }
            catch (Exception ex)
            {
                // This catch only sees exceptions thrown while starting the task; failures inside
                // the task body, including those from LoadImagesFromFolder, do not reach it.
                System.Windows.MessageBox.Show($"讀取圖片檔案時發生錯誤: {ex.Message}");
            }
        }

        /// <summary>
        /// Points the players at one file. Images go to backgroundImage as a BitmapImage. .mp4 and
        /// .webm go to backgroundMediaViewer, and their bytes are sent through _messenger. Other
        /// extensions change no player source, and BackUi_VideoInject runs at the end in every
        /// case, including a missing file.
        /// </summary>
        public void LoadMgData(string fileName)
        {
            // The MPList flags follow the three checkboxes on every call, before the file is even
            // checked.
            MPList1.Selected = Entry_LowLight.IsChecked == true;
            MPList2.Selected = Entry_HighLight.IsChecked == true;
            MPList3.Selected = Entry_AutoDim.IsChecked == true;

            var mgBase = fileName;
            var mg = new FileInfo(mgBase);
            if (mg.Exists)
            {
                string extension = System.IO.Path.GetExtension(mgBase).ToLowerInvariant();
                // The extension is lowercased first, so any casing takes this branch or the
                // video branch.
                if (extension == ".jpg" || extension == ".png" || extension == ".jpeg" || extension == ".bmp" || extension == ".gif")
                {
                    MediaPlayer mediaPlayerBase = new MediaPlayer();
                    mediaPlayerBase.Open(new Uri(mgBase, UriKind.Absolute));
                    if (!mediaPlayerBase.HasVideo)
                    {
                        WipeoutMediaPlayer.Source = new Uri(mgBase);
                        WipeoutMediaPlayer.Play();
                        LowlightMediaPlayer.Source = new Uri(mgBase);
                        LowlightMediaPlayer.Play();
                        HighlightMediaPlayer.Source = new Uri(mgBase);
                        HighlightMediaPlayer.Play();
                    }
                    // Load image file with error handling and load status.

                    var bitmap = new BitmapImage();

                    try
                    {
                        // BeginInit through EndInit sit in the try; with OnLoad, EndInit decodes
                        // at once. A bad URI or decode failure therefore shows the error box and
                        // leaves backgroundImage.Source unchanged.
                        bitmap.BeginInit();

                        #region OowCastView Patch

                        // These are set before the decode, so they change even when the load then
                        // fails.
                        _currentMediaPlayPath = mgBase;
                        bredo = false;

                        #endregion
                        // use base CacheOption to determine caching policy
                        bitmap.CacheOption = BitmapCacheOption.OnLoad;
                        Uri resultUri;
                        // An absolute file: URI is used as it is; any other string, such as a
                        // relative path or another scheme, goes through RelativeOrAbsolute.
                        if (Uri.TryCreate(mgBase, UriKind.Absolute, out resultUri) && resultUri.Scheme == Uri.UriSchemeFile)
                        {
                            // 如果是有效的本機檔案 URI，明確使用 FileUri
                            bitmap.UriSource = resultUri;
                        }
                        else
                        {
                            // 否則，假設是相對路徑 (例如，如果圖片在專案中且設定為內容)
                            bitmap.UriSource = new Uri(mgBase, UriKind.RelativeOrAbsolute);
                        }
                        bitmap.EndInit();
                        backgroundImage.Source = bitmap;
                        backgroundImage.Play();
                        // The overlays started above are stopped again. Only LowLight and
                        // HighLight restart, and only when their boxes are checked, so Wipeout
                        // stays stopped.
                        WipeoutMediaPlayer.Stop();
                        LowlightMediaPlayer.Stop();
                        HighlightMediaPlayer.Stop();
                        if (Entry_LowLight.IsChecked == true) LowlightMediaPlayer.Play();
                        if (Entry_HighLight.IsChecked == true) HighlightMediaPlayer.Play();                        
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Error loading image: {ex.Message}");
                        MessageBox.Show($"Error loading image: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }

                // This is a separate if rather than an else, but no image extension can match
                // here, so at most one branch runs.
                if (extension == ".mp4" || extension == ".webm")
                {
                    backgroundImage.Source = null;
                    MediaPlayer mediaPlayerBase = new MediaPlayer();
                    mediaPlayerBase.Open(new Uri(mgBase, UriKind.Absolute));
                    backgroundMediaPlayerPath = mgBase;
                    // Open completes asynchronously, so the extension decides that this is a video.
                    bool isVideoFile = extension == ".mp4" || extension == ".webm";
                    // Inside this branch the test is always true, so the overlay start and the
                    // send below always run for .mp4 and .webm.
                    if (isVideoFile)
                    {
                        WipeoutMediaPlayer.Source = new Uri(mgBase, UriKind.Absolute);
                        WipeoutMediaPlayer.Play();
                        LowlightMediaPlayer.Source = new Uri(mgBase, UriKind.Absolute);
                        LowlightMediaPlayer.Play();
                        HighlightMediaPlayer.Source = new Uri(mgBase, UriKind.Absolute);
                        HighlightMediaPlayer.Play();
                    }
                    Uri resultUri;
                    if (Uri.TryCreate(mgBase, UriKind.Absolute, out resultUri) && resultUri.Scheme == Uri.UriSchemeFile)
                    {
                        // 如果是有效的本機檔案 URI，明確使用 FileUri
                        backgroundMediaViewer.Source = resultUri;
                    }
                    else
                    {
                        // 否則，假設是相對路徑 (例如，如果影片在專案中且設定為內容)
                        backgroundMediaViewer.Source = new Uri(mgBase, UriKind.RelativeOrAbsolute);
                    }
                    #region OowCastView Patch

                    // RenewApi is called first; ApiNo is then reset to 0 and becomes 21 only once
                    // the bytes are queued.
                    RenewApi("BackUi_MgFile", "ZENRILIN");
                    ApiNo = 0;
                    // Mp4Path takes UsrBackPath before the fallback below. If UsrBackPath does not
                    // exist, Mp4Path keeps that path while the bytes come from mgBase.
                    Mp4Path = UsrBackPath;                    
                    if (isVideoFile)
                    {
                        if (!System.IO.File.Exists(UsrBackPath))
                        {
                            UsrBackPath = mgBase;
                        }
                        // The whole file is read into one byte array for SendBGDataBuf, and the
                        // returned number is kept in nCurrentQueueSN. From BackUi_ImgClick,
                        // UsrBackPath already equals the clicked file.
                        nCurrentQueueSN = _messenger.SendBGDataBuf(System.IO.File.ReadAllBytes(UsrBackPath));
                        ApiNo = 21;
                        Console.WriteLine("Mp4 21");
                    }
                    #endregion
                }
            }
            else
            {
                // A missing file shows a box but still goes on to BackUi_VideoInject.
                System.Windows.MessageBox.Show($"File not found: {mgBase}");
            }
            // BackUi_VideoInject stops Wipeout and Lowlight again, so after return
            // HighlightMediaPlayer is the only overlay that may still be playing.
            BackUi_VideoInject();
        }
        //置換任何Mp4狀態
        public void BackUi_VideoInject()
        {
            //View_Set_Txt_LowWipe
            WipeoutMediaPlayer.Stop();
            LowlightMediaPlayer.Stop();
            // Deblocking is set to Auto on all three overlays, including Highlight, which is not
            // stopped here.
            WipeoutMediaPlayer.Deblocking = MediaPlaybackDeblockingLevel.Auto;
            LowlightMediaPlayer.Deblocking = MediaPlaybackDeblockingLevel.Auto;
            HighlightMediaPlayer.Deblocking = MediaPlaybackDeblockingLevel.Auto;
            // ItemsSource is assigned before SelectedIndex so that the stored index picks from the
            // new list; the same order is used for the other three selectors.
            View_Set_Txt_LowWipe.ItemsSource = VideoInjectMode;
            View_Set_Txt_LowWipe.SelectedIndex = nDisable_LowFreqVideo;
            //View_Set_Txt_HighWipe
            View_Set_Txt_HighWipe.ItemsSource = VideoInjectMode;
            View_Set_Txt_HighWipe.SelectedIndex = nDisable_HighFreqVideo;
            //View_Set_Txt_UsrWipe
            View_Set_Txt_UsrWipe.ItemsSource = VideoInjectMode;
            View_Set_Txt_UsrWipe.SelectedIndex = nDisable_UsrVideo;
            //Entry_FrameSpace
            Entry_FrameSpace.ItemsSource = VideoFrameSpaceMode;
            Entry_FrameSpace.SelectedIndex = nGlobalFrameSpace;
            //Selected Color Reset
            AuraBorderTopLeft.Background = AuraBorderBGs;
            AuraBorderTopRight.Background = AuraBorderBGs;
            AuraBorderBottomLeft.Background = AuraBorderBGs;
            AuraBorderBottomRight.Background = AuraBorderBGs;
        }
    }

    // ---------------- 程式結束 ------------
}
