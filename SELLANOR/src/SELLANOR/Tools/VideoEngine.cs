namespace SELLANOR.Tools
{
    /// <summary>
    /// Device style and mode numbers that an LCD page hands to its themes.
    /// </summary>
    public static class VideoEngine
    {
        public enum gDevice
        {
            Device_9INCH = 9,   // AIAuraLCDMain, PID B551
        }

        public enum gDeviceMode
        {
            AUTO = 0,
        }
    }
}
