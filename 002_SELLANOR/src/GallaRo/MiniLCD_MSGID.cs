namespace GallaRo
{
    /// <summary>
    /// Codes a theme gets through Messenger_DataReceived: 989 when a file sent to the LCD was
    /// played, 991 when it failed, and 1000 / 2000 for the brightness and rotation its main page
    /// passes on.
    /// </summary>
    public enum MiniLCD_MSGID
    {
        LCD_PLAY_CALLBACK = 989,
        APM_ENTER_CB = 991,
        QUERY_BRIGHTNESS = 1000,
        QUERY_ROTATION = 2000,
    }
}
