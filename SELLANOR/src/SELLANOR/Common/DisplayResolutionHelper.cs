/*
 * Reads a display's current mode through the Win32 EnumDisplaySettings call and returns its
 * desktop position and pixel size. DEVMODE mirrors the Win32 structure's ANSI layout up to
 * dmPanningHeight. dmSize is set from its marshalled size so the system knows how much of the
 * structure it may fill.
 */
using System.Runtime.InteropServices;

namespace SELLANOR.Common
{
    public static class DisplayResolutionHelper
    {
        /// <summary>
        /// Mode index -1 asks for the settings in effect now rather than for an enumerated mode.
        /// </summary>
        private const int ENUM_CURRENT_SETTINGS = -1;

        [DllImport("user32.dll", CharSet = CharSet.Ansi)]
        private static extern bool EnumDisplaySettings(string deviceName, int modeNum, ref DEVMODE devMode);

        /// <summary>
        /// Field order and sizes must match the Win32 DEVMODEA layout because marshalling is
        /// sequential. The two 32-character strings are fixed ANSI buffers.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct DEVMODE
        {
            private const int CCHDEVICENAME = 32;
            private const int CCHFORMNAME = 32;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CCHDEVICENAME)]
            public string dmDeviceName;

            public short dmSpecVersion;
            public short dmDriverVersion;
            public short dmSize;
            public short dmDriverExtra;
            public int dmFields;

            /// <summary>
            /// The position, orientation and fixed-output fields fill the union that the Win32
            /// structure shares with printer fields.
            /// </summary>
            public int dmPositionX;
            public int dmPositionY;

            public int dmDisplayOrientation;
            public int dmDisplayFixedOutput;

            public short dmColor;
            public short dmDuplex;
            public short dmYResolution;
            public short dmTTOption;
            public short dmCollate;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CCHFORMNAME)]
            public string dmFormName;

            public short dmLogPixels;
            public int dmBitsPerPel;

            public int dmPelsWidth;
            public int dmPelsHeight;

            public int dmDisplayFlags;
            public int dmDisplayFrequency;

            public int dmICMMethod;
            public int dmICMIntent;
            public int dmMediaType;
            public int dmDitherType;
            public int dmReserved1;
            public int dmReserved2;

            public int dmPanningWidth;
            public int dmPanningHeight;
        }

        /// <summary>
        /// All outputs are zero when the call fails. On success, x and y are the display's top-left
        /// corner on the virtual desktop, and width and height are its pixel size in the current
        /// orientation.
        /// </summary>
        public static bool TryGetCurrentDisplayMode(string deviceName, out int x, out int y, out int width, out int height)
        {
            x = 0;
            y = 0;
            width = 0;
            height = 0;

            var mode = new DEVMODE();
            // The call reads dmSize to know the structure's size, so it must be set first.
            mode.dmSize = (short)Marshal.SizeOf(typeof(DEVMODE));

            if (!EnumDisplaySettings(deviceName, ENUM_CURRENT_SETTINGS, ref mode))
                return false;

            x = mode.dmPositionX;
            y = mode.dmPositionY;
            width = mode.dmPelsWidth;
            height = mode.dmPelsHeight;
            return true;
        }

        /// <summary>
        /// Returns the current mode's pixel size, the same values as TryGetCurrentDisplayMode, and
        /// discards the position.
        /// </summary>
        public static bool TryGetNativeResolution(string deviceName, out int width, out int height)
        {
            int x, y;
            return TryGetCurrentDisplayMode(deviceName, out x, out y, out width, out height);
        }
    }
}
