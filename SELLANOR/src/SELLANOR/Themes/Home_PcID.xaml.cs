/*
 * A UserControl code-behind that loads its markup and exposes four string dependency properties
 * and two Color dependency properties with preset colours, all settable from XAML or bindings.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SELLANOR.Themes
{
    /// <summary>
    /// Home_PcID.xaml 的互動邏輯
    /// </summary>
    public partial class Home_PcID : UserControl
    {
        /// <summary>
        /// The wrappers only forward to GetValue and SetValue; bindings and styles write to the
        /// value store directly, so any logic placed in a setter would be skipped.
        /// </summary>
        public string TypeId
        {
            get { return (string)GetValue(TypeIdProperty); }
            set { SetValue(TypeIdProperty, value); }
        }
        public string PerId
        {
            get { return (string)GetValue(PerIdProperty); }
            set { SetValue(PerIdProperty, value); }
        }
        public string TemId
        {
            get { return (string)GetValue(TemIdProperty); }
            set { SetValue(TemIdProperty, value); }
        }
        public string NameId
        {
            get { return (string)GetValue(NameIdProperty); }
            set { SetValue(NameIdProperty, value); }
        }
        public Color ColorF
        {
            get { return (Color)GetValue(ColorFProperty); }
            set { SetValue(ColorFProperty, value); }
        }
        public Color ColorE
        {
            get { return (Color)GetValue(ColorEProperty); }
            set { SetValue(ColorEProperty, value); }
        }

        /// <summary>
        /// Static fields are initialised in textual order when the type is first used, and the
        /// wrappers above read them only at run time, so declaring the wrappers first is harmless.
        /// </summary>
        public static readonly DependencyProperty TypeIdProperty = DependencyProperty.Register("TypeId", typeof(string), typeof(Home_PcID));
        public static readonly DependencyProperty PerIdProperty = DependencyProperty.Register("PerId", typeof(string), typeof(Home_PcID));
        public static readonly DependencyProperty TemIdProperty = DependencyProperty.Register("TemId", typeof(string), typeof(Home_PcID));
        public static readonly DependencyProperty NameIdProperty = DependencyProperty.Register("NameId", typeof(string), typeof(Home_PcID));
        /// <summary>
        /// ConvertFromString parses the hex once, at type load; six digits mean full alpha, so
        /// "#EADF8C" gives opaque R 234, G 223, B 140.
        /// </summary>
        public static readonly DependencyProperty ColorFProperty = DependencyProperty.Register("ColorF", typeof(Color), typeof(Home_PcID), new PropertyMetadata((Color)ColorConverter.ConvertFromString("#EADF8C")));
        /// <summary>
        /// In the same way, "#FFCD00" parses to opaque R 255, G 205, B 0.
        /// </summary>
        public static readonly DependencyProperty ColorEProperty = DependencyProperty.Register("ColorE", typeof(Color), typeof(Home_PcID), new PropertyMetadata((Color)ColorConverter.ConvertFromString("#FFCD00")));


        public Home_PcID()
        {
            InitializeComponent();
        }
    }
}
