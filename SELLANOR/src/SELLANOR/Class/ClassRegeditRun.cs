/*
 * Registers the running executable to start with Windows and reads or sets a status byte for it.
 * Init, Init00 and Init0 each write the executable path under the machine Run key and delete the
 * same value name from the per-user Run key. Init swallows any exception, while Init00 and Init0
 * let exceptions reach the caller. Init2 writes byte 0 of the value in StartupApproved\Run32, and
 * ReadAutoRunMode reads it back, returning -1 when the key or the value is missing. The value name
 * comes from the current OEM profile.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Windows;

namespace SELLANOR.Class
{
    public class ClassRegeditRun
    {
        RegistryKey Key_HKCU;
        RegistryKey Key_HKLM;

        /// <summary>
        /// Full path of the current process's main module, read again on each access; it is the
        /// command stored in the Run value.
        /// </summary>
        private string appAllPath
        {
            get
            {
                return Process.GetCurrentProcess().MainModule.FileName;
            }
        }
        /// <summary>
        /// 將程式寫入到系統開機啟動項目
        /// </summary>
        public void Init()
        {
            try
            {
                // CreateSubKey opens the key with write access, creating it if needed; if this
                // throws, the catch also skips the per-user cleanup below.
                using (RegistryKey Key_HKLM = Registry.LocalMachine.CreateSubKey(path_CurrentVersionRun))
                {
                    if (Key_HKLM == null)
                        return;

                    Key_HKLM.SetValue(name_ZENRILIN_Switch_Utility, appAllPath);
                }

                // Removes any per-user entry so the program is listed only under the machine key;
                // passing false means a missing value is not an error.
                using (RegistryKey Key_HKCU = Registry.CurrentUser.OpenSubKey(path_CurrentVersionRun, true))
                {
                    if (Key_HKCU != null)
                        Key_HKCU.DeleteValue(name_ZENRILIN_Switch_Utility, false);
                }
            }
            catch (Exception err)
            {
            }
        }

        /// <summary>
        /// Same two steps as Init, but exceptions propagate, and a null machine key skips only the
        /// write, not the per-user cleanup.
        /// </summary>
        public void Init00()
        {
            using (RegistryKey Key_HKLM = Registry.LocalMachine.CreateSubKey(path_CurrentVersionRun))
            {
                if (Key_HKLM != null)
                    Key_HKLM.SetValue(name_ZENRILIN_Switch_Utility, appAllPath);
            }

            using (RegistryKey Key_HKCU = Registry.CurrentUser.OpenSubKey(path_CurrentVersionRun, true))
            {
                if (Key_HKCU != null)
                    Key_HKCU.DeleteValue(name_ZENRILIN_Switch_Utility, false);
            }
        }
        /// <summary>
        /// Keeps the machine key in the Key_HKLM field and closes it right after the write;
        /// exceptions propagate to the caller.
        /// </summary>
        public void Init0()
        {
            Key_HKLM = Registry.LocalMachine.CreateSubKey(path_CurrentVersionRun);
            Key_HKLM.SetValue(name_ZENRILIN_Switch_Utility, appAllPath); ;
            Key_HKLM.Close();
            using (RegistryKey Key_HKCU = Registry.CurrentUser.OpenSubKey(path_CurrentVersionRun, true))
            {
                if (Key_HKCU != null)
                    Key_HKCU.DeleteValue("ZENRILIN_Switch_Utility", false);
            }
        }

        public string path_CurrentVersionRun = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// Captured from the current OEM profile when the instance is created, so a later change to
        /// the profile is not seen by this instance.
        /// </summary>
        string name_ZENRILIN_Switch_Utility = GallaRo.OEMManager.Current.SWITCH_NAME;

        //開機啟動項目：["Start ZENRILIN_Switch_Utility 狀態設定"]
        public string path_StartupApprovedRun = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run32";
        RegistryKey Key2;
        /// <summary>
        /// Read-modify-write: any existing bytes are kept, a zeroed 12-byte array is used when the
        /// value is absent, and only byte 0 is replaced. For example, an absent value with Initb =
        /// 2 stores {2, 0, …} of length 12.
        /// </summary>
        public void Init2(byte Initb)
        {
            Key2 = Registry.LocalMachine.CreateSubKey(path_StartupApprovedRun);
            byte[] MyMsg = (byte[])Key2.GetValue(name_ZENRILIN_Switch_Utility);
            if (MyMsg == null) MyMsg = new byte[12];
            MyMsg[0] = Initb;
            Key2.SetValue(name_ZENRILIN_Switch_Utility, MyMsg);
            Key2.Close();
        }
        RegistryKey KeyStartupApproved;

        /// <summary>
        /// 讀取「開機時自動啟動」設定狀態。
        /// 回傳 byte[0]：
        ///  -1 = 機碼不存在
        /// </summary>
        public int ReadAutoRunMode()
        {
            // Opens the machine hive through the 64-bit registry view explicitly, so a 32-bit
            // process does not read the redirected WOW6432Node copy; the subkey is opened
            // read-only.
            using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var subKey  = baseKey.OpenSubKey(path_StartupApprovedRun, false))
            {
                if (subKey == null) return -1; // 機碼不存在

                // Looks up the OEM SWITCH_NAME directly rather than the cached name field.
                byte[] data = (byte[])subKey.GetValue(
                    GallaRo.OEMManager.Current.SWITCH_NAME);

                if (data == null) return -1;   // OEM 名稱 key 不存在

                // Byte 0 lies in 0–255, so it never clashes with the -1 returned for a missing key
                // or value.
                return data[0];
            }
        }

/// <summary>
/// Reads through CreateSubKey, which creates the key if it is absent and opens it writable; it
/// returns -1 when the value is absent and byte 0 otherwise.
/// </summary>
public int ReadAutoRunMode0()
        {
            KeyStartupApproved = Registry.LocalMachine.CreateSubKey(path_StartupApprovedRun);

            byte[] MyMsg = (byte[])KeyStartupApproved.GetValue(name_ZENRILIN_Switch_Utility);
            int rs = -1;
            if (MyMsg == null)
            {
                return -1;
            }

            rs = MyMsg[0];
            KeyStartupApproved.Close();
            return rs;

        }
    }
}
