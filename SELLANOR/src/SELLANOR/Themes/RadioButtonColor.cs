/*
 * A RadioButton subclass that adds a Color and a string note as dependency properties; its default
 * style is resolved by its own type.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SELLANOR.Themes
{
    public class RadioButtonColor : RadioButton
    {
        /// <summary>
        /// "#FFFFFF" parses to opaque white (255, 255, 255). Color is a value type, so every
        /// instance reads its own copy of the default.
        /// </summary>
        public static readonly DependencyProperty ColorBlockProperty = DependencyProperty.Register("ColorBlock", typeof(Color), typeof(RadioButtonColor), new PropertyMetadata((Color)ColorConverter.ConvertFromString("#FFFFFF")));
        public Color ColorBlock {
            get { return (Color)GetValue(ColorBlockProperty); }
            set { SetValue(ColorBlockProperty, value); }
        }
        /// <summary>
        /// Defaults to string.Empty, so ColorNote reads as empty, not null.
        /// </summary>
        public static readonly DependencyProperty ColorNoteProperty = DependencyProperty.Register("ColorNote", typeof(string), typeof(RadioButtonColor), new PropertyMetadata(string.Empty));
        public string ColorNote {
            get { return (string)GetValue(ColorNoteProperty); }
            set { SetValue(ColorNoteProperty, value); }
        }
        static RadioButtonColor() {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(RadioButtonColor), new FrameworkPropertyMetadata(typeof(RadioButtonColor)));
        }
    }
}
