/*
 * Lays out and draws three data blocks on a canvas the size of the LCD, and declares the
 * serializable layout classes that describe backgrounds and data slots. It also builds video and
 * image thumbnails for the album grids. For each block, BData computes a cell rectangle, aligns
 * the matching UI element to it, then draws the block into the Graphics, passing the shared
 * OverlayState by ref to both calls. Loader is a per-file object whose fields must be set before
 * its MediaPlayer events fire. LoadImageFileAsync throttles image loads with a semaphore and
 * updates the UniformGrid_Img tiles on the dispatcher.
 */
using GallaRo;
using LibVLCSharp.Shared;
using Newtonsoft.Json;
using OpenCvSharp;
using OpenCvSharp.Extensions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Resources;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using DalsaVio;

namespace SELLANOR.Page.MainLCDDisplay
{
    /// <summary>
    /// DataTheme2.xaml 的互動邏輯
    /// </summary>
    public partial class DataTheme2 : System.Windows.Controls.UserControl
    {
        #region DATA
        private void BData(Graphics g, [Optional, DefaultParameterValue(24d)] double TitleFontSize, [Optional, DefaultParameterValue(72d)] double DataFontSize, [Optional, DefaultParameterValue(24d)] double UnitFontSize, ref OverlayState state)
        {
            // Block order A, B, C fixes the screen order left to right; each block takes its
            // title, data and unit text from the state, font sizes from the matching XAML text
            // elements, and its colour from that slot's R, G and B values in the state.
            var dataBlocks = new DataBlock[]
            {
                new DataBlock(state.DTitA, state.DDatA, state.DUitA,
                    Data1_4ATexTitle.FontSize, Data1_4ATexData.FontSize, Data1_4ATexDataUnit.FontSize, System.Drawing.Color.FromArgb(state.Ra, state.Ga, state.Ba)),

                new DataBlock(state.DTitB, state.DDatB, state.DUitB,
                    Data1_4BTexTitle.FontSize, Data1_4BTexData.FontSize, Data1_4BTexDataUnit.FontSize, System.Drawing.Color.FromArgb(state.Rb, state.Gb, state.Bb)),

                new DataBlock(state.DTitC, state.DDatC, state.DUitC,
                    Data1_4CTexTitle.FontSize, Data1_4CTexData.FontSize, Data1_4CTexDataUnit.FontSize, System.Drawing.Color.FromArgb(state.Rc, state.Gc, state.Bc))
            };

            int cellWidth = 186;
            int cellHeight = 186;
            // With three blocks, four gaps (left margin, two between, right margin) share the
            // leftover width, so gapCount equals the block count plus one.
            int gapCount = 4;

            // Integer division spreads the free width into equal gaps; for example, a 960-wide
            // display gives (960 - 3*186) / 4 = 100, so cells start at x = 100, 386 and 672, and
            // the last cell ends at 858.
            int xPos = (nLCDDisplayWidth - (dataBlocks.Length * cellWidth)) / gapCount;
            // Centres the cells vertically; a 480-high display gives (480 - 186) / 2 = 147.
            int yPos = (nLCDDisplayHeight - cellHeight) / 2;

            for (int i = 0; i < dataBlocks.Length; i++)
            {
                int x = xPos + (i * (cellWidth + xPos));

                var block = dataBlocks[i];

                // The index picks the canvas element that pairs with the block; the element is
                // aligned to the same rectangle before the block is drawn, and both calls share
                // the same state.
                if (i == 0)
                    AlignCanvasElementToUI(B1_Data1_4A, x, yPos, cellWidth, cellHeight, ref state);
                else if (i == 1)
                    AlignCanvasElementToUI(B1_Data1_4B, x, yPos, cellWidth, cellHeight, ref state);
                else if (i == 2)
                    AlignCanvasElementToUI(B1_Data1_4C, x, yPos, cellWidth, cellHeight, ref state);

                // This horizontal layout passes false for the flag, where the vertical variant
                // below passes true.
                DrawDataBlock(g, block, x, yPos, cellWidth, cellHeight, false, ref state);
            }
        }

        /// <summary>
        /// Vertical variant of BData: the same three blocks are stacked in one centred column of
        /// 186x120 cells instead of sitting side by side.
        /// </summary>
        private void BData_old(Graphics g, [Optional, DefaultParameterValue(24d)] double TitleFontSize, [Optional, DefaultParameterValue(72d)] double DataFontSize, [Optional, DefaultParameterValue(24d)] double UnitFontSize, ref OverlayState state)
        {
            var dataBlocks1_3 = new DataBlock[]
            {
                new DataBlock(state.DTitA, state.DDatA, state.DUitA,
                    Data1_4ATexTitle.FontSize, Data1_4ATexData.FontSize, Data1_4ATexDataUnit.FontSize, System.Drawing.Color.FromArgb(state.Ra, state.Ga, state.Ba)),

                new DataBlock(state.DTitB, state.DDatB, state.DUitB,
                    Data1_4BTexTitle.FontSize, Data1_4BTexData.FontSize, Data1_4BTexDataUnit.FontSize, System.Drawing.Color.FromArgb(state.Rb, state.Gb, state.Bb)),

                new DataBlock(state.DTitC, state.DDatC, state.DUitC,
                    Data1_4CTexTitle.FontSize, Data1_4CTexData.FontSize, Data1_4CTexDataUnit.FontSize, System.Drawing.Color.FromArgb(state.Rc, state.Gc, state.Bc))
            };

            int cellWidth = 186;
            int cellHeight = 120;
            int gapCount = 4;

            // Leftover height is split into four gaps; a 480-high display gives (480 - 3*120) / 4
            // = 30, so rows start at y = 30, 180 and 330, and the last one ends at 450.
            int yPos = (nLCDDisplayHeight - (dataBlocks1_3.Length * cellHeight)) / gapCount;
            // The column is centred horizontally; a 960-wide display gives (960 - 186) / 2 = 387.
            int xPos = (nLCDDisplayWidth - cellWidth) / 2;

            for (int i = 0; i < dataBlocks1_3.Length; i++)
            {
                // Each later row moves down by one cell height plus one gap.
                int y = yPos + (i * (cellHeight + yPos));

                var block = dataBlocks1_3[i];

                if (i == 0)
                    AlignCanvasElementToUI(B1_Data1_4A, xPos, y, cellWidth, cellHeight, ref state);
                else if (i == 1)
                    AlignCanvasElementToUI(B1_Data1_4B, xPos, y, cellWidth, cellHeight, ref state);
                else if (i == 2)
                    AlignCanvasElementToUI(B1_Data1_4C, xPos, y, cellWidth, cellHeight, ref state);

                DrawDataBlock(g, block, xPos, y, cellWidth, cellHeight, true, ref state);
            }
        }
        #endregion

        /// <summary>
        /// Marked [Serializable] so it can be persisted through runtime serialization; it groups
        /// four layouts, S1 to S4, under one record.
        /// </summary>
        [Serializable]
        public class ClassDisplay
        {
            public int Infor_No { get; set; } // 0: no
            public UsrDataS usrDataS1 { get; set; } // S1 Lauout
            public UsrDataS usrDataS2 { get; set; } // S2 Lauout
            public UsrDataS usrDataS3 { get; set; } // S3 Lauout
            public UsrDataS usrDataS4 { get; set; } // S4 Lauout
        }

        /// <summary>
        /// One layout: a background mode and path plus four data slots, A to D.
        /// </summary>
        [Serializable]
        public class UsrDataS
        {
            public int UsrBackSort { get; set; } // 背景顯示方法
            public string UsrBackPath { get; set; } // 背景路徑

            public UsrData usrDataA { get; set; } // 數據A
            public UsrData usrDataB { get; set; } // 數據B
            public UsrData usrDataC { get; set; } // 數據C
            public UsrData usrDataD { get; set; } // 數據D
        }

        /// <summary>
        /// 使用者資料
        /// </summary>
        [Serializable]
        public class UsrData
        {
            public string Title { get; set; }
            public string Color { get; set; }

            public byte R { get; set; }
            public byte G { get; set; }
            public byte B { get; set; }

            public string InforName { get; set; }
            public int InforDEVICE { get; set; }
            public int InforSENSOR { get; set; }
        }

        /// <summary>
        /// Not marked [Serializable], unlike the layout classes above, so it is not part of that
        /// serialized graph.
        /// </summary>
        public class Infor
        {
            public int Devices { get; set; }
            public int Sensors { get; set; }

            public string DriveName { get; set; }
            public string UiName { get; set; }

            public string UiText { get; set; } // ','格式: Unit
            public int No { get; set; }

        }

        #region Video
        /// <summary>
        /// Holds one video file's thumbnail job: the caller fills filePath, mediaPlayer, owner,
        /// videoCacheItem and maxDimension, then hooks the two handlers to the player. Every path
        /// through the handlers ends by releasing the player, through owner.CleanupMediaPlayer on
        /// error and mediaPlayer.Close otherwise.
        /// </summary>
        public class Loader
        {
            public string filePath;

            // Variables for video loading
            public System.Windows.Media.MediaPlayer mediaPlayer;
            public DataTheme2 owner;
            public VideoData videoCacheItem;
            public int maxDimension;

            // For loader error (Thumbnail = Null) (Fail)
            public void MediaPlayer_Error(object sender2, ExceptionEventArgs args)
            {
                // Runs synchronously on the owner's UI thread because it creates a BitmapImage and
                // changes controls in the video grid.
                owner.Dispatcher.Invoke(() =>
                {
                    // Create a placeholder thumbnail instead of loading the actual video
                    Console.WriteLine($"{OEMManager.Current.APP_NAME}: Album:LoadVideosFile({filePath}) : Failed to load video: {args.ErrorException.Message}");

                    var placeholderBitmap = new BitmapImage();
                    placeholderBitmap.BeginInit();
                    placeholderBitmap.UriSource = new Uri("pack://application:,,,/Img/Common/FAIL_placeholder.png");
                    placeholderBitmap.EndInit();

                    videoCacheItem.Thumbnail = placeholderBitmap;
                    // The item is marked loaded even on failure, so it carries the fail
                    // placeholder instead of staying unloaded.
                    videoCacheItem.IsDataLoaded = true;

                    // The grid tile for this file is the RadioButton whose Tag equals filePath; if
                    // none is found, only the cache item changes.
                    var radioButton = owner.UniformGrid_Mp4.Children.OfType<RadioButton>().FirstOrDefault(rb => rb.Tag as string == filePath);
                    if (radioButton != null)
                    {
                        var grid = radioButton.Content as Grid;
                        if (grid != null && grid.Children.Count > 0)
                        {
                            var image = grid.Children.OfType<System.Windows.Controls.Image>().FirstOrDefault();
                            if (image != null)
                            {
                                image.Source = videoCacheItem.Thumbnail;
                            }
                        }
                    }

                    owner.CleanupMediaPlayer(mediaPlayer);
                });
            }

            /// <summary>
            /// async void because it is an event handler; exceptions after an await are not
            /// returned to the caller.
            /// </summary>
            public async void MediaPlayer_MediaOpened(object sender, EventArgs e)
            {
                // Wait for the video to be fully open
                await Task.Delay(100);

                // Get video dimensions
                int videoWidth = mediaPlayer.NaturalVideoWidth;
                int videoHeight = mediaPlayer.NaturalVideoHeight;

                // When the reported width is below 10 or above 480 and the height is exactly 480,
                // the width is replaced by the width of the panel picked by owner._Style. For
                // example, a reported 0x480 with _Style 2 becomes 272x480. Any other height keeps
                // the reported width.
                if (videoWidth < 10 || videoWidth > 480)  // 480*272
                {
                    if (videoHeight == 480)
                    {
                        switch (owner._Style)
                        {
                            case 1:
                                {
                                    // LCD_320x240
                                    // LCD_320x480
                                    videoWidth = 480;
                                }
                                break;
                            case 3:
                                {
                                    // LCD_320x480_HI8561
                                    videoWidth = 480;
                                }
                                break;
                            case 2:
                                {
                                    // LCD_272x480
                                    videoWidth = 272;
                                }
                                break;
                            case 4:
                                {
                                    // LCD_1480x480
                                    videoWidth = 1480;
                                }
                                break;
                            case 5:
                                {
                                    // LCD_960x480
                                    videoWidth = 960;
                                }
                                break;
                            case 6:
                                {
                                    // LCD_2240x480
                                    videoWidth = 2240;
                                }
                                break;
                            default:
                                {
                                    videoWidth = 480;
                                }
                                break;
                        }
                    }
                }
                // Limit check after the width correction: 1920x1080 passes, but 3840x2160 is
                // skipped. A width set to 2240 for _Style 6 is also over the limit, so that case
                // ends up on this path.
                if (videoWidth > 1921 || videoHeight > 1081)
                {
                    Console.WriteLine($"{OEMManager.Current.APP_NAME}: Album:LoadVideosFile({filePath}) : Resolution too large ({videoWidth}x{videoHeight}), skip thumbnail.");

                    await owner.Dispatcher.InvokeAsync(() =>
                    {
                        // Create a placeholder thumbnail instead of loading the actual video
                        var placeholderBitmap = new BitmapImage();
                        placeholderBitmap.BeginInit();
                        placeholderBitmap.UriSource = new Uri("pack://application:,,,/Img/Common/FAIL_placeholder.png");
                        placeholderBitmap.EndInit();

                        videoCacheItem.Thumbnail = placeholderBitmap;
                        // The skipped item still records its dimensions and a zero duration and is
                        // flagged IsResolutionTooLarge, so the tile's tooltip can show why it was
                        // skipped.
                        videoCacheItem.Dimensions = (videoWidth, videoHeight);
                        videoCacheItem.Duration = TimeSpan.Zero;
                        videoCacheItem.IsDataLoaded = true;
                        videoCacheItem.IsResolutionTooLarge = true;

                        var radioButton = owner.UniformGrid_Mp4.Children.OfType<RadioButton>().FirstOrDefault(rb => rb.Tag as string == filePath);
                        if (radioButton != null)
                        {
                            var grid = radioButton.Content as Grid;
                            if (grid != null && grid.Children.Count > 0)
                            {
                                var image = grid.Children.OfType<System.Windows.Controls.Image>().FirstOrDefault();
                                if (image != null)
                                {
                                    image.Source = videoCacheItem.Thumbnail;
                                }
                            }

                            radioButton.ToolTip = $"Filename: {Path.GetFileName(filePath)}\n" +
                                                $"Resolution too large: {videoWidth}x{videoHeight} (skipped)";
                        }
                    });

                    // Closes the player and returns before any frame is seeked or rendered.
                    mediaPlayer.Close();
                    return;
                }

                // Get video duration
                TimeSpan videoDuration = mediaPlayer.NaturalDuration.HasTimeSpan
                    ? mediaPlayer.NaturalDuration.TimeSpan
                    : TimeSpan.Zero;

                // Calculate dimensions maintaining aspect ratio
                double scale = Math.Min((double)maxDimension / videoWidth,
                                       (double)maxDimension / videoHeight);
                // Casting truncates; for example, 1920x1080 with maxDimension 160 gives scale =
                // min(0.0833, 0.148), so the thumbnail is 160x90, and the longer side always
                // equals maxDimension.
                int scaledWidth = (int)(videoWidth * scale);
                int scaledHeight = (int)(videoHeight * scale);

                // Calculate thumbnail position (20% of duration)
                double totalMilliseconds = videoDuration.TotalMilliseconds / 5;
                // Seeks to one fifth of the length, so a 50-second video is captured at 10
                // seconds; with no known duration the seek goes to zero.
                mediaPlayer.Position = TimeSpan.FromMilliseconds(totalMilliseconds);

                // Wait for position to be set
                await Task.Delay(200);

                // 96 DPI makes the bitmap's pixel size equal its device-independent size, so it
                // matches scaledWidth x scaledHeight exactly.
                var renderTargetBitmap = new RenderTargetBitmap(
                                    scaledWidth,
                                    scaledHeight,
                                    96, 96,
                                    PixelFormats.Default);

                // Create drawing visual
                DrawingVisual drawingVisual = new DrawingVisual();
                using (DrawingContext drawingContext = drawingVisual.RenderOpen())
                {
                    // Draws the player's current frame scaled into the full target rectangle; the
                    // aspect ratio is kept because the scaled size came from a single scale
                    // factor.
                    drawingContext.DrawVideo(mediaPlayer, new System.Windows.Rect(0, 0, scaledWidth, scaledHeight));
                }
                renderTargetBitmap.Render(drawingVisual);
                // A frozen bitmap is immutable and can be used from threads other than the one
                // that made it.
                renderTargetBitmap.Freeze();

                await owner.Dispatcher.InvokeAsync(() =>
                {
                    try
                    {
                        // All cache fields are written on the UI thread, so readers of the cache
                        // item on that thread see them together.
                        videoCacheItem.Thumbnail = owner.ConvertRenderTargetBitmapToBitmapImage(renderTargetBitmap);
                        videoCacheItem.Dimensions = (videoWidth, videoHeight);
                        videoCacheItem.Duration = videoDuration;
                        videoCacheItem.IsDataLoaded = true;
                        videoCacheItem.IsResolutionTooLarge = false;   // 本次為成功

                        Console.WriteLine($"{OEMManager.Current.APP_NAME}: Album:LoadVideosFile({filePath}) : Success ({scaledWidth}x{scaledHeight} : {videoDuration})");

                        var radioButton = owner.UniformGrid_Mp4.Children.OfType<RadioButton>().FirstOrDefault(rb => rb.Tag as string == filePath);
                        if (radioButton != null)
                        {
                            var grid = radioButton.Content as Grid;
                            if (grid != null && grid.Children.Count > 0)
                                {
                                    var image = grid.Children.OfType<System.Windows.Controls.Image>().FirstOrDefault();
                                    if (image != null)
                                    {
                                        image.Source = videoCacheItem.Thumbnail;
                                    }
                                }

                                radioButton.ToolTip = $"Filename: {Path.GetFileName(filePath)}\n" +
                                                    $"Dimensions: {videoCacheItem.Dimensions.Item1}x{videoCacheItem.Dimensions.Item2}\n" +
                                                    $"Duration: {videoCacheItem.Duration}";
                        }
                    }
                    finally
                    {
                        // In finally, so the player closes even if the conversion or the UI update
                        // throws.
                        mediaPlayer.Close(); // Ensure release after success
                    }
                });
            }
        }
        #endregion



        #region Image

        private List<string> GetImageFiles(string folderPath, string[] supportedExtensions)
        {
            // Each extension string is used as a search pattern in the top folder only; results
            // come grouped by pattern order. Directory.EnumerateFiles throws if the folder does
            // not exist.
            return supportedExtensions
                .SelectMany(ext => Directory.EnumerateFiles(folderPath, ext, SearchOption.TopDirectoryOnly))
                .Distinct() // Avoid duplicates if some files match multiple patterns
                .ToList();
        }

        /// <summary>
        /// Loads a single image thumbnail and shows it. The file must already have an entry in
        /// imageCache; files with no entry, or whose entry is already loaded, are skipped without
        /// any UI change. The semaphore is shared by all calls, so its count limits how many loads
        /// run at the same time.
        /// </summary>
        private async Task LoadImageFileAsync(string file, ObservableCollection<ImageData> imageCollection, BitmapImage placeholderImageSource, SemaphoreSlim semaphore, Dictionary<string, ImageData> imageCache)
        {
            // Limit concurrency
            await semaphore.WaitAsync();

            try
            {
                if (imageCache.TryGetValue(file, out var imageData) && !imageData.IsDataLoaded)
                {
                    // Move CPU-bound work (e.g., creating BitmapSource) to a background thread
                    await Task.Run(() => LoadImageFile(file, imageData, 80)); // Assume LoadImageFile is synchronous

                    // Grid children and the bound collection are changed only on the dispatcher
                    // thread.
                    await Dispatcher.InvokeAsync(() =>
                    {
                        var radioButton = UniformGrid_Img.Children
                            .OfType<RadioButton>()
                            .FirstOrDefault(rb => rb.Tag as string == file);

                        // When no tile exists yet, one is created, showing the placeholder if
                        // loading left the item unloaded. An existing tile is updated only when a
                        // thumbnail is ready.
                        if (radioButton == null)
                        {
                            System.Windows.Controls.Image img = new System.Windows.Controls.Image
                            {
                                Source = imageData.IsDataLoaded ? imageData.Thumbnail : placeholderImageSource
                            };
                            AddBackgroundTile(UniformGrid_Img, img, 1, file, false);
                        }
                        else if (imageData.IsDataLoaded)
                        {
                            var grid = radioButton.Content as Grid;
                            if (grid?.Children.Count > 0)
                            {
                                var image = grid.Children.OfType<System.Windows.Controls.Image>().FirstOrDefault();
                                if (image != null)
                                {
                                    image.Source = imageData.Thumbnail;
                                }
                            }
                        }

                        // The Contains check keeps a repeated call for the same file from adding
                        // it to the collection twice.
                        if (!imageCollection.Contains(imageData))
                        {
                            imageCollection.Add(imageData);
                        }
                    });
                }
            }
            finally
            {
                // Releasing in finally means a failed load still frees its slot, so waiting calls
                // are not blocked for good.
                semaphore.Release(); // Ensure release on exception
            }
        }
        #endregion
    }
}
