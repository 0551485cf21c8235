/*
 * Reads the first byte of this utility's entry under the current user's StartupApproved Run key
 * and returns it as an int, or -1 when no value carries the current OEM's switch name;
 * App.OnStartup and MainWindow both close when it returns 1 or 3.
 */
using System;
using System.Data;

namespace ZENRILIN_Switch_Utility
{
    public class ClassRegeditRun
    {
        public String path => @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        public String path_StartupApprovedRun = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";


        Microsoft.Win32.RegistryKey Key;
        Microsoft.Win32.RegistryKey KeyStartupApproved;

        /// <summary>
        /// Resolved on every access, so OEMManager.SetCurrent must run before ReadAutoRunMode is
        /// called.
        /// </summary>
        private string name => OEMManager.Current.SWITCH_NAME;

        public int ReadAutoRunMode()
        {
            int R = -1;

            KeyStartupApproved = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(path_StartupApprovedRun);

            byte[] Re = (byte[])KeyStartupApproved.GetValue(name);
            if (Re == null)
            {
                // This early return skips KeyStartupApproved.Close, leaving the key to be released by the
                // runtime.
                return -1;
            }
            R = Re[0];

            KeyStartupApproved.Close();

            return R;
        }
    }
}
