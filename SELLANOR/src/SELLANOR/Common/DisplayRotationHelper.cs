/*
 * Rotates a display to a requested portrait size using the Win32 display-settings calls.
 * EnsurePortraitMode reads the current mode and returns true if it already has the portrait size.
 * It refuses any size other than that size turned sideways, then picks a new orientation with
 * GetPortraitOrientation and swaps the pixel sizes when needed. Finally it tests the new mode and
 * only then applies it and saves it to the registry.
 */
using System;
using System.Runtime.InteropServices;

namespace SELLANOR.Common
{
    public static class DisplayRotationHelper
    {
        private const int ENUM_CURRENT_SETTINGS = -1;
        /// <summary>
        /// Flags tell ChangeDisplaySettingsEx which DEVMODE fields to use. CDS_TEST checks a mode
        /// without applying it, and CDS_UPDATEREGISTRY applies the mode and saves it.
        /// </summary>
        private const int DM_DISPLAYORIENTATION = 0x00000080;
        private const int DM_PELSWIDTH = 0x00080000;
        private const int DM_PELSHEIGHT = 0x00100000;
        private const int CDS_UPDATEREGISTRY = 0x00000001;
        private const int CDS_TEST = 0x00000002;
        private const int DISP_CHANGE_SUCCESSFUL = 0;
        private const int DISP_CHANGE_RESTART = 1;

        /// <summary>
        /// Values stored in dmDisplayOrientation for 0, 90, 180 and 270 degrees.
        /// </summary>
        private const int DMDO_DEFAULT = 0;
        private const int DMDO_90 = 1;
        private const int DMDO_180 = 2;
        private const int DMDO_270 = 3;

        [DllImport("user32.dll", CharSet = CharSet.Ansi)]
        private static extern bool EnumDisplaySettings(string deviceName, int modeNum, ref DEVMODE devMode);

        [DllImport("user32.dll", CharSet = CharSet.Ansi)]
        private static extern int ChangeDisplaySettingsEx(
            string lpszDeviceName,
            ref DEVMODE lpDevMode,
            IntPtr hwnd,
            int dwflags,
            IntPtr lParam);

        /// <summary>
        /// Same sequential layout as the copy in DisplayResolutionHelper; both must match the Win32
        /// structure field for field.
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
        /// Returns true with no change when the current mode is already portraitWidth x
        /// portraitHeight. Returns false when the query fails or the mode is neither that size nor
        /// its swap, e.g. 1280x720 for a 440x1920 request. DISP_CHANGE_RESTART also counts as
        /// success.
        /// </summary>
        public static bool EnsurePortraitMode(string deviceName, int portraitWidth, int portraitHeight)
        {
            var mode = new DEVMODE();
            mode.dmSize = (short)Marshal.SizeOf(typeof(DEVMODE));

            if (!EnumDisplaySettings(deviceName, ENUM_CURRENT_SETTINGS, ref mode))
                return false;

            if (mode.dmPelsWidth == portraitWidth && mode.dmPelsHeight == portraitHeight)
                return true;

            // Only an exact sideways match is accepted, so a display at any other resolution is
            // never changed.
            if (!(mode.dmPelsWidth == portraitHeight && mode.dmPelsHeight == portraitWidth))
                return false;

            // The target orientation is chosen from the current one.
            var portraitOrientation = GetPortraitOrientation(mode.dmDisplayOrientation);
            var orientationWasPortrait = mode.dmDisplayOrientation == DMDO_DEFAULT ||
                                         mode.dmDisplayOrientation == DMDO_180;
            var targetIsPortrait = portraitOrientation == DMDO_DEFAULT ||
                                   portraitOrientation == DMDO_180;

            // Pixel sizes are swapped only when moving between 0 or 180 and 90 or 270. For example,
            // 1920x440 at DMDO_DEFAULT becomes 440x1920 at DMDO_270.
            if (orientationWasPortrait != targetIsPortrait)
            {
                // Every known orientation maps to one 90 degrees away, so the flags differ and the
                // sizes are swapped. An unknown value maps to 270 with both flags false, so the
                // sizes are kept.
                var temp = mode.dmPelsWidth;
                mode.dmPelsWidth = mode.dmPelsHeight;
                mode.dmPelsHeight = temp;
            }

            mode.dmDisplayOrientation = portraitOrientation;
            // Only size and orientation are marked as set, so the other fields copied from the
            // current mode are ignored.
            mode.dmFields = DM_PELSWIDTH | DM_PELSHEIGHT | DM_DISPLAYORIENTATION;

            // Testing first means a mode the driver rejects is never written to the registry.
            var test = ChangeDisplaySettingsEx(deviceName, ref mode, IntPtr.Zero, CDS_TEST, IntPtr.Zero);
            if (test != DISP_CHANGE_SUCCESSFUL)
                return false;

            var result = ChangeDisplaySettingsEx(deviceName, ref mode, IntPtr.Zero, CDS_UPDATEREGISTRY, IntPtr.Zero);
            return result == DISP_CHANGE_SUCCESSFUL || result == DISP_CHANGE_RESTART;
        }

        /// <summary>
        /// From 0 the panel turns to 270 and from 180 to 90; from 90 it turns to 0 and from 270
        /// to 180, and unknown values map to 270.
        /// </summary>
        private static int GetPortraitOrientation(int currentOrientation)
        {
            switch (currentOrientation)
            {
                case DMDO_DEFAULT:
                    return DMDO_270;
                case DMDO_90:
                    return DMDO_DEFAULT;
                case DMDO_180:
                    return DMDO_90;
                case DMDO_270:
                    return DMDO_180;
                default:
                    return DMDO_270;
            }
        }
    }
}
