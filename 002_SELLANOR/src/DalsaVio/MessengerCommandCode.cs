namespace DalsaVio
{
    /// <summary>
    /// Reply codes an LCD page hands its theme through Messenger_DataReceived: 989 when the panel
    /// finished playing what was sent, 991 when the send failed and the panel was left clear, 1000
    /// and 2000 with the brightness and rotation read back.
    /// </summary>
    public enum MessengerCommandCode
    {
        RETURN_LCD_PLAY_END = 989,
        RETURN_LCD_CLEAR = 991,
        RETURN_LCD_BRIGHTNESS = 1000,
        RETURN_LCD_ROTATION = 2000,
    }
}
