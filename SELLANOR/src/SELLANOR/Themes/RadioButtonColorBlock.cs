/*
 * A RadioButton subclass that adds a Visibility flag and an image as dependency properties, with
 * its default style keyed by its own type.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SELLANOR.Themes
{
    public class RadioButtonColorBlock : RadioButton
    {
        /// <summary>
        /// Starts Collapsed, so it reserves no layout space until it is set to Visible or Hidden.
        /// </summary>
        public static readonly DependencyProperty LineVisibilityProperty = DependencyProperty.Register("LineVisibility", typeof(Visibility), typeof(RadioButtonColorBlock), new PropertyMetadata(Visibility.Collapsed));
        public Visibility LineVisibility {
            get { return (Visibility)GetValue(LineVisibilityProperty); }
            set { SetValue(LineVisibilityProperty, value); }
        }
        /// <summary>
        /// No metadata is given, so the image is null until it is assigned.
        /// </summary>
        public static readonly DependencyProperty ImageColorBlockProperty = DependencyProperty.Register("ImageColorBlock", typeof(ImageSource), typeof(RadioButtonColorBlock));
        public ImageSource ImageColorBlock {
            get { return (ImageSource)GetValue(ImageColorBlockProperty); }
            set { SetValue(ImageColorBlockProperty, value); }
        }
        /// <summary>
        /// Runs once for the type, before any instance exists.
        /// </summary>
        static RadioButtonColorBlock() {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(RadioButtonColorBlock), new FrameworkPropertyMetadata(typeof(RadioButtonColorBlock)));
        }
    }
}
