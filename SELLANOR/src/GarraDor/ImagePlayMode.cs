/*
 * Selects whether an image plays on a continuous clock or once.
 */
using System.Drawing.Imaging;

namespace GarraDor
{
    public enum ImagePlayMode
    {
        ContinuousClock = 0,
        OneShot = 1
    }
}
