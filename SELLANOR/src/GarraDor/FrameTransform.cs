/*
 * Defines quarter-turn rotations, fit, fill and stretch scale modes, and an internal codec list;
 * each enum has its default at zero.
 */
namespace GarraDor
{
    public enum Rotation
    {
        None = 0,
        Rotate90 = 1,
        Rotate180 = 2,
        Rotate270 = 3
    }

    public enum ScaleMode
    {
        Fit = 0,
        Fill = 1,
        Stretch = 2
    }

    internal enum VideoCodec
    {
        Unknown = 0,
        H264 = 1,
        HEVC = 2,
        AV1 = 3,
        VP9 = 4
    }
}
