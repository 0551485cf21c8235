using System;
using System.Linq;
using System.Windows;

namespace SELLANOR.Lang
{
    /// <summary>
    /// The program's language: one dictionary a language, Lang/Zenrilin-Cast.&lt;lang&gt;.xaml, merged
    /// into the App's resources above the English one, so a key missing from the chosen language
    /// still finds its English text.
    /// </summary>
    public class LanguageManager
    {
        public static LanguageManager Instance { get; } = new LanguageManager();

        /// <summary>
        /// Raised after the new dictionary is in place, with the language tag.
        /// </summary>
        public event ChangeLanguageDelegate mChangeLanguage;

        private const string LangFolder = "pack://application:,,,/Lang/Zenrilin-Cast.";

        /// <summary>
        /// "zh" is the tag of Traditional Chinese, as in the LCD pages. A tag with no dictionary
        /// leaves English in force.
        /// </summary>
        public void ChangeLanguage(string lang)
        {
            if (lang == "zh") lang = "zh-TW";

            var merged = Application.Current.Resources.MergedDictionaries;
            foreach (var old in merged.Where(d => d.Source != null && d.Source.OriginalString.StartsWith(LangFolder) && !d.Source.OriginalString.EndsWith(".en.xaml")).ToList())
            {
                merged.Remove(old);
            }

            if (lang != "en")
            {
                try
                {
                    merged.Add(new ResourceDictionary { Source = new Uri(LangFolder + lang + ".xaml") });
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"LanguageManager: no dictionary for '{lang}': {ex.Message}");
                }
            }

            mChangeLanguage?.Invoke(lang);
        }

        /// <summary>
        /// A null key gives "Unknown" and a key that no dictionary holds gives the key itself, as
        /// Main.GetLocalizedString does.
        /// </summary>
        public string GetLocalizedString(string key)
        {
            if (key == null) return "Unknown";
            return Application.Current.TryFindResource(key) as string ?? key;
        }
    }
}
