/*
 * Runs a fan-speed page for four ports: the user picks all ports (0) or one port (1 to 4), a flat
 * or four-point curve mode, a CPU or GPU temperature source and a PWM switch, and drags knobs to
 * set speeds. Each choice goes through Set_UiState, which takes a numeric code, updates the
 * visuals and calls SaveAndSend to record it on the record P0 to P4 chosen by BeforePort and, for
 * most codes, to call FileWriteUser_Speed and USB_41HAllInOne. Drags move plot points that
 * Flat_UpFw and Graph_UpFw convert into RPM and temperature on that record. Loading waits for
 * sensor data, then replays the saved state, and HID reports with code 51 refresh the RPM
 * readouts.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using SELLANOR.Lang;
using Image = System.Windows.Controls.Image;

namespace SELLANOR.Page.AeolusP2
{
    public partial class AeolusP2FanSpeed : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// The owning Main window, read for its Temperature unit flag; its Window_MouseDown handler
        /// is detached while the pointer is over the plot.
        /// </summary>
        private Main window;
        /// <summary>
        /// Shared device object: it delivers reports to HookHidBkData, loads and saves the settings
        /// note and sends the USB commands.
        /// </summary>
        private HIDB534II hid;
        /// <summary>
        /// Settings note loaded by Get_HidNote; InitFanSpeed copies its five port records, and
        /// SaveAndSend updates its Now_SpeedPort and Now_PWM fields.
        /// </summary>
        private HIDB534II.Note n;
        private CPUID cpuid;
        /// <summary>
        /// Pointer position relative to ellipseMV, taken on each plot move and added, less 8, to
        /// both drag candidates.
        /// </summary>
        private System.Windows.Point pointMoveCh;
        /// <summary>
        /// Flat knob position in GridXY coordinates; Flat_UpFw turns it into the stored RPM and
        /// saves it as XYf.
        /// </summary>
        private System.Windows.Point point_F_A;
        /// <summary>
        /// Proposed flat knob position during a drag; FlatMove applies it only when it lies inside
        /// the plot bounds.
        /// </summary>
        private System.Windows.Point point_F_B;
        /// <summary>
        /// True from button-down on the flat knob until its button-up or until the pointer leaves
        /// the plot.
        /// </summary>
        private bool F_BtnDown;
        /// <summary>
        /// Proposed position of the held curve knob; GraphMove checks it against the neighbouring
        /// knobs before applying it.
        /// </summary>
        private System.Windows.Point point_G_B;
        /// <summary>
        /// Curve knob positions in GridXY coordinates, left to right. A smaller Y means a higher
        /// speed, and GraphMove preserves point_1.Y ≥ point_2.Y ≥ point_3.Y ≥ point_4.Y, so speed
        /// does not fall as temperature rises.
        /// </summary>
        private System.Windows.Point point_1;
        private System.Windows.Point point_2;
        private System.Windows.Point point_3;
        private System.Windows.Point point_4;
        /// <summary>
        /// Tag (1 to 4) of the curve knob being dragged, 0 when none; GraphMove branches on it.
        /// </summary>
        private int EllipseInt;
        private bool G_BtnDown;
        /// <summary>
        /// Selected port, 0 for all ports or 1 to 4; every per-port read or write picks P0 to P4 by
        /// it. Only Set_UiState sets it, from codes 0 to 4.
        /// </summary>
        private byte BeforePort;
        /// <summary>
        /// 1 while the flat panel is shown, 2 for the curve panel; Grid_MouseMove moves only the
        /// knob that belongs to the shown panel.
        /// </summary>
        private int BeforeCustomize;
        /// <summary>
        /// Sensor names taken in InitCpuid and stored as DriveNM when a source is chosen; they stay
        /// empty when HookNo is -1.
        /// </summary>
        private string cpuNm = "";
        private string gpuNm1 = "";
        private string gpuNm2 = "";
        private string gpuNm3 = "";
        /// <summary>
        /// After a drag the held elements are replaced by new, unattached ones rather than null, so
        /// the unconditional GetPosition call in Grid_MouseMove and the Background reset in
        /// Ellipse_MouseLeftButtonUp always have an object to use.
        /// </summary>
        private Ellipse ellipseMV_F = new Ellipse();
        private Grid ellipseMV = new Grid();
        /// <summary>
        /// Plot height and width: FlatMove and GraphMove accept Y from 8 to Mh + 8 (208) and X up
        /// to Mw + 8 (508).
        /// </summary>
        private int Mh = 200;
        private int Mw = 500;
        /// <summary>
        /// Offset between the flat knob's margin and its plot point, used by FlatXY and
        /// PlaceFlatKnob; the curve knobs use 80 instead.
        /// </summary>
        private int Br = 96;
        /// <summary>
        /// Detected sensor names, CPU first and then up to three GPUs, so its count bounds the
        /// source index that SetCpu accepts.
        /// </summary>
        private List<string> listCPU = new List<string>();
        /// <summary>
        /// Per-port records for all ports (P0) and ports 1 to 4, chosen through BeforePort. The
        /// default flat point (259, 108) maps through PointToRPM to 1750 and shows as 1200 RPM;
        /// InitFanSpeed replaces all five records with the saved ones.
        /// </summary>
        public HIDB534II.PortFanRpm P0 = new HIDB534II.PortFanRpm
        {
            Gno = 1,
            mode = 1,
            RPMf = 3000f,
            XYf = new System.Windows.Point(259.0, 108.0)
        };

        public HIDB534II.PortFanRpm P1 = new HIDB534II.PortFanRpm
        {
            Gno = 1,
            mode = 1,
            RPMf = 3000f,
            XYf = new System.Windows.Point(259.0, 108.0)
        };

        /// <summary>
        /// P2 to P4 default to Gno 2 to 4, the GPU1 to GPU3 entries in SetCpu's numbering, while P0
        /// and P1 start on the CPU.
        /// </summary>
        public HIDB534II.PortFanRpm P2 = new HIDB534II.PortFanRpm
        {
            Gno = 2,
            mode = 1,
            RPMf = 3000f,
            XYf = new System.Windows.Point(259.0, 108.0)
        };

        public HIDB534II.PortFanRpm P3 = new HIDB534II.PortFanRpm
        {
            Gno = 3,
            mode = 1,
            RPMf = 3000f,
            XYf = new System.Windows.Point(259.0, 108.0)
        };

        public HIDB534II.PortFanRpm P4 = new HIDB534II.PortFanRpm
        {
            Gno = 4,
            mode = 1,
            RPMf = 3000f,
            XYf = new System.Windows.Point(259.0, 108.0)
        };

        /// <summary>
        /// Label texts resolved at construction and refreshed by HandleLanguageChange;
        /// SetHubPortData looks up the same resources on each call instead.
        /// </summary>
        public string StrGraphText = Application.Current.FindResource("StrAeolusGraph") as string;

        public string StrFlatText = Application.Current.FindResource("StrAeolusFlat") as string;

        /// <summary>
        /// Cleared only around the port replay in InitFanSpeed; SaveAndSend returns at once while
        /// it is false.
        /// </summary>
        private bool SaveAndSendEnabled = true;

        /// <summary>
        /// Builds only the visual tree; window, hid and cpuid stay null, and no HID or language
        /// handlers are attached.
        /// </summary>
        public AeolusP2FanSpeed()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Attaches the control to the Main window (the cast throws for any other Window type) and
        /// to the device, subscribes to HID reports and language changes, then loads settings
        /// synchronously. InitCpuid may sleep on this thread in 500 ms steps until sensor data is
        /// ready.
        /// </summary>
        public AeolusP2FanSpeed(HIDB534II hIDB5342, System.Windows.Window win)
        {
            InitializeComponent();
            this.window = (Main)win;
            this.hid = hIDB5342;
            this.hid.hookHidBkData += new HidTool.HookHidBkData(HookHidBkData);
            ChangeInfoClick.OnLanguageChange += new ChangeInfoClick.LanguageChangeHandler(HandleLanguageChange);
            InitCpuid();
        }

        /// <summary>
        /// When the page is shown, it calls USB_30H and sets the unit labels from
        /// window.Temperature (1 is Celsius, any other value Fahrenheit). After a 500 ms pause on
        /// this thread it sets hid.GFanV. Hiding the page clears GFanV.
        /// </summary>
        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            Console.WriteLine(string.Format("{0}: AeolusP2FanSpeed: VisibleChanged {1} -> {2}", GallaRo.OEMManager.Current.APP_NAME, e.OldValue, e.NewValue));
            if ((bool)e.NewValue)
            {
                this.hid.USB_30H();
                Set_UiState(-1);
                if (this.window.Temperature == 1)
                {
                    this.TemC.Visibility = System.Windows.Visibility.Visible;
                    this.TemF.Visibility = System.Windows.Visibility.Collapsed;
                    this.TemNa.Text = "°C";
                }
                else
                {
                    this.TemC.Visibility = System.Windows.Visibility.Collapsed;
                    this.TemF.Visibility = System.Windows.Visibility.Visible;
                    this.TemNa.Text = "°F";
                }
                Thread.Sleep(500);
                this.hid.GFanV = true;
                return;
            }
            this.hid.GFanV = false;
        }

        /// <summary>
        /// Reloads the note; InitFanSpeed calls it before copying the port records out of it.
        /// </summary>
        private void Get_HidNote()
        {
            this.n = this.hid.FileReadUser_Speed();
        }

        /// <summary>
        /// Only reports with Fw 51 are used. A report whose BkF bytes 2 to 5 are all zero is
        /// ignored; since the bytes are unsigned, their sum is zero only in that case. The speed is
        /// big-endian in BkF[2] and BkF[3]: 0x0B and 0xB8 give 11 × 256 + 184 = 3000. SetF[7] names
        /// the port, and 0 means all four.
        /// </summary>
        public void HookHidBkData(int Fw, byte[] SetF, byte[] SetB, byte[] BkF, byte[] BkB)
        {
            if (Fw != 51)
            {
                return;
            }
            if (BkF[2] + BkF[3] + BkF[4] + BkF[5] == 0)
            {
                return;
            }
            // Dispatcher.Invoke runs the update on the UI thread and blocks the reporting thread
            // until it finishes; exceptions thrown inside are caught and dropped there.
            Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new ThreadStart(delegate
            {
                try
                {
                    byte b = SetF[7];
                    int num = BkF[2] * 256 + BkF[3];
                    if (b == 1)
                    {
                        this.TextBlockRPM_Port1.Text = num.ToString();
                    }
                    if (b == 2)
                    {
                        this.TextBlockRPM_Port2.Text = num.ToString();
                    }
                    if (b == 3)
                    {
                        this.TextBlockRPM_Port3.Text = num.ToString();
                    }
                    if (b == 4)
                    {
                        this.TextBlockRPM_Port4.Text = num.ToString();
                    }
                    if (b == 0)
                    {
                        this.TextBlockRPM_Port1.Text = num.ToString();
                        this.TextBlockRPM_Port2.Text = num.ToString();
                        this.TextBlockRPM_Port3.Text = num.ToString();
                        this.TextBlockRPM_Port4.Text = num.ToString();
                    }
                }
                catch
                {
                }
            }));
        }

        /// <summary>
        /// Fetches the shared CPUID object from Application.Current.Properties on first use. HookNo
        /// 0 means the data is not ready, so the method sleeps 500 ms and retries by recursion.
        /// HookNo -1 skips the sensor setup, and any other value fills the CPU label and up to
        /// three GPU labels before the settings are loaded.
        /// </summary>
        public void InitCpuid()
        {
            if (this.cpuid == null)
            {
                this.cpuid = (CPUID)Application.Current.Properties["cpuid"];
            }
            int hookNo = this.cpuid.HookNo;
            if (hookNo == 0)
            {
                Thread.Sleep(500);
                this.InitCpuid();
                return;
            }
            if (hookNo != -1)
            {
                this.RadioButton_Gpu1.Visibility = Visibility.Hidden;
                this.RadioButton_Gpu2.Visibility = Visibility.Hidden;
                this.RadioButton_Gpu3.Visibility = Visibility.Hidden;
                CPUID.SENSOR sensorcpuTEM = this.cpuid.sENSORcpuTEM;
                this.cpuNm = sensorcpuTEM.deviceName;
                this.RadioButton_Cpu.Content = "CPU      " + this.cpuNm;
                // Adding names in CPU, GPU1, GPU2, GPU3 order makes listCPU.Count equal the
                // highest source index that SetCpu can select.
                this.listCPU.Add(this.cpuNm);
                List<CPUID.SENSOR> listSensorGpuTEM = this.cpuid.ListSensorGpuTEM;
                int count = listSensorGpuTEM.Count;
                if (count > 0)
                {
                    this.gpuNm1 = listSensorGpuTEM[0].deviceName;
                    this.RadioButton_Gpu1.Content = "GPU      " + this.gpuNm1;
                    this.RadioButton_Gpu1.Visibility = Visibility.Visible;
                    this.listCPU.Add(this.gpuNm1);
                }
                if (count > 1)
                {
                    this.gpuNm2 = listSensorGpuTEM[1].deviceName;
                    this.RadioButton_Gpu2.Content = "GPU      " + this.gpuNm2;
                    this.RadioButton_Gpu2.Visibility = Visibility.Visible;
                    this.listCPU.Add(this.gpuNm2);
                }
                if (count > 2)
                {
                    this.gpuNm3 = listSensorGpuTEM[2].deviceName;
                    this.RadioButton_Gpu3.Content = "GPU      " + this.gpuNm3;
                    this.RadioButton_Gpu3.Visibility = Visibility.Visible;
                    this.listCPU.Add(this.gpuNm3);
                }
                this.InitFanSpeed(true);
                return;
            }
            this.InitFanSpeed(false);
        }

        /// <summary>
        /// Takes the five port records from the freshly read note. It then replays the saved port
        /// with saving suppressed and the saved PWM state with saving enabled.
        /// </summary>
        public void InitFanSpeed(bool cpuidLine)
        {
            this.Get_HidNote();
            this.P0 = this.n.P0;
            this.P1 = this.n.P1;
            this.P2 = this.n.P2;
            this.P3 = this.n.P3;
            this.P4 = this.n.P4;
            // SaveAndSendEnabled is cleared so that restoring the saved port goes through the normal
            // UI path without writing the file or sending to the device.
            this.SaveAndSendEnabled = false;
            // This replays the full chain: Set_UiState(port), Note_Port_ToCustomize, SetCustomize
            // with the stored mode, Set_UiState(21 or 22) and, for 22, SetCpu with the stored Gno.
            // Each SaveAndSend along the way returns at once.
            this.SetHubPort_Btn(this.n.Now_SpeedPort, 0);
            this.SaveAndSendEnabled = true;
            // Set before SetHub_PcPWM, whose path reaches USB_41HAllInOne.
            this.hid.USB_41HAllInOne_Init = true;
            // Saving is enabled again here, so the stored PWM state is always written and sent.
            // True gives code 5 and USB_41HAllInOne(0, 240). False gives code 6, which re-selects
            // BeforePort and sends USB_41HAllInOne(1, 0).
            this.SetHub_PcPWM(this.n.Now_PWM, 0);
        }

        /// <summary>
        /// A null IsChecked counts as off; view -1 keeps SetHub_PcPWM from setting the box that the
        /// click has already changed.
        /// </summary>
        private void CheckBox_PWM_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            bool isCheck = ((CheckBox)sender).IsChecked ?? false;
            this.SetHub_PcPWM(isCheck, -1);
        }

        /// <summary>
        /// True maps to code 5 and false to code 6 in Set_UiState. Any view other than -1 also sets
        /// the checkbox, for calls that do not come from a click.
        /// </summary>
        public void SetHub_PcPWM(bool b, int view = -1)
        {
            this.Set_UiState(b ? 5 : 6);
            if (view == -1)
            {
                return;
            }
            this.CheckBox_PWM.IsChecked = b;
        }

        /// <summary>
        /// The button's Tag carries the port number, 0 for all ports or 1 to 4.
        /// </summary>
        private void RadioButton_Click_HubPort(object sender, System.Windows.RoutedEventArgs e)
        {
            this.SetHubPort_Btn(Convert.ToInt32(((RadioButton)sender).Tag), -1);
        }

        /// <summary>
        /// A view above -1 marks a call from code, so the matching radio button is checked first;
        /// values outside 0 to 4 check none. Set_UiState must run before Note_Port_ToCustomize,
        /// because it sets the BeforePort that the latter reads to restore that port's mode and
        /// knobs.
        /// </summary>
        public void SetHubPort_Btn(int i, int view = -1)
        {
            if (view > -1)
            {
                if (i == 0)
                {
                    this.RadioButton_HubAll.IsChecked = true;
                }
                if (i == 1)
                {
                    this.RadioButton_Hub1.IsChecked = true;
                }
                if (i == 2)
                {
                    this.RadioButton_Hub2.IsChecked = true;
                }
                if (i == 3)
                {
                    this.RadioButton_Hub3.IsChecked = true;
                }
                if (i == 4)
                {
                    this.RadioButton_Hub4.IsChecked = true;
                }
            }
            this.Set_UiState(i);
            this.Note_Port_ToCustomize();
        }

        /// <summary>
        /// Tag 1 is flat mode and Tag 2 is curve mode.
        /// </summary>
        private void RadioButton_Customize_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.SetCustomize(Convert.ToInt32(((RadioButton)sender).Tag), -1);
        }

        /// <summary>
        /// Note_Customize_ToXY first lays out both panels' knobs from the current port's record.
        /// Set_UiState(20 + i) then shows the panel and records the mode, so i 2 gives code 22. Any
        /// i other than 1 or 2 leads to a code that Set_UiState ignores.
        /// </summary>
        public void SetCustomize(int i, int view = -1)
        {
            if (view > -1)
            {
                if (i == 1)
                {
                    this.RadioButton_Flat.IsChecked = true;
                }
                if (i == 2)
                {
                    this.RadioButton_Graph.IsChecked = true;
                }
            }
            this.Note_Customize_ToXY();
            this.Set_UiState(20 + i);
        }

        /// <summary>
        /// Tag 1 selects the CPU and Tags 2 to 4 select the GPUs.
        /// </summary>
        private void RadioButton_Click_Cpu(object sender, System.Windows.RoutedEventArgs e)
        {
            this.SetCpu(Convert.ToInt32(((RadioButton)sender).Tag), -1);
        }

        /// <summary>
        /// An index above the number of detected sensors falls back to 1, the CPU. With one CPU and
        /// one GPU, Count is 2, so a stored Gno of 4 becomes 1 and then code 31. With HookNo -1 the
        /// list is empty, so any positive index becomes 1. An index of 0 or less is passed through
        /// and gives a code that Set_UiState ignores.
        /// </summary>
        public void SetCpu(int i, int view = -1)
        {
            int count = this.listCPU.Count;
            if (i > count)
            {
                i = 1;
            }
            if (view > -1)
            {
                if (i == 1)
                {
                    this.RadioButton_Cpu.IsChecked = true;
                }
                if (i == 2)
                {
                    this.RadioButton_Gpu1.IsChecked = true;
                }
                if (i == 3)
                {
                    this.RadioButton_Gpu2.IsChecked = true;
                }
                if (i == 4)
                {
                    this.RadioButton_Gpu3.IsChecked = true;
                }
            }
            this.Set_UiState(30 + i);
        }

        /// <summary>
        /// While the pointer is over the plot, the window's MouseDown handler is detached, so
        /// presses used to drag knobs do not reach Window_MouseDown; GridXY_MouseLeave attaches it
        /// again.
        /// </summary>
        private void GridXY_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            this.window.MouseDown -= new MouseButtonEventHandler(this.window.Window_MouseDown);
        }

        /// <summary>
        /// Leaving the plot ends any drag: the helper visuals are hidden, both drag flags and held
        /// elements are reset, and the window handler is restored. Unlike the knobs' button-up
        /// handlers, this path calls neither Set_UiState nor FileWriteUser_Speed.
        /// </summary>
        private void GridXY_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            this.Ellipse_1_Dl.Visibility = Visibility.Collapsed;
            this.Ellipse_1_Dg.Visibility = Visibility.Collapsed;
            this.Ellipse_1_Dd.Visibility = Visibility.Collapsed;
            this.Ellipse_2_Dl.Visibility = Visibility.Collapsed;
            this.Ellipse_2_Dg.Visibility = Visibility.Collapsed;
            this.Ellipse_2_Dd.Visibility = Visibility.Collapsed;
            this.Ellipse_3_Dl.Visibility = Visibility.Collapsed;
            this.Ellipse_3_Dg.Visibility = Visibility.Collapsed;
            this.Ellipse_3_Dd.Visibility = Visibility.Collapsed;
            this.Ellipse_4_Dl.Visibility = Visibility.Collapsed;
            this.Ellipse_4_Dg.Visibility = Visibility.Collapsed;
            this.Ellipse_4_Dd.Visibility = Visibility.Collapsed;
            this.Grid_FlatD.Visibility = Visibility.Collapsed;
            this.Line_F1D.Visibility = Visibility.Collapsed;
            this.F_BtnDown = false;
            this.ellipseMV_F = new Ellipse();
            this.G_BtnDown = false;
            this.ellipseMV = new Grid();
            this.EllipseInt = 0;
            this.window.MouseDown += new MouseButtonEventHandler(this.window.Window_MouseDown);
        }

        /// <summary>
        /// Releases the held elements and the knob number; F_BtnDown and G_BtnDown are left for the
        /// knob handlers or GridXY_MouseLeave to clear.
        /// </summary>
        private void Grid_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            this.ellipseMV_F = new Ellipse();
            this.ellipseMV = new Grid();
            this.EllipseInt = 0;
        }

        /// <summary>
        /// Keeps a drag going when the pointer runs off the knob onto the plot. The pointer's
        /// offset from point (8, 8) of ellipseMV is added to both candidates, so a position of (20,
        /// 5) moves them by (12, -3). Only the knob that matches BeforeCustomize and has its drag
        /// flag set is then moved.
        /// </summary>
        private void Grid_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            this.pointMoveCh = e.GetPosition(this.ellipseMV);
            this.point_G_B.X = this.point_G_B.X + (this.pointMoveCh.X - 8.0);
            this.point_G_B.Y = this.point_G_B.Y + (this.pointMoveCh.Y - 8.0);
            this.point_F_B.X = this.point_F_B.X + (this.pointMoveCh.X - 8.0);
            this.point_F_B.Y = this.point_F_B.Y + (this.pointMoveCh.Y - 8.0);
            if (this.BeforeCustomize == 1 & this.F_BtnDown)
            {
                this.FlatMove();
            }
            if (this.BeforeCustomize == 2 & this.G_BtnDown)
            {
                this.GraphMove(true);
            }
        }

        /// <summary>
        /// At the knob itself, the candidate is the pointer position in GridXY, which replaces any
        /// offsets summed by Grid_MouseMove.
        /// </summary>
        private void Ellipse_F_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (!this.F_BtnDown)
            {
                return;
            }
            this.point_F_B = e.GetPosition(this.GridXY);
            this.FlatMove();
        }

        /// <summary>
        /// In WPF a null background is not hit-tested, but a nearly transparent one is, so the
        /// whole knob area takes mouse input during the drag. The background is cleared on release,
        /// and the drop line and value label show only while the knob is held.
        /// </summary>
        private void Ellipse_F_MouseLeftButtonDown(object sender, System.Windows.Input.MouseEventArgs e)
        {
            this.ellipseMV_F = (sender as Ellipse);
            this.F_BtnDown = true;
            this.Grid_FlatD.Visibility = Visibility.Visible;
            this.Line_F1D.Visibility = Visibility.Visible;
            this.Ellipse_F.Background = (SolidColorBrush)new BrushConverter().ConvertFromString("#010C0C0C");
        }

        /// <summary>
        /// Ending the flat drag goes through Set_UiState(21). Its SaveAndSend(21) sets the port to
        /// mode 1, calls FileWriteUser_Speed and sends USB_41HAllInOne(1, 0). RPMf and XYf were
        /// already stored by Flat_UpFw during the drag.
        /// </summary>
        private void Ellipse_F_MouseLeftButtonUp(object sender, System.Windows.Input.MouseEventArgs e)
        {
            this.F_BtnDown = false;
            this.ellipseMV_F = new Ellipse();
            this.Grid_FlatD.Visibility = Visibility.Collapsed;
            this.Line_F1D.Visibility = Visibility.Collapsed;
            this.Ellipse_F.Background = null;
            this.Set_UiState(21);
        }

        private void Ellipse_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (!this.G_BtnDown)
            {
                return;
            }
            this.point_G_B = e.GetPosition(this.GridXY);
            this.GraphMove(true);
        }

        /// <summary>
        /// The sender is the knob's Grid. Its Tag (1 to 4) picks which knob GraphMove moves and
        /// which of the four Dl, Dg and Dd helper sets appears.
        /// </summary>
        private void Ellipse_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.G_BtnDown = true;
            this.ellipseMV = (sender as Grid);
            this.EllipseInt = Convert.ToInt32(this.ellipseMV.Tag);
            this.ellipseMV.Background = (SolidColorBrush)new BrushConverter().ConvertFromString("#010C0C0C");
            if (this.EllipseInt == 1)
            {
                this.Ellipse_1_Dl.Visibility = Visibility.Visible;
                this.Ellipse_1_Dg.Visibility = Visibility.Visible;
                this.Ellipse_1_Dd.Visibility = Visibility.Visible;
            }
            if (this.EllipseInt == 2)
            {
                this.Ellipse_2_Dl.Visibility = Visibility.Visible;
                this.Ellipse_2_Dg.Visibility = Visibility.Visible;
                this.Ellipse_2_Dd.Visibility = Visibility.Visible;
            }
            if (this.EllipseInt == 3)
            {
                this.Ellipse_3_Dl.Visibility = Visibility.Visible;
                this.Ellipse_3_Dg.Visibility = Visibility.Visible;
                this.Ellipse_3_Dd.Visibility = Visibility.Visible;
            }
            if (this.EllipseInt == 4)
            {
                this.Ellipse_4_Dl.Visibility = Visibility.Visible;
                this.Ellipse_4_Dg.Visibility = Visibility.Visible;
                this.Ellipse_4_Dd.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Curve edits are saved here directly, without Set_UiState: Graph_UpFw already copied the
        /// points into the port record during the drag, and USB_41HAllInOne(2, 0) sends them. The
        /// background is cleared before ellipseMV is replaced, because the replacement no longer
        /// refers to the knob.
        /// </summary>
        private void Ellipse_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            this.G_BtnDown = false;
            this.ellipseMV.Background = null;
            this.ellipseMV = new Grid();
            this.hid.FileWriteUser_Speed();
            this.hid.USB_41HAllInOne(2, 0);
            this.EllipseInt = 0;
            this.Ellipse_1_Dl.Visibility = Visibility.Collapsed;
            this.Ellipse_1_Dg.Visibility = Visibility.Collapsed;
            this.Ellipse_1_Dd.Visibility = Visibility.Collapsed;
            this.Ellipse_2_Dl.Visibility = Visibility.Collapsed;
            this.Ellipse_2_Dg.Visibility = Visibility.Collapsed;
            this.Ellipse_2_Dd.Visibility = Visibility.Collapsed;
            this.Ellipse_3_Dl.Visibility = Visibility.Collapsed;
            this.Ellipse_3_Dg.Visibility = Visibility.Collapsed;
            this.Ellipse_3_Dd.Visibility = Visibility.Collapsed;
            this.Ellipse_4_Dl.Visibility = Visibility.Collapsed;
            this.Ellipse_4_Dg.Visibility = Visibility.Collapsed;
            this.Ellipse_4_Dd.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Recovers the plot points from the knobs' current margins by adding back 80, the offset
        /// that Point_I to Point_IV subtract.
        /// </summary>
        private void PWM_Curve_Init()
        {
            int num = 80;
            this.point_F_A.X = this.Ellipse_F.Margin.Left + num;
            this.point_F_A.Y = this.Ellipse_F.Margin.Top + num;
            this.point_1.X = this.Ellipse_1.Margin.Left + num;
            this.point_1.Y = this.Ellipse_1.Margin.Top + num;
            this.point_2.X = this.Ellipse_2.Margin.Left + num;
            this.point_2.Y = this.Ellipse_2.Margin.Top + num;
            this.point_3.X = this.Ellipse_3.Margin.Left + num;
            this.point_3.Y = this.Ellipse_3.Margin.Top + num;
            this.point_4.X = this.Ellipse_4.Margin.Left + num;
            this.point_4.Y = this.Ellipse_4.Margin.Top + num;
        }

        /// <summary>
        /// Converts a plot Y into the speed used for readouts. The percent is round((208 - Y) / 2),
        /// where Convert.ToInt32 rounds halves to even, and the speed is 4200 × percent / 100 in
        /// integer math. Y 108 gives 50 and 2100, Y 8 gives 100 and 4200, and Y 208 or more gives
        /// 0. Callers divide by 1.75, so 2100 shows as 1200 RPM.
        /// </summary>
        private int PointToRPMUI(System.Windows.Point p)
        {
            int num = Convert.ToInt32((208.0 - p.Y) / 2.0);
            if (num <= 0)
            {
                return 0;
            }
            return 4200 * num / 100;
        }

        /// <summary>
        /// Converts a plot Y into the speed stored in the port record. The percent is found as in
        /// PointToRPMUI, but the full-scale value depends on it: 4200 from 75 up, 3500 from 25 to
        /// 74, and 3000 below 25. Y 58 gives 75 and 3150, Y 108 gives 50 and 1750, and Y 168 gives
        /// 20 and 600. A percent of 0 or less returns 1, not 0.
        /// </summary>
        private int PointToRPM(System.Windows.Point p)
        {
            int num = Convert.ToInt32((208.0 - p.Y) / 2.0);
            int num2 = 4200;
            if (num < 75)
            {
                num2 = 3500;
            }
            if (num < 25)
            {
                num2 = 3000;
            }
            Console.WriteLine("p {0} {1}", p.X, p.Y);
            Console.WriteLine("Y {0} ", num);
            Console.WriteLine("YLL {0} ", (num <= 0) ? 1 : (num2 * num / 100));
            if (num <= 0)
            {
                return 1;
            }
            return num2 * num / 100;
        }

        /// <summary>
        /// Converts a plot X into a temperature as round((X - 7.5) / 5): X 7.5 gives 0, X 259 gives
        /// 50 and X 507.5 gives 100. The number does not depend on window.Temperature; only the
        /// unit text beside it changes.
        /// </summary>
        private int PointToTEM(System.Windows.Point p)
        {
            return Convert.ToInt32((p.X - 7.5) / 5.0);
        }

        /// <summary>
        /// Accepts the candidate only when X lies in 8..508 and Y in 8..208 (Mw 500, Mh 200).
        /// Outside that range the knob stays where it was, so a candidate Y of 210 is ignored.
        /// </summary>
        private void FlatMove()
        {
            if (!this.F_BtnDown)
            {
                return;
            }
            int num = 8;
            double point = this.point_F_B.X;
            double point2 = this.point_F_B.Y;
            if (point < num)
            {
                return;
            }
            if (point > this.Mw + num)
            {
                return;
            }
            if (point2 < num)
            {
                return;
            }
            if (point2 > this.Mh + num)
            {
                return;
            }
            this.FlatXY(point, point2, 0);
        }

        /// <summary>
        /// Moves the flat knob to (X, Y), runs its horizontal line across the plot at Y and puts
        /// the drop line and label at X. It then stores the result through Flat_UpFw.
        /// </summary>
        private void FlatXY(double X, double Y, int Mv = 0)
        {
            this.Ellipse_F.Margin = new System.Windows.Thickness(X - this.Br, Y - this.Br, 0.0, 0.0);
            this.point_F_A.X = X;
            this.point_F_A.Y = Y;
            this.Line_F1.Y1 = Y;
            this.Line_1.X1 = 9.0;
            this.Line_F1.X2 = 508.0;
            this.Line_F1.Y2 = Y;
            this.Line_F1D.X1 = X;
            this.Line_F1D.X2 = X;
            this.Line_F1D.Y1 = Y;
            // The label's left edge is X - 44, kept within 0..428: X 480 gives 428 and X 30 gives
            // 0.
            if (428.0 < X - 44.0)
            {
                this.Grid_FlatD.Margin = new System.Windows.Thickness(428.0, -58.0, 0.0, 0.0);
            }
            else if (0.0 > X - 44.0)
            {
                this.Grid_FlatD.Margin = new System.Windows.Thickness(0.0, -58.0, 0.0, 0.0);
            }
            else
            {
                this.Grid_FlatD.Margin = new System.Windows.Thickness(X - 44.0, -58.0, 0.0, 0.0);
            }
            this.Flat_UpFw();
        }

        /// <summary>
        /// Writes mode 1, RPMf from PointToRPM and the raw point into the record chosen by
        /// BeforePort, then shows PointToRPMUI / 1.75. A knob at Y 108 stores 1750 and shows "1200
        /// RPM". Grpm is captured by the delegate so the chosen branch can hand the value back.
        /// </summary>
        private void Flat_UpFw()
        {
            double Grpm = 0.0;
            Action<HIDB534II.PortFanRpm> action = delegate (HIDB534II.PortFanRpm portFan)
            {
                portFan.mode = 1;
                portFan.RPMf = this.PointToRPM(this.point_F_A);
                portFan.XYf = this.point_F_A;
                Grpm = this.PointToRPMUI(this.point_F_A) / 1.75;
            };
            if (this.BeforePort == 0)
            {
                action(this.P0);
            }
            if (this.BeforePort == 1)
            {
                action(this.P1);
            }
            if (this.BeforePort == 2)
            {
                action(this.P2);
            }
            if (this.BeforePort == 3)
            {
                action(this.P3);
            }
            if (this.BeforePort == 4)
            {
                action(this.P4);
            }
            this.TextFrpm.Text = Grpm.ToString("0") + " RPM";
            Console.WriteLine("Flat_UpFw");
        }

        /// <summary>
        /// Moves the held curve knob if the candidate fits, then pushes the other knobs so the Y
        /// order holds. A knob's X must lie between 8 units right of its left neighbour (8 for knob
        /// 1) and its right neighbour's X (508 for knob 4). Y must lie in 8..208. A rejected
        /// candidate returns before Graph_UpFw, so nothing is stored.
        /// </summary>
        private void GraphMove(bool Up = true)
        {
            int num = 0;
            int num2 = 8;
            int num3 = 8;
            double point = this.point_G_B.X;
            double point2 = this.point_G_B.Y;
            if (this.EllipseInt == 1)
            {
                if (point < num3)
                {
                    return;
                }
                if (point > this.point_2.X - num)
                {
                    return;
                }
                if (point2 < num3)
                {
                    return;
                }
                if (point2 > this.Mh + num2)
                {
                    return;
                }
                // Raising knob 1 above a later knob lifts that knob to the same height at its own
                // X: with knob 1 at Y 50 and knob 2 at Y 80, knob 2 moves to Y 50.
                this.Point_I(point, point2, 0);
                if (point2 < this.point_2.Y)
                {
                    this.Point_II(point, point2, 2);
                }
                if (point2 < this.point_3.Y)
                {
                    this.Point_III(point, point2, 2);
                }
                if (point2 < this.point_4.Y)
                {
                    this.Point_IV(point, point2, 2);
                }
            }
            if (this.EllipseInt == 2)
            {
                if (point < this.point_1.X + num3)
                {
                    return;
                }
                if (point > this.point_3.X - num)
                {
                    return;
                }
                if (point2 < num3)
                {
                    return;
                }
                if (point2 > this.Mh + num2)
                {
                    return;
                }
                // Knob 2 lifts knobs 3 and 4 when they sit lower than it, and pulls knob 1 down
                // when knob 2 goes below it.
                this.Point_II(point, point2, 0);
                if (point2 < this.point_3.Y)
                {
                    this.Point_III(point, point2, 2);
                }
                if (point2 < this.point_4.Y)
                {
                    this.Point_IV(point, point2, 2);
                }
                if (point2 > this.point_1.Y)
                {
                    this.Point_I(point, point2, 2);
                }
            }
            if (this.EllipseInt == 3)
            {
                if (point < this.point_2.X + num3)
                {
                    return;
                }
                if (point > this.point_4.X - num)
                {
                    return;
                }
                if (point2 < num3)
                {
                    return;
                }
                if (point2 > this.Mh + num2)
                {
                    return;
                }
                this.Point_III(point, point2, 0);
                if (point2 < this.point_4.Y)
                {
                    this.Point_IV(point, point2, 2);
                }
                if (point2 > this.point_1.Y)
                {
                    this.Point_I(point, point2, 2);
                }
                if (point2 > this.point_2.Y)
                {
                    this.Point_II(point, point2, 2);
                }
            }
            if (this.EllipseInt == 4)
            {
                if (point < this.point_3.X + num3)
                {
                    return;
                }
                if (point > this.Mw + 8)
                {
                    return;
                }
                if (point2 < num3)
                {
                    return;
                }
                if (point2 > this.Mh + num2)
                {
                    return;
                }
                // Knob 4 has no later neighbour, so it only pushes earlier knobs down to its
                // height.
                this.Point_IV(point, point2, 0);
                if (point2 > this.point_1.Y)
                {
                    this.Point_I(point, point2, 2);
                }
                if (point2 > this.point_2.Y)
                {
                    this.Point_II(point, point2, 2);
                }
                if (point2 > this.point_3.Y)
                {
                    this.Point_III(point, point2, 2);
                }
            }
            // Both callers pass true, so every accepted move also updates the port record.
            if (Up)
            {
                this.Graph_UpFw();
            }
        }

        /// <summary>
        /// Places knob 1. Mv 2 is a vertical push from another knob: X stays, so only Y, the knob
        /// margin and the ends of Line_1 (the level line from the left edge) and Line_2 change. Any
        /// other Mv is a full move that also sets X and shifts the drop line and the value label to
        /// X - 44, without the clamping that FlatXY applies.
        /// </summary>
        private void Point_I(double X, double Y, int Mv = 0)
        {
            int num = 80;
            if (Mv == 2)
            {
                this.Ellipse_1.Margin = new System.Windows.Thickness(this.point_1.X - num, Y - num, 0.0, 0.0);
                this.point_1.Y = Y;
                this.Line_1.Y1 = Y;
                this.Line_1.Y2 = Y;
                this.Line_2.Y1 = Y;
                return;
            }
            this.Ellipse_1.Margin = new System.Windows.Thickness(X - num, Y - num, 0.0, 0.0);
            this.point_1.X = X;
            this.point_1.Y = Y;
            this.Line_1.Y1 = Y;
            this.Line_1.X2 = X;
            this.Line_1.Y2 = Y;
            this.Line_2.X1 = X;
            this.Line_2.Y1 = Y;
            this.Ellipse_1_Dl.X1 = X;
            this.Ellipse_1_Dl.X2 = X;
            this.Ellipse_1_Dg.Margin = new System.Windows.Thickness(X - 44.0, -58.0, 0.0, 0.0);
        }

        /// <summary>
        /// Uses the same pattern for knob 2, which holds the end of Line_2 and the start of Line_3.
        /// </summary>
        private void Point_II(double X, double Y, int Mv = 0)
        {
            int num = 80;
            if (Mv == 2)
            {
                this.Ellipse_2.Margin = new System.Windows.Thickness(this.point_2.X - num, Y - num, 0.0, 0.0);
                this.point_2.Y = Y;
                this.Line_2.Y2 = Y;
                this.Line_3.Y1 = Y;
                return;
            }
            this.Ellipse_2.Margin = new System.Windows.Thickness(X - num, Y - num, 0.0, 0.0);
            this.point_2.X = X;
            this.point_2.Y = Y;
            this.Line_2.X2 = X;
            this.Line_2.Y2 = Y;
            this.Line_3.X1 = X;
            this.Line_3.Y1 = Y;
            this.Ellipse_2_Dl.X1 = X;
            this.Ellipse_2_Dl.X2 = X;
            this.Ellipse_2_Dg.Margin = new System.Windows.Thickness(X - 44.0, -58.0, 0.0, 0.0);
        }

        /// <summary>
        /// Uses the same pattern for knob 3, which joins Line_3 and Line_4.
        /// </summary>
        private void Point_III(double X, double Y, int Mv = 0)
        {
            int num = 80;
            if (Mv == 2)
            {
                this.Ellipse_3.Margin = new System.Windows.Thickness(this.point_3.X - num, Y - num, 0.0, 0.0);
                this.point_3.Y = Y;
                this.Line_3.Y2 = Y;
                this.Line_4.Y1 = Y;
                return;
            }
            this.Ellipse_3.Margin = new System.Windows.Thickness(X - num, Y - num, 0.0, 0.0);
            this.point_3.X = X;
            this.point_3.Y = Y;
            this.Line_3.X2 = X;
            this.Line_3.Y2 = Y;
            this.Line_4.X1 = X;
            this.Line_4.Y1 = Y;
            this.Ellipse_3_Dl.X1 = X;
            this.Ellipse_3_Dl.X2 = X;
            this.Ellipse_3_Dg.Margin = new System.Windows.Thickness(X - 44.0, -58.0, 0.0, 0.0);
        }

        /// <summary>
        /// Uses the same pattern for knob 4; Line_5 starts at this knob, and its far end is not
        /// changed here.
        /// </summary>
        private void Point_IV(double X, double Y, int Mv = 0)
        {
            int num = 80;
            if (Mv == 2)
            {
                this.Ellipse_4.Margin = new System.Windows.Thickness(this.point_4.X - num, Y - num, 0.0, 0.0);
                this.point_4.Y = Y;
                this.Line_4.Y2 = Y;
                this.Line_5.Y1 = Y;
                return;
            }
            this.Ellipse_4.Margin = new System.Windows.Thickness(X - num, Y - num, 0.0, 0.0);
            this.point_4.X = X;
            this.point_4.Y = Y;
            this.Line_4.X2 = X;
            this.Line_4.Y2 = Y;
            this.Line_5.X1 = X;
            this.Line_5.Y1 = Y;
            this.Ellipse_4_Dl.X1 = X;
            this.Ellipse_4_Dl.X2 = X;
            this.Ellipse_4_Dg.Margin = new System.Windows.Thickness(X - 44.0, -58.0, 0.0, 0.0);
        }

        /// <summary>
        /// Stores mode 2, the four speeds from PointToRPM, the four temperatures from PointToTEM
        /// and the raw points in the record chosen by BeforePort. It then fills the four readouts.
        /// A knob at (259, 108) stores 1750 and 50 and shows "1200 RPM" and "50". The unit text
        /// follows window.Temperature, where 1 gives °C.
        /// </summary>
        private void Graph_UpFw()
        {
            double Grpm = 0.0;
            double Grpm2 = 0.0;
            double Grpm3 = 0.0;
            double Grpm4 = 0.0;
            double Gtem = 0.0;
            double Gtem2 = 0.0;
            double Gtem3 = 0.0;
            double Gtem4 = 0.0;
            Action<HIDB534II.PortFanRpm> action = delegate (HIDB534II.PortFanRpm portFan)
            {
                portFan.mode = 2;
                portFan.RPM1 = this.PointToRPM(this.point_1);
                portFan.Te1 = this.PointToTEM(this.point_1);
                portFan.RPM2 = this.PointToRPM(this.point_2);
                portFan.Te2 = this.PointToTEM(this.point_2);
                portFan.RPM3 = this.PointToRPM(this.point_3);
                portFan.Te3 = this.PointToTEM(this.point_3);
                portFan.RPM4 = this.PointToRPM(this.point_4);
                portFan.Te4 = this.PointToTEM(this.point_4);
                Grpm = this.PointToRPMUI(this.point_1) / 1.75;
                Grpm2 = this.PointToRPMUI(this.point_2) / 1.75;
                Grpm3 = this.PointToRPMUI(this.point_3) / 1.75;
                Grpm4 = this.PointToRPMUI(this.point_4) / 1.75;
                Gtem = portFan.Te1;
                Gtem2 = portFan.Te2;
                Gtem3 = portFan.Te3;
                Gtem4 = portFan.Te4;
                portFan.XY1 = this.point_1;
                portFan.XY2 = this.point_2;
                portFan.XY3 = this.point_3;
                portFan.XY4 = this.point_4;
            };
            if (this.BeforePort == 0)
            {
                action(this.P0);
            }
            if (this.BeforePort == 1)
            {
                action(this.P1);
            }
            if (this.BeforePort == 2)
            {
                action(this.P2);
            }
            if (this.BeforePort == 3)
            {
                action(this.P3);
            }
            if (this.BeforePort == 4)
            {
                action(this.P4);
            }
            this.TextDt1.Text = Gtem.ToString("0");
            this.TextDtem1.Text = ((this.window.Temperature == 1) ? "°C" : "°F");
            this.TextDpwm1.Text = Grpm.ToString("0") + " RPM";
            this.TextDt2.Text = Gtem2.ToString("0");
            this.TextDtem2.Text = ((this.window.Temperature == 1) ? "°C" : "°F");
            this.TextDpwm2.Text = Grpm2.ToString("0") + " RPM";
            this.TextDt3.Text = Gtem3.ToString("0");
            this.TextDtem3.Text = ((this.window.Temperature == 1) ? "°C" : "°F");
            this.TextDpwm3.Text = Grpm3.ToString("0") + " RPM";
            this.TextDt4.Text = Gtem4.ToString("0");
            this.TextDtem4.Text = ((this.window.Temperature == 1) ? "°C" : "°F");
            this.TextDpwm4.Text = Grpm4.ToString("0") + " RPM";
        }

        private void LineP1()
        {
            this.PortHid_1.Visibility = Visibility.Collapsed;
            this.PortLine_1.Visibility = Visibility.Visible;
        }

        private void LineP2()
        {
            this.PortHid_2.Visibility = Visibility.Collapsed;
            this.PortLine_2.Visibility = Visibility.Visible;
        }

        private void LineP3()
        {
            this.PortHid_3.Visibility = Visibility.Collapsed;
            this.PortLine_3.Visibility = Visibility.Visible;
        }

        private void LineP4()
        {
            this.PortHid_4.Visibility = Visibility.Collapsed;
            this.PortLine_4.Visibility = Visibility.Visible;
        }

        private void UiInit_Hub()
        {
            this.PortHid_1.Visibility = Visibility.Visible;
            this.PortHid_2.Visibility = Visibility.Visible;
            this.PortHid_3.Visibility = Visibility.Visible;
            this.PortHid_4.Visibility = Visibility.Visible;
            this.PortLine_1.Visibility = Visibility.Collapsed;
            this.PortLine_2.Visibility = Visibility.Collapsed;
            this.PortLine_3.Visibility = Visibility.Collapsed;
            this.PortLine_4.Visibility = Visibility.Collapsed;
            this.Border_MBSync.Visibility = Visibility.Collapsed;
            this.Border_MBSyncBottom.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Sets the mode icon and text for one port, or for all four with Port 0. Mod 1 gives the
        /// flat geometry, flat text and Tag 1; mod 2 gives the curve geometry, curve text and Tag
        /// 2; any other mod leaves them unchanged. The texts are looked up on every call, so they
        /// follow the current language. Ports outside 0 to 4 change nothing.
        /// </summary>
        public void SetHubPortData(int Port, int mod, int rpm = -1)
        {
            string stri = Application.Current.FindResource("StrAeolusGraph") as string;
            string strr = Application.Current.FindResource("StrAeolusFlat") as string;
            Action<Path, TextBlock> action = delegate (Path path, TextBlock text)
            {
                if (mod == 1)
                {
                    path.Data = (Geometry)base.FindResource("SVG-Flat");
                    text.Text = strr;
                    text.Tag = 1;
                }
                if (mod == 2)
                {
                    path.Data = (Geometry)base.FindResource("SVG-Graph");
                    text.Text = stri;
                    text.Tag = 2;
                }
            };
            if (Port == 0)
            {
                action(this.Path_Mod1, this.TextBlock_Mod1);
                action(this.Path_Mod2, this.TextBlock_Mod2);
                action(this.Path_Mod3, this.TextBlock_Mod3);
                action(this.Path_Mod4, this.TextBlock_Mod4);
                // A negative rpm skips the speed text, and both calls in Set_UiState pass -1.
                // Otherwise the whole number is written with one decimal, so 3000 becomes
                // "3000.0".
                if (rpm < 0)
                {
                    return;
                }
                this.TextBlockRPM_Port1.Text = rpm.ToString("0.0");
                this.TextBlockRPM_Port2.Text = rpm.ToString("0.0");
                this.TextBlockRPM_Port3.Text = rpm.ToString("0.0");
                this.TextBlockRPM_Port4.Text = rpm.ToString("0.0");
                return;
            }
            else
            {
                if (Port == 1)
                {
                    action(this.Path_Mod1, this.TextBlock_Mod1);
                    if (rpm < 0)
                    {
                        return;
                    }
                    this.TextBlockRPM_Port1.Text = rpm.ToString("0.0");
                    return;
                }
                else
                {
                    if (Port == 2)
                    {
                        action(this.Path_Mod2, this.TextBlock_Mod2);
                        if (rpm < 0)
                        {
                            return;
                        }
                        this.TextBlockRPM_Port2.Text = rpm.ToString("0.0");
                        return;
                    }
                    else
                    {
                        if (Port == 3)
                        {
                            action(this.Path_Mod3, this.TextBlock_Mod3);
                            if (rpm < 0)
                            {
                                return;
                            }
                            this.TextBlockRPM_Port3.Text = rpm.ToString("0.0");
                            return;
                        }
                        else
                        {
                            if (Port != 4)
                            {
                                return;
                            }
                            action(this.Path_Mod4, this.TextBlock_Mod4);
                            if (rpm < 0)
                            {
                                return;
                            }
                            this.TextBlockRPM_Port4.Text = rpm.ToString("0.0");
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Restores the selected port's stored mode through SetCustomize with view 0, so the flat
        /// or curve radio button follows it. A stored mode other than 1 or 2 checks neither button
        /// and gives a code that Set_UiState ignores.
        /// </summary>
        public void Note_Port_ToCustomize()
        {
            if (this.BeforePort == 0)
            {
                this.SetCustomize(this.P0.mode, 0);
            }
            if (this.BeforePort == 1)
            {
                this.SetCustomize(this.P1.mode, 0);
            }
            if (this.BeforePort == 2)
            {
                this.SetCustomize(this.P2.mode, 0);
            }
            if (this.BeforePort == 3)
            {
                this.SetCustomize(this.P3.mode, 0);
            }
            if (this.BeforePort == 4)
            {
                this.SetCustomize(this.P4.mode, 0);
            }
        }

        /// <summary>
        /// Loads the selected port's flat knob and four curve points into the plot without storing
        /// anything back, because PlaceFlatKnob and the Point_ methods only move visuals and
        /// fields.
        /// </summary>
        public void Note_Customize_ToXY()
        {
            // The four delegates place knob 4 (action), knob 3 (action2), knob 2 (action3) and
            // knob 1 (action4). Each moves its own knob fully and pushes the others vertically by
            // the same rules as GraphMove.
            Action<double, double> action = delegate (double Mx, double My)
            {
                this.Point_IV(Mx, My, 0);
                if (My > this.point_1.Y)
                {
                    this.Point_I(Mx, My, 2);
                }
                if (My > this.point_2.Y)
                {
                    this.Point_II(Mx, My, 2);
                }
                if (My > this.point_3.Y)
                {
                    this.Point_III(Mx, My, 2);
                }
            };
            Action<double, double> action2 = delegate (double Mx, double My)
            {
                this.Point_III(Mx, My, 0);
                if (My < this.point_4.Y)
                {
                    this.Point_IV(Mx, My, 2);
                }
                if (My > this.point_1.Y)
                {
                    this.Point_I(Mx, My, 2);
                }
                if (My > this.point_2.Y)
                {
                    this.Point_II(Mx, My, 2);
                }
            };
            Action<double, double> action3 = delegate (double Mx, double My)
            {
                this.Point_II(Mx, My, 0);
                if (My < this.point_3.Y)
                {
                    this.Point_III(Mx, My, 2);
                }
                if (My < this.point_4.Y)
                {
                    this.Point_IV(Mx, My, 2);
                }
                if (My > this.point_1.Y)
                {
                    this.Point_I(Mx, My, 2);
                }
            };
            Action<double, double> action4 = delegate (double Mx, double My)
            {
                this.Point_I(Mx, My, 0);
                if (My < this.point_2.Y)
                {
                    this.Point_II(Mx, My, 2);
                }
                if (My < this.point_3.Y)
                {
                    this.Point_III(Mx, My, 2);
                }
                if (My < this.point_4.Y)
                {
                    this.Point_IV(Mx, My, 2);
                }
            };
            // Points are placed from 1 to 4, each taken from the record just before. Pushes on a
            // later knob are overwritten when that knob loads, so points stored in order appear
            // exactly as saved. Out-of-order points are pushed so the later point wins: stored Y
            // 50 for knob 1 and Y 80 for knob 2 end with both at Y 80.
            if (this.BeforePort == 0)
            {
                this.point_F_A = this.P0.XYf;
                this.PlaceFlatKnob(this.point_F_A.X, this.point_F_A.Y, 0);
                this.point_1 = this.P0.XY1;
                action4(this.point_1.X, this.point_1.Y);
                this.point_2 = this.P0.XY2;
                action3(this.point_2.X, this.point_2.Y);
                this.point_3 = this.P0.XY3;
                action2(this.point_3.X, this.point_3.Y);
                this.point_4 = this.P0.XY4;
                action(this.point_4.X, this.point_4.Y);
            }
            if (this.BeforePort == 1)
            {
                this.point_F_A = this.P1.XYf;
                this.PlaceFlatKnob(this.point_F_A.X, this.point_F_A.Y, 0);
                this.point_1 = this.P1.XY1;
                action4(this.point_1.X, this.point_1.Y);
                this.point_2 = this.P1.XY2;
                action3(this.point_2.X, this.point_2.Y);
                this.point_3 = this.P1.XY3;
                action2(this.point_3.X, this.point_3.Y);
                this.point_4 = this.P1.XY4;
                action(this.point_4.X, this.point_4.Y);
            }
            if (this.BeforePort == 2)
            {
                this.point_F_A = this.P2.XYf;
                this.PlaceFlatKnob(this.point_F_A.X, this.point_F_A.Y, 0);
                this.point_1 = this.P2.XY1;
                action4(this.point_1.X, this.point_1.Y);
                this.point_2 = this.P2.XY2;
                action3(this.point_2.X, this.point_2.Y);
                this.point_3 = this.P2.XY3;
                action2(this.point_3.X, this.point_3.Y);
                this.point_4 = this.P2.XY4;
                action(this.point_4.X, this.point_4.Y);
            }
            if (this.BeforePort == 3)
            {
                this.point_F_A = this.P3.XYf;
                this.PlaceFlatKnob(this.point_F_A.X, this.point_F_A.Y, 0);
                this.point_1 = this.P3.XY1;
                action4(this.point_1.X, this.point_1.Y);
                this.point_2 = this.P3.XY2;
                action3(this.point_2.X, this.point_2.Y);
                this.point_3 = this.P3.XY3;
                action2(this.point_3.X, this.point_3.Y);
                this.point_4 = this.P3.XY4;
                action(this.point_4.X, this.point_4.Y);
            }
            if (this.BeforePort == 4)
            {
                this.point_F_A = this.P4.XYf;
                this.PlaceFlatKnob(this.point_F_A.X, this.point_F_A.Y, 0);
                this.point_1 = this.P4.XY1;
                action4(this.point_1.X, this.point_1.Y);
                this.point_2 = this.P4.XY2;
                action3(this.point_2.X, this.point_2.Y);
                this.point_3 = this.P4.XY3;
                action2(this.point_3.X, this.point_3.Y);
                this.point_4 = this.P4.XY4;
                action(this.point_4.X, this.point_4.Y);
            }
            // The readouts are set directly here because PlaceFlatKnob and the Point_ calls do not
            // refresh the texts.
            this.Grid_FlatD.Margin = new System.Windows.Thickness(this.point_F_A.X - 44.0, -58.0, 0.0, 0.0);
            this.Line_F1D.X1 = this.point_F_A.X;
            this.Line_F1D.X2 = this.point_F_A.X;
            this.Line_F1D.Y1 = this.point_F_A.Y;
            // Uses the same readout as Flat_UpFw: a knob at Y 108 shows 2100 / 1.75 = "1200 RPM".
            this.TextFrpm.Text = (this.PointToRPMUI(this.point_F_A) / 1.75).ToString("0") + " RPM";
            this.Ellipse_1_Dg.Margin = new System.Windows.Thickness(this.point_1.X - 44.0, -58.0, 0.0, 0.0);
            this.Ellipse_1_Dl.X1 = this.point_1.X;
            this.Ellipse_1_Dl.X2 = this.point_1.X;
            this.TextDpwm1.Text = (this.PointToRPMUI(this.point_1) / 1.75).ToString("0") + " RPM";
            // The temperature and unit texts match Graph_UpFw's, so a loaded curve reads the same
            // as one just dragged.
            this.TextDt1.Text = this.PointToTEM(this.point_1).ToString("0");
            this.TextDtem1.Text = ((this.window.Temperature == 1) ? "°C" : "°F");
            this.Ellipse_2_Dg.Margin = new System.Windows.Thickness(this.point_2.X - 44.0, -58.0, 0.0, 0.0);
            this.Ellipse_2_Dl.X1 = this.point_2.X;
            this.Ellipse_2_Dl.X2 = this.point_2.X;
            this.TextDpwm2.Text = (this.PointToRPMUI(this.point_2) / 1.75).ToString("0") + " RPM";
            this.TextDt2.Text = this.PointToTEM(this.point_2).ToString("0");
            this.TextDtem2.Text = ((this.window.Temperature == 1) ? "°C" : "°F");
            this.Ellipse_3_Dg.Margin = new System.Windows.Thickness(this.point_3.X - 44.0, -58.0, 0.0, 0.0);
            this.Ellipse_3_Dl.X1 = this.point_3.X;
            this.Ellipse_3_Dl.X2 = this.point_3.X;
            this.TextDpwm3.Text = (this.PointToRPMUI(this.point_3) / 1.75).ToString("0") + " RPM";
            this.TextDt3.Text = this.PointToTEM(this.point_3).ToString("0");
            this.TextDtem3.Text = ((this.window.Temperature == 1) ? "°C" : "°F");
            this.Ellipse_4_Dg.Margin = new System.Windows.Thickness(this.point_4.X - 44.0, -58.0, 0.0, 0.0);
            this.Ellipse_4_Dl.X1 = this.point_4.X;
            this.Ellipse_4_Dl.X2 = this.point_4.X;
            this.TextDpwm4.Text = (this.PointToRPMUI(this.point_4) / 1.75).ToString("0") + " RPM";
            this.TextDt4.Text = this.PointToTEM(this.point_4).ToString("0");
            this.TextDtem4.Text = ((this.window.Temperature == 1) ? "°C" : "°F");
        }

        /// <summary>
        /// Refreshes the language-dependent texts. All four mode labels get the text of whichever
        /// mode radio button is checked, and the control title follows BeforePort. The mode icons
        /// are not touched.
        /// </summary>
        private void HandleLanguageChange(string languageCode)
        {
            string text = Application.Current.FindResource("StrAeolusGraph") as string;
            string text2 = Application.Current.FindResource("StrAeolusFlat") as string;
            this.StrGraphText = text;
            this.StrFlatText = text2;
            if (this.RadioButton_Flat.IsChecked ?? false)
            {
                this.TextBlock_Mod1.Text = this.StrFlatText;
                this.TextBlock_Mod2.Text = this.StrFlatText;
                this.TextBlock_Mod3.Text = this.StrFlatText;
                this.TextBlock_Mod4.Text = this.StrFlatText;
            }
            if (this.RadioButton_Graph.IsChecked ?? false)
            {
                this.TextBlock_Mod1.Text = text;
                this.TextBlock_Mod2.Text = text;
                this.TextBlock_Mod3.Text = text;
                this.TextBlock_Mod4.Text = text;
            }
            if (this.BeforePort == 0)
            {
                this.Control_TextBlock.Text = (Application.Current.FindResource("StrAeolusAllPort") as string);
            }
            if (this.BeforePort == 1)
            {
                this.Control_TextBlock.Text = (Application.Current.FindResource("StrAeolusPort1") as string);
            }
            if (this.BeforePort == 2)
            {
                this.Control_TextBlock.Text = (Application.Current.FindResource("StrAeolusPort2") as string);
            }
            if (this.BeforePort == 3)
            {
                this.Control_TextBlock.Text = (Application.Current.FindResource("StrAeolusPort3") as string);
            }
            if (this.BeforePort == 4)
            {
                this.Control_TextBlock.Text = (Application.Current.FindResource("StrAeolusPort4") as string);
            }
        }

        /// <summary>
        /// Codes: 0..4 port, 5/6 PWM on/off, 21/22 flat/curve, 31..34 CPU/GPU1..3. Nothing is
        /// written while SaveAndSendEnabled is false.
        /// </summary>
        public void SaveAndSend(int mod)
        {
            // Records a port's temperature source: DriveTy 1 for the CPU or 2 for a GPU, together
            // with the sensor's name.
            Action<HIDB534II.PortFanRpm, int, string> action = delegate (HIDB534II.PortFanRpm p, int Ty, string Nm)
            {
                p.DriveTy = Ty;
                p.DriveNM = Nm;
            };
            if (!this.SaveAndSendEnabled)
            {
                return;
            }
            // Port codes only record BeforePort as Now_SpeedPort; nothing is written or sent for
            // them.
            if ((mod >= 0 & mod < 5))
            {
                this.n.Now_SpeedPort = this.BeforePort;
            }
            // PWM on stores Now_PWM, calls FileWriteUser_Speed and then USB_41HAllInOne(0, 240).
            // PWM off does the same with false and (1, 0).
            if (mod == 5)
            {
                this.n.Now_PWM = true;
                this.hid.FileWriteUser_Speed();
                this.hid.USB_41HAllInOne(0, 240);
            }
            if (mod == 6)
            {
                this.n.Now_PWM = false;
                this.hid.FileWriteUser_Speed();
                this.hid.USB_41HAllInOne(1, 0);
            }
            // Flat mode saves and sends USB_41HAllInOne(1, 0), the same arguments as PWM off.
            if (mod == 21)
            {
                if (this.BeforePort == 0)
                {
                    this.P0.mode = 1;
                }
                if (this.BeforePort == 1)
                {
                    this.P1.mode = 1;
                }
                if (this.BeforePort == 2)
                {
                    this.P2.mode = 1;
                }
                if (this.BeforePort == 3)
                {
                    this.P3.mode = 1;
                }
                if (this.BeforePort == 4)
                {
                    this.P4.mode = 1;
                }
                this.hid.FileWriteUser_Speed();
                this.hid.USB_41HAllInOne(1, 0);
            }
            // Curve mode only records mode 2 and neither writes nor sends.
            if (mod == 22)
            {
                if (this.BeforePort == 0)
                {
                    this.P0.mode = 2;
                }
                if (this.BeforePort == 1)
                {
                    this.P1.mode = 2;
                }
                if (this.BeforePort == 2)
                {
                    this.P2.mode = 2;
                }
                if (this.BeforePort == 3)
                {
                    this.P3.mode = 2;
                }
                if (this.BeforePort == 4)
                {
                    this.P4.mode = 2;
                }
            }
            // Codes 31 to 34 set the source (31 is the CPU; 32, 33 and 34 are the first, second
            // and third GPU) and set Gno to match SetCpu's index. They then save and send
            // USB_41HAllInOne(2, 0). With BeforePort 3 and code 33, P3 gets DriveTy 2, gpuNm2 and
            // Gno 3.
            if (mod == 31)
            {
                if (this.BeforePort == 0)
                {
                    action(this.P0, 1, this.cpuNm);
                    this.P0.Gno = 1;
                }
                if (this.BeforePort == 1)
                {
                    action(this.P1, 1, this.cpuNm);
                    this.P1.Gno = 1;
                }
                if (this.BeforePort == 2)
                {
                    action(this.P2, 1, this.cpuNm);
                    this.P2.Gno = 1;
                }
                if (this.BeforePort == 3)
                {
                    action(this.P3, 1, this.cpuNm);
                    this.P3.Gno = 1;
                }
                if (this.BeforePort == 4)
                {
                    action(this.P4, 1, this.cpuNm);
                    this.P4.Gno = 1;
                }
                this.hid.FileWriteUser_Speed();
                this.hid.USB_41HAllInOne(2, 0);
            }
            if (mod == 32)
            {
                if (this.BeforePort == 0)
                {
                    action(this.P0, 2, this.gpuNm1);
                    this.P0.Gno = 2;
                }
                if (this.BeforePort == 1)
                {
                    action(this.P1, 2, this.gpuNm1);
                    this.P1.Gno = 2;
                }
                if (this.BeforePort == 2)
                {
                    action(this.P2, 2, this.gpuNm1);
                    this.P2.Gno = 2;
                }
                if (this.BeforePort == 3)
                {
                    action(this.P3, 2, this.gpuNm1);
                    this.P3.Gno = 2;
                }
                if (this.BeforePort == 4)
                {
                    action(this.P4, 2, this.gpuNm1);
                    this.P4.Gno = 2;
                }
                this.hid.FileWriteUser_Speed();
                this.hid.USB_41HAllInOne(2, 0);
            }
            if (mod == 33)
            {
                if (this.BeforePort == 0)
                {
                    action(this.P0, 2, this.gpuNm2);
                    this.P0.Gno = 3;
                }
                if (this.BeforePort == 1)
                {
                    action(this.P1, 2, this.gpuNm2);
                    this.P1.Gno = 3;
                }
                if (this.BeforePort == 2)
                {
                    action(this.P2, 2, this.gpuNm2);
                    this.P2.Gno = 3;
                }
                if (this.BeforePort == 3)
                {
                    action(this.P3, 2, this.gpuNm2);
                    this.P3.Gno = 3;
                }
                if (this.BeforePort == 4)
                {
                    action(this.P4, 2, this.gpuNm2);
                    this.P4.Gno = 3;
                }
                this.hid.FileWriteUser_Speed();
                this.hid.USB_41HAllInOne(2, 0);
            }
            if (mod == 34)
            {
                if (this.BeforePort == 0)
                {
                    action(this.P0, 2, this.gpuNm3);
                    this.P0.Gno = 4;
                }
                if (this.BeforePort == 1)
                {
                    action(this.P1, 2, this.gpuNm3);
                    this.P1.Gno = 4;
                }
                if (this.BeforePort == 2)
                {
                    action(this.P2, 2, this.gpuNm3);
                    this.P2.Gno = 4;
                }
                if (this.BeforePort == 3)
                {
                    action(this.P3, 2, this.gpuNm3);
                    this.P3.Gno = 4;
                }
                if (this.BeforePort == 4)
                {
                    action(this.P4, 2, this.gpuNm3);
                    this.P4.Gno = 4;
                }
                this.hid.FileWriteUser_Speed();
                this.hid.USB_41HAllInOne(2, 0);
            }
        }

        /// <summary>
        /// Applies a UI code, numbered as in SaveAndSend, to the visuals and then saves it. Other
        /// codes, such as -1, change nothing. Port codes pass through the first block and the first
        /// switch, and codes 21 to 34 only through the second switch.
        /// </summary>
        public void Set_UiState(int mod)
        {
            Action action = delegate
            {
                this.PortHid_1.Visibility = Visibility.Visible;
                this.PortHid_2.Visibility = Visibility.Visible;
                this.PortHid_3.Visibility = Visibility.Visible;
                this.PortHid_4.Visibility = Visibility.Visible;
                this.PortLine_1.Visibility = Visibility.Collapsed;
                this.PortLine_2.Visibility = Visibility.Collapsed;
                this.PortLine_3.Visibility = Visibility.Collapsed;
                this.PortLine_4.Visibility = Visibility.Collapsed;
                this.Border_MBSync.Visibility = Visibility.Collapsed;
                this.Border_MBSyncBottom.Visibility = Visibility.Collapsed;
            };
            Action action2 = delegate
            {
                this.PortHid_1.Visibility = Visibility.Collapsed;
                this.PortLine_1.Visibility = Visibility.Visible;
            };
            Action action3 = delegate
            {
                this.PortHid_2.Visibility = Visibility.Collapsed;
                this.PortLine_2.Visibility = Visibility.Visible;
            };
            Action action4 = delegate
            {
                this.PortHid_3.Visibility = Visibility.Collapsed;
                this.PortLine_3.Visibility = Visibility.Visible;
            };
            Action action5 = delegate
            {
                this.PortHid_4.Visibility = Visibility.Collapsed;
                this.PortLine_4.Visibility = Visibility.Visible;
            };


            // A port code first resets every port to its hidden image and hides the PWM borders.
            // The switch then shows only the chosen lines: code 2 shows PortLine_2 and the port 2
            // title, and code 0 shows all four lines.
            if ((mod >= 0 & mod < 5))
            {
                action();
                // BeforePort must be set before SaveAndSend, which stores it as the current port.
                this.BeforePort = Convert.ToByte(mod);
                this.SaveAndSend(this.BeforePort);
            }
            switch (mod)
            {
                case 0:
                    action2();
                    action3();
                    action4();
                    action5();
                    this.Control_TextBlock.Text = (Application.Current.FindResource("StrAeolusAllPort") as string);
                    break;
                case 1:
                    action2();
                    this.Control_TextBlock.Text = (Application.Current.FindResource("StrAeolusPort1") as string);
                    break;
                case 2:
                    action3();
                    this.Control_TextBlock.Text = (Application.Current.FindResource("StrAeolusPort2") as string);
                    break;
                case 3:
                    action4();
                    this.Control_TextBlock.Text = (Application.Current.FindResource("StrAeolusPort3") as string);
                    break;
                case 4:
                    action5();
                    this.Control_TextBlock.Text = (Application.Current.FindResource("StrAeolusPort4") as string);
                    break;
                // PWM on hides every port image and line and shows the two sync borders instead.
                case 5:
                    this.Border_MBSync.Visibility = Visibility.Visible;
                    this.Border_MBSyncBottom.Visibility = Visibility.Visible;
                    this.PortHid_1.Visibility = Visibility.Collapsed;
                    this.PortHid_2.Visibility = Visibility.Collapsed;
                    this.PortHid_3.Visibility = Visibility.Collapsed;
                    this.PortHid_4.Visibility = Visibility.Collapsed;
                    this.PortLine_1.Visibility = Visibility.Collapsed;
                    this.PortLine_2.Visibility = Visibility.Collapsed;
                    this.PortLine_3.Visibility = Visibility.Collapsed;
                    this.PortLine_4.Visibility = Visibility.Collapsed;
                    this.SaveAndSend(5);
                    break;
                case 6:
                    this.Border_MBSync.Visibility = Visibility.Collapsed;
                    this.Border_MBSyncBottom.Visibility = Visibility.Collapsed;
                    // PWM off re-runs the current port code to bring that port's lines back and
                    // record Now_SpeedPort before the PWM state is saved.
                    this.Set_UiState(this.BeforePort);
                    this.SaveAndSend(6);
                    break;
            }
            switch (mod)
            {
                case 21:
                    this.BeforeCustomize = 1;
                    this.Grid_Flat.Visibility = Visibility.Visible;
                    this.Grid_Graph.Visibility = Visibility.Collapsed;
                    this.StackPanel_GraphList.Visibility = Visibility.Hidden;
                    // The mode icon and text change only for the selected port, or for all four
                    // with port 0.
                    this.SetHubPortData(this.BeforePort, 1, -1);
                    this.SaveAndSend(21);
                    return;
                case 22:
                    this.BeforeCustomize = 2;
                    this.Grid_Flat.Visibility = Visibility.Collapsed;
                    this.Grid_Graph.Visibility = Visibility.Visible;
                    this.StackPanel_GraphList.Visibility = Visibility.Visible;
                    this.SetHubPortData(this.BeforePort, 2, -1);
                    this.SaveAndSend(22);
                    // Selects the stored sensor of the current port. That choice reaches
                    // SaveAndSend through SetCpu and is saved after mode 2 is recorded above.
                    if (this.BeforePort == 0)
                    {
                        this.SetCpu(this.P0.Gno, 0);
                    }
                    if (this.BeforePort == 1)
                    {
                        this.SetCpu(this.P1.Gno, 0);
                    }
                    if (this.BeforePort == 2)
                    {
                        this.SetCpu(this.P2.Gno, 0);
                    }
                    if (this.BeforePort == 3)
                    {
                        this.SetCpu(this.P3.Gno, 0);
                    }
                    if (this.BeforePort == 4)
                    {
                        this.SetCpu(this.P4.Gno, 0);
                    }
                    return;
                case 31:
                    this.SaveAndSend(31);
                    return;
                case 32:
                    this.SaveAndSend(32);
                    return;
                case 33:
                    this.SaveAndSend(33);
                    return;
                case 34:
                    this.SaveAndSend(34);
                    return;
                default:
                    return;
            }
        }

        /// <summary>
        /// Moves the flat knob and its horizontal line to a stored position. It skips FlatXY's drop
        /// line, label and Flat_UpFw, so loading changes neither the port record nor the readout.
        /// Like FlatXY, it sets Line_1 to start at X 9.
        /// </summary>
        private void PlaceFlatKnob(double X, double Y, int Mv = 0)
        {
            this.Ellipse_F.Margin = new System.Windows.Thickness(X - this.Br, Y - this.Br, 0.0, 0.0);
            this.point_F_A.X = X;
            this.point_F_A.Y = Y;
            this.Line_F1.Y1 = Y;
            this.Line_1.X1 = 9.0;
            this.Line_F1.X2 = 508.0;
            this.Line_F1.Y2 = Y;
        }
    }
}
