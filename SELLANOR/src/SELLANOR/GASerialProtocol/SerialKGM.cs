namespace SELLANOR.GASerialProtocol
{
    public static class SerialKGM
    {
        /// <summary>
        /// Device style numbers of the themes; style 8 holds two devices, told apart by the mode
        /// (1 Aura Lite2, 2 AuraKK).
        /// </summary>
        public enum TargetMode
        {
            Aura_Lite2_Stream = 1,
            AuraKK_Stream = 2,
            Boreas = 2,
            Aura_Stream = 3,
            Atlas = 4,
            CHIONE_V2 = 5,      // ChioneLCD5Main
            CHIONE_V4 = 6,      // ChioneLCD6Main
            AIAura_Stream = 9,
        }
    }
}
