using System.Windows.Media;

namespace DalsaVio
{
    /// <summary>
    /// One picture of an LCD media folder: its path, the thumbnail shown on its button and the
    /// picture's size. IsDataLoaded stays false until the thumbnail was decoded, so a folder scan
    /// can add the entry first and decode it later.
    /// </summary>
    public class ImageData
    {
        public string ImagePath { get; set; }

        public ImageSource Thumbnail { get; set; }

        public bool IsDataLoaded { get; set; }

        public (int Width, int Height) Dimensions { get; set; }
    }
}
