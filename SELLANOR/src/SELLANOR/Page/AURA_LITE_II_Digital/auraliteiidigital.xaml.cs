/*
 * Drives a device's LED panel and its on-screen preview from hardware sensor readings once per
 * second. StartClock loads saved settings from hid.Uinote (and, when a transport exists, the
 * device's current mode via GetLite), selects the matching controls, then starts a DispatcherTimer
 * whose tick runs Thread_FanIDxAll. Each tick picks a temperature or fan reading and two
 * power/utilization values from cpuid, renders them into the preview digits through the SetNumber
 * helpers, and sends the same digits and indicator flags with hid.SetLite. Settings properties
 * write every change back to hid.Uinote and call SetNot. Power-broadcast and session-ending events
 * stop the timer and call OffLite unless DisplayOff_int is nonzero.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;

namespace SELLANOR.Page.AURA_LITE_II_Digital
{
    /// <summary>
    /// auraliteiidigital.xaml 的互動邏輯
    /// </summary>
    public partial class auraLiteIIdigital : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Windows power-broadcast event codes that DeviceNotifyCallback compares against its type
        /// argument; any other code is ignored.
        /// </summary>
        private const int PBT_APMRESUMEAUTOMATIC = 18;
        private const int PBT_APMSUSPEND = 4;
        private volatile bool _isReconnecting = false;

        public CPUID cpuid;
        private bool CpuRun;
        private System.Windows.Threading.DispatcherTimer clockTimer;
        private byte Loop_LEDcpugpufan = 0;
        private int Loop_S = 1;
        private int Loop_Count = 0;
        private byte DataGpu = 0;
        private byte DataPU = 1;
        private byte DataFan = 1;
        /// <summary>
        /// One row per display mode 0 to 2 (indexed by LED_Display_Sw), giving the visibility of
        /// the three LED_Display rectangles in order.
        /// </summary>
        private bool[][] LED_Display_Map =
        {
            new bool[] {true, false, true},
            new bool[] {true, true, false},
            new bool[] {false, true, true}
        };
        /// <summary>
        /// Twelve rows of seven flags, one flag per rectangle child of a digit Grid, with true
        /// meaning Visible in SetNumber. Rows 0 to 9 are used for digit values and row 11 for
        /// leading positions that the device receives as 0x20.
        /// </summary>
        private bool[][] digitMap =
        {
            new bool[] {false,false,false,false,false,false,true},
            new bool[] {true,false,false,true,true,true,true},
            new bool[] {false,false,true,false,false,true,false},
            new bool[] {false,false,false,false,true,true,false},
            new bool[] {true,false,false,true,true,false,false},
            new bool[] {false,true,false,false,true,false,false},
            new bool[] {false,true,false,false,false,false,false},
            new bool[] {false,false,false,true,true,true,true},
            new bool[] {false,false,false,false,false,false,false},
            new bool[] {false,false,false,false,true,false,false},
            new bool[] {true,true,true,true,true,true,false},
            new bool[] {true,true,true,true,true,true,true}
        };
        private Main window;
        private HIDB54D hid;

        private System.Byte _ledcpugpufan = 3;
        /// <summary>
        /// Display mode: 0 CPU temperature, 1 GPU temperature, 2 fan reading, 3 cycling through all
        /// three. Each set is copied into hid.Uinote and followed by SetNot, so the value must also
        /// be a valid index into DisplayMode_StackPanel.
        /// </summary>
        private byte LEDcpugpufan
        {
            get { return _ledcpugpufan; }
            set
            {
                _ledcpugpufan = value;
                if (hid != null)
                {
                    hid.Uinote.LEDcpugpufan = value;
                    hid.SetNot();
                }
            }
        }

        private System.Byte _dataSource = 0;
        /// <summary>
        /// Selects what feeds the two small numbers: 0 CPU power and utilization, 1 the selected
        /// GPU's power and utilization. Any other value leaves both at 0.
        /// </summary>
        private byte DataSource
        {
            get { return _dataSource; }
            set
            {
                _dataSource = value;
                if (hid != null)
                {
                    hid.Uinote.DataSource = value;
                    hid.SetNot();
                }
            }
        }

        private int _loop_SecondsMax = 3;
        /// <summary>
        /// Seconds each reading stays on screen in cycling mode, because the timer ticks once per
        /// second and Loop_S counts ticks.
        /// </summary>
        private int Loop_SecondsMax
        {
            get { return _loop_SecondsMax; }
            set
            {
                _loop_SecondsMax = value;
                if (hid != null)
                {
                    hid.Uinote.Loop_SecondsMax = value;
                    hid.SetNot();
                }
            }
        }

        #region  GpuListIndex FanListIndex
        private System.Byte _gpu_Selection = 0;
        /// <summary>
        /// Index into cpuid's GPU sensor lists, kept in step with ComboBoxGPU. Thread_FanIDxAll
        /// resets it to 0 when it is out of range, for example 255 after the combo's SelectedIndex
        /// of -1 is cast to byte.
        /// </summary>
        private byte GPU_Selection
        {
            get { return _gpu_Selection; }
            set
            {
                _gpu_Selection = value;
                if (hid != null)
                {
                    hid.Uinote.GpuListIndex = value;
                    hid.SetNot();
                }
            }
        }

        private System.Byte _fan_Selection = 0;
        /// <summary>
        /// Index into cpuid.ListSensorFan, kept in step with ComboBoxFAN, and reset to 0 the same
        /// way as GPU_Selection.
        /// </summary>
        private byte FAN_Selection
        {
            get { return _fan_Selection; }
            set
            {
                _fan_Selection = value;
                if (hid != null)
                {
                    hid.Uinote.FanListIndex = value;
                    hid.SetNot();
                }
            }
        }
        #endregion
        #region  DisplayOff
        private System.Byte _displayOff_int = 0;
        /// <summary>
        /// Also indexes DisplayOff_StackPanel. Only the value 0 lets suspend and session end stop
        /// the timer and turn the lights off through OffLite.
        /// </summary>
        private byte DisplayOff_int
        {
            get { return _displayOff_int; }
            set
            {
                _displayOff_int = value;
                if (hid != null)
                {
                    hid.Uinote.PCisLiteOff = value;
                    hid.SetNot();
                }
            }
        }
        #endregion
        /// <summary>
        /// StartClock runs here, so hid must be non-null and the XAML controls already built by
        /// InitializeComponent.
        /// </summary>
        public auraLiteIIdigital(HIDB54D hIDB54D)
        {
            InitializeComponent();
            window = (Main)App.Current.Properties["winmain"];
            hid = hIDB54D;
            StartClock();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
        }

        public void ExitControl()
        {
            StopClock();
        }

        /// <summary>
        /// Dispatcher.Invoke runs the switch synchronously on the UI thread, because StopClock,
        /// StartClock and the controls they touch belong to that thread. The method returns 0 for
        /// every type.
        /// </summary>
        public int DeviceNotifyCallback(IntPtr context, int type, IntPtr setting)
        {
            Dispatcher.Invoke(() => {
                switch (type)
                {
                    case PBT_APMSUSPEND:
                        // 系統即將進入睡眠
                        GallaRo.GACommanFun.AppendLogWithTimestamp("DeviceNotifyCallback:System is suspending operation.");
                        if (DisplayOff_int == 0)
                        {
                            StopClock();
                            hid.OffLite();
                        }
                        break;
                    // The clock restarts on resume even when DisplayOff_int is nonzero and it was
                    // never stopped; StartClock then reloads settings and calls Start on the
                    // existing timer.
                    case PBT_APMRESUMEAUTOMATIC:
                        // 系統從睡眠中恢復
                        GallaRo.GACommanFun.AppendLogWithTimestamp("DeviceNotifyCallback:Operation is resuming automatically from a low-power state.");
                        StartClock();
                        break;
                }
            });
            return 0;
        }

        /// <summary>
        /// Same shutdown path as a suspend, so the lights go off at logoff or shutdown only when
        /// DisplayOff_int is 0.
        /// </summary>
        public void OnSessionEnding(object sender, Microsoft.Win32.SessionEndingEventArgs e)
        {
            // 處理所有控制項相關的操作
            Console.WriteLine(GallaRo.OEMManager.Current.APP_NAME + ": The system is shutting down or logging off. Reason:" + e.Reason.ToString() + "");
            GallaRo.GACommanFun.AppendLogWithTimestamp($@"The system is shutting down or logging off. Reason: {e.Reason}");
            if (DisplayOff_int == 0)
            {
                StopClock();
                hid.OffLite();
            }
        }

        /// <summary>
        /// Takes cpuid from App properties when the field is unset and sets CpuRun from
        /// cpuid.HookNo. StartClock returns right away whenever CpuRun is false.
        /// </summary>
        public void Init_CpuId()
        {
            if (cpuid == null)
            {
                cpuid = (CPUID)App.Current.Properties["cpuid"];
            }
            if (cpuid == null)
            {
                return;
            }
            // HookNo 0 means the sensor path is set but readings may not be ready yet, so StartClock
            // is tried again after a short wait. -1 means no path, and the clock stays off.
            switch (cpuid.HookNo)
            {
                // The retry goes through Dispatcher.BeginInvoke because the delay's continuation
                // runs off the UI thread. It repeats every 500 ms for as long as HookNo stays 0.
                case 0:
                    // 設置了路徑但沒錯誤 防調用太快
                    CpuRun = false; Task.Delay(500).ContinueWith(t => Dispatcher.BeginInvoke(new Action(StartClock)));
                    break;
                case -1:
                    // 沒讀取路徑
                    CpuRun = false; break;
                // Any HookNo other than 0 or -1 is treated as ready.
                default:
                    // 一切正常
                    CpuRun = true; break;
            }
        }

        private void StopClock()
        {
            if (clockTimer != null)
            {
                clockTimer.Stop();
            }
        }

        /// <summary>
        /// Also the retry target of Init_CpuId. Settings are read from hid.Uinote after GetNot and
        /// written back through the property setters, so each one is saved again with SetNot.
        /// Checking radio buttons and setting SelectedIndex also raises their change handlers.
        /// </summary>
        private async void StartClock()
        {
            Init_CpuId();
            if (!CpuRun)
            {
                return;
            }
            hid.GetNot();
            RadioButton rb = new RadioButton();
            // With a transport, the device's own CPU, GPU and Fan flags decide the mode when
            // exactly one of them is 1. Any other combination falls back to the saved hid.Uinote
            // value.
            if (hid._transport != null)
            {
                await hid.GetLite();
                if (hid.Cpu == 0x1 && hid.Gpu == 0x0 && hid.Fan == 0x0) //CPU
                {
                    LEDcpugpufan = 0;
                }
                else if (hid.Cpu == 0x0 && hid.Gpu == 0x1 && hid.Fan == 0x0) //Gpu
                {
                    LEDcpugpufan = 1;
                }
                else if (hid.Cpu == 0x0 && hid.Gpu == 0x0 && hid.Fan == 0x1) //Fan
                {
                    LEDcpugpufan = 2;
                }
                else
                {
                    LEDcpugpufan = hid.Uinote.LEDcpugpufan;
                }
            }
            else
            {
                LEDcpugpufan = hid.Uinote.LEDcpugpufan;
            }

            // Relies on the stack panel children being in mode order, so a saved mode of 3 needs a
            // fourth child.
            rb = DisplayMode_StackPanel.Children[LEDcpugpufan] as RadioButton;
            rb.IsChecked = true;

            DataSource = hid.Uinote.DataSource;
            rb = DataSource_StackPanel.Children[DataSource] as RadioButton;
            rb.IsChecked = true;

            // Maps the saved seconds onto combo indexes 0 to 4. An unlisted value selects index 2,
            // and ComboBoxSeconds_SelectionChanged then turns that into 10 seconds.
            Loop_SecondsMax = hid.Uinote.Loop_SecondsMax;
            switch (Loop_SecondsMax)
            {
                case 3:
                    ComboBoxSeconds.SelectedIndex = 0;
                    break;
                case 5:
                    ComboBoxSeconds.SelectedIndex = 1;
                    break;
                case 10:
                    ComboBoxSeconds.SelectedIndex = 2;
                    break;
                case 30:
                    ComboBoxSeconds.SelectedIndex = 3;
                    break;
                case 60:
                    ComboBoxSeconds.SelectedIndex = 4;
                    break;
                default:
                    ComboBoxSeconds.SelectedIndex = 2;
                    break;
            }

            // The helpers refill the combos and return the saved index, or 0 when it is out of
            // range or CpuRun is false.
            GPU_Selection = GetList_CpuIDGpu(hid.Uinote.GpuListIndex);
            FAN_Selection = GetList_CpuIDFan(hid.Uinote.FanListIndex);
            DisplayOff_int = hid.Uinote.PCisLiteOff;
            rb = DisplayOff_StackPanel.Children[DisplayOff_int] as RadioButton;
            rb.IsChecked = true;
            // The timer is created once and reused, so later StartClock calls only restart it and
            // never add a second Tick handler.
            if (clockTimer == null)
            {
                clockTimer = new System.Windows.Threading.DispatcherTimer();
                clockTimer.Interval = TimeSpan.FromSeconds(1);
                clockTimer.Tick += (sender, e) =>
                {
                    Thread_FanIDxAll();
                };
            }
            clockTimer.Start();
        }

        /// <summary>
        /// Runs on each timer tick. It clamps the selections, picks the main reading from the mode,
        /// picks the two small readings from DataSource, renders all of them into the preview, and
        /// sends the digits with indicator flags to the device.
        /// </summary>
        public void Thread_FanIDxAll()
        {
            float temp = 0.0f;
            float data1 = 0.0f;
            float data2 = 0.0f;

            // Guards list indexing below. An empty list still sets the index to 0, which is why
            // every list read also checks Count.
            if (GPU_Selection >= cpuid.ListSensorGpuTEM.Count)
            {
                GPU_Selection = 0;
            }
            if (FAN_Selection >= cpuid.ListSensorFan.Count)
            {
                FAN_Selection = 0;
            }

            switch (LEDcpugpufan)
            {
                case 0:
                    temp = cpuid.sENSORcpuTEM.Value;
                    Loop_LEDcpugpufan = LEDcpugpufan;
                    LED_Display_Sw(Loop_LEDcpugpufan);
                    break;
                case 1:
                    temp = cpuid.ListSensorGpuTEM.Count > 0 ? cpuid.ListSensorGpuTEM[GPU_Selection].Value : 0.0f;
                    Loop_LEDcpugpufan = LEDcpugpufan;
                    LED_Display_Sw(Loop_LEDcpugpufan);
                    break;
                case 2:
                    temp = cpuid.ListSensorFan.Count > 0 ? cpuid.ListSensorFan[FAN_Selection].Value : 0.0f;
                    Loop_LEDcpugpufan = LEDcpugpufan;
                    LED_Display_Sw(Loop_LEDcpugpufan);
                    break;
                // Cycling mode example with Loop_SecondsMax 3: Loop_S goes 1 to 2 to 3 to 4 over
                // three ticks, then resets to 1 and Loop_Count advances. CPU, GPU and fan each
                // show for three seconds, and Loop_Count wraps from 3 back to 0.
                case 3:
                    if (Loop_Count >= 3)
                    {
                        Loop_Count = 0;
                    }
                    if (Loop_Count == 0)
                    {
                        Loop_LEDcpugpufan = 0;
                        temp = cpuid.sENSORcpuTEM.Value;
                        LED_Display_Sw(Loop_LEDcpugpufan);
                    }
                    if (Loop_Count == 1)
                    {
                        Loop_LEDcpugpufan = 1;
                        temp = cpuid.ListSensorGpuTEM.Count > 0 ? cpuid.ListSensorGpuTEM[GPU_Selection].Value : 0.0f;
                        LED_Display_Sw(Loop_LEDcpugpufan);
                    }
                    if (Loop_Count == 2)
                    {
                        Loop_LEDcpugpufan = 2;
                        temp = cpuid.ListSensorFan.Count > 0 ? cpuid.ListSensorFan[FAN_Selection].Value : 0.0f;
                        LED_Display_Sw(Loop_LEDcpugpufan);
                    }
                    Loop_S++;
                    if (Loop_S > Loop_SecondsMax)
                    {
                        Loop_S = 1; Loop_Count++;
                    }
                    break;
            }
            switch (DataSource)
            {
                case 0:
                    data1 = cpuid.sENSORcpuPOW.Value;
                    data2 = cpuid.sENSORcpuUTI.Value;
                    break;
                case 1:
                    data1 = cpuid.ListSensorGpuPOW.Count > 0 ? cpuid.ListSensorGpuPOW[GPU_Selection].Value : 0.0f;
                    data2 = cpuid.ListSensorGpuUTI.Count > 0 ? cpuid.ListSensorGpuUTI[GPU_Selection].Value : 0.0f;
                    break;
            }

            (byte ledNum1, byte ledNum2, byte ledNum3, byte ledNum4) = SetNumber8888(temp, !(Loop_LEDcpugpufan == 2));
            (byte d1, byte d2, byte d3) = SetNumber888W(data1);
            (byte d4, byte d5, byte d6) = SetNumber188(data2);

            byte LEDON_Point = 0x0;
            byte LEDDisplayUnit_F = 0x0;
            byte LEDDisplayMode_CPU = 0x0;
            byte LEDDisplayMode_GPU = 0x0;
            byte LEDDisplayMode_FAN = 0x0;
            byte LED_BatteryUnit = 0x0;
            // Fixed for every frame; only the digits and the unit and mode flags change per tick.
            byte LEDMarqueeEffect = 0x5;

            // Fan frames carry only the FAN mode flag, with no point or unit. Temperature frames
            // set the point and unit flags from window.Temperature (1 or 2; any other value leaves
            // them 0) and light the CPU or GPU flag.
            if (Loop_LEDcpugpufan == 2)
            {
                LEDON_Point = 0x0;
                LEDDisplayMode_CPU = 0x0;
                LEDDisplayMode_GPU = 0x0;
                LEDDisplayMode_FAN = 0x1;
            }
            else
            {
                if (window.Temperature == 1)
                {
                    LEDON_Point = 0x1; LEDDisplayUnit_F = 0x1;
                }
                if (window.Temperature == 2)
                {
                    LEDON_Point = 0x1; LEDDisplayUnit_F = 0x2;
                }
                if (Loop_LEDcpugpufan == 0)
                {
                    LEDDisplayMode_CPU = 0x1; LEDDisplayMode_GPU = 0x0; LEDDisplayMode_FAN = 0x0;
                }
                if (Loop_LEDcpugpufan == 1)
                {
                    LEDDisplayMode_CPU = 0x0; LEDDisplayMode_GPU = 0x1; LEDDisplayMode_FAN = 0x0;
                }
            }

            hid.SetLite(ledNum1, ledNum2, ledNum3, ledNum4, LEDON_Point, d1, d2, d3, d4, d5, d6, LEDDisplayUnit_F, LEDDisplayMode_CPU, LEDDisplayMode_GPU, LEDDisplayMode_FAN, LED_BatteryUnit, LEDMarqueeEffect);
        }

        /// <summary>
        /// Refills ComboBoxGPU with GPU temperature sensor names. Setting SelectedIndex raises
        /// ComboBoxGPU_SelectionChanged, which also updates GPU_Selection. Exceptions are swallowed
        /// and G is returned unchanged.
        /// </summary>
        public byte GetList_CpuIDGpu(byte G)
        {
            if (!CpuRun)
            {
                return 0;
            }
            try
            {
                if (ComboBoxGPU != null)
                {
                    ObservableCollection<String> items2 = new ObservableCollection<String>(
                                                          cpuid.ListSensorGpuTEM.Select(g => g.deviceName));
                    ComboBoxGPU.Items.Clear();
                    ComboBoxGPU.ItemsSource = items2;
                    if (items2.Count > G)
                    {
                        ComboBoxGPU.SelectedIndex = G;
                    }
                    else
                    {
                        ComboBoxGPU.SelectedIndex = 0; return 0;
                    }
                }
            }
            catch
            {
            }
            return G;
        }

        /// <summary>
        /// Same as GetList_CpuIDGpu but for fan sensor names. An empty list gets one more read
        /// after a 500 ms Thread.Sleep, which blocks the UI thread for that time.
        /// </summary>
        public byte GetList_CpuIDFan(byte F)
        {
            if (!CpuRun)
            {
                return 0;
            }
            try
            {
                if (ComboBoxFAN != null)
                {
                    ObservableCollection<String> items2 = new ObservableCollection<String>(
                                                          cpuid.ListSensorFan.Select(g => g.sensorName));
                    ComboBoxFAN.Items.Clear();
                    ComboBoxFAN.ItemsSource = items2;

                    if (items2.Count == 0)
                    {
                        Thread.Sleep(500);
                        items2 = new ObservableCollection<String>(cpuid.ListSensorFan.Select(g => g.sensorName));
                        ComboBoxFAN.ItemsSource = items2;
                    }

                    if (items2.Count > F)
                    {
                        ComboBoxFAN.SelectedIndex = F;
                    }
                    else
                    {
                        ComboBoxFAN.SelectedIndex = 0; return 0;
                    }
                }
            }
            catch
            {
            }
            Console.WriteLine(string.Format("Fan: {0} ", cpuid.ListSensorFan.Count));
            Console.WriteLine(string.Format("FanPWM: {0} ", cpuid.ListSensorFanPWM.Count));
            Console.WriteLine(string.Format("FanMax: {0} ", cpuid.ListSensorFanMax.Count));
            return F;
        }

        /// <summary>
        /// b must be 0 to 2. Fan mode always shows unit rectangles 0 and 2. Other modes follow
        /// window.Temperature 1 or 2, and any other value leaves the unit rectangles as they were.
        /// </summary>
        public void LED_Display_Sw(byte b)
        {
            Rectangle[] rectangles = new Rectangle[3];
            for (int i = 0; i < 3; i++)
            {
                rectangles[i] = (Rectangle)LED_Display.Children[i];
            }
            Rectangle[] rectangles2 = new Rectangle[3];
            for (int i = 0; i < 3; i++)
            {
                rectangles2[i] = (Rectangle)LED_DisplayUnit.Children[i];
            }

            bool[] segments = LED_Display_Map[b];
            for (int i = 0; i < 3; i++)
            {
                rectangles[i].Visibility = segments[i] ? Visibility.Visible : Visibility.Collapsed;
            }
            if (b == 2)
            {
                rectangles2[0].Visibility = Visibility.Visible;
                rectangles2[1].Visibility = Visibility.Collapsed;
                rectangles2[2].Visibility = Visibility.Visible;
            }
            else
            {
                if (window.Temperature == 1)
                {
                    rectangles2[0].Visibility = Visibility.Visible;
                    rectangles2[1].Visibility = Visibility.Visible;
                    rectangles2[2].Visibility = Visibility.Collapsed;
                }
                if (window.Temperature == 2)
                {
                    rectangles2[0].Visibility = Visibility.Collapsed;
                    rectangles2[1].Visibility = Visibility.Visible;
                    rectangles2[2].Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// g must have at least seven Rectangle children in digitMap column order, and i must be 0
        /// to 11.
        /// </summary>
        public void SetNumber(Grid g, int i)
        {
            Rectangle[] rectangles = new Rectangle[7];
            for (int j = 0; j < 7; j++)
            {
                rectangles[j] = (Rectangle)g.Children[j];
            }

            bool[] segments = digitMap[i];
            for (int j = 0; j < 7; j++)
            {
                rectangles[j].Visibility = segments[j] ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Renders a four-digit value and returns the digits for SetLite, with 0x20 in each leading
        /// position. A temperature is scaled by ten for one decimal place after an optional
        /// Fahrenheit conversion, which first truncates to whole degrees.
        /// </summary>
        public (byte, byte, byte, byte) SetNumber8888(float number, bool isTemp = true)
        {
            LED_NumberDot.Visibility = Visibility.Visible;
            if (isTemp)
            {
                if (window.Temperature == 2)
                {
                    // Example: 45.6 °C becomes (int)82.08 + 32 = 114 °F, then 1140 after the
                    // scaling below, giving digits 1, 1, 4, 0.
                    number = ((int)(number * 9f / 5f) + 32);
                }
                number *= 10;
                LED_NumberDot.Visibility = Visibility.Hidden;
            }
            if (number > 9999)
            {
                number = 9999;
            }

            // Float division and modulo, then truncation by the byte cast. For 456: 456/1000 gives
            // 0.456 and so 0; 4.56 gives 4; 45.6 % 10 gives 5.6 and so 5; 456 % 10 gives 6.
            byte d0 = (byte)((number / 1000) % 10);
            byte d1 = (byte)((number / 100) % 10);
            byte d2 = (byte)((number / 10) % 10);
            byte d3 = (byte)(number % 10);

            // The threshold picks how many leading positions are blank. For example, 456 is under
            // 1000 and returns (0x20, 4, 5, 6).
            if (number < 10)
            {
                SetNumber(LED_Number8000, 11);
                SetNumber(LED_Number0800, 11);
                SetNumber(LED_Number0080, 11);
                SetNumber(LED_Number0008, d3);
                return (0x20, 0x20, 0x20, d3);
            }
            else if (number < 100)
            {
                SetNumber(LED_Number8000, 11);
                SetNumber(LED_Number0800, 11);
                SetNumber(LED_Number0080, d2);
                SetNumber(LED_Number0008, d3);
                return (0x20, 0x20, d2, d3);
            }
            else if (number < 1000)
            {
                SetNumber(LED_Number8000, 11);
                SetNumber(LED_Number0800, d1);
                SetNumber(LED_Number0080, d2);
                SetNumber(LED_Number0008, d3);
                return (0x20, d1, d2, d3);
            }
            else if (number > 1000)
            {
                SetNumber(LED_Number8000, d0);
                SetNumber(LED_Number0800, d1);
                SetNumber(LED_Number0080, d2);
                SetNumber(LED_Number0008, d3);
            }
            return (d0, d1, d2, d3);
        }

        /// <summary>
        /// Three-digit version for the first small reading, capped at 999. For example, 65.4 W
        /// gives d1 = 6 and d2 = 5 and returns (0x20, 6, 5).
        /// </summary>
        public (byte, byte, byte) SetNumber888W(float number)
        {
            if (number > 999)
            {
                number = 999;
            }
            byte d0 = (byte)((number / 100) % 10);
            byte d1 = (byte)((number / 10) % 10);
            byte d2 = (byte)(number % 10);

            if (number < 10)
            {
                SetNumber(LED_Number800, 11);
                SetNumber(LED_Number080, 11);
                SetNumber(LED_Number008, d2);
                return (0x20, 0x20, d2);
            }
            else if (number < 100)
            {
                SetNumber(LED_Number800, 11);
                SetNumber(LED_Number080, d1);
                SetNumber(LED_Number008, d2);
                return (0x20, d1, d2);
            }
            else if (number > 100)
            {
                SetNumber(LED_Number800, d0);
                SetNumber(LED_Number080, d1);
                SetNumber(LED_Number008, d2);
            }
            return (d0, d1, d2);
        }

        /// <summary>
        /// Three-digit version for the second small reading, capped at 199. A utilization of 100 or
        /// more therefore shows 1 followed by two digits, and every call logs the value to the
        /// console.
        /// </summary>
        public (byte, byte, byte) SetNumber188(float number)
        {
            if (number > 199)
            {
                number = 199;
            }
            byte d0 = (byte)((number / 100) % 10);
            byte d1 = (byte)((number / 10) % 10);
            byte d2 = (byte)(number % 10);

            if (number < 10)
            {
                SetNumber(LED_Number100, 11);
                SetNumber(LED_Number180, 11);
                SetNumber(LED_Number108, d2);
                System.Console.WriteLine($@"SetNumber188 number < 10 {number}");
                return (0x20, 0x20, d2);
            }
            else if (number < 100)
            {
                SetNumber(LED_Number100, 11);
                SetNumber(LED_Number180, d1);
                SetNumber(LED_Number108, d2);
                System.Console.WriteLine($@"SetNumber188 number < 100 {number}");
                return (0x20, d1, d2);
            }
            else if (number > 100)
            {
                SetNumber(LED_Number100, d0);
                SetNumber(LED_Number180, d1);
                SetNumber(LED_Number108, d2);
            }
            System.Console.WriteLine($@"SetNumber188 {number}");
            return (d0, d1, d2);
        }

        /// <summary>
        /// Tag holds the mode number for the checked radio button. These handlers also fire when
        /// StartClock sets IsChecked.
        /// </summary>
        private void DisplayMode_Checked(object sender, RoutedEventArgs e)
        {
            LEDcpugpufan = Convert.ToByte((sender as RadioButton).Tag);
        }
        private void DataSource_Checked(object sender, RoutedEventArgs e)
        {
            DataSource = Convert.ToByte((sender as RadioButton).Tag);
        }
        /// <summary>
        /// Index 0 to 4 maps to 3, 5, 10, 30 or 60 seconds. Any other index, such as -1, leaves
        /// Loop_SecondsMax unchanged.
        /// </summary>
        private void ComboBoxSeconds_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selectedItem = ComboBoxSeconds.SelectedItem;
            switch (ComboBoxSeconds.SelectedIndex)
            {
                case 0:
                    Loop_SecondsMax = 3;
                    break;
                case 1:
                    Loop_SecondsMax = 5;
                    break;
                case 2:
                    Loop_SecondsMax = 10;
                    break;
                case 3:
                    Loop_SecondsMax = 30;
                    break;
                case 4:
                    Loop_SecondsMax = 60;
                    break;
            }
        }
        /// <summary>
        /// SelectedIndex -1 casts to 255, which the next tick resets to 0.
        /// </summary>
        private void ComboBoxGPU_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            string selectedText = ComboBoxGPU.SelectedItem as string;
            GPU_Selection = (byte)ComboBoxGPU.SelectedIndex;
            Console.WriteLine($"選擇項目: {selectedText}, 索引: {GPU_Selection}");
        }
        private void ComboBoxFAN_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            string selectedText = ComboBoxFAN.SelectedItem as string;
            FAN_Selection = (byte)ComboBoxFAN.SelectedIndex;
            Console.WriteLine($"選擇項目: {selectedText}, 索引: {FAN_Selection}");
        }
        /// <summary>
        /// The Tag value is saved and also used as an index into DisplayOff_StackPanel on the next
        /// StartClock.
        /// </summary>
        private void DisplayOff_Checked(object sender, RoutedEventArgs e)
        {
            DisplayOff_int = Convert.ToByte((sender as RadioButton).Tag);
        }
    }
}
