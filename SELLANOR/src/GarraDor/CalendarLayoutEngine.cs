using System.Drawing;

namespace GarraDor
{
    /// <summary>
    /// Lays a month out for an OSD of the given size, as the calendar themes' SetLCDSize does:
    /// eight cell widths across the calendar width, which is two thirds of the panel on the wide
    /// 960 and 2240 panels; small panels (under 480) keep 150 px for the title rows and use
    /// two-letter weekday names, the others keep 100 px and the renderer's SUN..SAT. The canvas is
    /// the whole OSD, so the renderer centres the grid on it.
    /// </summary>
    public static class CalendarLayoutEngine
    {
        private static readonly string[] DaysOfWeekShort = { "Su", "Mo", "Tu", "We", "Th", "Fr", "Sa" };

        public static CalendarRenderOptions CreateDefaultOptions(
            int width,
            int height,
            double dpiX,
            Brush monthBrush,
            Brush yearBrush,
            Brush weekBrush,
            Brush previousMonthBrush,
            Brush thisDayBrush,
            Brush nextMonthBrush,
            Brush todayBackgroundBrush)
        {
            bool small = width < 480;
            int calendarWidth = (width == 960 || width == 2240) ? width * 2 / 3 : width;

            return new CalendarRenderOptions
            {
                LcdWidth = width,
                CanvasWidth = width,
                CanvasHeight = height,
                CellWidth = calendarWidth / 8,
                CellHeight = small ? (height - 150) / 7 : (height - 100) / 8,
                DpiX = dpiX,
                DaysOfWeek = small ? DaysOfWeekShort : null,
                MonthBrush = monthBrush,
                YearBrush = yearBrush,
                WeekBrush = weekBrush,
                PreviousMonthBrush = previousMonthBrush,
                ThisDayBrush = thisDayBrush,
                NextMonthBrush = nextMonthBrush,
                TodayBackgroundBrush = todayBackgroundBrush
            };
        }
    }
}
