namespace GarraDor
{
    /// <summary>
    /// Frame pacing of a YouTube stream over the last second (GAYouTubeStreamFun.OnStatsUpdated).
    /// </summary>
    public class StreamStats
    {
        public int TargetFps { get; set; }
        public int EffectiveFps { get; set; }
        public int DroppedFrames { get; set; }
        public double AvgFrameCostMs { get; set; }
    }
}
