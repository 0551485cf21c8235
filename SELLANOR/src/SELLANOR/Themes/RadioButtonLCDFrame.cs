/*
 * A public RadioButton subclass with the same two extra properties as RadioButtonEffectM7, an
 * image and DoHeight, registered under its own owner type.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SELLANOR.Themes
{
    public class RadioButtonLCDFrame : RadioButton
    {
        /// <summary>
        /// No metadata is given, so it reads null until an image is set.
        /// </summary>
        public static readonly DependencyProperty ImageSourceLCDProperty = DependencyProperty.Register("ImageSourceLCD", typeof(ImageSource), typeof(RadioButtonLCDFrame));
        public ImageSource ImageSourceLCD {
            get { return (ImageSource)GetValue(ImageSourceLCDProperty); }
            set { SetValue(ImageSourceLCDProperty, value); }
        }
        /// <summary>
        /// Unset instances report 200. The d suffix matters, because an int default would be
        /// rejected for a double property.
        /// </summary>
        public static readonly DependencyProperty DoHeightProperty = DependencyProperty.Register("DoHeight", typeof(double), typeof(RadioButtonLCDFrame), new PropertyMetadata(200d));
        public double DoHeight {
            get { return (double)GetValue(DoHeightProperty); }
            set { SetValue(DoHeightProperty, value); }
        }
        static RadioButtonLCDFrame() {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(RadioButtonLCDFrame), new FrameworkPropertyMetadata(typeof(RadioButtonLCDFrame)));
        }
    }
}
