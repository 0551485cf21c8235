using GADeviceControl;

namespace GallaRo
{
    /// <summary>
    /// Codes a theme gets through Messenger_DataReceived: a file sent to the LCD was played, or it
    /// failed; the brightness and rotation its main page passes on.
    /// </summary>
    public enum MiniLCD_MSGID
    {
        LCD_PLAY_CALLBACK = (int)ReceiveCode.RETURN_SAVE_WRITE_FILE,
        APM_ENTER_CB = (int)ReceiveCode.DATA_SENT_ABORT,
        QUERY_BRIGHTNESS = (int)ReceiveCode.UPDATE_BRIGHTNESS,
        QUERY_ROTATION = (int)ReceiveCode.UPDATE_ROTATION,
    }
}
