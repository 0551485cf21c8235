using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using DalsaVio;
using GADeviceControl;
using HidSharp;

/// <summary>
/// The HID LCDs AURA LITE II (PID B54E) and KALKAN (PID B550). They speak SerialMessenger's
/// protocol over HID (as ChioneLCD2Main drives the B54E), so every command goes to a SerialMessenger
/// on a HidTransport of the device that _GetDeviceParam picks from those _GetDevices found.
/// </summary>
public class HIDB54E_B550 : SELLANOR.Page.HidTool
{
    /// <summary>
    /// The return codes the themes wait for, the same numbers SerialMessenger's serial LCDs report.
    /// </summary>
    public enum HID_RETURN_CODE
    {
        RETURN_TO_LCD_DATA_IMAGE_POSTER_PROCESS_SUCCESS = 989,
        RETURN_TO_LCD_DATA_EXIST_COUNT = 991,
        RETURN_TO_BRIGHTNESS_VALUE = 1000,
        RETURN_TO_ROTATION_VALUE = 2000,
    }

    private const int VID = 0x1B80;

    private readonly int commMode, pid;
    private SerialMessenger messenger;
    private bool useOldProtocol = true, onlySupportStream;
    private System.Timers.Timer sleepTimer;
    private bool asleep;

    public List<HidDevice> devices = new List<HidDevice>();

    public event SerialMessenger.DataReceivedEventHandler DataReceived;

    /// <summary>
    /// commMode cm_Message: the device is driven by messages (SerialMessenger). pid: the panel's
    /// PID (0xB54E or 0xB550); only devices of that PID are found and opened.
    /// </summary>
    public HIDB54E_B550(int commMode, int pid)
    {
        this.commMode = commMode;
        this.pid = pid;
    }

    public bool bUseOldProtocol
    {
        get { return useOldProtocol; }
        set { useOldProtocol = value; if (messenger != null) messenger.bUseOldProtocol = value; }
    }

    public bool bOnlySupportStream
    {
        get { return onlySupportStream; }
        set { onlySupportStream = value; if (messenger != null) messenger.bOnlySupportStream = value; }
    }

    /// <summary>
    /// Keeps devices current as HID devices come and go.
    /// </summary>
    public void _UsbDeviceEvent()
    {
        DeviceList.Local.Changed += (s, e) => _GetDevices();
    }

    public int _GetDevices()
    {
        devices = DeviceList.Local.GetHidDevices(VID).Where(d => d.ProductID == pid).ToList();
        return devices.Count;
    }

    /// <summary>
    /// Opens device index of devices; false when there is no such device.
    /// </summary>
    public bool _GetDeviceParam(int index)
    {
        if (index >= devices.Count || commMode != (int)CommMode.cm_Message)
        {
            return false;
        }
        messenger?.SafeStop();
        messenger = new SerialMessenger(new HidTransport(VID, devices[index].ProductID, 1025), 1024);
        messenger.bUseOldProtocol = useOldProtocol;
        messenger.bOnlySupportStream = onlySupportStream;
        messenger.DataReceived += (code, sn, message) => DataReceived?.Invoke(code, sn, message);
        return messenger.Start();
    }

    public bool Start() { return messenger != null && messenger.Start(); }
    public bool Status() { return messenger != null && messenger.Status(); }
    public void SafeStop(int nMsgCode = 101) { sleepTimer?.Stop(); messenger?.SafeStop(nMsgCode); }
    public int GetQueueCount() { return messenger?.GetQueueCount() ?? 0; }
    public int ClearQueue() { return messenger?.ClearQueue() ?? 0; }

    public long SendTimerOut(uint nTimeout, bool bDirect = false) { return messenger?.SendTimerOut(nTimeout, bDirect) ?? 0; }
    public long SendPresetThemeId(long nMode) { return messenger?.SendPresetThemeId(nMode) ?? 0; }
    public long SendPowerState(PowerState pwState, bool bDirect = false) { return messenger?.SendPowerState(pwState, bDirect) ?? 0; }
    public long SendOSDState(bool bEnable = false) { return messenger?.SendOSDState(bEnable) ?? 0; }
    public long SendMode(long nMode) { return messenger?.SendMode(nMode) ?? 0; }
    public long SendTimeStamp(double nTimestamp = 0, bool compensateDeviceUtc8 = true) { return messenger?.SendTimeStamp(nTimestamp, compensateDeviceUtc8) ?? 0; }
    public long SendConn(int nDebug = 0) { return messenger?.SendConn(nDebug) ?? 0; }
    public long SendStartupLogo(int nMode) { return messenger?.SendStartupLogo(nMode) ?? 0; }
    public long SendRecovery() { return messenger?.SendRecovery() ?? 0; }
    public long SendDirection(RotateDir eRotation) { return messenger?.SendDirection(eRotation) ?? 0; }
    public long SendBrightness(int nBrightness) { return messenger?.SendBrightness(nBrightness) ?? 0; }
    public long SendReboot(bool bEnable = true) { return messenger?.SendReboot(bEnable) ?? 0; }
    public long RealTimeDisplayMode(bool bEnable) { return messenger?.RealTimeDisplayMode(bEnable) ?? 0; }
    public long SendFirmwareByFile(string filePath) { return messenger?.SendFirmwareByFile(filePath) ?? 0; }
    public long SendOSDDataBuf(byte[] pFileData, int page = 0, int api = 0, int id = 0) { Awake(); return messenger?.SendOSDDataBuf(pFileData, page, api, id) ?? 0; }
    public long SendBGDataBuf(byte[] pFileData, bool isVideo = false, int page = 0, int api = 0, int id = 0) { Awake(); return messenger?.SendBGDataBuf(pFileData, isVideo, page, api, id) ?? 0; }

    /// <summary>
    /// A picture is on its way: the sleep countdown starts again, and a panel that
    /// SendSleepTimerOut put to sleep is woken first.
    /// </summary>
    private void Awake()
    {
        if (sleepTimer != null)
        {
            sleepTimer.Stop();
            sleepTimer.Start();
        }
        if (asleep)
        {
            asleep = false;
            messenger?.SendPowerState(PowerState.pw_resume);
        }
    }

    /// <summary>
    /// One stream frame, sent as JPEG.
    /// </summary>
    public long SendRealTimeDataBitmapBuf(Bitmap frame)
    {
        if (messenger == null)
        {
            return 0;
        }
        Awake();
        using (var ms = new MemoryStream())
        {
            frame.Save(ms, ImageFormat.Jpeg);
            return messenger.SendRealTimeDataBuf(ms.ToArray());
        }
    }

    /// <summary>
    /// Puts the panel to sleep (suspend) once no picture has been sent for the given minutes.
    /// </summary>
    public void SendSleepTimerOut(int minutes)
    {
        if (sleepTimer == null)
        {
            sleepTimer = new System.Timers.Timer { AutoReset = false };
            sleepTimer.Elapsed += (s, e) =>
            {
                asleep = true;
                messenger?.SendPowerState(PowerState.pw_suspend);
            };
        }
        sleepTimer.Interval = minutes * 60000;
        sleepTimer.Start();
    }
}
