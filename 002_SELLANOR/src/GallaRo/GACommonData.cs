namespace GallaRo
{
    /// <summary>
    /// Values the media library pages share.
    /// </summary>
    public static class GACommonData
    {
        /// <summary>
        /// Longest side, in pixels, of a library thumbnail (the 80 the themes pass to LoadImageFile).
        /// </summary>
        public const int ThumbnailSize = 80;
    }
}
