namespace DRAVOLIN.Common
{
    /// <summary>
    /// Codes CommonTheme gets from its main page: 989 after a file was played, 991 after it failed.
    /// </summary>
    public enum CommonComm
    {
        wdmReceiveOPBrightness = 989,
        wdmReceiveOPRotation = 991,
    }

    /// <summary>
    /// Device style numbers of the themes (the "Style" an LCD main page passes in).
    /// </summary>
    public enum eDevieType
    {
        SysInfoStyleChioneLCD = 1,      // ChioneLCDMain
        SysInfoStyleChioneLCD2 = 2,     // BoreasLCDMain
        SysInfoStyleChioneLCD3 = 3,     // AuraLCDMain
        SysInfoStyleAtlasLCD = 4,       // AtlasLCDMain
        SysInfoStyleChioneLCD5 = 5,     // ChioneLCD5Main
        SysInfoStyleChioneLCD6 = 6,     // ChioneLCD6Main
        SysInfoStyleChioneLCD4 = 7,     // ChioneLCD4Main
        SysInfoStyleChioLCD_Common = 8, // AuraLite2LCDMain / AuraKKLCDMain
        SysInfoStyleChioneLCD_V4 = 9,   // AIAuraLCDMain
    }
}
