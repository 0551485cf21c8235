/*
 * Lets the user pick, apply and delete background images or MP4 videos shown as radio-button
 * tiles, and drives the periodic sensor readout for the LCD data theme. A tile click records the
 * candidate in radioButtonNw and BkInt. Apply locks that tile, restores the delete button on the
 * tile in radioButtonOd, plays the file, and stores its path and kind in the slot chosen by
 * DataTheme_No before writing the settings file. A DispatcherTimer calls Thread_FanIDxAll, which
 * refreshes device names, rebuilds the sensor list when needed, reads values, fills the
 * title/value/unit text blocks and passes a TR_CRE_INFO_TABLE to RenderDataOverlay. Play requests
 * are logged with send times so ProcessLCDPlayCallback can measure the delay and drop older
 * requests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Text.Json;
namespace SELLANOR.Page.MainLCDDisplay
{
    /// <summary>
    /// DataTheme.xaml 的互動邏輯
    /// </summary>
    public partial class DataTheme : System.Windows.Controls.UserControl
    {
        private void Button_Click_Apply(object sender, System.Windows.RoutedEventArgs e)
        {

            // No tile has been clicked yet, so there is nothing to apply.
            if (radioButtonNw == null)
            {
                return;
            }

            // The tile applied last time gets state 1: its delete button comes back, or the empty
            // style for a Default tile.
            if (radioButtonOd != null)
            {


                SetTileLockState(radioButtonOd, 1);


            }

            // State 2 shows the lock style on the new tile and detaches its delete handler, so the
            // background in use cannot be deleted from its own tile.
            SetTileLockState(radioButtonNw, 2);


            // The new tile becomes the current one, so the next Apply unlocks it through the
            // branch above.
            radioButtonOd = radioButtonNw;

            // Each tile's Tag holds the full path of its media file.
            string path = radioButtonOd.Tag.ToString();
            Console.WriteLine("radioButtonOd " + path);
            PlayBGFile(path, nLCDDisplayWidth, nLCDDisplayHeight);

            // Sort is 2 for an .mp4 file, compared case-insensitively, and 1 for anything else:
            // "clip.MP4" gives 2 and "bg.png" gives 1.
            int Sort = System.IO.Path.GetExtension(path).ToLower().Equals(".mp4") ? 2 : 1;

            // Only themes 1 to 4 record the choice. Any other DataTheme_No leaves classDisplay
            // unchanged, but the file is still written below.
            if (DataTheme_No == 1)
            {

                classDisplay.usrDataS1.UsrBackSort = Sort;
                classDisplay.usrDataS1.UsrBackPath = path;
            }
            else if (DataTheme_No == 2)
            {

                classDisplay.usrDataS2.UsrBackSort = Sort;
                classDisplay.usrDataS2.UsrBackPath = path;
            }
            else if (DataTheme_No == 3)
            {

                classDisplay.usrDataS3.UsrBackSort = Sort;
                classDisplay.usrDataS3.UsrBackPath = path;
            }
            else if (DataTheme_No == 4)
            {

                classDisplay.usrDataS4.UsrBackSort = Sort;
                classDisplay.usrDataS4.UsrBackPath = path;
            }
            // Saves the whole classDisplay to UsrFile so the choice survives a restart.
            FileWrite(UsrFile, classDisplay);
        }



        /// <summary>
        /// R.Content must be a Grid whose second child is the tile's small delete/lock radio
        /// button. State 1 unlocks the tile and state 2 locks it. Every call also unchecks R.
        /// </summary>
        public void SetTileLockState(RadioButton R, int i)
        {

            // A tile counts as Default when "Default" appears anywhere in its Tag path.
            bool isDefault = !(R.Tag.ToString().IndexOf("Default") == -1);


            // A Content that is not a Grid makes this cast throw. Only a null Content reaches the
            // early return.
            Grid g = (Grid)R.Content;
            if (g == null)
            {
                return;

            }
            else
            {
                // A grid with fewer than two children has no delete button to restyle.
                if (g.Children.Count <= 1)
                {
                    return;

                }

            }


            RadioButton subR = (RadioButton)g.Children[1];

            // Only a non-Default tile in state 1 gets the active delete style and handler. The
            // handler is chosen by the file extension, not by BkInt.
            if (i == 1 & !isDefault)
            {

                R.IsChecked = false;
                subR.Style = (Style)FindResource("RadioButton-LCD-LISTImageDelete");
                if (System.IO.Path.GetExtension(R.Tag.ToString()).ToLower().Equals(".mp4"))
                {
                    // Detaching before attaching leaves exactly one subscription, however often a
                    // tile is unlocked.
                    subR.Click -= RadioButton_Click_DeleteMp4;
                    subR.Click += RadioButton_Click_DeleteMp4;
                }
                else
                {
                    subR.Click -= RadioButton_Click_DeleteImg;
                    subR.Click += RadioButton_Click_DeleteImg;
                }


            }
            else
            {

                // Both Default tiles and state 2 pass through here. For state 2 the empty style is
                // replaced right away by the lock style below.
                R.IsChecked = false;
                subR.Style = (Style)FindResource("RadioButton-LCD-LISTImageDeleteNull");

            }



            if (i == 2)
            {

                subR.Style = (Style)FindResource("RadioButton-LCD-LISTImageLock");


                // BkInt is set by the most recent tile click: 1 for image and 2 for video. It
                // selects which delete handler to detach from the locked tile.
                if (BkInt == 1)
                {
                    subR.Click -= RadioButton_Click_DeleteImg;
                }
                if (BkInt == 2)
                {
                    subR.Click -= RadioButton_Click_DeleteMp4;
                }

            }


        }

        private void RadioButton_Click_BkImg(object sender, System.Windows.RoutedEventArgs e)
        {
            // A single click only records the candidate. Nothing changes until Apply runs.
            BkInt = 1;
            radioButtonNw = (RadioButton)sender;
        }
        private void RadioButton_Click_BkMp4(object sender, System.Windows.RoutedEventArgs e)
        {
            BkInt = 2;
            radioButtonNw = (RadioButton)sender;
        }
        private void RadioButton_DoubleClick_BkImg(object sender, System.Windows.RoutedEventArgs e)
        {

            // A double click records the candidate and applies it at once. Apply ignores its
            // sender and args, so nulls are passed.
            BkInt = 1;
            radioButtonNw = (RadioButton)sender;
            Button_Click_Apply(null, null);
        }
        private void RadioButton_DoubleClick_BkMp4(object sender, System.Windows.RoutedEventArgs e)
        {
            BkInt = 2;
            radioButtonNw = (RadioButton)sender;
            Button_Click_Apply(null, null);
        }



        public void RadioButton_Click_DeleteImg(object sender, System.Windows.RoutedEventArgs e)
        {
            string path = ((RadioButton)sender).Tag.ToString();

            // Only the file name prefix "Default_" protects a file here, while SetTileLockState
            // looks for "Default" anywhere in the Tag.
            bool canDelete = !(System.IO.Path.GetFileName(path).StartsWith("Default_"));
            if (canDelete)
            {
                // The cached list and the grid are emptied before the file is deleted.
                // FindPage_Img then rebuilds both from what is left on disk.
                imageFiles = new string[0];
                UniformGrid_Img.Children.Clear();

                Console.WriteLine("DeleteImg " + path);
                System.IO.File.Delete(path);
                FindPage_Img();
            }


        }
        public void RadioButton_Click_DeleteMp4(object sender, System.Windows.RoutedEventArgs e)
        {
            string path = ((RadioButton)sender).Tag.ToString();
            // Same rule as for images: a file name starting with "Default_" is never deleted, and
            // FindPage_Mp4 rebuilds the video grid afterwards.
            bool canDelete = !(System.IO.Path.GetFileName(path).StartsWith("Default_"));
            if (canDelete)
            {
                mp4Files = new string[0];
                UniformGrid_Mp4.Children.Clear();

                Console.WriteLine("DeleteMp4 " + path);
                System.IO.File.Delete(path);
                FindPage_Mp4();
            }

        }




        public void Hook(int page, int api, long id)
        {
        }




        void SetInforNo(UsrData usrData)
        {
            // Checks the info radio button at index i, shows title s and colour r,g,b in the
            // editor fields, and records i as the current selection.
            void SetUiInfor(int i, string s, byte r, byte g, byte b)
            {


                // 檢查數組的有效性
                if (i < 0 || i >= UniformGridCpuId_Data.Children.Count)
                {
                    // An index outside the button grid is logged and ignored, leaving the
                    // selection unchanged.
                    Console.WriteLine($"Error: Index {i} is out of range. Valid range is 0 to {UniformGridCpuId_Data.Children.Count - 1}.");
                    return;
                }


                ((RadioButton)UniformGridCpuId_Data.Children[i]).IsChecked = true;
                TextBox_Infor.Text = s;

                SliderInfor_R.Value = r;
                TextBoxInfor_R.Text = r.ToString();

                SliderInfor_G.Value = g;
                TextBoxInfor_G.Text = g.ToString();

                SliderInfor_B.Value = b;
                TextBoxInfor_B.Text = b.ToString();
                InformationUi_List_No = i;
                if (InformationUi_List.Count > 0)
                {
                    // Index i can address InformationUi_List directly because LoadCPU_ID assigns
                    // No values 0,1,2,… in the same order it appends entries.
                    InformationUi_List[i].UiName = s;
                }
            }


            string deviceName = usrData.InforName;
            int DEVICE = usrData.InforDEVICE;
            int SENSOR = usrData.InforSENSOR;

            // An entry matches when its device and sensor codes equal the saved ones and its
            // DriveName equals the saved name.
            foreach (var list in InformationUi_List)
            {
                if (DEVICE == list.Devices && SENSOR == list.Sensors)
                {
                    // When no name was saved, the first entry whose codes match supplies one. If
                    // that entry's DriveName is null, the placeholder "---" is used, and it
                    // matches only an entry whose DriveName is "---".
                    if (deviceName == null)
                    {
                        if (list.DriveName != null)
                        {
                            deviceName = list.DriveName;
                        }
                        else
                        {
                            deviceName = "---";
                        }
                    }
                    if (deviceName.Equals(list.DriveName))
                    {

                        SetUiInfor(list.No, usrData.Title, usrData.R, usrData.G, usrData.B);

                        // The offset grows by 45 for every three entries. No 7 gives 45*(7/3)=90,
                        // while No 0 to 2 give 0, which is raised to 1.
                        int scrollOffset = 45 * (list.No / 3);

                        if (scrollOffset <= 0)
                            scrollOffset = 1;
                        ScrollViewer_Infor.ScrollToVerticalOffset(scrollOffset);
                        return;
                    }

                }

            }

            // No entry matched, so entry 0 is selected with the title "None" in white.
            SetUiInfor(0, "None", 255, 255, 255);

        }



        void StartClock()
        {
            if (clockTimer == null)
            {
                // An existing timer is reused. StopClock sets it to null, so after a stop a new
                // timer is built and subscribed once.
                clockTimer = new DispatcherTimer();
            }
            // Sets the polling period to two seconds.
            clockTimer.Interval = TimeSpan.FromMilliseconds(2000);
            clockTimer.Tick += ClockTimer_Tick;
            // Clears the busy flag so the first tick is not skipped because of a run that was cut
            // off earlier.
            bBusyProcess = false;
            clockTimer.Start();
        }

        void StopClock()
        {
            if (clockTimer != null)
            {
                // Both the clock and the media timer are stopped and released, so a later
                // StartClock starts from a clean state.
                clockTimer.Stop();
                clockTimer = null;
            }

            if (MediaTimer != null)
            {
                MediaTimer.Stop();
                MediaTimer = null;
            }
            bBusyProcess = false;

        }

        /// <summary>
        /// 開啟數據顯示服務
        /// </summary>
        public void CpuId_Start()
        {

            StartClock();

        }

        /// <summary>
        /// 暫停數據顯示服務
        /// </summary>
        public void CpuId_Pause()
        {
            // Clears pauseEvent, so anything waiting on it blocks until CpuId_Resume sets it
            // again.
            pauseEvent.Reset();
        }
        /// <summary>
        /// 繼續數據顯示服務
        /// </summary>
        public void CpuId_Resume()
        {
            pauseEvent.Set();
        }
        /// <summary>
        /// 關閉數據顯示服務
        /// </summary>
        public void CpuId_Stop()
        {
            // Signals stopEvent and resets ApiNo to 0. It does not call StopClock itself.
            stopEvent.Set();
            ApiNo = 0;
        }


        private void ClockTimer_Tick(object sender, EventArgs e)
        {
            // DispatcherTimer ticks run on the UI thread. The flag makes a tick do nothing while
            // an earlier run is still inside Thread_FanIDxAll.
            if (bBusyProcess)
                return;

            bBusyProcess = true;

            // Polling happens only when the messenger exists, reports a good status and has fewer
            // than 2 queued items. With 2 or more queued, the tick is skipped.
            if (_messenger != null && _messenger.Status() && _messenger.GetQueueCount() < 2)
            {

                Thread_FanIDxAll();

            }

            // Cleared unconditionally after the call. An exception thrown from Thread_FanIDxAll
            // would skip this line and leave the flag set.
            bBusyProcess = false;
        }




        /// <summary>
        /// 選擇語言後更新字體
        /// </summary>
        private void OnLanguageChanged(string newLanguage)
        {
            UpdateUiWithLocalizedStrings();
        }

        /// <summary>
        /// 更新字體後調整到顯示
        /// </summary>
        public void UpdateUiWithLocalizedStrings()
        {


            // These four locals are shared by UpNickName and are reassigned from each saved slot
            // before every call.
            string txDev;
            string txNit;
            int noDev;
            int noSen;


            // Rebuilds the list so that each entry's No equals its position. For example, with two
            // GPUs, three fans and no PWM fans, the list is: 0 None, 1–2 CPU, 3–6 GPU, 7 MB, 8–10
            // fans.
            void LoadCPU_ID()
            {
                InforNo = 0;
                InformationUi_List.Clear();

                // Device and sensor codes identify each kind of reading. Devices 4, 20, 400, 1 and
                // 2 are CPU, GPU, motherboard, fan and PWM fan. Sensors 2, 32 and 4 are
                // temperature, load and fan, as the UiText values show.
                InformationUi_List.Add(new Infor { Devices = -1, Sensors = 0, UiName = Lang.LanguageManager.Instance.GetLocalizedString("StrLcdDataNoneService"), DriveName = "None", No = 0, UiText = "" });


                //device.type == CPU 
                InformationUi_List.Add(new Infor { Devices = 4, Sensors = 2, UiName = Lang.LanguageManager.Instance.GetLocalizedString("StrLcdCpuTempService"), DriveName = CpuName, No = ++this.InforNo, UiText = "CPU Temp." });
                InformationUi_List.Add(new Infor { Devices = 4, Sensors = 32, UiName = Lang.LanguageManager.Instance.GetLocalizedString("StrLcdCpuUtilizationService"), DriveName = CpuName, No = ++this.InforNo, UiText = "CPU Load" });

                //device.type == GPU
                int g = cpuid.ListSensorGpuTEM.Count;

                // At most three GPUs get entries. Any GPU beyond the third found by cpuid is left
                // out of the list.
                if (g >= 1)
                {
                    InformationUi_List.Add(new Infor { Devices = 20, Sensors = 2, UiName = Lang.LanguageManager.Instance.GetLocalizedString("StrLcdGpuTemp"), DriveName = GpuName1, No = ++this.InforNo, UiText = "GPU Temp." });
                    InformationUi_List.Add(new Infor { Devices = 20, Sensors = 32, UiName = Lang.LanguageManager.Instance.GetLocalizedString("StrLcdGpuUtilization"), DriveName = GpuName1, No = ++this.InforNo, UiText = "GPU Load" });
                }
                if (g >= 2)
                {
                    InformationUi_List.Add(new Infor { Devices = 20, Sensors = 2, UiName = Lang.LanguageManager.Instance.GetLocalizedString("StrLcdGpu2Temp"), DriveName = GpuName2, No = ++this.InforNo, UiText = "GPU2 Temp." });
                    InformationUi_List.Add(new Infor { Devices = 20, Sensors = 32, UiName = Lang.LanguageManager.Instance.GetLocalizedString("StrLcdGpu2Utilization"), DriveName = GpuName2, No = ++this.InforNo, UiText = "GPU2 Load" });
                }
                if (g >= 3)
                {
                    InformationUi_List.Add(new Infor { Devices = 20, Sensors = 2, UiName = Lang.LanguageManager.Instance.GetLocalizedString("StrLcdGpu3Temp"), DriveName = GpuName3, No = ++this.InforNo, UiText = "GPU3 Temp." });
                    InformationUi_List.Add(new Infor { Devices = 20, Sensors = 32, UiName = Lang.LanguageManager.Instance.GetLocalizedString("StrLcdGpu3Utilization"), DriveName = GpuName3, No = ++this.InforNo, UiText = "GPU3 Load" });
                }

                //device.type == Motherboard
                InformationUi_List.Add(new Infor { Devices = 400, Sensors = 2, UiName = Lang.LanguageManager.Instance.GetLocalizedString("StrLcdMBTem"), DriveName = MbName, No = ++this.InforNo, UiText = "MB Temp." });


                //device.type == FAN
                foreach (string item in FanName)
                {
                    InformationUi_List.Add(new Infor { Devices = 1, Sensors = 4, UiName = "FAN " + item, DriveName = item, No = ++this.InforNo, UiText = "FAN " + item });

                }
                //device.type == FAN PWM
                foreach (string item in FanNamePWM)
                {
                    InformationUi_List.Add(new Infor { Devices = 2, Sensors = 4, UiName = "FAN " + item, DriveName = item, No = ++this.InforNo, UiText = "FAN " + item });
                }


            }

            // Replaces UiText with the saved title on every entry whose DriveName, device code and
            // sensor code all equal the current slot's values.
            void UpNickName()
            {
                foreach (var list in InformationUi_List)
                {
                    Console.WriteLine("DriveName " + list.DriveName + " : " + txDev);
                    Console.WriteLine("Title " + list.UiText + " : " + txNit);
                    Console.WriteLine($"Devices {list.Devices} : {noDev}");
                    Console.WriteLine($"Sensors {list.Sensors} : {noSen}");
                    // A slot with no saved name gives an empty txDev, and that never equals a null
                    // DriveName.
                    if (txDev.Equals(list.DriveName) & noDev == list.Devices & noSen == list.Sensors)
                    {
                        list.UiText = txNit;
                        Console.WriteLine("UpNickName " + txNit);
                    }
                }
            }

            void SetInfor(string s, int No)
            {
                RadioButton S = new RadioButton();
                // The button template is looked up on the main window's resources, not on this
                // control.
                S.Template = (ControlTemplate)winmain.FindResource("RadioButtonTemplate1");
                S.Margin = new Thickness(0, 0, 0, 21);
                S.FontFamily = new FontFamily("Poppins");
                S.FontSize = 16;
                S.Foreground = (SolidColorBrush)new BrushConverter().ConvertFromString("#C5BCBC");
                S.Content = s;
                S.Click += new RoutedEventHandler(RadioButton_ClickInfor);
                // The entry's No is stored in Tag so RadioButton_ClickInfor can tell which list
                // entry was clicked.
                S.Tag = No;
                UniformGridCpuId_Data.Children.Add(S);
            }


            // The list is rebuilt before the grid is cleared and refilled. Stale buttons are
            // removed here and the new ones are added in the loop at the end.
            LoadCPU_ID();
            UniformGridCpuId_Data.Children.Clear();



            // Slots A to D are applied in turn. If two slots match the same entry, the later
            // slot's title wins. A missing slot yields code 0 and an empty name.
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


            // 顯示更新後的值
            foreach (var list in InformationUi_List)
            {
                // The buttons show UiName. The nicknames written into UiText above only appear in
                // the log here.
                SetInfor(list.UiName, list.No);
                Console.WriteLine("InformationUi_List " + list.UiText);
            }


        }

        public void Thread_FanIDxAll()
        {
            // A null title becomes "", and SetTextBlock then collapses that text block.
            string FindName(UsrData usrData)
            {
                return usrData.Title ?? "";
            }

            void SetTextBlock(TextBlock T1t, string T1s, byte R, byte G, byte B)
            {
                // Invoke runs the update synchronously on the UI thread. An empty string collapses
                // the block instead of showing blank space.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    T1t.Text = T1s;
                    T1t.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, R, G, B));
                    T1t.Visibility = T1s.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
                });
            }

            // Defaults for slots the current theme does not show. Theme 1 leaves slots B to D with
            // empty text and colour 0,0,0 in the overlay table.
            string DTitA = "";
            string DUitA = "";
            string DDatA = "";
            int Ra = 0;
            int Ga = 0;
            int Ba = 0;

            string DTitB = "";
            string DUitB = "";
            string DDatB = "";
            int Rb = 0;
            int Gb = 0;
            int Bb = 0;

            string DTitC = "";
            string DUitC = "";
            string DDatC = "";
            int Rc = 0;
            int Gc = 0;
            int Bc = 0;

            string DTitD = "";
            string DUitD = "";
            string DDatD = "";
            int Rd = 0;
            int Gd = 0;
            int Bd = 0;
            TR_CRE_INFO_TABLE sensorData = default;

            // cpuid is created on first use. If it is still null after Init_CpuId, this tick does
            // nothing.
            if (cpuid == null)
            {
                Init_CpuId();

                if (cpuid == null)
                {
                    Console.WriteLine("Error: cpuid is not initialized.");
                    return;
                }
            }
            // Device and sensor names are re-read on every tick. The drive, memory and fan lists
            // are replaced with new lists each time.
            CpuName = cpuid.sENSORcpuTEM.deviceName;
            GpuName();
            MbName = cpuid.sENSORmbTEM.deviceName;
            DriName();
            MemName();
            _FanName();
            _FanNamePWM();


            // One-shot request for a list rebuild, cleared right after it runs.
            if (bool_UpdateUiWithLocalizedStrings)
            {
                UpdateUiWithLocalizedStrings();
                bool_UpdateUiWithLocalizedStrings = false;
            }

            // With CpuRun false, only the names are refreshed and no values are read or drawn.
            if (!CpuRun)
            {
                return;
            }

            // Each call fills its part of sensorData by reference. These must run before
            // GetSensorValueAndUnit reads from it below.
            UpdateCpuSensorValues(ref sensorData);
            UpdateGpuSensorValues(ref sensorData);
            UpdateMotherboardSensorValues(ref sensorData);
            UpdateDriveSensorValues(ref sensorData);
            UpdateMemorySensorValues(ref sensorData);
            UpdateFanSensorValues(ref sensorData);
            UpdateFanPwmSensorValues(ref sensorData);



            // An empty list means it has never been built. The first time, all four themes get
            // default device names: CPU in A, the first GPU in both B and C, and the motherboard
            // in D. Then SetUserNote(0) runs and the list is built.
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

                System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    UpdateUiWithLocalizedStrings();
                }));
            }


            // Theme 1 shows only slot A, in the large Data4_4 block. Any theme above 1 shows slots
            // A to D in the Data1_4 blocks. A number of 0 or below shows nothing, but the overlay
            // is still rendered.
            if (DataTheme_No == 1)
            {
                string DTit = FindName(usrDataSs.usrDataA);
                // Element 0 holds the formatted value and element 1 holds its unit.
                string[] DDat = GetSensorValueAndUnit(usrDataSs.usrDataA, ref sensorData);
                Ra = usrDataSs.usrDataA.R;
                Ga = usrDataSs.usrDataA.G;
                Ba = usrDataSs.usrDataA.B;
                SetTextBlock(Data4_4TexTitle, DTit, (byte)Ra, (byte)Ga, (byte)Ba);
                SetTextBlock(Data4_4TexData, DDat[0], (byte)Ra, (byte)Ga, (byte)Ba);
                SetTextBlock(Data4_4TexDataUnit, DDat[1], (byte)Ra, (byte)Ga, (byte)Ba);


                DTitA = DTit;
                DDatA = DDat[0];
                DUitA = DDat[1];
            }
            if (DataTheme_No > 1)
            {
                string TitA = FindName(usrDataSs.usrDataA);
                string[] DatA = GetSensorValueAndUnit(usrDataSs.usrDataA, ref sensorData);
                Ra = usrDataSs.usrDataA.R;
                Ga = usrDataSs.usrDataA.G;
                Ba = usrDataSs.usrDataA.B;
                string TitB = FindName(usrDataSs.usrDataB);
                string[] DatB = GetSensorValueAndUnit(usrDataSs.usrDataB, ref sensorData);
                Rb = usrDataSs.usrDataB.R;
                Gb = usrDataSs.usrDataB.G;
                Bb = usrDataSs.usrDataB.B;
                string TitC = FindName(usrDataSs.usrDataC);
                string[] DatC = GetSensorValueAndUnit(usrDataSs.usrDataC, ref sensorData);
                Rc = usrDataSs.usrDataC.R;
                Gc = usrDataSs.usrDataC.G;
                Bc = usrDataSs.usrDataC.B;
                string TitD = FindName(usrDataSs.usrDataD);
                string[] DatD = GetSensorValueAndUnit(usrDataSs.usrDataD, ref sensorData);
                Rd = usrDataSs.usrDataD.R;
                Gd = usrDataSs.usrDataD.G;
                Bd = usrDataSs.usrDataD.B;

                SetTextBlock(Data1_4ATexTitle, TitA, (byte)Ra, (byte)Ga, (byte)Ba);
                SetTextBlock(Data1_4ATexData, DatA[0], (byte)Ra, (byte)Ga, (byte)Ba);
                SetTextBlock(Data1_4ATexDataUnit, DatA[1], (byte)Ra, (byte)Ga, (byte)Ba);
                SetTextBlock(Data1_4BTexTitle, TitB, (byte)Rb, (byte)Gb, (byte)Bb);
                SetTextBlock(Data1_4BTexData, DatB[0], (byte)Rb, (byte)Gb, (byte)Bb);
                SetTextBlock(Data1_4BTexDataUnit, DatB[1], (byte)Rb, (byte)Gb, (byte)Bb);
                SetTextBlock(Data1_4CTexTitle, TitC, (byte)Rc, (byte)Gc, (byte)Bc);
                SetTextBlock(Data1_4CTexData, DatC[0], (byte)Rc, (byte)Gc, (byte)Bc);
                SetTextBlock(Data1_4CTexDataUnit, DatC[1], (byte)Rc, (byte)Gc, (byte)Bc);
                SetTextBlock(Data1_4DTexTitle, TitD, (byte)Rd, (byte)Gd, (byte)Bd);
                SetTextBlock(Data1_4DTexData, DatD[0], (byte)Rd, (byte)Gd, (byte)Bd);
                SetTextBlock(Data1_4DTexDataUnit, DatD[1], (byte)Rd, (byte)Gd, (byte)Bd);
                DTitA = TitA;
                DDatA = DatA[0];
                DUitA = DatA[1];
                DTitB = TitB;
                DDatB = DatB[0];
                DUitB = DatB[1];
                DTitC = TitC;
                DDatC = DatC[0];
                DUitC = DatC[1];
                DTitD = TitD;
                DDatD = DatD[0];
                DUitD = DatD[1];
            }

            // sensorData is replaced by a new table that carries only the four slots' title,
            // value, unit and colour. Any other member written by the Update calls is left at its
            // default, so all reading must happen before this line.
            sensorData = new TR_CRE_INFO_TABLE { DTitA = DTitA, DDatA = DDatA, DUitA = DUitA, Ra = Ra, Ga = Ga, Ba = Ba, DTitB = DTitB, DDatB = DDatB, DUitB = DUitB, Rb = Rb, Gb = Gb, Bb = Bb, DTitC = DTitC, DDatC = DDatC, DUitC = DUitC, Rc = Rc, Gc = Gc, Bc = Bc, DTitD = DTitD, DDatD = DDatD, DUitD = DUitD, Rd = Rd, Gd = Gd, Bd = Bd };
            RenderDataOverlay(ref sensorData);


        }


        void GpuName()
        {


            // Only the first three GPUs are named. If the GPU count drops, the names of GPUs that
            // are gone keep their previous values.
            int g = cpuid.ListSensorGpuTEM.Count;
            for (int i = 0; i < g; i++)
            {
                if (i == 0)
                {
                    GpuName1 = cpuid.ListSensorGpuTEM[i].deviceName;
                }
                if (i == 1)
                {
                    GpuName2 = cpuid.ListSensorGpuTEM[i].deviceName;
                }
                if (i == 2)
                {
                    GpuName3 = cpuid.ListSensorGpuTEM[i].deviceName;
                }

            }
        }

        void DriName()
        {
            int g = cpuid.ListSensorDriveTEM.Count;
            // A new list is built on every call, so callers holding the old list do not see it
            // change.
            DriveName = new List<string>();
            for (int i = 0; i < g; i++)
            {

                DriveName.Add(cpuid.ListSensorDriveTEM[i].deviceName);

            }
        }
        void MemName()
        {
            int g = cpuid.ListSensorMemoryTEM.Count;
            MemoryName = new List<string>();
            for (int i = 0; i < g; i++)
            {

                MemoryName.Add(cpuid.ListSensorMemoryTEM[i].deviceName);

            }
        }
        void _FanName()
        {
            int g = cpuid.ListSensorFan.Count;
            FanName = new List<string>();
            for (int i = 0; i < g; i++)
            {

                // Fan entries are named by sensorName, unlike the device lists above, which use
                // deviceName.
                FanName.Add(cpuid.ListSensorFan[i].sensorName);

            }
        }
        void _FanNamePWM()
        {
            int g = cpuid.ListSensorFanPWM.Count;
            FanNamePWM = new List<string>();
            for (int i = 0; i < g; i++)
            {

                FanNamePWM.Add(cpuid.ListSensorFanPWM[i].sensorName);

            }
        }



        void ImgAddFile()
        {

        }

        private void Button_Click(object sender, System.Windows.RoutedEventArgs e)
        {

            // The button's Tag must convert to an int. A non-numeric Tag makes Convert.ToInt32
            // throw before SetBkAPI is called.
            int noInt = Convert.ToInt32(((System.Windows.Controls.Button)sender).Tag);
            SetBkAPI(noInt);

        }

        /// <summary>
        /// 處理LCD播放資料
        /// </summary>
        public void AddMyLCDPlayData(long processSN, string fileName)
        {
            // Create a new data record
            var newData = new MyLCDPlayData
            {
                processSN = processSN,
                fileName = fileName,
                sendTime = DateTimeOffset.Now.ToUnixTimeMilliseconds()
            };

            // Add it to the data list
            MyLCDPlayDataList.Add(newData);

            // The send time is stored in Unix milliseconds so ProcessLCDPlayCallback can subtract
            // it from its own time of arrival.
            Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: Added: ProcessSN={newData.processSN}, FileName={newData.fileName}, SendTime={newData.sendTime}");

        }

        public void ProcessLCDPlayCallback(long cmdSN)
        {
            long nowTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();

            // Find the data in the list by ID
            MyLCDPlayData item = MyLCDPlayDataList.FirstOrDefault(d => d.processSN.Equals(cmdSN));
            // A processSN of 0 is treated as no match, so a request recorded with processSN 0 is
            // never processed or removed here.
            if (item.processSN != 0)
            {
                // Calculate the elapsed time
                long elapsedTime = nowTime - item.sendTime;
                Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: Elapsed Time for ProcessSN={item.processSN}: {elapsedTime} milliseconds");

                // The actions for the matched request run before it is removed from the list.
                PerformActions(item);


                // Remove the processed data from the list
                MyLCDPlayDataList.Remove(item);

                // Clear remaining old data if needed
                foreach (var data in MyLCDPlayDataList.Where(d => d.sendTime < item.sendTime).ToList())
                {

                    // Logs each older request before the RemoveAll below drops it.
                    Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: Removing outdated data: ProcessSN={data.processSN}, FileName={data.fileName}, SendTime={data.sendTime}");

                }
                // Requests sent before the matched one are dropped as stale. Sends at 100, 200 and
                // 300 ms followed by a callback for the 200 ms request leave only the 300 ms
                // entry.
                MyLCDPlayDataList.RemoveAll(data => data.sendTime < item.sendTime);
            }
        }


        private void BackgroundMediaViewer_MediaOpened(object sender, System.Windows.RoutedEventArgs e)
        {
            // Logs the opened media's natural video size and local file path once playback has
            // opened it.
            Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: PerformActions Width: {backgroundMediaViewer.NaturalVideoWidth}, Height: {backgroundMediaViewer.NaturalVideoHeight} : {backgroundMediaViewer.Source.LocalPath}");
        }
    }
}
