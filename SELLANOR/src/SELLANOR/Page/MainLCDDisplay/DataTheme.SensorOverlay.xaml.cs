/*
 * Builds what an LCD panel shows. PerformActions puts a chosen image, sized to the panel, or a
 * video behind everything, and BkListIsChecked marks the tile for that file in the image and video
 * lists. The Update*SensorValues methods copy readings from cpuid into formatted string fields and
 * lists, and GetSensorValueAndUnit later picks one string from them by device code, sensor code
 * and name. RenderDataOverlay draws the chosen layout onto a transparent bitmap the size of the
 * panel, sends it as PNG bytes through _messenger and shows the same bytes in overlayImage. The
 * Update methods must run before GetSensorValueAndUnit, because it reads the fields and lists they
 * create.
 */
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

        /// <summary>
        /// Chooses how to show the file by its extension, compared in lower case, so ".JPG" counts
        /// as an image. Every other extension is handed to the media element as a video.
        /// </summary>
        private void PerformActions(MyLCDPlayData data)
        {
            string fileName = data.fileName;
            // The target size is the panel size, so the image comes back ready to show with no
            // further scaling.
            int convertWidth = nLCDDisplayWidth;
            int convertHeight = nLCDDisplayHeight;
            string fileExtension = System.IO.Path.GetExtension(data.fileName).ToLower();
            if (fileExtension == ".jpg" || fileExtension == ".jpeg" || fileExtension == ".png" || fileExtension == ".bmp")
            {
                byte[] bk = null;
                // With crop method 0 the whole image is kept and the spare area is padded black.
                // Any other value resizes and crops to fill the panel.
                if (nCropMethod == 0)
                {
                    bk = GarraDor.GACommonMedia.ResizeImage(fileName, convertWidth, convertHeight, false, System.Drawing.Color.Black); //黑色padding
                }
                else
                {
                    bk = GarraDor.GACommonMedia.ResizeAndCropImage(fileName, convertWidth, convertHeight, false, null); //不指定padding色時依來源圖的色彩切出最祥
                }
                // The video is stopped and its source cleared first, so no earlier video keeps
                // playing or holds its file while the still image is shown.
                backgroundMediaViewer.Stop();
                backgroundMediaViewer.Source = null;
                backgroundImage.Source = GarraDor.GACommonMedia.GetImageFromByteArray(bk);
            }
            else
            {
                // new Uri(string) accepts only an absolute path or URI here. A relative file name
                // throws UriFormatException.
                Uri mediaUri = new Uri(fileName);
                // The still layer is replaced with the image at clearImagePath so that no earlier
                // picture is left showing with the video.
                backgroundImage.Source = new BitmapImage(new Uri(clearImagePath, UriKind.RelativeOrAbsolute));
                backgroundMediaViewer.Source = mediaUri;
                // The handler is removed before it is added, so repeated calls leave exactly one
                // MediaEnded subscription rather than stacking up one per call.
                backgroundMediaViewer.MediaEnded -= backgroundMediaElement_MediaEnded; // 移除事件处理程序
                backgroundMediaViewer.MediaEnded += backgroundMediaElement_MediaEnded; // 添加事件处理程序
                backgroundMediaViewer.Play();
            }

            // Only the first non-null main view in this order gets ResetClockPosition. If several
            // are set, the later ones are left unchanged.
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
        /// Takes a file path and gives state 2 to each list tile whose Tag matches it and state 1
        /// to every other tagged tile. Tiles with a null Tag are skipped. More than one tile can
        /// end up in state 2 if their tags match. s must not be null whenever a tagged tile exists,
        /// because s.Trim() is called for each one.
        /// </summary>
        public void BkListIsChecked(string s)
        {

            // 清除原有選中
            if (radioButtonOd != null)
            { SetTileLockState(radioButtonOd, 1); }


            // 勾選圖片
            foreach (var child in UniformGrid_Img.Children)
            {
                // The image match ignores letter case and surrounding spaces. For example, a tag
                // of " C:\A.JPG " matches "c:\a.jpg".
                if (child is RadioButton radioButton && radioButton.Tag != null)
                {
                    // 比較忽略大小寫及空白
                    if (radioButton.Tag.ToString().Trim().Equals(s.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        Console.WriteLine($"UniformGrid_Img {radioButton.Tag} same as(1)");
                        SetTileLockState(radioButton, 2);
                    }
                    else if (radioButton.Tag.ToString().Equals(s, StringComparison.OrdinalIgnoreCase))
                    {
                        Console.WriteLine($"UniformGrid_Img {radioButton.Tag} same as(2)");
                        SetTileLockState(radioButton, 2);
                    }
                    else
                    {
                        SetTileLockState(radioButton, 1);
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
                            SetTileLockState(radioButton, 2);
                        }
                        else
                        {
                            SetTileLockState(radioButton, 1);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Marks the tile whose tag matches one fixed path, using the same matching rules as the
        /// list.
        /// </summary>
        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            BkListIsChecked(@"H:\visual studio c#\2024\SELLANOR(240819)\ZENRILIN CAST\ZENRILIN CAST\bin\Debug\480x480\image\Default_wallpaper01.jpg");

        }

        /// <summary>
        /// The reading picked in the list with its title text and colour, as Button_MouseDownInfor
        /// gathers it for ApplyInforSelection; dqc is the theme it came from.
        /// </summary>
        private struct InforSelection
        {
            public DataTheme dqc;
            public string DriveName;
            public int Devices;
            public int Sensors;
            public string S;
            public System.Windows.Media.SolidColorBrush C;
        }

        /// <summary>
        /// Copies the selected reading's name, device code, sensor code and title into usrData.
        /// Only the red, green and blue parts of the brush colour are stored; alpha is dropped.
        /// selection.C must not be null.
        /// </summary>
        private void ApplyInforSelection(DataTheme.UsrData usrData, ref InforSelection selection)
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

        /// <summary>
        /// Each reading is formatted to one decimal place, so 45.67 becomes "45.7".
        /// GetSensorValueAndUnit later reads these strings.
        /// </summary>
        private void UpdateCpuSensorValues(ref TR_CRE_INFO_TABLE sensorData)
        {
            CpuTem = cpuid.sENSORcpuTEM.Value.ToString("0.0");
            CpuUti = cpuid.sENSORcpuUTI.Value.ToString("0.0");
            CpuPow = cpuid.sENSORcpuPOW.Value.ToString("0.0");
            CpuClo = cpuid.sENSORcpuCLO.Value.ToString("0.0");
            CpuVol = cpuid.sENSORcpuVOL.Value.ToString("0.0");
        }

        /// <summary>
        /// Only list positions 0, 1 and 2 are stored, in the fields numbered 1 to 3, and a fourth
        /// GPU is ignored. The loop runs over the temperature list's count, so the utilisation,
        /// clock and voltage lists need at least as many entries. Fields for GPUs not present keep
        /// the values they had before.
        /// </summary>
        private void UpdateGpuSensorValues(ref TR_CRE_INFO_TABLE sensorData)
        {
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

        private void UpdateMotherboardSensorValues(ref TR_CRE_INFO_TABLE sensorData)
        {
            MbTem = cpuid.sENSORmbTEM.Value.ToString("0.0");
            MbUti = cpuid.sENSORmbUTI.Value.ToString("0.0");
        }

        private void UpdateDriveSensorValues(ref TR_CRE_INFO_TABLE sensorData)
        {
            // New lists are made on each call, so a removed drive does not leave a stale entry.
            // Index i pairs a temperature with a utilisation, so DriveUti follows the order of
            // ListSensorDriveTEM.
            DriveTem = new List<string>();
            DriveUti = new List<string>();
            for (int i = 0; i < cpuid.ListSensorDriveTEM.Count; i++)
            {
                DriveTem.Add(cpuid.ListSensorDriveTEM[i].Value.ToString("0.0"));
                DriveUti.Add(cpuid.ListSensorDriveUTI[i].Value.ToString("0.0"));
            }
        }

        private void UpdateMemorySensorValues(ref TR_CRE_INFO_TABLE sensorData)
        {
            // Rebuilt from scratch on each call. GetSensorValueAndUnit matches entry i against
            // MemoryName[i].
            MemoryTem = new List<string>();
            for (int i = 0; i < cpuid.ListSensorMemoryTEM.Count; i++)
            {
                MemoryTem.Add(cpuid.ListSensorMemoryTEM[i].Value.ToString("0.0"));
            }
        }

        private void UpdateFanSensorValues(ref TR_CRE_INFO_TABLE sensorData)
        {
            // Fan speeds are formatted with no decimals, so 1234.6 becomes "1235".
            FanValue = new List<string>();
            for (int i = 0; i < cpuid.ListSensorFan.Count; i++)
            {
                FanValue.Add(cpuid.ListSensorFan[i].Value.ToString("0"));
            }
        }

        private void UpdateFanPwmSensorValues(ref TR_CRE_INFO_TABLE sensorData)
        {
            // Rebuilt on each call. Entry i is paired with FanNamePWM[i] when a reading is looked
            // up.
            FanValuePWM = new List<string>();
            for (int i = 0; i < cpuid.ListSensorFanPWM.Count; i++)
            {
                FanValuePWM.Add(cpuid.ListSensorFanPWM[i].Value.ToString("0"));
            }
        }

        /// <summary>
        /// Returns a two-element array of { value, unit }. The sensor code picks the reading kind
        /// and unit. The device code picks which formatted field or list supplies the value. For
        /// device codes with several units, InforName picks among them. A sensor code not handled
        /// here returns { "", "" }.
        /// </summary>
        private string[] GetSensorValueAndUnit(DataTheme.UsrData usrData, ref TR_CRE_INFO_TABLE sensorData)
        {
            string value = "";
            string unit = "";
            int inforDEVICE = usrData.InforDEVICE;
            int inforSENSOR = usrData.InforSENSOR;
            switch (inforSENSOR)
            {
                case 1:
                    // Voltage starts at "0", so a device code other than 4 or 20 still shows "0
                    // V".
                    value = "0";
                    if (inforDEVICE == 4)
                    {
                        value = CpuVol;
                    }

                    if (inforDEVICE == 20)
                    {
                        // The first GPU is the default. Each later name check can override it, and
                        // the last one that matches wins. InforName must not be null here.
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
                    // Power is always taken from the CPU field, whatever the device code.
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
                            // The first entry is the fallback. A match on the drive name picks the
                            // value at the same index.
                            value = DriveTem[0];
                            int driveNo = 0;
                            foreach (string driveName in DriveName)
                            {
                                if (usrData.InforName.Equals(driveName) && driveNo < DriveTem.Count)
                                {
                                    value = DriveTem[driveNo];
                                }
                                driveNo++;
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
                            int memoryNo = 0;
                            foreach (string memoryName in MemoryName)
                            {
                                if (usrData.InforName.Equals(memoryName) && memoryNo < MemoryTem.Count)
                                {
                                    value = MemoryTem[memoryNo];
                                }
                                memoryNo++;
                            }
                        }
                    }

                    // Converted only when the Temperature setting is 2, and only for a non-empty
                    // value. The cast cuts off decimals before 32 is added: "25.5" becomes 45.9,
                    // then 45, then "77".
                    unit = "°C";
                    if (winmain.Temperature == 2)
                    {
                        unit = "°F";
                        if (value != "") value = ((int)(System.Convert.ToDouble(value) * 9.0 / 5.0) + 32).ToString();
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
                            // Same rule as the drive temperatures: entry 0 is the fallback, and a
                            // name match at position n picks DriveUti[n].
                            value = DriveUti[0];
                            int driveNo = 0;
                            foreach (string driveName in DriveName)
                            {
                                if (usrData.InforName.Equals(driveName) && driveNo < DriveUti.Count)
                                {
                                    value = DriveUti[driveNo];
                                }
                                driveNo++;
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

                    // Device codes other than 4 and 20 leave the value empty but still give the
                    // unit MHz.
                    unit = "MHz";
                    break;
                case 4:
                    // Device code 1 reads fan speeds in RPM and 2 reads PWM duty in percent. Any
                    // other code leaves both value and unit empty. Entry 0 is the fallback, and a
                    // name match picks the value at the same position.
                    if (inforDEVICE == 1)
                    {
                        int fanIndex = 0;
                        if (FanValue.Count > 0)
                        {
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
        /// <summary>
        /// Draws onto a fresh transparent bitmap so that only the text is opaque over the
        /// background. DataTheme_No 1 to 4 each pick one layout, and any other value sends an empty
        /// frame.
        /// </summary>
        private void RenderDataOverlay(ref TR_CRE_INFO_TABLE sensorData)
        {
            Bitmap bitmap = new Bitmap(nLCDDisplayWidth, nLCDDisplayHeight);
            using (System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(bitmap))
            {
                graphics.Clear(System.Drawing.Color.Transparent);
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
                    pDraw_theme_6_4D(graphics, ref sensorData);
                }

                if (DataTheme_No == 4)
                {
                    pDraw_theme_6_5D(graphics, ref sensorData);
                }

                // The frame is sent and previewed only when both the messenger and the clock timer
                // exist. Otherwise it is drawn and thrown away.
                if (_messenger != null && clockTimer != null)
                {
                    try
                    {
                        using (MemoryStream stream = new MemoryStream())
                        {
                            bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                            // id is incremented before the call, so each frame goes out with a new
                            // number. The queue serial number returned is kept in nCurrentQueueSN.
                            nCurrentQueueSN = _messenger.SendOSDDataBuf(stream.ToArray(), page, ApiNo, ++id);
                            // The preview is built from the same PNG bytes that were sent, so the
                            // screen matches what the device receives.
                            overlayImage.Source = GarraDor.GACommonMedia.GetImageFromByteArray(stream.ToArray());
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure to encode or send is only logged. The previous overlay stays
                        // on screen, and the next render tries again.
                        Console.WriteLine("An error occurred: " + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Runs synchronously on the UI dispatcher and moves Tb3 to 30 units past Tb2's rendered
        /// width, keeping its other margins. For example, ActualWidth 120 gives a left margin of
        /// 150. ActualWidth reflects the last layout pass.
        /// </summary>
        internal static void AlignUnitTextBlock(TextBlock Tb2, TextBlock Tb3, int x)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(delegate
            {
                Thickness margin = Tb3.Margin;
                Tb3.Margin = new Thickness(Tb2.ActualWidth + 30.0, margin.Top, margin.Right, margin.Bottom);
            });
        }

        /// <summary>
        /// Draws slot A's title, value and unit, each centred across the width. The value is
        /// centred vertically, the title sits directly above it and the unit directly below it.
        /// </summary>
        private void DrawSingleDataLayout(System.Drawing.Graphics g, ref TR_CRE_INFO_TABLE sensorData)
        {
            int canvasWidth = nLCDDisplayWidth;
            int canvasHeight = nLCDDisplayHeight;
            string titleText = sensorData.DTitA;
            string dataText = sensorData.DDatA;
            string unitText = sensorData.DUitA;
            double titleFontSize = Data4_4TexTitle.FontSize;
            double dataFontSize = Data4_4TexData.FontSize;
            double unitFontSize = Data4_4TexDataUnit.FontSize;
            // Converts the WPF font size to the size given to System.Drawing, divided by scale.
            // For example, FontSize 48 with scale 1 gives 48 / 96 × 84 = 42.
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
                        // For example, on a 480-high panel, a value 60 high gives dataY 210. A
                        // title 30 high then sits at 180, and the unit starts at 270.
                        float dataY = (canvasHeight - dataSize.Height) / 2f;
                        float titleY = 0.0f - titleSize.Height + dataY;
                        float unitY = dataSize.Height + dataY;
                        // All three strings use slot A's RGB colour. The brushes are created with
                        // full opacity.
                        g.DrawString(titleText, titleFont, new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(sensorData.Ra, sensorData.Ga, sensorData.Ba)), titleX, titleY);
                        g.DrawString(dataText, dataFont, new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(sensorData.Ra, sensorData.Ga, sensorData.Ba)), dataX, dataY);
                        g.DrawString(unitText, unitFont, new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(sensorData.Ra, sensorData.Ga, sensorData.Ba)), unitX, unitY);
                    }
                }
            }
        }

        private void DrawQuadDataLayout(System.Drawing.Graphics g, ref TR_CRE_INFO_TABLE sensorData)
        {
            // Collects the canvas, box geometry and the texts of slots A and C in one struct, so
            // both drawing helpers share the same positions.
            TR_CRE_DRAW_4D layout = default(TR_CRE_DRAW_4D);
            layout.g = g;
            int canvasWidth = nLCDDisplayWidth;
            layout.canvasHeight = nLCDDisplayHeight;
            layout.boxWidth = nLCDDisplayBoxWidth;
            int offsetX = (nLCDDisplayWidth - canvasWidth) / 2;
            // canvasWidth equals the display width, so offsetX is 0 and boxX centres the box. For
            // example, width 480 and box 400 give boxX 40.
            layout.boxX = offsetX + (canvasWidth - layout.boxWidth) / 2;
            layout.Atxt1 = sensorData.DTitA;
            layout.Atxt2 = sensorData.DDatA;
            layout.Atxt3 = sensorData.DUitA;
            layout.Ctxt1 = sensorData.DTitC;
            layout.Ctxt2 = sensorData.DDatC;
            layout.Ctxt3 = sensorData.DUitC;
            // The two helpers draw in this order onto the same graphics, so anything drawn by the
            // second covers the first where they overlap.
            pDraw_theme_1_4D(ref sensorData, ref layout);
            pDraw_theme_3_4D(ref sensorData, ref layout);
        }
    }
}
