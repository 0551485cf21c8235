namespace DalsaVio
{
    /// <summary>
    /// Codes a theme gets through Messenger_DataReceived: 989 when a file sent to the LCD was
    /// played, 991 when it failed, and 1000 / 2000 for the brightness and rotation its main page
    /// passes on.
    /// </summary>
    public enum ErrorResponse
    {
        RETURN_PLAY_LCD_CALLBACK = 989,
        RETURN_GET_BRIGHTNESS_CALLBACK = 991,
        RETURN_SET_BRIGHTNESS_CALLBACK = 1000,
        RETURN_SET_ROTATION_CALLBACK = 2000,
    }
}
