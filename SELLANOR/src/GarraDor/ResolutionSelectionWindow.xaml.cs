/*
 * A dialog that lists camera resolutions sorted by pixel count, largest first, and returns the
 * picked entry's position in the caller's list through SelectedIndex. Confirm and double-click
 * accept the selected entry; Cancel and Escape close with a false result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace GarraDor
{
    public class ResolutionItem
    {
        public int Index { get; set; }
        public string DisplayText { get; set; }
    }

    public partial class ResolutionSelectionWindow : Window
    {
        /// <summary>
        /// Stays -1 unless an entry is confirmed; the value indexes the list given to the
        /// constructor, not the sorted display.
        /// </summary>
        public int SelectedIndex { get; private set; } = -1;

        public ResolutionSelectionWindow(List<CameraResolution> resolutions)
        {
            InitializeComponent();

            // Each entry keeps its original index before sorting, so the sorted view still maps
            // back to the caller's list.
            var items = resolutions
                .Select((r, i) => new
                {
                    Width = r.Width,
                    Height = r.Height,
                    Index = i,
                    DisplayText = $"{r.Width} x {r.Height}",
                })
                .OrderByDescending(item =>
                {
                    // The size is read back from the display text, e.g. "1920 x 1080" gives
                    // 2,073,600 and sorts ahead of "1280 x 720" at 921,600; equal sizes keep their
                    // input order.
                    var parts = item.DisplayText.Split('x');
                    int w = int.Parse(parts[0].Trim());
                    int h = int.Parse(parts[1].Trim());
                    return w * h;
                })
                .Select(item => new ResolutionItem
                {
                    Index = item.Index,
                    DisplayText = item.DisplayText
                })
                .ToList();

            ResolutionListBox.ItemsSource = items;

            // Registered with handledEventsToo set to true, so this handler still receives Escape
            // after the preview handler marks it handled.
            this.AddHandler(KeyDownEvent, new KeyEventHandler(ResolutionSelectionWindow_KeyDown), true);
            this.PreviewKeyDown += ResolutionSelectionWindow_PreviewKeyDown;
        }

        private void Confirm_Click(object sender, RoutedEventArgs e)
        {
            // With nothing selected the click does nothing and the window stays open.
            if (ResolutionListBox.SelectedItem is ResolutionItem selected)
            {
                SelectedIndex = selected.Index;
                DialogResult = true;
                Close();
            }
        }

        private void ResolutionListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (ResolutionListBox.SelectedItem is ResolutionItem selected)
            {
                SelectedIndex = selected.Index;
                DialogResult = true;
                Close();
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void ResolutionSelectionWindow_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                DialogResult = false;
                Close();
            }
        }

        private void ResolutionSelectionWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // Marking Escape handled in the tunneling phase keeps controls inside the window
                // from acting on it, while the KeyDown handler above still closes the window.
                e.Handled = true;
            }
        }
    }
}
