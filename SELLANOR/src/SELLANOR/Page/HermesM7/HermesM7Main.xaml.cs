/*
 * A WPF control that links one of two HID device wrappers to a temperature display and a
 * lighting-effect editor. API_Type stores the wrapper that HID selects and subscribes
 * HookHidBkData to its packets. It then loads the saved CPU/GPU choice, requests the lighting
 * state, and waits through CPUID for the sensor source before starting a one-second
 * DispatcherTimer. Timer ticks run Thread_Data, which reads the sensors, draws four digit images
 * and sends changed temperatures to the device, and Thread_Battery. Incoming packets fill
 * seventeen EffectStyle fields and the battery outline. Control edits go into the style that
 * Effect_Now selects, and M7LightingSet sends the working values.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace SELLANOR.Page.HermesM7
{
    public partial class HermesM7Main : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// XmlSerializer reads and writes this type through FileRead and FileWrite, which works
        /// because it is public, has a parameterless constructor and exposes public get/set
        /// properties. Data 1 selects the CPU reading and 2 a GPU reading. DataName holds the
        /// device name of the chosen sensor.
        /// </summary>
        [Serializable]
        public class User
        {
            public int Data { get; set; }
            public string DataName { get; set; }
        }

        #region
        /// <summary>
        /// Only the wrapper that matches HID is assigned by API_Type; the other stays null. Most
        /// calls below sit behind HID checks, but some packet branches in HookHidBkData call one
        /// specific wrapper directly.
        /// </summary>
        HIDB541 hIDB541;
        HIDB542 hIDB542;
        /// <summary>
        /// 0 until API_Type runs, then the number it was given: 1 routes calls to hIDB541, 2 to
        /// hIDB542, and any other value to neither.
        /// </summary>
        int HID = 0;

        /// <summary>
        /// Static initializers run in textual order, so these strings must stay above the two
        /// Convert.ToInt32 lines that parse them in base 16: "1B80" gives 7040 and "B541" gives
        /// 46401. strUSB_pid also forms the settings file name in UsrFile.
        /// </summary>
        static string strUSB_vid = "1B80";
        static string strUSB_pid = "B541";
        static int hexUSB_vid = Convert.ToInt32(strUSB_vid, 16);
        static int hexUSB_pid = Convert.ToInt32(strUSB_pid, 16);
        #endregion
        /// <summary>
        /// Loads the saved choice into user, userData and userDataName, or saves a default CPU
        /// choice with an empty name when nothing readable exists. The false argument only ticks
        /// the matching radio button, with no saving and no clock restart, because the values were
        /// just read. A saved Data other than 1 or 2 ticks neither button.
        /// </summary>
        public void USER_INIT()
        {
            // Replaces user and writes it at once, so the next start reads this default instead of
            // building it again.
            void NoteInit()
            {
                user = new User();
                user.Data = 1;
                user.DataName = "";
                FileWrite(UsrFile, user);
            }

            user = FileRead<User>(UsrFile);

            if (user == null)
            {
                NoteInit();
            }

            // user is not null here, because a null result from FileRead was replaced by NoteInit
            // above.
            userData = user.Data;
            userDataName = user.DataName;

            if (userData == 1)
            {
                DisplayShow_CPU_Click_Set(false);

            }

            if (userData == 2)
            {
                DisplayShow_GPU_Click_Set(false);

            }
        }

        /// <summary>
        /// Writes the whole user object, so callers change user.Data or user.DataName before
        /// calling it. FileWrite returns true or throws, so there is no result to check.
        /// </summary>
        public void USER_Set()
        {
            FileWrite(UsrFile, user);
        }

        /// <summary>
        /// Returns null both when the file is absent and when Deserialize throws, for example on a
        /// truncated or hand-edited file, and USER_INIT treats both as no saved data. Only
        /// Deserialize sits inside the try, so an exception from opening the file or building the
        /// serializer propagates to the caller.
        /// </summary>
        public T FileRead<T>(string file) where T : class
        {
            T t = null;

            if (!File.Exists(file))
            {
                return null;
            }

            using (FileStream fs = File.OpenRead(file))
            {
                System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(T));

                try
                {
                    t = serializer.Deserialize(System.Xml.XmlReader.Create(fs)) as T;
                    return t;
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// File.Create makes the file or truncates an existing one before Serialize writes, so an
        /// exception during Serialize can leave an incomplete file. FileRead then returns null for
        /// it and USER_INIT writes the default again. The method returns true on success and lets
        /// exceptions propagate.
        /// </summary>
        public bool FileWrite<T>(string file, T data) where T : class
        {
            using (FileStream fs = File.Create(file))//建立檔案
            {
                System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(T));
                serializer.Serialize(fs, data);//將資料物件序列化並寫入檔案
            }
            return true;
        }
        /// <summary>
        /// Requests the active device's current lighting state. API_Type calls it after the packet
        /// handler is attached, and Button_Click calls it on demand. With HID outside 1 and 2 it
        /// does nothing.
        /// </summary>
        public void API_INIT()
        {
            if (HID == 1)
            {
                hIDB541.LightingEffect_Get();
            }

            if (HID == 2)
            {
                hIDB542.Get1344();
            }
        }

        /// <summary>
        /// The order matters. The clock stops first, so no tick runs Thread_Data while the wrapper
        /// and HID change, and Thread.Sleep then blocks the calling thread for one second. The
        /// handler is attached before API_INIT, so packets that follow the state request reach
        /// HookHidBkData. USER_INIT runs before CPUID, so the first Thread_Data already sees the
        /// saved mode. Each call adds one more hookHidBkData subscription, so calling it twice with
        /// the same wrapper runs HookHidBkData twice per packet.
        /// </summary>
        public void API_Type(HIDB541 _hIDB541, HIDB542 _hIDB542, int i = 1)
        {
            StopClock();
            Thread.Sleep(1000);

            // A value other than 1 or 2 is still stored, but then no wrapper is assigned and the
            // later wrapper calls do nothing.
            HID = i;

            if (i == 1)
            {
                hIDB541 = _hIDB541;
                hIDB541.hookHidBkData += HookHidBkData;
                Buffer();
            }

            if (i == 2)
            {
                hIDB542 = _hIDB542;
                hIDB542.hookHidBkData += HookHidBkData;
                Buffer();
            }

            USER_INIT();
            API_INIT();
            CPUID();
        }

        #region CPU/GPU
        /// <summary>
        /// Shared snapshot of the latest sensor pass, written by Thread_Data. GpuTemF1 to GpuTemF3
        /// are the numeric GPU temperatures Show uses for the digits. The string fields hold values
        /// formatted "0.0".
        /// </summary>
        HermesM7Main.User user;
        /// <summary>
        /// Fetched once from App.Current.Properties by CPUID and reused after that. Thread_Data
        /// dereferences it, so it must be set before the clock ticks or DisplayShow_CPU_Click_Set
        /// or DisplayShow_GPU_Click_Set runs with true.
        /// </summary>
        CPUID cpuid;
        public float GpuTemF1,GpuTemF2,GpuTemF3;
        public string CpuName = "", GpuName1 = "", GpuName2 = "", GpuName3 = "";
        public string CpuTem = "", CpuUti = "", CpuPow = "", CpuClo = "", CpuVol = "";
        public string GpuTem1 = "", GpuUti1 = "", GpuClo1 = "", GpuVol1 = "";
        public string GpuTem2 = "", GpuUti2 = "", GpuClo2 = "", GpuVol2 = "";
        public string GpuTem3 = "", GpuUti3 = "", GpuClo3 = "", GpuVol3 = "";

        /// <summary>
        /// This waits for the CPUID source stored in App.Current.Properties. HookNo 0 means it is
        /// still loading, so the method runs again after 500 ms without blocking. -1 means no
        /// sensor data, and the clock stays stopped. Any other value starts the clock.
        /// </summary>
        public void CPUID()
        {
            // The three GPU entries are hidden on every call. Thread_Data shows one again for each
            // GPU index it finds, so entries beyond the current GPU count stay hidden.
            DisplayGpu_Item1.Visibility = Visibility.Hidden;
            DisplayGpu_Item2.Visibility = Visibility.Hidden;
            DisplayGpu_Item3.Visibility = Visibility.Hidden;

            if (cpuid == null)
            {
                cpuid = (CPUID)App.Current.Properties["cpuid"];
            }

            int HookNo = cpuid.HookNo;

            // The retry repeats for as long as HookNo stays 0. It stops the clock first, so a clock
            // started meanwhile is not given a second Tick handler by StartClock.
            if (HookNo == 0)
            {
                // 讀取中
                CpuRun = false;
                Task.Delay(500).ContinueWith(t => Dispatcher.BeginInvoke(new Action(() => { StopClock(); CPUID(); })));
                return;
            }

            if (HookNo == -1)
            {
                // 沒有 CPUID
                CpuRun = false;

                return;
            }

            CpuRun = true;

            StartClock();
        }
        #endregion

        #region 封包
        /// <summary>
        /// Handles every packet that the wrapper reports, but reads only Fw and SetF. The checks
        /// below are independent ifs rather than else-ifs, so one packet can run several of them:
        /// 0x09 0x0A, for example, runs Buffer and then the following branch. SetF[0] and SetF[1]
        /// choose the branches, and Fw chooses where the battery status byte sits.
        /// </summary>
        public void HookHidBkData(int Fw, byte[] SetF, byte[] SetB, byte[] BkF, byte[] BkB)
        {
            #region 回傳資料整理
            // SetF[18] holds the current effect and SetF[37] the off flag, followed by seventeen
            // two-byte pairs. Style n starts at 66 + 2 × (n − 1), so style 17 reads bytes 98 and
            // 99 and SetF needs at least 100 bytes. The first byte of each pair is brightness. The
            // second packs speed in its high nibble, kept unshifted, and colour in its low nibble:
            // 0x47 gives Sp 0x40 and Co 0x07, matching the 0x10–0x40 speed steps of the slider.
            void EffectB541()
            {
                Effect_Now = SetF[18];
                Effect_Off = SetF[37];

                Console.WriteLine(string.Format("B541 燈效 {0}", Effect_Now));

                int g = 66;
                g = 66;
                effectStyle_01.Br = SetF[g];
                effectStyle_01.Sp = (byte)(SetF[g + 1] & 0xF0);
                effectStyle_01.Co = (byte)(SetF[g + 1] & 0x0F);
                g = 68;
                effectStyle_02.Br = SetF[g];
                effectStyle_02.Sp = (byte)(SetF[g + 1] & 0xF0);
                effectStyle_02.Co = (byte)(SetF[g + 1] & 0x0F);
                g = 70;
                effectStyle_03.Br = SetF[g];
                effectStyle_03.Sp = (byte)(SetF[g + 1] & 0xF0);
                effectStyle_03.Co = (byte)(SetF[g + 1] & 0x0F);
                g = 72;
                effectStyle_04.Br = SetF[g];
                effectStyle_04.Sp = (byte)(SetF[g + 1] & 0xF0);
                effectStyle_04.Co = (byte)(SetF[g + 1] & 0x0F);
                g = 74;
                effectStyle_05.Br = SetF[g];
                effectStyle_05.Sp = (byte)(SetF[g + 1] & 0xF0);
                effectStyle_05.Co = (byte)(SetF[g + 1] & 0x0F);
                g = 76;
                effectStyle_06.Br = SetF[g];
                effectStyle_06.Sp = (byte)(SetF[g + 1] & 0xF0);
                effectStyle_06.Co = (byte)(SetF[g + 1] & 0x0F);
                g = 78;
                effectStyle_07.Br = SetF[g];
                effectStyle_07.Sp = (byte)(SetF[g + 1] & 0xF0);
                effectStyle_07.Co = (byte)(SetF[g + 1] & 0x0F);
                g = 80;
                effectStyle_08.Br = SetF[g];
                effectStyle_08.Sp = (byte)(SetF[g + 1] & 0xF0);
                effectStyle_08.Co = (byte)(SetF[g + 1] & 0x0F);
                g = 82;
                effectStyle_09.Br = SetF[g];
                effectStyle_09.Sp = (byte)(SetF[g + 1] & 0xF0);
                effectStyle_09.Co = (byte)(SetF[g + 1] & 0x0F);
                g = 84;
                effectStyle_10.Br = SetF[g];
                effectStyle_10.Sp = (byte)(SetF[g + 1] & 0xF0);
                effectStyle_10.Co = (byte)(SetF[g + 1] & 0x0F);
                g = 86;
                effectStyle_11.Br = SetF[g];
                effectStyle_11.Sp = (byte)(SetF[g + 1] & 0xF0);
                effectStyle_11.Co = (byte)(SetF[g + 1] & 0x0F);
                g = 88;
                effectStyle_12.Br = SetF[g];
                effectStyle_12.Sp = (byte)(SetF[g + 1] & 0xF0);
                effectStyle_12.Co = (byte)(SetF[g + 1] & 0x0F);
                g = 90;
                effectStyle_13.Br = SetF[g];
                effectStyle_13.Sp = (byte)(SetF[g + 1] & 0xF0);
                effectStyle_13.Co = (byte)(SetF[g + 1] & 0x0F);
                g = 92;
                effectStyle_14.Br = SetF[g];
                effectStyle_14.Sp = (byte)(SetF[g + 1] & 0xF0);
                effectStyle_14.Co = (byte)(SetF[g + 1] & 0x0F);
                g = 94;
                effectStyle_15.Br = SetF[g];
                effectStyle_15.Sp = (byte)(SetF[g + 1] & 0xF0);
                effectStyle_15.Co = (byte)(SetF[g + 1] & 0x0F);
                g = 96;
                effectStyle_16.Br = SetF[g];
                effectStyle_16.Sp = (byte)(SetF[g + 1] & 0xF0);
                effectStyle_16.Co = (byte)(SetF[g + 1] & 0x0F);
                g = 98;
                effectStyle_17.Br = SetF[g];
                effectStyle_17.Sp = (byte)(SetF[g + 1] & 0xF0);
                effectStyle_17.Co = (byte)(SetF[g + 1] & 0x0F);

                // Runs only after all seventeen styles are loaded, so the controls show the style
                // of the new Effect_Now.
                EffectM7_Set();
            }
            // B542 reports its state across several packets, each with SetF[1] 0x44, SetF[2] 10
            // and a page number in SetF[3]. Page 0 carries the effect at 15 and page 2 the off
            // flag at 6. Page 4 carries styles 1–6 from byte 7, page 5 styles 7–13 from byte 5,
            // and page 6 styles 14–17 from byte 5, in the same pairs as EffectB541. On page 5,
            // style 9 is the third pair, so Br = SetF[9] and SetF[10] splits into speed and
            // colour.
            void EffectB542()
            {
                // On bool operands & evaluates both sides and gives the same result as &&. This
                // test needs at least four bytes, and pages 0, 4 and 5 read up to byte 18.
                if (SetF[1] == 0x44 & SetF[2] == 10)
                {
                    Byte T = SetF[3];

                    Console.WriteLine(string.Format("B542 燈效 L {0}", T));
                    if (T == 0)
                    {
                        Effect_Now = SetF[15];
                    }
                    if (T == 2)
                    {
                        Effect_Off = SetF[6];
                    }

                    if (T == 4)
                    {
                        effectStyle_01.Br = SetF[7];
                        effectStyle_01.Sp = (byte)(SetF[8] & 0xF0);
                        effectStyle_01.Co = (byte)(SetF[8] & 0x0F);

                        effectStyle_02.Br = SetF[9];
                        effectStyle_02.Sp = (byte)(SetF[10] & 0xF0);
                        effectStyle_02.Co = (byte)(SetF[10] & 0x0F);

                        effectStyle_03.Br = SetF[11];
                        effectStyle_03.Sp = (byte)(SetF[12] & 0xF0);
                        effectStyle_03.Co = (byte)(SetF[12] & 0x0F);

                        effectStyle_04.Br = SetF[13];
                        effectStyle_04.Sp = (byte)(SetF[14] & 0xF0);
                        effectStyle_04.Co = (byte)(SetF[14] & 0x0F);

                        effectStyle_05.Br = SetF[15];
                        effectStyle_05.Sp = (byte)(SetF[16] & 0xF0);
                        effectStyle_05.Co = (byte)(SetF[16] & 0x0F);

                        effectStyle_06.Br = SetF[17];
                        effectStyle_06.Sp = (byte)(SetF[18] & 0xF0);
                        effectStyle_06.Co = (byte)(SetF[18] & 0x0F);
                    }
                    if (T == 5)
                    {
                        effectStyle_07.Br = SetF[5];
                        effectStyle_07.Sp = (byte)(SetF[6] & 0xF0);
                        effectStyle_07.Co = (byte)(SetF[6] & 0x0F);

                        effectStyle_08.Br = SetF[7];
                        effectStyle_08.Sp = (byte)(SetF[8] & 0xF0);
                        effectStyle_08.Co = (byte)(SetF[8] & 0x0F);

                        effectStyle_09.Br = SetF[9];
                        effectStyle_09.Sp = (byte)(SetF[10] & 0xF0);
                        effectStyle_09.Co = (byte)(SetF[10] & 0x0F);

                        effectStyle_10.Br = SetF[11];
                        effectStyle_10.Sp = (byte)(SetF[12] & 0xF0);
                        effectStyle_10.Co = (byte)(SetF[12] & 0x0F);

                        effectStyle_11.Br = SetF[13];
                        effectStyle_11.Sp = (byte)(SetF[14] & 0xF0);
                        effectStyle_11.Co = (byte)(SetF[14] & 0x0F);

                        effectStyle_12.Br = SetF[15];
                        effectStyle_12.Sp = (byte)(SetF[16] & 0xF0);
                        effectStyle_12.Co = (byte)(SetF[16] & 0x0F);

                        effectStyle_13.Br = SetF[17];
                        effectStyle_13.Sp = (byte)(SetF[18] & 0xF0);
                        effectStyle_13.Co = (byte)(SetF[18] & 0x0F);
                    }
                    if (T == 6)
                    {
                        effectStyle_14.Br = SetF[5];
                        effectStyle_14.Sp = (byte)(SetF[6] & 0xF0);
                        effectStyle_14.Co = (byte)(SetF[6] & 0x0F);

                        effectStyle_15.Br = SetF[7];
                        effectStyle_15.Sp = (byte)(SetF[8] & 0xF0);
                        effectStyle_15.Co = (byte)(SetF[8] & 0x0F);

                        effectStyle_16.Br = SetF[9];
                        effectStyle_16.Sp = (byte)(SetF[10] & 0xF0);
                        effectStyle_16.Co = (byte)(SetF[10] & 0x0F);

                        effectStyle_17.Br = SetF[11];
                        effectStyle_17.Sp = (byte)(SetF[12] & 0xF0);
                        effectStyle_17.Co = (byte)(SetF[12] & 0x0F);
                    }

                    // Every packet that passes the 0x44/10 test reaches hIDB542.LightingEffect
                    // with 0, whatever its page number.
                    hIDB542.LightingEffect(SetF, 0);

                    // The controls refresh only on page 9, so values from earlier pages collect in
                    // the fields and are shown together then.
                    if (SetF[3] == 9)
                    {
                        EffectM7_Set();
                    }
                }
            }
            #endregion
            // Logs the packet through the B2S of whichever wrapper HID selects.
            if (HID == 1)
                Console.WriteLine("SetF {0} ", hIDB541.B2S(SetF));

            if (HID == 2)
                Console.WriteLine("SetF {0} ", hIDB542.B2S(SetF));

            // A packet starting 0x09 0x0A, or any packet starting 0x13, first calls Buffer; the
            // branches that follow handle the 0x0A case further.
            if (SetF[0] == 0x09 & SetF[1] == 0x0A)
            {
                Buffer();
            }
            //B542 1344 → 1344 0A63
            if (SetF[0] == 0x13)
            {
                Buffer();
            }

            // Clears DataB and BatteryB and waits 300 ms on the thread that raised the packet
            // event. It then calls Get0984(true) on hIDB541 and sets hIDB541_Bubble_B.
            // EffectM7_Set later sets both flags back to true.
            if (SetF[0] == 0x09 & SetF[1] == 0x0A )
            {
                Console.WriteLine("燈效 - 冒泡");
                DataB =  false;
                BatteryB = false;

                Thread.Sleep(300);

                hIDB541.Get0984(true);
                hIDB541_Bubble_B = true;
            }
            //B542 1344 → 1344 0A63
            if (SetF[0] == 0x13 & SetF[1] == 0x0A )
            {
                // The B542 counterpart follows the same pattern of cleared flags, a 300 ms wait
                // and then Get1344, and leaves hIDB541_Bubble_B alone.
                Console.WriteLine("燈效 - 冒泡");
                DataB = false;
                BatteryB = false;


                Thread.Sleep(300);
                hIDB542.Get1344();

            }


            // 0x84 and 0x44 are different values, so at most one of the two parsers runs for a
            // packet.
            if (SetF[1] == 0x84 | SetF[1] == 0x44)
            {
                if (SetF[1] == 0x84) EffectB541();
                if (SetF[1] == 0x44) EffectB542();
            }

            //電池
            if (SetF[1] == 0x4A | SetF[1] == 0x87)
            {
                // Battery packets carry a status byte that G splits into h, the high nibble, and
                // l, the low nibble. A low nibble of 1 gives Battery(0) whatever h is; otherwise
                // an h of 1 gives Battery(1) and anything else Battery(2). For example, 0x11 and
                // 0x21 give 0, 0x10 gives 1, and 0x20 gives 2. The four conditions exclude each
                // other, so one Battery call runs per branch.
                Byte h = 0;
                Byte l = 0;
                void G(Byte b)
                {
                    h = (byte)(b >> 4);
                    l = (byte)(b & 0x0F);
                }

                // With Fw 1 the status byte is SetF[9] and Buffer follows; with Fw 2 it is SetF[6]
                // with no Buffer. Other Fw values update no battery display.
                if (Fw == 1)
                {
                    G(SetF[9]);

                    if (h == 1 & l == 1) Battery(0);
                    if (h == 1 & l != 1) Battery(1);
                    if (h != 1 & l == 1) Battery(0);
                    if (h != 1 & l != 1) Battery(2);
                    Buffer();
                }
                if (Fw == 2)
                {
                    G(SetF[6]);

                    if (h == 1 & l == 1) Battery(0);
                    if (h == 1 & l != 1) Battery(1);
                    if (h != 1 & l == 1) Battery(0);
                    if (h != 1 & l != 1) Battery(2);


                }

            }
        }
        #endregion

        #region 圖片調整
        /// <summary>
        /// Calls Bubble on the wrapper that HID selects. API_Type calls it after storing a wrapper,
        /// and HookHidBkData calls it for 0x09 0x0A, 0x13 and Fw 1 battery packets.
        /// </summary>
        private void Buffer()
        {
            Console.WriteLine("Buffer");
            if (HID == 1)
            {
                hIDB541.Bubble();
            }
            if (HID == 2)
            {
                hIDB542. Bubble();
            }
        }
        /// <summary>
        /// Chooses the image by file name from the number. Thread_Data passes single digits, so 7
        /// loads /Img/HermesM7/7.png, with the relative URI resolved against the application's
        /// resource location.
        /// </summary>
        internal static void BKimage(System.Windows.Controls.Image img, int value)
        {
            string i = String.Format("/Img/HermesM7/{0}.png", value);
            img.Source = new BitmapImage(new Uri(i, UriKind.Relative));
        }

        /// <summary>
        /// Sets the outline brush of LCD_BA to opaque black for 0, white for 1 and red for 2. Any
        /// other i keeps the brush from the parameterless constructor. A new brush is created on
        /// every call.
        /// </summary>
        public void Battery(int i)
        {
            SolidColorBrush SCR = new SolidColorBrush();

            if (i == 0)
            {
                SCR = new SolidColorBrush(Color.FromArgb(255, 00, 00, 00));
            }
            if (i == 1)
            {
                SCR = new SolidColorBrush(Color.FromArgb(255, 255, 255, 255));
            }
            if (i == 2)
            {
                SCR = new SolidColorBrush(Color.FromArgb(255, 255, 00, 00));
            }

            this.LCD_BA.Stroke = SCR;
        }

        #endregion

        #region PrivateParameter
        /// <summary>
        /// Working values that the controls show and M7LightingSet sends. Their start values equal
        /// the EffectStyle defaults: colour 7, brightness 3 and speed 0x40.
        /// </summary>
        byte Color_Now = 0x07, Brightnes_Now = 0x03, Speed_Now = 0x40;
        /// <summary>
        /// One style per effect number 1–17, reached by Effect_Now through EffectFind and
        /// EffectM7_Set. The object initializer sets Ef after the constructor's default of 1. Ef
        /// for styles 10–17 is written in hex, 0x10–0x17, which is 16–23 in decimal.
        /// </summary>
        HermesM7Main.EffectStyle effectStyle_01 = new EffectStyle { Ef = 0x01 }; //無限循環
        HermesM7Main.EffectStyle effectStyle_02 = new EffectStyle { Ef = 0x02 }; //電量顯示
        HermesM7Main.EffectStyle effectStyle_03 = new EffectStyle { Ef = 0x03 }; //水波
        HermesM7Main.EffectStyle effectStyle_04 = new EffectStyle { Ef = 0x04 }; //呼吸燈
        HermesM7Main.EffectStyle effectStyle_05 = new EffectStyle { Ef = 0x05 }; //雨絲
        HermesM7Main.EffectStyle effectStyle_06 = new EffectStyle { Ef = 0x06 }; //波浪
        HermesM7Main.EffectStyle effectStyle_07 = new EffectStyle { Ef = 0x07 }; //風雨
        HermesM7Main.EffectStyle effectStyle_08 = new EffectStyle { Ef = 0x08 }; //漩渦
        HermesM7Main.EffectStyle effectStyle_09 = new EffectStyle { Ef = 0x09 }; //冒泡
        HermesM7Main.EffectStyle effectStyle_10 = new EffectStyle { Ef = 0x10 }; //閃爍
        HermesM7Main.EffectStyle effectStyle_11 = new EffectStyle { Ef = 0x11 }; //表情
        HermesM7Main.EffectStyle effectStyle_12 = new EffectStyle { Ef = 0x12 }; //enigma
        HermesM7Main.EffectStyle effectStyle_13 = new EffectStyle { Ef = 0x13 }; //雪花
        HermesM7Main.EffectStyle effectStyle_14 = new EffectStyle { Ef = 0x14 }; //隨機
        HermesM7Main.EffectStyle effectStyle_15 = new EffectStyle { Ef = 0x15 }; //光波
        HermesM7Main.EffectStyle effectStyle_16 = new EffectStyle { Ef = 0x16 }; //彩色無限
        HermesM7Main.EffectStyle effectStyle_17 = new EffectStyle { Ef = 0x17 }; //彩色呼吸

        /// <summary>
        /// The settings file is the config folder joined with "B541_DataTheme.zus". Its content is
        /// the XML that XmlSerializer writes, despite the extension.
        /// </summary>
        string UsrFile = System.IO.Path.Combine(GallaRo.AppLocalPaths.ConfigFolder, strUSB_pid + "_DataTheme.zus");
      
        /// <summary>
        /// Mirror user.Data and user.DataName. Show compares against them to decide when the
        /// settings file needs rewriting, and the send check compares TemData against userData.
        /// </summary>
        int userData = 1;
        string userDataName = "";
        public string Appl = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
        bool hIDB541_Bubble_B = true;
        bool EfB;
        int M7Int;
        #endregion

        #region PrivateParameter


        /// <summary>
        /// One effect's settings. Br is brightness, Sp is speed as a high-nibble value (0x10–0x40
        /// from the slider), and Co is a low-nibble colour index, of which ColorBlock_Set shows
        /// 0–7. The constructor defaults are brightness 3, speed 64 (0x40) and colour 7.
        /// </summary>
        class EffectStyle
        {
            public byte Ef { get; set; }
            public byte Br { get; set; }
            public byte Sp { get; set; }
            public byte Co { get; set; }
            public EffectStyle()
            {
                Ef = 1;
                Br = 3;
                Sp = 64;
                Co = 7;
              
            }
        }
        /// <summary>
        /// Set by casting the constructor's Window to Main, so passing any other window type throws
        /// InvalidCastException. Thread_Data reads window.Temperature from it to choose the unit.
        /// </summary>
        Main window;
        public HermesM7Main(System.Windows.Window win)
        {
            InitializeComponent();
            window = (Main)win;
        }

        /// <summary>
        /// Opens the display page. KeyUp is subscribed inside Loaded, and WPF raises Loaded again
        /// when the control re-enters a visual tree, so each later raise adds another handler.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            RadioButtonSetting_Set(1);
            this.KeyUp += WinMain_KeyUp;
        }



        private void WinMain_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            Keyboard(e);
        }
        /// <summary>
        /// Only writes the key name to the console.
        /// </summary>
        public void Keyboard(System.Windows.Input.KeyEventArgs e)
        {
           Console.WriteLine("WinMain_KeyUp");

            Console.WriteLine(e.Key + "");
        }
        #endregion


        #region Clock
        /// <summary>
        /// Null while stopped. StopClock discards the timer instead of just stopping it, so the
        /// next StartClock builds a new timer carrying a single Tick handler.
        /// </summary>
        DispatcherTimer clockTimer;
        /// <summary>
        /// A tick that begins while this is true returns at once. StopClock and StartClock both
        /// reset it, so a value left over from a stopped timer cannot block the new one.
        /// </summary>
        bool bBusyProcess = false;
        private void StopClock()
        {
            if (clockTimer != null)
            {
                clockTimer.Stop();
                clockTimer = null;
            }

            bBusyProcess = false;
        }
        /// <summary>
        /// Ticks every second. Thread_Data runs when ClockCont % 5 == 0 (counts 0, 5, … 95) and
        /// Thread_Battery when ClockCont % 7 == 0 (0, 7, … 98), both at 0. The count wraps from 99
        /// to 0, so the data gap stays five ticks, but the battery gap across the wrap is two ticks
        /// (98 to 0). StopClock does not reset ClockCont, so after a restart the first data pass
        /// waits until the count next reaches a multiple of 5.
        /// </summary>
        private void StartClock()
        {
            if (clockTimer == null)
                clockTimer = new System.Windows.Threading.DispatcherTimer();
            clockTimer.Interval = TimeSpan.FromSeconds(1);
            clockTimer.Tick += (sender, e) =>
            {
                if (bBusyProcess)
                    return;
                bBusyProcess = true;
                if ((ClockCont % 5) == 0)
                {
                    Thread_Data();
                }
                if ((ClockCont % 7) == 0)
                {
                    Thread_Battery();
                }


                Console.WriteLine(string.Format("{0} {1}", ClockCont, ClockCont % 5));
                ClockCont++;
                if (ClockCont == 100) ClockCont = 0;

                bBusyProcess = false;
            };
            bBusyProcess = false;
            clockTimer.Start();
        }
        #endregion


        /// <summary>
        /// CpuRun is set by CPUID, and while it is false Thread_Data stops after updating the
        /// names. Tem and TemData hold the last temperature and mode sent to the device. They start
        /// at 0, so the first pass in mode 1 or 2 sends a value.
        /// </summary>
        bool CpuRun = false;
        int ClockCont = 0;
        private float Tem = 0;
        private int TemData = 0;


        /// <summary>
        /// Contains no await, so it runs from start to finish on the calling thread: the UI thread
        /// for timer ticks and the display click handlers. It names the GPUs, stops if CpuRun is
        /// false, and reads the sensor values. It then runs Show to pick the reading and draw the
        /// digits, and sends the reading to the device when it changed.
        /// </summary>
        private async void Thread_Data()
        {

            // Names at most three GPUs; list entries beyond index 2 are ignored.
            for (int e = cpuid.ListSensorGpuTEM.Count, i = 0; i < e; i++)
            {


                if (i == 0)
                {
                    GpuName1 = cpuid.ListSensorGpuTEM[i].deviceName;
                }


                if (i == 1)
                {
                    GpuName2 = cpuid.ListSensorGpuTEM[i].deviceName;
                }


                if (i == 2)
                {
                    GpuName3 = cpuid.ListSensorGpuTEM[i].deviceName;
                }

            }
            CpuName = cpuid.sENSORcpuTEM.deviceName;
            // Number and TempN are written inside Show and read after the Dispatcher.Invoke below.
            // Invoke is synchronous, so both are set before the send check. Number stays 0 when
            // userData is neither 1 nor 2.
            float Number = 0;
            int a = 0;
            byte TempN = 0;

            // Picks the reading for the saved mode, keeps the saved name in step, and draws the
            // digit and unit images.
            void Show()
            {
                if (userData == 1)
                {
                    // The file is written only when the CPU name differs from the stored one, so
                    // steady runs do not rewrite the settings file every five ticks.
                    if (!CpuName.Equals(userDataName))
                    {
                        userDataName = CpuName;
                        user.DataName = CpuName;
                        USER_Set();
                    }


                    DisplayShow_CPU.IsChecked = true;
                    DisplayGpu_Selected.Text = CpuName;

                    Number = cpuid.sENSORcpuTEM.Value;
                }

                // The counter a starts at zero on each call and is never reset inside Show. If no
                // saved name matches any of the three GPUs outside CPU mode, the first GPU's name
                // is shown.
                if (GpuName1.Equals(user.DataName))
                {
                    a++;
                    DisplayGpu_Selected.Text = GpuName1;
                }
                if (GpuName2.Equals(user.DataName))
                {
                    a++;
                    DisplayGpu_Selected.Text = GpuName2;
                }
                if (GpuName3.Equals(user.DataName))
                {
                    a++;
                    DisplayGpu_Selected.Text = GpuName3;
                }
                if (a == 0 && userData != 1)
                {
                    DisplayGpu_Selected.Text = GpuName1;
                }

                if (userData == 2)
                {


                    DisplayShow_GPU.IsChecked = true;

                    // The GPU reading is matched by name rather than by position, so a saved
                    // choice follows its GPU if the list order changes. An unknown name falls back
                    // to the first GPU and saves that.
                    if (GpuName1.Equals(userDataName))
                    {
                        Number = GpuTemF1;
                    }
                    else if (GpuName2.Equals(userDataName))
                    {
                        Number = GpuTemF2;
                    }
                    else if (GpuName3.Equals(userDataName))
                    {
                        Number = GpuTemF3;
                    }
                    else
                    {
                        userDataName = GpuName1;
                        user.DataName = GpuName1;

                        Number = GpuTemF1;
                        USER_Set();
                    }



                }

                // With window.Temperature equal to 1, the value stays Celsius and TempN is 2. Any
                // other value converts to Fahrenheit with TempN 1: 25.0 becomes 25 × 9 / 5 + 32 =
                // 77.0. Only F is converted; Number keeps the sensor value and is what goes to the
                // device together with TempN.
                float F = Number;

                if (window.Temperature == 1)
                {
                    TempN = 2;
                }
                else
                {
                    TempN = 1;
                    F = ((((F * 9) / 5) + 32));
                }

                // A Temperature other than 1 or 2 hides both unit images while the digits still
                // show the Fahrenheit value.
                LCD_F.Visibility = window.Temperature == 2 ? Visibility.Visible : Visibility.Hidden;
                LCD_C.Visibility = window.Temperature == 1 ? Visibility.Visible : Visibility.Hidden;
                LCD_CPU.Visibility = (user.Data == 1 ? Visibility.Visible : Visibility.Hidden);
                LCD_GPU.Visibility = (user.Data > 1 ? Visibility.Visible : Visibility.Hidden);

                // Scaling by 10 keeps one decimal as the last digit, and the cast truncates toward
                // zero. For example, 77.0 gives 770, so LCD_4 shows 0, LCD_3 7, LCD_2 7 and LCD_1
                // 0. The four images cover 0.0 to 999.9; from 1000.0 upward, i / 1000 exceeds 9.
                int i = (int)(F * 10);

                BKimage(this.LCD_4, i / 1000);
                BKimage(this.LCD_3, (i % 1000) / 100);
                BKimage(this.LCD_2, (i % 100) / 10);
                BKimage(this.LCD_1, i % 10);






            }

            // Returns after the names are updated but before any sensor value is read or anything
            // is sent to the device.
            if (!CpuRun)
            {
                return;
            }

            CpuTem = cpuid.sENSORcpuTEM.Value.ToString("0.0");
            CpuUti = cpuid.sENSORcpuUTI.Value.ToString("0.0");
            CpuPow = cpuid.sENSORcpuPOW.Value.ToString("0.0");
            CpuClo = cpuid.sENSORcpuCLO.Value.ToString("0.0");
            CpuVol = cpuid.sENSORcpuVOL.Value.ToString("0.0");

            // The same index i is used in the TEM, UTI, CLO and VOL lists, so each must hold at
            // least as many entries as ListSensorGpuTEM. The GPU temperatures are filled before
            // Show runs, so GPU mode draws this pass's reading.
            for (int e = cpuid.ListSensorGpuTEM.Count, i = 0; i < e; i++)
            {


                if (i == 0)
                {
                    GpuTemF1 = cpuid.ListSensorGpuTEM[i].Value;

                    GpuTem1 = cpuid.ListSensorGpuTEM[i].Value.ToString("0.0");
                    GpuUti1 = cpuid.ListSensorGpuUTI[i].Value.ToString("0.0");
                    GpuClo1 = cpuid.ListSensorGpuCLO[i].Value.ToString("0.0");
                    GpuVol1 = cpuid.ListSensorGpuVOL[i].Value.ToString("0.0");
                    DisplayGpu_Item1.Visibility = Visibility.Visible;
                    DisplayGpu_Txt1.Text = GpuName1;
                }


                if (i == 1)
                {
                    GpuTemF2 = cpuid.ListSensorGpuTEM[i].Value;

                    GpuTem2 = cpuid.ListSensorGpuTEM[i].Value.ToString("0.0");
                    GpuUti2 = cpuid.ListSensorGpuUTI[i].Value.ToString("0.0");
                    GpuClo2 = cpuid.ListSensorGpuCLO[i].Value.ToString("0.0");
                    GpuVol2 = cpuid.ListSensorGpuVOL[i].Value.ToString("0.0");
                    DisplayGpu_Item2.Visibility = Visibility.Visible;
                    DisplayGpu_Txt2.Text = GpuName2;
                }


                if (i == 2)
                {
                    GpuTemF3 = cpuid.ListSensorGpuTEM[i].Value;

                    GpuTem3 = cpuid.ListSensorGpuTEM[i].Value.ToString("0.0");
                    GpuUti3 = cpuid.ListSensorGpuUTI[i].Value.ToString("0.0");
                    GpuClo3 = cpuid.ListSensorGpuCLO[i].Value.ToString("0.0");
                    GpuVol3 = cpuid.ListSensorGpuVOL[i].Value.ToString("0.0");

                    DisplayGpu_Item3.Visibility = Visibility.Visible;
                    DisplayGpu_Txt3.Text = GpuName3;
                }


            }


            // Runs Show on the UI thread and waits for it to finish; when already on the UI
            // thread, the delegate runs directly.
            this.Dispatcher.Invoke(DispatcherPriority.Normal, new ThreadStart(Show));





            // Sends only when the mode or the temperature changed since the last send, so a steady
            // reading causes no USB traffic. The last argument is 1 for the CPU and 2 for a GPU
            // (user.Data above 1).
            if (TemData != userData || Tem != Number)
            {


                if (user.Data == 1)
                {
                    if (HID == 1)
                    {
                        hIDB541.USB_090B(Number, 1, TempN, 1);

                    }
                    if (HID == 2)
                    {
                        hIDB542.USB_090B(Number, 1, TempN, 1);

                    }

                }
                if (user.Data > 1)
                {
                    if (HID == 1)
                    {
                        hIDB541.USB_090B(Number, 1, TempN, 2);

                    }
                    if (HID == 2)
                    {
                        hIDB542.USB_090B(Number, 1, TempN, 2);
                    }
                }

                TemData = userData;
                Tem = Number;
            }

        }

        /// <summary>
        /// Issues USB_0987 on the active wrapper on ticks that are multiples of 7. There is no
        /// await, so the call completes within the tick.
        /// </summary>
        private async void Thread_Battery()
        {
            if (HID == 1)
            {
                hIDB541.USB_0987();
            }
            if (HID == 2)
            {
                hIDB542.USB_0987();
            }
        }

        /// <summary>
        /// Sends the same state requests as the bubble packet branches: Get0984(true) for B541 and
        /// Get1344 for B542. Ef_Tick calls it.
        /// </summary>
        private async void Thread_Ef()
        {
            if (HID == 1)
            {
                hIDB541.Get0984(true);
            }
            if (HID == 2)
            {
                hIDB542.Get1344();
            }
        }

        private void Ef_Tick(object sender, EventArgs e)
        {
            Thread_Ef();
        }

        /// <summary>
        /// The bubble packet branches and the display switches clear these flags. EffectM7_Set and
        /// the end of the display switches set them back to true.
        /// </summary>
        private bool DataB = true;
        private bool BatteryB = true;
        #region Event
        /// <summary>
        /// 上方 RadioButton Click
        /// </summary>
        private void RadioButtonSetting_Click(object sender, RoutedEventArgs e)
        {

            // The Tag must be text or a number that Convert.ToByte accepts, such as "1" or "2";
            // anything else throws.
            var rb = (RadioButton)sender;
            int i = System.Convert.ToByte(rb.Tag);

            RadioButtonSetting_Set(i);
        }
        /// <summary>
        /// 上方 RadioButton Set
        /// </summary>
        public void RadioButtonSetting_Set(int i)
        {
            // Page 1 is the display page and 2 the lighting page; other numbers hide both.
            // Checking the button here keeps the top buttons in step when a caller such as
            // UserControl_Loaded sets the page from code.
            M7Display.Visibility = (i == 1 ? Visibility.Visible : Visibility.Hidden);

            if (i == 1) BtnDisplay.IsChecked = true;

            M7Lighting.Visibility = (i == 2 ? Visibility.Visible : Visibility.Hidden);

            if (i == 2) BtnLighting.IsChecked = true;

        }

        #region 顯示
        /// <summary>
        /// Toggles the GPU drop-down between visible and hidden.
        /// </summary>
        private void Border_MouseDown_GPU(object sender, MouseButtonEventArgs e)
        {
            GpuMenu.Visibility = GpuMenu.Visibility == Visibility.Visible ? Visibility.Hidden : Visibility.Visible;
        }

        private void DisplayShow_CPU_Click(object sender, RoutedEventArgs e)
        {
            DisplayShow_CPU_Click_Set();
        }
        /// <summary>
        /// With true (a user click), it saves CPU mode, closes the menu and restarts the clock
        /// around a direct Thread_Data, so the digits change at once rather than at the next fifth
        /// tick. With false it only ticks the radio button, as USER_INIT needs. The true path needs
        /// cpuid to be set.
        /// </summary>
        private void DisplayShow_CPU_Click_Set(bool b = true)
        {
            if (b)
            {
                DataB = false;
                userData = 1;

                user.Data = 1;

                USER_Set();
                DataB = true;

                GpuMenu.Visibility = Visibility.Hidden;

                StopClock();
                Thread_Data();
                StartClock();
            }
            else
            {
                DisplayShow_CPU.IsChecked = true;
            }
        }

        private void DisplayShow_GPU_Click(object sender, RoutedEventArgs e)
        {
            DisplayShow_GPU_Click_Set();

        }
        /// <summary>
        /// Switching to GPU mode always selects and saves the first GPU. Another GPU is then picked
        /// through DisplayGpu_Item_MouseDown.
        /// </summary>
        private void DisplayShow_GPU_Click_Set(bool b = true)
        {
            if (b)
            {
                DataB = false;
                DisplayGpu_Selected.Text = GpuName1;
                userData = 2;
                userDataName = GpuName1;

                user.Data = 2;
                user.DataName = GpuName1;
                USER_Set();
                DataB = true;

                StopClock();
                Thread_Data();
                StartClock();
            }
            else
            {
                DisplayShow_GPU.IsChecked = true;
            }

        }

        /// <summary>
        /// Tags 1–3 pick that GPU by name; other tags leave the choice unchanged but still save and
        /// close the menu. Only the name changes, not the mode, and in CPU mode Show replaces the
        /// name with the CPU name on its next run.
        /// </summary>
        private void DisplayGpu_Item_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var b = (Border)sender;

            int i = Convert.ToInt32(b.Tag);

            switch (i)
            {
                case 1:
                    DisplayGpu_Selected.Text = GpuName1;
                    user.DataName = GpuName1;
                    userDataName = GpuName1;
                    break;
                case 2:
                    DisplayGpu_Selected.Text = GpuName2;
                    user.DataName = GpuName2;
                    userDataName = GpuName2;
                    break;
                case 3:
                    DisplayGpu_Selected.Text = GpuName3;
                    user.DataName = GpuName3;
                    userDataName = GpuName3;
                    break;
                default:
                    break;
            }

            USER_Set();
            GpuMenu.Visibility = Visibility.Hidden;
        }


        #endregion

        /// <summary>
        /// Effect_Now is the selected effect number: 1–17 have styles, and 18 is the off button's
        /// radio. Effect_Off is 1 for lighting off and 0 for on. Packets, radio clicks,
        /// M7LightingSet and the two test buttons all write them.
        /// </summary>
        byte Effect_Now = 0x01;
        byte Effect_Off = 0x00;

        /// <summary>
        /// 燈效 RadioButton Click
        /// </summary>
        private void RadioButtonEffectM7_Click(object sender, RoutedEventArgs e)
        {

            // Tag 0x12 (18) is the off button. It sets Effect_Off but keeps Effect_Now, so the
            // previous effect returns when lighting is turned on again. Any other tag turns
            // lighting on with that effect. Only the controls change here; M7LightingSet writes to
            // the device.
            var rb = (RadioButton)sender;
            int i = Convert.ToByte(rb.Tag);
            if (i == 0x12) { Effect_Off = 0x01; } else { Effect_Off = 0; }
            if (i != 0x12) Effect_Now = Convert.ToByte(i);

            EffectM7_Set();
        }




        /// <summary>
        /// 燈效 RadioButton Set
        /// </summary>
        public void EffectM7_Set()
        {
            // When lighting is on, the colour, brightness and speed panels are shown first. The
            // switch then ticks the effect's radio button and copies its style into the working
            // values. Effect 1 hides speed, and effects 3, 15, 16 and 17 leave only colour block
            // 7. Effect 18 keeps the previous working values. Unknown numbers show effect 1's
            // style without changing Effect_Now.
            Console.WriteLine(string.Format("M7  Effect_Now {0} EffectOff {1}", Effect_Now, Effect_Off));


            
            if (Effect_Off == 0)
            {
                M7LightingColor.Visibility = Visibility.Visible;

                M7LightingBrightness.Visibility = Visibility.Visible;

                Speed_Vis(true);
                Color_Vis(0);
            }


            switch (Effect_Now)
            {
                case 1:
                    this.RadioButtonEffectM7_1.IsChecked = true;
                    Color_Now = effectStyle_01.Co; Brightnes_Now = effectStyle_01.Br; Speed_Now = effectStyle_01.Sp;
                    Speed_Vis(false);
                    break;
                case 2:
                    this.RadioButtonEffectM7_2.IsChecked = true;
                    Color_Now = effectStyle_02.Co; Brightnes_Now = effectStyle_02.Br; Speed_Now = effectStyle_02.Sp;
                    break;
                case 3:
                    this.RadioButtonEffectM7_3.IsChecked = true;
                    Color_Now = effectStyle_03.Co; Brightnes_Now = effectStyle_03.Br; Speed_Now = effectStyle_03.Sp;
                    Color_Vis(7);
                    break;
                case 4:
                    this.RadioButtonEffectM7_4.IsChecked = true;
                    Color_Now = effectStyle_04.Co; Brightnes_Now = effectStyle_04.Br; Speed_Now = effectStyle_04.Sp;
                    break;
                case 5:
                    this.RadioButtonEffectM7_5.IsChecked = true;
                    Color_Now = effectStyle_05.Co; Brightnes_Now = effectStyle_05.Br; Speed_Now = effectStyle_05.Sp;
                    break;
                case 6:
                    this.RadioButtonEffectM7_6.IsChecked = true;
                    Color_Now = effectStyle_06.Co; Brightnes_Now = effectStyle_06.Br; Speed_Now = effectStyle_06.Sp;
                    break;
                case 7:
                    this.RadioButtonEffectM7_7.IsChecked = true;
                    Color_Now = effectStyle_07.Co; Brightnes_Now = effectStyle_07.Br; Speed_Now = effectStyle_07.Sp;
                    break;
                case 8:
                    this.RadioButtonEffectM7_8.IsChecked = true;
                    Color_Now = effectStyle_08.Co; Brightnes_Now = effectStyle_08.Br; Speed_Now = effectStyle_08.Sp;
                    break;
                case 9:
                    this.RadioButtonEffectM7_9.IsChecked = true;
                    Color_Now = effectStyle_09.Co; Brightnes_Now = effectStyle_09.Br; Speed_Now = effectStyle_09.Sp;
                    break;
                case 10:
                    this.RadioButtonEffectM7_10.IsChecked = true;
                    Color_Now = effectStyle_10.Co; Brightnes_Now = effectStyle_10.Br; Speed_Now = effectStyle_10.Sp;
                    break;
                case 11:
                    this.RadioButtonEffectM7_11.IsChecked = true;
                    Color_Now = effectStyle_11.Co; Brightnes_Now = effectStyle_11.Br; Speed_Now = effectStyle_11.Sp;
                    break;
                case 12:
                    this.RadioButtonEffectM7_12.IsChecked = true;
                    Color_Now = effectStyle_12.Co; Brightnes_Now = effectStyle_12.Br; Speed_Now = effectStyle_12.Sp;
                    break;
                case 13:
                    this.RadioButtonEffectM7_13.IsChecked = true;
                    Color_Now = effectStyle_13.Co; Brightnes_Now = effectStyle_13.Br; Speed_Now = effectStyle_13.Sp;
                    break;
                case 14:
                    this.RadioButtonEffectM7_14.IsChecked = true;
                    Color_Now = effectStyle_14.Co; Brightnes_Now = effectStyle_14.Br; Speed_Now = effectStyle_14.Sp;
                    break;
                case 15:
                    this.RadioButtonEffectM7_15.IsChecked = true;
                    Color_Now = effectStyle_15.Co; Brightnes_Now = effectStyle_15.Br; Speed_Now = effectStyle_15.Sp;
                    Color_Vis(7);
                    break;
                case 16:
                    this.RadioButtonEffectM7_16.IsChecked = true;
                    Color_Now = effectStyle_16.Co; Brightnes_Now = effectStyle_16.Br; Speed_Now = effectStyle_16.Sp;
                    Color_Vis(7);
                    break;
                case 17:
                    this.RadioButtonEffectM7_17.IsChecked = true;
                    Color_Now = effectStyle_17.Co; Brightnes_Now = effectStyle_17.Br; Speed_Now = effectStyle_17.Sp;
                    Color_Vis(7);
                    break;
                case 18:
                    this.RadioButtonEffectM7_18.IsChecked = true;

                    break;
                default:
                    this.RadioButtonEffectM7_1.IsChecked = true;
                    Color_Now = effectStyle_01.Co; Brightnes_Now = effectStyle_01.Br; Speed_Now = effectStyle_01.Sp;
                    break;
            }
            // An argument of 7 shows only block 7 and 0 shows all eight; any other argument
            // changes nothing. C# allows local functions to be declared after their first use.
            void Color_Vis( int vis)
            {
                if (vis == 7)
                {
                    ColorBlock_7.Visibility = Visibility.Visible;
                    ColorBlock_6.Visibility = Visibility.Hidden;
                    ColorBlock_5.Visibility = Visibility.Hidden;
                    ColorBlock_4.Visibility = Visibility.Hidden;
                    ColorBlock_3.Visibility = Visibility.Hidden;
                    ColorBlock_2.Visibility = Visibility.Hidden;
                    ColorBlock_1.Visibility = Visibility.Hidden;
                    ColorBlock_0.Visibility = Visibility.Hidden;
                }
                if (vis == 0)
                {
                    ColorBlock_7.Visibility = Visibility.Visible;
                    ColorBlock_6.Visibility = Visibility.Visible;
                    ColorBlock_5.Visibility = Visibility.Visible;
                    ColorBlock_4.Visibility = Visibility.Visible;
                    ColorBlock_3.Visibility = Visibility.Visible;
                    ColorBlock_2.Visibility = Visibility.Visible;
                    ColorBlock_1.Visibility = Visibility.Visible;
                    ColorBlock_0.Visibility = Visibility.Visible;
                }
            }
            void Speed_Vis(bool vis)
            {
                M7LightingSpeed.Visibility = (vis == true ? Visibility.Visible : Visibility.Hidden);
            }

            // Setting a slider's Value raises ValueChanged when the value moves, which writes back
            // into EffectFind()'s style. The working values were just copied from that style, so
            // the same numbers go back, unless the speed is not one of the four steps. Speed_Now
            // 0, for example, puts the slider at position 3, and that handler then stores 0x40 in
            // the style and in Speed_Now.
            ColorBlock_Set();
            Brightnes_Set();
            Speed_Set();

            // Runs after the switch, so for lighting off it overrides the effect radio button the
            // switch ticked and hides all three panels.
            if (Effect_Off == 1)
            {
                M7LightingColor.Visibility = Visibility.Hidden;

                M7LightingBrightness.Visibility = Visibility.Hidden;
                M7LightingSpeed.Visibility = Visibility.Hidden;


                this.RadioButtonEffectM7_18.IsChecked = true;

            }
            // Sets DataB and BatteryB back to true after the bubble packet branches cleared them.
            DataB = true;
            BatteryB = true;
        }

        /// <summary>
        /// Maps Effect_Now 1–17 to its style; 0, 18 and higher return style 1, so edits made while
        /// the off button is selected land in style 1. It returns the stored object itself, so
        /// callers that assign to it change the saved style.
        /// </summary>
        EffectStyle EffectFind()
        {

            Console.WriteLine(" EffectFind ");

            switch (Effect_Now)
            {
                case 1:
                    Console.WriteLine(" effectStyle_01 ");
                    return effectStyle_01;
                case 2:
                    Console.WriteLine(" effectStyle_02 ");

                    return effectStyle_02;
                case 3:
                    Console.WriteLine(" effectStyle_03 ");

                    return effectStyle_03;
                case 4:
                    Console.WriteLine(" effectStyle_04 ");

                    return effectStyle_04;
                case 5:
                    Console.WriteLine(" effectStyle_05 ");

                    return effectStyle_05;
                case 6:
                    Console.WriteLine(" effectStyle_06 ");

                    return effectStyle_06;
                case 7:
                    Console.WriteLine(" effectStyle_07 ");

                    return effectStyle_07;
                case 8:
                    Console.WriteLine(" effectStyle_08 ");

                    return effectStyle_08;
                case 9:
                    Console.WriteLine(" effectStyle_09 ");

                    return effectStyle_09;
                case 10:
                    Console.WriteLine(" effectStyle_10 ");

                    return effectStyle_10;
                case 11:
                    Console.WriteLine(" effectStyle_11 ");

                    return effectStyle_11;
                case 12:
                    Console.WriteLine(" effectStyle_12 ");

                    return effectStyle_12;
                case 13:
                    Console.WriteLine(" effectStyle_13 ");

                    return effectStyle_13;
                case 14:
                    Console.WriteLine(" effectStyle_14 ");

                    return effectStyle_14;
                case 15:
                    Console.WriteLine(" effectStyle_15 ");

                    return effectStyle_15;
                case 16:
                    Console.WriteLine(" effectStyle_16 ");

                    return effectStyle_16;
                case 17:
                    Console.WriteLine(" effectStyle_17 ");

                    return effectStyle_17;
                default:
                    Console.WriteLine(" default 01 ");
                    return effectStyle_01;
            }
        }
        /// <summary>
        /// 顏色 RadioButton Click
        /// </summary>
        private void RadioButtonColorBlock_Click(object sender, RoutedEventArgs e)
        {
            // Changes only the style's Co. Color_Now follows the next time EffectM7_Set copies the
            // style, which M7LightingSet(1) does before sending.
            var rb = (RadioButton)sender;
            Byte i = Convert.ToByte(rb.Tag);

            EffectFind().Co = i;



        }


        /// <summary>
        /// 顏色 RadioButton Set
        /// </summary>
        public void ColorBlock_Set()
        {
            // Values above 7 tick block 7, the same block as the default colour.
            switch (Color_Now)
            {
                case 0:
                    this.ColorBlock_0.IsChecked = true;
                    break;
                case 1:
                    this.ColorBlock_1.IsChecked = true; break;
                case 2:
                    this.ColorBlock_2.IsChecked = true; break;
                case 3:
                    this.ColorBlock_3.IsChecked = true; break;
                case 4:
                    this.ColorBlock_4.IsChecked = true; break;
                case 5:
                    this.ColorBlock_5.IsChecked = true; break;
                case 6:
                    this.ColorBlock_6.IsChecked = true; break;
                case 7:
                    this.ColorBlock_7.IsChecked = true; break;
                default:
                    this.ColorBlock_7.IsChecked = true;
                    break;
            }

        }



        /// <summary>
        /// 亮度 RadioButton Click
        /// </summary>
        private void M7BrightnessSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Convert.ToByte(double) rounds to the nearest integer with halves to even (2.5 gives
            // 2, 2.6 gives 3) and throws OverflowException outside 0–255. Brightnes_Now is not
            // changed here; it follows the style on the next EffectM7_Set.
            Console.WriteLine(string.Format(" M7BrightnessSlider_ValueChanged {0}", Convert.ToByte(((Slider)sender).Value)));
            EffectFind().Br = Convert.ToByte(((Slider)sender).Value);
        }

        /// <summary>
        /// 亮度 RadioButton Set
        /// </summary>
        public void Brightnes_Set()
        {
            // Raises M7BrightnessSlider_ValueChanged when the value differs, which writes the
            // value back into the current style.
            M7BrightnessSlider.Value = Brightnes_Now;
        }

        /// <summary>
        /// 速度 RadioButton Click
        /// </summary>
        private void M7SpeedSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Slider positions 0–3 map to 0x10, 0x20, 0x30 and 0x40, the high-nibble form that
            // EffectStyle.Sp and the packets use; any other position keeps 0x40. Unlike the colour
            // and brightness handlers, this one also updates the working value Speed_Now.
            byte Speed = 0x40;
            byte s = Convert.ToByte(((Slider)sender).Value);
            switch (s)
            {
                case 0:
                    Speed = 0x10;
                    break;
                case 1:
                    Speed = 0x20;
                    break;
                case 2:
                    Speed = 0x30;
                    break;
                case 3:
                    Speed = 0x40;
                    break;
                default:
                    break;
            }
            Console.WriteLine(string.Format(" M7SpeedSlider_ValueChanged {0} {1}", s, Speed));
            EffectFind().Sp = Speed;
            Speed_Now = Speed;
        }


        /// <summary>
        /// 速度 RadioButton Set
        /// </summary>
        public void Speed_Set()
        {
            // The inverse of the slider mapping; speeds other than the four steps show as position
            // 3.
            int s = 3;
            switch (Speed_Now)
            {
                case 0x10:
                    s = 0;
                    break;
                case 0x20:
                    s = 1;
                    break;
                case 0x30:
                    s = 2;
                    break;
                case 0x40:
                    s = 3;
                    break;
                default:
                    break;
            }
            M7SpeedSlider.Value = s;
        }

        /// <summary>
        /// 快速套用
        /// </summary>
        private void M7SetBorder_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // The border's Tag picks the action in M7LightingSet: 1 applies the current style and
            // 2 the preset.
            M7LightingSet(Convert.ToInt32(((System.Windows.Controls.Border)sender).Tag));
        }

        /// <summary>
        /// An argument of 1 refreshes the working values from the current style and then sends
        /// them. 2 loads the preset of effect 11 at brightness 3, speed 0x10 and colour 7 into
        /// style 11, turns lighting on, refreshes and sends. Other values send the working values
        /// unchanged. Both wrappers receive the same arguments, with 0 and 10 in the trailing
        /// positions.
        /// </summary>
        public void M7LightingSet(int i)
        {
            if (i == 1)
            {
                EffectM7_Set();
            }

            if (i == 2)
            {
                Effect_Now = 11;
                this.effectStyle_11.Br = 3;
                this.effectStyle_11.Sp = 16;
                this.effectStyle_11.Co = 7;
                Effect_Off = 0;
                
                EffectM7_Set();
                this.RadioButtonEffectM7_11.IsChecked = true;
            }
            if (HID == 1)
            {
                hIDB541.LightingEffect(Effect_Now, Brightnes_Now, Speed_Now, Color_Now, 0, Effect_Off, 10);

            }

            if (HID == 2)
            {
                hIDB542.LightingEffect(Effect_Now, Brightnes_Now, Speed_Now, Color_Now, 0, Effect_Off, 10);

            }

            Console.WriteLine(string.Format("M7LightingSet  {0} {1} {2} {3}", Effect_Now, Brightnes_Now, Speed_Now, Color_Now));
        }


        #endregion

        /// <summary>
        /// Asks the device for its lighting state again through API_INIT.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            API_INIT();

        }

        /// <summary>
        /// Sets the working values directly and sends effect 1 at brightness 3, with speed, colour
        /// and the trailing arguments all 0. Styles and controls are left alone, so the next
        /// EffectM7_Set replaces these working values.
        /// </summary>
        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            Effect_Now = 1;
            Brightnes_Now = 3;
            Speed_Now = 0;
            Color_Now = 0;
            if (HID == 1)
            {
                hIDB541.LightingEffect(Effect_Now, Brightnes_Now, Speed_Now, Color_Now, 0, 0, 0);

            }

            if (HID == 2)
            {
                hIDB542.LightingEffect(Effect_Now, Brightnes_Now, Speed_Now, Color_Now, 0, 0, 0);

            }
        }

        /// <summary>
        /// Same as Button_Click_1, but sends effect 2.
        /// </summary>
        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
            Effect_Now = 2;
            Brightnes_Now = 3;
            Speed_Now = 0;
            Color_Now = 0;
            if (HID == 1)
            {
                hIDB541.LightingEffect(Effect_Now, Brightnes_Now, Speed_Now, Color_Now, 0, 0, 0);

            }

            if (HID == 2)
            {
                hIDB542.LightingEffect(Effect_Now, Brightnes_Now, Speed_Now, Color_Now, 0, 0, 0);

            }
        }
    }
}
