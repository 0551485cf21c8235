/*
 * A RadioButton subclass that keeps RadioButton's checked-state and grouping behaviour and adds
 * seven dependency properties: two geometries, a stroke width, a note, an image, an int EfTy and a
 * lock visibility. All of them can be set from styles, triggers or bindings. Its static
 * constructor makes WPF resolve the default style by the DisplayMode type.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SELLANOR.Themes
{
    public class DisplayMode : RadioButton
    {
        /// <summary>
        /// Geometry.Empty as the default is a single instance shared by every DisplayMode, not a
        /// copy per control.
        /// </summary>
        public static readonly DependencyProperty SVGDataProperty = DependencyProperty.Register("SVGData", typeof(Geometry), typeof(DisplayMode), new PropertyMetadata(Geometry.Empty));
        public Geometry SVGData {
            get { return (Geometry)GetValue(SVGDataProperty); }
            set { SetValue(SVGDataProperty, value); }
        }
        public static readonly DependencyProperty SVGDataIconProperty = DependencyProperty.Register("SVGDataIcon", typeof(Geometry), typeof(DisplayMode), new PropertyMetadata(Geometry.Empty));
        public Geometry SVGDataIcon {
            get { return (Geometry)GetValue(SVGDataIconProperty); }
            set { SetValue(SVGDataIconProperty, value); }
        }
        /// <summary>
        /// The default must be written 1d, because a plain 1 is an int and registration rejects a
        /// default whose type does not match double.
        /// </summary>
        public static readonly DependencyProperty StrokeThickness1Property = DependencyProperty.Register("StrokeThickness1", typeof(double), typeof(DisplayMode), new PropertyMetadata(1d));
        public double StrokeThickness1 {
            get { return (double)GetValue(StrokeThickness1Property); }
            set { SetValue(StrokeThickness1Property, value); }
        }
        public static readonly DependencyProperty NoteProperty = DependencyProperty.Register("Note", typeof(string), typeof(DisplayMode), new PropertyMetadata(string.Empty));
        public string Note {
            get { return (string)GetValue(NoteProperty); }
            set { SetValue(NoteProperty, value); }
        }
        /// <summary>
        /// No metadata is given, so the default is null until a value is set.
        /// </summary>
        public static readonly DependencyProperty ImageSourceLCDProperty = DependencyProperty.Register("ImageSourceLCD", typeof(ImageSource), typeof(DisplayMode));
        public ImageSource ImageSourceLCD {
            get { return (ImageSource)GetValue(ImageSourceLCDProperty); }
            set { SetValue(ImageSourceLCDProperty, value); }
        }
        /// <summary>
        /// Registered as int with a default of 0, so values set from XAML must convert to int.
        /// </summary>
        public static readonly DependencyProperty EfTyProperty = DependencyProperty.Register("EfTy", typeof(int), typeof(DisplayMode), new PropertyMetadata(0));
        public int EfTy {
            get { return (int)GetValue(EfTyProperty); }
            set { SetValue(EfTyProperty, value); }
        }
        /// <summary>
        /// Collapsed by default; unlike Hidden, it reserves no layout space.
        /// </summary>
        public static readonly DependencyProperty LockVisibilityProperty = DependencyProperty.Register("LockVisibility", typeof(Visibility), typeof(DisplayMode), new PropertyMetadata(Visibility.Collapsed));
        public Visibility LockVisibility {
            get { return (Visibility)GetValue(LockVisibilityProperty); }
            set { SetValue(LockVisibilityProperty, value); }
        }
        static DisplayMode() {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(DisplayMode), new FrameworkPropertyMetadata(typeof(DisplayMode)));
        }
    }
}
