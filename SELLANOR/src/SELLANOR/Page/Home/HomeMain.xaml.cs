/*
 * Drives the home page's live readouts: CPU and up to three GPU panels, network up/down speed, and
 * a list of drive-usage bars. Each poller runs as its own thread that loops until a stop event is
 * set. Visibility changes start and stop the pollers, while the drive list is rebuilt only when
 * the page becomes visible. The CPU loop does nothing until HookCpuId(1) supplies the shared CPUID
 * object. All control updates are marshalled through Dispatcher.Invoke.
 */
using GallaRo;
using HidSharp;
using System;
using System.Management;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Security.Cryptography;
using System.Collections.Generic;
using static SELLANOR.Class.Class_Temperature;
using SELLANOR.Class;
using System.Threading;
using System.Windows.Threading;
using System.Linq;
using System.Threading.Tasks;
using System.Net.NetworkInformation;

namespace SELLANOR.Page.Home
{
    /// <summary>
    /// HomeMain.xaml 的互動邏輯
    /// </summary>
    public partial class HomeMain : UserControl
    {
        Main winmain;
        CPUID cpuid;

        Thread ThreadNetwork;
        Class_Temperature Ctem = new Class_Temperature();
        /// <summary>
        /// Stop event for the network loop; once set, the loop exits at its next pass.
        /// </summary>
        ManualResetEvent SEventNetwork = new ManualResetEvent(false);
        /// <summary>
        /// Pause gate for the network loop: the loop blocks on it while it is reset and runs while
        /// it is set.
        /// </summary>
        ManualResetEvent PEventNetwork = new ManualResetEvent(true);
        MonitorNetwork monitorNetwork = new MonitorNetwork();
        Class_DriveInfo DriveInfo = new Class_DriveInfo();

        int DriveInfoNo = 0;
        bool CpuInit = false;
        /// <summary>
        /// Milliseconds between CPU/GPU sensor polls.
        /// </summary>
        int CpuDelay = 500;
        Thread ThreadCpuid;
        ManualResetEvent Scpu = new ManualResetEvent(false);
        ManualResetEvent Pcpu = new ManualResetEvent(true);
        int Tem = 1;     //1為 °C、2為 °F
        /// <summary>
        /// Threshold in °C at which a panel switches to its hot colours; compared against the raw
        /// Celsius reading even when °F is shown.
        /// </summary>
        int TemHeight = 80;
        string Temperature_C = "°C";
        string Temperature_F = "°F";

        private DispatcherTimer dTimer;

        /// <summary>
        /// Reads the shared Main window from Application.Current.Properties, so that window must be
        /// stored there before this page is built.
        /// </summary>
        public HomeMain()
        {
            InitializeComponent();

            winmain = (Main)Application.Current.Properties["winmain"];

            Init_Home_PcID(CPU);
            Init_Home_PcID(GPU);
            Init_Home_PcID(GPU2);
            Init_Home_PcID(GPU3);

            // Overrides the speeds that Init_Home_PcID just read, so the page starts at "0 Mbps"
            // until the network loop posts its first sample.
            Net.UpNet = "0 Mbps";
            Net.DownNet = "0 Mbps";
        }

        /// <summary>
        /// Blanks one sensor panel's text and sets both of its colours to the same value; it also
        /// takes a network sample on every call.
        /// </summary>
        private void Init_Home_PcID(Themes.Home_PcID id)
        {
            id.PerId = "";
            id.TemId = "";
            id.NameId = "";
            id.ColorF = (Color)ColorConverter.ConvertFromString("#FFCD00");
            id.ColorE = (Color)ColorConverter.ConvertFromString("#FFCD00");

            monitorNetwork.GetNet();
            Net.UpNet = monitorNetwork.UpSpeed;
            Net.DownNet = monitorNetwork.DownSpeed;
        }

        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            Console.WriteLine("{2}: HomeMain: VisibleChanged {0} -> {1}", (bool)e.OldValue, (bool)e.NewValue, OEMManager.Current.APP_NAME);
            // When shown, starts the CPU and network pollers and rebuilds the drive list once;
            // when hidden, stops both pollers.
            if (true == (bool)e.NewValue)
            {
                Cpuid();
                NetworkRun();
                DriveInit();
            }
            else
            {
                Cpuid(false);
                NetworkExit();
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            Console.WriteLine(OEMManager.Current.APP_NAME + ": HomeMain: Loaded");
        }

        #region network
        public void NetworkRun()
        {
            // New event objects are made on every start, so a loop from an earlier run keeps its
            // own events and cannot be revived by this one.
            SEventNetwork = new ManualResetEvent(false);
            PEventNetwork = new ManualResetEvent(true);
            ThreadNetwork = new Thread(network);
            ThreadNetwork.Name = "ThreadNetwork";
            ThreadNetwork.Start();
        }

        public void NetworkExit()
        {
            // Leaves the pause gate signalled, so a waiting loop wakes up, sees the stop event and
            // breaks out.
            PEventNetwork.Reset();
            PEventNetwork.Set();
            SEventNetwork.Set();
        }
        /// <summary>
        /// Runs as an async void thread start: the thread ends at the first await, and later
        /// iterations continue on thread-pool continuations, which is why UI writes go through
        /// Dispatcher.Invoke.
        /// </summary>
        private async void network()
        {
            // Captures the events current at start-up, so a later NetworkRun replacing the fields
            // does not affect this loop's stop check.
            ManualResetEvent sEvent = SEventNetwork;
            ManualResetEvent pEvent = PEventNetwork;
            bool run = true;
            do
            {
                pEvent.WaitOne(Timeout.Infinite);
                if (sEvent.WaitOne(0))
                {
                    run = false;
                    break;
                }

                monitorNetwork.GetNet();
                Dispatcher.Invoke(DispatcherPriority.Normal, new ThreadStart(() =>
                {
                    Net.UpNet = monitorNetwork.UpSpeed;
                    Net.DownNet = monitorNetwork.DownSpeed;
                }));
                await Task.Delay(1000);
            } while (run);
        }
        #endregion

        #region drive
        public void DriveInit()
        {
            StackPanel_Drive.Children.Clear();
            DriveInfoNo = DriveInfo.Update();

            for (int i = 0; i < DriveInfoNo; i++)
            {
                DriveInfo.GetNo(i);

                Themes.Home_Drive panel = new Themes.Home_Drive();

                // Bar geometry is 280 units wide, using integer math; for example Load 25 gives t
                // = 70 and PerDrive = 210, and Load 33 gives t = 92 and PerDrive = 188.
                int t = 280 * DriveInfo.Load / 100;

                panel.NameDrive = "( " + DriveInfo.Name + " : " + DriveInfo.Load.ToString() + "% )";
                panel.PerDrive = 280 - t;

                StackPanel_Drive.Children.Add(panel);
            }
        }
        #endregion

        #region cpuid

        /// <summary>
        /// Only h == 1 has an effect: it fetches the shared CPUID object, enables polling and
        /// starts the loop at once.
        /// </summary>
        public void HookCpuId(int h)
        {
            if(1 == h)
            {
                cpuid = (CPUID)Application.Current.Properties["cpuid"];
                CpuInit = 1 == h;
                Cpuid();
            }
        }

        public void Cpuid(bool b = true)
        {
            // Ignored until HookCpuId(1) has run, so visibility changes before that start nothing.
            if (!CpuInit) return;

            if (b)
            {
                // Signals the previous loop's stop event before replacing it, so at most one
                // polling loop keeps running after a restart.
                Scpu.Set();
                Scpu = new ManualResetEvent(false);
                Pcpu = new ManualResetEvent(true);
                ManualResetEvent sEvent = Scpu;
                ManualResetEvent pEvent = Pcpu;
                ThreadCpuid = new Thread(async () =>
                {
                    bool run = true;
                    do
                    {
                        pEvent.WaitOne(Timeout.Infinite);
                        if (sEvent.WaitOne(0)) break;

                        // Retries on the next pass without any delay while the Main window is not
                        // yet registered.
                        if (null == winmain)
                        {
                            winmain = (Main)Application.Current.Properties["winmain"];
                            continue;
                        }

                        Tem = winmain.Temperature;

                        CPUID.SENSOR sENSORcpuUTI = cpuid.sENSORcpuUTI;
                        CPUID.SENSOR sENSORcpuTEM = cpuid.sENSORcpuTEM;

                        Up_Home_PcID(CPU, sENSORcpuUTI.Value.ToString("0.0") + "%", sENSORcpuTEM.Value, sENSORcpuTEM.deviceName);

                        int i = 0;
                        List<CPUID.SENSOR> LgpuT = cpuid.ListSensorGpuTEM;
                        List<CPUID.SENSOR> LgpuP = cpuid.ListSensorGpuUTI;

                        Dispatcher.Invoke(DispatcherPriority.Normal, new ThreadStart(() =>
                        {
                            // GPU2 and GPU3 visibility is driven by the GPU sensor count: 2 or 4
                            // shows GPU2 and hides GPU3, 3 shows both, and any other count leaves
                            // them as they were.
                            if (2 == LgpuT.Count || 4 == LgpuT.Count)
                            {
                                GPU2.Visibility = System.Windows.Visibility.Visible;
                                GPU3.Visibility = System.Windows.Visibility.Collapsed;
                            }
                            else if (3 == LgpuT.Count)
                            {
                                GPU2.Visibility = System.Windows.Visibility.Visible;
                                GPU3.Visibility = System.Windows.Visibility.Visible;
                            }
                        }));

                        // Pairs each temperature sensor with the utilisation sensor at the same
                        // index. Indices 0, 1 and 2 fill GPU, GPU2 and GPU3, and later ones are
                        // ignored.
                        foreach (CPUID.SENSOR id in LgpuT)
                        {
                            CPUID.SENSOR P = LgpuP[i];
                            if (0 == i)
                            {
                                // For the first GPU, a non-zero getGlobalVal replaces that
                                // sensor's own temperature value.
                                if (cpuid.getGlobalVal != 0)
                                {
                                    float x = cpuid.getGlobalVal;

                                    Up_Home_PcID(GPU, P.Value.ToString("0.0") + "%", x, id.deviceName);
                                }
                                else
                                {
                                    Up_Home_PcID(GPU, P.Value.ToString("0.0") + "%", id.Value, id.deviceName);
                                }
                            }
                            if (1 == i) Up_Home_PcID(GPU2, P.Value.ToString("0.0") + "%", id.Value, id.deviceName);
                            if (2 == i) Up_Home_PcID(GPU3, P.Value.ToString("0.0") + "%", id.Value, id.deviceName);
                            i++;
                        }
                        await Task.Delay(CpuDelay);
                    } while (run);
                });
                ThreadCpuid.Name = "Thread_CPUIDxAll";
                ThreadCpuid.Start();
            }
            else
            {
                // Same shutdown sequence as NetworkExit: leave the gate open and set the stop
                // event.
                Pcpu.Reset();
                Pcpu.Set();
                Scpu.Set();
            }
        }

        /// <summary>
        /// Formats one panel on the UI thread. P is the load text, T is Celsius and N is the device
        /// name.
        /// </summary>
        private void Up_Home_PcID(Themes.Home_PcID id, string P, float T, string N)
        {

            Dispatcher.Invoke(DispatcherPriority.Normal, new ThreadStart(() =>
            {
                string TCF = T.ToString("0.0") + Temperature_C;
                // In °F mode the reading is rounded to an int first, so 72.6 becomes 73 before
                // cTof, and the Fahrenheit text has no decimal.
                if (winmain.Temperature == 2) TCF = (Ctem.cTof(Convert.ToInt32(T))).ToString() + Temperature_F;

                id.PerId = P;
                id.TemId = TCF.ToString(); ;
                id.NameId = N;
                // At or above TemHeight both colours shift to the hot pair; for example, T = 80.0
                // is hot and 79.9 is not.
                id.ColorF = (Color)ColorConverter.ConvertFromString(T >= TemHeight ? "#FFCD00" : "#EADF8C");
                id.ColorE = (Color)ColorConverter.ConvertFromString(T >= TemHeight ? "#F12000" : "#FFCD00");
            }));
        }

        /// <summary>
        /// Maps page codes to Main.SetSetting(group, value): 1 and 2 pass through to group 1, 10/11
        /// give group 2 with value 2/1, and 20/21 give group 3 with value 2/1. Codes 0, 3 and any
        /// other code do nothing.
        /// </summary>
        public void ApplySetting(int mod)
        {
            winmain = (Main)Application.Current.Properties["winmain"];

            switch (mod)
            {
                case 1:
                    winmain.SetSetting(1, mod);
                    break;
                case 2:
                    winmain.SetSetting(1, mod);
                    break;
                case 10:
                    winmain.SetSetting(2, 2);
                    break;
                case 11:
                    winmain.SetSetting(2, 1);
                    break;
                case 20:
                    winmain.SetSetting(3, 2);
                    break;
                case 21:
                    winmain.SetSetting(3, 1);
                    break;
                case 0:
                case 3:
                    break;
            }
        }

        #endregion

        /// <summary>
        /// Reuses one timer: each call overwrites the interval and adds another Tick handler, and
        /// handlers from earlier calls stay attached.
        /// </summary>
        void dTimer_Start(EventHandler even, double value)
        {
            Console.WriteLine("Enter Timer to call CPUID!!");
            if (null == dTimer) dTimer = new DispatcherTimer();
            dTimer.Interval = TimeSpan.FromSeconds(value);
            dTimer.Tick += even;
            dTimer.Start();
        }
    }
}
