/*
 * A UserControl code-behind that exposes NameDrive and PerDrive for binding and, when constructed,
 * loads a bitmap from an application resource and assigns it to bb.ImageSource.
 */
using System;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows;

namespace SELLANOR.Themes
{
    /// <summary>
    /// Home_Drive.xaml 的互動邏輯
    /// </summary>
    public partial class Home_Drive : UserControl
    {
        /// <summary>
        /// Registered without metadata, so NameDrive defaults to null and PerDrive to 0.0.
        /// </summary>
        public static readonly DependencyProperty NameDriveProperty = DependencyProperty.Register("NameDrive", typeof(string), typeof(Home_Drive));
        public static readonly DependencyProperty PerDriveProperty = DependencyProperty.Register("PerDrive", typeof(double), typeof(Home_Drive));

        public string NameDrive {
            get { return (string)GetValue(NameDriveProperty); }
            set { SetValue(NameDriveProperty, value); }
        }
        public double PerDrive {
            get { return (double)GetValue(PerDriveProperty); }
            set { SetValue(PerDriveProperty,value); }
        }
        
        public Home_Drive()
        {
            // Must run first, because named elements such as bb are assigned only after it has
            // loaded the markup.
            InitializeComponent();
            var imgSource =new  BitmapImage();
            // UriSource must be set between BeginInit and EndInit; setting it after EndInit
            // throws.
            imgSource.BeginInit();
            imgSource.UriSource = new Uri("pack://application:,,,/Img/FF.png");
            imgSource.EndInit();
            bb.ImageSource = imgSource;
        }
    }
}
