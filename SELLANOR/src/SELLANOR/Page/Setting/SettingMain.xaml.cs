/*
 * Hosts the settings pages and keeps the user settings file. The constructor loads AppSetup.zus
 * from the config folder as XML, falling back to defaults, then overrides AutoRun from the
 * registry and writes the file back. It then shows the general page and picks the standard or the
 * OEM version tab by OEM_ID. The three child pages are created once and swapped into
 * contentControl by the radio buttons. HookSetting changes one field of the loaded settings and
 * rewrites the file, so it relies on FileReadUser having run first, which the constructor ensures.
 */
using GallaRo;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Xml;
using System.Xml.Serialization;
using SELLANOR.Class;
using SELLANOR.Page.Setting.Oem;

namespace SELLANOR.Page.Setting
{
    /// <summary>
    /// SettingMain.xaml 的互動邏輯
    /// </summary>
    public partial class SettingMain : UserControl
    {
        private GACommonRegSettingsManager settingsManagerMain;

        public SettingMain()
        {
            InitializeComponent();

            // Registry settings under Software\<app name>; HookSetting writes the Log value
            // through it.
            if (settingsManagerMain == null) settingsManagerMain = new GACommonRegSettingsManager(@"Software\" + OEMManager.Current.APP_NAME);

            // Must come before any HookSetting call, since it creates Nset.
            FileReadUser(3);
            InitUI();
            SetItem(1, 1);
            if (OEMManager.Current.OEM_ID == 0)
            {
                RadioButton_Ver.Visibility = Visibility.Visible;
                RadioButton_VerOem.Visibility = Visibility.Hidden;
            }
            else
            {
                RadioButton_Ver.Visibility = Visibility.Hidden;
                RadioButton_VerOem.Visibility = Visibility.Visible;
            }
        }

        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            Console.WriteLine($"{OEMManager.Current.APP_NAME}: SettingMain: VisibleChanged {0} -> {0}", (bool)e.OldValue, (bool)e.NewValue);

            bool isVisible = (bool)e.NewValue;
        }

        #region Init UI
        public void InitUI()
        {
            RadioButton_Gen.LineVisibility = Visibility.Hidden;
            RadioButton_Ver.LineVisibility = Visibility.Hidden;
        }
        #endregion

        #region Menu_Items()
        private void RadioButton_Click_Item(object sender, RoutedEventArgs e)
        {
            SetItem(Convert.ToInt32(((RadioButton)sender).Tag));
        }
        /// <summary>
        /// i is 1 for general, 2 for version and 3 for OEM version. With view -1 (the click path)
        /// only the page is swapped; any other view also checks the matching button.
        /// </summary>
        public void SetItem(int i, int view = -1)
        {
            ShowItemPage(i);
            if (view == -1) return;
            if (i == 1) RadioButton_Gen.IsChecked = true;
            if (i == 2) RadioButton_Ver.IsChecked = true;
            if (i == 3) RadioButton_VerOem.IsChecked = true;
        }
        public void ShowItemPage(int mod)
        {
            switch (mod)
            {
                case 1: contentControl.Content = setGeneral; break;
                case 2: contentControl.Content = setVersion; break;
                case 3: contentControl.Content = setVersionOem; break;
            }
        }

        /// <summary>
        /// Field initializers run before the constructor body, so these pages exist when SetItem(1,
        /// 1) shows setGeneral; switching tabs reuses the same instances.
        /// </summary>
        SetGeneral setGeneral = new SetGeneral();
        SetVersion setVersion = new SetVersion();
        SetVersionOem setVersionOem = new SetVersionOem();
        #endregion

        #region File
        /// <summary>
        /// Returns null when the file is missing, when deserialization throws (the exception is
        /// swallowed) or when the result is not a T. DTD processing is prohibited and no resolver
        /// is set.
        /// </summary>
        public T FileRead<T>(string file) where T : class
        {
            if (!File.Exists(file)) return null;
            using (FileStream fs = File.OpenRead(file))
            {
                var serializer = new XmlSerializer(typeof(T));
                try
                {
                    using (XmlReader reader = XmlReader.Create(fs, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                    {
                        var uu = serializer.Deserialize(reader) as T;
                        if (uu != null)
                            return uu;
                        else
                            return default(T);
                    }
                }
                catch (Exception)
                {
                }
            }
            return default(T);
        }
        public bool FileWrite<T>(string file, T data) where T : class
        {
            // File.Create truncates an existing file; the method returns true or throws, never
            // false.
            using (FileStream fs = File.Create(file))
            {
                var serializer = new XmlSerializer(typeof(T));
                serializer.Serialize(fs, data);
            }
            return true;
        }
        #endregion

        #region Class
        /// <summary>
        /// Temperature uses 1 for Celsius and 2 for Fahrenheit; the other three use 1 for off and 2
        /// for on.
        /// </summary>
        [Serializable]
        public class Setting
        {
            public int Temperature { get; set; }//C or F
            public int AutoRun { get; set; }//On or Off
            public int Minimize { get; set; }//On or Off
            public int LogOut { get; set; }//On or Off
        }
        string UnoteNm = System.IO.Path.Combine(AppLocalPaths.ConfigFolder, "AppSetup.zus");
        public Setting Nset;
        /// <summary>
        /// Defaults are Celsius, AutoRun off, Minimize off and LogOut on; FileReadUser replaces
        /// AutoRun from the registry right after.
        /// </summary>
        public void NoteInit()
        {
            Nset = new Setting()
            {
                Temperature = 1,
                AutoRun = 1,
                Minimize = 1,
                LogOut = 2,
            };
        }

        ClassRegeditRun cRegRun = new ClassRegeditRun();
        public Setting FileReadUser(int nDebug = 0)
        {
            Nset = FileRead<Setting>($@"{UnoteNm}");
            if (Nset == null) NoteInit();

            int nData = cRegRun.ReadAutoRunMode();
            // Same mapping as SetGeneral.InitUi: 2, 0 or -1 means on (2), and anything else means
            // off (1).
            var nAutoRun = (nData == -1 || nData == 0 || nData == 2) ? 2 : 1;
            Nset.AutoRun = nAutoRun;

            Console.WriteLine($"{OEMManager.Current.APP_NAME}: SettingMain: FileReadUser({nDebug}) : AutoRun:{Nset.AutoRun}");

            // Writes the merged result back, so after every read the file exists and its AutoRun
            // matches the registry.
            FileWriteUser(1);

            return Nset;
        }
        public bool FileWriteUser(int nDebug = 0)
        {
            Console.WriteLine($"{OEMManager.Current.APP_NAME}: SettingMain: FileWriteUser({nDebug}) : Temperature:{Nset.Temperature} AutoRun:{Nset.AutoRun} Minimize:{Nset.Minimize} LogOut:{Nset.LogOut}");
            return FileWrite<Setting>(UnoteNm, Nset);
        }

        /// <summary>
        /// mod matches the first argument ApplySetting passes. no is 1 for off and 2 for on, or 1
        /// for C and 2 for F. Unknown mod values still rewrite the file.
        /// </summary>
        public void HookSetting(int mod, int no)
        {
            switch (mod)
            {
                case 1: Nset.Temperature = no; break;
                case 2: Nset.AutoRun = no; break;
                case 3: Nset.Minimize = no; break;
                case 4:
                    Nset.LogOut = no;
                    // Besides the file, LogOut is copied to Log.nEnable and stored as the registry
                    // value Log.
                    Log.nEnable = no;

                    if (settingsManagerMain != null) settingsManagerMain.SetDWordValue($@"Log", Nset.LogOut);
                    break;
            }
            FileWriteUser(2);
        }
        #endregion
    }
}
