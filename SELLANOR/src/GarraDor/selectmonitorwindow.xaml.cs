/*
 * Dialog that lists every screen reported by WinForms and shows a snapshot of the highlighted one.
 * On confirm it records the screen's index and device name, plus the DXGI adapter and output
 * indices that DxgiMapper maps its bounds to. Callers read the Selected properties once
 * DialogResult is set; all indices stay -1 until a confirm sets them. Changing the selection only
 * updates the preview; selecting happens through the confirm button or a double-click.
 */
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Imaging;

namespace GarraDor
{
    public partial class SelectMonitorWindow : Window
    {
        /// <summary>
        /// Null until a confirm sets it, and cleared again on cancel.
        /// </summary>
        public string SelectedDeviceName { get; private set; }

        // 最終選到的 DXGI 索引
        public int SelectedAdapterIndex { get; private set; } = -1;
        public int SelectedScreenIndex { get; private set; } = -1;
        public int SelectedOutputIndex { get; private set; } = -1;

        public SelectMonitorWindow()
        {

            InitializeComponent();
            LoadMonitors();
            MonitorListBox.SelectedIndex = 0;
            // LoadMonitors already set the index to 0, so the line above raises no change event;
            // the handler is called by hand to draw the first preview.
            MonitorListBox_SelectionChanged(null, null);
        }

        private void LoadMonitors()
        {
            MonitorListBox.Items.Clear();
            // List positions follow Screen.AllScreens order, which Confirm_Click and the preview
            // rely on when indexing back into it.
            var screens = Screen.AllScreens;
            for (int i = 0; i < screens.Length; i++)
            {
                var screen = screens[i];
                string info = $"螢幕 {i}: {(screen.Primary ? "[主畫面] " : "")}" +
                              $"{screen.DeviceName} | {screen.Bounds.Width}x{screen.Bounds.Height} @ X={screen.Bounds.X}, Y={screen.Bounds.Y}";
                MonitorListBox.Items.Add(info);
            }
            MonitorListBox.SelectedIndex = 0;
        }

        private void Confirm_Click(object sender, RoutedEventArgs e)
        {
            if (MonitorListBox.SelectedIndex >= 0)
            {
                SelectedScreenIndex = MonitorListBox.SelectedIndex;

                var screens = Screen.AllScreens;
                var screen = screens[SelectedScreenIndex];
                SelectedDeviceName = screen.DeviceName;

                // ★★★ 改用 WinForms Bounds → DXGI 對應
                var mapped = DxgiMapper.MapScreenToDxgi(screen.Bounds);
                // A screen with no DXGI match closes the dialog with false. The screen index and
                // name are already set, while adapter and output keep their values.
                if (mapped != null)
                {
                    SelectedAdapterIndex = mapped.Value.adapter;
                    SelectedOutputIndex = mapped.Value.output;
                }
                else
                {
                    System.Windows.MessageBox.Show("找不到對應的顯示卡/輸出裝置，無法擷取此螢幕。");
                    DialogResult = false;
                    return;
                }

                // Setting DialogResult closes a window shown with ShowDialog.
                DialogResult = true;
            }
        }

        /// <summary>
        /// Confirm_Click ignores its arguments, so the mouse event args can be passed on unchanged.
        /// </summary>
        private void MonitorListBox_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // 只有雙擊時才選取
            Confirm_Click(sender, e);
        }

        // 取消：Selected 為 null
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Only the screen index and name are cleared; adapter and output indices keep their
            // values.
            SelectedScreenIndex = -1;
            SelectedDeviceName = null;
            DialogResult = false;
        }

        private void MonitorListBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            int idx = MonitorListBox.SelectedIndex;
            if (idx < 0)
                return;
            try
            {
                var screen = Screen.AllScreens[idx];
                System.Drawing.Rectangle bounds = screen.Bounds;
                // Captures the screen at its full pixel size, then round-trips it through PNG to
                // build a WPF image.
                using (Bitmap bmp = new Bitmap(bounds.Width, bounds.Height))
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.CopyFromScreen(bounds.X, bounds.Y, 0, 0, bmp.Size);
                    using (MemoryStream ms = new MemoryStream())
                    {
                        bmp.Save(ms, ImageFormat.Png);
                        ms.Seek(0, SeekOrigin.Begin);
                        var img = new BitmapImage();
                        img.BeginInit();
                        // OnLoad reads the whole stream during EndInit, so the image stays valid
                        // after the MemoryStream is disposed.
                        img.CacheOption = BitmapCacheOption.OnLoad;
                        img.StreamSource = ms;
                        img.EndInit();
                        PreviewImage.Source = img;
                    }
                }
            }
            catch (System.Exception)
            {
                // Any failure while capturing or decoding clears the preview instead of
                // propagating.
                PreviewImage.Source = null;
            }
        }
    }
}
