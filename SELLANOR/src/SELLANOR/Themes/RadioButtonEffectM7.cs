/*
 * An internal RadioButton subclass, usable only inside this assembly, that adds an image and a
 * double DoHeight as dependency properties, with its default style keyed by its own type.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SELLANOR.Themes
{
    internal class RadioButtonEffectM7 : RadioButton
    {
        /// <summary>
        /// Null until set, because no metadata is given.
        /// </summary>
        public static readonly DependencyProperty ImageSVGProperty = DependencyProperty.Register("ImageSVG", typeof(ImageSource), typeof(RadioButtonEffectM7));
        public ImageSource ImageSVG {
            get { return (ImageSource)GetValue(ImageSVGProperty); }
            set { SetValue(ImageSVGProperty, value); }
        }
        /// <summary>
        /// The 200d keeps the default typed as double to match the registration, so an unset
        /// control reads 200.
        /// </summary>
        public static readonly DependencyProperty DoHeightProperty = DependencyProperty.Register("DoHeight", typeof(double), typeof(RadioButtonEffectM7), new PropertyMetadata(200d));
        public double DoHeight {
            get { return (double)GetValue(DoHeightProperty); }
            set { SetValue(DoHeightProperty, value); }
        }
        static RadioButtonEffectM7() {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(RadioButtonEffectM7), new FrameworkPropertyMetadata(typeof(RadioButtonEffectM7)));
        }
    }
}
