namespace GADeviceControl
{
    /// <summary>
    /// Background styles of the data theme on the 480x480 LCDs (the number StartTheme gets).
    /// </summary>
    public enum BackDropMode
    {
        MONO = 1,
        BICOLOR = 2,
        GRADIENT = 4,
    }

    /// <summary>
    /// How the 480x480 LCD device class talks to the device; 2 is the message (MCU) mode.
    /// </summary>
    public enum CommMode
    {
        cm_Message = 2,
    }

    /// <summary>
    /// The argument of SendConn.
    /// </summary>
    public enum ConnectMode
    {
        CONN_PERIODIC = 0,
    }

    /// <summary>
    /// Device style numbers of the themes; 8 is the 480x480 LCD.
    /// </summary>
    public enum DEVTYPE
    {
        VR_20P0_S = 8,
    }

    /// <summary>
    /// The device mode keeps the clock position in its low 4 bits; the mask keeps the rest.
    /// </summary>
    public enum HBMode
    {
        HBMode_mask = 0xFFF0,
    }

    /// <summary>
    /// Codes of DataReceived on the 480x480 LCD. 0 to 77 are the device's own rc values,
    /// 100 to 105 and 201 the connection codes, 989 to 993 the end of a queued command, 1000 and
    /// 2000 what the main page passes on to its themes, 1102 a real-time display that must be
    /// restarted.
    /// </summary>
    public enum ReceiveCode
    {
        RESPONSE_DATA_SENT = 0,         // rc 0: block sent, next block may follow
        RESPONSE_TRANSFER_ERROR = 1,    // rc 1: block error, transfer aborted
        CONNECTION_OK = 10,             // command sent and answered
        RESPONSE_TRANSFER_DONE = 20,
        RESPONSE_NETFLOW_ERROR = 21,
        RESPONSE_SYSTEM_BUSY = 30,
        RESPONSE_SYSTEM_ERROR = 31,
        CREATE_FILE_ERROR = 42,
        DATA_SIZE_ERROR = 43,
        SET_KEYMAP_SUCCESS = 50,
        PLEASE_RETRY_GET_KEYMAP = 51,
        LOW_MEMORY_WARNING = 77,
        NO_ERROR_MESSAGE = 99,          // reply without a status line
        DEVICE_CONNECT = 100,
        DEVICE_DISCONNECT = 101,
        TIME_OUT = 102,
        DEVICE_NG = 103,
        DEVICE_NOT_ACTIVE = 104,
        NO_USB_CONNECT_ERROR = 105,
        DEVICE_INFO = 201,
        RETURN_CODE_CONTINUE = 505,
        RETURN_SAVE_WRITE_FILE = 989,   // media file sent
        RETURN_SUCCESS_TANSFER = 990,   // command done
        DATA_SENT_ABORT = 991,          // upload failed
        EMPTY_Buffer = 992,             // frame failed
        WAIT_NEXT_TRY = 993,            // command failed
        WARNING_DEVICE_CHANGE = 998,    // port reopened
        RESPONSE_REBOOT = 999,          // reconnected
        UPDATE_BRIGHTNESS = 1000,
        REALTIME_DISPLAY_RESET = 1102,
        UPDATE_ROTATION = 2000,
        RETURN_SUCCESS_RECEIVE,
        RETURN_FIRST_INIT,
        LOW_SPEED_WARNING,
        HIGH_SPEED_WARNING,
    }
}
