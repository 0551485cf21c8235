/*
 * Shows a four-position digital readout of CPU temperature or fan speed reported by an HIDB53CII
 * device, and blinks an alarm when the temperature reaches a user threshold. The device raises
 * CpuTempUpdated and FanRpmUpdated with digit bytes. The handlers store the numeric reading in
 * numValC or numValF and, while the control is visible, put digit images on the UI thread. A
 * one-second thread-pool timer runs CheckTemperature, which compares the reading with the
 * threshold text box and starts or stops a 380 ms DispatcherTimer that blinks gwStart. Shared mode
 * lives on the device object (Change_UIMode 0 requests CPU data, 1 fan data; Covert_InitC 1 labels
 * readings °F), the alarm settings persist in ChioneSettings.ini, and ExitControl must be called
 * to release both timers.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

using SELLANOR.Lang;

namespace SELLANOR.Page.ChioneDigitalDisplay
{
    /// <summary>
    /// ChioneDigital.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class ChioneDigital : System.Windows.Controls.UserControl
    {
        Main window;

        public string strFWVersion_AP = "1.0";
        /// <summary>
        /// Thread-pool timer created in the constructor that calls CheckTemperature every second,
        /// starting immediately; ExitControl disposes it.
        /// </summary>
        private System.Threading.Timer temperatureCheckTimer;
        /// <summary>
        /// Last threshold CheckFlash has written to the INI file; it is compared with the text box
        /// so the file is rewritten only when the number changes.
        /// </summary>
        int nAlarmThreshold = 90;
        HIDB53CII.IniFile ini;
        HIDB53CII hid;
        /// <summary>
        /// Gates every UI update from device events and blink ticks; UserControl_IsVisibleChanged
        /// sets it on a hidden-to-visible transition and clears it on the reverse, and ExitControl
        /// clears it.
        /// </summary>
        public bool bNeedUpdateUI = false;
        int CpuTempUpdatedCount = 0;
        int FanRpmUpdatedCount = 0;

        /// <summary>
        /// Alarm enabled flag, loaded from the AlarmOnOf key and changed by the check box; while
        /// false, every CheckTemperature tick calls HandleAlarmOff.
        /// </summary>
        bool alarmConvertOnOf = false;

        /// <summary>
        /// Current blink state of gwStart; its default is Visibility.Visible, so the first tick
        /// after flashing starts hides it.
        /// </summary>
        Visibility currentVisibility;

        string tempStrC = "";
        string tempStrF = "";

        /// <summary>
        /// Localized unit labels taken at construction and replaced whenever the device raises
        /// LocalizedEvent.
        /// </summary>
        string StrCelsiusText = LanguageManager.Instance.GetLocalizedString("CelsiusText");
        string StrFahrenheitText = LanguageManager.Instance.GetLocalizedString("FahrenheitText");

        int digitValue = 0;
        bool isFlashing = false;

        /// <summary>
        /// Blink timer running on the dispatcher thread; ExitControl sets it to null, so
        /// StartFlashing and StopFlashing check for null before using it.
        /// </summary>
        public System.Windows.Threading.DispatcherTimer flashTimer;

        string chioneE4SettingsDefault = "";
        string alarmOnOfString = "";

        public ChioneDigital(HIDB53CII hIDB53C, Window win)
        {
            InitializeComponent();
            window = (Main)win;
            this._Title.Text = GallaRo.OEMManager.Current.OEM_ID == 0 ? "CHIONE Digital Display" : "ICEROCK EL Digital Display";

            hid = hIDB53C;
            // Construct the full path to ChioneSettings.ini
            string iniFilePath = Path.Combine(GallaRo.AppLocalPaths.BaseFolder, "ChioneSettings.ini");
            ini = new HIDB53CII.IniFile(iniFilePath);
            flashTimer = new DispatcherTimer();
            // Each tick flips gwStart once, so a full on-off blink takes 760 ms.
            flashTimer.Interval = System.TimeSpan.FromMilliseconds(380);
            flashTimer.Tick += FlashTimer_Tick;

            // Settings load before the timers start, so the first CheckTemperature tick already
            // sees the stored alarm flag and threshold text.
            LoadIniSettings();
            Init_updateCpuTemp();
            Init_updateFanRpm();
            // Must follow the ini setup and LoadIniSettings, because the Celsius, CPU-mode branch
            // calls CheckFlash, which reads the threshold text box and can write the INI file.
            Init_TempConvert(hid.Covert_InitC);
            temperatureCheckTimer = new System.Threading.Timer(CheckTemperature, null, TimeSpan.Zero, TimeSpan.FromSeconds(1));
        }

        /// <summary>
        /// Stops UI updates and releases both timers. Timer.Dispose() without a wait handle does
        /// not wait for a callback already running, so a CheckTemperature call can still arrive
        /// while the calling thread sleeps for one second.
        /// </summary>
        public void ExitControl()
        {
            bNeedUpdateUI = false;
            if (flashTimer != null)
            {
                this.flashTimer.Stop();
                this.flashTimer = null;
            }
            if (temperatureCheckTimer != null)
            {
                this.temperatureCheckTimer.Dispose();
                this.temperatureCheckTimer = null;
            }
            System.Threading.Thread.Sleep(1000);
        }

        void RadioBtn_Click_C(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Sets the initial image visibility for the current unit and mode. The CpuTempUpdated
        /// handler is removed before it is added, so calling this again never leaves two
        /// subscriptions. The argument is not read; the method reads hid.Covert_InitC directly.
        /// </summary>
        void Init_TempConvert(int sw)
        {
            hid.CpuTempUpdated -= CPUTemp_UpdateUISubscribe;

            if (hid.Covert_InitC == 0)
            {
                Img_num2.Visibility = System.Windows.Visibility.Visible;
                if (hid.Change_UIMode == 0)
                {
                    Img_fan.Visibility = System.Windows.Visibility.Hidden;
                    Img_RPM.Visibility = System.Windows.Visibility.Hidden;
                    CheckFlash();
                }
                else if (hid.Change_UIMode == 1) //CPU Color
                {
                    Img_num2.Visibility = System.Windows.Visibility.Hidden;
                    Img_RPM.Visibility = System.Windows.Visibility.Visible;
                }

            }
            else if (hid.Covert_InitC == 1)
            {
                Img_num2.Visibility = System.Windows.Visibility.Hidden;

                if (hid.Change_UIMode == 0) //flash UI
                {
                    Img_C.Visibility = System.Windows.Visibility.Hidden;
                    Img_F.Visibility = System.Windows.Visibility.Visible;

                    Img_fan.Visibility = System.Windows.Visibility.Hidden;
                    Img_RPM.Visibility = System.Windows.Visibility.Hidden;
                }
                else if (hid.Change_UIMode == 1) //CPU Color UI
                {
                    Img_F.Visibility = System.Windows.Visibility.Hidden;
                    Img_C.Visibility = System.Windows.Visibility.Hidden;
                    Img_num2.Visibility = System.Windows.Visibility.Hidden;

                    Img_RPM.Visibility = System.Windows.Visibility.Visible;
                }
            }

            hid.CpuTempUpdated += CPUTemp_UpdateUISubscribe;
        }
        //CPU UI 업데이트 자리
        void CPUTemp_UpdateUISubscribe(byte digit3, byte digit4, byte digit5, byte digit6)
        {//mode setting
            if (hid.Covert_InitC == 0)
            {
                // A leading byte of 0 or 32 means the leftmost position is blank, leaving a
                // two-digit reading.
                if (digit3 != 0 && digit3 != 32)
                {
                    tempStrC = $"{digit3}{digit4}{digit5}";
                }
                else
                {
                    tempStrC = $"{digit4}{digit5}";
                }

                numValC = Convert.ToInt32(tempStrC);
                
            if (!bNeedUpdateUI)
                return;

                // Dispatcher.Invoke runs synchronously, so the raising thread waits until the
                // images are updated; image sources and visibility may only be set on the UI
                // thread.
                this.Dispatcher.Invoke(new Action(() =>
                { //Flash UI

                    Img_cpu.Visibility = System.Windows.Visibility.Visible;

                    if (hid.Change_UIMode == 0)
                    {
                        Img_C.Visibility = System.Windows.Visibility.Visible;
                        Img_F.Visibility = System.Windows.Visibility.Hidden;
                    }
                    else if (hid.Change_UIMode == 1)
                    {
                        Img_C.Visibility = System.Windows.Visibility.Hidden;
                        Img_F.Visibility = System.Windows.Visibility.Hidden;
                    }

                    Img_num2.Visibility = System.Windows.Visibility.Visible;
                    cpuMode.IsChecked = true;

                    Alarm_Unit.Text = $"°C";

                    // Same blank-leading-position rule as above: Img_num0 is hidden and only the
                    // last three positions get new images.
                    if (digit3 == 32 || digit3 == 0)
                    {
                        Img_num0.Visibility = System.Windows.Visibility.Hidden;
                        UpdateDigitImage(Img_num1, digit4);
                        UpdateDigitImage(Img_num3, digit5);
                        UpdateDigitImage(Img_num4, digit6);
                    }

                    else
                    {
                        Img_num0.Visibility = System.Windows.Visibility.Visible;

                        UpdateDigitImage(Img_num0, digit3);
                        UpdateDigitImage(Img_num1, digit4);
                        UpdateDigitImage(Img_num3, digit5);
                        UpdateDigitImage(Img_num4, digit6);
                    }
                }));
            }


            else if (hid.Covert_InitC == 1)// F convert
            {
                // Three leading digits are concatenated, so (1,7,6) gives 176; a blank leading
                // position (0 or 32) leaves only digit4 and digit5.
                tempStrF = (digit3 != 0 && digit3 != 32) ? $"{digit3}{digit4}{digit5}" : $"{digit4}{digit5}";
                numValF = Convert.ToInt32(tempStrF);

                
                
                if (!bNeedUpdateUI)
                    return;
                this.Dispatcher.Invoke(new Action(() =>
                {


                    // A blank leading position hides Img_num0. numValF was built from two digits
                    // in that case, so the modulo leaves the value as it is (45 stays 45).
                    if (digit3 == 32 || digit3 == 0)
                    {
                        Img_num0.Visibility = System.Windows.Visibility.Hidden;
                        numValF = numValF % 100;
                        UpdateDigitImage(Img_num1, digit4);
                        UpdateDigitImage(Img_num3, digit5);
                        UpdateDigitImage(Img_num4, digit6);
                    }
                    else
                    {
                        Img_num0.Visibility = System.Windows.Visibility.Visible;//번호 3자리일경우 4번째 숫자 

                        UpdateDigitImage(Img_num0, digit3);
                        UpdateDigitImage(Img_num1, digit4);
                        UpdateDigitImage(Img_num3, digit5);
                        UpdateDigitImage(Img_num4, digit6);



                    }

                    // In Fahrenheit the unit images are set after the digits, while the Celsius
                    // branch sets them before; both end with Img_num2 visible and the CPU radio
                    // button checked.
                    Img_num2.Visibility = System.Windows.Visibility.Visible;

                    if (hid.Change_UIMode == 0)
                    { //Flash UI
                        Img_C.Visibility = System.Windows.Visibility.Hidden;
                        Img_F.Visibility = System.Windows.Visibility.Visible;

                    }
                    else if (hid.Change_UIMode == 1)
                    {//CPU Color UI
                        Img_C.Visibility = System.Windows.Visibility.Hidden;
                        Img_F.Visibility = System.Windows.Visibility.Hidden;
                    }

                    Img_cpu.Visibility = System.Windows.Visibility.Visible;
                    cpuMode.IsChecked = true;

                    Alarm_Unit.Text = $"°F";
                }));
                
            }
        }



        /// <summary>
        /// Each mode radio button's Tag holds its mode number, and Convert.ToInt32 turns it into
        /// the value BtnModeConverter expects.
        /// </summary>
        private void RadioBtn_Click_Mode(object sender, RoutedEventArgs e)
        {
            System.Windows.Controls.RadioButton sb = (System.Windows.Controls.RadioButton)sender;
            
            BtnModeConverter(Convert.ToInt32(sb.Tag));
        }

        /// <summary>
        /// Switches the device between temperature (0) and fan speed (1). It sets Change_UIMode
        /// first, then updates the icons, then calls ResetNumber and asks the device for the
        /// matching data. Any other value leaves everything unchanged.
        /// </summary>
        void BtnModeConverter(int btn)
        {
            if (btn == 0)
            {
                hid.Change_UIMode = 0;

                Img_cpu.Visibility = System.Windows.Visibility.Visible;
                Img_fan.Visibility = System.Windows.Visibility.Hidden;
                Img_RPM.Visibility = System.Windows.Visibility.Hidden;
                hid.ResetNumber();
                hid.GetCPUdata();
                gwStart.Visibility = System.Windows.Visibility.Collapsed;

                if (hid.Covert_InitC == 0)
                {
                    Img_C.Visibility = System.Windows.Visibility.Visible;
                    Img_num2.Visibility = System.Windows.Visibility.Visible;
                    Img_F.Visibility = System.Windows.Visibility.Hidden;
                }
                else if (hid.Covert_InitC == 1)
                {
                    Img_F.Visibility = System.Windows.Visibility.Visible;
                    Img_C.Visibility = System.Windows.Visibility.Hidden;
                    Img_num2.Visibility = System.Windows.Visibility.Visible;
                }
            }
            else if (btn == 1)
            {
                hid.Change_UIMode = 1;
                // Fan mode clears the flash state on both the control and the device, because the
                // temperature alarm applies only to mode 0.
                isFlashing = false;
                hid.Flashing = 0;

                Img_cpu.Visibility = System.Windows.Visibility.Hidden;
                Img_fan.Visibility = System.Windows.Visibility.Visible;
                Img_RPM.Visibility = System.Windows.Visibility.Visible;
                Img_F.Visibility = System.Windows.Visibility.Hidden;
                Img_C.Visibility = System.Windows.Visibility.Hidden;

                gwStart.Visibility = System.Windows.Visibility.Collapsed;

                hid.ResetNumber();
                hid.GetFanData();

            }

        }

        //FAN 업데이트 자리
        void FANRpm_UpdateUISubscribe(byte digit3, byte digit4, byte digit5, byte digit6)
        {
            if (!bNeedUpdateUI)
                return;
            this.Dispatcher.Invoke(new Action(() =>
            {
                if (digit3 == 0)
                {
                    Img_num0.Visibility = System.Windows.Visibility.Hidden;
                }
                else
                {
                    Img_num0.Visibility = System.Windows.Visibility.Visible;
                }

                Img_num2.Visibility = System.Windows.Visibility.Hidden;
                Img_RPM.Visibility = System.Windows.Visibility.Visible;
                Img_fan.Visibility = System.Windows.Visibility.Visible;
                fanMode.IsChecked = true;

                if (digit3 == 0)
                {
                    UpdateDigitImage(Img_num1, digit4);
                    UpdateDigitImage(Img_num3, digit5);
                    UpdateDigitImage(Img_num4, digit6);

                }
                else
                {
                    UpdateDigitImage(Img_num0, digit3);
                    UpdateDigitImage(Img_num1, digit4);
                    UpdateDigitImage(Img_num3, digit5);
                    UpdateDigitImage(Img_num4, digit6);

                }
            }));
        }

        /// <summary>
        /// Hooks two device events with anonymous handlers that cannot be removed later; it is
        /// called once, from the constructor.
        /// </summary>
        void Init_updateCpuTemp()
        {
            hid.CheckSetEvent += (int Tem) =>
            {
                // Code 1 selects Celsius (Covert_InitC 0) and code 2 selects Fahrenheit
                // (Covert_InitC 1); any other code changes nothing.
                switch (Tem)
                {
                    case 1:
                        hid.Covert_InitC = 0;

                        break;

                    case 2:
                        hid.Covert_InitC = 1;
                        break;

                    default:
                        break;

                }

            };

            hid.LocalizedEvent += (SendTextC, SendTextF) =>
            {
                StrCelsiusText = SendTextC;
                StrFahrenheitText = SendTextF;
            };


        }


        //CPU Show function
        void UpdateDigitImage(Image img, byte value)
        {

            // A byte is never negative, so only values above 9 are rejected, and they keep the
            // previous image. For example, 7 loads "/Img/DigitalDisplay/7.png" as an
            // application-relative URI. Must run on the UI thread.
            if (value >= 0 && value <= 9)
            {
                string imagePath = $"/Img/DigitalDisplay/{value}.png";
                img.Source = new BitmapImage(new Uri(imagePath, UriKind.Relative));
            }
        }
        /// <summary>
        /// Updates only the last three positions and leaves Img_num0 unchanged; the cdigit3
        /// argument is ignored.
        /// </summary>
        void UpdateDigitImages(byte cdigit3, byte cdigit4, byte cdigit5, byte cdigit6)
        {
            // UI 스레드에서 실행되도록 Dispatcher를 사용합니다.
            Dispatcher.Invoke(() =>
            {

                Img_RPM.Visibility = System.Windows.Visibility.Visible;
                Img_fan.Visibility = System.Windows.Visibility.Visible;
                fanMode.IsChecked = true;

                UpdateDigitImage(Img_num1, cdigit4);
                UpdateDigitImage(Img_num3, cdigit5);
                UpdateDigitImage(Img_num4, cdigit6);

            });
        }

        /// <summary>
        /// The handler is removed before it is added, so the fan handler is subscribed at most
        /// once.
        /// </summary>
        void Init_updateFanRpm()
        {
            hid.FanRpmUpdated -= FANRpm_UpdateUISubscribe;
            hid.FanRpmUpdated += FANRpm_UpdateUISubscribe;
        }
        /// <summary>
        /// Only an AlarmOnOf value of "true" in any letter case turns the alarm on. An empty,
        /// "false" or other value is stored back as "false". A missing threshold is written as 90
        /// and shown in the text box. A stored threshold is copied into the text box only while the
        /// box is empty.
        /// </summary>
        void LoadIniSettings()
        {
            // Load alarmOnOfString from INI file
            alarmOnOfString = ini.Read("ChioneSettings", "AlarmOnOf");

            if (!string.IsNullOrEmpty(alarmOnOfString) && alarmOnOfString.Equals("true", StringComparison.OrdinalIgnoreCase))
            {
                alarmConvertOnOf = Convert.ToBoolean(alarmOnOfString);
            }
            else
            {
                alarmConvertOnOf = false;
                alarmOnOfString = "false";
                ini.Write("ChioneSettings", "AlarmOnOf", "false");
            }

            if (alarmConvertOnOf == true)
            {
                CheckBoxAlarmOnOf.IsChecked = true;
            }
            else
            {
                CheckBoxAlarmOnOf.IsChecked = false;
            }
            // Load ChioneE4SettingsDefault from INI file
            chioneE4SettingsDefault = ini.Read("ChioneSettings", "DefaultTemperatureThreshold");

            // Check if ChioneE4SettingsDefault is null or empty
            if (string.IsNullOrEmpty(chioneE4SettingsDefault))
            {
                // If it's null or empty, set it to 90  
                nAlarmThreshold = 90;
                ini.Write("ChioneSettings", "DefaultTemperatureThreshold", 90);
                chioneE4SettingsDefault = "90";
                TextBoxFlashInputNo.Text = chioneE4SettingsDefault;
            }

            // Set the TextBox value if it's not set from INI file
            if (string.IsNullOrWhiteSpace(TextBoxFlashInputNo.Text))
            {
                TextBoxFlashInputNo.Text = chioneE4SettingsDefault;
            }
        }

        private void InitializeSettings()
        {
            LoadIniSettings();
        }

        /// <summary>
        /// Rereads the threshold text on every call, saves it to the INI file when it differs from
        /// nAlarmThreshold, and then decides whether to blink. Non-numeric text and a disabled
        /// alarm both stop flashing.
        /// </summary>
        private void CheckFlash()
        {
            if (alarmConvertOnOf == true)
            {
                int inputTemperature;

                if (int.TryParse(TextBoxFlashInputNo.Text, out inputTemperature))
                {
                    // Check if the TextBox value has changed
                    if (inputTemperature != nAlarmThreshold)
                    {
                        nAlarmThreshold = inputTemperature;
                        ini.Write("ChioneSettings", "DefaultTemperatureThreshold", nAlarmThreshold);
                    }

                    if (hid.Change_UIMode == 0)
                    {
                        CheckTemperatureForMode0(inputTemperature);
                    }



                    else if (hid.Change_UIMode == 1)
                    {
                        CheckTemperatureForMode1(inputTemperature);
                    }
                }

                else
                {
                    HandleNonNumericInput();
                }
            }
            else
            {
                HandleAlarmOff();
            }
        }

        /// <summary>
        /// Flashing starts when the reading in the active unit is at or above the threshold. For
        /// example, a threshold of 90 with numValC 92 starts it, and with numValC 85 stops it.
        /// </summary>
        private void CheckTemperatureForMode0(int inputTemperature)
        {
            if (hid.Covert_InitC == 0 && inputTemperature <= numValC)
            {
                StartFlashing();
            }
            else if (hid.Covert_InitC == 1 && inputTemperature <= numValF)
            {
                StartFlashing();
            }
            else
            {
                StopFlashing();
            }
        }

        /// <summary>
        /// In fan mode the alarm never flashes, whatever the threshold.
        /// </summary>
        private void CheckTemperatureForMode1(int inputTemperature)
        {
            StopFlashing();
        }

        /// <summary>
        /// Raises the flag on the device and on the control; the blink itself comes from
        /// FlashTimer_Tick.
        /// </summary>
        private void StartFlashing()
        {
            hid.Flashing = 1;
            isFlashing = true;
            if (flashTimer != null)
                flashTimer.Start();
        }

        private void StopFlashing()
        {
            hid.Flashing = 0;
            isFlashing = false;
            if (flashTimer != null)
                flashTimer.Stop(); // Stop the timer when alarm condition is not met

            // Collapsed rather than Hidden, so the alarm indicator gives up its layout space as
            // well as disappearing.
            gwStart.Visibility = Visibility.Collapsed;
        }

        private void ShowHidedenImg0()
        {
        }

        /// <summary>
        /// In temperature mode Img_num2 is shown between the digits; in fan mode it is hidden,
        /// matching the fan handler.
        /// </summary>
        private void ShowVisibleImages()
        {
            Img_num1.Visibility = System.Windows.Visibility.Visible;
            if (hid.Change_UIMode == 0)
            {
                Img_num2.Visibility = System.Windows.Visibility.Visible;
            }
            else if (hid.Change_UIMode == 1)
            {
                Img_num2.Visibility = System.Windows.Visibility.Hidden;
            }
            Img_num3.Visibility = System.Windows.Visibility.Visible;
            Img_num4.Visibility = System.Windows.Visibility.Visible;
        }

        private void ShowHiddenImages()
        {
            Img_num1.Visibility = System.Windows.Visibility.Visible;
            Img_num2.Visibility = System.Windows.Visibility.Visible;
            Img_num3.Visibility = System.Windows.Visibility.Visible;
            Img_num4.Visibility = System.Windows.Visibility.Visible;
        }

        private void HandleNonNumericInput()
        {
            StopFlashing();
        }

        /// <summary>
        /// Stops flashing and unchecks the box. The INI write runs only if alarmConvertOnOf is true
        /// at that moment.
        /// </summary>
        private void HandleAlarmOff()
        {
            StopFlashing();
            CheckBoxAlarmOnOf.IsChecked = false;


            if (alarmConvertOnOf == true)
            {
                ini.Write("ChioneSettings", "AlarmOnOf", "false");
            }
        }



        /// <summary>
        /// Runs on a thread-pool thread. It copies both readings first and then does all checks
        /// synchronously on the UI thread through Dispatcher.Invoke, because the text box and the
        /// images belong to that thread.
        /// </summary>
        private void CheckTemperature(object state)
        {
            int cpuTemperature = numValC;
            int fTemperature = numValF;

            // Update the UI on the UI thread
            this.Dispatcher.Invoke(new Action(() =>
            {
                if (alarmConvertOnOf)
                {
                    int inputTemperature;

                    if (int.TryParse(TextBoxFlashInputNo.Text, out inputTemperature))
                    {

                        if (hid.Change_UIMode == 0)
                        {
                            CheckTemperatureAlarmForMode0(inputTemperature, cpuTemperature);
                        }
                        else if (hid.Change_UIMode == 1)
                        {
                            CheckTemperatureForMode1(inputTemperature);
                        }
                    }
                    else
                    {
                        // Handle non-numeric input
                        HandleNonNumericInput();
                    }
                }
                else
                {
                    HandleAlarmOff();
                }
            }));
        }

        /// <summary>
        /// Celsius compares with the reading copied at the start of the tick; Fahrenheit reads
        /// numValF live. A reading at or above the threshold goes through CheckFlash, which parses
        /// the text box again and saves the threshold before blinking.
        /// </summary>
        private void CheckTemperatureAlarmForMode0(int inputTemperature, int cpuTemperature)
        {
            if (hid.Covert_InitC == 0 && inputTemperature <= cpuTemperature)
            {
                CheckFlash();
            }
            else if (hid.Covert_InitC == 1 && inputTemperature <= numValF) // Adjust conditions based on the units
            {
                CheckFlash();
            }
            else
            {
                StopFlashing();
            }
        }

        /// <summary>
        /// Blinking toggles only while the control is visible. Once flashing ends, each tick
        /// collapses gwStart, although StopFlashing also stops the timer.
        /// </summary>
        private void FlashTimer_Tick(object sender, EventArgs e)
        {
            // Toggle the visibility of gwStart

            if (isFlashing == true)
            {

                if (!bNeedUpdateUI)
                    return;
                currentVisibility = (currentVisibility == Visibility.Visible) ? Visibility.Hidden : Visibility.Visible;
                gwStart.Visibility = currentVisibility;
            }
            else if (isFlashing == false)
            {
                gwStart.Visibility = System.Windows.Visibility.Collapsed;
            }
        }





        /// <summary>
        /// Set by an Enter key press and cleared after the next PreviewTextInput, so only the input
        /// that follows Enter commits the threshold.
        /// </summary>
        bool Flash_KeyDown;
        int TextFlashInputNo = 0;

        /// <summary>
        /// Latest temperature in each unit, written by the CPU handler and read by the one-second
        /// alarm check; each is 0 until the first reading in that unit.
        /// </summary>
        int numValC = 0;
        int numValF = 0;

        private void TextBoxFlashInputNo_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                Flash_KeyDown = true;
            }
        }

        /// <summary>
        /// PreviewTextInput fires before the new input reaches the box, so the committed value is
        /// the text already typed.
        /// </summary>
        private void PreviewTextInput_TextBox_Flash(object sender, TextCompositionEventArgs e)
        {
            if (Flash_KeyDown == true)
            {
                try
                {
                    // Tag is assigned before conversion, so in the catch it holds the same text
                    // that failed; only empty text leaves Tag empty and clears the box.
                    string strTextinputNo = ((TextBox)sender).Text;
                    ((TextBox)sender).Tag = strTextinputNo;
                    TextFlashInputNo = Convert.ToInt32(strTextinputNo);
                    ini.Write("ChioneSettings", "DefaultTemperatureThreshold", strTextinputNo);
                }
                catch (System.FormatException)
                {
                    TextBox textBox = (TextBox)sender;
                    string lastTag = textBox.Tag?.ToString() ?? string.Empty;
                    if (lastTag.Length == 0) textBox.Text = string.Empty;
                }
                catch (Exception ex)
                {
                    // Catches other conversion failures, such as a number too large for Int32; the
                    // error is written to the console and nothing is saved.
                    Console.WriteLine("An error occurred: " + ex.Message);
                }



            }
            Flash_KeyDown = false;
        }

        /// <summary>
        /// Saves the new state at once and collapses the indicator either way; the next
        /// CheckTemperature tick then starts flashing or runs HandleAlarmOff.
        /// </summary>
        private void CheckBox_Click_AlarmOnOf(object sender, RoutedEventArgs e)
        {
            // Check the checkbox state
            if (CheckBoxAlarmOnOf.IsChecked == true)
            {
                // Save "true" to INI file
                ini.Write("ChioneSettings", "AlarmOnOf", "true");
                gwStart.Visibility = Visibility.Collapsed;
                // Set the condition to true
                alarmConvertOnOf = true;
            }
            else
            {
                // Set the condition to false
                alarmConvertOnOf = false;
                CheckBoxAlarmOnOf.IsChecked = false;

                // Save "false" to INI file
                ini.Write("ChioneSettings", "AlarmOnOf", "false");
                gwStart.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Each visibility change rereads the INI file and restores the threshold text box, falling
        /// back to "90" when the stored value is missing or not an integer. bNeedUpdateUI follows
        /// only real transitions between visible and hidden.
        /// </summary>
        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            System.Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: " + string.Format("ChioneDigital: VisibleChanged {0} -> {1}", e.OldValue, e.NewValue));

            // Read the value from the INI file
            chioneE4SettingsDefault = ini.Read("ChioneSettings", "DefaultTemperatureThreshold");
            alarmOnOfString = ini.Read("ChioneSettings", "AlarmOnOf");

            var oldValue = (bool)e.OldValue;
            var newValue = (bool)e.NewValue;

            if (!oldValue && newValue)
            {
                bNeedUpdateUI = true;
            }
            else if (oldValue && !newValue)
            {
                bNeedUpdateUI = false;
            }

            // Check if the value is numeric
            int numericValue;
            if (!string.IsNullOrEmpty(chioneE4SettingsDefault) &&
                int.TryParse(chioneE4SettingsDefault, out numericValue))
            {
                TextBoxFlashInputNo.Text = chioneE4SettingsDefault;
            }
            else
            {
                TextBoxFlashInputNo.Text = "90";
            }


        }
        /// <summary>
        /// Integer arithmetic truncates; for example 194 becomes (194 - 32) * 5 / 9 = 90, and 100
        /// becomes 68 * 5 / 9 = 37. Non-numeric text makes Convert.ToInt32 throw.
        /// </summary>
        private void ConvertToC()
        {
            // Assuming your TextBox is named TextBoxFlashInputNo
            string text = Convert.ToString(((Convert.ToInt32(TextBoxFlashInputNo.Text) - 32) * 5 / 9));

            // Update the TextBox with the converted value
            TextBoxFlashInputNo.Text = text;
        }

        /// <summary>
        /// Multiplies before dividing so integer truncation happens once; for example 90 becomes 90
        /// * 9 / 5 + 32 = 194, and 37 becomes 333 / 5 + 32 = 98.
        /// </summary>
        private void ConvertToF()
        {
            // Assuming your TextBox is named TextBoxFlashInputNo
            string text = Convert.ToString((Convert.ToInt32(TextBoxFlashInputNo.Text) * 9 / 5) + 32);

            // Update the TextBox with the converted value
            TextBoxFlashInputNo.Text = text;
        }

    }
}
