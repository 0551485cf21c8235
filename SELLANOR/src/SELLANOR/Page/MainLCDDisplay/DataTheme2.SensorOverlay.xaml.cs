/*
 * Reads CPU, GPU, board, drive, memory and fan sensor readings into formatted string fields, looks
 * up the value and unit for a user's selection by device and sensor code, and draws one or two
 * title/value/unit blocks onto a transparent bitmap the size of the LCD. The Update*Values methods
 * fill the shared string fields and lists, and GetSensorValue only reads them, so they must run
 * first for the values to be current. RenderDataTheme picks a layout by DataTheme_No and _Style.
 * Each layout places the WPF preview grids over the same rectangles it draws into, using
 * AlignCanvasElementToUI, and then draws the text with DrawStackedBlock. The finished frame is
 * encoded as PNG, passed to the messenger, and shown in overlayImage as a preview.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Drawing;
using GarraDor;

namespace SELLANOR.Page.MainLCDDisplay
{
    /// <summary>
    /// DataTheme2.xaml 的互動邏輯
    /// </summary>


    public partial class DataTheme2 : System.Windows.Controls.UserControl
    {

        /// <summary>
        /// The product is computed in int arithmetic and then widened: 1024 * 1024 * 25 =
        /// 26,214,400 bytes, well inside int range.
        /// </summary>
        private static readonly long MaxPlayVideoFileSize = 1024 * 1024 * 25; // 25MB 限制直接播放
        /// <summary>
        /// Every factor is a long literal, so the product of 524,288,000 bytes is computed as a
        /// long.
        /// </summary>
        private static readonly long MaxConvertFileSize = 1024L * 1024L * 500L; // 500MB

        /// <summary>
        /// Copies one selection into the user's data slot: the item name, the device and sensor
        /// codes that GetSensorValue switches on later, the title text and the colour.
        /// </summary>
        private void SetUsrDataInfor(UsrData usrData, ref InforSelection info)
        {
            usrData.InforName = info.DriveName;
            usrData.InforDEVICE = info.Devices;
            usrData.InforSENSOR = info.Sensors;
            usrData.Title = info.S;

            // Only the red, green and blue channels are stored, so the alpha of info.C.Color is
            // dropped and blocks are later drawn fully opaque through Color.FromArgb(r, g, b).
            usrData.R = info.C.Color.R;
            usrData.G = info.C.Color.G;
            usrData.B = info.C.Color.B;

            // Console logging only; it writes LcdInfor and the selection and does not affect the
            // stored data.
            System.Console.WriteLine(string.Format("Button_MouseDownInfor {0} : {1} : {2} : {3}",
                LcdInfor, info.DriveName, info.Devices, info.Sensors));
        }

        /// <summary>
        /// Snapshots the CPU readings as text with one decimal place; for example, 45.63 becomes
        /// "45.6". GetSensorValue reads these strings, not the sensors, so it shows whatever this
        /// method stored last. The decimal separator follows the current culture.
        /// </summary>
        private void UpdateCpuValues(ref OverlayState state)
        {
            CpuTem = cpuid.sENSORcpuTEM.Value.ToString("0.0");
            CpuUti = cpuid.sENSORcpuUTI.Value.ToString("0.0");
            CpuPow = cpuid.sENSORcpuPOW.Value.ToString("0.0");
            CpuClo = cpuid.sENSORcpuCLO.Value.ToString("0.0");
            CpuVol = cpuid.sENSORcpuVOL.Value.ToString("0.0");
        }
        private void UpdateGpuValues(ref OverlayState state)
        {
            // The loop count comes from the temperature list, and index i is also read from the
            // utilisation, clock and voltage lists, so these four lists line up by GPU position.
            int countGpu = cpuid.ListSensorGpuTEM.Count;
            for (int i = 0; i < countGpu; i++)
            {
                // Only positions 0, 1 and 2 are kept, in the fields ending 1, 2 and 3. With fewer
                // GPUs, the higher-numbered fields keep their earlier values, because nothing
                // resets them.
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
        private void UpdateMbValues(ref OverlayState state)
        {
            // The board snapshot has only temperature and utilisation, which GetSensorValue reads
            // for device code 0x190.
            MbTem = cpuid.sENSORmbTEM.Value.ToString("0.0");
            MbUti = cpuid.sENSORmbUTI.Value.ToString("0.0");
        }

        private void UpdateDriveValues(ref OverlayState state)
        {
            // New lists are built on each call, so their length always equals the current sensor
            // count. GetSensorValue pairs entry i with the i-th DriveName, so the two must share
            // ordering.
            DriveTem = new List<string>();
            DriveUti = new List<string>();
            int countDrive = cpuid.ListSensorDriveTEM.Count;
            for (int i = 0; i < countDrive; i++)
            {
                DriveTem.Add(cpuid.ListSensorDriveTEM[i].Value.ToString("0.0"));
                DriveUti.Add(cpuid.ListSensorDriveUTI[i].Value.ToString("0.0"));
            }
        }
        private void UpdateMemoryValues(ref OverlayState state)
        {
            // Rebuilt on each call like the drive lists; GetSensorValue pairs entry i with the
            // i-th MemoryName.
            MemoryTem = new List<string>();
            int countMemory = cpuid.ListSensorMemoryTEM.Count;
            for (int i = 0; i < countMemory; i++)
            {
                MemoryTem.Add(cpuid.ListSensorMemoryTEM[i].Value.ToString("0.0"));
            }
        }
        private void UpdateFanValues(ref OverlayState state)
        {
            FanValue = new List<string>();
            int countFan = cpuid.ListSensorFan.Count;
            for (int i = 0; i < countFan; i++)
            {
                // ToString("0") rounds to a whole number, so a reading of 1234.6 becomes "1235".
                // GetSensorValue shows these with the RPM unit.
                FanValue.Add(cpuid.ListSensorFan[i].Value.ToString("0"));
            }
        }
        private void UpdateFanPWMValues(ref OverlayState state)
        {
            // Rebuilt on each call and rounded to whole numbers like FanValue; GetSensorValue
            // matches these against FanNamePWM and shows them with a % unit.
            FanValuePWM = new List<string>();
            int countFan = cpuid.ListSensorFanPWM.Count;
            for (int i = 0; i < countFan; i++)
            {
                FanValuePWM.Add(cpuid.ListSensorFanPWM[i].Value.ToString("0"));
            }
        }

        /// <summary>
        /// Returns two strings, value and then unit, for one selected reading. InforSENSOR chooses
        /// the quantity and its unit, and InforDEVICE chooses which snapshot supplies the value. An
        /// unknown sensor code returns two empty strings. A known sensor with a device code its
        /// case does not handle keeps its unit with an empty value, except voltage, which starts at
        /// "0". The drive, memory and fan lists are read without null checks, so the Update*Values
        /// methods must have run at least once.
        /// </summary>
        private string[] GetSensorValue(UsrData usrData, ref OverlayState state)
        {
            string sValue = "";
            string sUnit = "";

            int device = usrData.InforDEVICE;//0x4 cpu //for gpu 0x14 all gpu
            int sensor = usrData.InforSENSOR;//temp 0x2 uti 0x20 clo 0x22

            switch (sensor)
            {
                #region M/B VOLT
                case 0X1:
                    {
                        sValue = "0";
                        if (device == 0x4)
                        {
                            sValue = CpuVol;
                        }
                        // For the GPU code, the first GPU is the default. InforName is then
                        // compared with the three GPU names in order, and a later match overwrites
                        // an earlier one, so if two GPUs share a name the higher-numbered one
                        // wins.
                        if (device == 0x14)
                        {
                            sValue = GpuVol1;
                            if (usrData.InforName.Equals(GpuName1))
                            {
                                sValue = GpuVol1;
                            }
                            if (usrData.InforName.Equals(GpuName2))
                            {
                                sValue = GpuVol2;
                            }
                            if (usrData.InforName.Equals(GpuName3))
                            {
                                sValue = GpuVol3;
                            }
                        }
                        sUnit = "V";
                    }
                    break;
                // Power always comes from the CPU snapshot, whatever the device code.
                case 0XB:
                    {
                        //only cpu
                        sValue = CpuPow;
                        sUnit = "W";
                    }
                    break;
                #endregion
                #region M/B TEM
                case 0X2:
                    {
                        if (device == 0x190)
                        {
                            sValue = MbTem;
                        }
                        if (device == 0x4)
                        {
                            sValue = CpuTem;
                        }
                        if (device == 0x14)
                        {
                            sValue = GpuTem1;
                            if (usrData.InforName.Equals(GpuName1))
                            {
                                sValue = GpuTem1;
                            }
                            if (usrData.InforName.Equals(GpuName2))
                            {
                                sValue = GpuTem2;
                            }
                            if (usrData.InforName.Equals(GpuName3))
                            {
                                sValue = GpuTem3;
                            }
                        }
                        // A drive defaults to the first reading. The code then walks DriveName,
                        // counting positions in driveNo, and a name match picks the reading at the
                        // same position. The driveNo < Count check keeps a name list longer than
                        // the readings from indexing past the end. If names repeat, the last match
                        // wins.
                        if (device == 0x0a)
                        {
                            if (DriveTem.Count < 0) sValue = "";
                            if (DriveTem.Count > 0)
                            {
                                sValue = DriveTem[0];
                                int driveNo = 0;
                                foreach (string sss in DriveName)
                                {
                                    if (usrData.InforName.Equals(sss) && driveNo < DriveTem.Count)
                                    {
                                        sValue = DriveTem[driveNo];
                                    }
                                    driveNo++;
                                }
                            }
                        }
                        // Memory uses the same name-to-position lookup as drives, with MemoryName
                        // and MemoryTem. For example, a selection matching the second name shows
                        // MemoryTem[1].
                        if (device == 0x64)
                        {
                            if (MemoryTem.Count < 0) sValue = "";
                            if (MemoryTem.Count > 0)
                            {
                                sValue = MemoryTem[0];
                                int memoryNo = 0;
                                foreach (string sss in MemoryName)
                                {
                                    if (usrData.InforName.Equals(sss) && memoryNo < MemoryTem.Count)
                                    {
                                        sValue = MemoryTem[memoryNo];
                                    }
                                    memoryNo++;
                                }
                            }
                        }
                        sUnit = "°C";
                        // A Temperature setting of 2 switches to Fahrenheit; any other value keeps
                        // Celsius.
                        if (winmain.Temperature == 2)
                        {
                            sUnit = "°F";
                            // Fahrenheit is computed from the Celsius text, and the product is
                            // truncated to an int before 32 is added. For example, "45.6" becomes
                            // 82.08, which truncates to 82, giving 114. Both formatting and
                            // parsing use the current culture, so the "0.0" text parses back. An
                            // empty value is left as it is.
                            if (sValue != "") sValue = ((int) (Convert.ToDouble(sValue) * 9.0 / 5.0) + 32).ToString();
                        }
                    }
                    break;
                #endregion
                #region M/B UTI
                case 0X20:
                    {
                        if (device == 0x190)
                        {
                            sValue = MbUti;
                        }
                        if (device == 0x4)
                        {
                            sValue = CpuUti;
                        }
                        if (device == 0x14)
                        {
                            sValue = GpuUti1;
                            if (usrData.InforName.Equals(GpuName1))
                            {
                                sValue = GpuUti1;
                            }
                            if (usrData.InforName.Equals(GpuName2))
                            {
                                sValue = GpuUti2;
                            }
                            if (usrData.InforName.Equals(GpuName3))
                            {
                                sValue = GpuUti3;
                            }
                        }
                        // Drive utilisation uses the same position lookup as drive temperature,
                        // with DriveUti and the same length guard.
                        if (device == 0x0a)
                        {
                            if (DriveUti.Count < 0) sValue = "";
                            if (DriveUti.Count > 0)
                            {
                                sValue = DriveUti[0];
                                int driveNo = 0;
                                foreach (string sss in DriveName)
                                {
                                    if (usrData.InforName.Equals(sss) && driveNo < DriveUti.Count)
                                    {
                                        sValue = DriveUti[driveNo];
                                    }
                                    driveNo++;
                                }
                            }
                        }
                        sUnit = "%";
                    }
                    break;
                #endregion
                #region M/B CLO
                // Clock values come only from the CPU and GPU snapshots; other device codes give
                // an empty value with MHz.
                case 0X22:
                    {
                        if (device == 0x4)
                        {
                            sValue = CpuClo;
                        }
                        if (device == 0x14)
                        {
                            sValue = GpuClo1;
                            if (usrData.InforName.Equals(GpuName1))
                            {
                                sValue = GpuClo1;
                            }
                            if (usrData.InforName.Equals(GpuName2))
                            {
                                sValue = GpuClo2;
                            }
                            if (usrData.InforName.Equals(GpuName3))
                            {
                                sValue = GpuClo3;
                            }
                        }
                        sUnit = "MHz";
                    }
                    break;
                #endregion
                #region Fan
                case 0X4:
                    {
                        // Device 0x01 reads speeds from FanValue with an RPM unit, and device 0x02
                        // reads FanValuePWM with a % unit. Each defaults to the first fan and then
                        // takes the reading at the position where InforName matches FanName or
                        // FanNamePWM, with the last match winning. Any other device code leaves
                        // both value and unit empty.
                        if (device == 0x01)
                        {
                            int number = 0;
                            if (FanValue.Count > 0)
                            {
                                sValue = FanValue[0];//first is fan 1
                                foreach (string sss in FanName)
                                {
                                    if (usrData.InforName.Equals(sss))
                                    {
                                        sValue = FanValue[number];
                                    }
                                    number++;
                                }
                            }
                            sUnit = "RPM";
                        }
                        else if (device == 0x02)
                        {
                            int number = 0;
                            if (FanValuePWM.Count > 0)
                            {
                                sValue = FanValuePWM[0];//first is fan 1
                                foreach (string sss in FanNamePWM)
                                {
                                    if (usrData.InforName.Equals(sss))
                                    {
                                        sValue = FanValuePWM[number];
                                    }
                                    number++;
                                }
                            }
                            sUnit = "%";
                        }
                    }
                    break;
                    #endregion
            }

            return new string[] { sValue, sUnit };
        }

        /// <summary>
        /// Draws one frame of the data overlay and, when the messenger and clock timer both exist,
        /// sends it out and shows it locally. The layout methods read their titles, values, units
        /// and colours from state and move the preview grids as they draw.
        /// </summary>
        private void RenderDataTheme(ref OverlayState state)
        {
            // The canvas matches the LCD resolution, so every coordinate the layout methods use is
            // in LCD pixels.
            Bitmap OSDBmp = new Bitmap(this.nLCDDisplayWidth, this.nLCDDisplayHeight);

            using (Graphics g = Graphics.FromImage(OSDBmp))
            {
                // Clearing to transparent keeps every pixel outside the drawn text transparent in
                // the encoded PNG.
                g.Clear(System.Drawing.Color.Transparent);

                // Layout 1 is one centred block. Layout 2 places two blocks side by side for
                // styles 4 to 6 and stacks them otherwise. Layout 3 hands off to BData or
                // BData_old using the same style test. Layout 4 draws nothing but still sends the
                // empty transparent frame. Any other number returns before anything is sent.
                switch (DataTheme_No)
                {
                    case 1:
                        UpdateDataTheme2_V1_1(g, 24, 72, 24, ref state);
                        break;

                    case 2:
                        if (_Style == 4 || _Style == 5 || _Style == 6)
                            UpdateDataTheme2_V1_2(g, 24, 72, 24, ref state);
                        else
                            UpdateDataTheme2_V1(g, 24, 72, 24, ref state);
                        break;
                    case 3:
                        if (_Style == 4 || _Style == 5 || _Style == 6)
                            BData(g, 24, 72, 24, ref state);
                        else
                            BData_old(g, 24, 72, 24, ref state);
                        break;
                    case 4:
                        break;
                    default:
                        return;
                }

                // Sending requires both the messenger and the clock timer; if either is null, the
                // frame is drawn but neither sent nor previewed.
                if (_messenger != null && null != clockTimer)
                {
                    try
                    {
                        using (MemoryStream bkStream = new MemoryStream())
                        {
                            // The PNG bytes go to SendOSDDataBuf with the page, the API number and
                            // a pre-incremented id, and the queue serial it returns is kept in
                            // nCurrentQueueSN. The same bytes are then decoded into overlayImage,
                            // so the preview matches the frame that was sent.
                            OSDBmp.Save(bkStream, System.Drawing.Imaging.ImageFormat.Png);
                            this.nCurrentQueueSN = this._messenger.SendOSDDataBuf(bkStream.ToArray(), this.page, this.ApiNo, ++this.id);
                            this.overlayImage.Source = GACommonMedia.GetImageFromByteArray(bkStream.ToArray());
                        }
                    }
                    catch (Exception e)
                    {
                        // An encoding, sending or preview failure is logged to the console and
                        // this frame is dropped. If the send call was reached, id has already been
                        // incremented.
                        System.Console.WriteLine("An error occurred: " + e.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Runs synchronously on the UI thread through the application dispatcher, so it can be
        /// called from other threads. It moves Tb3 to start 30 units past Tb2's rendered width and
        /// keeps Tb3's top, right and bottom margins. Before Tb2 is laid out, its ActualWidth is 0,
        /// which gives Tb3 a left margin of 30.
        /// </summary>
        internal static void AdjustUnitMargin(TextBlock Tb2, TextBlock Tb3, int x)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                Thickness oldMargin = Tb3.Margin;
                Tb3.Margin = new Thickness(Tb2.ActualWidth + 30, oldMargin.Top, oldMargin.Right, oldMargin.Bottom);
            });
        }
        /// <summary>
        /// Unpacks a DataBlock into DrawStackedBlock, so the layout methods can build each block's
        /// text, sizes and colour once and pass the box separately.
        /// </summary>
        private void DrawDataBlock(Graphics g, DataBlock blk, int x, int y, int w, int h, bool isVertical, ref OverlayState state)
        {
            DrawStackedBlock(
                g, x, y, w, h,
                blk.Title, blk.Data, blk.Unit,
                blk.TitleSize, blk.DataSize, blk.UnitSize,
                blk.Color,
                isVertical,
                ref state);
        }
        /// <summary>
        /// Draws a title centred on top, with a data-and-unit row below it, and centres the whole
        /// stack vertically and horizontally within the box (x, y, w, h). The row is separated from
        /// the title by an 8-pixel gap.
        /// </summary>
        private void DrawStackedBlock(Graphics g,
                int x, int y, int w, int h,
                string title, string data, string unit,
                double fTitle, double fData, double fUnit, System.Drawing.Color color, bool isVertical, ref OverlayState state)
        {
            // Each size is multiplied by 80/96 and divided by this.scale. For example, a FontSize
            // of 72 gives 72 / 96 * 80 = 60, and with a scale of 2 the font is 30.
            float sTitle = (float)(fTitle / 96.0 * 80.0 / this.scale);
            float sData = (float)(fData / 96.0 * 80.0 / this.scale);
            float sUnit = (float)(fUnit / 96.0 * 80.0 / this.scale);

            // The fonts and brush are created on each call and disposed when the block ends; all
            // three texts are bold Poppins in a single colour.
            using (var fontTitle = new System.Drawing.Font("Poppins", sTitle, System.Drawing.FontStyle.Bold))
            using (var fontData = new System.Drawing.Font("Poppins", sData, System.Drawing.FontStyle.Bold))
            using (var fontUnit = new System.Drawing.Font("Poppins", sUnit, System.Drawing.FontStyle.Bold))
            using (var brush = new System.Drawing.SolidBrush(color))
            {
                // The measured sizes drive the layout, so a longer value widens the data row,
                // which then shifts left to stay centred.
                var szT = g.MeasureString(title, fontTitle);
                var szD = g.MeasureString(data, fontData);
                var szU = g.MeasureString(unit, fontUnit);

                float cx = x + w / 2f;

                if (isVertical)
                {
                    float gap = 8f;
                    float dataH = Math.Max(szD.Height, szU.Height);
                    float blockH = szT.Height + gap + dataH;

                    // Example: with title height 30, data height 90, unit height 30, h = 240 and y
                    // = 0, the block is 30 + 8 + 90 = 128 high, the title sits at 56, the data at
                    // 94, and the unit at 94 + (90 - 30) / 2 = 124, so it is centred against the
                    // data.
                    float ty = y + (h - blockH) / 2f;
                    float dy = ty + szT.Height + gap;
                    float uy = dy + (szD.Height - szU.Height) / 2f;

                    // Example: with data width 100, unit width 40, w = 240 and x = 0, the row is
                    // 148 wide, the data starts at 46 and the unit at 154, 8 pixels after the
                    // data.
                    float dataRowW = szD.Width + szU.Width + 8f;
                    float dataRowX = x + (w - dataRowW) / 2f;
                    float unitRowX = dataRowX + szD.Width + 8f;

                    g.DrawString(title, fontTitle, brush, cx - szT.Width / 2f, ty);
                    g.DrawString(data, fontData, brush, dataRowX, dy);
                    g.DrawString(unit, fontUnit, brush, unitRowX, uy);
                }
                else
                {
                    // When isVertical is false, the same rules place the title above a centred
                    // data-and-unit row inside the box.
                    float gap = 8f;
                    float dataH = Math.Max(szD.Height, szU.Height);
                    float blockH = szT.Height + gap + dataH;

                    float ty = y + (h - blockH) / 2f;
                    float dy = ty + szT.Height + gap;
                    float uy = dy + (szD.Height - szU.Height) / 2f;

                    float dataRowW = szD.Width + szU.Width + 8f;
                    float dataRowX = x + (w - dataRowW) / 2f;
                    float unitRowX = dataRowX + szD.Width + 8f;

                    g.DrawString(title, fontTitle, brush, cx - szT.Width / 2f, ty);
                    g.DrawString(data, fontData, brush, dataRowX, dy);
                    g.DrawString(unit, fontUnit, brush, unitRowX, uy);
                }
            }
        }

        /// <summary>
        /// Maps a rectangle given in LCD pixels onto the on-screen preview, scaling by the ratio of
        /// Data1_4's displayed size to the LCD size, and pins target to that position and size.
        /// </summary>
        private void AlignCanvasElementToUI(Grid target, double x, double y, double width, double height, ref OverlayState state)
        {
            if (target == null) return;

            // ActualWidth and ActualHeight are 0 until layout has run, so the declared Width and
            // Height are used as a fallback.
            double viewW = (this.Data1_4.ActualWidth > 0) ? this.Data1_4.ActualWidth : this.Data1_4.Width;
            double viewH = (this.Data1_4.ActualHeight > 0) ? this.Data1_4.ActualHeight : this.Data1_4.Height;

            double canvasW = this.nLCDDisplayWidth;
            double canvasH = this.nLCDDisplayHeight;

            // Any non-positive size leaves target unchanged, which also avoids dividing by a zero
            // canvas size.
            if (canvasW <= 0 || canvasH <= 0 || viewW <= 0 || viewH <= 0) return;

            // Example: a 480 x 480 LCD shown in a 240 x 240 view gives a scale of 0.5 on each
            // axis, so a rectangle at (120, 60) sized 160 x 80 becomes a margin of (60, 30) with a
            // size of 80 x 40.
            double scaleX = viewW / canvasW;
            double scaleY = viewH / canvasH;

            double scX = x * scaleX;
            double scY = y * scaleY;
            double scW = width * scaleX;
            double scH = height * scaleY;

            // Left and top alignment make the margin work as an offset from the parent's top-left
            // corner, and the explicit Width and Height stop the grid from stretching.
            target.HorizontalAlignment = HorizontalAlignment.Left;
            target.VerticalAlignment = VerticalAlignment.Top;
            target.Margin = new Thickness(scX, scY, 0, 0);
            target.Width = scW;
            target.Height = scH;
        }

        /// <summary>
        /// Draws a single block in a box half the LCD's width and height, centred on the LCD, and
        /// moves the Data4_4 preview grid onto the same rectangle.
        /// </summary>
        private void UpdateDataTheme2_V1_1(Graphics g,
                      double TitleFontSize,
                      double DataFontSize,
                      double UnitFontSize, ref OverlayState state)
        {
            var block = new DataBlock(
                  title: state.DTitA,
                  data: state.DDatA,
                  unit: state.DUitA,
                  titleSize: this.Data4_4TexTitle.FontSize,
                  dataSize: this.Data4_4TexData.FontSize,
                  unitSize: this.Data4_4TexDataUnit.FontSize,
                  color: System.Drawing.Color.FromArgb(state.Ra, state.Ga, state.Ba)
              );

            // Example: for a 480 x 272 LCD, the box is 240 x 136 at (120, 68). With odd sizes,
            // integer division rounds down, so a width of 481 gives a 240-wide box at x = 120.
            AlignCanvasElementToUI(
                this.Data4_4,
                (this.nLCDDisplayWidth - this.nLCDDisplayWidth / 2) / 2,
                (this.nLCDDisplayHeight - this.nLCDDisplayHeight / 2) / 2,
                this.nLCDDisplayWidth / 2,
                this.nLCDDisplayHeight / 2,
                ref state);

            DrawDataBlock(g, block,
                (this.nLCDDisplayWidth - this.nLCDDisplayWidth / 2) / 2,
                (this.nLCDDisplayHeight - this.nLCDDisplayHeight / 2) / 2,
                this.nLCDDisplayWidth / 2,
                this.nLCDDisplayHeight / 2, false, ref state);
        }

        /// <summary>
        /// Draws blocks A and B side by side at the same height, each in a box of
        /// nLCDDisplayBoxWidth by nLCDDisplayBoxHeight, and moves the B1_Data1_4A and B1_Data1_4B
        /// preview grids onto them.
        /// </summary>
        private void UpdateDataTheme2_V1_2(Graphics g,
                      double TitleFontSize,
                      double DataFontSize,
                      double UnitFontSize, ref OverlayState state)
        {
            int blockOuterWidth = this.nLCDDisplayBoxWidth;
            int blockOuterHeight = this.nLCDDisplayBoxHeight;
            int startY = (this.nLCDDisplayHeight - blockOuterHeight) / 2;
            // Block B mirrors block A: both sit one sixth of the LCD width from their edge.
            // Example: a width of 480 with a box 160 wide gives leftX = 80 and rightX = 480 - 80 -
            // 160 = 240. startY centres both boxes vertically.
            int leftX = this.nLCDDisplayWidth / 6;
            int rightX = this.nLCDDisplayWidth - leftX - blockOuterWidth;

            var blockA = new DataBlock(
                  title: state.DTitA,
                  data: state.DDatA,
                  unit: state.DUitA,
                  titleSize: this.Data1_4ATexTitle.FontSize,
                  dataSize: this.Data1_4ATexData.FontSize,
                  unitSize: this.Data1_4ATexDataUnit.FontSize,
                  color: System.Drawing.Color.FromArgb(state.Ra, state.Ga, state.Ba)
              );

            var blockB = new DataBlock(
                title: state.DTitB,
                data: state.DDatB,
                unit: state.DUitB,
                titleSize: this.Data1_4BTexTitle.FontSize,
                dataSize: this.Data1_4BTexData.FontSize,
                unitSize: this.Data1_4BTexDataUnit.FontSize,
                color: System.Drawing.Color.FromArgb(state.Rb, state.Gb, state.Bb)
            );

            AlignCanvasElementToUI(this.B1_Data1_4A, leftX, startY, blockOuterWidth, blockOuterHeight, ref state);
            AlignCanvasElementToUI(this.B1_Data1_4B, rightX, startY, blockOuterWidth, blockOuterHeight, ref state);

            DrawDataBlock(g, blockA, leftX, startY, blockOuterWidth, blockOuterHeight, false, ref state);
            DrawDataBlock(g, blockB, rightX, startY, blockOuterWidth, blockOuterHeight, false, ref state);
        }

        /// <summary>
        /// Stacks block A above block B, with a 40-pixel gap, in a column centred on the LCD, and
        /// moves the same preview grids as the side-by-side layout.
        /// </summary>
        private void UpdateDataTheme2_V1(Graphics g,
                                double TitleFontSize,
                                double DataFontSize,
                                double UnitFontSize, ref OverlayState state)
        {

            int blockOuterWidth = this.nLCDDisplayBoxWidth;
            int blockOuterHeight = this.nLCDDisplayBoxHeight;
            // Example: a 480 x 480 LCD with 160 x 160 boxes gives a stack 360 high, so A starts at
            // y = 60 and B at 60 + 160 + 40 = 260, both at x = (480 - 160) / 2 = 160.
            int blockStackTotalHeight = (blockOuterHeight * 2) + 40;
            int verticalY = (this.nLCDDisplayHeight - blockStackTotalHeight) / 2;
            int centerX = (this.nLCDDisplayWidth - blockOuterWidth) / 2;

            var blockA = new DataBlock(
                   title: state.DTitA,
                   data: state.DDatA,
                   unit: state.DUitA,
                   titleSize: this.Data1_4ATexTitle.FontSize,
                   dataSize: this.Data1_4ATexData.FontSize,
                   unitSize: this.Data1_4ATexDataUnit.FontSize,
                   color: System.Drawing.Color.FromArgb(state.Ra, state.Ga, state.Ba)
               );

            // Block B takes its title size from Data1_4BTexTitle but its data and unit sizes from
            // the Data1_4C text blocks, so changing those elements changes this block.
            var blockB = new DataBlock(
              title: state.DTitB,
              data: state.DDatB,
              unit: state.DUitB,
              titleSize: this.Data1_4BTexTitle.FontSize,
              dataSize: this.Data1_4CTexData.FontSize,
              unitSize: this.Data1_4CTexDataUnit.FontSize,
              color: System.Drawing.Color.FromArgb(state.Rb, state.Gb, state.Bb)
            );

            AlignCanvasElementToUI(this.B1_Data1_4A, centerX, verticalY, blockOuterWidth, blockOuterHeight, ref state);
            AlignCanvasElementToUI(this.B1_Data1_4B, centerX, verticalY + blockOuterHeight + 40, blockOuterWidth, blockOuterHeight, ref state);

            // Both blocks pass true for isVertical; the boxes here are the same size as in the
            // side-by-side layout.
            DrawDataBlock(g, blockA, centerX, verticalY, blockOuterWidth, blockOuterHeight, true, ref state);
            DrawDataBlock(g, blockB, centerX, verticalY + blockOuterHeight + 40, blockOuterWidth, blockOuterHeight, true, ref state);
        }
    }
}
