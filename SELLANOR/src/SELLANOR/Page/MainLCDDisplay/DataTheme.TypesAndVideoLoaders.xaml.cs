/*
 * Builds video thumbnails for the clip buttons in UniformGrid_Mp4, and holds several serializable
 * settings types nested in DataTheme. Each opened handler reads the player's natural size and
 * corrects the width for 480-high sources by _Style. It then scales the size into a maxDimension
 * square, seeks to a fifth of the duration, waits, and draws one frame into a frozen
 * RenderTargetBitmap. On the dispatcher, the frame, size, duration and load flags go into the
 * shared VideoData item, and the RadioButton whose Tag equals the file path gets the image and a
 * tooltip. The rejected handlers put a placeholder into the same item and button and pass the
 * player to CleanupMediaPlayer.
 */
using GallaRo;
using DalsaVio;
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SELLANOR.Page.MainLCDDisplay
{
    /// <summary>
    /// DataTheme.xaml 的交互逻辑
    /// </summary>
    public partial class DataTheme : UserControl
    {
        public partial class ClassDisplay
        {
            /// <summary>
            /// Parameterless constructor with an empty body, so creating a ClassDisplay here runs
            /// no setup.
            /// </summary>
            public ClassDisplay()
            {               
            }
        }

        /// <summary>
        /// Marked Serializable so runtime serializers can store it; it groups a background sort
        /// number and path with four UsrData slots, A to D, each a separate object that is null
        /// until assigned.
        /// </summary>
        [Serializable]
        public class UsrDataS
        {
            public int UsrBackSort { get; set; }
            public string UsrBackPath { get; set; }
            public UsrData usrDataA { get; set; }
            public UsrData usrDataB { get; set; }
            public UsrData usrDataC { get; set; }
            public UsrData usrDataD { get; set; }
        }

        [Serializable]
        public class UsrData
        {
            /// <summary>
            /// Color text and the R, G and B bytes are independent properties; nothing here derives
            /// one from the other, so a writer has to keep them matching.
            /// </summary>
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
        /// Plain holder of device and sensor counts, names, UI text and a number; unlike the two
        /// types above it is not marked Serializable.
        /// </summary>
        public class Infor
        {
            public int Devices { get; set; }
            public int Sensors { get; set; }
            public string DriveName { get; set; }
            public string UiName { get; set; }
            public string UiText { get; set; }
            public int No { get; set; }
        }

        /// <summary>
        /// The method is async void, so callers cannot await it, and the player has to stay open
        /// until this method closes it because it is read and drawn after each await. The result is
        /// either a scaled frame or, for oversized video, a placeholder, written into
        /// videoCacheItem and the matching button.
        /// </summary>
        private async void CTL_MEDIAELEMENT_MEDIAOPENED6(MediaPlayer mediaPlayer, string filePath, VideoData videoCacheItem, int maxDimension)
        {
            await Task.Delay(100); // MUST wait for decoding
            int videoWidth = mediaPlayer.NaturalVideoWidth;
            int videoHeight = mediaPlayer.NaturalVideoHeight;
            // The width is replaced only when it reads below 10 or above 480 and the height is
            // exactly 480. For example, a 0x480 read with _Style 2 becomes 272x480, and a 640x480
            // read with _Style 1 becomes 480x480; a 1920x1080 read keeps its width.
            if (videoWidth < 10 || videoWidth > 480)
            {
                if (videoHeight == 480)
                {
                    switch (_Style) // Special operation; Some video media data can't get "NaturalVideoWidth"
                    {
                        case 1: // APAC
                            videoWidth = 480;
                            break;
                        case 3: // EMC
                            videoWidth = 480;
                            break;
                        case 2: // NTSC
                            videoWidth = 272;
                            break;
                        case 4: // EMC_ALTERA
                            // Style 4 gives 1480, which still passes the size filter below because
                            // it is under 1921.
                            videoWidth = 1480;
                            break;
                        default:
                            videoWidth = 480;
                            break;
                    }
                }
            }
            // The test runs on the corrected width and before the zero check, so a 0x0 read is not
            // caught here; 1921x1081 passes, while 1922 wide or 1082 high is skipped.
            if (videoWidth > (1080 + 841) || videoHeight > 1081) // Filter: larger than 1921x1081
            {
                Console.WriteLine($"{OEMManager.Current.APP_NAME}: Album:LoadVideosFile({filePath}) : Resolution too large ({videoWidth}x{videoHeight}), skip thumbnail.");                
                // The placeholder and flags are set through the dispatcher because the buttons are
                // UI elements; awaiting it means the player is closed only after the UI update has
                // run.
                await Dispatcher.InvokeAsync(() =>
                {
                    BitmapImage bi = new BitmapImage();
                    bi.BeginInit();
                    bi.UriSource = new Uri("pack://application:,,,/Img/Common/FAIL_placeholder.png");
                    bi.EndInit();
                    videoCacheItem.Thumbnail = bi;
                    videoCacheItem.Dimensions = (videoWidth, videoHeight);
                    videoCacheItem.Duration = TimeSpan.Zero;
                    videoCacheItem.IsDataLoaded = true;
                    // Dimensions keeps the measured size for the tooltip, and Duration is zero
                    // because no playback time was read on this path.
                    videoCacheItem.IsResolutionTooLarge = true;

                    // Buttons are matched by a string Tag equal to filePath; if none matches, only
                    // the cache item changes, and only the first Image in the button's Grid gets
                    // the new source.
                    var radioButton = UniformGrid_Mp4.Children.OfType<RadioButton>().FirstOrDefault(rb => rb.Tag as string == filePath);
                    if (radioButton != null)
                    {
                        var grid = radioButton.Content as Grid;
                        if (grid != null && grid.Children.Count > 0)
                        {
                            var image = grid.Children.OfType<Image>().FirstOrDefault();
                            if (image != null)
                            {
                                image.Source = videoCacheItem.Thumbnail;
                            }
                        }
                        // Skipped files show the name and measured size, while the success path
                        // shows size and duration instead.
                        radioButton.ToolTip = "Filename: " + System.IO.Path.GetFileName(filePath) +
                                             "\n" +
                                             $"Resolution too large: {videoWidth}x{videoHeight} (skipped)";
                    }
                });
                mediaPlayer.Close();
                return;
            }

            // A zero or negative size ends the load with the player closed and the cache item
            // untouched, so IsDataLoaded keeps its earlier value.
            if (videoWidth <= 0 || videoHeight <= 0)
            {
                mediaPlayer.Close();
                return;
            }

            // Step 2: Get video duration
            TimeSpan videoDuration = mediaPlayer.NaturalDuration.HasTimeSpan ?
                mediaPlayer.NaturalDuration.TimeSpan : TimeSpan.Zero;

            // Step 3: Calculate scaling factor
            double scaleFactor = Math.Min((double)maxDimension / videoWidth,
                                         (double)maxDimension / videoHeight);
            // The smaller of the two ratios keeps the aspect ratio inside a maxDimension square.
            // For example, 1920x1080 with maxDimension 160 scales by 0.0833 to 160x90. A width or
            // height of 0 returns earlier and never reaches this division.
            int scaledWidth = (int)(videoWidth * scaleFactor);
            int scaledHeight = (int)(videoHeight * scaleFactor);

            // Step 4: Seek to 20% position(Deafult First Frame)
            double seekPosition = videoDuration.TotalMilliseconds / 5;
            // For a 10 s clip the position is 2000 ms; an unknown duration gives 0.
            mediaPlayer.Position = TimeSpan.FromMilliseconds(seekPosition);

            // Wait for seek and rendering operation
            await Task.Delay(200);

            // Step 5: Render frame directly to RenderTargetBitmap
            var renderTargetBitmap = new RenderTargetBitmap(
                scaledWidth, scaledHeight, 96, 96, PixelFormats.Default
            );

            // The frame is drawn into a rectangle of the scaled size and rendered at 96 DPI, so
            // the bitmap's pixel size equals the scaled size.
            var drawingVisual = new DrawingVisual();
            using (var drawingContext = drawingVisual.RenderOpen())
            {
                drawingContext.DrawVideo(mediaPlayer, new Rect(0, 0, scaledWidth, scaledHeight));
            }
            renderTargetBitmap.Render(drawingVisual);
            // Freezing makes the bitmap read-only so it can be used inside the dispatcher callback
            // below.
            renderTargetBitmap.Freeze();

            // Step 6: Create BitmapImage
            await Dispatcher.InvokeAsync(() =>
            {
                try
                {
                    // The finally block closes the player even if this conversion or the button
                    // update throws.
                    videoCacheItem.Thumbnail = ConvertRenderTargetBitmapToBitmapImage(renderTargetBitmap);
                    // This is the corrected source size, not the scaled thumbnail size, and it is
                    // what the tooltip shows.
                    videoCacheItem.Dimensions = (videoWidth, videoHeight); // store original size
                    videoCacheItem.Duration = videoDuration;
                    videoCacheItem.IsDataLoaded = true;
                    // Setting false clears a flag left by an earlier oversized result for the same
                    // item.
                    videoCacheItem.IsResolutionTooLarge = false;
                    Console.WriteLine($"{OEMManager.Current.APP_NAME}: Album:LoadVideosFile({filePath}) : Success ({scaledWidth}x{scaledHeight} : {videoDuration})");

                    // Update corresponding RadioButton
                    var radioButton = UniformGrid_Mp4.Children.OfType<RadioButton>().FirstOrDefault(rb => rb.Tag as string == filePath);
                    if (radioButton != null)
                    {
                        // Update video background
                        var grid = radioButton.Content as Grid;
                        if (grid != null && grid.Children.Count > 0)
                        {
                            var image = grid.Children.OfType<Image>().FirstOrDefault();
                            if (image != null)
                            {
                                image.Source = videoCacheItem.Thumbnail;
                            }
                        }

                        // Set tooltip
                        radioButton.ToolTip = "Filename: " + System.IO.Path.GetFileName(filePath) +
                                             "\n" +
                                             $"Dimensions: {videoCacheItem.Dimensions.Item1}x{videoCacheItem.Dimensions.Item2}\n" +
                                             $"Duration: {videoCacheItem.Duration}";
                    }
                }
                finally
                {
                    mediaPlayer.Close();
                }
            });
        }

        /// <summary>
        /// Dispatcher.Invoke runs the body synchronously on the UI thread, blocking the caller
        /// until the placeholder is shown. Unlike the opened handlers, this one releases the player
        /// through CleanupMediaPlayer rather than Close.
        /// </summary>
        private void Ctl_LoadRejectedHandler8(MediaPlayer mediaPlayer, string filePath, VideoData videoCacheItem, ExceptionEventArgs args)
        {
            Dispatcher.Invoke(() =>
            {
                Console.WriteLine($"{OEMManager.Current.APP_NAME}: Album:LoadVideosFile({filePath}) : Failed to load video: {args.ErrorException.Message}");
                BitmapImage bitmapImage = new BitmapImage();
                bitmapImage.BeginInit();
                bitmapImage.UriSource = new Uri("pack://application:,,,/Img/Common/FAIL_placeholder.png");
                bitmapImage.EndInit();
                videoCacheItem.Thumbnail = bitmapImage;
                // The item is marked loaded even though loading failed; Dimensions, Duration and
                // IsResolutionTooLarge keep their earlier values.
                videoCacheItem.IsDataLoaded = true;

                // No tooltip is set on this path, so a matched button keeps whatever tooltip it
                // had.
                var radioButton = UniformGrid_Mp4.Children.OfType<RadioButton>().FirstOrDefault(rb => rb.Tag as string == filePath);
                if (radioButton != null)
                {
                    // Update video background
                    var grid = radioButton.Content as Grid;
                    if (grid != null && grid.Children.Count > 0)
                    {
                        var image = grid.Children.OfType<Image>().FirstOrDefault();
                        if (image != null)
                        {
                            image.Source = videoCacheItem.Thumbnail;
                        }
                    }
                }

                CleanupMediaPlayer(mediaPlayer);
            });
        }

        /// <summary>
        /// Variant of the thumbnail loader with no decode delay, no size filter and no style 4
        /// case. Size is read at once, so a zero width or height from an early read skips the
        /// thumbnail.
        /// </summary>
        private async void CTL_MEDIAELEMENT_MEDIAOPENED5(MediaPlayer mediaPlayer, string filePath, VideoData videoCacheItem, int maxDimension)
        {
            int videoWidth = mediaPlayer.NaturalVideoWidth;
            int videoHeight = mediaPlayer.NaturalVideoHeight;
            // This is the same width correction as the loader above but without case 4, so _Style
            // 4 falls to the default of 480.
            if (videoWidth < 10 || videoWidth > 480)
            {
                if (videoHeight == 480)
                {
                    switch (_Style) // Special operation; Some video media data can't get "NaturalVideoWidth"
                    {
                        case 1: // APAC
                            videoWidth = 480;
                            break;
                        case 3: // EMC
                            videoWidth = 480;
                            break;
                        case 2: // NTSC
                            videoWidth = 272;
                            break;
                        default:
                            videoWidth = 480;
                            break;
                    }
                }
            }

            // With no size filter, this is the only guard before scaling, and it keeps scaleFactor
            // finite.
            if (videoWidth <= 0 || videoHeight <= 0)
            {
                mediaPlayer.Close();
                return;
            }

            TimeSpan videoDuration = mediaPlayer.NaturalDuration.HasTimeSpan ?
                mediaPlayer.NaturalDuration.TimeSpan : TimeSpan.Zero;

            // Step 3: Calculate scaling factor
            double scaleFactor = Math.Min((double)maxDimension / videoWidth,
                                         (double)maxDimension / videoHeight);
            // Truncation drops fractions: 640x360 with maxDimension 100 scales by 0.15625 to
            // 100x56.25, which is kept as 100x56.
            int scaledWidth = (int)(videoWidth * scaleFactor);
            int scaledHeight = (int)(videoHeight * scaleFactor);

            // Step 4: Seek to 20% position(Deafult First Frame)
            double seekPosition = videoDuration.TotalMilliseconds / 5;
            mediaPlayer.Position = TimeSpan.FromMilliseconds(seekPosition);

            // Wait for seek and rendering operation
            await Task.Delay(200);

            // Width and height come straight from the scale. A very large source size
            // gives an unusable bitmap size here, since there is no filter before this.
            var renderTargetBitmap = new RenderTargetBitmap(
            scaledWidth, scaledHeight, 96, 96, PixelFormats.Default
            );

            var drawingVisual = new DrawingVisual();
            using (var drawingContext = drawingVisual.RenderOpen())
            {
                drawingContext.DrawVideo(mediaPlayer, new Rect(0, 0, scaledWidth, scaledHeight));
            }
            renderTargetBitmap.Render(drawingVisual);
            renderTargetBitmap.Freeze();

            await Dispatcher.InvokeAsync(() =>
            {
                try
                {
                    videoCacheItem.Thumbnail = ConvertRenderTargetBitmapToBitmapImage(renderTargetBitmap);
                    videoCacheItem.Dimensions = (videoWidth, videoHeight); // store original size
                    videoCacheItem.Duration = videoDuration;
                    // This block matches the loader above except for the log tag and that
                    // IsResolutionTooLarge is never written, so the item keeps its earlier value.
                    videoCacheItem.IsDataLoaded = true;
                    Console.WriteLine($"{OEMManager.Current.APP_NAME}: Data:LoadVideosFile({filePath}) : Success to get video data({scaledWidth}x{scaledHeight} : {videoDuration})");

                    // update corresponding RadioButton
                    var radioButton = UniformGrid_Mp4.Children.OfType<RadioButton>().FirstOrDefault(rb => rb.Tag as string == filePath);
                    if (radioButton != null)
                    {
                        // update video background
                        var grid = radioButton.Content as Grid;
                        if (grid != null && grid.Children.Count > 0)
                        {
                            var image = grid.Children.OfType<Image>().FirstOrDefault();
                            if (image != null)
                            {
                                image.Source = videoCacheItem.Thumbnail;
                            }
                        }

                        // Set tooltip
                        radioButton.ToolTip = "Filename: " + System.IO.Path.GetFileName(filePath) +
                                             "\n" +
                                             $"Dimensions: {videoCacheItem.Dimensions.Item1}x{videoCacheItem.Dimensions.Item2}\n" +
                                             $"Duration: {videoCacheItem.Duration}";
                    }
                }
                finally
                {
                    mediaPlayer.Close();
                }
            });
        }

        /// <summary>
        /// This matches Ctl_LoadRejectedHandler8 except for the log tag, and it does not set
        /// IsDataLoaded, so after a failure the item keeps its earlier load state.
        /// </summary>
        private void Ctl_LoadRejectedHandler7(MediaPlayer mediaPlayer, string filePath, VideoData videoCacheItem, ExceptionEventArgs args)
        {
            Dispatcher.Invoke(() =>
            {
                Console.WriteLine($"{OEMManager.Current.APP_NAME}: Data:LoadVideosFile({filePath}) : Failed to load video: {args.ErrorException.Message}");
                BitmapImage bitmapImage = new BitmapImage();
                bitmapImage.BeginInit();
                bitmapImage.UriSource = new Uri("pack://application:,,,/Img/Common/FAIL_placeholder.png");
                bitmapImage.EndInit();
                videoCacheItem.Thumbnail = bitmapImage;

                var radioButton = UniformGrid_Mp4.Children.OfType<RadioButton>().FirstOrDefault(rb => rb.Tag as string == filePath);
                if (radioButton != null)
                {
                    var grid = radioButton.Content as Grid;
                    if (grid != null && grid.Children.Count > 0)
                    {
                        var image = grid.Children.OfType<Image>().FirstOrDefault();
                        if (image != null)
                        {
                            image.Source = videoCacheItem.Thumbnail;
                        }
                    }
                }

                CleanupMediaPlayer(mediaPlayer);
            });
        }
    }
}
