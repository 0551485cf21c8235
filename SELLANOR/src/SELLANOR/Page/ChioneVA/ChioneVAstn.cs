/*
 * Shows live fan, pump and temperature readings both on screen and on a device. A background loop
 * polls the shared CPUID object about every 100 ms. It turns the chosen fan and pump sensors into
 * percentages of user-set maximums, and the chosen CPU or GPU temperature into three digits. It
 * draws them through the Dispatcher and sends byte reports through the HIDB533 object. Settings
 * live in user.c: the constructor loads and applies them before starting the loop, and each UI
 * handler changes one setting, sends the matching report and saves. The loop and the handlers
 * share this control's fields.
 */
using HidSharp;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace SELLANOR.Page.ChioneVA
{
    /// <summary>
    /// ChioneVAstn.xaml 的互動邏輯
    /// </summary>
    public partial class ChioneVAstn : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// These two values are the modes stored in user.c.Display. Mode 0 selects the single-gap
        /// gauges (SetVisibilityForFan, SetVisibilityForPumpClock) and the one-bit table in
        /// NoToByByte. Mode 1 selects the stacked gauges and the filling table.
        /// </summary>
        private const int FAN_DISPLAY_CLOCK = 0;
        private const int FAN_DISPLAY_STACK = 1;
        /// <summary>
        /// The hosting window. The loop reads its Temperature setting on every pass through
        /// ChangeTempUnit, so a unit change made there shows up within one poll.
        /// </summary>
        private Main window;
        /// <summary>
        /// Every device report leaves through this object: 0x60 carries the on/off flags, 0x61 the
        /// fan gauge, 0x62 the pump gauge and 0x63 the temperature digits.
        /// </summary>
        private HIDB533 hid;
        private HIDB533.IniFile ini;
        private string iniPath;
        private string iniFolderPath;
        /// <summary>
        /// Shared sensor source taken from the application properties in the constructor. The loop
        /// copies its lists into the fields below at the start of every pass.
        /// </summary>
        public CPUID cpuid;
        /// <summary>
        /// Milliseconds the loop waits between passes through Task.Delay. Reading sensors and
        /// waiting on the Dispatcher add to this, so a pass is never shorter than this value.
        /// </summary>
        private int CpuDelay = 100;
        /// <summary>
        /// Last digit bytes and unit flag sent in a 0x63 report. SetCpuTemp and SetGpuTemp both
        /// compare against them and skip the send when all four match, so an unchanged reading
        /// costs no device traffic. Because both paths share this cache, switching between CPU and
        /// GPU sources sends only when the digits differ.
        /// </summary>
        private byte TempH = 0;
        private byte TempL = 0;
        private byte TempLl = 0;
        private byte TempD = 0;
        private int FwH = 0;
        private int FwL = 0;
        /// <summary>
        /// Thread that runs Thread_CPUIDxFan. AsyncCpu_Init and CpuIdHook each assign a new one.
        /// </summary>
        private Thread ThreadFan;
        /// <summary>
        /// Snapshots of the CPUID fan lists and the CPU temperature sensor, reassigned at the top
        /// of every pass. MenuList walks FanRPM and FanPWM in that order, RPM sensors first.
        /// </summary>
        private List<CPUID.SENSOR> FanRPM;
        private List<CPUID.SENSOR> FanPWM;
        private CPUID.SENSOR sENSORcpuTEM;
        private List<CPUID.SENSOR> sENSORgpuTEM;
        /// <summary>
        /// Combined RPM plus PWM sensor count seen on the previous pass. It starts at 0, so the
        /// menus are first filled on the first pass that finds any sensor. After that they are
        /// rebuilt only when the count changes, not when a sensor is renamed at the same count.
        /// </summary>
        private int MenuFanTotal = 0;
        /// <summary>
        /// Running positions while MenuList adds entries. Both start at 0 and rise together, and
        /// MenuPump is the index handed to AddMenuItem for both menus.
        /// </summary>
        private int MenuFan = 0;
        private int MenuPump = 0;
        /// <summary>
        /// Copy of window.Temperature taken by ChangeTempUnit. A value of 1 maps to Celsius tenths
        /// and 2 to whole Fahrenheit degrees; any other value leaves Covert_TempUnit as it was.
        /// </summary>
        private int Tem = 1;
        /// <summary>
        /// Names last picked in the fan and pump menus. The loop itself matches sensors against
        /// user.c.FanSpeedName and PumpSpeedName, which the click handlers set to the same text.
        /// </summary>
        private string selectedFanName = "-";
        private string selectedPumpName = "-";
        /// <summary>
        /// Loop condition for Thread_CPUIDxFan. The loop is a do-while that tests this after its
        /// delay, so once ExitControl sets it to false the pass under way still finishes.
        /// </summary>
        private bool bRunThread = false;
        /// <summary>
        /// Persisted settings. The constructor calls FileReadUser before any of the Init methods,
        /// since each of them reads user.c. Handlers write changes back with FileWriteUser.
        /// </summary>
        private User user = new User();
        private int selectGpuIndex = 0;

        /// <summary>
        /// Byte flags that USB_60H_VA sends in the order Fan, Pum, Whi, Blu, Lig. Each is 1 when
        /// its checkbox is checked and 0 when not. Fan and Blu always change together, as do Pum
        /// and Whi, and Lig follows the scale checkbox.
        /// </summary>
        private byte StnLightOnOf_Fan = 1;
        private byte StnLightOnOf_Pum = 1;
        private byte StnLightOnOf_Whi = 1;
        private byte StnLightOnOf_Blu = 1; 
        private byte StnLightOnOf_Lig = 1;
        /// <summary>
        /// With 0, the temperature methods show Celsius with one decimal place: three digits taken
        /// from tenths, capped at 99.9. With 1, they show whole Fahrenheit degrees. Only
        /// ChangeTempUnit sets this.
        /// </summary>
        private int Covert_TempUnit = 0;
        /// <summary>
        /// Set in pairs, so that exactly one is true after a GPU is chosen, either in the loop or
        /// in MenuItem_Click_GpuList.
        /// </summary>
        private bool SetGpuT1 = false;
        private bool SetGpuT2 = false;

        private string selectedGpuName1 = "";
        private string selectedGpuName2 = "";
        /// <summary>
        /// Last temperatures read for the first and second GPU. The second keeps its previous
        /// value, 0 at start, on passes where only one GPU sensor exists.
        /// </summary>
        private float selectedGpuTemp1 = 0;
        private float selectedGpuTemp2 = 0;

        public bool VaRpmSwitchImg_InitB = false;
        /// <summary>
        /// Copy of user.c.Display, refreshed by VaRpmSwitchImg_Init and on every gauge update in
        /// FanSpeedFan and FanSpeedPump. VaRpmSwitchImg compares its argument with it.
        /// </summary>
        public int VaRpmSwitchImg_InitC;
        public int VaRpmSwitchVal;

        public int VaTempVal;

        /// <summary>
        /// Which GPU the loop shows in GPU mode: 0 is the first entry of ListSensorGpuTEM and 1 the
        /// second. It is loaded from user.c.GpuSetTemp and changed by MenuItem_Click_GpuList.
        /// </summary>
        private int VaGpuId = 0;

        /// <summary>
        /// Temperature source: 0 shows the CPU sensor and 1 shows a GPU sensor. It is loaded from
        /// user.c.VaMode and changed through SetMode.
        /// </summary>
        public int VaTemperature_Int = 0;
        public int VaGpuTemperature_Int = 0;

        public bool Scaleini = true;

        private bool FanSpeedSwichini = true;

        public bool PumpSpeedSwitchBool = false;
        private bool PumpSpeedSwichini = true;

        public string VaGpuName = "";

        public bool VaSpeedScale_InitB = false;

        public bool VaFanSpeedLightOnOf_InitB = false;
        public int VaFanSpeedInputNo = 0;
        /// <summary>
        /// Gauge index, at most 20, computed by FanSpeedFan or FanSpeedPump on the loop thread. The
        /// Dispatcher.Invoke that reads it blocks the loop until it has run. So the delegate sees
        /// the value just computed, not one left by the other gauge.
        /// </summary>
        private int visibleGeometry = 0;

        private Boolean StnLightOnOf_PumB = false;

        /// <summary>
        /// Set when Enter is pressed in the matching text box. The very next PreviewTextInput call
        /// clears it, and that call is the one that parses and stores the typed value.
        /// </summary>
        private bool FanSpeed_KeyDown = false;
        private bool PumpSpeed_KeyDown = false;

        public bool VaPumpSpeedLightOnOf_InitB = false;

        /// <summary>
        /// Device names of the first and second GPU. They are loaded from user.c at start and
        /// refreshed by the loop in GPU mode, and MenuItem_Click_GpuList compares the clicked
        /// header against them.
        /// </summary>
        private string GpuName1 = "";
        private string GpuName2 = "";

        public int VaPumpSpeedInputNo = 0;

        /// <summary>
        /// True only from the moment the control becomes visible until it is hidden again or
        /// ExitControl runs.
        /// </summary>
        public bool bNeedUpdateUI = false;

        /// <summary>
        /// Builds the XAML tree only. It loads no settings, takes no hid or cpuid and starts no
        /// polling loop.
        /// </summary>
        public ChioneVAstn()
        {
            this.InitializeComponent();
        }
        /// <summary>
        /// Working constructor. The Init calls apply saved settings to the controls and to the
        /// device. AsyncCpu_Init comes last, so the loop starts only after every field it reads
        /// holds its loaded value.
        /// </summary>
        public ChioneVAstn(HIDB533 hIDB533, Window win)
        {
            this.InitializeComponent();
            // The cast throws InvalidCastException unless win is a Main.
            window = (Main)win;
            hid = hIDB533;
            // Casting a null entry gives null rather than throwing, so a missing "cpuid" entry
            // only shows up when the loop first reads from cpuid.
            cpuid = (CPUID)System.Windows.Application.Current.Properties["cpuid"];
            // Must come before the Init calls, all of which read user.c.
            user.FileReadUser();

            VaRpmSwitchImg_Init();
            VaTemperature_Init();
            VaGpuName_Init();
            VaSpeedScale_Init();
            FanPumpRPM_Init();
            VaFanSpeedLightOnOf_Init();
            VaFanSpeedInputNo_Init();
            VaPumpSpeedLightOnOf_Init();
            VaPumpSpeedInputNo_Init();
            AsyncCpu_Init();

        }
        /// <summary>
        /// Fills the two GPU menu items with the device names of the first two entries of
        /// ListSensorGpuTEM. It hides the second item when there is no second name. The names come
        /// from list positions, not from selectIndex. Both callers run it on the UI thread.
        /// </summary>
        private void SetGpuName( int selectIndex )
        {
            List<CPUID.SENSOR> gpuTemList = cpuid.ListSensorGpuTEM;
            int gpuCount = gpuTemList.Count;

            string gpuNm1 = "";
            string gpuNm2 = "";
            
            //Zenrilin original just a fixed GPU display, do not select GPU.
            if (selectIndex < 1)
            {
                selectIndex = 1;
                
                gpuNm1 = gpuTemList[selectIndex - 1].deviceName;
            }

            // With no GPU sensor both names stay empty; with exactly one, only the first name is
            // filled.
            if (gpuCount > 0)
            {
                gpuNm1 = gpuTemList[0].deviceName;
            }
            if (gpuCount > 1)
            {
                gpuNm2 = gpuTemList[1].deviceName;
            }

            // Dispatcher.Invoke runs the block on the UI thread. Both callers are already on that
            // thread, so it runs at once.
            this.Dispatcher.Invoke(() =>
            {
                // Both items are first made visible with their headers. The branch below then
                // keeps the second item when its name is set, or collapses it when the name is
                // empty.
                MenuItem_Gpu1.Header = gpuNm1;
                MenuItem_Gpu1.Visibility = Visibility.Visible;
                MenuItem_Gpu2.Header = gpuNm2;
                MenuItem_Gpu2.Visibility = Visibility.Visible;

                if (!string.IsNullOrEmpty(gpuNm2))
                {
                    MenuItem_Gpu2.Header = gpuNm2;
                    MenuItem_Gpu2.Visibility = Visibility.Visible;
                    // The first item's bottom margin is set to 0 only when a second name exists;
                    // its left, top and right margins keep their current values.
                    var thickness = MenuItem_Gpu1.Margin;
                    MenuItem_Gpu1.Margin = new Thickness(thickness.Left, thickness.Top, thickness.Right, 0);
                }
                else
                {
                    MenuItem_Gpu2.Visibility = Visibility.Collapsed;
                }
            }
        );
        }

        /// <summary>
        /// Turns one GPU temperature into three digits plus a unit flag and draws them on screen.
        /// It sends a 0x63 report only when the result differs from the last one sent. It follows
        /// the same steps as SetCpuTemp and shares its TempH to TempD cache, so neither path
        /// resends digits the other has just sent.
        /// </summary>
        private void SetGpuTemp( float t )
        {
            int a = 0;
            int b = 0;
            int c = 0;

            // These first values are recomputed in whichever unit branch runs below. They remain
            // only when Covert_TempUnit is neither 0 nor 1.
            int tnCovert = Convert.ToInt32(t * 10);
            a = Convert.ToInt32(tnCovert / 100);
            b = Convert.ToInt32((tnCovert % 100) / 10);
            c = Convert.ToInt32((t * 10) % 10);

            if (t >= 99)
            {
                a = 9;
                b = 9;
                c = 9;
            }

            // Celsius: the reading is scaled to tenths and split into tens, units and tenths. For
            // 45.25, the scaled value 452.5 rounds to even as 452, giving a=4 and b=5. The
            // remainder 2.5 also rounds to even, giving c=2, so the display reads 45.2.
            if ( Covert_TempUnit == 0 )
            {
                int tnInt = Convert.ToInt32(t * 10);

                a = Convert.ToInt32(tnInt / 100);
                b = Convert.ToInt32((tnInt % 100) / 10);
                c = Convert.ToInt32((t * 10) % 10);

                // The remainder is rounded separately from tnInt, so it can reach 10. For 45.96,
                // tnInt is 460 (a=4, b=6) while the remainder 9.6 rounds to 10. Folding it to 0
                // gives 46.0, which agrees with tnInt.
                if (c == 10)
                {
                    c = 0;
                }

                // Any reading from 99 up shows 9, 9, 9, including 99.0 itself. Without this, 100.0
                // would give a=10.
                if (t >= 99)
                {
                    a = 9;
                    b = 9;
                    c = 9;
                }
            } else if ( Covert_TempUnit == 1 )
            {
                // Fahrenheit: 1.8 t + 32 is rounded to a whole number and split into hundreds,
                // tens and units. For 40, the result is 104, so a=1, b=0, c=4. This branch has no
                // cap.
                int tfInt = Convert.ToInt32(1.8f * t + 32f);

                a = Convert.ToInt32(tfInt / 100);
                b = Convert.ToInt32((tfInt % 100) / 10);
                c = Convert.ToInt32(tfInt % 10);
            }

            // Each digit goes through NoToBy to the byte the report carries. Values outside 0 to
            // 10 get the same byte as 10.
            byte tempH = NoToBy(a);

            byte tempL = NoToBy(b);

            byte tempLl = NoToBy(c);

            // Unit flag for the report: 1 for Celsius, 0 for Fahrenheit. This agrees with
            // NoConvertDotUI, which fills BlackGeometry21 white for Celsius and black for
            // Fahrenheit.
            byte tempD = Convert.ToByte(Covert_TempUnit == 0 ? 1 : 0);

            // The on-screen digits are redrawn on every call, even when the report below is
            // skipped. Each helper blocks until the Dispatcher has applied it.
            NoToByHUI(a);
            NoToByLUI(b);
            NoToByL1UI(c);
            NoConvertDotUI(Covert_TempUnit);

            // The non-short-circuit & evaluates all four comparisons, with the same result &&
            // would give. Skipping unchanged readings keeps the 100 ms loop from sending the same
            // report again and again.
            if (TempH == tempH & TempL == tempL & TempLl == tempLl & TempD == tempD)
            {
                return;
            }

            // Records what is about to be sent, so the next call compares against it.
            TempH = tempH;

            TempL = tempL;

            TempLl = tempLl;

            TempD = tempD;

            // Report layout: a leading 0, then 99 (which is 0x63, as in the method name), the
            // three digit bytes, the unit flag and three zero bytes, nine bytes in all.
            byte[] arr63H = { 0, 99, tempH, tempL, tempLl, tempD, 0, 0, 0 };
            hid.USB_63H(arr63H);
        }
        /// <summary>
        /// Same conversion as SetGpuTemp, applied to the CPU sensor value. The loop calls it when
        /// VaTemperature_Int is 0, and it shares the TempH to TempD cache with SetGpuTemp.
        /// </summary>
        private void SetCpuTemp(float t)
        {
            int a = 0;
            int b = 0;
            int c = 0;

            Console.WriteLine( string.Format( "Debug :: SetCpuTemp - Covert_TempUnit is : {0}", Covert_TempUnit ) );

            if ( Covert_TempUnit == 0)
            {
                // For 37.5 °C, tnInt is 375, giving a=3 and b=7, and the remainder 5 gives c=5, so
                // the display reads 37.5.
                int tnInt = Convert.ToInt32(t * 10);

                a = Convert.ToInt32(tnInt / 100);
                b = Convert.ToInt32((tnInt % 100) / 10);
                // The remainder of the float product is rounded here. As in SetGpuTemp, a value
                // that rounds up to 10 is folded back to 0.
                c = Convert.ToInt32((t * 10) % 10);

                if (c == 10)
                {
                    c = 0;
                }

                // From 99 up the digits are pinned to 9, 9, 9; otherwise 100.0 would give a=10.
                if (t >= 99)
                {
                    a = 9;
                    b = 9;
                    c = 9;
                }
            } else if ( Covert_TempUnit == 1 )
            {
                // For 20 °C, 1.8*20+32 = 68, so a=0, b=6, c=8. The leading zero is sent and drawn
                // like any other digit.
                int tfInt = Convert.ToInt32(1.8f * t + 32f);

                a = Convert.ToInt32(tfInt / 100);
                b = Convert.ToInt32((tfInt % 100) / 10);
                c = Convert.ToInt32(tfInt % 10);
            }

            byte tempH = NoToBy(a);

            byte tempL = NoToBy(b);

            byte tempLl = NoToBy(c);

            byte tempD = Convert.ToByte(Covert_TempUnit == 0 ? 1 : 0);

            // The UI digits are redrawn on every call, whether or not a report follows.
            NoToByHUI(a);NoToByLUI(b);NoToByL1UI(c);
            NoConvertDotUI(Covert_TempUnit);

            // The unit flag is part of this test, so a unit switch alone forces a send even when
            // the digits match.
            if (TempH == tempH & TempL == tempL & TempLl == tempLl & TempD == tempD)
            {
                return;
            }

            TempH = tempH;

            TempL = tempL;

            TempLl = tempLl;

            TempD = tempD;

            byte[] arr63H = { 0, 99, tempH, tempL, tempLl, tempD, 0, 0, 0 };
            hid.USB_63H(arr63H);
            
        }
        /// <summary>
        /// Maps a digit to the byte the 0x63 report carries for it. Each of 0 to 9 has its own
        /// value. Both 10 and every value outside 0 to 10 share the value set at the top.
        /// </summary>
        private byte NoToBy(int no)
        {
            byte @byte = 136;
            switch (no)
            {
                case 0:
                    @byte = 247; break;
                case 1:
                    @byte = 145; break;
                case 2:
                    @byte = 235; break;
                case 3:
                    @byte = 187; break;
                case 4:
                    @byte = 157; break;
                case 5:
                    @byte = 190; break;
                case 6:
                    @byte = 254; break;
                case 7:
                    @byte = 151; break;
                case 8:
                    @byte = 255; break;
                case 9:
                    @byte = 191; break;
                case 10:
                    @byte = 136;
                    break;
            }
            return @byte;
        }

        /// <summary>
        /// Draws digit no on the first on-screen digit, which is made of the seven shapes
        /// BlackGeometry to BlackGeometry6. Each case fills some shapes white and the rest black.
        /// Values outside 0 to 10 match no case and leave the shapes as they were. Invoke blocks
        /// the calling loop until the UI thread has applied the change.
        /// </summary>
        void NoToByHUI(int no)
        {
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new ThreadStart(
            delegate
            {
                switch (no)
                { 
                    case 0: BlackGeometry.Fill = System.Windows.Media.Brushes.White; BlackGeometry1.Fill = System.Windows.Media.Brushes.White; BlackGeometry2.Fill = System.Windows.Media.Brushes.White; BlackGeometry4.Fill = System.Windows.Media.Brushes.White; BlackGeometry5.Fill = System.Windows.Media.Brushes.White; BlackGeometry6.Fill = System.Windows.Media.Brushes.White;BlackGeometry3.Fill = System.Windows.Media.Brushes.Black;
                        break;
                    case 1: BlackGeometry1.Fill = System.Windows.Media.Brushes.White; BlackGeometry5.Fill = System.Windows.Media.Brushes.White; BlackGeometry.Fill = System.Windows.Media.Brushes.Black; BlackGeometry2.Fill = System.Windows.Media.Brushes.Black; BlackGeometry3.Fill = System.Windows.Media.Brushes.Black; BlackGeometry4.Fill = System.Windows.Media.Brushes.Black; BlackGeometry6.Fill = System.Windows.Media.Brushes.Black;
                        break;
                    case 2: BlackGeometry.Fill = System.Windows.Media.Brushes.White; BlackGeometry1.Fill = System.Windows.Media.Brushes.White; BlackGeometry3.Fill = System.Windows.Media.Brushes.White; BlackGeometry4.Fill = System.Windows.Media.Brushes.White; BlackGeometry6.Fill = System.Windows.Media.Brushes.White; BlackGeometry2.Fill = System.Windows.Media.Brushes.Black; BlackGeometry5.Fill = System.Windows.Media.Brushes.Black;
                        break;
                    case 3: BlackGeometry.Fill = System.Windows.Media.Brushes.White; BlackGeometry1.Fill = System.Windows.Media.Brushes.White; BlackGeometry3.Fill = System.Windows.Media.Brushes.White; BlackGeometry5.Fill = System.Windows.Media.Brushes.White; BlackGeometry6.Fill = System.Windows.Media.Brushes.White; BlackGeometry2.Fill = System.Windows.Media.Brushes.Black; BlackGeometry4.Fill = System.Windows.Media.Brushes.Black;
                        break;
                    case 4: BlackGeometry1.Fill = System.Windows.Media.Brushes.White; BlackGeometry2.Fill = System.Windows.Media.Brushes.White; BlackGeometry3.Fill = System.Windows.Media.Brushes.White; BlackGeometry5.Fill = System.Windows.Media.Brushes.White; BlackGeometry.Fill = System.Windows.Media.Brushes.Black; BlackGeometry4.Fill = System.Windows.Media.Brushes.Black; BlackGeometry6.Fill = System.Windows.Media.Brushes.Black;
                        break;
                    case 5: BlackGeometry.Fill = System.Windows.Media.Brushes.White; BlackGeometry2.Fill = System.Windows.Media.Brushes.White; BlackGeometry3.Fill = System.Windows.Media.Brushes.White; BlackGeometry5.Fill = System.Windows.Media.Brushes.White; BlackGeometry6.Fill = System.Windows.Media.Brushes.White; BlackGeometry1.Fill = System.Windows.Media.Brushes.Black; BlackGeometry4.Fill = System.Windows.Media.Brushes.Black;
                        break;
                    case 6: BlackGeometry.Fill = System.Windows.Media.Brushes.White; BlackGeometry2.Fill = System.Windows.Media.Brushes.White; BlackGeometry3.Fill = System.Windows.Media.Brushes.White; BlackGeometry4.Fill = System.Windows.Media.Brushes.White; BlackGeometry5.Fill = System.Windows.Media.Brushes.White; BlackGeometry6.Fill = System.Windows.Media.Brushes.White; BlackGeometry1.Fill = System.Windows.Media.Brushes.Black;
                        break;
                    case 7: BlackGeometry.Fill = System.Windows.Media.Brushes.White; BlackGeometry1.Fill = System.Windows.Media.Brushes.White; BlackGeometry5.Fill = System.Windows.Media.Brushes.White; BlackGeometry2.Fill = System.Windows.Media.Brushes.Black; BlackGeometry3.Fill = System.Windows.Media.Brushes.Black; BlackGeometry4.Fill = System.Windows.Media.Brushes.Black; BlackGeometry6.Fill = System.Windows.Media.Brushes.Black;
                        break;
                    case 8: BlackGeometry.Fill = System.Windows.Media.Brushes.White; BlackGeometry1.Fill = System.Windows.Media.Brushes.White; BlackGeometry2.Fill = System.Windows.Media.Brushes.White; BlackGeometry3.Fill = System.Windows.Media.Brushes.White; BlackGeometry4.Fill = System.Windows.Media.Brushes.White; BlackGeometry5.Fill = System.Windows.Media.Brushes.White; BlackGeometry6.Fill = System.Windows.Media.Brushes.White;
                        break;
                    case 9: BlackGeometry.Fill = System.Windows.Media.Brushes.White; BlackGeometry1.Fill = System.Windows.Media.Brushes.White; BlackGeometry2.Fill = System.Windows.Media.Brushes.White; BlackGeometry3.Fill = System.Windows.Media.Brushes.White; BlackGeometry5.Fill = System.Windows.Media.Brushes.White; BlackGeometry6.Fill = System.Windows.Media.Brushes.White; BlackGeometry4.Fill = System.Windows.Media.Brushes.Black;
                        break;
                    case 10: BlackGeometry3.Fill = System.Windows.Media.Brushes.White; BlackGeometry.Fill = System.Windows.Media.Brushes.Black; BlackGeometry1.Fill = System.Windows.Media.Brushes.Black; BlackGeometry2.Fill = System.Windows.Media.Brushes.Black; BlackGeometry4.Fill = System.Windows.Media.Brushes.Black; BlackGeometry5.Fill = System.Windows.Media.Brushes.Black; BlackGeometry6.Fill = System.Windows.Media.Brushes.Black;
                        break;
                }
            }));
        }

        /// <summary>
        /// Same scheme for the second digit, using shapes BlackGeometry7 to BlackGeometry13. Each
        /// case repeats the first digit's pattern with every shape number raised by seven.
        /// </summary>
        void NoToByLUI(int no)
        {
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new ThreadStart(
            delegate
            {
                switch (no)
                {
                    case 0: BlackGeometry7.Fill = System.Windows.Media.Brushes.White; BlackGeometry8.Fill = System.Windows.Media.Brushes.White; BlackGeometry9.Fill = System.Windows.Media.Brushes.White; BlackGeometry11.Fill = System.Windows.Media.Brushes.White; BlackGeometry12.Fill = System.Windows.Media.Brushes.White; BlackGeometry13.Fill = System.Windows.Media.Brushes.White; BlackGeometry10.Fill = System.Windows.Media.Brushes.Black;
                        break;
                    case 1: BlackGeometry8.Fill = System.Windows.Media.Brushes.White; BlackGeometry12.Fill = System.Windows.Media.Brushes.White; BlackGeometry7.Fill = System.Windows.Media.Brushes.Black; BlackGeometry9.Fill = System.Windows.Media.Brushes.Black; BlackGeometry10.Fill = System.Windows.Media.Brushes.Black; BlackGeometry11.Fill = System.Windows.Media.Brushes.Black; BlackGeometry13.Fill = System.Windows.Media.Brushes.Black;
                        break;
                    case 2: BlackGeometry7.Fill = System.Windows.Media.Brushes.White; BlackGeometry8.Fill = System.Windows.Media.Brushes.White; BlackGeometry10.Fill = System.Windows.Media.Brushes.White; BlackGeometry11.Fill = System.Windows.Media.Brushes.White; BlackGeometry13.Fill = System.Windows.Media.Brushes.White; BlackGeometry9.Fill = System.Windows.Media.Brushes.Black; BlackGeometry12.Fill = System.Windows.Media.Brushes.Black;
                        break;
                    case 3: BlackGeometry7.Fill = System.Windows.Media.Brushes.White; BlackGeometry8.Fill = System.Windows.Media.Brushes.White; BlackGeometry10.Fill = System.Windows.Media.Brushes.White; BlackGeometry12.Fill = System.Windows.Media.Brushes.White; BlackGeometry13.Fill = System.Windows.Media.Brushes.White; BlackGeometry9.Fill = System.Windows.Media.Brushes.Black; BlackGeometry11.Fill = System.Windows.Media.Brushes.Black;
                        break;
                    case 4: BlackGeometry8.Fill = System.Windows.Media.Brushes.White; BlackGeometry9.Fill = System.Windows.Media.Brushes.White; BlackGeometry10.Fill = System.Windows.Media.Brushes.White; BlackGeometry12.Fill = System.Windows.Media.Brushes.White; BlackGeometry7.Fill = System.Windows.Media.Brushes.Black; BlackGeometry11.Fill = System.Windows.Media.Brushes.Black; BlackGeometry13.Fill = System.Windows.Media.Brushes.Black;
                        break;
                    case 5: BlackGeometry7.Fill = System.Windows.Media.Brushes.White; BlackGeometry9.Fill = System.Windows.Media.Brushes.White; BlackGeometry10.Fill = System.Windows.Media.Brushes.White; BlackGeometry12.Fill = System.Windows.Media.Brushes.White; BlackGeometry13.Fill = System.Windows.Media.Brushes.White; BlackGeometry8.Fill = System.Windows.Media.Brushes.Black; BlackGeometry11.Fill = System.Windows.Media.Brushes.Black;
                        break;
                    case 6: BlackGeometry7.Fill = System.Windows.Media.Brushes.White; BlackGeometry9.Fill = System.Windows.Media.Brushes.White; BlackGeometry10.Fill = System.Windows.Media.Brushes.White; BlackGeometry11.Fill = System.Windows.Media.Brushes.White; BlackGeometry12.Fill = System.Windows.Media.Brushes.White; BlackGeometry13.Fill = System.Windows.Media.Brushes.White; BlackGeometry8.Fill = System.Windows.Media.Brushes.Black;
                        break;
                    case 7: BlackGeometry7.Fill = System.Windows.Media.Brushes.White; BlackGeometry8.Fill = System.Windows.Media.Brushes.White; BlackGeometry12.Fill = System.Windows.Media.Brushes.White; BlackGeometry9.Fill = System.Windows.Media.Brushes.Black; BlackGeometry10.Fill = System.Windows.Media.Brushes.Black; BlackGeometry11.Fill = System.Windows.Media.Brushes.Black; BlackGeometry13.Fill = System.Windows.Media.Brushes.Black;
                        break;
                    case 8: BlackGeometry7.Fill = System.Windows.Media.Brushes.White; BlackGeometry8.Fill = System.Windows.Media.Brushes.White; BlackGeometry9.Fill = System.Windows.Media.Brushes.White; BlackGeometry10.Fill = System.Windows.Media.Brushes.White; BlackGeometry11.Fill = System.Windows.Media.Brushes.White; BlackGeometry12.Fill = System.Windows.Media.Brushes.White; BlackGeometry13.Fill = System.Windows.Media.Brushes.White;
                        break;
                    case 9: BlackGeometry7.Fill = System.Windows.Media.Brushes.White; BlackGeometry8.Fill = System.Windows.Media.Brushes.White; BlackGeometry9.Fill = System.Windows.Media.Brushes.White; BlackGeometry10.Fill = System.Windows.Media.Brushes.White; BlackGeometry12.Fill = System.Windows.Media.Brushes.White; BlackGeometry13.Fill = System.Windows.Media.Brushes.White; BlackGeometry11.Fill = System.Windows.Media.Brushes.Black;
                        break;
                    case 10: BlackGeometry11.Fill = System.Windows.Media.Brushes.White; BlackGeometry7.Fill = System.Windows.Media.Brushes.Black; BlackGeometry8.Fill = System.Windows.Media.Brushes.Black; BlackGeometry9.Fill = System.Windows.Media.Brushes.Black; BlackGeometry10.Fill = System.Windows.Media.Brushes.Black; BlackGeometry12.Fill = System.Windows.Media.Brushes.Black; BlackGeometry13.Fill = System.Windows.Media.Brushes.Black;
                        break;
                }
            }));
        }

        /// <summary>
        /// Third digit, using shapes BlackGeometry14 to BlackGeometry20. Its patterns are listed
        /// shape by shape and do not follow the other digits' patterns by a fixed offset, so edit
        /// them against the layout of these shapes.
        /// </summary>
        void NoToByL1UI(int no)
        {
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new ThreadStart(
            delegate
            {
                switch (no)
                {
                    case 0: BlackGeometry14.Fill = System.Windows.Media.Brushes.White; BlackGeometry15.Fill = System.Windows.Media.Brushes.White; BlackGeometry16.Fill = System.Windows.Media.Brushes.White; BlackGeometry18.Fill = System.Windows.Media.Brushes.White; BlackGeometry19.Fill = System.Windows.Media.Brushes.White; BlackGeometry20.Fill = System.Windows.Media.Brushes.White;BlackGeometry17.Fill = System.Windows.Media.Brushes.Black;
                        break;
                    case 1: BlackGeometry16.Fill = System.Windows.Media.Brushes.White; BlackGeometry19.Fill = System.Windows.Media.Brushes.White; BlackGeometry14.Fill = System.Windows.Media.Brushes.Black; BlackGeometry15.Fill = System.Windows.Media.Brushes.Black; BlackGeometry17.Fill = System.Windows.Media.Brushes.Black; BlackGeometry18.Fill = System.Windows.Media.Brushes.Black; BlackGeometry20.Fill = System.Windows.Media.Brushes.Black;
                        break;
                    case 2: BlackGeometry14.Fill = System.Windows.Media.Brushes.White; BlackGeometry16.Fill = System.Windows.Media.Brushes.White; BlackGeometry17.Fill = System.Windows.Media.Brushes.White; BlackGeometry18.Fill = System.Windows.Media.Brushes.White; BlackGeometry20.Fill = System.Windows.Media.Brushes.White; BlackGeometry15.Fill = System.Windows.Media.Brushes.Black; BlackGeometry19.Fill = System.Windows.Media.Brushes.Black;
                        break;
                    case 3: BlackGeometry14.Fill = System.Windows.Media.Brushes.White; BlackGeometry15.Fill = System.Windows.Media.Brushes.White; BlackGeometry17.Fill = System.Windows.Media.Brushes.White; BlackGeometry19.Fill = System.Windows.Media.Brushes.White; BlackGeometry20.Fill = System.Windows.Media.Brushes.White; BlackGeometry18.Fill = System.Windows.Media.Brushes.Black; BlackGeometry16.Fill = System.Windows.Media.Brushes.Black;
                        break;
                    case 4: BlackGeometry15.Fill = System.Windows.Media.Brushes.White; BlackGeometry16.Fill = System.Windows.Media.Brushes.White; BlackGeometry17.Fill = System.Windows.Media.Brushes.White; BlackGeometry19.Fill = System.Windows.Media.Brushes.White; BlackGeometry14.Fill = System.Windows.Media.Brushes.Black; BlackGeometry18.Fill = System.Windows.Media.Brushes.Black; BlackGeometry20.Fill = System.Windows.Media.Brushes.Black;
                        break;
                    case 5: BlackGeometry14.Fill = System.Windows.Media.Brushes.White; BlackGeometry16.Fill = System.Windows.Media.Brushes.White; BlackGeometry17.Fill = System.Windows.Media.Brushes.White; BlackGeometry19.Fill = System.Windows.Media.Brushes.White; BlackGeometry20.Fill = System.Windows.Media.Brushes.White; BlackGeometry15.Fill = System.Windows.Media.Brushes.Black; BlackGeometry18.Fill = System.Windows.Media.Brushes.Black;
                        break;
                    case 6: BlackGeometry14.Fill = System.Windows.Media.Brushes.White; BlackGeometry15.Fill = System.Windows.Media.Brushes.White; BlackGeometry17.Fill = System.Windows.Media.Brushes.White; BlackGeometry18.Fill = System.Windows.Media.Brushes.White; BlackGeometry19.Fill = System.Windows.Media.Brushes.White; BlackGeometry20.Fill = System.Windows.Media.Brushes.White; BlackGeometry16.Fill = System.Windows.Media.Brushes.Black;
                        break;
                    case 7: BlackGeometry14.Fill = System.Windows.Media.Brushes.White; BlackGeometry16.Fill = System.Windows.Media.Brushes.White; BlackGeometry19.Fill = System.Windows.Media.Brushes.White; BlackGeometry15.Fill = System.Windows.Media.Brushes.Black; BlackGeometry17.Fill = System.Windows.Media.Brushes.Black; BlackGeometry18.Fill = System.Windows.Media.Brushes.Black; BlackGeometry20.Fill = System.Windows.Media.Brushes.Black;
                        break;
                    case 8: BlackGeometry14.Fill = System.Windows.Media.Brushes.White; BlackGeometry15.Fill = System.Windows.Media.Brushes.White; BlackGeometry16.Fill = System.Windows.Media.Brushes.White; BlackGeometry17.Fill = System.Windows.Media.Brushes.White; BlackGeometry18.Fill = System.Windows.Media.Brushes.White; BlackGeometry19.Fill = System.Windows.Media.Brushes.White; BlackGeometry20.Fill = System.Windows.Media.Brushes.White;
                        break;
                    case 9: BlackGeometry14.Fill = System.Windows.Media.Brushes.White; BlackGeometry15.Fill = System.Windows.Media.Brushes.White; BlackGeometry16.Fill = System.Windows.Media.Brushes.White; BlackGeometry17.Fill = System.Windows.Media.Brushes.White; BlackGeometry19.Fill = System.Windows.Media.Brushes.White; BlackGeometry20.Fill = System.Windows.Media.Brushes.White; BlackGeometry18.Fill = System.Windows.Media.Brushes.Black;
                        break;
                    case 10: BlackGeometry14.Fill = System.Windows.Media.Brushes.White; BlackGeometry15.Fill = System.Windows.Media.Brushes.Black; BlackGeometry16.Fill = System.Windows.Media.Brushes.Black; BlackGeometry17.Fill = System.Windows.Media.Brushes.Black; BlackGeometry18.Fill = System.Windows.Media.Brushes.Black; BlackGeometry19.Fill = System.Windows.Media.Brushes.Black; BlackGeometry20.Fill = System.Windows.Media.Brushes.Black;
                        break;
                }
            }));
        }

        /// <summary>
        /// Shows the unit: 0 fills BlackGeometry21 white and 1 fills it black. Any other value
        /// changes nothing.
        /// </summary>
        void NoConvertDotUI(int no)
        {
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new ThreadStart(
            delegate
            {
                switch (no)
                {
                    case 0: BlackGeometry21.Fill = System.Windows.Media.Brushes.White;
                        break;
                    case 1: BlackGeometry21.Fill = System.Windows.Media.Brushes.Black;
                        break;
                }
            }));
        }

        /// <summary>
        /// Runs at the start of every loop pass, so a unit chosen in the window applies to the very
        /// next conversion. It reads window from the loop thread without going through the
        /// Dispatcher.
        /// </summary>
        private void ChangeTempUnit()
        {
            Tem = window.Temperature;
            switch (Tem)
            {
                case 1:
                    Covert_TempUnit = 0;
                    break;
                case 2:
                    Covert_TempUnit = 1;
                    break;
            }
        }

        /// <summary>
        /// Sets bRunThread before starting the thread. The loop is a do-while that tests the flag
        /// after its first pass, so with the flag false it would stop after one pass.
        /// </summary>
        private void AsyncCpu_Init()
        {
            bRunThread = true;
            ThreadFan = new Thread(new ThreadStart(Thread_CPUIDxFan));
            ThreadFan.Start();
        }

        /// <summary>
        /// Starts a fresh polling thread when h is 1 and ignores any other value. It leaves
        /// bRunThread as it is, so the new loop runs one pass and continues only while the flag is
        /// true. ThreadFan is reassigned, and a loop already running keeps going alongside the new
        /// one until the flag turns false.
        /// </summary>
        public void CpuIdHook(int h)
        {
            if (h == 1)
            {
                ThreadFan = new Thread(new ThreadStart(Thread_CPUIDxFan));
                ThreadFan.Start();
            }
        }

        /// <summary>
        /// Polling loop run on ThreadFan. Each pass refreshes the sensor snapshots and the unit,
        /// and rebuilds the menus when the sensor count changed. It feeds the sensors named by the
        /// saved fan and pump choices to FanSpeedFan and FanSpeedPump, then sends the CPU or GPU
        /// temperature and waits CpuDelay ms. As an async void method it stays on ThreadFan only
        /// until the first await. Later passes continue on thread-pool threads, which is why every
        /// UI change goes through the Dispatcher.
        /// </summary>
        private async void Thread_CPUIDxFan()
        {
            // These flags persist across passes. They turn false only on a pass where the matching
            // switch is off, and true on a name match. So with the switch on and no match, the
            // label keeps whatever an earlier pass left there.
            bool FanNameFind = true;
            bool PumpNameFind = true;

            do
            {
                FanRPM = cpuid.ListSensorFan;
                FanPWM = cpuid.ListSensorFanPWM;
                sENSORcpuTEM = cpuid.sENSORcpuTEM;
                sENSORgpuTEM = cpuid.ListSensorGpuTEM;

                // The unit is refreshed before any temperature in this pass is converted.
                ChangeTempUnit();

                // Names saved by the menu clicks. They are compared exactly, case included, with
                // each sensorName.
                string fn = user.c.FanSpeedName;
                string pn = user.c.PumpSpeedName;

                // The menus are rebuilt only when the number of RPM plus PWM sensors changes.
                if (MenuFanTotal != (FanRPM.Count + FanPWM.Count))
                {
                    MenuFanTotal = (FanRPM.Count + FanPWM.Count);
                    MenuList();
                }


                // RPM sensors are checked before PWM sensors. If both lists hold a sensor with the
                // chosen name, each match calls FanSpeedFan, so the PWM reading is the one left on
                // screen and last sent.
                foreach (CPUID.SENSOR s in FanRPM)
                {
                    float t = s.Value;
                    
                    // With the fan switch off no fan reading is sent, and the label is reset to
                    // "-" at the end of the pass.
                    if (user.c.FanSpeedSwich )
                    {
                        if (s.sensorName.Equals(fn))
                        {
                            Console.WriteLine(string.Format( "Show RPMfan is :{0}", t));
                            FanSpeedFan(t);
                            FanNameFind = true;
                            // Send priority with Invoke makes the loop wait until the label is
                            // set. An empty saved name leaves the label unchanged.
                            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Send, new ThreadStart(
                                delegate
                                {
                                    if ( user.c.FanSpeedName.Length > 0 )
                                        TextBlock_MenuItem_Fan.Text = user.c.FanSpeedName;
                                }
                            ));

                        }
                    }
                    else
                    {
                        FanNameFind = false;
                    }

                    // The pump check runs against the same sensor, so one sensor drives both
                    // gauges when the fan and pump choices name it.
                    if (user.c.PumpSpeedSwich)
                    {
                        if (s.sensorName.Equals(pn))
                        {
                            FanSpeedPump(t);
                            PumpNameFind = true;
                            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Send, new ThreadStart(
                                delegate
                                {
                                    if (user.c.PumpSpeedName.Length > 0)
                                        TextBlock_MenuItem_Pump.Text = user.c.PumpSpeedName;
                                }
                            ));
                        }
                    }
                    else
                    {
                        PumpNameFind = false;
                    }

                }

                // Same two checks for PWM sensors, so either list can feed either gauge.
                foreach (CPUID.SENSOR s in FanPWM)
                {
                    float t = s.Value;

                    if (user.c.FanSpeedSwich)
                    {
                        if (s.sensorName.Equals(fn))
                        {
                            FanSpeedFan(t);
                            FanNameFind = true;
                            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Send, new ThreadStart(
                                delegate
                                {
                                    if (user.c.FanSpeedName.Length > 0)
                                        TextBlock_MenuItem_Fan.Text = user.c.FanSpeedName;
                                }
                            ));
                        }
                    }
                    else
                    {
                        FanNameFind = false;
                    }

                    if (user.c.PumpSpeedSwich)
                    {
                        if (s.sensorName.Equals(pn))
                        {
                            FanSpeedPump(t);
                            PumpNameFind = true;
                            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Send, new ThreadStart(
                                delegate
                                {
                                    if (user.c.PumpSpeedName.Length > 0)
                                        TextBlock_MenuItem_Pump.Text = user.c.PumpSpeedName;
                                }
                            ));
                        }
                    }
                    else
                    {
                        PumpNameFind = false;
                    }
                }

                // Labels are reset only when a flag is false, which happens only while the
                // matching switch is off.
                this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Send, new ThreadStart(
                delegate
                {
                    if (!FanNameFind)
                    {
                        TextBlock_MenuItem_Fan.Text = "-";
                    }
                    if (!PumpNameFind)
                    {
                        TextBlock_MenuItem_Pump.Text = "-";
                    }
                }
                ));
                
                Trace.WriteLine(" {0} {1} {2}" + sENSORcpuTEM.deviceName + sENSORcpuTEM.sensorName + sENSORcpuTEM.Value);

                // Source 0 reads sENSORcpuTEM directly, so CPUID must supply a CPU temperature
                // sensor object before the loop starts.
                if (VaTemperature_Int == 0)
                {
                    SetCpuTemp(sENSORcpuTEM.Value);
                }
                else if (VaTemperature_Int == 1)
                {
                    // GPU mode does nothing on a pass with no GPU sensor, so the last digits stay
                    // on screen and on the device.
                    if (sENSORgpuTEM != null && sENSORgpuTEM.Count > 0 && sENSORgpuTEM.Count > 0)
                    {
                        selectedGpuTemp1 = sENSORgpuTEM[0].Value;
                        GpuName1 = sENSORgpuTEM[0].deviceName;
                        // The names are written to user.c on every pass. They reach disk only when
                        // some other action calls FileWriteUser.
                        user.c.GpuSetName1 = GpuName1;
                        
                        if (sENSORgpuTEM.Count > 1)
                        {
                            selectedGpuTemp2 = sENSORgpuTEM[1].Value;
                            GpuName2 = sENSORgpuTEM[1].deviceName;
                            user.c.GpuSetName2 = GpuName2;
                        }
                        
                        // VaGpuId picks which of the two readings is shown. With VaGpuId 1 and
                        // only one GPU, selectedGpuTemp2 keeps its previous value, 0 at start.
                        if (VaGpuId == 0)
                        {
                            SetGpuT1 = true;
                            SetGpuT2 = false;
                            if (SetGpuT1)
                            {
                                SetGpuTemp(selectedGpuTemp1);
                                // SetGpuName touches menu items, so it runs through the
                                // Dispatcher. The names it shows do not depend on the argument.
                                this.Dispatcher.Invoke(new System.Action(() => SetGpuName(1)));
                            }
                        }
                        else if (VaGpuId == 1)
                        {
                            SetGpuT1 = false;
                            SetGpuT2 = true;
                            if (SetGpuT2)
                            {
                                SetGpuTemp(selectedGpuTemp2);
                                this.Dispatcher.Invoke(new System.Action(() => SetGpuName(2)));
                            }
                        }

                    }
                }

                // The await ends the pass. While bRunThread is still true, the next pass starts
                // about CpuDelay ms later, on whichever thread the continuation gets.
                await Task.Delay(CpuDelay);

            } while (bRunThread);

        }

        /// <summary>
        /// Rebuilds the fan and pump menus from the current snapshots. Every RPM sensor and then
        /// every PWM sensor is added to both menus, so the two menus list the same names in the
        /// same order. AddMenuItem clears a menu only when it receives index 0, so a rebuild with
        /// no sensors adds nothing and leaves the old entries.
        /// </summary>
        private void MenuList()
        {
            MenuFan = 0;
            MenuPump = 0;
            foreach (CPUID.SENSOR s in FanRPM)
            {
                // The first call for each menu gets index 0, which clears that menu and gives its
                // first entry a negative top margin.
                AddMenuItem(s.sensorName, MenuPump, MenuItem_Fan, MenuItem_Click_VaFanSpeedMenu);
                AddMenuItem(s.sensorName, MenuPump, MenuItem_Pump, MenuItem_Click_VaPumpSpeedMenu);
                MenuFan++;
                MenuPump++;
            }
            foreach (CPUID.SENSOR s in FanPWM)
            {
                AddMenuItem(s.sensorName, MenuPump, MenuItem_Pump, MenuItem_Click_VaPumpSpeedMenu);
                AddMenuItem(s.sensorName, MenuPump, MenuItem_Fan, MenuItem_Click_VaFanSpeedMenu);
                MenuFan++;
                MenuPump++;
            }
        }

        /// <summary>
        /// Checks the radio button whose position matches the saved Display value and applies that
        /// mode. Display must be a valid child index of StackPanel_VaRpmSwitch, and that child must
        /// be a RadioButton, or the indexer or the cast throws.
        /// </summary>
        public void VaRpmSwitchImg_Init()
        {
            VaRpmSwitchImg_InitC = user.c.Display;
            ((RadioButton)StackPanel_VaRpmSwitch.Children[user.c.Display]).IsChecked = true;
            // InitC equals Display here, so the matching branch in VaRpmSwitchImg runs.
            VaRpmSwitchImg(VaRpmSwitchImg_InitC);
        }
        /// <summary>
        /// Applies gauge mode sw and saves it as user.c.Display. Each visibility branch runs only
        /// when sw equals VaRpmSwitchImg_InitC, the mode last read from Display. So a click that
        /// changes mode skips them and only stores the new value, which the loop picks up on its
        /// next gauge update. Mode 0 collapses WhiteGeometry and MyGeometry. Mode 1 shows them
        /// while the fan flag is 0 and collapses them while it is 1.
        /// </summary>
        public void VaRpmSwitchImg(int sw)
        {
            if (sw == FAN_DISPLAY_CLOCK && VaRpmSwitchImg_InitC == 0)
            {
                WhiteGeometry.Visibility = Visibility.Collapsed;
                MyGeometry.Visibility = Visibility.Collapsed;
            }
            if (sw == FAN_DISPLAY_STACK && VaRpmSwitchImg_InitC == 1)
            {
                if (StnLightOnOf_Fan == 0)
                {
                    WhiteGeometry.Visibility = Visibility.Visible;
                    MyGeometry.Visibility = Visibility.Visible;
                }
                if (StnLightOnOf_Fan == 1)
                {
                    WhiteGeometry.Visibility = Visibility.Collapsed;
                    MyGeometry.Visibility = Visibility.Collapsed;
                }
            }

            // Saved on every call, including the one from VaRpmSwitchImg_Init, which writes back
            // the value just read.
            user.c.Display = sw;
            user.FileWriteUser();
        }

        /// <summary>
        /// Loads the temperature source and checks the radio button at that position. VaMode must
        /// be a valid child index of StackPanelVaTemperature.
        /// </summary>
        public void VaTemperature_Init()
        {
            VaTemperature_Int = user.c.VaMode;
            ((RadioButton)StackPanelVaTemperature.Children[VaTemperature_Int]).IsChecked = true;
        }

        /// <summary>
        /// Restores the GPU names and choice saved earlier, so the GPU menu can match a click
        /// before the loop has read any GPU sensor.
        /// </summary>
        public void VaGpuName_Init()
        {
            GpuName1 = user.c.GpuSetName1;
            GpuName2 = user.c.GpuSetName2;
            VaGpuId = user.c.GpuSetTemp;
        }

        /// <summary>
        /// Applies the saved Scale setting. Checked sets the Lig flag to 1 and collapses Scale0 to
        /// Scale4; unchecked sets it to 0 and shows them. It sends nothing, so the flag reaches the
        /// device with the next 0x60 report.
        /// </summary>
        public void VaSpeedScale_Init()
        {
            VaSpeedScale_InitB = false;
            Boolean bs = user.c.Scale;
            CheckBoxVaSpeedScale.IsChecked = bs;
            StnLightOnOf_Lig = Convert.ToByte(bs == true ? 1 : 0);
            if (StnLightOnOf_Lig == 0)
            {
                Scale0.Visibility = Visibility.Visible;
                Scale1.Visibility = Visibility.Visible;
                Scale2.Visibility = Visibility.Visible;
                Scale3.Visibility = Visibility.Visible;
                Scale4.Visibility = Visibility.Visible;
            }
            else
            {
                Scale0.Visibility = Visibility.Collapsed;
                Scale1.Visibility = Visibility.Collapsed;
                Scale2.Visibility = Visibility.Collapsed;
                Scale3.Visibility = Visibility.Collapsed;
                Scale4.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Shows the saved maximum speeds. It then sends 0x62 and 0x61 reports whose five payload
        /// bytes are all zero, the same payload NoToByByte returns for -1, before any live reading
        /// arrives.
        /// </summary>
        public void FanPumpRPM_Init()
        {
            TextBoxVaFanSpeedInputNo.Text = user.c.FanSpeedRPM.ToString();
            TextBoxVaPumpSpeedInputNo.Text = user.c.PumpSpeedRPM.ToString();
            byte[] arr62H = { 0, 0x62, 0, 0, 0, 0, 0, 0, 0 };
            hid.USB_62H(arr62H);
            byte[] arr61H = { 0, 0x61, 0, 0, 0, 0, 0, 0, 0 };
            hid.USB_61H(arr61H);
        }

        /// <summary>
        /// Applies the saved fan switch to the checkbox and to the Blu and Fan flags. Unchecked
        /// shows the fan name, BlueGridGeometry and MyGeometry; checked collapses the name and
        /// MyGeometry. Like VaSpeedScale_Init, it sends no report.
        /// </summary>
        public void VaFanSpeedLightOnOf_Init()
        {
            VaFanSpeedLightOnOf_InitB = false;
            Boolean bs = user.c.FanSpeedSwich;
            CheckBoxVaFanSpeedLightOnOf.IsChecked = bs;
            StnLightOnOf_Blu = Convert.ToByte(bs == true ? 1 : 0);
            StnLightOnOf_Fan = Convert.ToByte(bs == true ? 1 : 0);
            if (StnLightOnOf_Fan == 0)
            {
                VaFanNameOnOf.Visibility = Visibility.Visible;
                BlueGridGeometry.Visibility = Visibility.Visible;
                MyGeometry.Visibility = Visibility.Visible;
            }
            else
            {
                VaFanNameOnOf.Visibility = Visibility.Collapsed;
                MyGeometry.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Mirrors the saved fan maximum into VaFanSpeedInputNo and the text box, written without
        /// group separators. The box's Tag stays unset, so an edit that fails to parse before any
        /// successful one clears the box.
        /// </summary>
        public void VaFanSpeedInputNo_Init()
        {
            VaFanSpeedInputNo = user.c.FanSpeedRPM;
            TextBoxVaFanSpeedInputNo.Text = VaFanSpeedInputNo.ToString("0");
        }

        /// <summary>
        /// The mode comes from the radio button's Tag, converted with Convert.ToInt32.
        /// </summary>
        private void RadioButton_Click_VaRpmSwitchImg(object sender, RoutedEventArgs e)
        {
            VaRpmSwitchImg(Convert.ToInt32(((RadioButton)sender).Tag));
        }

        /// <summary>
        /// The Tag gives the temperature source, which the loop reads as 0 for CPU and 1 for GPU.
        /// </summary>
        private void RadioButton_Click_VaTemperature(object sender, RoutedEventArgs e)
        {
            SetMode(Convert.ToInt32(((RadioButton)sender).Tag));
        }

        /// <summary>
        /// Maps a speed percentage to a gauge index in steps of five: 100 and above give 20, and
        /// anything lower gives the truncated fifth plus one. So 0 gives 1, 99.9 gives 20, -4.9
        /// still gives 1, and -5 or less gives 0 or below, which the gauge methods treat as below
        /// 1.
        /// </summary>
        private int GetVisibleGeometryIndex(float fanDisplayVal)
        {
            if (fanDisplayVal >= 100)
            {
                return 20;
            }

            // For 37.4, 37.4 / 5 = 7.48, truncated to 7, plus 1 gives 8.
            return (int)(fanDisplayVal / 5) + 1;
        }

        /// <summary>
        /// Single-gap gauge for Display 0. For index k from 1 to 19, only MyGeometry k is collapsed
        /// and the other nineteen are shown; from 20 up, only MyGeometry20 is collapsed. So index 8
        /// collapses only MyGeometry8. Below 1 it shows all twenty and collapses MyGeometry. Must
        /// run on the UI thread.
        /// </summary>
        private void SetVisibilityForFan(int visibleGeometryIndex)
        {
            if (visibleGeometryIndex < 1)
            {
                SetGeometryVisibility1();
                return;
            }

            // visibleGeometryIndex is an int, so each range test below matches exactly one value,
            // and all twenty shapes are set on every call.
            for (int i = 1; i <= 20; i++)
            {
                // Index 20, which any percentage of 100 or more produces, keeps the first nineteen
                // shapes and collapses only the twentieth.
                if (visibleGeometryIndex >= 20)
                {
                    if (i >= 20)
                    {
                        SetGeometryVisibility(20, Visibility.Collapsed);
                    }
                    else
                    {
                        SetGeometryVisibility(i, Visibility.Visible);
                    }
                }
                else if (visibleGeometryIndex >= 19 && visibleGeometryIndex < 20)
                {
                    if (i == 19)
                    {
                        SetGeometryVisibility(i, Visibility.Collapsed);
                    }
                    else
                    {
                        SetGeometryVisibility(i, Visibility.Visible);
                    }
                }
                else if (visibleGeometryIndex >= 18 && visibleGeometryIndex < 19)
                {
                    if (i == 18)
                    {
                        SetGeometryVisibility(i, Visibility.Collapsed);
                    }
                    else
                    {
                        SetGeometryVisibility(i, Visibility.Visible);
                    }
                }
                else if (visibleGeometryIndex >= 17 && visibleGeometryIndex < 18)
                {
                    if (i == 17)
                    {
                        SetGeometryVisibility(i, Visibility.Collapsed);
                    }
                    else
                    {
                        SetGeometryVisibility(i, Visibility.Visible);
                    }
                }
                else if (visibleGeometryIndex >= 16 && visibleGeometryIndex < 17)
                {
                    if (i == 16)
                    {
                        SetGeometryVisibility(i, Visibility.Collapsed);
                    }
                    else
                    {
                        SetGeometryVisibility(i, Visibility.Visible);
                    }
                }
                else if (visibleGeometryIndex >= 15 && visibleGeometryIndex < 16)
                {
                    if (i == 15)
                    {
                        SetGeometryVisibility(i, Visibility.Collapsed);
                    }
                    else
                    {
                        SetGeometryVisibility(i, Visibility.Visible);
                    }
                }
                else if (visibleGeometryIndex >= 14 && visibleGeometryIndex < 15)
                {
                    if (i == 14)
                    {
                        SetGeometryVisibility(i, Visibility.Collapsed);
                    }
                    else
                    {
                        SetGeometryVisibility(i, Visibility.Visible);
                    }
                }
                else if (visibleGeometryIndex >= 13 && visibleGeometryIndex < 14)
                {
                    if (i == 13)
                    {
                        SetGeometryVisibility(i, Visibility.Collapsed);
                    }
                    else
                    {
                        SetGeometryVisibility(i, Visibility.Visible);
                    }
                }
                else if (visibleGeometryIndex >= 12 && visibleGeometryIndex < 13)
                {
                    if (i == 12)
                    {
                        SetGeometryVisibility(i, Visibility.Collapsed);
                    }
                    else
                    {
                        SetGeometryVisibility(i, Visibility.Visible);
                    }
                }
                else if (visibleGeometryIndex >= 11 && visibleGeometryIndex < 12)
                {
                    if (i == 11)
                    {
                        SetGeometryVisibility(i, Visibility.Collapsed);
                    }
                    else
                    {
                        SetGeometryVisibility(i, Visibility.Visible);
                    }
                }
                else if (visibleGeometryIndex >= 10 && visibleGeometryIndex < 11)
                {
                    if (i == 10)
                    {
                        SetGeometryVisibility(i, Visibility.Collapsed);
                    }
                    else
                    {
                        SetGeometryVisibility(i, Visibility.Visible);
                    }
                }
                else if (visibleGeometryIndex >= 9 && visibleGeometryIndex < 10)
                {
                    if (i == 9)
                    {
                        SetGeometryVisibility(i, Visibility.Collapsed);
                    }
                    else
                    {
                        SetGeometryVisibility(i, Visibility.Visible);
                    }
                }
                else if (visibleGeometryIndex >= 8 && visibleGeometryIndex < 9)
                {
                    if (i == 8)
                    {
                        SetGeometryVisibility(i, Visibility.Collapsed);
                    }
                    else
                    {
                        SetGeometryVisibility(i, Visibility.Visible);
                    }
                }
                else if (visibleGeometryIndex >= 7 && visibleGeometryIndex < 8)
                {
                    if (i == 7)
                    {
                        SetGeometryVisibility(i, Visibility.Collapsed);
                    }
                    else
                    {
                        SetGeometryVisibility(i, Visibility.Visible);
                    }
                }
                else if (visibleGeometryIndex >= 6 && visibleGeometryIndex < 7)
                {
                    if (i == 6)
                    {
                        SetGeometryVisibility(i, Visibility.Collapsed);
                    }
                    else
                    {
                        SetGeometryVisibility(i, Visibility.Visible);
                    }
                }
                else if (visibleGeometryIndex >= 5 && visibleGeometryIndex < 6)
                {
                    if (i == 5)
                    {
                        SetGeometryVisibility(i, Visibility.Collapsed);
                    }
                    else
                    {
                        SetGeometryVisibility(i, Visibility.Visible);
                    }
                }
                else if (visibleGeometryIndex >= 4 && visibleGeometryIndex < 5)
                {
                    if (i == 4)
                    {
                        SetGeometryVisibility(i, Visibility.Collapsed);
                    }
                    else
                    {
                        SetGeometryVisibility(i, Visibility.Visible);
                    }
                }
                else if (visibleGeometryIndex >= 3 && visibleGeometryIndex < 4)
                {
                    if (i == 3)
                    {
                        SetGeometryVisibility(i, Visibility.Collapsed);
                    }
                    else
                    {
                        SetGeometryVisibility(i, Visibility.Visible);
                    }
                }
                else if (visibleGeometryIndex >= 2 && visibleGeometryIndex < 3)
                {
                    if (i == 2)
                    {
                        SetGeometryVisibility(i, Visibility.Collapsed);
                    }
                    else
                    {
                        SetGeometryVisibility(i, Visibility.Visible);
                    }
                }
                else if (visibleGeometryIndex >= 1 && visibleGeometryIndex < 2)
                {
                    // Index 1, for 0 up to just under 5 percent, collapses only the first shape.
                    if (i == 1)
                    {
                        SetGeometryVisibility(i, Visibility.Collapsed);
                    }
                    else
                    {
                        SetGeometryVisibility(i, Visibility.Visible);
                    }
                }
            }
        }

        /// <summary>
        /// Sets the MyGeometry shape with the given number from 1 to 20. Other numbers do nothing.
        /// </summary>
        private void SetGeometryVisibility(int index, Visibility visibility)
        {
            switch (index)
            {
                case 1:
                    MyGeometry1.Visibility = visibility;
                    break;
                case 2:
                    MyGeometry2.Visibility = visibility;
                    break;
                case 3:
                    MyGeometry3.Visibility = visibility;
                    break;
                case 4:
                    MyGeometry4.Visibility = visibility;
                    break;
                case 5:
                    MyGeometry5.Visibility = visibility;
                    break;
                case 6:
                    MyGeometry6.Visibility = visibility;
                    break;
                case 7:
                    MyGeometry7.Visibility = visibility;
                    break;
                case 8:
                    MyGeometry8.Visibility = visibility;
                    break;
                case 9:
                    MyGeometry9.Visibility = visibility;
                    break;
                case 10:
                    MyGeometry10.Visibility = visibility;
                    break;
                case 11:
                    MyGeometry11.Visibility = visibility;
                    break;
                case 12:
                    MyGeometry12.Visibility = visibility;
                    break;
                case 13:
                    MyGeometry13.Visibility = visibility;
                    break;
                case 14:
                    MyGeometry14.Visibility = visibility;
                    break;
                case 15:
                    MyGeometry15.Visibility = visibility;
                    break;
                case 16:
                    MyGeometry16.Visibility = visibility;
                    break;
                case 17:
                    MyGeometry17.Visibility = visibility;
                    break;
                case 18:
                    MyGeometry18.Visibility = visibility;
                    break;
                case 19:
                    MyGeometry19.Visibility = visibility;
                    break;
                case 20:
                    MyGeometry20.Visibility = visibility;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Reset used for indexes below 1: all twenty numbered MyGeometry shapes are shown and
        /// MyGeometry itself is collapsed.
        /// </summary>
        private void SetGeometryVisibility1()
        {
            MyGeometry.Visibility = Visibility.Collapsed;
            MyGeometry20.Visibility = Visibility.Visible;
            MyGeometry19.Visibility = Visibility.Visible;
            MyGeometry18.Visibility = Visibility.Visible;
            MyGeometry17.Visibility = Visibility.Visible;
            MyGeometry16.Visibility = Visibility.Visible;
            MyGeometry15.Visibility = Visibility.Visible;
            MyGeometry14.Visibility = Visibility.Visible;
            MyGeometry13.Visibility = Visibility.Visible;
            MyGeometry12.Visibility = Visibility.Visible;
            MyGeometry11.Visibility = Visibility.Visible;
            MyGeometry10.Visibility = Visibility.Visible;
            MyGeometry9.Visibility = Visibility.Visible;
            MyGeometry8.Visibility = Visibility.Visible;
            MyGeometry7.Visibility = Visibility.Visible;
            MyGeometry6.Visibility = Visibility.Visible;
            MyGeometry5.Visibility = Visibility.Visible;
            MyGeometry4.Visibility = Visibility.Visible;
            MyGeometry3.Visibility = Visibility.Visible;
            MyGeometry2.Visibility = Visibility.Visible;
            MyGeometry1.Visibility = Visibility.Visible;
        }
        /// <summary>
        /// Same reset for the WhiteGeometry set.
        /// </summary>
        private void SetPumpGeometryVisibility1()
        {
            WhiteGeometry.Visibility = Visibility.Collapsed;
            WhiteGeometry20.Visibility = Visibility.Visible;
            WhiteGeometry19.Visibility = Visibility.Visible;
            WhiteGeometry18.Visibility = Visibility.Visible;
            WhiteGeometry17.Visibility = Visibility.Visible;
            WhiteGeometry16.Visibility = Visibility.Visible;
            WhiteGeometry15.Visibility = Visibility.Visible;
            WhiteGeometry14.Visibility = Visibility.Visible;
            WhiteGeometry13.Visibility = Visibility.Visible;
            WhiteGeometry12.Visibility = Visibility.Visible;
            WhiteGeometry11.Visibility = Visibility.Visible;
            WhiteGeometry10.Visibility = Visibility.Visible;
            WhiteGeometry9.Visibility = Visibility.Visible;
            WhiteGeometry8.Visibility = Visibility.Visible;
            WhiteGeometry7.Visibility = Visibility.Visible;
            WhiteGeometry6.Visibility = Visibility.Visible;
            WhiteGeometry5.Visibility = Visibility.Visible;
            WhiteGeometry4.Visibility = Visibility.Visible;
            WhiteGeometry3.Visibility = Visibility.Visible;
            WhiteGeometry2.Visibility = Visibility.Visible;
            WhiteGeometry1.Visibility = Visibility.Visible;
        }


        /// <summary>
        /// Stacked gauge for Display 1. For index k, MyGeometry shapes 1 to k are collapsed and k+1
        /// to 20 are shown, so index 8 collapses 1 to 8 and shows 9 to 20.
        /// </summary>
        private void SetVisibilityForFanStack(int visibleGeometryIndex)
        {
            Console.WriteLine("Debug :: visibleGeometryIndex : " + visibleGeometryIndex);

            if (visibleGeometryIndex < 1)
            {
                SetPumpGeometryVisibility1();
                return;
            }

            for (int i = 1; i <= 20; i++)
            {
                // From 20 up every shape from 1 to 20 is collapsed.
                if (visibleGeometryIndex >= 20)
                {
                    if (i <= 20)
                    {
                        SetGeometryVisibility(i, Visibility.Collapsed);
                    }
                    else
                    {
                        SetGeometryVisibility(i, Visibility.Visible);
                    }
                }
                else if (visibleGeometryIndex >= 19 && visibleGeometryIndex < 20)
                {
                    if (i <= 19)
                    {
                        SetGeometryVisibility(i, Visibility.Collapsed);
                    }
                    else
                    {
                        SetGeometryVisibility(i, Visibility.Visible);
                    }
                }
                else if (visibleGeometryIndex >= 18 && visibleGeometryIndex < 19)
                {
                    if (i <= 18)
                    {
                        SetGeometryVisibility(i, Visibility.Collapsed);
                    }
                    else
                    {
                        SetGeometryVisibility(i, Visibility.Visible);
                    }
                }
                else if (visibleGeometryIndex >= 17 && visibleGeometryIndex < 18)
                {
                    if (i <= 17)
                    {
                        SetGeometryVisibility(i, Visibility.Collapsed);
                    }
                    else
                    {
                        SetGeometryVisibility(i, Visibility.Visible);
                    }
                }
                else if (visibleGeometryIndex >= 16 && visibleGeometryIndex < 17)
                {
                    if (i <= 16)
                    {
                        SetGeometryVisibility(i, Visibility.Collapsed);
                    }
                    else
                    {
                        SetGeometryVisibility(i, Visibility.Visible);
                    }
                }
                else if (visibleGeometryIndex >= 15 && visibleGeometryIndex < 16)
                {
                    if (i <= 15)
                    {
                        SetGeometryVisibility(i, Visibility.Collapsed);
                    }
                    else
                    {
                        SetGeometryVisibility(i, Visibility.Visible);
                    }
                }
                else if (visibleGeometryIndex >= 14 && visibleGeometryIndex < 15)
                {
                    if (i <= 14)
                    {
                        SetGeometryVisibility(i, Visibility.Collapsed);
                    }
                    else
                    {
                        SetGeometryVisibility(i, Visibility.Visible);
                    }
                }
                else if (visibleGeometryIndex >= 13 && visibleGeometryIndex < 14)
                {
                    if (i <= 13)
                    {
                        SetGeometryVisibility(i, Visibility.Collapsed);
                    }
                    else
                    {
                        SetGeometryVisibility(i, Visibility.Visible);
                    }
                }
                else if (visibleGeometryIndex >= 12 && visibleGeometryIndex < 13)
                {
                    if (i <= 12)
                    {
                        SetGeometryVisibility(i, Visibility.Collapsed);
                    }
                    else
                    {
                        SetGeometryVisibility(i, Visibility.Visible);
                    }
                }
                else if (visibleGeometryIndex >= 11 && visibleGeometryIndex < 12)
                {
                    if (i <= 11)
                    {
                        SetGeometryVisibility(i, Visibility.Collapsed);
                    }
                    else
                    {
                        SetGeometryVisibility(i, Visibility.Visible);
                    }
                }
                else if (visibleGeometryIndex >= 10 && visibleGeometryIndex < 11)
                {
                    if (i <= 10)
                    {
                        SetGeometryVisibility(i, Visibility.Collapsed);
                    }
                    else
                    {
                        SetGeometryVisibility(i, Visibility.Visible);
                    }
                }
                else if (visibleGeometryIndex >= 9 && visibleGeometryIndex < 10)
                {
                    if (i <= 9)
                    {
                        SetGeometryVisibility(i, Visibility.Collapsed);
                    }
                    else
                    {
                        SetGeometryVisibility(i, Visibility.Visible);
                    }
                }
                else if (visibleGeometryIndex >= 8 && visibleGeometryIndex < 9)
                {
                    if (i <= 8)
                    {
                        SetGeometryVisibility(i, Visibility.Collapsed);
                    }
                    else
                    {
                        SetGeometryVisibility(i, Visibility.Visible);
                    }
                }
                else if (visibleGeometryIndex >= 7 && visibleGeometryIndex < 8)
                {
                    if (i <= 7)
                    {
                        SetGeometryVisibility(i, Visibility.Collapsed);
                    }
                    else
                    {
                        SetGeometryVisibility(i, Visibility.Visible);
                    }
                }
                else if (visibleGeometryIndex >= 6 && visibleGeometryIndex < 7)
                {
                    if (i <= 6)
                    {
                        SetGeometryVisibility(i, Visibility.Collapsed);
                    }
                    else
                    {
                        SetGeometryVisibility(i, Visibility.Visible);
                    }
                }
                else if (visibleGeometryIndex >= 5 && visibleGeometryIndex < 6)
                {
                    if (i <= 5)
                    {
                        SetGeometryVisibility(i, Visibility.Collapsed);
                    }
                    else
                    {
                        SetGeometryVisibility(i, Visibility.Visible);
                    }
                }
                else if (visibleGeometryIndex >= 4 && visibleGeometryIndex < 5)
                {
                    if (i <= 4)
                    {
                        SetGeometryVisibility(i, Visibility.Collapsed);
                    }
                    else
                    {
                        SetGeometryVisibility(i, Visibility.Visible);
                    }
                }
                else if (visibleGeometryIndex >= 3 && visibleGeometryIndex < 4)
                {
                    if (i <= 3)
                    {
                        SetGeometryVisibility(i, Visibility.Collapsed);
                    }
                    else
                    {
                        SetGeometryVisibility(i, Visibility.Visible);
                    }
                }
                else if (visibleGeometryIndex >= 2 && visibleGeometryIndex < 3)
                {
                    if (i <= 2)
                    {
                        SetGeometryVisibility(i, Visibility.Collapsed);
                    }
                    else
                    {
                        SetGeometryVisibility(i, Visibility.Visible);
                    }
                }
                else if (visibleGeometryIndex >= 1 && visibleGeometryIndex < 2)
                {
                    // Index 1 collapses only the first shape, as the single-gap gauge does.
                    if (i <= 1)
                    {
                        SetGeometryVisibility(i, Visibility.Collapsed);
                    }
                    else
                    {
                        SetGeometryVisibility(i, Visibility.Visible);
                    }
                }
            }
        }


        /// <summary>
        /// Single-gap gauge for the pump on the WhiteGeometry shapes, with the same rule as
        /// SetVisibilityForFan. Index k collapses only WhiteGeometry k, 20 and above collapse only
        /// WhiteGeometry20, and below 1 all twenty are shown with WhiteGeometry collapsed.
        /// </summary>
        private void SetVisibilityForPumpClock(int visibleGeometryIndex)
        {
            Console.WriteLine("Debug :: visibleGeometryIndex : " + visibleGeometryIndex);

            if (visibleGeometryIndex < 1)
            {
                SetPumpGeometryVisibility1();
                return;
            }

            for (int i = 1; i <= 20; i++)
            {
                // Same top case as in SetVisibilityForFan: 20 and above collapse only
                // WhiteGeometry20.
                if (visibleGeometryIndex >= 20)
                {
                    if (i >= 20)
                    {
                        SetWhiteGeometryVisibility(20, Visibility.Collapsed);
                    }
                    else
                    {
                        SetWhiteGeometryVisibility(i, Visibility.Visible);
                    }
                }
                else if (visibleGeometryIndex >= 19 && visibleGeometryIndex < 20)
                {
                    if (i == 19)
                    {
                        SetWhiteGeometryVisibility(i, Visibility.Collapsed);
                    }
                    else
                    {
                        SetWhiteGeometryVisibility(i, Visibility.Visible);
                    }
                }
                else if (visibleGeometryIndex >= 18 && visibleGeometryIndex < 19)
                {
                    if (i == 18)
                    {
                        SetWhiteGeometryVisibility(i, Visibility.Collapsed);
                    }
                    else
                    {
                        SetWhiteGeometryVisibility(i, Visibility.Visible);
                    }
                }
                else if (visibleGeometryIndex >= 17 && visibleGeometryIndex < 18)
                {
                    if (i == 17)
                    {
                        SetWhiteGeometryVisibility(i, Visibility.Collapsed);
                    }
                    else
                    {
                        SetWhiteGeometryVisibility(i, Visibility.Visible);
                    }
                }
                else if (visibleGeometryIndex >= 16 && visibleGeometryIndex < 17)
                {
                    if (i == 16)
                    {
                        SetWhiteGeometryVisibility(i, Visibility.Collapsed);
                    }
                    else
                    {
                        SetWhiteGeometryVisibility(i, Visibility.Visible);
                    }
                }
                else if (visibleGeometryIndex >= 15 && visibleGeometryIndex < 16)
                {
                    if (i == 15)
                    {
                        SetWhiteGeometryVisibility(i, Visibility.Collapsed);
                    }
                    else
                    {
                        SetWhiteGeometryVisibility(i, Visibility.Visible);
                    }
                }
                else if (visibleGeometryIndex >= 14 && visibleGeometryIndex < 15)
                {
                    if (i == 14)
                    {
                        SetWhiteGeometryVisibility(i, Visibility.Collapsed);
                    }
                    else
                    {
                        SetWhiteGeometryVisibility(i, Visibility.Visible);
                    }
                }
                else if (visibleGeometryIndex >= 13 && visibleGeometryIndex < 14)
                {
                    if (i == 13)
                    {
                        SetWhiteGeometryVisibility(i, Visibility.Collapsed);
                    }
                    else
                    {
                        SetWhiteGeometryVisibility(i, Visibility.Visible);
                    }
                }
                else if (visibleGeometryIndex >= 12 && visibleGeometryIndex < 13)
                {
                    if (i == 12)
                    {
                        SetWhiteGeometryVisibility(i, Visibility.Collapsed);
                    }
                    else
                    {
                        SetWhiteGeometryVisibility(i, Visibility.Visible);
                    }
                }
                else if (visibleGeometryIndex >= 11 && visibleGeometryIndex < 12)
                {
                    if (i == 11)
                    {
                        SetWhiteGeometryVisibility(i, Visibility.Collapsed);
                    }
                    else
                    {
                        SetWhiteGeometryVisibility(i, Visibility.Visible);
                    }
                }
                else if (visibleGeometryIndex >= 10 && visibleGeometryIndex < 11)
                {
                    if (i == 10)
                    {
                        SetWhiteGeometryVisibility(i, Visibility.Collapsed);
                    }
                    else
                    {
                        SetWhiteGeometryVisibility(i, Visibility.Visible);
                    }
                }
                else if (visibleGeometryIndex >= 9 && visibleGeometryIndex < 10)
                {
                    if (i == 9)
                    {
                        SetWhiteGeometryVisibility(i, Visibility.Collapsed);
                    }
                    else
                    {
                        SetWhiteGeometryVisibility(i, Visibility.Visible);
                    }
                }
                else if (visibleGeometryIndex >= 8 && visibleGeometryIndex < 9)
                {
                    if (i == 8)
                    {
                        SetWhiteGeometryVisibility(i, Visibility.Collapsed);
                    }
                    else
                    {
                        SetWhiteGeometryVisibility(i, Visibility.Visible);
                    }
                }
                else if (visibleGeometryIndex >= 7 && visibleGeometryIndex < 8)
                {
                    if (i == 7)
                    {
                        SetWhiteGeometryVisibility(i, Visibility.Collapsed);
                    }
                    else
                    {
                        SetWhiteGeometryVisibility(i, Visibility.Visible);
                    }
                }
                else if (visibleGeometryIndex >= 6 && visibleGeometryIndex < 7)
                {
                    if (i == 6)
                    {
                        SetWhiteGeometryVisibility(i, Visibility.Collapsed);
                    }
                    else
                    {
                        SetWhiteGeometryVisibility(i, Visibility.Visible);
                    }
                }
                else if (visibleGeometryIndex >= 5 && visibleGeometryIndex < 6)
                {
                    if (i == 5)
                    {
                        SetWhiteGeometryVisibility(i, Visibility.Collapsed);
                    }
                    else
                    {
                        SetWhiteGeometryVisibility(i, Visibility.Visible);
                    }
                }
                else if (visibleGeometryIndex >= 4 && visibleGeometryIndex < 5)
                {
                    if (i == 4)
                    {
                        SetWhiteGeometryVisibility(i, Visibility.Collapsed);
                    }
                    else
                    {
                        SetWhiteGeometryVisibility(i, Visibility.Visible);
                    }
                }
                else if (visibleGeometryIndex >= 3 && visibleGeometryIndex < 4)
                {
                    if (i == 3)
                    {
                        SetWhiteGeometryVisibility(i, Visibility.Collapsed);
                    }
                    else
                    {
                        SetWhiteGeometryVisibility(i, Visibility.Visible);
                    }
                }
                else if (visibleGeometryIndex >= 2 && visibleGeometryIndex < 3)
                {
                    if (i == 2)
                    {
                        SetWhiteGeometryVisibility(i, Visibility.Collapsed);
                    }
                    else
                    {
                        SetWhiteGeometryVisibility(i, Visibility.Visible);
                    }
                }
                else if (visibleGeometryIndex >= 1 && visibleGeometryIndex < 2)
                {
                    if (i == 1)
                    {
                        SetWhiteGeometryVisibility(i, Visibility.Collapsed);
                    }
                    else
                    {
                        SetWhiteGeometryVisibility(i, Visibility.Visible);
                    }
                }
            }
        }

        /// <summary>
        /// WhiteGeometry counterpart of SetGeometryVisibility. Numbers outside 1 to 20 do nothing.
        /// </summary>
        private void SetWhiteGeometryVisibility(int index, Visibility visibility)
        {
            switch (index)
            {
                case 1:
                    WhiteGeometry1.Visibility = visibility;
                    break;
                case 2:
                    WhiteGeometry2.Visibility = visibility;
                    break;
                case 3:
                    WhiteGeometry3.Visibility = visibility;
                    break;
                case 4:
                    WhiteGeometry4.Visibility = visibility;
                    break;
                case 5:
                    WhiteGeometry5.Visibility = visibility;
                    break;
                case 6:
                    WhiteGeometry6.Visibility = visibility;
                    break;
                case 7:
                    WhiteGeometry7.Visibility = visibility;
                    break;
                case 8:
                    WhiteGeometry8.Visibility = visibility;
                    break;
                case 9:
                    WhiteGeometry9.Visibility = visibility;
                    break;
                case 10:
                    WhiteGeometry10.Visibility = visibility;
                    break;
                case 11:
                    WhiteGeometry11.Visibility = visibility;
                    break;
                case 12:
                    WhiteGeometry12.Visibility = visibility;
                    break;
                case 13:
                    WhiteGeometry13.Visibility = visibility;
                    break;
                case 14:
                    WhiteGeometry14.Visibility = visibility;
                    break;
                case 15:
                    WhiteGeometry15.Visibility = visibility;
                    break;
                case 16:
                    WhiteGeometry16.Visibility = visibility;
                    break;
                case 17:
                    WhiteGeometry17.Visibility = visibility;
                    break;
                case 18:
                    WhiteGeometry18.Visibility = visibility;
                    break;
                case 19:
                    WhiteGeometry19.Visibility = visibility;
                    break;
                case 20:
                    WhiteGeometry20.Visibility = visibility;
                    break;
                default:
                    break;
            }
        }


        /// <summary>
        /// Stacked pump gauge, with the same rule as SetVisibilityForFanStack applied to the
        /// WhiteGeometry shapes: index k collapses shapes 1 to k.
        /// </summary>
        private void SetVisibilityForPumpStack(int visibleGeometryIndex)
        {
            if (visibleGeometryIndex < 1)
            {
                SetPumpGeometryVisibility1();
                return;
            }

            for (int i = 1; i <= 20; i++)
            {
                // 20 and above collapse all twenty WhiteGeometry shapes.
                if (visibleGeometryIndex >= 20)
                {
                    if (i <= 20)
                    {
                        SetWhiteGeometryVisibility(i, Visibility.Collapsed);
                    }
                    else
                    {
                        SetWhiteGeometryVisibility(i, Visibility.Visible);
                    }
                }
                else if (visibleGeometryIndex >= 19 && visibleGeometryIndex < 20)
                {
                    if (i <= 19)
                    {
                        SetWhiteGeometryVisibility(i, Visibility.Collapsed);
                    }
                    else
                    {
                        SetWhiteGeometryVisibility(i, Visibility.Visible);
                    }
                }
                else if (visibleGeometryIndex >= 18 && visibleGeometryIndex < 19)
                {
                    if (i <= 18)
                    {
                        SetWhiteGeometryVisibility(i, Visibility.Collapsed);
                    }
                    else
                    {
                        SetWhiteGeometryVisibility(i, Visibility.Visible);
                    }
                }
                else if (visibleGeometryIndex >= 17 && visibleGeometryIndex < 18)
                {
                    if (i <= 17)
                    {
                        SetWhiteGeometryVisibility(i, Visibility.Collapsed);
                    }
                    else
                    {
                        SetWhiteGeometryVisibility(i, Visibility.Visible);
                    }
                }
                else if (visibleGeometryIndex >= 16 && visibleGeometryIndex < 17)
                {
                    if (i <= 16)
                    {
                        SetWhiteGeometryVisibility(i, Visibility.Collapsed);
                    }
                    else
                    {
                        SetWhiteGeometryVisibility(i, Visibility.Visible);
                    }
                }
                else if (visibleGeometryIndex >= 15 && visibleGeometryIndex < 16)
                {
                    if (i <= 15)
                    {
                        SetWhiteGeometryVisibility(i, Visibility.Collapsed);
                    }
                    else
                    {
                        SetWhiteGeometryVisibility(i, Visibility.Visible);
                    }
                }
                else if (visibleGeometryIndex >= 14 && visibleGeometryIndex < 15)
                {
                    if (i <= 14)
                    {
                        SetWhiteGeometryVisibility(i, Visibility.Collapsed);
                    }
                    else
                    {
                        SetWhiteGeometryVisibility(i, Visibility.Visible);
                    }
                }
                else if (visibleGeometryIndex >= 13 && visibleGeometryIndex < 14)
                {
                    if (i <= 13)
                    {
                        SetWhiteGeometryVisibility(i, Visibility.Collapsed);
                    }
                    else
                    {
                        SetWhiteGeometryVisibility(i, Visibility.Visible);
                    }
                }
                else if (visibleGeometryIndex >= 12 && visibleGeometryIndex < 13)
                {
                    if (i <= 12)
                    {
                        SetWhiteGeometryVisibility(i, Visibility.Collapsed);
                    }
                    else
                    {
                        SetWhiteGeometryVisibility(i, Visibility.Visible);
                    }
                }
                else if (visibleGeometryIndex >= 11 && visibleGeometryIndex < 12)
                {
                    if (i <= 11)
                    {
                        SetWhiteGeometryVisibility(i, Visibility.Collapsed);
                    }
                    else
                    {
                        SetWhiteGeometryVisibility(i, Visibility.Visible);
                    }
                }
                else if (visibleGeometryIndex >= 10 && visibleGeometryIndex < 11)
                {
                    if (i <= 10)
                    {
                        SetWhiteGeometryVisibility(i, Visibility.Collapsed);
                    }
                    else
                    {
                        SetWhiteGeometryVisibility(i, Visibility.Visible);
                    }
                }
                else if (visibleGeometryIndex >= 9 && visibleGeometryIndex < 10)
                {
                    if (i <= 9)
                    {
                        SetWhiteGeometryVisibility(i, Visibility.Collapsed);
                    }
                    else
                    {
                        SetWhiteGeometryVisibility(i, Visibility.Visible);
                    }
                }
                else if (visibleGeometryIndex >= 8 && visibleGeometryIndex < 9)
                {
                    if (i <= 8)
                    {
                        SetWhiteGeometryVisibility(i, Visibility.Collapsed);
                    }
                    else
                    {
                        SetWhiteGeometryVisibility(i, Visibility.Visible);
                    }
                }
                else if (visibleGeometryIndex >= 7 && visibleGeometryIndex < 8)
                {
                    if (i <= 7)
                    {
                        SetWhiteGeometryVisibility(i, Visibility.Collapsed);
                    }
                    else
                    {
                        SetWhiteGeometryVisibility(i, Visibility.Visible);
                    }
                }
                else if (visibleGeometryIndex >= 6 && visibleGeometryIndex < 7)
                {
                    if (i <= 6)
                    {
                        SetWhiteGeometryVisibility(i, Visibility.Collapsed);
                    }
                    else
                    {
                        SetWhiteGeometryVisibility(i, Visibility.Visible);
                    }
                }
                else if (visibleGeometryIndex >= 5 && visibleGeometryIndex < 6)
                {
                    if (i <= 5)
                    {
                        SetWhiteGeometryVisibility(i, Visibility.Collapsed);
                    }
                    else
                    {
                        SetWhiteGeometryVisibility(i, Visibility.Visible);
                    }
                }
                else if (visibleGeometryIndex >= 4 && visibleGeometryIndex < 5)
                {
                    if (i <= 4)
                    {
                        SetWhiteGeometryVisibility(i, Visibility.Collapsed);
                    }
                    else
                    {
                        SetWhiteGeometryVisibility(i, Visibility.Visible);
                    }
                }
                else if (visibleGeometryIndex >= 3 && visibleGeometryIndex < 4)
                {
                    if (i <= 3)
                    {
                        SetWhiteGeometryVisibility(i, Visibility.Collapsed);
                    }
                    else
                    {
                        SetWhiteGeometryVisibility(i, Visibility.Visible);
                    }
                }
                else if (visibleGeometryIndex >= 2 && visibleGeometryIndex < 3)
                {
                    if (i <= 2)
                    {
                        SetWhiteGeometryVisibility(i, Visibility.Collapsed);
                    }
                    else
                    {
                        SetWhiteGeometryVisibility(i, Visibility.Visible);
                    }
                }
                else if (visibleGeometryIndex >= 1 && visibleGeometryIndex < 2)
                {
                    if (i <= 1)
                    {
                        SetWhiteGeometryVisibility(i, Visibility.Collapsed);
                    }
                    else
                    {
                        SetWhiteGeometryVisibility(i, Visibility.Visible);
                    }
                }
            }
        }


        /// <summary>
        /// Turns a fan reading into a percentage of user.c.FanSpeedRPM, draws the fan gauge and
        /// number, and sends a 0x61 report. For a reading of 900 with the maximum 1800, the result
        /// is 50 percent, gauge index 11 and report band 46 to 50. The float percentage drives the
        /// gauge and the rounded, capped integer drives the report, so near a band edge the two can
        /// land in different bands.
        /// </summary>
        private void FanSpeedFan(float v)
        {
            // A saved maximum of 0 is replaced with 1800 before dividing, so the division never
            // uses 0. The replacement stays in user.c and reaches disk with the next FileWriteUser
            // call.
            if (user.c.FanSpeedRPM == 0)
            {
                user.c.FanSpeedRPM = 1800;
            }

            // Convert.ToInt32 rounds halves to even: 45.5 gives 46 (band 46 to 50), while 44.5
            // gives 44 (band 41 to 45).
            int tempFanValInt = Convert.ToInt32(v / user.c.FanSpeedRPM * 100);
            float tempFanVal = v / user.c.FanSpeedRPM * 100;
            visibleGeometry = GetVisibleGeometryIndex(tempFanVal);
            // Only the report value is capped. Readings above the maximum still give gauge index
            // 20 through GetVisibleGeometryIndex.
            if (tempFanValInt >= 100)
            {
                tempFanValInt = 100;
            }

            // Invoke blocks the loop until the text and gauge are updated, so FanSpeedPump cannot
            // overwrite visibleGeometry before this block has read it.
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new ThreadStart(
                delegate
                {
                    // The box shows the raw reading rounded to a whole number, not the percentage.
                    TextBoxVaFanSpeedInputNowNo.Text = Convert.ToInt32(v).ToString("0");
                    // Display is reread on every update, which is how a mode change saved by
                    // VaRpmSwitchImg reaches the gauge.
                    VaRpmSwitchImg_InitC = user.c.Display;
                    if (VaRpmSwitchImg_InitC == 0)
                    {
                        SetVisibilityForFan(visibleGeometry);
                    }
                    else
                    {
                        SetVisibilityForFanStack(visibleGeometry);
                    }
                }
            ));

            // Five payload bytes for the 0x61 report; NoToByByte picks them from the percentage
            // band and the Display mode.
            byte[] p = NoToByByte(tempFanValInt);

            byte[] arr61H = { 0, 0x61, p[0], p[1], p[2], p[3], p[4], 0, 0 };

            hid.USB_61H(arr61H);

        }
        /// <summary>
        /// Pump counterpart of FanSpeedFan. It uses user.c.PumpSpeedRPM (2300 when 0), the
        /// WhiteGeometry gauges and a 0x62 report. For a reading of 1150, the result is 50 percent,
        /// gauge index 11 and report band 46 to 50.
        /// </summary>
        private void FanSpeedPump(float v)
        {
            if (user.c.PumpSpeedRPM == 0)
            {
                user.c.PumpSpeedRPM = 2300;
            }

            // For a reading of 2530, the percentage is 110, capped to 100 for the report, while
            // the float 110 still gives gauge index 20.
            int tempFanValInt = Convert.ToInt32(v / user.c.PumpSpeedRPM * 100);
            float tempFanVal = v / user.c.PumpSpeedRPM * 100;
            if (tempFanValInt >= 100)
            {
                tempFanValInt = 100;
            }

            visibleGeometry = GetVisibleGeometryIndex(tempFanVal);

            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new ThreadStart(
                delegate
                {
                    // As for the fan, the box shows the rounded raw reading.
                    TextBoxVaPumpSpeedInputNowNo.Text = Convert.ToInt32(v).ToString("0");
                    VaRpmSwitchImg_InitC = user.c.Display;
                    if (VaRpmSwitchImg_InitC == 0)
                    {
                        SetVisibilityForPumpClock(visibleGeometry);
                    }
                    else
                    {
                        SetVisibilityForPumpStack(visibleGeometry);
                    }
                }
            ));

            // Same band lookup as the fan, so the pump report follows the same Display mode.
            byte[] p = NoToByByte(tempFanValInt);

            byte[] arr62H = { 0, 0x62, p[0], p[1], p[2], p[3], p[4], 0, 0 };

            hid.USB_62H(arr62H);
        }
        /// <summary>
        /// Turns a whole percentage into the five payload bytes of a 0x61 or 0x62 report, in bands
        /// of five; the first band, 0 to 5, has six values. With Display 0, each band sets a single
        /// bit that moves one place lower per band. With Display 1, each band also keeps every bit
        /// of the lower bands set. Only the first three bytes are ever non-zero. The value -1,
        /// values outside 0 to 100 and any other Display value all return five zero bytes.
        /// </summary>
        private byte[] NoToByByte(int v)
        {
            byte[] p = new byte[5] { 0, 0, 0, 0, 0 };
            if (v == -1)
            {
                return p;
            }
            // Display 0 table: one bit per band.
            if (user.c.Display == 0)
            {
                switch (v)
                {
                    // 23 falls in band 21 to 25, giving { 0x08, 0, 0, 0, 0 } here and { 0xF8, 0,
                    // 0, 0, 0 } in the Display 1 table.
                    case 0: case 1:case 2: case 3: case 4: case 5: p = new byte[] { 0x80, 0, 0, 0, 0 }; break;
                    case 6: case 7:case 8: case 9: case 10: p = new byte[] { 0x40, 0, 0, 0, 0 }; break;
                    case 11: case 12:case 13: case 14: case 15: p = new byte[] { 0x20, 0, 0, 0, 0 }; break;
                    case 16: case 17:case 18: case 19: case 20: p = new byte[] { 0x10, 0, 0, 0, 0 }; break;
                    case 21: case 22:case 23: case 24: case 25: p = new byte[] { 0x08, 0, 0, 0, 0 }; break;
                    case 26: case 27:case 28: case 29: case 30: p = new byte[] { 0x04, 0, 0, 0, 0 }; break;
                    case 31: case 32:case 33: case 34: case 35: p = new byte[] { 0x02, 0, 0, 0, 0 }; break;
                    case 36: case 37:case 38: case 39: case 40: p = new byte[] { 0x01, 0, 0, 0, 0 }; break;
                    case 41: case 42:case 43: case 44: case 45: p = new byte[] { 0, 0x80, 0, 0, 0 }; break;
                    case 46: case 47:case 48: case 49: case 50: p = new byte[] { 0, 0x40, 0, 0, 0 }; break;
                    case 51: case 52:case 53: case 54: case 55: p = new byte[] { 0, 0x20, 0, 0, 0 }; break;
                    case 56: case 57:case 58: case 59: case 60: p = new byte[] { 0, 0x10, 0, 0, 0 }; break;
                    case 61: case 62:case 63: case 64: case 65: p = new byte[] { 0, 0x08, 0, 0, 0 }; break;
                    case 66: case 67:case 68: case 69: case 70: p = new byte[] { 0, 0x04, 0, 0, 0 }; break;
                    case 71: case 72:case 73: case 74: case 75: p = new byte[] { 0, 0x02, 0, 0, 0 }; break;
                    case 76: case 77:case 78: case 79: case 80: p = new byte[] { 0, 0x01, 0, 0, 0 }; break;
                    case 81: case 82:case 83: case 84: case 85: p = new byte[] { 0, 0, 0x80, 0, 0 }; break;
                    case 86: case 87:case 88: case 89: case 90: p = new byte[] { 0, 0, 0x40, 0, 0 }; break;
                    case 91: case 92:case 93: case 94: case 95: p = new byte[] { 0, 0, 0x20, 0, 0 }; break;
                    case 96: case 97:case 98: case 99: case 100: p = new byte[] { 0, 0, 0x10, 0, 0 }; break;
                }
            }
            // Display 1 table: each band adds one bit to those of the band before it.
            if (user.c.Display == 1)
            {
                switch (v)
                {
                    case 0: case 1:case 2: case 3: case 4: case 5: p = new byte[] { 0x80, 0, 0, 0, 0 }; break;
                    case 6: case 7:case 8: case 9: case 10: p = new byte[] { 0xC0, 0, 0, 0, 0 }; break;
                    case 11: case 12:case 13: case 14: case 15: p = new byte[] { 0xE0, 0, 0, 0, 0 }; break;
                    case 16: case 17:case 18: case 19: case 20: p = new byte[] { 0xF0, 0, 0, 0, 0 }; break;
                    case 21: case 22:case 23: case 24: case 25: p = new byte[] { 0xF8, 0, 0, 0, 0 }; break;
                    case 26: case 27:case 28: case 29: case 30: p = new byte[] { 0xFC, 0, 0, 0, 0 }; break;
                    case 31: case 32:case 33: case 34: case 35: p = new byte[] { 0xFE, 0, 0, 0, 0 }; break;
                    case 36: case 37:case 38: case 39: case 40: p = new byte[] { 0xFF, 0, 0, 0, 0 }; break;
                    case 41: case 42:case 43: case 44: case 45: p = new byte[] { 0xFF, 0x80, 0, 0, 0 }; break;
                    case 46: case 47:case 48: case 49: case 50: p = new byte[] { 0xFF, 0xC0, 0, 0, 0 }; break;
                    case 51: case 52:case 53: case 54: case 55: p = new byte[] { 0xFF, 0xE0, 0, 0, 0 }; break;
                    case 56: case 57:case 58: case 59: case 60: p = new byte[] { 0xFF, 0xF0, 0, 0, 0 }; break;
                    case 61: case 62:case 63: case 64: case 65: p = new byte[] { 0xFF, 0xF8, 0, 0, 0 }; break;
                    case 66: case 67:case 68: case 69: case 70: p = new byte[] { 0xFF, 0xFC, 0, 0, 0 }; break;
                    case 71: case 72:case 73: case 74: case 75: p = new byte[] {0xFF, 0xFE, 0, 0, 0 }; break;
                    case 76: case 77:case 78: case 79: case 80: p = new byte[] { 0xFF, 0xFF, 0, 0, 0 }; break;
                    case 81: case 82:case 83: case 84: case 85: p = new byte[] { 0xFF, 0xFF, 0x80, 0, 0 }; break;
                    case 86: case 87:case 88: case 89: case 90: p = new byte[] { 0xFF, 0xFF, 0xC0, 0, 0 }; break;
                    case 91: case 92:case 93: case 94: case 95: p = new byte[] { 0xFF, 0xFF, 0xE0, 0, 0 }; break;
                    case 96: case 97:case 98: case 99: case 100: p = new byte[] { 0xFF, 0xFF, 0xF0, 0, 0 }; break;
                }
            }
            return p;
        }

        /// <summary>
        /// Same as RadioButton_Click_VaTemperature: both store the Tag as the temperature source.
        /// </summary>
        private void RadioButton_Click_VaGpuTemperature(object sender, RoutedEventArgs e)
        {
            SetMode(Convert.ToInt32(((RadioButton)sender).Tag));
        }

        /// <summary>
        /// Stores the temperature source in memory and on disk. The loop reads VaTemperature_Int on
        /// its next pass, so the display switches source within one poll.
        /// </summary>
        private void SetMode(int mode)
        {
            VaTemperature_Int = user.c.VaMode = mode;
            user.FileWriteUser();
        }

        private void CheckBox_Click_VaFanSpeedLightOnOf(object sender, RoutedEventArgs e)
        {
            VaFanSpeedLightOnOf(((CheckBox)sender).IsChecked == true);
        }
        /// <summary>
        /// Applies the fan checkbox: it updates the Fan and Blu flags, the fan name and the
        /// MyGeometry shapes, sends the 0x60 flags and an all-zero 0x61 report, then saves
        /// FanSpeedSwich. The flags must be set before USB_60H_VA, which reads them. While the box
        /// is unchecked the loop no longer calls FanSpeedFan, so the zero 0x61 report stands until
        /// the switch is turned on again.
        /// </summary>
        private void VaFanSpeedLightOnOf(Boolean b)
        {
            StnLightOnOf_Blu = Convert.ToByte(b == true ? 1 : 0);
            StnLightOnOf_Fan = Convert.ToByte(b == true ? 1 : 0);
            if (StnLightOnOf_Fan == 0)
            {
                VaFanNameOnOf.Visibility = Visibility.Visible;
                MyGeometry.Visibility = Visibility.Visible;
                MyGeometry1.Visibility = Visibility.Visible;
                MyGeometry2.Visibility = Visibility.Visible;
                MyGeometry3.Visibility = Visibility.Visible;
                MyGeometry4.Visibility = Visibility.Visible;
                MyGeometry5.Visibility = Visibility.Visible;
                MyGeometry6.Visibility = Visibility.Visible;
                MyGeometry7.Visibility = Visibility.Visible;
                MyGeometry8.Visibility = Visibility.Visible;
                MyGeometry9.Visibility = Visibility.Visible;
                MyGeometry10.Visibility = Visibility.Visible;
                MyGeometry11.Visibility = Visibility.Visible;
                MyGeometry12.Visibility = Visibility.Visible;
                MyGeometry13.Visibility = Visibility.Visible;
                MyGeometry14.Visibility = Visibility.Visible;
                MyGeometry15.Visibility = Visibility.Visible;
                MyGeometry16.Visibility = Visibility.Visible;
                MyGeometry17.Visibility = Visibility.Visible;
                MyGeometry18.Visibility = Visibility.Visible;
                MyGeometry19.Visibility = Visibility.Visible;
                MyGeometry20.Visibility = Visibility.Visible;
            }
            else
            {
                VaFanNameOnOf.Visibility = Visibility.Collapsed;
                MyGeometry.Visibility = Visibility.Collapsed;
            } 
            // Flags first, then the zeroed gauge report, then the save. The switch in user.c
            // changes last, and the loop reads it on its next pass.
            USB_60H_VA();
            USB_61H_VA(0, 0, 0, 0, 0);
            user.c.FanSpeedSwich = b;
            user.FileWriteUser();
        }

        private void CheckBox_Click_VaPumpSpeedLightOnOf(object sender, RoutedEventArgs e)
        {
            VaPumpSpeedLightOnOf(((CheckBox)sender).IsChecked == true);
        }
        /// <summary>
        /// Pump counterpart of VaFanSpeedLightOnOf: it updates the Pum and Whi flags and the
        /// WhiteGeometry shapes, sends the 0x60 flags and an all-zero 0x62 report, then saves
        /// PumpSpeedSwich.
        /// </summary>
        private void VaPumpSpeedLightOnOf(Boolean b)
        {
            StnLightOnOf_Whi = Convert.ToByte(b == true ? 1 : 0);
            StnLightOnOf_Pum = Convert.ToByte(b == true ? 1 : 0);
            // Unchecked shows the pump name and all twenty WhiteGeometry shapes. Checked collapses
            // the name, VaTempOnOf and WhiteGeometry; unchecking does not change VaTempOnOf.
            if (StnLightOnOf_Pum == 0)
            {
                VaPumpNameOnOf.Visibility = Visibility.Visible;
                WhiteGeometry.Visibility = Visibility.Visible;
                WhiteGeometry1.Visibility = Visibility.Visible;
                WhiteGeometry2.Visibility = Visibility.Visible;
                WhiteGeometry3.Visibility = Visibility.Visible;
                WhiteGeometry4.Visibility = Visibility.Visible;
                WhiteGeometry5.Visibility = Visibility.Visible;
                WhiteGeometry6.Visibility = Visibility.Visible;
                WhiteGeometry7.Visibility = Visibility.Visible;
                WhiteGeometry8.Visibility = Visibility.Visible;
                WhiteGeometry9.Visibility = Visibility.Visible;
                WhiteGeometry10.Visibility = Visibility.Visible;
                WhiteGeometry11.Visibility = Visibility.Visible;
                WhiteGeometry12.Visibility = Visibility.Visible;
                WhiteGeometry13.Visibility = Visibility.Visible;
                WhiteGeometry14.Visibility = Visibility.Visible;
                WhiteGeometry15.Visibility = Visibility.Visible;
                WhiteGeometry16.Visibility = Visibility.Visible;
                WhiteGeometry17.Visibility = Visibility.Visible;
                WhiteGeometry18.Visibility = Visibility.Visible;
                WhiteGeometry19.Visibility = Visibility.Visible;
                WhiteGeometry20.Visibility = Visibility.Visible;
                StnLightOnOf_PumB = false;
            }
            else
            {
                VaPumpNameOnOf.Visibility = Visibility.Collapsed;
                VaTempOnOf.Visibility = Visibility.Collapsed;
                WhiteGeometry.Visibility = Visibility.Collapsed;
                StnLightOnOf_PumB = true;
            }
            // Same order as in VaFanSpeedLightOnOf, with the pump report 0x62.
            USB_60H_VA();
            USB_62H_VA(0, 0, 0, 0, 0); 
            user.c.PumpSpeedSwich = b;
            user.FileWriteUser();
        }

        private void CheckBox_Click_VaSpeedScale(object sender, RoutedEventArgs e)
        {
            VaSpeedScale(((CheckBox)sender).IsChecked == true);
        }
        /// <summary>
        /// Applies the scale checkbox. It sets the Lig flag, shows Scale0 to Scale4 when unchecked
        /// and hides them when checked, sends the 0x60 flags and saves Scale.
        /// </summary>
        public void VaSpeedScale(Boolean b)
        {
            StnLightOnOf_Lig = Convert.ToByte(b == true ? 1 : 0);
            if (StnLightOnOf_Lig == 0)
            {
                Scale0.Visibility = Visibility.Visible;
                Scale1.Visibility = Visibility.Visible;
                Scale2.Visibility = Visibility.Visible;
                Scale3.Visibility = Visibility.Visible;
                Scale4.Visibility = Visibility.Visible;
            }
            else
            {
                Scale0.Visibility = Visibility.Collapsed;
                Scale1.Visibility = Visibility.Collapsed;
                Scale2.Visibility = Visibility.Collapsed;
                Scale3.Visibility = Visibility.Collapsed;
                Scale4.Visibility = Visibility.Collapsed;
            }
            // Only the 0x60 flags carry this setting; no gauge report is sent.
            USB_60H_VA();  
            user.c.Scale = b;
            user.FileWriteUser();
        }

        /// <summary>
        /// Enter only arms the flag; PreviewTextInput_TextBox_VaFanSpeedInputNo does the parsing.
        /// </summary>
        private void KeyDown_TextBox_VaFanSpeedInputNo(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                FanSpeed_KeyDown = true;
            }
        }
        /// <summary>
        /// Enter only arms the flag; PreviewTextInput_TextBox_VaPumpSpeedInputNo does the parsing.
        /// </summary>
        private void KeyDown_TextBox_VaPumpSpeedInputNo(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                PumpSpeed_KeyDown = true;
            }
        }

        /// <summary>
        /// The clicked entry's header becomes the saved fan sensor name and is shown at once. The
        /// loop matches sensor names against it from its next pass.
        /// </summary>
        private void MenuItem_Click_VaFanSpeedMenu(object sender, RoutedEventArgs e)
        {
            string a = ((MenuItem)sender).Header.ToString();
            TextBlock_MenuItem_Fan.Text = a;
            selectedFanName = a;
            user.c.FanSpeedName = a;
            user.FileWriteUser();
        }

        /// <summary>
        /// Appends one clickable entry to menuItem on the UI thread and blocks the caller until it
        /// is done. Item 0 first clears the menu and lifts the new entry with a -15 top margin. The
        /// MenuItem_TXT style must be reachable from this control, since FindResource throws when
        /// it cannot find the key.
        /// </summary>
        public void AddMenuItem(string Name, int Item, MenuItem menuItem, RoutedEventHandler routed)
        {
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new ThreadStart(
            delegate
            {
                MenuItem menuItemCHIlD = new MenuItem();
                if (Item == 0)
                {
                    // Clearing and adding happen in the same Dispatcher call, so after index 0
                    // arrives the menu never holds old and new entries together.
                    menuItem.Items.Clear();
                    menuItemCHIlD.Margin = new Thickness(0, -15, 0, 0);
                }
                menuItemCHIlD.Style = (Style)this.FindResource("MenuItem_TXT");
                menuItemCHIlD.Width = 216;
                menuItemCHIlD.Height = 34;
                menuItemCHIlD.Header = Name;
                // Each entry gets the handler passed in: MenuList gives fan entries
                // MenuItem_Click_VaFanSpeedMenu and pump entries MenuItem_Click_VaPumpSpeedMenu.
                menuItemCHIlD.Click += routed;
                menuItem.Items.Add(menuItemCHIlD);
            }));

        }

        /// <summary>
        /// Pump counterpart of MenuItem_Click_VaFanSpeedMenu: the header becomes the saved pump
        /// sensor name.
        /// </summary>
        private void MenuItem_Click_VaPumpSpeedMenu(object sender, RoutedEventArgs e)
        {
            string a = ((MenuItem)sender).Header.ToString();
            TextBlock_MenuItem_Pump.Text = a.ToString();
            selectedPumpName = a;
            user.c.PumpSpeedName = a;
            user.FileWriteUser();
        }

        /// <summary>
        /// Has two roles. Right after Enter it commits the text: commas are stripped and the number
        /// is parsed. The number is then shown again with group separators and stored in
        /// user.c.FanSpeedRPM, in VaFanSpeedInputNo and, as digits, in Tag. Otherwise it rejects
        /// typed text that contains anything but digits.
        /// </summary>
        private void PreviewTextInput_TextBox_VaFanSpeedInputNo(object sender, TextCompositionEventArgs e)
        {
            if (FanSpeed_KeyDown)
            {
                try
                {
                    // "1,800" becomes "1800", is shown again as "1,800" under a culture that
                    // groups with commas, and sets the maximum to 1800. The value is not written
                    // to disk here; the next FileWriteUser call saves it.
                    string i = ((System.Windows.Controls.TextBox)sender).Text.Replace(",", "");
                    ((System.Windows.Controls.TextBox)sender).Text = String.Format("{0:N0}", Convert.ToInt32(i));
                    ((System.Windows.Controls.TextBox)sender).Tag = i;
                    user.c.FanSpeedRPM = VaFanSpeedInputNo = Convert.ToInt32(i);
                }
                catch
                {
                    // Parsing fails on empty text, on non-digits and on numbers beyond int range.
                    // The box then falls back to the last committed digits held in Tag, or is
                    // cleared when Tag is empty or unset.
                    string i = ((System.Windows.Controls.TextBox)sender).Tag?.ToString() ?? "";
                    if (i.Length == 0)
                    {
                        ((System.Windows.Controls.TextBox)sender).Text = "";
                    }
                    else
                    {
                        ((System.Windows.Controls.TextBox)sender).Text = String.Format("{0:N0}", Convert.ToInt32(i));
                    }
                }
            }
            else
            {
                // Marks the input handled, which keeps it out of the box, when it contains any
                // non-digit. Input made only of digits passes through.
                e.Handled = new Regex("[^0-9]+").IsMatch(e.Text);
            }
            // Cleared on every call, so one Enter press commits only once.
            FanSpeed_KeyDown = false;

        }
        /// <summary>
        /// Same two roles for the pump box, committing to user.c.PumpSpeedRPM and
        /// VaPumpSpeedInputNo.
        /// </summary>
        private void PreviewTextInput_TextBox_VaPumpSpeedInputNo(object sender, TextCompositionEventArgs e)
        {
            if (PumpSpeed_KeyDown)
            {
                try
                {
                    string i = ((System.Windows.Controls.TextBox)sender).Text.Replace(",", "");
                    ((System.Windows.Controls.TextBox)sender).Text = String.Format("{0:N0}", Convert.ToInt32(i));
                    ((System.Windows.Controls.TextBox)sender).Tag = i;
                    user.c.PumpSpeedRPM = VaPumpSpeedInputNo = Convert.ToInt32(i);
                }
                catch
                {
                    string i = ((System.Windows.Controls.TextBox)sender).Tag?.ToString() ?? "";
                    if (i.Length == 0)
                    {
                        ((System.Windows.Controls.TextBox)sender).Text = "";
                    }
                    else
                    {
                        ((System.Windows.Controls.TextBox)sender).Text = String.Format("{0:N0}", Convert.ToInt32(i));
                    }
                }
            }
            else
            {
                e.Handled = new Regex("[^0-9]+").IsMatch(e.Text);
            }
            PumpSpeed_KeyDown = false;

        }
        /// <summary>
        /// Applies the saved pump switch. Unchecked shows the pump name, WhiteGridGeometry and
        /// WhiteGeometry; checked collapses the name. VaTempOnOf is shown in both cases, and no
        /// report is sent.
        /// </summary>
        public void VaPumpSpeedLightOnOf_Init()
        {
            VaPumpSpeedLightOnOf_InitB = false;
            Boolean bs = user.c.PumpSpeedSwich;
            CheckBoxVaPumpSpeedLightOnOf.IsChecked = bs; 
            StnLightOnOf_Whi = Convert.ToByte(bs == true ? 1 : 0);
            StnLightOnOf_Pum = Convert.ToByte(bs == true ? 1 : 0);
            if (StnLightOnOf_Pum == 0)
            {
                VaPumpNameOnOf.Visibility = Visibility.Visible;
                VaTempOnOf.Visibility = Visibility.Visible;
                WhiteGridGeometry.Visibility = Visibility.Visible;
                WhiteGeometry.Visibility = Visibility.Visible;
            }
            else
            {
                VaPumpNameOnOf.Visibility = Visibility.Collapsed;
                VaTempOnOf.Visibility = Visibility.Visible;
            }
        }
        /// <summary>
        /// Selects a GPU by comparing the clicked header with GpuName1, then GpuName2. A match
        /// updates the menu items, the SetGpuT flags, the saved name, GpuSetTemp and VaGpuId, which
        /// the loop reads on its next pass. If both GPUs share a name, the first always wins. A
        /// header that matches neither changes nothing but still saves the settings.
        /// </summary>
        private void MenuItem_Click_GpuList(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem item)
            {
                string currentGPU = item.Header.ToString();
                // The GPU label is cleared on every click, matched or not.
                TextBlock_MenuItem_GpuList.Text = "";

                if (currentGPU == GpuName1)
                {
                    SetGpuName(1);
                    SetGpuT1 = true;
                    SetGpuT2 = false;
                    user.c.GpuSetName1 = currentGPU;
                    user.c.GpuSetTemp = 0;
                    VaGpuId = user.c.GpuSetTemp;
                }
                else if (currentGPU == GpuName2)
                {
                    SetGpuName(2);
                    SetGpuT1 = false;
                    SetGpuT2 = true;
                    user.c.GpuSetName2 = currentGPU;
                    user.c.GpuSetTemp = 1;
                    VaGpuId = user.c.GpuSetTemp;
                }
                // Saved whether or not a GPU matched.
                user.FileWriteUser();
            }
        }
        /// <summary>
        /// Mirrors the saved pump maximum into VaPumpSpeedInputNo and the text box without group
        /// separators; as with the fan box, Tag stays unset.
        /// </summary>
        public void VaPumpSpeedInputNo_Init()
        {
            VaPumpSpeedInputNo = user.c.PumpSpeedRPM;
            TextBoxVaPumpSpeedInputNo.Text = VaPumpSpeedInputNo.ToString("0");
        }

        /// <summary>
        /// Wraps five payload bytes in the nine-byte 0x61 layout that FanSpeedFan also builds.
        /// </summary>
        public void USB_61H_VA(byte BYTE1, byte BYTE2, byte BYTE3, byte BYTE4, byte BYTE5)
        {
            byte[] arr61H = { 0, 0x61, BYTE1, BYTE2, BYTE3, BYTE4, BYTE5, 0, 0 };
            hid.USB_61H(arr61H);
        }

        /// <summary>
        /// Sends the five on/off flags as they stand, in the order Fan, Pum, Whi, Blu, Lig, after a
        /// leading 0, the id 0x60 and a zero byte. Callers change the flags before calling it.
        /// </summary>
        public void USB_60H_VA()
        {
            byte[] arr60H = { 0, 0x60, 0, StnLightOnOf_Fan, StnLightOnOf_Pum, StnLightOnOf_Whi, StnLightOnOf_Blu, StnLightOnOf_Lig, 0 };
            hid.USB_60H(arr60H);
        }

        /// <summary>
        /// Wraps five payload bytes in the nine-byte 0x62 layout that FanSpeedPump also builds.
        /// </summary>
        public void USB_62H_VA(byte BYTE1, byte BYTE2, byte BYTE3, byte BYTE4, byte BYTE5)
        {
            byte[] arr62H = { 0, 0x62, BYTE1, BYTE2, BYTE3, BYTE4, BYTE5, 0, 0 };
            hid.USB_62H(arr62H);
        }

        /// <summary>
        /// Ends every running process with the name given to GetProcessesByName. If ending one
        /// fails, the error is printed and the loop moves on to the next. Each success is logged
        /// through GallaRo.Log.
        /// </summary>
        private void CheckAndCloseLiteApp()
        {
            Process[] processes = Process.GetProcessesByName("CHIONE_CAST_LITE");
            if (processes.Length > 0)
            {
                // 遍歷找到的進程並終止它們
                foreach (var process in processes)
                {
                    try
                    {
                        Console.WriteLine("終止進程: {0}", process.ProcessName);
                        process.Kill(); // 終止進程
                        Console.WriteLine("程式已被終止");
                        GallaRo.Log.Info(GallaRo.OEMManager.Current.APP_NAME + ": The main program close CHIONE CAST LITE(2)");
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("無法終止進程: " + ex.Message);
                    }
                }
            }
            else
            {
                Console.WriteLine(GallaRo.OEMManager.Current.APP_NAME + ": 未找到 CHIONE_CAST_LITE 程式2");
            }
        }

        /// <summary>
        /// Tracks visibility in bNeedUpdateUI and calls CheckAndCloseLiteApp on every change, both
        /// when the control is hidden and when it is shown.
        /// </summary>
        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            Console.WriteLine(string.Format("{0}: ChioneVADisplay: VisibleChanged {1} -> {2}", GallaRo.OEMManager.Current.APP_NAME, 0, 0), (bool)e.OldValue, (bool)e.NewValue);

            bool oldV = (bool)e.OldValue;
            bool newV = (bool)e.NewValue;

            if (!oldV && newV)
            {
                // change from hidden to visible 
                bNeedUpdateUI = true;
            }
            else if (oldV && !newV)
            {
                // change from visible to hidden
                bNeedUpdateUI = false;
            }

            this.CheckAndCloseLiteApp();
        }

        /// <summary>
        /// Stops the polling loop and clears bNeedUpdateUI. It returns at once without waiting for
        /// the thread.
        /// </summary>
        public void ExitControl()
        {
            // The loop tests this only after its delay, so a pass already under way still finishes
            // and may send reports after this returns.
            bRunThread = false;

            bNeedUpdateUI = false;
        }



    }

}
