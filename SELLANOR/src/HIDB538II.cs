using System;
using System.IO;
using System.Windows;
using GallaRo;

/// <summary>
/// Atlas digital display (PID B538) driven by itself: every second it sends the CPU and GPU
/// readings in HIDB538III's report and reads back the ambient reading, then reports the digits of
/// the mode on show to the page.
/// </summary>
public class HIDB538II : HIDB538III
{
    public HIDB538II(string FileName, HookHidToMain hookHidToMain)
    {
        UsbFileName = FileName;
        this.hookHidToMain = hookHidToMain;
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

    public CPUID cpuid;
    private System.Timers.Timer timer;

    /// <summary>
    /// 0 shows °C and 1 °F; CheckSetEvent reports the panel's own choice (1 °C, 2 °F).
    /// </summary>
    public int Covert_InitC;
    /// <summary>
    /// What the page shows: 0 CPU, 1 GPU, 2 ambient, 3 display off.
    /// </summary>
    public int Change_UIMode;
    /// <summary>
    /// The panel's mode byte: 1 CPU, 2 GPU, 3 ambient, 0 off. It is sent when isChangeMode is set,
    /// otherwise 0xFF keeps the panel's mode.
    /// </summary>
    public int manualUIMode = 1;
    public bool isChangeMode;
    public byte Flashing;
    public byte AmbDot => AMBDot;
    private int GpuIndex;
    private string GpuName1 = "", GpuName2 = "";

    public event Action<byte, byte, byte, byte> CpuTempUpdated;
    public event Action<byte, byte, byte, byte> GpuTempUpdated;
    public event Action<byte, byte, byte> AMBUpdated;
    public event Action<byte, byte, byte> OFFUpdated;
    public event Action<string, string> GpuNameUpdated;
    public event Action<int> CheckSetEvent;
    public event Action<string, string> LocalizedEvent;

    public IniFile GetIni()
    {
        return new IniFile(Path.Combine(AppLocalPaths.BaseFolder, "AtlasSettings.ini"));
    }

    /// <summary>
    /// Card 1 or 2 of the GPUs CPUID lists.
    /// </summary>
    public void SetGpuName(int i)
    {
        GpuIndex = i - 1;
    }

    public void GetGpuData()
    {
        Update();
    }

    /// <summary>
    /// Sets the panel's mode, blink and GPU card, sends them at once and keeps the panel updated
    /// every second from then on.
    /// </summary>
    public void Step(int mode, int flash, int gpu)
    {
        manualUIMode = mode;
        Flashing = (byte)flash;
        GpuIndex = gpu;
        isChangeMode = true;
        Update();
        Start();
    }

    public void Start()
    {
        if (timer == null)
        {
            timer = new System.Timers.Timer(1000);
            timer.Elapsed += (s, e) => Tick();
        }
        timer.Start();
    }

    public void Stop()
    {
        timer?.Stop();
    }

    public new void StopThread()
    {
        Stop();
        SELLANOR.Lang.ChangeInfoClick.OnLanguageChange -= Localized;
        base.StopThread();
    }

    private void Tick()
    {
        if (cpuid == null) GetCpuid();
        Update();
    }

    private void GetCpuid()
    {
        cpuid = (CPUID)Application.Current.Properties["cpuid"];
    }

    /// <summary>
    /// Three digits and a dot flag: below 100 the last digit is tenths (45.7 gives 4,5,7 with the
    /// dot), from 100 up whole degrees (104 gives 1,0,4 without it).
    /// </summary>
    private static (byte, byte, byte, byte) Digits(float t)
    {
        int v = (int)Math.Round(t * 10);
        if (v < 1000) return ((byte)(v / 100 % 10), (byte)(v / 10 % 10), (byte)(v % 10), 1);
        v /= 10;
        return ((byte)(v / 100 % 10), (byte)(v / 10 % 10), (byte)(v % 10), 0);
    }

    private void Update()
    {
        float cpu = 0, gpu = 0;
        if (cpuid != null)
        {
            cpu = cpuid.sENSORcpuTEM.Value;
            var gpus = cpuid.ListSensorGpuTEM;
            if (GpuIndex < gpus.Count) gpu = gpus[GpuIndex].Value;
            string n1 = gpus.Count > 0 ? gpus[0].deviceName : "", n2 = gpus.Count > 1 ? gpus[1].deviceName : "";
            if (n1 != GpuName1 || n2 != GpuName2)
            {
                GpuName1 = n1;
                GpuName2 = n2;
                GpuNameUpdated?.Invoke(n1, n2);
            }
        }
        if (Covert_InitC == 1)
        {
            cpu = cpu * 9 / 5 + 32;
            gpu = gpu * 9 / 5 + 32;
        }
        (CpuH, CpuM, CpuL, SetCpuDot) = Digits(cpu);
        (GpuH, GpuM, GpuL, SetGpuDot) = Digits(gpu);
        SetFlash = Flashing;
        SetTemp = (byte)(Covert_InitC == 0 ? 1 : 0);
        SetMode = isChangeMode ? (byte)manualUIMode : (byte)0xFF;
        isChangeMode = false;
        B538_Set();

        // The reply's unit flag: 0 means the panel is set to °F.
        CheckSetEvent?.Invoke(AMBTemp == 0 ? 2 : 1);
        // The pages read a fourth digit of 0 as "the last digit is tenths".
        switch (Change_UIMode)
        {
            case 0:
                CpuTempUpdated?.Invoke(CpuH, CpuM, CpuL, (byte)(1 - SetCpuDot));
                break;
            case 1:
                GpuTempUpdated?.Invoke(GpuH, GpuM, GpuL, (byte)(1 - SetGpuDot));
                break;
            case 2:
                AMBUpdated?.Invoke(AMBH, AMBM, AMBL);
                break;
            case 3:
                OFFUpdated?.Invoke(CpuH, CpuM, CpuL);
                break;
        }
    }
}
