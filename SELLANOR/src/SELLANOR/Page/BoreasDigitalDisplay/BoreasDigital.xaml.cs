/*
 * A WPF user control that shows a CPU temperature (Celsius or Fahrenheit) or a fan RPM as digit
 * images, with an over-temperature flashing alarm. The HIDB53AII object raises CpuTempUpdated and
 * FanRpmUpdated with four digit bytes. The handlers turn the first three bytes into numValC or
 * numValF and, only while bNeedUpdateUI is set, marshal to the dispatcher to swap the digit
 * images. A one-second thread-pool timer compares the stored temperature with the threshold typed
 * in TextBoxFlashInputNo and starts or stops a 380 ms DispatcherTimer that blinks gwStart. The
 * alarm switch and the threshold are kept in BoreasSettings.ini and re-read whenever the control's
 * visibility changes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using System.IO;
using System.Threading;
using System.Windows.Threading;
using System.Windows.Media.Effects;


namespace SELLANOR.Page.BoreasDigitalDisplay
{
    public partial class BoreasDigital : System.Windows.Controls.UserControl
    {
        //stops the event handlers from updating the UI while the control is not visible
        public bool bNeedUpdateUI = false;
        /// <summary>
        /// Tears down the control's timers. bNeedUpdateUI is cleared first, so device events that
        /// still arrive only store their numbers and leave the UI alone.
        /// </summary>
        public void ExitControl()
        {
            bNeedUpdateUI = false;
            if (flashTimer != null)
            {
                flashTimer.Stop();
                flashTimer = null;
            }

            if (temperatureCheckTimer != null)
            {
                // Dispose() returns without waiting for a CheckTemperature callback that is
                // already running, and the following Sleep blocks the calling thread for one
                // second after both timers are released.
                temperatureCheckTimer.Dispose();
                temperatureCheckTimer = null;
            }

            Thread.Sleep(1000);
        }


        /// <summary>
        /// Thread-pool timer that runs CheckTemperature once a second, starting immediately. Its
        /// callback must go through Dispatcher.Invoke to touch any control.
        /// </summary>
        private System.Threading.Timer temperatureCheckTimer;
        /// <summary>
        /// Runs on the dispatcher thread, so FlashTimer_Tick can change gwStart directly. It is
        /// started and stopped by StartFlashing and StopFlashing.
        /// </summary>
        public DispatcherTimer flashTimer;
        private bool isFlashing;
        private Main window;
        private HIDB53AII.IniFile ini;
        private HIDB53AII hid;
        /// <summary>
        /// Alarm threshold, replaced by the INI value in LoadIniSettings and by the text box value
        /// in CheckFlash; 90 is also the fallback whenever the stored value does not parse.
        /// </summary>
        private int nAlarmThreshold = 90;

        private string tempStrC = "";
        private string tempStrF = "";

        private string StrCelsiusText = Lang.LanguageManager.Instance.GetLocalizedString("CelsiusText");
        private string StrFahrenheitText = Lang.LanguageManager.Instance.GetLocalizedString("FahrenheitText");

        String boreasSettingsDefault = "";
        private string alarmOnOfString = "";
        private void RadioBtn_Click_C(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// The order matters: flashTimer must exist before Init_TempConvert can reach
        /// StartFlashing, and LoadIniSettings must fill alarmConvertOnOf and the threshold text
        /// before CheckFlash reads them. The checking timer is created last, so its first immediate
        /// tick sees a fully wired control.
        /// </summary>
        public BoreasDigital(HIDB53AII hIDB53A, System.Windows.Window win)
        {
            InitializeComponent();

            // Throws InvalidCastException if the window passed in is not a Main.
            window = (Main)win;

            hid = hIDB53A;
            // The settings file lives in the application's local base folder. Both the alarm
            // switch and the threshold are read from and written to its BoreasSettings section.
            string relativePath = System.IO.Path.Combine(
             GallaRo.AppLocalPaths.BaseFolder,
             "BoreasSettings.ini"
             );

            ini = new HIDB53AII.IniFile(relativePath);

            flashTimer = new DispatcherTimer();
            flashTimer.Interval = TimeSpan.FromMilliseconds(380); // Flash interval (0.38 seconds)
            flashTimer.Tick += FlashTimer_Tick;

            LoadIniSettings();
            Init_updateCpuTemp();
            Init_updateFanRpm();
            Init_TempConvert(hid.Covert_InitC);

            temperatureCheckTimer = new System.Threading.Timer(CheckTemperature, null, TimeSpan.Zero, TimeSpan.FromSeconds(1));

        }

        /// <summary>
        /// Sets the initial image layout for the current unit (Covert_InitC 0 = Celsius, 1 =
        /// Fahrenheit) and UI mode (Change_UIMode 0 = CPU, 1 = fan), then attaches the temperature
        /// handler.
        /// </summary>
        private void Init_TempConvert(int sw)
        {
            // Removing the handler before adding it keeps a second call from subscribing it twice,
            // so each update is handled once.
            hid.CpuTempUpdated -= CPUTemp_UpdateUISubscribe;

            if (hid.Covert_InitC == 0)
            {
                Img_num2.Visibility = Visibility.Visible;

                if (hid.Change_UIMode == 0)
                {
                    Img_fan.Visibility = Visibility.Collapsed;
                    Img_RPM.Visibility = Visibility.Collapsed;
                    // At construction numValC is still 0, so with a threshold of 90 the test 90 <=
                    // 0 fails and CheckFlash ends in StopFlashing.
                    CheckFlash();
                }
                else if (hid.Change_UIMode == 1)
                {
                    Img_num2.Visibility = Visibility.Collapsed;
                    Img_RPM.Visibility = Visibility.Visible;
                }
            }

            else if (hid.Covert_InitC == 1)
            {
                Img_num2.Visibility = Visibility.Collapsed;

                if (hid.Change_UIMode == 0)
                {
                    Img_fan.Visibility = Visibility.Collapsed;
                    Img_RPM.Visibility = Visibility.Collapsed;
                }
                else if (hid.Change_UIMode == 1)
                {
                    Img_num2.Visibility = Visibility.Collapsed;
                    Img_RPM.Visibility = Visibility.Visible;
                }
            }
            hid.CpuTempUpdated += CPUTemp_UpdateUISubscribe;
        }

        int digitValue = 0;


        int CpuTempUpdatedCount = 0;
        int FanRpmUpdatedCount = 0;
        /// <summary>
        /// Latest parsed temperatures. They are written from the device event thread and read by
        /// the timer callback.
        /// </summary>
        int numValC = 0;
        int numValF = 0;
        bool alarmConvertOnOf = false;
        /// <summary>
        /// Current blink phase of gwStart, flipped on every flash tick.
        /// </summary>
        Visibility currentVisibility = Visibility.Collapsed;


        /// <summary>
        /// Handles a temperature sample. Digits 3 to 5 form the number used by the alarm, while
        /// digit6 drives only the Img_num4 image. The number is stored even while the control is
        /// hidden, so the alarm check keeps working without a visible UI.
        /// </summary>
        private void CPUTemp_UpdateUISubscribe(byte digit3, byte digit4, byte digit5, byte digit6)
        {
            if (hid.Covert_InitC == 0)
            {
                // A leading position of 0 or 32 counts as blank. For example, digits 0,6,5 give
                // "65", and digits 1,0,2 give "102".
                if (digit3 == 0 || digit3 == 32)
                {
                    tempStrC = $"{digit4}{digit5}";
                }
                else
                {
                    tempStrC = $"{digit3}{digit4}{digit5}";
                }
                // Every byte formats as decimal digits, so this parse always succeeds.
                numValC = Convert.ToInt32(tempStrC);

                if (bNeedUpdateUI == false)
                    return;

                // Dispatcher.Invoke blocks the device event thread until the image updates have
                // run on the UI thread.
                this.Dispatcher.Invoke(() =>
                {
                    Img_cpu.Visibility = Visibility.Visible;

                    if (hid.Change_UIMode == 0)
                    {
                        Img_C.Visibility = Visibility.Visible;
                        Img_F.Visibility = Visibility.Collapsed;

                    }
                    else if (hid.Change_UIMode == 1)
                    {
                        Img_C.Visibility = Visibility.Collapsed;
                        Img_F.Visibility = Visibility.Collapsed;
                    }

                    Img_num2.Visibility = Visibility.Visible;
                    cpuMode.IsChecked = true;
                    Alarm_Unit.Text = $"°C";

                    // With a blank leading digit the hundreds image is collapsed and not
                    // refreshed. UpdateDigitImage would ignore the value 32 anyway.
                    if (digit3 == 32 || digit3 == 0)
                    {
                        Img_num0.Visibility = Visibility.Collapsed;
                        UpdateDigitImage(Img_num1, digit4); // => 2위 숫자
                        UpdateDigitImage(Img_num3, digit5); // => 3위 숫자
                        UpdateDigitImage(Img_num4, digit6); // => 4위 숫자
                    }
                    else
                    {
                        Img_num0.Visibility = Visibility.Visible;
                        UpdateDigitImage(Img_num0, digit3);
                        UpdateDigitImage(Img_num1, digit4);
                        UpdateDigitImage(Img_num3, digit5);
                        UpdateDigitImage(Img_num4, digit6);
                    }
                });

            }

            else if (hid.Covert_InitC == 1)
            {
                // As in the Celsius path, a blank leading position (0 or 32) leaves only digit4
                // and digit5. Digits 1,0,4 give 104; digits 32,9,8 give 98.
                tempStrF = (digit3 != 0 && digit3 != 32) ? $"{digit3}{digit4}{digit5}" : $"{digit4}{digit5}";
                numValF = Convert.ToInt32(tempStrF);

                if (bNeedUpdateUI == false)
                    return;

                this.Dispatcher.Invoke(() =>
                {
                    if (digit3 == 32 || digit3 == 0)
                    {
                        Img_num0.Visibility = Visibility.Collapsed;
                        // With a blank leading position numValF already holds only the last
                        // two places, so taking % 100 leaves it unchanged.
                        numValF = numValF % 100;

                        UpdateDigitImage(Img_num1, digit4);
                        UpdateDigitImage(Img_num3, digit5);
                        UpdateDigitImage(Img_num4, digit6);
                    }
                    else
                    {
                        Img_num0.Visibility = Visibility.Visible;
                        UpdateDigitImage(Img_num0, digit3);
                        UpdateDigitImage(Img_num1, digit4);
                        UpdateDigitImage(Img_num3, digit5);
                        UpdateDigitImage(Img_num4, digit6);
                    }

                    Img_num2.Visibility = Visibility.Visible;

                    if (hid.Change_UIMode == 0)
                    {
                        Img_C.Visibility = Visibility.Collapsed;
                        Img_F.Visibility = Visibility.Visible;

                    }
                    else if (hid.Change_UIMode == 1)
                    {
                        Img_C.Visibility = Visibility.Collapsed;
                        Img_F.Visibility = Visibility.Collapsed;
                    }

                    Img_cpu.Visibility = Visibility.Visible;
                    cpuMode.IsChecked = true;
                    Alarm_Unit.Text = $"°F";


                });
            }



        }
        /// <summary>
        /// The radio button's Tag selects the mode: "0" is CPU temperature and "1" is fan RPM. A
        /// Tag that is not numeric throws here, and any other number is ignored by
        /// BtnModeConverter.
        /// </summary>
        private void RadioBtn_Click_Mode(object sender, RoutedEventArgs e)
        {
            RadioButton radioButton = (RadioButton)sender;

            int btn = Convert.ToInt32(radioButton.Tag);

            BtnModeConverter(btn);
        }

        /// <summary>
        /// Switches the display mode, records it in hid.Change_UIMode (which every handler checks),
        /// clears the shown number through hid.ResetNumber and asks the device for the matching
        /// data.
        /// </summary>
        void BtnModeConverter(int btn)
        {
            if (btn == 0)
            {
                hid.Change_UIMode = 0;

                cpuMode.IsChecked = true;
                fanMode.IsChecked = false;
                Img_cpu.Visibility = Visibility.Visible;
                Img_fan.Visibility = Visibility.Collapsed;
                Img_RPM.Visibility = Visibility.Collapsed;

                // The reset comes before the request, so stale digits from the other mode are
                // cleared before new data is shown.
                hid.ResetNumber();
                hid.GetCPUdata();

                gwStart.Visibility = Visibility.Hidden;

                if (hid.Covert_InitC == 0)
                {
                    Img_C.Visibility = Visibility.Visible;
                    Img_F.Visibility = Visibility.Collapsed;
                    Img_num2.Visibility = Visibility.Visible;
                }

                else if (hid.Covert_InitC == 1)
                {
                    Img_C.Visibility = Visibility.Collapsed;
                    Img_F.Visibility = Visibility.Visible;
                    Img_num2.Visibility = Visibility.Visible;
                }
            }

            else if (btn == 1)
            {
                cpuMode.IsChecked = false;
                fanMode.IsChecked = true;
                hid.Change_UIMode = 1;


                // Stop Flashing
                isFlashing = false;
                // Only the flash state is cleared here. flashTimer keeps ticking, and
                // FlashTimer_Tick hides gwStart while isFlashing is false.
                hid.Flashing = 0;

                Img_cpu.Visibility = Visibility.Collapsed;
                Img_fan.Visibility = Visibility.Visible;
                Img_RPM.Visibility = Visibility.Visible;
                Img_F.Visibility = Visibility.Collapsed;
                Img_C.Visibility = Visibility.Collapsed;

                gwStart.Visibility = Visibility.Hidden;

                hid.ResetNumber();
                hid.GetFanData();
            }
        }

        /// <summary>
        /// Shows a fan RPM sample. Unlike the temperature path, only a 0 in digit3 counts as blank,
        /// and the decimal-point image Img_num2 is always collapsed. Nothing is stored for the
        /// alarm, which does not flash in fan mode.
        /// </summary>
        private void FANRpm_UpdateUISubscribe(byte digit3, byte digit4, byte digit5, byte digit6)
        {
            if (bNeedUpdateUI == false)
                return;

            this.Dispatcher.Invoke(() =>
                       {
                           if (digit3 == 0)
                           {
                               Img_num0.Visibility = Visibility.Collapsed;
                           }
                           else
                           {
                               Img_num0.Visibility = Visibility.Visible;
                           }

                           Img_num2.Visibility = Visibility.Collapsed;
                           Img_RPM.Visibility = Visibility.Visible;
                           Img_fan.Visibility = Visibility.Visible;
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

                       });



        }

        /// <summary>
        /// Wires the device's unit and language events. CheckSetEvent value 1 selects Celsius and 2
        /// selects Fahrenheit; any other value leaves the unit unchanged.
        /// </summary>
        private void Init_updateCpuTemp()
        {
            hid.CheckSetEvent += (Tem) =>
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

            // Replaces the localized unit texts with the ones the device side sends.
            hid.LocalizedEvent += (string SendTextC, string SendTextF) =>
            {
                StrCelsiusText = SendTextC;
                StrFahrenheitText = SendTextF;

            };
        }


        /// <summary>
        /// Loads the digit picture for a value from 0 to 9. Any other byte, such as the blank
        /// marker 32, leaves the image as it was. The byte lower bound always holds, so only the
        /// upper bound filters.
        /// </summary>
        private void UpdateDigitImage(Image img, byte value)
        {
            if (value >= 0 && value <= 9)
            {
                string imagePath = $"/Img/DigitalDisplay/{value}.png";
                img.Source = new BitmapImage(new Uri(imagePath, UriKind.Relative));
            }

        }

        /// <summary>
        /// Updates only the three lower digit images on the UI thread and leaves Img_num0
        /// untouched.
        /// </summary>
        private void UpdateDigitImages(byte cdigit3, byte cdigit4, byte cdigit5, byte cdigit6)
        {
            this.Dispatcher.Invoke(() =>
                      {
                          Img_RPM.Visibility = Visibility.Visible;
                          Img_fan.Visibility = Visibility.Visible;
                          fanMode.IsChecked = true;

                          UpdateDigitImage(Img_num1, cdigit4);
                          UpdateDigitImage(Img_num3, cdigit5);
                          UpdateDigitImage(Img_num4, cdigit6);
                      });

        }







        private void Init_updateFanRpm()
        {
            hid.FanRpmUpdated -= FANRpm_UpdateUISubscribe;

            hid.FanRpmUpdated += FANRpm_UpdateUISubscribe;
        }

        /// <summary>
        /// Reads both settings and repairs missing or bad entries in the file. Any AlarmOnOf value
        /// other than a case-insensitive "true" is rewritten as "false", so Convert.ToBoolean below
        /// always gets a valid string.
        /// </summary>
        private void LoadIniSettings()
        {
            alarmOnOfString = ini.Read("BoreasSettings", "AlarmOnOf");
            if (string.IsNullOrEmpty(alarmOnOfString) || alarmOnOfString.ToLower() != "true")
            {
                alarmOnOfString = "false";
                ini.Write("BoreasSettings", "AlarmOnOf", "false");
            }
            alarmConvertOnOf = Convert.ToBoolean(alarmOnOfString);

            if (alarmConvertOnOf)
            {
                CheckBoxAlarmOnOf.IsChecked = true;
            }
            else
            {
                CheckBoxAlarmOnOf.IsChecked = false;
            }

            boreasSettingsDefault = ini.Read("BoreasSettings", "DefaultTemperatureThreshold");

            // A threshold that is missing or not an integer falls back to 90 and is written back,
            // so the file always ends up with a number.
            if (!string.IsNullOrEmpty(boreasSettingsDefault) &&
                int.TryParse(boreasSettingsDefault, out int value))
            {
                nAlarmThreshold = value;
                TextBoxFlashInputNo.Text = boreasSettingsDefault;
            }
            else
            {
                nAlarmThreshold = 90;
                TextBoxFlashInputNo.Text = "90";
                ini.Write("BoreasSettings", "DefaultTemperatureThreshold", 90);
            }
        }

        private void InitializeSettings()
        {
            LoadIniSettings();
        }

        /// <summary>
        /// Evaluates the alarm from the text box. A typed threshold that differs from
        /// nAlarmThreshold is saved to the INI file before the comparison. Non-numeric text or a
        /// disabled alarm stops the flashing.
        /// </summary>
        private void CheckFlash()
        {
            if (alarmConvertOnOf)
            {
                if (int.TryParse(TextBoxFlashInputNo.Text, out int inputTemperature))
                {
                    if (inputTemperature != nAlarmThreshold)
                    {
                        nAlarmThreshold = inputTemperature;
                        ini.Write("BoreasSettings", "DefaultTemperatureThreshold", nAlarmThreshold);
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
        /// In CPU mode, flashes when the current reading in the selected unit has reached the
        /// threshold. With threshold 90, numValC 92 flashes and numValC 85 stops.
        /// </summary>
        private void CheckTemperatureForMode0(int inputTemperature)
        {
            if ((hid.Covert_InitC == 0 && inputTemperature <= numValC) ||
                (hid.Covert_InitC == 1 && inputTemperature <= numValF))
            {
                StartFlashing();
            }
            else
            {
                StopFlashing();
            }
        }

        /// <summary>
        /// Fan mode never flashes, so any threshold stops the blinking.
        /// </summary>
        private void CheckTemperatureForMode1(int inputTemperature)
        {
            StopFlashing();
        }

        /// <summary>
        /// hid.Flashing mirrors the local isFlashing flag for the device object. The timer then
        /// drives the visible blink.
        /// </summary>
        private void StartFlashing()
        {
            hid.Flashing = 1;
            isFlashing = true;
            flashTimer?.Start();
        }

        /// <summary>
        /// gwStart is hidden at once rather than on the next tick, so the indicator never stays lit
        /// after the alarm clears.
        /// </summary>
        private void StopFlashing()
        {
            hid.Flashing = 0;
            isFlashing = false;
            flashTimer?.Stop();
            gwStart.Visibility = Visibility.Hidden;
        }

        private void ShowHidedenImg0()
        {
        }

        private void ShowVisibleImages()
        {
            Img_num1.Visibility = Visibility.Visible;
            if (hid.Change_UIMode == 0)
            {
                Img_num2.Visibility = Visibility.Visible;
            }
            else if (hid.Change_UIMode == 1)
            {
                Img_num2.Visibility = Visibility.Collapsed;
            }
            
            Img_num3.Visibility = Visibility.Visible;
            Img_num4.Visibility = Visibility.Visible;
        }

        private void ShowHiddenImages()
        {
            Img_num1.Visibility = Visibility.Visible;
            Img_num2.Visibility = Visibility.Visible;
            Img_num3.Visibility = Visibility.Visible;
            Img_num4.Visibility = Visibility.Visible;
        }

        private void HandleNonNumericInput()
        {
            StopFlashing();
        }

        /// <summary>
        /// Used when the alarm switch is off. It keeps the check box and the blinking consistent
        /// with that state.
        /// </summary>
        private void HandleAlarmOff()
        {
            StopFlashing();
            CheckBoxAlarmOnOf.IsChecked = false;

            if (alarmConvertOnOf)
            {
                ini.Write("BoreasSettings", "AlarmOnOf", "false");
            }
        }

        /// <summary>
        /// Timer callback on a thread-pool thread. The readings are copied first, then all control
        /// access happens inside Dispatcher.Invoke, which blocks this thread until the UI thread
        /// has run the check.
        /// </summary>
        private void CheckTemperature(object state)
        {
            int cpuTemperature = numValC;
            int gpuTemperature = numValF;

            this.Dispatcher.Invoke(() =>
            {
                if (alarmConvertOnOf)
                {
                    if (int.TryParse(TextBoxFlashInputNo.Text, out int threshold))
                    {

                        if (hid.Change_UIMode == 0)
                        {
                            CheckTemperatureAlarmForMode0(threshold, cpuTemperature);
                        }
                        else if (hid.Change_UIMode == 1)
                        {
                            CheckTemperatureForMode1(threshold);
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
            });
        }

        /// <summary>
        /// The same comparison as in CheckTemperatureForMode0, done first here. A hit goes through
        /// CheckFlash, which re-reads and saves the threshold before starting the blink. For
        /// example, threshold 90 with cpuTemperature 92 passes both checks and flashes.
        /// </summary>
        private void CheckTemperatureAlarmForMode0(int threshold, int cpuTemperature)
        {
            if ((hid.Covert_InitC == 0 && cpuTemperature >= threshold) ||
                (hid.Covert_InitC == 1 && numValF >= threshold))
            {
                CheckFlash();
            }
            else
            {
                StopFlashing();
            }
        }

        /// <summary>
        /// Each 380 ms tick flips gwStart between Visible and Hidden, giving a blink period of 760
        /// ms. While the control is not visible, the toggle is skipped and gwStart keeps its last
        /// state.
        /// </summary>
        private void FlashTimer_Tick(object sender, EventArgs e)
        {
            if (isFlashing)
            {
                if (bNeedUpdateUI == false)
                    return;

                // Hidden, not Collapsed, keeps gwStart's layout space, so the surrounding layout
                // does not jump on each blink.
                currentVisibility = currentVisibility == Visibility.Visible ? Visibility.Hidden : Visibility.Visible;
                gwStart.Visibility = currentVisibility;
            }
            else
            {
                gwStart.Visibility = Visibility.Hidden;
            }
        }


        /// <summary>
        /// Set by Enter in the threshold box and consumed by the next PreviewTextInput, which saves
        /// the text.
        /// </summary>
        bool Flash_KeyDown = false;
        int TextFlashInputNo = 0;

        private void TextBoxFlashInputNo_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                Flash_KeyDown = true;
            }
        }

        /// <summary>
        /// Runs before the new input reaches the box, so currentText is the text already entered.
        /// The flag is cleared after every input, so only the first text input after Enter saves
        /// anything.
        /// </summary>
        private void PreviewTextInput_TextBox_Flash(object sender, TextCompositionEventArgs e)
        {
            if (Flash_KeyDown == true)
            {
                try
                {
                    // Tag is set to the same text before parsing. Empty or non-numeric text raises
                    // FormatException before the INI write, so nothing is saved, and an empty box
                    // stays empty.
                    string currentText = ((TextBox)sender).Text;
                    ((TextBox)sender).Tag = currentText;
                    TextFlashInputNo = Convert.ToInt32(currentText);

                    ini.Write("BoreasSettings", "DefaultTemperatureThreshold", currentText);
                }
                catch (FormatException)
                {
                    TextBox tb = (TextBox)sender;
                    string previousValue = tb.Tag?.ToString() ?? "";
                    if (previousValue.Length == 0)
                    {
                        tb.Text = "";
                    }
                }
                catch (Exception ex)
                {
                    // Other failures, such as OverflowException for a number beyond the int range,
                    // are logged to the console and the value is not saved.
                    Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: An error occurred: {ex.Message}");
                }
            }
            Flash_KeyDown = false;
        }

        /// <summary>
        /// Persists the check box state at once. The next one-second CheckTemperature tick applies
        /// it, and gwStart is hidden in both branches so a blink in progress does not stay visible.
        /// </summary>
        private void CheckBox_Click_AlarmOnOf(object sender, RoutedEventArgs e)
        {
            if (CheckBoxAlarmOnOf.IsChecked == true)
            {
                ini.Write("BoreasSettings", "AlarmOnOf", "true");
                gwStart.Visibility = Visibility.Hidden;
                alarmConvertOnOf = true;
            }
            else
            {
                alarmConvertOnOf = false;
                CheckBoxAlarmOnOf.IsChecked = false;
                ini.Write("BoreasSettings", "AlarmOnOf", "false");
                gwStart.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Runs on each visibility change. It turns UI updates on or off and reloads the threshold
        /// text from the INI file.
        /// </summary>
        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: BoreasDigital: VisibleChanged {e.OldValue} -> {e.NewValue}");

            boreasSettingsDefault = ini.Read("BoreasSettings", "DefaultTemperatureThreshold");
            alarmOnOfString = ini.Read("BoreasSettings", "AlarmOnOf");

            bool raOldValue = (bool)e.OldValue;
            bool raNewValue = (bool)e.NewValue;

            // Only a hidden-to-visible change enables updates and only visible-to-hidden disables
            // them. Both values are bools, so any real change matches one branch.
            if ((!raOldValue & raNewValue) == true)
            {
                bNeedUpdateUI = true;
            }
            else if (raOldValue == true && raNewValue == false)
            {
                bNeedUpdateUI = false;
            }

            if (!string.IsNullOrEmpty(boreasSettingsDefault) &&
                int.TryParse(boreasSettingsDefault, out int value))
            {
                nAlarmThreshold = value;
                TextBoxFlashInputNo.Text = boreasSettingsDefault;
            }
            else
            {
                // Unlike LoadIniSettings, the default of 90 is shown but not written back to the
                // file.
                nAlarmThreshold = 90;
                TextBoxFlashInputNo.Text = "90";
            }
        }
    }
}
