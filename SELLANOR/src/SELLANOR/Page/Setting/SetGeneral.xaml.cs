/*
 * Backs the general settings page: temperature unit, the start-with-Windows, Minimize and LogOut
 * check boxes, and the language menu. When the page becomes visible, InitUi reads the autorun flag
 * from the registry and pushes every stored value through the Set* methods. Those methods forward
 * coded values through ApplySetting to the Main window held in Application.Current.Properties.
 * Clicks take the same Set* path but leave alone the control the user just changed. The language
 * comes from a per-user LocalizationSettings.ini, seeded from the copy in the application folder
 * on first run; each menu pick is published, saved to that file and followed by a theme reload of
 * every LCD page found in Application.Current.Properties.
 */
using GallaRo;
using DalsaVio;
using Microsoft.Win32;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using SELLANOR.Class;
using SELLANOR.Lang;
using SELLANOR.Page.MainLCDDisplay;
using SELLANOR.Themes.LanguageSelect;

namespace SELLANOR.Page.Setting
{
    /// <summary>
    /// SetGeneral.xaml 的互動邏輯
    /// </summary>
    public partial class SetGeneral : UserControl
    {
        /// <summary>
        /// Main window taken from Application.Current.Properties["winmain"]; InitUi fills it on
        /// first show and ApplySetting refreshes it on every call.
        /// </summary>
        private Main winmain;
        /// <summary>
        /// The LCD page fields below start null and are filled by ReloadDisplayTheme once an entry
        /// under the matching key exists in Application.Current.Properties; a page still absent is
        /// looked up again on the next reload.
        /// </summary>
        private ChioneLCDMain chioneLCDMain;
        private ChioneLCD2Main chioneLCD2Main;
        private ChioneLCD4Main chioneLCD4Main;
        private ChioneLCD5Main chioneLCD5Main;
        private ChioneLCD6Main chioneLCD6Main;
        private BoreasLCDMain boreasLCDMain;
        private AuraLCDMain auraLCDMain;
        private AIAuraLCDMain AIauraLCDMain;
        private AtlasLCDMain atlasLCDMain;
        private AuraLite2LCDMain auraLite2LCDMain;
        private AuraKKLCDMain auraKKLCDMain;
        private DataTheme dataTheme;
        private DataTheme2 dataTheme2;
        private SerialMessenger messenger;
        private int nCurrentDeviceType = 2;
        /// <summary>
        /// Used by CheckBox_Click_Auto to write the autorun registry entries.
        /// </summary>
        private ClassRegeditRun cRegRun = new ClassRegeditRun();
        /// <summary>
        /// Because LoadLangUI runs here, the language file is read when the page object is created,
        /// not when the page is first shown.
        /// </summary>
        public SetGeneral()
        {
            InitializeComponent();
            LanguageManager.Instance.mChangeLanguage += new ChangeLanguageDelegate(OnLanguageChanged);
            LoadLangUI();
        }
        /// <summary>
        /// Any language change raised through LanguageManager reloads the LCD page themes; the
        /// language argument is not used, and 1 only tags the log line.
        /// </summary>
        private void OnLanguageChanged(string newLanguage)
        {
            ReloadDisplayTheme(1);
        }
        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: SetGeneral: VisibleChanged {0} -> {0}", (bool)e.OldValue, (bool)e.NewValue);
            bool isVisible = (bool)e.NewValue;
            // Only the hidden-to-visible transition refreshes the controls, so values changed
            // elsewhere while the page was hidden appear on the next open.
            if (isVisible)
            {
                InitUi();
            }
        }
        /// <summary>
        /// Machine-wide StartupApproved key for 32-bit Run entries; ReadAutoRunMode reads from it
        /// the value named after the OEM switch name.
        /// </summary>
        public string path_StartupApprovedRun = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Explorer\\StartupApproved\\Run32";
        public int ReadAutoRunMode()
        {
            // Opening the 64-bit view means the StartupApproved path is read as written, without
            // WOW64 redirection for a 32-bit process.
            using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                using (RegistryKey runKey = hklm.OpenSubKey(path_StartupApprovedRun, false))
                {
                    // -1 means the key or the value is missing; InitUi treats that the same as
                    // enabled.
                    if (runKey == null)
                    {
                        return -1;
                    }
                    var data = (byte[])runKey.GetValue(GallaRo.OEMManager.Current.SWITCH_NAME);
                    if (data == null)
                    {
                        return -1;
                    }
                    // Only the first byte of the binary value is returned; CheckBox_Click_Auto
                    // writes 2 for on and 3 for off there.
                    return data[0];
                }
            }
        }
        public void InitUi()
        {
            if (winmain == null) winmain = (Main)Application.Current.Properties["winmain"];

            int nData = this.ReadAutoRunMode();
            // Example: byte 2, byte 0 or a missing value (-1) gives 2, shown as checked; byte 3 or
            // any other value gives 1, unchecked. AutoRun uses 2 for on and 1 for off, like the
            // other flags.
            var nAutoRun = (nData == -1 || nData == 0 || nData == 2) ? 2 : 1;
            // Stored on Main before SetAuto runs, so the registry state, not an earlier saved
            // value, decides the check box when the page opens.
            winmain.AutoRun = nAutoRun;

            // Each Set* call with view 0 writes the current value back through ApplySetting before
            // it updates the control, so opening the page re-saves every setting.
            SetTem(winmain.Temperature, 0);
            SetAuto(winmain.AutoRun == 2, 0);
            SetMin(winmain.Minimize == 2, 0);
            SetLog(winmain.LogOut == 2, 0);
        }
        private void RadioButton_Click_Tem(object sender, RoutedEventArgs e)
        {
            SetTem(Convert.ToInt32(((RadioButton)sender).Tag));
        }
        /// <summary>
        /// i is 1 for Celsius or 2 for Fahrenheit. With view -1 (the click path) the method stops
        /// after applying, because the clicked radio button is already checked; any other view also
        /// checks the matching button. Values other than 1 or 2 change nothing.
        /// </summary>
        public void SetTem(int i, int view = -1)
        {
            ApplySetting(i);
            if (view == -1) return;
            if (i == 1) RadioButtonTemC.IsChecked = true;
            if (i == 2) RadioButtonTemF.IsChecked = true;
        }
        private void CheckBox_Click_Auto(object sender, RoutedEventArgs e)
        {
            // The choice goes to the machine Run entry and its StartupApproved flag (2 on, 3 off),
            // which InitUi and SettingMain read back.
            cRegRun.Init();
            cRegRun.Init2((byte)(((CheckBox)sender).IsChecked == true ? 2 : 3));
            SetAuto(((CheckBox)sender).IsChecked == true);
        }
        public void SetAuto(bool b, int view = -1)
        {
            // Encodes on as 10 and off as 11 for ApplySetting; SetMin and SetLog use 20/21 and
            // 30/31 the same way.
            ApplySetting(b ? 10 : 11);
            if (view == -1) return;
            CheckBox_Auto.IsChecked = b;
        }
        private void CheckBox_Click_Min(object sender, RoutedEventArgs e)
        {
            SetMin(((CheckBox)sender).IsChecked == true);
        }
        private void CheckBox_Click_Log(object sender, RoutedEventArgs e)
        {
            SetLog(((CheckBox)sender).IsChecked == true);
        }
        public void SetMin(bool b, int view = -1)
        {
            ApplySetting(b ? 20 : 21);
            if (view == -1) return;
            CheckBox_Min.IsChecked = b;
        }
        public void SetLog(bool b, int view = -1)
        {
            ApplySetting(b ? 30 : 31);
            if (view == -1) return;
            CheckBox_Log.IsChecked = b;
        }
        public void SetLan()
        {
        }
        /// <summary>
        /// mod packs a setting and its value. 1 or 2 is the temperature unit and passes through
        /// unchanged. For 10 to 31 the tens digit picks setting 2, 3 or 4, and a units digit of 0
        /// sends 2 (on) while 1 sends 1 (off). Example: SetMin(true) gives 20, which becomes
        /// SetSetting(3, 2). Any other value is ignored.
        /// </summary>
        public void ApplySetting(int mod)
        {
            // Re-read on every call because ApplySetting can run from control clicks before InitUi
            // has cached winmain.
            winmain = (Main)Application.Current.Properties["winmain"];

            switch (mod)
            {
                case 1: winmain.SetSetting(1, mod); break;
                case 2: winmain.SetSetting(1, mod); break;

                case 10: winmain.SetSetting(2, 2); break;
                case 11: winmain.SetSetting(2, 1); break;

                case 20: winmain.SetSetting(3, 2); break;
                case 21: winmain.SetSetting(3, 1); break;

                case 30: winmain.SetSetting(4, 2); break;
                case 31: winmain.SetSetting(4, 1); break;
            }
        }
        private void MenuItem_LanguageClick(object sender, RoutedEventArgs e)
        {
            // Acts only for a MenuItem whose Tag holds a language code string; the switch below
            // only logs, and every code, unknown ones included, is still applied afterwards.
            if (sender is MenuItem menuItem && menuItem.Tag is string selectedLanguage)
            {
                switch (selectedLanguage)
                {
                    case "en":
                        Console.WriteLine("Language switched to English");
                        break;
                    case "zh":
                        Console.WriteLine("語言切換為中文");
                        break;
                    case "ko":
                        Console.WriteLine("언어가 대한민국로 변경되었습니다.");
                        break;
                    case "es":
                        Console.WriteLine("Idioma cambiado a español");
                        break;
                    case "ru":
                        Console.WriteLine("Язык переключен на русский");
                        break;
                    case "de":
                        Console.WriteLine("Sprachumstellung auf Deutsch");
                        break;
                    default:
                        Console.WriteLine(selectedLanguage + " language selection");
                        break;
                }
                ChangeInfo.Service.ChangeLanguagePublish(selectedLanguage);
                ReloadDisplayTheme(8);

                // The label takes the clicked item's header text rather than a name from
                // LoadLangUI's table, so items outside that table still display.
                string strData = ((MenuItem)sender).Header.ToString();
                TextBlock_MenuItem_Lang.Text = strData;

                // Overwrites the per-user LocalizationSettings.ini with the bare code, for example
                // "de"; LoadCulture returns it on the next start, and LoadLangUI accepts a bare
                // code as well as the [Setting] form.
                using (StreamWriter sw = new StreamWriter(userConfig))
                {
                    string strLanguage = selectedLanguage;
                    sw.Write(strLanguage);
                }
                ChangeInfoClick.ChangeLanguagePublish(selectedLanguage);
            }
        }

        #region Load theme
        /// <summary>
        /// nDebug only tags the log line (1 from a language event, 8 from the menu). A page is
        /// looked up only while its field is still null, so one added later is picked up on a later
        /// call, and missing pages are skipped.
        /// </summary>
        private void ReloadDisplayTheme(int nDebug = 0)
        {
            Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: ReloadDisplayTheme({nDebug})");

            if (boreasLCDMain == null) boreasLCDMain = (BoreasLCDMain)Application.Current.Properties["BoreasLCDMain"];
            if (boreasLCDMain != null) boreasLCDMain.LoadDisplayTheme();
            if (chioneLCDMain == null) chioneLCDMain = (ChioneLCDMain)Application.Current.Properties["ChioneLCDMain"];
            if (chioneLCDMain != null) chioneLCDMain.LoadDisplayTheme();
            if (auraLCDMain == null) auraLCDMain = (AuraLCDMain)Application.Current.Properties["AuraLCDMain"];
            if (auraLCDMain != null) auraLCDMain.LoadDisplayTheme();
            if (AIauraLCDMain == null) AIauraLCDMain = (AIAuraLCDMain)Application.Current.Properties["AIAuraLCDMain"];
            if (AIauraLCDMain != null) AIauraLCDMain.LoadDisplayTheme();
            if (atlasLCDMain == null) atlasLCDMain = (AtlasLCDMain)Application.Current.Properties["AtlasLCDMain"];
            if (atlasLCDMain != null) atlasLCDMain.LoadDisplayTheme();

            if (chioneLCD2Main == null) chioneLCD2Main = (ChioneLCD2Main)Application.Current.Properties["ChioneLCD2Main"];
            if (chioneLCD2Main != null) chioneLCD2Main.LoadDisplayTheme();
            if (chioneLCD4Main == null) chioneLCD4Main = (ChioneLCD4Main)Application.Current.Properties["ChioneLCD4Main"];
            if (chioneLCD4Main != null) chioneLCD4Main.LoadDisplayTheme();
            if (chioneLCD5Main == null) chioneLCD5Main = (ChioneLCD5Main)Application.Current.Properties["ChioneLCD5Main"];
            if (chioneLCD5Main != null) chioneLCD5Main.LoadDisplayTheme();
            if (chioneLCD6Main == null) chioneLCD6Main = (ChioneLCD6Main)Application.Current.Properties["ChioneLCD6Main"];
            if (chioneLCD6Main != null) chioneLCD6Main.LoadDisplayTheme();

            // DataTheme and DataTheme2 are cached the same way, but their reload methods only
            // check the field for null.
            if (dataTheme == null) dataTheme = (DataTheme)Application.Current.Properties["DataTheme"];
            if (dataTheme != null)
            {
                ReloadDataTheme();
            }

            if (dataTheme2 == null) dataTheme2 = (DataTheme2)Application.Current.Properties["DataTheme2"];
            if (dataTheme2 != null)
            {
                ReloadDataTheme2();
            }

        }
        private void ReloadDataTheme()
        {
            if (dataTheme == null) return;
        }
        private void ReloadDataTheme2()
        {
            if (dataTheme2 == null) return;
        }
        #endregion

        #region LanguageSelect
        /// <summary>
        /// Turns the saved language into the menu label and applies it. Split removes the section
        /// header, the key prefix and line breaks, so both "[Setting]\r\nLanguage=ko" and a bare
        /// "ko" give the single token "ko".
        /// </summary>
        private void LoadLangUI() //設置語言UI顯示
        {
            string strLang = LoadCulture();

            string[] Lines = strLang.Split(new string[] { "[Setting]", "Language=", "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string Line in Lines)
            {
                try 
                {
                    if (!string.IsNullOrEmpty(Line))
                    {
                        // Codes missing from this table leave the label unchanged but are still
                        // published below.
                        switch (Line)
                        {
                            case "en":
                                TextBlock_MenuItem_Lang.Text = "English";
                                break;

                            case "zh":
                            case "zh-TW":
                                TextBlock_MenuItem_Lang.Text = "傳統中文 ( Traditional Chinese )";
                                break;

                            case "zh-CN":
                                TextBlock_MenuItem_Lang.Text = "简体中文 ( Simplified Chinese )";
                                break;

                            case "ja":
                                TextBlock_MenuItem_Lang.Text = "日本語(Japanese)";
                                break;

                            case "ko":
                                TextBlock_MenuItem_Lang.Text = "대한민국 ( Korean )";
                                break;

                            case "es":
                                TextBlock_MenuItem_Lang.Text = "Español ( Spanish )";
                                break;

                            case "ru":
                                TextBlock_MenuItem_Lang.Text = "Русский ( Russian )";
                                break;

                            case "de":
                                TextBlock_MenuItem_Lang.Text = "Deutsch(German)";
                                break;

                            case "ar":
                                TextBlock_MenuItem_Lang.Text = "العربية(Arabic)";
                                break;

                            case "th":
                                TextBlock_MenuItem_Lang.Text = "ไทย(Thai)";
                                break;

                            case "he":
                                TextBlock_MenuItem_Lang.Text = "עברית(Hebrew)";
                                break;

                            case "it":
                                TextBlock_MenuItem_Lang.Text = "Italiano(Italian)";
                                break;

                            case "fr":
                                TextBlock_MenuItem_Lang.Text = "Français(French)";
                                break;

                            case "fa":
                                TextBlock_MenuItem_Lang.Text = "فارسی(Persian)";
                                break;

                            case "nl":
                                TextBlock_MenuItem_Lang.Text = "Nederlands(Dutch)";
                                break;
                        }
                        // The saved language is put in force at start, as a pick from the menu would.
                        ChangeInfo.Service.ChangeLanguagePublish(Line);
                    }
                }
                catch (Exception exLoad) { Console.WriteLine("Error", exLoad); }
            }
        }

        /// <summary>
        /// settingsFilePath and configLocalFilePath hold the same paths as installLang and
        /// userConfig below.
        /// </summary>
        string settingsFilePath = Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "LocalizationSettings.ini");
        string configLocalFilePath = Path.Combine(AppLocalPaths.ConfigFolder, "LocalizationSettings.ini");
        /// <summary>
        /// The copy in the application folder supplies the language set at install; userConfig in
        /// the per-user config folder holds the user's choice.
        /// </summary>
        string installLang = Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "LocalizationSettings.ini");
        string userConfig = Path.Combine(AppLocalPaths.ConfigFolder, "LocalizationSettings.ini");
        /// <summary>
        /// Returns the trimmed text of the user file when that file exists. Otherwise it starts
        /// from "en", takes the install file's text if that file exists, and writes the result to
        /// the user file, so later starts and MenuItem_LanguageClick work from the user copy.
        /// </summary>
        private string LoadCulture()
        {
            if (File.Exists(userConfig))
            {
                Console.WriteLine("userConfig " + userConfig);
                return File.ReadAllText(userConfig, System.Text.Encoding.UTF8).Trim();
            }
            //安裝時預設語言
            string lang = "en";
            if (File.Exists(installLang))
            {
                lang = File.ReadAllText(installLang, System.Text.Encoding.UTF8).Trim();
            }
            // Creating the folder first lets WriteAllText succeed on a first run; CreateDirectory
            // does nothing when the folder already exists.
            Directory.CreateDirectory(AppLocalPaths.ConfigFolder);
            File.WriteAllText(userConfig, lang, System.Text.Encoding.UTF8);
            Console.WriteLine("installLang " + installLang);
            Console.WriteLine("lang " + lang);

            return lang;
        }
        #endregion

    }
}
