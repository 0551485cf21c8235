/*
 * Draws a one-month calendar into a new transparent bitmap of the canvas size and returns it to
 * the caller, who must dispose it. Font sizes and header spacing are chosen from the LCD width.
 * The layout comes from the cell size and the canvas height minus the reserved bottom strip.
 * Drawing then runs in order: month name, year, weekday row, and a fixed grid of 6 rows by 7
 * columns. The grid begins with trailing days of the previous month, then the month's days with
 * the given day on a rounded highlight, then leading days of the next month until all 42 cells are
 * filled.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;

namespace GarraDor
{
    public static class CalendarRenderer
    {
        public static Bitmap Render(
            CalendarRenderOptions opt,
            int year,
            int month,
            int day)
        {
            // Only opt is checked. Year and month go straight to DateTime, so an invalid pair
            // throws there. A day outside the month simply gets no highlight.
            if (opt == null) throw new ArgumentNullException(nameof(opt));

            int screenWidth = opt.CanvasWidth;
            int screenHeight = opt.CanvasHeight;
            int cellWidth = opt.CellWidth;
            int cellHeight = opt.CellHeight;
            int lcdWidth = opt.LcdWidth;
            int reservedBottom = opt.ReservedBottomPixels;
            // A DpiX of zero or less counts as 96, so the scale is 1. With DpiX 144 the scale is
            // 1.5, and every point size below is divided by it, so 24 becomes 16.
            float dpiScale = (float)((opt.DpiX <= 0 ? 96.0 : opt.DpiX) / 96.0);

            float dayFontSize, headerFontSize;
            FontStyle dayStyle, headerStyle;
            // Widths below 480 get small regular day text. Exactly 480, 960 and 1480 have their
            // own sizes. Every other width, including values between those, uses the largest 32/34
            // sizes.
            if (lcdWidth < 480)
            {
                dayFontSize = 12f / dpiScale;
                headerFontSize = 10f / dpiScale;
                dayStyle = FontStyle.Regular;
                headerStyle = FontStyle.Bold;
            }
            else if (lcdWidth == 480)
            {
                dayFontSize = 14f / dpiScale;
                headerFontSize = 16f / dpiScale;
                dayStyle = FontStyle.Regular;
                headerStyle = FontStyle.Bold;
            }
            else if (lcdWidth == 960)
            {
                dayFontSize = 24f / dpiScale;
                headerFontSize = 26f / dpiScale;
                dayStyle = FontStyle.Bold;
                headerStyle = FontStyle.Bold;
            }
            else if (lcdWidth == 1480)
            {
                dayFontSize = 24f / dpiScale;
                headerFontSize = 26f / dpiScale;
                dayStyle = FontStyle.Bold;
                headerStyle = FontStyle.Bold;
            }
            else
            {
                dayFontSize = 32f / dpiScale;
                headerFontSize = 34f / dpiScale;
                dayStyle = FontStyle.Bold;
                headerStyle = FontStyle.Bold;
            }

            // Six rows fit any month: the latest start is column 6, and 6 + 31 = 37 cells fit in
            // 42.
            int rows = 6;
            int gridHeight = cellHeight * rows;
            int usableHeight = screenHeight - reservedBottom;
            // Raising usableHeight to at least the grid height keeps extraSpace from going
            // negative. Example: a canvas 480 high with no reserved pixels and cells 60 high gives
            // a grid of 360 and extraSpace 120. headerHeight is then 40 at width 480 (a third) or
            // 30 below 480 (a quarter).
            if (usableHeight < gridHeight) usableHeight = gridHeight;
            int extraSpace = usableHeight - gridHeight;
            if (extraSpace < 0) extraSpace = 0;
            int headerHeight;
            if(lcdWidth<480) headerHeight = extraSpace / 4;
            else headerHeight = extraSpace / 3;
            // Fixed pixel offsets below headerHeight place the month/year line, the weekday row
            // and the first grid row. With headerHeight 40 and width 480 they land at y 50, 80 and
            // 112.
            int monthYearOffset = lcdWidth < 480 ? 6 : 10;
            int weekNameOffset = lcdWidth < 480 ? 34 : 40;
            int gridStartOffset = lcdWidth < 480 ? 68 : 72;

            float monthYearY = headerHeight + monthYearOffset;
            float weekY = headerHeight + weekNameOffset;
            float gridStartY = headerHeight + gridStartOffset;
            int gridWidth = cellWidth * 7;
            // Centers the 7-column grid horizontally; a grid wider than the canvas is pinned to x
            // 0 and clipped on the right. Example: canvas 480 and cells 60 give a grid of 420
            // starting at x 30.
            int calendarStartX = (screenWidth - gridWidth) / 2;
            if (calendarStartX < 0) calendarStartX = 0;
            Bitmap bmp = new Bitmap(screenWidth, screenHeight);
            using (Graphics g = Graphics.FromImage(bmp))
            using (Font dayFont = new Font("Poppins", dayFontSize, dayStyle))
            using (Font headerFont = new Font("Poppins", headerFontSize, headerStyle))
            {
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                g.SmoothingMode = SmoothingMode.AntiAlias;

                // 🔹 背景透明
                g.Clear(Color.Transparent);

                StringFormat center = new StringFormat
                {
                    Alignment = StringAlignment.Center,
                    LineAlignment = StringAlignment.Center
                };

                StringFormat leftStyle = new StringFormat
                {
                    Alignment = StringAlignment.Near,
                    LineAlignment = StringAlignment.Center
                };

                // A fixed en-US culture keeps the month name in English whatever the machine's
                // locale is.
                CultureInfo culture = new CultureInfo("en-US");

                // 上方 Month / Year
                string monthName = new DateTime(year, month, 1).ToString("MMMM", culture);
                // Only widths of 480 and above show the month name in capitals.
                if (lcdWidth >= 480) monthName = monthName.ToUpperInvariant();

                // The month name starts 0.3 of a cell inside the grid's left edge. The year below
                // ends 0.3 of a cell inside its right edge through far alignment. Both are
                // vertically centered on monthYearY.
                float monthX = calendarStartX + (cellWidth * 0.3f);

                g.DrawString(
                    monthName,
                    headerFont,
                    opt.MonthBrush,
                    new PointF(monthX, monthYearY),
                    leftStyle);

                float yearX = calendarStartX + gridWidth - (cellWidth * 0.3f);

                g.DrawString(
                    $"{year}",
                    headerFont,
                    opt.YearBrush,
                    new PointF(yearX, monthYearY),
                    new StringFormat() { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center });
                // Without custom names, the English three-letter labels starting on Sunday are
                // used, matching the Sunday-first columns from DayOfWeek below. Each label is
                // centered in a box 0.8 of a cell tall.
                string[] daysOfWeek = opt.DaysOfWeek ?? new[] { "SUN", "MON", "TUE", "WED", "THU", "FRI", "SAT" };
                for (int i = 0; i < daysOfWeek.Length; i++)
                {
                    int x = calendarStartX + (i * cellWidth);
                    RectangleF dayRect = new RectangleF(x, weekY, cellWidth, cellHeight * 0.8f);
                    g.DrawString(daysOfWeek[i], headerFont, opt.WeekBrush, dayRect, center);
                }

                DateTime firstDay = new DateTime(year, month, 1);
                // DayOfWeek numbers Sunday as 0, so this value is both the first day's column and
                // the count of leading cells from the previous month.
                int startDayOfWeek = (int)firstDay.DayOfWeek;
                int daysInMonth = DateTime.DaysInMonth(year, month);

                DateTime prevMonth = firstDay.AddDays(-1);
                int daysInPrevMonth = DateTime.DaysInMonth(prevMonth.Year, prevMonth.Month);
                // Example: a month starting on Wednesday (3) after a 31-day month gives prevStart
                // 29, so the three leading cells read 29, 30, 31. A Sunday start leaves no leading
                // cells.
                int prevStart = daysInPrevMonth - startDayOfWeek + 1;

                // Inset in pixels of the today highlight from the cell edges.
                int hx = (lcdWidth < 480) ? 3 : 4;
                int hy = (lcdWidth < 480) ? 3 : 4;

                for (int i = 0; i < startDayOfWeek; i++)
                {
                    int col = i % 7;
                    int row = i / 7;
                    int x = calendarStartX + (col * cellWidth);
                    int y = (int)gridStartY + (row * cellHeight);
                    RectangleF rect = new RectangleF(x, y, cellWidth, cellHeight);
                    g.DrawString((prevStart + i).ToString(), dayFont, opt.PreviousMonthBrush, rect, center);
                }

                for (int d = 1; d <= daysInMonth; d++)
                {
                    // Cells are numbered row by row from 0. With a Wednesday start, day 1 is index
                    // 3 (row 0, column 3) and day 5 is index 7 (row 1, column 0).
                    int index = startDayOfWeek + (d - 1);
                    int col = index % 7;
                    int row = index / 7;
                    int x = calendarStartX + (col * cellWidth);
                    int y = (int)gridStartY + (row * cellHeight);
                    RectangleF rect = new RectangleF(x, y, cellWidth, cellHeight);

                    // Every day is drawn in the normal brush first. For the chosen day, the
                    // highlight is then filled over it and the number is drawn again in black on
                    // top.
                    g.DrawString(d.ToString(), dayFont, opt.ThisDayBrush, rect, center);

                    if (d == day)
                    {
                        // Falls back to red when no highlight brush is set.
                        Brush todayBrush = opt.TodayBackgroundBrush ?? Brushes.Red;
                        using (GraphicsPath path = new GraphicsPath())
                        {
                            int pillX = x + hx; // 水平控制
                            int pillY = y + hy; // 垂直控制

                            int pillW = cellWidth - (hx * 2);
                            int pillH = cellHeight - (hy * 2);
                            // Corners are arcs in r-by-r boxes, so the rounding radius is r/2.
                            // Example: 60-pixel cells with inset 4 give a 52 by 52 box, r 13, and
                            // a corner radius of 6.5.
                            int r = Math.Min(pillW, pillH) / 4;
                            path.AddArc(pillX, pillY, r, r, 180, 90);
                            path.AddArc(pillX + pillW - r, pillY, r, r, 270, 90);
                            path.AddArc(pillX + pillW - r, pillY + pillH - r, r, r, 0, 90);
                            path.AddArc(pillX, pillY + pillH - r, r, r, 90, 90);
                            path.CloseFigure();

                            g.FillPath(todayBrush, path);
                        }
                        g.DrawString(d.ToString(), dayFont, Brushes.Black, rect, center);
                    }
                }

                int nextDay = 1;
                // Fills the rest of the 42 cells, counting from 1. A 31-day month starting on
                // Wednesday ends at index 33, leaving 8 next-month cells.
                for (int i = startDayOfWeek + daysInMonth; i < 7 * rows; i++)
                {
                    int col = i % 7;
                    int row = i / 7;
                    int x = calendarStartX + (col * cellWidth);
                    int y = (int)gridStartY + (row * cellHeight);
                    RectangleF rect = new RectangleF(x, y, cellWidth, cellHeight);
                    g.DrawString(nextDay.ToString(), dayFont, opt.NextMonthBrush, rect, center);
                    nextDay++;
                }
            }

            // The Graphics and fonts are released above, but the bitmap belongs to the caller.
            return bmp;
        }
    }

}
