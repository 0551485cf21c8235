using System.Windows;

namespace SELLANOR.Page.LCDDisplay
{
    /// <summary>
    /// The full-screen window on the Atlas P6 case panel (a 440x1920 USB monitor); the managers in
    /// SELLANOR.Common place it on the panel and tell it which monitor it is on.
    /// </summary>
    public partial class AtlasP6LCDWindow : Window
    {
        public AtlasP6LCDWindow()
        {
            InitializeComponent();
        }

        public void SetMonitorInfo(string deviceName, int width, int height)
        {
            MonitorInfoText.Text = $"{deviceName}  {width} x {height}";
        }
    }
}
