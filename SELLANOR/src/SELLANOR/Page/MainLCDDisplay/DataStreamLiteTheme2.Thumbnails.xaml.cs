/*
 * Manages the background picker on this LCD theme page and a few sensor-panel helpers. A chosen
 * image or video is checked for size, passed through a conversion dialog and copied into the
 * current image or video folder. Two uniform grids of thumbnail tiles are filled from those
 * folders, using path-keyed caches so entries that already loaded their thumbnails are reused on a
 * refill. Video thumbnails are made by opening the file in a MediaPlayer, seeking to the middle
 * and rendering one frame; image thumbnails are decoded at reduced size. Each tile is a
 * RadioButton whose Tag holds its file path: a click stores it in radioButtonNw, and Apply moves
 * the lock icon from radioButtonOd to it, plays it and saves it in the active theme's user data.
 * The rest selects the saved sensor entry in the info list and runs a two-second timer that calls
 * Thread_FanIDxAll.
 */
using System;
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
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using SELLANOR.Common;
using GallaRo;
using GarraDor;
using SELLANOR.Themes;
using OpenFileDialog = System.Windows.Forms.OpenFileDialog;
using SortSets = System.Collections.Generic.HashSet<string>;
using DalsaVio;

namespace SELLANOR.Page.MainLCDDisplay
{
    //LCD Display2
    public partial class DataStreamLiteTheme2 : UserControl
    {
        /// <summary>
        /// Runs the whole import: pick a file, remember its folder, reject oversized files,
        /// convert, then copy and tile the result. Only an .mp4 result becomes a video tile and
        /// only a .jpg, .jpeg, .png or .bmp result becomes an image tile; a result with any other
        /// extension gets no tile.
        /// </summary>
        private void OpenFile_Back(string s = "")
        {
            //Open sata file
            void Mp4T()
            {
            }
            // The default "" leaves MyPictures unchanged as the dialog's start folder; a null
            // argument is not accepted because Length is read directly.
            if (s.Length > 0)
            {
                MyPictures = s;
            }
            // Shared with the local Add_Mp4Img, which reads it at call time, so it must already
            // hold the converted output path when that function runs.
            string filePath = string.Empty;
            // n == 2 files the copy as a video, any other value as an image. The name is a "v" or
            // "p" prefix plus a yyyyMMddHHmmss stamp and the source extension, and the copy
            // overwrites any file of the same name, so two imports of the same kind within one
            // second share a name.
            void Add_Mp4Img(int n)
            {
                string destFilePath = "";
                string folder = (n == 2 ? _VideoPath_now : _ImagePath_now);
                GACommonMedia.EnsureDirectoryExists(folder);
                DateTime dateTime = DateTime.Now;
                string fileName = (n == 2) ? ("v" + dateTime.ToString("yyyyMMddHHmmss")) : ("p" + dateTime.ToString("yyyyMMddHHmmss"));
                try
                {
                    if (!Directory.Exists(folder))
                    {
                        Directory.CreateDirectory(folder);
                    }
                    // filePath is the converter's output here, so the copy keeps the converted
                    // file's extension rather than the originally chosen one.
                    string e = Path.GetExtension(filePath);
                    destFilePath = Path.Combine(folder, fileName + e);
                    // If the copy fails, the import of this file stops in the catch below, so
                    // no thumbnail is made for a file that was not copied.
                    System.IO.File.Copy(filePath, destFilePath, true);
                    Console.WriteLine("Image copied successfully.");
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error: " + ex.Message);
                    return;
                }

                // Selects the matching tab so the new tile is on the visible page.
                if (n == 2)
                {
                    TabItem_BkMp4.IsSelected = true;
                    Mp4T();
                }
                else
                {
                    TabItem_BkImg.IsSelected = true;
                }
                // Only images get a decoded Source; a video tile is created with an Image that has
                // no Source.
                Image image = new Image();
                if (n == 1)
                {
                    BitmapImage bitmapImage = new BitmapImage();
                    bitmapImage.BeginInit();
                    // OnLoad reads the whole file during EndInit and releases it, so this tile
                    // does not keep the copied file open when it is later deleted.
                    bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                    bitmapImage.UriSource = new Uri(destFilePath);
                    bitmapImage.EndInit();
                    image.Source = bitmapImage;
                }
                if (n == 2)
                {
                    AddBackgroundTile(UniformGrid_Mp4, image, 2, destFilePath);
                }
                else
                {
                    AddBackgroundTile(UniformGrid_Img, image, 1, destFilePath);
                }
            }

            string extension = string.Empty;
            // The using block disposes the WinForms dialog after the selection is handled, on both
            // the accept and the cancel path.
            using (OpenFileDialog openFileDialog = new OpenFileDialog())
            {
                openFileDialog.InitialDirectory = MyPictures;
                openFileDialog.Filter = DialogOpenFile_Image;
                if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    filePath = openFileDialog.FileName;  //get file path
                    // Lower-casing makes every extension test below case-insensitive, e.g.
                    // "CLIP.MP4" yields ".mp4".
                    extension = Path.GetExtension(filePath).ToLower();
                    if (filePath != null)
                    {
                        // 檢查是否是文件路徑
                        if (Path.HasExtension(filePath))  // 檢查是否是文件路徑
                        {
                            //獲取文件的目錄部分
                            strImageVideoFolder = Path.GetDirectoryName(filePath);
                        }
                        else
                        {
                            strImageVideoFolder = filePath;
                        }
                    }
                    // Saved right after selection, before the size check and conversion, so the
                    // folder is kept even when the file is then rejected or the conversion is
                    // cancelled.
                    settingsManager.SetStringValue("ImageVideoFolder", strImageVideoFolder);

                    long fileSize = 0;
                    //Check file size before process
                    try
                    {
                        // The stream is opened only to read Length; an IOException, which includes
                        // a missing file, ends the import with a console message only.
                        using (FileStream file = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                        {
                            fileSize = file.Length;
                            Console.WriteLine(string.Format("{0} fileSize:{1}", filePath, fileSize));
                        }
                        // The comparison is strictly greater, so a file exactly MaxConvertFileSize
                        // bytes long passes; the limit applies to images as well as videos.
                        if (fileSize > MaxConvertFileSize)
                        {
                            MessageBox.Show(OEMManager.Current.APP_NAME + ": Failed to load video: Too large");
                            return;
                        }
                    }
                    catch (IOException ioEx)
                    {
                        Console.WriteLine($"{OEMManager.Current.APP_NAME}: An IO exception has been thrown!");
                        Console.WriteLine(ioEx.ToString());
                        return;
                    }

                    if (extension.Equals(".jpg") || extension.Equals(".jpeg")
                        || extension.Equals(".png") || extension.Equals(".bmp") || extension.Equals(".gif") || extension.Equals(".mp4") || extension.Equals(".mov") || extension.Equals(".avi"))
                    {
                        // Called with 3 before the dialog and with 4 on each exit after it (cancel
                        // or normal end); the earlier returns happen before 3, so they need no
                        // matching 4.
                        SetOpen_Brightness_Rotation(3);
                        ConvertDialog converter = new ConvertDialog();
                        converter.DevicePID = strUSB_pid;
                        converter.InputFilePath = filePath;
                        converter.OutputFolderPath = null;
                        // 设置初始属性
                        converter.ApplyInitialSettings();

                        // Subscribed before ShowDialog so the handler sees clicks made while the
                        // dialog runs modally.
                        converter.DoneClicked += Dialog_DoneClicked;
                        //Open the file and convert the file to a new size
                        System.Windows.Window window = System.Windows.Window.GetWindow(this);
                        if (window != null)
                        {
                            converter.Owner = window;
                            converter.WindowStartupLocation = WindowStartupLocation.Manual;
                            // Centers the dialog over the owner, e.g. owner Left 100 and Width
                            // 1000 with dialog Width 400 gives 100 + (1000 − 400) / 2 = 400.
                            converter.Left = window.Left + (window.Width - converter.Width) / 2;
                            converter.Top = window.Top + (window.Height - converter.Height) / 2;
                        }
                        // Only a true result continues, with filePath and extension replaced by
                        // the converter's output; false or null ends the import after calling
                        // SetOpen_Brightness_Rotation(4).
                        if (converter.ShowDialog() == true)
                        {
                            filePath = converter.OutputFileName;
                            extension = Path.GetExtension(filePath).ToLower();
                        }
                        else
                        {
                            SetOpen_Brightness_Rotation(4);
                            return;
                        }
                    }
                    //Create mp4 bk
                    if (extension.Equals(".mp4"))
                    {
                        // Both branches call VideoThumbnailList right after adding the new tile.
                        Add_Mp4Img(2);
                        VideoThumbnailList();
                    }
                    //Create png,jpg bk
                    else if (extension.Equals(".jpg") || extension.Equals(".jpeg") || extension.Equals(".png") || extension.Equals(".bmp"))
                    {
                        Add_Mp4Img(1);
                        VideoThumbnailList();
                    }
                    Console.WriteLine("OpenFile_Back filePath " + filePath);
                    Console.WriteLine("OpenFile_Back extension " + extension);
                    SetOpen_Brightness_Rotation(4);
                }
            }
        }

        /// <summary>
        /// Counts cache entries and those with IsDataLoaded set, e.g. five entries with three
        /// loaded gives (5, 3); an empty cache returns (0, 0) without scanning.
        /// </summary>
        private (int TotalCount, int LoadedCount) GetVideoCacheStatistics(Dictionary<string, VideoData> videoCache)
        {
            int totalCount = videoCache.Count;
            if (totalCount == 0)
            {
                return (0, 0);
            }
            int loadedCount = videoCache.Values.Count(videoData => videoData.IsDataLoaded);
            return (totalCount, loadedCount);
        }

        //Create all video thumbnails
        private async void StartCreateVideoThumbnailList(string folderPath, ObservableCollection<VideoData> videoCollection, Dictionary<string, VideoData> videoCache)
        {
            //Clear the content of videoCollection
            List<string> files = Directory.EnumerateFiles(folderPath, "*.mp4", SearchOption.TopDirectoryOnly) //only find top folder
                     .ToList();
            // The *.mp4 list was already taken from the top folder only, on the calling thread;
            // the collection and grid are then cleared on the dispatcher before any tile is added,
            // so a refill starts from an empty grid.
            await this.Dispatcher.InvokeAsync(() =>
            {
                videoCollection.Clear();
                UniformGrid_Mp4.Children.Clear();
            });
            Console.WriteLine($"{OEMManager.Current.APP_NAME}: StartCreateVideoThumbnailList() :Find:{folderPath} : count: {files.Count}");
            foreach (var file in files)
            {
                long fileSize;
                try
                {
                    // A file whose size cannot be read is skipped without a cache entry.
                    fileSize = new FileInfo(file).Length;
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"{OEMManager.Current.APP_NAME}: Failed to get file size: {file} : {ex.Message}");
                    continue;
                }
                // Files above MaxPlayVideoFileSize never enter the cache; the log shows whole
                // megabytes, e.g. 25,165,824 bytes prints 24 MB.
                if (fileSize > MaxPlayVideoFileSize)
                {
                    Console.WriteLine($"{OEMManager.Current.APP_NAME}: Skip large video (>20MB) in thumbnail list: {file} ({fileSize / 1024 / 1024} MB)");
                    continue;
                }
                // Check resolution from the file directly before checking cache
                if (!GACommonMedia.TryGetVideoInfo(file, out int vidW, out int vidH, out TimeSpan vidDur) || vidW > 1200 || vidH > 540)
                {
                    // Skips files whose video info cannot be read or that exceed 1200 wide or 540
                    // high; the limits are inclusive, so 960x540 is kept while 1920x1080 is
                    // skipped.
                    continue;
                }
                // Real-time check if thumbnail generation is still needed
                if (!videoCache.TryGetValue(file, out VideoData videoData))
                {
                    // New entries start unloaded and stay in the cache across refills, so a later
                    // call can reuse the thumbnail once it has loaded.
                    videoData = new VideoData
                    {
                        VideoPath = file,
                        IsDataLoaded = false
                    };
                    videoCache[file] = videoData;
                }
                // FileSize is refreshed on every pass, also for entries that were already cached.
                videoData.FileSize = fileSize;
                if (!videoCache[file].IsDataLoaded)
                {
                    // An unloaded entry gets a placeholder tile. LoadVideosFile fills only the
                    // cache entry, not this tile, so the real frame becomes a tile on a later
                    // refill through the cached branch.
                    Image _MyPicturesImageVDO = new Image
                    {
                        Source = new BitmapImage(new Uri("pack://application:,,,/Img/Common/VDO_placeholder.png"))
                    };
                    AddBackgroundTile(UniformGrid_Mp4, _MyPicturesImageVDO, 2, file);
                }
                await this.Dispatcher.InvokeAsync(() =>
                {
                    // Every entry that passed the filters is added to the collection, whether or
                    // not its thumbnail has loaded.
                    videoCollection.Add(videoData);
                });
                //Check the cache to see if the thumbnail already exists
                if (!videoCache[file].IsDataLoaded)
                {
                    // Load the video safely
                    LoadVideosFile(file, videoCache[file], 100);
                    // LoadVideosFile returns as soon as playback starts, and the result arrives
                    // later in its MediaOpened handler; this delay spaces out the start of each
                    // player.
                    await Task.Delay(360);
                }
                else
                {
                    // Set the image from the thumbnail in the cache
                    Image _MyPicturesImageVDO = new Image
                    {
                        Source = videoCache[file].Thumbnail
                    };
                    // A loaded entry goes straight to a tile built from its cached thumbnail
                    // frame.
                    AddBackgroundTile(UniformGrid_Mp4, _MyPicturesImageVDO, 2, file);
                }
            }

            // Check if video thumbnail cache needs reloading
            var (totalCount, loadedCount) = GetVideoCacheStatistics(videoCache);
            // These counts are taken right after the loop, so thumbnails started moments earlier
            // may still be pending and count as not loaded.
            Console.WriteLine($"{OEMManager.Current.APP_NAME}: GetVideoCacheStatistics(): {strMainName}: totalCount:{totalCount} : loadedCount: {loadedCount}");

            // Trigger cache reload if total count is more than loaded count
            if (totalCount > loadedCount)
            {
                // The retry method is async void and returns at its first await, so the second
                // count below reflects the cache before the retries have finished.
                ReloadNoIsDataLoadedVideoCache(videoCache);
                var (newTotalCount, newLoadedCount) = GetVideoCacheStatistics(videoCache);
                Console.WriteLine($"{OEMManager.Current.APP_NAME}: GetVideoCacheStatistics(): {strMainName}: totalCount:{newTotalCount} : loadedCount: {newLoadedCount}");
            }
        }

        //Print the data of every cached video
        private void EnumerateVideoCache(Dictionary<string, VideoData> videoCache)
        {
            // Prints one entry per cached video; unloaded entries show the default dimensions and
            // duration.
            foreach (var entry in videoCache)
            {
                string videoPath = entry.Key;
                VideoData videoData = entry.Value;

                Console.WriteLine("File: " + videoPath);
                Console.WriteLine($"  Dimensions: {videoData.Dimensions.Width}x{videoData.Dimensions.Height}");
                Console.WriteLine($"  Duration: {videoData.Duration}");
                Console.WriteLine($"  IsDataLoaded: {videoData.IsDataLoaded}");
            }
        }

        //Retry loading video thumbnails that failed to load
        private async void ReloadNoIsDataLoadedVideoCache(Dictionary<string, VideoData> videoCache)
        {
            // ToList takes a snapshot so the loop enumerates a fixed set even if the cache
            // dictionary changes during the awaits.
            foreach (var entry in videoCache.ToList())
            {
                string videoPath = entry.Key;
                VideoData videoData = entry.Value;

                // Check if IsDataLoaded is false
                if (!videoData.IsDataLoaded)
                {
                    //Retrieve the cached video data
                    Console.WriteLine($"{OEMManager.Current.APP_NAME}: ReloadNoIsDataLoadedVideoCache({videoPath}) : ({videoData.Dimensions.Width}x{videoData.Dimensions.Height} / {videoData.Duration})");
                    LoadVideosFile(videoPath, videoData, 100);
                    // Only unloaded entries are retried, one second apart; each call again just
                    // starts a player and returns.
                    await Task.Delay(1000);
                }
            }
        }

        //Capture the frame at the given position
        private async Task<RenderTargetBitmap> GetFrameAtPositionAsync(System.Windows.Media.MediaPlayer mediaPlayer, double positionInMilliseconds)
        {
            // Relies on a fixed 200 ms wait after setting Position for the player to show the
            // frame at that point.
            mediaPlayer.Position = TimeSpan.FromMilliseconds(positionInMilliseconds);
            await Task.Delay(200);

            int width = mediaPlayer.NaturalVideoWidth;
            int height = mediaPlayer.NaturalVideoHeight;
            // The bitmap matches the natural video size at 96 DPI, so one unit is one pixel, e.g.
            // a 960x540 video gives a 960x540 bitmap.
            var renderTargetBitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Default);

            var drawingVisual = new DrawingVisual();
            using (var drawingContext = drawingVisual.RenderOpen())
            {
                // DrawVideo records the player's current frame into the visual, which Render then
                // rasterizes.
                drawingContext.DrawVideo(mediaPlayer, new Rect(0, 0, width, height));
            }

            renderTargetBitmap.Render(drawingVisual);
            // A frozen bitmap can be read from any thread and can no longer be changed.
            renderTargetBitmap.Freeze();
            return renderTargetBitmap;
        }
        /// <summary>
        /// Starts loading and returns at once; a missing file is only logged and leaves the entry
        /// unloaded. maxDimension only sets the Dimensions stored in the entry, while Thumbnail
        /// keeps the full-size frame.
        /// </summary>
        private void LoadVideosFile(string filePath, VideoData videoCacheItem, int maxDimension = 100)
        {
            if (!File.Exists(filePath))
            {
                Console.WriteLine($"{OEMManager.Current.APP_NAME}: File not found.");
                return;
            }

            var mediaPlayer = new System.Windows.Media.MediaPlayer();
            mediaPlayer.Open(new Uri(filePath, UriKind.Absolute));

            // Use async/await pattern with proper error handling
            mediaPlayer.MediaOpened += async (s, e) =>
            {
                try
                {
                    // Waits in 50 ms steps until the player reports a non-zero video size, because
                    // the frame bitmap is sized from these values.
                    while (mediaPlayer.NaturalVideoWidth == 0 || mediaPlayer.NaturalVideoHeight == 0)
                    {
                        await Task.Delay(50);
                    }

                    // A clip without a known duration uses zero, so the frame is taken at the
                    // start; a 10-second clip is sampled at 5,000 ms.
                    var duration = mediaPlayer.NaturalDuration.HasTimeSpan ? mediaPlayer.NaturalDuration.TimeSpan : TimeSpan.Zero;
                    var middlePosition = duration.TotalMilliseconds / 2;

                    var renderTargetBitmap = await GetFrameAtPositionAsync(mediaPlayer, middlePosition);
                    if (renderTargetBitmap != null)
                    {
                        int originalWidth = renderTargetBitmap.PixelWidth;
                        int originalHeight = renderTargetBitmap.PixelHeight;
                        // Fits the frame inside a maxDimension square, e.g. 960x540 with 100 gives
                        // min(0.104, 0.185) = 0.104 and 100x56 after truncation.
                        var scale = Math.Min((double)maxDimension / originalWidth, (double)maxDimension / originalHeight);
                        var newWidth = (int)(originalWidth * scale);
                        var newHeight = (int)(originalHeight * scale);

                        // Save the thumbnail in the cache   
                        videoCacheItem.Thumbnail = ConvertRenderTargetBitmapToBitmapImage(renderTargetBitmap);
                        // Dimensions records the scaled size even though Thumbnail holds the
                        // unscaled frame.
                        videoCacheItem.Dimensions = (newWidth, newHeight);
                        videoCacheItem.Duration = duration;
                        // Set last, so any code that sees IsDataLoaded true also finds Thumbnail,
                        // Dimensions and Duration filled.
                        videoCacheItem.IsDataLoaded = true;
                        Console.WriteLine($"{OEMManager.Current.APP_NAME}: LoadVideosFile({filePath}) : Success to get video data ({newWidth}x{newHeight} / {duration})");
                        // On success the player is stopped and closed on the dispatcher; errors
                        // while doing so are ignored.
                        await this.Dispatcher.InvokeAsync(() =>
                        {
                            try
                            {
                                mediaPlayer.Stop();
                                mediaPlayer.Close();
                            }
                            catch
                            {
                                // Ignore cleanup errors
                            }
                            mediaPlayer = null;
                        });
                    }
                }
                catch (Exception ex)
                {
                    // On error the player is closed and the entry stays unloaded, so a later
                    // ReloadNoIsDataLoadedVideoCache pass picks it up again.
                    Console.WriteLine($"{OEMManager.Current.APP_NAME}: LoadVideosFile({filePath}) : MediaOpened error: {ex.Message}");
                    await this.Dispatcher.InvokeAsync(() => CleanupMediaPlayer(mediaPlayer));
                }
            };

            // 加入明確的錯誤處理
            mediaPlayer.MediaFailed += (s, e) =>
            {
                // A failed open is logged twice and closes the player; the cache entry keeps
                // IsDataLoaded false.
                Console.WriteLine($"{OEMManager.Current.APP_NAME}: Failed to load video: {e.ErrorException?.Message}");
                GACommonMedia.DebugOutput($"MediaPlayer Failed: {filePath} - {e.ErrorException?.Message}");
                this.Dispatcher.InvokeAsync(() => CleanupMediaPlayer(mediaPlayer));
            };

            mediaPlayer.Play();
        }

        //Convert to bitmap for Image controls
        private BitmapImage ConvertRenderTargetBitmapToBitmapImage(RenderTargetBitmap renderTargetBitmap)
        {
            // Encodes the frame to PNG in memory and decodes it as a BitmapImage; OnLoad reads the
            // stream during EndInit, which lets the using block dispose it before the image is
            // used.
            using (MemoryStream stream = new MemoryStream())
            {
                PngBitmapEncoder encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(renderTargetBitmap));
                encoder.Save(stream);
                stream.Position = 0;

                BitmapImage bitmapImage = new BitmapImage();
                bitmapImage.BeginInit();
                bitmapImage.StreamSource = stream;
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImage.EndInit();
                // Freezing makes the image readable from threads other than the one that built it.
                bitmapImage.Freeze(); // Freeze for better performance
                return bitmapImage;
            }
        }

        /// <summary>
        /// Called through the dispatcher from the player's failure and error paths.
        /// </summary>
        private void CleanupMediaPlayer(MediaPlayer mediaPlayer)
        {
            mediaPlayer.Close();
        }

        //Create all image thumbnails
        private async void StartCreateImageThumbnailList(string folderPath, ObservableCollection<ImageData> imageCollection, Dictionary<string, ImageData> imageCache)
        {
            // support multiple extensions
            string[] supportedExtensions = new string[] { "*.png", "*.jpg", "*.jpeg", "*.bmp" };

            // Runs on the thread pool with one top-folder search per pattern. Distinct drops
            // repeats, e.g. a .jpeg file returned by both the "*.jpeg" pattern and the
            // three-letter "*.jpg" pattern appears once.
            List<string> files = await Task.Run(() =>
            {
                var allFiles = new List<string>();
                foreach (string ext in supportedExtensions)
                {
                    allFiles.AddRange(Directory.EnumerateFiles(folderPath, ext, SearchOption.TopDirectoryOnly));
                }
                return allFiles.Distinct().ToList();
            });
            // The collection and grid are cleared on the dispatcher before placeholders are added.
            await this.Dispatcher.InvokeAsync(() =>
            {
                //clear items
                imageCollection.Clear();
                UniformGrid_Img.Children.Clear();
            });
            var stopwatchImg = Stopwatch.StartNew();
            Console.WriteLine($"ZUS CAST: Data: StartCreateImageThumbnailList: Found {files.Count} files in {folderPath}");
            // Preload placeholder image once
            BitmapImage placeholderImageSource = new BitmapImage(new Uri("pack://application:,,,/Img/Common/IMG_placeholder.png"));
            // Add returns false for a path it already holds, so each path gets only one collection
            // entry.
            SortSets processedFiles = new SortSets();

            // Initialize imageCollection with placeholders immediately for UI responsiveness
            foreach (var file in files)
            {
                if (processedFiles.Add(file))
                {
                    // New entries start unloaded with the shared placeholder; every placeholder is
                    // in the collection before any thumbnail is loaded.
                    if (!imageCache.TryGetValue(file, out ImageData imageData))
                    {
                        imageData = new ImageData { ImagePath = file, IsDataLoaded = false, Thumbnail = placeholderImageSource };
                        imageCache[file] = imageData;
                    }
                    // Update UI on the dispatcher
                    await this.Dispatcher.InvokeAsync(() =>
                    {
                        imageCollection.Add(imageData);
                    });
                }
            }

            // Create a thumbnail for each png file
            SemaphoreSlim semaphore = new SemaphoreSlim(5);
            // The semaphore allows at most five files at a time between WaitAsync and Release; the
            // finally block releases even when a file throws, so the count never leaks.
            await Task.WhenAll(files.Select(async file =>
            {
                await semaphore.WaitAsync();  //Limit concurrency
                try
                {
                    // Load actual thumbnails in background but update placeholder
                    if (!imageCache.TryGetValue(file, out ImageData imageData))
                    {
                        imageData = new ImageData
                        {
                            ImagePath = file,
                            IsDataLoaded = false,
                            Thumbnail = placeholderImageSource
                        };
                        imageCache[file] = imageData;
                        await this.Dispatcher.InvokeAsync(() =>
                        {
                            imageCollection.Add(imageData);
                        });
                    }
                    if (!imageCache[file].IsDataLoaded)
                    {
                        // LoadImageFile updates the cache entry object, which is the same object
                        // already placed in imageCollection when the entry was created here.
                        LoadImageFile(file, imageCache[file], 100);
                    }
                    else
                    {
                        // Update existing entry - find by ImagePath instead of direct cast
                        await this.Dispatcher.InvokeAsync(() =>
                        {
                            // A loaded cache entry is matched to the collection item by ImagePath,
                            // and its thumbnail is copied over on the UI thread.
                            var existingItem = imageCollection.FirstOrDefault(x => x.ImagePath == file);
                            if (existingItem != null)
                            {
                                existingItem.Thumbnail = imageCache[file].Thumbnail;
                                existingItem.IsDataLoaded = true;
                            }
                        });
                    }
                }
                catch (Exception ex)
                {
                    // A failure on one file is logged and does not stop the other files.
                    Console.WriteLine($"ZUS CAST: Data: Error processing image {file}: {ex.Message}");
                }
                finally
                {
                    semaphore.Release();
                }
            }));
            // The measured time covers the placeholder pass and all thumbnail loads.
            stopwatchImg.Stop();
            Console.WriteLine($"ZUS CAST: Data: StartCreateImageThumbnailList: Execution time: {stopwatchImg.ElapsedMilliseconds} Milliseconds");
        }

        //Processing to derive thumbnail file name: Image
        private void LoadImageFile(string filePath, ImageData imageCacheItem, int maxDimension = 80)
        {
            // Reads the full size first, then decodes the file at the scaled size. Callers here
            // pass 100 rather than the default 80; any failure is only logged and leaves the
            // placeholder and IsDataLoaded false.
            try
            {
                // Read the original dimensions
                int originalWidth, originalHeight;
                // FromFile keeps the file open until the image is disposed, and the using block
                // releases it before the WPF decode opens the file again.
                using (var originalImage = System.Drawing.Image.FromFile(filePath))
                {
                    originalWidth = originalImage.Width;
                    originalHeight = originalImage.Height;
                }

                // Calculate the new dimensions while preserving the aspect ratio
                double scale = Math.Min((double)maxDimension / originalWidth, (double)maxDimension / originalHeight);
                // For 1920x1080 with 100: scale = min(0.052, 0.093) = 0.052, giving 100x56 after
                // truncation.
                int newWidth = (int)(originalWidth * scale);
                int newHeight = (int)(originalHeight * scale);

                // Create WPF BitmapImage for display with resizing
                var thumbnail = new BitmapImage();
                thumbnail.BeginInit();
                thumbnail.UriSource = new Uri(filePath);
                thumbnail.CacheOption = BitmapCacheOption.OnLoad;
                thumbnail.CreateOptions = BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile;
                // Both decode sizes follow the same aspect ratio, so nothing is stretched; a
                // truncated zero, e.g. the height of a 1000x5 image, leaves that side unset and
                // WPF derives it from the other side.
                thumbnail.DecodePixelWidth = newWidth;
                thumbnail.DecodePixelHeight = newHeight;
                thumbnail.EndInit();
                // Frozen so the thumbnail can be used by the UI thread whatever thread decoded it.
                thumbnail.Freeze(); // Freeze for better performance

                imageCacheItem.Thumbnail = thumbnail;
                imageCacheItem.Dimensions = (newWidth, newHeight);
                // Set after Thumbnail and Dimensions, so an entry marked loaded already carries
                // its data.
                imageCacheItem.IsDataLoaded = true;
                Console.WriteLine($"{OEMManager.Current.APP_NAME}: LoadImageFile({filePath}) : Success to get image data ({newWidth}x{newHeight})");
                this.Dispatcher.InvokeAsync(() =>
                {
                });
            }
            catch (Exception ex)
            {
                Console.WriteLine($"{OEMManager.Current.APP_NAME}: LoadImageFile({filePath}) : Failed to load image: {ex.Message}");
                this.Dispatcher.Invoke(() =>
                {
                });
            }
        }

        private void UpdateTextBlockWithVideoPath(string fullPath)
        {
            CondensePath(fullPath, 36);
        }

        /// <summary>
        /// Keeps the first and last halfLength characters around "..."; with maxLength 36,
        /// halfLength is 16 and the result has 35 characters. A path of 36 characters or fewer is
        /// returned unchanged.
        /// </summary>
        private string CondensePath(string path, int maxLength)
        {
            if (path.Length <= maxLength)
            {
                return path;
            }

            int halfLength = (maxLength - 3) / 2; // Subtract 3 for "..."
            string start = path.Substring(0, halfLength);
            string end = path.Substring(path.Length - halfLength, halfLength);

            return start + "..." + end;
        }

        /// <summary>
        /// _Mode chooses the cache: 2 uses auraKKLCDMain's and 1 uses auraLite2LCDMain's; any other
        /// mode, or an empty path, does nothing. An unloaded entry starts a load and returns
        /// without logging the selection.
        /// </summary>
        private void Image_Click(object sender, MouseButtonEventArgs e, string videoPath)
        {
            // Load the video when clicked
            if (!string.IsNullOrEmpty(videoPath))
            {
                if (_Mode == 2)
                {
                    if (auraKKLCDMain._LcdUIVideoCache.TryGetValue(videoPath, out VideoData videoData))
                    {
                        // Check if data has not been loaded
                        if (!videoData.IsDataLoaded)
                        {
                            // Load the video safely
                            LoadVideosFile(videoPath, videoData);
                            return;
                        }
                    }
                    Console.WriteLine("Video selected: " + videoPath);
                }
                else
                    if (_Mode == 1)
                {
                    if (auraLite2LCDMain._LcdUIVideoCache.TryGetValue(videoPath, out VideoData videoData))
                    {
                        // Check if data has not been loaded
                        if (!videoData.IsDataLoaded)
                        {
                            // Load the video safely
                            LoadVideosFile(videoPath, videoData);
                            return;
                        }
                    }
                    Console.WriteLine("Video selected: " + videoPath);
                }
            }
        }

        //Add a thumbnail button to the grid
        private void AddBackgroundTile(UniformGrid u, Image image, int i, String Pn, bool b = false)
        {
            // Builds one tile: a RadioButton tagged with the file path, holding an 88x88 Grid with
            // the image first and the delete or lock overlay button second. i == 1 wires image
            // handlers, i == 2 video handlers, and any other value leaves the tile without click
            // handlers.
            RadioButton _RadioButtonUi = new RadioButton();
            _RadioButtonUi.Style = (Style)FindResource("RadioButton-LCD-LISTImage");
            _RadioButtonUi.Tag = Pn;

            // Check if this is a default/built-in file
            bool isDefaultFile = Pn.IndexOf("Default_") != -1;

            // Set up click handlers based on type
            if (i == 1)
            {
                _RadioButtonUi.Click += RadioButton_Click_BkImg;
                _RadioButtonUi.MouseDoubleClick += RadioButton_DoubleClick_BkImg;
            }
            else if (i == 2)
            {
                _RadioButtonUi.Click += RadioButton_Click_BkMp4;
                _RadioButtonUi.MouseDoubleClick += RadioButton_DoubleClick_BkMp4;
            }

            // Create delete/lock button
            RadioButton _RadioButtonUi_D = new RadioButton();
            _RadioButtonUi_D.Style = (Style)FindResource("RadioButton-LCD-LISTImageDelete");
            _RadioButtonUi_D.Tag = Pn;

            // Set delete button style based on file type and lock status
            if (isDefaultFile)
            {
                // Any path containing "Default_" gets the empty delete style; the delete handlers
                // themselves also refuse file names that start with "Default_".
                _RadioButtonUi_D.Style = (Style)FindResource("RadioButton-LCD-LISTImageDeleteNull");
            }

            // The entry that matches the current background gets a lock instead of a delete
            // button, and becomes radioButtonOd so Apply can unlock it later. It gets no delete
            // handler below.
            if (_RadioButtonUi_D.Tag.ToString().Trim().Equals(UsrBackPath.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                // The match trims both paths and ignores case, so a stored path differing only in
                // letter case or outer spaces still locks this tile.
                _RadioButtonUi_D.Style = (Style)FindResource("RadioButton-LCD-LISTImageLock");
                radioButtonOd = _RadioButtonUi;
            }

            // Add delete handler
            if (i == 1 && radioButtonOd != _RadioButtonUi)
            {
                // Only the tile just locked above is skipped; the comparison is with this tile
                // alone.
                _RadioButtonUi_D.Click += RadioButton_Click_DeleteImg;
            }
            else if (i == 2 && radioButtonOd != _RadioButtonUi)
            {
                _RadioButtonUi_D.Click += RadioButton_Click_DeleteMp4;
            }

            // Set up image click handler
            image.MouseLeftButtonUp += (sender, e) => Image_Click(sender, e, Pn);
            // Configure image properties
            image.HorizontalAlignment = HorizontalAlignment.Center;
            image.VerticalAlignment = VerticalAlignment.Center;
            image.Stretch = Stretch.Uniform;
            // The 80-pixel cap leaves a margin inside the 88-pixel grid cell.
            image.MaxWidth = 80;
            image.MaxHeight = 80;

            // Create the thumbnail using Grid
            Grid thumbnail = new Grid();
            thumbnail.Width = 88;
            thumbnail.Height = 88;
            thumbnail.Children.Add(image);
            // Order matters: SetTileLockState reads Children[1] as the overlay button, so the
            // image must be added first.
            thumbnail.Children.Add(_RadioButtonUi_D);

            _RadioButtonUi.Content = thumbnail;

            // Set tooltip
            if (string.IsNullOrEmpty(_RadioButtonUi.ToolTip?.ToString()))
            {
                // Only the file name is shown, e.g. "Filename: clip.mp4".
                _RadioButtonUi.ToolTip = "Filename: " + Path.GetFileName(Pn);
            }

            u.Children.Add(_RadioButtonUi);
        }

        private void RadioButtonColorBlock_Click(object sender, RoutedEventArgs e)
        {
            // Copies the swatch color into the preview rectangle and the three channel sliders.
            RadioButtonColorBlock radioButtonColorBlock = (RadioButtonColorBlock)sender;
            SolidColorBrush brush = radioButtonColorBlock.Background as SolidColorBrush;
            RectangleInfor_RGB.Fill = brush;
            SliderInfor_R.Value = brush.Color.R;
            SliderInfor_G.Value = brush.Color.G;
            SliderInfor_B.Value = brush.Color.B;
        }

        /// <summary>
        /// Needs a tile recorded in radioButtonNw. The old lock is released, the new tile is locked
        /// and played, and its path and type are stored in the user data slot for DataTheme_No 1 to
        /// 4. Any other theme number stores nothing, but the file is still written.
        /// </summary>
        private void Button_Click_Apply(object sender, RoutedEventArgs e)
        {
            if (radioButtonNw == null) return;
            if (radioButtonOd != null)
            {
                SetTileLockState(radioButtonOd, 1);
            }
            SetTileLockState(radioButtonNw, 2);
            radioButtonOd = radioButtonNw;
            string path = radioButtonOd.Tag.ToString();

            Console.WriteLine("radioButtonOd " + path);
            PlayStreamBGFile(path, nLCDDisplayWidth, nLCDDisplayHeight);
            // The type comes from the extension: "a.MP4" gives 2, while ".png" or any other
            // extension gives 1.
            int type = System.IO.Path.GetExtension(path).ToLower().Equals(".mp4") ? 2 : 1;
            if (DataTheme_No == 1)
            {
                classDisplay.usrDataS1.UsrBackSort = type;
                classDisplay.usrDataS1.UsrBackPath = path;
            }
            else if (DataTheme_No == 2)
            {
                classDisplay.usrDataS2.UsrBackSort = type;
                classDisplay.usrDataS2.UsrBackPath = path;
            }
            else if (DataTheme_No == 3)
            {
                classDisplay.usrDataS3.UsrBackSort = type;
                classDisplay.usrDataS3.UsrBackPath = path;
            }
            else if (DataTheme_No == 4)
            {
                classDisplay.usrDataS4.UsrBackSort = type;
                classDisplay.usrDataS4.UsrBackPath = path;
            }
            // Written after the in-memory update so the saved file holds the new background.
            FileWrite(UsrFile, classDisplay);
        }

        /// <summary>
        /// i == 1 unlocks: a non-default tile gets the delete style and one delete handler, while a
        /// default tile gets the empty style. i == 2 first takes the empty style, then the lock
        /// style, and its delete handler is removed. Both clear IsChecked.
        /// </summary>
        public void SetTileLockState(RadioButton R, int i)
        {
            bool f = R.Tag.ToString().IndexOf("Default") != -1;  //basic
            Grid g;
            RadioButton o;
            g = (Grid)R.Content;
            // Leaves alone any tile whose Grid is missing or has no overlay button.
            if (g == null || g.Children.Count <= 1) return;
            o = (RadioButton)g.Children[1];
            if (i == 1 && !f)
            {
                R.IsChecked = false;
                o.Style = (Style)FindResource("RadioButton-LCD-LISTImageDelete");
                if (System.IO.Path.GetExtension(R.Tag.ToString()).ToLower().Equals(".mp4"))
                {
                    // Removing before adding keeps exactly one subscription, including for a tile
                    // locked at creation that never had one.
                    o.Click -= RadioButton_Click_DeleteMp4;
                    o.Click += RadioButton_Click_DeleteMp4;
                }
                else
                {
                    o.Click -= RadioButton_Click_DeleteImg;
                    o.Click += RadioButton_Click_DeleteImg;
                }
            }
            else
            {
                R.IsChecked = false;
                o.Style = (Style)FindResource("RadioButton-LCD-LISTImageDeleteNull");
            }

            if (i == 2)
            {
                o.Style = (Style)FindResource("RadioButton-LCD-LISTImageLock");
                // BkInt is set by the last tile click, and Apply follows that click on
                // radioButtonNw, so it names the kind of the tile being locked.
                if (BkInt == 1)
                {
                    o.Click -= RadioButton_Click_DeleteImg;
                }
                if (BkInt == 2)
                {
                    o.Click -= RadioButton_Click_DeleteMp4;
                }
            }
        }

        /// <summary>
        /// A single click only records the selection; nothing changes on the display until Apply.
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
        /// A double click records the tile and applies it at once; Apply ignores its null
        /// arguments.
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

        public void RadioButton_Click_DeleteImg(object sender, RoutedEventArgs e)
        {
            string path = ((RadioButton)sender).Tag.ToString();
            // Deletion is refused for names starting with "Default_". Otherwise the list and grid
            // are cleared, the file is deleted and FindPage_Img rebuilds the page.
            if (!System.IO.Path.GetFileName(path).StartsWith("Default_"))
            {
                imageFiles = new string[0];
                UniformGrid_Img.Children.Clear();
                Console.WriteLine("DeleteImg " + path);
                System.IO.File.Delete(path);
                FindPage_Img();
            }
        }

        public void RadioButton_Click_DeleteMp4(object sender, RoutedEventArgs e)
        {
            string path = ((RadioButton)sender).Tag.ToString();
            // Same flow as the image delete, rebuilding through FindPage_Mp4.
            if (!System.IO.Path.GetFileName(path).StartsWith("Default_"))
            {
                mp4Files = new string[0];
                UniformGrid_Mp4.Children.Clear();
                Console.WriteLine("DeleteMp4 " + path);
                System.IO.File.Delete(path);
                FindPage_Mp4();
            }
        }

        /// <summary>
        /// Selects the InformationUi_List entry whose Devices, Sensors and DriveName match the
        /// stored data and shows its title and color. When nothing matches, index 0 is shown as
        /// "None" in white.
        /// </summary>
        private void SetInforNo(UsrData usrData)
        {
            string UiString = usrData.InforName;
            int UiDEVICE = usrData.InforDEVICE;
            int UiSENSOR = usrData.InforSENSOR;
            // Logs and returns for an index outside the grid's children; otherwise it checks that
            // radio, fills the text and color controls and renames InformationUi_List[i], assuming
            // that list is in the same order as the grid.
            void SetUiInfor(int i, String s, byte r, byte g, byte h)
            {
                if (i < 0 || i >= this.UniformGridCpuId_Data.Children.Count)
                {
                    Console.WriteLine($"Error: Index {i} is out of range. Valid range is 0 to {this.UniformGridCpuId_Data.Children.Count - 1}.");
                    return;
                }
                else
                {
                    RadioButton _RadioButtonUi = (RadioButton)UniformGridCpuId_Data.Children[i];
                    _RadioButtonUi.IsChecked = true;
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
                        InformationUi_List[i].UiName = s;
                    }
                }
            }
            foreach (Infor infor in InformationUi_List)
            {
                if (UiDEVICE == infor.Devices && UiSENSOR == infor.Sensors)
                {
                    // A null stored name is replaced only once, by the first device and sensor
                    // match, and that value is also compared with later matching entries.
                    if (UiString == null)
                    {
                        if (infor.DriveName != null)
                        {
                            UiString = infor.DriveName;
                        }
                        else
                        {
                            UiString = "---";
                        }
                    }
                    if (UiString.Equals(infor.DriveName))
                    {
                        SetUiInfor(infor.No, usrData.Title, usrData.R, usrData.G, usrData.B);
                        // Scrolls 45 pixels per row of three, e.g. No 7 gives 45 × 2 = 90; rows 0
                        // to 2 give 0, which is raised to 1.
                        int y = 45 * (infor.No / 3);
                        if (y <= 0) y = 1;
                        ScrollViewer_Infor.ScrollToVerticalOffset(y);
                        return;
                    }
                }
            }
            SetUiInfor(0, "None", 255, 255, 255);
        }

        //Start Clock
        private void StartClock()
        {
            // Each call subscribes ClockTimer_Tick; StopClock drops the timer, so the next start
            // builds a fresh one.
            if (osdTimer == null) osdTimer = new DispatcherTimer();
            osdTimer.Interval = TimeSpan.FromSeconds(2);
            osdTimer.Tick += ClockTimer_Tick;
            bBusyProcess = false;
            osdTimer.Start();
        }
        //Stop Clock
        private void StopClock()
        {
            // Stops and drops both timers and clears the busy flag so a later start is not
            // blocked.
            if (osdTimer != null)
            {
                osdTimer.Stop();
                osdTimer = null;
            }
            if (MediaTimer != null)
            {
                MediaTimer.Stop();
                MediaTimer = null;
            }
            bBusyProcess = false;
        }
        //Start CpuId
        public void CpuId_Start()
        {
            StartClock();
        }
        //Pause CpuId
        public void CpuId_Pause()
        {
            // Resetting pauseEvent clears the signal; CpuId_Resume sets it again.
            pauseEvent.Reset();
        }
        //Resume CpuId
        public void CpuId_Resume()
        {
            pauseEvent.Set();
        }
        //Stop CpuId
        public void CpuId_Stop()
        {
            // Signals stopEvent and resets ApiNo to 0.
            stopEvent.Set();
            ApiNo = 0;
        }
        //Clock Timer Tick
        private void ClockTimer_Tick(object sender, EventArgs e)
        {
            // A tick is skipped while an earlier one is still busy; Thread_FanIDxAll runs only if
            // the messenger exists, reports Status true and holds fewer than two queued items.
            if (bBusyProcess) return;
            bBusyProcess = true;
            if (_messenger != null && _messenger.Status() && _messenger.GetQueueCount() < 2)
            {
                Thread_FanIDxAll();
            }
            bBusyProcess = false;
        }

        /// <summary>
        /// The language argument is not used; every localized text is refreshed.
        /// </summary>
        private void OnLanguageChanged(string newLanguage)
        {
            // Update UI with new text
            UpdateUiWithLocalizedStrings();
        }


        /// <summary>
        /// Copies the device names of the first three entries of ListSensorGpuTEM into GpuName1 to
        /// GpuName3; extra entries are ignored, and with fewer entries the remaining names keep
        /// their old values.
        /// </summary>
        private void GpuName()
        {
            int o = cpuid.ListSensorGpuTEM.Count;
            for (int i = 0; i < o; i++)
            {
                if (i == 0) GpuName1 = cpuid.ListSensorGpuTEM[i].deviceName;
                if (i == 1) GpuName2 = cpuid.ListSensorGpuTEM[i].deviceName;
                if (i == 2) GpuName3 = cpuid.ListSensorGpuTEM[i].deviceName;
            }
        }
    }
}
