using System;
using System.IO;
using System.Threading;
using System.Windows;
using GallaRo;

/// <summary>
/// Aeolus P2 hub (PID B534): four fan ports with lights. Commands are 9-byte feature reports
/// (byte 1 the command, byte 8 the SCE checksum); the light colours follow as a 65-byte output
/// report. hookHidBkData gets the command written as a decimal number: 42 after a light apply
/// (0x42), 51 with a port's fan speed (0x51).
/// </summary>
public class HIDB534II : SELLANOR.Page.HidTool
{
    public HIDB534II(string FileName, HookHidToMain hookHidToMain)
    {
        UsbFileName = FileName;
        this.hookHidToMain = hookHidToMain;
        SetITransport(new HidTransport64X(7040, 46388, "", 64));
    }

    /// <summary>
    /// One light setting: Ef is the 0x42 report, EfBuf the colour report. Both are copied in,
    /// because the light page reuses its arrays for the next port.
    /// </summary>
    [Serializable]
    public class Light
    {
        private byte[] ef = { 0x0, 0x42, 0x1, 0, 0x0, 0x0, 0x0, 0x0, 0x0 };
        private byte[] efBuf = new byte[65];
        public byte[] Ef { get { return ef; } set { ef = (byte[])value.Clone(); } }
        public byte[] EfBuf { get { return efBuf; } set { efBuf = (byte[])value.Clone(); } }
    }

    /// <summary>
    /// One fan record: mode 1 holds the speed RPMf, mode 2 a curve of four points (Te, RPM) fed by
    /// sensor Gno (1 the CPU, 2-4 GPU 1-3). The XY points are where the page draws them.
    /// </summary>
    [Serializable]
    public class PortFanRpm
    {
        public int Gno { get; set; } = 1;
        public byte mode { get; set; } = 1;
        public float RPMf { get; set; } = 3000f;
        public Point XYf { get; set; } = new Point(259.0, 108.0);
        public int RPM1 { get; set; } = 875;
        public int RPM2 { get; set; } = 1400;
        public int RPM3 { get; set; } = 2100;
        public int RPM4 { get; set; } = 3780;
        public int Te1 { get; set; } = 20;
        public int Te2 { get; set; } = 40;
        public int Te3 { get; set; } = 60;
        public int Te4 { get; set; } = 80;
        public Point XY1 { get; set; } = new Point(108.0, 158.0);
        public Point XY2 { get; set; } = new Point(208.0, 128.0);
        public Point XY3 { get; set; } = new Point(308.0, 88.0);
        public Point XY4 { get; set; } = new Point(408.0, 28.0);
        public int DriveTy { get; set; } = 1;
        public string DriveNM { get; set; } = "";
    }

    /// <summary>
    /// The settings of the light page (HIDB534II.zus) or of the fan page (HIDB534II_Speed.zus).
    /// LightPortN is the zone in the high nibble and the port in the low one; port 0 is all ports.
    /// </summary>
    [Serializable]
    public class Note
    {
        public byte Now_LightMode { get; set; } = 1;
        public byte Now_LightPort { get; set; }
        public byte Now_Marge { get; set; }
        public byte LightPort0 { get; set; } = 0x20;
        public byte LightPort1 { get; set; } = 0x21;
        public byte LightPort2 { get; set; } = 0x22;
        public byte LightPort3 { get; set; } = 0x23;
        public byte LightPort4 { get; set; } = 0x24;
        public byte QuantityPort1 { get; set; } = 3;
        public byte QuantityPort2 { get; set; } = 3;
        public byte QuantityPort3 { get; set; } = 3;
        public byte QuantityPort4 { get; set; } = 3;
        public Light lightIn0 { get; set; } = new Light();
        public Light lightIn1 { get; set; } = new Light();
        public Light lightIn2 { get; set; } = new Light();
        public Light lightIn3 { get; set; } = new Light();
        public Light lightIn4 { get; set; } = new Light();
        public Light lightOu0 { get; set; } = new Light();
        public Light lightOu1 { get; set; } = new Light();
        public Light lightOu2 { get; set; } = new Light();
        public Light lightOu3 { get; set; } = new Light();
        public Light lightOu4 { get; set; } = new Light();
        public Light lightAl0 { get; set; } = new Light();
        public Light lightAl1 { get; set; } = new Light();
        public Light lightAl2 { get; set; } = new Light();
        public Light lightAl3 { get; set; } = new Light();
        public Light lightAl4 { get; set; } = new Light();

        public byte Now_SpeedPort { get; set; }
        public bool Now_PWM { get; set; }
        public PortFanRpm P0 { get; set; } = new PortFanRpm { Gno = 1 };
        public PortFanRpm P1 { get; set; } = new PortFanRpm { Gno = 1 };
        public PortFanRpm P2 { get; set; } = new PortFanRpm { Gno = 2 };
        public PortFanRpm P3 { get; set; } = new PortFanRpm { Gno = 3 };
        public PortFanRpm P4 { get; set; } = new PortFanRpm { Gno = 4 };
    }

    private string UnoteNm = Path.Combine(AppLocalPaths.ConfigFolder, "HIDB534II.zus");
    private string UnoteSpeedNm = Path.Combine(AppLocalPaths.ConfigFolder, "HIDB534II_Speed.zus");
    public Note Uinote;
    public Note UinoteSpeed;

    public CPUID cpuid;
    private Thread ThreadFan;
    private bool bRunThread;
    /// <summary>
    /// Set while the fan page shows: the fan loop then reads every port's speed (0x51).
    /// </summary>
    public bool GFanV;
    /// <summary>
    /// Set by the fan page once it has restored its records; the next USB_41HAllInOne then starts
    /// the fan loop.
    /// </summary>
    public bool USB_41HAllInOne_Init;
    private int FanMode = 1;

    public Note FileReadUser()
    {
        Uinote = this.FileRead<Note>(UnoteNm);
        if (Uinote == null)
        {
            NoteInit();
            FileWriteUser();
        }
        return Uinote;
    }

    public bool FileWriteUser()
    {
        return this.FileWrite<Note>(UnoteNm, Uinote);
    }

    public void NoteInit()
    {
        Uinote = new Note();
    }

    public Note FileReadUser_Speed()
    {
        UinoteSpeed = this.FileRead<Note>(UnoteSpeedNm);
        if (UinoteSpeed == null)
        {
            UinoteSpeed = new Note();
            FileWriteUser_Speed();
        }
        return UinoteSpeed;
    }

    public bool FileWriteUser_Speed()
    {
        return this.FileWrite<Note>(UnoteSpeedNm, UinoteSpeed);
    }

    public void StopThread()
    {
        bRunThread = false;
        ITClose();
        hookHidToMain?.Invoke("B534", 0);
    }

    private byte[] Feature(byte[] Buf)
    {
        Buf[8] = SCE(Buf);
        return ITSetGet_Feature(Buf, isSend: true);
    }

    /// <summary>
    /// The firmware query; reply bytes 2-3 are the version.
    /// </summary>
    public byte[] USB_30H()
    {
        return Feature(new byte[9] { 0, 0x30, 0, 0, 0, 0, 0, 0, 0 });
    }

    /// <summary>
    /// Sends one light setting (Fw: 2 mode, 3 effect, 4 brightness, 5 direction/speed, 6
    /// quantity/merge, 7 zone/port) and its colours.
    /// </summary>
    public async void USB_42H(byte[] Fw, byte[] Co)
    {
        byte[] BkF = Feature(Fw);
        await ITWrite(Co);
        byte[] BkB = new byte[65];
        await ITRead(BkB);
        hookHidBkData?.Invoke(42, Fw, Co, BkF, BkB);
    }

    /// <summary>
    /// The same setting on all four ports: Fw[6] holds the merge and Fw[7] the zone, and each port
    /// gets its quantity in the high nibble of byte 6 and its number in the low nibble of byte 7.
    /// </summary>
    public async void USB_42HALL(byte[] Fw, byte[] Co, byte Q1, byte Q2, byte Q3, byte Q4)
    {
        byte[] Q = { Q1, Q2, Q3, Q4 };
        byte[] BkF = null;
        for (int port = 1; port <= 4; port++)
        {
            byte[] F = (byte[])Fw.Clone();
            F[6] = (byte)(Q[port - 1] * 0x10 + Fw[6]);
            F[7] = (byte)(Fw[7] * 0x10 + port);
            BkF = Feature(F);
            await ITWrite(Co);
        }
        byte[] BkB = new byte[65];
        await ITRead(BkB);
        hookHidBkData?.Invoke(42, Fw, Co, BkF, BkB);
    }

    /// <summary>
    /// mode 0 leaves the fans to the motherboard's PWM, capped at pwm; otherwise each fan record
    /// sets its port: the saved speed, or the curve at its sensor's temperature.
    /// </summary>
    public void USB_41HAllInOne(int mode, int pwm)
    {
        FanMode = mode;
        if (mode == 0)
        {
            Feature(new byte[9] { 0, 0x41, 0, 0, 0, 0, (byte)pwm, 0, 0 });
        }
        else
        {
            SendSpeeds();
        }
        if (USB_41HAllInOne_Init)
        {
            USB_41HAllInOne_Init = false;
            bRunThread = true;
            ThreadFan = new Thread(FanLoop) { IsBackground = true, Name = "HIDB534II" };
            ThreadFan.Start();
        }
    }

    /// <summary>
    /// Port 0 (all ports) sends P0 once; a single port choice sends P1-P4 to ports 1-4.
    /// </summary>
    private void SendSpeeds()
    {
        Note n = UinoteSpeed;
        PortFanRpm[] P = n.Now_SpeedPort == 0 ? new[] { n.P0 } : new[] { n.P1, n.P2, n.P3, n.P4 };
        for (int i = 0; i < P.Length; i++)
        {
            int rpm = P[i].mode == 2 ? CurveRpm(P[i], SensorTemp(P[i].Gno)) : (int)P[i].RPMf;
            byte port = (byte)(n.Now_SpeedPort == 0 ? 0 : i + 1);
            Feature(new byte[9] { 0, 0x41, port, 1, (byte)(rpm >> 8), (byte)rpm, 0, 0, 0 });
        }
    }

    private float SensorTemp(int Gno)
    {
        if (cpuid == null) return 0;
        if (Gno == 1) return cpuid.sENSORcpuTEM.Value;
        return Gno - 2 < cpuid.ListSensorGpuTEM.Count ? cpuid.ListSensorGpuTEM[Gno - 2].Value : 0;
    }

    /// <summary>
    /// Below the first point the fan keeps RPM1, above the last RPM4; between two points the speed
    /// follows the line joining them.
    /// </summary>
    public static int CurveRpm(PortFanRpm p, float temp)
    {
        int[] T = { p.Te1, p.Te2, p.Te3, p.Te4 };
        int[] R = { p.RPM1, p.RPM2, p.RPM3, p.RPM4 };
        if (temp <= T[0]) return R[0];
        for (int i = 1; i < 4; i++)
        {
            if (temp <= T[i])
                return (int)(R[i - 1] + (R[i] - R[i - 1]) * (temp - T[i - 1]) / (T[i] - T[i - 1]));
        }
        return R[3];
    }

    private void GetCpuid()
    {
        cpuid = (CPUID)Application.Current.Properties["cpuid"];
    }

    /// <summary>
    /// Once a second: curves follow their sensors (unless the motherboard drives the fans), and
    /// while GFanV is set every port's speed is read and handed to hookHidBkData.
    /// </summary>
    private void FanLoop()
    {
        while (bRunThread)
        {
            if (cpuid == null) GetCpuid();
            if (FanMode != 0) SendSpeeds();
            if (GFanV)
            {
                for (byte port = 1; port <= 4; port++)
                {
                    byte[] SetF = { 0, 0x51, 0, 0, 0, 0, 0, port, 0 };
                    byte[] BkF = Feature(SetF);
                    hookHidBkData?.Invoke(51, SetF, new byte[0], BkF, new byte[0]);
                }
            }
            Thread.Sleep(1000);
        }
    }
}
