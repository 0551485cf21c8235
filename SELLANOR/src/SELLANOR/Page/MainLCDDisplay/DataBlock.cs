namespace SELLANOR.Page.MainLCDDisplay
{
    /// <summary>
    /// One readout block of a data theme frame: title, value and unit text, the WPF font size of
    /// each line and the colour all three are drawn in.
    /// </summary>
    public class DataBlock
    {
        public string Title { get; }
        public string Data { get; }
        public string Unit { get; }
        public double TitleSize { get; }
        public double DataSize { get; }
        public double UnitSize { get; }
        public System.Drawing.Color Color { get; }

        public DataBlock(string title, string data, string unit, double titleSize, double dataSize, double unitSize, System.Drawing.Color color)
        {
            Title = title;
            Data = data;
            Unit = unit;
            TitleSize = titleSize;
            DataSize = dataSize;
            UnitSize = unitSize;
            Color = color;
        }
    }
}
