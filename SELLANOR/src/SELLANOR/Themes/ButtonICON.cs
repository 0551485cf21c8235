/*
 * A Button subclass that adds one Geometry dependency property, SVGData, and points its default
 * style lookup at its own type, so a style keyed by ButtonICON supplies the template.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SELLANOR.Themes
{
    public class ButtonICON : Button
    {
        public static readonly DependencyProperty SVGDataProperty = DependencyProperty.Register("SVGData", typeof(Geometry), typeof(ButtonICON), new PropertyMetadata(Geometry.Empty));
        public Geometry SVGData {
            get { return (Geometry)GetValue(SVGDataProperty); }
            set { SetValue(SVGDataProperty, value); }
        }
        static ButtonICON() {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(ButtonICON), new FrameworkPropertyMetadata(typeof(ButtonICON)));
        }
    }
}
