namespace GallaRo
{
    /// <summary>
    /// Named log levels the LCD firmware takes through SerialMessenger.SendLog (an int level);
    /// the other levels are sent as plain numbers.
    /// </summary>
    public static class KKMsgLevel
    {
        public const int iDbgLvl_Info = 1;
        public const int iDbgLvl_Debug = 2;
    }
}
