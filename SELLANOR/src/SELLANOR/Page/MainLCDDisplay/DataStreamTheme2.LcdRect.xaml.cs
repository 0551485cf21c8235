/*
 * Defines a small mutable integer rectangle that only the DataStreamTheme2 control can use.
 */
namespace SELLANOR.Page.MainLCDDisplay
{
    public partial class DataStreamTheme2 : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// As a struct, copies are independent and every field defaults to zero.
        /// </summary>
        private struct LcdRect
        {
            public int X;
            public int Y;
            public int Width;
            public int Height;
        }
    }
}
