/*
 * Plays a chosen background file on the LCD preview and holds the data types that describe a
 * display layout. PlayStreamBGFile checks that the file exists and routes it by extension either
 * to the image player or to PlayStreamVideoFile. PlayStreamVideoFile works as a toggle: it starts
 * the frame-grabbing video source and the on-screen media element together, or stops the source
 * and shows black frames if it is already running. ClassDisplay nests four UsrDataS slots, each
 * holding a background and four UsrData readings, and FillUsrData copies a picked InforSelection
 * into one UsrData.
 */
using GallaRo;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Resources;
using System.Windows.Shapes;
using System.Windows.Threading;

using static SELLANOR.Page.MainLCDDisplay.DataStreamTheme2;

using Bitmap = System.Drawing.Bitmap;
using Graphics = System.Drawing.Graphics;
using Path = System.IO.Path;
namespace SELLANOR.Page.MainLCDDisplay
{
    /// <summary>
    /// DataStreamTheme2.xaml 的互動邏輯
    /// </summary>
    public partial class DataStreamTheme2 : UserControl
    {

        /// <summary>
        /// 26214400 bytes is 25 × 1024 × 1024 and 524288000 below is 500 × 1024 × 1024, so both
        /// comments mean binary megabytes.
        /// </summary>
        private static readonly long MaxPlayVideoFileSize = 26214400; // 25MB
        private static readonly long MaxConvertFileSize = 524288000;  // 500MB
        /// <summary>
        /// Public and static, so one value is shared by every DataStreamTheme2 instance.
        /// </summary>
        public static bool BenchmarkDesktopScaleOnly = false;

        #region PlayStreamVideoFile +PlayStreamBGFile
        private async Task PlayStreamVideoFile(string filePath, int newWidth, int newHeight)
        {
            // 在播放之前停止全螢幕或其他相機串流
            await StopAllStreamAsync();

            // When videoFileCam is null, nothing happens beyond the stream stop above.
            if (videoFileCam != null)
            {
                // 訂閱影片播放完畢事件
                videoFileCam.OnVideoFinished -= VideoFileCam_OnVideoFinished;
                videoFileCam.OnVideoFinished += VideoFileCam_OnVideoFinished;

                // A stopped source starts playing this file, while a running source is stopped and
                // filePath is ignored.
                if (!videoFileCam.IsRunning())
                {
                    bStreamVideo = true;
                    // 啟動影片播放
                    videoFileCam.StartSingle(
                            filePath,
                            FrameCallbackFormat.Bitmap,
                            null,
                            VideoCallbackVideo_NewFrame,
                            512 * 1024, // 每個 JPG 最大 512KB
                            true,
                            1,          // speed = 1
                            true
                        );
                    videoFileCam.SetSpeedMultiplier(1.0);



                    // new Uri needs an absolute path here, because a relative string throws
                    // UriFormatException, which PlayStreamBGFile turns into false.
                    Uri source = new Uri(filePath);
                    backgroundImage.Source = new BitmapImage(new Uri(clearImagePath, UriKind.Absolute));

                    Mp4Path = UsrBackPath = filePath;

                    // The resource name carries nProcessWidth, so a width of 480 loads
                    // OSD_Clear480.png.
                    overlayImage.Source = new BitmapImage(new Uri($"pack://application:,,,/Img/LCDDisplay/OSD_Clear{nProcessWidth}.png"));

                    backgroundImage.Source = new BitmapImage(new Uri($"pack://application:,,,/Img/LCDDisplay/OSD_Clear{nProcessWidth}.png"));

                    // 移除之前的事件訂閱，避免重複訂閱
                    backgroundMediaViewer.Source = source;
                    // This uses the same remove-then-add pattern, so MediaEnded fires
                    // backgroundMediaElement_MediaEnded once per end.
                    backgroundMediaViewer.MediaEnded -= backgroundMediaElement_MediaEnded;
                    backgroundMediaViewer.MediaEnded += backgroundMediaElement_MediaEnded;
                    backgroundMediaViewer.Play();
                }
                else
                {
                    bStreamVideo = false;
                    videoFileCam.Stop();



                    await Task.Delay(100);

                    backgroundImage.Source = new BitmapImage(new Uri($"pack://application:,,,/Img/LCDDisplay/BG_Black{nProcessWidth}.png"));
                    overlayImage.Source = new BitmapImage(new Uri($"pack://application:,,,/Img/LCDDisplay/BG_Black{nProcessWidth}.png"));
                }


            }


        }
        /// <summary>
        /// True means the file was handed to a player, not that playback started: a running video
        /// is stopped instead, and a null videoFileCam does nothing.
        /// </summary>
        private async Task<bool> PlayStreamBGFile(string filePath, int newWidth, int newHeight)
        {
            if (!File.Exists(filePath))
                return false;

            try
            {
                // Lower-casing lets "Clip.MP4" match ".mp4", and any extension outside the five
                // listed falls to the unsupported branch.
                string extension = Path.GetExtension(filePath).ToLowerInvariant();

                if (extension == ".jpg" || extension == ".jpeg" || extension == ".png" || extension == ".bmp")
                {
                    await PlayStreamImageFile(filePath, newWidth, newHeight);
                    return true;
                }
                else if (extension == ".mp4")
                {
                    await PlayStreamVideoFile(filePath, newWidth, newHeight);
                    return true;
                }
                else
                {
                    return false;  // 不支援的格式
                }
            }
            catch (Exception )
            {
                // Any exception from either player path becomes false instead of reaching the
                // caller.
                return false;
            }
        }
        #endregion


        /// <summary>
        /// Each ClassDisplay holds one layout: the number Infor_No plus four slots, each with a
        /// background and readings.
        /// </summary>
        [Serializable]
        public class ClassDisplay
        {
            public int Infor_No { get; set; }
            public UsrDataS usrDataS1 {   get; set; }
            public UsrDataS usrDataS2 {   get; set; }
            public UsrDataS usrDataS3 {   get; set; }
            public UsrDataS usrDataS4 {  get; set; }
        }

        /// <summary>
        /// Each slot holds a background order and file path, plus four readings A to D.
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

        /// <summary>
        /// Each reading label has its title, a colour kept both as a string and as R, G and B
        /// bytes, and a source given by InforName with device and sensor indexes.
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
        /// The reading picked in the list with its title text and colour, as Button_MouseDownInfor
        /// gathers it for FillUsrData; owner is the theme it came from.
        /// </summary>
        private struct InforSelection
        {
            public DataStreamTheme2 owner;
            public string DriveName;
            public int Devices;
            public int Sensors;
            public string S;
            public SolidColorBrush C;
        }

        /// <summary>
        /// Passing by ref avoids copying the struct. Only R, G and B are set while the Color string
        /// is left as it was, and a null C throws NullReferenceException.
        /// </summary>
        private void FillUsrData(UsrData usrData, ref InforSelection a)
        {
            usrData.InforName = a.DriveName;
            usrData.InforDEVICE = a.Devices;
            usrData.InforSENSOR = a.Sensors;
            usrData.Title = a.S;
            usrData.R = a.C.Color.R;
            usrData.G = a.C.Color.G;
            usrData.B = a.C.Color.B;
            Console.WriteLine($"Button_MouseDownInfor {LcdInfor}" + $" : {a.DriveName}" + $" : {a.Devices}" + $" : {a.Sensors}");
        }

        /// <summary>
        /// Each list entry pairs a device index, a sensor index and a drive name with the UI name
        /// and text shown for it, plus a number No.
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
    }
}
