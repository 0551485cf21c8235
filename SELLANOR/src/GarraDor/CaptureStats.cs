namespace GarraDor
{
    /// <summary>
    /// What a capture engine reports about once a second through OnStats. AvgLatencyMs is NaN
    /// where the engine does not measure latency.
    /// </summary>
    public class CaptureStats
    {
        public double Fps { get; set; }
        public int DroppedFrames { get; set; }
        public double AvgLatencyMs { get; set; }
    }
}
