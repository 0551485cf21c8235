/*
 * A RadioButton subclass with one extra Visibility property, LineVisibility, which is Collapsed by
 * default, and a default style keyed by its own type.
 */
using System.Windows;
using System.Windows.Controls;

namespace SELLANOR.Themes
{
    public class RadioButtonSetting : RadioButton
    {
        public static readonly DependencyProperty LineVisibilityProperty = DependencyProperty.Register("LineVisibility", typeof(Visibility), typeof(RadioButtonSetting), new PropertyMetadata(Visibility.Collapsed));
        public Visibility LineVisibility {
            get { return (Visibility)GetValue(LineVisibilityProperty); }
            set { SetValue(LineVisibilityProperty, value); }
        }
        /// <summary>
        /// Without this override, the control would use RadioButton's default style.
        /// </summary>
        static RadioButtonSetting() {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(RadioButtonSetting), new FrameworkPropertyMetadata(typeof(RadioButtonSetting)));
        }
    }
}
