/*
 * Reads hardware sensor values and shows up to four user-chosen readings, as WPF text blocks on a
 * preview canvas and as a transparent bitmap drawn with System.Drawing. Thread_FanIDxAll drives
 * each update: it makes sure cpuid exists, refreshes device names and, only while CpuRun is set,
 * turns sensor readings into formatted string fields. FindData then maps each of the four slots
 * (usrDataA to usrDataD) to a value and unit. The results go to the text blocks through the
 * dispatcher and to the DTit/DDat/DUit and colour fields. SetApi reads those fields to lay out and
 * paint the overlay bitmap, shows it in overlayImage and hands it on for snapshot and frame
 * processing. The value fields must therefore be filled before FindData runs, and the D* fields
 * before SetApi.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using Brush = System.Windows.Media.Brush;
using Color = System.Drawing.Color;
using FontFamily = System.Windows.Media.FontFamily;

namespace SELLANOR.Page.MainLCDDisplay
{
    public partial class DataStreamTheme2 : UserControl, IComponentConnector
    {
        /// <summary>
        /// Adds one radio button for a list entry to UniformGridCpuId_Data, with s as its caption
        /// and No in Tag, so RadioButton_ClickInfor can tell which entry was clicked. The template
        /// comes from winmain's resources through FindResource, which throws if the key
        /// "RadioButtonTemplate1" cannot be found.
        /// </summary>
        private void SetInfor(string s, int No)
        {
            RadioButton item = new RadioButton
            {
                Template = (ControlTemplate)winmain.FindResource("RadioButtonTemplate1"),
                Margin = new Thickness(0.0, 0.0, 0.0, 21.0),
                FontFamily = new FontFamily("Poppins"),
                FontSize = 16.0,
                Foreground = (Brush)new BrushConverter().ConvertFromString("#C5BCBC"),
                Content = s
            };
            item.Click += RadioButton_ClickInfor;
            item.Tag = No;
            UniformGridCpuId_Data.Children.Add(item);
        }

        /// <summary>
        /// Rebuilds the entry list. For each slot in turn, the slot's device, sensor, name and
        /// title are copied into the shared fields noDev, noSen, txDev and txNit, and UpNickName is
        /// called. Because the four fields are overwritten for every slot, each UpNickName call
        /// sees only the slot loaded just before it. The grid then gets one radio button per
        /// InformationUi_List entry.
        /// </summary>
        public void UpdateUiWithLocalizedStrings()
        {
            LoadCPU_ID();
            // Clearing first means repeated calls replace the buttons instead of adding
            // duplicates.
            UniformGridCpuId_Data.Children.Clear();

            // If usrDataSs or the slot is null, the null-conditional chain falls back to 0 for
            // numbers and an empty string for text.
            noDev = usrDataSs?.usrDataA?.InforDEVICE ?? 0;
            noSen = usrDataSs?.usrDataA?.InforSENSOR ?? 0;
            txDev = usrDataSs?.usrDataA?.InforName ?? "";
            txNit = usrDataSs?.usrDataA?.Title ?? "";
            UpNickName();

            noDev = usrDataSs?.usrDataB?.InforDEVICE ?? 0;
            noSen = usrDataSs?.usrDataB?.InforSENSOR ?? 0;
            txDev = usrDataSs?.usrDataB?.InforName ?? "";
            txNit = usrDataSs?.usrDataB?.Title ?? "";
            UpNickName();

            noDev = usrDataSs?.usrDataC?.InforDEVICE ?? 0;
            noSen = usrDataSs?.usrDataC?.InforSENSOR ?? 0;
            txDev = usrDataSs?.usrDataC?.InforName ?? "";
            txNit = usrDataSs?.usrDataC?.Title ?? "";
            UpNickName();

            noDev = usrDataSs?.usrDataD?.InforDEVICE ?? 0;
            noSen = usrDataSs?.usrDataD?.InforSENSOR ?? 0;
            txDev = usrDataSs?.usrDataD?.InforName ?? "";
            txNit = usrDataSs?.usrDataD?.Title ?? "";
            UpNickName();

            foreach (Infor information in InformationUi_List)
            {
                SetInfor(information.UiName, information.No);
            }
        }

        private void CpuValue()
        {
            CpuTem = cpuid.sENSORcpuTEM.Value.ToString("0.0");
            CpuUti = cpuid.sENSORcpuUTI.Value.ToString("0.0");
            CpuPow = cpuid.sENSORcpuPOW.Value.ToString("0.0");
            CpuClo = cpuid.sENSORcpuCLO.Value.ToString("0.0");
            CpuVol = cpuid.sENSORcpuVOL.Value.ToString("0.0");
        }

        /// <summary>
        /// The loop runs over the number of GPU temperature sensors but indexes the utilisation,
        /// clock and voltage lists with the same index. Those lists must therefore hold at least as
        /// many entries. Only the first three GPUs are kept. When fewer are present, the fields for
        /// the missing ones keep whatever they held before.
        /// </summary>
        private void GpuValue()
        {
            int count = cpuid.ListSensorGpuTEM.Count;
            for (int i = 0; i < count; i++)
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

        private void MbValue()
        {
            MbTem = cpuid.sENSORmbTEM.Value.ToString("0.0");
            MbUti = cpuid.sENSORmbUTI.Value.ToString("0.0");
        }

        /// <summary>
        /// New lists are built on every call, so the counts follow the sensors present now.
        /// FindData pairs index i of DriveTem and DriveUti with position i in DriveName.
        /// </summary>
        private void DriValue()
        {
            DriveTem = new List<string>();
            DriveUti = new List<string>();
            // The temperature count also bounds the utilisation list, so ListSensorDriveUTI needs
            // at least as many entries.
            int count = cpuid.ListSensorDriveTEM.Count;
            for (int i = 0; i < count; i++)
            {
                DriveTem.Add(cpuid.ListSensorDriveTEM[i].Value.ToString("0.0"));
                DriveUti.Add(cpuid.ListSensorDriveUTI[i].Value.ToString("0.0"));
            }
        }

        private void MemValue()
        {
            MemoryTem = new List<string>();
            int count = cpuid.ListSensorMemoryTEM.Count;
            for (int i = 0; i < count; i++)
            {
                MemoryTem.Add(cpuid.ListSensorMemoryTEM[i].Value.ToString("0.0"));
            }
        }

        /// <summary>
        /// Fan speeds are formatted with "0", which rounds to a whole number, so 1234.6 becomes
        /// "1235".
        /// </summary>
        private void _FanValue()
        {
            FanValue = new List<string>();
            int count = cpuid.ListSensorFan.Count;
            for (int i = 0; i < count; i++)
            {
                FanValue.Add(cpuid.ListSensorFan[i].Value.ToString("0"));
            }
        }

        /// <summary>
        /// PWM values are formatted as whole numbers in the same way. FindData pairs them by index
        /// with FanNamePWM.
        /// </summary>
        private void _FanValuePWM()
        {
            FanValuePWM = new List<string>();
            int count = cpuid.ListSensorFanPWM.Count;
            for (int i = 0; i < count; i++)
            {
                FanValuePWM.Add(cpuid.ListSensorFanPWM[i].Value.ToString("0"));
            }
        }

        /// <summary>
        /// The block heading comes from the slot's Title, not from its device name.
        /// </summary>
        private string FindName(UsrData usrData)
        {
            return usrData.Title;
        }

        /// <summary>
        /// Returns a two-element array holding the value text and the unit text. noSen picks the
        /// kind of reading and noDev picks whose value is used. For a noSen outside 1, 11, 2, 32,
        /// 34 and 4 both strings stay empty, and SetTextBlock then collapses those text blocks.
        /// </summary>
        private string[] FindData(UsrData usrData)
        {
            string RtS1 = "";
            string RtS2 = "";

            int noDev = usrData.InforDEVICE;
            int noSen = usrData.InforSENSOR;
            switch (noSen)
            {
                case 1:
                    // A voltage slot shows "0" unless noDev is 4 (CPU field) or 20 (GPU fields).
                    RtS1 = "0";
                    if (noDev == 4) RtS1 = CpuVol;
                    // For noDev 20 the first GPU is the default. A slot name equal to GpuName2 or
                    // GpuName3 switches to that GPU, and if two names are equal the later check
                    // wins.
                    if (noDev == 20)
                    {
                        RtS1 = GpuVol1;
                        if (usrData.InforName.Equals(GpuName1)) RtS1 = GpuVol1;
                        if (usrData.InforName.Equals(GpuName2)) RtS1 = GpuVol2;
                        if (usrData.InforName.Equals(GpuName3)) RtS1 = GpuVol3;
                    }
                    RtS2 = "V";
                    break;
                case 11:
                    // Power always reads CpuPow, whatever noDev holds.
                    RtS1 = CpuPow;
                    RtS2 = "W";
                    break;
                case 2:
                    // noDev 400 takes the board value and 4 the CPU value. 20 is resolved by GPU
                    // name, and 10 and 100 by the drive and memory name lists. Any other noDev
                    // leaves the value empty.
                    if (noDev == 400) RtS1 = MbTem;
                    if (noDev == 4) RtS1 = CpuTem;
                    if (noDev == 20)
                    {
                        RtS1 = GpuTem1;
                        if (usrData.InforName.Equals(GpuName1)) RtS1 = GpuTem1;
                        if (usrData.InforName.Equals(GpuName2)) RtS1 = GpuTem2;
                        if (usrData.InforName.Equals(GpuName3)) RtS1 = GpuTem3;
                    }
                    if (noDev == 10)
                    {
                        if (DriveTem.Count < 0) RtS1 = "";
                        if (DriveTem.Count > 0)
                        {
                            RtS1 = DriveTem[0];
                            // A match on the drive name picks the value at the same index.
                            // Otherwise the first drive's value is used.
                            int driveNo = 0;
                            foreach (string name in DriveName)
                            {
                                // The index check keeps DriveName entries beyond the end of
                                // DriveTem from indexing out of range. For example, with DriveName
                                // ["C","D"], DriveTem ["40.0","35.0"] and InforName "D", driveNo
                                // is 1 and the value is "35.0".
                                if (usrData.InforName.Equals(name) && driveNo < DriveTem.Count) RtS1 = DriveTem[driveNo];
                                driveNo++;
                            }
                        }
                    }
                    if (noDev == 100)
                    {
                        if (MemoryTem.Count < 0) RtS1 = "";
                        if (MemoryTem.Count > 0)
                        {
                            RtS1 = MemoryTem[0];
                            int memoryNo = 0;
                            foreach (string name in MemoryName)
                            {
                                // Memory uses the same rule: the first value is the default, and a
                                // name match picks the value at the same position if it exists.
                                if (usrData.InforName.Equals(name) && memoryNo < MemoryTem.Count) RtS1 = MemoryTem[memoryNo];
                                memoryNo++;
                            }
                        }
                    }
                    RtS2 = "°C";
                    if (winmain.Temperature == 2)
                    {
                        RtS2 = "°F";
                        if (RtS1 != "") RtS1 = ((int)(Convert.ToDouble(RtS1) * 9.0 / 5.0) + 32).ToString();
                    }
                    break;
                // Utilisation covers board, CPU, GPU and drives only, so a memory slot gets an
                // empty value with the "%" unit.
                case 32:
                    if (noDev == 400) RtS1 = MbUti;
                    if (noDev == 4) RtS1 = CpuUti;
                    if (noDev == 20)
                    {
                        RtS1 = GpuUti1;
                        if (usrData.InforName.Equals(GpuName1)) RtS1 = GpuUti1;
                        if (usrData.InforName.Equals(GpuName2)) RtS1 = GpuUti2;
                        if (usrData.InforName.Equals(GpuName3)) RtS1 = GpuUti3;
                    }
                    if (noDev == 10)
                    {
                        if (DriveUti.Count < 0) RtS1 = "";
                        if (DriveUti.Count > 0)
                        {
                            RtS1 = DriveUti[0];
                            int driveNo = 0;
                            foreach (string name in DriveName)
                            {
                                if (usrData.InforName.Equals(name) && driveNo < DriveUti.Count) RtS1 = DriveUti[driveNo];
                                driveNo++;
                            }
                        }
                    }
                    RtS2 = "%";
                    break;
                // Clock speed is read only for noDev 4 and 20; any other device gives an empty
                // value with "MHz".
                case 34:
                    if (noDev == 4) RtS1 = CpuClo;
                    if (noDev == 20)
                    {
                        RtS1 = GpuClo1;
                        if (usrData.InforName.Equals(GpuName1)) RtS1 = GpuClo1;
                        if (usrData.InforName.Equals(GpuName2)) RtS1 = GpuClo2;
                        if (usrData.InforName.Equals(GpuName3)) RtS1 = GpuClo3;
                    }
                    RtS2 = "MHz";
                    break;
                // noDev 1 reads fan speeds in RPM and noDev 2 reads PWM duty in percent. Any other
                // noDev leaves both strings empty.
                case 4:
                    if (noDev == 1)
                    {
                        int count = 0;
                        if (FanValue.Count > 0)
                        {
                            RtS1 = FanValue[0];
                            // The loop does not check the index against FanValue.Count, so a
                            // matching name must sit at a position FanValue also has.
                            foreach (string fanName in FanName)
                            {
                                if (usrData.InforName.Equals(fanName)) RtS1 = FanValue[count];
                                count++;
                            }
                        }
                        RtS2 = "RPM";
                        // This break leaves the whole switch, so the PWM branch below is never
                        // reached for noDev 1.
                        break;
                    }
                    if (noDev == 2)
                    {
                        int pwmCount = 0;
                        if (FanValuePWM.Count > 0)
                        {
                            RtS1 = FanValuePWM[0];
                            foreach (string fanName2 in FanNamePWM)
                            {
                                if (usrData.InforName.Equals(fanName2)) RtS1 = FanValuePWM[pwmCount];
                                pwmCount++;
                            }
                        }
                        RtS2 = "%";
                    }
                    break;
            }

            return new string[] { RtS1, RtS2 };
        }

        /// <summary>
        /// Paints the overlay at the LCD's pixel size on a transparent background. DataTheme_No 1
        /// to 4 becomes that many blocks; any other number returns before anything is shown. After
        /// drawing, nothing more happens unless _messenger and osdTimer both exist. Errors in the
        /// encode and hand-off steps are written to the console and not rethrown.
        /// </summary>
        private void SetApi()
        {
            Bitmap osdBitmap = new Bitmap(nLCDDisplayWidth, nLCDDisplayHeight);
            using (Graphics gO = Graphics.FromImage(osdBitmap))
            {
                gO.Clear(Color.Transparent);
                switch (DataTheme_No)
                {
                    case 1:
                        SetCAN_Horizontal(gO, 1);
                        break;
                    case 2:
                        SetCAN_Horizontal(gO, 2);
                        break;
                    case 3:
                        SetCAN_Horizontal(gO, 3);
                        break;
                    case 4:
                        SetCAN_Horizontal(gO, 4);
                        break;
                    default:
                        return;
                }

                if (_messenger == null || osdTimer == null) return;

                try
                {
                    using (MemoryStream memoryStream = new MemoryStream())
                    {
                        // The bitmap is encoded as PNG bytes because the WPF Image needs a WPF
                        // image source, not a System.Drawing bitmap.
                        osdBitmap.Save(memoryStream, ImageFormat.Png);
                        overlayImage.Source = GarraDor.GACommonMedia.GetImageFromByteArray(memoryStream.ToArray());

                        // This using disposes osdBitmap when the block ends. UpdateOsdSnapshot
                        // therefore gets a bitmap that is disposed after it returns, and must copy
                        // anything it needs later.
                        using (Bitmap bmpForSnapshot = osdBitmap)
                        {
                            UpdateOsdSnapshot(bmpForSnapshot);

                            if (!bStreamVideo && !bStreamImage)
                            {
                                // Frame processing gets its own clone, which is not disposed here,
                                // and runs only when neither the video nor the image stream flag
                                // is set.
                                ProcessOSD_NewFrame_WithOwnership((Bitmap)bmpForSnapshot.Clone());
                            }
                        }
                    }
                }
                catch (Exception value)
                {
                    Console.WriteLine("An error occurred: " + value.Message);
                }
            }
        }

        /// <summary>
        /// Dispatcher.Invoke runs the update on the UI thread and blocks until it finishes. An
        /// empty string collapses the text block, which also makes AutoFitBlock skip it.
        /// </summary>
        private void SetTextBlock(TextBlock T1t, string T1s, byte R, byte G, byte B)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                T1t.Text = T1s;
                T1t.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, R, G, B));
                T1t.Visibility = T1s.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            });
        }

        private void DrawBlock(Graphics g, DataBlock blk, int x, int y, int w, int h)
        {
            // The block is always drawn with the horizontal layout (isVertical false).
            DrawTextBlock(g, x, y, w, h, blk.Title, blk.Data, blk.Unit, blk.TitleSize, blk.DataSize, blk.UnitSize, blk.Color, false);
        }

        private void DrawTextBlock(Graphics g, int x, int y, int w, int h,
            string title, string data, string unit,
            double fTitle, double fData, double fUnit,
            Color color, bool isVertical = false)
        {
            // WPF font sizes are divided by 96, multiplied by 80 and divided by scale to get the
            // GDI+ point size. For example, 48 at scale 1 gives 48/96*80 = 40.
            float scaledTitleSize = (float)((fTitle / 96.0) * 80.0 / scale);
            float scaledDataSize = (float)((fData / 96.0) * 80.0 / scale);
            float scaledUnitSize = (float)((fUnit / 96.0) * 80.0 / scale);

            using (Font fTitleObj = new Font("Poppins", scaledTitleSize, System.Drawing.FontStyle.Bold))
            using (Font fDataObj = new Font("Poppins", scaledDataSize, System.Drawing.FontStyle.Bold))
            using (Font fUnitObj = new Font("Poppins", scaledUnitSize, System.Drawing.FontStyle.Bold))
            using (SolidBrush br = new SolidBrush(color))
            {
                SizeF sizeTitle = g.MeasureString(title, fTitleObj);
                SizeF sizeData = g.MeasureString(data, fDataObj);
                SizeF sizeUnit = g.MeasureString(unit, fUnitObj);
                float centerX = x + w / 2f;

                if (isVertical)
                {
                    float spacing = 8f;
                    float height = Math.Max(sizeData.Height, sizeUnit.Height);
                    float totalH = sizeTitle.Height + spacing + height;
                    float titleY = y + (h - totalH) / 2f;
                    float dataY = titleY + sizeTitle.Height + spacing;
                    float unitY = dataY + (sizeData.Height - sizeUnit.Height) / 2f;

                    float totalW = sizeData.Width + sizeUnit.Width + 8f;
                    float dataX = x + (w - totalW) / 2f;
                    float unitX = dataX + sizeData.Width + 8f;

                    g.DrawString(title, fTitleObj, br, centerX - sizeTitle.Width / 2f, titleY);
                    g.DrawString(data, fDataObj, br, dataX, dataY);
                    g.DrawString(unit, fUnitObj, br, unitX, unitY);
                    return;
                }

                // The title is centred on top, with an 8-pixel gap above a row where data and unit
                // sit side by side, also 8 pixels apart. The row is centred horizontally, and the
                // unit is centred vertically against the data. For example, with h = 100 and
                // heights 20, 40 and 20, the total is 68, so titleY = y+16, dataY = y+44 and unitY
                // = dataY+10.
                float spacing2 = 8f;
                float height2 = sizeTitle.Height + spacing2 + Math.Max(sizeData.Height, sizeUnit.Height);
                float titleY2 = y + (h - height2) / 2f;
                float dataY2 = titleY2 + sizeTitle.Height + spacing2;
                float unitY2 = dataY2 + (sizeData.Height - sizeUnit.Height) / 2f;

                float totalW2 = sizeData.Width + sizeUnit.Width + 8f;
                float dataX2 = x + (w - totalW2) / 2f;
                float unitX2 = dataX2 + sizeData.Width + 8f;

                g.DrawString(title, fTitleObj, br, centerX - sizeTitle.Width / 2f, titleY2);
                g.DrawString(data, fDataObj, br, dataX2, dataY2);
                g.DrawString(unit, fUnitObj, br, unitX2, unitY2);
            }
        }

        /// <summary>
        /// Splits the LCD into blockCount rectangles, with the count clamped to 1 to 4 and gaps of
        /// one fortieth of the width and height. For 800x480, GapX is 20 and GapY is 12. One block
        /// is 560x336 at (120,72). Two are 390x432 at x 0 and 410, with y 24. Three are 253 wide at
        /// x 0, 273 and 546. Four form a 2x2 grid of 390x234 cells at x 0 and 410 and y 0 and 246.
        /// Integer division leaves any leftover pixels at the right or bottom.
        /// </summary>
        private LcdRect[] CalcRects_Horizontal(int blockCount)
        {
            blockCount = Math.Max(1, Math.Min(4, blockCount));

            int W = nLCDDisplayWidth;
            int H = nLCDDisplayHeight;
            int GapX = W / 40;
            int GapY = H / 40;

            LcdRect[] rects = new LcdRect[blockCount];

            if (blockCount == 1)
            {
                int w = (int)(W * 0.70);
                int h = (int)(H * 0.70);
                rects[0] = new LcdRect { X = (W - w) / 2, Y = (H - h) / 2, Width = w, Height = h };
            }
            else if (blockCount == 2)
            {
                int w = (W - GapX) / 2;
                int h = (int)(H * 0.90);
                int y = (H - h) / 2;

                rects[0] = new LcdRect { X = 0, Y = y, Width = w, Height = h };

                rects[1] = new LcdRect { X = w + GapX, Y = y, Width = w, Height = h };
            }
            else if (blockCount == 3)
            {
                int w = (W - 2 * GapX) / 3;
                int h = (int)(H * 0.90);
                int y = (H - h) / 2;

                for (int i = 0; i < 3; i++)
                {
                    rects[i] = new LcdRect { X = i * (w + GapX), Y = y, Width = w, Height = h };
                }
            }
            else
            {
                int w = (W - GapX) / 2;
                int h = (H - GapY) / 2;

                rects[0] = new LcdRect { X = 0, Y = 0, Width = w, Height = h };
                rects[1] = new LcdRect { X = w + GapX, Y = 0, Width = w, Height = h };
                rects[2] = new LcdRect { X = 0, Y = h + GapY, Width = w, Height = h };
                rects[3] = new LcdRect { X = w + GapX, Y = h + GapY, Width = w, Height = h };
            }

            return rects;
        }

        /// <summary>
        /// Maps an LCD rectangle onto the preview canvas, scaling each axis on its own. With a
        /// 400x240 canvas and an 800x480 LCD, (410,24,390,432) becomes (205,12,195,216). It uses
        /// canvas.Width and Height, which are NaN in WPF when not set, and then every result is NaN
        /// too.
        /// </summary>
        private void PlaceOnPreviewCanvas(FrameworkElement fe, LcdRect r)
        {
            if (fe == null) return;

            double previewW = canvas.Width;
            double previewH = canvas.Height;

            double lcdW = nLCDDisplayWidth;
            double lcdH = nLCDDisplayHeight;

            double scaleXp = previewW / lcdW;
            double scaleYp = previewH / lcdH;

            double x = r.X * scaleXp;
            double y = r.Y * scaleYp;
            double w = r.Width * scaleXp;
            double h = r.Height * scaleYp;

            fe.Width = w;
            fe.Height = h;

            Canvas.SetLeft(fe, x);
            Canvas.SetTop(fe, y);
        }

        /// <summary>
        /// Sizes a block to the bounding box of its visible children, plus 32 pixels of padding,
        /// but never below MinWidth or MinHeight. For example, a 120x70 union gives 152x102. The
        /// height changes only when resizeHeight is true.
        /// </summary>
        private void AutoFitBlock(Grid block, bool resizeHeight, params FrameworkElement[] contents)
        {
            if (block == null || contents == null || contents.Length == 0) return;

            // UpdateLayout forces a measure and arrange pass, so ActualWidth and ActualHeight
            // reflect text that has just changed.
            block.UpdateLayout();
            foreach (var c in contents)
                c?.UpdateLayout();

            Rect union = Rect.Empty;

            foreach (var r in contents)
            {
                // Collapsed or zero-size children are left out, so empty text blocks do not widen
                // the block.
                if (r == null || !r.IsVisible || r.ActualWidth <= 0 || r.ActualHeight <= 0)
                    continue;

                Rect childRect = new Rect(0, 0, r.ActualWidth, r.ActualHeight);

                // TransformToAncestor throws if the child is not inside block, so every element
                // passed must be a descendant of it.
                Rect transformed = r.TransformToAncestor(block)
                                    .TransformBounds(childRect);

                // The first rectangle is taken as it is; each later one is merged into the union,
                // since Union changes the local struct in place.
                if (union == Rect.Empty) union = transformed;
                else union.Union(transformed);
            }

            if (union == Rect.Empty) return;

            double needWidth = union.Width + 32;
            double needHeight = union.Height + 32;

            block.Width = Math.Max(block.MinWidth, needWidth);

            if (resizeHeight)
            {
                block.Height = Math.Max(block.MinHeight, needHeight);
            }
        }

        /// <summary>
        /// This checks the grid's own Visibility property, not IsVisible, so a grid hidden only by
        /// its parent still reports its height.
        /// </summary>
        private double GetHeightIfVisible(Grid g)
        {
            if (g == null) return 0;
            if (g.Visibility != Visibility.Visible) return 0;
            return g.ActualHeight;
        }

        /// <summary>
        /// Fits each of the four blocks to its text, then gives every visible block the tallest
        /// visible height so they line up. For example, heights 102 and 130 both become 130.
        /// </summary>
        private void AutoFitAllBlocks()
        {
            AutoFitBlock(B1_Data1_4A, resizeHeight: true,
            Data1_4ATexTitle, Data1_4ATexData, Data1_4ATexDataUnit);

            AutoFitBlock(B1_Data1_4B, resizeHeight: true,
            Data1_4BTexTitle, Data1_4BTexData, Data1_4BTexDataUnit);

            AutoFitBlock(B1_Data1_4C, resizeHeight: true,
            Data1_4CTexTitle, Data1_4CTexData, Data1_4CTexDataUnit);

            AutoFitBlock(B1_Data1_4D, resizeHeight: true,
            Data1_4DTexTitle, Data1_4DTexData, Data1_4DTexDataUnit);

            double maxHeight = 0;

            maxHeight = Math.Max(maxHeight, GetHeightIfVisible(B1_Data1_4A));
            maxHeight = Math.Max(maxHeight, GetHeightIfVisible(B1_Data1_4B));
            maxHeight = Math.Max(maxHeight, GetHeightIfVisible(B1_Data1_4C));
            maxHeight = Math.Max(maxHeight, GetHeightIfVisible(B1_Data1_4D));

            // If no block is visible, or none has been laid out yet, the heights are left alone.
            if (maxHeight <= 0) return;

            if (B1_Data1_4A.Visibility == Visibility.Visible) B1_Data1_4A.Height = maxHeight;
            if (B1_Data1_4B.Visibility == Visibility.Visible) B1_Data1_4B.Height = maxHeight;
            if (B1_Data1_4C.Visibility == Visibility.Visible) B1_Data1_4C.Height = maxHeight;
            if (B1_Data1_4D.Visibility == Visibility.Visible) B1_Data1_4D.Height = maxHeight;
        }

        /// <summary>
        /// Shows the first blockCount preview blocks, places them on the canvas and draws the same
        /// blocks into the bitmap from the D* text and the colour fields. Font sizes are read from
        /// the WPF text blocks, so the preview and the bitmap use matching sizes. WPF elements are
        /// read and written here directly, so this must run on the thread that owns them.
        /// </summary>
        private void SetCAN_Horizontal(Graphics g, int blockCount)
        {
            blockCount = Math.Max(1, Math.Min(4, blockCount));

            Data1_4.Visibility = Visibility.Visible;

            // All four blocks are collapsed first, so blocks left over from a larger earlier count
            // are hidden.
            B1_Data1_4A.Visibility = Visibility.Collapsed;
            B1_Data1_4B.Visibility = Visibility.Collapsed;
            B1_Data1_4C.Visibility = Visibility.Collapsed;
            B1_Data1_4D.Visibility = Visibility.Collapsed;

            if (blockCount >= 1) B1_Data1_4A.Visibility = Visibility.Visible;
            if (blockCount >= 2) B1_Data1_4B.Visibility = Visibility.Visible;
            if (blockCount >= 3) B1_Data1_4C.Visibility = Visibility.Visible;
            if (blockCount >= 4) B1_Data1_4D.Visibility = Visibility.Visible;

            LcdRect[] rects = CalcRects_Horizontal(blockCount);

            if (blockCount >= 1)
            {
                LcdRect r = rects[0];
                PlaceOnPreviewCanvas(B1_Data1_4A, r);

                DataBlock blk = new DataBlock(DTitA, DDatA, DUitA,
                    Data1_4ATexTitle.FontSize, Data1_4ATexData.FontSize, Data1_4ATexDataUnit.FontSize,
                    Color.FromArgb(Ra, Ga, Ba));

                DrawBlock(g, blk, r.X, r.Y, r.Width, r.Height);
            }

            if (blockCount >= 2)
            {
                LcdRect r = rects[1];
                PlaceOnPreviewCanvas(B1_Data1_4B, r);

                DataBlock blk = new DataBlock(DTitB, DDatB, DUitB,
                    Data1_4BTexTitle.FontSize, Data1_4BTexData.FontSize, Data1_4BTexDataUnit.FontSize,
                    Color.FromArgb(Rb, Gb, Bb));

                DrawBlock(g, blk, r.X, r.Y, r.Width, r.Height);
            }

            if (blockCount >= 3)
            {
                LcdRect r = rects[2];
                PlaceOnPreviewCanvas(B1_Data1_4C, r);

                DataBlock blk = new DataBlock(DTitC, DDatC, DUitC,
                    Data1_4CTexTitle.FontSize, Data1_4CTexData.FontSize, Data1_4CTexDataUnit.FontSize,
                    Color.FromArgb(Rc, Gc, Bc));

                DrawBlock(g, blk, r.X, r.Y, r.Width, r.Height);
            }

            if (blockCount >= 4)
            {
                LcdRect r = rects[3];
                PlaceOnPreviewCanvas(B1_Data1_4D, r);

                DataBlock blk = new DataBlock(DTitD, DDatD, DUitD,
                    Data1_4DTexTitle.FontSize, Data1_4DTexData.FontSize, Data1_4DTexDataUnit.FontSize,
                    Color.FromArgb(Rd, Gd, Bd));

                DrawBlock(g, blk, r.X, r.Y, r.Width, r.Height);
            }
        }

        /// <summary>
        /// Runs one update cycle for the display, in a fixed order: names first, then values, slot
        /// lookup, text blocks, and finally the bitmap.
        /// </summary>
        public void Thread_FanIDxAll()
        {
            // cpuid is created on demand. If that fails, the cycle ends with a console message and
            // nothing is updated.
            if (cpuid == null)
            {
                Init_CpuId();
                if (cpuid == null)
                {
                    Console.WriteLine("Error: cpuid is not initialized.");
                    return;
                }
            }
            // Names are refreshed on every call, even when CpuRun is false.
            CpuName = cpuid.sENSORcpuTEM.deviceName;
            GpuName();
            MbName = cpuid.sENSORmbTEM.deviceName;
            DriName();
            MemName();
            _FanName();
            _FanNamePWM();
            // The one-shot flag rebuilds the entry list once and is then cleared.
            if (bool_UpdateUiWithLocalizedStrings)
            {
                UpdateUiWithLocalizedStrings();
                bool_UpdateUiWithLocalizedStrings = false;
            }
            // While CpuRun is false, no values are read, and the text blocks and bitmap keep their
            // last content.
            if (!CpuRun)
            {
                return;
            }
            CpuValue();
            GpuValue();
            MbValue();
            DriValue();
            MemValue();
            _FanValue();
            _FanValuePWM();
            // While InformationUi_List is empty, every call rebuilds the list on the UI thread. On
            // the first such call only, every set S1 to S4 gets the default names (CPU, first GPU
            // twice, board) before SetUserNote(0).
            if (InformationUi_List.Count == 0)
            {
                if (NoteInitBool)
                {
                    NoteInitBool = false;
                    classDisplay.usrDataS1.usrDataA.InforName = CpuName;
                    classDisplay.usrDataS1.usrDataB.InforName = GpuName1;
                    classDisplay.usrDataS1.usrDataC.InforName = GpuName1;
                    classDisplay.usrDataS1.usrDataD.InforName = MbName;
                    classDisplay.usrDataS2.usrDataA.InforName = CpuName;
                    classDisplay.usrDataS2.usrDataB.InforName = GpuName1;
                    classDisplay.usrDataS2.usrDataC.InforName = GpuName1;
                    classDisplay.usrDataS2.usrDataD.InforName = MbName;
                    classDisplay.usrDataS3.usrDataA.InforName = CpuName;
                    classDisplay.usrDataS3.usrDataB.InforName = GpuName1;
                    classDisplay.usrDataS3.usrDataC.InforName = GpuName1;
                    classDisplay.usrDataS3.usrDataD.InforName = MbName;
                    classDisplay.usrDataS4.usrDataA.InforName = CpuName;
                    classDisplay.usrDataS4.usrDataB.InforName = GpuName1;
                    classDisplay.usrDataS4.usrDataC.InforName = GpuName1;
                    classDisplay.usrDataS4.usrDataD.InforName = MbName;
                    SetUserNote(0);
                }
                Application.Current.Dispatcher.Invoke(new Action(UpdateUiWithLocalizedStrings));
            }
            // Each slot's colour is read together with its text, because the text blocks below and
            // SetApi both use the R/G/B fields.
            string dispName = FindName(usrDataSs.usrDataA);
            string[] dataA = FindData(usrDataSs.usrDataA);
            Ra = usrDataSs.usrDataA.R;
            Ga = usrDataSs.usrDataA.G;
            Ba = usrDataSs.usrDataA.B;
            string dispNameB = FindName(usrDataSs.usrDataB);
            string[] dataB = FindData(usrDataSs.usrDataB);
            Rb = usrDataSs.usrDataB.R;
            Gb = usrDataSs.usrDataB.G;
            Bb = usrDataSs.usrDataB.B;
            string dispNameC = FindName(usrDataSs.usrDataC);
            string[] dataC = FindData(usrDataSs.usrDataC);
            Rc = usrDataSs.usrDataC.R;
            Gc = usrDataSs.usrDataC.G;
            Bc = usrDataSs.usrDataC.B;
            string dispNameD = FindName(usrDataSs.usrDataD);
            string[] dataD = FindData(usrDataSs.usrDataD);
            Rd = usrDataSs.usrDataD.R;
            Gd = usrDataSs.usrDataD.G;
            Bd = usrDataSs.usrDataD.B;
            SetTextBlock(Data1_4ATexTitle, dispName, (byte)Ra, (byte)Ga, (byte)Ba);
            SetTextBlock(Data1_4ATexData, dataA[0], (byte)Ra, (byte)Ga, (byte)Ba);
            SetTextBlock(Data1_4ATexDataUnit, dataA[1], (byte)Ra, (byte)Ga, (byte)Ba);
            SetTextBlock(Data1_4BTexTitle, dispNameB, (byte)Rb, (byte)Gb, (byte)Bb);
            SetTextBlock(Data1_4BTexData, dataB[0], (byte)Rb, (byte)Gb, (byte)Bb);
            SetTextBlock(Data1_4BTexDataUnit, dataB[1], (byte)Rb, (byte)Gb, (byte)Bb);
            SetTextBlock(Data1_4CTexTitle, dispNameC, (byte)Rc, (byte)Gc, (byte)Bc);
            SetTextBlock(Data1_4CTexData, dataC[0], (byte)Rc, (byte)Gc, (byte)Bc);
            SetTextBlock(Data1_4CTexDataUnit, dataC[1], (byte)Rc, (byte)Gc, (byte)Bc);
            SetTextBlock(Data1_4DTexTitle, dispNameD, (byte)Rd, (byte)Gd, (byte)Bd);
            SetTextBlock(Data1_4DTexData, dataD[0], (byte)Rd, (byte)Gd, (byte)Bd);
            SetTextBlock(Data1_4DTexDataUnit, dataD[1], (byte)Rd, (byte)Gd, (byte)Bd);
            // The D* fields are filled after the text blocks and before SetApi, which reads them
            // to draw the bitmap.
            DTitA = dispName; DDatA = dataA[0]; DUitA = dataA[1];
            DTitB = dispNameB; DDatB = dataB[0]; DUitB = dataB[1];
            DTitC = dispNameC; DDatC = dataC[0]; DUitC = dataC[1];
            DTitD = dispNameD; DDatD = dataD[0]; DUitD = dataD[1];
            SetApi();
        }

        /// <summary>
        /// Loops the background video: at the end, the position is reset, the source is set again
        /// from Mp4Path and playback restarts.
        /// </summary>
        private void backgroundMediaElement_MediaEnded(object sender, RoutedEventArgs e)
        {
            backgroundMediaViewer.Position = TimeSpan.Zero;
            backgroundMediaViewer.Source = new Uri(Mp4Path, UriKind.RelativeOrAbsolute);
            backgroundMediaViewer.Play();
        }

        private void Border_MouseDownBrightness_Rotation(object sender, MouseButtonEventArgs e)
        {
            // The Border's Tag is turned into an int, so a Tag of "2" gives 2 and a null Tag gives
            // 0. That number is passed to SetOpen_Brightness_Rotation.
            int tagNo = Convert.ToInt32(((Border)sender).Tag);
            SetOpen_Brightness_Rotation(tagNo);
        }
    }
}
