namespace SELLANOR.Page.MainLCDDisplay
{
    /// <summary>
    /// The registry "SwitchPeriod" values of the LCD pages' demo mode, which switches the theme on a
    /// timer. 1 (the shortest period) is used as a bare number beside these.
    /// </summary>
    public enum DemoMode
    {
        DemoNone = 0,
        Demo1_Hour = 2,
        Demo5_Minute = 5
    }
}
