/*
 * Builds the version page whenever it becomes visible. It clears the list, compares the running
 * assembly's informational version with a remote JSON list to choose between "latest" and "update"
 * on the app button, then adds one firmware row for the display device matching OEM_ID. Each
 * button opens the address held in its Tag.
 */
using GallaRo;
using HidSharp;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Management;
using System.Net.Http;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using SELLANOR.Page.Setting;

namespace SELLANOR.Page.Setting.Oem
{
    /// <summary>
    /// SetVersionOem.xaml 的互動邏輯
    /// </summary>
    public partial class SetVersionOem : UserControl
    {
        private HttpClient http = new HttpClient();
        /// <summary>
        /// Starts true and is only changed by a matching entry, so a failed fetch or no match keeps
        /// the previous result and shows the app as up to date.
        /// </summary>
        private bool WebDownload_B = true;
        /// <summary>
        /// Matched against each entry's HID in the server list.
        /// </summary>
        string pid = OEMManager.Current.APP_NAME;
        string Version_php = OEMManager.Current.APP_UPDATE_CHECK;
        string Download_php = OEMManager.Current.APP_UPDATE_URL;
        Main winmain;

        MainLCDDisplay.AuraKKLCDMain lAuraKKLCDMain;
        MainLCDDisplay.AIAuraLCDMain lAIAuraLCDMain;
        ChioneDigitalDisplay.ChioneDigital chioneDigital;

        public SetVersionOem()
        {
            InitializeComponent();
        }

        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (true == (bool)e.NewValue)
            {
                StackPanel_Ver.Children.Clear();

                // Async void: it runs synchronously only up to the HTTP await, so CheckProduct
                // adds its row before the version result arrives.
                CheckAppSoftware();

                if (null == winmain)
                {
                    winmain = (Main)Application.Current.Properties["winmain"];
                }

                CheckProduct();
            }
        }

        private void ButtonVer_Click(object sender, RoutedEventArgs e)
        {
            // The Tag must be a non-null string the shell can open; each caller stores a download
            // address there.
            System.Diagnostics.Process.Start(((Button)sender).Tag.ToString());
        }

        private async void CheckAppSoftware()
        {

            string appver = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion;

            ZenrilinVer.Verno = appver;
            ZenrilinVer.Tname = pid;

            try
            {
                string json = await http.GetStringAsync(Version_php);
                List<SetVersion.SerVer> items = JsonConvert.DeserializeObject<List<SetVersion.SerVer>>(json);
                ZenrilinVer.Tag = Download_php;
                // Removing before adding keeps exactly one Click handler however many times the
                // page is shown.
                ZenrilinVer.Click -= ButtonVer_Click;
                ZenrilinVer.Click += ButtonVer_Click;
                // If several entries match pid, the last one decides.
                foreach (SetVersion.SerVer x in items)
                {
                    Console.WriteLine("CheckAppSoftware : {0} {1} {2}", pid, pid.Equals(x.HID), x.HID);
                    if (pid.Equals(x.HID))
                    {
                        // Version.Parse compares numerically; for example, 1.2.3 against 1.2.10
                        // gives false, so the update state is shown. A parse failure lands in the
                        // empty catch.
                        WebDownload_B = Version.Parse(appver) >= Version.Parse(x.Ve);
                        Console.WriteLine("{0}: Version : {1} : {2} : {3}", pid, appver, x.Ve, WebDownload_B);
                    }
                }
            }
            catch
            {
            }

            if (WebDownload_B)
            {
                ZenrilinVer.LatVis = System.Windows.Visibility.Visible;
                ZenrilinVer.UpVis = System.Windows.Visibility.Hidden;
                // In the "latest" state the button is disabled, so its download link cannot be
                // clicked.
                ZenrilinVer.IsEnabled = false;
            }
            else
            {
                ZenrilinVer.LatVis = System.Windows.Visibility.Hidden;
                ZenrilinVer.UpVis = System.Windows.Visibility.Visible;
            }
        }

        private void CheckProduct()
        {
            // OEM IDs 1, 2 and 3 each read a different display object from Main, and a row is
            // added only when that object is non-null. Other IDs add nothing.
            switch (OEMManager.Current.OEM_ID)
            {
                case 1:
                    if (null != winmain.lAuraKKLCDMain)
                    {
                        lAuraKKLCDMain = winmain.lAuraKKLCDMain;
                        SetVerLCD("B550", lAuraKKLCDMain.strFWVersion_AP);
                    }
                    break;
                case 2:
                    if (null != winmain.lAIAuraLCDMain)
                    {
                        lAIAuraLCDMain = winmain.lAIAuraLCDMain;
                        SetVerLCD("B551", lAIAuraLCDMain.strFWVersion_AP);
                    }
                    break;
                case 3:
                    if (null != winmain.chioneDigital)
                    {
                        chioneDigital = winmain.chioneDigital;
                        SetVerLCD("B53C", chioneDigital.strFWVersion_AP);
                    }
                    break;
            }
        }

        /// <summary>
        /// The pid parameter hides the field of the same name. An id not listed below leaves name,
        /// version and Tag empty.
        /// </summary>
        public void SetVerLCD(string pid, string strVersion)
        {
            string tname = "";
            string Verno = "";
            string Tag = "";
            // Nothing in this method changes isLastVer, so every row takes the "latest" branch
            // with its button disabled.
            bool isLastVer = true;
            Themes.ButtonVer lcdVer = new Themes.ButtonVer();

            switch (pid)
            {
                case "B550":
                    tname = "KALKAN LCD Display";
                    Verno = strVersion;
                    Tag = "https://downloads.example/Software/SellaNor/B550.php";
                    break;
                case "B551":
                    tname = "AI LCD Display";
                    Verno = strVersion;
                    Tag = "https://downloads.example/Software/SellaNor/B551.php";
                    break;
                case "B53C":
                    tname = "ICEROCK EL Digital Display";
                    Verno = strVersion;
                    Tag = "https://downloads.example/Software/SellaNor/B53C.php";
                    break;
            }

            lcdVer.Tname = tname;
            lcdVer.Verno = Verno;
            lcdVer.Tag = Tag;
            lcdVer.Click += ButtonVer_Click;

            if (isLastVer)
            {
                lcdVer.LatVis = System.Windows.Visibility.Visible;
                lcdVer.UpVis = System.Windows.Visibility.Hidden;
                lcdVer.IsEnabled = false;
            }
            else
            {
                lcdVer.LatVis = System.Windows.Visibility.Hidden;
                lcdVer.UpVis = System.Windows.Visibility.Visible;
            }

            StackPanel_Ver.Children.Add(lcdVer);

        }
    }
}
