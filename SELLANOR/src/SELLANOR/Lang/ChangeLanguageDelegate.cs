/*
 * Callback signature for handlers that receive a language identifier string.
 */
namespace SELLANOR.Lang
{
    public delegate void ChangeLanguageDelegate(string lang);
}
