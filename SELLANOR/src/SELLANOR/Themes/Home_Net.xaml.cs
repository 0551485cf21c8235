/*
 * A UserControl code-behind that only loads its markup and exposes two string dependency
 * properties, UpNet and DownNet, for binding.
 */
using System.Windows;
using System.Windows.Controls;

namespace SELLANOR.Themes
{
    /// <summary>
    /// Home_Net.xaml 的互動邏輯
    /// </summary>
    public partial class Home_Net : UserControl
    {
        /// <summary>
        /// No metadata is given, so both properties default to null, not string.Empty; code that
        /// reads an unset control must expect null.
        /// </summary>
        public static readonly DependencyProperty UpNetProperty = DependencyProperty.Register("UpNet", typeof(string), typeof(Home_Net));
        public static readonly DependencyProperty DownNetProperty = DependencyProperty.Register("DownNet", typeof(string), typeof(Home_Net));
        
        public string UpNet {
            get { return (string)GetValue(UpNetProperty); }
            set { SetValue(UpNetProperty, value); }
        }
        public string DownNet {
            get { return (string)GetValue(DownNetProperty); }
            set { SetValue(DownNetProperty, value); }
        }
        
        public Home_Net()
        {
            InitializeComponent();
        }
    }
}
