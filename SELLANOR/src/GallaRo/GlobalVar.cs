using GADeviceControl;

namespace GallaRo
{
    /// <summary>
    /// Codes shared between the LCD messengers and their themes.
    /// </summary>
    public static class GlobalVar
    {
        public static class RetrunValueFlag
        {
            /// <summary>
            /// Reply codes of the read-back panel settings.
            /// </summary>
            public static class getParam
            {
                public const int get_backlight = (int)ReceiveCode.UPDATE_BRIGHTNESS;
                public const int get_degree = (int)ReceiveCode.UPDATE_ROTATION;
            }

            /// <summary>
            /// Why a messenger was stopped, as SafeStop hands it to the listeners: the user closed
            /// the link, or the panel was told to reboot.
            /// </summary>
            public static class Disconnect
            {
                public const int UserDisconnect = (int)ReceiveCode.DEVICE_DISCONNECT;
                public const int RebootDisconnect = (int)ReceiveCode.RESPONSE_REBOOT;
            }
        }
    }
}
