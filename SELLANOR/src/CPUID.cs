/*
 * Polls hardware sensors through one of two native SDK wrappers and keeps the latest readings in
 * public SENSOR fields and lists. Init chooses a path: path 1 uses the static pSDK, and path 2
 * creates pSDK2 with an optional extract path. Each path initializes its SDK on a background
 * thread, lists the devices into ListDevice and cpuidDevices, and sends each device by class to a
 * setup method that fills sensor descriptors, then calls Start. Start launches a loop that
 * refreshes the SDK, waits InforDelay milliseconds, rereads every descriptor, rebuilds raw
 * per-device snapshots, publishes new fan lists and calls hookup after each pass until bRunThread
 * is cleared. A SENSOR_Tmp scratch struct travels by ref through every reader so the SDK's out
 * values land in one place.
 */
using GallaRo;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using System.Windows;
using SELLANOR.CpuId;

/// <summary>
/// Instances share the static SDK objects pSDK and pSDK2, but each instance keeps its own
/// descriptors, lists, error fields and loop flag.
/// </summary>
public class CPUID
{
    /// <summary>
    /// Raised with 1 by Start right after a polling thread is launched, and with -1 when path-1
    /// initialization ends with a nonzero error_code; HookNo records the last value sent and is
    /// reset to 0 when path-1 init begins.
    /// </summary>
    public delegate void Hook(int i);
    public Hook hook;
    public int HookNo = 0;

    /// <summary>
    /// Called with 1 at the end of every polling pass, after all readings and fan lists for that
    /// pass are in place, so a subscriber can read them all at once; it runs on the polling loop's
    /// background thread, not on the thread that called Start.
    /// </summary>
    public delegate void HookUp(int i);
    public HookUp hookup;

    /// <summary>
    /// Set only by Init(2); when it is non-empty, Thread_CPUIDxInit_2 passes it to
    /// pSDK2.SetExtractPath before Init2.
    /// </summary>
    private string SetPath = "";

    /// <summary>
    /// Wait in milliseconds between RefreshInformation and the reads of each pass, so with 250 one
    /// pass takes at least a quarter second plus the time spent reading.
    /// </summary>
    private int InforDelay = 250;

    /// <summary>
    /// error_code and extended_error_code are filled by ref from the SDK Init calls and decide
    /// which message the error mappers build; dll_version is filled only after a successful init.
    /// </summary>
    public int error_code, extended_error_code,dll_version;
    private string error_message = "";

    /// <summary>
    /// Updated by CPUID_C whenever any sensor of any device is named exactly "Global" or "GPU"; the
    /// last match in a pass wins, and the GPU name-search readers copy the stored names into GPU
    /// descriptors.
    /// </summary>
    public float getGlobalVal;
    public float getGpuVal;
    public string getGlobalStr = "";
    public string getGpuStr = "";

    //buildList
    List<DEVICE> ListDevice = new List<DEVICE>();

    /// <summary>
    /// Single motherboard and CPU descriptors whose coordinates MB and CPU (or their II forms) fill
    /// in while the lists are built; if no device of that class exists they keep their default zero
    /// coordinates and are still read every pass.
    /// </summary>
    public SENSOR sENSORmbTEM = new SENSOR();                   //主機板
    public SENSOR2 sENSORmbTEM_ALL = new SENSOR2();             //主機板
    public SENSOR sENSORmbUTI = new SENSOR();                   //主機板

    public SENSOR sENSORcpuTEM = new SENSOR();                  //CPU
    public SENSOR sENSORcpuUTI = new SENSOR();                  //CPU
    public SENSOR sENSORcpuCLO = new SENSOR();                  //CPU
    public SENSOR sENSORcpuPOW = new SENSOR();                  //CPU
    public SENSOR sENSORcpuVOL = new SENSOR();                  //CPU
    public SENSOR2 sENSORcpuCLO2 = new SENSOR2();               //CPU
    public SENSOR2 sENSORcpuVOL2 = new SENSOR2();               //CPU

    /// <summary>
    /// Each graphics device adds exactly one entry to each of these six lists in ListDevice order,
    /// so the same position across the TEM, UTI, CLO, VOL, POW and CLO2 lists refers to the same
    /// device.
    /// </summary>
    public List<SENSOR> ListSensorGpuTEM = new List<SENSOR>();  //顯卡
    public List<SENSOR> ListSensorGpuUTI = new List<SENSOR>();  //顯卡
    public List<SENSOR> ListSensorGpuPOW = new List<SENSOR>();  //顯卡
    public List<SENSOR> ListSensorGpuCLO = new List<SENSOR>();  //顯卡
    public List<SENSOR> ListSensorGpuVOL = new List<SENSOR>();  //顯卡
    public List<SENSOR2> ListSensorGpuCLO2 = new List<SENSOR2>();  //顯卡

    /// <summary>
    /// HDD and HDDII add one entry to each of these four lists per drive, so the four lists stay
    /// aligned by position.
    /// </summary>
    public List<SENSOR> ListSensorDriveTEM = new List<SENSOR>();//硬碟
    public List<SENSOR> ListSensorDriveUTI = new List<SENSOR>();//硬碟
    public List<SENSOR2> ListSensorDriveTEM2 = new List<SENSOR2>();//硬碟
    public List<SENSOR2> ListSensorDriveUTI2 = new List<SENSOR2>();//硬碟

    /// <summary>
    /// One entry per memory device; each pass refreshes only the first entry that gives a valid
    /// reading, and later entries keep their old values.
    /// </summary>
    public List<SENSOR> ListSensorMemoryTEM = new List<SENSOR>();//記憶體


    /// <summary>
    /// ListSensorFan and ListSensorFanPWM are swapped for newly built list objects at the end of
    /// every pass rather than edited, so a reader holding an earlier reference keeps a consistent
    /// snapshot; ListSensorFanMax is pointed at GListSensorFanMax each pass.
    /// </summary>
    public List<SENSOR> ListSensorFan = new List<SENSOR>();     //風扇
    public List<SENSOR> ListSensorFanPWM = new List<SENSOR>();     //風扇
    public List<SENSOR> ListSensorFanMax = new List<SENSOR>();     //風扇

    public List<SENSOR> GListSensorFanMax = new List<SENSOR>();     //風扇

    /// <summary>
    /// Static and created with the class, so every CPUID instance uses the same SDK object, and
    /// Close on any instance closes and disposes it for all; pSDK2 is also static but is created
    /// only when Thread_CPUIDxInit_2 finds it null.
    /// </summary>
    public static CPUIDSDK pSDK = new CPUIDSDK();
    /// <summary>
    /// Flips to 1 after the first completed pass so the start message prints once per instance.
    /// </summary>
    private int nCPUIDStartSuccess = 0;
    public static CPUIDSDK_II pSDK2;

    /// <summary>
    /// Unit string copied into every temperature descriptor when the lists are built.
    /// </summary>
    private string Temperature = "°C";
    private string Temperature_C = "°C";
    private string Temperature_F = "°F";
    private int TemperatureV;

    /// <summary>
    /// Thread that runs UpdateFunc for path 2 once Init2 succeeds.
    /// </summary>
    Thread UpdateThread;

    private int NumberOfDevices, device_index;

    /// <summary>
    /// Count of automatic re-inits left after a path-1 failure; starting at 1,
    /// CPUID_CSharp_ErrorCode calls Init(1) again at most once per instance. The parameters named i
    /// in Init and Start hide this field inside those methods.
    /// </summary>
    int i = 1;

    /// <summary>
    /// Returns at once and reports through hook: 1 starts path-1 init, 2 stores s and starts path-2
    /// init, and any other value does nothing.
    /// </summary>
    public void Init(int i = 1, string s = "")
    {
        if (i == 1)
        {
            new Thread(new ThreadStart(Thread_CPUIDxInit)) { Name = "Thread_CPUIDxInit" }.Start(); //顯示資訊
        }
        if (i == 2)
        {
            // Stored before the thread starts so the init thread reads the new path.
            SetPath = s;
            new Thread(new ThreadStart(Thread_CPUIDxInit_2)) { Name = "Thread_CPUIDxInit_2" }.Start(); //顯示資訊
        }
    }

    /// <summary>
    /// 1 starts the pSDK loop and 2 starts the pSDK2 loop; any other value does nothing and raises
    /// no hook.
    /// </summary>
    public void Start(int i = 1)
    {
        if (i == 1)
        {
            // Set before the thread starts; the do-while runs one pass whatever the flag, and the
            // flag decides whether it goes on.
            bRunThread = true;
            new Thread(new ThreadStart(Thread_CPUIDxStart)) { Name = "Thread_CPUIDxStart" }.Start(); //顯示資訊
            if (hook != null)
            {
                // Raised on the caller's thread right after launch, before the first pass has
                // finished, so readings can still hold zeros when a subscriber hears 1.
                hook(1); //回傳給主程式
                HookNo = 1;
            }
        }
        if (i == 2)
        {
            bRunThread = true;
            // The path-2 loop thread uses the same thread name as path 1.
            new Thread(new ThreadStart(Thread_CPUIDxStart_2)) { Name = "Thread_CPUIDxStart" }.Start(); //顯示資訊
            if (hook != null)
            {
                hook(1); //回傳給主程式
                HookNo = 1;
            }
        }
    }

    /// <summary>
    /// pSDK is static, so closing it here affects every CPUID instance. For either SDK the loop flag
    /// is cleared before Close so that no new pass starts on a closed SDK.
    /// </summary>
    public void Close()
    {
        if (pSDK != null)
        {
            bRunThread = false;
            pSDK.Close();
            pSDK.Dispose();
        }
        if (pSDK2 != null)
        {
            // pSDK2 is closed but not set to null, so a later Init(2) reuses this object and calls
            // CreateInstance on it again.
            bRunThread = false;
            pSDK2.Close();
        }
    }

    /// <summary>
    /// Builds error_message from error_code. Code 1 is split by extended_error_code (1, 2, or any
    /// other value shown as a number), 2 appends the extended code, 4 and 8 have fixed texts, and
    /// any other code is shown in hex, so 16 gives "Error code 0x10". Then the method logs, stops
    /// polling, closes the shared SDK and may start one more init.
    /// </summary>
    public void CPUID_CSharp_ErrorCode()
    {
        switch ((uint)error_code)
        {
            case 1:
                switch ((uint)extended_error_code)
                {
                    case 1:
                        error_message = ("You are running a trial version of the DLL SDK. In order to make it work, please run CPU-Z at the same time.");
                        break;
                    case 2: error_message = ("Evaluation version has expired."); break;
                    default: error_message = ("Eval version error " + extended_error_code); break;
                }
                break;
            case 2:
                error_message = ("Driver error " + extended_error_code);
                break;
            case 4:
                error_message = ("Virtual machine detected.");
                break;
            case 8:
                error_message = ("SDK mutex locked.");
                break;
            default:
                error_message = ("Error code 0x" + error_code.ToString("X"));
                break;
        }

        Log.Error(OEMManager.Current.APP_NAME + ": Initialize CPUID SDK Fails :" + error_message);
        // CloseWork clears the loop flag first so a running loop stops at its next end-of-pass
        // check; Close then closes and disposes the static pSDK, with a one-second pause before
        // and after.
        CloseWork();
        Thread.Sleep(1000);
        Close();
        Thread.Sleep(1000);

        // Init(1) starts a new thread and returns at once, so the retry runs while the failing
        // init thread goes on to raise hook(-1); a subscriber can get -1 and later 1 from the
        // retry's Start.
        if (i > 0)
        {
            Log.Info(OEMManager.Current.APP_NAME + ": CPUID Init2");
            Init(1);
            i--;
        }
    }

    /// <summary>
    /// Runs on its own thread, but after the first await the rest continues on a thread-pool
    /// thread. CreateInstance failure is only logged, and Init is still tried. Success is judged
    /// only by error_code as the last Init call left it, not by Init's return value.
    /// </summary>
    private async void Thread_CPUIDxInit()
    {
        //打開計數器>>預設顯示為打開
        await Task.Delay(10);
        // Cleared so a subscriber reading HookNo sees no stale result while init is in progress.
        HookNo = 0;

        Console.WriteLine(OEMManager.Current.APP_NAME + ": CPUID Init()!!");

        if (pSDK.CreateInstance() == false)
        {
            Log.Error(OEMManager.Current.APP_NAME + ": CPUIDxInit CreateInstance Fails");
        }

        //程式路徑
        string BaseDirectory = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
        // Up to three Init attempts in total: this one plus maxRetries more. Sleeps happen only
        // between retries, so when all attempts fail the wait is 2000 ms once: attempt 1 fails and
        // sleeps, attempt 2 fails and goes straight to the final message.
        if (!pSDK.Init(BaseDirectory, "cpuidsdk64.dll",
            2147483647u,
            ref error_code,
            ref extended_error_code))
        {
            // 重試機制
            int maxRetries = 2;
            int retryDelayMs = 2000; // 重試間隔 2 秒

            for (int attempt = 1; attempt <= maxRetries; attempt++)
            {
                Console.WriteLine($"{OEMManager.Current.APP_NAME}: Attempting to initialize CPUID SDK, attempt {attempt}....");
                if (pSDK.Init(BaseDirectory, "cpuidsdk64.dll",
            2147483647u,
            ref error_code,
            ref extended_error_code))
                {
                    Console.WriteLine($"{OEMManager.Current.APP_NAME}: CPUID SDK Initialization successful！");
                    break;
                }
                else
                {
                    Console.WriteLine($"{OEMManager.Current.APP_NAME}: CPUID SDK Initialization failed, error code：{error_code}，Extended error code：{extended_error_code}");
                    // The last attempt skips the sleep because no attempt follows it.
                    if (attempt < maxRetries)
                    {
                        Console.WriteLine($"{OEMManager.Current.APP_NAME}: Waiting {retryDelayMs / 1000} seconds before retrying....");
                        Thread.Sleep(retryDelayMs);
                    }
                    else
                    {
                        Console.WriteLine($"{OEMManager.Current.APP_NAME}: All retry attempts failed. Please check the CPUID SDK settings.！");
                    }
                }
            }
        }

        // Also true when the first Init failed but a retry succeeded, as long as that retry left
        // error_code at 0.
        bool CPUID_OK = (error_code == 0) ? true : false;
        if (!CPUID_OK)
        {
            Log.Error(OEMManager.Current.APP_NAME + ": Initialize CPUID SDK Fails");
            // This call closes the SDK and may already start a new init before hook(-1) below is
            // raised.
            CPUID_CSharp_ErrorCode();
            Console.WriteLine(OEMManager.Current.APP_NAME + ": CPUID_CSharp_ErrorCode " + 0, error_message);

            //顯示變化----------
            if (hook != null)
            {
                hook(-1); //回傳給主程式
                HookNo = -1;
            }
        }

        if (CPUID_OK)
        {
            // Must be created before BuildListCSharps, which appends one cpuidDevice per device;
            // the field is null until one of the init paths sets it. RefreshInformation runs
            // before the device list is built, and both list builders run before Start because the
            // loop reads the descriptors they fill.
            cpuidDevices = new List<cpuidDevice>();

            pSDK.GetDllVersion(ref dll_version);

            //刷新感測器
            pSDK.RefreshInformation();

            //建立設備列表
            BuildListCSharps();

            //創建輸出列表
            BuildListCSharp();

            //打開計數器>>可讀資訊
            Start();
        }
    }

    #region 原始資料讀取輸出
    /// <summary>
    /// Raw per-device snapshot, filled with index, class and name by the list builders; CPUID_C
    /// clears and refills each device's ss on every pass.
    /// </summary>
    List<cpuidDevice> cpuidDevices;

    /// <summary>
    /// One SDK device with its readings grouped by sensor class in ss.
    /// </summary>
    public class cpuidDevice
    {
        public cpuidDevice()
        {
            //創建空間
            ss = new List<cpuidSensors>();
        }
        public int dIndex { get; set; }         //設備索引
        public uint dClass { get; set; }        //設備名稱class
        public string dName { get; set; }       //設備名稱
        public List<cpuidSensors> ss { get; set; }
    }

    /// <summary>
    /// One sensor class of one device. sToTal is the count the SDK reports, while sv holds only
    /// readings above the -MAX_FLOAT sentinel, so sv.Count can be smaller than sToTal.
    /// </summary>
    public class cpuidSensors
    {
        public cpuidSensors()
        {
            //創建空間
            sv = new List<cpuidSensorValue>();
        }
        public int sToTal { get; set; }         //數量
        public int sClass { get; set; }         //感測器class
        public string sClassString { get; set; }//感測器class string
        public List<cpuidSensorValue> sv { get; set; }
    }

    /// <summary>
    /// One reading copied from GetSensorInfos; sIndex is the sensor's position within its class on
    /// that device.
    /// </summary>
    public class cpuidSensorValue
    {
        public int sIndex { get; set; }         //感測器索引
        public int sensor_id { get; set; }
        public string sensorName { get; set; }  //感測器名稱
        public float iValue { get; set; }
        public float fValue { get; set; }
        public float fMinValue { get; set; }
        public float fMaxValue { get; set; }
    }

    /// <summary>
    /// Only clears the loop flag, leaving the SDK open; the loop finishes its current pass,
    /// including hookup, before it exits.
    /// </summary>
    public void CloseWork()
    {
        bRunThread = false;
    }

    /// <summary>
    /// Rebuilds one device's ss with one cpuidSensors per class for the 17 classes below, even when
    /// a class has no sensors. For example, a device with 3 temperature sensors, one of which reads
    /// at the sentinel, gets sToTal 3 and two sv entries. It is run for every device on every pass,
    /// and it also updates the Global and GPU name and value fields.
    /// </summary>
    public void CPUID_C(cpuidDevice cpuidDevice)
    {
        int device_index = cpuidDevice.dIndex;
        // Local function that captures device_index and cpuidDevice, so each call only needs the
        // class label and code.
        void CPUID_Cc(string s,int SEN)
        {
            // Locals reused for every sensor in the class; a failed GetSensorInfos skips the
            // sensor, so whatever the previous sensor wrote is never stored.
            int sensor_id = 0, ivalue = 0;
            float fvalue = 0f, fMinValue = 0f, fMaxValue = 0f;
            string sensorname = "";

            int NuSen = pSDK.GetNumberOfSensors(device_index, SEN);
            cpuidSensors v = new cpuidSensors();

            v.sToTal = NuSen;
            v.sClassString = s;
            v.sClass = SEN;

            cpuidDevice.ss.Add(v); //class

            for (int i = 0; i < NuSen; i++)
            {
                if (pSDK.GetSensorInfos(
                   device_index,
                   i,
                   SEN,
                   ref sensor_id,
                   ref sensorname,
                   ref ivalue,
                   ref fvalue,
                   ref fMinValue,
                   ref fMaxValue))
                {
                    // Readings at or below -MAX_FLOAT are treated as no value and left out of sv.
                    if (fvalue > -CPUIDSDK.MAX_FLOAT)
                    {
                        // The match is exact and case-sensitive, and it fires for a sensor of any
                        // device and any class, not only graphics devices.
                        if (sensorname == "Global")
                        {
                            getGlobalStr = sensorname;
                            getGlobalVal = fvalue;
                        }
                        if (sensorname == "GPU")
                        {
                            getGpuStr = sensorname;
                            getGpuVal = fvalue;
                        }

                        cpuidSensorValue svv = new cpuidSensorValue();
                        svv.sIndex = i;
                        svv.sensor_id = sensor_id;
                        svv.sensorName = sensorname;
                        svv.iValue = ivalue;
                        svv.fValue = fvalue;
                        svv.fMinValue = fMinValue;
                        svv.fMaxValue = fMaxValue;
                        v.sv.Add(svv);//value
                    }
                }
            }
        }

        // Cleared first so that after the calls below ss holds exactly these 17 entries in this
        // order.
        cpuidDevice.ss.Clear();

        // The class codes are the multiples of 4096 from 4096 to 69632, in the same order the list
        // builders use for ListSensor_T.
        CPUID_Cc("VOLTAGE"                 , 4096);
        CPUID_Cc("TEMPERATURE"             , 8192);
        CPUID_Cc("FAN"                     , 12288);
        CPUID_Cc("CURRENT"                 , 16384);
        CPUID_Cc("POWER"                   , 20480);
        CPUID_Cc("FAN_PWM"                 , 24576);
        CPUID_Cc("PUMP_PWM"                , 28672);
        CPUID_Cc("WATER_LEVEL"             , 32768);
        CPUID_Cc("POSITION"                , 36864);
        CPUID_Cc("CAPACITY"                , 40960);
        CPUID_Cc("CASEOPEN"                , 45056);
        CPUID_Cc("LEVEL"                   , 49152);
        CPUID_Cc("COUNTER"                 , 53248);
        CPUID_Cc("UTILIZATION"             , 57344);
        CPUID_Cc("CLOCK_SPEED"             , 61440);
        CPUID_Cc("BANDWIDTH"               , 65536);
        CPUID_Cc("PERF_LIMITER"            , 69632);
    }
    #endregion

    #region 原始資料讀取輸出 執行緒------CPUIDSDK
    /// <summary>
    /// Shared by both loops; set by Start and cleared by CloseWork and Close, and checked only
    /// after a complete pass.
    /// </summary>
    bool bRunThread;
    /// <summary>
    /// Path-1 polling loop. Each pass refreshes, waits, reads the motherboard and CPU, rebuilds the
    /// raw snapshots, reads the GPUs, their fans, the drives and the memory, publishes the fan
    /// lists and calls hookup. Only the shared pSDK is used.
    /// </summary>
    private async void Thread_CPUIDxStart()
    {
        // SENSOR_Tmp is a value type, so every helper takes it by ref so that its scalar outputs
        // and the fan lists it carries stay with this one local across the pass.
        SENSOR_Tmp L = new SENSOR_Tmp();
        L.sensorname = "";

        // Fresh lists before the first pass; motherboard and GPU fan readers append to them during
        // the pass.
        L.GetListSensorFan = new List<SENSOR>();         //風扇資料清空
        L.GetListSensorFanPWM = new List<SENSOR>();         //風扇資料清空

        do
        {
            //更新最新資料
            pSDK.RefreshInformation();

            // The first await moves the rest of the loop onto thread-pool threads.
            await Task.Delay(InforDelay);

            #region 感測器更新>>LIST
            // Fixed-coordinate reads; the helper already stores the value in the descriptor and
            // returns it, so the assignment stores the same value again.
            sENSORmbTEM.Value = GetValueWorkCSharp(sENSORmbTEM, ref L);
            sENSORmbUTI.Value = GetValueWorkCSharp(sENSORmbUTI, ref L);

            // sENSORmbTEM only supplies the device index and name here; mode 0 reads the FAN class
            // into the RPM list and mode 1 reads the FAN_PWM class into the percent list.
            GetValueFanCSharpWorkCSharp(sENSORmbTEM, ref L);    //風扇轉速,並新增至List
            GetValueFanCSharpWorkCSharp(sENSORmbTEM, ref L, 1); //風扇PWM,並新增至List

            // Temperature and power take the first sensor whose lowercased name equals "package",
            // and utilization the first named "processor"; if none matches, each falls back to its
            // descriptor's fixed index.
            sENSORcpuTEM.Value = GetValueFromNameOrFirstSensorCSharpWorkCSharp(sENSORcpuTEM, "CPU", "package", ref L);
            sENSORcpuUTI.Value = GetValueFromNameOrFirstSensorCSharpWorkCSharp(sENSORcpuUTI, "CPU", "processor", ref L);
            sENSORcpuCLO.Value = GetValueWorkCSharp(sENSORcpuCLO, ref L);
            sENSORcpuPOW.Value = GetValueFromNameOrFirstSensorCSharpWorkCSharp(sENSORcpuPOW, "CPU", "package", ref L);
            sENSORcpuVOL.Value = GetValueWorkCSharp(sENSORcpuVOL, ref L);
            // These scan every sensor of the class and replace each descriptor's Lsensor with this
            // pass's valid readings.
            Get_SENSORWorkII_VALUE_LIST_WorkCSharp(sENSORcpuCLO2, ref L);
            Get_SENSORWorkII_VALUE_LIST_WorkCSharp(sENSORcpuVOL2, ref L);

            // Must run before the GPU loops, which rely on getGlobalStr and getGpuStr set here in
            // this pass.
            foreach (cpuidDevice c in cpuidDevices)
            {
                CPUID_C(c);
            }

            // The first sensor by index whose name matches any entry wins, not the first name in
            // the list: with "Hot Spot" at index 0 and "GPU" at index 1, "Hot Spot" is used.
            foreach (SENSOR a in ListSensorGpuTEM)
            {
                GetValueForGpuFanCSharpWorkCSharp(a, "GPU", new List<string> { "GPU", "Global", "Hot Spot", "[GPU]" }, ref L);
            }
            foreach (SENSOR a in ListSensorGpuUTI)
            {
                GetValueForGpuFanCSharpWorkCSharp(a, "GPU", new List<string> { "GPU", "Global", "Hot Spot", "[GPU]" }, ref L);
            }
            // Clock and voltage use the fixed index set by GPU and are reset to 0 with an empty
            // name when that read fails.
            foreach (SENSOR a in ListSensorGpuCLO)
            {
                a.Value = GetValueWorkCSharp(a, ref L);
            }
            foreach (SENSOR2 a in ListSensorGpuCLO2)
            {
                Get_SENSORWorkII_VALUE_LIST_WorkCSharp(a, ref L);
            }
            foreach (SENSOR a in ListSensorGpuVOL)
            {
                a.Value = GetValueWorkCSharp(a, ref L);
            }
            // Power accepts only "GPU" or "Core Power Supply", then falls back to fixed index 11
            // in the POWER-labelled class.
            foreach (SENSOR a in ListSensorGpuPOW)
            {
                GetValueForGpuFanCSharpWorkCSharp(a, "GPU", new List<string> { "GPU", "Core Power Supply" }, ref L);
            }
            // The temperature descriptor supplies each GPU's device index and name; these fans are
            // appended after the motherboard fans, so the published lists hold motherboard fans
            // first, then each GPU's in list order.
            foreach (SENSOR a in ListSensorGpuTEM)
            {
                GetValueFanCSharpWorkCSharp(a, ref L);    //顯卡風扇轉速,並新增至List
                GetValueFanCSharpWorkCSharp(a, ref L, 1); //顯卡風扇PWM,並新增至List
            }
            // Drive temperature and utilization use fixed indexes; the SENSOR2 lists below scan
            // every index of their class.
            foreach (SENSOR a in ListSensorDriveTEM)
            {
                a.Value = GetValueWorkCSharp(a, ref L);
            }
            foreach (SENSOR a in ListSensorDriveUTI)
            {
                a.Value = GetValueWorkCSharp(a, ref L);
            }
            foreach (SENSOR2 a in ListSensorDriveTEM2)
            {
                Get_SENSORWorkII_VALUE_LIST_WorkCSharp(a, ref L);
            }
            foreach (SENSOR2 a in ListSensorDriveUTI2)
            {
                Get_SENSORWorkII_VALUE_LIST_WorkCSharp(a, ref L);
            }

            // The return value is not used; the call updates the first valid memory descriptor in
            // place.
            GetValueCSharpWorkCSharp(ListSensorMemoryTEM, ref L);

            //風扇速度資料
            ListSensorFan = L.GetListSensorFan;
            // The lists built during this pass become public, and L then gets new lists so the
            // next pass never writes into the published ones.
            ListSensorFanPWM = L.GetListSensorFanPWM;
            ListSensorFanMax = GListSensorFanMax;

            L.GetListSensorFan = new List<SENSOR>();
            L.GetListSensorFanPWM = new List<SENSOR>();

            // Prints once, after the first full pass of either loop on this instance.
            if (nCPUIDStartSuccess == 0)
            {
                nCPUIDStartSuccess = 1;
                Console.WriteLine(OEMManager.Current.APP_NAME + ": CPUID Start Success");
            }
            #endregion

            // Called after every pass, including the last one that runs after the flag is cleared.
            if (hookup != null)
            {
                hookup(1); //回傳給主程式
            }
        } while (bRunThread);
    }
    #endregion

    #region 原始資料讀取輸出 執行緒------CPUIDSDK_II
    /// <summary>
    /// Path-2 init. pSDK2 is created only if null, CreateInstance's result is not checked, and the
    /// extract path is set only when SetPath is non-empty. Here Init2's return value decides
    /// success, unlike path 1, which looks at error_code. There is no retry and no hook(-1) on
    /// failure.
    /// </summary>
    private async void Thread_CPUIDxInit_2()
    {
        await Task.Delay(10);
        if (pSDK2 == null)
        {
            pSDK2 = new CPUIDSDK_II();
        }
        pSDK2.CreateInstance();
        if (SetPath.Length > 0)
        {
            pSDK2.SetExtractPath(SetPath);
            Console.WriteLine("SetPath: " + SetPath);
        }
        // Init2 is called once; error_code and extended_error_code come back by ref for ErrorCode.
        bool CPUID_OK = pSDK2.Init2(2147483647u, ref error_code, ref extended_error_code);
        // ErrorCode shows a modal message box whenever error_code is nonzero, whatever Init2
        // returned, and blocks this thread until it is dismissed, so UpdateThread does not start
        // before then.
        ErrorCode();

        if (CPUID_OK)
        {
            // Runs UpdateFunc on another thread, which builds the lists and starts polling.
            UpdateThread = new Thread(UpdateFunc);
            UpdateThread.Start();
        }

        // Reads the version and device count, waits one second, refreshes, then builds the lists
        // and starts the path-2 loop. cpuidDevices is created before BuildListIIs because that
        // method appends to it; NumberOfDevices is stored here while BuildListIIs asks the SDK for
        // the count again.
        async void UpdateFunc()
        {
            pSDK2.GetDllVersion(ref dll_version);
            NumberOfDevices = pSDK2.GetNumberOfDevices();

            await Task.Delay(1000);

            //刷新感測器
            pSDK2.RefreshInformation();

            cpuidDevices = new List<cpuidDevice>();

            //建立設備列表
            BuildListIIs();

            //創建輸出列表
            BuildListII();

            //打開計數器>>可讀資訊
            Start(2);
        }
    }

    /// <summary>
    /// Path-2 polling loop with the same pass order and publishing steps as the path-1 loop; its
    /// reads go through the II helpers, which call pSDK2, and its sentinel checks still use
    /// CPUIDSDK.MAX_FLOAT.
    /// </summary>
    private async void Thread_CPUIDxStart_2()
    {
        SENSOR_Tmp L = new SENSOR_Tmp();
        L.sensorname = "";

        L.GetListSensorFan = new List<SENSOR>();         //風扇資料清空
        L.GetListSensorFanPWM = new List<SENSOR>();         //風扇資料清空

        do
        {
            //更新最新資料
            pSDK2.RefreshInformation();

            await Task.Delay(InforDelay);

            #region 感測器更新>>LIST
            sENSORmbTEM.Value = GetValueWorkII(sENSORmbTEM, ref L);
            sENSORmbUTI.Value = GetValueWorkII(sENSORmbUTI, ref L);

            GetValueFanCSharpWorkII(sENSORmbTEM, ref L);    //風扇轉速,並新增至List
            GetValueFanCSharpWorkII(sENSORmbTEM, ref L, 1); //風扇PWM,並新增至List

            sENSORcpuTEM.Value = GetValueFromNameOrFirstSensorCSharpWorkII(sENSORcpuTEM, "CPU", "package", ref L);
            sENSORcpuUTI.Value = GetValueFromNameOrFirstSensorCSharpWorkII(sENSORcpuUTI, "CPU", "processor", ref L);
            sENSORcpuCLO.Value = GetValueWorkII(sENSORcpuCLO, ref L);
            sENSORcpuPOW.Value = GetValueFromNameOrFirstSensorCSharpWorkII(sENSORcpuPOW, "CPU", "package", ref L);
            sENSORcpuVOL.Value = GetValueWorkII(sENSORcpuVOL, ref L);
            Get_SENSORWorkII_VALUE_LIST_WorkII(sENSORcpuCLO2, ref L);
            Get_SENSORWorkII_VALUE_LIST_WorkII(sENSORcpuVOL2, ref L);

            foreach (cpuidDevice c in cpuidDevices)
            {
                CPUID_C(c);
            }

            // The same first-by-index name rule as in path 1 applies to GPU temperature and
            // utilization here.
            foreach (SENSOR a in ListSensorGpuTEM)
            {
                GetValueForGpuFanCSharpWorkII(a, "GPU", new List<string> { "GPU", "Global", "Hot Spot", "[GPU]" }, ref L);
            }
            foreach (SENSOR a in ListSensorGpuUTI)
            {
                GetValueForGpuFanCSharpWorkII(a, "GPU", new List<string> { "GPU", "Global", "Hot Spot", "[GPU]" }, ref L);
            }
            foreach (SENSOR a in ListSensorGpuCLO)
            {
                a.Value = GetValueWorkII(a, ref L);
            }
            foreach (SENSOR2 a in ListSensorGpuCLO2)
            {
                Get_SENSORWorkII_VALUE_LIST_WorkII(a, ref L);
            }
            foreach (SENSOR a in ListSensorGpuVOL)
            {
                a.Value = GetValueWorkII(a, ref L);
            }
            foreach (SENSOR a in ListSensorGpuPOW)
            {
                GetValueForGpuFanCSharpWorkII(a, "GPU", new List<string> { "GPU", "Core Power Supply" }, ref L);
            }
            foreach (SENSOR a in ListSensorGpuTEM)
            {
                GetValueFanCSharpWorkII(a, ref L);    //顯卡風扇轉速,並新增至List
                GetValueFanCSharpWorkII(a, ref L, 1); //顯卡風扇PWM,並新增至List
            }
            foreach (SENSOR a in ListSensorDriveTEM)
            {
                a.Value = GetValueWorkII(a, ref L);
            }
            foreach (SENSOR a in ListSensorDriveUTI)
            {
                a.Value = GetValueWorkII(a, ref L);
            }
            foreach (SENSOR2 a in ListSensorDriveTEM2)
            {
                Get_SENSORWorkII_VALUE_LIST_WorkII(a, ref L);
            }
            foreach (SENSOR2 a in ListSensorDriveUTI2)
            {
                Get_SENSORWorkII_VALUE_LIST_WorkII(a, ref L);
            }
            GetValueCSharpWorkII(ListSensorMemoryTEM, ref L);

            //風扇速度資料
            ListSensorFan = L.GetListSensorFan;
            ListSensorFanPWM = L.GetListSensorFanPWM;
            ListSensorFanMax = GListSensorFanMax;

            L.GetListSensorFan = new List<SENSOR>();
            L.GetListSensorFanPWM = new List<SENSOR>();
            if (nCPUIDStartSuccess == 0)
            {
                nCPUIDStartSuccess = 1;
                Console.WriteLine(OEMManager.Current.APP_NAME + ": CPUID Start Success");
            }
            #endregion

            if (hookup != null)
            {
                hookup(1); //回傳給主程式
            }
        } while (bRunThread);
    }

    /// <summary>
    /// 輸出失敗原因
    /// </summary>
    private void ErrorCode()
    {
        //錯誤管理
        if (error_code != 0)
        {
            // Same code-to-message mapping as CPUID_CSharp_ErrorCode, but it only shows a message
            // box; it does not log, close the SDK or retry, and it does nothing when error_code is
            // 0.
            switch ((uint)error_code)
            {
                case 1:
                    switch ((uint)extended_error_code)
                    {
                        case 1:
                            error_message = ("You are running a trial version of the DLL SDK. In order to make it work, please run CPU-Z at the same time.");
                            break;
                        case 2: error_message = ("Evaluation version has expired."); break;
                        default: error_message = ("Eval version error " + extended_error_code); break;
                    }
                    break;
                case 2:
                    error_message = ("Driver error " + extended_error_code);
                    break;
                case 4:
                    error_message = ("Virtual machine detected.");
                    break;
                case 8:
                    error_message = ("SDK mutex locked.");
                    break;
                default:
                    error_message = ("Error code 0x" + error_code.ToString("X"));
                    break;
            }
            // MessageBox.Show is modal and blocks the calling init thread until the user closes
            // it.
            MessageBox.Show(error_message, "CPUID SDK Error");
        }
    }
    #endregion

    #region 感測器暫存資料
    /// <summary>
    /// Scratch values shared by every reader in a pass. sensor_id through fMaxValue receive each
    /// GetSensorInfos call, so they hold whatever the latest call wrote. The _0, _2 and _3 groups
    /// hold the coordinates and results of the fixed-index, single-name and name-list readers; the
    /// fan lists gather one pass of fan readings.
    /// </summary>
    private struct SENSOR_Tmp
    {
        /// <summary>
        /// Used only by the list builders to walk device indexes from 0 up to the device count.
        /// </summary>
        public int NbDevices, device_index;     //設備數量、設備索引

        public int sensor_id, iValue;
        public string sensorname;   //感測器名稱
        public float fValue;        //感測器數值
        public float fMinValue;     //感測器最小數值
        public float fMaxValue;     //感測器最大數值

        public List<SENSOR> GetListSensorFan;     //風扇資料
        public List<SENSOR> GetListSensorFanPWM;     //風扇資料

        public int devIn_0, senCl_0, senIn_0;
        public bool result_0;

        public int devIn_2, senCl_2, senIn_2, NuSen_2;
        public bool result_2;

        public int devIn_3, senCl_3, NuSen_3;
        public bool result_3;
    }
    #endregion

    #region 資料結構
    /// <summary>
    /// One SDK device as seen by the list builders, later sorted by class and then index and routed
    /// by class in BuildListCSharp or BuildListII.
    /// </summary>
    public class DEVICE
    {
        public int deviceIndex { get; set; }            //設備索引
        public int deviceClassTotal { get; set; }       //同類設備序號
        public uint deviceClass { get; set; }           //設備class
        public string deviceName { get; set; }          //設備名稱
        /// <summary>
        /// The 17 SENSOR_T entries in class order, each with the sensor count the SDK reported for
        /// that class when the list was built.
        /// </summary>
        public List<SENSOR_T> ListSensor_T { get; set; }
    }

    /// <summary>
    /// A sensor class code with the number of sensors the device reports in it.
    /// </summary>
    public class SENSOR_T
    {
        public SENSOR_T()
        {
        }
        public SENSOR_T(int sensorClass, int sensorIndexTotal)
        {
            this.sensorClass = sensorClass;
            this.sensorIndexTotal = sensorIndexTotal;
        }
        public int sensorClass { get; set; }            //感測器class
        public int sensorIndexTotal { get; set; }       //感測器數量
    }

    /// <summary>
    /// Descriptor plus latest reading. deviceIndex, sensorClass and sensorIndex are the three
    /// coordinates passed to GetSensorInfos; Value and sensorName are overwritten by the readers on
    /// each pass.
    /// </summary>
    public class SENSOR
    {
        public int deviceIndex { get; set; }
        public string deviceName { get; set; }
        public int sensorClass { get; set; }
        public int sensorIndex { get; set; }
        public string sensorName { get; set; }
        public string sensorValueUnit { get; set; }
        public float Value { get; set; }
        public string UiText { get; set; }
        public int deviceNo { get; set; }
    }

    /// <summary>
    /// A whole sensor class of one device. Lsensor is replaced each pass with the valid readings of
    /// every index in the class, and Value and sensorName follow index 0 only when that reading is
    /// valid. sensorIndex is set by the builders, but the reader always scans from index 0.
    /// </summary>
    public class SENSOR2
    {
        public SENSOR2()
        {
            //創建空間
            Lsensor = new List<SENSOR>();
        }
        public int deviceIndex { get; set; }
        public string deviceName { get; set; }
        public int sensorClass { get; set; }
        public int sensorIndex { get; set; }
        public string sensorName { get; set; }
        public string sensorValueUnit { get; set; }
        public float Value { get; set; }
        public List<SENSOR> Lsensor { get; set; }
    }
    #endregion

    #region 製作LIST---CPUIDSDK
    //buildList
    private void BuildListCSharps()
    {
        // Walks device indexes 0 up to the SDK count. For each device it builds a DEVICE with
        // class, name and 17 sensor counts, and adds a cpuidDevice to cpuidDevices, which must
        // already exist. The list is then sorted by class and then index: devices with classes 32,
        // 4, 32 at indexes 0, 1, 2 come out as index 1, then 0, then 2.
        ListDevice = new List<DEVICE>();

        List<DEVICE> ll = new List<DEVICE>();
        List<SENSOR_T> aa = new List<SENSOR_T>();
        SENSOR_Tmp h = new SENSOR_Tmp();

        // The device count is read once, so a device that appears during the loop is not included.
        h.NbDevices = pSDK.GetNumberOfDevices();
        h.device_index = 0;
        while (h.device_index < h.NbDevices)
        {
            uint device_class;
            int DeviceClass;

            // On an exception only the cpuidDevice entry gets class 0; the DEVICE below asks the
            // SDK for the class again.
            try
            {
                DeviceClass = pSDK.GetDeviceClass(h.device_index);

                // 確保值在 uint 範圍內
                if (DeviceClass < 0 || DeviceClass > uint.MaxValue)
                {
                    Console.WriteLine($"{OEMManager.Current.APP_NAME}: Invalid device class value: {DeviceClass}. Defaulting to 0.");
                    DeviceClass = 0; // 預設為 0
                }

                // 安全轉換
                device_class = (uint)DeviceClass;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"{OEMManager.Current.APP_NAME}: Exception while getting device class for index {h.device_index}: {ex.Message}");
                device_class = 0; // 使用預設值
            }

            string device_name = pSDK.GetDeviceName(h.device_index);

            DEVICE d = new DEVICE();
            d.deviceIndex = h.device_index;
            d.deviceClass = Convert.ToUInt32(pSDK.GetDeviceClass(h.device_index));
            d.deviceName = pSDK.GetDeviceName(h.device_index);

            // The same 17 class codes in the same order as CPUID_C, so ListSensor_T positions
            // match cpuidDevice.ss positions.
            aa.Add(GetSensorCSharp(h.device_index, 4096));
            aa.Add(GetSensorCSharp(h.device_index, 8192));
            aa.Add(GetSensorCSharp(h.device_index, 12288));
            aa.Add(GetSensorCSharp(h.device_index, 16384));
            aa.Add(GetSensorCSharp(h.device_index, 20480));
            aa.Add(GetSensorCSharp(h.device_index, 24576));
            aa.Add(GetSensorCSharp(h.device_index, 28672));
            aa.Add(GetSensorCSharp(h.device_index, 32768));
            aa.Add(GetSensorCSharp(h.device_index, 36864));
            aa.Add(GetSensorCSharp(h.device_index, 40960));
            aa.Add(GetSensorCSharp(h.device_index, 45056));
            aa.Add(GetSensorCSharp(h.device_index, 49152));
            aa.Add(GetSensorCSharp(h.device_index, 53248));
            aa.Add(GetSensorCSharp(h.device_index, 57344));
            aa.Add(GetSensorCSharp(h.device_index, 61440));
            aa.Add(GetSensorCSharp(h.device_index, 65536));
            aa.Add(GetSensorCSharp(h.device_index, 69632));

            d.ListSensor_T = aa;

            // A new list for the next device, so the list just given to d is not shared or added
            // to again.
            aa = new List<SENSOR_T>();
            ll.Add(d);

            cpuidDevices.Add(
            new cpuidDevice() { dIndex = h.device_index, dClass = device_class, dName = device_name });
            ++h.device_index;
        }

        // The sort leaves cpuidDevices in SDK index order; only ListDevice is ordered by class.
        ll = ll.OrderBy(o => o.deviceClass).ThenBy(o => o.deviceIndex).ToList();

        // 二次class 數量
        int AClass = 0, BClass = 0;
        foreach (var o in ll)
        {
            if (AClass != o.deviceClass) BClass = 1;
            else BClass++;
            o.deviceClassTotal = BClass;
        }
        ListDevice = ll;
    }

    #endregion

    #region 製作LIST細節
    //依照不同設備，設定資料
    private void BuildListCSharp()
    {
        // Routes each device by class, with the class named in each case's comment; classes not
        // listed are ignored. With two CPU or motherboard devices, the later one in sorted order
        // overwrites the single shared descriptors, while GPUs, drives and memory each add
        // entries.
        foreach (DEVICE d1 in ListDevice)
        {
            switch (d1.deviceClass)
            {
                case 4:  //CPU
                    CPU(d1);
                    break;
                case 32: //顯卡
                    GPU(d1);
                    break;
                case 1024: //主機板
                    MB(d1);
                    break;
                case 16: //硬碟
                    HDD(d1);
                    break;
                case 2048: //記憶體
                    Memory(d1);
                    break;
                default:
                    break;
            }
        }
    }
    /// <summary>
    /// Static helper that pairs a class code with pSDK's sensor count for that device and class.
    /// </summary>
    internal static SENSOR_T GetSensorCSharp(int de, int Sn)
    {
        return new SENSOR_T(Sn, pSDK.GetNumberOfSensors(de, Sn));
    }

    #region 設備細節設定
    /// <summary>
    /// 記憶體
    /// </summary>
    /// <param name="dEVICE"></param>
    private void Memory(DEVICE dEVICE)
    {
        // Adds one descriptor per memory device, reading index 2 of the class labelled
        // TEMPERATURE.
        SENSOR s = new SENSOR();

        //設定
        s.deviceIndex = dEVICE.deviceIndex;
        s.deviceName = dEVICE.deviceName;
        s.sensorClass = 8192;
        s.sensorIndex = 2;
        s.sensorValueUnit = Temperature;

        ListSensorMemoryTEM.Add(s);
    }

    /// <summary>
    /// 硬碟
    /// </summary>
    /// <param name="dEVICE"></param>
    private void HDD(DEVICE dEVICE)
    {
        // Each drive gets two fixed-index descriptors and two whole-class descriptors; the
        // utilization ones get no deviceName.
        SENSOR s1 = new SENSOR();
        SENSOR s2 = new SENSOR();

        //溫度
        s1.deviceIndex = dEVICE.deviceIndex;
        s1.deviceName = dEVICE.deviceName;
        s1.sensorClass = 8192;
        s1.sensorIndex = 2;
        s1.sensorValueUnit = Temperature;
        //使用率
        s2.deviceIndex = dEVICE.deviceIndex;
        s2.sensorClass = 57344;
        s2.sensorIndex = 32;
        s2.sensorValueUnit = "%";

        ListSensorDriveTEM.Add(s1);
        ListSensorDriveUTI.Add(s2);

        //---溫度--sensorname
        SENSOR2 s3 = new SENSOR2();
        SENSOR2 s4 = new SENSOR2();

        //溫度
        s3.deviceIndex = dEVICE.deviceIndex;
        s3.deviceName = dEVICE.deviceName;
        s3.sensorClass = 8192;
        s3.sensorIndex = 2;
        s3.sensorValueUnit = Temperature;
        //使用率
        s4.deviceIndex = dEVICE.deviceIndex;
        s4.sensorClass = 57344;
        // This SENSOR2 index is 2 here and 32 in HDDII, which does not change the readings because
        // the SENSOR2 reader scans every index.
        s4.sensorIndex = 2;
        s4.sensorValueUnit = "%";

        ListSensorDriveTEM2.Add(s3);
        ListSensorDriveUTI2.Add(s4);
    }

    /// <summary>
    /// 主機板
    /// </summary>
    /// <param name="dEVICE"></param>
    private void MB(DEVICE dEVICE)
    {
        //溫度
        sENSORmbTEM.deviceIndex = dEVICE.deviceIndex;
        // Overwrites the shared motherboard descriptors, so only the last motherboard-class device
        // routed here is kept.
        sENSORmbTEM.deviceName = dEVICE.deviceName;
        sENSORmbTEM.sensorClass = 8192;
        sENSORmbTEM.sensorIndex = 2;
        sENSORmbTEM.sensorValueUnit = Temperature;
        //使用率
        sENSORmbUTI.deviceIndex = dEVICE.deviceIndex;
        sENSORmbUTI.sensorClass = 57344;
        sENSORmbUTI.sensorIndex = 32;
        sENSORmbUTI.sensorValueUnit = "%";
    }
    private void MB_ALL(DEVICE dEVICE)
    {
        // Replaces sENSORmbTEM_ALL with a new SENSOR2 for the device's temperature class; its
        // sensorIndex stays 0.
        SENSOR2 w = new SENSOR2();

        //溫度
        w.deviceIndex = dEVICE.deviceIndex;
        w.deviceName = dEVICE.deviceName;
        w.sensorClass = 8192;
        w.sensorValueUnit = Temperature;

        sENSORmbTEM_ALL = w;
    }

    /// <summary>
    /// 顯卡
    /// </summary>
    /// <param name="dEVICE"></param>
    private void GPU(DEVICE dEVICE)
    {
        //定義-溫度、使用率
        SENSOR s1 = new SENSOR();
        // Five new descriptors per graphics device: temperature, utilization, clock, voltage and
        // power, each with its own fixed class and index.
        SENSOR s2 = new SENSOR();

        SENSOR s3 = new SENSOR();
        SENSOR s4 = new SENSOR();
        SENSOR s5 = new SENSOR();

        //溫度
        s1.deviceIndex = dEVICE.deviceIndex;
        s1.deviceName = dEVICE.deviceName;
        s1.sensorClass = 8192;
        s1.sensorIndex = 2;
        s1.sensorValueUnit = Temperature;

        //使用率
        s2.deviceIndex = dEVICE.deviceIndex;
        s2.sensorClass = 57344;
        s2.sensorIndex = 32;
        s2.sensorValueUnit = "%";

        //時脈
        s3.deviceIndex = dEVICE.deviceIndex;
        s3.sensorClass = 61440;
        s3.sensorIndex = 34;
        s3.sensorValueUnit = "MHz";

        //輸出電壓
        s4.deviceIndex = dEVICE.deviceIndex;
        s4.sensorClass = 4096;
        s4.sensorIndex = 1;
        s4.sensorValueUnit = "V";

        //輸出功耗
        s5.deviceIndex = dEVICE.deviceIndex;
        s5.sensorClass = 20480;
        s5.sensorIndex = 11;
        s5.sensorValueUnit = "W";

        //添加資料集合
        ListSensorGpuTEM.Add(s1);
        // The five lists each get one entry per GPU, so positions stay aligned.
        ListSensorGpuUTI.Add(s2);
        ListSensorGpuCLO.Add(s3);
        ListSensorGpuVOL.Add(s4);
        ListSensorGpuPOW.Add(s5);
        
        //---GPU頻率--sensorname
        SENSOR2 w = new SENSOR2();

        //時脈
        w.deviceIndex = dEVICE.deviceIndex;
        w.sensorClass = 61440;
        w.sensorIndex = 34;
        w.sensorValueUnit = "MHz";

        // Whole-class clock list for this GPU; it has no deviceName.
        ListSensorGpuCLO2.Add(w);

    }

    /// <summary>
    /// CPU
    /// </summary>
    /// <param name="dEVICE"></param>
    private void CPU(DEVICE dEVICE)
    {
        //溫度
        sENSORcpuTEM.deviceIndex = dEVICE.deviceIndex;
        // Overwrites the shared CPU descriptors; temperature is the only one that gets the device
        // name.
        sENSORcpuTEM.deviceName = dEVICE.deviceName;
        sENSORcpuTEM.sensorClass = 8192;
        sENSORcpuTEM.sensorIndex = 2;
        sENSORcpuTEM.sensorValueUnit = Temperature;

        //使用率
        sENSORcpuUTI.deviceIndex = dEVICE.deviceIndex;
        sENSORcpuUTI.sensorClass = 57344;
        sENSORcpuUTI.sensorIndex = 32;
        sENSORcpuUTI.sensorValueUnit = "%";

        //平均時脈
        sENSORcpuCLO.deviceIndex = dEVICE.deviceIndex;
        sENSORcpuCLO.sensorClass = 61440;
        sENSORcpuCLO.sensorIndex = 34;
        sENSORcpuCLO.sensorValueUnit = "MHz";

        //平均功耗
        sENSORcpuPOW.deviceIndex = dEVICE.deviceIndex;
        sENSORcpuPOW.sensorClass = 20480;
        sENSORcpuPOW.sensorIndex = 11;
        sENSORcpuPOW.sensorValueUnit = "W";

        //平均電壓
        sENSORcpuVOL.deviceIndex = dEVICE.deviceIndex;
        sENSORcpuVOL.sensorClass = 4096;
        sENSORcpuVOL.sensorIndex = 1;
        sENSORcpuVOL.sensorValueUnit = "V";


        //---CPU時脈--sensorname
        sENSORcpuCLO2.deviceIndex = dEVICE.deviceIndex;
        sENSORcpuCLO2.sensorClass = 61440;
        // This index is 32 here and 34 in CPUII; the whole-class reader ignores it and scans every
        // index.
        sENSORcpuCLO2.sensorIndex = 32;
        sENSORcpuCLO2.sensorValueUnit = "MHz";

        sENSORcpuVOL2.deviceIndex = dEVICE.deviceIndex;
        sENSORcpuVOL2.sensorClass = 4096;
        sENSORcpuVOL2.sensorIndex = 1;
        sENSORcpuVOL2.sensorValueUnit = "V";
    }
    #endregion
    #endregion

    #region 製作LIST---CPUIDSDK_II
    //buildList
    private void BuildListIIs()
    {
        // Same walk, sort and result as BuildListCSharps, but every count, class and name comes
        // from pSDK2; cpuidDevices must already exist.
        ListDevice = new List<DEVICE>();

        List<DEVICE> ll = new List<DEVICE>();
        List<SENSOR_T> aa = new List<SENSOR_T>();
        SENSOR_Tmp h = new SENSOR_Tmp();

        h.NbDevices = pSDK2.GetNumberOfDevices();
        h.device_index = 0;
        while (h.device_index < h.NbDevices)
        {
            uint device_class;
            int DeviceClass;

            try
            {
                DeviceClass = pSDK2.GetDeviceClass(h.device_index);

                // 確保值在 uint 範圍內
                if (DeviceClass < 0 || DeviceClass > uint.MaxValue)
                {
                    Console.WriteLine($"{OEMManager.Current.APP_NAME}: Invalid device class value: {DeviceClass}. Defaulting to 0.");
                    DeviceClass = 0; // 預設為 0
                }

                // 安全轉換
                device_class = (uint)DeviceClass;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"{OEMManager.Current.APP_NAME}: Exception while getting device class for index {h.device_index}: {ex.Message}");
                device_class = 0; // 使用預設值
            }

            string device_name = pSDK2.GetDeviceName(h.device_index);

            DEVICE d = new DEVICE();
            d.deviceIndex = h.device_index;
            // As in the pSDK builder, DEVICE takes its class from a second GetDeviceClass call,
            // not from the guarded device_class.
            d.deviceClass = Convert.ToUInt32(pSDK2.GetDeviceClass(h.device_index));
            d.deviceName = pSDK2.GetDeviceName(h.device_index);

            aa.Add(GetSensorII(h.device_index, 4096));
            aa.Add(GetSensorII(h.device_index, 8192));
            aa.Add(GetSensorII(h.device_index, 12288));
            aa.Add(GetSensorII(h.device_index, 16384));
            aa.Add(GetSensorII(h.device_index, 20480));
            aa.Add(GetSensorII(h.device_index, 24576));
            aa.Add(GetSensorII(h.device_index, 28672));
            aa.Add(GetSensorII(h.device_index, 32768));
            aa.Add(GetSensorII(h.device_index, 36864));
            aa.Add(GetSensorII(h.device_index, 40960));
            aa.Add(GetSensorII(h.device_index, 45056));
            aa.Add(GetSensorII(h.device_index, 49152));
            aa.Add(GetSensorII(h.device_index, 53248));
            aa.Add(GetSensorII(h.device_index, 57344));
            aa.Add(GetSensorII(h.device_index, 61440));
            aa.Add(GetSensorII(h.device_index, 65536));
            aa.Add(GetSensorII(h.device_index, 69632));

            d.ListSensor_T = aa;

            aa = new List<SENSOR_T>();
            ll.Add(d);

            cpuidDevices.Add(
            new cpuidDevice() { dIndex = h.device_index, dClass = device_class, dName = device_name });
            ++h.device_index;
        }

        ll = ll.OrderBy(o => o.deviceClass).ThenBy(o => o.deviceIndex).ToList();

        // 二次class 數量
        int AClass = 0, BClass = 0;
        foreach (var o in ll)
        {
            if (AClass != o.deviceClass) BClass = 1;
            else BClass++;
            o.deviceClassTotal = BClass;
        }
        ListDevice = ll;
    }

    //依照不同設備，設定資料
    private void BuildListII()
    {
        // Same routing as BuildListCSharp, using the II setup methods; the field values they set
        // match the pSDK setups except for the SENSOR2 sensorIndex values, which the list reader
        // does not use.
        foreach (DEVICE d1 in ListDevice)
        {
            switch (d1.deviceClass)
            {
                case 4:  //CPU
                    CPUII(d1);
                    break;
                case 32: //顯卡
                    GPUII(d1);
                    break;
                case 1024: //主機板
                    MBII(d1);
                    break;
                case 16: //硬碟
                    HDDII(d1);
                    break;
                case 2048: //記憶體
                    MemoryII(d1);
                    break;
                default:
                    break;
            }
        }
    }
    /// <summary>
    /// Static helper that pairs a class code with pSDK2's sensor count.
    /// </summary>
    internal static SENSOR_T GetSensorII(int de, int Sn)
    {
        return new SENSOR_T(Sn, pSDK2.GetNumberOfSensors(de, Sn));
    }

    #region 設備細節設定---CPUIDSDK_II
    /// <summary>
    /// 記憶體
    /// </summary>
    /// <param name="dEVICE"></param>
    private void MemoryII(DEVICE dEVICE)
    {
        // Same descriptor as Memory: index 2 of the class labelled TEMPERATURE, appended once per
        // memory device.
        SENSOR s = new SENSOR();

        //設定
        s.deviceIndex = dEVICE.deviceIndex;
        s.deviceName = dEVICE.deviceName;
        s.sensorClass = 8192;
        s.sensorIndex = 2;
        s.sensorValueUnit = Temperature;

        ListSensorMemoryTEM.Add(s);
    }

    /// <summary>
    /// 硬碟
    /// </summary>
    /// <param name="dEVICE"></param>
    private void HDDII(DEVICE dEVICE)
    {
        // Same four drive descriptors as HDD, with the utilization SENSOR2 index set to 32.
        SENSOR s1 = new SENSOR();
        SENSOR s2 = new SENSOR();

        //溫度
        s1.deviceIndex = dEVICE.deviceIndex;
        s1.deviceName = dEVICE.deviceName;
        s1.sensorClass = 8192;
        s1.sensorIndex = 2;
        s1.sensorValueUnit = Temperature;
        //使用率
        s2.deviceIndex = dEVICE.deviceIndex;
        s2.sensorClass = 57344;
        s2.sensorIndex = 32;
        s2.sensorValueUnit = "%";

        ListSensorDriveTEM.Add(s1);
        ListSensorDriveUTI.Add(s2);

        //---溫度--sensorname
        SENSOR2 s3 = new SENSOR2();
        SENSOR2 s4 = new SENSOR2();

        //溫度
        s3.deviceIndex = dEVICE.deviceIndex;
        s3.deviceName = dEVICE.deviceName;
        s3.sensorClass = 8192;
        s3.sensorIndex = 2;
        s3.sensorValueUnit = Temperature;
        //使用率
        s4.deviceIndex = dEVICE.deviceIndex;
        s4.sensorClass = 57344;
        s4.sensorIndex = 32;
        s4.sensorValueUnit = "%";

        ListSensorDriveTEM2.Add(s3);
        ListSensorDriveUTI2.Add(s4);
    }

    /// <summary>
    /// 主機板
    /// </summary>
    /// <param name="dEVICE"></param>
    private void MBII(DEVICE dEVICE)
    {
        //溫度
        sENSORmbTEM.deviceIndex = dEVICE.deviceIndex;
        // Overwrites the shared motherboard descriptors exactly as MB does.
        sENSORmbTEM.deviceName = dEVICE.deviceName;
        sENSORmbTEM.sensorClass = 8192;
        sENSORmbTEM.sensorIndex = 2;
        sENSORmbTEM.sensorValueUnit = Temperature;
        //使用率
        sENSORmbUTI.deviceIndex = dEVICE.deviceIndex;
        sENSORmbUTI.sensorClass = 57344;
        sENSORmbUTI.sensorIndex = 32;
        sENSORmbUTI.sensorValueUnit = "%";
    }
    private void MB_ALLII(DEVICE dEVICE)
    {
        // Same replacement of sENSORmbTEM_ALL as MB_ALL.
        SENSOR2 w = new SENSOR2();

        //溫度
        w.deviceIndex = dEVICE.deviceIndex;
        w.deviceName = dEVICE.deviceName;
        w.sensorClass = 8192;
        w.sensorValueUnit = Temperature;

        sENSORmbTEM_ALL = w;
    }

    /// <summary>
    /// 顯卡
    /// </summary>
    /// <param name="dEVICE"></param>
    private void GPUII(DEVICE dEVICE)
    {
        //定義-溫度、使用率
        SENSOR s1 = new SENSOR();
        // Same five GPU descriptors and one SENSOR2 as GPU, added to the same aligned lists.
        SENSOR s2 = new SENSOR();

        SENSOR s3 = new SENSOR();
        SENSOR s4 = new SENSOR();
        SENSOR s5 = new SENSOR();

        //溫度
        s1.deviceIndex = dEVICE.deviceIndex;
        s1.deviceName = dEVICE.deviceName;
        s1.sensorClass = 8192;
        s1.sensorIndex = 2;
        s1.sensorValueUnit = Temperature;

        //使用率
        s2.deviceIndex = dEVICE.deviceIndex;
        s2.sensorClass = 57344;
        s2.sensorIndex = 32;
        s2.sensorValueUnit = "%";

        //時脈
        s3.deviceIndex = dEVICE.deviceIndex;
        s3.sensorClass = 61440;
        s3.sensorIndex = 34;
        s3.sensorValueUnit = "MHz";

        //輸出電壓
        s4.deviceIndex = dEVICE.deviceIndex;
        s4.sensorClass = 4096;
        s4.sensorIndex = 1;
        s4.sensorValueUnit = "V";

        //輸出功耗
        s5.deviceIndex = dEVICE.deviceIndex;
        s5.sensorClass = 20480;
        s5.sensorIndex = 11;
        s5.sensorValueUnit = "W";

        //添加資料集合
        ListSensorGpuTEM.Add(s1);
        ListSensorGpuUTI.Add(s2);
        ListSensorGpuCLO.Add(s3);
        ListSensorGpuVOL.Add(s4);
        ListSensorGpuPOW.Add(s5);

        //---GPU頻率--sensorname
        SENSOR2 w = new SENSOR2();

        //時脈
        w.deviceIndex = dEVICE.deviceIndex;
        w.sensorClass = 61440;
        w.sensorIndex = 34;
        w.sensorValueUnit = "MHz";

        ListSensorGpuCLO2.Add(w);
    }

    /// <summary>
    /// CPU
    /// </summary>
    /// <param name="dEVICE"></param>
    private void CPUII(DEVICE dEVICE)
    {
        //溫度
        sENSORcpuTEM.deviceIndex = dEVICE.deviceIndex;
        // Same CPU descriptor settings as CPU, except that sENSORcpuCLO2 gets index 34.
        sENSORcpuTEM.deviceName = dEVICE.deviceName;
        sENSORcpuTEM.sensorClass = 8192;
        sENSORcpuTEM.sensorIndex = 2;
        sENSORcpuTEM.sensorValueUnit = Temperature;

        //使用率
        sENSORcpuUTI.deviceIndex = dEVICE.deviceIndex;
        sENSORcpuUTI.sensorClass = 57344;
        sENSORcpuUTI.sensorIndex = 32;
        sENSORcpuUTI.sensorValueUnit = "%";

        //平均時脈
        sENSORcpuCLO.deviceIndex = dEVICE.deviceIndex;
        sENSORcpuCLO.sensorClass = 61440;
        sENSORcpuCLO.sensorIndex = 34;
        sENSORcpuCLO.sensorValueUnit = "MHz";

        //平均功耗
        sENSORcpuPOW.deviceIndex = dEVICE.deviceIndex;
        sENSORcpuPOW.sensorClass = 20480;
        sENSORcpuPOW.sensorIndex = 11;
        sENSORcpuPOW.sensorValueUnit = "W";

        //平均電壓
        sENSORcpuVOL.deviceIndex = dEVICE.deviceIndex;
        sENSORcpuVOL.sensorClass = 4096;
        sENSORcpuVOL.sensorIndex = 1;
        sENSORcpuVOL.sensorValueUnit = "V";

        //---CPU時脈--sensorname
        sENSORcpuCLO2.deviceIndex = dEVICE.deviceIndex;
        sENSORcpuCLO2.sensorClass = 61440;
        sENSORcpuCLO2.sensorIndex = 34;
        sENSORcpuCLO2.sensorValueUnit = "MHz";

        sENSORcpuVOL2.deviceIndex = dEVICE.deviceIndex;
        sENSORcpuVOL2.sensorClass = 4096;
        sENSORcpuVOL2.sensorIndex = 1;
        sENSORcpuVOL2.sensorValueUnit = "V";
    }
    #endregion
    #endregion

    #region 創建感測器基本資料LIST
    //---Work---讀取資料+轉容為List---CSharp
    private void Get_SENSORWorkII_VALUE_LIST_WorkCSharp(SENSOR2 s, ref SENSOR_Tmp L)
    {
        // Reads every index of the descriptor's class on its device and keeps only valid readings.
        // For example, with 4 sensors where index 2 reads at the sentinel, Lsensor gets three
        // entries with indexes 0, 1 and 3. If index 0 is not valid, s.Value and s.sensorName keep
        // the previous pass's values.
        int devIn = s.deviceIndex;
        int senCl = s.sensorClass;

        int NuSen = pSDK.GetNumberOfSensors(devIn, senCl);

        List<SENSOR> lS = new List<SENSOR>();
        SENSOR iS = new SENSOR();
        for (int senIn = 0; senIn < NuSen; senIn++)
        {
            if (pSDK.GetSensorInfos(devIn, senIn, senCl, ref L.sensor_id, ref L.sensorname, ref L.iValue, ref L.fValue, ref L.fMinValue, ref L.fMaxValue)
                && L.fValue > -CPUIDSDK.MAX_FLOAT)
            {
                if (senIn == 0)
                {
                    s.sensorName = L.sensorname;
                    s.Value = L.fValue;
                }

                //整理成必要的格式===第二
                iS = new SENSOR();
                iS.sensorIndex = senIn;
                iS.sensorName = L.sensorname;
                iS.Value = L.fValue;

                lS.Add(iS);
            }
        }
        // Replaced as a whole, so a holder of the previous Lsensor keeps the previous pass's
        // readings.
        s.Lsensor = lS;
    }
    //---Work---讀取資料+轉容為List---II
    private void Get_SENSORWorkII_VALUE_LIST_WorkII(SENSOR2 s, ref SENSOR_Tmp L)
    {
        // pSDK2 form of the whole-class reader, with the same filtering and index-0 rule.
        int devIn = s.deviceIndex;
        int senCl = s.sensorClass;

        int NuSen = pSDK2.GetNumberOfSensors(devIn, senCl);

        List<SENSOR> lS = new List<SENSOR>();
        SENSOR iS = new SENSOR();
        for (int senIn = 0; senIn < NuSen; senIn++)
        {
            if (pSDK2.GetSensorInfos(devIn, senIn, senCl, ref L.sensor_id, ref L.sensorname, ref L.iValue, ref L.fValue, ref L.fMinValue, ref L.fMaxValue)
                && L.fValue > -CPUIDSDK.MAX_FLOAT)
            {
                if (senIn == 0)
                {
                    s.sensorName = L.sensorname;
                    s.Value = L.fValue;
                }

                //整理成必要的格式===第二
                iS = new SENSOR();
                iS.sensorIndex = senIn;
                iS.sensorName = L.sensorname;
                iS.Value = L.fValue;

                lS.Add(iS);
            }
        }
        s.Lsensor = lS;
    }
    #endregion

    #region GET單一感測器數值

    #region 風扇量測數值
    //風扇轉速(FanMode 0)或風扇PWM(FanMode 1)，並新增至List---CSharp
    private void GetValueFanCSharpWorkCSharp(SENSOR s, ref SENSOR_Tmp L, int FanMode = 0)
    {
        // FanMode 0 reads the FAN-labelled class and adds to the RPM list; 1 reads the
        // FAN_PWM-labelled class and adds to the percent list. Any other mode reads the FAN_PWM
        // class but adds nothing.
        int devIn = s.deviceIndex;
        string devName = s.deviceName;
        int senCl = FanMode == 0 ? 12288 : 24576;

        int NuSen = pSDK.GetNumberOfSensors(devIn, senCl);

        for (int senIn = 0; senIn < NuSen; senIn++)
        {
            // Scratch outputs are zeroed before each sensor's read.
            L.sensor_id = 0;
            L.iValue = 0;
            L.sensorname = "";
            L.fValue = 0f;
            L.fMinValue = 0f;
            L.fMaxValue = 0f;

            if (pSDK.GetSensorInfos(devIn, senIn, senCl, ref L.sensor_id, ref L.sensorname, ref L.iValue, ref L.fValue, ref L.fMinValue, ref L.fMaxValue)
                && L.fValue > -CPUIDSDK.MAX_FLOAT)
            {
                // A new SENSOR for each valid fan, so the lists never share objects with the
                // descriptors.
                SENSOR f = new SENSOR();
                f.deviceIndex = devIn;
                f.deviceName = devName;
                f.sensorClass = senCl;
                f.sensorIndex = senIn;
                f.sensorName = L.sensorname;
                f.Value = L.fValue;

                if (FanMode == 0)
                {
                    f.sensorValueUnit = "RPM";
                    L.GetListSensorFan.Add(f);
                }
                if (FanMode == 1)
                {
                    f.sensorValueUnit = "%";
                    L.GetListSensorFanPWM.Add(f);
                }
            }
        }
    }
    //風扇轉速(FanMode 0)或風扇PWM(FanMode 1)，並新增至List---II
    private void GetValueFanCSharpWorkII(SENSOR s, ref SENSOR_Tmp L, int FanMode = 0)
    {
        // pSDK2 form of the fan reader, with the same class choice and list rules.
        int devIn = s.deviceIndex;
        string devName = s.deviceName;
        int senCl = FanMode == 0 ? 12288 : 24576;

        int NuSen = pSDK2.GetNumberOfSensors(devIn, senCl);

        for (int senIn = 0; senIn < NuSen; senIn++)
        {
            L.sensor_id = 0;
            L.iValue = 0;
            L.sensorname = "";
            L.fValue = 0f;
            L.fMinValue = 0f;
            L.fMaxValue = 0f;

            if (pSDK2.GetSensorInfos(devIn, senIn, senCl, ref L.sensor_id, ref L.sensorname, ref L.iValue, ref L.fValue, ref L.fMinValue, ref L.fMaxValue)
                && L.fValue > -CPUIDSDK.MAX_FLOAT)
            {
                SENSOR f = new SENSOR();
                f.deviceIndex = devIn;
                f.deviceName = devName;
                f.sensorClass = senCl;
                f.sensorIndex = senIn;
                f.sensorName = L.sensorname;
                f.Value = L.fValue;

                if (FanMode == 0)
                {
                    f.sensorValueUnit = "RPM";
                    L.GetListSensorFan.Add(f);
                }
                if (FanMode == 1)
                {
                    f.sensorValueUnit = "%";
                    L.GetListSensorFanPWM.Add(f);
                }
            }
        }
    }
    #endregion

    #region 感測器量測數值---List
    //取列表中第一個有效的感測器數值---CSharp
    private float GetValueCSharpWorkCSharp(List<SENSOR> listSensor, ref SENSOR_Tmp L)
    {
        // Returns the first valid reading in list order and stores it in that entry; entries after
        // it are not read, entries before it that failed keep their old values, and an empty list
        // or no valid reading returns 0.
        foreach (SENSOR a in listSensor)
        {
            int devIn = a.deviceIndex;
            int senCl = a.sensorClass;
            int senIn = a.sensorIndex;

            if (pSDK.GetSensorInfos(devIn, senIn, senCl, ref L.sensor_id, ref L.sensorname, ref L.iValue, ref L.fValue, ref L.fMinValue, ref L.fMaxValue)
                && L.fValue > -CPUIDSDK.MAX_FLOAT)
            {
                a.Value = L.fValue;
                a.sensorName = L.sensorname;
                return L.fValue;
            }
        }
        return 0.0f;
    }
    //取列表中第一個有效的感測器數值---II
    private float GetValueCSharpWorkII(List<SENSOR> listSensor, ref SENSOR_Tmp L)
    {
        // pSDK2 form of the first-valid list reader.
        foreach (SENSOR a in listSensor)
        {
            int devIn = a.deviceIndex;
            int senCl = a.sensorClass;
            int senIn = a.sensorIndex;

            if (pSDK2.GetSensorInfos(devIn, senIn, senCl, ref L.sensor_id, ref L.sensorname, ref L.iValue, ref L.fValue, ref L.fMinValue, ref L.fMaxValue)
                && L.fValue > -CPUIDSDK.MAX_FLOAT)
            {
                a.Value = L.fValue;
                a.sensorName = L.sensorname;
                return L.fValue;
            }
        }
        return 0.0f;
    }
    #endregion

    #region 感測器量測數值---Work
    //需要使用設備、感測器類型、id帶入
    private float GetValueWorkCSharp(SENSOR s, ref SENSOR_Tmp L)
    {
        // Reads the descriptor's fixed coordinates; on a failed read or a sentinel value it sets
        // Value to 0 and the name to "", so a vanished sensor shows 0 rather than a stale reading.
        L.devIn_0 = s.deviceIndex;
        L.senCl_0 = s.sensorClass;
        L.senIn_0 = s.sensorIndex;

        L.result_0 = pSDK.GetSensorInfos(L.devIn_0, L.senIn_0, L.senCl_0, ref L.sensor_id, ref L.sensorname,
                ref L.iValue, ref L.fValue, ref L.fMinValue, ref L.fMaxValue);

        if (L.result_0 && L.fValue > -CPUIDSDK.MAX_FLOAT)
        {
            s.Value = L.fValue;
            s.sensorName = L.sensorname;
            return L.fValue;
        }
        s.Value = 0.0f;
        s.sensorName = "";
        return 0.0f;
    }
    private float GetValueWorkII(SENSOR s, ref SENSOR_Tmp L)
    {
        // pSDK2 form of the fixed-coordinate reader, with the same zeroing on failure.
        L.devIn_0 = s.deviceIndex;
        L.senCl_0 = s.sensorClass;
        L.senIn_0 = s.sensorIndex;

        L.result_0 = pSDK2.GetSensorInfos(L.devIn_0, L.senIn_0, L.senCl_0, ref L.sensor_id, ref L.sensorname,
                ref L.iValue, ref L.fValue, ref L.fMinValue, ref L.fMaxValue);

        if (L.result_0 && L.fValue > -CPUIDSDK.MAX_FLOAT)
        {
            s.Value = L.fValue;
            s.sensorName = L.sensorname;
            return L.fValue;
        }
        s.Value = 0.0f;
        s.sensorName = "";
        return 0.0f;
    }
    #endregion

    #region 感測器量測數值---依名稱
    //依名稱比對感測器，找不到時取設定的那項
    private float GetValueFromNameOrFirstSensorCSharpWorkCSharp(SENSOR s, string d, string find, ref SENSOR_Tmp L)
    {
        // Scans indexes from 0 and lowercases only the sensor name, so find must already be
        // lowercase: "Package" matches "package". With no match it falls back to the fixed-index
        // read, which zeroes the descriptor on failure. senIn_2 is stored but the loop uses its
        // own index.
        L.devIn_2 = s.deviceIndex;
        L.senCl_2 = s.sensorClass;
        L.senIn_2 = s.sensorIndex;

        L.NuSen_2 = pSDK.GetNumberOfSensors(L.devIn_2, L.senCl_2);

        for (int senIn1 = 0; senIn1 < L.NuSen_2; senIn1++)
        {
            L.result_2 = pSDK.GetSensorInfos(L.devIn_2, senIn1, L.senCl_2, ref L.sensor_id, ref L.sensorname,
                ref L.iValue, ref L.fValue, ref L.fMinValue, ref L.fMaxValue);

            if (L.sensorname.ToLower().Equals(find) && L.result_2 && L.fValue > -CPUIDSDK.MAX_FLOAT)
            {
                s.Value = L.fValue;
                s.sensorName = L.sensorname;

                return L.fValue;
            }
        }
        return GetValueWorkCSharp(s, ref L);
    }
    private float GetValueFromNameOrFirstSensorCSharpWorkII(SENSOR s, string d, string find, ref SENSOR_Tmp L)
    {
        // pSDK2 form of the single-name reader, with the same lowercase rule and fallback.
        L.devIn_2 = s.deviceIndex;
        L.senCl_2 = s.sensorClass;
        L.senIn_2 = s.sensorIndex;

        L.NuSen_2 = pSDK2.GetNumberOfSensors(L.devIn_2, L.senCl_2);

        for (int senIn1 = 0; senIn1 < L.NuSen_2; senIn1++)
        {
            L.result_2 = pSDK2.GetSensorInfos(L.devIn_2, senIn1, L.senCl_2, ref L.sensor_id, ref L.sensorname,
                ref L.iValue, ref L.fValue, ref L.fMinValue, ref L.fMaxValue);

            if (L.sensorname.ToLower().Equals(find) && L.result_2 && L.fValue > -CPUIDSDK.MAX_FLOAT)
            {
                s.Value = L.fValue;
                s.sensorName = L.sensorname;

                return L.fValue;
            }
        }
        return GetValueWorkII(s, ref L);
    }
    #endregion

    #region 感測器量測數值---顯卡
    //依名稱列表比對感測器，找不到時取設定的那項
    private float GetValueForGpuFanCSharpWorkCSharp(SENSOR s, string d, List<string> strings, ref SENSOR_Tmp L)
    {
        // Lowercases both sides, so the list entries may use any case. A sensor counts as a match
        // only when its read succeeded and its value is above the sentinel; with no match it falls
        // back to the descriptor's fixed index.
        L.devIn_3 = s.deviceIndex;
        L.senCl_3 = s.sensorClass;
        L.NuSen_3 = pSDK.GetNumberOfSensors(L.devIn_3, L.senCl_3);
        L.result_3 = false;

        for (int senIn1 = 0; senIn1 < L.NuSen_3; senIn1++)
        {
            L.result_3 = pSDK.GetSensorInfos(L.devIn_3, senIn1, L.senCl_3, ref L.sensor_id, ref L.sensorname,
                ref L.iValue, ref L.fValue, ref L.fMinValue, ref L.fMaxValue);

            foreach (string w in strings)
            {
                if (L.sensorname.ToLower().Equals(w.ToLower()) && L.result_3 && L.fValue > -CPUIDSDK.MAX_FLOAT)
                {
                    // A sensor named exactly "GPU" keeps its own value. Any other match, including
                    // a sensor named "Global", also shows its own reading.
                    if (L.sensorname == "GPU")
                    {
                        // getGpuStr is only ever "" or "GPU", so the name shown is "GPU" once
                        // CPUID_C has seen such a sensor, and "" until then.
                        s.sensorName = getGpuStr;
                        s.Value = L.fValue;
                    }
                    else if (L.sensorname == "Global")
                    {
                        // getGlobalStr is likewise only "" or "Global", set by CPUID_C earlier in
                        // the pass when it sees a sensor with that name.
                        s.sensorName = getGlobalStr;
                        s.Value = L.fValue;
                    }
                    else
                    {
                        s.sensorName = L.sensorname;
                        s.Value = L.fValue;
                    }
                    return L.fValue;
                }
            }
        }
        return GetValueWorkCSharp(s, ref L);
    }
    private float GetValueForGpuFanCSharpWorkII(SENSOR s, string d, List<string> strings, ref SENSOR_Tmp L)
    {
        // pSDK2 form of the name-list reader, with the same matching order and fallback.
        L.devIn_3 = s.deviceIndex;
        L.senCl_3 = s.sensorClass;
        L.NuSen_3 = pSDK2.GetNumberOfSensors(L.devIn_3, L.senCl_3);
        L.result_3 = false;

        for (int senIn1 = 0; senIn1 < L.NuSen_3; senIn1++)
        {
            L.result_3 = pSDK2.GetSensorInfos(L.devIn_3, senIn1, L.senCl_3, ref L.sensor_id, ref L.sensorname,
                ref L.iValue, ref L.fValue, ref L.fMinValue, ref L.fMaxValue);

            foreach (string w in strings)
            {
                if (L.sensorname.ToLower().Equals(w.ToLower()) && L.result_3 && L.fValue > -CPUIDSDK.MAX_FLOAT)
                {
                    if (L.sensorname == "GPU")
                    {
                        s.sensorName = getGpuStr;
                        s.Value = L.fValue;
                    }
                    else if (L.sensorname == "Global")
                    {
                        s.sensorName = getGlobalStr;
                        s.Value = L.fValue;
                    }
                    else
                    {
                        s.sensorName = L.sensorname;
                        s.Value = L.fValue;
                    }
                    return L.fValue;
                }
            }
        }
        return GetValueWorkII(s, ref L);
    }
    #endregion
    #endregion
}
