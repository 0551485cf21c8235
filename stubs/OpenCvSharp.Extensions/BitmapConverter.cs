// Stand-in for OpenCvSharp.Extensions (BitmapConverter, not served for net48): copies the pixels of
// an OpenCvSharp Mat (8-bit, 1, 3 or 4 channels) into a new System.Drawing.Bitmap.
using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace OpenCvSharp.Extensions
{
    public static class BitmapConverter
    {
        public static unsafe Bitmap ToBitmap(this Mat src)
        {
            if (src == null)
                throw new ArgumentNullException(nameof(src));
            if (src.Depth() != MatType.CV_8U)
                throw new NotSupportedException("Only 8-bit Mats are supported.");

            int channels = src.Channels();
            PixelFormat format;
            switch (channels)
            {
                case 1: format = PixelFormat.Format8bppIndexed; break;
                case 3: format = PixelFormat.Format24bppRgb; break;   // BGR in memory, as the Mat
                case 4: format = PixelFormat.Format32bppArgb; break;  // BGRA in memory, as the Mat
                default: throw new NotSupportedException($"{channels} channels are not supported.");
            }

            int width = src.Width, height = src.Height;
            var bitmap = new Bitmap(width, height, format);
            if (channels == 1)
            {
                ColorPalette palette = bitmap.Palette;
                for (int i = 0; i < 256; i++)
                    palette.Entries[i] = Color.FromArgb(i, i, i);
                bitmap.Palette = palette;
            }

            BitmapData data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, format);
            try
            {
                long rowBytes = (long)width * channels;
                byte* srcRow = (byte*)src.Data;
                byte* dstRow = (byte*)data.Scan0;
                long srcStep = src.Step();
                for (int y = 0; y < height; y++)
                {
                    Buffer.MemoryCopy(srcRow + y * srcStep, dstRow + (long)y * data.Stride, rowBytes, rowBytes);
                }
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
            return bitmap;
        }
    }
}
