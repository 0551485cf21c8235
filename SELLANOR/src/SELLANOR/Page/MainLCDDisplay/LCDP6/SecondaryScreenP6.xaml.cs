/*
 * Edits the selected info layer of an LCD preview and switches its background between a looping
 * video and a still image. The constructor puts the shared MultiVisualHostLCDP6 into myGrid and
 * sets hookSetting as the host's hookSetting callback; for an InfoItem, hookSetting fills the form
 * and then keeps the item in selectedInfoItem. Each field's TextChanged handler clamps or resets
 * its input and writes it to that item through an UpdateLayer method, which does nothing while no
 * item is selected. Sensor radio buttons come from HookCPUidData, whose Tag values are list
 * positions that Information and RadioButton_ClickInfor both rely on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using GarraDor;
using DalsaVio;

namespace SELLANOR.Page.MainLCDDisplay.LCDP6
{
    /// <summary>
    /// Interaction logic for SecondaryScreenP6.xaml
    /// </summary>
    public partial class SecondaryScreenP6 : Window
    {
        /// <summary>
        /// Main window read from the application properties; its resources supply the radio button
        /// template in HookCPUidData.
        /// </summary>
        private Main winmain;
        private SerialMessenger messenger;
        private MultiVisualHostLCDP6 multiVisualHostLCDP6;
        /// <summary>
        /// Layer being edited; null while the reported layer is not an InfoItem, which turns every
        /// UpdateLayer method into a no-op.
        /// </summary>
        private MultiVisualHostLCDP6.InfoItem selectedInfoItem;
        private string APP_PATH = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
        private string Mp4Path = "";
        private string ImgPath = "";
        /// <summary>
        /// Sensor list last passed to HookCPUidData; each radio button's Tag is an index into it,
        /// so the list and the buttons are replaced together.
        /// </summary>
        private List<CPUID.SENSOR> sourceScrollViewer_P6 = new List<CPUID.SENSOR>();
        /// <summary>
        /// Upper bounds for layer X and Y, matching the 2240 by 1080 size the background image is
        /// cropped to.
        /// </summary>
        private const double MAX_X = 2240;
        private const double MAX_Y = 1080;

        public SecondaryScreenP6() { InitializeComponent(); }

        public SecondaryScreenP6(SerialMessenger messenger, MultiVisualHostLCDP6 multiVisualHostLCDP6)
        {
            InitializeComponent();
            Closing += SecondaryScreen_Closing;
            this.messenger = messenger;
            this.multiVisualHostLCDP6 = multiVisualHostLCDP6;
            // From here on, the host reports layer selections to this window through hookSetting.
            this.multiVisualHostLCDP6.hookSetting = hookSetting;
            winmain = (Main)Application.Current.Properties["winmain"];
            myGrid?.Children.Add(multiVisualHostLCDP6);
            multiVisualHostLCDP6.Redraw();
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        }

        private void Button_Click_CloseWindow(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            Close();
        }

        private void SecondaryScreen_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Detaching the host when the window closes lets the same host element be placed in
            // another parent later, since a WPF element can have only one parent.
            myGrid.Children.Remove(multiVisualHostLCDP6);
        }

        // media 區  --start
        public void StartBackgroundMedia(string path = "")
        {
            Console.WriteLine("StartBackgroundMedia---2");
            // An empty path selects the bundled default video under the application folder.
            if (path.Length == 0)
                backgroundMediaViewer.Source = new Uri(APP_PATH + "\\2240x1080\\video\\v20251222103921.mp4");
            else
                backgroundMediaViewer.Source = new Uri(path);

            backgroundMediaViewer.Play();
            // Video and image are exclusive: starting the video hides and clears the image, and
            // StartBackgroundImg in turn stops the video.
            StopBackgroundImg();
        }

        public void StopBackgroundMedia()
        {
            backgroundMediaViewer.Stop();
            Console.WriteLine("StopBackgroundMedia");
        }

        public void HookBackGroundPlay(string pathMp4, string pathImg)
        {
            Console.WriteLine("HookBackGroundPlay---1");
            Console.WriteLine("pathMp4 " + pathMp4);
            Console.WriteLine("pathImg " + pathImg);
            // If both paths are given, the video starts first and StartBackgroundImg then stops
            // it, so the image is what stays shown; empty paths leave the current background as it
            // is.
            if (pathMp4.Length != 0) StartBackgroundMedia(pathMp4);
            if (pathImg.Length != 0) StartBackgroundImg(pathImg);
        }

        private void backgroundMediaElement_MediaEnded(object sender, RoutedEventArgs e)
        {
            // Rewinding and playing again on MediaEnded makes the background video loop.
            backgroundMediaViewer.Position = TimeSpan.Zero;
            backgroundMediaViewer.Play();
        }

        public void StartBackgroundImg(string path = "")
        {
            Console.WriteLine("StartBackgroundImg---2");
            if (path.Length == 0) path = APP_PATH + @"\2240x1080\P6-2400x1080.jpg";
            // The file is resized and cropped to 2240 by 1080 into a byte array, which is then
            // decoded into the image source.
            backgroundImage.Source = GACommonMedia.GetImageFromByteArray(GACommonMedia.ResizeAndCropImage(path, 2240, 1080));
            backgroundImage.Visibility = Visibility.Visible;
            StopBackgroundMedia();
        }

        public void StopBackgroundImg()
        {
            backgroundImage.Visibility = Visibility.Collapsed;
            // Clearing Source as well as collapsing drops the reference to the decoded image.
            backgroundImage.Source = null;
        }

        public void hookSetting(MultiVisualHostLCDP6.LayerItem layerItem)
        {
            // Shows at most one decimal, so an X of 12.34 displays as 12.3; the item keeps its
            // unrounded value because no item is selected while the form is being filled.
            void XYorder(double X, double Y)
            {
                X_order.Text = X.ToString("0.#");
                Y_order.Text = Y.ToString("0.#");
            }

            void Information(MultiVisualHostLCDP6.InfoItem infoItem)
            {
                // Picks the button to check. Candidates match both the item's Device and Sensor
                // indices; among them, the one whose deviceNo equals DeviceId wins, otherwise one
                // with deviceNo 0, otherwise -1. With no candidates at all the index stays 0, so
                // the first button is checked.
                int itemToCheckIndex = 0;

                var indexedSensors = sourceScrollViewer_P6
                    .Select((s, idx) => new { Sensor = s, Index = idx })
                    .Where(x => x.Sensor.deviceIndex == infoItem.Device && x.Sensor.sensorIndex == infoItem.Sensor).ToList();
                // Logs each sensor next to the item's values; it has no effect on the chosen
                // index.
                foreach (var s in sourceScrollViewer_P6)
                {
                    Console.WriteLine($"deviceIndex {s.deviceIndex}  infoItem {infoItem.Device}");
                    Console.WriteLine($"sensorIndex {s.sensorIndex}  infoItem {infoItem.Sensor}");
                    Console.WriteLine("deviceName " + s.deviceName + "  infoItem " + infoItem.DeviceName);
                    Console.WriteLine("sensorName " + s.sensorName + "  infoItem " + infoItem.SensorName);
                }
                if (indexedSensors.Count == 0)
                    itemToCheckIndex = 0;
                else
                {
                    var targetItem = indexedSensors.FirstOrDefault(x => x.Sensor.deviceNo == infoItem.DeviceId);
                    if (targetItem != null)
                    {
                        itemToCheckIndex = targetItem.Index;
                    }

                    if (targetItem == null)
                    {
                        var targetItem2 = indexedSensors.FirstOrDefault(x => x.Sensor.deviceNo == 0);
                        // -1 matches no button Tag, so no button is checked by this call.
                        itemToCheckIndex = targetItem2?.Index ?? -1;
                    }
                }
                Console.WriteLine($"Information mi {itemToCheckIndex}");
                // Tags hold int positions, so both sides are compared as strings; for example,
                // index 3 checks the fourth button built by HookCPUidData.
                var targetRadioButton = myUniformGrid.Children.OfType<RadioButton>().FirstOrDefault(x => (x.Tag?.ToString() == itemToCheckIndex.ToString()));

                if (targetRadioButton != null)
                {
                    targetRadioButton.IsChecked = true;

                    targetRadioButton.BringIntoView();
                }
            }

            void InText(string Text)
            {
                TextBoxText.Text = Text;
            }

            void InColor(System.Windows.Media.Brush color)
            {
                Console.WriteLine("color " + color.ToString());
                // The brush's text form, #AARRGGBB for a SolidColorBrush, is parsed back into a
                // Color so its channels can be read.
                Color colorSet = (Color)ColorConverter.ConvertFromString(color.ToString());

                byte R = colorSet.R;
                byte G = colorSet.G;
                byte B = colorSet.B;

                ColorFill_Title.Fill = color;
                ColorTextR_Title.Text = R.ToString();
                ColorTextG_Title.Text = G.ToString();
                ColorTextB_Title.Text = B.ToString();
            }

            void InFontFamily(string Font)
            {
                FontFamily_Title.Text = Font;
            }

            void InFontSize(double NameSize, double DataSize, double UnitSize)
            {
                Size_Title.Text = NameSize.ToString();
                Data_Title.Text = DataSize.ToString();
                Unit_Title.Text = UnitSize.ToString();
            }

            // Cleared before the form is filled. The setters below raise TextChanged, and with no
            // selected item those handlers skip writing, so reformatted display values flow back
            // into neither this item nor the previously selected one.
            selectedInfoItem = null;   // 先清空

            if (layerItem is MultiVisualHostLCDP6.InfoItem infoItem)
            {
                XYorder(infoItem.X, infoItem.Y);
                Information(infoItem);
                InText(infoItem.Text);
                InColor(infoItem.color);
                InFontFamily(infoItem.Font);
                InFontSize(infoItem.NameSize, infoItem.DataSize, infoItem.UnitSize);

                selectedInfoItem = infoItem;   // ✅ 這裡才指定
            }
        }

        private void X_order_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Accepts a typed chunk only if it parses as a number on its own, so digits pass while
            // a lone minus sign or decimal point is blocked.
            e.Handled = !double.TryParse(e.Text, out _);
        }

        private void X_order_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Clamps the value to 0..MAX_X and writes the result back, so 3000 becomes 2240; text
            // that does not parse, such as an emptied box, is reset to 0 without touching the
            // item.
            if (double.TryParse(X_order.Text, out double value))
            {
                if (value < 0d) value = 0d;
                if (value > MAX_X) value = MAX_X;
                X_order.Text = value.ToString();
                // Moves the caret to the end after Text is reassigned, so typing continues after
                // the last character.
                X_order.CaretIndex = X_order.Text.Length;
                UpdateLayerX(value);
            }
            else
            {
                X_order.Text = "0";
                X_order.CaretIndex = X_order.Text.Length;
            }
        }

        private void UpdateLayerX(double x)
        {
            if (selectedInfoItem == null) return;
            selectedInfoItem.X = x;
        }

        private void Y_order_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            e.Handled = !double.TryParse(e.Text, out _);
        }

        private void Y_order_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Same handling as X but bounded by MAX_Y, so 1500 becomes 1080.
            if (double.TryParse(Y_order.Text, out double value))
            {
                if (value < 0d) value = 0d;
                if (value > MAX_Y) value = MAX_Y;
                Y_order.Text = value.ToString();
                Y_order.CaretIndex = Y_order.Text.Length;
                UpdateLayerY(value);
            }
            else
            {
                Y_order.Text = "0";
                Y_order.CaretIndex = Y_order.Text.Length;
            }
        }

        private void UpdateLayerY(double y)
        {
            if (selectedInfoItem == null) return;
            selectedInfoItem.Y = y;
        }

        private void TextBoxText_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Runs on every keystroke, so the item's text follows the box as it is typed.
            UpdateLayerText(TextBoxText.Text);
        }

        private void UpdateLayerText(string Text)
        {
            if (selectedInfoItem == null) return;
            selectedInfoItem.Text = Text;
        }

        private void ColorTextR_Title_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Accepts a typed chunk only if it parses as a byte, 0 to 255, on its own.
            e.Handled = !byte.TryParse(e.Text, out _);
        }

        private void ColorTextR_Title_TextChanged(object sender, TextChangedEventArgs e)
        {

            // byte.TryParse refuses anything outside 0 to 255, so typing 30 and then another 0
            // gives 300, which fails to parse and resets the box to 0.
            if (byte.TryParse(ColorTextR_Title.Text, out byte value))
            {
                if (value < 0) value = 0;
                if (value > 255) value = 255;
                ColorTextR_Title.Text = value.ToString();
                ColorTextR_Title.CaretIndex = ColorTextR_Title.Text.Length;
                UpdateLayerColorTextR(value);

            }
            else
            {
                ColorTextR_Title.Text = "0";
                ColorTextR_Title.CaretIndex = ColorTextR_Title.Text.Length;
            }
        }

        private void UpdateLayerColorTextR(byte R)
        {
            if (selectedInfoItem == null) return;
            // Builds a new brush from the current color, keeping alpha, G and B: with #FF102030
            // and R set to 200, the item gets A 255, R 200, G 32, B 48.
            Color srcColor = ((SolidColorBrush)selectedInfoItem.color).Color;

            if (selectedInfoItem != null)
                selectedInfoItem.color = new SolidColorBrush(Color.FromArgb(srcColor.A, R, srcColor.G, srcColor.B));
        }

        private void ColorTextG_Title_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            e.Handled = !byte.TryParse(e.Text, out _);
        }

        private void ColorTextG_Title_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (byte.TryParse(ColorTextG_Title.Text, out byte value))
            {
                if (value < 0) value = 0;
                if (value > 255) value = 255;
                ColorTextG_Title.Text = value.ToString();
                ColorTextG_Title.CaretIndex = ColorTextG_Title.Text.Length;
                UpdateLayerColorTextG(value);
            }
            else
            {
                ColorTextG_Title.Text = "0";
                ColorTextG_Title.CaretIndex = ColorTextG_Title.Text.Length;
            }
        }

        private void UpdateLayerColorTextG(byte G)
        {
            if (selectedInfoItem == null) return;
            // Same rebuild as the red channel, replacing only green.
            Color srcColor = ((SolidColorBrush)selectedInfoItem.color).Color;
            if (selectedInfoItem != null)
                selectedInfoItem.color = new SolidColorBrush(Color.FromArgb(srcColor.A, srcColor.R, G, srcColor.B));
        }

        private void ColorTextB_Title_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            e.Handled = !byte.TryParse(e.Text, out _);
        }

        private void ColorTextB_Title_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (byte.TryParse(ColorTextB_Title.Text, out byte value))
            {
                if (value < 0) value = 0;
                if (value > 255) value = 255;
                ColorTextB_Title.Text = value.ToString();
                ColorTextB_Title.CaretIndex = ColorTextB_Title.Text.Length;
                UpdateLayerColorTextB(value);
            }
            else
            {
                ColorTextB_Title.Text = "0";
                ColorTextB_Title.CaretIndex = ColorTextB_Title.Text.Length;
            }
        }

        private void UpdateLayerColorTextB(byte B)
        {
            if (selectedInfoItem == null) return;
            // Same rebuild, replacing only blue.
            Color srcColor = ((SolidColorBrush)selectedInfoItem.color).Color;

            if (selectedInfoItem != null)
                selectedInfoItem.color = new SolidColorBrush(Color.FromArgb(srcColor.A, srcColor.R, srcColor.G, B));
        }

        private void TextBlock_MouseDown_Title(object sender, MouseButtonEventArgs e)
        {
            FontPickerWindow fontPicker = new FontPickerWindow();


            // Centers the picker on the primary screen using the Width and Height it was created
            // with; Manual placement makes these Left and Top values take effect.
            fontPicker.WindowStartupLocation = WindowStartupLocation.Manual;
            fontPicker.Left = (SystemParameters.PrimaryScreenWidth - fontPicker.Width) / 2;
            fontPicker.Top = (SystemParameters.PrimaryScreenHeight - fontPicker.Height) / 2;


            // Only a true result, from OK with a selection, changes the label and the item; the
            // label is also redrawn in the chosen font.
            if (fontPicker.ShowDialog() == true)
            {
                FontFamily_Title.Text = fontPicker.SelectedFont;
                FontFamily_Title.FontFamily = new FontFamily(fontPicker.SelectedFont);
                UpdateLayerFont(fontPicker.SelectedFont);
            }
        }

        private void UpdateLayerFont(string Font)
        {
            if (selectedInfoItem == null) return;
            selectedInfoItem.Font = Font;
        }

        private void Size_Title_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            e.Handled = !double.TryParse(e.Text, out _);
        }

        private void Size_Title_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Font sizes have no upper bound; negatives clamp to 0 and text that does not parse
            // resets to 0.
            if (double.TryParse(Size_Title.Text, out double value))
            {
                if (value < 0d) value = 0d;
                Size_Title.Text = value.ToString();
                Size_Title.CaretIndex = Size_Title.Text.Length;
                UpdateLayerFontSize(value);
            }
            else
            {
                Size_Title.Text = "0";
                Size_Title.CaretIndex = Size_Title.Text.Length;
            }
        }

        /// <summary>
        /// Name, data and unit sizes are edited through three separate boxes that follow the same
        /// rules.
        /// </summary>
        private void UpdateLayerFontSize(double i)
        {
            if (selectedInfoItem == null) return;
            selectedInfoItem.NameSize = i;
        }

        private void Data_Title_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            e.Handled = !double.TryParse(e.Text, out _);
        }

        private void Data_Title_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (double.TryParse(Data_Title.Text, out double value))
            {
                if (value < 0d) value = 0d;
                Data_Title.Text = value.ToString();
                Data_Title.CaretIndex = Data_Title.Text.Length;
                UpdateLayerFontSizeData(value);
            }
            else
            {
                Data_Title.Text = "0";
                Data_Title.CaretIndex = Data_Title.Text.Length;
            }
        }

        private void UpdateLayerFontSizeData(double i)
        {
            if (selectedInfoItem == null) return;
            selectedInfoItem.DataSize = i;
        }

        private void Unit_Title_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            e.Handled = !double.TryParse(e.Text, out _);
        }

        private void Unit_Title_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (double.TryParse(Unit_Title.Text, out double value))
            {
                if (value < 0d) value = 0d;
                Unit_Title.Text = value.ToString();
                Unit_Title.CaretIndex = Unit_Title.Text.Length;
                UpdateLayerFontSizeUnit(value);
            }
            else
            {
                Unit_Title.Text = "0";
                Unit_Title.CaretIndex = Unit_Title.Text.Length;
            }
        }

        private void UpdateLayerFontSizeUnit(double i)
        {
            if (selectedInfoItem == null) return;
            selectedInfoItem.UnitSize = i;
        }

        public void HookCPUidData(List<CPUID.SENSOR> sourceScrollViewer)
        {
            // Rebuilds the sensor buttons from scratch; each Tag is the 0-based position, so the
            // third sensor gets Tag 2.
            myUniformGrid.Children.Clear();
            // Only the reference is stored, and later lookups index into this same list.
            sourceScrollViewer_P6 = sourceScrollViewer;
            int count0 = 0;
            foreach (CPUID.SENSOR s in sourceScrollViewer_P6)
            {
                RadioButton rb = new RadioButton()
                {
                    Template = (ControlTemplate)winmain.FindResource("RadioButtonTemplate1"),
                    Margin = new Thickness(0, 0, 0, 21),
                    FontFamily = new FontFamily("Poppins Medium"),
                    FontSize = 16,
                    Foreground = (SolidColorBrush)new BrushConverter().ConvertFromString("#C5BCBC"),
                    Content = s.UiText,
                    Tag = count0
                };

                rb.Click += RadioButton_ClickInfor;
                myUniformGrid.Children.Add(rb);
                Console.WriteLine($"HookCPUidData {count0}");
                count0++;
            }
        }

        private void RadioButton_ClickInfor(object sender, RoutedEventArgs e)
        {
            // With no selected item, a click changes no layer, although the button still shows as
            // checked.
            if (selectedInfoItem == null) return;

            RadioButton rb = (RadioButton)sender;
            int tag0 = Convert.ToInt32(rb.Tag);
            // Tag indexes the list from HookCPUidData. The item's text becomes UiText plus the
            // device and sensor indices, such as " 2 : 5", and is set on the item directly while
            // TextBoxText keeps its old content.
            CPUID.SENSOR sensorItem = sourceScrollViewer_P6[tag0];
            UpdateLayerText(sensorItem.UiText + $" {sensorItem.deviceIndex} : {sensorItem.sensorIndex}");
            // Device, Sensor and DeviceId are the keys Information matches on, so reselecting this
            // layer finds this sensor again unless an earlier entry shares all three values.
            selectedInfoItem.Device = sensorItem.deviceIndex;
            selectedInfoItem.Sensor = sensorItem.sensorIndex;
            selectedInfoItem.DeviceName = sensorItem.deviceName;
            selectedInfoItem.SensorName = sensorItem.sensorName;
            selectedInfoItem.DeviceId = sensorItem.deviceNo;
        }
}
}
