/*
 * Builds the version page. Each time the control becomes visible it clears the device list and
 * shows the app's own version. It then downloads a JSON list of HID/version pairs from the
 * configured update-check address and adds rows for each device object the Main window currently
 * holds. SetVerApp, SetVer and SetVerHL compare local versions against that list to choose between
 * a disabled "latest" row and an enabled "update" row, while SetVerLCD and SetVerDigital add rows
 * marked latest without comparing. Each row's Tag carries the URL that ButtonVer_Click starts as a
 * process. If the download fails, the devices are still listed, and the comparisons use whatever
 * ListSerVer already held.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using GallaRo;
using SELLANOR.Page.AeolusP2;
using SELLANOR.Page.AtlasDigitalDisplay;
using SELLANOR.Page.BoreasDigitalDisplay;
using SELLANOR.Page.ChioneDigitalDisplay;
using SELLANOR.Page.ChioneVA;
using SELLANOR.Page.MainLCDDisplay;
using SELLANOR.Themes;
using Microsoft.Win32;

namespace SELLANOR.Page.Setting
{
    /// <summary>
    /// Interaction logic for SetVersion.xaml
    /// </summary>
    public partial class SetVersion : System.Windows.Controls.UserControl
    {
        WebClient client = new WebClient();
        Main winmain;
        /// <summary>
        /// Device references copied from the Main window each time the page becomes visible. Each
        /// is assigned only when the matching object on winmain is non-null, so a field may still
        /// point at an object seen on an earlier visit.
        /// </summary>
        HIDB534II hid534;
        HIDB53AII hid53A;
        HIDB538II hid538;
        HIDB538III hid538III;
        HIDB53CII hid53C;
        HIDB533 hid533;

        ChioneLCDMain lChioneLCDMain;
        BoreasLCDMain lBoreasLCDMain;
        AuraLCDMain lAuraLCDMain;
        AIAuraLCDMain lAIAuraLCDMain;
        AtlasLCDMain lAtlasLCDMain;
        ChioneLCD2Main lChioneLCD2Main;
        ChioneLCD4Main lChioneLCD4Main;
        ChioneLCD5Main lChioneLCD5Main;
        ChioneLCD6Main lChioneLCD6Main;

        /// <summary>
        /// HID/version pairs deserialized from the update-check response. The field is null until
        /// the first successful download. A later failed download leaves the previous list in
        /// place, and SetVer and SetVerHL compare against it.
        /// </summary>
        List<SerVer> ListSerVer;
        private RegistryKey Key;

        public SetVersion()
        {
            InitializeComponent();
        }
        private async void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Logs every visibility change, but the body below runs only on the change to visible,
            // so hiding the page does nothing else.
            Console.WriteLine($"{OEMManager.Current.APP_NAME}: SetVersion: VisibleChanged {e.OldValue} -> {e.NewValue}");
            if ((bool)e.NewValue == true)
            {
                if (winmain == null)
                {
                    // Main is looked up once from the application properties and then cached for
                    // later visits.
                    winmain = (Main)Application.Current.Properties["winmain"];
                }
                // Clears the device rows from the last visit so they are not duplicated. ZenrilinVer
                // sits outside this panel and is not cleared.
                StackPanel_Ver.Children.Clear();

                //程式_DATA
                string strEMDataVersion = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion;
                // The app version is shown before the download, so the row carries a version
                // number even when the request fails.
                ZenrilinVer.Verno = strEMDataVersion;


                try
                {
                    var client = new HttpClient();
                    var URL = OEMManager.Current.APP_UPDATE_CHECK;
                    // GetStringAsync throws HttpRequestException on a failed request, which is
                    // routed to the first catch below. In a WPF handler the await resumes on the
                    // UI thread, so the panel edits after it run there.
                    var contents = await client.GetStringAsync(URL);
                    // A malformed response throws a JSON exception here, which falls to the last
                    // catch. In that case no device rows are added on this visit.
                    ListSerVer = JsonConvert.DeserializeObject<List<SerVer>>(contents);

                    //程式更新
                    SetVerApp();

                    // Rows are appended in the order of these checks, so the order of the if
                    // blocks is the order shown in the panel.
                    if (winmain.hIDB5342 != null)
                    {
                        hid534 = winmain.hIDB5342;
                        SetVer("B534", hid534.USB_30H());
                    }

                    if (winmain.lBoreasLCDMain != null)
                    {
                        lBoreasLCDMain = winmain.lBoreasLCDMain;
                        SetVerLCD("B53B", lBoreasLCDMain.strFWVersion_AP);
                    }

                    if (winmain.lChioneLCDMain != null)
                    {
                        lChioneLCDMain = winmain.lChioneLCDMain;
                        SetVerLCD("B53D", lChioneLCDMain.strFWVersion_AP);
                    }

                    if (winmain.lAuraLCDMain != null)
                    {
                        lAuraLCDMain = winmain.lAuraLCDMain;
                        SetVerLCD("B547", lAuraLCDMain.strFWVersion_AP);
                    }

                    if (winmain.lAIAuraLCDMain != null)
                    {
                        lAIAuraLCDMain = winmain.lAIAuraLCDMain;
                        SetVerLCD("B551", lAIAuraLCDMain.strFWVersion_AP);
                    }

                    if (winmain.lAtlasLCDMain != null)
                    {
                        lAtlasLCDMain = winmain.lAtlasLCDMain;
                        SetVerLCD("B548", lAtlasLCDMain.strFWVersion_AP);
                    }

                    if (winmain.lChioneLCD6Main != null)
                    {
                        lChioneLCD6Main = winmain.lChioneLCD6Main;
                        SetVerLCD("B54B", lChioneLCD6Main.strFWVersion_AP);
                    }

                    if (winmain.lChioneLCD5Main != null)
                    {
                        lChioneLCD5Main = winmain.lChioneLCD5Main;
                        SetVerLCD("B54C", lChioneLCD5Main.strFWVersion_AP);
                    }

                    if (winmain.lChioneLCD4Main != null)
                    {
                        lChioneLCD4Main = winmain.lChioneLCD4Main;
                        SetVerLCD("B54F", lChioneLCD4Main.strFWVersion_AP);
                    }

                    if (winmain.lChioneLCD2Main != null)
                    {
                        lChioneLCD2Main = winmain.lChioneLCD2Main;
                        SetVerLCD("B54E", lChioneLCD2Main.strFWVersion_AP);
                    }

                    if (winmain.hIDB53A != null)
                    {
                        hid53A = winmain.hIDB53A;
                        SetVerDigital("B53A");
                    }

                    if (winmain.hIDB538 != null)
                    {
                        hid538 = winmain.hIDB538;
                        SetVerDigital("B538");
                    }

                    if (winmain.hIDB538III != null)
                    {
                        hid538III = winmain.hIDB538III;
                        SetVerDigital("B538");
                    }

                    if (winmain.hIDB53C != null)
                    {
                        hid53C = winmain.hIDB53C;
                        SetVerDigital("B53C");
                    }

                    // The firmware bytes are shown in hex but compared in decimal inside SetVerHL.
                    // For example, H=1 and L=11 display as "1.B", while H2L becomes 1*10+11 = 21.
                    if (winmain.hIDB541 != null)
                    {
                        SetVerHL("B541", winmain.hIDB541.FirmwareVer_H, winmain.hIDB541.FirmwareVer_L, winmain.hIDB541.FirmwareVer_H.ToString("X") + "." + winmain.hIDB541.FirmwareVer_L.ToString("X"));
                    }

                    if (winmain.hIDB542 != null)
                    {
                        SetVerHL("B542", winmain.hIDB542.FirmwareVer_H, winmain.hIDB542.FirmwareVer_L, winmain.hIDB542.FirmwareVer_H.ToString("X") + "." + winmain.hIDB542.FirmwareVer_L.ToString("X"));
                    }

                    if (winmain.hIDB533 != null)
                    {
                        hid533 = winmain.hIDB533;
                        SetVerDigital("B533");
                        // The device gets two rows: a fixed-version row from SetVerDigital and a
                        // compared row from SetVer.
                        SetVer("B533", hid533.USB_30H());
                    }

                }
                catch (Exception ex) when (ex is WebException || ex is HttpRequestException)
                {
                    // Only network failures land here. The user is told, and then the same device
                    // sequence runs so local versions still appear.
                    MessageBox.Show($"{OEMManager.Current.APP_NAME}: Unable to download remote version information.：" + ex.Message, "Connection Error", MessageBoxButton.OK, MessageBoxImage.Hand);

                    // Repeats the try block's device checks without SetVerApp. The app row keeps
                    // the version set before the download and the handlers set on earlier visits.
                    if (winmain.hIDB5342 != null)
                    {
                        hid534 = winmain.hIDB5342;
                        SetVer("B534", hid534.USB_30H());
                    }

                    if (winmain.lBoreasLCDMain != null)
                    {
                        lBoreasLCDMain = winmain.lBoreasLCDMain;
                        SetVerLCD("B53B", lBoreasLCDMain.strFWVersion_AP);
                    }

                    if (winmain.lChioneLCDMain != null)
                    {
                        lChioneLCDMain = winmain.lChioneLCDMain;
                        SetVerLCD("B53D", lChioneLCDMain.strFWVersion_AP);
                    }

                    if (winmain.lAuraLCDMain != null)
                    {
                        lAuraLCDMain = winmain.lAuraLCDMain;
                        SetVerLCD("B547", lAuraLCDMain.strFWVersion_AP);
                    }

                    if (winmain.lAIAuraLCDMain != null)
                    {
                        lAIAuraLCDMain = winmain.lAIAuraLCDMain;
                        SetVerLCD("B551", lAIAuraLCDMain.strFWVersion_AP);
                    }

                    if (winmain.lAtlasLCDMain != null)
                    {
                        lAtlasLCDMain = winmain.lAtlasLCDMain;
                        SetVerLCD("B548", lAtlasLCDMain.strFWVersion_AP);
                    }

                    if (winmain.lChioneLCD6Main != null)
                    {
                        lChioneLCD6Main = winmain.lChioneLCD6Main;
                        SetVerLCD("B54B", lChioneLCD6Main.strFWVersion_AP);
                    }

                    if (winmain.lChioneLCD5Main != null)
                    {
                        lChioneLCD5Main = winmain.lChioneLCD5Main;
                        SetVerLCD("B54C", lChioneLCD5Main.strFWVersion_AP);
                    }

                    if (winmain.lChioneLCD4Main != null)
                    {
                        lChioneLCD4Main = winmain.lChioneLCD4Main;
                        SetVerLCD("B54F", lChioneLCD4Main.strFWVersion_AP);
                    }

                    if (winmain.lChioneLCD2Main != null)
                    {
                        lChioneLCD2Main = winmain.lChioneLCD2Main;
                        SetVerLCD("B54E", lChioneLCD2Main.strFWVersion_AP);
                    }

                    if (winmain.hIDB53A != null)
                    {
                        hid53A = winmain.hIDB53A;
                        SetVerDigital("B53A");
                    }

                    if (winmain.hIDB538 != null)
                    {
                        hid538 = winmain.hIDB538;
                        SetVerDigital("B538");
                    }

                    if (winmain.hIDB538III != null)
                    {
                        hid538III = winmain.hIDB538III;
                        SetVerDigital("B538");
                    }

                    if (winmain.hIDB53C != null)
                    {
                        hid53C = winmain.hIDB53C;
                        SetVerDigital("B53C");
                    }

                    if (winmain.hIDB541 != null)
                    {
                        SetVerHL("B541", winmain.hIDB541.FirmwareVer_H, winmain.hIDB541.FirmwareVer_L, winmain.hIDB541.FirmwareVer_H.ToString("X") + "." + winmain.hIDB541.FirmwareVer_L.ToString("X"));
                    }

                    if (winmain.hIDB542 != null)
                    {
                        SetVerHL("B542", winmain.hIDB542.FirmwareVer_H, winmain.hIDB542.FirmwareVer_L, winmain.hIDB542.FirmwareVer_H.ToString("X") + "." + winmain.hIDB542.FirmwareVer_L.ToString("X"));
                    }

                    if (winmain.hIDB533 != null)
                    {
                        hid533 = winmain.hIDB533;
                        SetVerDigital("B533");
                        SetVer("B533", hid533.USB_30H());
                    }

                }
                catch (Exception ex)
                {
                    // Any other failure, such as bad JSON, a version string that will not parse or
                    // a device read that throws, ends here. Rows added before the throw stay in
                    // the panel.
                    MessageBox.Show($"{OEMManager.Current.APP_NAME}: An exception occurred while processing version information.：" + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                }
            }
        }
        /// <summary>
        /// Sets up the app's own row (ZenrilinVer) from ListSerVer. ListSerVer must already be filled,
        /// so call this only after the download and deserialize succeed.
        /// </summary>
        public void SetVerApp()
        {
            // Starts true, so when no list entry matches the app name, the app row is shown as
            // latest and disabled.
            bool isLatest = true;
            String appHid = OEMManager.Current.APP_NAME;
            String appVersion = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion;
            foreach (var ve in ListSerVer)
            {
                if (appHid.Equals(ve.HID))
                {
                   // The last matching entry wins. Version.Parse compares component by component
                   // as numbers, so 1.10 is newer than 1.9. A string that is not a plain dotted
                   // version throws FormatException, which reaches the caller's general catch.
                   isLatest = Version.Parse(appVersion) >= Version.Parse(ve.Ve);
                    Console.WriteLine($"{OEMManager.Current.APP_NAME}: Version : {appVersion} : {ve.Ve} : {isLatest}");
                }      
            }

            ZenrilinVer.Verno = appVersion;
            // The Tag is the URL ButtonVer_Click opens, here the configured update address instead
            // of a per-device page.
            ZenrilinVer.Tag = OEMManager.Current.APP_UPDATE_URL;
            // ZenrilinVer is declared in XAML and is never recreated, so the handler is removed
            // before it is added again on each visit.
            ZenrilinVer.Click -= ButtonVer_Click;
            ZenrilinVer.Click += ButtonVer_Click;
            if (isLatest)
            {
                ZenrilinVer.LatVis = Visibility.Visible;
                ZenrilinVer.UpVis = Visibility.Hidden;
                // A disabled row cannot be clicked, so only an out-of-date app row can open the
                // update URL.
                ZenrilinVer.IsEnabled = false;
            }
            else
            {
                ZenrilinVer.LatVis = Visibility.Hidden;
                ZenrilinVer.UpVis = Visibility.Visible;
            }
        }
        /// <summary>
        /// Adds a row for an LCD display using the firmware string the display object already
        /// holds. The pid only selects the name and URL; an unknown pid adds a row with empty name
        /// and Tag.
        /// </summary>
        public void SetVerLCD(String pid, String strVersion)
        {
            string devString = "";
            string verString = "";
            string ButtonUrlString = "";
            // isLatest is never changed in this method, so every row added here is shown as latest
            // and disabled, and ListSerVer is not consulted.
            bool isLatest = true;

            ButtonVer ButtonVer = new ButtonVer();
            switch (pid)
            {
                case "B53B":
                    devString = "BOREAS LCD Display";
                    verString = strVersion;
                    ButtonUrlString = "https://www.vendor.example/Software/SellaNor/B53B.php";
                    break;
                case "B53D":
                    devString = "Chione LCD Display";
                    verString = strVersion;
                    ButtonUrlString = "https://www.vendor.example/Software/SellaNor/B53D.php";
                    break;
                case "B547":
                    devString = "Aura LCD Display";
                    verString = strVersion;
                    ButtonUrlString = "https://www.vendor.example/Software/SellaNor/B547.php";
                    break;
                case "B551":
                    devString = "AIAura LCD Display";
                    verString = strVersion;
                    ButtonUrlString = "https://www.vendor.example/Software/SellaNor/B551.php";
                    break;
                case "B548":
                    devString = "Atlas LCD Display";
                    verString = strVersion;
                    ButtonUrlString = "https://www.vendor.example/Software/SellaNor/B548.php";
                    break;
                case "B54B":
                    devString = "Chione LCD Display";
                    verString = strVersion;
                    ButtonUrlString = "https://www.vendor.example/Software/SellaNor/B54B.php";
                    break;
                case "B54C":
                    devString = "Chione LCD Display";
                    verString = strVersion;
                    ButtonUrlString = "https://www.vendor.example/Software/SellaNor/B54C.php";
                    break;
                case "B54F":
                    devString = "Chione LCD Display";
                    verString = strVersion;
                    ButtonUrlString = "https://www.vendor.example/Software/SellaNor/B54F.php";
                    break;
                case "B54E":
                    devString = "Chione LCD Display";
                    verString = strVersion;
                    ButtonUrlString = "https://www.vendor.example/Software/SellaNor/B54E.php";
                    break;

                case "B550":
                    devString = "DRAVOLIN-AURA LCD Display";
                    verString = strVersion;
                    ButtonUrlString = "https://www.vendor.example/Software/SellaNor/B550.php";
                    break;
            }
            ButtonVer.Tname = devString;
            ButtonVer.Verno = verString;
            ButtonVer.Tag = ButtonUrlString;
            ButtonVer.Click += ButtonVer_Click;
            if (isLatest)
            {
                ButtonVer.LatVis = Visibility.Visible;
                ButtonVer.UpVis = Visibility.Hidden;
                ButtonVer.IsEnabled = false;
            }
            else
            {
                ButtonVer.LatVis = Visibility.Hidden;
                ButtonVer.UpVis = Visibility.Visible;
            }
            // Each call creates a new ButtonVer, so the Clear in the visibility handler is what
            // keeps rows from piling up across visits.
            StackPanel_Ver.Children.Add(ButtonVer);
        }

        /// <summary>
        /// Adds a row for a device whose version comes from a byte array. It compares that version
        /// with the server list and marks the row latest or needing an update.
        /// </summary>
        public void SetVer(string pid, byte[] H30)
        {
            // Turns a dotted version into a single integer by removing the dots: "1.5" becomes 15.
            // A string holding anything other than digits and dots throws FormatException.
            int VerStringToInt(string VerS) => Convert.ToInt32(VerS.Replace(".", ""));

            string devString = "";
            string verString = "";
            string ButtonUrlString = "";
            // Index 2 is taken as the major part and index 3 as the minor part, so the array must
            // hold at least four bytes or an IndexOutOfRangeException is thrown.
            int H = H30[2];
            int L = H30[3];
            // Packs major and minor as H*10+L. For example, H=1 and L=5 give 15, which equals
            // "1.5" after VerStringToInt, so the row counts as latest.
            int H2L = H * 10 + L;

            // Starts false, so a pid with no entry in ListSerVer gets an enabled update row. When
            // several entries match, the last one decides.
            bool isLatest = false;
            foreach (var ve in ListSerVer)
            {
                if (pid.Equals(ve.HID))
                {
                    isLatest = H2L >= VerStringToInt(ve.Ve);
                }
            }

            ButtonVer ButtonVer = new ButtonVer();
            // The version text is built the same way in every case. The switch only picks the
            // display name and the page URL, and an unknown pid leaves both empty.
            switch (pid)
            {
                case "B534":
                    devString = "AEOLUS P2";
                    verString = H + "." + L;
                    ButtonUrlString = "https://www.vendor.example/Software/SellaNor/B534.php";
                    break;
                case "B53B":
                    devString = "BOREAS LCD Display";
                    verString = H + "." + L;
                    ButtonUrlString = "https://www.vendor.example/Software/SellaNor/B53B.php";
                    break;
                case "B53D":
                    devString = "Chione LCD Display";
                    verString = H + "." + L;
                    ButtonUrlString = "https://www.vendor.example/Software/SellaNor/B53D.php";
                    break;
                case "B547":
                    devString = "Aura LCD Display";
                    verString = H + "." + L;
                    ButtonUrlString = "https://www.vendor.example/Software/SellaNor/B547.php";
                    break;
                case "B551":
                    devString = "AIAura LCD Display";
                    verString = H + "." + L;
                    ButtonUrlString = "https://www.vendor.example/Software/SellaNor/B551.php";
                    break;
                case "B548":
                    devString = "Atlas LCD Display";
                    verString = H + "." + L;
                    ButtonUrlString = "https://www.vendor.example/Software/SellaNor/B548.php";
                    break;
                case "B54B":
                    devString = "Chione LCD Display";
                    verString = H + "." + L;
                    ButtonUrlString = "https://www.vendor.example/Software/SellaNor/B54B.php";
                    break;
                case "B54C":
                    devString = "Chione LCD Display";
                    verString = H + "." + L;
                    ButtonUrlString = "https://www.vendor.example/Software/SellaNor/B54C.php";
                    break;
                case "B54F":
                    devString = "Chione LCD Display";
                    verString = H + "." + L;
                    ButtonUrlString = "https://www.vendor.example/Software/SellaNor/B54F.php";
                    break;
                case "B54E":
                    devString = "Chione LCD Display";
                    verString = H + "." + L;
                    ButtonUrlString = "https://www.vendor.example/Software/SellaNor/B54E.php";
                    break;

                case "B550":
                    devString = "DRAVOLIN-AURA LCD Display";
                    verString = H + "." + L;
                    ButtonUrlString = "https://www.vendor.example/Software/SellaNor/B550.php";
                    break;
                case "B533":
                    devString = "CHIONE VA";
                    verString = H + "." + L;
                    ButtonUrlString = "https://www.vendor.example/Software/SellaNor/B533.php";
                    break;

            }
            ButtonVer.Tname = devString;
            ButtonVer.Verno = verString;
            ButtonVer.Tag = ButtonUrlString;
            ButtonVer.Click += ButtonVer_Click;
            if (isLatest)
            {
                ButtonVer.LatVis = Visibility.Visible;
                ButtonVer.UpVis = Visibility.Hidden;
                ButtonVer.IsEnabled = false;
            }
            else
            {
                ButtonVer.LatVis = Visibility.Hidden;
                ButtonVer.UpVis = Visibility.Visible;
            }
            // The row is appended after the comparison, so its state is fixed at creation and
            // changes only when the page is shown again.
            StackPanel_Ver.Children.Add(ButtonVer);
        }

        /// <summary>
        /// Adds a row with a version string hard-coded per pid, without reading the device or the
        /// server list. This lets the call work even when ListSerVer was never filled.
        /// </summary>
        public void SetVerDigital(String pid)
        {
            string devString = "";
            string verString = "";
            string ButtonUrlString = "";
            ButtonVer ButtonVer = new ButtonVer();
            switch (pid)
            {
                case "B53A":
                    devString = "BOREAS";
                    verString = "1.0";
                    ButtonUrlString = "";
                    break;
                case "B53C":
                    devString = "CHIONE";
                    verString = "1.0";
                    ButtonUrlString = "";
                    break;
                case "B538":
                    devString = "ATLAS";
                    verString = "1.2";
                    ButtonUrlString = "";
                    break;
                // An empty pid, like any pid not listed, leaves the name, version and Tag empty,
                // but a row is still added.
                case "":
                    break;

            }
            ButtonVer.Tname = devString;
            ButtonVer.Verno = verString;
            ButtonVer.Tag = ButtonUrlString;
            ButtonVer.Click += ButtonVer_Click;
            // These rows are always marked latest and disabled, so their empty Tag is never passed
            // to ButtonVer_Click.
            ButtonVer.LatVis = Visibility.Visible;
            ButtonVer.UpVis = Visibility.Hidden;
            ButtonVer.IsEnabled = false;
            StackPanel_Ver.Children.Add(ButtonVer);

        }
        /// <summary>
        /// Like SetVer, but the caller supplies the major and minor numbers and the text to display
        /// separately. This lets the shown version use a different format from the one compared.
        /// </summary>
        public void SetVerHL(string pid, int H, int L, string ShowVer)
        {
            int VerStringToInt(string VerS) => Convert.ToInt32(VerS.Replace(".", ""));

            string devString = "";
            string ButtonUrlString = "";
            // H=2 and L=3 give 23, which matches a server entry of "2.3". The ShowVer text plays
            // no part in the comparison.
            int H2L = H * 10 + L;

            // Defaults to needing an update when no list entry matches the pid. The last matching
            // entry decides.
            bool isLatest = false;
            foreach (var ve in ListSerVer)
            {
                if (pid.Equals(ve.HID))
                {
                    isLatest = H2L >= VerStringToInt(ve.Ve);
                }
            }

            ButtonVer ButtonVer = new ButtonVer();
            switch (pid)
            {
                case "B541":
                    devString = "Hermes M7";
                    ButtonUrlString = "https://www.vendor.example/Software/SellaNor/B541.php";
                    break;
                case "B542":
                    devString = "Hermes M7 Dongle";
                    ButtonUrlString = "https://www.vendor.example/Software/SellaNor/B541.php";
                    break;

            }
            ButtonVer.Tname = devString;
            ButtonVer.Verno = ShowVer;
            ButtonVer.Tag = ButtonUrlString;
            ButtonVer.Click += ButtonVer_Click;
            if (isLatest)
            {
                ButtonVer.LatVis = Visibility.Visible;
                ButtonVer.UpVis = Visibility.Hidden;
                ButtonVer.IsEnabled = false;
            }
            else
            {
                ButtonVer.LatVis = Visibility.Hidden;
                ButtonVer.UpVis = Visibility.Visible;
            }
            StackPanel_Ver.Children.Add(ButtonVer);
        }

        /// <summary>
        /// Opens the row's page by starting a process whose file name is the Tag string set when
        /// the row was built. Only enabled rows can raise this, so rows marked latest never reach
        /// it.
        /// </summary>
        private void ButtonVer_Click(object sender, RoutedEventArgs e)
        {
            // The pattern match ignores any sender that is not a Button. A null Tag on a Button
            // would throw at ToString.
            if (sender is Button button)
            {
                Process process = new Process();
                process.StartInfo.FileName = button.Tag.ToString();
                process.Start();
            }
        }

        /// <summary>
        /// Shape of each element in the update-check JSON array. HID holds the device pid or the
        /// app name, and Ve holds the version string compared against it.
        /// </summary>
        [Serializable]
        public class SerVer
        {
            public string HID { get; set; }
            public string Ve { get; set; }
        }

        /// <summary>
        /// Opens a writable subkey under the current user's registry hive, stores data as a string
        /// value called name, logs the pair and closes the key. The key is kept in the Key field
        /// only for the length of the call.
        /// </summary>
        public void Writer(string name, string data)
        {
            string path;
            path = "";
            Key = Registry.CurrentUser.OpenSubKey(path, true);
            Key.SetValue(name, data);
            Console.WriteLine("name " + name + " data " + data);
            Key.Close();
        }
    }
}
