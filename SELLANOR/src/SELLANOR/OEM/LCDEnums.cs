namespace SELLANOR.OEM
{
    /// <summary>
    /// Codes of SerialMessenger.DataReceived as an LCD main page reads them, and the codes a main
    /// page passes on to its themes (1000 brightness, 2000 rotation).
    /// </summary>
    public enum COMMANDS
    {
        WM_ID_DONGLE_QUERY_START = 100,    // 連線成功
        WM_ID_DONGLE_QUERY_END = 101,      // 連線中斷
        WM_ID_TEST = 102,                  // 逾時
        WM_ID_TEST2 = 103,                 // I/O 錯誤
        WM_ID_TEST3 = 104,                 // 讀寫錯誤
        WM_ID_DONGLE_QUERY_STOP = 113,     // 頁面關閉時停止
        WM_ID_MACHINE_GET_INFO = 201,      // 裝置資訊 (JSON)
        WM_ID_LCD_BRIGHTNESS_CHANGE = 1000,
        WM_ID_LCD_REALTIME_RESTART = 1102,
        WM_ID_LCD_ROTATE_CHANGE = 2000,
    }

    /// <summary>
    /// Device style numbers that the themes switch on (6 is ChioneLCD6Main, PID B54B).
    /// </summary>
    public enum DeviceType
    {
        dtSub4 = 6,
    }

    /// <summary>
    /// Position of the hardware clock, the low 4 bits of the device mode.
    /// </summary>
    public enum HW_TimePos
    {
        hwtp0 = 0,  // 關閉
        hwtp1 = 1,
        hwtp2 = 2,
        hwtp3 = 3,
    }

    /// <summary>
    /// The "degree" the device reports; 90 is the panel's normal orientation.
    /// </summary>
    public enum RotateOrient
    {
        ro_0 = 0,
        ro_normal = 90,
        ro_180 = 180,
        ro_270 = 270,
    }

    /// <summary>
    /// The "logo" option of the device: 1 the default startup screen, 2 a custom one.
    /// </summary>
    public enum StartupScreenType
    {
        Startup_Default = 1,
        Startup_Custom = 2,
    }

    /// <summary>
    /// The wParam values of WM_POWERBROADCAST.
    /// </summary>
    public enum WindowsNotificationPowerType
    {
        PBT_APMSUSPEND = 4,
        PBT_APMRESUMESUSPEND = 7,
        PBT_APMPOWERSTATUSCHANGE = 10,
        PBT_APMRESUMEAUTOMATIC = 18,
        PBT_POWERSETTINGCHANGE = 32787,
    }

    /// <summary>
    /// Display modes (themes) of an LCD page, as stored in "LastStartLCDTheme".
    /// </summary>
    public enum Mode
    {
        dm_FullScreen_1_Block = 1,
        dm_FullScreen_1_Block_Hollow = 2,
        dm_FullScreen_1_Block_Focus = 3,
        dm_Clock = 4,
        dm_Calendar = 5,
        dm_Gallery = 6,
        dm_Memo = 7,
        dm_Weather = 8,
        dm_RSS = 9,
        dm_AdvanceSetup = 10,
        dm_WebCam = 11,
    }
}
