/*
 * Identifies the device link protocol; Unknown is 0, the default value.
 */
namespace GallaRo
{
    public enum DeviceProtocol
    {
        Unknown = 0,
        COM = 1,
        HID = 2,
        COM_SDK = 3,
        HID2 = 4,
        HID3 = 5
    }
}
