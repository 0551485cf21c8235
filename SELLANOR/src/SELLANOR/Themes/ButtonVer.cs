/*
 * A Button subclass that carries three Visibility switches and two strings as dependency
 * properties, so styles and bindings can set them. Its default style is looked up by its own type
 * instead of Button's.
 */
using System.Windows;
using System.Windows.Controls;

namespace SELLANOR.Themes
{
    public class ButtonVer : Button
    {
        /// <summary>
        /// The defaults differ: LatVis and LineVis start Visible, while UpVis starts Collapsed and
        /// takes no layout space until it is changed.
        /// </summary>
        public static readonly DependencyProperty LatVisProperty = DependencyProperty.Register("LatVis", typeof(Visibility), typeof(ButtonVer), new PropertyMetadata(Visibility.Visible));
        public static readonly DependencyProperty UpVisProperty = DependencyProperty.Register("UpVis", typeof(Visibility), typeof(ButtonVer), new PropertyMetadata(Visibility.Collapsed));
        public static readonly DependencyProperty LineVisProperty = DependencyProperty.Register("LineVis", typeof(Visibility), typeof(ButtonVer), new PropertyMetadata(Visibility.Visible));
        /// <summary>
        /// Both string properties default to string.Empty rather than null, so an unset Tname or
        /// Verno reads as empty.
        /// </summary>
        public static readonly DependencyProperty TnameProperty = DependencyProperty.Register("Tname", typeof(string), typeof(ButtonVer), new PropertyMetadata(string.Empty));
        public static readonly DependencyProperty VernoProperty = DependencyProperty.Register("Verno", typeof(string), typeof(ButtonVer), new PropertyMetadata(string.Empty));
        public Visibility LatVis {
            get { return (Visibility)GetValue(LatVisProperty); }
            set { SetValue(LatVisProperty, value); }
        }
        public Visibility UpVis {
            get { return (Visibility)GetValue(UpVisProperty); }
            set { SetValue(UpVisProperty, value); }
        }
        public Visibility LineVis {
            get { return (Visibility)GetValue(LineVisProperty); }
            set { SetValue(LineVisProperty, value); }
        }
        public string Tname {
            get { return (string)GetValue(TnameProperty); }
            set { SetValue(TnameProperty, value); }
        }
        public string Verno {
            get { return (string)GetValue(VernoProperty); }
            set { SetValue(VernoProperty, value); }
        }
        /// <summary>
        /// Runs once, before the type is first used; without it the control keeps Button's default
        /// style.
        /// </summary>
        static ButtonVer() {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(ButtonVer), new FrameworkPropertyMetadata(typeof(ButtonVer)));
        }
    }
}
