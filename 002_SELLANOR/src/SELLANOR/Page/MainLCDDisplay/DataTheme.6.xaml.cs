using System;
using System.IO;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Runtime.ExceptionServices;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using System.Text.Json;
using System.Diagnostics;

namespace SELLANOR.Page.MainLCDDisplay
{
    /// <summary>
    /// DataTheme.xaml 的互動邏輯
    /// Represents the control for displaying data themes with media support and transparent color overlay.
    /// </summary>
    public partial class DataTheme : System.Windows.Controls.UserControl
    {
        //檔案大小不可以超過這個size
        private static readonly long MaxPlayVideoFileSize = 26214400;   // 25 MB 
        private static readonly long MaxConvertFileSize = 524288000;

        public void InitializeComponent()
        {
            IsVisibleChanged += UserControl_IsVisibleChanged;

            Grid rootGrid = new Grid();
            rootGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            rootGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            StackPanel previewPanel = new StackPanel { Margin = new Thickness(10) };

            TestStackPanel = new StackPanel { Orientation = Orientation.Horizontal };
            for (int i = 1; i <= 9; i++)
            {
                Button testButton = new Button { Content = i.ToString(), Margin = new Thickness(2) };
                testButton.Click += Button_Click;
                TestStackPanel.Children.Add(testButton);
            }
            previewPanel.Children.Add(TestStackPanel);

            Grid previewGrid = new Grid { Width = 480, Height = 480, ClipToBounds = true };

            backgroundMediaViewer = new MediaElement
            {
                LoadedBehavior = MediaState.Manual,
                UnloadedBehavior = MediaState.Manual,
                Stretch = Stretch.Fill
            };
            backgroundMediaViewer.MediaEnded += backgroundMediaElement_MediaEnded;
            previewGrid.Children.Add(backgroundMediaViewer);

            backgroundImage = new System.Windows.Controls.Image { Stretch = Stretch.Fill };
            previewGrid.Children.Add(backgroundImage);

            canvas = new Canvas();
            previewGrid.Children.Add(canvas);

            overlayImage = new System.Windows.Controls.Image { Stretch = Stretch.Fill };
            previewGrid.Children.Add(overlayImage);

            // 單一資料版面
            Data4_4 = new Grid { Background = System.Windows.Media.Brushes.Transparent };
            Data4_4.MouseDown += MouseDown_GridFrameLCD_4_4;
            GridFrameLCD_4_4 = new Grid();
            Data4_4.Children.Add(GridFrameLCD_4_4);
            StackPanel data4_4TextPanel = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            Data4_4TexTitle = CreateDataTextBlock(24);
            Data4_4TexData = CreateDataTextBlock(48);
            Data4_4TexDataUnit = CreateDataTextBlock(24);
            data4_4TextPanel.Children.Add(Data4_4TexTitle);
            data4_4TextPanel.Children.Add(Data4_4TexData);
            data4_4TextPanel.Children.Add(Data4_4TexDataUnit);
            Data4_4.Children.Add(data4_4TextPanel);
            previewGrid.Children.Add(Data4_4);

            // 四格資料版面
            Data1_4 = new Grid();
            Data1_4.RowDefinitions.Add(new RowDefinition());
            Data1_4.RowDefinitions.Add(new RowDefinition());
            Data1_4.ColumnDefinitions.Add(new ColumnDefinition());
            Data1_4.ColumnDefinitions.Add(new ColumnDefinition());
            B1_Data1_4A = CreateDataQuadrant(0, 0, out GridFrameLCD_1_4A, out B2_Data1_4A, out Data1_4ATexTitle, out Data1_4ATexData, out Data1_4ATexDataUnit);
            Data1_4.Children.Add(B1_Data1_4A);
            B1_Data1_4B = CreateDataQuadrant(0, 1, out GridFrameLCD_1_4B, out B2_Data1_4B, out Data1_4BTexTitle, out Data1_4BTexData, out Data1_4BTexDataUnit);
            Data1_4.Children.Add(B1_Data1_4B);
            B1_Data1_4C = CreateDataQuadrant(1, 0, out GridFrameLCD_1_4C, out B2_Data1_4C, out Data1_4CTexTitle, out Data1_4CTexData, out Data1_4CTexDataUnit);
            Data1_4.Children.Add(B1_Data1_4C);
            B1_Data1_4D = CreateDataQuadrant(1, 1, out GridFrameLCD_1_4D, out B2_Data1_4D, out Data1_4DTexTitle, out Data1_4DTexData, out Data1_4DTexDataUnit);
            Data1_4.Children.Add(B1_Data1_4D);
            previewGrid.Children.Add(Data1_4);

            GridFrameLCD_Img = new Grid();
            previewGrid.Children.Add(GridFrameLCD_Img);

            previewPanel.Children.Add(previewGrid);
            rootGrid.Children.Add(previewPanel);

            StackPanel settingsPanel = new StackPanel { Margin = new Thickness(10) };
            Grid.SetColumn(settingsPanel, 1);

            TabControl settingsTabControl = new TabControl();

            // 資訊設定
            TabItem1 = new TabItem { Header = "Information" };
            TabItem1.PreviewMouseDown += TabItem_PreviewMouseDown;
            TabItem1.MouseDown += TabItem_MouseDown;
            StackPanel inforPanel = new StackPanel();
            ScrollViewer_Infor = new ScrollViewer { Height = 240, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            UniformGridCpuId_Data = new UniformGrid { Columns = 2 };
            RadioButton inforRadioButton = new RadioButton { GroupName = "Infor" };
            inforRadioButton.Click += RadioButton_ClickInfor;
            UniformGridCpuId_Data.Children.Add(inforRadioButton);
            ScrollViewer_Infor.Content = UniformGridCpuId_Data;
            inforPanel.Children.Add(ScrollViewer_Infor);
            TextBox_Infor = new TextBox { Margin = new Thickness(0, 5, 0, 5) };
            inforPanel.Children.Add(TextBox_Infor);
            RectangleInfor_RGB = new System.Windows.Shapes.Rectangle
            {
                Width = 40,
                Height = 20,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            inforPanel.Children.Add(RectangleInfor_RGB);
            Slider_Color2 = new Slider { Minimum = 0, Maximum = 360 };
            Slider_Color2.ValueChanged += Slider_Color3_H_ValueChanged;
            inforPanel.Children.Add(Slider_Color2);
            inforPanel.Children.Add(CreateColorRow(out SliderInfor_R, out TextBoxInfor_R));
            inforPanel.Children.Add(CreateColorRow(out SliderInfor_G, out TextBoxInfor_G));
            inforPanel.Children.Add(CreateColorRow(out SliderInfor_B, out TextBoxInfor_B));
            Button inforApplyButton = new Button { Content = "Apply", Margin = new Thickness(0, 5, 0, 0) };
            inforApplyButton.Click += Button_MouseDownInfor;
            inforPanel.Children.Add(inforApplyButton);
            TabItem1.Content = inforPanel;
            settingsTabControl.Items.Add(TabItem1);

            // 背景設定
            TabItem2 = new TabItem { Header = "Background" };
            TabItem2.PreviewMouseDown += TabItem_PreviewMouseDown;
            TabItem2.MouseDown += TabItem_MouseDown;
            StackPanel backgroundPanel = new StackPanel();
            TabControl backgroundTabControl = new TabControl();

            TabItem_BkImg = new TabItem { Header = "Image" };
            UniformGrid_Img = new UniformGrid { Columns = 3 };
            RadioButton bkImgRadioButton = new RadioButton { GroupName = "Background" };
            bkImgRadioButton.Click += RadioButton_Click_BkImg;
            UniformGrid_Img.Children.Add(bkImgRadioButton);
            TabItem_BkImg.Content = new ScrollViewer { Height = 240, Content = UniformGrid_Img };
            backgroundTabControl.Items.Add(TabItem_BkImg);

            TabItem_BkMp4 = new TabItem { Header = "Video" };
            UniformGrid_Mp4 = new UniformGrid { Columns = 3 };
            RadioButton bkMp4RadioButton = new RadioButton { GroupName = "Background" };
            bkMp4RadioButton.Click += RadioButton_Click_BkMp4;
            UniformGrid_Mp4.Children.Add(bkMp4RadioButton);
            TabItem_BkMp4.Content = new ScrollViewer { Height = 240, Content = UniformGrid_Mp4 };
            backgroundTabControl.Items.Add(TabItem_BkMp4);

            backgroundPanel.Children.Add(backgroundTabControl);
            StackPanel backgroundButtonPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 5, 0, 0) };
            Add = new Button { Content = "Add", Margin = new Thickness(0, 0, 5, 0) };
            Add.Click += Button_Click_Add;
            backgroundButtonPanel.Children.Add(Add);
            Button backgroundApplyButton = new Button { Content = "Apply" };
            backgroundApplyButton.Click += Button_Click_Apply;
            backgroundButtonPanel.Children.Add(backgroundApplyButton);
            backgroundPanel.Children.Add(backgroundButtonPanel);
            TabItem2.Content = backgroundPanel;
            settingsTabControl.Items.Add(TabItem2);

            settingsPanel.Children.Add(settingsTabControl);

            // 亮度與旋轉
            StackPanel brightnessRotationPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 5, 0, 0) };
            Border brightnessBorder = new Border { Background = System.Windows.Media.Brushes.Transparent, Padding = new Thickness(5) };
            brightnessBorder.MouseDown += Border_MouseDownBrightness_Rotation;
            TextBright = new TextBlock();
            brightnessBorder.Child = TextBright;
            brightnessRotationPanel.Children.Add(brightnessBorder);
            Border rotationBorder = new Border { Background = System.Windows.Media.Brushes.Transparent, Padding = new Thickness(5) };
            rotationBorder.MouseDown += Border_MouseDownBrightness_Rotation;
            TextRotation = new TextBlock();
            rotationBorder.Child = TextRotation;
            brightnessRotationPanel.Children.Add(rotationBorder);
            Border extraBorder = new Border { Background = System.Windows.Media.Brushes.Transparent, Width = 24, Height = 24 };
            extraBorder.MouseDown += Border_MouseDownBrightness_Rotation;
            brightnessRotationPanel.Children.Add(extraBorder);
            settingsPanel.Children.Add(brightnessRotationPanel);

            rootGrid.Children.Add(settingsPanel);

            Content = rootGrid;
        }

        private static TextBlock CreateDataTextBlock(double fontSize)
        {
            // All data text uses the Poppins font in white and is centred horizontally.
            return new TextBlock
            {
                FontSize = fontSize,
                FontFamily = new System.Windows.Media.FontFamily("Poppins"),
                Foreground = System.Windows.Media.Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center
            };
        }

        /// <summary>
        /// Builds one quadrant of the four-value layout. It places the quadrant in the given row
        /// and column and returns its frame, content grid and text blocks through the out
        /// parameters.
        /// </summary>
        private Grid CreateDataQuadrant(int row, int column, out Grid frameGrid, out Grid contentGrid, out TextBlock titleText, out TextBlock dataText, out TextBlock unitText)
        {
            // A transparent background lets clicks anywhere in the quadrant reach the MouseDown
            // handler, not only clicks on the text.
            Grid boxGrid = new Grid { Background = System.Windows.Media.Brushes.Transparent };
            Grid.SetRow(boxGrid, row);
            Grid.SetColumn(boxGrid, column);
            boxGrid.MouseDown += MouseDown_GridFrameLCD_1_4;

            frameGrid = new Grid();
            boxGrid.Children.Add(frameGrid);

            contentGrid = new Grid();
            StackPanel textPanel = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            titleText = CreateDataTextBlock(16);
            dataText = CreateDataTextBlock(32);
            unitText = CreateDataTextBlock(16);
            textPanel.Children.Add(titleText);
            textPanel.Children.Add(dataText);
            textPanel.Children.Add(unitText);
            contentGrid.Children.Add(textPanel);
            boxGrid.Children.Add(contentGrid);

            return boxGrid;
        }

        /// <summary>
        /// Builds one colour channel row. The slider covers 0 to 255 and shares a ValueChanged
        /// handler with the other channels.
        /// </summary>
        private DockPanel CreateColorRow(out Slider slider, out TextBox textBox)
        {
            DockPanel rowPanel = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
            slider = new Slider { Minimum = 0, Maximum = 255, Width = 200 };
            slider.ValueChanged += SliderInfor_ValueChanged;
            rowPanel.Children.Add(slider);
            textBox = new TextBox { Width = 40, Margin = new Thickness(5, 0, 0, 0) };
            rowPanel.Children.Add(textBox);
            return rowPanel;
        }

        private void PerformActions(MyLCDPlayData data)
        {
            string fileName = data.fileName;
            int convertWidth = nLCDDisplayWidth;
            int convertHeight = nLCDDisplayHeight;
            string fileExtension = System.IO.Path.GetExtension(data.fileName).ToLower();
            // Only these four extensions are treated as still images, and the match ignores case.
            // Any other file is handed to the MediaElement as video.
            if (fileExtension == ".jpg" || fileExtension == ".jpeg" || fileExtension == ".png" || fileExtension == ".bmp")
            {
                byte[] bk = null;
                // With nCropMethod 0 the image is scaled to fit and padded with black. Any other
                // value crops the image to fill the display.
                if (nCropMethod == 0)
                {
                    bk = GarraDor.GACommonMedia.ResizeImage(fileName, convertWidth, convertHeight, false, System.Drawing.Color.Black); //黑色padding
                }
                else
                {
                    bk = GarraDor.GACommonMedia.ResizeAndCropImage(fileName, convertWidth, convertHeight, false, null); //不指定padding色時依來源圖的色彩切出最祥
                }
                // The video is stopped and its source cleared before the still image is shown, so
                // it does not keep playing underneath.
                backgroundMediaViewer.Stop();
                backgroundMediaViewer.Source = null;
                backgroundImage.Source = GarraDor.GACommonMedia.GetImageFromByteArray(bk);
            }
            else
            {
                Uri mediaUri = new Uri(fileName);
                // For video, the still-image layer is replaced with the image at clearImagePath,
                // so the video underneath shows through.
                backgroundImage.Source = new BitmapImage(new Uri(clearImagePath, UriKind.RelativeOrAbsolute));
                backgroundMediaViewer.Source = mediaUri;
                // Removing the handler before adding it keeps exactly one MediaEnded subscription,
                // however many times a video is applied.
                backgroundMediaViewer.MediaEnded -= backgroundMediaElement_MediaEnded; // 移除事件处理程序
                backgroundMediaViewer.MediaEnded += backgroundMediaElement_MediaEnded; // 添加事件处理程序
                backgroundMediaViewer.Play();
            }

            // Only the first main object that is not null gets its clock position reset, in this
            // fixed order.
            if (boreasLCDMain != null)
            {
                boreasLCDMain.ResetClockPosition(255);
            }
            else if (chioneLCDMain != null)
            {
                chioneLCDMain.ResetClockPosition(255);
            }
            else if (auraLCDMain != null)
            {
                auraLCDMain.ResetClockPosition(255);
            }
            else if (atlasLCDMain != null)
            {
                atlasLCDMain.ResetClockPosition(255);
            }

            else if (chioneLCD5Main != null)
            {
                chioneLCD5Main.ResetClockPosition(255);
            }
            else if (chioneLCD6Main != null)
            {
                chioneLCD6Main.ResetClockPosition(255);
            }

        }

        /// <summary>
        /// Marks the background entry whose Tag matches s and clears the mark on the others. The
        /// previously marked entry, if any, is cleared first.
        /// </summary>
        public void BkListIsChecked(string s)
        {

            // 清除原有選中
            if (radioButtonOd != null)
            { S(radioButtonOd, 1); }


            // 勾選圖片
            foreach (var child in UniformGrid_Img.Children)
            {
                // Entries without a Tag are left as they are. The placeholder radio buttons added
                // in InitializeComponent have no Tag.
                if (child is RadioButton radioButton && radioButton.Tag != null)
                {
                    // 比較忽略大小寫及空白
                    if (radioButton.Tag.ToString().Trim().Equals(s.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        Console.WriteLine($"UniformGrid_Img {radioButton.Tag} same as(1)");
                        S(radioButton, 2);
                    }
                    else if (radioButton.Tag.ToString().Equals(s, StringComparison.OrdinalIgnoreCase))
                    {
                        Console.WriteLine($"UniformGrid_Img {radioButton.Tag} same as(2)");
                        S(radioButton, 2);
                    }
                    else
                    {
                        S(radioButton, 1);
                    }
                }
            }


            // 勾選影片
            foreach (var child in UniformGrid_Mp4.Children)
            {
                if (child is RadioButton radioButton)
                {
                    Console.WriteLine(radioButton.Tag);
                    if (radioButton.Tag != null)
                    {
                        Console.WriteLine($"UniformGrid_Mp4 {radioButton.Tag}");
                        // 比較忽略大小寫及空白
                        if (radioButton.Tag.ToString().Trim().Equals(s.Trim(), StringComparison.OrdinalIgnoreCase))
                        {
                            S(radioButton, 2);
                        }
                        else
                        {
                            S(radioButton, 1);
                        }
                    }
                }
            }
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            BkListIsChecked(@"H:\visual studio c#\2024\SELLANOR(240819)\ZENRILIN CAST\ZENRILIN CAST\bin\Debug\480x480\image\Default_wallpaper01.jpg");

        }

        /// <summary>
        /// Copies the chosen device, sensor, name, title and colour into usrData. Alpha is not
        /// copied.
        /// </summary>
        private void ApplyInforSelection(DataTheme.UsrData usrData, ref DataTheme.InforSelection selection)
        {
            usrData.InforName = selection.DriveName;
            usrData.InforDEVICE = selection.Devices;
            usrData.InforSENSOR = selection.Sensors;
            usrData.Title = selection.S;
            usrData.R = selection.C.Color.R;
            usrData.G = selection.C.Color.G;
            usrData.B = selection.C.Color.B;
            Console.WriteLine($"Button_MouseDownInfor {LcdInfor} : {selection.DriveName} : {selection.Devices} : {selection.Sensors}");
        }

        private void UpdateCpuSensorValues(ref DataTheme.SensorDisplayData sensorData)
        {
            // Each reading is formatted with one decimal place, for example 45.63 becomes "45.6".
            CpuTem = cpuid.sENSORcpuTEM.Value.ToString("0.0");
            CpuUti = cpuid.sENSORcpuUTI.Value.ToString("0.0");
            CpuPow = cpuid.sENSORcpuPOW.Value.ToString("0.0");
            CpuClo = cpuid.sENSORcpuCLO.Value.ToString("0.0");
            CpuVol = cpuid.sENSORcpuVOL.Value.ToString("0.0");
        }

        private void UpdateGpuSensorValues(ref DataTheme.SensorDisplayData sensorData)
        {
            // Only the first three GPUs are stored. The GPU utilisation, clock and voltage lists
            // must hold at least as many entries as the temperature list.
            for (int i = 0; i < cpuid.ListSensorGpuTEM.Count; i++)
            {
                if (i == 0)
                {
                    GpuTem1 = cpuid.ListSensorGpuTEM[i].Value.ToString("0.0");
                    GpuUti1 = cpuid.ListSensorGpuUTI[i].Value.ToString("0.0");
                    GpuClo1 = cpuid.ListSensorGpuCLO[i].Value.ToString("0.0");
                    GpuVol1 = cpuid.ListSensorGpuVOL[i].Value.ToString("0.0");
                }

                if (i == 1)
                {
                    GpuTem2 = cpuid.ListSensorGpuTEM[i].Value.ToString("0.0");
                    GpuUti2 = cpuid.ListSensorGpuUTI[i].Value.ToString("0.0");
                    GpuClo2 = cpuid.ListSensorGpuCLO[i].Value.ToString("0.0");
                    GpuVol2 = cpuid.ListSensorGpuVOL[i].Value.ToString("0.0");
                }

                if (i == 2)
                {
                    GpuTem3 = cpuid.ListSensorGpuTEM[i].Value.ToString("0.0");
                    GpuUti3 = cpuid.ListSensorGpuUTI[i].Value.ToString("0.0");
                    GpuClo3 = cpuid.ListSensorGpuCLO[i].Value.ToString("0.0");
                    GpuVol3 = cpuid.ListSensorGpuVOL[i].Value.ToString("0.0");
                }
            }
        }

        private void UpdateMotherboardSensorValues(ref DataTheme.SensorDisplayData sensorData)
        {
            MbTem = cpuid.sENSORmbTEM.Value.ToString("0.0");
            MbUti = cpuid.sENSORmbUTI.Value.ToString("0.0");
        }

        private void UpdateDriveSensorValues(ref DataTheme.SensorDisplayData sensorData)
        {
            // The drive lists are rebuilt on every update, so removed drives drop out. Temperature
            // and utilisation share the same index.
            DriveTem = new List<string>();
            DriveUti = new List<string>();
            for (int i = 0; i < cpuid.ListSensorDriveTEM.Count; i++)
            {
                DriveTem.Add(cpuid.ListSensorDriveTEM[i].Value.ToString("0.0"));
                DriveUti.Add(cpuid.ListSensorDriveUTI[i].Value.ToString("0.0"));
            }
        }

        private void UpdateMemorySensorValues(ref DataTheme.SensorDisplayData sensorData)
        {
            MemoryTem = new List<string>();
            for (int i = 0; i < cpuid.ListSensorMemoryTEM.Count; i++)
            {
                MemoryTem.Add(cpuid.ListSensorMemoryTEM[i].Value.ToString("0.0"));
            }
        }

        private void UpdateFanSensorValues(ref DataTheme.SensorDisplayData sensorData)
        {
            FanValue = new List<string>();
            for (int i = 0; i < cpuid.ListSensorFan.Count; i++)
            {
                // Fan speeds and PWM values are formatted as whole numbers, unlike the other
                // readings.
                FanValue.Add(cpuid.ListSensorFan[i].Value.ToString("0"));
            }
        }

        private void UpdateFanPwmSensorValues(ref DataTheme.SensorDisplayData sensorData)
        {
            FanValuePWM = new List<string>();
            for (int i = 0; i < cpuid.ListSensorFanPWM.Count; i++)
            {
                FanValuePWM.Add(cpuid.ListSensorFanPWM[i].Value.ToString("0"));
            }
        }

        /// <summary>
        /// Returns a two-element array holding the value and the unit. A sensor code that matches
        /// no case gives two empty strings.
        /// </summary>
        private string[] GetSensorValueAndUnit(DataTheme.UsrData usrData, ref DataTheme.SensorDisplayData sensorData)
        {
            string value = "";
            string unit = "";
            int inforDEVICE = usrData.InforDEVICE;
            int inforSENSOR = usrData.InforSENSOR;
            switch (inforSENSOR)
            {
                case 1:
                    value = "0";
                    if (inforDEVICE == 4)
                    {
                        value = CpuVol;
                    }

                    if (inforDEVICE == 20)
                    {
                        // If the name matches none of the three GPU names, the first GPU is used.
                        value = GpuVol1;
                        if (usrData.InforName.Equals(GpuName1))
                        {
                            value = GpuVol1;
                        }

                        if (usrData.InforName.Equals(GpuName2))
                        {
                            value = GpuVol2;
                        }

                        if (usrData.InforName.Equals(GpuName3))
                        {
                            value = GpuVol3;
                        }
                    }

                    unit = "V";
                    break;
                case 11:
                    value = CpuPow;
                    unit = "W";
                    break;
                case 2:
                    if (inforDEVICE == 400)
                    {
                        value = MbTem;
                    }

                    if (inforDEVICE == 4)
                    {
                        value = CpuTem;
                    }

                    if (inforDEVICE == 20)
                    {
                        value = GpuTem1;
                        if (usrData.InforName.Equals(GpuName1))
                        {
                            value = GpuTem1;
                        }

                        if (usrData.InforName.Equals(GpuName2))
                        {
                            value = GpuTem2;
                        }

                        if (usrData.InforName.Equals(GpuName3))
                        {
                            value = GpuTem3;
                        }
                    }

                    if (inforDEVICE == 10)
                    {
                        if (DriveTem.Count < 0)
                        {
                            value = "";
                        }

                        if (DriveTem.Count > 0)
                        {
                            // The first entry is the fallback. The loop compares the name with the
                            // reading strings themselves, not with drive names.
                            value = DriveTem[0];
                            foreach (string driveTemperature in DriveTem)
                            {
                                if (usrData.InforName.Equals(driveTemperature))
                                {
                                    value = driveTemperature;
                                }
                            }
                        }
                    }

                    if (inforDEVICE == 100)
                    {
                        if (MemoryTem.Count < 0)
                        {
                            value = "";
                        }

                        if (MemoryTem.Count > 0)
                        {
                            value = MemoryTem[0];
                            foreach (string memoryTemperature in MemoryTem)
                            {
                                if (usrData.InforName.Equals(memoryTemperature))
                                {
                                    value = memoryTemperature;
                                }
                            }
                        }
                    }

                    unit = "°C";
                    if (winmain.Temperature == 2)
                    {
                        unit = "°F";
                        value = ((int)(System.Convert.ToDouble(value) * 9.0 / 5.0) + 32).ToString();
                    }

                    break;
                case 32:
                    if (inforDEVICE == 400)
                    {
                        value = MbUti;
                    }

                    if (inforDEVICE == 4)
                    {
                        value = CpuUti;
                    }

                    if (inforDEVICE == 20)
                    {
                        value = GpuUti1;
                        if (usrData.InforName.Equals(GpuName1))
                        {
                            value = GpuUti1;
                        }

                        if (usrData.InforName.Equals(GpuName2))
                        {
                            value = GpuUti2;
                        }

                        if (usrData.InforName.Equals(GpuName3))
                        {
                            value = GpuUti3;
                        }
                    }

                    if (inforDEVICE == 10)
                    {
                        if (DriveUti.Count < 0)
                        {
                            value = "";
                        }

                        if (DriveUti.Count > 0)
                        {
                            value = DriveUti[0];
                            foreach (string driveUtilization in DriveUti)
                            {
                                if (usrData.InforName.Equals(driveUtilization))
                                {
                                    value = driveUtilization;
                                }
                            }
                        }
                    }

                    unit = "%";
                    break;
                case 34:
                    if (inforDEVICE == 4)
                    {
                        value = CpuClo;
                    }

                    if (inforDEVICE == 20)
                    {
                        value = GpuClo1;
                        if (usrData.InforName.Equals(GpuName1))
                        {
                            value = GpuClo1;
                        }

                        if (usrData.InforName.Equals(GpuName2))
                        {
                            value = GpuClo2;
                        }

                        if (usrData.InforName.Equals(GpuName3))
                        {
                            value = GpuClo3;
                        }
                    }

                    unit = "MHz";
                    break;
                case 4:
                    if (inforDEVICE == 1)
                    {
                        int fanIndex = 0;
                        if (FanValue.Count > 0)
                        {
                            // The fan name and fan value lists are matched by index. FanName must
                            // not be longer than FanValue, or the lookup throws.
                            value = FanValue[0];
                            foreach (string fanName in FanName)
                            {
                                if (usrData.InforName.Equals(fanName))
                                {
                                    value = FanValue[fanIndex];
                                }

                                fanIndex++;
                            }
                        }

                        unit = "RPM";
                    }
                    else if (inforDEVICE == 2)
                    {
                        int fanPwmIndex = 0;
                        if (FanValuePWM.Count > 0)
                        {
                            value = FanValuePWM[0];
                            foreach (string fanNamePWM in FanNamePWM)
                            {
                                if (usrData.InforName.Equals(fanNamePWM))
                                {
                                    value = FanValuePWM[fanPwmIndex];
                                }

                                fanPwmIndex++;
                            }
                        }

                        unit = "%";
                    }

                    break;
            }

            return new string[2] { value, unit };
        }
        private void RenderDataOverlay(ref DataTheme.SensorDisplayData sensorData)
        {
            // The overlay matches the device resolution, not the 480x480 preview grid. The preview
            // image stretches it to fit.
            Bitmap bitmap = new Bitmap(nLCDDisplayWidth, nLCDDisplayHeight);
            using (System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(bitmap))
            {
                // Starts from fully transparent pixels so that only the drawn text covers the
                // background on the device and in the preview.
                graphics.Clear(System.Drawing.Color.Transparent);
                // Each DataTheme_No from 1 to 4 picks one layout. Any other value leaves the
                // overlay blank.
                if (DataTheme_No == 1)
                {
                    DrawSingleDataLayout(graphics, ref sensorData);
                }

                if (DataTheme_No == 2)
                {
                    DrawQuadDataLayout(graphics, ref sensorData);
                }

                if (DataTheme_No == 3)
                {
                    DrawDataLayout3(graphics, ref sensorData);
                }

                if (DataTheme_No == 4)
                {
                    DrawDataLayout4(graphics, ref sensorData);
                }

                // The overlay is sent and previewed only while both the messenger and the clock
                // timer exist. Otherwise the bitmap is drawn and then dropped.
                if (_messenger != null && clockTimer != null)
                {
                    try
                    {
                        using (MemoryStream stream = new MemoryStream())
                        {
                            // PNG keeps the alpha channel that the transparent overlay depends on.
                            // The same encoded bytes go to the device and to the preview image, so
                            // both show the same frame.
                            bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                            // id is incremented before each send, so every buffer carries a new
                            // number. The returned queue number is kept in nCurrentQueueSN.
                            nCurrentQueueSN = _messenger.SendOSDDataBuf(stream.ToArray(), page, ApiNo, ++id);
                            overlayImage.Source = GarraDor.GACommonMedia.GetImageFromByteArray(stream.ToArray());
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed send or preview update is only logged. The current frame is
                        // skipped and the exception is not passed on.
                        Console.WriteLine("An error occurred: " + ex.Message);
                    }
                }
            }
        }

        internal static void AlignUnitTextBlock(TextBlock Tb2, TextBlock Tb3, int x)
        {
            // Runs on the application's UI thread, so this can be called from another thread. The
            // call blocks until the margin has been set.
            System.Windows.Application.Current.Dispatcher.Invoke(delegate
            {
                Thickness margin = Tb3.Margin;
                // Places the unit text 30 units to the right of the measured width of the value
                // text.
                Tb3.Margin = new Thickness(Tb2.ActualWidth + 30.0, margin.Top, margin.Right, margin.Bottom);
            });
        }

        private void DrawSingleDataLayout(System.Drawing.Graphics g, ref DataTheme.SensorDisplayData sensorData)
        {
            int canvasWidth = nLCDDisplayWidth;
            int canvasHeight = nLCDDisplayHeight;
            string titleText = sensorData.DTitA;
            string dataText = sensorData.DDatA;
            string unitText = sensorData.DUitA;
            double titleFontSize = Data4_4TexTitle.FontSize;
            double dataFontSize = Data4_4TexData.FontSize;
            double unitFontSize = Data4_4TexDataUnit.FontSize;
            // Converts the WPF font size, in device-independent pixels at 96 per inch, into the em
            // size System.Drawing uses, scaled by 84/96 and divided by scale. For example, a 48
            // size with scale 1 gives 48 / 96 * 84 = 42.
            float titleEmSize = (float)(titleFontSize / 96.0 * 84.0 / scale);
            float dataEmSize = (float)(dataFontSize / 96.0 * 84.0 / scale);
            float unitEmSize = (float)(unitFontSize / 96.0 * 84.0 / scale);
            using (System.Drawing.Font titleFont = new System.Drawing.Font("Poppins", titleEmSize, System.Drawing.FontStyle.Regular))
            {
                using (System.Drawing.Font dataFont = new System.Drawing.Font("Poppins", dataEmSize, System.Drawing.FontStyle.Regular))
                {
                    using (System.Drawing.Font unitFont = new System.Drawing.Font("Poppins", unitEmSize, System.Drawing.FontStyle.Regular))
                    {
                        SizeF titleSize = g.MeasureString(titleText, titleFont);
                        SizeF dataSize = g.MeasureString(dataText, dataFont);
                        SizeF unitSize = g.MeasureString(unitText, unitFont);
                        float titleX = (canvasWidth - titleSize.Width) / 2f;
                        float dataX = (canvasWidth - dataSize.Width) / 2f;
                        float unitX = (canvasWidth - unitSize.Width) / 2f;
                        float dataY = (canvasHeight - dataSize.Height) / 2f;
                        // The title sits directly above the vertically centred value and the unit
                        // directly below it. All three lines are centred horizontally on their own
                        // measured width.
                        float titleY = 0.0f - titleSize.Height + dataY;
                        float unitY = dataSize.Height + dataY;
                        // All three strings use the same colour. It is taken from Ra, Ga and Ba
                        // with alpha fixed at 255, so the text is opaque on the transparent
                        // overlay.
                        g.DrawString(titleText, titleFont, new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(sensorData.Ra, sensorData.Ga, sensorData.Ba)), titleX, titleY);
                        g.DrawString(dataText, dataFont, new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(sensorData.Ra, sensorData.Ga, sensorData.Ba)), dataX, dataY);
                        g.DrawString(unitText, unitFont, new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(sensorData.Ra, sensorData.Ga, sensorData.Ba)), unitX, unitY);
                    }
                }
            }
        }

        private void DrawQuadDataLayout(System.Drawing.Graphics g, ref DataTheme.SensorDisplayData sensorData)
        {
            DataTheme.QuadLayoutData layout = default(DataTheme.QuadLayoutData);
            layout.g = g;
            int canvasWidth = nLCDDisplayWidth;
            layout.canvasHeight = nLCDDisplayHeight;
            layout.boxWidth = nLCDDisplayBoxWidth;
            // canvasWidth equals nLCDDisplayWidth, so offsetX is always 0. The box is centred
            // horizontally on the display.
            int offsetX = (nLCDDisplayWidth - canvasWidth) / 2;
            layout.boxX = offsetX + (canvasWidth - layout.boxWidth) / 2;
            layout.Atxt1 = sensorData.DTitA;
            layout.Atxt2 = sensorData.DDatA;
            layout.Atxt3 = sensorData.DUitA;
            layout.Ctxt1 = sensorData.DTitC;
            layout.Ctxt2 = sensorData.DDatC;
            layout.Ctxt3 = sensorData.DUitC;
            DrawQuadLayoutFirstPart(ref sensorData, ref layout);
            DrawQuadLayoutSecondPart(ref sensorData, ref layout);
        }
    }
}
