namespace SELLANOR.Lang
{
    /// <summary>
    /// Tells the pages that rebuild their own labels (Main's device menu, the AEOLUS P2 pages) that
    /// the user picked a language, once the settings page has switched the dictionary and saved the
    /// choice.
    /// </summary>
    public static class ChangeInfoClick
    {
        public delegate void LanguageChangeHandler(string lang);

        public static event LanguageChangeHandler OnLanguageChange;

        public static void ChangeLanguagePublish(string lang)
        {
            OnLanguageChange?.Invoke(lang);
        }
    }
}
