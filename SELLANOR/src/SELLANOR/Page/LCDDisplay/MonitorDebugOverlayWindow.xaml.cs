using System.Windows;

namespace SELLANOR.Page.LCDDisplay
{
    /// <summary>
    /// A small topmost label that MonitorDebugOverlayManager places on each monitor.
    /// </summary>
    public partial class MonitorDebugOverlayWindow : Window
    {
        public MonitorDebugOverlayWindow()
        {
            InitializeComponent();
        }

        public void SetText(string text)
        {
            InfoText.Text = text;
        }
    }
}
