/*
 * Declares callbacks that deliver a frame as a Bitmap or a JPEG byte buffer, and an enum choosing
 * which of the two to use.
 */
using System.Drawing;

public delegate void BitmapFrameHandler(object sender, Bitmap bitmap);

public delegate void JpegFrameHandler(object sender, byte[] jpegBuffer);

public enum FrameCallbackFormat
{
    JpegBuffer = 0,
    Bitmap = 1
}
