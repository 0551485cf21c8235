using GADeviceControl;

namespace GallaRo
{
    /// <summary>
    /// Status reply codes of the LCD messengers; UI_Version carries the panel's version JSON.
    /// </summary>
    public enum StatusReturnFlag
    {
        UI_Version = (int)ReceiveCode.DEVICE_INFO,
    }
}
