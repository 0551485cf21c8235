using System;
using System.Data;

namespace ZENRILIN_Switch_Utility
{
    /// <summary>
    /// Per-user settings under HKCU; every method reopens the key rather than keeping it open
    /// between calls.
    /// </summary>
    public class ClassRegedit
    {
        public String path = @"Software\ZENRILIN CAST\Setting";

        Microsoft.Win32.RegistryKey Key;

        /// <summary>
        /// Overwrites all three defaults at once, so any stored value is reset whenever Check finds
        /// its name missing.
        /// </summary>
        public void Init()
        {
            Key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(path);
            Key.SetValue("Temperature", 0x01);
            Key.SetValue("AutoRun", 0x02);
            Key.SetValue("Minimize", 0x01);
            Key.Close();
        }

        /// <summary>
        /// Returns whether the value already existed; when it did not, every default is written, so
        /// a later read sees a value.
        /// </summary>
        public bool Check(string name = "AutoRun")
        {
            bool Exist;

            Key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(path);

            Exist = !(Key.GetValue(name) is null);
            if (!Exist)
            {
                Init();
            }

            return Exist;
        }

        public void Writer(string name = "AutoRun", int data = 0x01)
        {
            Key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(path);
            Key.SetValue(name, data);
            Key.Close();
        }

        /// <summary>
        /// Returns 0 when the value is still absent after Check, for example a name that Init does
        /// not write.
        /// </summary>
        public int Read(string name = "AutoRun")
        {
            int A = 0x00;


            Check(name);

            Key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(path, true);
            if (Key.GetValue(name) != null)
            {
                // Convert.ToInt32 also accepts string values that parse as numbers; any other
                // stored content throws here.
                A = Convert.ToInt32(Key.GetValue(name));
            }
            Key.Close();

            return A;
        }
    }
}
