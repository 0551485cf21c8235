using System;
using System.Windows;

/// <summary>
/// Boreas digital display (PID B53A): a four-digit panel that shows the CPU temperature or the CPU
/// fan speed. Each CPUID pass sends the digits in one 65-byte output report (byte 0 stays zero,
/// bytes 1-2 the header); the reply carries the firmware version and the unit chosen on the panel.
/// </summary>
public class HIDB53AII : SELLANOR.Page.HidTool
{
    public HIDB53AII(string FileName, HookHidToMain hookHidToMain) : this(FileName, hookHidToMain, 46394, 0x3A) { }

    protected HIDB53AII(string FileName, HookHidToMain hookHidToMain, int pid, byte header)
    {
        RPT_HEADER_1 = header;
        UsbFileName = FileName;
        this.hookHidToMain = hookHidToMain;
        SetITransport(new HidTransport64X(7040, pid, "", 64));
        SELLANOR.Lang.ChangeInfoClick.OnLanguageChange += Localized;
    }

    /// <summary>
    /// Hands the unit names of the new language to the page.
    /// </summary>
    private void Localized(string lang)
    {
        var texts = SELLANOR.Lang.LanguageManager.Instance;
        LocalizedEvent?.Invoke(texts.GetLocalizedString("CelsiusText"), texts.GetLocalizedString("FahrenheitText"));
    }

    private readonly byte RPT_HEADER_1;
    private const byte RPT_HEADER_2 = 0xB5;
    /// <summary>
    /// A digit byte of 32 leaves that place blank on the panel.
    /// </summary>
    private const byte BLANK = 32;

    public CPUID cpuid;
    private bool bRunThread = true;

    /// <summary>
    /// 0 shows °C and 1 °F; CheckSetEvent reports the panel's own choice (1 °C, 2 °F).
    /// </summary>
    public int Covert_InitC;
    /// <summary>
    /// 0 shows the CPU temperature, 1 the fan speed.
    /// </summary>
    public int Change_UIMode;
    /// <summary>
    /// 1 makes the panel blink (temperature alarm).
    /// </summary>
    public byte Flashing;
    public byte VerH, VerL;

    public event Action<byte, byte, byte, byte> CpuTempUpdated;
    public event Action<byte, byte, byte, byte> FanRpmUpdated;
    public event Action<int> CheckSetEvent;
    public event Action<string, string> LocalizedEvent;

    /// <summary>
    /// Called after every CPUID pass; the source is taken from the application the first time.
    /// </summary>
    public void HookCpuIdUp(int h)
    {
        if (!bRunThread)
        {
            return;
        }
        if (cpuid == null)
        {
            cpuid = (CPUID)Application.Current.Properties["cpuid"];
        }
        if (Change_UIMode == 0)
            GetCPUdata();
        else
            GetFanData();
    }

    public void StopThread()
    {
        bRunThread = false;
        SELLANOR.Lang.ChangeInfoClick.OnLanguageChange -= Localized;
        ResetNumber();
        ITClose();
    }

    /// <summary>
    /// Blanks every digit, so the old reading is gone before the first one of a new mode.
    /// </summary>
    public async void ResetNumber()
    {
        await Send(new byte[] { BLANK, BLANK, BLANK, BLANK });
    }

    /// <summary>
    /// The CPU temperature in tenths: 45.6 °C gives 32,4,5,6; 114.1 °F gives 1,1,4,1.
    /// </summary>
    public async void GetCPUdata()
    {
        float t = cpuid.sENSORcpuTEM.Value;
        if (Covert_InitC == 1) t = t * 9 / 5 + 32;
        int v = (int)Math.Round(t * 10);
        byte[] d = { v >= 1000 ? (byte)(v / 1000 % 10) : BLANK, (byte)(v / 100 % 10), (byte)(v / 10 % 10), (byte)(v % 10) };
        await Send(d);
        CpuTempUpdated?.Invoke(d[0], d[1], d[2], d[3]);
    }

    /// <summary>
    /// The first fan that CPUID reports, in whole RPM up to 9999: 1250 gives 1,2,5,0.
    /// </summary>
    public async void GetFanData()
    {
        int v = cpuid.ListSensorFan.Count > 0 ? Math.Min((int)cpuid.ListSensorFan[0].Value, 9999) : 0;
        byte[] d = { (byte)(v / 1000), (byte)(v / 100 % 10), (byte)(v / 10 % 10), (byte)(v % 10) };
        await Send(d);
        FanRpmUpdated?.Invoke(d[0], d[1], d[2], d[3]);
    }

    /// <summary>
    /// Report: 3 mode (0 temperature, 1 fan), 4-7 digits, 8 unit (0 °C, 1 °F), 9 blink, checksum
    /// of bytes 0-12 in 13. Reply: 4-5 version, 6 the unit set on the panel (1 °C, 2 °F).
    /// </summary>
    private async System.Threading.Tasks.Task Send(byte[] digits)
    {
        byte[] Buf = new byte[65];
        Buf[1] = RPT_HEADER_1;
        Buf[2] = RPT_HEADER_2;
        Buf[3] = (byte)Change_UIMode;
        Array.Copy(digits, 0, Buf, 4, 4);
        Buf[8] = (byte)Covert_InitC;
        Buf[9] = Flashing;
        Buf[13] = GetCSValue(Buf, 13);
        await ITWrite(Buf);

        byte[] inputReportBuffer = new byte[65];
        await ITRead(inputReportBuffer);
        if (inputReportBuffer[1] != RPT_HEADER_1)
        {
            return;
        }
        VerH = inputReportBuffer[4];
        VerL = inputReportBuffer[5];
        if (inputReportBuffer[6] == 1 || inputReportBuffer[6] == 2)
        {
            CheckSetEvent?.Invoke(inputReportBuffer[6]);
        }
    }
}
