/*
 * Static drawing helpers for an analog clock face centered in an LCD-sized area, 480 by 480 by
 * default. Callers draw the pieces separately: numerals on a circle, hour and minute ticks,
 * tapered filled hands and a center dot. Every position is the center at half the LCD width and
 * height plus a radius times the cosine and sine of an angle. Angle 0 points right, and because y
 * grows downward, positive angles turn clockwise.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace GarraDor
{
    public class GACommonClockRenderer
    {
        public static Brush CreateSolidBrushFromRGB(int r, int g, int b)
        {
            return new SolidBrush(Color.FromArgb(r, g, b));
        }

        public static string ToRoman(int number)
        {
            // Builds the numeral digit by digit from fixed tables, so input must be 0 to 3999. 0
            // gives an empty string, and 4000 or more indexes past the thousands table. Example:
            // 12 gives "" + "" + "X" + "II" = XII.
            string[] thousands = { "", "M", "MM", "MMM" };
            string[] hundreds = { "", "C", "CC", "CCC", "CD", "D", "DC", "DCC", "DCCC", "CM" };
            string[] tens = { "", "X", "XX", "XXX", "XL", "L", "LX", "LXX", "LXXX", "XC" };
            string[] units = { "", "I", "II", "III", "IV", "V", "VI", "VII", "VIII", "IX" };
            return thousands[number / 1000] +
                   hundreds[(number % 1000) / 100] +
                   tens[(number % 100) / 10] +
                   units[number % 10];
        }

        public static void DrawNumbers(Graphics g, int clockRadius, Brush brush, int fontSize, int LCDWidth = 480, int LCDHeight = 480, bool useRoman = false)
        {
            // Sets pixel units on the caller's Graphics, and the setting stays after return.
            g.PageUnit = GraphicsUnit.Pixel;
            g.PageScale = 1.0f;
            using (Font f = new Font("Poppins", fontSize, FontStyle.Bold))
            {
                for (int i = 1; i <= 12; i++)
                {
                    // Shifting by 3 puts 3 at angle 0 on the right and 12 at -90°, the top.
                    double angle = (Math.PI / 6.0) * (i - 3);
                    double r = clockRadius;
                    string text = useRoman ? ToRoman(i) : i.ToString();
                    // The measured size centers each label on its point of the circle instead of
                    // starting it there.
                    SizeF textSize = g.MeasureString(text, f);
                    double x = LCDWidth / 2.0 + (r * Math.Cos(angle)) - textSize.Width / 2.0;
                    double y = LCDHeight / 2.0 + (r * Math.Sin(angle)) - textSize.Height / 2.0;
                    g.DrawString(text, f, brush, (float)x, (float)y);
                }
            }
        }

        public static void DrawClockTicks(Graphics g, int clockRadius, Brush brushHour, Brush brushMinute, int LCDWidth = 480, int LCDHeight = 480)
        {
            // The 12 hour ticks are 10 pixels long and 3 wide, ending at the radius. The second
            // loop skips every fifth minute, so only the other 48 positions get 5-pixel, 1-wide
            // marks.
            for (int i = 0; i < 12; i++)
            {
                double angle = (Math.PI / 6.0) * i;
                DrawTick(g, angle, clockRadius - 10, clockRadius, 3, brushHour, LCDWidth, LCDHeight);
            }

            for (int i = 0; i < 60; i++)
            {
                if (i % 5 == 0) continue;
                double angle = (Math.PI / 30.0) * i;
                DrawTick(g, angle, clockRadius - 5, clockRadius, 1, brushMinute, LCDWidth, LCDHeight);
            }
        }

        public static void DrawTick(Graphics g, double angle, double startRadius, double endRadius, float thickness, Brush brush, int LCDWidth = 480, int LCDHeight = 480)
        {
            double xStart = LCDWidth / 2.0 + startRadius * Math.Cos(angle);
            double yStart = LCDHeight / 2.0 + startRadius * Math.Sin(angle);
            double xEnd = LCDWidth / 2.0 + endRadius * Math.Cos(angle);
            double yEnd = LCDHeight / 2.0 + endRadius * Math.Sin(angle);
            // A pen is built from the brush for each tick and disposed at once.
            using (Pen pen = new Pen(brush, thickness))
                g.DrawLine(pen, (float)xStart, (float)yStart, (float)xEnd, (float)yEnd);
        }

        public static void DrawCenterCircle(Graphics g, int radius, Brush brush, int LCDWidth = 480, int LCDHeight = 480)
        {
            // Integer division puts the center half a pixel left or up on odd sizes.
            g.FillEllipse(brush, LCDWidth / 2 - radius, LCDHeight / 2 - radius, radius * 2, radius * 2);
        }

        public static void DrawClockHands(Graphics g, int lenH, Brush brushH, int lenM, Brush brushM, int lenS, Brush brushS, int LCDWidth = 480, int LCDHeight = 480, int baseExtension = 0, int nERP =0 )
        {
            // Uses the current local time; the other overload takes the time explicitly.
            DrawClockHands(g, DateTime.Now, lenH, brushH, lenM, brushM, lenS, brushS, LCDWidth, LCDHeight, baseExtension, nERP);
        }

        public static void DrawClockHands(
            Graphics g,
            DateTime now,
            int lenH, Brush brushH,
            int lenM, Brush brushM,
            int lenS, Brush brushS,
            int LCDWidth = 480,
            int LCDHeight = 480,
            int baseExtension = 0,
            int nERP = 0)
        {
            // The hour fraction includes minutes and seconds, so that hand moves smoothly:
            // 15:30:00 gives (3 + 0.5) / 12 ≈ 0.29. The minute and second fractions use whole
            // units, so those hands step once per minute and once per second.
            double hourFrac = ((now.Hour % 12) + now.Minute / 60.0 + now.Second / 3600.0) / 12.0;
            double minuteFrac = (now.Minute / 60.0);
            double secondFrac = (now.Second / 60.0);

            // Hands are thinner below 480 pixels. The second hand is 3 wide at any size and is
            // drawn only when nERP is 0.
            int hourWidth = (LCDWidth < 480 ? 3 : 6);
            int minuteWidth = (LCDWidth < 480 ? 2 : 4);
            int secondWidth = 3;

            DrawTaperedHand(g, hourFrac, lenH, brushH, hourWidth, 1, LCDWidth, LCDHeight, baseExtension);
            DrawTaperedHand(g, minuteFrac, lenM, brushM, minuteWidth, 1, LCDWidth, LCDHeight, baseExtension);
            if (nERP == 0)
                DrawTaperedHand(g, secondFrac, lenS, brushS, secondWidth, 1, LCDWidth, LCDHeight, baseExtension);
        }

        public static void DrawTaperedHand(Graphics g, double fraction, int length, Brush brush, 
            int startWidth, int endWidth, int LCDWidth = 480, int LCDHeight = 480, int baseExtension = 0)
        {
            int cx = LCDWidth / 2;
            int cy = LCDHeight / 2;

            // Subtracting π/2 turns fraction 0 to the top; 0.25 points right. (cos, sin) is the
            // hand's direction, and (-sin, cos) is the perpendicular used for its width.
            double angle = fraction * 2 * Math.PI - Math.PI / 2.0;
            float sin = (float)Math.Sin(angle);
            float cos = (float)Math.Cos(angle);

            PointF tip = new PointF(
                cx + (float)(length * Math.Cos(angle)),
                cy + (float)(length * Math.Sin(angle))
            );

            float backX = (float)(baseExtension * Math.Cos(angle + Math.PI));
            float backY = (float)(baseExtension * Math.Sin(angle + Math.PI));

            // The six points trace the outline: two back corners pushed baseExtension behind the
            // center, the right base corner, the two tip corners, and the left base corner. The
            // hand thus narrows from 2 × startWidth to 2 × endWidth. With baseExtension 0 the back
            // corners coincide with the base corners.
            PointF[] points = new PointF[6];

            // 反方向延長（optional）
            points[0] = new PointF(cx - sin * startWidth + backX, cy + cos * startWidth + backY);
            points[1] = new PointF(cx + sin * startWidth + backX, cy - cos * startWidth + backY);

            // 主幹方向（起點）
            points[2] = new PointF(cx + sin * startWidth, cy - cos * startWidth);

            // 目前最遠端方向（改變量）
            points[3] = new PointF(tip.X + sin * endWidth, tip.Y - cos * endWidth);
            points[4] = new PointF(tip.X - sin * endWidth, tip.Y + cos * endWidth);

            // 中心幹
            points[5] = new PointF(cx - sin * startWidth, cy + cos * startWidth);

            using (GraphicsPath path = new GraphicsPath())
            {
                path.AddPolygon(points);
                g.FillPath(brush, path);
            }
        }

    }    
}
