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
        /// 25 * 1024 * 1024 = 26214400 bytes, so the limit is in binary megabytes.
        /// </summary>
        private static readonly long MaxPlayVideoFileSize = 26214400; // 25MB
        /// <summary>
        /// 500 * 1024 * 1024 = 524288000 bytes.
        /// </summary>
        private static readonly long MaxConvertFileSize = 524288000;  // 500MB
        public static bool BenchmarkDesktopScaleOnly = false;

        #region Layout
        internal MediaElement backgroundMediaViewer;
        internal Image backgroundImage;
        internal Canvas canvas;
        internal Image overlayImage;
        internal Canvas Data1_4;

        internal Grid B1_Data1_4A;
        internal Grid GridFrameLCD_1_4A;
        internal StackPanel Panel1_4A;
        internal TextBlock Data1_4ATexTitle;
        internal TextBlock Data1_4ATexData;
        internal TextBlock Data1_4ATexDataUnit;

        internal Grid B1_Data1_4B;
        internal Grid GridFrameLCD_1_4B;
        internal StackPanel Panel1_4B;
        internal TextBlock Data1_4BTexTitle;
        internal TextBlock Data1_4BTexData;
        internal TextBlock Data1_4BTexDataUnit;

        internal Grid B1_Data1_4C;
        internal Grid GridFrameLCD_1_4C;
        internal StackPanel Panel1_4C;
        internal TextBlock Data1_4CTexTitle;
        internal TextBlock Data1_4CTexData;
        internal TextBlock Data1_4CTexDataUnit;

        internal Grid B1_Data1_4D;
        internal Grid GridFrameLCD_1_4D;
        internal StackPanel Panel1_4D;
        internal TextBlock Data1_4DTexTitle;
        internal TextBlock Data1_4DTexData;
        internal TextBlock Data1_4DTexDataUnit;

        internal Grid GridFrameLCD_Img;
        internal TabItem TabItem1;
        internal ScrollViewer ScrollViewer_Infor;
        internal UniformGrid UniformGridCpuId_Data;
        internal TextBox TextBox_Infor;
        internal Rectangle RectangleInfor_RGB;
        internal Slider Slider_Color2;
        internal Slider SliderInfor_R;
        internal TextBox TextBoxInfor_R;
        internal Slider SliderInfor_G;
        internal TextBox TextBoxInfor_G;
        internal Slider SliderInfor_B;
        internal TextBox TextBoxInfor_B;
        internal TabItem TabItem2;
        internal TabItem TabItem_BkImg;
        internal UniformGrid UniformGrid_Img;
        internal TabItem TabItem_BkMp4;
        internal UniformGrid UniformGrid_Mp4;
        internal Button Add;
        internal TextBlock TextBright;
        internal TextBlock TextRotation;

        /// <summary>
        /// Preview children are added back to front, so later ones draw on top: video, background
        /// image, canvas, overlay, the data blocks, then the frame grid.
        /// </summary>
        public void InitializeComponent()
        {
            IsVisibleChanged += UserControl_IsVisibleChanged;

            Grid root = new Grid();
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // 預覽區
            Grid preview = new Grid { Margin = new Thickness(10) };
            Grid.SetColumn(preview, 0);
            root.Children.Add(preview);

            backgroundMediaViewer = new MediaElement
            {
                LoadedBehavior = MediaState.Manual,
                UnloadedBehavior = MediaState.Manual,
                Stretch = Stretch.Fill
            };
            backgroundMediaViewer.MediaEnded += backgroundMediaElement_MediaEnded;
            preview.Children.Add(backgroundMediaViewer);

            backgroundImage = new Image { Stretch = Stretch.Fill };
            preview.Children.Add(backgroundImage);

            canvas = new Canvas();
            preview.Children.Add(canvas);

            overlayImage = new Image { Stretch = Stretch.Fill };
            preview.Children.Add(overlayImage);

            Data1_4 = new Canvas();
            preview.Children.Add(Data1_4);

            B1_Data1_4A = CreateDataBlock(out GridFrameLCD_1_4A, out Panel1_4A, out Data1_4ATexTitle, out Data1_4ATexData, out Data1_4ATexDataUnit);
            B1_Data1_4B = CreateDataBlock(out GridFrameLCD_1_4B, out Panel1_4B, out Data1_4BTexTitle, out Data1_4BTexData, out Data1_4BTexDataUnit);
            B1_Data1_4C = CreateDataBlock(out GridFrameLCD_1_4C, out Panel1_4C, out Data1_4CTexTitle, out Data1_4CTexData, out Data1_4CTexDataUnit);
            B1_Data1_4D = CreateDataBlock(out GridFrameLCD_1_4D, out Panel1_4D, out Data1_4DTexTitle, out Data1_4DTexData, out Data1_4DTexDataUnit);
            Grid[] blocks = { B1_Data1_4A, B1_Data1_4B, B1_Data1_4C, B1_Data1_4D };
            for (int i = 0; i < blocks.Length; i++)
            {
                Canvas.SetLeft(blocks[i], 0);
                Canvas.SetTop(blocks[i], i * 70);
                Data1_4.Children.Add(blocks[i]);
            }

            GridFrameLCD_Img = new Grid();
            preview.Children.Add(GridFrameLCD_Img);

            // 設定區
            DockPanel settings = new DockPanel { Margin = new Thickness(10) };
            Grid.SetColumn(settings, 1);
            root.Children.Add(settings);

            StackPanel bottomBar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
            DockPanel.SetDock(bottomBar, Dock.Bottom);
            settings.Children.Add(bottomBar);

            TabControl tabControl = new TabControl();
            settings.Children.Add(tabControl);

            // 資訊欄位
            TabItem1 = new TabItem { Header = "Information" };
            TabItem1.PreviewMouseDown += TabItem_PreviewMouseDown;
            TabItem1.MouseDown += TabItem_MouseDown;
            tabControl.Items.Add(TabItem1);

            StackPanel inforPanel = new StackPanel { Margin = new Thickness(5) };
            TabItem1.Content = inforPanel;

            UniformGridCpuId_Data = new UniformGrid { Columns = 2 };
            RadioButton inforRadio = new RadioButton();
            inforRadio.Click += RadioButton_ClickInfor;
            UniformGridCpuId_Data.Children.Add(inforRadio);
            ScrollViewer_Infor = new ScrollViewer
            {
                Height = 200,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = UniformGridCpuId_Data
            };
            inforPanel.Children.Add(ScrollViewer_Infor);

            TextBox_Infor = new TextBox { Margin = new Thickness(0, 5, 0, 0) };
            inforPanel.Children.Add(TextBox_Infor);

            RectangleInfor_RGB = new Rectangle { Height = 20, Margin = new Thickness(0, 5, 0, 0), Fill = Brushes.White };
            inforPanel.Children.Add(RectangleInfor_RGB);

            Slider_Color2 = new Slider { Minimum = 0, Maximum = 360, Margin = new Thickness(0, 5, 0, 0) };
            Slider_Color2.ValueChanged += Slider_Color3_H_ValueChanged;
            inforPanel.Children.Add(Slider_Color2);

            SliderInfor_R = new Slider { Minimum = 0, Maximum = 255, Width = 200 };
            SliderInfor_R.ValueChanged += SliderInfor_ValueChanged;
            TextBoxInfor_R = new TextBox { Width = 50, Margin = new Thickness(5, 0, 0, 0) };
            inforPanel.Children.Add(CreateColorRow("R", SliderInfor_R, TextBoxInfor_R));

            SliderInfor_G = new Slider { Minimum = 0, Maximum = 255, Width = 200 };
            SliderInfor_G.ValueChanged += SliderInfor_ValueChanged;
            TextBoxInfor_G = new TextBox { Width = 50, Margin = new Thickness(5, 0, 0, 0) };
            inforPanel.Children.Add(CreateColorRow("G", SliderInfor_G, TextBoxInfor_G));

            SliderInfor_B = new Slider { Minimum = 0, Maximum = 255, Width = 200 };
            SliderInfor_B.ValueChanged += SliderInfor_ValueChanged;
            TextBoxInfor_B = new TextBox { Width = 50, Margin = new Thickness(5, 0, 0, 0) };
            inforPanel.Children.Add(CreateColorRow("B", SliderInfor_B, TextBoxInfor_B));

            Button inforButton = new Button { Content = "OK", Margin = new Thickness(0, 5, 0, 0) };
            inforButton.Click += Button_MouseDownInfor;
            inforPanel.Children.Add(inforButton);

            // 背景
            TabItem2 = new TabItem { Header = "Background" };
            TabItem2.PreviewMouseDown += TabItem_PreviewMouseDown;
            TabItem2.MouseDown += TabItem_MouseDown;
            tabControl.Items.Add(TabItem2);

            DockPanel backgroundPanel = new DockPanel { Margin = new Thickness(5) };
            TabItem2.Content = backgroundPanel;

            Add = new Button { Content = "Add", Margin = new Thickness(0, 5, 0, 0) };
            Add.Click += Button_Click_Add;
            DockPanel.SetDock(Add, Dock.Bottom);
            backgroundPanel.Children.Add(Add);

            TabControl backgroundTabs = new TabControl();
            backgroundPanel.Children.Add(backgroundTabs);

            TabItem_BkImg = new TabItem { Header = "Image" };
            UniformGrid_Img = new UniformGrid { Columns = 3 };
            RadioButton imgRadio = new RadioButton();
            imgRadio.Click += RadioButton_Click_BkImg;
            UniformGrid_Img.Children.Add(imgRadio);
            TabItem_BkImg.Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = UniformGrid_Img };
            backgroundTabs.Items.Add(TabItem_BkImg);

            TabItem_BkMp4 = new TabItem { Header = "Video" };
            UniformGrid_Mp4 = new UniformGrid { Columns = 3 };
            RadioButton mp4Radio = new RadioButton();
            mp4Radio.Click += RadioButton_Click_BkMp4;
            UniformGrid_Mp4.Children.Add(mp4Radio);
            TabItem_BkMp4.Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = UniformGrid_Mp4 };
            backgroundTabs.Items.Add(TabItem_BkMp4);

            // 套用、亮度與旋轉
            Button applyButton = new Button { Content = "Apply", Margin = new Thickness(0, 0, 10, 0) };
            applyButton.Click += Button_Click_Apply;
            bottomBar.Children.Add(applyButton);

            TextBright = new TextBlock { Margin = new Thickness(5) };
            Border brightBorder = new Border
            {
                Background = Brushes.Transparent,
                BorderBrush = Brushes.Gray,
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 10, 0),
                Child = TextBright
            };
            brightBorder.MouseDown += Border_MouseDownBrightness_Rotation;
            bottomBar.Children.Add(brightBorder);

            TextRotation = new TextBlock { Margin = new Thickness(5) };
            Border rotationBorder = new Border
            {
                Background = Brushes.Transparent,
                BorderBrush = Brushes.Gray,
                BorderThickness = new Thickness(1),
                Child = TextRotation
            };
            rotationBorder.MouseDown += Border_MouseDownBrightness_Rotation;
            bottomBar.Children.Add(rotationBorder);

            Content = root;
        }

        private Grid CreateDataBlock(out Grid frame, out StackPanel panel, out TextBlock title, out TextBlock data, out TextBlock unit)
        {
            // The transparent background makes the whole block respond to MouseDown, not just the
            // text, because WPF does not hit-test a null background.
            Grid block = new Grid { Background = Brushes.Transparent };
            block.MouseDown += MouseDown_GridFrameLCD_1_4;

            frame = new Grid();
            block.Children.Add(frame);

            panel = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            frame.Children.Add(panel);

            title = new TextBlock { Foreground = Brushes.White };
            data = new TextBlock { Foreground = Brushes.White, FontSize = 24 };
            unit = new TextBlock { Foreground = Brushes.White };
            panel.Children.Add(title);
            panel.Children.Add(data);
            panel.Children.Add(unit);

            return block;
        }

        /// <summary>
        /// Each row holds a label, then the slider, then its text box.
        /// </summary>
        private static StackPanel CreateColorRow(string label, Slider slider, TextBox textBox)
        {
            StackPanel row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 5, 0, 0) };
            row.Children.Add(new TextBlock { Text = label, Width = 20, VerticalAlignment = VerticalAlignment.Center });
            row.Children.Add(slider);
            row.Children.Add(textBox);
            return row;
        }
        #endregion

        #region PlayStreamVideoFile +PlayStreamBGFile
        /// <summary>
        /// This toggles playback: if the player is idle it starts the file, and if it is running it
        /// stops and shows the black background. Nothing happens when videoFileCam is null.
        /// </summary>
        private async Task PlayStreamVideoFile(string filePath, int newWidth, int newHeight)
        {
            // 在播放之前停止全螢幕或其他相機串流
            await StopAllStreamAsync();

            if (videoFileCam != null)
            {
                // 訂閱影片播放完畢事件
                videoFileCam.OnVideoFinished -= VideoFileCam_OnVideoFinished;
                videoFileCam.OnVideoFinished += VideoFileCam_OnVideoFinished;

                if (!videoFileCam.IsRunning())
                {
                    // Set before starting, so the frame callback already sees streaming as active
                    // for the first frame.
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
                    // Playback runs at normal speed (1.0) whatever the speed passed to
                    // StartSingle.
                    videoFileCam.SetSpeedMultiplier(1.0);



                    Uri source = new Uri(filePath);
                    string clearImagePath = this.clearImagePath;
                    backgroundImage.Source = new BitmapImage(new Uri(clearImagePath, UriKind.Absolute));

                    // Both Mp4Path and UsrBackPath point at the file that is playing, so a later
                    // save stores the video as the background.
                    Mp4Path = UsrBackPath = filePath;

                    // The clear overlay image is picked by the processing width, so nProcessWidth
                    // must match an existing OSD_Clear asset.
                    overlayImage.Source = new BitmapImage(new Uri($"pack://application:,,,/Img/LCDDisplay/OSD_Clear{nProcessWidth}.png"));

                    backgroundImage.Source = new BitmapImage(new Uri($"pack://application:,,,/Img/LCDDisplay/OSD_Clear{nProcessWidth}.png"));

                    // 移除之前的事件訂閱，避免重複訂閱
                    backgroundMediaViewer.Source = source;
                    // InitializeComponent already subscribes this handler, so removing it first
                    // keeps the count at one.
                    backgroundMediaViewer.MediaEnded -= backgroundMediaElement_MediaEnded;
                    backgroundMediaViewer.MediaEnded += backgroundMediaElement_MediaEnded;
                    backgroundMediaViewer.Play();
                }
                else
                {
                    // Cleared before Stop, so the flag already reads inactive while the player
                    // shuts down.
                    bStreamVideo = false;
                    videoFileCam.Stop();



                    // Waits 100 ms after Stop before swapping in the black images.
                    await Task.Delay(100);

                    backgroundImage.Source = new BitmapImage(new Uri($"pack://application:,,,/Img/LCDDisplay/BG_Black{nProcessWidth}.png"));
                    overlayImage.Source = new BitmapImage(new Uri($"pack://application:,,,/Img/LCDDisplay/BG_Black{nProcessWidth}.png"));
                }


            }


        }
        /// <summary>
        /// Returns false for a missing file, an unsupported extension or any exception. It returns
        /// true once the image or video path has run. The extension is lower-cased first, so ".JPG"
        /// and ".Mp4" are accepted.
        /// </summary>
        private async Task<bool> PlayStreamBGFile(string filePath, int newWidth, int newHeight)
        {
            if (!File.Exists(filePath))
                return false;

            try
            {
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
                return false;
            }
        }
        #endregion


        /// <summary>
        /// Serializable root of the saved display setup. It holds four UsrDataS entries alongside
        /// the Infor_No value.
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
        /// One layout: background sort value and path, plus four slots A to D that match the four
        /// data blocks.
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
        /// One data slot. R, G and B are bytes, so 0 to 255, the same range as the colour sliders.
        /// InforName, InforDEVICE and InforSENSOR pick the sensor reading shown.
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
        /// Copies the chosen sensor, title and brush colour into the slot. Only the RGB parts of
        /// the colour are kept, so alpha is dropped.
        /// </summary>
        private void app(UsrData usrData, ref ua a)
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
