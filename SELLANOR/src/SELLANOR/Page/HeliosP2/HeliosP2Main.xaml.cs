/*
 * Drives a dashboard of circular progress bars and gauges from a serial-connected device that is
 * found by its USB vendor and product IDs. The constructor connects first, then builds one view
 * model per display element and binds each as that element's DataContext. After that, a one-second
 * DispatcherTimer calls UpdateData on the UI thread. UpdateData reads the device's registers in a
 * fixed order, converts the raw words to display units and writes them into the view models. The
 * view models, the timer and the shared `messenger` connection live in this control's fields, and
 * the connection also stores the last read values and status flags.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Management;
using DalsaVio_HeliosP2;
using GallaRo;

namespace SELLANOR.Page.HeliosP2
{
    /// <summary>
    /// Interaction logic for HeliosP2Main.xaml
    /// </summary>
    public partial class HeliosP2Main : UserControl
    {
        Main window;
        /// <summary>
        /// Drives the efficiency arc; the other six view models feed temperature, wattage, fan
        /// speed and the three voltage gauges.
        /// </summary>
        private HeliosP2CircularProgressBar _viewModel;
        private HeliosP2CircularProgressBar _viewModelTemp;
        private HeliosP2CircularProgressBar _viewModelVoltage12V;
        private HeliosP2CircularProgressBar _viewModelVoltage5V;
        private HeliosP2CircularProgressBar _viewModelVoltage3V3;
        private HeliosP2CircularProgressBar _viewModelWattage;
        private HeliosP2CircularProgressBar _viewModelFanSpeed;

        /// <summary>
        /// Shared serial connection; it stays null until startConnect finds a matching port, and
        /// destroyConnect sets it back to null.
        /// </summary>
        HeliosSerial messenger = null;
        private DispatcherTimer timer;
        /// <summary>
        /// Hex strings matched as the "VID_" and "PID_" fragments of a serial port's PNPDeviceID in
        /// FindComPortByVidPid.
        /// </summary>
        private static string strUSB_vid = "1B80";
        private static string strUSB_pid = "B540";

        /// <summary>
        /// The same IDs parsed as base-16 integers when the class is first used.
        /// </summary>
        private static int hexUSB_vid = Convert.ToInt32(strUSB_vid, 16);
        private static int hexUSB_pid = Convert.ToInt32(strUSB_pid, 16);
        public HeliosP2Main(HeliosSerial _messenger, System.Windows.Window win)
        {
            InitializeComponent();
            // Registers this instance under a fixed application-wide key so other code can reach
            // it; each newly built instance replaces the previous entry.
            Application.Current.Properties["HeliosP2Main"] = this;
            // Throws InvalidCastException if the window passed in is not a Main.
            window = (Main)win;
            // Autodetects the port. The bool result is ignored, so the control still builds when
            // no device is present; UpdateData then does nothing while messenger is null.
            startConnect();

            // Initialize ViewModels
            _viewModel = new HeliosP2CircularProgressBar(canvas, bottomArc, topArc, progressText);
            // Each arc view model gets its own canvas, both arc shapes and its text element, so it
            // can draw directly on them.
            _viewModelTemp = new HeliosP2CircularProgressBar(Tempcanvas, TempbottomArc, TemptopArc, TempprogressText);
            _viewModelWattage = new HeliosP2CircularProgressBar(Wattagecanvas, WattagebottomArc, WattagetopArc, WattageprogressText);
            _viewModelFanSpeed = new HeliosP2CircularProgressBar(FanSpeedcanvas, FanSpeedbottomArc, FanSpeedtopArc, FanSpeedprogressText);

            // The voltage gauges use parameterless view models and take their values only through
            // DataContext bindings.
            _viewModelVoltage12V = new HeliosP2CircularProgressBar();
            _viewModelVoltage5V = new HeliosP2CircularProgressBar();
            _viewModelVoltage3V3 = new HeliosP2CircularProgressBar();


            // Data context
            canvas.DataContext = _viewModel;
            Tempcanvas.DataContext = _viewModelTemp;
            Wattagecanvas.DataContext = _viewModelWattage;
            FanSpeedcanvas.DataContext = _viewModelFanSpeed;

            Voltage12vGauge.DataContext = _viewModelVoltage12V;
            Voltage5vGauge.DataContext = _viewModelVoltage5V;
            Voltage3V3Gauge.DataContext = _viewModelVoltage3V3;

            // Timer for updating AIO info
            timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            // The timer is stopped by ExitControl and on Unloaded, and started again on Loaded.
            timer.Tick += (sender, args) =>
            {
                UpdateData();
            };
            timer.Start();
            Loaded += (sender, args) => timer.Start();
            Unloaded += (sender, args) => timer.Stop();
        }
        /// <summary>
        /// Stops polling and halts the device link with the same 0x71 argument used elsewhere.
        /// Unlike destroyConnect, it leaves messenger assigned and does not dispose it.
        /// </summary>
        public void ExitControl()
        {
            timer?.Stop();
            if (messenger != null)
                messenger.SafeStop(0x71);
        }

        /// <summary>
        /// Queries WMI's Win32_SerialPort and returns the DeviceID (such as a COM name) of the
        /// first port whose PNPDeviceID contains both "VID_{vid}" and "PID_{pid}". It returns null
        /// when no port matches. The match is a case-sensitive substring test.
        /// </summary>
        public static string FindComPortByVidPid(string vid, string pid)
        {
            // 建立 ManagementObjectSearcher 來查詢裝置管理器的裝置
            using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_SerialPort"))
            {
                foreach (ManagementObject device in searcher.Get())
                {
                    string portName = (string)device.GetPropertyValue("DeviceID");
                    string deviceID = (string)device.GetPropertyValue("PNPDeviceID");

                    // 檢查裝置 ID 是否包含指定的 VID 和 PID
                    if (deviceID.Contains($"VID_{vid}") && deviceID.Contains($"PID_{pid}"))
                    {
                        return portName; // 返回 COM 埠號
                    }
                }
            }
            return null; // 如果未找到，返回 null
        }

        /// <summary>
        /// Tears down the connection. Running links are stopped first, then the object is disposed
        /// if it implements IDisposable. Errors only go to the console.
        /// </summary>
        private void destroyConnect()
        {
            if (messenger == null)
            {
                return;
            }

            try
            {
                if (messenger.Status())
                {
                    messenger.SafeStop(0x71);
                }

                (messenger as IDisposable)?.Dispose();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"destroyConnect error: {ex.Message}");
            }
            finally
            {
                // Runs even after an exception, so the next startConnect always builds a fresh
                // HeliosSerial.
                messenger = null;
            }
        }

        /// <summary>
        /// Opens or restarts the link at 115200 baud, using the autodetected port when none is
        /// given. When the link is up, it caches status flags, DAC data and the build date on the
        /// messenger. It returns true only in that case. A found port whose link does not come up
        /// returns false with no message.
        /// </summary>
        private bool startConnect(string strCOM = null)
        {
            if (strCOM == null)
            {
                strCOM = FindComPortByVidPid(strUSB_vid, strUSB_pid);
            }
            if (strCOM != null)
            {
                if (messenger == null)
                {

                    messenger = new HeliosSerial(strCOM, 115200);
                    messenger.Start();
                }
                else
                {
                    // A running link is stopped and started again rather than left as is.
                    if (messenger.Status())
                    {
                        messenger.SafeStop(0x71);
                        messenger.Start();
                    }
                    else
                    {
                        messenger.Start();
                    }
                }
                if (messenger.Status())
                {
                    messenger.status_com = true;
                    // Register 0x0F holds status bits. Bit 0x01 sets checksum_state, 0x4000 sets
                    // UNLOCK_state and 0x04 sets raw_state. For example, 0x4005 sets all three and
                    // 0x0004 sets only raw_state. The flag output is overwritten by each read and
                    // is not checked here.
                    messenger.COMPORT_RDWORD(0x0F, out messenger.system_status, out messenger.flag);
                    if ((messenger.system_status & 0x01) != 0)
                    {
                        messenger.checksum_state = true;

                    }
                    else {

                        messenger.checksum_state = false;

                    }
                    if ((messenger.system_status & 0x4000) != 0)
                    {
                        messenger.UNLOCK_state = true;

                    }
                    else {
                        messenger.UNLOCK_state = false;

                    }
                    if ((messenger.system_status & 0x04) == 0x04)
                    {
                        messenger.raw_state = true;

                    }
                    else {

                        messenger.raw_state = false;

                    }

                    messenger.COMPORT_RDWORD(0x28, out messenger.dac_data, out messenger.flag);
                    messenger.COMPORT_RDBLOCK(0x21, out messenger.build_date, out messenger.flag);
                    return true;
                }


            }
            else
            {

                // Logs synchronously through the control's dispatcher.
                this.Dispatcher.Invoke(() =>
                {

                    Console.WriteLine($"{OEMManager.Current.APP_NAME}: Device not found. Please check the connection and try again.");

                });

            }
            return false;
        }

        /// <summary>
        /// Runs on each timer tick on the UI thread, so its reads and waits block the UI for their
        /// duration. It returns at once while there is no messenger.
        /// </summary>
        private void UpdateData()
        {
            if (messenger == null)
            {
                return;
            }
            bool status;
            // One start time anchors the whole schedule, so read n waits until 2·n ms after the
            // start (2, 4, … 24 ms). If a read overruns its slot, the loop exits immediately and
            // later slots are not pushed back.
            DateTime Overtime = DateTime.Now;

            // The per-read status output is ignored, so a failed read still leaves its value in
            // place for the conversions below.
            messenger.COMPORT_RDWORD(0x00, out messenger.read_12v, out status); do { } while (Overtime.AddMilliseconds(2) > DateTime.Now);

            messenger.COMPORT_RDWORD(0x01, out messenger.read_5v, out status); do { } while (Overtime.AddMilliseconds(4) > DateTime.Now);

            messenger.COMPORT_RDWORD(0x02, out messenger.read_3v, out status); do { } while (Overtime.AddMilliseconds(6) > DateTime.Now);

            messenger.COMPORT_RDWORD(0x03, out messenger.read_5c, out status); do { } while (Overtime.AddMilliseconds(8) > DateTime.Now);

            messenger.COMPORT_RDWORD(0x04, out messenger.read_3c, out status); do { } while (Overtime.AddMilliseconds(10) > DateTime.Now);

            messenger.COMPORT_RDWORD(0x05, out messenger.read_12c1, out status); do { } while (Overtime.AddMilliseconds(12) > DateTime.Now);

            messenger.COMPORT_RDWORD(0x06, out messenger.read_12c2, out status); do { } while (Overtime.AddMilliseconds(14) > DateTime.Now);

            messenger.COMPORT_RDWORD(0x07, out messenger.read_12c3, out status); do { } while (Overtime.AddMilliseconds(16) > DateTime.Now);

            messenger.COMPORT_RDWORD(0x08, out messenger.read_fan, out status); do { } while (Overtime.AddMilliseconds(18) > DateTime.Now);

            messenger.COMPORT_RDWORD(0x09, out messenger.read_temp, out status); do { } while (Overtime.AddMilliseconds(20) > DateTime.Now);

            messenger.COMPORT_RDWORD(0x30, out messenger.read_watt, out status); do { } while (Overtime.AddMilliseconds(22) > DateTime.Now);

            messenger.COMPORT_RDWORD(0x0A, out messenger.read_efficiency, out status); do { } while (Overtime.AddMilliseconds(24) > DateTime.Now);

            // Status is re-read every tick, so raw_state and checksum_state follow the device
            // rather than the values cached at connect time.
            messenger.COMPORT_RDWORD(0x0F, out messenger.system_status, out status);
            if ((messenger.system_status & 0x04) != 0)
            {
                messenger.raw_state = true;

            }
            else {

                messenger.raw_state = false;

            }
            // Both branches convert voltages, currents, temperature and efficiency the same way.
            // They differ only in fan speed and wattage, which are scaled by 0.001 here and passed
            // through unscaled in raw mode.
            if (!messenger.raw_state)
            {
                // Millivolts to volts, for example 12050 → 12.05.
                double voltage12VValue = messenger.read_12v / 1000.0;
                double voltage5VValue = messenger.read_5v / 1000.0;
                double voltage3V3Value = messenger.read_3v / 1000.0;

                // Readings are in units of 10 mA, for example 1234 → 12.34 A.
                double Current_12Value = messenger.read_12c1 * 10.0 / 1000.0;

                double Current_5Value = messenger.read_5c * 10.0 / 1000.0;

                double Current_3Value = messenger.read_3c * 10.0 / 1000.0;

                // Hundredths of a kelvin to Celsius. For example, 31315 → 313.15 − 273.15 = 40.0,
                // which the next assignment scales by 0.01 to 0.40.
                double powerTempValue = messenger.read_temp * 0.01 - 273.15;

                // For example, 9250 → 0.925.
                double efficiencyValue = messenger.read_efficiency / 10000.0;

                _viewModelVoltage12V.Voltage12V = voltage12VValue ;
                _viewModelVoltage5V.Voltage5V = voltage5VValue ;
                _viewModelVoltage3V3.Voltage3V3 = voltage3V3Value ;

                _viewModelFanSpeed.FanSpeed = messenger.read_fan * 0.001;

                _viewModelTemp.PowerTemp = powerTempValue * 0.01;

                _viewModelWattage.Wattage = messenger.read_watt * 0.001;

                _viewModel.Efficiency = efficiencyValue;

                _viewModelVoltage12V.Crueent_12V = Current_12Value;

                _viewModelVoltage5V.Crueent_5V = Current_5Value;

                _viewModelVoltage3V3.Crueent_3V = Current_3Value;
            }
            else { 

                double voltage12VValue = messenger.read_12v / 1000.0;
                double voltage5VValue = messenger.read_5v / 1000.0;
                double voltage3V3Value = messenger.read_3v / 1000.0;

                double powerTempValue = messenger.read_temp * 0.01 - 273.15;

                double efficiencyValue= messenger.read_efficiency / 10000.0;

                double Current_12Value = messenger.read_12c1 * 10.0 / 1000.0;

                double Current_5Value = messenger.read_5c * 10.0 / 1000.0;

                double Current_3Value = messenger.read_3c * 10.0 / 1000.0;

                _viewModelVoltage12V.Voltage12V = voltage12VValue;
                _viewModelVoltage5V.Voltage5V = voltage5VValue;
                _viewModelVoltage3V3.Voltage3V3 = voltage3V3Value;

                _viewModelFanSpeed.FanSpeed = messenger.read_fan;

                _viewModelTemp.PowerTemp = powerTempValue * 0.01;

                _viewModelWattage.Wattage = (messenger.read_watt) ;

                _viewModel.Efficiency = efficiencyValue;

                _viewModelVoltage12V.Crueent_12V = Current_12Value;

                _viewModelVoltage5V.Crueent_5V = Current_5Value;

                _viewModelVoltage3V3.Crueent_3V = Current_3Value;

            }
            // Uses the same status word read above for bit 0x01.
            if ((messenger.system_status & 0x01) != 0)
            {
                messenger.checksum_state = true;

            }
            else
            {

                messenger.checksum_state = false;

            }

        }
    }
}
