/*
 * Pairs display resolution names with resource key strings, held as constants.
 */
namespace GallaRo
{
    public static class DisplayResolutions
    {
        /// <summary>
        /// Being const, each value is copied into calling code at compile time.
        /// </summary>
        public const string Res272x480 = "Resource1";
        public const string Res320x240 = "Resource2";
        public const string Res480x480 = "Resource3";
        public const string Res960x480 = "Resource4";
        public const string Res1480x720 = "Resource5";
        public const string Res2240x1080 = "Resource6";
    }
}
