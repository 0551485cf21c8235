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
            /// Reply codes of the read-back panel settings (as ReceiveCode.UPDATE_BRIGHTNESS and
            /// UPDATE_ROTATION).
            /// </summary>
            public static class getParam
            {
                public const int get_backlight = 1000;
                public const int get_degree = 2000;
            }

            /// <summary>
            /// Why a messenger was stopped, as SafeStop hands it to the listeners: the user closed
            /// the link (101), or the panel was told to reboot (999, as ReceiveCode.RESPONSE_REBOOT).
            /// </summary>
            public static class Disconnect
            {
                public const int UserDisconnect = 101;
                public const int RebootDisconnect = 999;
            }
        }
    }
}
