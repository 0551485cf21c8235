/*
 * A WPF window that, when built, looks for two HID devices by product ID, makes a handler object
 * for each one it finds, loads or creates a JSON settings file, and starts a two-second dispatcher
 * timer. USB() asks UsbOnline_HID for each device's path and firmware version. FileRead and
 * FileWrite store the User settings as JSON. Each timer tick runs up to three async methods,
 * chosen by b1, b2 and b3 and guarded by a busy flag.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using GallaRo;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OpenCvSharp.Aruco;
using SELLANOR.Page;
using SELLANOR.Themes;
using SELLANOR.Usb;

namespace SELLANOR.Page.HermesM7
{
    /// <summary>
    /// M7.xaml 的互動邏輯
    /// </summary>
    public partial class M7 : Window
    {
        public USB_Online uSB_Online;
        public HIDB541 hIDB541;
        public HIDB542 hIDB542;

        private static string strUSB_vid = "1B80";
        private static string strUSB_pid = "B541";
        /// <summary>
        /// These hold the hex strings parsed as base 16, so "1B80" gives 7040 and "B541" gives
        /// 46401.
        /// </summary>
        private static int hexUSB_vid = Convert.ToInt32(strUSB_vid, 16);
        private static int hexUSB_pid = Convert.ToInt32(strUSB_pid, 16);
        /// <summary>
        /// Set to 0 when no device is found, 1 when B541 is found, and 2 when only B542 is found,
        /// so B541 wins when both are connected.
        /// </summary>
        private int HID = 0;

        private User user;
        private System.Windows.Threading.DispatcherTimer clockTimer;
        private bool bBusyProcess = false;

        private bool b2;
        private bool b3;
        private void USB()
        {
            #region "HID Scan"
            // "B541" 
            // "B542"
            uSB_Online = new USB_Online();
            uSB_Online.Find();
            bool resultB541 = false;
            string path_B541 = "";
            int FimwareVerH_B541 = 0;
            int FimwareVerL_B541 = 0;
            bool resultB542 = false;
            string path_B542 = "";
            int FimwareVerH_B542 = 0;
            int FimwareVerL_B542 = 0;

            (resultB541, path_B541, FimwareVerH_B541, FimwareVerL_B541) = UsbOnline_HID("B541");
            (resultB542, path_B542, FimwareVerH_B542, FimwareVerL_B542) = UsbOnline_HID("B542");

            Console.WriteLine($" #B541 {resultB541} {path_B541}");
            Console.WriteLine($" #B542 {resultB542} {path_B542}");

            if (resultB541)
            {
                // A handler is made only when the field is null, so a second scan keeps the
                // existing object. HookHidToMain is passed in as its callback.
                if (hIDB541 == null)
                    hIDB541 = new HIDB541(path_B541, HookHidToMain, FimwareVerH_B541, FimwareVerL_B541);
            }

            if (resultB542)
            {
                if (hIDB542 == null)
                    hIDB542 = new HIDB542(path_B542, HookHidToMain, FimwareVerH_B542, FimwareVerL_B542);
            }

            if (resultB541) { HID = 1; }
            else if (resultB542) { HID = 2; }
            else { HID = 0; }
            #endregion
        }

        /// <summary>
        /// Find is called again to refresh the port list before the search. The first port whose
        /// PID matches, ignoring case, is returned, so "b541" matches "B541". With no match the
        /// result is (false, "", 0, 0).
        /// </summary>
        private (bool, string, int, int) UsbOnline_HID(string pid)
        {
            uSB_Online.Find();
            foreach (USB_Online.HIDPort h in uSB_Online.ListHIDPorts)
            {
                if (pid.ToLower().Equals(h.PID.ToLower()))
                {
                    return (true, h.DevicePath, h.FirmwareVer_H, h.FirmwareVer_L);
                }
            }
            return (false, "", 0, 0);
        }

        //HID 接收
        public void HookHidToMain(string pid, int me)
        {

        }         
        private int Data = 1;
        private string DataName = "";

        public string Appl = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
        //使用者資訊
        private string UsrFile = Path.Combine(AppLocalPaths.ConfigFolder, (strUSB_pid + "_DataTheme.zus"));

        public void USER_INIT()
        {

            user = FileRead<User>(UsrFile);
            // When the file is missing or cannot be parsed, NoteInit writes the defaults Data = 1
            // and an empty DataName, so user is not null on the next line.
            if (user == null) { NoteInit(); }

            System.Console.WriteLine($"USER {user.Data} {user.DataName}");
        }

        //把自訂的名稱寫入檔案記錄起來
        public void USER_Set()
        {
            FileWrite<User>(UsrFile, user);
        }

        /// <summary>
        /// Returns null when the file does not exist or when reading or deserializing throws,
        /// because those exceptions are caught and dropped.
        /// </summary>
        public T FileRead<T>(string file) where T : class
        {
            if (!File.Exists(file))
                return null;
            using (StreamReader reader = File.OpenText(file))
            {
                try
                {
                    return JsonConvert.DeserializeObject<T>(reader.ReadToEnd());
                }
                catch { }
            }

            return null;
        }
        /// <summary>
        /// File.CreateText replaces any existing content. The method returns true whenever it
        /// finishes, and I/O exceptions are not caught here.
        /// </summary>
        public bool FileWrite<T>(string file, T data) where T : class
        {
            using (StreamWriter writer = File.CreateText(file))
            {
                writer.Write(JsonConvert.SerializeObject(data));
            }
            return true;
        }
        private void NoteInit()
        {
            user = new User()
            {
                Data = 1,
                DataName = ""
            };

            FileWrite(UsrFile, user);
        }

        #region "User"

        /// <summary>
        /// Newtonsoft.Json writes and reads the public properties Data and DataName.
        /// </summary>
        [Serializable]
        public class User
        {
            public int Data { get; set; }

            public string DataName { get; set; }
        }
        #endregion


        #region "底下功能區"
        private void RadioButtonSetting_Click(object sender, RoutedEventArgs e)
        {
        }

        private void DisplayGpu_Item_MouseDown(object sender, RoutedEventArgs e)
        {
        }

        private void Border_MouseDown_GPU(object sender, RoutedEventArgs e)
        {
        }

        private void DisplayShow_GPU_Click(object sender, RoutedEventArgs e)
        {
        }

        private void DisplayShow_CPU_Click(object sender, RoutedEventArgs e)
        {
        }

        #endregion
        public M7()
        {            
            // The XAML controls are created first, and then the device scan, the settings load and
            // the timer run in that order.
            InitializeComponent();          
            USB();            
            USER_INIT();
            StartClock();
        }
        private void View_II_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void StopClock()
        {
            if(clockTimer != null)
            {
                clockTimer.Stop();
                // The timer is set to null so the next StartClock call makes a new timer with a
                // fresh Tick handler.
                clockTimer = null;
            }
            bBusyProcess = false;
        }

        private bool b1 = true;
        private void StartClock()
        {
            if (clockTimer == null)
            {
                clockTimer = new System.Windows.Threading.DispatcherTimer();
            }

            clockTimer.Interval = TimeSpan.FromSeconds(2);
            clockTimer.Tick += (sender, e) => 
            {
                // only allow one to start at a time...
                if (bBusyProcess) return;

                // The flag is cleared at the end of this same handler. Each Thread_ method is
                // async void and returns at its first await, so the flag spans only the
                // synchronous part of the tick.
                bBusyProcess = true;

                if (b1) Thread_1();
                if (b2) Thread_2();
                if (b3) Thread_3();

                bBusyProcess = false;
            };

            bBusyProcess = false;
            clockTimer.Start();
        }

        private async void Thread_1()
        {                    
            // This waits 300 ms without blocking the dispatcher thread that raised the tick.
            await Task.Delay(300);
        }
        private async void Thread_2()
        {
            await Task.Delay(300);
        }
        private async void Thread_3()
        {
            await Task.Delay(300);
        }
        
    }
}
