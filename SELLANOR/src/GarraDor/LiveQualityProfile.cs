namespace GarraDor
{
    /// <summary>
    /// One output resolution step of the live stream quality ladder.
    /// </summary>
    public class LiveQualityProfile
    {
        public string Name { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
    }
}
