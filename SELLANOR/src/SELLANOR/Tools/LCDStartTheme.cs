namespace SELLANOR.Tools
{
    /// <summary>
    /// Themes an LCD page can start, as stored in "LastStartLCDTheme".
    /// </summary>
    public enum LCDStartTheme
    {
        DataTheme_1 = 1,
        DataTheme_2 = 2,
        DataTheme_3 = 3,
        ClockTheme = 4,
        CalendarTheme = 5,
        AlbumTheme = 6,
        MemoTheme = 7,
        WeatherTheme = 8,
        RSSTheme = 9,
        SetupinControl = 10,
        WEBCamTheme = 11,
    }
}
