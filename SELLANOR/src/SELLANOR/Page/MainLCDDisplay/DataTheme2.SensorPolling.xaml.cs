/*
 * Builds the sensor-selection list for this LCD theme, polls sensor readings into up to four
 * on-screen slots, and handles the queue of files sent to the LCD display.
 * UpdateUiWithLocalizedStrings rebuilds the InformationUi_List entries and their radio buttons
 * from the current device names. Thread_FanIDxAll refreshes those names from cpuid, rebuilds the
 * list when asked or when it is empty, updates each sensor group through a shared OverlayState,
 * and renders the result. AddMyLCDPlayData and ProcessLCDPlayCallback pair each sent file with its
 * callback by serial number, and PerformActions then shows the image or plays the video.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using SELLANOR.Lang;
using System.Linq;
using System.Xml.Linq;
using GallaRo;
using GarraDor;


namespace SELLANOR.Page.MainLCDDisplay
{
    public partial class DataTheme2 : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Rebuilds InformationUi_List, applies each saved slot title as a nickname, then recreates
        /// one radio button per entry in UniformGridCpuId_Data. The device name fields (CpuName,
        /// GpuName1–3, MbName, FanName, FanNamePWM) must be filled first, as Thread_FanIDxAll does
        /// before calling this.
        /// </summary>
        public void UpdateUiWithLocalizedStrings()
        {
            // Shared inputs for UpNickName, reassigned once per slot (A to D) before each call.
            string txDev;
            int noDev;
            int noSen;
            string txNit;

            string GetString(string key)
            {
                return SELLANOR.Lang.LanguageManager.Instance.GetLocalizedString(key);
            }

            // Entry 0 is always the "None" choice with No 0, and every later entry takes the next
            // InforNo. With two GPUs and no fans the numbering is CPU temp 1, CPU load 2, GPU temp
            // 3, GPU load 4, GPU2 temp 5, GPU2 load 6, MB temp 7. Fan entries follow, starting at
            // 8.
            void LoadCPU_ID()
            {
                InforNo = 0;
                InformationUi_List.Clear();

                InformationUi_List.Add(new Infor { Devices = -1, Sensors = 0, UiName = GetString("StrLcdDataNoneService"), DriveName = "None", No = 0, UiText = "" });

                InformationUi_List.Add(new Infor { Devices = 4, Sensors = 2, UiName = GetString("StrLcdCpuTempService"), DriveName = CpuName, No = ++InforNo, UiText = "CPU Temp." });
                InformationUi_List.Add(new Infor { Devices = 4, Sensors = 32, UiName = GetString("StrLcdCpuUtilizationService"), DriveName = CpuName, No = ++InforNo, UiText = "CPU Load" });

                // GPU entries are added per card, only for the first three, which matches the
                // three names GpuName fills.
                int GpuCount = cpuid.ListSensorGpuTEM.Count;
                if (GpuCount >= 1)
                {
                    InformationUi_List.Add(new Infor { Devices = 20, Sensors = 2, UiName = GetString("StrLcdGpuTemp"), DriveName = GpuName1, No = ++InforNo, UiText = "GPU Temp." });
                    InformationUi_List.Add(new Infor { Devices = 20, Sensors = 32, UiName = GetString("StrLcdGpuUtilization"), DriveName = GpuName1, No = ++InforNo, UiText = "GPU Load" });
                }

                if (GpuCount >= 2)
                {
                    InformationUi_List.Add(new Infor { Devices = 20, Sensors = 2, UiName = GetString("StrLcdGpu2Temp"), DriveName = GpuName2, No = ++InforNo, UiText = "GPU2 Temp." });
                    InformationUi_List.Add(new Infor { Devices = 20, Sensors = 32, UiName = GetString("StrLcdGpu2Utilization"), DriveName = GpuName2, No = ++InforNo, UiText = "GPU2 Load" });
                }

                if (GpuCount >= 3)
                {
                    InformationUi_List.Add(new Infor { Devices = 20, Sensors = 2, UiName = GetString("StrLcdGpu3Temp"), DriveName = GpuName3, No = ++InforNo, UiText = "GPU3 Temp." });
                    InformationUi_List.Add(new Infor { Devices = 20, Sensors = 32, UiName = GetString("StrLcdGpu3Utilization"), DriveName = GpuName3, No = ++InforNo, UiText = "GPU3 Load" });
                }

                InformationUi_List.Add(new Infor { Devices = 400, Sensors = 2, UiName = GetString("StrLcdMBTem"), DriveName = MbName, No = ++InforNo, UiText = "MB Temp." });

                int i = 1;
                foreach (var f in FanName)
                {
                    // Fan entries use the fan's sensor name both as the label and as DriveName, so
                    // UpNickName matches fans by that sensor name.
                    InformationUi_List.Add(new Infor { Devices = 1, Sensors = 4, UiName = $"FAN {f}", DriveName = f, No = ++InforNo, UiText = $"FAN {f}" });
                    i++;
                }

                foreach (var f in FanNamePWM)
                {
                    InformationUi_List.Add(new Infor { Devices = 2, Sensors = 4, UiName = $"FAN {f}", DriveName = f, No = ++InforNo, UiText = $"FAN {f}" });
                    i++;
                }
            }

            // Replaces UiText on every entry whose DriveName, Devices and Sensors all equal the
            // slot's saved values. A null slot falls back to Devices 0 and name "", and no built
            // entry has Devices 0, so such a slot changes nothing.
            void UpNickName()
            {
                foreach (var f in InformationUi_List)
                {
                    if (txDev.Equals(f.DriveName) & noDev == f.Devices & noSen == f.Sensors)
                    {
                        f.UiText = txNit;
                    }
                }
            }

            // Each button shows the entry's UiName, not its nickname. Tag carries the entry's No,
            // so the click handler can map the button back to its entry.
            void SetInfor(string s, int No)
            {
                var rb = new System.Windows.Controls.RadioButton
                {
                    Template = (ControlTemplate)winmain.FindResource("RadioButtonTemplate1"),
                    Margin = new Thickness(0, 0, 0, 21),
                    FontFamily = new System.Windows.Media.FontFamily("Poppins"),
                    FontSize = 16,
                    Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#C5BCBC"),
                    Content = s,
                    Tag = No
                };
                rb.Click += RadioButton_ClickInfor;
                UniformGridCpuId_Data.Children.Add(rb);
            }

            // LoadCPU_ID clears the list, so nicknames must be reapplied after every rebuild. That
            // is why the four UpNickName passes come after it.
            LoadCPU_ID();

            // The old buttons are removed before new ones are added. Without this, each rebuild
            // would append a duplicate set.
            UniformGridCpuId_Data.Children.Clear();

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

            // One radio button per entry, in list order, so the grid order matches the No
            // numbering.
            foreach (var f in InformationUi_List)
            {
                SetInfor(f.UiName, f.No);
            }

        }

        /// <summary>
        /// One polling pass. It makes sure cpuid exists, refreshes all device names, rebuilds the
        /// selection list if flagged, and stops here when CpuRun is false. Otherwise it updates
        /// every sensor group, fills the slot text blocks for the current theme, and renders the
        /// overlay.
        /// </summary>
        public void Thread_FanIDxAll()
        {


            string FindName(UsrData usrData)
            {
                return usrData.Title;
            }

            // Runs synchronously through the application dispatcher, so it can be called from a
            // non-UI thread. The colour is always fully opaque.
            void SetTextBlock(System.Windows.Controls.TextBlock T1t, string T1s, byte R, byte G, byte B)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    T1t.Text = T1s;
                    T1t.Foreground = new SolidColorBrush(Color.FromArgb(0xFF, R, G, B));
                    // An empty string hides the block entirely rather than leaving an empty line.
                    T1t.Visibility = (T1s.Length == 0 ? Visibility.Collapsed : Visibility.Visible);
                });
            }

            // These defaults remain when DataTheme_No is 0 or less: the overlay then gets empty
            // strings and black (0,0,0) for every slot.
            string DTitA = ""; string DUitA = ""; string DDatA = ""; int Ra = 00; int Ga = 00; int Ba = 00;
            string DTitB = ""; string DUitB = ""; string DDatB = ""; int Rb = 00; int Gb = 00; int Bb = 00;
            string DTitC = ""; string DUitC = ""; string DDatC = ""; int Rc = 00; int Gc = 00; int Bc = 00;
            string DUitD = ""; string DDatD = ""; int Rd = 00; int Gd = 00; int Bd = 00;
            OverlayState state = default;

            // Init_CpuId gets one chance to create cpuid. If it still fails, the pass is skipped,
            // and the next call will try again.
            if (cpuid == null)
            {
                Init_CpuId();
                // Additional null check after Init_CpuId
                if (cpuid == null)
                {
                    Console.WriteLine("Error: cpuid is not initialized.");
                    return;
                }
            }

            // Names are re-read on every pass, so the selection list can pick up devices that
            // appear or disappear between passes.
            CpuName = cpuid.sENSORcpuTEM.deviceName;
            GpuName();
            MbName = cpuid.sENSORmbTEM.deviceName;
            DriName();
            MemName();
            _FanName();
            _FanNamePWM();


            // The flag is cleared only after the rebuild, so a request made while the rebuild runs
            // is lost rather than repeated.
            if (bool_UpdateUiWithLocalizedStrings)
            {
                UpdateUiWithLocalizedStrings();
                bool_UpdateUiWithLocalizedStrings = false;
            }


            // When CpuRun is false, only the names and selection list are refreshed; no values are
            // read or drawn.
            if (!CpuRun) return;

            UpdateCpuValues(ref state);
            UpdateGpuValues(ref state);
            UpdateMbValues(ref state);
            UpdateDriveValues(ref state);
            UpdateMemoryValues(ref state);
            UpdateFanValues(ref state);
            UpdateFanPWMValues(ref state);

            // An empty list means no rebuild has happened yet. On the first such pass NoteInitBool
            // also seeds default device names into all four slot sets and calls SetUserNote(0).
            // The list is then built on the dispatcher.
            if (InformationUi_List.Count == 0)
            {
                if (NoteInitBool == true)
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

                Application.Current.Dispatcher.Invoke(UpdateUiWithLocalizedStrings);

            }


            // Theme 1 shows only slot A in the Data4_4 blocks.
            if (DataTheme_No == 1)
            {
                string TtextD = FindName(usrDataSs.usrDataA);

                // GetSensorValue is expected to return at least two items, the value and its unit.
                // Indexing [1] throws if it returns fewer.
                string[] TtextAC = GetSensorValue(usrDataSs.usrDataA, ref state);

                // The colour values are cast to byte below; in the default unchecked context,
                // values outside 0–255 wrap around.
                Ra = usrDataSs.usrDataA.R;
                Ga = usrDataSs.usrDataA.G;
                Ba = usrDataSs.usrDataA.B;

                SetTextBlock(Data4_4TexTitle, TtextD, (byte)Ra, (byte)Ga, (byte)Ba);
                SetTextBlock(Data4_4TexData, TtextAC[0], (byte)Ra, (byte)Ga, (byte)Ba);
                SetTextBlock(Data4_4TexDataUnit, TtextAC[1], (byte)Ra, (byte)Ga, (byte)Ba);

                DTitA = TtextD;
                DDatA = TtextAC[0];
                DUitA = TtextAC[1];
            }

            // Any theme above 1 shows slots A to D in the Data1_4 blocks, in that order.
            if (DataTheme_No > 1)
            {
                string TtextD = FindName(usrDataSs.usrDataA);
                string[] TtextAC = GetSensorValue(usrDataSs.usrDataA, ref state);
                Ra = usrDataSs.usrDataA.R; Ga = usrDataSs.usrDataA.G; Ba = usrDataSs.usrDataA.B;

                string TtextE = FindName(usrDataSs.usrDataB);
                string[] TtextBC = GetSensorValue(usrDataSs.usrDataB, ref state);
                Rb = usrDataSs.usrDataB.R; Gb = usrDataSs.usrDataB.G; Bb = usrDataSs.usrDataB.B;

                string TtextF = FindName(usrDataSs.usrDataC);
                string[] TtextCC = GetSensorValue(usrDataSs.usrDataC, ref state);
                Rc = usrDataSs.usrDataC.R; Gc = usrDataSs.usrDataC.G; Bc = usrDataSs.usrDataC.B;

                string TtextG = FindName(usrDataSs.usrDataD);
                string[] TtextDC = GetSensorValue(usrDataSs.usrDataD, ref state);
                Rd = usrDataSs.usrDataD.R; Gd = usrDataSs.usrDataD.G; Bd = usrDataSs.usrDataD.B;


                SetTextBlock(Data1_4ATexTitle, TtextD, (byte)Ra, (byte)Ga, (byte)Ba);
                SetTextBlock(Data1_4ATexData, TtextAC[0], (byte)Ra, (byte)Ga, (byte)Ba);
                SetTextBlock(Data1_4ATexDataUnit, TtextAC[1], (byte)Ra, (byte)Ga, (byte)Ba);


 
                SetTextBlock(Data1_4BTexTitle, TtextE, (byte)Rb, (byte)Gb, (byte)Bb);
                SetTextBlock(Data1_4BTexData, TtextBC[0], (byte)Rb, (byte)Gb, (byte)Bb);
                SetTextBlock(Data1_4BTexDataUnit, TtextBC[1], (byte)Rb, (byte)Gb, (byte)Bb);



  
                SetTextBlock(Data1_4CTexTitle, TtextF, (byte)Rc, (byte)Gc, (byte)Bc);
                SetTextBlock(Data1_4CTexData, TtextCC[0], (byte)Rc, (byte)Gc, (byte)Bc);
                SetTextBlock(Data1_4CTexDataUnit, TtextCC[1], (byte)Rc, (byte)Gc, (byte)Bc);

                SetTextBlock(Data1_4DTexTitle, TtextG, (byte)Rd, (byte)Gd, (byte)Bd);
                SetTextBlock(Data1_4DTexData, TtextDC[0], (byte)Rd, (byte)Gd, (byte)Bd);
                SetTextBlock(Data1_4DTexDataUnit, TtextDC[1], (byte)Rd, (byte)Gd, (byte)Bd);

                DTitA = TtextD;
                DDatA = TtextAC[0];
                DUitA = TtextAC[1];


                DTitB = TtextE;
                DDatB = TtextBC[0];
                DUitB = TtextBC[1];

                DTitC = TtextF;
                DDatC = TtextCC[0];
                DUitC = TtextCC[1];

                DDatD = TtextDC[0];
                DUitD = TtextDC[1];
            }


            // The state passed through the Update*Values calls is replaced here by a new object
            // built only from the slot text and colours gathered above.
            state = new OverlayState { owner = this, DTitA = DTitA, DDatA = DDatA, DUitA = DUitA, Ra = Ra, Ga = Ga, Ba = Ba, DTitB = DTitB, DDatB = DDatB, DUitB = DUitB, Rb = Rb, Gb = Gb, Bb = Bb, DDatD = DDatD, DUitD = DUitD, DTitC = DTitC, DDatC = DDatC, DUitC = DUitC, Rc = Rc, Gc = Gc, Bc = Bc };
            RenderDataTheme(ref state);
        }
        /// <summary>
        /// Only the first three cards are named. When fewer cards are found, the names of the
        /// higher slots keep their earlier values.
        /// </summary>
        void GpuName()
        {
            int GpuCard = cpuid.ListSensorGpuTEM.Count;

            for (int i = 0; i < GpuCard; i++)
            {
                if (i == 0) GpuName1 = cpuid.ListSensorGpuTEM[i].deviceName;
                if (i == 1) GpuName2 = cpuid.ListSensorGpuTEM[i].deviceName;
                if (i == 2) GpuName3 = cpuid.ListSensorGpuTEM[i].deviceName;
            }
        }

        /// <summary>
        /// A new list is created on every call, so any code still holding the old list keeps the
        /// previous snapshot.
        /// </summary>
        void DriName()
        {
            DriveName = new List<string>();
            int DriveCount = cpuid.ListSensorDriveTEM.Count;

            for (int i = 0; i < DriveCount; i++)
            {
                DriveName.Add(cpuid.ListSensorDriveTEM[i].deviceName);
            }

        }

        void MemName()
        {
            MemoryName = new List<string>();
            // Memory Name
            int MemoryCount = cpuid.ListSensorMemoryTEM.Count;

            for (int i = 0; i < MemoryCount; i++)
            {
                MemoryName.Add(cpuid.ListSensorMemoryTEM[i].deviceName);
            }
        }

        /// <summary>
        /// Fans are named by sensorName, not deviceName, which is also what LoadCPU_ID uses as the
        /// fan entry's DriveName.
        /// </summary>
        void _FanName()
        {
            FanName = new List<string>();
            // Fan Name
            int FanCounT = cpuid.ListSensorFan.Count;

            for (int i = 0; i < FanCounT; i++)
            {
                FanName.Add(cpuid.ListSensorFan[i].sensorName);
            }
        }

        void _FanNamePWM()
        {
            FanNamePWM = new List<string>();
            // Fan Name
            int FanCounT = cpuid.ListSensorFanPWM.Count;

            for (int i = 0; i < FanCounT; i++)
            {
                FanNamePWM.Add(cpuid.ListSensorFanPWM[i].sensorName);
            }
        }


        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Convert.ToInt32 turns a null Tag into 0 and throws FormatException on a non-numeric
            // string.
            int tag = Convert.ToInt32(((System.Windows.Controls.Button)sender).Tag);
            SetBkAPI(tag);
        }


        /// <summary>
        /// Records a sent file together with its send time in Unix milliseconds, so the matching
        /// callback can report the round-trip time.
        /// </summary>
        public void AddMyLCDPlayData(long processSN, string fileName)
        {
            var newData = new MyLCDPlayData
            {
                processSN = processSN,
                fileName = fileName,
                sendTime = DateTimeOffset.Now.ToUnixTimeMilliseconds()
            };

            MyLCDPlayDataList.Add(newData);


            Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: " +
                $"Added: ProcessSN={newData.processSN}, FileName={newData.fileName}, SendTime={newData.sendTime}");
        }

        /// <summary>
        /// Completes the pending entry whose serial equals cmdSN. Entries with smaller serials are
        /// discarded without being shown. For example, if 5, 6 and 7 are pending, callback 6 plays
        /// file 6, drops 5 and keeps 7.
        /// </summary>
        public void ProcessLCDPlayCallback(long cmdSN)
        {
            long ReceiveTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();

            var item = MyLCDPlayDataList.FirstOrDefault(x => x.processSN == cmdSN);
            // A processSN of zero is treated as no match, and nothing is done for that callback.
            if (item.processSN != 0)
            {
                long elapsedTime = (ReceiveTime - item.sendTime);
                Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: Elapsed Time for ProcessSN={item.processSN}: {elapsedTime} milliseconds");

                PerformActions(item);

                MyLCDPlayDataList.Remove(item);

                var outdatedData = MyLCDPlayDataList.Where(x => x.processSN < cmdSN).ToList();
                foreach (var data in outdatedData)
                {
                    Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: Removing outdated data: ProcessSN={data.processSN}, FileName={data.fileName}, SendTime={data.sendTime}");
                }

                // The same condition as the logging query above, so exactly the logged entries are
                // removed.
                MyLCDPlayDataList.RemoveAll(x => x.processSN < cmdSN);
            }
        }

        private void BackgroundMediaViewer_MediaOpened(object sender, RoutedEventArgs e)
        {
            Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: PerformActions " +
                $"Width: {backgroundMediaViewer.NaturalVideoWidth}, " +
                $"Height: {backgroundMediaViewer.NaturalVideoHeight} : " +
                $"{backgroundMediaViewer.Source.LocalPath}");

        }


        /// <summary>
        /// Shows the file at the LCD resolution. The extension check is case-insensitive, so .JPG
        /// counts as an image, and every other extension goes to the media player.
        /// </summary>
        private void PerformActions(MyLCDPlayData data)
        {
            string filePath = data.fileName;

            int width = nLCDDisplayWidth;
            int height = nLCDDisplayHeight;

            string extension = Path.GetExtension(data.fileName).ToLower();


            if (extension == ".jpg" || extension == ".jpeg" || extension == ".png" || extension == ".bmp")
            {

                byte[] byteImageArray = null;

                // nCropMethod 0 uses ResizeImage with a black colour argument; any other value
                // uses ResizeAndCropImage.
                if (nCropMethod == 0)
                {
                    byteImageArray = GarraDor.GACommonMedia.ResizeImage(filePath, width, height, false, System.Drawing.Color.Black);
                }
                else
                {
                    byteImageArray = GarraDor.GACommonMedia.ResizeAndCropImage(filePath, width, height);
                }

                // The video is stopped and its source cleared so it does not keep playing behind
                // the new image.
                backgroundMediaViewer.Stop();
                backgroundMediaViewer.Source = null;
                backgroundImage.Source = GarraDor.GACommonMedia.GetImageFromByteArray(byteImageArray);
            }
            else
            {
                // new Uri throws UriFormatException for a relative path, so fileName must be
                // absolute here.
                Uri fileUri = new Uri(filePath);

                // The still image is swapped for the clearImagePath image while the video plays.
                backgroundImage.Source = new BitmapImage(new Uri(clearImagePath, UriKind.RelativeOrAbsolute));
                backgroundMediaViewer.Source = fileUri;
                // Removing the handler before adding it keeps exactly one subscription, however
                // many files are played.
                backgroundMediaViewer.MediaEnded -= backgroundMediaElement_MediaEnded;
                backgroundMediaViewer.MediaEnded += backgroundMediaElement_MediaEnded;
                backgroundMediaViewer.Play();

            }

            // Only the first non-null LCD main view has its clock reset; the returns stop the
            // later checks.
            if (boreasLCDMain != null) { boreasLCDMain.ResetClockPosition(0xff); return; }
            if (chioneLCDMain != null) { chioneLCDMain.ResetClockPosition(0xff); return; }
            if (auraLCDMain != null) { auraLCDMain.ResetClockPosition(0xff); return; }
            if (atlasLCDMain != null) { atlasLCDMain.ResetClockPosition(0xff); return; }
            if (chioneLCD5Main != null) { chioneLCD5Main.ResetClockPosition(0xff); return; }
            if (chioneLCD6Main != null) { chioneLCD6Main.ResetClockPosition(0xff); return; }

        }


        /// <summary>
        /// Marks the background tile whose Tag matches s as state 2 and every other tagged tile as
        /// state 1, in both the image and video grids. The previous selection, radioButtonOd, is
        /// set to 1 first.
        /// </summary>
        public void BkListIsChecked(string s)
        {
            if (radioButtonOd != null) SetTileLockState(radioButtonOd, 1);

            foreach (var child in UniformGrid_Img.Children)
            {
                var r = child as System.Windows.Controls.RadioButton;
                if (r != null && r.Tag != null)
                {

                    // The comparison ignores case and surrounding spaces.
                    if (r.Tag.ToString().Trim().Equals(s.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        Console.WriteLine($"UniformGrid_Img {r.Tag} same as(1)");
                        SetTileLockState(r, 2);
                    }
                    else if (r.Tag.ToString().Equals(s, StringComparison.OrdinalIgnoreCase))
                    {
                        Console.WriteLine($"UniformGrid_Img {r.Tag} same as(2)");
                        SetTileLockState(r, 2);
                    }
                    else
                    {
                        SetTileLockState(r, 1);
                    }
                }
            }


            foreach (var child in UniformGrid_Mp4.Children)
            {
                var r = child as System.Windows.Controls.RadioButton;
                if (r != null)
                {
                    Console.WriteLine(r.Tag);
                    // Tiles with a null Tag are left in whatever state they had.
                    if (r.Tag != null)
                    {
                        Console.WriteLine($"UniformGrid_Mp4 {r.Tag}");

                        if (r.Tag.ToString().Trim().Equals(s.Trim(), StringComparison.OrdinalIgnoreCase))
                        {
                            SetTileLockState(r, 2);
                        }
                        else
                        {
                            SetTileLockState(r, 1);
                        }
                    }
                }
            }

        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            // Passes a fixed image path to BkListIsChecked, so only a tile tagged with that exact
            // path becomes selected.
            BkListIsChecked(@"H:\visual studio c#\2024\SELLANOR(240819)\ZENRILIN CAST\ZENRILIN CAST\bin\Debug\480x480\image\Default_wallpaper01.jpg");
        }
    }


}
