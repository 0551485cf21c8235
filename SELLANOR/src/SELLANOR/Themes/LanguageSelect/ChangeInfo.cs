using SELLANOR.Lang;

namespace SELLANOR.Themes.LanguageSelect
{
    /// <summary>
    /// The language service the settings page publishes to: it puts the picked language in force
    /// through LanguageManager, whose mChangeLanguage then reaches the LCD themes.
    /// </summary>
    public class ChangeInfo
    {
        public static ChangeInfo Service { get; } = new ChangeInfo();

        public void ChangeLanguagePublish(string lang)
        {
            LanguageManager.Instance.ChangeLanguage(lang);
        }
    }
}
