using System.Windows;

namespace SELLANOR.Common
{
    /// <summary>
    /// Interaction logic for RssSiteDialog.xaml: asks for one RSS site (title, URL, description);
    /// RSSTheme opens it to add a site, or to modify one with the fields filled in.
    /// </summary>
    public partial class RssSiteDialog : Window
    {
        public RssSiteDialog()
        {
            InitializeComponent();
        }

        public string TitleText
        {
            get => TitleTextBox.Text;
            set => TitleTextBox.Text = value;
        }

        public string UrlText
        {
            get => UrlTextBox.Text;
            set => UrlTextBox.Text = value;
        }

        public string DescriptionText
        {
            get => DescriptionTextBox.Text;
            set => DescriptionTextBox.Text = value;
        }

        public string ActionButtonText
        {
            get => ActionButton.Content as string;
            set => ActionButton.Content = value;
        }

        private void ActionButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
