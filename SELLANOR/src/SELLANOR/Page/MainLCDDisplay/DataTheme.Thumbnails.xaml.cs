using GallaRo;
using GarraDor;
using Microsoft.Win32;
using OpenCvSharp;
using OpenCvSharp.Extensions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Application = System.Windows.Application;
using Brushes = System.Windows.Media.Brushes;
using Control = System.Windows.Controls.Control;
using MediaPlayer = System.Windows.Media.MediaPlayer;
using Path = System.IO.Path;
using RadioButton = System.Windows.Controls.RadioButton;
using Size = System.Windows.Size;
using System.Diagnostics;
using DalsaVio;

namespace SELLANOR.Page.MainLCDDisplay
{
    /// <summary>
    /// DataTheme.xaml 的互動邏輯
    /// </summary>
    public partial class DataTheme : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Settings live under a per-application, per-device registry key, so each USB product id
        /// keeps its own image and video folder.
        /// </summary>
        private void LoadSettings()
        {
            // The manager is created only once and reused on later calls.
            if (settingsManager == null)
                settingsManager = new GallaRo.GACommonRegSettingsManager("Software\\" + GallaRo.OEMManager.Current.APP_NAME + "\\" + strUSB_pid + "_LCD_Display\\DataTheme");

            if (settingsManager != null)
            {
                strImageVideoFolder = settingsManager.GetStringValue("ImageVideoFolder");
            }
        }

        (int totalCount, int loadedCount) GetVideoCacheStatistics(Dictionary<string, VideoData> videoCache)
        {
            // Returns (total, loaded). An empty cache gives (0, 0) without scanning the values.
            int totalCount = videoCache.Count;

            if (totalCount == 0)
            {
                return (0, 0); // No items in the cache
            }

            int loadedCount = videoCache.Values.Count(videoData => videoData.IsDataLoaded);

            return (totalCount, loadedCount);
        }

        /// <summary>
        /// List all .mp4 files in the folder and create their thumbnails
        /// </summary>
        private async void StartCreateVideoThumbnailList(string folderPath, ObservableCollection<VideoData> videoCollection, Dictionary<string, VideoData> videoCache)
        {
            // Only top-level .mp4 files are listed. The listing runs on the calling thread before
            // the first await.
            var files = Directory.EnumerateFiles(folderPath, "*.mp4", SearchOption.TopDirectoryOnly).ToList(); // 過濾出 .mp4 檔案

            // The collection and grid are cleared on the UI thread before any thumbnail is added,
            // so a rescan never keeps the previous folder's buttons.
            await Dispatcher.InvokeAsync(() =>
            {
                videoCollection.Clear();
                UniformGrid_Mp4.Children.Clear();
            });

            Console.WriteLine($"{OEMManager.Current.APP_NAME}: StartCreateVideoThumbnailList() :Find:{folderPath} : count: {files.Count}");

            foreach (var file in files)
            {
                // 取檔案大小，跳過過大的影片以避免 LoadVideosFile 在主執行緒同步解碼
                // 導致 UI 短暫卡頓。
                long fileSize;
                try
                {
                    // A file that cannot be read here, for example because it is locked or was
                    // deleted after listing, is logged and skipped. One bad file does not stop the
                    // scan.
                    fileSize = new FileInfo(file).Length;
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"{OEMManager.Current.APP_NAME}: Failed to get file size: {file} : {ex.Message}");
                    continue;
                }

                // Oversized files are dropped before any metadata read or decode, so they never
                // reach the cache or the grid.
                if (fileSize > MaxPlayVideoFileSize)
                {
                    // Integer division truncates the logged size: a 20.9 MB file is reported as 20
                    // MB.
                    Console.WriteLine($"{OEMManager.Current.APP_NAME}: Skip large video (>20MB) in thumbnail list: {file} ({fileSize / 1024 / 1024} MB)");
                    continue;
                }

                // Files whose width, height and duration cannot be read are skipped without a log
                // entry. Only videos within 1200x540 in both dimensions are listed. A 1280x720
                // video is skipped, while 1200x540 and 540x1200 are not, because each axis is
                // checked on its own.
                if (GarraDor.GACommonMedia.TryGetVideoInfo(file, out int width, out int height, out TimeSpan duration))
                {
                    // Check if the video exceeds the dimension limits
                    if (width <= 1200 && height <= 540)
                    {
                        // Check if the video has already been loaded in the cache
                        if (!videoCache.TryGetValue(file, out var videoData))
                        {
                            // A new entry starts as not loaded. The cache is keyed by full path,
                            // so a rescan of the same folder reuses earlier entries and their
                            // thumbnails.
                            videoData = new VideoData
                            {
                                VideoPath = file,
                                IsDataLoaded = false
                            };
                            // The file size is refreshed on every scan, even for entries already
                            // cached.
                            videoCache[file] = videoData; // Add to the cache with initial metadata
                        }

                        // Set FileSize
                        videoData.FileSize = fileSize;

                        // Load data (thumbnail generation might still need to be done)
                        if (!videoCache[file].IsDataLoaded)
                        {
                            // The placeholder button must exist in the grid before LoadVideosFile
                            // runs. Its MediaOpened handler finds the button by its Tag path to
                            // swap in the real frame.
                            var image = new Image
                            {
                                Source = new BitmapImage(new Uri("pack://application:,,,/Img/Common/VDO_placeholder.png"))
                            };
                            // Type 2 wires the video click, double-click and delete handlers in
                            // AddBackgroundTile.
                            AddBackgroundTile(UniformGrid_Mp4, image, 2, file, false);
                        }

                        // Awaiting each add keeps the collection order the same as the file order.
                        await Dispatcher.InvokeAsync(() =>
                        {
                            videoCollection.Add(videoData); // Add metadata to the UI
                        });

                        if (!videoCache[file].IsDataLoaded)
                        {
                            // The 360 ms pause staggers MediaPlayer instances so they do not all
                            // open and render at once. LoadVideosFile returns before the frame is
                            // ready, so this pause is the only pacing between files.
                            LoadVideosFile(file, videoCache[file], 100);
                            await Task.Delay(360);
                        }
                        else
                        {
                            // Already-loaded entries reuse the cached frame directly, with no
                            // placeholder and no player.
                            var image = new Image
                            {
                                Source = videoCache[file].Thumbnail
                            };
                            AddBackgroundTile(UniformGrid_Mp4, image, 2, file, false);
                        }
                    }
                }
            }

            // (totalCount, loadedCount), Console.WriteLine statistics after processing
            var (totalCount, loadedCount) = GetVideoCacheStatistics(videoCache);
            // These counts cover the whole cache, including entries from earlier scans, not only
            // files in the current folder.
            Console.WriteLine($"{OEMManager.Current.APP_NAME}: GetVideoCacheStatistics(): {strMainName}: totalCount:{totalCount} : loadedCount: {loadedCount}");

            // Check if there are items in the cache where IsDataLoaded is false, and reload them
            if (totalCount > loadedCount)
            {
                // Entries still not loaded get a second attempt. The method is async void and is
                // not awaited, so the second statistics line is logged before any reload has
                // finished and usually shows the same counts.
                ReloadNoIsDataLoadedVideoCache(videoCache);
                (totalCount, loadedCount) = GetVideoCacheStatistics(videoCache);
                Console.WriteLine($"{OEMManager.Current.APP_NAME}: GetVideoCacheStatistics(): {strMainName}: totalCount:{totalCount} : loadedCount: {loadedCount}");
            }
        }

        /// <summary>
        /// Diagnostic dump of every cached entry to the console.
        /// </summary>
        private void EnumerateVideoCache(Dictionary<string, VideoData> videoCache)
        {
            foreach (var entry in videoCache)
            {
                var fileKey = entry.Key;
                var videoData = entry.Value;

                // Output the video path (fullPath) and the video data (dimensions, duration, isDataLoaded)
                Console.WriteLine($"File: {fileKey}");
                Console.WriteLine($"  Dimensions: {videoData.Dimensions.Width}x{videoData.Dimensions.Height}");
                Console.WriteLine($"  Duration: {videoData.Duration}");
                Console.WriteLine($"  IsDataLoaded: {videoData.IsDataLoaded}");
            }
        }

        /// <summary>
        /// Retries each entry still marked not loaded, one at a time, with a one-second gap so
        /// players are opened sequentially.
        /// </summary>
        private async void ReloadNoIsDataLoadedVideoCache(Dictionary<string, VideoData> videoCache)
        {
            // The loop walks a snapshot of the dictionary, so entries added to the cache
            // during the awaits below are not visited here.
            foreach (var entry in videoCache.ToList())
            {
                var fileKey = entry.Key;
                var videoData = entry.Value;

                // Check if IsDataLoaded is false
                if (!videoData.IsDataLoaded)
                {
                    // Reload the video data
                    Console.WriteLine($"{OEMManager.Current.APP_NAME}: ReloadNoIsDataLoadedVideoCache({fileKey}) : ({videoData.Dimensions.Width}x{videoData.Dimensions.Height} / {videoData.Duration})");
                    // Frame position stays 100 ms, the same as the first pass.
                    LoadVideosFile(fileKey, videoData, 100); // Reload using existing path and position
                    // A one-second gap between retries, longer than the 360 ms used in the first
                    // pass.
                    await Task.Delay(1000);
                }
            }
        }

        /// <summary>
        /// Get the current frame at a specific position using MediaPlayer
        /// </summary>
        /// <param name="mediaPlayer"></param>
        /// <param name="positionInMilliseconds"></param>
        /// <returns></returns>
        private async Task<RenderTargetBitmap> GetFrameAtPositionAsync(MediaPlayer mediaPlayer, double positionInMilliseconds)
        {
            // Set video position to the specific time
            mediaPlayer.Position = TimeSpan.FromMilliseconds(positionInMilliseconds);

            // Ensure the frame is rendered by adding a delay
            await Task.Delay(200);

            // Get video dimensions
            int videoWidth = mediaPlayer.NaturalVideoWidth;
            // The bitmap matches the video's natural pixel size at 96 DPI, so one bitmap pixel
            // equals one video pixel. A 1200x540 video gives a 1200x540 frame.
            int videoHeight = mediaPlayer.NaturalVideoHeight;

            // Create render target bitmap for the video frame
            var frameBitmap = new RenderTargetBitmap(videoWidth, videoHeight, 96, 96, PixelFormats.Default);

            // Use a DrawingVisual to render the current video frame
            var drawingVisual = new DrawingVisual();
            // DrawVideo draws whatever frame the player currently holds. The 200 ms wait after
            // seeking is what gives the seek time to land before this capture.
            using (var drawingContext = drawingVisual.RenderOpen())
            {
                drawingContext.DrawVideo(mediaPlayer, new System.Windows.Rect(0, 0, videoWidth, videoHeight));
            }

            // Render the current video frame to the bitmap
            frameBitmap.Render(drawingVisual);
            // Freezing makes the bitmap usable from any thread and lets it be shared as the
            // thumbnail without copying.
            frameBitmap.Freeze();  // Freeze for performance

            return frameBitmap;
        }

        /// <summary>
        /// Load the video file and generate metadata: dimensions, duration, and thumbnail
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="videoCacheItem"></param>
        /// <param name="maxDimension"></param>
        private void LoadVideosFile(string filePath, VideoData videoCacheItem, int maxDimension = 100)
        {
            // Check if the file path is valid and file exists
            string extension = System.IO.Path.GetExtension(filePath).ToLower();
            // A missing file leaves the entry not loaded, so the retry pass will try it again.
            if (!File.Exists(filePath))
            {
                Console.WriteLine($"{OEMManager.Current.APP_NAME}: File not found.");
                return;
            }

            // Use WPF MediaPlayer to open the video and get natural dimensions and duration
            MediaPlayer mediaPlayer = new MediaPlayer();
            // Events are attached after Open but before Play. MediaOpened is raised asynchronously
            // through the dispatcher, so it is not missed.
            mediaPlayer.Open(new Uri(filePath, UriKind.Absolute));

            // Wait until media is opened to access NaturalVideoWidth and NaturalVideoHeight
            mediaPlayer.MediaOpened += async (s, e) =>
            {
                try
                {
                    // Natural size and duration are valid only once MediaOpened has fired. This is
                    // why all metadata is read inside the handler.
                    videoCacheItem.Dimensions = (mediaPlayer.NaturalVideoWidth, mediaPlayer.NaturalVideoHeight);
                    videoCacheItem.Duration = mediaPlayer.NaturalDuration.TimeSpan;

                    // Generate thumbnail by setting the position and rendering a frame (first frame in this case)
                    var frameBitmap = await GetFrameAtPositionAsync(mediaPlayer, 100); // Set position to 100ms

                    // Update ListBoxItem with proper VideoCacheItem configuration
                    Dispatcher.InvokeAsync(() =>
                    {
                        // IsDataLoaded is set only after the thumbnail exists. Entries that fail
                        // or never open stay not loaded and are picked up by the retry pass.
                        videoCacheItem.Thumbnail = frameBitmap; // Set bitmap as the thumbnail
                        videoCacheItem.IsDataLoaded = true;

                        // Find the corresponding RadioButton using videoPath tag
                        var radioButton = UniformGrid_Mp4.Children.OfType<RadioButton>()
                                     .FirstOrDefault(rb => rb.Tag as string == filePath);

                        // The lookup matches the exact path stored in AddBackgroundTile's Tag. If no button
                        // matches, for example after the grid was cleared by a rescan, only the
                        // cache entry is updated.
                        if (radioButton != null)
                        {
                            // Find the Image inside the RadioButton's content
                            if (radioButton.Content is Grid grid && grid.Children.Count > 0)
                            {
                                var image = grid.Children.OfType<Image>().FirstOrDefault();
                                if (image != null)
                                {
                                    image.Source = videoCacheItem.Thumbnail;  // Update the Image thumbnail
                                }
                            }

                            // Update the ToolTip with video metadata
                            radioButton.ToolTip = $"Filename: {Path.GetFileName(filePath)}\nDimensions: {videoCacheItem.Dimensions.Width}x{videoCacheItem.Dimensions.Height}\nDuration: {videoCacheItem.Duration}";
                        }

                        // The player is closed only after the frame is captured and the UI
                        // updated. Closing earlier would leave DrawVideo with nothing to draw.
                        mediaPlayer.Close();
                    });
                }
                catch(Exception ex)
                {
                    System.Windows.MessageBox.Show($"GallaRo: DataTheme: LoadImageFile(MediaOpened): An error occurred: {ex.Message}\n{ex.StackTrace}");
                }
            };

            // On failure the entry gets the failure thumbnail but stays not loaded, and the grid
            // button keeps its placeholder.
            mediaPlayer.MediaFailed += (s, e) =>
            {
                try
                {
                    Console.WriteLine($"{OEMManager.Current.APP_NAME}: Failed to load video: {e.ErrorException.Message}");

                    // Default thumbnail in case of failure to load video
                    Dispatcher.InvokeAsync(() =>
                    {
                        BitmapImage defaultThumbnail = new BitmapImage();
                        defaultThumbnail.BeginInit();
                        defaultThumbnail.UriSource = new Uri("pack://application:,,,/Img/Common/FAIL_placeholder.png");
                        defaultThumbnail.EndInit();
                        videoCacheItem.Thumbnail = defaultThumbnail;
                    });
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show($"GallaRo: DataTheme: LoadImageFile(MediaFailed): An error occurred: {ex.Message}\n{ex.StackTrace}");
                }
            };

            // Play starts decoding, so MediaOpened fires and a frame is available for DrawVideo.
            mediaPlayer.Play();
        }
        /// <summary>
        /// Same flow as LoadVideosFile, with three differences: the frame is taken at 0 ms,
        /// IsDataLoaded is set before the thumbnail exists, and there is no try/catch around the
        /// handlers.
        /// </summary>
        private void LoadVideosFile0(string filePath, VideoData videoCacheItem, int maxDimension = 100)
        {
            // Check if the file path is valid and file exists
            string extension = System.IO.Path.GetExtension(filePath).ToLower();
            if (!File.Exists(filePath))
            {
                Console.WriteLine($"{OEMManager.Current.APP_NAME}: File not found");
                return;
            }

            Uri uri = new Uri(filePath);

            // Use WPF MediaPlayer to open the video and get natural dimensions and duration
            MediaPlayer mediaPlayer = new MediaPlayer();
            mediaPlayer.Open(new Uri(filePath, UriKind.Absolute));

            // Wait until media is opened to access NaturalVideoWidth and NaturalVideoHeight
            mediaPlayer.MediaOpened += async (s, e) =>
            {
                videoCacheItem.Dimensions = (mediaPlayer.NaturalVideoWidth, mediaPlayer.NaturalVideoHeight);
                videoCacheItem.Duration = mediaPlayer.NaturalDuration.TimeSpan;
                videoCacheItem.IsDataLoaded = true;

                // Generate thumbnail by setting the position and rendering a frame (first frame in this case)
                var frameBitmap = await GetFrameAtPositionAsync(mediaPlayer, 0);

                // Update UI: Set Thumbnail as the static image
                Dispatcher.InvokeAsync(() =>
                {
                    videoCacheItem.Thumbnail = frameBitmap; // Set bitmap as the thumbnail

                    // Find the corresponding RadioButton using videoPath tag
                    var radioButton = UniformGrid_Mp4.Children.OfType<RadioButton>()
                                   .FirstOrDefault(rb => rb.Tag as string == filePath);

                    if (radioButton != null)
                    {
                        // Find the Image inside the RadioButton's content
                        if (radioButton.Content is Grid grid && grid.Children.Count > 0)
                        {
                            var image = grid.Children.OfType<Image>().FirstOrDefault();
                            if (image != null)
                            {
                                image.Source = videoCacheItem.Thumbnail; // Update the Image thumbnail
                            }
                        }

                        // Update the ToolTip with video metadata
                        radioButton.ToolTip = $"Filename: {System.IO.Path.GetFileName(filePath)}\nDimensions: {videoCacheItem.Dimensions.Width}x{videoCacheItem.Dimensions.Height}\nDuration: {videoCacheItem.Duration}";
                    }

                    mediaPlayer.Close();
                });
            };

            mediaPlayer.MediaFailed += (s, e) =>
            {
                Console.WriteLine($"{OEMManager.Current.APP_NAME}: Failed to load video: {e.ErrorException.Message}");

                // Default thumbnail in case of failure to load video
                Dispatcher.InvokeAsync(() =>
                {
                    // 默认缩略图
                    BitmapImage defaultThumbnail = new BitmapImage();
                    defaultThumbnail.BeginInit();
                    defaultThumbnail.UriSource = new Uri("pack://application:,,,/Img/Common/FAIL_placeholder.png");
                    defaultThumbnail.EndInit();
                    videoCacheItem.Thumbnail = defaultThumbnail;
                });
            };

            mediaPlayer.Play();
        }

        // Add Helper function
        /// <summary>
        /// to convert RenderTargetBmap into to BitmapImage
        /// </summary>
        /// <param name="renderTargetBitmap"></param>
        /// <returns></returns>
        private BitmapImage ConvertRenderTargetBitmapToBitmapImage(RenderTargetBitmap renderTargetBitmap)
        {
            // Create a memory stream
            using (MemoryStream memoryStream = new MemoryStream())
            {
                // Encode the RenderTargetBitmap as a PNG and save to the memory stream
                var encoder = new PngBitmapEncoder();
                // The bitmap is encoded to PNG so the result can be decoded again as a standalone
                // BitmapImage.
                encoder.Frames.Add(BitmapFrame.Create(renderTargetBitmap));
                encoder.Save(memoryStream);

                // Move stream position to the beginning so it can be read
                memoryStream.Position = 0;

                // Create a new BitmapImage from the memory stream
                BitmapImage bitmapImage = new BitmapImage();
                bitmapImage.BeginInit();
                bitmapImage.StreamSource = memoryStream;
                // OnLoad makes EndInit decode the whole stream now. The using block disposes the
                // stream on return, so a lazy decode would fail.
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad; // Ensure the data is cached
                bitmapImage.EndInit();
                bitmapImage.Freeze(); // Optional, to improve performance by preventing modifications

                return bitmapImage;
            }
        }

        // Dispose the MediaPlayer after usage
        private void CleanupMediaPlayer(MediaPlayer mediaPlayer)
        {
            mediaPlayer.Close();
        }

        /// <summary>
        /// Static twin of the converter above. It sets CacheOption before StreamSource, and that
        /// order makes no difference before EndInit.
        /// </summary>
        public static BitmapImage ConvertRenderTargetBitmapToBitmapImage0(RenderTargetBitmap renderTargetBitmap)
        {
            // Create an encoder for PNG or other formats
            BitmapEncoder encoder = new PngBitmapEncoder();

            // Add the RenderTargetBitmap as a frame
            encoder.Frames.Add(BitmapFrame.Create(renderTargetBitmap));

            // Create a memory stream to hold the encoded data
            using (MemoryStream stream = new MemoryStream())
            {
                // Encode the bitmap into the memory stream
                encoder.Save(stream);

                // Move the stream position back to the start to read from it
                stream.Seek(0, SeekOrigin.Begin);

                // Create a new BitmapImage and set its source to the memory stream
                BitmapImage bitmapImage = new BitmapImage();
                bitmapImage.BeginInit();
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad; // Cache the image data immediately
                bitmapImage.StreamSource = stream; // Set the stream as the source
                bitmapImage.EndInit();
                bitmapImage.Freeze(); // Optional, for thread safety

                return bitmapImage;
            }
        }

        /// <summary>
        /// List all files with specific extensions (e.g., .png, .jpg, .bmp)
        /// </summary>
        private async void StartCreateImageThumbnailList(string folderPath, ObservableCollection<ImageData> imageCollection, Dictionary<string, ImageData> imageCache)
        {
            // Each pattern is enumerated separately and the results concatenated, so files are
            // grouped by extension rather than listed in name order.
            var supportedExtensions = new[] { "*.png", "*.jpg", "*.jpeg", "*.bmp" };

            // Produce a list of image file paths asynchronously.
            var files = await Task.Run(() =>
                supportedExtensions.SelectMany(ext => Directory.EnumerateFiles(folderPath, ext, SearchOption.TopDirectoryOnly)).ToList());

            // Clear the collection and UI containers on the UI thread.
            await Dispatcher.InvokeAsync(() =>
            {
                imageCollection.Clear();
                UniformGrid_Img.Children.Clear();
            });

            // Start timer
            Stopwatch stopwatchImg = Stopwatch.StartNew();

            Console.WriteLine($"ZUS CAST: Data: StartCreateImageThumbnailList: Found {files.Count} files in {folderPath}");

            // Create a shared placeholder to avoid repeated allocations.
            var placeholderImageSource = new BitmapImage(new System.Uri("pack://application:,,,/Img/Common/IMG_placeholder.png"));
            // Using a HashSet to remove any duplicate file paths.
            var processedFiles = new HashSet<string>();

            // First, initialize imageData in the cache with default placeholder metadata,
            // so that the UI can immediately bind to a valid object.
            foreach (var file in files)
            {
                // Add returns false for a path already seen, so each file is added to the
                // collection at most once per scan.
                if (processedFiles.Add(file))
                {
                    // Cached entries keep their existing thumbnail and state, and they are added
                    // to the collection as they are.
                    if (!imageCache.TryGetValue(file, out var imageData))
                    {
                        imageData = new ImageData
                        {
                            ImagePath = file,
                            IsDataLoaded = false,
                            Thumbnail = placeholderImageSource // Initial placeholder thumbnail
                        };
                        imageCache[file] = imageData;
                    }
                    // Add the object to the UI-bound collection right away.
                    await Dispatcher.InvokeAsync(() => { imageCollection.Add(imageData); });
                }
            }

            // Create a semaphore to limit concurrent image load tasks to 5.
            var semaphore = new SemaphoreSlim(5);

            // Parallelly launch each file load with a limit of 5 concurrent tasks
            var tasks = files.Select(file => Task.Run(async () =>
            {
                // Each task reads imageCache[file]. This relies on the loop above having put every
                // listed path into the cache first.
                await semaphore.WaitAsync();
                try
                {
                    // LoadImageFile will read dimensions, duration, generate a thumbnail, and update the ImageData object.
                    LoadImageFile(file, imageCache[file]);
                }
                catch (Exception ex)
                {
                    // A failure on one file is logged and does not cancel the other loads or
                    // Task.WhenAll.
                    Console.WriteLine($"Error loading image {file}: {ex.Message}");
                }
                finally
                {
                    // Releasing in finally keeps the slot count correct even when a load throws.
                    semaphore.Release();
                }
            }));

            await Task.WhenAll(tasks);

            stopwatchImg.Stop();
            Console.WriteLine($"ZUS CAST: Data: StartCreateImageThumbnailList: Execution time: {stopwatchImg.ElapsedMilliseconds} Milliseconds");
        }

        /// <summary>
        /// List all files with specific extensions (e.g., .png, .jpg, .bmp)
        /// </summary>
        private async void StartCreateImageThumbnailList0(string folderPath, ObservableCollection<ImageData> imageCollection, Dictionary<string, ImageData> imageCache)
        {
            // List all .bmp, .jpg, .jpeg, .png image files in the specified folder
            var supportedExtensions = new[] { "*.png", "*.jpg", "*.jpeg", "*.bmp" };
            // Synchronous predecessor of StartCreateImageThumbnailList. It builds grid buttons
            // itself through AddBackgroundTile and loads each image on the calling thread.
            var files = supportedExtensions
                        .SelectMany(ext => Directory.EnumerateFiles(folderPath, ext, SearchOption.TopDirectoryOnly))
                        .ToList();

            await Dispatcher.InvokeAsync(() =>
            {
                imageCollection.Clear();
                UniformGrid_Img.Children.Clear();
            });

            Console.WriteLine($"{OEMManager.Current.APP_NAME}: Data:StartCreateImageThumbnailList(): Find:{folderPath} : count: {files.Count}");

            foreach (var file in files)
            {
                // Check if file is already loaded with no error
                if (!imageCache.TryGetValue(file, out var imageData))
                {
                    // If not, create new metadata and add to the cache
                    imageData = new ImageData
                    {
                        ImagePath = file,
                        IsDataLoaded = false
                    };
                    imageCache[file] = imageData;
                }

                if (!imageCache[file].IsDataLoaded)
                {
                    var image = new Image
                    {
                        Source = new BitmapImage(new Uri("pack://application:,,,/Img/Common/IMG_placeholder.png")) // Placeholder thumbnail
                    };
                    AddBackgroundTile(UniformGrid_Img, image, 1, file, false);
                }

                await Dispatcher.InvokeAsync(() =>
                {
                    imageCollection.Add(imageData); // Add metadata to the UI
                });

                if (!imageCache[file].IsDataLoaded)
                {
                    // Loads here are synchronous and one after another, and use an 80-pixel bound.
                    LoadImageFile(file, imageCache[file], 80);
                }
                else
                {
                    var image = new Image
                    {
                        Source = imageCache[file].Thumbnail
                    };
                    AddBackgroundTile(UniformGrid_Img, image, 1, file, false);
                }
            }
        }

        /// <summary>
        /// Load the image file and generate metadata: dimensions, size, and thumbnail
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="imageCacheItem"></param>
        /// <param name="maxDimension"></param>
        private void LoadImageFile(string filePath, ImageData imageCacheItem, int maxDimension = 80)
        {
            try
            {
                // Only the original size is read here. The image is disposed at once, so the file
                // is not held open.
                int originalWidth, originalHeight;

                // Option 1: Use System.Drawing.Image.FromFile to get the original dimensions
                using (var img = System.Drawing.Image.FromFile(filePath))
                {
                    originalWidth = img.Width;
                    originalHeight = img.Height;
                }

                // Compute a uniform scaling ratio that preserves aspect ratio and ensures
                // the resulting bitmap fits within maxDimension x maxDimension.
                double ratio = Math.Min((double)maxDimension / originalWidth, (double)maxDimension / originalHeight);
                // Worked example with maxDimension 80: a 1920x1080 image gives ratio min(0.0417,
                // 0.0741) = 0.0417, which yields 80x45. The ratio can exceed 1, so a 40x20 image
                // is decoded up to 80x40. Casting to int truncates toward zero.
                int newWidth = (int)(originalWidth * ratio);
                int newHeight = (int)(originalHeight * ratio);

                // Optimized: Directly use WPF's BitmapImage - Decode the image scaled down
                BitmapImage decodedImage = new BitmapImage();

                decodedImage.BeginInit();
                decodedImage.UriSource = new Uri(filePath); // 使用本地路徑
                // OnLoad reads the whole file during EndInit, so the file is released right away
                // and the bitmap does not depend on it later.
                decodedImage.CacheOption = BitmapCacheOption.OnLoad; // Load the image into memory to avoid locking the file
                decodedImage.CreateOptions = BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile;
                // Setting both decode sizes fixes the exact output size. The ratio above is what
                // keeps the aspect ratio.
                decodedImage.DecodePixelWidth = newWidth; // Set decoding width to thumbnail size
                decodedImage.DecodePixelHeight = newHeight; // Set decoding height to thumbnail size
                decodedImage.EndInit();
                // Freezing allows the thumbnail to be used from the UI thread even when it was
                // decoded elsewhere.
                decodedImage.Freeze(); // Freeze for performance

                // Update the cache metadata and thumbnail
                imageCacheItem.Thumbnail = decodedImage; // Set the thumbnail
                // Dimensions holds the thumbnail size, not the original size, and the tooltip
                // shows these reduced values.
                imageCacheItem.Dimensions = (newWidth, newHeight); // Update dimensions
                // IsDataLoaded is set only on success. On failure the entry keeps IsDataLoaded
                // false and gets the failure thumbnail instead.
                imageCacheItem.IsDataLoaded = true; // Mark as loaded

                Console.WriteLine($"{OEMManager.Current.APP_NAME}: LoadImageFile({filePath}) : Success to get image data ({newWidth}x{newHeight})");

                // Find the corresponding RadioButton using the Tag property
                Dispatcher.InvokeAsync(() =>
                {
                    var radioButton = UniformGrid_Img.Children.OfType<RadioButton>()
                                                              .FirstOrDefault(rb => rb.Tag as string == filePath);

                    if (radioButton != null)
                    {
                        // Find the Image inside the RadioButton's content
                        if (radioButton.Content is Grid grid && grid.Children.Count > 0)
                        {
                            var image = grid.Children.OfType<Image>().FirstOrDefault();
                            if (image != null)
                            {
                                image.Source = imageCacheItem.Thumbnail; // Update the Image thumbnail
                            }
                        }

                        // Update the ToolTip with image metadata
                        radioButton.ToolTip = $"Filename: {System.IO.Path.GetFileName(filePath)}\n" +
                                              $"Dimensions: {imageCacheItem.Dimensions.Width}x{imageCacheItem.Dimensions.Height}";
                    }
                });
            }
            catch (Exception ex)
            {
                Console.WriteLine($"{OEMManager.Current.APP_NAME}: LoadImageFile({filePath}) : Failed to load image: {ex.Message}");

                // Default thumbnail in case of failure
                Dispatcher.Invoke(() =>
                {
                    BitmapImage defaultThumbnail = new BitmapImage();
                    defaultThumbnail.BeginInit();
                    defaultThumbnail.UriSource = new Uri("pack://application:,,,/Img/Common/FAIL_placeholder.png");
                    defaultThumbnail.EndInit();
                    imageCacheItem.Thumbnail = defaultThumbnail;
                });
            }
        }
        /// <summary>
        /// Load the image file and generate metadata: dimensions, size, and thumbnail
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="imageCacheItem"></param>
        /// <param name="maxDimension"></param>
        private void LoadImageFile1(string filePath, ImageData imageCacheItem, int maxDimension = 100)
        {
            // Variant that reads the original size by decoding the whole image once before the
            // scaled decode.
            try
            {
                // First pass: Create BitmapImage to get original dimensions
                BitmapImage tempImage = new BitmapImage();
                tempImage.BeginInit();
                tempImage.UriSource = new Uri(filePath); // Local path
                tempImage.CacheOption = BitmapCacheOption.OnLoad;
                tempImage.EndInit();

                // Get original dimensions
                int originalWidth = tempImage.PixelWidth;
                int originalHeight = tempImage.PixelHeight;

                // Compute a uniform scaling ratio that preserves aspect ratio and ensures
                // the resulting bitmap fits within maxDimension x maxDimension.
                double ratio = Math.Min((double)maxDimension / originalWidth, (double)maxDimension / originalHeight);

                // Second pass: Create BitmapImage with DecodePixelWidth and DecodePixelHeight for scaling
                BitmapImage scaledImage = new BitmapImage();
                scaledImage.BeginInit();
                scaledImage.UriSource = new Uri(filePath);
                scaledImage.CacheOption = BitmapCacheOption.OnLoad;
                scaledImage.CreateOptions = BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile;
                scaledImage.DecodePixelWidth = (int)(originalWidth * ratio); // Set decoding width to thumbnail size
                scaledImage.DecodePixelHeight = (int)(originalHeight * ratio); // Set decoding height to thumbnail size
                scaledImage.EndInit();
                scaledImage.Freeze(); // Freeze for performance

                // Update the cache metadata and thumbnail
                imageCacheItem.Thumbnail = scaledImage; // Set the thumbnail
                // Here Dimensions comes from the decoded bitmap, not from the computed values.
                imageCacheItem.Dimensions = (scaledImage.PixelWidth, scaledImage.PixelHeight); // Update dimensions
                imageCacheItem.IsDataLoaded = true; // Mark as loaded

                Console.WriteLine($"{OEMManager.Current.APP_NAME}: LoadImageFile({filePath}) : Success to get image data ({scaledImage.PixelWidth}x{scaledImage.PixelHeight})");

                // Find the corresponding RadioButton using the Tag property
                Dispatcher.InvokeAsync(() =>
                {
                    var radioButton = UniformGrid_Img.Children.OfType<RadioButton>()
                                                              .FirstOrDefault(rb => rb.Tag as string == filePath);

                    if (radioButton != null)
                    {
                        // Find the Image inside the RadioButton's content
                        if (radioButton.Content is Grid grid && grid.Children.Count > 0)
                        {
                            var image = grid.Children.OfType<Image>().FirstOrDefault();
                            if (image != null)
                            {
                                image.Source = imageCacheItem.Thumbnail; // Update the Image thumbnail
                            }
                        }

                        // Update the ToolTip with image metadata
                        radioButton.ToolTip = $"Filename: {System.IO.Path.GetFileName(filePath)}\n" +
                                              $"Dimensions: {imageCacheItem.Dimensions.Width}x{imageCacheItem.Dimensions.Height}";
                    }
                });
            }
            catch (Exception ex)
            {
                Console.WriteLine($"{OEMManager.Current.APP_NAME}: Data:LoadImageFile({filePath}) : Failed to load image: {ex.Message}");

                // Default thumbnail in case of failure
                Dispatcher.Invoke(() =>
                {
                    BitmapImage defaultThumbnail = new BitmapImage();
                    defaultThumbnail.BeginInit();
                    defaultThumbnail.UriSource = new Uri("pack://application:,,,/Img/Common/FAIL_placeholder.png");
                    defaultThumbnail.EndInit();
                    imageCacheItem.Thumbnail = defaultThumbnail;
                });
            }
        }
        /// <summary>
        /// Load the image file and generate metadata: dimensions, size, and thumbnail
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="imageCacheItem"></param>
        /// <param name="maxDimension"></param>
        private void LoadImageFile0(string filePath, ImageData imageCacheItem, int maxDimension = 100)
        {
            // Variant like LoadImageFile1 that also sets the failure thumbnail on the grid button,
            // so a bad file does not keep showing the placeholder.
            try
            {
                BitmapImage imagePre = new BitmapImage();
                imagePre.BeginInit();
                imagePre.UriSource = new Uri(filePath);
                imagePre.CacheOption = BitmapCacheOption.OnLoad; // Ensure the data is cached
                imagePre.EndInit();

                int originalWidth = imagePre.PixelWidth;
                int originalHeight = imagePre.PixelHeight;

                // Compute a uniform scaling ratio that preserves aspect ratio and ensures
                // the resulting bitmap fits within maxDimension x maxDimension.
                double ratio = Math.Min((double)maxDimension / originalWidth, (double)maxDimension / originalHeight);

                // Set decode width and height for scaling
                BitmapImage scaledImage = new BitmapImage();
                scaledImage.BeginInit();
                scaledImage.UriSource = new Uri(filePath);
                scaledImage.CacheOption = BitmapCacheOption.OnLoad;
                scaledImage.DecodePixelWidth = (int)(originalWidth * ratio);  // Set decoding width to thumbnail size
                scaledImage.DecodePixelHeight = (int)(originalHeight * ratio); // Set decoding height to thumbnail size
                scaledImage.EndInit();
                scaledImage.Freeze(); // Freeze for performance
                int newWidth = scaledImage.PixelWidth;
                int newHeight = scaledImage.PixelHeight;

                // Update the cache metadata and thumbnail
                imageCacheItem.Thumbnail = scaledImage; // Set the thumbnail
                imageCacheItem.Dimensions = (newWidth, newHeight); // Update dimensions
                imageCacheItem.IsDataLoaded = true; // Mark as loaded

                Console.WriteLine($"LoadImageFile({filePath}) : Success to get image data({newWidth}x{newHeight})");

                // Find the corresponding RadioButton using the Tag property
                Dispatcher.InvokeAsync(() =>
                {
                    var radioButton = UniformGrid_Img.Children.OfType<RadioButton>()
                                      .FirstOrDefault(rb => rb.Tag as string == filePath);

                    if (radioButton != null)
                    {
                        // Find the Image inside the RadioButton's content
                        if (radioButton.Content is Grid grid && grid.Children.Count > 0)
                        {
                            var image = grid.Children.OfType<Image>().FirstOrDefault();
                            if (image != null)
                            {
                                image.Source = imageCacheItem.Thumbnail; // Update the Image thumbnail
                            }
                        }

                        // Update the ToolTip with image metadata
                        radioButton.ToolTip = $"Filename: {System.IO.Path.GetFileName(filePath)}\n" +
                                              $"Dimensions: {imageCacheItem.Dimensions.Width}x{imageCacheItem.Dimensions.Height}";
                    }
                });
            }
            catch (Exception ex)
            {
                Console.WriteLine($"DataTheme:LoadImageFile({filePath}) :Failed to load image: {ex.Message}");

                // Default thumbnail in case of failure
                Dispatcher.Invoke(() =>
                {
                    BitmapImage defaultThumbnail = new BitmapImage();
                    defaultThumbnail.BeginInit();
                    defaultThumbnail.UriSource = new Uri("pack://application:,,,/Img/Common/FAIL_placeholder.png");
                    defaultThumbnail.EndInit();
                    imageCacheItem.Thumbnail = defaultThumbnail;

                    // Also update the thumbnail in UI
                    var radioButton = UniformGrid_Img.Children.OfType<RadioButton>()
                                      .FirstOrDefault(rb => rb.Tag as string == filePath);
                    if (radioButton != null)
                    {
                        // Find the Image inside the RadioButton's content
                        if (radioButton.Content is Grid grid && grid.Children.Count > 0)
                        {
                            var image = grid.Children.OfType<Image>().FirstOrDefault();
                            if (image != null)
                            {
                                image.Source = imageCacheItem.Thumbnail; // Update the Image thumbnail
                            }
                        }
                    }
                });
            }
        }

        private void UpdateTextBlockWithVideoPath(string fullPath)
        {
            // The condensed string is not used.
            CondensePath(fullPath, 36);
        }

        /// <summary>
        /// Keeps the start and end of a long path. With maxLength 36, halfLength is (36 - 3) / 2 =
        /// 16, giving 16 + 3 + 16 = 35 characters. An odd difference yields one character fewer
        /// than maxLength.
        /// </summary>
        private string CondensePath(string path, int maxLength)
        {
            if (path.Length <= maxLength) return path;  // If it's shorter than the max length, just return the path as it is.

            // Break path into two halves
            int halfLength = (maxLength - 3) / 2;  // Subtract 3 for the ellipsis "..."
            string start = path.Substring(0, halfLength);
            string end = path.Substring(path.Length - halfLength, halfLength);

            // Combine them with the ellipsis in the middle
            return start + "..." + end;
        }

        /// <summary>
        /// The display styles whose main page keeps its own video cache, by their _Style number.
        /// </summary>
        private enum FormLCDStyle
        {
            Boreas = 2,
            Aura = 3,
            Atlas = 4,
            AIAura = 9
        }

        /// <summary>
        /// Clicking a video thumbnail retries metadata loading only when the entry exists in the
        /// active style's cache and is not yet loaded. Otherwise the selection is only logged.
        /// </summary>
        private void Image_Click(object sender, MouseButtonEventArgs e, string videoPath)
        {
            // Ensure the videoPath is not empty or null.
            if (!string.IsNullOrEmpty(videoPath))
            {
                // The cache is chosen by display style. Any style not matched below falls through
                // to the last cache.
                if (_Style == (int)FormLCDStyle.Boreas)
                {
                    // Load the video data if it is cached but not loaded yet.
                    if (boreasLCDMain._LcdUIVideoCache.TryGetValue(videoPath, out var videoData) && !videoData.IsDataLoaded)
                    {
                        LoadVideosFile(videoPath, videoData);
                    }
                    else
                    {
                        // Process the video path here
                        Console.WriteLine("Video selected: " + videoPath);
                    }
                }
                else if (_Style == (int)FormLCDStyle.Aura)
                {
                    // Load the video data if it is cached but not loaded yet.
                    if (auraLCDMain._LcdUIVideoCache.TryGetValue(videoPath, out var videoData) && !videoData.IsDataLoaded)
                    {
                        LoadVideosFile(videoPath, videoData);
                    }
                    else
                    {
                        // Process the video path here
                        Console.WriteLine("Video selected: " + videoPath);
                    }
                }
                else if (_Style == (int)FormLCDStyle.AIAura)
                {
                    // Load the video data if it is cached but not loaded yet.
                    if (AIauraLCDMain._LcdUIVideoCache.TryGetValue(videoPath, out var videoData) && !videoData.IsDataLoaded)
                    {
                        LoadVideosFile(videoPath, videoData);
                    }
                    else
                    {
                        // Process the video path here
                        Console.WriteLine("Video selected: " + videoPath);
                    }
                }
                else if (_Style == (int)FormLCDStyle.Atlas)
                {
                    // Load the video data if it is cached but not loaded yet.
                    if (atlasLCDMain._LcdUIVideoCache.TryGetValue(videoPath, out var videoData) && !videoData.IsDataLoaded)
                    {
                        LoadVideosFile(videoPath, videoData);
                    }
                    else
                    {
                        // Process the video path here
                        Console.WriteLine("Video selected: " + videoPath);
                    }
                }
                else
                {
                    // Load the video data if it is cached but not loaded yet.
                    if (chioneLCDMain._LcdUIVideoCache.TryGetValue(videoPath, out var videoData) && !videoData.IsDataLoaded)
                    {
                        LoadVideosFile(videoPath, videoData);
                    }
                    else
                    {
                        // Process the video path here
                        Console.WriteLine("Video selected: " + videoPath);
                    }
                }

            }
        }

        /// <summary>
        /// Builds one thumbnail button. i = 1 wires the image handlers, i = 2 the video handlers,
        /// and any other value wires none. Tag carries the full path, which later lookups match
        /// exactly.
        /// </summary>
        private void AddBackgroundTile(UniformGrid u, Image image, int i, String Pn, bool b = false)
        {
            var radioButton = new RadioButton();
            radioButton.Style = FindResource("RadioButton-LCD-LISTImage") as Style;
            radioButton.Tag = Pn;

            var isDefault = false;
            // Paths containing "Default_" get the delete-hidden style.
            if (Pn.IndexOf("Default_") != -1) isDefault = true;

            if (i == 1)
            {
                radioButton.Click += RadioButton_Click_BkImg;
                radioButton.MouseDoubleClick += RadioButton_DoubleClick_BkImg;
            }

            if (i == 2)
            {
                radioButton.Click += RadioButton_Click_BkMp4;
                radioButton.MouseDoubleClick += RadioButton_DoubleClick_BkMp4; // Video double click
            }


            var radioButton_close = new RadioButton();
            radioButton_close.Style = FindResource("RadioButton-LCD-LISTImageDelete") as Style;
            radioButton_close.Tag = Pn;

            // The style is assigned in this order: the lock check runs after the default check, so
            // the item currently in use always shows the lock style, even when it is also a
            // default.
            if (isDefault == true) radioButton_close.Style = FindResource("RadioButton-LCD-LISTImageDeleteNull") as Style;

            // The comparison ignores case and surrounding spaces. The matching button is
            // remembered in radioButtonOd as the current selection.
            if (radioButton_close.Tag.ToString().Trim().Equals(UsrBackPath.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                radioButton_close.Style = FindResource("RadioButton-LCD-LISTImageLock") as Style;
                radioButtonOd = radioButton;
            }

            // The lock-styled button of the current background gets no delete handler.
            if (i == 1 && radioButtonOd != radioButton) radioButton_close.Click += RadioButton_Click_DeleteImg;
            if (i == 2 && radioButtonOd != radioButton) radioButton_close.Click += RadioButton_Click_DeleteMp4;

            // Add mouse down event here
            image.MouseLeftButtonUp += (sender, e) => Image_Click(sender, e, Pn);

            image.HorizontalAlignment = HorizontalAlignment.Center;
            image.VerticalAlignment = VerticalAlignment.Center;
            image.Stretch = Stretch.Uniform;
            // The image is capped at 80 inside an 88x88 cell, which leaves room for the overlay
            // button.
            image.MaxWidth = 80;
            image.MaxHeight = 80;

            var grid = new Grid();
            grid.Width = 88;
            grid.Height = 88;
            grid.Children.Add(image);
            grid.Children.Add(radioButton_close);
            radioButton.Content = grid;

            // Set tooltip to dimensions if not already set
            if (string.IsNullOrEmpty(radioButton.ToolTip?.ToString()))
            {
                radioButton.ToolTip = $"Filename: {System.IO.Path.GetFileName(Pn)}";
            }

            u.Children.Add(radioButton);
        }

        private void RadioButtonColorBlock_Click(object sender, RoutedEventArgs e)
        {
            // The sender must be a RadioButtonColorBlock with a solid background. The same brush
            // is shared with the preview rectangle.
            SolidColorBrush solidColorBrush = (((SELLANOR.Themes.RadioButtonColorBlock)sender).Background as SolidColorBrush);
            RectangleInfor_RGB.Fill = solidColorBrush;

            // Each channel is a byte, so the sliders receive values from 0 to 255.
            SliderInfor_R.Value = solidColorBrush.Color.R;
            SliderInfor_G.Value = solidColorBrush.Color.G;
            SliderInfor_B.Value = solidColorBrush.Color.B;
        }
    }
}
