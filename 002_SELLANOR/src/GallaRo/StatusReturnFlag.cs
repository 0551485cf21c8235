namespace GallaRo
{
    /// <summary>
    /// Status reply codes of the LCD messengers; 201 carries the panel's version JSON (as
    /// ReceiveCode.DEVICE_INFO).
    /// </summary>
    public enum StatusReturnFlag
    {
        UI_Version = 201,
    }
}
