/*
 * Builds and manages the thumbnail galleries for background images and videos, the tile selection
 * that applies one of them to the display, and the sensor list and polling timer for the
 * information panel. Image thumbnails go into an observable collection as placeholders first, then
 * are decoded on background threads five at a time. Video thumbnails are taken by opening each
 * file in a MediaPlayer and grabbing a frame one second in. Gallery tiles share three fields:
 * radioButtonNw holds the clicked tile, radioButtonOd the applied one, and BkInt whether the last
 * click was an image (1) or a video (2); Button_Click_Apply promotes the first into the second and
 * saves the choice. On the sensor side, InformationUi_List is built from the name lists filled by
 * GpuName, DriName, MemName and the fan methods, so those must run before LoadCPU_ID, and
 * SetInforNo then looks up the saved selection in that list.
 */
using AForge.Video;
using CommunityToolkit.HighPerformance;
using GallaRo;
using Newtonsoft.Json.Linq;
using OpenCvSharp;
using OpenCvSharp.Extensions;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Vortice.DXGI;
using SELLANOR.Themes;
using DalsaVio;

namespace SELLANOR.Page.MainLCDDisplay
{
    /// <summary>
    /// DataStreamTheme2.xaml 的互動邏輯
    /// </summary>
    public partial class DataStreamTheme2 : UserControl
    {
        /// <summary>
        /// Walks a snapshot of the cache taken by ToList, so the dictionary can change while this
        /// method is suspended in its awaits. It starts a load for each entry whose IsDataLoaded is
        /// still false. Being async void, its caller cannot await it.
        /// </summary>
        private async void ReloadNoIsDataLoadedVideoCache(Dictionary<string, VideoData> videoCache)
        {
            foreach (KeyValuePair<string, VideoData> cache in videoCache.ToList())
            {
                string filePath = cache.Key;
                VideoData videoData = cache.Value;
                if (!videoData.IsDataLoaded)
                {
                    Console.WriteLine($"{OEMManager.Current.APP_NAME}: {"ReloadNoIsDataLoadedVideoCache"}({filePath}) : ({videoData.Dimensions.Item1}x{videoData.Dimensions.Item2} / {videoData.Duration})");
                    LoadVideosFile(filePath, videoData);
                    // Spaces the loads one second apart. LoadVideosFile returns as soon as
                    // playback is started, so without the delay every pending file would open a
                    // MediaPlayer at the same moment.
                    await Task.Delay(1000);
                }
            }
        }
        /// <summary>
        /// Seeks the player, waits a fixed 200 ms, and renders the current frame at the video's
        /// natural size and 96 DPI into a frozen bitmap. Nothing confirms that the seek finished,
        /// so the captured frame is whatever the player shows once the delay ends.
        /// </summary>
        private async Task<RenderTargetBitmap> GetFrameAtPositionAsync(MediaPlayer mediaPlayer, double positionInMilliseconds)
        {
            // 定位到指定位置
            mediaPlayer.Position = TimeSpan.FromMilliseconds(positionInMilliseconds);

            // 確保MediaPlayer已準備好
            await Task.Delay(200); // 等待一段時間以確保MediaPlayer已加載並定位到新位置

            // 獲取視頻尺寸
            int width = mediaPlayer.NaturalVideoWidth;
            int height = mediaPlayer.NaturalVideoHeight;

            // 創建RenderTargetBitmap
            RenderTargetBitmap renderTargetBitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Default);
            DrawingVisual drawingVisual = new DrawingVisual();

            // 從MediaPlayer獲取當前幀並渲染為圖像
            using (DrawingContext drawingContext = drawingVisual.RenderOpen())
            {
                drawingContext.DrawVideo(mediaPlayer, new System.Windows.Rect(0, 0, width, height));
            }

            // 渲染圖像
            renderTargetBitmap.Render(drawingVisual);

            // Freezing makes the bitmap read-only, so it can be encoded and shared outside the
            // thread that rendered it.
            renderTargetBitmap.Freeze();
            return renderTargetBitmap;
        }
        /// <summary>
        /// Opens the file in a new MediaPlayer and fills the cache entry asynchronously from its
        /// MediaOpened handler, so this method returns before any data is set and callers check
        /// IsDataLoaded instead. A missing file returns at once and leaves the entry unloaded.
        /// </summary>
        private void LoadVideosFile(string filePath, VideoData videoCacheItem, int maxDimension = 100)
        {
            // 讀取視頻數據
            // 檢查檔案是否存在
            if (!System.IO.File.Exists(filePath))
            {
                Console.WriteLine($"{OEMManager.Current.APP_NAME}: File not found.");
                return;
            }

            // 初始化 MediaPlayer
            MediaPlayer mediaPlayer = new MediaPlayer();
            mediaPlayer.Open(new Uri(filePath, UriKind.Absolute));
            mediaPlayer.MediaOpened += async (sender, e) =>
            {
                // Any exception in the handler is swallowed. The entry then keeps IsDataLoaded
                // false and is picked up again by ReloadNoIsDataLoadedVideoCache or a later
                // Image_Click.
                try
                {
                    Console.WriteLine($"{OEMManager.Current.APP_NAME}: LoadVideosFile(" + filePath + ")");
                    int width = mediaPlayer.NaturalVideoWidth;
                    int height = mediaPlayer.NaturalVideoHeight;
                    Console.WriteLine($"{OEMManager.Current.APP_NAME}: " + " (" + width + ", " + height + ")");
                    var renderTargetBitmap = await GetFrameAtPositionAsync(mediaPlayer, 1000);

                    // Scales the recorded size so the longer side becomes maxDimension, using
                    // integer division. For example, 1920x1080 gives height 1080*100/1920 = 56 and
                    // width 100, 1080x1920 gives 56x100, and a square takes the else branch to
                    // 100x100. Only Dimensions is scaled; the thumbnail keeps the frame's natural
                    // size.
                    if (width > height)
                    {
                        height = height * maxDimension / width;
                        width = maxDimension;
                    }
                    else
                    {
                        width = width * maxDimension / height;
                        height = maxDimension;
                    }

                    // 将 RenderTargetBitmap 对象保存为缩略图文件
                    videoCacheItem.Thumbnail = ConvertRenderTargetBitmapToBitmapImage(renderTargetBitmap);
                    videoCacheItem.Dimensions = (width, height);
                    // Duration.TimeSpan throws for media without a known duration, and the catch
                    // below turns that into an entry that stays unloaded.
                    videoCacheItem.Duration = mediaPlayer.NaturalDuration.TimeSpan;

                    // 释放资源
                    CleanupMediaPlayer(mediaPlayer);
                    // Set last, after the player is closed, so a reader that sees true finds
                    // Thumbnail, Dimensions and Duration already filled.
                    videoCacheItem.IsDataLoaded = true;
                }
                catch
                {
                }
            };

            // On failure the entry stays unloaded and only a status message is produced,
            // marshalled to the UI thread through Dispatcher.Invoke.
            mediaPlayer.MediaFailed += (sender, e) =>
            {
                Dispatcher.Invoke(() =>
                {
                    UpdateTextBlockWithVideoPath("Failed to load video: " + e.ErrorException.Message);
                });
            };

            // Both handlers are attached before Play starts the media pipeline.
            mediaPlayer.Play();
        }

        /// <summary>
        /// Round-trips the rendered frame through a PNG in memory so the result is a plain
        /// BitmapImage. OnLoad makes EndInit read the whole stream, which is why the MemoryStream
        /// can be disposed when the using block ends. Freeze lets the image cross threads.
        /// </summary>
        private BitmapImage ConvertRenderTargetBitmapToBitmapImage(RenderTargetBitmap renderTargetBitmap)
        {
            using (var memoryStream = new MemoryStream())
            {
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(renderTargetBitmap));
                encoder.Save(memoryStream);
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

        private void CleanupMediaPlayer(MediaPlayer mediaPlayer)
        {
            mediaPlayer.Close();
        }

        // 方法用来读取指定文件夹下的文件名称
        private async void StartCreateImageThumbnailList(string folderPath, ObservableCollection<ImageData> imageCollection, Dictionary<string, ImageData> imageCache)
        {
            // Patterns are compared as bare extensions once the asterisk is stripped. So "*.jpg"
            // matches ".jpg" or ".JPG", while a file like "a.jpg.bak" has the extension ".bak" and
            // is skipped.
            string[] supportedExtensions = [ "*.png", "*.jpg", "*.jpeg", "*.bmp" ];

            // 獲取文件的異步任務
            List<string> files = await Task.Run(() =>
                Directory.GetFiles(folderPath, "*.*")
                         .Where(filepath => supportedExtensions.Any(extension => System.IO.Path.GetExtension(filepath).Equals(extension.Replace("*", ""), StringComparison.OrdinalIgnoreCase)))
                         .ToList()
            );

            // The collection is only changed through the dispatcher. Clearing it drops the entries
            // of an earlier folder, while imageCache keeps them.
            await Dispatcher.InvokeAsync(() => imageCollection.Clear());

            var stopwatchImg = Stopwatch.StartNew();
            Console.WriteLine($"ZUS CAST: Data: StartCreateImageThumbnailList: Found {files.Count} files in {folderPath}");

            // 假設有一個預設的placeholder圖片，可以在數據加載前顯示
            var placeholderImageSource = new BitmapImage(new Uri("pack://application:,,,/Img/Common/IMG_placeholder.png"));

            // 適當的HashSet來跟踪重複文件
            var processedFiles = new HashSet<string>();

            // First pass: every file gets a cache entry (a placeholder one if it is new) and is
            // appended to the collection in file order before any decoding starts. This lets the
            // list show at once and guarantees imageCache[file] finds an entry in the second pass.
            // Entries already cached keep their loaded thumbnail.
            foreach (var file in files)
            {
                // 確保不重複處理已存在於imageCollection中的文件
                if (processedFiles.Add(file))
                {
                    // 檢查是否已緩存數據
                    if (!imageCache.TryGetValue(file, out var imageData))
                    {
                        // 如果數據不在緩存中，則創建新的ImageData實例並添加到緩存和集合中
                        imageData = new ImageData { ImagePath = file, IsDataLoaded = false, Thumbnail = placeholderImageSource };
                        imageCache[file] = imageData;
                    }

                    await Dispatcher.InvokeAsync(() => imageCollection.Add(imageData)); // 先添加進去保證順序
                }
            }

            // Caps concurrent decodes at five. Select creates every task at once, and the tasks
            // beyond five wait on the semaphore.
            SemaphoreSlim semaphore = new(5); // 限制為5個並發操作

            await Task.WhenAll(files.Select(async file =>
            {
                await semaphore.WaitAsync();
                var imageData = imageCache[file];
                // Entries loaded earlier are skipped, so reopening a folder only decodes new files
                // or ones that failed before.
                if (!imageData.IsDataLoaded)
                {
                    await Task.Run(() => LoadImageFile(file, imageData)); // 使用Task.Run確保CPU密集型操作在後台線程執行
                }
                semaphore.Release();
            }));

            // The measured time covers filling the collection and all decodes, starting after the
            // file listing.
            stopwatchImg.Stop();
            Console.WriteLine($"ZUS CAST: Data: StartCreateImageThumbnailList: Execution time: {stopwatchImg.ElapsedMilliseconds} Milliseconds");
        }

        /// <summary>
        /// Decodes a thumbnail that fits inside a maxDimension square while keeping its aspect
        /// ratio. The image is opened once with System.Drawing only to read its size. The computed
        /// size is then given to WPF as the decode size. Failures are logged and leave IsDataLoaded
        /// false.
        /// </summary>
        private void LoadImageFile(string filePath, ImageData imageCacheItem, int maxDimension = 80)
        {
            try
            {
                int width, height;

                // 获取原始图片尺寸
                using (var image = System.Drawing.Image.FromFile(filePath))
                {
                    width = image.Width;
                    height = image.Height;
                }

                // 计算调整后的尺寸
                var scale = Math.Min((double)maxDimension / width, (double)maxDimension / height);
                // The scale is the smaller of the two ratios, so both sides fit. With maxDimension
                // 80, 1920x1080 gives min(0.0417, 0.0741), so 80x45; a 40x20 image gives min(2, 4)
                // = 2 and is enlarged to 80x40. The int casts truncate.
                var decodedWidth = (int)(width * scale);
                var decodedHeight = (int)(height * scale);

                // 创建 BitmapImage 实例
                var imageThumbnail = new BitmapImage();

                imageThumbnail.BeginInit();
                imageThumbnail.UriSource = new Uri(filePath);
                // OnLoad decodes the file during EndInit, so the BitmapImage does not keep reading
                // from the file afterwards.
                imageThumbnail.CacheOption = BitmapCacheOption.OnLoad;

                // 设置图像解码
                imageThumbnail.CreateOptions = BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile;

                // 设置图像解码尺寸
                imageThumbnail.DecodePixelWidth = decodedWidth;
                // Setting both decode dimensions fixes the exact output size computed above,
                // rather than letting WPF derive one side.
                imageThumbnail.DecodePixelHeight = decodedHeight;

                // This runs on a thread pool thread through Task.Run, so the bitmap must be frozen
                // before the UI thread can use it.
                imageThumbnail.EndInit();
                imageThumbnail.Freeze(); // 使图片可以在不同线程间共享

                // 更新图片缓存
                imageCacheItem.Thumbnail = imageThumbnail;
                imageCacheItem.Dimensions = (decodedWidth, decodedHeight);
                // Set after Thumbnail and Dimensions, so a reader that sees true gets both.
                imageCacheItem.IsDataLoaded = true;
                Console.WriteLine($"{OEMManager.Current.APP_NAME}: " + "LoadImageFile(" + filePath + ") : Success to get image data (" + decodedWidth + "x" + decodedHeight + ")");
                Dispatcher.InvokeAsync(() => UpdateTextBlockWithVideoPath(filePath));
            }
            catch (Exception ex)
            {
                Console.WriteLine($"{OEMManager.Current.APP_NAME}: " + "LoadImageFile(" + filePath + ") : Failed to load image: " + ex.Message);
                Dispatcher.Invoke(() => UpdateTextBlockWithVideoPath("Failed to load image."));
            }
        }

        private void UpdateTextBlockWithVideoPath(string fullPath)
        {
            CondensePath(fullPath, 36);
        }

        /// <summary>
        /// Keeps the head and tail of a long path around "...". With maxLength 36, keepLength is
        /// (36-3)/2 = 16, so a 50-character path becomes 16 + 3 + 16 = 35 characters. Paths at or
        /// under maxLength come back unchanged.
        /// </summary>
        private string CondensePath(string path, int maxLength)
        {
            if (path.Length <= maxLength)
            {
                return path;
            }

            int keepLength = (maxLength - 3) / 2; // 留3位给"..."
            string start = path.Substring(0, keepLength);
            string end = path.Substring(path.Length - keepLength, keepLength);

            return $"{start}...{end}";
        }
        /// <summary>
        /// Loads a clicked video's cache entry on demand if it has not loaded yet. _Style selects
        /// which main view's _LcdUIVideoCache is checked: 2, 3, 4, 5, 6 and 8 each map to their own
        /// view, and any other value falls back to chioneLCDMain. Paths missing from that cache, or
        /// already loaded, are only logged. Image tiles are wired to this handler too, so their
        /// paths also end in that log line.
        /// </summary>
        private void Image_Click(object sender, MouseButtonEventArgs e, string videoPath)
        {
            if (!String.IsNullOrEmpty(videoPath))
            {
                if (_Style == 2)
                {
                    if (boreasLCDMain._LcdUIVideoCache.TryGetValue(videoPath, out var videoCacheItem))
                    {
                        if (!videoCacheItem.IsDataLoaded)
                        {
                            LoadVideosFile(videoPath, videoCacheItem);
                        }
                        else
                        {
                            Console.WriteLine($"Video selected: {videoPath}");
                        }
                    }
                    else
                    {
                        Console.WriteLine($"Video selected: {videoPath}");
                    }
                }
                else if (_Style == 3)
                {
                    if (auraLCDMain._LcdUIVideoCache.TryGetValue(videoPath, out var videoCacheItem))
                    {
                        if (!videoCacheItem.IsDataLoaded)
                        {
                            LoadVideosFile(videoPath, videoCacheItem);
                        }
                        else
                        {
                            Console.WriteLine($"Video selected: {videoPath}");
                        }
                    }
                    else
                    {
                        Console.WriteLine($"Video selected: {videoPath}");
                    }
                }
                else if (_Style == 4)
                {
                    if (atlasLCDMain._LcdUIVideoCache.TryGetValue(videoPath, out var videoCacheItem))
                    {
                        if (!videoCacheItem.IsDataLoaded)
                        {
                            LoadVideosFile(videoPath, videoCacheItem);
                        }
                        else
                        {
                            Console.WriteLine($"Video selected: {videoPath}");
                        }
                    }
                    else
                    {
                        Console.WriteLine($"Video selected: {videoPath}");
                    }
                }
                else if (_Style == 5)
                {
                    if (chioneLCD5Main._LcdUIVideoCache.TryGetValue(videoPath, out var videoCacheItem))
                    {
                        if (!videoCacheItem.IsDataLoaded)
                        {
                            LoadVideosFile(videoPath, videoCacheItem);
                        }
                        else
                        {
                            Console.WriteLine($"Video selected: {videoPath}");
                        }
                    }
                    else
                    {
                        Console.WriteLine($"Video selected: {videoPath}");
                    }
                }
                else if (_Style == 6)
                {
                    if (chioneLCD6Main._LcdUIVideoCache.TryGetValue(videoPath, out var videoCacheItem))
                    {
                        if (!videoCacheItem.IsDataLoaded)
                        {
                            LoadVideosFile(videoPath, videoCacheItem);
                        }
                        else
                        {
                            Console.WriteLine($"Video selected: {videoPath}");
                        }
                    }
                    else
                    {
                        Console.WriteLine($"Video selected: {videoPath}");
                    }
                }
                else if (_Style == 8)
                {
                    if (chioneLCD2Main._LcdUIVideoCache.TryGetValue(videoPath, out var videoCacheItem))
                    {
                        if (!videoCacheItem.IsDataLoaded)
                        {
                            LoadVideosFile(videoPath, videoCacheItem);
                        }
                        else
                        {
                            Console.WriteLine($"Video selected: {videoPath}");
                        }
                    }
                    else
                    {
                        Console.WriteLine($"Video selected: {videoPath}");
                    }
                }
                else
                {
                    if (chioneLCDMain._LcdUIVideoCache.TryGetValue(videoPath, out var videoCacheItem))
                    {
                        if (!videoCacheItem.IsDataLoaded)
                        {
                            LoadVideosFile(videoPath, videoCacheItem);
                        }
                        else
                        {
                            Console.WriteLine($"Video selected: {videoPath}");
                        }
                    }
                    else
                    {
                        Console.WriteLine($"Video selected: {videoPath}");
                    }
                }
            }
        }

        /// <summary>
        /// Builds one gallery tile: a selectable RadioButton whose content is an 88x88 grid holding
        /// the thumbnail and a delete badge, both tagged with the file path. Argument i picks the
        /// handler pair, 1 for images and 2 for videos; any other value gives a tile with no select
        /// or delete handlers.
        /// </summary>
        private void AddBackgroundTile(UniformGrid u, System.Windows.Controls.Image image, int i, string Pn, bool b = false)
        {
            RadioButton radioButtonN = new RadioButton
            {
                Style = (Style)FindResource("RadioButton-LCD-LISTImage"),
                Tag = Pn
            };
            // Any path containing "Default_" counts as a built-in file, and its badge gets the
            // empty style instead of the delete style.
            bool Fixed = (Pn.IndexOf("Default_") == -1) ? false : true;
            if (i == 1)
            {
                radioButtonN.Click += RadioButton_Click_BkImg;
                radioButtonN.MouseDoubleClick += RadioButton_DoubleClick_BkImg;
            }
            if (i == 2)
            {
                radioButtonN.Click += RadioButton_Click_BkMp4;
                radioButtonN.MouseDoubleClick += RadioButton_DoubleClick_BkMp4;
            }
            RadioButton radioButtonD = new RadioButton
            {
                Style = (Style)FindResource("RadioButton-LCD-LISTImageDelete"),
                Tag = Pn,
            };
            if (Fixed)
                radioButtonD.Style = (Style)FindResource("RadioButton-LCD-LISTImageDeleteNull");
            // The tile for the currently saved background gets the lock badge and becomes
            // radioButtonOd, so Button_Click_Apply can later unlock it.
            if (radioButtonD.Tag.ToString().Trim().Equals(UsrBackPath.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                radioButtonD.Style = (Style)FindResource("RadioButton-LCD-LISTImageLock");
                radioButtonOd = radioButtonN;
            }
            // The applied tile gets no delete handler, so the file in use cannot be deleted from
            // its badge. Built-in tiles still get one, but the delete handlers themselves ignore
            // file names starting with "Default_".
            if (i == 1 && radioButtonOd != radioButtonN)
            {
                radioButtonD.Click += RadioButton_Click_DeleteImg;
            }
            if (i == 2 && radioButtonOd != radioButtonN)
            {
                radioButtonD.Click += RadioButton_Click_DeleteMp4;
            }

            image.MouseLeftButtonUp += (object sender, MouseButtonEventArgs e) => Image_Click(sender, e, Pn);

            image.HorizontalAlignment = HorizontalAlignment.Center;
            image.VerticalAlignment = VerticalAlignment.Center;
            image.Stretch = System.Windows.Media.Stretch.Uniform;
            // Caps the image at 80 px inside the 88 px grid, the same limit LoadImageFile decodes
            // to.
            image.MaxWidth = 80;
            image.MaxHeight = 80;
            Grid grid = new Grid
            {
                Width = 88,
                Height = 88
            };
            grid.Children.Add(image);
            // SetTileLockState reads the delete badge as grid.Children[1], so the image must be added first.
            grid.Children.Add(radioButtonD);
            radioButtonN.Content = grid;
            // The style may supply a tooltip; the file name is used only when it does not.
            if (string.IsNullOrEmpty(radioButtonN.ToolTip?.ToString()))
                radioButtonN.ToolTip = "Filename: " + System.IO.Path.GetFileName(Pn);
            u.Children.Add(radioButtonN);
        }

        private void RadioButtonColorBlock_Click(object sender, RoutedEventArgs e)
        {
            // Copies the clicked block's colour into the preview rectangle and the three RGB
            // sliders.
            System.Windows.Media.SolidColorBrush solidColorBrush = ((RadioButtonColorBlock)sender).Background as System.Windows.Media.SolidColorBrush;
            RectangleInfor_RGB.Fill = solidColorBrush;
            SliderInfor_R.Value = solidColorBrush.Color.R;
            SliderInfor_G.Value = solidColorBrush.Color.G;
            SliderInfor_B.Value = solidColorBrush.Color.B;
        }

        /// <summary>
        /// Applies the tile held in radioButtonNw. The previously applied tile returns to its
        /// unlocked state (1) and the new one is locked (0b10, which is 2). Playback then switches
        /// to the file, and its path and kind are saved into the user data for the current theme
        /// slot. The double-click handlers call this with null arguments.
        /// </summary>
        private void Button_Click_Apply(object sender, RoutedEventArgs e)
        {
            if (radioButtonNw == null)
            {
                return;
            }
            if ((radioButtonOd != null))
                SetTileLockState(radioButtonOd, 1);
            SetTileLockState(radioButtonNw, 0b10);
            radioButtonOd = radioButtonNw;
            string str = radioButtonOd.Tag.ToString();
            Console.WriteLine("radioButtonOd " + str);
            PlayStreamBGFile(str, nLCDDisplayWidth, nLCDDisplayHeight);

            // The kind code stored with the path is 2 for .mp4 (compared case-insensitively) and 1
            // for any other extension, matching BkInt.
            int extension = System.IO.Path.GetExtension(str).ToLower().Equals(".mp4") ? 2 : 1;
            // Only theme slots 1 to 4 are updated. Any other DataTheme_No still rewrites the file,
            // with no slot changed.
            if (DataTheme_No == 1)
            {
                classDisplay.usrDataS1.UsrBackSort = extension;
                classDisplay.usrDataS1.UsrBackPath = str;
            }
            else if (DataTheme_No == 2)
            {
                classDisplay.usrDataS2.UsrBackSort = extension;
                classDisplay.usrDataS2.UsrBackPath = str;
            }
            else if (DataTheme_No == 3)
            {
                classDisplay.usrDataS3.UsrBackSort = extension;
                classDisplay.usrDataS3.UsrBackPath = str;
            }
            else if (DataTheme_No == 4)
            {
                classDisplay.usrDataS4.UsrBackSort = extension;
                classDisplay.usrDataS4.UsrBackPath = str;
            }

            // Writes the whole ClassDisplay to UsrFile, not just the changed slot.
            FileWrite<ClassDisplay>(UsrFile, classDisplay);
        }

        /// <summary>
        /// Sets a tile's badge for state i. State 1 restores the normal delete badge unless the
        /// tile is built-in; state 2 locks it; any other value, or a built-in tile, shows the empty
        /// badge. Every call unchecks the tile. Built-in is tested here with "Default", not with
        /// the "Default_" used in AddBackgroundTile.
        /// </summary>
        public void SetTileLockState(RadioButton R, int i)
        {
            var Fixed = (R.Tag.ToString().IndexOf("Default") == -1) ? false : true;
            Grid grid = (Grid)R.Content;
            // Returns when the tile's content has no badge as its second child.
            if ((grid == null) | (grid.Children.Count <= 1))
            {
                return;
            }
            RadioButton radioButtonD = (RadioButton)grid.Children[1];
            if ((i == 1) & (!Fixed))
            {
                R.IsChecked = false;
                radioButtonD.Style = (Style)FindResource("RadioButton-LCD-LISTImageDelete");
                if (System.IO.Path.GetExtension(R.Tag.ToString()).ToLower().Equals(".mp4"))
                {
                    // Removing the handler before adding it prevents a second subscription when a
                    // tile is unlocked more than once.
                    radioButtonD.Click -= RadioButton_Click_DeleteMp4;
                    radioButtonD.Click += RadioButton_Click_DeleteMp4;
                }
                else
                {
                    radioButtonD.Click -= RadioButton_Click_DeleteImg;
                    radioButtonD.Click += RadioButton_Click_DeleteImg;
                }
            }
            else
            {
                R.IsChecked = false;
                radioButtonD.Style = (Style)FindResource("RadioButton-LCD-LISTImageDeleteNull");
            }
            // The lock state overrides the style set above and detaches the delete handler chosen
            // by BkInt, the kind of the last clicked tile, so the applied file cannot be deleted.
            if (i == 0b10)
            {
                radioButtonD.Style = (Style)FindResource("RadioButton-LCD-LISTImageLock");
                if (BkInt == 1)
                {
                    radioButtonD.Click -= RadioButton_Click_DeleteImg;
                }
                if (BkInt == 2)
                {
                    radioButtonD.Click -= RadioButton_Click_DeleteMp4;
                }
            }
        }
        /// <summary>
        /// A single click only records the selection; nothing is applied until Button_Click_Apply
        /// runs.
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
        /// A double click selects the tile and applies it in one step.
        /// </summary>
        private void RadioButton_DoubleClick_BkImg(object sender, RoutedEventArgs e)
        {
            BkInt = 1;
            radioButtonNw = (RadioButton)sender;
            Button_Click_Apply(null,null);
        }
        private void RadioButton_DoubleClick_BkMp4(object sender, RoutedEventArgs e)
        {
            BkInt = 2;
            radioButtonNw = (RadioButton)sender;
            Button_Click_Apply(null, null);
        }
        /// <summary>
        /// Deletes the file behind a badge, then clears imageFiles and the grid and rebuilds the
        /// image gallery from disk through FindPage_Img. Files whose names start with "Default_"
        /// are ignored.
        /// </summary>
        public void RadioButton_Click_DeleteImg(object sender, RoutedEventArgs e)
        {
            string str = ((RadioButton)sender).Tag.ToString();
            if (!System.IO.Path.GetFileName(str).StartsWith("Default_"))
            {
                imageFiles = new string[] {};
                UniformGrid_Img.Children.Clear();
                Console.WriteLine("DeleteImg " + str);
                // If File.Delete throws, the rebuild after it does not run and the grid stays
                // empty.
                File.Delete(str);
                FindPage_Img();
            }
        }
        /// <summary>
        /// Works like RadioButton_Click_DeleteImg, but for the video gallery, which FindPage_Mp4
        /// rebuilds.
        /// </summary>
        public void RadioButton_Click_DeleteMp4(object sender, RoutedEventArgs e)
        {
            string str = ((RadioButton)sender).Tag.ToString();
            if (!System.IO.Path.GetFileName(str).StartsWith("Default_"))
            {
                mp4Files = new string[] { };
                UniformGrid_Mp4.Children.Clear();
                Console.WriteLine("DeleteMp4 " + str);
                File.Delete(str);
                FindPage_Mp4();
            }
        }

        /// <summary>
        /// Restores the saved information selection. It finds the InformationUi_List entry whose
        /// Devices, Sensors and DriveName match usrData, then shows its title and colour. If no
        /// entry matches, index 0 is selected as "None" in white.
        /// </summary>
        private void SetInforNo(UsrData usrData)
        {
            // Index i is used both as a child position in UniformGridCpuId_Data and as a position
            // in InformationUi_List. LoadCPU_ID numbers No in list order from 0, so an entry's No
            // equals its list position.
            void SetUiInfor(int i, string s, byte r, byte g, byte h)
            {
                // 檢查索引是否在有效範圍內
                if (i < 0 || i >= UniformGridCpuId_Data.Children.Count)
                {
                    // 可以輸出錯誤訊息以便調試
                    Console.WriteLine($"Error: Index {i} is out of range. Valid range is 0 to {UniformGridCpuId_Data.Children.Count - 1}.");
                    return;
                }

                // 如果索引有效，則設置 IsChecked 屬性
                ((RadioButton)UniformGridCpuId_Data.Children[i]).IsChecked = true;
                // 以下為其他設置操作
                TextBox_Infor.Text = s;
                SliderInfor_R.Value = r;
                TextBoxInfor_R.Text = r.ToString();
                SliderInfor_G.Value = g;
                TextBoxInfor_G.Text = g.ToString();
                SliderInfor_B.Value = h;
                TextBoxInfor_B.Text = h.ToString();
                InformationUi_List_No = i;
                if (InformationUi_List.Count > 0)
                    InformationUi_List[i].UiName = s;
            }

            string usrInfo = usrData.InforName;
            int device = usrData.InforDEVICE;
            int sensor = usrData.InforSENSOR;
            foreach (var b in InformationUi_List)
            {
                if ((device == b.Devices) & (sensor == b.Sensors))
                {
                    // A missing saved name is filled from the first entry with a matching device
                    // and sensor, or set to "---" when that entry has no DriveName. The filled
                    // value is then kept for the remaining entries.
                    if (usrInfo == null)
                    {
                        if (b.DriveName != null)
                        {
                            usrInfo = b.DriveName;
                        }
                        else
                        {
                            usrInfo = "---";
                        }
                    }
                    if (usrInfo.Equals(b.DriveName))
                    {
                        SetUiInfor(b.No, usrData.Title, usrData.R, usrData.G, usrData.B);
                        // Scrolls to the entry's row, with three entries per row and 45 px per
                        // row. For example, No 7 falls in row 7/3 = 2, giving offset 90. The first
                        // row gives 0, which is raised to 1.
                        int setScrollHeigh = 45 * (b.No / 3);
                        if (setScrollHeigh <= 0)
                            setScrollHeigh = 1;
                        ScrollViewer_Infor.ScrollToVerticalOffset(setScrollHeigh);
                        return;
                    }
                    else
                        continue;
                }
            }
            // Reached when no entry matched, and also when InformationUi_List is empty.
            SetUiInfor(0, "None", 255, 255, 255);
        }
        /// <summary>
        /// Starts a two-second DispatcherTimer that polls through ClockTimer_Tick. An existing
        /// timer is reused, and the busy flag is reset so the first tick is not skipped.
        /// </summary>
        private void StartClock()
        {
            if (osdTimer == null)
            {
                osdTimer = new DispatcherTimer();
            }
            osdTimer.Interval = TimeSpan.FromSeconds(2);
            osdTimer.Tick += ClockTimer_Tick;
            bBusyProcess = false;
            osdTimer.Start();
        }

        /// <summary>
        /// Stops and drops both timers, so the next StartClock creates a new one, and clears the
        /// busy flag.
        /// </summary>
        private void StopClock()
        {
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
        public void CpuId_Start()
        {
            StartClock();
        }

        /// <summary>
        /// Pause, resume and stop act only through pauseEvent and stopEvent; the timer started by
        /// CpuId_Start keeps running.
        /// </summary>
        public void CpuId_Pause()
        {
            pauseEvent.Reset();
        }

        public void CpuId_Resume()
        {
            pauseEvent.Set();
        }

        public void CpuId_Stop()
        {
            stopEvent.Set();
            ApiNo = 0;
        }

        /// <summary>
        /// Skips a tick while the previous one is still marked busy. New readings are requested
        /// only when the messenger reports an active status and has fewer than two queued items, so
        /// the queue stays short.
        /// </summary>
        private void ClockTimer_Tick(object sender, System.EventArgs e)
        {
            if (bBusyProcess)
            {
                return;
            }
            bBusyProcess = true;
            if ((_messenger != null) && _messenger.Status() && _messenger.GetQueueCount() < 2)
            {
                Thread_FanIDxAll();
            }

            bBusyProcess = false;
        }
        private void OnLanguageChanged(string newLanguage)
        {
            UpdateUiWithLocalizedStrings();
        }
        /// <summary>
        /// Only the first three GPU entries are kept, in GpuName1 to GpuName3. Names from an
        /// earlier call stay in place when fewer GPUs are reported.
        /// </summary>
        private void GpuName()
        {
            int cpid_L = cpuid.ListSensorGpuTEM.Count;
            for (var i = 0; i < cpid_L; i++)
            {
                if (i == 0)
                    GpuName1 = cpuid.ListSensorGpuTEM[i].deviceName;
                if (i == 1)
                    GpuName2 = cpuid.ListSensorGpuTEM[i].deviceName;
                if (i == 2)
                    GpuName3 = cpuid.ListSensorGpuTEM[i].deviceName;
            }
        }
        /// <summary>
        /// Replaces the list rather than appending to it, so repeated calls do not duplicate names.
        /// MemName and the two fan methods follow the same pattern.
        /// </summary>
        private void DriName()
        {
            DriveName = [];
            int cpid_L = cpuid.ListSensorDriveTEM.Count;
            for (var i = 0; i < cpid_L; i++)
            {
                DriveName.Add(cpuid.ListSensorDriveTEM[i].deviceName);
            }
        }
        private void MemName()
        {
            MemoryName = [];
            int cpid_M = cpuid.ListSensorMemoryTEM.Count;
            for (var i = 0; i < cpid_M; i++)
            {
                MemoryName.Add(cpuid.ListSensorMemoryTEM[i].deviceName);
            }
        }
        private void _FanName()
        {
            FanName = [];
            int cpid_F = cpuid.ListSensorFan.Count;
            for (var i = 0; i < cpid_F; i++)
            {
                FanName.Add(cpuid.ListSensorFan[i].sensorName);
            }
        }
        private void _FanNamePWM()
        {
            FanNamePWM = [];
            int cpid_F = cpuid.ListSensorFanPWM.Count;
            for (var i = 0; i < cpid_F; i++)
            {
                FanNamePWM.Add(cpuid.ListSensorFanPWM[i].sensorName);
            }
        }
        /// <summary>
        /// Rebuilds InformationUi_List in display order, with No numbered from 0. The order is
        /// None, CPU temperature and load, temperature and load for up to three GPUs, the
        /// motherboard, then one entry per fan and per PWM fan. CpuName, MbName, GpuName1 to 3,
        /// FanName and FanNamePWM must be filled first. With two GPUs, three fans and one PWM fan,
        /// that gives 1 + 2 + 4 + 1 + 3 + 1 = 12 entries, No 0 to 11.
        /// </summary>
        private void LoadCPU_ID()
        {
            InforNo = 0;
            InformationUi_List.Clear();
            InformationUi_List.Add(new Infor { Devices = -1, Sensors = 0, UiName = Lang.LanguageManager.Instance.GetLocalizedString("StrLcdDataNoneService"), DriveName = "None", No = 0, UiText = "" });
            InformationUi_List.Add(new Infor { Devices = 4, Sensors = 2, UiName = Lang.LanguageManager.Instance.GetLocalizedString("StrLcdCpuTempService"), DriveName = CpuName, No = ++InforNo, UiText = "CPU Temp." });
            InformationUi_List.Add(new Infor { Devices = 4, Sensors = 32, UiName = Lang.LanguageManager.Instance.GetLocalizedString("StrLcdCpuUtilizationService"), DriveName = CpuName, No = ++InforNo, UiText = "CPU Load" });
            // The number of GPU entry pairs follows the count in ListSensorGpuTEM, up to three,
            // matching the names GpuName stores.
            int cpid_L = cpuid.ListSensorGpuTEM.Count;
            if (cpid_L >= 1)
            {
                InformationUi_List.Add(new Infor { Devices = 20, Sensors = 2, UiName = Lang.LanguageManager.Instance.GetLocalizedString("StrLcdGpuTemp"), DriveName = GpuName1, No = ++InforNo, UiText = "GPU Temp." });
                InformationUi_List.Add(new Infor { Devices = 20, Sensors = 32, UiName = Lang.LanguageManager.Instance.GetLocalizedString("StrLcdGpuUtilization"), DriveName = GpuName1, No = ++InforNo, UiText = "GPU Load" });
            }
            if (cpid_L >= 2)
            {
                InformationUi_List.Add(new Infor { Devices = 20, Sensors = 2, UiName = Lang.LanguageManager.Instance.GetLocalizedString("StrLcdGpu2Temp"), DriveName = GpuName2, No = ++InforNo, UiText = "GPU2 Temp." });
                InformationUi_List.Add(new Infor { Devices = 20, Sensors = 32, UiName = Lang.LanguageManager.Instance.GetLocalizedString("StrLcdGpu2Utilization"), DriveName = GpuName2, No = ++InforNo, UiText = "GPU2 Load" });
            }
            if (cpid_L >= 3)
            {
                InformationUi_List.Add(new Infor { Devices = 20, Sensors = 2, UiName = Lang.LanguageManager.Instance.GetLocalizedString("StrLcdGpu3Temp"), DriveName = GpuName3, No = ++InforNo, UiText = "GPU3 Temp." });
                InformationUi_List.Add(new Infor { Devices = 20, Sensors = 32, UiName = Lang.LanguageManager.Instance.GetLocalizedString("StrLcdGpu3Utilization"), DriveName = GpuName3, No = ++InforNo, UiText = "GPU3 Load" });
            }
            InformationUi_List.Add(new Infor { Devices = 400, Sensors = 2, UiName = Lang.LanguageManager.Instance.GetLocalizedString("StrLcdMBTem"), DriveName = MbName, No = ++InforNo, UiText = "MB Temp." });
            foreach (var name in FanName)
            {
                InformationUi_List.Add(new Infor { Devices = 1, Sensors = 4, UiName = "FAN " + name, DriveName = name, No = ++InforNo, UiText = "FAN " + name });
            }
            foreach (var name in FanNamePWM)
            {
                InformationUi_List.Add(new Infor { Devices = 2, Sensors = 4, UiName = "FAN " + name, DriveName = name, No = ++InforNo, UiText = "FAN " + name });
            }
        }

        /// <summary>
        /// Applies the nickname txNit to every entry whose DriveName, Devices and Sensors equal
        /// txDev, noDev and noSen. If several entries match, they all get it.
        /// </summary>
        private void UpNickName()
        {
            foreach (Infor b in InformationUi_List)
            {
                if (txDev.Equals(b.DriveName) & (noDev == b.Devices) & (noSen == b.Sensors))
                {
                    b.UiText = txNit;
                }
            }
        }
    }
}
