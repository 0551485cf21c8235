/*
 * Switches the LCD theme's background between a picture file, an MP4 file and black, and holds the
 * data types its saved layouts use. PlayStreamBGFile picks the play path by file extension. Both
 * play paths first await StopAllStreamAsync, then start their frame player with
 * VideoCallbackVideo_NewFrame as the frame callback and swap the WPF image sources. The shared
 * flags bStreamVideo and bStreamImage are cleared on every stop and set just before a player
 * starts. RenderFrameForLcd fits one GDI+ bitmap into the LCD size under a chosen scale mode,
 * padding with black. ClassDisplay, UsrDataS and UsrData nest a layout of reading slots, and
 * FillUsrData fills one slot from a picked reading.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using System.Text.Json;
using GallaRo;
using System.Windows.Shapes;
using Microsoft.Win32;
using System.Windows.Threading;
using System.Windows.Media.Animation;

using System.Drawing.Imaging;
using System.Drawing;

using GarraDor;
using OpenCvSharp;
using System.Threading.Tasks;
using static SELLANOR.Page.MainLCDDisplay.DataStreamLiteTheme2;
using System.Windows.Media.Effects;
using System.Windows.Media.Media3D;

namespace SELLANOR.Page.MainLCDDisplay
{
    /// <summary>
    /// DataStreamLiteTheme2.xaml 的互動邏輯
    /// </summary>
    public partial class DataStreamLiteTheme2 : UserControl
    {
        /// <summary>
        /// Byte limits: 25 × 1024 × 1024 = 26,214,400 for playing a video and 500 × 1024 × 1024 =
        /// 524,288,000 for converting one; the L suffix makes the multiplication run in long.
        /// </summary>
        private static readonly long MaxPlayVideoFileSize = 25L * 1024 * 1024; // 25MB 限制
        private static readonly long MaxConvertFileSize = 500L * 1024 * 1024;  // 500MB 限制

        /// <summary>
        /// FillCrop：等比例放大填滿，外圈裁掉（而不是 Uniform 才留黑邊）
        /// </summary>
        private Bitmap RenderFrameForLcd(Bitmap originalBitmap, int targetW, int targetH, VideoScaleMode mode)
        {
            // Returns a new targetW × targetH bitmap that the caller must dispose; originalBitmap
            // is only read here. Every mode clears the canvas to black first, so any margin the
            // picture does not cover stays black.
            int srcW = originalBitmap.Width;
            int srcH = originalBitmap.Height;

            switch (mode)
            {
                case VideoScaleMode.FillCrop:
                    {
                        // 等比例放大到完全覆蓋，再從中間裁掉
                        var (x, y, x2, y2) = GACommonMedia.GetCenteredMaxRatioArea(srcW, srcH, targetW, targetH);
                        // The helper gives two corners, so the width and height are x2 − x and y2
                        // − y. The cropped part is then stretched over the whole canvas, so any
                        // gap between its aspect ratio and the target's shows up as stretching.
                        var srcRect = new System.Drawing.Rectangle(x, y, x2 - x, y2 - y);
                        // The crop is a separate bitmap that is disposed once drawn; only
                        // canvasBmp leaves the method.
                        using (var cropBmp = originalBitmap.Clone(srcRect, originalBitmap.PixelFormat))
                        {
                            var canvasBmp = new Bitmap(targetW, targetH);
                            using (var g = Graphics.FromImage(canvasBmp))
                            {
                                g.Clear(System.Drawing.Color.Black);
                                g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                                g.DrawImage(cropBmp, 0, 0, targetW, targetH);
                            }
                            return canvasBmp;
                        }
                    }

                case VideoScaleMode.FitNoUpscale:
                    {
                        var canvasBmp = new Bitmap(targetW, targetH);
                        using (var g = Graphics.FromImage(canvasBmp))
                        {
                            g.Clear(System.Drawing.Color.Black);
                            g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;

                            int drawW, drawH;

                            // Example: a 320×240 source on a 480×480 target fits, so it is drawn
                            // pixel for pixel at 320×240 with x = 80 and y = 120.
                            if (srcW <= targetW && srcH <= targetH)
                            {
                                // 小圖：優先維持原始像素尺寸，置中畫（不放大）
                                // 這裡使用整數尺寸，避免半像素造成縮放
                                drawW = srcW;
                                drawH = srcH;
                            }
                            else
                            {
                                // 大圖：等比例縮小到能放進去（也就是先縮小，必要時不放大）
                                float arSrc = (float)srcW / srcH;
                                float arTar = (float)targetW / targetH;

                                // A source wider than the target fills the width. For 1920×1080
                                // into 480×480, arSrc ≈ 1.78 > 1, so drawW = 480, drawH =
                                // (int)(480 / 1.78) = 270 and y = 105. The cast truncates, so a
                                // side can end up one pixel short.
                                if (arSrc > arTar)
                                {
                                    drawW = targetW;
                                    drawH = (int)(targetW / arSrc);
                                }
                                else
                                {
                                    drawH = targetH;
                                    drawW = (int)(targetH * arSrc);
                                }
                            }

                            // Integer halving centres the picture; when the leftover is odd, the
                            // extra pixel falls on the right or bottom.
                            int x = (targetW - drawW) / 2;
                            int y = (targetH - drawH) / 2;

                            g.DrawImage(originalBitmap, x, y, drawW, drawH);
                        }
                        return canvasBmp;
                    }
                default:
                    {
                        //---舊版是 Uniform：等比例縮放到「完全放得下」，多餘處補黑
                        var canvasBmp = new Bitmap(targetW, targetH);
                        using (var g = Graphics.FromImage(canvasBmp))
                        {
                            g.Clear(System.Drawing.Color.Black);
                            g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic; // 停止用雙線性插值。提高圖片品質

                            // Unlike FitNoUpscale, this branch also enlarges small sources. For
                            // 100×100 into 480×320, ar = 1 < 1.5, so drawH = 320, drawW = 320, x =
                            // 80 and y = 0.
                            float ar = (float)srcW / srcH;
                            float target_ar = (float)targetW / targetH;
                            int drawW, drawH;
                            if (ar > target_ar) // 圖比較寬
                            {
                                drawW = targetW;
                                drawH = (int)(targetW / ar);
                            }
                            else // 圖比較高
                            {
                                drawH = targetH;
                                drawW = (int)(targetH * ar);
                            }
                            int x = (targetW - drawW) / 2;
                            int y = (targetH - drawH) / 2;

                            g.DrawImage(originalBitmap, x, y, drawW, drawH);
                        }
                        return canvasBmp;
                    }
            }
        }

        /// <summary>
        /// 停止串流 Camera (Video or Image)
        /// </summary>
        private void StopAllStream()
        {
            // Clears both streaming flags, points the MediaElement at the clear overlay picture
            // and stops it, stops whichever frame player is running, then shows the black
            // background. The picture names are built from nProcessWidth, so a matching resource
            // must exist for each width in use.
            bStreamVideo = false;
            bStreamImage = false;
            backgroundMediaViewer.Source = new Uri($"pack://application:,,,/Img/LCDDisplay/OSD_Clear{nProcessWidth}.png");
            backgroundMediaViewer.Stop();            

            if (videoFileCam != null && videoFileCam.IsRunning())
            {
                videoFileCam.Stop();
            }
            if (imageFileCam != null && imageFileCam.IsRunning())
            {
                imageFileCam.Stop();
            }

            Task.Delay(500);

            // Both image layers get the same black picture, so nothing from the last file stays
            // visible.
            backgroundImage.Source = new BitmapImage(new System.Uri($"pack://application:,,,/Img/LCDDisplay/BG_Black{nProcessWidth}.png"));
            overlayImage.Source = new BitmapImage(new System.Uri($"pack://application:,,,/Img/LCDDisplay/BG_Black{nProcessWidth}.png"));
        }

        /// <summary>
        /// Runs the same steps as StopAllStream, but the 500 ms pause is awaited, so the black
        /// pictures are set only after the players have had that time to stop. Both play methods
        /// await this version.
        /// </summary>
        private async Task StopAllStreamAsync()
        {
            bStreamVideo = false;
            bStreamImage = false;
            backgroundMediaViewer.Source = new Uri($"pack://application:,,,/Img/LCDDisplay/OSD_Clear{nProcessWidth}.png");
            backgroundMediaViewer.Stop();
            if (videoFileCam != null && videoFileCam.IsRunning())
            {
                videoFileCam.Stop();
            }
            if (imageFileCam != null && imageFileCam.IsRunning())
            {
                imageFileCam.Stop();
            }
            // 添加短暫延遲確保攝像頭完全停止
            await Task.Delay(500);

            backgroundImage.Source = new BitmapImage(new System.Uri($"pack://application:,,,/Img/LCDDisplay/BG_Black{nProcessWidth}.png"));
            overlayImage.Source = new BitmapImage(new System.Uri($"pack://application:,,,/Img/LCDDisplay/BG_Black{nProcessWidth}.png"));
        }

        private async Task PlayStreamImageFile(string filePath, Int32 newWidth, Int32 newHeight)
        {
            // Stopping first means a new file replaces whatever was playing before, picture or
            // video.
            await StopAllStreamAsync();
            // With no player, the method only stops everything and leaves the black background.
            if (imageFileCam != null)
            {
                // If the player still reports running after the stop, this call works as a toggle:
                // it stops the player again and shows black instead of starting the file.
                if (!imageFileCam.IsRunning())
                {
                    bStreamImage = true;
                    // Delivers the still as a Bitmap to VideoCallbackVideo_NewFrame on a 1000 ms
                    // interval in ContinuousClock mode.
                    imageFileCam.StartSingle(filePath, FrameCallbackFormat.Bitmap,
                        null, VideoCallbackVideo_NewFrame, intervalMilliseconds: 1000, playMode: GarraDor.ImagePlayMode.ContinuousClock );
                    // UsrBackPath records the chosen file. The background shows the file straight
                    // from its absolute path, while the overlay is set to the clear picture.
                    UsrBackPath = filePath;
                    overlayImage.Source = new BitmapImage(new System.Uri($"pack://application:,,,/Img/LCDDisplay/OSD_Clear{nProcessWidth}.png"));
                    backgroundImage.Source = new BitmapImage(new System.Uri(UsrBackPath, UriKind.Absolute));
                }
                else
                {
                    bStreamImage = false;
                    imageFileCam.Stop();
                    // 添加短暫延遲確保攝像頭完全停止
                    await Task.Delay(100);
                    backgroundImage.Source = new BitmapImage(new System.Uri($"pack://application:,,,/Img/LCDDisplay/BG_Black{nProcessWidth}.png"));
                    overlayImage.Source = new BitmapImage(new System.Uri($"pack://application:,,,/Img/LCDDisplay/BG_Black{nProcessWidth}.png"));
                }
            }
        }

        private void VideoFileCam_OnVideoFinished(string path)
        {
            // Only logs the finished path with the app name; it does not restart playback.
            Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: 播放完畢：" + path);
        }

        private async Task PlayStreamVideoFile(string filePath, Int32 newWidth, Int32 newHeight)
        {
            await StopAllStreamAsync();
            if (videoFileCam != null)
            {
                // 先移除再新增（確保不多訂）
                videoFileCam.OnVideoFinished -= VideoFileCam_OnVideoFinished;
                videoFileCam.OnVideoFinished += VideoFileCam_OnVideoFinished;

                if (!videoFileCam.IsRunning())
                {
                    bStreamVideo = true;

                    // 啟動 gif 播放
                    videoFileCam.StartSingle(
                        filePath,
                        FrameCallbackFormat.Bitmap,
                        null,
                        VideoCallbackVideo_NewFrame,
                        524288,
                        speedMultiplier: 1
                    );
                    videoFileCam.SetSpeedMultiplier(1); // 1:正常播放   2：2倍速播放

                    var uri = new Uri(filePath);
                    backgroundImage.Source = new BitmapImage(new System.Uri(clearImagePath, UriKind.Absolute));

                    // Both Mp4Path and UsrBackPath record the file.
                    Mp4Path = UsrBackPath = filePath;
                    overlayImage.Source = new BitmapImage(new System.Uri($"pack://application:,,,/Img/LCDDisplay/OSD_Clear{nProcessWidth}.png"));
                    backgroundImage.Source = new BitmapImage(new System.Uri($"pack://application:,,,/Img/LCDDisplay/OSD_Clear{nProcessWidth}.png"));

                    // 設定 MediaElement 播放
                    backgroundMediaViewer.Source = uri;
                    backgroundMediaViewer.MediaEnded -= backgroundMediaElement_MediaEnded;
                    backgroundMediaViewer.MediaEnded += backgroundMediaElement_MediaEnded;
                    backgroundMediaViewer.Play();

                }
                else
                {
                    // This is the same toggle as in the picture path: a player still running after
                    // the stop is stopped again, and the black background is shown.
                    bStreamVideo = false;
                    videoFileCam.Stop();
                    await Task.Delay(100);
                    backgroundImage.Source = new BitmapImage(new System.Uri($"pack://application:,,,/Img/LCDDisplay/BG_Black{nProcessWidth}.png"));
                    overlayImage.Source = new BitmapImage(new System.Uri($"pack://application:,,,/Img/LCDDisplay/BG_Black{nProcessWidth}.png"));
                }
            }
        }

        private async Task<bool> PlayStreamBGFile(string filePath, Int32 newWidth, Int32 newHeight)
        {
            // A missing file returns false before anything is stopped, so the current background
            // keeps playing.
            if (!File.Exists(filePath))
                return false;
            try
            {
                //---判別是否為圖片
                string extension = System.IO.Path.GetExtension(filePath).ToLowerInvariant();
                if (extension == ".jpg" || extension == ".jpeg" || extension == ".png" || extension == ".bmp")
                {
                    // True means the file was handed on, even if the matching player is null and
                    // nothing starts.
                    await PlayStreamImageFile(filePath, newWidth, newHeight);
                    return true;
                }

                if (extension == ".mp4")
                {
                    await PlayStreamVideoFile(filePath, newWidth, newHeight);  //播放 （更新：透過MediaElement)
                    return true;
                }
                // Any other extension, .gif included, returns false without stopping the current
                // stream.
                return false;
            }
            catch (Exception)
            {
                // Any exception from either play path becomes false, including one thrown after
                // the stream was already stopped, so callers cannot tell it apart from an
                // unsupported type.
                return false;
            }
        }

        /// <summary>
        /// Static, so one value is shared by every instance of the theme; it starts as false.
        /// </summary>
        public static bool BenchmarkDesktopScaleOnly = false;

        /// <summary>
        /// The reading picked in the list with its title text and colour, as Button_MouseDownInfor
        /// gathers it for FillUsrData; owner is the theme it came from.
        /// </summary>
        private struct InforSelection
        {
            public DataStreamLiteTheme2 owner;
            public string DriveName;
            public int Devices;
            public int Sensors;
            public string S;
            public SolidColorBrush C;
        }
        void FillUsrData(UsrData usrData, ref InforSelection infor)
        {
            // Copies the picked reading into a slot. Only the brush's R, G and B bytes are stored,
            // so alpha is dropped and the Color string is left as it was. A null brush in C would
            // throw here. The ref parameter avoids copying the struct, and nothing in it is
            // changed.
            usrData.InforName = infor.DriveName;
            usrData.InforDEVICE = infor.Devices;
            usrData.InforSENSOR = infor.Sensors;
            usrData.Title = infor.S;
            usrData.R = infor.C.Color.R;
            usrData.G = infor.C.Color.G;
            usrData.B = infor.C.Color.B;

            // Logs the current LcdInfor together with the picked reading.
            Console.WriteLine($"Button_MouseDownInfor {LcdInfor} : {infor.DriveName} : {infor.Devices} : {infor.Sensors}");
        }

        [Serializable]
        public class ClassDisplay
        {
            /// <summary>
            /// The top of a saved layout: one Infor_No plus four UsrDataS groups.
            /// </summary>
            public Int32 Infor_No { set; get; }
            public UsrDataS usrDataS1 { set; get; }
            public UsrDataS usrDataS2 { set; get; }
            public UsrDataS usrDataS3 { set; get; }
            public UsrDataS usrDataS4 { set; get; }
        }
        [Serializable]
        public class UsrDataS
        {
            /// <summary>
            /// Each group holds a background sort value, a background path and four UsrData slots,
            /// so one ClassDisplay carries 16 slots.
            /// </summary>
            public Int32 UsrBackSort { set; get; }
            public string UsrBackPath { set; get; }
            public UsrData usrDataA { set; get; }
            public UsrData usrDataB { set; get; }
            public UsrData usrDataC { set; get; }
            public UsrData usrDataD { set; get; }
        }
        [Serializable]
        public class UsrData
        {
            /// <summary>
            /// One slot: title text, a colour both as a string and as R, G, B bytes, and the drive,
            /// device and sensor numbers of the reading it shows.
            /// </summary>
            public string Title { set; get; }
            public string Color { set; get; }
            public byte R { set; get; }
            public byte G { set; get; }
            public byte B { set; get; }
            public string InforName { set; get; }
            public Int32 InforDEVICE { set; get; }
            public Int32 InforSENSOR { set; get; }
        }

        public class Infor
        {
            /// <summary>
            /// A reading as offered for picking. DriveName, Devices and Sensors line up with the
            /// InforSelection fields that FillUsrData copies; the rest holds the UI name, text and
            /// a number.
            /// </summary>
            public Int32 Devices { set; get; }
            public Int32 Sensors { set; get; }
            public string DriveName { set; get; }
            public string UiName { set; get; }
            public string UiText { set; get; }
            public Int32 No { set; get; }
        }
    }
}
