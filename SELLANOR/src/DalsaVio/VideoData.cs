using System;
using System.Windows.Media;

namespace DalsaVio
{
    /// <summary>
    /// One video of an LCD media folder: its path, the snapshot shown on its button, the video's
    /// size, length and file size. IsResolutionTooLarge marks a video the LCD cannot play as it is.
    /// </summary>
    public class VideoData
    {
        public string VideoPath { get; set; }

        public ImageSource Thumbnail { get; set; }

        public bool IsDataLoaded { get; set; }

        public (int Width, int Height) Dimensions { get; set; }

        public TimeSpan Duration { get; set; }

        public long FileSize { get; set; }

        public bool IsResolutionTooLarge { get; set; }
    }
}
