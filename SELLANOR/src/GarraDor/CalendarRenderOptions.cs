using System.Drawing;

namespace GarraDor
{
    /// <summary>
    /// Sizes, DPI and brushes that CalendarRenderer draws one month with. DaysOfWeek null means
    /// the SUN..SAT labels; TodayBackgroundBrush null means red.
    /// </summary>
    public class CalendarRenderOptions
    {
        public int LcdWidth { get; set; }
        public int CanvasWidth { get; set; }
        public int CanvasHeight { get; set; }
        public int CellWidth { get; set; }
        public int CellHeight { get; set; }
        public int ReservedBottomPixels { get; set; }
        public double DpiX { get; set; }
        public string[] DaysOfWeek { get; set; }

        public Brush MonthBrush { get; set; }
        public Brush YearBrush { get; set; }
        public Brush WeekBrush { get; set; }
        public Brush PreviousMonthBrush { get; set; }
        public Brush ThisDayBrush { get; set; }
        public Brush NextMonthBrush { get; set; }
        public Brush TodayBackgroundBrush { get; set; }
    }
}
