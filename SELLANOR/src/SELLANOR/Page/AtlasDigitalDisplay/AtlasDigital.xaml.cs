/*
 * Mirrors a HID temperature display device in a WPF panel and runs its over-temperature alarm.
 * Events raised by hid carry display digits for CPU, GPU, ambient or off mode. The handlers turn
 * those digits into integer readings and, while bNeedUpdateUI is set, draw digit images and mode
 * indicators on the UI thread. A one-second threading Timer rereads the alarm switch and threshold
 * and compares them with the reading chosen by hid.Change_UIMode and Covert_InitC. It then starts
 * or stops a 380 ms DispatcherTimer that blinks gwStart. Alarm switch, threshold and GPU choice
 * persist in the AtlasSettings section of an ini file, and the mode radio buttons push changes
 * back into hid.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Newtonsoft.Json;
using System.IO;
using GallaRo;
using System.Threading;
using HidSharp;
using System.ServiceModel.Dispatcher;
using static HIDB538II;
using System.Windows.Input;
using SELLANOR.Lang;


namespace SELLANOR.Page.AtlasDigitalDisplay
{
    public partial class AtlasDigital : UserControl
    {
        /// <summary>
        /// Scratch strings shared by all four update handlers; each handler overwrites them before
        /// parsing, so they only hold the digits of whichever event ran last.
        /// </summary>
        private string tempStrC = "";
        private string tempStrF = "";
        /// <summary>
        /// Localised unit labels, replaced whenever hid raises LocalizedEvent (see
        /// Init_updateInfo).
        /// </summary>
        private string StrCelsiusText = LanguageManager.Instance.GetLocalizedString("CelsiusText");
        private string StrFahrenheitText = LanguageManager.Instance.GetLocalizedString("FahrenheitText");

        #region
        /// <summary>
        /// Settings file holding the AtlasSettings section; it comes from hid in the first
        /// constructor and is opened directly in the standalone one.
        /// </summary>
        HIDB538II.IniFile ini;
        /// <summary>
        /// Thread-pool timer that calls CheckTemperature once per second; ExitControl disposes it
        /// and sets it to null.
        /// </summary>
        private Timer temperatureCheckTimer;
        private string GpuName1;
        private string GpuName2;
        /// <summary>
        /// Device object supplied by the caller; every mode, unit and flash flag this control
        /// changes is written to its fields.
        /// </summary>
        private HIDB538II hid;
        /// <summary>
        /// Last visibility given to gwStart by FlashTimer_Tick; its default value is Visible, so
        /// the first blink tick hides gwStart.
        /// </summary>
        private Visibility currentVisibility;
        /// <summary>
        /// True while the alarm is active; FlashTimer_Tick toggles gwStart only while this is set
        /// and hides it otherwise.
        /// </summary>
        private bool isFlashing = false;
        private DispatcherTimer flashTimer;
        /// <summary>
        /// Last parsed readings per source and unit. The HID handlers write them and the per-mode
        /// threshold checks read them; the off-mode handler also writes numValC and numValF.
        /// </summary>
        private int numValC;
        private int numValF;
        private int GPUnumValC;
        private int GPUnumValF;
        private int AMBnumValC;
        private int AMBnumValF;

        /// <summary>
        /// Last threshold saved to the ini; comparing against it stops the once-per-second check
        /// from rewriting the file when the text box has not changed.
        /// </summary>
        private int nAlarmThreshold = 90;
        private int TextFlashInputNo;
        /// <summary>
        /// Set by a Return key press in the threshold box and cleared by the next PreviewTextInput,
        /// so only Enter commits a typed threshold.
        /// </summary>
        private bool Flash_KeyDown = false;
        /// <summary>
        /// Changed only by visibility transitions in UserControl_IsVisibleChanged. While it is
        /// false, handlers skip all drawing and blinking pauses, but most handlers still store
        /// their numbers.
        /// </summary>
        public bool bNeedUpdateUI;
        private int CpuTempUpdatedCount;
        private bool alarmConvertOnOf;
        #endregion

        /// <summary>
        /// Builds only the XAML tree; hid and ini stay null, and every other method here
        /// dereferences them.
        /// </summary>
        public AtlasDigital()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Start-up order matters here. hid is assigned inside UsbHidInflow, which has to run
        /// before GetIni. LoadIniSettings fills the threshold box before Init_updateCpuTemp calls
        /// CheckFlash, which keeps non-empty text.
        /// </summary>
        public AtlasDigital(HIDB538II hIDB538, Window win)
        {
            InitializeComponent();
            UsbHidInflow(hIDB538);

            this.ini = hid.GetIni();

            // The blink timer is created but not started; CheckAlarm or CheckFlash starts it when
            // the threshold is met.
            flashTimer = new DispatcherTimer();
            flashTimer.Interval = TimeSpan.FromMilliseconds(380);
            flashTimer.Tick += FlashTimer_Tick;

            LoadIniSettings();
            LoadGpuNameSettings();

            // Each Init method except Init_updateInfo detaches its handler before attaching it, so
            // a repeated call never adds a second subscription.
            Init_updateInfo();
            Init_updateCpuTemp();
            Init_updateGpuName();
            Init_updateGpuTemp();
            Init_updateAMB();
            Init_updateDisplayOff();

            // Blocks the calling thread for one second. The timer's first CheckTemperature then
            // runs at once (due time zero) and then every second.
            System.Threading.Thread.Sleep(1000);
            temperatureCheckTimer = new Timer(CheckTemperature, null, TimeSpan.Zero, TimeSpan.FromSeconds(1));
        }

        /// <summary>
        /// Restores the radio selection from hid.manualUIMode: 1 CPU, 2 GPU, 3 ambient, 0 off, and
        /// any other value CPU. Setting IsChecked in code raises no Click event, so
        /// BtnModeConverter does not run and hid's mode fields stay as they are.
        /// </summary>
        private void _Loaded(object sender, RoutedEventArgs e)
        {
            switch (hid.manualUIMode)
            {
                case 1:
                    cpuMode.IsChecked = true;
                    break;
                case 2:
                    gpuMode.IsChecked = true;
                    break;
                case 3:
                    ambMode.IsChecked = true;
                    break;
                case 0:
                    OffMode.IsChecked = true;
                    break;
                default:
                    cpuMode.IsChecked = true;
                    break;
            }
        }

        /// <summary>
        /// Stores the device and sends it Step(1, 0, 0); the first constructor depends on hid being
        /// set here before it reads the ini.
        /// </summary>
        public void UsbHidInflow(HIDB538II hIDB538)
        {
            hid = hIDB538;
            hid.Step(1, 0, 0);
            Console.WriteLine("UsbHidInflow 000");
        }

        /// <summary>
        /// Standalone constructor. It opens AtlasSettings.ini under the app folder itself instead of
        /// taking the ini file from hid.
        /// </summary>
        public AtlasDigital(HIDB538II hIDB538, Window win, bool b)
        {
            // Unlike the first constructor, this one never calls UsbHidInflow, so no Step(1, 0, 0)
            // is sent; the rest of the start-up sequence matches.
            InitializeComponent();
            hid = hIDB538;

            string iniPath = Path.Combine(AppLocalPaths.BaseFolder, "AtlasSettings.ini");
            this.ini = new HIDB538II.IniFile(iniPath);

            flashTimer = new DispatcherTimer();
            flashTimer.Interval = TimeSpan.FromMilliseconds(380);
            flashTimer.Tick += FlashTimer_Tick;

            LoadIniSettings();
            LoadGpuNameSettings();

            Init_updateInfo();
            Init_updateCpuTemp();
            Init_updateGpuName();
            Init_updateGpuTemp();
            Init_updateAMB();
            Init_updateDisplayOff();

            System.Threading.Thread.Sleep(1000);
            temperatureCheckTimer = new Timer(CheckTemperature, null, TimeSpan.Zero, TimeSpan.FromSeconds(1));
        }

        /// <summary>
        /// ExitControl sets flashTimer to null, so it is rebuilt here with the same 380 ms interval
        /// and handler. Ticks that run while isFlashing is false only hide gwStart.
        /// </summary>
        public void Restart()
        {
            if (flashTimer == null)
            {
                flashTimer = new DispatcherTimer();
                flashTimer.Interval = TimeSpan.FromMilliseconds(380);
                flashTimer.Tick += FlashTimer_Tick;
            }
            flashTimer.Start();
            hid.Start();
        }

        /// <summary>
        /// Stops hid first, then clears bNeedUpdateUI so handlers stop drawing even though they
        /// remain subscribed to hid's events. Disposing the threading Timer does not wait for a
        /// callback already running, and the one-second sleep that follows blocks the caller.
        /// </summary>
        public void ExitControl()
        {
            hid.Stop();

            bNeedUpdateUI = false;
            if (flashTimer != null)
            {
                flashTimer.Stop();
                flashTimer = null;
            }

            if (temperatureCheckTimer != null)
            {
                temperatureCheckTimer.Dispose();
                temperatureCheckTimer = null;
            }

            System.Threading.Thread.Sleep(1000);
        }


        /// <summary>
        /// Runs on a thread-pool thread, so the whole check is marshalled to the UI thread because
        /// it reads TextBoxFlashInputNo and changes gwStart. The alarm flag and threshold are
        /// reread on every tick, so checkbox or ini changes take effect within about a second.
        /// Change_UIMode values match BtnModeConverter: 0 CPU, 1 GPU, 2 ambient, 3 off; other
        /// values do nothing.
        /// </summary>
        private void CheckTemperature(object state)
        {
            try
            {
                this.Dispatcher.Invoke((System.Windows.Forms.MethodInvoker)delegate
                {
                    bool alarmOnOff = ReadAlarmSetting();
                    int threshold = GetUserInputThreshold();

                    if (alarmOnOff)
                    {
                        switch (hid.Change_UIMode)
                        {
                            case 0:
                                CheckTemperatureForMode0(threshold);
                                break;
                            case 1:
                                CheckTemperatureForMode1(threshold);
                                break;
                            case 2:
                                CheckTemperatureForMode2(threshold);
                                break;
                            case 3:
                                CheckTemperatureForMode3(threshold);
                                break;
                        }
                    }
                    else
                    {
                        HandleAlarmsTurnedOff();
                    }
                });
            }
            catch (Exception ex)
            {
                // Exceptions thrown inside the invoked delegate surface here and are only logged,
                // and the timer keeps firing.
                System.Console.WriteLine(OEMManager.Current.APP_NAME + ": " + "IO Exception : " + ex.Message);
            }
        }

        /// <summary>
        /// Convert.ToBoolean accepts "true" or "false" in any case; other text throws
        /// FormatException, which reaches CheckTemperature's catch. An empty entry is rewritten as
        /// "false", and later calls read that value back.
        /// </summary>
        private bool ReadAlarmSetting()
        {
            var alarmOnOff = ini.Read("AtlasSettings", "AlarmOnOf");
            if (string.IsNullOrEmpty(alarmOnOff))
            {
                ini.Write("AtlasSettings", "AlarmOnOf", "false");
            }
            return Convert.ToBoolean(alarmOnOff);
        }

        /// <summary>
        /// Parses the threshold box on every tick, and a changed value is saved and cached in
        /// nAlarmThreshold. Unparsable text returns 0: for example "abc" gives 0, and any reading
        /// of 0 or more then meets the threshold.
        /// </summary>
        private int GetUserInputThreshold()
        {
            if (int.TryParse(TextBoxFlashInputNo.Text, out int threshold))
            {
                if (threshold != nAlarmThreshold)
                {
                    nAlarmThreshold = threshold;
                    ini.Write("AtlasSettings", "DefaultTemperatureThreshold", nAlarmThreshold);
                }
                return threshold;
            }
            return 0;
        }

        /// <summary>
        /// Uses the CPU readings, with the unit picked by Covert_InitC (0 Celsius, 1 Fahrenheit). A
        /// reading equal to the threshold counts: threshold 90 with numValC 90 starts the alarm,
        /// while 89 ends it. Any other Covert_InitC value ends the alarm.
        /// </summary>
        private void CheckTemperatureForMode0(int threshold)
        {
            int numValC = this.numValC;
            int numValF = this.numValF;

            if (hid.Covert_InitC == 0 && numValC >= threshold)
            {
                CheckAlarm();
            }
            else if (hid.Covert_InitC == 1 && numValF >= threshold)
            {
                CheckAlarm();
            }
            else
            {
                HandleAlarmsEnd();
            }
        }
        /// <summary>
        /// Same comparison as mode 0, applied to the GPU readings stored by
        /// GPUTemp_UpdateUISubscribe.
        /// </summary>
        private void CheckTemperatureForMode1(int threshold)
        {
            int gpuNumValC = this.GPUnumValC;
            int gpuNumValF = this.GPUnumValF;

            if (hid.Covert_InitC == 0 && gpuNumValC >= threshold)
            {
                CheckAlarm();
            }
            else if (hid.Covert_InitC == 1 && gpuNumValF >= threshold)
            {
                CheckAlarm();
            }
            else
            {
                HandleAlarmsEnd();
            }
        }

        /// <summary>
        /// AMBnumValF holds the full three-digit number, so it is divided by 10 here: digits 9, 8,
        /// 6 give 986, and 98 is compared. The Celsius value is used as stored.
        /// </summary>
        private void CheckTemperatureForMode2(int threshold)
        {
            int ambNumValC = this.AMBnumValC;
            int ambNumValF = this.AMBnumValF / 10;

            if (hid.Covert_InitC == 0 && ambNumValC >= threshold)
            {
                CheckAlarm();
            }
            else if (hid.Covert_InitC == 1 && ambNumValF >= threshold)
            {
                CheckAlarm();
            }
            else
            {
                HandleAlarmsEnd();
            }
        }

        /// <summary>
        /// Raises both flash flags; the blinking itself is done by FlashTimer_Tick on the UI
        /// thread.
        /// </summary>
        private void CheckAlarm()
        {
            hid.Flashing = 1;
            isFlashing = true;
            flashTimer?.Start();
        }

        /// <summary>
        /// Mode 3 is the off mode set by BtnModeConverter; no comparison is made, so hid.Flashing
        /// and isFlashing keep their previous values.
        /// </summary>
        private void CheckTemperatureForMode3(int threshold)
        {
        }

        /// <summary>
        /// Hides gwStart directly, because the stopped timer will not tick again to hide it.
        /// </summary>
        private void HandleAlarmsEnd()
        {
            hid.Flashing = 0;
            isFlashing = false;

            if (flashTimer != null)
            {
                flashTimer.Stop();
            }

            gwStart.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Path taken when the ini alarm switch is off; it resets the same state as
        /// HandleAlarmsEnd, so a blink in progress ends with gwStart hidden.
        /// </summary>
        private void HandleAlarmsTurnedOff()
        {
            hid.Flashing = 0;
            isFlashing = false;

            if (flashTimer != null)
            {
                flashTimer.Stop();
            }

            gwStart.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Fires every 380 ms while started, so one full hidden-then-visible blink takes 760 ms.
        /// </summary>
        private void FlashTimer_Tick(object sender, EventArgs e)
        {
            if (isFlashing)
            {
                // While the control is not visible, toggling is skipped and currentVisibility is
                // kept, so blinking resumes from the same phase.
                if (!bNeedUpdateUI) return;

                currentVisibility = currentVisibility == Visibility.Hidden ? Visibility.Visible : Visibility.Hidden;
                gwStart.Visibility = currentVisibility;
            }
            else
            {
                gwStart.Visibility = Visibility.Hidden;
            }
        }

        #region ####### UPDATA CPU TMEP #######
        /// <summary>
        /// In Celsius only digit3 and digit4 form numValC: digits 6, 5 give "65" and then 65, while
        /// digit5 is only drawn. The value is stored before the visibility check, so the alarm
        /// keeps working while hidden. Dispatcher.Invoke runs the drawing on the UI thread and
        /// waits for it.
        /// </summary>
        private void CPUTemp_UpdateUISubscribe(byte digit3, byte digit4, byte digit5, byte digit6)
        {
            if (hid.Covert_InitC == 0)
            {
                tempStrC = $"{digit3}{digit4}";
                numValC = Convert.ToInt32(tempStrC);

                if (!bNeedUpdateUI) return;

                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    Img_C.Visibility = Visibility.Visible;
                    Img_cpu.Visibility = Visibility.Visible;
                    Img_gpu.Visibility = Visibility.Hidden;
                    Img_amb.Visibility = Visibility.Hidden;
                    Img_F.Visibility = Visibility.Hidden;
                    Img_num2.Visibility = Visibility.Visible;
                    // Setting radio buttons in code raises no Click event, so incoming readings do
                    // not change hid's mode fields.
                    cpuMode.IsChecked = true;
                    RadioBtnUnit0.IsChecked = true;
                    Alarm_Unit.Text = "°C";
                    UpdateDigitImage(Img_num1, digit3);
                    UpdateDigitImage(Img_num3, digit4);
                    UpdateDigitImage(Img_num4, digit5);
                }));
            }
            else
            {
                // The three digits are joined. A non-zero digit6 keeps the full value, and zero
                // divides it by 10: digits 1, 5, 2 with digit6 1 give 152, while 9, 8, 6 with
                // digit6 0 give 98.
                tempStrF = $"{digit3}{digit4}{digit5}";
                int tempValF = Convert.ToInt32(tempStrF);

                if (digit6 != 0)
                    numValF = tempValF;
                else if (digit6 == 0)
                    numValF = tempValF / 10;


                if (!bNeedUpdateUI) return;

                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    Img_C.Visibility = Visibility.Hidden;
                    Img_F.Visibility = Visibility.Visible;
                    Img_cpu.Visibility = Visibility.Visible;
                    Img_gpu.Visibility = Visibility.Hidden;
                    Img_amb.Visibility = Visibility.Hidden;
                    cpuMode.IsChecked = true;
                    RadioBtnUnit1.IsChecked = true;
                    Alarm_Unit.Text = "°F";

                    // The choice between Img_num1 and Img_num2 follows digit6, the same flag that
                    // decided whether numValF was divided by 10.
                    if (digit6 == 0)
                    {
                        Img_num2.Visibility = Visibility.Visible;
                        Img_num1.Visibility = Visibility.Hidden;
                    }
                    else
                    {
                        Img_num2.Visibility = Visibility.Hidden;
                        Img_num1.Visibility = Visibility.Visible;
                    }

                    UpdateDigitImage(Img_num1, digit3);
                    UpdateDigitImage(Img_num3, digit4);
                    UpdateDigitImage(Img_num4, digit5);
                }));
            }
        }
        #endregion

        #region ####### UPDATA GPU TEMP #######
        /// <summary>
        /// Mirrors the CPU handler using GPUnumValC and GPUnumValF: Celsius digits 7, 2 give 72,
        /// and Fahrenheit follows the same digit6 rule. Unlike the CPU path, the unit radio buttons
        /// are not set here.
        /// </summary>
        private void GPUTemp_UpdateUISubscribe(byte digit3, byte digit4, byte digit5, byte digit6)
        {
            if (hid.Covert_InitC == 0)
            {
                tempStrC = $"{digit3}{digit4}";
                GPUnumValC = Convert.ToInt32(tempStrC);

                if (!bNeedUpdateUI) return;

                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    Img_C.Visibility = Visibility.Visible;
                    Img_gpu.Visibility = Visibility.Visible;
                    Img_cpu.Visibility = Visibility.Hidden;
                    Img_amb.Visibility = Visibility.Hidden;
                    Img_F.Visibility = Visibility.Hidden;
                    Img_num2.Visibility = Visibility.Visible;

                    gpuMode.IsChecked = true;
                    Alarm_Unit.Text = "°C";

                    UpdateDigitImage(Img_num1, digit3);
                    UpdateDigitImage(Img_num3, digit4);
                    UpdateDigitImage(Img_num4, digit5);
                }));
            }
            else
            {
                tempStrF = $"{digit3}{digit4}{digit5}";
                int tempValF = Convert.ToInt32(tempStrF);
                if (digit6 != 0)
                {
                    GPUnumValF = tempValF;
                }
                else
                {
                    GPUnumValF = tempValF / 10;
                }


                if (!bNeedUpdateUI) return;

                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    Img_C.Visibility = Visibility.Hidden;
                    Img_F.Visibility = Visibility.Visible;
                    Img_gpu.Visibility = Visibility.Visible;
                    Img_cpu.Visibility = Visibility.Hidden;
                    Img_amb.Visibility = Visibility.Hidden;
                    gpuMode.IsChecked = true;
                    Alarm_Unit.Text = "°F";

                    if (digit6 != 0)
                    {
                        Img_num2.Visibility = Visibility.Hidden;
                        Img_num1.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        Img_num2.Visibility = Visibility.Visible;
                        Img_num1.Visibility = Visibility.Hidden;
                    }

                    UpdateDigitImage(Img_num1, digit3);
                    UpdateDigitImage(Img_num3, digit4);
                    UpdateDigitImage(Img_num4, digit5);
                }));
            }
        }
        #endregion

        #region ####### UPDATA AMB TEMP #######
        /// <summary>
        /// Has no digit6. In Fahrenheit, AMBnumValF keeps the whole three-digit number, for example
        /// 9, 8, 6 gives 986, and only CheckTemperatureForMode2 divides it by 10.
        /// </summary>
        private void AMBTemp_UpdateUISubscribe(byte digit3, byte digit4, byte digit5)
        {
            if (hid.Covert_InitC == 0)
            {
                tempStrC = $"{digit3}{digit4}";
                AMBnumValC = Convert.ToInt32(tempStrC);

                if (!bNeedUpdateUI) return;

                this.Dispatcher.Invoke(new Action(() =>
                {
                    Img_C.Visibility = Visibility.Visible;
                    Img_amb.Visibility = Visibility.Visible;
                    Img_cpu.Visibility = Visibility.Hidden;
                    Img_gpu.Visibility = Visibility.Hidden;
                    Img_F.Visibility = Visibility.Hidden;
                    Img_num2.Visibility = Visibility.Visible;
                    ambMode.IsChecked = true;
                    RadioBtnUnit0.IsChecked = true;
                    Alarm_Unit.Text = "°C";

                    UpdateDigitImage(Img_num1, digit3);
                    UpdateDigitImage(Img_num3, digit4);
                    UpdateDigitImage(Img_num4, digit5);
                }));
            }
            else
            {
                tempStrF = $"{digit3}{digit4}{digit5}";
                int TempValF = Convert.ToInt32(tempStrF);

                AMBnumValF = TempValF;

                if (!bNeedUpdateUI) return;

                this.Dispatcher.Invoke(new Action(() =>
                {
                    // A value of 999 or more hides Img_num2. Below that, hid.AmbDot decides: 1
                    // shows it, 0 hides it, and any other value leaves it unchanged.
                    if (TempValF >= 999)
                    {
                        Img_num2.Visibility = Visibility.Hidden;
                    }
                    else
                    {
                        if (hid.AmbDot == 1)
                        {
                            Img_num2.Visibility = Visibility.Visible;
                        }

                        if (hid.AmbDot == 0)
                        {
                            Img_num2.Visibility = Visibility.Hidden;
                        }
                    }

                    Img_C.Visibility = Visibility.Hidden;
                    Img_F.Visibility = Visibility.Visible;
                    Img_amb.Visibility = Visibility.Visible;
                    Img_cpu.Visibility = Visibility.Hidden;
                    Img_gpu.Visibility = Visibility.Hidden;
                    ambMode.IsChecked = true;
                    RadioBtnUnit1.IsChecked = true;
                    Alarm_Unit.Text = "°F";

                    UpdateDigitImage(Img_num1, digit3);
                    UpdateDigitImage(Img_num3, digit4);
                    UpdateDigitImage(Img_num4, digit5);
                }));
            }
        }
        #endregion

        #region ####### UPDATA OFF DISPLAY #######
        /// <summary>
        /// Unlike the other handlers, the visibility check comes first, so numValC and numValF are
        /// not refreshed while the control is hidden. It writes the same fields as the CPU handler,
        /// which the mode 0 check reads. Every indicator and digit image is hidden in both units;
        /// only the radio buttons and unit label change.
        /// </summary>
        private void OFF_UpdateUISubscribe(byte digit3, byte digit4, byte digit5)
        {
            if (!bNeedUpdateUI) return;

            if (hid.Covert_InitC == 0)
            {
                tempStrC = $"{digit3}{digit4}";
                numValC = Convert.ToInt32(tempStrC);

                this.Dispatcher.Invoke(new Action(() =>
                {
                    Img_C.Visibility = Visibility.Hidden;
                    Img_amb.Visibility = Visibility.Hidden;
                    Img_cpu.Visibility = Visibility.Hidden;
                    Img_gpu.Visibility = Visibility.Hidden;
                    Img_F.Visibility = Visibility.Hidden;
                    Img_num2.Visibility = Visibility.Hidden;
                    OffMode.IsChecked = true;
                    RadioBtnUnit0.IsChecked = true;
                    Alarm_Unit.Text = "°C";
                    Img_num1.Visibility = Visibility.Hidden;
                    Img_num3.Visibility = Visibility.Hidden;
                    Img_num4.Visibility = Visibility.Hidden;
                }));
            }
            else
            {
                // Stored without the digit6 division used by the CPU handler: digits 9, 8, 6 give
                // 986.
                tempStrF = $"{digit3}{digit4}{digit5}";
                int TempValF = Convert.ToInt32(tempStrF);

                numValF = TempValF;

                this.Dispatcher.Invoke(new Action(() =>
                {
                    // Both branches hide Img_num2, so it ends hidden for any reading.
                    if (TempValF >= 999)
                    {
                        Img_num2.Visibility = Visibility.Hidden;
                    }
                    else
                    {
                        Img_num2.Visibility = Visibility.Hidden;
                    }

                    Img_C.Visibility = Visibility.Hidden;
                    Img_F.Visibility = Visibility.Hidden;
                    Img_amb.Visibility = Visibility.Hidden;
                    Img_cpu.Visibility = Visibility.Hidden;
                    Img_gpu.Visibility = Visibility.Hidden;
                    OffMode.IsChecked = true;
                    RadioBtnUnit1.IsChecked = true;
                    Alarm_Unit.Text = "°F";
                    Img_num1.Visibility = Visibility.Hidden;
                    Img_num3.Visibility = Visibility.Hidden;
                    Img_num4.Visibility = Visibility.Hidden;
                }));
            }
        }
        #endregion

        /// <summary>
        /// CheckSetEvent maps 1 to Celsius (Covert_InitC 0) and 2 to Fahrenheit (1); other values
        /// leave the unit unchanged. These lambdas are attached without a matching detach, so each
        /// call adds another pair of handlers.
        /// </summary>
        private void Init_updateInfo()
        {
            hid.CheckSetEvent += (int Tem) =>
            {

                switch (Tem)
                {
                    case 1:
                        hid.Covert_InitC = 0;
                        break;
                    case 2:
                        hid.Covert_InitC = 1;
                        break;
                }
            };
            hid.LocalizedEvent += (SendTextC, SendTextF) =>
            {
                StrCelsiusText = SendTextC;
                StrFahrenheitText = SendTextF;
            };
        }

        /// <summary>
        /// CheckFlash then sets the starting alarm state from the ini and the threshold box.
        /// </summary>
        private void Init_updateCpuTemp()
        {
            hid.CpuTempUpdated -= CPUTemp_UpdateUISubscribe;
            hid.CpuTempUpdated += CPUTemp_UpdateUISubscribe;

            CheckFlash();
        }

        /// <summary>
        /// Selects hid's GPU index from the ini right after subscribing to name updates.
        /// </summary>
        private void Init_updateGpuName()
        {
            hid.GpuNameUpdated -= GPUName_UpdateUISubscribe;
            hid.GpuNameUpdated += GPUName_UpdateUISubscribe;


            LoadGpuTempIndex();
        }

        private void Init_updateGpuTemp()
        {
            hid.GpuTempUpdated -= GPUTemp_UpdateUISubscribe;
            hid.GpuTempUpdated += GPUTemp_UpdateUISubscribe;
        }

        private void Init_updateAMB()
        {
            hid.AMBUpdated -= AMBTemp_UpdateUISubscribe;
            hid.AMBUpdated += AMBTemp_UpdateUISubscribe;
        }

        private void Init_updateDisplayOff()
        {
            hid.OFFUpdated -= OFF_UpdateUISubscribe;
            hid.OFFUpdated += OFF_UpdateUISubscribe;

        }

        /// <summary>
        /// Runs its body on the UI thread and caches both names so MenuItem_Click_GpuList can match
        /// headers against them. A second name shows the second menu item and zeroes the first
        /// item's bottom margin; an empty second name collapses that item.
        /// </summary>
        private void GPUName_UpdateUISubscribe(string gpuName1, string gpuName2)
        {
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                GpuName1 = gpuName1;
                GpuName2 = gpuName2;

                MenuItem_Gpu1.Header = GpuName1;
                MenuItem_Gpu1.Visibility = Visibility.Visible;

                if (!string.IsNullOrEmpty(GpuName2))
                {
                    MenuItem_Gpu2.Header = GpuName2;
                    MenuItem_Gpu2.Visibility = Visibility.Visible;
                    Thickness currentMargin = MenuItem_Gpu1.Margin;
                    MenuItem_Gpu1.Margin = new Thickness(currentMargin.Left, currentMargin.Top, currentMargin.Right, 0);
                }
                else
                {
                    MenuItem_Gpu2.Visibility = Visibility.Collapsed;
                }

                // Fills the selection only when nothing is shown yet, which happens when
                // LoadGpuNameSettings found no saved card. Setting_GPU_Temp "1" or "2" picks the
                // name, sends the index to hid and saves the card name; any other value leaves the
                // text empty.
                if (string.IsNullOrEmpty(TextBlock_MenuItem_GpuList.Text))
                {
                    var val = ini.Read("AtlasSettings", "Setting_GPU_Temp");

                    if (val == "1")
                    {
                        TextBlock_MenuItem_GpuList.Text = GpuName1;
                        hid.SetGpuName(1);
                        ini.Write("AtlasSettings", "Setting_GPU_Card", GpuName1);
                    }
                    else if (val == "2")
                    {
                        TextBlock_MenuItem_GpuList.Text = GpuName2;
                        hid.SetGpuName(2);
                        ini.Write("AtlasSettings", "Setting_GPU_Card", GpuName2);
                    }
                }
            }));
        }

        /// <summary>
        /// Sets the starting alarm state; it runs from Init_updateCpuTemp after LoadIniSettings has
        /// filled the threshold box, so tmp normally takes that text. If the ini holds no
        /// threshold, the box is set to "90" but tmp stays empty, TryParse fails and the alarm-off
        /// path runs.
        /// </summary>
        private void CheckFlash()
        {
            string tmp = "";

            var iniLoadDefaultNo = ini.Read("AtlasSettings", "DefaultTemperatureThreshold");

            var alarmOnOf = ini.Read("AtlasSettings", "AlarmOnOf");
            if (alarmOnOf == "" || alarmOnOf == null)
            {
                alarmOnOf = "false";
                ini.Write("AtlasSettings", "AlarmOnOf", "false");
            }

            var flashSound = Convert.ToBoolean(alarmOnOf);

            if (!string.IsNullOrEmpty(iniLoadDefaultNo))
            {
                if (TextBoxFlashInputNo.Text == "")
                {
                    TextBoxFlashInputNo.Text = iniLoadDefaultNo;
                    tmp = TextBoxFlashInputNo.Text;
                }
                else
                {
                    tmp = TextBoxFlashInputNo.Text;
                }
            }
            else
            {
                TextBoxFlashInputNo.Text = "90";
            }

            if (flashSound)
            {
                CheckBoxAlarmOnOf.IsChecked = true;

                if (int.TryParse(tmp, out int userInputTemp))
                {
                    if (userInputTemp != nAlarmThreshold)
                    {
                        nAlarmThreshold = userInputTemp;
                        ini.Write("AtlasSettings", "DefaultTemperatureThreshold", nAlarmThreshold);
                    }

                    // The threshold is met when it is at most the current reading. At construction
                    // numValC and numValF are 0 unless a reading has already arrived, so a
                    // positive threshold lands in the off branch.
                    if (hid.Covert_InitC == 0 && userInputTemp <= this.numValC)
                    {
                        hid.Flashing = 1;
                        isFlashing = true;
                        flashTimer?.Start();
                    }
                    else if (hid.Covert_InitC == 1 && userInputTemp <= this.numValF)
                    {
                        hid.Flashing = 1;
                        isFlashing = true;
                        flashTimer?.Start();
                    }
                    else
                    {
                        hid.Flashing = 0;
                        isFlashing = false;
                        if (flashTimer != null)
                        {
                            flashTimer.Stop();
                        }

                        gwStart.Visibility = Visibility.Hidden;

                        ShowTemperatureIndicators();
                    }
                }
                else
                {
                    hid.Flashing = 0;
                    isFlashing = false;
                    if (flashTimer != null)
                    {
                        flashTimer.Stop();
                    }

                    gwStart.Visibility = Visibility.Hidden;

                    ShowTemperatureIndicators();
                }
            }
            else
            {
                hid.Flashing = 0;
                isFlashing = false;
                CheckBoxAlarmOnOf.IsChecked = false;
                if (flashTimer != null)
                {
                    flashTimer.Stop();
                }

                gwStart.Visibility = Visibility.Hidden;

                ShowTemperatureIndicators();
            }
        }

        /// <summary>
        /// Celsius shows all four digit images and Fahrenheit hides Img_num2; any other
        /// Covert_InitC value leaves them unchanged.
        /// </summary>
        private void ShowTemperatureIndicators()
        {
            if (hid.Covert_InitC == 0)
            {
                Img_num1.Visibility = Visibility.Visible;
                Img_num2.Visibility = Visibility.Visible;
                Img_num3.Visibility = Visibility.Visible;
                Img_num4.Visibility = Visibility.Visible;
            }
            else if (hid.Covert_InitC == 1)
            {
                Img_num1.Visibility = Visibility.Visible;
                Img_num2.Visibility = Visibility.Hidden;
                Img_num3.Visibility = Visibility.Visible;
                Img_num4.Visibility = Visibility.Visible;
            }
        }


        /// <summary>
        /// Makes Img_num1, Img_num3 and Img_num4 visible on every call, overriding visibility the
        /// caller set for those three just before. A byte is never negative, so the check only
        /// rejects values above 9, which leave the source unchanged. For example, 7 loads
        /// /Img/DigitalDisplay/7.png as a relative URI.
        /// </summary>
        private void UpdateDigitImage(Image img, byte value)
        {
            Img_num1.Visibility = Visibility.Visible;
            Img_num3.Visibility = Visibility.Visible;
            Img_num4.Visibility = Visibility.Visible;

            if (value >= 0 && value <= 9)
            {
                string imagePath = $"/Img/DigitalDisplay/{value}.png";
                img.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(imagePath, UriKind.Relative));
            }
        }
        #region ####### TextBox #######


        /// <summary>
        /// Arms Flash_KeyDown so the next PreviewTextInput commits the box's text as the new
        /// threshold.
        /// </summary>
        private void TextBoxFlashInputNo_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                Flash_KeyDown = true;
            }
        }

        /// <summary>
        /// PreviewTextInput fires before the input is added, so Text still holds the value without
        /// the new character. The flag is cleared after any input, so later keystrokes do not
        /// commit. A parse failure is caught by the inner catch and logged before anything is
        /// written, leaving the ini and nAlarmThreshold unchanged.
        /// </summary>
        private void PreviewTextInput_TextBox_Flash(object sender, TextCompositionEventArgs e)
        {
            if (Flash_KeyDown == true)
            {
                try
                {
                    string temp = ((TextBox)sender).Text;
                    ((TextBox)sender).Tag = temp;

                    try
                    {
                        TextFlashInputNo = Convert.ToInt32(temp);

                        ini.Write("AtlasSettings", "DefaultTemperatureThreshold", temp);
                        // Because the value is cached after saving, GetUserInputThreshold sees no
                        // change on the next tick and does not write it again.
                        nAlarmThreshold = TextFlashInputNo;
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(OEMManager.Current.APP_NAME + ": " + "PreviewTextInput_TextBox_Flash Error: " + ex.Message);
                    }
                }
                catch
                {
                    if (((TextBox)sender).Tag.ToString().Length == 0)
                    {
                        ((TextBox)sender).Text = "";
                    }
                }
            }

            Flash_KeyDown = false;
        }
        #endregion
        /// <summary>
        /// CheckTemperature picks up the written value on its next tick. A null IsChecked from a
        /// three-state box is treated as off and set to false.
        /// </summary>
        private void CheckBox_Click_AlarmOnOf(object sender, RoutedEventArgs e)
        {
            if (CheckBoxAlarmOnOf.IsChecked == true)
            {
                ini.Write("AtlasSettings", "AlarmOnOf", "true");
            }
            else
            {
                CheckBoxAlarmOnOf.IsChecked = false;
                ini.Write("AtlasSettings", "AlarmOnOf", "false");
            }
        }
        private void RadioBtn_Click_C(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// The button's Tag is converted with Convert.ToInt32; tags 0 to 3 select CPU, GPU, ambient
        /// and off.
        /// </summary>
        private void RadioBtn_Click_Mode(object sender, RoutedEventArgs e)
        {
            BtnModeConverter(Convert.ToInt32(((RadioButton)sender).Tag));
        }

        /// <summary>
        /// Maps btn to Setting_Mod/Change_UIMode/manualUIMode as 0 → 1/0/1 CPU, 1 → 2/1/2 GPU, 2 →
        /// 3/2/3 ambient and 3 → 0/3/0 off. Change_UIMode picks the check in CheckTemperature, and
        /// _Loaded restores the radio selection from manualUIMode. isChangeMode is set for any btn,
        /// and other values change nothing except hiding gwStart.
        /// </summary>
        private void BtnModeConverter(int btn)
        {
            hid.isChangeMode = true;
            if (btn == 0)
            {
                //현재 동작 모드와 숫자 모드 같이 맞추기
                hid.Setting_Mod = 1;
                hid.Change_UIMode = 0;

                Img_cpu.Visibility = Visibility.Visible;
                Img_gpu.Visibility = Visibility.Hidden;
                Img_amb.Visibility = Visibility.Hidden;
                hid.manualUIMode = 1;

                if (hid.Covert_InitC == 0)
                {
                    Img_C.Visibility = Visibility.Visible;
                    Img_num2.Visibility = Visibility.Visible;
                    Img_F.Visibility = Visibility.Hidden;
                }
                else if (hid.Covert_InitC == 1)
                {
                    Img_F.Visibility = Visibility.Visible;
                    Img_C.Visibility = Visibility.Hidden;
                    Img_num2.Visibility = Visibility.Hidden;
                }

                Img_num1.Visibility = Visibility.Visible;
                Img_num3.Visibility = Visibility.Visible;
                Img_num4.Visibility = Visibility.Visible;
            }
            else if (btn == 1)
            {
                hid.Setting_Mod = 2;
                hid.Change_UIMode = 1;

                Img_cpu.Visibility = Visibility.Hidden;
                Img_gpu.Visibility = Visibility.Visible;
                Img_amb.Visibility = Visibility.Hidden;
                hid.manualUIMode = 2;

                if (hid.Covert_InitC == 0)
                {
                    Img_C.Visibility = Visibility.Visible;
                    Img_num2.Visibility = Visibility.Visible;
                    Img_F.Visibility = Visibility.Hidden;
                    Img_num1.Visibility = Visibility.Visible;
                    Img_num3.Visibility = Visibility.Visible;
                    Img_num4.Visibility = Visibility.Visible;
                }
                else if (hid.Covert_InitC == 1)
                {
                    Img_F.Visibility = Visibility.Visible;
                    Img_C.Visibility = Visibility.Hidden;
                    Img_num2.Visibility = Visibility.Hidden;
                    Img_num1.Visibility = Visibility.Visible;
                    Img_num3.Visibility = Visibility.Visible;
                    Img_num4.Visibility = Visibility.Visible;
                }
            }
            else if (btn == 2)
            {
                hid.Setting_Mod = 3;
                hid.Change_UIMode = 2;

                Img_cpu.Visibility = Visibility.Hidden;
                Img_gpu.Visibility = Visibility.Hidden;
                Img_amb.Visibility = Visibility.Visible;
                hid.manualUIMode = 3;

                if (hid.Covert_InitC == 0)
                {
                    Img_C.Visibility = Visibility.Visible;
                    Img_F.Visibility = Visibility.Hidden;
                }
                else if (hid.Covert_InitC == 1)
                {
                    Img_F.Visibility = Visibility.Visible;
                    Img_C.Visibility = Visibility.Hidden;
                }

                Img_num1.Visibility = Visibility.Visible;
                Img_num3.Visibility = Visibility.Visible;
                Img_num4.Visibility = Visibility.Visible;     
                
            }
            else if (btn == 3)
            {
                hid.Setting_Mod = 0;
                hid.Change_UIMode = 3;

                Img_cpu.Visibility = Visibility.Hidden;
                Img_gpu.Visibility = Visibility.Hidden;
                Img_amb.Visibility = Visibility.Hidden;
                hid.manualUIMode = 0;

                if (hid.Covert_InitC == 0)
                {
                    Img_C.Visibility = Visibility.Hidden;
                    Img_num2.Visibility = Visibility.Hidden;
                    Img_F.Visibility = Visibility.Hidden;
                }
                else if (hid.Covert_InitC == 1)
                {
                    Img_F.Visibility = Visibility.Hidden;
                    Img_C.Visibility = Visibility.Hidden;
                    Img_num2.Visibility = Visibility.Hidden;
                }

                Img_num1.Visibility = Visibility.Hidden;
                Img_num3.Visibility = Visibility.Hidden;
                Img_num4.Visibility = Visibility.Hidden;

            }

            // isFlashing is not touched, so if the alarm is still on the blink resumes on the next
            // tick; the next CheckTemperature then re-evaluates it for the new mode.
            gwStart.Visibility = System.Windows.Visibility.Hidden;
        }


        #region ####### INI LOAD #######
        /// <summary>
        /// Anything in AlarmOnOf other than "true" (any case) is rewritten as "false", so later
        /// Convert.ToBoolean reads get valid text. A missing or non-integer threshold becomes 90 in
        /// the field, the box and the ini; "85" sets both the field and the box to 85.
        /// </summary>
        private void LoadIniSettings()
        {
            var alarmOnOf = ini.Read("AtlasSettings", "AlarmOnOf");
            if (string.IsNullOrEmpty(alarmOnOf) || alarmOnOf.ToLower() != "true")
            {
                alarmOnOf = "false";
                ini.Write("AtlasSettings", "AlarmOnOf", "false");
            }
            alarmConvertOnOf = Convert.ToBoolean(alarmOnOf);

            var defaultThreshold = ini.Read("AtlasSettings", "DefaultTemperatureThreshold");
            if (!string.IsNullOrEmpty(defaultThreshold) && int.TryParse(defaultThreshold, out int threshold))
            {
                nAlarmThreshold = threshold;
                TextBoxFlashInputNo.Text = defaultThreshold;
            }
            else
            {
                nAlarmThreshold = 90;
                TextBoxFlashInputNo.Text = "90";
                ini.Write("AtlasSettings", "DefaultTemperatureThreshold", 90);
            }

        }
        #endregion
        /// <summary>
        /// A saved card name is shown in the menu text. An empty entry falls back to GpuName1,
        /// which only GPUName_UpdateUISubscribe sets, and that handler is subscribed afterwards. At
        /// construction the null branch therefore logs, the text stays empty, and
        /// GPUName_UpdateUISubscribe fills it later.
        /// </summary>
        private void LoadGpuNameSettings()
        {
            var gpuName = ini.Read("AtlasSettings", "Setting_GPU_Card");
            if (string.IsNullOrEmpty(gpuName))
            {
                if (GpuName1 != null)
                {
                    gpuName = GpuName1;
                    ini.Write("AtlasSettings", "Setting_GPU_Card", gpuName);
                }
                else
                {
                    Console.WriteLine(OEMManager.Current.APP_NAME + ": " + "LoadGpuNameSettings GpuName1 is null");
                }
            }
            else
            {
                TextBlock_MenuItem_GpuList.Text = gpuName;
            }

            Console.WriteLine(OEMManager.Current.APP_NAME + ": " + "LoadGpuNameSettings GPU Name : {0}", TextBlock_MenuItem_GpuList.Text);
        }

        /// <summary>
        /// Only false-to-true and true-to-false transitions change the flag. bNeedUpdateUI starts
        /// false, so nothing is drawn until the control is first shown.
        /// </summary>
        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            System.Console.WriteLine(string.Format("{0}: AtlasDigital: VisibleChanged {1} -> {2}", OEMManager.Current.APP_NAME, e.OldValue, e.NewValue), (bool)e.OldValue, (bool)e.NewValue);
            bool oldValue = (bool)e.OldValue;
            bool newValue = (bool)e.NewValue;

            if (oldValue == false && newValue == true)
            {
                bNeedUpdateUI = true;
            }
            else if (oldValue == true && newValue == false)
            {
                bNeedUpdateUI = false;
            }
        }

        private void GpuCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        /// <summary>
        /// The header is compared with the cached names, and the first branch wins if both names
        /// are equal. A header matching neither name changes only the displayed text, and
        /// GetGpuData is called in every case.
        /// </summary>
        private void MenuItem_Click_GpuList(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem menuItem)
            {
                string selectedOption = menuItem.Header.ToString();
                TextBlock_MenuItem_GpuList.Text = selectedOption;

                if (selectedOption == GpuName1)
                {
                    hid.SetGpuName(1);
                    ini.Write("AtlasSettings", "Setting_GPU_Card", selectedOption);
                    ini.Write("AtlasSettings", "Setting_GPU_Temp", "1");
                }
                else if (selectedOption == GpuName2)
                {
                    hid.SetGpuName(2);
                    ini.Write("AtlasSettings", "Setting_GPU_Card", selectedOption);
                    ini.Write("AtlasSettings", "Setting_GPU_Temp", "2");
                }
                hid.GetGpuData();
            }
        }

        /// <summary>
        /// A missing value is saved as "1" and selects GPU 1. "1" selects GPU 1, and any other
        /// text, including "2", selects GPU 2.
        /// </summary>
        private void LoadGpuTempIndex()
        {
            var gpu1V = ini.Read("AtlasSettings", "Setting_GPU_Temp");
            if (string.IsNullOrEmpty(gpu1V))
            {
                ini.Write("AtlasSettings", "Setting_GPU_Temp", "1");
                hid.SetGpuName(1);
            }
            else
            {
                if (gpu1V == "1")
                {
                    hid.SetGpuName(1);
                }
                else
                {
                    hid.SetGpuName(2);
                }
            }
        }

    }
}
