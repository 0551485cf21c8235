/*
 * Dialog that shows a loading overlay until SetFormats supplies the YouTube formats. It then lists
 * them sorted in a grid and returns the chosen item's ID through SelectedFormatID when the user
 * confirms with OK or a double-click.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace GarraDor
{
    public partial class YoutubeFormatSelWindow : Window
    {
        public string SelectedFormatID { get; private set; }

        public YoutubeFormatSelWindow()
        {
            InitializeComponent();
            dgFormats.Visibility = Visibility.Hidden;
            LoadingOverlay.Visibility = Visibility.Visible;
        }

        public void SetFormats(List<YouTubeFormatItem> formats)
        {
            // The default view is shared by every binding to this same list instance, so the sort
            // by Resolution then CodecRank applies there too.
            var view = System.Windows.Data.CollectionViewSource.GetDefaultView(formats);

            view.SortDescriptions.Clear();
            view.SortDescriptions.Add(
                new SortDescription("Resolution", ListSortDirection.Ascending));
            view.SortDescriptions.Add(
                new SortDescription("CodecRank", ListSortDirection.Ascending));

            dgFormats.ItemsSource = view;
            LoadingOverlay.Visibility = Visibility.Hidden;
            dgFormats.Visibility = Visibility.Visible;

            if (dgFormats.Items.Count > 0)
                dgFormats.SelectedIndex = 0;
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            // With no row selected, OK does nothing and the dialog stays open.
            if (dgFormats.SelectedItem is YouTubeFormatItem item)
            {
                SelectedFormatID = item.ID;
                DialogResult = true;
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
        private void dgFormats_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // The OK handler does not read its arguments, so passing null to it works.
            BtnOk_Click(null, null);
        }
    }
}
