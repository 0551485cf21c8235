namespace GallaRo
{
    /// <summary>
    /// The LCD page styles of DeviceInfo.Style that the themes tell apart (BOREAS 2, AURA 3,
    /// ATLAS 4, AI AURA 9).
    /// </summary>
    public enum FormLCDStyle
    {
        Boreas = 2,
        Aura = 3,
        Atlas = 4,
        AIAura = 9,
    }
}
