using System;
using System.Diagnostics;
using GallaRo;
using Microsoft.Win32;
using SELLANOR.Class;
using Xunit;

namespace ProgramTests
{
    /// <summary>
    /// The start's plain-code rules: the OEM profile the App sets, and the autorun entries the
    /// settings page keeps through ClassRegeditRun (the machine Run value and its StartupApproved
    /// flag).
    /// </summary>
    public class StartTests
    {
        static StartTests()
        {
            OEMManager.SetCurrent(OEMRegistry.GA);
        }

        [Fact]
        public void AppProfile_ServesEveryDeviceTheMainWindowCanShow()
        {
            // App sets OEMRegistry.GA; Main hands a device on only when the profile lists its PID.
            Assert.All(DeviceRegistry.All.Keys, pid => Assert.True(OEMManager.IsSupportedPid(pid), pid));
            Assert.True(OEMManager.IsComFull("VID_1D6B&PID_0111"));
        }

        [Fact]
        public void AutoRun_RunEntryAndStartupApprovedFlag()
        {
            var run = new ClassRegeditRun();
            string name = OEMManager.Current.SWITCH_NAME;
            object savedRun, savedApproved, savedUserRun;
            using (var key = Registry.LocalMachine.CreateSubKey(run.path_CurrentVersionRun)) savedRun = key.GetValue(name);
            using (var key = Registry.LocalMachine.CreateSubKey(run.path_StartupApprovedRun)) savedApproved = key.GetValue(name);
            using (var key = Registry.CurrentUser.CreateSubKey(run.path_CurrentVersionRun)) savedUserRun = key.GetValue(name);
            try
            {
                using (var key = Registry.LocalMachine.CreateSubKey(run.path_StartupApprovedRun)) key.DeleteValue(name, false);
                Assert.Equal(-1, run.ReadAutoRunMode());

                // Init writes the machine-wide entry for this executable and drops the per-user one.
                using (var key = Registry.CurrentUser.CreateSubKey(run.path_CurrentVersionRun)) key.SetValue(name, "old");
                run.Init();
                using (var key = Registry.LocalMachine.OpenSubKey(run.path_CurrentVersionRun))
                    Assert.Equal(Process.GetCurrentProcess().MainModule.FileName, key.GetValue(name));
                using (var key = Registry.CurrentUser.OpenSubKey(run.path_CurrentVersionRun))
                    Assert.Null(key.GetValue(name));

                // Init2 sets only the first byte of a 12-byte StartupApproved value.
                run.Init2(3);
                Assert.Equal(3, run.ReadAutoRunMode());
                using (var key = Registry.LocalMachine.CreateSubKey(run.path_StartupApprovedRun))
                {
                    Assert.Equal(12, ((byte[])key.GetValue(name)).Length);
                    key.SetValue(name, new byte[] { 3, 7, 7, 7 }, RegistryValueKind.Binary);
                }
                run.Init2(2);
                Assert.Equal(2, run.ReadAutoRunMode());
                using (var key = Registry.LocalMachine.OpenSubKey(run.path_StartupApprovedRun))
                    Assert.Equal(new byte[] { 2, 7, 7, 7 }, (byte[])key.GetValue(name));
            }
            finally
            {
                Restore(Registry.LocalMachine, run.path_CurrentVersionRun, name, savedRun);
                Restore(Registry.LocalMachine, run.path_StartupApprovedRun, name, savedApproved);
                Restore(Registry.CurrentUser, run.path_CurrentVersionRun, name, savedUserRun);
            }
        }

        static void Restore(RegistryKey hive, string path, string name, object value)
        {
            using (var key = hive.CreateSubKey(path))
            {
                if (value == null) key.DeleteValue(name, false);
                else key.SetValue(name, value);
            }
        }
    }
}
