/*
 * Has the same shape as RadioButtonColorBlock but is a separate type whose property names carry an
 * _M7 suffix, so setters and bindings must use LineVisibility_M7 and ImageColorBlock_M7.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SELLANOR.Themes
{
    public class RadioButtonColorBlock_M7 : RadioButton
    {
        /// <summary>
        /// The registered string must equal the wrapper's name, because XAML and bindings find the
        /// property by that string. The default is Collapsed.
        /// </summary>
        public static readonly DependencyProperty LineVisibility_M7Property = DependencyProperty.Register("LineVisibility_M7", typeof(Visibility), typeof(RadioButtonColorBlock_M7), new PropertyMetadata(Visibility.Collapsed));
        public Visibility LineVisibility_M7 {
            get { return (Visibility)GetValue(LineVisibility_M7Property); }
            set { SetValue(LineVisibility_M7Property, value); }
        }
        /// <summary>
        /// Null by default, since no metadata is given.
        /// </summary>
        public static readonly DependencyProperty ImageColorBlock_M7Property = DependencyProperty.Register("ImageColorBlock_M7", typeof(ImageSource), typeof(RadioButtonColorBlock_M7));
        public ImageSource ImageColorBlock_M7 {
            get { return (ImageSource)GetValue(ImageColorBlock_M7Property); }
            set { SetValue(ImageColorBlock_M7Property, value); }
        }
        /// <summary>
        /// The default style is looked up under this type's key, not RadioButton's.
        /// </summary>
        static RadioButtonColorBlock_M7() {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(RadioButtonColorBlock_M7), new FrameworkPropertyMetadata(typeof(RadioButtonColorBlock_M7)));
        }
    }
}
