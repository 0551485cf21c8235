namespace GallaRo
{
    /// <summary>
    /// The LCD pages by their DeviceInfo.Style number, which picks the page whose resources and
    /// messenger a theme binds to.
    /// </summary>
    public enum LCDUIHandleType
    {
        ChioneLCD = 1,
        BoreasLCD = 2,
        AuraLCD = 3,
        Atlas = 4,
        ChioneLCD5 = 5,
        ChioneLCD6 = 6,
        ChioneLCD4 = 7,
        AuraLite = 8,
        AIAura = 9,
    }
}
