using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace GarraDor
{
    /// <summary>
    /// Blends a rendered calendar layer over a background picture.
    /// </summary>
    public static class CalendarOverlayEngine
    {
        public enum CalendarOverlayPlacement
        {
            /// <summary>The calendar layer covers the whole background.</summary>
            Fullscreen
        }

        /// <summary>
        /// Returns a new bitmap of the background's size: the background, with the calendar drawn
        /// over the area the placement gives at the given opacity (0..1). The caller owns it; the
        /// inputs are left as they are.
        /// </summary>
        public static Bitmap CombineCalendarOnBackground(Bitmap background, Bitmap calendar, float opacity, CalendarOverlayPlacement placement)
        {
            var result = new Bitmap(background.Width, background.Height, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(result))
            using (var attributes = new ImageAttributes())
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(background, new Rectangle(0, 0, result.Width, result.Height));

                var matrix = new ColorMatrix { Matrix33 = opacity };
                attributes.SetColorMatrix(matrix, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);

                Rectangle target = new Rectangle(0, 0, result.Width, result.Height);
                g.DrawImage(calendar, target, 0, 0, calendar.Width, calendar.Height, GraphicsUnit.Pixel, attributes);
            }
            return result;
        }
    }
}
