/*
 * Runs a WPF dialog that previews an image or video, lets the user mark a crop rectangle and
 * writes a converted file into an output folder. ApplyInitialSettings reads DevicePID,
 * InputFilePath and OutputFolderPath, so these must be set before it runs. OutputFileName holds
 * the written file after a successful conversion. Every load path ends in LoadImageVideoFile,
 * which fits the preview into 640x480 and records the canvas-to-source scale in scaleX and scaleY.
 * Mouse handlers keep one rectangle at the Xscale:Yscale ratio. Convert maps that rectangle to
 * source pixels and crops a video through GACommonMedia or an image to JPEG, while auto-fit mode
 * letterboxes the whole frame instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Microsoft.Win32;
using GarraDor;
using GallaRo;
using System.Windows.Media.Imaging;
using System.Media;


namespace SELLANOR.Common
{
    /// <summary>
    /// Interaction logic for ConvertDialog.xaml
    /// </summary>
    public partial class ConvertDialog : Window
    {


        /// <summary>
        /// Created once in LoadSettings from the constructor with a per-application Tools\Convert
        /// key path. It remembers the last "InputFolder" and "OutputFolder" between sessions.
        /// </summary>
        private GACommonRegSettingsManager? settingsManager;

        /// <summary>
        /// Size of the box the preview is fitted into. CalculateFitSize never returns a canvas
        /// larger than this.
        /// </summary>
        private int editScreenWidth = 640;
        private int editScreenHeight = 480;

        /// <summary>
        /// The one crop rectangle on DrawingCanvas, or null when none is shown. Every path that
        /// makes a new one removes the old one from the canvas first.
        /// </summary>
        private Rectangle? currentRect;
        private Point rectStartPoint; // 起始坐標
        /// <summary>
        /// Source pixels per canvas unit, set by SetImageRange or SetImage.
        /// TryGetRealCropRectFromCurrentRect multiplies canvas coordinates by these to get source
        /// coordinates.
        /// </summary>
        private float scaleX;
        private float scaleY;
        /// <summary>
        /// True only between a left press inside the existing rectangle and the next left release.
        /// While it is set, MouseMove drags the rectangle instead of resizing it.
        /// </summary>
        private bool isMoving = false;
        private Point moveStartPoint;

        string DialogOpenFile_Image = "Image/Video Files(*.PNG;*.JPG;*.JPEG;*.GIF;*.MP4)|*.PNG;*.JPG;*.JPEG;*.GIF;*.MP4;*.MOV;*.AVI";

        /// <summary>
        /// Path of whatever media is loaded now, image or video, despite the name. Empty means
        /// nothing is loaded yet, and canvas clicks or the default-crop button then open the file
        /// picker instead.
        /// </summary>
        private string orgMP4File = "";

        private string inputVideosPath = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
        /// <summary>
        /// Where converted files are written. ApplyInitialSettings replaces this with
        /// OutputFolderPath, or with the temp folder when that is empty, and the folder dialog can
        /// change it again.
        /// </summary>
        private string outputVideosPath = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);

        /// <summary>
        /// Overwritten from DeviceResolutionMap in ApplyInitialSettings and GetCutDefault_Click,
        /// then passed to CropAndScaleVideoX.
        /// </summary>
        public int VideoFPS { get; set; } = 20;
        /// <summary>
        /// Passed unchanged to CropAndScaleVideoX as its time-limit argument.
        /// </summary>
        public int VideoLimitTimeSecond { get; set; } = 30;

        /// <summary>
        /// Xscale and Yscale give the aspect ratio of the drawn rectangle and the output size of
        /// converted videos. XscaleImage and YscaleImage give the output pixel size of converted
        /// images. All four come from DeviceResolutionMap for DevicePID.
        /// </summary>
        double Xscale = 1; 
        double Yscale = 1; 
        double XscaleImage = 1; 
        double YscaleImage = 1; 

        /// <summary>
        /// Source video size and duration, taken from MediaOpened or, when that reports nothing
        /// usable, from GACommonMedia probing. Zero means not known yet.
        /// </summary>
        int _videoWidth = 0;
        int _videoHeight = 0;

        public string DevicePID { get; set; } =  string.Empty;
        public string InputFilePath { get; set; } =  string.Empty;
        public string OutputFolderPath { get; set; } =  string.Empty;
        public string OutputFileName { get; set; } =  string.Empty;

        /// <summary>
        /// Set by the auto-fit button and cleared by a right click or GetCutDefault_Click. While
        /// true, ConvertCutFile_Click hands off to ConvertAutoFitCutFile and ignores the drawn
        /// rectangle.
        /// </summary>
        private bool _isAutoFitMode = false;

        /// <summary>
        /// Set by the MediaEnded loop handler so the MediaOpened raised by the reload keeps the
        /// user's rectangle instead of drawing a new default one.
        /// </summary>
        private bool _isReloadingForLoop = false;

        private TimeSpan _videoDuration = TimeSpan.Zero;

        /// <summary>
        /// Compared against lower-cased extensions. GIF is played through the media element like a
        /// video, not loaded as a still image.
        /// </summary>
        private static readonly HashSet<string> SupportedVideoFormats = new HashSet<string> { ".mp4", ".gif", ".mov", ".avi" };

        private static readonly HashSet<string> SupportedImageFormats = new HashSet<string> { ".jpg", ".jpeg", ".png" };


        public ConvertDialog()
        {
            // InitializeComponent must run first because the handlers wired below and the rest of
            // the class use the named controls it creates.
            InitializeComponent();

            LoadSettings();

            backgroundMediaViewer.MediaOpened += BackgroundMediaViewer_MediaOpened;
            backgroundMediaViewer.MediaFailed += BackgroundMediaViewer_MediaFailed;

        }

        /// <summary>
        /// Loads the input file first, then sets the output folder, then pulls the device's scales
        /// and frame rate. It returns true on every path. A missing input file only shows a message
        /// box.
        /// </summary>
        public bool ApplyInitialSettings()
        {

            if (!string.IsNullOrEmpty(InputFilePath))
            {
                // Shows at most 60 characters. For example, a 100-character path becomes its first
                // 28 and last 28 characters joined by "...".
                IpnutFileText.Text = CondensePath(InputFilePath, 60);
                LoadImageVideoFile(InputFilePath);
            }

            if (!string.IsNullOrEmpty(OutputFolderPath))
            {
                outputVideosPath = OutputFolderPath;
                UpdateTextBlockWithPath(outputVideosPath);
            }
            else
            {
                // With no folder given, output goes to the system temp folder rather than the My
                // Videos default set at field initialisation.
                outputVideosPath = System.IO.Path.GetTempPath();
                UpdateTextBlockWithPath(outputVideosPath);
            }

            // 新設計
            (XscaleImage, YscaleImage, Xscale, Yscale, VideoFPS) = DeviceResolutionMap.GetLCDUIResourceByPid(DevicePID);

            return true;
        }

        /// <summary>
        /// Does nothing if the manager already exists, so calling it again is harmless.
        /// </summary>
        private void LoadSettings()
        {
            if (settingsManager == null)
                settingsManager = new GACommonRegSettingsManager($"Software\\{OEMManager.Current.APP_NAME}\\Tools\\Convert");
        }

        /// <summary>
        /// Scales a video or image to the largest size that fits the screen box without changing
        /// its ratio. For example, 1920x1080 into 640x480: the video ratio 1.78 is greater than
        /// 1.33, so the width fits and the result is 640 x (int)(640/1.78) = 640x360. For
        /// 1080x1920, the ratio 0.5625 is smaller, so the result is (int)(480*0.5625) x 480 =
        /// 270x480.
        /// </summary>
        public static (int fitWidth, int fitHeight) CalculateFitSize(int ScreenWidth, int ScreenHeight, int VideoWidth, int VideoHeight)
        {
            double screenRatio = (double)ScreenWidth / ScreenHeight;
            double VideoRatio = (double)VideoWidth / VideoHeight;

            int fitWidth, fitHeight;
            if (VideoRatio > screenRatio)
            {
                // 圖片更寬，適配寬度
                fitWidth = ScreenWidth;
                fitHeight = (int)(ScreenWidth / VideoRatio);
            }
            else
            {
                // 圖片更高或比例相同，適配高度
                fitHeight = ScreenHeight;
                fitWidth = (int)(ScreenHeight * VideoRatio);
            }

            return (fitWidth, fitHeight);
        }

        /// <summary>
        /// Round-trips the rendered bitmap through an in-memory PNG so the result is a plain
        /// BitmapImage.
        /// </summary>
        public static BitmapImage ConvertRenderTargetBitmapToBitmapImage(RenderTargetBitmap renderTargetBitmap)
        {
            BitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(renderTargetBitmap));

            using (MemoryStream memoryStream = new MemoryStream())
            {
                encoder.Save(memoryStream);
                memoryStream.Seek(0, SeekOrigin.Begin);

                BitmapImage bitmapImage = new BitmapImage();
                bitmapImage.BeginInit();
                // OnLoad makes EndInit read the whole stream, so the using block can dispose the
                // MemoryStream once the method returns.
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad; // 確保加載完成後關閉流
                bitmapImage.StreamSource = memoryStream; // 從內存流加載圖像
                bitmapImage.EndInit();
                // Freezing makes the image read-only, so other threads can use it.
                bitmapImage.Freeze(); // 使圖像可在任何線程中使用
                return bitmapImage;
            }
        }

        /// <summary>
        /// Sizes the preview for a video whose pixels come from the media element. For example,
        /// with 1920x1080 the canvas becomes 640x360 and scaleX = scaleY = 3. BackgroundImage and
        /// DrawingCanvas get the same size, which keeps the centering offset in
        /// TryGetRealCropRectFromCurrentRect at zero.
        /// </summary>
        private void SetImageRange(int VideoWidth, int VideoHeight)
        {
            var (fitWidth, fitHeight) = CalculateFitSize(editScreenWidth, editScreenHeight, VideoWidth, VideoHeight);

            // 計算縮放比例
            scaleX = (float)VideoWidth / fitWidth;
            scaleY = (float)VideoHeight / fitHeight;

            // 背景圖與此影片同大小
            BackgroundImage.Width = fitWidth;
            BackgroundImage.Height = fitHeight;

            // Canvas 與此影片同大小
            DrawingCanvas.Width = fitWidth;
            DrawingCanvas.Height = fitHeight;
        }

        /// <summary>
        /// Same sizing as SetImageRange, but it also shows the image shrunk by 1/scale, so its
        /// pixel size matches the fitted canvas.
        /// </summary>
        private void SetImage(BitmapImage image)
        {
            var (fitWidth, fitHeight) = CalculateFitSize(editScreenWidth, editScreenHeight, image.PixelWidth, image.PixelHeight);

            // 計算縮放比例
            scaleX = (float)image.PixelWidth / fitWidth;
            scaleY = (float)image.PixelHeight / fitHeight;

            // 背景圖與此影片同大小
            BackgroundImage.Width = fitWidth;
            BackgroundImage.Height = fitHeight;

            // Canvas 與此影片同大小
            DrawingCanvas.Width = fitWidth;
            DrawingCanvas.Height = fitHeight;

            BackgroundImage.Source = new TransformedBitmap(image, new ScaleTransform(1 / scaleX, 1 / scaleY));
        }

        /// <summary>
        /// Path-based twin of SetImage(BitmapImage). It builds the BitmapImage itself from a
        /// relative or absolute URI.
        /// </summary>
        private void SetImage(string imagePath)
        {
            // 載入背景圖
            BitmapImage bitmap = new BitmapImage(new Uri(imagePath, UriKind.RelativeOrAbsolute));
            var (fitWidth, fitHeight) = CalculateFitSize(editScreenWidth, editScreenHeight, bitmap.PixelWidth, bitmap.PixelHeight);

            // 計算縮放比例
            scaleX = (float)bitmap.PixelWidth / fitWidth;
            scaleY = (float)bitmap.PixelHeight / fitHeight;

            // 背景圖與此影片同大小
            BackgroundImage.Width = fitWidth;
            BackgroundImage.Height = fitHeight;

            // Canvas 與視訊元件同大小
            DrawingCanvas.Width = fitWidth;
            DrawingCanvas.Height = fitHeight;

            BackgroundImage.Source = new TransformedBitmap(bitmap, new ScaleTransform(1 / scaleX, 1 / scaleY));


        }

        /// <summary>
        /// Marks the press handled, so no other element on the route reacts to it, and runs the
        /// normal press logic directly.
        /// </summary>
        private void Canvas_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true; // 阻攔事件傳遞
            Canvas_MouseLeftButtonDown(sender, e); // 手動調用原始事件處理邏輯
        }

        private void Canvas_MouseLeftButtonDoubleClick(object sender, MouseButtonEventArgs e)
        {
            MessageBox.Show($"{OEMManager.Current.APP_NAME}: Canvas double-clicked!");
        }


        /// <summary>
        /// A left press does one of three things. With nothing loaded it opens the file picker.
        /// Inside the current rectangle it starts a move. Anywhere else it replaces the rectangle
        /// with a new one anchored at the press point, which MouseMove then sizes.
        /// </summary>
        private void Canvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {

            Point mousePos = e.GetPosition(DrawingCanvas);

            // Preview first
            if (string.IsNullOrEmpty(orgMP4File))
            {
                GetCutFile_Click(null, null);
                return;
            }


            // 如果已有矩形且滑鼠在矩形內，進入移動模式
            if (currentRect != null && IsMouseInsideRectangle(mousePos, currentRect))
            {
                isMoving = true;
                moveStartPoint = mousePos;
                // Capturing the mouse keeps MouseMove and MouseLeftButtonUp coming to the canvas
                // while the pointer leaves it during a drag.
                DrawingCanvas.CaptureMouse(); // 捕獲滑鼠位置
                Console.WriteLine($"{OEMManager.Current.APP_NAME}: Canvas_MouseLeftButtonDown : move : ({mousePos.X} , {mousePos.Y})");
                return;
            }

            // 刪除舊的矩形（如果有）
            if (currentRect != null)
            {
                // Only one crop rectangle may exist, so the old one is taken off the canvas before
                // a new one starts.
                DrawingCanvas.Children.Remove(currentRect);
                currentRect = null;
            }

            // 初始化新矩形的起始點
            rectStartPoint = mousePos;

            // 設置矩形屬性
            currentRect = new Rectangle
            {
                Stroke = Brushes.Red,
                StrokeThickness = 2,
                StrokeDashArray = new DoubleCollection { 4, 2 }, // 虛線樣式
            };

            // 將矩形添加到 Canvas
            Canvas.SetLeft(currentRect, rectStartPoint.X);
            Canvas.SetTop(currentRect, rectStartPoint.Y);
            // The new rectangle has no Width or Height yet, so it shows nothing until the first
            // MouseMove with the button held.
            DrawingCanvas.Children.Add(currentRect);
        }

        /// <summary>
        /// Edges count as inside. A rectangle whose Width was never set has NaN width, so every
        /// comparison fails and it never counts as containing the mouse.
        /// </summary>
        private bool IsMouseInsideRectangle(Point mousePos, Rectangle rect)
        {
            double left = Canvas.GetLeft(rect);
            double top = Canvas.GetTop(rect);
            return (mousePos.X >= left && mousePos.X <= left + rect.Width &&
                    mousePos.Y >= top && mousePos.Y <= top + rect.Height);
        }

        /// <summary>
        /// A right press clears the rectangle and leaves auto-fit mode, so a later Convert with a
        /// video falls back to the whole-frame crop.
        /// </summary>
        private void Canvas_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            _isAutoFitMode = false;
            // 刪除當前矩形（如果有）
            if (currentRect != null)
            {
                DrawingCanvas.Children.Remove(currentRect);
                currentRect = null;
            }
        }

        private void Canvas_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {

        }

        /// <summary>
        /// Moves or resizes the rectangle, depending on isMoving. Moving takes priority and returns
        /// early, so the resize branch only runs while drawing a new rectangle.
        /// </summary>
        private void Canvas_MouseMove(object sender, MouseEventArgs e)
        {
            // 獲取滑鼠當前位置
            Point currentPoint = e.GetPosition(DrawingCanvas);

            if (isMoving && currentRect != null)
            {
                // 計算偏移量
                double offsetX = currentPoint.X - moveStartPoint.X;
                double offsetY = currentPoint.Y - moveStartPoint.Y;

                // 更新矩形位置，確保矩形不會超出畫布邊界
                double newLeft = Math.Max(0, Math.Min(Canvas.GetLeft(currentRect) + offsetX, DrawingCanvas.Width - currentRect.Width));
                double newTop = Math.Max(0, Math.Min(Canvas.GetTop(currentRect) + offsetY, DrawingCanvas.Height - currentRect.Height));

                Canvas.SetLeft(currentRect, newLeft);
                Canvas.SetTop(currentRect, newTop);

                // 更新移動起點
                moveStartPoint = currentPoint;
                return; // 如果正在移動矩形，不進行繪製調整大小的邏輯
            }

            // 檢查滑鼠是否處於按下狀態，且當前有矩形存在
            if (e.LeftButton == MouseButtonState.Pressed && currentRect != null)
            {
                // 獲取滑鼠當前位置
                Point currentPointL = e.GetPosition(DrawingCanvas);

                // 計算矩形的初始左上角和大小
                double x = Math.Min(currentPointL.X, rectStartPoint.X);
                double y = Math.Min(currentPointL.Y, rectStartPoint.Y);

                double width = Math.Abs(currentPointL.X - rectStartPoint.X);
                double height = Math.Abs(currentPointL.Y - rectStartPoint.Y);

                // 初步計算目標比例對應的矩形大小
                double scale = Math.Min(width / Xscale, height / Yscale);
                double targetWidth = scale * Xscale;
                double targetHeight = scale * Yscale;

                // 確保矩形不超出畫布範圍
                targetWidth = Math.Min(targetWidth, DrawingCanvas.Width - x);
                targetHeight = Math.Min(targetHeight, DrawingCanvas.Height - y);

                // 計算最終的矩形大小（保證比例，不超出範圍）
                currentRect.Width = targetWidth;
                currentRect.Height = targetHeight;

                // 將矩形放在滑鼠指針處，但矩形固定大小
                Canvas.SetLeft(currentRect, x);
                Canvas.SetTop(currentRect, y);
            }

        }

        /// <summary>
        /// Only a move needs finishing here. A drawn rectangle already has its final size from the
        /// last MouseMove.
        /// </summary>
        private void Canvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {

            // Get current mouse position
            Point mousePos = e.GetPosition(DrawingCanvas);
            Console.WriteLine($"{OEMManager.Current.APP_NAME}: Canvas_MouseLeftButtonUp : ({mousePos.X} , {mousePos.Y})");

            if (isMoving)
            {
                isMoving = false;
                DrawingCanvas.ReleaseMouseCapture(); // 釋放鼠標
            }
        }

        /// <summary>
        /// Replaces any rectangle with a default one for the device ratio. It also runs directly,
        /// with null arguments, after every image load and after a first MediaOpened or a recovered
        /// MediaFailed.
        /// </summary>
        private void GetCutDefault_Click(object sender, RoutedEventArgs e)
        {
            _isAutoFitMode = false;

            // Preview first
            if (string.IsNullOrEmpty(orgMP4File))
            {
                GetCutFile_Click(null, null);
                return;
            }


            // 刪除當前矩形（如果有）
            if (currentRect != null)
            {
                DrawingCanvas.Children.Remove(currentRect);
                currentRect = null;
            }


            // 新設計
            double targetXscale, targetYscale;
            (XscaleImage, YscaleImage, targetXscale, targetYscale, VideoFPS) = DeviceResolutionMap.GetLCDUIResourceByPid(DevicePID);


            // Set Default
            var (x, y, width, height) = GACommonMedia.GetCenteredMaxRatioArea((int)DrawingCanvas.Width, (int)DrawingCanvas.Height, (float)targetXscale, (float)targetYscale);

            // 設置矩形屬性
            currentRect = new Rectangle
            {
                Stroke = Brushes.Red,
                StrokeThickness = 2,
                StrokeDashArray = new DoubleCollection { 4, 2 }, // 虛線樣式
            };

            // 將矩形添加到 Canvas
            Canvas.SetLeft(currentRect, x);
            Canvas.SetTop(currentRect, y);
            DrawingCanvas.Children.Add(currentRect);

            // 初始化
            rectStartPoint = new Point(x, y);


            // 計算矩形的初始左上角和大小
            double X_maxValue = Math.Min(width, rectStartPoint.X);
            double Y_maxValue = Math.Min(height, rectStartPoint.Y);

            double width_new = Math.Abs(width - rectStartPoint.X);
            double height_new = Math.Abs(height - rectStartPoint.Y);

            // 初步計算目標比例對應的矩形大小
            double scale = Math.Min(width_new / targetXscale, height_new / targetYscale);
            double targetWidth = scale * targetXscale;
            double targetHeight = scale * targetYscale;

            // 確保矩形不超出畫布範圍
            targetWidth = Math.Min(targetWidth, DrawingCanvas.Width - X_maxValue);
            targetHeight = Math.Min(targetHeight, DrawingCanvas.Height - Y_maxValue);

            // 計算最終的矩形大小（保證比例，不超出範圍）
            currentRect.Width = targetWidth;
            currentRect.Height = targetHeight;

            // 設定矩形位置
            Canvas.SetLeft(currentRect, X_maxValue);
            Canvas.SetTop(currentRect, Y_maxValue);

        }

        /// <summary>
        /// Starts in the last saved output folder, or in outputVideosPath when none is saved. A
        /// confirmed choice is both used now and saved for next time.
        /// </summary>
        private void SetOutputFolder_Click(object sender, RoutedEventArgs e)
        {

            // settingsManager is always set by the constructor's LoadSettings before any button
            // can be clicked.
            string lastOutputPath = settingsManager.GetStringValue("OutputFolder"); 

            System.Windows.Forms.FolderBrowserDialog folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog
            {
                SelectedPath = string.IsNullOrEmpty(lastOutputPath) ? outputVideosPath : lastOutputPath
            };

            if (folderBrowserDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                outputVideosPath = folderBrowserDialog.SelectedPath;
                settingsManager?.SetStringValue("OutputFolder", outputVideosPath);
                UpdateTextBlockWithPath(folderBrowserDialog.SelectedPath);
            }
        }

        private void UpdateTextBlockWithPath(string fullPath)
        {
            // 簡化路徑並顯示
            string condensedPath = CondensePath(fullPath, 50);
            OutputFolderText.Text = condensedPath;

        }

        /// <summary>
        /// Keeps both ends of a long path. For example, with maxLength 50, segment = 23 and the
        /// result is 23 + 3 + 23 = 49 characters. Paths at or under the limit are returned
        /// unchanged.
        /// </summary>
        private string CondensePath(string path, int maxLength)
        {
            if (path.Length <= maxLength) return path;

            int segment = (maxLength - 3) / 2; // 中間用省略號的空間
            string start = path.Substring(0, segment);
            string end = path.Substring(path.Length - segment, segment);
            return $"{start}...{end}";
        }

        /// <summary>
        /// Fires when the media element has opened a video, including each loop reload. It settles
        /// the video size and duration, picks between live playback and a still fallback frame,
        /// sizes the canvas, and draws a default crop except on loop reloads.
        /// </summary>
        private void BackgroundMediaViewer_MediaOpened(object sender, RoutedEventArgs e)
        {
            // MediaOpened 在某些環境尚未填入寬高 → 改用 ffmpeg 取得。
            string srcPath = backgroundMediaViewer.Source?.LocalPath ?? InputFilePath ?? "";

            int naturalW = backgroundMediaViewer.NaturalVideoWidth;
            int naturalH = backgroundMediaViewer.NaturalVideoHeight;
            TimeSpan naturalDur = backgroundMediaViewer.NaturalDuration.HasTimeSpan ? backgroundMediaViewer.NaturalDuration.TimeSpan : TimeSpan.Zero;

            Console.WriteLine($"{OEMManager.Current.APP_NAME}: MediaOpened (Natural) {naturalW} x {naturalH} : {naturalDur} : {srcPath}");

            _videoWidth = naturalW;
            _videoHeight = naturalH;
            _videoDuration = naturalDur;

            // 如果是 0 或很小（可能是單張 jpg/png fallback 情況）+ 仍能透過 ffmpeg 取得
            if ((_videoWidth <= 1 || _videoHeight <= 1 || _videoDuration == TimeSpan.Zero) &&
                !string.IsNullOrEmpty(srcPath))
            {
                Console.WriteLine($"{OEMManager.Current.APP_NAME}: NaturalVideo info invalid, using ffmpeg fallback.");
                if (GACommonMedia.TryGetVideoInfoWithProbe(srcPath, out int w2, out int h2, out TimeSpan d2) ||
                   GACommonMedia.TryGetVideoInfo(srcPath, out w2, out h2, out d2))
                {
                    // Only the values the media element failed to give are replaced, so a good
                    // natural size is kept even when the duration came from the probe.
                    if (_videoWidth <= 1 || _videoHeight <= 1) { _videoWidth = w2; _videoHeight = h2; }
                    if (_videoDuration == TimeSpan.Zero) _videoDuration = d2;

                    Console.WriteLine($"{OEMManager.Current.APP_NAME}: MediaOpened fallback info: {_videoWidth} x {_videoHeight} : {_videoDuration}");
                }
                else
                {
                    MessageBox.Show($"{OEMManager.Current.APP_NAME}: Cannot get video info.");
                    return;
                }

                // In this branch the media element may not draw a picture, so a still frame is put
                // into BackgroundImage instead.
                ShowFallbackFrame(srcPath);
            }
            else
            {
                // 正常顯示影片，隱藏背景圖
                BackgroundImage.Visibility = Visibility.Hidden;
            }

            if (_videoWidth <= 1 || _videoHeight <= 1)
            {
                MessageBox.Show($"{OEMManager.Current.APP_NAME}: Failed to get correct video resolution.");
                return;
            }

            VideoSizeText.Text = $"{_videoWidth} x {_videoHeight} : {_videoDuration}";

            SetImageRange(_videoWidth, _videoHeight);

            // The reset of _isReloadingForLoop comes after the check, so only the single
            // MediaOpened raised by the loop reload skips the default rectangle.
            if (!_isReloadingForLoop)
                GetCutDefault_Click(null, null);
            _isReloadingForLoop = false;

        }

        /// <summary>
        /// Recovers from a file the media element cannot play by reading its size with
        /// GACommonMedia and showing a still frame. When even that fails, it shows the error and
        /// closes the dialog with DialogResult false.
        /// </summary>
        private void BackgroundMediaViewer_MediaFailed(object sender, ExceptionRoutedEventArgs e)
        {
            string srcPath = backgroundMediaViewer.Source?.LocalPath ?? InputFilePath ?? "";
            Console.WriteLine($"{OEMManager.Current.APP_NAME}: MediaFailed: {e.ErrorException?.Message}");

            if (GACommonMedia.TryGetVideoInfo(srcPath, out int w, out int h, out TimeSpan dur))
            {
                _videoWidth = w;
                _videoHeight = h;
                _videoDuration = dur;
                VideoSizeText.Text = $"{w} x {h} : {dur}";
                SetImageRange(w, h);
                ShowFallbackFrame(srcPath);
                GetCutDefault_Click(null, null);
                return;
            }

            MessageBox.Show($"{OEMManager.Current.APP_NAME}: Video cannot be opened. ({e.ErrorException?.Message})");
            Exit_Click(null, null);
        }

        /// <summary>
        /// Fills BackgroundImage with the best still it can get: a thumbnail at position 0, then
        /// the "BlackBackgroundImage" resource, then a 1x1 black pixel. Each failure is logged
        /// rather than thrown.
        /// </summary>
        private void ShowFallbackFrame(string srcPath)
        {
            // 嘗試抽一張第 0 秒縮圖
            try
            {
                BitmapImage? thumbBmp = GACommonMedia.GetVideoThumbnail(srcPath, 0);
                if (thumbBmp != null)
                {
                    BackgroundImage.Source = thumbBmp;
                    BackgroundImage.Visibility = Visibility.Visible;
                    Console.WriteLine($"{OEMManager.Current.APP_NAME}: Fallback thumbnail created.");
                    return;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"{OEMManager.Current.APP_NAME}: GetVideoThumbnail failed: {ex.Message}");
            }

            // 最終退而求其次：用全黑底
            try
            {
                // 嘗試使用資源 BlackBackgroundImage（若存在）
                ImageSource? bgImage = FindResource("BlackBackgroundImage") as ImageSource;
                if (bgImage != null)
                {
                    BackgroundImage.Source = bgImage;
                    BackgroundImage.Visibility = Visibility.Visible;
                }
                else
                {
                    // 動態產生純黑像素
                    var wb = new WriteableBitmap(1, 1, 96, 96, PixelFormats.Bgra32, null);
                    // One Bgra32 pixel is 4 bytes, so the stride is 4. The alpha byte 255 makes
                    // the black opaque, and the Image control stretches it over its set size.
                    wb.WritePixels(new Int32Rect(0, 0, 1, 1), new byte[] { 0, 0, 0, 255 }, 4, 0);
                    BackgroundImage.Source = wb;
                    BackgroundImage.Visibility = Visibility.Visible;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"{OEMManager.Current.APP_NAME}: Fallback black preview failed: {ex.Message}");
            }
            Console.WriteLine($"{OEMManager.Current.APP_NAME}: Fallback black preview created.");
        }

        /// <summary>
        /// Shows a black canvas of the given size and detaches the media element. It removes every
        /// canvas child, the crop rectangle included.
        /// </summary>
        private void CreateFallbackPreview(int width, int height)
        {
            // 清除 Canvas 內容
            DrawingCanvas.Children.Clear();

            // 建立黑色 1x1 圖再拉伸，或直接設定 BackgroundImage 為黑底
            // 這裡用 WriteableBitmap 確保記憶體低開銷
            var wb = new WriteableBitmap(1, 1, 96, 96, PixelFormats.Bgra32, null);
            wb.WritePixels(new Int32Rect(0, 0, 1, 1), new byte[] { 0, 0, 0, 255 }, 4, 0);

            BackgroundImage.Source = wb;
            BackgroundImage.Width = width;
            BackgroundImage.Height = height;
            BackgroundImage.Visibility = Visibility.Visible;

            // 確保媒體元件釋放
            backgroundMediaViewer.Source = null;

            Console.WriteLine($"{OEMManager.Current.APP_NAME}: Fallback preview created.");
        }

        /// <summary>
        /// Central loader for every input path. Unknown files or extensions only show a message and
        /// leave orgMP4File as it was. Videos get their size later in MediaOpened, while images are
        /// sized and given a default crop right away.
        /// </summary>
        private void LoadImageVideoFile(string filePath)
        {
            if (!File.Exists(filePath))
            {
                MessageBox.Show($"{OEMManager.Current.APP_NAME}: Error file.");
                return;
            }

            // Dispatcher.Invoke runs the body on the UI thread and waits for it, so callers from
            // any thread can use the controls safely.
            this.Dispatcher.Invoke(() =>
            {
                var fileExtension = System.IO.Path.GetExtension(filePath).ToLower();
                var uri = new Uri(filePath);

                VideoSizeText.Text = string.Empty;

                if (SupportedVideoFormats.Contains(fileExtension))
                {
                    orgMP4File = filePath;

                    // 停止並清除先前資源
                    _isReloadingForLoop = false;
                    backgroundMediaViewer.Stop();

                    // 設置新影片
                    backgroundMediaViewer.Source = uri;
            
                    // Removing before adding keeps exactly one MediaEnded subscription however
                    // many videos are loaded.
                    backgroundMediaViewer.MediaEnded -= backgroundMediaElement_MediaEnded;
                    backgroundMediaViewer.MediaEnded += backgroundMediaElement_MediaEnded;

                    backgroundMediaViewer.Play();
                    BackgroundImage.Visibility = Visibility.Hidden;
                }
                else if (SupportedImageFormats.Contains(fileExtension))
                {
                    orgMP4File = filePath;

                    // 加載並更新圖像背景
                    BackgroundImage.Source = new BitmapImage(uri);
                    BackgroundImage.Visibility = Visibility.Visible;

                    // 停止視頻播放
                    backgroundMediaViewer.Stop();
                    backgroundMediaViewer.Source = null;

                    // A second BitmapImage is read only to get the pixel size for the size label
                    // and for SetImage, which also replaces the displayed source with a scaled
                    // copy.
                    BitmapImage image = new BitmapImage(uri);
                    VideoSizeText.Text = $"{image.PixelWidth} x {image.PixelHeight}";
                    SetImage(image);
                    GetCutDefault_Click(null, null);
                }
                else
                {
                    MessageBox.Show($"{OEMManager.Current.APP_NAME}: Only Support Gif / MP4 / JPG / JPEG / PNG File Type");
                }
            });
        }

        /// <summary>
        /// The starting folder is the saved "InputFolder". A saved value with an extension is cut
        /// to its folder, a folder that no longer exists falls back to My Videos, and no saved
        /// value at all starts at c:\. Picking a file goes straight to LoadImageVideoFile.
        /// </summary>
        private void GetCutFile_Click(object sender, RoutedEventArgs e)
        {
            this.Dispatcher.Invoke(() =>
            {
                // 打開文件對話框
                OpenFileDialog openFileDialog = new OpenFileDialog
                {
                    Filter = DialogOpenFile_Image
                };


                // 初始關聯路徑
                string lastInputPath = settingsManager.GetStringValue("InputFolder"); 
                if (string.IsNullOrEmpty(lastInputPath))
                {
                    lastInputPath = @"c:\";
                }
                else
                {
                    if (System.IO.Path.HasExtension(lastInputPath))
                    {
                        lastInputPath = System.IO.Path.GetDirectoryName(lastInputPath);
                    }

                    if (!Directory.Exists(lastInputPath))
                    {
                        lastInputPath = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
                    }
                }

                openFileDialog.InitialDirectory = lastInputPath;
                openFileDialog.Title = "Open Media file";

                if (openFileDialog.ShowDialog() == true)
                {
                    string filePath = openFileDialog.FileName;

                    LoadImageVideoFile(filePath);

                }

            });
        }

        /// <summary>
        /// Converts the canvas rectangle to source-pixel corners. It subtracts the centering
        /// offset, multiplies by scaleX or scaleY, and rounds each corner down to an even number.
        /// For example, left 80 and width 400 with scaleX 3 give x1 = 240 and x2 = 1440. It returns
        /// false only when no rectangle exists.
        /// </summary>
        private bool TryGetRealCropRectFromCurrentRect(out int realX1, out int realY1, out int realX2, out int realY2)
        {
            realX1 = realY1 = realX2 = realY2 = 0;

            if (currentRect == null)
                return false;

            double canvasWidth = DrawingCanvas.Width;
            double canvasHeight = DrawingCanvas.Height;
            double imageWidth = BackgroundImage.Width;
            double imageHeight = BackgroundImage.Height;

            // SetImageRange and SetImage give the canvas and background image the same size, so
            // these offsets are zero after them.
            double offsetX = (canvasWidth - imageWidth) / 2;
            double offsetY = (canvasHeight - imageHeight) / 2;

            realX1 = (int)((Canvas.GetLeft(currentRect) - offsetX) * scaleX);
            realY1 = (int)((Canvas.GetTop(currentRect) - offsetY) * scaleY);
            realX2 = (int)((Canvas.GetLeft(currentRect) + currentRect.Width - offsetX) * scaleX);
            realY2 = (int)((Canvas.GetTop(currentRect) + currentRect.Height - offsetY) * scaleY);

            realX1 = MakeEven(realX1);
            realY1 = MakeEven(realY1);
            realX2 = MakeEven(realX2);
            realY2 = MakeEven(realY2);

            return true;
        }

        /// <summary>
        /// Shows the source-pixel corners the current rectangle would convert to, without
        /// converting anything.
        /// </summary>
        private void GetCoordinates_Click(object sender, RoutedEventArgs e)
        {
            if (currentRect != null)
            {
                if (!TryGetRealCropRectFromCurrentRect(out int realX1, out int realY1, out int realX2, out int realY2))
                {
                    MessageBox.Show($"{OEMManager.Current.APP_NAME}: Failed to get crop rectangle.");
                    return;
                }

                MessageBox.Show($"{OEMManager.Current.APP_NAME}: Actual Rectangle Bounds: ({realX1}, {realY1}) - ({realX2}, {realY2})");
            }
            else
            {
                MessageBox.Show($"{OEMManager.Current.APP_NAME}: No rectangle is drawn.");
            }
        }

        /// <summary>
        /// Odd values drop by one, for example 7 to 6 and -3 to -4. Even values, zero included, are
        /// returned unchanged.
        /// </summary>
        private int MakeEven(int value)
        {
            // 如果是奇數，減 1 使其變為偶數
            if (value % 2 != 0)
                return value - 1;
            return value;
        }

        /// <summary>
        /// Stops playback before closing. It also ends a failed open in
        /// BackgroundMediaViewer_MediaFailed.
        /// </summary>
        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            backgroundMediaViewer.Stop();
            this.DialogResult = false;
            Close();
        }

        /// <summary>
        /// Raised when a conversion is about to start, before the waiting box shows. For videos in
        /// crop mode it fires before the crop rectangle is checked, so a later validation message
        /// can still follow it.
        /// </summary>
        public event EventHandler? DoneClicked;

        /// <summary>
        /// Letterboxes an image into a black targetW x targetH JPEG. For example, 1920x1080 into
        /// 320x240 scales by min(0.167, 0.222) to 320x180 and centers it 30 pixels down. An
        /// existing output file is overwritten. It returns true on success, and any failure comes
        /// out as an exception.
        /// </summary>
        public static bool AutoFitImageX(BitmapImage src, string outputFile, int targetW, int targetH)
        {
            // Fit 計算
            int srcW = src.PixelWidth;
            int srcH = src.PixelHeight;

            double scale = Math.Min(targetW / (double)srcW, targetH / (double)srcH);
            int fitW = (int)(srcW * scale);
            int fitH = (int)(srcH * scale);

            // 先黑底再置中
            var dv = new DrawingVisual();
            using (DrawingContext dc = dv.RenderOpen())
            {
                dc.DrawRectangle(Brushes.Black, null, new Rect(0, 0, targetW, targetH));
                // 置中偏移
                double offsetX = (targetW - fitW) / 2.0;
                double offsetY = (targetH - fitH) / 2.0;
                dc.DrawImage(src, new Rect(offsetX, offsetY, fitW, fitH));
            }

            var rtb = new RenderTargetBitmap(targetW, targetH, 96d, 96d, PixelFormats.Pbgra32);
            rtb.Render(dv);

            using (FileStream out_fs = new FileStream(outputFile, FileMode.Create))
            {
                var encoder = new JpegBitmapEncoder
                {
                    Frames = { BitmapFrame.Create(rtb) }
                };
                encoder.Save(out_fs);
            }
            return true;
        }

        /// <summary>
        /// Only switches the mode and shows a yellow full-canvas outline. The conversion itself
        /// happens when Convert is pressed, through ConvertAutoFitCutFile.
        /// </summary>
        private void ConvertAutoFitCutFile_Click(object sender, RoutedEventArgs e)
        {
            _isAutoFitMode = true;
            Console.WriteLine($"{OEMManager.Current.APP_NAME}: AutoFit mode enabled.");

            DrawFullScreenRect();
        }

        /// <summary>
        /// Makes sure a video size is known, reading it from the file when MediaOpened has not set
        /// it. It then draws an outline over the canvas's rendered size. The outline only shows the
        /// mode; auto-fit conversion does not read its bounds.
        /// </summary>
        private void DrawFullScreenRect()
        {
            if (_videoWidth <= 0 || _videoHeight <= 0)
            {
                if (!GACommonMedia.TryGetVideoInfo(orgMP4File, out int videoWidth, out int videoHeight, out _))
                {
                    MessageBox.Show($"{OEMManager.Current.APP_NAME}: Cannot get video size.");
                    return;
                }
                _videoWidth = videoWidth;
                _videoHeight = videoHeight;
            }

            if (currentRect != null)
            {
                DrawingCanvas.Children.Remove(currentRect);
            }

            currentRect = new Rectangle
            {
                Stroke = Brushes.Yellow,
                StrokeThickness = 2,
                Width = DrawingCanvas.ActualWidth,
                Height = DrawingCanvas.ActualHeight
            };

            Canvas.SetLeft(currentRect, 0);
            Canvas.SetTop(currentRect, 0);
            DrawingCanvas.Children.Add(currentRect);
        }

        /// <summary>
        /// Auto-fit conversion of the whole source. Videos go to AutoFixVideoX at Xscale x Yscale,
        /// and images are letterboxed by AutoFitImageX at XscaleImage x YscaleImage. The result
        /// decides DialogResult before the dialog closes. Unsupported extensions only show a
        /// message and keep the dialog open.
        /// </summary>
        private async void ConvertAutoFitCutFile()
        {
            if (string.IsNullOrEmpty(orgMP4File))
            {
                MessageBox.Show($"{OEMManager.Current.APP_NAME}: Please select a media file.");
                return;
            }

            string ext = System.IO.Path.GetExtension(orgMP4File).ToLower();
            if (ext == ".mp4" || ext == ".mov" || ext == ".avi" || ext == ".gif")
            {
                DoneClicked?.Invoke(this, EventArgs.Empty);

                // 確保影片寬高可取得
                int videoWidth = _videoWidth;
                int videoHeight = _videoHeight;
                if (videoWidth <= 0 || videoHeight <= 0)
                {
                    if (!GACommonMedia.TryGetVideoInfo(orgMP4File, out videoWidth, out videoHeight, out _))
                    {
                        MessageBox.Show($"{OEMManager.Current.APP_NAME}: Cannot get video info.");
                        return;
                    }
                }

                // 顯示等待
                _WaitingBox.Visibility = Visibility.Visible;

                // The work runs on a pool thread so the waiting box stays responsive.
                // OutputFileName is assigned there and is read by the caller after the dialog
                // closes.
                bool fixResult = await Task.Run(() =>
                {
                    Thread.Sleep(300);
                    OutputFileName = GACommonMedia.GenerateOutputFileName_Video(outputVideosPath);

                    // Targets wider than 480 get the high-quality flag.
                    bool highQuality = (Xscale > 480);
                    return GACommonMedia.AutoFixVideoX(
                        orgMP4File,
                        OutputFileName,
                        (int)Xscale,
                        (int)Yscale,
                        30,
                        highQuality);
                });

                _WaitingBox.Visibility = Visibility.Collapsed;

                if (fixResult)
                {
                    Console.WriteLine($"{OEMManager.Current.APP_NAME}: AutoFit video success.");
                    this.DialogResult = true;
                }
                else
                {
                    MessageBox.Show($"{OEMManager.Current.APP_NAME}: AutoFit video failed.");
                    this.DialogResult = false;
                }
                Close();
            }
            else if (ext == ".jpg" || ext == ".jpeg" || ext == ".png")
            {
                DoneClicked?.Invoke(this, EventArgs.Empty);
                _WaitingBox.Visibility = Visibility.Visible;

                // Exceptions are caught inside the task and become false, so a bad image gives the
                // failure message instead of an unhandled fault.
                bool imgResult = await Task.Run(() =>
                {
                    try
                    {
                        OutputFileName = GACommonMedia.GenerateOutputFileName_Image(outputVideosPath);

                        return AutoFitImageX(new BitmapImage(new Uri(orgMP4File)),
                            OutputFileName,
                            (int)XscaleImage,
                            (int)YscaleImage);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"{OEMManager.Current.APP_NAME}: AutoFit image failed: {ex.Message}");
                        return false;
                    }
                });

                _WaitingBox.Visibility = Visibility.Collapsed;

                if (imgResult)
                {
                    Console.WriteLine($"{OEMManager.Current.APP_NAME}: AutoFit image success.");
                    this.DialogResult = true;
                }
                else
                {
                    MessageBox.Show($"{OEMManager.Current.APP_NAME}: AutoFit image fail.");
                    this.DialogResult = false;
                }
                Close();
            }
            else
            {
                MessageBox.Show($"{OEMManager.Current.APP_NAME}: Unsupported file type.");
            }
        }

        /// <summary>
        /// Main Convert action for crop mode. Videos use the drawn rectangle, or the whole
        /// even-rounded frame when none exists, and are cropped and scaled on a pool thread. Images
        /// need a rectangle and are cropped and rendered on the UI thread. Both reject areas under
        /// 20 source pixels on either side and close with a DialogResult matching the outcome.
        /// </summary>
        private async void ConvertCutFile_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(orgMP4File))
            {
                MessageBox.Show($"{OEMManager.Current.APP_NAME}: Please select a media file.");
                return;
            }

            if (_isAutoFitMode)
            {
                ConvertAutoFitCutFile();
                return;
            }

            string extension = System.IO.Path.GetExtension(orgMP4File).ToLower();

            if (extension == ".mp4" || extension == ".gif" || extension == ".mov" || extension == ".avi")
            {
                DoneClicked?.Invoke(this, EventArgs.Empty);

                int realX1_Get, realY1_Get, realX2_Get, realY2_Get;
                if (currentRect != null)
                {
                    if (!TryGetRealCropRectFromCurrentRect(out realX1_Get, out realY1_Get, out realX2_Get, out realY2_Get))
                    {
                        MessageBox.Show($"{OEMManager.Current.APP_NAME}: Failed to get crop rectangle.");
                        return;
                    }
                }
                else
                {
                    // 未框選時：採「整片轉檔」為確定需求
                    int videoWidth = _videoWidth;
                    int videoHeight = _videoHeight;
                    if (videoWidth <= 0 || videoHeight <= 0)
                    {
                        if (!GACommonMedia.TryGetVideoInfo(orgMP4File, out videoWidth, out videoHeight, out _))
                        {
                            MessageBox.Show($"{OEMManager.Current.APP_NAME}: Cannot read video info for conversion.");
                            return;
                        }
                    }
                    realX1_Get = 0; realY1_Get = 0;
                    // Rounding down to even keeps the whole-frame crop on the same even grid as a
                    // drawn one. For example, 1921x1081 becomes 1920x1080.
                    realX2_Get = MakeEven(videoWidth);
                    realY2_Get = MakeEven(videoHeight);
                }

                // The limit is in source pixels after scaling, not canvas units. For example, with
                // scaleX 3 a rectangle must be at least about 7 canvas units wide.
                if ((realX2_Get - realX1_Get) < 20 || (realY2_Get - realY1_Get) < 20)
                {
                    MessageBox.Show($"{OEMManager.Current.APP_NAME}: Please select a correct cutting area.");
                    return;
                }

                _WaitingBox.Visibility = Visibility.Visible;
                
                bool convertResult = await Task.Run(() =>
                {
                    Thread.Sleep(500);
                    OutputFileName = GACommonMedia.GenerateOutputFileName_Video(outputVideosPath);
                    // The same rule as the auto-fit path: targets wider than 480 get the
                    // high-quality flag.
                    bool isHighXQuality = Xscale > 480;
                    return GACommonMedia.CropAndScaleVideoX(orgMP4File, OutputFileName, realX1_Get, realY1_Get, realX2_Get, realY2_Get, (int)Xscale, (int)Yscale, VideoLimitTimeSecond, isHighXQuality, VideoFPS);
                });

                _WaitingBox.Visibility = Visibility.Collapsed;
                if (convertResult)
                {
                    Console.WriteLine($"{OEMManager.Current.APP_NAME}: CropAndScaleVideo finish.");
                    this.DialogResult = true;
                }
                else
                {
                    Console.WriteLine($"{OEMManager.Current.APP_NAME}: CropAndScaleVideo fail.");
                    MessageBox.Show($"{OEMManager.Current.APP_NAME}: CropAndScaleVideo fail.");
                    this.DialogResult = false;
                }
                Close();
            }
            else if (extension == ".jpg" || extension == ".jpeg" || extension == ".png")
            {
                if (currentRect == null)
                {
                    MessageBox.Show($"{OEMManager.Current.APP_NAME}: Please select a cutting area.");
                    return;
                }
                
                DoneClicked?.Invoke(this, EventArgs.Empty);

                if (!TryGetRealCropRectFromCurrentRect(out int realX1, out int realY1, out int realX2, out int realY2))
                {
                    MessageBox.Show($"{OEMManager.Current.APP_NAME}: Failed to get crop rectangle.");
                    return;
                }

                if ((realX2 - realX1) < 20 || (realY2 - realY1) < 20)
                {
                    MessageBox.Show($"{OEMManager.Current.APP_NAME}: Please select a correct cutting area (too small area).");
                    return;
                }

                _WaitingBox.Visibility = Visibility.Visible;

                // Any exception from loading, cropping, rendering or saving lands in the catch
                // below and counts as a failed crop.
                bool cropResult = false;
                try
                {
                    string imgOutput = GACommonMedia.GenerateOutputFileName_Image(outputVideosPath);

                    var original = new BitmapImage();
                    original.BeginInit();
                    original.UriSource = new Uri(orgMP4File, UriKind.Absolute);
                    original.CacheOption = BitmapCacheOption.OnLoad;
                    original.EndInit();
                    original.Freeze(); // ★ 避免不同線程讀圖/寫檔阻塞

                    // 若 DPI 非 96，先標準化為 96 DPI（尺寸不變）
                    double dpiX = original.DpiX;
                    double dpiY = original.DpiY;
                    BitmapSource norm = original;
                    // After this block dpiX and dpiY are 96 on every path, so the final render
                    // target's pixel size is exactly tgtW x tgtH.
                    if (dpiX != 96.0 || dpiY != 96.0)
                    {
                        var normalized = new TransformedBitmap(original, new ScaleTransform(1.0, 1.0));
                        normalized.Freeze(); // ★
                        norm = normalized;
                        dpiX = dpiY = 96.0;
                    }

                    // 裁切
                    var rect = new Int32Rect(realX1, realY1, realX2 - realX1, realY2 - realY1);
                    var croppedBitmap = new CroppedBitmap(norm, rect);
                    croppedBitmap.Freeze(); // ★

                    int tgtW = (int)XscaleImage;
                    int tgtH = (int)YscaleImage;

                    // 直接用 WPF 繪製到最終 RTB
                    var dv = new DrawingVisual();
                    using (var dc = dv.RenderOpen())
                    {
                        dc.DrawRectangle(Brushes.Black, null, new Rect(0, 0, tgtW, tgtH));
                        // The crop is stretched over the full target size, so its own aspect ratio
                        // is not kept here. The black rectangle drawn first shows only where the
                        // cropped pixels are transparent.
                        dc.DrawImage(croppedBitmap, new Rect(0, 0, tgtW, tgtH));
                    }
                    var finalRtb = new RenderTargetBitmap(tgtW, tgtH, dpiX, dpiY, PixelFormats.Pbgra32);
                    finalRtb.Render(dv); // ★ 在 UI 執行緒上繪製

                    // 存檔
                    using (var fs = new FileStream(imgOutput, FileMode.Create))
                    {
                        var encoder = new JpegBitmapEncoder { Frames = { BitmapFrame.Create(finalRtb) } };
                        encoder.Save(fs);
                    }

                    OutputFileName = imgOutput;
                    cropResult = true;
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"{OEMManager.Current.APP_NAME}: Failed to crop image: {ex.Message}");
                    cropResult = false;
                }

                _WaitingBox.Visibility = Visibility.Collapsed;
                if (cropResult)
                {
                    Console.WriteLine($"{OEMManager.Current.APP_NAME}: Image crop finish.");
                    this.DialogResult = true;
                }
                else
                {
                    MessageBox.Show($"{OEMManager.Current.APP_NAME}: Image crop fail.");
                    this.DialogResult = false;
                }
                Close();
            }
            else
            {
                MessageBox.Show($"{OEMManager.Current.APP_NAME}: Unsupported file type.");
            }
        }

        /// <summary>
        /// The Windows Forms FileDrop constant names the same format string the Drop handler
        /// checks. Marking the event handled keeps the copy cursor from being overridden.
        /// </summary>
        private void Window_DragOver(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(System.Windows.Forms.DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
            e.Handled = true;
        }

        /// <summary>
        /// Exactly one dropped file is accepted, whatever its type. LoadImageVideoFile then decides
        /// by extension whether it can be loaded.
        /// </summary>
        private void Window_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var mp4Files = (string[])e.Data.GetData(DataFormats.FileDrop);

                // Only receive one file at a time
                if (mp4Files.Length == 1)
                {
                    var mp4File = mp4Files[0];
                    Console.WriteLine($"{OEMManager.Current.APP_NAME}: Accepted file: " + mp4File);

                    DropFile(mp4File);
                }
                else
                {
                    MessageBox.Show(OEMManager.Current.APP_NAME + ": Please only drag one file at a time.", "Multiple file error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void DropFile(string dropFile)
        {
            LoadImageVideoFile(dropFile);
        }

        /// <summary>
        /// Seeks the player, waits a fixed 200 ms for the frame to be ready, and draws the current
        /// frame at its natural size into a frozen bitmap. A frame that is not ready by then is
        /// captured as whatever the player shows at that moment.
        /// </summary>
        private async Task<RenderTargetBitmap> GetFrameAtPositionAsync(MediaPlayer mediaPlayer, double positionInMilliseconds)
        {
            mediaPlayer.Position = TimeSpan.FromMilliseconds(positionInMilliseconds);
            // 延遲確保影格已加載
            await Task.Delay(200);

            int width = mediaPlayer.NaturalVideoWidth;
            int height = mediaPlayer.NaturalVideoHeight;

            var renderTarget = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Default);

            // 繪製當前影格到 RenderTargetBitmap
            var drawingVisual = new System.Windows.Media.DrawingVisual();
            using (var drawingContext = drawingVisual.RenderOpen())
            {
                drawingContext.DrawVideo(mediaPlayer, new Rect(0, 0, width, height));
            }
            renderTarget.Render(drawingVisual);
            renderTarget.Freeze(); // 確保可跨線程使用
            return renderTarget;
        }

        private void backgroundMediaElement_MediaEnded(object sender, RoutedEventArgs e)
        {
            // Rewinding before the reload starts the replay at the first frame. The reload reuses
            // orgMP4File, so it always replays the most recently loaded file.
            backgroundMediaViewer.Position = TimeSpan.Zero;
            // Setting Source again reloads the media to loop it, which raises MediaOpened again;
            // the current crop is kept for that reload.
            _isReloadingForLoop = true;
            backgroundMediaViewer.Source = new Uri(orgMP4File, UriKind.RelativeOrAbsolute);

            backgroundMediaViewer.Play();
        }


    }
}
