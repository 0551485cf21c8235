/*
 * Builds the background pickers for an LCD display: one grid of video tiles from top-level .mp4
 * files and one of image tiles from png, jpg, jpeg and bmp files. Each path gets a cache entry
 * whose thumbnail is filled in later. Video thumbnails come from a MediaPlayer that seeks to a
 * random frame. Image thumbnails are decoded at a reduced size, with at most five running at once.
 * Each tile is a RadioButton tagged with its file path: a click records the selection and its kind
 * in radioButtonNw and BkInt, and applying it moves the lock marker, plays the background and
 * saves the path into the settings for the active theme number. The file also fills the
 * information-panel controls and runs a two-second DispatcherTimer that asks _messenger for more
 * work only when its queue is short.
 */
using GallaRo;
using GarraDor;
using DalsaVio;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using SELLANOR.Themes;


namespace SELLANOR.Page.MainLCDDisplay
{
    public partial class DataTheme2 : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Returns the cache size and how many entries have IsDataLoaded set. For example, five
        /// entries with three finished thumbnails yield (5, 3), and StartCreateVideoThumbnailList
        /// compares the two numbers to decide whether a reload pass is needed.
        /// </summary>
        private (int Count, int LoadedCount) GetVideoCacheStatistics(Dictionary<string, VideoData> videoCache)
        {
            int totalCount = videoCache.Count;

            if (totalCount == 0)
            {
                return (0, 0);  // 如果字典為空，返回 0 和 0
            }

            int loadedCount = videoCache.Values.Count(videoData => videoData.IsDataLoaded);

            return (totalCount, loadedCount);
        }

        /// <summary>
        /// For each .mp4 file that passes the size, readability and 1200x540 checks, this makes
        /// sure a cache entry exists, adds it to the collection and adds a tile to UniformGrid_Mp4.
        /// As an async void method it hands control back to its caller at the first await, so
        /// callers cannot wait for the list to finish.
        /// </summary>
        private async void StartCreateVideoThumbnailList(string folderPath, ObservableCollection<VideoData> videoCollection, Dictionary<string, VideoData> videoCache)
        {
            // ToList materialises the enumeration so files.Count can be logged and the list walked
            // across the awaits below. A missing folder makes EnumerateFiles throw before anything
            // is cleared.
            var files = Directory.EnumerateFiles(folderPath, "*.mp4", SearchOption.TopDirectoryOnly).ToList();

            // 切換回 UI 執行緒以清除舊資料
            await this.Dispatcher.InvokeAsync(() =>
            {
                // Clearing both the collection and the grid stops a rebuild from duplicating
                // tiles. The videoCache entries are kept, so thumbnails generated on an earlier
                // pass are reused below.
                videoCollection.Clear();
                UniformGrid_Mp4.Children.Clear();
            });

            Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: StartCreateVideoThumbnailList() :Find:{folderPath} : count: {files.Count}");

            foreach (var file in files)
            {
                long fileSize;
                try
                {
                    // FileInfo.Length throws for a file that is inaccessible or was removed after
                    // enumeration. Such a file is logged and skipped instead of ending the whole
                    // loop.
                    fileSize = new FileInfo(file).Length;
                }
                catch (Exception e)
                {
                    Console.WriteLine(GallaRo.OEMManager.Current.APP_NAME + ": Failed to get file size: " + file + " : " + e.Message);
                    continue;
                }

                // 過濾掉大於 20 MB 的影片，避免 MediaPlayer 在縮圖產生時建立非常大的 VideoCanvas（Width 受限會被壓扁）
                if (fileSize > MaxPlayVideoFileSize)
                {
                    // Integer division logs whole megabytes only, e.g. 25,000,000 bytes becomes
                    // 24414 KB and then 23 MB.
                    Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: Skip large video (>20MB) in thumbnail list: {file} ({fileSize/1024/1024} MB)");
                    continue;
                }

                // ==========================================
                // 1. 快速獲取影片基本資訊 (不產生縮圖)
                // ==========================================
                if (!GACommonMedia.TryGetVideoInfo(file, out int width, out int height, out TimeSpan duration))
                {
                    continue; // 損壞影片直接略過，不產生假影片
                }

                // 再次防呆：即使在表格中也絕對不允許載入超過 1200x540 的影片
                if (width > 1200 || height > 540)
                {
                    // Each limit is tested on its own: a 1280x720 clip fails on width, and a
                    // 960x600 clip fails on height alone.
                    continue;
                }

                VideoData? videoData;
                // A new entry is created only for an unseen path. An existing entry, loaded or
                // not, is reused, so an earlier thumbnail survives the rebuild.
                if (!videoCache.TryGetValue(file, out videoData))
                {
                    videoData = new VideoData
                    {
                        VideoPath = file,
                        IsDataLoaded = false // 標記為尚未載入縮圖
                    };
                    videoCache[file] = videoData;
                }
                // FileSize is refreshed on every pass, including for cached entries, so the entry
                // carries the size measured just now.
                videoData.FileSize = fileSize;

                // An unloaded entry gets a placeholder tile here. LoadVideosFile later writes only
                // into the cache entry, so this tile keeps the placeholder image until a later
                // rebuild finds the entry loaded and takes the else branch below.
                if (!videoCache[file].IsDataLoaded)
                {
                    // ==========================================
                    // 2. 建立 UI: 垂直堆疊
                    // ==========================================
                    var imageStack = new Image { Source = new BitmapImage(new Uri("pack://application:,,,/Img/Common/VDO_placeholder.png")) };

                    // The value 2 selects the video click handlers in AddBackgroundTile, and the
                    // path becomes the tile's Tag and tooltip.
                    AddBackgroundTile(UniformGrid_Mp4, imageStack, 2, file);
                }

                // 切換回 UI 執行緒顯示佔位符
                await this.Dispatcher.InvokeAsync(() =>
                {
                    // Entries are added whether loaded or not, so the collection follows the order
                    // of the files that passed the filters.
                    videoCollection.Add(videoData);
                });

                // ==========================================
                // 3. 重啟縮圖渲染邏輯 (利用 "IsGenerating" 作為時間閘門)
                // ==========================================
                if (!videoCache[file].IsDataLoaded)
                {
                    // LoadVideosFile returns as soon as playback starts, and the thumbnail arrives
                    // later through MediaOpened. The 360 ms delay therefore only spaces out the
                    // creation of players and does not wait for any of them to finish.
                    LoadVideosFile(file, videoCache[file], maxDimension: 100);                    
                    await Task.Delay(360); // 延遲載入以避免 UI/Context 衝突
                }
                else
                {
                    // An already-loaded entry reuses its frozen cached bitmap, so no MediaPlayer
                    // is opened for it.
                    var imageStack = new Image { Source = videoCache[file].Thumbnail };
                    AddBackgroundTile(UniformGrid_Mp4, imageStack, 2, file);
                }
            }

            // 最後確認是否有漏掉的圖片需要背景處理
            var (totalCount, loadedCount) = GetVideoCacheStatistics(videoCache);
            Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: GetVideoCacheStatistics(): {strMainName}: totalCount:{totalCount} : loadedCount: {loadedCount}");
            // Thumbnail generation finishes asynchronously, so entries still unloaded here include
            // those whose players have not yet raised MediaOpened. They are handed to
            // ReloadNoIsDataLoadedVideoCache as well.
            if(totalCount > loadedCount)
            {
                // ReloadNoIsDataLoadedVideoCache is async void and returns at its first
                // Task.Delay. The statistics logged next are therefore taken before most of the
                // reloads have started.
                ReloadNoIsDataLoadedVideoCache(videoCache);
                var (nowtotalCount, nowloadedCount) = GetVideoCacheStatistics(videoCache);
                Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: GetVideoCacheStatistics(): {strMainName}: totalCount:{nowtotalCount} : loadedCount: {nowloadedCount}");
            }
        }

        /// <summary>
        /// Writes each cache entry's path, dimensions, duration and load flag to the console. It
        /// changes no state.
        /// </summary>
        private void EnumerateVideoCache(Dictionary<string, VideoData> videoCache)
        {
            foreach (var pair in videoCache)
            {
                string filePath = pair.Key;
                VideoData videoData = pair.Value;

                Console.WriteLine($"File: {filePath}");
                Console.WriteLine($"  Dimensions: {videoData.Dimensions.Width}x{videoData.Dimensions.Height}");
                Console.WriteLine($"  Duration: {videoData.Duration}");
                Console.WriteLine($"  IsDataLoaded: {videoData.IsDataLoaded}");
            }
        }

        private async void ReloadNoIsDataLoadedVideoCache(Dictionary<string, VideoData> videoCache)
        {
            // Looping over a ToList snapshot means the dictionary can change during the awaits
            // below without breaking the enumerator.
            foreach (var pair in videoCache.ToList())
            {
                string filePath = pair.Key;
                VideoData videoData = pair.Value;
                if (videoData.IsDataLoaded != true)
                {
                    Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: ReloadNoIsDataLoadedVideoCache({filePath}) : ({videoData.Dimensions.Width}x{videoData.Dimensions.Height} / {videoData.Duration})");
                    // Players start one second apart: four pending videos start at about 0, 1, 2
                    // and 3 seconds.
                    LoadVideosFile(filePath, videoData, maxDimension: 100);
                    // This await hands control back inside a foreach over a snapshot of the
                    // dictionary; entries added to the cache meanwhile are not visited here.
                    await Task.Delay(1000);
                }
            }
        }

        /// <summary>
        /// Seeks the player, waits a fixed 200 ms, then draws the current frame at the video's
        /// natural size into a bitmap and freezes it. If the natural width or height is still zero,
        /// the RenderTargetBitmap constructor throws and the exception reaches the awaiting
        /// MediaOpened handler.
        /// </summary>
        private async Task<RenderTargetBitmap> GetFrameAtPositionAsync(MediaPlayer mediaPlayer, double positionInMilliseconds)
        {
            // 在選定的時間點截圖
            mediaPlayer.Position = TimeSpan.FromMilliseconds(positionInMilliseconds);

            await Task.Delay(200); // 確保影片已正確幀定位

            // 使用 VideoNaturalWidth 和 VideoNaturalHeight 來確保獲取正確的影片尺寸
            int width = mediaPlayer.NaturalVideoWidth;
            int height = mediaPlayer.NaturalVideoHeight;

            // At 96 DPI one device-independent unit is one pixel, so the Rect below covers exactly
            // width by height pixels. For example, a 1200x540 clip yields a 1200x540 bitmap.
            RenderTargetBitmap renderTargetBitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Default);
            var visual = new DrawingVisual();

            using (var context = visual.RenderOpen())
            {
                // 透過 DrawVideo 來渲染影片畫面到 RenderTargetBitmap
                context.DrawVideo(mediaPlayer, new Rect(0, 0, width, height));
            }

            // The DrawingContext must already be closed by the using block; its drawing commands
            // are committed to the visual only on close, so Render before that would draw nothing.
            renderTargetBitmap.Render(visual);
            // Freezing makes the bitmap immutable and shareable across threads before
            // ConvertRenderTargetBitmapToBitmapImage re-encodes it.
            renderTargetBitmap.Freeze();

            return renderTargetBitmap;
        }

        /// <summary>
        /// Opens the file in a new MediaPlayer and returns at once. When the media opens, a random
        /// frame fills the entry's Thumbnail, Dimensions and Duration and then sets its load flag.
        /// The player is closed on success, on an exception in that handler, and on MediaFailed.
        /// </summary>
        private void LoadVideosFile(string filePath, VideoData videoCacheItem, int maxDimension = 100)
        {
            string fileExtension = Path.GetExtension(filePath).ToLower();
            // A missing file is only logged; the entry stays unloaded and remains a candidate for
            // ReloadNoIsDataLoadedVideoCache or a later tile click.
            if (!File.Exists(filePath))
            {
                Console.WriteLine(GallaRo.OEMManager.Current.APP_NAME + ": File not found.");
                return;
            }

            var mediaPlayer = new MediaPlayer();
            mediaPlayer.Open(new Uri(filePath, UriKind.Absolute));
            mediaPlayer.MediaOpened += async (sender, e) =>
            {
                try
                { 
                    // If NaturalDuration holds no TimeSpan, this property throws. The finally
                    // block still closes the player, and the entry stays unloaded.
                    double videoDurationInSeconds = mediaPlayer.NaturalDuration.TimeSpan.TotalSeconds;
                    // NextDouble lies in [0, 1), so for a 30-second clip a draw of 0.5 picks 15 s,
                    // which is passed on as 15000 ms; the position never reaches the clip's end.
                    double randomPositionInSeconds = new Random().NextDouble() * videoDurationInSeconds; // 隨機選擇一個時間點
                    RenderTargetBitmap renderTargetBitmap = await GetFrameAtPositionAsync(mediaPlayer, randomPositionInSeconds * 1000);
                    
                    // Dimensions come from the rendered bitmap, i.e. the natural video size, not
                    // from maxDimension. A 1200x540 clip stores (1200, 540).
                    BitmapImage thumbnail = ConvertRenderTargetBitmapToBitmapImage(renderTargetBitmap);
                    int originalWidth = renderTargetBitmap.PixelWidth;
                    int originalHeight = renderTargetBitmap.PixelHeight;

                    videoCacheItem.Thumbnail = thumbnail;
                    videoCacheItem.Dimensions = (originalWidth, originalHeight);
                    videoCacheItem.Duration = mediaPlayer.NaturalDuration.TimeSpan;
                    // The load flag is set last, after Thumbnail, Dimensions and Duration, so code
                    // that tests IsDataLoaded finds the other fields already filled.
                    videoCacheItem.IsDataLoaded = true;

                    Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: LoadVideosFile({filePath}, Times: {randomPositionInSeconds}) : Success to get Video data in ({originalWidth}x{originalHeight} / {videoCacheItem.Duration})");

                }
                finally
                {
                    // 確保 MediaPlayer 被釋放
                    CleanupMediaPlayer(mediaPlayer);
                }
            };

            // 如果有錯誤
            mediaPlayer.MediaFailed += (sender, e) =>
            {
                // On failure the entry is left unloaded, so ReloadNoIsDataLoadedVideoCache or
                // Image_Click can try it again.
                Console.WriteLine(GallaRo.OEMManager.Current.APP_NAME + ": Failed to load video.");
                CleanupMediaPlayer(mediaPlayer);
            };

            mediaPlayer.Play();
        }

        /// <summary>
        /// Round-trips the bitmap through an in-memory PNG to obtain a BitmapImage. OnLoad decodes
        /// fully during EndInit, which is why the stream can be disposed when the using block ends,
        /// and Freeze lets the result cross threads.
        /// </summary>
        private BitmapImage ConvertRenderTargetBitmapToBitmapImage(RenderTargetBitmap renderTargetBitmap)
        {
            using (var memoryStream = new MemoryStream())
            {
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(renderTargetBitmap));
                encoder.Save(memoryStream);
                // Save leaves the stream position at the end. Without rewinding, the decoder would
                // find no data to read.
                memoryStream.Position = 0;

                var bitmapImage = new BitmapImage();
                bitmapImage.BeginInit();
                bitmapImage.StreamSource = memoryStream;
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImage.EndInit();
                bitmapImage.Freeze();

                return bitmapImage;
            }
        }

        /// <summary>
        /// Both outcomes of LoadVideosFile, opened or failed, end here by closing the player's
        /// media.
        /// </summary>
        private void CleanupMediaPlayer(MediaPlayer mediaPlayer)
        {
            mediaPlayer.Close();
        }

        /// <summary>
        /// Enumerates image files off the UI thread and adds one collection entry per distinct
        /// path. New paths start with the shared placeholder as their thumbnail. Thumbnails are
        /// then generated with at most five in flight: loaded entries get their tile straight away,
        /// and unloaded ones get it from LoadImageFile.
        /// </summary>
        private async void StartCreateImageThumbnailList(string folderPath, ObservableCollection<ImageData> imageCollection, Dictionary<string, ImageData> imageCache)
        {
            string[] supportedExtensions = { "*.png", "*.jpg", "*.jpeg", "*.bmp" };
            var files = await Task.Run(() =>
            {
                var fileList = new List<string>();
                foreach (var ext in supportedExtensions)
                {
                    // Each pattern is enumerated separately and the results are appended in
                    // pattern order, so all png files come before all jpg files in the list.
                    fileList.AddRange(Directory.EnumerateFiles(folderPath, ext, SearchOption.TopDirectoryOnly));
                }
                return fileList;
            });

            await this.Dispatcher.InvokeAsync(() =>
            {
            });

            // 在此啟動 Stopwatch 來計時整個作業
            Stopwatch stopwatchImg = Stopwatch.StartNew();
            Console.WriteLine($"ZUS CAST: Data: StartCreateImageThumbnailList: Found {files.Count} files in {folderPath}");

            // 設置圖片的 Placeholder
            ImageSource placeholderImageSource = new BitmapImage(new Uri("pack://application:,,,/Img/Common/IMG_placeholder.png"));
            // processedFiles ensures a path appearing more than once in the list is added to the
            // collection only once.
            HashSet<string> processedFiles = new HashSet<string>();
            foreach (var file in files)
            {
                if (processedFiles.Add(file))
                {
                    // 初始化圖片資料並使用 Placeholder
                    ImageData imageData;
                    // Cached paths keep their earlier thumbnail and load state; only new paths
                    // start from the placeholder and IsDataLoaded false.
                    if (!imageCache.TryGetValue(file, out imageData))
                    {
                        imageData = new ImageData
                        {
                            ImagePath = file,
                            IsDataLoaded = false,
                            Thumbnail = placeholderImageSource // 設置 Placeholder
                        };
                        imageCache[file] = imageData;
                    }

                    // 切換回 UI 執行緒顯示佔位符
                    await this.Dispatcher.InvokeAsync(() =>
                    {
                        // Each add is dispatched and awaited one at a time, so entries appear in
                        // the same order as the files list.
                        imageCollection.Add(imageData);
                    });
                }
            }

            // 啟動異步縮圖生成與更新
            
            var semaphore = new SemaphoreSlim(5); // 限制最多 5 個同時進行的任務
            // Every file's lambda starts immediately, but only five get past WaitAsync. With 12
            // files, five run while seven wait, and each Release admits the next one.
            await Task.WhenAll(files.Select(async file =>
            {
                await semaphore.WaitAsync(); // 等待並發名額

                try
                {
                    // The indexer finds an entry for every file because the loop above created one
                    // for each path in the list.
                    if (!(imageCache[file].IsDataLoaded))
                    {
                        // 背景執行縮圖生成，使用較大的解碼尺寸提高清晰度
                        LoadImageFile(file, imageCache[file]);
                        // LoadImageFile runs synchronously on the context that resumed this
                        // lambda. The slot is then held for 100 ms more before it is released.
                        await Task.Delay(100);
                    }
                    else
                    {
                        // Loaded entries build their tile through the Dispatcher because the
                        // grid's children must be changed on the UI thread.
                        await this.Dispatcher.InvokeAsync(() =>
                        {
                            var imageStack = new Image { Source = imageCache[file].Thumbnail };
                            AddBackgroundTile(UniformGrid_Img, imageStack, 1, file);
                        });
                    }
                }
                catch (Exception ex)
                {
                    // Failures are logged per file, so one bad file does not fault Task.WhenAll
                    // for the others.
                    Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: Error loading image {file}: {ex.Message}");
                }
                finally
                {
                    // Releasing in finally keeps the semaphore count balanced even when a file
                    // throws. Without it, each failure would permanently take a slot and could
                    // stall the remaining waiters.
                    semaphore.Release(); // 任務完成後釋放名額
                }
            }));

            // --- 計時結束 ---
            stopwatchImg.Stop();
            // The measured time runs from after enumeration until every thumbnail task has
            // completed.
            Console.WriteLine($"ZUS CAST: Data: StartCreateImageThumbnailList: Execution time: {stopwatchImg.ElapsedMilliseconds} Milliseconds");
        }

        /// <summary>
        /// Reads the original size, scales it to fit inside maxDimension while keeping the aspect
        /// ratio, decodes a WPF bitmap at that size, fills the cache entry and queues a tile onto
        /// UniformGrid_Img. Any failure is logged and leaves the entry unloaded.
        /// </summary>
        private void LoadImageFile(string filePath, ImageData imageCacheItem, int maxDimension = 80)
        {
            try
            {
                // 獲取圖片原始尺寸
                int originalWidth, originalHeight;
                // System.Drawing keeps the file open until the image is disposed; the using block
                // closes it before BitmapImage reads the same path.
                using (var drawingImage = System.Drawing.Image.FromFile(filePath))
                {
                    originalWidth = drawingImage.Width;
                    originalHeight = drawingImage.Height;
                }

                // 根據尺寸比例計算解碼寬高
                double scaleFactor = Math.Min((double)maxDimension / originalWidth, (double)maxDimension / originalHeight);
                // The int casts truncate rather than round, so a computed 45.9 becomes 45.
                int decodeWidth = (int)(originalWidth * scaleFactor);
                int decodeHeight = (int)(originalHeight * scaleFactor);

                // 使用解碼後的尺寸創建 BitmapImage
                var decodedBitmap = new BitmapImage();
                decodedBitmap.BeginInit();
                decodedBitmap.UriSource = new Uri(filePath);
                // OnLoad reads the whole file during EndInit, so the file is not held afterwards.
                // Freeze lets the dispatcher callback below use the bitmap.
                decodedBitmap.CacheOption = BitmapCacheOption.OnLoad;
                decodedBitmap.CreateOptions = BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile;
                // Both decode sizes come from the same scale factor, so the aspect ratio is kept
                // apart from truncation.
                decodedBitmap.DecodePixelWidth = decodeWidth;
                decodedBitmap.DecodePixelHeight = decodeHeight;
                decodedBitmap.EndInit();
                decodedBitmap.Freeze();

                imageCacheItem.Thumbnail = decodedBitmap;
                // Image entries store the decoded size, whereas video entries store the natural
                // frame size.
                imageCacheItem.Dimensions = (decodeWidth, decodeHeight);
                imageCacheItem.IsDataLoaded = true;
                
                Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: LoadImageFile({filePath}) : Success to get image data ({decodeWidth}x{decodeHeight})");
                // The tile is queued without await, so LoadImageFile returns before the tile
                // exists. The callback reads Thumbnail from the entry when it runs.
                this.Dispatcher.InvokeAsync(() =>
                {
                    var imageStack = new Image { Source = imageCacheItem.Thumbnail };
                    AddBackgroundTile(UniformGrid_Img, imageStack, 1, filePath);
                });
            }
            catch (Exception ex)
            {
                // 輸出錯誤日誌
                Console.WriteLine(GallaRo.OEMManager.Current.APP_NAME + ": LoadImageFile(" + filePath + ") : Failed to load image: " + ex.Message);

                this.Dispatcher.Invoke(() =>
                {
                });
            }
        }

        private void UpdateTextBlockWithVideoPath(string fullPath)
        {
            // 使用 CondensePath 方法來縮減路徑字符串
            CondensePath(fullPath, 36);
        }

        /// <summary>
        /// Keeps the first and last (maxLength - 3) / 2 characters and joins them with "...". With
        /// maxLength 36 that is 16 characters each, so a 50-character path becomes 16 + 3 + 16 = 35
        /// characters. Paths no longer than maxLength come back unchanged.
        /// </summary>
        private string CondensePath(string path, int maxLength)
        {
            if (path.Length <= maxLength)
            {
                return path;
            }

            // 計算前後兩部分字符串的長度
            int keepLength = (maxLength - 3) / 2;
            string start = path.Substring(0, keepLength);
            string end = path.Substring(path.Length - keepLength, keepLength);

            // 拼接前後部分，並在中間添加三個點
            return $"{start}...{end}";
        }

        /// <summary>
        /// Chooses the video cache of the main object that matches _Style (2 to 6, with any other
        /// value using chioneLCDMain). If the clicked path has an unloaded entry there, thumbnail
        /// generation starts for it; otherwise the selection is only logged.
        /// </summary>
        private void Image_Click(object sender, MouseButtonEventArgs e, string videoPath)
        {
            // AddBackgroundTile wires this handler to image tiles too, so an image path that is
            // absent from the chosen video cache ends in the log branch.
            if (!string.IsNullOrEmpty(videoPath))
            {
                if (_Style == 2)
                {
                    VideoData? cacheItem;
                    // TryGetValue must succeed before IsDataLoaded is read, so a path missing from
                    // the cache is logged instead of throwing.
                    if (boreasLCDMain._LcdUIVideoCache.TryGetValue(videoPath, out cacheItem) && cacheItem.IsDataLoaded != true)
                    {
                        LoadVideosFile(videoPath, cacheItem, maxDimension: 100);
                    }
                    else
                    {
                        Console.WriteLine("Video selected: " + videoPath);
                    }
                }
                else if (_Style == 3)
                {
                    VideoData? cacheItem;
                    if (auraLCDMain._LcdUIVideoCache.TryGetValue(videoPath, out cacheItem) && cacheItem.IsDataLoaded != true)
                    {
                        LoadVideosFile(videoPath, cacheItem, maxDimension: 100);
                    }
                    else
                    {
                        Console.WriteLine("Video selected: " + videoPath);
                    }
                }
                else if (_Style == 4)
                {
                    VideoData? cacheItem;
                    if (atlasLCDMain._LcdUIVideoCache.TryGetValue(videoPath, out cacheItem) && cacheItem.IsDataLoaded != true)
                    {
                        LoadVideosFile(videoPath, cacheItem, maxDimension: 100);
                    }
                    else
                    {
                        Console.WriteLine("Video selected: " + videoPath);
                    }
                }
                else if (_Style == 5)
                {
                    VideoData? cacheItem;
                    if (chioneLCD5Main._LcdUIVideoCache.TryGetValue(videoPath, out cacheItem) && cacheItem.IsDataLoaded != true)
                    {
                        LoadVideosFile(videoPath, cacheItem, maxDimension: 100);
                    }
                    else
                    {
                        Console.WriteLine("Video selected: " + videoPath);
                    }
                }
                else if (_Style == 6)
                {
                    VideoData? cacheItem;
                    if (chioneLCD6Main._LcdUIVideoCache.TryGetValue(videoPath, out cacheItem) && cacheItem.IsDataLoaded != true)
                    {
                        LoadVideosFile(videoPath, cacheItem, maxDimension: 100);
                    }
                    else
                    {
                        Console.WriteLine("Video selected: " + videoPath);
                    }
                }
                else
                {
                    VideoData? cacheItem;
                    if (chioneLCDMain._LcdUIVideoCache.TryGetValue(videoPath, out cacheItem) && cacheItem.IsDataLoaded != true)
                    {
                        LoadVideosFile(videoPath, cacheItem, maxDimension: 100);
                    }
                    else
                    {
                        Console.WriteLine("Video selected: " + videoPath);
                    }
                }
            }
        }                

        /// <summary>
        /// Builds one tile: an outer RadioButton tagged with the path, holding an 88x88 Grid with
        /// the image and an inner RadioButton. The inner button's style marks it as delete,
        /// no-delete or lock. A value of 1 for i wires the image handlers, and 2 wires the video
        /// handlers.
        /// </summary>
        private void AddBackgroundTile(UniformGrid u, Image image, int i, string Pn, bool b = false)
        {
            // 創建背景
            RadioButton R = new RadioButton();
            R.Style = (Style)FindResource("RadioButton-LCD-LISTImage");
            R.Tag = Pn;
            // bl is true when "Default_" appears anywhere in the full path, including a folder
            // name, which gives the inner button the DeleteNull style.
            bool bl = !(Pn.IndexOf("Default_") == -1);
            if (i == 1)
            {
                R.Click += RadioButton_Click_BkImg;
                R.MouseDoubleClick += RadioButton_DoubleClick_BkImg;
            }
            if (i == 2)
            {
                R.Click += RadioButton_Click_BkMp4;
                R.MouseDoubleClick += RadioButton_DoubleClick_BkMp4;
            }

            // 創建刪除按鈕
            RadioButton newRBT = new RadioButton();
            newRBT.Style = (Style)FindResource("RadioButton-LCD-LISTImageDelete");
            newRBT.Tag = Pn;
            if (bl)
            {
                newRBT.Style = (Style)FindResource("RadioButton-LCD-LISTImageDeleteNull");
            }
            // The lock test runs after the Default_ test, so a default file that is the current
            // background shows the lock style. The comparison is trimmed and case-insensitive.
            if (newRBT.Tag.ToString().Trim().Equals(UsrBackPath.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                newRBT.Style = (Style)FindResource("RadioButton-LCD-LISTImageLock");
                // radioButtonOd is shared with Button_Click_Apply and SetTileLockState. The != R
                // tests below hold for every tile except the one just recorded, so only the
                // current background's inner button gets no delete handler.
                radioButtonOd = R;
            }
            // Default_ tiles still get a delete handler here; the delete methods themselves refuse
            // file names starting with "Default_".
            if (i == 1 && radioButtonOd != R)
            {
                newRBT.Click += RadioButton_Click_DeleteImg;
            }
            if (i == 2 && radioButtonOd != R)
            {
                newRBT.Click += RadioButton_Click_DeleteMp4;
            }

            // Every tile's image sends left-button releases to Image_Click with the tile's path,
            // whatever i is.
            image.MouseLeftButtonUp += (sender, e) => Image_Click(sender, e, Pn);
            image.HorizontalAlignment = HorizontalAlignment.Center;
            image.VerticalAlignment = VerticalAlignment.Center;
            image.Stretch = Stretch.Uniform;
            // With Uniform stretch, the 80-pixel limits keep the thumbnail inside the 88x88 Grid,
            // leaving at least 4 pixels per side.
            image.MaxWidth = 80;
            image.MaxHeight = 80;

            // 創建一個 Grid 並將 Image 作為 Children 添加
            Grid g = new Grid();
            g.Width = 88;
            g.Height = 88;
            g.Children.Add(image);
            // The inner button is added after the image, so it is drawn on top of the image in the
            // same Grid cell.
            g.Children.Add(newRBT);
            R.Content = g;
            // A tooltip already supplied through the applied style is kept; otherwise the bare
            // file name is shown.
            if (String.IsNullOrEmpty(R.ToolTip?.ToString()))
            {
                R.ToolTip = "Filename: " + Path.GetFileName(Pn);
            }
            u.Children.Add(R);
        }

        /// <summary>
        /// Copies the clicked swatch's brush into the preview rectangle and sets the three sliders
        /// to its red, green and blue bytes.
        /// </summary>
        private void RadioButtonColorBlock_Click(Object sender, RoutedEventArgs e)
        {
            // 獲取點擊的 RadioButtonColorBlock 的背景色
            var radioButton = (SELLANOR.Themes.RadioButtonColorBlock)sender;
            var selectedColor = radioButton.Background as SolidColorBrush;

            RectangleInfor_RGB.Fill = selectedColor;

            SliderInfor_R.Value = selectedColor.Color.R;
            SliderInfor_G.Value = selectedColor.Color.G;
            SliderInfor_B.Value = selectedColor.Color.B;
        }

        /// <summary>
        /// Needs a selected tile in radioButtonNw. It moves the lock from the old tile to the new
        /// one, plays the background, stores the path and sort into usrDataS1 to usrDataS4 for
        /// DataTheme_No, and writes the settings file. A theme number outside 1 to 4 stores nothing
        /// but still writes the file.
        /// </summary>
        private void Button_Click_Apply(object sender, RoutedEventArgs e)
        {
            if (radioButtonNw is null)
                return;
            // The old tile is unlocked before the new one is locked. If both are the same tile,
            // the (1) call is followed by (2), and it ends up locked.
            if (!(radioButtonOd is null))
                SetTileLockState(radioButtonOd, 1);
            SetTileLockState(radioButtonNw, 2);
            radioButtonOd = radioButtonNw;

            string s = radioButtonOd.Tag.ToString();
            Console.WriteLine("radioButtonOd " + s);

            // 单击背景管理器列表左上角标记的位置时应用界面背景
            PlayBGFile(s, nLCDDisplayWidth, nLCDDisplayHeight);

            // ToLower makes the test case-insensitive: "clip.MP4" gives sort 2, and "photo.png"
            // gives 1.
            int n = Path.GetExtension(s).ToLower().Equals(".mp4") ? 2 : 1;
            if (DataTheme_No == 1)
            {
                classDisplay.usrDataS1.UsrBackSort = n;
                classDisplay.usrDataS1.UsrBackPath = s;
            }
            else if (DataTheme_No == 2)
            {
                classDisplay.usrDataS2.UsrBackSort = n;
                classDisplay.usrDataS2.UsrBackPath = s;
            }
            else if (DataTheme_No == 3)
            {
                classDisplay.usrDataS3.UsrBackSort = n;
                classDisplay.usrDataS3.UsrBackPath = s;
            }
            else if (DataTheme_No == 4)
            {
                classDisplay.usrDataS4.UsrBackSort = n;
                classDisplay.usrDataS4.UsrBackPath = s;
            }

            FileWrite(UsrFile, classDisplay);
        }

        /// <summary>
        /// With i = 1, unchecks the tile and restores the delete style and handler, or DeleteNull
        /// for default paths. With i = 2, the else branch first unchecks the tile, then the lock
        /// style replaces DeleteNull and a delete handler is removed.
        /// </summary>
        public void SetTileLockState(RadioButton R, int i)
        {
            // Here "Default" is matched without the underscore, a broader test than in AddBackgroundTile.
            bool bl = !(R.Tag.ToString().IndexOf("Default") == -1);
            Grid G = (Grid)R.Content;
            if (G is null || G.Children.Count <= 1)
                return;
            // The second child of the tile's Grid is taken as the delete button, following the
            // order AddBackgroundTile adds them.
            RadioButton R1 = (RadioButton)G.Children[1];
            if (i == 1 & !bl)
            {
                R.IsChecked = false;
                R1.Style = (Style)FindResource("RadioButton-LCD-LISTImageDelete");
                if (Path.GetExtension(R.Tag.ToString()).ToLower().Equals(".mp4"))
                {
                    // Removing before adding leaves exactly one subscription, because -= does
                    // nothing when the handler is absent. Without it, repeated unlocks would stack
                    // handlers so one click runs the delete several times.
                    R1.Click -= RadioButton_Click_DeleteMp4;
                    R1.Click += RadioButton_Click_DeleteMp4;
                }
                else
                {
                    R1.Click -= RadioButton_Click_DeleteImg;
                    R1.Click += RadioButton_Click_DeleteImg;
                }
            }
            else
            {
                R.IsChecked = false;
                R1.Style = (Style)FindResource("RadioButton-LCD-LISTImageDeleteNull");
            }
            if (i == 2)
            {
                R1.Style = (Style)FindResource("RadioButton-LCD-LISTImageLock");
                // BkInt comes from the most recent tile click handler, not from this tile's
                // extension, and it decides which delete handler is removed.
                if (BkInt == 1)
                {
                    R1.Click -= RadioButton_Click_DeleteImg;
                }
                if (BkInt == 2)
                {
                    R1.Click -= RadioButton_Click_DeleteMp4;
                }
            }
        }

        /// <summary>
        /// A single click only records the selected tile and its kind; nothing is applied until
        /// Button_Click_Apply runs.
        /// </summary>
        private void RadioButton_Click_BkImg(object sender, RoutedEventArgs e)
        {
            BkInt = 1;
            radioButtonNw = (RadioButton)sender;
        }
        private void RadioButton_Click_BkMp4(object sender, RoutedEventArgs e)
        {
            BkInt = 2;
            radioButtonNw = (RadioButton)sender;
        }
        /// <summary>
        /// A double click records the selection and applies it at once. Button_Click_Apply never
        /// reads its sender or event args, so null is passed for both.
        /// </summary>
        private void RadioButton_DoubleClick_BkImg(object sender, RoutedEventArgs e)
        {
            BkInt = 1;
            radioButtonNw = (RadioButton)sender;
            Button_Click_Apply(null, null);
        }
        private void RadioButton_DoubleClick_BkMp4(object sender, RoutedEventArgs e)
        {
            BkInt = 2;
            radioButtonNw = (RadioButton)sender;
            Button_Click_Apply(null, null);
        }

        /// <summary>
        /// The sender is the inner button, whose Tag holds the same path as its tile. Unless the
        /// name starts with "Default_", this deletes the file, clears the image grid and rebuilds
        /// it through FindPage_Img.
        /// </summary>
        public void RadioButton_Click_DeleteImg(object sender, RoutedEventArgs e)
        {
            // 获取触发事件的 RadioButton
            var clickedRadioButton = sender as RadioButton;
            string s = clickedRadioButton.Tag.ToString();
            // Only the file name is tested here, so "Default_" in a folder name does not protect a
            // file, unlike the whole-path style test in AddBackgroundTile.
            if (!(Path.GetFileName(s).StartsWith("Default_")))
            {
                imageFiles = new string[0];
                UniformGrid_Img.Children.Clear();
                Console.WriteLine("DeleteImg " + s);
                File.Delete(s);
                FindPage_Img();
            }
        }

        public void RadioButton_Click_DeleteMp4(object sender, RoutedEventArgs e)
        {
            // 获取触发事件的 RadioButton
            var clickedRadioButton = sender as RadioButton;
            string s = clickedRadioButton.Tag.ToString();
            if (!(Path.GetFileName(s).StartsWith("Default_")))
            {
                mp4Files = new string[0];
                UniformGrid_Mp4.Children.Clear();
                Console.WriteLine("DeleteMp4 " + s);
                File.Delete(s);
                FindPage_Mp4();
            }
        }

        public void Hook(int page, int api, long id)
        {
        }

        /// <summary>
        /// Finds the InformationUi_List item matching the saved device and sensor, whose DriveName
        /// equals the saved name. It then selects that item's button, fills the text and colour
        /// controls and scrolls to it. With no match, index 0 is set to "None" in white.
        /// </summary>
        private void SetInforNo(UsrData usrData)
        {
            int currentDeviceVar = usrData.InforDEVICE;
            int currentSensorVar = usrData.InforSENSOR;
            string name = usrData.InforName;
            
            // 系统设备名称
            foreach (var item in InformationUi_List)
            {
                if (currentDeviceVar == item.Devices && currentSensorVar == item.Sensors)
                {
                    if (name == null)
                    {
                        if (item.DriveName != null)
                        {
                            name = item.DriveName;
                        }
                        else
                        {
                            name = "---";
                        }
                    }

                    // A null InforName is resolved from the first device/sensor match and kept for
                    // later items. If that item's DriveName is null, name becomes "---", which
                    // equals no DriveName.
                    if (name.Equals(item.DriveName))
                    {
                        SetUiInfor(item.No, usrData.Title, usrData.R, usrData.G, usrData.B);

                        // 更新资料时 调整滚轴位置至最近位置 (45 為 單行數值 即捲動一行)
                        int n = 45 * (item.No / 3);
                        if (n <= 0)
                            n = 1;

                        ScrollViewer_Infor.ScrollToVerticalOffset(n);
                        return;
                    }
                }
            }

            // 如果沒有掃描到硬體設備則給預設值 None
            SetUiInfor(0, "None", 255, 255, 255);
           
            // 改變當前系統名稱
            void SetUiInfor(int i, string s, byte r, byte g, byte h)
            {
                // 安全性檢查
                if (i < 0 || i >= UniformGridCpuId_Data.Children.Count)
                {
                    // An out-of-range index leaves all controls and InformationUi_List_No
                    // unchanged.
                    Console.WriteLine($"Error: Index {i} is out of range. Valid range is 0 to {UniformGridCpuId_Data.Children.Count - 1}.");
                    return;
                }

                ((RadioButton)UniformGridCpuId_Data.Children[i]).IsChecked = true;
                TextBox_Infor.Text = s;
                SliderInfor_R.Value = r;
                TextBoxInfor_R.Text = r.ToString();
                SliderInfor_G.Value = g;
                TextBoxInfor_G.Text = g.ToString();
                SliderInfor_B.Value = h;
                TextBoxInfor_B.Text = h.ToString();
                InformationUi_List_No = i;

                if (InformationUi_List.Count > 0)
                {
                    // The selected list item's UiName is set to the same text shown in
                    // TextBox_Infor.
                    InformationUi_List[i].UiName = s;
                }
            }
        }
          
        /// <summary>
        /// Tick runs on the UI thread every 2 seconds. StopClock sets the field to null, so a start
        /// after a stop builds a new timer with a single Tick subscription.
        /// </summary>
        private void StartClock()
        {
            if (clockTimer == null)
            {
                clockTimer = new System.Windows.Threading.DispatcherTimer();
            }
            clockTimer.Interval = TimeSpan.FromSeconds(2);
            clockTimer.Tick += ClockTimer_Tick;
            // Clearing the busy flag lets the first tick do its work even if a previous run left
            // the flag set.
            bBusyProcess = false;
            clockTimer.Start();
        }
        /// <summary>
        /// Stops both the clock timer and MediaTimer and sets both fields to null, so later null
        /// checks see them as stopped.
        /// </summary>
        private void StopClock()
        {
            if (clockTimer != null)
            {
                clockTimer.Stop();
                clockTimer = null;
            }

            if (MediaTimer != null)
            {
                MediaTimer.Stop();
                MediaTimer = null;
            }
            bBusyProcess = false;
        }

        public void CpuId_Start()
        {
            StartClock();
        }
        public void CpuId_Pause()
        {
            // Pause and resume only toggle pauseEvent; the clock timer keeps ticking.
            pauseEvent.Reset(); // 暂停读取
        }
        public void CpuId_Resume()
        {
             pauseEvent.Set(); // 恢复读取
        }
        public void CpuId_Stop()
        {
            // Stopping signals stopEvent and resets ApiNo to 0, but it leaves the clock timer
            // running.
            stopEvent.Set(); // 停止读取
            ApiNo = 0;
        }
        private void ClockTimer_Tick(object? sender, EventArgs e)
        {
            // While the flag is set, further ticks return at once instead of starting another run.
            if (bBusyProcess == true)
            {
                return;
            }
            bBusyProcess = true;

            if (_messenger != null)
            {
                // Work is requested only while Status() is true and fewer than two messages are
                // queued. A queue count of 2 skips this tick.
                if ((_messenger.Status() == true) && (_messenger.GetQueueCount() < 2))
                {
                    Thread_FanIDxAll();
                }
            }

            bBusyProcess = false;
        }

        private void OnLanguageChanged(string newLanguage)
        {
            // 呼叫更新UI的方法   
            UpdateUiWithLocalizedStrings();
        }
    }
}
