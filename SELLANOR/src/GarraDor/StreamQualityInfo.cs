namespace GarraDor
{
    /// <summary>
    /// The source and output quality of the running YouTube stream, filled from the yt-dlp and
    /// ffmpeg logs and drawn by the OSD. Source values are 0 or null until known.
    /// </summary>
    public class StreamQualityInfo
    {
        public bool IsLive { get; set; }
        public string FormatId { get; set; }
        public string Codec { get; set; }
        public int SourceWidth { get; set; }
        public int SourceHeight { get; set; }
        public int SourceFps { get; set; }
        public int SourceBitrateKbps { get; set; }
        public int OutputWidth { get; set; }
        public int OutputHeight { get; set; }
        public int TargetFps { get; set; }
        public int EffectiveFps { get; set; }
    }
}
