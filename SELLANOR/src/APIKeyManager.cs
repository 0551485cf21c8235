/*
 * Stores an API key under the current user's registry path Software\<APP_NAME>\Common as the
 * Base64 text of its UTF-8 bytes. Reading undoes both steps in reverse order.
 */
using System;
using System.Text;

public class APIKeyManager
{
    public static void SaveAPIKeyToRegistry(string apiKey)
    {
        var encryptedKey = Convert.ToBase64String(Encoding.UTF8.GetBytes(apiKey));

        var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(
            $@"Software\{GallaRo.OEMManager.Current.APP_NAME}\Common");

        key.SetValue("APIKey", encryptedKey);
        key.Close();
    }

    public static string GetAPIKeyFromRegistry()
    {
        var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
            $@"Software\{GallaRo.OEMManager.Current.APP_NAME}\Common");

        if (key != null)
        {
            var encryptedKey = key.GetValue("APIKey").ToString();
            key.Close();

            return Encoding.UTF8.GetString(Convert.FromBase64String(encryptedKey));
        }

        // Reached only when the Common subkey does not exist under the current user.
        throw new Exception("API Key not found in registry.");
    }
}
