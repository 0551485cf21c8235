/*
 * A RadioButton subclass that adds five dependency properties: a note, two Visibility switches, a
 * Geometry and a User string. Values set from a style, trigger or binding go straight to the
 * property system, not through the CLR wrappers. Default style lookup uses this type.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SELLANOR.Themes
{
    public class RadioButtonMenuIcon : RadioButton
    {
        /// <summary>
        /// Defaults to an empty string, as User below does, so neither reads null when unset.
        /// </summary>
        public static readonly DependencyProperty NoteProperty = DependencyProperty.Register("Note", typeof(string), typeof(RadioButtonMenuIcon), new PropertyMetadata(string.Empty));
        public string Note {
            get { return (string)GetValue(NoteProperty); }
            set { SetValue(NoteProperty, value); }
        }
        /// <summary>
        /// An unset instance has LineVisibility Visible and ChildVisibility Collapsed; swapping
        /// these defaults changes every control that does not set them.
        /// </summary>
        public static readonly DependencyProperty LineVisibilityProperty = DependencyProperty.Register("LineVisibility", typeof(Visibility), typeof(RadioButtonMenuIcon), new PropertyMetadata(Visibility.Visible));
        public Visibility LineVisibility {
            get { return (Visibility)GetValue(LineVisibilityProperty); }
            set { SetValue(LineVisibilityProperty, value); }
        }
        public static readonly DependencyProperty ChildVisibilityProperty = DependencyProperty.Register("ChildVisibility", typeof(Visibility), typeof(RadioButtonMenuIcon), new PropertyMetadata(Visibility.Collapsed));
        public Visibility ChildVisibility {
            get { return (Visibility)GetValue(ChildVisibilityProperty); }
            set { SetValue(ChildVisibilityProperty, value); }
        }
        /// <summary>
        /// The default is Geometry.Empty, an empty, frozen geometry rather than null.
        /// </summary>
        public static readonly DependencyProperty SVGDataProperty = DependencyProperty.Register("SVGData", typeof(Geometry), typeof(RadioButtonMenuIcon), new PropertyMetadata(Geometry.Empty));
        public Geometry SVGData {
            get { return (Geometry)GetValue(SVGDataProperty); }
            set { SetValue(SVGDataProperty, value); }
        }
        public static readonly DependencyProperty UserProperty = DependencyProperty.Register("User", typeof(string), typeof(RadioButtonMenuIcon), new PropertyMetadata(string.Empty));
        public string User {
            get { return (string)GetValue(UserProperty); }
            set { SetValue(UserProperty, value); }
        }
        /// <summary>
        /// This must stay static, because metadata overrides apply per type and OverrideMetadata
        /// throws if it is called twice for the same type.
        /// </summary>
        static RadioButtonMenuIcon() {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(RadioButtonMenuIcon), new FrameworkPropertyMetadata(typeof(RadioButtonMenuIcon)));
        }
    }
}
