/*
 * Shows one temperature source (CPU, GPU or ambient) as digit images and, once a sensor source is
 * ready, sends all of them to the hid device once a second. StartClock calls Init_CpuId, which
 * schedules StartClock again every half second while cpuid.HookNo is 0. After that, settings are
 * loaded from hid, the mode buttons and GPU list are synced, and a DispatcherTimer calls
 * Thread_FanIDxAll on each tick. BufferMod holds the mode and has two writers: user clicks, which
 * also set isBufferMod, and the device's reported hid.GetMode. Each tick either pushes the user's
 * choice or follows the device.
 */
using Microsoft.Win32;
using System;
using System.CodeDom;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.IO.Ports;
using System.Linq;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Policy;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using SELLANOR;
using SELLANOR.Page.AtlasDigitalDisplay2;
using Image = System.Windows.Controls.Image;
namespace SELLANOR.Page.AtlasDigitalDisplay2
{
    /// <summary>
    /// AtlasDigital2.xaml 的互動邏輯
    /// </summary>
    public partial class AtlasDigital2 : System.Windows.Controls.UserControl
    {
        private Main window;
        private HIDB538III hid;
        const int PBT_APMRESUMEAUTOMATIC = 18;  // 系統恢復
        const int PBT_APMSUSPEND = 4;            // 可選：系統進入睡眠
        private volatile bool _isReconnecting = false;
        DispatcherTimer clockTimer; //hid
        public CPUID cpuid;
        /// <summary>
        /// The threshold is kept in Celsius with its Fahrenheit pair, and the defaults match: 90 *
        /// 9 / 5 + 32 = 194.
        /// </summary>
        int DefaultTemperatureThreshold = 90;
        int DefaultTemperatureThresholdF = 194;
        private byte BufferMod = 1; // 1 cup ,2 gpu ,3 amb ,0 off
        private bool isMod = true;
        /// <summary>
        /// This is the last display unit seen; Thread_FanIDxAll compares it with window.Temperature
        /// to refresh the threshold text when the unit changes.
        /// </summary>
        private int TempVa = 1;
        /// <summary>
        /// Init_CpuId sets this, and StartClock and GetList_CpuIDGpu do nothing further while it is
        /// false.
        /// </summary>
        private bool CpuRun = false;

        public AtlasDigital2(HIDB538III hIDB538III)
        {
            InitializeComponent();
            // The main window is looked up from application properties; its Temperature value
            // picks the display unit throughout.
            window = (Main)(Application.Current.Properties["winmain"]);
            hid = hIDB538III;
            StartClock();
        }
        /// <summary>
        /// This constructor leaves window and hid unset and never calls StartClock, so no timer is
        /// created.
        /// </summary>
        public AtlasDigital2()
        {
            InitializeComponent();
        }

        public int DeviceNotifyCallback(IntPtr context, int type, IntPtr setting)
        {

            // Invoke runs the switch on the UI thread, because the DispatcherTimer belongs to that
            // dispatcher; the caller waits until it finishes, and any other power event type is
            // ignored.
            this.Dispatcher.Invoke(() =>
            {
                switch (type)
                {

                    case PBT_APMSUSPEND:
                        // Suspend stops the timer and resume restarts it; both skip a timer that
                        // was never created.
                        clockTimer?.Stop();
                        break;
                    case PBT_APMRESUMEAUTOMATIC:
                        clockTimer?.Start();
                        break;
                }
            });
            return 0; // NO_ERROR
        }
        public void OnSessionEnding(object sender, SessionEndingEventArgs e)//#1
        {
            // The device is told to stop before the timer stops.
            hid.B538_SetStop();
            clockTimer?.Stop();
        }
        public void Restart()//#1
        {
        }

        public void ExitControl()//#1
        {
            clockTimer?.Stop();
        }



        void StopClock()
        {
            clockTimer.Stop();

        }

        void StartClock()
        {
            Init_CpuId();

            // Without a running sensor source the timer is never created, so clockTimer stays null
            // and the suspend, resume and session-end handlers skip it.
            if (!CpuRun)
                return;

            hid.GetNot();
            // The stored GPU index is replaced by the clamped one, so the first tick never indexes
            // past the GPU list.
            hid.Setting_GPU_Index = GetList_CpuIDGpu(hid.Setting_GPU_Index);

            // The alarm setting is stored in hid as the text "true" or "false", matching
            // CheckBox_Click_AlarmOnOf.
            AlarmOnOf = (hid.AlarmOnOf.Equals("true"));
            CheckBoxAlarmOnOf.IsChecked = AlarmOnOf;

            // If parsing fails, TryParse sets the threshold to 0. For example, "85" gives 85 * 9 /
            // 5 + 32 = 153 + 32 = 185 in integer math.
            int.TryParse(hid.DefaultTemperatureThreshold, out DefaultTemperatureThreshold);
            DefaultTemperatureThresholdF = ((DefaultTemperatureThreshold * 9) / 5) + 32;
            // Unit 1 is Celsius (UpdateUI_Temp shows Img_C for it); other values show the
            // Fahrenheit figure.
            if (window.Temperature == 1)
                TextBoxFlashInputNo.Text = DefaultTemperatureThreshold.ToString();
            else
                TextBoxFlashInputNo.Text = DefaultTemperatureThresholdF.ToString();

            TempVa = window.Temperature;
            // The mode the device reports replaces the saved one, so the UI starts in step with
            // the hardware.
            if (hid.Setting_Mod != hid.GetMode)
            {
                hid.Setting_Mod = hid.GetMode;
            }
            BufferMod = hid.Setting_Mod;

            switch (BufferMod)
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
            }
            UpdateUI_Mode(BufferMod);

            // The timer is created only once; later calls to StartClock restart the existing timer
            // and don't add a second Tick handler.
            if (clockTimer == null)
            {
                clockTimer = new DispatcherTimer();
                clockTimer.Interval = TimeSpan.FromSeconds(1);
                clockTimer.Tick += (object sender, EventArgs e) =>
                {
                    // The returned Task is not awaited; the tick handler discards it.
                    Thread_FanIDxAll();
                };

            }
            clockTimer.Start();
        }
        public void Init_CpuId()
        {
            if (cpuid == null)
            {
                cpuid = (CPUID)(Application.Current.Properties["cpuid"]);
            }
            if (cpuid == null)
                return;
            // HookNo 0 is treated as the sensor source not being ready: this schedules StartClock
            // to run again after half a second without blocking the UI thread, so it repeats until
            // HookNo changes.
            switch (cpuid.HookNo)
            {
                case 0:
                    CpuRun = false;
                    // ContinueWith runs on a pool thread, so BeginInvoke marshals StartClock back
                    // onto the UI dispatcher.
                    Task.Delay(500).ContinueWith(t => Dispatcher.BeginInvoke(new Action(StartClock)));
                    return;
                // A value of -1 stops the retry loop, and StartClock then returns without creating
                // the timer.
                case -1:
                    CpuRun = false;
                    break;
                default:
                    CpuRun = true;
                    break;
            }
        }
        /// <summary>
        /// Returns a usable GPU index. It gives 0 when the source isn't running or G is past the
        /// list end (3 GPUs and G = 5 give 0), and G unchanged if the ComboBox is null or an
        /// exception is swallowed.
        /// </summary>
        public int GetList_CpuIDGpu(int G)
        {
            if (!CpuRun)
                return 0;
            try
            {
                if (ComboBoxGPU != null)
                {
                    var collection = new ObservableCollection<string>(cpuid.ListSensorGpuTEM.Select(g => g.deviceName));

                    // Items must be empty before ItemsSource is set, or WPF throws. Setting
                    // SelectedIndex below also fires ComboBoxGPU_SelectionChanged, which writes
                    // the same index to hid.
                    ComboBoxGPU.Items.Clear();
                    ComboBoxGPU.ItemsSource = collection;
                    if (collection.Count() > G)
                    {
                        ComboBoxGPU.SelectedIndex = G;
                        return G;
                    }
                    else
                    {
                        ComboBoxGPU.SelectedIndex = 0;
                        return 0;
                    }
                }
            }
            catch { }
            return G;
        }
        private async Task UpdateUI_Flash()
        {
            // The gwStart element is shown for 380 ms and then collapsed.
            gwStart.Visibility = Visibility.Visible;
            await Task.Delay(380);
            gwStart.Visibility = Visibility.Collapsed;
        }
        private void UpdateUI_Mode(float mode)
        {
            // The mode arrives as a float; any value other than 0 to 3 leaves all three mode
            // images as they were.
            if (mode != 0 && mode != 1 && mode != 2 && mode != 3)
                return;

            // 如果 mode 值與文本相同，則顯示相應的顏色  不顯示 藍 OFF
            if (mode == 1) Img_cpu.Visibility = Visibility.Visible;
            else Img_cpu.Visibility = Visibility.Hidden;

            if (mode == 2) Img_gpu.Visibility = Visibility.Visible;
            else Img_gpu.Visibility = Visibility.Hidden;

            if (mode == 3) Img_amb.Visibility = Visibility.Visible;
            else Img_amb.Visibility = Visibility.Hidden;

            if (mode == 0)
            {
                Img_cpu.Visibility = Visibility.Hidden;
                Img_gpu.Visibility = Visibility.Hidden;
                Img_amb.Visibility = Visibility.Hidden;
            }
        }
        /// <summary>
        /// Converts a reading to the display unit and splits it into three digits. Below 100 it
        /// multiplies by 10 to keep one decimal place and sets the dot flag, so 45.5 becomes 455,
        /// giving digits 4, 5, 5 and "45.5". A reading of 123 gives 1, 2, 3 with no dot.
        /// </summary>
        private (byte num1, byte num2, byte num3, bool dot) UpdateUI_Temp(float number, bool show)
        {
            bool F = window.Temperature == 1;
            bool dot = false;
            if (!F)
            {
                // The cast to int truncates after conversion, so the decimal digit here is always
                // 0: 30.5 becomes 54 + 32 = 86, then 860 with the dot.
                number = (int)((number * 9) / 5) + 32;
                if (number >= 100)
                {
                    dot = false;
                }
                else
                {
                    number *= 10;
                    dot = true;
                }
                Img_F.Visibility = Visibility.Visible;
                Img_C.Visibility = Visibility.Hidden;
            }
            else
            {
                if (number >= 100)
                {
                    dot = false;
                }
                else
                {
                    number *= 10;
                    dot = true;
                }
                Img_F.Visibility = Visibility.Hidden;
                Img_C.Visibility = Visibility.Visible;
            }
            // The arithmetic stays in float, and each digit is reduced modulo 10 before the byte
            // cast drops the fraction. For 455 this gives 4.55 → 4, 45.5 % 10 = 5.5 → 5, and 5.
            byte num1 = (byte)((number / 100) % 10);
            byte num2 = (byte)((number / 10) % 10);
            byte num3 = (byte)(number % 10);
            // OFF mode with show false is the blank state; a zero reading of the
            // shown source still gets digits drawn.
            if (BufferMod == 0 && !show)
            {
                Img_num1.Visibility = Visibility.Hidden;
                Img_num3.Visibility = Visibility.Hidden;
                Img_num4.Visibility = Visibility.Hidden;
                Img_num2.Visibility = Visibility.Hidden;
                Img_F.Visibility = Visibility.Hidden;
                Img_C.Visibility = Visibility.Hidden;
            }
            else
            {
                Img_num1.Visibility = Visibility.Visible;
                Img_num3.Visibility = Visibility.Visible;
                Img_num4.Visibility = Visibility.Visible;
            }
            // Only the call for the displayed source redraws the images; the other calls still set
            // the unit images and return their digits for the device.
            if (show)
            {
                string img = String.Format("/Img/DigitalDisplay/{0}.png", num1);
                Img_num1.Source = new BitmapImage(new Uri(img, UriKind.Relative));
                img = String.Format("/Img/DigitalDisplay/{0}.png", num2);
                Img_num3.Source = new BitmapImage(new Uri(img, UriKind.Relative));
                img = String.Format("/Img/DigitalDisplay/{0}.png", num3);
                Img_num4.Source = new BitmapImage(new Uri(img, UriKind.Relative));

                // The dot image's visibility is changed only here, so it keeps its last state
                // while no source is shown.
                Img_num2.Visibility = dot ? Visibility.Visible : Visibility.Hidden;
            }
            return (num1, num2, num3, dot);
        }

        private void RadioBtn_Click_Mode(object sender, RoutedEventArgs e)
        {
            // Each mode radio button's Tag holds its mode number (0 to 3).
            BufferMod = Convert.ToByte(((RadioButton)sender).Tag);
            // This flag makes the next tick send BufferMod to the device instead of adopting
            // hid.GetMode.
            isBufferMod = true;
        }

        private void ComboBoxGPU_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // This also runs when GetList_CpuIDGpu sets SelectedIndex during startup.
            if (hid != null)
                hid.Setting_GPU_Index = ComboBoxGPU.SelectedIndex;
        }
        private bool AlarmOnOf = false;

        private void CheckBox_Click_AlarmOnOf(object sender, RoutedEventArgs e)
        {
            AlarmOnOf = CheckBoxAlarmOnOf.IsChecked == true;
            if (hid != null)
                hid.AlarmOnOf = AlarmOnOf ? "true" : "false";
        }
        //DefaultTemperatureThreshold
        private void TextBoxFlashInputNo_KeyDown(object sender, KeyEventArgs e)
        {
            // 按下 Enter 鍵時更新閾值
            if (e.Key == Key.Enter)
            {
                UpdateThreshold();
            }
        }
        private void txtThreshold_GotFocus(object sender, RoutedEventArgs e)
        {
            // Unit 1 shows the Celsius threshold and unit 2 the Fahrenheit one; any other unit
            // leaves the text unchanged.
            if (window.Temperature == 1)
                TextBoxFlashInputNo.Text = DefaultTemperatureThreshold.ToString();
            if (window.Temperature == 2)
                TextBoxFlashInputNo.Text = DefaultTemperatureThresholdF.ToString();

        }

        private void txtThreshold_LostFocus(object sender, RoutedEventArgs e)
        {
            UpdateThreshold();
        }
        /// <summary>
        /// Text that doesn't parse is ignored, and a Celsius entry such as 85.7 is truncated to 85.
        /// </summary>
        private void UpdateThreshold()
        {
            if (float.TryParse(TextBoxFlashInputNo.Text, out var newThreshold))
            {
                if (window.Temperature == 1)
                {
                    DefaultTemperatureThreshold = (int)newThreshold; //閾值
                    DefaultTemperatureThresholdF = ((DefaultTemperatureThreshold * 9) / 5) + 32;
                }
                if (window.Temperature == 2)
                {
                    DefaultTemperatureThresholdF = (int)newThreshold;
                    // Only the Celsius value is stored in hid. Entering 200 F stores (200 - 32) *
                    // 5 / 9 = 93, which StartClock later reloads as 93 * 9 / 5 + 32 = 199 F.
                    DefaultTemperatureThreshold = (DefaultTemperatureThresholdF - 32) * 5 / 9;
                }
                hid.DefaultTemperatureThreshold = DefaultTemperatureThreshold.ToString();
            }
        }
        private float threshold = 0;
        private bool isBufferMod = false;
        bool isAlarm = false;
        private void CheckAlarm(float currentTemp = 0)
        {
            // 判斷警報邏輯
            if (CheckBoxAlarmOnOf.IsChecked == true)
            {

                // This compares against the threshold field, not DefaultTemperatureThreshold.
                AlarmOnOf = currentTemp >= threshold; // 如果2超過閾值，則警報觸發
            }
            else
            {
                AlarmOnOf = false; // 如果勾選框未選中，則熄滅警報
            }

            Console.WriteLine($"AlarmOnOf = {AlarmOnOf}");
        }
        private void RadioBtn_Click_C(object sender, RoutedEventArgs e)
        {

        }

        private void MenuItem_Click_GpuList(object sender, RoutedEventArgs e)
        {

        }

        private void PreviewTextInput_TextBox_Flash(object sender, TextCompositionEventArgs e)
        {

        }

        //clockTimer.Tick
        public async Task Thread_FanIDxAll()
        {
            // On each tick, the threshold text is refreshed first if the display unit changed
            // since the last tick; the mode is then resolved, all three readings are drawn or
            // encoded, and one frame is written to the device.
            if (TempVa != window.Temperature)
            {
                if (window.Temperature == 1)
                    TextBoxFlashInputNo.Text = DefaultTemperatureThreshold.ToString();
                if (window.Temperature == 2)
                    TextBoxFlashInputNo.Text = DefaultTemperatureThresholdF.ToString();
                TempVa = window.Temperature;
            }
            // The ambient reading comes from the device object, while the CPU and GPU readings
            // come from cpuid.
            float num4 = hid.AMBValue;
            // A pending user choice wins: the radio buttons and images are synced, and isMod false
            // makes this tick write BufferMod to the device.
            if (isBufferMod)
            {

                switch (BufferMod)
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
                }
                UpdateUI_Mode(BufferMod);
                isMod = false;
                isBufferMod = false;
            }
            else
            {
                // Without a user choice, the device's mode is followed. A mismatch adopts
                // hid.GetMode, and isMod false makes this tick store and send that mode back.
                isMod = (BufferMod == hid.GetMode);
                if (!isMod)
                {
                    BufferMod = hid.GetMode;
                    switch (hid.GetMode)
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
                    }
                    UpdateUI_Mode(hid.GetMode);
                }
            }
            // Reads the GPU sensor at hid.Setting_GPU_Index, or 0 when the index is past the end
            // of cpuid.ListSensorGpuTEM; StartClock clamps it through
            // GetList_CpuIDGpu before the timer starts.
            float num1 = cpuid.sENSORcpuTEM.Value;
            float num2 = cpuid.ListSensorGpuTEM.Count() > hid.Setting_GPU_Index ? cpuid.ListSensorGpuTEM[hid.Setting_GPU_Index].Value : 0f;
            // Digits for every source are computed each tick whether shown or not, so the device
            // receives current CPU and GPU values in every frame.
            var (c1, c2, c3, d1) = UpdateUI_Temp(num1, BufferMod == 1);

            hid.CpuH = c1;
            hid.CpuM = c2;
            hid.CpuL = c3;
            // The dot flag goes to the device as a byte: 1 when the value was scaled by ten.
            hid.SetCpuDot = d1 ? (byte)1 : (byte)0;

            var (g1, g2, g3, d2) = UpdateUI_Temp(num2, BufferMod == 2);
            hid.GpuH = g1;
            hid.GpuM = g2;
            hid.GpuL = g3;

            hid.SetGpuDot = d2 ? (byte)1 : (byte)0;

            var (a1, a2, a3, d3) = UpdateUI_Temp(num4, BufferMod == 3);
            // In OFF mode this extra blank call repeats the blank state after the ambient call.
            if (BufferMod == 0)
            {
                UpdateUI_Temp(0, false);
            }

            // The alarm compares against the Celsius threshold with Celsius readings, whatever
            // unit is displayed; OFF mode shows no reading, so it clears the alarm.
            if (AlarmOnOf)
            {
                if (BufferMod == 0)
                    isAlarm = false;
                if (BufferMod == 1)
                    isAlarm = (DefaultTemperatureThreshold <= num1);
                if (BufferMod == 2)
                    isAlarm = (DefaultTemperatureThreshold <= num2);
                if (BufferMod == 3)
                    isAlarm = (DefaultTemperatureThreshold <= num4);

                Console.WriteLine($" BufferMod {BufferMod} AlarmOnOf {AlarmOnOf} isAlarm {isAlarm}");
                Console.WriteLine($" DefaultTemperatureThreshold {DefaultTemperatureThreshold}");
                // The flash flag is 1 only while the alarm option is on and the selected source is
                // at or above the threshold; for example, a threshold of 90 with a CPU reading of
                // 90.0 in mode 1 sets it.
                hid.SetFlash = isAlarm ? (byte)1 : (byte)0;
            }
            else
                hid.SetFlash = 0;

            // The device's unit byte is 1 for unit 1 (Celsius) and 0 otherwise.
            hid.SetTemp = window.Temperature == 1 ? (byte)1 : (byte)0;
            if (isMod)
            {
                // When nothing changed, SetMode is 255 rather than a mode number, and Setting_Mod
                // is left as it is.
                hid.SetMode = 255;
                hid.B538_Set();
            }
            else
            {
                hid.SetMode = BufferMod;
                hid.Setting_Mod = BufferMod;
                hid.B538_Set();
            }
            // The device is read back after every write, and the next tick compares BufferMod with
            // hid.GetMode.
            hid.B538_Get();
        }
        /// <summary>
        /// These test buttons write only SetMode and call B538_Set; BufferMod and Setting_Mod are
        /// not touched here.
        /// </summary>
        private void Button_ClickSetMod1(object sender, RoutedEventArgs e)
        {
            hid.SetMode = 1;
            hid.B538_Set();
        }
        private void Button_ClickSetMod2(object sender, RoutedEventArgs e)
        {
            hid.SetMode = 2;
            hid.B538_Set();
        }
        private void Button_ClickSetMod3(object sender, RoutedEventArgs e)
        {
            hid.SetMode = 3;
            hid.B538_Set();
        }

        private void Button_ClickSetMod0(object sender, RoutedEventArgs e)
        {
            hid.SetMode = 0;
            hid.B538_Set();
        }

        /// <summary>
        /// This reads the device state without sending anything.
        /// </summary>
        private void Button_ClickGetMod(object sender, RoutedEventArgs e)
        {
            hid.B538_Get();
        }
    }
}
