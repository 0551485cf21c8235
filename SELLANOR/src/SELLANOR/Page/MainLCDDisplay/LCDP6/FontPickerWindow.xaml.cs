/*
 * Shows a modal list of font names, one fixed entry followed by every installed system font
 * family, and hands the chosen name back through SelectedFont with a true dialog result when OK is
 * pressed with a row selected.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace SELLANOR.Page.MainLCDDisplay.LCDP6
{
    public partial class FontPickerWindow : Window
    {
        public string SelectedFont { get; private set; }

        public FontPickerWindow()
        {
            InitializeComponent();

            FontList.Items.Add("Poppins Regular");
            // System fonts
            foreach (FontFamily font in Fonts.SystemFontFamilies)
            {
                FontList.Items.Add(font.Source);
            }
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            // With no row selected the window closes without setting DialogResult, so ShowDialog
            // does not return true and SelectedFont stays null.
            if (FontList.SelectedItem != null)
            {
                SelectedFont = FontList.SelectedItem.ToString();
                this.DialogResult = true;
            }
            this.Close();
        }
    }
}
