using System;
using System.Threading.Tasks;

/// <summary>
/// Hermes M7 (PID B541): a wireless device with lights, a temperature display and a battery.
/// Requests go out as output reports with report ID 0x09 and the command in byte 1; the device
/// answers with input reports of the same ID, which Bubble reads and hands to hookHidBkData (Fw 1
/// for this device).
/// </summary>
public class HIDB541 : SELLANOR.Page.HidTool
{
    public HIDB541(string FileName, HookHidToMain hookHidToMain, int VerH, int VerL) : this(FileName, hookHidToMain, VerH, VerL, 46401, 0x09, 0x87, 1) { }

    protected HIDB541(string FileName, HookHidToMain hookHidToMain, int VerH, int VerL, int pid, byte reportId, byte battery, int hookId)
    {
        UsbFileName = FileName;
        this.hookHidToMain = hookHidToMain;
        FirmwareVer_H = VerH;
        FirmwareVer_L = VerL;
        ReportId = reportId;
        CmdBattery = battery;
        HookId = hookId;
        SetITransport(new HidTransport64X(7040, pid, "", 64));
    }

    protected readonly byte ReportId;
    private readonly byte CmdBattery;
    private readonly int HookId;

    protected Task<bool> Send(params byte[] data)
    {
        byte[] Buf = new byte[64];
        Buf[0] = ReportId;
        Array.Copy(data, 0, Buf, 1, data.Length);
        return ITWrite(Buf);
    }

    /// <summary>
    /// Waits for the device's next report and hands it to hookHidBkData; nothing is handed on when
    /// none comes.
    /// </summary>
    public async void Bubble()
    {
        byte[] report = new byte[128];
        if (await ITRead(report) > 0 && report[0] == ReportId)
        {
            hookHidBkData?.Invoke(HookId, report, new byte[0], new byte[0], new byte[0]);
        }
    }

    /// <summary>
    /// Asks for the lighting: the reply has the effect in byte 18, the off flag in 37 and the 17
    /// styles from 66 on. With bubble set the reply is also read here.
    /// </summary>
    public async void Get0984(bool bubble)
    {
        await Send(0x84);
        if (bubble) Bubble();
    }

    public void LightingEffect_Get()
    {
        Get0984(false);
    }

    public async void USB_0987()
    {
        await Send(CmdBattery);
        Bubble();
    }

    /// <summary>
    /// Shows a temperature: show 1 turns the display on, unit 1 °F or 2 °C, source 1 the CPU or 2
    /// a GPU; the value goes in tenths, high byte first (45.6 gives 0x01 0xC8).
    /// </summary>
    public async void USB_090B(float temp, int show, byte unit, int source)
    {
        int v = (int)Math.Round(temp * 10);
        await Send(0x0B, (byte)show, unit, (byte)source, (byte)(v >> 8), (byte)v);
    }

    /// <summary>
    /// Sets the lighting: effect, brightness, speed (high nibble) with colour (low nibble), the
    /// mode byte, the off flag and the time byte.
    /// </summary>
    public async void LightingEffect(byte effect, byte brightness, byte speed, byte color, byte mode, byte off, byte time)
    {
        await Send(0x04, effect, brightness, (byte)((speed & 0xF0) | (color & 0x0F)), mode, off, time);
    }
}
